/*
 * Turns typed keyboard settings into byte reports and reads typed values back from the replies.
 * Each public method builds its data bytes. The private send puts the command code in front,
 * passes the report to the device manager's HidHelper, and treats a reply that starts with 0 as
 * success. No method retries. Multi-byte numbers are written with BitConverter, so they use the
 * machine's byte order. The class holds no state of its own, and order between reports matters
 * only inside SetMacroKey, which clears before it writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorlaLia.Core.Common;
using NorlaLia_Common;
using SOLRATRA.FX.Core.Lighting;

namespace NorlaLia.Core.Device
{
    // The keyboard's report protocol. Each report holds a command at byte 0 and its data after it; the keyboard answers
    // every report with one whose byte 0 is 0 when it took the command, followed by the data that the command asks for.
    static class KeyboardDevice
    {
        /// <summary>
        /// This is the number of bytes getData copies out of a reply after the status byte. It fits
        /// easily in a 1024-byte reply.
        /// </summary>
        public const int ProfileDataSize = 540;

        public enum ProfileId : byte
        {
            First = 1,
            Second = 2,
            Third = 3
        }

        public enum KeyMode : byte
        {
            Mode1 = 1,
            Mode2 = 2,
            Mode3 = 3
        }

        public enum LanguageMode : byte
        {
            Default
        }

        public enum WelcomeMode : byte
        {
            Default
        }

        public enum LockKeyStatus : byte
        {
            None
        }

        public enum ReportRate : byte
        {
            /// <summary>
            /// These byte values are sent as they stand, so MS_8 goes out as 4.
            /// </summary>
            MS_1 = 1,
            MS_2 = 2,
            MS_4 = 3,
            MS_8 = 4
        }

        public enum SleepTimer : byte
        {
            Disable
        }

        public enum SleepLighting : byte
        {
            GoDark
        }

        public enum NormlKeyAddress : byte
        {
            /// <summary>
            /// Values run from 1 to 7 in declaration order and are sent as one byte each, so
            /// reordering the members changes what the keyboard receives.
            /// </summary>
            WinKey = 1,
            LeftShiftKey,
            TabKey,
            LeftAltKey,
            RightAltKey,
            ApplicationKey,
            AlienHeadKey
        }

        public enum NormalKeyFunction : byte
        {
            Normal,
            Disbale
        }

        public enum KeyCode : uint
        {
            Break,
            M1,
            M2,
            M3,
            M4,
            M5,
            MacroMode,
            Alien,
            ProfileSwitch
        }

        public enum MacroMode : byte
        {
            Disable,
            Repeat,
            Pressed,
            Toggle
        }

        /// <summary>
        /// Codes run from 1 for GetStatus to 14 for SetDeviceLights in declaration order. Each one
        /// is written as byte 0 of a report, so inserting or reordering members changes the codes
        /// sent.
        /// </summary>
        private enum Command : byte
        {
            GetStatus = 1,
            SetStatus,
            SetKey,
            SetSleepMode,
            ResetDefaults,
            ClearMacroKeys,
            SetMacroKey,
            GetProfileData,
            SetProfileData,
            GetProfilePictureData,
            SetProfilePictureData,
            SetLedAnimation,
            SetMacroModeColors,
            SetDeviceLights
        }

        public class NormalKeyData
        {
            public NormalKeyData(NormlKeyAddress address, NormalKeyFunction function, ushort keyCode)
            {
                Address = address;
                Function = function;
                KeyCode = keyCode;
            }

            public NormlKeyAddress Address { get; }
            public NormalKeyFunction Function { get; }
            public ushort KeyCode { get; }
        }

        /// <summary>
        /// Each entry is serialized as 3 bytes: the type byte, then the 16-bit value.
        /// </summary>
        public class MacroKeyData
        {
            private enum EntryType : byte
            {
                End,
                NormalKeyMake,
                NormalKeyBreak,
                Delay
            }

            private EntryType _type;
            private ushort _value;

            public void SetNormalKeyMake(ushort virtualKey)
            {
                _type = EntryType.NormalKeyMake;
                _value = virtualKey;
            }

            public void SetNormalKeyBreak(ushort virtualKey)
            {
                _type = EntryType.NormalKeyBreak;
                _value = virtualKey;
            }

            public void SetDelay(int milliseconds)
            {
                _type = EntryType.Delay;
                // Delays above 65535 ms are clamped, so 70000 is sent as 65535.
                _value = (ushort)Math.Min(milliseconds, ushort.MaxValue);
            }

            public void SetEnd()
            {
                _type = EntryType.End;
                _value = 0;
            }

            /// <summary>
            /// Entries are appended in the order they were added to the owning MacroData's list,
            /// which is the order the keyboard receives them.
            /// </summary>
            internal void AddTo(List<byte> data)
            {
                data.Add((byte)_type);
                data.AddRange(BitConverter.GetBytes(_value));
            }
        }

        public class MacroData
        {
            public List<MacroKeyData> _macroKeyDataList = new List<MacroKeyData>();
            private readonly byte _keyId;
            private readonly MacroMode _macroMode;
            private readonly byte _maxRepeatCount;
            private readonly int _modeId;

            public MacroData(byte keyId, MacroMode macroMode, byte maxRepeatCount, int modeId)
            {
                _keyId = keyId;
                _macroMode = macroMode;
                _maxRepeatCount = maxRepeatCount;
                _modeId = modeId;
            }

            internal void AddTo(List<byte> data)
            {
                // The mode id is cast to a byte, keeping its low 8 bits, so 257 would be sent as
                // 1.
                data.AddRange(new byte[] { _keyId, (byte)_modeId, (byte)_macroMode, _maxRepeatCount });
                // With two entries this writes 4 header bytes, then 2 count bytes, then 6 entry
                // bytes, which is 12 bytes in all. SetMacroKey puts the profile byte in front of
                // them.
                data.AddRange(BitConverter.GetBytes((ushort)_macroKeyDataList.Count));
                _macroKeyDataList.ForEach(m => m.AddTo(data));
            }
        }

        private static bool send(DeviceManager deviceManager, Command command, IEnumerable<byte> data, out byte[] reply)
        {
            // The report has no length check here. HidHelper.Exchange pads it with zeros to 1024
            // bytes or cuts off anything past that.
            byte[] report = new[] { (byte)command }.Concat(data).ToArray();
            HidHelper hidHelper = deviceManager.HidHelper;
            if (hidHelper != null && hidHelper.Exchange(report, out reply) && reply[0] == 0)
            {
                return true;
            }
            // On failure the reply is replaced by a zeroed buffer of report size, so callers can
            // still index into it and read zeros.
            reply = new byte[HidHelper.ReportSize];
            return false;
        }

        private static bool send(DeviceManager deviceManager, Command command, params byte[] data)
        {
            return send(deviceManager, command, data, out _);
        }

        public static bool GetStatus(DeviceManager deviceManager, out ProfileId profileId, out KeyMode keyMode, out LanguageMode languageMode, out WelcomeMode welcomeMode, out LockKeyStatus lockKeyStatus, out ReportRate reportRate)
        {
            bool answered = send(deviceManager, Command.GetStatus, new byte[0], out byte[] reply);
            // The fields are read whether or not the exchange succeeded. On failure each out value
            // is 0, and the returned bool tells the caller to ignore them.
            profileId = (ProfileId)reply[1];
            keyMode = (KeyMode)reply[2];
            languageMode = (LanguageMode)reply[3];
            welcomeMode = (WelcomeMode)reply[4];
            lockKeyStatus = (LockKeyStatus)reply[5];
            reportRate = (ReportRate)reply[6];
            return answered;
        }

        public static bool SetStatus(DeviceManager deviceManager, ProfileId profileId, KeyMode keyMode, LanguageMode languageMode, WelcomeMode welcomeMode, LockKeyStatus lockKeyStatus, ReportRate reportRate)
        {
            return send(deviceManager, Command.SetStatus, (byte)profileId, (byte)keyMode, (byte)languageMode, (byte)welcomeMode, (byte)lockKeyStatus, (byte)reportRate);
        }

        public static bool SetKey(DeviceManager deviceManager, ProfileId profileId, List<NormalKeyData> normalKeyData)
        {
            // The count is cast to a byte, so only the low 8 bits of a larger count are sent.
            List<byte> data = new List<byte> { (byte)profileId, (byte)normalKeyData.Count };
            foreach (NormalKeyData keyData in normalKeyData)
            {
                data.Add((byte)keyData.Address);
                data.Add((byte)keyData.Function);
                data.AddRange(BitConverter.GetBytes(keyData.KeyCode));
            }
            return send(deviceManager, Command.SetKey, data, out _);
        }

        public static bool SetSleepMode(DeviceManager deviceManager, SleepTimer sleepTimer, SleepLighting sleepLighting)
        {
            return send(deviceManager, Command.SetSleepMode, (byte)sleepTimer, (byte)sleepLighting);
        }

        public static bool ResetDefaults(DeviceManager deviceManager)
        {
            return send(deviceManager, Command.ResetDefaults);
        }

        // The profile's macro keys are cleared, then each key's macro of one mode is sent in a report of its own.
        public static bool SetMacroKey(DeviceManager deviceManager, ProfileId profileId, List<MacroData> macroDataList, bool isMacroSaveStatusSupported)
        {
            // The second byte is 1 when macro save status is supported and 0 otherwise.
            if (!send(deviceManager, Command.ClearMacroKeys, (byte)profileId, (byte)(isMacroSaveStatusSupported ? 1 : 0)))
            {
                return false;
            }
            foreach (MacroData macroData in macroDataList)
            {
                List<byte> data = new List<byte> { (byte)profileId };
                macroData.AddTo(data);
                // The loop stops at the first rejected report. Macros sent before it stay applied,
                // and the remaining ones are never sent.
                if (!send(deviceManager, Command.SetMacroKey, data, out _))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool GetProfileData(DeviceManager deviceManager, ProfileId profileId, out byte[] buffer)
        {
            return getData(deviceManager, Command.GetProfileData, profileId, out buffer);
        }

        public static bool SetProfileData(DeviceManager deviceManager, ProfileId profileId, byte[] buffer)
        {
            // The buffer is sent without a length check, right after the profile byte.
            return send(deviceManager, Command.SetProfileData, new[] { (byte)profileId }.Concat(buffer), out _);
        }

        public static bool GetProfilePictureData(DeviceManager deviceManager, ProfileId profileId, out byte[] buffer)
        {
            return getData(deviceManager, Command.GetProfilePictureData, profileId, out buffer);
        }

        public static bool SetProfilePictureData(DeviceManager deviceManager, ProfileId profileId, byte[] buffer)
        {
            return send(deviceManager, Command.SetProfilePictureData, new[] { (byte)profileId }.Concat(buffer), out _);
        }

        private static bool getData(DeviceManager deviceManager, Command command, ProfileId profileId, out byte[] buffer)
        {
            bool answered = send(deviceManager, command, new[] { (byte)profileId }, out byte[] reply);
            // Byte 0 is the status byte, so the copy starts at byte 1. On failure the buffer is
            // null.
            buffer = answered ? reply.Skip(1).Take(ProfileDataSize).ToArray() : null;
            return answered;
        }

        public static bool SetLedAnimation(DeviceManager deviceManager, ProfileId profileId, byte led, byte brightness, bool isLooped, IList<LightingAction> actions)
        {
            // The 5-byte header holds the profile, the LED, the brightness, the loop flag as 1 or
            // 0, and the action count cast to a byte.
            List<byte> data = new List<byte> { (byte)profileId, led, brightness, (byte)(isLooped ? 1 : 0), (byte)actions.Count };
            foreach (LightingAction action in actions)
            {
                // An action with no colors is sent with a color count of 0.
                uint[] colors = action.Color ?? new uint[0];
                data.Add((byte)action.Effect);
                // Tempo and duration are cast to 16 bits and written as 2 bytes each.
                data.AddRange(BitConverter.GetBytes((ushort)action.Tempo));
                data.AddRange(BitConverter.GetBytes((ushort)action.Duration));
                data.Add((byte)colors.Length);
                // One action with 2 colors takes 1 + 2 + 2 + 1 + 8 = 14 bytes, so with the header
                // the data is 19 bytes.
                data.AddRange(colors.SelectMany(c => BitConverter.GetBytes(c)));
            }
            return send(deviceManager, Command.SetLedAnimation, data, out _);
        }

        public static bool SetMacroModeColors(DeviceManager deviceManager, ProfileId profileId, uint[] colors)
        {
            // The data is the profile byte, then the color count, then 4 bytes per color. Three
            // colors give 14 bytes.
            return send(deviceManager, Command.SetMacroModeColors, new[] { (byte)profileId, (byte)colors.Length }.Concat(colors.SelectMany(c => BitConverter.GetBytes(c))), out _);
        }

        public static bool SetDeviceLights(DeviceManager deviceManager, bool turnOff)
        {
            // A 1 asks for the lights to be turned off, and a 0 asks for them to be on.
            return send(deviceManager, Command.SetDeviceLights, (byte)(turnOff ? 1 : 0));
        }
    }
}

// Stand-in for the Cyberel keyboard itself (PID 0x1665): a pseudo-terminal pair in raw mode. Its device path is the
// keyboard's interface name, which the plug-in opens as it would a hidraw node; the other end emulates the keyboard's
// firmware: it answers the plug-in's reports, keeps the state they set, prints each change as one line, and presses
// the keyboard's own keys through the macro engine stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AWCC.Macro.Engine.Classes;
using Microsoft.Win32.SafeHandles;
using SOLRATRA.FX.Core.Macro;

namespace Stubs
{
    public class Keyboard : IDisposable
    {
        public const int ReportSize = 1024;

        public enum Key : uint
        {
            M1 = 1,
            M2,
            M3,
            M4,
            M5,
            MacroMode,
            Alien,
            ProfileSwitch
        }

        private static readonly string[] _keyNames = { "", "Win", "Left Shift", "Tab", "Left Alt", "Right Alt", "Application", "Alien head" };
        private static readonly string[] _macroModes = { "Disable", "Repeat", "Pressed", "Toggle" };
        private static readonly string[] _macroEntries = { "end", "make", "break", "delay" };

        private readonly FileStream _firmwareEnd;
        private readonly FileStream _interfaceEnd;
        private readonly nuint _deviceHandle;
        private volatile bool _disposed;

        public string InterfaceName { get; }
        public byte Profile { get; private set; }
        public byte KeyMode { get; private set; }
        public byte ReportRate { get; private set; }
        public byte SleepTimer { get; private set; }
        public bool LightsOff { get; private set; }
        public int Reports { get; private set; }
        public ConcurrentDictionary<(int Profile, string Key), string> Keys { get; } = new ConcurrentDictionary<(int, string), string>();
        public ConcurrentDictionary<(int Profile, int Key, int Mode), string> Macros { get; } = new ConcurrentDictionary<(int, int, int), string>();
        public ConcurrentDictionary<(int Profile, int Led), string> Lights { get; } = new ConcurrentDictionary<(int, int), string>();
        public ConcurrentDictionary<int, string> MacroModeColors { get; } = new ConcurrentDictionary<int, string>();
        private readonly ConcurrentDictionary<(int Command, int Profile), byte[]> _profileData = new ConcurrentDictionary<(int, int), byte[]>();

        public Keyboard(ushort vendorId, ushort productId)
        {
            int master = posix_openpt(0x02 /* O_RDWR */ | 0x100 /* O_NOCTTY */);
            byte[] termios = new byte[256];
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0 || tcgetattr(master, termios) != 0)
            {
                throw new IOException("no pseudo-terminal");
            }
            cfmakeraw(termios);
            tcsetattr(master, 0 /* TCSANOW */, termios);
            InterfaceName = Marshal.PtrToStringAnsi(ptsname(master));
            _firmwareEnd = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 0);
            _interfaceEnd = new FileStream(InterfaceName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
            resetDefaults();
            new Thread(runFirmware) { IsBackground = true, Name = "Keyboard firmware" }.Start();
            _deviceHandle = MacroEngine.AddDevice(vendorId, productId);
            print("connected at " + InterfaceName);
        }

        // Presses and releases one of the keyboard's own keys: its key report goes to the host's macro engine,
        // which answers with the key actions it played.
        public KeyAction[] Press(Key key)
        {
            if (key == Key.ProfileSwitch)
            {
                lock (this)
                {
                    Profile = (byte)(Profile % 3 + 1);
                    print("profile " + Profile);
                }
            }
            print("key " + key + " pressed and released");
            return new[] { (uint)key, 0u }.Select(keyCode =>
            {
                byte[] hidData = new byte[5];
                hidData[0] = 0x05;
                BitConverter.GetBytes(keyCode).CopyTo(hidData, 1);
                return MacroEngine.ProcessReport(_deviceHandle, hidData);
            }).Where(a => a != null).ToArray();
        }

        public void Dispose()
        {
            _disposed = true;
            MacroEngine.RemoveDevice(_deviceHandle);
            _interfaceEnd.Write(new byte[ReportSize]);
            _interfaceEnd.Dispose();
        }

        private void runFirmware()
        {
            byte[] report = new byte[ReportSize];
            try
            {
                while (true)
                {
                    // A pseudo-terminal is a byte stream, so a report can arrive in pieces and is
                    // reassembled by reading exactly ReportSize bytes. A hidraw node, by contrast,
                    // returns one whole report per read.
                    _firmwareEnd.ReadExactly(report);
                    if (_disposed)
                    {
                        break;
                    }
                    byte[] reply = new byte[ReportSize];
                    lock (this)
                    {
                        Reports++;
                        reply[0] = answer(report, reply) ? (byte)0 : (byte)0xFF;
                    }
                    _firmwareEnd.Write(reply);
                }
            }
            catch (IOException)
            {
            }
            _firmwareEnd.Dispose();
        }

        private bool answer(byte[] report, byte[] reply)
        {
            int profile = report[1];
            switch (report[0])
            {
                case 1: // get status
                    new[] { Profile, KeyMode, (byte)0, (byte)0, (byte)0, ReportRate }.CopyTo(reply, 1);
                    return true;
                case 2: // set status
                    if (Profile != report[1] || KeyMode != report[2] || ReportRate != report[6])
                    {
                        (Profile, KeyMode, ReportRate) = (report[1], report[2], report[6]);
                        print("profile " + Profile + ", key mode " + KeyMode + ", report rate " + ReportRate);
                    }
                    return true;
                case 3: // set keys
                    var keys = Enumerable.Range(0, report[2]).Select(i => (Name: _keyNames[report[3 + 4 * i]], Function: report[4 + 4 * i] == 0 ? "normal" : "disabled", Code: BitConverter.ToUInt16(report, 5 + 4 * i))).ToList();
                    keys.ForEach(k => Keys[(profile, k.Name)] = k.Function);
                    print("profile " + profile + " keys: " + string.Join(", ", keys.Select(k => k.Name + " (0x" + k.Code.ToString("X2") + ") " + k.Function)));
                    return true;
                case 4: // set sleep mode
                    SleepTimer = report[1];
                    print("sleep timer " + SleepTimer + (SleepTimer == 0 ? " (never)" : "") + ", lighting " + report[2]);
                    return true;
                case 5: // reset to defaults
                    resetDefaults();
                    print("reset to defaults");
                    return true;
                case 6: // clear the profile's macro keys
                    Macros.Keys.Where(k => k.Profile == profile).ToList().ForEach(k => Macros.TryRemove(k, out _));
                    return true;
                case 7: // set the macro of one key and mode
                    var entries = Enumerable.Range(0, BitConverter.ToUInt16(report, 6)).Select(i => describeMacroEntry(report, 8 + 3 * i));
                    Macros[(profile, report[2], report[3])] = _macroModes[report[4]] + " x" + report[5] + ": " + string.Join(", ", entries);
                    print("profile " + profile + " key " + report[2] + " mode " + report[3] + ": " + Macros[(profile, report[2], report[3])]);
                    return true;
                case 8: // get profile data
                case 10: // get profile picture
                    (_profileData.TryGetValue((report[0], profile), out byte[] data) ? data : new byte[540]).CopyTo(reply, 1);
                    return true;
                case 9: // set profile data
                case 11: // set profile picture
                    _profileData[(report[0] - 1, profile)] = report.Skip(2).Take(540).ToArray();
                    print("profile " + profile + (report[0] == 9 ? " data" : " picture") + " saved");
                    return true;
                case 12: // set the animation of one LED
                    int offset = 6;
                    var actions = Enumerable.Range(0, report[5]).Select(i =>
                    {
                        string action = "effect " + report[offset] + " tempo " + BitConverter.ToUInt16(report, offset + 1) + " duration " + BitConverter.ToUInt16(report, offset + 3) + " colours";
                        for (int c = 0; c < report[offset + 5]; c++)
                        {
                            action += " " + BitConverter.ToUInt32(report, offset + 6 + 4 * c).ToString("X6");
                        }
                        offset += 6 + 4 * report[offset + 5];
                        return action;
                    }).ToList();
                    Lights[(profile, report[2])] = "brightness " + report[3] + (report[4] != 0 ? ", looped: " : ": ") + string.Join("; ", actions);
                    print("profile " + profile + " LED " + report[2] + ": " + Lights[(profile, report[2])]);
                    return true;
                case 13: // set the macro mode colours
                    MacroModeColors[profile] = string.Join(" ", Enumerable.Range(0, report[2]).Select(i => BitConverter.ToUInt32(report, 3 + 4 * i).ToString("X6")));
                    print("profile " + profile + " macro mode colours: " + MacroModeColors[profile]);
                    return true;
                case 14: // lights on or off
                    LightsOff = report[1] != 0;
                    print(LightsOff ? "lights off" : "lights on");
                    return true;
                default:
                    return false;
            }
        }

        private static string describeMacroEntry(byte[] report, int offset)
        {
            ushort value = BitConverter.ToUInt16(report, offset + 1);
            return _macroEntries[report[offset]] + (report[offset] == 0 ? "" : report[offset] == 3 ? " " + value : " 0x" + value.ToString("X2"));
        }

        private void resetDefaults()
        {
            (Profile, KeyMode, ReportRate, SleepTimer, LightsOff) = (1, 1, 1, 0, false);
            for (int profile = 1; profile <= 3; profile++)
            {
                _keyNames.Skip(1).ToList().ForEach(name => Keys[(profile, name)] = "normal");
            }
            Macros.Clear();
            Lights.Clear();
            MacroModeColors.Clear();
            _profileData.Clear();
        }

        private static void print(string line)
        {
            Console.WriteLine("keyboard: " + line);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);
    }
}

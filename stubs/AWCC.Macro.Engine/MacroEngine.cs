// Stand-in for the host's macro engine (AWCC.Macro.Engine.Classes): it knows the HID devices that are present,
// hands a device's key reports to the callback registered for it, and "plays" the key action that comes back by printing its events.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SOLRATRA.FX.Core.Macro;

namespace AWCC.Macro.Engine.Classes
{
    public delegate KeyAction KeyActionCallbackHid(byte[] hidData, long timeStamp, out ushort makeCode, out ushort flags, out ushort vKey, out uint message, out uint extraInformation);

    public class MacroProcessor
    {
        private readonly KeyActionCallbackHid _callback;

        internal MacroProcessor(KeyActionCallbackHid callback)
        {
            _callback = callback;
        }

        internal KeyAction Process(byte[] hidData)
        {
            KeyAction keyAction = _callback(hidData, Stopwatch.GetTimestamp(), out ushort makeCode, out ushort flags, out _, out _, out _);
            if (keyAction != null)
            {
                Console.WriteLine((flags & 0x01) == 0 ? "engine: plays the " + keyAction.ActionType + " of key " + makeCode + ": " + string.Join(", ", keyAction.Events) : "engine: key " + makeCode + " released");
            }
            return keyAction;
        }
    }

    public static class MacroEngine
    {
        private static readonly Dictionary<nuint, (ushort VendorId, ushort ProductId)> _devices = new Dictionary<nuint, (ushort, ushort)>();
        private static readonly Dictionary<nuint, MacroProcessor> _macroProcessors = new Dictionary<nuint, MacroProcessor>();
        private static nuint _lastHandle;

        public static bool Initialize()
        {
            return true;
        }

        public static nuint AddDevice(ushort vendorId, ushort productId)
        {
            lock (_devices)
            {
                _devices[++_lastHandle] = (vendorId, productId);
                return _lastHandle;
            }
        }

        public static void RemoveDevice(nuint deviceHandle)
        {
            lock (_devices)
            {
                _devices.Remove(deviceHandle);
                _macroProcessors.Remove(deviceHandle);
            }
        }

        public static nuint FindHidDeviceHandle(ushort vendorId, ushort productId, int reportId, int interfaceNumber, int usage, int usagePage)
        {
            lock (_devices)
            {
                return _devices.Where(d => d.Value == (vendorId, productId)).Select(d => d.Key).LastOrDefault();
            }
        }

        public static MacroProcessor GetMacroProcessorForDevice(nuint deviceHandle, object settings, KeyActionCallbackHid callback)
        {
            lock (_devices)
            {
                return _macroProcessors[deviceHandle] = new MacroProcessor(callback);
            }
        }

        public static void RemoveMacroProcessorForDevice(nuint deviceHandle)
        {
            lock (_devices)
            {
                _macroProcessors.Remove(deviceHandle);
            }
        }

        public static KeyAction ProcessReport(nuint deviceHandle, byte[] hidData)
        {
            MacroProcessor macroProcessor;
            lock (_devices)
            {
                _macroProcessors.TryGetValue(deviceHandle, out macroProcessor);
            }
            return macroProcessor?.Process(hidData);
        }
    }
}

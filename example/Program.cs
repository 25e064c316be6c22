// The start: a short host example. It registers the plug-in's keyboard, starts the stand-in keyboard and the update
// server stand-in, hands the keyboard's interface to the plug-in, does each job once and prints what comes back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AWCC.Macro.Engine;
using NorlaLia;
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using Stubs;

// Every text the device sends through SendMessage is appended here by the handler below, and
// waitFor polls a copy of the list.
List<string> messages = new List<string>();
void step(string what)
{
    // The pause lets output from work the device runs asynchronously for the previous step print
    // before the next heading.
    Thread.Sleep(300);
    Console.WriteLine();
    Console.WriteLine("host: " + what);
}
void waitFor(string message)
{
    // Checks every 100 ms, up to 300 times (about 30 seconds), for any message that starts with
    // the given prefix. On a timeout it returns without error and the program carries on.
    for (int i = 0; i < 300 && !messages.ToArray().Any(m => m.StartsWith(message)); i++)
    {
        Thread.Sleep(100);
    }
}

// Registration
DeviceRegisterInfo registerInfo = new DeviceRegisterInfo();
Console.WriteLine($"host: registers {registerInfo.Description}, model {registerInfo.Model}, VID {registerInfo.VID}, PID {registerInfo.PID}, {(DeviceType)registerInfo.DeviceType}, " +
    $"interfaces {(SupportedInterfaces)registerInfo.SupportedInterfaces}, layout {(KeyboardLayout)registerInfo.SupportedKeyboardLayout}, id {registerInfo.Id}");
// VID and PID are hexadecimal strings, and base 16 parsing turns, for example, "1A2B" into 0x1A2B.
// A string that is not hex throws FormatException.
ushort vendorId = Convert.ToUInt16(registerInfo.VID, 16);
ushort productId = Convert.ToUInt16(registerInfo.PID, 16);

// The update server's address is read when the keyboard connects.
using UpdateServer updateServer = new UpdateServer(vendorId, productId, "1020");
Environment.SetEnvironmentVariable("NORLALIA_UPDATE_SERVER", updateServer.BaseAddress);

// Connection
DeviceRepository repository = new DeviceRepository();
repository.DeviceAdded += added =>
{
    // The handlers are attached as soon as the repository reports a device, so events it raises
    // afterwards are printed.
    added.Connected += d => Console.WriteLine("host: connected");
    added.Disconnected += d => Console.WriteLine("host: disconnected");
    added.ConfigurationChanged += (d, element) => Console.WriteLine("host: configuration changed: " + element);
    added.SendMessage += (d, message) =>
    {
        Console.WriteLine("host: message " + message);
        // The lock keeps concurrent adds from corrupting the list if the event fires on more than
        // one thread.
        lock (messages)
        {
            messages.Add(message);
        }
    };
};
// The constructor opens the pseudo-terminal and registers these ids with the macro engine, so the
// interface name exists before the repository is told about it.
Keyboard keyboard = new Keyboard(vendorId, productId);
IDeviceManager2 device = repository.InterfaceArrived(keyboard.InterfaceName);

// Lighting layout
step("lighting layout");
device.LightingManager.GetLeds(out IList<Led> leds);
device.LightingManager.GetGroups(out IList<Group> groups);
device.LightingManager.GetLightingCapabilites(out LightingCapabilities capabilities);
device.GetPredefinedAnimations(out IList<PredefinedAnimation> animations);
Console.WriteLine("host: LEDs " + string.Join(", ", leds.Select(l => l.ID + " " + l.Description + (l.Capabilities.IsMacroModeAttached ? " (macro mode)" : ""))));
Console.WriteLine("host: groups " + string.Join(", ", groups.Select(g => g.Description + " [" + string.Join(" ", g.Leds.Select(l => l.ID)) + "]")));
// Tempo values are key/value pairs, so each one prints in the form "[text, value]".
Console.WriteLine("host: effects " + capabilities.SupportedEffects + ", tempos " + string.Join(" ", capabilities.Tempo.Values) + ", brightness " + capabilities.Brightness.Min + "-" + capabilities.Brightness.Max);
Console.WriteLine("host: predefined animations " + string.Join(", ", animations.Select(a => a.ID + " " + a.Name)));

// Lighting play
step("plays the predefined animation '" + animations[1].Name + "' customized: fast, green, brightness 80");
// Index 1 is the second predefined animation, so the list must hold at least two or this throws.
// The colour 0x00FF00 in RRGGBB order is the green named in the step.
PredefinedAnimation breathing = animations[1];
breathing.Tempo = 50;
breathing.Colors = new uint[] { 0x00FF00 };
breathing.Brightness = 80;
Console.WriteLine("host: " + device.LightingManager.PlayCustomizedPredifinedAnimation(breathing));
step("plays a custom animation of LEDs 1 and 2: red and blue morph");
// This is one looped sequence over LEDs 1 and 2, with a single Morph action that blends two
// colours over 1500.
Animation custom = new Animation { ID = 100, Name = "Red blue", Sequences = new List<Sequence> { new Sequence { IsLooped = true, LEDs = new List<int> { 1, 2 }, Actions = new List<LightingAction> { new LightingAction { Effect = Effect.Morph, Tempo = 100, Duration = 1500, Color = new uint[] { 0xFF0000, 0x0000FF } } } } } };
Console.WriteLine("host: " + device.LightingManager.PlayAnimation(custom));
step("macro mode colours red, green, blue");
Console.WriteLine("host: " + device.LightingManager.SetColorsForMacroModes(new uint[] { 0xFF0000, 0x00FF00, 0x0000FF }));
step("global brightness 50");
Console.WriteLine("host: " + device.LightingManager.SetGlobalBrightnessLevel(50));
step("global brightness 0");
Console.WriteLine("host: " + device.LightingManager.SetGlobalBrightnessLevel(0));

// Settings
step("settings: game mode on with left Shift locked, polling rate index 2, sleep timer index 1");
// All settings travel as strings, booleans and indexes alike. Each selected index is sent together
// with the flag that enables it.
device.SettingsManager.UpdateSettings(new Dictionary<string, string> { { "GameMode", "true" }, { "LockLeftShiftKey", "true" }, { "PollingRateDelay", "true" }, { "PollingRateDelaySelectedIndex", "2" }, { "SleepTimer", "true" }, { "SleepTimerSelectedIndex", "1" } });
step("settings: standard key grouping off");
device.SettingsManager.UpdateSettings(new Dictionary<string, string> { { "IsStandardKeyGrouping", "false" } });
// The LEDs are read again after the pause to show whether turning standard key grouping off
// changed the LED list.
Thread.Sleep(300);
device.LightingManager.GetLeds(out leds);
Console.WriteLine("host: LEDs now " + string.Join(", ", leds.Select(l => l.ID + " " + l.Description)));

// Messages
step("cmd:IsStandardKeyGroupingChanged:true, cmd:GetCurrentFirmwareVersion");
// Commands are "cmd:" strings, optionally followed by an argument after another colon, and any
// replies come back through SendMessage.
device.MessageRecived("cmd:IsStandardKeyGroupingChanged:true");
device.MessageRecived("cmd:GetCurrentFirmwareVersion");

// Macros
step("macros for mode 0: M1 a keystroke Shift+A with a delay of 100 ms, M2 a recorded macro, repeated twice");
// The keystroke has two key-down events (flags 0), for virtual keys 0xA0 Left Shift and 0x41 A.
// The macro presses and releases H, waits 50 ms, then presses and releases I (flags 1 marks a
// release), and is repeated up to twice.
Keystroke keystroke = new Keystroke { RepeatOption = RepeatOption.RunOnce, Delay = 100, Events = new List<MacroEvent> { new KeyboardEvent(Guid.Empty, 0xA0, 0, 0, 0, 0, "Left Shift"), new KeyboardEvent(Guid.Empty, 0x41, 0, 0, 0, 0, "A") } };
Macro macro = new Macro { RepeatOption = RepeatOption.Repeat, MaxRepeatCount = 2, Events = new List<MacroEvent> { new KeyboardEvent(Guid.Empty, 0x48, 0, 0, 0, 0, "H"), new KeyboardEvent(Guid.Empty, 0x48, 0, 0, 1, 0, "H"), new TimeSpanEvent(Guid.Empty, 50), new KeyboardEvent(Guid.Empty, 0x49, 0, 0, 0, 0, "I"), new KeyboardEvent(Guid.Empty, 0x49, 0, 0, 1, 0, "I") } };
device.MacroManager.SetKeyActions(new List<ActionPerKey>
{
    new ActionPerKey { KeyID = 4, ActionPerMode = new List<ActionPerMode> { new ActionPerMode { ModeID = 0, Macro = keystroke } } },
    new ActionPerKey { KeyID = 5, ActionPerMode = new List<ActionPerMode> { new ActionPerMode { ModeID = 0, Macro = macro } } }
}, false);
Thread.Sleep(300);
// The mode is printed again after the MacroMode key, so the two lines show any change.
Console.WriteLine("host: macro mode " + device.MacroModeProvider.CurrentMode + " of " + device.MacroModeProvider.MacroModesCount);

// The keyboard's own keys
step("the keyboard's M2 key");
// Press sends a 5-byte report starting with 0x05 for the key code (M2 is 2) and then one for code
// 0 as the release. The key actions it returns are ignored here.
keyboard.Press(Keyboard.Key.M2);
step("the keyboard's MacroMode key");
keyboard.Press(Keyboard.Key.MacroMode);
Thread.Sleep(300);
Console.WriteLine("host: macro mode " + device.MacroModeProvider.CurrentMode);
step("the keyboard's Alien key");
keyboard.Press(Keyboard.Key.Alien);
step("the keyboard's ProfileSwitch key");
keyboard.Press(Keyboard.Key.ProfileSwitch);

// Profiles
step("profiles");
// The out lists are discarded, and only the two Result values are printed.
Console.WriteLine("host: GetProfiles " + device.ProfileManager.GetProfiles(out _) + ", GetMaxNumberOfProfiles " + device.ProfileManager.GetMaxNumberOfProfiles(out _));

// Reset
step("cmd:ResetDevice");
device.MessageRecived("cmd:ResetDevice");

// Firmware update
step("cmd:CheckForUpdate");
device.MessageRecived("cmd:CheckForUpdate");
// The update runs in the background, so the program waits for the reply prefix before the next
// command, and continues even if the reply never arrives.
waitFor("response:CheckForUpdateDone");
step("cmd:UpdateFirmware");
device.MessageRecived("cmd:UpdateFirmware");
waitFor("response:UpdateFirmware:UpdateDone");
step("cmd:UpdateFirmwareDone");
device.MessageRecived("cmd:UpdateFirmwareDone");

// The keyboard leaves
step("the keyboard leaves");
repository.InterfaceRemoved(keyboard.InterfaceName);
device.Release();
// Dispose writes a blank report so the firmware thread's blocked read returns, sees the disposed
// flag and exits.
keyboard.Dispose();

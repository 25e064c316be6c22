// Stand-in for the host SDK's SOLRATRA.FX.Core.Constant: the constants the plug-in uses.
using System;

namespace SOLRATRA.FX.Core.Constant
{
    public enum Result
    {
        Success,
        Failure
    }

    public enum DeviceType
    {
        Unknown,
        Keyboard
    }

    public enum KeyboardLayout
    {
        Unknown,
        ANSI,
        ISO
    }

    [Flags]
    public enum SupportedInterfaces
    {
        Lighting = 1,
        Macro = 2,
        Settings = 4
    }

    public enum ConfigElement
    {
        Keyboard
    }

    public enum ActionType
    {
        KEYSTROKE,
        MACRO,
        MacroRed
    }

    public enum RepeatOption
    {
        RunOnce,
        InfiniteWhilePress,
        Toggle,
        Repeat
    }

    [Flags]
    public enum Effect
    {
        Static = 1,
        Pulse = 2,
        Morph = 4,
        Spectrum = 8
    }

    public enum BrightnessControlLevel
    {
        None,
        Global,
        PerLed
    }

    [Flags]
    public enum Direction
    {
        None = 0,
        LeftToRight = 1,
        RightToLeft = 2
    }

    public enum CustomAnimationSupportLevel
    {
        None,
        Full
    }

    public enum SupportLevel
    {
        None,
        Full
    }

    public enum WorkingMode
    {
        Device,
        Host
    }

    public enum PlayOnEvent
    {
        Always,
        OnKeyPress
    }
}

/*
 * Object model for a device's metadata, filled by DeviceMetadataReader from JSON. It holds device
 * ids, the macro mode count, and two lighting descriptions. Each lighting description lists LEDs,
 * LED groups, lighting capabilities and animations. Every property has a public setter so the
 * deserializer can match JSON keys to property names; renaming a property changes which key fills
 * it. A key missing from the JSON leaves its property at the default: null for arrays,
 * dictionaries and nested objects, and 0 or false otherwise.
 */
using System.Collections.Generic;

namespace NorlaLia_Metadata.Classes
{
    public class DeviceMetadata
    {
        public DeviceInfo DeviceInfo { get; set; }
        public MacroInfo MacroInfo { get; set; }
        /// <summary>
        /// Both lighting properties have the same type and are filled independently, each from its
        /// own key.
        /// </summary>
        public LigthingInfo LigthingInfo { get; set; }
        public LigthingInfo LigthingInfo2 { get; set; }
    }

    public class DeviceInfo
    {
        public string VID { get; set; }
        public string PID { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public int DeviceType { get; set; }
        public int SupportedInterfaces { get; set; }
        public int SupportedKeyboardLayout { get; set; }
        public bool ConvertPredefinedAnimation { get; set; }
    }

    public class MacroInfo
    {
        public int NumberOfModes { get; set; }
    }

    public class LigthingInfo
    {
        /// <summary>
        /// Any of these arrays is null when its key is missing from the JSON.
        /// </summary>
        public LedInfo[] Leds { get; set; }
        public GroupInfo[] Groups { get; set; }
        public LightingCapabilitiesInfo LightingCapabilities { get; set; }
        public AnimationInfo[] Animations { get; set; }
    }

    public class LedInfo
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public int PseudoDeviceIndex { get; set; }
        public bool CanBeTurnedOff { get; set; }
        public bool IsMacroModeAttached { get; set; }
        public bool IsPowerStatusLED { get; set; }
    }

    public class GroupInfo
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public int[] LEDs { get; set; }
    }

    /// <summary>
    /// Holds three integers read from JSON. Nothing in this model checks them against each other.
    /// </summary>
    public class MinMaxInfo
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public int Step { get; set; }
    }

    public class LightingCapabilitiesInfo
    {
        public int SupportedEffects { get; set; }
        /// <summary>
        /// These dictionaries map strings to integers, with keys taken as they appear in the JSON
        /// object.
        /// </summary>
        public Dictionary<string, int> Tempo { get; set; }
        public Dictionary<string, int> Duration { get; set; }
        public int BrightnessControlLevel { get; set; }
        public MinMaxInfo Brightness { get; set; }
        public int Directions { get; set; }
        public MinMaxInfo Angle { get; set; }
        public bool OnKeyPressSupported { get; set; }
        public bool CanChangeBootupAnimation { get; set; }
        public int CustomAnimationsSupport { get; set; }
    }

    public class AnimationCapabilitiesInfo
    {
        public int SupportLevel { get; set; }
        public int WorkingMode { get; set; }
        public bool SupportsBrightnessCtrl { get; set; }
        public bool SupportsTempoCtrl { get; set; }
        public bool SupportsDurationCtrl { get; set; }
        public int NumberOfColorSupported { get; set; }
        public int SupportedDirections { get; set; }
        public bool SupportsAngleCtrl { get; set; }
    }

    public class ActionInfo
    {
        public int Effect { get; set; }
        public int Duration { get; set; }
        public int Tempo { get; set; }
        public uint[] Colors { get; set; }
    }

    public class SequenceInfo
    {
        public int PlayOnEvent { get; set; }
        public bool IsLooped { get; set; }
        public int[] LEDs { get; set; }
        /// <summary>
        /// A sequence plays its actions on the listed LED ids; IsLooped and PlayOnEvent are read as
        /// given.
        /// </summary>
        public ActionInfo[] Actions { get; set; }
    }

    public class AnimationInfo
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public AnimationCapabilitiesInfo Capabilities { get; set; }
        public int Direction { get; set; }
        public int Angle { get; set; }
        public int Tempo { get; set; }
        public int Duration { get; set; }
        public int Brightness { get; set; }
        public uint[] Colors { get; set; }
        /// <summary>
        /// An animation carries its own capabilities, its default parameters and colors, and its
        /// sequences.
        /// </summary>
        public SequenceInfo[] Sequences { get; set; }
    }
}

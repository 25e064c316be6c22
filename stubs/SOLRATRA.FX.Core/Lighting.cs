// Stand-in for the host SDK's SOLRATRA.FX.Core.Lighting: the lighting contract and its data types.
using System.Collections.Generic;
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Lighting
{
    public interface ILightingManager
    {
        Result GetGroups(out IList<Group> groups);
        Result GetLeds(out IList<Led> leds);
        Result GetLightingCapabilites(out LightingCapabilities lightingCapabilites);
        Result GetPredefinedAnimations(out IList<PredefinedAnimation> animations);
        Result PlayAnimation(Animation animation);
        Result PlayCustomizedPredifinedAnimation(PredefinedAnimation animation);
        Result SaveCustomAnimation(Animation animation);
        Result SetBootupAnimation(int animationId);
        Result SetColorsForMacroModes(uint[] newColors);
        Result SetDefaultCustomAnimation(Animation animation);
        Result SetDefaultPredefinedAnimation(PredefinedAnimation animation);
        Result StartAnimation(int animationId);
        Result StopAnimation();
        Result SetGlobalBrightnessLevel(int brightness, bool includePowerStatus = false);
    }

    public class LedCapabilities
    {
        public LedCapabilities(bool canBeTurnedOff, bool isMacroModeAttached, bool isPowerStatusLED)
        {
            CanBeTurnedOff = canBeTurnedOff;
            IsMacroModeAttached = isMacroModeAttached;
            IsPowerStatusLED = isPowerStatusLED;
        }

        public bool CanBeTurnedOff { get; }
        public bool IsMacroModeAttached { get; }
        public bool IsPowerStatusLED { get; }
    }

    public class Led
    {
        public Led(int id, string description, int pseudoDeviceIndex, LedCapabilities capabilities)
        {
            ID = id;
            Description = description;
            PseudoDeviceIndex = pseudoDeviceIndex;
            Capabilities = capabilities;
        }

        public int ID { get; }
        public string Description { get; }
        public int PseudoDeviceIndex { get; }
        public LedCapabilities Capabilities { get; }
    }

    public class Group
    {
        public Group(int id, string description, IList<Led> leds)
        {
            ID = id;
            Description = description;
            Leds = leds;
        }

        public int ID { get; }
        public string Description { get; }
        public IList<Led> Leds { get; }
    }

    public class TextValueList
    {
        public TextValueList(IList<KeyValuePair<string, int>> values)
        {
            Values = values;
        }

        public IList<KeyValuePair<string, int>> Values { get; }
    }

    public class MinMaxValues
    {
        public MinMaxValues(int min, int max, int step)
        {
            Min = min;
            Max = max;
            Step = step;
        }

        public int Min { get; }
        public int Max { get; }
        public int Step { get; }
    }

    public class LightingCapabilities
    {
        public LightingCapabilities(Effect supportedEffects, TextValueList tempo, TextValueList duration, BrightnessControlLevel brightnessControlLevel, MinMaxValues brightness, Direction directions, MinMaxValues angle, bool onKeyPressSupported, bool canChangeBootupAnimation, CustomAnimationSupportLevel customAnimationsSupport)
        {
            SupportedEffects = supportedEffects;
            Tempo = tempo;
            Duration = duration;
            BrightnessControlLevel = brightnessControlLevel;
            Brightness = brightness;
            Directions = directions;
            Angle = angle;
            OnKeyPressSupported = onKeyPressSupported;
            CanChangeBootupAnimation = canChangeBootupAnimation;
            CustomAnimationsSupport = customAnimationsSupport;
        }

        public Effect SupportedEffects { get; }
        public TextValueList Tempo { get; }
        public TextValueList Duration { get; }
        public BrightnessControlLevel BrightnessControlLevel { get; }
        public MinMaxValues Brightness { get; }
        public Direction Directions { get; }
        public MinMaxValues Angle { get; }
        public bool OnKeyPressSupported { get; }
        public bool CanChangeBootupAnimation { get; }
        public CustomAnimationSupportLevel CustomAnimationsSupport { get; }
    }

    public class AnimationCapabilities
    {
        public AnimationCapabilities(SupportLevel supportLevel, WorkingMode workingMode, bool supportsBrightnessCtrl, bool supportsTempoCtrl, bool supportsDurationCtrl, int numberOfColorSupported, Direction supportedDirections, bool supportsAngleCtrl, IList<Effect> supportedEffects)
        {
            SupportLevel = supportLevel;
            WorkingMode = workingMode;
            SupportsBrightnessCtrl = supportsBrightnessCtrl;
            SupportsTempoCtrl = supportsTempoCtrl;
            SupportsDurationCtrl = supportsDurationCtrl;
            NumberOfColorSupported = numberOfColorSupported;
            SupportedDirections = supportedDirections;
            SupportsAngleCtrl = supportsAngleCtrl;
            SupportedEffects = supportedEffects;
        }

        public SupportLevel SupportLevel { get; }
        public WorkingMode WorkingMode { get; }
        public bool SupportsBrightnessCtrl { get; }
        public bool SupportsTempoCtrl { get; }
        public bool SupportsDurationCtrl { get; }
        public int NumberOfColorSupported { get; }
        public Direction SupportedDirections { get; }
        public bool SupportsAngleCtrl { get; }
        public IList<Effect> SupportedEffects { get; }
    }

    public class LightingAction
    {
        public Effect Effect { get; set; }
        public int Duration { get; set; }
        public int Tempo { get; set; }
        public uint[] Color { get; set; }
    }

    public class Sequence
    {
        public PlayOnEvent PlayOnEvent { get; set; }
        public bool IsLooped { get; set; }
        public IList<int> LEDs { get; set; }
        public IList<LightingAction> Actions { get; set; }
    }

    public class Animation
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public IList<Sequence> Sequences { get; set; }
    }

    public class PredefinedAnimation : Animation
    {
        public PredefinedAnimation(int id, string description, AnimationCapabilities capabilities, Direction direction, int angle, IList<Sequence> sequences)
        {
            ID = id;
            Name = description;
            Capabilities = capabilities;
            Direction = direction;
            Angle = angle;
            Sequences = sequences;
        }

        public AnimationCapabilities Capabilities { get; }
        public Direction Direction { get; set; }
        public int Angle { get; set; }
        public int Tempo { get; set; }
        public int Duration { get; set; }
        public int Brightness { get; set; }
        public uint[] Colors { get; set; }
    }
}

/*
 * Serves one device's lighting layout from its metadata and forwards animation commands to the
 * device's lighting worker. Every metadata query uses LigthingInfo, or LigthingInfo2 when the
 * device's CurrentConfiguration is 2, and converts the metadata records into the SDK's Led, Group,
 * LightingCapabilities and PredefinedAnimation objects. On missing data or any exception, a query
 * returns Failure with a null output. The play and set-default methods remember the last custom or
 * predefined animation, at most one at a time, and send it only while the device is connected.
 * SetGlobalBrightnessLevel stores a level, replays the remembered animation and switches the
 * device lights through the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorlaLia.Core.Device;
using NorlaLia.Core.Common;
using Newtonsoft.Json;

using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Common;

namespace NorlaLia.Core.Lighting
{
    class LightingManager  : ILightingManager
    {
        private DeviceManager _deviceManager = null;

        /// <summary>
        /// -1 is both the initial value and the value stored for full brightness (100). 0 means the
        /// lights are off, and any other value is kept as given.
        /// </summary>
        private int _globalBrightnessLevel = -1;

        internal int GlobalBrightnessLevel
        {
            get
            {
                return _globalBrightnessLevel;
            }
        }

        /// <summary>
        /// Remembered so that SetGlobalBrightnessLevel can replay them. Every setter clears the
        /// other field, so at most one of the two animation fields is non-null.
        /// </summary>
        private Animation _lastAnimation = null;
        private PredefinedAnimation _lastPredefinedAnimation = null;
        private uint[] _lastNewColors = null;

        internal LightingManager(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public Result GetGroups(out IList<Group> groups)
        {
            groups = null;
            NorlaLia_Metadata.Classes.DeviceMetadata deviceMetaData = _deviceManager.MetaData;
            if (deviceMetaData == null)
            {
                return Result.Failure;
            }
            NorlaLia_Metadata.Classes.LigthingInfo ligthingInfo = deviceMetaData?.LigthingInfo;

            // Configuration 2 selects the second layout; any other value, including the initial 1,
            // uses the first layout.
            if (_deviceManager.CurrentConfiguration == 2)
            {
                ligthingInfo = deviceMetaData?.LigthingInfo2;
            }

            try
            {
                IList<Led> leds = null;

                // Groups are built from the LEDs of the same layout through GetLeds, and a failure
                // result from it is passed through unchanged.
                Result result = GetLeds(out leds);
                if(result != Result.Success || leds == null)
                {
                    return result;
                }

                NorlaLia_Metadata.Classes.GroupInfo[] groupInfos = ligthingInfo?.Groups;
                if (groupInfos == null)
                {
                    return Result.Failure;
                }
                groups = new List<Group>();
                // The join keeps the order of leds and drops group IDs that match no LED. For
                // example, LEDs 1, 2, 3 with group IDs [3, 1, 9] give a group with LEDs 1 and 3,
                // and a repeated ID adds its LED twice.
                foreach (NorlaLia_Metadata.Classes.GroupInfo groupInfo in groupInfos)
                {
                    // INNER JOIN Led with LedInGroup.
                    List<Led> ledsInGroup = (from led in leds
                             join ledInGroup in groupInfo.LEDs on led.ID equals ledInGroup
                             select led).ToList();

                    Group group = new Group(groupInfo.ID, groupInfo.Description, ledsInGroup);
                    groups.Add(group);
                }
            }
            catch(Exception)
            {
                // A null group LED list, or any other exception, discards the groups built so far
                // and returns Failure.
                groups = null;
                return Result.Failure;
            }

            return Result.Success;
        }

        public Result GetLeds(out IList<Led> leds)
        {
            leds = null;
            NorlaLia_Metadata.Classes.DeviceMetadata deviceMetaData = _deviceManager.MetaData;
            if (deviceMetaData == null)
            {
                return Result.Failure;
            }
            NorlaLia_Metadata.Classes.LigthingInfo ligthingInfo = deviceMetaData?.LigthingInfo;

            if (_deviceManager.CurrentConfiguration == 2)
            {
                ligthingInfo = deviceMetaData?.LigthingInfo2;
            }

            try
            {
                NorlaLia_Metadata.Classes.LedInfo[] ledInfos = ligthingInfo?.Leds;
                // Only a missing Leds array fails; an empty array gives Success with an empty
                // list.
                if (ledInfos == null)
                {
                    return Result.Failure;
                }
                leds = new List <Led> ();
                foreach(NorlaLia_Metadata.Classes.LedInfo ledInfo in ledInfos)
                {
                   // Each LedInfo maps to exactly one Led in array order, and its three flags are
                   // packed into LedCapabilities.
                   leds.Add(new Led(ledInfo.ID, ledInfo.Description,ledInfo.PseudoDeviceIndex,new LedCapabilities(ledInfo.CanBeTurnedOff, ledInfo.IsMacroModeAttached, ledInfo.IsPowerStatusLED)));
                }
            }
            catch(Exception)
            {
                leds = null;
                return Result.Failure;
            }
            return Result.Success;
        }

        public Result GetLightingCapabilites(out LightingCapabilities lightingCapabilites)
        {
            lightingCapabilites = null;
            NorlaLia_Metadata.Classes.DeviceMetadata deviceMetaData = _deviceManager.MetaData;
            if (deviceMetaData == null)
            {
                return Result.Failure;
            }
            NorlaLia_Metadata.Classes.LigthingInfo ligthingInfo = deviceMetaData?.LigthingInfo;

            if (_deviceManager.CurrentConfiguration == 2)
            {
                ligthingInfo = deviceMetaData?.LigthingInfo2;
            }

            try
            {
                NorlaLia_Metadata.Classes.LightingCapabilitiesInfo lightingCapabilitesInfo = ligthingInfo?.LightingCapabilities;

                if (lightingCapabilitesInfo == null)
                {
                    return Result.Failure;
                }
                
                // Tempo and Duration pairs are copied in metadata order into text/value lists. A
                // missing Tempo, Duration, Brightness or Angle throws here and ends in Failure.
                List<KeyValuePair<string, int>> list_tempos = new List<KeyValuePair<string, int>>();
                foreach (KeyValuePair<string, int> tempo in lightingCapabilitesInfo.Tempo)
                {
                    list_tempos.Add(new KeyValuePair<string, int>(tempo.Key, tempo.Value));
                }
                TextValueList tempoList = new TextValueList(list_tempos);

                List<KeyValuePair<string, int>> list_durations = new List<KeyValuePair<string, int>>();
                foreach (KeyValuePair<string, int> duration in lightingCapabilitesInfo.Duration)
                {
                    list_durations.Add(new KeyValuePair<string, int>(duration.Key, duration.Value));
                }
                TextValueList durationList = new TextValueList(list_durations);

                MinMaxValues brightnessList = new MinMaxValues(
                    lightingCapabilitesInfo.Brightness.Min,
                    lightingCapabilitesInfo.Brightness.Max,
                    lightingCapabilitesInfo.Brightness.Step);

                MinMaxValues angleList = new MinMaxValues(
                  lightingCapabilitesInfo.Angle.Min,
                  lightingCapabilitesInfo.Angle.Max,
                  lightingCapabilitesInfo.Angle.Step);
                
                // Numeric metadata fields are cast directly to the SDK enums, so their values must
                // match those enum definitions.
                lightingCapabilites = new LightingCapabilities(
                    (Effect)lightingCapabilitesInfo.SupportedEffects,
                    tempoList,
                    durationList,
                    (BrightnessControlLevel)lightingCapabilitesInfo.BrightnessControlLevel,
                    brightnessList,
                    (Direction)lightingCapabilitesInfo.Directions,
                    angleList,
                    lightingCapabilitesInfo.OnKeyPressSupported,
                    lightingCapabilitesInfo.CanChangeBootupAnimation,
                    (CustomAnimationSupportLevel)lightingCapabilitesInfo.CustomAnimationsSupport);
            }
            catch (Exception)
            {
                lightingCapabilites = null;
                return Result.Failure;
            }

            return Result.Success;
        }

        public Result GetPredefinedAnimations(out IList<PredefinedAnimation> animations)
        {
            animations = null;

            NorlaLia_Metadata.Classes.DeviceMetadata deviceMetaData = _deviceManager.MetaData;
            if (deviceMetaData == null)
            {
                return Result.Failure;
            }
            NorlaLia_Metadata.Classes.LigthingInfo ligthingInfo = deviceMetaData?.LigthingInfo;

            if (_deviceManager.CurrentConfiguration == 2)
            {
                ligthingInfo = deviceMetaData?.LigthingInfo2;
            }

            try
            {
                NorlaLia_Metadata.Classes.AnimationInfo[] animationInfos = ligthingInfo?.Animations;
                if(animationInfos == null)
                {
                    return Result.Failure;
                }
                animations = new List<PredefinedAnimation>();
             
                foreach (NorlaLia_Metadata.Classes.AnimationInfo animationInfo in animationInfos)
                {
                    NorlaLia_Metadata.Classes.AnimationCapabilitiesInfo animationCapabilitiesInfo = animationInfo.Capabilities;

                    // A missing Capabilities record throws and fails the whole call, not just this
                    // animation. The last constructor argument is passed as null.
                    AnimationCapabilities animationCapabilities = new AnimationCapabilities(
                        (SupportLevel)animationCapabilitiesInfo.SupportLevel,
                        (WorkingMode)animationCapabilitiesInfo.WorkingMode,
                        animationCapabilitiesInfo.SupportsBrightnessCtrl,
                        animationCapabilitiesInfo.SupportsTempoCtrl,
                        animationCapabilitiesInfo.SupportsDurationCtrl,
                        animationCapabilitiesInfo.NumberOfColorSupported,
                        (Direction)animationCapabilitiesInfo.SupportedDirections,
                        animationCapabilitiesInfo.SupportsAngleCtrl,
                        null
                        );
                    
                    List<Sequence> sequences = new List<Sequence>();
                    // An animation without sequences gets an empty sequence list. A sequence with
                    // null Actions or LEDs throws and fails the whole call.
                    if (animationInfo.Sequences != null)
                    {
                        foreach (NorlaLia_Metadata.Classes.SequenceInfo sequenceInfo in animationInfo.Sequences)
                        {
                            List<LightingAction> actions = new List<LightingAction>();
                            foreach (NorlaLia_Metadata.Classes.ActionInfo actionInfo in sequenceInfo.Actions)
                            {
                                actions.Add(new LightingAction
                                {
                                    Effect = (Effect)actionInfo.Effect,
                                    Duration = actionInfo.Duration,
                                    Tempo = actionInfo.Tempo,
                                    Color = actionInfo.Colors
                                });
                            }
                            // The LED IDs are copied into a new list, so changing a returned
                            // sequence does not alter the metadata array.
                            Sequence sequence = new Sequence
                            {
                                PlayOnEvent = (PlayOnEvent)sequenceInfo.PlayOnEvent,
                                IsLooped = sequenceInfo.IsLooped,
                                LEDs = new List<int>(sequenceInfo.LEDs),
                                Actions = actions
                            };
                            sequences.Add(sequence);
                        }
                    }

                    PredefinedAnimation animation = new PredefinedAnimation(animationInfo.ID, animationInfo.Description, animationCapabilities, (Direction)animationInfo.Direction, animationInfo.Angle, sequences)
                    {
                        Tempo = animationInfo.Tempo,
                        Duration = animationInfo.Duration,
                        Brightness = animationInfo.Brightness,
                        Colors = animationInfo.Colors
                    };
                    animations.Add(animation);
                }
            }
            catch (Exception)
            {
                animations = null;
                return Result.Failure;
            }
            return Result.Success;
        }
        
        public Result PlayAnimation(Animation animation)
        {
            // The animation is remembered even while disconnected, so a later brightness change
            // can replay it. The device's result is returned only when connected.
            _lastAnimation = animation;
            _lastPredefinedAnimation = null;
            if (_deviceManager.IsConnected)
            {
                return _deviceManager.LightingDevice.PlayAnimation(animation, 1);
            }
            return Result.Failure;
        }

        public Result PlayCustomizedPredifinedAnimation(PredefinedAnimation animation)
        {
            _lastPredefinedAnimation = animation;
            _lastAnimation = null;
            if (_deviceManager.IsConnected)
            {
                return _deviceManager.LightingDevice.PlayCustomizedPredifinedAnimation(animation, 1);
            }
            return Result.Failure;
        }

        public Result SaveCustomAnimation(Animation animation)
        {
            return Result.Success;
        }

        public Result SetBootupAnimation(int animationId)
        {
            return Result.Success;
        }

        public Result SetColorsForMacroModes(uint[] newColors)
        {
            _lastNewColors = newColors;
            if (_deviceManager.IsConnected)
            {
                // Returns Success when connected without checking what the lighting worker did
                // with the colors.
                _deviceManager.LightingDevice.SetColorsForMacroModes(newColors, 1);
                return Result.Success;
            }
            return Result.Failure;
        }

        public Result SetDefaultCustomAnimation(Animation animation)
        {
            // When the animation passed compares equal (by ==) to the one remembered, returns
            // Success without resending, even if the device has disconnected since.
            if (_lastAnimation == animation)
            {
                return Result.Success;
            }

            _lastAnimation = animation;
            _lastPredefinedAnimation = null;
            if (_deviceManager.IsConnected)
            {
                return _deviceManager.LightingDevice.PlayAnimation(animation, 1);
            }
            return Result.Failure;
        }

        public Result SetDefaultPredefinedAnimation(PredefinedAnimation animation)
        {
            // Same short-circuit as SetDefaultCustomAnimation, checked against the remembered
            // predefined animation.
            if (_lastPredefinedAnimation == animation)
            {
                return Result.Success;
            }

            _lastPredefinedAnimation = animation;
            _lastAnimation = null;
            if (_deviceManager.IsConnected)
            {
                return _deviceManager.LightingDevice.PlayCustomizedPredifinedAnimation(animation, 1);
            }
            return Result.Failure;
        }

        public Result StartAnimation(int animationId)
        {
            return Result.Success;
        }

        public Result StopAnimation()
        {
            return Result.Success;
        }

        public Result SetGlobalBrightnessLevel(int brightness, bool includePowerStatus = false)
        {
            // Example: 100 stores -1, 40 stores 40, and 0 stores 0.
            if (brightness == 100)
            {
                _globalBrightnessLevel = -1;
            }
            else
            {
                _globalBrightnessLevel = brightness;
            }

            // The replay happens after the level is stored, so the resent animation is played with
            // the new GlobalBrightnessLevel already in place. The replay's result is ignored.
            if (_lastAnimation != null)
            {
                PlayAnimation(_lastAnimation);
            }
            else if (_lastPredefinedAnimation != null)
            {
                PlayCustomizedPredifinedAnimation(_lastPredefinedAnimation);
            }

            // Any level other than 0, including the -1 stored for 100, takes the first branch and
            // calls SetDeviceLights(false); level 0 calls SetDeviceLights(true). Only level 0
            // while disconnected returns Failure; other levels return Success even when nothing
            // was sent.
            bool turnOnDevice = _globalBrightnessLevel != 0;

            if (turnOnDevice)
            {
                if (_deviceManager.IsConnected)
                {
                    _deviceManager.LightingDevice.SetDeviceLights(false);
                }
            }
            else
            {
                if (_deviceManager.IsConnected)
                {
                    _deviceManager.LightingDevice.SetDeviceLights(true);
                }
                else
                {
                    return Result.Failure;
                }
            }

            return Result.Success;
        }
    }
}

/*
 * Turns lighting calls into jobs queued on the device manager's SynchronizedTaskFactory, so each
 * public method returns Success once the job is queued rather than when the keyboard has applied
 * it. Only a null animation or a null Sequences list gives Failure up front. play walks every
 * sequence and sends each of its LEDs the same action list through KeyboardDevice.SetLedAnimation,
 * with a brightness that scaleBrightness has already adjusted by the lighting manager's global
 * level.
 */
using System.Collections.Generic;
using System.Linq;
using NorlaLia.Core.Common;
using NorlaLia.Core.Lighting;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;

namespace NorlaLia.Core.Device
{
    class LightingDevice
    {
        private DeviceManager _deviceManager = null;

        public LightingDevice(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public Result PlayAnimation(Animation animation, int profileId)
        {
            // A plain animation asks for brightness 100, which scaleBrightness then scales: a
            // global level of 50 gives 50, and -1 gives 100. No customization is passed, so each
            // sequence's own actions go out unchanged.
            return play(animation, profileId, scaleBrightness(100), null);
        }

        // A customized predefined animation plays with its own tempo, duration, brightness and colours.
        public Result PlayCustomizedPredifinedAnimation(PredefinedAnimation animation, int profileId)
        {
            return play(animation, profileId, scaleBrightness(animation.Brightness), animation);
        }

        public Result SetColorsForMacroModes(uint[] newColors, int profileId)
        {
            // The profile number is cast straight to KeyboardDevice.ProfileId, and the colour
            // array is handed on as given.
            _deviceManager.SynchronizedTaskFactory.StartNew(() => KeyboardDevice.SetMacroModeColors(_deviceManager, (KeyboardDevice.ProfileId)profileId, newColors));
            return Result.Success;
        }

        public Result SetDeviceLights(bool turnOff)
        {
            _deviceManager.SynchronizedTaskFactory.StartNew(() => KeyboardDevice.SetDeviceLights(_deviceManager, turnOff));
            return Result.Success;
        }

        private Result play(Animation animation, int profileId, byte brightness, PredefinedAnimation customization)
        {
            // Brightness is computed by the caller before the job is queued, so a later change of
            // the global level does not affect a job already waiting. The animation itself is only
            // captured by reference, so its sequences are read when the job runs.
            if (animation?.Sequences == null)
            {
                return Result.Failure;
            }

            _deviceManager.SynchronizedTaskFactory.StartNew(() =>
            {
                foreach (Sequence sequence in animation.Sequences)
                {
                    IList<LightingAction> actions = sequence.Actions;
                    if (customization != null)
                    {
                        // Every action gets the customization's Tempo and Duration, and keeps its
                        // own Effect. It keeps its own colours only when Colors is null. The new
                        // list leaves the animation's own actions untouched.
                        actions = actions.Select(a => new LightingAction { Effect = a.Effect, Tempo = customization.Tempo, Duration = customization.Duration, Color = customization.Colors ?? a.Color }).ToList();
                    }
                    foreach (int led in sequence.LEDs)
                    {
                        KeyboardDevice.SetLedAnimation(_deviceManager, (KeyboardDevice.ProfileId)profileId, (byte)led, brightness, sequence.IsLooped, actions);
                    }
                }
            });
            return Result.Success;
        }

        // LightingManager's GlobalBrightnessLevel (-1 is full) scales what is sent.
        private byte scaleBrightness(int brightness)
        {
            int globalBrightnessLevel = ((LightingManager)_deviceManager.LightingManager).GlobalBrightnessLevel;
            // Integer arithmetic truncates: brightness 80 at level 50 gives 80 * 50 / 100 = 40,
            // and 75 at level 33 gives 2475 / 100 = 24.
            return (byte)(globalBrightnessLevel < 0 ? brightness : brightness * globalBrightnessLevel / 100);
        }
    }
}

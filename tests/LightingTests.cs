using System.Collections.Generic;
using System.Linq;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using Xunit;

namespace NorlaLia.Tests
{
    public class LightingTests
    {
        /// <summary>
        /// One looped sequence on LEDs 2 and 4: a two-colour morph with tempo 100 and a 1500
        /// duration, with no brightness of its own.
        /// </summary>
        private static Animation redBlueMorph()
        {
            return new Animation { Sequences = new List<Sequence> { new Sequence { IsLooped = true, LEDs = new List<int> { 2, 4 }, Actions = new List<LightingAction> { new LightingAction { Effect = Effect.Morph, Tempo = 100, Duration = 1500, Color = new uint[] { 0xFF0000, 0x0000FF } } } } } };
        }

        /// <summary>
        /// Renders each of the four lists as one line; an animation is summed up by its first
        /// sequence's first action only, so every predefined animation needs at least one of both.
        /// </summary>
        private static string[] layout(ILightingManager lighting)
        {
            lighting.GetLeds(out IList<Led> leds);
            lighting.GetGroups(out IList<Group> groups);
            lighting.GetLightingCapabilites(out LightingCapabilities capabilities);
            lighting.GetPredefinedAnimations(out IList<PredefinedAnimation> animations);
            return new[]
            {
                string.Join(", ", leds.Select(l => l.ID + " " + l.Description + (l.Capabilities.IsMacroModeAttached ? " (macro mode)" : ""))),
                string.Join(", ", groups.Select(g => g.Description + " " + string.Join(" ", g.Leds.Select(l => l.ID)))),
                capabilities.SupportedEffects + ", " + string.Join(" ", capabilities.Tempo.Values.Select(t => t.Key + " " + t.Value)) + ", brightness step " + capabilities.Brightness.Step,
                string.Join(", ", animations.Select(a => a.Name + " " + a.Sequences[0].Actions[0].Effect + (a.Sequences[0].IsLooped ? " looped" : "") + " LEDs " + string.Join(" ", a.Sequences[0].LEDs)))
            };
        }

        [Fact]
        public void TheLayoutIsTheMetadataOfTheCurrentConfiguration()
        {
            using Connection connection = new Connection();

            // With the standard grouping there are four LEDs, and only the macro keys LED is
            // attached to the macro mode.
            Assert.Equal(new[]
            {
                "1 Left keys, 2 Right keys, 3 Macro keys (macro mode), 4 Alien head",
                "Keys 1 2, Macro keys 3, Logo 4",
                "Static, Pulse, Morph, Slow 200 Medium 100 Fast 50, brightness step 10",
                "Static Static LEDs 1 2 3 4, Breathing Pulse looped LEDs 1 2 3 4, Color morph Morph looped LEDs 1 2"
            }, layout(connection.Device.LightingManager));
            // The device reports the same three predefined animations as its lighting manager.
            connection.Device.GetPredefinedAnimations(out IList<PredefinedAnimation> animations);
            Assert.Equal(3, animations.Count);

            // This host message switches the grouping directly, giving three LEDs without the
            // Alien head, no Morph effect, two tempos and a coarser brightness step.
            connection.Device.MessageRecived("cmd:IsStandardKeyGroupingChanged:false");

            Assert.Equal(new[]
            {
                "1 WASD keys, 2 Other keys, 3 Macro keys (macro mode)",
                "Gaming keys 1, All keys 1 2 3",
                "Static, Pulse, Slow 200 Fast 50, brightness step 25",
                "Static Static LEDs 1 2 3, Gaming pulse Pulse looped LEDs 1"
            }, layout(connection.Device.LightingManager));
        }

        [Fact]
        public void AnimationsReachTheKeyboardWithTheirLedsColoursAndTiming()
        {
            using Connection connection = new Connection();
            ILightingManager lighting = connection.Device.LightingManager;
            lighting.GetPredefinedAnimations(out IList<PredefinedAnimation> animations);
            // Breathing, changed in every setting the keyboard shows.
            PredefinedAnimation customized = animations[1];
            customized.Tempo = 50;
            customized.Duration = 500;
            customized.Brightness = 40;
            customized.Colors = new uint[] { 0x00FF00 };

            Assert.Equal(Result.Success, lighting.PlayCustomizedPredifinedAnimation(customized));
            Assert.Equal(Result.Success, lighting.PlayAnimation(redBlueMorph()));
            Assert.Equal(Result.Success, lighting.SetColorsForMacroModes(new uint[] { 0xFF0000, 0x00FF00, 0x0000FF }));

            // The macro mode colours are sent last, so waiting for them also covers the two
            // animations; they arrive as one entry in the order given.
            Connection.Wait(() => connection.Keyboard.MacroModeColors.ContainsKey(1));
            Assert.Equal("FF0000 00FF00 0000FF", connection.Keyboard.MacroModeColors[1]);
            // The pulse was played on LEDs 1 to 4 and the morph then on 2 and 4, so the entry for
            // 3 keeps the customized pulse and the entry for 4 the morph, which with no brightness
            // set shows 100.
            Assert.Equal("brightness 40, looped: effect 2 tempo 50 duration 500 colours 00FF00", connection.Keyboard.Lights[(1, 3)]);
            Assert.Equal("brightness 100, looped: effect 4 tempo 100 duration 1500 colours FF0000 0000FF", connection.Keyboard.Lights[(1, 4)]);
        }

        [Fact]
        public void TheGlobalBrightnessScalesTheLastAnimationAndZeroTurnsTheLightsOff()
        {
            using Connection connection = new Connection();
            ILightingManager lighting = connection.Device.LightingManager;
            lighting.PlayAnimation(redBlueMorph());

            // Halving the global level re-sends the last animation at brightness 50 with the
            // lights still on.
            lighting.SetGlobalBrightnessLevel(50);
            Connection.Wait(() => connection.Keyboard.Lights.TryGetValue((1, 2), out string light) && light.StartsWith("brightness 50,"));
            Assert.False(connection.Keyboard.LightsOff);

            // Zero switches the lights off while keeping the animation, now at brightness 0; 100
            // brings them back at full brightness.
            lighting.SetGlobalBrightnessLevel(0);
            Connection.Wait(() => connection.Keyboard.LightsOff);
            Assert.StartsWith("brightness 0,", connection.Keyboard.Lights[(1, 4)]);

            lighting.SetGlobalBrightnessLevel(100);
            Connection.Wait(() => !connection.Keyboard.LightsOff);
            Assert.StartsWith("brightness 100,", connection.Keyboard.Lights[(1, 4)]);
        }

        [Fact]
        public void TheSameDefaultAnimationSendsNothingAndNoAnimationPlaysDisconnected()
        {
            using Connection connection = new Connection();
            ILightingManager lighting = connection.Device.LightingManager;
            Animation animation = redBlueMorph();
            lighting.GetPredefinedAnimations(out IList<PredefinedAnimation> animations);

            Assert.Equal(Result.Success, lighting.SetDefaultPredefinedAnimation(animations[0]));
            Assert.Equal(Result.Success, lighting.SetDefaultCustomAnimation(animation));
            // Settle before reading the count so that the reports of the first two calls are in
            // it.
            connection.Settle();
            int reports = connection.Keyboard.Reports;
            // Setting the same default animation again must send nothing.
            Assert.Equal(Result.Success, lighting.SetDefaultCustomAnimation(animation));
            connection.Settle();
            Assert.Equal(reports, connection.Keyboard.Reports);

            // Once the interface has left, every lighting call fails, whatever the animation or
            // value.
            connection.Repository.InterfaceRemoved(connection.Keyboard.InterfaceName);

            Assert.Equal(Result.Failure, lighting.PlayAnimation(animation));
            Assert.Equal(Result.Failure, lighting.PlayCustomizedPredifinedAnimation(animations[1]));
            Assert.Equal(Result.Failure, lighting.SetDefaultCustomAnimation(redBlueMorph()));
            Assert.Equal(Result.Failure, lighting.SetDefaultPredefinedAnimation(animations[2]));
            Assert.Equal(Result.Failure, lighting.SetColorsForMacroModes(new uint[] { 0, 0, 0 }));
            Assert.Equal(Result.Failure, lighting.SetGlobalBrightnessLevel(0));
        }
    }
}

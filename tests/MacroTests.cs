using System;
using System.Collections.Generic;
using AWCC.Macro.Engine;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;
using Stubs;
using Xunit;

namespace NorlaLia.Tests
{
    public class MacroTests
    {
        /// <summary>
        /// down and up differ only in the fifth constructor argument, 0 for a press and 1 for a
        /// release.
        /// </summary>
        private static KeyboardEvent down(ushort virtualKey)
        {
            return new KeyboardEvent(Guid.Empty, virtualKey, 0, 0, 0, 0, "");
        }

        private static KeyboardEvent up(ushort virtualKey)
        {
            return new KeyboardEvent(Guid.Empty, virtualKey, 0, 0, 1, 0, "");
        }

        /// <summary>
        /// One ActionPerMode per pair, in the order given.
        /// </summary>
        private static ActionPerKey key(int keyId, params (int Mode, KeyAction Action)[] actions)
        {
            ActionPerKey actionPerKey = new ActionPerKey { KeyID = keyId };
            foreach ((int mode, KeyAction action) in actions)
            {
                actionPerKey.ActionPerMode.Add(new ActionPerMode { ModeID = mode, Macro = action });
            }
            return actionPerKey;
        }

        /// <summary>
        /// count must be the number of macros the keyboard should hold afterwards, or the wait
        /// times out.
        /// </summary>
        private static void setKeyActions(Connection connection, int count, params ActionPerKey[] actionsPerKey)
        {
            Assert.Equal(Result.Success, connection.Device.MacroManager.SetKeyActions(actionsPerKey, false));
            Connection.Wait(() => connection.Keyboard.Macros.Count == count);
        }

        [Fact]
        public void KeyActionsBecomeTheKeyboardsMacroDataPerMode()
        {
            using Connection connection = new Connection();
            Keystroke keystroke = new Keystroke { RepeatOption = RepeatOption.Toggle, Delay = 30, Events = { down(0xA2), down(0x41), down(0xA0) } };
            Macro macro = new Macro { RepeatOption = RepeatOption.InfiniteWhilePress, Events = { down(0x48), new TimeSpanEvent(Guid.Empty, 20), up(0x48) } };
            Macro once = new Macro { RepeatOption = RepeatOption.RunOnce, MaxRepeatCount = 5, Events = { down(0x49), up(0x49) } };
            Keystroke repeated = new Keystroke { RepeatOption = RepeatOption.Repeat, MaxRepeatCount = 3, Events = { down(0x42) } };
            // An action of another type, which the test expects to leave no macro, hence a count
            // of 4 for five actions.
            KeyAction other = new KeyAction { ActionType = ActionType.MacroRed, Events = { down(0x43) } };

            setKeyActions(connection, 4, key(4, (0, keystroke), (2, once)), key(5, (0, macro)), key(6, (0, other)), key(7, (1, repeated)));

            // The keystroke's three presses come out with 0xA2 and 0xA0 made before 0x41, released
            // in reverse order and followed by its delay.
            Assert.Equal("Toggle x0: make 0xA2, make 0xA0, make 0x41, break 0x41, break 0xA0, break 0xA2, delay 30, end", connection.Keyboard.Macros[(1, 4, 0)]);
            // RunOnce becomes one repeat, whatever MaxRepeatCount says.
            Assert.Equal("Repeat x1: make 0x49, break 0x49, end", connection.Keyboard.Macros[(1, 4, 2)]);
            // InfiniteWhilePress shows as Pressed with count 0, and the TimeSpanEvent as a 20
            // delay between make and break.
            Assert.Equal("Pressed x0: make 0x48, delay 20, break 0x48, end", connection.Keyboard.Macros[(1, 5, 0)]);
            // A keystroke of one press also gets its break.
            Assert.Equal("Repeat x3: make 0x42, break 0x42, end", connection.Keyboard.Macros[(1, 7, 1)]);
        }

        [Fact]
        public void SetModeSetsTheKeyboardsKeyMode()
        {
            using Connection connection = new Connection();

            connection.Device.MacroModeProvider.SetMode(2);

            // The key mode is one above the mode id: mode 2 gives key mode 3, of three macro
            // modes.
            Connection.Wait(() => connection.Keyboard.KeyMode == 3);
            Assert.Equal(2, connection.Device.MacroModeProvider.CurrentMode);
            Assert.Equal(3, connection.Device.MacroModeProvider.MacroModesCount);
        }

        [Fact]
        public void AMacroKeyHandsTheEngineTheMacroOfTheCurrentMode()
        {
            using Connection connection = new Connection();
            Macro modeZero = new Macro { RepeatOption = RepeatOption.Repeat, MaxRepeatCount = 1, Events = { down(0x48), up(0x48) } };
            Macro modeOne = new Macro { RepeatOption = RepeatOption.Repeat, MaxRepeatCount = 1, Events = { down(0x49), up(0x49) } };
            Keystroke keystroke = new Keystroke { RepeatOption = RepeatOption.RunOnce, Events = { down(0x41) } };
            setKeyActions(connection, 3, key(4, (0, modeZero), (1, modeOne)), key(5, (0, keystroke)));

            // In mode 0 M1 hands back the mode 0 macro, twice; M2 and M3 hand back nothing even
            // though key 5 holds a keystroke.
            Assert.Equal(new KeyAction[] { modeZero, modeZero }, connection.Keyboard.Press(Keyboard.Key.M1));
            Assert.Empty(connection.Keyboard.Press(Keyboard.Key.M2));
            Assert.Empty(connection.Keyboard.Press(Keyboard.Key.M3));

            connection.Device.MacroModeProvider.SetMode(1);
            // After mode 1 is set, M1 gives the mode 1 macro instead.
            Connection.Wait(() => connection.Keyboard.KeyMode == 2);
            Assert.Equal(new KeyAction[] { modeOne, modeOne }, connection.Keyboard.Press(Keyboard.Key.M1));
        }

        [Fact]
        public void TheMacroModeKeyStepsTheModeAndWrapsAfterTheLast()
        {
            using Connection connection = new Connection();

            // From key mode 1 after connecting, each press steps one up, and the press after 3
            // wraps to 1.
            foreach (int keyMode in new[] { 2, 3, 1 })
            {
                connection.Keyboard.Press(Keyboard.Key.MacroMode);
                Connection.Wait(() => connection.Keyboard.KeyMode == keyMode);
            }
        }

        [Fact]
        public void TheAlienKeyTogglesGameMode()
        {
            using Connection connection = new Connection();

            // Each press flips game mode, which disables or restores Win on the profiles checked.
            connection.Keyboard.Press(Keyboard.Key.Alien);
            Connection.Wait(() => connection.Keyboard.Keys[(3, "Win")] == "disabled");
            Assert.Equal("disabled", connection.Keyboard.Keys[(1, "Win")]);

            connection.Keyboard.Press(Keyboard.Key.Alien);
            Connection.Wait(() => connection.Keyboard.Keys[(3, "Win")] == "normal");
            Assert.Equal("normal", connection.Keyboard.Keys[(1, "Win")]);
        }

        [Fact]
        public void TheProfileSwitchKeyReadsTheActiveProfile()
        {
            using Connection connection = new Connection();

            connection.Keyboard.Press(Keyboard.Key.ProfileSwitch);
            // Asserted without waiting: the profile changes within Press.
            Assert.Equal(2, connection.Keyboard.Profile);

            // Known to be on the second profile, the plug-in goes back to the first before it sets the mode.
            connection.Device.MacroModeProvider.SetMode(1);
            Connection.Wait(() => connection.Keyboard.KeyMode == 2);
            // Both the profile, back to 1, and key mode 2 are expected after this one call.
            Assert.Equal(1, connection.Keyboard.Profile);
        }
    }
}

using System.Collections.Generic;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Profile;
using Xunit;

namespace NorlaLia.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ArrivalConnectsWithTheDefaultSettingsAndLeavingDisconnects()
        {
            // No using here: the test removes the interface itself, so only the keyboard is
            // disposed at the end.
            Connection connection = new Connection();

            Assert.True(connection.Device.IsConnected);
            // The device event comes first, then the message the device sends to the host.
            Assert.Equal(new[] { "Connected", "cmd:DeviceConnected" }, connection.Received);
            Assert.Equal("normal", connection.Keyboard.Keys[(3, "Alien head")]);
            Assert.Equal(1, connection.Keyboard.Profile);

            connection.Repository.InterfaceRemoved(connection.Keyboard.InterfaceName);

            Assert.False(connection.Device.IsConnected);
            Assert.Equal(new[] { "Connected", "cmd:DeviceConnected", "Disconnected", "cmd:DeviceDisconnected" }, connection.Received);
            connection.Keyboard.Dispose();
        }

        [Fact]
        public void SettingsReachTheKeyboard()
        {
            using Connection connection = new Connection();

            // Values are strings; the test expects a selected index to arrive one higher, as
            // polling rate index 2 becomes report rate 3 and sleep timer index 3 becomes 4.
            connection.Device.SettingsManager.UpdateSettings(new Dictionary<string, string> { { "GameMode", "true" }, { "LockTabKey", "true" }, { "PollingRateDelay", "true" }, { "PollingRateDelaySelectedIndex", "2" }, { "SleepTimer", "true" }, { "SleepTimerSelectedIndex", "3" } });

            // Waits on the Tab lock and the sleep timer, then checks that game mode disabled Win
            // on all three profiles and left Left Shift alone.
            Connection.Wait(() => connection.Keyboard.Keys[(3, "Tab")] == "disabled" && connection.Keyboard.SleepTimer == 4);
            foreach (int profile in new[] { 1, 2, 3 })
            {
                Assert.Equal("disabled", connection.Keyboard.Keys[(profile, "Win")]);
                Assert.Equal("normal", connection.Keyboard.Keys[(profile, "Left Shift")]);
            }
            Assert.Equal(3, connection.Keyboard.ReportRate);
        }

        [Fact]
        public void TheOtherKeyGroupingMovesTheLightingToConfigurationTwo()
        {
            using Connection connection = new Connection();

            // Turning standard grouping off raises ConfigurationChanged for Keyboard, after which
            // LED 1 reads back as WASD keys.
            connection.Device.SettingsManager.UpdateSettings(new Dictionary<string, string> { { "IsStandardKeyGrouping", "false" } });

            connection.WaitFor("ConfigurationChanged:Keyboard");
            connection.Device.LightingManager.GetLeds(out IList<Led> leds);
            Assert.Equal("WASD keys", leds[0].Description);
        }

        [Fact]
        public void AnUnknownOrUnchangedSettingSendsNothing()
        {
            using Connection connection = new Connection();
            int reports = connection.Keyboard.Reports;

            // An unknown name, a lock the test treats as unchanged from the default, and an index
            // that is not a number: none of these may send a report.
            connection.Device.SettingsManager.UpdateSettings(new Dictionary<string, string> { { "Unknown", "true" }, { "LockWinKey", "true" }, { "SleepTimerSelectedIndex", "zero" } });

            // Settle before comparing, so any late report would still be counted.
            connection.Settle();
            Assert.Equal(reports, connection.Keyboard.Reports);
        }

        [Fact]
        public void MessagesAskTheFirmwareVersionAndResetTheKeyboard()
        {
            using Connection connection = new Connection();
            // The report rate is moved off its default first, so the reset is seen to bring it
            // back to 1.
            connection.Device.SettingsManager.UpdateSettings(new Dictionary<string, string> { { "PollingRateDelay", "true" }, { "PollingRateDelaySelectedIndex", "1" } });
            Connection.Wait(() => connection.Keyboard.ReportRate == 2);

            connection.Device.MessageRecived("cmd:GetCurrentFirmwareVersion");
            connection.Device.MessageRecived("cmd:ResetDevice");

            // Asserted without waiting: both answers and the reset must be done before
            // MessageRecived returns; Received[2..] skips the two connection entries.
            Assert.Equal(new[] { "response:GetCurrentFirmwareVersion:0000", "response:ResetDevice" }, connection.Received[2..]);
            Assert.Equal(1, connection.Keyboard.ReportRate);
        }

        [Fact]
        public void ProfilesAreNotServedForThisModel()
        {
            using Connection connection = new Connection();

            // Failure, and the out list is left null.
            Assert.Equal(Result.Failure, connection.Device.ProfileManager.GetProfiles(out IList<Profile> profiles));
            Assert.Null(profiles);
        }
    }
}

using System.Linq;
using Stubs;
using Xunit;

namespace NorlaLia.Tests
{
    public class FirmwareUpdateTests
    {
        /// <summary>
        /// Returns only the answers to this check: the messages after the two recorded on
        /// connection, up to and including CheckForUpdateDone.
        /// </summary>
        private static string[] checkForUpdate(Connection connection)
        {
            connection.Device.MessageRecived("cmd:CheckForUpdate");
            connection.WaitFor("response:CheckForUpdateDone");
            return connection.Received[2..];
        }

        [Fact]
        public void CheckForUpdateAnswersOnlyANewerVersion()
        {
            using (UpdateServer server = new UpdateServer(Connection.VendorId, Connection.ProductId, "1020"))
            using (Connection connection = new Connection(server.BaseAddress))
            {
                Assert.Equal(new[] { "response:NewFirmwareVersion:1020", "response:CheckForUpdateDone" }, checkForUpdate(connection));
            }
            using (UpdateServer server = new UpdateServer(Connection.VendorId, Connection.ProductId, "0000"))
            using (Connection connection = new Connection(server.BaseAddress))
            {
                // A server version of 0000, the same as the version the device reports in
                // ConnectionTests, gives no NewFirmwareVersion answer.
                Assert.Equal(new[] { "response:CheckForUpdateDone" }, checkForUpdate(connection));
            }
        }

        [Fact]
        public void UpdateFirmwareRunsTheDownloadedUpdaterAndDoneReconnects()
        {
            using UpdateServer server = new UpdateServer(Connection.VendorId, Connection.ProductId, "1020");
            using Connection connection = new Connection(server.BaseAddress);
            checkForUpdate(connection);

            connection.Device.MessageRecived("cmd:UpdateFirmware");

            connection.WaitFor("response:UpdateFirmware:UpdateDone");
            Assert.Equal(new[] { "FileExtractProgress:10", "FileExtractProgress:100", "UpdateProgress:0", "UpdateProgress:25", "UpdateProgress:50", "UpdateProgress:75", "UpdateProgress:100", "UpdateDone" },
                connection.Received.Where(m => m.StartsWith("response:UpdateFirmware:") && !m.Contains("FileDownloadProgress")).Select(m => m.Substring("response:UpdateFirmware:".Length)));
            Assert.Contains("response:UpdateFirmware:FileDownloadProgress:100", connection.Received);

            // Marked for the update, the device stays connected while its interface leaves.
            connection.Repository.InterfaceRemoved(connection.Keyboard.InterfaceName);
            Assert.True(connection.Device.IsConnected);

            connection.Device.MessageRecived("cmd:UpdateFirmwareDone");

            // UpdateFirmwareDone disconnects and reconnects the device, so the last four entries
            // are the two events, each with its message.
            Assert.Equal(new[] { "Disconnected", "cmd:DeviceDisconnected", "Connected", "cmd:DeviceConnected" }, connection.Received[^4..]);
            Assert.True(connection.Device.IsConnected);
        }

        /// <summary>
        /// A package without an updater gives UpdateError:6; metadata naming a file the server
        /// lacks gives the server's 404 as FileDownloadError.
        /// </summary>
        [Theory]
        [InlineData(false, "update.zip", "response:UpdateFirmware:UpdateError:6")]
        [InlineData(true, "missing.zip", "response:UpdateFirmware:FileDownloadError:404")]
        public void AnUpdateThatCannotRunAnswersAnError(bool packageHoldsUpdater, string packageName, string error)
        {
            using UpdateServer server = new UpdateServer(Connection.VendorId, Connection.ProductId, "1020", packageHoldsUpdater, packageName);
            using Connection connection = new Connection(server.BaseAddress);
            checkForUpdate(connection);

            connection.Device.MessageRecived("cmd:UpdateFirmware");

            connection.WaitFor(error);
            // Either way the updater never runs, so no UpdateProgress is reported.
            Assert.DoesNotContain(connection.Received, m => m.Contains("UpdateProgress"));
        }
    }
}

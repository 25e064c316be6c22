/*
 * Passes the host's settings to one keyboard. UpdateSettings hands the key-value pairs to the
 * device manager's settings device and returns Success without a result from that call.
 */
using System.Collections.Generic;
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Settings;

namespace NorlaLia.Core.Device
{
    class SettingsManager : ISettingsManager
    {
        private DeviceManager _deviceManager = null;

        internal SettingsManager(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public Result UpdateSettings(IDictionary<string, string> settings)
        {
            _deviceManager.SettingsDevice.UpdateSettings(settings);
            return Result.Success;
        }
    }
}

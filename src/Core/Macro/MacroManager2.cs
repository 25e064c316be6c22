/*
 * Passes the host's key actions to the device manager's macro device, always with 1 as the third
 * argument, and returns that device's result unchanged.
 */
using System.Collections.Generic;
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;

namespace NorlaLia.Core.Macro
{
    class MacroManager2 : IMacroManager
    {
        private DeviceManager _deviceManager = null;

        internal MacroManager2(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public Result SetKeyActions(IList<ActionPerKey> actionsPerKey, bool isTemporal)
        {
            return _deviceManager.MacroDevice.SetKeyActions(actionsPerKey, isTemporal, 1);
        }
    }
}

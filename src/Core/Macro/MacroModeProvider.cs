/*
 * Exposes one keyboard's macro modes to the host. The current mode is read from the macro device
 * on each access, and the mode count comes from the device metadata's macro info. SetMode forwards
 * the id to the macro device and always returns Success.
 */
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;

namespace NorlaLia.Core.Macro
{
    class MacroModeProvider : IMacroModeProvider
    {
        private DeviceManager _deviceManager = null;

        internal MacroModeProvider(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public int CurrentMode
        {
            get
            {
                return _deviceManager.MacroDevice.GetCurrentMacroMode();
            }
        }

        public int MacroModesCount
        {
            get
            {
                return _deviceManager.MetaData.MacroInfo.NumberOfModes;
            }
        }

        public Result SetMode(int modeId)
        {
            _deviceManager.MacroDevice.SetCurrentMacroMode(modeId);
            return Result.Success;
        }
    }
}

// Stand-in for the host SDK's SOLRATRA.FX.Core.Common: the device contract the host reads a plug-in's device through.
using System.Collections.Generic;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;
using SOLRATRA.FX.Core.Profile;
using SOLRATRA.FX.Core.Settings;

namespace SOLRATRA.FX.Core.Common
{
    public delegate void OnNotificationEvent(IDeviceManager2 sender);
    public delegate void OnConfigurationChangedEvent(IDeviceManager2 sender, ConfigElement configElement);
    public delegate void OnSendMessageEvent(IDeviceManager2 sender, string message);

    public interface IFWUpgradeManager
    {
    }

    public interface IDeviceManager2
    {
        string Model { get; }
        string VID { get; }
        string PID { get; }
        string Name { get; }
        DeviceType DeviceType { get; }
        KeyboardLayout SupportedKeyboardLayout { get; }
        SupportedInterfaces SupportedInterfaces { get; }
        int Instance { get; }
        bool IsConnected { get; }
        bool ConvertPredefinedAnimation { get; }
        IMacroModeProvider MacroModeProvider { get; }
        ILightingManager LightingManager { get; }
        IMacroManager MacroManager { get; }
        ISettingsManager SettingsManager { get; }
        IProfileManager ProfileManager { get; }
        IFWUpgradeManager FWUpgradeManager { get; }

        event OnNotificationEvent Connected;
        event OnNotificationEvent Disconnected;
        event OnConfigurationChangedEvent ConfigurationChanged;
        event OnSendMessageEvent SendMessage;

        Result GetPredefinedAnimations(out IList<PredefinedAnimation> animations);
        Result Initialize();
        Result Release();
        void MessageRecived(string message);
    }
}

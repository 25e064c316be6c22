/*
 * Represents one device instance behind the IDeviceManager2 interface and builds its manager
 * objects at construction from the supported-interface flags and the device metadata. Assigning
 * InterfaceName drives the connection lifecycle. A non-null name opens a HidHelper, starts the
 * settings, lighting, macro and profile device workers and the synchronized queue, then raises
 * Connected and sends a connected message; null undoes these steps. The managers and workers
 * receive this object, and the HID helper, metadata, current configuration, task factory and queue
 * are exposed to them through internal properties. They raise events back through FireSendMessage
 * and FireConfigurationChanged.
 */
using System.Collections.Generic;
using NorlaLia.Core.Lighting;
using NorlaLia.Core.Macro;
using NorlaLia.Core.Profile;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Common;
using SOLRATRA.FX.Core.Profile;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;

using NorlaLia_Common;
using NorlaLia.Core.Device;

namespace NorlaLia.Core.Common
{
    class DeviceManager : IDeviceManager2
    {
        private DeviceRegisterInfo _deviceRegisterInfo = new DeviceRegisterInfo();

        /// <summary>
        /// Taken from the register info's MeteData in the constructor and stays null if that object
        /// is not a DeviceMetadata. In that case LightingManager returns Failure from all of its
        /// metadata queries.
        /// </summary>
        private NorlaLia_Metadata.Classes.DeviceMetadata _deviceMetadata = null;
        private SettingsDevice _settingsDevice = null;
        private LightingDevice _lightingDevice = null;
        private MacroDevice _macroDevice = null;
        private ProfileDevice _profileDevice = null;
        private HidHelper _hidHelper = null;
        private string _interfaceName = null;
        internal DeviceRepository _deviceRepository;

        /// <summary>
        /// With a concurrency limit of 1, tasks started through SynchronizedTaskFactory run one at
        /// a time. Unlike the queue below, the factory is not started or stopped with the
        /// connection.
        /// </summary>
        private readonly System.Threading.Tasks.TaskFactory _synchronizedTaskFactory = new System.Threading.Tasks.TaskFactory(new LimitedConcurrencyLevelTaskScheduler(1));
        /// <summary>
        /// Started when InterfaceName becomes non-null, and stopped first when it becomes null.
        /// </summary>
        private readonly ThreadedQueue _synchronizedQueue = new ThreadedQueue();

        public string Model
        {
            get
            {
                return _deviceRegisterInfo.Model;
            }
        }

        public string VID
        {
            get
            {
                return _deviceRegisterInfo.VID;
            }
        }

        public string PID
        {
            get
            {
                return _deviceRegisterInfo.PID;
            }
        }

        public string Name
        {
            get
            {
                return _deviceRegisterInfo.Description;
            }
        }

        public DeviceType DeviceType
        {
            get
            {
                return (DeviceType)_deviceRegisterInfo.DeviceType;
            }
        }

        public KeyboardLayout SupportedKeyboardLayout
        {
            get
            {
                return (KeyboardLayout)_deviceRegisterInfo.SupportedKeyboardLayout;
            }
        }

        public int Instance { get; private set; }
        /// <summary>
        /// Changed only by the InterfaceName setter. LightingManager checks it before sending
        /// anything to the lighting device.
        /// </summary>
        public bool IsConnected { get; private set; }

        public IMacroModeProvider MacroModeProvider { get; private set; }
        public ILightingManager LightingManager { get; private set; }  
        public IMacroManager MacroManager { get; private set; }
        public SOLRATRA.FX.Core.Settings.ISettingsManager SettingsManager { get; private set; }
        public IProfileManager ProfileManager { get; private set; }
        /// <summary>
        /// Always null: no firmware upgrade manager is created for this device.
        /// </summary>
        public IFWUpgradeManager FWUpgradeManager { get { return null; } }

        public SupportedInterfaces SupportedInterfaces
        {
            get
            {
                return (SupportedInterfaces)_deviceRegisterInfo.SupportedInterfaces;
            }     
        }

        public event OnNotificationEvent Connected;
        public event OnNotificationEvent Disconnected;
        public event OnConfigurationChangedEvent ConfigurationChanged;
        public event OnSendMessageEvent SendMessage;

        /// <summary>
        /// Delegates to LightingManager. When the device lacks the Lighting interface, returns
        /// Failure with animations left null.
        /// </summary>
        public Result GetPredefinedAnimations(out IList<PredefinedAnimation> animations)
        {
            animations = null;
            if (LightingManager != null)
            {
                return LightingManager.GetPredefinedAnimations(out animations);
            }
            return Result.Failure;
        }
        
        public Result Initialize()
        {
            return Result.Success;
        }

        /// <summary>
        /// Disposes only the HID helper; the device workers and the queue are stopped by setting
        /// InterfaceName to null.
        /// </summary>
        public Result Release()
        {
            if (_hidHelper != null)
            {
                _hidHelper.Dispose();
                _hidHelper = null;
            }
            return Result.Success;
        }

        /// <summary>
        /// Incoming messages are passed only to the settings device worker.
        /// </summary>
        public void MessageRecived(string message)
        {
            if (_settingsDevice != null)
            {
                _settingsDevice.ProcessMessage(message);
            }
        }
        
        internal DeviceManager(DeviceRepository deviceRepository, int instance)
        {
            _deviceRepository = deviceRepository;
            // Starts in configuration 1. LightingManager reads LigthingInfo2 instead of
            // LigthingInfo only when this value is 2.
            CurrentConfiguration = 1; 
            Instance = instance;
            _deviceMetadata = _deviceRegisterInfo.MeteData as NorlaLia_Metadata.Classes.DeviceMetadata;

            // The four device workers are created for every device whatever its supported
            // interfaces are, and the InterfaceName setter starts and stops them without checking
            // the flags.
            _settingsDevice = new SettingsDevice(this);
            _lightingDevice = new LightingDevice(this);
            _macroDevice = new MacroDevice(this);
            _profileDevice = new ProfileDevice(this);

            // SupportedInterfaces is a flag set, and each manager exists only when its bit is set;
            // otherwise its property stays null. Example: a value with only the Lighting and
            // Settings bits leaves MacroManager and MacroModeProvider null.
            if ((SupportedInterfaces & SupportedInterfaces.Lighting) > 0)
            {
                LightingManager = new LightingManager(this);
            }
            if ((SupportedInterfaces & SupportedInterfaces.Macro) > 0)
            {
                // MacroModeProvider is created only when the metadata reports at least one macro
                // mode, while MacroManager2 is created whenever Macro is supported.
                NorlaLia_Metadata.Classes.MacroInfo macroInfo = _deviceMetadata.MacroInfo;
                if (macroInfo != null)
                {
                    if (macroInfo.NumberOfModes > 0)
                    {
                        MacroModeProvider = new MacroModeProvider(this);
                    }
                }

                MacroManager = new MacroManager2(this);
            }
            if ((SupportedInterfaces & SupportedInterfaces.Settings) > 0)
            {
                SettingsManager = new SettingsManager(this);
            }

            // ProfileManager is created regardless of the interface flags.
            ProfileManager = new ProfileManager(this);
        }  

        internal string InterfaceName
        {
            get
            {
                return _interfaceName;
            }

            set
            {
                // Assigning the current value does nothing, so a repeated assignment does not
                // restart workers or raise duplicate events.
                if (value != _interfaceName)
                {
                    _interfaceName = value;
                    if (_interfaceName != null)
                    {
                        // The helper and IsConnected are set before the workers start. Connected
                        // and the connected message are raised only after everything is running.
                        _hidHelper = new HidHelper(_interfaceName);
                        IsConnected = true;
                        _settingsDevice.Start();
                        _lightingDevice.Start();
                        _macroDevice.Start();
                        _profileDevice.Start();
                        _synchronizedQueue.Start();
                        Connected?.Invoke(this);
                        FireSendMessage("cmd:DeviceConnected");
                    }
                    else
                    {
                        // Teardown runs in this order: the queue, then the workers, then the HID
                        // helper, so the workers stop while the helper still exists. IsConnected
                        // goes false and Disconnected fires last.
                        _synchronizedQueue.Stop();
                        if (_settingsDevice != null)
                        {
                            _settingsDevice.Stop();
                        }
                        if (_lightingDevice != null)
                        {
                            _lightingDevice.Stop();
                        }
                        if (_macroDevice != null)
                        {
                            _macroDevice.Stop();
                        }

                        if (_profileDevice != null)
                        {
                            _profileDevice.Stop();
                        }

                        if (_hidHelper != null)
                        {
                            _hidHelper.Dispose();
                            _hidHelper = null;
                        }
                        IsConnected = false;
                        Disconnected?.Invoke(this);
                        FireSendMessage("cmd:DeviceDisconnected");
                    }
                }
            }
        }

        /// <summary>
        /// Raises SendMessage with this device as sender. This file uses it for the
        /// cmd:DeviceConnected and cmd:DeviceDisconnected notifications.
        /// </summary>
        internal void FireSendMessage(string message)
        {
            SendMessage?.Invoke(this, message);
        }

        internal void FireConfigurationChanged(ConfigElement configElement)
        {
            ConfigurationChanged?.Invoke(this, configElement);
        }

        internal NorlaLia_Metadata.Classes.DeviceMetadata MetaData
        {
            get
            {
                return _deviceMetadata;
            }
        }

        /// <summary>
        /// Read by LightingManager to choose the lighting layout: 2 selects the second layout, and
        /// any other value selects the first.
        /// </summary>
        internal int CurrentConfiguration { get; set; }

        internal DeviceRepository DeviceRepository
        {
            get
            {
                return _deviceRepository;
            }
        }

        /// <summary>
        /// Reads the metadata without a null check, so _deviceMetadata and its DeviceInfo must be
        /// present.
        /// </summary>
        public bool ConvertPredefinedAnimation
        {
            get
            {
                return _deviceMetadata.DeviceInfo.ConvertPredefinedAnimation;
            } 
        }

        internal SettingsDevice SettingsDevice
        {
            get
            {
                return _settingsDevice;
            }
        }

        internal LightingDevice LightingDevice
        {
            get
            {
                return _lightingDevice;
            }
        }

        internal MacroDevice MacroDevice
        {
            get
            {
                return _macroDevice;
            }
        }

        internal ProfileDevice ProfileDevice
        {
            get
            {
                return _profileDevice;
            }
        }

        internal HidHelper HidHelper
        {
            get
            {
                return _hidHelper;
            }
        }

        internal System.Threading.Tasks.TaskFactory SynchronizedTaskFactory
        {
            get
            {
                return _synchronizedTaskFactory;
            }
        }

        internal ThreadedQueue SynchronizedQueue
        {
            get
            {
                return _synchronizedQueue;
            }
        }
    }
}

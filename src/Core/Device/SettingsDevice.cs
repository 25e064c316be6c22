/*
 * Connects one keyboard to its settings store, its HID macro keys and its firmware update process.
 * Start must be called first: it reads the firmware revision from the hardware IDs, loads default
 * settings and queues them, hooks the macro engine, selects the first profile and starts the
 * metadata downloader. UpdateSettings stores changed values and passes them to a synchronized
 * queue, whose processor callback then writes the grouped keyboard state to the device. Text
 * commands from ProcessMessage drive the update check, the download, the zip extraction and the
 * external updater, and every step reports back through FireSendMessage responses. Most state
 * changes are guarded by lock (this).
 */
using NorlaLia.Core.Common;
using NorlaLia_Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Macro;
using AWCC.Macro.Engine.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace NorlaLia.Core.Device
{
    /// <summary>
    /// Holds per-device state for one DeviceManager; each instance registers its own queue callback
    /// and its own handlers on the static firmware updater events.
    /// </summary>
    internal class SettingsDevice
    {
        #region Member Variables 

        private readonly DeviceManager _deviceManager;
        /// <summary>
        /// Key/value settings, null until Start calls UpdateSettings(null) and initDefaultsSettings
        /// fills it; every value is boxed as bool or int and read back with direct casts.
        /// </summary>
        private Dictionary<string, object> _settings;
        private MacroProcessor _macroProcessor;
        /// <summary>
        /// HID handle from the macro engine; UIntPtr.Zero means no macro processor is registered,
        /// which Stop relies on to decide whether to remove one.
        /// </summary>
        private nuint _deviceHandle = UIntPtr.Zero;
        /// <summary>
        /// Last special key seen as pressed, so a later Break report can be paired with the key
        /// that was released.
        /// </summary>
        private KeyboardDevice.KeyCode _lastKeyCode;
        private DeviceMetaDataDownloader _deviceMetaDataDownloader;
        private DeviceUpdateMetaData _deviceUpdateMetaData;
        private KeyboardDevice.ProfileId _currentProfileId;
        private bool _isStandardKeyGrouping = true;
        private bool _isGameModeEnabled;
        private KeyboardType _keyboardType;
        /// <summary>
        /// Delegate returned by the synchronized queue registration; calling it enqueues a settings
        /// dictionary for settingsEntryProcessorCallBack.
        /// </summary>
        private Action<Dictionary<string, object>> _settingsQueuer;
        /// <summary>
        /// Firmware revision as a hex string; it stays "0000" when no REV_ segment is found, which
        /// parses to 0 and so fails every version threshold.
        /// </summary>
        private string _currentFirmwareVersion = "0000";

        #endregion

        #region Properties

        public bool IsStandardKeyGrouping
        {
            get => _isStandardKeyGrouping;
            // Only a real change does anything: true maps to configuration 1 and false to 2, and
            // the manager is told that the keyboard configuration changed.
            private set
            {
                if (_isStandardKeyGrouping != value)
                {
                    _isStandardKeyGrouping = value;
                    _deviceManager.CurrentConfiguration = _isStandardKeyGrouping ? 1 : 2;
                    _deviceManager.FireConfigurationChanged(ConfigElement.Keyboard);
                }
            }
        }

        public bool IsGameModeEnabled
        {
            get => _isGameModeEnabled;
            // Instead of writing the device directly, the change goes through UpdateSettings as
            // the text of the bool ("True" or "False"), which bool.TryParse reads back, so the
            // lock keys are applied by the queued processor.
            private set { 
                if (_isGameModeEnabled != value)
                {
                    _isGameModeEnabled = value;
                    UpdateSettings(new Dictionary<string, string>() {
                        { "GameMode", value.ToString() }
                    });
                }
            }
        }

        internal string CurrentFirmwareVersion
        {
            get { return _currentFirmwareVersion; }
        }

        internal KeyboardType KeyboardType
        {
            get { return _keyboardType; }
        }

        internal KeyboardDevice.ProfileId CurrentProfileId
        {
            get
            {
                // Locked because the profile id is also written from the HID callback and from
                // SetProfileId.
                lock (this)
                {
                    return _currentProfileId;
                }
            }
        }

        internal bool IsRepetitionSupported
        {
            // The revision string is read as hex, so "0045" gives 0x45 and "1018" gives 0x1018; a
            // string that does not parse leaves 0 and the result is false. Other keyboard types
            // never support repetition.
            get
            {
                UInt16 firmwareVersion;
                UInt16.TryParse(_currentFirmwareVersion, NumberStyles.AllowHexSpecifier, null, out firmwareVersion);

                if (_keyboardType == KeyboardType.TKL)
                {
                    if (firmwareVersion >= 0x0045)
                        return true;
                }
                else if (_keyboardType == KeyboardType.Cyberel)
                {
                    if (firmwareVersion >= 0x1018)
                        return true;
                }

                return false;
            }
        }

        internal bool IsMacroSaveStatusSupported
        {
            // Same hex parse as IsRepetitionSupported, but only a TKL keyboard at revision 0x45 or
            // later returns true; a Cyberel keyboard at any revision returns false.
            get
            {
                UInt16 firmwareVersion;
                UInt16.TryParse(_currentFirmwareVersion, NumberStyles.AllowHexSpecifier, null, out firmwareVersion);

                if (_keyboardType == KeyboardType.TKL && firmwareVersion >= 0x0045)
                    return true;

                return false;
            }
        }

        #endregion

        #region Construction 

        /// <summary>
        /// The keyboard type comes from the PID string compared exactly, including its "0x" prefix;
        /// a PID not listed leaves the enum at its default value.
        /// </summary>
        public SettingsDevice(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;

            if (_deviceManager.PID == "0x1665")
                _keyboardType = KeyboardType.Cyberel;
            else if (_deviceManager.PID == "0x1666")
                _keyboardType = KeyboardType.TKL;
            else if (_deviceManager.PID == "0x1752")
                _keyboardType = KeyboardType.Cyberel;

            // The first callback decides whether a queued dictionary counts as a duplicate; the
            // second applies a dictionary to the device. The returned delegate is what
            // UpdateSettings calls.
            _settingsQueuer = _deviceManager.SynchronizedQueue.RegisterCallBack<Dictionary<string, object>>(settingsDuplicateEntryFinderCallBack, settingsEntryProcessorCallBack);

            // The updater events are static and shared by every instance, so the handlers below
            // filter them by interface name; handlers are attached before Initialize.
            KeyboardFirmwareUpdater.KeyboardFirmwareUpdaterStatusEvent += onKeyboardFirmwareUpdaterStatusEvent;
            KeyboardFirmwareUpdater.KeyboardFirmwareUpdaterProgressEvent += onKeyboardFirmwareUpdaterProgressEvent;
            KeyboardFirmwareUpdater.Initialize();
        }

        /// <summary>
        /// Replaces _settings with a new dictionary of defaults; the key grouping entry takes the
        /// current property value rather than a constant.
        /// </summary>
        private void initDefaultsSettings()
        {
            _settings = new Dictionary<string, object>
            {
                { "IsStandardKeyGrouping", IsStandardKeyGrouping},
                { "ToggleKeyboardLighting", true},
                { "ToggleGameMode", false},
                { "GameMode", false},
                { "LockWinKey", true},
                { "LockLeftShiftKey", false},
                { "LockTabKey", false},
                { "LockAltKey", false},
                { "LockApplicationKey", false},
                { "PollingRateDelay", false },
                { "PollingRateDelaySelectedIndex", 0 },
                { "SleepTimer", false },
                { "SleepTimerSelectedIndex", 0 }
            };
        }

        #endregion

        #region Private Methods 

        /// <summary>
        /// Returns true for an empty dictionary, or when one of the compared dictionaries holds
        /// exactly the same key/value pairs. Equal counts plus an empty Except mean the two sets
        /// match, because keys are unique; for example {GameMode: True} matches an already queued
        /// {GameMode: True} but not {GameMode: True, LockTabKey: False}.
        /// </summary>
        private bool settingsDuplicateEntryFinderCallBack(Dictionary<string, object> settings, Dictionary<string, object>[] settingsToCompareArray, IEnumerable<object> allValues)
        {
            if (settings.Count > 0)
            {
                if (settingsToCompareArray.Length > 0)
                {
                    foreach (Dictionary<string, object> settingsToCompare in settingsToCompareArray)
                    {
                        if (settings.Count == settingsToCompare.Count && !settings.Except(settingsToCompare).Any())
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Walks the keys of a queued batch and turns each group of related keys into one device
        /// write. The values come from _settings, not from the batch, so the latest stored state is
        /// written. The done flags stop a group from being written twice when a batch holds two of
        /// its keys.
        /// </summary>
        private void settingsEntryProcessorCallBack(Dictionary<string, object> settings)
        {
            bool isToggleSettingsDone = false, isGameModeSettingsDone = false, isPollingRateDone = false, isSleepTimerDone = false;

            var normalKeyData = new List<KeyboardDevice.NormalKeyData>();

            foreach (var keyValue in settings)
            {
                // Either polling key triggers a single status write that covers both of them.
                if (keyValue.Key == "PollingRateDelaySelectedIndex" || keyValue.Key == "PollingRateDelay")
                {
                    if (!isPollingRateDone)
                    {
                        isPollingRateDone = true;
                        // Disabled, or a missing index, leaves MS_1; when enabled, the index is
                        // offset by one, so index 0 gives enum value 1 and index 2 gives 3.
                        KeyboardDevice.ReportRate reportRate = KeyboardDevice.ReportRate.MS_1;
                        if (_settings.TryGetValue("PollingRateDelay", out var enabled))
                        {
                            if ((bool)enabled)
                            {
                                if (_settings.TryGetValue("PollingRateDelaySelectedIndex", out var pollingRateDelaySelectedIndex))
                                {
                                    reportRate = (KeyboardDevice.ReportRate)((int)pollingRateDelaySelectedIndex + 1);
                                }
                            }
                        }

                        // The current status is read first so that SetStatus keeps the profile,
                        // key mode, language, welcome and lock fields and changes only the report
                        // rate; if the read fails nothing is written.
                        if (KeyboardDevice.GetStatus(_deviceManager, out var profileId, out var keyMode, out var languageMode, out var welcomeMode, out var lockKeyStatus, out var oldReportRate))
                        {
                            KeyboardDevice.SetStatus(_deviceManager, profileId, keyMode, languageMode, welcomeMode, lockKeyStatus, reportRate);
                        }
                    }
                }
                else if (keyValue.Key == "SleepTimer" || keyValue.Key == "SleepTimerSelectedIndex")
                {
                    if (!isSleepTimerDone)
                    {
                        isSleepTimerDone = true;
                        // Disable is used unless the timer is enabled; the selected index is
                        // offset by one, so index 0 gives enum value 1. The lighting during sleep
                        // is always GoDark.
                        KeyboardDevice.SleepTimer sleepTimer = KeyboardDevice.SleepTimer.Disable;
                        if (_settings.TryGetValue("SleepTimer", out var sleepTimerEnabled))
                        {
                            if ((bool)sleepTimerEnabled)
                            {
                                if (_settings.TryGetValue("SleepTimerSelectedIndex", out var sleepTimerSelectedIndex))
                                {
                                    sleepTimer = (KeyboardDevice.SleepTimer)((int)sleepTimerSelectedIndex + 1);
                                }
                            }
                        }

                        KeyboardDevice.SetSleepMode(_deviceManager, sleepTimer, KeyboardDevice.SleepLighting.GoDark);
                    }
                }
                else if (keyValue.Key == "IsStandardKeyGrouping")
                {
                    // Goes through the property, so an actual change also updates the manager's
                    // configuration and fires its event.
                    IsStandardKeyGrouping = (bool)keyValue.Value;
                }
                else if (keyValue.Key == "ToggleKeyboardLighting" || keyValue.Key == "ToggleGameMode")
                {
                    if (!isToggleSettingsDone)
                    {
                        isToggleSettingsDone = true;

                        // Lighting takes precedence: when both toggles are true, game mode is
                        // dropped. Only the lighting value then decides whether the head key is
                        // set Normal or Disbale.
                        object currentToggleKeyboardLighting = false;
                        object currentToggleGameMode = false;
                        _settings.TryGetValue("ToggleKeyboardLighting", out currentToggleKeyboardLighting);
                        _settings.TryGetValue("ToggleGameMode", out currentToggleGameMode);

                        if ((bool)currentToggleKeyboardLighting)
                            currentToggleGameMode = false;

                        if ((bool)currentToggleGameMode)
                            currentToggleKeyboardLighting = false;

                        if ((bool)currentToggleKeyboardLighting)
                            normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.AlienHeadKey, KeyboardDevice.NormalKeyFunction.Normal, 0xB5));
                        else
                            normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.AlienHeadKey, KeyboardDevice.NormalKeyFunction.Disbale, 0xB5));
                    }
                }
                else if (keyValue.Key == "GameMode" || keyValue.Key == "LockWinKey" || keyValue.Key == "LockLeftShiftKey" || keyValue.Key == "LockTabKey" || keyValue.Key == "LockAltKey" || keyValue.Key == "LockApplicationKey")
                {
                    if (!isGameModeSettingsDone)
                    {
                        isGameModeSettingsDone = true;

                        // The field is set directly rather than through the property, so applying
                        // a stored value does not queue another GameMode update.
                        _isGameModeEnabled = (bool)_settings["GameMode"];

                        // With game mode on, each lock key that has a stored setting is disabled
                        // or restored; Alt covers both the left and right key.
                        if (_isGameModeEnabled)
                        {
                            if (_settings.TryGetValue("LockWinKey", out object lockWinKey))
                            {
                                if ((bool)lockWinKey)
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.WinKey, KeyboardDevice.NormalKeyFunction.Disbale, 0xE3));
                                else
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.WinKey, KeyboardDevice.NormalKeyFunction.Normal, 0xE3));
                            }

                            if (_settings.TryGetValue("LockLeftShiftKey", out object lockLeftShiftKey))
                            {
                                if ((bool)lockLeftShiftKey)
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftShiftKey, KeyboardDevice.NormalKeyFunction.Disbale, 0xE1));
                                else
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftShiftKey, KeyboardDevice.NormalKeyFunction.Normal, 0xE1));
                            }

                            if (_settings.TryGetValue("LockTabKey", out object lockTabKey))
                            {
                                if ((bool)lockTabKey)
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.TabKey, KeyboardDevice.NormalKeyFunction.Disbale, 0x2B));
                                else
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.TabKey, KeyboardDevice.NormalKeyFunction.Normal, 0x2B));
                            }

                            if (_settings.TryGetValue("LockAltKey", out object lockAltKey))
                            {
                                if ((bool)lockAltKey)
                                {
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftAltKey, KeyboardDevice.NormalKeyFunction.Disbale, 0xE2));
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.RightAltKey, KeyboardDevice.NormalKeyFunction.Disbale, 0xE6));
                                }
                                else
                                {
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftAltKey, KeyboardDevice.NormalKeyFunction.Normal, 0xE2));
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.RightAltKey, KeyboardDevice.NormalKeyFunction.Normal, 0xE6));
                                }
                            }

                            if (_settings.TryGetValue("LockApplicationKey", out object lockApplicationKey))
                            {
                                if ((bool)lockApplicationKey)
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.ApplicationKey, KeyboardDevice.NormalKeyFunction.Disbale, 0x76));
                                else
                                    normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.ApplicationKey, KeyboardDevice.NormalKeyFunction.Normal, 0x76));
                            }
                        }
                        else
                        {
                            // With game mode off, all six lockable keys are restored to Normal
                            // whatever their lock settings are.
                            normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.WinKey, KeyboardDevice.NormalKeyFunction.Normal, 0xE3));
                            normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftShiftKey, KeyboardDevice.NormalKeyFunction.Normal, 0xE1));
                            normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.TabKey, KeyboardDevice.NormalKeyFunction.Normal, 0x2B));
                            normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.LeftAltKey, KeyboardDevice.NormalKeyFunction.Normal, 0xE2));
                            normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.RightAltKey, KeyboardDevice.NormalKeyFunction.Normal, 0xE6));
                            normalKeyData.Add(new KeyboardDevice.NormalKeyData(KeyboardDevice.NormlKeyAddress.ApplicationKey, KeyboardDevice.NormalKeyFunction.Normal, 0x76));
                        }
                    }
                }
            }

            // The same key list is written to all three profiles, so the lock and lighting state
            // is the same on every profile.
            if (normalKeyData.Count > 0)
            {
                KeyboardDevice.SetKey(_deviceManager, KeyboardDevice.ProfileId.First, normalKeyData);
                KeyboardDevice.SetKey(_deviceManager, KeyboardDevice.ProfileId.Second, normalKeyData);
                KeyboardDevice.SetKey(_deviceManager, KeyboardDevice.ProfileId.Third, normalKeyData);
            }
        }

        #endregion

        #region Public Methods 

        /// <summary>
        /// Each incoming string is parsed as int first and then as bool; text that parses as
        /// neither keeps the current value. Only keys already in _settings are accepted, and only
        /// values that differ are stored and queued, so an unchanged value produces no device
        /// write. A null argument resets to defaults and queues the whole dictionary instead.
        /// Before Start, _settings is null, so a non-null call throws inside the try and is
        /// ignored.
        /// </summary>
        public void UpdateSettings(IDictionary<string, string> settings)
        {
            lock (this)
            {
                try
                {
                    if (settings != null)
                    {
                        var updatedSettings = new Dictionary<string, object>();

                        foreach (var setting in settings)
                        {
                            if (_settings.ContainsKey(setting.Key))
                            {
                                var currentValue = _settings[setting.Key];
                                object updatedValue = currentValue;

                                // Because int is tried first, "1" becomes the int 1 even for a key
                                // that holds a bool, and the stored type follows.
                                if (int.TryParse(setting.Value, out var intResult))
                                {
                                    updatedValue = intResult;
                                }
                                else if (bool.TryParse(setting.Value, out var boolResult))
                                {
                                    updatedValue = boolResult;
                                }

                                if (!object.Equals(currentValue, updatedValue))
                                {
                                    _settings[setting.Key] = updatedValue;
                                    updatedSettings.Add(setting.Key, updatedValue);
                                }
                            }
                        }

                        if (updatedSettings.Count > 0)
                        {
                            _settingsQueuer(updatedSettings);
                        }
                    }
                    else
                    {
                        initDefaultsSettings();
                        _settingsQueuer(_settings);
                    }
                }
                catch (Exception)
                {
                    //do nothing
                }
            }
        }

        /// <summary>
        /// The order matters: the firmware revision must be known before capability checks, and the
        /// defaults must exist before any setting can be updated or queued.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                var hadwareIds = DeviceDiscovery.GetHadwareIdsFromInterfaceName(_deviceManager.InterfaceName);

                parseFirmwareVersion(hadwareIds);

                UpdateSettings(null);

                // The VID and PID strings drop their first two characters (the "0x" prefix) and
                // parse as hex, so "0x1666" gives 0x1666; a failed parse leaves 0.
                UInt16.TryParse(_deviceManager.MetaData.DeviceInfo.VID.Substring(2), NumberStyles.AllowHexSpecifier, null, out var vendorId);
                UInt16.TryParse(_deviceManager.MetaData.DeviceInfo.PID.Substring(2), NumberStyles.AllowHexSpecifier, null, out var productId);

                if (AWCC.Macro.Engine.Classes.MacroEngine.Initialize())
                {
                    // A macro processor is created only when the engine initializes and a matching
                    // HID handle is found; otherwise the M keys produce no actions.
                    _deviceHandle = AWCC.Macro.Engine.Classes.MacroEngine.FindHidDeviceHandle(vendorId, productId, 0x05, 0x00, 0x01, 0x0C);

                    if (_deviceHandle != UIntPtr.Zero)
                    {
                        _macroProcessor = AWCC.Macro.Engine.Classes.MacroEngine.GetMacroProcessorForDevice(_deviceHandle, null, getKeyActionCallbackHid);
                    }
                }

                SetProfileId(KeyboardDevice.ProfileId.First);

                // Handlers are attached before Start so that no download event can arrive before
                // they are in place.
                _deviceMetaDataDownloader = new DeviceMetaDataDownloader(vendorId, productId);
                _deviceMetaDataDownloader.DownloadMetaDataCompleteEvent += onDownloadMetaDataCompleteEvent;
                _deviceMetaDataDownloader.DownloadFileProgressEvent += onDownloadFileProgressEvent;
                _deviceMetaDataDownloader.DownloadFileCompleteEvent += onDownloadFileCompleteEvent;
                _deviceMetaDataDownloader.Start();
            }
        }

        /// <summary>
        /// Removes the macro processor and the downloader; once the downloader is null, the update
        /// commands in ProcessMessage do nothing until Start runs again.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (_deviceHandle != UIntPtr.Zero)
                {
                    AWCC.Macro.Engine.Classes.MacroEngine.RemoveMacroProcessorForDevice(_deviceHandle);
                    _deviceHandle = UIntPtr.Zero;
                }

                if (_deviceMetaDataDownloader != null)
                {
                    _deviceMetaDataDownloader.Stop();
                    _deviceMetaDataDownloader = null;
                }
            }
        }

        /// <summary>
        /// Called by the macro engine for each HID report. It reads the key code as a UInt32 at
        /// byte offset 1, so the report must hold at least five bytes. A press only records the
        /// key, or starts a macro for M1 to M5; the following Break report carries out the recorded
        /// key's action and then clears the recorded key.
        /// </summary>
        private KeyAction getKeyActionCallbackHid(byte[] hidData, long timeStamp, out ushort makeCode, out ushort flags, out ushort vKey, out uint message, out uint extraInformation)
        {
            KeyAction keyAction = null;
            makeCode = 0;
            flags = 0;
            vKey = 0;
            message = 0;
            extraInformation = 0;

            var keyCode = (KeyboardDevice.KeyCode)BitConverter.ToUInt32(hidData, 1);

            switch(keyCode)
            {
                case KeyboardDevice.KeyCode.MacroMode:
                case KeyboardDevice.KeyCode.Alien:
                case KeyboardDevice.KeyCode.ProfileSwitch:
                    {
                        _lastKeyCode = keyCode;
                        break;
                    }
                case KeyboardDevice.KeyCode.M1:
                case KeyboardDevice.KeyCode.M2:
                case KeyboardDevice.KeyCode.M3:
                case KeyboardDevice.KeyCode.M4:
                case KeyboardDevice.KeyCode.M5:
                    {
                        _lastKeyCode = keyCode;
                        keyAction = handleMacroKey(_lastKeyCode, false, out makeCode, out flags);
                        break;
                    }
                // Break acts on whatever key was recorded last; since the recorded key is set to
                // Break afterwards, a second Break in a row does nothing.
                case KeyboardDevice.KeyCode.Break:
                    {
                        if (_lastKeyCode == KeyboardDevice.KeyCode.MacroMode)
                        {
                            var currentMacroMode = _deviceManager.MacroModeProvider.CurrentMode;
                            var macroModesCount = _deviceManager.MacroModeProvider.MacroModesCount;

                            // Macro modes cycle and wrap: with 3 modes, mode 2 goes back to 0 and
                            // mode 1 goes to 2.
                            if ((currentMacroMode + 1) == macroModesCount)
                            {
                                _deviceManager.MacroModeProvider.SetMode(0);
                            }
                            else
                            {
                                _deviceManager.MacroModeProvider.SetMode(currentMacroMode + 1);
                            }
                        }
                        else if (_lastKeyCode == KeyboardDevice.KeyCode.Alien)
                        {
                            // Going through the property queues the GameMode setting, which makes
                            // the processor callback reapply the lock keys.
                            if (IsGameModeEnabled)
                            {
                                IsGameModeEnabled = false;
                            }
                            else
                            {
                                IsGameModeEnabled = true;
                            }
                        }
                        else if (_lastKeyCode == KeyboardDevice.KeyCode.ProfileSwitch)
                        {
                            // The keyboard switches profiles itself, so the new profile is read
                            // back from the device to keep the cached id in step.
                            if (KeyboardDevice.GetStatus(_deviceManager, out KeyboardDevice.ProfileId profileId, out KeyboardDevice.KeyMode keyMode, out KeyboardDevice.LanguageMode languageMode, out KeyboardDevice.WelcomeMode welcomeMode, out KeyboardDevice.LockKeyStatus lockKeyStatus, out KeyboardDevice.ReportRate reportRate))
                            {
                                lock (this)
                                {
                                    _currentProfileId = profileId;
                                }
                            }
                        }
                        else if (_lastKeyCode == KeyboardDevice.KeyCode.M1 || _lastKeyCode == KeyboardDevice.KeyCode.M2 || _lastKeyCode == KeyboardDevice.KeyCode.M3 || _lastKeyCode == KeyboardDevice.KeyCode.M4 || _lastKeyCode == KeyboardDevice.KeyCode.M5)
                        {
                            keyAction = handleMacroKey(_lastKeyCode, true, out makeCode, out flags);
                        }

                        _lastKeyCode = KeyboardDevice.KeyCode.Break;

                        break;
                    }
                default: break;
            }

            return keyAction;
        }

        /// <summary>
        /// flags is 1 for a release and 0 for a press. M1 to M5 map to make codes 4 to 8, and the
        /// same number is the KeyID looked up in the current actions. An action is returned only
        /// for the current macro mode and only when its type is MACRO or MacroRed; otherwise the
        /// result is null.
        /// </summary>
        private KeyAction handleMacroKey(KeyboardDevice.KeyCode keyCode, bool isBreak, out ushort makeCode, out ushort flags)
        {
            KeyAction keyAction = null;
            makeCode = 0;
            flags = isBreak ? (ushort)0x01 : (ushort)0x00;

            if (keyCode == KeyboardDevice.KeyCode.M1)
                makeCode = 4;
            else if (keyCode == KeyboardDevice.KeyCode.M2)
                makeCode = 5;
            else if (keyCode == KeyboardDevice.KeyCode.M3)
                makeCode = 6;
            else if (keyCode == KeyboardDevice.KeyCode.M4)
                makeCode = 7;
            else if (keyCode == KeyboardDevice.KeyCode.M5)
                makeCode = 8;

            var actionsPerKey = _deviceManager.MacroDevice.CurrentActionsPerKey;

            if (actionsPerKey != null)
            {
                int keyId = makeCode;
                var actionPerKey = actionsPerKey.FirstOrDefault(k => k.KeyID == keyId);
                if (actionPerKey != null)
                {
                    var actionPerMode = actionPerKey.ActionPerMode.FirstOrDefault(m => m.ModeID == _deviceManager.MacroModeProvider.CurrentMode && (m.Macro.ActionType == ActionType.MACRO || m.Macro.ActionType == ActionType.MacroRed));
                    if (actionPerMode != null)
                    {
                        keyAction = actionPerMode.Macro;
                    }
                }
            }

            return keyAction;
        }

        /// <summary>
        /// Only the key grouping command is found with Contains; the others must match exactly. For
        /// example "cmd:IsStandardKeyGroupingChanged:True" splits into three parts, and the last
        /// part is compared without regard to case; a message with an extra colon has four parts
        /// and is ignored.
        /// </summary>
        public void ProcessMessage(string message)
        {
            if (message.Contains("cmd:IsStandardKeyGroupingChanged:"))
            {
                var commands = message.Split(':');
                if (commands.Length == 3)
                {
                    IsStandardKeyGrouping = commands[2].ToLower() == "true";
                }
            }
            else if (message == "cmd:GetCurrentFirmwareVersion")
            {
                _deviceManager.FireSendMessage("response:GetCurrentFirmwareVersion:" + _currentFirmwareVersion);
            }
            else if (message == "cmd:CheckForUpdate")
            {
                // The result arrives later through onDownloadMetaDataCompleteEvent.
                if (_deviceMetaDataDownloader != null)
                {
                    _deviceMetaDataDownloader.DownloadMetaData();
                }
            }
            else if (message == "cmd:UpdateFirmware")
            {
                // The file URL is built from metadata that a previous update check stored; without
                // that check the command does nothing.
                if (_deviceMetaDataDownloader != null && _deviceUpdateMetaData != null)
                {
                    _deviceMetaDataDownloader.DownloadFile(_deviceUpdateMetaData.BaseURL + _deviceUpdateMetaData.File);
                }
            }
            else if (message == "cmd:UpdateFirmwareDone")
            {
                // The true argument is passed only here, after the client reports completion; the
                // failure paths below pass false.
                _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, true);
            }
            else if (message == "cmd:ResetDevice")
            {
                KeyboardDevice.ResetDefaults(_deviceManager);
                _deviceManager.FireSendMessage("response:ResetDevice");
            }
        }

        /// <summary>
        /// Takes the first hardware ID that contains "REV_", splits it on '&amp;' and keeps the
        /// segment after the prefix; for example a segment "REV_0045" gives "0045". A null array or
        /// no match leaves the current value.
        /// </summary>
        private void parseFirmwareVersion(string[] hadwareIds)
        {
            if (hadwareIds != null)
            {
                var revision = hadwareIds.FirstOrDefault(h => h.Contains("REV_"));
                if (revision != null)
                {
                    var keyboardRevision = revision.Split('&').FirstOrDefault(s => s.Contains("REV_"));
                    if (keyboardRevision != null)
                    {
                        _currentFirmwareVersion = keyboardRevision.Replace("REV_", "");
                    }
                }
            }
        }

        /// <summary>
        /// A response other than OK, or a failure to deserialize or compare, announces nothing, but
        /// CheckForUpdateDone is sent in every case so the client can stop waiting.
        /// </summary>
        private void onDownloadMetaDataCompleteEvent(object sender, byte[] data, string errorString, HttpStatusCode httpStatusCode)
        {
            if (data != null && httpStatusCode == HttpStatusCode.OK)
            {
                try
                {
                    var deviceUpdateMetaData = JsonConvert.DeserializeObject<DeviceUpdateMetaData>(Encoding.UTF8.GetString(data));
                    lock (this)
                    {
                        _deviceUpdateMetaData = deviceUpdateMetaData;
                    }

                    // Equal strings are skipped first; otherwise both values are compared as hex
                    // numbers, so "0045" against "0050" gives 0x45 < 0x50 and the new version is
                    // announced, while an older version is not.
                    if (_currentFirmwareVersion != _deviceUpdateMetaData.Version)
                    {
                        UInt16.TryParse(_currentFirmwareVersion, NumberStyles.AllowHexSpecifier, null, out var currentFirmwareVersion);
                        UInt16.TryParse(_deviceUpdateMetaData.Version, NumberStyles.AllowHexSpecifier, null, out var updatedFirmwareVersion);

                        if (updatedFirmwareVersion > currentFirmwareVersion)
                        {
                            _deviceManager.FireSendMessage("response:NewFirmwareVersion:" + _deviceUpdateMetaData.Version);
                        }
                    }
                }
                catch (Exception)
                {
                    //do nothing
                }
            }

            _deviceManager.FireSendMessage("response:CheckForUpdateDone");
        }

        private void onDownloadFileProgressEvent(object sender, int progressPercentage)
        {
            _deviceManager.FireSendMessage("response:UpdateFirmware:FileDownloadProgress:" + progressPercentage);
        }

        /// <summary>
        /// A download that fails is reported with the numeric HTTP status and goes no further; an
        /// OK download goes on to extraction.
        /// </summary>
        private void onDownloadFileCompleteEvent(object sender, string localDownloadFilePath, HttpStatusCode httpStatusCode)
        {
            if(httpStatusCode != HttpStatusCode.OK)
            {
                _deviceManager.FireSendMessage("response:UpdateFirmware:FileDownloadError:" + ((int)httpStatusCode));
                return;
            }

            startUpdateProcess(localDownloadFilePath);
        }

        /// <summary>
        /// Extracts into a new folder under the temp path with a random name, so each attempt has
        /// its own folder. Extraction progress is reported as fixed steps of 10 and 100, and an
        /// extraction failure reports the exception's HResult and stops.
        /// </summary>
        private void startUpdateProcess(string localDownloadFilePath)
        {
            string extractionFolderPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            _deviceManager.FireSendMessage("response:UpdateFirmware:FileExtractProgress:" + 10);

            try
            {
                ZipFile.ExtractToDirectory(localDownloadFilePath, extractionFolderPath);

                _deviceManager.FireSendMessage("response:UpdateFirmware:FileExtractProgress:" + 100);
            }
            catch(Exception ex)
            {
                _deviceManager.FireSendMessage("response:UpdateFirmware:FileExtractError:" + ex.HResult);
                return;
            }

            // Only the top folder is searched, and the first executable found is used as the
            // updater.
            var exeFiles = Directory.GetFiles(extractionFolderPath, "*.exe");

            if (exeFiles != null && exeFiles.Length > 0)
            {
                var updaterFileName = exeFiles[0];

                // The device is marked before the updater starts; each failure path unmarks it
                // with false and reports error 5 when the updater cannot start or 6 when no
                // executable was found.
                _deviceManager.DeviceRepository.MarkDeviceForFirmwareUpdateProcess(_deviceManager);

                if (!KeyboardFirmwareUpdater.StartUpdater(updaterFileName, extractionFolderPath, _keyboardType, _deviceManager.InterfaceName))
                {
                    _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + 0x05);
                }
            }
            else
            {
                _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
                _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + 0x06);
            }
        }

        /// <summary>
        /// Events for other interfaces are ignored. Started reports progress 0 and Finished reports
        /// done; any other status is sent as its numeric value and the device is unmarked with
        /// false.
        /// </summary>
        private void onKeyboardFirmwareUpdaterStatusEvent(KeyboardFirmwareUpdaterStatus status, string interfaceName)
        {
            if (interfaceName == _deviceManager.InterfaceName)
            {
                if (status == KeyboardFirmwareUpdaterStatus.Started)
                {
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateProgress:" + 0);
                }
                else if (status == KeyboardFirmwareUpdaterStatus.Finished)
                {
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateDone");
                }
                else
                {
                    _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateError:" + ((int)status));
                    _deviceManager.DeviceRepository.UnmarkDeviceForFirmwareUpdateProcess(_deviceManager, false);
                }
            }
        }

        private void onKeyboardFirmwareUpdaterProgressEvent(int progress, string interfaceName)
        {
            if (interfaceName == _deviceManager.InterfaceName)
            {
                _deviceManager.FireSendMessage("response:UpdateFirmware:UpdateProgress:" + progress);
            }
        }

        /// <summary>
        /// Returns at once when the cached id already matches. Otherwise the device status is read:
        /// if the device is on another profile, the new profile is written with the other status
        /// fields unchanged and cached only when the write succeeds; if the device is already on
        /// it, the id is only cached. When the status read fails, the cache stays as it was.
        /// </summary>
        internal void SetProfileId(KeyboardDevice.ProfileId newProfileId)
        {
            lock (this)
            {
                if (_currentProfileId != newProfileId)
                {
                    if (KeyboardDevice.GetStatus(_deviceManager, out KeyboardDevice.ProfileId profileId, out KeyboardDevice.KeyMode keyMode, out KeyboardDevice.LanguageMode languageMode, out KeyboardDevice.WelcomeMode welcomeMode, out KeyboardDevice.LockKeyStatus lockKeyStatus, out KeyboardDevice.ReportRate reportRate))
                    {
                        if (profileId != newProfileId)
                        {
                            if (KeyboardDevice.SetStatus(_deviceManager, newProfileId, keyMode, languageMode, welcomeMode, lockKeyStatus, reportRate))
                            {
                                _currentProfileId = newProfileId;
                            }
                        }
                        else
                        {
                            _currentProfileId = profileId;
                        }
                    }
                }
            }
        }

        #endregion
    }
}

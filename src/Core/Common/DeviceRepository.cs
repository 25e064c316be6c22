/*
 * Keeps one device manager per keyboard across connections and tracks which managers are in a
 * firmware update. The host reports interface arrivals and removals by name. An arrival reuses the
 * manager already holding that name, or else one left without a name, and creates a new manager
 * only when neither exists. A removal clears the name unless the manager is marked for update.
 * Lookups and changes to both lists happen under a lock on the repository.
 */
using System.Collections.Generic;
using System.Linq;
using SOLRATRA.FX.Core.Common;

namespace NorlaLia.Core.Common
{
    public class DeviceRepository
    {
        /// <summary>
        /// A new manager's index is this list's count before it is added, so the first gets 0 and
        /// the second 1. This class only adds to the list, so indexes stay distinct.
        /// </summary>
        private readonly List<DeviceManager> _deviceManagers = new List<DeviceManager>();
        private readonly List<DeviceManager> _devicesInFirmwareUpdate = new List<DeviceManager>();

        // Raised for each new keyboard before it connects, so that the host can follow its events.
        public event OnNotificationEvent DeviceAdded;

        // The host tells the repository that the keyboard's interface arrived.
        public IDeviceManager2 InterfaceArrived(string interfaceName)
        {
            DeviceManager deviceManager;
            lock (this)
            {
                // An exact name match wins. Otherwise the first manager whose interface was
                // removed is reused instead of a new one being created.
                deviceManager = _deviceManagers.FirstOrDefault(d => d.InterfaceName == interfaceName) ?? _deviceManagers.FirstOrDefault(d => d.InterfaceName == null);
                if (deviceManager == null)
                {
                    deviceManager = new DeviceManager(this, _deviceManagers.Count);
                    _deviceManagers.Add(deviceManager);
                    // The event is raised inside the lock and before InterfaceName is set below,
                    // so handlers see a manager that has no interface yet.
                    DeviceAdded?.Invoke(deviceManager);
                }
            }
            // The name is assigned even when the manager already held it, and the assignment
            // happens outside the lock.
            deviceManager.InterfaceName = interfaceName;
            return deviceManager;
        }

        // The host tells the repository that the keyboard's interface left.
        public void InterfaceRemoved(string interfaceName)
        {
            DeviceManager deviceManager;
            lock (this)
            {
                // A manager marked for firmware update is skipped, so it keeps its name while
                // marked. An unknown name changes nothing.
                deviceManager = _deviceManagers.FirstOrDefault(d => d.InterfaceName == interfaceName && !_devicesInFirmwareUpdate.Contains(d));
            }
            if (deviceManager != null)
            {
                deviceManager.InterfaceName = null;
            }
        }

        internal void MarkDeviceForFirmwareUpdateProcess(DeviceManager deviceManager)
        {
            lock (this)
            {
                // Marking the same manager twice adds two entries, and each unmark removes only
                // one of them.
                _devicesInFirmwareUpdate.Add(deviceManager);
            }
        }

        internal void UnmarkDeviceForFirmwareUpdateProcess(DeviceManager deviceManager, bool reconnect)
        {
            lock (this)
            {
                _devicesInFirmwareUpdate.Remove(deviceManager);
            }
            string interfaceName = deviceManager.InterfaceName;
            if (reconnect && interfaceName != null)
            {
                // Clearing the name before restoring it makes the setter run twice, first with
                // null and then with the saved name, instead of assigning an unchanged value.
                deviceManager.InterfaceName = null;
                deviceManager.InterfaceName = interfaceName;
            }
        }
    }
}

/*
 * Lets the host query the profile limit, read the profiles and save one. Each call goes, with its
 * out values, straight to the device manager's profile device, and the results come back
 * unchanged. This class adds no checks of its own.
 */
using System.Collections.Generic;
using NorlaLia.Core.Common;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Profile;

namespace NorlaLia.Core.Profile
{
    class ProfileManager : IProfileManager
    {
        private DeviceManager _deviceManager = null;

        internal ProfileManager(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public Result GetMaxNumberOfProfiles(out int maxNumOfProfiles)
        {
            return _deviceManager.ProfileDevice.GetMaxNumberOfProfiles(out maxNumOfProfiles);
        }

        public Result GetProfiles(out IList<SOLRATRA.FX.Core.Profile.Profile> profiles)
        {
            return _deviceManager.ProfileDevice.GetProfiles(out profiles);
        }

        public Result SaveProfile(SOLRATRA.FX.Core.Profile.Profile profile)
        {
            return _deviceManager.ProfileDevice.SaveProfile(profile);
        }
    }
}

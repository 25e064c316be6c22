// Stand-in for the host SDK's SOLRATRA.FX.Core.Profile: the profile contract and its data types.
using System.Collections.Generic;
using SOLRATRA.FX.Core.Constant;
using SOLRATRA.FX.Core.Lighting;
using SOLRATRA.FX.Core.Macro;

namespace SOLRATRA.FX.Core.Profile
{
    public interface IProfileManager
    {
        Result GetMaxNumberOfProfiles(out int maxNumOfProfiles);
        Result GetProfiles(out IList<Profile> profiles);
        Result SaveProfile(Profile profile);
    }

    public class LightingProfile
    {
        public Animation Animation { get; set; }
        public PredefinedAnimation PredefinedAnimation { get; set; }
    }

    public class MacroProfile
    {
        public IList<ActionPerKey> KeyActions { get; set; }
    }

    public class Profile
    {
        public Profile(int id)
        {
            ID = id;
        }

        public int ID { get; }
        public string Name { get; set; }
        public byte[] Image { get; set; }
        public LightingProfile LightingProfile { get; set; }
        public MacroProfile MacroProfile { get; set; }
        public uint[] MacroModesColors { get; set; }
    }
}

// Stand-in for the host SDK's SOLRATRA.FX.Core.Settings: the settings contract.
using System.Collections.Generic;
using SOLRATRA.FX.Core.Constant;

namespace SOLRATRA.FX.Core.Settings
{
    public interface ISettingsManager
    {
        Result UpdateSettings(IDictionary<string, string> settings);
    }
}

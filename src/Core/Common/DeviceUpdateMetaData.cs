/*
 * Holds three strings for a firmware update: version, base URL and file name.
 */
namespace NorlaLia.Core.Common
{
    class DeviceUpdateMetaData
    {
        public string Version { get; set; }
        public string BaseURL { get; set; }
        public string File { get; set; }
    }
}

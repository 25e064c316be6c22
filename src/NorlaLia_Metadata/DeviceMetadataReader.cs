/*
 * Loads device metadata from a JSON resource embedded in the assembly that contains this reader.
 * An unknown resource name gives null. Otherwise the whole resource is read as text and
 * deserialized into DeviceMetadata with Newtonsoft.Json, and both the stream and the reader are
 * disposed before returning.
 */
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using NorlaLia_Metadata.Classes;

namespace NorlaLia_Metadata.Helper
{
    public static class DeviceMetadataReader
    {
        public static DeviceMetadata ReadFromResource(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return JsonConvert.DeserializeObject<DeviceMetadata>(reader.ReadToEnd());
                }
            }
        }
    }
}

/*
 * Loads a device metadata record from an embedded resource when constructed and exposes its
 * device-info fields through IDeviceRegisterInfo properties, which read the stored record on each
 * access. Construction fails rather than leaving the record null.
 */
using NorlaLia_Common;
using NorlaLia_Metadata.Classes;
using NorlaLia_Metadata.Helper;
using System;

namespace NorlaLia
{
    public class DeviceRegisterInfo : IDeviceRegisterInfo
    {
        private DeviceMetadata _deviceMetadata = null;
        public int SupportedInterfaces { get { return _deviceMetadata.DeviceInfo.SupportedInterfaces; } }
        public int DeviceType { get { return _deviceMetadata.DeviceInfo.DeviceType; } }
        public string VID { get { return _deviceMetadata.DeviceInfo.VID; } }
        public string PID { get { return _deviceMetadata.DeviceInfo.PID; } }
        public string Model { get { return _deviceMetadata.DeviceInfo.Model; } }
        /// <summary>
        /// Description is taken from the metadata Name field.
        /// </summary>
        public string Description { get { return _deviceMetadata.DeviceInfo.Name; } }
        /// <summary>
        /// Id is a fixed GUID, parsed on each get rather than read from metadata.
        /// </summary>
        public Guid Id { get { return Guid.Parse("{255E0076-E4EC-4441-A919-DE6B41EF3D40}"); } }
        public int SupportedKeyboardLayout { get { return _deviceMetadata.DeviceInfo.SupportedKeyboardLayout; } }

        public object MeteData { get { return _deviceMetadata; } }

        public DeviceRegisterInfo()
        {
            _deviceMetadata = DeviceMetadataReader.ReadFromResource("0x1665_Yrel");
            // Throwing here lets every getter dereference _deviceMetadata without a null check.
            if (_deviceMetadata == null)
            {
                throw new ApplicationException("Device metedata not found");
            }
        }
    }
}

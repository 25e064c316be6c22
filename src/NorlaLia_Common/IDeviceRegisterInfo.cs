/*
 * Describes a device through read-only properties: its ids, model, description, type, supported
 * interfaces and keyboard layout, plus metadata as an untyped object.
 */
using System;

namespace NorlaLia_Common
{
    public interface IDeviceRegisterInfo
    {
        int SupportedInterfaces { get; }
        int DeviceType { get; }
        string VID { get; }
        string PID { get; }
        string Model { get; }
        string Description { get; }
        Guid Id { get; }
        int SupportedKeyboardLayout { get; }
        object MeteData { get; }
    }
}

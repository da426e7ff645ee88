namespace JalsaLor.Domain.Devices;

/// <summary>
/// Each value is a distinct bit, so a device's capabilities combine with bitwise OR.
/// </summary>
[Flags]
public enum LocalDeviceCapabilities
{
    None = 0,
    Browse = 1,
    Download = 2,
    Upload = 4,
    Rename = 8,
    Delete = 16,
    CreateDirectory = 32,
    Media = 64
}

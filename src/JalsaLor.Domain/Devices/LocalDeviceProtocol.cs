/*
 * Shared constants for local device discovery and API access: protocol version, ports, mDNS
 * service type and discovery marker string.
 */
namespace JalsaLor.Domain.Devices;

public static class LocalDeviceProtocol
{
    public const int Version = 1;
    public const int DiscoveryPort = 39723;
    public const int DefaultApiPort = 39724;
    public const string MdnsServiceType = "_jalsalor._tcp.local.";
    public const string DiscoveryMagic = "JALSALOR_DEVICE_V1";
}

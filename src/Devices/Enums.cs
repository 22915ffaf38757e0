/*
 * Camera modes and firmware versions; FirmwareVersion numbers are not in version order.
 */
namespace Devices
{
    public enum CamModes
    {
        Normal = 0,
        Calibrate = 1
    }

    public enum FirmwareVersion
    {
        V302 = 0,
        V314 = 1,
        Unknown = 2,
        V402 = 3
    }
}

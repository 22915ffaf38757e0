/*
 * Defines an enum naming two kinds of camera device.
 */
namespace Common;

public enum CameraDeviceType
{
    /// <summary>
    /// Declared first, so it is the enum's default value, zero.
    /// </summary>
    HikRobot,
    IRayple
}

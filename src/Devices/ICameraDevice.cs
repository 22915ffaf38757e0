/*
 * Declares the contract for a camera device: opening it by IP address, switching modes and
 * positions, focusing, applying timing settings and camera parameters, with events that push
 * captured data, log messages, results and errors to subscribers.
 */
using Common;
using System.Threading.Tasks;
using System;

namespace Devices
{
    public interface ICameraDevice
    {
        event Action<Hik_Data> onCameraData;
        event Action<string, string> onCameraLogging;
        event Action<string, int> onCameraResult;
        event Action<string, int> onCameraError;
        HikRobotInfo hikInfo { get; }
        /// <summary>
        /// Besides the boolean result, a log text is handed back through the out parameter.
        /// </summary>
        bool OpenHikRobot(string hikIP, bool isEnable, out string sLog);
        bool HikRobotClose(bool isReturnToNormalMode);
        bool SetHikMode(CamModes mode, bool isStore);
        bool TestCamera();
        bool SetPosition(int position);
        int GetSelectedPosition();
        bool ApplyTimingSettings(TalriRix.WLineCommon.TimingSettings timing, bool rejectFromCamera);
        /// <summary>
        /// Autofocus runs asynchronously and is bounded by the given timeout.
        /// </summary>
        Task<bool> SetAutoFocus(TimeSpan timeout);
        CameraParameters_Class GetInitSettings();
        bool ManualStep(int direction);
        bool StoreFocusPosition();
        bool SetInitSettings(CameraParameters_Class CamParameters);
    }
}

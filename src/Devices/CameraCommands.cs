/*
 * Wraps one camera controller, chosen from configuration, behind a fixed API. The constructor
 * creates either an IRayple or a Hik backend, subscribes to its four events and raises them again
 * as this class's events. Every command forwards to the backend and returns false, -1, null or a
 * false task once Dispose has released it. Open and Close track a closed flag so that Close
 * reaches the device once per Open. Dispose closes the device if needed, then detaches the
 * handlers and disposes the backend.
 */
using Common;
using TalriRix;

namespace Devices
{
    /// <summary>Фасад, сохраняющий существующий API сеанса для выбранного контроллера камеры.</summary>
    public sealed class CameraCommands : IDisposable
    {
        private readonly MainParameters _parameters;
        private ICameraDevice? _backend;
        private bool _disposed;
        private bool _closed;

        /// <summary>
        /// These are raised again from the backend through the private On* handlers.
        /// </summary>
        public event Action<Hik_Data>? onCameraData;
        public event Action<string, string>? onCameraLogging;
        public event Action<string, int>? onCameraResult;
        public event Action<string, int>? onCameraError;

        public CameraCommands(MainParameters parameters)
        {
            _parameters = parameters;
            _backend = CreateBackend();
            SubscribeBackend(_backend);
        }

        /// <summary>
        /// Falls back to the info stored in the parameters once Dispose has released the backend.
        /// </summary>
        public HikRobotInfo CameraInfo => _backend?.hikInfo ?? _parameters.mHikRobotInfo;

        public bool Open(string ipAddress, bool isEnabled, out string? error)
        {
            if (_backend == null) { error = "Камера уже закрыта."; return false; }
            // The flag is cleared before opening, so the next Close reaches the device even if
            // this open fails.
            _closed = false;
            return _backend.OpenHikRobot(ipAddress, isEnabled, out error);
        }

        public bool Close(bool returnToNormalMode)
        {
            // Calls after the first Close return true without touching the device.
            if (_backend == null || _closed) return true;
            _closed = true;
            return _backend.HikRobotClose(returnToNormalMode);
        }

        /// <summary>
        /// Comparing the nullable result with true turns a released backend into false.
        /// </summary>
        public bool SetMode(CamModes mode, bool store) => _backend?.SetHikMode(mode, store) == true;
        public bool TestCamera() => _backend?.TestCamera() == true;
        public bool SetPosition(int position) => _backend?.SetPosition(position) == true;
        public int GetSelectedPosition() => _backend?.GetSelectedPosition() ?? -1;
        public bool ApplyTimingSettings(WLineCommon.TimingSettings timing, bool rejectFromCamera)
            => _backend?.ApplyTimingSettings(timing, rejectFromCamera) == true;
        public Task<bool> SetAutoFocus(TimeSpan timeout)
            => _backend?.SetAutoFocus(timeout) ?? Task.FromResult(false);
        public CameraParameters_Class? GetSettings() => _backend?.GetInitSettings();
        public bool SetSettings(CameraParameters_Class parameters) => _backend?.SetInitSettings(parameters) == true;
        public bool ManualFocusStep(int direction) => _backend?.ManualStep(direction) == true;
        public bool StoreFocusPosition() => _backend?.StoreFocusPosition() == true;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The field is cleared before closing, so any command issued during or after disposal
            // sees no backend.
            var backend = _backend;
            _backend = null;
            if (backend == null) return;
            try
            {
                // A device already closed through Close is not closed again. Otherwise it is
                // closed without returning to normal mode.
                if (!_closed) backend.HikRobotClose(false);
            }
            finally
            {
                // Do not depend on a possibly stuck device close or a missing disconnect callback.
                UnsubscribeBackend(backend);
                if (backend is IDisposable d) d.Dispose();
            }
        }

        /// <summary>
        /// Any camera type other than IRayple uses the Hik controller.
        /// </summary>
        private ICameraDevice CreateBackend() => _parameters.mCommonParameters.CameraType == CameraDeviceType.IRayple
            ? new IRaypleNet_Class(_parameters)
            : new HikNet_Class(_parameters);

        private void SubscribeBackend(ICameraDevice backend)
        {
            backend.onCameraData += OnCameraData;
            backend.onCameraLogging += OnCameraLogging;
            backend.onCameraResult += OnCameraResult;
            backend.onCameraError += OnCameraError;
        }
        private void UnsubscribeBackend(ICameraDevice backend)
        {
            backend.onCameraData -= OnCameraData;
            backend.onCameraLogging -= OnCameraLogging;
            backend.onCameraResult -= OnCameraResult;
            backend.onCameraError -= OnCameraError;
        }
        private void OnCameraData(Hik_Data data) => onCameraData?.Invoke(data);
        private void OnCameraLogging(string message, string location) => onCameraLogging?.Invoke(message, location);
        private void OnCameraResult(string result, int error) => onCameraResult?.Invoke(result, error);
        private void OnCameraError(string result, int error) => onCameraError?.Invoke(result, error);
    }
}

/*
 * Owns the camera connection for the work cycle: OpenCamera creates CameraCommands, subscribes its
 * events and reports the outcome in camera_info, and CloseCamera detaches the two data handlers
 * before closing and disposing it and clearing mCamera. While isWork is set, each read result is
 * queued in cameraCodes for its weighed item, and frames go to camera_image. The remaining methods
 * forward focus and settings requests to mCamera and do nothing, or return null or false, while no
 * camera is open.
 */
using Common;
using wline.Views;

namespace Devices
{
    /// <summary>
    /// Камера: коды для проверки изделий, кадры на главном окне, фокус и настройки.
    /// </summary>
    public partial class MainWork_Class
    {
        private void OpenCamera()
        {
            mCamera = new CameraCommands(mParam);
            mCamera.onCameraResult += OnCameraResult;
            mCamera.onCameraData += OnCameraData;
            mCamera.onCameraError += (s, e) => Logging.LogHikCatch(mParam, $"{s} ({e})", "Camera");
            mCamera.onCameraLogging += (s, l) => Ui(() => mParent.camera_info.Text = s);
            bool ok = mCamera.Open(mParam.mHikRobotInfo.HikRobotIP, mParam.mCommonParameters.isCameraEn, out string? error);
            // isError is set from the open result on every open, so a successful reopen clears an
            // earlier failure.
            mParam.mHikRobotInfo.isError = !ok;
            HikRobotInfo info = mCamera.CameraInfo;
            Ui(() => mParent.camera_info.Text = ok ? $"{info.HikName}\r\n{info.HikRobotIP} {info.Version}" : $"Ошибка камеры: {error}");
        }

        private void CloseCamera()
        {
            if (mCamera == null) return;
            mCamera.onCameraResult -= OnCameraResult;
            mCamera.onCameraData -= OnCameraData;
            mCamera.Close(true);
            mCamera.Dispose();
            mCamera = null;
        }

        /// <summary>
        /// Прочитанный код (или пустой при ошибке чтения) ждёт в очереди своё взвешенное изделие.
        /// </summary>
        private void OnCameraResult(string code, int error)
        {
            if (!isWork) return;
            // A failed read is queued as an empty string rather than dropped, keeping one queue
            // entry per camera result; the queue is locked because it is shared with the code that
            // takes codes out.
            lock (cameraCodes) cameraCodes.Enqueue(error == 0 ? code : "");
        }

        private void OnCameraData(Hik_Data data)
        {
            Ui(() => mParent.camera_image.SetBitmap(data));
        }

        public void SetCameraMode(CamModes mode, bool isStore)
        {
            mCamera?.SetMode(mode, isStore);
        }

        /// <summary>Кнопка калибровки на главном окне: окно фокуса камеры.</summary>
        public async void SetCametaCalibrate()
        {
            if (mCamera == null) return;
            // The focus window opens with the position the camera reports now and is awaited as a
            // modal dialog over the main window.
            await new K_CameraFocus(this, mCamera.GetSelectedPosition()).ShowDialog(mParent);
        }

        /// <summary>Автофокус из окна фокуса.</summary>
        public async void SetCameraCalibrate()
        {
            if (mCamera == null) return;
            // Autofocus gets ten seconds; its true or false result is not used here.
            await mCamera.SetAutoFocus(TimeSpan.FromSeconds(10));
        }

        public void ManualFocusPosition(int direction)
        {
            mCamera?.ManualFocusStep(direction);
        }

        public bool StoreFocusPosition()
        {
            return mCamera != null && mCamera.StoreFocusPosition();
        }

        public CameraParameters_Class? GetCameraCurrentSettings()
        {
            return mCamera?.GetSettings();
        }

        public void SetCameraInitSettings(CameraParameters_Class parameters)
        {
            mCamera?.SetSettings(parameters);
        }
    }
}

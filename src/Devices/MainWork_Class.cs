using Avalonia.Threading;
using Collate;
using Common;
using DB_SQL;
using TalriRix;
using wline.Views;

namespace Devices
{
    /// <summary>
    /// Оркестратор линии: база данных, весы/ПЛК, камера, принтеры, сканер и учёт изделий.
    /// </summary>
    public class MainWork_Class
    {
        private readonly MainWindow mParent;
        private MainParameters mParam;
        public DB_SQL_Class? mSql = null;
        private WLineCommands mScalePlk;
        private ItemsOperation_Class? mItems;
        private CameraCommands? mCamera;
        private bool isWork = false;

        public MainWork_Class(MainWindow _parent, MainParameters _param)
        {
            mParent = _parent;
            mParam = _param;
            mScalePlk = new WLineCommands(mParam);
        }

        public bool GetMainMode() => isWork;

        public async Task DeInit(bool isReset)
        {
            await mScalePlk.StopPlk();
        }

        public void ResetDevices(Dispatcher dispatcher) { }
        public WLineCommands GetPlkHandler() => mScalePlk;
        public WLineCommon.ScalePlkInfo GetScaleInfoCopy() => new WLineCommon.ScalePlkInfo();
        public void UpdateTiming() { }
        public void SetupGroupParameters(int group) { }
        public void SetStoreUserSettings() { }
        public void SetModeCalibrate(int LatCal, int LatUser) { }
        public void SetCameraMode(CamModes mode, bool isStore) { }
        public void SetCametaCalibrate() { }
        public void SetCameraCalibrate() { }
        public void ManualFocusPosition(int direction) { }
        public bool StoreFocusPosition() => false;
        public CameraParameters_Class? GetCameraCurrentSettings() => null;
        public void SetCameraInitSettings(CameraParameters_Class parameters) { }
        public void SetCloseBox(bool isQuick) { }
        public void SetClosePallett(bool isQuick) { }
        public void SetupNewProduct(ProductionOrderInfo product) { }
        public void OpenManualWindow(ManualChoiseSelected mode) { }
        public async Task SetStartStop() { }
    }
}

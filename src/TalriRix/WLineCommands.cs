/*
 * Wraps one link, either a controller over TCP or a serial scale, behind a single API. StartPlk
 * picks the link from the main parameters, subscribes to its events and starts it; incoming info,
 * status, result, timing and error events are cached where needed and re-raised through this
 * class's own events. The Send methods forward commands to the controller and return true when no
 * controller exists. StopPlk stops the active link, unsubscribes and clears it, which lets
 * StartPlk run again.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace TalriRix
{
    public class WLineCommands : IDisposable
    {
        /// <summary>
        /// At most one of mScaleSyrifen and mPlk is set at a time: StartPlk refuses when either
        /// exists, and StopPlk clears both.
        /// </summary>
        private ScaleSyrifen_Class? mScaleSyrifen;
        private Plk_Class? mPlk;
        private bool _disposed;
        /// <summary>
        /// Last values received from the link, kept for the GetLast methods; null until the first
        /// event, and not cleared by StopPlk.
        /// </summary>
        private WLineCommon.ScalePlkInfo? lastPlkInfo;
        private WLineCommon.ScaleData? LastScaleStatus;
        private WLineCommon.ScaleData? LastScaleResult;
        private Common.MainParameters mainParam;
        #region EVENTS
        public delegate void PlkPositionEvent(WLineCommon.TimingSettings _timing);
        public delegate void ScaleInfoEvent(WLineCommon.ScalePlkInfo _scaleInfo);
        public delegate void ScalePlkErrorEvent(string sError, bool isProsessHalted, bool isPlkEnable);
        public delegate void ScaleStatusEvent(WLineCommon.ScaleData _scaleData);

        public event ScaleInfoEvent? onStartInfoEvent;
        public event ScaleStatusEvent? onScaleStatus;
        public event ScaleStatusEvent? onScaleResult;
        public event PlkPositionEvent? onPlkPosition;
        public event ScalePlkErrorEvent? onError;
#endregion
        /// <summary>
        /// isPlkEnable in these parameters decides which link StartPlk builds.
        /// </summary>
        public WLineCommands(Common.MainParameters _param)
        {
            mainParam = _param;
        }
        public WLineCommands()
        {
            mainParam = new Common.MainParameters();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Cleanup runs once; later calls return at the flag. Only an explicit Dispose stops a
        /// running link, while the finalizer path just marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Очищаем управляемые ресурсы
                if (mScaleSyrifen != null || mPlk != null)
                {
                    StopPlk();
                }
            }

            _disposed = true;
        }
        ~WLineCommands()
        {
            Dispose(false);
        }
        public static string GetVersion()
        {
            Version? ver = Assembly.GetExecutingAssembly().GetName().Version;
            if (ver == null)
            {
                ver = new Version(0, 0, 0, 0);
            }
            return $"TalriRix-1.{ver.Minor} Rev_{ver.Revision}";
        }
        /// <summary>
        /// Uses port 1111; the caller cannot await this overload and does not see whether a link
        /// was started.
        /// </summary>
        public async void StartPlk(string ip_addr)
        {
            await StartPlk(ip_addr, 1111);
        }
        /// <summary>
        /// Returns false without change when a link already exists. Handlers are attached before
        /// StartAsync so events raised during startup reach this class.
        /// </summary>
        public async Task<bool> StartPlk(string ip_addr, int port)
        {
            if (mScaleSyrifen != null || mPlk != null) return false;
            // With a PLC in wline.cfg the link is the controller over TCP; otherwise a serial scale
            // (port name and protocol number).
            if (mainParam.mCommonParameters.isPlkEnable)
            {
                mPlk = new Plk_Class(mainParam);
                mPlk.onScaleInfo += onScalePlkInfo;
                mPlk.onScaleStatus += onScalePlkStatus;
                mPlk.onScaleResult += onScalePlkResult;
                mPlk.onScaleError += onScalePlkError;
                mPlk.onPlkParams += onPlkParams;
                await mPlk.StartAsync(ip_addr, port);
                return true;
            }
            // The serial path wires the same handlers except the timing one, so onPlkPosition is
            // raised only with a controller.
            mScaleSyrifen = new ScaleSyrifen_Class(mainParam);

            mScaleSyrifen.onScaleInfo += onScalePlkInfo;
            mScaleSyrifen.onScaleStatus += onScalePlkStatus;
            mScaleSyrifen.onScaleResult += onScalePlkResult;
            mScaleSyrifen.onScaleError += onScalePlkError;
            await mScaleSyrifen.StartAsync(ip_addr, port);

            return true;
        }
        public async Task StopPlk()
        {
            if (mPlk != null)
            {
                // A timeout while stopping is reported through onError with both flags true and
                // cleanup goes on; any other exception propagates and leaves mPlk set, so StartPlk
                // keeps refusing.
                try { await mPlk.StopAsync(); }
                catch (TimeoutException ex) { onScalePlkError(ex.Message, true, true); }
                // Handlers are removed before the object is dropped so it can no longer call back
                // into this wrapper.
                mPlk.onScaleInfo -= onScalePlkInfo;
                mPlk.onScaleStatus -= onScalePlkStatus;
                mPlk.onScaleResult -= onScalePlkResult;
                mPlk.onScaleError -= onScalePlkError;
                mPlk.onPlkParams -= onPlkParams;
                mPlk = null;
            }
            if (mScaleSyrifen == null) return;
            // Exceptions from the serial stop are not caught here and leave mScaleSyrifen set.
            await mScaleSyrifen.StopAsync();
            mScaleSyrifen.onScaleInfo -= onScalePlkInfo;
            mScaleSyrifen.onScaleStatus -= onScalePlkStatus;
            mScaleSyrifen.onScaleResult -= onScalePlkResult;
            mScaleSyrifen.onScaleError -= onScalePlkError;

            mScaleSyrifen = null;
        }

        /// <summary>
        /// Caches before raising, so a subscriber that calls GetLastInfo inside its handler already
        /// sees the new value.
        /// </summary>
        private void onScalePlkInfo(WLineCommon.ScalePlkInfo _scaleInfo)
        {
            lastPlkInfo = _scaleInfo;
            onStartInfoEvent?.Invoke(_scaleInfo);
        }
        private void onScalePlkStatus(WLineCommon.ScaleData _scaleData)
        {
            LastScaleStatus = _scaleData;
            onScaleStatus?.Invoke(_scaleData);
        }
        private void onScalePlkResult(WLineCommon.ScaleData _scaleData)
        {
            LastScaleResult = _scaleData;
            onScaleResult?.Invoke(_scaleData);
        }
        private void onPlkParams(WLineCommon.TimingSettings _timing)
        {
            onPlkPosition?.Invoke(_timing);
        }
        private void onScalePlkError(string sError, bool isProcessHalted, bool isPlkEnable)
        {
            onError?.Invoke(sError, isProcessHalted, isPlkEnable);
        }
        public WLineCommon.ScalePlkInfo? GetLastInfo()
        {
            return lastPlkInfo;
        }
        public WLineCommon.ScaleData? GetLastStatus()
        {
            return LastScaleStatus;
        }
        public WLineCommon.ScaleData? GetLastResult()
        {
            return LastScaleResult;
        }
        /// <summary>
        /// With no controller this and every other Send method return true without doing anything,
        /// also while a serial scale runs.
        /// </summary>
        public bool SendStartAll(bool _isCamEn, bool _isPrinterEn, bool _isScaleEn, bool _isStopModeNormal)
        {
            if (mPlk != null) return mPlk.SendStartAll(_isCamEn, _isPrinterEn, _isScaleEn, _isStopModeNormal);
            return true;
        }
        /// <summary>
        /// Product setup goes only to the serial scale; with a controller it does nothing.
        /// </summary>
        public void SetupProduct(Common.ProductionClass _prod)
        {
            if (mScaleSyrifen != null)
                mScaleSyrifen.SetupProduct(_prod);
        }
        public bool SendStopAll()
        {
            if (mPlk != null) return mPlk.SendStopAll();
            return true;
        }
        public bool SendSetZero()
        {
            if (mPlk != null) return mPlk.SendSetZero();
            return true;
        }
        public bool SendSetupGroupParams(int _params)
        {
            if (mPlk != null) return mPlk.SendSetupGroupParams(_params);
            return true;
        }
        public bool SendPlkReload()
        {
            if (mPlk != null) return mPlk.SendPlkReload();
            return true;
        }
        public bool SendStoreCurrentUserSettings()
        {
            if (mPlk != null) return mPlk.SendStoreCurrentUserSettings();
            return true;
        }
        public bool SendToAcceptCamera(int _prodId, int _val)
        {
            if (mPlk != null) return mPlk.SendToAcceptCamera(_prodId, _val);
            return true;
        }
        public bool SendToAcceptSplitter(int _prodId)
        {
            if (mPlk != null) return mPlk.SendToAcceptSplitter(_prodId);
            return true;
        }


        public bool SendGroupParamsValues(WLineCommon.TimingSettings tm)
        {
            if (mPlk != null) return mPlk.SendGroupParamsValues(tm);
            return true;
        }
        public bool SendCalibrateStage(WLineCommon.CalibrateStage stage, double _calWeight)
        {
            if (mPlk != null) return mPlk.SendCalibrateStage(stage, _calWeight);
            return true;
        }
        public bool SendErrorClear()
        {
            if (mPlk != null) return mPlk.SendErrorClear();
            return true;
        }
        public bool SendMode(int mode)
        {
            if (mPlk != null) return mPlk.SendMode(mode);
            return true;
        }
        public bool SendReadEEprom()
        {
            if (mPlk != null) return mPlk.SendReadEEprom();
            return true;
        }
        public bool SendWriteEEpromCm7(WLineCommon.ScalePlkInfo _info)
        {
            if (mPlk != null) return mPlk.SendWriteEEpromCm7(_info);
            return true;
        }
        public bool SendWriteEEpromCm4(WLineCommon.ScalePlkInfo _info)
        {
            if (mPlk != null) return mPlk.SendWriteEEpromCm4(_info);
            return true;
        }
        /// <summary>
        /// A controller answers with its own latest data; otherwise the cached last status is
        /// returned, which may be null.
        /// </summary>
        public WLineCommon.ScaleData? GetLastScaleData()
        {
            if (mPlk != null) return mPlk.GetLastScaleData();
            return LastScaleStatus;
        }
        /// <summary>
        /// False when no link exists; otherwise the active link's work flag.
        /// </summary>
        public bool isPlkWorking()
        {
            if (mPlk != null) return mPlk.isWorkEnable;
            if (mScaleSyrifen == null) return false;
            return mScaleSyrifen.isWorkEnable;
        }
    }
}

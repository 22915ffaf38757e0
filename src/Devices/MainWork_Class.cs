/*
 * Runs the weighing line. The constructor subscribes to the scale/PLC events. InitDevices starts
 * the database, item accounting, the scale or PLC, and the camera according to settings, and
 * DeInit stops them. SetupNewProduct loads an order, sets weight thresholds and resets code
 * tracking. SetStartStop toggles isWork, which gates every weighing result. Each result from the
 * controller goes through OnScaleResult and ProcessResult, where it gets a camera or marking code,
 * is printed and buffered as an item or buffered as a reject; the buffering runs on the UI thread.
 * Events from item accounting trigger box and pallet labels, splitter commands and automatic order
 * closing.
 */
using Avalonia.Threading;
using Collate;
using Common;
using DB_SQL;
using TalriRix;
using wline.Views;

namespace Devices
{
    /// <summary>
    /// Оркестратор линии: база данных, весы/ПЛК, камера, принтеры и учёт изделий в коробах и
    /// паллетах текущего заказа.
    /// </summary>
    public partial class MainWork_Class
    {
        /// <summary>Порт ПЛК, когда в PLC= указан только адрес.</summary>
        public const int PlkDefaultPort = 1111;

        private readonly MainWindow mParent;
        private readonly MainParameters mParam;
        /// <summary>
        /// Stays null when the database is disabled, so every use either checks it or goes through
        /// ?.
        /// </summary>
        public DB_SQL_Class? mSql = null;
        private WLineCommands mScalePlk;
        /// <summary>
        /// Created in InitDevices. Until then, actions that need it return early.
        /// </summary>
        private ItemsOperation_Class? mItems;
        private CameraCommands? mCamera;
        /// <summary>
        /// The current order. It is set only by SetupNewProduct and cleared by CloseOrder when that
        /// order is closed.
        /// </summary>
        private ProductionOrderInfo? mProduct;
        private OrderStatisticClass mStatistic = new OrderStatisticClass();
        /// <summary>
        /// Volatile because ProcessResult reads it on the controller's thread while SetStartStop
        /// changes it.
        /// </summary>
        private volatile bool isWork = false;
        /// <summary>
        /// Incremented atomically once per weighing result, accepted or rejected, so each result
        /// gets its own index.
        /// </summary>
        private int GlobalIndex = 0;
        private K_CustomAlignment? mAlignment;
        /// <summary>
        /// Camera codes waiting for a result. Each result takes one code in arrival order. The
        /// queue is locked on itself and cleared when a new order is selected.
        /// </summary>
        private readonly Queue<string> cameraCodes = new Queue<string>();
        /// <summary>
        /// Codes accepted since the order was selected. A code already present makes the item a
        /// duplicate.
        /// </summary>
        private readonly HashSet<string> runCodes = new HashSet<string>();

        public MainWork_Class(MainWindow _parent, MainParameters _param)
        {
            mParent = _parent;
            mParam = _param;
            mScalePlk = new WLineCommands(mParam);
            // The events are subscribed only here, because mScalePlk is created only once.
            // InitDevices can run again after a reset without subscribing twice.
            mScalePlk.onStartInfoEvent += OnScaleInfo;
            mScalePlk.onScaleStatus += OnScaleStatus;
            mScalePlk.onScaleResult += OnScaleResult;
            mScalePlk.onPlkPosition += OnPlkPosition;
            mScalePlk.onError += OnScaleError;
            mParent.order_calendar.SelectedDatesChanged += OnWorkDateChanged;
        }

        /// <summary>
        /// Запуск того, что разрешено в wline.cfg: БД, учёт изделий, весы или ПЛК, камера.
        /// MainWindow вызывает его после проверки лицензии, ResetDevices - после остановки.
        /// </summary>
        public void InitDevices()
        {
            if (mParam.mCommonParameters.isDataBaseEn)
            {
                mSql = new DB_SQL_Class(mParent);
                mSql.onSqlError += msg => Logging.LogSqlCatch(mParam, msg, "MainWork_Class");
                mSql.DB_Init(mParam);
            }
            ShowDbInfo();

            // A new accounting object with fresh handlers is created on every call. An order
            // selected earlier, for example before a reset, is applied to it again.
            mItems = new ItemsOperation_Class(mParent, mParam, mSql);
            mItems.onPrintBox += OnPrintBox;
            mItems.onPrintPallett += OnPrintPallett;
            mItems.onSplitBox += OnSplitBox;
            mItems.onOrderClose += OnOrderClose;
            if (mProduct != null)
                mItems.SetupProduct(mProduct, mStatistic);

            // Not awaited, so startup continues at once. Errors are logged inside StartScaleAsync.
            _ = StartScaleAsync();

            if (mParam.mCommonParameters.isCameraEn)
                OpenCamera();
        }

        private async Task StartScaleAsync()
        {
            try
            {
                // PLC mode needs an address and scale-only mode needs a COM port. If the required
                // setting is empty, nothing starts.
                if (mParam.mCommonParameters.isPlkEnable && mParam.mPlcInfo.IP_Address != "")
                {
                    string[] parts = mParam.mPlcInfo.IP_Address.Split(':');
                    // "host:2000" gives port 2000. Without a colon, or with a non-number after it,
                    // PlkDefaultPort is used. Anything after a second colon is ignored.
                    int port = parts.Length > 1 && int.TryParse(parts[1], out int p) ? p : PlkDefaultPort;
                    await mScalePlk.StartPlk(parts[0], port);
                }
                else if (!mParam.mCommonParameters.isPlkEnable && mParam.mScaleParam.ScaleComPort != "")
                {
                    await mScalePlk.StartPlk(mParam.mScaleParam.ScaleComPort, mParam.mScaleParam.ScaleProtokol);
                }
            }
            catch (Exception ex)
            {
                Logging.LogCatch(mParam, ex, "StartScaleAsync");
            }
        }

        private void Ui(Action action)
        {
            // Runs inline on the UI thread and otherwise posts without waiting, so the caller
            // continues before the UI changes.
            if (Dispatcher.UIThread.CheckAccess()) action();
            else Dispatcher.UIThread.Post(action);
        }

        private void ShowDbInfo()
        {
            DB_Info_Class? info = mSql?.GetInfo();
            // There are three texts: database disabled, no connection when GetInfo returns null,
            // or the type and location. SQLite shows its local database, other types show server
            // and database.
            string text = mSql == null ? "Работа с БД отключена" :
                info == null ? "Нет подключения" :
                $"{info.DBType} {(info.DBType.ToUpper() == "SQLITE" ? info.LocalDBase : info.Server + " " + info.DBase)}\r\nВерсия БД: {info.Version}\r\n{info.Message}";
            Ui(() => mParent.db_info.Text = text);
        }

        public bool GetMainMode()
        {
            return isWork;
        }

        /// <summary>
        /// Останавливает линию и устройства; несохранённые записи уходят в LostData.
        /// </summary>
        public async Task DeInit(bool isReset)
        {
            // The line is stopped first, so the stop commands and SendWriteToStop run while
            // accounting and the controller are still open.
            if (isWork)
                await SetStartStop();
            mItems?.Close();
            await mScalePlk.StopPlk();
            CloseCamera();
            mSql?.DB_DeInit();
        }

        /// <summary>
        /// Перечитанные параметры: устройства останавливаются и запускаются заново. Во время работы
        /// линии отказ.
        /// </summary>
        public async void ResetDevices(Dispatcher dispatcher)
        {
            // Refuses while the line runs. Otherwise all devices are stopped and started again
            // from the current parameters.
            if (isWork)
            {
                Common_Class.MessageBoxShow(mParent, "Остановите линию", "Обновление параметров");
                return;
            }
            await DeInit(true);
            InitDevices();
        }

        //================= Весы и ПЛК ==================

        public WLineCommands GetPlkHandler()
        {
            return mScalePlk;
        }

        /// <summary>
        /// Копия параметров весового модуля; без связи пустой Dlc_SN.
        /// </summary>
        public WLineCommon.ScalePlkInfo GetScaleInfoCopy()
        {
            // GetLastInfo is null until the controller has reported, and then a fresh empty info
            // is returned.
            return mScalePlk.GetLastInfo()?.Copy() ?? new WLineCommon.ScalePlkInfo();
        }

        /// <summary>
        /// Отправляет тайминги и пороги mTiming в ПЛК и задержки в камеру. Пока поля страницы ПЛК
        /// заполняются из контроллера, ничего не отправляется.
        /// </summary>
        public void UpdateTiming()
        {
            // The flag is false only while OnPlkPosition fills the page from the controller, so
            // those values are not sent back. SetupNewProduct also depends on this flag to send
            // its thresholds.
            if (!mParent.bGroupParemChangeEnable) return;
            mScalePlk.SendGroupParamsValues(mParam.mTiming.Copy());
            mCamera?.ApplyTimingSettings(mParam.mTiming, mParam.mPlcInfo.RejectFromCamera_En);
        }

        /// <summary>
        /// Загружает группу параметров в ПЛК; ответ контроллера заполняет страницу ПЛК.
        /// </summary>
        public void SetupGroupParameters(int group)
        {
            mScalePlk.SendSetupGroupParams(group);
        }

        public void SetStoreUserSettings()
        {
            mScalePlk.SendStoreCurrentUserSettings();
        }

        /// <summary>
        /// Открывает юстировку (K_CustomAlignment), которой передаются текущие данные весов.
        /// </summary>
        public async void SetModeCalibrate(int LatCal, int LatUser)
        {
            // Only one alignment window exists at a time. A second call just brings it to the
            // front.
            if (mAlignment != null)
            {
                mAlignment.Activate();
                return;
            }
            mAlignment = new K_CustomAlignment(mParent, mParam, mScalePlk, LatCal, LatUser);
            mAlignment.SetWeight(null!, null!);   // the next reading fills the code panel
            try
            {
                await mAlignment.ShowDialog(mParent);
            }
            finally
            {
                // Cleared in finally so that a later call opens a new window even if the dialog
                // fails.
                mAlignment = null;
            }
        }

        private void OnScaleInfo(WLineCommon.ScalePlkInfo info)
        {
            Ui(() =>
            {
                // Stores the controller's maximum capacity and ranges in the scale parameters on
                // the UI thread.
                mParam.mScaleParam.Pmax = info.NPV;
                mParam.mScaleParam.Diap = info.Diaps;
                mAlignment?.SetWeight(null!, null!);
                // With isPlkDisable set, only the scale module is described. Otherwise the PLC
                // firmware is shown as well, and vrf_btn is visible only in that case.
                mParent.scale_info.Text = info.isPlkDisable
                    ? $"Весы: {info.Dlc_PO} SN {info.Dlc_SN}\r\nНПВ {info.NPV_Str} кг, e = {info.e} г"
                    : $"ПЛК: ПО {info.Plk_PO}, ДЛК SN {info.Dlc_SN}\r\nНПВ {info.NPV} кг, e = {info.e} г";
                mParent.vrf_btn.IsVisible = !info.isPlkDisable;
            });
        }

        private void OnScaleStatus(WLineCommon.ScaleData data)
        {
            // Both values are read on the event thread before posting, so the UI action uses the
            // alignment window and info current at the time of the event.
            var alignment = mAlignment;
            var info = mScalePlk.GetLastInfo();
            Ui(() =>
            {
                mParent.scale_weight.Text = $"{data.WeightCurrent:0.000} кг";
                if (alignment != null && info != null)
                    alignment.SetWeight(data, info);
            });
        }

        private void OnScaleError(string sError, bool isHalted, bool isPlkEnable)
        {
            Logging.LogCatch(mParam, sError, "Scale");
            // Every error is logged, but only a halt replaces the weight display.
            if (isHalted)
                Ui(() => mParent.scale_weight.Text = $"Нет связи: {sError}");
        }

        /// <summary>
        /// Параметры группы из ПЛК: страница ПЛК заполняется при снятом bGroupParemChangeEnable.
        /// </summary>
        private void OnPlkPosition(WLineCommon.TimingSettings timing)
        {
            Ui(() =>
            {
                // While this is false, any UpdateTiming call made as the controls change returns
                // at once, so the controller's own values are not pushed back to it.
                mParent.bGroupParemChangeEnable = false;
                try
                {
                    mParam.mTiming = timing.Copy();
                    // Position counts from 1: position 3 selects index 2. A value of 0 or beyond
                    // the list leaves the selection unchanged.
                    if (timing.Position > 0 && timing.Position <= mParent.plk_group.ItemCount)
                        mParent.plk_group.SelectedIndex = timing.Position - 1;
                    mParent.plk_camera_delay.Value = timing.CamTriggerDelay;
                    mParent.plk_splitter_delay.Value = timing.SplitterDelay;
                    mParent.plk_delay_reject.Value = timing.PlkRejectDelay;
                    mParent.plk_reject_duration.Value = timing.PlkRejectDuration;
                    mParent.plk_print_delay.Value = timing.PrintLocalFirstDelay;
                    mParent.plk_print_delay_dop.Value = timing.PrintLocalSecondDelay;
                    mParent.plk_velocity.Value = timing.Velocity;
                    mParent.plk_antibounce.Value = timing.AntiBounce;
                    mParent.plk_min_weight.Value = timing.MinGate;
                    mParent.plk_max_weight.Value = timing.MaxGate;
                    mParent.plk_fix_weight.Value = timing.FixWeight;
                    mParent.plk_tare_weight.Value = timing.TareWeight;
                }
                finally
                {
                    // Restored in finally, so sending works again even if a setter throws.
                    mParent.bGroupParemChangeEnable = true;
                }
            });
        }

        //================= Заказ и работа линии ==================

        private void OnWorkDateChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            DateTime? date = mParent.order_calendar.SelectedDate;
            if (date != null && mProduct != null)
                mProduct.WorkDate = date.Value.Date + DateTime.Now.TimeOfDay;
        }

        /// <summary>
        /// Выбранный заказ: статистика из БД, пороги веса в весы/ПЛК, резерв кодов маркировки.
        /// </summary>
        public void SetupNewProduct(ProductionOrderInfo product)
        {
            if (isWork)
            {
                Common_Class.MessageBoxShow(mParent, "Остановите линию", "Выбор заказа");
                return;
            }
            // Orders without production or order data are ignored silently.
            if (product == null || product.production == null || product.order == null) return;

            mProduct = product;
            // Falls back to an empty statistic when there is no database or it returns nothing.
            mStatistic = mSql?.GetOrderStatistic(product.order.ID) ?? new OrderStatisticClass();
            mItems?.SetupProduct(product, mStatistic);
            // Resetting both sets makes the duplicate check apply per selected order.
            lock (cameraCodes) cameraCodes.Clear();
            runCodes.Clear();

            mScalePlk.SetupProduct(product.production);
            // The product's weight window, fixed weight and tare replace those in mTiming, and
            // UpdateTiming sends them to the PLC and camera.
            mParam.mTiming.MinGate = product.production.WinMin;
            mParam.mTiming.MaxGate = product.production.WinMax;
            mParam.mTiming.FixWeight = product.production.FixWeight;
            mParam.mTiming.TareWeight = product.production.Tare;
            UpdateTiming();

            // Reserves marking codes when the product uses either kind. The two flags passed are
            // opposites: isUseUuid 0 gives (true, false).
            if (product.production.isUseQS > 0 || product.production.isUseUuid > 0)
                mItems?.StartReadCriptoAsinc(product.production.isUseUuid == 0, product.production.isUseUuid > 0);

            Ui(() =>
            {
                mParent.order_date.Text = product.WorkDate.ToString("dd.MM.yyyy");
                mParent.order_name.Text = $"{product.order.OrderName} ({product.order.OrderNum}): {product.production.Name}";
                mParent.start_stop_btn.IsEnabled = true;
            });
        }

        /// <summary>
        /// Старт или стоп линии.
        /// </summary>
        public async Task SetStartStop()
        {
            // Without an order or accounting, the button does nothing.
            if (mProduct == null || mProduct.order == null || mItems == null) return;
            if (!isWork)
            {
                // Re-reads the statistic at start so that counts written since the order was
                // selected are included.
                OrderStatisticClass stat = mSql?.GetOrderStatistic(mProduct.order.ID) ?? mStatistic;
                if (!mItems.PrepareToStart(stat))
                {
                    await Common_Class.MessageBoxShowAsync(mParent, "Данные предыдущей работы ещё не записаны в БД. Повторите позже.", "Старт");
                    return;
                }
                mStatistic = stat;
                mSql?.UpdateOrder(mProduct.order.ID, mParam.LineID, true, false);
                // The camera flag and the local printer flag come from settings. This happens
                // before isWork is set, so results start counting only after the start command has
                // been sent.
                mScalePlk.SendStartAll(mParam.mCommonParameters.isCameraEn, mParam.mPrinterLocal.isUse > 0, true, true);
                isWork = true;
            }
            else
            {
                // Cleared before the stop commands, so results that arrive during the stop are
                // dropped by ProcessResult.
                isWork = false;
                mScalePlk.SendStopAll();
                mItems.SendWriteToStop();
                mSql?.UpdateOrder(mProduct.order.ID, mParam.LineID, false, false);
            }
            Ui(() =>
            {
                mParent.start_stop_text.Text = isWork ? "Стоп" : "Старт";
                mParent.settings_button.IsEnabled = !isWork;
            });
        }

        /// <summary>
        /// Результат взвешивания: изделие в короб или брак, печать этикетки, запись в БД.
        /// </summary>
        private void OnScaleResult(WLineCommon.ScaleData data)
        {
            // The handler runs in the controller's loop: a failure here is logged, not thrown
            // into the loop.
            try
            {
                // The journal is written even while the line is stopped, because only
                // ProcessResult checks isWork.
                if (mParam.mCommonParameters.isLogData)
                    LogMeasurement(data);
                ProcessResult(data);
            }
            catch (Exception ex)
            {
                Logging.LogCatch(mParam, ex, "OnScaleResult");
            }
        }

        /// <summary>
        /// Журнал измерений Log/dataResult.txt, который читает поверка (CheckResults): вес, шум,
        /// значение, фильтры и код ошибки через "имя=значение;".
        /// </summary>
        private void LogMeasurement(WLineCommon.ScaleData data)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            string dir = Path.Combine(mParam.InitDirectory, "Log");
            Directory.CreateDirectory(dir);
            // Invariant culture keeps decimal points. A Result of 1234.6 writes W=1235; V=1234.6.
            File.AppendAllText(Path.Combine(dir, "dataResult.txt"), string.Format(ci,
                "W={0}; N={1:0.0}; V={2:0.0}; F1={3:0.0}; F2={4:0.0}; E={5}\r\n",
                (int)Math.Round(data.Result), data.Delta, data.Result, data.Flt1, data.Flt2, data.ErrorWeight));
        }

        private void ProcessResult(WLineCommon.ScaleData data)
        {
            ProductionOrderInfo? prod = mProduct;
            // Results are ignored while stopped or when no order or accounting is set up.
            if (!isWork || prod == null || prod.order == null || prod.production == null || mItems == null) return;

            // Math.Round rounds halves to even: 1234.5 g becomes 1234 and 1235.5 becomes 1236.
            int weight = (int)Math.Round(data.Result);
            // A flag of 1 is a good weight. Any other flag is cast straight to ScaleErrors.
            ScaleErrors error = data.Flag == 1 ? ScaleErrors.Weight_OK : (ScaleErrors)data.Flag;
            string code = "";
            int criptoId = 0;

            if (mParam.mCommonParameters.isCameraEn && mCamera != null)
            {
                // One code is taken per result, in queue order. An empty queue gives an empty
                // code, which CheckCode treats as an unread code.
                lock (cameraCodes) code = cameraCodes.Count > 0 ? cameraCodes.Dequeue() : "";
                // A weight error keeps its own error, so the code is checked only for good
                // weights.
                if (error == ScaleErrors.Weight_OK)
                    error = CheckCode(prod, code);
                // Tells the PLC, per MeasureID, whether to accept (1) or reject (0) this item.
                // This happens only in camera mode.
                mScalePlk.SendToAcceptCamera(data.MeasureID, error == ScaleErrors.Weight_OK ? 1 : 0);
            }
            else if (error == ScaleErrors.Weight_OK && prod.mCriptoStack.GetCount(true) > 0)
            {
                GS1_Content gs1 = prod.mCriptoStack.GetFirst();
                if (gs1 != null)
                {
                    criptoId = gs1.CriptoID;
                    code = gs1.FullConvertedGS1;
                }
            }

            // The index is taken before the branch, so accepted and rejected results share one
            // numbering.
            int index = Interlocked.Increment(ref GlobalIndex);
            if (error == ScaleErrors.Weight_OK)
            {
                Results result = new Results
                {
                    ProdId = prod.production.ID,
                    OrderId = prod.order.ID,
                    LineId = mParam.LineID,
                    Weigth = weight,
                    GlobalIndex = index,
                    MeasureId = data.MeasureID,
                    CriptoId = criptoId,
                    CameraData = code,
                    DateWork = prod.WorkDate.ToString("dd-MM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                };
                // Printing runs on the controller's thread before the result is buffered, and its
                // outcome is stored in the record.
                bool isPrinted = PrintItem(prod, result);
                result.isPrinted = isPrinted ? 1 : 0;
                // The controller's loop runs on its own thread: the counts of boxes and pallets
                // change on the UI thread only, as the hand close does.
                Dispatcher.UIThread.Invoke(() =>
                {
                    mItems.AddStatMeasured(isPrinted, false, 0);
                    mItems.AddToSendBufer(result, null);
                });
            }
            else
            {
                // The reject carries the same index, the error code and the rounded weight.
                Rejecting reject = new Rejecting(mParam.LineID, prod.order.ID, prod.production.ID, index, prod.WorkDate, error, weight, false);
                Dispatcher.UIThread.Invoke(() =>
                {
                    mItems.AddStatMeasured(false, false, 0);
                    mItems.AddToSendBufer(null, reject);
                });
            }
        }

        /// <summary>
        /// Код с камеры: нет кода, чужой GTIN или повтор кода в этой работе - брак.
        /// </summary>
        private ScaleErrors CheckCode(ProductionOrderInfo prod, string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return ScaleErrors.ErrorCameraRead;
            GS1_Content gs1 = GS1_Content.DecodeGS1(ShildConverter.BarCodes.NormalizeGs1(code));
            // The GTIN is compared only when both sides are known. An empty GTIN on either side
            // skips the check.
            if (gs1.s01_GTIN != "" && prod.production.GTIN != "" && gs1.s01_GTIN != prod.production.GTIN)
                return ScaleErrors.Error_GTIN;
            lock (runCodes)
            {
                // Only codes that pass the GTIN check are recorded, so a code rejected for its
                // GTIN is not reported as a duplicate later.
                if (!runCodes.Add(code))
                    return ScaleErrors.Error_DoubleQS;
            }
            return ScaleErrors.Weight_OK;
        }

        private void OnSplitBox(int id)
        {
            // An id of 0 or below sends nothing to the splitter.
            if (id > 0)
                mScalePlk.SendToAcceptSplitter(id);
        }

        /// <summary>
        /// Заказ набрал итог: при автозакрытии линия останавливается и заказ закрывается.
        /// </summary>
        private void OnOrderClose(int id)
        {
            if (!mParam.mCommonParameters.isAutoCloseOrders) return;
            // Posted to the UI thread because both steps change the window. The stop is awaited
            // first because CloseOrder refuses while the line runs.
            Dispatcher.UIThread.Post(async () =>
            {
                if (isWork)
                    await SetStartStop();
                CloseOrder(id);
            });
        }

        /// <summary>
        /// Закрывает заказ в БД, как окно выбора заказа; текущий заказ снимается с линии.
        /// </summary>
        public bool CloseOrder(int orderId)
        {
            // Refuses while the line runs or when there is no database.
            if (isWork || mSql == null) return false;
            if (!mSql.UpdateOrder(orderId, mParam.LineID, false, true)) return false;
            // The current order is cleared only when it is the one being closed. Closing another
            // order changes the database only.
            if (mProduct?.order != null && mProduct.order.ID == orderId)
            {
                mProduct = null;
                Ui(() =>
                {
                    mParent.start_stop_btn.IsEnabled = false;
                    mParent.order_name.Text = "";
                });
            }
            return true;
        }

        public int GetCurrentOrderId()
        {
            // Gives 0 when no order is selected.
            return mProduct?.order?.ID ?? 0;
        }

        public void SetCloseBox(bool isQuick)
        {
            if (mProduct == null || mItems == null) return;
            // When nothing is closed, a message appears only for a quick close; otherwise the call
            // returns silently.
            if (!mItems.ManualCloseBox() && isQuick)
                Common_Class.MessageBoxShow(mParent, "Короб пуст", "Закрыть короб");
        }

        public void SetClosePallett(bool isQuick)
        {
            if (mProduct == null || mItems == null) return;
            // Same rule as for boxes: an empty pallet produces a message only when isQuick is set.
            if (!mItems.ManualClosePallett() && isQuick)
                Common_Class.MessageBoxShow(mParent, "Паллета пуста", "Закрыть паллету");
        }
    }
}

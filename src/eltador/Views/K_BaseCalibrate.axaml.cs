/*
 * Drives a two-step scale calibration window. It shows live readings from the device and the
 * calibration parameters it reports, then writes new zero and span values back. Constructor and
 * onLoaded hook the device events, read its EEPROM and switch it to mode 37. The two device
 * callbacks refresh the reading fields and the parameter list on the UI thread.
 * Calibrate_0_Clicked must run before Calibrate_Max_Clicked, because it creates tempScale and
 * records the zero point that the span step subtracts. Each write starts a one-shot 5-second timer
 * that re-reads the EEPROM and restores the cursor; Calibrate_EepromStore_Clicked then commits the
 * values with mode 38 and a reload.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Common;
using wline.Views;
using TalriRix;
using static TalriRix.WLineCommon;

namespace eltador.Views
{
    public partial class K_BaseCalibrate : Window
    {
        /// <summary>
        /// True until the first status callback, so the parameter list is rebuilt at least once
        /// even if no info event arrives.
        /// </summary>
        private bool EepromDataRedraw = true;
        private MainWindow mParent;
        private MainParameters mParam;
        private WLineCommands? mScalePlk = null;
        private ScalePlkInfo? mScaleInfo = null;
        /// <summary>
        /// Most recent live reading; the calibration buttons refuse to run while this is still
        /// null.
        /// </summary>
        private ScaleData? lastScaleData = null;
        /// <summary>
        /// Snapshot of the parameters last drawn in the list, compared against mScaleInfo to decide
        /// whether a status update must redraw it.
        /// </summary>
        private ScalePlkInfo? LastScaleInfo = null;
        private System.Timers.Timer? timerToReadData = null;
        /// <summary>
        /// Working copy of the parameters being calibrated: created by the zero step and then
        /// updated and written by the span step.
        /// </summary>
        private ScalePlkInfo? tempScale = null;

        public K_BaseCalibrate(MainWindow _parent, MainParameters _Param, ScalePlkInfo _info)
        {
            this.InitializeComponent();
            this.DataContext = this;
            mParam = _Param;
            mParent = _parent;
            mScaleInfo = _info;

            (calibrate_list.Items as global::System.Collections.IList)?.Add("lable1");
            // These fixed entries only fill the list until onScaleInfo or onScaleStatus clears it
            // and writes the real parameters.
            calibrate_list.Items.Add("lable2");
            calibrate_list.Items.Add("lable3");
            calibrate_list.Items.Add("lable4");
            calibrate_list.Items.Add("lable1");
            calibrate_list.Items.Add("lable2");
            calibrate_list.Items.Add("lable3");
            calibrate_list.Items.Add("lable4");
            calibrate_list.Items.Add("lable1");
            calibrate_list.Items.Add("lable2");
            calibrate_list.Items.Add("lable3");
            calibrate_list.Items.Add("lable4");

            var screen = this.Screens.Primary;
            if (screen != null)
            {
                // The window takes half of the primary screen's bounds and is centred, e.g. a
                // 1920x1080 screen gives 960x540 at (480, 270).
                var workingArea = screen.Bounds;
                var width = workingArea.Width / 2;
                var height = workingArea.Height / 2;
                this.Width = width;
                this.Height = height;
                this.Position = new PixelPoint((int)(workingArea.Width - width) / 2, (int)(workingArea.Height - height) / 2);
            }

            // Device events are subscribed here and removed in OnClosing, so the handlers live
            // exactly as long as this window.
            mScalePlk = mParent.GetPlkHandler();
            if (mScalePlk != null)
            {
                mScalePlk.onScaleStatus += onScaleStatus;
                mScalePlk.onStartInfoEvent += onScaleInfo;
            }
            this.Loaded += this.onLoaded;
        }

        private void onLoaded(object? sender, RoutedEventArgs e)
        {
            // Unsubscribing first makes this setup run only once, even if Loaded is raised again.
            this.Loaded -= this.onLoaded;
            base_points.Text = "2";
            base_diaps.Text = "1";

            // получить тест калибровки
            if (mScalePlk != null)
            {
                // Sleep blocks the calling thread for half a second so the EEPROM read can be
                // answered before the mode changes.
                mScalePlk.SendReadEEprom();
                Thread.Sleep(500); // подождать получения информации
                mScalePlk.SendMode(37); // установить режим MODE_CNT (37)
            }

            // Created here but not started; only the calibration buttons start it, and the tick
            // stops it again, so each write gets a single delayed re-read.
            timerToReadData = new System.Timers.Timer(5000.0);
            timerToReadData.Elapsed += new System.Timers.ElapsedEventHandler(
                this.timerToReadData_Tick);
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // The timer is stopped before mode 0 is sent so a pending tick cannot switch the
            // device back to mode 37 after closing.
            if (timerToReadData != null)
                timerToReadData.Stop();
            if (mScalePlk != null)
                mScalePlk.SendMode(0);

            // Handlers are removed only after the pause, so callbacks arriving during the EEPROM
            // write still update the window.
            Thread.Sleep(500); // подождать записи в EEPROM
            if (mScalePlk != null)
            {
                mScalePlk.onScaleStatus -= onScaleStatus;
                mScalePlk.onStartInfoEvent -= onScaleInfo;
            }
        }

        private void onScaleInfo(ScalePlkInfo scaleInfo)
        {
            // Stores two separate copies: LastScaleInfo marks what is drawn now, mScaleInfo is the
            // base the zero step copies from.
            LastScaleInfo = scaleInfo.Copy();
            mScaleInfo = scaleInfo.Copy();
            Action action = () =>
            {
                calibrate_list.Items.Clear();
                calibrate_list.Items.Add($"НПВ: {scaleInfo.NPV} кг");
                calibrate_list.Items.Add($"Датчиков: {scaleInfo.Points}");
                calibrate_list.Items.Add($"Диапазонов: {scaleInfo.Diaps}");
                calibrate_list.Items.Add($"U0_1: {scaleInfo.BaseU0_1}");
                calibrate_list.Items.Add($"Umax_1: {scaleInfo.BaseUmax_1}");
                calibrate_list.Items.Add($"U0_2: {scaleInfo.BaseU0_2}");
                calibrate_list.Items.Add($"Umax_2: {scaleInfo.BaseUmax_2}");
                calibrate_list.Items.Add($"CalCode: {scaleInfo.CalCode}");
                // NPV values 3, 6, 15, 30 and 60 map to combo indices 0 to 4; any other value
                // clears the selection, and the calibrate buttons then refuse to run.
                switch (mScaleInfo.NPV)
                {
                    case 3:
                        base_npv.SelectedIndex = 0;
                        break;
                    case 6:
                        base_npv.SelectedIndex = 1;
                        break;
                    case 15:
                        base_npv.SelectedIndex = 2;
                        break;
                    case 30:
                        base_npv.SelectedIndex = 3;
                        break;
                    case 60:
                        base_npv.SelectedIndex = 4;
                        break;
                    default:
                        base_npv.SelectedIndex = -1;
                        break;
                }
            };
            // Invoke runs the action on the UI thread and waits for it to finish; any exception is
            // logged instead of reaching the device event source.
            try { Dispatcher.UIThread.Invoke(action); }
            catch (Exception ex) { Logging.LogCatch(mParam, ex, "onScaleStatus"); }
        }

        private void onScaleStatus(ScaleData scaleData)
        {
            // Copying keeps the reading stable for the calibrate buttons even if the source object
            // is reused.
            lastScaleData = scaleData.Copy();

            Action action = () =>
            {
                base_adc_1.Text = scaleData.Adc1.ToString();
                base_adc_2.Text = scaleData.Adc2.ToString();
                base_weight_1.Text = $"{scaleData.DlC1_Base:0.000}";
                base_weight_2.Text = $"{scaleData.DlC2_Base:0.000}";
                // Total weight is the sum of the two channel values, e.g. 1.250 + 0.750 shows
                // 2.000.
                base_weight.Text = $"{(scaleData.DlC1_Base + scaleData.DlC2_Base):0.000}";
            };
            try { Dispatcher.UIThread.Invoke(action); }
            catch (Exception ex) { Logging.LogCatch(mParam, ex, "onScaleStatus"); }

            // The list is rebuilt on the first status, when nothing has been drawn yet, or when
            // CompareForDlc reports that mScaleInfo differs from what was drawn.
            if (EepromDataRedraw || LastScaleInfo == null
                 || !LastScaleInfo.CompareForDlc(mScaleInfo))
            {
                EepromDataRedraw = false;
                LastScaleInfo = mScaleInfo.Copy();
                action = () =>
                {
                    calibrate_list.Items.Clear();
                    calibrate_list.Items.Add($"НПВ: {mScaleInfo.NPV} кг");
                    calibrate_list.Items.Add($"Датчиков: {mScaleInfo.Points}");
                    calibrate_list.Items.Add($"Диапазонов: {mScaleInfo.Diaps}");
                    calibrate_list.Items.Add($"U0_1: {mScaleInfo.BaseU0_1}");
                    calibrate_list.Items.Add($"Umax_1: {mScaleInfo.BaseUmax_1}");
                    calibrate_list.Items.Add($"U0_2: {mScaleInfo.BaseU0_2}");
                    calibrate_list.Items.Add($"Umax_2: {mScaleInfo.BaseUmax_2}");
                    calibrate_list.Items.Add($"CalCode: {mScaleInfo.CalCode}");
                    switch (mScaleInfo.NPV)
                    {
                        case 3:
                            base_npv.SelectedIndex = 0;
                            break;
                        case 6:
                            base_npv.SelectedIndex = 1;
                            break;
                        case 15:
                            base_npv.SelectedIndex = 2;
                            break;
                        case 30:
                            base_npv.SelectedIndex = 3;
                            break;
                        case 60:
                            base_npv.SelectedIndex = 4;
                            break;
                        default:
                            base_npv.SelectedIndex = -1;
                            break;
                    }
                };
                try { Dispatcher.UIThread.Invoke(action); }
                catch (Exception ex) { Logging.LogCatch(mParam, ex, "onScaleStatus"); }
            }
        }

        /* "Калибровка на >0<" */
        private void Calibrate_0_Clicked(object sender, RoutedEventArgs args)
        {
            // tempScale is assigned before any check, so after one click Calibrate_Max_Clicked can
            // run even if this click stopped at a validation error.
            tempScale = (mScaleInfo != null) ? mScaleInfo.Copy() : new ScalePlkInfo();
            // прочитать значения НПВ, вес калибровки, кол-во датчиков, диапазонов
            switch (base_npv.SelectedIndex)
            {
                case 0:
                    tempScale.NPV = 3;
                    break;
                case 1:
                    tempScale.NPV = 6;
                    break;
                case 2:
                    tempScale.NPV = 15;
                    break;
                case 3:
                    tempScale.NPV = 30;
                    break;
                case 4:
                    tempScale.NPV = 60;
                    break;
                default:
                    Common_Class.MessageBoxShow(this, "Не задан максимальный вес", "Ошибка");
                    return;
            }
            // Two parses are tried, with the decimal mark swapped each way, so one of them carries
            // the current culture's separator; "7.5" and "7,5" are both accepted.
            if (!double.TryParse(base_wcal.Text?.Replace('.', ','), NumberStyles.Float, CultureInfo.CurrentCulture, out double wcal))
                if (!double.TryParse(base_wcal.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.CurrentCulture, out wcal))
                    { Common_Class.MessageBoxShow(this, "Ошибка ввода веса калибровки", "Ошибка"); return; }
            // The calibration weight must be at least NPV/5, e.g. with NPV 30 anything below 6.0
            // is rejected.
            if (wcal < (tempScale.NPV / 5.0))
            {
                Common_Class.MessageBoxShow(this, "Вес калибровки должен быть больше 1/5 максимального веса", "Ошибка");
                return;
            }
            // An unparsable sensor count is silently reset to 2 instead of stopping the
            // calibration.
            if (!int.TryParse(base_points.Text, out tempScale.Points))
            {
                base_points.Text = "2";
                tempScale.Points = 2;
            }
            if (!int.TryParse(base_diaps.Text, out tempScale.Diaps) || tempScale.Diaps < 1 || tempScale.Diaps > 2)
            {
                Common_Class.MessageBoxShow(this, "Количество диапазодов должно быть 1 или 2", "Ошибка");
                return;
            }

            if (lastScaleData != null)
            {
                // The current raw readings become the zero points, and the four User fields are
                // cleared to 0.
                tempScale.BaseU0_1 = lastScaleData.Adc1;
                tempScale.BaseU0_2 = lastScaleData.Adc2;
                tempScale.UserUmax_2 = tempScale.UserUmax_1 = tempScale.UserU0_2 = tempScale.UserU0_1 = 0;
            }
            else
            {
                Common_Class.MessageBoxShow(this, "Данные не прочитаны", "Ошибка");
                return;
            }
            // Inputs are locked so the span step uses the same NPV, weight, sensor count and range
            // count as the zero step; Calibrate_New_Clicked unlocks them.
            base_npv.IsEnabled = base_points.IsEnabled = base_diaps.IsEnabled = base_wcal.IsEnabled = false;

            if (mScalePlk != null)
            {
                // записать параметры в eeprom весов
                mScalePlk.SendWriteEEpromCm7(tempScale);
                // Mode 0 follows the write, and the timer's re-read later puts the device back in
                // mode 37.
                mScalePlk.SendMode(0);

                if (timerToReadData != null)
                {
                    // Post queues the cursor change on the UI thread; the timer's tick posts the
                    // default cursor back after 5 seconds.
                    Dispatcher.UIThread.Post(() => { this.Cursor = new Cursor(StandardCursorType.Wait); });
                    timerToReadData.Start(); // далее перечитать данные и установить курсор
                }
            }
            else
            {
                Common_Class.MessageBoxShow(this, "Ошибка записи данных", "Ошибка");
                return;
            }

            // The store button is enabled only after the write was sent, so an EEPROM commit
            // always follows at least one calibration write.
            base_eeprom_store.IsEnabled = true;
        }

        /* "Калибровка «ВЕС»" */
        private void Calibrate_Max_Clicked(object sender, RoutedEventArgs args)
        {
            // прочитать значения НПВ, вес калибровки, кол-во датчиков, диапазонов
            if (tempScale == null) return;
            // Settings are read from the inputs again, so they must still pass the same checks as
            // in the zero step.
            switch (base_npv.SelectedIndex)
            {
                case 0:
                    tempScale.NPV = 3;
                    break;
                case 1:
                    tempScale.NPV = 6;
                    break;
                case 2:
                    tempScale.NPV = 15;
                    break;
                case 3:
                    tempScale.NPV = 30;
                    break;
                case 4:
                    tempScale.NPV = 60;
                    break;
                default:
                    Common_Class.MessageBoxShow(this, "Не задан максимальный вес", "Ошибка");
                    return;
            }
            if (!double.TryParse(base_wcal.Text?.Replace('.', ','), NumberStyles.Float, CultureInfo.CurrentCulture, out double wcal))
                if (!double.TryParse(base_wcal.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.CurrentCulture, out wcal))
                    { Common_Class.MessageBoxShow(this, "Ошибка ввода веса калибровки", "Ошибка"); return; }
            if (wcal < (tempScale.NPV / 5.0))
            {
                Common_Class.MessageBoxShow(this, "Вес калибровки должен быть больше 1/5 максимального веса", "Ошибка");
                return;
            }
            if (!int.TryParse(base_points.Text, out tempScale.Points))
            {
                base_points.Text = "2";
                tempScale.Points = 2;
            }
            if (!int.TryParse(base_diaps.Text, out tempScale.Diaps) || tempScale.Diaps < 1 || tempScale.Diaps > 2)
            {
                Common_Class.MessageBoxShow(this, "Количество диапазодов должно быть 1 или 2", "Ошибка");
                return;
            }

            if (lastScaleData != null)
            {
                // Span comes from the rise over the recorded zero points, scaled to NPV: Adc1
                // 12000 and Adc2 11000 over zeros 2000 and 1000 give 20000, and with NPV 30 and
                // wcal 15 newUmax is 20000 × 30 / 15 = 40000, stored in both BaseUmax fields.
                int adc1 = lastScaleData.Adc1 - tempScale.BaseU0_1,
                    adc2 = lastScaleData.Adc2 - tempScale.BaseU0_2;
                int newUmax = (int)((double)(adc1 + adc2) * tempScale.NPV / wcal);
                tempScale.BaseUmax_2 = tempScale.BaseUmax_1 = newUmax;
            }
            else
            {
                Common_Class.MessageBoxShow(this, "Данные не прочитаны", "Ошибка");
                return;
            }
            // записать параметры в EEPROM весов вычисленные значения U-max
            if (mScalePlk != null)
            {
                mScalePlk.SendWriteEEpromCm7(tempScale);
                mScalePlk.SendMode(0);
                // запустить таймер для чтения из EEPROM
                if (timerToReadData != null)
                {
                    // The cursor is set directly here because click handlers run on the UI thread.
                    this.Cursor = new Cursor(StandardCursorType.Wait);
                    timerToReadData.Start();
                }
            }
            else
            {
                Common_Class.MessageBoxShow(this, "Ошибка записи данных", "Ошибка");
                return;
            }

            base_eeprom_store.IsEnabled = true;
        }

        /* "Начать новую калибровку" */
        private void Calibrate_New_Clicked(object sender, RoutedEventArgs args)
        {
            // сделать активными поля ввода параметров калибровки
            base_npv.IsEnabled = base_points.IsEnabled
                = base_diaps.IsEnabled = base_wcal.IsEnabled = true;
            // отключить возможность записи в eeprom
            base_eeprom_store.IsEnabled = false;
        }

        /* "Записать в EEPROM" */
        private void Calibrate_EepromStore_Clicked(object sender, RoutedEventArgs args)
        {
            if (mScalePlk != null)
            {   // записать в EEPROM и запустить с новыми значениями
                // Mode 38 is sent before the reload, so the device stores the calibration values
                // first and then restarts with them.
                mScalePlk.SendMode(38); // установить режим MODE_STORE_DLC
                mScalePlk.SendPlkReload();
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, which is why the cursor reset below
        /// is posted to the UI thread.
        /// </summary>
        private void timerToReadData_Tick(Object? sender, EventArgs e)
        {
            // The timer repeats unless stopped, so stopping it first makes each start produce
            // exactly one re-read.
            if (timerToReadData != null)
                timerToReadData.Stop();

            if (mScalePlk != null)
            {
                // The fresh EEPROM read comes back through the info event, which redraws the list
                // with the values just written.
                mScalePlk.SendReadEEprom();
                mScalePlk.SendMode(37); // MODE_CNT
            }
            Dispatcher.UIThread.Post(() => { this.Cursor = Cursor.Default; });
        }
    }
}

/*
 * Buffers the line's measurement results, rejects, closed boxes, box barcodes and closed pallets
 * in memory, keeps the running order statistics, and pushes the buffers to the SQL helper in
 * batches on a timer. SetupProduct has to supply the order before AddToSendBufer and the manual
 * close commands can build records. Each accepted result is counted into the current box, and each
 * filled box into the current pallet, using the order's count or weight limits. A failed write
 * puts its batch back at the head of its buffer. Close hands whatever is left to each record
 * type's Store method, and the constructor reads such records back from the LostData folder and
 * deletes the files.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Common;
using DB_SQL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;
using wline.Views;

namespace Collate
{
    /// <summary>
    /// Shared state is the five buffers, the order-update snapshot and mStatistic. Writers add
    /// under a lock on the buffer itself, and the timer removes batches under that same lock, so
    /// producers and the timer thread can run at the same time.
    /// </summary>
    public class ItemsOperation_Class
    {
        /// <summary>
        /// Raised with each box record closed by a count or weight limit or by ManualCloseBox, just
        /// after it is queued for the server.
        /// </summary>
        public delegate void    PrintBoxEvent(ResultBox result);
        /// <summary>
        /// Raised with each pallet record that is queued as closed. A pallet that ManualCloseBox
        /// builds without reaching its limit is not raised.
        /// </summary>
        public delegate void    PrintPallettEvent(ResultPallett result);
        /// <summary>
        /// Receives the MeasureId of the result that filled the box, or 0 when the box is closed by
        /// hand.
        /// </summary>
        public delegate void    SplitterEvent(int _id);
        /// <summary>
        /// Receives the order ID. It is raised for every result that arrives while the order's box
        /// or weight total is met, so it can fire more than once.
        /// </summary>
        public delegate void    OrderCloseEvent(int _id);

        public event PrintBoxEvent      ?           onPrintBox;
        public event PrintPallettEvent  ?           onPrintPallett;
        public event SplitterEvent      ?           onSplitBox;
        public event OrderCloseEvent    ?           onOrderClose;


        /// <summary>
        /// Set by SetupProduct. Most operations do nothing, or return false, while it or its order
        /// or production is null.
        /// </summary>
        private ProductionOrderInfo                 ?lastOrderInfo;
        /// <summary>
        /// Pending per-item results. The timer drains them at most 20 per tick, and failed batches
        /// come back at index 0 so they are resent first.
        /// </summary>
        private List<Results>                       listResultsToStore              = new List<Results>(500);
        private List<Rejecting>                     listRejectsToStore              = new List<Rejecting>(100);
        private List<ResultBox>                     listBoxToStore                  = new List<ResultBox>(60);
        private List<BoxBarCodes>                   listBoxBarCodesToStore          = new List<BoxBarCodes>(60);
        private List<ResultPallett>                 listPallettToStore              = new List<ResultPallett>(5);
        /// <summary>
        /// Latest order totals, overwritten on each result. isUpdate marks that a copy still has to
        /// be sent. The object is also used as the lock while it is filled.
        /// </summary>
        private ResultOrderUpdate                   valueOrderToStore               = new ResultOrderUpdate();
        private MainWindow                          ?mParent;
        private MainParameters                      mParam;
        /// <summary>
        /// Elapsed runs WriteTimer_Tick off the UI thread. It is only configured and started when
        /// an SQL helper is given.
        /// </summary>
        private System.Timers.Timer                 WriteTimer                      = new System.Timers.Timer();
        private DB_SQL_Class                        ?mSql                           = null;
        /// <summary>
        /// Running counters of the current order, box and pallet. SetupProduct and PrepareToStart
        /// replace the instance.
        /// </summary>
        private OrderStatisticClass                 mStatistic                      = new OrderStatisticClass();

        /// <summary>
        /// With a null SQL helper nothing is restored and no timer runs, so queued data is never
        /// sent and Close returns at once.
        /// </summary>
        public ItemsOperation_Class(MainWindow _parent, MainParameters _param, DB_SQL_Class _sql)
        {
            mSql    = _sql;
            mParam  = _param;
            mParent = _parent;
            //--Востановление потерянных данных------------------------------------
            if (mSql != null)
            {
                // Records left over from an earlier Close are looked for in the LostData folder
                // under the initial directory. The folder is created if needed so that GetFiles
                // does not throw.
                String Dir = Path.Combine(mParam.InitDirectory, "LostData");
                if (!Directory.Exists(Dir))
                {
                    Directory.CreateDirectory(Dir);
                }
                // One pattern per record type. Each matching file is restored into its buffer and
                // then deleted.
                string[] files          = Directory.GetFiles(Dir, "Result*.json");
                string[] filesR         = Directory.GetFiles(Dir, "Reject*.json");
                string[] filesBoxes     = Directory.GetFiles(Dir, "ResBoxes*.json");
                string[] filesPalletts  = Directory.GetFiles(Dir, "ResPalletts*.json");
                string[] filesBoxCode   = Directory.GetFiles(Dir, "ResBoxCodes*.json");
                // The four buffers are emptied so that restored records are the only content at
                // startup.
                listResultsToStore.Clear();
                listRejectsToStore.Clear();
                listBoxToStore.Clear();
                listPallettToStore.Clear();
                if ((files != null)         && (files.Length > 0))
                {
                    foreach (string file in files)
                    {
                        // A null or empty list from Restore adds nothing. The file is still
                        // deleted below.
                        List<Results>   lst = Results.Restore(mParam, file);
                        if ((lst != null)   && (lst.Count == 1))
                        {
                            listResultsToStore.Add(lst[0]);
                        }
                        else if ((lst != null)   && (lst.Count > 1))
                        {
                            listResultsToStore.AddRange(lst);
                        }
                        // The file is deleted whatever Restore returned, so its records now live
                        // only in memory until they are sent or stored again by Close.
                        System.IO.File.Delete(file);
                    }
                }
                if ((filesR != null) && (filesR.Length > 0))
                {
                    foreach (string file in filesR)
                    {
                        List<Rejecting>   lst = Rejecting.Restore(mParam, file);
                        if ((lst != null)   && (lst.Count == 1))
                        {
                            listRejectsToStore.Add(lst[0]);
                        }
                        else if ((lst != null)   && (lst.Count > 1))
                        {
                            listRejectsToStore.AddRange(lst);
                        }
                        System.IO.File.Delete(file);
                    }
                }
                if ((filesBoxes != null) && (filesBoxes.Length > 0))
                {
                    foreach (string file in filesBoxes)
                    {
                        List<ResultBox>   lst = ResultBox.Restore(mParam, file);
                        if ((lst != null)   && (lst.Count == 1))
                        {
                            listBoxToStore.Add(lst[0]);
                        }
                        else if ((lst != null)   && (lst.Count > 1))
                        {
                            listBoxToStore.AddRange(lst);
                        }
                        System.IO.File.Delete(file);
                    }
                }
                if ((filesPalletts != null) && (filesPalletts.Length > 0))
                {
                    foreach (string file in filesPalletts)
                    {
                        List<ResultPallett>   lst = ResultPallett.Restore(mParam, file);
                        if ((lst != null)   && (lst.Count == 1))
                        {
                            listPallettToStore.Add(lst[0]);
                        }
                        else if ((lst != null)   && (lst.Count > 1))
                        {
                            listPallettToStore.AddRange(lst);
                        }
                        System.IO.File.Delete(file);
                    }
                }
                if ((filesBoxCode != null) && (filesBoxCode.Length > 0))
                {
                    foreach (string file in filesBoxCode)
                    {
                        List<BoxBarCodes>   lst = BoxBarCodes.Restore(mParam, file);
                        if ((lst != null)   && (lst.Count == 1))
                        {
                            listBoxBarCodesToStore.Add(lst[0]);
                        }
                        else if ((lst != null)   && (lst.Count > 1))
                        {
                            listBoxBarCodesToStore.AddRange(lst);
                        }
                        System.IO.File.Delete(file);
                    }
                }
                //Подключение к серверу------------------------------------------------
                mSql.onSqlStoreResultError      += onSqlErrorStore;
                mSql.onSqlStoreResultOk         += onSqlStoreOk;
                mSql.onSqlListCripto            += onSqlCriptoResult;
                // DbUpdateTime is read as seconds. Values above 2 are used as given and anything
                // else falls back to 5 s: for example 10 gives 10000 ms, while 2 or 0 gives 5000
                // ms.
                WriteTimer.Interval             = (mParam.mSqlInfo.DbUpdateTime > 2 ? mParam.mSqlInfo.DbUpdateTime * 1000 : 5000);
                WriteTimer.Elapsed              += WriteTimer_Tick;
                WriteTimer.Start();
            }
        }
        //Перегружаем данные при смене SetupProduct==========================================================================
        public void                                     SetupProduct(ProductionOrderInfo _prod, OrderStatisticClass _stat)
        {
            // Loads a new order and its counters, then redraws all three panels so they match the
            // new order.
            lastOrderInfo       = _prod;
            mStatistic          = _stat;
            UpdateVisualStatistic();
            UpdateVisualBox();
            UpdateVisualPallett();
        }
        //Выполняется перед стартом==========================================================================================
        public bool                                     PrepareToStart(OrderStatisticClass _stat)
        {
            // Start is refused while any of the results, rejects, boxes or pallets buffers still
            // holds unsent records. The four counts are logged, for example "Count err = 3,0,1,0".
            if ((listResultsToStore.Count > 0) || (listRejectsToStore.Count > 0) || (listBoxToStore.Count > 0) || (listPallettToStore.Count > 0))
            {
                Logging.LogSqlCatch(mParam, string.Format("Count err = {0},{1},{2},{3}", listResultsToStore.Count, listRejectsToStore.Count, listBoxToStore.Count, listPallettToStore.Count), "PrepareToStart");
                return false;
            }
            // Start is also refused while the SQL helper says an asynchronous write is still
            // pending.
            if ((mSql != null) && (mSql.isAsyncDataFree() == false))
            {
                Logging.LogSqlCatch(mParam, string.Format("Async err"), "PrepareToStart");
                return false;
            }

            // The statistics are adopted only after both checks pass. On refusal the old counters
            // stay in place.
            mStatistic = _stat; //Обновляем после стоп
            UpdateVisualStatistic();
            UpdateVisualBox();
            UpdateVisualPallett();
            return true;
        }
        //Команда записи данных перед сто=====================================================================================
        public bool                                     SendWriteToStop()
        {
            // Without a loaded order and production there are no IDs to build records with, so
            // nothing is queued.
            if ((lastOrderInfo == null) || (lastOrderInfo.order == null) || (lastOrderInfo.production == null))
            {
                Logging.LogCatch(mParam, "SendWriteToStop NOR STORE DATA", "SendWriteToStop");
                return false;
            }
            // A box that has items but has not reached its limit is queued as it stands. The two
            // trailing flags are false here, whereas the split paths pass true and a
            // printer-dependent value. No print event is raised and the counters are not reset.
            if (mStatistic.box_items_count > 0)
            {
                ResultBox       box = new ResultBox(mParam.LineID, lastOrderInfo.order.ID, lastOrderInfo.production.ID, mStatistic.box_ID, mStatistic.box_num, mStatistic.box_items_count, mStatistic.box_items_weight, mStatistic.pallett_num, lastOrderInfo.WorkDate, false, false);
                lock (listBoxToStore)
                {
                    listBoxToStore.Add(box);
                }
            }
            // The same applies to a pallet that holds at least one closed box.
            if (mStatistic.pallett_boxes_count > 0)
            {
                ResultPallett   pallett = new ResultPallett(mParam.LineID, lastOrderInfo.order.ID, lastOrderInfo.production.ID, mStatistic.pallett_ID, mStatistic.pallett_num, mStatistic.pallett_boxes_count, mStatistic.pallett_boxes_weight, lastOrderInfo.WorkDate, false, false);
                lock (listPallettToStore)
                {
                    listPallettToStore.Add(pallett);
                }
            }
            return true;
        }
        //Отображение статистики по паллете, ящику и нарезке в визуализации==================================================
        private void UpdateVisualStatistic()
        {
            // The UI controls may only be touched on the UI thread. The lambda is run there
            // synchronously, so the caller waits until the text is set.
            Action updateAction = () =>
            {
                mParent!.stat_measured.Text             = string.Format("{0}", mStatistic.items_full_count);
                mParent.stat_printed.Text               = string.Format("{0}", mStatistic.items_full_printed);
                // The read counter is only refreshed when a camera is enabled, so otherwise it
                // keeps its previous text.
                if (mParam.mCommonParameters.isCameraEn)
                {
                    mParent.stat_readed.Text            = string.Format("{0}", mStatistic.items_full_readed);
                }
                mParent.stat_rejected.Text              = string.Format("{0}", mStatistic.items_full_reject);
                // Weights are kept in thousandths of the displayed kilogram. For example 12345
                // shows as 12.345 кг, with the current culture's decimal separator.
                mParent.order_netto.Text                = string.Format("{0:0.000} кг", mStatistic.items_full_weight / 1000.0);
                mParent.order_box.Text                  = (mParam.mCommonParameters.isBoxEnable     == true) ? (mStatistic.box_count.ToString())     : ("Отключено");
                mParent.order_pallet.Text               = (mParam.mCommonParameters.isPallettEnable == true) ? (mStatistic.pallett_count.ToString()) : ("Отключено");
                mParent.stat_deleted.Text               = mStatistic.items_full_deleted.ToString();
            };
            try
            {
                // Invoke blocks the calling thread, which may be the timer or a device thread. Any
                // exception, including one from the lambda, is logged rather than thrown.
                Dispatcher.UIThread.Invoke(updateAction);
            }
            catch (Exception ex)
            {
                Logging.LogCatch(mParam, ex, "UpdateVisual");
            }
        }
        private void UpdateVisualBox()
        {
            Action updateAction = () =>
            {
                // When boxes are disabled only the box number field is changed, to "Отключено".
                if (mParam.mCommonParameters.isBoxEnable == true)
                {
                    // With no loaded order the panel is left as it is, because the limits below
                    // come from the order.
                    if ((lastOrderInfo == null) || (lastOrderInfo.production == null) || (lastOrderInfo.order == null))
                    {
                        return;
                    }
                    mParent!.info_box_num.Text          = mStatistic.box_num.ToString();
                    mParent.info_box_items.Text         = mStatistic.box_items_count.ToString();
                    string itemsInBox                   = (lastOrderInfo.order.ItemsInBox  != 0) ? ((lastOrderInfo.order.ItemsInBox.ToString())  + " шт") : ("");
                    string weightInBox                  = (lastOrderInfo.order.WeightBox   != 0) ? ($"{lastOrderInfo.order.WeightBox} кг")              : ("");
                    // Both limits give "10 шт или 5 кг", one limit gives just that part
                    // (ItemsInBox 10 and WeightBox 0 give "10 шт"), and no limits give "Нет".
                    mParent.info_box_max.Text           = ((itemsInBox != "") && (weightInBox != "")) ? (itemsInBox + " или " + weightInBox) : ((itemsInBox == "") && (weightInBox == "") ? ("Нет") : (itemsInBox + weightInBox));
                    mParent.info_box_weight.Text        = string.Format("{0:0.000} кг", mStatistic.box_items_weight / 1000.0);
                }
                else
                {
                    mParent!.info_box_num.Text          = "Отключено";
                }
            };
            try
            {
                Dispatcher.UIThread.Invoke(updateAction);
            }
            catch (Exception ex)
            {
                Logging.LogCatch(mParam, ex, "UpdateVisual");
            }
        }
        /// <summary>
        /// Mirrors UpdateVisualBox for the current pallet and its box count and weight.
        /// </summary>
        private void UpdateVisualPallett()
        {
            Action updateAction = () =>
            {
                if (mParam.mCommonParameters.isPallettEnable == true)
                {
                    if ((lastOrderInfo == null) || (lastOrderInfo.production == null) || (lastOrderInfo.order == null))
                    {
                        return;
                    }

                    mParent!.info_pallett_num.Text          = mStatistic.pallett_num.ToString();
                    mParent.info_pallett_items.Text         = mStatistic.pallett_boxes_count.ToString();
                    // A missing box limit becomes "---" rather than an empty string. So
                    // BoxInPallett 0 with WeightPallett 500 shows "--- или 500 кг", and both at 0
                    // show "---".
                    string itemsInPalett                    = (lastOrderInfo.order.BoxInPallett   != 0) ? (lastOrderInfo.order.BoxInPallett.ToString()+ " шт")  : ("---");
                    string weightInPallett                  = (lastOrderInfo.order.WeightPallett  != 0) ? ($"{lastOrderInfo.order.WeightPallett} кг")               : ("");
                    mParent.info_pallett_max.Text           = ((itemsInPalett != "") && (weightInPallett != "")) ? (itemsInPalett + " или "+ weightInPallett) : ((itemsInPalett == "") && (weightInPallett == "") ? ("Нет"): (itemsInPalett+ weightInPallett));
                    mParent.info_pallett_weight.Text        = string.Format("{0:0.000} кг",  mStatistic.pallett_boxes_weight / 1000.0);
                }
                else
                {
                    mParent!.info_pallett_num.Text          = "Отключено";
                }
            };
            try
            {
                Dispatcher.UIThread.Invoke(updateAction);
            }
            catch (Exception ex)
            {
                Logging.LogCatch(mParam, ex, "UpdateVisual");
            }
        }
        //Запись на сервер результатов в течение управления===================================================================
        private void WriteTimer_Tick(object? sender, EventArgs e)
        {
            // Without an SQL helper there is nowhere to write.
            if (mSql == null)
            {
                return;
            }
            // The timer is stopped while the batches are taken and restarted at the end, so a slow
            // tick cannot overlap the next Elapsed.
            WriteTimer.Stop();
            //Результаты контроля
            if (listResultsToStore.Count > 0)
            {
                List<Results> LstResult = new List<Results>(50);
                lock (listResultsToStore)
                {
                    // Each buffer sends at most 20 records per tick. With 45 queued, the first
                    // tick takes 20 and leaves 25, the next takes 20, and the third takes the last
                    // 5.
                    if (listResultsToStore.Count == 1)
                    {
                        LstResult.Add(listResultsToStore[0]);
                        listResultsToStore.Clear();
                    }
                    else if(listResultsToStore.Count < 20)
                    {
                        LstResult.AddRange(listResultsToStore);
                        listResultsToStore.Clear();
                    }
                    else
                    {
                        LstResult.AddRange(listResultsToStore.GetRange(0, 20));
                        listResultsToStore.RemoveRange(0, 20);
                    }
                }
                // A false return means the write was not accepted. The batch goes back to the head
                // of the buffer with isClearThread false, so AcceptResultAsinc is not called for
                // it.
                if (mSql.WriteResultAsinc(mParam, LstResult) == false)
                {
                    onSqlErrorStore(LstResult, WriteAsyncTarget.Result, false);
                }
            }
            //Результаты брака
            if (listRejectsToStore.Count > 0)
            {
                List<Rejecting> LstReject = new List<Rejecting>(50);
                lock (listRejectsToStore)
                {
                    if (listRejectsToStore.Count == 1)
                    {
                        LstReject.Add(listRejectsToStore[0]);
                        listRejectsToStore.Clear();
                    }
                    else if (listRejectsToStore.Count < 20)
                    {
                        LstReject.AddRange(listRejectsToStore);
                        listRejectsToStore.Clear();
                    }
                    else
                    {
                        LstReject.AddRange(listRejectsToStore.GetRange(0, 20));
                        listRejectsToStore.RemoveRange(0, 20);
                    }
                }
                if (mSql.WriteRejectAsinc(mParam, LstReject) == false)
                {
                    onSqlErrorStore(LstReject, WriteAsyncTarget.Reject, false);
                }
            }
            //Результаты для ящиков
            if (listBoxToStore.Count > 0)
            {
                List<ResultBox> LstBoxes = new List<ResultBox>(50);
                lock (listBoxToStore)
                {
                    if (listBoxToStore.Count == 1)
                    {
                        LstBoxes.Add(listBoxToStore[0]);
                        listBoxToStore.Clear();
                    }
                    else if (listBoxToStore.Count < 20)
                    {
                        LstBoxes.AddRange(listBoxToStore);
                        listBoxToStore.Clear();
                    }
                    else
                    {
                        LstBoxes.AddRange(listBoxToStore.GetRange(0, 20));
                        listBoxToStore.RemoveRange(0, 20);
                    }
                }
                if (mSql.WriteResBoxesAsinc(mParam, LstBoxes) == false)
                {
                    onSqlErrorStore(LstBoxes, WriteAsyncTarget.Boxes, false);
                }
            }
            //Коды штрихкодов ящиков
            if (listBoxBarCodesToStore.Count > 0)
            {
                List<BoxBarCodes> LstBoxesCodes = new List<BoxBarCodes>(50);
                lock (listBoxBarCodesToStore)
                {
                    if (listBoxBarCodesToStore.Count == 1)
                    {
                        LstBoxesCodes.Add(listBoxBarCodesToStore[0]);
                        listBoxBarCodesToStore.Clear();
                    }
                    else if (listBoxBarCodesToStore.Count < 20)
                    {
                        LstBoxesCodes.AddRange(listBoxBarCodesToStore);
                        listBoxBarCodesToStore.Clear();
                    }
                    else
                    {
                        LstBoxesCodes.AddRange(listBoxBarCodesToStore.GetRange(0, 20));
                        listBoxBarCodesToStore.RemoveRange(0, 20);
                    }
                }
                if (mSql.WriteBoxCodesAsinc(mParam, LstBoxesCodes) == false)
                {
                    onSqlErrorStore(LstBoxesCodes, WriteAsyncTarget.BoxCodes, false);
                }
            }
            //Результаты для паллет
            if (listPallettToStore.Count > 0)
            {
                List<ResultPallett> LstPallett = new List<ResultPallett>(50);
                lock (listPallettToStore)
                {
                    if (listPallettToStore.Count == 1)
                    {
                        LstPallett.Add(listPallettToStore[0]);
                        listPallettToStore.Clear();
                    }
                    else if (listPallettToStore.Count < 20)
                    {
                        LstPallett.AddRange(listPallettToStore);
                        listPallettToStore.Clear();
                    }
                    else
                    {
                        LstPallett.AddRange(listPallettToStore.GetRange(0, 20));
                        listPallettToStore.RemoveRange(0, 20);
                    }
                }
                if (mSql.WriteResPallettAsinc(mParam, LstPallett) == false)
                {
                    onSqlErrorStore(LstPallett, WriteAsyncTarget.Pallettes, false);
                }
            }
            //Изменение данных ордера
            if (valueOrderToStore.isUpdate == true)
            {
                // A copy is sent so that later results can keep changing the snapshot. The flag is
                // then cleared until the next result sets it again.
                mSql.WriteUpdateOrderAsinc(mParam, valueOrderToStore.Copy());
                valueOrderToStore.isUpdate = false;
            }
            // The timer restarts only after all five buffers and the order update have been
            // handled.
            WriteTimer.Start();
        }
        //Ошибки записи (потерянный коннект) обратно на временное хранилище================================================== 
        private void onSqlErrorStore(object lData, WriteAsyncTarget target, bool isClearThread)
        {
            // Called by the SQL helper's error event with isClearThread true, and by
            // WriteTimer_Tick with false. lData must be the list type that matches target.
            List<Results>? lResult              = null;
            List<Rejecting>? lReject            = null;
            List<ResultBox>? lBox               = null;
            List<ResultPallett>? lPallet        = null;
            List<BoxBarCodes>?  lBoxCodes       = null;
            try
            {
                // A list of the wrong type for its target makes the cast throw. The exception is
                // logged and nothing is requeued. A target not listed here requeues nothing.
                switch (target)
                {
                    case WriteAsyncTarget.Result:
                        if (lData != null)
                        {
                            lResult             = (List<Results>)lData;
                        }
                        break;
                    case WriteAsyncTarget.Reject:
                        if (lData != null)
                        {
                            lReject             = (List<Rejecting>)lData;
                        }
                        break;
                    case WriteAsyncTarget.Boxes:
                        if (lData != null)
                        {
                            lBox                = (List<ResultBox>)lData;
                        }
                        break;
                    case WriteAsyncTarget.Pallettes:
                        if (lData != null)
                        {
                            lPallet             = (List<ResultPallett>)lData;
                        }
                        break;
                    case WriteAsyncTarget.BoxCodes:
                        if (lData != null)
                        {
                            lBoxCodes           = (List<BoxBarCodes>)lData;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.LogCatch(mParam, ex, "onSqlErrorStore 2");
            }
            // Without the SQL helper the failed data is dropped.
            if (mSql == null)
            {
                return;
            }
            if ((lResult != null) && (lResult.Count > 0))
            {
                lock(listResultsToStore)
                {
                    if (lResult.Count == 1)
                    {
                        // Inserting at index 0 puts the failed batch ahead of anything queued
                        // since, keeping its original order, so it is the first thing sent on the
                        // next tick.
                        listResultsToStore.Insert(0, lResult[0]);
                    }
                    else
                    {
                        listResultsToStore.InsertRange(0, lResult);
                    }
                }
            }
            if ((lReject != null) && (lReject.Count > 0))
            {
                lock (listRejectsToStore)
                {
                    if (lReject.Count == 1)
                    {
                        listRejectsToStore.Insert(0, lReject[0]);
                    }
                    else
                    {
                        listRejectsToStore.InsertRange(0, lReject);
                    }
                }
            }
            if ((lBox != null) && (lBox.Count > 0))
            {
                lock (listBoxToStore)
                {
                    if (lBox.Count == 1)
                    {
                        listBoxToStore.Insert(0, lBox[0]);
                    }
                    else
                    {
                        listBoxToStore.InsertRange(0, lBox);
                    }
                }
            }
            if ((lPallet != null) && (lPallet.Count > 0))
            {
                lock (listPallettToStore)
                {
                    if (lPallet.Count == 1)
                    {
                        listPallettToStore.Insert(0, lPallet[0]);
                    }
                    else
                    {
                        listPallettToStore.InsertRange(0, lPallet);
                    }
                }
            }
            if ((lBoxCodes != null) && (lBoxCodes.Count > 0))
            {
                lock (listBoxBarCodesToStore)
                {
                    if (lBoxCodes.Count == 1)
                    {
                        listBoxBarCodesToStore.Insert(0, lBoxCodes[0]);
                    }
                    else
                    {
                        listBoxBarCodesToStore.InsertRange(0, lBoxCodes);
                    }
                }
            }
            // Only the helper's own error path asks it to accept the target again, after the batch
            // is back in the buffer.
            if (isClearThread == true)
            {
                mSql.AcceptResultAsinc(target);
            }
        }
        //Успешная передача со временного накопителя на сервер================================================================
        private void onSqlStoreOk(WriteAsyncTarget target)
        {
            // Tells the helper that the write for this target has finished, and does nothing when
            // there is no helper.
            if (mSql != null)
            {
                mSql.AcceptResultAsinc(target);
            }
        }

        //Добавление параметров в статистику===================================================================================
        public bool                                     AddStatMeasured(bool isPrinted, bool isRejected, int AdddWeight)
        {
            // Every measurement counts toward the total. The printed and rejected counters and the
            // weight change only when flagged or positive. It always returns true.
            mStatistic.items_full_count     ++;
            if (isPrinted == true)
            {
                mStatistic.items_full_printed   ++;
            }
            if (isRejected == true)
            {
                mStatistic.items_full_reject    ++;
            }
            if (AdddWeight > 0)
            {
                mStatistic.items_full_weight    += AdddWeight;
            }
            UpdateVisualStatistic();
            return true;
        }
        //Добавление обработанного в буфер для отправки на сервер==============================================================
        public bool                                     AddToSendBufer(Results? result, Rejecting? reject)
        {
            // Without a loaded order nothing is counted or queued and false is returned, so the
            // caller can tell the record was not taken.
            if ((lastOrderInfo == null) || (lastOrderInfo.production == null) || (lastOrderInfo.order == null))
            {
                return false;
            }
            if (result != null)
            {
                ///--------Нарезка ящиков/паллет------------------------------------------------------------------------------
                mStatistic.items_full_readed    ++;
                // The result's weight is added to the order total before any box or pallet
                // accounting.
                mStatistic.items_full_weight    += result.Weigth;

                //Если контроль ящиков включен
                if (mParam.mCommonParameters.isBoxEnable == true)
                {
                    mStatistic.box_items_count  ++;
                    mStatistic.box_items_weight += result.Weigth;
                    // The item is stamped with the box number, and the pallet number below, before
                    // any split. So the item that fills a box is part of that box, and the numbers
                    // go up only afterwards.
                    result.BoxNum               = mStatistic.box_num;
                    //Если есть контроль паллет то указываем привязку к штучному результату к паллете
                    if (mParam.mCommonParameters.isPallettEnable == true)
                    {
                        result.PallettNum       = mStatistic.pallett_num;
                    }
                    //Обновление визуализации
                    UpdateVisualBox();
                    // A limit of 0 is ignored. With ItemsInBox 10 the tenth item closes the box.
                    // With WeightBox 5000 and no item limit, the box closes on the item that
                    // brings its weight to 5000 or more, whichever limit comes first.
                    if (((lastOrderInfo.order.ItemsInBox != 0) && (mStatistic.box_items_count >= lastOrderInfo.order.ItemsInBox))      ||
                        ((lastOrderInfo.order.WeightBox  != 0) && (mStatistic.box_items_weight >= lastOrderInfo.order.WeightBox))         )
                    {
                        //Анализ нарезки
                        if (onSplitBox != null)
                        {
                            // Raised before the box record is built, while the counters still
                            // describe the full box.
                            onSplitBox.Invoke(result.MeasureId);
                        }
                        // The record uses the current box_ID, which is reset to 0 once the box is
                        // closed. The last flag asks for printing only when the summary printer is
                        // in use.
                        ResultBox box       = new ResultBox(mParam.LineID, lastOrderInfo.order.ID, lastOrderInfo.production.ID, mStatistic.box_ID, mStatistic.box_num, mStatistic.box_items_count, 
                            mStatistic.box_items_weight, mStatistic.pallett_num, lastOrderInfo.WorkDate, true, (mParam.mPrinterResume.isUse > 0));
                        lock (listBoxToStore)
                        {
                            listBoxToStore.Add(box);
                        }
                        if (onPrintBox != null)
                        {
                            onPrintBox.Invoke(box);
                        }
                        //Контроль ящиков
                        if (mParam.mCommonParameters.isPallettEnable == true)
                        {
                            // The closed box's weight is added to the pallet before the box
                            // counters are zeroed below. Moving the box reset above this would add
                            // 0.
                            mStatistic.pallett_boxes_count  ++;
                            mStatistic.pallett_boxes_weight += mStatistic.box_items_weight;
                            //Обновление визуализации
                            UpdateVisualPallett();
                            //Нарезка ящиков в паллету
                            if (((lastOrderInfo.order.BoxInPallett != 0)    && (mStatistic.pallett_boxes_count >= lastOrderInfo.order.BoxInPallett))       ||
                                ((lastOrderInfo.order.WeightPallett!= 0)    && (mStatistic.pallett_boxes_weight >= lastOrderInfo.order.WeightPallett))      )
                            {
                                ResultPallett pallett   = new ResultPallett(mParam.LineID, lastOrderInfo.order.ID, lastOrderInfo.production.ID, mStatistic.pallett_ID, 
                                    mStatistic.pallett_num, mStatistic.pallett_boxes_count, mStatistic.pallett_boxes_weight, lastOrderInfo.WorkDate, true, (mParam.mPrinterPallett.isUse > 0));
                                lock (listPallettToStore)
                                {
                                    listPallettToStore.Add(pallett);
                                }
                                //Печать
                                if (onPrintPallett != null)
                                {
                                    onPrintPallett.Invoke(pallett);
                                }
                                //Обнуление статистики мешков и инкремент паллет
                                mStatistic.pallett_boxes_weight = 0;
                                mStatistic.pallett_boxes_count  = 0;
                                mStatistic.pallett_num          ++;
                                mStatistic.pallett_count        ++;
                                //По умолчанию нулевое
                                mStatistic.pallett_ID           = 0;
                            }
                        }
                        //Обнуление статистики мешков и инкремент ящиков
                        mStatistic.box_items_weight             = 0;
                        mStatistic.box_items_count              = 0;
                        mStatistic.box_num                      ++;
                        mStatistic.box_count                    ++;
                        //По умолчанию нулевое
                        mStatistic.box_ID                       = 0;
                    }
                }
                ///--------Введение в общий временный стек обработанных данных------------------------------------------------
                lock (listResultsToStore)
                {
                    // The result is queued after the box and pallet numbers have been stamped on
                    // it, so the stored record carries them.
                    listResultsToStore.Add(result);
                }
                /// ---------Заполнение временного буфера для записи в ордер---------------------------------------------------
                lock (valueOrderToStore)
                {
                    valueOrderToStore.Id            = lastOrderInfo.order.ID;
                    valueOrderToStore.ItemsTotal    = mStatistic.items_full_readed;
                    valueOrderToStore.WeightTotal   = mStatistic.items_full_weight;
                    // BoxTotal and PallettTotal take the number of the currently open box and
                    // pallet, not the count of closed ones.
                    valueOrderToStore.BoxTotal      = mStatistic.box_num;
                    valueOrderToStore.PallettTotal  = mStatistic.pallett_num;
                    valueOrderToStore.isUpdate      = true;
                }
                /// ---------Команда перевода ордера в статус закрытого--------------------------------------------------------
                if (((lastOrderInfo.order.BoxTotal      > 0) && (mStatistic.box_count >= lastOrderInfo.order.BoxTotal))     ||
                    ((lastOrderInfo.order.WeightTotal   > 0) && (mStatistic.items_full_weight >= lastOrderInfo.order.WeightTotal)))
                {
                    if (onOrderClose != null)
                    {
                        onOrderClose.Invoke(lastOrderInfo.order.ID);
                    }
                }    
            }
            ///--------Добавление данных для брака------------------------------------------------------------------------------
            if (reject != null)
            {
                // A reject is counted and queued even when result is null. The statistics panel is
                // redrawn in both cases.
                mStatistic.items_full_reject++;
                lock (listRejectsToStore)
                {
                    listRejectsToStore.Add(reject);
                }
            }
            UpdateVisualStatistic();
            return true;
        }
        //Ручное добавление данных по промежуточному результату на паллеты и ящики============================================
        public bool                                     ManualChangeData(int items, int weight, int box, int pallett)
        {
            // Only the item count and weight totals change. A negative value subtracts from them.
            mStatistic.items_full_count     += items;
            mStatistic.items_full_weight    += weight;
            UpdateVisualStatistic();
            return true;
        }
        //Обновление информации о линии для экрана начального===============================================================
        public bool                                     UpdateLineInfo(ref LineInfo_Class lineInfo)
        {
            // Reports order ID 0 when no order is loaded. The box and pallet figures are the
            // numbers of the open box and pallet, not counts of closed ones.
            lineInfo.CurrentOrderId         = (lastOrderInfo?.order == null) ? (0) : (lastOrderInfo.order.ID);
            lineInfo.CurrentItemsCnt        = mStatistic.items_full_readed;
            lineInfo.CurrentWeight          = mStatistic.items_full_weight;
            lineInfo.CurrentBoxCnt          = mStatistic.box_num;
            lineInfo.CurrentPallettCnt      = mStatistic.pallett_num;
            return true;
        }
        //Обновление данных по ящику и паллете для линии========================================================================
        public bool                                     UpdateBoxPallett(out BoxInfo_Class boxInfo, out PallettInfo_Class pallettInfo)
        {
            // Fresh objects are returned each call, filled with the open box's and pallet's
            // current contents.
            boxInfo                         = new BoxInfo_Class();
            pallettInfo                     = new PallettInfo_Class();
            boxInfo.BoxNum                  = mStatistic.box_num;
            boxInfo.Quantity                = mStatistic.box_items_count;
            boxInfo.WeightBox               = mStatistic.box_items_weight;
            pallettInfo.PallettNum          = mStatistic.pallett_num;
            pallettInfo.BoxQuantity         = mStatistic.pallett_boxes_count;
            pallettInfo.PallettWeight       = mStatistic.pallett_boxes_weight;
            return true;
        }
        //Добавление параметров кодов для ящика=================================================================================
        public bool                                     AddBoxCodes(BoxBarCodes boxCodes)
        {
            // Codes are added under the same lock taken by the timer and by onSqlErrorStore.
            lock (listBoxBarCodesToStore)
            {
                // The timer sends these codes in batches of up to 20, just like the other buffers.
                listBoxBarCodesToStore.Add(boxCodes);
            }
            return true;
        }
        //Ручная команда закрыть ящик===========================================================================================
        public bool                                     ManualCloseBox()
        {
            // With boxes disabled the command is ignored and false is returned.
            if (mParam.mCommonParameters.isBoxEnable == true)
            {
                UpdateVisualBox();
                // An empty box is not closed and gives false. Otherwise the order and production
                // loaded by SetupProduct must be present, because they are dereferenced below.
                if (mStatistic.box_items_count != 0)
                {
                    //Анализ нарезки
                    if (onSplitBox != null)
                    {
                        // 0 is passed instead of a measure ID because no measurement triggered
                        // this split.
                        onSplitBox.Invoke(0);
                    }
                    // Built exactly like the automatic split, including the print flag, so a box
                    // closed by hand prints and stores the same way.
                    ResultBox box = new ResultBox(mParam.LineID, lastOrderInfo!.order.ID, lastOrderInfo.production.ID, mStatistic.box_ID, mStatistic.box_num, mStatistic.box_items_count,
                                                  mStatistic.box_items_weight, mStatistic.pallett_num, lastOrderInfo.WorkDate, true, (mParam.mPrinterResume.isUse > 0));
                    lock (listBoxToStore)
                    {
                        listBoxToStore.Add(box);
                    }
                    if (onPrintBox != null)
                    {
                        onPrintBox.Invoke(box);
                    }
                    //Контроль ящиков
                    if (mParam.mCommonParameters.isPallettEnable == true)
                    {
                        mStatistic.pallett_boxes_count++;
                        // The closed box always joins the current pallet, even when the pallet's
                        // limit is not reached.
                        mStatistic.pallett_boxes_weight += mStatistic.box_items_weight;

                        //Обновление визуализации
                        UpdateVisualPallett();
                        //Нарезка ящиков в паллету
                        bool isSplit = false;
                        if (((lastOrderInfo.order.BoxInPallett != 0)    && (mStatistic.pallett_boxes_count >= lastOrderInfo.order.BoxInPallett)) ||
                            ((lastOrderInfo.order.WeightPallett != 0)   && (mStatistic.pallett_boxes_weight >= lastOrderInfo.order.WeightPallett))    )
                        {
                            isSplit = true;
                        }
                        // The pallet is queued and printed only when its limit is reached, as in the
                        // automatic split. When it is not split, its counters stay as they are.
                        ResultPallett pallett = new ResultPallett(mParam.LineID, lastOrderInfo.order.ID, lastOrderInfo.production.ID, mStatistic.pallett_ID, mStatistic.pallett_num,
                                                                  mStatistic.pallett_boxes_count, mStatistic.pallett_boxes_weight, lastOrderInfo.WorkDate, isSplit, (isSplit &&(mParam.mPrinterPallett.isUse > 0)));
                        // A pallet that did not reach its limit stays open with the counts just
                        // raised. The record built above is then discarded.
                        if (isSplit == true)
                        {
                            lock (listPallettToStore)
                            {
                                listPallettToStore.Add(pallett);
                            }
                            //Печать
                            if (onPrintPallett != null)
                            {
                                onPrintPallett.Invoke(pallett);
                            }
                            //Обнуление статистики мешков и инкремент паллет
                            mStatistic.pallett_boxes_weight = 0;
                            mStatistic.pallett_boxes_count  = 0;
                            mStatistic.pallett_num++;
                            mStatistic.pallett_count++;
                            //По умолчанию нулевое
                            mStatistic.pallett_ID = 0;
                        }
                    }
                    //Обнуление статистики мешков и инкремент ящиков
                    mStatistic.box_items_weight = 0;
                    mStatistic.box_items_count  = 0;
                    mStatistic.box_num          ++;
                    mStatistic.box_count        ++;
                    //По умолчанию нулевое
                    mStatistic.box_ID           = 0;
                    UpdateVisualBox();
                    UpdateVisualStatistic();
                    return true;
                }
                return false;
            }
            return false;
        }
        //Ручная команда закрыть паллету========================================================================================
        public bool                                     ManualClosePallett()
        {
            // Only works when pallets are enabled.
            if (mParam.mCommonParameters.isPallettEnable == true)
            {
                // An empty pallet (no closed box in it) produces no record.
                if ((lastOrderInfo == null) || (lastOrderInfo.order == null) || (lastOrderInfo.production == null) || (mStatistic.pallett_boxes_count == 0))
                {
                    return false;
                }
                // Closes the pallet whatever its count or weight limit, with the same print flag
                // as the automatic split. The open box is left untouched.
                ResultPallett pallett = new ResultPallett(mParam.LineID, lastOrderInfo.order.ID, lastOrderInfo.production.ID, mStatistic.pallett_ID, mStatistic.pallett_num,
                                                          mStatistic.pallett_boxes_count, mStatistic.pallett_boxes_weight, lastOrderInfo.WorkDate, true, (mParam.mPrinterPallett.isUse > 0));
                lock (listPallettToStore)
                {
                    listPallettToStore.Add(pallett);
                }
                //Печать
                if (onPrintPallett != null)
                {
                    onPrintPallett.Invoke(pallett);
                }
                //Обнуление статистики мешков и инкремент паллет
                mStatistic.pallett_boxes_weight = 0;
                mStatistic.pallett_boxes_count  = 0;
                mStatistic.pallett_num          ++;
                mStatistic.pallett_count        ++;
                mStatistic.pallett_ID           = 0;
                UpdateVisualPallett();
                UpdateVisualStatistic();
                return true;
            }
            return false;
        }
        //Закрытие операции передачи на сервер===================================================================================
        public bool                                     Close()
        {
            // With no SQL helper no timer or events were set up, so there is nothing to release.
            if (mSql == null)
            {
                return true;
            }
            // The timer is stopped and detached first so that no further tick takes batches while
            // the buffers are being stored.
            WriteTimer.Stop();
            WriteTimer.Elapsed -= WriteTimer_Tick;
            //Сохранение результатов в файл
            if (listResultsToStore  != null)
            {
                if (listResultsToStore.Count > 0)
                {
                    // Records that were never sent are handed to their type's Store method, and
                    // the buffer is then cleared.
                    Results.Store(mParam, listResultsToStore);
                    listResultsToStore.Clear();
                }
            }
            //Сохранение браков в файл
            if (listRejectsToStore != null)
            {
                if (listRejectsToStore.Count > 0)
                {
                    Rejecting.Store(mParam, listRejectsToStore);
                    listRejectsToStore.Clear();
                }
            }
            //Сохранение результатов по ящику в файл
            if (listBoxToStore != null)
            {
                if (listBoxToStore.Count > 0)
                {
                    ResultBox.Store(mParam, listBoxToStore);
                    listBoxToStore.Clear();
                }
            }
            //Сохранение результатов по паллете в файл
            if (listPallettToStore != null)
            {
                if (listPallettToStore.Count > 0)
                {
                    ResultPallett.Store(mParam, listPallettToStore);
                    listPallettToStore.Clear();
                }
            }
            //Сохранение результатов по кодам ящика в файл
            if (listBoxBarCodesToStore != null)
            {
                if (listBoxBarCodesToStore.Count > 0)
                {
                    BoxBarCodes.Store(mParam, listBoxBarCodesToStore);
                    listBoxBarCodesToStore.Clear();
                }
            }
            //Закрытие соединения с сервером
            mSql.onSqlStoreResultError -= onSqlErrorStore;
            mSql.onSqlStoreResultOk -= onSqlStoreOk;
            mSql.onSqlListCripto -= onSqlCriptoResult;
            return true;
        }

        //Запрос кодов с сервера=================================================================================================
        public bool                                     StartReadCriptoAsinc(bool isCripto, bool isUuid)
        {
            // Needs both the helper and a loaded order. With neither flag set, or without them,
            // false is returned.
            if (mSql != null && lastOrderInfo != null)
            {
                if (isCripto)
                {
                    // Crypto codes take priority over UUIDs when both are requested. The count 40
                    // is passed to the helper as is. The codes arrive later through
                    // onSqlCriptoResult.
                    return mSql.GetCriptoCodesAsinc(lastOrderInfo, 40);
                }
                if (isUuid)
                {
                    return mSql.GetUuidCodesAsinc(lastOrderInfo, 40);
                }
            }
            return false;
        }
        /// <summary>
        /// Appends each non-empty batch of codes to the loaded order's stack and logs the batch
        /// size. Batches that are null or empty, or that arrive while no order is loaded, are
        /// dropped.
        /// </summary>
        private void onSqlCriptoResult(List<GS1_Content>? criptoResult)
        {
            if (criptoResult != null && criptoResult.Count > 0 && lastOrderInfo != null)
            {
                lastOrderInfo.mCriptoStack.Add(criptoResult);
                Logging.LogFile(mParam, "cr.txt", $"Add Cripto {criptoResult.Count}", "onSqlCriptoResult");
            }
        }
    }
}

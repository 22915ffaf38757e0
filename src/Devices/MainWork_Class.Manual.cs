/*
 * Runs hand-scanner operations on the current order. OpenManualWindow refuses when no scanner is
 * configured, and CreateManualWindow wires the scan window so that each code, with a second code
 * for replacement, goes to ManualOperation, whose message is shown in that window. ManualOperation
 * resolves the code to a box, a pallet or a single item through mSql and FindItems, then deletes,
 * decomposes, replaces, reports or reprints; the paths that change data refresh the statistics and
 * product view afterwards when the line is not working.
 */
using Common;
using wline.Views;

namespace Devices
{
    /// <summary>
    /// Дополнительные функции с ручным сканером: удаление и расформирование короба, замена и
    /// удаление вложения, удаление паллеты, информация о вложении, повтор этикеток.
    /// </summary>
    public partial class MainWork_Class
    {
        /// <summary>
        /// Окно сканирования для выбранной операции; каждый прочитанный код выполняет её.
        /// </summary>
        public async void OpenManualWindow(ManualChoiseSelected mode)
        {
            // Both the isUse flag and a non-empty port are needed; otherwise a message is shown
            // and no window opens.
            if (!mParam.mScanner.isUse || mParam.mScanner.ScannerPort == "")
            {
                Common_Class.MessageBoxShow(mParent, "Ручной сканер не подключен", "Операции сканера");
                return;
            }
            await CreateManualWindow(mode).ShowDialog(mParent);
        }

        /// <summary>
        /// Окно сканирования, каждый код которого выполняет операцию и показывает ответ.
        /// </summary>
        public K_ScanerOperations CreateManualWindow(ManualChoiseSelected mode)
        {
            // The window receives isWork as it stands when the window is created.
            K_ScanerOperations win = new K_ScanerOperations(mParam, mode, isWork);
            // The handler gets the first code, the second code and the mode, and shows the answer
            // with the scan window as its owner.
            win.onScanerOperationsData += (code, code2, m) => Ui(() =>
            {
                string answer = ManualOperation(code, code2, m);
                Common_Class.MessageBoxShow(win, answer, "Операции сканера", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Information);
            });
            win.onScanerOperationsError += e => Logging.LogCatch(mParam, e, "OpenManualWindow");
            return win;
        }

        /// <summary>
        /// Записи текущего заказа по отсканированному коду.
        /// </summary>
        private List<Results> FindItems(string code)
        {
            if (mSql == null || mProduct == null) return new List<Results>();
            ManualScannerLookupResult found = ManualScannerResolver.FindItemInCurrentOrder(mParam, mSql, mProduct, code, false);
            // Only an Ok lookup yields a one-element list; every other state gives an empty one.
            return found.State == ManualScannerLookupState.Ok ? new List<Results> { found.Result } : new List<Results>();
        }

        /// <summary>
        /// Выполняет операцию по коду и возвращает сообщение для оператора.
        /// </summary>
        public string ManualOperation(string code, string code2, ManualChoiseSelected mode)
        {
            if (mSql == null || mProduct?.order == null || mProduct.production == null)
                return "Не выбран заказ";
            if (string.IsNullOrWhiteSpace(code))
                return "Код не прочитан";
            int orderId = mProduct.order.ID;
            string answer;
            switch (mode)
            {
                case ManualChoiseSelected.ManualDeleteBox:
                case ManualChoiseSelected.ManualDecompBox:
                case ManualChoiseSelected.ManualBoxReply:
                    {
                        // The code is tried as a box code first, then as an item code whose boxes
                        // are collected, skipping items not in a box (BoxID 0) and repeated ids.
                        List<int> boxes = mSql.GetBoxesFromScannerData(code, orderId) ?? new List<int>();
                        if (boxes.Count == 0)
                            boxes = FindItems(code).Select(r => r.BoxID).Where(b => b > 0).Distinct().ToList();
                        // Exactly one box must result; e.g. matches in two different boxes give
                        // two ids and the operation stops with the several-boxes message.
                        if (boxes.Count != 1)
                            return boxes.Count == 0 ? "Код не найден в текущем заказе" : "Код найден в нескольких коробах";
                        if (mode == ManualChoiseSelected.ManualBoxReply)
                        {
                            // The label of the box found, as stored
                            BoxInfo_Class? box = mSql.GetBoxInfo(boxes[0], false);
                            // Reprints with the box's stored weight, number, pallet and quantity
                            // on the resume printer; a missing box (null or ID 0) is reported as a
                            // print error.
                            return box != null && box.ID > 0 && PrintGroup(mProduct.mShildResume, mParam.mPrinterResume,
                                LabelValues(mProduct, mProduct.WorkDate, box.WeightBox, box.BoxNum, box.PallettNum, box.Quantity, ""), mProduct.WorkDate, true)
                                ? "Этикетка короба отправлена на печать" : "Ошибка печати";
                        }
                        // Удаление короба освобождает коды вложений, расформирование оставляет их
                        int res = mSql.DeleteBoxById(boxes[0], mode == ManualChoiseSelected.ManualDeleteBox);
                        // A positive result counts as success; anything else is shown with its
                        // code.
                        answer = res > 0 ? "Короб удален" : $"Ошибка удаления короба ({res})";
                        break;
                    }
                case ManualChoiseSelected.ManualDeletePalett:
                case ManualChoiseSelected.ManualPallettReply:
                    {
                        List<Results> items = FindItems(code);
                        // For pallets the lookup order is reversed: item matches first, box codes
                        // only when no matching item is in a box.
                        List<int> boxes = items.Select(r => r.BoxID).Where(b => b > 0).Distinct().ToList();
                        if (boxes.Count == 0)
                            boxes = mSql.GetBoxesFromScannerData(code, orderId) ?? new List<int>();
                        // The pallet is found through its single box; zero or several boxes end as
                        // pallet not found.
                        PallettInfo_Class? pallett = boxes.Count == 1 ? mSql.GetPallettInfoByBoxId(boxes[0]) : null;
                        if (pallett == null || pallett.ID <= 0)
                            return "Палета не найдена в текущем заказе";
                        // Pallet labels pass 0 as the box number and the pallet's box count as the
                        // quantity.
                        if (mode == ManualChoiseSelected.ManualPallettReply)
                            return PrintGroup(mProduct.mShildPallett, mParam.mPrinterPallett,
                                LabelValues(mProduct, mProduct.WorkDate, pallett.PallettWeight, 0, pallett.PallettNum, pallett.BoxQuantity, ""), mProduct.WorkDate, false)
                                ? "Этикетка палеты отправлена на печать" : "Ошибка печати";
                        int res = mSql.DeletePallettById(pallett.ID, true);
                        answer = res > 0 ? "Палета удалена" : $"Ошибка удаления палеты ({res})";
                        break;
                    }
                case ManualChoiseSelected.ManualDeleteSingleItem:
                case ManualChoiseSelected.ManualReplace:
                case ManualChoiseSelected.ManualItemInformation:
                case ManualChoiseSelected.ManualLocalReply:
                    {
                        List<Results> items = FindItems(code);
                        if (items.Count != 1)
                            return items.Count == 0 ? "Код не найден в текущем заказе" : "Код найден несколько раз";
                        Results item = items[0];
                        // Weight is stored in grams and shown in kilograms, e.g. 1250 appears as
                        // 1.250 with the current culture's decimal separator.
                        if (mode == ManualChoiseSelected.ManualItemInformation)
                            return $"Заказ {mProduct.order.OrderNum}, короб {item.BoxNum}, палета {item.PallettNum}, вес {item.Weigth / 1000.0:0.000} кг";
                        if (mode == ManualChoiseSelected.ManualLocalReply)
                        {
                            var values = LabelValues(mProduct, item.rDate, item.Weigth, item.BoxNum, item.PallettNum, 1, code);
                            // The local label uses the item's own weighing time and quantity 1;
                            // without a label template no job is built and the answer is a print
                            // error.
                            byte[]? job = mProduct.mShild == null ? null : CreateJob(mParam, FillShild(mProduct.mShild, values, item.rDate), mParam.mPrinterLocal);
                            return job != null && SendToPrinter(mParam.mPrinterLocal.IP_Adress, job) ? "Этикетка отправлена на печать" : "Ошибка печати";
                        }
                        if (mode == ManualChoiseSelected.ManualReplace)
                        {
                            List<Results> added = FindItems(code2);
                            // The replacement code must resolve to exactly one item that is not
                            // yet in a box.
                            if (added.Count != 1 || added[0].BoxID > 0)
                                return "Второй код не найден или уже в коробе";
                            // The new item takes over the old item's box and pallet ids and
                            // numbers.
                            added[0].BoxID = item.BoxID; added[0].BoxNum = item.BoxNum;
                            added[0].PallettID = item.PallettID; added[0].PallettNum = item.PallettNum;
                            // The new item is written first; if that write fails, the old item is
                            // not updated.
                            if (!mSql.UpdateDMatrix(added[0], false, false) || !mSql.UpdateDMatrix(item, true, true))
                                return "Ошибка замены вложения";
                            answer = "Вложение заменено";
                            break;
                        }
                        // An item with a marking code is deleted through it; one with only the camera's
                        // code by its own record
                        int r = item.CriptoId > 0 ? mSql.DeleteItemByCryptoId(item.CriptoId, item.Weigth, true) : (mSql.UpdateDMatrix(item, true, false) ? 1 : -1);
                        // r is the crypto-id delete result, or 1 or -1 for the record update, so
                        // only a positive value reports the item as deleted.
                        answer = r > 0 ? "Вложение удалено" : $"Ошибка удаления вложения ({r})";
                        break;
                    }
                default:
                    return "Операция не выбрана";
            }
            // Счётчики главного окна следуют за БД
            if (!isWork)
            {
                // A null statistic keeps the previous one; info, reprint and failed-lookup paths
                // return earlier and skip this refresh.
                mStatistic = mSql.GetOrderStatistic(orderId) ?? mStatistic;
                mItems?.SetupProduct(mProduct, mStatistic);
            }
            return answer;
        }
    }
}

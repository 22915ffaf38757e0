/*
 * Builds and sends label print jobs for single items, boxes and pallets. LabelValues turns an
 * order, a date, a weight in grams and counters into a name-to-text map. FillShild copies a
 * template and fills its fields from that map. CreateJob turns the filled copy into printer bytes
 * for the printer's model, and SendToPrinter delivers them over TCP. PrintItem, OnPrintBox and
 * OnPrintPallett run this chain and keep the last jobs, so PrintReply can resend the same bytes
 * without rebuilding them.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using Printers;
using wline.Views;

namespace Devices
{
    /// <summary>
    /// Этикетки: шаблон (ShildClass) заполняется значениями изделия, короба или паллеты,
    /// переводится в команды принтера его модели (TSC или Godex) и отправляется по TCP.
    /// Поля называют значения в фигурных скобках: {WEIGHT} (кг), {WEIGHT_G} (г), {DATE}, {TIME},
    /// {DATE:формат}, {PRODUCT}, {GTIN}, {ORDER}, {ORDER_NAME}, {BATCH}, {CUSTOMER}, {BOX},
    /// {PALLET}, {COUNT}, {CODE}. Пустое поле даты получает дату работы, пустой штрих-код - код
    /// своего формата (GS1 DataMatrix - код маркировки, EAN-13 - из GTIN, GS1-128 - GTIN и вес).
    /// </summary>
    public partial class MainWork_Class
    {
        /// <summary>Порт принтера, когда в адресе указан только IP.</summary>
        public const int PrinterDefaultPort = 9100;
        /// <summary>
        /// Caps both the connect wait and the send timeout, so each call to an unreachable printer
        /// blocks its caller for at most this long per wait.
        /// </summary>
        private const int PrinterTimeoutMs = 2000;

        /// <summary>
        /// Keeps at most the two newest item jobs, oldest first. PrintItem adds to it and
        /// PrintReply reads it, both while holding a lock on the list itself.
        /// </summary>
        private readonly List<byte[]> lastLocalJobs = new List<byte[]>();
        /// <summary>
        /// Holds the last box and pallet jobs. Each is replaced whenever PrintGroup builds a new
        /// job, and stays null until the first one is built.
        /// </summary>
        private byte[]? lastBoxJob;
        private byte[]? lastPallettJob;

        /// <summary>
        /// The weight is in grams: 1234 gives WEIGHT "1.234" with an invariant dot and WEIGHT_G
        /// "1234". A missing production or order gives empty strings instead of failing.
        /// </summary>
        internal static Dictionary<string, string> LabelValues(ProductionOrderInfo prod, DateTime date, int weight, int box, int pallett, int count, string code)
        {
            return new Dictionary<string, string>
            {
                ["WEIGHT"] = (weight / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                ["WEIGHT_G"] = weight.ToString(),
                ["DATE"] = date.ToString("dd.MM.yyyy"),
                ["TIME"] = date.ToString("HH:mm"),
                ["PRODUCT"] = prod.production?.Name ?? "",
                ["GTIN"] = prod.production?.GTIN ?? "",
                ["ORDER"] = prod.order?.OrderNum.ToString() ?? "",
                ["ORDER_NAME"] = prod.order?.OrderName ?? "",
                ["BATCH"] = prod.order?.Batch ?? "",
                ["CUSTOMER"] = prod.order?.Customer ?? "",
                ["BOX"] = box.ToString(),
                ["PALLET"] = pallett.ToString(),
                ["COUNT"] = count.ToString(),
                ["CODE"] = code,
            };
        }

        /// <summary>
        /// Копия шаблона с полями, заполненными значениями.
        /// </summary>
        public static ShildClass FillShild(ShildClass template, Dictionary<string, string> values, DateTime date)
        {
            // Fills a copy so that the template kept in the order still has its placeholders for
            // the next label.
            ShildClass shild = ShildClass.Copy(template, true);
            foreach (FieldClass fld in shild.Fields)
            {
                // Group 1 is the field name and the optional group 2 is its format. A name not in
                // the map stays as written, so "{FOO}" remains "{FOO}".
                string content = Regex.Replace(fld.Content ?? "", @"\{(\w+)(?::([^}]*))?\}", m =>
                {
                    // Only DATE takes a format: "{DATE:yyyy}" prints just the year, while plain
                    // "{DATE}" uses the fixed dd.MM.yyyy text from the map.
                    if (m.Groups[1].Value == "DATE" && m.Groups[2].Success)
                        return date.ToString(m.Groups[2].Value);
                    return values.TryGetValue(m.Groups[1].Value, out string? v) ? v : m.Value;
                });
                // The defaults apply only when substitution left the field empty, so a field with
                // any text of its own keeps it.
                if (content == "" && fld.fType == FieldTypes.Data)
                    content = values["DATE"];
                if (content == "" && fld.fType == FieldTypes.BarCode)
                {
                    string format = fld.sFormat.ToUpper();
                    // Pads the GTIN to 14 digits: a 13-digit "4601234567890" becomes
                    // "04601234567890", and an empty GTIN becomes fourteen zeros.
                    string gtin = values["GTIN"].PadLeft(14, '0');
                    // The checks run in this order. A barcode whose format matches none of them
                    // stays empty.
                    if (format.Contains("DATAMATRIX"))
                        content = values["CODE"];
                    else if (format.Contains("EAN") && format.Contains("13"))
                        content = gtin.Substring(1, 12);
                    else if (format.Contains("GS1-128"))
                        content = $"(01){gtin}(3103){int.Parse(values["WEIGHT_G"]):000000}";
                }
                fld.Content = content;
            }
            return shild;
        }

        /// <summary>
        /// Команды печати шаблона для модели принтера; null, если модель не известна.
        /// </summary>
        public static byte[]? CreateJob(MainParameters param, ShildClass shild, PrinterInfo_Class printer)
        {
            byte[] data;
            // Both converters build the model's settings block first, encode it as UTF-8 and pass
            // it with the template to the job builder. A failure at either step returns null.
            switch (printer.GetPrinterModel())
            {
                case PrinterModels.TSC:
                    if (!FileConvertTSC.CreatePrinterSettings(shild, printer, false, out string tscSettings)) return null;
                    return FileConvertTSC.CreatePrinterDataToPrint(param, shild, printer, Encoding.UTF8.GetBytes(tscSettings), out data) ? data : null;
                case PrinterModels.GODEX:
                    if (!FileConvertGodex.CreatePrinterSettings(shild, printer, false, out string godexSettings)) return null;
                    return FileConvertGodex.CreatePrinterDataToPrint(param, shild, printer, Encoding.UTF8.GetBytes(godexSettings), out data) ? data : null;
            }
            return null;
        }

        /// <summary>
        /// Отправляет задание принтеру по его IP на PrinterDefaultPort; недоступный принтер
        /// сообщается в журнал и даёт false, не задерживая линию дольше тайм-аута.
        /// </summary>
        public bool SendToPrinter(string address, byte[] job)
        {
            try
            {
                using var client = new TcpClient();
                // Wait returns false when the timeout passes before the connect finishes. The
                // Connected check covers a connect that ended without a connection. The port is
                // always PrinterDefaultPort.
                if (!client.ConnectAsync(address, PrinterDefaultPort).Wait(PrinterTimeoutMs) || !client.Connected)
                {
                    Logging.LogCatch(mParam, $"Принтер {address} не отвечает", "SendToPrinter");
                    return false;
                }
                client.SendTimeout = PrinterTimeoutMs;
                // Blocks for at most SendTimeout. A failed connect shows up from Wait as an
                // AggregateException and is caught below together with write errors.
                client.GetStream().Write(job, 0, job.Length);
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the AggregateException from Wait, so the log shows the
                // underlying socket message.
                Logging.LogCatch(mParam, $"Принтер {address}: {ex.GetBaseException().Message}", "SendToPrinter");
                return false;
            }
        }

        private bool PrintItem(ProductionOrderInfo prod, Results result)
        {
            // A null order does not block printing here, because null == 0 is false. Only an order
            // whose isUsePrinterLocal is 0 turns printing off.
            if (mParam.mPrinterLocal.isUse <= 0 || prod.mShild == null || prod.order?.isUsePrinterLocal == 0) return false;
            // Item labels have COUNT 1 and take CODE from the result. The box and pallet numbers
            // are whatever the statistic holds at this moment.
            var values = LabelValues(prod, prod.WorkDate, result.Weigth, mStatistic.box_num, mStatistic.pallett_num, 1, result.CameraData);
            byte[]? job = CreateJob(mParam, FillShild(prod.mShild, values, prod.WorkDate), mParam.mPrinterLocal);
            if (job == null) return false;
            lock (lastLocalJobs)
            {
                lastLocalJobs.Add(job);
                // Once a third job is added the oldest is dropped. The job is stored before it is
                // sent, so a failed send can still be reprinted.
                if (lastLocalJobs.Count > 2) lastLocalJobs.RemoveAt(0);
            }
            return SendToPrinter(mParam.mPrinterLocal.IP_Adress, job);
        }

        /// <summary>
        /// Групповая этикетка; пока она печатается, на главном окне L_PrintMessage.
        /// </summary>
        private bool PrintGroup(ShildClass? template, PrinterInfo_Class printer, Dictionary<string, string> values, DateTime date, bool isBox)
        {
            if (printer.isUse <= 0 || template == null) return false;
            byte[]? job = CreateJob(mParam, FillShild(template, values, date), printer);
            if (job == null) return false;
            // The job is stored before sending, so a reprint works even when this send fails.
            if (isBox) lastBoxJob = job; else lastPallettJob = job;
            L_PrintMessage? message = null;
            // The message appears only while the main window is visible. Otherwise message stays
            // null and the later close does nothing.
            Ui(() =>
            {
                if (!mParent.IsVisible) return;
                message = new L_PrintMessage();
                message.Show(mParent);
            });
            bool ok = SendToPrinter(printer.IP_Adress, job);
            // Off the UI thread both actions are posted in order, so the close runs after the show
            // and finds message already set.
            Ui(() => message?.Close());
            return ok;
        }

        private void OnPrintBox(ResultBox box)
        {
            ProductionOrderInfo? prod = mProduct;
            if (prod == null) return;
            // Box labels have an empty CODE, and COUNT is the number of items in the box.
            var values = LabelValues(prod, box.WorkDate, box.Weigth, box.BoxNum, box.PallettNum, box.itemsCount, "");
            if (prod.mShildResume != null)
            {
                ShildClass filled = FillShild(prod.mShildResume, values, box.WorkDate);
                BoxBarCodes codes = new BoxBarCodes(box.BoxNum);
                // The codes are kept as a scanner reads them: without the AI brackets
                foreach (FieldClass fld in filled.Fields.Where(f => f.fType == FieldTypes.BarCode))
                {
                    string format = fld.sFormat.ToUpper();
                    string data = ShildConverter.BarCodes.ReplaceSkb(fld.Content);
                    // Generic "128" is checked last so that a GS1-128 format lands in GS1_128 and
                    // not in Code_128. A later field of the same kind overwrites an earlier one.
                    if (format.Contains("EAN") && format.Contains("13")) codes.EAN13 = data;
                    else if (format.Contains("ITF")) codes.ITF14 = data;
                    else if (format.Contains("GS1-128")) codes.GS1_128 = data;
                    else if (format.Contains("DATABAR")) codes.GS1DataBar = data;
                    else if (format.Contains("SSCC")) codes.SSCC = data;
                    else if (format.Contains("QR")) codes.QRCode = data;
                    else if (format.Contains("128")) codes.Code_128 = data;
                }
                // The codes are recorded before printing, whether or not the print succeeds.
                mItems?.AddBoxCodes(codes);
            }
            // The flag is false when the printer is off, there is no template, the model is
            // unknown or the send fails.
            box.isPrinted = PrintGroup(prod.mShildResume, mParam.mPrinterResume, values, box.WorkDate, true);
        }

        private void OnPrintPallett(ResultPallett pallett)
        {
            ProductionOrderInfo? prod = mProduct;
            if (prod == null) return;
            // Pallet labels have BOX 0 and COUNT equal to the number of boxes.
            var values = LabelValues(prod, pallett.WorkDate, pallett.Weigth, 0, pallett.PallettNum, pallett.BoxCount, "");
            pallett.isPrinted = PrintGroup(prod.mShildPallett, mParam.mPrinterPallett, values, pallett.WorkDate, false);
        }

        /// <summary>
        /// Повтор последних этикеток: одной или двух штучных, короба, паллеты.
        /// </summary>
        public bool PrintReply(ManualChoiseSelected kind)
        {
            switch (kind)
            {
                case ManualChoiseSelected.PrintLocalReply:
                case ManualChoiseSelected.PrintTwoLocalReply:
                    List<byte[]> jobs;
                    lock (lastLocalJobs)
                        jobs = kind == ManualChoiseSelected.PrintLocalReply ? lastLocalJobs.TakeLast(1).ToList() : lastLocalJobs.ToList();
                    if (jobs.Count == 0) return false;
                    // Uses the backup address IP_Adress_D when isUse_D is above zero. All stops at
                    // the first failed send.
                    return jobs.All(j => SendToPrinter(mParam.mPrinterLocal.isUse_D > 0 ? mParam.mPrinterLocal.IP_Adress_D : mParam.mPrinterLocal.IP_Adress, j));
                case ManualChoiseSelected.PrintResumeReply:
                    // Sends to the currently configured printer address, which may differ from the
                    // one the job was first sent to.
                    return lastBoxJob != null && SendToPrinter(mParam.mPrinterResume.IP_Adress, lastBoxJob);
                case ManualChoiseSelected.PrintPallettReply:
                    return lastPallettJob != null && SendToPrinter(mParam.mPrinterPallett.IP_Adress, lastPallettJob);
            }
            return false;
        }
    }
}

/*
 * Plain field-only records for weighing results, boxes, pallets, box barcodes, order totals and
 * boxes read from the database, plus a JSON store shared by the result, box, pallet and barcode
 * records. Each of those four types forwards Store and Restore to LostDataStore with its own file
 * prefix, so a list written by Results.Store is read back by passing that file's path to
 * Results.Restore. Copy methods use MemberwiseClone, and every field in these records is a number,
 * bool, string or DateTime, so a copy shares nothing mutable with its source.
 */
using System.Text.Json;

namespace Common
{
    public enum FieldTypes { None, Text, Box, Data, Weigth, BarCode, Image, Tare, Price, Cost, Graph }
    public enum ManualChoiseSelected
    {
        None, CloseBox, ClosePallett, ManualDeleteBox, ManualDecompBox, ManualReplace, ManualDeleteSingleItem,
        ManualDeletePalett, ManualItemInformation, ManualLocalReply, ManualBoxReply, ManualPallettReply,
        PrintResumeReply, PrintLocalReply, PrintTwoLocalReply, PrintPallettReply
    }
    public class PrintLabelStatus { }

    /// <summary>
    /// Запись списков во временное хранилище LostData и чтение обратно, как у Rejecting.
    /// </summary>
    internal static class LostDataStore
    {
        /// <summary>
        /// IncludeFields is required because these records expose public fields, not properties;
        /// without it System.Text.Json would write each element as an empty object and restore only
        /// defaults.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static void Store<T>(MainParameters mParam, List<T> list, string prefix)
        {
            // A null or empty list writes no file at all, so this method never produces a file
            // holding an empty array.
            if (list == null || list.Count == 0) return;
            try
            {
                string exportFolder = Path.Combine(mParam.InitDirectory, "LostData");
                if (!Directory.Exists(exportFolder))
                    Directory.CreateDirectory(exportFolder);
                // The file name is the prefix, an underscore and the local time to the millisecond
                // in the pattern yyyy-MM-dd_HH-mm-ss-fff, followed by .json, so successive stores
                // of one type go to separate files.
                string cc = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");
                File.WriteAllText(Path.Combine(exportFolder, $"{prefix}_{cc}.json"), JsonSerializer.Serialize(list, Options));
            }
            catch (Exception e)
            {
                // Any folder, write or serialization error is logged with the element type's name
                // and swallowed; the caller gets no signal that nothing was written.
                Logging.LogCatch(mParam, e.Message, $"List<{typeof(T).Name}> Store");
            }
        }

        public static List<T> Restore<T>(MainParameters mParam, string fileName)
        {
            // A missing file and a file that fails to parse both give null, so callers must read
            // null as nothing to restore rather than as an empty list.
            if (!File.Exists(fileName)) return null;
            try
            {
                // A file whose content is the JSON literal null also comes back as null.
                return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(fileName), Options);
            }
            catch (Exception e)
            {
                Logging.LogCatch(mParam, e.Message, $"List<{typeof(T).Name}> Restore");
            }
            return null;
        }
    }

    /// <summary>
    /// Результат взвешивания изделия (строка DMatrix).
    /// </summary>
    public class Results
    {
        public int ID = 0;
        public int ProdId = 0;
        public int OrderId = 0;
        public int LineId = 0;
        /// <summary>
        /// Weight in grams: the manual operations show it divided by 1000 as kilograms.
        /// </summary>
        public int Weigth = 0;
        public int BoxID = 0;
        public int BoxNum = 0;
        public int PallettID = 0;
        public int PallettNum = 0;
        public int CriptoId = 0;
        public int GlobalIndex = 0;
        public int MeasureId = 0;
        /// <summary>
        /// Printed flag kept as an int here, while ResultBox and ResultPallett keep it as a bool.
        /// </summary>
        public int isPrinted = 0;
        public string DateWork = "";
        public string CameraData = "";
        /// <summary>
        /// Both dates default to the moment the object is constructed; on restore, values present
        /// in the JSON replace them.
        /// </summary>
        public DateTime rDate = DateTime.Now;
        public DateTime createDate = DateTime.Now;

        public Results Copy() => (Results)MemberwiseClone();
        public static void Store(MainParameters mParam, List<Results> results) => LostDataStore.Store(mParam, results, "Result");
        public static List<Results> Restore(MainParameters mParam, string fileName) => LostDataStore.Restore<Results>(mParam, fileName);
    }

    /// <summary>
    /// Закрытый (или текущий) короб.
    /// </summary>
    public class ResultBox
    {
        public int ID = 0;
        public int LineId = 0;
        public int OrderId = 0;
        public int ProdId = 0;
        public int BoxNum = 0;
        public int itemsCount = 0;
        public int Weigth = 0;
        public int PallettNum = 0;
        public DateTime WorkDate = DateTime.Now;
        public bool isClosed = false;
        public bool isPrinted = false;

        public ResultBox() { }
        /// <summary>
        /// Argument order differs from field order: the record id comes fourth, after line, order
        /// and product, so positional calls must follow this signature, not the field list.
        /// </summary>
        public ResultBox(int _lineId, int _orderId, int _prodId, int _id, int _boxNum, int _itemsCount, int _weight,
            int _pallettNum, DateTime _workDate, bool _isClosed, bool _isPrinted)
        {
            LineId = _lineId; OrderId = _orderId; ProdId = _prodId; ID = _id; BoxNum = _boxNum; itemsCount = _itemsCount;
            Weigth = _weight; PallettNum = _pallettNum; WorkDate = _workDate; isClosed = _isClosed; isPrinted = _isPrinted;
        }
        public ResultBox Copy() => (ResultBox)MemberwiseClone();
        public static void Store(MainParameters mParam, List<ResultBox> results) => LostDataStore.Store(mParam, results, "ResBoxes");
        public static List<ResultBox> Restore(MainParameters mParam, string fileName) => LostDataStore.Restore<ResultBox>(mParam, fileName);
    }

    /// <summary>
    /// Закрытая (или текущая) паллета.
    /// </summary>
    public class ResultPallett
    {
        public int ID = 0;
        public int LineId = 0;
        public int OrderId = 0;
        public int ProdId = 0;
        public int PallettNum = 0;
        public int BoxCount = 0;
        public int Weigth = 0;
        public DateTime WorkDate = DateTime.Now;
        public bool isClosed = false;
        public bool isPrinted = false;

        public ResultPallett() { }
        /// <summary>
        /// As in ResultBox, the id comes after line, order and product, and the box count after the
        /// pallet number.
        /// </summary>
        public ResultPallett(int _lineId, int _orderId, int _prodId, int _id, int _pallettNum, int _boxCount, int _weight,
            DateTime _workDate, bool _isClosed, bool _isPrinted)
        {
            LineId = _lineId; OrderId = _orderId; ProdId = _prodId; ID = _id; PallettNum = _pallettNum; BoxCount = _boxCount;
            Weigth = _weight; WorkDate = _workDate; isClosed = _isClosed; isPrinted = _isPrinted;
        }
        public ResultPallett Copy() => (ResultPallett)MemberwiseClone();
        public static void Store(MainParameters mParam, List<ResultPallett> results) => LostDataStore.Store(mParam, results, "ResPalletts");
        public static List<ResultPallett> Restore(MainParameters mParam, string fileName) => LostDataStore.Restore<ResultPallett>(mParam, fileName);
    }

    /// <summary>
    /// Штрих-коды этикетки короба.
    /// </summary>
    public class BoxBarCodes
    {
        public int BoxNum = 0;
        public string EAN13 = "";
        public string ITF14 = "";
        public string GS1_128 = "";
        public string GS1DataBar = "";
        public string SSCC = "";
        public string QRCode = "";
        public string Code_128 = "";

        public BoxBarCodes() { }
        public BoxBarCodes(int _boxNum) { BoxNum = _boxNum; }
        public BoxBarCodes Copy() => (BoxBarCodes)MemberwiseClone();
        public static void Store(MainParameters mParam, List<BoxBarCodes> results) => LostDataStore.Store(mParam, results, "ResBoxCodes");
        public static List<BoxBarCodes> Restore(MainParameters mParam, string fileName) => LostDataStore.Restore<BoxBarCodes>(mParam, fileName);
    }

    /// <summary>
    /// Итоги заказа для записи в таблицу заказов.
    /// </summary>
    public class ResultOrderUpdate
    {
        public int Id = 0;
        public int ItemsTotal = 0;
        public int WeightTotal = 0;
        public int BoxTotal = 0;
        public int WeightBox = 0;
        public int PallettTotal = 0;
        public int WeightPallett = 0;
        public bool isUpdate = false;

        public ResultOrderUpdate Copy() => (ResultOrderUpdate)MemberwiseClone();
    }

    /// <summary>
    /// Короб из базы данных.
    /// </summary>
    public class BoxInfo_Class
    {
        public int ID = 0;
        public int OrderId = 0;
        public int LineId = 0;
        public int BoxNum = 0;
        public int WeightBox = 0;
        public int Quantity = 0;
        public int PallettId = 0;
        public int PallettNum = 0;
        public int isPrinted = 0;
        public int isClosed = 0;
        public int isUsed = 0;

        public BoxInfo_Class Copy() => (BoxInfo_Class)MemberwiseClone();
    }
}

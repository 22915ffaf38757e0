/*
 * Holds the plain data records that move through production: products, label fields, rejects,
 * boxes, measurements, GS1 code contents, orders and per-line counters, plus helpers that turn
 * dates into text and a packed integer. Each type's Clone is a memberwise copy, and each Copy
 * deepens it where needed: field images, the GS1 record of a measurement, and the nested product,
 * order, label and line objects of ProductionOrderInfo. DecodeGS1 splits a scanned code on group
 * separators and reads application identifiers into a GS1_Content. Rejecting.Store and Restore
 * write and read reject lists as JSON files in a LostData folder under the configured init
 * directory.
 */
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace Common
{
	/// <summary>
	/// A product record. Every field is an int, bool or string, so the memberwise Clone already
	/// gives a copy that changes independently of its source.
	/// </summary>
	[Serializable]
	public class ProductionClass : ICloneable
	{
		public int ID;
		public string Caption = "";
		public string Name = "";
		public int ShildID = 0;
		public int ShildResumeID = 0;
		public int ShildPalletID = 0;
		public int PLU = 0;
		public int Tare = 0;
		public int BoxTare = 0;
		public int Price = 0;
		public int StorLife = 0;
		public int Prefix = 0;
		public string Compound = "";
		public string Comment = "";
		/// <summary>
		/// Defaults to fourteen zeros, the length that DecodeGS1 reads for identifier 01.
		/// </summary>
		public string GTIN = "00000000000000";
		public string GTIN_2 = "";
		public int isUse = 1;
		public int isUseUuid = 0;
		public int WinMax = 0;
		public int WinMin = 0;
		public string NameForShild = "";
		public string SertDate = "";
		public string SerName = "";
		public string SertNum = "";
		public int FixWeight = 0;
		public int FixBoxWeight = 0;
		public string Tnvd = "";
		public string VSD = "";
		public int LineId = 0;
		public string Code1C = "0";
		public int isUseQS = 1;
		public int isStaticWeigth = 0;
		public int isNotCheckBarCode = 0;
		public int ParametrGroup = 0;
		public string Field1 = "", Field2 = "", Field3 = "", Field4 = "", Field5 = "",
					  Field6 = "", Field7 = "", Field8 = "", Field9 = "", Field10 = "",
					  Field11 = "", Field12 = "", Field13 = "", Field14 = "", Field15 = "";
		public int LineSpeed = 0;
		public string INN = "";
		public string GSP = "";
		public bool isUpdate = false;
		public bool isDeleted = false;
		public ProductionClass(int _id)
		{
			ID = _id;
		}
		/// <summary>
		/// Returns this product's own ID, not a list position, as soon as any item in pdi has the
		/// same ID, and returns -1 otherwise; an empty list gives -1.
		/// </summary>
		public int GetIdIndex(List<ProductionClass> pdi)
		{
			foreach (ProductionClass mProds in pdi)
			{
				if (mProds.ID == ID) return ID;
			}
			return -1;
		}
		/// <summary>
		/// Builds a product for the given ShildID with fixed default Name and Compound texts; ID
		/// keeps its int default of 0.
		/// </summary>
		public ProductionClass(int _shild, bool isDefault)
		{
			ShildID = _shild;
			Name = "Наименование";
			Caption = "";
			Compound = "состав товара";
		}
		public object Clone()
		{
			return MemberwiseClone();
		}
		public static ProductionClass Clone(ProductionClass st)
		{
			return (ProductionClass)st.Clone();
		}
		/// <summary>
		/// With isReset the copy's ShildID is cleared to 0, so the copy no longer points at the
		/// source's ShildID; all other fields match.
		/// </summary>
		public ProductionClass Copy(bool isReset)
		{
			ProductionClass p = (ProductionClass)this.Clone();
			if (isReset)
			{
				p.ShildID = 0;
			}
			return p;
		}
		public ProductionClass Copy()
		{
			return Copy(false);
		}
		public string GetProdName()
		{
			if (Caption != "") return Caption;
			else return Name;
		}
		/// <summary>
		/// Equal means equal on the listed fields only, checked in order with the first mismatch
		/// returning false. BoxTare, GTIN_2, isUseUuid, FixWeight, FixBoxWeight, isStaticWeigth,
		/// isNotCheckBarCode, ParametrGroup, LineSpeed, INN, GSP, isUpdate and isDeleted are not
		/// checked, so products that differ only there compare equal.
		/// </summary>
		public bool Compare(ProductionClass pc)
		{
			if (ID != pc.ID) return false;
			if (ShildID != pc.ShildID) return false;
			if (ShildResumeID != pc.ShildResumeID) return false;
			if (ShildPalletID != pc.ShildPalletID) return false;
			if (PLU != pc.PLU) return false;
			if (Tare != pc.Tare) return false;
			if (Price != pc.Price) return false;
			if (StorLife != pc.StorLife) return false;
			if (Caption != pc.Caption) return false;
			if (Name != pc.Name) return false;
			if (Compound != pc.Compound) return false;
			if (Comment != pc.Comment) return false;
			if (GTIN != pc.GTIN) return false;
			if (isUse != pc.isUse) return false;
			if (Prefix != pc.Prefix) return false;
			if (NameForShild != pc.NameForShild) return false;
			if (SertDate != pc.SertDate) return false;
			if (SerName != pc.SerName) return false;
			if (SertNum != pc.SertNum) return false;
			if (Tnvd != pc.Tnvd) return false;
			if (VSD != pc.VSD) return false;
			if (Code1C != pc.Code1C) return false;
			if (isUseQS != pc.isUseQS) return false;
			if (WinMax != pc.WinMax) return false;
			if (WinMin != pc.WinMin) return false;
			if (Field1 != pc.Field1) return false;
			if (Field2 != pc.Field2) return false;
			if (Field3 != pc.Field3) return false;
			if (Field4 != pc.Field4) return false;
			if (Field5 != pc.Field5) return false;
			if (Field6 != pc.Field6) return false;
			if (Field7 != pc.Field7) return false;
			if (Field8 != pc.Field8) return false;
			if (Field9 != pc.Field9) return false;
			if (Field10 != pc.Field10) return false;
			if (Field11 != pc.Field11) return false;
			if (Field12 != pc.Field12) return false;
			if (Field13 != pc.Field13) return false;
			if (Field14 != pc.Field14) return false;
			if (Field15 != pc.Field15) return false;
			if (LineId != pc.LineId) return false;
			return true;
		}
		/// <summary>
		/// Formats the current local time; see the DateTime overload for the layouts.
		/// </summary>
		public static string GetDateText(bool YearFirst, bool isFillTime)
		{
			return GetDateText(DateTime.Now, YearFirst, isFillTime);
		}
		/// <summary>
		/// Gives day-month-year or year-month-day with two-digit day and month and four-digit year,
		/// and with isFillTime adds hours, minutes and seconds. Example: 15 March 2024 14:05:09
		/// gives "15-03-2024 14:05:09", or "2024-03-15 14:05:09" with YearFirst.
		/// </summary>
		public static string GetDateText(DateTime dt, bool YearFirst, bool isFillTime)
		{
			int day = dt.Day;
			int mon = dt.Month;
			int yer = dt.Year;
			int hor = dt.Hour;
			int min = dt.Minute;
			int sec = dt.Second;
			if (isFillTime)
			{
				if (!YearFirst)
				{
					return string.Format("{0:00}-{1:00}-{2:0000} {3:00}:{4:00}:{5:00}", day, mon, yer, hor, min, sec);
				}
				else
				{
					return string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", yer, mon, day, hor, min, sec);
				}
			}
			else
			{
				if (!YearFirst)
				{
					return string.Format("{0:00}-{1:00}-{2:0000}", day, mon, yer);
				}
				else
				{
					return string.Format("{0:0000}-{1:00}-{2:00}", yer, mon, day);
				}
			}
		}
		/// <summary>
		/// Packs a dash-separated date into (year − 1950) × 10000 + month × 100 + day. It returns
		/// -1 for fewer than three parts or any part that is not an unsigned integer, -2 for a
		/// month or day out of range, and -3 when neither the first nor the last part is above
		/// 1950. Text with a time part, as GetDateText writes it with isFillTime, makes the third
		/// part unparsable and gives -1.
		/// </summary>
		public static int GetDateFromText(string tDate)
		{
			string[] SS = tDate.Split('-', StringSplitOptions.None);
			if (SS.Length < 3) return -1;
			try
			{
				uint day = uint.Parse(SS[0]);
				uint mon = uint.Parse(SS[1]);
				uint yer = uint.Parse(SS[2]);
				// The year may come first or last. If the last part looks like a year it is
				// swapped into day, so after this step day holds the year and yer holds the day of
				// month in both orders. Example: "15-03-2024" and "2024-03-15" both end with
				// day=2024, yer=15.
				if (yer > 1950)
				{
					uint s = yer; yer = day; day = s;
				}
				if (day > 1950)
				{
					if ((mon <= 0) || (mon > 12)) return -2;
					int mx = 31;
					switch (mon)
					{
						case 4: case 6: case 9: case 11: mx = 30;break;
						// At this point day holds the year, so February allows 29 days when the
						// year is divisible by 4 and 28 otherwise.
						case 2: if ((day % 4) == 0) mx = 29; else mx = 28; break;
						default:break;
					}
					if ((yer <= 0) || (yer > mx)) return -2;
					// Worked example: year 2024, month 3, day 15 gives 15 + 300 + 74 × 10000 =
					// 740315.
					return (int)yer + ((int)mon * 100) + ((int)(day - 1950) * 10000);
				}
			}
			catch { return -1; }
			return -3;
		}

		/// <summary>
		/// Same packing as the string overload, taking the parts straight from a DateTime. Years
		/// not above 1950 fall through to -3.
		/// </summary>
		public static int GetDateFromText(DateTime tDate)
		{
			try
			{
				uint day = (uint)tDate.Day;
				uint mon = (uint)tDate.Month;
				uint yer = (uint)tDate.Year;
				if (yer > 1950)
				{
					uint s = yer; yer = day; day = s;
				}
				if (day > 1950)
				{
					if ((mon <= 0) || (mon > 12)) return -2;
					int mx = 31;
					switch (mon)
					{
						case 4: case 6: case 9: case 11: mx = 30; break;
						case 2: if ((day % 4) == 0) mx = 29; else mx = 28; break;
						default: break;
					}
					if ((yer <= 0) || (yer > mx)) return -2;
					return (int)yer + ((int)mon * 100) + ((int)(day - 1950) * 10000);
				}
			}
			catch { return -1; }
			return -3;
		}
	}
	/// <summary>
	/// An older field layout. Its Copy turns it into a FieldClass, so imageName, ImageInfo and the
	/// other newer members start at their defaults there.
	/// </summary>
	[Serializable]
	public class FieldClass_old : ICloneable
	{
		public int id;
		public FieldTypes fType=FieldTypes.None;
		public int Addin = 0;
		public string Name = "";
		public int ShildID = 0;
		public int isUse = 0;
		public int Xmm = 0;
		public int Ymm = 0;
		public int Wmm = 0;
		public int Hmm = 0;
		public int Angle = 0;
		public string sFormat = "";
		public int FontSize = 10;
		public string FontName = "";
		public string Content = "";
		public bool isUpdate = false;
		public byte[] image = null;
		public object Clone()
		{
			return this.MemberwiseClone();
		}
		public static FieldClass Clone(FieldClass st)
		{
			return (FieldClass)st.Clone();
		}

		public FieldClass Copy()
		{
			return Copy(false);
		}
		/// <summary>
		/// The image bytes are copied into a new array so the result never shares a buffer with
		/// this object. With isReset the ShildID is cleared, and for image fields Addin is cleared
		/// too.
		/// </summary>
		public FieldClass Copy(bool isReset)
		{
			FieldClass fd = new FieldClass
			{
				id = id, fType = fType, Addin = Addin, Name = Name, ShildID = ShildID, isUse = isUse,
				Xmm = Xmm, Ymm = Ymm, Wmm = Wmm, Hmm = Hmm, Angle = Angle, sFormat = sFormat,
				FontSize = FontSize, FontName = FontName, Content = Content, isUpdate = isUpdate, image = image
			};
			if (image != null)
			{
				fd.image = image.ToArray();
			}
			if (isReset)
			{
				fd.ShildID = 0;
				if (fd.fType == FieldTypes.Image)
				{
					fd.Addin = 0;
				}
			}
			return fd;
		}
		public FieldClass_old() { }
		/// <summary>
		/// Maps a field type to a fixed display label; any unlisted type, including Graph, gives an
		/// empty string.
		/// </summary>
		public static string GetFieldName(FieldTypes ftpe)
		{
			switch (ftpe)
			{
				case FieldTypes.None: return "";
				case FieldTypes.Text: return "Текст";
				case FieldTypes.Box: return "Текстовая область";
				case FieldTypes.Data: return "Дата и время";
				case FieldTypes.Weigth: return "Вес";
				case FieldTypes.BarCode: return "Штрих-код";
				case FieldTypes.Image: return "Изображение";
				case FieldTypes.Tare: return "Тара";
				case FieldTypes.Price: return "Цена";
				case FieldTypes.Cost: return "Стоимость";
				default: return "";
			}
		}
		public string GetFieldName()
		{
			return GetFieldName(fType);
		}
	}

    /// <summary>
    /// A label field: position and size in the Xmm, Ymm, Wmm and Hmm members, rotation, font,
    /// content and an optional image.
    /// </summary>
    [Serializable]
    public class FieldClass : ICloneable
    {
			public int id;
			public FieldTypes fType = FieldTypes.None;
			public int Addin = 0;
			public string Name = "";
			public int ShildID = 0;
			public int isUse = 0;
			public int Xmm = 0;
			public int Ymm = 0;
			public int Wmm = 0;
			public int Hmm = 0;
			public int Angle = 0;
			public string sFormat = "";
			public int FontSize = 10;
			public string FontName = "";
			public string Content = "";
			public string imageName="";
			public byte[] image = null;
			public ShildConverter.ShildBmpInfo ImageInfo = null;
			public char GogexFont = 'A';
			public bool isUpdate = false;
			public bool isImageUpdate = false;
			public bool isDeleted = false;
			public FieldClass() { }
			public object Clone()
			{
				return this.MemberwiseClone();
			}
			public static FieldClass Clone(FieldClass st)
			{
				return (FieldClass)st.Clone();
			}

			public FieldClass Copy()
			{
				return Copy(false);
			}
			public FieldClass Copy(bool isReset)
			{
				// MemberwiseClone shares the image array; the next step replaces it with a private
				// copy so edits to the copy's bytes do not reach the original.
				FieldClass fd = (FieldClass)this.Clone();
				if (image != null)
				{
					fd.image = image.ToArray();
				}
				// Clearing ShildID (and Addin for image fields) leaves a copy that is ready to
				// attach to another ShildID.
				if (isReset)
				{
					fd.ShildID = 0;
					if (fd.fType == FieldTypes.Image)
					{
						fd.Addin = 0;
					}
				}
				return fd;
			}
			/// <summary>
			/// Like ProductionClass.GetIdIndex: returns this field's own id if any list item has
			/// the same id, else -1.
			/// </summary>
			public int GetIdIndex(List<FieldClass> pdi)
			{
				foreach (FieldClass mField in pdi)
				{
					if (mField.id == id) return id;
				}
				return -1;
			}
			/// <summary>
			/// Sets a per-type default Name, with a generic name for any other type, and marks the
			/// field as used (isUse = 1).
			/// </summary>
			public FieldClass(FieldTypes _type,int _ShildId)
			{
				fType = _type;
				ShildID = _ShildId;
				switch (_type)
				{
					case FieldTypes.BarCode: Name = "Поле штрих-кода"; break;
					case FieldTypes.Image: Name = "Изображение"; break;
					case FieldTypes.Text: Name = "Текстовое поле"; break;
					case FieldTypes.Box: Name = "Текстовая область"; break;
					case FieldTypes.Data: Name = "Поле даты и времени"; break;
					case FieldTypes.Graph: Name = "Графическое поле"; break;
					default: Name = "Новое поле"; break;
				}
				isUse = (int)1;
			}
			/// <summary>
			/// Same labels as FieldClass_old.GetFieldName, with a label added for Graph.
			/// </summary>
			public static string GetFieldName(FieldTypes ftpe)
			{
				switch (ftpe)
				{
					case FieldTypes.None: return "";
					case FieldTypes.Text: return "Текст";
					case FieldTypes.Box: return "Текстовая область";
					case FieldTypes.Data: return "Дата и время";
					case FieldTypes.Weigth: return "Вес";
					case FieldTypes.BarCode: return "Штрих-код";
					case FieldTypes.Image: return "Изображение";
					case FieldTypes.Tare: return "Тара";
					case FieldTypes.Price: return "Цена";
					case FieldTypes.Cost: return "Стоимость";
					case FieldTypes.Graph: return "Линии";
					default: return "";
				}
			}
			public string GetFieldName()
			{
				return GetFieldName(fType);
			}
			/// <summary>
			/// Compares the layout and content members and isUpdate, then the image through
			/// CompareImage. GogexFont, ImageInfo, isImageUpdate and isDeleted take no part.
			/// </summary>
			public bool Compare(FieldClass sdf)
			{
				if (sdf.id != id)
					return false;
				if (sdf.fType != fType)
					return false;
				if (sdf.Addin != Addin)
					return false;
				if (sdf.ShildID != ShildID)
					return false;
				if (sdf.isUse != isUse)
					return false;
				if (sdf.Name != Name)
					return false;
				if (sdf.Xmm != Xmm)
					return false;
				if (sdf.Ymm != Ymm)
					return false;
				if (sdf.Wmm != Wmm)
					return false;
				if (sdf.Hmm != Hmm)
					return false;
				if (sdf.Angle != Angle)
					return false;
				if (sdf.sFormat != sFormat)
					return false;
				if (sdf.FontSize != FontSize)
					return false;
				if (sdf.FontName != FontName)
					return false;
				if (sdf.Content != Content)
					return false;
				if (sdf.isUpdate != isUpdate)
					return false;
				return CompareImage(sdf);
			}
			/// <summary>
			/// Two missing images count as equal whatever imageName holds; one missing is unequal.
			/// Otherwise the lengths, imageName and then each byte must match, with the length
			/// tested first so the loop never indexes past either array.
			/// </summary>
			public bool CompareImage(FieldClass sdf)
			{
				if ((sdf.image == null) && (image == null)) return true;
				if ((sdf.image == null) || (image == null)) return false;
				if (sdf.image.Length != image.Length) return false;
				if (sdf.imageName!=imageName) return false;
				for (int n = 0; n < image.Length; n++)
				{
					if (sdf.image[n] != image[n]) return false;
				}
				return true;
			}
	}
	/// <summary>
	/// One rejected item. ErrorCode keeps the ScaleErrors value as an int, and isPrinted is kept as
	/// 0 or 1 rather than a bool.
	/// </summary>
	[Serializable]
	public class Rejecting : ICloneable
	{
		public int outWeigth = 0;
		public int GlobalIndex = 0;
		public int ErrorCode = 0;
		public int OrderId = 0;
		public int ProdId = 0;
		public int LineId = 0;
		public int isPrinted = 0;
		public DateTime WorkDate = DateTime.Now;
		/// <summary>
		/// Neither constructor sets this, so it holds the time the object was created.
		/// </summary>
		public DateTime CurrDate = DateTime.Now;
		public Rejecting()
		{

		}
		public Rejecting(int _lineId, int _orderId, int _prodId, int _GlobalIndex,
			DateTime _workDate, ScaleErrors _code, bool _isPrinted)
		{
			LineId = _lineId;
			ProdId = _prodId;
			OrderId = _orderId;
			GlobalIndex = _GlobalIndex;
			ErrorCode = (int)_code;
			WorkDate = _workDate;
			isPrinted = _isPrinted ? 1 : 0;
		}
		public Rejecting(int _lineId, int _orderId, int _prodId, int _GlobalIndex,
			DateTime _workDate, ScaleErrors _code, int _Weight, bool _isPrinted)
		{
			LineId = _lineId;
			ProdId = _prodId;
			OrderId = _orderId;
			GlobalIndex = _GlobalIndex;
			ErrorCode = (int)_code;
			outWeigth = _Weight;
			WorkDate = _workDate;
			isPrinted = _isPrinted ? 1 : 0;
		}
		public object Clone()
		{
			return MemberwiseClone();
		}
		public static Rejecting Clone(Rejecting st)
		{
			return (Rejecting)st.Clone();
		}
		public Rejecting Copy()
		{
			return (Rejecting)this.Clone();
		}
		/// <summary>
		/// Does nothing for a null or empty list. Failures are logged through Logging.LogCatch and
		/// not rethrown, so a caller cannot tell whether the file was written.
		/// </summary>
		public static void Store(MainParameters mParam, List<Rejecting> results)
		{
			if (results == null) return;
			if (results.Count == 0) return;
			try
			{
				// Sets the calling thread's culture to ru-RU and leaves it set after return, so
				// later culture-dependent formatting on this thread changes too. It also fixes the
				// date and time layout used in the file name below.
				Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
				Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
				string exportFolder = Path.Combine(mParam.InitDirectory, "LostData");
				if (!Directory.Exists(exportFolder))
				{
					Directory.CreateDirectory(exportFolder);
				}
				DateTime CurrentTime = DateTime.Now;
				// Builds a name with ':', '.', '\\' and '/' replaced by '-' so it contains no path
				// separators. Under ru-RU, 15.03.2024 at 14:05:09 gives
				// "Reject_15-03-2024_14-05-09.json". Two calls within the same second get the same
				// name, and the second write replaces the first file.
				string cc = string.Format("{0}_{1}", CurrentTime.ToShortDateString(), CurrentTime.ToLongTimeString()).Replace(':', '-').Replace('.', '-').Replace('\\', '-').Replace('/', '-');
				string excelFileName = Path.Combine(exportFolder, string.Format("Reject_{0}.json", cc));
				string jsondata = System.Text.Json.JsonSerializer.Serialize<List<Rejecting>>(results, LostDataStore.Options);
				File.WriteAllText(excelFileName, jsondata);
			}
			catch (Exception e)
			{
				Logging.LogCatch(mParam, e.Message, "List<Rejecting> Store");
			}
		}
		/// <summary>
		/// Returns null when the file does not exist or reading or deserializing throws, the latter
		/// after logging; otherwise it returns the list stored by Store with the same serializer
		/// options.
		/// </summary>
		public static List<Rejecting> Restore(MainParameters mParam, string fileName)
		{
			if (!File.Exists(fileName)) return null;
			try
			{
				string jsondata = File.ReadAllText(fileName);
				return System.Text.Json.JsonSerializer.Deserialize<List<Rejecting>>(jsondata, LostDataStore.Options);
			}
			catch (Exception e)
			{
				Logging.LogCatch(mParam, e.Message, "List<Rejecting> Retore");
			}
			return null;
		}
	}
	/// <summary>
	/// One finished box: its weight, item count, order, product and line, with WorkDate set by the
	/// constructor.
	/// </summary>
	[Serializable]
	public class Boxing : ICloneable
	{
		public int outWeigth = 0;
		public int GlobalIndex = 0;
		public int OrderId = 0;
		public int ProdId = 0;
		public int LineId = 0;
		public DateTime WorkDate = DateTime.Now;
		public DateTime CurrDate = DateTime.Now;
		public int Items = 0;
		public Boxing()
		{

		}
		public Boxing(int _lineId, int _orderId, int _prodId, int _GlobalIndex,
			DateTime _workDate, int _items, int _Weight)
		{
			LineId = _lineId;
			ProdId = _prodId;
			OrderId = _orderId;
			GlobalIndex = _GlobalIndex;
			Items = _items;
			outWeigth = _Weight;
			WorkDate = _workDate;
		}
		public object Clone()
		{
			return MemberwiseClone();
		}
		/// <summary>
		/// Works on Rejecting, not Boxing; Boxing objects are copied through Copy.
		/// </summary>
		public static Rejecting Clone(Rejecting st)
		{
			return (Rejecting)st.Clone();
		}
		public Boxing Copy()
		{
			return (Boxing)this.Clone();
		}
		/// <summary>
		/// Same body as Rejecting.Store: takes a Rejecting list and writes a Reject_ file in the
		/// LostData folder.
		/// </summary>
		public static void Store(MainParameters mParam, List<Rejecting> results)
		{
			if (results == null) return;
			if (results.Count == 0) return;
			try
			{
				Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
				Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
				string exportFolder = Path.Combine(mParam.InitDirectory, "LostData");
				if (!Directory.Exists(exportFolder))
				{
					Directory.CreateDirectory(exportFolder);
				}
				DateTime CurrentTime = DateTime.Now;
				string cc = string.Format("{0}_{1}", CurrentTime.ToShortDateString(), CurrentTime.ToLongTimeString()).Replace(':', '-').Replace('.', '-').Replace('\\', '-').Replace('/', '-');
				string excelFileName = Path.Combine(exportFolder, string.Format("Reject_{0}.json", cc));
				string jsondata = System.Text.Json.JsonSerializer.Serialize<List<Rejecting>>(results, LostDataStore.Options);
				File.WriteAllText(excelFileName, jsondata);
			}
			catch (Exception e)
			{
				Logging.LogCatch(mParam, e.Message, "List<Rejecting> Store");
			}
		}
		/// <summary>
		/// Same body as Rejecting.Restore, returning a Rejecting list or null.
		/// </summary>
		public static List<Rejecting> Restore(MainParameters mParam, string fileName)
		{
			if (!File.Exists(fileName)) return null;
			try
			{
				string jsondata = File.ReadAllText(fileName);
				return System.Text.Json.JsonSerializer.Deserialize<List<Rejecting>>(jsondata, LostDataStore.Options);
			}
			catch (Exception e)
			{
				Logging.LogCatch(mParam, e.Message, "List<Rejecting> Retore");
			}
			return null;
		}
	}
	/// <summary>
	/// One weighing result with the decoded GS1 code of the item.
	/// </summary>
	public class Measurement : ICloneable
	{
		public double outWeigth = 0;
		public int ProdPlkIndex = 0;
		public int measureCount = 0;
		public int ErrorCode = 0;
		public bool isPrinted = false;
		public int GlobalIndex = 0;
		public GS1_Content GS1 = new GS1_Content();
		public string CodeToVerify = "";
		/// <summary>
		/// The argument is stored in ProdPlkIndex; GlobalIndex stays 0 in both constructors.
		/// </summary>
		public Measurement(int _GlobalIndex)
		{
			ProdPlkIndex = _GlobalIndex;
		}
		public Measurement(int _GlobalIndex, int _errorCode)
		{
			ProdPlkIndex = _GlobalIndex;
			ErrorCode = _errorCode;
		}
		public object Clone()
		{
			return MemberwiseClone();
		}
		public static Measurement Clone(Measurement st)
		{
			return (Measurement)st.Clone();
		}
		/// <summary>
		/// GS1 is replaced with its own copy so the result and the original do not share a GS1
		/// record. GS1 starts non-null, and this call needs it to still be non-null.
		/// </summary>
		public Measurement Copy()
		{
			Measurement mt = (Measurement)this.Clone();
			mt.GS1 = this.GS1.Copy();
			return mt;
		}
	}
	public class DeletedIndex
	{
		public int iField = 0;
		public int iImage = 0;
		public int iProds = 0;
		public int iShild = 0;
		/// <summary>
		/// Arguments fill iField, iImage, iProds and iShild in that order.
		/// </summary>
		public DeletedIndex(int _if, int _ii, int _ip, int _is)
		{
			iField = _if;
			iImage = _ii;
			iProds = _ip;
			iShild = _is;
		}
	}
	class WFonts
	{
		public static string[] FONT_LIST = { "ARIAL.TTF", "ARIALBD.TTF", "ARIALBI.TTF", "ARIALI.TTF", "ARIALN.TTF", "ARIALNB.TTF", "ARIALNBI.TTF", "ARIALNI.TTF", "GOST.TTF", "GOSTB.TTF" };
		/// <summary>
		/// True only when str_in contains every name in FONT_LIST as a case-sensitive substring;
		/// one missing name gives false.
		/// </summary>
		public static bool Check(string str_in)
		{
			foreach (string s in FONT_LIST)
			{
				if (!str_in.Contains(s)) return false;
			}
			return true;
		}
		/// <summary>
		/// True when any entry of files equals str_in ignoring case; an empty list gives false.
		/// </summary>
		public static bool Check(List<string> files, string str_in)
		{
			foreach (string s in files)
			{
				if (s.ToUpper() == str_in.ToUpper()) return true;
			}
			return false;
		}
	}
	/// <summary>
	/// Values read from a GS1 code, kept as strings as they appear in the code, plus the numeric
	/// Weight parsed from the weight identifier. Every field is a string, int or bool, so the
	/// memberwise Copy is independent of its source.
	/// </summary>
	public class GS1_Content : ICloneable
	{
		public string s01_GTIN = "";
		public string s01_GTIN_2 = "";
		public string s21_SN = "";
		public string s10_Batch = "";
		public string s11_ProdDay = "";
		public string s17_LifeDay = "";
		public string s37_Qnt = "";
		public string s3103_Wegth = "";
		public string s91_CriptoKey = "";
		public string s92_CriptoTail = "";
		public string s93_CriptoCode = "";
		public string s99_User = "";
		public string s8005 = "";
		public int CriptoID = 0;
		public int ProdID = 0;
		public bool CriptoEn = false;
		public bool SerialEn = false;
		public bool BatchEn = false;
		public int s99_uuid = 0;
		public int Weight = 0;
		public int isUsed = 0;
		public int isCheck = 0;
		public int GlobalCount = 0;
		public string FullConvertedGS1 = "";
		public GS1_Content()
		{

		}
		public GS1_Content(int _globalCount)
		{
			GlobalCount = _globalCount;
		}
		/// <summary>
		/// With isTest, SN and crypto code get fixed values; otherwise every field keeps its
		/// default.
		/// </summary>
		public GS1_Content(bool isTest)
		{
			if (isTest)
			{
				s21_SN = "gRU65hfc"; s93_CriptoCode = "efgh";
			}
		}
		public object Clone()
		{
			return MemberwiseClone();
		}

		public GS1_Content Copy()
		{
			return (GS1_Content)Clone();
		}
		/// <summary>
		/// Each group-separator chunk is read from its start. Fixed-length identifiers (01: 14
		/// characters, 11 and 17: 6, 31xx: a 2-character suffix then 5) consume their length and
		/// reading continues in the same chunk. Variable ones (21, 10, 37, 93, 99, 8005) take the
		/// rest of the chunk. An unknown identifier, or a chunk too short for its identifier, drops
		/// the rest of that chunk. A remainder of two characters or fewer is ignored.
		/// </summary>
		public static GS1_Content DecodeGS1(string sdata)
		{
			GS1_Content content = new GS1_Content();
			string[] AA = sdata.Split('\u001d', StringSplitOptions.RemoveEmptyEntries);
			foreach (string a in AA)
			{
				string ss = a;
				while (ss.Length > 2)
				{
					string AI_in = ss.Substring(0, 2);
					switch (AI_in)
					{
						// Example: "01" plus 14 digits plus "21ABC" stores the 14 digits as GTIN,
						// leaves "21ABC", and the next pass stores "ABC" as SN.
						case "01":
							if (ss.Length < 16)
							{
								ss = "";
							}
							else
							{
								content.s01_GTIN = ss.Substring(2, 14);
								ss = ss.Substring(16, ss.Length - 16);
							}
							break;
						case "21": content.s21_SN = ss.Substring(2, ss.Length - 2); ss = ""; break;
						case "10": content.s10_Batch = ss.Substring(2, ss.Length - 2); ss = ""; break;
						case "37": content.s37_Qnt = ss.Substring(2, ss.Length - 2); ss = ""; break;
						case "93": content.s93_CriptoCode = ss.Substring(2, ss.Length - 2); ss = ""; break;
						case "99": content.s99_User = ss.Substring(2, ss.Length - 2); ss = ""; break;
						case "11":
							if (ss.Length < 8)
							{
								ss = "";
							}
							else
							{
								content.s11_ProdDay = ss.Substring(2, 6);
								ss = ss.Substring(8, ss.Length - 8);
							}
							break;
						case "17":
							if (ss.Length < 8)
							{
								ss = "";
							}
							else
							{
								content.s17_LifeDay = ss.Substring(2, 6);
								ss = ss.Substring(8, ss.Length - 8);
							}
							break;
						// Only 8005 is kept, as everything after the four identifier characters;
						// other 80xx identifiers drop the rest of the chunk.
						case "80":
							if (ss.Length <= 4) { ss = ""; break; }
							string bb = ss.Substring(2, 2);
							if (bb != "05") { ss = ""; break; }
							content.s8005 = ss.Substring(4);
							ss = "";
							break;
						// Suffix 03 stores the five characters as read; suffix 02 pads them to six
						// with a trailing '0'; any other suffix leaves the stored weight
						// unchanged. Example: "3103001234" stores "00123" and leaves "4", which is
						// too short to read.
						case "31":
							if (ss.Length < 9)
							{
								ss = "";
							}
							else
							{
								string ww = ss.Substring(2, 2);
								if (ww == "03")
								{
									content.s3103_Wegth = ss.Substring(4, 5);
								}
								else if (ww == "02")
								{
									content.s3103_Wegth = ss.Substring(4, 5).PadRight(6, '0');
								}
								ss = ss.Substring(9, ss.Length - 9);
							}
							// Runs even when the chunk was too short, so a missing or non-numeric
							// weight string sets Weight to -1 and a parsed one sets it to the
							// integer, 123 in the example above.
							int q = 0;

							if (int.TryParse(content.s3103_Wegth, out q))
								content.Weight = q;
							else
								content.Weight = -1;
							break;
						default: ss = ""; break;
					}
				}

			}
			return content;
		}
		/// <summary>
		/// Fills a record with fixed batch, dates, weight and user values and the product's GTIN in
		/// both GTIN fields. With isQS the SN is 7 and the crypto code 4 random characters from
		/// code 33 to 125, since Next excludes its upper bound of 126; otherwise the SN is "00000".
		/// Each call seeds a new Random.
		/// </summary>
		public static GS1_Content GetTestData(ProductionClass prod, bool isQS)
		{
			Random rnd = new Random();
			GS1_Content gs1 = new GS1_Content();
			gs1.s01_GTIN = gs1.s01_GTIN_2 = prod.GTIN;
			gs1.s10_Batch = "345";
			gs1.s11_ProdDay = "211221";
			gs1.s17_LifeDay = "220622";
			gs1.s3103_Wegth = "003456";
			gs1.s99_User = "user";
			gs1.s8005 = "test";
			if (isQS)
			{
				string sn = "";
				for (int n = 0; n < 7; n++)
				{
					char a = (char)rnd.Next(33, 126);
					sn = sn + a;
				}
				gs1.s21_SN = sn.ToString();
				sn = "";
				for (int n = 0; n < 4; n++)
				{
					char a = (char)rnd.Next(33, 126);
					sn = sn + a;
				}
				gs1.s93_CriptoCode = sn.ToString();
			}
			else
			{
				gs1.s21_SN = "00000";
			}
			return gs1;
		}
	}
	/// <summary>
	/// Everything the line works with for one product and order: the three label layouts, current
	/// counters, recent measurements and rejects, and the result lists.
	/// </summary>
	public class ProductionOrderInfo : ICloneable
	{
		public ProductionClass production;
		public OrderClass order;
		public List<GFonts> gfonts = new List<GFonts>();
		public ShildClass mShild;
		public ShildClass mShildResume;
		public ShildClass mShildPallett;
		public int RowSelected;
		public LineInfo_Class lineInfo = new LineInfo_Class();
		public List<Measurement> LastMesurement = new List<Measurement>();
		public List<Rejecting> LastRejecting = new List<Rejecting>();
		public BoxInfo_Class boxResumeInfo = new BoxInfo_Class();
		public PallettInfo_Class PallettInfo = new PallettInfo_Class();
		public PrintLabelStatus printLabelStatus;
		public DateTime WorkDate = DateTime.Now;
		public Collate.CriptoStack mCriptoStack = new Collate.CriptoStack();
		public List<Results> ListResults = new List<Results>();
		public BoxBarCodes mBoxBarCodes = new BoxBarCodes(0);
		public BoxBarCodes mItemBarCodes = new BoxBarCodes(0);
		public ProductionOrderInfo()
		{

		}
		public object Clone()
		{
			return MemberwiseClone();
		}
		/// <summary>
		/// Deep-copies the product, order, three labels, box summary and line info, null staying
		/// null. The lists (gfonts, LastMesurement, LastRejecting, ListResults) are still the same
		/// list objects after the memberwise clone, so adding to one changes both.
		/// </summary>
		public ProductionOrderInfo Copy()
		{
			var k = (ProductionOrderInfo)Clone();
			k.production = production == null ? null : production.Copy();
			k.order = order == null ? null : order.Copy();
			k.mShild = mShild == null ? null : mShild.Copy();
			k.mShildResume = mShildResume == null ? null : mShildResume.Copy();
			k.mShildPallett = mShildPallett == null ? null : mShildPallett.Copy();
			k.boxResumeInfo = boxResumeInfo == null ? null : boxResumeInfo.Copy();
			k.lineInfo = lineInfo == null ? null : lineInfo.Copy();
			return k;
		}
	}
	/// <summary>
	/// A production order with its running weight and count totals. The fields are ints, strings
	/// and a DateTime, so a memberwise copy is independent of its source.
	/// </summary>
	public class OrderClass : ICloneable
	{
		public int ID;
		public int LineID = 0;
		public int OrderNum = 0;
		public int ProductionId = 0;
		public int WeightCurrent = 0;
		public int WeightBoxCurrent = 0;
		public int WeightPallettCurrent = 0;
		public int WeightBox = 0;
		public int WeightTotal = 0;
		public int WeightPallett = 0;
		public int ItemsCount = 0;
		public int BoxCount = 0;
		public int BoxTotal = 0;
		public int ItemsInBox = 0;
		public int BoxPallettCount = 0;
		public int PallettCount = 0; // Количество паллет сформировано
		public int ItemsPallettCount = 0; // Количество штук в паллетах;
		public int ItemsInPallett = 0; // Количество штук в паллете;
		public int BoxInPallett = 0; // Количество коробок в паллете;
		public int StorLife = 0;
		public int inWork = 0;
		public int isUse = 0;
		public int isClosed = 0;
		public int isPrint = 0;
		public int isUseOrderDate = 0;
		public string ListLines = "";
		public string OrderName = "";
		public string Serial = "";
		public int isUseScale = 1;
		public int isUsePrinterLocal = 1;
		public int isUseCamera = 0;
		public string OrderFld1 = "",
					  OrderFld2 = "",
					  OrderFld3 = "",
					  OrderFld4 = "",
					  OrderFld5 = "";
		public string Batch = "";
		public string OrderDate = "";
		public DateTime OrderDateDT = DateTime.Now;
		public string Customer = "";
		public string CustomEAN13 = "";
		public string CustomITF14 = "";
		public string CustomEAN128 = "";
		public OrderClass(int _id)
		{
			ID = _id;
		}
        /// <summary>
        /// An order with ID 0, OrderName "00-TEST" and zero weights and item count; all other
        /// members keep their field defaults.
        /// </summary>
        public static OrderClass getTest()
        {
			return new OrderClass(0)
			{
				OrderName = "00-TEST",
				WeightCurrent = 0,
				WeightBox = 0,
				WeightTotal = 0,
				ItemsCount = 0,
				OrderDate = ""
			};
        }
		public object Clone()
		{
			return MemberwiseClone();
		}
		public static OrderClass Clone(OrderClass st)
		{
			return (OrderClass)st.Clone();
		}
		/// <summary>
		/// Both overloads return the same memberwise copy; isReset does not change the result.
		/// </summary>
		public OrderClass Copy(bool isReset)
		{
			return (OrderClass)this.Clone();
		}
		public OrderClass Copy()
		{
			return Copy(false);
		}
	}
	/// <summary>
	/// Running counters for one line. Copy is memberwise, and since all members are ints and a
	/// string the copy changes independently.
	/// </summary>
	public class LineInfo_Class : ICloneable
	{
		public int ID;
		public int LineID;
		public int CurrentBoxId = 0; // Содержит номер бокса
		public int CurrentPallettId = 0; // Содержит номер роллиты
		public int CurrentStaffId = 0; // Содержит номер сотрудника
		public int CurrentOrderId = 0; // Содержит номер заказа
		public int CurrentItemsCnt = 0; // Содержит кол-во штук в коробке                
		public int CurrentBoxCnt = 0; // Содержит кол-во коробок в роллите
		public int CurrentPallettCnt = 0;// Содержит кол-во роллит в заказе
		public int CurrentWeight = 0; // Содержит вес коробки в граммах
		public string LineInfo = "";
		public LineInfo_Class() { }
		public LineInfo_Class(int lineId)
		{
			LineID = lineId;
		}
		public object Clone()
		{
			return MemberwiseClone();
		}
		public LineInfo_Class Copy()
		{
			return (LineInfo_Class)this.Clone();
		}
	}
}

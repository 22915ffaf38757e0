/*
 * Holds the data shapes shared by the scale and line-controller code, plus one parser for Prot3
 * weight frames. ScalePlkInfo, ScaleData and TimingSettings are plain field bags. Their Copy gives
 * an independent object, since every field is a value type or an immutable string.
 * GetWeightFromProt3 reads a fixed 10-byte ASCII frame, pulls out its numeric run and writes it
 * into a ScaleData as whole grams and as kilograms. MainParameters_Plk can be passed where
 * Common.MainParameters is expected, but it carries only its directory.
 */
using System.Globalization;
using System.Text;

namespace TalriRix
{
    /// <summary>
    /// Общие типы весов и контроллера линии (ПЛК).
    /// </summary>
    public static class WLineCommon
    {
        /// <summary>
        /// Параметры весового модуля из EEPROM контроллера (CM7 - калибровка ДЛК, CM4 - механика линии).
        /// </summary>
        public class ScalePlkInfo
        {
            public int NPV = 0;
            public string NPV_Str = "";
            public string e = "";
            public int Points = 0;
            public int Diaps = 0;
            public int BaseU0_1 = 0;
            public int BaseU0_2 = 0;
            public int BaseUmax_1 = 0;
            public int BaseUmax_2 = 0;
            public int CalCode = 0;
            public int UserU0_1 = 0;
            public int UserU0_2 = 0;
            public int UserUmax_1 = 0;
            public int UserUmax_2 = 0;
            public string Plk_PO = "";
            public string Dlc_PO = "";
            public string Dlc_SN = "";
            public int Mileage = 0;
            public int PlateLenthScale = 0;
            public int PlateLengthOut = 0;
            public int PhotoDistanceIn = 0;
            public int KCFC = 0;
            public int JCFC = 0;
            public int Reserv2 = 0;
            public int StopLengthAfterStop = 0;
            public int RejectorDistance = 0;
            public int Reserv3 = 0;
            public int UserClientType = 0;
            public int Reserv4 = 0;
            public int RejectorType = 0;
            public int Reserv5 = 0;
            public int SplitterType = 0;
            public int Reserv6 = 0;
            public int Reserv7 = 0;
            public int AutoStopMode = 0;
            public bool isPlkDisable = false;

            /// <summary>
            /// A shallow copy is enough here, because no field refers to a mutable object, so
            /// changing the copy never touches the source.
            /// </summary>
            public ScalePlkInfo Copy() => (ScalePlkInfo)MemberwiseClone();

            /// <summary>
            /// Совпадают ли калибровочные данные ДЛК (CM7).
            /// </summary>
            public bool CompareForDlc(ScalePlkInfo other)
            {
                // A null other counts as different. Only the calibration values are compared, so
                // the User* values, e, NPV_Str, the version strings and the line-mechanics fields
                // may differ and still give true.
                if (other == null) return false;
                return NPV == other.NPV && Points == other.Points && Diaps == other.Diaps
                    && BaseU0_1 == other.BaseU0_1 && BaseU0_2 == other.BaseU0_2
                    && BaseUmax_1 == other.BaseUmax_1 && BaseUmax_2 == other.BaseUmax_2 && CalCode == other.CalCode;
            }
        }

        /// <summary>
        /// Состояние и результат взвешивания.
        /// </summary>
        public class ScaleData
        {
            public int Status1 = 0;
            public int Status2 = 0;
            public int Status3 = 0;
            public int Status4 = 0;
            public int StatusSplitter = 0;
            public int PlkHardError = 0;
            public int PlkCM4Error = 0;
            public int StatusMotion = 0;
            public string Dlc_PO = "";
            public double WeightCurrent = 0;
            public int Adc1 = 0;
            public int Adc2 = 0;
            public double DlC1_Base = 0;
            public double DlC2_Base = 0;
            public double DlC1_User = 0;
            public double DlC2_User = 0;
            public double ZeroCurrent = 0;
            public int Flag = 0;
            public double Delta = 0;
            public double Result = 0;
            public double Flt1 = 0;
            public double Flt2 = 0;
            public double Flt3 = 0;
            public double Flt4 = 0;
            public int StatusWeight = 0;
            public int ErrorWeight = 0;
            public int DataPoints = 0;
            public int MeasureID = 0;

            public ScaleData Copy() => (ScaleData)MemberwiseClone();
        }

        /// <summary>
        /// Параметры группы (тайминги линии и весовые пороги), г и мс.
        /// </summary>
        public class TimingSettings
        {
            public int Position = 0;
            public int Velocity = 0;
            public int PrintLocalFirstDelay = 0;
            public int PrintLocalSecondDelay = 0;
            public int CamTriggerDelay = 0;
            public int PlkRejectDelay = 0;
            public int PlkRejectDuration = 0;
            public int SplitterDelay = 0;
            public int AntiBounce = 0;
            public int TareWeight = 0;
            public int MinGate = 0;
            public int MaxGate = 0;
            public int FixWeight = 0;

            public TimingSettings Copy() => (TimingSettings)MemberwiseClone();
        }

        /// <summary>
        /// Параметры, которые весовые классы берут из настроек программы.
        /// </summary>
        public class MainParameters_Plk
        {
            public string InitDirectory = "";
            public int Pmin = 0;
            public int MinGate = 0;
            public int MaxGate = 0;
            public int FixWeight = 0;
            public int StaticTime = 0;

            /// <summary>
            /// The implicit conversion builds a new Common.MainParameters from InitDirectory alone,
            /// so Pmin, the gates, FixWeight and StaticTime are lost in it.
            /// </summary>
            public static implicit operator Common.MainParameters(MainParameters_Plk p) => new Common.MainParameters(p.InitDirectory);
        }

        /// <summary>
        /// Значения Flag в данных весов.
        /// </summary>
        public enum Flag_Listener
        {
            None = 0,
            Err108 = 108
        }

        /// <summary>
        /// Members take the values 0 to 6 in the order listed, so inserting or reordering members
        /// shifts any stored number.
        /// </summary>
        public enum CalibrateStage
        {
            Enter,
            Calibrate_0,
            Calibrate_Angle_1,
            Calibrate_Angle_2,
            CalibrateWeight,
            StoreCalibrate,
            ExitWithoutStore
        }

        /// <summary>
        /// Кадр Prot3 - 10 байт ASCII: служебные символы, вес (кг с точкой или г без неё), CR/LF.
        /// Result - вес в г, WeightCurrent - в кг.
        /// </summary>
        public static bool GetWeightFromProt3(byte[] buff, ref ScaleData data)
        {
            // Only the first 10 bytes are read, and a null or shorter buffer fails without
            // touching data. Bytes above 127 decode as '?', which is skipped before the number and
            // rejects the frame after it.
            if (buff == null || buff.Length < 10) return false;
            string s = Encoding.ASCII.GetString(buff, 0, 10);
            int start = 0;
            while (start < s.Length && !(char.IsDigit(s[start]) || s[start] == '-' || s[start] == '.')) start++;
            // The number is the longest run of digits, '-' and '.' from the first such character,
            // so a malformed run such as "1-2" is taken whole and then fails TryParse.
            int end = start;
            while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '-' || s[end] == '.')) end++;
            if (end == start) return false;
            // Anything after the number other than whitespace (CR and LF included), ETX, 'g' or
            // 'k' rejects the frame, so a second number or a stray character cannot slip through.
            for (int i = end; i < s.Length; i++)
                if (!char.IsWhiteSpace(s[i]) && s[i] != '\u0003' && s[i] != 'g' && s[i] != 'k') return false;
            // Invariant culture keeps '.' as the decimal separator whatever the system locale is.
            if (!double.TryParse(s.Substring(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double w)) return false;
            // A point means kilograms and no point means grams. For example, bytes 0x02, ' ',
            // "01.250", CR, LF give start 2, w = 1.25 and 1250 g, while 0x02, two spaces, "1250g",
            // CR, LF give 1250 g directly.
            double grams = s.Substring(start, end - start).Contains('.') ? w * 1000.0 : w;
            // A null target is replaced by a new ScaleData and handed back through ref. On an
            // existing object, all fields other than the three set below keep their old values.
            if (data == null) data = new ScaleData();
            // Result holds whole grams, rounded by Math.Round's default half-to-even rule, while
            // WeightCurrent keeps the unrounded value in kilograms.
            data.Result = Math.Round(grams);
            data.WeightCurrent = grams / 1000.0;
            data.Flag = 1;
            return true;
        }
    }
}

/*
 * Appends timestamped text lines to log files in the Log folder under the program's init
 * directory, and defines small data classes used elsewhere in the application. Each writer builds
 * its path on every call, creates the Log folder if needed, and swallows errors from the file
 * append itself. UsingInfo_Class keeps counters for the current run and keeps running totals in a
 * 32-byte local.dat file under the common application data folder. LoadDataFromReg reads the
 * stored totals, and StoreDataToReg adds the current run's values to them. DB_Info_Class reads
 * database connection settings from a text file with one value per line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DynamicData;

namespace Common
{
    /// <summary>
    /// Holds only static methods. The path is rebuilt from InitDirectory on every write, so a
    /// changed init directory takes effect on the next call.
    /// </summary>
    public class Logging
    {
        /// <summary>
        /// Очистка лога, выполнить при запуске приложения.
        /// </summary>
        /// <param name="_param">Парамтеры программы.</param>
        public static void StartClear(MainParameters _param)
        {
            // Deletes only logpar.txt, so the other log files written below keep growing across
            // runs. Any failure is ignored, including a null parameter object or a missing
            // directory.
            try
            {
                string filename = Path.Combine(_param.InitDirectory, "Log", "logpar.txt");
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Запись сообщений при исключениях в лог.
        /// </summary>
        /// <param name="_param"></param>
        /// <param name="message"></param>
        /// <param name="location"></param>
        public static void LogCatch(MainParameters _param, string message, string location)
        {
            // Goes through LogFile, so the line has no Inner part, unlike the Exception overload
            // below, which writes to the same LogCatch.txt.
            LogFile(_param, "LogCatch.txt", message, location);
        }

        /// <summary>
        /// Запис Exception в лог.
        /// </summary>
        /// <param name="_param"></param>
        /// <param name="message"></param>
        /// <param name="location"></param>
        public static void LogCatch(MainParameters _param, Exception message, string location)
        {
            DateTime dt = DateTime.Now;
            string filePath = Path.Combine(_param.InitDirectory, "Log");
            // Folder creation sits outside the try, so an error here, such as missing write
            // permission, reaches the caller. Only the append below is guarded.
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath); // Создаём папку своими руками
            }

            try
            {
                // Line layout: a leading space, the short date, the long time, a comma, the
                // location in parentheses, the message, then Inner: followed by the inner
                // exception's message or the word null. Placeholders start at {1}, so the leading
                // 0 argument never appears in the text.
                File.AppendAllText(Path.Combine(filePath, "LogCatch.txt"),
                                   String.Format(" {1} {2},({5}) {3} Inner:{4}\r\n", 0,
                                                 dt.ToShortDateString(),
                                                 dt.ToLongTimeString(), message.Message,
                                                 message.InnerException != null ? message.InnerException.Message : "null",
                                                 location));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Запис Exception в лог HIK.
        /// </summary>
        /// <param name="_param"></param>
        /// <param name="message"></param>
        /// <param name="location"></param>
        public static void LogHikCatch(MainParameters _param, Exception message, string location)
        {
            DateTime dt = DateTime.Now;
            string filePath = Path.Combine(_param.InitDirectory, "Log");
            // Same folder handling as LogCatch. Only the target file differs.
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath); // Создаём папку своими руками
            }

            try
            {
                // Same layout as the LogCatch exception line, but appended to LogHikCatch.txt.
                File.AppendAllText(Path.Combine(filePath, "LogHikCatch.txt"),
                                   String.Format(" {1} {2},({5}) {3} Inner:{4}\r\n", 0,
                                                 dt.ToShortDateString(),
                                                 dt.ToLongTimeString(), message.Message,
                                                 message.InnerException != null ? message.InnerException.Message : "null",
                                                 location));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Запись сообщений при работе HIK в лог.
        /// </summary>
        /// <param name="_param"></param>
        /// <param name="message"></param>
        /// <param name="location"></param>
        public static void LogHikCatch(MainParameters _param, string message, string location)
        {
            // String form through LogFile, with no Inner part, appended to the same
            // LogHikCatch.txt as the Exception overload.
            LogFile(_param, "LogHikCatch.txt", message, location);
        }

        /// <summary>
        /// Запись сообщений при работе с SQL в лог.
        /// </summary>
        /// <param name="_param"></param>
        /// <param name="message"></param>
        /// <param name="location"></param>
        public static void LogSqlCatch(MainParameters _param, string message, string location)
        {
            // String form through LogFile, appended to LogSqlCatch.txt.
            LogFile(_param, "LogSqlCatch.txt", message, location);
        }

        /// <summary>
        /// Запись Exception в лог SQL.
        /// </summary>
        /// <param name="_param"></param>
        /// <param name="message"></param>
        /// <param name="location"></param>
        public static void LogSqlCatch(MainParameters _param, Exception message, string location)
        {
            DateTime dt = DateTime.Now;
            string filePath = Path.Combine(_param.InitDirectory, "Log");
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath); // Создаём папку своими руками
            }

            try
            {
                // Unlike the LogCatch layout, there is no leading space, and the message is
                // followed by a semicolon and "Inner" with no colon. The result reads: date
                // time,(location) message; Inner null.
                File.AppendAllText(Path.Combine(filePath, "LogSqlCatch.txt"),
                                   String.Format("{1} {2},({5}) {3}; Inner {4}\r\n", 0, dt.ToShortDateString(),
                                                 dt.ToLongTimeString(), message.Message,
                                                 message.InnerException != null ? message.InnerException.Message : "null",
                                                 location));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Extends the SQL exception line with the caller's condition text, appended after a final
        /// semicolon. It writes to the same LogSqlCatch.txt as the other SQL overloads.
        /// </summary>
        public static void LogSqlCatch(MainParameters _param, Exception message, string condition, string location)
        {
            DateTime dt = DateTime.Now;
            string filePath = Path.Combine(_param.InitDirectory, "Log");
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath); // Создаём папку своими руками
            }

            try
            {
                // Argument 6 is the condition, so the line ends as "...; Inner null; condition"
                // when there is no inner exception.
                File.AppendAllText(Path.Combine(filePath, "LogSqlCatch.txt"),
                                   String.Format("{1} {2},({5}) {3}; Inner {4}; {6}\r\n", 0,
                                                 dt.ToShortDateString(),
                                                 dt.ToLongTimeString(), message.Message,
                                                 message.InnerException != null ? message.InnerException.Message
                                                 : "null", location, condition));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Запись сообщений в файл лога.
        /// </summary>
        /// <param name="_param"></param>
        /// <param name="mfile"></param>
        /// <param name="message"></param>
        /// <param name="location"></param>
        public static void LogFile(MainParameters _param, string mfile, string message, string location)
        {
            // Shared writer for every string-message overload, so changing its format changes
            // LogCatch, LogHikCatch and LogSqlCatch string lines at once.
            DateTime dt = DateTime.Now;
            string filePath = Path.Combine(_param.InitDirectory, "Log");
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath); // Создаём папку своими руками
            }

            try
            {
                // Layout: short date, long time, a comma, the location in parentheses, then the
                // message, e.g. date time,(Open) text.
                File.AppendAllText(Path.Combine(filePath, mfile),
                                   String.Format("{1} {2},({4}) {3}\r\n", 0, dt.ToShortDateString(),
                                                 dt.ToLongTimeString(), message, location));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same output as the overload above, but takes the directory as a string, so it needs no
        /// MainParameters instance.
        /// </summary>
        public static void LogFile(string initDir, string mfile, string message, string location)
        {
            DateTime dt = DateTime.Now;
            string filePath = Path.Combine(initDir, "Log");
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath); // Создаём папку своими руками
            }

            try
            {
                File.AppendAllText(Path.Combine(filePath, mfile),
                                   String.Format("{1} {2},({4}) {3}\r\n", 0, dt.ToShortDateString(),
                                                 dt.ToLongTimeString(), message, location));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Запись сообщения в лог об отправляемых данных на принтер.
        /// </summary>
        /// <param name="_param"></param>
        /// <param name="dta">Отправляемые данные.</param>
        /// <param name="Location">Метод отправки.</param>
        public static void LogSending(MainParameters _param, byte[] dta, string Location)
        {
            // The null check is absent, and the foreach runs outside the try, so a null array
            // throws to the caller. Each byte becomes two uppercase hex digits with no separator:
            // bytes 0x1B and 0x02 give "1B02".
            string message = "";
            foreach (byte t in dta)
            {
                message += $"{t:X2}";
            }

            // The message already ends in CRLF and the format adds another, so each entry in the
            // file is followed by an empty line.
            message += "\r\n";
            DateTime dt = DateTime.Now;
            string filePath = Path.Combine(_param.InitDirectory, "Log");
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath); // Создаём папку своими руками
            }

            try
            {
                // Written to testlog.txt in the order date, time, (location), then the hex text
                // after a colon.
                File.AppendAllText(Path.Combine(filePath, "testlog.txt"),
                                   String.Format("{0} {1} ({3}): {2}\r\n", dt.ToShortDateString(),
                                                 dt.ToLongTimeString(), message, Location));
            }
            catch (Exception)
            {
            }
        }
    }

    public class Weigth
    {
        public int data1 = 0;
        public int data2 = 0;
    }

    /// <summary>
    /// Each counter comes in two parts: Start* values loaded from local.dat and Current* values for
    /// this run. StoreDataToReg adds the Current* values to the totals it reads from the file, not
    /// to this object's Start* fields.
    /// </summary>
    public class UsingInfo_Class
    {
        /// <summary>
        /// Время начала работы с текущем состоянии приложения.
        /// </summary>
        public DateTime StartMeasureTime = DateTime.Now;

        /// <summary>
        /// Время работы за предыдущие запуски программы.
        /// </summary>
        public TimeSpan StartUsageTime = new TimeSpan(0);

        /// <summary>
        /// Время работы в текущем запуске программы.
        /// </summary>
        public TimeSpan CurrentUsageTime = new TimeSpan(0);

        /// <summary>
        /// Накулумированное количество измерений за предыдущие запуски программы.
        /// </summary>
        public long StartMeasureCount = 0;

        /// <summary>
        /// Накулумированное количество ошибочных измерений за предыдущие запуски программы.
        /// </summary>
        public long StartMeasureError = 0;

        /// <summary>
        /// Накопленное количество физических изделий, через которые прошел лазер.
        /// Шк линейка не содержит датчика измерении длины, используем косвенные оценки 
        /// (длина = tG*Speed).
        /// </summary>
        public long StartWorkLength = 0;

        /// <summary>
        /// Количество измерений в текущем запуске программы.
        /// </summary>
        public long CurrentMeasureCount = 0;

        /// <summary>
        /// Количество ошибочных измерений в текущем запуске программы.
        /// </summary>
        public long CurrentMeasureError = 0;

        /// <summary>
        /// Количество физических изделий, через которые прошел лазер.
        /// Шк линейка не содержит датчика измерении длины, используем косвенные оценки 
        /// (длина = tG*Speed).
        /// </summary>
        public long CurrentWorkLength = 0;

        /// <summary>
        /// Загружаем данные из файла local.dat в общей папке приложений.
        /// </summary>
        /// <returns></returns>
        public static UsingInfo_Class LoadDataFromReg(MainParameters mParam)
        {
            // Creates the WLine_V8 folder here, so a later StoreDataToReg can write local.dat
            // without checking for the folder itself.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                       "WLine_V8");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string mfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                        "WLine_V8", "local.dat");
            if (File.Exists(mfile))
            {
                // A read error here is not caught by this method. When called from StoreDataToReg,
                // that method's try catches it and returns false.
                byte[] buf = File.ReadAllBytes(mfile);
                // The file holds four 8-byte integers in the machine's byte order, at offsets 0,
                // 8, 16 and 24: usage time in ticks, measure count, error count and work length.
                // Bytes past 32 are ignored.
                if (buf.Length >= 32)
                {
                    UsingInfo_Class ui_class = new UsingInfo_Class
                    {
                        StartUsageTime = new TimeSpan(BitConverter.ToInt64(buf, 0)),
                        StartMeasureCount = BitConverter.ToInt64(buf, 8),
                        StartMeasureError = BitConverter.ToInt64(buf, 16),
                        StartWorkLength = BitConverter.ToInt64(buf, 24)
                    };
                    return ui_class;
                }
            }
            else
            {
                return new UsingInfo_Class();
            }

            // Reached when the file exists but holds fewer than 32 bytes. That case, like a
            // missing file, yields zeroed totals.
            return new UsingInfo_Class();
        }

        /// <summary>
        /// Записывает накопленные значения в файл local.dat.
        /// </summary>
        /// <param name="mParam"></param>
        /// <param name="ui_data"></param>
        /// <returns></returns>
        public static bool StoreDataToReg(MainParameters mParam, UsingInfo_Class ui_data)
        {
            try
            {
                // Re-reads the file on every save, so the stored totals, not any previously loaded
                // object, are the base for the sums below.
                UsingInfo_Class ui_alldata = LoadDataFromReg(mParam);
                if (ui_alldata == null)
                {
                    ui_alldata = new UsingInfo_Class();
                }

                string mfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                            "WLine_V8", "local.dat");
                byte[] buf_out = new byte[32];
                // Each slot gets the stored total plus this run's value: a stored count of 100 and
                // CurrentMeasureCount of 5 write 105. Saving again with the same current values
                // adds 5 again, giving 110, unless Clear has reset them in between.
                Buffer.BlockCopy(BitConverter.GetBytes(ui_alldata.StartUsageTime.Ticks + ui_data.CurrentUsageTime.Ticks), 0, buf_out, 0, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(ui_alldata.StartMeasureCount + ui_data.CurrentMeasureCount), 0, buf_out, 8, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(ui_alldata.StartMeasureError + ui_data.CurrentMeasureError), 0, buf_out, 16, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(ui_alldata.StartWorkLength + ui_data.CurrentWorkLength), 0, buf_out, 24, 8);
                // WriteAllBytes replaces the whole file with exactly 32 bytes.
                File.WriteAllBytes(mfile, buf_out);
                return true;
            }
            catch
            {
                // Any failure, including a read error from LoadDataFromReg or a write error, is
                // reported only through the false result.
                return false;
            }
        }

        /// <summary>
        /// Every call counts one measurement, and it also counts an error when isNotError is false.
        /// The result is always true.
        /// </summary>
        public bool AddMeasure(bool isNotError)
        {
            CurrentMeasureCount++;
            if (!isNotError)
                CurrentMeasureError++;
            return true;
        }

        /// <summary>
        /// Resets only the Current* values and restarts StartMeasureTime. The Start* totals loaded
        /// from the file are kept.
        /// </summary>
        public void Clear()
        {
            CurrentMeasureCount = 0;
            CurrentMeasureError = 0;
            CurrentUsageTime = new TimeSpan(0);
            CurrentWorkLength = 0;
            StartMeasureTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Connection settings. Load fills Server, DBase, Login, PWD and DBType from a file. The
    /// remaining fields keep their defaults until assigned.
    /// </summary>
    public class DB_Info_Class : ICloneable
    {
        /// <summary>
        /// Название сервера, порт сервера для PgSql
        /// </summary>
        public string Server = "";

        /// <summary>
        /// База данных, для SQLITE выступает как местоположение файла БД.
        /// </summary>
        public string DBase = "";
        /// <summary>
        /// Load never sets this field, but Compare includes it.
        /// </summary>
        public string LocalDBase = "";

        /// <summary>
        /// Логин пользователя.
        /// </summary>
        public string Login = "";

        /// <summary>
        /// Пароль пользователя.
        /// </summary>
        public string PWD = "";

        /// <summary>
        /// Тип базы данных: MSSQL, PGSQL, MYSQL, SQLITE.
        /// </summary>
        public string DBType = "MSSQL";

        /// <summary>
        /// Типа БД free memory, clear messages.
        /// </summary>
        public int GS_FreeType = 0;
        public string Message = "";

        public string Version = "";

        /// <summary>
        /// Типа БД updata message.
        /// </summary>
        public int DbUpdateTime = 2;
        public int DbClearTime = 0;
        public int GS_Store = 1;
        /// <summary>
        /// Not part of Compare, so a change in connection state alone does not make two objects
        /// differ.
        /// </summary>
        public bool isConnected = false;

        public bool Compare(DB_Info_Class test)
        {
            // A null argument counts as equal. String comparisons are case-sensitive, and Message,
            // Version and isConnected are not compared.
            if (test == null) return true;
            if (DBase != test.DBase) return false;
            if (Server != test.Server) return false;
            if (LocalDBase != test.LocalDBase) return false;
            if (Login != test.Login) return false;
            if (PWD != test.PWD) return false;
            if (DBType != test.DBType) return false;
            if (GS_FreeType != test.GS_FreeType) return false;
            if (DbUpdateTime != test.DbUpdateTime) return false;
            if (DbClearTime != test.DbClearTime) return false;
            if (GS_Store != test.GS_Store) return false;
            return true;
        }

        /// <summary>
        /// Загружаем параметры подключения к БД
        /// </summary>
        /// <param name="filename">Имя файла с параметрами.</param>
        /// <returns></returns>
        public static DB_Info_Class Load(string filename)
        {
            DB_Info_Class db_class = new DB_Info_Class();
            // A missing file gives null rather than a default object, so callers must handle null.
            if (!File.Exists(filename))
            {
                return null;
            }

            string[] lines = File.ReadAllLines(filename);
            // Server, database, login and password lines are required, so fewer than four lines
            // gives null. A fifth line, DBType, is optional and otherwise stays MSSQL.
            if (lines.Length < 4)
            {
                return null;
            }

            if (lines.Length > 0)
            {
                // Each value is the first token of its trimmed line, cut at a space or semicolon.
                // For example, "srv01;main db" gives "srv01", so no value can contain either
                // character.
                db_class.Server = lines[0].Trim().Split(new char[] { ' ', ';' })[0];
            }

            if (lines.Length > 1)
            {
                db_class.DBase = lines[1].Trim().Split(new char[] { ' ', ';' })[0];
            }

            if (lines.Length > 2)
            {
                db_class.Login = lines[2].Trim().Split(new char[] { ' ', ';' })[0];
            }

            if (lines.Length > 3)
            {
                db_class.PWD = lines[3].Trim().Split(new char[] { ' ', ';' })[0];
            }

            if (lines.Length > 4)
            {
                db_class.DBType = lines[4].Trim().Split(new char[] { ' ', ';' })[0];
            }

            // The check ignores case, but the stored text keeps the file's case: "pgsql" stays
            // "pgsql". Any other value, such as "ORACLE", is replaced by "MSSQL".
            if (db_class.DBType.ToUpper() != "MSSQL"
             && db_class.DBType.ToUpper() != "PGSQL"
             && db_class.DBType.ToUpper() != "MYSQL"
             && db_class.DBType.ToUpper() != "SQLITE")
            {
                db_class.DBType = "MSSQL";
            }

            return db_class;
        }

        public object Clone()
        {
            // Memberwise copy. All fields are strings, ints or a bool, so changing a field on the
            // copy does not affect the source.
            return MemberwiseClone();
        }

        public DB_Info_Class Copy()
        {
            return (DB_Info_Class)Clone();
        }
    }

    /// <summary>
    /// Carries a bitmap, a text result and lists of point arrays together. The constructor stores
    /// the given references without copying them, and any of them may be null.
    /// </summary>
    public class Hik_Data
    {
        public Avalonia.Media.Imaging.Bitmap? bmData;
        public string? strData;
        public List<Avalonia.Point[]>? points;

        public Hik_Data(Avalonia.Media.Imaging.Bitmap? _bm, string? _st, List<Avalonia.Point[]>? _pt)
        {
            bmData = _bm;
            strData = _st; points = _pt;
        }
    }

    public class CameraResult
    {
        public string Result = "";
        public int Count = 0;
        public int Error = 0;
        public CameraResult() { }
        /// <summary>
        /// The argument's value is never read. Any call to this overload gives Count 1 and the
        /// fixed Result string.
        /// </summary>
        public CameraResult(bool isTest)
        {
            Count = 1;
            Result = "0104654323456765215jhgcrg93tf#4";
        }

        public CameraResult(string res)
        {
            Count = 1;
            // Removes every "~]" occurrence anywhere in the text. For example, "~]Xabc" becomes
            // "Xabc". A null argument throws.
            Result = res.Replace("~]", "");
        }
    }

    public class DeviceStatus_Class
    {
        public bool isEnable = false;
        public bool isError = false;
    }

    /// <summary>
    /// One enable/error flag pair per device: the camera, three printer roles and the PLK. Every
    /// pair starts out disabled and without error.
    /// </summary>
    public class DeviceStatus
    {
        public DeviceStatus_Class CameraStatus = new DeviceStatus_Class();
        public DeviceStatus_Class PrinterLocalStatus = new DeviceStatus_Class();
        public DeviceStatus_Class PrinterResumeStatus = new DeviceStatus_Class();
        public DeviceStatus_Class PrinterPallettStatus = new DeviceStatus_Class();
        public DeviceStatus_Class PlkStatus = new DeviceStatus_Class();
    }
}

/*
 * Describes the database schema as code. Each static getTable method builds one SQL_TableClass for
 * the SqlTypes value it is given, adds its columns and, for sVer and sRejectCode, seed queries.
 * GetSqlTableList gathers all twenty definitions into one list. Fields carry up to four type
 * spellings and up to four defaults side by side, so one description is built for any SqlTypes
 * value. GetNewDatabaseQueries follows a separate path: it reads a script embedded in the assembly
 * and splits it into statements. Version and Revision feed both the row seeded into sVer and the
 * text GetVersion returns, and nothing here keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace DB_SQL
{
    /// <summary>
    /// Holds only static members, so callers reach everything through the class name. With no
    /// access modifier it is internal to its assembly.
    /// </summary>
    class SQL_Base_Class
    {
        //Версия для контроля выполнения запросов
        public const int Version = 5; // Основная версия
        /// <summary>
        /// Together with Version this forms the text GetVersion returns and the values getTableVer
        /// seeds; 5 and 19 give "V5.19" and a seed row of (5, 19).
        /// </summary>
        public const int Revision = 19;

        /// <summary>
        /// The statements that make a new, empty database readable by DB_Init (DB_SQL/NewDatabase),
        /// one per line of the shipped script.
        /// </summary>
        public static List<string> GetNewDatabaseQueries(SqlTypes sqlTypes)
        {
            // Statements are kept in the order they appear in the script; a new list is built on
            // every call.
            List<string> queries = new List<string>();
            // The resource name comes from the enum member's name through ToString, so a member
            // named X looks up "NewDatabase.X.sql". The match is exact, so the embedded file's
            // manifest name must agree character for character.
            using var stream = typeof(SQL_Base_Class).Assembly.GetManifestResourceStream($"NewDatabase.{sqlTypes}.sql");
            // GetManifestResourceStream gives null when no resource of that name is embedded, and
            // the empty list is then the result. A missing script therefore shows up as zero
            // statements, not as an exception.
            if (stream == null) return queries;
            // Both using declarations dispose at method end, and disposing the reader also closes
            // the stream. StreamReader detects a byte order mark and otherwise reads UTF-8.
            using var reader = new System.IO.StreamReader(stream);
            string? line;
            // One line is one statement, so a statement spread over several lines becomes several
            // separate entries. The script must keep each statement on a single line.
            while ((line = reader.ReadLine()) != null)
            {
                // Trimming first lets indented "--" lines and whitespace-only lines be recognised
                // below. It also removes trailing spaces so the semicolon strip reaches the real
                // end of the statement.
                line = line.Trim();
                // Blank lines and lines starting with "--" are skipped, and TrimEnd removes every
                // trailing semicolon, so "  DROP TABLE t;;  " becomes "DROP TABLE t". A "--"
                // comment written after code on the same line stays part of the statement, and so
                // does a semicolon that comes before it.
                if (line != "" && !line.StartsWith("--")) queries.Add(line.TrimEnd(';'));
            }
            return queries;
        }

        //Пледоставляем список таблиц для создания в базе данных
        public static List<SQL_TableClass> GetSqlTableList(SqlTypes sqlTypes)
        {
            // Builds all twenty table definitions afresh, each with the same sqlTypes value, with
            // sVer last. A getTable method not listed here is not part of the result, so a new
            // table needs both a method and an entry in this list.
            List<SQL_TableClass> Udemanlist = new List<SQL_TableClass>
            {
                getTableShilds(sqlTypes),
                getTableFields(sqlTypes),
                getTableImage(sqlTypes),
                getTableProduction(sqlTypes),
                getTablePrinter(sqlTypes),
                getTableOrders(sqlTypes),
                getTableCripto(sqlTypes),
                getTableResults(sqlTypes),
                getTablePrints(sqlTypes),
                getTableBoxes(sqlTypes),
                getTableReject(sqlTypes),
                getTableRejectCode(sqlTypes),
                getTableOrganization(sqlTypes),
                getTableLines(sqlTypes),
                getTableOperators(sqlTypes),
                getTableBoxCodes(sqlTypes),
                getTablePallett(sqlTypes),
                getTableDMatrix(sqlTypes),
                getTableGFonts(sqlTypes),
                getTableVer(sqlTypes)
            };
            // Returned directly with no caching, so every call yields new SQL_TableClass objects
            // that callers may change freely.
            return Udemanlist;
        }
            /// <summary>
            /// The version table: two integer columns plus seed queries that replace whatever rows
            /// it holds with the current Version and Revision.
            /// </summary>
            public static SQL_TableClass getTableVer(SqlTypes sqlTypes)
        {
            // All twenty tables in this file pass "id" as the second constructor argument, and
            // none adds a field named id through AddFileld.
            SQL_TableClass _recordStructur = new SQL_TableClass("sVer", "id", sqlTypes);

            // Four-argument field form: one type string, a null rule and one default, used for
            // every INT column in this file. The default 0 only applies when an insert omits the
            // column; the seed insert below sets both columns explicitly.
            _recordStructur.AddFileld(new SQL_FieldClass("Version", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Revision", "INT", "NOT NULL", "0"));

            // The delete must come before the insert. Without it each run of these queries would
            // add another row, and sVer would accumulate one version row per run.
            _recordStructur.AddQuery("delete from sVer");
            // Interpolated from the constants when the definition is built, so Version 5 and
            // Revision 19 give "insert into sVer (Version, Revision) values (5,19)". Raising
            // either constant changes what the next run of the seed writes.
            _recordStructur.AddQuery($"insert into sVer (Version, Revision) values ({Version},{Revision})");

            return _recordStructur;
        }
        /// <summary>
        /// Label table: a name, a PrinterID number, two pairs of integer sizes (SizeXmm/SizeYmm and
        /// SizeXpt/SizeYpt), Gap and an isUse flag.
        /// </summary>
        public static SQL_TableClass getTableShilds(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sShilds", "id", sqlTypes);
            // Seven-argument field form: four type strings side by side, then the null rule and
            // one shared default. Text columns default to '', an empty SQL string literal with its
            // quotes, so an insert that omits them stores an empty string.
            _recordStructur.AddFileld(new SQL_FieldClass("ShildName", "TEXT", "TEXT", "VARCHAR(1000)", "VARCHAR(1000)", "NOT NULL", "''"));
            // PrinterID defaults to 1, not 0, so a row inserted without it gets the value 1.
            _recordStructur.AddFileld(new SQL_FieldClass("PrinterID", "INT", "NOT NULL", "1"));
            _recordStructur.AddFileld(new SQL_FieldClass("SizeXmm", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("SizeYmm", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("SizeXpt", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("SizeYpt", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Gap", "INT", "NOT NULL", "0"));
            // isUse defaults to 1 in every table that has it, so new rows start with the flag set
            // unless the insert says otherwise.
            _recordStructur.AddFileld(new SQL_FieldClass("isUse", "INT", "NOT NULL", "1"));
            return _recordStructur;
        }
        /// <summary>
        /// Each row carries a ShildNum number, an isUse flag, Type and Addin numbers, integer
        /// position and size columns x, y, w, h, an Angle, format and font settings and a content
        /// text.
        /// </summary>
        public static SQL_TableClass getTableFields(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sFields", "id", sqlTypes);
            _recordStructur.AddFileld(new SQL_FieldClass("FieldName", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("ShildNum", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUse", "INT", "NOT NULL", "1"));
            _recordStructur.AddFileld(new SQL_FieldClass("Type", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Addin", "INT", "NOT NULL", "0")); // Значение PLU, GTIN, Otlegs
            _recordStructur.AddFileld(new SQL_FieldClass("x", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("y", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("w", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("h", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Angle", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("sFormat", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("sFontSize", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("sFontName", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            // content is the widest column here. It is NVARCHAR(MAX) and TEXT in the first two
            // slots but VARCHAR(4000) in the last two, so its capacity depends on which type
            // spelling ends up in use.
            _recordStructur.AddFileld(new SQL_FieldClass("content", "NVARCHAR(MAX)", "TEXT", "VARCHAR(4000)", "VARCHAR(4000)", "NOT NULL", "''"));

            return _recordStructur;
        }

        /// <summary>
        /// Stores files as rows of a fileName plus the raw binary data in the following column.
        /// </summary>
        public static SQL_TableClass getTableImage(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sImage", "id", sqlTypes);
            _recordStructur.AddFileld(new SQL_FieldClass("fileName", "TEXT", "TEXT", "VARCHAR(500)", "VARCHAR(500)", "NOT NULL", "''"));
            // Types only, with an empty null rule and no default, unlike every text and integer
            // column here. Binary data is therefore never forced to a default value.
            _recordStructur.AddFileld(new SQL_FieldClass("imgData", "IMAGE", "IMAGE", "MEDIUMBLOB", "BYTEA", "", ""));
            return _recordStructur;
        }
        /// <summary>
        /// Product table: names and captions, three label numbers, GTIN and PLu codes, integer
        /// measures and flags, fifteen generic text fields and certificate and registration texts.
        /// </summary>
        public static SQL_TableClass getTableProduction(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sProduction", "id", sqlTypes);
            // Text widths differ per slot. NVARCHAR(MAX) and TEXT set no small limit, while the
            // last two slots cap ProdName at 200, so 200 is the length to keep within if the value
            // must fit under every spelling.
            _recordStructur.AddFileld(new SQL_FieldClass("ProdName", "NVARCHAR(MAX)", "TEXT", "VARCHAR(200)", "VARCHAR(200)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("NameForShild", "NVARCHAR(MAX)", "TEXT", "VARCHAR(200)", "VARCHAR(200)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Caption", "NVARCHAR(MAX)", "TEXT", "VARCHAR(200)", "VARCHAR(200)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Compound", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUse", "INT", "NOT NULL", "1"));
            _recordStructur.AddFileld(new SQL_FieldClass("Comment", "NVARCHAR(MAX)", "TEXT", "VARCHAR(1000)", "VARCHAR(1000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("LineID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("ShildNum", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("ShildResumeID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("ShildPalletID", "INT", "NOT NULL", "0"));
            // GTIN and GTIN_2 have a width of 20 in every slot that gives one, so a code longer
            // than 20 characters does not fit under those spellings.
            _recordStructur.AddFileld(new SQL_FieldClass("GTIN", "varchar(20)", "TEXT", "VARCHAR(20)", "VARCHAR(20)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("GTIN_2", "varchar(20)", "TEXT", "VARCHAR(20)", "VARCHAR(20)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("PLu", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Pref", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Price", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Tare", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("BoxTare", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("DaysOfOut", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Code1C", "NVARCHAR(50)", "TEXT", "VARCHAR(50)", "VARCHAR(50)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUseQS", "INT", "NOT NULL", "1"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUseUuid", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("FixWeight", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("FixBoxWeight", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("WinMax", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("WinMin", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isNotCheckBarCode", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isStaticMeasure", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("ProductLength", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("LineVelocity", "INT", "NOT NULL", "0")); // Скорость линии
            _recordStructur.AddFileld(new SQL_FieldClass("CameraPosition", "INT", "NOT NULL", "0")); // Положение камеры на линии

            // Field1 to Field15 are identical generic text columns. Adding another one means one
            // more line with the same four types, null rule and default.
            _recordStructur.AddFileld(new SQL_FieldClass("Field1", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field2", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field3", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field4", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field5", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));

            _recordStructur.AddFileld(new SQL_FieldClass("Field6", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field7", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field8", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field9", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field10", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));

            _recordStructur.AddFileld(new SQL_FieldClass("Field11", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field12", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field13", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field14", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field15", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2000)", "VARCHAR(2000)", "NOT NULL", "''"));

            // SertDate is stored as text like the other certificate values, so no date default or
            // date conversion applies to it.
            _recordStructur.AddFileld(new SQL_FieldClass("SertDate", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));

            _recordStructur.AddFileld(new SQL_FieldClass("SertName", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));

            _recordStructur.AddFileld(new SQL_FieldClass("SertNum", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));

            _recordStructur.AddFileld(new SQL_FieldClass("Tnvd", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));


            _recordStructur.AddFileld(new SQL_FieldClass("VSD", "TEXT", "TEXT", "VARCHAR(160)", "VARCHAR(160)", "NOT NULL", "''"));

            // GSP and INN use TEXT in all four slots, with no width limit. The sOrganization
            // columns of the same names are VARCHAR(100) in the sized slots.
            _recordStructur.AddFileld(new SQL_FieldClass("GSP", "TEXT", "TEXT", "TEXT", "TEXT", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("INN", "TEXT", "TEXT", "TEXT", "TEXT", "NOT NULL", "''"));

  return _recordStructur;
        }

        /// <summary>
        /// Printer table: LineID, name, model and address as text, integer print settings and an
        /// isUse flag.
        /// </summary>
        public static SQL_TableClass getTablePrinter(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sPrinter", "id", sqlTypes);
            _recordStructur.AddFileld(new SQL_FieldClass("LineID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("printerName", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("printerModel", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("PrinterIP", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            // resolution, Speed, Density, Direction and Action all default to 0, so a row inserted
            // with only its texts stores zeros for them.
            _recordStructur.AddFileld(new SQL_FieldClass("resolution", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Speed", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Density", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Direction", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Action", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUse", "INT", "NOT NULL", "1"));

            return _recordStructur;
        }

        /// <summary>
        /// Order table: planned totals and per-box and per-pallet sizes, running counters for
        /// collected items, boxes and pallets, state flags, two dates, customer and serial texts,
        /// five generic fields and batch details.
        /// </summary>
        public static SQL_TableClass getTableOrders(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sOrders", "id", sqlTypes);
            _recordStructur.AddFileld(new SQL_FieldClass("OrderNum", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("LineID", "INT", "NOT NULL", "0"));//ID линии
            // ListLines is the only text column in this method given by the four-argument form. It
            // is TEXT for every type, so no slot gives it a width limit.
            _recordStructur.AddFileld(new SQL_FieldClass("ListLines", "TEXT", "NOT NULL", "''")); // Список линий для приготовления заказа - многолинейность
            _recordStructur.AddFileld(new SQL_FieldClass("OrderName", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Production", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("WeigthTotal", "INT", "NOT NULL", "0")); //Общий веc заказа
            _recordStructur.AddFileld(new SQL_FieldClass("BoxTotal", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("WeigthBox", "INT", "NOT NULL", "0")); //Вес коробки
            _recordStructur.AddFileld(new SQL_FieldClass("ItemsInBox", "INT", "NOT NULL", "0")); // Кол-во штучек в коробке
            _recordStructur.AddFileld(new SQL_FieldClass("WeightPallett", "INT", "NOT NULL", "0")); //Вес паллеты
            _recordStructur.AddFileld(new SQL_FieldClass("BoxInPallett", "INT", "NOT NULL", "0")); //Кол-во коробок в паллете
            _recordStructur.AddFileld(new SQL_FieldClass("StorLife", "INT", "NOT NULL", "0")); //Срои хранения суток
            _recordStructur.AddFileld(new SQL_FieldClass("WeigthCurrent", "INT", "NOT NULL", "0")); //устарело
            _recordStructur.AddFileld(new SQL_FieldClass("ItemsCount", "INT", "NOT NULL", "0")); //Кол-во собранной продукции в заказе
            _recordStructur.AddFileld(new SQL_FieldClass("BoxCount", "INT", "NOT NULL", "0")); //кол-во собранных коробок в заказе
            _recordStructur.AddFileld(new SQL_FieldClass("PallettCount", "INT", "NOT NULL", "0")); //кол-во  собранных паллет в заказе
            _recordStructur.AddFileld(new SQL_FieldClass("ItemsBoxCount", "INT", "NOT NULL", "0")); //Кол-во собранной продукции в коробке
            _recordStructur.AddFileld(new SQL_FieldClass("BoxPallettCount", "INT", "NOT NULL", "0")); //кол-во собранных коробок в паллете 
            _recordStructur.AddFileld(new SQL_FieldClass("ItemsPallettCount", "INT", "NOT NULL", "0")); //Кол-во собранной продукции в паллете
            _recordStructur.AddFileld(new SQL_FieldClass("isUseOrderDate", "INT", "NOT NULL", "0")); // Использовать дату производста заказа
            _recordStructur.AddFileld(new SQL_FieldClass("inWork", "INT", "NOT NULL", "0")); // Использовать текущий заказ
            _recordStructur.AddFileld(new SQL_FieldClass("isPrint", "INT", "NOT NULL", "0")); // Заказ отпечатан
            _recordStructur.AddFileld(new SQL_FieldClass("isClosed", "INT", "NOT NULL", "0"));  // – Закрыт
            _recordStructur.AddFileld(new SQL_FieldClass("isUse", "INT", "NOT NULL", "1")); //  не удалять ничего!
            _recordStructur.AddFileld(new SQL_FieldClass("isUseScale", "INT", "NOT NULL", "1")); // Использовать Компаратор - необходимо для регулировки
            _recordStructur.AddFileld(new SQL_FieldClass("isUsePrinterLocal", "INT", "NOT NULL", "1")); // Использовать локальный принтер карандаша, если нет доступа к основному
            // Ten-argument form: four type strings, the null rule, then four defaults in the same
            // order as the types: GetDate(), CURRENT_DATE, NOW() and current_timestamp. The
            // database fills the date when an insert omits the column.
            _recordStructur.AddFileld(new SQL_FieldClass("OrderDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp")); // Дата производста заказа
            _recordStructur.AddFileld(new SQL_FieldClass("Customer", "NVARCHAR(100)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Serial", "NVARCHAR(100)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("ItemsInPallett", "INT", "NOT NULL", "0"));// Количество товара в паллете
            _recordStructur.AddFileld(new SQL_FieldClass("Field1", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2500)", "VARCHAR(2500)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field2", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2500)", "VARCHAR(2500)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field3", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2500)", "VARCHAR(2500)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field4", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2500)", "VARCHAR(2500)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Field5", "NVARCHAR(MAX)", "TEXT", "VARCHAR(2500)", "VARCHAR(2500)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("CustomEAN13", "NVARCHAR(13)", "TEXT", "VARCHAR(13)", "VARCHAR(13)", "NOT NULL", "''")); //  штрих код на короб
            // Batch widths differ: NVARCHAR(100) in the first slot and VARCHAR(20) in the last
            // two. sBoxes also has a Batch column, but as INT, so a value moved between the two
            // tables needs converting.
            _recordStructur.AddFileld(new SQL_FieldClass("Batch", "NVARCHAR(100)", "TEXT", "VARCHAR(20)", "VARCHAR(20)", "NOT NULL", "''"));// Партия - дополнение реквизитов производства
            _recordStructur.AddFileld(new SQL_FieldClass("LastUUID", "INT", "NOT NULL", "0"));
            // CreateDate uses the same type and default spellings as OrderDate, so both start at
            // the insert time unless the insert gives a value.
            _recordStructur.AddFileld(new SQL_FieldClass("CreateDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp")); // Дата сбора заказа, создание записи в БД
            return _recordStructur;
        }

        /// <summary>
        /// One row per code: PLU, LineId and OrderId numbers, GTIN, Serial, the CRIPTO91/92/93/8005
        /// texts, a uuid number, four flags and a creation time.
        /// </summary>
        public static SQL_TableClass getTableCripto(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sCripto", "id", sqlTypes);
            _recordStructur.AddFileld(new SQL_FieldClass("PLU", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("LineId", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrderId", "INT", "NOT NULL", "0"));
            // Widths differ per slot here. GTIN is varchar(20) in the first slot but VARCHAR(50)
            // in the last two, while Serial and CRIPTO91 to CRIPTO93 are wider in the first slot
            // (200) than in the last two (100).
            _recordStructur.AddFileld(new SQL_FieldClass("GTIN", "varchar(20)", "TEXT", "VARCHAR(50)", "VARCHAR(50)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Serial", "varchar(200)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("CRIPTO91", "varchar(200)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("CRIPTO92", "varchar(200)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("CRIPTO93", "varchar(200)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("CRIPTO8005", "varchar(100)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("uuid", "INT", "NOT NULL", "0"));
            // isUsed and isEnable default to 1, while isCheck and isSend default to 0, so a new
            // code row starts enabled and unchecked.
            _recordStructur.AddFileld(new SQL_FieldClass("isUsed", "INT", "NOT NULL", "1"));
            _recordStructur.AddFileld(new SQL_FieldClass("isCheck", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isSend", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isEnable", "INT", "NOT NULL", "1"));
            _recordStructur.AddFileld(new SQL_FieldClass("CodeDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp")); // Дата создания
            return _recordStructur;
        }
        /// <summary>
        /// Result table: PLU, OrderID, CriptoID, weight, a result time, a text OrderDate, line,
        /// box, pallet and staff numbers and an isUsed flag.
        /// </summary>
        public static SQL_TableClass getTableResults(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sResults", "id", sqlTypes);
            _recordStructur.AddFileld(new SQL_FieldClass("PLU", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrderID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("CriptoID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Weigth", "INT", "NOT NULL", "0"));
            // ResultDate is a real date column defaulting to the insert time. OrderDate on the
            // next line is text, so it holds whatever string the writer supplies and sorts as
            // text, not as a date.
            _recordStructur.AddFileld(new SQL_FieldClass("ResultDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrderDate", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''")); // Дата взвешивая число
            _recordStructur.AddFileld(new SQL_FieldClass("LineID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("BoxID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("PallettID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("StaffID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUsed", "INT", "NOT NULL", "1"));
            return _recordStructur;

        }
        /// <summary>
        /// Print table laid out like sResults but with a Quantity column and without CriptoID,
        /// line, box, pallet, staff or isUsed columns.
        /// </summary>
        public static SQL_TableClass getTablePrints(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sPrints", "id", sqlTypes);
            _recordStructur.AddFileld(new SQL_FieldClass("PLU", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrderID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Weigth", "INT", "NOT NULL", "0"));
            // Quantity defaults to 0 like every integer column here, so an insert must supply it
            // for the row to carry a count.
            _recordStructur.AddFileld(new SQL_FieldClass("Quantity", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("ResultDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrderDate", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''")); // Дата взвешивая число

            return _recordStructur;

        }
        /// <summary>
        /// Box table: order, line, product and batch numbers, box number and weight, quantity, the
        /// pallet id and number, three flags and two dates.
        /// </summary>
        public static SQL_TableClass getTableBoxes(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sBoxes", "id", sqlTypes);
            _recordStructur.AddFileld(new SQL_FieldClass("OrderID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("LineID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("ProdId", "INT", "NOT NULL", "0"));
            // Batch is an integer here, while sOrders stores Batch as text.
            _recordStructur.AddFileld(new SQL_FieldClass("Batch", "INT", "NOT NULL", "0"));

            _recordStructur.AddFileld(new SQL_FieldClass("BoxNum", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("WeigthBox", "INT", "NOT NULL", "0"));

            _recordStructur.AddFileld(new SQL_FieldClass("Quantity", "INT", "NOT NULL", "0"));

            _recordStructur.AddFileld(new SQL_FieldClass("PallettId", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("PallettNum", "INT", "NOT NULL", "0"));

            _recordStructur.AddFileld(new SQL_FieldClass("isClosed", "INT", "NOT NULL", "0")); // Не устарело, не трогать!!!   Устарело - Закрыт
            _recordStructur.AddFileld(new SQL_FieldClass("isPrinted", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUsed", "INT", "NOT NULL", "1"));

            // BoxDate and CreateDate share one default, so both hold the insert time unless the
            // insert sets them.
            _recordStructur.AddFileld(new SQL_FieldClass("BoxDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp"));
            _recordStructur.AddFileld(new SQL_FieldClass("CreateDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp"));
            return _recordStructur;

        }
        /// <summary>
        /// This table is named DMatrix without the s prefix the other tables use; queries must use
        /// this exact name.
        /// </summary>
        public static SQL_TableClass getTableDMatrix(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("DMatrix", "id", sqlTypes);

            _recordStructur.AddFileld(new SQL_FieldClass("LineID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Prod", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Party", "INT", "NOT NULL", "0"));

            _recordStructur.AddFileld(new SQL_FieldClass("OrderId", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Cripto", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Box", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("BoxNum", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Pallett", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("PallettNum", "INT", "NOT NULL", "0"));

            // DateWork is text (VARCHAR(30) in the first slot, 100 in the last two), while
            // DateProduction below is an INT, so the two dates are stored in different forms.
            _recordStructur.AddFileld(new SQL_FieldClass("DateWork", "VARCHAR(30)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));

            _recordStructur.AddFileld(new SQL_FieldClass("DateProduction", "INT", "NOT NULL", "0"));
            // Code is NVARCHAR(MAX) and TEXT in the first two slots but VARCHAR(200) in the last
            // two, so longer codes fit only under the first two spellings.
            _recordStructur.AddFileld(new SQL_FieldClass("Code", "NVARCHAR(MAX)", "TEXT", "VARCHAR(200)", "VARCHAR(200)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Weight", "INT", "NOT NULL", "0"));

            // Six flags follow, all defaulting to 0, so a new row starts with every one of them
            // clear.
            _recordStructur.AddFileld(new SQL_FieldClass("isPrinted", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isRead", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isClosed", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isError", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isDeleted", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUpload", "INT", "NOT NULL", "0"));

            _recordStructur.AddFileld(new SQL_FieldClass("CodeDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp"));

            return _recordStructur;

        }


        /// <summary>
        /// Rejected item table: line, product and order ids, a work date as text, a RejectCode
        /// number, three flags, weight, the code text and a reject time.
        /// </summary>
        public static SQL_TableClass getTableReject(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sReject", "id", sqlTypes);

            _recordStructur.AddFileld(new SQL_FieldClass("LineID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("ProductionID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrderID", "INT", "NOT NULL", "0"));

            _recordStructur.AddFileld(new SQL_FieldClass("DateWork", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            // RejectCode takes the same numbers that sRejectCode seeds in its Code column (1 to 9
            // and 128). No link between the two tables is declared in this schema.
            _recordStructur.AddFileld(new SQL_FieldClass("RejectCode", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isRead", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isClosed", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isPrinted", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Weight", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Code", "NVARCHAR(MAX)", "TEXT", "VARCHAR(200)", "VARCHAR(200)", "NOT NULL", "''"));
            // RejectDate defaults to the insert time, while DateWork above stays whatever text the
            // writer gives.
            _recordStructur.AddFileld(new SQL_FieldClass("RejectDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp"));

            return _recordStructur;

        }
        /// <summary>
        /// Lookup table of reject codes and their messages, refilled by the seed queries below each
        /// time they run.
        /// </summary>
        public static SQL_TableClass getTableRejectCode(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sRejectCode", "id", sqlTypes);

            _recordStructur.AddFileld(new SQL_FieldClass("Code", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("Comment", "TEXT", "TEXT", "VARCHAR(1000)", "VARCHAR(1000)", "NOT NULL", "''"));
            // Clearing first makes the seed repeatable. Without it each run would add ten more
            // rows with repeated codes.
            _recordStructur.AddQuery($"delete from sRejectCode");
            // These are interpolated strings with no holes, so the $ has no effect. The messages
            // sit inside SQL string literals, so any apostrophe added to a message must be
            // doubled.
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(1, 'Ошибка чтения штрих-кода DataMatrix!')");
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(2, 'Ошибка: Дублирование кода DataMatrix!')");
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(3, 'Ошибка: GTIN товара и штрих-кода DataMatrix не совпадают!')");
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(4, 'Ошибка: Некорректный вес штрих-кода!')");
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(5, 'Ошибка: Вес за пределами диапазона!')");
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(6, 'Ошибка измерения веса!')");
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(7, 'Ошибка измерения веса, перегруз!')");
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(8, 'Ошибка: Вес ниже предела диапазона!')");
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(9, 'Ошибка: Вес выше предела диапазона!')");
            // Code 128 stands apart from the run 1 to 9, so the codes are not contiguous; a lookup
            // should go by Code value, not by position or range.
            _recordStructur.AddQuery($"INSERT INTO sRejectCode(Code, Comment) values(128, 'Неизвестная ошибка!')");

            return _recordStructur;

        }

        /// <summary>
        /// Organisation table: INN, name, GSP, address, phone, email, comment and an isUse flag. In
        /// the sized slots every text is capped at 100 except address and comment, which are capped
        /// at 1000.
        /// </summary>
        public static SQL_TableClass getTableOrganization(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sOrganization", "id", sqlTypes);

            _recordStructur.AddFileld(new SQL_FieldClass("INN", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrgName", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("GSP", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrgAddress", "TEXT", "TEXT", "VARCHAR(1000)", "VARCHAR(1000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrgTel", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("OrgEmail", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Comment", "TEXT", "TEXT", "VARCHAR(1000)", "VARCHAR(1000)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUse", "INT", "NOT NULL", "1"));

            return _recordStructur;

        }
        /// <summary>
        /// Per-line state: LineID, the current order, box, staff and pallet ids, running weight and
        /// counts, a LineInfo text and the IP_Address, TypeDB, DBase, Login and pwd columns, all
        /// stored as text.
        /// </summary>
        public static SQL_TableClass getTableLines(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sLines", "id", sqlTypes);

            _recordStructur.AddFileld(new SQL_FieldClass("LineID", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("CurrentOrderID", "INT", "NOT NULL", "0")); // Номер заказа
            _recordStructur.AddFileld(new SQL_FieldClass("CurrentBoxID", "INT", "NOT NULL", "0")); // Номер коробки
            _recordStructur.AddFileld(new SQL_FieldClass("CurrentStaffID", "INT", "NOT NULL", "0")); // Сотрудник
            _recordStructur.AddFileld(new SQL_FieldClass("CurrentPallettID", "INT", "NOT NULL", "0")); // Номер паллеты
            _recordStructur.AddFileld(new SQL_FieldClass("CurrentWeight", "INT", "NOT NULL", "0")); // Набрано в коробке produced_weight
            _recordStructur.AddFileld(new SQL_FieldClass("CurrentItemsCnt", "INT", "NOT NULL", "0")); // Набаны штучки в заказе
            _recordStructur.AddFileld(new SQL_FieldClass("CurrentBoxCnt", "INT", "NOT NULL", "0")); // Набраны коробки в заказе
            _recordStructur.AddFileld(new SQL_FieldClass("CurrentPallettCnt", "INT", "NOT NULL", "0")); // Набраны паллеты в заказе
            // LineInfo spells its first type "NVarChar(100)". SQL type names are not
            // case-sensitive, so this is the same type as NVARCHAR(100).
            _recordStructur.AddFileld(new SQL_FieldClass("LineInfo", "NVarChar(100)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("IP_Address", "TEXT", "TEXT", "VARCHAR(50)", "VARCHAR(50)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("TypeDB", "TEXT", "TEXT", "VARCHAR(10)", "VARCHAR(10)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("DBase", "TEXT", "TEXT", "VARCHAR(50)", "VARCHAR(50)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Login", "TEXT", "TEXT", "VARCHAR(50)", "VARCHAR(50)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("pwd", "TEXT", "TEXT", "VARCHAR(50)", "VARCHAR(50)", "NOT NULL", "''"));

            return _recordStructur;

        }
        /// <summary>
        /// Operator table: an AdminCode number, full and short names and a comment, with no isUse
        /// flag unlike most tables here.
        /// </summary>
        public static SQL_TableClass getTableOperators(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sOperators", "id", sqlTypes);

            _recordStructur.AddFileld(new SQL_FieldClass("AdminCode", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("StaffName", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("ShortName", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Comment", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));

            return _recordStructur;

        }
        /// <summary>
        /// Barcode texts per box: BoxId, one column per code format, each empty by default, and a
        /// creation time.
        /// </summary>
        public static SQL_TableClass getTableBoxCodes(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sBoxCodes", "id", sqlTypes);

            _recordStructur.AddFileld(new SQL_FieldClass("BoxId", "INT", "NOT NULL", "0")); // ID Коробки
            _recordStructur.AddFileld(new SQL_FieldClass("EAN13", "varchar(20)", "TEXT", "VARCHAR(20)", "VARCHAR(20)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("ITF14", "varchar(20)", "TEXT", "VARCHAR(20)", "VARCHAR(20)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("GS1_128", "varchar(500)", "TEXT", "VARCHAR(500)", "VARCHAR(500)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("GS1_DataBar", "varchar(500)", "TEXT", "VARCHAR(500)", "VARCHAR(500)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("SSCC", "varchar(100)", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("QRCode", "varchar(500)", "TEXT", "VARCHAR(500)", "VARCHAR(500)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Code_128", "varchar(500)", "TEXT", "VARCHAR(500)", "VARCHAR(500)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("CreateDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp")); // Дата создания

            return _recordStructur;

        }



        /// <summary>
        /// Pallet table: line, order and product ids, pallet number, weight, item and box counts,
        /// three flags and two dates defaulting to the insert time.
        /// </summary>
        public static SQL_TableClass getTablePallett(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sPallett", "id", sqlTypes);

            _recordStructur.AddFileld(new SQL_FieldClass("LineId", "INT", "NOT NULL", "0")); //ID линии
            _recordStructur.AddFileld(new SQL_FieldClass("OrderId", "INT", "NOT NULL", "0")); //ID заявки
            _recordStructur.AddFileld(new SQL_FieldClass("ProdId", "INT", "NOT NULL", "0")); //ID продукта
            _recordStructur.AddFileld(new SQL_FieldClass("PallettNum", "INT", "NOT NULL", "0")); //Номер короба в заказе

            _recordStructur.AddFileld(new SQL_FieldClass("Weight", "INT", "NOT NULL", "0")); //Вес всего упакованных штучек

            _recordStructur.AddFileld(new SQL_FieldClass("ItemsCount", "INT", "NOT NULL", "0")); //Количество штучек в паллете, на момент сборки (изменение количества будет)
            _recordStructur.AddFileld(new SQL_FieldClass("BoxCount", "INT", "NOT NULL", "0")); //Количество упакованных коробок всего
            _recordStructur.AddFileld(new SQL_FieldClass("isClosed", "INT", "NOT NULL", "0")); //Короб закрыт -"упакован полностью"
            _recordStructur.AddFileld(new SQL_FieldClass("isPrinted", "INT", "NOT NULL", "0"));
            _recordStructur.AddFileld(new SQL_FieldClass("isUsed", "INT", "NOT NULL", "1"));

            _recordStructur.AddFileld(new SQL_FieldClass("PallettDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp"));
            _recordStructur.AddFileld(new SQL_FieldClass("CreateDate", "DATETIME", "DATETIME", "DATETIME", "timestamp  with time zone", "NOT NULL", "GetDate()", "CURRENT_DATE", "NOW()", "current_timestamp"));
            return _recordStructur;

        }
        /// <summary>
        /// Font table: fileName, two printer-specific name columns, an isUser flag and the raw font
        /// data.
        /// </summary>
        public static SQL_TableClass getTableGFonts(SqlTypes sqlTypes)
        {
            SQL_TableClass _recordStructur = new SQL_TableClass("sGFonts", "id", sqlTypes);

            _recordStructur.AddFileld(new SQL_FieldClass("fileName", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("TSC_Name", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            _recordStructur.AddFileld(new SQL_FieldClass("Godex_Name", "TEXT", "TEXT", "VARCHAR(100)", "VARCHAR(100)", "NOT NULL", "''"));
            // This flag is spelled isUser, not isUse as in the other tables, so queries must use
            // this exact name; it defaults to 1.
            _recordStructur.AddFileld(new SQL_FieldClass("isUser", "INT", "NOT NULL", "1"));

            // fontData follows the same pattern as imgData in sImage: four binary type strings, an
            // empty null rule and no default.
            _recordStructur.AddFileld(new SQL_FieldClass("fontData", "IMAGE", "IMAGE", "MEDIUMBLOB", "BYTEA", "", ""));
            return _recordStructur;
        }

        /// <summary>
        /// Builds "V" + Version + "." + Revision, so 5 and 19 give "V5.19". Revision is not
        /// zero-padded, so 5 with 2 gives "V5.2", which sorts after "V5.19" when compared as text.
        /// </summary>
        public static string GetVersion()
        {
            return $"V{Version}.{Revision}";
        }

    }
}

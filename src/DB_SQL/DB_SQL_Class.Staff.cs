/*
 * Runs user-table and order-unload queries against whichever engine DBType names, opening a fresh
 * connection per call through OpenConnection and building parameterized commands with Command.
 * Staff reads and the full replacement of sOperators go to the configured database; the unload
 * methods walk UnloadTables, counting an order's rows, writing each table to a semicolon-separated
 * file, or copying the rows into a second database described by Unload_Params. Every public method
 * catches all exceptions, passes the message to onSqlError and returns null or false, so callers
 * see failure only through that value and the event.
 */
using System.Data.Common;
using Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace DB_SQL
{
    /// <summary>
    /// Пользователи (sOperators) и выгрузка задания: одни и те же запросы с параметрами для
    /// MSSQL, PostgreSQL и SQLite через соединение выбранного движка.
    /// </summary>
    public partial class DB_SQL_Class
    {
        /// <summary>Таблицы выгрузки задания и их столбец заказа.</summary>
        private static readonly (string table, string orderColumn)[] UnloadTables =
        {
            ("DMatrix", "OrderId"), ("sReject", "OrderID"), ("sBoxes", "OrderID"), ("sPallett", "OrderId")
        };

        /// <summary>
        /// An engine other than the three listed yields a null connection, which the ?. leaves
        /// unopened and each caller turns into a null or false result; SQLite reads only
        /// LocalDBase, the server engines read Server, DBase, Login and PWD.
        /// </summary>
        private static DbConnection? OpenConnection(SqlTypes type, DB_Info_Class info)
        {
            DbConnection connection = type switch
            {
                SqlTypes.SQLite => new SqliteConnection("Data Source=" + info.LocalDBase),
                SqlTypes.PgSQL => new NpgsqlConnection(new PG_ConnectString(info.Server, info.DBase, info.Login, info.PWD).GetConnectionString(4)),
                SqlTypes.MSSQL => new SqlConnection(new MSSQL_ConnectString(info.Server, info.DBase, info.Login, info.PWD, 0).GetConnectionString(4)),
                _ => null!
            };
            connection?.Open();
            return connection;
        }

        private static DbCommand Command(DbConnection c, string sql, params (string name, object value)[] pars)
        {
            DbCommand cmd = c.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in pars)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = name;
                p.Value = value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        public List<Staff_Class>? GetStaffList()
        {
            try
            {
                using DbConnection? c = OpenConnection(DBType, mParam.mSqlInfo);
                if (c == null) return null;
                List<Staff_Class> list = new List<Staff_Class>();
                using DbDataReader r = Command(c, "select id, AdminCode, StaffName, ShortName, Comment from sOperators order by id").ExecuteReader();
                // NULL text columns arrive as DBNull, whose ToString is empty, so they become
                // empty strings; a NULL id or AdminCode makes Convert throw and the whole result
                // becomes null. LineId is not read from the table: every entry gets the current
                // line from mParam.
                while (r.Read())
                    list.Add(new Staff_Class
                    {
                        ID = Convert.ToInt64(r.GetValue(0)),
                        Permission = Convert.ToInt32(r.GetValue(1)),
                        FullName = r.GetValue(2)?.ToString() ?? "",
                        Login = r.GetValue(3)?.ToString() ?? "",
                        Comment = r.GetValue(4)?.ToString() ?? "",
                        LineId = mParam.LineID
                    });
                return list;
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Заменяет список пользователей в БД списком программы; записи получают свои id.
        /// </summary>
        public bool UpdateStaff(ref List<Staff_Class> staff)
        {
            try
            {
                using DbConnection? c = OpenConnection(DBType, mParam.mSqlInfo);
                if (c == null) return false;
                using DbTransaction t = c.BeginTransaction();
                // The delete and all inserts share one transaction: if anything throws, the
                // transaction is disposed uncommitted and rolled back, so the table keeps its old
                // rows, though staff objects handled before the failure already hold their new
                // ids.
                DbCommand del = Command(c, "delete from sOperators");
                del.Transaction = t;
                del.ExecuteNonQuery();
                foreach (Staff_Class s in staff)
                {
                    DbCommand ins = Command(c, "insert into sOperators (AdminCode, StaffName, ShortName, Comment) values (@a, @n, @s, @c)",
                        ("@a", s.Permission), ("@n", s.FullName ?? ""), ("@s", s.Login ?? ""), ("@c", s.Comment ?? ""));
                    ins.Transaction = t;
                    ins.ExecuteNonQuery();
                    // The new row's id is taken as max(id) inside the same transaction, right
                    // after its own insert, and written back into the caller's object.
                    DbCommand id = Command(c, "select max(id) from sOperators");
                    id.Transaction = t;
                    s.ID = Convert.ToInt64(id.ExecuteScalar());
                }
                t.Commit();
                return true;
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Изделия заказа, чей код (DMatrix.Code) совпадает с отсканированным без учёта
        /// разделителей GS и префикса символики.
        /// </summary>
        public List<Results>? GetInfoFromScannerData(int lineId, long orderId, string scannerData, bool isDeleted)
        {
            try
            {
                using DbConnection? c = OpenConnection(DBType, mParam.mSqlInfo);
                if (c == null) return null;
                // Both the scanned and the stored code pass through NormalizeGs1 and then lose
                // every GS (0x1D) character, so codes that differ only in separators compare
                // equal.
                string Plain(string s) => ShildConverter.BarCodes.NormalizeGs1(s).Replace("\u001D", "");
                string wanted = Plain(scannerData);
                List<Results> found = new List<Results>();
                using DbDataReader r = Command(c, "select id, Prod, OrderId, Weight, LineID, Box, BoxNum, Pallett, PallettNum, Cripto, Code, DateWork from DMatrix where LineID = @l and OrderId = @o and isDeleted = @d",
                    ("@l", lineId), ("@o", (int)orderId), ("@d", isDeleted ? 1 : 0)).ExecuteReader();
                while (r.Read())
                {
                    string code = r.GetValue(10)?.ToString() ?? "";
                    // An empty normalized scan matches nothing, so blank or separator-only input
                    // returns an empty list instead of every row of the order.
                    if (wanted == "" || Plain(code) != wanted) continue;
                    // CameraData keeps the stored code as read, not its normalized form.
                    found.Add(new Results
                    {
                        ID = Convert.ToInt32(r.GetValue(0)), ProdId = Convert.ToInt32(r.GetValue(1)), OrderId = Convert.ToInt32(r.GetValue(2)),
                        Weigth = Convert.ToInt32(r.GetValue(3)), LineId = Convert.ToInt32(r.GetValue(4)), BoxID = Convert.ToInt32(r.GetValue(5)),
                        BoxNum = Convert.ToInt32(r.GetValue(6)), PallettID = Convert.ToInt32(r.GetValue(7)), PallettNum = Convert.ToInt32(r.GetValue(8)),
                        CriptoId = Convert.ToInt32(r.GetValue(9)), CameraData = code, DateWork = r.GetValue(11)?.ToString() ?? ""
                    });
                }
                return found;
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Число записей задания в таблицах выгрузки (коды коробов - по коробам задания).
        /// </summary>
        public Unload_Params? GetUnloadInfo(int orderId)
        {
            try
            {
                using DbConnection? c = OpenConnection(DBType, mParam.mSqlInfo);
                if (c == null) return null;
                // Each count is a separate scalar query on the same connection with the same @id
                // value.
                int Count(string sql) => Convert.ToInt32(Command(c, sql, ("@id", orderId)).ExecuteScalar());
                // sBoxCodes has no order column, so its count takes codes whose BoxId equals the
                // BoxNum of any box of this order.
                return new Unload_Params
                {
                    dMatrix = Count("select count(*) from DMatrix where OrderId = @id"),
                    sReject = Count("select count(*) from sReject where OrderID = @id"),
                    sBoxCodes = Count("select count(*) from sBoxCodes c where exists (select 1 from sBoxes b where b.OrderID = @id and b.BoxNum = c.BoxId)"),
                    sBoxes = Count("select count(*) from sBoxes where OrderID = @id"),
                    sPallett = Count("select count(*) from sPallett where OrderId = @id"),
                };
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Записи задания в файлы DirPath/{имя задания}_{таблица}.{тип}: строка заголовка, затем
        /// значения через ';'.
        /// </summary>
        public bool UnloadDataToFile(int orderId, string orderName, Unload_Params param)
        {
            try
            {
                using DbConnection? c = OpenConnection(DBType, mParam.mSqlInfo);
                // An empty folder path returns false before anything is written; CreateDirectory
                // does nothing when the folder already exists.
                if (c == null || param.DirPath == "") return false;
                Directory.CreateDirectory(param.DirPath);
                // Characters not allowed in file names become '_', e.g. an order named A/7
                // produces files such as A_7_DMatrix.csv.
                string name = string.Concat(orderName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
                // The reader of each pass is disposed before the next table is queried on the same
                // connection.
                foreach (var (table, orderColumn) in UnloadTables)
                {
                    using DbDataReader r = Command(c, $"select * from {table} where {orderColumn} = @id order by id", ("@id", orderId)).ExecuteReader();
                    // The first line holds the column names in reader order; data values are
                    // formatted with the invariant culture so numbers and dates don't depend on
                    // the machine's locale, and a ';' inside a value becomes ',' to keep columns
                    // aligned.
                    List<string> lines = new List<string> { string.Join(";", Enumerable.Range(0, r.FieldCount).Select(r.GetName)) };
                    while (r.Read())
                        lines.Add(string.Join(";", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)?.Replace(";", ","))));
                    // An empty fileType means csv, any other is lower-cased, so TXT gives
                    // A_7_sBoxes.txt; an existing file with that name is overwritten.
                    File.WriteAllLines(Path.Combine(param.DirPath, $"{name}_{table}.{(param.fileType == "" ? "csv" : param.fileType.ToLower())}"), lines);
                }
                return true;
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Записи задания в такие же таблицы другой БД (DBType, DBServer, DBName, DBUser, DBPwd).
        /// </summary>
        public bool UnloadDataToDB(int orderId, Unload_Params param)
        {
            try
            {
                // Engine names are compared after upper-casing, so PgSql selects PostgreSQL; any
                // other text gives Unknown, whose null connection makes the method return false.
                SqlTypes target = param.DBType.ToUpper() switch { "MSSQL" => SqlTypes.MSSQL, "PGSQL" => SqlTypes.PgSQL, "SQLITE" => SqlTypes.SQLite, _ => SqlTypes.Unknown };
                // For an SQLite target DBName is used as the database file path, because
                // OpenConnection reads LocalDBase for that engine.
                DB_Info_Class targetInfo = new DB_Info_Class { Server = param.DBServer, DBase = param.DBName, Login = param.DBUser, PWD = param.DBPwd, LocalDBase = param.DBName };
                using DbConnection? c = OpenConnection(DBType, mParam.mSqlInfo);
                using DbConnection? d = OpenConnection(target, targetInfo);
                if (c == null || d == null) return false;
                foreach (var (table, orderColumn) in UnloadTables)
                {
                    using DbDataReader r = Command(c, $"select * from {table} where {orderColumn} = @id order by id", ("@id", orderId)).ExecuteReader();
                    // The id column, in any letter case, is left out of the insert, so the target
                    // assigns its own ids; the other column names must exist in the target table.
                    List<string> columns = Enumerable.Range(0, r.FieldCount).Select(r.GetName).Where(n => !n.Equals("id", StringComparison.OrdinalIgnoreCase)).ToList();
                    string insert = $"insert into {table} ({string.Join(",", columns)}) values ({string.Join(",", columns.Select((_, i) => "@p" + i))})";
                    while (r.Read())
                        Command(d, insert, columns.Select((col, i) => ("@p" + i, r.GetValue(r.GetOrdinal(col)))).ToArray()).ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                onSqlError?.Invoke(ex.Message);
                return false;
            }
        }
    }
}

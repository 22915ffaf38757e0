using Common;
using DB_SQL;
using Npgsql;

namespace wline.Tests
{
    /// <summary>A new, empty database of one engine: an SQLite file or a PostgreSQL database.</summary>
    public sealed class NewDb : IDisposable
    {
        public const string PgHost = "127.0.0.1";
        public string Engine { get; }
        public string Name { get; }
        private readonly string dir;

        public NewDb(string engine)
        {
            Engine = engine;
            dir = Path.Combine(Path.GetTempPath(), "wline-db-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Name = "wline_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            if (engine == "PGSQL")
            {
                using var c = new NpgsqlConnection($"Host={PgHost};Username=postgres;Password=postgres;Database=postgres");
                c.Open();
                new NpgsqlCommand($"CREATE DATABASE {Name}", c).ExecuteNonQuery();
            }
        }

        /// <summary>The wline.cfg lines that point the program at this database.</summary>
        public string CfgLines => Engine == "PGSQL"
            ? $"SQL_EN=1\nSQL_TYPE=PGSQL\nSQLSERVER={PgHost}\nSQL_DB={Name}\nSQL_LOGIN=postgres\nSQL_PWDR=postgres\nSQL_UPDATETIME=3\n"
            : $"SQL_EN=1\nSQL_TYPE=SQLITE\nSQL_LOCALDB={Path.Combine(dir, "wline.db")}\nSQL_UPDATETIME=3\n";

        public void Apply(MainParameters p)
        {
            p.mCommonParameters.isDataBaseEn = true;
            p.mSqlInfo.DBType = Engine;
            if (Engine == "PGSQL")
            {
                p.mSqlInfo.Server = PgHost; p.mSqlInfo.DBase = Name; p.mSqlInfo.Login = "postgres"; p.mSqlInfo.PWD = "postgres";
            }
            else p.mSqlInfo.LocalDBase = Path.Combine(dir, "wline.db");
        }

        /// <summary>Runs a query straight on the database, for checks the program has no reader for.</summary>
        public object? Scalar(string sql)
        {
            if (Engine == "PGSQL")
            {
                using var c = new NpgsqlConnection($"Host={PgHost};Username=postgres;Password=postgres;Database={Name}");
                c.Open();
                return new NpgsqlCommand(sql, c).ExecuteScalar();
            }
            using var s = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(dir, "wline.db"));
            s.Open();
            var cmd = s.CreateCommand(); cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            NpgsqlConnection.ClearAllPools();
            if (Engine == "PGSQL")
            {
                try
                {
                    using var c = new NpgsqlConnection($"Host={PgHost};Username=postgres;Password=postgres;Database=postgres");
                    c.Open();
                    new NpgsqlCommand($"DROP DATABASE IF EXISTS {Name} WITH (FORCE)", c).ExecuteNonQuery();
                }
                catch { }
            }
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}

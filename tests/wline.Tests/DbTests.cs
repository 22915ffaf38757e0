using Avalonia.Headless.XUnit;
using Common;
using DB_SQL;
using wline.Views;
using Xunit;

namespace wline.Tests
{
    public class DbTests
    {
        const string NoDevices = "ID=1\nSQL_EN=0\nCAMERA_ENABLE=0\nSCREENMODE=1\n";

        [AvaloniaTheory]
        [InlineData("SQLITE")]
        [InlineData("PGSQL")]
        public void DbInit_OnNewDatabase_CreatesSchemaAndLine(string engine)
        {
            using var dir = new LineFolder(NoDevices);
            using var db = new NewDb(engine);
            var w = new MainWindow();
            var p = new MainParameters(dir.Dir);
            db.Apply(p);
            var sql = new DB_SQL_Class(w);
            Assert.True(sql.DB_Init(p));
            Assert.Equal($"{SQL_Base_Class.Version}.{SQL_Base_Class.Revision}", sql.GetInfo()!.Version);
            Assert.Equal(1L, Convert.ToInt64(db.Scalar("select count(*) from sVer")));
            Assert.NotNull(sql.GetLineInfo(1));
            w.CloseAppNoAnswer();
        }
    }
}

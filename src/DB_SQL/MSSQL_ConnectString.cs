/*
 * Holds the settings for one SQL Server connection and formats them into a connection string.
 * Instances can be copied so a caller can change the copy without affecting the original.
 */
using System;
using System.Reflection;

namespace DB_SQL{
    public class MSSQL_ConnectString : ICloneable{
        public string _app = "WLine";
        public string Server = @"dbserver.example\SQLEXPRESS";
        public string DBase = "dvbase_test";
        public string Login = "sa";
        public string Pwd = "<password>";
        public bool isUse = true;

        public MSSQL_ConnectString() { }
        /// <summary>
        /// _app becomes "WLine_N" plus LineId, so LineId 3 gives WLine_N3.
        /// </summary>
        public MSSQL_ConnectString(string _server, string _base, string _login, string _pwd, int LineId) {
            this.Server = _server;
            this.DBase = _base;
            this.Login = _login;
            this.Pwd = _pwd;
            this._app = "WLine_N"+LineId;
        }
        public string GetConnectionString() { return GetConnectionString(2); } // DEF timeout==2!!!
        public static string _APP = "WLine";
        public static string GetConnectionApp()
        {
            Version? v = Assembly.GetExecutingAssembly().GetName().Version;
            if (v == null) v = new Version(0, 0, 0, 0);
            return _APP + "_V" + 1 + "." + v.Minor + "_Rev" + v.Revision;
        }
        public string GetConnectionString(int timeout)
        {
            // Timeouts below one, including zero and negative values, are raised to one second.
            if (timeout < 1) timeout = 1;
            return "Data Source=" + Server + "; Database=" + DBase + "; User Id=" + Login + "; Password=" + Pwd + "; Application Name=" + _app + $";Connection Timeout={timeout}" + ";TrustServerCertificate=true;";
        }
        /// <summary>
        /// MemberwiseClone is shallow, but every field is a string or a bool, so a copy shares no
        /// mutable state.
        /// </summary>
        public object Clone() { return this.MemberwiseClone(); }
        public MSSQL_ConnectString Copy() { return (MSSQL_ConnectString)this.Clone(); }
    }
}

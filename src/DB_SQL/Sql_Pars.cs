/*
 * Holds one named SQL parameter whose value is kept as a string.
 */
using Microsoft.Data.SqlClient;
using Npgsql;
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace DB_SQL
{
    public class Sql_Pars
    {
        public string name = "";
        public string value = "";
        /// <summary>
        /// Stores both arguments unchanged, without validation.
        /// </summary>
        public Sql_Pars(string _n, string _p) { name = _n; value = _p; }
    }
}

/*
 * Describes one table column whose type and default value can differ between MS SQL, SQLite, MySQL
 * and PostgreSQL. The constructors store a type string and a default string for each dialect in
 * private fields, either one value copied to all four or a separate value for each, and the
 * shorter overloads chain to longer ones with an empty comment. UpdateSqlTypes then copies the
 * chosen dialect's type and default into the public fType and fDefault, which stay empty until it
 * succeeds. The name, the nullability text and the comment are shared by all dialects.
 */
namespace DB_SQL {
    class SQL_FieldClass {
        public string fName = "";
        /// <summary>
        /// Set only by UpdateSqlTypes and overwritten on each successful call, so switching dialect
        /// replaces the previous value.
        /// </summary>
        public string fType = "";
        public string fNull = "";
        public string fDefault = "";
        public string Comment = "";
        /// <summary>
        /// Per-dialect values, written only by the constructors and read only by UpdateSqlTypes.
        /// </summary>
        private string fTypeMsSQL = "";
        private string fTypeSQLite = "";
        private string fTypeMySQL = "";
        private string fTypePgSQL = "";
        private string fDefaultMsSQL = "";
        private string fDefaultMySQL = "";
        private string fDefaultSQLite = "";
        private string fDefaultPgSQL = "";

        public SQL_FieldClass(string _fName, string _fTypeSQL, string _fNull,
            string _fDefault, string _comment) {
            fName = _fName;
            // A chained assignment gives all four dialects the same type string, so UpdateSqlTypes
            // returns that type whichever supported dialect is chosen.
            fTypeMsSQL = fTypeSQLite = fTypeMySQL = fTypePgSQL = _fTypeSQL;
            fNull = _fNull;
            fDefaultMsSQL = fDefaultSQLite = fDefaultMySQL = fDefaultPgSQL = _fDefault;
            Comment = _comment;
        }

        public SQL_FieldClass(string _fName, string _fTypeSQL, string _fNull, string _fDefault)
            : this(_fName, _fTypeSQL, _fNull, _fDefault, "") { }

        public SQL_FieldClass(string _fName, string _fTypeMsSQL, string _fTypeSQLite, string _fTypeMySQL, string _fTypePgSQL,
            string _fNull, string _fDefault)
            : this(_fName, _fTypeMsSQL, _fTypeSQLite, _fTypeMySQL, _fTypePgSQL, _fNull, _fDefault, "") { }

        public SQL_FieldClass(string _fName, string _fTypeMsSQL, string _fTypeSQLite, string _fTypeMySQL, string _fTypePgSQL,
            string _fNull, string _fDefaultMsSQL, string _fDefaultSQLite, string _fDefaultMySQL, string _fDefaultPgSQL)
            : this(_fName, _fTypeMsSQL, _fTypeSQLite, _fTypeMySQL, _fTypePgSQL, _fNull, _fDefaultMsSQL, _fDefaultSQLite, _fDefaultMySQL, _fDefaultPgSQL, "") { }

        /// <summary>
        /// For an enum value with no case here, it returns false and leaves fType and fDefault
        /// unchanged, so a caller can detect an unsupported dialect.
        /// </summary>
        public bool UpdateSqlTypes(SqlTypes sqlTypes) {
            switch (sqlTypes) {
                case SqlTypes.MSSQL:
                    fType = fTypeMsSQL;
                    fDefault = fDefaultMsSQL;
                    break;
                case SqlTypes.MySQL:
                    fType = fTypeMySQL;
                    fDefault = fDefaultMySQL;
                    break;
                case SqlTypes.SQLite:
                    fType = fTypeSQLite;
                    fDefault = fDefaultSQLite;
                    break;
                case SqlTypes.PgSQL:
                    fType = fTypePgSQL;
                    fDefault = fDefaultPgSQL;
                    break;
                default:
                    return false;
            }
            return true;
        }

        public SQL_FieldClass(string _fName, string _fTypeMsSQL, string _fTypeSQLite, string _fTypeMySQL, string _fTypePgSQL,
            string _fNull, string _fDefault, string _comment) {
            fName = _fName;
            fTypeMsSQL = _fTypeMsSQL;
            fTypeSQLite = _fTypeSQLite;
            fTypeMySQL = _fTypeMySQL;
            fTypePgSQL = _fTypePgSQL;
            fNull = _fNull;
            // Types differ per dialect here, but all four dialects share the single default.
            fDefaultMsSQL = fDefaultSQLite = fDefaultMySQL = fDefaultPgSQL = _fDefault;
            Comment = _comment;
        }

        public SQL_FieldClass(string _fName, string _fTypeMsSQL, string _fTypeSQLite, string _fTypeMySQL, string _fTypePgSQL,
            string _fNull, string _fDefaultMsSQL, string _fDefaultSQLite, string _fDefaultMySQL, string _fDefaultPgSQL, string _comment) {
            fName = _fName;
            fTypeMsSQL = _fTypeMsSQL;
            fTypeSQLite = _fTypeSQLite;
            fTypeMySQL = _fTypeMySQL;
            fTypePgSQL = _fTypePgSQL;
            fNull = _fNull;
            fDefaultMsSQL = _fDefaultMsSQL;
            fDefaultSQLite = _fDefaultSQLite;
            fDefaultMySQL = _fDefaultMySQL;
            fDefaultPgSQL = _fDefaultPgSQL;
            Comment = _comment;
        }
    }
}

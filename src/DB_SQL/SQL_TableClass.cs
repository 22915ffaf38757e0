/*
 * Describes one table: its name, an identity string, the SqlTypes value it was built with, its
 * fields and a list of query strings. Each added field is first given the table's SqlTypes value,
 * so all fields share it.
 */
using System.Collections.Generic;
using DB_SQL;

namespace DB_SQL {
    internal class SQL_TableClass {
        private SqlTypes sqlType;
        public string tName = "";
        public string tIdentity = "";
        public List<SQL_FieldClass> listFields = new List<SQL_FieldClass>();
        public List<string> listFieldInitQuery = new List<string>();
        //---------------------------------------------------
        public SQL_TableClass(string _name, string _idn, SqlTypes _sqlType) {
            tName = _name;
            tIdentity = _idn;
            sqlType = _sqlType;
        }
        //---------------------------------------------------
        public int AddFileld(SQL_FieldClass _sqlField) {
            // The field is updated before it is stored; the returned count includes it, so the
            // first add returns 1.
            _sqlField.UpdateSqlTypes(sqlType);
            listFields.Add(_sqlField);
            return listFields.Count;
        }
        //---------------------------------------------------
        public int AddQuery(string _sqlQuery) {
            listFieldInitQuery.Add(_sqlQuery);
            return listFields.Count;
        }
        //---------------------------------------------------
    }
}

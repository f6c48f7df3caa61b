// Stand-in for System.Data.OleDb.OleDbCommand, OleDbParameterCollection, OleDbParameter and OleDbType, written from
// their callers (DALAccess, MineRex.Util.CreateDaoField); own code, not the vendor's. As OleDb does with Access, the
// parameters bind by position: the n-th distinct @name, :name (or each ?) of the SQL takes the n-th parameter.
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbCommand
    {
        public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction transaction = null)
        {
            CommandText = cmdText; Connection = connection; Transaction = transaction;
        }

        public string CommandText { get; set; }
        /// <summary>
        /// Build never reads this, so StoredProcedure or TableDirect text runs as plain SQL, unlike
        /// OleDb.
        /// </summary>
        public CommandType CommandType { get; set; } = CommandType.Text;
        public OleDbConnection Connection { get; set; }
        public OleDbTransaction Transaction { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public int ExecuteNonQuery() { using (SqliteCommand cmd = Build()) return cmd.ExecuteNonQuery(); }
        public OleDbDataReader ExecuteReader() => new OleDbDataReader(Build().ExecuteReader());

        SqliteCommand Build()
        {
            var names = new List<string>();
            SqliteCommand cmd = Connection.Db.CreateCommand();
            cmd.CommandText = AccessSql.Translate(CommandText, names);
            cmd.Transaction = Transaction?.Inner;
            for (int i = 0; i < names.Count && i < Parameters.Count; i++)
                cmd.Parameters.AddWithValue("@p" + (i + 1), Parameters[i].Value);
            return cmd;
        }
    }

    public sealed class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            var p = new OleDbParameter(parameterName, value);
            Add(p);
            return p;
        }
    }

    public sealed class OleDbParameter
    {
        public OleDbParameter(string name, object value) { ParameterName = name; Value = value; }
        public OleDbParameter(string name, OleDbType dataType) { ParameterName = name; OleDbType = dataType; }

        public string ParameterName { get; set; }
        public OleDbType OleDbType { get; set; }
        public object Value { get; set; }
    }

    public enum OleDbType { Date = 7 }
}

// Stand-in for System.Data.OleDb.OleDbDataReader, written from its callers (DALAccess, Csla's SafeDataReader,
// MineRex.Util's readers of long binary values); own code, not the vendor's. It reads through Microsoft.Data.Sqlite.
using System.Collections;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbDataReader : DbDataReader
    {
        readonly SqliteDataReader _r;

        internal OleDbDataReader(SqliteDataReader reader) { _r = reader; }

        public override int Depth => _r.Depth;
        public override int FieldCount => _r.FieldCount;
        public override bool HasRows => _r.HasRows;
        public override bool IsClosed => _r.IsClosed;
        public override int RecordsAffected => _r.RecordsAffected;
        public override object this[int ordinal] => _r[ordinal];
        public override object this[string name] => _r[name];
        public override bool GetBoolean(int ordinal) => _r.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _r.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _r.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _r.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _r.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _r.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _r.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _r.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _r.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => _r.GetEnumerator();
        public override Type GetFieldType(int ordinal) => _r.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _r.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _r.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _r.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _r.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _r.GetInt64(ordinal);
        public override string GetName(int ordinal) => _r.GetName(ordinal);
        public override int GetOrdinal(string name) => _r.GetOrdinal(name);
        public override string GetString(int ordinal) => _r.GetString(ordinal);
        /// <summary>
        /// Values come as SQLite stores them (Int64, Double, String, byte[] or DBNull), so an
        /// Access Integer column reads back as a long and a date stored as text as a string, not as
        /// the int or DateTime that OleDb gives.
        /// </summary>
        public override object GetValue(int ordinal) => _r.GetValue(ordinal);
        public override int GetValues(object[] values) => _r.GetValues(values);
        public override bool IsDBNull(int ordinal) => _r.IsDBNull(ordinal);
        public override bool NextResult() => _r.NextResult();
        public override bool Read() => _r.Read();
        public override void Close() => _r.Close();
    }
}

// Stand-in for System.Data.OleDb.OleDbConnection and OleDbTransaction, written from their callers (DALAccess through
// Csla's TransactionManager, MineRex.Util.CreateDaoField); own code, not the vendor's. The Access engine is missing
// off Windows: the file named by the connection string's Data Source is a SQLite database, opened through
// Microsoft.Data.Sqlite (the Jet password is not used), and the Access SQL is turned into SQLite's (AccessSql.cs).
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : DbConnection
    {
        internal SqliteConnection Db;
        string _connectionString = "";

        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { _connectionString = connectionString; }

        public override string ConnectionString { get => _connectionString; set => _connectionString = value ?? ""; }
        public override string Database => "";
        public override string DataSource => new DbConnectionStringBuilder { ConnectionString = _connectionString }.TryGetValue("Data Source", out object f) ? (string)f : "";
        public override string ServerVersion => Db?.ServerVersion;
        public override ConnectionState State => Db?.State ?? ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        public override void Open()
        {
            // The Access file is released when the connection closes: no pooling.
            Db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DataSource, Pooling = false }.ToString());
            Db.Open();
            // Access functions the DAL calls that SQLite lacks (IIf is SQLite's own iif).
            Db.CreateFunction("acc_isnull", (object v) => v == null || v is DBNull);
            Db.CreateFunction("DateDiff", (string interval, object d1, object d2) => DateDiff(interval, d1, d2));
        }

        public override void Close() => Db?.Close();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new OleDbTransaction(this, Db.BeginTransaction());
        protected override DbCommand CreateDbCommand() => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) Db?.Dispose(); base.Dispose(disposing); }

        static long? DateDiff(string interval, object d1, object d2)
        {
            if (!(d1 is string a) || !(d2 is string b)) return null;
            if (!string.Equals(interval, "d", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("DateDiff('" + interval + "')");
            return (long)(DateTime.Parse(b, CultureInfo.InvariantCulture).Date - DateTime.Parse(a, CultureInfo.InvariantCulture).Date).TotalDays;
        }
    }

    public sealed class OleDbTransaction : DbTransaction
    {
        readonly OleDbConnection _connection;
        internal readonly SqliteTransaction Inner;

        internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner) { _connection = connection; Inner = inner; }

        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }
}

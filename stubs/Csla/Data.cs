// Stand-in for CSLA .NET's Csla.Data (written from the callers, not from CSLA's source):
// a null-safe reader wrapper and a transaction shared per connection string.
using System;
using System.Data;

namespace Csla.Data
{
  /// <summary>Wraps a provider reader; getters give the type's default for DBNull.</summary>
  public class SafeDataReader : IDataReader
  {
    private readonly IDataReader _dataReader;

    public SafeDataReader(IDataReader dataReader) { _dataReader = dataReader; }

    /// <summary>The wrapped provider reader itself.</summary>
    public IDataReader DataReader { get { return _dataReader; } }
    public bool IsClosed { get { return _dataReader.IsClosed; } }
    public bool Read() { return _dataReader.Read(); }
    public void Close() { _dataReader.Close(); }
    public void Dispose() { _dataReader.Dispose(); }
    public int GetOrdinal(string name) { return _dataReader.GetOrdinal(name); }
    public bool IsDBNull(int i) { return _dataReader.IsDBNull(i); }
    public bool IsDBNull(string name) { return IsDBNull(GetOrdinal(name)); }

    // values are converted, so a column the provider types a little differently (bigint counts,
    // tinyint flags, real/double) still reads as the DAL asks
    private object Value(int i) { return _dataReader.IsDBNull(i) ? null : _dataReader.GetValue(i); }

    public string GetString(int i) { return Convert.ToString(Value(i)) ?? string.Empty; }
    public string GetString(string name) { return GetString(GetOrdinal(name)); }
    public int GetInt32(int i) { return Convert.ToInt32(Value(i)); }
    public int GetInt32(string name) { return GetInt32(GetOrdinal(name)); }
    public long GetInt64(int i) { return Convert.ToInt64(Value(i)); }
    public long GetInt64(string name) { return GetInt64(GetOrdinal(name)); }
    public bool GetBoolean(int i) { return Convert.ToBoolean(Value(i)); }
    public bool GetBoolean(string name) { return GetBoolean(GetOrdinal(name)); }
    public short GetInt16(string name) { return Convert.ToInt16(Value(GetOrdinal(name))); }
    public byte GetByte(string name) { return Convert.ToByte(Value(GetOrdinal(name))); }
    public float GetFloat(string name) { return Convert.ToSingle(Value(GetOrdinal(name))); }
    public double GetDouble(string name) { return Convert.ToDouble(Value(GetOrdinal(name))); }
    public DateTime GetDateTime(string name)
    {
      object v = Value(GetOrdinal(name));
      return v == null ? DateTime.MinValue : Convert.ToDateTime(v);
    }

    #region IDataReader (callers pass the wrapper itself where a reader is expected)
    object IDataRecord.this[int i] { get { return _dataReader[i]; } }
    object IDataRecord.this[string name] { get { return _dataReader[name]; } }
    int IDataRecord.FieldCount { get { return _dataReader.FieldCount; } }
    int IDataReader.Depth { get { return _dataReader.Depth; } }
    int IDataReader.RecordsAffected { get { return _dataReader.RecordsAffected; } }
    bool IDataReader.NextResult() { return _dataReader.NextResult(); }
    DataTable IDataReader.GetSchemaTable() { return _dataReader.GetSchemaTable(); }
    string IDataRecord.GetName(int i) { return _dataReader.GetName(i); }
    string IDataRecord.GetDataTypeName(int i) { return _dataReader.GetDataTypeName(i); }
    Type IDataRecord.GetFieldType(int i) { return _dataReader.GetFieldType(i); }
    /// <summary>
    /// A DBNull value comes back as DBNull.Value here, unlike CSLA's SafeDataReader, whose GetValue
    /// gives null for it.
    /// </summary>
    object IDataRecord.GetValue(int i) { return _dataReader.GetValue(i); }
    int IDataRecord.GetValues(object[] values) { return _dataReader.GetValues(values); }
    IDataReader IDataRecord.GetData(int i) { return _dataReader.GetData(i); }
    byte IDataRecord.GetByte(int i) { return Convert.ToByte(Value(i)); }
    short IDataRecord.GetInt16(int i) { return Convert.ToInt16(Value(i)); }
    float IDataRecord.GetFloat(int i) { return Convert.ToSingle(Value(i)); }
    double IDataRecord.GetDouble(int i) { return Convert.ToDouble(Value(i)); }
    decimal IDataRecord.GetDecimal(int i) { return Convert.ToDecimal(Value(i)); }
    char IDataRecord.GetChar(int i) { return Convert.ToChar(Value(i) ?? char.MinValue); }
    Guid IDataRecord.GetGuid(int i) { return IsDBNull(i) ? Guid.Empty : _dataReader.GetGuid(i); }
    DateTime IDataRecord.GetDateTime(int i) { return IsDBNull(i) ? DateTime.MinValue : Convert.ToDateTime(Value(i)); }
    long IDataRecord.GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
    {
      return IsDBNull(i) ? 0 : _dataReader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
    }
    long IDataRecord.GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
      return IsDBNull(i) ? 0 : _dataReader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
    }
    #endregion
  }

  /// <summary>
  /// An open connection with a begun transaction, shared per connection string (in
  /// ApplicationContext.LocalContext) and reference counted: nested users get the same one, only the
  /// outermost Commit counts, and the last Dispose commits (or rolls back) and closes.
  /// </summary>
  public class TransactionManager<C, T> : IDisposable
    where C : IDbConnection, new()
    where T : IDbTransaction
  {
    private readonly string _contextName;
    private readonly C _connection;
    private readonly T _transaction;
    private int _refCount;
    private bool _commit;

    private TransactionManager(string connectionString, string contextName)
    {
      _contextName = contextName;
      _connection = new C();
      _connection.ConnectionString = connectionString;
      _connection.Open();
      _transaction = (T)_connection.BeginTransaction();
    }

    public static TransactionManager<C, T> GetManager(string database, bool isDatabaseName)
    {
      // Passing true here always throws in this stub. CSLA instead treats the argument as a
      // configured connection-string name and reads the connection string from the application
      // configuration. So callers must pass the connection string itself with false.
      if (isDatabaseName)
        throw new NotSupportedException("Informe a string de conexão, não o nome do banco de dados.");
      string name = GetContextName(database, "default");
      var mgr = ApplicationContext.LocalContext.TryGetValue(name, out object o) ? (TransactionManager<C, T>)o : null;
      if (mgr == null)
      {
        mgr = new TransactionManager<C, T>(database, name);
        ApplicationContext.LocalContext[name] = mgr;
      }
      mgr._refCount++;
      return mgr;
    }

    public static string GetContextName(string database, string label)
    {
      return "__transaction:" + label + "-" + database;
    }

    public C Connection { get { return _connection; } }
    public T Transaction { get { return _transaction; } }

    /// <summary>Marks the transaction to commit; only the outermost user's call counts.</summary>
    public void Commit()
    {
      if (_refCount == 1) _commit = true;
    }

    public void Dispose()
    {
      if (--_refCount > 0) return;
      try
      {
        if (_commit) _transaction.Commit();
        else _transaction.Rollback();
      }
      finally
      {
        ApplicationContext.LocalContext.Remove(_contextName);
        _connection.Close();
        _transaction.Dispose();
        _connection.Dispose();
      }
    }
  }
}

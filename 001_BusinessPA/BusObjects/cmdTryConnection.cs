/*
 * Tests a connection string by opening a connection on the data portal side, choosing the provider
 * from the database type.
 */
using System;
using System.Data;
using System.Data.Common;

using Csla;
using MySql.Data.MySqlClient;
using Npgsql;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdTryConnection : CommandBase
  {
    private cmdTryConnection(string databaseType, string connectionString) {
      DatabaseType = databaseType;
      ConnectionString = connectionString;
    }

    public bool Result { get; private set; }
    public string DatabaseType { get; private set; }
    public string ConnectionString { get; private set; }

    public static bool Execute(string databaseType, string connectionString) {
      var cmd = new cmdTryConnection(databaseType, connectionString);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      // Only the exact, case-sensitive string MySQL selects MySqlConnection. Any other value, null
      // included, uses Npgsql.
      using(DbConnection cn = DatabaseType == "MySQL" ? (DbConnection)new MySqlConnection(ConnectionString) : new NpgsqlConnection(ConnectionString)) {
        // A failed Open throws instead of returning, so the caller gets the exception rather than
        // a false Result. The using block disposes the connection either way.
        cn.Open();
        Result = cn.State == ConnectionState.Open;
      }
    }
  }
}

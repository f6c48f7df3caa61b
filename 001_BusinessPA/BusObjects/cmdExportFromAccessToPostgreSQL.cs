/*
 * Command that sends a PostgreSQL connection string through the data portal and runs an export
 * from the Access-backed DAL into that database, then commits.
 */
using System;
using System.Security.Principal;

using Csla;
using Csla.Security;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdExportFromAccessToPostgreSQL : CommandBase
  {
    private cmdExportFromAccessToPostgreSQL(string postgreSQLConnString) {
      PostgreSQLConnString = postgreSQLConnString;
    }

    private string PostgreSQLConnString { get; set; }

    public static void Execute(string postgreSQLConnString) {
      var cmd = new cmdExportFromAccessToPostgreSQL(postgreSQLConnString);
      cmd = DataPortal.Execute(cmd);
    }

    protected override void DataPortal_Execute() {
      // The export method belongs to DALAccess, so this command needs the configured DAL to be of
      // that type.
      using(var dal = DALManager.GetDAL() as DALAccess) {
        dal.ExportFromAccessToPostgreSQL(PostgreSQLConnString);
        dal.CommitTransaction();
      }
    }
  }
}

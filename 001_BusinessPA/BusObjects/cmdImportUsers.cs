using System;
using System.Collections.Generic;
using System.Linq;

using Csla;
using MineRex.DataImporter;

namespace BusinessPA.BusObjects
{
  /// <summary>Creates a user for each imported row (columns Name, LoginId, CustomerCode) through User and its insert.
  /// The new user is active, starts with its login id as password and must change it at the first login (as ADMIN/ADMIN).</summary>
  [Serializable()]
  public class cmdImportUsers : CommandBase
  {
    private cmdImportUsers(DataImportTable data) {
      Data = data;
      Errors = new List<string>();
    }

    public DataImportTable Data { get; private set; }
    public List<string> Errors { get; private set; }

    public static cmdImportUsers Execute(DataImportTable data) {
      return DataPortal.Execute(new cmdImportUsers(data));
    }

    protected override void DataPortal_Execute() {
      // Login ids are compared case-insensitively, so "Ana" and "ana" clash. The set also grows
      // with each saved row to catch repeats within the file.
      var logins = new HashSet<string>(colUSER.GetcolUSER().Select(u => u.LoginId), StringComparer.OrdinalIgnoreCase);
      int line = 0;
      foreach(object[] row in Data.Rows) {
        ++line;
        try {
          User user = User.NewUser();
          foreach(DataImportColumn col in Data.Columns) {
            // A null cell stays null; any other cell becomes trimmed text. Columns with other
            // target names are ignored.
            string value = row[col.SourceColumnIndex] == null ? null : row[col.SourceColumnIndex].ToString().Trim();
            switch(col.TargetFieldname) {
              case "Name": user.Name = value; break;
              case "LoginId": user.LoginId = value; break;
              case "CustomerCode": user.CustomerCode = value; break;
            }
          }
          // A null login id skips the duplicate check.
          if(user.LoginId != null && logins.Contains(user.LoginId)) {
            Errors.Add("Registro " + line + ": já existe um usuário com o id. login '" + user.LoginId + "'.");
            continue;
          }
          user.Active = true;
          user.MustChangePassword = true;
          user.NewPassword = user.LoginId;
          user.ConfirmationPassword = user.LoginId;
          user.Save();
          // The login is added only after Save succeeds, so a failed row does not block a later
          // row with the same login.
          logins.Add(user.LoginId);
        }
        catch(Exception ex) {
          Errors.Add("Registro " + line + ": " + ex.Message);
        }
      }
    }
  }
}

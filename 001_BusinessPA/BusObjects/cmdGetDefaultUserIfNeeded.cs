/*
 * Command that asks the DAL for the default user. When none is returned and there are no users at
 * all, it first saves a new active administrator account and then asks again.
 */
using System;
using System.Security.Principal;

using Csla;
using Csla.Security;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetDefaultUserIfNeeded : CommandBase
  {
    private cmdGetDefaultUserIfNeeded() {
    }

    public UserData Result { get; private set; }

    public static UserData Execute(string userId) {
      var cmd = new cmdGetDefaultUserIfNeeded();
      cmd = DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetDefaultUserIfNeeded();
        // Both conditions must hold, so a database that has users but no default user returns null
        // instead of getting a new account.
        if (Result == null && dal.GetAllUSERS().Length == 0) {
          // Base de dados vazia: cria o usuário padrão ADMIN/ADMIN, administrador.
          User admin = User.NewUser();
          admin.LoginId = admin.CustomerCode = admin.Password = admin.NewPassword = admin.ConfirmationPassword = "ADMIN";
          admin.Name = "Administrador";
          admin.IsAdmin = admin.Active = true;
          admin.Save();
          Result = dal.GetDefaultUserIfNeeded();
        }
        dal.CommitTransaction();
      }
    }
  }
}

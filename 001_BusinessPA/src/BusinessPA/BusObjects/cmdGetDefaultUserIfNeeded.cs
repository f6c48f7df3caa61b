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
        dal.CommitTransaction();
      }
    }
  }
}

/*
 * Looks up the password recovery data for a login id through the data portal and the DAL.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetPSWRecoveryInfo : CommandBase
  {
    private cmdGetPSWRecoveryInfo(string loginId) {
      LoginId = loginId;
    }

    public PSWRecoveryInfoData Result { get; private set; }
    public string LoginId { get; private set; }

    public static PSWRecoveryInfoData Execute(string loginId) {
      var cmd = new cmdGetPSWRecoveryInfo(loginId);
      cmd = Csla.DataPortal.Execute(cmd);
      // A fetched record whose Password is null comes back as null, so callers need only test the
      // return value for null.
      return cmd.Result.Password == null ? null : cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetPSWRecoveryInfo(LoginId);
        dal.CommitTransaction();
      }
    }
  }
}

/*
 * Fetches the WarningsRPData for an evaluation id and a user id. Both ids are stored on the
 * command before it crosses the data portal. DataPortal_Execute fills Result from the DAL and
 * commits, and Execute returns that Result.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetWarningsRPData : CommandBase
  {
    private cmdGetWarningsRPData(string evalId, string userId) {
      EvalId = evalId;
      UserId = userId;
    }

    public WarningsRPData Result { get; private set; }
    public string EvalId { get; private set; }
    public string UserId { get; private set; }

    public static WarningsRPData Execute(string evalId, string userId) {
      var cmd = new cmdGetWarningsRPData(evalId, userId);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetWarningsRPData(EvalId, UserId);
        dal.CommitTransaction();
      }
    }
  }
}

/*
 * Loads the evaluation records used by the evaluator report for one user, carrying the user id
 * through the data portal.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetEvaluationsForEvaluatorReport : CommandBase
  {
    private cmdGetEvaluationsForEvaluatorReport(string userId) {
      UserId = userId;
    }

    public EVALData[] Result { get; private set; }
    public string UserId { get; private set; }

    public static EVALData[] Execute(string userId) {
      var cmd = new cmdGetEvaluationsForEvaluatorReport(userId);
      // The portal may hand back a different instance, so Result is read from the returned
      // command, not from the one built above.
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetEvaluationsForEvaluatorReport(UserId);
        dal.CommitTransaction();
      }
    }
  }
}

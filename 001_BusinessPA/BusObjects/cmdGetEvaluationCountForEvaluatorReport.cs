/*
 * Command that returns, through the data portal, the integer the DAL reports as the
 * evaluator-report evaluation count for one user Id.
 */
using System;
using System.Security.Principal;

using Csla;
using Csla.Security;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetEvaluationCountForEvaluatorReport : CommandBase
  {
    private cmdGetEvaluationCountForEvaluatorReport(string userId) {
      UserId = userId;
    }

    public int Result { get; private set; }
    public string UserId { get; private set; }

    public static int Execute(string userId) {
      var cmd = new cmdGetEvaluationCountForEvaluatorReport(userId);
      cmd = DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        // The count is read inside the DAL session, and the transaction is committed before the
        // value is returned.
        Result = dal.GetEvaluationCountForEvaluatorReport(UserId);
        dal.CommitTransaction();
      }
    }
  }
}

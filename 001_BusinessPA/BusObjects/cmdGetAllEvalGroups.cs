/*
 * Fetches the data of every evaluation group of one evaluation. Execute sends the evaluation id
 * through the data portal, DataPortal_Execute fills Result from the DAL and commits, and Execute
 * returns the Result of the command the portal hands back.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetAllEvalGroups : CommandBase
  {
    private cmdGetAllEvalGroups(string evalId) {
      EvalId = evalId;
    }

    public EvalGroupData[] Result { get; private set; }
    public string EvalId { get; private set; }

    public static EvalGroupData[] Execute(string evalId) {
      var cmd = new cmdGetAllEvalGroups(evalId);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetAllEvalGroups(EvalId);
        dal.CommitTransaction();
      }
    }
  }
}

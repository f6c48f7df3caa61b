/*
 * Fetches the EvaluatorsDiscRPData of one evaluation. The evaluation id goes through the data
 * portal, the DAL call and the commit run in DataPortal_Execute, and Execute returns the filled
 * Result.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetEvaluatorsDiscRPData : CommandBase
  {
    private cmdGetEvaluatorsDiscRPData(string evalId) {
      EvalId = evalId;
    }

    public EvaluatorsDiscRPData Result { get; private set; }
    public string EvalId { get; private set; }

    public static EvaluatorsDiscRPData Execute(string evalId) {
      var cmd = new cmdGetEvaluatorsDiscRPData(evalId);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetEvaluatorsDiscRPData(EvalId);
        dal.CommitTransaction();
      }
    }
  }
}

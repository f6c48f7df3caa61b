/*
 * Command that asks the DAL for comparison chart data for an evaluation and a user, based on an
 * EVALData array the caller supplies. It runs through the data portal and hands back only Result.
 */
using System;

using Csla;
using Csla.Security;
using Csla.Data;
using Csla.Rules;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetEvalComparisonChartData : CommandBase
  {
    private cmdGetEvalComparisonChartData(string evalId, string userId, EVALData[] data) {
      UserId = userId;
      EvalId = evalId;
      // The array travels inside the command to wherever the data portal runs it.
      Data = data;
    }

    public EvalComparisonChartData Result { get; private set; }
    public string UserId { get; private set; }
    public string EvalId { get; private set; }
    public EVALData[] Data { get; private set; }


    public static EvalComparisonChartData Execute(string evalId, string userId, EVALData[] data) {
      var cmd = new cmdGetEvalComparisonChartData(evalId, userId, data);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetEvalComparisonChartData(EvalId, UserId, Data);
        dal.CommitTransaction();
      }
    }
  }
}

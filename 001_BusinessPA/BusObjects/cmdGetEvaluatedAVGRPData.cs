/*
 * Command that fetches EvaluatedAVGRPData for one evaluation Id and user Id through the data
 * portal, commits, and returns only the DAL's result.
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
  public class cmdGetEvaluatedAVGRPData : CommandBase
  {
    private cmdGetEvaluatedAVGRPData(string evalId, string userId) {
      UserId = userId;
      EvalId = evalId;
    }

    public EvaluatedAVGRPData Result { get; private set; }
    public string UserId { get; private set; }
    public string EvalId { get; private set; }


    /// <summary>
    /// When userId is left out, an empty string is passed to the DAL rather than null.
    /// </summary>
    public static EvaluatedAVGRPData Execute(string evalId, string userId = "") {
      var cmd = new cmdGetEvaluatedAVGRPData(evalId, userId);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetEvaluatedAVGRPData(EvalId, UserId);
        dal.CommitTransaction();
      }
    }
  }
}

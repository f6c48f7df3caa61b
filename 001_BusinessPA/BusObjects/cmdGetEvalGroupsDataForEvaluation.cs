using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  /// <summary>
  /// The evaluation groups in which the user plays a part in an evaluation (with the evaluated he may score)
  /// and the notes he has already given there.
  /// </summary>
  [Serializable()]
  public class cmdGetEvalGroupsDataForEvaluation : CommandBase
  {
    private cmdGetEvalGroupsDataForEvaluation(string userId, string evalId, bool allowAutoEval) {
      UserId = userId;
      EvalId = evalId;
      AllowAutoEval = allowAutoEval;
    }

    public string UserId { get; private set; }
    public string EvalId { get; private set; }
    public bool AllowAutoEval { get; private set; }
    public EvalGroupData[] EvalGroups { get; private set; }
    public AVFFRNTUseData[] Notes { get; private set; }

    /// <summary>
    /// The whole command is returned so that groups and notes arrive in one portal round trip.
    /// </summary>
    public static cmdGetEvalGroupsDataForEvaluation Execute(string userId, string evalId, bool allowAutoEval) {
      return DataPortal.Execute(new cmdGetEvalGroupsDataForEvaluation(userId, evalId, allowAutoEval));
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        AVFFRNTUseData[] notes;
        EvalGroups = dal.GetEvalGroupsDataForEvaluation(UserId, EvalId, AllowAutoEval, out notes);
        // Notes is never null: a null from the DAL becomes an empty array, so callers can iterate
        // without checking.
        Notes = notes ?? new AVFFRNTUseData[0];
        dal.CommitTransaction();
      }
    }
  }
}

/*
 * Command that loads the notes, denied factors and evaluation groups of an evaluation in a single
 * DAL call. It returns the executed command, so callers read all three arrays from it.
 */
using Csla;
using Csla.Rules;
using Csla.Rules.CommonRules;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  public class cmdGetEvaluationAppliedData : CommandBase
  {
    private cmdGetEvaluationAppliedData(string evalId):base() {
      EvalId = evalId;
    }

    /// <summary>
    /// Plain backing fields are used here because DataPortal_Execute passes them as out arguments,
    /// which properties cannot be.
    /// </summary>
    private AVFFRNTUseData[] m_Notes;

    public AVFFRNTUseData[] Notes {
      get { return m_Notes; }
      set { m_Notes = value; }
    }

    private DeniedAVFData[] m_DeniedAVFs;

    public DeniedAVFData[] DeniedAVFs {
      get { return m_DeniedAVFs; }
      set { m_DeniedAVFs = value; }
    }
    private EvalGroupData[] m_EvalGroups;

    public EvalGroupData[] EvalGroups {
      get { return m_EvalGroups; }
      set { m_EvalGroups = value; }
    }


    public string EvalId { get; set; }

    public static cmdGetEvaluationAppliedData Execute(string EvalId) {
      cmdGetEvaluationAppliedData Result;
      Result = DataPortal.Execute(new cmdGetEvaluationAppliedData(EvalId));
      return Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        dal.GetEvaluationAppliedData(EvalId, out m_DeniedAVFs, out m_EvalGroups, out m_Notes);
        dal.CommitTransaction();
      }
    }
  }
}

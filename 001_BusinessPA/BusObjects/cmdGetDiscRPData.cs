/*
 * Command that loads DiscRPData for one evaluation Id through the data portal. Execute returns the
 * executed command itself, whose Eval field holds the result.
 */
using Csla;
using Csla.Security;
using Csla.Data;
using Csla.Rules;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  public class cmdGetDiscRPData : CommandBase
  {
    private cmdGetDiscRPData(string evalId)
      : base() {
      EvalId = evalId;
    }

    public static cmdGetDiscRPData Execute(string evalId) {
      var cmd = new cmdGetDiscRPData(evalId);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd;
    }

    public DiscRPData Eval;
    public string EvalId;


    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Eval = dal.GetDiscRPData(EvalId);
        dal.CommitTransaction();
      }
    }
  }
}

/*
 * Fetches the UserData records the DAL returns for an evaluation's participant emails. The
 * evaluation id crosses the data portal, and Execute returns the Result array of the command the
 * portal sends back.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetParticipantEmailsByEvalId : CommandBase
  {
    private cmdGetParticipantEmailsByEvalId(string evalId) {
      EvalId = evalId;
    }

    public UserData[] Result { get; private set; }
    public string EvalId { get; private set; }

    public static UserData[] Execute(string evalId) {
      var cmd = new cmdGetParticipantEmailsByEvalId(evalId);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetParticipantEmailsByEvalId(EvalId);
        dal.CommitTransaction();
      }
    }
  }
}

/*
 * Fetches the NotesRPData for one evaluation and one user. Both ids ride on the command through
 * the data portal, DataPortal_Execute runs the DAL call and the commit, and Execute returns
 * Result.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetNotesRPData : CommandBase
  {
    private cmdGetNotesRPData(string evalId, string userId) {
      EvalId = evalId;
      UserId = userId;
    }

    public NotesRPData Result { get; private set; }
    public string EvalId { get; private set; }
    public string UserId { get; private set; }

    public static NotesRPData Execute(string evalId, string userId) {
      var cmd = new cmdGetNotesRPData(evalId, userId);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        // The argument order is evaluation id, then user id, matching the factory.
        Result = dal.GetNotesRPData(EvalId, UserId);
        dal.CommitTransaction();
      }
    }
  }
}

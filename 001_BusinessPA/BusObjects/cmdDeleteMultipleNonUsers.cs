/*
 * Deletes a batch of non-user participants of one evaluation in a single data portal call. Execute
 * reduces the list to its Id values, and DataPortal_Execute passes them with the evaluation id to
 * the DAL and commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdDeleteMultipleNonUsers : CommandBase
  {
    private cmdDeleteMultipleNonUsers(List<NonUserParticipant> participants, string evalId) {
      // Only the ids are kept, in list order. A null list throws here, before any portal call.
      IdParticipants = (from p in participants select p.Id).ToArray();
      EvalId = evalId;
    }

    public string[] IdParticipants { get; set; }
    public string EvalId { get; set; }

    public static void Execute(List<NonUserParticipant> participants, string evalId) {
      var cmd = new cmdDeleteMultipleNonUsers(participants, evalId);
      cmd = DataPortal.Execute(cmd);
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        dal.Delete_MultipleNonUsers(IdParticipants, EvalId);
        dal.CommitTransaction();
      }
    }
  }
}

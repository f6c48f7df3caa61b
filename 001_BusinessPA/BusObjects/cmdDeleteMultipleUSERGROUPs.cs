/*
 * Command that deletes several user groups at once: the list is reduced to Ids, sent through the
 * data portal, and removed with one DAL call and one commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

using Csla;
using Csla.Security;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdDeleteMultipleUSERGROUPs : CommandBase
  {
    private cmdDeleteMultipleUSERGROUPs(List<USERGROUP> grupos) {
      // Only the Ids travel with the command, and an empty list gives an empty array.
      IdGroups = (from g in grupos select g.Id).ToArray();
    }

    public string[] IdGroups { get; set; }

    public static void Execute(List<USERGROUP> grupos) {
      var cmd = new cmdDeleteMultipleUSERGROUPs(grupos);
      cmd = DataPortal.Execute(cmd);
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        dal.Delete_MultipleUSERGROUPs(IdGroups);
        dal.CommitTransaction();
      }
    }
  }
}

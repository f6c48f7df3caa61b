/*
 * Deletes a batch of users by id through one data portal call. Execute collects the Id of each
 * User, and DataPortal_Execute hands the array to the DAL and commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdDeleteMultipleUsers : CommandBase
  {
    private cmdDeleteMultipleUsers(List<User> users) {
      IdUsers = (from u in users select u.Id).ToArray();
    }

    public string[] IdUsers { get; set; }

    public static void Execute(List<User> users) {
      var cmd = new cmdDeleteMultipleUsers(users);
      // The returned command carries no result, so nothing is read from it.
      cmd = DataPortal.Execute(cmd);
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        dal.Delete_MultipleUsers(IdUsers);
        dal.CommitTransaction();
      }
    }
  }
}

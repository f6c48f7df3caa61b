/*
 * Saves a batch of UserXGroup objects through one DAL update and commit in a single data portal
 * call.
 */
using System;
using System.Collections.Generic;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class cmdUpdateMultipleUserXGroups : CommandBase
    {
        public cmdUpdateMultipleUserXGroups(List<UserXGroup> usersxgroups)
        {
            this.UsersXGroups = usersxgroups.ToArray();
        }

        public UserXGroup[] UsersXGroups { get; set; }

        public static void Execute(List<UserXGroup> usersxgroups)
        {
            // An empty list returns at once without touching the portal or the DAL. After a real
            // update, the objects themselves are not modified here.
            if (usersxgroups.Count == 0)
                return;
            cmdUpdateMultipleUserXGroups result = new cmdUpdateMultipleUserXGroups(usersxgroups);
            DataPortal.Execute<cmdUpdateMultipleUserXGroups>(result);
        }

        protected override void DataPortal_Execute()
        {
            using (IDALPA DA = DALManager.GetDAL())
            {
                DA.Update_MultipleUserXGroups(UsersXGroups);
                DA.CommitTransaction();
            }
        }
    }
}

/*
 * Writes a batch of user groups in one DAL transaction through the data portal. Afterwards, on the
 * caller's side, each group's ConcurrencyId rises by one, the group is marked old, and
 * USERGROUP.RaiseObjectUpdated announces it. An empty list returns at once without touching the
 * DAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineRex;
using Csla;
using Csla.Data;
using MySql.Data.MySqlClient;
using System.Windows;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class cmdUpdateMultipleUSERGROUPs : CommandBase
    {


        public cmdUpdateMultipleUSERGROUPs(List<USERGROUP> usergroups)
        {
            this.USERGROUPs = usergroups.ToArray();
        }

        public USERGROUP[] USERGROUPs { get; set; }

        public static void Execute(List<USERGROUP> usergroups)
        {
            if (usergroups.Count == 0)
                return;
            cmdUpdateMultipleUSERGROUPs result = new cmdUpdateMultipleUSERGROUPs(usergroups);
            DataPortal.Execute<cmdUpdateMultipleUSERGROUPs>(result);
            // The loop walks the array held by the command that was sent, not by the object that
            // DataPortal.Execute returns.
            foreach (USERGROUP atual in result.USERGROUPs)
            {
                atual.ConcurrencyId = atual.ConcurrencyId + 1;
                atual.MarkMeOld();
                USERGROUP.RaiseObjectUpdated(atual, null);
            }
        }

        protected override void DataPortal_Execute()
        {
            using (IDALPA DA = DALManager.GetDAL())
            {
                DA.Update_MultipleUSERGROUPs(USERGROUPs);
                DA.CommitTransaction();
            }
        }
    }
}

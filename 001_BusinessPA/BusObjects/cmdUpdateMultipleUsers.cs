/*
 * Writes a batch of users in one DAL transaction through the data portal. Afterwards each user's
 * ConcurrencyId rises by one, the user is marked old, and User.RaiseObjectUpdated announces it.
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
    public class cmdUpdateMultipleUsers : CommandBase
    {


        public cmdUpdateMultipleUsers(List<User> users)
        {
            this.Users = users.ToArray();
        }

        public User[] Users { get; set; }

        public static void Execute(List<User> users)
        {
            // An empty list is a no-op: no command, no DAL access and no events.
            if (users.Count == 0)
                return;
            cmdUpdateMultipleUsers result = new cmdUpdateMultipleUsers(users);
            DataPortal.Execute<cmdUpdateMultipleUsers>(result);
            foreach (User atual in result.Users)
            {
                atual.ConcurrencyId = atual.ConcurrencyId + 1;
                atual.MarkMeOld();
                User.RaiseObjectUpdated(atual, null);
            }
        }

        protected override void DataPortal_Execute()
        {
            using (IDALPA DA = DALManager.GetDAL())
            {
                DA.Update_MultipleUsers(Users);
                DA.CommitTransaction();
            }
        }
    }
}

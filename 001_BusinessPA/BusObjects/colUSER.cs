/*
 * Fetches users through the data portal into a read-only CSLA list of User. With no criteria,
 * every user is loaded. Otherwise the criteria array carries a GetColUSERCriteria value and an
 * argument, and together they choose which users are loaded.
 */
using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colUSER : ReadOnlyListBase<colUSER, User>
    {
        private colUSER() { }

        public static colUSER GetcolUSER()
        {
            return DataPortal.Fetch<colUSER>(null);
        }

        public static colUSER GetcolUSER(GetColUSERCriteria criteria, object arg)
        {
            return DataPortal.Fetch<colUSER>(new object[] { criteria, arg });
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            object[] crit = criteria as object[];
            UserData[] Data;
            using (IDALPA DA = DALManager.GetDAL())
            {
                // A null or non-array criteria loads all users. ForUA passes crit[1] to
                // GetUsersInUA, and any other criteria value passes it to GetGROUPUSERS. A
                // non-string argument reaches them as null.
                if (crit == null)
                    Data = DA.GetAllUSERS();
                else if ((GetColUSERCriteria)crit[0] == GetColUSERCriteria.ForUA)
                    Data = DA.GetUsersInUA(crit[1] as string);
                else
                    Data = DA.GetGROUPUSERS(crit[1] as string);
                DA.CommitTransaction();
            }
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            this.IsReadOnly = false;
            for (int count = 0; count < Data.Length; count++)
                this.InsertItem(count, User.NewUser(Data[count]));
            this.IsReadOnly = true;
            this.RaiseListChangedEvents = rle;
        }
    }
}

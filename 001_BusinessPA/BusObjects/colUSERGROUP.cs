/*
 * Fetches every user group from the data layer into a read-only CSLA list of USERGROUP, one item
 * per data row. The list is unlocked only while it is filled, and list-changed events are muted
 * during the fill and then restored.
 */
using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colUSERGROUP : ReadOnlyListBase<colUSERGROUP, USERGROUP>
    {
        private colUSERGROUP() { }

        public static colUSERGROUP GetcolUSERGROUP()
        {
            return DataPortal.Fetch<colUSERGROUP>(null);
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            USERGROUPData[] Data;
            using (IDALPA DA = DALManager.GetDAL())
            {
                Data = DA.GetAllGROUPS();
                DA.CommitTransaction();
            }
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            this.IsReadOnly = false;
            for (int count = 0; count < Data.Length; count++)
                this.InsertItem(count, USERGROUP.NewUSERGROUP(Data[count]));
            this.IsReadOnly = true;
            this.RaiseListChangedEvents = rle;
        }
    }
}

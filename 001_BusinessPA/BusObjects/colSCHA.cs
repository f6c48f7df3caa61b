/*
 * Loads every schema row the data layer returns into a read-only CSLA list of SCHA objects through
 * the data portal. Callers can later append or remove single items: each change lifts the
 * read-only flag around that one change.
 */
using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colSCHA : ReadOnlyListBase<colSCHA, SCHA>
    {
        private colSCHA() { }

        public static colSCHA GetcolSCHA()
        {
            return DataPortal.Fetch<colSCHA>(null);
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            SCHAData[] Data;
            using (IDALPA DA = DALManager.GetDAL())
            {
                Data = DA.GetSCHAS();
                DA.CommitTransaction();
            }
            // List-changed events are muted while the rows are inserted, and the caller's earlier
            // setting is restored afterwards.
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            this.IsReadOnly = false;
            for (int count = 0; count < Data.Length; count++)
                this.InsertItem(count, SCHA.NewSCHA(Data[count]));
            this.IsReadOnly = true;
            this.RaiseListChangedEvents = rle;
        }

        public void AddItem(SCHA item)
        {
            this.IsReadOnly = false;
            this.InsertItem(this.Count, item);
            this.IsReadOnly = true;
        }

        public void RemoveItem(SCHA item)
        {
            this.IsReadOnly = false;
            this.Remove(item);
            this.IsReadOnly = true;
        }
    }
}

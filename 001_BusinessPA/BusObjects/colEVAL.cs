/*
 * Read-only CSLA list of EVAL items. GetcolEVAL fetches every row returned by the DAL's GetEVALS,
 * with no criteria, while NewcolEVAL builds a list from rows already in hand. Each method that
 * changes the list lifts IsReadOnly first, and all of them except NewcolEVAL set it back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colEVAL : ReadOnlyListBase<colEVAL, EVAL>
    {
        private colEVAL(){}

        public static colEVAL NewcolEVAL(EVALData[] data)
        {
            colEVAL coleval = new colEVAL();
            // The list is left writable on return, unlike the fetched list, which is locked at the
            // end of DataPortal_Fetch.
            coleval.IsReadOnly = false;
            for (int count = 0; count < data.Length; count++)
            {
                EVAL eval = EVAL.NewEVAL(data[count]);
                coleval.InsertItem(count, eval);
            }
            return coleval;
        }

        public static colEVAL GetcolEVAL()
        {
            // Null criteria: the fetch ignores its argument and loads whatever GetEVALS returns.
            return DataPortal.Fetch<colEVAL>(null);
        }
        
        protected override void DataPortal_Fetch(object criteria)
        {
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            using (BusinessPA.DAL.IDALPA DA = BusinessPA.DAL.DALManager.GetDAL())
            {
                EVALData[] Data = DA.GetEVALS();
                DA.CommitTransaction();
                this.IsReadOnly = false;
                for (int count = 0; count < Data.Length; count++)
                {
                    EVAL eval = EVAL.NewEVAL(Data[count]);
                    this.InsertItem(count, eval);
                }
                // Locked only after all rows are inserted, since inserts are refused while
                // IsReadOnly is true.
                this.IsReadOnly = true;
            }
            this.RaiseListChangedEvents = rle;
        }

        public void AddItem(EVAL item)
        {
            // Unlocks, appends at the end, and locks again.
            this.IsReadOnly = false;
            this.InsertItem(this.Count, item);
            this.IsReadOnly = true;
        }

        public void RemoveItem(EVAL item)
        {
            this.IsReadOnly = false;
            this.Remove(item);
            this.IsReadOnly = true;
        }
    }
}

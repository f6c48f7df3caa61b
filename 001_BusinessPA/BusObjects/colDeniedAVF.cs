/*
 * Child list of DeniedAVF items, created and fetched with the CSLA child data portal methods.
 * GetcolDeniedAVF passes an object id and a flag as a two-element array to Child_Fetch.
 * Child_Fetch loads the rows from the DAL and builds items in InitializeFromData. Items are
 * announced with DeniedAVF.RaiseObjectUpdated. Extra members let callers append, locate and drop
 * items, and switch the child flag on or off.
 */
using System;
using System.Linq;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colDeniedAVF : BusinessListBase<colDeniedAVF, DeniedAVF>
    {
        private colDeniedAVF(){}

        public static colDeniedAVF NewcolDeniedAVF()
        {
            return DataPortal.CreateChild<colDeniedAVF>();
        }

        public static colDeniedAVF NewcolDeniedAVF(DeniedAVFData[] data, bool asNew=false)
        {
            colDeniedAVF result = NewcolDeniedAVF();
            result.InitializeFromData(data, asNew);
            return result;
        } 
    
        private void InitializeFromData(BusinessPA.DAL.DeniedAVFData[] data, bool asNew = false)
        {
            // Notifications are turned off for the inserts and back on afterwards, regardless of
            // their earlier state.
            this.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
            {
                DeniedAVF davf = DeniedAVF.NewDeniedAVF(data[count], asNew);
                DeniedAVF.RaiseObjectUpdated(davf, null);
                this.InsertItem(count, davf);
            }
            this.RaiseListChangedEvents = true;
        }

        public static colDeniedAVF GetcolDeniedAVF(string objectId, bool EvalGroupDenied)
        {
            // Order matters: index 0 is the object id string and index 1 is the bool, matching how
            // Child_Fetch reads them.
            colDeniedAVF result = DataPortal.FetchChild<colDeniedAVF>(new object[]{objectId, EvalGroupDenied} );
            foreach (DeniedAVF davf in result)
                DeniedAVF.RaiseObjectUpdated(davf, null);
            return result;
        }

        private void Child_Fetch(object[] criteria)
        {
            try
            {
                BusinessPA.DAL.DeniedAVFData[] data = null;
                using (BusinessPA.DAL.IDALPA DA = BusinessPA.DAL.DALManager.GetDAL())
                {
                    // A non-string at index 0 becomes null through as, while a non-bool at index 1
                    // throws on the cast.
                    data = DA.GetDeniedAVFInfos(criteria[0] as string, (bool)criteria[1]); 
                    DA.CommitTransaction();
                }
                // Called without asNew, so fetched items are built with the default value of
                // false.
                this.InitializeFromData(data);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public void AddItem(DeniedAVF item)
        {
            this.InsertItem(this.Count, item);
        }

        public int PositionOf(DeniedAVF item)
        {
            return this.IndexOf(item);
        }

        public void RemoveWithoutDeletion(DeniedAVF item)
        {
            // Removes from the inner Items collection, bypassing the list's own RemoveItem, so the
            // item is not placed in the deleted list.
            this.Items.Remove(item);
        }

        public void MarkMeAsChild()
        {
            // Sets the base class's child flag directly, so callers can turn the list into a child
            // after creation; UnmarkAsChild reverses this.
            _isChild = true;
        }

        public void UnmarkAsChild()
        {
            _isChild = false;
        }

    }
}

/*
 * Child list of AVFFR items, created empty, built from AVFFRData, or fetched by an AVF id through
 * the child data portal. Both filled paths go through InitializeFromData. Extra members let
 * callers append items, drop them without deletion and switch the child flag.
 */
using System;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colAVFFR : BusinessListBase<colAVFFR, AVFFR>
    {
        private colAVFFR() { }

        public static colAVFFR NewcolAVFFR()
        {
            return DataPortal.CreateChild<colAVFFR>();
        }

        public static colAVFFR NewcolAVFFR(AVFFRData[] data)
        {
            colAVFFR result = NewcolAVFFR();
            result.InitializeFromData(data);
            return result;
        }

        private void InitializeFromData(BusinessPA.DAL.AVFFRData[] data)
        {
            this.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
                this.InsertItem(count, AVFFR.NewAVFFR(data[count]));
            // Events are turned back on unconditionally, not restored to their prior value.
            this.RaiseListChangedEvents = true;
        }

        public static colAVFFR GetcolAVFFR(string avfId)
        {
            return DataPortal.FetchChild<colAVFFR>(avfId);
        }

        private void Child_Fetch(object[] criteria)
        {
            BusinessPA.DAL.AVFFRData[] data = null;
            using (BusinessPA.DAL.IDALPA DA = BusinessPA.DAL.DALManager.GetDAL())
            {
                // criteria[0] is the avfId passed to FetchChild.
                data = DA.GetAVFFRS(criteria[0] as string);
                DA.CommitTransaction();
            }
            this.InitializeFromData(data);
        }

        public void AddItem(AVFFR item)
        {
            this.InsertItem(this.Count, item);
        }

        public void RemoveWithoutDeletion(AVFFR item)
        {
            // Removing through Items bypasses the list's RemoveItem, so the item is not tracked
            // for deletion on the next save.
            this.Items.Remove(item);
        }

        public void MarkMeAsChild()
        {
            // _isChild decides whether CSLA treats the list as a child saved through its parent or
            // as a root.
            _isChild = true;
        }

        public void UnmarkAsChild()
        {
            _isChild = false;
        }
    }
}

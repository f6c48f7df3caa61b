/*
 * Editable CSLA list of RefAVF items for one DISCAVFEX id. NewcolRefAVF creates the list as a
 * child and fills it from rows in hand. GetcolRefAVF fetches through the root data portal, passing
 * the id in a one-element object array, and then raises RefAVF.RaiseObjectUpdated for each item.
 * MarkMeAsChild and UnmarkAsChild let callers set the child flag directly.
 */
using System;
using System.Linq;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colRefAVF : BusinessListBase<colRefAVF, RefAVF>
    {
        private colRefAVF() 
        { }

        public static colRefAVF NewcolRefAVF()
        {
            return DataPortal.CreateChild<colRefAVF>();
        }

        public static colRefAVF NewcolRefAVF(RefAVFData[] data)
        {
            colRefAVF result= DataPortal.CreateChild<colRefAVF>();
            result.InitializeFromData(data);
            return result;
        }

        public void InitializeFromData(BusinessPA.DAL.RefAVFData[] data)
        {
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
            {
                RefAVF refavf = RefAVF.NewRefAVF(data[count]);
                this.InsertItem(count, refavf);
            }
            // The list is flagged as a child after the inserts, so any list filled through this
            // method ends up a child.
            this.MarkAsChild();
            this.RaiseListChangedEvents = rle;
        }

        public static colRefAVF GetcolRefAVF(String DiscAVFEXId)
        {
            colRefAVF result = DataPortal.Fetch<colRefAVF>(new object[] { DiscAVFEXId });
            foreach (RefAVF refavf in result)
                RefAVF.RaiseObjectUpdated(refavf, null);
            return result;
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            bool rle;
            RefAVFData[] Data;
            using (BusinessPA.DAL.IDALPA DA = BusinessPA.DAL.DALManager.GetDAL())
            {
                rle = this.RaiseListChangedEvents;
                this.RaiseListChangedEvents = false;
                // The criteria must be an object array whose first element is the id; a non-string
                // value there becomes null through as.
                Data = DA.GetRefAVFS(((object[])criteria)[0] as string);
                DA.CommitTransaction();
            }
            // Items are built after the DAL is disposed, using only the returned array.
            for (int count = 0; count < Data.Length; count++)
            {
                RefAVF refavf = RefAVF.NewRefAVF(Data[count]);
                this.InsertItem(count, refavf);
            }
            // Restores the notification setting that was saved inside the using block.
            this.RaiseListChangedEvents = rle;
        }

        public void AddItem(RefAVF item)
        {
            this.InsertItem(this.Count, item);
        }

        public void MarkMeAsChild()
        {
            _isChild = true;
        }

        public void UnmarkAsChild()
        {
            _isChild = false;
        }
    }
}

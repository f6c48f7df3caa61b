/*
 * Editable CSLA list of AVFFRNTUse items built from DAL rows. The factories create the list
 * through the data portal. InitializeFromData turns each AVFFRNTUseData into an item and passes
 * asNew through, so the caller decides whether the loaded items count as new.
 */
using System;
using System.Linq;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colAVFFRNTUse : BusinessListBase<colAVFFRNTUse, AVFFRNTUse>
    {

        private colAVFFRNTUse() { }

        public static colAVFFRNTUse NewcolAVFFRNTUse()
        {
            return DataPortal.Create<colAVFFRNTUse>();
        }

        public static colAVFFRNTUse NewcolAVFFRNTUse(AVFFRNTUseData[] data, bool asNew = false)
        {
            colAVFFRNTUse result = DataPortal.Create<colAVFFRNTUse>();
            result.InitializeFromData(data, asNew);
            return result;
        }

        public void InitializeFromData(BusinessPA.DAL.AVFFRNTUseData[] data, bool asNew)
        {
            // List-changed notifications are switched off during the bulk insert and then restored
            // to their earlier setting, so bound views see no per-item events.
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
            {
                AVFFRNTUse avffrntuse = AVFFRNTUse.NewAVFFRNTUse(data[count], asNew);
                this.InsertItem(count, avffrntuse);
            }
            this.RaiseListChangedEvents = rle;
        }

        /// <summary>
        /// Appends at position Count, that is, after the last item.
        /// </summary>
        public void AddItem(AVFFRNTUse item)
        {
            this.InsertItem(this.Count, item);
        }
    }
}

/*
 * Child list of AVFFRNT items, created empty or filled from AVFFRNTData in array order with
 * list-changed events off during the fill. AddItem appends at the end, and the child flag can be
 * switched either way.
 */
using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colAVFFRNT : BusinessListBase<colAVFFRNT, AVFFRNT>
    {
        private colAVFFRNT() { }

        public static colAVFFRNT NewcolAVFFRNT()
        {
            return DataPortal.CreateChild<colAVFFRNT>();
        }

        public static colAVFFRNT NewcolAVFFRNT(AVFFRNTData[] data)
        {
            colAVFFRNT result = NewcolAVFFRNT();
            result.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
                result.InsertItem(count, AVFFRNT.NewAVFFRNT(data[count]));
            // Events are switched back on unconditionally, whatever they were before.
            result.RaiseListChangedEvents = true;
            return result;
        }

        public void AddItem(AVFFRNT item)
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

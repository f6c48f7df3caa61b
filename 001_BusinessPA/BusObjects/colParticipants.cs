/*
 * Read-only list of the NonUserParticipant objects of one evaluation, fetched by evaluation id
 * through the data portal and the DAL.
 */
using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colParticipants : ReadOnlyListBase<colParticipants, NonUserParticipant>
    {
        private colParticipants() { }

        public static colParticipants GetcolNonUserParticipants(string evalId)
        {
            return DataPortal.Fetch<colParticipants>(new SingleCriteria<colParticipants, string>(evalId));
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            NonUserParticipantData[] Data;
            using (IDALPA DA = DALManager.GetDAL())
            {
                // The criteria is cast directly, so any other criteria type throws
                // InvalidCastException.
                Data = DA.GetNonUserParticipants(((SingleCriteria<colParticipants, string>)criteria).Value);
                DA.CommitTransaction();
            }
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            // IsReadOnly is lifted only for the fill and set again afterwards. The list-changed
            // events setting is restored to its earlier value.
            this.IsReadOnly = false;
            for (int count = 0; count < Data.Length; count++)
                this.InsertItem(count, NonUserParticipant.NewNonUserParticipant(Data[count]));
            this.IsReadOnly = true;
            this.RaiseListChangedEvents = rle;
        }
    }
}

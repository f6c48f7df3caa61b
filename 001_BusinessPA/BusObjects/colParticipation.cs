/*
 * Child list of the Participation objects of one evaluation group, created empty or fetched by
 * group id through the child data portal. After a fetch, Participation.RaiseObjectUpdated is
 * raised for each item. AddItem, RemoveWithoutDeletion and the child flag switches let the owner
 * manage membership directly.
 */
using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colParticipation : BusinessListBase<colParticipation, Participation>
    {
        private colParticipation() { }

        public static colParticipation NewcolParticipation()
        {
            return DataPortal.CreateChild<colParticipation>();
        }

        public static colParticipation GetcolParticipation(string evalGroupId)
        {
            colParticipation result = DataPortal.FetchChild<colParticipation>(evalGroupId);
            foreach (Participation p in result)
                Participation.RaiseObjectUpdated(p, null);
            return result;
        }

        private void Child_Fetch(object[] criteria)
        {
            ParticipationData[] data = null;
            using (IDALPA DA = DALManager.GetDAL())
            {
                data = DA.GetParticipations(criteria[0] as string);
                DA.CommitTransaction();
            }
            this.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
                this.InsertItem(count, Participation.NewParticipation(data[count]));
            // Events come back on unconditionally rather than restoring a prior value.
            this.RaiseListChangedEvents = true;
        }

        public new EvalGroup Parent
        {
            // Returns null when the list has no parent or its parent is not an EvalGroup.
            get { return base.Parent as EvalGroup; }
        }

        public void AddItem(Participation item)
        {
            this.InsertItem(this.Count, item);
        }

        public void RemoveWithoutDeletion(Participation item)
        {
            // Going through Items skips RemoveItem, so the removed participation is not queued for
            // deletion.
            this.Items.Remove(item);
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

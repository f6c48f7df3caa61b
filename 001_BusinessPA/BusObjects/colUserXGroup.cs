/*
 * Holds user-to-group links as an editable CSLA child list. The list is created empty or fetched
 * through the child data portal, either for one group or for one user plus a flag that is passed
 * on to the data layer. Callers can append links, and can drop a link without deleting it. They
 * can also switch the list's child flag at run time.
 */
using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colUserXGroup : BusinessListBase<colUserXGroup, UserXGroup>
    {
        private colUserXGroup() { }

        public static colUserXGroup NewcolUserXGroup()
        {
            return DataPortal.CreateChild<colUserXGroup>();
        }

        public static colUserXGroup GetcolUserXGroup(string groupId)
        {
            return DataPortal.FetchChild<colUserXGroup>(new object[] { groupId });
        }

        public static colUserXGroup GetcolUserXGroup(string userId, bool all)
        {
            return DataPortal.FetchChild<colUserXGroup>(new object[] { userId, all });
        }

        private void Child_Fetch(object[] criteria)
        {
            UserXGroupData[] data = null;
            using (IDALPA DA = DALManager.GetDAL())
            {
                // The array length picks the query: one element means a group id, and two elements
                // mean a user id and the bool flag.
                if (criteria.Length == 1)
                    data = DA.GetUserXGroupsForGroup(criteria[0] as string);
                else
                    data = DA.GetUserXGroups(criteria[0] as string, (bool)criteria[1]);
                DA.CommitTransaction();
            }
            this.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
                this.InsertItem(count, UserXGroup.NewUserXGroup(data[count]));
            this.RaiseListChangedEvents = true;
        }

        public void AddItem(UserXGroup item)
        {
            this.InsertItem(this.Count, item);
        }

        public void RemoveWithoutDeletion(UserXGroup item)
        {
            // Removing through Items bypasses the list's RemoveItem, so the link is not tracked as
            // deleted and raises no list-changed event.
            this.Items.Remove(item);
        }

        public void MarkMeAsChild()
        {
            // Sets the base list's own child flag, so the same instance can be handled as a child
            // or as a root.
            _isChild = true;
        }

        public void UnmarkAsChild()
        {
            _isChild = false;
        }
    }
}

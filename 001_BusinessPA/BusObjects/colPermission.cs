/*
 * List of the Permission objects of one group, created empty, built from PermissionData, or
 * fetched by group id through the child data portal. Both filled paths use InitializeFromData,
 * which turns list-changed events off for the fill and back on afterwards.
 */
using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colPermission : BusinessListBase<colPermission, Permission>
    {
        private colPermission() { }

        public static colPermission NewcolPermission()
        {
            return DataPortal.CreateChild<colPermission>();
        }

        public static colPermission NewcolPermission(PermissionData[] data)
        {
            colPermission result = NewcolPermission();
            result.InitializeFromData(data);
            return result;
        }

        private void InitializeFromData(PermissionData[] data)
        {
            this.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
                this.InsertItem(count, Permission.NewPermission(data[count]));
            this.RaiseListChangedEvents = true;
        }

        public static colPermission GetcolPermission(string groupId, bool asChild)
        {
            colPermission result = DataPortal.FetchChild<colPermission>(groupId);
            // FetchChild yields a child list. With asChild false the flag is cleared, so the list
            // can be handled as a root, for example saved on its own.
            if (!asChild)
                result.UnmarkAsChild();
            return result;
        }

        private void Child_Fetch(object[] criteria)
        {
            PermissionData[] data = null;
            using (IDALPA DA = DALManager.GetDAL())
            {
                // criteria[0] is the groupId handed to FetchChild.
                data = DA.GetGroupPermissions(criteria[0] as string);
                DA.CommitTransaction();
            }
            this.InitializeFromData(data);
        }

        public void AddItem(Permission item)
        {
            this.InsertItem(this.Count, item);
        }

        public void MarkMeAsChild()
        {
            // MarkMeAsChild and UnmarkAsChild flip the same CSLA child flag that GetcolPermission
            // clears.
            _isChild = true;
        }

        public void UnmarkAsChild()
        {
            _isChild = false;
        }
    }
}

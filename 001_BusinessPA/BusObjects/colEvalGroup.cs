/*
 * Keeps a CSLA list of evaluation groups, built either from data records already in hand or by
 * fetching the groups for an evaluation and parent group through the data layer. Both public
 * loaders raise EvalGroup.RaiseObjectUpdated for each item so other loaded copies of the same
 * groups can refresh; the data-portal fetch itself does not.
 */
using BusinessPA.DAL;
using System;
using Csla;
using System.Linq;
using System.Data.Common;
using System.Data.SqlClient;
using Csla.Data;
using MineRex;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;


namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Grupos de Avaliação
    /// </summary>
    [Serializable]
    public class colEvalGroup : BusinessListBase<colEvalGroup, EvalGroup>
    {
        #region Constructors

        private colEvalGroup() { } // use factory methods and DataPortal_xyz
        #endregion
        #region Factoy Methods

        public static colEvalGroup NewcolEvalGroup()
        {
            return DataPortal.Create<colEvalGroup>();
        }
        /// <summary>
        /// List change events are off while items are added, so bound controls see no per-item
        /// notifications; they are switched back on afterwards, whatever the list had before.
        /// </summary>
        public static colEvalGroup NewcolEvalGroup(EvalGroupData[] data)
        {
            colEvalGroup col = NewcolEvalGroup();
            col.RaiseListChangedEvents = false;
            for (int i = 0; i < data.Length; i++)
            {
                EvalGroup obj = EvalGroup.NewEvalGroup(data[i],false);
                EvalGroup.RaiseObjectUpdated(obj,null);
                col.InsertItem( i , obj);
            }
            col.RaiseListChangedEvents = true;
            return col;
        }
        public static colEvalGroup GetcolEvalGroup(string EvalId, string ParentGroupId)
        {
            // Criteria is an object array of evaluation Id then parent group Id; DataPortal_Fetch
            // reads them by position.
            colEvalGroup col = DataPortal.Fetch<colEvalGroup>(new Object[] { EvalId, ParentGroupId });
            foreach (EvalGroup obj in col){
                EvalGroup.RaiseObjectUpdated(obj, null);
            }
            return col;
        }

        #endregion
        #region Data Access

        protected override void DataPortal_Fetch(object criteria)
        {
                using (var dalManager = DALManager.GetDAL())
                {
                    Object[] cArgs = (Object[])criteria;
                     // The as casts turn a non-string argument into null rather than throwing.
                     EvalGroupData[] data = dalManager.GetEvalGroups(cArgs[0] as string, cArgs[1] as string);

                    dalManager.CommitTransaction();

                    // Unlike NewcolEvalGroup, the previous setting is restored after filling.
                    bool oldraiselist = this.RaiseListChangedEvents;
                this.RaiseListChangedEvents = false;
                //populate the collection of evaluation groups from Data
                for (int i = 0; i < data.Length; i++){
                    EvalGroup obj = EvalGroup.NewEvalGroup(data[i],false);
                    this.InsertItem(i, obj);
                }
                this.RaiseListChangedEvents = oldraiselist;
            }
        }
        #endregion
        /// <summary>
        /// Appends at the end of the list through InsertItem.
        /// </summary>
        public void AddItem(EvalGroup item)
        {
            this.InsertItem(this.Count, item);
        }
    }
}

/*
 * Editable CSLA list of administrative units under one parent. The internal
 * NewcolUnidadeAdministrativa overloads create the list through the data portal and can fill it
 * from rows in hand. GetcolUnidadeAdministrativa fetches the children of a ParentId. Each path
 * raises UnidadeAdministrativa.RaiseObjectUpdated per unit.
 */
using System;
using System.Linq;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colUnidadeAdministrativa : BusinessListBase<colUnidadeAdministrativa, UnidadeAdministrativa>
    {
        private colUnidadeAdministrativa() { }

        /// <summary>
        /// Internal, so only code in this assembly can create the list directly.
        /// </summary>
        internal static colUnidadeAdministrativa NewcolUnidadeAdministrativa()
        {
            return DataPortal.Create<colUnidadeAdministrativa>();
        }

        internal static colUnidadeAdministrativa NewcolUnidadeAdministrativa(UnidadeAdministrativaData[] data)
        {
            colUnidadeAdministrativa result = NewcolUnidadeAdministrativa();
            // Notifications are off during the inserts and are switched back on at the end,
            // regardless of their earlier setting.
            result.RaiseListChangedEvents = false;

            for (int count = 0; count < data.Length; count++)
            {
                UnidadeAdministrativa ua = UnidadeAdministrativa.NewUnidadeAdministrativa(data[count]);
                // Each unit is announced before it is inserted, so listeners run while the list is
                // still being filled.
                UnidadeAdministrativa.RaiseObjectUpdated(ua, null);
                result.InsertItem(count, ua);
            }

            result.RaiseListChangedEvents= true;

            return result;
        }
        public static colUnidadeAdministrativa GetcolUnidadeAdministrativa(string ParentId)
        {
            // ParentId is sent as the first element of an object array, which DataPortal_Fetch
            // unpacks.
            colUnidadeAdministrativa result = DataPortal.Fetch<colUnidadeAdministrativa>(new object[] { ParentId });
            foreach (UnidadeAdministrativa ua in result)
                UnidadeAdministrativa.RaiseObjectUpdated(ua, null);
            return result;
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            using (BusinessPA.DAL.IDALPA DA = BusinessPA.DAL.DALManager.GetDAL())
            {
                object[] critObj = ((object[])criteria);
                // The DAL result is committed before notifications are switched off and the items
                // are built.
                UnidadeAdministrativaData[] Data = DA.GetColUnidadeAdministrativa(critObj[0] as string);
                    DA.CommitTransaction();
                
                bool rle = this.RaiseListChangedEvents;
                this.RaiseListChangedEvents = false;

                for (int count = 0; count < Data.Length; count++)
                {
                    UnidadeAdministrativa evalua = UnidadeAdministrativa.NewUnidadeAdministrativa(Data[count]);
                    this.InsertItem(count, evalua);
                }
                this.RaiseListChangedEvents = rle;
            }
        }

        /// <summary>
        /// Appends at position Count, after the last unit.
        /// </summary>
        public void AddItem(UnidadeAdministrativa item)
        {
            this.InsertItem(this.Count, item);
        }
    }
}

/*
 * List of DISCAVF items for one schema, based on EditableRootListBase. NewcolDISCAVF wraps rows
 * already in hand, while GetcolDISCAVF fetches them by schema id through the data portal. Both
 * then set every item's Schema to the SCHA passed in. GetcolDISCAVF also raises
 * DISCAVF.RaiseObjectUpdated for each item.
 */
using System;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colDISCAVF : EditableRootListBase<DISCAVF>
    {
        private colDISCAVF() { }

        public static colDISCAVF NewcolDISCAVF()
        {
            // Built with new rather than through the data portal, so no data portal create step
            // runs.
            return new colDISCAVF();
        }

        public static colDISCAVF NewcolDISCAVF(SCHA sch, DISCAVFData[] data)
        {
            colDISCAVF result = NewcolDISCAVF();
            result.InitializeFromData(data);
            // Every item gets the same SCHA reference, assigned after all items have been
            // inserted.
            foreach (DISCAVF discavf in result)
                discavf.Schema = sch;
            return result;
        }

        private void InitializeFromData(BusinessPA.DAL.DISCAVFData[] data)
        {
            bool rle = this.RaiseListChangedEvents;
            for (int count = 0; count < data.Length; count++)
            {
                DISCAVF discavf = DISCAVF.NewDISCAVF(data[count]);
                this.InsertItem(count, discavf);
            }
            this.RaiseListChangedEvents = rle;
        }

        public static colDISCAVF GetcolDISCAVF(SCHA sch)
        {
            // The criteria carry only sch.Id, and the SCHA object itself is attached to each item
            // after the fetch returns.
            colDISCAVF result = DataPortal.Fetch<colDISCAVF>(new SingleCriteria<colDISCAVF, string>(sch.Id));
            foreach (DISCAVF dav in result)
            {
                dav.Schema = sch;
                DISCAVF.RaiseObjectUpdated(dav, null);
            }
            return result;
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            using (BusinessPA.DAL.IDALPA DA = BusinessPA.DAL.DALManager.GetDAL())
            {
                // A missing or mistyped criteria leaves SchaId null and leads to the exception
                // below.
                SingleCriteria<colDISCAVF, string> dataCriteria = criteria as SingleCriteria<colDISCAVF, string>;
                string SchaId = null;
                if (dataCriteria != null)
                    SchaId = dataCriteria.Value;
                BusinessPA.DAL.DISCAVFData[] Data = null;
                if (SchaId != null)
                {
                    Data = DA.GetDISCAVFS(SchaId);
                    DA.CommitTransaction();
                }
                else
                    throw new Exception("Identificação de esquema não fornecida para a busca das discrepâncias em fatores de avaliação.");

                // Items keep the DAL's order at positions 0, 1, 2 and so on; for example, three
                // rows give a three-item list in the same order.
                for (int count = 0; count < Data.Length; count++)
                {
                    DISCAVF davf = DISCAVF.NewDISCAVF(Data[count]);
                    this.InsertItem(count, davf);
                }
            }
            this.RaiseListChangedEvents = rle;
        }
    }
}

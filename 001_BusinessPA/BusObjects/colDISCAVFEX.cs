/*
 * List of DISCAVFEX items for one schema, based on EditableRootListBase. NewcolDISCAVFEX fills a
 * new list from rows already in hand. GetcolDISCAVFEX fetches the rows for sch.Id through the data
 * portal. Both give every item the SCHA passed in as its Schema. Only the fetch path raises
 * DISCAVFEX.RaiseObjectUpdated per item.
 */
using System;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colDISCAVFEX : EditableRootListBase<DISCAVFEX>
    {
        private colDISCAVFEX()
        {}

        public static colDISCAVFEX NewcolDISCAVFEX()
        {
            // Created with new, bypassing the data portal's create step.
            return new colDISCAVFEX();
        }

        public static colDISCAVFEX NewcolDISCAVFEX(SCHA sch, DISCAVFEXData[] data)
        {
            colDISCAVFEX result = NewcolDISCAVFEX();
            result.InitializeFromData(data);
            // Schema is assigned to each item only after InitializeFromData has inserted them all.
            foreach (DISCAVFEX discavfex in result)
                discavfex.Schema = sch;
            return result;
        }

        private void InitializeFromData(BusinessPA.DAL.DISCAVFEXData[] data)
        {
            bool rle = this.RaiseListChangedEvents;
            // Notifications are suppressed during the inserts and restored to the saved setting
            // afterwards.
            this.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
            {
                DISCAVFEX discavfex = DISCAVFEX.NewDISCAVFEX(data[count]);
                this.InsertItem(count, discavfex);
            }
            this.RaiseListChangedEvents = rle;
        }

        public static colDISCAVFEX GetcolDISCAVFEX(SCHA Sch)
        {
            // Only the schema's Id travels as criteria; the object reference is attached on the
            // caller's side in the loop.
            colDISCAVFEX result = DataPortal.Fetch<colDISCAVFEX>(new SingleCriteria<colDISCAVFEX, string>(Sch.Id));
            foreach (DISCAVFEX discavfex in result)
            {
                discavfex.Schema = Sch;
                DISCAVFEX.RaiseObjectUpdated(discavfex, null);
            }
            return result;
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            using (BusinessPA.DAL.IDALPA DA = BusinessPA.DAL.DALManager.GetDAL())
            {
                // If the criteria is not a SingleCriteria of this list and string, or its value is
                // null, SchaId stays null and the method throws.
                SingleCriteria<colDISCAVFEX, string> dataCriteria = criteria as SingleCriteria<colDISCAVFEX, string>;
                string SchaId = null;
                if (dataCriteria != null)
                    SchaId = dataCriteria.Value;
                BusinessPA.DAL.DISCAVFEXData[] Data = null;
                if (SchaId != null)
                {
                    Data = DA.GetDISCAVFEXS(SchaId);
                    DA.CommitTransaction();
                }
                else
                    throw new Exception("Identificação de esquema não fornecida para a busca das discrepâncias em fatores de avaliação.");

                // Each row becomes one item at the same index as in the DAL array.
                for (int count = 0; count < Data.Length; count++)
                {
                    DISCAVFEX davf = DISCAVFEX.NewDISCAVFEX(Data[count]);
                    this.InsertItem(count, davf);
                }
            }
            this.RaiseListChangedEvents = rle;
        }
    }
}

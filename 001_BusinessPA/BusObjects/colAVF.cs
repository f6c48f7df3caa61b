/*
 * Holds the AVF items of one SCHA as an editable root list, built either from AVFData already in
 * hand or by a data portal fetch by the SCHA id. Both paths pass through InitializeFromData and
 * then attach the SCHA to each item as its Schema.
 */
using System;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colAVF : EditableRootListBase<AVF>
    {
        private colAVF() { }

        public static colAVF NewcolAVF()
        {
            return new colAVF();
        }

        public static colAVF NewcolAVF(SCHA sch, AVFData[] data)
        {
            colAVF result = NewcolAVF();
            result.InitializeFromData(data);
            foreach (AVF avf in result)
                avf.Schema = sch;
            return result;
        }

        private void InitializeFromData(BusinessPA.DAL.AVFData[] data)
        {
            // The earlier RaiseListChangedEvents value is saved and restored. The bulk insert then
            // raises no per-item events, and the caller's setting survives.
            bool rle = this.RaiseListChangedEvents;
            this.RaiseListChangedEvents = false;
            for (int count = 0; count < data.Length; count++)
                this.InsertItem(count, AVF.NewAVF(data[count]));
            this.RaiseListChangedEvents = rle;
        }

        public static colAVF GetcolAVF(SCHA sch)
        {
            colAVF result = DataPortal.Fetch<colAVF>(new SingleCriteria<colAVF, string>(sch.Id));
            foreach (AVF avf in result)
            {
                avf.Schema = sch;
                // Only the fetch path raises AVF.RaiseObjectUpdated for each item, and it does so
                // after the item's Schema is set.
                AVF.RaiseObjectUpdated(avf, null);
            }
            return result;
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            SingleCriteria<colAVF, string> dataCriteria = criteria as SingleCriteria<colAVF, string>;
            // A missing criteria, a criteria of another type or a null id all throw before the DAL
            // is opened.
            if (dataCriteria == null || dataCriteria.Value == null)
                throw new Exception("Identificação de esquema não fornecida para a busca dos fatores de avaliação.");
            BusinessPA.DAL.AVFData[] Data = null;
            using (BusinessPA.DAL.IDALPA DA = BusinessPA.DAL.DALManager.GetDAL())
            {
                Data = DA.GetAVFS(dataCriteria.Value);
                DA.CommitTransaction();
            }
            this.InitializeFromData(Data);
        }
    }
}

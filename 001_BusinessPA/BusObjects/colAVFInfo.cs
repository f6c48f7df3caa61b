/*
 * Editable CSLA list of AVFInfo items for one schema. NewColAVFInfo builds the list from rows
 * already in hand, while GetcolAVFInfo fetches the rows for a schema id through the data portal.
 * Both raise AVFInfo.RaiseObjectUpdated for every item: the first as each item is made, the second
 * after the fetch returns.
 */
using System;
using Csla;
using Csla.Data;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class colAVFInfo : BusinessListBase<colAVFInfo, AVFInfo>
    {
        private colAVFInfo()
        {
        }

        public static colAVFInfo NewColAVFInfo(AVFInfoData[] data)
        {
            colAVFInfo avflist = DataPortal.Create<colAVFInfo>();
            // Notifications stay off while items are added and are switched on afterwards,
            // whatever their earlier setting was.
            avflist.RaiseListChangedEvents = false;

            for (int count = 0; count < data.Length; count++)
            {
                AVFInfo info = AVFInfo.NewAVFInfo(data[count]);
                // Each item is announced before it is inserted, while the list is still being
                // filled.
                AVFInfo.RaiseObjectUpdated(info, null);
                avflist.InsertItem(count, info);
            }

            avflist.RaiseListChangedEvents = true;

            return avflist;
        }

        public static colAVFInfo GetcolAVFInfo(string SchaId)
        {
            colAVFInfo result = DataPortal.Fetch<colAVFInfo>(new SingleCriteria<colAVFInfo, string>(SchaId));
            // Update events are raised here, on the caller's side after the fetch, not inside
            // DataPortal_Fetch.
            foreach (AVFInfo avi in result)
                AVFInfo.RaiseObjectUpdated(avi, null);
            return result;
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            bool rle = RaiseListChangedEvents;
            RaiseListChangedEvents = false;
            using (IDALPA DA = DALManager.GetDAL())
            {
                // Criteria of any other type, or a null criteria value, leaves SchaId null, and
                // the fetch then throws.
                SingleCriteria<colAVFInfo, string> dataCriteria = criteria as SingleCriteria<colAVFInfo, string>;
                string SchaId = null;
                if (dataCriteria != null)
                    SchaId = dataCriteria.Value;
                AVFInfoData[] Data;
                if (SchaId != null)
                {
                    Data = DA.GetAVFINFOS(SchaId);
                    // The transaction is committed before the items are built; the loop below only
                    // reads the returned array.
                    DA.CommitTransaction();
                }
                else
                    throw new Exception("Identificação de esquema não fornecida para obtenção de informações sobre fatores de avaliação.");

                for (int count = 0; count < Data.Length; count++)
                {
                    AVFInfo avflist = AVFInfo.NewAVFInfo(Data[count]);
                    this.InsertItem(count, avflist);
                }
            }
            RaiseListChangedEvents = rle;
        }
    }
}

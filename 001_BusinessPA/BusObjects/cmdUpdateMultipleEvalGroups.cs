/*
 * Writes a batch of evaluation groups in one DAL transaction through the data portal, then updates
 * the caller's objects in memory.
 */
using System;
using System.Collections.Generic;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class cmdUpdateMultipleEvalGroups : CommandBase
    {
        public cmdUpdateMultipleEvalGroups(List<EvalGroup> groups)
        {
            this.Groups = groups.ToArray();
        }

        public EvalGroup[] Groups { get; set; }

        public static void Execute(List<EvalGroup> groups)
        {
            // An empty list skips the portal call entirely.
            if (groups.Count == 0)
                return;
            cmdUpdateMultipleEvalGroups result = new cmdUpdateMultipleEvalGroups(groups);
            DataPortal.Execute<cmdUpdateMultipleEvalGroups>(result);
            // ToArray copies references, so these are the caller's own EvalGroup objects. Each
            // one's ConcurrencyId goes up by one (for example 4 becomes 5), it is marked old, and
            // RaiseObjectUpdated fires for it.
            foreach (EvalGroup atual in result.Groups)
            {
                atual.ConcurrencyId = atual.ConcurrencyId + 1;
                atual.MarkMeOld();
                EvalGroup.RaiseObjectUpdated(atual, null);
            }
        }

        protected override void DataPortal_Execute()
        {
            using (IDALPA DA = DALManager.GetDAL())
            {
                DA.Update_MultipleEvalGroups(Groups);
                DA.CommitTransaction();
            }
        }
    }
}

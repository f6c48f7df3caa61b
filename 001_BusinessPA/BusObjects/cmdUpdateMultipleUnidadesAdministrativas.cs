/*
 * Writes a batch of administrative units through the data portal in one DAL call and one commit.
 * Afterwards the caller's copies are brought up to date and announced with
 * UnidadeAdministrativa.RaiseObjectUpdated. An empty list returns before any command is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineRex;
using Csla;
using Csla.Data;
using MySql.Data.MySqlClient;
using System.Windows;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class cmdUpdateMultipleUnidadesAdministrativas : CommandBase
    {


        public cmdUpdateMultipleUnidadesAdministrativas(List<UnidadeAdministrativa> unidades)
        {
            this.UnidadesAdministrativas = unidades.ToArray();
        }

        public UnidadeAdministrativa[] UnidadesAdministrativas { get; set; }

        public static void Execute(List<UnidadeAdministrativa> unidades)
        {
            if (unidades.Count == 0)
                return;
            cmdUpdateMultipleUnidadesAdministrativas result = new cmdUpdateMultipleUnidadesAdministrativas(unidades);
            DataPortal.Execute<cmdUpdateMultipleUnidadesAdministrativas>(result);
            // For each unit, the in-memory ConcurrencyId rises by one (for example, 0 to 1) and
            // the unit is marked old before its update event is raised, so listeners see it in its
            // saved state.
            foreach (UnidadeAdministrativa atual in result.UnidadesAdministrativas)
            {
                atual.ConcurrencyId = atual.ConcurrencyId + 1;
                atual.MarkMeOld();
                UnidadeAdministrativa.RaiseObjectUpdated(atual, null);
            }
        }

        protected override void DataPortal_Execute()
        {
            using (IDALPA DA = DALManager.GetDAL())
            {
                // All units go to the DAL in a single call and are committed together.
                DA.Update_MultipleUnidadesAdministrativas(UnidadesAdministrativas);
                DA.CommitTransaction();
            }
        }
    }
}

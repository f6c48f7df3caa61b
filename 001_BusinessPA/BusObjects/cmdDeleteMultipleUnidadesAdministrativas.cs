/*
 * Deletes several administrative units in one data portal call and one committed DAL transaction.
 * The units are reduced to their Id values before the command crosses the portal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdDeleteMultipleUnidadesAdministrativas : CommandBase
  {
    private cmdDeleteMultipleUnidadesAdministrativas(List<UnidadeAdministrativa> unidades) {
      IdUnidades = (from u in unidades select u.Id).ToArray();
    }

    public string[] IdUnidades { get; set; }

    public static void Execute(List<UnidadeAdministrativa> unidades) {
      var cmd = new cmdDeleteMultipleUnidadesAdministrativas(unidades);
      cmd = DataPortal.Execute(cmd);
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        // Commit runs only if the delete returns without throwing. An exception skips it and
        // leaves the transaction uncommitted.
        dal.Delete_MultipleUnidadesAdministrativas(IdUnidades);
        dal.CommitTransaction();
      }
    }
  }
}

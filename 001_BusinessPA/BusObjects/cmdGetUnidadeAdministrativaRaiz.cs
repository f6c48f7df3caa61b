/*
 * Fetches the root administrative unit data through the data portal and wraps it in an
 * UnidadeAdministrativa.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetUnidadeAdministrativaRaiz : CommandBase
  {
    private cmdGetUnidadeAdministrativaRaiz() {
    }

    public UnidadeAdministrativaData Result { get; private set; }

    public static UnidadeAdministrativa Execute() {
      var cmd = Csla.DataPortal.Execute(new cmdGetUnidadeAdministrativaRaiz());
      // When the DAL returns no data, null is returned instead of building an object from it.
      return cmd.Result == null ? null : UnidadeAdministrativa.NewUnidadeAdministrativa(cmd.Result);
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetUnidadeAdministrativaRaiz();
        dal.CommitTransaction();
      }
    }
  }
}

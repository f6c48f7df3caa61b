/*
 * Fetches the SCHAData for one SCHA id through the data portal. DataPortal_Execute asks the DAL's
 * GetFullSCHA and commits, and Execute returns that Result unchanged, null included.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetFullSCHA : CommandBase
  {
    private cmdGetFullSCHA(string schaId) {
      SchaId = schaId;
    }

    public SCHAData Result { get; private set; }
    public string SchaId { get; private set; }

    public static SCHAData Execute(string schaId) {
      var cmd = new cmdGetFullSCHA(schaId);
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetFullSCHA(SchaId);
        dal.CommitTransaction();
      }
    }
  }
}

/*
 * Fetches an array of evaluation records without any parameter, via the DAL's GetMultiEvalInfo
 * inside a data portal call. The array is returned as the DAL produced it.
 */
using System;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdGetMultiEvalInfo : CommandBase
  {
    private cmdGetMultiEvalInfo() {
    }

    public EVALData[] Result { get; private set; }

    public static EVALData[] Execute() {
      var cmd = new cmdGetMultiEvalInfo();
      cmd = Csla.DataPortal.Execute(cmd);
      return cmd.Result;
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        Result = dal.GetMultiEvalInfo();
        dal.CommitTransaction();
      }
    }
  }
}

/*
 * Deletes a specification identified by its title through the data portal. The DAL delete and the
 * commit run inside one disposable DAL instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Csla;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class cmdDeleteSpecification : CommandBase
  {
    private cmdDeleteSpecification(string title) {
      Title = title;
    }

    /// <summary>
    /// The title is the only key sent to the DAL.
    /// </summary>
    public string Title { get; set; }

    public static void Execute(string title) {
      var cmd = new cmdDeleteSpecification(title);
      cmd = DataPortal.Execute(cmd);
    }

    protected override void DataPortal_Execute() {
      using(var dal = DALManager.GetDAL()) {
        dal.DeleteSpecification(Title);
        dal.CommitTransaction();
      }
    }
  }
}

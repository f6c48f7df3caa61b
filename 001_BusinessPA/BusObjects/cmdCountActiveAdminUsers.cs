/*
 * Counts the active administrator users through the data layer as a CSLA command and returns the
 * number.
 */
using BusinessPA.DAL;
using System;
using System.Security;
using Csla;
using Csla.Security;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Obtem o numero de utilizadores administradores activos
    /// </summary>
    [Serializable]
    public class cmdCountActiveAdminUsers : CommandBase
    {
    public cmdCountActiveAdminUsers()
    {
    }
    public int Result { get; private set; }

    public static int Execute()
    {
        return DataPortal.Execute<cmdCountActiveAdminUsers>(new cmdCountActiveAdminUsers()).Result;
    }
    
    /// <summary>
    /// Runs on the data portal side; Result is set here and travels back on the returned command
    /// object, which Execute reads.
    /// </summary>
    protected override void DataPortal_Execute()
    {
            using (var dalManager = DALManager.GetDAL())
            {
Result = dalManager.CountActiveAdminUsers();
 dalManager.CommitTransaction();
            }
     }
    }
}

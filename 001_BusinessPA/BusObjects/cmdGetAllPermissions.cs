/*
 * Reads every permission record through the data layer as a CSLA command and returns them as an
 * array.
 */
using BusinessPA.DAL;
using System;
using System.Security;
using Csla;
using Csla.Security;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Obtem todas as permissões nos objectos da aplicação
    /// </summary>
    [Serializable]
    public class cmdGetAllPermissions : CommandBase
    {
    public cmdGetAllPermissions()
    {
    }
    public PermissionData[] Result { get; private set; }

    public static PermissionData[] Execute()
    {
        return DataPortal.Execute<cmdGetAllPermissions>(new cmdGetAllPermissions()).Result;
    }
    
    /// <summary>
    /// Runs on the data portal side; Result is filled and the transaction committed, and Execute
    /// reads Result from the command object the portal returns.
    /// </summary>
    protected override void DataPortal_Execute()
    {
            using (var dalManager = DALManager.GetDAL())
            {
Result = dalManager.GetAllPermissions();
 dalManager.CommitTransaction();
            }
     }
    }
}

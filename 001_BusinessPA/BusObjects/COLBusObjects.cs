/*
 * Declares the GetColUSER criteria values: ForUserGroups as 1 and ForUA as 2.
 */
using System.ComponentModel; //para o criteria
using Csla;
using Csla.Security;
using BusinessPA.DAL;
using MineRex;


namespace BusinessPA.BusObjects
{
    /*****************GetColUSER********************/
    public enum GetColUSERCriteria
    {
        ForUserGroups = 1,
        ForUA = 2
    }
}

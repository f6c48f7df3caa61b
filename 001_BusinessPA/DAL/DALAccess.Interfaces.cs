using System;
using System.Data.SqlClient;

namespace BusinessPA.DAL
{
    internal partial class DALAccess : IDALPA, IDisposable
    {
    }
}

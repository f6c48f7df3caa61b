using System;
using System.Data.SqlClient;
using BusinessPA.Exceptions;
using CodeLines.Archluss.CommonLib.Logging;
using CodeLines.Archluss.CommonLib.Exceptions;

namespace BusinessPA.DAL
{
    internal partial class DALAccess : IDALPA, IDisposable
    {
    }
}

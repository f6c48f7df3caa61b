/*
 * Enumerates three database kinds, numbered 1 to 3, each with a Description text.
 */
using System.ComponentModel;

namespace BusinessPA.DAL
{
    public enum DatabaseType
    {
        [Description("Access")]
        Access2000 = 1,
        [Description("MySQL")]
        MySQL = 2,
        [Description("PostgreSQL")]
        PostgreSQL = 3
    }
}

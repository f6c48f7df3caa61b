/*
 * Chooses the data-access implementation from the Origin custom setting, reading it through
 * MineRex.CustomSettings. A new IDALPA instance is built on each call and is not cached.
 */
using System;

namespace BusinessPA.DAL
{
    static class DALManager
    {
        public static IDALPA GetDAL()
        {
            // The cast throws if the setting is not a string. A null value falls through to the
            // default case. Matching is exact and case-sensitive, so "mysql" throws.
            string dbType = (string)MineRex.CustomSettings.GetPropertyValue(MineRex.Overrides.Origin);
            IDALPA dal = null;
            switch (dbType)
            {
                // Both Access versions map to the same DALAccess class.
                case "Access2000":
                    {
                        dal = new DALAccess();
                        break;
                    }
                case "Access2007":
                    {
                        dal = new DALAccess();
                        break;
                    }
                case "PostgreSQL":
                    {
                        dal = new DALPostgreSQL();
                        break;
                    }
                case "MySQL":
                    {
                        dal = new DALMySQL();
                        break;
                    }
                default:
                    {
                        // Any other value stops the lookup with an exception, so GetDAL never
                        // returns null.
                        throw new Exception("Erro na obtenção do tipo de banco de dados das configurações do aplicativo.");
                    }
            }
            return dal;
        }
    }
}

/*
 * Registers a schema through the data portal after two client-side checks. Execute rejects a
 * registration whose SCHAId differs from the schema's Id, or whose info fails
 * VerifyRegistrationInfo. It then runs DataPortal_Execute to write the registration through the
 * DAL. Finally it advances the returned schema's ConcurrencyId and restarts its edit session
 * before returning it.
 */
using System;
using MineRex;
using Csla;
using Csla.Data;
using MySql.Data.MySqlClient;
using System.Windows;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    [NeedsAuthorization("Registrar esquema", EntityTypes.Transaction)]
    public class cmdRegisterScha : CommandBase
    {
        /// <summary>
        /// Private, so the command can only be built by Execute after validation.
        /// </summary>
        private cmdRegisterScha(SCHA schema)
        {
            this.Schema = schema;
        }


        public SCHA Schema { get; set; }

        [NeedsAuthorization("Registrar esquema", "Registrar esquema", EntityTypes.Transaction, PermissionTypes.Execute)]
        public static SCHA Execute(SCHA schema)
        {
            // Both checks throw InfoException before any data access, so invalid input never
            // reaches the DAL.
            if (schema.Registration.SCHAId != schema.Id)
                throw new InfoException("Este registro não é para o esquema '" + schema.SCHAName + "' ou é para outro de nome idêndico mas não o mesmo.");
            if (!schema.Registration.VerifyRegistrationInfo())
                throw new InfoException("Informação de registro inválida.");

            cmdRegisterScha result = DataPortal.Execute<cmdRegisterScha>(new cmdRegisterScha(schema));
            // The counter is bumped by one on the schema held by the command the portal returns;
            // for example, 7 becomes 8.
            result.Schema.ConcurrencyId = result.Schema.ConcurrencyId + 1;

            // ApplyEdit commits the pending edit level and BeginEdit opens a new one, so the
            // returned schema is left in edit mode.
            result.Schema.ApplyEdit();
            result.Schema.BeginEdit();

            return result.Schema;
        }

        protected override void DataPortal_Execute()
        {
            using (IDALPA DA = DALManager.GetDAL())
            {
                DA.RegisterSCHA(Schema);
                // The registration is marked old after the DAL write and before the commit.
                Schema.Registration.MarkMeOld();
                DA.CommitTransaction();
            }
        }
    }
}

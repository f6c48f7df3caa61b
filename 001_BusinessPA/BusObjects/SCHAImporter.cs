using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// This is a transactional business object which must inherit 
    /// from CommandBase. Transactional objects usually don't contain user
    /// code and simply serve as a shell that passes user calls back to the 
    /// data access layer via DataPortal.Execute.
    /// </summary>
    [Serializable()]
    [NeedsAuthorization("Importar esquema", EntityTypes.Transaction)]
    public class SCHAImporter : CommandBase
    {
        public SCHAImporter(SCHA schema, bool update)
        {
            Schema = schema;
            Update = update;
        }

        public SCHA Schema { get; private set; }
        public bool Update { get; private set; }

        public int NewConcurrencyId;

      [NeedsAuthorization( "Importar esquema", "Importar esquema", EntityTypes.Transaction, PermissionTypes.Execute )]
        public static SCHA ImportSCHA(SCHAData schemadata, bool update )
        {
            var result = new SCHAImporter(SCHA.NewSCHA(schemadata, false), update);
            // DataPortal.Execute returns the command as it came back from the server, so the
            // result is reassigned before NewConcurrencyId is read from it.
            result = DataPortal.Execute(result);

            // The root takes the concurrency id returned by the store. Every child below only has
            // its local value raised by one, which assumes each child's counter advanced exactly
            // once during the import.
            result.Schema.ConcurrencyId = result.NewConcurrencyId;
            foreach (AVF avf in result.Schema.AVFs)
            {
                avf.ConcurrencyId += 1;
                foreach (AVFFR avfffr in avf.AVFFRS)
                {
                    avfffr.ConcurrencyId += 1;
                    foreach (AVFFRNT avfffrnt in avfffr.AVFFRNTS)
                    {
                        avfffrnt.ConcurrencyId += 1;
                    }
                }
            }
            foreach (DISCAVF discavf in result.Schema.DISCAVFs)
            {
                discavf.ConcurrencyId += 1;
            }
            foreach (DISCAVFEX discavfex in result.Schema.DISCAVFEXs)
            {
                discavfex.ConcurrencyId += 1;
            }

            // The concurrency ids set above leave the graph dirty, so it is marked clean to avoid
            // another save.
            result.Schema.MarkMeClean();

            return result.Schema;
        }

        /// <summary>
        /// This is called on the server side when the object's Execute method
        /// is called. It contains the actual server-side work to be done.
        /// </summary>
        protected override void DataPortal_Execute()
        {
            using (var ctx = DALManager.GetDAL())
            {
                SCHAData result = ctx.Import_SCHA(Schema, Update);
                // If Import_SCHA throws, the commit is skipped and the exception leaves through
                // the data portal.
                ctx.CommitTransaction();
                NewConcurrencyId = result.ConcurrencyId;
            }
        }
    }
}

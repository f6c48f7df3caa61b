/*
 * Saves a specification through the data portal. Execute sends the object inside a new command,
 * and DataPortal_Execute hands it to the DAL's SaveSpecification and commits. The command returned
 * by the portal is discarded, so Execute gives the caller nothing back.
 */
using System;
using MineRex;
using Csla;
using Csla.Data;
using MySql.Data.MySqlClient;
using System.Windows;
using MineRex.DataImporter;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class cmdSaveSpecification : CommandBase
    {
        public cmdSaveSpecification(Specification obj)
        {
            Specification = obj;
        }


        public Specification Specification { get; set; }

        public static void Execute(Specification obj)
        {
            DataPortal.Execute<cmdSaveSpecification>(new cmdSaveSpecification(obj));
        }

        protected override void DataPortal_Execute()
        {
            // save specification
            using (IDALPA DA = DALManager.GetDAL())
            {
                DA.SaveSpecification(Specification);
                DA.CommitTransaction();
            }
        }
    }
}

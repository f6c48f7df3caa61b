/*
 * Loads one specification by its title through the CSLA data portal. Execute wraps the title in a
 * new command, and DataPortal_Execute asks the DAL for the matching specification and stores it in
 * Result. The caller reads Result from the command the portal hands back.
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
    public class cmdLoadSpecification : CommandBase
    {
        public cmdLoadSpecification(string SpecificationTitle)
        {
            Title = SpecificationTitle;
        }

        public string Title { get; set; }
        public Specification Result { get; set; }


        public static cmdLoadSpecification Execute(string SpecificationTitle)
        {
            return DataPortal.Execute<cmdLoadSpecification>(new cmdLoadSpecification(SpecificationTitle));
        }

        protected override void DataPortal_Execute()
        {
            // load specification
            using (IDALPA DA = DALManager.GetDAL())
            {
                // Whatever LoadSpecification returns for the title is stored as it is, with no
                // check here.
                Result = DA.LoadSpecification(Title);
                DA.CommitTransaction();
            }
        }
    }
}

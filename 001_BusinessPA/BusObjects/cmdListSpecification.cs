/*
 * Fetches all specifications that the DAL's GetAllSpecification returns, as a CSLA command. The
 * static Execute sends a new command through the data portal, DataPortal_Execute fills Result on
 * the executing side, and the caller reads Result from the command the portal returns.
 */
using System;
using System.Collections.Generic;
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
    public class cmdListSpecification : CommandBase
    {
        public cmdListSpecification()
        { }

        public List<Specification> Result { get; set; }


        public static cmdListSpecification Execute()
        {
            return DataPortal.Execute<cmdListSpecification>(new cmdListSpecification());
        }

        protected override void DataPortal_Execute()
        {
            // list all specifications in the repository
            using (IDALPA DA = DALManager.GetDAL())
            {
                Result = DA.GetAllSpecification();
                // The transaction is committed even though only a read was made, and the DAL is
                // disposed when the using block ends.
                DA.CommitTransaction();
            }
        }
    }
}

/*
 * Copies the contents of the Access database, reached through Manager's OleDb connection and
 * transaction, into a PostgreSQL database whose connection string the caller supplies. The
 * PostgreSQL tables are first emptied by one TRUNCATE. Each table is then filled in turn: a
 * transaction is opened, an Access reader or the user list is walked row by row, one parameterised
 * INSERT is run per row, and the transaction is committed before the next table starts.
 * Self-referencing foreign keys on UnidadeAdministrativa and EvalGroup are dropped before their
 * rows go in and re-added afterwards. On any failure the open transaction is rolled back, the
 * connection is closed and the error is wrapped.
 */
namespace BusinessPA.DAL
{
    using System;
    using System.Data.OleDb;
    using System.Windows;
    using Csla.Data;
    using MineRex;
    using System.Data;
    using Npgsql;
    using NpgsqlTypes;

    /// <summary>
    /// Main DAL class. Implements the unique PA DAL interface.
    /// </summary>
    internal partial class DALAccess: IDALPA, IDisposable
    {
        /// <summary>
        /// Export local access database to PostgreSQL database.
        /// </summary>
        /// <param name="PostgreSQLConnString">PostgreSQL connection string.</param>
        public void ExportFromAccessToPostgreSQL(string PostgreSQLConnString)
        {
            // These are declared outside the try block so the catch and finally blocks can roll
            // back the open transaction and close the connection. The command, transaction and
            // reader variables are reassigned for each table in turn, so at any moment they refer
            // only to the table being copied.
            NpgsqlCommand cmdPgSQL = null;
            NpgsqlConnection cnPgSQL = null;
            NpgsqlTransaction trnPgSQL = null;
            // This single reader variable is reused for every Access table. Each block opens it
            // with a new SafeDataReader and closes it before the next block reassigns it.
            SafeDataReader srdrBB = null;

            // Tables are committed one at a time. If a later table fails, the tables committed
            // before it stay filled in PostgreSQL, and only the failing table's transaction is
            // rolled back by the catch block below.
            try
            {
                //----------------------------------------------------
                // Connect to the access database
                //----------------------------------------------------

                // Get table UnidadeAdministrativa
                OleDbCommand cmdUA = new OleDbCommand("Select * From UnidadeAdministrativa", Manager.Connection, Manager.Transaction);
                // The Access reader for UnidadeAdministrativa is opened before the PostgreSQL side
                // exists. It runs inside Manager.Transaction, so it sees the same Access state as
                // the rest of this DAL, and it is consumed by the first export block after the
                // truncate.
                srdrBB = new SafeDataReader(cmdUA.ExecuteReader());
                
                //--------------------------------------------------------------------
                // Connect to the new PosgreSQL database
                //--------------------------------------------------------------------

                cnPgSQL = new NpgsqlConnection(PostgreSQLConnString);
                // One PostgreSQL connection is kept open for the whole export. Every transaction
                // and command below is bound to it, and it is closed only in the catch or finally
                // block.
                cnPgSQL.Open();

                // Clear new tables                
                trnPgSQL = cnPgSQL.BeginTransaction();
                // Every destination table is listed in one TRUNCATE statement. PostgreSQL refuses
                // to truncate a table that another table references unless the referencing table
                // is in the same command, so a new table that references any of these must be
                // added to this list. Emptying the tables first also keeps the copied Ids from
                // colliding with rows left over from an earlier run.
                cmdPgSQL = new NpgsqlCommand(@"TRUNCATE ""USER"", ""Participation"",""USER_X_GROUP"", ""UnidadeAdministrativa"", ""AVFFRNTUSE"" ,""DeniedAVFPT"",""ParticipationAutoevalInAVF"" , ""SCHA"", ""EVAL"",""AVF"" , ""AVFFR"", ""AVFFRNT"",""EvalGroup"",""NonUserParticipant"",""DISCAVF"",""DISCAVFEX"" ,""DeniedAVF"" ,""AVFMediaContent"",""RefAVF"",""AVFFRMediaContent"",""DeniedAVFEG"", ""CompanyInfo"",""REGISTRATION"",""MultiFBFormula"",""SCHARegistration"",""Settings"",""PG"",""SpecImport"",""USERGROUP"" ;", cnPgSQL, trnPgSQL);
                cmdPgSQL.ExecuteNonQuery();
                // The truncate is committed on its own, before any data is copied. From here on
                // the PostgreSQL tables are empty even if the export later fails.
                trnPgSQL.Commit(); 

                //--------------------------------------------------------------------
                // Export data
                //--------------------------------------------------------------------

                // Table UnidadeAdministrativa
                // Remove constraints
                trnPgSQL = cnPgSQL.BeginTransaction();
                // The self-reference from IdPai to Id is removed while rows are loaded. Access
                // returns the units in no guaranteed order, so a child unit can arrive before its
                // parent, and with the constraint in place that insert would be rejected.
                cmdPgSQL = new NpgsqlCommand(@"ALTER TABLE ""UnidadeAdministrativa"" DROP CONSTRAINT ""FK_UnidadeAdministrativa_IdPai"";", cnPgSQL, trnPgSQL);
                cmdPgSQL.ExecuteNonQuery();

                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // The colon-prefixed names in the SQL are bound to the parameters created in the
                // loop. The same pattern of a text command with named placeholders is repeated for
                // each table below.
                cmdPgSQL.CommandText = @"Insert INTO ""UnidadeAdministrativa"" (""Id"",""Nome"",""IdPai"",""IsRoot"",""ConcurrencyId"") Values (:Id,:Nome,:IdPai,:IsRoot,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                // Loop through all rows
                while (srdrBB.Read())
                {
                    // The parameter list is rebuilt on each row and declares the PostgreSQL type
                    // and the varchar size for each column. For example, Id and IdPai are Varchar
                    // 32 and Nome is Varchar 80.
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Nome", NpgsqlTypes.NpgsqlDbType.Varchar, 80));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":IdPai", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":IsRoot", NpgsqlTypes.NpgsqlDbType.Boolean));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));

                    // The statement is prepared after the typed parameters have been re-added, so
                    // PostgreSQL receives the declared types. The values assigned afterwards are
                    // looked up by name without the colon and must match the parameters added
                    // above.
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["Nome"].Value = srdrBB.GetString("Nome");
                    // When Util.IsNullOrBlank reports the Access IdPai as blank, NULL is written
                    // instead, so a root unit is stored with no parent. For example, an IdPai of
                    // "" goes to PostgreSQL as NULL rather than as an empty string that would have
                    // to match some Id.
                    if (!Util.IsNullOrBlank(srdrBB.GetString("IdPai")))
                    {
                        cmdPgSQL.Parameters["IdPai"].Value = srdrBB.GetString("IdPai");
                    }
                    else
                    {
                        cmdPgSQL.Parameters["IdPai"].Value = DBNull.Value;
                    }
                    cmdPgSQL.Parameters["IsRoot"].Value = srdrBB.GetBoolean("IsRoot");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    // A single-row INSERT reports 1 affected row on success. A result of 0 is
                    // treated as a failed copy and raises an InfoException naming the Access Id.
                    // The catch block wraps this error, and the rollback discards this table's
                    // rows.
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                    {
                        throw new InfoException("Erro na inclusão da unidade administrativa Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                    }
                }
                // The UnidadeAdministrativa reader is finished here and closed before the srdrBB
                // variable is reused for the next Access query.
                srdrBB.Close();

                // Restore constraints and commit
                cmdPgSQL = new NpgsqlCommand(@"ALTER TABLE ""UnidadeAdministrativa"" ADD CONSTRAINT ""FK_UnidadeAdministrativa_IdPai"" FOREIGN KEY (""IdPai"") REFERENCES ""UnidadeAdministrativa"" (""Id"") MATCH SIMPLE ON UPDATE CASCADE ON DELETE CASCADE;", cnPgSQL, trnPgSQL);
                cmdPgSQL.ExecuteNonQuery();
                // Units are committed before users are loaded. USER rows carry a
                // UnidadeAdministrativa Id that refers to this table.
                trnPgSQL.Commit();

                // Table USER
                trnPgSQL = cnPgSQL.BeginTransaction();

                // Create all users from Access
                UserData[] arrUser = this.GetAllUSERS();

                // Unlike the other tables, users come from this class's GetAllUSERS, which returns
                // a UserData array. They are not read straight from an Access reader, so the
                // column values below come from UserData properties.
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                cmdPgSQL.CommandText = @"Insert INTO ""USER"" (""Id"",""LoginId"",""CustomerCode"",""Password"", ""UnidadeAdministrativa"",""Data"",""ConcurrencyId"") Values (:Id,:LoginId,:CustomerCode,:Password,:UnidadeAdministrativa,:Data,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                // An empty array simply skips the loop, and the commit below then leaves USER
                // empty.
                foreach (UserData ud in arrUser)
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":LoginId", NpgsqlTypes.NpgsqlDbType.Varchar, 30));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":CustomerCode", NpgsqlTypes.NpgsqlDbType.Varchar, 30));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Password", NpgsqlTypes.NpgsqlDbType.Bigint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":UnidadeAdministrativa", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));

                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = ud.Id;
                    cmdPgSQL.Parameters["LoginId"].Value = ud.LoginId;
                    cmdPgSQL.Parameters["CustomerCode"].Value = ud.CustomerCode;
                    // The Password column receives the Bigint value returned by GetStableHashCode
                    // for ud.Password, not the password text itself. Whatever reads USER.Password
                    // in PostgreSQL must compare against that number.
                    cmdPgSQL.Parameters["Password"].Value = ud.Password.GetStableHashCode();
                    // A blank administrative unit Id is stored as NULL instead of an empty string,
                    // following the same rule as IdPai above.
                    if (!Util.IsNullOrBlank(ud.IdUnidadeAdministrativa))
                    {
                        cmdPgSQL.Parameters["UnidadeAdministrativa"].Value = ud.IdUnidadeAdministrativa;
                    }
                    else
                    {
                        cmdPgSQL.Parameters["UnidadeAdministrativa"].Value = DBNull.Value;
                    }
                    // The whole UserData object is passed through Util.SerializeObject and stored
                    // as bytea. Changing the UserData type can therefore change what is written
                    // here and what later reads of this column must handle.
                    cmdPgSQL.Parameters["Data"].Value = Util.SerializeObject(ud);
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = ud.ConcurrencyId;
                    
                    // A zero row count aborts the export with the failing user's Id in the
                    // message.
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão do usuário Id='" + ud.Id + "' no PostgreSQL."); 
                        }
                }
                // All users are committed together. An error on any one user rolls back every user
                // insert in this transaction.
                trnPgSQL.Commit();

                // Table Settings

                trnPgSQL = cnPgSQL.BeginTransaction();
                // Settings has a single bytea column and no key. The statement is not prepared, so
                // Npgsql sends it with the parameter as declared on each row.
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                cmdPgSQL.CommandText = @"Insert INTO ""Settings"" (""Data"") Values (:Data)";
                cmdPgSQL.CommandType = CommandType.Text;

                // This OleDb command variable is reused for every remaining Access query. Each
                // query runs on Manager.Connection within Manager.Transaction, like the first one.
                OleDbCommand cmdSettings = new OleDbCommand("Select * From Settings", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    // Binary columns are read through Util.GetLongBinaryValue, which is given the
                    // underlying data reader and the column's ordinal rather than going through
                    // SafeDataReader's typed getters. Every bytea column copied in this method is
                    // read this way.
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));

                    // Settings rows carry no Id, so the error message cannot name the failing row.
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão do registro da tabela 'Settings' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                // The reader is closed before the commit. Settings is then committed independently
                // of the tables that follow.
                trnPgSQL.Commit();

                // Table SCHA

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // SCHA is loaded before AVF, DISCAVF, DISCAVFEX, EVAL and SCHARegistration, whose
                // rows carry a SCHAId. Keep this order if PostgreSQL enforces those references.
                cmdPgSQL.CommandText = @"Insert INTO ""SCHA"" (""Id"",""SCHAName"",""CreatorEntityName"",""SCHAType"",""SCHADocId"", ""Version"",""Subversion"",""Data"",""ConcurrencyId"") Values (:Id,:SCHAName,:CreatorEntityName,:SCHAType,:SCHADocId,:Version,:Subversion,:Data,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From SCHA", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":SCHAName", NpgsqlTypes.NpgsqlDbType.Varchar, 80));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":CreatorEntityName", NpgsqlTypes.NpgsqlDbType.Varchar, 80));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":SCHAType", NpgsqlTypes.NpgsqlDbType.Integer));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":SCHADocId", NpgsqlTypes.NpgsqlDbType.Bigint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Version", NpgsqlTypes.NpgsqlDbType.Integer));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Subversion", NpgsqlTypes.NpgsqlDbType.Integer));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["SCHAName"].Value = srdrBB.GetString("SCHAName");
                    cmdPgSQL.Parameters["CreatorEntityName"].Value = srdrBB.GetString("CreatorEntityName");
                    cmdPgSQL.Parameters["SCHAType"].Value = srdrBB.GetInt32("SCHAType");
                    // SCHADocId is read from Access as a 32-bit integer and bound to a Bigint
                    // parameter. The value widens unchanged, so 1234 is stored as 1234.
                    cmdPgSQL.Parameters["SCHADocId"].Value = srdrBB.GetInt32("SCHADocId");
                    cmdPgSQL.Parameters["Version"].Value = srdrBB.GetInt32("Version");
                    cmdPgSQL.Parameters["Subversion"].Value = srdrBB.GetInt32("Subversion");
                    // The SCHA body is copied as raw bytes. It is not interpreted on the way
                    // through.
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão da esquema de avaliação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                // SCHA is committed here. A failure in any later table leaves these rows in place.
                trnPgSQL.Commit();

                // Table AVF

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // AVF rows carry the SCHAId loaded just above. The AVF Ids are in turn referenced
                // by AVFFR, AVFMediaContent, DISCAVF, RefAVF and the Denied tables, which all come
                // later.
                cmdPgSQL.CommandText = @"Insert INTO ""AVF"" (""Id"",""SCHAId"",""Data"",""ConcurrencyId"") Values (:Id,:SCHAId,:Data,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From AVF", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":SCHAId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    // SCHAId is copied as a string with no blank-to-NULL rule, unlike IdPai and
                    // the user's administrative unit.
                    cmdPgSQL.Parameters["SCHAId"].Value = srdrBB.GetString("SCHAId");
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão da fator de avaliação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table AVFFR

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // AVFFR rows point at AVF through AVFId and are loaded after AVF. AVFFRNT and
                // AVFFRMediaContent, which point at AVFFR, are loaded after this block.
                cmdPgSQL.CommandText = @"Insert INTO ""AVFFR"" (""Id"",""AVFId"",""PredefinedNotes"",""Data"",""Active"",""ConcurrencyId"") Values (:Id,:AVFId,:PredefinedNotes,:Data,:Active,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From AVFFR", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":PredefinedNotes", NpgsqlTypes.NpgsqlDbType.Boolean));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Active", NpgsqlTypes.NpgsqlDbType.Boolean));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["AVFId"].Value = srdrBB.GetString("AVFId");
                    // Both booleans come from SafeDataReader.GetBoolean and are bound to
                    // PostgreSQL Boolean parameters.
                    cmdPgSQL.Parameters["PredefinedNotes"].Value = srdrBB.GetBoolean("PredefinedNotes");
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));
                    cmdPgSQL.Parameters["Active"].Value = srdrBB.GetBoolean("Active");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");
                    
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão da ffrase de fator de avaliação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table AVFFRNT

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // The column named Order is a reserved word in SQL. It works here only because
                // every identifier in the statement is double-quoted, so that quoting must be kept
                // if the statement is edited.
                cmdPgSQL.CommandText = @"Insert INTO ""AVFFRNT"" (""Id"",""AVFFRId"",""NT"",""Order"",""ConcurrencyId"") Values (:Id,:AVFFRId,:NT,:Order,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From AVFFRNT", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFFRId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":NT", NpgsqlTypes.NpgsqlDbType.Real));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Order", NpgsqlTypes.NpgsqlDbType.Smallint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["AVFFRId"].Value = srdrBB.GetString("AVFFRId");
                    // NT is read as a single-precision float and stored as Real. Both are 32-bit
                    // types, so the value passes through without a precision change.
                    cmdPgSQL.Parameters["NT"].Value = srdrBB.GetFloat("NT");
                    // Order is read as Int16 and bound as Smallint. An Access value that does not
                    // fit 16 bits would fail in GetInt16 before reaching PostgreSQL.
                    cmdPgSQL.Parameters["Order"].Value = srdrBB.GetInt16("Order");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");
                    
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de opção de nota em frase de fator de avaliação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table AVFMediaContent

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // Media content for AVF rows carries layout data alongside the content bytes: a
                // content type, horizontal and vertical alignment codes, width, height and order.
                // The AVFFRMediaContent block below repeats this shape for AVFFR rows.
                cmdPgSQL.CommandText = @"Insert INTO ""AVFMediaContent"" (""Id"",""AVFId"",""Description"",""ContentType"",""Content"",""HAlignment"",""VAlignment"",""Width"",""Height"",""Order"",""ConcurrencyId"") Values (:Id,:AVFId,:Description,:ContentType,:Content,:HAlignment,:VAlignment,:Width,:Height,:Order,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From AVFMediaContent", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Description", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ContentType", NpgsqlTypes.NpgsqlDbType.Smallint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Content", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":HAlignment", NpgsqlTypes.NpgsqlDbType.Smallint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":VAlignment", NpgsqlTypes.NpgsqlDbType.Smallint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Width", NpgsqlTypes.NpgsqlDbType.Real));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Height", NpgsqlTypes.NpgsqlDbType.Real));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Order", NpgsqlTypes.NpgsqlDbType.Integer));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["AVFId"].Value = srdrBB.GetString("AVFId");
                    // Description is the only media column checked for NULL. A NULL description in
                    // Access stays NULL in PostgreSQL instead of going through
                    // Util.GetLongBinaryValue.
                    if (!srdrBB.IsDBNull("Description"))
                    {
                        cmdPgSQL.Parameters["Description"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Description"));
                    }
                    else
                    {
                        cmdPgSQL.Parameters["Description"].Value = DBNull.Value;
                    }
                    // ContentType and the two alignment codes are read as bytes and bound as
                    // Smallint. A byte value from 0 to 255 always fits in that range.
                    cmdPgSQL.Parameters["ContentType"].Value = srdrBB.GetByte("ContentType");
                    cmdPgSQL.Parameters["Content"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Content"));
                    cmdPgSQL.Parameters["HAlignment"].Value = srdrBB.GetByte("HAlignment");
                    cmdPgSQL.Parameters["VAlignment"].Value = srdrBB.GetByte("VAlignment");
                    // Width and Height are read as 32-bit floats and stored as Real.
                    cmdPgSQL.Parameters["Width"].Value = srdrBB.GetFloat("Width");
                    cmdPgSQL.Parameters["Height"].Value = srdrBB.GetFloat("Height");
                    cmdPgSQL.Parameters["Order"].Value = srdrBB.GetInt32("Order");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");
                    
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de dados de media em fator de avaliação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table AVFFRMediaContent

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // This block mirrors the AVFMediaContent block, except that rows are keyed to
                // AVFFRId instead of AVFId. A change to either media block's columns usually needs
                // the same change in the other.
                cmdPgSQL.CommandText = @"Insert INTO ""AVFFRMediaContent"" (""Id"",""AVFFRId"",""Description"",""ContentType"",""Content"",""HAlignment"",""VAlignment"",""Width"",""Height"",""Order"",""ConcurrencyId"") Values (:Id,:AVFFRId,:Description,:ContentType,:Content,:HAlignment,:VAlignment,:Width,:Height,:Order,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From AVFFRMediaContent", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFFRId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Description", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ContentType", NpgsqlTypes.NpgsqlDbType.Smallint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Content", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":HAlignment", NpgsqlTypes.NpgsqlDbType.Smallint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":VAlignment", NpgsqlTypes.NpgsqlDbType.Smallint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Width", NpgsqlTypes.NpgsqlDbType.Real));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Height", NpgsqlTypes.NpgsqlDbType.Real));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Order", NpgsqlTypes.NpgsqlDbType.Integer));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));

                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["AVFFRId"].Value = srdrBB.GetString("AVFFRId");
                    // The same NULL rule as in the AVF media block applies: only Description is
                    // mapped to NULL when it is missing in Access.
                    if (!srdrBB.IsDBNull("Description"))
                    {
                        cmdPgSQL.Parameters["Description"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Description"));
                    }
                    else
                    {
                        cmdPgSQL.Parameters["Description"].Value = DBNull.Value;
                    }
                    cmdPgSQL.Parameters["ContentType"].Value = srdrBB.GetByte("ContentType");
                    cmdPgSQL.Parameters["Content"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Content"));
                    cmdPgSQL.Parameters["HAlignment"].Value = srdrBB.GetByte("HAlignment");
                    cmdPgSQL.Parameters["VAlignment"].Value = srdrBB.GetByte("VAlignment");
                    cmdPgSQL.Parameters["Width"].Value = srdrBB.GetFloat("Width");
                    cmdPgSQL.Parameters["Height"].Value = srdrBB.GetFloat("Height");
                    cmdPgSQL.Parameters["Order"].Value = srdrBB.GetInt32("Order");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                    {
                        throw new InfoException("Erro na inclusão de dados de media em frase de fator de avaliação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                    }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table DISCAVF

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // DISCAVF rows carry both a SCHAId and an AVFId, so both SCHA and AVF must already
                // be loaded by the time this block runs.
                cmdPgSQL.CommandText = @"Insert INTO ""DISCAVF"" (""Id"",""SCHAId"",""AVFId"",""Data"",""ConcurrencyId"") Values (:Id,:SCHAId,:AVFId,:Data,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From DISCAVF", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":SCHAId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["SCHAId"].Value = srdrBB.GetString("SCHAId");
                    cmdPgSQL.Parameters["AVFId"].Value = srdrBB.GetString("AVFId");
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");
                    
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão da DISCAVF Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table DISCAVFEX

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // DISCAVFEX rows carry a SCHAId and a binary Data column. RefAVF, loaded next,
                // refers back to these rows through DISCAVFEXId.
                cmdPgSQL.CommandText = @"Insert INTO ""DISCAVFEX"" (""Id"",""SCHAId"",""Data"",""ConcurrencyId"") Values (:Id,:SCHAId,:Data,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From DISCAVFEX", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":SCHAId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["SCHAId"].Value = srdrBB.GetString("SCHAId");
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão da DISCAVFEX Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table RefAVF

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // RefAVF has no ConcurrencyId column. Each row links an AVFId to a DISCAVFEXId,
                // and both of those tables are filled earlier in this method.
                cmdPgSQL.CommandText = @"Insert INTO ""RefAVF"" (""Id"",""AVFId"",""DISCAVFEXId"") Values (:Id,:AVFId,:DISCAVFEXId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From RefAVF", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":DISCAVFEXId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["AVFId"].Value = srdrBB.GetString("AVFId");
                    cmdPgSQL.Parameters["DISCAVFEXId"].Value = srdrBB.GetString("DISCAVFEXId");
                    
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de referência a fator por fórmula, Id: '" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table EVAL

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // EVAL is the only table here built with AddWithValue and left unprepared. Npgsql
                // infers each parameter's type from the CLR value passed in, so a string Id
                // becomes text and a bool becomes boolean. The others declare NpgsqlDbType
                // explicitly.
                cmdPgSQL.CommandText = @"Insert INTO ""EVAL"" (""Id"",""SCHAId"",""Title"",""Suspended"",""Evtor_Rpts"",""AutomaticUpdateSCHAData"",""Data"",""ConcurrencyId"",""AllowSelfEvaluation"",""StartDate"",""EndDate"",""RefStartDate"",""RefEndDate"") Values (:Id,:SCHAId,:Title,:Suspended,:Evtor_Rpts,:AutomaticUpdateSCHAData,:Data,:ConcurrencyId,:AllowSelfEvaluation,:StartDate,:EndDate,:RefStartDate,:RefEndDate);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From EVAL", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    // Because the parameter types are inferred, the order of AddWithValue calls
                    // does not need to match the column list. The names must still match the
                    // placeholders in the SQL.
                    cmdPgSQL.Parameters.AddWithValue(":Id", srdrBB.GetString("Id"));
                    cmdPgSQL.Parameters.AddWithValue(":SCHAId", srdrBB.GetString("SCHAId"));
                    cmdPgSQL.Parameters.AddWithValue(":Title", srdrBB.GetString("Title"));
                    cmdPgSQL.Parameters.AddWithValue(":Suspended", srdrBB.GetBoolean("Suspended"));
                    cmdPgSQL.Parameters.AddWithValue(":Evtor_Rpts", srdrBB.GetBoolean("Evtor_Rpts"));
                    cmdPgSQL.Parameters.AddWithValue(":AutomaticUpdateSCHAData", srdrBB.GetBoolean("AutomaticUpdateSCHAData"));
                    // Data is passed as whatever Util.GetLongBinaryValue returns, so its
                    // PostgreSQL type is inferred from that object instead of being declared as
                    // Bytea.
                    cmdPgSQL.Parameters.AddWithValue(":Data", Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data")));
                    cmdPgSQL.Parameters.AddWithValue(":ConcurrencyId", srdrBB.GetInt32("ConcurrencyId"));
                    cmdPgSQL.Parameters.AddWithValue(":AllowSelfEvaluation", srdrBB.GetBoolean("AllowSelfEvaluation"));

                    // One nullable DateTime is reused for all four date columns. It is reassigned
                    // from the reader before each one is tested.
                    DateTime? dt;

                    // SafeDataReader reports a NULL date as default(DateTime), which is
                    // DateTime.MinValue. The test below turns that sentinel back into "no value".
                    dt = srdrBB.GetDateTime("StartDate");
                    if (dt.HasValue)
                    {
                        // Any Access date equal to default(DateTime) is treated as absent, so it
                        // is written as NULL rather than as the year-one minimum timestamp.
                        if (dt.Value == default(DateTime)) { dt = null; }
                    }

                    if (dt.HasValue)
                    {
                        // The Access value has Kind Unspecified. ToLocalTime treats an Unspecified
                        // value as UTC and shifts it to local time, then ToUniversalTime shifts it
                        // back. The clock value is kept and Kind becomes Utc. For example, in a
                        // UTC-3 zone 10:00 becomes 07:00 local and then 10:00 Utc.
                        cmdPgSQL.Parameters.AddWithValue(":StartDate", dt.Value.ToLocalTime().ToUniversalTime());
                    }
                    else
                    {
                        cmdPgSQL.Parameters.AddWithValue(":StartDate", DBNull.Value);
                    }
                    
                    // EndDate follows the same rules as StartDate: a default(DateTime) value
                    // becomes NULL, and any other value gets the local-then-universal round trip.
                    dt = srdrBB.GetDateTime("EndDate");
                    if (dt.HasValue)
                    {
                        if (dt.Value == default(DateTime)) { dt = null; }
                    }
                    
                    if (dt.HasValue)
                    {
                        cmdPgSQL.Parameters.AddWithValue(":EndDate", dt.Value.ToLocalTime().ToUniversalTime());
                    }
                    else
                    {
                        cmdPgSQL.Parameters.AddWithValue(":EndDate", DBNull.Value);
                    }
                    
                    // RefStartDate uses the identical sentinel test and conversion. Any change to
                    // the date handling should be applied to all four dates in this block.
                    dt = srdrBB.GetDateTime("RefStartDate");
                    if (dt.HasValue)
                    {
                        if (dt.Value == default(DateTime)) { dt = null; }
                    }
                    
                    if (dt.HasValue)
                    {
                        cmdPgSQL.Parameters.AddWithValue(":RefStartDate", dt.Value.ToLocalTime().ToUniversalTime());
                    }
                    else
                    {
                        cmdPgSQL.Parameters.AddWithValue(":RefStartDate", DBNull.Value);
                    }
                    
                    // RefEndDate is the last of the four dates. After it, every placeholder in the
                    // INSERT has a parameter.
                    dt = srdrBB.GetDateTime("RefEndDate");
                    if (dt.HasValue)
                    {
                        if (dt.Value == default(DateTime)) { dt = null; }
                    }
                    
                    if (dt.HasValue)
                    {
                        cmdPgSQL.Parameters.AddWithValue(":RefEndDate", dt.Value.ToLocalTime().ToUniversalTime());
                    }
                    else
                    {
                        cmdPgSQL.Parameters.AddWithValue(":RefEndDate", DBNull.Value);
                    }

                    // The failing evaluation's Id goes into the message before the catch block
                    // wraps it.
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão da processo de avaliação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table EvalGroup

                // Remove constraints on self-reference of parentid on parentgroupid
                trnPgSQL = cnPgSQL.BeginTransaction();
                // EvalGroup refers to itself through ParentGroupId, just as UnidadeAdministrativa
                // does through IdPai. The constraint is dropped so child groups read before their
                // parents can still be inserted.
                cmdPgSQL = new NpgsqlCommand(@"ALTER TABLE ""EvalGroup"" DROP CONSTRAINT ""FK_EvalGroup_ParentGroupId_Id"";", cnPgSQL, trnPgSQL);
                cmdPgSQL.ExecuteNonQuery();

                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // EvalGroup rows carry an EvalId, so EVAL must be committed first, as it is above.
                cmdPgSQL.CommandText = @"Insert INTO ""EvalGroup"" (""Id"",""EvalId"",""Title"",""Description"",""AllowAutoeval"",""Deactivated"",""ParentGroupId"",""ConcurrencyId"") Values (:Id,:EvalId,:Title,:Description,:AllowAutoeval,:Deactivated,:ParentGroupId,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From EvalGroup", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvalId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Title", NpgsqlTypes.NpgsqlDbType.Varchar, 80));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Description", NpgsqlTypes.NpgsqlDbType.Varchar, 255));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AllowAutoeval", NpgsqlTypes.NpgsqlDbType.Boolean));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Deactivated", NpgsqlTypes.NpgsqlDbType.Boolean));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ParentGroupId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));


                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["EvalId"].Value = srdrBB.GetString("EvalId");
                    cmdPgSQL.Parameters["Title"].Value = srdrBB.GetString("Title");
                    // Description is bound as Varchar 255 and read with GetString, without a NULL
                    // check.
                    cmdPgSQL.Parameters["Description"].Value = srdrBB.GetString("Description");
                    cmdPgSQL.Parameters["AllowAutoeval"].Value = srdrBB.GetBoolean("AllowAutoeval");
                    cmdPgSQL.Parameters["Deactivated"].Value = srdrBB.GetBoolean("Deactivated");
                    // A NULL ParentGroupId marks a top-level group and is kept as NULL. This test
                    // uses IsDBNull directly instead of the blank-string rule applied to IdPai.
                    if (srdrBB.IsDBNull("ParentGroupId"))
                    {
                        cmdPgSQL.Parameters["ParentGroupId"].Value = DBNull.Value;
                    }
                    else
                    {
                        cmdPgSQL.Parameters["ParentGroupId"].Value = srdrBB.GetString("ParentGroupId");
                    }
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");
                    
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão da grupo de avaliação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                // The reader is closed before the constraint is re-added, while the transaction is
                // still open.
                srdrBB.Close();
                // Reset constraints
                cmdPgSQL = new NpgsqlCommand(@"ALTER TABLE ""EvalGroup"" ADD CONSTRAINT ""FK_EvalGroup_ParentGroupId_Id"" FOREIGN KEY (""ParentGroupId"") REFERENCES ""EvalGroup"" (""Id"") MATCH SIMPLE ON UPDATE CASCADE ON DELETE CASCADE;", cnPgSQL, trnPgSQL);
                // Re-adding the foreign key checks every ParentGroupId loaded above against the
                // loaded Ids. A dangling parent makes this fail, and the catch block then rolls
                // back the groups and the dropped constraint together.
                cmdPgSQL.ExecuteNonQuery();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // The groups and the restored constraint are committed together, so PostgreSQL
                // never keeps EvalGroup without its self-reference.
                trnPgSQL.Commit();

                // Table NonUserParticipant

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // NonUserParticipant rows carry an EvalId, so they are loaded after EVAL.
                // Participation rows, loaded next, refer to them.
                cmdPgSQL.CommandText = @"Insert INTO ""NonUserParticipant"" (""Id"",""EvalId"",""CustomerCode"",""Data"",""ConcurrencyId"") Values (:Id,:EvalId,:CustomerCode,:Data,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From NonUserParticipant", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvalId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":CustomerCode", NpgsqlTypes.NpgsqlDbType.Varchar, 30));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["EvalId"].Value = srdrBB.GetString("EvalId");
                    cmdPgSQL.Parameters["CustomerCode"].Value = srdrBB.GetString("CustomerCode");
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão da participante não-usuário Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table Participation

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // Participation rows point at EvalGroup, NonUserParticipant and USER through their
                // Id columns, and each of those tables is filled earlier in this method.
                cmdPgSQL.CommandText = @"Insert INTO ""Participation"" (""Id"",""EvalGroupId"",""NonUserParticipantId"",""UserParticipantId"",""UR"",""AE"",""Data"",""ConcurrencyId"") Values (:Id,:EvalGroupId,:NonUserParticipantId,:UserParticipantId,:UR,:AE,:Data,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From Participation", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvalGroupId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":NonUserParticipantId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":UserParticipantId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":UR", NpgsqlTypes.NpgsqlDbType.Integer));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AE", NpgsqlTypes.NpgsqlDbType.Boolean));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["EvalGroupId"].Value = srdrBB.GetString("EvalGroupId");
                    cmdPgSQL.Parameters["NonUserParticipantId"].Value = srdrBB.GetString("NonUserParticipantId");
                    cmdPgSQL.Parameters["UserParticipantId"].Value = srdrBB.GetString("UserParticipantId");                    
                    // UR is copied as an Integer and AE as a Boolean, both taken straight from the
                    // Access columns.
                    cmdPgSQL.Parameters["UR"].Value = srdrBB.GetInt32("UR");
                    cmdPgSQL.Parameters["AE"].Value = srdrBB.GetBoolean("AE");
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");
                    
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de participação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table AVFFRNTUSE

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // AVFFRNTUSE carries Ids from groups, participations, factors, phrases and note
                // options, so it must stay after all of those tables. It also stores copies of
                // evaluator and evaluated codes and names beside those Ids.
                cmdPgSQL.CommandText = @"Insert INTO ""AVFFRNTUSE"" (""Id"",""EvalGroupId"",""ParticipationId"",""AVFId"",""AVFFRId"",""AVFFRNTId"",""EvaluatorId"",""EvaluatorCode"",""EvaluatorName"",""EvaluatorComment"",""EvaluatedId"",""EvaluatedCode"",""EvaluatedName"",""EvaluationDate"",""NT"",""Order"",""ConcurrencyId"") Values (:Id,:EvalGroupId,:ParticipationId,:AVFId,:AVFFRId,:AVFFRNTId,:EvaluatorId,:EvaluatorCode,:EvaluatorName,:EvaluatorComment,:EvaluatedId,:EvaluatedCode,:EvaluatedName,:EvaluationDate,:NT,:Order,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From AVFFRNTUSE", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvalGroupId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ParticipationId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFFRId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFFRNTId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvaluatorId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvaluatorCode", NpgsqlTypes.NpgsqlDbType.Varchar, 30));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvaluatorName", NpgsqlTypes.NpgsqlDbType.Varchar, 60));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvaluatorComment", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvaluatedId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvaluatedCode", NpgsqlTypes.NpgsqlDbType.Varchar, 30));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvaluatedName", NpgsqlTypes.NpgsqlDbType.Varchar, 60));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":EvaluationDate", NpgsqlTypes.NpgsqlDbType.Timestamp));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":NT", NpgsqlTypes.NpgsqlDbType.Real));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Order", NpgsqlTypes.NpgsqlDbType.Smallint));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["EvalGroupId"].Value = srdrBB.GetString("EvalGroupId");
                    cmdPgSQL.Parameters["ParticipationId"].Value = srdrBB.GetString("ParticipationId");
                    cmdPgSQL.Parameters["AVFId"].Value = srdrBB.GetString("AVFId");
                    cmdPgSQL.Parameters["AVFFRId"].Value = srdrBB.GetString("AVFFRId");
                    cmdPgSQL.Parameters["AVFFRNTId"].Value = srdrBB.GetString("AVFFRNTId");
                    cmdPgSQL.Parameters["EvaluatorId"].Value = srdrBB.GetString("EvaluatorId");
                    cmdPgSQL.Parameters["EvaluatorCode"].Value = srdrBB.GetString("EvaluatorCode");
                    cmdPgSQL.Parameters["EvaluatorName"].Value = srdrBB.GetString("EvaluatorName");
                    // EvaluatorComment can be NULL in Access. It is passed through
                    // Util.GetLongBinaryValue only when present, and otherwise stored as NULL.
                    if (!srdrBB.IsDBNull("EvaluatorComment"))
                    {
                        cmdPgSQL.Parameters["EvaluatorComment"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("EvaluatorComment"));
                    }
                    else
                    {
                        cmdPgSQL.Parameters["EvaluatorComment"].Value = DBNull.Value;
                    }
                    cmdPgSQL.Parameters["EvaluatedId"].Value = srdrBB.GetString("EvaluatedId");
                    cmdPgSQL.Parameters["EvaluatedCode"].Value = srdrBB.GetString("EvaluatedCode");
                    cmdPgSQL.Parameters["EvaluatedName"].Value = srdrBB.GetString("EvaluatedName");
                    // EvaluationDate gets the same Unspecified-to-Utc round trip as the EVAL
                    // dates. Unlike them, it has no default(DateTime) check, so a missing date is
                    // written as the minimum value.
                    cmdPgSQL.Parameters["EvaluationDate"].Value = srdrBB.GetDateTime("EvaluationDate").ToLocalTime().ToUniversalTime();
                    cmdPgSQL.Parameters["NT"].Value = srdrBB.GetFloat("NT");
                    cmdPgSQL.Parameters["Order"].Value = srdrBB.GetInt16("Order");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");
                    
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de nota em avaliação Id='" + srdrBB.GetString("Id") + "' no PostgreSQL."); 
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table CompanyInfo

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // CompanyInfo has no Id column. Its rows are copied as they are, including an
                // optional ImageData blob.
                cmdPgSQL.CommandText = @"Insert INTO ""CompanyInfo"" (""Company"",""Document"",""PersonType"",""AddressLine1"",""AddressLine2"",""PostalCode"",""City"",""State"",""Country"",""ImageData"",""ConcurrencyId"") Values (:Company,:Document,:PersonType,:AddressLine1,:AddressLine2,:PostalCode,:City,:State,:Country,:ImageData,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From CompanyInfo", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Company", NpgsqlTypes.NpgsqlDbType.Varchar, 80));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Document", NpgsqlTypes.NpgsqlDbType.Varchar, 30));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":PersonType", NpgsqlTypes.NpgsqlDbType.Integer));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AddressLine1", NpgsqlTypes.NpgsqlDbType.Varchar, 60));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AddressLine2", NpgsqlTypes.NpgsqlDbType.Varchar, 60));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":PostalCode", NpgsqlTypes.NpgsqlDbType.Varchar, 12));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":City", NpgsqlTypes.NpgsqlDbType.Varchar, 30));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":State", NpgsqlTypes.NpgsqlDbType.Varchar, 3));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Country", NpgsqlTypes.NpgsqlDbType.Varchar, 3));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ImageData", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Company"].Value = srdrBB.GetString("Company");
                    cmdPgSQL.Parameters["Document"].Value = srdrBB.GetString("Document");
                    cmdPgSQL.Parameters["PersonType"].Value = srdrBB.GetInt32("PersonType");
                    cmdPgSQL.Parameters["AddressLine1"].Value = srdrBB.GetString("AddressLine1");
                    cmdPgSQL.Parameters["AddressLine2"].Value = srdrBB.GetString("AddressLine2");
                    cmdPgSQL.Parameters["PostalCode"].Value = srdrBB.GetString("PostalCode");
                    cmdPgSQL.Parameters["City"].Value = srdrBB.GetString("City");
                    cmdPgSQL.Parameters["State"].Value = srdrBB.GetString("State");
                    cmdPgSQL.Parameters["Country"].Value = srdrBB.GetString("Country");
                    if (!srdrBB.IsDBNull("ImageData"))
                    {
                        cmdPgSQL.Parameters["ImageData"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("ImageData"));
                    }
                    else
                    {
                        cmdPgSQL.Parameters["ImageData"].Value = DBNull.Value;
                    }
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");
                    
                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            // With no Id available, this message does not identify which
                            // CompanyInfo row failed.
                            throw new InfoException("Erro na inclusão de dados da entidade usuária no PostgreSQL."); 
                        }
                }
                srdrBB.Close();
                trnPgSQL.Commit();

                // Table DeniedAVF

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // DeniedAVF, DeniedAVFEG and DeniedAVFPT share one shape: Id, ObjectId, AVFId and
                // ConcurrencyId. Each pairs some object's Id with an AVF Id, and they differ only
                // in table name and error text.
                cmdPgSQL.CommandText = @"Insert INTO ""DeniedAVF"" (""Id"",""ObjectId"",""AVFId"",""ConcurrencyId"") Values (:Id,:ObjectId,:AVFId,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From DeniedAVF", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ObjectId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["ObjectId"].Value = srdrBB.GetString("ObjectId");
                    cmdPgSQL.Parameters["AVFId"].Value = srdrBB.GetString("AVFId");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de dados da fatores de avaliação negados em avalição Id:'" + srdrBB.GetString("Id") + "' no PostgreSQL.");
                        } 
                }
                srdrBB.Close();
                trnPgSQL.Commit();

                // Table DeniedAVFEG

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // The DeniedAVFEG copy follows the DeniedAVF block exactly, apart from the table
                // names and the message text.
                cmdPgSQL.CommandText = @"Insert INTO ""DeniedAVFEG"" (""Id"",""ObjectId"",""AVFId"",""ConcurrencyId"") Values (:Id,:ObjectId,:AVFId,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From DeniedAVFEG", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ObjectId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["ObjectId"].Value = srdrBB.GetString("ObjectId");
                    cmdPgSQL.Parameters["AVFId"].Value = srdrBB.GetString("AVFId");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de dados da fatores de avaliação negados em grupo de avalição Id:'" + srdrBB.GetString("Id") + "' no PostgreSQL.");
                        }
                }
                srdrBB.Close();
                trnPgSQL.Commit();

                // Table DeniedAVFPT

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // DeniedAVFPT is the third table with this shape. Its ObjectId values are copied
                // as plain strings, like the other two.
                cmdPgSQL.CommandText = @"Insert INTO ""DeniedAVFPT"" (""Id"",""ObjectId"",""AVFId"",""ConcurrencyId"") Values (:Id,:ObjectId,:AVFId,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From DeniedAVFPT", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ObjectId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["ObjectId"].Value = srdrBB.GetString("ObjectId");
                    cmdPgSQL.Parameters["AVFId"].Value = srdrBB.GetString("AVFId");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de dados da fatores de avaliação negados em participação Id:'" + srdrBB.GetString("Id") + "' no PostgreSQL.");
                        }
                }
                srdrBB.Close();
                trnPgSQL.Commit();

                // Table ParticipationAutoevalInAVF

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // ParticipationAutoevalInAVF has no ConcurrencyId. Each row links a
                // ParticipationId to an AVFId, and both tables are filled earlier in this method.
                cmdPgSQL.CommandText = @"Insert INTO ""ParticipationAutoevalInAVF"" (""Id"",""ParticipationId"",""AVFId"") Values (:Id,:ParticipationId,:AVFId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From ParticipationAutoevalInAVF", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ParticipationId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":AVFId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    
                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["ParticipationId"].Value = srdrBB.GetString("ParticipationId");
                    cmdPgSQL.Parameters["AVFId"].Value = srdrBB.GetString("AVFId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de dados de autoavaliação em fator em participação, Id:'" + srdrBB.GetString("Id") + "' no PostgreSQL.");
                        }
                }
                srdrBB.Close();
                trnPgSQL.Commit();

                // Table REGISTRATION

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // REGISTRATION rows keep their name and key as bytea, so the bytes are copied
                // exactly as stored in Access.
                cmdPgSQL.CommandText = @"Insert INTO ""REGISTRATION"" (""Id"",""RegistrationName"",""RegistrationKey"") Values (:Id,:RegistrationName,:RegistrationKey);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From REGISTRATION", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":RegistrationName", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":RegistrationKey", NpgsqlTypes.NpgsqlDbType.Bytea));

                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    // Both registration columns go through Util.GetLongBinaryValue without a NULL
                    // check, unlike the optional Description and comment columns.
                    cmdPgSQL.Parameters["RegistrationName"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("RegistrationName"));
                    cmdPgSQL.Parameters["RegistrationKey"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("RegistrationKey"));

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de dados de registro do programa no PostgreSQL.");
                        }
                }
                srdrBB.Close();
                trnPgSQL.Commit();

                // Table SCHARegistration

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // SCHARegistration repeats the REGISTRATION byte columns and adds a SCHAId with
                // Version and Subversion, read as 32-bit integers.
                cmdPgSQL.CommandText = @"Insert INTO ""SCHARegistration"" (""Id"",""SCHAId"",""Version"",""Subversion"",""RegistrationName"",""RegistrationKey"") Values (:Id,:SCHAId,:Version,:Subversion,:RegistrationName,:RegistrationKey);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From SCHARegistration", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":SCHAId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Version", NpgsqlTypes.NpgsqlDbType.Integer));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Subversion", NpgsqlTypes.NpgsqlDbType.Integer));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":RegistrationName", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":RegistrationKey", NpgsqlTypes.NpgsqlDbType.Bytea));

                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["SCHAId"].Value = srdrBB.GetString("SCHAId");
                    cmdPgSQL.Parameters["Version"].Value = srdrBB.GetInt32("Version");
                    cmdPgSQL.Parameters["Subversion"].Value = srdrBB.GetInt32("Subversion");
                    cmdPgSQL.Parameters["RegistrationName"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("RegistrationName"));
                    cmdPgSQL.Parameters["RegistrationKey"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("RegistrationKey"));

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de dados de registro de esquema do programa no PostgreSQL.");
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table SpecImport

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // SpecImport is an independent table with a title and a binary Data column. It is
                // loaded late only because the blocks run in a fixed sequence.
                cmdPgSQL.CommandText = @"Insert INTO ""SpecImport"" (""Id"",""Title"",""Data"",""ConcurrencyId"") Values (:Id,:Title,:Data,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From SpecImport", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Title", NpgsqlTypes.NpgsqlDbType.Varchar, 80));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));

                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["Title"].Value = srdrBB.GetString("Title");
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de dados de especificação de importação, Id:'" + srdrBB.GetString("Id") + "' no PostgreSQL.");
                        }
                }

                srdrBB.Close();
                trnPgSQL.Commit();

                // Table USERGROUP

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // USERGROUP is loaded before PG and USER_X_GROUP. USER_X_GROUP rows carry a
                // USERGROUPId that refers to it.
                cmdPgSQL.CommandText = @"Insert INTO ""USERGROUP"" (""Id"",""Name"",""Active"",""ConcurrencyId"") Values (:Id,:Name,:Active,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From USERGROUP", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Name", NpgsqlTypes.NpgsqlDbType.Varchar, 60));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Active", NpgsqlTypes.NpgsqlDbType.Boolean));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));

                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["Name"].Value = srdrBB.GetString("Name");
                    cmdPgSQL.Parameters["Active"].Value = srdrBB.GetBoolean("Active");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                    {
                        throw new InfoException("Erro na inclusão de dados de grupo de usuários, Id:'" + srdrBB.GetString("Id") + "' no PostgreSQL.");
                    }
                }
                srdrBB.Close();
                trnPgSQL.Commit();

                // Table PG

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // PG rows carry a GI value as Varchar 32 together with a binary Data column,
                // copied without interpretation.
                cmdPgSQL.CommandText = @"Insert INTO ""PG"" (""Id"",""GI"",""Data"",""ConcurrencyId"") Values (:Id,:GI,:Data,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From PG", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":GI", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Data", NpgsqlTypes.NpgsqlDbType.Bytea));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));

                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["GI"].Value = srdrBB.GetString("GI");
                    cmdPgSQL.Parameters["Data"].Value = Util.GetLongBinaryValue(srdrBB.DataReader, srdrBB.GetOrdinal("Data"));
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                        {
                            throw new InfoException("Erro na inclusão de dados de permissão em grupo Id:'" + srdrBB.GetString("Id") + "' no PostgreSQL.");
                        }
                }
                srdrBB.Close();
                trnPgSQL.Commit();

                // Table USER_X_GROUP

                trnPgSQL = cnPgSQL.BeginTransaction();
                cmdPgSQL = new NpgsqlCommand("", cnPgSQL, trnPgSQL);
                // USER_X_GROUP links USERId to USERGROUPId. It is loaded last, after both USER and
                // USERGROUP have been committed.
                cmdPgSQL.CommandText = @"Insert INTO ""USER_X_GROUP"" (""Id"",""USERId"",""USERGROUPId"",""ConcurrencyId"") Values (:Id,:USERId,:USERGROUPId,:ConcurrencyId);";
                cmdPgSQL.CommandType = CommandType.Text;

                cmdSettings = new OleDbCommand("Select * From USER_X_GROUP", Manager.Connection, Manager.Transaction);
                srdrBB = new SafeDataReader(cmdSettings.ExecuteReader());
                while (srdrBB.Read())
                {
                    cmdPgSQL.Parameters.Clear();
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":Id", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":USERId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":USERGROUPId", NpgsqlTypes.NpgsqlDbType.Varchar, 32));
                    cmdPgSQL.Parameters.Add(new NpgsqlParameter(":ConcurrencyId", NpgsqlTypes.NpgsqlDbType.Integer));

                    cmdPgSQL.Prepare();
                    cmdPgSQL.Parameters["Id"].Value = srdrBB.GetString("Id");
                    cmdPgSQL.Parameters["USERId"].Value = srdrBB.GetString("USERId");
                    cmdPgSQL.Parameters["USERGROUPId"].Value = srdrBB.GetString("USERGROUPId");
                    cmdPgSQL.Parameters["ConcurrencyId"].Value = srdrBB.GetInt32("ConcurrencyId");

                    if (cmdPgSQL.ExecuteNonQuery() == 0)
                    {
                        throw new InfoException("Erro na inclusão de dados de relação entre usuários e grupos, Id:'" + srdrBB.GetString("Id") + "' no PostgreSQL.");
                    }
                }
                srdrBB.Close();
                // After this commit, trnPgSQL still refers to the finished transaction, and the
                // finally block is reached with it set.
                trnPgSQL.Commit();           
            }
            catch(Exception e)
            {
                // The rollback is wrapped so that an error while rolling back, for example on a
                // broken connection, cannot replace the original exception e.
                try
                 {
                    if (trnPgSQL != null)
                    {
                        trnPgSQL.Rollback();
                    }
                 }
                 catch {}
                 // Clearing the transaction stops the finally block from trying to commit one that
                 // was just rolled back.
                 trnPgSQL = null;
                 // The connection is closed only if it is still open. If opening it failed, its
                 // state is not Open and Close is skipped.
                 if (cnPgSQL != null && ((System.Data.ConnectionState)cnPgSQL.State) == System.Data.ConnectionState.Open)
                 {
                     cnPgSQL.Close();
                 }
                 // Clearing the connection reference makes the finally block skip its own close on
                 // this path.
                 cnPgSQL = null;
                // The original error, whether an InfoException naming a row or a database error,
                // becomes the inner exception of this general export error.
                throw new Exception("Erro na exportação de dados para o PostgreSQL.", e);
            }
            finally
            {
                // On success, a commit is attempted on whatever transaction trnPgSQL still refers
                // to. Any exception it raises is discarded so that the connection close below
                // still runs.
                try
                {
                    if (trnPgSQL != null)
                    {
                        trnPgSQL.Commit();
                    }
                }
                catch {}
                 
                // This close matters only on the success path. On the failure path the catch block
                // has already closed the connection and set cnPgSQL to null.
                if (cnPgSQL != null && ((System.Data.ConnectionState)cnPgSQL.State) == System.Data.ConnectionState.Open)
                {
                     cnPgSQL.Close();
                }
            }
        }
    }
}

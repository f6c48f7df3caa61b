using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Csla;
using Csla.Data;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using MineRex;

namespace BusinessPA.DAL
{
    internal partial class DALAccess : IDALPA, IDisposable
    {
        #region public methods
        /// <summary>
        /// Releases the shared transaction manager and then forces a garbage collection. Manager is
        /// null afterwards, so no other method of this instance can run after Dispose.
        /// </summary>
        public void Dispose()
        {
            Manager.Dispose();
            Manager = null;
            GC.Collect();
        }

        #endregion
        #region properties

        /// <summary>
        /// Supplies the connection and transaction that every command in this class is created
        /// with, so all reads and writes run in one transaction. Their changes become permanent
        /// only through CommitTransaction.
        /// </summary>
        private TransactionManager<OleDbConnection, OleDbTransaction> Manager { get; set; }
        #endregion

        /// <summary>
        /// Cached result of GetConnectionString. It stays null until a custom connection setting is
        /// found, and Refresh resets it to null.
        /// </summary>
        string _connectionString;
        public DALAccess()
        {
            // The manager is created once, from the connection string resolved at construction
            // time. The false argument tells the Csla manager that the string is a full connection
            // string and not a setting name to look up.
            Manager = TransactionManager<OleDbConnection, OleDbTransaction>.GetManager(GetConnectionString(), false);
        }

        #region Metodos IDALPA
        /// <summary>
        /// Commits the work of every Insert, Update and Delete call made through this instance
        /// since the manager was obtained.
        /// </summary>
        public void CommitTransaction()
        {
            this.Manager.Commit();
        }

        /// <summary>
        /// Clears only the cached string, so the next GetConnectionString call rebuilds it from
        /// settings. The manager created in the constructor keeps the connection it already has.
        /// </summary>
        public void Refresh()
        {
            this._connectionString = null;
        }

        /// <summary>
        /// Builds the OleDb connection string once and caches it. If the custom setting is missing
        /// or of another type, nothing is cached and null is returned, so later calls look the
        /// setting up again.
        /// </summary>
        public string GetConnectionString()
        {
            if (String.IsNullOrEmpty(this._connectionString))
            {
                string connectionString;
                string providerName;
                // The "as" cast yields null both when the setting is absent and when it holds some
                // other type. Both cases leave the cache empty.
                MyConnectionString customstring = CustomSettings.GetPropertyValue(Overrides.ConnectionString) as MyConnectionString;
                if (customstring != null)
                {
                    connectionString = customstring.ConnectionString;
                    providerName = customstring.ProviderName;
                    // The provider is prefixed in OleDb form. For example, provider "P" and
                    // connection "Data Source=x.mdb" give "Provider=P;Data Source=x.mdb".
                    this._connectionString = "Provider=" + providerName + ";" + connectionString;
                }

            }
            return this._connectionString;
        }

        /// <summary>
        /// Probes for a column by running a select on it inside the current transaction. Any
        /// exception, such as a missing table or column, is read as "does not exist".
        /// </summary>
        public bool DoesFieldExist(string table, string field)
        {
            // Names containing a closing bracket are answered false without querying, because both
            // names are inserted between square brackets in the SQL text.
            if ((field != null && field.IndexOf(']') >= 0) || (table != null && table.IndexOf(']') >= 0))
                return false;
            bool notfound = false;
            OleDbDataReader rdr = null;
            try
            {
                // The reader is opened only to prove the statement compiles against the schema. No
                // rows are read.
                OleDbCommand cmd = new OleDbCommand("Select [" + field + "] From [" + table + "]", this.Manager.Connection, this.Manager.Transaction);
                cmd.CommandType = CommandType.Text;
                rdr = cmd.ExecuteReader();
                rdr.Close();
            }
            catch (Exception)
            {
                // Every failure is treated as "not found", including connection errors, so a false
                // result does not prove the column is absent.
                notfound = true;
            }
            finally
            {
                // Closes the reader if the exception came after it was opened but before the Close
                // in the try block ran.
                if ((rdr != null) && (!rdr.IsClosed))
                    rdr.Close();
            }
            return !notfound;
        }

        /// <summary>
        /// Static and independent of the manager: it works on the database file path taken from
        /// settings, not on this instance's connection or transaction.
        /// </summary>
        public static void UpdateDB()
        {
            string path = CustomSettings.GetPropertyValue(Overrides.ConnectionSourceFile) as String;
            // Adds a boolean "Active" field with default "true" to the AVF table through the Util
            // helper.
            Util.CreateDaoField(path, "YOUR_DATABASE_PASSWORD", "AVF", "Active", dao.DataTypeEnum.dbBoolean, 0, false, "true");
        }

        /// <summary>
        /// Reads one registration row by Id. If no row matches, the returned object keeps default
        /// values and its Id is never set. If several rows match, the last one read wins.
        /// </summary>
        public SCHARegistrationData Fetch_SCHARegistration(string IdReg)
        {
            SCHARegistrationData data = new SCHARegistrationData();
            OleDbCommand cmd = new OleDbCommand("Select * From SCHARegistration Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@Id", IdReg);
            OleDbDataReader rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                // Id is copied from the argument only when a row is found. This is how a caller
                // can tell a found row from an empty result.
                data.Id = IdReg;
                data.SCHAId = rdr.GetString(rdr.GetOrdinal("SCHAId"));
                data.Version = rdr.GetInt32(rdr.GetOrdinal("Version"));
                data.Subversion = rdr.GetInt32(rdr.GetOrdinal("Subversion"));
                // Key and name are stored as long binary columns. The name is deserialized back to
                // a string, mirroring the StringToByteArray2 conversion used on save.
                data.RegistrationKey = Util.GetLongBinaryValue(rdr, rdr.GetOrdinal("RegistrationKey"));
                data.RegistrationName = Util.DesserializeObject2(Util.GetLongBinaryValue(rdr, rdr.GetOrdinal("RegistrationName")) );
            }
            rdr.Close();
            return data;
        }

        /// <summary>
        /// Works as a replace: any existing row with the same Id is deleted first, without checking
        /// whether one existed, and then the new row is inserted.
        /// </summary>
        public void Insert_SCHARegistration(BusinessPA.BusObjects.SCHARegistration reg)
        {
            OleDbCommand cmd = new OleDbCommand("DELETE * FROM SCHARegistration WHERE Id=@Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", reg.Id);
            cmd.ExecuteNonQuery();

            OleDbCommand cmd2 = new OleDbCommand("Insert Into SCHARegistration (Id, SCHAId, Version, Subversion, RegistrationName, RegistrationKey) Values (@Id, @SCHAId, @Version, @Subversion, @RegistrationName, @RegistrationKey) ", this.Manager.Connection, this.Manager.Transaction);
            cmd2.CommandType = CommandType.Text;
            cmd2.Parameters.AddWithValue("@Id", reg.Id);
            cmd2.Parameters.AddWithValue("@SCHAId", reg.SCHAId);
            cmd2.Parameters.AddWithValue("@Version", reg.Version);
            cmd2.Parameters.AddWithValue("@Subversion", reg.Subversion);
            // The name is saved as bytes. Fetch_SCHARegistration reverses this with
            // DesserializeObject2.
            cmd2.Parameters.AddWithValue("@RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            cmd2.Parameters.AddWithValue("@RegistrationKey", reg.RegistrationKey);

            // A zero row count on the insert is treated as a failure and raises a generic
            // exception.
            int i = cmd2.ExecuteNonQuery();
            if (i == 0)
            {
                throw new Exception("Erro no salvamento das informações de registro de esquema.");
            }
        }

        /// <summary>
        /// Overwrites an existing registration. Unlike Insert_SCHARegistration, a missing row is an
        /// error because the update then affects zero rows.
        /// </summary>
        public void Update_SCHARegistration(BusinessPA.BusObjects.SCHARegistration reg)
        {
            // OleDb binds parameters by position, so the Add calls below follow the placeholder
            // order in this text, with @Id added last for the WHERE clause.
            OleDbCommand cmd = new OleDbCommand("Update SCHARegistration Set SCHAId=@SCHAId,Version=@Version, Subversion=@Subversion, RegistrationKey = @RegistrationKey, RegistrationName = @RegistrationName Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);

            cmd.Parameters.AddWithValue("@SCHAId", reg.SCHAId);
            cmd.Parameters.AddWithValue("@Version", reg.Version);
            cmd.Parameters.AddWithValue("@Subversion", reg.Subversion);
            cmd.Parameters.AddWithValue("@RegistrationKey", reg.RegistrationKey);
            cmd.Parameters.AddWithValue("@RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            cmd.Parameters.AddWithValue("@Id", reg.Id);
            int i = cmd.ExecuteNonQuery();
            if (i == 0)
            {
                throw new Exception("Erro no salvamento das informações de registro de esquema.");
            }
        }

         /// <summary>
         /// Applies one save pass over a list of evaluation notes. A new, selected note is
         /// inserted. Any other note is updated if selected or deleted if not. An invalid note in
         /// any branch stops the loop with an InfoException.
         /// </summary>
         public void Update_MultipleAVFFRNTUses(BusinessPA.BusObjects.AVFFRNTUse[] notas)
        {
            foreach (BusinessPA.BusObjects.AVFFRNTUse nota in notas)
            {
                // A new item that is not selected does not take this branch. It falls to the else
                // branch and, if valid, is passed to Delete_AVFFRNTUse by its Id.
                if (nota.IsNew && nota.IsSelected)
                {
                    // Validity is checked only after the branch is chosen. Items processed before
                    // an invalid one have already been written in the open transaction.
                    if (nota.IsValid)
                        Insert_AVFFRNTUse(nota);
                    else
                    {
                        throw new InfoException( "Informação de nota de avaliação inválida para salvamento.");
                    }
                }
                else
                {
                    if (nota.IsValid)
                    {
                        if (nota.IsSelected)
                            Update_AVFFRNTUse(nota);
                        else
                            Delete_AVFFRNTUse(nota.Id);
                    }
                    else
                    {
                        throw new InfoException("Informação de nota de avaliação inválida para salvamento.");
                    }
                }
            }
        }

         /// <summary>
         /// Runs two passes over the same array. The first deletes every unrelated item, and the
         /// second inserts every new related item. Existing related items are left as they are. All
         /// deletes run before any insert.
         /// </summary>
         public void Update_MultipleUserXGroups(BusinessPA.BusObjects.UserXGroup[] usersxgroups)
         {
             //Primeiro exclui tudo que esta sendo apagado em qualquer c
             foreach (BusinessPA.BusObjects.UserXGroup obj in usersxgroups)
             {
                 // Any item not marked Related is deleted by Id, whether it was new or already
                 // stored.
                 if (!obj.Related)
                 {
                     Delete_UserXGroup(obj.Id);
                 }
             }
             //Depois insere tudo
             foreach (BusinessPA.BusObjects.UserXGroup obj in usersxgroups)
             {
                 if (obj.IsNew && obj.Related)
                 {
                     Insert_UserXGroup(obj);
                 }
             }
         }

         /// <summary>
         /// Routes each group by IsNew: new groups are inserted, and all others are updated. No
         /// item is skipped.
         /// </summary>
         public void Update_MultipleUSERGROUPs(BusinessPA.BusObjects.USERGROUP[] usergroups)
         {
             foreach (BusinessPA.BusObjects.USERGROUP obj in usergroups)
             {
                 if (obj.IsNew)
                 {
                     Insert_USERGROUP(obj);
                 }
                 else
                 {
                     Update_USERGROUP(obj);
                 }
             }

         }

        /// <summary>
        /// Same IsNew routing as the user groups: insert when new, otherwise update.
        /// </summary>
        public void Update_MultipleEvalGroups(BusinessPA.BusObjects.EvalGroup[] groups)
        {
            foreach (BusinessPA.BusObjects.EvalGroup obj in groups)
            {
                if (obj.IsNew)
                {
                    Insert_EvalGroup(obj);
                }
                else
                {
                    Update_EvalGroup(obj);
                }
            }
        }

         /// <summary>
         /// Same IsNew routing for participations: insert when new, otherwise update.
         /// </summary>
         public void Update_MultipleParticipations(BusinessPA.BusObjects.Participation[] participations)
         {
             foreach (BusinessPA.BusObjects.Participation obj in participations)
             {
                 if (obj.IsNew)
                 {
                     Insert_Participation(obj);
                 }
                 else
                 {
                     Update_Participation(obj);
                 }
             }

         }

         /// <summary>
         /// Stores the record's indexed fields as columns and the rest as a serialized blob in
         /// Data. The AVF object itself is not serialized; only its Id goes into the AVFId column.
         /// </summary>
         public void Insert_DISCAVF(BusinessPA.BusObjects.DISCAVF obj)
         {
             OleDbCommand cmd = new OleDbCommand("Insert Into DISCAVF (Id, SCHAId, AVFId, Data, ConcurrencyId) Values (@Id, @SCHAId, @AVFId,@Data, @ConcurrencyId) ", this.Manager.Connection, this.Manager.Transaction);
             cmd.Parameters.AddWithValue("@Id", obj.Id);
             cmd.Parameters.AddWithValue("@SCHAId", obj.SCHAId);
             cmd.Parameters.AddWithValue("@AVFId", obj.AVF.Id);
             // The blob is built from a fresh data object, so only the fields copied here are
             // persisted inside Data.
             DISCAVFData data = new DISCAVFData();
             // AVF is nulled in the blob. GetDISCAVFS rebuilds it from the joined AVF row instead.
             data.AVF = null;
             data.ConcurrencyId = obj.ConcurrencyId;
             data.DiscDir = obj.DiscDir;
             data.FB = obj.FB;
             data.Id = obj.Id;
             data.MaxPerc = obj.MaxPerc;
             data.MinPerc = obj.MinPerc;
             data.SCHAId = obj.SCHAId;
             cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
             // The stored column starts one above the object's value. For example, a new object
             // with ConcurrencyId 0 is saved with 1, and later updates must present 1 to match.
             cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
             int i = cmd.ExecuteNonQuery();
             if (i == 0)
             {
                 throw new Exception("Erro no salvamento das informações de orientação para discordância de notas em fator de avaliação.");
             }
         }

        /// <summary>
        /// Same column-plus-blob layout as Insert_DISCAVF. There is no AVF reference, and Scope and
        /// Description are kept only inside the blob.
        /// </summary>
        public void Insert_DISCAVFEX(BusinessPA.BusObjects.DISCAVFEX obj)
        {
            OleDbCommand cmd = new OleDbCommand("Insert Into DISCAVFEX (Id, SCHAId, Data, ConcurrencyId) Values (@Id, @SCHAId, @Data, @ConcurrencyId) ", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            cmd.Parameters.AddWithValue("@SCHAId", obj.SCHAId);

            DISCAVFEXData data = new DISCAVFEXData();
            data.ConcurrencyId = obj.ConcurrencyId;
            data.Description = obj.Description;
            data.Formula = obj.Formula;
            data.Verified = obj.Verified;
            data.FB = obj.FB;
            data.Id = obj.Id;
            data.SCHAId = obj.SCHAId;
            data.Scope = obj.Scope;

            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            // As with the other inserts, the saved ConcurrencyId is the object's value plus one.
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            int i = cmd.ExecuteNonQuery();
            if (i == 0)
            {
                throw new Exception("Erro no salvamento das informações de orientação global para notas em avaliação.");
            }
        }

         /// <summary>
         /// Updates a denied-factor row under optimistic concurrency. The flag picks between the
         /// group table and the plain table. A zero-row result is diagnosed by re-reading the row's
         /// ConcurrencyId.
         /// </summary>
         public void Update_DeniedAVF(BusinessPA.BusObjects.DeniedAVF obj)
         {
             OleDbCommand cmd;
             // The WHERE clause matches only when the stored ConcurrencyId still equals the
             // object's value, and the SET raises it by one. For example, a stored value of 3 with
             // an object value of 3 becomes 4.
             if (obj.EvalGroupDenied)
                 cmd = new OleDbCommand("UPDATE DeniedAVFEG SET Id=@Id,ObjectId=@ObjectId,AVFId=@AVFId, ConcurrencyId = @ConcurrencyId+1 WHERE Id=@Id AND ConcurrencyId=@ConcurrencyId;", this.Manager.Connection, this.Manager.Transaction);
             else
                 cmd = new OleDbCommand("UPDATE DeniedAVF SET Id=@Id,ObjectId=@ObjectId,AVFId=@AVFId, ConcurrencyId = @ConcurrencyId+1 WHERE Id=@Id AND ConcurrencyId=@ConcurrencyId;", this.Manager.Connection, this.Manager.Transaction);
             cmd.CommandType = CommandType.Text;
             cmd.Parameters.AddWithValue("@Id", obj.Id);
             cmd.Parameters.AddWithValue("@ObjectId", obj.ObjectId);
             cmd.Parameters.AddWithValue("@AVFId", obj.AVFId);
             // Four parameters are added, in the order each name first appears in the SQL.
             cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
             // Zero rows affected means either the Id is gone or the ConcurrencyId no longer
             // matches. The lookup below tells which.
             int i = cmd.ExecuteNonQuery();
             if (i == 0)
             {
                 //Diferenciar se o erro é legítimo ou de concorrencia.
                 if (obj.EvalGroupDenied)
                     cmd = new OleDbCommand("Select ConcurrencyId From DeniedAVFEG Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                 else
                     cmd = new OleDbCommand("Select ConcurrencyId From DeniedAVF Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                 cmd.Parameters.AddWithValue("@Id", obj.Id);
                 OleDbDataReader rdr = cmd.ExecuteReader();
                 if (rdr.Read())
                 {
                     //O registro existe: verifica se é concorrência.
                    int oldcorrency = rdr.GetInt32(0);
                    rdr.Close();
                     // A stored value different from the object's means another save has already
                     // bumped it. For example, the row holds 4 while the object still holds 3.
                     if (oldcorrency != obj.ConcurrencyId)
                     {
                         throw new Exception("Outro usuário alterou os dados enquanto você os editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                     }
                     else
                     {
                         // The row exists with a matching ConcurrencyId yet the update changed
                         // nothing, so the cause is reported as unknown.
                         throw new Exception("Erro desconhecido na atualização de fator de avaliação negado.");
                     }
                 }
                 else
                 {
                     // No row with this Id exists in the chosen table.
                     throw new Exception("Erro na atualização. Negação de fator de avaliação não encontrada.");
                 }

             }
         }

        /// <summary>
        /// Optimistic-concurrency update of a DISCAVF row, with the same three-way diagnosis on
        /// zero rows as Update_DeniedAVF.
        /// </summary>
        public void Update_DISCAVF(BusinessPA.BusObjects.DISCAVF obj)
        {

            OleDbCommand cmd = new OleDbCommand("UPDATE DISCAVF SET Id=@Id,SCHAId=@SCHAId,AVFId=@AVFId,Data=@Data, ConcurrencyId = @ConcurrencyId+1 WHERE Id=@Id AND ConcurrencyId=@ConcurrencyId;", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            DISCAVFData data = new DISCAVFData();
            data.AVF = null;
            // The blob's ConcurrencyId is set to -1. The real value lives in the column, and
            // GetDISCAVFS overwrites the object's ConcurrencyId from that column after
            // deserializing.
            data.ConcurrencyId = -1;
            data.DiscDir = obj.DiscDir;
            data.FB = obj.FB;
            data.Id = obj.Id;
            data.MaxPerc = obj.MaxPerc;
            data.MinPerc = obj.MinPerc;
            data.SCHAId = obj.SCHAId;
           
            cmd.Parameters.AddWithValue("@Id", data.Id);
            cmd.Parameters.AddWithValue("@SCHAId", data.SCHAId);
            // Requires obj.AVF to be non-null, since only its Id is saved, in the AVFId column.
            cmd.Parameters.AddWithValue("@AVFId", obj.AVF.Id);
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            // Added last, but it is the first occurrence of this name in the SQL after @Data, so
            // the positional order still lines up.
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            int i = cmd.ExecuteNonQuery();
            if (i == 0)
            {
                //Diferenciar se o erro é legítimo ou de concorrencia.

                cmd = new OleDbCommand("Select ConcurrencyId From DISCAVF Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                cmd.Parameters.AddWithValue("@Id", data.Id);
                OleDbDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    //O registro existe: verifica se é concorrência.
                    int oldcorrency = rdr.GetInt32(0);
                    rdr.Close();
                    // A mismatch shows that another save incremented the row since this object was
                    // loaded.
                    if (oldcorrency != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou os dados enquanto você os editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de orientação para discrepância em fator de avaliaçãp.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização. Feedback para discrepância em fator de avaliação não encontrado.");
                }
            }
        }

           /// <summary>
           /// Same optimistic-concurrency pattern as Update_DISCAVF, for records without an AVF
           /// column.
           /// </summary>
           public void Update_DISCAVFEX(BusinessPA.BusObjects.DISCAVFEX obj)
           {

               OleDbCommand cmd = new OleDbCommand("UPDATE DISCAVFEX SET Id=@Id,SCHAId=@SCHAId, Data=@Data, ConcurrencyId = @ConcurrencyId+1 WHERE Id=@Id AND ConcurrencyId=@ConcurrencyId;", this.Manager.Connection, this.Manager.Transaction);
               cmd.CommandType = CommandType.Text;
               DISCAVFEXData data = new DISCAVFEXData();
               // As in Update_DISCAVF, the blob value is a placeholder, and the column holds the
               // value GetDISCAVFEXS reads back.
               data.ConcurrencyId = -1;
               data.Description = obj.Description;
               data.Formula = obj.Formula;
               data.Verified = obj.Verified;
               data.FB = obj.FB;
               data.Id = obj.Id;
               data.SCHAId = obj.SCHAId;
               data.Scope = obj.Scope;
               cmd.Parameters.AddWithValue("@Id", data.Id);
               cmd.Parameters.AddWithValue("@SCHAId", data.SCHAId);
               cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
               // The object's current value must equal the stored column for the update to match.
               // On success the column becomes this value plus one.
               cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
               int i = cmd.ExecuteNonQuery();
               if (i == 0)
               {
                   //Diferenciar se o erro é legítimo ou de concorrencia.

                   cmd = new OleDbCommand("Select ConcurrencyId From DISCAVFEX Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                   cmd.Parameters.AddWithValue("@Id", data.Id);
                   OleDbDataReader rdr = cmd.ExecuteReader();
                   if (rdr.Read())
                   {
                       //O registro existe: verifica se é concorrência.
                       int oldcorrency = rdr.GetInt32(0);
                       rdr.Close();
                       if (oldcorrency != obj.ConcurrencyId)
                       {
                           throw new Exception("Outro usuário alterou os dados enquanto você os editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                       }
                       else
                       {
                           throw new Exception("Erro desconhecido na atualização de orientação global em avaliação.");
                       }
                   }
                   else
                   {
                       throw new Exception("Erro na atualização. Feedback para discrepância em avaliação não encontrado.");
                   }
               }
           }

        /// <summary>
        /// Removes a DISCAVF row by Id. A missing row is not reported, because the row count is
        /// ignored.
        /// </summary>
        public void Delete_DISCAVF(BusinessPA.BusObjects.DISCAVF obj)
        {
            OleDbCommand cmd = new OleDbCommand("DELETE * FROM DISCAVF WHERE Id=@Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            cmd.ExecuteNonQuery();
        }

         /// <summary>
         /// Removes a denied-factor row by Id from the table chosen by the flag, the same choice as
         /// in Insert_DeniedAVF and Update_DeniedAVF. A missing row is ignored.
         /// </summary>
         public void Delete_DeniedAVF(string objId, bool EvalGroupDenied)
         {
             OleDbCommand cmd=null;
             if (EvalGroupDenied)
                 cmd = new OleDbCommand("DELETE * FROM DeniedAVFEG WHERE Id=@Id", this.Manager.Connection, this.Manager.Transaction);
             else
                 cmd = new OleDbCommand("DELETE * FROM DeniedAVF WHERE Id=@Id", this.Manager.Connection, this.Manager.Transaction);
             cmd.CommandType = CommandType.Text;
             cmd.Parameters.AddWithValue("@Id", objId);
             cmd.ExecuteNonQuery();
         }
           /// <summary>
           /// Removes a DISCAVFEX row by Id and ignores whether a row was found.
           /// </summary>
           public void Delete_DISCAVFEX(BusinessPA.BusObjects.DISCAVFEX obj)
           {
               OleDbCommand cmd = new OleDbCommand("DELETE * FROM DISCAVFEX WHERE Id=@Id", this.Manager.Connection, this.Manager.Transaction);
               cmd.CommandType = CommandType.Text;
               cmd.Parameters.AddWithValue("@Id", obj.Id);
               cmd.ExecuteNonQuery();
           }

         /// <summary>
         /// Loads every DISCAVF for a scheme, joined to its AVF row. Each record is rebuilt from
         /// its blob, then takes its ConcurrencyId from the column and its AVF summary from the AVF
         /// row's own blob.
         /// </summary>
         public DISCAVFData[] GetDISCAVFS(String SchaId)
         {

             List<DISCAVFData> objects = new List<DISCAVFData>();
             // The join in the WHERE clause drops DISCAVF rows whose AVFId has no AVF row, so they
             // are not returned.
             OleDbCommand cmd = new OleDbCommand("Select D.Id, D.SCHAid, D.AVFId, D.Data, D.ConcurrencyId, Q1.Data As AVFData From DISCAVF As D, AVF As Q1 WHERE D.SCHAID=@SCHAId AND D.AVFId = Q1.Id", this.Manager.Connection, this.Manager.Transaction);
             cmd.CommandType = CommandType.Text;
             cmd.Parameters.AddWithValue("@SCHAId", SchaId);
             OleDbDataReader rdr = cmd.ExecuteReader();

             // The safe wrapper and the raw reader share one cursor, so each Read advances both,
             // and either can read the current row.
             SafeDataReader sdr = new SafeDataReader(rdr);
             while (sdr.Read())
             {
                 // The stored blob has AVF null and a placeholder ConcurrencyId. Both are replaced
                 // in the next lines.
                 DISCAVFData obj = MineRex.Util.DesserializeObject<DISCAVFData>(sdr.DataReader as OleDbDataReader, sdr.GetOrdinal("Data"));
                 obj.ConcurrencyId = sdr.GetInt32("ConcurrencyId");
                 AVFData avf = MineRex.Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(rdr, rdr.GetOrdinal("AVFData")));
                 // Only a summary of the AVF (Id, ConcurrencyId, Description, Meaning) is
                 // attached, not the full deserialized AVF data.
                 obj.AVF = new AVFInfoData() { Id = avf.Id, ConcurrencyId = avf.ConcurrencyId, Description = avf.Description, Meaning = avf.Meaning };
                 objects.Add(obj);
             }
             // Closing the raw reader also ends the SafeDataReader wrapped around it.
             rdr.Close();

             return objects.ToArray();
         }

         /// <summary>
         /// Loads every DISCAVFEX for a scheme from its blob, overrides ConcurrencyId from the
         /// column, and returns the records sorted by Scope and then Description.
         /// </summary>
         public DISCAVFEXData[] GetDISCAVFEXS(String SchaId)
         {

             List<DISCAVFEXData> objects = new List<DISCAVFEXData>();
             OleDbCommand cmd = new OleDbCommand("Select D.Id, D.SCHAid, D.Data, D.ConcurrencyId From DISCAVFEX As D WHERE D.SCHAID=@SCHAId", this.Manager.Connection, this.Manager.Transaction);
             cmd.CommandType = CommandType.Text;
             cmd.Parameters.AddWithValue("@SCHAId", SchaId);
             SafeDataReader sdr = new SafeDataReader(cmd.ExecuteReader());
             while (sdr.Read())
             {
                 DISCAVFEXData obj = MineRex.Util.DesserializeObject<DISCAVFEXData>(sdr.DataReader as OleDbDataReader, sdr.GetOrdinal("Data"));
                 obj.ConcurrencyId = sdr.GetInt32("ConcurrencyId");
                 objects.Add(obj);
             }
             sdr.Close();
             // Sorting is done in memory because Scope and Description exist only inside the
             // serialized blob, not as columns.
             return objects.OrderBy(x => x.Scope).ThenBy(x => x.Description).ToArray();
         }

         /// <summary>
         /// Inserts a denied factor into the group table or the plain table according to
         /// EvalGroupDenied. The stored ConcurrencyId starts one above the object's value.
         /// </summary>
         public void Insert_DeniedAVF(BusinessPA.BusObjects.DeniedAVF obj)
         {
             OleDbCommand cmd;
             if(obj.EvalGroupDenied)
                cmd = new OleDbCommand("Insert INTO DeniedAVFEG (Id,ObjectId, AVFId, ConcurrencyId) Values (@Id,@ObjectId, @AVFId, @ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
             else
                cmd = new OleDbCommand("Insert INTO DeniedAVF (Id,ObjectId, AVFId, ConcurrencyId) Values (@Id,@ObjectId, @AVFId, @ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
             cmd.Parameters.AddWithValue("@Id", obj.Id);
             cmd.Parameters.AddWithValue("@ObjectId", obj.ObjectId);
             cmd.Parameters.AddWithValue("@AVFId", obj.AVFId);
             cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
             int i = cmd.ExecuteNonQuery();
             if (i == 0)
             {
                 throw new Exception("Erro inderterminado na inclusão de fator de avaliação negado.");
             }
         }

         /// <summary>
         /// Inserts a reference from a formula record to an AVF. No concurrency column is kept, and
         /// a zero row count raises an exception.
         /// </summary>
         public void Insert_RefAVF(BusinessPA.BusObjects.RefAVF obj)
         {
             OleDbCommand cmd = new OleDbCommand("Insert INTO RefAVF (Id,DISCAVFEXId, AVFId) Values (@Id,@DISCAVFEXId, @AVFId)", this.Manager.Connection, this.Manager.Transaction);
             cmd.Parameters.AddWithValue("@Id", obj.Id);
             cmd.Parameters.AddWithValue("@DISCAVFEXId", obj.DiscAVFEXId);
             cmd.Parameters.AddWithValue("@AVFId", obj.AVFId);
             int i = cmd.ExecuteNonQuery();
             if (i == 0)
             {
                 throw new Exception("Erro inderterminado na inclusão de referência a fator de avaliação de fórmula.");
             }
         }

         /// <summary>
         /// Inserts a user group with ConcurrencyId set to the object's value plus one. The group
         /// name is added to the error message on failure.
         /// </summary>
         public void Insert_USERGROUP (BusinessPA.BusObjects.USERGROUP obj) {
             OleDbCommand cmd = new OleDbCommand("Insert INTO USERGROUP (Id,Name,Active,ConcurrencyId) Values (@Id,@Name,@Active,@ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
             cmd.Parameters.AddWithValue("@Id", obj.Id);
             cmd.Parameters.AddWithValue("@Name", obj.Name);
             cmd.Parameters.AddWithValue("@Active", obj.Active);
             cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId+1);
             int i = cmd.ExecuteNonQuery();
             if (i == 0) {
                 throw new Exception("Erro inderterminado na inclusão de grupo de usuários." + Environment.NewLine + "Grupo: " + obj.Name);
             }
         }


         /// <summary>
         /// Purges an evaluation's denied factors, group-level denied factors and note uses whose
         /// AVFId no longer matches any AVF row. Each left join leaves AVFId NULL exactly for those
         /// orphaned rows.
         /// </summary>
         public void Delete_OldSchaRelatedDataForEval(String EvalId)
         {
             // Plain denials are tied to the evaluation directly through ObjectId.
             OleDbCommand cmd = new OleDbCommand("Delete D.* From DeniedAVF As D WHERE D.Id In (Select Id From (Select D1.Id, A.Id As AVFId From DeniedAVF As D1 Left Join AVF As A on ( A.Id = D1.AVFId) Where D1.ObjectId=@EvalId) As S Where S.AVFId is NULL)", this.Manager.Connection, this.Manager.Transaction);
             cmd.Parameters.AddWithValue("@EvalId", EvalId);
             cmd.ExecuteNonQuery();

             // Group denials are scoped through EvalGroup: only rows whose ObjectId names a group
             // of this evaluation are considered.
             OleDbCommand cmd2 = new OleDbCommand("Delete D.* From DeniedAVFEG As D WHERE D.Id In (Select Id From (Select D1.Id, A.Id As AVFId From (DeniedAVFEG As D1 INNER JOIN EvalGroup As E On (D1.ObjectId = E.Id And E.EvalId = @EvalId))  Left Join AVF As A on ( A.Id = D1.AVFId)) As S Where S.AVFId is NULL)", this.Manager.Connection, this.Manager.Transaction);
             cmd2.Parameters.AddWithValue("@EvalId", EvalId);
             cmd2.ExecuteNonQuery();

             // Note uses are scoped the same way, through their EvalGroupId.
             OleDbCommand cmd3 = new OleDbCommand("Delete D.* From AVFFRNTUSE As D WHERE D.Id In (Select Id From (Select D1.Id, A.Id As AVFId From (AVFFRNTUSE As D1 INNER JOIN EvalGroup As E On (D1.EvalGroupId = E.Id And E.EvalId = @EvalId))  Left Join AVF As A on ( A.Id = D1.AVFId)) As S Where S.AVFId is NULL)", this.Manager.Connection, this.Manager.Transaction);
             cmd3.Parameters.AddWithValue("@EvalId", EvalId);
             cmd3.ExecuteNonQuery();
         }

         /// <summary>
         /// Deletes a registration by Id. Insert_SCHARegistration runs the same delete before it
         /// inserts.
         /// </summary>
         public void Delete_SCHARegistration(String IdReg)
         {
             OleDbCommand cmd = new OleDbCommand("DELETE * FROM SCHARegistration WHERE Id = @Id", this.Manager.Connection, this.Manager.Transaction);
             cmd.Parameters.AddWithValue("@Id", IdReg);
             cmd.ExecuteNonQuery();
         }

         /// <summary>
         /// Inserts a scheme, with searchable fields as columns and the rest in a serialized blob.
         /// It then reads back the SCHADocId the database assigned to the new row and stores it on
         /// obj.
         /// </summary>
         public void Insert_SCHA(BusinessPA.BusObjects.SCHA obj)
         {
             OleDbCommand cmd = new OleDbCommand("Insert INTO SCHA (Id,SCHAName,SCHAType,Version,Subversion, Data,CreatorEntityName, ConcurrencyId) Values (@Id,@SCHAName,@SCHAType,@Version,@Subversion, @Data,@CreatorEntityName,@ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
             SCHAData data = new SCHAData();
             // Changes the business object itself, so obj.Password holds the new password after
             // this call even if the insert fails.
             obj.Password = obj.NewPassword;
             // The blob's ConcurrencyId is a placeholder. The column receives the object's value
             // plus one.
             data.ConcurrencyId = -1;
             data.SCHAType = obj.SCHAType;
             data.Version = obj.Version;
             data.Subversion = obj.Subversion;
             // Dates are stored in UTC. A null date stays null.
             data.CreationDate = (obj.CreationDate.HasValue ? obj.CreationDate.Value.ToUniversalTime() : obj.CreationDate);
             data.CreatorId = obj.CreatorId;
             data.Creator = obj.Creator;
             data.CreatorCode = obj.CreatorCode;
             data.CreatorEntityName = obj.CreatorEntityName;
             data.CreatorDocumentation = obj.CreatorDocumentation;
             data.ParticipationsPerEvaluation = obj.ParticipationsPerEvaluation;
             data.EvaluationsLimit = obj.EvaluationsLimit;
             data.Description = obj.Description;
             data.Id = obj.Id;
             data.LastEditionDate = (obj.LastEditionDate.HasValue ? obj.LastEditionDate.Value.ToUniversalTime() : obj.LastEditionDate);
             data.LastEditor = obj.LastEditor;
             data.LastEditorCode = obj.LastEditorCode;
             data.MainEvaluatorsLimit = obj.MainEvaluatorsLimit;
             data.Password = obj.Password;
             data.PasswordAnswer = obj.PasswordAnswer;
             data.PasswordQuestion = obj.PasswordQuestion;
             data.HideFraseNotesValues = obj.HideFraseNotesValues;
             // RegistrationData is filled only when a registration is attached. Otherwise the blob
             // keeps that field's default.
             if (obj.Registration != null)
                data.RegistrationData = Util.SerializeObject(obj.Registration);
             data.ImageLinkTo = obj.ImageLinkTo;
             data.ImageLink = obj.ImageLink;
             data.RegistrationRequired = obj.RegistrationRequired;
             data.SCHAName = obj.SCHAName;
             cmd.Parameters.AddWithValue("@Id", data.Id);
             cmd.Parameters.AddWithValue("@SCHAName", data.SCHAName);
             cmd.Parameters.AddWithValue("@SCHAType", data.SCHAType);
             cmd.Parameters.AddWithValue("@Version", data.Version);
             cmd.Parameters.AddWithValue("@Subversion",data.Subversion);
             // The blob is serialized only after every field above is set. A field added to
             // SCHAData but not copied here is saved with its default value.
             cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
             cmd.Parameters.AddWithValue("@CreatorEntityName", data.CreatorEntityName);
             cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
             int i = cmd.ExecuteNonQuery();
             if (i == 0)
             {
                 throw new Exception("Erro inderterminado na inclusão de esquema de avaliação." + Environment.NewLine + "Fator: " + obj.Description);
             }
             //Recupera o SCHADocID para usar no server.
             OleDbCommand cmd2 = new OleDbCommand("Select S.SCHADocId From SCHA As S where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
             // SCHADocId is not in the insert's column list, so its value can only come from the
             // database row created above.
             cmd2.CommandType = CommandType.Text;
             cmd2.Parameters.AddWithValue("@Id", obj.Id);
             SafeDataReader sdr = new SafeDataReader(cmd2.ExecuteReader());
             // A row is expected, since the insert just succeeded within the same transaction. The
             // else branch still closes the reader before throwing.
             if (sdr.Read())
             {
                 // The generated identifier is written back onto the business object, so the
                 // caller sees it after the insert.
                 obj.SCHADocId = sdr.GetInt32("SCHADocId");
                 sdr.Close();
             }
             else
             {
                 sdr.Close();
                 throw new Exception("Erro na obtenção de identificador para uso na documentação do esquema.");
             }
         }
        #endregion
    }
}

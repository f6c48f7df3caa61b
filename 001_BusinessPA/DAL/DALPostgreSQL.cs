/*
 * Reads and writes the business layer's records in PostgreSQL through Npgsql commands that all run
 * on the connection and transaction of one CSLA TransactionManager. The constructor gets that
 * manager using the connection string built from custom settings. Commands run inside the
 * manager's transaction until CommitTransaction is called, and Dispose releases the manager.
 * Several tables keep a serialized Data blob next to key columns and a ConcurrencyId column.
 * Inserts store ConcurrencyId+1, and updates match on the old value and raise it, re-reading the
 * row when nothing changed. The Update_Multiple methods send each item to insert, update or delete
 * according to its state flags.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using BusinessPA.BusObjects;
using Csla;
using Csla.Core;
using Csla.Data;
using Npgsql;
using MineRex;
using NpgsqlTypes;
using System.Linq;

#endregion

namespace BusinessPA.DAL
{
    internal partial class DALPostgreSQL : IDALPA, IDisposable
    {
        #region Auxiliary

        /// <summary>
        /// Cached result of GetConnectionString. A null or empty value makes the next call rebuild
        /// it from settings, and Refresh clears it. Dispose also uses it to build the LocalContext
        /// key for the manager.
        /// </summary>
        private string _connectionString;

        #endregion

        #region Constructors and destructors

        /// <summary>
        /// Disposes the transaction manager. If that throws, the manager's entry is removed from
        /// CSLA's LocalContext by hand instead, using the same context name (connection string plus
        /// "default") that GetManager uses to find it. A later lookup then cannot hand back the
        /// broken manager.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Manager.Dispose();
            }
            catch
            {
                ApplicationContext.LocalContext.Remove(
                    TransactionManager<NpgsqlConnection, NpgsqlTransaction>.GetContextName(_connectionString, "default"));
            }

            // After this, any other method on this instance throws NullReferenceException, because
            // they all reach through Manager.
            Manager = null;
            // Forces a full garbage collection on every dispose.
            GC.Collect();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Shared source of Connection and Transaction for every command in this class. It is set
        /// once in the constructor and nulled in Dispose.
        /// </summary>
        private TransactionManager<NpgsqlConnection, NpgsqlTransaction> Manager { get; set; }

        #endregion

        #region Implementation of IDALPA

        public DALPostgreSQL()
        {
            // The false argument tells CSLA to treat the string as a full connection string rather
            // than the name of a configured connection.
            Manager = TransactionManager<NpgsqlConnection, NpgsqlTransaction>.GetManager(GetConnectionString(), false);
        }

        public void CommitTransaction()
        {
            // Commits the manager's transaction, which makes the inserts, updates and deletes
            // issued through this instance permanent.
            Manager.Commit();

        }

        public void Refresh()
        {
            // Only clears the cache, so the next GetConnectionString call re-reads the settings.
            // The Manager already created keeps its existing connection.
            _connectionString = null;
        }

        /// <summary>
        /// Builds the connection string from the MyConnectionString override in CustomSettings and
        /// caches it. If the setting is missing or is not a MyConnectionString, the method returns
        /// null. With a blank provider the raw string is used. Otherwise the provider is put in
        /// front: ProviderName "P" and ConnectionString "Host=h" give "Provider=P;Host=h".
        /// </summary>
        public string GetConnectionString()
        {
            if (string.IsNullOrEmpty(_connectionString))
            {
                string ConnectionString, ProviderName;
                var conObj = CustomSettings.GetPropertyValue(Overrides.ConnectionString) as MyConnectionString;
                if (conObj != null)
                {
                    ConnectionString = conObj.ConnectionString;
                    ProviderName = conObj.ProviderName;
                    if (Util.IsNullOrBlank(ProviderName))
                    {
                        _connectionString = ConnectionString;
                    }
                    else
                    {
                        _connectionString =
                            string.Format("Provider={0};{1}", ProviderName, ConnectionString);
                    }
                }
            }
            return _connectionString;
        }

        #region Fields

        /// <summary>
        /// Tests whether a column exists by selecting it. Any exception, including a missing table,
        /// a permission error or a connection fault, counts as "missing". In PostgreSQL a failed
        /// statement aborts the whole transaction, so inside a transaction the probe is wrapped in
        /// a savepoint. Rolling back to that savepoint lets later commands in the same transaction
        /// keep working.
        /// </summary>
        public bool DoesFieldExist(string table, string field)
        {
            var fieldMissed = false;

            IDataReader reader = null;
            var savepointSet = false;
            try
            {
                // Without a transaction there is nothing to protect, so no savepoint is set.
                if (Manager.Transaction != null)
                {
                    new NpgsqlCommand("SAVEPOINT field_check", Manager.Connection, Manager.Transaction).ExecuteNonQuery();
                    savepointSet = true;
                }
                // Both identifiers are double-quoted, and any embedded quote is doubled so the
                // name stays a single identifier. For example, a field named a"b becomes "a""b".
                // Only whether the query succeeds matters; no rows are read.
                var sc = new NpgsqlCommand("Select \"" + field.Replace("\"", "\"\"") + "\" From \"" + table.Replace("\"", "\"\"") + "\"", Manager.Connection, Manager.Transaction)
                {
                    CommandType = CommandType.Text
                };
                reader = sc.ExecuteReader();
                reader.Close();
                // The flag is cleared before RELEASE runs. If RELEASE itself throws, the catch
                // block then does not try to roll back to a savepoint that may no longer exist.
                if (savepointSet)
                {
                    savepointSet = false;
                    new NpgsqlCommand("RELEASE SAVEPOINT field_check", Manager.Connection, Manager.Transaction).ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                fieldMissed = true;
                if (reader != null && !reader.IsClosed) reader.Close();
                // ROLLBACK TO undoes the aborted state left by the failed SELECT, and RELEASE then
                // removes the savepoint. If either of these commands throws, that exception leaves
                // the method.
                if (savepointSet)
                {
                    new NpgsqlCommand("ROLLBACK TO SAVEPOINT field_check", Manager.Connection, Manager.Transaction).ExecuteNonQuery();
                    new NpgsqlCommand("RELEASE SAVEPOINT field_check", Manager.Connection, Manager.Transaction).ExecuteNonQuery();
                }
            }
            finally
            {
                // Backstop that closes the reader on any path where it is still open.
                if (reader != null && !reader.IsClosed) reader.Close();
            }
            return (fieldMissed==false);
        }

        #endregion

        public static void UpdateDB()
        {
        }

        /// <summary>
        /// Loads a schema registration by Id. When no row matches, it returns a new object with
        /// default values and Id left unset. If several rows matched, the last row read would win.
        /// RegistrationName is stored as binary written by StringToByteArray2 and is turned back
        /// into text here by DesserializeObject2.
        /// </summary>
        public SCHARegistrationData Fetch_SCHARegistration(string IdReg)
        {
            var reg = new SCHARegistrationData();
            var scGetSchaRegistration = new NpgsqlCommand("Select * From \"SCHARegistration\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction) 
            { CommandType = CommandType.Text };
            scGetSchaRegistration.Parameters.AddWithValue(":Id", IdReg);
            var drGetSchaRegistration = scGetSchaRegistration.ExecuteReader();
            while (drGetSchaRegistration.Read())
            {
                reg.Id = IdReg;
                reg.SCHAId = drGetSchaRegistration.GetString(drGetSchaRegistration.GetOrdinal("SCHAId"));
                reg.Version = drGetSchaRegistration.GetInt32(drGetSchaRegistration.GetOrdinal("Version"));
                reg.Subversion = drGetSchaRegistration.GetInt32(drGetSchaRegistration.GetOrdinal("Subversion"));
                reg.RegistrationKey = Util.GetLongBinaryValue(drGetSchaRegistration,drGetSchaRegistration.GetOrdinal("RegistrationKey"));
                reg.RegistrationName  = Util.DesserializeObject2(Util.GetLongBinaryValue(drGetSchaRegistration, drGetSchaRegistration.GetOrdinal("RegistrationName")));
            }
            drGetSchaRegistration.Close();
            return reg;
        }

        /// <summary>
        /// Behaves as an upsert. Any row with the same Id is deleted first, then the new row is
        /// inserted, both in the manager's transaction. Zero affected rows on the insert throws.
        /// </summary>
        public void Insert_SCHARegistration(SCHARegistration reg)
        {
            //Delete old unaltered records
            var scDelOldSchaRegUnalteredCopies = new NpgsqlCommand("DELETE FROM \"SCHARegistration\" WHERE \"Id\"=:Id", Manager.Connection, Manager.Transaction);
            scDelOldSchaRegUnalteredCopies.Parameters.AddWithValue(":Id", reg.Id);
            scDelOldSchaRegUnalteredCopies.ExecuteNonQuery();
            var scInsReg = new NpgsqlCommand("Insert Into \"SCHARegistration\" (\"Id\", \"SCHAId\", \"Version\", \"Subversion\", \"RegistrationName\", \"RegistrationKey\") Values (:Id, :SCHAId, :Version, :Subversion, :RegistrationName, :RegistrationKey) ", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            scInsReg.Parameters.AddWithValue(":Id", reg.Id);
            scInsReg.Parameters.AddWithValue(":SCHAId", reg.SCHAId);
            scInsReg.Parameters.AddWithValue(":Version", reg.Version);
            scInsReg.Parameters.AddWithValue(":Subversion", reg.Subversion);
            scInsReg.Parameters.AddWithValue(":RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            scInsReg.Parameters.AddWithValue(":RegistrationKey", reg.RegistrationKey);
            if (scInsReg.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro no salvamento das informações de registro de esquema.");
            }
        }

        /// <summary>
        /// Overwrites every column for the Id without any concurrency check. Throws when no row has
        /// that Id, because zero rows are affected.
        /// </summary>
        public void Update_SCHARegistration(SCHARegistration reg)
        {
            var scUpdReg = new NpgsqlCommand("Update \"SCHARegistration\" Set \"SCHAId\"=:SCHAId,\"Version\"=:Version, \"Subversion\"=:Subversion, \"RegistrationKey\" = :RegistrationKey, \"RegistrationName\" = :RegistrationName Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
            scUpdReg.Parameters.AddWithValue(":SCHAId", reg.SCHAId);
            scUpdReg.Parameters.AddWithValue(":Version", reg.Version);
            scUpdReg.Parameters.AddWithValue(":Subversion", reg.Subversion);
            scUpdReg.Parameters.AddWithValue(":RegistrationKey", reg.RegistrationKey);
            scUpdReg.Parameters.AddWithValue(":RegistrationName",Util.StringToByteArray2(reg.RegistrationName));
            scUpdReg.Parameters.AddWithValue(":Id", reg.Id);
            if (scUpdReg.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro no salvamento das informações de registro de esquema.");
            }
        }

        /// <summary>
        /// Routes each evaluation-note use by its flags. A new, selected item is inserted. A
        /// not-new item is updated if selected and deleted by Id if not. A new item that is not
        /// selected also reaches the else branch and is passed to Delete_AVFFRNTUse. Any invalid
        /// item throws InfoException and stops the loop. Items already written stay in the open
        /// transaction.
        /// </summary>
        public void Update_MultipleAVFFRNTUses(AVFFRNTUse[] notas)
        {
            foreach (var x in notas)
            {
                if (x.IsNew && x.IsSelected)
                {
                    if (x.IsValid)
                    {
                        Insert_AVFFRNTUse(x);
                    }
                    else
                    {
                        throw new InfoException("Informação de nota de avaliação inválida para salvamento.");
                    }
                }
                else
                {
                    if (x.IsValid)
                    {
                        if (x.IsSelected)
                        {
                            Update_AVFFRNTUse(x);
                        }
                        else
                        {
                            Delete_AVFFRNTUse(x.Id);
                        }
                    }
                    else
                    {
                        throw new InfoException("Informação de nota de avaliação inválida para salvamento.");
                    }
                }
            }
        }

        /// <summary>
        /// Runs in two passes so every deletion happens before any insertion. The first pass
        /// deletes each link whose Related flag is false, new or not. The second inserts new links
        /// that are Related. Existing links that are still related are left unchanged.
        /// </summary>
        public void Update_MultipleUserXGroups(UserXGroup[] usersxgroups)
        {
            foreach (var x in usersxgroups)
            {
                if (!x.Related)
                {
                    Delete_UserXGroup(x.Id);
                }
            }
            foreach (var x in usersxgroups)
            {
                if (x.IsNew && x.Related)
                {
                    Insert_UserXGroup(x);
                }
            }
        }

        /// <summary>
        /// Inserts new groups and updates existing ones, in array order.
        /// </summary>
        public void Update_MultipleUSERGROUPs(USERGROUP[] usergroups)
        {
            foreach (var x in usergroups)
            {
                if (x.IsNew)
                {
                    Insert_USERGROUP(x);
                }
                else
                {
                    Update_USERGROUP(x);
                }
            }
        }

        /// <summary>
        /// Inserts new evaluation groups and updates existing ones, in array order.
        /// </summary>
        public void Update_MultipleEvalGroups(EvalGroup[] groups)
        {
            foreach (var x in groups)
            {
                if (x.IsNew)
                {
                    Insert_EvalGroup(x);
                }
                else
                {
                    Update_EvalGroup(x);
                }
            }
        }

        /// <summary>
        /// Inserts new participations and updates existing ones, in array order.
        /// </summary>
        public void Update_MultipleParticipations(Participation[] participations)
        {
            foreach (var x in participations)
            {
                if (x.IsNew)
                {
                    Insert_Participation(x);
                }
                else
                {
                    Update_Participation(x);
                }
            }
        }


        /// <summary>
        /// Saves a DISCAVF row. The object's fields are copied into a DISCAVFData blob with AVF set
        /// to null, so the linked AVF is stored only as the AVFId column. GetDISCAVFS rebuilds AVF
        /// from a join. The column starts at ConcurrencyId+1: an object at 0 is stored as 1.
        /// Readers replace the blob's ConcurrencyId with the column value.
        /// </summary>
        public void Insert_DISCAVF(DISCAVF obj)
        {
            var sql = "Insert Into \"DISCAVF\" (\"Id\", \"SCHAId\", \"AVFId\", \"Data\", \"ConcurrencyId\") Values (:Id, :SCHAId, :AVFId,:Data, :ConcurrencyId) ";
            var command = new NpgsqlCommand(sql, Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue(":Id", obj.Id);
            command.Parameters.AddWithValue(":SCHAId", obj.SCHAId);
            command.Parameters.AddWithValue(":AVFId", obj.AVF.Id);
            var data = new DISCAVFData();
            data.AVF = null;
            data.ConcurrencyId = obj.ConcurrencyId;
            data.DiscDir = obj.DiscDir;
            data.FB = obj.FB;
            data.Id = obj.Id;
            data.MaxPerc = obj.MaxPerc;
            data.MinPerc = obj.MinPerc;
            data.SCHAId = obj.SCHAId;
            command.Parameters.AddWithValue(":Data", Util.SerializeObject(data));
            command.Parameters.AddWithValue(":ConcurrencyId", (obj.ConcurrencyId + 1));
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro no salvamento das informações de orientação para discordância de notas em fator de avaliação.");
            }
        }

        /// <summary>
        /// Same pattern as Insert_DISCAVF for the global variant, which has no AVF link. The fields
        /// are serialized into Data, and the ConcurrencyId column is stored one higher than the
        /// object's value.
        /// </summary>
        public void Insert_DISCAVFEX(DISCAVFEX obj)
        {
            var sql = "Insert Into \"DISCAVFEX\" (\"Id\", \"SCHAId\", \"Data\", \"ConcurrencyId\") Values (:Id, :SCHAId, :Data, :ConcurrencyId) ";
            var command = new NpgsqlCommand(sql, Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue(":Id", obj.Id);
            command.Parameters.AddWithValue(":SCHAId", obj.SCHAId);
            var data = new DISCAVFEXData();
            data.ConcurrencyId = obj.ConcurrencyId;
            data.Description = obj.Description;
            data.Formula = obj.Formula;
            data.Verified = obj.Verified;
            data.FB = obj.FB;
            data.Id = obj.Id;
            data.SCHAId = obj.SCHAId;
            data.Scope = obj.Scope;
            command.Parameters.AddWithValue(":Data", Util.SerializeObject(data));
            command.Parameters.AddWithValue(":ConcurrencyId", (obj.ConcurrencyId + 1));
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro no salvamento das informações de orientação global para notas em avaliação.");
            }
        }

        /// <summary>
        /// Updates a denied evaluation factor in DeniedAVFEG or DeniedAVF, depending on
        /// EvalGroupDenied. This is an optimistic update: it only matches when the row still has
        /// the caller's ConcurrencyId, and it raises that value by one. For example, object 3 and
        /// row 3 leave the row at 4. The object's own ConcurrencyId is not changed here.
        /// </summary>
        public void Update_DeniedAVF(DeniedAVF obj)
        {
            NpgsqlCommand command;
            if (obj.EvalGroupDenied)
                command = new NpgsqlCommand("UPDATE \"DeniedAVFEG\" SET \"Id\"=:Id,\"ObjectId\"=:ObjectId,\"AVFId\"=:AVFId,\"ConcurrencyId\" = :ConcurrencyId+1 WHERE \"Id\"=:Id AND \"ConcurrencyId\"=:ConcurrencyId;",Manager.Connection, Manager.Transaction);
            else
                command =new NpgsqlCommand("UPDATE \"DeniedAVF\" SET \"Id\"=:Id,\"ObjectId\"=:ObjectId,\"AVFId\"=:AVFId, \"ConcurrencyId\" = :ConcurrencyId+1 WHERE \"Id\"=:Id AND \"ConcurrencyId\"=:ConcurrencyId;", Manager.Connection, Manager.Transaction);
            command.CommandType = CommandType.Text;
            command.Parameters.AddWithValue(":Id", obj.Id);
            command.Parameters.AddWithValue(":ObjectId", obj.ObjectId);
            command.Parameters.AddWithValue(":AVFId", obj.AVFId);

            command.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            // Zero rows means either the version moved on or the row is gone. The follow-up read
            // tells these apart. If the row is now 4 while the object holds 3, a conflict is
            // reported. A missing row gives "not found", and an equal version gives an unknown
            // error.
            if (command.ExecuteNonQuery() == 0)
            {
                if (obj.EvalGroupDenied)
                    command = new NpgsqlCommand("Select \"ConcurrencyId\" From \"DeniedAVFEG\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                else
                    command = new NpgsqlCommand("Select \"ConcurrencyId\" From \"DeniedAVF\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                command.Parameters.AddWithValue(":Id", obj.Id);
                var result = command.ExecuteReader();
                if ((result.Read()))
                {
                    var xx = result.GetInt32(0);
                    // The reader is closed before throwing, so the connection can run further
                    // commands.
                    result.Close();
                    if (xx != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou os dados enquanto você os editava." + Environment.NewLine +
                                            "Atualize seus dados e reenvie alterações.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de fator de avaliação negado.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização. Negação de fator de avaliação não encontrada.");
                }
            }
        }

        /// <summary>
        /// Optimistic update of a DISCAVF row, following the same match-then-raise-by-one rule as
        /// Update_DeniedAVF. The blob is rebuilt with AVF null and ConcurrencyId -1. That blob
        /// value is never used, because GetDISCAVFS overwrites it with the column.
        /// </summary>
        public void Update_DISCAVF(DISCAVF obj)
        {
            var command = new NpgsqlCommand("UPDATE \"DISCAVF\" SET \"Id\"=:Id,\"SCHAId\"=:SCHAId,\"AVFId\"=:AVFId,\"Data\"=:Data, \"ConcurrencyId\" = :ConcurrencyId+1 WHERE \"Id\"=:Id AND \"ConcurrencyId\"=:ConcurrencyId;", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            var data = new DISCAVFData();
            data.AVF = null;
            data.ConcurrencyId = -1;
            data.DiscDir = obj.DiscDir;
            data.FB = obj.FB;
            data.Id = obj.Id;
            data.MaxPerc = obj.MaxPerc;
            data.MinPerc = obj.MinPerc;
            data.SCHAId = obj.SCHAId;
            command.Parameters.AddWithValue(":Id", data.Id);
            command.Parameters.AddWithValue(":SCHAId", data.SCHAId);
            command.Parameters.AddWithValue(":AVFId", obj.AVF.Id);
            command.Parameters.AddWithValue(":Data", Util.SerializeObject(data));
            command.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            // No row matched. The current ConcurrencyId is re-read to report either a concurrent
            // edit, a missing row or an unexplained failure.
            if (command.ExecuteNonQuery() == 0)
            {
                var check = new NpgsqlCommand("Select \"ConcurrencyId\" From \"DISCAVF\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                check.Parameters.AddWithValue(":Id", data.Id);
                var result = check.ExecuteReader();
                if ((result.Read()))
                {
                    var xx = result.GetInt32(0);
                    result.Close();
                    if (xx != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou os dados enquanto você os editava." + Environment.NewLine +
                                            "Atualize seus dados e reenvie alterações.");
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
        /// Optimistic update of a DISCAVFEX row, with the same version check and re-read as
        /// Update_DISCAVF. The serialized ConcurrencyId is again -1, and readers replace it with
        /// the column.
        /// </summary>
        public void Update_DISCAVFEX(DISCAVFEX obj)
        {
            var command = new NpgsqlCommand("UPDATE \"DISCAVFEX\" SET \"Id\"=:Id,\"SCHAId\"=:SCHAId, \"Data\"=:Data, \"ConcurrencyId\" = :ConcurrencyId+1 WHERE \"Id\"=:Id AND \"ConcurrencyId\"=:ConcurrencyId;", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            var data = new DISCAVFEXData();
            data.ConcurrencyId = -1;
            data.Description = obj.Description;
            data.Formula = obj.Formula;
            data.Verified = obj.Verified;
            data.FB = obj.FB;
            data.Id = obj.Id;
            data.SCHAId = obj.SCHAId;
            data.Scope = obj.Scope;
            command.Parameters.AddWithValue(":Id", data.Id);
            command.Parameters.AddWithValue(":SCHAId", data.SCHAId);
            command.Parameters.AddWithValue(":Data", Util.SerializeObject(data));
            command.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            if (command.ExecuteNonQuery() == 0)
            {
                var check = new NpgsqlCommand("Select \"ConcurrencyId\" From \"DISCAVFEX\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                check.Parameters.AddWithValue(":Id", data.Id);
                var result = check.ExecuteReader();
                if ((result.Read()))
                {
                    var xx = result.GetInt32(0);
                    result.Close();
                    if (xx != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou os dados enquanto você os editava." + Environment.NewLine +
                                            "Atualize seus dados e reenvie alterações.");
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
        /// Deletes by Id only, with no version check. Zero affected rows is not treated as an
        /// error.
        /// </summary>
        public void Delete_DISCAVF(DISCAVF obj)
        {
            var command = new NpgsqlCommand("DELETE FROM \"DISCAVF\" WHERE \"Id\"=:Id", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            command.Parameters.AddWithValue(":Id", obj.Id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes from DeniedAVFEG or DeniedAVF, depending on the flag. A missing row is silently
        /// accepted.
        /// </summary>
        public void Delete_DeniedAVF(string objId, bool EvalGroupDenied)
        {
            NpgsqlCommand command = null;
            if (EvalGroupDenied)
                command = new NpgsqlCommand("DELETE FROM \"DeniedAVFEG\" WHERE \"Id\"=:Id", Manager.Connection, Manager.Transaction);
            else
                command = new NpgsqlCommand("DELETE FROM \"DeniedAVF\" WHERE \"Id\"=:Id", Manager.Connection, Manager.Transaction);
            command.CommandType = CommandType.Text;
            command.Parameters.AddWithValue(":Id", objId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes by Id with no version check. A missing row is silently accepted.
        /// </summary>
        public void Delete_DISCAVFEX(DISCAVFEX obj)
        {
            var command = new NpgsqlCommand("DELETE FROM \"DISCAVFEX\" WHERE \"Id\"=:Id", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            command.Parameters.AddWithValue(":Id", obj.Id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns all DISCAVF entries for a schema, each with an AVFInfoData summary of its AVF.
        /// The implicit inner join drops any DISCAVF row whose AVFId has no matching AVF row. Each
        /// Data blob is deserialized, and its ConcurrencyId is replaced by the column value. The
        /// AVF's own blob is read through the raw reader and cut down to four fields. No matches
        /// gives an empty array.
        /// </summary>
        public DISCAVFData[] GetDISCAVFS(string SchaId)
        {
            List<DISCAVFData> items = new List<DISCAVFData>();
            var command = new NpgsqlCommand("Select D.\"Id\", D.\"SCHAId\", D.\"AVFId\", D.\"Data\", D.\"ConcurrencyId\", Q1.\"Data\" \"AVFData\" From \"DISCAVF\" D, \"AVF\" Q1 WHERE D.\"SCHAId\"=:SCHAId AND D.\"AVFId\" = Q1.\"Id\"", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            command.Parameters.AddWithValue(":SCHAId", SchaId);
            var result = command.ExecuteReader();
            var dbResults = new SafeDataReader(result);
            while (dbResults.Read())
            {
                var idc = Util.DesserializeObject<DISCAVFData>(dbResults.DataReader, dbResults.GetOrdinal("Data"));
                idc.ConcurrencyId = dbResults.GetInt32("ConcurrencyId");
                var eval = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(result, result.GetOrdinal("AVFData")));
                idc.AVF = new AVFInfoData()
                {
                    Id = eval.Id,
                    ConcurrencyId = eval.ConcurrencyId,
                    Description =eval.Description,
                    Meaning = eval.Meaning
                };
                items.Add(idc);
            }
            dbResults.Close();
            return items.ToArray();
        }

        /// <summary>
        /// Returns the schema's DISCAVFEX entries with ConcurrencyId taken from the column. They
        /// are sorted in memory by Scope, then Description. For example, (Scope 1, "b"), (0, "z")
        /// and (1, "a") come out as (0,"z"), (1,"a"), (1,"b").
        /// </summary>
        public DISCAVFEXData[] GetDISCAVFEXS(string SchaId)
        {
            List<DISCAVFEXData> items = new List<DISCAVFEXData>();
            var command = new NpgsqlCommand("Select D.\"Id\", D.\"SCHAId\", D.\"Data\", D.\"ConcurrencyId\" From \"DISCAVFEX\" D WHERE D.\"SCHAId\"=:SCHAId", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            command.Parameters.AddWithValue(":SCHAId", SchaId);
            var result = command.ExecuteReader();
            var dbResults = new SafeDataReader(result);
            while (dbResults.Read())
            {
                var idc = Util.DesserializeObject<DISCAVFEXData>(dbResults.DataReader, dbResults.GetOrdinal("Data"));
                idc.ConcurrencyId = dbResults.GetInt32("ConcurrencyId");
                items.Add(idc);
            }
            dbResults.Close();
            var idcsOrdenados = items.OrderBy(x => x.Scope).ThenBy(x => x.Description).ToArray();
            return idcsOrdenados;
        }

        /// <summary>
        /// Inserts into DeniedAVFEG or DeniedAVF, depending on EvalGroupDenied. It stores
        /// ConcurrencyId+1 so that later Update_DeniedAVF calls can match on it.
        /// </summary>
        public void Insert_DeniedAVF(DeniedAVF obj)
        {
            NpgsqlCommand command;
            if (obj.EvalGroupDenied)
                command =new NpgsqlCommand("Insert INTO \"DeniedAVFEG\" (\"Id\",\"ObjectId\", \"AVFId\", \"ConcurrencyId\") Values (:Id,:ObjectId, :AVFId, :ConcurrencyId)",Manager.Connection, Manager.Transaction);
            else
                command = new NpgsqlCommand("Insert INTO \"DeniedAVF\" (\"Id\",\"ObjectId\", \"AVFId\", \"ConcurrencyId\") Values (:Id,:ObjectId, :AVFId, :ConcurrencyId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue(":Id", obj.Id);
            command.Parameters.AddWithValue(":ObjectId", obj.ObjectId);
            command.Parameters.AddWithValue(":AVFId", obj.AVFId);
            command.Parameters.AddWithValue(":ConcurrencyId", (obj.ConcurrencyId + 1));
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de fator de avaliação negado.");
            }
        }

        /// <summary>
        /// Links a formula entry (DISCAVFEX) to an evaluation factor. This table has no concurrency
        /// column.
        /// </summary>
        public void Insert_RefAVF(RefAVF obj)
        {
            var command = new NpgsqlCommand("Insert INTO \"RefAVF\" (\"Id\",\"DISCAVFEXId\", \"AVFId\") Values (:Id,:DISCAVFEXId, :AVFId)",Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue(":Id", obj.Id);
            command.Parameters.AddWithValue(":DISCAVFEXId", obj.DiscAVFEXId);
            command.Parameters.AddWithValue(":AVFId", obj.AVFId);
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de referência a fator de avaliação de fórmula.");
            }
        }

        /// <summary>
        /// Inserts a group with ConcurrencyId+1. The error message includes the group name to
        /// identify which item of a batch failed.
        /// </summary>
        public void Insert_USERGROUP(USERGROUP obj)
        {
            var command = new NpgsqlCommand("Insert INTO \"USERGROUP\" (\"Id\",\"Name\",\"Active\",\"ConcurrencyId\") Values (:Id,:Name,:Active,:ConcurrencyId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue(":Id", obj.Id);
            command.Parameters.AddWithValue(":Name", obj.Name);
            command.Parameters.AddWithValue(":Active", obj.Active);
            command.Parameters.AddWithValue(":ConcurrencyId", (obj.ConcurrencyId + 1));

            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de grupo de usuários." + Environment.NewLine + "Grupo: " + obj.Name);
            }
        }

        /// <summary>
        /// Removes rows tied to one evaluation whose AVFId no longer matches any AVF row. The left
        /// join yields a null A."Id" for those rows, and also for rows with a null AVFId. There are
        /// three scopes. The first is DeniedAVF rows whose ObjectId is the evaluation. The second
        /// is DeniedAVFEG rows whose ObjectId is one of the evaluation's EvalGroups. The third is
        /// AVFFRNTUSE rows whose EvalGroupId belongs to the evaluation.
        /// </summary>
        public void Delete_OldSchaRelatedDataForEval(string EvalId)
        {
            var command = new NpgsqlCommand("DELETE From " +
                                                   "\"DeniedAVF\" D WHERE D.\"Id\" In " +
                                                   "(Select S.\"Id\" From " +
                                                   "(Select D1.\"Id\", A.\"Id\" \"AVFId\" From \"DeniedAVF\" D1 Left Join \"AVF\" A on ( D1.\"AVFId\" = A.\"Id\") WHERE D1.\"ObjectId\"=:EvalId) S " +
                                                   "Where S.\"AVFId\" IS NULL)",Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue(":EvalId", EvalId);
            command.ExecuteNonQuery();

            var command2 = new NpgsqlCommand("DELETE From \"DeniedAVFEG\" D WHERE D.\"Id\" In " +
                                                    "(Select S.\"Id\" From (Select D1.\"Id\", A.\"Id\" \"AVFId\" From (\"DeniedAVFEG\" D1 INNER JOIN \"EvalGroup\" E On (D1.\"ObjectId\" = E.\"Id\" And E.\"EvalId\" = :EvalId)) " +
                                                    "Left Join \"AVF\" A ON (D1.\"AVFId\" = A.\"Id\")) S Where S.\"AVFId\" is NULL)", Manager.Connection, Manager.Transaction);
            command2.Parameters.AddWithValue(":EvalId", EvalId);
            command2.ExecuteNonQuery();

            var command3 = new NpgsqlCommand("DELETE From " +
                                                   "\"AVFFRNTUSE\" D WHERE D.\"Id\" In " +
                                                   "(Select S.\"Id\" From (Select D1.\"Id\", A.\"Id\" \"AVFId\" From (\"AVFFRNTUSE\" D1 INNER JOIN \"EvalGroup\" E On (D1.\"EvalGroupId\" = E.\"Id\" And E.\"EvalId\" = :EvalId)) " +
                                                   " Left Join \"AVF\" A on ( A.\"Id\" = D1.\"AVFId\")) S " +
                                                   "Where S.\"AVFId\" is NULL)",Manager.Connection, Manager.Transaction);
            command3.Parameters.AddWithValue(":EvalId", EvalId);
            command3.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes a schema registration by Id. Nothing is raised when no row has that Id.
        /// </summary>
        public void Delete_SCHARegistration(string IdReg)
        {
            var command = new NpgsqlCommand("DELETE FROM \"SCHARegistration\" WHERE \"Id\" = :Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue(":Id", IdReg);
            command.ExecuteNonQuery();
        }
        #endregion
    }
}

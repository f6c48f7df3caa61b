/*
 * Writes edited participations, non-user participants, evaluation schemas, user groups and group
 * permissions to PostgreSQL, and reads single schema, user-group and AVF records back. Most
 * updates use optimistic concurrency: the UPDATE matches both Id and the caller's ConcurrencyId
 * and raises the stored counter by one. When no row changes, a follow-up SELECT tells a
 * concurrency conflict apart from a missing row. Most commands run on Manager.Connection and
 * Manager.Transaction. The update steps that copy changes into child rows open a second connection
 * with its own transaction, so those child writes commit apart from the manager's transaction.
 */
using System;
using System.Linq;
using System.Text;
using Npgsql;
using System.Data;
using Csla.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using MineRex;
using BusinessPA.BusObjects;
using Csla.Data;
using Csla;
using Csla.Serialization;
using Csla.Serialization.Mobile;
using System.ComponentModel;


using System.Data.SqlClient;

using System.Net.Mail;

namespace BusinessPA.DAL
{
    internal partial class DALPostgreSQL : IDALPA, IDisposable
    {
        #region Implementation of IDALPA

        /// <summary>
        /// Builds a ParticipationData blob from the business object and stores it in "Data"
        /// alongside the indexed columns, under the optimistic concurrency check. On a version
        /// conflict, a vanished row or any other zero-row result it throws; otherwise it returns
        /// with the stored ConcurrencyId raised by one.
        /// </summary>
        public void Update_Participation(Participation obj)
        {
            ParticipationData data = new ParticipationData();

            data.AllowAutoeval = obj.AllowAutoeval;
            data.EvalGroupId = obj.EvalGroupId;
            // The serialized blob always carries -1 here. The live version is kept in the
            // ConcurrencyId column, and readers such as Fetch_SCHA copy the column over the blob
            // value.
            data.ConcurrencyId = -1;
            data.Description = obj.Description;
            data.IsAuxiliaryEvaluator = obj.IsAuxiliaryEvaluator;
            data.IsEvaluated = obj.IsEvaluated;
            data.IsEvaluator = obj.IsEvaluator;
            data.NonUserParticipantId = obj.NonUserParticipantId;
            data.UserParticipantId = obj.UserParticipantId;
            data.ImageBytes = obj.ImageBytes;
            data.Name = obj.Name;
            data.CustomerCode = obj.CustomerCode;
            data.Id = obj.Id;
            // The WHERE clause on both Id and ConcurrencyId makes the statement affect zero rows
            // when another writer has already raised the version. ExecuteNonQuery's row count
            // below detects this.
            NpgsqlCommand command = new NpgsqlCommand("Update \"Participation\" Set \"EvalGroupId\"=:EvalGroupId,\"NonUserParticipantId\"=:NonUserParticipantId, \"UserParticipantId\" = :UserParticipantId, \"UR\"=:UR, \"AE\"=:AE, \"Data\"=:Data,\"ConcurrencyId\"=\"ConcurrencyId\"+1 Where \"Id\"=:Id And \"ConcurrencyId\"=:ConcurrencyId",
                            Manager.Connection, Manager.Transaction);

            command.Parameters.AddWithValue(":EvalGroupId", data.EvalGroupId);
            // A null or blank foreign key is stored as SQL NULL rather than an empty string, so
            // the column stays either a real reference or nothing.
            if (MineRex.Util.IsNullOrBlank(data.NonUserParticipantId) == false)
            {
                command.Parameters.AddWithValue(":NonUserParticipantId", data.NonUserParticipantId);
            }
            else
            {
                command.Parameters.AddWithValue(":NonUserParticipantId", DBNull.Value);
            }
            // UR and AE are derived from the role flags, and only when a user participant is
            // linked. IsEvaluator takes precedence over IsAuxiliaryEvaluator, which takes
            // precedence over AllowAutoeval. For example, IsEvaluator=false,
            // IsAuxiliaryEvaluator=true and AllowAutoeval=true gives UR=2 and AE=false. AE is true
            // only in the UR=3 branch.
            if (MineRex.Util.IsNullOrBlank(data.UserParticipantId) == false)
            {
                command.Parameters.AddWithValue(":UserParticipantId", data.UserParticipantId);
                if (obj.IsEvaluator)
                {
                    command.Parameters.AddWithValue(":UR", 1);
                    command.Parameters.AddWithValue(":AE", false);
                }
                else
                {
                    if (obj.IsAuxiliaryEvaluator)
                    {
                        command.Parameters.AddWithValue(":UR", 2);
                        command.Parameters.AddWithValue(":AE", false);
                    }
                    else
                    {
                        if (obj.AllowAutoeval)
                        {
                            command.Parameters.AddWithValue(":UR", 3);
                            command.Parameters.AddWithValue(":AE", true);
                        }
                        else
                        {
                            command.Parameters.AddWithValue(":UR", 0);
                            command.Parameters.AddWithValue(":AE", false);
                        }
                    }
                }
            }
            else
            {
                // Without a user participant the role flags are ignored entirely and the row
                // always gets UR=0 and AE=false.
                command.Parameters.AddWithValue(":UserParticipantId", DBNull.Value);
                command.Parameters.AddWithValue(":UR", 0);
                command.Parameters.AddWithValue(":AE", false);
            }

            command.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject<ParticipationData>(data));
            command.Parameters.AddWithValue(":Id", data.Id);
            // The version check uses the object's ConcurrencyId, not data.ConcurrencyId, because
            // data was set to -1 above.
            command.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            // Zero affected rows is diagnosed by re-reading the current version. If the row exists
            // with a different version, another user changed it. If the row exists with the same
            // version, the cause is unknown. If the row is absent, it was not found.
            if (command.ExecuteNonQuery() == 0)
            {
                command = new NpgsqlCommand("Select \"ConcurrencyId\" From \"Participation\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                command.Parameters.AddWithValue(":Id", obj.Id);
                Npgsql.NpgsqlDataReader dareader = command.ExecuteReader();
                if (dareader.Read() == true)
                {
                    var cId = dareader.GetInt32(0);
                    // The reader is closed before throwing so the shared manager connection is not
                    // left with an open reader.
                    dareader.Close();
                    if (cId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou uma participação enquanto você a editava." + Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de participação.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de participação. Participação não encontrada.");
                }
            }
        }

        /// <summary>
        /// Overload used to propagate changes into existing participation rows on a caller-supplied
        /// connection and transaction. It takes an already-built ParticipationData whose
        /// ConcurrencyId must hold the row's current column value, because that value is the
        /// version compared in the WHERE clause. The UR/AE derivation and the zero-row diagnosis
        /// match the object-based overload.
        /// </summary>
        public void Update_Participation(ParticipationData data, NpgsqlConnection exCon, NpgsqlTransaction exTrans)
        {
            // Declared outside the try so the finally block can close a reader left open if the
            // diagnosis path throws before closing it.
            SafeDataReader dareader = null;
            try
            {
                NpgsqlCommand command = new NpgsqlCommand("Update \"Participation\" Set \"EvalGroupId\"=:EvalGroupId,\"NonUserParticipantId\"=:NonUserParticipantId, \"UserParticipantId\" = :UserParticipantId, \"UR\"=:UR, \"AE\"=:AE, \"Data\"=:Data,\"ConcurrencyId\"=\"ConcurrencyId\"+1 Where \"Id\"=:Id And \"ConcurrencyId\"=:ConcurrencyId",
                        exCon, exTrans);

                command.Parameters.AddWithValue(":EvalGroupId", data.EvalGroupId);
                if (MineRex.Util.IsNullOrBlank(data.NonUserParticipantId) == false)
                {
                    command.Parameters.AddWithValue(":NonUserParticipantId", data.NonUserParticipantId);
                }
                else
                {
                    command.Parameters.AddWithValue(":NonUserParticipantId", DBNull.Value);
                }
                if (MineRex.Util.IsNullOrBlank(data.UserParticipantId) == false)
                {
                    command.Parameters.AddWithValue(":UserParticipantId", data.UserParticipantId);
                    if (data.IsEvaluator)
                    {
                        command.Parameters.AddWithValue(":UR", 1);
                        command.Parameters.AddWithValue(":AE", false);
                    }
                    else
                    {
                        if (data.IsAuxiliaryEvaluator)
                        {
                            command.Parameters.AddWithValue(":UR", 2);
                            command.Parameters.AddWithValue(":AE", false);
                        }
                        else
                        {
                            if (data.AllowAutoeval)
                            {
                                command.Parameters.AddWithValue(":UR", 3);
                                command.Parameters.AddWithValue(":AE", true);
                            }
                            else
                            {
                                command.Parameters.AddWithValue(":UR", 0);
                                command.Parameters.AddWithValue(":AE", false);
                            }
                        }
                    }
                }
                else
                {
                    command.Parameters.AddWithValue(":UserParticipantId", DBNull.Value);
                    command.Parameters.AddWithValue(":UR", 0);
                    command.Parameters.AddWithValue(":AE", false);
                }

                // Unlike the object-based overload, the blob is serialized with whatever
                // ConcurrencyId the caller put into data.
                command.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject<ParticipationData>(data));
                command.Parameters.AddWithValue(":Id", data.Id);
                command.Parameters.AddWithValue(":ConcurrencyId", data.ConcurrencyId);

                if (command.ExecuteNonQuery() == 0)
                {
                    command = new NpgsqlCommand("Select \"ConcurrencyId\" From \"Participation\" Where \"Id\"=:Id", exCon, exTrans);
                    command.Parameters.AddWithValue(":Id", data.Id);
                    dareader = new SafeDataReader(command.ExecuteReader());
                    if (dareader.Read() == true)
                    {
                        var cId = dareader.GetInt32(0);
                        dareader.Close();
                        if (cId != data.ConcurrencyId)
                        {
                            throw new Exception("Outro usuário alterou uma participação enquanto você a editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                        }
                        else
                        {
                            throw new Exception("Erro desconhecido na atualização de participação.");
                        }
                    }
                    else
                    {
                        throw new Exception("Erro na atualização de participação. Participação não encontrada.");
                    }
                }
            }
            finally
            {
                if (dareader != null && dareader.IsClosed == false)
                {
                    dareader.Close();
                }
            }
        }

        /// <summary>
        /// Updates a non-user participant row under the concurrency check, then copies its image,
        /// name, description and customer code into the Data blob of each Participation row that
        /// references it. The participant update runs in the manager's transaction. The
        /// participation updates run in a separate connection and transaction that are committed in
        /// finally on success and rolled back in catch on failure.
        /// </summary>
        public void Update_NonUserParticipant(NonUserParticipant obj)
        {
            NpgsqlConnection connection2 = null;
            NpgsqlTransaction transaction2 = null;
            try
            {
                NpgsqlCommand command = new NpgsqlCommand("Update \"NonUserParticipant\" Set \"EvalId\"=:EvalId,\"CustomerCode\"=:CustomerCode, \"Data\"=:Data,\"ConcurrencyId\" = \"ConcurrencyId\" + 1 Where \"Id\"=:Id And \"ConcurrencyId\"=:ConcurrencyId;",
                    Manager.Connection, Manager.Transaction);

                NonUserParticipantData data = new NonUserParticipantData();
                data.EvalId = obj.EvalId;
                // As with participations, the blob stores -1 and the real version lives in the
                // column.
                data.ConcurrencyId = -1;
                data.CustomerCode = obj.CustomerCode;
                data.ImageBytes = obj.ImageBytes;
                data.Name = obj.Name;
                data.Description = obj.Description;
                data.Id = obj.Id;

                command.Parameters.AddWithValue(":EvalId", obj.EvalId);
                command.Parameters.AddWithValue(":CustomerCode", data.CustomerCode);

                command.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject<NonUserParticipantData>(data));
                command.Parameters.AddWithValue(":Id", obj.Id);
                command.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);

                // Same zero-row diagnosis as Update_Participation: conflicting version, unknown
                // cause, or row not found, each raising its own exception.
                if (command.ExecuteNonQuery() == 0)
                {
                    var coConcurrency = new NpgsqlCommand("Select \"ConcurrencyId\" From \"NonUserParticipant\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                    coConcurrency.Parameters.AddWithValue(":Id", obj.Id);
                    var dar = coConcurrency.ExecuteReader();
                    if (dar.Read() == true)
                    {
                        var cId = dar.GetInt32(0);
                        dar.Close();
                        if (cId != obj.ConcurrencyId)
                        {
                            throw new Exception("Outro usuário alterou um participante enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                        }
                        else
                        {
                            throw new Exception("Erro desconhecido na atualização de participante.");
                        }
                    }
                    else
                    {
                        throw new Exception("Erro na atualização de participante. Participante não encontrado.");
                    }
                }

                // Reads every participation referencing this participant through the manager
                // connection while the updates go through connection2. The open reader on one
                // connection and the writes on the other do not share a connection.
                var coPars = new NpgsqlCommand("Select * From \"Participation\" Where \"NonUserParticipantId\"=:Id", Manager.Connection, Manager.Transaction)
                {
                    CommandType = CommandType.Text
                };
                coPars.Parameters.AddWithValue(":Id", obj.Id);

                // The second connection is opened from GetConnectionString, so its transaction is
                // independent of Manager.Transaction: a later rollback of the manager transaction
                // does not undo the participation copies.
                connection2 = new NpgsqlConnection(GetConnectionString());
                connection2.Open();
                transaction2 = connection2.BeginTransaction();

                SafeDataReader dr = new SafeDataReader(coPars.ExecuteReader());

                while (dr.Read() == true)
                {
                    var dataP = MineRex.Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("Data")));
                    dataP.ImageBytes = obj.ImageBytes;
                    dataP.Name = obj.Name;
                    dataP.Description = obj.Description;
                    dataP.CustomerCode = obj.CustomerCode;
                    // The blob's stored ConcurrencyId is replaced by the row's column value, so
                    // the nested Update_Participation compares against the version actually in the
                    // table.
                    dataP.ConcurrencyId = dr.GetInt32("ConcurrencyId");

                    // Any exception thrown by the nested update, such as a version conflict on one
                    // participation, propagates to the catch below and rolls back the copies
                    // already made in transaction2.
                    Update_Participation(dataP, connection2, transaction2);
                }
                if (dr.IsClosed == false)
                {
                    dr.Close();
                }
            }
            catch (Exception ex)
            {
                // catch runs before finally. Rolling back and closing connection2 here leaves its
                // State not Open, so the commit in finally is skipped on the error path.
                if (connection2 != null && connection2.State == ConnectionState.Open)
                {
                    if (transaction2 != null)
                    {
                        transaction2.Rollback();
                    }
                    connection2.Close();
                }
                // Rethrowing with throw ex replaces the exception's stack trace with this
                // location.
                throw ex;
            }
            finally
            {
                // Reached on success with connection2 still open, which commits all participation
                // copies in one step. If the method failed before connection2 was created, both
                // variables are null and nothing happens.
                if (connection2 != null && connection2.State == ConnectionState.Open)
                {
                    {
                        if (transaction2 != null)
                        {
                            transaction2.Commit();
                        }
                    }
                    connection2.Close();
                }
            }
        }

        /// <summary>
        /// Inserts a group permission as an Id and GI column pair plus a serialized PermissionData
        /// blob. The initial version stored is the object's ConcurrencyId plus one, so an object at
        /// 0 is inserted with version 1.
        /// </summary>
        public void Insert_Permission(Permission obj)
        {
            NpgsqlCommand command = new NpgsqlCommand("Insert INTO \"PG\" (\"Id\",\"GI\",\"Data\", \"ConcurrencyId\") Values (:Id,:GI,:Data,:ConcurrencyId)",
                    Manager.Connection, Manager.Transaction);

            PermissionData data = new PermissionData();
            data.ConcurrencyId = -1;
            data.EntityName = obj.EntityName;
            data.EntityType = obj.EntityType;
            data.GI = obj.GI;
            data.GroupName = obj.GroupName;
            data.Id = obj.Id;
            data.InstanceId = obj.InstanceId;
            data.MemberName = obj.MemberName;
            data.PermissionTypes = obj.PermissionTypes;
            command.Parameters.AddWithValue(":Id", obj.Id);
            command.Parameters.AddWithValue(":GI", obj.GI);
            command.Parameters.AddWithValue(":Data", Util.SerializeObject<PermissionData>(data));
            command.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            // An INSERT ... VALUES affects one row or fails with a database exception. The
            // zero-row branch guards against any other outcome.
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de permissão de grupo de usuários.");
            }
        }

        /// <summary>
        /// Removes the SCHA row with the given Id inside the manager's transaction. No check is
        /// made on the affected row count, so an unknown Id is silently a no-op.
        /// </summary>
        public void Delete_SCHA(string SCHAId)
        {
            NpgsqlCommand command1 = new NpgsqlCommand("DELETE FROM \"SCHA\" WHERE \"Id\" = :SCHAId",
                    Manager.Connection, Manager.Transaction);
            command1.Parameters.AddWithValue(":SCHAId", SCHAId);
            command1.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes every row of REGISTRATION, since the statement has no WHERE clause.
        /// </summary>
        public void Delete_Registration()
        {
            NpgsqlCommand command1 = new NpgsqlCommand("DELETE FROM \"REGISTRATION\"",
                    Manager.Connection, Manager.Transaction);
            command1.ExecuteNonQuery();
        }

        /// <summary>
        /// Saves an evaluation schema from its business object, then pushes the full schema into
        /// each EVAL row that uses it and has AutomaticUpdateSCHAData set. EVAL rows that opt out
        /// are not touched and are only counted into obj.EvalsToUpdate. The schema update is in the
        /// manager's transaction. The EVAL updates run in a second connection and transaction that
        /// are committed before the method returns.
        /// </summary>
        public void Update_SCHA(SCHA obj)
        {
            NpgsqlConnection connection2 = null;
            NpgsqlTransaction transaction2 = null;
            try
            {
                // Setting ConcurrencyId to the parameter plus one gives the same result as
                // incrementing the column, because the WHERE clause only matches when the column
                // equals that parameter.
                NpgsqlCommand command1 = new NpgsqlCommand("Update \"SCHA\" SET \"SCHAName\"=:SCHAName, \"SCHAType\"=:SCHAType, \"Version\"=:Version, \"Subversion\"=:Subversion, \"Data\"=:Data,\"CreatorEntityName\"=:CreatorEntityName, \"ConcurrencyId\"=:ConcurrencyId + 1 Where (\"ConcurrencyId\"=:ConcurrencyId AND \"Id\"=:Id)",
                    Manager.Connection, Manager.Transaction)
                {
                    CommandType = CommandType.Text
                };

                SCHAData data = new SCHAData();
                // NewPassword always overwrites Password on the object, before anything is
                // serialized. When the resulting password is null or blank, the recovery question,
                // answer and confirmation are cleared on the object as well, so no question/answer
                // survives without a password.
                obj.Password = obj.NewPassword;
                if (MineRex.Util.IsNullOrBlank(obj.Password) == true)
                {
                    obj.PasswordQuestion = string.Empty;
                    obj.PasswordAnswer = string.Empty;
                    obj.ConfirmationPasswordAnswer = string.Empty;
                }

                data.ConcurrencyId = -1;
                data.SCHADocId = obj.SCHADocId;
                data.SCHAType = obj.SCHAType;
                data.Version = obj.Version;
                data.Subversion = obj.Subversion;
                data.CreationDate = obj.CreationDate;
                data.CreatorId = obj.CreatorId;
                data.Creator = obj.Creator;
                data.CreatorCode = obj.CreatorCode;
                data.CreatorEntityName = obj.CreatorEntityName;
                data.CreatorDocumentation = obj.CreatorDocumentation;
                data.ParticipationsPerEvaluation = obj.ParticipationsPerEvaluation;
                data.EvaluationsLimit = obj.EvaluationsLimit;
                data.Description = obj.Description;
                data.Id = obj.Id;
                data.LastEditionDate = obj.LastEditionDate;
                data.LastEditor = obj.LastEditor;
                data.LastEditorCode = obj.LastEditorCode;
                data.MainEvaluatorsLimit = obj.MainEvaluatorsLimit;
                data.Password = obj.Password;
                data.PasswordAnswer = obj.PasswordAnswer;
                data.PasswordQuestion = obj.PasswordQuestion;
                // RegistrationData is only filled when a registration is attached. Otherwise it
                // keeps the new SCHAData's default value.
                if (obj.Registration != null)
                {
                    data.RegistrationData = Util.SerializeObject(obj.Registration);
                }
                data.RegistrationRequired = obj.RegistrationRequired;
                data.SCHAName = obj.SCHAName;
                data.HideFraseNotesValues = obj.HideFraseNotesValues;
                data.ImageLink = obj.ImageLink;
                data.ImageLinkTo = obj.ImageLinkTo;
                command1.Parameters.AddWithValue(":SCHAName", data.SCHAName);
                command1.Parameters.AddWithValue(":SCHAType", data.SCHAType);
                command1.Parameters.AddWithValue(":Version", data.Version);
                command1.Parameters.AddWithValue(":Subversion", data.Subversion);
                command1.Parameters.AddWithValue(":Data", Util.SerializeObject<SCHAData>(data));
                command1.Parameters.AddWithValue(":CreatorEntityName", data.CreatorEntityName);
                command1.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
                command1.Parameters.AddWithValue(":Id", data.Id);

                // Zero affected rows is diagnosed by re-reading the stored version: different
                // means a concurrent edit, equal means an unknown failure, and no row means the
                // schema was not found.
                if (command1.ExecuteNonQuery() == 0)
                {
                    var coConcurrency = new NpgsqlCommand("Select \"ConcurrencyId\" From \"SCHA\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                    coConcurrency.Parameters.AddWithValue(":Id", data.Id);
                    var dar = coConcurrency.ExecuteReader();
                    if (dar.Read() == true)
                    {
                        var cId = dar.GetInt32(0);
                        dar.Close();
                        if (cId != obj.ConcurrencyId)
                        {
                            throw new Exception("Outro usuário alterou o esquema de avaliação enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                        }
                        else
                        {
                            throw new Exception("Erro desconhecido na atualização de esquema de avaliação.");
                        }
                    }
                    else
                    {
                        throw new Exception("Erro na atualização de esquema de avaliação. Esquema não encontrado.");
                    }
                }
                else
                {
                    // Only after the schema row was updated successfully is the full schema
                    // obtained from GetFullSCHAForEVAL and embedded into dependent evaluations.
                    var SCHAFull = GetFullSCHAForEVAL(data.Id);
                    var command = new NpgsqlCommand("Select * from \"EVAL\" where \"SCHAId\"=:SCHAId;",
                        Manager.Connection, Manager.Transaction)
                    {
                        CommandType = CommandType.Text
                    };
                    command.Parameters.AddWithValue(":SCHAId", obj.Id);
                    SafeDataReader dr = new SafeDataReader(command.ExecuteReader());

                    // Reset before counting, so the value reflects only this save. For example,
                    // with three EVAL rows of which two have AutomaticUpdateSCHAData true, two are
                    // rewritten and EvalsToUpdate ends at 1.
                    obj.EvalsToUpdate = 0;
                    connection2 = new NpgsqlConnection(GetConnectionString());
                    connection2.Open();
                    transaction2 = connection2.BeginTransaction();

                    while (dr.Read() == true)
                    {
                        if (dr.GetBoolean("AutomaticUpdateSCHAData") == true)
                        {
                            var data1 = MineRex.Util.DesserializeObject<EVALData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("Data")));
                            data1.SchemaData = SCHAFull;
                            // Each EVAL row keeps its existing blob except for SchemaData. The
                            // statement has no concurrency check and does not change the EVAL
                            // row's ConcurrencyId.
                            var command1p = new NpgsqlCommand("Update \"EVAL\" Set \"Data\" = :Data Where \"Id\"=:Id", connection2, transaction2);
                            command1p.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject<EVALData>(data1));
                            command1p.Parameters.AddWithValue(":Id", dr.GetString("Id"));
                            command1p.ExecuteNonQuery();
                        }
                        else
                        {
                            obj.EvalsToUpdate++;
                        }
                    }
                    dr.Close();

                    // transaction2 is set to null after the commit so that the rollback in finally
                    // finds nothing to undo on the success path.
                    transaction2.Commit();
                    transaction2 = null;

                    connection2.Close();
                }
                return;
            }
            catch (Exception ex)
            {
                // Rollback errors are swallowed so the original exception, not a rollback failure,
                // is what reaches the caller.
                try
                {
                    if (transaction2 != null)
                    {
                        transaction2.Rollback();
                    }
                }
                catch
                {
                }
                if (connection2 != null && connection2.State == ConnectionState.Open)
                {
                    connection2.Close();
                    connection2 = null;
                }
                // The rethrown exception keeps the original message and carries the original
                // exception as InnerException.
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                // On success transaction2 is already null here. On failure catch has already tried
                // the rollback and closed connection2, so this block only acts if something left
                // them set.
                try
                {
                    if (transaction2 != null)
                    {
                        transaction2.Rollback();
                    }
                }
                catch
                {
                }
                if (connection2 != null && connection2.State == ConnectionState.Open)
                {
                        connection2.Close();
                    }
            }
        }

        /// <summary>
        /// Data-object overload of the schema save. The caller supplies a ready SCHAData whose
        /// ConcurrencyId must be the row's current version, since it is used both in the WHERE
        /// check and serialized into the blob as is. It skips the password handling and the opt-out
        /// counting of the object overload.
        /// </summary>
        public void Update_SCHA(SCHAData data)
        {
            NpgsqlConnection connection2 = null;
            NpgsqlTransaction transaction2 = null;
            try
            {
                NpgsqlCommand command1 = new NpgsqlCommand("Update \"SCHA\" SET \"SCHAName\"=:SCHAName, \"SCHAType\"=:SCHAType,\"Version\"=:Version, \"Subversion\"=:Subversion, \"Data\"=:Data,\"CreatorEntityName\"=:CreatorEntityName, \"ConcurrencyId\"=:ConcurrencyId + 1 Where (\"ConcurrencyId\"=:ConcurrencyId AND \"Id\"=:Id)",
                    Manager.Connection, Manager.Transaction)
                {
                    CommandType = CommandType.Text
                };
                command1.Parameters.AddWithValue(":SCHAName", data.SCHAName);
                command1.Parameters.AddWithValue(":SCHAType", data.SCHAType);
                command1.Parameters.AddWithValue(":Version", data.Version);
                command1.Parameters.AddWithValue(":Subversion", data.Subversion);
                // The blob is serialized with the caller's ConcurrencyId rather than -1, unlike
                // the object-based overload.
                command1.Parameters.AddWithValue(":Data", Util.SerializeObject(data));
                command1.Parameters.AddWithValue(":CreatorEntityName", data.CreatorEntityName);
                command1.Parameters.AddWithValue(":ConcurrencyId", data.ConcurrencyId);
                command1.Parameters.AddWithValue(":Id", data.Id);

                // Same zero-row diagnosis as the object overload: version conflict, unknown cause,
                // or schema not found.
                if (command1.ExecuteNonQuery() == 0)
                {
                    var coConcurrency = new NpgsqlCommand("Select \"ConcurrencyId\" From \"SCHA\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                    coConcurrency.Parameters.AddWithValue(":Id", data.Id);
                    var dar = coConcurrency.ExecuteReader();
                    if (dar.Read() == true)
                    {
                        var cId = dar.GetInt32(0);
                        dar.Close();
                        if (cId != data.ConcurrencyId)
                        {
                            throw new Exception("Outro usuário alterou o esquema de avaliação enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                        }
                        else
                        {
                            throw new Exception("Erro desconhecido na atualização de esquema de avaliação.");
                        }
                    }
                    else
                    {
                        throw new Exception("Erro na atualização de esquema de avaliação. Esquema não encontrado.");
                    }
                }
                else
                {
                    var SCHAFull = GetFullSCHAForEVAL(data.Id);
                    // Opted-out evaluations are filtered in SQL here, so every row read is
                    // rewritten and none are counted.
                    var command = new NpgsqlCommand("Select * from \"EVAL\" where \"SCHAId\"=:SCHAId AND \"AutomaticUpdateSCHAData\" = true;",
                        Manager.Connection, Manager.Transaction)
                    {
                        CommandType = CommandType.Text
                    };
                    command.Parameters.AddWithValue(":SCHAId", data.Id);
                    SafeDataReader dr = new SafeDataReader(command.ExecuteReader());


                    connection2 = new NpgsqlConnection(GetConnectionString());
                    connection2.Open();
                    transaction2 = connection2.BeginTransaction();

                    while (dr.Read() == true)
                    {
                        var data1 = MineRex.Util.DesserializeObject<EVALData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("Data")));
                        data1.SchemaData = SCHAFull;
                        var command1p = new NpgsqlCommand("Update \"EVAL\" Set \"Data\" = :Data Where \"Id\"=:Id", connection2, transaction2);
                        command1p.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject<EVALData>(data1));
                        command1p.Parameters.AddWithValue(":Id", dr.GetString("Id"));
                        command1p.ExecuteNonQuery();

                    }
                    dr.Close();

                    // Nulling transaction2 and connection2 after commit leaves the finally block
                    // with nothing to do on the success path.
                    transaction2.Commit();
                    transaction2 = null;

                    connection2.Close();
                    connection2 = null;
                }
                return;
            }
            catch (Exception ex)
            {
                try
                {
                    if (transaction2 != null)
                    {
                        transaction2.Rollback();
                    }
                }
                catch
                {
                }
                if (connection2 != null && connection2.State == ConnectionState.Open)
                {
                    connection2.Close();
                    connection2 = null;
                }
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                // finally attempts a commit, not a rollback, if transaction2 is still set. Any
                // error from it is swallowed.
                try
                {
                    if (transaction2 != null)
                    {
                        transaction2.Commit();
                    }
                }
                catch
                {
                }
                if (connection2 != null && connection2.State == ConnectionState.Open)
                {
                    connection2.Close();
                }
            }
        }


        /// <summary>
        /// Renames and activates or deactivates a user group under the same optimistic concurrency
        /// check. Only the Name and Active columns are written; there is no serialized blob for
        /// groups.
        /// </summary>
        public void Update_USERGROUP(USERGROUP obj)
        {
            NpgsqlCommand command = new NpgsqlCommand("Update \"USERGROUP\" SET \"Name\"=:Name, \"Active\"=:Active, \"ConcurrencyId\"=:ConcurrencyId + 1 Where (\"ConcurrencyId\"=:ConcurrencyId AND \"Id\"=:Id)",
                Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text
            };
            command.Parameters.AddWithValue(":Name", obj.Name);
            command.Parameters.AddWithValue(":Active", obj.Active);
            command.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            command.Parameters.AddWithValue(":Id", obj.Id);

            // A zero row count leads to the same three outcomes as the other updates: conflicting
            // version, unknown error, or group not found.
            if (command.ExecuteNonQuery() == 0)
            {
                var coConcurrency = new NpgsqlCommand("Select \"ConcurrencyId\" From \"USERGROUP\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                coConcurrency.Parameters.AddWithValue(":Id", obj.Id);
                var dar = coConcurrency.ExecuteReader();
                if (dar.Read() == true)
                {
                    var cId = dar.GetInt32(0);
                    dar.Close();
                    if (cId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou o grupo de usuários enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de grupo de usuários.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de grupo de usuários. Grupo não encontrado.");
                }
            }

            return;
        }

        /// <summary>
        /// Loads a user group directly from its columns, returning null when no row has the given
        /// Id. If several rows matched, the loop would overwrite data on each pass and the last row
        /// in Name order would be returned.
        /// </summary>
        public USERGROUPData Fetch_USERGROUP(string GroupId)
        {
            USERGROUPData data = null;


            var com = new NpgsqlCommand("Select * From \"USERGROUP\" Where \"Id\"=:GroupId ORDER BY \"Name\"", Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text
            };
            com.Parameters.AddWithValue(":GroupId", GroupId);
            SafeDataReader dr = new SafeDataReader(com.ExecuteReader());
            while (dr.Read() == true)
            {
                data = new USERGROUPData();
                data.Id = dr.GetString(dr.GetOrdinal("Id"));
                data.Name = dr.GetString(dr.GetOrdinal("Name"));
                data.Active = dr.GetBoolean(dr.GetOrdinal("Active"));
                data.ConcurrencyId = dr.GetInt32(dr.GetOrdinal("ConcurrencyId"));
            }
            dr.Close();
            return data;
        }

        /// <summary>
        /// Loads a schema by deserializing its Data blob, then overrides ConcurrencyId and
        /// SCHADocId with the column values. This restores the live version in place of the -1
        /// written by the object-based save. Returns null when no row matches.
        /// </summary>
        public SCHAData Fetch_SCHA(string SchaId)
        {
            SCHAData data = null;
            NpgsqlCommand command = new NpgsqlCommand("Select \"Data\",\"SCHADocId\", \"ConcurrencyId\" From \"SCHA\" Where \"Id\"=:SCHAId",
                Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text
            };
            command.Parameters.AddWithValue(":SCHAId", SchaId);
            SafeDataReader dr = new SafeDataReader(command.ExecuteReader());

            while (dr.Read() == true)
            {
                data = MineRex.Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("Data")));
                data.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                data.SCHADocId = dr.GetInt32("SCHADocId");
            }


            dr.Close();
            return data;
        }

        /// <summary>
        /// Loads an AVF record from its Data blob and resolves Active with a fallback chain: the
        /// blob's value when not null, otherwise the Active column, otherwise true. For example, a
        /// null blob value with a NULL column gives true, and a null blob value with a false column
        /// gives false. ConcurrencyId always comes from the column. Returns null when no row
        /// matches.
        /// </summary>
        public AVFData Fetch_AVF(string Id)
        {
            AVFData data = null;

            var command = new NpgsqlCommand("Select \"Data\",\"Active\", \"ConcurrencyId\" From \"AVF\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text
            };
            command.Parameters.AddWithValue(":Id", Id);
            NpgsqlDataReader dr = command.ExecuteReader();
            while (dr.Read() == true)
            {
                data = MineRex.Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(dr, dr.GetOrdinal("Data")));
                bool? aActive = null;
                var index = dr.GetOrdinal("Active");
                if (dr.IsDBNull(index))
                {
                    aActive = null;
                }
                else
                {
                    aActive = dr.GetBoolean(index);
                }
                if (data.Active == null)
                {
                    if (aActive != null)
                    {
                        data.Active = aActive;
                    }
                    else
                    {
                        data.Active = true;
                    }
                }
                data.ConcurrencyId = dr.GetInt32(dr.GetOrdinal("ConcurrencyId"));
            }
            dr.Close();
            return data;
        }
        #endregion

    }
}

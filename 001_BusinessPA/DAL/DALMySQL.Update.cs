/*
 * Saves edits to participations, non-user participants, evaluation schemas (SCHA), user groups and
 * permissions in MySQL, and reads back user groups, schemas and AVF rows. Most updates use an
 * optimistic check: the UPDATE matches both Id and the caller's ConcurrencyId and bumps the stored
 * counter, and when no row changes, a follow-up SELECT picks which exception to throw. Most object
 * state is serialized with Util.SerializeObject into the Data column, and a few fields are also
 * copied to their own columns. Most commands run on the shared Manager connection and transaction.
 * Schema and participant updates then push their changes into dependent EVAL or Participation
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Csla.Data;
using MySql.Data.MySqlClient;
using System.Data;
using MineRex;

namespace BusinessPA.DAL
{
    partial class DALMySQL : IDALPA, IDisposable
    {
        #region Metodos da interface
        /// <summary>
        /// Copies the business object into a new ParticipationData, stores it as the Data blob and
        /// writes the queryable columns. The UR/AE columns are derived from the role flags, and the
        /// caller's ConcurrencyId is checked against the row.
        /// </summary>
        public void Update_Participation(BusinessPA.BusObjects.Participation obj)
        {
            ParticipationData data = new ParticipationData();
            data.AllowAutoeval = obj.AllowAutoeval;
            data.EvalGroupId = obj.EvalGroupId;
            // The serialized blob carries -1 rather than the live counter; the real value lives in
            // the ConcurrencyId column, which readers such as Update_NonUserParticipant copy back
            // over the blob value.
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
            // Putting ConcurrencyId in the WHERE makes a stale copy match no row. Example: caller
            // and row both hold 4, so the row becomes 5; if another save already made it 5, zero
            // rows are affected.
            MySqlCommand cmd = new MySqlCommand("Update Participation Set EvalGroupId=@EvalGroupId,NonUserParticipantId=@NonUserParticipantId, UserParticipantId = @UserParticipantId, UR=@UR, AE=@AE, `Data`=@Data,ConcurrencyId=ConcurrencyId+1 " +
                                                "Where Id=@Id And ConcurrencyId=@ConcurrencyId", this.Manager.Connection, this.Manager.Transaction);

            cmd.Parameters.AddWithValue("@EvalGroupId", data.EvalGroupId);
            // A null or empty id is stored as SQL NULL rather than as an empty string.
            if (!String.IsNullOrEmpty(data.NonUserParticipantId))
            {
                cmd.Parameters.AddWithValue("@NonUserParticipantId", data.NonUserParticipantId);
            }
            else
            {
                cmd.Parameters.AddWithValue("@NonUserParticipantId", DBNull.Value);
            }

            if (!String.IsNullOrEmpty(data.UserParticipantId))
            {
                cmd.Parameters.AddWithValue("@UserParticipantId", data.UserParticipantId);

                // Role precedence is evaluator, then auxiliary evaluator, then auto-evaluation,
                // else 0. For example, IsEvaluator and AllowAutoeval both true give UR=1 and
                // AE=false; only the auto-evaluation case sets AE to true.
                if (obj.IsEvaluator)
                {
                    cmd.Parameters.AddWithValue("@UR", 1);
                    cmd.Parameters.AddWithValue("@AE", false);
                }
                else if (obj.IsAuxiliaryEvaluator)
                {
                    cmd.Parameters.AddWithValue("@UR", 2);
                    cmd.Parameters.AddWithValue("@AE", false);
                }
                else if (obj.AllowAutoeval)
                {
                    cmd.Parameters.AddWithValue("@UR", 3);
                    cmd.Parameters.AddWithValue("@AE", true);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@UR", 0);
                    cmd.Parameters.AddWithValue("@AE", false);
                }
            }
            else
            {
                // Without a user participant the role flags are ignored and the row always gets
                // UR=0 and AE=false.
                cmd.Parameters.AddWithValue("@UserParticipantId", DBNull.Value);
                cmd.Parameters.AddWithValue("@UR", 0);
                cmd.Parameters.AddWithValue("@AE", false);
            }
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.Parameters.AddWithValue("@Id", data.Id);
            // The counter checked comes from the business object, not from data, whose
            // ConcurrencyId was set to -1.
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);

            // Zero affected rows means either the counter moved, the row is gone, or something
            // else blocked the match; the SELECT below tells these apart.
            if (cmd.ExecuteNonQuery() == 0)
            {
                cmd = new MySqlCommand("Select ConcurrencyId From Participation Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                cmd.Parameters.AddWithValue("@Id", obj.Id);
                MySqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    Int32 concurrencyId = dr.GetInt32(0);
                    dr.Close();
                    // A different stored counter means another save happened first. An equal
                    // counter means the row matched on paper yet was not changed, which is
                    // reported as an unknown error.
                    if (concurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou uma participação enquanto você a editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    throw new Exception("Erro desconhecido na atualização de participação.");
                }
                // No row came back for the Id, so the participation no longer exists.
                throw new Exception("Erro na atualização de participação. Participação não encontrada.");
            }
        }

        /// <summary>
        /// Same UPDATE as the business-object overload, but it takes a ready ParticipationData. The
        /// checked counter is data.ConcurrencyId, which is also serialized into the blob as is.
        /// Update_NonUserParticipant calls this once per linked participation, on the Manager
        /// transaction.
        /// </summary>
        public void Update_Participation(ParticipationData data)
        {
            MySqlCommand cmd = new MySqlCommand("Update Participation Set EvalGroupId=@EvalGroupId,NonUserParticipantId=@NonUserParticipantId, UserParticipantId = @UserParticipantId, UR=@UR, AE=@AE, `Data`=@Data,ConcurrencyId=ConcurrencyId+1 " +
                                                "Where Id=@Id And ConcurrencyId=@ConcurrencyId", this.Manager.Connection, this.Manager.Transaction);

            cmd.Parameters.AddWithValue("@EvalGroupId", data.EvalGroupId);
            // Blank ids, as judged by IsNullOrBlank, become SQL NULL, the same way the other
            // overload handles empty strings.
            if (!data.NonUserParticipantId.IsNullOrBlank())
            {
                cmd.Parameters.AddWithValue("@NonUserParticipantId", data.NonUserParticipantId);
            }
            else
            {
                cmd.Parameters.AddWithValue("@NonUserParticipantId", DBNull.Value);
            }

            if (!data.UserParticipantId.IsNullOrBlank())
            {
                cmd.Parameters.AddWithValue("@UserParticipantId", data.UserParticipantId);

                // Same precedence as the other overload: evaluator, then auxiliary, then
                // auto-evaluation.
                if (data.IsEvaluator)
                {
                    cmd.Parameters.AddWithValue("@UR", 1);
                    cmd.Parameters.AddWithValue("@AE", false);
                }
                else if (data.IsAuxiliaryEvaluator)
                {
                    cmd.Parameters.AddWithValue("@UR", 2);
                    cmd.Parameters.AddWithValue("@AE", false);
                }
                else if (data.AllowAutoeval)
                {
                    cmd.Parameters.AddWithValue("@UR", 3);
                    cmd.Parameters.AddWithValue("@AE", true);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@UR", 0);
                    cmd.Parameters.AddWithValue("@AE", false);
                }
            }
            else
            {
                cmd.Parameters.AddWithValue("@UserParticipantId", DBNull.Value);
                cmd.Parameters.AddWithValue("@UR", 0);
                cmd.Parameters.AddWithValue("@AE", false);
            }
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.Parameters.AddWithValue("@Id", data.Id);
            // The caller must supply the current column value here; a blob read back with -1 and
            // not corrected would match no row and end in the concurrency exception.
            cmd.Parameters.AddWithValue("@ConcurrencyId", data.ConcurrencyId);

            if (cmd.ExecuteNonQuery() == 0)
            {
                cmd = new MySqlCommand("Select ConcurrencyId From Participation Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                cmd.Parameters.AddWithValue("@Id", data.Id);
                MySqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    Int32 concurrencyId = dr.GetInt32(0);
                    dr.Close();
                    if (concurrencyId != data.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou uma participação enquanto você a editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    throw new Exception("Erro desconhecido na atualização de participação.");
                }
                throw new Exception("Erro na atualização de participação. Participação não encontrada.");
            }
        }

        /// <summary>
        /// Updates the NonUserParticipant row under the counter check. Afterwards it copies the
        /// participant's image, name, description and customer code into the Data blob of every
        /// Participation that references it, through Update_Participation.
        /// </summary>
        public void Update_NonUserParticipant(BusinessPA.BusObjects.NonUserParticipant obj)
        {
            MySqlCommand cmd = new MySqlCommand("Update NonUserParticipant Set EvalId=@EvalId,CustomerCode=@CustomerCode, `Data`=@Data,ConcurrencyId = ConcurrencyId + 1 Where Id=@Id And ConcurrencyId=@ConcurrencyId", this.Manager.Connection, this.Manager.Transaction);
            NonUserParticipantData data = new NonUserParticipantData();
            data.EvalId = obj.EvalId;
            // As with participations, the blob stores -1; the ConcurrencyId column holds the real
            // counter.
            data.ConcurrencyId = -1;
            data.CustomerCode = obj.CustomerCode;
            data.ImageBytes = obj.ImageBytes;
            data.Name = obj.Name;
            data.Description = obj.Description;
            data.Id = obj.Id;
            cmd.Parameters.AddWithValue("@EvalId", obj.EvalId);
            cmd.Parameters.AddWithValue("@CustomerCode", data.CustomerCode);
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            // Declared here but used only for the participation scan, which runs after the
            // participant update succeeds.
            SafeDataReader dr;

            // A failed match throws before any participation is touched, so the copy step below
            // runs only after the participant row was updated.
            if (cmd.ExecuteNonQuery() == 0)
            {
                MySqlCommand cmdc = new MySqlCommand("Select ConcurrencyId From NonUserParticipant Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                cmdc.Parameters.AddWithValue("@Id", obj.Id);
                MySqlDataReader drc = cmdc.ExecuteReader();
                if (drc.Read())
                {
                    Int32 concurrencyId = drc.GetInt32(0);
                    drc.Close();
                    if (concurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou um participante enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    throw new Exception("Erro desconhecido na atualização de participante.");
                }
                else
                {
                    throw new Exception("Erro na atualização de participante. Participante não encontrado.");
                }
            }

            // The participation scan uses its own connection, opened here and closed with the
            // reader through CommandBehavior.CloseConnection. The Manager connection stays free
            // for the nested Update_Participation commands while this reader is still open, since
            // a MySQL connection allows one open reader at a time.
            MySqlCommand cmdPart = new MySqlCommand("Select * From Participation Where NonUserParticipantId=@Id", new MySqlConnection(GetConnectionString()));
            cmdPart.Parameters.AddWithValue("@Id", obj.Id);
            cmdPart.CommandType = CommandType.Text;
            cmdPart.Connection.Open();
            dr = new SafeDataReader(cmdPart.ExecuteReader(CommandBehavior.CloseConnection));
            while (dr.Read())
            {
                // Each stored blob is deserialized, and only the participant-derived fields are
                // overwritten, so role flags, group and ids are kept.
                ParticipationData datap = Util.DesserializeObject<ParticipationData>(dr.DataReader.GetLongBinaryValue(dr.GetOrdinal("Data")));
                datap.ImageBytes = obj.ImageBytes;
                datap.Name = obj.Name;
                datap.Description = obj.Description;
                datap.CustomerCode = obj.CustomerCode;
                // The counter comes from the column, not the blob (which may hold -1), so the
                // UPDATE inside Update_Participation matches the current row.
                datap.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                // Each call bumps that participation's counter, so a client still holding an older
                // copy of the participation will get the concurrency exception on its next save.
                Update_Participation(datap);
            }
            dr.Close();
        }

        /// <summary>
        /// Inserts a permission row into PG with the serialized PermissionData; the blob stores -1
        /// and the column starts at the caller's counter plus one. Example: a new object with
        /// ConcurrencyId 0 gets a row with 1.
        /// </summary>
        public void Insert_Permission(BusinessPA.BusObjects.Permission obj)
        {
            MySqlCommand cmd = new MySqlCommand("Insert INTO PG (Id,GI,`Data`, ConcurrencyId) Values (@Id,@GI,@Data,@ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);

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

            cmd.Parameters.AddWithValue("@Id", obj.Id);
            cmd.Parameters.AddWithValue("@GI", obj.GI);
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            // An insert that affects no row throws a generic exception; driver errors such as a
            // duplicate key surface from ExecuteNonQuery as MySqlException.
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de permissão de grupo de usuários.");
            }
        }

        /// <summary>
        /// Deletes the schema row by Id without a counter check; an unknown Id deletes nothing and
        /// raises no error.
        /// </summary>
        public void Delete_SCHA(string SCHAId)
        {
            MySqlCommand cmd = new MySqlCommand("DELETE FROM SCHA WHERE Id = @SCHAId", this.Manager.Connection, this.Manager.Transaction);

            cmd.Parameters.AddWithValue("@SCHAId", SCHAId);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes every row of Registration, since the statement has no WHERE clause.
        /// </summary>
        public void Delete_Registration()
        {
            MySqlCommand cmd = new MySqlCommand("DELETE FROM Registration", this.Manager.Connection, this.Manager.Transaction);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Saves the schema under the counter check, then refreshes the embedded schema inside
        /// linked EVAL rows. It also changes the passed object: Password is replaced by
        /// NewPassword, and EvalsToUpdate counts the EVALs that opted out of automatic refresh.
        /// </summary>
        public void Update_SCHA(BusinessPA.BusObjects.SCHA obj)
        {
            // The new counter is the parameter plus one; the WHERE clause ensures this equals the
            // stored value plus one.
            MySqlCommand cmd = new MySqlCommand("Update SCHA SET SCHAName=@SCHAName, SCHAType=@SCHAType, Version=@Version, Subversion=@Subversion, `Data`=@Data, CreatorEntityName=@CreatorEntityName, ConcurrencyId=@ConcurrencyId + 1 " +
                                                "Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            SCHAData dataobj = new SCHAData();

            // The business object itself is changed, so the caller sees the new password. A blank
            // new password also clears the question and both answers, so they are not saved
            // without a password.
            obj.Password = obj.NewPassword;

            if (obj.Password.IsNullOrBlank())
            {
                obj.PasswordQuestion = String.Empty;
                obj.PasswordAnswer = String.Empty;
                obj.ConfirmationPasswordAnswer = String.Empty;
            }

            // The blob stores -1; Fetch_SCHA restores the real counter and SCHADocId from their
            // columns.
            dataobj.ConcurrencyId = -1;
            dataobj.SCHADocId = obj.SCHADocId;
            dataobj.SCHAType = obj.SCHAType;
            dataobj.Version = obj.Version;
            dataobj.Subversion = obj.Subversion;
            // Dates are saved in UTC; a null date stays null.
            dataobj.CreationDate = obj.CreationDate.HasValue ? obj.CreationDate.Value.ToUniversalTime() : obj.CreationDate;
            dataobj.CreatorId = obj.CreatorId;
            dataobj.Creator = obj.Creator;
            dataobj.CreatorCode = obj.CreatorCode;
            dataobj.CreatorEntityName = obj.CreatorEntityName;
            dataobj.CreatorDocumentation = obj.CreatorDocumentation;
            dataobj.ParticipationsPerEvaluation = obj.ParticipationsPerEvaluation;
            dataobj.EvaluationsLimit = obj.EvaluationsLimit;
            dataobj.Description = obj.Description;
            dataobj.Id = obj.Id;
            dataobj.LastEditionDate = obj.LastEditionDate.HasValue ? obj.LastEditionDate.Value.ToUniversalTime() : obj.LastEditionDate;
            dataobj.LastEditor = obj.LastEditor;
            dataobj.LastEditorCode = obj.LastEditorCode;
            dataobj.MainEvaluatorsLimit = obj.MainEvaluatorsLimit;
            dataobj.Password =  obj.Password;
            dataobj.PasswordAnswer = obj.PasswordAnswer;
            dataobj.PasswordQuestion = obj.PasswordQuestion;
            // With no Registration, RegistrationData keeps whatever default the new SCHAData has.
            if (obj.Registration != null)
            {
                dataobj.RegistrationData = Util.SerializeObject(obj.Registration);
            }
            dataobj.RegistrationRequired = obj.RegistrationRequired;
            dataobj.SCHAName = obj.SCHAName;
            dataobj.HideFraseNotesValues = obj.HideFraseNotesValues;
            dataobj.ImageLink = obj.ImageLink;
            dataobj.ImageLinkTo = obj.ImageLinkTo;

            cmd.Parameters.AddWithValue("@SCHAName", dataobj.SCHAName);
            cmd.Parameters.AddWithValue("@SCHAType", dataobj.SCHAType);
            cmd.Parameters.AddWithValue("@Version", dataobj.Version);
            cmd.Parameters.AddWithValue("@Subversion", dataobj.Subversion);
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(dataobj));
            cmd.Parameters.AddWithValue("@CreatorEntityName", dataobj.CreatorEntityName);
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue("@Id", dataobj.Id);

            // Zero affected rows is resolved the same way as in the participation updates: a moved
            // counter, an unknown failure, or a missing schema.
            if (cmd.ExecuteNonQuery() == 0)
            {
                MySqlCommand cmdc = new MySqlCommand("Select ConcurrencyId From SCHA Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                cmdc.Parameters.AddWithValue("@Id", dataobj.Id);
                MySqlDataReader drc = cmdc.ExecuteReader();
                if (drc.Read())
                {
                    Int32 concurrencyId = drc.GetInt32(0);
                    drc.Close();
                    if (concurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou o esquema de avaliação enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    throw new Exception("Erro desconhecido na atualização de esquema de avaliação.");
                }
                else
                {
                    throw new Exception("Erro na atualização de esquema de avaliação. Esquema não encontrado.");
                }
            }

            // Update local
            MySqlCommand cmdu = new MySqlCommand("Select * from EVAL where SCHAId=@SCHAId;", this.Manager.Connection, this.Manager.Transaction);
            // All EVAL rows for the schema are read, with the opt-out flag tested per row below,
            // so opt-outs can be counted.
            cmdu.Parameters.AddWithValue("@SCHAId", obj.Id);
            cmdu.CommandType = CommandType.Text;

            SafeDataReader dr = new SafeDataReader(cmdu.ExecuteReader());
            // With no linked EVALs the method returns here, before EvalsToUpdate is reset, so that
            // property keeps whatever value it had.
            if (!(dr.DataReader as MySqlDataReader).HasRows)
            {
                dr.Close();
                return;
            }
            SCHAData sd = null;

            obj.EvalsToUpdate = 0;

            // Rows are buffered and the reader closed before any UPDATE, because the Manager
            // connection cannot run commands while this reader is open.
            List<KeyValuePair<string, EVALData>> evals = new List<KeyValuePair<string, EVALData>>();
            while (dr.Read())
            {
                // Rows with AutomaticUpdateSCHAData set are queued for rewrite, and the rest are
                // only counted. Example: 3 EVALs with one opted out gives 2 rewrites and
                // EvalsToUpdate = 1.
                if (dr.GetBoolean("AutomaticUpdateSCHAData"))
                {
                    evals.Add(new KeyValuePair<string, EVALData>(dr.GetString("Id"), Util.DesserializeObject<EVALData>(dr.DataReader.GetLongBinaryValue(dr.GetOrdinal("Data")))));
                }
                else
                {
                    obj.EvalsToUpdate += 1;
                }
            }
            dr.Close();

            foreach (KeyValuePair<string, EVALData> eval in evals)
            {
                // The full schema is loaded only once, and only if at least one EVAL is queued;
                // the same instance is then embedded in every queued EVAL.
                if (sd == null)
                {
                    sd = GetFullSCHAForEVAL(obj.Id);
                }

                EVALData data = eval.Value;
                // All six EVAL dates are put into UTC before reserializing, the same as the
                // schema's own dates.
                data.CreationDate = data.CreationDate.HasValue ? data.CreationDate.Value.ToUniversalTime() : data.CreationDate;
                data.LastEditionDate = data.LastEditionDate.HasValue ? data.LastEditionDate.Value.ToUniversalTime() : data.LastEditionDate;
                data.RefEndDate = data.RefEndDate.HasValue ? data.RefEndDate.Value.ToUniversalTime() : data.RefEndDate;
                data.RefStartDate = data.RefStartDate.HasValue ? data.RefStartDate.Value.ToUniversalTime() : data.RefStartDate;
                data.StartDate = data.StartDate.HasValue ? data.StartDate.Value.ToUniversalTime() : data.StartDate;
                data.EndDate = data.EndDate.HasValue ? data.EndDate.Value.ToUniversalTime() : data.EndDate;
                data.SchemaData = sd;

                // Only the Data column of EVAL is rewritten; its ConcurrencyId is neither checked
                // nor incremented.
                MySqlCommand cmdut = new MySqlCommand("Update EVAL Set `Data`= @Data Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                cmdut.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
                cmdut.Parameters.AddWithValue("@Id", eval.Key);

                cmdut.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Saves a ready SCHAData under the same counter check, then refreshes the EVALs that have
        /// AutomaticUpdateSCHAData set. Unlike the business-object overload, it does not count
        /// opted-out EVALs, and it converts only CreationDate.
        /// </summary>
        public void Update_SCHA(SCHAData data)
        {
            MySqlCommand cmd = new MySqlCommand("Update SCHA SET SCHAName=@SCHAName, SCHAType=@SCHAType,Version=@Version, Subversion=@Subversion, `Data`=@Data," +
                                                "CreatorEntityName=@CreatorEntityName, ConcurrencyId=@ConcurrencyId + 1 " +
                                                "Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            cmd.Parameters.AddWithValue("@SCHAName", data.SCHAName);
            cmd.Parameters.AddWithValue("@SCHAType", data.SCHAType);
            cmd.Parameters.AddWithValue("@Version", data.Version);
            cmd.Parameters.AddWithValue("@Subversion", data.Subversion);
            // CreationDate is converted to UTC only for serialization and converted back to local
            // time at the next step, so the caller's object keeps local time.
            if (data.CreationDate.HasValue)
            {
                data.CreationDate = data.CreationDate.Value.ToUniversalTime();
            }
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            if (data.CreationDate.HasValue)
            {
                data.CreationDate = data.CreationDate.Value.ToLocalTime();
            }
            cmd.Parameters.AddWithValue("@CreatorEntityName", data.CreatorEntityName);
            // data.ConcurrencyId must be the current column value, as Fetch_SCHA provides;
            // otherwise the concurrency exception follows.
            cmd.Parameters.AddWithValue("@ConcurrencyId", data.ConcurrencyId);
            cmd.Parameters.AddWithValue("@Id", data.Id);

            if (cmd.ExecuteNonQuery() == 0)
            {
                MySqlCommand cmdc = new MySqlCommand("Select ConcurrencyId From SCHA Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                cmdc.Parameters.AddWithValue("@Id", data.Id);
                MySqlDataReader drc = cmdc.ExecuteReader();
                if (drc.Read())
                {
                    Int32 concurrencyId = drc.GetInt32(0);
                    drc.Close();
                    if (concurrencyId != data.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou o esquema de avaliação enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    throw new Exception("Erro desconhecido na atualização de esquema de avaliação.");
                }
                else
                {
                    throw new Exception("Erro na atualização de esquema de avaliação. Esquema não encontrado.");
                }
            }

            // Update local
            MySqlCommand cmdu = new MySqlCommand("Select * from EVAL where SCHAId=@SCHAId AND AutomaticUpdateSCHAData = TRUE;", this.Manager.Connection, this.Manager.Transaction);
            // The SQL filter already limits the rows to auto-updating EVALs, so no per-row flag
            // check is needed.
            cmdu.Parameters.AddWithValue("@SCHAId", data.Id);
            cmdu.CommandType = CommandType.Text;

            // No matching EVAL means there is nothing to refresh, and GetFullSCHAForEVAL is never
            // called.
            SafeDataReader dr = new SafeDataReader(cmdu.ExecuteReader());
            if (!(dr.DataReader as MySqlDataReader).HasRows)
            {
                dr.Close();
                return;
            }
            // Buffered before any UPDATE, for the same one-open-reader reason as the other
            // overload.
            List<KeyValuePair<string, EVALData>> evals = new List<KeyValuePair<string, EVALData>>();
            while (dr.Read())
            {
                evals.Add(new KeyValuePair<string, EVALData>(dr.GetString("Id"), Util.DesserializeObject<EVALData>(dr.DataReader.GetLongBinaryValue(dr.GetOrdinal("Data")))));
            }
            dr.Close();
            // Loaded after the reader closes, because it is only needed once rows are known to
            // exist.
            SCHAData sd = GetFullSCHAForEVAL(data.Id);
            foreach (KeyValuePair<string, EVALData> eval in evals)
            {
                EVALData ddata = eval.Value;
                ddata.CreationDate = ddata.CreationDate.HasValue ? ddata.CreationDate.Value.ToUniversalTime() : ddata.CreationDate;
                ddata.LastEditionDate = ddata.LastEditionDate.HasValue ? ddata.LastEditionDate.Value.ToUniversalTime() : ddata.LastEditionDate;
                ddata.RefEndDate = ddata.RefEndDate.HasValue ? ddata.RefEndDate.Value.ToUniversalTime() : ddata.RefEndDate;
                ddata.RefStartDate = ddata.RefStartDate.HasValue ? ddata.RefStartDate.Value.ToUniversalTime() : ddata.RefStartDate;
                ddata.StartDate = ddata.StartDate.HasValue ? ddata.StartDate.Value.ToUniversalTime() : ddata.StartDate;
                ddata.EndDate = ddata.EndDate.HasValue ? ddata.EndDate.Value.ToUniversalTime() : ddata.EndDate;
                ddata.SchemaData = sd;

                // Rewrites only the Data blob, with no counter check on EVAL.
                MySqlCommand cmdut = new MySqlCommand("Update EVAL Set `Data`= @Data Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                cmdut.Parameters.AddWithValue("@Data", Util.SerializeObject(ddata));
                cmdut.Parameters.AddWithValue("@Id", eval.Key);

                cmdut.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates only the Name and Active columns of a user group under the counter check; it
        /// writes no Data blob.
        /// </summary>
        public void Update_USERGROUP(BusinessPA.BusObjects.USERGROUP obj)
        {
            MySqlCommand cmd = new MySqlCommand("Update USERGROUP SET `Name`=@Name, Active=@Active, ConcurrencyId=@ConcurrencyId + 1 " +
                                                "Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            cmd.Parameters.AddWithValue("@Name", obj.Name);
            cmd.Parameters.AddWithValue("@Active", obj.Active);
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue("@Id", obj.Id);

            // Same three outcomes as the other updates: another user's edit, an unknown failure,
            // or a missing group.
            if (cmd.ExecuteNonQuery() == 0)
            {
                MySqlCommand cmdc = new MySqlCommand("Select ConcurrencyId From USERGROUP Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
                cmdc.Parameters.AddWithValue("@Id", obj.Id);
                MySqlDataReader drc = cmdc.ExecuteReader();
                if (drc.Read())
                {
                    Int32 concurrencyId = drc.GetInt32(0);
                    drc.Close();
                    if (concurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou o grupo de usuários enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    throw new Exception("Erro desconhecido na atualização de grupo de usuários.");
                }
                else
                {
                    throw new Exception("Erro na atualização de grupo de usuários. Grupo não encontrado.");
                }
            }
        }

        /// <summary>
        /// Returns the group with the given Id, or null when none matches. If several rows matched,
        /// the last one read would win.
        /// </summary>
        public USERGROUPData Fetch_USERGROUP(string GroupId)
        {
            USERGROUPData result = null;
            MySqlCommand cmd = new MySqlCommand("Select * From USERGROUP Where Id=@GroupId ORDER BY Name", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue("@GroupId", GroupId);
            cmd.CommandType = CommandType.Text;

            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                result = new USERGROUPData();
                result.Id = dr.GetString(dr.GetOrdinal("Id"));
                result.Name = dr.GetString(dr.GetOrdinal("Name"));
                result.Active = dr.GetBoolean(dr.GetOrdinal("Active"));
                result.ConcurrencyId = dr.GetInt32(dr.GetOrdinal("ConcurrencyId"));
            }
            dr.Close();
            return result;
        }

        /// <summary>
        /// Returns the deserialized schema, or null when the Id is unknown. The counter and
        /// SCHADocId come from their columns, because the stored blob holds -1 for the counter.
        /// </summary>
        public SCHAData Fetch_SCHA(string SchaId)
        {
            SCHAData result = null;

            MySqlCommand cmd = new MySqlCommand("Select `Data`,SCHADocId, ConcurrencyId From SCHA Where Id=@SCHAId", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue("@SCHAId", SchaId);
            cmd.CommandType = CommandType.Text;
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                result = Util.DesserializeObject<SCHAData>(dr.DataReader.GetLongBinaryValue(dr.GetOrdinal("Data")));
                result.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                result.SCHADocId = dr.GetInt32("SCHADocId");
            }
            dr.Close();
            return result;
        }

        /// <summary>
        /// Returns the deserialized AVF, or null when the Id is unknown. The counter is taken from
        /// its column.
        /// </summary>
        public AVFData Fetch_AVF(string Id)
        {
            AVFData result = null;

            MySqlCommand cmd = new MySqlCommand("Select `Data`, Active, ConcurrencyId From AVF Where Id=@Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", Id);

            cmd.CommandType = CommandType.Text;
            MySqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                result = Util.DesserializeObject<AVFData>(dr.GetLongBinaryValue(dr.GetOrdinal("Data")));
                bool? active = null;
                Int32 aOrdinal = dr.GetOrdinal("Active");
                // A NULL Active column is treated as having no value instead of being read as a
                // boolean.
                if (!dr.IsDBNull(aOrdinal))
                {
                    active = dr.GetBoolean(aOrdinal);
                }
                // A value in the blob wins. Otherwise the column is used, and if both are empty
                // the default is true. Examples: blob false with column true gives false; blob
                // null with column NULL gives true.
                if (!result.Active.HasValue)
                {
                    if (active.HasValue)
                    {
                        result.Active = active.Value;
                    }
                    else
                    {
                        result.Active = true;
                    }
                }
                result.ConcurrencyId = dr.GetInt32("ConcurrencyId");
            }
            dr.Close();
            return result;
        }
        #endregion
    }
}

/*
 * Writes changes back using optimistic concurrency. Each Update command matches both the Id and
 * the caller's ConcurrencyId and increments the stored counter. When no row is affected, a
 * follow-up read on the same transaction tells a concurrent edit apart from a missing row or an
 * unexplained failure, and each case raises an Exception. Serialized Data blobs are built from the
 * business object with ConcurrencyId set to -1, because the table column holds the live counter.
 * After a successful update, dependent rows are rewritten: participations pick up a non-user
 * participant's new details, and evaluations linked to a schema receive the refreshed full schema.
 */
using System;
using System.Text;
using BusinessPA.BusObjects;
using System.Data;
using MineRex;


namespace BusinessPA.DAL
{
    partial class DALAccess
    {
        public void Update_NonUserParticipant(NonUserParticipant obj)
        {
            // The SQL increments ConcurrencyId itself, so the new counter is never passed in as a
            // parameter.
            var cmdQuery = new System.Data.OleDb.OleDbCommand("Update NonUserParticipant Set EvalId=@EvalId,CustomerCode=@CustomerCode, Data=@Data,ConcurrencyId = ConcurrencyId + 1 Where Id=@Id And ConcurrencyId=@ConcurrencyId", Manager.Connection, Manager.Transaction);

            NonUserParticipantData data = new NonUserParticipantData();
            data.EvalId = obj.EvalId;
            // The blob's counter is a placeholder. Readers take ConcurrencyId from the table
            // column, as the Fetch methods do.
            data.ConcurrencyId = -1;
            data.CustomerCode = obj.CustomerCode;
            data.ImageBytes = obj.ImageBytes;
            data.Name = obj.Name;
            data.Description = obj.Description;
            data.Id = obj.Id;

            cmdQuery.Parameters.AddWithValue("@EvalId", obj.EvalId);
            cmdQuery.Parameters.AddWithValue("@CustomerCode", data.CustomerCode);
            cmdQuery.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmdQuery.Parameters.AddWithValue("@Id", obj.Id);
            cmdQuery.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);

            // Zero rows means the Id and ConcurrencyId pair matched nothing. For example, if the
            // caller holds 4 and the row holds 5, the follow-up read returns 5 and the conflict
            // message is raised. If the row still holds 4, the failure is reported as unknown. If
            // no row exists, the not-found message is raised.
            if (cmdQuery.ExecuteNonQuery() == 0)
            {
                //No rows affected, because the Regsiterion did not match
                var cmd2 = new System.Data.OleDb.OleDbCommand("Select ConcurrencyId From NonUserParticipant Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmd2.Parameters.AddWithValue("@Id", obj.Id ?? string.Empty);
                var dr = cmd2.ExecuteReader();
                if (dr.Read())
                {
                    int conc = dr.GetInt32(0);
                    // The reader is closed before the exception is thrown, so the connection is
                    // not left with an open reader in this branch.
                    dr.Close();
                    if (conc != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou um participante enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de participante.");
                }
                else
                    throw new Exception("Erro na atualização de participante. Participante não encontrado.");
            }
            else
            {
                // On success, each participation that references this participant gets its
                // serialized image, name, description and customer code refreshed. Each is then
                // passed to Update_Participation along with the ConcurrencyId read from its row.
                var catZipParam = new System.Data.OleDb.OleDbCommand("Select * From Participation Where NonUserParticipantId=@Id", Manager.Connection, Manager.Transaction);
                catZipParam.CommandType = CommandType.Text;
                catZipParam.Parameters.AddWithValue("@Id", obj.Id);

                var SDT = new Csla.Data.SafeDataReader(catZipParam.ExecuteReader());
                while (SDT.Read())
                {
                    ParticipationData pData = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(SDT.DataReader, SDT.GetOrdinal("Data")));
                    pData.ImageBytes = obj.ImageBytes;
                    pData.Name = obj.Name;
                    pData.Description = obj.Description;
                    pData.CustomerCode = obj.CustomerCode;
                    pData.ConcurrencyId = SDT.GetInt32("ConcurrencyId");
                    Update_Participation(pData);
                }
                SDT.Close();
            }
        }

        public void Insert_Permission(Permission obj)
        {
            // Writes a new row to the PG table keyed by Id and GI, with the remaining permission
            // fields held only inside the serialized blob.
            System.Data.OleDb.OleDbCommand cmdQuery = new System.Data.OleDb.OleDbCommand("Insert INTO PG (Id,GI,Data, ConcurrencyId) Values (@Id,@GI,@Data,@ConcurrencyId)", Manager.Connection, Manager.Transaction);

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

            cmdQuery.Parameters.AddWithValue("@Id", obj.Id);
            cmdQuery.Parameters.AddWithValue("@GI", obj.GI);
            cmdQuery.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            // As with other inserts, the stored counter starts one past the object's
            // ConcurrencyId.
            cmdQuery.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            if (cmdQuery.ExecuteNonQuery() == 0)
                throw new Exception("Erro inderterminado na inclusão de permissão de grupo de usuários.");
        }

        /// <summary>
        /// Removes only the SCHA row itself. EVAL rows that reference this schema are not touched
        /// here.
        /// </summary>
        public void Delete_SCHA(string SCHAId)
        {
            //Remove SCHA
            var cmdQuery = new System.Data.OleDb.OleDbCommand("DELETE * FROM SCHA WHERE Id = @SCHAId", Manager.Connection, Manager.Transaction);
            cmdQuery.Parameters.AddWithValue("@SCHAId", SCHAId);
            cmdQuery.ExecuteNonQuery();
        }

        /// <summary>
        /// There is no WHERE clause, so every row in the Registration table is removed.
        /// </summary>
        public void Delete_Registration()
        {
            //Remove Registration
            var cmdQuery = new System.Data.OleDb.OleDbCommand("DELETE * FROM Registration", Manager.Connection, Manager.Transaction);
            cmdQuery.ExecuteNonQuery();
        }

        /// <summary>
        /// Saves a schema from the business object and changes that object along the way: its
        /// password fields and EvalsToUpdate end up reflecting what was written.
        /// </summary>
        public void Update_SCHA(SCHA obj)
        {
            var cmdQuery = new System.Data.OleDb.OleDbCommand("Update SCHA SET SCHAName=@SCHAName, SCHAType=@SCHAType, Version=@Version, Subversion=@Subversion, Data=@Data, CreatorEntityName=@CreatorEntityName, ConcurrencyId=@ConcurrencyId + 1 Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", Manager.Connection, Manager.Transaction);
            cmdQuery.CommandType = CommandType.Text;

            SCHAData data = new SCHAData();

            // NewPassword always replaces Password, so an empty NewPassword clears the stored
            // password, both in the blob and on the caller's object.
            obj.Password = obj.NewPassword;

            // With no password, the question, answer and confirmation are cleared, so the saved
            // schema never keeps recovery data without a password.
            if (Util.IsNullOrBlank(obj.Password))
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

             // Dates are converted to UTC before serialization, and a null date stays null.
             data.CreationDate = obj.CreationDate.HasValue?obj.CreationDate.Value.ToUniversalTime():obj.CreationDate;
             
            data.CreatorId = obj.CreatorId;
            data.Creator = obj.Creator;
            data.CreatorCode = obj.CreatorCode;
            data.CreatorEntityName = obj.CreatorEntityName;
            data.CreatorDocumentation = obj.CreatorDocumentation;
            data.ParticipationsPerEvaluation = obj.ParticipationsPerEvaluation;
            data.EvaluationsLimit = obj.EvaluationsLimit;
            data.Description = obj.Description;

            data.Id = obj.Id;
            data.LastEditionDate = obj.LastEditionDate.HasValue?obj.LastEditionDate.Value.ToUniversalTime():obj.LastEditionDate;
            data.LastEditor = obj.LastEditor;
            data.LastEditorCode = obj.LastEditorCode;
            data.MainEvaluatorsLimit = obj.MainEvaluatorsLimit;
            data.Password = obj.Password;
            data.PasswordAnswer = obj.PasswordAnswer;
            data.PasswordQuestion = obj.PasswordQuestion;

            // The registration is nested as its own serialized blob inside the schema blob. When
            // Registration is null, RegistrationData keeps its default.
            if (obj.Registration != null)
            {
                data.RegistrationData = Util.SerializeObject(obj.Registration);
            }

            data.RegistrationRequired = obj.RegistrationRequired;
            data.SCHAName = obj.SCHAName;
            data.HideFraseNotesValues = obj.HideFraseNotesValues;

            data.ImageLink = obj.ImageLink;
            data.ImageLinkTo = obj.ImageLinkTo;

            cmdQuery.Parameters.AddWithValue("@SCHAName", data.SCHAName);
            cmdQuery.Parameters.AddWithValue("@SCHAType", data.SCHAType);
            cmdQuery.Parameters.AddWithValue("@Version", data.Version);
            cmdQuery.Parameters.AddWithValue("@Subversion", data.Subversion);
            cmdQuery.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmdQuery.Parameters.AddWithValue("@CreatorEntityName", data.CreatorEntityName);
            cmdQuery.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmdQuery.Parameters.AddWithValue("@Id", data.Id);

            // This follows the same concurrency diagnosis as Update_NonUserParticipant.
            if (cmdQuery.ExecuteNonQuery() == 0)
            {
                //No rows affected, because the Regsiterion did not match
                var cmd2 = new System.Data.OleDb.OleDbCommand("Select ConcurrencyId From SCHA Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmd2.Parameters.AddWithValue("@Id", data.Id ?? string.Empty);
                var dr = cmd2.ExecuteReader();
                if (dr.Read())
                {
                    int conc = dr.GetInt32(0);
                    dr.Close();
                    if (conc != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou o esquema de avaliação enquanto você o editava." + Environment.NewLine +
                           "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de esquema de avaliação.");
                }
                else
                    throw new Exception("Erro na atualização de esquema de avaliação. Esquema não encontrado.");
            }
            else
            {
                // After a successful save, every evaluation built on this schema is visited.
                var catZipParam = new System.Data.OleDb.OleDbCommand("Select * from EVAL where SCHAId=@SCHAId;", Manager.Connection, Manager.Transaction);
                catZipParam.CommandType = CommandType.Text;
                catZipParam.Parameters.AddWithValue("@SCHAId",obj.Id);

                var SDT = new Csla.Data.SafeDataReader(catZipParam.ExecuteReader());
                // With no evaluations the method returns before EvalsToUpdate is reset, so that
                // property keeps its previous value.
                if (!(SDT.DataReader as System.Data.OleDb.OleDbDataReader).HasRows)
                {
                    SDT.Close();
                    return;
                }
                SCHAData SCHAData = null;
                // Counts evaluations that are not updated automatically. For example, with three
                // evaluations of which two have AutomaticUpdateSCHAData set, the count ends at 1.
                obj.EvalsToUpdate = 0;
                while (SDT.Read())
                {
                    if (SDT.GetBoolean("AutomaticUpdateSCHAData"))
                    {
                        // The full schema is loaded lazily once through GetFullSCHAForEVAL and
                        // shared by all flagged evaluations. If none are flagged, it is never
                        // loaded.
                        if (SCHAData == null)
                            SCHAData = GetFullSCHAForEVAL(obj.Id);

                        EVALData Eval = Util.DesserializeObject<EVALData>(Util.GetLongBinaryValue(SDT.DataReader, SDT.GetOrdinal("Data")));
                        // The evaluation's dates are converted to UTC before it is serialized
                        // again, the same way the schema's dates are.
                        Eval.CreationDate = Eval.CreationDate.HasValue?Eval.CreationDate.Value.ToUniversalTime():Eval.CreationDate;
                        Eval.LastEditionDate = Eval.LastEditionDate.HasValue?Eval.LastEditionDate.Value.ToUniversalTime():Eval.LastEditionDate;
                        Eval.RefEndDate = Eval.RefEndDate.HasValue?Eval.RefEndDate.Value.ToUniversalTime():Eval.RefEndDate;
                        Eval.RefStartDate = Eval.RefStartDate.HasValue?Eval.RefStartDate.Value.ToUniversalTime():Eval.RefStartDate;
                        Eval.StartDate = Eval.StartDate.HasValue?Eval.StartDate.Value.ToUniversalTime():Eval.StartDate;
                        Eval.EndDate = Eval.EndDate.HasValue?Eval.EndDate.Value.ToUniversalTime():Eval.EndDate;
                        Eval.SchemaData = SCHAData;
                        // The evaluation is written by Id only, with no concurrency check, and its
                        // ConcurrencyId column is left unchanged.
                        var CmdBalance = new System.Data.OleDb.OleDbCommand("Update EVAL Set Data = @Data Where Id=@Id", Manager.Connection, Manager.Transaction);
                        CmdBalance.Parameters.AddWithValue("@Data", Util.SerializeObject(Eval));
                        CmdBalance.Parameters.AddWithValue("@Id", SDT.GetString("Id"));
                        CmdBalance.ExecuteNonQuery();
                    }
                    else
                        obj.EvalsToUpdate += 1;
                }
                SDT.Close();

            }
        }
        /// <summary>
        /// This overload saves an existing data object directly. It does no password handling and
        /// keeps no count of skipped evaluations.
        /// </summary>
        public void Update_SCHA(SCHAData data)
        {
            var cmdQuery = new System.Data.OleDb.OleDbCommand("Update SCHA SET SCHAName=@SCHAName, SCHAType=@SCHAType,Version=@Version, Subversion=@Subversion, Data=@Data,CreatorEntityName=@CreatorEntityName, ConcurrencyId=@ConcurrencyId + 1 Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", Manager.Connection, Manager.Transaction);
            cmdQuery.CommandType = CommandType.Text;
            cmdQuery.Parameters.AddWithValue("@SCHAName", data.SCHAName);
            cmdQuery.Parameters.AddWithValue("@SCHAType", data.SCHAType);
            cmdQuery.Parameters.AddWithValue("@Version", data.Version);
            cmdQuery.Parameters.AddWithValue("@Subversion", data.Subversion);
            // CreationDate is converted to UTC only for the serialized copy.
            if (data.CreationDate.HasValue)
                data.CreationDate = data.CreationDate.Value.ToUniversalTime();
            cmdQuery.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            // It is then converted back to local time, so the caller's object is left in local
            // time after the call.
            if (data.CreationDate.HasValue)
                data.CreationDate = data.CreationDate.Value.ToLocalTime();
            cmdQuery.Parameters.AddWithValue("@CreatorEntityName", data.CreatorEntityName);
            cmdQuery.Parameters.AddWithValue("@ConcurrencyId", data.ConcurrencyId);
            cmdQuery.Parameters.AddWithValue("@Id", data.Id);
            if (cmdQuery.ExecuteNonQuery() == 0)
            {
                //No rows affected, because the Regsiterion did not match
                var cmd2 = new System.Data.OleDb.OleDbCommand("Select ConcurrencyId From SCHA Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmd2.Parameters.AddWithValue("@Id", data.Id ?? string.Empty);
                var dr = cmd2.ExecuteReader();
                if (dr.Read())
                {
                    int conc = dr.GetInt32(0);
                    dr.Close();
                    if (conc != data.ConcurrencyId)
                        throw new Exception("Outro usuário alterou o esquema de avaliação enquanto você o editava." + Environment.NewLine +
                           "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de esquema de avaliação.");
                }
                else
                    throw new Exception("Erro na atualização de esquema de avaliação. Esquema não encontrado.");
            }
            else
            {
                // The flag is filtered in SQL, so every row read here is rewritten.
                var catZipParam = new System.Data.OleDb.OleDbCommand("Select * from EVAL where SCHAId=@SCHAId AND AutomaticUpdateSCHAData = TRUE;", Manager.Connection, Manager.Transaction);
                catZipParam.CommandType = CommandType.Text;
                catZipParam.Parameters.AddWithValue("@SCHAId", data.Id);

                var SDT = new Csla.Data.SafeDataReader(catZipParam.ExecuteReader());
                if (!(SDT.DataReader as System.Data.OleDb.OleDbDataReader).HasRows)
                {
                    SDT.Close();
                    return;
                }
                // Because HasRows has confirmed at least one evaluation, the full schema is loaded
                // eagerly, once, before the loop.
                SCHAData SCHAData = GetFullSCHAForEVAL(data.Id);
                while (SDT.Read())
                {
                    EVALData Eval = Util.DesserializeObject<EVALData>(Util.GetLongBinaryValue(SDT.DataReader, SDT.GetOrdinal("Data")));
                    Eval.CreationDate = Eval.CreationDate.HasValue?Eval.CreationDate.Value.ToUniversalTime():Eval.CreationDate;
                    Eval.LastEditionDate = Eval.LastEditionDate.HasValue?Eval.LastEditionDate.Value.ToUniversalTime():Eval.LastEditionDate;
                    Eval.RefEndDate = Eval.RefEndDate.HasValue?Eval.RefEndDate.Value.ToUniversalTime():Eval.RefEndDate;
                    Eval.RefStartDate = Eval.RefStartDate.HasValue?Eval.RefStartDate.Value.ToUniversalTime():Eval.RefStartDate;
                    Eval.StartDate = Eval.StartDate.HasValue?Eval.StartDate.Value.ToUniversalTime():Eval.StartDate;
                    Eval.EndDate = Eval.EndDate.HasValue?Eval.EndDate.Value.ToUniversalTime():Eval.EndDate;
                    Eval.SchemaData = SCHAData;
                    var CmdBalance = new System.Data.OleDb.OleDbCommand("Update EVAL Set Data = @Data Where Id=@Id", Manager.Connection, Manager.Transaction);
                    CmdBalance.Parameters.AddWithValue("@Data", Util.SerializeObject(Eval));
                    CmdBalance.Parameters.AddWithValue("@Id", SDT.GetString("Id"));
                    CmdBalance.ExecuteNonQuery();
                }
                SDT.Close();

            }
        }
        /// <summary>
        /// Updates only the group's name and active flag under the concurrency check. Nothing
        /// dependent is rewritten afterwards.
        /// </summary>
        public void Update_USERGROUP(USERGROUP obj)
        {
            var cmdQuery = new System.Data.OleDb.OleDbCommand("Update USERGROUP SET Name=@Name, Active=@Active, ConcurrencyId=@ConcurrencyId + 1 Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", Manager.Connection, Manager.Transaction);
            cmdQuery.CommandType = CommandType.Text;
            cmdQuery.Parameters.AddWithValue("@Name", obj.Name);
            cmdQuery.Parameters.AddWithValue("@Active", obj.Active);
            cmdQuery.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmdQuery.Parameters.AddWithValue("@Id", obj.Id);

            

            // This uses the same three-way diagnosis as the other updates: a conflicting counter,
            // a matching counter reported as unknown, or a missing group.
            if (cmdQuery.ExecuteNonQuery() == 0)
            {
                //No rows affected, because the Regsiterion did not match
                var cmd2 = new System.Data.OleDb.OleDbCommand("Select ConcurrencyId From USERGROUP Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmd2.Parameters.AddWithValue("@Id", obj.Id ?? string.Empty);
                var dr = cmd2.ExecuteReader();
                if (dr.Read())
                {
                    int conc = dr.GetInt32(0);
                    dr.Close();
                    if (conc != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou o grupo de usuários enquanto você o editava." + Environment.NewLine +
                            "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de grupo de usuários.");
                }
                else
                    throw new Exception("Erro na atualização de grupo de usuários. Grupo não encontrado.");
            }
        }
    }
}

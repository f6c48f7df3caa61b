/*
 * Persists evaluation data to MySQL: schemas, evaluations, evaluation groups, participations,
 * non-user participants, denied-factor entries and permission updates, plus the matching deletes.
 * Most writers copy a business object into a matching *Data object and serialize that whole object
 * into the `Data` column with MineRex.Util.SerializeObject. A few fields are also written as plain
 * columns so they can be queried. Every command runs on Manager.Connection inside
 * Manager.Transaction, so the caller must have both open and decides commit or rollback.
 * ConcurrencyId is an optimistic-lock counter: inserts store the object's value plus one or a
 * fixed 1, and updates match the old value and bump it.
 */
#region " using "

using System;

using BusinessPA.BusObjects;

using System.Xml.XPath;
using System.Xml.Xsl;

using Csla.Data;

using MySql.Data;
using MySql.Data.MySqlClient;


using MineRex;


#endregion // using

namespace BusinessPA.DAL
{
    partial class DALMySQL : IDALPA, IDisposable
    {
        /// <summary>
        /// Inserts a schema row, then reads back SCHADocId, a column this INSERT never sets, so its
        /// value comes from the database side. The result is stored on obj. The read-back uses the
        /// same connection and transaction so it can see the row just written. If the row is not
        /// found, the method throws after the insert has already run.
        /// </summary>
        public void Insert_SCHA(SCHA obj)
        {
            MySqlCommand command;
            // Only Id, SCHAName, SCHAType, Version, Subversion and CreatorEntityName get their own
            // columns. Every other field copied below is persisted only inside the serialized
            // `Data` blob, and a field not copied onto the dto here is not persisted by this
            // method at all.
            command = new MySqlCommand("Insert INTO SCHA (Id,SCHAName,SCHAType,Version,Subversion, `Data`,CreatorEntityName, ConcurrencyId) Values (@Id,@SCHAName,@SCHAType,@Version,@Subversion, @Data,@CreatorEntityName,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            SCHAData dto = new SCHAData();

            obj.Password = obj.NewPassword; // atribui temporariamente a nova senha para gravação no banco de dados.

            // The serialized copy carries ConcurrencyId -1, while the column gets
            // obj.ConcurrencyId + 1 (an object at 0 is stored as 1). The live counter is therefore
            // the column, not the value inside the blob.
            dto.ConcurrencyId = -1;
            dto.SCHAType = obj.SCHAType;
            dto.Version = obj.Version;
            dto.Subversion = obj.Subversion;
            // A nullable date is converted to UTC only when present, so a null CreationDate stays
            // null instead of failing on the cast. ToUniversalTime treats a value of Unspecified
            // kind as local time.
            dto.CreationDate = obj.CreationDate == null ? null : (DateTime?)((DateTime)obj.CreationDate).ToUniversalTime();
            dto.CreatorId = obj.CreatorId;
            dto.Creator = obj.Creator;
            dto.CreatorCode = obj.CreatorCode;
            dto.CreatorEntityName = obj.CreatorEntityName;
            dto.CreatorDocumentation = obj.CreatorDocumentation;
            dto.ParticipationsPerEvaluation = obj.ParticipationsPerEvaluation;
            dto.EvaluationsLimit = obj.EvaluationsLimit;
            dto.Description = obj.Description;
            dto.Id = obj.Id;
            dto.LastEditionDate = obj.LastEditionDate == null ? null : (DateTime?)((DateTime)obj.LastEditionDate).ToUniversalTime();
            dto.LastEditor = obj.LastEditor;
            dto.LastEditorCode = obj.LastEditorCode;
            dto.MainEvaluatorsLimit = obj.MainEvaluatorsLimit;
            // Holds NewPassword at this point, because of the assignment above.
            dto.Password = obj.Password;
            dto.PasswordAnswer = obj.PasswordAnswer;
            dto.PasswordQuestion = obj.PasswordQuestion;
            dto.HideFraseNotesValues = obj.HideFraseNotesValues;
            // RegistrationData is filled only when Registration exists; otherwise this method
            // leaves it unset on the dto.
            if (obj.Registration != null)
            {
                dto.RegistrationData = MineRex.Util.SerializeObject(obj.Registration);
            }

            dto.ImageLinkTo = obj.ImageLinkTo;
            dto.ImageLink = obj.ImageLink;

            dto.RegistrationRequired = obj.RegistrationRequired;
            dto.SCHAName = obj.SCHAName;
            // Every parameter value is read from the dto, so the plain columns always match what
            // the blob contains.
            command.Parameters.AddWithValue("@Id", dto.Id);
            command.Parameters.AddWithValue("@SCHAName", dto.SCHAName);
            command.Parameters.AddWithValue("@SCHAType", dto.SCHAType);
            command.Parameters.AddWithValue("@Version", dto.Version);
            command.Parameters.AddWithValue("@Subversion", dto.Subversion);
            // Serialization happens after all copying is done, so the blob includes
            // RegistrationData and the UTC dates.
            command.Parameters.AddWithValue("@Data", MineRex.Util.SerializeObject(dto));
            command.Parameters.AddWithValue("@CreatorEntityName", dto.CreatorEntityName);
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            // executa a consulta
            if (command.ExecuteNonQuery() == 0)
            {
                // A single-row INSERT reports one affected row on success. Zero is treated as
                // failure, and the schema Description is added to the message.
                throw new Exception("Erro inderterminado na inclusão de esquema de avaliação." + Environment.NewLine + "Fator: " + obj.Description);
            }

            // Finds the row just inserted by its Id so the database-assigned SCHADocId can be
            // copied back onto obj.
            command = new MySqlCommand("Select S.SCHADocId From SCHA As S where Id=@Id", Manager.Connection, Manager.Transaction);
            command.CommandType = System.Data.CommandType.Text;
            command.Parameters.AddWithValue("@Id", obj.Id);
            using SafeDataReader dr = new SafeDataReader(command.ExecuteReader());
            // The reader declared above with a using declaration is disposed when the method
            // returns, and also when the throw below fires.
            if (dr.Read())
            {
                // Reads by column name. CSLA's SafeDataReader returns 0 instead of throwing when
                // the value is DBNull.
                obj.SCHADocId = dr.GetInt32("SCHADocId");
            }
            else
            {
                throw new Exception("Erro na obtenção de identificador para uso na documentação do esquema.");
            }
        }

        /// <summary>
        /// Inserts an evaluation row. The schedule dates go into real columns (NULL when absent),
        /// and the full EVALData, including SchemaData, goes into `Data`. RefStartDate and
        /// RefEndDate are required: reading .Value on a null nullable throws
        /// InvalidOperationException before the command executes.
        /// </summary>
        public void Insert_EVAL(EVAL obj)
        {
            MySqlCommand command = new MySqlCommand("Insert INTO EVAL (Id, SCHAId, Title, Suspended, Evtor_Rpts, AutomaticUpdateSCHAData, `Data`, AllowSelfEvaluation, StartDate, EndDate, RefStartDate, RefEndDate, ConcurrencyId) Values (@Id, @SCHAId, @Title, @Suspended, @Evtor_Rpts, @AutomaticUpdateSCHAData, @Data, @AllowSelfEvaluation, @StartDate, @EndDate, @RefStartDate, @RefEndDate, @ConcurrencyId)", Manager.Connection, Manager.Transaction);
            EVALData dto = new EVALData();

            dto.AllowSelfEvaluation = obj.AllowSelfEvaluation;
            dto.AutomaticUpdateSCHAData = obj.AutomaticUpdateSCHAData;
            // Follows the same counter convention as schemas: -1 in the blob and obj.ConcurrencyId
            // + 1 in the column.
            dto.ConcurrencyId = -1;
            dto.SCHAId = obj.SCHAId;
            dto.SchemaData = obj.SchemaData;
            dto.CreationDate = obj.CreationDate == null ? null : (DateTime?)((DateTime)obj.CreationDate).ToUniversalTime();
            dto.CreatorId = obj.CreatorId;
            dto.Creator = obj.Creator;
            dto.CreatorCode = obj.CreatorCode;
            dto.Description = obj.Description;
            dto.Id = obj.Id;
            dto.LastEditionDate = obj.LastEditionDate == null ? null : (DateTime?)((DateTime)obj.LastEditionDate).ToUniversalTime();
            dto.LastEditor = obj.LastEditor;
            dto.LastEditorCode = obj.LastEditorCode;
            dto.Title = obj.Title;
            // Each date is converted to UTC here, before the blob is serialized and before the
            // column parameters are built.
            dto.RefEndDate = obj.RefEndDate == null ? null : (DateTime?)((DateTime)obj.RefEndDate).ToUniversalTime();
            dto.RefStartDate = obj.RefStartDate == null ? null : (DateTime?)((DateTime)obj.RefStartDate).ToUniversalTime();
            dto.StartDate = obj.StartDate == null ? null : (DateTime?)((DateTime)obj.StartDate).ToUniversalTime();
            dto.EndDate = obj.EndDate == null ? null : (DateTime?)((DateTime)obj.EndDate).ToUniversalTime();
            dto.LiberateEvaluatorReports = obj.LiberateEvaluatorReports;
            dto.Suspended = obj.Suspended;

            command.Parameters.AddWithValue("@Id", dto.Id);
            command.Parameters.AddWithValue("@SCHAId", dto.SCHAId);
            command.Parameters.AddWithValue("@Title", dto.Title);
            command.Parameters.AddWithValue("@Suspended", dto.Suspended);
            // The Evtor_Rpts column receives LiberateEvaluatorReports.
            command.Parameters.AddWithValue("@Evtor_Rpts", dto.LiberateEvaluatorReports);
            command.Parameters.AddWithValue("@AutomaticUpdateSCHAData", dto.AutomaticUpdateSCHAData);
            command.Parameters.AddWithValue("@Data", MineRex.Util.SerializeObject(dto));
            command.Parameters.AddWithValue("@AllowSelfEvaluation", dto.AllowSelfEvaluation);
            // StartDate and EndDate are optional and become SQL NULL when missing. The second
            // ToUniversalTime leaves an already-UTC value unchanged.
            if (dto.StartDate.HasValue)
            {
                command.Parameters.AddWithValue("@StartDate", dto.StartDate.Value.ToUniversalTime());
            }
            else
            {
                command.Parameters.AddWithValue("@StartDate", System.DBNull.Value);
            }
            if (dto.EndDate.HasValue)
            {
                command.Parameters.AddWithValue("@EndDate", dto.EndDate.Value.ToUniversalTime());
            }
            else
            {
                command.Parameters.AddWithValue("@EndDate", System.DBNull.Value);
            }
            // These two dates are not checked with HasValue, so they must be present.
            command.Parameters.AddWithValue("@RefStartDate", dto.RefStartDate.Value.ToUniversalTime());
            command.Parameters.AddWithValue("@RefEndDate", dto.RefEndDate.Value.ToUniversalTime());
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            // executa a consulta
            if (command.ExecuteNonQuery() == 0)
            {
                // Zero affected rows from the INSERT is reported with the evaluation Title.
                throw new Exception("Erro inderterminado na inclusão de avaliação." + Environment.NewLine + "Avaliação: " + obj.Title);
            }
        }

        /// <summary>
        /// Updates a permission row in table PG under optimistic concurrency. The WHERE clause
        /// matches both Id and the ConcurrencyId the caller loaded, and the SET bumps the stored
        /// counter by one. When no row changes, a follow-up read tells a concurrent edit apart from
        /// a missing row.
        /// </summary>
        public void Update_Permission(Permission obj)
        {
            PermissionData dto = new PermissionData();


            // Only GI and the serialized blob are written. Every other copied field reaches the
            // database only through `Data`, whose ConcurrencyId is -1.
            dto.ConcurrencyId = -1;
            dto.EntityName = obj.EntityName;
            dto.EntityType = obj.EntityType;
            dto.GI = obj.GI;
            dto.GroupName = obj.GroupName;
            dto.Id = obj.Id;
            dto.InstanceId = obj.InstanceId;
            dto.MemberName = obj.MemberName;
            dto.PermissionTypes = obj.PermissionTypes;

            MySqlCommand command = new MySqlCommand("UPDATE PG Set GI=@GI,`Data`=@Data, ConcurrencyId=ConcurrencyId+1 Where ConcurrencyId=@ConcurrencyId And Id=@Id", Manager.Connection, Manager.Transaction);

            command.Parameters.AddWithValue("@GI", dto.GI);
            command.Parameters.AddWithValue("@Data", MineRex.Util.SerializeObject(dto));
            // Passes the loaded counter, not the counter plus one, because the database does the
            // increment. Example: loaded 4 and stored 4 means the row is updated and the column
            // becomes 5.
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            command.Parameters.AddWithValue("@Id", dto.Id);
            // executa a consulta
            if (command.ExecuteNonQuery() == 0)
            {
                // Runs only after zero rows changed. Example: if the caller loaded 4 but the row
                // now holds 5, the conflict message is thrown. If the row still holds 4, a generic
                // error is thrown. If no row exists, the not-found message is thrown.
                MySqlCommand selectCommand = new MySqlCommand("Select ConcurrencyId From PG Where Id=@Id", Manager.Connection, Manager.Transaction);
                selectCommand.Parameters.AddWithValue("@Id", obj.Id);
                MySqlDataReader DataReader = selectCommand.ExecuteReader();
                if (DataReader.Read())
                {
                    // Reads the counter as a 32-bit value, widened to long for the comparison. The
                    // reader is closed once the value is read, since a MySQL connection allows
                    // only one open reader at a time.
                    long CurentConcurrencyId = DataReader.GetInt32(0);
                    DataReader.Close();
                    if (CurentConcurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou uma permissão enquanto você a editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de permissão.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de permissão. Permissão não encontrada.");
                }
            }
        }

        /// <summary>
        /// Deletes one evaluation by id. The affected-row count is ignored, so an unknown id raises
        /// no error, and this statement touches no other table.
        /// </summary>
        public void Delete_EVAL(string EVALId)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM EVAL WHERE Id = @EVALId", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@EVALId", EVALId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Works like Delete_EVAL but is keyed by the group object's Id.
        /// </summary>
        public void Delete_EvalGroup(EvalGroup obj)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM EvalGroup WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes each unit with its own command, then runs one cleanup that sets
        /// `USER`.UnidadeAdministrativa to NULL wherever it points at a unit that no longer exists.
        /// The cleanup runs even for an empty array, and it also clears dangling references left by
        /// earlier deletes.
        /// </summary>
        public void Delete_MultipleUnidadesAdministrativas(string[] objIds)
        {
            foreach (string uaid in objIds)
            {
                MySqlCommand command = new MySqlCommand("DELETE FROM UnidadeAdministrativa WHERE Id = @Id", Manager.Connection, Manager.Transaction);
                command.Parameters.AddWithValue("@Id", uaid);
                command.ExecuteNonQuery();
            }

            // Under SQL NOT IN rules, a user whose unit is already NULL evaluates to unknown and
            // is skipped. If the unit table ends up empty, every non-null reference is cleared.
            MySqlCommand cmd2 = new MySqlCommand("UPDATE `USER` SET UnidadeAdministrativa = null WHERE UnidadeAdministrativa NOT IN (Select UA.Id FROM UnidadeAdministrativa As UA)", Manager.Connection, Manager.Transaction);
            cmd2.ExecuteNonQuery();
        }

        /// <summary>
        /// Passes each id to Delete_User in array order. An exception stops the loop, and the
        /// deletions already executed stay pending in the current transaction.
        /// </summary>
        public void Delete_MultipleUsers(string[] objIds)
        {
            foreach (string uid in objIds)
            {
                Delete_User(uid);
            }
        }

        /// <summary>
        /// Uses the same pattern with Delete_USERGROUP.
        /// </summary>
        public void Delete_MultipleUSERGROUPs(string[] objIds)
        {
            foreach (string uid in objIds)
            {
                Delete_USERGROUP(uid);
            }
        }

        /// <summary>
        /// For each id, removes the non-user participant row. When removeFromThisEvalId passes
        /// Util.IsNullOrBlank as not blank, it also removes that participant's participations in
        /// the groups of that evaluation. With a blank evaluation id, the participation rows are
        /// left in place.
        /// </summary>
        public void Delete_MultipleNonUsers(string[] objIds, string removeFromThisEvalId)
        {
            foreach (string uid in objIds)
            {
                Delete_NonUserParticipant(uid);

                if (!Util.IsNullOrBlank(removeFromThisEvalId))
                {
                    Delete_NonUserParticipations(uid, removeFromThisEvalId);
                }
            }
        }

        public void Delete_NonUserParticipations(string nonUserId, string evalId)
        {
            // Multi-table DELETE: the join to EvalGroup limits removal to participations whose
            // group belongs to @EvalId. `P.*` deletes only from Participation, never from
            // EvalGroup.
            MySqlCommand command = new MySqlCommand("DELETE P.* FROM Participation As P INNER JOIN EvalGroup As E ON (P.NonUserParticipantId = @NonUserId And P.EvalGroupId = E.Id And E.EvalId=@EvalId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@NonUserId", nonUserId);
            command.Parameters.AddWithValue("@EvalId", evalId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Single-id form of Delete_MultipleUnidadesAdministrativas, followed by the same orphan
        /// cleanup on `USER`.
        /// </summary>
        public void Delete_UnidadeAdministrativa(string objId)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM UnidadeAdministrativa WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", objId);
            command.ExecuteNonQuery();

            MySqlCommand cmd2 = new MySqlCommand("UPDATE `USER` SET UnidadeAdministrativa = null WHERE UnidadeAdministrativa NOT IN (Select UA.Id FROM UnidadeAdministrativa As UA)", Manager.Connection, Manager.Transaction);
            cmd2.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes one participation by id; a missing row is not reported.
        /// </summary>
        public void Delete_Participation(string objId)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM Participation WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", objId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes one non-user participant by id without touching its participations;
        /// Delete_MultipleNonUsers adds that step when given an evaluation id.
        /// </summary>
        public void Delete_NonUserParticipant(string objId)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM NonUserParticipant WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", objId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts one participation from a business object. The columns hold the group id, the two
        /// participant ids, and a UR/AE pair derived from the role flags; the full
        /// ParticipationData goes to `Data`.
        /// </summary>
        public void Insert_Participation(Participation obj)
        {
            ParticipationData dto = new ParticipationData();
            dto.Description = obj.Description;
            dto.AllowAutoeval = obj.AllowAutoeval;
            dto.EvalGroupId = obj.EvalGroupId;
            dto.ConcurrencyId = -1;
            dto.IsAuxiliaryEvaluator = obj.IsAuxiliaryEvaluator;
            dto.IsEvaluated = obj.IsEvaluated;
            dto.IsEvaluator = obj.IsEvaluator;
            dto.NonUserParticipantId = obj.NonUserParticipantId;
            dto.UserParticipantId = obj.UserParticipantId;
            dto.ImageBytes = obj.ImageBytes;
            dto.Name = obj.Name;
            dto.CustomerCode = obj.CustomerCode;
            dto.Id = obj.Id;


            MySqlCommand cmdItemData;
            cmdItemData = new MySqlCommand("Insert INTO Participation (Id,EvalGroupId,NonUserParticipantId,UserParticipantId,UR,AE,`Data`,ConcurrencyId) Values (@Id,@EvalGroupId,@NonUserParticipantId,@UserParticipantId, @UR, @AE, @Data,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cmdItemData.Parameters.AddWithValue("@Id", dto.Id);
            cmdItemData.Parameters.AddWithValue("@EvalGroupId", dto.EvalGroupId);
            // Both null and empty participant ids are stored as SQL NULL.
            if (!string.IsNullOrEmpty(dto.NonUserParticipantId))
            {
                cmdItemData.Parameters.AddWithValue("@NonUserParticipantId", dto.NonUserParticipantId);
            }
            else
            {
                cmdItemData.Parameters.AddWithValue("@NonUserParticipantId", System.DBNull.Value);
            }

            if (!string.IsNullOrEmpty(dto.UserParticipantId))
            {
                cmdItemData.Parameters.AddWithValue("@UserParticipantId", dto.UserParticipantId);

                // The first matching flag wins: evaluator gives UR 1, auxiliary evaluator gives 2,
                // and auto-evaluation gives 3, the only case where AE is true; otherwise UR is 0.
                // Example: with IsEvaluator and AllowAutoeval both true, the row gets UR 1 and AE
                // false.
                if (obj.IsEvaluator)
                {
                    cmdItemData.Parameters.AddWithValue("@UR", 1);
                    cmdItemData.Parameters.AddWithValue("@AE", false);
                }
                else if (obj.IsAuxiliaryEvaluator)
                {
                    cmdItemData.Parameters.AddWithValue("@UR", 2);
                    cmdItemData.Parameters.AddWithValue("@AE", false);
                }
                else if (obj.AllowAutoeval)
                {
                    cmdItemData.Parameters.AddWithValue("@UR", 3);
                    cmdItemData.Parameters.AddWithValue("@AE", true);
                }
                else
                {
                    cmdItemData.Parameters.AddWithValue("@UR", 0);
                    cmdItemData.Parameters.AddWithValue("@AE", false);
                }
            }
            else
            {
                // Without a user id the role flags are ignored for the columns and UR 0 with AE
                // false is stored, though the flags still reach the blob.
                cmdItemData.Parameters.AddWithValue("@UserParticipantId", System.DBNull.Value);

                cmdItemData.Parameters.AddWithValue("@UR", 0);
                cmdItemData.Parameters.AddWithValue("@AE", false);
            }

            cmdItemData.Parameters.AddWithValue("@Data", MineRex.Util.SerializeObject(dto));
            // The column counter is obj.ConcurrencyId + 1, while the blob keeps -1.
            cmdItemData.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (cmdItemData.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participação." + Environment.NewLine + "Participante: " + obj.CustomerCode + " " + obj.Name);
            }
        }

        /// <summary>
        /// Inserts a NonUserParticipant row from an already built data object and serializes it as
        /// given. Unlike Insert_NonUserParticipant, it does not reset ConcurrencyId, so the blob
        /// carries the caller's value and the column gets that value plus one.
        /// </summary>
        private void Insert_NonUserParticipantData(NonUserParticipantData data)
        {
            MySqlCommand cmdItemData;
            cmdItemData = new MySqlCommand("Insert INTO NonUserParticipant (Id,EvalId,CustomerCode, `Data`,ConcurrencyId) Values (@Id,@EvalId,@CustomerCode, @Data,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cmdItemData.Parameters.AddWithValue("@Id", data.Id);
            cmdItemData.Parameters.AddWithValue("@EvalId", data.EvalId);
            cmdItemData.Parameters.AddWithValue("@CustomerCode", data.CustomerCode);
            cmdItemData.Parameters.AddWithValue("@Data", MineRex.Util.SerializeObject(data));
            cmdItemData.Parameters.AddWithValue("@ConcurrencyId", data.ConcurrencyId + 1);

            if (cmdItemData.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participante não usuário." + Environment.NewLine + "Participante: " + data.CustomerCode + " " + data.Name);
            }
        }

        /// <summary>
        /// Builds NonUserParticipantData from the business object, then writes Id, EvalId and
        /// CustomerCode as columns alongside the blob.
        /// </summary>
        public void Insert_NonUserParticipant(NonUserParticipant obj)
        {
            NonUserParticipantData dto = new NonUserParticipantData();
            dto.EvalId = obj.EvalId;
            dto.ConcurrencyId = -1;
            dto.CustomerCode = obj.CustomerCode;
            dto.ImageBytes = obj.ImageBytes;
            dto.Name = obj.Name;
            dto.Description = obj.Description;
            dto.Id = obj.Id;

            MySqlCommand cmdItemData;
            cmdItemData = new MySqlCommand("Insert INTO NonUserParticipant (Id,EvalId,CustomerCode, `Data`,ConcurrencyId) Values (@Id,@EvalId,@CustomerCode, @Data,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cmdItemData.Parameters.AddWithValue("@Id", dto.Id);
            cmdItemData.Parameters.AddWithValue("@EvalId", dto.EvalId);
            cmdItemData.Parameters.AddWithValue("@CustomerCode", dto.CustomerCode);
            cmdItemData.Parameters.AddWithValue("@Data", MineRex.Util.SerializeObject(dto));
            cmdItemData.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            if (cmdItemData.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participante não usuário." + Environment.NewLine + "Participante: " + obj.CustomerCode + " " + obj.Name);
            }
        }

        /// <summary>
        /// Inserts a group from its data object. It then inserts every participation it carries,
        /// followed by every denied-factor entry, each through a private helper on the same
        /// transaction. An exception from any child leaves the group row and earlier children
        /// executed, and rollback is up to whoever owns Manager.Transaction.
        /// </summary>
        public void Insert_EvalGroupData(EvalGroupData data)
        {
            string sqlCommand = "Insert Into EvalGroup (Id,EvalId,ParentGroupId,Title,Description,AllowAutoeval,ConcurrencyId) Values(@Id, @EvalId,@ParentGroupId, @Title, @Description, @AllowAutoeval, @ConcurrencyId)";
            MySqlCommand cmdItemData;
            cmdItemData = new MySqlCommand(sqlCommand, Manager.Connection, Manager.Transaction);


            cmdItemData.Parameters.AddWithValue("@Id", data.Id);
            cmdItemData.Parameters.AddWithValue("@EvalId", data.EvalId);
            // A null or empty ParentGroupId is stored as NULL.
            if (string.IsNullOrEmpty(data.ParentGroupId))
            {
                cmdItemData.Parameters.AddWithValue("@ParentGroupId", System.DBNull.Value);
            }
            else
            {
                cmdItemData.Parameters.AddWithValue("@ParentGroupId", data.ParentGroupId);
            }
            cmdItemData.Parameters.AddWithValue("@Title", data.Title);
            cmdItemData.Parameters.AddWithValue("@Description", data.Description);
            cmdItemData.Parameters.AddWithValue("@AllowAutoeval", data.AllowAutoeval);
            // A group inserted this way always starts at counter 1, whatever data.ConcurrencyId
            // holds.
            cmdItemData.Parameters.AddWithValue("@ConcurrencyId", 1);

            if (cmdItemData.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de grupo de avaliação." + Environment.NewLine + "Grupo: " + data.Title);
            }

            // The group row is already written by this point, so each participation inserted here
            // can refer to its EvalGroupId.
            foreach (ParticipationData p in data.Participations)
            {
                Insert_ParticipationData(p);
            }

            foreach (DeniedAVFData d in data.DeniedAVFs)
            {
                Insert_DeniedAVFData(d);
            }
        }

        /// <summary>
        /// Writes one participation for Insert_EvalGroupData, using the same UR/AE mapping as
        /// Insert_Participation. It sets pd.ConcurrencyId to -1 on the caller's object before
        /// serializing, so that object is changed, and stores 1 in the column.
        /// </summary>
        private void Insert_ParticipationData(ParticipationData pd)
        {
            MySqlCommand cmdItemData;
            cmdItemData = new MySqlCommand("Insert INTO Participation (Id,EvalGroupId,NonUserParticipantId,UserParticipantId,UR,AE,`Data`,ConcurrencyId) Values (@Id,@EvalGroupId,@NonUserParticipantId,@UserParticipantId, @UR, @AE, @Data,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cmdItemData.Parameters.AddWithValue("@Id", pd.Id);
            cmdItemData.Parameters.AddWithValue("@EvalGroupId", pd.EvalGroupId);
            pd.ConcurrencyId = -1;

            if (!string.IsNullOrEmpty(pd.NonUserParticipantId))
            {
                cmdItemData.Parameters.AddWithValue("@NonUserParticipantId", pd.NonUserParticipantId);
            }
            else
            {
                cmdItemData.Parameters.AddWithValue("@NonUserParticipantId", System.DBNull.Value);
            }

            if (!string.IsNullOrEmpty(pd.UserParticipantId))
            {
                cmdItemData.Parameters.AddWithValue("@UserParticipantId", pd.UserParticipantId);

                if (pd.IsEvaluator)
                {
                    cmdItemData.Parameters.AddWithValue("@UR", 1);
                    cmdItemData.Parameters.AddWithValue("@AE", false);
                }
                else if (pd.IsAuxiliaryEvaluator)
                {
                    cmdItemData.Parameters.AddWithValue("@UR", 2);
                    cmdItemData.Parameters.AddWithValue("@AE", false);
                }
                else if (pd.AllowAutoeval)
                {
                    cmdItemData.Parameters.AddWithValue("@UR", 3);
                    cmdItemData.Parameters.AddWithValue("@AE", true);
                }
                else
                {
                    cmdItemData.Parameters.AddWithValue("@UR", 0);
                    cmdItemData.Parameters.AddWithValue("@AE", false);
                }
            }
            else
            {
                cmdItemData.Parameters.AddWithValue("@UserParticipantId", System.DBNull.Value);

                cmdItemData.Parameters.AddWithValue("@UR", 0);
                cmdItemData.Parameters.AddWithValue("@AE", false);
            }

            cmdItemData.Parameters.AddWithValue("@Data", MineRex.Util.SerializeObject(pd));
            cmdItemData.Parameters.AddWithValue("@ConcurrencyId", 1);
            if (cmdItemData.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participação." + Environment.NewLine + "Participante: " + pd.CustomerCode + " " + pd.Name);
            }
        }

        /// <summary>
        /// Chooses the target table by EvalGroupDenied: DeniedAVFEG when true, DeniedAVF otherwise.
        /// Both take the same four columns with the counter starting at 1, and no `Data` blob is
        /// written.
        /// </summary>
        private void Insert_DeniedAVFData(DeniedAVFData data)
        {
            MySqlCommand cmdItemData;
            if (data.EvalGroupDenied)
            {
                cmdItemData = new MySqlCommand("Insert INTO DeniedAVFEG (Id,ObjectId, AVFId, ConcurrencyId) Values (@Id,@ObjectId, @AVFId, @ConcurrencyId)", Manager.Connection, Manager.Transaction);
            }
            else
            {
                cmdItemData = new MySqlCommand("Insert INTO DeniedAVF (Id,ObjectId, AVFId, ConcurrencyId) Values (@Id,@ObjectId, @AVFId, @ConcurrencyId)", Manager.Connection, Manager.Transaction);
            }

            cmdItemData.Parameters.AddWithValue("@Id", data.Id);
            cmdItemData.Parameters.AddWithValue("@ObjectId", data.ObjectId);
            cmdItemData.Parameters.AddWithValue("@AVFId", data.AVFId);
            cmdItemData.Parameters.AddWithValue("@ConcurrencyId", 1);

            if (cmdItemData.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de fator de avaliação negado.");
            }
        }


        /// <summary>
        /// Inserts only the group row. Unlike Insert_EvalGroupData, it adds no participations or
        /// denied entries, and its counter is obj.ConcurrencyId + 1 rather than 1.
        /// </summary>
        public void Insert_EvalGroup(EvalGroup obj)
        {
            string sqlCommand = "Insert Into EvalGroup (Id,EvalId,ParentGroupId,Title,Description,AllowAutoeval,ConcurrencyId) Values(@Id, @EvalId,@ParentGroupId, @Title, @Description, @AllowAutoeval, @ConcurrencyId)";
            MySqlCommand cmdItemData;
            cmdItemData = new MySqlCommand(sqlCommand, Manager.Connection, Manager.Transaction);


            cmdItemData.Parameters.AddWithValue("@Id", obj.Id);
            cmdItemData.Parameters.AddWithValue("@EvalId", obj.EvalId);
            if (string.IsNullOrEmpty(obj.ParentGroupId))
            {
                cmdItemData.Parameters.AddWithValue("@ParentGroupId", System.DBNull.Value);
            }
            else
            {
                cmdItemData.Parameters.AddWithValue("@ParentGroupId", obj.ParentGroupId);
            }
            cmdItemData.Parameters.AddWithValue("@Title", obj.Title);
            cmdItemData.Parameters.AddWithValue("@Description", obj.Description);
            cmdItemData.Parameters.AddWithValue("@AllowAutoeval", obj.AllowAutoeval);
            cmdItemData.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            if (cmdItemData.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de grupo de avaliação." + Environment.NewLine + "Grupo: " + obj.Title);
            }
        }

        /// <summary>
        /// Updates a group under optimistic concurrency: the row is changed only if it still holds
        /// the loaded ConcurrencyId, which is then raised by one (loaded 7 becomes 8). No `Data`
        /// column is written, so only the listed columns change.
        /// </summary>
        public void Update_EvalGroup(EvalGroup obj)
        {
            // The one @ConcurrencyId value is used twice: in SET as @ConcurrencyId + 1 and in
            // WHERE as the expected current value.
            string sqlCommand = "Update EvalGroup Set EvalId=@EvalId,ParentGroupId=@ParentGroupId, Title=@Title, Description=@Description, AllowAutoeval=@AllowAutoeval, ConcurrencyId=@ConcurrencyId + 1 Where Id=@Id And ConcurrencyId=@ConcurrencyId";
            MySqlCommand cmdItemData = new MySqlCommand(sqlCommand, Manager.Connection, Manager.Transaction);
            cmdItemData.Parameters.AddWithValue("@EvalId", obj.EvalId);
            if (string.IsNullOrEmpty(obj.ParentGroupId))
            {
                cmdItemData.Parameters.AddWithValue("@ParentGroupId", System.DBNull.Value);
            }
            else
            {
                cmdItemData.Parameters.AddWithValue("@ParentGroupId", obj.ParentGroupId);
            }
            cmdItemData.Parameters.AddWithValue("@Title", obj.Title);
            cmdItemData.Parameters.AddWithValue("@Description", obj.Description);
            cmdItemData.Parameters.AddWithValue("@AllowAutoeval", obj.AllowAutoeval);
            cmdItemData.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmdItemData.Parameters.AddWithValue("@Id", obj.Id);
            if (cmdItemData.ExecuteNonQuery() == 0)
            {
                // Reached only when zero rows changed. It reuses the variable to look up the
                // current counter and picks the error the same way Update_Permission does.
                cmdItemData = new MySqlCommand("Select ConcurrencyId From EvalGroup Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmdItemData.Parameters.AddWithValue("@Id", obj.Id);
                MySqlDataReader DataReader = cmdItemData.ExecuteReader();
                if (DataReader.Read())
                {
                    // The reader is closed before either throw in this branch, leaving the
                    // connection free for another command.
                    long CurentConcurrencyId = DataReader.GetInt32(0);
                    DataReader.Close();
                    if (CurentConcurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou o grupo de avaliação enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de grupo de avaliação.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de grupo de avaliação. Grupo de avaliação não encontrado.");
                }
            }
        }
    }
}

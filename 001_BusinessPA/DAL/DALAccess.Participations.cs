/*
 * Stores evaluations, evaluation groups, participations, non-user participants and permissions in
 * an OLE DB database, with the code written for the Access SQL dialect. Every command runs on the
 * shared Manager.Connection and Manager.Transaction. This class neither commits nor rolls back, so
 * a failure partway through a batch leaves rollback to the owner of that transaction. Evaluation,
 * permission, participation and non-user rows keep a few searchable columns plus a Data column
 * that holds a serialized copy of a data object. Inserts write a ConcurrencyId column counter.
 * Updates only match a row whose counter equals the one the caller read, and they raise it, so a
 * zero-row update is re-read to tell a concurrent edit from a missing row.
 */
using System;
using MineRex;
using Csla;
using System.Data.OleDb;
using BusinessPA.BusObjects;
using Csla.Data;
using Csla.Validation;
using System.Windows;
using System.Data;
using System.Windows.Controls;

namespace BusinessPA.DAL
{
    internal partial class DALAccess : IDALPA
    {
        #region Insert

        /// <summary>
        /// Insere uma avaliação
        /// </summary>
        /// <param name="obj">Avaliação</param>
        public void Insert_EVAL(EVAL obj)
        {
            // The OleDb provider binds parameters by position, not by name, so the AddWithValue
            // calls below must follow the order of the placeholders in this VALUES list.
            // String.Format has no format items here and returns the text unchanged.
            OleDbCommand insertCommand = new OleDbCommand(String.Format("Insert INTO EVAL (Id, SCHAId, Title, Suspended, Evtor_Rpts, AutomaticUpdateSCHAData, Data, AllowSelfEvaluation, StartDate, EndDate, RefStartDate, RefEndDate, ConcurrencyId) Values (@Id, @SCHAId, @Title, @Suspended, @Evtor_Rpts, @AutomaticUpdateSCHAData, @Data, @AllowSelfEvaluation, @StartDate, @EndDate, @RefStartDate, @RefEndDate, @ConcurrencyId)"), Manager.Connection, Manager.Transaction);

            // This EVALData copy is what gets serialized into the Data column. Its dates are
            // converted to UTC and its ConcurrencyId is fixed at -1, so the blob never holds the
            // live counter; only the ConcurrencyId column does.
            EVALData data = new EVALData()
            {
                AllowSelfEvaluation = obj.AllowSelfEvaluation,
                AutomaticUpdateSCHAData = obj.AutomaticUpdateSCHAData,
                ConcurrencyId = -1,
                SCHAId = obj.SCHAId,
                SchemaData = obj.SchemaData,
                CreationDate = obj.CreationDate.HasValue ? obj.CreationDate.Value.ToUniversalTime() : obj.CreationDate,
                CreatorId = obj.CreatorId,
                Creator = obj.Creator,
                CreatorCode = obj.CreatorCode,
                Description = obj.Description,
                Id = obj.Id,
                LastEditionDate = obj.LastEditionDate.HasValue ? obj.LastEditionDate.Value.ToUniversalTime() : obj.LastEditionDate,
                LastEditor = obj.LastEditor,
                LastEditorCode = obj.LastEditorCode,
                Title = obj.Title,
                // Ajusta o Reference Time
                RefEndDate = obj.RefEndDate.HasValue ? obj.RefEndDate.Value.ToUniversalTime() : obj.RefEndDate,
                // Ajusta o Reference Time
                RefStartDate = obj.RefStartDate.HasValue ? obj.RefStartDate.Value.ToUniversalTime() : obj.RefStartDate,
                // Ajusta o Reference Time
                StartDate = obj.StartDate.HasValue ? obj.StartDate.Value.ToUniversalTime() : obj.StartDate,
                // Ajusta o Reference Time
                EndDate = obj.EndDate.HasValue ? obj.EndDate.Value.ToUniversalTime() : obj.EndDate,
                LiberateEvaluatorReports = obj.LiberateEvaluatorReports,
                Suspended = obj.Suspended
            };

            insertCommand.Parameters.AddWithValue("@Id", data.Id);
            insertCommand.Parameters.AddWithValue("@SCHAId", data.SCHAId);
            insertCommand.Parameters.AddWithValue("@Title", data.Title);
            insertCommand.Parameters.AddWithValue("@Suspended", data.Suspended);
            insertCommand.Parameters.AddWithValue("@Evtor_Rpts", data.LiberateEvaluatorReports);
            insertCommand.Parameters.AddWithValue("@AutomaticUpdateSCHAData", data.AutomaticUpdateSCHAData);
            // Serializa os dados do EVALData
            insertCommand.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            insertCommand.Parameters.AddWithValue("@AllowSelfEvaluation", data.AllowSelfEvaluation);
            // StartDate and EndDate are optional, and a null date is written as DBNull. A non-null
            // date already has Kind Utc from the conversion above, so this second ToUniversalTime
            // leaves it unchanged.
            if (data.StartDate.HasValue)
            {
                insertCommand.Parameters.AddWithValue("@StartDate", data.StartDate.Value.ToUniversalTime());
            }
            else
            {
                insertCommand.Parameters.AddWithValue("@StartDate", DBNull.Value);
            }
            if (data.EndDate.HasValue)
            {
                insertCommand.Parameters.AddWithValue("@EndDate", data.EndDate.Value.ToUniversalTime());
            }
            else
            {
                insertCommand.Parameters.AddWithValue("@EndDate", DBNull.Value);
            }
            // Unlike the start and end dates, the reference dates have no null branch.
            // RefStartDate and RefEndDate must both have values, or Nullable.Value throws
            // InvalidOperationException before anything is written.
            insertCommand.Parameters.AddWithValue("@RefStartDate", data.RefStartDate.Value.ToUniversalTime());
            insertCommand.Parameters.AddWithValue("@RefEndDate", data.RefEndDate.Value.ToUniversalTime());
            // The stored counter is one above the incoming one. For example, an object holding
            // ConcurrencyId 0 is written with 1, and a later update must present 1 to match.
            insertCommand.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            // ExecuteNonQuery returns the number of inserted rows. Zero means nothing was written,
            // and that becomes an exception naming the evaluation title.
            if (insertCommand.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de avaliação." + Environment.NewLine + "Avaliação: " + obj.Title);
            }
        }

        #endregion

        #region Update

        /// <summary>
        /// Saves a permission under optimistic concurrency: the PG row changes only if its
        /// ConcurrencyId still equals obj.ConcurrencyId, and the SQL itself adds one to the
        /// counter. GI gets its own column beside the serialized PermissionData, whose
        /// ConcurrencyId is -1.
        /// </summary>
        public void Update_Permission(Permission obj)
        {
            // Cria os dados a serem persistidos
            PermissionData data = new PermissionData()
            {
                ConcurrencyId = -1,
                EntityName = obj.EntityName,
                EntityType = obj.EntityType,
                GI = obj.GI,
                GroupName = obj.GroupName,
                Id = obj.Id,
                InstanceId = obj.InstanceId,
                MemberName = obj.MemberName,
                PermissionTypes = obj.PermissionTypes
            };

            // Realiza o update
            OleDbCommand editCommand = new OleDbCommand("UPDATE PG Set GI=@GI,Data=@Data, ConcurrencyId=ConcurrencyId+1 Where ConcurrencyId=@ConcurrencyId And Id=@Id", Manager.Connection, Manager.Transaction);
            // Parameters go in the order GI, Data, ConcurrencyId, Id, which mirrors the
            // placeholders in the SQL, because binding is positional.
            editCommand.Parameters.AddWithValue("@GI", data.GI);
            editCommand.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            // This is the counter the caller read, not an incremented one; the SQL does the
            // increment.
            editCommand.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            editCommand.Parameters.AddWithValue("@Id", data.Id);

            // Testa o retorno
            if (editCommand.ExecuteNonQuery() == 0)
            {
                // Faz uma consulta da permissão
                OleDbCommand readCommand = new OleDbCommand("Select ConcurrencyId From PG Where Id=@Id", Manager.Connection, Manager.Transaction);
                readCommand.Parameters.AddWithValue("@Id", obj.Id);
                // Zero rows updated can have several causes, and re-reading the counter tells them
                // apart. Example: the caller holds 3, but another save moved the row to 4, so 4 !=
                // 3 and the concurrent-edit message is thrown. If the row still holds 3, the
                // failure is reported as unknown.
                OleDbDataReader r = readCommand.ExecuteReader();
                if (r.Read())
                {
                    // GetInt32 expects ConcurrencyId to be a 32-bit integer column. The reader is
                    // closed before either exception below is thrown.
                    int cit = r.GetInt32(0);
                    r.Close();
                    if (cit != obj.ConcurrencyId)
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
                    // No PG row has this Id any more, so the update had nothing to match.
                    throw new Exception("Erro na atualização de permissão. Permissão não encontrada.");
                }
            }
        }

        #endregion

        #region Delete

        /// <summary>
        /// Removes the EVAL row with this Id; the statement touches only the EVAL table. An Id that
        /// matches nothing deletes zero rows without any error, because the count is not checked.
        /// </summary>
        public void Delete_EVAL(string EVALId)
        {
            OleDbCommand deleteParticipationsCommand = new OleDbCommand("DELETE * FROM EVAL WHERE Id = @EVALId", Manager.Connection, Manager.Transaction);
            deleteParticipationsCommand.Parameters.AddWithValue("@EVALId", EVALId);
            // Executa sem verificar nada
            deleteParticipationsCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes one EvalGroup row, reading only obj.Id from the object; an unmatched Id is
        /// silently ignored.
        /// </summary>
        public void Delete_EvalGroup(BusinessPA.BusObjects.EvalGroup obj)
        {
            OleDbCommand deleteEvalGroupCommand = new OleDbCommand("DELETE * FROM EvalGroup WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            deleteEvalGroupCommand.Parameters.AddWithValue("@Id", obj.Id);
            // Executa sem verificar nada
            deleteEvalGroupCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the units one by one, then runs a single cleanup afterwards instead of once per
        /// unit; an empty array deletes nothing but still runs the cleanup. The cleanup clears
        /// UnidadeAdministrativa on every USER row whose value is not among the unit Ids that still
        /// exist and are referenced by some user, which catches users pointing at a unit just
        /// deleted. Users whose unit is already null stay as they are, since NULL NOT IN (...) is
        /// never true.
        /// </summary>
        public void Delete_MultipleUnidadesAdministrativas(string[] objIds)
        {
            // Deleta cada objeto
            foreach (string individualObjId in objIds)
            {
                // Each Id gets its own command on the shared transaction. An exception on one Id
                // leaves the later Ids unprocessed and the cleanup unrun.
                OleDbCommand deleteObjCommand = new OleDbCommand("DELETE * FROM UnidadeAdministrativa WHERE Id = @Id", Manager.Connection, Manager.Transaction);
                deleteObjCommand.Parameters.AddWithValue("@Id", individualObjId);
                deleteObjCommand.ExecuteNonQuery();
            }
            // Atualiza a unidade dos objetos que foram afetados
            OleDbCommand updateUserUnidade = new OleDbCommand("UPDATE [USER] SET UnidadeAdministrativa = null WHERE UnidadeAdministrativa NOT IN (Select UA.Id FROM UnidadeAdministrativa As UA , [USER] WHERE UA.Id =  [USER].UnidadeAdministrativa)", Manager.Connection, Manager.Transaction);
            // Executa sem verificar nada
            updateUserUnidade.ExecuteNonQuery();
        }

        /// <summary>
        /// Delegates to Delete_User for each Id in array order; an exception stops the loop with
        /// the earlier Ids already processed in the shared transaction.
        /// </summary>
        public void Delete_MultipleUsers(string[] objIds)
        {
            foreach (string individualObjId in objIds)
            {
                Delete_User(individualObjId);
            }
        }

        /// <summary>
        /// Same pattern as Delete_MultipleUsers, delegating each Id to Delete_USERGROUP in array
        /// order.
        /// </summary>
        public void Delete_MultipleUSERGROUPs(string[] objIds)
        {
            foreach (string individualObjId in objIds)
            {
                Delete_USERGROUP(individualObjId);
            }
        }

        /// <summary>
        /// For each non-user Id, deletes the participant row first. When removeFromThisEvalId is
        /// not null or blank by Util.IsNullOrBlank, it also deletes that participant's
        /// participations in that one evaluation. Participations in other evaluations are left in
        /// place by this method.
        /// </summary>
        public void Delete_MultipleNonUsers(string[] objIds, string removeFromThisEvalId)
        {
            foreach (string individualObjId in objIds)
            {
                Delete_NonUserParticipant(individualObjId);
                // Opcionalmente remove o participante de nao usuarios da avaliação
                if (!Util.IsNullOrBlank(removeFromThisEvalId))
                {
                    // Remove qualquer participação que o não usuário possa ter na avaliação
                    Delete_NonUserParticipations(individualObjId, removeFromThisEvalId);
                }
            }
        }

        /// <summary>
        /// Uses Access's DELETE P.* with an INNER JOIN so only Participation rows are removed. A
        /// row goes when its NonUserParticipantId matches and its EvalGroupId belongs to a group
        /// whose EvalId matches. Example: a non-user with participations in groups of evaluations A
        /// and B, called with A, loses only the A rows.
        /// </summary>
        public void Delete_NonUserParticipations(string nonUserId, string evalId)
        {
            // Remove as participações de participantes não usuários
            OleDbCommand deleteObjCommand = new OleDbCommand("DELETE P.* FROM Participation As P INNER JOIN EvalGroup As E ON (P.NonUserParticipantId = @NonUserId And P.EvalGroupId = E.Id And E.EvalId=@EvalId)", Manager.Connection, Manager.Transaction);
            // NonUserId is added before EvalId because that is the order of the placeholders in
            // the ON clause.
            deleteObjCommand.Parameters.AddWithValue("@NonUserId", nonUserId);
            deleteObjCommand.Parameters.AddWithValue("@EvalId", evalId);
            deleteObjCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Single-unit form of Delete_MultipleUnidadesAdministrativas. It deletes the row, then
        /// runs the same cleanup, which sets UnidadeAdministrativa to null for users no longer
        /// pointing at a remaining unit.
        /// </summary>
        public void Delete_UnidadeAdministrativa(string objId)
        {
            // Deleta o objeto
            OleDbCommand deleteObjCommand = new OleDbCommand("DELETE * FROM UnidadeAdministrativa WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            deleteObjCommand.Parameters.AddWithValue("@Id", objId);
            deleteObjCommand.ExecuteNonQuery();
            // Atualiza a unidade dos objetos que foram afetados
            OleDbCommand updateUserUnidade = new OleDbCommand("UPDATE [USER] SET UnidadeAdministrativa = null WHERE UnidadeAdministrativa NOT IN (Select UA.Id FROM UnidadeAdministrativa As UA , [USER] WHERE UA.Id =  [USER].UnidadeAdministrativa)", Manager.Connection, Manager.Transaction);
            // Executa sem verificar nada
            updateUserUnidade.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes one Participation row by Id; the row count is not checked, so an unknown Id does
        /// nothing.
        /// </summary>
        public void Delete_Participation(string objId)
        {
            // Deleta o objeto
            OleDbCommand deleteObjCommand = new OleDbCommand("DELETE * FROM Participation WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            deleteObjCommand.Parameters.AddWithValue("@Id", objId);
            deleteObjCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes only the NonUserParticipant row. Its participations are removed separately by
        /// Delete_NonUserParticipations, as Delete_MultipleNonUsers does.
        /// </summary>
        public void Delete_NonUserParticipant(string objId)
        {
            // Deleta o objeto
            OleDbCommand deleteObjCommand = new OleDbCommand("DELETE * FROM NonUserParticipant WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            deleteObjCommand.Parameters.AddWithValue("@Id", objId);
            deleteObjCommand.ExecuteNonQuery();
        }

        #endregion

        #region Insert

        /// <summary>
        /// Inserts a participation from the business object. The searchable columns are written
        /// directly, and a ParticipationData copy with ConcurrencyId -1 goes into Data. UR and AE
        /// are derived from the role flags only when a user participant Id is present.
        /// </summary>
        public void Insert_Participation(Participation obj)
        {
            // Cria os dados a serem persistidos
            ParticipationData dt = new ParticipationData()
            {
                Description = obj.Description,
                AllowAutoeval = obj.AllowAutoeval,
                EvalGroupId = obj.EvalGroupId,
                ConcurrencyId = -1,
                IsAuxiliaryEvaluator = obj.IsAuxiliaryEvaluator,
                IsEvaluated = obj.IsEvaluated,
                IsEvaluator = obj.IsEvaluator,
                NonUserParticipantId = obj.NonUserParticipantId,
                UserParticipantId = obj.UserParticipantId,
                ImageBytes = obj.ImageBytes,
                Name = obj.Name,
                CustomerCode = obj.CustomerCode,
                Id = obj.Id
            };
            // Eight placeholders, bound by position; the AddWithValue calls below follow the
            // column order Id, EvalGroupId, NonUserParticipantId, UserParticipantId, UR, AE, Data,
            // ConcurrencyId.
            OleDbCommand insertCommand = new OleDbCommand(String.Format("Insert INTO Participation (Id,EvalGroupId,NonUserParticipantId,UserParticipantId,UR,AE,Data,ConcurrencyId) Values (@Id,@EvalGroupId,@NonUserParticipantId,@UserParticipantId, @UR, @AE, @Data,@ConcurrencyId)"), Manager.Connection, Manager.Transaction);
            insertCommand.Parameters.AddWithValue("@Id", dt.Id);
            insertCommand.Parameters.AddWithValue("@EvalGroupId", dt.EvalGroupId);
            // A null or empty participant Id is stored as DBNull rather than as an empty string.
            if (!String.IsNullOrEmpty(dt.NonUserParticipantId))
            {
                insertCommand.Parameters.AddWithValue("@NonUserParticipantId", dt.NonUserParticipantId);
            }
            else
            {
                insertCommand.Parameters.AddWithValue("@NonUserParticipantId", DBNull.Value);
            }
            if (!String.IsNullOrEmpty(dt.UserParticipantId))
            {
                // The flags are checked in priority order, Evaluator, then AuxiliaryEvaluator,
                // then AllowAutoeval, and the first true flag decides. Example: IsEvaluator and
                // AllowAutoeval both true give UR = Evaluator and AE = false; only a participant
                // with neither evaluator flag but AllowAutoeval set gets UR = Evaluated and AE =
                // true.
                insertCommand.Parameters.AddWithValue("@UserParticipantId", dt.UserParticipantId);
                // Atualiza corretamente os campos UR e AE
                if (obj.IsEvaluator)
                {
                    insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.Evaluator);
                    insertCommand.Parameters.AddWithValue("@AE", false);
                }
                else
                    if (obj.IsAuxiliaryEvaluator)
                    {
                        insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.AuxiliaryEvaluator);
                        insertCommand.Parameters.AddWithValue("@AE", false);
                    }
                    else
                        if (obj.AllowAutoeval)
                        {
                            insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.Evaluated);
                            insertCommand.Parameters.AddWithValue("@AE", true);
                        }
                        else
                        {
                            insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.None);
                            insertCommand.Parameters.AddWithValue("@AE", false);
                        }
            }
            else
            {
                // Participations without a user Id are stored with role None and AE false,
                // whatever their flags say.
                insertCommand.Parameters.AddWithValue("@UserParticipantId", DBNull.Value);
                insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.None);
                insertCommand.Parameters.AddWithValue("@AE", false);
            }
            // Serializa os dados do ParticipationData
            insertCommand.Parameters.AddWithValue("@Data", Util.SerializeObject(dt));
            // Faz um refresh no CIT
            insertCommand.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            // Zero inserted rows is reported with the participant's customer code and name.
            if (insertCommand.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participação." + Environment.NewLine + "Participante: " + obj.CustomerCode + " " + obj.Name);
            }
        }

        /// <summary>
        /// Inserts a NonUserParticipant from a data object that is already built. Unlike
        /// Insert_NonUserParticipant, it serializes the object as given, including whatever
        /// ConcurrencyId it carries, and writes that value plus one to the column.
        /// </summary>
        private void Insert_NonUserParticipantData(NonUserParticipantData data)
        {
            OleDbCommand insertCommand = new OleDbCommand(String.Format("Insert INTO NonUserParticipant (Id,EvalId,CustomerCode, Data,ConcurrencyId) Values (@Id,@EvalId,@CustomerCode, @Data,@ConcurrencyId)"), Manager.Connection, Manager.Transaction);
            insertCommand.Parameters.AddWithValue("@Id", data.Id);
            insertCommand.Parameters.AddWithValue("@EvalId", data.EvalId);
            insertCommand.Parameters.AddWithValue("@CustomerCode", data.CustomerCode);
            // Serializa os dados do NonUserParticipantData
            insertCommand.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            insertCommand.Parameters.AddWithValue("@ConcurrencyId", data.ConcurrencyId + 1);

            if (insertCommand.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participante não usuário." + Environment.NewLine + "Participante: " + data.CustomerCode + " " + data.Name);
            }
        }

        /// <summary>
        /// Builds NonUserParticipantData from the business object with ConcurrencyId -1 for the
        /// Data blob. EvalId and CustomerCode also get their own columns, and the column counter
        /// becomes obj.ConcurrencyId + 1.
        /// </summary>
        public void Insert_NonUserParticipant(NonUserParticipant obj)
        {
            NonUserParticipantData data = new NonUserParticipantData()
            {
                EvalId = obj.EvalId,
                ConcurrencyId = -1,
                CustomerCode = obj.CustomerCode,
                ImageBytes = obj.ImageBytes,
                Name = obj.Name,
                Description = obj.Description,
                Id = obj.Id
            };
            OleDbCommand insertCommand = new OleDbCommand(String.Format("Insert INTO NonUserParticipant (Id,EvalId,CustomerCode, Data,ConcurrencyId) Values (@Id,@EvalId,@CustomerCode, @Data,@ConcurrencyId)"), Manager.Connection, Manager.Transaction);
            insertCommand.Parameters.AddWithValue("@Id", data.Id);
            insertCommand.Parameters.AddWithValue("@EvalId", data.EvalId);
            insertCommand.Parameters.AddWithValue("@CustomerCode", data.CustomerCode);
            // Serializa os dados do NonUserParticipantData
            insertCommand.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            insertCommand.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            if (insertCommand.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participante não usuário." + Environment.NewLine + "Participante: " + obj.CustomerCode + " " + obj.Name);
            }
        }

        /// <summary>
        /// Writes an evaluation group together with its children: the group row first, then each
        /// participation, then each denied evaluation factor, all on the same transaction. The
        /// group's counter is fixed at 1. An exception partway leaves the rows written so far
        /// inside the transaction for its owner to commit or roll back.
        /// </summary>
        public void Insert_EvalGroupData(EvalGroupData data)
        {
            OleDbCommand insertCommand = new OleDbCommand("Insert Into EvalGroup (Id,EvalId,ParentGroupId,Title,Description,AllowAutoeval,ConcurrencyId) Values(@Id, @EvalId,@ParentGroupId, @Title, @Description, @AllowAutoeval, @ConcurrencyId)", Manager.Connection, Manager.Transaction);
            insertCommand.Parameters.AddWithValue("@Id", data.Id);
            insertCommand.Parameters.AddWithValue("@EvalId", data.EvalId);
            // A null or empty ParentGroupId is stored as DBNull; a non-empty one is stored as
            // given.
            if (String.IsNullOrEmpty(data.ParentGroupId))
            {
                insertCommand.Parameters.AddWithValue("@ParentGroupId", DBNull.Value);
            }
            else
            {
                insertCommand.Parameters.AddWithValue("@ParentGroupId", data.ParentGroupId);
            }
            insertCommand.Parameters.AddWithValue("@Title", data.Title);
            insertCommand.Parameters.AddWithValue("@Description", data.Description);
            insertCommand.Parameters.AddWithValue("@AllowAutoeval", data.AllowAutoeval);
            insertCommand.Parameters.AddWithValue("@ConcurrencyId", 1);

            // Children are only inserted after the group insert succeeds; participations reference
            // the group through their EvalGroupId.
            if (insertCommand.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de grupo de avaliação." + Environment.NewLine + "Grupo: " + data.Title);
            }
            // Grava as participações inclusas
            foreach (ParticipationData pd in data.Participations)
            {
                // Insert_ParticipationData resets each item's ConcurrencyId to -1 before
                // serializing it and stores column counter 1. An empty collection just skips its
                // loop, but a null one makes foreach throw NullReferenceException.
                Insert_ParticipationData(pd);
            }
            // Grava os fatores de avaliação negados
            foreach (DeniedAVFData dd in data.DeniedAVFs)
            {
                // Insert_DeniedAVFData chooses the target table from each item's EvalGroupDenied
                // flag.
                Insert_DeniedAVFData(dd);
            }
        }

        #region Metodos Auxiliares Insert

        /// <summary>
        /// Helper for Insert_EvalGroupData. It uses the same column mapping and role rules as
        /// Insert_Participation but takes the data object directly. It sets the object's
        /// ConcurrencyId to -1, so the blob holds -1, and writes a fixed column counter of 1
        /// instead of incrementing an incoming value.
        /// </summary>
        private void Insert_ParticipationData(ParticipationData pd)
        {
            OleDbCommand insertCommand = new OleDbCommand(String.Format("Insert INTO Participation (Id,EvalGroupId,NonUserParticipantId,UserParticipantId,UR,AE,Data,ConcurrencyId) Values (@Id,@EvalGroupId,@NonUserParticipantId,@UserParticipantId, @UR, @AE, @Data,@ConcurrencyId)"), Manager.Connection, Manager.Transaction);
            insertCommand.Parameters.AddWithValue("@Id", pd.Id);
            insertCommand.Parameters.AddWithValue("@EvalGroupId", pd.EvalGroupId);
            // This must run before the SerializeObject call further down; otherwise the blob would
            // keep the object's previous counter.
            pd.ConcurrencyId = -1;
            if (!string.IsNullOrEmpty(pd.NonUserParticipantId))
            {
                insertCommand.Parameters.AddWithValue("@NonUserParticipantId", pd.NonUserParticipantId);
            }
            else
            {
                insertCommand.Parameters.AddWithValue("@NonUserParticipantId", DBNull.Value);
            }
            if (!string.IsNullOrEmpty(pd.UserParticipantId))
            {
                // Same priority as on the other insert: Evaluator, then AuxiliaryEvaluator, then
                // AllowAutoeval, with AE true only in the AllowAutoeval case.
                insertCommand.Parameters.AddWithValue("@UserParticipantId", pd.UserParticipantId);
                // Atualiza corretamente os campos UR e AE
                if (pd.IsEvaluator)
                {
                    insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.Evaluator);
                    insertCommand.Parameters.AddWithValue("@AE", false);
                }
                else
                    if (pd.IsAuxiliaryEvaluator)
                    {
                        insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.AuxiliaryEvaluator);
                        insertCommand.Parameters.AddWithValue("@AE", false);
                    }
                    else
                        if (pd.AllowAutoeval)
                        {
                            insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.Evaluated);
                            insertCommand.Parameters.AddWithValue("@AE", true);
                        }
                        else
                        {
                            insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.None);
                            insertCommand.Parameters.AddWithValue("@AE", false);
                        }
            }
            else
            {
                // Without a user Id, the role is None and AE is false, regardless of the flags on
                // pd.
                insertCommand.Parameters.AddWithValue("@UserParticipantId", DBNull.Value);
                insertCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.None);
                insertCommand.Parameters.AddWithValue("@AE", false);
            }
            insertCommand.Parameters.AddWithValue("@Data", Util.SerializeObject(pd));
            // A participation written here starts at counter 1, which is the value
            // Update_Participation must later present to match the row.
            insertCommand.Parameters.AddWithValue("@ConcurrencyId", 1);
            if (insertCommand.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participação." + Environment.NewLine + "Participante: " + pd.CustomerCode + " " + pd.Name);
            }
        }

        /// <summary>
        /// Writes one denied evaluation factor. EvalGroupDenied selects DeniedAVFEG, otherwise
        /// DeniedAVF. Both statements take the same four columns in the same order, so the
        /// parameters below serve either one.
        /// </summary>
        private void Insert_DeniedAVFData(DeniedAVFData data)
        {
            OleDbCommand insertCommand = null;
            if (data.EvalGroupDenied)
            {
                insertCommand = new OleDbCommand("Insert INTO DeniedAVFEG (Id,ObjectId, AVFId, ConcurrencyId) Values (@Id,@ObjectId, @AVFId, @ConcurrencyId)", Manager.Connection, Manager.Transaction); ;
            }
            else
            {
                insertCommand = new OleDbCommand("Insert INTO DeniedAVF (Id,ObjectId, AVFId, ConcurrencyId) Values (@Id,@ObjectId, @AVFId, @ConcurrencyId)", Manager.Connection, Manager.Transaction);
            }
            insertCommand.Parameters.AddWithValue("@Id", data.Id);
            insertCommand.Parameters.AddWithValue("@ObjectId", data.ObjectId);
            insertCommand.Parameters.AddWithValue("@AVFId", data.AVFId);
            // Denied factors always start with counter 1, like the rows written by the other
            // helpers of Insert_EvalGroupData.
            insertCommand.Parameters.AddWithValue("@ConcurrencyId", 1);
            if (insertCommand.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de fator de avaliação negado.");
            }
        }

        /// <summary>
        /// Inserts a single group row without touching participations or denied factors. Unlike
        /// Insert_EvalGroupData, the counter is obj.ConcurrencyId + 1; for example, 0 becomes 1.
        /// </summary>
        public void Insert_EvalGroup(BusinessPA.BusObjects.EvalGroup obj)
        {
            OleDbCommand insertCommand = new OleDbCommand("Insert Into EvalGroup (Id,EvalId,ParentGroupId,Title,Description,AllowAutoeval,ConcurrencyId) Values(@Id, @EvalId,@ParentGroupId, @Title, @Description, @AllowAutoeval, @ConcurrencyId)", Manager.Connection, Manager.Transaction);
            insertCommand.Parameters.AddWithValue("@Id", obj.Id);
            insertCommand.Parameters.AddWithValue("@EvalId", obj.EvalId);
            // A null or empty parent is stored as DBNull, as in Insert_EvalGroupData.
            if (String.IsNullOrEmpty(obj.ParentGroupId))
            {
                insertCommand.Parameters.AddWithValue("@ParentGroupId", DBNull.Value);
            }
            else
            {
                insertCommand.Parameters.AddWithValue("@ParentGroupId", obj.ParentGroupId);
            }
            insertCommand.Parameters.AddWithValue("@Title", obj.Title);
            insertCommand.Parameters.AddWithValue("@Description", obj.Description);
            insertCommand.Parameters.AddWithValue("@AllowAutoeval", obj.AllowAutoeval);
            insertCommand.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (insertCommand.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de grupo de avaliação." + Environment.NewLine + "Grupo: " + obj.Title);
            }
        }

        #endregion

        #endregion
        #region Update

        /// <summary>
        /// Updates a group's columns only if its stored ConcurrencyId still equals
        /// obj.ConcurrencyId. On zero rows it re-reads the counter to report a concurrent edit, an
        /// unexplained failure or a missing group. ParentGroupId is cleared to DBNull when it is
        /// null or empty.
        /// </summary>
        public void Update_EvalGroup(BusinessPA.BusObjects.EvalGroup obj)
        {
            OleDbCommand updateCommand = new OleDbCommand("Update EvalGroup Set EvalId=@EvalId,ParentGroupId=@ParentGroupId, Title=@Title, Description=@Description, AllowAutoeval=@AllowAutoeval, ConcurrencyId=@ConcurrencyId + 1 Where Id=@Id And ConcurrencyId=@ConcurrencyId", Manager.Connection, Manager.Transaction);
            updateCommand.Parameters.AddWithValue("@EvalId", obj.EvalId);
            if (String.IsNullOrEmpty(obj.ParentGroupId))
            {
                updateCommand.Parameters.AddWithValue("@ParentGroupId", DBNull.Value);
            }
            else
            {
                updateCommand.Parameters.AddWithValue("@ParentGroupId", obj.ParentGroupId);
            }
            updateCommand.Parameters.AddWithValue("@Title", obj.Title);
            updateCommand.Parameters.AddWithValue("@Description", obj.Description);
            updateCommand.Parameters.AddWithValue("@AllowAutoeval", obj.AllowAutoeval);
            updateCommand.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            updateCommand.Parameters.AddWithValue("@Id", obj.Id);
            
            if (updateCommand.ExecuteNonQuery() == 0)
            {
                // Same diagnosis as for permissions: a stored counter different from
                // obj.ConcurrencyId means another save came first.
                OleDbCommand readCommand = new OleDbCommand("Select ConcurrencyId From EvalGroup Where Id=@Id", Manager.Connection, Manager.Transaction);
                readCommand.Parameters.AddWithValue("@Id", obj.Id);
                OleDbDataReader r = readCommand.ExecuteReader();
                if (r.Read())
                {
                    int cit = r.GetInt32(0);
                    r.Close();
                    if (cit != obj.ConcurrencyId)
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
                    // No EvalGroup row has this Id, so the update had nothing to match.
                    throw new Exception("Erro na atualização de grupo de avaliação. Grupo de avaliação não encontrado.");
                }
            }
        }

        /// <summary>
        /// Updates a participation from the business object. It rebuilds the ParticipationData blob
        /// with ConcurrencyId -1, recomputes UR and AE from the role flags as the insert does, and
        /// lets the SQL raise the counter by one.
        /// </summary>
        public void Update_Participation(Participation obj)
        {
            // Mapeia propriedades em objeto de dados
            ParticipationData dt = new ParticipationData()
            {
                AllowAutoeval = obj.AllowAutoeval,
                EvalGroupId = obj.EvalGroupId,
                ConcurrencyId = -1,
                Description = obj.Description,
                IsAuxiliaryEvaluator = obj.IsAuxiliaryEvaluator,
                IsEvaluated = obj.IsEvaluated,
                IsEvaluator = obj.IsEvaluator,
                NonUserParticipantId = obj.NonUserParticipantId,
                UserParticipantId = obj.UserParticipantId,
                ImageBytes = obj.ImageBytes,
                Name = obj.Name,
                CustomerCode = obj.CustomerCode,
                Id = obj.Id
            };
            // Positional binding means the parameters must follow this text: the SET values first,
            // then Id, then ConcurrencyId, matching the WHERE clause order.
            OleDbCommand updateCommand = new OleDbCommand("Update Participation Set EvalGroupId=@EvalGroupId,NonUserParticipantId=@NonUserParticipantId, UserParticipantId = @UserParticipantId, UR=@UR, AE=@AE, Data=@Data,ConcurrencyId=ConcurrencyId+1 Where Id=@Id And ConcurrencyId=@ConcurrencyId", Manager.Connection, Manager.Transaction);
            updateCommand.Parameters.AddWithValue("@EvalGroupId", dt.EvalGroupId);
            if (!String.IsNullOrEmpty(dt.NonUserParticipantId))
            {
                updateCommand.Parameters.AddWithValue("@NonUserParticipantId", dt.NonUserParticipantId);
            }
            else
            {
                updateCommand.Parameters.AddWithValue("@NonUserParticipantId", DBNull.Value);
            }
            if (!String.IsNullOrEmpty(dt.UserParticipantId))
            {
                // Recomputing UR and AE keeps them in step with the flags after a role change.
                // Example: a participant set to evaluated with AllowAutoeval, later made an
                // evaluator, goes from UR Evaluated, AE true to UR Evaluator, AE false.
                updateCommand.Parameters.AddWithValue("@UserParticipantId", dt.UserParticipantId);
                // Atualiza corretamente os campos UR e AE
                if (obj.IsEvaluator)
                {
                    updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.Evaluator);
                    updateCommand.Parameters.AddWithValue("@AE", false);
                }
                else
                    if (obj.IsAuxiliaryEvaluator)
                    {
                        updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.AuxiliaryEvaluator);
                        updateCommand.Parameters.AddWithValue("@AE", false);
                    }
                    else
                        if (obj.AllowAutoeval)
                        {
                            updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.Evaluated);
                            updateCommand.Parameters.AddWithValue("@AE", true);
                        }
                        else
                        {
                            updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.None);
                            updateCommand.Parameters.AddWithValue("@AE", false);
                        }
            }
            else
            {
                updateCommand.Parameters.AddWithValue("@UserParticipantId", DBNull.Value);
                updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.None);
                updateCommand.Parameters.AddWithValue("@AE", false);
            }
            updateCommand.Parameters.AddWithValue("@Data", Util.SerializeObject(dt));
            updateCommand.Parameters.AddWithValue("@Id", dt.Id);
            // The expected counter is the one the caller read; the row matches only if nobody
            // saved in between.
            updateCommand.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            if (updateCommand.ExecuteNonQuery() == 0)
            {
                // On zero rows, the counter is re-read: a different value means a concurrent edit,
                // the same value means an unknown failure, and no row means it was not found.
                OleDbCommand readCommand = new OleDbCommand("Select ConcurrencyId From Participation Where Id=@Id", Manager.Connection, Manager.Transaction);
                readCommand.Parameters.AddWithValue("@Id", obj.Id);
                OleDbDataReader r = readCommand.ExecuteReader();
                if (r.Read())
                {
                    int cit = r.GetInt32(0);
                    r.Close();
                    if (cit != obj.ConcurrencyId)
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

        /// <summary>
        /// Overload for an existing data object. It serializes data as it is, so the blob carries
        /// its current ConcurrencyId rather than -1. It uses Util.IsNullOrBlank, not
        /// String.IsNullOrEmpty, to decide whether a participant Id is stored or replaced by
        /// DBNull.
        /// </summary>
        public void Update_Participation(ParticipationData data)
        {
            OleDbCommand updateCommand = new OleDbCommand("Update Participation Set EvalGroupId=@EvalGroupId,NonUserParticipantId=@NonUserParticipantId, UserParticipantId = @UserParticipantId, UR=@UR, AE=@AE, Data=@Data,ConcurrencyId=ConcurrencyId+1 Where Id=@Id And ConcurrencyId=@ConcurrencyId", Manager.Connection, Manager.Transaction);
            updateCommand.Parameters.AddWithValue("@EvalGroupId", data.EvalGroupId);
            if (!Util.IsNullOrBlank(data.NonUserParticipantId))
            {
                updateCommand.Parameters.AddWithValue("@NonUserParticipantId", data.NonUserParticipantId);
            }
            else
            {
                updateCommand.Parameters.AddWithValue("@NonUserParticipantId", DBNull.Value);
            }
            if (!Util.IsNullOrBlank(data.UserParticipantId))
            {
                // Same role priority as the other overload, but read from the data object's flags.
                updateCommand.Parameters.AddWithValue("@UserParticipantId", data.UserParticipantId);
                // Atualiza corretamente os campos UR e AE
                if (data.IsEvaluator)
                {
                    updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.Evaluator);
                    updateCommand.Parameters.AddWithValue("@AE", false);
                }
                else
                    if (data.IsAuxiliaryEvaluator)
                    {
                        updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.AuxiliaryEvaluator);
                        updateCommand.Parameters.AddWithValue("@AE", false);
                    }
                    else
                        if (data.AllowAutoeval)
                        {
                            updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.Evaluated);
                            updateCommand.Parameters.AddWithValue("@AE", true);
                        }
                        else
                        {
                            updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.None);
                            updateCommand.Parameters.AddWithValue("@AE", false);
                        }
            }
            else
            {
                updateCommand.Parameters.AddWithValue("@UserParticipantId", DBNull.Value);
                updateCommand.Parameters.AddWithValue("@UR", (int)ParticipantRole.None);
                updateCommand.Parameters.AddWithValue("@AE", false);
            }
            updateCommand.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            updateCommand.Parameters.AddWithValue("@Id", data.Id);
            // data.ConcurrencyId is the expected counter, and this method does not change it.
            // Example: data holding 2 leaves the row at 3 after success, so a second call with the
            // same unchanged object matches zero rows, re-reads 3, and reports a concurrent edit.
            updateCommand.Parameters.AddWithValue("@ConcurrencyId", data.ConcurrencyId);
            if (updateCommand.ExecuteNonQuery() == 0)
            {
                // Re-reads the stored counter to choose between the concurrent-edit,
                // unknown-failure and not-found messages.
                OleDbCommand readCommand = new OleDbCommand("Select ConcurrencyId From Participation Where Id=@Id", Manager.Connection, Manager.Transaction);
                readCommand.Parameters.AddWithValue("@Id", data.Id);
                OleDbDataReader r = readCommand.ExecuteReader();
                if (r.Read())
                {
                    int cit = r.GetInt32(0);
                    r.Close();
                    if (cit != data.ConcurrencyId)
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

        #endregion

    }
}

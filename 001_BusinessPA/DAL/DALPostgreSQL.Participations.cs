/*
 * Stores evaluation schemes (SCHA), evaluations (EVAL), evaluation groups with their
 * participations and denied-factor rows, non-user participants and permission records in
 * PostgreSQL, and deletes several of these by id. Most inserts copy a business object into a
 * matching *Data object, serialize that object whole into a "Data" column, and also write a few
 * fields to their own columns for querying. Every method except the first half of Insert_SCHA runs
 * on Manager.Connection and Manager.Transaction, so the caller decides when that work commits.
 * Updates match on the row's ConcurrencyId and bump it, and re-read the row to explain a miss.
 * Batch deletes just call the single-row delete once per id.
 */
using System;
using BusinessPA; using BusinessPA.BusObjects; using System.Collections.Generic; using System.Data.Common; using Npgsql;
using System.Data; using System.Text; using MineRex; using Csla.Data;

namespace BusinessPA.DAL {

    internal partial class DALPostgreSQL : IDALPA, IDisposable
    {
        /// <summary>
        /// Inserts a scheme on a private connection and transaction that it commits itself. It then
        /// reads the generated SCHADocId back through the shared Manager connection. The commit has
        /// to come first: until then the new row is visible only on the private connection, so the
        /// Manager connection could not see it.
        /// </summary>
        public void Insert_SCHA(BusinessPA.BusObjects.SCHA obj)
        {
            NpgsqlConnection conn = null;
            NpgsqlTransaction trans = null;
            try
            {
				// Opens a fresh connection from the connection string rather than using
				// Manager.Connection. Both objects are held in locals so the catch and finally
				// blocks can clean them up.
				conn = new NpgsqlConnection(this.GetConnectionString());            
                conn.Open();
                trans = conn.BeginTransaction();
                NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("Insert INTO \"SCHA\" (\"Id\",\"SCHAName\",\"SCHAType\",\"Version\",\"Subversion\", \"Data\",\"CreatorEntityName\", \"ConcurrencyId\") Values (:Id," + 
                    ":SCHAName,:SCHAType,:Version,:Subversion, :Data,:CreatorEntityName,:ConcurrencyId)", conn, trans);
                SCHAData sdata = new SCHAData();

				// Copies NewPassword into Password on the caller's object, so the object keeps
				// that value after the call as well as storing it.
				obj.Password = obj.NewPassword;
                // The ConcurrencyId inside the serialized blob is always -1. The column value set
                // further down is the one that counts.
                sdata.ConcurrencyId = -1;
                sdata.SCHAType = obj.SCHAType;
                sdata.Version = obj.Version;
                sdata.Subversion = obj.Subversion;
				sdata.CreationDate = obj.CreationDate;
                sdata.CreatorId = obj.CreatorId;
                sdata.Creator = obj.Creator;
				sdata.CreatorCode = obj.CreatorCode;
                sdata.CreatorEntityName = obj.CreatorEntityName;
                sdata.CreatorDocumentation = obj.CreatorDocumentation;
                sdata.ParticipationsPerEvaluation = obj.ParticipationsPerEvaluation;
                sdata.EvaluationsLimit = obj.EvaluationsLimit;
                sdata.Description = obj.Description;
                sdata.Id = obj.Id;
                sdata.LastEditionDate = obj.LastEditionDate;
                sdata.LastEditor = obj.LastEditor;
                sdata.LastEditorCode = obj.LastEditorCode;
                sdata.MainEvaluatorsLimit = obj.MainEvaluatorsLimit;
                sdata.Password = obj.Password;
				sdata.PasswordAnswer = obj.PasswordAnswer;
                sdata.PasswordQuestion = obj.PasswordQuestion;
                sdata.HideFraseNotesValues = obj.HideFraseNotesValues;
                // When Registration is null the serialization is skipped, so RegistrationData
                // keeps whatever value SCHAData gives it by default.
                if (obj.Registration != null) {
                    sdata.RegistrationData = MineRex.Util.SerializeObject(obj.Registration);
                }
                sdata.ImageLinkTo = obj.ImageLinkTo;
                sdata.ImageLink = obj.ImageLink;
                sdata.RegistrationRequired=obj.RegistrationRequired;
				sdata.SCHAName=obj.SCHAName;

                cmd.Parameters.AddWithValue(":Id",sdata.Id);
                cmd.Parameters.AddWithValue(":SCHAName", sdata.SCHAName);
                cmd.Parameters.AddWithValue(":SCHAType", sdata.SCHAType);
                cmd.Parameters.AddWithValue(":Version", sdata.Version);
                cmd.Parameters.AddWithValue(":Subversion", sdata.Subversion);
                // Serializes the whole SCHAData, including RegistrationData and the password
                // fields, into one value. Only Id, name, type, versions and creator entity name
                // also get columns of their own.
                cmd.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject(sdata));
                cmd.Parameters.AddWithValue(":CreatorEntityName", sdata.CreatorEntityName);
                // Stores one more than the object's ConcurrencyId. For example, an object holding
                // 0 is written with 1.
                cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
                // An insert reports the number of rows added, so 0 means nothing was written. The
                // exception then goes to the catch block, which rolls back.
                if (cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception("Erro inderterminado na inclusão de esquema de avaliação." + System.Environment.NewLine + "Fator: " + obj.Description);
                }			
				// Setting trans to null after the commit stops the finally block from trying to
				// roll it back. Nulling conn after Dispose makes the finally block skip closing
				// it.
				trans.Commit();
				trans = null;
	            conn.Close();
				conn.Dispose();
				conn = null;

				// The insert does not supply SCHADocId, so the value is read back by Id. This
				// query runs on the Manager connection and transaction, not the private one, which
				// is already closed here.
				NpgsqlCommand cmdGet = new NpgsqlCommand("Select \"SCHADocId\" From \"SCHA\" where \"Id\"=:Id", this.Manager.Connection, this.Manager.Transaction);
                    cmdGet.CommandType = CommandType.Text;
                    cmdGet.Parameters.AddWithValue(":Id", obj.Id);  
				using (SafeDataReader sdr = new SafeDataReader(cmdGet.ExecuteReader())) {
				// No row for this Id means the id cannot be obtained, and an exception is thrown.
				// Because the insert is already committed by this point, that failure does not
				// remove the scheme row.
				if (sdr.Read()) {
					obj.SCHADocId = sdr.GetInt32("SCHADocId");
				}
				else {
					throw new Exception("Erro na obtenção de identificador para uso na documentação do esquema.");
				}
				}
            }
            catch (Exception exc)
            {
                // Rolls back only while the transaction is still pending, meaning before the
                // commit. Any error the rollback raises is swallowed so it cannot hide the
                // original exception.
                try
                {
                    if (trans != null) { trans.Rollback(); }
                }
                catch
                {
                }
                // Closes the private connection if it is still open. Setting conn to null here
                // means the finally block will not touch it again.
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn = null;
                }
                // Rethrows a new Exception with the same message and the original as its inner
                // exception, so callers still see the root cause.
                throw new Exception(exc.Message, exc);
            }
            finally
            {
				// Runs after both success and failure. After a success both trans and conn are
				// null, so this block does nothing.
				try
                {
                    if (trans != null) { trans.Rollback(); }
                }
                catch
                {
                }
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
            }
        }
        
        /// <summary>
        /// Adds an evaluation row on the shared Manager transaction. Nothing is committed here.
        /// </summary>
        public void Insert_EVAL(BusinessPA.BusObjects.EVAL obj)
        {
            NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("Insert INTO \"EVAL\" (\"Id\", \"SCHAId\", \"Title\", \"Suspended\", \"Evtor_Rpts\", \"AutomaticUpdateSCHAData\", \"Data\", \"AllowSelfEvaluation\", \"StartDate\", \"EndDate\", \"RefStartDate\",\"RefEndDate\", \"ConcurrencyId\") Values (:Id, :SCHAId, :Title, :Suspended, :Evtor_Rpts, :AutomaticUpdateSCHAData, :Data, :AllowSelfEvaluation, :StartDate, :EndDate, :RefStartDate,:RefEndDate, :ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
            EVALData data = new EVALData();

			data.AllowSelfEvaluation = obj.AllowSelfEvaluation;
            data.AutomaticUpdateSCHAData = obj.AutomaticUpdateSCHAData;
            data.ConcurrencyId = -1;
            data.SCHAId = obj.SCHAId;
            data.SchemaData = obj.SchemaData;
			data.CreationDate = obj.CreationDate;
            data.CreatorId = obj.CreatorId;
            data.Creator = obj.Creator;
			data.CreatorCode = obj.CreatorCode;
            data.Description = obj.Description;
            data.Id = obj.Id;
            data.LastEditionDate = obj.LastEditionDate;
            data.LastEditor = obj.LastEditor;
            data.LastEditorCode = obj.LastEditorCode;
            data.Title = obj.Title;
            // The four dates go through ?. so null stays null and any value is converted to UTC.
            // The StartDate/EndDate if-blocks and the ?? form on the reference dates both turn
            // null into DBNull.Value.
            data.RefEndDate = obj.RefEndDate?.ToUniversalTime();
            data.RefStartDate = obj.RefStartDate?.ToUniversalTime();
            data.StartDate = obj.StartDate?.ToUniversalTime();
            data.EndDate = obj.EndDate?.ToUniversalTime();
            // LiberateEvaluatorReports is stored in the Evtor_Rpts column, and inside the blob as
            // well.
            data.LiberateEvaluatorReports = obj.LiberateEvaluatorReports;
            data.Suspended = obj.Suspended;

            cmd.Parameters.AddWithValue(":Id", data.Id);
            cmd.Parameters.AddWithValue(":SCHAId", data.SCHAId);
            cmd.Parameters.AddWithValue(":Title", data.Title);
            cmd.Parameters.AddWithValue(":Suspended", data.Suspended);
            cmd.Parameters.AddWithValue(":Evtor_Rpts", data.LiberateEvaluatorReports);
            cmd.Parameters.AddWithValue(":AutomaticUpdateSCHAData", data.AutomaticUpdateSCHAData);
            cmd.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject(data));
            cmd.Parameters.AddWithValue(":AllowSelfEvaluation", data.AllowSelfEvaluation);
            if (data.StartDate.HasValue)
            {
                cmd.Parameters.AddWithValue(":StartDate", data.StartDate);
            }
            else
            {
                cmd.Parameters.AddWithValue(":StartDate", System.DBNull.Value);
            }
            if (data.EndDate.HasValue)
            {
                cmd.Parameters.AddWithValue(":EndDate", data.EndDate);
            }
            else
            {
                cmd.Parameters.AddWithValue(":EndDate", System.DBNull.Value);
            }
            cmd.Parameters.AddWithValue(":RefStartDate", (object)data.RefStartDate ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue(":RefEndDate", (object)data.RefEndDate ?? System.DBNull.Value);
            // As in the other inserts, the column gets the object's ConcurrencyId plus 1, while
            // the blob keeps -1.
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de avaliação." + System.Environment.NewLine + "Avaliação: " + obj.Title);
            }
        }
        
        #region "Update"
        
        /// <summary>
        /// Writes GI and a freshly serialized PermissionData into PG using optimistic concurrency.
        /// The row is changed only if its ConcurrencyId still equals the object's, and the
        /// statement then increments it in SQL.
        /// </summary>
        public void Update_Permission(BusinessPA.BusObjects.Permission obj)
        {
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

            NpgsqlCommand cmd = new NpgsqlCommand("UPDATE \"PG\" Set \"GI\"=:GI,\"Data\"=:Data, \"ConcurrencyId\"=\"ConcurrencyId\"+1 Where \"ConcurrencyId\"=:ConcurrencyId And \"Id\"=:Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":GI", data.GI);
            cmd.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject(data));
            // The object's ConcurrencyId is compared, not incremented, on this side. The database
            // does the +1 itself.
            cmd.Parameters.AddWithValue(":ConcurrencyId",obj.ConcurrencyId);
			cmd.Parameters.AddWithValue(":Id", data.Id);
            // Zero rows updated has three possible causes, so the row's current ConcurrencyId is
            // read to tell them apart. For example, object 4 with row 5 means another user changed
            // the permission. Object 4 with row 4 gives the unknown-error message. No row means
            // the permission was not found.
            if (cmd.ExecuteNonQuery() == 0)
            {
                NpgsqlCommand cmd2 = new NpgsqlCommand("Select \"ConcurrencyId\" From \"PG\" Where \"Id\"=:Id", this.Manager.Connection, this.Manager.Transaction);
                cmd2.Parameters.AddWithValue(":Id", obj.Id);
                NpgsqlDataReader dr = cmd2.ExecuteReader();
                if (dr.Read())
                {
                    int currentCount = dr.GetInt32(0);
                    // The reader is closed before throwing in this branch, so the shared
                    // connection can run later commands.
                    dr.Close();
                    if (currentCount != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou uma permissão enquanto você a editava." + System.Environment.NewLine + "Atualize seus dados e reenvie alterações.");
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
        #endregion

        #region "Delete"

        /// <summary>
        /// Deletes the evaluation row by id. The affected-row count is not checked, so an id that
        /// matches nothing passes without error.
        /// </summary>
        public void Delete_EVAL(string EVALId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"EVAL\" WHERE \"Id\" = :EVALId", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":EVALId", EVALId);
            cmd.ExecuteNonQuery();
        }

		/// <summary>
		/// Deletes a single EvalGroup row by the group object's Id. Participation and denied-factor
		/// rows are not touched here.
		/// </summary>
		public void Delete_EvalGroup(EvalGroup obj)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"EvalGroup\" WHERE \"Id\" = :Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            cmd.ExecuteNonQuery();
        }

		/// <summary>
		/// Deletes each id in order through the single-row delete. An empty array does nothing, and
		/// the first exception stops the loop, leaving the remaining ids undeleted.
		/// </summary>
		public void Delete_MultipleUnidadesAdministrativas(string[] objIds)
        {
            foreach (string objId in objIds)
            {
                Delete_UnidadeAdministrativa(objId);
            }
        }

        /// <summary>
        /// Same per-id loop as above, delegating to Delete_User.
        /// </summary>
        public void Delete_MultipleUsers(string[] objIds)
        {
            foreach (string objId in objIds)
            {
                Delete_User(objId);
            }
        }
        
        /// <summary>
        /// Same per-id loop as above, delegating to Delete_USERGROUP.
        /// </summary>
        public void Delete_MultipleUSERGROUPs(string[] objIds)
        {
            foreach (string objId in objIds)
            {
                Delete_USERGROUP(objId);
            }
        }
        
        /// <summary>
        /// For each id, deletes the non-user participant row first. Then, only when
        /// removeFromThisEvalId is not null or blank, it also deletes that participant's
        /// participations in that one evaluation.
        /// </summary>
        public void Delete_MultipleNonUsers(string[] objIds, string removeFromThisEvalId)
        {
            foreach (string objId in objIds)
            {
                Delete_NonUserParticipant(objId);
				if (!Util.IsNullOrBlank(removeFromThisEvalId))
				{
				    Delete_NonUserParticipations(objId, removeFromThisEvalId);
				}
            }
        }

        public void Delete_NonUserParticipations(string nonUserId, string evalId)
        {
            // Uses PostgreSQL's DELETE ... USING join. Only Participation rows of this non-user
            // whose EvalGroup belongs to the given evaluation are removed; participations in other
            // evaluations stay.
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"Participation\" P USING \"EvalGroup\" E WHERE (P.\"NonUserParticipantId\" = :NonUserId And P.\"EvalGroupId\" = E.\"Id\" And E.\"EvalId\"=:EvalId)", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":NonUserId", nonUserId);
			cmd.Parameters.AddWithValue(":EvalId", evalId);
            cmd.ExecuteNonQuery();
        }
		
		public void Delete_UnidadeAdministrativa(string objId)
		{
            // Clears the unit from every USER row that points to it before deleting the unit
            // itself. Doing this first means no user is left referring to a unit that no longer
            // exists.
            NpgsqlCommand cmd = new NpgsqlCommand("UPDATE \"USER\" SET \"UnidadeAdministrativa\" = null WHERE \"UnidadeAdministrativa\" = :IdUA", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":IdUA", objId);
            cmd.ExecuteNonQuery();
            NpgsqlCommand cmd1 = new NpgsqlCommand("DELETE FROM \"UnidadeAdministrativa\" WHERE \"Id\" = :Id", this.Manager.Connection, this.Manager.Transaction);
            cmd1.Parameters.AddWithValue(":Id", objId);
            cmd1.ExecuteNonQuery();
			
		}
		
        /// <summary>
        /// Deletes one participation by id. Like the other single deletes, it does not check
        /// whether a row matched.
        /// </summary>
        public void Delete_Participation(string objId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"Participation\" WHERE \"Id\" = :Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", objId);
            cmd.ExecuteNonQuery();
        }
		
		/// <summary>
		/// Deletes only the NonUserParticipant row. Delete_MultipleNonUsers calls
		/// Delete_NonUserParticipations separately to remove that participant's Participation rows
		/// in one evaluation.
		/// </summary>
		public void Delete_NonUserParticipant(string objId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"NonUserParticipant\" WHERE \"Id\" = :Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", objId);
            cmd.ExecuteNonQuery();
        }
        #endregion
		
		#region "Inserts"
		
		/// <summary>
		/// Inserts a participation built from a business object. It links either a non-user or a
		/// user participant, and any id that is null or an empty string is stored as NULL.
		/// </summary>
		public void Insert_Participation(BusinessPA.BusObjects.Participation obj)
        {
            NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("Insert INTO \"Participation\" (\"Id\",\"EvalGroupId\",\"NonUserParticipantId\",\"UserParticipantId\",\"UR\",\"AE\",\"Data\",\"ConcurrencyId\") Values (:Id,:EvalGroupId,:NonUserParticipantId,:UserParticipantId, :UR, :AE, :Data,:ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
            ParticipationData data = new ParticipationData();

            data.Description = obj.Description;				
            data.AllowAutoeval = obj.AllowAutoeval;
            data.EvalGroupId = obj.EvalGroupId;
            data.ConcurrencyId = -1;
            data.IsAuxiliaryEvaluator = obj.IsAuxiliaryEvaluator;
            data.IsEvaluated = obj.IsEvaluated;
            data.IsEvaluator = obj.IsEvaluator;
            data.NonUserParticipantId = obj.NonUserParticipantId;
            data.UserParticipantId = obj.UserParticipantId;
            data.ImageBytes = obj.ImageBytes;
            data.Name = obj.Name;
            data.CustomerCode = obj.CustomerCode;
            data.Id = obj.Id;

            cmd.Parameters.AddWithValue(":Id", data.Id);
            cmd.Parameters.AddWithValue(":EvalGroupId", data.EvalGroupId);
            if (!string.IsNullOrEmpty(data.NonUserParticipantId))
            {
                cmd.Parameters.AddWithValue(":NonUserParticipantId", data.NonUserParticipantId);
            }
            else
            {
                cmd.Parameters.AddWithValue(":NonUserParticipantId", System.DBNull.Value);
            }
            if (!string.IsNullOrEmpty(data.UserParticipantId))
            {
                cmd.Parameters.AddWithValue(":UserParticipantId", data.UserParticipantId);
                // Chooses UR from the first flag that is true, in this order: evaluator 1,
                // auxiliary evaluator 2, autoeval 3, otherwise 0. AE is true only for the autoeval
                // case. For example, IsEvaluator and AllowAutoeval both true give UR 1 and AE
                // false.
                if (obj.IsEvaluator)
                {
					cmd.Parameters.AddWithValue(":UR", 1);
                    cmd.Parameters.AddWithValue(":AE", false);
                }
                else if (obj.IsAuxiliaryEvaluator)
                {
					cmd.Parameters.AddWithValue(":UR", 2);
                    cmd.Parameters.AddWithValue(":AE", false);
                }
                else if (obj.AllowAutoeval)
                {
					cmd.Parameters.AddWithValue(":UR", 3);
                    cmd.Parameters.AddWithValue(":AE", true);
                }
                else
                {
					cmd.Parameters.AddWithValue(":UR", 0);
                    cmd.Parameters.AddWithValue(":AE", false);
                }
            }
            else
            {
                //Attention: Non User Participation
                cmd.Parameters.AddWithValue(":UserParticipantId", System.DBNull.Value);
                // When no user id is present, UR is 0 and AE is false whatever the flags say. The
                // flags still travel inside the Data blob.
                cmd.Parameters.AddWithValue(":UR", 0);
                cmd.Parameters.AddWithValue(":AE", false);
            }
            cmd.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject(data));
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participação." + System.Environment.NewLine + "Participante: " + obj.CustomerCode + " " + obj.Name);
            }
        }
		
		/// <summary>
		/// Inserts a NonUserParticipant straight from an existing data object. The blob carries the
		/// data's own ConcurrencyId, and the column gets that value plus 1.
		/// </summary>
		private void Insert_NonUserParticipantData(NonUserParticipantData data)
        {
            NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("Insert INTO \"NonUserParticipant\" (\"Id\",\"EvalId\",\"CustomerCode\", \"Data\",\"ConcurrencyId\") Values (:Id,:EvalId,:CustomerCode, :Data,:ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", data.Id);
            cmd.Parameters.AddWithValue(":EvalId", data.EvalId);
            cmd.Parameters.AddWithValue(":CustomerCode", data.CustomerCode);
            cmd.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject(data));
            cmd.Parameters.AddWithValue(":ConcurrencyId", data.ConcurrencyId + 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participante não usuário." + System.Environment.NewLine + "Participante: " + data.CustomerCode + " " + data.Name);
            }
        }


        /// <summary>
        /// Builds a NonUserParticipantData from the business object, with -1 inside the blob. It
        /// writes EvalId and CustomerCode as columns, and the column ConcurrencyId is the object's
        /// value plus 1.
        /// </summary>
        public void Insert_NonUserParticipant(BusinessPA.BusObjects.NonUserParticipant obj)
        {
            NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("Insert INTO \"NonUserParticipant\" (\"Id\",\"EvalId\",\"CustomerCode\", \"Data\",\"ConcurrencyId\") Values (:Id,:EvalId,:CustomerCode, :Data,:ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
            NonUserParticipantData data = new NonUserParticipantData();

            data.EvalId = obj.EvalId;
            data.ConcurrencyId = -1;
            data.CustomerCode = obj.CustomerCode;
            data.ImageBytes = obj.ImageBytes;
            data.Name = obj.Name;
            data.Description = obj.Description;
            data.Id = obj.Id;
            cmd.Parameters.AddWithValue(":Id", data.Id);
            cmd.Parameters.AddWithValue(":EvalId", data.EvalId);
            cmd.Parameters.AddWithValue(":CustomerCode", data.CustomerCode);
            cmd.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject(data));
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participante não usuário." + System.Environment.NewLine + "Participante: " + obj.CustomerCode + " " + obj.Name);
            }
        }
        		
        /// <summary>
        /// Inserts a group and then all of its children. Each ParticipationData and DeniedAVFData
        /// in the group's lists gets its own insert after the group row, so the children are
        /// written once the group id exists. Empty lists add nothing.
        /// </summary>
        public void Insert_EvalGroupData(EvalGroupData data)
        {
            NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("Insert Into \"EvalGroup\" (\"Id\",\"EvalId\",\"ParentGroupId\",\"Title\",\"Description\",\"AllowAutoeval\",\"ConcurrencyId\") Values(:Id, :EvalId,:ParentGroupId, :Title, :Description, :AllowAutoeval, :ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", data.Id);
            cmd.Parameters.AddWithValue(":EvalId", data.EvalId);
            // Only null or "" become NULL here, checked with string.IsNullOrEmpty.
            // Insert_EvalGroup checks with Util.IsNullOrBlank instead.
            if (string.IsNullOrEmpty(data.ParentGroupId))
            {
                cmd.Parameters.AddWithValue(":ParentGroupId", System.DBNull.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue(":ParentGroupId", data.ParentGroupId);
            }
            cmd.Parameters.AddWithValue(":Title", data.Title);
            cmd.Parameters.AddWithValue(":Description", data.Description);
            cmd.Parameters.AddWithValue(":AllowAutoeval", data.AllowAutoeval);
            // New rows from a data object always start at ConcurrencyId 1, whatever the data
            // object holds.
            cmd.Parameters.AddWithValue(":ConcurrencyId", 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de grupo de avaliação." + System.Environment.NewLine + "Grupo: " + data.Title);
            }

            foreach (ParticipationData pd in data.Participations)
            {
                Insert_ParticipationData(pd);
            }
            foreach (DeniedAVFData dd in data.DeniedAVFs)
            {
                Insert_DeniedAVFData(dd);
            }
        }

        /// <summary>
        /// Inserts one child participation of a group. It sets pd.ConcurrencyId to -1 on the
        /// caller's object before serializing, and writes 1 to the column.
        /// </summary>
        private void Insert_ParticipationData(ParticipationData pd)
        { 
            NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("Insert INTO \"Participation\" (\"Id\",\"EvalGroupId\",\"NonUserParticipantId\",\"UserParticipantId\",\"UR\",\"AE\",\"Data\",\"ConcurrencyId\") Values (:Id,:EvalGroupId,:NonUserParticipantId,:UserParticipantId, :UR, :AE, :Data,:ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", pd.Id);
            cmd.Parameters.AddWithValue(":EvalGroupId", pd.EvalGroupId);
			pd.ConcurrencyId = -1;
            if (!string.IsNullOrEmpty(pd.NonUserParticipantId))
            {
                cmd.Parameters.AddWithValue(":NonUserParticipantId", pd.NonUserParticipantId);
            }
            else
            {
                cmd.Parameters.AddWithValue(":NonUserParticipantId", System.DBNull.Value);
            }
			if (!string.IsNullOrEmpty(pd.UserParticipantId))
            {
                cmd.Parameters.AddWithValue(":UserParticipantId", pd.UserParticipantId);
                // Uses the same UR/AE precedence as Insert_Participation: evaluator 1, auxiliary
                // evaluator 2, autoeval 3 with AE true, else 0.
                if (pd.IsEvaluator)
                {
					cmd.Parameters.AddWithValue(":UR", 1);
                    cmd.Parameters.AddWithValue(":AE", false);
                }
                else if (pd.IsAuxiliaryEvaluator)
                {
					cmd.Parameters.AddWithValue(":UR", 2);
                    cmd.Parameters.AddWithValue(":AE", false);
                }
                else if (pd.AllowAutoeval)
                {
					cmd.Parameters.AddWithValue(":UR", 3);
                    cmd.Parameters.AddWithValue(":AE", true);
                }
                else
                {
					cmd.Parameters.AddWithValue(":UR", 0);
                    cmd.Parameters.AddWithValue(":AE", false);
                }
            }
            else
            {
                //Attention: Non User Participation
                cmd.Parameters.AddWithValue(":UserParticipantId", System.DBNull.Value);
                cmd.Parameters.AddWithValue(":UR", 0);
                cmd.Parameters.AddWithValue(":AE", false);
            }
            cmd.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject(pd));
            cmd.Parameters.AddWithValue(":ConcurrencyId", 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de participação." + System.Environment.NewLine + "Participante: " + pd.CustomerCode + " " + pd.Name);
            }
        }
        
        /// <summary>
        /// Writes to DeniedAVFEG when EvalGroupDenied is true and to DeniedAVF otherwise. Both
        /// tables take the same four columns, with ConcurrencyId fixed at 1.
        /// </summary>
        private void Insert_DeniedAVFData(DeniedAVFData data)
        {
            NpgsqlCommand cmd;
            if (data.EvalGroupDenied)
            {
                cmd = new Npgsql.NpgsqlCommand("Insert INTO \"DeniedAVFEG\" (\"Id\",\"ObjectId\", \"AVFId\", \"ConcurrencyId\") Values (:Id,:ObjectId, :AVFId, :ConcurrencyId)", Manager.Connection, Manager.Transaction);
            }
            else
            {
                cmd = new Npgsql.NpgsqlCommand("Insert INTO \"DeniedAVF\" (\"Id\",\"ObjectId\", \"AVFId\", \"ConcurrencyId\") Values (:Id,:ObjectId, :AVFId, :ConcurrencyId)", Manager.Connection, Manager.Transaction);
            }
            cmd.Parameters.AddWithValue(":Id", data.Id);
            cmd.Parameters.AddWithValue(":ObjectId", data.ObjectId);
            cmd.Parameters.AddWithValue(":AVFId", data.AVFId);
            cmd.Parameters.AddWithValue(":ConcurrencyId", 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de fator de avaliação negado.");
            }
        }
        
        /// <summary>
        /// Inserts a single group from a business object. Unlike Insert_EvalGroupData, it writes no
        /// participations or denied factors, and it stores ConcurrencyId + 1 rather than a fixed 1.
        /// </summary>
        public void Insert_EvalGroup(BusinessPA.BusObjects.EvalGroup obj)
        {
            NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("Insert Into \"EvalGroup\" (\"Id\",\"EvalId\",\"ParentGroupId\",\"Title\",\"Description\",\"AllowAutoeval\",\"ConcurrencyId\") Values(:Id, :EvalId,:ParentGroupId, :Title, :Description, :AllowAutoeval, :ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            cmd.Parameters.AddWithValue(":EvalId", obj.EvalId);
            if (Util.IsNullOrBlank(obj.ParentGroupId))
            {
                cmd.Parameters.AddWithValue(":ParentGroupId", System.DBNull.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue(":ParentGroupId", obj.ParentGroupId);
            }
            cmd.Parameters.AddWithValue(":Title", obj.Title);
            cmd.Parameters.AddWithValue(":Description", obj.Description);
            cmd.Parameters.AddWithValue(":AllowAutoeval", obj.AllowAutoeval);
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de grupo de avaliação." + System.Environment.NewLine + "Grupo: " + obj.Title);
            }
        }
        
		#endregion
		
		#region "Updates"
		/// <summary>
		/// Rewrites every column of the group only when the stored ConcurrencyId equals the
		/// object's. In the same statement it sets the column to that value plus 1, so an object at
		/// 3 leaves the row at 4.
		/// </summary>
		public void Update_EvalGroup(BusinessPA.BusObjects.EvalGroup obj)
        {
			NpgsqlCommand cmd = new Npgsql.NpgsqlCommand("Update \"EvalGroup\" Set \"EvalId\"=:EvalId,\"ParentGroupId\"=:ParentGroupId, \"Title\"=:Title, \"Description\"=:Description,\"AllowAutoeval\"=:AllowAutoeval, \"ConcurrencyId\"=:ConcurrencyId + 1 Where \"Id\"=:Id And \"ConcurrencyId\"=:ConcurrencyId", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":EvalId", obj.EvalId);
            if (MineRex.Util.IsNullOrBlank(obj.ParentGroupId))
            {
                cmd.Parameters.AddWithValue(":ParentGroupId", System.DBNull.Value);
            }
            else
            {
                cmd.Parameters.AddWithValue(":ParentGroupId", obj.ParentGroupId);
            }
            cmd.Parameters.AddWithValue(":Title", obj.Title);
            cmd.Parameters.AddWithValue(":Description", obj.Description);
            cmd.Parameters.AddWithValue(":AllowAutoeval", obj.AllowAutoeval);
			cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            // On zero rows updated, the current ConcurrencyId is re-read to choose between three
            // messages: a different value means another user changed the group, an equal value
            // gives the unknown error, and a missing row means the group was not found.
            if (cmd.ExecuteNonQuery() == 0)
            {
                NpgsqlCommand cmd2 = new NpgsqlCommand("Select \"ConcurrencyId\" From \"EvalGroup\" Where \"Id\"=:Id", this.Manager.Connection, this.Manager.Transaction);
                cmd2.Parameters.AddWithValue(":Id", obj.Id);
                NpgsqlDataReader dr = cmd2.ExecuteReader();
                if (dr.Read())
                {
                    int currentCount = dr.GetInt32(0);
                    dr.Close();
                    if (currentCount != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou o grupo de avaliação enquanto você o editava." + System.Environment.NewLine + "Atualize seus dados e reenvie alterações.");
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
		#endregion

    }
}

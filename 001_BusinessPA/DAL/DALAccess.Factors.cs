/*
 * Persists AVF records, their AVFFR phrase records, AVFFRNT grade rows, AVFFRNTUSE grade uses,
 * user records and the root administrative unit. Every command runs on Manager's connection and
 * transaction. Updates share one optimistic-concurrency pattern. The UPDATE matches both Id and
 * the caller's ConcurrencyId and raises the counter by one. When no row changes, a follow-up
 * SELECT tells a conflicting edit apart from a missing row. Several tables keep their fields in a
 * serialized Data column, so readers deserialize it and then take ConcurrencyId from the column.
 * Writes to grade uses first delete other rows that share the same group, evaluator, evaluated and
 * AVF key, so each such combination ends with a single row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using Csla;
using Csla.Data;
using MineRex;
using System.Linq.Expressions;
using BusinessPA.BusObjects;

namespace BusinessPA.DAL
{
	internal partial class DALAccess : IDALPA, IDisposable
	{
		#region IDAL Members


        /// <summary>
        /// Writes the user row under optimistic concurrency. Only when that succeeds does it copy
        /// the user's image, name and customer code into every Participation record of the same
        /// user. As a side effect, obj.Password is replaced by obj.NewPassword before hashing, so
        /// the caller's object ends up holding the new password value.
        /// </summary>
        public void Update_User(User obj)
        {
            // The serialized copy is built with ConcurrencyId -1. The readers in this class
            // overwrite ConcurrencyId with the ConcurrencyId column after deserializing, so the
            // column value is the one later compared in the WHERE clause.
            UserData data = new UserData();
            data.Active = obj.Active;
            data.ConcurrencyId = -1;
            data.CustomerCode = obj.CustomerCode;
            data.Id = obj.Id;
            data.ImageBytes = obj.ImageBytes;
            data.IsAdmin = obj.IsAdmin;
            data.LoginId = obj.LoginId;
            data.MustChangePassword = obj.MustChangePassword;
            data.Name = obj.Name;
            data.Email = obj.Email;
            data.Password = obj.NewPassword;
            data.PasswordRecoveryAnswer = obj.PasswordRecoveryAnswer;
            data.PasswordRecoveryQuestion = obj.PasswordRecoveryQuestion;
            data.IdUnidadeAdministrativa = obj.IdUnidadeAdministrativa;

            // The WHERE clause matches only while the stored counter equals the one the caller
            // loaded, and the SET raises it by one. For example, a caller holding 4 updates a row
            // at 4 and leaves it at 5. A second caller still holding 4 then matches no row and
            // falls into the conflict branch below.
            OleDbCommand command = new OleDbCommand("Update [USER] SET LoginId=@LoginId,CustomerCode=@CustomerCode, [Password]=@Password, UnidadeAdministrativa=@UnidadeAdministrativa, Data=@Data, ConcurrencyId=@ConcurrencyId + 1 Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", Manager.Connection, Manager.Transaction);
            command.CommandType = CommandType.Text;
            // OleDb binds parameters by position rather than by name, so they are added in the
            // order their placeholders first appear in the SQL text; reordering these lines would
            // put values into the wrong columns.
            command.Parameters.AddWithValue("@LoginId", data.LoginId);
            command.Parameters.AddWithValue("@CustomerCode", data.CustomerCode);
            obj.Password = obj.NewPassword;
            // The Password column holds GetStableHashCode of the new password, the same hashing
            // GetDefaultUserIfNeeded applies when matching a login, so the two must keep using the
            // same function.
            command.Parameters.AddWithValue("@Password", obj.Password.GetStableHashCode());
            // A missing unit id is written as DBNull.Value; the cast to object lets the
            // null-coalescing expression combine the id with DBNull.
            command.Parameters.AddWithValue("@UnidadeAdministrativa", obj.IdUnidadeAdministrativa ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            command.Parameters.AddWithValue("@Id", data.Id);

            // Zero rows affected means either the counter has moved or the row no longer exists;
            // the follow-up SELECT decides which exception to throw.
            if (command.ExecuteNonQuery() == 0)
            {
                OleDbCommand command2 = new OleDbCommand("Select ConcurrencyId From [USER] Where Id=@Id", Manager.Connection, Manager.Transaction);
                command2.Parameters.AddWithValue("@Id", data.Id);
                OleDbDataReader dataReader = command2.ExecuteReader();
                if (dataReader.Read())
                {
                    // The reader is closed before throwing so it does not stay open on the shared
                    // connection.
                    Int32 concurrencyId = dataReader.GetInt32(0);
                    dataReader.Close();
                    // A different counter means another session saved first. An equal counter with
                    // no row updated has no known cause and is reported as an unknown error.
                    if (concurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou os dados do usuário enquanto você o editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    throw new Exception("Erro desconhecido na atualização de usuário.");
                }
                else
                {
                    throw new Exception("Erro na atualização de usuário. Usuário não encontrado.");
                }


            }
            else
            {
                // Reached only after a successful user update. Each Participation row of this user
                // is deserialized and refreshed with the user's image, name and customer code. It
                // takes its ConcurrencyId from the column, so the concurrency check inside
                // Update_Participation sees the current counter.
                command = new OleDbCommand("Select * From Participation Where UserParticipantId=@Id", Manager.Connection, Manager.Transaction);
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("@Id", obj.Id);
                SafeDataReader odr = new SafeDataReader(command.ExecuteReader());
                while (odr.Read())
                {
                    ParticipationData pData = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(odr.DataReader, odr.GetOrdinal("Data")));
                    pData.ImageBytes = obj.ImageBytes;
                    pData.Name = obj.Name;
                    pData.CustomerCode = obj.CustomerCode;
                    pData.ConcurrencyId = odr.GetInt32("ConcurrencyId");
                    this.Update_Participation(pData);
                }
                odr.Close();
            }
        }

		/// <summary>
		/// Saves an AVFFR phrase under the same optimistic-concurrency pattern as Update_User. Only
		/// AVFId has its own column; description, order and the unique-note flag travel inside the
		/// serialized Data blob, again with ConcurrencyId -1 in the blob.
		/// </summary>
		public void Update_AVFFR(AVFFR obj)
		{
            AVFFRData data = new AVFFRData();
            data.AVFId = obj.AVFId;
            data.ConcurrencyId = -1;
            data.Description = obj.Description;
            data.HideUniqueNoteValue = obj.HideUniqueNoteValue;
            data.Id = obj.Id;
            data.Order = obj.Order;

			OleDbCommand command = new OleDbCommand("Update AVFFR SET AVFId=@AVFId, Data=@Data, ConcurrencyId=@ConcurrencyId + 1 Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", Manager.Connection, Manager.Transaction);
			command.CommandType = CommandType.Text;
            command.Parameters.AddWithValue("@AVFId", data.AVFId);
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
			command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            command.Parameters.AddWithValue("@Id", data.Id);
			// No row updated: the stored counter is re-read to tell a concurrent edit (different
			// counter) from an unexplained failure (same counter) or a deleted phrase (no row).
			if (command.ExecuteNonQuery() == 0)
			{
				OleDbCommand command2 = new OleDbCommand("Select ConcurrencyId From AVFFR Where Id=@Id", Manager.Connection, Manager.Transaction);
				command2.Parameters.AddWithValue("@Id", data.Id);
				OleDbDataReader dataReader = command2.ExecuteReader();
				if (dataReader.Read())
				{
					Int32 concurrencyId = dataReader.GetInt32(0);
					dataReader.Close();
					if (concurrencyId != obj.ConcurrencyId)
					{
						throw new Exception("Outro usuário alterou a frase enquanto você a editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
					}
					else
					{
						throw new Exception("Erro desconhecido na atualização de frase de fator de avaliação.");
					}
				}
				else
				{
					throw new Exception("Erro na atualização de frase de fator de avaliação. Frase não encontrada.");
				}
			}
		}

		/// <summary>
		/// Loads the unit flagged IsRoot and whether it has children. The subquery picks any unit
		/// whose IdPai points at this one, but skips units whose IdPai equals their own Id, so a
		/// root that refers to itself is not counted as its own child. If several rows are flagged
		/// IsRoot, each read overwrites the same object and the last one wins.
		/// </summary>
		public UnidadeAdministrativaData GetUnidadeAdministrativaRaiz()
		{
            OleDbCommand command = new OleDbCommand("Select U.*, (Select TOP 1 U2.Id From UnidadeAdministrativa As U2 WHERE U2.IdPai = U.Id And U2.IdPai <> U2.Id) As UnidadeFilha From UnidadeAdministrativa As U WHERE U.IsRoot", Manager.Connection, Manager.Transaction);
            SafeDataReader odr = new SafeDataReader(command.ExecuteReader());
            UnidadeAdministrativaData data = new UnidadeAdministrativaData();
            while (odr.Read())
            {
                data.Id = odr.GetString("Id");
                data.IdPai = odr.GetString("IdPai");
                data.Nome = odr.GetString("Nome");
                data.IsRoot = odr.GetBoolean("IsRoot");
                data.ConcurrencyId = odr.GetInt32("ConcurrencyId");
                // SafeDataReader returns an empty string for a null column, so a root with no
                // child row yields HasChildren false.
                if (String.IsNullOrEmpty(odr.GetString("UnidadeFilha")))
                {
                    data.HasChildren = false;
                }
                else
                {
                    data.HasChildren = true;
                }
            }
            odr.Close();
            

            // An empty Id means no IsRoot row was read, and the method returns null instead of an
            // empty object.
            if (!String.IsNullOrEmpty(data.Id))
            {
                return data;
            }

            return null;
		}

        /// <summary>
        /// Returns the RefAVF rows linked to the given DiscAVFEXId as plain column values, in
        /// reader order; no match gives an empty array.
        /// </summary>
        public RefAVFData[] GetRefAVFS(string DiscAVFEXId)
        {
            List<RefAVFData> ret = new List<RefAVFData>();
            OleDbCommand cmd = new OleDbCommand("Select * From RefAVF Where DiscAVFEXId=@DiscAVFEXId", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@DiscAVFEXId", DiscAVFEXId);

            OleDbDataReader odr = cmd.ExecuteReader();
            while (odr.Read())
            {
                RefAVFData data = new RefAVFData();
                data.Id = odr.GetString(odr.GetOrdinal("Id"));
                data.AVFId = odr.GetString(odr.GetOrdinal("AVFId"));
                data.DiscAVFEXId = odr.GetString(odr.GetOrdinal("DiscAVFEXId"));

                ret.Add(data);
            }
            odr.Close();
            return ret.ToArray();
        }

        /// <summary>
        /// Returns the grade rows of one phrase sorted by their Order column. NT is read with
        /// GetFloat, which requires the column to hold a single-precision value, and Order with
        /// GetInt16.
        /// </summary>
        public AVFFRNTData[] GetAVFFRNTS(string AVFFRId)
        {
            List<AVFFRNTData> ret = new List<AVFFRNTData>();
            OleDbCommand cmd = new OleDbCommand("Select * From AVFFRNT Where AVFFRID=@AVFFRId ORDER BY [Order]", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@AVFFRId", AVFFRId);

            OleDbDataReader odr = cmd.ExecuteReader();
            while (odr.Read())
            {
                AVFFRNTData data = new AVFFRNTData();
                data.Id = odr.GetString(odr.GetOrdinal("Id"));
                data.AVFFRID = odr.GetString(odr.GetOrdinal("AVFFRId"));
                data.NT = odr.GetFloat(odr.GetOrdinal("NT"));
                data.Order = odr.GetInt16(odr.GetOrdinal("Order"));
                data.ConcurrencyId = odr.GetInt32(odr.GetOrdinal("ConcurrencyId"));

                ret.Add(data);
            }
            odr.Close();
            return ret.ToArray();
        }

        /// <summary>
        /// Builds lightweight summaries of the AVF rows for one SchaId, in reader order and without
        /// filtering on Active. Unlike GetAVFS, ConcurrencyId here comes from the deserialized
        /// record rather than from the column.
        /// </summary>
        public AVFInfoData[] GetAVFINFOS(String SchaId)
        {
            List<AVFInfoData> ret = new List<AVFInfoData>();
            OleDbCommand cmd = new OleDbCommand("Select Data, Active, ConcurrencyId From AVF WHERE SCHAId=@SCHAId", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@SCHAId", SchaId);

            OleDbDataReader odr = cmd.ExecuteReader();
            while (odr.Read())
            {
                AVFData data = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(odr, odr.GetOrdinal("Data")));
                int iActive = odr.GetOrdinal("Active");
                // Active is resolved in three steps. A value inside the blob wins. If the blob has
                // none, the Active column is used. If both are null, the result defaults to true.
                // For example, a null blob value with a column value of false gives false, and two
                // nulls give true.
                bool? Active = odr.IsDBNull(iActive) ? new bool?() : odr.GetBoolean(iActive);
                if (!data.Active.HasValue)
                {
                    if (Active.HasValue)
                        data.Active = Active;
                    else
                        data.Active = true;
                }
                AVFInfoData infoData = new AVFInfoData();
                infoData.Active = data.Active;
                infoData.ConcurrencyId = data.ConcurrencyId;
                infoData.Description = data.Description;
                infoData.Id = data.Id;
                infoData.Meaning = data.Meaning;

                ret.Add(infoData);
            }
            odr.Close();
            return ret.ToArray();
        }

		/// <summary>
		/// Returns the full AVF records for one SchaId, sorted by Description. Active is resolved
		/// as in GetAVFINFOS, and onlyActive optionally drops inactive ones.
		/// </summary>
		public AVFData[] GetAVFS(string SchaId, Boolean onlyActive = false)
		{
            List<AVFData> ret = new List<AVFData>();
            OleDbCommand cmd = new OleDbCommand("Select Data, Active, ConcurrencyId From AVF WHERE SCHAId=@SCHAId", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@SCHAId", SchaId);

            OleDbDataReader odr = cmd.ExecuteReader();
            while (odr.Read())
            {
                AVFData data = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(odr, odr.GetOrdinal("Data")));
                int iActive = odr.GetOrdinal("Active");
                bool? Active = odr.IsDBNull(iActive) ? new bool?() : odr.GetBoolean(iActive);
                if (!data.Active.HasValue)
                {
                    if (Active.HasValue)
                        data.Active = Active;
                    else
                        data.Active = true;
                }
                // A row is skipped only when its resolved Active is false and onlyActive is set.
                // With the default onlyActive false, every row is kept, including inactive ones.
                if(!(data.Active == false && onlyActive))
                {
                    // The column counter replaces whatever ConcurrencyId was serialized, matching
                    // what the update methods compare against.
                    data.ConcurrencyId = odr.GetInt32(odr.GetOrdinal("ConcurrencyId"));
                    ret.Add(data);
                }
                
            }
            odr.Close();
            return ret.OrderBy(d => d.Description).ToArray();
        }

        /// <summary>
        /// Returns every AVF row regardless of SchaId or Active state, in reader order. The inner
        /// braces carry no condition, so each row is added after its Active value is resolved.
        /// </summary>
        public AVFData[] GetAllAVFS()
        {
            List<AVFData> ret = new List<AVFData>();
            OleDbCommand cmd = new OleDbCommand("Select Data, Active, ConcurrencyId From AVF", Manager.Connection, Manager.Transaction);

            OleDbDataReader odr = cmd.ExecuteReader();
            while (odr.Read())
            {
                AVFData data = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(odr, odr.GetOrdinal("Data")));
                int iActive = odr.GetOrdinal("Active");
                bool? Active = odr.IsDBNull(iActive) ? new bool?() : odr.GetBoolean(iActive);
                if (!data.Active.HasValue)
                {
                    if (Active.HasValue)
                        data.Active = Active;
                    else
                        data.Active = true;
                }
                {
                    data.ConcurrencyId = odr.GetInt32(odr.GetOrdinal("ConcurrencyId"));
                    ret.Add(data);
                }

            }
            odr.Close();
            return ret.ToArray();
        }

        /// <summary>
        /// Returns the built-in account only while the user table holds at most one row and that
        /// account still has the fixed login and the hash of the fixed password; otherwise returns
        /// null.
        /// </summary>
        public UserData GetDefaultUserIfNeeded()
        {
            UserData ret = null;

            OleDbCommand cmd = new OleDbCommand("Select Count(U.Id) As UserCount From [USER] as U", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            SafeDataReader odr = new SafeDataReader(cmd.ExecuteReader());
            // COUNT always yields exactly one row, so Read is called without checking its result.
            // A count of 2 or more returns null at once, while 0 or 1 continues to the lookup.
            odr.Read();
            if(odr.GetInt32("UserCount")  > 1)
            {
                odr.Close();
                return null;
            }
            odr.Close();
                
            // The match uses the stable hash of the fixed password, so once that password has been
            // changed through Update_User, the lookup finds nothing and null is returned.
            cmd = new OleDbCommand("Select U.* From [USER] as U WHERE (U.LoginId=@LoginId And U.Password=@Password)", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@LoginId", "ADMIN");
            cmd.Parameters.AddWithValue("@Password", "ADMIN".GetStableHashCode());

            odr = new SafeDataReader(cmd.ExecuteReader());
            while (odr.Read())
            {
                // ConcurrencyId is taken from the column after deserializing; if more than one row
                // matched, the last one read is returned.
                ret = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(odr.DataReader as OleDbDataReader, odr.GetOrdinal("Data")));
                ret.ConcurrencyId = odr.GetInt32("ConcurrencyId");
            }
            odr.Close();
            
            return ret;
        }

        /// <summary>
        /// Loads the phrases of one AVF, then attaches each phrase's grades with a single joined
        /// query instead of one query per phrase. The result is finally sorted by the phrases'
        /// Order.
        /// </summary>
        public AVFFRData[] GetAVFFRS(string AVFId)
        {
            List<AVFFRData> ret = new List<AVFFRData>();
            AVFFRData data;

            // Phrases are sorted by Id here so the merge below can walk them in step with grade
            // rows sorted by AVFFRId.
            OleDbCommand command = new OleDbCommand("Select Data, ConcurrencyId From AVFFR Where AVFID=@AVFId ORDER BY [Id]", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@AVFId", AVFId);
            OleDbDataReader dataReader = command.ExecuteReader();
            while (dataReader.Read())
            {
                data = Util.DesserializeObject<AVFFRData>(Util.GetLongBinaryValue(dataReader, dataReader.GetOrdinal("Data")));
                data.ConcurrencyId = dataReader.GetInt32(dataReader.GetOrdinal("ConcurrencyId"));
                ret.Add(data);
            }
            dataReader.Close(); 

            List<AVFFRNTData> AVFFRNts;
            AVFFRNTData NtData;
            command = new OleDbCommand("Select NT.* From AVFFRNT As NT INNER JOIN AVFFR As A ON (A.AVFID=@AVFId AND A.Id = NT.AVFFRId) ORDER BY NT.AVFFRId", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@AVFId", AVFId);
            dataReader = command.ExecuteReader();
            bool ok = false;

            // The merge walk starts with the reader on the first grade row. For each phrase in
            // turn, it collects consecutive rows whose AVFFRId equals that phrase's Id. Example:
            // phrases A, B, C with grades A1, A2, C1. A gets [A1, A2]. B gets an empty array
            // because the current row C1 does not match. C gets [C1]. Then Read returns false, ok
            // is set and both loops stop.
            if(dataReader.HasRows)
            {
                dataReader.Read();
                for (Int32 i = 0; i < ret.Count; i++)
                {
                    AVFFRNts = new List<AVFFRNTData>();
                    while(dataReader.GetString(dataReader.GetOrdinal("AVFFRId")) == ret[i].Id)
                    {
                        NtData = new AVFFRNTData();
                        NtData.Id = dataReader.GetString(dataReader.GetOrdinal("Id"));
                        NtData.AVFFRID = dataReader.GetString(dataReader.GetOrdinal("AVFFRId"));
                        NtData.NT = dataReader.GetFloat(dataReader.GetOrdinal("NT"));
                        NtData.Order = dataReader.GetInt16(dataReader.GetOrdinal("Order"));
                        NtData.ConcurrencyId = dataReader.GetInt32(dataReader.GetOrdinal("ConcurrencyId"));
                        AVFFRNts.Add(NtData);
                        if (!dataReader.Read())
                        {
                            ok = true;
                            break;
                        }
                    }

                    // The element is read out, changed and written back. This keeps the assignment
                    // even when AVFFRData is a value type, since the list indexer would hand back
                    // a copy.
                    AVFFRData tmp = ret[i];
                    tmp.AVFFRNTS = AVFFRNts.ToArray();
                    ret[i] = tmp;
                    if (ok)
                        break;
                }
            }
            dataReader.Close();             
            // Sorting by Order happens only after the merge, because the merge depends on the Id
            // order of the first query.
            return ret.OrderBy(o => o.Order).ToArray();
        }

        /// <summary>
        /// Inserts one grade row with the caller's counter plus one as its starting ConcurrencyId;
        /// zero rows affected raises an exception.
        /// </summary>
        public void Insert_AVFFRNT(AVFFRNT obj)
        {
            OleDbCommand command = new OleDbCommand("Insert INTO AVFFRNT (Id,AVFFRId,NT,[Order],ConcurrencyId) Values (@Id,@AVFFRId,@NT,@Order,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.Parameters.AddWithValue("@AVFFRId", obj.AVFFRID);
            command.Parameters.AddWithValue("@NT", obj.NT);
            command.Parameters.AddWithValue("@Order", obj.Order);
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de nota frase de fator de avaliação.");
            }
        }

        /// <summary>
        /// Records a grade use. Any existing use for the same group, evaluator, evaluated and AVF
        /// is deleted first. Because this runs in Manager's transaction, a successful call leaves
        /// one row for that combination, namely the inserted one.
        /// </summary>
        public void Insert_AVFFRNTUse(AVFFRNTUse obj)
        {
            OleDbCommand command = new OleDbCommand("DELETE * FROM AVFFRNTUSE WHERE EvalGroupId=@EvalGroupId AND EvaluatorId=@EvaluatorId AND EvaluatedId=@EvaluatedId AND AVFId=@AVFId", Manager.Connection, Manager.Transaction);
            command.CommandType = CommandType.Text;
            command.Parameters.AddWithValue("@EvalGroupId", obj.EvalGroupId);
            command.Parameters.AddWithValue("@EvaluatorId", obj.EvaluatorId);
            command.Parameters.AddWithValue("@EvaluatedId", obj.EvaluatedId);
            command.Parameters.AddWithValue("@AVFId", obj.AVFId);
            command.ExecuteNonQuery();

            // The SQL text is chosen later because it depends on whether a comment is present. The
            // comment parameter is added between EvaluatorName and EvaluatedId only when the
            // chosen text has that column, so the positional bindings stay aligned with the
            // placeholders.
            command = new OleDbCommand("", Manager.Connection, Manager.Transaction);
            command.CommandType = CommandType.Text;
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.Parameters.AddWithValue("@EvalGroupId", obj.EvalGroupId);
            command.Parameters.AddWithValue("@ParticipationId", obj.ParticipationId);
            command.Parameters.AddWithValue("@AVFId", obj.AVFId);
            command.Parameters.AddWithValue("@AVFFRId", obj.AVFFRId);
            command.Parameters.AddWithValue("@AVFFRNTId", obj.AVFFRNTId);
            command.Parameters.AddWithValue("@EvaluatorId", obj.EvaluatorId);
            command.Parameters.AddWithValue("@EvaluatorCode", obj.EvaluatorCode);
            command.Parameters.AddWithValue("@EvaluatorName", obj.EvaluatorName);

             
            if (!Util.IsNullOrBlank(obj.EvaluatorComment))
            {
                // A non-blank comment is stored serialized; a blank or null comment leaves the
                // column out of the INSERT.
                var ec = Util.SerializeObject(obj.EvaluatorComment);
                command.Parameters.AddWithValue("@EvaluatorComment", ec);
                command.CommandText = "Insert INTO AVFFRNTUSE (Id,EvalGroupId,ParticipationId,AVFId,AVFFRId,AVFFRNTId,EvaluatorId, EvaluatorCode, EvaluatorName, EvaluatorComment,EvaluatedId, EvaluatedCode, EvaluatedName, EvaluationDate, NT,[Order],ConcurrencyId) Values (@Id,@EvalGroupId,@ParticipationId,@AVFId,@AVFFRId,@AVFFRNTId,@EvaluatorId, @EvaluatorCode, @EvaluatorName, @EvaluatorComment,@EvaluatedId, @EvaluatedCode, @EvaluatedName,@EvaluationDate, @NT,@Order,@ConcurrencyId)";
            }
            else
            {
                command.CommandText = "Insert INTO AVFFRNTUSE (Id,EvalGroupId,ParticipationId,AVFId,AVFFRId,AVFFRNTId,EvaluatorId, EvaluatorCode, EvaluatorName,EvaluatedId, EvaluatedCode, EvaluatedName,EvaluationDate, NT,[Order],ConcurrencyId) Values (@Id,@EvalGroupId,@ParticipationId,@AVFId,@AVFFRId,@AVFFRNTId,@EvaluatorId, @EvaluatorCode, @EvaluatorName,@EvaluatedId, @EvaluatedCode, @EvaluatedName,@EvaluationDate, @NT,@Order,@ConcurrencyId)";
            }
            command.Parameters.AddWithValue("@EvaluatedId", obj.EvaluatedId);
            command.Parameters.AddWithValue("@EvaluatedCode", obj.EvaluatedCode);
            command.Parameters.AddWithValue("@EvaluatedName", obj.EvaluatedName);
            // The date goes in as an explicit Date-typed parameter, converted with ToUniversalTime
            // first. Update_AVFFRNTUse does the same, so stored evaluation dates share one time
            // basis.
            OleDbParameter date = new OleDbParameter("@EvaluationDate", OleDbType.Date);
            date.Value = obj.EvaluationDate.ToUniversalTime();
            command.Parameters.Add(date);
            command.Parameters.AddWithValue("@NT", obj.NT);
            command.Parameters.AddWithValue("@Order", obj.Order);
            // As in Insert_AVFFRNT, the new row starts at the caller's counter plus one.
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de nota em frase de fator de avaliação.");
            }
        }

        /// <summary>
        /// Updates one grade row under optimistic concurrency. The error messages name the grade
        /// value so the user can tell which grade failed.
        /// </summary>
        public void Update_AVFFRNT(AVFFRNT obj)
        {
            OleDbCommand command = new OleDbCommand("UPDATE AVFFRNT SET AVFFRId=@AVFFRId,NT=@NT,[ORDER]=@ORDER,CONCURRENCYID=@CONCURRENCYID+1 WHERE (CONCURRENCYID=@CONCURRENCYID AND ID = @Id)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@AVFFRId", obj.AVFFRID);
            command.Parameters.AddWithValue("@NT", obj.NT);
            command.Parameters.AddWithValue("@ORDER", obj.Order);
            command.Parameters.AddWithValue("@CONCURRENCYID", obj.ConcurrencyId);
            command.Parameters.AddWithValue("@Id", obj.Id);
            // No row updated: the counter is re-read by Id. A different value means a concurrent
            // edit, an equal value gives the generic error, and no row means the grade was
            // deleted.
            if (command.ExecuteNonQuery() == 0)
            {
                OleDbCommand command2 = new OleDbCommand("SELECT CONCURRENCYID FROM AVFFRNT WHERE ID = @Id", Manager.Connection, Manager.Transaction);
                command2.Parameters.AddWithValue("@Id", obj.Id);
                OleDbDataReader dataReader = command2.ExecuteReader();
                if (dataReader.Read())
                {
                    if (dataReader.GetInt32(0) != obj.ConcurrencyId)
                    {
                        throw new Exception("A nota '" + obj.NT.ToString() + "' de frase de fator de avaliação foi alterada por outro usuário. Atualize seus dados e tente novamente.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização da nota '" + obj.NT.ToString() + "' de frase de fator de avaliação.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de nota de frase de fator de avaliação, porque ela não foi localizada.");
                }
            }
        }

        /// <summary>
        /// Updates a grade use. It first deletes every other use with the same group, evaluator,
        /// evaluated and AVF, excluding this Id, so only this row remains for that combination. It
        /// then saves the row under optimistic concurrency.
        /// </summary>
        public void Update_AVFFRNTUse(AVFFRNTUse obj)
        {
            OleDbCommand command = new OleDbCommand("DELETE * FROM AVFFRNTUSE WHERE Id <> @Id AND EvalGroupId=@EvalGroupId AND EvaluatorId=@EvaluatorId AND EvaluatedId=@EvaluatedId AND AVFId=@AVFId", Manager.Connection, Manager.Transaction);
            command.CommandType = CommandType.Text;
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.Parameters.AddWithValue("@EvalGroupId", obj.EvalGroupId);
            command.Parameters.AddWithValue("@EvaluatorId", obj.EvaluatorId);
            command.Parameters.AddWithValue("@EvaluatedId", obj.EvaluatedId);
            command.Parameters.AddWithValue("@AVFId", obj.AVFId);
            command.ExecuteNonQuery();

            command = new OleDbCommand("UPDATE AVFFRNTUSE SET EvalGroupId=@EvalGroupId,ParticipationId=@ParticipationId,AVFId=@AVFId,AVFFRId=@AVFFRId,AVFFRNTId=@AVFFRNTId,EvaluatorId=@EvaluatorId, EvaluatorCode=@EvaluatorCode, EvaluatorName=@EvaluatorName,EvaluatorComment=@EvaluatorComment,EvaluatedId=@EvaluatedId, EvaluatedCode=@EvaluatedCode, EvaluatedName=@EvaluatedName,EvaluationDate=@EvaluationDate,NT=@NT,[Order]=@Order,ConcurrencyId=@ConcurrencyId+1 WHERE (ConcurrencyId=@ConcurrencyId AND ID = @Id)", Manager.Connection, Manager.Transaction);
            command.CommandType = CommandType.Text;
            command.Parameters.AddWithValue("@EvalGroupId", obj.EvalGroupId);
            command.Parameters.AddWithValue("@ParticipationId", obj.ParticipationId);
            command.Parameters.AddWithValue("@AVFId", obj.AVFId);
            command.Parameters.AddWithValue("@AVFFRId", obj.AVFFRId);
            command.Parameters.AddWithValue("@AVFFRNTId", obj.AVFFRNTId);
            command.Parameters.AddWithValue("@EvaluatorId", obj.EvaluatorId);
            command.Parameters.AddWithValue("@EvaluatorCode", obj.EvaluatorCode);
            command.Parameters.AddWithValue("@EvaluatorName", obj.EvaluatorName);
            // A blank or null comment is written as DBNull. Unlike the insert path, this clears
            // any comment stored earlier instead of leaving the column untouched.
            if (Util.IsNullOrBlank(obj.EvaluatorComment))
            {
                command.Parameters.AddWithValue("@EvaluatorComment", DBNull.Value);
            }
            else
            {
                command.Parameters.AddWithValue("@EvaluatorComment", Util.SerializeObject(obj.EvaluatorComment));
            }
            command.Parameters.AddWithValue("@EvaluatedId", obj.EvaluatedId);
            command.Parameters.AddWithValue("@EvaluatedCode", obj.EvaluatedCode);
            command.Parameters.AddWithValue("@EvaluatedName", obj.EvaluatedName);
            OleDbParameter date = new OleDbParameter("@EvaluationDate", OleDbType.Date);
            // Converted to UTC exactly as in Insert_AVFFRNTUse.
            date.Value = obj.EvaluationDate.ToUniversalTime();
            command.Parameters.Add(date);
            command.Parameters.AddWithValue("@NT", obj.NT);
            command.Parameters.AddWithValue("@Order", obj.Order);
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            command.Parameters.AddWithValue("@Id", obj.Id);
            // Zero rows affected leads to the same three-way check on the re-read counter used by
            // the other update methods, with the evaluated name in the message.
            if (command.ExecuteNonQuery() == 0)
            {
                command = new OleDbCommand("SELECT ConcurrencyId FROM AVFFRNTUSE WHERE ID = @Id", Manager.Connection, Manager.Transaction);
                command.Parameters.AddWithValue("@Id", obj.Id);
                OleDbDataReader dataReader = command.ExecuteReader();
                if (dataReader.Read())
                {
                    if (dataReader.GetInt32(0) != obj.ConcurrencyId)
                    {
                        throw new Exception("A nota '" + obj.NT.ToString() + "' de avaliação do avaliado '" + obj.EvaluatedName + "' foi alterada por outro usuário. Atualize seus dados e tente novamente.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização da nota '" + obj.NT.ToString() + "' de avaliação do avaliado '" + obj.EvaluatedName + "'");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de nota de avaliação, porque ela não foi localizada.");
                }
            }
        }

        /// <summary>
        /// Deletes one grade row by Id. The affected row count is not checked, so an unknown Id
        /// completes without error.
        /// </summary>
        public void Delete_AVFFRNT(String AVFFRNTId)
        {
            OleDbCommand command = new OleDbCommand("DELETE * FROM AVFFRNT WHERE ID = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", AVFFRNTId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes one grade use by Id. As with Delete_AVFFRNT, a missing row is silently ignored.
        /// </summary>
        public void Delete_AVFFRNTUse(String AVFFRNTUSEId)
        {
            OleDbCommand command = new OleDbCommand("DELETE * FROM AVFFRNTUSE WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", AVFFRNTUSEId);
            command.ExecuteNonQuery();
        }

		#endregion
	}
}

/*
 * Reads evaluation, evaluation-group, participation, user, permission and administrative-unit
 * records from an OLE DB database through the shared Manager connection and transaction, and fills
 * the matching data objects. Most methods run one parameterized query, walk a Csla SafeDataReader,
 * and either copy columns or deserialize a stored blob with MineRex.Util before overlaying columns
 * such as ConcurrencyId. GetEvalGroupsForWarningsRP is the most involved: it merges two sorted
 * result sets in one pass and then runs a third query for the AVFFRNTUse records returned through
 * its out parameter. OleDb binds parameters by position, so the order of AddWithValue calls must
 * follow the order in which the placeholders appear in each SQL string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Csla;
using System.Security.Principal;
using System.Data;
using Csla.Data;
using System.Data.OleDb;

namespace BusinessPA.DAL
{
	partial class DALAccess
	{
		/// <summary>
		/// Returns the evaluation groups of EvalId with their participations and denied AVFs, and
		/// sets Notas to the AVFFRNTUse rows of those groups, one per Id. A blank UserId covers
		/// every group of the evaluation; otherwise only groups where that user has a participation
		/// with UR=1. When the first query returns no rows, Notas is set to null and an empty array
		/// is returned.
		/// </summary>
		public EvalGroupData[] GetEvalGroupsForWarningsRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
		{
			#region Retrieve the EGs and the Participations
			List<EvalGroupData> list = new List<EvalGroupData>();
			List<ParticipationData> participations;
			List<DeniedAVFData> denieds = null;
			bool started = false;

			// Every command is enlisted in Manager's current transaction, so the caller must have
			// Manager.Connection open, with a transaction if one is in use.
			OleDbCommand Command = new OleDbCommand("", Manager.Connection, Manager.Transaction);

			String Query;
			if (MineRex.Util.IsNullOrBlank(UserId))
			{
				Query = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
							 "From EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId) " +
							 "Order By E.Title, E.Id, P.Id";
			}
			else
			{
				// The inner Select Distinct picks each group where the user takes part with UR=1,
				// and the outer join brings back every participation of those groups. The result
				// is one row per group and participation, ordered so that each group's rows are
				// contiguous.
				Query = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
							 "From (Select Distinct EG.Id, EG.Title, EG.Description,EG.AllowAutoeval FROM EvalGroup As EG INNER JOIN Participation As PT ON (PT.UserParticipantId=@UserId And PT.UR=1 AND EG.EvalId=@EvalId AND EG.Id = PT.EvalGroupId)) as E INNER JOIN Participation as P ON P.EvalGroupId=E.Id " +
							 "Order By E.Title, E.Id, P.Id";
				Command.Parameters.AddWithValue("@UserId", UserId);
			}

			// In the user-filtered query, @UserId appears before @EvalId, which is why UserId is
			// added first above.
			Command.Parameters.AddWithValue("@EvalId", EvalId);
			Command.CommandText = Query;
			Command.CommandType = CommandType.Text;
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			OleDbCommand Command3 = new OleDbCommand("", Manager.Connection, Manager.Transaction);

			String Query3;
			if (MineRex.Util.IsNullOrBlank(UserId))
			{
				// Returns one row per group and denied AVF, or one row with a null AVFId for a
				// group with none. The sort order must match the first query's Title, Id order,
				// because the loops below walk both readers forward together.
				Query3 = "Select EG.Id As EGId, D.AVFId FROM EvalGroup As EG LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) " +
							 "Order By EG.Title, EG.Id, D.AVFId";
			}
			else
			{
				Query3 = "Select EG.Id As EGId, D.AVFId FROM (Select Distinct E.Title, E.Id From EvalGroup as E, Participation as P Where (P.UserParticipantId=@UserId And P.UR=1 AND P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId " +
							 "Order By EG.Title, EG.Id, D.AVFId";
				Command3.Parameters.AddWithValue("@UserId", UserId);
			}

			Command3.Parameters.AddWithValue("@EvalId", EvalId);
			Command3.CommandText = Query3;
			Command3.CommandType = CommandType.Text;
			var reader2 = new Csla.Data.SafeDataReader(Command3.ExecuteReader());

			// reader2 is read one row ahead. reader2Cont tells whether it still sits on a row, and
			// that row may belong to a group that the main loop has not reached yet.
			var reader2Cont = reader2.Read();

			EvalGroupData evgData = null;


			#region Read the Groups and the Participations
			// With no group rows there is nothing to merge, so both readers are left as they are
			// and the method returns straight away.
			if (!reader.Read())
			{
				Notas = null;
				return list.ToArray();
			}
			evgData = new EvalGroupData();
			evgData.Id = reader.GetString("Id");

			evgData.Title = reader.GetString("Title");

			evgData.Description = reader.GetString("Description");
			evgData.AllowAutoeval = reader.GetBoolean("AllowAutoeval");

			participations = new List<ParticipationData>();
			denieds = new List<DeniedAVFData>();
			// auxUserId and auxDeniedId hold the last key added, so that repeated keys on
			// consecutive rows are stored only once. This works because both queries sort those
			// keys within each group.
			string auxUserId = string.Empty;
			string lastPartId = string.Empty;
			string auxDeniedId = string.Empty;

			while (true)
			{
				// A change of Id on the main reader marks the end of a group. The finished group
				// is given its participations and denied AVFs and added to the list, and a new
				// group is started from the current row before that row's participation is read.
				if (evgData.Id != reader.GetString("Id"))
				{

					evgData.Participations = participations.ToArray();

					#region Guarda DeniedAVFs
					auxDeniedId = string.Empty;
					started = false;
					// Rows of reader2 are skipped until the finished group's Id appears. Rows are
					// then gathered until the Id changes, and the loop breaks without reading
					// further, so that row is kept for the next group. For example, with rows A/x,
					// A/y, B/null: group A gathers x and y and stops on B/null, and group B adds
					// nothing because its AVFId is empty.
					while (reader2Cont)
					{
						string readReaderId = reader2.GetString("EGId");
						if(!started && readReaderId == evgData.Id){
							started = true;
						}
						if(started){
							if (readReaderId != evgData.Id)
							{
								break;
							}
							string readerDeniedId = reader2.GetString("AVFId");
							// A group with no denied AVFs reaches this point through the LEFT JOIN
							// with a null AVFId, which SafeDataReader returns as an empty string,
							// so it is skipped.
							if(!string.IsNullOrEmpty(readerDeniedId) && readerDeniedId != auxDeniedId)
							{

								//dar read no denied data
								//adicionar DAVF à lista de AVFEG
								DeniedAVFData nData = new DeniedAVFData();
								nData.EvalGroupDenied = true;
								nData.ObjectId = readReaderId;
								nData.AVFId = readerDeniedId;
								denieds.Add(nData);

								auxDeniedId = readerDeniedId;
							}
						}
						
						reader2Cont = reader2.Read();
					}
					#endregion
					evgData.DeniedAVFs = denieds.ToArray();

					list.Add(evgData);
					evgData = new EvalGroupData();
					evgData.Id = reader.GetString("Id");
					evgData.Title = reader.GetString("Title");
					evgData.Description = reader.GetString("Description");
					evgData.AllowAutoeval = reader.GetBoolean("AllowAutoeval");
					participations = new List<ParticipationData>();
					denieds = new List<DeniedAVFData>();
				}
				// The participation is not taken from columns. It is deserialized from the PData
				// blob, and its Id, not P.Id, is used for the duplicate check.
				ParticipationData pData = MineRex.Util.DesserializeObject<ParticipationData>(MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, reader.GetOrdinal("PData")));
				if (auxUserId != pData.Id)
				{
					auxUserId = pData.Id;
					participations.Add(pData);
				}
				if (!reader.Read())
					break;
			}
			// The loop ends on the last row without a change of Id, so the final group is finished
			// here with the same denied-AVF scan used inside the loop.
			evgData.Participations = participations.ToArray();

			#region Guarda DeniedAVFs
			auxDeniedId = string.Empty;

			started = false;
			while (reader2Cont)
			{
				string readReaderId = reader2.GetString("EGId");
				if (!started && readReaderId == evgData.Id)
				{
					started = true;
				}
				if (started)
				{
					if (readReaderId != evgData.Id)
					{
						break;
					}
					string readerDeniedId = reader2.GetString("AVFId");
					if (!string.IsNullOrEmpty(readerDeniedId) && readerDeniedId != auxDeniedId)
					{

						//dar read no denied data
						//adicionar DAVF à lista de AVFEG
						DeniedAVFData nData = new DeniedAVFData();
						nData.EvalGroupDenied = true;
						nData.ObjectId = readReaderId;
						nData.AVFId = readerDeniedId;
						denieds.Add(nData);

						auxDeniedId = readerDeniedId;
					}
				}
				reader2Cont = reader2.Read();
			}
			#endregion
			evgData.DeniedAVFs = denieds.ToArray();
			list.Add(evgData);
			#endregion
			// Both readers are closed before the third query runs on the same connection.
			reader.Close();
			reader2.Close();
			#endregion

			#region Retrieve the AVFFRNTUses
			var byAssignment = new List<AVFFRNTUseData>();

			OleDbCommand Command2 = new OleDbCommand("", Manager.Connection, Manager.Transaction);

			String Query2;
			if (MineRex.Util.IsNullOrBlank(UserId))
			{
				// Picks AVFFRNTUse rows linked to participations with UR 0 or 3. The join to P2
				// keeps a row only when its evaluator or evaluated person also matches a
				// participation in the use's group. One use can match several P2 rows, so
				// duplicates are removed below.
				Query2 = "Select U.* From ((EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3))) INNER JOIN Participation As P2 ON(P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";
			}
			else
			{
				// Same as the query above, but limited to the groups where the user takes part
				// with UR=1. As before, the user parameter is added ahead of EvalId to follow the
				// placeholder order.
				Query2 = "Select U.* From (((Select Distinct EG.Id From EvalGroup as EG, Participation as PT Where PT.UserParticipantId=@UserId And PT.UR=1 AND PT.EvalGroupId=EG.Id AND EG.EvalId=@EvalId) As E INNER JOIN Participation as P ON P.EvalGroupId=E.Id) INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR =0 OR P.UR=3))) INNER JOIN Participation As P2 ON (P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";
				Command2.Parameters.AddWithValue("@Userd", UserId);
			}
			Command2.Parameters.AddWithValue("@EvalId", EvalId);
			Command2.CommandText = Query2;
			Command2.CommandType = CommandType.Text;
			reader = new Csla.Data.SafeDataReader(Command2.ExecuteReader());
			AVFFRNTUseData avfFrnt = null;

			while (reader.Read())
			{
				avfFrnt = new AVFFRNTUseData();

				avfFrnt.AVFFRId = reader.GetString("AVFFRId");
				avfFrnt.AVFFRNTId = reader.GetString("AVFFRNTId");
				avfFrnt.AVFId = reader.GetString("AVFId");
				avfFrnt.ConcurrencyId = reader.GetInt32("ConcurrencyId");
				avfFrnt.EvalGroupId = reader.GetString("EvalGroupId");
				avfFrnt.EvaluatedId = reader.GetString("EvaluatedId");
				avfFrnt.EvaluatedCode = reader.GetString("EvaluatedCode");
				avfFrnt.EvaluatedName = reader.GetString("EvaluatedName");
				// ToLocalTime treats a DateTime of Unspecified kind as UTC, so the stored value is
				// shifted into the server's local time zone.
				avfFrnt.EvaluationDate = reader.GetDateTime("EvaluationDate").ToLocalTime();
				// The comment is a serialized blob, so a null column is checked first and mapped
				// to an empty string instead of being deserialized.
				if (!reader.IsDBNull("EvaluatorComment"))
				{
					var pos = reader.GetOrdinal("EvaluatorComment");
					var clob = MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, pos);
					avfFrnt.EvaluatorComment = MineRex.Util.DesserializeObject<string>(clob);
				}
				else
				{
					avfFrnt.EvaluatorComment = string.Empty;
				}
				avfFrnt.EvaluatorId = reader.GetString("EvaluatorId");
				avfFrnt.EvaluatorCode = reader.GetString("EvaluatorCode");
				avfFrnt.EvaluatorName = reader.GetString("EvaluatorName");
				avfFrnt.Id = reader.GetString("Id");
				avfFrnt.NT = reader.GetFloat("NT");
				avfFrnt.Order = reader.GetInt16("Order");
				avfFrnt.ParticipationId = reader.GetString("ParticipationId");

				byAssignment.Add(avfFrnt);
			}
			#endregion

			// Groups the rows by AVFFRNTUse Id and keeps the first of each group, removing the
			// copies made by the P2 join. LINQ GroupBy keeps the order of first appearance.
			var lista = from n in byAssignment
						group n by n.Id into grp
						select grp.First();

			Notas = lista.ToArray();

			return list.ToArray();
		}

		/// <summary>
		/// Lists every evaluation ordered by title, built from plain columns rather than the
		/// serialized Data blob. The four date fields are converted to local time whenever they
		/// have a value.
		/// </summary>
		public EVALData[] GetMultiEvalInfo()
		{
			#region Retrieve the EVALs
			List<EVALData> list = new List<EVALData>();

			OleDbCommand Command = new OleDbCommand("Select E.Id, E.Title, E.Suspended, E.Evtor_Rpts,E.AllowSelfEvaluation, E.StartDate, E.EndDate, E.RefStartDate, E.RefEndDate, E.ConcurrencyId From EVAL As E ORDER BY E.Title", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				var data = new EVALData();
				data.Id = reader.GetString("Id");
				data.Title = reader.GetString("Title");
				data.LiberateEvaluatorReports = reader.GetBoolean("Evtor_Rpts");
				data.Suspended = reader.GetBoolean("Suspended");
				data.AllowSelfEvaluation = reader.GetBoolean("AllowSelfEvaluation");
				data.StartDate = reader.GetDateTime("StartDate");
				if (data.StartDate.HasValue)
					data.StartDate = data.StartDate.Value.ToLocalTime();
				data.EndDate = reader.GetDateTime("EndDate");
				if (data.EndDate.HasValue)
					data.EndDate = data.EndDate.Value.ToLocalTime();
				data.RefStartDate = reader.GetDateTime("RefStartDate");
				if (data.RefStartDate.HasValue)
					data.RefStartDate = data.RefStartDate.Value.ToLocalTime();
				data.RefEndDate = reader.GetDateTime("RefEndDate");
				if (data.RefEndDate.HasValue)
					data.RefEndDate = data.RefEndDate.Value.ToLocalTime();
				data.ConcurrencyId = reader.GetInt32("ConcurrencyId");
				list.Add(data);
			}

			reader.Close();
			#endregion
			return list.ToArray();
		}

		/// <summary>
		/// Lists every evaluation ordered by title by deserializing each row's Data blob. It then
		/// sets ConcurrencyId and the schema document id from columns, and, when registration is
		/// required but missing, takes the registration data from the linked SCHA record.
		/// </summary>
		public EVALData[] GetEVALS()
		{
			#region Retrieve the EVALs
			List<EVALData> list = new List<EVALData>();

			OleDbCommand Command = new OleDbCommand("Select E.Data, E.ConcurrencyId, S.SCHADocId, S.Data as SData From EVAL As E Left Join SCHA As S ON (E.SCHAId = S.Id) ORDER BY E.Title", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				var clob = MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, reader.GetOrdinal("Data"));
				var data = MineRex.Util.DesserializeObject<EVALData>(clob);
				data.ConcurrencyId = reader.GetInt32("ConcurrencyId");
				// The LEFT JOIN leaves SCHADocId null for an evaluation with no SCHA row, and in
				// that case the deserialized value is kept.
				if (!reader.IsDBNull("SCHADocId"))
					data.SchemaData.SCHADocId = reader.GetInt32("SCHADocId");
				// Registration data is copied from the schema only when the evaluation needs it
				// and has none of its own, and only if the joined SCHA blob exists and carries
				// some.
				if (data.SchemaData.RegistrationRequired && data.SchemaData.RegistrationData == null)
				{
					SCHAData schaData = null;
					if (!reader.IsDBNull("SData"))
					{
						schaData = MineRex.Util.DesserializeObject<SCHAData>(MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, reader.GetOrdinal("SData")));
						if (schaData.RegistrationData != null)
						{
							data.SchemaData.RegistrationData = schaData.RegistrationData;
						}
					}
				}
				list.Add(data);
			}

			reader.Close();
			#endregion
			return list.ToArray();
		}

		/// <summary>
		/// Builds the identity for a login. User is set only for an active account, and Roles is
		/// filled only when that user has a non-empty password. In every other case the result is
		/// returned without roles.
		/// </summary>
		public MyIdentityData GetIdentityByLoginId(string LoginId)
		{
			var result = new MyIdentityData();

			OleDbCommand Command = new OleDbCommand("Select Data, UnidadeAdministrativa, ConcurrencyId From [USER] WHERE LoginId=@LoginId", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			Command.Parameters.AddWithValue("@LoginId", LoginId);
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			// Each row is checked in turn. An inactive user ends the method at once, so any
			// earlier active row stays in result.User but no roles are loaded.
			while (reader.Read())
			{
				long pos = reader.GetOrdinal("Data");
				var clob = MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, pos);
				var userData = MineRex.Util.DesserializeObject<UserData>(clob);
				if (userData.Active)
				{
					result.User = userData;
					result.User.ConcurrencyId = reader.GetInt32("ConcurrencyId");
					result.User.IdUnidadeAdministrativa = reader.GetString("UnidadeAdministrativa");
					// The authentication type comes from the Csla ApplicationContext, not from the
					// database.
					result.AuthenticationType = ApplicationContext.AuthenticationType;
				}
				else
				{
					return result;
				}
			}
			// Group roles are loaded only for a found user with a stored password. A user with no
			// password, or no matching login at all, gets a result whose Roles is left unset.
			if (result.User != null)
			{ 
				if(String.IsNullOrEmpty(result.User.Password))
				{
					return result;
				}
			}
			else
			{
				return result;
			}

			reader.Close();
			
			// Picks the distinct names of the active groups the login belongs to. The nested
			// parenthesized joins are the form Access SQL requires for more than two tables.
			Command = new OleDbCommand("Select Distinct G.Name From USERGROUP AS G INNER JOIN (USER_X_GROUP AS UG INNER JOIN [USER] AS U ON (U.LoginId=@LoginId AND U.Id = UG.USERId)) ON (G.Active = True AND G.Id = UG.USERGROUPId)"
				, Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			Command.Parameters.AddWithValue("@LoginId", LoginId);
			reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());
			List<string> rows = new List<string>();

			while (reader.Read())
			{
				rows.Add(reader.GetString(reader.GetOrdinal("Name")));
			}

			reader.Close();
			
			// The SysAdmin role is added in code from the user's IsAdmin flag, not from group
			// membership.
			if (result.User.IsAdmin)
				rows.Add("SysAdmin");

			result.Roles = rows.ToArray();

			return result;
		}

		/// <summary>
		/// Deletes a user group only when no USER_X_GROUP row refers to it. Otherwise it throws a
		/// MineRex.InfoException with a message for the user, and nothing is deleted.
		/// </summary>
		public void Delete_USERGROUP(string groupId)
		{	

			SafeDataReader reader = null;
			OleDbCommand Command = new OleDbCommand("Select Count(UXG.Id) As Contagem FROM USER_X_GROUP As UXG WHERE UXG.USERGROUPId=@GroupId", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			Command.Parameters.AddWithValue("@GroupId", groupId);
			reader=new Csla.Data.SafeDataReader(Command.ExecuteReader());

			// Count always returns exactly one row, so this Read is expected to succeed.
			reader.Read();

			if (reader.GetInt32("Contagem") > 0)
			{
				reader.Close();

				throw new MineRex.InfoException("Erro: o grupo não pode ser excluído enquanto houver usuários associados a ele.");
			}
			reader.Close();
			

			// DELETE * is Access SQL syntax. The delete runs in Manager's transaction, so it is
			// committed or rolled back together with the caller's other work.
			Command = new OleDbCommand("DELETE * FROM USERGROUP WHERE Id = @Id", Manager.Connection, Manager.Transaction);
			Command.Parameters.AddWithValue("@Id", groupId);
			Command.ExecuteNonQuery();
		}

		/// <summary>
		/// Returns the users who have a participation with UR above zero in any group of the
		/// evaluation, each listed once and sorted by name.
		/// </summary>
		public UserData[] GetParticipantEmailsByEvalId(string evalId)
		{
			List<UserData> listup = new List<UserData>();

			OleDbCommand Command = new OleDbCommand("Select U.* from ([USER] As U INNER JOIN Participation As P ON U.Id = P.UserParticipantId) INNER JOIN EvalGroup As EG ON P.EvalGroupId=EG.Id WHERE EG.EvalId=@EvalId AND P.UR > 0 ORDER BY U.Id", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			Command.Parameters.AddWithValue("@EvalId", evalId);
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			UserData userData;
			string strtst = string.Empty;
			// Rows come sorted by U.Id, so a user with several participations appears on
			// consecutive rows. Comparing with the previous Id (strtst) keeps one copy. For
			// example, Ids 7, 7, 9 give users 7 and 9.
			while (reader.Read())
			{
				userData = MineRex.Util.DesserializeObject<UserData>(MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, reader.GetOrdinal("Data")));

				if(userData.Id != strtst){
					listup.Add(userData);
					strtst = userData.Id;
				}
			}

			return listup.OrderBy(o => o.Name).ToArray();
		}

		/// <summary>
		/// Returns the permission entries of one group, each deserialized from its Data blob, with
		/// GroupName and ConcurrencyId taken from the joined columns. The group filter sits in the
		/// join condition, so permissions of other groups are never returned.
		/// </summary>
		public PermissionData[] GetGroupPermissions(string GroupId)
		{
			List<PermissionData> list = new List<PermissionData>();

			OleDbCommand Command = new OleDbCommand("Select P.*, G.Name As GroupName From PG As P INNER JOIN USERGROUP AS G ON (P.GI = @USERGROUPID AND P.GI=G.Id)", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			Command.Parameters.AddWithValue("@USERGROUPID", GroupId);
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				var clob = MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, reader.GetOrdinal("Data"));
				var data = MineRex.Util.DesserializeObject<PermissionData>(clob);
				data.GroupName = reader.GetString("GroupName");
				data.ConcurrencyId = reader.GetInt32("ConcurrencyId");

				list.Add(data);
			}

			reader.Close();


			return list.ToArray();
		}

		/// <summary>
		/// Same as GetGroupPermissions but for all groups, keeping only those whose USERGROUP row
		/// is Active.
		/// </summary>
		public PermissionData[] GetAllPermissions()
		{
			List<PermissionData> list = new List<PermissionData>();

			OleDbCommand Command = new OleDbCommand("Select P.*, G.Name As GroupName From PG As P INNER JOIN USERGROUP As G ON (P.GI=G.Id AND G.Active = True)", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				long pos = reader.GetOrdinal("Data");
				var clob = MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, pos);
				var data = MineRex.Util.DesserializeObject<PermissionData>(clob);
				data.ConcurrencyId = reader.GetInt32("ConcurrencyId");
				data.GroupName = reader.GetString("GroupName");

				list.Add(data);
			}

			reader.Close();


			return list.ToArray();
		}

		/// <summary>
		/// Returns every user in one administrative unit. Each record is deserialized from its Data
		/// blob, then the unit id and ConcurrencyId are overwritten from their columns so they
		/// match the table.
		/// </summary>
		public UserData[] GetUsersInUA(string UAId)
		{
			List<UserData> list = new List<UserData>();

			OleDbCommand Command = new OleDbCommand("Select U.Data, U.UnidadeAdministrativa, U.ConcurrencyId From [USER] As U WHERE U.UnidadeAdministrativa = @UAId", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			Command.Parameters.AddWithValue("@UAId", UAId);
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				UserData user = MineRex.Util.DesserializeObject<UserData>(MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, reader.GetOrdinal("Data")));
				user.IdUnidadeAdministrativa = reader.GetString("UnidadeAdministrativa");
				user.ConcurrencyId = reader.GetInt32("ConcurrencyId");
				list.Add(user);
			}

			reader.Close();

			return list.ToArray();
		}

		/// <summary>
		/// Returns the members of a group through the USER_X_GROUP link table, filled the same way
		/// as GetUsersInUA.
		/// </summary>
		public UserData[] GetGROUPUSERS(string GroupId)
		{
			List<UserData> list = new List<UserData>();

			OleDbCommand Command = new OleDbCommand("Select U.Data, U.UnidadeAdministrativa, U.ConcurrencyId From [USER] As U INNER JOIN USER_X_GROUP As UXG ON (UXG.USERGROUPID = @USERGROUPID AND U.Id = UXG.USERId)", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			Command.Parameters.AddWithValue("@USERGROUPID", GroupId);
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				UserData user = MineRex.Util.DesserializeObject<UserData>(MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, reader.GetOrdinal("Data")));
				user.IdUnidadeAdministrativa = reader.GetString("UnidadeAdministrativa");
				user.ConcurrencyId = reader.GetInt32("ConcurrencyId");
				list.Add(user);
			}

			reader.Close();

			return list.ToArray();
		}

		/// <summary>
		/// Returns every user row with no filter, each deserialized and given its unit id and
		/// ConcurrencyId from the columns.
		/// </summary>
		public UserData[] GetAllUSERS()
		{
			List<UserData> list = new List<UserData>();

			OleDbCommand Command = new OleDbCommand("Select Data, UnidadeAdministrativa, ConcurrencyId From [USER]", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				UserData user = MineRex.Util.DesserializeObject<UserData>(MineRex.Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, reader.GetOrdinal("DATA")));
				user.IdUnidadeAdministrativa = reader.GetString("UnidadeAdministrativa");
				user.ConcurrencyId = reader.GetInt32(reader.GetOrdinal("ConcurrencyId"));
				list.Add(user);
			}

			reader.Close();

			return list.ToArray();
		}

		/// <summary>
		/// Returns the administrative units directly under parentId, sorted by name. A null
		/// parentId is turned into an empty string, so the top level is the set of units whose
		/// IdPai equals "". Rows whose IdPai equals their own Id are excluded, so a unit is never
		/// listed as its own child.
		/// </summary>
		public UnidadeAdministrativaData[] GetColUnidadeAdministrativa(string parentId)
		{
			List<UnidadeAdministrativaData> list = new List<UnidadeAdministrativaData>();

			// The two TOP 1 subqueries return null when a unit has neither a child unit nor a
			// user. Each is used only to test whether such a row exists.
			OleDbCommand Command = new OleDbCommand("Select U.*, (Select TOP 1 U2.Id From UnidadeAdministrativa As U2 WHERE U2.IdPai = U.Id And U2.IdPai <> U2.Id) As UnidadeFilha, (Select Top 1 US.Id From [USER] as US WHERE US.UnidadeAdministrativa = U.Id) As UserFilho From UnidadeAdministrativa As U WHERE U.IdPai = @IdPai And U.IdPai <> U.Id Order By U.Nome", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			if(parentId == null)
			{
				parentId = "";
			}
			Command.Parameters.AddWithValue("@IdPai", parentId);
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				UnidadeAdministrativaData ua = new UnidadeAdministrativaData();
				ua.ConcurrencyId = reader.GetInt32("ConcurrencyId");
				ua.Nome = reader.GetString("Nome");
				// SafeDataReader returns an empty string for a null column, so the summed lengths
				// are above zero only when at least one subquery found a row. For example, no
				// child unit but one user gives 0 + n > 0, so HasChildren is true.
				ua.HasChildren = reader.GetString("UnidadeFilha").Length + reader.GetString("UserFilho").Length > 0;
				ua.Id = reader.GetString("Id");
				ua.IdPai = reader.GetString("IdPai");
				list.Add(ua);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Returns every group of the evaluation at any depth, sorted by title. HasChildren is true
		/// when the group has a subgroup or at least one participation.
		/// </summary>
		public EvalGroupData[] GetAllEvalGroups(string EvalId)
		{
			List<EvalGroupData> list = new List<EvalGroupData>();

			OleDbCommand Command = new OleDbCommand("Select EG.*, (Select TOP 1 EG2.Id From EvalGroup As EG2 WHERE EG2.ParentGroupId = EG.Id) As GrupoFilho, (Select TOP 1 P.Id From Participation As P WHERE P.EvalGroupId = EG.Id) As ParticipacaoFilha  From EvalGroup As EG WHERE EG.EvalId = @EvalId Order By EG.Title", Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			Command.Parameters.AddWithValue("@EvalId", EvalId);
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				EvalGroupData evalgroup = new EvalGroupData();
				evalgroup.AllowAutoeval = reader.GetBoolean("AllowAutoeval");
				evalgroup.ConcurrencyId = reader.GetInt32("ConcurrencyId");
				evalgroup.Description = reader.GetString("Description");
				evalgroup.EvalId = reader.GetString("EvalId");
				evalgroup.ParentGroupId = reader.GetString("ParentGroupId");
				evalgroup.HasChildren = reader.GetString("GrupoFilho").Length + reader.GetString("ParticipacaoFilha").Length > 0;
				evalgroup.Title = reader.GetString("Title");
				evalgroup.Id = reader.GetString("Id");
				list.Add(evalgroup);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Returns the groups of an evaluation under one parent, or the root groups when
		/// ParentGroupId is null or empty. HasChildren is worked out the same way as in
		/// GetAllEvalGroups.
		/// </summary>
		public EvalGroupData[] GetEvalGroups(string EvalId, string ParentGroupId)
		{
			List<EvalGroupData> list = new List<EvalGroupData>();
			string sql;
			// Root groups need the IS NULL form, because comparing a column with = to a NULL
			// parameter matches no rows.
			if (!String.IsNullOrEmpty(ParentGroupId))
				sql = "Select EG.*, (Select TOP 1 EG2.Id From EvalGroup As EG2 WHERE EG2.ParentGroupId = EG.Id) As GrupoFilho, (Select TOP 1 P.Id From Participation As P WHERE P.EvalGroupId = EG.Id) As ParticipacaoFilha  From EvalGroup As EG WHERE EG.EvalId = @EvalId AND EG.ParentGroupId = @ParentGroupId Order By EG.Title";
			else
				sql = "Select EG.*, (Select TOP 1 EG2.Id From EvalGroup As EG2 WHERE EG2.ParentGroupId = EG.Id) As GrupoFilho, (Select TOP 1 P.Id From Participation As P WHERE P.EvalGroupId = EG.Id) As ParticipacaoFilha  From EvalGroup As EG WHERE EG.EvalId = @EvalId AND EG.ParentGroupId Is NULL Order By EG.Title";
			OleDbCommand Command = new OleDbCommand(sql, Manager.Connection, Manager.Transaction);
			Command.CommandType = System.Data.CommandType.Text;
			Command.Parameters.AddWithValue("@EvalId", EvalId);
			// @ParentGroupId is added only when the SQL contains it, so the positional parameter
			// list matches the placeholders in either query.
			if (!String.IsNullOrEmpty(ParentGroupId))
				Command.Parameters.AddWithValue("@ParentGroupId", ParentGroupId);
			var reader = new Csla.Data.SafeDataReader(Command.ExecuteReader());

			while (reader.Read())
			{
				EvalGroupData evalgroup = new EvalGroupData();
				evalgroup.AllowAutoeval = reader.GetBoolean("AllowAutoeval");
				evalgroup.ConcurrencyId = reader.GetInt32("ConcurrencyId");
				evalgroup.Description = reader.GetString("Description");
				evalgroup.EvalId = reader.GetString("EvalId");
				evalgroup.ParentGroupId = reader.GetString("ParentGroupId");
				evalgroup.HasChildren = reader.GetString("GrupoFilho").Length + reader.GetString("ParticipacaoFilha").Length > 0;
				evalgroup.Title = reader.GetString("Title");
				evalgroup.Id = reader.GetString("Id");
				list.Add(evalgroup);
			}

			return list.ToArray();
		}		
	}
}

/*
 * Reads and writes the MySQL rows behind participations, evaluation groups, users, administrative
 * units, evaluation factors and the single company-info record, all on the shared Manager
 * connection and transaction. Most entities keep their fields in a serialized `Data` blob that
 * fetches rebuild with Util.DesserializeObject, with a few columns such as Active or
 * UnidadeAdministrativa kept outside the blob for querying. Inserts write ConcurrencyId as the
 * object's value plus one, and callers such as InsertSchaRelatedObjects bump the in-memory value
 * to match. InsertEvalRelatedObjects copies one evaluation's groups, participations, denied
 * factors and non-user participants under fresh ids, and CreateNewIdsForImportedEvalGroups inserts
 * each group before its children.
 */
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Csla.Data;
using BusinessPA.BusObjects;
using System;
using MySql.Data.MySqlClient;
using MineRex;

namespace BusinessPA.DAL
{

	internal partial class DALMySQL : IDALPA, IDisposable
	{
		/// <summary>
		/// Returns null when no participation has the given id; otherwise the participation blob is
		/// filled in with the name and image of whichever participant it points to.
		/// </summary>
		public ParticipationData
			Fetch_Participation(string objId)
		{
			// The two scalar subqueries fetch the linked user's or non-user's blob in the same
			// round trip; a side whose id is not set comes back as NULL.
			MySqlCommand cmd = new MySqlCommand("Select P.`Data`, P.ConcurrencyId," +
				"(Select NU.Data From NonUserParticipant As NU Where NU.Id = P.NonUserParticipantId) As NUData, " +
				"(Select U.Data From `USER` As U where U.Id = P.UserParticipantId) As UData " +
				"From Participation As P Where P.Id=@Id",
				Manager.Connection, Manager.Transaction);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@Id", objId);
			SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
			ParticipationData data = null;
			if (dr.Read())
			{
				data = Util.DesserializeObject<ParticipationData>(
					Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader,
						dr.GetOrdinal("Data")));
				UserData ud = null;
				if (!dr.IsDBNull("UData"))
				{
					ud = Util.DesserializeObject<UserData>(
						Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader,
							dr.GetOrdinal("UData")));

				}
				// A user participant takes precedence; the non-user blob is only read when no user
				// blob was found.
				if (ud != null)
				{
					data.ImageBytes = ud.ImageBytes;
					data.Name = ud.Name;
					data.UserParticipantId = ud.Id;
				}
				else
				{
					NonUserParticipantData nu =
					Util.DesserializeObject<NonUserParticipantData>(
						Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader,
							dr.GetOrdinal("NUData")));
					data.ImageBytes = nu.ImageBytes;
					data.Description = nu.Description;
					data.Name = nu.Name;
					data.NonUserParticipantId = nu.Id;
				}
				// The concurrency value comes from the column, not from the blob, so the row's
				// current version is the one used by later updates.
				data.ConcurrencyId = dr.GetInt32("ConcurrencyId");
			}
			dr.Close();
			return data;
		}

		public EvalGroupData
			Fetch_EvalGroup(string objId)
		{
			// GrupoFilho and ParticipacaoFilha each pick at most one id (LIMIT 1) just to test
			// whether any child group or participation exists.
			MySqlCommand cmd = new MySqlCommand("Select EG.*, (Select EG2.Id " +
				"From EvalGroup As EG2 WHERE EG2.ParentGroupId = EG.Id LIMIT 1) As GrupoFilho, " +
				"(Select P.Id From Participation As P WHERE P.EvalGroupId = EG.Id LIMIT 1) As ParticipacaoFilha " +
				" From EvalGroup As EG WHERE EG.Id = @Id",
				Manager.Connection, Manager.Transaction);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@Id", objId);
			SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
			EvalGroupData data = null;
			if (dr.Read())
			{
				data = new EvalGroupData();
				data.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
				data.ConcurrencyId = dr.GetInt32("ConcurrencyId");
				data.Description = dr.GetString("Description");
				data.EvalId = dr.GetString("EvalId");
				data.ParentGroupId = dr.GetString("ParentGroupId");
				// SafeDataReader.GetString yields an empty string for NULL, so a length sum above
				// zero means at least one child exists; for example, no child group but one
				// participation gives 0 + 32 > 0 and HasChildren is true.
				data.HasChildren = ((dr.GetString("GrupoFilho").Length +
					dr.GetString("ParticipacaoFilha").Length) > 0);
				data.Title = dr.GetString("Title");
				data.Id = dr.GetString("Id");
			}
			dr.Close();
			return data;
		}

		/// <summary>
		/// Returns null when no user row matches; if several rows matched, the last one read would
		/// win.
		/// </summary>
		public UserData Fetch_User(string Id)
		{
			UserData data = null;
			MySqlCommand cmd =
				new MySqlCommand("Select `Data`,UnidadeAdministrativa, ConcurrencyId From `USER` Where Id=@Id",
				Manager.Connection,
				Manager.Transaction);
			cmd.Parameters.AddWithValue("@Id", Id);
			cmd.CommandType = CommandType.Text;

			MySqlDataReader dr = cmd.ExecuteReader() as MySqlDataReader;
			while (dr.Read())
			{
				data = Util.DesserializeObject<UserData>(
					Util.GetLongBinaryValue(dr, dr.GetOrdinal("Data")));
				// The UnidadeAdministrativa column overrides whatever unit id the blob carries,
				// but only when the column is not NULL.
				if (!dr.IsDBNull(dr.GetOrdinal("UnidadeAdministrativa")))
				{
					data.IdUnidadeAdministrativa = dr.GetString(dr.GetOrdinal("UnidadeAdministrativa"));
				}
				data.ConcurrencyId = dr.GetInt32(dr.GetOrdinal("ConcurrencyId"));
			}
			dr.Close();
			return data;
		}

		public UnidadeAdministrativaData
			Fetch_UnidadeAdministrativa(string Id)
		{
			// Rows whose IdPai equals their own Id are filtered out, both for the unit itself and
			// when looking for a child unit, so a self-parented unit is neither fetched nor
			// counted as its own child.
			MySqlCommand cmd = new MySqlCommand("Select U.*, " +
				"(Select U2.Id From UnidadeAdministrativa As U2 WHERE U2.IdPai = U.Id " +
				"And U2.IdPai <> U2.Id LIMIT 1) As UnidadeFilha, (Select US.Id From `USER` as US " +
				"WHERE US.UnidadeAdministrativa = U.Id LIMIT 1) As UserFilho From UnidadeAdministrativa As U " +
				"WHERE U.Id = @Id And U.IdPai <> U.Id",
				Manager.Connection, Manager.Transaction);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@Id", Id);
			SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
			UnidadeAdministrativaData data = null;
			if (dr.Read())
			{
				data = new UnidadeAdministrativaData();
				data.ConcurrencyId = dr.GetInt32("ConcurrencyId");
				data.Nome = dr.GetString("Nome");
				data.IsRoot = dr.GetBoolean("IsRoot");
				// HasChildren is true when the unit has another unit under it or at least one user
				// assigned to it.
				data.HasChildren = ((dr.GetString("UnidadeFilha").Length +
					dr.GetString("UserFilho").Length) > 0);
				data.Id = dr.GetString("Id");
				data.IdPai = dr.GetString("IdPai");
			}
			dr.Close();
			return data;
		}

		/// <summary>
		/// Returns null when no AVF row matches; the result is a lighter info object copied from
		/// the deserialized AVFData.
		/// </summary>
		public AVFInfoData
			Fetch_AVFInfo(string AVFId)
		{
			AVFInfoData data = null;
			MySqlCommand cmd =
				new MySqlCommand("Select `Data`,Active,ConcurrencyId From AVF Where Id=@AVFId",
				Manager.Connection,
				Manager.Transaction);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@AVFId", AVFId);

			MySqlDataReader dr = cmd.ExecuteReader() as MySqlDataReader;
			while (dr.Read())
			{
				AVFData avfData =
					Util.DesserializeObject<AVFData>(
						Util.GetLongBinaryValue(dr, dr.GetOrdinal("Data")));
				data = new AVFInfoData();
				bool? avfAtivo;
				int pos = dr.GetOrdinal("Active");
				if (dr.IsDBNull(pos))
					avfAtivo = null;
				else
					avfAtivo = dr.GetBoolean(pos);
				// Active is resolved in order: the blob's own value, then the Active column, then
				// true. For example, blob null and column false gives false; blob null and column
				// NULL gives true; blob true is kept whatever the column says.
				if (!avfData.Active.HasValue)
				{
					if (avfAtivo.HasValue)
						avfData.Active = avfAtivo;
					else
						avfData.Active = true;
				}
				data.Active = avfData.Active;
				data.Id = avfData.Id;
				data.Description = avfData.Description;
				data.Meaning = avfData.Meaning;
				data.ConcurrencyId = dr.GetInt32(dr.GetOrdinal("ConcurrencyId"));
			}
			dr.Close();
			return data;
		}

		/// <summary>
		/// Always returns an object, never null: with no CompanyInfo row every field keeps its
		/// default, and only the first row is read when several exist.
		/// </summary>
		public CompanyInfoData
			Fetch_CompanyInfo()
		{
			CompanyInfoData data =
				new CompanyInfoData();
			MySqlCommand cmd =
				new MySqlCommand("Select * from CompanyInfo",
				Manager.Connection,
				Manager.Transaction);
			cmd.CommandType = CommandType.Text;
			SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
			if (dr.Read())
			{
				data.AddressLine1 = dr.GetString("AddressLine1");
				data.AddressLine2 = dr.GetString("AddressLine2");
				data.City = dr.GetString("City");
				data.Company = dr.GetString("Company");
				data.Country = dr.GetString("Country");
				data.Document = dr.GetString("Document");
				// ImageData is left unset when the column is NULL rather than being assigned an
				// empty array.
				if(!dr.IsDBNull("ImageData"))
					data.ImageData = Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader,
						dr.GetOrdinal("ImageData"));
				// PersonType is stored as its integer value and cast back to the enum.
				data.PersonType = (PersonType)dr.GetInt32("PersonType");
				data.PostalCode = dr.GetString("PostalCode");
				data.State = dr.GetString("State");
				data.ConcurrencyId = dr.GetInt32("ConcurrencyId");
			}
			dr.Close();
			return data;
		}

		public void Insert_CompanyInfo(CompanyInfo obj)
		{
			MySqlCommand cmd =
				new MySqlCommand("Insert INTO CompanyInfo (" + 
				"AddressLine1,AddressLine2,City,Company,Country,Document,PersonType,PostalCode,State," +
				"ImageData,ConcurrencyId) Values (" +
				"@AddressLine1,@AddressLine2,@City,@Company,@Country,@Document,@PersonType,@PostalCode,@State," +
				"@ImageData,@ConcurrencyId)",
				Manager.Connection,
				Manager.Transaction);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@AddressLine1", obj.AddressLine1);
			cmd.Parameters.AddWithValue("@AddressLine2", obj.AddressLine2);
			cmd.Parameters.AddWithValue("@City", obj.City);
			cmd.Parameters.AddWithValue("@Company", obj.Company);
			cmd.Parameters.AddWithValue("@Country", obj.Country);
			cmd.Parameters.AddWithValue("@Document", obj.Document);
			cmd.Parameters.AddWithValue("@PersonType", obj.PersonType);
			cmd.Parameters.AddWithValue("@PostalCode", obj.PostalCode);
			cmd.Parameters.AddWithValue("@State", obj.State);
			if (obj.ImageData != null)
				cmd.Parameters.AddWithValue("@ImageData", obj.ImageData);
			else
				cmd.Parameters.AddWithValue("@ImageData", DBNull.Value);
			// The stored version starts one above the object's current value, following the same
			// convention as the other inserts.
			cmd.Parameters.AddWithValue("@ConcurrencyId", (obj.ConcurrencyId + 1));
			// Zero affected rows is treated as a failed insert.
			if (cmd.ExecuteNonQuery() == 0)
				throw new Exception("Erro inderterminado na inclusão de informações da empresa.");
		}

		/// <summary>
		/// Optimistic update of the single company record: the WHERE clause matches only on
		/// ConcurrencyId, so the update succeeds only if nobody has saved since this object was
		/// read, and it increments the stored version.
		/// </summary>
		public void Update_CompanyInfo(CompanyInfo obj)
		{
			MySqlCommand cmd =
				new MySqlCommand("Update CompanyInfo Set " + 
				"AddressLine1=@AddressLine1,AddressLine2=@AddressLine2,City=@City,Company=@Company,Country=@Country,Document=@Document,PersonType=@PersonType," + 
				"PostalCode=@PostalCode,State=@State,ImageData=@ImageData,ConcurrencyId=ConcurrencyId + 1 " + 
				"Where ConcurrencyId = @ConcurrencyId",
				Manager.Connection,
				Manager.Transaction);
			cmd.Parameters.AddWithValue("@AddressLine1", obj.AddressLine1);
			cmd.Parameters.AddWithValue("@AddressLine2", obj.AddressLine2);
			cmd.Parameters.AddWithValue("@City", obj.City);
			cmd.Parameters.AddWithValue("@Company", obj.Company);
			cmd.Parameters.AddWithValue("@Country", obj.Country);
			cmd.Parameters.AddWithValue("@Document", obj.Document);
			cmd.Parameters.AddWithValue("@PersonType", obj.PersonType);
			cmd.Parameters.AddWithValue("@PostalCode", obj.PostalCode);
			cmd.Parameters.AddWithValue("@State", obj.State);
			// A null image clears the column by writing DBNull.
			if (obj.ImageData != null)
				cmd.Parameters.AddWithValue("@ImageData", obj.ImageData);
			else
				cmd.Parameters.AddWithValue("@ImageData", DBNull.Value);
			cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
			// When nothing was updated, the stored version is re-read to tell a concurrent edit
			// apart from other failures. Example: the object holds 3 but another save already
			// moved the row to 4, so 4 != 3 raises the "another user" message; a matching 3 means
			// the cause is unknown; no row at all means the record is missing.
			if (cmd.ExecuteNonQuery() == 0)
			{
				cmd =
					new MySqlCommand("Select ConcurrencyId From CompanyInfo",
						Manager.Connection,
						Manager.Transaction);
				MySqlDataReader dr = cmd.ExecuteReader();
				if (dr.Read())
				{
					int concurrency = dr.GetInt32(0);
					dr.Close();
					if (concurrency != obj.ConcurrencyId)
						throw new Exception("Outro usuário alterou as informações da empresa enquanto você as editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
					else
						throw new Exception("Erro desconhecido na atualização das informações da empresa.");
				}
				throw new Exception("Erro na atualização das informações da empresa. Informações não encontradas.");
			}
		}

		/// <summary>
		/// Builds the serialized UserData from the business object and inserts it with a few
		/// searchable columns alongside the blob.
		/// </summary>
		public void Insert_User(BusinessPA.BusObjects.User obj)
		{
			UserData data =
				new UserData();
			data.Active = obj.Active;
			// The blob stores ConcurrencyId as -1; the real version lives in the ConcurrencyId
			// column and Fetch_User overwrites the blob value from it.
			data.ConcurrencyId = -1;
			data.CustomerCode = obj.CustomerCode;
			data.Id = obj.Id;
			data.ImageBytes = obj.ImageBytes;
			data.IsAdmin = obj.IsAdmin;
			data.LoginId = obj.LoginId;
			data.MustChangePassword = obj.MustChangePassword;
			data.Name = obj.Name;
			data.Email = obj.Email;
			// The blob receives NewPassword as its Password field.
			data.Password = obj.NewPassword;
			data.IdUnidadeAdministrativa = obj.IdUnidadeAdministrativa;
			data.PasswordRecoveryAnswer = obj.PasswordRecoveryAnswer;
			data.PasswordRecoveryQuestion = obj.PasswordRecoveryQuestion;

			MySqlCommand cmd =
				new MySqlCommand("Insert INTO `USER` (" +
				"Id,LoginId,CustomerCode,`Password`," +
				"UnidadeAdministrativa,`Data`,ConcurrencyId) Values (" +
				"@Id,@LoginId,@CustomerCode,@Password," +
				"@UnidadeAdministrativa, @Data,@ConcurrencyId)",
				Manager.Connection,
				Manager.Transaction);
			cmd.Parameters.AddWithValue("@Id", data.Id);
			cmd.Parameters.AddWithValue("@LoginId", data.LoginId);
			cmd.Parameters.AddWithValue("@CustomerCode", data.CustomerCode);
			// The business object's Password is replaced by NewPassword before the column value is
			// computed, so obj.Password afterwards holds the password that was set.
			obj.Password = obj.NewPassword;
			// The Password column holds the result of GetStableHashCode on the password, not the
			// text itself.
			cmd.Parameters.AddWithValue("@Password", obj.Password.GetStableHashCode());
			cmd.Parameters.AddWithValue("@UnidadeAdministrativa", obj.IdUnidadeAdministrativa);
			cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
			cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
			if (cmd.ExecuteNonQuery() == 0)
				throw new Exception("Erro inderterminado na inclusão de usuário." + Environment.NewLine + "Usuário: " + obj.Name);
		}

		/// <summary>
		/// Inserts every object hanging off a SCHA, parents before children: each AVF, then its
		/// AVFFRs, then each AVFFR's AVFFRNTs, followed by the DISCAVFs and DISCAVFEXs with their
		/// RefAVFs.
		/// </summary>
		public void InsertSchaRelatedObjects(SCHA scha)
		{
			for (int i = 0; i < scha.AVFs.Count; i++)
			{
				BusinessPA.BusObjects.AVF avf = scha.AVFs[i];
				Insert_AVF(avf);
				// Matches the ConcurrencyId + 1 that the insert stored, so the in-memory object
				// and the row agree before it is marked clean.
				avf.ConcurrencyId += 1; // to be clean;
				avf.MarkMeClean(); // after here all the properties changed later are dirty
				for (int j = 0; j < avf.AVFFRS.Count; j++)
				{
					BusinessPA.BusObjects.AVFFR avffr = avf.AVFFRS[j];
					Insert_AVFFR(avffr);
					avffr.ConcurrencyId += 1; // to be clean;
					avffr.MarkMeClean(); // after here all the properties changed later are dirty
					for (int k = 0; k < avffr.AVFFRNTS.Count; k++)
					{
						BusinessPA.BusObjects.AVFFRNT avffrnt = avffr.AVFFRNTS[k];
						Insert_AVFFRNT(avffrnt);
						avffrnt.ConcurrencyId += 1; // to be clean;
						avffrnt.MarkMeClean(); // after here all the properties changed later are dirty
					}
				}
			}
			for (int i = 0; i < scha.DISCAVFs.Count; i++)
			{
				BusinessPA.BusObjects.DISCAVF discavf = scha.DISCAVFs[i];
				Insert_DISCAVF(discavf);
				discavf.ConcurrencyId += 1; // to be clean;
				discavf.MarkMeClean(); // after here all the properties changed later are dirty
			}
			for (int i = 0; i < scha.DISCAVFEXs.Count; i++)
			{
				BusinessPA.BusObjects.DISCAVFEX discavfex = scha.DISCAVFEXs[i];
				Insert_DISCAVFEX(discavfex);
				discavfex.ConcurrencyId += 1; // to be clean;
				discavfex.MarkMeClean(); // after here all the properties changed later are dirty
				for (int j = 0; j < discavfex.RefAVFs.Count; j++)
				{
					BusinessPA.BusObjects.RefAVF refAvf = discavfex.RefAVFs[j];
					Insert_RefAVF(refAvf);
					// RefAVF gets only MarkMeClean here; its ConcurrencyId is left as it was.
					refAvf.MarkMeClean(); // after here all the properties changed later are dirty
				}
			}
		}

		/// <summary>
		/// Copies the evaluation IdImportedFrom into NewEvalId: it loads its groups with their
		/// participations and denied AVFs, re-keys non-user participants and re-points
		/// participations to them, then inserts groups tree by tree under new ids.
		/// </summary>
		public void InsertEvalRelatedObjects(string IdImportedFrom, string NewEvalId)
		{
			#region Participations
			SafeDataReader dr;
			List<ParticipationData> participations = new List<ParticipationData>();
			List<EvalGroupData> eg = new List<EvalGroupData>();
			// The LEFT JOIN yields one row per participation plus one row with NULL Data for a
			// group without participations; ORDER BY E.Id keeps each group's rows consecutive,
			// which the grouping loop below relies on.
			MySqlCommand cmd =
				new MySqlCommand("Select E.*, P.Data From EvalGroup As E " +
				"LEFT JOIN Participation As P ON (E.Id=P.EvalGroupId) WHERE E.EvalId=@EvalId " +
				"ORDER BY E.Id",
				Manager.Connection,
				Manager.Transaction);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@EvalId", IdImportedFrom);
			dr = new SafeDataReader(cmd.ExecuteReader());
			string cur_eg = string.Empty;
			EvalGroupData x = null;
			List<ParticipationData> partEg = null;
			if (dr.Read())
			{ // evalgroups
				do {
					// A change of Id closes the previous group. Example rows
					// (g1,p1),(g1,p2),(g2,NULL) give g1 with [p1,p2] and g2 with an empty array.
					if (cur_eg != dr.GetString("Id"))
					{
						if (x != null)
						{
							x.Participations = partEg.ToArray();
							eg.Add(x);
						}
						x = new EvalGroupData();
						x.EvalId = dr.GetString("EvalId");
						x.ParentGroupId = dr.GetString("ParentGroupId");
						// Copied groups start at version 0 regardless of the source row's
						// ConcurrencyId.
						x.ConcurrencyId = 0;
						x.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
						x.Title = dr.GetString("Title");
						x.Description = dr.GetString("Description");
						x.Id = dr.GetString("Id");

						cur_eg = x.Id;
						partEg = new List<ParticipationData>();
					}
					if (!dr.IsDBNull(dr.GetOrdinal("Data")))
					{
						ParticipationData r =
							Util.DesserializeObject<ParticipationData>(
							Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader,
								dr.GetOrdinal("Data")));
						partEg.Add(r);
						// Each participation is also kept in a flat list so the non-user re-keying
						// below can reach every one of them.
						participations.Add(r);
					}
				} while (dr.Read());
				// The loop only flushes a group when the next one starts, so the last group has to
				// be added after the loop.
				if (x != null)
				{
					x.Participations = partEg.ToArray();
					eg.Add(x);
				}
			}
			dr.Close();
			#endregion

			#region EvalGroup Denied AVFs
			// Same group ordering as the first query, so the arrays collected here line up by
			// position with the eg list.
			cmd =
				new MySqlCommand("Select D.*, E.Id as EGId From EvalGroup As E " +
				"LEFT JOIN DeniedAVFEG As D ON (E.Id=D.ObjectId) WHERE E.EvalId=@EvalId " +
				"ORDER BY E.Id",
				Manager.Connection,
				Manager.Transaction);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@EvalId", IdImportedFrom);
			dr = new SafeDataReader(cmd.ExecuteReader());
			cur_eg = string.Empty;
			List<DeniedAVFData[]> eg_davfs = new List<DeniedAVFData[]>();
			List<DeniedAVFData> davfs = new List<DeniedAVFData>();
			if (dr.Read())
			{ // evalgroups
				do {
					// An empty cur_eg marks the first row; it only records the group id without
					// flushing anything.
					if (!Util.IsNullOrBlank(cur_eg))
					{
						if (cur_eg != dr.GetString("EgId"))
						{
							eg_davfs.Add(davfs.ToArray());
							cur_eg = dr.GetString("EgId");
							davfs = new List<DeniedAVFData>();
						}
					}
					else
					{
						cur_eg = dr.GetString("EgId");
					}
					// With the LEFT JOIN a group lacking denied AVFs still yields one row whose D
					// columns are NULL, read as an empty Id, so it contributes an empty array
					// instead of being skipped.
					if (dr.GetString("Id") != string.Empty)
					{ // there's one AVF denied for EG
						DeniedAVFData davf = new DeniedAVFData();
						davf.EvalGroupDenied = true;
						davf.Id = dr.GetString("Id");
						davf.AVFId = dr.GetString("AVFId");
						davf.ObjectId = dr.GetString("ObjectId");
						davf.ConcurrencyId = 0;
						davfs.Add(davf);
					}
				} while (dr.Read());
				eg_davfs.Add(davfs.ToArray());
			}
			dr.Close();

			// Denied AVFs are attached by index, so eg[i] gets eg_davfs[i]; this depends on both
			// queries returning the same groups in the same order.
			if (eg.Count > 0 && eg_davfs.Count > 0)
			{
				for (int i = 0; i < eg.Count; i++)
				{
					eg[i].DeniedAVFs = eg_davfs[i];
				}
			}
			#endregion

			#region NonUserParticipants
			List<NonUserParticipantData> nus =
				new List<NonUserParticipantData>();
			cmd =
				new MySqlCommand("Select * From NonUserParticipant Where EvalId=@EvalId",
				Manager.Connection,
				Manager.Transaction);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@EvalId", IdImportedFrom);
			dr = new SafeDataReader(cmd.ExecuteReader());
			while (dr.Read())
			{
				NonUserParticipantData data =
					Util.DesserializeObject<NonUserParticipantData>(
					Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader,
						dr.GetOrdinal("Data")));
				// Only non-user participants stored under the source evaluation are copied, each
				// moved to the new evaluation at version 0.
				data.EvalId = NewEvalId;
				data.ConcurrencyId = 0;
				nus.Add(data);
			}
			dr.Close();
			// ToList fixes each new id once; left as a deferred query, every enumeration would
			// call Guid.NewGuid again and the participations and inserted rows would get different
			// ids. Guids are turned into 32 hex characters without dashes.
			var change = (from n in nus
						 select new { Nonuser = n, NewId = Guid.NewGuid().ToString().Replace("-", "") }).ToList();
			// The composite key only matches participations that actually have a non-user id
			// (IsNonUser true) and whose id equals a copied non-user's old id; user participations
			// are untouched.
			var ppsNew = from p in participations
						 join ch in change on new { IsNonUser = !string.IsNullOrEmpty(p.NonUserParticipantId), Id = p.NonUserParticipantId } equals new { IsNonUser = true, Id = ch.Nonuser.Id }
						 select new { Participation = p, NewNonUserId = ch.NewId };
			// This runs before the next loop overwrites Nonuser.Id, because the join compares
			// against the old ids while it is enumerated here.
			foreach (var p in ppsNew)
			{
				p.Participation.NonUserParticipantId = p.NewNonUserId;
			}
			foreach (var nu in change)
			{
				nu.Nonuser.Id = nu.NewId;
				nu.Nonuser.EvalId = NewEvalId;
				Insert_NonUserParticipantData(nu.Nonuser);
			}
			#endregion

			// Groups with an empty ParentGroupId are the roots; the recursion reaches the other
			// groups through their parents.
			var bases =
				from g in eg
				where string.IsNullOrEmpty(g.ParentGroupId)
				select g;
			foreach (EvalGroupData b in bases)
				CreateNewIdsForImportedEvalGroups(eg, NewEvalId, b);
		}

		/// <summary>
		/// Gives group d a new id, moves its participations and denied AVFs to it under new ids,
		/// inserts it, then repeats for its children. A group is thus always inserted before its
		/// children.
		/// </summary>
		private void CreateNewIdsForImportedEvalGroups(List<EvalGroupData> evalgroups, string NewEvalId, EvalGroupData d)
		{
			d.EvalId = NewEvalId;
			// The old id is kept because children still reference it in ParentGroupId until they
			// are visited below.
			string oldId = d.Id;
			d.Id = System.Guid.NewGuid().ToString().Replace("-", "");
			foreach (ParticipationData part in d.Participations)
			{
				part.EvalGroupId = d.Id;
				part.Id = System.Guid.NewGuid().ToString().Replace("-", "");
			}
			foreach (DeniedAVFData davf in d.DeniedAVFs)
			{
				davf.ObjectId = d.Id;
				davf.Id = System.Guid.NewGuid().ToString().Replace("-", "");
			}
			// The group is inserted with its participations and denied AVFs already pointing at
			// the new id.
			Insert_EvalGroupData(d);
			var childs =
				from c in evalgroups
				where c.ParentGroupId == oldId
				select c;
			foreach (EvalGroupData c in childs)
			{
				// Each child is re-parented to the new id before its own recursion replaces its id
				// in turn.
				c.ParentGroupId = d.Id;
				CreateNewIdsForImportedEvalGroups(evalgroups, NewEvalId, c);
			}
		}

		/// <summary>
		/// Inserts one AVF; the blob stores ConcurrencyId as -1 while the column stores the
		/// object's value plus one, and Active goes both into the blob and into its own column.
		/// </summary>
		public void Insert_AVF(BusinessPA.BusObjects.AVF obj)
		{
			MySqlCommand cmd =
				new MySqlCommand("Insert INTO AVF (Id,SCHAId,`Data`,Active,ConcurrencyId) Values (@Id,@SCHAId,@Data,@Active,@ConcurrencyId)",
				Manager.Connection,
				Manager.Transaction);
			AVFData data =
				new AVFData();
			data.ConcurrencyId = -1;
			data.Description = obj.Description;
			data.Id = obj.Id;
			data.Active = obj.Active;
			data.Meaning = obj.Meaning;
			data.SCHAId = obj.SCHAId;
			cmd.Parameters.AddWithValue("@Id", data.Id);
			cmd.Parameters.AddWithValue("@SCHAId", data.SCHAId);
			cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
			cmd.Parameters.AddWithValue("@Active", obj.Active);
			cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
			if (cmd.ExecuteNonQuery() == 0)
				throw new Exception("Erro inderterminado na inclusão de fator de avaliação." + Environment.NewLine + "Fator: " + obj.Description);
			// OldDescription is only brought up to date after the insert affected a row; on
			// failure the exception is thrown before it.
			obj.OldDescription = obj.Description;
		}

		/// <summary>
		/// Inserts an administrative unit as plain columns, with no serialized blob.
		/// </summary>
		public void Insert_UnidadeAdministrativa(BusinessPA.BusObjects.UnidadeAdministrativa obj)
		{
			MySqlCommand cmd =
				new MySqlCommand("Insert INTO UnidadeAdministrativa (Id,IdPai,Nome,ConcurrencyId) Values (@Id,@IdPai,@Nome,@ConcurrencyId)",
				Manager.Connection,
				Manager.Transaction);
			cmd.Parameters.AddWithValue("@Id", obj.Id);
			// A blank parent id is sent as null instead of as the blank value itself.
			if (Util.IsNullOrBlank(obj.IdPai))
				cmd.Parameters.AddWithValue("@IdPai", null);
			else
				cmd.Parameters.AddWithValue("@IdPai", obj.IdPai);
			cmd.Parameters.AddWithValue("@Nome", obj.Nome);
			cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
			if (cmd.ExecuteNonQuery() == 0)
				throw new Exception("Erro inderterminado na inclusão de unidade administrativa." + Environment.NewLine + "Unidade: " + obj.Nome);
		}

		/// <summary>
		/// Inserts one AVFFR as a serialized blob keyed by its own id and its AVF's id, following
		/// the same -1 blob / value-plus-one column version convention as Insert_AVF.
		/// </summary>
		public void Insert_AVFFR(BusinessPA.BusObjects.AVFFR obj)
		{
			AVFFRData data =
				new AVFFRData();
			data.AVFId = obj.AVFId;
			data.ConcurrencyId = -1;
			data.Description = obj.Description;
			data.HideUniqueNoteValue = obj.HideUniqueNoteValue;
			data.Id = obj.Id;
			data.Order = obj.Order;
			MySqlCommand cmd =
				new MySqlCommand("Insert INTO AVFFR (Id,AVFId,`Data`,ConcurrencyId) Values (@Id,@AVFId,@Data,@ConcurrencyId)",
				Manager.Connection,
				Manager.Transaction);
			cmd.Parameters.AddWithValue("@Id", data.Id);
			cmd.Parameters.AddWithValue("@AVFId", data.AVFId);
			cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
			cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
			if (cmd.ExecuteNonQuery() == 0)
				throw new Exception("Erro inderterminado na inclusão de frase de fator de avaliação." + Environment.NewLine + "Frase: " + obj.Description);
		}
	}
}

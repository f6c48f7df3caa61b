/*
 * Reads and writes rows through OleDb for the DALAccess data layer. It inserts, updates and
 * deletes company info, users, AVF records and their AVFFR phrases, and UnidadeAdministrativa
 * units, and it copies an evaluation's groups, participations, denied AVFs and non-user
 * participants into a new evaluation. Every command runs on Manager.Connection inside
 * Manager.Transaction, so all the writes of one call share the caller's transaction. Optimistic
 * concurrency rests on a ConcurrencyId column: inserts store the caller's value plus one, and
 * updates match the current value and increment it. When an update affects no row, the current
 * value is read back to tell a concurrent edit from a missing row. Most entities are stored as a
 * serialized Data blob, with only their keys and a few filter columns kept as real columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MineRex;
using Csla;
using Csla.Data;
using System.Data;
using BusinessPA.BusObjects;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using BusinessPA;
using BusinessPA.DAL;

namespace BusinessPA.DAL
{
    partial class DALAccess : IDALPA
    {
        #region Update_CompanyInfo
        /// <summary>
        /// Updates the company record under optimistic concurrency. The WHERE clause filters only
        /// on ConcurrencyId and not on any Id, so the table is handled as one row. OleDbCommand
        /// binds parameters by position, so they are added in the same order as their placeholders
        /// appear in the SQL.
        /// </summary>
        public void Update_CompanyInfo(BusinessPA.BusObjects.CompanyInfo obj)
        {
            OleDbCommand command = new OleDbCommand("Update CompanyInfo Set AddressLine1=@AddressLine1,AddressLine2=@AddressLine2,City=@City," +
                "Company=@Company,Country=@Country,Document=@Document,PersonType=@PersonType,PostalCode=@PostalCode,State=@State,ImageData=@ImageData," +
                "ConcurrencyId=ConcurrencyId + 1  Where ConcurrencyId = @ConcurrencyId", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@AddressLine1", obj.AddressLine1);
            command.Parameters.AddWithValue("@AddressLine2", obj.AddressLine2);
            command.Parameters.AddWithValue("@City", obj.City);
            command.Parameters.AddWithValue("@Company", obj.Company);
            command.Parameters.AddWithValue("@Country", obj.Country);
            command.Parameters.AddWithValue("@Document", obj.Document);
            command.Parameters.AddWithValue("@PersonType", obj.PersonType);
            command.Parameters.AddWithValue("@PostalCode", obj.PostalCode);
            command.Parameters.AddWithValue("@State", obj.State);
            // AddWithValue cannot infer a type from a null reference, so a missing image is sent
            // as DBNull and the column is cleared.
            if (obj.ImageData != null)
            {
                command.Parameters.AddWithValue("@ImageData", obj.ImageData);
            }
            else
            {
                command.Parameters.AddWithValue("@ImageData", DBNull.Value);
            }

            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);

            // No affected row means either the stored ConcurrencyId moved on or the row is gone.
            // The follow-up query reads the first row's value to tell these two cases apart and
            // raise a specific message.
            if (command.ExecuteNonQuery() == 0)
            {
                //retrieve concurrency info and give comprehensive message
                command = new OleDbCommand("Select ConcurrencyId From CompanyInfo", Manager.Connection, Manager.Transaction);
                OleDbDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    // The reader is closed before throwing so that no open reader is left on the
                    // shared connection.
                    int ConcurrencyId = reader.GetInt32(0);
                    reader.Close();
                    // A differing value means another user saved first. For example, the object
                    // holds 4 but the table holds 5, so the user is told to refresh and resubmit.
                    if (ConcurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception(String.Format("Outro usuário alterou as informações da empresa enquanto você as editava.{0}Atualize seus dados e reenvie as alterações.", Environment.NewLine));
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização das informações da empresa.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização das informações da empresa. Informações não encontradas.");
                }

            }
        }
        #endregion

        /// <summary>
        /// Inserts a new user. The login, customer code, hashed password and unit go into their own
        /// columns, and a full UserData snapshot is serialized into the Data column.
        /// </summary>
        public void Insert_User(BusinessPA.BusObjects.User obj)
        {
            // inserts user data
            UserData userdata = new UserData();
            userdata.Active = obj.Active;
            // The snapshot's own ConcurrencyId is set to -1 because the real value lives in the
            // ConcurrencyId column.
            userdata.ConcurrencyId = -1;
            userdata.CustomerCode = obj.CustomerCode;
            userdata.Id = obj.Id;
            userdata.ImageBytes = obj.ImageBytes;
            userdata.IsAdmin = obj.IsAdmin;
            userdata.LoginId = obj.LoginId;
            userdata.MustChangePassword = obj.MustChangePassword;
            userdata.Name = obj.Name;
            userdata.Email = obj.Email;
            // The snapshot takes the password from NewPassword, the value the caller has just
            // entered.
            userdata.Password = obj.NewPassword;
            userdata.IdUnidadeAdministrativa = obj.IdUnidadeAdministrativa;
            userdata.PasswordRecoveryAnswer = obj.PasswordRecoveryAnswer;
            userdata.PasswordRecoveryQuestion = obj.PasswordRecoveryQuestion;

            OleDbCommand command = new OleDbCommand("Insert INTO [USER] (Id,LoginId,CustomerCode,[Password], UnidadeAdministrativa,Data,ConcurrencyId) " +
                "Values (@Id,@LoginId,@CustomerCode,@Password,@UnidadeAdministrativa, @Data,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", userdata.Id);
            command.Parameters.AddWithValue("@LoginId", userdata.LoginId);
            command.Parameters.AddWithValue("@CustomerCode", userdata.CustomerCode);
            // Copies NewPassword into Password before it is used below. This means the object
            // already holds the stored password once the insert succeeds.
            obj.Password = obj.NewPassword;
            // The Password column receives the GetStableHashCode result of the password text, not
            // the text itself.
            command.Parameters.AddWithValue("@Password", obj.Password.GetStableHashCode());
            command.Parameters.AddWithValue("@UnidadeAdministrativa", obj.IdUnidadeAdministrativa);
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(userdata));
            // Stores the caller's ConcurrencyId plus one. A new object at 0 is written as 1, and
            // callers are expected to raise their in-memory value to match.
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception(String.Format("Erro inderterminado na inclusão de usuário.{0}Usuário: {1}", Environment.NewLine, obj.Name));
            }
        }

        /// <summary>
        /// Inserts every child object of a SCHA, always parents before children: each AVF, then its
        /// AVFFR phrases, then each phrase's AVFFRNT rows. After these come the DISCAVFs, then each
        /// DISCAVFEX followed by its RefAVF links.
        /// </summary>
        public void InsertSchaRelatedObjects(BusinessPA.BusObjects.SCHA scha)
        {
            foreach (AVF avf in scha.AVFs)
            {
                Insert_AVF(avf);
                // The insert wrote ConcurrencyId + 1, so the in-memory value is raised by one to
                // match the row. Without this, the next update would fail its concurrency check.
                // MarkMeClean then stops the object from being saved again as new.
                avf.ConcurrencyId += 1;
                avf.MarkMeClean();
                foreach (AVFFR avfffr in avf.AVFFRS)
                {
                    Insert_AVFFR(avfffr);
                    avfffr.ConcurrencyId += 1;
                    avfffr.MarkMeClean();
                    foreach (AVFFRNT avfffrnt in avfffr.AVFFRNTS)
                    {
                        Insert_AVFFRNT(avfffrnt);
                        avfffrnt.ConcurrencyId += 1;
                        avfffrnt.MarkMeClean();
                    }
                }
            }
            foreach (DISCAVF discavf in scha.DISCAVFs)
            {
                Insert_DISCAVF(discavf);
                discavf.ConcurrencyId += 1;
                discavf.MarkMeClean();
            }
            foreach (DISCAVFEX discavfex in scha.DISCAVFEXs)
            {
                Insert_DISCAVFEX(discavfex);
                discavfex.ConcurrencyId += 1;
                discavfex.MarkMeClean();
                foreach (RefAVF refavf in discavfex.RefAVFs)
                {
                    // RefAVF links are only marked clean; their ConcurrencyId is not incremented
                    // here.
                    Insert_RefAVF(refavf);
                    refavf.MarkMeClean();
                }
            }

        }

        /// <summary>
        /// Copies the evaluation groups, participations, denied AVFs and non-user participants of
        /// evaluation IdImportedFrom into evaluation NewEvalId. First everything is loaded into
        /// memory, then fresh ids are issued and the rows are inserted. Participations, denied AVFs
        /// and groups are inserted through Insert_EvalGroupData, and non-users through
        /// Insert_NonUserParticipantData.
        /// </summary>
        public void InsertEvalRelatedObjects(string IdImportedFrom, string NewEvalId)
        {
            SafeDataReader sr;
            var Participations = new List<ParticipationData>();
            // One query returns a row per group and participation pair. The LEFT JOIN yields a
            // single row with a null Data value for a group with no participations. ORDER BY E.Id
            // keeps each group's rows together, which the change-of-Id detection below depends on.
            var EvalGroups = new List<EvalGroupData>();
            //EvalGroups
            OleDbCommand cmd = new OleDbCommand("Select E.*, P.Data From EvalGroup As E " +
                "LEFT JOIN Participation As P ON (E.Id=P.EvalGroupId) WHERE E.EvalId=@EvalId ORDER BY E.Id", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@EvalId", IdImportedFrom);
            sr = new SafeDataReader(cmd.ExecuteReader());
            string CurrentGroupId = string.Empty;
            EvalGroupData evalGroupData = null;
            List<ParticipationData> lParticipations = null;
            while (sr.Read())
            {
                // A new Id means the previous group is complete. That group receives its collected
                // participations and is added before a new EvalGroupData is started. For example,
                // rows with group ids A, A, B produce group A with two entries, then begin B.
                if (CurrentGroupId != sr.GetString("Id"))
                {
                    if (evalGroupData != null)
                    {
                        evalGroupData.Participations = lParticipations.ToArray();
                        EvalGroups.Add(evalGroupData);
                    }
                    evalGroupData = new EvalGroupData();
                    evalGroupData.EvalId = sr.GetString("EvalId");
                    evalGroupData.ParentGroupId = sr.GetString("ParentGroupId");
                    // ConcurrencyId is reset to 0 because the copy is a new row. EvalId and Id are
                    // still the source values here and are replaced later by
                    // CreateNewIdsForImportedEvalGroups.
                    evalGroupData.ConcurrencyId = 0;
                    evalGroupData.AllowAutoeval = sr.GetBoolean("AllowAutoeval");
                    evalGroupData.Title = sr.GetString("Title");
                    evalGroupData.Description = sr.GetString("Description");
                    evalGroupData.Id = sr.GetString("Id");
                    CurrentGroupId = evalGroupData.Id;
                    lParticipations = new List<ParticipationData>();
                }
                // Rows without a participation carry a null Data value and are skipped, which
                // leaves that group with an empty array. Each participation is kept both per group
                // and in the flat Participations list that is used for the non-user remapping.
                if (!sr.IsDBNull(sr.GetOrdinal("Data")))
                {
                    var bytes = Util.GetLongBinaryValue(sr.DataReader as OleDbDataReader, sr.GetOrdinal("Data"));
                    ParticipationData participationData = Util.DesserializeObject<ParticipationData>(bytes);
                    lParticipations.Add(participationData);
                    Participations.Add(participationData);
                }

            }
            // The loop only flushes a group when the next one starts, so the last group is flushed
            // here. If the evaluation has no groups, nothing is added.
            if (evalGroupData != null)
            {
                evalGroupData.Participations = lParticipations.ToArray();
                EvalGroups.Add(evalGroupData);
            }
            sr.Close();
            //DeniedAVF
            cmd = new OleDbCommand("Select D.*, E.Id as EGId From EvalGroup As E " +
                "LEFT JOIN DeniedAVFEG As D ON (E.Id=D.ObjectId) WHERE E.EvalId=@EvalId ORDER BY E.Id", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@EvalId", IdImportedFrom);
            sr = new SafeDataReader(cmd.ExecuteReader());
            CurrentGroupId = string.Empty;
            List<DeniedAVFData[]> lDeniedAVFs = new List<DeniedAVFData[]>();
            List<DeniedAVFData> lCurrentDeniedAVFs = new List<DeniedAVFData>();
            while (sr.Read())
            {
                // Builds one array per group. CurrentGroupId starts empty, so the first row only
                // records its group; each later change of EgId closes the array of the previous
                // group.
                if (!Util.IsNullOrBlank(CurrentGroupId))
                {
                    if (CurrentGroupId != sr.GetString("EgId"))
                    {
                        lDeniedAVFs.Add(lCurrentDeniedAVFs.ToArray());
                        CurrentGroupId = sr.GetString("EgId");
                        lCurrentDeniedAVFs = new List<DeniedAVFData>();
                    }
                }
                else
                {
                    CurrentGroupId = sr.GetString("EgId");
                }
                // For a group without denied entries the joined Id is null, which SafeDataReader
                // returns as an empty string. Such a row adds nothing and leaves an empty array
                // for that group.
                if (sr.GetString("Id") != string.Empty)
                {
                    DeniedAVFData deniedAVF = new DeniedAVFData();
                    deniedAVF.EvalGroupDenied = true;
                    deniedAVF.Id = sr.GetString("Id");
                    deniedAVF.AVFId = sr.GetString("AVFId");
                    deniedAVF.ObjectId = sr.GetString("ObjectId");
                    deniedAVF.ConcurrencyId = 0;
                    lCurrentDeniedAVFs.Add(deniedAVF);
                }
            }
            // Closes the array of the last group that was read. When no rows came back at all,
            // this still adds one empty array.
            lDeniedAVFs.Add(lCurrentDeniedAVFs.ToArray());
            sr.Close();
            if (EvalGroups.Count > 0 && lDeniedAVFs.Count > 0)
            {
                // Arrays are matched to groups by position. This works because both queries order
                // by E.Id and each produce exactly one entry per group. For example, group 0 gets
                // lDeniedAVFs[0].
                for (int i = 0; i < EvalGroups.Count; i++)
                {
                    EvalGroups[i].DeniedAVFs = lDeniedAVFs[i];
                }
            }
            //NonUserParticipant
            var data = new List<NonUserParticipantData>();
            cmd = new OleDbCommand("Select * From NonUserParticipant Where EvalId=@EvalId", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@EvalId", IdImportedFrom);
            sr = new SafeDataReader(cmd.ExecuteReader());
            // Non-user participants are deserialized from their Data blob and moved to NewEvalId
            // with ConcurrencyId 0.
            while (sr.Read())
            {
                NonUserParticipantData nudata = Util.DesserializeObject<NonUserParticipantData>(Util.GetLongBinaryValue(sr.DataReader as OleDbDataReader, sr.GetOrdinal("Data")));
                nudata.EvalId = NewEvalId;
                nudata.ConcurrencyId = 0;
                data.Add(nudata);
            }
            sr.Close();
            // Pairs each non-user with a new 32-character id, which is a GUID with its hyphens
            // removed. ToList fixes these ids once, so the join below and the insert loop see the
            // same values.
            var pardata = data.Select(x => new { Nonuser = x, NewId = Guid.NewGuid().ToString().Replace("-", "") }).ToList();
            // Group join on (has id, id). The A flag keeps participations with an empty
            // NonUserParticipantId from matching anything. A participation pointing to non-user X,
            // whose new id is N, gets N. A participation with no match keeps its old value,
            // including an empty one.
            var query = from p in Participations
                        join nu in pardata
                        on new { A = !string.IsNullOrEmpty(p.NonUserParticipantId), B = p.NonUserParticipantId } equals new { A = true, B = nu.Nonuser.Id } into delta
                        select new { Participation = p, NewNonUserId = delta.FirstOrDefault() == null ? p.NonUserParticipantId : delta.FirstOrDefault() != null ? delta.First().NewId : "" };
            // Repoints the participations before the groups are inserted, so the copied
            // participations reference the new non-user ids.
            foreach (var item in query)
            {
                item.Participation.NonUserParticipantId = item.NewNonUserId;
            }
            // Each non-user is inserted under its new id and evaluation; this happens before any
            // group is inserted.
            foreach (var item in pardata)
            {
                item.Nonuser.Id = item.NewId;
                item.Nonuser.EvalId = NewEvalId;
                Insert_NonUserParticipantData(item.Nonuser);
            }
            //Create new Ids
            var hierarchyEvalGroups = from g in EvalGroups
                                      where String.IsNullOrEmpty(g.ParentGroupId)
                                      select g;
            foreach (EvalGroupData egData in hierarchyEvalGroups)
            {
                CreateNewIdsForImportedEvalGroups(EvalGroups, NewEvalId, egData);
            }
        }

        /// <summary>
        /// Gives a group a new id under NewEvalId and repoints its participations and denied AVFs
        /// to that id, each with a new id of its own. The group is then inserted, and the same is
        /// done for its children, so each parent row is written before its children.
        /// </summary>
        private void CreateNewIdsForImportedEvalGroups(List<EvalGroupData> evalgroups, string NewEvalId, EvalGroupData egData)
        {
            egData.EvalId = NewEvalId;
            // The old id must be captured before it is replaced, because children still hold it in
            // ParentGroupId and are found by it below.
            string oldId = egData.Id;
            egData.Id = Guid.NewGuid().ToString().Replace("-", "");
            foreach (var p in egData.Participations)
            {
                p.EvalGroupId = egData.Id;
                p.Id = Guid.NewGuid().ToString().Replace("-", "");
            }
            foreach (var d in egData.DeniedAVFs)
            {
                d.ObjectId = egData.Id;
                d.Id = Guid.NewGuid().ToString().Replace("-", "");
            }
            Insert_EvalGroupData(egData);
            //query childs
            foreach (var item in from eG in evalgroups
                                 where eG.ParentGroupId == oldId
                                 select eG)
            {
                // The child's ParentGroupId is rewritten to the parent's new id before recursing.
                // That value is what gets inserted for the child, and the child's old id then
                // finds the next level down.
                item.ParentGroupId = egData.Id;
                CreateNewIdsForImportedEvalGroups(evalgroups, NewEvalId, item);
            }
        }
        #region Insert AVF
        /// <summary>
        /// Inserts an AVF. Id, SCHAId and Active go into their own columns, and an AVFData snapshot
        /// is serialized into Data.
        /// </summary>
        public void Insert_AVF(BusinessPA.BusObjects.AVF obj)
        {
            OleDbCommand command = new OleDbCommand("Insert INTO AVF (Id,SCHAId,Data,Active,ConcurrencyId) Values (@Id,@SCHAId,@Data,@Active,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            AVFData avfData = new AVFData();
            avfData.ConcurrencyId = -1;
            avfData.Description = obj.Description;
            avfData.Id = obj.Id;
            avfData.Active = obj.Active;
            avfData.Meaning = obj.Meaning;
            avfData.SCHAId = obj.SCHAId;
            command.Parameters.AddWithValue("@Id", avfData.Id);
            command.Parameters.AddWithValue("@SCHAId", avfData.SCHAId);
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(avfData));
            command.Parameters.AddWithValue("@Active", obj.Active);
            // Stores ConcurrencyId + 1, like the other inserts. InsertSchaRelatedObjects then
            // raises the in-memory value to match.
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception(String.Format("Erro inderterminado na inclusão de fator de avaliação.{0}Fator: {1}", Environment.NewLine, obj.Description));
            }
            // Records the saved description as OldDescription. Update_AVF compares the two to
            // detect a rename, and on a rename it rewrites the formulas that mention the factor.
            obj.OldDescription = obj.Description;
        }
        #endregion
        #region Insert UnidadeAdministrativa
        /// <summary>
        /// Inserts an administrative unit. A null or blank IdPai is written as DBNull, making the
        /// unit a top-level one.
        /// </summary>
        public void Insert_UnidadeAdministrativa(BusinessPA.BusObjects.UnidadeAdministrativa obj)
        {
            OleDbCommand command = new OleDbCommand("Insert INTO UnidadeAdministrativa (Id,IdPai,Nome,ConcurrencyId) Values (@Id,@IdPai,@Nome,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", obj.Id);
            if (Util.IsNullOrBlank(obj.IdPai))
            {
                command.Parameters.AddWithValue("@IdPai", DBNull.Value);
            }
            else
            {
                command.Parameters.AddWithValue("@IdPai", obj.IdPai);
            }
            command.Parameters.AddWithValue("@Nome", obj.Nome);
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception(String.Format("Erro inderterminado na inclusão de unidade administrativa.{0}Unidade: {1}", Environment.NewLine, obj.Nome));
            }
        }
        #endregion
        #region Insert AVFFR
        /// <summary>
        /// Inserts an AVFFR phrase under its AVF, with the description, order and
        /// HideUniqueNoteValue kept only in the serialized Data blob.
        /// </summary>
        public void Insert_AVFFR(BusinessPA.BusObjects.AVFFR obj)
        {
            AVFFRData avfffrData = new AVFFRData();
            avfffrData.AVFId = obj.AVFId;
            avfffrData.ConcurrencyId = -1;
            avfffrData.Description = obj.Description;
            avfffrData.HideUniqueNoteValue = obj.HideUniqueNoteValue;
            avfffrData.Id = obj.Id;
            avfffrData.Order = obj.Order;
            OleDbCommand command = new OleDbCommand("Insert INTO AVFFR (Id,AVFId,Data,ConcurrencyId) Values (@Id,@AVFId,@Data,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", avfffrData.Id);
            command.Parameters.AddWithValue("@AVFId", avfffrData.AVFId);
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(avfffrData));
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (command.ExecuteNonQuery() == 0)
            {
                throw new Exception(String.Format("Erro inderterminado na inclusão de frase de fator de avaliação.{0}Frase: {1}", Environment.NewLine, obj.Description));
            }
        }
        #endregion
        #region Fetch_AVFFR
        /// <summary>
        /// Loads one AVFFR from its Data blob, then loads its AVFFRNT rows ordered by Order. A null
        /// id is sent as an empty string, which matches no row.
        /// </summary>
        public AVFFRData Fetch_AVFFR(string AVFFRId)
        {
            AVFFRData avfffrData = null;
            OleDbCommand cmd = new OleDbCommand("Select * From AVFFR Where Id=@Id", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@Id", AVFFRId ?? string.Empty);
            OleDbDataReader sr = cmd.ExecuteReader();
            // If several rows matched, the last one read would win. The ConcurrencyId column
            // overrides the value inside the blob, since the column is the one that updates keep
            // current.
            while (sr.Read())
            {
                avfffrData = Util.DesserializeObject<AVFFRData>(
                    Util.GetLongBinaryValue(sr, sr.GetOrdinal("Data")));
                avfffrData.ConcurrencyId = sr.GetInt32(sr.GetOrdinal("ConcurrencyId"));
            }
            sr.Close();
            // Throws InfoException when no phrase has that id; the AVFFRNT query then never runs.
            if (avfffrData == null)
            {
                throw new InfoException("Não foi possível encontrar informações da frase com identificação '" + AVFFRId + "'.");
            }
            //AVFFRNT
            cmd = new OleDbCommand("Select * From AVFFRNT Where AVFFRId=@AVFFRId ORDER BY [Order]", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@AVFFRId", AVFFRId ?? string.Empty);
            sr = cmd.ExecuteReader();
            List<AVFFRNTData> lsAVFFRNTData = new List<AVFFRNTData>();
            // AVFFRNT rows are read column by column, not from a blob: NT as a float, Order as a
            // 16-bit integer.
            while (sr.Read())
            {
                AVFFRNTData avfffrntData = new AVFFRNTData();
                avfffrntData.Id = sr.GetString(sr.GetOrdinal("Id"));
                avfffrntData.AVFFRID = sr.GetString(sr.GetOrdinal("AVFFRId"));
                avfffrntData.NT = sr.GetFloat(sr.GetOrdinal("NT"));
                avfffrntData.Order = sr.GetInt16(sr.GetOrdinal("Order"));
                avfffrntData.ConcurrencyId = sr.GetInt32(sr.GetOrdinal("ConcurrencyId"));
                lsAVFFRNTData.Add(avfffrntData);
            }
            avfffrData.AVFFRNTS = lsAVFFRNTData.ToArray();
            sr.Close();
            return avfffrData;
        }
        #endregion
        #region Delete_AVF
        /// <summary>
        /// Removes an AVF. The DISCAVFEX rows linked to it through RefAVF are deleted first, then
        /// the AVF row itself. Neither statement checks how many rows were affected.
        /// </summary>
        public void Delete_AVF(BusinessPA.BusObjects.AVF obj)
        {
            //dar um DELETE em DiscAVFEX relativos a esse AVF
            OleDbCommand cmd = new OleDbCommand("DELETE D.* FROM DISCAVFEX As D INNER JOIN RefAVF As R ON (D.Id= R.DISCAVFEXId AND R.AVFId=@AVFId)", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@AVFId", obj.Id);
            cmd.ExecuteNonQuery();
            //não precisar se preocupar com restrições de integridade após o DELETE porque elas estão na memória e todas referenciadas foram tratadas
            OleDbCommand command = new OleDbCommand("DELETE * FROM AVF WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.ExecuteNonQuery();
        }
        #endregion
        #region Delete_User
        /// <summary>
        /// Deletes the user row by id; an id that matches nothing is not reported.
        /// </summary>
        public void Delete_User(string UserId)
        {
            OleDbCommand command = new OleDbCommand("DELETE * FROM [USER] WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", UserId);
            command.ExecuteNonQuery();
        }
        #endregion
        #region Delete_AVFFR
        /// <summary>
        /// Deletes the AVFFR row only; its AVFFRNT rows are not touched by this method.
        /// </summary>
        public void Delete_AVFFR(string AVFFRId)
        {
            OleDbCommand command = new OleDbCommand("DELETE * FROM AVFFR WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", AVFFRId);
            command.ExecuteNonQuery();
        }
        #endregion
        #region Update_AVF
        /// <summary>
        /// Updates an AVF under optimistic concurrency by matching both Id and the expected
        /// ConcurrencyId and incrementing it. After a successful update it propagates a description
        /// change into the formulas of the DISCAVFEX rows that reference this AVF.
        /// </summary>
        public void Update_AVF(BusinessPA.BusObjects.AVF obj)
        {
            OleDbCommand command = new OleDbCommand("Update AVF SET SCHAId=@SCHAId, Data=@Data,Active=@Active, ConcurrencyId=@ConcurrencyId + 1 " +
                "Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", Manager.Connection, Manager.Transaction);
            command.CommandType = CommandType.Text;
            AVFData avfData = new AVFData();
            avfData.ConcurrencyId = -1;
            avfData.Description = obj.Description;
            avfData.Id = obj.Id;
            avfData.Active = obj.Active;
            avfData.Meaning = obj.Meaning;
            avfData.SCHAId = obj.SCHAId;
            command.Parameters.AddWithValue("@SCHAId", avfData.SCHAId);
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(avfData));
            command.Parameters.AddWithValue("@Active", obj.Active);
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            command.Parameters.AddWithValue("@Id", avfData.Id);

            // Zero affected rows leads to a reread of the row's ConcurrencyId. A different value
            // means another user saved in between; an equal value gives a generic error; no row
            // means the AVF no longer exists.
            if (command.ExecuteNonQuery() == 0)
            {
                //retrieve concurrency info and give comprehensive message
                command = new OleDbCommand("Select ConcurrencyId From AVF Where Id=@Id", Manager.Connection, Manager.Transaction);
                command.Parameters.AddWithValue("@Id", avfData.Id ?? string.Empty);
                OleDbDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    int ConcurrencyId = reader.GetInt32(0);
                    reader.Close();
                    if (ConcurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception(String.Format("Outro usuário alterou o fator de avaliação enquanto você o editava.{0}Atualize seus dados e reenvie as alterações.", Environment.NewLine));
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de fator de avaliação.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de fator de avaliação. Fator não encontrado.");
                }

            }
            // Only a rename triggers the formula rewrite. OldDescription was set by Insert_AVF or
            // by a previous update.
            if (obj.OldDescription != obj.Description)
            {
                //update formulas referenciadas
                command = new OleDbCommand("Select D.Id, D.Data From DISCAVFEX As D " +
                    "INNER JOIN RefAVF As R ON (D.Id = R.DISCAVFEXId AND R.AVFId=@AVFId);", Manager.Connection, Manager.Transaction);
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("@AVFId", obj.Id);
                SafeDataReader sr = new SafeDataReader(command.ExecuteReader());
                // One UPDATE command is reused for every matching DISCAVFEX, and its parameters
                // are cleared each time before they are added again in positional order.
                OleDbCommand dcmd = new OleDbCommand("UPDATE DISCAVFEX SET Data = @Data WHERE Id=@Id;", Manager.Connection, Manager.Transaction);
                dcmd.CommandType = CommandType.Text;
                while (sr.Read())
                {
                    DISCAVFEXData disData = Util.DesserializeObject<DISCAVFEXData>(Util.GetLongBinaryValue(sr.DataReader, sr.GetOrdinal("Data")));
                    // Formulas refer to a factor as its description between "<-" and "->", with
                    // optional spaces. The old description is passed through Regex.Escape so that
                    // its characters match literally, and "$" in the new one is doubled so
                    // Regex.Replace does not read it as a group reference. For example, "<- Speed
                    // -> * 2" renamed to "Pace" becomes "<-Pace-> * 2".
                    disData.Formula = Regex.Replace(disData.Formula, @"<-\s*" + Regex.Escape(obj.OldDescription ?? string.Empty) + @"\s*->", "<-" + obj.Description.Replace("$", "$$") + "->");
                    dcmd.Parameters.Clear();
                    dcmd.Parameters.AddWithValue("@Data", Util.SerializeObject(disData));
                    dcmd.Parameters.AddWithValue("@Id", disData.Id);
                    dcmd.ExecuteNonQuery();
                }
                sr.Close();
                // Storing the new description as OldDescription keeps the next update from
                // rewriting the formulas again.
                obj.OldDescription = obj.Description;
            }

        }
        #endregion
        #region Update_UnidadeAdministrativa
        /// <summary>
        /// Updates each unit in array order through Update_UnidadeAdministrativa. The first
        /// exception stops the loop, after the earlier units have already been written in the
        /// current transaction.
        /// </summary>
        public void Update_MultipleUnidadesAdministrativas(BusinessPA.BusObjects.UnidadeAdministrativa[] objs)
        {
            foreach (BusinessPA.BusObjects.UnidadeAdministrativa ua in objs)
            {
                this.Update_UnidadeAdministrativa(ua);
            }
        }

        /// <summary>
        /// Updates a unit's parent and name under optimistic concurrency. The root unit is rejected
        /// with InfoException before any SQL is sent.
        /// </summary>
        public void Update_UnidadeAdministrativa(BusinessPA.BusObjects.UnidadeAdministrativa obj)
        {
            if (obj.IsRoot)
            {
                throw new InfoException("A unidade raiz não pode ser alterada.");
            }
            OleDbCommand command = new OleDbCommand("Update UnidadeAdministrativa SET IdPai=@IdPai, Nome=@Nome, ConcurrencyId=@ConcurrencyId + 1 " +
                "Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)", Manager.Connection, Manager.Transaction);
            command.CommandType = CommandType.Text;
            // A blank IdPai is written as DBNull, the same rule that Insert_UnidadeAdministrativa
            // follows.
            if (Util.IsNullOrBlank(obj.IdPai))
            {
                command.Parameters.AddWithValue("@IdPai", DBNull.Value);
            }
            else
            {
                command.Parameters.AddWithValue("@IdPai", obj.IdPai);
            }
            command.Parameters.AddWithValue("@Nome", obj.Nome);
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            command.Parameters.AddWithValue("@Id", obj.Id);

            // As in Update_AVF, a failed update is followed by a reread of ConcurrencyId to
            // separate a concurrent edit from a unit that no longer exists.
            if (command.ExecuteNonQuery() == 0)
            {
                //retrieve concurrency info and give comprehensive message
                command = new OleDbCommand("Select ConcurrencyId From UnidadeAdministrativa Where Id=@Id", Manager.Connection, Manager.Transaction);
                command.Parameters.AddWithValue("@Id", obj.Id ?? string.Empty);
                OleDbDataReader reader = command.ExecuteReader();
                if (reader.Read())
                {
                    int ConcurrencyId = reader.GetInt32(0);
                    reader.Close();
                    if (ConcurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception(String.Format("Outro usuário alterou a unidade administrativa enquanto você a editava.{0}Atualize seus dados e reenvie as alterações.", Environment.NewLine));
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de unidade administrativa.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de unidade administrativa. Unidade administrativa não encontrada.");
                }

            }
        }
        #endregion

        /// <summary>
        /// Passes each user to Update_User in array order; the first exception stops the loop with
        /// the earlier users already updated.
        /// </summary>
        public void Update_MultipleUsers(BusinessPA.BusObjects.User[] objs)
        {
            foreach (BusinessPA.BusObjects.User us in objs)
            {
                this.Update_User(us);
            }
        }
    }
}

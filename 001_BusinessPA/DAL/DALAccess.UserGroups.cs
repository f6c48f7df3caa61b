/*
 * Reads and writes user groups, permissions, participations and imported specifications for a
 * partial data-access class, sending SQL over OleDb through the connection and transaction held by
 * Manager. Each read opens a command, wraps its reader in SafeDataReader, copies each row into a
 * data object and closes the reader before returning an array or list. Several tables keep the
 * whole object serialized in a Data column, which Util.GetLongBinaryValue reads off the underlying
 * OleDbDataReader and Util.DesserializeObject rebuilds. ConcurrencyId is then set from its own
 * column. RegisterSCHA is the one method that chains other DAL calls, and it runs them in a fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csla.Data;
using System.Data;
using MineRex;
using System.Data.OleDb;
using MineRex.DataImporter;

namespace BusinessPA.DAL
{
    internal partial class DALAccess : IDALPA, IDisposable
    {
        #region Acesso a Dados
    
        /// <summary>
        /// Returns the denied entries for one object, read from DeniedAVFEG when EvalGroupDenieds
        /// is true and from DeniedAVF otherwise. Because ObjectId and the flag are not among the
        /// selected columns, they are copied from the arguments onto every record. No matching rows
        /// give an empty array.
        /// </summary>
        public DeniedAVFData[] GetDeniedAVFInfos(string objectId, bool EvalGroupDenieds)
        {
            List<DeniedAVFData> lRet = new List<DeniedAVFData>();
            OleDbCommand cmd;
            // Both queries select the same three columns, so a single reading loop serves either
            // table.
            if (EvalGroupDenieds)
                cmd = new OleDbCommand(
                      "Select D.Id, D.AVFId, D.ConcurrencyId " +
                      "FROM DeniedAVFEG As D WHERE D.ObjectId=@ObjectId",
                           Manager.Connection, Manager.Transaction);
            else
                cmd = new OleDbCommand(
                          "Select D.Id, D.AVFId, D.ConcurrencyId " +
                          "FROM DeniedAVF As D WHERE D.ObjectId=@ObjectId",
                               Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@ObjectId", objectId);
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                DeniedAVFData reg = new DeniedAVFData();
                // The flag travels with each record, so later code can tell which table the denial
                // came from.
                reg.EvalGroupDenied = EvalGroupDenieds;
                reg.Id = dr.GetString("Id");
                reg.AVFId = dr.GetString("AVFId");
                reg.ObjectId = objectId;
                reg.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                lRet.Add(reg);
            }
            dr.Close();
            return lRet.ToArray();
        }
    
        /// <summary>
        /// Lists the memberships of one group, joined to USER so that user details can be filled
        /// in. Those details come from the deserialized Data blob, not from separate columns.
        /// </summary>
        public UserXGroupData[] GetUserXGroupsForGroup(string GroupId)
        {
            List<UserXGroupData> lRet = new List<UserXGroupData>();
            OleDbCommand cmd = new OleDbCommand(
                    "Select " +
                    "U.Data, UXG.USERGROUPId as GroupId, UXG.Id, " +
                    "UXG.ConcurrencyId " +
                    "From [USER] As U INNER JOIN USER_X_GROUP As UXG ON " +
                    "(U.Id = UXG.USERId AND UXG.USERGROUPID = @GROUPID)",
                                    Manager.Connection, Manager.Transaction);
            
            cmd.CommandType = CommandType.Text;
            // OleDb binds parameters by position, so this value fills the single placeholder in
            // the join condition even though the name's casing differs from the SQL.
            cmd.Parameters.AddWithValue("@GROUPId", GroupId);
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());

            while (dr.Read())
            {
                // The user object is rebuilt from the long binary Data column by reading the raw
                // OleDbDataReader that sits inside the SafeDataReader wrapper.
                UserData user = 
                    Util.DesserializeObject<UserData>(
                                    Util.GetLongBinaryValue(dr.DataReader as OleDbDataReader,
                                                            dr.GetOrdinal("Data")));
				UserXGroupData row = new UserXGroupData();
				row.Id = dr.GetString(dr.GetOrdinal("Id"));
                row.UserId = user.Id ;
				row.GroupId = dr.GetString("GroupId");
				row.UserName = user.Name;
                row.UserCode = user.CustomerCode;
				// Every row here came through the INNER JOIN, so each user really is a member.
				row.Related =  true;
                row.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                lRet.Add(row);
            }
			dr.Close();
            return lRet.ToArray();
        }

        /// <summary>
        /// With all=false, the INNER JOIN returns only the groups the user belongs to. With
        /// all=true, the LEFT JOIN returns every group, leaving the USER_X_GROUP fields null where
        /// there is no link. For example, with groups A and B and the user only in A, all=true
        /// yields A (Related true) and B (Related false, Id unset, ConcurrencyId 0), while
        /// all=false yields only A.
        /// </summary>
        public UserXGroupData[] GetUserXGroups(string UserId, bool all = false)
        {
            List<UserXGroupData> lRet = new List<UserXGroupData>();
            OleDbCommand cmd;
            if (all)
                cmd = new OleDbCommand(
                    "Select UG.Name As GroupName, UG.Id as GroupId, UXG.Id, UXG.USERId, " +
                    "UXG.ConcurrencyId From USERGROUP As UG LEFT JOIN USER_X_GROUP As UXG ON " +
                    "(UG.Id = UXG.USERGROUPId AND UXG.USERID = @USERID) ORDER BY UG.Name",
                                        Manager.Connection, Manager.Transaction);
            else
                cmd = new OleDbCommand(
                    "Select UG.Name As GroupName, UG.Id as GroupId, UXG.Id, UXG.USERId, " +
                    "UXG.ConcurrencyId From USERGROUP As UG INNER JOIN USER_X_GROUP As UXG ON " +
                    "(UG.Id = UXG.USERGROUPId AND UXG.USERID = @USERID) ORDER BY UG.Name",
                                        Manager.Connection, Manager.Transaction);

            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@USERId", UserId);
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                UserXGroupData row = new UserXGroupData();
                // An unmatched LEFT JOIN row has a null link Id, so Id is left at its default.
                if (!dr.IsDBNull("Id"))
                    row.Id = dr.GetString(dr.GetOrdinal("Id"));
                // UserId comes from the argument rather than the column, so rows with no link
                // still name the user they describe.
                row.UserId = UserId;
                row.GroupId = dr.GetString("GroupId");
                row.GroupName = dr.GetString(dr.GetOrdinal("GroupName"));
                // Membership is inferred from whether the joined link row exists.
                row.Related =  !dr.IsDBNull("UserId");
                if (!dr.IsDBNull("ConcurrencyId"))
                    row.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                else
                    row.ConcurrencyId = 0;
                lRet.Add(row);
            }
            dr.Close();
            return lRet.ToArray();
        }

        /// <summary>
        /// A null or blank UserId, as judged by Util.IsNullOrBlank, returns every group. Otherwise
        /// only the groups linked to that user are returned. Both branches sort by name.
        /// </summary>
        public USERGROUPData[] GetUSERGROUPS(string UserId)
        {
            List<USERGROUPData> lRet = new List<USERGROUPData>();
            SafeDataReader dr = null;
            OleDbCommand cmd = null;
            if(!Util.IsNullOrBlank(UserId))
            {
                cmd = new OleDbCommand(
                    "Select UG.* From USERGROUP As UG INNER JOIN USER_X_GROUP As UXG ON " +
                    "(UXG.USERID = @USERID AND UG.Id = UXG.USERGROUPId) ORDER BY UG.Name", 
                                        Manager.Connection, Manager.Transaction);
                // Only the filtered query has a placeholder, so the parameter is added in this
                // branch alone.
                cmd.Parameters.AddWithValue("@USERId", UserId);
            }
            else
                cmd = new OleDbCommand("Select UG.* From USERGROUP As UG ORDER BY UG.Name", 
                                        Manager.Connection, Manager.Transaction);

            cmd.CommandType = CommandType.Text;

            dr = new SafeDataReader(cmd.ExecuteReader());
            while(dr.Read())
            {
                USERGROUPData row = new USERGROUPData();
                row.Id = dr.GetString("Id");
                row.Name = dr.GetString("Name");
                row.Active = dr.GetBoolean(dr.GetOrdinal("Active"));
                row.ConcurrencyId = dr.GetInt32("ConcurrencyId"); 
                lRet.Add(row);
            }
            dr.Close();
            return lRet.ToArray();
        }

        /// <summary>
        /// Returns every group sorted by name, with the same fields as the unfiltered branch of
        /// GetUSERGROUPS.
        /// </summary>
        public USERGROUPData[] GetAllGROUPS()
        {
            List<USERGROUPData> lRet = new List<USERGROUPData>();
            OleDbCommand cmd = new OleDbCommand(
                "Select * From USERGROUP ORDER BY Name", Manager.Connection, Manager.Transaction);

            cmd.CommandType = CommandType.Text;

            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                USERGROUPData Item = new USERGROUPData();
                Item.Id = dr.GetString(dr.GetOrdinal("Id"));
                Item.Name = dr.GetString(dr.GetOrdinal("Name"));
                Item.Active = dr.GetBoolean(dr.GetOrdinal("Active"));
                Item.ConcurrencyId = dr.GetInt32(dr.GetOrdinal("ConcurrencyId"));
                lRet.Add(Item);
            }
            dr.Close();

            return lRet.ToArray();
        }

        /// <summary>
        /// Removes a PG row by ID. The affected-row count is not checked, so an unknown id passes
        /// silently.
        /// </summary>
        public void Delete_Permission(string permId)
        {
            OleDbCommand cmd =
                new OleDbCommand("DELETE * FROM PG WHERE ID = @Id",
                                    Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", permId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes a RefAVF row by Id. As with the other deletes, nothing is reported when no row
        /// matches.
        /// </summary>
        public void Delete_RefAVF(string objId)
        {
            OleDbCommand cmd =
                new OleDbCommand("DELETE * FROM RefAVF WHERE Id = @Id",
                                    Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", objId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes one user-to-group link by its own Id, not by user or group.
        /// </summary>
        public void Delete_UserXGroup(string objId)
        {
            OleDbCommand cmd =
                new OleDbCommand("DELETE * FROM USER_X_GROUP WHERE Id = @Id",
                                    Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", objId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Computes two counts. The out value is the number of participations across all eval
        /// groups of the given EVAL. The return value is the total number of EVAL rows. For
        /// example, groups holding 3 and 4 participations give cParticipants 7, and a table with 5
        /// evaluations returns 5.
        /// </summary>
        public int VerifyNonRegLimits(string EVALId, out int cParticipants)
        {
            int amountParticipants = 0;
            int amountEVALs = 0;
            SafeDataReader dr = null;
            OleDbCommand cmd = new OleDbCommand(
                "Select Count(P.Id) As CP From Participation As P, EvalGroup As EG, EVAL As E " +
                "Where P.EvalGroupId=EG.Id And EG.EvalId=E.Id AND E.Id=:EVALId;", 
                                    Manager.Connection, Manager.Transaction);

            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue(":EVALId", EVALId);

            dr = new SafeDataReader(cmd.ExecuteReader());
            // A COUNT query yields one row; if Read still fails, the count stays 0.
            if (dr.Read())
                amountParticipants = dr.GetInt32("CP");
            // The first reader is closed before the cmd variable is reused, so the second query
            // runs on the same connection with no reader left open.
            dr.Close();

            cmd = new OleDbCommand("Select Count(E.Id) As CE From EVAL As E", 
                                    Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            dr = new SafeDataReader(cmd.ExecuteReader());

            if (dr.Read())
                amountEVALs = dr.GetInt32("CE");
            dr.Close();

            cParticipants = amountParticipants;
            return amountEVALs;
        }

        /// <summary>
        /// Works like VerifyNonRegLimits but is scoped to one SCHA. Participations count only when
        /// the EVAL belongs to that SCHA, and the returned total covers only that SCHA's
        /// evaluations. An EVAL outside the SCHA therefore gives cParticipants 0.
        /// </summary>
        public int VerifyNonRegSCHALimits(string SCHAId, string EVALId, out int cParticipants)
        {
            int amountParticipants = 0;
            int amountEVALs = 0;
            SafeDataReader dr = null;
            OleDbCommand cmd = new OleDbCommand("Select Count(P.Id) as CP From Participation As P, " +
                "EvalGroup As EG, EVAL As E Where P.EvalGroupId=EG.Id " +
                "And EG.EvalId=E.Id AND E.Id=@EVALId AND E.SCHAId=@SCHAId",
                                    Manager.Connection, Manager.Transaction);

            cmd.CommandType = CommandType.Text;
            // OleDb matches parameters by position, so EVALId must be added before SCHAId to
            // follow the order of the placeholders in the SQL.
            cmd.Parameters.AddWithValue("@EVALId", EVALId);
            cmd.Parameters.AddWithValue("@SCHAId", SCHAId);

            dr = new SafeDataReader(cmd.ExecuteReader());
            if (dr.Read())
                amountParticipants = dr.GetInt32("CP");
            dr.Close();

            cmd = new OleDbCommand("Select Count(E.Id) as CE From EVAL As E WHERE E.SCHAId=@SCHAId", 
                                    Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            // The second command is a new object and needs its own copy of the SCHA parameter.
            cmd.Parameters.AddWithValue("@SCHAId", SCHAId);
            
            dr = new SafeDataReader(cmd.ExecuteReader());
            
            if (dr.Read())
                amountEVALs = dr.GetInt32("CE");
            dr.Close();

            cParticipants = amountParticipants;
            return amountEVALs;
        }

        /// <summary>
        /// Counts users flagged both IsAdmin and Active. Those flags live inside the serialized
        /// user, so every row is loaded and tested in memory.
        /// </summary>
        public int CountActiveAdminUsers()
        {
            SafeDataReader dr = null;
            int admUserCount = 0;
            OleDbCommand cmd = new OleDbCommand(
                "Select Data From [USER]",
                                    Manager.Connection, Manager.Transaction);

            dr = new SafeDataReader(cmd.ExecuteReader());

            while (dr.Read())
            {
                UserData user = 
                    Util.DesserializeObject<UserData>(
                                    Util.GetLongBinaryValue(dr.DataReader as OleDbDataReader, 0));
                
                if (user.IsAdmin && user.Active)
                    admUserCount++;
            }
            dr.Close();

            return admUserCount;
        }

        /// <summary>
        /// Loads the participations of one eval group from their serialized Data. The ConcurrencyId
        /// column then overrides whatever value the blob held.
        /// </summary>
        public ParticipationData[] GetParticipations(string EvalGroupId)
        {
            try
            {
                List<ParticipationData> lRet = new List<ParticipationData>();

                OleDbCommand cmd = new OleDbCommand(
                    "Select P.Data, P.ConcurrencyId From Participation As P Where P.EvalGroupId=@EvalGroupId",
                                        Manager.Connection, Manager.Transaction);

                cmd.CommandType = CommandType.Text;

                cmd.Parameters.AddWithValue("@EvalGroupId", EvalGroupId);

                SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());

                while (dr.Read())
                {
                    ParticipationData part = 
                        Util.DesserializeObject<ParticipationData>(
                                        Util.GetLongBinaryValue(dr.DataReader as OleDbDataReader,
                                                                dr.GetOrdinal("Data")));
                    part.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                    lRet.Add(part);
                }
                dr.Close();
                return lRet.ToArray();
            }
            catch(Exception e)
            {
                throw e;
            }
        }
        
        /// <summary>
        /// Loads the non-user participants of one evaluation from their blobs and sorts them by
        /// Name in memory, because the query returns only Data and ConcurrencyId.
        /// </summary>
        public NonUserParticipantData[] GetNonUserParticipants(string EvalId)
        {
            List<NonUserParticipantData> lRet = new List<NonUserParticipantData>();

            OleDbCommand cmd = new OleDbCommand(
                    "Select P.Data, P.ConcurrencyId From NonUserParticipant As P Where P.EvalId=@EvalId",
                                        Manager.Connection, Manager.Transaction);

            cmd.Parameters.AddWithValue("@EvalId", EvalId);

            cmd.CommandType = CommandType.Text;

            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                NonUserParticipantData part = 
                    Util.DesserializeObject<NonUserParticipantData>(
                                    Util.GetLongBinaryValue(dr.DataReader as OleDbDataReader,
                                                            dr.GetOrdinal("Data")));
                part.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                lRet.Add(part);
            }
            dr.Close();
            // OrderBy is stable, so participants with equal names keep the order in which they
            // were read.
            return lRet.OrderBy(o=>o.Name).ToArray();
        }

        /// <summary>
        /// Rejects a registration whose SCHAId does not match the scheme's Id by throwing
        /// InfoException before any write. Otherwise it deletes the registration by its Id, inserts
        /// it again and then updates the scheme, all on Manager's connection and transaction.
        /// </summary>
        public void RegisterSCHA(BusinessPA.BusObjects.SCHA scha)
        {
            // The Portuguese message says the registration is not for this scheme, or is for
            // another scheme with the same name.
            if (scha.Registration.SCHAId != scha.Id)
                throw new InfoException("Este registro não é para o esquema '"+
                                        scha.SCHAName+"' ou é para outro de nome idêndico mas não o mesmo.");

            Delete_SCHARegistration(scha.Registration.Id);
            Insert_SCHARegistration(scha.Registration);
            Update_SCHA(scha);
        }
        
        /// <summary>
        /// Looks up a user by LoginId and copies the recovery question, answer and password from
        /// the deserialized user. With no match, the returned object keeps its default fields. With
        /// several matches, the last row read wins.
        /// </summary>
        public PSWRecoveryInfoData GetPSWRecoveryInfo(string loginId)
        {
            PSWRecoveryInfoData lRet = new PSWRecoveryInfoData();
            SafeDataReader dr = null;
            OleDbCommand cmd = new OleDbCommand("Select Data From [USER] WHERE LoginId=@LoginId",
                                                    Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@LoginId", loginId);
            dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                UserData user = 
                    Util.DesserializeObject<UserData>(
                                    Util.GetLongBinaryValue(dr.DataReader as OleDbDataReader,
                                                            dr.GetOrdinal("Data")));
                lRet.PasswordRecoveryQuestion = user.PasswordRecoveryQuestion;
                lRet.PasswordRecoveryAnswer = user.PasswordRecoveryAnswer;
                lRet.Password = user.Password;
            }
            dr.Close();

            return lRet;
        }

        #endregion

        #region Spec Importer Specific DAL


        /// <summary>
        /// Deletes every SpecImport row with the given title.
        /// </summary>
        public void DeleteSpecification(string SpecificationTitle)
        {
            OleDbCommand cmd = new OleDbCommand("Delete * From SpecImport Where Title=@Title", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Title", SpecificationTitle);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the specification stored under the title, or null when none exists. If several
        /// rows share the title, the last one read is returned.
        /// </summary>
        public Specification LoadSpecification(string SpecificationTitle)
        {
            Specification lRet = null;
            OleDbCommand cmd = new OleDbCommand("Select * From SpecImport Where Title=@Title", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Title", SpecificationTitle);
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                lRet = Util.DesserializeObject<Specification>(
                                    Util.GetLongBinaryValue(dr.DataReader as OleDbDataReader,
                                                dr.GetOrdinal("Data")));
            }
            dr.Close();
            return lRet;
        }

        /// <summary>
        /// Always inserts a new row, even when the title already exists. The object is given a
        /// fresh Id and ConcurrencyId 0 before the insert.
        /// </summary>
        public void SaveSpecification(MineRex.DataImporter.Specification obj)
        {
            OleDbCommand cmd = new OleDbCommand("Insert Into SpecImport (Id,Title,Data,ConcurrencyId) " + 
                                                "Values (@Id,@Title,@Data,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            // A Guid string is 36 characters including 4 hyphens; removing them leaves a
            // 32-character hex Id.
            obj.Id = Guid.NewGuid().ToString().Replace("-", "");
            obj.ConcurrencyId = 0;
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            cmd.Parameters.AddWithValue("@Title", obj.Title);
            // The object is serialized after Id and ConcurrencyId are assigned, so the stored blob
            // matches the Id and ConcurrencyId columns.
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(obj));
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);

            // An insert that affects no rows raises InfoException; the Portuguese message reports
            // an unspecified error while saving the specification.
            if (cmd.ExecuteNonQuery() == 0)
                throw new InfoException("Ocorreu um erro indeterminado no salvamento da especificação");
        }

        /// <summary>
        /// Returns every stored specification ordered by Title as a List, reading the raw
        /// OleDbDataReader directly instead of through SafeDataReader.
        /// </summary>
        public List<Specification> GetAllSpecification()
        {
            List<Specification> lRet = new List<Specification>();
            OleDbCommand cmd = new OleDbCommand("Select * From SpecImport Order By Title", Manager.Connection, Manager.Transaction);
            Specification row;
            OleDbDataReader sdr = cmd.ExecuteReader();
            while (sdr.Read())
            {
                row = Util.DesserializeObject<Specification>(
                                    Util.GetLongBinaryValue(sdr as OleDbDataReader,
                                                sdr.GetOrdinal("Data")));
                lRet.Add(row);
            }
            sdr.Close();
            return lRet;
        }
        #endregion
    }
}

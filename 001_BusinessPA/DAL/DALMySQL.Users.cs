using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CLInterfaces;
using Csla.Data;
using MineRex;
#if ! SILVERLIGHT
using BusinessPA.BusObjects;
#endif
using MySql.Data.MySqlClient;

namespace BusinessPA.DAL
{
    internal partial class DALMySQL : IDALPA, IDisposable
    {

        #region Methods

        #region Permission

        public PermissionData[] GetGroupPermissions(string GroupId)
        {
            List<PermissionData> res = new List<PermissionData>();
            SafeDataReader SDR;
            MySqlCommand cmd = new MySqlCommand("Select P.*, G.`Name` As GroupName From PG As P INNER JOIN USERGROUP AS G ON (P.GI = @USERGROUPID AND P.GI=G.Id)", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@USERGROUPID", GroupId);
            SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                PermissionData p = Util.DesserializeObject<PermissionData>(Util.GetLongBinaryValue(SDR.DataReader as MySqlDataReader, SDR.GetOrdinal("Data")));
                p.GroupName = SDR.GetString("GroupName");
                p.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                res.Add(p);
            }
            SDR.Close();
            return res.ToArray();
        }

        public PermissionData[] GetAllPermissions()
        {
            List<PermissionData> res = new List<PermissionData>();
            MySqlCommand cmd = new MySqlCommand("Select P.*, G.`Name` As GroupName From PG As P INNER JOIN USERGROUP As G ON (P.GI=G.Id AND G.Active = True)", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                PermissionData p = Util.DesserializeObject<PermissionData>(Util.GetLongBinaryValue(SDR.DataReader as MySqlDataReader, SDR.GetOrdinal("Data")));
                p.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                p.GroupName = SDR.GetString("GroupName");
                res.Add(p);
            }
            SDR.Close();
            return res.ToArray();
        }

        #endregion

        #region US

        public UserData[] GetUsersInUA(string UAId)
        {
            List<UserData> res = new List<UserData>();
            MySqlCommand cmd = new MySqlCommand("Select U.`Data`, U.UnidadeAdministrativa, U.ConcurrencyId From `USER` As U WHERE U.UnidadeAdministrativa = @UAId", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@UAId", UAId);
            Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                UserData u = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(SDR.DataReader as MySqlDataReader, SDR.GetOrdinal("Data")));
                u.IdUnidadeAdministrativa = SDR.GetString("UnidadeAdministrativa");
                u.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                res.Add(u);
            }
            SDR.Close();
            return res.ToArray();
        }

        public UserData[] GetGROUPUSERS(string GroupId)
        {
            List<UserData> res = new List<UserData>();
            MySqlCommand cmd = new MySqlCommand("Select U.`Data`, U.UnidadeAdministrativa, U.ConcurrencyId From `USER` As U INNER JOIN USER_X_GROUP As UXG ON (UXG.USERGROUPID = @USERGROUPID AND U.Id = UXG.USERId)", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@USERGROUPID", GroupId);
            Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                UserData u = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(SDR.DataReader as MySqlDataReader, SDR.GetOrdinal("Data")));
                u.IdUnidadeAdministrativa = SDR.GetString("UnidadeAdministrativa");
                u.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                res.Add(u);
            }
            SDR.Close();
            return res.ToArray();
        }

        public UserData[] GetAllUSERS()
        {

            List<UserData> res = new List<UserData>();
            MySqlCommand cmd = new MySqlCommand("Select `Data`, UnidadeAdministrativa, ConcurrencyId From `USER`", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                UserData u = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(SDR.DataReader as MySqlDataReader, SDR.GetOrdinal("DATA")));
                u.IdUnidadeAdministrativa = SDR.GetString("UnidadeAdministrativa");
                u.ConcurrencyId = SDR.GetInt32(SDR.GetOrdinal("ConcurrencyId"));
                res.Add(u);
            }
            SDR.Close();
            return res.ToArray();
        }

        #endregion

        #region UA

        public UnidadeAdministrativaData[] GetColUnidadeAdministrativa(string parentId)
        {
            List<UnidadeAdministrativaData> res = new List<UnidadeAdministrativaData>();
            MySqlCommand cmd = new MySqlCommand("Select U.*, (Select U2.Id From UnidadeAdministrativa As U2 WHERE U2.IdPai = U.Id And U2.IdPai <> U2.Id LIMIT 1) As UnidadeFilha, (Select US.Id From `USER` as US WHERE US.UnidadeAdministrativa = U.Id LIMIT 1) As UserFilho From UnidadeAdministrativa As U WHERE U.IdPai = @IdPai And U.IdPai <> U.Id Order By U.Nome", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            if (parentId == null)
                parentId = "";
            cmd.Parameters.AddWithValue("@IdPai", parentId);
            Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                UnidadeAdministrativaData u = new UnidadeAdministrativaData();
                u.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                u.Nome = SDR.GetString("Nome");
                u.HasChildren = (SDR.GetString("UnidadeFilha").Length + SDR.GetString("UserFilho").Length) > 0;
                u.Id = SDR.GetString("Id");
                u.IdPai = SDR.GetString("IdPai");
                res.Add(u);
            }
            SDR.Close();
            return res.ToArray();
        }

        #endregion

        #region EvalGroup

        public EvalGroupData[] GetAllEvalGroups(string EvalId)
        {
            List<EvalGroupData> res = new List<EvalGroupData>();
            MySqlCommand cmd = new MySqlCommand("Select EG.*, (Select EG2.Id From EvalGroup As EG2 WHERE EG2.ParentGroupId = EG.Id LIMIT 1) As GrupoFilho, (Select P.Id From Participation As P WHERE P.EvalGroupId = EG.Id LIMIT 1) As ParticipacaoFilha  From EvalGroup As EG WHERE EG.EvalId = @EvalId Order By EG.Title", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            using Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                EvalGroupData eg = new EvalGroupData();
                eg.AllowAutoeval = SDR.GetBoolean("AllowAutoeval");
                eg.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                eg.Description = SDR.GetString("Description");
                eg.EvalId = SDR.GetString("EvalId");
                eg.ParentGroupId = SDR.GetString("ParentGroupId");
                eg.HasChildren = (SDR.GetString("GrupoFilho").Length + SDR.GetString("ParticipacaoFilha").Length) > 0;
                eg.Title = SDR.GetString("Title");
                eg.Id = SDR.GetString("Id");
                res.Add(eg);
            }
            return res.ToArray();
        }

        public EvalGroupData[] GetEvalGroups(string EvalId, string ParentGroupId)
        {
            List<EvalGroupData> res = new List<EvalGroupData>();
            string sql;
            if (!string.IsNullOrEmpty(ParentGroupId))
                sql = "Select EG.*, (Select EG2.Id From EvalGroup As EG2 WHERE EG2.ParentGroupId = EG.Id LIMIT 1) As GrupoFilho, (Select P.Id From Participation As P WHERE P.EvalGroupId = EG.Id LIMIT 1) As ParticipacaoFilha  From EvalGroup As EG WHERE EG.EvalId = @EvalId AND EG.ParentGroupId = @ParentGroupId Order By EG.Title";
            else
                sql = "Select EG.*, (Select EG2.Id From EvalGroup As EG2 WHERE EG2.ParentGroupId = EG.Id LIMIT 1) As GrupoFilho, (Select P.Id From Participation As P WHERE P.EvalGroupId = EG.Id LIMIT 1) As ParticipacaoFilha  From EvalGroup As EG WHERE EG.EvalId = @EvalId AND EG.ParentGroupId Is NULL Order By EG.Title";
            MySqlCommand cmd = new MySqlCommand(sql, this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            if (!string.IsNullOrEmpty(ParentGroupId))
                cmd.Parameters.AddWithValue("@ParentGroupId", ParentGroupId);
            using Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                EvalGroupData eg = new EvalGroupData();
                eg.AllowAutoeval = SDR.GetBoolean("AllowAutoeval");
                eg.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                eg.Description = SDR.GetString("Description");
                eg.EvalId = SDR.GetString("EvalId");
                eg.ParentGroupId = SDR.GetString("ParentGroupId");
                eg.HasChildren = (SDR.GetString("GrupoFilho").Length + SDR.GetString("ParticipacaoFilha").Length) > 0;
                eg.Title = SDR.GetString("Title");
                eg.Id = SDR.GetString("Id");
                res.Add(eg);
            }
            return res.ToArray();
        }

        public DeniedAVFData[] GetDeniedAVFInfos(string objectId, bool EvalGroupDenieds)
        {
            List<DeniedAVFData> list = new List<DeniedAVFData>();
            MySqlCommand command;
            if (EvalGroupDenieds)
                command = new MySqlCommand("Select D.Id, D.AVFId, D.ConcurrencyId FROM DeniedAVFEG As D WHERE D.ObjectId=@ObjectId", this.Manager.Connection, this.Manager.Transaction);
            else
                command = new MySqlCommand("Select D.Id, D.AVFId, D.ConcurrencyId FROM DeniedAVF As D WHERE D.ObjectId=@ObjectId", this.Manager.Connection, this.Manager.Transaction);
            command.CommandType = System.Data.CommandType.Text;
            command.Parameters.AddWithValue("@ObjectId", objectId);
            Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(command.ExecuteReader());

            while (SDR.Read())
            {
                DeniedAVFData d = new DeniedAVFData();
                d.EvalGroupDenied = EvalGroupDenieds;
                d.Id = SDR.GetString("Id");
                d.AVFId = SDR.GetString("AVFId");
                d.ObjectId = objectId;
                d.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                list.Add(d);
            }
            SDR.Close();

            return list.ToArray();

        }

        #endregion

        #region UserXGroup

        public UserXGroupData[] GetUserXGroupsForGroup(string GroupId)
        {
            List<UserXGroupData> res = new List<UserXGroupData>();
            MySqlCommand cmd = new MySqlCommand("Select U.`Data`, UXG.USERGROUPId as GroupId, UXG.Id, UXG.ConcurrencyId From `USER` As U INNER JOIN USER_X_GROUP As UXG ON (U.Id = UXG.USERId AND UXG.USERGROUPID = @GROUPID)", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@GROUPId", GroupId);
            Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                UserData u = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(SDR.DataReader as MySqlDataReader, SDR.GetOrdinal("Data")));
                UserXGroupData userData = new UserXGroupData();
                userData.Id = SDR.GetString(SDR.GetOrdinal("Id"));
                userData.UserId = u.Id;
                userData.GroupId = SDR.GetString("GroupId");
                userData.UserName = u.Name;
                userData.UserCode = u.CustomerCode;
                userData.Related = true;
                userData.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                res.Add(userData);
            }
            SDR.Close();
            return res.ToArray();
        }

        public UserXGroupData[] GetUserXGroups(string UserId, bool all = false)
        {
            List<UserXGroupData> res = new List<UserXGroupData>();
            MySqlCommand cmd;
            if (all)
                cmd = new MySqlCommand("Select UG.`Name` As GroupName, UG.Id as GroupId, UXG.Id, UXG.USERId, UXG.ConcurrencyId From USERGROUP As UG LEFT JOIN USER_X_GROUP As UXG ON (UG.Id = UXG.USERGROUPId AND UXG.USERID = @USERID) ORDER BY UG.`Name` ", this.Manager.Connection, this.Manager.Transaction);
            else
                cmd = new MySqlCommand("Select UG.`Name` As GroupName, UG.Id as GroupId, UXG.Id, UXG.USERId, UXG.ConcurrencyId From USERGROUP As UG INNER JOIN USER_X_GROUP As UXG ON (UG.Id = UXG.USERGROUPId AND UXG.USERID = @USERID) ORDER BY UG.`Name` ", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@USERId", UserId);
            Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                UserXGroupData userData = new UserXGroupData();
                if (!SDR.IsDBNull("Id"))
                    userData.Id = SDR.GetString(SDR.GetOrdinal("Id"));
                userData.UserId = UserId;
                userData.GroupId = SDR.GetString("GroupId");
                userData.GroupName = SDR.GetString(SDR.GetOrdinal("GroupName"));
                userData.Related = !SDR.IsDBNull("UserId");
                if (!SDR.IsDBNull("ConcurrencyId"))
                    userData.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                else
                    userData.ConcurrencyId = 0;
                res.Add(userData);
            }
            SDR.Close();
            return res.ToArray();
        }

        #endregion

        #region USERGROUP

        public USERGROUPData[] GetUSERGROUPS(string UserId)
        {
            List<USERGROUPData> res = new List<USERGROUPData>();
            SafeDataReader SDR = null;
            MySqlCommand cmd = null;
            if (!Util.IsNullOrBlank(UserId))
            {
                cmd = new MySqlCommand("Select UG.* From USERGROUP As UG INNER JOIN USER_X_GROUP As UXG ON (UXG.USERID = @USERID AND UG.Id = UXG.USERGROUPId) ORDER BY UG.`Name` ", this.Manager.Connection, this.Manager.Transaction);
                cmd.Parameters.AddWithValue("@USERId", UserId);
            }
            else
            {
                cmd = new MySqlCommand("Select UG.* From USERGROUP As UG ORDER BY UG.`Name` ", this.Manager.Connection, this.Manager.Transaction);
            }
            cmd.CommandType = System.Data.CommandType.Text;
            SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                USERGROUPData userData = new USERGROUPData();
                userData.Id = SDR.GetString("Id");
                userData.Name = SDR.GetString("Name");
                userData.Active = SDR.GetBoolean(SDR.GetOrdinal("Active"));
                userData.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                res.Add(userData);
            }
            SDR.Close();
            return res.ToArray();
        }

        public USERGROUPData[] GetAllGROUPS()
        {
            List<USERGROUPData> res = new List<USERGROUPData>();
            MySqlCommand cmd = new MySqlCommand("Select * From USERGROUP ORDER BY Name", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                USERGROUPData userData = new USERGROUPData();
                userData.Id = SDR.GetString(SDR.GetOrdinal("Id"));
                userData.Name = SDR.GetString(SDR.GetOrdinal("Name"));
                userData.Active = SDR.GetBoolean(SDR.GetOrdinal("Active"));
                userData.ConcurrencyId = SDR.GetInt32(SDR.GetOrdinal("ConcurrencyId"));
                res.Add(userData);
            }
            SDR.Close();
            return res.ToArray();
        }

        #endregion

        #region Objects

        public void Delete_Permission(string permId)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM PG WHERE ID = @Id", this.Manager.Connection, this.Manager.Transaction);
            command.Parameters.AddWithValue("@Id", permId);
            command.ExecuteNonQuery();
        }

        public void Delete_RefAVF(string objId)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM RefAVF WHERE Id = @Id", this.Manager.Connection, this.Manager.Transaction);
            command.Parameters.AddWithValue("@Id", objId);
            command.ExecuteNonQuery();
        }

        public void Delete_UserXGroup(string objId)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM USER_X_GROUP WHERE Id = @Id", this.Manager.Connection, this.Manager.Transaction);
            command.Parameters.AddWithValue("@Id", objId);
            command.ExecuteNonQuery();
        }

        #endregion

        #region Verifications

        public int VerifyNonRegLimits(string EVALId, out int cParticipants)
        {
            int EvalNonReg = 0;
            int countEval = 0;
            SafeDataReader dr = null;
            MySqlCommand cmd = new MySqlCommand("Select Count(P.Id) As CP From Participation As P, EvalGroup As EG, EVAL As E Where P.EvalGroupId=EG.Id And EG.EvalId=E.Id AND E.Id=@EVALId;", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@EVALId", EVALId);
            dr = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            if (dr.Read())
                EvalNonReg = dr.GetInt32("CP");
            dr.Close();

            dr = new Csla.Data.SafeDataReader((new MySqlCommand("Select Count(E.Id) As CE From EVAL As E", this.Manager.Connection, this.Manager.Transaction)
            {
                CommandType = System.Data.CommandType.Text
            }).ExecuteReader());
            if (dr.Read())
                countEval = dr.GetInt32("CE");
            dr.Close();

            cParticipants = EvalNonReg;

            return countEval;

        }

        public int VerifyNonRegSCHALimits(string SCHAId, string EVALId, out int cParticipants)
        {
            int SCHANonReg = 0;
            int countSCHA = 0;
            SafeDataReader dr = null;

            MySqlCommand cmd = new MySqlCommand("Select Count(P.Id) as CP From Participation As P, EvalGroup As EG, EVAL As E Where P.EvalGroupId=EG.Id And EG.EvalId=E.Id AND E.Id=@EVALId AND E.SCHAId=@SCHAId", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@EVALId", EVALId);
            cmd.Parameters.AddWithValue("@SCHAId", SCHAId);
            dr = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            if (dr.Read())
                SCHANonReg = dr.GetInt32("CP");
            dr.Close();

            MySqlCommand cmd2 = new MySqlCommand("Select Count(E.Id) as CE From EVAL As E WHERE E.SCHAId=@SCHAId", this.Manager.Connection, this.Manager.Transaction);
            cmd2.CommandType = System.Data.CommandType.Text;
            cmd2.Parameters.AddWithValue("@SCHAId", SCHAId);
            dr = new Csla.Data.SafeDataReader(cmd2.ExecuteReader());
            if (dr.Read())
                countSCHA = dr.GetInt32("CE");
            dr.Close();

            cParticipants = SCHANonReg;

            return countSCHA;

        }

        public int CountActiveAdminUsers()
        {
            Csla.Data.SafeDataReader countAdm = null;
            int admUsers = 0;
            countAdm = new Csla.Data.SafeDataReader((new MySqlCommand("Select Data From `USER`", this.Manager.Connection, this.Manager.Transaction)).ExecuteReader());
            while (countAdm.Read())
            {
                UserData u = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(countAdm.DataReader as MySqlDataReader, 0));
                if (u.IsAdmin && u.Active)
                    admUsers++;
            }
            countAdm.Close();
            return admUsers;
        }

        #endregion

        #region Participation

        public ParticipationData[] GetParticipations(string EvalGroupId)
        {
            try
            {
                List<ParticipationData> res = new List<ParticipationData>();
                MySqlCommand cmd = new MySqlCommand("Select P.`Data`, P.ConcurrencyId From Participation As P Where P.EvalGroupId=@EvalGroupId", this.Manager.Connection, this.Manager.Transaction);
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("@EvalGroupId", EvalGroupId);
                Csla.Data.SafeDataReader SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
                while (SDR.Read())
                {
                    ParticipationData p = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(SDR.DataReader as MySqlDataReader, SDR.GetOrdinal("Data")));
                    p.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                    res.Add(p);
                }
                SDR.Close();
                return res.ToArray();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region NonUserParticipant

        public NonUserParticipantData[] GetNonUserParticipants(string EvalId)
        {
            List<NonUserParticipantData> res = new List<NonUserParticipantData>();
            MySqlCommand cmd = new MySqlCommand("Select P.`Data`, P.ConcurrencyId From NonUserParticipant As P Where P.EvalId=@EvalId", this.Manager.Connection, this.Manager.Transaction);
            SafeDataReader SDR = null;
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandType = System.Data.CommandType.Text;
            SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                NonUserParticipantData p = Util.DesserializeObject<NonUserParticipantData>(Util.GetLongBinaryValue(SDR.DataReader as MySqlDataReader, SDR.GetOrdinal("Data")));
                p.ConcurrencyId = SDR.GetInt32("ConcurrencyId");
                res.Add(p);
            }
            SDR.Close();
            return res.OrderBy(o => o.Name).ToArray();
        }

        #endregion

        #region SCHA

        public void RegisterSCHA(BusinessPA.BusObjects.SCHA scha)
        {
            if (scha.Registration.SCHAId != scha.Id)
                throw new InfoException("Este registro não é para o esquema '" + scha.SCHAName + "' ou é para outro de nome idêndico mas não o mesmo.");
            Delete_SCHARegistration(scha.Registration.Id);
            Insert_SCHARegistration(scha.Registration);
            Update_SCHA(scha);
        }

        #endregion

        #region PasswordRecovery

        public PSWRecoveryInfoData GetPSWRecoveryInfo(string loginId)
        {
            PSWRecoveryInfoData pswData = new PSWRecoveryInfoData();
            Csla.Data.SafeDataReader SDR = null;
            MySqlCommand cmd = new MySqlCommand("Select Data From `USER` WHERE LoginId=@LoginId", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue("@LoginId", loginId);
            SDR = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (SDR.Read())
            {
                UserData u = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(SDR.DataReader as MySqlDataReader, SDR.GetOrdinal("Data")));
                pswData.PasswordRecoveryQuestion = u.PasswordRecoveryQuestion;
                pswData.PasswordRecoveryAnswer = u.PasswordRecoveryAnswer;
                pswData.Password = u.Password;
            }
            SDR.Close();
            return pswData;
        }

        #endregion

        #region Specification

        public void DeleteSpecification(string SpecificationTitle)
        {
            MySqlCommand cmd = new MySqlCommand("DELETE FROM SpecImport Where Title=@Title", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue("@Title", SpecificationTitle);
            cmd.ExecuteNonQuery();
        }

        public MineRex.DataImporter.Specification LoadSpecification(string SpecificationTitle)
        {
            MineRex.DataImporter.Specification spec = null;
            MySqlCommand cmd = new MySqlCommand("Select * From SpecImport Where Title=@Title", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue("@Title", SpecificationTitle);
            Csla.Data.SafeDataReader sdr = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            while (sdr.Read())
            {
                spec = Util.DesserializeObject<MineRex.DataImporter.Specification>(Util.GetLongBinaryValue(sdr.DataReader as MySqlDataReader, sdr.GetOrdinal("Data")));
            }
            sdr.Close();
            return spec;
        }

        public void SaveSpecification(MineRex.DataImporter.Specification obj)
        {
            MySqlCommand cmd = new MySqlCommand("Insert Into SpecImport (Id,Title,`Data`,ConcurrencyId) Values (@Id,@Title,@Data,@ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
            obj.Id = Guid.NewGuid().ToString().Replace("-", "");
            obj.ConcurrencyId = 0;
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            cmd.Parameters.AddWithValue("@Title", obj.Title);
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(obj));
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            if (cmd.ExecuteNonQuery() == 0)
                throw new InfoException("Ocorreu um erro indeterminado no salvamento da especificação");
        }

        public List<MineRex.DataImporter.Specification> GetAllSpecification()
        {
            List<MineRex.DataImporter.Specification> all = new List<MineRex.DataImporter.Specification>();
            MineRex.DataImporter.Specification spec;
            MySqlCommand cmd = new MySqlCommand("Select * From SpecImport Order By Title", this.Manager.Connection, this.Manager.Transaction);
            MySqlDataReader sdr = cmd.ExecuteReader();
            while (sdr.Read())
            {
                spec = Util.DesserializeObject<MineRex.DataImporter.Specification>(Util.GetLongBinaryValue(sdr, sdr.GetOrdinal("Data")));
                all.Add(spec);
            }
            sdr.Close();
            return all;
        }

        #endregion

        #endregion

    }
}

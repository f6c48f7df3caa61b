using System;
using System.Text;
using System.Data;
using Csla.Data;
#if !NETCF
using System.Collections.Generic;
using System.Security.Principal;
using System.Data.SqlClient;
using Npgsql;
using MineRex;
using System.Linq;

namespace BusinessPA.DAL
{
    /// <summary>
    /// PostgreSQL implementation of <see cref="DALPA.IDALPA">IDALPA</see>.
    /// </summary>
    internal partial class DALPostgreSQL : IDALPA, IDisposable
    {
        /// <summary>
        /// Indica que o evaluator está atuando como Relator ou Presidente em uma ou mais comissões de avaliação
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForWarningsRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
        {
            NpgsqlConnection Conn = null;
            Npgsql.NpgsqlTransaction T = null;
            SafeDataReader dr = null;
            SafeDataReader drAu = null;
            try
            {


                List<EvalGroupData> listRetorno = new List<EvalGroupData>();
                List<ParticipationData> Participations = null;
                List<DeniedAVFData> DeniedAVFs = null;


                string sql;
                if (Util.IsNullOrBlank(UserId))
                    sql = "Select E.\"Id\", E.\"Title\", E.\"Description\",E.\"AllowAutoeval\", P.\"Data\" \"PData\" From \"EvalGroup\" E " +
                             ", \"Participation\" P WHERE (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId) Order By E.\"Title\", E.\"Id\", P.\"Id\"";
                else
                    sql = "Select E.\"Id\", E.\"Title\", E.\"Description\",E.\"AllowAutoeval\", P.\"Data\" \"PData\" From (Select Distinct EG.\"Id\", EG.\"Title\", EG.\"Description\",EG.\"AllowAutoeval\" " +
                              "FROM \"EvalGroup\" EG , \"Participation\" PT WHERE (PT.\"UserParticipantId\"=:UserId And PT.\"UR\"=1 AND EG.\"EvalId\"=:EvalId AND EG.\"Id\"= PT.\"EvalGroupId\")) E" +
                              " INNER JOIN \"Participation\" P ON P.\"EvalGroupId\"=E.\"Id\" Order By E.\"Title\", E.\"Id\", P.\"Id\"";




                NpgsqlCommand cmdAux = new NpgsqlCommand("", Manager.Connection, Manager.Transaction);
                if (!Util.IsNullOrBlank(UserId))
                    cmdAux.Parameters.AddWithValue(":UserId", UserId);

                cmdAux.Parameters.AddWithValue(":EvalId", EvalId);
                cmdAux.CommandText = sql;
                cmdAux.CommandType = System.Data.CommandType.Text;
                dr = new SafeDataReader(cmdAux.ExecuteReader());

                Conn = new NpgsqlConnection(GetConnectionString());
                Conn.Open();
                T = Conn.BeginTransaction();
                NpgsqlCommand cmd = new NpgsqlCommand("", Conn, T);

                string sql2;
                if (Util.IsNullOrBlank(UserId))
                    sql2 = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" FROM \"EvalGroup\" EG LEFT JOIN " +
                        "\"DeniedAVFEG\" D ON (EG.\"Id\" = D.\"ObjectId\") WHERE EG.\"EvalId\"=:EvalId Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";
                else
                    sql2 = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" FROM (Select Distinct E.\"Title\", E.\"Id\" From \"EvalGroup\" E," +
                              " \"Participation\" P Where (P.\"UserParticipantId\"=:UserId And P.\"UR\"=1 AND P.\"EvalGroupId\"=E.\"Id\" AND E.\"EvalId\"=:EvalId)) EG " +
                              "LEFT JOIN \"DeniedAVFEG\" D ON EG.\"Id\" = D.\"ObjectId\" Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";

                if (!Util.IsNullOrBlank(UserId))
                    cmd.Parameters.AddWithValue(":UserId", UserId);

                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandText = sql2;
                cmd.CommandType = System.Data.CommandType.Text;
                drAu = new SafeDataReader(cmd.ExecuteReader());

                bool hasAU = drAu.Read();



                bool IsDenied = false;

                EvalGroupData retorno = null;


                if (!dr.Read()) //Coleção com zero Registros
                {
                    Notas = null;
                    return listRetorno.ToArray();
                }
                else
                {
                    retorno = new EvalGroupData();
                    retorno.Id = dr.GetString("Id");
                    retorno.Title = dr.GetString("Title");
                    retorno.Description = dr.GetString("Description");
                    retorno.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                    Participations = new List<ParticipationData>();
                    DeniedAVFs = new List<DeniedAVFData>();
                } //if (!dr.Read()) //Coleção com zero Registros

                ParticipationData PData;
                string lastGroupId = string.Empty;
                string lastAUsId = string.Empty;

                do
                {
                    if (retorno.Id != dr.GetString("Id"))
                    {
                        retorno.Participations = Participations.ToArray();
                        lastAUsId = string.Empty;
                        IsDenied = false;

                        while (hasAU)
                        {
                            string egid = drAu.GetString("EGId");
                            if (!IsDenied && egid == retorno.Id)
                                IsDenied = true;
                            if (IsDenied)
                            {
                                if (egid != retorno.Id)
                                    break;
                                string avfid = drAu.GetString("AVFId");
                                if (!string.IsNullOrEmpty(avfid) && avfid != lastAUsId)
                                {
                                    DeniedAVFData AVFDenied = new DeniedAVFData();
                                    AVFDenied.EvalGroupDenied = true;
                                    AVFDenied.ObjectId = egid;
                                    AVFDenied.AVFId = avfid;
                                    DeniedAVFs.Add(AVFDenied);
                                    lastAUsId = avfid;
                                }
                            }
                            hasAU = drAu.Read();
                        }
                        retorno.DeniedAVFs = DeniedAVFs.ToArray();
                        listRetorno.Add(retorno);

                        retorno = new EvalGroupData();
                        retorno.Id = dr.GetString("Id");
                        retorno.Title = dr.GetString("Title");
                        retorno.Description = dr.GetString("Description");
                        retorno.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                        Participations = new List<ParticipationData>();
                        DeniedAVFs = new List<DeniedAVFData>();
                    } //if(retorno.Id != dr.GetString("Id"))

                    PData = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("PData")));
                    if (lastGroupId != PData.Id)
                    {
                        lastGroupId = PData.Id;
                        Participations.Add(PData);
                    }
                } while (dr.Read());
                retorno.Participations = Participations.ToArray();
                lastAUsId = string.Empty;
                IsDenied = false;
                while (hasAU)
                {
                    string egid = drAu.GetString("EGId");
                    if (!IsDenied && egid == retorno.Id)
                        IsDenied = true;
                    if (IsDenied)
                    {
                        if (egid != retorno.Id)
                            break;
                        string avfid = drAu.GetString("AVFId");
                        if (!string.IsNullOrEmpty(avfid) && avfid != lastAUsId)
                        {
                            DeniedAVFData AVFDenied = new DeniedAVFData();
                            AVFDenied.EvalGroupDenied = true;
                            AVFDenied.ObjectId = egid;
                            AVFDenied.AVFId = avfid;
                            DeniedAVFs.Add(AVFDenied);
                            lastAUsId = avfid;
                        }
                    }
                    hasAU = drAu.Read();
                }
                retorno.DeniedAVFs = DeniedAVFs.ToArray();

                listRetorno.Add(retorno);


                dr.Close();
                drAu.Close();

                List<AVFFRNTUseData> listaNotaFinal = new List<AVFFRNTUseData>();

                if (Util.IsNullOrBlank(UserId))
                    sql2 = "Select U.* From ((\"EvalGroup\" E INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And " +
                       "E.\"EvalId\"=:EvalId)) INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND (P.\"UR\" = 0 " +
                       "OR P.\"UR\" = 3))) INNER JOIN \"Participation\" P2 ON(P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND " +
                       "((U.\"EvaluatorId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=1 OR P2.\"UR\"=2)) OR (U.\"EvaluatedId\" = " +
                       "P2.\"NonUserParticipantId\" OR (U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))";
                else
                    sql2 = "Select U.* From (((Select Distinct EG.\"Id\" From \"EvalGroup\" EG, \"Participation\" PT Where PT.\"UserParticipantId\"=:UserId And PT.\"UR\"=1 AND PT.\"EvalGroupId\"=EG.\"Id\" AND EG.\"EvalId\"=:EvalId) E INNER JOIN \"Participation\" P ON P.\"EvalGroupId\"=E.\"Id\")" +
                                " INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND (P.\"UR\" =0 OR P.\"UR\"=3))) INNER JOIN \"Participation\" P2 ON (P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND ((U.\"EvaluatorId\"=P2.\"UserParticipantId\"" +
                                " AND (P2.\"UR\"=1 OR P2.\"UR\"=2)) OR (U.\"EvaluatedId\" = P2.\"NonUserParticipantId\" OR (U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))";
                cmd = new NpgsqlCommand("", Manager.Connection, Manager.Transaction);
                if (!Util.IsNullOrBlank(UserId))
                    cmd.Parameters.AddWithValue(":UserId", UserId);
                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandText = sql2;
                cmd.CommandType = System.Data.CommandType.Text;
                dr = new SafeDataReader(cmd.ExecuteReader());
                AVFFRNTUseData nf = null;
                while (dr.Read())
                {
                    nf = new AVFFRNTUseData();
                    nf.AVFFRId = dr.GetString("AVFFRId");
                    nf.AVFFRNTId = dr.GetString("AVFFRNTId");
                    nf.AVFId = dr.GetString("AVFId");
                    nf.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                    nf.EvalGroupId = dr.GetString("EvalGroupId");
                    nf.EvaluatedId = dr.GetString("EvaluatedId");
                    nf.EvaluatedCode = dr.GetString("EvaluatedCode");
                    nf.EvaluatedName = dr.GetString("EvaluatedName");
                    nf.EvaluationDate = dr.GetDateTime("EvaluationDate");
                    if (!dr.IsDBNull("EvaluatorComment"))
                    {
                        byte[] RData = Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("EvaluatorComment"));
                        nf.EvaluatorComment = Util.DesserializeObject<string>(RData);
                    }
                    else
                        nf.EvaluatorComment = string.Empty;
                    nf.EvaluatorId = dr.GetString("EvaluatorId");
                    nf.EvaluatorCode = dr.GetString("EvaluatorCode");
                    nf.EvaluatorName = dr.GetString("EvaluatorName");
                    nf.Id = dr.GetString("Id");
                    nf.NT = dr.GetFloat("NT");
                    nf.Order = dr.GetInt16("Order");
                    nf.ParticipationId = dr.GetString("ParticipationId");
                    listaNotaFinal.Add(nf);
                }

                var query = from n in listaNotaFinal
                            group n by n.Id into grp
                            select grp.First();

                Notas = query.ToArray();

                return listRetorno.ToArray();


            }
            catch (Exception ex)
            {
                if (dr != null && !dr.IsClosed)
                    dr.Close();
                if (drAu != null && !drAu.IsClosed)
                    drAu.Close();
                if (Conn != null && Conn.State == ConnectionState.Open)
                {
                    if (T != null)
                        T.Rollback();
                    Conn.Close();
                }
                throw ex;
            }
            finally
            {
                if (dr != null && !dr.IsClosed)
                    dr.Close();
                if (drAu != null && !drAu.IsClosed)
                    drAu.Close();
                if (Conn != null && Conn.State == ConnectionState.Open)
                {
                    if (T != null)
                        T.Commit();
                    Conn.Close();
                }
            }
        }
        public EVALData[] GetMultiEvalInfo()
        {
            List<EVALData> listRetorno = new List<EVALData>();
            NpgsqlCommand cmd = new NpgsqlCommand("Select E.\"Id\", E.\"Title\", E.\"Suspended\", E.\"Evtor_Rpts\",E.\"AllowSelfEvaluation\", E.\"StartDate\", E.\"EndDate\",E.\"RefStartDate\", E.\"RefEndDate\", E.\"ConcurrencyId\" From \"EVAL\" As E ORDER BY E.\"Title\"", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                EVALData retorno = new EVALData();
                retorno.Id = dr.GetString("Id");
                retorno.Title = dr.GetString("Title");
                retorno.LiberateEvaluatorReports = dr.GetBoolean("Evtor_Rpts");
                retorno.Suspended = dr.GetBoolean("Suspended");
                retorno.AllowSelfEvaluation = dr.GetBoolean("AllowSelfEvaluation");
                retorno.StartDate = dr.GetDateTime("StartDate").ToLocalTime();
                retorno.EndDate = dr.GetDateTime("EndDate").ToLocalTime();
                retorno.RefStartDate = dr.GetDateTime("RefStartDate").ToLocalTime();
                retorno.RefEndDate = dr.GetDateTime("RefEndDate").ToLocalTime();
                retorno.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                listRetorno.Add(retorno);
            }
            dr.Close();
            return listRetorno.ToArray();
        }

        public EVALData[] GetEVALS()
        {
            List<EVALData> listRetorno = new List<EVALData>();
            NpgsqlCommand cmd = new NpgsqlCommand("Select E.\"Data\", E.\"ConcurrencyId\", S.\"SCHADocId\", S.\"Data\" \"SData\" From \"EVAL\" E Left Join \"SCHA\" S ON (E.\"SCHAId\" = S.\"Id\") ORDER BY E.\"Title\"", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                EVALData retorno = Util.DesserializeObject<EVALData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("Data")));
                retorno.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                if (!dr.IsDBNull("SCHADocId"))
                    retorno.SchemaData.SCHADocId = dr.GetInt32("SCHADocId");
                if (retorno.SchemaData.RegistrationRequired && retorno.SchemaData.RegistrationData == null)
                {
                    SCHAData scha = null;
                    if (!dr.IsDBNull("SData"))
                    {
                        scha = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("SData")));
                        if (scha.RegistrationData != null)
                            retorno.SchemaData.RegistrationData = scha.RegistrationData;
                    }
                }
                listRetorno.Add(retorno);
            }
            dr.Close();
            return listRetorno.ToArray();
        }

        /// <summary>
        /// Fetches, a identity instance from the database.
        /// </summary>
        public MyIdentityData GetIdentityByLoginId(string LoginId)
        {
            MyIdentityData retorno = new MyIdentityData();

            NpgsqlCommand cmd = new NpgsqlCommand("Select \"Data\", \"UnidadeAdministrativa\", \"ConcurrencyId\" From \"USER\" WHERE \"LoginId\"=:LoginId", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.Parameters.AddWithValue(":LoginId", LoginId);
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                UserData Auxu = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("Data")));

                if (Auxu.Active)
                {
                    retorno.User = Auxu;
                    retorno.User.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                    retorno.User.IdUnidadeAdministrativa = dr.GetString("UnidadeAdministrativa");
                    retorno.AuthenticationType = Csla.ApplicationContext.AuthenticationType;
                }
                else
                {
                    dr.Close();
                    return retorno;
                }
            }

            if (retorno.User != null)
            {
                if (string.IsNullOrEmpty(retorno.User.Password))
                {
                    dr.Close();
                    return retorno;
                }
            }
            else
            {
                dr.Close();
                return retorno;
            }

            dr.Close();

            cmd = new NpgsqlCommand("Select Distinct G.\"Name\" From \"USERGROUP\" G INNER JOIN (\"USER_X_GROUP\" UG INNER JOIN \"USER\" U ON (U.\"LoginId\"=:LoginId AND U.\"Id\" = UG.\"USERId\")) ON (G.\"Active\" = True AND G.\"Id\" = UG.\"USERGROUPId\")", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.Parameters.AddWithValue(":LoginId", LoginId);
            dr = new SafeDataReader(cmd.ExecuteReader());

            List<string> listRetorno = new List<string>();
            while (dr.Read())
            {
                listRetorno.Add(dr.GetString(dr.GetOrdinal("Name")));
            }
            dr.Close();

            if (retorno.User.IsAdmin)
                listRetorno.Add("SysAdmin");

            retorno.Roles = listRetorno.ToArray();

            return retorno;
        }

        public void Delete_USERGROUP(string groupId)
        {
            SafeDataReader dr = null;

            NpgsqlCommand cmd = new NpgsqlCommand("Select Count(UXG.\"Id\") Contagem FROM \"USER_X_GROUP\" UXG WHERE UXG.\"USERGROUPId\"=:GroupId", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.Parameters.AddWithValue(":GroupId", groupId);

            dr = new SafeDataReader(cmd.ExecuteReader());
            dr.Read();
            if (dr.GetInt64("Contagem") > 0)
            {
                dr.Close();
                throw new InfoException("Erro: o grupo não pode ser excluído enquanto houver usuários associados a ele.");
            }
            dr.Close();

            cmd = new NpgsqlCommand("DELETE FROM \"USERGROUP\" WHERE \"Id\" = :Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", groupId);
            cmd.ExecuteNonQuery();


        }

        public PermissionData[] GetGroupPermissions(string GroupId)
        {
            List<PermissionData> retorno = new List<PermissionData>();
            NpgsqlCommand cmd = new NpgsqlCommand("Select P.*, G.\"Name\" \"GroupName\" From \"PG\" P INNER JOIN \"USERGROUP\" G ON (P.\"GI\" = :USERGROUPID AND P.\"GI\"=G.\"Id\")", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.Parameters.AddWithValue(":USERGROUPID", GroupId);
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());

            while (dr.Read())
            {
                PermissionData Auxper = Util.DesserializeObject<PermissionData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader,
                    dr.GetOrdinal("Data")));
                Auxper.GroupName = dr.GetString("GroupName");
                Auxper.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                retorno.Add(Auxper);
            }
            dr.Close();
            return retorno.ToArray();
        }

        public PermissionData[] GetAllPermissions()
        {
            List<PermissionData> retorno = new List<PermissionData>();
            NpgsqlCommand cmd = new NpgsqlCommand("Select P.*, G.\"Name\" \"GroupName\" From \"PG\" P INNER JOIN \"USERGROUP\" G ON (P.\"GI\"=G.\"Id\" AND G.\"Active\" = true)", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());

            while (dr.Read())
            {
                PermissionData Auxper = Util.DesserializeObject<PermissionData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader,
                    dr.GetOrdinal("Data")));
                Auxper.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                Auxper.GroupName = dr.GetString("GroupName");
                retorno.Add(Auxper);
            }
            dr.Close();
            return retorno.ToArray();
        }

        public UserData[] GetUsersInUA(string UAId)
        {
            List<UserData> retorno = new List<UserData>();
            NpgsqlCommand cmd = new NpgsqlCommand("Select U.\"Data\", U.\"UnidadeAdministrativa\", U.\"ConcurrencyId\" From \"USER\" U WHERE U.\"UnidadeAdministrativa\"= :UAId", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.Parameters.AddWithValue(":UAId", UAId);
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());

            while (dr.Read())
            {
                UserData Auxper = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader,
                    dr.GetOrdinal("Data")));
                Auxper.IdUnidadeAdministrativa = dr.GetString("UnidadeAdministrativa");
                Auxper.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                retorno.Add(Auxper);
            }
            dr.Close();
            return retorno.ToArray();
        }


        public UserData[] GetGROUPUSERS(string GroupId)
        {
            List<UserData> retorno = new List<UserData>();
            NpgsqlCommand cmd = new NpgsqlCommand("Select U.\"Data\", U.\"UnidadeAdministrativa\", U.\"ConcurrencyId\" From \"USER\" U INNER JOIN \"USER_X_GROUP\" UXG ON (UXG.\"USERGROUPId\" = :USERGROUPID AND U.\"Id\" = UXG.\"USERId\")", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            cmd.Parameters.AddWithValue(":USERGROUPID", GroupId);
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());

            while (dr.Read())
            {
                UserData Auxper = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader,
                    dr.GetOrdinal("Data")));
                Auxper.IdUnidadeAdministrativa = dr.GetString("UnidadeAdministrativa");
                Auxper.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                retorno.Add(Auxper);
            }
            dr.Close();
            return retorno.ToArray();
        }

        public UserData[] GetAllUSERS()
        {
            List<UserData> retorno = new List<UserData>();
            NpgsqlCommand cmd = new NpgsqlCommand("Select \"Data\", \"UnidadeAdministrativa\", \"ConcurrencyId\" From \"USER\"", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());

            while (dr.Read())
            {
                UserData Auxper = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("DATA")));
                Auxper.IdUnidadeAdministrativa = dr.GetString("UnidadeAdministrativa");
                Auxper.ConcurrencyId = dr.GetInt32(dr.GetOrdinal("ConcurrencyId"));
                retorno.Add(Auxper);
            }
            dr.Close();
            return retorno.ToArray();
        }
        public UnidadeAdministrativaData[] GetColUnidadeAdministrativa(string parentId)
        {
            List<UnidadeAdministrativaData> retorno = new List<UnidadeAdministrativaData>();

            NpgsqlCommand cmd = new NpgsqlCommand("Select U.*, (Select U2.\"Id\" From \"UnidadeAdministrativa\" U2 WHERE U2.\"IdPai\" = U.\"Id\" And U2.\"IdPai\" <> U2.\"Id\" LIMIT 1) \"UnidadeFilha\", (Select US.\"Id\" From \"USER\" US WHERE US.\"UnidadeAdministrativa\" = U.\"Id\" LIMIT 1) \"UserFilho\" From \"UnidadeAdministrativa\" U WHERE U.\"IdPai\" = :IdPai And U.\"IdPai\" <> U.\"Id\" Order By U.\"Nome\"", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            if (parentId == null)
                parentId = "";
            cmd.Parameters.AddWithValue(":IdPai", parentId);

            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            while (dr.Read())
            {
                UnidadeAdministrativaData Auxua = new UnidadeAdministrativaData();
                Auxua.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                Auxua.Nome = dr.GetString("Nome");
                Auxua.HasChildren = dr.GetString("UnidadeFilha").Length + dr.GetString("UserFilho").Length > 0;
                Auxua.Id = dr.GetString("Id");
                Auxua.IdPai = dr.GetString("IdPai");
                retorno.Add(Auxua);
            }
            dr.Close();
            return retorno.ToArray();
        }

        public EvalGroupData[] GetAllEvalGroups(string EvalId)
        {
            SafeDataReader dr = null;
            try
            {
                List<EvalGroupData> listRetorno = new List<EvalGroupData>();

                NpgsqlCommand cmd = new NpgsqlCommand("Select EG.*, (Select EG2.\"Id\" From \"EvalGroup\" EG2 WHERE EG2.\"ParentGroupId\" = EG.\"Id\" LIMIT 1) \"GrupoFilho\", (Select P.\"Id\" From \"Participation\" P WHERE P.\"EvalGroupId\" = EG.\"Id\" LIMIT 1) \"ParticipacaoFilha\"  From \"EvalGroup\" EG WHERE EG.\"EvalId\" = :EvalId Order By EG.\"Title\"", Manager.Connection, Manager.Transaction);
                cmd.CommandType = System.Data.CommandType.Text;

                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                dr = new SafeDataReader(cmd.ExecuteReader());

                while (dr.Read())
                {
                    EvalGroupData retorno = new EvalGroupData();
                    retorno.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                    retorno.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                    retorno.Description = dr.GetString("Description");
                    retorno.EvalId = dr.GetString("EvalId");
                    retorno.ParentGroupId = dr.GetString("ParentGroupId");
                    retorno.HasChildren = dr.GetString("GrupoFilho").Length + dr.GetString("ParticipacaoFilha").Length > 0;
                    retorno.Title = dr.GetString("Title");
                    retorno.Id = dr.GetString("Id");
                    listRetorno.Add(retorno);
                }
                dr.Close();
                return listRetorno.ToArray();
            }
            catch (Exception ex)
            {
                if (dr != null && !dr.IsClosed)
                    dr.Close();
                throw ex;
            }
        }
    }
}


#endif

/*
 * Reads and writes PostgreSQL rows for participations, evaluation groups, users, administrative
 * units, evaluation factors and company data through Npgsql commands bound to the shared Manager
 * connection and transaction. Most entities keep their fields in a serialized "Data" column, with
 * a few fields repeated as real columns for keys and filters; fetches deserialize that blob and
 * then overwrite ConcurrencyId from its own column, so the serialized copy (written as -1) is
 * never the authoritative version. Inserts store the caller's ConcurrencyId plus one and throw
 * when no row is written. InsertEvalRelatedObjects copies a whole evaluation's groups,
 * participations, denied entries and non-user participants under fresh ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Csla.Data;
using System.Data.OleDb;
using BusinessPA.BusObjects;
using System.Data.SqlTypes;
using Csla.Core;
using System.Data.Odbc;
using Npgsql;
using MineRex;

namespace BusinessPA.DAL
{
    internal partial class DALPostgreSQL : IDALPA, IDisposable
    {
        /// <summary>
        /// Returns null when no Participation row has this Id; otherwise the participant's display
        /// fields come from whichever participant table the row links to.
        /// </summary>
        public ParticipationData Fetch_Participation(string objId)
        {
            // The two scalar subqueries pull the linked non-user and user blobs into the same row,
            // so one read yields everything; each yields NULL when its foreign key matches
            // nothing.
            NpgsqlCommand Command = new NpgsqlCommand(@"Select P.""Data"", P.""ConcurrencyId"",
(Select NU.""Data"" From ""NonUserParticipant"" NU Where NU.""Id"" = P.""NonUserParticipantId"") ""NUData"",
(Select U.""Data"" From ""USER"" U where U.""Id"" = P.""UserParticipantId"") ""UData""
 From ""Participation"" P Where P.""Id""=:Id", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            Command.Parameters.AddWithValue(":Id", objId);
            SafeDataReader dr = new SafeDataReader(Command.ExecuteReader());
            ParticipationData ret = null;
            if (dr.Read())
            {
                // Data is a serialized blob, read in full by Util.GetLongBinaryValue before being
                // deserialized.
                ret = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("Data")));
                UserData udata=null;
                // A NULL UData means the participation has no user row, which selects the non-user
                // branch below.
                if(!dr.IsDBNull("UData"))
                {
                    udata = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("UData")));
                }
                if (udata != null)
                {
                    ret.ImageBytes = udata.ImageBytes;
                    ret.Name = udata.Name;

                    // Only the user id is copied back; NonUserParticipantId is left as it came in
                    // the blob.
                    ret.UserParticipantId = udata.Id;
                }
                else
                {
                    // Reached only when UData was NULL, so this branch assumes the NUData subquery
                    // found a row.
                    NonUserParticipantData nudata = Util.DesserializeObject<NonUserParticipantData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("NUData")));
                    ret.ImageBytes = nudata.ImageBytes;
                    ret.Description = nudata.Description;
                    ret.Name = nudata.Name;
                    ret.NonUserParticipantId = nudata.Id;
                }
                // Taken from the column rather than the blob, because the blob is written with -1.
                ret.ConcurrencyId = dr.GetInt32("ConcurrencyId");
            }
            dr.Close();
            return ret;
        }
        /// <summary>
        /// Builds the group from plain columns rather than a blob and derives HasChildren from two
        /// existence probes.
        /// </summary>
        public EvalGroupData Fetch_EvalGroup(string objId)
        {
            // GrupoFilho is any child group's Id and ParticipacaoFilha any participation's Id in
            // this group; LIMIT 1 keeps each a single value, so they work as existence checks.
            NpgsqlCommand Command = new NpgsqlCommand(@"Select EG.*, (Select EG2.""Id"" From ""EvalGroup"" EG2 WHERE EG2.""ParentGroupId""= EG.""Id"" LIMIT 1) ""GrupoFilho"", 
(Select P.""Id"" From ""Participation"" P WHERE P.""EvalGroupId"" = EG.""Id"" LIMIT 1) ""ParticipacaoFilha""
 From ""EvalGroup"" EG WHERE EG.""Id"" = :Id",
                    Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            Command.Parameters.AddWithValue(":Id", objId);
            SafeDataReader dr = new SafeDataReader(Command.ExecuteReader());
            EvalGroupData ret = null;
            if (dr.Read())
            {
                ret = new EvalGroupData();
                ret.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                ret.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                ret.Description = dr.GetString("Description");
                ret.EvalId = dr.GetString("EvalId");
                ret.ParentGroupId = dr.GetString("ParentGroupId");
                // SafeDataReader returns an empty string for a NULL column, so the summed length
                // is above zero whenever either a child group or a participation exists; for
                // example, no child groups but one participation gives 0 + 32 > 0.
                ret.HasChildren = dr.GetString("GrupoFilho").Length + dr.GetString("ParticipacaoFilha").Length > 0;
                ret.Title = dr.GetString("Title");
                ret.Id = dr.GetString("Id");
            }
            dr.Close();
            return ret;
        }
        /// <summary>
        /// Returns null when no USER row matches; the loop keeps the last row read if several share
        /// the Id.
        /// </summary>
        public UserData Fetch_User(string Id)
        {
            UserData ret = null;
            NpgsqlCommand Command = new NpgsqlCommand(@"Select ""Data"",""UnidadeAdministrativa"", ""ConcurrencyId"" From ""USER"" Where ""Id""=:Id"
                , Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text};
            Command.Parameters.AddWithValue(":Id", Id);
            NpgsqlDataReader reader = Command.ExecuteReader();
            while (reader.Read())
            {               
                ret = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(reader, reader.GetOrdinal("Data")));
                // The administrative unit comes from its own column rather than the serialized
                // blob.
                ret.IdUnidadeAdministrativa = reader.GetString(reader.GetOrdinal("UnidadeAdministrativa"));
                ret.ConcurrencyId = reader.GetInt32(reader.GetOrdinal("ConcurrencyId"));
            }
            reader.Close();
            return ret;
        }
        /// <summary>
        /// Only units whose IdPai differs from their own Id are returned, and the same exclusion
        /// applies when looking for child units.
        /// </summary>
        public UnidadeAdministrativaData Fetch_UnidadeAdministrativa(string Id)
        {
            // UnidadeFilha finds one child unit (ignoring self-parented rows) and UserFilho one
            // user assigned to the unit; both act as existence checks.
            NpgsqlCommand Command = new NpgsqlCommand(@"Select U.*, (Select U2.""Id"" From ""UnidadeAdministrativa"" U2 WHERE U2.""IdPai"" = U.""Id"" And U2.""IdPai"" <> U2.""Id"" LIMIT 1) ""UnidadeFilha"", 
(Select US.""Id"" From ""USER"" US WHERE US.""UnidadeAdministrativa"" = U.""Id"" LIMIT 1) ""UserFilho""
From ""UnidadeAdministrativa"" U WHERE U.""Id"" = :Id And U.""IdPai"" <> U.""Id""",
                Manager.Connection, Manager.Transaction) 
                { CommandType = CommandType.Text };
            Command.Parameters.AddWithValue(":Id", Id);
            SafeDataReader dr = new SafeDataReader(Command.ExecuteReader());
            UnidadeAdministrativaData ret = null;
            if (dr.Read())
            {
                ret = new UnidadeAdministrativaData();
                ret.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                ret.Nome = dr.GetString("Nome");
                ret.IsRoot = dr.GetBoolean("IsRoot");
                // As in Fetch_EvalGroup, empty strings from NULL subquery results make HasChildren
                // true only when a child unit or a user exists.
                ret.HasChildren = dr.GetString("UnidadeFilha").Length+ dr.GetString("UserFilho").Length >0;
                ret.Id = dr.GetString("Id");
                ret.IdPai = dr.GetString("IdPai");
            }
            dr.Close();
            return ret;
        }
        /// <summary>
        /// Returns only summary fields of the factor, resolving Active from the blob first and the
        /// column second.
        /// </summary>
        public AVFInfoData Fetch_AVFInfo(string AVFId)
        {
            AVFInfoData ret = null;
            NpgsqlCommand Command = new NpgsqlCommand(@"Select ""Data"",""Active"",""ConcurrencyId"" From ""AVF"" Where ""Id""=:AVFId"
                , Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            Command.Parameters.AddWithValue(":AVFId", AVFId);
            NpgsqlDataReader reader = Command.ExecuteReader();
            while (reader.Read())
            {
                AVFData avfdata = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(reader, reader.GetOrdinal("Data")));
                ret = new AVFInfoData();
                // Stays null when the Active column is NULL.
                bool? avfdataActive = default(bool?);
                var activeOrdinal = reader.GetOrdinal("Active");
                if (!reader.IsDBNull(activeOrdinal))
                {
                    avfdataActive = reader.GetBoolean(activeOrdinal);
                }
                // Priority is the serialized value, then the column, then true; e.g. blob null and
                // column false gives false, and both null gives true.
                if (!avfdata.Active.HasValue)
                {
                    if (avfdataActive.HasValue)
                        avfdata.Active = avfdataActive;
                    else
                        avfdata.Active = true;
                }
                ret.Active = avfdata.Active;
                ret.Id = avfdata.Id;
                ret.Description = avfdata.Description;
                ret.Meaning = avfdata.Meaning;
                ret.ConcurrencyId = reader.GetInt32(reader.GetOrdinal("ConcurrencyId"));
            }
            reader.Close();
            return ret;
        }
        /// <summary>
        /// Always returns an object: when CompanyInfo has no row the caller gets a new, unfilled
        /// CompanyInfoData rather than null.
        /// </summary>
        public CompanyInfoData Fetch_CompanyInfo()
        {
            CompanyInfoData ret = new CompanyInfoData();
            // No WHERE clause; only the first row returned is read.
            SafeDataReader dr = new SafeDataReader(new NpgsqlCommand(@"Select * from ""CompanyInfo""", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text }.ExecuteReader());
            if (dr.Read())
            {
                ret.AddressLine1 = dr.GetString("AddressLine1");
                ret.AddressLine2 = dr.GetString("AddressLine2");
                ret.City = dr.GetString("City");
                ret.Company = dr.GetString("Company");
                ret.Country = dr.GetString("Country");
                ret.Document = dr.GetString("Document");
                // The image column is optional, so ImageData stays at its default when the column
                // is NULL.
                if (!dr.IsDBNull("ImageData"))
                {
                    ret.ImageData = Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("ImageData"));
                }
                // PersonType is stored as its integer value and cast back to the enum here.
                ret.PersonType = (BusinessPA.BusObjects.PersonType)dr.GetInt32("PersonType");
                ret.PostalCode = dr.GetString("PostalCode");
                ret.State = dr.GetString("State");
                ret.ConcurrencyId = dr.GetInt32("ConcurrencyId");
            }
            dr.Close();
            return ret;
        }
        /// <summary>
        /// Writes every company field as a real column; the stored ConcurrencyId is one above the
        /// object's.
        /// </summary>
        public void Insert_CompanyInfo(BusinessPA.BusObjects.CompanyInfo obj)
        {
            NpgsqlCommand PosComm = new NpgsqlCommand(@"Insert INTO ""CompanyInfo"" (""AddressLine1"",""AddressLine2"",""City"",""Company"",""Country"",""Document"",""PersonType"",""PostalCode"",""State"",""ImageData"",""ConcurrencyId"") Values (:AddressLine1,:AddressLine2,:City,:Company,:Country,:Document,:PersonType,:PostalCode,:State,:ImageData,:ConcurrencyId)"
                , Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            PosComm.Parameters.AddWithValue(":AddressLine1", obj.AddressLine1);
            PosComm.Parameters.AddWithValue(":AddressLine2", obj.AddressLine2);
            PosComm.Parameters.AddWithValue(":City", obj.City);
            PosComm.Parameters.AddWithValue(":Company", obj.Company);
            PosComm.Parameters.AddWithValue(":Country", obj.Country);
            PosComm.Parameters.AddWithValue(":Document", obj.Document);
            PosComm.Parameters.AddWithValue(":PersonType", (int)obj.PersonType);
            PosComm.Parameters.AddWithValue(":PostalCode", obj.PostalCode);
            PosComm.Parameters.AddWithValue(":State", obj.State);
            // A null image becomes DBNull.Value so the column is written as SQL NULL.
            if (obj.ImageData != null)
            {
                PosComm.Parameters.AddWithValue(":ImageData", obj.ImageData);
            }
            else
            {
                PosComm.Parameters.AddWithValue(":ImageData", System.DBNull.Value);
            }
            // Stores ConcurrencyId + 1, so an object at 0 is saved as 1.
            PosComm.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId+1);
            if (PosComm.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de informações da empresa.");
            }
        }
        /// <summary>
        /// Optimistic update: it succeeds only when the stored ConcurrencyId still equals the one
        /// the object was loaded with, and the database increments the stored value itself.
        /// </summary>
        public void Update_CompanyInfo(BusinessPA.BusObjects.CompanyInfo obj)
        {
            // There is no key in the WHERE clause; the match is made on ConcurrencyId alone, in
            // line with the fetch reading a single company row.
            NpgsqlCommand PosComm = new NpgsqlCommand(@"Update ""CompanyInfo"" Set ""AddressLine1""=:AddressLine1,""AddressLine2""=:AddressLine2,""City""=:City,""Company""=:Company,""Country""=:Country,""Document""=:Document,""PersonType""=:PersonType,""PostalCode""=:PostalCode,""State""=:State,""ImageData""=:ImageData,""ConcurrencyId""=""ConcurrencyId"" + 1  Where ""ConcurrencyId"" = :ConcurrencyId"
    , Manager.Connection, Manager.Transaction);
            PosComm.Parameters.AddWithValue(":AddressLine1", obj.AddressLine1);
            PosComm.Parameters.AddWithValue(":AddressLine2", obj.AddressLine2);
            PosComm.Parameters.AddWithValue(":City", obj.City);
            PosComm.Parameters.AddWithValue(":Company", obj.Company);
            PosComm.Parameters.AddWithValue(":Country", obj.Country);
            PosComm.Parameters.AddWithValue(":Document", obj.Document);
            PosComm.Parameters.AddWithValue(":PersonType", (int)obj.PersonType);
            PosComm.Parameters.AddWithValue(":PostalCode", obj.PostalCode);
            PosComm.Parameters.AddWithValue(":State", obj.State);
            if (obj.ImageData != null)
            {
                PosComm.Parameters.AddWithValue(":ImageData", obj.ImageData);
            }
            else
            {
                PosComm.Parameters.AddWithValue(":ImageData", System.DBNull.Value);
            }
            // The value the object was read with, not incremented; e.g. an object loaded at 3 only
            // updates a row still at 3, which becomes 4.
            PosComm.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            // Zero rows changed is diagnosed by re-reading the stored ConcurrencyId to choose
            // which error to raise.
            if (PosComm.ExecuteNonQuery() == 0)
            {
                PosComm = new NpgsqlCommand(@"Select ""ConcurrencyId"" From ""CompanyInfo"""
                    , Manager.Connection, Manager.Transaction);
                // The reader is closed before throwing in the found-row branch; when no row exists
                // it is left open as the exception is raised.
                var dr = PosComm.ExecuteReader();
                if (dr.Read())
                {
                    var id = dr.GetInt32(0);
                    dr.Close();
                    // A different value means another save bumped the row since this object was
                    // loaded, e.g. stored 4 against the object's 3.
                    if (id != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou informações da empresa enquanto você editava." + Environment.NewLine + "Atualize seus dados e reenvie alterações.");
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

        /// <summary>
        /// Builds a UserData snapshot from the business object, serializes it into Data, and
        /// repeats the login, customer code, password and unit as columns.
        /// </summary>
        public void Insert_User(BusinessPA.BusObjects.User obj)
        {
            UserData data = new UserData();
            data.Active = obj.Active;
            // The serialized copy always carries -1; the real value lives in the ConcurrencyId
            // column.
            data.ConcurrencyId = -1;
            data.CustomerCode =obj.CustomerCode;
            data.Id = obj.Id;
            data.ImageBytes = obj.ImageBytes;
            data.IsAdmin = obj.IsAdmin;
            data.LoginId = obj.LoginId;
            data.MustChangePassword = obj.MustChangePassword;
            data.Name = obj.Name;
            data.Email = obj.Email;
            // The serialized copy takes NewPassword, not the object's current Password.
            data.Password = obj.NewPassword;
            data.IdUnidadeAdministrativa = obj.IdUnidadeAdministrativa;
            data.PasswordRecoveryAnswer = obj.PasswordRecoveryAnswer;
            data.PasswordRecoveryQuestion = obj.PasswordRecoveryQuestion;
            
            NpgsqlCommand Com = new NpgsqlCommand(@"Insert INTO ""USER"" (""Id"",""LoginId"",""CustomerCode"",""Password"", ""UnidadeAdministrativa"",""Data"",""ConcurrencyId"") Values (:Id,:LoginId,:CustomerCode,:Password,:UnidadeAdministrativa, :Data,:ConcurrencyId)"
                , Manager.Connection, Manager.Transaction);
            Com.Parameters.AddWithValue(":Id", data.Id);
            Com.Parameters.AddWithValue(":LoginId", data.LoginId);
            Com.Parameters.AddWithValue(":CustomerCode", data.CustomerCode);
            // Side effect on the caller's object: its Password becomes the new password before the
            // insert runs.
            obj.Password = obj.NewPassword;
            // The Password column holds the result of GetStableHashCode on the password, not the
            // password string.
            Com.Parameters.AddWithValue(":Password", obj.Password.GetStableHashCode());
            // A null or blank unit id is written as SQL NULL instead of an empty string.
            Com.Parameters.AddWithValue(":UnidadeAdministrativa", MineRex.Util.IsNullOrBlank(obj.IdUnidadeAdministrativa)?(object)DBNull.Value:obj.IdUnidadeAdministrativa);
            Com.Parameters.AddWithValue(":Data", MineRex.Util.SerializeObject(data));
            Com.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (Com.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de usuário." + Environment.NewLine + "Usuário: " + obj.Name);
            }

        }
        /// <summary>
        /// Inserts the factor tree of a SCHA object parent before child: each AVF before its
        /// AVFFRs, each AVFFR before its AVFFRNTs, then DISCAVFs and DISCAVFEXs with their RefAVFs.
        /// </summary>
        public void InsertSchaRelatedObjects(BusinessPA.BusObjects.SCHA scha)
        {               
                foreach (var avf in scha.AVFs)
                {
                    Insert_AVF(avf);
                    // The increment brings the in-memory value level with the ConcurrencyId + 1
                    // just stored, so a later optimistic update matches.
                    avf.ConcurrencyId++;
                    avf.MarkMeClean();
                    foreach (var avfr in avf.AVFFRS)
                    {
                        Insert_AVFFR(avfr);
                        avfr.ConcurrencyId++;
                        avfr.MarkMeClean();
                        foreach (var avfntrs in avfr.AVFFRNTS)
                        {
                            Insert_AVFFRNT(avfntrs);
                            avfntrs.ConcurrencyId++;
                            avfntrs.MarkMeClean();
                        }
                    }
                }
                foreach (var discavf in scha.DISCAVFs)
                {
                    Insert_DISCAVF(discavf);
                    discavf.ConcurrencyId++;
                    discavf.MarkMeClean();
                }
            
                foreach (var discavfex in scha.DISCAVFEXs)
                {
                    Insert_DISCAVFEX(discavfex);
                    discavfex.ConcurrencyId++;
                    discavfex.MarkMeClean();
                    foreach (var ra in discavfex.RefAVFs)
                    {
                        Insert_RefAVF(ra);
                        // RefAVF entries are not incremented, unlike the other objects in this
                        // method.
                        ra.MarkMeClean();
                    }
                }
            
        }
        /// <summary>
        /// Copies everything attached to evaluation IdImportedFrom into NewEvalId, giving every
        /// copied group, participation, denied entry and non-user participant a new hyphen-free
        /// GUID id and rewriting the references between them.
        /// </summary>
        public void InsertEvalRelatedObjects(string IdImportedFrom, string NewEvalId)
        {
            // Flat list of every participation read, shared with the per-group lists, so remapping
            // ids here also changes the objects inside the groups.
            List<ParticipationData> Participations = new List<ParticipationData>();
            
                List<EvalGroupData> evalgroups = new List<EvalGroupData>();
            // The LEFT JOIN yields one row per participation, or one row with NULL Data for a
            // group without any; ORDER BY keeps each group's rows together.
            NpgsqlCommand groupsCommand = new NpgsqlCommand(@"Select E.*, P.""Data"" From ""EvalGroup"" E LEFT JOIN ""Participation"" P ON (E.""Id""=P.""EvalGroupId"") WHERE E.""EvalId""=:EvalId ORDER BY E.""Id""", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            groupsCommand.Parameters.AddWithValue(":EvalId", IdImportedFrom);
            var dr = new SafeDataReader(groupsCommand.ExecuteReader());
                    var GroupId = string.Empty;
                    EvalGroupData eg = null;
                    List<ParticipationData> lpd=null;
                    if (dr.Read())
                    {
                        do
                        {
                            // A change of Id marks a new group, so the finished previous group is
                            // stored first; e.g. rows A, A, B make group A with two
                            // participations, then start B.
                            if (GroupId!=dr.GetString("Id"))
                            {
                                if (eg != null)
                                {
                                    eg.Participations = lpd.ToArray();
                                    evalgroups.Add(eg);
                                }
                                eg = new EvalGroupData();
                                eg.EvalId = dr.GetString("EvalId");
                                eg.ParentGroupId = dr.GetString("ParentGroupId");
                                // Copied groups restart at ConcurrencyId 0.
                                eg.ConcurrencyId = 0;
                                eg.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                                eg.Title = dr.GetString("Title");
                                eg.Description = dr.GetString("Description");
                                eg.Id = dr.GetString("Id");
                                GroupId = eg.Id;
                                lpd = new List<ParticipationData>();
                            }
                            // A NULL Data is the LEFT JOIN's placeholder row for a group without
                            // participations, leaving that group an empty array.
                            if (!dr.IsDBNull(dr.GetOrdinal("Data")))
                            {
                                var participation = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("Data")));
                                lpd.Add(participation);
                                Participations.Add(participation);
                            }
                        } while (dr.Read());
                        // The last group has no following row to trigger its storage, so it is
                        // added after the loop.
                        if (eg != null)
                        {
                            eg.Participations = lpd.ToArray();
                            evalgroups.Add(eg);
                        }
                    }
                    dr.Close();
                    // Same ordering by E.Id as the group query, so the nth array built here
                    // belongs to the nth group in evalgroups.
                    NpgsqlCommand deniedCommand = new NpgsqlCommand(@"Select D.*, E.""Id"" ""EGId"" From ""EvalGroup"" E LEFT JOIN ""DeniedAVFEG"" D ON (E.""Id""=D.""ObjectId"") WHERE E.""EvalId""=:EvalId ORDER BY E.""Id""", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
                    deniedCommand.Parameters.AddWithValue(":EvalId", IdImportedFrom);
                    dr = new SafeDataReader(deniedCommand.ExecuteReader());
                    GroupId = string.Empty;
                    List<DeniedAVFData[]> lv = new List<DeniedAVFData[]>();
                    List<DeniedAVFData> dd = new List<DeniedAVFData>();                    
                    if (dr.Read())
                    {
                        do
                        {
                            // On the first row GroupId is still empty and is just set; later a
                            // change of group closes the previous group's array.
                            if (!Util.IsNullOrBlank(GroupId))
                            {
                                if (GroupId != dr.GetString("EgId"))
                                {
                                    lv.Add(dd.ToArray());
                                    GroupId = dr.GetString("EgId");
                                    dd = new List<DeniedAVFData>();
                                }
                            }
                            else
                            {
                                GroupId=dr.GetString("EgId");
                            }
                            
                            // SafeDataReader returns an empty D.Id for a group with no DeniedAVFEG
                            // rows, so such a group contributes an empty array instead of a blank
                            // entry.
                            if(dr.GetString("Id")!=string.Empty)
                            {
                                DeniedAVFData dadf = new DeniedAVFData();
                                dadf.EvalGroupDenied = true;
                                dadf.Id = dr.GetString("Id");
                                dadf.AVFId = dr.GetString("AVFId");
                                dadf.ObjectId = dr.GetString("ObjectId");
                                // Copied denied entries also restart at ConcurrencyId 0.
                                dadf.ConcurrencyId = 0;  
                                dd.Add(dadf);
                            }
                        } while (dr.Read());
                        // Closes the array of the final group, which no later row would trigger.
                        lv.Add(dd.ToArray());
                    }
                    dr.Close();
                    // Both lists come from the same EvalGroup rows in the same order, so lv holds
                    // exactly one array per group and is matched by index.
                    if (evalgroups.Count>0 && lv.Count >0)
                    {
                        for (int i = 0; i < evalgroups.Count; i++)
				        {
			    	        evalgroups[i].DeniedAVFs = lv[i];
				        }
                    }


                    var nups = new List<NonUserParticipantData>();
                    NpgsqlCommand nonUsersCommand = new NpgsqlCommand(@"Select * From ""NonUserParticipant"" Where ""EvalId""=:EvalId", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
                    nonUsersCommand.Parameters.AddWithValue(":EvalId", IdImportedFrom);
                    dr = new SafeDataReader(nonUsersCommand.ExecuteReader());
                    while (dr.Read())
                    {
                        var data = Util.DesserializeObject<NonUserParticipantData>(Util.GetLongBinaryValue(dr.DataReader as NpgsqlDataReader, dr.GetOrdinal("Data")));
                        // The copy is moved to the new evaluation here and again below, before it
                        // is inserted.
                        data.EvalId = NewEvalId;
                        data.ConcurrencyId = 0;
                        nups.Add(data);
                    }
                    dr.Close();
                    // Pairs each non-user participant with a new id while its old Id is still set;
                    // "N"-style GUIDs without hyphens are 32 hex characters.
                    var ids = (from nu in nups select new { Nonuser = nu, NewId = Guid.NewGuid().ToString().Replace("-", "") }).ToList();

                    // The v1 flag stops participations with a null or empty NonUserParticipantId
                    // from matching anything, so only real links to a non-user participant are
                    // remapped.
                    var ids2 = (from p in Participations
                                join idsss in ids on new { v1 = !string.IsNullOrEmpty(p.NonUserParticipantId), v2 = p.NonUserParticipantId } equals new { v1 = true, v2 = idsss.Nonuser.Id }
                                select new { Participation = p, NewNonUserId = idsss.NewId });

                    // The query is deferred and compares against Nonuser.Id when enumerated, so
                    // this remapping must run before the loop below replaces those ids.
                    foreach (var al in ids2)
                    {
                        al.Participation.NonUserParticipantId = al.NewNonUserId;
                    }

                    foreach (var id in ids)
                    {
                        id.Nonuser.Id = id.NewId;
                        id.Nonuser.EvalId = NewEvalId;
                        // Each non-user participant is inserted under its new id and evaluation.
                        Insert_NonUserParticipantData(id.Nonuser);
                    }
                    
                    // Root groups are those without a parent; each one starts a recursive copy of
                    // its subtree.
                    var alt = from EvalGroupData g in evalgroups
                              where string.IsNullOrEmpty(g.ParentGroupId)
                              select g;
                    foreach (var g in alt)
                    {
                        CreateNewIdsForImportedEvalGroups(evalgroups, NewEvalId, g);
                    }
               

        }
        /// <summary>
        /// Gives group d a new id, points its participations and denied entries at it with new ids
        /// of their own, inserts it, then recurses into groups whose ParentGroupId still equals d's
        /// old id.
        /// </summary>
        private void CreateNewIdsForImportedEvalGroups(List<EvalGroupData> evalgroups, string NewEvalId, EvalGroupData d)
        {
            d.EvalId = NewEvalId;
            // The old id is kept because children still refer to it until they are visited below.
            var oldId = d.Id;
            d.Id = Guid.NewGuid().ToString().Replace("-", "");
            foreach (var p in d.Participations)
            {
                p.EvalGroupId = d.Id;
                p.Id = Guid.NewGuid().ToString().Replace("-", "");
            }
            foreach (var p in d.DeniedAVFs)
            {
                p.ObjectId = d.Id;
                p.Id = Guid.NewGuid().ToString().Replace("-", "");
            }
            // The group is inserted before its children, so a parent row already exists when each
            // child is written.
            Insert_EvalGroupData(d);
            // Each child is re-pointed to the parent's new id before its own recursion, which then
            // replaces the child's id as well; groups whose parent is not in the list are never
            // reached.
            foreach (var item in evalgroups.Where(g => g.ParentGroupId == oldId))
            {
                item.ParentGroupId = d.Id;
                CreateNewIdsForImportedEvalGroups(evalgroups, NewEvalId, item);
            }
        }
        

        /// <summary>
        /// Stores the factor's fields as a serialized blob plus Id, SCHAId and Active columns, with
        /// ConcurrencyId one above the object's.
        /// </summary>
        public void Insert_AVF(BusinessPA.BusObjects.AVF obj)
        {
            NpgsqlCommand Com = new NpgsqlCommand(@"Insert INTO ""AVF"" (""Id"",""SCHAId"",""Data"",""Active"",""ConcurrencyId"") Values (:Id,:SCHAId,:Data,:Active,:ConcurrencyId)"
                , Manager.Connection, Manager.Transaction);
            AVFData data = new AVFData();
            // As with the other blobs, the serialized ConcurrencyId is -1 and the column holds the
            // real value.
            data.ConcurrencyId = -1;
            data.Description = obj.Description;
            data.Id = obj.Id;
            data.Active = obj.Active;
            data.Meaning = obj.Meaning;
            data.SCHAId = obj.SCHAId;
            Com.Parameters.AddWithValue(":Id", data.Id);
            Com.Parameters.AddWithValue(":SCHAId", data.SCHAId);
            Com.Parameters.AddWithValue(":Data", Util.SerializeObject(data));
            // Active is written both inside the blob and as a column, which lets Fetch_AVFInfo
            // fall back on the column when the blob's value is null.
            Com.Parameters.AddWithValue(":Active", obj.Active);
            Com.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (Com.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de fator de avaliação." + Environment.NewLine + "Fator: " + obj.Description);
            }
            // Runs only after a successful insert, setting OldDescription to the description just
            // stored.
            obj.OldDescription = obj.Description;
        }
        /// <summary>
        /// Writes an administrative unit as plain columns, with no serialized blob.
        /// </summary>
        public void Insert_UnidadeAdministrativa(BusinessPA.BusObjects.UnidadeAdministrativa obj)
        {
            NpgsqlCommand Com = new NpgsqlCommand(@"Insert INTO ""UnidadeAdministrativa"" (""Id"",""IdPai"",""Nome"",""ConcurrencyId"") Values (:Id,:IdPai,:Nome,:ConcurrencyId)"
                , Manager.Connection, Manager.Transaction);
            Com.Parameters.AddWithValue(":Id", obj.Id);            
            // A null or blank parent is stored as SQL NULL rather than as an empty string.
            if(Util.IsNullOrBlank(obj.IdPai))
            {
                Com.Parameters.AddWithValue(":IdPai", DBNull.Value);
            }else
            {
                Com.Parameters.AddWithValue(":IdPai", obj.IdPai);
            }
            Com.Parameters.AddWithValue(":Nome", obj.Nome);
            // Stored one above the object's value, matching the other inserts.
            Com.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (Com.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de unidade administrativa." + Environment.NewLine + "Unidade: " + obj.Nome);
            }
        }
        /// <summary>
        /// Stores a factor phrase as a serialized blob keyed by Id and AVFId, so it can be written
        /// only after its AVF, as InsertSchaRelatedObjects does.
        /// </summary>
        public void Insert_AVFFR(BusinessPA.BusObjects.AVFFR obj)
        {
            AVFFRData data = new AVFFRData();
            data.AVFId = obj.AVFId;
            data.ConcurrencyId = -1;
            data.Description = obj.Description;
            data.HideUniqueNoteValue = obj.HideUniqueNoteValue;
            data.Id = obj.Id;
            data.Order = obj.Order;
            NpgsqlCommand Com = new NpgsqlCommand(@"Insert INTO ""AVFFR"" (""Id"",""AVFId"",""Data"",""ConcurrencyId"") Values (:Id,:AVFId,:Data,:ConcurrencyId)"
                , Manager.Connection, Manager.Transaction);
            Com.Parameters.AddWithValue(":Id", data.Id);
            Com.Parameters.AddWithValue(":AVFId", data.AVFId);
            Com.Parameters.AddWithValue(":Data", Util.SerializeObject(data));
            // The column gets ConcurrencyId + 1, and InsertSchaRelatedObjects increments the
            // object afterward to match.
            Com.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (Com.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de frase de fator de avaliação." + Environment.NewLine + "Frase: " + obj.Description);
            }
        }
    }
}

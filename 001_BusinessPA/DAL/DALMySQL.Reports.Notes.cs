/*
 * Reads evaluation report data from MySQL and turns rows into data objects, many of them
 * deserialized from binary blob columns. The queries run on the shared Manager connection and
 * transaction. The two report methods do the same three steps. They read a group query and a
 * denied-form query side by side, merging them in one pass because both are sorted by group title
 * and then id. They then read the grade rows of the same groups and drop rows with a repeated Id.
 * The other methods load evaluation lists, build a login identity with its roles, delete a user
 * group only when no user is linked to it, and list distinct participating users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using MySql.Data.MySqlClient;
using Csla.Data;
using Csla;
using MineRex;

namespace BusinessPA.DAL
{
    internal partial class DALMySQL : IDALPA, IDisposable
    {
        /// <summary>
        /// Builds the groups of one evaluation, each with its participations and denied forms, and
        /// returns the grade rows of those groups through Notas. A blank UserId covers every group
        /// whose EvalId matches. Otherwise only groups where that user has a participation with UR
        /// other than 0 are covered. When the group query returns no row, the result is an empty
        /// array and Notas is null.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForNotesRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
        {
            List<EvalGroupData> lData = new List<EvalGroupData>();
            // lPData and lDeniedAVF collect the children of the group being built and are replaced
            // each time a new group starts. Processou records whether the denied reader has
            // reached the current group's rows.
            List<ParticipationData> lPData = null;
            List<DeniedAVFData> lDeniedAVF = null;
            bool Processou = false;

            string sql = "";
            MySqlCommand cmdM = new MySqlCommand("", Manager.Connection, Manager.Transaction);

            if (Util.IsNullOrBlank(UserId))
            {
                sql = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
                    "From EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId) " +
                    "Order By E.Title, E.Id, P.Id";
            }
            else
            {
                // The Distinct subquery first picks the groups the user takes part in. The outer
                // join then brings in every participation of those groups, so each group gets all
                // its members and not only the user's row.
                sql = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
                    "From (Select Distinct EG.Id, EG.Title, EG.Description,EG.AllowAutoeval " +
                    "FROM EvalGroup As EG INNER JOIN Participation As PT " +
                    "ON (PT.UserParticipantId=@UserId And PT.UR <> 0 AND EG.EvalId=@EvalId AND EG.Id = PT.EvalGroupId)) as E " +
                    "INNER JOIN Participation as P ON P.EvalGroupId=E.Id " +
                    "Order By E.Title, E.Id, P.Id";
                cmdM.Parameters.AddWithValue("@UserId", UserId);
            }

            cmdM.Parameters.AddWithValue("@EvalId", EvalId);
            cmdM.CommandText = sql;
            cmdM.CommandType = CommandType.Text;

            
            // This reader stays open on Manager.Connection for the whole merge loop below.
            SafeDataReader drPG = new SafeDataReader(cmdM.ExecuteReader());

            // A second, new connection is used because the first reader still holds
            // Manager.Connection, and a MySQL connection serves one open reader at a time. This
            // command is therefore not part of Manager.Transaction.
            MySqlCommand cmdM2 = new MySqlCommand("", new MySqlConnection(GetConnectionString()));
            if (Util.IsNullOrBlank(UserId))
            {
                // The ORDER BY Title, Id matches the group query's order, which the merge depends
                // on. With the LEFT JOIN, a group with no denied form still yields one row, with a
                // null AVFId.
                sql = "Select EG.Id As EGId, D.AVFId " +
                    "FROM EvalGroup As EG LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) " +
                    "Order By EG.Title, EG.Id, D.AVFId";
            }
            else
            {
                sql = "Select EG.Id As EGId, D.AVFId " +
                    "FROM (Select Distinct E.Title, E.Id From EvalGroup as E, Participation as P " +
                        "Where (P.UserParticipantId=@UserId And P.UR<>0 AND P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG " +
                    "LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId " +
                    "Order By EG.Title, EG.Id, D.AVFId";
                cmdM2.Parameters.AddWithValue("@UserId", UserId);
            }
            cmdM2.Parameters.AddWithValue("@EvalId", EvalId);
            cmdM2.CommandText = sql;
            cmdM2.CommandType = CommandType.Text;



            cmdM2.Connection.Open();
            // CloseConnection makes drDenied.Close also close the extra connection opened just
            // above.
            SafeDataReader drDenied = new SafeDataReader(cmdM2.ExecuteReader(CommandBehavior.CloseConnection));
            // PodeLerDenied is true while the denied reader sits on a valid row. It is advanced
            // only inside the merge loops, so its position carries over from one group to the
            // next.
            bool PodeLerDenied = drDenied.Read();

            EvalGroupData oEvGD = null;
            
            // With no group rows the method stops here and the grade query never runs, so Notas is
            // null rather than empty.
            if(!drPG.Read()) 
            {
                
                Notas = null;
                drPG.Close();
                drDenied.Close();
                return lData.ToArray() ;
            }

            // The first group is built from the first row. The do-while below then handles that
            // same row again, adding its participation.
            oEvGD = new EvalGroupData();
            oEvGD.Id = drPG.GetString("Id");
            oEvGD.Title = drPG.GetString("Title");
            oEvGD.Description = drPG.GetString("Description");
            oEvGD.AllowAutoeval = drPG.GetBoolean("AllowAutoeval");
            lPData = new List<ParticipationData>();
            lDeniedAVF = new List<DeniedAVFData>();
            // LastPId is the id of the last participation added. Rows come ordered by P.Id within
            // a group, so a repeated participation appears on consecutive rows and is added once.
            string LastPId = string.Empty;
            do
            {
               
                // A change of group id means the previous group is complete. It receives its
                // participations and denied forms before the new group starts from the current
                // row.
                if (oEvGD.Id != drPG.GetString("Id"))
                {
                    oEvGD.Participations = lPData.ToArray();
                    string idEVF = string.Empty;
                    Processou = false;                 
                    // Merges the denied rows of the finished group. For example, with denied rows
                    // (A,x), (A,y), (B,null), (C,z) and group A finishing: x and y are added, then
                    // row B triggers the break. Reading B next, the null AVFId adds nothing and
                    // row C breaks again.
                    while (PodeLerDenied)
                    {
                        string idGrupoD = drDenied.GetString("EGId");


                        // Rows before the group's first matching row are read past and ignored.
                        // This relies on every group of the first query appearing in the second
                        // one in the same order.
                        if (!Processou)
                        {
                            if (idGrupoD == oEvGD.Id)
                            {
                                Processou = true;
                            }
                        }


                        if (Processou)
                        {
                            if (idGrupoD != oEvGD.Id)
                            {

                                // Leaving without calling Read keeps the row that belongs to the
                                // next group current for the next merge.
                                break;
                            }                            
                            string idEVal = drDenied.GetString("AVFId");
                            // idEVF holds the last AVFId added. Rows within a group are sorted by
                            // AVFId, so a repeated id comes on consecutive rows and is added once.
                            // An empty value, as SafeDataReader returns for the LEFT JOIN's null,
                            // adds nothing.
                            if (!string.IsNullOrEmpty(idEVal) && idEVal != idEVF)
                            {
                                DeniedAVFData OvForNeg = new DeniedAVFData();
                                OvForNeg.EvalGroupDenied = true;
                                OvForNeg.ObjectId = idGrupoD;
                                OvForNeg.AVFId = idEVal;
                                lDeniedAVF.Add(OvForNeg);
                                idEVF = idEVal;
                            }
                            

                        }
                        PodeLerDenied = drDenied.Read();
                    }
                    // The group always gets an array, empty when no denied form was found for it.
                    oEvGD.DeniedAVFs = lDeniedAVF.ToArray();
                   

                    lData.Add(oEvGD);
                    // The new group takes its fields from the current row. The participation on
                    // that row is added right after this block.
                    oEvGD = new EvalGroupData();
                    oEvGD.Id = drPG.GetString("Id");
                    oEvGD.Title = drPG.GetString("Title");
                    oEvGD.Description = drPG.GetString("Description");
                    oEvGD.AllowAutoeval = drPG.GetBoolean("AllowAutoeval");
                    lPData = new List<ParticipationData>();
                    lDeniedAVF = new List<DeniedAVFData>();
                };

                // The participation comes from the PData blob and is added only if its Id differs
                // from the previous row's.
                ParticipationData oP = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(drPG.DataReader, drPG.GetOrdinal("PData")));
                if (LastPId != oP.Id)
                {
                    LastPId = oP.Id;
                    lPData.Add(oP);
                }
            }
            while (drPG.Read());

            // After the loop the last group is still open. The merge below repeats the one inside
            // the loop for that group.
            oEvGD.Participations = lPData.ToArray();

            // idEVFFF has the same role as idEVF above, tracking the last AVFId added to the final
            // group.
            string idEVFFF = string.Empty;
            Processou = false;
            while (PodeLerDenied)
            {
                string idGrupoD = drDenied.GetString("EGId");
  

                if (!Processou)
                {
                    if (idGrupoD == oEvGD.Id)
                    {
                        Processou = true;
                    }
                }


                if (Processou)
                {
                    if (idGrupoD != oEvGD.Id)
                    {

                        break;
                    }
                    string idEVal = drDenied.GetString("AVFId");
                    if (!string.IsNullOrEmpty(idEVal) && idEVal != idEVFFF)
                    {
                        DeniedAVFData OvForNeg = new DeniedAVFData();
                        OvForNeg.EvalGroupDenied = true;
                        OvForNeg.ObjectId = idGrupoD;
                        OvForNeg.AVFId = idEVal;
                        lDeniedAVF.Add(OvForNeg);
                        idEVFFF = idEVal;
                    }


                }
                PodeLerDenied = drDenied.Read();
            }
            oEvGD.DeniedAVFs = lDeniedAVF.ToArray();

            lData.Add(oEvGD);

            // Both readers are closed before the grade query runs. Manager.Connection must be free
            // of the first reader before another command can execute on it.
            drPG.Close();
            drDenied.Close();

            List<AVFFRNTUseData> lnt = new List<AVFFRNTUseData>();
            cmdM2 = new MySqlCommand("", Manager.Connection, Manager.Transaction);
            if (Util.IsNullOrBlank(UserId))
            {
                // Selects the grade rows linked to participations with UR 0 or 3 in every group
                // whose EvalId matches.
                sql = "Select U.* From (EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) " +
                    "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3))";
            }
            else
            {
                // With a user, the grade rows are limited to the same groups the group query
                // picked: those where the user has a participation with UR other than 0.
                sql = "Select U.* " +
                    "From ((Select Distinct EG.Id From EvalGroup as EG, Participation as PT Where " +
                    "PT.UserParticipantId=@UserId AND PT.UR <> 0 AND PT.EvalGroupId=EG.Id AND EG.EvalId=@EvalId) As E " +
                    "INNER JOIN Participation as P ON P.EvalGroupId=E.Id) " +
                    "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR =0 OR P.UR=3))";
                cmdM2.Parameters.AddWithValue("@UserId", UserId);
            }

            cmdM2.Parameters.AddWithValue("@EvalId", EvalId);
            cmdM2.CommandText = sql;
            cmdM2.CommandType = CommandType.Text;


            drPG = new SafeDataReader(cmdM2.ExecuteReader()); 

            AVFFRNTUseData itemAux = null;
            while (drPG.Read())
            {
                
                itemAux = new AVFFRNTUseData();
                itemAux.AVFFRId = drPG.GetString("AVFFRId");
                itemAux.AVFFRNTId = drPG.GetString("AVFFRNTId");
                itemAux.AVFId = drPG.GetString("AVFId");
                itemAux.ConcurrencyId = drPG.GetInt32("ConcurrencyId");
                itemAux.EvalGroupId = drPG.GetString("EvalGroupId");
                itemAux.EvaluatedId = drPG.GetString("EvaluatedId");
                itemAux.EvaluatedCode = drPG.GetString("EvaluatedCode");
                itemAux.EvaluatedName = drPG.GetString("EvaluatedName");
                // ToLocalTime treats a value of unspecified kind as UTC and converts it to the
                // machine's time zone.
                itemAux.EvaluationDate = drPG.GetDateTime("EvaluationDate").ToLocalTime();

                // The comment is a blob holding a serialized string. A null column becomes an
                // empty string instead of a null value.
                if (!drPG.IsDBNull("EvaluatorComment"))
                {
                     byte[] bComment =  Util.GetLongBinaryValue(drPG.DataReader as MySqlDataReader, drPG.GetOrdinal("EvaluatorComment"));               
                     itemAux.EvaluatorComment = Util.DesserializeObject<string>(bComment);

                }
                else
                {
                    itemAux.EvaluatorComment = string.Empty;
                }


                itemAux.EvaluatorId = drPG.GetString("EvaluatorId");
                itemAux.EvaluatorCode = drPG.GetString("EvaluatorCode");
                itemAux.EvaluatorName = drPG.GetString("EvaluatorName");
                itemAux.Id = drPG.GetString("Id");
                itemAux.NT = drPG.GetFloat("NT");
                itemAux.Order = drPG.GetInt16("Order");
                itemAux.ParticipationId = drPG.GetString("ParticipationId");
                


                lnt.Add(itemAux);
            }

            // GroupBy keeps the first row for each Id in order of first appearance. Three rows
            // with Ids 5, 7, 5 give two items, 5 and 7.
            var uniqueItems = lnt
                    .GroupBy(n => n.Id)
                    .Select(grp => grp.First());
            

            Notas = uniqueItems.ToArray();
            

            drPG.Close();
            return lData.ToArray();

        }
        
        /// <summary>
        /// Get Notas e GroupsData forWarnings por avaliação;
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForWarningsRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
        {
            // Follows the same steps as GetEvalGroupsForNotesRP, with two differences. With a
            // UserId, groups are picked where the user's participation has UR equal to 1. The
            // grade query adds a further join on a second participation.
            List<EvalGroupData> lData = new List<EvalGroupData>();
            List<ParticipationData> lPData = null;
            List<DeniedAVFData> lDeniedAVF = null;
            bool Processou = false;

            string sql = "";
            MySqlCommand cmdM = new MySqlCommand("", Manager.Connection, Manager.Transaction);

            if (Util.IsNullOrBlank(UserId))
            {
                sql = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
                    "From EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId) " +
                    "Order By E.Title, E.Id, P.Id";
            }
            else
            {
                // Here the user's groups are those where the user's participation has UR = 1, not
                // merely UR other than 0.
                sql = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
                    "From (Select Distinct EG.Id, EG.Title, EG.Description,EG.AllowAutoeval " +
                    "FROM EvalGroup As EG INNER JOIN Participation As PT " +
                    "ON (PT.UserParticipantId=@UserId And PT.UR=1 AND EG.EvalId=@EvalId AND EG.Id = PT.EvalGroupId)) as E " +
                    "INNER JOIN Participation as P ON P.EvalGroupId=E.Id " +
                    "Order By E.Title, E.Id, P.Id";
                cmdM.Parameters.AddWithValue("@UserId", UserId);
            }

            cmdM.Parameters.AddWithValue("@EvalId", EvalId);
            cmdM.CommandText = sql;
            cmdM.CommandType = CommandType.Text;

            SafeDataReader drPG = new SafeDataReader(cmdM.ExecuteReader());

            // As in the notes report, the denied reader needs its own connection while drPG holds
            // Manager.Connection. It runs outside Manager.Transaction.
            MySqlCommand cmdM2 = new MySqlCommand("", new MySqlConnection(GetConnectionString()));
            if (Util.IsNullOrBlank(UserId))
            {
                sql = "Select EG.Id As EGId, D.AVFId " +
                    "FROM EvalGroup As EG LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) " +
                    "Order By EG.Title, EG.Id, D.AVFId";
            }
            else
            {
                // The user filter again uses UR = 1, so this query yields the same groups, in the
                // same title and id order, as the group query.
                sql = "Select EG.Id As EGId, D.AVFId " +
                    "FROM (Select Distinct E.Title, E.Id From EvalGroup as E, Participation as P " +
                        "Where (P.UserParticipantId=@UserId And P.UR=1 AND P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG " +
                    "LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId " +
                    "Order By EG.Title, EG.Id, D.AVFId";
                cmdM2.Parameters.AddWithValue("@UserId", UserId);
            }
            cmdM2.Parameters.AddWithValue("@EvalId", EvalId);
            cmdM2.CommandText = sql;
            cmdM2.CommandType = CommandType.Text;



            cmdM2.Connection.Open();
            SafeDataReader drDenied = new SafeDataReader(cmdM2.ExecuteReader(CommandBehavior.CloseConnection));
            bool PodeLerDenied = drDenied.Read();

            EvalGroupData oEvGD = null;

            // No group rows: an empty array is returned, Notas stays null and no grade query runs.
            if (!drPG.Read())
            {

                Notas = null;
                drPG.Close();
                drDenied.Close();
                return lData.ToArray();
            }

            oEvGD = new EvalGroupData();
            oEvGD.Id = drPG.GetString("Id");
            oEvGD.Title = drPG.GetString("Title");
            oEvGD.Description = drPG.GetString("Description");
            oEvGD.AllowAutoeval = drPG.GetBoolean("AllowAutoeval");
            lPData = new List<ParticipationData>();
            lDeniedAVF = new List<DeniedAVFData>();
            string LastPId = string.Empty;
            do
            {

                // On a change of group id, the finished group gets its participations and its
                // denied forms from the merge below before a new group begins.
                if (oEvGD.Id != drPG.GetString("Id"))
                {
                    oEvGD.Participations = lPData.ToArray();
                    string idEVF = string.Empty;
                    Processou = false;
                    // Same merge as in the notes report. Denied rows before the group's first
                    // match are skipped, its AVFIds are gathered, and the loop leaves on the next
                    // group's row without reading past it.
                    while (PodeLerDenied)
                    {
                        string idGrupoD = drDenied.GetString("EGId");


                        if (!Processou)
                        {
                            if (idGrupoD == oEvGD.Id)
                            {
                                Processou = true;
                            }
                        }


                        if (Processou)
                        {
                            if (idGrupoD != oEvGD.Id)
                            {

                                break;
                            }
                            string idEVal = drDenied.GetString("AVFId");
                            // A repeated AVFId is added once, since rows are sorted by AVFId. An
                            // empty value from the LEFT JOIN adds nothing.
                            if (!string.IsNullOrEmpty(idEVal) && idEVal != idEVF)
                            {
                                DeniedAVFData OvForNeg = new DeniedAVFData();
                                OvForNeg.EvalGroupDenied = true;
                                OvForNeg.ObjectId = idGrupoD;
                                OvForNeg.AVFId = idEVal;
                                lDeniedAVF.Add(OvForNeg);
                                idEVF = idEVal;
                            }


                        }
                        PodeLerDenied = drDenied.Read();
                    }
                    oEvGD.DeniedAVFs = lDeniedAVF.ToArray();


                    lData.Add(oEvGD);
                    oEvGD = new EvalGroupData();
                    oEvGD.Id = drPG.GetString("Id");
                    oEvGD.Title = drPG.GetString("Title");
                    oEvGD.Description = drPG.GetString("Description");
                    oEvGD.AllowAutoeval = drPG.GetBoolean("AllowAutoeval");
                    lPData = new List<ParticipationData>();
                    lDeniedAVF = new List<DeniedAVFData>();
                };

                // Participation from the PData blob, deduplicated against the previous row's Id.
                ParticipationData oP = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(drPG.DataReader, drPG.GetOrdinal("PData")));
                if (LastPId != oP.Id)
                {
                    LastPId = oP.Id;
                    lPData.Add(oP);
                }
            }
            while (drPG.Read());

            // The final group is finished after the loop, with its own pass over the remaining
            // denied rows.
            oEvGD.Participations = lPData.ToArray();

            string idEVFFF = string.Empty;
            Processou = false;
            while (PodeLerDenied)
            {
                string idGrupoD = drDenied.GetString("EGId");


                if (!Processou)
                {
                    if (idGrupoD == oEvGD.Id)
                    {
                        Processou = true;
                    }
                }


                if (Processou)
                {
                    if (idGrupoD != oEvGD.Id)
                    {

                        break;
                    }
                    string idEVal = drDenied.GetString("AVFId");
                    if (!string.IsNullOrEmpty(idEVal) && idEVal != idEVFFF)
                    {
                        DeniedAVFData OvForNeg = new DeniedAVFData();
                        OvForNeg.EvalGroupDenied = true;
                        OvForNeg.ObjectId = idGrupoD;
                        OvForNeg.AVFId = idEVal;
                        lDeniedAVF.Add(OvForNeg);
                        idEVFFF = idEVal;
                    }


                }
                PodeLerDenied = drDenied.Read();
            }
            oEvGD.DeniedAVFs = lDeniedAVF.ToArray();

            lData.Add(oEvGD);

            // Closing drPG frees Manager.Connection for the grade query. Closing drDenied also
            // closes its own connection.
            drPG.Close();
            drDenied.Close();

            List<AVFFRNTUseData> lnt = new List<AVFFRNTUseData>();
            cmdM2 = new MySqlCommand("", Manager.Connection, Manager.Transaction);
            if (Util.IsNullOrBlank(UserId))
            {
                // The extra join with P2 keeps a grade row only when its group also has a
                // participation P2 that matches it. P2 matches when either the evaluator is P2's
                // user with UR 1 or 2, or the evaluated is P2's non-user participant, or P2's user
                // with UR 0 or 3. A grade row matching several P2 rows is returned once per match.
                sql = "Select U.* From ((EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) " +
                    "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3))) INNER JOIN Participation As P2 " +
                        "ON(P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";
            }
            else
            {
                // Same conditions as above, limited to the groups where the user has a
                // participation with UR = 1.
                sql = "Select U.* " +
                    "From (((Select Distinct EG.Id From EvalGroup as EG, Participation as PT Where " +
                    "PT.UserParticipantId=@UserId And PT.UR=1 AND PT.EvalGroupId=EG.Id AND EG.EvalId=@EvalId) As E " +
                    "INNER JOIN Participation as P ON P.EvalGroupId=E.Id) " +
                    "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR =0 OR P.UR=3))) INNER JOIN Participation As P2 " +
                        "ON (P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";
                cmdM2.Parameters.AddWithValue("@UserId", UserId);
            }

            cmdM2.Parameters.AddWithValue("@EvalId", EvalId);
            cmdM2.CommandText = sql;
            cmdM2.CommandType = CommandType.Text;


            drPG = new SafeDataReader(cmdM2.ExecuteReader());

            AVFFRNTUseData itemAux = null;
            while (drPG.Read())
            {

                itemAux = new AVFFRNTUseData();
                itemAux.AVFFRId = drPG.GetString("AVFFRId");
                itemAux.AVFFRNTId = drPG.GetString("AVFFRNTId");
                itemAux.AVFId = drPG.GetString("AVFId");
                itemAux.ConcurrencyId = drPG.GetInt32("ConcurrencyId");
                itemAux.EvalGroupId = drPG.GetString("EvalGroupId");
                itemAux.EvaluatedId = drPG.GetString("EvaluatedId");
                itemAux.EvaluatedCode = drPG.GetString("EvaluatedCode");
                itemAux.EvaluatedName = drPG.GetString("EvaluatedName");
                // The stored date is converted with ToLocalTime, which treats an unspecified kind
                // as UTC.
                itemAux.EvaluationDate = drPG.GetDateTime("EvaluationDate").ToLocalTime();

                if (!drPG.IsDBNull("EvaluatorComment"))
                {
                    byte[] bComment = Util.GetLongBinaryValue(drPG.DataReader as MySqlDataReader, drPG.GetOrdinal("EvaluatorComment"));
                    itemAux.EvaluatorComment = Util.DesserializeObject<string>(bComment);

                }
                else
                {
                    itemAux.EvaluatorComment = string.Empty;
                }


                itemAux.EvaluatorId = drPG.GetString("EvaluatorId");
                itemAux.EvaluatorCode = drPG.GetString("EvaluatorCode");
                itemAux.EvaluatorName = drPG.GetString("EvaluatorName");
                itemAux.Id = drPG.GetString("Id");
                itemAux.NT = drPG.GetFloat("NT");
                itemAux.Order = drPG.GetInt16("Order");
                itemAux.ParticipationId = drPG.GetString("ParticipationId");



                lnt.Add(itemAux);
            }

            // Removes the repeats produced by the P2 join by keeping the first row for each Id. A
            // note matched by two P2 rows therefore appears once in Notas.
            var uniqueItems = lnt
                    .GroupBy(n => n.Id)
                    .Select(grp => grp.First());


            Notas = uniqueItems.ToArray();


            drPG.Close();
            return lData.ToArray();
        }

        #region MultiseverEchartsIntegration

        /// <summary>
        /// Lists every evaluation ordered by title, reading plain columns instead of the serialized
        /// Data blob.
        /// </summary>
        public EVALData[] GetMultiEvalInfo()
        {
            List<EVALData> evals = new List<EVALData>();
            string sql = "Select E.Id, E.Title, E.Suspended, E.Evtor_Rpts," +
                "E.AllowSelfEvaluation, E.StartDate, E.EndDate, E.RefStartDate, E.RefEndDate, E.ConcurrencyId From EVAL As E ORDER BY E.Title";

            SafeDataReader dr = new SafeDataReader(new MySqlCommand(sql, Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text

            }.ExecuteReader());

            while (dr.Read())
            {
                EVALData evalAux = new EVALData();
                evalAux.Id = dr.GetString("Id");
                evalAux.Title = dr.GetString("Title");
                // LiberateEvaluatorReports is filled from the Evtor_Rpts column.
                evalAux.LiberateEvaluatorReports = dr.GetBoolean("Evtor_Rpts");
                evalAux.Suspended = dr.GetBoolean("Suspended");
                evalAux.AllowSelfEvaluation = dr.GetBoolean("AllowSelfEvaluation");
                // Each of the four dates is read and then converted with ToLocalTime.
                evalAux.StartDate = dr.GetDateTime("StartDate");
                if (evalAux.StartDate != null)
                {
                    evalAux.StartDate = evalAux.StartDate.Value.ToLocalTime();
                }
                evalAux.EndDate = dr.GetDateTime("EndDate");
                if (evalAux.EndDate != null)
                {
                    evalAux.EndDate = evalAux.EndDate.Value.ToLocalTime();
                }
                evalAux.RefStartDate = dr.GetDateTime("RefStartDate");
                if (evalAux.RefStartDate != null)
                {
                    evalAux.RefStartDate = evalAux.RefStartDate.Value.ToLocalTime();
                }
                evalAux.RefEndDate = dr.GetDateTime("RefEndDate");
                if (evalAux.RefEndDate != null)
                {
                    evalAux.RefEndDate = evalAux.RefEndDate.Value.ToLocalTime();
                }

                // The ConcurrencyId is copied onto each row's object.
                evalAux.ConcurrencyId = dr.GetInt32("ConcurrencyId");

                evals.Add(evalAux);
            }
            dr.Close();
            return evals.ToArray();
        }

        #endregion

        

        /// <summary>
        /// Lists every evaluation ordered by title, deserializing each full object from its Data
        /// blob. Each object is then completed from the linked SCHA row.
        /// </summary>
        public EVALData[] GetEVALS()
        {
            List<EVALData> evals = new List<EVALData>();
            string sql = "Select E.`Data`, E.ConcurrencyId, S.SCHADocId, S.Data as SData From EVAL As E Left Join SCHA As S ON (E.SCHAId = S.Id) ORDER BY E.Title";
            SafeDataReader dr = new SafeDataReader(new MySqlCommand(sql, Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text

            }.ExecuteReader());

            while (dr.Read())
            {
                EVALData evalAux = Util.DesserializeObject<EVALData>(
                    Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("Data")));

                // The ConcurrencyId column replaces whatever value the blob held.
                evalAux.ConcurrencyId = dr.GetInt32("ConcurrencyId");

                // SCHADocId is set only when the LEFT JOIN found an SCHA row. Otherwise the value
                // from the blob stays.
                if (!dr.IsDBNull("SCHADocId"))
                {
                    evalAux.SchemaData.SCHADocId = dr.GetInt32("SCHADocId");
                }
                // Registration data is copied from the SCHA blob only when the schema requires
                // registration and has none of its own. It stays null if SData is null or the SCHA
                // holds no registration data.
                if (evalAux.SchemaData.RegistrationRequired && evalAux.SchemaData.RegistrationData == null)
                {
                    SCHAData schA = null;
                    if (!dr.IsDBNull("SData"))
                    {
                        schA = Util.DesserializeObject<SCHAData>(
                            Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader, dr.GetOrdinal("SData")));
                        if (schA.RegistrationData != null)
                        {
                            evalAux.SchemaData.RegistrationData = schA.RegistrationData;
                        }
                    }


                }

                evals.Add(evalAux);
            }
            dr.Close();
            return evals.ToArray();
        }

        /// <summary>
        /// Builds the identity for a login id: the user from its Data blob, then the names of the
        /// user's active groups as roles.
        /// </summary>
        public MyIdentityData GetIdentityByLoginId(string LoginId)
        {
            
            MyIdentityData oRet = new MyIdentityData();


            MySqlCommand cmd = new MySqlCommand("Select `Data`, UnidadeAdministrativa, ConcurrencyId From `USER` WHERE LoginId=@LoginId", Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text
            };

            cmd.Parameters.AddWithValue("@LoginId", LoginId);

            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());

            // Each row for the login is read. An active user fills oRet. The first inactive user
            // ends the method at once, returning whatever oRet holds by then, without roles.
            while (dr.Read())
            {
                UserData oUser = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader, dr.GetOrdinal("Data")));

                if (oUser.Active)
                {
                    oRet.User = oUser;
                    oRet.User.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                    oRet.User.IdUnidadeAdministrativa = dr.GetString("UnidadeAdministrativa");
                    // AuthenticationType is copied from Csla.ApplicationContext rather than read
                    // from the database.
                    oRet.AuthenticationType = Csla.ApplicationContext.AuthenticationType;
                }
                else
                {
                    dr.Close();
                    return oRet;
                }
            }
            dr.Close();

            // With no user found, or a user with an empty password, the identity is returned
            // without querying roles, so Roles is left unset.
            if (oRet.User != null)
            {
                if (string.IsNullOrEmpty(oRet.User.Password))
                {
                    return oRet;
                }
            }
            else
            {
                return oRet;
            }


            // Distinct names of the active groups linked to this login, read through the link
            // table.
            MySqlCommand cmd2 = new MySqlCommand("Select Distinct G.`Name` From USERGROUP AS G INNER JOIN " +
"(USER_X_GROUP AS UG INNER JOIN `USER` AS U ON (U.LoginId=@LoginId AND U.Id = UG.USERId)) ON (G.Active = True AND G.Id = UG.USERGROUPId)",
                Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text
            };

            cmd2.Parameters.AddWithValue("@LoginId", LoginId);

            dr = new SafeDataReader(cmd2.ExecuteReader());

            List<string> roles = new List<string>();

            while (dr.Read())
            {
               
                roles.Add(dr.GetString(dr.GetOrdinal("Name")));
                
            }
            dr.Close();



            // An admin user gets "SysAdmin" appended after the group names.
            if (oRet.User.IsAdmin)
            {
                roles.Add("SysAdmin");
                
            }

            oRet.Roles = roles.ToArray();

            return oRet;
        }


        /// <summary>
        /// Deletes a user group, but only after checking that no user link refers to it.
        /// </summary>
        public void Delete_USERGROUP(string groupId)
        {
            SafeDataReader dr = null;
            MySqlCommand cmd = null;
            cmd = new MySqlCommand("Select Count(UXG.Id) As Contagem FROM USER_X_GROUP As UXG WHERE UXG.USERGROUPId=@GroupId", Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text
            };

            cmd.Parameters.AddWithValue("@GroupId", groupId);

            dr = new SafeDataReader(cmd.ExecuteReader());
            // A Count query always returns one row, so reading it without checking Read's result
            // gets a value.
            dr.Read();
            if (dr.GetInt32("Contagem") > 0)
            {
                // The reader is closed before throwing so that Manager.Connection is free for
                // later commands on the same connection.
                dr.Close();

                throw new InfoException("Erro: o grupo não pode ser excluído enquanto houver usuários associados a ele.");
            }
            dr.Close();

            // The count check and the delete both run in Manager.Transaction.
            cmd = new MySqlCommand("DELETE FROM USERGROUP WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", groupId);
            cmd.ExecuteNonQuery();
        }


        /// <summary>
        /// Returns each user with a participation whose UR is greater than 0 in any group of the
        /// evaluation, sorted by name.
        /// </summary>
        public UserData[] GetParticipantEmailsByEvalId(string evalId)
        {
            List<UserData> oRet = new List<UserData>();

            // A user in several groups of the evaluation comes back once per participation.
            // Ordering by U.Id puts those rows next to each other.
            MySqlCommand cmd = new MySqlCommand("Select U.* from (`USER` As U INNER JOIN Participation As P ON U.Id = P.UserParticipantId) " +
                "INNER JOIN EvalGroup As EG ON P.EvalGroupId=EG.Id WHERE EG.EvalId=@EvalId AND P.UR > 0 ORDER BY U.Id", Manager.Connection, Manager.Transaction)
            {
                CommandType = CommandType.Text
            };

            cmd.Parameters.AddWithValue("@EvalId", evalId);

            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            UserData oUser;
            string LastUserId = string.Empty;
            while (dr.Read())
            {
                oUser = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader, dr.GetOrdinal("Data")));
                // A repeated row is skipped when its deserialized Id equals the previous one. This
                // works because the rows are ordered by user id.
                if (oUser.Id != LastUserId)
                {
                    oRet.Add(oUser);
                    LastUserId = oUser.Id;
                }
            }

            dr.Close();
            // The final sort by Name replaces the id order the deduplication needed.
            return oRet.OrderBy(o => o.Name).ToArray();
        }
    }
}

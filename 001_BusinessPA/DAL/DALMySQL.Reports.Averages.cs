/*
 * Loads, for one evaluation, its evaluation groups with their participations and denied AVF
 * entries, plus the AVFFRNTUse score rows, for charts and reports of averages. Each of the two
 * methods runs three queries. The first reads groups and participations on the manager's
 * connection and transaction. The second reads denied AVF rows on a connection of its own and is
 * stepped in parallel with the first. The third reads scores on the manager connection again. Both
 * methods walk the first two readers as a merge over results sorted by title then id. They differ
 * only in the UR values that the user filter and the score join accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using BusinessPA.DAL;
using System.Data;
using Csla.Data;
using MineRex;

#pragma warning disable
namespace BusinessPA.DAL
{
    /// <summary>
    /// Implementación de la capa de acceso a datos de NSBusinessPA para MySQL
    /// </summary>
    partial class DALMySQL : IDALPA, IDisposable
    {
        /// <summary>
        /// With a blank UserId every group of the evaluation is returned; otherwise only groups
        /// where that user has a participation with UR equal to 1. Notas receives the score rows of
        /// participations with UR 0 or 3 in those groups, one per Id, or null when no group row
        /// comes back. Groups come back in the order of the first query, title then id.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForEvaluatedAVGChart(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
        {
            // Accumulates finished groups; each is added only once all its participation rows have
            // been passed.
            List<EvalGroupData> lNombres = new List<EvalGroupData>();
            List<ParticipationData> participations = null;
            List<DeniedAVFData> denieds = null;
            // Set once the denied-AVF stream reaches rows of the current group; from then on the
            // first row of another group ends the collection.
            bool finAdd = false;
            string sQuery;
            // Runs on the shared manager connection and transaction, so it sees changes already
            // made inside that transaction.
            var cmd = new MySqlCommand(string.Empty, this.Manager.Connection, this.Manager.Transaction);

            // Both branches return the same columns, one row per participation, so a group repeats
            // across consecutive rows.
            if (Util.IsNullOrBlank(UserId))
            {
                sQuery = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, " +
                                "P.Data as PData " +
                                "From EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId) " +
                                "Order By E.Title, E.Id, P.Id";

            }
            else
            {
                // The inner DISTINCT picks the groups where the user participates with UR 1; the
                // outer join then brings back every participation of those groups, not only the
                // user's.
                sQuery = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
                                        "From (Select Distinct EG.Id, EG.Title, EG.Description,EG.AllowAutoeval " +
                                              "FROM EvalGroup As EG INNER JOIN Participation As PT ON (PT.UserParticipantId=@UserId And PT.UR=1 AND EG.EvalId=@EvalId AND EG.Id = PT.EvalGroupId)) as E INNER JOIN Participation as P ON P.EvalGroupId=E.Id " +
                                            "Order By E.Title, E.Id, P.Id";
                cmd.Parameters.AddWithValue("@UserId", UserId);
            }
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandText = sQuery;
            cmd.CommandType = CommandType.Text;

            // SafeDataReader returns default values instead of failing on NULL columns, which the
            // empty-string checks below rely on.
            var dr = new Csla.Data.SafeDataReader(cmd.ExecuteReader());

            // A second connection is needed because the group reader keeps the manager connection
            // busy, and a MySQL connection serves one open reader at a time; CloseConnection below
            // closes this connection together with drAVF.
            var cmdAVF = new MySqlCommand(string.Empty, new MySqlConnection(GetConnectionString()));
            if (Util.IsNullOrBlank(UserId))
            {
                // Sorted by title and id like the group query, so both streams visit groups in the
                // same order; the LEFT JOIN yields a row with a NULL AVFId for a group with no
                // denied entry.
                sQuery = "Select EG.Id As EGId, D.AVFId " +
                            "FROM EvalGroup As EG LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) " +
                            "Order By EG.Title, EG.Id, D.AVFId";
            }
            else
            {
                // Same group filter as the first query, reduced to title and id so that the sort
                // matches.
                sQuery = "Select EG.Id As EGId, D.AVFId " +
                        "FROM (Select Distinct E.Title, E.Id From EvalGroup as E, Participation as P Where (P.UserParticipantId=@UserId And P.UR=1 AND P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId " +
                        "Order By EG.Title, EG.Id, D.AVFId";
                cmdAVF.Parameters.AddWithValue("@UserId", UserId);
            }
            cmdAVF.Parameters.AddWithValue("@EvalId", EvalId);
            cmdAVF.CommandText = sQuery;
            cmdAVF.CommandType = CommandType.Text;
            cmdAVF.Connection.Open();
            var drAVF = new Csla.Data.SafeDataReader(cmdAVF.ExecuteReader(CommandBehavior.CloseConnection));
            // avfCont tells whether drAVF sits on an unread row; it carries over between groups,
            // so a row that ended one group is examined again for the next.
            bool avfCont = drAVF.Read();


            EvalGroupData eval = null;
            // With no group rows, both readers are closed, Notas is null and an empty array is
            // returned without running the score query.
            if (!dr.Read())
            {
                dr.Close();
                drAVF.Close();
                Notas = null;
                return lNombres.ToArray();
            }
            eval = new EvalGroupData();
            eval.Id = dr.GetString("Id");
            eval.Title = dr.GetString("Title");
            eval.Description = dr.GetString("Description");
            eval.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
            // Lists for the group in progress; they are replaced each time a new group starts.
            participations = new List<ParticipationData>();
            denieds = new List<DeniedAVFData>();
            // lastValueAVF is reset per group, while idPT is not, since participation ids are only
            // compared against the previous row.
            string lastValueAVF = String.Empty;
            string idPT = String.Empty;
            // Reads one participation row per pass; a change of Id closes the current group and
            // starts the next one from the same row.
            do
            {
                if (eval.Id != dr.GetString("Id"))
                {
                    eval.Participations = participations.ToArray();
                    lastValueAVF = String.Empty;
                    finAdd = false;
                    // Advances drAVF past rows of other groups until the current group's rows
                    // appear, then collects them. Example: with AVF rows A:x, A:x, A:y, B:null and
                    // group A closing, denied x and y are added, the second x is dropped by
                    // lastValueAVF, and the loop breaks on B without reading further.
                    while (avfCont)
                    {
                        string avfEgId = drAVF.GetString("EGId");
                        if (!finAdd && avfEgId == eval.Id)
                            finAdd = true;

                        if (finAdd)
                        {
                            // Breaking here leaves drAVF on the first row of the next group, so
                            // that row is kept for it.
                            if (avfEgId != eval.Id)
                                break;
                            else
                            {
                                string avfId = drAVF.GetString("AVFId");
                                // An empty AVFId comes from the LEFT JOIN for a group with no
                                // denied entry; since rows are sorted by AVFId, comparing with the
                                // previous one drops repeated ids.
                                if (!String.IsNullOrEmpty(avfId) && avfId != lastValueAVF)
                                {
                                    DeniedAVFData da = new DeniedAVFData();
                                    da.EvalGroupDenied = true;
                                    da.ObjectId = avfEgId;
                                    da.AVFId = avfId;
                                    denieds.Add(da);
                                    lastValueAVF = avfId;
                                }
                            }
                        }
                        // If the current group never appears in the AVF stream, this reads to the
                        // end, and later groups then find avfCont false and get no denied entries.
                        avfCont = drAVF.Read();
                    }
                    eval.DeniedAVFs = denieds.ToArray();
                    // The group is added only after both its participations and its denied entries
                    // are set.
                    lNombres.Add(eval);
                    // The new group is built from the current row, which also supplies its first
                    // participation below.
                    eval = new EvalGroupData();
                    eval.Id = dr.GetString("Id");
                    eval.Title = dr.GetString("Title");
                    eval.Description = dr.GetString("Description");
                    eval.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                    participations = new List<ParticipationData>();
                    denieds = new List<DeniedAVFData>();
                }
                // PData holds the serialized participation, read as a long binary value from the
                // underlying MySqlDataReader and then deserialized; rows sorted by P.Id put equal
                // participations side by side, so comparing with the previous Id skips repeats.
                ParticipationData participation = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue((MySqlDataReader)dr.DataReader, dr.GetOrdinal("PData")));
                if (idPT != participation.Id)
                {
                    idPT = participation.Id;
                    participations.Add(participation);
                }
            } while (dr.Read());
            // After the last row, the open group is finished with the same denied-AVF walk as
            // inside the loop, since no Id change triggers it.
            eval.Participations = participations.ToArray();
            lastValueAVF = String.Empty;
            finAdd = false;
            while (avfCont)
            {
                string avfEgId = drAVF.GetString("EGId");
                if (!finAdd && avfEgId == eval.Id)
                    finAdd = true;

                if (finAdd)
                {
                    if (avfEgId != eval.Id)
                        break;
                    else
                    {
                        string avfId = drAVF.GetString("AVFId");
                        if (!String.IsNullOrEmpty(avfId) && avfId != lastValueAVF)
                        {
                            DeniedAVFData da = new DeniedAVFData();
                            da.EvalGroupDenied = true;
                            da.ObjectId = avfEgId;
                            da.AVFId = avfId;
                            denieds.Add(da);
                            lastValueAVF = avfId;
                        }
                    }
                }
                avfCont = drAVF.Read();
            }
            eval.DeniedAVFs = denieds.ToArray();
            lNombres.Add(eval);
            dr.Close();
            // Closing drAVF also closes its own connection through
            // CommandBehavior.CloseConnection; dr had to be closed first so the manager connection
            // can run the score command.
            drAVF.Close();

            var listNota = new List<AVFFRNTUseData>();

            // A new command on the manager connection, which is free again now that dr is closed.
            cmd = new MySqlCommand(string.Empty, this.Manager.Connection, this.Manager.Transaction);

            if (Util.IsNullOrBlank(UserId))
            {
                // Selects AVFFRNTUse rows tied to participations with UR 0 or 3 in the
                // evaluation's groups; the join to P2 can match several participations of the same
                // group, so one score row may come back several times.
                sQuery =
                    "Select U.* From ((EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) " +
                                        "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3))) " +
                                        "INNER JOIN Participation As P2 ON(P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2 OR P2.UR=3)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";

            }
            else
            {
                // Same score join, limited to the groups where the user participates with UR 1.
                sQuery = "Select U.* From (((Select Distinct EG.Id From EvalGroup as EG, Participation as PT Where PT.UserParticipantId=@UserId And PT.UR=1 AND PT.EvalGroupId=EG.Id AND EG.EvalId=@EvalId) As E INNER JOIN Participation as P ON P.EvalGroupId=E.Id) " +
                         "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR =0 OR P.UR=3))) " +
                         "INNER JOIN Participation As P2 ON (P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2 OR P2.UR=3)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";
                cmd.Parameters.AddWithValue("@UserId", UserId);
            }
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandText = sQuery;
            cmd.CommandType = CommandType.Text;

            dr = new Csla.Data.SafeDataReader(cmd.ExecuteReader());

            AVFFRNTUseData cUsuAVFFRNT = null;
            // Each row is copied column by column; ConcurrencyId is read as an int, NT as a float,
            // and the rest as strings.
            while (dr.Read())
            {
                cUsuAVFFRNT = new AVFFRNTUseData();
                cUsuAVFFRNT.AVFFRId = dr.GetString("AVFFRId");
                cUsuAVFFRNT.AVFFRNTId = dr.GetString("AVFFRNTId");
                cUsuAVFFRNT.AVFId = dr.GetString("AVFId");
                cUsuAVFFRNT.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                cUsuAVFFRNT.EvalGroupId = dr.GetString("EvalGroupId");
                cUsuAVFFRNT.EvaluatedId = dr.GetString("EvaluatedId");
                cUsuAVFFRNT.EvaluatedCode = dr.GetString("EvaluatedCode");
                cUsuAVFFRNT.EvaluatedName = dr.GetString("EvaluatedName");
                cUsuAVFFRNT.EvaluatorId = dr.GetString("EvaluatorId");
                cUsuAVFFRNT.EvaluatorCode = dr.GetString("EvaluatorCode");
                cUsuAVFFRNT.EvaluatorName = dr.GetString("EvaluatorName");
                cUsuAVFFRNT.Id = dr.GetString("Id");
                cUsuAVFFRNT.NT = dr.GetFloat("NT");
                cUsuAVFFRNT.ParticipationId = dr.GetString("ParticipationId");

                listNota.Add(cUsuAVFFRNT);
            }
            // Grouping by Id keeps the first copy of each score row, removing the repeats produced
            // by the P2 join; groups keep the order in which each Id first appears.
            var query = from n in listNota
                        group n by n.Id into grp
                        select grp.First();
            Notas = query.ToArray();

            // dr is closed before returning so that no reader is left open on the manager
            // connection.
            dr.Close();
            return lNombres.ToArray();

        }

        /// <summary>
        /// Recupera los grupos de evaluación generales de la evaluación indicada participados por el usuario indicado y de los cuales es evaluado para representación en gráficas
        /// </summary>
        /// <param name="EvalId">id de la evaluación a recuperar</param>
        /// <param name="UserId">id del usuario a recuperar(se tiene en cuenta su rol)</param>
        /// <returns>array de datos simples de los grupos de evaluación</returns>
        public EvalGroupData[] GetEvalGroupsForEvaluatedAVGRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
        {
            // Same algorithm as GetEvalGroupsForEvaluatedAVGChart; only the UR filters in the
            // queries differ.
            List<EvalGroupData> lNombres = new List<EvalGroupData>();
            List<ParticipationData> participations = null;
            List<DeniedAVFData> denieds = null;
            bool finAdd = false;
            string sQuery;
            var cmd = new MySqlCommand(string.Empty, this.Manager.Connection, this.Manager.Transaction);

            if (Util.IsNullOrBlank(UserId))
            {
                sQuery = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, " +
                                "P.Data as PData " +
                                "From EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId) " +
                                "Order By E.Title, E.Id, P.Id";

            }
            else
            {
                // Here the user's groups are those where the user participates with UR 0 or 3,
                // rather than UR 1 as in the chart method.
                sQuery = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
                                        "From (Select Distinct EG.Id, EG.Title, EG.Description,EG.AllowAutoeval " +
                                              "FROM EvalGroup As EG INNER JOIN Participation As PT ON (PT.UserParticipantId=@UserId And (PT.UR=0 OR PT.UR=3) AND EG.EvalId=@EvalId AND EG.Id = PT.EvalGroupId)) as E INNER JOIN Participation as P ON P.EvalGroupId=E.Id " +
                                            "Order By E.Title, E.Id, P.Id";
                cmd.Parameters.AddWithValue("@UserId", UserId);
            }
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandText = sQuery;
            cmd.CommandType = CommandType.Text;

            var dr = new Csla.Data.SafeDataReader(cmd.ExecuteReader());

            // A separate connection is opened for the same reason as in the chart method, because
            // the group reader keeps the manager connection busy.
            var cmdAVF = new MySqlCommand(string.Empty, new MySqlConnection(GetConnectionString()));
            if (Util.IsNullOrBlank(UserId))
            {
                sQuery = "Select EG.Id As EGId, D.AVFId " +
                            "FROM EvalGroup As EG LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) " +
                            "Order By EG.Title, EG.Id, D.AVFId";
            }
            else
            {
                // The group filter must match the first query, UR 0 or 3, so that both streams
                // list the same groups in the same order.
                sQuery = "Select EG.Id As EGId, D.AVFId " +
                        "FROM (Select Distinct E.Title, E.Id From EvalGroup as E, Participation as P Where (P.UserParticipantId=@UserId And (P.UR=0 OR P.UR=3) AND P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId " +
                        "Order By EG.Title, EG.Id, D.AVFId";
                cmdAVF.Parameters.AddWithValue("@UserId", UserId);
            }
            cmdAVF.Parameters.AddWithValue("@EvalId", EvalId);
            cmdAVF.CommandText = sQuery;
            cmdAVF.CommandType = CommandType.Text;
            cmdAVF.Connection.Open();
            var drAVF = new Csla.Data.SafeDataReader(cmdAVF.ExecuteReader(CommandBehavior.CloseConnection));
            bool avfCont = drAVF.Read();


            EvalGroupData eval = null;
            // On an empty group result, Notas is null and the score query is skipped.
            if (!dr.Read())
            {
                dr.Close();
                drAVF.Close();
                Notas = null;
                return lNombres.ToArray();
            }
            eval = new EvalGroupData();
            eval.Id = dr.GetString("Id");
            eval.Title = dr.GetString("Title");
            eval.Description = dr.GetString("Description");
            eval.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
            participations = new List<ParticipationData>();
            denieds = new List<DeniedAVFData>();
            string lastValueAVF = String.Empty;
            string idPT = String.Empty;
            // A change of group Id finishes the previous group, including its denied entries,
            // before the current row starts the next one.
            do
            {
                if (eval.Id != dr.GetString("Id"))
                {
                    eval.Participations = participations.ToArray();
                    lastValueAVF = String.Empty;
                    finAdd = false;
                    // Same merge walk: skip rows of other groups, collect the current group's
                    // AVFIds without adjacent repeats, and stop on the next group's first row.
                    while (avfCont)
                    {
                        string avfEgId = drAVF.GetString("EGId");
                        if (!finAdd && avfEgId == eval.Id)
                            finAdd = true;

                        if (finAdd)
                        {
                            if (avfEgId != eval.Id)
                                break;
                            else
                            {
                                string avfId = drAVF.GetString("AVFId");
                                if (!String.IsNullOrEmpty(avfId) && avfId != lastValueAVF)
                                {
                                    DeniedAVFData da = new DeniedAVFData();
                                    da.EvalGroupDenied = true;
                                    da.ObjectId = avfEgId;
                                    da.AVFId = avfId;
                                    denieds.Add(da);
                                    lastValueAVF = avfId;
                                }
                            }
                        }
                        avfCont = drAVF.Read();
                    }
                    eval.DeniedAVFs = denieds.ToArray();
                    lNombres.Add(eval);
                    eval = new EvalGroupData();
                    eval.Id = dr.GetString("Id");
                    eval.Title = dr.GetString("Title");
                    eval.Description = dr.GetString("Description");
                    eval.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                    participations = new List<ParticipationData>();
                    denieds = new List<DeniedAVFData>();
                }
                // The participation is deserialized from PData, and adjacent repeats are skipped
                // by Id.
                ParticipationData participation = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue((MySqlDataReader)dr.DataReader, dr.GetOrdinal("PData")));
                if (idPT != participation.Id)
                {
                    idPT = participation.Id;
                    participations.Add(participation);
                }
            } while (dr.Read());
            // Closes the last group, which no Id change reaches.
            eval.Participations = participations.ToArray();
            lastValueAVF = String.Empty;
            finAdd = false;
            while (avfCont)
            {
                string avfEgId = drAVF.GetString("EGId");
                if (!finAdd && avfEgId == eval.Id)
                    finAdd = true;

                if (finAdd)
                {
                    if (avfEgId != eval.Id)
                        break;
                    else
                    {
                        string avfId = drAVF.GetString("AVFId");
                        if (!String.IsNullOrEmpty(avfId) && avfId != lastValueAVF)
                        {
                            DeniedAVFData da = new DeniedAVFData();
                            da.EvalGroupDenied = true;
                            da.ObjectId = avfEgId;
                            da.AVFId = avfId;
                            denieds.Add(da);
                            lastValueAVF = avfId;
                        }
                    }
                }
                avfCont = drAVF.Read();
            }
            eval.DeniedAVFs = denieds.ToArray();
            lNombres.Add(eval);
            dr.Close();
            // Closing drAVF releases its dedicated connection; dr is already closed, so the
            // manager connection is free.
            drAVF.Close();

            var listNota = new List<AVFFRNTUseData>();

            cmd = new MySqlCommand(string.Empty, this.Manager.Connection, this.Manager.Transaction);

            if (Util.IsNullOrBlank(UserId))
            {
                // Unlike the chart method, P2 matches evaluators only with UR 1 or 2, not 3; score
                // rows can still repeat through this join.
                sQuery =
                    "Select U.* From ((EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) " +
                                        "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3))) " +
                                        "INNER JOIN Participation As P2 ON(P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";

            }
            else
            {
                // The score join is restricted to groups where the user has UR 0 or 3.
                sQuery = "Select U.* From (((Select Distinct EG.Id From EvalGroup as EG, Participation as PT Where PT.UserParticipantId=@UserId And (PT.UR=0 OR PT.UR=3) AND PT.EvalGroupId=EG.Id AND EG.EvalId=@EvalId) As E INNER JOIN Participation as P ON P.EvalGroupId=E.Id) " +
                         "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR =0 OR P.UR=3))) " +
                         "INNER JOIN Participation As P2 ON (P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";
                cmd.Parameters.AddWithValue("@UserId", UserId);
            }
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandText = sQuery;
            cmd.CommandType = CommandType.Text;

            dr = new Csla.Data.SafeDataReader(cmd.ExecuteReader());

            AVFFRNTUseData cUsuAVFFRNT = null;
            while (dr.Read())
            {
                cUsuAVFFRNT = new AVFFRNTUseData();
                cUsuAVFFRNT.AVFFRId = dr.GetString("AVFFRId");
                cUsuAVFFRNT.AVFFRNTId = dr.GetString("AVFFRNTId");
                cUsuAVFFRNT.AVFId = dr.GetString("AVFId");
                cUsuAVFFRNT.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                cUsuAVFFRNT.EvalGroupId = dr.GetString("EvalGroupId");
                cUsuAVFFRNT.EvaluatedId = dr.GetString("EvaluatedId");
                cUsuAVFFRNT.EvaluatedCode = dr.GetString("EvaluatedCode");
                cUsuAVFFRNT.EvaluatedName = dr.GetString("EvaluatedName");
                cUsuAVFFRNT.EvaluatorId = dr.GetString("EvaluatorId");
                cUsuAVFFRNT.EvaluatorCode = dr.GetString("EvaluatorCode");
                cUsuAVFFRNT.EvaluatorName = dr.GetString("EvaluatorName");
                cUsuAVFFRNT.Id = dr.GetString("Id");
                cUsuAVFFRNT.NT = dr.GetFloat("NT");
                cUsuAVFFRNT.ParticipationId = dr.GetString("ParticipationId");

                listNota.Add(cUsuAVFFRNT);
            }
            // One score row per Id survives, namely the first of each repeated set.
            var query = from n in listNota
                        group n by n.Id into grp
                        select grp.First();
            Notas = query.ToArray();

            // dr is closed last so that the manager connection is left without an open reader.
            dr.Close();
            return lNombres.ToArray();

        }
    }
}

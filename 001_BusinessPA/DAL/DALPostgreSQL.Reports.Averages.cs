/*
 * Loads, for one evaluation, its evaluation groups with their participations and denied AVF ids,
 * plus the AVFFRNTUSE score rows. Both can be narrowed to groups where a given user has a UR 0 or
 * 3 participation. Each method runs a group/participation query on the shared Manager connection.
 * While that reader is still open, a denial query runs on a second connection of its own, and the
 * code walks both result sets forward together, relying on both being ordered by group Title and
 * then Id. After both readers close, a third query on the Manager connection fills the Notas
 * output, one row per Id; the two methods differ only in the UR values that query accepts for the
 * evaluator's participation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using MySql.Data.MySqlClient;
using Csla.Data;
using MineRex;
using Csla;
using Npgsql;
using System.ComponentModel;

namespace BusinessPA.DAL
{
    internal partial class DALPostgreSQL : IDALPA, IDisposable
    {
        #region Common

        /// <summary>
        /// Returns the groups in Title, Id order. Notas is null when the first query yields no
        /// rows, and otherwise holds one score row per Id. In the score query, an evaluator
        /// participation matches with UR 1, 2 or 3.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForEvaluatedAVGChart(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
        {
            // This connection and its transaction serve only the denial query. The catch block
            // rolls the transaction back; the finally block commits it if the connection is still
            // open.
            NpgsqlConnection conn = null;
            NpgsqlTransaction transaction = null;
            SafeDataReader reader = null;
            SafeDataReader extraReader = null;

            try
            {
                // Collects finished groups. The group being built is held in item and added only
                // when the next group starts or the rows run out.
                List<EvalGroupData> lst = new List<EvalGroupData>();
                List<ParticipationData> lstParticipations = null;
                List<DeniedAVFData> lstDeniedAVFs = null;
                bool start = false;

                String Sql;
                // Uses the Manager's connection and transaction, so the read joins whatever unit
                // of work the caller has open. That connection is neither opened nor closed here.
                NpgsqlCommand cmd = new NpgsqlCommand("", this.Manager.Connection, this.Manager.Transaction);
                if (!Util.IsNullOrBlank(UserId))
                {
                    // The distinct subquery picks the groups where the user has a UR 0 or 3
                    // participation. The outer join back to Participation then returns every
                    // participation of those groups, not only the user's, one row each.
                    Sql = "Select E.\"Id\", E.\"Title\", E.\"Description\",E.\"AllowAutoeval\", P.\"Data\" \"PData\" " +
                          "From (Select Distinct EG.\"Id\", EG.\"Title\", EG.\"Description\",EG.\"AllowAutoeval\" " +
                          "FROM \"EvalGroup\" EG INNER JOIN \"Participation\" PT ON (PT.\"UserParticipantId\"=:UserId And (PT.\"UR\"=0 OR PT.\"UR\"=3) AND EG.\"EvalId\"=:EvalId AND EG.\"Id\" = PT.\"EvalGroupId\")) E " +
                          "INNER JOIN \"Participation\" P ON P.\"EvalGroupId\"=E.\"Id\" " +
                          "Order By E.\"Title\", E.\"Id\", P.\"Id\"";
                    cmd.Parameters.AddWithValue(":UserId", UserId);
                }
                else
                {
                    // Without a user, every group of the evaluation that has at least one
                    // participation is returned, one row per participation; the inner join drops
                    // groups with none.
                    Sql = "Select E.\"Id\", E.\"Title\", E.\"Description\",E.\"AllowAutoeval\", P.\"Data\" \"PData\" " +
                          "From \"EvalGroup\" E INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId) " +
                          "Order By E.\"Title\", E.\"Id\", P.\"Id\"";
                }
                // EvalId is bound in both branches, UserId only in the branch whose SQL refers to
                // it.
                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandText = Sql;
                cmd.CommandType = CommandType.Text;

                // This reader stays open through the merge below. Npgsql will not run a second
                // command on a connection while one of its readers is open, so the denial query
                // uses the separate connection opened next.
                reader = new SafeDataReader(cmd.ExecuteReader());

                // A new session built from GetConnectionString, outside the Manager's transaction,
                // so this query does not see changes that transaction has not yet committed.
                conn = new NpgsqlConnection(this.GetConnectionString());
                conn.Open();
                transaction = conn.BeginTransaction();

                NpgsqlCommand cmdExtra = new NpgsqlCommand("", conn, transaction);
                // Both branches order by Title and Id like the main query, so the two readers
                // advance through groups in the same sequence. The LEFT JOIN gives a group with no
                // denials one row with a null AVFId, and ordering by AVFId places repeats of one
                // AVF next to each other.
                if (Util.IsNullOrBlank(UserId))
                {
                    Sql = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" " +
                          "FROM \"EvalGroup\" EG LEFT JOIN \"DeniedAVFEG\" D ON (EG.\"Id\" = D.\"ObjectId\") " +
                          "WHERE EG.\"EvalId\"=:EvalId " +
                          "Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";
                }
                else
                {
                    // This is the same user-restricted distinct group set the main query starts
                    // from, so every group reaching the merge appears here too.
                    Sql = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" " +
                          "FROM (Select Distinct E.\"Title\", E.\"Id\" From \"EvalGroup\" E, \"Participation\" P Where (P.\"UserParticipantId\"=:UserId And (P.\"UR\"=0 OR P.\"UR\"=3) AND P.\"EvalGroupId\"=E.\"Id\" AND E.\"EvalId\"=:EvalId)) EG LEFT JOIN \"DeniedAVFEG\" D ON EG.\"Id\" = D.\"ObjectId\" " +
                          "Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";
                    cmdExtra.Parameters.AddWithValue(":UserId", UserId);
                }
                cmdExtra.Parameters.AddWithValue(":EvalId", EvalId);
                cmdExtra.CommandText = Sql;
                cmdExtra.CommandType = CommandType.Text;
                extraReader = new SafeDataReader(cmdExtra.ExecuteReader());

                // The extra reader is primed one row ahead. hasExtra stays true while it sits on a
                // row not yet consumed, and each merge pass leaves it on the first row of the
                // following group.
                bool hasExtra = extraReader.Read();
                EvalGroupData item = null;
                // No group rows: returns an empty array and sets Notas to null without running the
                // score query. The finally block still runs and commits the second transaction.
                if (!reader.Read())
                {
                    Notas = null;
                    return lst.ToArray();
                }
                else
                {
                    // The first row seeds the current group. Each later row either adds a
                    // participation to it or, when Id changes, closes it and starts the next one.
                    item = new EvalGroupData();
                    item.Id = reader.GetString("Id");
                    item.Title = reader.GetString("Title");
                    item.Description = reader.GetString("Description");
                    item.AllowAutoeval = reader.GetBoolean("AllowAutoeval");

                    lstParticipations = new List<ParticipationData>();
                    lstDeniedAVFs = new List<DeniedAVFData>();

                    // Id of the last participation added. Rows are ordered by participation Id
                    // within a group, so a repeated Id can only directly follow its twin.
                    string lastData = string.Empty;
                    do
                    {
                        // Id changed, so the previous group is complete. Its participations and
                        // denials are finalized before a new group is built from the current row;
                        // that row's participation is then handled below as the new group's first.
                        if (item.Id != reader.GetString("Id"))
                        {
                            item.Participations = lstParticipations.ToArray();
                            string lastAVFId = string.Empty;
                            start = false;
                            // Merge step for the finished group. Example: extra rows A(null),
                            // B(x), B(x), B(y) and groups A then B. For A, the first row matches,
                            // its empty AVFId is skipped, and the next read lands on B and breaks
                            // with hasExtra still true. For B, x is added, the second x equals
                            // lastAVFId and is skipped, y is added, and the final Read sets
                            // hasExtra false.
                            while (hasExtra)
                            {
                                String eGId = extraReader.GetString("EGId");
                                // Rows before the first match belong to groups absent from the
                                // main result, such as groups without participations in the
                                // no-user case. They are read past without being used.
                                if (!start && eGId == item.Id)
                                    start = true;
                                if (start)
                                {
                                    // Breaking before reading keeps this row, the next group's
                                    // first, for the next merge pass.
                                    if (eGId != item.Id)
                                        break;
                                    String aVFId = extraReader.GetString("AVFId");
                                    // Csla's SafeDataReader returns an empty string for a database
                                    // null, so the LEFT JOIN row of a group without denials adds
                                    // nothing.
                                    if (!String.IsNullOrEmpty(aVFId))
                                    {
                                        // Only consecutive duplicates are dropped. That is enough
                                        // because rows are ordered by AVFId within each group.
                                        if (aVFId != lastAVFId)
                                        {
                                            DeniedAVFData deniedAVF = new DeniedAVFData();
                                            deniedAVF.EvalGroupDenied = true;
                                            deniedAVF.ObjectId = eGId;
                                            deniedAVF.AVFId = aVFId;
                                            lstDeniedAVFs.Add(deniedAVF);
                                            lastAVFId = aVFId;
                                        }
                                    }
                                }
                                hasExtra = extraReader.Read();
                            }
                            item.DeniedAVFs = lstDeniedAVFs.ToArray();

                            lst.Add(item);
                            // Built from the current row, which already belongs to the new group;
                            // its participation is added right after this block.
                            item = new EvalGroupData();
                            item.Id = reader.GetString("Id");
                            item.Title = reader.GetString("Title");
                            item.Description = reader.GetString("Description");
                            item.AllowAutoeval = reader.GetBoolean("AllowAutoeval");

                            lstParticipations = new List<ParticipationData>();
                            lstDeniedAVFs = new List<DeniedAVFData>();
                        }

                        // The participation is stored serialized in the Data column.
                        // GetLongBinaryValue reads it by ordinal from the underlying reader and
                        // DesserializeObject rebuilds it, so every row is deserialized, even one
                        // then skipped as a duplicate.
                        ParticipationData participation = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(reader.DataReader, reader.GetOrdinal("PData")));

                        if (lastData != participation.Id)
                        {
                            lastData = participation.Id;
                            lstParticipations.Add(participation);
                        }
                    } while (reader.Read());

                    // The loop ends without an Id change, so the last group is finalized here with
                    // the same merge step. Any extra rows after it are left unread.
                    item.Participations = lstParticipations.ToArray();
                    string lastAVFIdOuter = string.Empty;
                    start = false;
                    while (hasExtra)
                    {
                        String eGId = extraReader.GetString("EGId");
                        if (!start && eGId == item.Id)
                            start = true;
                        if (start)
                        {
                            if (eGId != item.Id)
                                break;
                            String aVFId = extraReader.GetString("AVFId");
                            if (!String.IsNullOrEmpty(aVFId))
                            {
                                if (aVFId != lastAVFIdOuter)
                                {
                                    DeniedAVFData deniedAVF = new DeniedAVFData();
                                    deniedAVF.EvalGroupDenied = true;
                                    deniedAVF.ObjectId = eGId;
                                    deniedAVF.AVFId = aVFId;
                                    lstDeniedAVFs.Add(deniedAVF);
                                    lastAVFIdOuter = aVFId;
                                }
                            }
                        }
                        hasExtra = extraReader.Read();
                    }
                    item.DeniedAVFs = lstDeniedAVFs.ToArray();

                    lst.Add(item);
                }

                // Both readers close before the next command, because the Manager connection
                // cannot run it while its earlier reader is still open.
                reader.Close();
                extraReader.Close();

                var lstNotas = new List<AVFFRNTUseData>();

                // The score query goes back to the Manager connection; the second connection stays
                // open until the finally block.
                cmd = new NpgsqlCommand("", this.Manager.Connection, this.Manager.Transaction);
                if (Util.IsNullOrBlank(UserId))
                {
                    // P picks evaluated participations (UR 0 or 3) whose AVFFRNTUSE rows are read.
                    // P2 then requires the score's group to hold a participation matching either
                    // the evaluator with UR 1, 2 or 3, or the evaluated party as a non-user
                    // participant or as a user with UR 0 or 3. P2 can match several
                    // participations, so one U row may come back more than once.
                    Sql = "Select U.* From ((\"EvalGroup\" E INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId)) INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND (P.\"UR\" = 0 OR P.\"UR\" = 3))) INNER JOIN \"Participation\" P2 ON(P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND ((U.\"EvaluatorId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=1 OR P2.\"UR\"=2 OR P2.\"UR\"=3)) OR (U.\"EvaluatedId\" = P2.\"NonUserParticipantId\" OR (U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))";
                }
                else
                {
                    // Narrows P to the user's groups through the same distinct subquery used
                    // above; the P2 condition is unchanged.
                    Sql = "Select U.* From (((Select Distinct EG.\"Id\" From \"EvalGroup\" EG, \"Participation\" PT Where PT.\"UserParticipantId\"=:UserId And (PT.\"UR\"=0 OR PT.\"UR\"=3) AND PT.\"EvalGroupId\"=EG.\"Id\" AND EG.\"EvalId\"=:EvalId) E " +
                          "INNER JOIN \"Participation\" P ON P.\"EvalGroupId\"=E.\"Id\") INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND (P.\"UR\" =0 OR P.\"UR\"=3))) " +
                          "INNER JOIN \"Participation\" P2 ON (P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND ((U.\"EvaluatorId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=1 OR P2.\"UR\"=2 OR P2.\"UR\"=3)) OR (U.\"EvaluatedId\" = P2.\"NonUserParticipantId\" OR (U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))";
                    cmd.Parameters.AddWithValue(":UserId", UserId);
                }
                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandText = Sql;
                cmd.CommandType = CommandType.Text;

                reader = new SafeDataReader(cmd.ExecuteReader());

                AVFFRNTUseData avffrnt = null;
                // Copies every column of each score row. Duplicates produced by the P2 join are
                // kept here and removed below.
                while (reader.Read())
                {
                    avffrnt = new AVFFRNTUseData();
                    avffrnt.AVFFRId = reader.GetString("AVFFRId");
                    avffrnt.AVFFRNTId = reader.GetString("AVFFRNTId");
                    avffrnt.AVFId = reader.GetString("AVFId");
                    avffrnt.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                    avffrnt.EvalGroupId = reader.GetString("EvalGroupId");
                    avffrnt.EvaluatedId = reader.GetString("EvaluatedId");
                    avffrnt.EvaluatedCode = reader.GetString("EvaluatedCode");
                    avffrnt.EvaluatedName = reader.GetString("EvaluatedName");
                    avffrnt.EvaluatorId = reader.GetString("EvaluatorId");
                    avffrnt.EvaluatorCode = reader.GetString("EvaluatorCode");
                    avffrnt.EvaluatorName = reader.GetString("EvaluatorName");
                    avffrnt.Id = reader.GetString("Id");
                    avffrnt.NT = reader.GetFloat("NT");
                    avffrnt.ParticipationId = reader.GetString("ParticipationId");
                    lstNotas.Add(avffrnt);
                }

                // Keeps the first row per Id, removing the copies made by the P2 join. Output
                // order follows first appearance in the reader, and the query has no ORDER BY.
                var del = from n in lstNotas
                          group n by n.Id into grp
                          select grp.First();
                Notas = del.ToArray();

                return lst.ToArray();
            }
            catch (Exception ex)
            {
                // On failure the readers are closed and the second transaction is rolled back
                // before its connection closes. The finally block then finds the connection closed
                // and does not commit.
                if ((reader != null) && (!reader.IsClosed))
                    reader.Close();

                if ((extraReader != null) && (!extraReader.IsClosed))
                    extraReader.Close();

                if ((conn != null) && (conn.State == ConnectionState.Open))
                {
                    if (transaction != null)
                        transaction.Rollback(); 

                    conn.Close();
                }
                throw ex;
            }
            finally
            {
                // Runs on every exit, including the early return. Here reader refers to the score
                // reader that replaced the first one.
                if ((reader != null) && (!reader.IsClosed))
                    reader.Close();

                if ((extraReader != null) && (!extraReader.IsClosed))
                    extraReader.Close();

                // The connection is still open here only when no exception occurred, so the
                // transaction of the read-only denial query is committed and the connection
                // closed.
                if ((conn != null) && (conn.State == ConnectionState.Open))
                {
                    
                        if (transaction != null)
                            transaction.Commit(); ;

                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Follows the same steps as GetEvalGroupsForEvaluatedAVGChart: the separate connection for
        /// the denial query, the ordered merge and the deduplication of Notas. It differs only in
        /// the score query, where an evaluator participation in P2 matches with UR 1 or 2 but not
        /// 3.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForEvaluatedAVGRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
        {
            NpgsqlConnection conn = null;
            NpgsqlTransaction transaction = null;
            SafeDataReader reader = null;
            SafeDataReader extraReader = null;

            try
            {
                List<EvalGroupData> lst = new List<EvalGroupData>();
                List<ParticipationData> lstParticipations = null;
                List<DeniedAVFData> lstDeniedAVFs = null;
                bool start = false;

                String Sql;
                // Group/participation query on the caller's Manager connection and transaction.
                NpgsqlCommand cmd = new NpgsqlCommand("", this.Manager.Connection, this.Manager.Transaction);
                if (!Util.IsNullOrBlank(UserId))
                {
                    Sql = "Select E.\"Id\", E.\"Title\", E.\"Description\",E.\"AllowAutoeval\", P.\"Data\" \"PData\" " +
                          "From (Select Distinct EG.\"Id\", EG.\"Title\", EG.\"Description\",EG.\"AllowAutoeval\" " +
                          "FROM \"EvalGroup\" EG INNER JOIN \"Participation\" PT ON (PT.\"UserParticipantId\"=:UserId And (PT.\"UR\"=0 OR PT.\"UR\"=3) AND EG.\"EvalId\"=:EvalId AND EG.\"Id\" = PT.\"EvalGroupId\")) E " +
                          "INNER JOIN \"Participation\" P ON P.\"EvalGroupId\"=E.\"Id\" " +
                          "Order By E.\"Title\", E.\"Id\", P.\"Id\"";
                    cmd.Parameters.AddWithValue(":UserId", UserId);
                }
                else
                {
                    Sql = "Select E.\"Id\", E.\"Title\", E.\"Description\",E.\"AllowAutoeval\", P.\"Data\" \"PData\" " +
                          "From \"EvalGroup\" E INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId) " +
                          "Order By E.\"Title\", E.\"Id\", P.\"Id\"";
                }
                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandText = Sql;
                cmd.CommandType = CommandType.Text;

                reader = new SafeDataReader(cmd.ExecuteReader());

                // Second session for the denial query, needed because the reader above stays open
                // during the merge.
                conn = new NpgsqlConnection(this.GetConnectionString());
                conn.Open();
                transaction = conn.BeginTransaction();

                NpgsqlCommand cmdExtra = new NpgsqlCommand("", conn, transaction);
                // Ordered by Title, Id and then AVFId, so it advances in step with the main query.
                if (Util.IsNullOrBlank(UserId))
                {
                    Sql = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" " +
                          "FROM \"EvalGroup\" EG LEFT JOIN \"DeniedAVFEG\" D ON (EG.\"Id\" = D.\"ObjectId\") " +
                          "WHERE EG.\"EvalId\"=:EvalId " +
                          "Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";
                }
                else
                {
                    Sql = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" " +
                          "FROM (Select Distinct E.\"Title\", E.\"Id\" From \"EvalGroup\" E, \"Participation\" P Where (P.\"UserParticipantId\"=:UserId And (P.\"UR\"=0 OR P.\"UR\"=3) AND P.\"EvalGroupId\"=E.\"Id\" AND E.\"EvalId\"=:EvalId)) EG LEFT JOIN \"DeniedAVFEG\" D ON EG.\"Id\" = D.\"ObjectId\" " +
                          "Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";
                    cmdExtra.Parameters.AddWithValue(":UserId", UserId);
                }
                cmdExtra.Parameters.AddWithValue(":EvalId", EvalId);
                cmdExtra.CommandText = Sql;
                cmdExtra.CommandType = CommandType.Text;
                extraReader = new SafeDataReader(cmdExtra.ExecuteReader());

                // One row of lookahead; the merge passes consume it group by group.
                bool hasExtra = extraReader.Read();
                EvalGroupData item = null;
                // With no group rows, Notas is null and the score query is skipped.
                if (!reader.Read())
                {
                    Notas = null;
                    return lst.ToArray();
                }
                else
                {
                    item = new EvalGroupData();
                    item.Id = reader.GetString("Id");
                    item.Title = reader.GetString("Title");
                    item.Description = reader.GetString("Description");
                    item.AllowAutoeval = reader.GetBoolean("AllowAutoeval");

                    lstParticipations = new List<ParticipationData>();
                    lstDeniedAVFs = new List<DeniedAVFData>();

                    // Not reset between groups; it only compares adjacent rows ordered by
                    // participation Id.
                    string lastData = string.Empty;
                    do
                    {
                        // A new group Id closes the current group, merging in its denials before
                        // the next group starts from this row.
                        if (item.Id != reader.GetString("Id"))
                        {
                            item.Participations = lstParticipations.ToArray();
                            string lastAVFId = string.Empty;
                            start = false;
                            // Rows of unmatched groups are skipped until the current group's Id
                            // appears. The first row of the following group is left unread so the
                            // next pass can start there.
                            while (hasExtra)
                            {
                                String eGId = extraReader.GetString("EGId");
                                if (!start && eGId == item.Id)
                                    start = true;
                                if (start)
                                {
                                    if (eGId != item.Id)
                                        break;
                                    String aVFId = extraReader.GetString("AVFId");
                                    if (!String.IsNullOrEmpty(aVFId))
                                    {
                                        if (aVFId != lastAVFId)
                                        {
                                            DeniedAVFData deniedAVF = new DeniedAVFData();
                                            deniedAVF.EvalGroupDenied = true;
                                            deniedAVF.ObjectId = eGId;
                                            deniedAVF.AVFId = aVFId;
                                            lstDeniedAVFs.Add(deniedAVF);
                                            lastAVFId = aVFId;
                                        }
                                    }
                                }
                                hasExtra = extraReader.Read();
                            }
                            item.DeniedAVFs = lstDeniedAVFs.ToArray();

                            lst.Add(item);
                            item = new EvalGroupData();
                            item.Id = reader.GetString("Id");
                            item.Title = reader.GetString("Title");
                            item.Description = reader.GetString("Description");
                            item.AllowAutoeval = reader.GetBoolean("AllowAutoeval");

                            lstParticipations = new List<ParticipationData>();
                            lstDeniedAVFs = new List<DeniedAVFData>();
                        }

                        // Deserializes the participation stored in the Data column.
                        ParticipationData participation = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(reader.DataReader, reader.GetOrdinal("PData")));

                        if (lastData != participation.Id)
                        {
                            lastData = participation.Id;
                            lstParticipations.Add(participation);
                        }
                    } while (reader.Read());

                    // Finalizes the last group, which no Id change closed inside the loop.
                    item.Participations = lstParticipations.ToArray();
                    string lastAVFIdOuter = string.Empty;
                    start = false;
                    while (hasExtra)
                    {
                        String eGId = extraReader.GetString("EGId");
                        if (!start && eGId == item.Id)
                            start = true;
                        if (start)
                        {
                            if (eGId != item.Id)
                                break;
                            String aVFId = extraReader.GetString("AVFId");
                            if (!String.IsNullOrEmpty(aVFId))
                            {
                                if (aVFId != lastAVFIdOuter)
                                {
                                    DeniedAVFData deniedAVF = new DeniedAVFData();
                                    deniedAVF.EvalGroupDenied = true;
                                    deniedAVF.ObjectId = eGId;
                                    deniedAVF.AVFId = aVFId;
                                    lstDeniedAVFs.Add(deniedAVF);
                                    lastAVFIdOuter = aVFId;
                                }
                            }
                        }
                        hasExtra = extraReader.Read();
                    }
                    item.DeniedAVFs = lstDeniedAVFs.ToArray();

                    lst.Add(item);
                }

                // Closing both readers frees the Manager connection for the score query.
                reader.Close();
                extraReader.Close();

                var lstNotas = new List<AVFFRNTUseData>();

                cmd = new NpgsqlCommand("", this.Manager.Connection, this.Manager.Transaction);
                if (Util.IsNullOrBlank(UserId))
                {
                    // The only change from the chart method: an evaluator participation in P2 must
                    // have UR 1 or 2, so UR 3 counts only on the evaluated side. Repeated U rows
                    // are still possible when several P2 rows match.
                    Sql = "Select U.* From ((\"EvalGroup\" E INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId)) INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND (P.\"UR\" = 0 OR P.\"UR\" = 3))) INNER JOIN \"Participation\" P2 ON(P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND ((U.\"EvaluatorId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=1 OR P2.\"UR\"=2)) OR (U.\"EvaluatedId\" = P2.\"NonUserParticipantId\" OR (U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))";
                }
                else
                {
                    // The same UR 1 or 2 evaluator rule, applied within the user's groups.
                    Sql = "Select U.* From (((Select Distinct EG.\"Id\" From \"EvalGroup\" EG, \"Participation\" PT Where PT.\"UserParticipantId\"=:UserId And (PT.\"UR\"=0 OR PT.\"UR\"=3) AND PT.\"EvalGroupId\"=EG.\"Id\" AND EG.\"EvalId\"=:EvalId) E " +
                          "INNER JOIN \"Participation\" P ON P.\"EvalGroupId\"=E.\"Id\") INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND (P.\"UR\" =0 OR P.\"UR\"=3))) " +
                          "INNER JOIN \"Participation\" P2 ON (P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND ((U.\"EvaluatorId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=1 OR P2.\"UR\"=2)) OR (U.\"EvaluatedId\" = P2.\"NonUserParticipantId\" OR (U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))";
                    cmd.Parameters.AddWithValue(":UserId", UserId);
                }
                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandText = Sql;
                cmd.CommandType = CommandType.Text;

                reader = new SafeDataReader(cmd.ExecuteReader());

                AVFFRNTUseData avffrnt = null;
                while (reader.Read())
                {
                    avffrnt = new AVFFRNTUseData();
                    avffrnt.AVFFRId = reader.GetString("AVFFRId");
                    avffrnt.AVFFRNTId = reader.GetString("AVFFRNTId");
                    avffrnt.AVFId = reader.GetString("AVFId");
                    avffrnt.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                    avffrnt.EvalGroupId = reader.GetString("EvalGroupId");
                    avffrnt.EvaluatedId = reader.GetString("EvaluatedId");
                    avffrnt.EvaluatedCode = reader.GetString("EvaluatedCode");
                    avffrnt.EvaluatedName = reader.GetString("EvaluatedName");
                    avffrnt.EvaluatorId = reader.GetString("EvaluatorId");
                    avffrnt.EvaluatorCode = reader.GetString("EvaluatorCode");
                    avffrnt.EvaluatorName = reader.GetString("EvaluatorName");
                    avffrnt.Id = reader.GetString("Id");
                    avffrnt.NT = reader.GetFloat("NT");
                    avffrnt.ParticipationId = reader.GetString("ParticipationId");
                    lstNotas.Add(avffrnt);
                }

                // Keeps one score row per Id, in order of first appearance.
                var del = from n in lstNotas
                          group n by n.Id into grp
                          select grp.First();
                Notas = del.ToArray();

                return lst.ToArray();
            }
            catch (Exception ex)
            {
                // Closes the readers and rolls back the second transaction before rethrowing.
                if ((reader != null) && (!reader.IsClosed))
                    reader.Close();

                if ((extraReader != null) && (!extraReader.IsClosed))
                    extraReader.Close();

                if ((conn != null) && (conn.State == ConnectionState.Open))
                {
                    if (transaction != null)
                        transaction.Rollback();

                    conn.Close();
                }
                throw ex;
            }
            finally
            {
                if ((reader != null) && (!reader.IsClosed))
                    reader.Close();

                if ((extraReader != null) && (!extraReader.IsClosed))
                    extraReader.Close();

                // Open only on success, when the read-only transaction is committed before the
                // connection closes.
                if ((conn != null) && (conn.State == ConnectionState.Open))
                {

                    if (transaction != null)
                        transaction.Commit(); ;

                    conn.Close();
                }
            }
        }


        #endregion
    }
}

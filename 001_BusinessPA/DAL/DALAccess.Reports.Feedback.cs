/*
 * Loads, for one evaluation, its evaluation groups with their participations and denied AVF ids,
 * plus the AVFFRNTUse score rows used by three report variants. Each method runs two queries on
 * Manager's connection and transaction: one for groups with their participations, and one for
 * denied AVFs. Both are sorted by group title and then id, and the method walks the two readers in
 * step, so each group's denied rows are read once as the main reader moves past that group. Both
 * readers are closed before a third query fetches the score rows. Those rows are reduced to one
 * entry per Id and returned through the Notas out parameter. The variants differ in their SQL
 * filters, and the last one can narrow everything to groups where a given user has a participation
 * with UR 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.OleDb;
using Csla.Data;
using System.Data;
using csl = Csla.Data;
using Csla;
using MineRex;

namespace BusinessPA.DAL
{
    /// <summary>
    /// <see cref="DALAccess" /> es la clase que representa una conexión con el origen de datos accedido con ADO.NET (OLEDB).
    /// </summary>
    internal partial class DALAccess: IDALPA, IDisposable
    {
        #region Implementación IDALPA

        /// <summary>
        /// Returns the groups of evaluation EvalId, each with its participations and its denied
        /// AVFs. Notas gets the score rows whose participation has UR 0 or 3 and whose evaluator
        /// and evaluated ids differ. When the first query finds no rows, the method returns an
        /// empty array and Notas is null rather than empty.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForEvaluatorsDiscRP(String EvalId, out AVFFRNTUseData[] Notas)
        {
            List<EvalGroupData> evgs = new List<EvalGroupData>();
            List<ParticipationData> pdata = null;
            List<DeniedAVFData> dnialist = null;
            // During one pass over the denied-AVF reader, found marks that the rows of the current
            // group have been reached; it is reset before each group's scan.
            Boolean found = false;

            #region Consulta EvalGroups + Participations
            // Sorting by title, id and participation id keeps each group's rows together and
            // repeated participation rows next to each other, which the merge loop relies on. The
            // denied query uses the same title-then-id order so both readers advance together.
            string strSQL = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData"
                            + " From EvalGroup as E INNER JOIN Participation as P"
                            + " ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)"
                            + " Order By E.Title, E.Id, P.Id";

            OleDbCommand cm = new OleDbCommand(strSQL, Manager.Connection, Manager.Transaction);
            cm.Parameters.AddWithValue("@EvalId", EvalId);
            cm.CommandText = strSQL;
            cm.CommandType = CommandType.Text;
            // SafeDataReader returns default values such as empty strings in place of database
            // nulls, which the empty-string checks below depend on.
            SafeDataReader rd = new SafeDataReader(cm.ExecuteReader());

            #endregion

            #region Consulta AVFS Denegadas

            OleDbCommand cmi = new OleDbCommand("", Manager.Connection, Manager.Transaction);

            // The EvalId test sits in the LEFT JOIN's ON clause, so every EvalGroup row comes back
            // and only groups of this evaluation can carry a non-null AVFId. A group with no
            // denial appears once with a null AVFId.
            string avfsDenegSQL = "Select EG.Id As EGId, D.AVFId FROM EvalGroup As EG "
            + "LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) "
            + "Order By EG.Title, EG.Id, D.AVFId";

            cmi.Parameters.AddWithValue("@EvalId", EvalId);
            cmi.CommandText = avfsDenegSQL;
            cmi.CommandType = CommandType.Text;
            SafeDataReader rdi = new SafeDataReader(cmi.ExecuteReader());
            // The denied reader is read one row ahead here. has_dana then tells whether it sits on
            // a row not yet consumed, so each group's scan can test the current row before
            // advancing.
            bool has_dana = rdi.Read();
            #endregion

            EvalGroupData evg = null;

            #region Recorrido resultado
            // An evaluation with no group-participation rows ends here, before the score query
            // runs.
            if (!rd.Read())
            {
                Notas = null;
                return evgs.ToArray();
            }

            // The first group is built from the first row before the loop, so the loop body can
            // compare each row's Id with the group being filled.
            evg = new EvalGroupData();
            evg.Id = rd.GetString("Id");
            evg.Title = rd.GetString("Title");
            evg.Description = rd.GetString("Description");
            evg.AllowAutoeval = rd.GetBoolean("AllowAutoeval");
            pdata = new List<ParticipationData>();
            dnialist = new List<DeniedAVFData>();
            // last_pid holds the previous participation id; since rows are sorted by P.Id within a
            // group, comparing with it drops consecutive duplicate participations. It is not reset
            // when a new group starts.
            string last_pid = String.Empty;
            // last_avfd_id plays the same role for denied AVF ids within one group's scan. It is
            // reset to empty before each scan, so the first non-empty AVFId is always kept.
            string last_avfd_id = String.Empty;

            do
            {
                // A change of Id means the previous group is complete: its participations and
                // denied AVFs are stored, then a new group starts from the current row, whose
                // participation is handled below.
                if (evg.Id != rd.GetString("Id"))
                {
                    evg.Participations = pdata.ToArray();
                    last_avfd_id = String.Empty;
                    found = false;
                    // Rows before the finished group's first match are read and discarded,
                    // matching rows are collected, and the scan stops at the first later row of
                    // another group without advancing. Example: with rows
                    // (G1,null),(G2,A1),(G2,A1),(G2,A2),(G3,null) and finished group G2, G1 is
                    // skipped, A1 is added once, A2 is added, and the loop breaks on G3 with
                    // has_dana still true.
                    while (has_dana)
                    {
                        string pgid = rdi.GetString("EGId");

                        if (!found && pgid == evg.Id) found = true;
                        if (found)
                        {
                            // Once the group's rows have begun, any other group id ends the scan.
                            // Breaking here instead of reading on leaves the reader on that row
                            // for the next group.
                            if (pgid != evg.Id) break;
                            string davfid = rdi.GetString("AVFId");
                            // Null AVFIds from the LEFT JOIN come back as empty strings and are
                            // skipped, so a group without denials gets an empty DeniedAVFs array.
                            if (!String.IsNullOrEmpty(davfid))
                            {
                                // Only a repeat of the immediately previous AVF id is dropped; the
                                // query's ordering by AVFId within each group puts repeats next to
                                // each other.
                                if (davfid != last_avfd_id)
                                {
                                    DeniedAVFData dnd = new DeniedAVFData();
                                    dnd.EvalGroupDenied = true;
                                    dnd.ObjectId = pgid;
                                    dnd.AVFId = davfid;
                                    dnialist.Add(dnd);
                                    last_avfd_id = davfid;
                                }
                            }
                        }
                        // When this becomes false the denied rows are exhausted, and every later
                        // group gets an empty DeniedAVFs array.
                        has_dana = rdi.Read();
                    }
                    evg.DeniedAVFs = dnialist.ToArray();
                    evgs.Add(evg);
                    // The new group is read from the current row, which already belongs to it, and
                    // fresh lists start its collections.
                    evg = new EvalGroupData();
                    evg.Id = rd.GetString("Id");
                    evg.Title = rd.GetString("Title");
                    evg.Description = rd.GetString("Description");
                    evg.AllowAutoeval = rd.GetBoolean("AllowAutoeval");
                    pdata = new List<ParticipationData>();
                    dnialist = new List<DeniedAVFData>();
                }
                
                // PData holds a serialized ParticipationData read as a long binary value; the
                // deserialized object's Id, not a column, decides duplicates.
                ParticipationData pd = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(rd.DataReader,
                    rd.GetOrdinal("PData")));

                //De Participation reparte
                if (last_pid != pd.Id)
                {
                    last_pid = pd.Id;
                    pdata.Add(pd);
                }

            } while (rd.Read());

            // The loop ends with the last group still open, so its participations and denied AVFs
            // are finished here with the same scan used inside the loop.
            evg.Participations = pdata.ToArray();
            last_avfd_id = String.Empty;
            found = false;

            // Denied rows after the last group's rows are left unread.
            while (has_dana)
            {
                string pgid = rdi.GetString("EGId");

                if (!found && pgid == evg.Id) found = true;
                if (found)
                {
                    if (pgid != evg.Id) break;
                    string davfid = rdi.GetString("AVFId");
                    if (!String.IsNullOrEmpty(davfid))
                    {
                        if (davfid != last_avfd_id)
                        {
                            DeniedAVFData dnd = new DeniedAVFData();
                            dnd.EvalGroupDenied = true;
                            dnd.ObjectId = pgid;
                            dnd.AVFId = davfid;
                            dnialist.Add(dnd);
                            last_avfd_id = davfid;
                        }
                    }
                }
                has_dana = rdi.Read();
            }
            evg.DeniedAVFs = dnialist.ToArray();
            evgs.Add(evg);
            // Both readers are closed before the score query runs on the same connection.
            rd.Close();
            rdi.Close();

            List<AVFFRNTUseData> pdataList = new List<AVFFRNTUseData>();

            // U rows come from this evaluation's participations with UR 0 or 3 where evaluator and
            // evaluated differ. They are joined to a second participation P2 of the same group
            // that matches either the evaluator with UR 1 or 2, or the evaluated person. Several
            // P2 rows can match, so one U row may be returned more than once.
            string strSQLa = "Select U.* From ((EvalGroup as E INNER JOIN Participation as P"
                + " ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) INNER JOIN AVFFRNTUse As U"
                + " ON (P.Id=U.ParticipationId AND U.EvaluatorId <> U.EvaluatedId"
                    + " AND (P.UR = 0 OR P.UR = 3)))"
                + " INNER JOIN Participation As P2 "
                + "ON(P2.EvalGroupId=U.EvalGroupId AND U.EvaluatorId <> U.EvaluatedId"
                    + " AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2))"
                    + " OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId"
                    + " AND (P2.UR=0 OR P2.UR=3)))))";

            OleDbCommand cma = new OleDbCommand(strSQLa, Manager.Connection, Manager.Transaction);
            cma.Parameters.AddWithValue("@EvalId", EvalId);
            cma.CommandText = strSQLa;
            cma.CommandType = CommandType.Text;
            // rd is reused for the score reader now that the group reader is closed.
            rd = new SafeDataReader(cma.ExecuteReader());
            AVFFRNTUseData avffrntuse = null;

            while (rd.Read())
            {
                avffrntuse = new AVFFRNTUseData();
                avffrntuse.AVFFRId = rd.GetString("AVFFRId");
                avffrntuse.AVFFRNTId = rd.GetString("AVFFRNTId");
                avffrntuse.AVFId = rd.GetString("AVFId");
                avffrntuse.ConcurrencyId = rd.GetInt32("ConcurrencyId");
                avffrntuse.EvalGroupId = rd.GetString("EvalGroupId");
                avffrntuse.EvaluatedId = rd.GetString("EvaluatedId");
                avffrntuse.EvaluatedCode = rd.GetString("EvaluatedCode");
                avffrntuse.EvaluatedName = rd.GetString("EvaluatedName");
                // ToLocalTime treats a value whose Kind is not Local as UTC, so the stored date is
                // shifted into the running process's local time zone.
                avffrntuse.EvaluationDate = rd.GetDateTime("EvaluationDate").ToLocalTime();
                // EvaluatorComment is a serialized string in a long binary column; a database null
                // is turned into an empty string instead of being deserialized.
                if (!rd.IsDBNull("EvaluatorComment")) {
                    Byte[] myBytea = Util.GetLongBinaryValue(((OleDbDataReader)rd.DataReader), rd.GetOrdinal("EvaluatorComment"));
                    avffrntuse.EvaluatorComment = Util.DesserializeObject<String>(myBytea);
                }
                else {
                    avffrntuse.EvaluatorComment = String.Empty;
                }
                avffrntuse.EvaluatorId = rd.GetString("EvaluatorId");
                avffrntuse.EvaluatorCode = rd.GetString("EvaluatorCode");
                avffrntuse.EvaluatorName = rd.GetString("EvaluatorName");
                avffrntuse.Id = rd.GetString("Id");
                avffrntuse.NT = rd.GetFloat("NT");
                avffrntuse.Order = rd.GetInt16("Order");
                avffrntuse.ParticipationId = rd.GetString("ParticipationId");
                pdataList.Add(avffrntuse);
            }
            rd.Close();
            //Eliminar repetidos
            var distinctList = from n in pdataList
                               group n by n.Id into grp select grp.First();

            #endregion

            // Grouping by Id and taking the first of each group removes the repeats produced by
            // the P2 join and keeps first-seen order. The query runs only when ToArray enumerates
            // it.
            Notas = distinctList.ToArray();
            return evgs.ToArray();
        }

        /// <summary>
        /// Loads groups and participations the same way as GetEvalGroupsForEvaluatorsDiscRP. Its
        /// score query differs: it does not exclude rows whose evaluator and evaluated are the
        /// same, and on the evaluator side it matches P2 rows only with UR 1.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForDiscRP(String EvalId, out AVFFRNTUseData[] Notas)
        {
            List<EvalGroupData> evgs = new List<EvalGroupData>();
            List<ParticipationData> pdata = null;
            List<DeniedAVFData> dnialist = null;
            Boolean found = false;

            #region Consulta EvalGroups + Participations
            string strSQL = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData"
                + " From EvalGroup as E INNER JOIN Participation as P"
                + " ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)"
                + " Order By E.Title, E.Id, P.Id";

            // This query orders by title and id only, not by AVFId. Within a group the AVF ids
            // come in the database's order, and the repeat check removes only ids that happen to
            // be adjacent.
            string avfsDenegSQL = "Select EG.Id As EGId, EG.Title, D.AVFId FROM EvalGroup As EG "
            + "LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) "
            + "Order By Eg.Title, Eg.Id";

            OleDbCommand cm = new OleDbCommand(strSQL, Manager.Connection, Manager.Transaction);
            cm.Parameters.AddWithValue("@EvalId", EvalId);
            cm.CommandType = CommandType.Text;
            SafeDataReader rd = new SafeDataReader(cm.ExecuteReader());

            #endregion

            #region Consulta AVFS Denegadas

            OleDbCommand cmi = new OleDbCommand(avfsDenegSQL, Manager.Connection, Manager.Transaction);

            cmi.Parameters.AddWithValue("@EvalId", EvalId);
            cmi.CommandType = CommandType.Text;
            SafeDataReader rdi = new SafeDataReader(cmi.ExecuteReader());
            // As in the first method, the denied reader is read one row ahead and follows the main
            // query's group order.
            bool has_dana = rdi.Read();
            #endregion

            EvalGroupData evg = null;

            #region Recorrido resultado
            // No rows yields an empty array and a null Notas, with the score query skipped.
            if (!rd.Read())
            {
                Notas = null;
                return evgs.ToArray();
            }

            evg = new EvalGroupData();
            evg.Id = rd.GetString("Id");
            evg.Title = rd.GetString("Title");
            evg.Description = rd.GetString("Description");
            evg.AllowAutoeval = rd.GetBoolean("AllowAutoeval");
            pdata = new List<ParticipationData>();
            dnialist = new List<DeniedAVFData>();
            string last_pid = String.Empty;
            string last_avfd_id = String.Empty;

            do
            {
                if (evg.Id != rd.GetString("Id"))
                {
                    evg.Participations = pdata.ToArray();
                    last_avfd_id = String.Empty;
                    found = false;
                    while (has_dana)
                    {
                        string pgid = rdi.GetString("EGId");

                        if (!found && pgid == evg.Id) found = true;
                        if (found)
                        {
                            if (pgid != evg.Id) break;
                            string davfid = rdi.GetString("AVFId");
                            if (!String.IsNullOrEmpty(davfid))
                            {
                                if (davfid != last_avfd_id)
                                {
                                    DeniedAVFData dnd = new DeniedAVFData();
                                    dnd.EvalGroupDenied = true;
                                    dnd.ObjectId = pgid;
                                    dnd.AVFId = davfid;
                                    dnialist.Add(dnd);
                                    last_avfd_id = davfid;
                                }
                            }
                        }
                        has_dana = rdi.Read();
                    }
                    evg.DeniedAVFs = dnialist.ToArray();
                    evgs.Add(evg);
                    evg = new EvalGroupData();
                    evg.Id = rd.GetString("Id");
                    evg.Title = rd.GetString("Title");
                    evg.Description = rd.GetString("Description");
                    evg.AllowAutoeval = rd.GetBoolean("AllowAutoeval");
                    pdata = new List<ParticipationData>();
                    dnialist = new List<DeniedAVFData>();
                }
                
                ParticipationData pd = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(rd.DataReader,
                    rd.GetOrdinal("PData")));

                //De Participation reparte
                if (last_pid != pd.Id)
                {
                    last_pid = pd.Id;
                    pdata.Add(pd);
                }

            } while (rd.Read());

            // Finishes the last group with the same denied-AVF scan as inside the loop.
            evg.Participations = pdata.ToArray();
            last_avfd_id = String.Empty;
            found = false;

            while (has_dana)
            {
                string pgid = rdi.GetString("EGId");

                if (!found && pgid == evg.Id) found = true;
                if (found)
                {
                    if (pgid != evg.Id) break;
                    string davfid = rdi.GetString("AVFId");
                    if (!String.IsNullOrEmpty(davfid))
                    {
                        if (davfid != last_avfd_id)
                        {
                            DeniedAVFData dnd = new DeniedAVFData();
                            dnd.EvalGroupDenied = true;
                            dnd.ObjectId = pgid;
                            dnd.AVFId = davfid;
                            dnialist.Add(dnd);
                            last_avfd_id = davfid;
                        }
                    }
                }
                has_dana = rdi.Read();
            }
            evg.DeniedAVFs = dnialist.ToArray();
            evgs.Add(evg);
            rd.Close();
            rdi.Close();

            List<AVFFRNTUseData> pdataList = new List<AVFFRNTUseData>();

            // Rows where evaluator equals evaluated are not filtered out here, unlike the first
            // method, so they reach Notas whenever a P2 row matches.
            OleDbCommand cma = new OleDbCommand("Select U.* From ((EvalGroup as E INNER JOIN Participation as P"
                + " ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId))"
                + " INNER JOIN AVFFRNTUse As U"
                + " ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3)))"
                + " INNER JOIN Participation As P2 "
                + "ON(P2.EvalGroupId=U.EvalGroupId"
                    + " AND ((U.EvaluatorId=P2.UserParticipantId AND P2.UR=1)"
                    + " OR (U.EvaluatedId = P2.NonUserParticipantId"
                    + " OR (U.EvaluatedId=P2.UserParticipantId"
                    + " AND (P2.UR=0 OR P2.UR=3)))))"
                , Manager.Connection, Manager.Transaction);

            cma.Parameters.AddWithValue("@EvalId", EvalId);
            cma.CommandType = CommandType.Text;
            rd = new SafeDataReader(cma.ExecuteReader());
            AVFFRNTUseData avffrntuse = null;

            while (rd.Read())
            {
                avffrntuse = new AVFFRNTUseData();
                avffrntuse.AVFFRId = rd.GetString("AVFFRId");
                avffrntuse.AVFFRNTId = rd.GetString("AVFFRNTId");
                avffrntuse.AVFId = rd.GetString("AVFId");
                avffrntuse.ConcurrencyId = rd.GetInt32("ConcurrencyId");
                avffrntuse.EvalGroupId = rd.GetString("EvalGroupId");
                avffrntuse.EvaluatedId = rd.GetString("EvaluatedId");
                avffrntuse.EvaluatedCode = rd.GetString("EvaluatedCode");
                avffrntuse.EvaluatedName = rd.GetString("EvaluatedName");
                avffrntuse.EvaluationDate = rd.GetDateTime("EvaluationDate").ToLocalTime();
                if (!rd.IsDBNull("EvaluatorComment")) {
                    Byte[] myBytea = Util.GetLongBinaryValue(((OleDbDataReader)rd.DataReader), rd.GetOrdinal("EvaluatorComment"));
                    avffrntuse.EvaluatorComment = Util.DesserializeObject<String>(myBytea);
                }
                else {
                    avffrntuse.EvaluatorComment = String.Empty;
                }
                avffrntuse.EvaluatorId = rd.GetString("EvaluatorId");
                avffrntuse.EvaluatorCode = rd.GetString("EvaluatorCode");
                avffrntuse.EvaluatorName = rd.GetString("EvaluatorName");
                avffrntuse.Id = rd.GetString("Id");
                avffrntuse.NT = rd.GetFloat("NT");
                avffrntuse.Order = rd.GetInt16("Order");
                avffrntuse.ParticipationId = rd.GetString("ParticipationId");
                pdataList.Add(avffrntuse);
            }

            // The score reader is closed before deduplication, which works only on the list
            // already filled.
            rd.Close();

            #endregion

            // Keeps the first row of each Id in first-seen order, as in the first method.
            var distinctList = from n in pdataList
                               group n by n.Id into grp select grp.First();

            Notas = distinctList.ToArray();
            return evgs.ToArray();
        }

        /// <summary>
        /// Works like the other two methods, but a non-blank UserId restricts groups, denied AVFs
        /// and scores to groups where that user has a participation with UR 1. A blank UserId loads
        /// every group of the evaluation.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForEvaluatedAVGChart(string EvalId,string UserId,
            out AVFFRNTUseData[] Notas)
        {
            List<EvalGroupData> evgs = new List<EvalGroupData>();
            List<ParticipationData> pdata = null;
            List<DeniedAVFData> dnialist = null;
            Boolean found = false;

            #region Consulta EvalGroups + Participations
            string strSQL = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData"
                + " From EvalGroup as E INNER JOIN Participation as P"
                + " ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)"
                + " Order By E.Title, E.Id, P.Id";

            // The derived table E uses Distinct to pick the groups where the user has a UR 1
            // participation. All participations of those groups are then joined back, so each
            // group lists every participant, not only the user.
            string strSQLu = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData"
                + " From (Select Distinct EG.Id, EG.Title, EG.Description,EG.AllowAutoeval"
                + " FROM EvalGroup As EG "
                + " INNER JOIN Participation As PT"
                + " ON (PT.UserParticipantId=@UserId And PT.UR=1 AND EG.EvalId=@EvalId AND EG.Id = PT.EvalGroupId)) as E"
                + " INNER JOIN Participation as P ON P.EvalGroupId=E.Id Order By E.Title, E.Id, P.Id";

            OleDbCommand cm = new OleDbCommand("", Manager.Connection, Manager.Transaction);

            // OleDb binds parameters by position, not by name, so @UserId is added before @EvalId
            // to match their order in strSQLu; the unfiltered query uses only @EvalId.
            if (!Util.IsNullOrBlank(UserId))
            {
                strSQL = strSQLu;
                cm.Parameters.AddWithValue("@UserId", UserId);
            }

            cm.Parameters.AddWithValue("@EvalId", EvalId);
            cm.CommandText = strSQL;
            cm.CommandType = CommandType.Text;
            SafeDataReader rd = new SafeDataReader(cm.ExecuteReader());

            #endregion

            string avfsDenegSQL = "Select EG.Id As EGId, D.AVFId FROM EvalGroup As EG "
            + "LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) "
            + "Order By EG.Title, EG.Id, D.AVFId";

            // In this variant the EvalId test is in the derived table's WHERE clause, so only this
            // evaluation's matching groups come back. It keeps the title-then-id order of strSQLu
            // so the two readers stay aligned.
            string avfsDenegSQLU = "Select EG.Id As EGId, D.AVFId "
            + "FROM (Select Distinct E.Title, E.Id From EvalGroup as E, Participation as P"
            + " Where (P.UserParticipantId=@UserId And P.UR=1 "
            + " AND P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG "
            + "LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId "
            + "Order By EG.Title, EG.Id, D.AVFId";

            OleDbCommand cmi = new OleDbCommand("", Manager.Connection, Manager.Transaction);

            // Parameters are added in placeholder order as above: the user first, then EvalId.
            if (!Util.IsNullOrBlank(UserId))
            {
                avfsDenegSQL = avfsDenegSQLU;
                cmi.Parameters.AddWithValue("@UserId", UserId);
            }

            cmi.Parameters.AddWithValue("@EvalId", EvalId);
            cmi.CommandText = avfsDenegSQL;
            cmi.CommandType = CommandType.Text;
            SafeDataReader rdi = new SafeDataReader(cmi.ExecuteReader());
            bool has_dana = rdi.Read();

            EvalGroupData evg = null;

            #region Recorrido resultado
            // With a UserId, this path is also taken when the user has no UR 1 participation in
            // the evaluation.
            if (!rd.Read())
            {
                Notas = null;
                return evgs.ToArray();
            }

            evg = new EvalGroupData();
            evg.Id = rd.GetString("Id");
            evg.Title = rd.GetString("Title");
            evg.Description = rd.GetString("Description");
            evg.AllowAutoeval = rd.GetBoolean("AllowAutoeval");
            pdata = new List<ParticipationData>();
            dnialist = new List<DeniedAVFData>();
            string last_pid = String.Empty;
            string last_avfd_id = String.Empty;

            do
            {
                if (evg.Id != rd.GetString("Id"))
                {
                    evg.Participations = pdata.ToArray();
                    last_avfd_id = String.Empty;
                    found = false;
                    while (has_dana)
                    {
                        string pgid = rdi.GetString("EGId");

                        if (!found && pgid == evg.Id) found = true;
                        if (found)
                        {
                            if (pgid != evg.Id) break;
                            string davfid = rdi.GetString("AVFId");
                            if (!String.IsNullOrEmpty(davfid))
                            {
                                if (davfid != last_avfd_id)
                                {
                                    DeniedAVFData dnd = new DeniedAVFData();
                                    dnd.EvalGroupDenied = true;
                                    dnd.ObjectId = pgid;
                                    dnd.AVFId = davfid;
                                    dnialist.Add(dnd);
                                    last_avfd_id = davfid;
                                }
                            }
                        }
                        has_dana = rdi.Read();
                    }
                    evg.DeniedAVFs = dnialist.ToArray();
                    evgs.Add(evg);
                    evg = new EvalGroupData();
                    evg.Id = rd.GetString("Id");
                    evg.Title = rd.GetString("Title");
                    evg.Description = rd.GetString("Description");
                    evg.AllowAutoeval = rd.GetBoolean("AllowAutoeval");
                    pdata = new List<ParticipationData>();
                    dnialist = new List<DeniedAVFData>();
                }

                ParticipationData pd = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(rd.DataReader,
                    rd.GetOrdinal("PData")));
                //De Participation reparte
                if (last_pid != pd.Id)
                {
                    last_pid = pd.Id;
                    pdata.Add(pd);
                }
            } while (rd.Read());

            // Finishes the last group with the same denied-AVF scan as inside the loop.
            evg.Participations = pdata.ToArray();
            last_avfd_id = String.Empty;
            found = false;
            while (has_dana)
            {
                string pgid = rdi.GetString("EGId");

                if (!found && pgid == evg.Id) found = true;
                if (found)
                {
                    if (pgid != evg.Id) break;
                    string davfid = rdi.GetString("AVFId");
                    if (!String.IsNullOrEmpty(davfid))
                    {
                        if (davfid != last_avfd_id)
                        {
                            DeniedAVFData dnd = new DeniedAVFData();
                            dnd.EvalGroupDenied = true;
                            dnd.ObjectId = pgid;
                            dnd.AVFId = davfid;
                            dnialist.Add(dnd);
                            last_avfd_id = davfid;
                        }
                    }
                }
                has_dana = rdi.Read();
            }
            evg.DeniedAVFs = dnialist.ToArray();
            evgs.Add(evg);
            rd.Close();
            rdi.Close();

            List<AVFFRNTUseData> pdataList = new List<AVFFRNTUseData>();

            // A new command object is used for the score query, so the parameters added to the
            // earlier cmi do not carry over.
            cmi = new OleDbCommand("", Manager.Connection, Manager.Transaction);

            // Both score queries here accept P2.UR 1, 2 or 3 on the evaluator side, wider than the
            // other two methods, and neither excludes rows where evaluator equals evaluated.
            string strSQLa = "Select U.* From ((EvalGroup as E INNER JOIN Participation as P"
                + " ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId))"
                + " INNER JOIN AVFFRNTUse As U"
                + " ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3))) INNER JOIN Participation As P2 "
                + "ON(P2.EvalGroupId=U.EvalGroupId"
                //Autoevaluaciones pueden estar sesgadas
                    + " AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2 OR P2.UR=3))"
                    //También puede evaluarse a si mismo
                    + " OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId"
                    + " AND (P2.UR=0 OR P2.UR=3)))))"
                ;

            // strSQLb applies the same UR 1 group filter as strSQLu before joining participations
            // and scores.
            string strSQLb = "Select U.* From (((Select Distinct EG.Id From EvalGroup as EG, Participation as PT"
                + " Where PT.UserParticipantId=@UserId And PT.UR=1 AND PT.EvalGroupId=EG.Id AND EG.EvalId=@EvalId) As E"
                + " INNER JOIN Participation as P ON P.EvalGroupId=E.Id) INNER JOIN AVFFRNTUse As U"
                + " ON (P.Id=U.ParticipationId AND (P.UR =0 OR P.UR=3))) INNER JOIN Participation As P2 "
                + "ON (P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId"
                + " AND (P2.UR=1 OR P2.UR=2 OR P2.UR=3)) OR (U.EvaluatedId = P2.NonUserParticipantId"
                + " OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))"
                ;

            // A blank UserId selects the evaluation-wide query; otherwise the user filter applies.
            if (Util.IsNullOrBlank(UserId))
            {
                cmi.CommandText = strSQLa;
            }
            else
            {
                cmi.CommandText = strSQLb;
                // OleDb fills placeholders by position, so this value, added first, binds to
                // @UserId in strSQLb, and EvalId binds to @EvalId.
                cmi.Parameters.AddWithValue("@Userd", UserId);
            }

            cmi.Parameters.AddWithValue("@EvalId", EvalId);
            cmi.CommandType = CommandType.Text;
            rd = new SafeDataReader(cmi.ExecuteReader());
            AVFFRNTUseData avffrntuse = null;

            // EvaluationDate, EvaluatorComment and Order are not read here, so they keep their
            // default values in the returned rows.
            while (rd.Read())
            {
                avffrntuse = new AVFFRNTUseData();
                avffrntuse.AVFFRId = rd.GetString("AVFFRId");
                avffrntuse.AVFFRNTId = rd.GetString("AVFFRNTId");
                avffrntuse.AVFId = rd.GetString("AVFId");
                avffrntuse.ConcurrencyId = rd.GetInt32("ConcurrencyId");
                avffrntuse.EvalGroupId = rd.GetString("EvalGroupId");
                avffrntuse.EvaluatedId = rd.GetString("EvaluatedId");
                avffrntuse.EvaluatedCode = rd.GetString("EvaluatedCode");
                avffrntuse.EvaluatedName = rd.GetString("EvaluatedName");
                avffrntuse.EvaluatorId = rd.GetString("EvaluatorId");
                avffrntuse.EvaluatorCode = rd.GetString("EvaluatorCode");
                avffrntuse.EvaluatorName = rd.GetString("EvaluatorName");
                avffrntuse.Id = rd.GetString("Id");
                avffrntuse.NT = rd.GetFloat("NT");
                avffrntuse.ParticipationId = rd.GetString("ParticipationId");
                pdataList.Add(avffrntuse);
            }
            rd.Close();

            #endregion

            // Keeps one row per Id in first-seen order, removing the repeats from the P2 join as
            // the other methods do.
            var distinctList = from n in pdataList
                               group n by n.Id into grp 
                               select grp.First();

            Notas = distinctList.ToArray();
            return evgs.ToArray();
        }

        #endregion

    }



}

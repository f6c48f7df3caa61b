/*
 * Loads the evaluation groups of one evaluation for reports, each with its deserialized
 * participations and its denied AVF ids, plus the AVFFRNTUse note rows tied to those groups. Both
 * methods follow the same three-step path on Manager's shared connection and transaction. A
 * group/participation query and a denial query are read side by side; both are sorted by group
 * title then id, so one forward pass over each reader can attach denials to each group as it is
 * closed. A third query then fills the Notas out parameter, keeping one note per Id. A blank
 * UserId takes every group of the evaluation; otherwise only groups where that user holds a
 * matching UR value are taken, and the two methods differ in that filter and in which note columns
 * they read.
 */
using Csla;
using Csla.Data;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using Util = MineRex.Util;

namespace BusinessPA.DAL
{
    internal partial class DALAccess : IDALPA
    {
        /// <summary>
        /// Keeps groups where the given user has a participation with UR 0 or 3. Returns an empty
        /// array and sets Notas to null when the first query has no rows; otherwise Notas is an
        /// array, which may be empty. Its note query also joins a second Participation row per
        /// note, so a note can come back more than once before the final GroupBy.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForEvaluatedAVGRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
        {

            List<EvalGroupData> groups = new List<EvalGroupData>();
            // Per-group buffers, replaced with fresh lists each time a group is closed.
            List<ParticipationData> participations = null;
            List<DeniedAVFData> denieds = null;
            string query;
            System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand("", Manager.Connection, Manager.Transaction);

            if (Util.IsNullOrBlank(UserId))
            {
                // One row per group and participation, sorted by title, group id, then
                // participation id. The inner join drops groups that have no participations.
                query = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData From EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId) Order By E.Title, E.Id, P.Id";
            }
            else
            {
                // The Distinct subquery yields each qualifying group once, even when the user has
                // several matching participations in it. The outer join then brings back every
                // participation of those groups, not only the user's.
                query = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData From (Select Distinct EG.Id, EG.Title, EG.Description,EG.AllowAutoeval FROM EvalGroup As EG INNER JOIN Participation As PT ON (PT.UserParticipantId=@UserId And (PT.UR=0 OR PT.UR=3) AND EG.EvalId=@EvalId AND EG.Id = PT.EvalGroupId)) as E INNER JOIN Participation as P ON P.EvalGroupId=E.Id Order By E.Title, E.Id, P.Id";
                command.Parameters.AddWithValue("@UserId", UserId);

            }
            // OleDb binds parameters by position, not by name, so @UserId has to be added before
            // @EvalId to match their order in the query text.
            command.Parameters.AddWithValue("@EvalId", EvalId);
            command.CommandText = query;
            command.CommandType = System.Data.CommandType.Text;
            // This reader stays open while reader2 is opened, and the two are advanced in step
            // below.
            SafeDataReader reader = new SafeDataReader(command.ExecuteReader());

            System.Data.OleDb.OleDbCommand command2 = new System.Data.OleDb.OleDbCommand("", Manager.Connection, Manager.Transaction);

            string query2;
            if (Util.IsNullOrBlank(UserId))
            {
                // One row per group and denied AVF. The LEFT JOIN yields a row with a null AVFId
                // for a group with no denials. It uses the same Title, Id order as the first
                // query, so both readers meet the groups in the same sequence.
                query2 = "Select EG.Id As EGId, D.AVFId FROM EvalGroup As EG LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) Order By EG.Title, EG.Id, D.AVFId";
            }
            else
            {
                query2 = "Select EG.Id As EGId, D.AVFId FROM (Select Distinct E.Title, E.Id From EvalGroup as E, Participation as P Where (P.UserParticipantId=@UserId And (P.UR=0 OR P.UR=3) AND P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId Order By EG.Title, EG.Id, D.AVFId";
                command2.Parameters.AddWithValue("@UserId", UserId);
            }
            command2.Parameters.AddWithValue("@EvalId", EvalId);
            command2.CommandText = query2;
            command2.CommandType = System.Data.CommandType.Text;
            SafeDataReader reader2 = new SafeDataReader(command2.ExecuteReader());
            // reader2Reading tells whether reader2 has a current row. Reading it once here lets
            // each merge loop inspect a row before advancing, so a row that belongs to the next
            // group is left in place for that group.
            bool reader2Reading = reader2.Read();

            // Primer grupo
            EvalGroupData grp = null;
            if (!reader.Read())
            {
                Notas = null;
                return groups.ToArray();
            }

            // The first row opens the first group. The do-while below then handles this same row's
            // participation, so that participation is not lost.
            grp = new EvalGroupData();
            grp.Id = reader.GetString("Id");
            grp.Title = reader.GetString("Title");
            grp.Description = reader.GetString("Description");
            grp.AllowAutoeval = reader.GetBoolean("AllowAutoeval");

            participations = new List<ParticipationData>();
            denieds = new List<DeniedAVFData>();
                                                        
            // These hold the last id added, so a consecutive duplicate is dropped. This works only
            // because both queries sort by that id within a group.
            string actualParticipation = string.Empty;
            string actualDenied = string.Empty;

            do
            {
                // Cambio de grupo
                if (grp.Id != reader.GetString("Id"))
                {
                    // A new Id means the current row already belongs to the next group. The old
                    // group is closed first, and this row's participation is added after the new
                    // group is opened.
                    grp.Participations = participations.ToArray();

                    // Skip denieds from previous groups
                    actualDenied = string.Empty;
                    // added turns true at the first reader2 row of grp. Rows before it belong to
                    // groups the first reader never returned, such as groups with no
                    // participations, and are read past and discarded.
                    bool added = false;
                    while (reader2Reading == true)
                    {
                        string reader2GrpId = reader2.GetString("EGId");
                        if (added == false && reader2GrpId == grp.Id)
                        {
                            added = true;
                        }
                        if (added == true)
                        {
                            // Leaves the loop without reading, so this row stays current for the
                            // next group's merge.
                            if (reader2GrpId != grp.Id)
                                break;

                            string reader2AvfId = reader2.GetString("AVFId");
                            // SafeDataReader gives an empty string for a null column, so the LEFT
                            // JOIN's no-denial row adds nothing. Example: reader2 rows
                            // (A,x),(A,x),(A,y),(B,null) while closing A add x then y, skip the
                            // repeated x, and stop on (B,null).
                            if (!string.IsNullOrEmpty(reader2AvfId) && reader2AvfId != actualDenied)
                            {
                                DeniedAVFData deniedAVF = new DeniedAVFData();
                                deniedAVF.EvalGroupDenied = true;
                                deniedAVF.ObjectId = reader2GrpId;
                                deniedAVF.AVFId = reader2AvfId;
                                denieds.Add(deniedAVF);
                                actualDenied = reader2AvfId;
                            }

                        }
                        reader2Reading = reader2.Read();
                    }
                    grp.DeniedAVFs = denieds.ToArray();

                    groups.Add(grp);
                    grp = new EvalGroupData();
                    // The new group is filled from the current row, which is the first row of that
                    // group.
                    grp.Id = reader.GetString("Id");
                    grp.Title = reader.GetString("Title");
                    grp.Description = reader.GetString("Description");
                    grp.AllowAutoeval = reader.GetBoolean("AllowAutoeval");

                    participations = new List<ParticipationData>();
                    denieds = new List<DeniedAVFData>();

                                      
                }

                ParticipationData p;
                // PData is a long binary column. It is read whole and deserialized into a
                // ParticipationData. The cast requires the wrapped reader to be an
                // OleDbDataReader.
                p = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue((OleDbDataReader)reader.DataReader, reader.GetOrdinal("PData")));

                // Edge case: user could have 0 UR but be participating in two departments, so the same item would be added twice.
                // Participation Ids are the same
                if (actualParticipation != p.Id)
                {
                    actualParticipation = p.Id;
                    participations.Add(p);
                }
            } while (reader.Read());

            // No more grps, add the last one
            grp.Participations = participations.ToArray();

            // Skip denieds from previous groups
            actualDenied = string.Empty;
            // Same merge as in the loop, for the final group, which no change of Id closes. Any
            // reader2 rows after this group's rows are left unread when the reader is closed.
            bool added2 = false;
            while (reader2Reading == true)
            {
                string reader2GrpId = reader2.GetString("EGId");
                if (added2 == false && reader2GrpId == grp.Id)
                {
                    added2 = true;
                }
                if (added2 == true)
                {
                    if (reader2GrpId != grp.Id)
                        break;

                    string reader2AvfId = reader2.GetString("AVFId");
                    if (!string.IsNullOrEmpty(reader2AvfId) && reader2AvfId != actualDenied)
                    {
                        DeniedAVFData deniedAVF = new DeniedAVFData();
                        deniedAVF.EvalGroupDenied = true;
                        deniedAVF.ObjectId = reader2GrpId;
                        deniedAVF.AVFId = reader2AvfId;
                        denieds.Add(deniedAVF);
                        actualDenied = reader2AvfId;
                    }
                }
                reader2Reading = reader2.Read();
            }
            grp.DeniedAVFs = denieds.ToArray();
            groups.Add(grp);
            // Both readers are closed here, before the notes query runs on the same connection.
            reader.Close();
            reader2.Close();


            // Collects every note row, duplicates included, before they are reduced by Id.
            List<AVFFRNTUseData> listnotas = new List<AVFFRNTUseData>();

            command2 = new System.Data.OleDb.OleDbCommand("", Manager.Connection, Manager.Transaction);
            string query3;
            if (Util.IsNullOrBlank(UserId))
            {
                // Notes come from participations with UR 0 or 3 in the evaluation's groups. Each
                // note is then joined to every P2 row in its group that matches its evaluator (UR
                // 1 or 2) or its evaluated id. Each match yields one more copy: a note whose
                // evaluator and evaluated both match a P2 row comes back twice.
                query3 = "Select U.* From ((EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3))) INNER JOIN Participation As P2 ON(P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";
            }
            else
            {
                query3 = "Select U.* From (((Select Distinct EG.Id From EvalGroup as EG, Participation as PT Where PT.UserParticipantId=@UserId And (PT.UR=0 OR PT.UR=3) AND PT.EvalGroupId=EG.Id AND EG.EvalId=@EvalId) As E INNER JOIN Participation as P ON P.EvalGroupId=E.Id) INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR =0 OR P.UR=3))) INNER JOIN Participation As P2 ON (P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND (P2.UR=1 OR P2.UR=2)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";
                command2.Parameters.AddWithValue("@Userd", UserId);
            }
            command2.Parameters.AddWithValue("@EvalId", EvalId);
            command2.CommandText = query3;
            command2.CommandType = System.Data.CommandType.Text;
            // Reuses the reader variable for the notes result set.
            reader = new SafeDataReader(command2.ExecuteReader());
            AVFFRNTUseData nota = null;
            while (reader.Read())
            {
                nota = new AVFFRNTUseData();

                nota.AVFFRId = reader.GetString("AVFFRId");
                nota.AVFFRNTId = reader.GetString("AVFFRNTId");
                nota.AVFId = reader.GetString("AVFId");
                // ConcurrencyId is copied so the note can later be checked for concurrent changes.
                nota.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                nota.EvalGroupId = reader.GetString("EvalGroupId");
                nota.EvaluatedId = reader.GetString("EvaluatedId");
                nota.EvaluatedCode = reader.GetString("EvaluatedCode");
                nota.EvaluatedName = reader.GetString("EvaluatedName");
                nota.EvaluatorId = reader.GetString("EvaluatorId");
                nota.EvaluatorCode = reader.GetString("EvaluatorCode");
                nota.EvaluatorName = reader.GetString("EvaluatorName");
                nota.Id = reader.GetString("Id");
                nota.NT = reader.GetFloat("NT");
                nota.ParticipationId = reader.GetString("ParticipationId");

                listnotas.Add(nota);
            }
            reader.Close();

            // GroupBy keeps the order in which each Id is first seen, and First keeps that
            // earliest row. Rows with Ids n1,n2,n1 become n1,n2.
            var grouped = listnotas.GroupBy(n => n.Id).Select(grp2 => grp2.First());

            Notas = grouped.ToArray();

            return groups.ToArray();
        }

        /// <summary>
        /// Same flow as GetEvalGroupsForEvaluatedAVGRP, but groups qualify when the user holds any
        /// UR other than 0. The notes query has no second Participation join, and each note also
        /// carries EvaluationDate, EvaluatorComment and Order.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForNotesRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
        {
            List<EvalGroupData> groups = new List<EvalGroupData>();
            List<ParticipationData> participations = null;
            List<DeniedAVFData> denieds = null;
            string query;
            System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand("", Manager.Connection, Manager.Transaction);

            if (Util.IsNullOrBlank(UserId))
            {
                query = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData From EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId) Order By E.Title, E.Id, P.Id";
            }
            else
            {
                // The subquery filters on UR <> 0. The notes query further down still takes notes
                // only from participations with UR 0 or 3.
                query = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData From (Select Distinct EG.Id, EG.Title, EG.Description,EG.AllowAutoeval FROM EvalGroup As EG INNER JOIN Participation As PT ON (PT.UserParticipantId=@UserId And PT.UR <> 0 AND EG.EvalId=@EvalId AND EG.Id = PT.EvalGroupId)) as E INNER JOIN Participation as P ON P.EvalGroupId=E.Id Order By E.Title, E.Id, P.Id";
                command.Parameters.AddWithValue("@UserId", UserId);

            }
            command.Parameters.AddWithValue("@EvalId", EvalId);
            command.CommandText = query;
            command.CommandType = System.Data.CommandType.Text;
            SafeDataReader reader = new SafeDataReader(command.ExecuteReader());

            System.Data.OleDb.OleDbCommand command2 = new System.Data.OleDb.OleDbCommand("", Manager.Connection, Manager.Transaction);

            string query2;
            if (Util.IsNullOrBlank(UserId))
            {
                query2 = "Select EG.Id As EGId, D.AVFId FROM EvalGroup As EG LEFT JOIN DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) Order By EG.Title, EG.Id, D.AVFId";
            }
            else
            {
                // Uses the same user filter as the group query, so reader2 walks the same groups
                // in the same order as reader.
                query2 = "Select EG.Id As EGId, D.AVFId FROM (Select Distinct E.Title, E.Id From EvalGroup as E, Participation as P Where (P.UserParticipantId=@UserId And P.UR<>0 AND P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId Order By EG.Title, EG.Id, D.AVFId";
                command2.Parameters.AddWithValue("@UserId", UserId);
            }
            command2.Parameters.AddWithValue("@EvalId", EvalId);
            command2.CommandText = query2;
            command2.CommandType = System.Data.CommandType.Text;
            SafeDataReader reader2 = new SafeDataReader(command2.ExecuteReader());
            // Read once here so the merge loops can inspect a row before advancing.
            bool reader2Reading = reader2.Read();

            // Primer grupo
            EvalGroupData grp = null;
            // With no group rows, Notas is null rather than empty.
            if (!reader.Read())
            {
                Notas = null;
                return groups.ToArray();
            }

            grp = new EvalGroupData();
            grp.Id = reader.GetString("Id");
            grp.Title = reader.GetString("Title");
            grp.Description = reader.GetString("Description");
            grp.AllowAutoeval = reader.GetBoolean("AllowAutoeval");

            participations = new List<ParticipationData>();
            denieds = new List<DeniedAVFData>();

            string actualParticipation = string.Empty;
            string actualDenied = string.Empty;

            do
            {
                // Cambio de grupo
                if (grp.Id != reader.GetString("Id"))
                {
                    grp.Participations = participations.ToArray();

                    // Skip denieds from previous groups
                    actualDenied = string.Empty;
                    // Rows for groups before grp are skipped until the first row of grp is found.
                    bool added = false;
                    while (reader2Reading == true)
                    {
                        string reader2GrpId = reader2.GetString("EGId");
                        if (added == false && reader2GrpId == grp.Id)
                        {
                            added = true;
                        }
                        if (added == true)
                        {
                            // The next group's first row is left unread for the next merge.
                            if (reader2GrpId != grp.Id)
                                break;

                            string reader2AvfId = reader2.GetString("AVFId");
                            if (!string.IsNullOrEmpty(reader2AvfId) && reader2AvfId != actualDenied)
                            {
                                DeniedAVFData deniedAVF = new DeniedAVFData();
                                deniedAVF.EvalGroupDenied = true;
                                deniedAVF.ObjectId = reader2GrpId;
                                deniedAVF.AVFId = reader2AvfId;
                                denieds.Add(deniedAVF);
                                actualDenied = reader2AvfId;
                            }

                        }
                        reader2Reading = reader2.Read();
                    }
                    grp.DeniedAVFs = denieds.ToArray();

                    groups.Add(grp);
                    grp = new EvalGroupData();
                    grp.Id = reader.GetString("Id");
                    grp.Title = reader.GetString("Title");
                    grp.Description = reader.GetString("Description");
                    grp.AllowAutoeval = reader.GetBoolean("AllowAutoeval");

                    participations = new List<ParticipationData>();
                    denieds = new List<DeniedAVFData>();


                }

                ParticipationData p;
                // Participation data is read from the long binary PData column and deserialized.
                p = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue((OleDbDataReader)reader.DataReader, reader.GetOrdinal("PData")));

                // Edge case: user could have 0 UR but be participating in two departments, so the same item would be added twice.
                // Participation Ids are the same
                if (actualParticipation != p.Id)
                {
                    actualParticipation = p.Id;
                    participations.Add(p);
                }
            } while (reader.Read());

            // No more grps, add the last one
            grp.Participations = participations.ToArray();

            // Skip denieds from previous groups
            actualDenied = string.Empty;
            // Attaches denials to the last group, which no change of Id closes.
            bool added2 = false;
            while (reader2Reading == true)
            {
                string reader2GrpId = reader2.GetString("EGId");
                if (added2 == false && reader2GrpId == grp.Id)
                {
                    added2 = true;
                }
                if (added2 == true)
                {
                    if (reader2GrpId != grp.Id)
                        break;

                    string reader2AvfId = reader2.GetString("AVFId");
                    if (!string.IsNullOrEmpty(reader2AvfId) && reader2AvfId != actualDenied)
                    {
                        DeniedAVFData deniedAVF = new DeniedAVFData();
                        deniedAVF.EvalGroupDenied = true;
                        deniedAVF.ObjectId = reader2GrpId;
                        deniedAVF.AVFId = reader2AvfId;
                        denieds.Add(deniedAVF);
                        actualDenied = reader2AvfId;
                    }
                }
                reader2Reading = reader2.Read();
            }
            grp.DeniedAVFs = denieds.ToArray();
            groups.Add(grp);
            reader.Close();
            reader2.Close();


            List<AVFFRNTUseData> listnotas = new List<AVFFRNTUseData>();

            command2 = new System.Data.OleDb.OleDbCommand("", Manager.Connection, Manager.Transaction);
            string query3;
            if (Util.IsNullOrBlank(UserId))
            {
                // Without a second Participation join, a note appears once for each matching
                // participation row.
                query3 = "Select U.* From (EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3))";
            }
            else
            {
                // The Distinct subquery yields each group once, so the join to its participations
                // does not repeat them.
                query3 = "Select U.* From ((Select Distinct EG.Id From EvalGroup as EG, Participation as PT Where PT.UserParticipantId=@UserId AND PT.UR <> 0 AND PT.EvalGroupId=EG.Id AND EG.EvalId=@EvalId) As E INNER JOIN Participation as P ON P.EvalGroupId=E.Id) INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR =0 OR P.UR=3))";
                command2.Parameters.AddWithValue("@UserId", UserId);
            }
            command2.Parameters.AddWithValue("@EvalId", EvalId);
            command2.CommandText = query3;
            command2.CommandType = System.Data.CommandType.Text;
            reader = new SafeDataReader(command2.ExecuteReader());
            AVFFRNTUseData nota = null;

            while (reader.Read())
            {
                nota = new AVFFRNTUseData();

                nota.AVFFRId = reader.GetString("AVFFRId");
                nota.AVFFRNTId = reader.GetString("AVFFRNTId");
                nota.AVFId = reader.GetString("AVFId");
                nota.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                nota.EvalGroupId = reader.GetString("EvalGroupId");
                nota.EvaluatedId = reader.GetString("EvaluatedId");
                nota.EvaluatedCode = reader.GetString("EvaluatedCode");
                nota.EvaluatedName = reader.GetString("EvaluatedName");
                // ToLocalTime treats a value whose Kind is Unspecified as UTC and converts it to
                // local time.
                nota.EvaluationDate = reader.GetDateTime("EvaluationDate").ToLocalTime();
                // A null comment becomes an empty string. Otherwise the long binary column is read
                // whole and deserialized as a string.
                if (!reader.IsDBNull("EvaluatorComment"))
                {
                    byte[] evaluatorcommentd = Util.GetLongBinaryValue(reader.DataReader as OleDbDataReader, reader.GetOrdinal("EvaluatorComment"));
                    nota.EvaluatorComment = Util.DesserializeObject<string>(evaluatorcommentd);
                }
                else
                {
                    nota.EvaluatorComment = string.Empty;
                }
                nota.EvaluatorId = reader.GetString("EvaluatorId");
                nota.EvaluatorCode = reader.GetString("EvaluatorCode");
                nota.EvaluatorName = reader.GetString("EvaluatorName");
                nota.Id = reader.GetString("Id");
                nota.NT = reader.GetFloat("NT");
                // Order is read as a 16-bit integer, so the column must hold a value of that size.
                nota.Order = reader.GetInt16("Order");
                nota.ParticipationId = reader.GetString("ParticipationId");

                listnotas.Add(nota);
            }
            reader.Close();

            // Keeps the first row for each note Id, in the order the Ids first appear.
            var grouped = listnotas.GroupBy(n => n.Id).Select(grp2 => grp2.First());

            Notas = grouped.ToArray();

            return groups.ToArray();
        }

    }

}

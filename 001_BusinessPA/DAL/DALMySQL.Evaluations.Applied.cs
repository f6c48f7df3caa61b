/*
 * Reads and writes evaluation-related rows for the MySQL data layer, running commands on the
 * connection and transaction held by Manager. Settings are kept as one serialized blob; evaluation
 * groups, participations, denied AVFs and notes are built by reading ordered joined rows and
 * folding consecutive rows that share a key into one object. GetEvaluationAppliedData and
 * GetEvalGroupsDataForEvaluation each run a group/participation pass, a denied-AVF pass and a
 * notes pass in that order, closing each reader before the next query on the shared connection.
 * GetEvalComparisonChartData builds a list of numbered parameters for the chosen evaluations and
 * reuses it across four queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MineRex;
using System.Data;
using Csla.Data;
using MySql.Data.MySqlClient;
using Csla;
using BusinessPA.BusObjects;

namespace BusinessPA.DAL
{
    internal partial class DALMySQL : IDALPA, IDisposable
    {
        /// <summary>
        /// Stores the link row with ConcurrencyId one above the object's current value, so an
        /// object at 0 is written with 1; a null obj fails on the first property read.
        /// </summary>
        public void Insert_UserXGroup(BusObjects.UserXGroup obj)
        {
            MySqlCommand insertCommand = new MySqlCommand("Insert Into USER_X_GROUP (Id, USERId, USERGROUPId, ConcurrencyId) Values (@Id, @USERId, @USERGROUPId, @ConcurrencyId) ", Manager.Connection, Manager.Transaction);
            insertCommand.Parameters.AddWithValue("@Id", obj.Id);
            insertCommand.Parameters.AddWithValue("@USERId", obj.UserId);
            insertCommand.Parameters.AddWithValue("@USERGROUPId", obj.GroupId);
            insertCommand.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            // No affected row is treated as a failed save and raised as a plain Exception, which
            // also unwinds whatever the caller's transaction is doing.
            if (insertCommand.ExecuteNonQuery() == 0) { throw new Exception("Erro no salvamento das informações de atrubuição de papel a usuário."); }
        }


        /// <summary>
        /// Only the first row returned is read, and column 0 of "Select *" is taken as the
        /// serialized blob, so the Settings table's first column must be Data; an empty table
        /// yields null.
        /// </summary>
        public SettingsData Fetch_Settings()
        {
            SettingsData data = null;
            MySqlCommand cmd = new MySqlCommand("Select * From Settings", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());
            if (reader.Read())
            {
                data = Util.DesserializeObject<SettingsData>(Util.GetLongBinaryValue(reader.DataReader, 0));
            }

            reader.Close();
            return data;
        }

        /// <summary>
        /// The UPDATE has no WHERE, so every Settings row gets the same blob, and with no rows it
        /// silently changes nothing, so a row must exist first (see Insert_Settings). Only
        /// EmailRegModel and DontShowTrainningVideoTip are carried into the stored object.
        /// </summary>
        public void Update_Settings(Settings obj)
        {
            MySqlCommand cmd = new MySqlCommand("Update Settings Set `Data`=@Data", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            SettingsData data = new SettingsData() {
                EmailRegModel = obj.EmailRegModel,
                DontShowTrainningVideoTip = obj.DontShowTrainningVideoTip
            };

            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));

            cmd.ExecuteNonQuery();
        }


        /// <summary>
        /// Writes the same SettingsData shape as Update_Settings so Fetch_Settings can read either;
        /// each call adds another row, and Fetch_Settings only reads the first one returned.
        /// </summary>
        public void Insert_Settings(Settings obj)
        {
            MySqlCommand cmd = new MySqlCommand("Insert Into Settings (Data) Values(@Data)", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            SettingsData data = new SettingsData()
            {
                EmailRegModel = obj.EmailRegModel,
                DontShowTrainningVideoTip = obj.DontShowTrainningVideoTip
            };

            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Each row's blob is deserialized first and then ConcurrencyId and SCHADocId are
        /// overwritten from their columns, so the columns win over whatever the blob holds. Rows
        /// come back sorted by SCHAName; no rows gives an empty array.
        /// </summary>
        public SCHAData[] GetSCHAS()
        {
            List<SCHAData> schas = new List<SCHAData>();
            MySqlCommand cmd = new MySqlCommand("Select `Data`, SCHADocId, ConcurrencyId From SCHA ORDER BY SCHAName", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());
            while (reader.Read())
            {
                SCHAData s = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(reader.DataReader, reader.GetOrdinal("Data")));
                s.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                s.SCHADocId = reader.GetInt32("SCHADocId");
                schas.Add(s);
            }
            reader.Close();

            return schas.ToArray();
        }

        /// <summary>
        /// Runs three queries one after another on Manager's connection; each reader is closed
        /// before the next ExecuteReader because a MySQL connection allows only one open data
        /// reader. All three outputs are arrays built from lists, so they are empty, not null, when
        /// nothing matches.
        /// </summary>
        public void GetEvaluationAppliedData(string EvalId, out DeniedAVFData[] DeniedAVFs, out EvalGroupData[] EvalGroups, out AVFFRNTUseData[] Notes)
        {
            List<DeniedAVFData> deniedAVFs = new List<DeniedAVFData>();
            // The implicit inner join drops any DeniedAVF whose AVFId has no AVF row.
            // EvalGroupDenied is false here to mark evaluation-level denials, apart from the
            // group-level ones built from DeniedAVFEG below.
            MySqlCommand queryStatement = new MySqlCommand("Select D.*, A.Description, A.Meaning From DeniedAVF As D, AVF As A WHERE (D.ObjectId=@EvalId And D.AVFId=A.Id)", Manager.Connection, Manager.Transaction);
            queryStatement.Parameters.AddWithValue("@EvalId", EvalId);
            queryStatement.CommandType = CommandType.Text;

            SafeDataReader reader = new SafeDataReader(queryStatement.ExecuteReader());
            while (reader.Read())
            {
                DeniedAVFData denied = new DeniedAVFData();
                denied.EvalGroupDenied = false;
                denied.Id = reader.GetString("Id");
                denied.AVFId = reader.GetString("AVFId");
                denied.ObjectId = EvalId;
                denied.AVFDescription = reader.GetString("Description");
                denied.AVFMeaning = reader.GetString("Meaning");
                denied.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                deniedAVFs.Add(denied);
            }
            reader.Close();

            List<EvalGroupData> evalGroups = new List<EvalGroupData>();
            List<AVFFRNTUseData> evalNotes = new List<AVFFRNTUseData>();
            // Yields one row per group × participation × denied AVF; the LEFT JOIN keeps groups
            // with no denial (AVFId null), while groups with no participation are absent. Ordering
            // by E.Id then D.AVFId then P.Id keeps a group's rows together and each AVFId's rows
            // together: group G with P1, P2 denied A1, A2 gives (A1,P1), (A1,P2), (A2,P1),
            // (A2,P2).
            queryStatement = new MySqlCommand("Select E.Id, E.Title, E.Description,E.AllowAutoeval, D.AVFId, P.Data as PData From (EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) LEFT JOIN DeniedAVFEG As D ON E.Id = D.ObjectId Order By E.Title, E.Id, D.AVFId, P.Id", Manager.Connection, Manager.Transaction);
            queryStatement.Parameters.AddWithValue("@EvalId", EvalId);
            queryStatement.CommandType = CommandType.Text;
            reader = new SafeDataReader(queryStatement.ExecuteReader());
            EvalGroupData evalGroup = null;
            List<ParticipationData> participations = new List<ParticipationData>();
            List<DeniedAVFData> DeniedAvfs = new List<DeniedAVFData>();
            string evalGroupDeniedAVFId = string.Empty;
            string participationId = string.Empty;
            while (reader.Read())
            {
                // A change of group id closes the previous group by attaching its collected
                // participations and denials; on the first row there is nothing to close.
                if (evalGroup == null || evalGroup.Id != reader.GetString("Id"))
                {
                    if (evalGroup != null)
                    {
                        evalGroup.Participations = participations.ToArray();
                        evalGroup.DeniedAVFs = DeniedAvfs.ToArray();
                        evalGroups.Add(evalGroup);
                    }

                    evalGroup = new EvalGroupData();
                    evalGroup.Id = reader.GetString("Id");
                    evalGroup.Title = reader.GetString("Title");
                    evalGroup.Description = reader.GetString("Description");
                    evalGroup.AllowAutoeval = reader.GetBoolean("AllowAutoeval");
                    participations = new List<ParticipationData>();
                    DeniedAvfs = new List<DeniedAVFData>();
                    // Reset so the first AVFId of the new group counts as new even if it equals
                    // the last AVFId of the group before.
                    evalGroupDeniedAVFId = string.Empty;
                }

                // A new denied entry is made only when AVFId changes; in the example (A1,P2) is
                // skipped and (A2,P1) adds A2. SafeDataReader turns the LEFT JOIN's null into an
                // empty string, which the inner check then skips.
                if (string.IsNullOrEmpty(evalGroupDeniedAVFId) || evalGroupDeniedAVFId != reader.GetString("AVFId"))
                {
                    evalGroupDeniedAVFId = reader.GetString("AVFId");
                    if (!string.IsNullOrEmpty(evalGroupDeniedAVFId))
                    {
                        DeniedAVFData denied = new DeniedAVFData();
                        denied.EvalGroupDenied = true;
                        denied.AVFId = evalGroupDeniedAVFId;
                        DeniedAvfs.Add(denied);
                    }
                }

                // Participations repeat once per denied AVF, so both the last-seen id and a scan
                // of the list are checked: the scan catches the non-adjacent repeat, such as P1
                // coming back under A2 in the example.
                ParticipationData participation = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(reader.DataReader, reader.GetOrdinal("PData")));
                if (participationId != participation.Id && !participations.Exists(p => p.Id == participation.Id))
                {
                    participationId = participation.Id;
                    participations.Add(participation);
                }
            }
            reader.Close();

            // The last group is never closed inside the loop, since that only happens when a later
            // group's row arrives, so it is attached here.
            if (evalGroup != null)
            {
                evalGroup.Participations = participations.ToArray();
                evalGroup.DeniedAVFs = DeniedAvfs.ToArray();
                evalGroups.Add(evalGroup);
            }

            // Notes are joined through every participation of their group, so a note in a group
            // with three participations comes back three times; ordering by U.Id puts the copies
            // together and the noteId check keeps the first.
            queryStatement = new MySqlCommand("Select U.* From (EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) INNER JOIN AVFFRNTUse As U ON (E.Id=U.EvalGroupId) ORDER By U.Id", Manager.Connection, Manager.Transaction);
            queryStatement.Parameters.AddWithValue("@EvalId", EvalId);
            queryStatement.CommandType = CommandType.Text;
            reader = new SafeDataReader(queryStatement.ExecuteReader());

            string noteId = string.Empty;
            AVFFRNTUseData evalNote = null;
            while (reader.Read())
            {
                if (noteId != reader.GetString("Id"))
                {
                    evalNote = new AVFFRNTUseData();
                    evalNote.AVFFRId = reader.GetString("AVFFRId");
                    evalNote.AVFFRNTId = reader.GetString("AVFFRNTId");
                    evalNote.AVFId = reader.GetString("AVFId");
                    evalNote.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                    evalNote.EvalGroupId = reader.GetString("EvalGroupId");
                    evalNote.EvaluatedId = reader.GetString("EvaluatedId");
                    evalNote.EvaluatedCode = reader.GetString("EvaluatedCode");
                    evalNote.EvaluatedName = reader.GetString("EvaluatedName");
                    // ToLocalTime treats a value whose Kind is UTC or unspecified as UTC when
                    // converting.
                    evalNote.EvaluationDate = reader.GetDateTime("EvaluationDate").ToLocalTime();
                    // A null comment becomes an empty string; otherwise the blob is deserialized
                    // as a string.
                    if (!reader.IsDBNull("EvaluatorComment"))
                    {
                        byte[] bytes = Util.GetLongBinaryValue(reader.DataReader as MySqlDataReader, reader.GetOrdinal("EvaluatorComment"));
                        evalNote.EvaluatorComment = Util.DesserializeObject<string>(bytes);
                    }
                    else
                    {
                        evalNote.EvaluatorComment = string.Empty;
                    }
                    evalNote.EvaluatorId = reader.GetString("EvaluatorId");
                    evalNote.EvaluatorCode = reader.GetString("EvaluatorCode");
                    evalNote.EvaluatorName = reader.GetString("EvaluatorName");
                    evalNote.Id = reader.GetString("Id");
                    evalNote.NT = reader.GetFloat("NT");
                    evalNote.Order = reader.GetInt16("Order");
                    evalNote.ParticipationId = reader.GetString("ParticipationId");
                    evalNotes.Add(evalNote);
                    noteId = evalNote.Id;
                }
            }
            reader.Close();

            DeniedAVFs = deniedAVFs.ToArray();
            EvalGroups = evalGroups.ToArray();
            Notes = evalNotes.ToArray();
        }

        /// <summary>
        /// Returns only groups where the user gets UserRole 1 or 2; groups left at 0 are dropped.
        /// The denied-AVF rows are read on a second connection in step with the main reader,
        /// because both readers stay open at once. Notes returned are only those the user wrote as
        /// evaluator, across all groups of the evaluation.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsDataForEvaluation(string UserId, string EvalId, bool AllowAutoEval, out AVFFRNTUseData[] AVFFRNTUses)
        {
            //Grupos que poderão ser visualizados.
            List<EvalGroupData> evalGroups = new List<EvalGroupData>();
            List<ParticipationData> parts = null;
            List<DeniedAVFData> deniedAVFs = null;

            // Ordered by Title then Id so groups come in the same sequence as QueryStatement2; the
            // denied walk further down depends on both readers following that order.
            string QueryStatement = "Select EG.Id, EG.Title, EG.Description,EG.AllowAutoeval, P.Data as PData "
                                    + "From EvalGroup as EG INNER JOIN Participation as P ON (P.EvalGroupId=EG.Id And EG.EvalId=@EvalId) "
                                    + "Order By EG.Title, EG.Id, P.Id";
            // The DISTINCT subquery gives one row per group that has a participation, and the LEFT
            // JOIN adds a row with null AVFId for groups with no denial, so every group of the
            // main query appears here.
            string QueryStatement2 = "Select EG.Id As EGId, D.AVFId "
                                     + "FROM "
                                     + "(Select Distinct E.Title, E.Id "
                                     + "From EvalGroup as E, Participation as P Where ( P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId "
                                     + "Order By EG.Title, EG.Id, D.AVFId";

            MySqlCommand cmd = new MySqlCommand(QueryStatement, Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandType = CommandType.Text;
            SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());

            // A new connection is opened outside Manager.Transaction; CloseConnection makes
            // closing deniedReader also close this connection.
            MySqlCommand cmd2 = new MySqlCommand(QueryStatement2, new MySqlConnection(GetConnectionString()));
            cmd2.Connection.Open();
            cmd2.Parameters.AddWithValue("@EvalId", EvalId);
            cmd2.CommandType = CommandType.Text;
            SafeDataReader deniedReader = new SafeDataReader(cmd2.ExecuteReader(CommandBehavior.CloseConnection));


            // more means deniedReader sits on an unread row; it is advanced only while a kept
            // group is being closed.
            bool more = deniedReader.Read();

            EvalGroupData evalGroup = null;
            bool startDeniedQueue = false;

            // With no group rows the method returns an empty array but sets AVFFRNTUses to null
            // rather than an empty array, and skips the notes query.
            if (!reader.Read())
            {
                reader.Close();
                deniedReader.Close();
                AVFFRNTUses = null;
                return evalGroups.ToArray();
            }

            // The first group is seeded from the first row outside the loop; the do-while then
            // starts on this same row, so its participation is added in the loop's first pass.
            evalGroup = new EvalGroupData();
            evalGroup.Id = reader.GetString("Id");
            evalGroup.Title = reader.GetString("Title");
            evalGroup.Description = reader.GetString("Description");
            evalGroup.AllowAutoeval = reader.GetBoolean("AllowAutoeval");
            byte[] partData = Util.GetLongBinaryValue(reader.DataReader as MySqlDataReader, reader.GetOrdinal("PData"));
            ParticipationData participation = Util.DesserializeObject<ParticipationData>(partData);

            // A later participation of the same user in the group can overwrite this role. Role 2
            // needs the user's participation to be evaluated only, with AllowAutoEval, the group's
            // flag and the participation's flag all true.
            if (participation.UserParticipantId == UserId)
            {
                if (participation.IsEvaluated && !participation.IsAuxiliaryEvaluator && !participation.IsEvaluator)
                {
                    if (AllowAutoEval && evalGroup.AllowAutoeval && participation.AllowAutoeval)
                        evalGroup.UserRole = 2; //Usuário é o Avaliado (regra de Auto Avaliação)
                }
                else if (participation.IsAuxiliaryEvaluator || participation.IsEvaluator)
                {
                    evalGroup.UserRole = 1; //Usuário é avaliador (Atribuído).
                }
            }

            parts = new List<ParticipationData>();
            deniedAVFs = new List<DeniedAVFData>();

            string participationId = string.Empty;
            do
            {

                // Group change: the previous group is kept only when the user got a role in it; a
                // new group is started either way.
                if (evalGroup.Id != reader.GetString("Id"))
                {
                    if (evalGroup.UserRole > 0)
                    {
                        // An evaluator sees every evaluated participation of the group; a
                        // self-evaluating user sees only their own.
                        if (evalGroup.UserRole == 1)
                            evalGroup.Participations = parts.ToArray();
                        else
                            evalGroup.Participations = parts.Where(prt => prt.UserParticipantId == UserId).ToArray();

                        string evalGroupDeniedAVFId = string.Empty;
                        startDeniedQueue = false;
                        // Merge walk: rows of earlier groups that were dropped are skipped, this
                        // group's rows are collected, and the loop stops on the first row of a
                        // later group, leaving it current. With rows G1/A, G2/B, G2/C, G3/null,
                        // closing G2 skips G1/A, adds B and C, and stops at G3 with more still
                        // true.
                        while (more)
                        {
                            string evalGroupDeniedId = deniedReader.GetString("EGId");
                            if (!startDeniedQueue && evalGroupDeniedId == evalGroup.Id) { startDeniedQueue = true; }
                            if (startDeniedQueue)
                            {
                                if (evalGroupDeniedId != evalGroup.Id) { break; }

                                string avfId = deniedReader.GetString("AVFId");
                                // Rows are ordered by AVFId, so comparing with the last id added
                                // removes repeats; the empty id from the LEFT JOIN's null is
                                // skipped.
                                if (!string.IsNullOrEmpty(avfId) && avfId != evalGroupDeniedAVFId)
                                {//Modo barato de eliminar repetições de AVFId
                                    DeniedAVFData denied = new DeniedAVFData();
                                    denied.EvalGroupDenied = true;
                                    denied.ObjectId = evalGroupDeniedId;
                                    denied.AVFId = avfId;
                                    deniedAVFs.Add(denied);
                                    evalGroupDeniedAVFId = avfId;
                                }
                            }

                            more = deniedReader.Read();
                        }
                        evalGroup.DeniedAVFs = deniedAVFs.ToArray();
                        evalGroups.Add(evalGroup);
                    }

                    evalGroup = new EvalGroupData();
                    evalGroup.Id = reader.GetString("Id");
                    evalGroup.Title = reader.GetString("Title");
                    evalGroup.Description = reader.GetString("Description");
                    evalGroup.AllowAutoeval = reader.GetBoolean("AllowAutoeval");
                    parts = new List<ParticipationData>();
                    deniedAVFs = new List<DeniedAVFData>();
                }

                partData = Util.GetLongBinaryValue(reader.DataReader as MySqlDataReader, reader.GetOrdinal("PData"));
                participation = Util.DesserializeObject<ParticipationData>(partData);
                
                // The main query has one row per participation per group, so comparing with the
                // previous id is enough to skip repeats.
                if (participationId != participation.Id)
                {
                    participationId = participation.Id;
                    if (participation.UserParticipantId == UserId)
                    {
                        if (participation.IsEvaluated && !participation.IsAuxiliaryEvaluator && !participation.IsEvaluator)
                        {
                            if (AllowAutoEval && evalGroup.AllowAutoeval && participation.AllowAutoeval)
                                evalGroup.UserRole = 2; //Usuário é o Avaliado (regra de Auto Avaliação)
                        }
                        else if (participation.IsAuxiliaryEvaluator || participation.IsEvaluator)
                        {
                            evalGroup.UserRole = 1; //Usuário é avaliador (Atribuído).
                        }

                    }

                    // The role is checked on every participation, but only evaluated
                    // participations are kept in parts, so a user who is only an evaluator is not
                    // listed among them.
                    if (participation.IsEvaluated)
                        parts.Add(participation);
                }
            } while (reader.Read());
            reader.Close();

            // The last group is closed here the same way as in the loop, continuing the denied
            // walk from where it stopped.
            if (evalGroup.UserRole > 0)
            {
                if (evalGroup.UserRole == 1)
                    evalGroup.Participations = parts.ToArray();
                else
                    evalGroup.Participations = parts.Where(prt => prt.UserParticipantId == UserId).ToArray();

                string evalGroupDeniedAVFId = string.Empty;
                startDeniedQueue = false;
                while (more)
                {
                    string evalGroupDeniedId = deniedReader.GetString("EGId");
                    if (!startDeniedQueue && evalGroupDeniedId == evalGroup.Id) { startDeniedQueue = true; }
                    if (startDeniedQueue)
                    {
                        if (evalGroupDeniedId != evalGroup.Id) { break; }

                        string avfId = deniedReader.GetString("AVFId");
                        if (!string.IsNullOrEmpty(avfId) && avfId != evalGroupDeniedAVFId)
                        {//Modo barato de eliminar repetições de AVFId
                            DeniedAVFData denied = new DeniedAVFData();
                            denied.EvalGroupDenied = true;
                            denied.ObjectId = evalGroupDeniedId;
                            denied.AVFId = avfId;
                            deniedAVFs.Add(denied);
                            evalGroupDeniedAVFId = avfId;
                        }
                    }

                    more = deniedReader.Read();
                }
                evalGroup.DeniedAVFs = deniedAVFs.ToArray();
                evalGroups.Add(evalGroup);
            }

            // Closing this reader also closes the second connection because of CloseConnection.
            deniedReader.Close();

            List<AVFFRNTUseData> evalNotes = new List<AVFFRNTUseData>();
            // Keeps only notes whose EvaluatorId is the user and whose participation belongs to a
            // group of this evaluation, including groups dropped above.
            QueryStatement = "Select U.* From (EvalGroup as E INNER JOIN Participation as P ON (E.EvalId=@EvalId AND P.EvalGroupId=E.Id)) INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId And U.EvaluatorId=@UserId) ORDER By U.Id";
            cmd = new MySqlCommand(QueryStatement, Manager.Connection, Manager.Transaction);

            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.Parameters.AddWithValue("@UserId", UserId);
            cmd.CommandType = CommandType.Text;

            reader = new SafeDataReader(cmd.ExecuteReader());
            string noteId = string.Empty;
            AVFFRNTUseData evalNote = null;
            while (reader.Read())
            {
                if (noteId != reader.GetString("Id"))
                {
                    evalNote = new AVFFRNTUseData();
                    evalNote.AVFFRId = reader.GetString("AVFFRId");
                    evalNote.AVFFRNTId = reader.GetString("AVFFRNTId");
                    evalNote.AVFId = reader.GetString("AVFId");
                    evalNote.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                    evalNote.EvalGroupId = reader.GetString("EvalGroupId");
                    evalNote.EvaluatedId = reader.GetString("EvaluatedId");
                    evalNote.EvaluatedCode = reader.GetString("EvaluatedCode");
                    evalNote.EvaluatedName = reader.GetString("EvaluatedName");
                    evalNote.EvaluationDate = reader.GetDateTime("EvaluationDate").ToLocalTime();
                    if (!reader.IsDBNull("EvaluatorComment"))
                    { 
                        byte[] bytes = Util.GetLongBinaryValue(reader.DataReader as MySqlDataReader, reader.GetOrdinal("EvaluatorComment"));
                        evalNote.EvaluatorComment = Util.DesserializeObject<string>(bytes);
                    }
                    else
                    {
                        evalNote.EvaluatorComment = string.Empty;
                    }
                    evalNote.EvaluatorId = reader.GetString("EvaluatorId");
                    evalNote.EvaluatorCode = reader.GetString("EvaluatorCode");
                    evalNote.EvaluatorName = reader.GetString("EvaluatorName");
                    evalNote.Id = reader.GetString("Id");
                    evalNote.NT = reader.GetFloat("NT");
                    evalNote.Order = reader.GetInt16("Order");
                    evalNote.ParticipationId = reader.GetString("ParticipationId");
                    evalNotes.Add(evalNote);
                    noteId = evalNote.Id;
                }
            }

            reader.Close();
            AVFFRNTUses = evalNotes.ToArray();
            
            return evalGroups.ToArray();
        }

        private static void AddComparisonEvalIdParameters(MySqlCommand cmd, List<string> evalIds)
        {
            for (int i = 0; i < evalIds.Count; i++)
            {
                cmd.Parameters.AddWithValue("@EvalId" + i, evalIds[i]);
            }
        }

        /// <summary>
        /// Returns null when Data is empty, no Eval row matches, or no averaged value is found;
        /// Fetch_CompanyInfo still runs first in those cases, and a null Data fails at Data.Length.
        /// </summary>
        public EvalComparisonChartData GetEvalComparisonChartData(string EvalId, string UserId, EVALData[] Data)
        {
            EvalComparisonChartData chartData = new EvalComparisonChartData();
            chartData.CompanyInfo = Fetch_CompanyInfo();
            SafeDataReader reader = null;
            try
            {
                StringBuilder query = new StringBuilder();
                string tmp = string.Empty;
                chartData.EvalIds = new List<string>();
                // For three evaluations the text becomes "@EvalId0,@EvalId1,@EvalId2," and the
                // trailing comma is cut next; only placeholder names go into the SQL, and the ids
                // go in as parameter values.
                for (int i = 0; i < Data.Length; i++)
                {
                    tmp = Data[i].Id;
                    query.Append("@EvalId" + i + ",");
                    chartData.EvalIds.Add(tmp);
                }
                tmp = query.ToString();
                if (!string.IsNullOrEmpty(tmp))
                {
                    tmp = tmp.Substring(0, tmp.Length - 1);
                }
                else
                {
                    return null;
                }

                MySqlCommand statmnt = new MySqlCommand("Select E.Data From Eval as E WHERE E.Id IN (" + tmp + ")", Manager.Connection, Manager.Transaction);
                statmnt.CommandType = CommandType.Text;
                AddComparisonEvalIdParameters(statmnt, chartData.EvalIds);
                reader = new SafeDataReader(statmnt.ExecuteReader());

                List<EVALData> evals = new List<EVALData>();
                while (reader.Read())
                {
                    EVALData eval = Util.DesserializeObject<EVALData>(Util.GetLongBinaryValue(reader.DataReader, 0));
                    evals.Add(eval);
                }
                reader.Close();

                if (evals.Count == 0)
                {
                    return null;
                }
                // Sorting by LastEditionDate means that when an AVF id appears in several
                // evaluations, the copy from the least recently edited one is the one kept below.
                evals = evals.OrderBy(o => o.LastEditionDate).ToList();
                //Atribuição de dados aos objetos
                List<AVFData> AVFs = new List<AVFData>();
                // HashSet.Add returns false for an id already present, so each AVF id is added to
                // AVFs only once.
                HashSet<string> idRegistry = new HashSet<string>();//Controla inserções únicas com base no ID do AVF
                for (int j = 0; j < evals.Count; j++)
                {
                    for (int k = 0; k < evals[j].SchemaData.AVFs.Length; k++)
                    {
                        if (idRegistry.Add(evals[j].SchemaData.AVFs[k].Id))
                        {//Resultado do .Add indica se o objeto foi, ou não, inserido no HashSet (não havia outro igual presente). 
                            //Um dos retornos possíveis é true, indicando que não havia outro igual.
                            AVFs.Add(evals[j].SchemaData.AVFs[k]);
                        }
                    }
                }
                chartData.AVFs = AVFs;

                // Evaluation-level denials for the chosen evaluations, read without descriptions
                // and handed back in chartData.
                statmnt = new MySqlCommand("Select D.Id, D.AVFId,D.ObjectId From DeniedAVF As D WHERE D.ObjectId IN (" + tmp + ")", Manager.Connection, Manager.Transaction);
                statmnt.CommandType = CommandType.Text;
                AddComparisonEvalIdParameters(statmnt, chartData.EvalIds);
                reader = new SafeDataReader(statmnt.ExecuteReader());

                chartData.DeniedAvfs = new List<DeniedAVFData>();
                while (reader.Read())
                {
                    DeniedAVFData denied = new DeniedAVFData();
                    denied.Id = reader.GetString("Id");
                    denied.AVFId = reader.GetString("AVFId");
                    denied.ObjectId = reader.GetString("ObjectId");
                    chartData.DeniedAvfs.Add(denied);
                }

                reader.Close();
                //Fim da atribuição de dados aos objetos

                statmnt = new MySqlCommand("Select Q.EvaluatedName, Q.EvaluatedCode, Q.EvaluatedId,Q.AVFId,Q.EvalId,Q.EvalTitle, Q.EvalRefStartDate,Q.ParticipationId, AVG(Q.NT) As AVGPrincNT "
                                                + "From (Select Distinct U.EvaluatedName, U.EvaluatedCode, U.EvaluatedId,U.AVFId,E.EvalId,E.Title As EvalTitle, E.RefStartDate As EvalRefStartDate, U.ParticipationId, U.NT, U.Id "
                                                + "FROM (Select EG.EvalId, EG.Id As EGId,EV.Title, EV.RefStartDate From EvalGroup As EG, EVAL As EV WHERE EV.Id IN (" + tmp + ") AND EG.EvalId = EV.Id) As E,"//Aqui estão os grupos de avaliação que pertencem a uma das avaliações escolhidas.
                                                + "(SELECT US.* FROM AVFFRNTUse As US where NOT Exists (Select DN.AVFId, DN.ObjectId FROM DeniedAVFEG As DN WHERE DN.ObjectId=US.EvalGroupId AND DN.AVFId = US.AVFId)) As U,"
                                                + "Participation As P, Participation As P2 WHERE "
                                                + "U.EvalGroupId = E.EGId AND (U.EvaluatorId=P.UserParticipantId AND P.UR=1 AND U.EvalGroupId = P.EvalGroupId) AND "//teste de avaliador principal
                                                + "(P2.EvalGroupId=E.EGId AND U.EvaluatedId=P2.UserParticipantId AND U.EvalGroupId = P2.EvalGroupId AND (P2.UR = 0 OR P2.UR = 3)) "//Teste do participante avaliado
                                        + ") AS Q GROUP BY Q.EvaluatedName, Q.EvaluatedCode, Q.EvaluatedId,Q.AVFId,Q.EvalId,Q.EvalTitle, Q.EvalRefStartDate,Q.ParticipationId ;", Manager.Connection, Manager.Transaction);
                // The query just built averages NT per evaluated person, AVF, evaluation and
                // participation: notes whose AVF is denied for their group in DeniedAVFEG are left
                // out, the evaluator must have a participation in the group with UR 1 and the
                // evaluated person one with UR 0 or 3. The inner DISTINCT includes U.Id, so two
                // notes with the same NT both count: NT 6 and 8 give AVGPrincNT 7.
                statmnt.CommandType = CommandType.Text;
                AddComparisonEvalIdParameters(statmnt, chartData.EvalIds);
                reader = new SafeDataReader(statmnt.ExecuteReader());

                chartData.Values = new List<EvalComparisonValue>();
                while (reader.Read())
                {
                    EvalComparisonValue val = new EvalComparisonValue();
                    val.EvalId = reader.GetString("EvalId");
                    val.EvalTitle = reader.GetString("EvalTitle");
                    // SafeDataReader returns DateTime.MinValue for a null column; that value
                    // equals new DateTime(), so both null and zero dates end up as new DateTime()
                    // without local conversion.
                    DateTime? dtRef = reader.GetDateTime("EvalRefStartDate");
                    if (dtRef.HasValue)
                    {
                        if (dtRef.Value == new DateTime())
                            dtRef = null;
                    }
                    val.EvalRefStartDate = (dtRef.HasValue ? dtRef.Value.ToLocalTime() : new DateTime());
                    val.EvaluatedId = reader.GetString("EvaluatedId");
                    val.EvaluatedCode = reader.GetString("EvaluatedCode");
                    val.EvaluatedName = reader.GetString("EvaluatedName");
                    val.AVFId = reader.GetString("AVFId");
                    // AVG comes back as a double and is narrowed to float.
                    val.AVGPrincNT = (float)reader.GetDouble("AVGPrincNT");
                    chartData.Values.Add(val);
                }
                reader.Close();

                if (chartData.Values.Count == 0)
                {
                    return null;
                }
                //Substitui da coluna AVFId, para Description
                var valuesResult = chartData.Values.Join(chartData.AVFs, v => v.AVFId, av => av.Id, (v, av) => new { value = v, Description = av.Description });
                chartData.Values = valuesResult.Select(o => { o.value.AVFDescription = o.Description; return o.value; }).ToList();

                reader.Close();
            }
            finally
            {
                // Only the last reader assigned is tracked; this closes it if an exception left it
                // open, while the early returns happen after it was already closed.
                if ((reader != null) && !reader.IsClosed)
                {
                    reader.Close();
                }
            }

            return chartData;
        }

        /// <summary>
        /// Returns distinct evaluations, sorted by title, in which the user has a participation
        /// with UR above 0, that are not suspended and whose dates include today; only Id, Title
        /// and ConcurrencyId are filled.
        /// </summary>
        public EVALData[] GetEvaluationsForUser(string UserId)
        {
            //This method simply returns the ID and / or the Title of a Evaluation
            //The main propose is to allow the caller to get all the evaluations founded in the persistence layer to which the passed in user as an participant.
            List <EVALData> result = new List<EVALData>();
            MySqlCommand selectCmd;
            SafeDataReader reader;
            EVALData eval;

            // DATEDIFF(a, b) counts days from b to a, so the start test passes when today is on or
            // after StartDate and the end test when EndDate is on or after today; a null date
            // passes its test. A start of tomorrow gives DATEDIFF = -1 and excludes the
            // evaluation.
            selectCmd = new MySqlCommand("Select Distinct E.Id, E.Title, E.ConcurrencyId From EVAL as E, EvalGroup as EG, Participation as P WHERE P.UserParticipantId=@UserId And P.UR > 0 And P.EvalGroupId=EG.Id And EG.EvalId=E.Id And E.Suspended=false And ((IF(E.StartDate is null,true, false) OR DateDiff(@UTCDate, IF(E.StartDate is null, @UTCDate, E.StartDate)) >=0) AND (IF(E.EndDate is null,true, false) OR DateDiff(IF(E.EndDate is null, @UTCDate, E.EndDate), @UTCDate) >=0)) Order By E.Title", Manager.Connection, Manager.Transaction);
            selectCmd.CommandType = CommandType.Text;
            selectCmd.Parameters.AddWithValue("@UserId", UserId);
            // Local midnight converted to UTC: at UTC-3 it becomes 03:00 UTC on the same day,
            // while at UTC+2 it becomes 22:00 UTC on the previous day, so the day comparisons then
            // use the previous calendar date.
            selectCmd.Parameters.AddWithValue("@UTCDate", DateTime.Now.Date.ToUniversalTime());

            reader = new SafeDataReader(selectCmd.ExecuteReader());
            eval = null;
            while (reader.Read())
            {
                eval = new EVALData();
                eval.Id = reader.GetString("Id");
                eval.Title = reader.GetString("Title");
                eval.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                result.Add(eval);
            }
            reader.Close();

            return result.ToArray();
        }
    }
}

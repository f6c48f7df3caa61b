/*
 * Builds report and evaluation-screen data from an OLE DB database inside the open connection and
 * transaction held by Manager. The evaluation loader walks two readers in step, one over groups
 * and participations and one over group-level denied AVF rows. Both are sorted by group title and
 * id, so a group's rows line up in each. The report builders all follow one order: company info,
 * then the evaluation, a registration name override, denied AVF infos, and finally group data with
 * its notes. The comparison chart binds a list of evaluation ids as numbered parameters into three
 * queries run one after another.
 */
using System;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Data.OleDb;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Csla;
using Csla.Data;

namespace BusinessPA.DAL
{
    partial class DALAccess:IDALPA, IDisposable
    {
        /// <summary>
        /// Returns the groups of one evaluation where UserId has a role and fills AVFFRNTUses with
        /// that user's use rows. Groups where the user has no role are left out. An evaluator gets
        /// every evaluated participation in the group; an evaluated user gets only their own. When
        /// the evaluation has no group with a participation, the result is an empty array and
        /// AVFFRNTUses is null rather than empty.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsDataForEvaluation(string UserId, string EvalId, bool AllowAutoEval, out AVFFRNTUseData[] AVFFRNTUses)
        {
            List<EvalGroupData> EvalGroupDatas = new List<EvalGroupData>();
            List<ParticipationData> Participations = null;
            List<DeniedAVFData> DeniedAVFs = null;

            // Rows come one per participation, sorted by group title, then group id, then
            // participation id. A change of Id therefore marks the start of the next group, and
            // repeated rows for one participation sit next to each other.
            string query = "Select EG.Id, EG.Title, EG.Description,EG.AllowAutoeval, P.Data as PData From EvalGroup as EG INNER JOIN Participation as P ON (P.EvalGroupId=EG.Id And EG.EvalId=@EvalId) Order By EG.Title, EG.Id, P.Id";
            // The inner select keeps only groups that have a participation, so its groups are the
            // same as the first query's. The left join gives each group at least one row, with an
            // empty AVFId when nothing is denied. The shared sort order is what lets the loop
            // below walk this reader forward only.
            string query2 = "Select EG.Id As EGId, D.AVFId FROM (Select Distinct E.Title, E.Id From EvalGroup as E, Participation as P Where ( P.EvalGroupId=E.Id AND E.EvalId=@EvalId)) As EG LEFT JOIN DeniedAVFEG As D ON EG.Id = D.ObjectId Order By EG.Title, EG.Id, D.AVFId";

            OleDbCommand command = new OleDbCommand(query, this.Manager.Connection, this.Manager.Transaction);
            command.Parameters.AddWithValue("@EvalId", EvalId);
            command.CommandType = CommandType.Text;
            SafeDataReader dataReader = new SafeDataReader(command.ExecuteReader());

            OleDbCommand command2 = new OleDbCommand(query2, this.Manager.Connection, this.Manager.Transaction);
            command2.Parameters.AddWithValue("@EvalId", EvalId);
            command2.CommandType = CommandType.Text;
            SafeDataReader dataReader2 = new SafeDataReader(command2.ExecuteReader());

            // b holds whether dataReader2 still has a current row. It is carried across groups, so
            // a row read but not used by one group is still the current row when the next group's
            // search starts.
            bool b = dataReader2.Read();
            EvalGroupData newEvalGroupData = null;
            bool grupoEncontrado = false;

            if (!dataReader.Read())
            {
                dataReader.Close();
                dataReader2.Close();
                AVFFRNTUses = null;
                return EvalGroupDatas.ToArray();
            }

            // Sets up the first group from the first row. The do loop below processes this same
            // row again: its Id matches, so nothing is flushed, and the empty lastPId lets the
            // participation and role check run on it once more.
            newEvalGroupData = new EvalGroupData();
            newEvalGroupData.Id = dataReader.GetString("Id");
            newEvalGroupData.Title = dataReader.GetString("Title");
            newEvalGroupData.Description = dataReader.GetString("Description");
            newEvalGroupData.AllowAutoeval = dataReader.GetBoolean("AllowAutoeval");
            byte[] bytes = MineRex.Util.GetLongBinaryValue(dataReader.DataReader, dataReader.GetOrdinal("PData"));
            ParticipationData newParticipationData = MineRex.Util.DesserializeObject<ParticipationData>(bytes);

            // The role is set only by rows whose participant is the requesting user. Evaluated
            // needs the AllowAutoEval argument, the group flag and the participation flag all
            // true. Evaluator needs either evaluator flag. A later matching row in the same group
            // overwrites an earlier role.
            if(newParticipationData.UserParticipantId == UserId)
            {
                if (newParticipationData.IsEvaluated && (!newParticipationData.IsAuxiliaryEvaluator && !newParticipationData.IsEvaluator))
                {
                    if (AllowAutoEval && newEvalGroupData.AllowAutoeval && newParticipationData.AllowAutoeval)
                    {
                        newEvalGroupData.UserRole = (byte)EvalGroupData.Roles.Evaluated;
                    }                       
                }
                else if (newParticipationData.IsAuxiliaryEvaluator || newParticipationData.IsEvaluator)
                {
                    newEvalGroupData.UserRole = (byte)EvalGroupData.Roles.Evaluator;
                }
            }

            Participations = new List<ParticipationData>();
            DeniedAVFs = new List<DeniedAVFData>();
            string lastPId = string.Empty; 

            // A do-while is used because the first row has already been read, so it must be
            // handled before Read is called again.
            do
            {
                // The group id changed, so the finished group is flushed. It is kept only if the
                // user got a role, which is a non-zero UserRole.
                if(newEvalGroupData.Id != dataReader.GetString("Id"))
                {
                   if (newEvalGroupData.UserRole > 0)
                   {
                        if (newEvalGroupData.UserRole == (byte)EvalGroupData.Roles.Evaluator)
                        {
                           newEvalGroupData.Participations = Participations.ToArray();
                           
                        }
                        else
                        {
                            // An evaluated user sees only their own participation. For example,
                            // with participations for users A, B and C and UserId = B, only B's
                            // entry is kept.
                            newEvalGroupData.Participations = Participations.Where(prt => prt.UserParticipantId == UserId).ToArray();
                        }

                        string lastDAVFId = string.Empty;
                       
                        // Searches dataReader2 for the first row of this group. Rows of groups
                        // that were dropped or not yet reached are read past, which is safe
                        // because both readers share the same group order.
                        grupoEncontrado = false;
                        while (b)
                        {
                            string EGId = dataReader2.GetString("EGId");
                            if (!grupoEncontrado)
                            {
                                if (EGId == newEvalGroupData.Id)
                                {
                                    grupoEncontrado = true;
                                }
                            }

                            if (grupoEncontrado)
                            {
                                // The first row of a different group ends this group's block. The
                                // loop breaks without reading, so that row stays current for the
                                // next search.
                                if (EGId != newEvalGroupData.Id)
                                {
                                    break;
                                }

                                string AVFId2 = dataReader2.GetString("AVFId");

                                // Empty AVFIds come from the left join on groups with nothing
                                // denied. Rows are sorted by AVFId, so comparing with lastDAVFId
                                // drops repeats that sit next to each other.
                                if (!string.IsNullOrEmpty(AVFId2) && AVFId2 != lastDAVFId)
                                {
                                    DeniedAVFData NewDeniedAVF = new DeniedAVFData();
                                    NewDeniedAVF.EvalGroupDenied = true;
                                    NewDeniedAVF.ObjectId = EGId;
                                    NewDeniedAVF.AVFId = AVFId2;

                                    DeniedAVFs.Add(NewDeniedAVF);
                                    lastDAVFId = AVFId2;
                                }
                            }

                            b = dataReader2.Read();
                        }


                        newEvalGroupData.DeniedAVFs = DeniedAVFs.ToArray();
                        EvalGroupDatas.Add(newEvalGroupData);
                    }

                    // Starts the next group from the current row. Fresh lists are needed because
                    // the arrays already handed to the finished group were copied from the old
                    // ones.
                    newEvalGroupData = new EvalGroupData();
                    newEvalGroupData.Id = dataReader.GetString("Id");
                    newEvalGroupData.Title = dataReader.GetString("Title");
                    newEvalGroupData.Description = dataReader.GetString("Description");
                    newEvalGroupData.AllowAutoeval = dataReader.GetBoolean("AllowAutoeval");

                    Participations = new List<ParticipationData>();
                    DeniedAVFs = new List<DeniedAVFData>();
                }

                bytes = MineRex.Util.GetLongBinaryValue(dataReader.DataReader, dataReader.GetOrdinal("PData"));
                newParticipationData = MineRex.Util.DesserializeObject<ParticipationData>(bytes);
                // Rows are sorted by participation id within a group, so this check handles each
                // participation once even if the join returned it more than once.
                if (lastPId != newParticipationData.Id)
                {
                    lastPId = newParticipationData.Id;
                    if (newParticipationData.UserParticipantId == UserId)
                    {
                        if (newParticipationData.IsEvaluated && (!newParticipationData.IsAuxiliaryEvaluator && !newParticipationData.IsEvaluator))
                        {
                            if (AllowAutoEval && newEvalGroupData.AllowAutoeval && newParticipationData.AllowAutoeval)
                            {
                                newEvalGroupData.UserRole = (byte)EvalGroupData.Roles.Evaluated;
                            }
                        }
                        else if (newParticipationData.IsAuxiliaryEvaluator || newParticipationData.IsEvaluator)
                        {
                            newEvalGroupData.UserRole = (byte)EvalGroupData.Roles.Evaluator;
                        }
                    }

                    // Only participations flagged as evaluated go into the list. Evaluator-only
                    // participations affect the role but are never returned.
                    if (newParticipationData.IsEvaluated)
                    {
                        Participations.Add(newParticipationData);
                    }
                }
            } while (dataReader.Read());
            dataReader.Close();

            // The loop ends without flushing the last group, so the same keep, filter and denied
            // AVF steps are repeated here for it.
            if (newEvalGroupData.UserRole > 0)
            {
                if(newEvalGroupData.UserRole == (byte)EvalGroupData.Roles.Evaluator)
                {
                   newEvalGroupData.Participations = Participations.ToArray();   
                }
                else
                {
                    newEvalGroupData.Participations = Participations.Where(prt => prt.UserParticipantId == UserId).ToArray();
                }

                string lastDAVFId = string.Empty;

                grupoEncontrado = false;
                while (b)
                {
                    string EGId = dataReader2.GetString("EGId");
                    if (!grupoEncontrado)
                    {
                        if (EGId == newEvalGroupData.Id)
                        {
                            grupoEncontrado = true;
                        }
                    }

                    if (grupoEncontrado)
                    {
                        if (EGId != newEvalGroupData.Id)
                        {
                            break;
                        }

                        string AVFId2 = dataReader2.GetString("AVFId");

                        if (!string.IsNullOrEmpty(AVFId2) && AVFId2 != lastDAVFId)
                        {
                            DeniedAVFData NewDeniedAVF = new DeniedAVFData();
                            NewDeniedAVF.EvalGroupDenied = true;
                            NewDeniedAVF.ObjectId = EGId;
                            NewDeniedAVF.AVFId = AVFId2;

                            DeniedAVFs.Add(NewDeniedAVF);
                            lastDAVFId = AVFId2;
                        }
                    }

                    b = dataReader2.Read();
                }


                newEvalGroupData.DeniedAVFs = DeniedAVFs.ToArray();
                EvalGroupDatas.Add(newEvalGroupData);
            }

            dataReader2.Close();

            List<AVFFRNTUseData> AVFFRNTUsesList = new List<AVFFRNTUseData>();

            // Collects use rows for this evaluation where the user is the evaluator, across all
            // groups and not only the kept ones. The sort by U.Id makes duplicate join rows for
            // one use sit next to each other.
            OleDbCommand command3 = new OleDbCommand("Select U.* From (EvalGroup as E INNER JOIN Participation as P ON (E.EvalId=@EvalId AND P.EvalGroupId=E.Id)) INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId And U.EvaluatorId=@UserId) ORDER By U.Id", this.Manager.Connection, this.Manager.Transaction);
            command3.Parameters.AddWithValue("@EvalId", EvalId);
            command3.Parameters.AddWithValue("@UserId", UserId);
            command3.CommandType = CommandType.Text;
            dataReader = new SafeDataReader(command3.ExecuteReader());

            string stLastId = string.Empty;

            AVFFRNTUseData newAVFFRNTUse = null;

            while (dataReader.Read())
            {
                // A row whose Id equals the previous one is a duplicate from the join and is
                // skipped.
                if (stLastId != dataReader.GetString("Id"))
                {
                    newAVFFRNTUse = new AVFFRNTUseData();

                    newAVFFRNTUse.AVFFRId = dataReader.GetString("AVFFRId");
                    newAVFFRNTUse.AVFFRNTId = dataReader.GetString("AVFFRNTId");
                    newAVFFRNTUse.AVFId = dataReader.GetString("AVFId");
                    newAVFFRNTUse.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
                    newAVFFRNTUse.EvalGroupId = dataReader.GetString("EvalGroupId");
                    newAVFFRNTUse.EvaluatedId = dataReader.GetString("EvaluatedId");
                    newAVFFRNTUse.EvaluatedCode = dataReader.GetString("EvaluatedCode");
                    newAVFFRNTUse.EvaluatedName = dataReader.GetString("EvaluatedName");
                    // ToLocalTime treats a date of unspecified kind as UTC, so the stored value is
                    // shifted by the local offset.
                    newAVFFRNTUse.EvaluationDate = dataReader.GetDateTime("EvaluationDate").ToLocalTime();
                    // An empty comment column becomes an empty string. Otherwise the column holds
                    // serialized bytes that are decoded into a string.
                    if (!dataReader.IsDBNull("EvaluatorComment"))
                    {
                        bytes = MineRex.Util.GetLongBinaryValue((dataReader.DataReader as OleDbDataReader), dataReader.GetOrdinal("EvaluatorComment"));
                        newAVFFRNTUse.EvaluatorComment = MineRex.Util.DesserializeObject<string>(bytes);
                    }
                    else
                    {
                        newAVFFRNTUse.EvaluatorComment = string.Empty;
                    }
                    newAVFFRNTUse.EvaluatorId = dataReader.GetString("EvaluatorId");
                    newAVFFRNTUse.EvaluatorCode = dataReader.GetString("EvaluatorCode");
                    newAVFFRNTUse.EvaluatorName = dataReader.GetString("EvaluatorName");
                    newAVFFRNTUse.Id = dataReader.GetString("Id");
                    newAVFFRNTUse.NT = dataReader.GetFloat("NT");
                    newAVFFRNTUse.Order = dataReader.GetInt16("Order");
                    newAVFFRNTUse.ParticipationId = dataReader.GetString("ParticipationId");

                    AVFFRNTUsesList.Add(newAVFFRNTUse);
                    stLastId = newAVFFRNTUse.Id;
                }
            }
            dataReader.Close();
            AVFFRNTUses = AVFFRNTUsesList.ToArray();

            return EvalGroupDatas.ToArray();
        }

        /// <summary>
        /// Builds comparison chart data across the evaluations in Data. It returns null when Data
        /// is empty, when none of those ids exist, or when the average query gives no rows. Data
        /// itself must not be null, because its Length is read.
        /// </summary>
        public EvalComparisonChartData GetEvalComparisonChartData(string EvalId, string UserId, EVALData[] Data)
        {
            EvalComparisonChartData ecData = new EvalComparisonChartData();
            ecData.CompanyInfo = Fetch_CompanyInfo();
            SafeDataReader dataReader = null;

            try
            {
                OleDbCommand command;
                
                // Builds one numbered placeholder per evaluation. For example, two entries give
                // "@EvalId0,@EvalId1," and the trailing comma is cut off below. The ids are
                // collected in the same order for binding.
                StringBuilder stbEvalIds = new StringBuilder();
                string evalIds = string.Empty;

                ecData.EvalIds = new List<string>();
                for (int i = 0; i < Data.Length; i++)
                {
                    evalIds = Data[i].Id;
                    stbEvalIds.Append("@EvalId" + i + ",");
                    ecData.EvalIds.Add(evalIds);
                }

                evalIds = stbEvalIds.ToString();
                if (!string.IsNullOrEmpty(evalIds))
                {
                    evalIds = evalIds.Substring(0,evalIds.Length-1);
                }
                else
                {
                    return null;
                }

                // The id list is built only from numbered placeholder names and never from the id
                // values, which are bound by AddEvalIdParameters.
                string query2 = "Select E.Data From Eval as E WHERE E.Id IN (" + evalIds + ")";
                command = new OleDbCommand(query2, this.Manager.Connection, this.Manager.Transaction);
                command.CommandType = CommandType.Text;
                // OLE DB binds parameters by position, so values are added in the same order as
                // the placeholders in the IN list.
                AddEvalIdParameters(command, ecData.EvalIds);

                dataReader = new SafeDataReader(command.ExecuteReader());

                List<EVALData> evalDatas = new List<EVALData>();


                EVALData eData;
                while (dataReader.Read())
                {
                    // The only selected column is the serialized evaluation, read by ordinal 0.
                    byte[] bytes = MineRex.Util.GetLongBinaryValue(dataReader, 0);
                    eData = MineRex.Util.DesserializeObject<EVALData>(bytes);
                    evalDatas.Add(eData);
                }
                dataReader.Close();

                if (evalDatas.Count == 0)
                {
                    return null;
                }

                // Sorting by LastEditionDate before merging means that when two evaluations share
                // an AVF id, the AVF taken is the one from the evaluation edited earliest.
                evalDatas = evalDatas.OrderBy(o => o.LastEditionDate).ToList();

                List<AVFData> AVFs = new List<AVFData>();
                HashSet<string> hsAVFIds = new HashSet<string>();
                for (int i = 0; i < evalDatas.Count; i++)
                {
                    foreach (AVFData avf in evalDatas[i].SchemaData.AVFs)
                    {
                        // HashSet.Add returns false for an id already seen, so each AVF id appears
                        // once in AVFs, in first-seen order.
                        if (hsAVFIds.Add(avf.Id))
                        {
                            AVFs.Add(avf);
                        }
                    }
                }

                ecData.AVFs = AVFs;


                // Denied AVF rows are fetched for any of the chosen evaluations, using the same
                // placeholder list and parameter order.
                string query = "Select D.Id, D.AVFId,D.ObjectId From DeniedAVF As D WHERE D.ObjectId IN (" + evalIds + ")";

                command = new OleDbCommand(query, this.Manager.Connection, this.Manager.Transaction);
                command.CommandType = CommandType.Text;
                AddEvalIdParameters(command, ecData.EvalIds);

                dataReader = new SafeDataReader(command.ExecuteReader());

                ecData.DeniedAvfs = new List<DeniedAVFData>();

                while (dataReader.Read())
                {
                    DeniedAVFData dAVF = new DeniedAVFData();
                    dAVF.Id = dataReader.GetString("Id");
                    dAVF.AVFId = dataReader.GetString("AVFId");
                    dAVF.ObjectId = dataReader.GetString("ObjectId");
                    ecData.DeniedAvfs.Add(dAVF);
                }

                dataReader.Close();

                // Averages NT for each evaluated user, AVF, evaluation and participation. Use rows
                // are skipped when their AVF is denied for their group in DeniedAVFEG. The
                // evaluator must have a participation with UR=1 in the group, and the evaluated
                // user must have one with UR 0 or 3. The inner Distinct includes U.Id, so extra
                // rows from the joins do not change the average.
                string query3 = "Select Q.EvaluatedName, Q.EvaluatedCode, Q.EvaluatedId,Q.AVFId,Q.EvalId,Q.EvalTitle, Q.EvalRefStartDate,Q.ParticipationId, AVG(Q.NT) As AVGPrincNT From (Select Distinct U.EvaluatedName, U.EvaluatedCode, U.EvaluatedId,U.AVFId,E.EvalId,E.Title As EvalTitle, E.RefStartDate As EvalRefStartDate, U.ParticipationId, U.NT, U.Id FROM (Select EG.EvalId, EG.Id As EGId,EV.Title, EV.RefStartDate From EvalGroup As EG, EVAL As EV WHERE EV.Id IN (" + evalIds + ") AND EG.EvalId = EV.Id) As E,(SELECT US.* FROM AVFFRNTUse As US where NOT Exists (Select DN.AVFId, DN.ObjectId FROM DeniedAVFEG As DN WHERE DN.ObjectId=US.EvalGroupId AND DN.AVFId = US.AVFId)) As U,Participation As P, Participation As P2 WHERE U.EvalGroupId = E.EGId AND (U.EvaluatorId=P.UserParticipantId AND P.UR=1 AND U.EvalGroupId = P.EvalGroupId) AND (P2.EvalGroupId=E.EGId AND U.EvaluatedId=P2.UserParticipantId AND U.EvalGroupId = P2.EvalGroupId AND (P2.UR = 0 OR P2.UR = 3)) ) AS Q GROUP BY Q.EvaluatedName, Q.EvaluatedCode, Q.EvaluatedId,Q.AVFId,Q.EvalId,Q.EvalTitle, Q.EvalRefStartDate,Q.ParticipationId ;";

                command = new OleDbCommand(query3, this.Manager.Connection, this.Manager.Transaction);
                // The placeholders appear once in this query, so one set of parameters in list
                // order lines up with them.
                AddEvalIdParameters(command, ecData.EvalIds);
                dataReader = new SafeDataReader(command.ExecuteReader());

                ecData.Values = new List<EvalComparisonValue>();

                while (dataReader.Read())
                {
                    EvalComparisonValue ecv = new EvalComparisonValue();
                    ecv.EvalId = dataReader.GetString("EvalId");
                    ecv.EvalTitle = dataReader.GetString("EvalTitle");
                    DateTime? refStartDate = dataReader.GetDateTime("EvalRefStartDate");
                    // SafeDataReader gives a null date as default(DateTime). Keeping that value
                    // unconverted stops ToLocalTime from shifting an empty date by the time-zone
                    // offset.
                    if (refStartDate.HasValue && refStartDate.Value == default(DateTime))
                    {
                        refStartDate = null;
                    }
                    ecv.EvalRefStartDate = refStartDate.HasValue ? refStartDate.Value.ToLocalTime() : default(DateTime);
                    ecv.EvaluatedId = dataReader.GetString("EvaluatedId");
                    ecv.EvaluatedCode = dataReader.GetString("EvaluatedCode");
                    ecv.EvaluatedName = dataReader.GetString("EvaluatedName");
                    ecv.AVFId = dataReader.GetString("AVFId");
                    // The aggregate comes back as a double and is narrowed to float.
                    ecv.AVGPrincNT = (float)dataReader.GetDouble("AVGPrincNT");

                    ecData.Values.Add(ecv);
                }

                dataReader.Close();

                if (ecData.Values.Count == 0)
                {
                    return null;
                }

                // An inner join with the merged AVF list copies each AVF description onto its
                // value. Values whose AVFId is not in any chosen evaluation's schema are dropped,
                // so the list returned can be empty even after the count check above.
                ecData.Values = ecData.Values.Join(ecData.AVFs, v => v.AVFId, avf => avf.Id, (v, av) => new { value = v, Description = av.Description }).Select(o => { o.value.AVFDescription = o.Description; return o.value; }).ToList();

                dataReader.Close();
            }
            finally
            {
                // Runs on the early null returns and on exceptions too, and closes whichever
                // reader was opened last if it is still open.
                if (dataReader != null)
                {
                    if (!dataReader.IsClosed)
                    {
                        dataReader.Close();
                    }
                }
            }

            return ecData;
        }

        private static void AddEvalIdParameters(OleDbCommand command, IList<string> evalIds)
        {
            for (int i = 0; i < evalIds.Count; i++)
            {
                command.Parameters.AddWithValue("@EvalId" + i, evalIds[i] ?? string.Empty);
            }
        }

        /// <summary>
        /// Lists evaluations, sorted by title, where the user has a participation with UR above
        /// zero. Each evaluation must not be suspended and must be open today. A missing StartDate
        /// or EndDate leaves that side open.
        /// </summary>
        public EVALData[] GetEvaluationsForUser(string UserId)
        {
            // DateDiff counts in days, so a start date on or before today and an end date on or
            // after today both pass. The time of day is ignored.
            string query = "Select Distinct E.Id, E.Title, E.ConcurrencyId From EVAL as E, EvalGroup as EG, Participation as P WHERE P.UserParticipantId=@UserId And P.UR > 0 And P.EvalGroupId=EG.Id And EG.EvalId=E.Id And E.Suspended=false And ((IIF(IsNull(E.StartDate),true, false) OR DateDiff('d',IIF(IsNull(E.StartDate), @UTCDate, E.StartDate), @UTCDate) >=0) AND (IIF(IsNull(E.EndDate),true, false) OR DateDiff('d',@UTCDate,IIF(IsNull(E.EndDate), @UTCDate, E.EndDate)) >=0)) Order By E.Title";

            List<EVALData> EVALDatas = new List<EVALData>();
            OleDbCommand command = new OleDbCommand(query, this.Manager.Connection, this.Manager.Transaction);
            command.Parameters.AddWithValue("@UserId", UserId);
            // The value is the start of today in local time, converted to UTC.
            command.Parameters.AddWithValue("@UTCDate", DateTime.Now.Date.ToUniversalTime());
            command.CommandType = CommandType.Text;
            SafeDataReader dataReader = new SafeDataReader(command.ExecuteReader());

            EVALData newEVAL = null;   
            while (dataReader.Read())
            {
                newEVAL = new EVALData();
                newEVAL.Id = dataReader.GetString("Id");
                newEVAL.Title = dataReader.GetString("Title");
                newEVAL.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");

                EVALDatas.Add(newEVAL);
            }
            dataReader.Close();
            return EVALDatas.ToArray();
        }

        /// <summary>
        /// A blank UserId lists every evaluation. Otherwise it lists only evaluations with
        /// Evtor_Rpts set where the user has a participation with UR other than zero. Distinct
        /// makes each evaluation appear once, even with several matching participations.
        /// </summary>
        public EVALData[] GetEvaluationsForEvaluatorReport(string UserId = "")
        {
            List<EVALData> EVALDatas = new List<EVALData>();
            OleDbCommand command = new OleDbCommand("", this.Manager.Connection, this.Manager.Transaction);
            if (MineRex.Util.IsNullOrBlank(UserId))
            {
                command.CommandText = "Select E.Id, E.Title From EVAL as E Order By E.Title";
            }
            else
            {
                command.CommandText = "Select E2.Id, E2.Title From (Select Distinct E.Id, E.Title, E.ConcurrencyId From EVAL as E, EvalGroup as EG, Participation as P WHERE P.UserParticipantId=@UserId And P.UR <> 0 And P.EvalGroupId=EG.Id And EG.EvalId=E.Id And E.Evtor_Rpts=True) As E2 Inner Join EVAL As E3 ON E2.Id=E3.Id Order By E2.Title";
                command.Parameters.AddWithValue("@UserId", UserId);
            }
            command.CommandType = CommandType.Text;
            SafeDataReader dataReader = new SafeDataReader(command.ExecuteReader());

            EVALData newEVAL = null;
            while (dataReader.Read())
            {
                newEVAL = new EVALData();
                newEVAL.Id = dataReader.GetString("Id");
                newEVAL.Title = dataReader.GetString("Title");

                EVALDatas.Add(newEVAL);
            }
            dataReader.Close();
            return EVALDatas.ToArray();
        }

        /// <summary>
        /// Counts the same set of evaluations that GetEvaluationsForEvaluatorReport lists for the
        /// same UserId.
        /// </summary>
        public int GetEvaluationCountForEvaluatorReport(string UserId = "")
        {
            int count = 0;
            OleDbCommand command = new OleDbCommand("", this.Manager.Connection, this.Manager.Transaction);
            if (MineRex.Util.IsNullOrBlank(UserId))
            {
                command.CommandText = "Select Count(E.Id) From EVAL as E";
            }
            else
            {
                command.CommandText = "Select Count(E2.Id) From (Select Distinct E.Id, E.Title, E.ConcurrencyId From EVAL as E, EvalGroup as EG, Participation as P WHERE P.UserParticipantId=@UserId And P.UR <> 0 And P.EvalGroupId=EG.Id And EG.EvalId=E.Id And E.Evtor_Rpts=True) As E2 Inner Join EVAL As E3 ON E2.Id=E3.Id";
                command.Parameters.AddWithValue("@UserId", UserId);
            }
            command.CommandType = CommandType.Text;
            SafeDataReader dataReader = new SafeDataReader(command.ExecuteReader());

            // The count query returns a single row, so the loop reads it once. If no row came
            // back, the count stays zero.
            while (dataReader.Read())
            {
                count = dataReader.GetInt32(0);
            }
            dataReader.Close();
            return count;
        }

        /// <summary>
        /// Report builders like this one fill company info and the evaluation first. The
        /// registration check reads Eval.SchemaData, so Fetch_EVAL must return an evaluation with
        /// schema data.
        /// </summary>
        public DiscRPData GetDiscRPData(string EvalId)
        {
            DiscRPData dRPData = new DiscRPData();
            dRPData.CompanyInfo = Fetch_CompanyInfo();
            dRPData.Eval = Fetch_EVAL(EvalId);
            BusinessPA.BusObjects.SCHARegistration reg = null;
            // When the schema requires registration and holds registration data, the registered
            // name takes the place of the company name on the report.
            if (dRPData.Eval.SchemaData.RegistrationRequired && dRPData.Eval.SchemaData.RegistrationData != null)
            {
                reg = MineRex.Util.DesserializeObject<BusinessPA.BusObjects.SCHARegistration>(dRPData.Eval.SchemaData.RegistrationData);
                dRPData.CompanyInfo.Company = reg.RegistrationName;
            }

            dRPData.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            // The group loader fills Notas through an out argument, so the notes are set in the
            // same call as the groups.
            dRPData.EvalgroupsData = GetEvalGroupsForDiscRP(EvalId, out dRPData.Notas);

            return dRPData;
        }

        public EvaluatedAVGChartData GetEvaluatedAVGChartData(string EvalId, string UserId)
        {
            EvaluatedAVGChartData avgChartData = new EvaluatedAVGChartData();
            avgChartData.CompanyInfo = Fetch_CompanyInfo();
            avgChartData.Eval = Fetch_EVAL(EvalId);
            BusinessPA.BusObjects.SCHARegistration reg = null;
            if (avgChartData.Eval.SchemaData.RegistrationRequired && avgChartData.Eval.SchemaData.RegistrationData != null)
            {
                reg = MineRex.Util.DesserializeObject<BusinessPA.BusObjects.SCHARegistration>(avgChartData.Eval.SchemaData.RegistrationData);
                avgChartData.CompanyInfo.Company = reg.RegistrationName;
            }

            avgChartData.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            // Notas must not be null when UserId is set, because its Length is read.
            avgChartData.EvalgroupsData = GetEvalGroupsForEvaluatedAVGChart(EvalId, UserId, out avgChartData.Notas);
            if (!MineRex.Util.IsNullOrBlank(UserId))
            {
                // The user's code and name are copied from the first note's evaluator fields, and
                // only if there is at least one note. Otherwise the user fields are left unset.
                if (avgChartData.Notas.Length > 0)
                {
                    avgChartData.UserCode = avgChartData.Notas[0].EvaluatorCode;
                    avgChartData.UserName = avgChartData.Notas[0].EvaluatorName;
                    avgChartData.UserId = UserId;
                }
            }

            return avgChartData;
        }

        public EvaluatedAVGRPData GetEvaluatedAVGRPData(string EvalId, string UserId)
        {
            EvaluatedAVGRPData rpData = new EvaluatedAVGRPData();
            rpData.CompanyInfo = Fetch_CompanyInfo();
            rpData.Eval = Fetch_EVAL(EvalId);
            BusinessPA.BusObjects.SCHARegistration reg = null;
            if (rpData.Eval.SchemaData.RegistrationRequired && rpData.Eval.SchemaData.RegistrationData != null)
            {
                reg = MineRex.Util.DesserializeObject<BusinessPA.BusObjects.SCHARegistration>(rpData.Eval.SchemaData.RegistrationData);
                rpData.CompanyInfo.Company = reg.RegistrationName;
            }
            rpData.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            // The notes are filled through the out argument and then read below to set the user
            // fields.
            rpData.EvalgroupsData = GetEvalGroupsForEvaluatedAVGRP(EvalId, UserId, out rpData.Notas);

            if (!MineRex.Util.IsNullOrBlank(UserId))
            {
                if (rpData.Notas.Length > 0)
                {
                    rpData.UserCode = rpData.Notas[0].EvaluatorCode;
                    rpData.UserName = rpData.Notas[0].EvaluatorName;
                    rpData.UserId = UserId;
                }
            }

            return rpData;
        }

        /// <summary>
        /// Works like the other report builders, but when UserId is set the user's details come
        /// from a note whose EvaluatorId matches UserId, not from the first note.
        /// </summary>
        public NotesRPData GetNotesRPData(string EvalId, string UserId)
        {
            NotesRPData notesRPData = new NotesRPData();
            notesRPData.CompanyInfo = Fetch_CompanyInfo();
            notesRPData.Eval = Fetch_EVAL(EvalId);
            BusinessPA.BusObjects.SCHARegistration reg = null;
            if (notesRPData.Eval.SchemaData.RegistrationRequired && notesRPData.Eval.SchemaData.RegistrationData != null)
            {
                reg = MineRex.Util.DesserializeObject<BusinessPA.BusObjects.SCHARegistration>(notesRPData.Eval.SchemaData.RegistrationData);
                notesRPData.CompanyInfo.Company = reg.RegistrationName;
            }

            notesRPData.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            notesRPData.EvalgroupsData = GetEvalGroupsForNotesRP(EvalId, UserId, out notesRPData.Notas);

            if (!MineRex.Util.IsNullOrBlank(UserId))
            {
                if (notesRPData.Notas.Length > 0)
                {
                    var query = from o in notesRPData.Notas where o.EvaluatorId == UserId select o;
                    AVFFRNTUseData a = query.FirstOrDefault();
                    // There are notes but none from this user as evaluator, so the whole report is
                    // returned as null instead of a report with no user details.
                    if (a == null)
                    {
                        return null;
                    }
                    notesRPData.UserCode = a.EvaluatorCode;
                    notesRPData.UserName = a.EvaluatorName;
                    notesRPData.UserId = UserId;
                }
            }

            return notesRPData;
        }

        public WarningsRPData GetWarningsRPData(string EvalId, string UserId)
        {
            WarningsRPData warningsRPData = new WarningsRPData();
            warningsRPData.CompanyInfo = Fetch_CompanyInfo();
            warningsRPData.Eval = Fetch_EVAL(EvalId);
            BusinessPA.BusObjects.SCHARegistration reg = null;
            if (warningsRPData.Eval.SchemaData.RegistrationRequired && warningsRPData.Eval.SchemaData.RegistrationData != null)
            {
                reg = MineRex.Util.DesserializeObject<BusinessPA.BusObjects.SCHARegistration>(warningsRPData.Eval.SchemaData.RegistrationData);
                warningsRPData.CompanyInfo.Company = reg.RegistrationName;
            }

            warningsRPData.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            // The out argument writes straight into the m_Notas field, and the user check below
            // reads it back through Notas.
            warningsRPData.EvalgroupsData = GetEvalGroupsForWarningsRP(EvalId, UserId, out warningsRPData.m_Notas);
            if (!MineRex.Util.IsNullOrBlank(UserId))
            {
                if (warningsRPData.Notas.Length > 0)
                {
                    warningsRPData.UserCode = warningsRPData.Notas[0].EvaluatorCode;
                    warningsRPData.UserName = warningsRPData.Notas[0].EvaluatorName;
                    warningsRPData.UserId = UserId;
                }
            }

            return warningsRPData;
        }

        /// <summary>
        /// Builds the evaluator report without any user filter: company info, the evaluation with
        /// the registration name override, denied AVF infos, then the group data and notes for the
        /// whole evaluation.
        /// </summary>
        public EvaluatorsDiscRPData GetEvaluatorsDiscRPData(string EvalId)
        {
            EvaluatorsDiscRPData eDiscRpData = new EvaluatorsDiscRPData();
            eDiscRpData.CompanyInfo = Fetch_CompanyInfo();
            eDiscRpData.Eval = Fetch_EVAL(EvalId);
            BusinessPA.BusObjects.SCHARegistration reg = null;
            if (eDiscRpData.Eval.SchemaData.RegistrationRequired && eDiscRpData.Eval.SchemaData.RegistrationData != null)
            {
                reg = MineRex.Util.DesserializeObject<BusinessPA.BusObjects.SCHARegistration>(eDiscRpData.Eval.SchemaData.RegistrationData);
                eDiscRpData.CompanyInfo.Company = reg.RegistrationName;
            }

            eDiscRpData.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            eDiscRpData.EvalgroupsData = GetEvalGroupsForEvaluatorsDiscRP(EvalId, out eDiscRpData.Notas);

            return eDiscRpData;
        }
    }
}

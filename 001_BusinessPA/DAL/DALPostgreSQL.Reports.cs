/*
 * Builds the data objects behind several evaluation reports from PostgreSQL. Each report builder
 * loads the company info and the evaluation, and shows the registration name as the company when
 * the evaluation's schema requires registration. It then attaches the denied AVF info and calls a
 * group loader that returns the eval groups and, through an out parameter, the notes. The two
 * loaders here read eval groups with their participations on the manager's connection. In step
 * with that, they read denied-AVF rows from a second connection, with both result sets sorted by
 * group title and then id. After closing both readers they run a notes query on the manager's
 * connection.
 */
using System;
using System.Data;
using System.Net.Sockets;
using System.Windows;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Csla;
using Csla.Data;
using MineRex;
using Npgsql;
using BusinessPA.BusObjects;

namespace BusinessPA.DAL
{
    /// <summary>
    /// Data access layer (DAL) object for PostgreSQL.
    /// </summary>
    internal partial class DALPostgreSQL : IDALPA, IDisposable
    {
        #region DiscRP
        /// <summary>
        /// Gathers everything the DiscRP report needs for one evaluation. It takes no user, so the
        /// notes cover every evaluator the loader's query admits.
        /// </summary>
        public DiscRPData GetDiscRPData(string EvalId)
        {
            DiscRPData data = new DiscRPData();
            // Company info is fetched first so that the registration name below can overwrite its
            // Company value.
            data.CompanyInfo = this.Fetch_CompanyInfo();
            data.Eval = Fetch_EVAL(EvalId);
            SCHARegistration objReg = null;
            // Both conditions must hold. If registration is required but no registration data is
            // stored, the company name from Fetch_CompanyInfo is kept.
            if (data.Eval.SchemaData.RegistrationRequired && data.Eval.SchemaData.RegistrationData != null)
            {
                objReg = Util.DesserializeObject<SCHARegistration>(data.Eval.SchemaData.RegistrationData);
                data.CompanyInfo.Company = objReg.RegistrationName;
            }
            data.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            // The loader fills data.Notas through its out parameter. It leaves it null when the
            // evaluation has no group with a participation.
            data.EvalgroupsData = GetEvalGroupsForDiscRP(EvalId, out data.Notas);
            return data ;
        }
        #endregion

        #region EvaluatedAVGChart
        /// <summary>
        /// Builds the data for the evaluated-average chart, optionally narrowed to one user. The
        /// groups and notes come from GetEvalGroupsForEvaluatedAVGChart.
        /// </summary>
        public EvaluatedAVGChartData GetEvaluatedAVGChartData(string EvalId, string UserId)
        {
            EvaluatedAVGChartData data = new EvaluatedAVGChartData();
            data.CompanyInfo = this.Fetch_CompanyInfo();
            data.Eval = Fetch_EVAL(EvalId);
            SCHARegistration objReg = null;
            if (data.Eval.SchemaData.RegistrationRequired && data.Eval.SchemaData.RegistrationData != null)
            {
                objReg = Util.DesserializeObject<SCHARegistration>(data.Eval.SchemaData.RegistrationData);
                data.CompanyInfo.Company = objReg.RegistrationName;
            }
            data.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            data.EvalgroupsData = GetEvalGroupsForEvaluatedAVGChart(EvalId, UserId, out data.Notas);
            // The user identity is set only for a non-blank UserId with at least one note. The
            // code and name are copied from whichever note comes first.
            if (!Util.IsNullOrBlank(UserId))
            {
                if (data.Notas.Length > 0 )
                {
                    data.UserCode = data.Notas[0].EvaluatorCode;
                    data.UserName = data.Notas[0].EvaluatorName;
                    data.UserId = UserId;
                }
            }
            return data;
        }
        #endregion

        #region EvaluatedAVGRP
        /// <summary>
        /// Same assembly as the chart builder, but the groups and notes come from
        /// GetEvalGroupsForEvaluatedAVGRP.
        /// </summary>
        public EvaluatedAVGRPData GetEvaluatedAVGRPData(string EvalId, string UserId)
        {
            EvaluatedAVGRPData data = new EvaluatedAVGRPData();
            data.CompanyInfo = this.Fetch_CompanyInfo();
            data.Eval = Fetch_EVAL(EvalId);
            SCHARegistration objReg = null;
            if (data.Eval.SchemaData.RegistrationRequired && data.Eval.SchemaData.RegistrationData != null)
            {
                objReg = Util.DesserializeObject<SCHARegistration>(data.Eval.SchemaData.RegistrationData);
                data.CompanyInfo.Company = objReg.RegistrationName;
            }
            data.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            data.EvalgroupsData = GetEvalGroupsForEvaluatedAVGRP(EvalId, UserId, out data.Notas);
            if (!Util.IsNullOrBlank(UserId))
            {
                if (data.Notas.Length > 0)
                {
                    data.UserCode = data.Notas[0].EvaluatorCode;
                    data.UserName = data.Notas[0].EvaluatorName;
                    data.UserId = UserId;
                }
            }
            return data;
        }
        #endregion

        #region NotesRP
        /// <summary>
        /// Builds the notes report data. Unlike the other builders, it looks up the note written by
        /// the given user instead of taking the first note.
        /// </summary>
        public NotesRPData GetNotesRPData(string EvalId, string UserId)
        {
            NotesRPData data = new NotesRPData();
            data.CompanyInfo = this.Fetch_CompanyInfo();
            data.Eval = Fetch_EVAL(EvalId);
            SCHARegistration objReg = null;
            if (data.Eval.SchemaData.RegistrationRequired && data.Eval.SchemaData.RegistrationData != null)
            {
                objReg = Util.DesserializeObject<SCHARegistration>(data.Eval.SchemaData.RegistrationData);
                data.CompanyInfo.Company = objReg.RegistrationName;
            }
            data.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            data.EvalgroupsData = GetEvalGroupsForNotesRP(EvalId, UserId, out data.Notas);
            if (!Util.IsNullOrBlank(UserId) && data.Notas.Length > 0)
            {
                // First throws InvalidOperationException when no note has EvaluatorId equal to
                // UserId. A non-empty note list therefore has to contain that user's note.
                AVFFRNTUseData objNote = data.Notas.First(o => o.EvaluatorId == UserId);
                data.UserCode = objNote.EvaluatorCode;
                data.UserName = objNote.EvaluatorName;
                data.UserId = UserId;
            }
            return data;
        }
        #endregion

        #region WarningsRP
        /// <summary>
        /// Builds the warnings report data. The loader writes into m_Notas, and the user check
        /// below reads Notas.
        /// </summary>
        public WarningsRPData GetWarningsRPData(string EvalId, string UserId)
        {
            WarningsRPData data = new WarningsRPData();
            data.CompanyInfo = this.Fetch_CompanyInfo();
            data.Eval = Fetch_EVAL(EvalId);
            SCHARegistration objReg = null;
            if (data.Eval.SchemaData.RegistrationRequired && data.Eval.SchemaData.RegistrationData != null)
            {
                objReg = Util.DesserializeObject<SCHARegistration>(data.Eval.SchemaData.RegistrationData);
                data.CompanyInfo.Company = objReg.RegistrationName;
            }
            data.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            data.EvalgroupsData = GetEvalGroupsForWarningsRP(EvalId, UserId, out data.m_Notas);
            if (!Util.IsNullOrBlank(UserId))
            {
                if (data.Notas.Length > 0)
                {
                    data.UserCode = data.Notas[0].EvaluatorCode;
                    data.UserName = data.Notas[0].EvaluatorName;
                    data.UserId = UserId;
                }
            }
            return data;
        }
        #endregion

        #region EvaluatorsDiscRP
        /// <summary>
        /// Builds the evaluators DiscRP data. It has no user parameter, so the notes come
        /// unfiltered by user from GetEvalGroupsForEvaluatorsDiscRP.
        /// </summary>
        public EvaluatorsDiscRPData GetEvaluatorsDiscRPData(string EvalId)
        {
            EvaluatorsDiscRPData data = new EvaluatorsDiscRPData();
            data.CompanyInfo = this.Fetch_CompanyInfo();
            data.Eval = this.Fetch_EVAL(EvalId);
            SCHARegistration objReg = null;
            if (data.Eval.SchemaData.RegistrationRequired && data.Eval.SchemaData.RegistrationData != null)
            {
                objReg = Util.DesserializeObject<SCHARegistration>(data.Eval.SchemaData.RegistrationData);
                data.CompanyInfo.Company = objReg.RegistrationName;
            }
            data.DeniedAvfs = GetDeniedAVFInfos(EvalId, false);
            data.EvalgroupsData = GetEvalGroupsForEvaluatorsDiscRP(EvalId, out data.Notas);
            return data;
        }
        #endregion

        #region GetEvalGroupsForEvaluatorsDiscRP
        /// <summary>
        /// Returns the evaluation's groups, each with its participations and the AVFs denied to it,
        /// and outputs the notes through Notas. Groups with no participation are not returned,
        /// because the first query uses an inner join. The notes query skips notes where evaluator
        /// and evaluated are the same id.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForEvaluatorsDiscRP(string EvalId, out AVFFRNTUseData[] Notas)
        {
            NpgsqlConnection cn = null;

            NpgsqlTransaction tr = null;

            SafeDataReader dr = null;
            SafeDataReader dr2 = null;

            try
            {
                List<EvalGroupData> items = new List<EvalGroupData>();
                EvalGroupData objEG;

                List<ParticipationData> objParList = null;
                List<DeniedAVFData> objDAVFList = null;

                bool InAVF = false;

                // One row per participation. Ordering by title, then group id, keeps each group's
                // rows together, in the same group order the denied-AVF query uses; the merge
                // below relies on this.
                string SQL = "Select E.\"Id\", E.\"Title\", E.\"Description\"," +
                        "E.\"AllowAutoeval\", P.\"Data\" \"PData\" From \"EvalGroup\" E " +
                        "INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And " +
                        "E.\"EvalId\"=:EvalId) Order By E.\"Title\", E.\"Id\", P.\"Id\"";


                NpgsqlCommand cmd = new NpgsqlCommand(SQL, this.Manager.Connection, this.Manager.Transaction);
                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandText = SQL;
                cmd.CommandType = CommandType.Text;
                // This reader stays open on the manager's connection for the whole group loop, so
                // the denied-AVF rows must be read on another connection at the same time.
                dr = new SafeDataReader(cmd.ExecuteReader());


                //Second connection to avoid blocking ---------------
                cn = new NpgsqlConnection(GetConnectionString());
                // A separate connection is opened because dr still holds the manager's connection
                // open while dr2 is read alongside it.
                cn.Open();
                // The side transaction only covers reads. It is committed in finally on success or
                // early return, and rolled back in catch on failure.
                tr = cn.BeginTransaction();
                //---------------------------------------------------

                SQL = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" FROM \"EvalGroup\" EG " +
                    "LEFT JOIN \"DeniedAVFEG\" D ON (EG.\"Id\" = D.\"ObjectId\") " +
                    "WHERE EG.\"EvalId\"=:EvalId Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";

                // The LEFT JOIN returns at least one row per group of the evaluation, including
                // groups with no denied AVF. Their AVFId is null, which SafeDataReader returns as
                // an empty string.
                NpgsqlCommand cmd2 = new NpgsqlCommand(SQL, cn, tr);
                cmd2.Parameters.AddWithValue(":EvalId", EvalId);
                cmd2.CommandText = SQL;
                cmd2.CommandType = CommandType.Text;
                dr2 = new SafeDataReader(cmd2.ExecuteReader());

                // moreAVFs is true while dr2 sits on a row not yet consumed. The first row is read
                // now so it is ready when the first group is closed.
                bool moreAVFs = dr2.Read();


                // With no participation rows the method returns an empty array and sets Notas to
                // null. The finally block still closes both readers and commits the side
                // transaction.
                if (!dr.Read())
                {
                    Notas = null;
                    return items.ToArray();
                }

                // The first row opens the first group. The do-while below then handles this same
                // row's participation before reading further.
                objEG = new EvalGroupData();
                objEG.Id = dr.GetString("Id");
                objEG.Title = dr.GetString("Title");
                objEG.Description = dr.GetString("Description");
                objEG.AllowAutoeval = dr.GetBoolean("AllowAutoeval");

                objParList = new List<ParticipationData>();
                objDAVFList = new List<DeniedAVFData>();

                string tmpParId = string.Empty;
                string tmpAVFId = String.Empty;

                DeniedAVFData objDAVF = null;

                do
                {

                    // A change of group Id closes the previous group. Its participations and
                    // denied AVFs are stored, it is added to the result, and a new group starts
                    // from the current row. Example: rows A,A,B close A when the first B row is
                    // seen.
                    if (objEG.Id != dr.GetString("Id"))
                    {
                        objEG.Participations = objParList.ToArray();

                        tmpAVFId = String.Empty;
                        InAVF = false;

                        // Walks dr2 forward. Rows of groups not yet matched are skipped until the
                        // closing group's Id appears, and then its rows are collected. Example:
                        // groups A and C in dr, with rows A/x, A/y, B/null, C/z in dr2. Closing A
                        // collects x and y and breaks on B without reading past it. Closing C
                        // skips B and collects z.
                        while (moreAVFs)
                        {
                            string tmpEGId2 = dr2.GetString("EGId");

                            if (!InAVF && tmpEGId2 == objEG.Id)
                            {
                                InAVF = true;
                            }

                            if (InAVF)
                            {

                                if (tmpEGId2 != objEG.Id)
                                {
                                    // Breaking here leaves dr2 positioned on the next group's
                                    // first row, so that row is examined again when the next group
                                    // closes.
                                    break;
                                }

                                string tmpAVFId2 = dr2.GetString("AVFId");
                                // Empty AVF ids from the LEFT JOIN are skipped. A row repeating
                                // the AVF id just added is skipped too, so only consecutive
                                // duplicates are removed.
                                if (!string.IsNullOrEmpty(tmpAVFId2) && tmpAVFId2 != tmpAVFId)
                                {
                                    objDAVF = new DeniedAVFData();
                                    objDAVF.EvalGroupDenied = true;
                                    objDAVF.ObjectId = tmpEGId2;
                                    objDAVF.AVFId = tmpAVFId2;
                                    objDAVFList.Add(objDAVF);

                                    tmpAVFId = tmpAVFId2;
                                }

                            }

                            moreAVFs = dr2.Read();


                        }


                        objEG.DeniedAVFs = objDAVFList.ToArray();
                        items.Add(objEG);
                        objEG = new EvalGroupData();
                        objEG.Id = dr.GetString("Id");
                        objEG.Title = dr.GetString("Title");
                        objEG.Description = dr.GetString("Description");
                        objEG.AllowAutoeval = dr.GetBoolean("AllowAutoeval");

                        objParList = new List<ParticipationData>();
                        objDAVFList = new List<DeniedAVFData>();
                    }

                    ParticipationData objPar;

                    // Each participation is stored serialized in the binary Data column, aliased
                    // PData, and is deserialized whole.
                    objPar = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(
                        (NpgsqlDataReader)dr.DataReader, dr.GetOrdinal("PData")));

                    // tmpParId is not reset between groups. A participation is skipped only when
                    // its Id equals the one on the row just before it.
                    if (tmpParId != objPar.Id)
                    {
                        tmpParId = objPar.Id;
                        objParList.Add(objPar);
                    }

                } while (dr.Read());

                // The last group is never closed by an Id change inside the loop, so it is
                // finished here with the same denied-AVF walk.
                objEG.Participations = objParList.ToArray();

                tmpAVFId = String.Empty;
                InAVF = false;

                // Whatever denied-AVF rows remain after the last group belong to groups without
                // participations, and they are read through to the end.
                while (moreAVFs)
                {
                    string tmpEGId2 = dr2.GetString("EGId");

                    if (!InAVF && tmpEGId2 == objEG.Id)
                    {
                        InAVF = true;
                    }

                    if (InAVF)
                    {

                        if (tmpEGId2 != objEG.Id)
                        {
                            break;
                        }

                        string tmpAVFId2 = dr2.GetString("AVFId");
                        if (!string.IsNullOrEmpty(tmpAVFId2) && tmpAVFId2 != tmpAVFId)
                        {
                            objDAVF = new DeniedAVFData();
                            objDAVF.EvalGroupDenied = true;
                            objDAVF.ObjectId = tmpEGId2;
                            objDAVF.AVFId = tmpAVFId2;
                            objDAVFList.Add(objDAVF);

                            tmpAVFId = tmpAVFId2;
                        }

                    }

                    moreAVFs = dr2.Read();


                }
                objEG.DeniedAVFs = objDAVFList.ToArray();
                items.Add(objEG);

                // Both readers are closed before the notes query, since the manager's connection
                // can run only one reader at a time. The side connection stays open until finally.
                dr.Close();
                dr2.Close();


                // Joins notes to participations of the evaluation with UR 0 or 3, excluding
                // self-evaluations. It then joins a second participation P2 in the note's group
                // that matches the evaluator with UR 1 or 2, the evaluated non-user participant,
                // or the evaluated user with UR 0 or 3. One note can match several P2 rows, so
                // duplicates are expected.
                SQL = "Select U.* From ((\"EvalGroup\" E INNER JOIN " +
                    "\"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId)) " +
                    "INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND " +
                    "U.\"EvaluatorId\" <> U.\"EvaluatedId\" AND (P.\"UR\"= 0 OR P.\"UR\" = 3))) " +
                    "INNER JOIN \"Participation\" P2 ON(P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND " +
                    "U.\"EvaluatorId\" <> U.\"EvaluatedId\" AND ((U.\"EvaluatorId\"=P2.\"UserParticipantId\" AND " +
                    "(P2.\"UR\"=1 OR P2.\"UR\"=2)) OR (U.\"EvaluatedId\" = P2.\"NonUserParticipantId\" OR " +
                    "(U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))";

                // The command variable is reused against the manager's connection and transaction,
                // now free after dr was closed.
                cmd = new NpgsqlCommand(SQL, Manager.Connection, Manager.Transaction);

                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandText = SQL;
                cmd.CommandType = CommandType.Text;
                dr = new SafeDataReader(cmd.ExecuteReader());

                List<AVFFRNTUseData> notes = new List<AVFFRNTUseData>();
                AVFFRNTUseData objNote = null;

                while (dr.Read())                {
                    objNote = new AVFFRNTUseData();
                    objNote.AVFFRId = dr.GetString("AVFFRId");
                    objNote.AVFFRNTId = dr.GetString("AVFFRNTId");
                    objNote.AVFId = dr.GetString("AVFId");
                    objNote.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                    objNote.EvalGroupId = dr.GetString("EvalGroupId");
                    objNote.EvaluatedId = dr.GetString("EvaluatedId");
                    objNote.EvaluatedCode = dr.GetString("EvaluatedCode");
                    objNote.EvaluatedName = dr.GetString("EvaluatedName");
                    objNote.EvaluationDate = dr.GetDateTime("EvaluationDate");
                    // The comment column holds a serialized string in binary form. A database null
                    // becomes an empty string, so EvaluatorComment is never null.
                    if (!dr.IsDBNull("EvaluatorComment"))
                    {
                        Byte[] EvaluatorComment = Util.GetLongBinaryValue((NpgsqlDataReader)dr.DataReader,dr.GetOrdinal("EvaluatorComment"));
                        objNote.EvaluatorComment = Util.DesserializeObject<string>(EvaluatorComment);
                    }
                    else
                    {
                        objNote.EvaluatorComment = string.Empty;
                    }
                    objNote.EvaluatorId = dr.GetString("EvaluatorId");
                    objNote.EvaluatorCode = dr.GetString("EvaluatorCode");
                    objNote.EvaluatorName =  dr.GetString("EvaluatorName");
                    objNote.Id = dr.GetString("Id");
                    objNote.NT = dr.GetFloat("NT");
                    objNote.Order = dr.GetInt16("Order");
                    objNote.ParticipationId = dr.GetString("ParticipationId");
                    notes.Add(objNote);

                }


                // GroupBy on the note Id removes the duplicates produced by the P2 join. It keeps
                // the first row of each Id in order of first appearance; for example, Ids n1, n2,
                // n1 give n1, n2.
                var noteslist = notes.GroupBy(n => n.Id)
                    .Select(grp => grp.First());

                Notas = noteslist.ToArray();

                return items.ToArray();
            }
            catch (Exception ex)
            {
                // On failure the readers are closed, the side transaction is rolled back and its
                // connection closed. The finally block then finds that connection closed and does
                // not commit. The exception is rethrown to the caller.
                if (dr != null && !dr.IsClosed)
                {
                    dr.Close();
                }
                if (dr2 != null && !dr2.IsClosed)
                {
                    dr2.Close();
                }
                if (cn != null && cn.State == ConnectionState.Open)
                {
                    if (tr != null)
                    {
                        tr.Rollback();
                    }
                    cn.Close();
                }
                throw ex;
            }
            finally
            {
                // Runs on success, on the early return and after the catch. The side transaction
                // is committed only when its connection is still open, which means on the paths
                // without an exception.
                if (dr != null && !dr.IsClosed)
                {
                    dr.Close();
                }
                if (dr2 != null && !dr2.IsClosed)
                {
                    dr2.Close();
                }
                if (cn != null && cn.State == ConnectionState.Open)
                {
                    if (tr != null)
                    {
                        tr.Commit();
                    }
                    cn.Close();
                }

            }
        }
        #endregion

        #region GetEvalGroupsForDiscRP
        /// <summary>
        /// Same group and denied-AVF merge as the evaluators loader. The notes query here keeps
        /// self-evaluations and matches the evaluator only on P2 rows with UR 1.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsForDiscRP(string EvalId, out AVFFRNTUseData[] Notas)
        {
            NpgsqlConnection cn = null;

            NpgsqlTransaction tr = null;

            SafeDataReader dr = null;
            SafeDataReader dr2 = null;

            try
            {
                List<EvalGroupData> items = new List<EvalGroupData>();
                EvalGroupData objEG;

                List<ParticipationData> objParList = null;
                List<DeniedAVFData> objDAVFList = null;

                bool InAVF = false;

                string SQL = "Select E.\"Id\", E.\"Title\", E.\"Description\"," +
                        "E.\"AllowAutoeval\", P.\"Data\" \"PData\" From \"EvalGroup\" E " +
                        "INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And " +
                        "E.\"EvalId\"=:EvalId) Order By E.\"Title\", E.\"Id\", P.\"Id\"";

                // This denied-AVF query also selects Title and orders only by title and group id,
                // not by AVFId. A group's repeated AVF id is therefore dropped only when its rows
                // happen to be adjacent.
                string SQL2 = "Select EG.\"Id\" \"EGId\", EG.\"Title\", D.\"AVFId\" FROM " +
                    "\"EvalGroup\" EG LEFT JOIN \"DeniedAVFEG\" D ON (EG.\"Id\" = D.\"ObjectId\") " +
                    "WHERE EG.\"EvalId\"=:EvalId Order By Eg.\"Title\", Eg.\"Id\"";


                NpgsqlCommand cmd = new NpgsqlCommand(SQL, this.Manager.Connection, this.Manager.Transaction);
                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandType = CommandType.Text;

                // dr holds the manager's connection open for the whole merge, which is why dr2
                // runs on its own connection below.
                dr = new SafeDataReader(cmd.ExecuteReader());


                //Second connection to avoid blocking ---------------
                cn = new NpgsqlConnection(GetConnectionString());
                // A second connection lets dr2 be read while dr is still open on the manager's
                // connection.
                cn.Open();
                // Read-only side transaction. It is committed in finally, or rolled back in catch
                // when an exception occurs.
                tr = cn.BeginTransaction();
                //---------------------------------------------------

                

                NpgsqlCommand cmd2 = new NpgsqlCommand(SQL2, cn, tr);
                cmd2.Parameters.AddWithValue(":EvalId", EvalId);
                cmd2.CommandType = CommandType.Text;
                dr2 = new SafeDataReader(cmd2.ExecuteReader());

                // The first denied-AVF row is read ahead so the walk can start as soon as the
                // first group is closed.
                bool moreAVFs = dr2.Read();


                // No participation rows gives an empty group array and a null Notas. Callers that
                // read Notas.Length must handle this.
                if (!dr.Read())
                {
                    Notas = null;
                    return items.ToArray();
                }

                objEG = new EvalGroupData();
                objEG.Id = dr.GetString("Id");
                objEG.Title = dr.GetString("Title");
                objEG.Description = dr.GetString("Description");
                objEG.AllowAutoeval = dr.GetBoolean("AllowAutoeval");

                objParList = new List<ParticipationData>();
                objDAVFList = new List<DeniedAVFData>();

                string tmpParId = string.Empty;
                string tmpAVFId = String.Empty;

                DeniedAVFData objDAVF = null;

                do
                {

                    // A new group Id means every row of the previous group has been read, so that
                    // group's participations and denied AVFs are complete.
                    if (objEG.Id != dr.GetString("Id"))
                    {
                        objEG.Participations = objParList.ToArray();

                        tmpAVFId = String.Empty;
                        InAVF = false;

                        // Both readers list groups in the same title and id order. dr2 therefore
                        // only moves forward, skipping groups absent from dr and stopping on the
                        // first row of the next group.
                        while (moreAVFs)
                        {
                            string tmpEGId2 = dr2.GetString("EGId");

                            if (!InAVF && tmpEGId2 == objEG.Id)
                            {
                                InAVF = true;
                            }

                            if (InAVF)
                            {

                                if (tmpEGId2 != objEG.Id)
                                {
                                    // Stopping without reading keeps dr2 on the next group's first
                                    // row for the following pass.
                                    break;
                                }

                                string tmpAVFId2 = dr2.GetString("AVFId");
                                if (!string.IsNullOrEmpty(tmpAVFId2) && tmpAVFId2 != tmpAVFId)
                                {
                                    objDAVF = new DeniedAVFData();
                                    objDAVF.EvalGroupDenied = true;
                                    objDAVF.ObjectId = tmpEGId2;
                                    objDAVF.AVFId = tmpAVFId2;
                                    objDAVFList.Add(objDAVF);

                                    tmpAVFId = tmpAVFId2;
                                }

                            }

                            moreAVFs = dr2.Read();


                        }


                        objEG.DeniedAVFs = objDAVFList.ToArray();
                        items.Add(objEG);
                        objEG = new EvalGroupData();
                        objEG.Id = dr.GetString("Id");
                        objEG.Title = dr.GetString("Title");
                        objEG.Description = dr.GetString("Description");
                        objEG.AllowAutoeval = dr.GetBoolean("AllowAutoeval");

                        objParList = new List<ParticipationData>();
                        objDAVFList = new List<DeniedAVFData>();
                    }

                    ParticipationData objPar;

                    // PData is fetched as a long binary value and deserialized into a
                    // ParticipationData.
                    objPar = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(
                        (NpgsqlDataReader)dr.DataReader,dr.GetOrdinal("PData")));

                    // Only a participation whose Id differs from the one just added is kept. The
                    // rows arrive ordered by participation id within each group.
                    if (tmpParId != objPar.Id)
                    {
                        tmpParId = objPar.Id;
                        objParList.Add(objPar);
                    }

                } while (dr.Read());

                // The final group is completed after the loop, since no later row changes the Id.
                objEG.Participations = objParList.ToArray();

                tmpAVFId = String.Empty;
                InAVF = false;

                // The remaining dr2 rows are drained. Those after the final group's rows belong to
                // groups not present in dr.
                while (moreAVFs)
                {
                    string tmpEGId2 = dr2.GetString("EGId");

                    if (!InAVF && tmpEGId2 == objEG.Id)
                    {
                        InAVF = true;
                    }

                    if (InAVF)
                    {

                        if (tmpEGId2 != objEG.Id)
                        {
                            break;
                        }

                        string tmpAVFId2 = dr2.GetString("AVFId");
                        if (!string.IsNullOrEmpty(tmpAVFId2) && tmpAVFId2 != tmpAVFId)
                        {
                            objDAVF = new DeniedAVFData();
                            objDAVF.EvalGroupDenied = true;
                            objDAVF.ObjectId = tmpEGId2;
                            objDAVF.AVFId = tmpAVFId2;
                            objDAVFList.Add(objDAVF);

                            tmpAVFId = tmpAVFId2;
                        }

                    }

                    moreAVFs = dr2.Read();


                }
                objEG.DeniedAVFs = objDAVFList.ToArray();
                items.Add(objEG);

                // Both readers are closed so the manager's connection can run the notes query. The
                // side connection is closed in finally.
                dr.Close();
                dr2.Close();

                
                // Unlike the evaluators loader, there is no self-evaluation exclusion here, and an
                // evaluator match on P2 requires UR exactly 1. Matching several P2 rows still
                // duplicates notes.
                cmd = new NpgsqlCommand("Select U.* From ((\"EvalGroup\" E INNER JOIN " +
                    "\"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId)) " +
                    "INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND " +
                    "(P.\"UR\" = 0 OR P.\"UR\" = 3))) INNER JOIN \"Participation\" P2 ON(P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND " +
                    "((U.\"EvaluatorId\"=P2.\"UserParticipantId\" AND P2.\"UR\"=1) OR (U.\"EvaluatedId\" = P2.\"NonUserParticipantId\" OR " +
                    "(U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))" , Manager.Connection, Manager.Transaction);

                cmd.Parameters.AddWithValue(":EvalId", EvalId);

                cmd.CommandType = CommandType.Text;
                dr = new SafeDataReader(cmd.ExecuteReader());

                List<AVFFRNTUseData> notes = new List<AVFFRNTUseData>();
                AVFFRNTUseData objNote = null;

                while (dr.Read())
                {
                    objNote = new AVFFRNTUseData();
                    objNote.AVFFRId = dr.GetString("AVFFRId");
                    objNote.AVFFRNTId = dr.GetString("AVFFRNTId");
                    objNote.AVFId = dr.GetString("AVFId");
                    objNote.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                    objNote.EvalGroupId = dr.GetString("EvalGroupId");
                    objNote.EvaluatedId = dr.GetString("EvaluatedId");
                    objNote.EvaluatedCode = dr.GetString("EvaluatedCode");
                    objNote.EvaluatedName = dr.GetString("EvaluatedName");
                    objNote.EvaluationDate = dr.GetDateTime("EvaluationDate");
                    // A null comment becomes an empty string. Otherwise the binary value is
                    // deserialized into a string.
                    if (!dr.IsDBNull("EvaluatorComment"))
                    {
                        Byte[] EvaluatorComment = Util.GetLongBinaryValue(
                            (NpgsqlDataReader)dr.DataReader,dr.GetOrdinal("EvaluatorComment"));
                        objNote.EvaluatorComment = Util.DesserializeObject<string>(EvaluatorComment);
                    }
                    else
                    {
                        objNote.EvaluatorComment = string.Empty;
                    }
                    objNote.EvaluatorId = dr.GetString("EvaluatorId");
                    objNote.EvaluatorCode = dr.GetString("EvaluatorCode");
                    objNote.EvaluatorName = dr.GetString("EvaluatorName");
                    objNote.Id = dr.GetString("Id");
                    objNote.NT = dr.GetFloat("NT");
                    objNote.Order = dr.GetInt16("Order");
                    objNote.ParticipationId = dr.GetString("ParticipationId");
                    notes.Add(objNote);
                    

                }


                // Keeps the first note for each Id in order of first appearance, removing the
                // duplicates caused by the P2 join.
                var noteslist = notes.GroupBy(n => n.Id)
                    .Select(grp => grp.First());

                Notas = noteslist.ToArray();

                return items.ToArray();
            }
            catch (Exception ex)
            {
                // Cleanup on failure: readers are closed and the side transaction is rolled back.
                // Closing its connection here keeps finally from committing it.
                if (dr != null && !dr.IsClosed)
                {
                    dr.Close();
                }
                if (dr2 != null && !dr2.IsClosed)
                {
                    dr2.Close();
                }
                if (cn != null && cn.State == ConnectionState.Open)
                {
                    if (tr != null)
                    {
                        tr.Rollback();
                    }
                    cn.Close();
                }
                throw ex;
            }
            finally
            {
                // Normal cleanup: any open reader is closed, and the side transaction is committed
                // and its connection closed when still open.
                if (dr != null && !dr.IsClosed)
                {
                    dr.Close();
                }
                if (dr2 != null && !dr2.IsClosed)
                {
                    dr2.Close();
                }
                if (cn != null && cn.State == ConnectionState.Open)
                {
                    if (tr != null)
                    {
                        tr.Commit();
                    }
                    cn.Close();
                }

            }
        }
        #endregion
    }
}

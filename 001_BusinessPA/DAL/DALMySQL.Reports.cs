/*
 * Builds the data sets behind several evaluation reports from MySQL through the shared Manager
 * connection and transaction. The first two methods list and count evaluations: all of them when
 * no user is given, otherwise only those the user takes part in where Evtor_Rpts is true. Each
 * report method loads the company info and the evaluation, swaps in the registration name when one
 * is required and present, adds denied AVF data, and then fills its eval groups and Notas through
 * a group helper. The two group helpers read groups with their participations and denied AVFs by
 * walking two sorted readers side by side, then load the AVFFRNTUse rows, with duplicates removed,
 * as Notas.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Data;
using Csla.Data;
using MineRex;
using System.Linq;
using System.Data.OleDb;
using BusinessPA.BusObjects;

namespace BusinessPA.DAL
{
    internal partial class DALMySQL : IDALPA, IDisposable
    {
        #region Get Basic Evals Data for Report

        /// <summary>
        /// Gets the Reports Information
        /// </summary>
        /// <returns>System.Object</returns>
        public EVALData[] GetEvaluationsForEvaluatorReport(string UserId = "")
        {
            List<EVALData> Data = new List<EVALData>();

            MySqlCommand cmd = new MySqlCommand("", Manager.Connection, Manager.Transaction);

            string query;
            // A null or blank UserId selects every evaluation. Any other value restricts the list
            // to that user's evaluations.
            if (Util.IsNullOrBlank(UserId)) //for PAADMIN
            {
                query = "Select E.Id, E.Title From EVAL as E Order By E.Title";
            }
            else //for other users
            {
                // The inner query keeps each evaluation once (DISTINCT) when the user has a
                // Participation with UR other than 0 in one of its groups and Evtor_Rpts is true.
                // It is then joined back to EVAL by Id and sorted by title.
                query = "Select E2.Id, E2.Title From " +
                            "(Select Distinct E.Id, E.Title, E.ConcurrencyId " +
                            "From EVAL as E, EvalGroup as EG, Participation as P " +
                            "WHERE P.UserParticipantId=@UserId And P.UR <> 0 And " +
                            "P.EvalGroupId=EG.Id And EG.EvalId=E.Id And E.Evtor_Rpts=True) " +
                            "As E2 Inner Join EVAL As E3 ON E2.Id=E3.Id Order By E2.Title";
                // The parameter is only added in this branch, because the admin query has no
                // @UserId placeholder.
                cmd.Parameters.AddWithValue("@UserId", UserId);
            }

            cmd.CommandText = query;
            cmd.CommandType = CommandType.Text;
            // CSLA's SafeDataReader returns default values instead of nulls, so a null Title comes
            // back as an empty string.
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            EVALData pEvalData = null;
            while (dr.Read())
            {
                // Only Id and Title are filled in; every other EVALData member keeps its default.
                pEvalData = new BusinessPA.DAL.EVALData();
                pEvalData.Id = dr.GetString("Id");
                pEvalData.Title = dr.GetString("Title");
                Data.Add(pEvalData);
            }
            dr.Close();

            // An empty table or a user with no matching evaluations gives an empty array, not
            // null.
            return Data.ToArray();
        }

        /// <summary>
        /// Gets the Reports Information
        /// </summary>
        /// <returns>System.Object</returns>
        public int GetEvaluationCountForEvaluatorReport(string UserId = "")
        {
            // Stays 0 if the reader returns no row.
            int Count = 0;
            MySqlCommand cmd = new MySqlCommand("", Manager.Connection, Manager.Transaction);

            string query;
            if (Util.IsNullOrBlank(UserId)) //for PAADMIN
            {
                query = "Select Count(E.Id) From EVAL as E";
            }
            else //for other users
            {
                // Uses the same filter as GetEvaluationsForEvaluatorReport, so the count equals
                // the length of that list for the same UserId.
                query = "Select Count(E2.Id) From " +
                            "(Select Distinct E.Id, E.Title, E.ConcurrencyId " +
                            "From EVAL as E, EvalGroup as EG, Participation as P " +
                            "WHERE P.UserParticipantId=@UserId And P.UR <> 0 And " +
                            "P.EvalGroupId=EG.Id And EG.EvalId=E.Id And E.Evtor_Rpts=True) " +
                            "As E2 Inner Join EVAL As E3 ON E2.Id=E3.Id";
                cmd.Parameters.AddWithValue("@UserId", UserId);
            }

            cmd.CommandText = query;
            cmd.CommandType = CommandType.Text;
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            // A COUNT query returns one row, so the loop runs once and reads column 0.
            while (dr.Read())
            {
                Count = dr.GetInt32(0);
            }
            dr.Close();

            return Count;
        }

        #endregion

        #region Get DiscRP Data

        /// <summary>
        /// Gets the DiscRP Data
        /// </summary>
        /// <param name="EvalId">String</param>
        /// <returns>System.Object</returns>
        public DiscRPData GetDiscRPData(string EvalId)
        {
            // The same steps appear in every report method below: company info, evaluation,
            // registration name, denied AVFs, then eval groups with Notas.
            DiscRPData pData = new DiscRPData();

            pData.CompanyInfo = this.Fetch_CompanyInfo();
            pData.Eval = this.Fetch_EVAL(EvalId);

            SCHARegistration pSchaRegistration = null;

            // The name from the deserialized registration replaces CompanyInfo.Company only when
            // registration is required and registration data exists. Otherwise the company name
            // from Fetch_CompanyInfo stays.
            if (((pData.Eval.SchemaData.RegistrationRequired) && (pData.Eval.SchemaData.RegistrationData != null)))
            {
                pSchaRegistration = Util.DesserializeObject<SCHARegistration>(pData.Eval.SchemaData.RegistrationData);
                pData.CompanyInfo.Company = pSchaRegistration.RegistrationName;
            }

            pData.DeniedAvfs = this.GetDeniedAVFInfos(EvalId, false);
            // The out argument writes Notas straight into pData. When the evaluation has no
            // groups, the helper returns an empty array and Notas becomes null.
            pData.EvalgroupsData = this.GetEvalGroupsForDiscRP(EvalId, out pData.Notas);
            return pData;
        }

        /// <summary>
        /// Gets the EvaluatedAVGChart Data
        /// </summary>
        /// <param name="EvalId">String</param>
        /// <param name="UserId">String</param>
        /// <returns>System.Object</returns>
        public EvaluatedAVGChartData GetEvaluatedAVGChartData(string EvalId, string UserId)
        {
            EvaluatedAVGChartData pData = new EvaluatedAVGChartData();

            pData.CompanyInfo = this.Fetch_CompanyInfo();
            pData.Eval = this.Fetch_EVAL(EvalId);
            SCHARegistration pSchaRegistration = null;

            if (((pData.Eval.SchemaData.RegistrationRequired) && (pData.Eval.SchemaData.RegistrationData != null)))
            {
                pSchaRegistration = Util.DesserializeObject<SCHARegistration>(pData.Eval.SchemaData.RegistrationData);
                pData.CompanyInfo.Company = pSchaRegistration.RegistrationName;
            }

            pData.DeniedAvfs = this.GetDeniedAVFInfos(EvalId, false);

            pData.EvalgroupsData = this.GetEvalGroupsForEvaluatedAVGChart(EvalId, UserId, out pData.Notas);

            // User fields are taken from the first nota only when a user was given and at least
            // one nota came back; otherwise UserCode, UserName and UserId keep their defaults.
            if (!Util.IsNullOrBlank(UserId) && pData.Notas.Length > 0)
            {
                pData.UserCode = pData.Notas[0].EvaluatorCode;
                pData.UserName = pData.Notas[0].EvaluatorName;
                pData.UserId = UserId;
            }

            return pData;

        }

        /// <summary>
        /// Gets the EvaluatedAVGRP Data
        /// </summary>
        /// <param name="EvalId">String</param>
        /// <param name="UserId">String</param>
        /// <returns>System.Object</returns>
        public EvaluatedAVGRPData GetEvaluatedAVGRPData(string EvalId, string UserId)
        {
            EvaluatedAVGRPData pData = new EvaluatedAVGRPData();

            pData.CompanyInfo = this.Fetch_CompanyInfo();
            pData.Eval = this.Fetch_EVAL(EvalId);
            SCHARegistration pSchaRegistration = null;

            if (((pData.Eval.SchemaData.RegistrationRequired) && (pData.Eval.SchemaData.RegistrationData != null)))
            {
                pSchaRegistration = Util.DesserializeObject<SCHARegistration>(pData.Eval.SchemaData.RegistrationData);
                pData.CompanyInfo.Company = pSchaRegistration.RegistrationName;
            }

            pData.DeniedAvfs = this.GetDeniedAVFInfos(EvalId, false);

            pData.EvalgroupsData = this.GetEvalGroupsForEvaluatedAVGRP(EvalId, UserId, out pData.Notas);

            // Same rule as the averages chart: the first nota supplies the code and name shown for
            // the user.
            if (!Util.IsNullOrBlank(UserId) && pData.Notas.Length > 0)
            {
                pData.UserCode = pData.Notas[0].EvaluatorCode;
                pData.UserName = pData.Notas[0].EvaluatorName;
                pData.UserId = UserId;
            }

            return pData;
        }

        /// <summary>
        /// Gets the Notes RP Information
        /// </summary>
        /// <param name="UserId">String</param>
        /// <param name="EvalId">String</param>
        /// <returns>System.Object</returns>
        public NotesRPData GetNotesRPData(string EvalId, string UserId)
        {

            NotesRPData pData = new NotesRPData();

            pData.CompanyInfo = this.Fetch_CompanyInfo();
            pData.Eval = this.Fetch_EVAL(EvalId);
            SCHARegistration pSchaRegistration = null;

            if (((pData.Eval.SchemaData.RegistrationRequired) && (pData.Eval.SchemaData.RegistrationData != null)))
            {
                pSchaRegistration = Util.DesserializeObject<SCHARegistration>(pData.Eval.SchemaData.RegistrationData);
                pData.CompanyInfo.Company = pSchaRegistration.RegistrationName;
            }

            pData.DeniedAvfs = this.GetDeniedAVFInfos(EvalId, false);

            // Notas receives the rows that GetEvalGroupsForNotesRP chooses for this evaluation and
            // user.
            pData.EvalgroupsData = this.GetEvalGroupsForNotesRP(EvalId, UserId, out pData.Notas);

            if (!Util.IsNullOrBlank(UserId) && pData.Notas.Length > 0)
            {
                // Unlike the other reports, this one looks for the nota whose EvaluatorId equals
                // the given user instead of taking the first one.
                AVFFRNTUseData usedata = pData.Notas.FirstOrDefault(o => o.EvaluatorId == UserId);
                // If the user appears as evaluator in none of the notas, the whole report result
                // is null, even though the groups and denied AVFs were loaded.
                if (usedata == null)
                    return null;

                pData.UserCode = usedata.EvaluatorCode;
                pData.UserName = usedata.EvaluatorName;
                pData.UserId = UserId;

            }

            return pData;
        }

        /// <summary>
        /// Gets the Warnings RP Information
        /// </summary>
        /// <param name="UserId">String</param>
        /// <param name="EvalId">String</param>
        /// <returns>System.Object</returns>
        public WarningsRPData GetWarningsRPData(string EvalId, string UserId)
        {
            WarningsRPData pData = new WarningsRPData();

            pData.CompanyInfo = this.Fetch_CompanyInfo();
            pData.Eval = this.Fetch_EVAL(EvalId);
            SCHARegistration pSchaRegistration = null;

            if (((pData.Eval.SchemaData.RegistrationRequired) && (pData.Eval.SchemaData.RegistrationData != null)))
            {
                pSchaRegistration = Util.DesserializeObject<SCHARegistration>(pData.Eval.SchemaData.RegistrationData);
                pData.CompanyInfo.Company = pSchaRegistration.RegistrationName;
            }

            pData.DeniedAvfs = this.GetDeniedAVFInfos(EvalId,false);

            // The groups helper writes its Notas into the m_Notas field, and the check below reads
            // them through Notas.
            pData.EvalgroupsData = this.GetEvalGroupsForWarningsRP(EvalId, UserId, out pData.m_Notas);

            if (!Util.IsNullOrBlank(UserId) && pData.Notas.Length > 0)
            {
                pData.UserCode = pData.Notas[0].EvaluatorCode;
                pData.UserName = pData.Notas[0].EvaluatorName;
                pData.UserId = UserId;
            }

            return pData;

        }

        /// <summary>
        /// Gets the EvaluatorsDiscRP Data
        /// </summary>
        /// <param name="EvalId">String</param>
        /// <returns>System.Object</returns>
        public EvaluatorsDiscRPData GetEvaluatorsDiscRPData(string EvalId)
        {
            EvaluatorsDiscRPData pData = new EvaluatorsDiscRPData();

            pData.CompanyInfo = this.Fetch_CompanyInfo();
            pData.Eval = this.Fetch_EVAL(EvalId);

            SCHARegistration pSchaRegistration = null;

            if (((pData.Eval.SchemaData.RegistrationRequired) && (pData.Eval.SchemaData.RegistrationData != null)))
            {
                pSchaRegistration = Util.DesserializeObject<SCHARegistration>(pData.Eval.SchemaData.RegistrationData);
                pData.CompanyInfo.Company = pSchaRegistration.RegistrationName;
            }

            pData.DeniedAvfs = this.GetDeniedAVFInfos(EvalId, false);
            // The groups and Notas come from the EvaluatorsDiscRP helper, which excludes
            // self-evaluations from Notas.
            pData.EvalgroupsData = this.GetEvalGroupsForEvaluatorsDiscRP(EvalId, out pData.Notas);
            return pData;
        }

        /// <summary>
        /// Get eval groups for the EvaluatorsDisc RP
        /// </summary>
        /// <param name="EvalId">String</param>
        /// <returns>System.Object</returns>
        public EvalGroupData[] GetEvalGroupsForEvaluatorsDiscRP(string EvalId, out AVFFRNTUseData[] Notas)
        {
            // Builds one EvalGroupData per group of the evaluation, with its participations and
            // denied AVFs, and returns through Notas the AVFFRNTUse rows chosen by queryNotas,
            // each Id only once.
            List<EvalGroupData> DataReturn = new List<EvalGroupData>();
            List<ParticipationData> Parts = null;
            List<DeniedAVFData> DataDenied = null;

            // Set once the denied reader reaches a row of the current group, so that the next row
            // of another group ends that group's scan.
            bool blnExist = false;
            // One row per group and participation. The order Title, Id, P.Id keeps each group's
            // rows together and puts duplicate participations next to each other.
            string query = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
				   "From EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId) " +
                           "Order By E.Title, E.Id, P.Id";

            // A LEFT JOIN with the eval filter inside ON returns a row for every group in the
            // table, with a null AVFId where nothing matches. It is sorted by the same Title and
            // Id as the main query, so both readers meet the groups in the same order.
            string queryDenied = "Select EG.Id As EGId, D.AVFId " +
                                 "FROM EvalGroup As EG LEFT JOIN " +
                                 "DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) " +
                                 "Order By EG.Title, EG.Id, D.AVFId";

            //consulta
            MySqlCommand cmd = new MySqlCommand(query, Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandType = CommandType.Text;
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            // A separate connection is used because the main reader is still open on
            // Manager.Connection. This connection is not enlisted in Manager.Transaction.
            MySqlCommand cmdDenied = new MySqlCommand(queryDenied, new MySqlConnection(GetConnectionString()));
            cmdDenied.Parameters.AddWithValue("@EvalId", EvalId);
            cmdDenied.CommandType = CommandType.Text;
            cmdDenied.Connection.Open();
            // CloseConnection makes drDenied.Close() also close the extra connection.
            SafeDataReader drDenied = new SafeDataReader(cmdDenied.ExecuteReader(CommandBehavior.CloseConnection));
            // readDr2 tells whether drDenied sits on an unread row. It carries over from group to
            // group, so the denied reader only moves forward.
            bool readDr2 = drDenied.Read();

            //carga de datos
            EvalGroupData OEvalgroup = null;
            // When the evaluation has no group with participations, both readers are closed, Notas
            // is null and an empty array is returned.
            if (!dr.Read())
            {
                dr.Close();
                drDenied.Close();
                Notas = null;
                return DataReturn.ToArray();
            }
            // The first row starts the first group; later rows are compared with its Id to find
            // group boundaries.
            OEvalgroup = new BusinessPA.DAL.EvalGroupData();
            OEvalgroup.Id = dr.GetString("Id");
            OEvalgroup.Title = dr.GetString("Title");
            OEvalgroup.Description = dr.GetString("Description");
            OEvalgroup.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
            Parts = new List<ParticipationData>();
            DataDenied = new List<DeniedAVFData>();
            // Holds the last participation Id added, so that consecutive rows with the same
            // participation add it only once.
            string strParticipationId = String.Empty;
            // Example rows (G1,P1), (G1,P2), (G2,P3): G1 collects P1 and P2. On the third row G1
            // is closed and G2 starts with P3. After the last row, the block after the loop closes
            // G2.
            while (true)
            {
                ParticipationData IPart;
                // A new group Id means the previous group is complete. Its participations and
                // denied AVFs are stored before the current row starts the next group.
                if (OEvalgroup.Id != dr.GetString("Id"))
                {
                    OEvalgroup.Participations = Parts.ToArray();

                    #region DeniedAVF
                    string strAVFId = String.Empty;
                    blnExist = false;
                    // Example denied rows (G0,null), (G1,A1), (G1,A2), (G2,null) while closing G1:
                    // G0 is skipped, A1 and A2 are added, and the scan stops on the G2 row without
                    // reading past it.
                    while (readDr2)
                    {
                        string strEGId2 = drDenied.GetString("EGId");

                        if (!blnExist && strEGId2 == OEvalgroup.Id) //for not equals
                            blnExist = true;

                        if (blnExist)
                        {
                            // Breaking before Read leaves this row, which belongs to a later
                            // group, for the next group's scan.
                            if (strEGId2 != OEvalgroup.Id) //Equal Id Different Denied AVF
                                break;

                            string lAVFId = drDenied.GetString("AVFId");

                            // Null AVFIds from the LEFT JOIN are dropped, and so is an AVFId equal
                            // to the one just added. Duplicates are caught because rows are sorted
                            // by AVFId within a group.
                            if ((!String.IsNullOrEmpty(lAVFId)) && (lAVFId != strAVFId)) //No Exists
                            {
                                DeniedAVFData deniedAVF = new DeniedAVFData();
                                deniedAVF.EvalGroupDenied = true;
                                deniedAVF.ObjectId = strEGId2;
                                deniedAVF.AVFId = lAVFId;
                                DataDenied.Add(deniedAVF);
                                strAVFId = lAVFId;
                            }
                        }
                        // Rows of groups from other evaluations, which the LEFT JOIN also returns,
                        // are passed over here until the current group appears.
                        readDr2 = drDenied.Read();
                    }

                    #endregion

                    OEvalgroup.DeniedAVFs = DataDenied.ToArray();
                    DataReturn.Add(OEvalgroup);
                    // The new group is built from the current row, which is still unread for its
                    // participation, handled just below.
                    OEvalgroup = new BusinessPA.DAL.EvalGroupData();
                    OEvalgroup.Id = dr.GetString("Id");
                    OEvalgroup.Title = dr.GetString("Title");
                    OEvalgroup.Description = dr.GetString("Description");
                    OEvalgroup.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                    Parts = new List<ParticipationData>();
                    DataDenied = new List<DeniedAVFData>();
                }
                // Participation details are stored as a serialized blob in P.Data. The whole
                // object is rebuilt from that binary value.
                IPart = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("PData")));

                if (strParticipationId != IPart.Id)
                {
                    strParticipationId = IPart.Id;
                    Parts.Add(IPart);
                }

                // The loop ends only when the main reader is exhausted, so the last group is still
                // open and is closed after the loop.
                if (!dr.Read())
                    break;
            }
            // The last group has no following row to trigger its close, so the same participation
            // and denied-AVF steps are repeated here.
            OEvalgroup.Participations = Parts.ToArray();

            #region DeniedAVD

            // Starts the scan for the last group from wherever the denied reader stopped after the
            // previous group.
            string strAVFId2 = String.Empty;
            blnExist = false;
            while (readDr2)
            {
                string strEGId2 = drDenied.GetString("EGId");

                if (!blnExist && strEGId2 == OEvalgroup.Id) //for not equals
                    blnExist = true;

                if (blnExist)
                {
                    if (strEGId2 != OEvalgroup.Id) //Equal Id Different Denied AVF
                        break;

                    string lAVFId = drDenied.GetString("AVFId");

                    if ((!String.IsNullOrEmpty(lAVFId)) && (lAVFId != strAVFId2)) //No Exists
                    {
                        DeniedAVFData deniedAVF = new DeniedAVFData();
                        deniedAVF.EvalGroupDenied = true;
                        deniedAVF.ObjectId = strEGId2;
                        deniedAVF.AVFId = lAVFId;
                        DataDenied.Add(deniedAVF);
                        strAVFId2 = lAVFId;
                    }
                }
                readDr2 = drDenied.Read();
            }

            #endregion

            OEvalgroup.DeniedAVFs = DataDenied.ToArray();
            DataReturn.Add(OEvalgroup);

            // Both readers must be closed before the Notas query runs on Manager.Connection, which
            // allows only one open reader at a time.
            dr.Close();
            drDenied.Close();

            List<AVFFRNTUseData> DataUse = new List<AVFFRNTUseData>();


            // Selects AVFFRNTUse rows of this evaluation's participations with UR 0 or 3,
            // excluding rows where evaluator and evaluated are the same. Each row must also match
            // a participation P2 in the same group: the evaluator as a UR 1 or 2 user, or the
            // evaluated person as a non-user participant or as a UR 0 or 3 user. One use row can
            // match several P2 rows and so come back more than once.
            string queryNotas =
            "Select U.* From ((EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) " +
                "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND U.EvaluatorId <> U.EvaluatedId AND (P.UR = 0 OR P.UR = 3))) " +
                    "INNER JOIN Participation As P2 ON(P2.EvalGroupId=U.EvalGroupId AND U.EvaluatorId <> U.EvaluatedId AND ((U.EvaluatorId=P2.UserParticipantId AND " +
                    "(P2.UR=1 OR P2.UR=2)) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";

            MySqlCommand cmd2 = new MySqlCommand(queryNotas, Manager.Connection, Manager.Transaction);
            cmd2.Parameters.AddWithValue("@EvalId", EvalId);
            cmd2.CommandType = CommandType.Text;
            dr = new SafeDataReader(cmd2.ExecuteReader());

            AVFFRNTUseData UseData = null;

            while (dr.Read())
            {
                UseData = new AVFFRNTUseData();

                UseData.AVFFRId = dr.GetString("AVFFRId");
                UseData.AVFFRNTId = dr.GetString("AVFFRNTId");
                UseData.AVFId = dr.GetString("AVFId");
                UseData.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                UseData.EvalGroupId = dr.GetString("EvalGroupId");
                UseData.EvaluatedId = dr.GetString("EvaluatedId");
                UseData.EvaluatedCode = dr.GetString("EvaluatedCode");
                UseData.EvaluatedName = dr.GetString("EvaluatedName");
                // DateTime.ToLocalTime treats a value of unspecified kind as UTC and converts it
                // to the machine's local time.
                UseData.EvaluationDate = dr.GetDateTime("EvaluationDate").ToLocalTime();

                // The comment is stored as a serialized string in a binary column. A database null
                // becomes an empty string, so EvaluatorComment is never null.
                if (!dr.IsDBNull("EvaluatorComment"))
                {
                    byte[] buffer = Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader, dr.GetOrdinal("EvaluatorComment"));
                    UseData.EvaluatorComment = Util.DesserializeObject<string>(buffer);
                }
                else
                {
                    UseData.EvaluatorComment = String.Empty;
                }

                UseData.EvaluatorId = dr.GetString("EvaluatorId");
                UseData.EvaluatorCode = dr.GetString("EvaluatorCode");
                UseData.EvaluatorName = dr.GetString("EvaluatorName");
                UseData.Id = dr.GetString("Id");
                UseData.NT = dr.GetFloat("NT");
                UseData.Order = dr.GetInt16("Order");
                UseData.ParticipationId = dr.GetString("ParticipationId");

                DataUse.Add(UseData);
            }
            dr.Close();

            // Grouping by Id and taking the first row of each group removes the duplicates
            // produced by the P2 join. The groups keep the order in which each Id first appeared.
            var data =
            from n in DataUse
            group n by n.Id into grp
            select grp.First();

            // When groups exist but no use rows match, Notas is an empty array rather than null.
            Notas = data.ToArray();

            return DataReturn.ToArray();
        }

        /// <summary>
        /// Get eval groups for the DiscRP
        /// </summary>
        /// <param name="EvalId">String</param>
        /// <returns>System.Object</returns>
        public EvalGroupData[] GetEvalGroupsForDiscRP(string EvalId, out AVFFRNTUseData[] Notas)
        {
            // Works like GetEvalGroupsForEvaluatorsDiscRP, but its Notas query does not exclude
            // self-evaluations and accepts an evaluator only as a UR 1 participant.
            List<EvalGroupData> DataReturn = new List<EvalGroupData>();
            List<ParticipationData> Parts = null;
            List<DeniedAVFData> DataDenied = null;

            bool blnExist = false;
            string query = "Select E.Id, E.Title, E.Description,E.AllowAutoeval, P.Data as PData " +
				   "From EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId) " +
                           "Order By E.Title, E.Id, P.Id";

            // Sorted only by Title and Id, so within one group the AVFIds come back in no defined
            // order. The extra EG.Title column is not read.
            string queryDenied = "Select EG.Id As EGId, EG.Title, D.AVFId " +
                                 "FROM EvalGroup As EG LEFT JOIN " +
                                 "DeniedAVFEG As D ON (EG.EvalId=@EvalId AND EG.Id = D.ObjectId) " +
                                 "Order By Eg.Title, Eg.Id";

            //consulta
            MySqlCommand cmd = new MySqlCommand(query, Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandType = CommandType.Text;
            SafeDataReader dr = new SafeDataReader(cmd.ExecuteReader());
            MySqlCommand cmdDenied = new MySqlCommand(queryDenied, new MySqlConnection(GetConnectionString())); // a second connection: MySQL reads one query at a time
            cmdDenied.Connection.Open();
            cmdDenied.Parameters.AddWithValue("@EvalId", EvalId);
            cmdDenied.CommandType = CommandType.Text;
            // Closing drDenied also closes the second connection opened just above.
            SafeDataReader drDenied = new SafeDataReader(cmdDenied.ExecuteReader(CommandBehavior.CloseConnection));
            bool readDr2 = drDenied.Read();

            //carga de datos
            EvalGroupData OEvalgroup = null;
            // No rows: Notas is null and the returned array is empty, as in the other helper.
            if (!dr.Read())
            {
                dr.Close();
                drDenied.Close();
                Notas = null;
                return DataReturn.ToArray();
            }
            OEvalgroup = new BusinessPA.DAL.EvalGroupData();
            OEvalgroup.Id = dr.GetString("Id");
            OEvalgroup.Title = dr.GetString("Title");
            OEvalgroup.Description = dr.GetString("Description");
            OEvalgroup.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
            Parts = new List<ParticipationData>();
            DataDenied = new List<DeniedAVFData>();
            string strParticipationId = String.Empty;
            while (true) //Iteracion de participantes y denuncias de aseveracion
            {
                ParticipationData IPart;
                // A change of group Id closes the previous group with its participations and
                // denied AVFs, and the current row starts the next group.
                if (OEvalgroup.Id != dr.GetString("Id"))
                {
                    OEvalgroup.Participations = Parts.ToArray();

                    #region DeniedAVF
                    string strAVFId = String.Empty;
                    blnExist = false;
                    // The denied reader moves forward past other groups' rows until it reaches the
                    // current group, and stops without reading at the first row of a later group.
                    while (readDr2)
                    {
                        string strEGId2 = drDenied.GetString("EGId");

                        if (!blnExist && strEGId2 == OEvalgroup.Id) //for not equals
                            blnExist = true;

                        if (blnExist)
                        {
                            if (strEGId2 != OEvalgroup.Id) //Equal Id Different Denied AVF
                                break;

                            string lAVFId = drDenied.GetString("AVFId");

                            // With no AVFId ordering here, this check drops a repeated AVFId only
                            // when it directly follows the same value.
                            if ((!String.IsNullOrEmpty(lAVFId)) && (lAVFId != strAVFId)) //No Exists
                            {
                                DeniedAVFData deniedAVF = new DeniedAVFData();
                                deniedAVF.EvalGroupDenied = true;
                                deniedAVF.ObjectId = strEGId2;
                                deniedAVF.AVFId = lAVFId;
                                DataDenied.Add(deniedAVF);
                                strAVFId = lAVFId;
                            }
                        }
                        readDr2 = drDenied.Read();
                    }

                    #endregion

                    OEvalgroup.DeniedAVFs = DataDenied.ToArray();
                    DataReturn.Add(OEvalgroup);
                    OEvalgroup = new BusinessPA.DAL.EvalGroupData();
                    OEvalgroup.Id = dr.GetString("Id");
                    OEvalgroup.Title = dr.GetString("Title");
                    OEvalgroup.Description = dr.GetString("Description");
                    OEvalgroup.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                    Parts = new List<ParticipationData>();
                    DataDenied = new List<DeniedAVFData>();
                }
                // Rebuilds the participation object from the serialized P.Data column of the
                // current row.
                IPart = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("PData")));

                // Consecutive rows with the same participation Id add that participation only
                // once, because rows are sorted by P.Id within a group.
                if (strParticipationId != IPart.Id)
                {
                    strParticipationId = IPart.Id;
                    Parts.Add(IPart);
                }

                if (!dr.Read())
                    break;
            }
            // Closes the last group, which no later row can trigger, with the same steps as inside
            // the loop.
            OEvalgroup.Participations = Parts.ToArray();

            #region DeniedAVD

            // The scan for the last group starts where the denied reader stopped for the previous
            // group.
            string strAVFId2 = String.Empty;
            blnExist = false;
            while (readDr2)
            {
                string strEGId2 = drDenied.GetString("EGId");

                if (!blnExist && strEGId2 == OEvalgroup.Id) //for not equals
                    blnExist = true;

                if (blnExist)
                {
                    if (strEGId2 != OEvalgroup.Id) //Equal Id Different Denied AVF
                        break;

                    string lAVFId = drDenied.GetString("AVFId");

                    if ((!String.IsNullOrEmpty(lAVFId)) && (lAVFId != strAVFId2)) //No Exists
                    {
                        DeniedAVFData deniedAVF = new DeniedAVFData();
                        deniedAVF.EvalGroupDenied = true;
                        deniedAVF.ObjectId = strEGId2;
                        deniedAVF.AVFId = lAVFId;
                        DataDenied.Add(deniedAVF);
                        strAVFId2 = lAVFId;
                    }
                }
                readDr2 = drDenied.Read();
            }

            #endregion

            OEvalgroup.DeniedAVFs = DataDenied.ToArray();
            DataReturn.Add(OEvalgroup);

            // Both readers are closed before the next command on Manager.Connection, which cannot
            // run while dr is still open.
            dr.Close();
            drDenied.Close();

            List<AVFFRNTUseData> DataUse = new List<AVFFRNTUseData>();

            // Unlike the EvaluatorsDiscRP query, rows where evaluator and evaluated are the same
            // person are kept, and the evaluator must be a UR 1 participant. Several P2 matches
            // can still repeat a use row.
            string queryNotas =
            "Select U.* From ((EvalGroup as E INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) " +
                "INNER JOIN AVFFRNTUse As U ON (P.Id=U.ParticipationId AND (P.UR = 0 OR P.UR = 3))) " +
                    "INNER JOIN Participation As P2 ON(P2.EvalGroupId=U.EvalGroupId AND ((U.EvaluatorId=P2.UserParticipantId AND " +
                    "P2.UR=1) OR (U.EvaluatedId = P2.NonUserParticipantId OR (U.EvaluatedId=P2.UserParticipantId AND (P2.UR=0 OR P2.UR=3)))))";

            MySqlCommand cmd2 = new MySqlCommand(queryNotas, Manager.Connection, Manager.Transaction);
            cmd2.Parameters.AddWithValue("@EvalId", EvalId);
            cmd2.CommandType = CommandType.Text;
            dr = new SafeDataReader(cmd2.ExecuteReader());

            AVFFRNTUseData UseData = null;

            while (dr.Read())
            {
                UseData = new AVFFRNTUseData();

                UseData.AVFFRId = dr.GetString("AVFFRId");
                UseData.AVFFRNTId = dr.GetString("AVFFRNTId");
                UseData.AVFId = dr.GetString("AVFId");
                UseData.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                UseData.EvalGroupId = dr.GetString("EvalGroupId");
                UseData.EvaluatedId = dr.GetString("EvaluatedId");
                UseData.EvaluatedCode = dr.GetString("EvaluatedCode");
                UseData.EvaluatedName = dr.GetString("EvaluatedName");
                // As above, a value of unspecified kind is treated as UTC by ToLocalTime.
                UseData.EvaluationDate = dr.GetDateTime("EvaluationDate").ToLocalTime();

                // A null comment becomes an empty string; otherwise the binary column is
                // deserialized into a string.
                if (!dr.IsDBNull("EvaluatorComment"))
                {
                    byte[] buffer = Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader, dr.GetOrdinal("EvaluatorComment"));
                    UseData.EvaluatorComment = Util.DesserializeObject<string>(buffer);
                }
                else
                {
                    UseData.EvaluatorComment = String.Empty;
                }

                UseData.EvaluatorId = dr.GetString("EvaluatorId");
                UseData.EvaluatorCode = dr.GetString("EvaluatorCode");
                UseData.EvaluatorName = dr.GetString("EvaluatorName");
                UseData.Id = dr.GetString("Id");
                UseData.NT = dr.GetFloat("NT");
                UseData.Order = dr.GetInt16("Order");
                UseData.ParticipationId = dr.GetString("ParticipationId");

                DataUse.Add(UseData);
            }
            dr.Close();

            // Keeps the first row for each AVFFRNTUse Id, which removes the repeats caused by the
            // P2 join.
            var data =
            from n in DataUse
            group n by n.Id into grp
            select grp.First();

            // Notas is an empty array, not null, when groups exist but no use row matches.
            Notas = data.ToArray();

            return DataReturn.ToArray();
        }

        #endregion

    }
}

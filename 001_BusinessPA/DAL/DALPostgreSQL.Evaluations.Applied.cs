/*
 * Reads and writes the PostgreSQL rows behind registration, user-group links, settings, factor
 * lists and evaluations. Most commands are bound to Manager.Connection and Manager.Transaction, so
 * they run inside the caller's open transaction. Several records are stored as binary blobs:
 * SerializeObject and StringToByteArray2 pack them on write, and GetLongBinaryValue with a
 * DesserializeObject variant unpacks them on read. The evaluation readers run joined, ordered
 * queries and fold runs of rows that share a key into one parent object with child arrays, so
 * their grouping depends on the ORDER BY clauses. GetEvalGroupsDataForEvaluation also opens its
 * own connection from GetConnectionString, so a second reader can stream beside the first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using Csla.Data;
using Npgsql;
using MineRex;
using BusinessPA.BusObjects;

namespace BusinessPA.DAL
{
    partial class DALPostgreSQL : IDALPA, IDisposable
    {
        #region Data Acess

        #region Registration
        /// <summary>
        /// Returns a new RegistrationData even when the table is empty, leaving its fields at their
        /// defaults. If several rows exist, each read overwrites the fields, so the last row
        /// returned wins.
        /// </summary>
        public RegistrationData Fetch_Registration()
        {
            RegistrationData reg = new RegistrationData();
            NpgsqlCommand cmd = new NpgsqlCommand(@"Select * From ""REGISTRATION""", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            NpgsqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                reg.RegistrationKey = Util.GetLongBinaryValue(dr, dr.GetOrdinal("RegistrationKey"));
                // RegistrationName sits in a binary column and is read back through
                // DesserializeObject2. The writers below store it with StringToByteArray2.
                reg.RegistrationName = Util.DesserializeObject2(Util.GetLongBinaryValue(dr, dr.GetOrdinal("RegistrationName")));
            }
            // Closing the reader frees the shared connection for the next command issued through
            // Manager.
            dr.Close();
            return reg;
        }

        /// <summary>
        /// Replaces the whole table with the given record: TRUNCATE first, then a single insert,
        /// both on the caller's transaction. In PostgreSQL TRUNCATE is transactional, so a rollback
        /// by the caller also restores the old rows.
        /// </summary>
        public void Insert_Registration(BusObjects.Registration reg)
        {
            DbCommand cmd = (DbCommand)new NpgsqlCommand(@"TRUNCATE ""REGISTRATION""", Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.ExecuteNonQuery();
            NpgsqlCommand cmd2 = new NpgsqlCommand(@"Insert Into ""REGISTRATION"" (""Id"",""RegistrationKey"", ""RegistrationName"") Values (:Id, :RegistrationKey, :RegistrationName)", Manager.Connection, Manager.Transaction);
            cmd2.Parameters.AddWithValue(":Id", reg.Id);
            cmd2.Parameters.AddWithValue(":RegistrationKey", reg.RegistrationKey);
            // The name is turned into bytes for the binary column, in the form Fetch_Registration
            // reads back.
            cmd2.Parameters.AddWithValue(":RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            // ExecuteNonQuery returns the number of affected rows. Zero means nothing was written,
            // and that case becomes an exception so the caller can abandon its transaction.
            if (cmd2.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro no salvamento das informações de registro.");
            }
        }

        /// <summary>
        /// Updates the row whose Id matches reg.Id. If no row has that Id, the affected count is
        /// zero and an exception is thrown rather than silently doing nothing.
        /// </summary>
        public void Update_Registration(BusObjects.Registration reg)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(@"Update ""REGISTRATION"" Set ""RegistrationKey"" = :RegistrationKey, ""RegistrationName"" = :RegistrationName Where ""Id""=:Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":RegistrationKey", reg.RegistrationKey);
            cmd.Parameters.AddWithValue(":RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            cmd.Parameters.AddWithValue(":Id", reg.Id);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro no salvamento das informações de registro.");
            }
        }
        #endregion

        #region User x Group
        /// <summary>
        /// Links a user to a group. The stored ConcurrencyId is one more than the object's: an
        /// object carrying 0 is saved with 1. A zero row count raises an exception.
        /// </summary>
        public void Insert_UserXGroup(UserXGroup obj)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(@"Insert Into ""USER_X_GROUP"" (""Id"", ""USERId"", ""USERGROUPId"", ""ConcurrencyId"") Values (:Id, :USERId, :USERGROUPId, :ConcurrencyId) ", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            cmd.Parameters.AddWithValue(":USERId", obj.UserId);
            cmd.Parameters.AddWithValue(":USERGROUPId", obj.GroupId);
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro no salvamento das informações de atrubuição de papel a usuário.");
            }
        }
        #endregion

        #region Settings DB Access
        /// <summary>
        /// Reads only the first row's first column, which holds the serialized SettingsData blob.
        /// Returns null when the Settings table has no row.
        /// </summary>
        public SettingsData Fetch_Settings()
        {
            SettingsData rtn = null;
            NpgsqlCommand cmd = new NpgsqlCommand(@"Select * From ""Settings""", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            NpgsqlDataReader dr = cmd.ExecuteReader();
            SafeDataReader dataReader = new SafeDataReader(dr);
            if (dataReader.Read())
            {
                // The column is read by position 0, so the blob deserialized as SettingsData is
                // whatever comes first in the SELECT * result.
                rtn = Util.DesserializeObject<SettingsData>(Util.GetLongBinaryValue(dataReader.DataReader, 0));
            }
            dataReader.Close();
            return rtn;
        }

        /// <summary>
        /// Copies only EmailRegModel and DontShowTrainningVideoTip into a new SettingsData, so any
        /// other SettingsData fields are saved at their defaults. The UPDATE has no WHERE clause,
        /// so every Settings row gets the same blob. The affected count is not checked, so an empty
        /// table stays empty.
        /// </summary>
        public void Update_Settings(BusObjects.Settings obj)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(@"Update ""Settings"" Set ""Data""=:Data", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            SettingsData Data = new SettingsData();
            Data.EmailRegModel = obj.EmailRegModel;
            Data.DontShowTrainningVideoTip = obj.DontShowTrainningVideoTip;
            // SerializeObject turns the SettingsData into the blob that Fetch_Settings
            // deserializes.
            cmd.Parameters.AddWithValue(":Data", Util.SerializeObject(Data));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds a row holding the same two-field blob as Update_Settings without removing existing
        /// rows. Fetch_Settings then reads whichever row the database returns first.
        /// </summary>
        public void Insert_Settings(BusObjects.Settings obj)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(@"Insert Into ""Settings"" (""Data"") Values(:Data)", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            SettingsData Data = new SettingsData();
            Data.EmailRegModel = obj.EmailRegModel;
            Data.DontShowTrainningVideoTip = obj.DontShowTrainningVideoTip;
            cmd.Parameters.AddWithValue(":Data", Util.SerializeObject(Data));
            cmd.ExecuteNonQuery();
        }
        #endregion

        #region Factors DB Access
        /// <summary>
        /// Rows come back sorted by SCHAName. Each Data blob is deserialized, then ConcurrencyId
        /// and SCHADocId are overwritten from their own columns, so the column values win over
        /// anything stored inside the blob.
        /// </summary>
        public SCHAData[] GetSCHAS()
        {
            List<SCHAData> Data = new List<SCHAData>();
            NpgsqlCommand cmd = new NpgsqlCommand(@"Select ""Data"", ""SCHADocId"", ""ConcurrencyId"" From ""SCHA"" ORDER BY ""SCHAName""", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            NpgsqlDataReader dr = cmd.ExecuteReader();
            SafeDataReader dataReader = new SafeDataReader(dr);
            while (dataReader.Read())
            {
                SCHAData Obj = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(dataReader.DataReader, dataReader.GetOrdinal("Data")));
                Obj.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
                Obj.SCHADocId = dataReader.GetInt32("SCHADocId");
                Data.Add(Obj);
            }
            dataReader.Close();
            return Data.ToArray();
        }
        #endregion

        #region Evaluation
        #region Applied
        /// <summary>
        /// Fills three outputs with three queries run one after another on the caller's connection:
        /// the AVFs denied for the evaluation itself, the evaluation's groups with their
        /// participations and group-level denials, and every note row of those groups. Each reader
        /// is closed before the next command starts.
        /// </summary>
        public void GetEvaluationAppliedData(string EvalId, out DeniedAVFData[] DeniedAVFs, out EvalGroupData[] EvalGroups, out AVFFRNTUseData[] Notes)
        {
            #region Fetching Denied AVFS
            List<DeniedAVFData> EvalDeniedAVFs = new List<DeniedAVFData>();
            // The inner join to AVF keeps only denied rows whose AVF row exists and adds its
            // Description and Meaning. D.* supplies Id, AVFId and ConcurrencyId.
            NpgsqlCommand cmd = new NpgsqlCommand(
                @"Select D.*, A.""Description"", A.""Meaning"" From ""DeniedAVF"" D, ""AVF"" A WHERE (D.""ObjectId""=:EvalId And D.""AVFId""=A.""Id"")",
                Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":EvalId", EvalId);
            cmd.CommandType = System.Data.CommandType.Text;
            SafeDataReader dataReader = new SafeDataReader(cmd.ExecuteReader());
            while (dataReader.Read())
            {
                DeniedAVFData DAVFObj = new DeniedAVFData();
                // EvalGroupDenied false marks these entries as denied at evaluation level. The
                // group-level entries built below carry true instead.
                DAVFObj.EvalGroupDenied = false;
                DAVFObj.Id = dataReader.GetString("Id");
                DAVFObj.AVFId = dataReader.GetString("AVFId");
                DAVFObj.ObjectId = EvalId;
                DAVFObj.AVFDescription = dataReader.GetString("Description");
                DAVFObj.AVFMeaning = dataReader.GetString("Meaning");
                DAVFObj.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
                EvalDeniedAVFs.Add(DAVFObj);
            }
            dataReader.Close();
            #endregion

            #region Fetching the Evaluation Groups related to the Evaluation passed on the paramter
            List<EvalGroupData> EvalGroupsGo = new List<EvalGroupData>();
            List<AVFFRNTUseData> Notes1 = new List<AVFFRNTUseData>();
            // Returns one row per participation of each group. The LEFT JOIN repeats each
            // participation once per denied AVF of its group, and a group with no denials still
            // appears with a null AVFId. Sorting by title, group Id, AVFId and then participation
            // Id keeps each group's rows contiguous, which the grouping loop depends on. Example:
            // AVFs a1,a2 with participations p1,p2 give (a1,p1),(a1,p2),(a2,p1),(a2,p2).
            cmd = new NpgsqlCommand(
                @"Select E.""Id"", E.""Title"", E.""Description"",E.""AllowAutoeval"", D.""AVFId"", P.""Data"" ""PData"" From (""EvalGroup"" E INNER JOIN ""Participation"" P ON (P.""EvalGroupId""=E.""Id"" And E.""EvalId""=:EvalId)) LEFT JOIN ""DeniedAVFEG"" D ON E.""Id"" = D.""ObjectId"" Order By E.""Title"", E.""Id"", D.""AVFId"", P.""Id""",
                Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":EvalId", EvalId);
            cmd.CommandType = System.Data.CommandType.Text;
            dataReader = new SafeDataReader(cmd.ExecuteReader());
            EvalGroupData EGData = null;
            List<ParticipationData> ParticipationObjs = new List<ParticipationData>();
            List<DeniedAVFData> EGDeniedAVFs = new List<DeniedAVFData>();
            // LastEGDeniedAVFR holds the previous row's AVFId within the current group. Each
            // denied AVF is then added once, even though it repeats for every participation.
            string LastEGDeniedAVFR = string.Empty, LastPartcipationId = string.Empty;
            while (dataReader.Read())
            {
                // A change of group Id closes the group built so far: its collected participations
                // and denials are stored, it is added, and a new group starts with empty lists.
                // The first row only starts a group, because EGData is still null.
                if ((EGData == null) || (EGData.Id != dataReader.GetString("Id")))
                {
                    if (EGData != null)
                    {
                        EGData.Participations = ParticipationObjs.ToArray();
                        EGData.DeniedAVFs = EGDeniedAVFs.ToArray();
                        EvalGroupsGo.Add(EGData);
                    }
                    EGData = new EvalGroupData();
                    EGData.Id = dataReader.GetString("Id");
                    EGData.Title = dataReader.GetString("Title");
                    EGData.Description = dataReader.GetString("Description");
                    EGData.AllowAutoeval = dataReader.GetBoolean("AllowAutoeval");
                    ParticipationObjs = new List<ParticipationData>();
                    EGDeniedAVFs = new List<DeniedAVFData>();
                    LastEGDeniedAVFR = string.Empty;
                }
                // Within one group, rows arrive sorted by AVFId, so equal ids sit next to each
                // other and a new denial is recorded only when the id differs from the previous
                // row's. Example: AVFIds a1,a1,a2,a2 add a1, then a2. SafeDataReader returns an
                // empty string for a null column, so a group with no denials adds nothing.
                if (string.IsNullOrEmpty(LastEGDeniedAVFR) || LastEGDeniedAVFR != dataReader.GetString("AVFId"))
                {
                    LastEGDeniedAVFR = dataReader.GetString("AVFId");
                    if (!string.IsNullOrEmpty(LastEGDeniedAVFR))
                    {
                        DeniedAVFData DeniedAVFObj = new DeniedAVFData();
                        DeniedAVFObj.EvalGroupDenied = true;
                        DeniedAVFObj.AVFId = LastEGDeniedAVFR;
                        EGDeniedAVFs.Add(DeniedAVFObj);
                    }
                }
                // Every row carries a participation blob. Because participations repeat once per
                // denied AVF, the Any check keeps each participation Id once per group. Example:
                // rows p1,p2,p1,p2 keep only the first p1 and the first p2.
                ParticipationData PartcipationObj = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(dataReader.DataReader, dataReader.GetOrdinal("PData")));
                if (!ParticipationObjs.Any(p => p.Id == PartcipationObj.Id))
                {
                    LastPartcipationId = PartcipationObj.Id;
                    ParticipationObjs.Add(PartcipationObj);
                }
            }
            dataReader.Close();
            // Flushes the last group, which the loop never closes because no later row has a
            // different Id. This is skipped when the query returned no rows.
            if (EGData != null)
            {
                EGData.Participations = ParticipationObjs.ToArray();
                EGData.DeniedAVFs = EGDeniedAVFs.ToArray();
                EvalGroupsGo.Add(EGData);
            }
            #endregion

            #region Fetching the AVF FRNT Use related to all the Evaluation Groups of the Evaluation passed on the paramter
            // Selects the notes of every group of the evaluation. Joining through Participation
            // repeats each note once per participation in its group, so rows are sorted by note Id
            // and the loop keeps the first row of each run.
            cmd = new NpgsqlCommand(
                @"Select U.* From (""EvalGroup"" E INNER JOIN ""Participation"" P ON (P.""EvalGroupId""=E.""Id"" And E.""EvalId""=:EvalId)) INNER JOIN ""AVFFRNTUSE"" U ON (E.""Id""=U.""EvalGroupId"") ORDER By U.""Id""",
                Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":EvalId", EvalId);
            cmd.CommandType = System.Data.CommandType.Text;
            dataReader = new SafeDataReader(cmd.ExecuteReader());
            string LastNoteId = string.Empty;
            AVFFRNTUseData NoteObj = null;
            while (dataReader.Read())
            {
                // Compares with the previous row's Id; the ORDER BY on U.Id puts duplicates next
                // to each other, so one AVFFRNTUseData is built per note. Example: Ids n1,n1,n2
                // build n1 and n2.
                if (LastNoteId != dataReader.GetString("Id"))
                {
                    NoteObj = new AVFFRNTUseData();
                    NoteObj.AVFFRId = dataReader.GetString("AVFFRId");
                    NoteObj.AVFFRNTId = dataReader.GetString("AVFFRNTId");
                    NoteObj.AVFId = dataReader.GetString("AVFId");
                    NoteObj.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
                    NoteObj.EvalGroupId = dataReader.GetString("EvalGroupId");
                    NoteObj.EvaluatedId = dataReader.GetString("EvaluatedId");
                    NoteObj.EvaluatedCode = dataReader.GetString("EvaluatedCode");
                    NoteObj.EvaluatedName = dataReader.GetString("EvaluatedName");
                    NoteObj.EvaluationDate = dataReader.GetDateTime("EvaluationDate");
                    // A null EvaluatorComment becomes an empty string. A stored comment is a
                    // serialized string blob that is deserialized.
                    if (!dataReader.IsDBNull("EvaluatorComment"))
                    {
                        byte[] buffer = Util.GetLongBinaryValue(dataReader.DataReader as NpgsqlDataReader, dataReader.GetOrdinal("EvaluatorComment"));
                        NoteObj.EvaluatorComment = Util.DesserializeObject<string>(buffer);
                    }
                    else
                    {
                        NoteObj.EvaluatorComment = string.Empty;
                    }
                    NoteObj.EvaluatorId = dataReader.GetString("EvaluatorId");
                    NoteObj.EvaluatorCode = dataReader.GetString("EvaluatorCode");
                    NoteObj.EvaluatorName = dataReader.GetString("EvaluatorName");
                    NoteObj.Id = dataReader.GetString("Id");
                    NoteObj.NT = dataReader.GetFloat("NT");
                    NoteObj.Order = dataReader.GetInt16("Order");
                    NoteObj.ParticipationId = dataReader.GetString("ParticipationId");
                    Notes1.Add(NoteObj);
                    LastNoteId = NoteObj.Id;
                }
            }
            dataReader.Close();
            #endregion

            // The outputs are assigned only after all three readers are closed.
            DeniedAVFs = EvalDeniedAVFs.ToArray();
            EvalGroups = EvalGroupsGo.ToArray();
            Notes = Notes1.ToArray();
        }
        #endregion

        #region Appliable
        /// <summary>
        /// Returns the groups of an evaluation in which UserId holds a role that passes the checks
        /// below. Each group carries the participations that user may see and the group's denied
        /// AVFs, and AVFFRNTUses receives the notes the user wrote as evaluator. Groups and
        /// participations are read on the caller's connection, while group denials stream from a
        /// second reader on a connection opened here. An Npgsql connection holds one open reader at
        /// a time, which is why the second connection is needed.
        /// </summary>
        public EvalGroupData[] GetEvalGroupsDataForEvaluation(string UserId, string EvalId, bool AllowAutoEval, out AVFFRNTUseData[] AVFFRNTUses)
        {
            NpgsqlConnection conn = null;
            NpgsqlTransaction trans = null;
            SafeDataReader dataReader = null;
            SafeDataReader dataReader2 = null;
            try
            {
                #region Command And Data Analysis Definitions
                // sqlEG_D yields one row per participation, sorted by title, group Id and
                // participation Id. sqlEG_D2 yields one row per denied AVF of each distinct group,
                // or one row with a null AVFId for a group with none, sorted by the same title and
                // group Id keys. Because of this shared order, both readers can walk forward
                // through the groups in step.
                string sqlEG_D = "Select E.\"Id\", E.\"Title\", E.\"Description\",E.\"AllowAutoeval\", P.\"Data\" \"PData\" From \"EvalGroup\" E INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId) Order By E.\"Title\", E.\"Id\", P.\"Id\"";
                string sqlEG_D2 = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" FROM (Select Distinct E.\"Title\", E.\"Id\" From \"EvalGroup\" E, \"Participation\" P Where ( P.\"EvalGroupId\"=E.\"Id\" AND E.\"EvalId\"=:EvalId)) EG LEFT JOIN \"DeniedAVFEG\" D ON EG.\"Id\" = D.\"ObjectId\" Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";
                NpgsqlCommand cmd = new NpgsqlCommand(sqlEG_D, Manager.Connection, Manager.Transaction);
                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.CommandType = System.Data.CommandType.Text;
                dataReader = new SafeDataReader(cmd.ExecuteReader());
                // The separate connection lets dataReader2 stay open while dataReader is still
                // reading on Manager.Connection. It runs in its own transaction, so it does not
                // see uncommitted changes made in the caller's transaction.
                conn =  new NpgsqlConnection(GetConnectionString());
                conn.Open();
                trans = conn.BeginTransaction();
                NpgsqlCommand cmd2 = new NpgsqlCommand(sqlEG_D2, conn, trans);
                cmd2.Parameters.AddWithValue(":EvalId", EvalId);
                cmd2.CommandType = System.Data.CommandType.Text;
                dataReader2 = new SafeDataReader(cmd2.ExecuteReader());
                // CanContinueDR2 tracks whether dataReader2 still sits on a row. It is advanced
                // only inside the denial-matching loops and is never rewound.
                bool CanContinueDR2 = dataReader2.Read();
                #endregion

                #region Fetching Evaluation Groups the User Plays Some Part and Also Validating UserRole And Denied AVFRs
                List<EvalGroupData> EvalGroupObjs = new List<EvalGroupData>();
                EvalGroupData EGData = null;
                // start marks that dataReader2 has reached the current group's rows. Rows of
                // groups dropped by the role filter are read past until then.
                bool start = false;
                // With no group rows, returns an empty array and leaves AVFFRNTUses null. The
                // finally block still closes the readers and commits and closes the second
                // connection.
                if (!dataReader.Read())
                {
                    AVFFRNTUses = null;
                    
                    return EvalGroupObjs.ToArray();
                }
                EGData = new EvalGroupData();
                EGData.Id = dataReader.GetString("Id");
                EGData.Title = dataReader.GetString("Title");
                EGData.Description = dataReader.GetString("Description");
                EGData.AllowAutoeval = dataReader.GetBoolean("AllowAutoeval");
                byte[] buffer = Util.GetLongBinaryValue(dataReader.DataReader, dataReader.GetOrdinal("PData"));
                ParticipationData PartcipationObj = Util.DesserializeObject<ParticipationData>(buffer);
                // Role rules for a participation of the user. A participation that is only
                // evaluated gives the Evaluated role, and only when the caller allows
                // self-evaluation and both the group and that participation allow it. Any
                // evaluator or auxiliary-evaluator participation gives the Evaluator role. A group
                // is kept at flush time only if UserRole is above zero.
                if (PartcipationObj.UserParticipantId == UserId)
                {
                    if (PartcipationObj.IsEvaluated && !PartcipationObj.IsAuxiliaryEvaluator && !PartcipationObj.IsEvaluator)
                    {
                        if (AllowAutoEval)
                        {
                            if (EGData.AllowAutoeval)
                            {
                                if (PartcipationObj.AllowAutoeval)
                                {
                                    EGData.UserRole = (int)EvalGroupData.Roles.Evaluated;
                                }
                            }
                        }
                    }
                    else if (PartcipationObj.IsAuxiliaryEvaluator || PartcipationObj.IsEvaluator)
                    {
                        EGData.UserRole = (int)EvalGroupData.Roles.Evaluator;
                    }
                }
                List<ParticipationData> ParticipationObjs = new List<ParticipationData>();
                List<DeniedAVFData> EGDeniedAVFs = new List<DeniedAVFData>();
                string LastPartcipationId = string.Empty, LastEGDeniedAVFR = string.Empty;
                // This first row was role-checked above but not added to ParticipationObjs. The
                // first pass of the loop re-reads the same current row, and because
                // LastPartcipationId starts empty, the row is processed again here and added if it
                // is evaluated.
                do
                {
                    // At a group boundary, the finished group is kept only if the user got a role.
                    // An evaluator sees all evaluated participations; an evaluated user sees only
                    // their own. dataReader2 is then advanced to collect that group's denials.
                    if (EGData.Id != dataReader.GetString("Id"))
                    {
                        if (EGData.UserRole > 0)
                        {
                            if (EGData.UserRole == (int)EvalGroupData.Roles.Evaluator)
                            {
                                EGData.Participations = ParticipationObjs.ToArray();
                            }
                            else
                            {
                                EGData.Participations = ParticipationObjs.Where(prt => prt.UserParticipantId == UserId).ToArray();
                            }
                            LastEGDeniedAVFR = string.Empty;
                            start = false;
                            // Walks dataReader2 forward. Rows before the current group are
                            // skipped, and each distinct non-empty AVFId of the current group adds
                            // one denial. The first row of a later group stops the walk without
                            // being consumed, so it remains for the next kept group. Example: rows
                            // G1/a1, G2/a2, G2/a3, G3/null with current group G2 skip G1, add a2
                            // and a3, and stop at G3.
                            while (CanContinueDR2)
                            {
                                string EGId = dataReader2.GetString("EGId");
                                if (!start)
                                {
                                    if (EGId == EGData.Id)
                                    {
                                        start = true;
                                    }
                                }
                                if (start)
                                {
                                    if (EGId != EGData.Id)
                                    {
                                        break;
                                    }
                                    string AVFId = dataReader2.GetString("AVFId");
                                    if (!string.IsNullOrEmpty(AVFId))
                                    {
                                        if (AVFId != LastEGDeniedAVFR)
                                        {
                                            DeniedAVFData DeniedAVFObj = new DeniedAVFData();
                                            DeniedAVFObj.EvalGroupDenied = true;
                                            DeniedAVFObj.ObjectId = EGId;
                                            DeniedAVFObj.AVFId = AVFId;
                                            EGDeniedAVFs.Add(DeniedAVFObj);
                                            LastEGDeniedAVFR = AVFId;
                                        }
                                    }
                                }
                                CanContinueDR2 = dataReader2.Read();
                            }
                            EGData.DeniedAVFs = EGDeniedAVFs.ToArray();
                            EvalGroupObjs.Add(EGData);
                        }
                        // Starts the next group with empty participation and denial lists. Its
                        // UserRole is set only by the role checks on its own rows.
                        EGData = new EvalGroupData();
                        EGData.Id = dataReader.GetString("Id");
                        EGData.Title = dataReader.GetString("Title");
                        EGData.Description = dataReader.GetString("Description");
                        EGData.AllowAutoeval = dataReader.GetBoolean("AllowAutoeval");
                        ParticipationObjs = new List<ParticipationData>();
                        EGDeniedAVFs = new List<DeniedAVFData>();
                    }
                    buffer = Util.GetLongBinaryValue(dataReader.DataReader, dataReader.GetOrdinal("PData"));
                    PartcipationObj = Util.DesserializeObject<ParticipationData>(buffer);
                    // Skips a participation whose Id matches the previous row's. Rows are sorted
                    // by participation Id within a group.
                    if (LastPartcipationId != PartcipationObj.Id)
                    {
                        LastPartcipationId = PartcipationObj.Id;
                        if (PartcipationObj.UserParticipantId == UserId)
                        {
                            if (PartcipationObj.IsEvaluated && !PartcipationObj.IsAuxiliaryEvaluator && !PartcipationObj.IsEvaluator)
                            {
                                if (AllowAutoEval)
                                {
                                    if (EGData.AllowAutoeval)
                                    {
                                        if (PartcipationObj.AllowAutoeval)
                                        {
                                            EGData.UserRole = (int)EvalGroupData.Roles.Evaluated;
                                        }
                                    }
                                }
                            }
                            else if (PartcipationObj.IsAuxiliaryEvaluator || PartcipationObj.IsEvaluator)
                            {
                                EGData.UserRole = (int)EvalGroupData.Roles.Evaluator;
                            }
                        }
                        // Only evaluated participations are listed, whatever the user's own role.
                        // Evaluator-only participations still count toward the role check above.
                        if (PartcipationObj.IsEvaluated)
                        {
                            ParticipationObjs.Add(PartcipationObj);
                        }
                    }
                } while (dataReader.Read());
                dataReader.Close();
                // Flushes the last group, which has no later row to trigger the boundary code.
                // EGData is non-null here because the first row was read before the loop.
                if (EGData.UserRole > 0)
                {
                    if (EGData.UserRole == (int)EvalGroupData.Roles.Evaluator)
                    {
                        EGData.Participations = ParticipationObjs.ToArray();
                    }
                    else
                    {
                        EGData.Participations = ParticipationObjs.Where(prt => prt.UserParticipantId == UserId).ToArray();
                    }
                    LastEGDeniedAVFR = string.Empty;
                    start = false;
                    while (CanContinueDR2)
                    {
                        string EGId = dataReader2.GetString("EGId");
                        if (!start)
                        {
                            if (EGId == EGData.Id)
                            {
                                start = true;
                            }
                        }
                        if (start)
                        {
                            if (EGId != EGData.Id)
                            {
                                break;
                            }
                            string AVFId = dataReader2.GetString("AVFId");
                            if (!string.IsNullOrEmpty(AVFId))
                            {
                                if (AVFId != LastEGDeniedAVFR)
                                {
                                    DeniedAVFData DeniedAVFObj = new DeniedAVFData();
                                    DeniedAVFObj.EvalGroupDenied = true;
                                    DeniedAVFObj.ObjectId = EGId;
                                    DeniedAVFObj.AVFId = AVFId;
                                    EGDeniedAVFs.Add(DeniedAVFObj);
                                    LastEGDeniedAVFR = AVFId;
                                }
                            }
                        }
                        CanContinueDR2 = dataReader2.Read();
                    }
                    EGData.DeniedAVFs = EGDeniedAVFs.ToArray();
                    EvalGroupObjs.Add(EGData);
                }
                // dataReader2 is closed before the notes query. The second connection stays open
                // until the catch or finally block.
                dataReader2.Close();
                #endregion

                #region Feeching All Notes Related to Evaluations and the End User is the Evaluator
                List<AVFFRNTUseData> UserNotes = new List<AVFFRNTUseData>();
                // Notes are joined on their own ParticipationId and filtered to EvaluatorId equal
                // to UserId, so only notes the user wrote as evaluator come back. The Id-change
                // check below still drops any adjacent repeats.
                cmd = new NpgsqlCommand(
                    @"Select U.* From (""EvalGroup"" E INNER JOIN ""Participation"" P ON (E.""EvalId""=:EvalId AND P.""EvalGroupId""=E.""Id"")) INNER JOIN ""AVFFRNTUSE"" U ON (P.""Id""=U.""ParticipationId"" And U.""EvaluatorId""=:UserId) ORDER By U.""Id""",
                    Manager.Connection, Manager.Transaction);
                cmd.Parameters.AddWithValue(":EvalId", EvalId);
                cmd.Parameters.AddWithValue(":UserId", UserId);
                cmd.CommandType = System.Data.CommandType.Text;
                dataReader = new SafeDataReader(cmd.ExecuteReader());
                string LastNoteId = string.Empty;
                AVFFRNTUseData NoteObj = null;
                while (dataReader.Read())
                {
                    if (LastNoteId != dataReader.GetString("Id"))
                    {
                        NoteObj = new AVFFRNTUseData();
                        NoteObj.AVFFRId = dataReader.GetString("AVFFRId");
                        NoteObj.AVFFRNTId = dataReader.GetString("AVFFRNTId");
                        NoteObj.AVFId = dataReader.GetString("AVFId");
                        NoteObj.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
                        NoteObj.EvalGroupId = dataReader.GetString("EvalGroupId");
                        NoteObj.EvaluatedId = dataReader.GetString("EvaluatedId");
                        NoteObj.EvaluatedCode = dataReader.GetString("EvaluatedCode");
                        NoteObj.EvaluatedName = dataReader.GetString("EvaluatedName");
                        NoteObj.EvaluationDate = dataReader.GetDateTime("EvaluationDate");
                        // A null comment becomes an empty string; a stored comment is a serialized
                        // string blob.
                        if (!dataReader.IsDBNull("EvaluatorComment"))
                        {
                            buffer = Util.GetLongBinaryValue(dataReader.DataReader as NpgsqlDataReader, dataReader.GetOrdinal("EvaluatorComment"));
                            NoteObj.EvaluatorComment = Util.DesserializeObject<string>(buffer);
                        }
                        else
                        {
                            NoteObj.EvaluatorComment = string.Empty;
                        }
                        NoteObj.EvaluatorId = dataReader.GetString("EvaluatorId");
                        NoteObj.EvaluatorCode = dataReader.GetString("EvaluatorCode");
                        NoteObj.EvaluatorName = dataReader.GetString("EvaluatorName");
                        NoteObj.Id = dataReader.GetString("Id");
                        NoteObj.NT = dataReader.GetFloat("NT");
                        NoteObj.Order = dataReader.GetInt16("Order");
                        NoteObj.ParticipationId = dataReader.GetString("ParticipationId");
                        UserNotes.Add(NoteObj);
                        LastNoteId = NoteObj.Id;
                    }
                }
                dataReader.Close();
                AVFFRNTUses = UserNotes.ToArray();
                #endregion
                
                return EvalGroupObjs.ToArray();
            }
            catch (Exception)
            {
                // On failure, both readers are closed, the second connection's transaction is
                // rolled back and that connection is closed before rethrowing. The finally block
                // then finds the connection no longer open and commits nothing.
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }
                if (dataReader2 != null && !dataReader2.IsClosed)
                {
                    dataReader2.Close();
                }
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    if (trans != null)
                    {
                        trans.Rollback();
                    }
                    conn.Close();
                }
                throw;
            }
            finally
            {
                // On the normal path, including the early return, closes whichever reader is still
                // open and commits and closes the second connection, which ran only the denial
                // SELECT.
                if (dataReader != null && !dataReader.IsClosed)
                {
                    dataReader.Close();
                }
                if (dataReader2 != null && !dataReader2.IsClosed)
                {
                    dataReader2.Close();
                }
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    if (trans != null)
                    {
                        trans.Commit();
                    }
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Lists each evaluation once, because of Distinct, where the user has a participation with
        /// UR above zero, the evaluation is not suspended and its date window includes the
        /// parameter date. Results are sorted by title.
        /// </summary>
        public EVALData[] GetEvaluationsForUser(string UserId)
        {
            List<EVALData> Data = new List<EVALData>();
            // COALESCE replaces a missing start or end date with a fixed default that the equality
            // test then matches. So a null bound, that default value itself or '-infinity' leaves
            // that side of the window open; otherwise :UTCDate must fall between StartDate and
            // EndDate inclusive.
            NpgsqlCommand cmd = new NpgsqlCommand("Select Distinct E.\"Id\", E.\"Title\", E.\"ConcurrencyId\" " +
                "From \"EVAL\" E, \"EvalGroup\" EG, \"Participation\" P " +
                "WHERE P.\"UserParticipantId\"=:UserId And P.\"UR\" > 0 And P.\"EvalGroupId\"=EG.\"Id\" " +
                "And EG.\"EvalId\"=E.\"Id\" And E.\"Suspended\"=false " +
                "And ((COALESCE(E.\"StartDate\", '1000-01-01') = '1000-01-01' OR COALESCE(E.\"StartDate\", '1000-01-01') = '-infinity' OR :UTCDate >= COALESCE(E.\"StartDate\", '1000-01-01')) "+
                "And (COALESCE(E.\"EndDate\", '9999-01-01') = '9999-01-01' OR COALESCE(E.\"EndDate\", '9999-01-01') = '-infinity' OR :UTCDate <= COALESCE(E.\"EndDate\", '9999-01-01'))) " +
                "Order By E.\"Title\"",
                Manager.Connection, Manager.Transaction) { CommandType = System.Data.CommandType.Text };
            cmd.Parameters.AddWithValue(":UserId", UserId);
            // The parameter is today's local date at midnight converted to UTC. Example: at UTC+2,
            // local midnight becomes 22:00 UTC on the previous calendar day.
            cmd.Parameters.AddWithValue(":UTCDate", DateTime.Now.Date.ToUniversalTime());
            SafeDataReader dataReader = new SafeDataReader(cmd.ExecuteReader());
            EVALData Obj = null;
            while (dataReader.Read())
            {
                Obj = new EVALData();
                Obj.Id = dataReader.GetString("Id");
                Obj.Title = dataReader.GetString("Title");
                Obj.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
                Data.Add(Obj);
            }
            dataReader.Close();
            return Data.ToArray();
        }
        #endregion

        #region Reports
        /// <summary>
        /// With a blank UserId, lists every evaluation by title. Otherwise it lists only
        /// evaluations where the user has a participation with UR equal to 1 and Evtor_Rpts is
        /// true. The Distinct subquery removes repeats that come from several groups or
        /// participations.
        /// </summary>
        public EVALData[] GetEvaluationsForEvaluatorReport(string UserId = "")
        {
            List<EVALData> Data = new List<EVALData>();
            // The command starts with empty text and gets its SQL after the branch, so the UserId
            // parameter is bound only when the filtered query uses it.
            NpgsqlCommand cmd = new NpgsqlCommand(string.Empty, Manager.Connection, Manager.Transaction);
            string sqlEVALS;
            if (Util.IsNullOrBlank(UserId))
            {
                sqlEVALS = "Select E.\"Id\", E.\"Title\" From \"EVAL\" E Order By E.\"Title\"";
            }
            else
            {
                sqlEVALS =
                    "Select E2.\"Id\", E2.\"Title\" From (" +
                    "Select Distinct E.\"Id\", E.\"Title\", E.\"ConcurrencyId\" From \"EVAL\" E, \"EvalGroup\" EG, \"Participation\" P " +
                    "WHERE P.\"UserParticipantId\"=:UserId And P.\"UR\" = 1 And P.\"EvalGroupId\"=EG.\"Id\" And EG.\"EvalId\"=E.\"Id\" And E.\"Evtor_Rpts\"=True) E2 " +
                    "Inner Join \"EVAL\" E3 ON E2.\"Id\"=E3.\"Id\" Order By E2.\"Title\"";
                cmd.Parameters.AddWithValue(":UserId", UserId);
            }
            cmd.CommandText = sqlEVALS;
            cmd.CommandType = CommandType.Text;
            SafeDataReader dataReader = new SafeDataReader(cmd.ExecuteReader());
            EVALData Obj = null;
            while (dataReader.Read())
            {
                Obj = new EVALData();
                Obj.Id = dataReader.GetString("Id");
                Obj.Title = dataReader.GetString("Title");
                Data.Add(Obj);
            }
            dataReader.Close();
            return Data.ToArray();
        }

        /// <summary>
        /// Counts the evaluations that GetEvaluationsForEvaluatorReport would list for the same
        /// UserId, using the same filter without ordering.
        /// </summary>
        public int GetEvaluationCountForEvaluatorReport(string UserId = "")
        {
            long Rtn = 0;
            NpgsqlCommand cmd = new NpgsqlCommand(string.Empty, Manager.Connection, Manager.Transaction);
            string sqlCount;
            if (Util.IsNullOrBlank(UserId))
            {
                sqlCount = "Select Count(E.\"Id\") From \"EVAL\" E";
            }
            else
            {
                sqlCount =
                    "Select Count(E2.\"Id\") From (" +
                    "Select Distinct E.\"Id\", E.\"Title\", E.\"ConcurrencyId\" From \"EVAL\" E, \"EvalGroup\" EG, \"Participation\" P " +
                    "WHERE P.\"UserParticipantId\"=:UserId And P.\"UR\" = 1 And P.\"EvalGroupId\"=EG.\"Id\" And EG.\"EvalId\"=E.\"Id\" And E.\"Evtor_Rpts\"=True) E2 " +
                    "Inner Join \"EVAL\" E3 ON E2.\"Id\"=E3.\"Id\"";
                cmd.Parameters.AddWithValue(":UserId", UserId);
            }
            cmd.CommandText = sqlCount;
            cmd.CommandType = CommandType.Text;
            SafeDataReader dataReader = new SafeDataReader(cmd.ExecuteReader());
            // COUNT returns a single bigint row, read as Int64 and narrowed to int on return. With
            // no matching evaluations the result is 0.
            while (dataReader.Read())
            {
                Rtn = dataReader.GetInt64(0);
            }
            dataReader.Close();
            return (int)Rtn;
        }
        #endregion
        #endregion

        #endregion
    }
}

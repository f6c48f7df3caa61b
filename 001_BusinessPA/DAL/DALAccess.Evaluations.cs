/*
 * Reads and writes evaluation-related records in an OLE DB database through the shared Manager
 * connection and transaction. Most entities are stored as a serialized blob in a Data column, next
 * to a few plain columns used for lookup, ordering and concurrency. Reads deserialize the blob and
 * then overwrite fields such as ConcurrencyId and SCHADocId from their own columns. Schema import
 * inserts the header row, reads it back to obtain its SCHADocId, rewrites it through Update_SCHA,
 * and then inserts child records, each parent before its children. Evaluation updates use an
 * optimistic check on ConcurrencyId, and the Registration and Settings tables are handled as
 * single-row tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.OleDb;
using Csla.Data;
using MineRex;
using Csla.Serialization.Mobile;
using System.Data;
using System.Windows;

namespace BusinessPA.DAL
{
    internal partial class DALAccess : IDALPA, IDisposable
    {
        public EVALData Fetch_EVAL(string ideval)
        {
            // The left join lets an evaluation load even when its schema row is missing; SCHADocId
            // and SData then come back as DBNull and are skipped below.
            OleDbCommand cmd = new OleDbCommand("Select E.*,S.SCHADocId, S.Data as SData From EVAL As E Left Join SCHA As S On (E.SCHAId=S.Id) Where E.Id=@Id",
                Manager.Connection, Manager.Transaction)
                { CommandType = System.Data.CommandType.Text };
            // OLE DB binds parameters by position, so the order of AddWithValue calls here and in
            // the other commands must follow the order of the placeholders in the SQL.
            cmd.Parameters.AddWithValue("@Id", ideval);
            SafeDataReader dataReader = new SafeDataReader(cmd.ExecuteReader());

            // Stays null when no row has the given Id, so callers get null rather than an
            // exception. If several rows matched, the last one read would win.
            EVALData evalData = null;
            SCHAData schemaData = null;

            while (dataReader.Read())
            {
                // The blob holds the whole evaluation, including an embedded copy of its schema
                // data, and is read in full as a long binary value.
                evalData = Util.DesserializeObject<EVALData>(Util.GetLongBinaryValue(dataReader.DataReader as OleDbDataReader, dataReader.GetOrdinal("Data")));
                if (!dataReader.IsDBNull("SCHADocId"))
                {
                    // The embedded schema copy is given the SCHADocId from the joined SCHA row,
                    // because that column holds the current value.
                    evalData.SchemaData.SCHADocId = dataReader.GetInt32("SCHADocId");
                }
                // Registration data is borrowed from the stored schema only when the embedded copy
                // requires registration, has none of its own, and the joined row actually has
                // schema data to deserialize.
                if (evalData.SchemaData.RegistrationRequired && (evalData.SchemaData.RegistrationData == null) && (!dataReader.IsDBNull("SData")))
                {
                    schemaData = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(dataReader.DataReader as OleDbDataReader, dataReader.GetOrdinal("SData")));
                    if (schemaData.RegistrationData != null)
                    { evalData.SchemaData.RegistrationData = schemaData.RegistrationData; }
                }
                // Update_EVAL stores -1 as ConcurrencyId inside the blob, so the value from the
                // column is the one that counts.
                evalData.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
            }
            dataReader.Close();
            return evalData;
        }

        /// <summary>
        /// Builds the same object graph as GetFullSCHA. The only difference is that it passes true
        /// instead of false as the second argument to GetAVFS.
        /// </summary>
        public SCHAData GetFullSCHAForEVAL(string SchaId)
        {
            SCHAData will = Fetch_SCHA(SchaId);
            // The AVFs are loaded first because each one then needs its own AVFFRS list fetched by
            // its Id.
            will.AVFs = GetAVFS(SchaId, true);
            foreach (AVFData avf in will.AVFs)
            {
                avf.AVFFRS = GetAVFFRS(avf.Id);
            }
            will.DISCAVFEXs = GetDISCAVFEXS(SchaId);
            // Each DISCAVFEX gets its RefAVFs through a separate query keyed on its Id, so this
            // costs one query per entry.
            foreach (DISCAVFEXData disavfex in will.DISCAVFEXs)
            {
                disavfex.RefAVFs = GetRefAVFS(disavfex.Id);
            }
            will.DISCAVFs = GetDISCAVFS(SchaId);
            return will;
        }

        /// <summary>
        /// Assembles the schema record and its child collections in this order: the AVFs with their
        /// AVFFRS, then the DISCAVFEXs with their RefAVFs, then the DISCAVFs.
        /// </summary>
        public SCHAData GetFullSCHA(string SchaId)
        {
            SCHAData will = Fetch_SCHA(SchaId);
            will.AVFs = GetAVFS(SchaId, false);
            foreach (AVFData avf in will.AVFs)
            {
                avf.AVFFRS = GetAVFFRS(avf.Id);
            }
            will.DISCAVFEXs = GetDISCAVFEXS(SchaId);
            foreach (DISCAVFEXData disavfex in will.DISCAVFEXs)
            {
                disavfex.RefAVFs = GetRefAVFS(disavfex.Id);
            }
            will.DISCAVFs = GetDISCAVFS(SchaId);
            return will;
        }

        /// <summary>
        /// Returns true when at least one row of Tablename has FieldnameId equal to ObjectId.
        /// </summary>
        public bool ExistsObject(object ObjectId, string FieldnameId, string Tablename)
        {
            // Column and table names cannot be passed as parameters, so they are concatenated into
            // the SQL. Only letters, digits and underscores are accepted: "EVAL" passes, while
            // "EVAL E" fails on its space. An empty name also throws.
            if (string.IsNullOrEmpty(FieldnameId) || string.IsNullOrEmpty(Tablename)
                || !FieldnameId.All(ch => char.IsLetterOrDigit(ch) || ch == '_')
                || !Tablename.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
            { throw new ArgumentException("Nome de campo ou tabela inválido."); }
            OleDbCommand cmd = new OleDbCommand("Select " + FieldnameId + " From " + Tablename + " Where " + FieldnameId + "=@Id",
                Manager.Connection, Manager.Transaction) 
                {CommandType = System.Data.CommandType.Text};
            // The value being compared is still passed as a parameter. Only the identifiers are
            // spliced into the SQL text.
            cmd.Parameters.AddWithValue("@Id", ObjectId);
            SafeDataReader dataReader = new SafeDataReader(cmd.ExecuteReader());
            bool exists = dataReader.Read();
            dataReader.Close();
            return exists;
        }

        /// <summary>
        /// Writes a business-layer schema and all of its children to the database and returns the
        /// stored schema data, including its SCHADocId.
        /// </summary>
        public SCHAData Import_SCHA(BusinessPA.BusObjects.SCHA obj, bool update)
        {
            // With update set, the existing schema row is deleted first, so the insert below does
            // not collide on the same Id.
            if (update) {Delete_SCHA(obj.Id);}
            SCHAData data;
            // The blob copy stores ConcurrencyId as -1, because the real value lives in the
            // ConcurrencyId column.
            data = new SCHAData { ConcurrencyId = -1, CreationDate = obj.CreationDate, CreatorId = obj.CreatorId,
                Creator = obj.Creator, CreatorCode = obj.CreatorCode, CreatorEntityName = obj.CreatorEntityName, CreatorDocumentation = obj.CreatorDocumentation,
                EvaluationsLimit = obj.EvaluationsLimit, ParticipationsPerEvaluation = obj.ParticipationsPerEvaluation,
                MainEvaluatorsLimit = obj.MainEvaluatorsLimit, Description = obj.Description, Id = obj.Id,
                LastEditionDate = obj.LastEditionDate, LastEditor = obj.LastEditor, LastEditorCode = obj.LastEditorCode,
                Password = obj.Password, PasswordAnswer = obj.PasswordAnswer, PasswordQuestion = obj.PasswordQuestion,
                HideFraseNotesValues = obj.HideFraseNotesValues, ImageLinkTo = obj.ImageLinkTo, ImageLink = obj.ImageLink };
            // Registration is serialized separately and embedded as bytes. When obj.Registration
            // is null, RegistrationData is left unset.
            if (obj.Registration != null) { data.RegistrationData = Util.SerializeObject(obj.Registration); }
            data.RegistrationRequired = obj.RegistrationRequired;
            data.SCHAName = obj.SCHAName;
            data.SCHAType = obj.SCHAType;
            data.Version = obj.Version;
            data.Subversion = obj.Subversion;
            OleDbCommand cmd = new OleDbCommand("Insert INTO SCHA (Id,SCHAName,SCHAType,Version,Subversion,Data,CreatorEntityName, ConcurrencyId) " +
                                                "Values (@Id,@SCHAName,@SCHAType,@Version,@Subversion,@Data,@CreatorEntityName,@ConcurrencyId)",
                Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            cmd.Parameters.AddWithValue("@SCHAName", obj.SCHAName);
            cmd.Parameters.AddWithValue("@SCHAType", obj.SCHAType);
            cmd.Parameters.AddWithValue("@Version", obj.Version);
            cmd.Parameters.AddWithValue("@Subversion", obj.Subversion);
            // The serialized blob is built from data, not from obj, so only the fields copied
            // above are persisted inside it.
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.Parameters.AddWithValue("@CreatorEntityName", obj.CreatorEntityName);
            // The stored ConcurrencyId starts one above the business object's value; an object
            // holding 0 is inserted with 1.
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            int intres = cmd.ExecuteNonQuery();
            // An insert that affected no rows is treated as a failure.
            if (intres == 0)
            { throw new Exception("Erro inderterminado na inclusão de esquema de avaliação." + Environment.NewLine + "Esquema: " + obj.Description); }
            // The row is read back because SCHADocId is not supplied by the insert, and it is
            // needed before the blob can be rewritten with it.
            cmd = new OleDbCommand("Select * From SCHA  Where Id=@Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            SafeDataReader dataReader = new SafeDataReader(cmd.ExecuteReader());

            int schadocid;
            SCHAData schadata;
            if (dataReader.Read())
            {
                schadocid = dataReader.GetInt32("SCHADocId");
                schadata = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(dataReader.DataReader as OleDbDataReader, dataReader.GetOrdinal("Data")));
                schadata.SCHADocId = schadocid;
                // At this point schadata reflects exactly what is stored: the blob contents plus
                // the SCHADocId and ConcurrencyId columns.
                schadata.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
            }
            else
            {
                dataReader.Close();
                throw new MineRex.InfoException("Erro indeterminado na importação do esquema.");
            }
            dataReader.Close();

            // Update para atualizar o SCHADocId
            Update_SCHA(schadata);
            // The business object gets the new SCHADocId too, so the caller's object matches the
            // stored row.
            obj.SCHADocId = schadata.SCHADocId;
            // The returned ConcurrencyId is one above the value read before Update_SCHA ran. For
            // an import from obj.ConcurrencyId 0, the row read back has 1 and the caller receives
            // 2.
            schadata.ConcurrencyId = schadata.ConcurrencyId + 1;

            // Children are inserted only after the SCHA row exists, and each level before the
            // next: each AVF, then its AVFFRs, then their AVFFRNTs.
            foreach (BusinessPA.BusObjects.AVF avfObj in obj.AVFs)
            {
                Insert_AVF(avfObj);
                foreach (BusinessPA.BusObjects.AVFFR avffrObj in avfObj.AVFFRS)
                {
                    Insert_AVFFR(avffrObj);

                    foreach (BusinessPA.BusObjects.AVFFRNT avffntObj in avffrObj.AVFFRNTS)
                    {
                        Insert_AVFFRNT(avffntObj);
                    }
                }
            }
            foreach (BusinessPA.BusObjects.DISCAVF disObj in obj.DISCAVFs)
            {
                Insert_DISCAVF(disObj);
            }
            // Each DISCAVFEX is inserted before the RefAVFs that belong to it.
            foreach (BusinessPA.BusObjects.DISCAVFEX disexObj in obj.DISCAVFEXs)
            {
                Insert_DISCAVFEX(disexObj);

                foreach (BusinessPA.BusObjects.RefAVF refObj in disexObj.RefAVFs)
                {
                    Insert_RefAVF(refObj);
                }
            }
            return schadata;
        }

        /// <summary>
        /// Saves an evaluation using an optimistic concurrency check. The row is updated only when
        /// its stored ConcurrencyId still equals obj.ConcurrencyId, and the stored value is raised
        /// by one at the same time.
        /// </summary>
        public void Update_EVAL(BusinessPA.BusObjects.EVAL obj)
        {
            OleDbCommand cmd = new OleDbCommand(
                            "Update EVAL SET SCHAId=@SCHAId, Title=@Title, Suspended=@Suspended, " +
                            "Evtor_Rpts=@Evtor_Rpts, AutomaticUpdateSCHAData =@AutomaticUpdateSCHAData, Data=@Data," +
                            "AllowSelfEvaluation =@AllowSelfEvaluation,StartDate=@StartDate, EndDate=@EndDate," +
                            "RefStartDate=@RefStartDate, RefEndDate=@RefEndDate, ConcurrencyId=@ConcurrencyId + 1 Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)",
                Manager.Connection, Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            
            // A fresh EVALData is filled from obj, and that object becomes the blob. Fields not
            // copied here are not saved inside Data.
            EVALData data = new EVALData();
            data.AllowSelfEvaluation = obj.AllowSelfEvaluation;
            data.AutomaticUpdateSCHAData = obj.AutomaticUpdateSCHAData;
            data.ConcurrencyId = -1;
            data.SCHAId = obj.SCHAId;
            data.SchemaData = obj.SchemaData;
            // Dates are converted to UTC before being stored. A null date stays null.
            data.CreationDate = (obj.CreationDate.HasValue) ? obj.CreationDate.Value.ToUniversalTime() : obj.CreationDate;
            data.CreatorId = obj.CreatorId;
            data.Creator = obj.Creator;
            data.CreatorCode = obj.CreatorCode;
            data.Description = obj.Description;
            data.Id = obj.Id;
            data.LastEditionDate = (obj.LastEditionDate.HasValue) ? obj.LastEditionDate.Value.ToUniversalTime() : obj.LastEditionDate;
            data.LastEditor = obj.LastEditor;
            data.LastEditorCode = obj.LastEditorCode;
            data.Title = obj.Title;
            data.RefEndDate = (obj.RefEndDate.HasValue) ? obj.RefEndDate.Value.ToUniversalTime() : obj.RefEndDate;
            data.RefStartDate = (obj.RefStartDate.HasValue) ? obj.RefStartDate.Value.ToUniversalTime() : obj.RefStartDate;
            data.StartDate = (obj.StartDate.HasValue) ? obj.StartDate.Value.ToUniversalTime() : obj.StartDate;
            data.EndDate = (obj.EndDate.HasValue) ? obj.EndDate.Value.ToUniversalTime() : obj.EndDate;
            data.LiberateEvaluatorReports = obj.LiberateEvaluatorReports;
            data.Suspended = obj.Suspended;

            cmd.Parameters.AddWithValue("@SCHAId", obj.SCHAId);
            cmd.Parameters.AddWithValue("@Title", data.Title);
            cmd.Parameters.AddWithValue("@Suspended", data.Suspended);
            cmd.Parameters.AddWithValue("@Evtor_Rpts", data.LiberateEvaluatorReports);
            cmd.Parameters.AddWithValue("@AutomaticUpdateSCHAData", data.AutomaticUpdateSCHAData);
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.Parameters.AddWithValue("@AllowSelfEvaluation", data.AllowSelfEvaluation);
            // StartDate and EndDate are optional, and a missing one is written as DBNull.
            if (data.StartDate.HasValue) { cmd.Parameters.AddWithValue("@StartDate", data.StartDate.Value.ToUniversalTime()); }
            else { cmd.Parameters.AddWithValue("@StartDate", DBNull.Value); }
            if (data.EndDate.HasValue) { cmd.Parameters.AddWithValue("@EndDate", data.EndDate.Value.ToUniversalTime()); }
            else { cmd.Parameters.AddWithValue("@EndDate", DBNull.Value); }
            // RefStartDate and RefEndDate have no null branch, so both must be set; calling .Value
            // on a null one throws before anything is written.
            cmd.Parameters.AddWithValue("@RefStartDate", data.RefStartDate.Value.ToUniversalTime());
            cmd.Parameters.AddWithValue("@RefEndDate", data.RefEndDate.Value.ToUniversalTime());
            // The same ConcurrencyId value feeds both the SET expression and the WHERE filter. For
            // example, a client holding 3 writes 4, but only if the row still has 3.
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue("@Id", data.Id);
            // When no row was updated, the current ConcurrencyId is read again to explain why. A
            // different value means another save got in first, an equal value is reported as an
            // unknown error, and no row at all means the evaluation is gone.
            if (cmd.ExecuteNonQuery() == 0)
            {
                cmd = new OleDbCommand("Select ConcurrencyId From EVAL Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmd.Parameters.AddWithValue("@Id", data.Id);
                OleDbDataReader evalresult = cmd.ExecuteReader();
                if (evalresult.Read())
                {
                    int id = evalresult.GetInt32(0);
                    evalresult.Close();
                    if (id != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou a avaliação enquanto você a editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de avaliação.");
                    }
                }
                else { throw new Exception("Erro na atualização de avaliação. Avaliação não encontrada."); }
            }
        }

        /// <summary>
        /// Returns an empty RegistrationData when the table has no rows. If several rows exist, the
        /// last one read fills the object.
        /// </summary>
        public RegistrationData Fetch_Registration()
        {
            RegistrationData data = new RegistrationData();
            OleDbCommand cmd = new OleDbCommand("Select * From Registration", Manager.Connection, Manager.Transaction) { CommandType = System.Data.CommandType.Text };
            OleDbDataReader DbReader = cmd.ExecuteReader();
            while (DbReader.Read())
            {
                // The key is kept as raw bytes, while the name is decoded with
                // DesserializeObject2, the counterpart of StringToByteArray2 used when writing.
                data.RegistrationKey = Util.GetLongBinaryValue(DbReader, DbReader.GetOrdinal("RegistrationKey"));
                data.RegistrationName = Util.DesserializeObject2(Util.GetLongBinaryValue(DbReader, DbReader.GetOrdinal("RegistrationName")));
            }
            DbReader.Close();
            return data;
        }
        
        /// <summary>
        /// Replaces any existing registration. Deleting every row first keeps the table down to the
        /// single row inserted next.
        /// </summary>
        public void Insert_Registration(BusinessPA.BusObjects.Registration reg)
        {
            OleDbCommand cmd = new OleDbCommand("DELETE * FROM Registration", Manager.Connection, Manager.Transaction) { CommandType = System.Data.CommandType.Text };
            cmd.ExecuteNonQuery();

            cmd = new OleDbCommand("Insert Into Registration (Id,RegistrationKey, RegistrationName) Values (@Id, @RegistrationKey, @RegistrationName)",
                Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", reg.Id);
            cmd.Parameters.AddWithValue("@RegistrationKey", reg.RegistrationKey);
            cmd.Parameters.AddWithValue("@RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            if (cmd.ExecuteNonQuery() == 0)
            { throw new Exception("Erro no salvamento das informações de registro."); }
        }
        
        /// <summary>
        /// Updates the registration row matching reg.Id and throws when no row matches.
        /// </summary>
        public void Update_Registration(BusinessPA.BusObjects.Registration reg)
        {
            OleDbCommand cmd = new OleDbCommand("Update Registration Set RegistrationKey = @RegistrationKey, RegistrationName = @RegistrationName Where Id=@Id",
                Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@RegistrationKey", reg.RegistrationKey);
            cmd.Parameters.AddWithValue("@RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            cmd.Parameters.AddWithValue("@Id", reg.Id);
            if (cmd.ExecuteNonQuery() == 0)
            { throw new Exception("Erro no salvamento das informações de registro."); }
        }

        /// <summary>
        /// Links a user to a group, storing ConcurrencyId one above the object's value, as
        /// Import_SCHA does.
        /// </summary>
        public void Insert_UserXGroup(BusinessPA.BusObjects.UserXGroup obj)
        {
            OleDbCommand cmd = new OleDbCommand("Insert Into USER_X_GROUP (Id, USERId, USERGROUPId, ConcurrencyId) Values (@Id, @USERId, @USERGROUPId, @ConcurrencyId) ", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            cmd.Parameters.AddWithValue("@USERId", obj.UserId);
            cmd.Parameters.AddWithValue("@USERGROUPId", obj.GroupId);
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (cmd.ExecuteNonQuery() == 0)
            { throw new Exception("Erro no salvamento das informações de atrubuição de papel a usuário."); }
            
        }

        /// <summary>
        /// Returns null when the Settings table is empty and reads only the first row.
        /// </summary>
        public SettingsData Fetch_Settings()
        {
            SettingsData data = null;
            OleDbCommand cmd = new OleDbCommand("Select * From Settings", Manager.Connection, Manager.Transaction) { CommandType = System.Data.CommandType.Text };
            SafeDataReader DbReader = new SafeDataReader(cmd.ExecuteReader());
            if (DbReader.Read())
            {
                // Reads column 0 of a Select *, so the blob has to be the table's first column.
                data = Util.DesserializeObject<SettingsData>(Util.GetLongBinaryValue(DbReader.DataReader, 0)); 
            }
            DbReader.Close();
            return data;
        }

        /// <summary>
        /// The update has no Where clause, so every row in Settings is overwritten. The row count
        /// is not checked, so on an empty table nothing is saved and no error is raised;
        /// Insert_Settings is the path for that case.
        /// </summary>
        public void Update_Settings(BusinessPA.BusObjects.Settings obj)
        {
            OleDbCommand cmd = new OleDbCommand("Update Settings Set Data=@Data", Manager.Connection, Manager.Transaction) { CommandType = System.Data.CommandType.Text };
            // Only EmailRegModel and DontShowTrainningVideoTip are persisted. Any other setting is
            // replaced by the defaults of a new SettingsData.
            SettingsData data = new SettingsData();
            data.EmailRegModel = obj.EmailRegModel;
            data.DontShowTrainningVideoTip = obj.DontShowTrainningVideoTip;
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.ExecuteNonQuery();
        }
        
        public void Insert_Settings(BusinessPA.BusObjects.Settings obj)
        {
            OleDbCommand cmd = new OleDbCommand("Insert Into Settings (Data) Values(@Data)",
                Manager.Connection, Manager.Transaction) { CommandType = System.Data.CommandType.Text };
            SettingsData data = new SettingsData();
            data.EmailRegModel = obj.EmailRegModel;
            data.DontShowTrainningVideoTip = obj.DontShowTrainningVideoTip;
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Lists all schemas ordered by SCHAName. SCHADocId and ConcurrencyId are taken from their
        /// columns rather than from the blob.
        /// </summary>
        public SCHAData[] GetSCHAS()
        {
            List<SCHAData> lstSchas = new List<SCHAData>();
            OleDbCommand cmd = new OleDbCommand("Select Data, SCHADocId, ConcurrencyId From SCHA ORDER BY SCHAName", Manager.Connection, Manager.Transaction) { CommandType = System.Data.CommandType.Text };
            SafeDataReader dataReader = new SafeDataReader(cmd.ExecuteReader());
            while (dataReader.Read())
            {
                SCHAData schemaData = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(dataReader.DataReader as OleDbDataReader, dataReader.GetOrdinal("Data")));
                schemaData.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
                schemaData.SCHADocId = dataReader.GetInt32("SCHADocId");
                lstSchas.Add(schemaData);
            }
            dataReader.Close();
            return lstSchas.ToArray<SCHAData>();
        }

        /// <summary>
        /// Collects what has already been applied to an evaluation, using three queries: AVFs
        /// denied for the whole evaluation, evaluation groups with their participations and
        /// group-level denied AVFs, and the notes recorded for those groups.
        /// </summary>
        public void GetEvaluationAppliedData(string EvalId, out DeniedAVFData[] DeniedAVFs, out EvalGroupData[] EvalGroups, out AVFFRNTUseData[] Notes)
        {
            List<DeniedAVFData> lstdenied = new List<DeniedAVFData>();
            // The inner join with AVF drops any denied entry whose AVF row does not exist, and it
            // supplies the description and meaning shown with each denial.
            OleDbCommand cmd = new OleDbCommand("Select D.*, A.Description, A.Meaning From DeniedAVF As D, AVF As A WHERE (D.ObjectId=@EvalId And D.AVFId=A.Id)", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandType = System.Data.CommandType.Text;
            SafeDataReader dataReader = new SafeDataReader(cmd.ExecuteReader());
            while (dataReader.Read())
            {
                DeniedAVFData data = new DeniedAVFData();
                data.EvalGroupDenied = false;
                data.Id = dataReader.GetString("Id");
                data.AVFId = dataReader.GetString("AVFId");
                data.ObjectId = EvalId;
                data.AVFDescription = dataReader.GetString("Description");
                data.AVFMeaning = dataReader.GetString("Meaning");
                data.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
                lstdenied.Add(data);
            }
            dataReader.Close();
            List<EvalGroupData> lstgroup = new List<EvalGroupData>();
            List<AVFFRNTUseData> lstnotes = new List<AVFFRNTUseData>();
            // Each group appears once for every pair of denied AVF and participation. The inner
            // join leaves out groups with no participations, and the ordering keeps each group's
            // rows together so the loop can fold them.
            cmd = new OleDbCommand("Select E.Id, E.Title, E.Description,E.AllowAutoeval, D.AVFId, P.Data as PData From (EvalGroup as E " +
                                   "INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) LEFT JOIN DeniedAVFEG As D ON E.Id = D.ObjectId Order By E.Title, E.Id, D.AVFId, P.Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandType = System.Data.CommandType.Text;
            dataReader = new SafeDataReader(cmd.ExecuteReader());
            EvalGroupData corrent = null;
            List<ParticipationData> lstpart = new List<ParticipationData>();
            List<DeniedAVFData> lstdenag = new List<DeniedAVFData>();
            string avfidcorrent = string.Empty, partidcorrent = string.Empty;
            while (dataReader.Read())
            {
                // A new group Id closes the previous group, attaching its collected lists, and
                // starts fresh lists for the next one.
                if (corrent == null || corrent.Id != dataReader.GetString("Id"))
                {
                    if (corrent != null)
                    { 
                        corrent.Participations = lstpart.ToArray<ParticipationData>();
                        corrent.DeniedAVFs = lstdenag.ToArray<DeniedAVFData>();
                        lstgroup.Add(corrent); 
                    }
                    corrent = new EvalGroupData();
                    corrent.Id = dataReader.GetString("Id");
                    corrent.Title = dataReader.GetString("Title");
                    corrent.Description = dataReader.GetString("Description");
                    corrent.AllowAutoeval = dataReader.GetBoolean("AllowAutoeval");
                    lstpart = new List<ParticipationData>();
                    lstdenag = new List<DeniedAVFData>();
                    avfidcorrent = string.Empty;
                }
                // SafeDataReader returns an empty string for a null AVFId, which happens when the
                // left join finds no denials. In that case no denied entry is added. A group with
                // denials a1 and a2 and participations p1 and p2 produces rows (a1,p1), (a1,p2),
                // (a2,p1), (a2,p2), and a1 and a2 are each added once, when the value changes.
                if (string.IsNullOrEmpty(avfidcorrent) || avfidcorrent != dataReader.GetString("AVFId"))
                {
                    avfidcorrent = dataReader.GetString("AVFId");
                    if (!string.IsNullOrEmpty(avfidcorrent))
                    {
                        DeniedAVFData data = new DeniedAVFData();
                        data.EvalGroupDenied = true;
                        data.AVFId = avfidcorrent;
                        lstdenag.Add(data);
                    }
                }
                ParticipationData partdata = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(dataReader.DataReader as OleDbDataReader, dataReader.GetOrdinal("PData")));
                // A participation repeats once per denied AVF, so it is added only if it is not
                // already in the group's list. In the example above, p1 and p2 are kept from the
                // a1 rows, and the a2 rows add nothing.
                if (partidcorrent != partdata.Id && !lstpart.Any(p => p.Id == partdata.Id))
                {
                    partidcorrent = partdata.Id;
                    lstpart.Add(partdata);
                }
            }
            dataReader.Close();
            // The last group has no following row to trigger its close, so its lists are attached
            // here.
            if (corrent != null)
            { 
                corrent.Participations = lstpart.ToArray<ParticipationData>();
                corrent.DeniedAVFs = lstdenag.ToArray<DeniedAVFData>();
                lstgroup.Add(corrent); 
            }

            // Joining through Participation repeats each note once for every participation in its
            // group. Ordering by U.Id puts those copies next to each other.
            cmd = new OleDbCommand("Select U.* From (EvalGroup as E " +
                                   "INNER JOIN Participation as P ON (P.EvalGroupId=E.Id And E.EvalId=@EvalId)) INNER JOIN AVFFRNTUse As U ON (E.Id=U.EvalGroupId) ORDER By U.Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@EvalId", EvalId);
            cmd.CommandType = System.Data.CommandType.Text;
            dataReader = new SafeDataReader(cmd.ExecuteReader());
            string avfidnt = string.Empty;
            AVFFRNTUseData data1 = null;
            while (dataReader.Read())
            {
                // Only the first of each run of equal Ids is kept. A group with three
                // participations returns every note three times, and two of each are skipped.
                if (avfidnt != dataReader.GetString("Id"))
                {
                    data1 = new AVFFRNTUseData();
                    data1.AVFFRId = dataReader.GetString("AVFFRId");
                    data1.AVFFRNTId = dataReader.GetString("AVFFRNTId");
                    data1.AVFId = dataReader.GetString("AVFId");
                    data1.ConcurrencyId = dataReader.GetInt32("ConcurrencyId");
                    data1.EvalGroupId = dataReader.GetString("EvalGroupId");
                    data1.EvaluatedId = dataReader.GetString("EvaluatedId");
                    data1.EvaluatedCode = dataReader.GetString("EvaluatedCode");
                    data1.EvaluatedName = dataReader.GetString("EvaluatedName");
                    // The stored evaluation date is converted to local time for the caller.
                    data1.EvaluationDate = dataReader.GetDateTime("EvaluationDate").ToLocalTime();
                    // The comment is a serialized string blob. A missing comment becomes an empty
                    // string, not null.
                    if (!dataReader.IsDBNull("EvaluatorComment"))
                    {
                        byte[] AbufferData = Util.GetLongBinaryValue(dataReader.DataReader as OleDbDataReader, dataReader.GetOrdinal("EvaluatorComment"));
                        data1.EvaluatorComment = Util.DesserializeObject<string>(AbufferData);
                    }
                    else
                    {
                        data1.EvaluatorComment = string.Empty;
                    }
                    data1.EvaluatorId = dataReader.GetString("EvaluatorId");
                    data1.EvaluatorCode = dataReader.GetString("EvaluatorCode");
                    data1.EvaluatorName = dataReader.GetString("EvaluatorName");
                    data1.Id = dataReader.GetString("Id");
                    data1.NT = dataReader.GetFloat("NT");
                    data1.Order = dataReader.GetInt16("Order");
                    data1.ParticipationId = dataReader.GetString("ParticipationId");
                    lstnotes.Add(data1);
                    avfidnt = data1.Id;
                }                 
            }
            dataReader.Close();

            // The out arrays are assigned only after all three readers have finished and been
            // closed.
            DeniedAVFs = lstdenied.ToArray();
            EvalGroups = lstgroup.ToArray();
            Notes = lstnotes.ToArray();
        }
    }
}

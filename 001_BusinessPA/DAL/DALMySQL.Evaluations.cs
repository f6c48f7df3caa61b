/*
 * Reads and writes evaluation data in MySQL: AVFFRNT and AVFFRNTUSE rows, EVAL records with their
 * schema data, whole SCHA graphs for fetch and import, and the Registration table. Every command
 * runs on Manager.Connection inside Manager.Transaction, so the caller must open both first, and
 * each multi-statement method commits or rolls back as one unit. Many rows use optimistic
 * concurrency: inserts store the object's ConcurrencyId plus one, and updates match the old value
 * and raise it by one. When an update touches no row, the code reads the row again to tell a
 * conflict from a missing row. Most records are stored whole as serialized byte blobs in a Data
 * column, alongside a few plain columns the SQL filters on.
 */
using System;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;
using MineRex;
using Csla.Data;
using Csla;
using BusinessPA;
using BusinessPA.BusObjects;

namespace BusinessPA.DAL
{
    internal partial class DALMySQL : IDALPA, IDisposable
    { 
        #region Methods

        #region Insert

        /// <summary>
        /// Stores obj.ConcurrencyId + 1 as the row's version, so an object whose ConcurrencyId is 0
        /// is saved with 1. The object's own ConcurrencyId is not changed here, so a later
        /// Update_AVFFRNT must be given the stored value or it reports a conflict.
        /// </summary>
        public void Insert_AVFFRNT(AVFFRNT obj)
        {
            // Order is wrapped in backquotes because ORDER is a reserved word in MySQL, and the
            // statement would not parse without them.
            MySqlCommand cm = new MySqlCommand("Insert INTO AVFFRNT (Id,AVFFRId,NT,`Order`,ConcurrencyId) Values (@Id,@AVFFRId,@NT,@Order,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cm.Parameters.AddWithValue("@Id", obj.Id);
            cm.Parameters.AddWithValue("@AVFFRId", obj.AVFFRID);
            cm.Parameters.AddWithValue("@NT", obj.NT);
            cm.Parameters.AddWithValue("@Order", obj.Order);
            cm.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            // A successful insert affects one row, so zero rows is treated as an unexplained
            // failure and raised as a generic Exception.
            if (cm.ExecuteNonQuery() == 0)
                throw new Exception("Erro inderterminado na inclusão de nota frase de fator de avaliação.");
        }

        /// <summary>
        /// Works as a replace. Any earlier note row for the same EvalGroupId, EvaluatorId,
        /// EvaluatedId and AVFId is deleted first. Once the insert succeeds, that combination has
        /// exactly one row, the new one.
        /// </summary>
        public void Insert_AVFFRNTUse(AVFFRNTUse obj)
        {
            #region delete a related note

            string deletecmnd = "DELETE FROM AVFFRNTUSE WHERE EvalGroupId=@EvalGroupId AND EvaluatorId=@EvaluatorId AND EvaluatedId=@EvaluatedId AND AVFId=@AVFId";
            MySqlCommand cm = new MySqlCommand(deletecmnd, Manager.Connection, Manager.Transaction);
            cm.CommandType = CommandType.Text;
            cm.Parameters.AddWithValue("@EvalGroupId", obj.EvalGroupId);
            cm.Parameters.AddWithValue("@EvaluatorId", obj.EvaluatorId);
            cm.Parameters.AddWithValue("@EvaluatedId", obj.EvaluatedId);
            cm.Parameters.AddWithValue("@AVFId", obj.AVFId);
            // The delete's row count is not checked, because deleting nothing is the normal case
            // for a first note.
            cm.ExecuteNonQuery();

            #endregion

            #region insert a new note

            // Starts with empty text, because which INSERT is used depends on whether a comment is
            // present. Parameters can be added before CommandText is set, since they are bound
            // only when the command runs.
            cm = new MySqlCommand("", Manager.Connection, Manager.Transaction);
            cm.CommandType = CommandType.Text;
            cm.Parameters.AddWithValue("@Id", obj.Id);
            cm.Parameters.AddWithValue("@EvalGroupId", obj.EvalGroupId);
            cm.Parameters.AddWithValue("@ParticipationId", obj.ParticipationId);
            cm.Parameters.AddWithValue("@AVFId", obj.AVFId);
            cm.Parameters.AddWithValue("@AVFFRId", obj.AVFFRId);
            cm.Parameters.AddWithValue("@AVFFRNTId", obj.AVFFRNTId);
            cm.Parameters.AddWithValue("@EvaluatorId", obj.EvaluatorId);
            cm.Parameters.AddWithValue("@EvaluatorCode", obj.EvaluatorCode);
            cm.Parameters.AddWithValue("@EvaluatorName", obj.EvaluatorName);
            // A blank comment leaves the EvaluatorComment column and parameter out of the insert,
            // so the column takes its table default. Update_AVFFRNTUse instead writes DBNull
            // explicitly.
            if (!Util.IsNullOrBlank(obj.EvaluatorComment))
            {
                // The comment is stored as the bytes returned by Util.SerializeObject, not as
                // text, so anything reading the column must deserialize it.
                byte[] binEvaluatorComment = Util.SerializeObject(obj.EvaluatorComment);
                cm.Parameters.AddWithValue("@EvaluatorComment", binEvaluatorComment);
                cm.CommandText = "Insert INTO AVFFRNTUSE (Id,EvalGroupId,ParticipationId,AVFId,AVFFRId,AVFFRNTId,EvaluatorId, EvaluatorCode, EvaluatorName, EvaluatorComment,EvaluatedId, EvaluatedCode, EvaluatedName, EvaluationDate, NT,`Order`,ConcurrencyId) Values (@Id,@EvalGroupId,@ParticipationId,@AVFId,@AVFFRId,@AVFFRNTId,@EvaluatorId, @EvaluatorCode, @EvaluatorName, @EvaluatorComment,@EvaluatedId, @EvaluatedCode, @EvaluatedName,@EvaluationDate, @NT,@Order,@ConcurrencyId)";
            }
            else
            {
                cm.CommandText = "Insert INTO AVFFRNTUSE (Id,EvalGroupId,ParticipationId,AVFId,AVFFRId,AVFFRNTId,EvaluatorId, EvaluatorCode, EvaluatorName,EvaluatedId, EvaluatedCode, EvaluatedName,EvaluationDate, NT,`Order`,ConcurrencyId) Values (@Id,@EvalGroupId,@ParticipationId,@AVFId,@AVFFRId,@AVFFRNTId,@EvaluatorId, @EvaluatorCode, @EvaluatorName,@EvaluatedId, @EvaluatedCode, @EvaluatedName,@EvaluationDate, @NT,@Order,@ConcurrencyId)";
            }
            // Both INSERT texts reference these parameters, so they are added after the branch
            // whichever text was chosen.
            cm.Parameters.AddWithValue("@EvaluatedId", obj.EvaluatedId);
            cm.Parameters.AddWithValue("@EvaluatedCode", obj.EvaluatedCode);
            cm.Parameters.AddWithValue("@EvaluatedName", obj.EvaluatedName);
            // The type is declared as DateTime, and the value is converted to UTC first. For
            // example, 10:00 local time in a UTC-3 zone is stored as 13:00. A value whose Kind is
            // already Utc is passed through unchanged.
            MySqlParameter parD = new MySqlParameter("@EvaluationDate", MySqlDbType.DateTime);
            parD.Value = obj.EvaluationDate.ToUniversalTime();
            cm.Parameters.Add(parD);
            cm.Parameters.AddWithValue("@NT", obj.NT);
            cm.Parameters.AddWithValue("@Order", obj.Order);
            // Same version rule as Insert_AVFFRNT: the stored version is one above the object's.
            cm.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            if (cm.ExecuteNonQuery() == 0)
                throw new Exception("Erro inderterminado na inclusão de nota em frase de fator de avaliação.");

            #endregion
        }

        #endregion

        #region Update

        /// <summary>
        /// Optimistic update. The WHERE matches both Id and the caller's ConcurrencyId, and the SET
        /// raises the version. If the row holds 3 and the caller sends 3, the row becomes 4, and a
        /// second caller still sending 3 then matches nothing.
        /// </summary>
        public void Update_AVFFRNT(AVFFRNT obj)
        {
            // @CONCURRENCYID serves both as the match value in WHERE and as the base of the
            // increment in SET, so one parameter drives both.
            string updcmd = "UPDATE AVFFRNT SET AVFFRId=@AVFFRId,NT=@NT,`Order`=@ORDER,CONCURRENCYID=@CONCURRENCYID+1 WHERE (CONCURRENCYID=@CONCURRENCYID AND ID = @Id)";
            MySqlCommand cm = new MySqlCommand(updcmd, Manager.Connection, Manager.Transaction);
            cm.Parameters.AddWithValue("@AVFFRId", obj.AVFFRID);
            cm.Parameters.AddWithValue("@NT", obj.NT);
            cm.Parameters.AddWithValue("@ORDER", obj.Order);
            cm.Parameters.AddWithValue("@CONCURRENCYID", obj.ConcurrencyId);
            cm.Parameters.AddWithValue("@Id", obj.Id);
            // Zero affected rows means either the version differed or the Id is absent. The
            // follow-up SELECT tells these apart.
            if (cm.ExecuteNonQuery() == 0)
            {
                string cmd = "SELECT CONCURRENCYID FROM AVFFRNT WHERE ID = @Id";
                MySqlCommand cm2 = new MySqlCommand(cmd, Manager.Connection, Manager.Transaction);
                cm2.Parameters.AddWithValue("@Id", obj.Id);
                MySqlDataReader dr = cm2.ExecuteReader();
                // There are three outcomes. A different stored version means another user saved
                // first. An equal version means an unexplained failure. No row means the record
                // was not found.
                if (dr.Read())
                {
                    if (dr.GetInt32(0) != obj.ConcurrencyId)
                        throw new Exception("A nota '" + obj.NT.ToString() + "' de frase de fator de avaliação foi alterada por outro usuário. Atualize seus dados e tente novamente.");
                    else
                        throw new Exception("Erro desconhecido na atualização da nota '" + obj.NT.ToString() + "' de frase de fator de avaliação.");
                }
                else
                    throw new Exception("Erro na atualização de nota de frase de fator de avaliação, porque ela não foi localizada.");
            }
        }

        public void Update_AVFFRNTUse(AVFFRNTUse obj)
        {
            #region delete a related notes

            string deletecmnd = "DELETE FROM AVFFRNTUSE WHERE Id <> @Id AND EvalGroupId=@EvalGroupId AND EvaluatorId=@EvaluatorId AND EvaluatedId=@EvaluatedId AND AVFId=@AVFId";
            MySqlCommand cm = new MySqlCommand(deletecmnd, Manager.Connection, Manager.Transaction);
            cm.CommandType = CommandType.Text;
            cm.Parameters.AddWithValue("@Id", obj.Id);
            cm.Parameters.AddWithValue("@EvalGroupId", obj.EvalGroupId);
            cm.Parameters.AddWithValue("@EvaluatorId", obj.EvaluatorId);
            cm.Parameters.AddWithValue("@EvaluatedId", obj.EvaluatedId);
            cm.Parameters.AddWithValue("@AVFId", obj.AVFId);
            // As in the insert, the delete may remove nothing, and that is not an error.
            cm.ExecuteNonQuery();

            #endregion

            #region update note

            string updcmd = "UPDATE AVFFRNTUSE SET EvalGroupId=@EvalGroupId,ParticipationId=@ParticipationId,AVFId=@AVFId,AVFFRId=@AVFFRId,AVFFRNTId=@AVFFRNTId,EvaluatorId=@EvaluatorId, EvaluatorCode=@EvaluatorCode, EvaluatorName=@EvaluatorName,EvaluatorComment=@EvaluatorComment,EvaluatedId=@EvaluatedId, EvaluatedCode=@EvaluatedCode, EvaluatedName=@EvaluatedName,EvaluationDate=@EvaluationDate,NT=@NT,`Order`=@Order,ConcurrencyId=@ConcurrencyId+1 WHERE (ConcurrencyId=@ConcurrencyId AND ID = @Id)";
            cm = new MySqlCommand(updcmd, Manager.Connection, Manager.Transaction);
            cm.CommandType = CommandType.Text;
            cm.Parameters.AddWithValue("@EvalGroupId", obj.EvalGroupId);
            cm.Parameters.AddWithValue("@ParticipationId", obj.ParticipationId);
            cm.Parameters.AddWithValue("@AVFId", obj.AVFId);
            cm.Parameters.AddWithValue("@AVFFRId", obj.AVFFRId);
            cm.Parameters.AddWithValue("@AVFFRNTId", obj.AVFFRNTId);
            cm.Parameters.AddWithValue("@EvaluatorId", obj.EvaluatorId);
            cm.Parameters.AddWithValue("@EvaluatorCode", obj.EvaluatorCode);
            cm.Parameters.AddWithValue("@EvaluatorName", obj.EvaluatorName);
            // A blank comment is written as DBNull, so any previously stored comment is cleared
            // rather than kept.
            if (Util.IsNullOrBlank(obj.EvaluatorComment))
                cm.Parameters.AddWithValue("@EvaluatorComment", System.DBNull.Value);
            else
                cm.Parameters.AddWithValue("@EvaluatorComment", Util.SerializeObject(obj.EvaluatorComment));
            cm.Parameters.AddWithValue("@EvaluatedId", obj.EvaluatedId);
            cm.Parameters.AddWithValue("@EvaluatedCode", obj.EvaluatedCode);
            cm.Parameters.AddWithValue("@EvaluatedName", obj.EvaluatedName);
            MySqlParameter parD = new MySqlParameter("@EvaluationDate", MySqlDbType.DateTime);
            parD.Value = obj.EvaluationDate.ToUniversalTime();
            cm.Parameters.Add(parD);
            cm.Parameters.AddWithValue("@NT", obj.NT);
            cm.Parameters.AddWithValue("@Order", obj.Order);
            // Matches the stored version and is the base of the +1 in the SET clause. A caller
            // that loaded version 5 leaves the row at 6.
            cm.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cm.Parameters.AddWithValue("@Id", obj.Id);

            // Same diagnosis as Update_AVFFRNT. The messages include the NT value and
            // EvaluatedName so the user can tell which note failed.
            if (cm.ExecuteNonQuery() == 0)
            {
                string cmd = "SELECT ConcurrencyId FROM AVFFRNTUSE WHERE ID = @Id";
                MySqlCommand cm2 = new MySqlCommand(cmd, Manager.Connection, Manager.Transaction);
                cm2.Parameters.AddWithValue("@Id", obj.Id);
                MySqlDataReader dr = cm2.ExecuteReader();
                if (dr.Read())
                {
                    if (dr.GetInt32(0) != obj.ConcurrencyId)
                        throw new Exception("A nota '" + obj.NT.ToString() + "' de avaliação do avaliado '" + obj.EvaluatedName + "' foi alterada por outro usuário. Atualize seus dados e tente novamente.");
                    else
                        throw new Exception("Erro desconhecido na atualização da nota '" + obj.NT.ToString() + "' de avaliação do avaliado '" + obj.EvaluatedName + "'");
                }
                else
                    throw new Exception("Erro na atualização de nota de avaliação, porque ela não foi localizada.");
            }

            #endregion
        }

        #endregion

        #region Delete

        /// <summary>
        /// Deletes by Id alone, with no version check and no row-count check. An Id that matches no
        /// row passes without notice.
        /// </summary>
        public void Delete_AVFFRNT(string AVFFRNTId)
        {
            string delcmd = "DELETE FROM AVFFRNT WHERE ID = @Id";
            MySqlCommand cm = new MySqlCommand(delcmd, Manager.Connection, Manager.Transaction);
            cm.Parameters.AddWithValue("@Id", AVFFRNTId);
            cm.ExecuteNonQuery();
        }

        /// <summary>
        /// Same pattern as Delete_AVFFRNT, for the AVFFRNTUSE table.
        /// </summary>
        public void Delete_AVFFRNTUse(string AVFFRNTUSEId)
        {
            string delcmd = "DELETE FROM AVFFRNTUSE WHERE Id = @Id";
            MySqlCommand cm = new MySqlCommand(delcmd, Manager.Connection, Manager.Transaction);
            cm.Parameters.AddWithValue("@Id", AVFFRNTUSEId);
            cm.ExecuteNonQuery();
        }

        #endregion
        /// <summary>
        /// Reads one EVAL and left-joins its SCHA row to bring in SCHADocId and the schema's own
        /// Data blob, aliased SData. Returns null when no EVAL row has that Id. If several rows
        /// came back, the last one read would be returned.
        /// </summary>
        public EVALData Fetch_EVAL(string ideval)
        {
            MySqlCommand cm;
            cm = new MySqlCommand("Select E.*,S.SCHADocId, S.Data SData From EVAL As E Left Join SCHA As S On (E.SCHAId=S.Id) Where E.Id=@Id", Manager.Connection, Manager.Transaction);

            cm.CommandType = CommandType.Text;
            cm.Parameters.AddWithValue("@Id", ideval);
            SafeDataReader dr = new SafeDataReader(cm.ExecuteReader());
            EVALData dt = null;
            SCHAData ds = null;
            while (dr.Read())
            {
                // The evaluation is rebuilt from its Data blob, including the SchemaData stored
                // with it. The plain columns below then override selected fields.
                dt = Util.DesserializeObject<EVALData>(Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader, dr.GetOrdinal("Data")));
                // With the left join, SCHADocId is DBNull when no SCHA row matches. In that case
                // the value from the blob is kept.
                if (!dr.IsDBNull("SCHADocId"))
                    dt.SchemaData.SCHADocId = dr.GetInt32("SCHADocId");
                // Registration data is borrowed from the current SCHA blob only when three things
                // hold: the schema requires registration, the evaluation's stored schema has none,
                // and the joined SCHA row has Data. Otherwise the stored schema is left as is.
                if (dt.SchemaData.RegistrationRequired && dt.SchemaData.RegistrationData == null && !dr.IsDBNull("SData"))
                {
                    ds = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader, dr.GetOrdinal("SData")));
                    if (ds.RegistrationData != null)
                        dt.SchemaData.RegistrationData = ds.RegistrationData;
                }
                // The version comes from the column, not the blob. Update_EVAL writes -1 into the
                // blob, so only the column holds the real value.
                dt.ConcurrencyId = dr.GetInt32("ConcurrencyId");
            }//while

            dr.Close();
            return dt;
        }

        /// <summary>
        /// Builds the full schema graph: the SCHA record, its AVFs each with their AVFFRS, its
        /// DISCAVFEXs each with their RefAVFs, and its DISCAVFs. Each child list is fetched with
        /// its own call, so the number of queries grows with the number of AVFs and DISCAVFEXs.
        /// This method differs from GetFullSCHA only in passing true to GetAVFS.
        /// </summary>
        public SCHAData GetFullSCHAForEVAL(string SchaId)
        {
            SCHAData dt = this.Fetch_SCHA(SchaId);
            dt.AVFs = GetAVFS(SchaId, true);
            foreach (AVFData davf in dt.AVFs)
                davf.AVFFRS = GetAVFFRS(davf.Id);
            dt.DISCAVFEXs = GetDISCAVFEXS(SchaId);
            foreach (DISCAVFEXData ddiscex in dt.DISCAVFEXs)
                ddiscex.RefAVFs = GetRefAVFS(ddiscex.Id);
            dt.DISCAVFs = GetDISCAVFS(SchaId);
            return dt;
        }

        /// <summary>
        /// Same assembly as GetFullSCHAForEVAL, except that GetAVFS is called with false.
        /// </summary>
        public SCHAData GetFullSCHA(string SchaId)
        {
            SCHAData dt = this.Fetch_SCHA(SchaId);
            dt.AVFs = GetAVFS(SchaId, false);
            foreach (AVFData davf in dt.AVFs)
                davf.AVFFRS = GetAVFFRS(davf.Id);
            dt.DISCAVFEXs = GetDISCAVFEXS(SchaId);
            foreach (DISCAVFEXData ddiscex in dt.DISCAVFEXs)
                ddiscex.RefAVFs = GetRefAVFS(ddiscex.Id);
            dt.DISCAVFs = GetDISCAVFS(SchaId);
            return dt;
        }

        /// <summary>
        /// Only the value is passed as a parameter. The field and table names are placed into the
        /// SQL text exactly as given, so they must be valid identifiers for the query to run.
        /// </summary>
        public bool ExistsObject(object ObjectId, string FieldnameId, string Tablename)
        {
            MySqlCommand cm = new MySqlCommand("Select " + FieldnameId + " From " + Tablename + " Where " + FieldnameId + "=@Id", Manager.Connection, Manager.Transaction);
            cm.CommandType = CommandType.Text;
            cm.Parameters.AddWithValue("@Id", ObjectId);
            SafeDataReader result = new SafeDataReader(cm.ExecuteReader());
            // True as soon as one matching row exists. Duplicate matches make no difference.
            bool exists = result.Read();
            result.Close();
            return exists;
        }

        /// <summary>
        /// When update is true, the existing schema is deleted first and then re-created from obj.
        /// The flow is: build a SCHAData from obj, insert it as a serialized blob, read the row
        /// back for its SCHADocId, pass that data to Update_SCHA, then insert every child row.
        /// </summary>
        public SCHAData Import_SCHA(BusinessPA.BusObjects.SCHA obj, bool update)
        {
            if (update)
                Delete_SCHA(obj.Id);
            SCHAData d1 = new SCHAData();
            // The blob carries -1 as its version. The real version lives in the ConcurrencyId
            // column and is read back below.
            d1.ConcurrencyId = -1;
            d1.CreationDate = obj.CreationDate;
            d1.CreatorId = obj.CreatorId;
            d1.Creator = obj.Creator;
            d1.CreatorCode = obj.CreatorCode;
            d1.CreatorEntityName = obj.CreatorEntityName;
            d1.CreatorDocumentation = obj.CreatorDocumentation;
            d1.EvaluationsLimit = obj.EvaluationsLimit;
            d1.ParticipationsPerEvaluation = obj.ParticipationsPerEvaluation;
            d1.MainEvaluatorsLimit = obj.MainEvaluatorsLimit;
            d1.Description = obj.Description;
            d1.Id = obj.Id;
            d1.LastEditionDate = obj.LastEditionDate;
            d1.LastEditor = obj.LastEditor;
            d1.LastEditorCode = obj.LastEditorCode;
            d1.Password = obj.Password;
            d1.PasswordAnswer = obj.PasswordAnswer;
            d1.PasswordQuestion = obj.PasswordQuestion;
            d1.HideFraseNotesValues = obj.HideFraseNotesValues;
            d1.ImageLinkTo = obj.ImageLinkTo;
            d1.ImageLink = obj.ImageLink;
            // Registration is serialized only when present. Otherwise RegistrationData keeps its
            // default value.
            if (obj.Registration != null)
                d1.RegistrationData = Util.SerializeObject(obj.Registration);
            d1.RegistrationRequired = obj.RegistrationRequired;
            d1.SCHAName = obj.SCHAName;
            d1.SCHAType = obj.SCHAType;
            d1.Version = obj.Version;
            d1.Subversion = obj.Subversion;

            MySqlCommand cm = new MySqlCommand("Insert INTO SCHA (Id,SCHAName,SCHAType,Version,Subversion,`Data`,CreatorEntityName, ConcurrencyId) Values (@Id,@SCHAName,@SCHAType,@Version,@Subversion,@Data,@CreatorEntityName,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cm.Parameters.AddWithValue("@Id", obj.Id);
            cm.Parameters.AddWithValue("@SCHAName", obj.SCHAName);
            cm.Parameters.AddWithValue("@SCHAType", obj.SCHAType);
            cm.Parameters.AddWithValue("@Version", obj.Version);
            cm.Parameters.AddWithValue("@Subversion", obj.Subversion);
            cm.Parameters.AddWithValue("@Data", Util.SerializeObject(d1));
            cm.Parameters.AddWithValue("@CreatorEntityName", obj.CreatorEntityName);
            // With obj.ConcurrencyId at 0, the new row is stored with version 1.
            cm.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);
            if (cm.ExecuteNonQuery() == 0)
                throw new Exception("Erro inderterminado na inclusão de esquema de avaliação." + Environment.NewLine + "Esquema: " + obj.Description);
            // The insert does not supply SCHADocId, so the value is read back from the stored row.
            MySqlCommand cm2 = new MySqlCommand("Select * From SCHA  Where Id=@Id", Manager.Connection, Manager.Transaction);
            cm2.Parameters.AddWithValue("@Id", obj.Id);
            SafeDataReader dr = new SafeDataReader(cm2.ExecuteReader());
            SCHAData dc;
            int docid;
            if (dr.Read())
            {
                docid = dr.GetInt32("SCHADocId");
                dc = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(dr.DataReader as MySqlDataReader, dr.GetOrdinal("Data")));
                dc.SCHADocId = docid;
                dc.ConcurrencyId = dr.GetInt32("ConcurrencyId");
            }
            else
            {
                // The reader is closed before throwing, so the connection is not left with an open
                // reader.
                dr.Close();
                throw new InfoException("Erro indeterminado na importação do esquema.");
            }
            // The reader must be closed before Update_SCHA runs another command, because a
            // MySqlConnection allows only one open reader at a time.
            dr.Close();
            Update_SCHA(dc);
            // The generated SCHADocId is copied back onto the business object passed in.
            obj.SCHADocId = dc.SCHADocId;
            // Raised by one after Update_SCHA, so the returned data carries a version one above
            // the value read back.
            dc.ConcurrencyId = dc.ConcurrencyId + 1;
            // Rows are inserted in parent-to-child order: each AVF, then its AVFFRs, then their
            // AVFFRNTs. Each Insert_AVFFRNT applies its own +1 version rule.
            foreach (AVF avf in obj.AVFs)
            {
                this.Insert_AVF(avf);
                foreach (AVFFR avffr in avf.AVFFRS)
                {
                    this.Insert_AVFFR(avffr);
                    foreach (AVFFRNT avffrnt in avffr.AVFFRNTS)
                    {
                        this.Insert_AVFFRNT(avffrnt);
                    }
                }
            }
            foreach (DISCAVF discavf in obj.DISCAVFs)
                this.Insert_DISCAVF(discavf);
            // Each DISCAVFEX is inserted before its RefAVFs, following the same nesting.
            foreach (DISCAVFEX discavfex in obj.DISCAVFEXs)
            {
                this.Insert_DISCAVFEX(discavfex);
                foreach (RefAVF refAVF in discavfex.RefAVFs)
                    this.Insert_RefAVF(refAVF);
            }
            return dc;
        }


        /// <summary>
        /// Copies the business object into a fresh EVALData and converts its dates to UTC. The
        /// whole copy is serialized into Data, and selected fields are also written to plain
        /// columns. The update is optimistic, keyed on Id and ConcurrencyId.
        /// </summary>
        public void Update_EVAL(EVAL obj)
        {
            MySqlCommand cm;
            string cmd;
            cmd = "Update EVAL SET SCHAId=@SCHAId, Title=@Title, Suspended=@Suspended, Evtor_Rpts=@Evtor_Rpts, AutomaticUpdateSCHAData =@AutomaticUpdateSCHAData, `Data`=@Data,AllowSelfEvaluation =@AllowSelfEvaluation,StartDate=@StartDate, EndDate=@EndDate,RefStartDate=@RefStartDate, RefEndDate=@RefEndDate, ConcurrencyId=@ConcurrencyId + 1 Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)";
            cm = new MySqlCommand(cmd, Manager.Connection, Manager.Transaction);
            cm.CommandType = CommandType.Text;

            EVALData dt = new EVALData();

            dt.AllowSelfEvaluation = obj.AllowSelfEvaluation;
            dt.AutomaticUpdateSCHAData = obj.AutomaticUpdateSCHAData;
            // The blob carries -1 as its version. Fetch_EVAL replaces it with the ConcurrencyId
            // column.
            dt.ConcurrencyId = -1;
            dt.SCHAId = obj.SCHAId;
            dt.SchemaData = obj.SchemaData;
            // Null dates stay null. Non-null dates are converted to UTC before they go into the
            // blob.
            dt.CreationDate = obj.CreationDate==null?null:(Nullable<DateTime>)obj.CreationDate.Value.ToUniversalTime();
            dt.CreatorId = obj.CreatorId;
            dt.Creator = obj.Creator;
            dt.CreatorCode = obj.CreatorCode;
            dt.Description = obj.Description;
            dt.Id = obj.Id;
            dt.LastEditionDate = obj.LastEditionDate == null ? null : (Nullable<DateTime>)obj.LastEditionDate.Value.ToUniversalTime();
            dt.LastEditor = obj.LastEditor;
            dt.LastEditorCode = obj.LastEditorCode;
            dt.Title = obj.Title;
           
            dt.RefEndDate = obj.RefEndDate == null ? null : (Nullable<DateTime>)obj.RefEndDate.Value.ToUniversalTime();
            dt.RefStartDate = obj.RefStartDate == null ? null : (Nullable<DateTime>)obj.RefStartDate.Value.ToUniversalTime();
            dt.StartDate = obj.StartDate == null ? null : (Nullable<DateTime>)obj.StartDate.Value.ToUniversalTime();
            dt.EndDate = obj.EndDate == null ? null : (Nullable<DateTime>)obj.EndDate.Value.ToUniversalTime();           
            dt.LiberateEvaluatorReports = obj.LiberateEvaluatorReports;
            dt.Suspended = obj.Suspended;

            cm.Parameters.AddWithValue("@SCHAId", obj.SCHAId);
            cm.Parameters.AddWithValue("@Title", dt.Title);
            cm.Parameters.AddWithValue("@Suspended", dt.Suspended);
            cm.Parameters.AddWithValue("@Evtor_Rpts", dt.LiberateEvaluatorReports);
            cm.Parameters.AddWithValue("@AutomaticUpdateSCHAData", dt.AutomaticUpdateSCHAData);
            cm.Parameters.AddWithValue("@Data", Util.SerializeObject(dt));
            cm.Parameters.AddWithValue("@AllowSelfEvaluation", dt.AllowSelfEvaluation);
            // A null StartDate or EndDate becomes DBNull. A second ToUniversalTime on a value
            // already of Kind Utc returns it unchanged.
            if (dt.StartDate == null)
                cm.Parameters.AddWithValue("@StartDate", System.DBNull.Value);
            else
                cm.Parameters.AddWithValue("@StartDate", ((DateTime)dt.StartDate).ToUniversalTime());
            if (dt.EndDate == null)
                cm.Parameters.AddWithValue("@EndDate", System.DBNull.Value);
            else
                cm.Parameters.AddWithValue("@EndDate", ((DateTime)dt.EndDate).ToUniversalTime());
            // RefStartDate and RefEndDate are cast without a null check, so both must be set.
            // Casting a null Nullable<DateTime> throws InvalidOperationException.
            cm.Parameters.AddWithValue("@RefStartDate", ((DateTime)dt.RefStartDate).ToUniversalTime());
            cm.Parameters.AddWithValue("@RefEndDate", ((DateTime)dt.RefEndDate).ToUniversalTime());

            // The version the caller loaded is used both to match the row and as the base of the
            // +1.
            cm.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cm.Parameters.AddWithValue("@Id", dt.Id);
            // When no row is updated, the current version is read again to separate a concurrent
            // edit from a missing evaluation. The reader is closed before either exception is
            // thrown.
            if (cm.ExecuteNonQuery() == 0)
            {
                cm = new MySqlCommand("Select ConcurrencyId From EVAL Where Id=@Id", Manager.Connection, Manager.Transaction);
                cm.Parameters.AddWithValue("@Id", dt.Id);
                MySqlDataReader dr = cm.ExecuteReader();
                if (dr.Read())
                {
                    int cc = dr.GetInt32(0);
                    dr.Close();
                    if (cc != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou a avaliação enquanto você a editava." + Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de avaliação.");
                }
                else
                    throw new Exception("Erro na atualização de avaliação. Avaliação não encontrada.");
            }
        }

        /// <summary>
        /// Reads every Registration row, so the last row read wins. An empty table returns a new
        /// RegistrationData with default fields. RegistrationKey is kept as raw bytes, and
        /// RegistrationName is decoded with DesserializeObject2.
        /// </summary>
        public RegistrationData Fetch_Registration()
        {
            MySqlCommand cm;
            cm = new MySqlCommand("Select * From Registration", Manager.Connection, Manager.Transaction);
            cm.CommandType = CommandType.Text;
            MySqlDataReader dr = cm.ExecuteReader();
            RegistrationData reg = new RegistrationData();
            while (dr.Read())
            {
                reg.RegistrationKey = Util.GetLongBinaryValue(dr, dr.GetOrdinal("RegistrationKey"));
                reg.RegistrationName = Util.DesserializeObject2(Util.GetLongBinaryValue(dr, dr.GetOrdinal("RegistrationName")));
            }
            dr.Close();
            return reg;
        }

        /// <summary>
        /// Deletes all rows first, so the table ends with only this one registration. The name is
        /// written through Util.StringToByteArray2, and Fetch_Registration reads it back with
        /// DesserializeObject2.
        /// </summary>
        public void Insert_Registration(Registration reg)
        {
            MySqlCommand cm;
            cm = new MySqlCommand("DELETE FROM Registration", Manager.Connection, Manager.Transaction);
            cm.CommandType = CommandType.Text;
            cm.ExecuteNonQuery();
            cm = new MySqlCommand("Insert Into Registration (Id,RegistrationKey, RegistrationName) Values (@Id, @RegistrationKey, @RegistrationName)", Manager.Connection, Manager.Transaction);
            cm.Parameters.AddWithValue("@Id", reg.Id);
            cm.Parameters.AddWithValue("@RegistrationKey", reg.RegistrationKey);
            cm.Parameters.AddWithValue("@RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            if (cm.ExecuteNonQuery() == 0)
                throw new Exception("Erro no salvamento das informações de registro.");
        }

        /// <summary>
        /// Matches on Id alone, with no version column. It fails with an exception when no row has
        /// that Id, for example when Insert_Registration has never run.
        /// </summary>
        public void Update_Registration(Registration reg)
        {
            MySqlCommand cm;
            cm = new MySqlCommand("Update Registration Set RegistrationKey = @RegistrationKey, RegistrationName = @RegistrationName Where Id=@Id", Manager.Connection, Manager.Transaction);
            cm.Parameters.AddWithValue("@RegistrationKey", reg.RegistrationKey);
            cm.Parameters.AddWithValue("@RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            cm.Parameters.AddWithValue("@Id", reg.Id);
            if (cm.ExecuteNonQuery() == 0)
                throw new Exception("Erro no salvamento das informações de registro.");
        }

        #endregion
    }
}

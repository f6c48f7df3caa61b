/*
 * Reads and writes the evaluation-factor phrase notes, the notes chosen in evaluations, whole
 * evaluation schemas and evaluation records through the shared connection and transaction held by
 * Manager. Updates use optimistic concurrency: the row is changed only while its ConcurrencyId
 * still matches, and the stored value is raised by one. When no row changes, the code runs a
 * follow-up read to tell a concurrent edit apart from a missing row or an unknown failure.
 * GetFullSCHA and GetFullSCHAForEVAL assemble a schema tree from several loaders, with GetAVFFRS
 * attaching notes to each phrase. Import_SCHA writes such a tree back, inserting each parent
 * before its children.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Csla.Data;
using BusinessPA.BusObjects;
using NpgsqlTypes;
using Npgsql;
using System.Data.Common;
using System.Linq;
using MineRex;

namespace BusinessPA.DAL
{
    partial class DALPostgreSQL : IDALPA, IDisposable
    {
        /// <summary>
        /// Builds the phrases of one factor with their notes attached, using two queries and one
        /// merged pass over their results, then returns the phrases sorted by their Order.
        /// </summary>
        public AVFFRData[] GetAVFFRS(string AVFId)
        {
            List<AVFFRData> Retorno = new List<AVFFRData>();

            // Phrases are read in Id order because the merge below relies on the note rows coming
            // in the same key order.
            NpgsqlCommand cmdFR = new NpgsqlCommand("Select \"Data\", \"ConcurrencyId\" From \"AVFFR\" Where \"AVFId\"=:AVFId ORDER BY \"Id\"", this.Manager.Connection, this.Manager.Transaction);
            // A null factor id is sent as an empty string rather than as SQL NULL.
            cmdFR.Parameters.AddWithValue(":AVFId", AVFId ?? string.Empty);
            NpgsqlDataReader DR = cmdFR.ExecuteReader();
            while (DR.Read())
            {
                // The phrase itself is a serialized blob in the Data column, and only
                // ConcurrencyId is taken from a separate column.
                var Data = Util.DesserializeObject<AVFFRData>(Util.GetLongBinaryValue(DR, DR.GetOrdinal("Data")));
                Data.ConcurrencyId = DR.GetInt32(DR.GetOrdinal("ConcurrencyId"));
                Retorno.Add(Data);
            }
            DR.Close();

            // Notes for every phrase of the factor come back in a single query, sorted by AVFFRId,
            // which is the same key the phrases were sorted by.
            NpgsqlCommand cmdNT = new NpgsqlCommand("Select NT.* From \"AVFFRNT\" NT INNER JOIN \"AVFFR\" A ON (A.\"AVFId\"=:AVFId AND A.\"Id\" = NT.\"AVFFRId\") ORDER BY NT.\"AVFFRId\"", this.Manager.Connection, this.Manager.Transaction);
            cmdNT.Parameters.AddWithValue(":AVFId", AVFId ?? string.Empty);
            DR = cmdNT.ExecuteReader();
            if (DR.HasRows)
            {
                // Places the reader on the first note row; every later Read happens in the
                // do/while, so the current row is carried over from one phrase to the next.
                DR.Read();
                // When the do/while ends because the reader is exhausted, read stays true and the
                // outer loop stops. A mismatch sets it false so the same row is tried against the
                // next phrase.
                bool read = false;
                // Worked example: phrases A, B, C and note rows (A,1), (A,2), (C,1). A collects
                // two notes and stops at C. B meets C at once and gets an empty array. C collects
                // its note, the reader ends, and the loop breaks. Phrases after the last one that
                // has notes keep whatever AVFFRNTS their deserialized data carried.
                for (int c = 0; c < Retorno.Count; c++)
                {
                    List<AVFFRNTData> Notas = new List<AVFFRNTData>();
                    AVFFRNTData Nota;
                    read = true;
                    do
                    {
                        string AVFFr = DR.GetString(DR.GetOrdinal("AVFFRId"));
                        // A note belonging to a later phrase ends this phrase's run without
                        // consuming the row.
                        if (AVFFr != Retorno[c].Id)
                        {
                            read = false;
                            break;
                        }
                        Nota = new AVFFRNTData();
                        Nota.Id = DR.GetString(DR.GetOrdinal("Id"));
                        Nota.AVFFRID = AVFFr;
                        Nota.NT = DR.GetFloat(DR.GetOrdinal("NT"));
                        Nota.Order = DR.GetInt16(DR.GetOrdinal("Order"));
                        Nota.ConcurrencyId = DR.GetInt32(DR.GetOrdinal("ConcurrencyId"));
                        Notas.Add(Nota);
                    }
                    while (DR.Read());
                    // The element is copied out, changed and stored back into the list, so the
                    // change holds whether AVFFRData is a class or a struct.
                    AVFFRData data = Retorno[c];
                    data.AVFFRNTS = Notas.ToArray();
                    Retorno[c] = data;
                    if (read)
                        break;
                }
            }
            DR.Close();

            // The Id order was only needed for the merge; callers receive the phrases in display
            // Order.
            return Retorno.OrderBy(o => o.Order).ToArray();
        }

        /// <summary>
        /// Inserts one phrase note. The stored ConcurrencyId is the object's value plus one, which
        /// the Update methods then use as the expected version.
        /// </summary>
        public void Insert_AVFFRNT(BusObjects.AVFFRNT obj)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("Insert INTO \"AVFFRNT\" (\"Id\",\"AVFFRId\",\"NT\",\"Order\",\"ConcurrencyId\") Values (:Id,:AVFFRId,:NT,:Order,:ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            cmd.Parameters.AddWithValue(":AVFFRId", obj.AVFFRID);
            cmd.Parameters.AddWithValue(":NT", obj.NT);
            cmd.Parameters.AddWithValue(":Order", obj.Order);
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            // An insert that affects zero rows is treated as an error instead of being ignored.
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de nota frase de fator de avaliação.");
            }
        }

        /// <summary>
        /// Records the note an evaluator chose for an evaluated person on one factor within an
        /// evaluation group. Any earlier choice for the same four keys is deleted first, so at most
        /// one row per combination remains after this call.
        /// </summary>
        public void Insert_AVFFRNTUse(AVFFRNTUse obj)
        {
            NpgsqlCommand cmd = new NpgsqlCommand($"DELETE FROM  \"AVFFRNTUSE\" WHERE \"EvalGroupId\"=:EvalGroupId AND \"EvaluatorId\"=:EvaluatorId AND \"EvaluatedId\"=:EvaluatedId AND \"AVFId\"=:AVFId", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue(":EvalGroupId", obj.EvalGroupId);
            cmd.Parameters.AddWithValue(":EvaluatorId", obj.EvaluatorId);
            cmd.Parameters.AddWithValue(":EvaluatedId", obj.EvaluatedId);
            cmd.Parameters.AddWithValue(":AVFId", obj.AVFId);
            cmd.ExecuteNonQuery();


            // The command text is set after the comment check, because the column list depends on
            // whether a comment is present; parameters are matched by name, so adding them before
            // the text is set does not matter.
            cmd = new NpgsqlCommand("", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            cmd.Parameters.AddWithValue(":EvalGroupId", obj.EvalGroupId);
            cmd.Parameters.AddWithValue(":ParticipationId", obj.ParticipationId);
            cmd.Parameters.AddWithValue(":AVFId", obj.AVFId);
            cmd.Parameters.AddWithValue(":AVFFRId", obj.AVFFRId);
            cmd.Parameters.AddWithValue(":AVFFRNTId", obj.AVFFRNTId);
            cmd.Parameters.AddWithValue(":EvaluatorId", obj.EvaluatorId);
            cmd.Parameters.AddWithValue(":EvaluatorCode", obj.EvaluatorCode);
            cmd.Parameters.AddWithValue(":EvaluatorName", obj.EvaluatorName);
            // A null or blank comment leaves the EvaluatorComment column out of the insert
            // entirely. A non-blank comment is serialized to bytes before it is stored.
            if (!Util.IsNullOrBlank(obj.EvaluatorComment))
            {
                byte[] Comment = Util.SerializeObject(obj.EvaluatorComment);
                cmd.Parameters.AddWithValue(":EvaluatorComment", Comment);
                cmd.CommandText = $"Insert INTO \"AVFFRNTUSE\" (\"Id\",\"EvalGroupId\",\"ParticipationId\",\"AVFId\",\"AVFFRId\",\"AVFFRNTId\",\"EvaluatorId\", \"EvaluatorCode\", \"EvaluatorName\", \"EvaluatorComment\",\"EvaluatedId\", \"EvaluatedCode\", \"EvaluatedName\", \"EvaluationDate\", \"NT\",\"Order\",\"ConcurrencyId\") Values (:Id,:EvalGroupId,:ParticipationId,:AVFId,:AVFFRId,:AVFFRNTId,:EvaluatorId, :EvaluatorCode, :EvaluatorName, :EvaluatorComment,:EvaluatedId, :EvaluatedCode, :EvaluatedName,:EvaluationDate, :NT,:Order,:ConcurrencyId)";
            }
            else
            {
                cmd.CommandText = $"Insert INTO \"AVFFRNTUSE\" (\"Id\",\"EvalGroupId\",\"ParticipationId\",\"AVFId\",\"AVFFRId\",\"AVFFRNTId\",\"EvaluatorId\", \"EvaluatorCode\", \"EvaluatorName\",\"EvaluatedId\", \"EvaluatedCode\", \"EvaluatedName\",\"EvaluationDate\", \"NT\",\"Order\",\"ConcurrencyId\") Values (:Id,:EvalGroupId,:ParticipationId,:AVFId,:AVFFRId,:AVFFRNTId,:EvaluatorId, :EvaluatorCode, :EvaluatorName,:EvaluatedId, :EvaluatedCode, :EvaluatedName,:EvaluationDate, :NT,:Order,:ConcurrencyId)";
            }
            cmd.Parameters.AddWithValue(":EvaluatedId", obj.EvaluatedId);
            cmd.Parameters.AddWithValue(":EvaluatedCode", obj.EvaluatedCode);
            cmd.Parameters.AddWithValue(":EvaluatedName", obj.EvaluatedName);
            // EvaluationDate is typed explicitly as a timestamp instead of letting AddWithValue
            // infer the type from the value.
            NpgsqlParameter par = new NpgsqlParameter(":EvaluationDate", NpgsqlDbType.Timestamp);
            par.Value = obj.EvaluationDate;
            cmd.Parameters.Add(par);
            cmd.Parameters.AddWithValue(":NT", obj.NT);
            cmd.Parameters.AddWithValue(":Order", obj.Order);
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de nota em frase de fator de avaliação.");
            }
        }

        /// <summary>
        /// Optimistic update of a phrase note: the WHERE clause demands the caller's ConcurrencyId,
        /// and SET writes that value plus one.
        /// </summary>
        public void Update_AVFFRNT(BusObjects.AVFFRNT obj)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("UPDATE \"AVFFRNT\" SET \"AVFFRId\"=:AVFFRId,\"NT\"=:NT,\"Order\"=:ORDER,\"ConcurrencyId\"=:CONCURRENCYID+1 WHERE (\"ConcurrencyId\"=:CONCURRENCYID AND \"Id\" = :Id)", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":AVFFRId", obj.AVFFRID);
            cmd.Parameters.AddWithValue(":NT", obj.NT);
            cmd.Parameters.AddWithValue(":ORDER", obj.Order);
            cmd.Parameters.AddWithValue(":CONCURRENCYID", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            // Zero rows means either a version mismatch or a missing row. The current version is
            // re-read to choose the message: with caller 3 and stored 4 the other-user message is
            // thrown, equal versions give the unknown-error message, and no row gives not-found.
            if (cmd.ExecuteNonQuery() == 0)
            {
                NpgsqlCommand cmdNt = new NpgsqlCommand("SELECT \"ConcurrencyId\" FROM \"AVFFRNT\" WHERE \"Id\" = :Id", this.Manager.Connection, this.Manager.Transaction);
                cmdNt.Parameters.AddWithValue(":Id", obj.Id);
                NpgsqlDataReader DRNta = cmdNt.ExecuteReader();
                if (DRNta.Read())
                {
                    if (DRNta.GetInt32(0) != obj.ConcurrencyId)
                        throw new Exception("A nota '" + obj.NT.ToString() + "' de frase de fator de avaliação foi alterada por outro usuário. Atualize seus dados e tente novamente.");
                    throw new Exception("Erro desconhecido na atualização da nota '" + obj.NT.ToString() + "' de frase de fator de avaliação.");
                }
                else
                    throw new Exception("Erro na atualização de nota de frase de fator de avaliação, porque ela não foi localizada.");
            }
        }

        /// <summary>
        /// Updates a chosen note. Any other row for the same group, evaluator, evaluated person and
        /// factor is deleted first, so this row ends up as the only one for that combination.
        /// </summary>
        public void Update_AVFFRNTUse(AVFFRNTUse obj)
        {
            // The Id <> :Id condition keeps the row that is about to be updated.
            NpgsqlCommand cmd = new NpgsqlCommand($"DELETE FROM \"AVFFRNTUSE\" WHERE \"Id\" <> :Id AND \"EvalGroupId\"=:EvalGroupId AND \"EvaluatorId\"=:EvaluatorId AND \"EvaluatedId\"=:EvaluatedId AND \"AVFId\"=:AVFId", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            cmd.Parameters.AddWithValue(":EvalGroupId", obj.EvalGroupId);
            cmd.Parameters.AddWithValue(":EvaluatorId", obj.EvaluatorId);
            cmd.Parameters.AddWithValue(":EvaluatedId", obj.EvaluatedId);
            cmd.Parameters.AddWithValue(":AVFId", obj.AVFId);
            cmd.ExecuteNonQuery();


            cmd = new NpgsqlCommand("UPDATE \"AVFFRNTUSE\" SET \"EvalGroupId\"=:EvalGroupId,\"ParticipationId\"=:ParticipationId,\"AVFId\"=:AVFId,\"AVFFRId\"=:AVFFRId,\"AVFFRNTId\"=:AVFFRNTId,\"EvaluatorId\"=:EvaluatorId, \"EvaluatorCode\"=:EvaluatorCode, \"EvaluatorName\"=:EvaluatorName,\"EvaluatorComment\"=:EvaluatorComment,\"EvaluatedId\"=:EvaluatedId, \"EvaluatedCode\"=:EvaluatedCode,\"EvaluatedName\"=:EvaluatedName,\"EvaluationDate\"=:EvaluationDate,\"NT\"=:NT,\"Order\"=:Order,\"ConcurrencyId\"=:ConcurrencyId+1 WHERE (\"ConcurrencyId\"=:ConcurrencyId AND \"Id\" = :Id)", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue(":EvalGroupId", obj.EvalGroupId);
            cmd.Parameters.AddWithValue(":ParticipationId", obj.ParticipationId);
            cmd.Parameters.AddWithValue(":AVFId", obj.AVFId);
            cmd.Parameters.AddWithValue(":AVFFRId", obj.AVFFRId);
            cmd.Parameters.AddWithValue(":AVFFRNTId", obj.AVFFRNTId);
            cmd.Parameters.AddWithValue(":EvaluatorId", obj.EvaluatorId);
            cmd.Parameters.AddWithValue(":EvaluatorCode", obj.EvaluatorCode);
            cmd.Parameters.AddWithValue(":EvaluatorName", obj.EvaluatorName);
            // Unlike the insert, the update always sets the comment column and writes NULL when
            // the comment is blank, which clears any earlier comment.
            if (Util.IsNullOrBlank(obj.EvaluatorComment))
                cmd.Parameters.AddWithValue(":EvaluatorComment", DBNull.Value);
            else
                cmd.Parameters.AddWithValue(":EvaluatorComment", Util.SerializeObject(obj.EvaluatorComment));
            cmd.Parameters.AddWithValue(":EvaluatedId", obj.EvaluatedId);
            cmd.Parameters.AddWithValue(":EvaluatedCode", obj.EvaluatedCode);
            cmd.Parameters.AddWithValue(":EvaluatedName", obj.EvaluatedName);
            NpgsqlParameter par = new NpgsqlParameter(":EvaluationDate", NpgsqlDbType.Timestamp);
            par.Value = obj.EvaluationDate;
            cmd.Parameters.Add(par);
            cmd.Parameters.AddWithValue(":NT", obj.NT);
            cmd.Parameters.AddWithValue(":Order", obj.Order);
            // One parameter serves both as the expected version in WHERE and as the base of the +1
            // written in SET.
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            // Same three-way diagnosis as Update_AVFFRNT. The messages name the evaluated person
            // so the user can tell which evaluation conflicted.
            if (cmd.ExecuteNonQuery() == 0)
            {
                cmd = new NpgsqlCommand("SELECT \"ConcurrencyId\" FROM \"AVFFRNTUSE\" WHERE \"Id\" = :Id", this.Manager.Connection, this.Manager.Transaction);
                cmd.Parameters.AddWithValue(":Id", obj.Id);
                NpgsqlDataReader drnt = cmd.ExecuteReader();
                if (drnt.Read())
                {
                    if (drnt.GetInt32(0) != obj.ConcurrencyId)
                        throw new Exception("A nota '" + obj.NT.ToString() + "' de avaliação do avaliado '" + obj.EvaluatedName + "' foi alterada por outro usuário. Atualize seus dados e tente novamente.");
                    throw new Exception("Erro desconhecido na atualização da nota '" + obj.NT.ToString() + "' de avaliação do avaliado '" + obj.EvaluatedName + "'");
                }
                else
                {
                    throw new Exception("Erro na atualização de nota de avaliação, porque ela não foi localizada.");
                }
            }
        }

        /// <summary>
        /// Deletes one phrase note by id. The affected-row count is not checked, so an id that does
        /// not exist passes silently.
        /// </summary>
        public void Delete_AVFFRNT(string AVFFRNTId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"AVFFRNT\" WHERE \"Id\" = :Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", AVFFRNTId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes one chosen-note row by id. As with Delete_AVFFRNT, a missing id raises no error.
        /// </summary>
        public void Delete_AVFFRNTUse(string AVFFRNTUSEId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"AVFFRNTUSE\" WHERE \"Id\" = :Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", AVFFRNTUSEId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Loads one evaluation from its serialized blob, refreshing schema details from the joined
        /// SCHA row. Returns null when no evaluation has the id.
        /// </summary>
        public EVALData Fetch_EVAL(string ideval)
        {
            // The left join keeps the evaluation even when its schema row is gone; SCHADocId and
            // SData are then NULL and are guarded below.
            NpgsqlCommand cmd = new NpgsqlCommand("Select E.*,S.\"SCHADocId\", S.\"Data\" \"SData\" From \"EVAL\" E Left Join \"SCHA\" S On (E.\"SCHAId\"=S.\"Id\") WHERE E.\"Id\"=:Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue(":Id", ideval);
            var Execresult = cmd.ExecuteReader();
            SafeDataReader DR = new SafeDataReader(Execresult);
            EVALData Retorno = null;
            SCHAData SchemaReg = null;
            while (DR.Read())
            {
                // If more than one row were returned, the last one read would become the result.
                Retorno = Util.DesserializeObject<EVALData>(Util.GetLongBinaryValue(DR.DataReader as NpgsqlDataReader, DR.GetOrdinal("Data")));
                // The schema's SCHADocId comes from the live SCHA row and overrides the copy held
                // in the evaluation blob.
                if (!DR.IsDBNull("SCHADocId"))
                    Retorno.SchemaData.SCHADocId = DR.GetInt32("SCHADocId");
                // Registration data is copied from the schema blob only when the schema requires
                // registration, the evaluation copy lacks it and the schema row has data. A schema
                // blob without registration data leaves the evaluation unchanged.
                if (Retorno.SchemaData.RegistrationRequired && Retorno.SchemaData.RegistrationData == null && !DR.IsDBNull("SData"))
                {
                    SchemaReg = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(DR.DataReader as NpgsqlDataReader, DR.GetOrdinal("SData")));
                    if (SchemaReg.RegistrationData != null)
                        Retorno.SchemaData.RegistrationData = SchemaReg.RegistrationData;
                }
                // The ConcurrencyId column, not the blob, supplies the version used by
                // Update_EVAL.
                Retorno.ConcurrencyId = DR.GetInt32("ConcurrencyId");
            }
            DR.Close();
            return Retorno;
        }

        /// <summary>
        /// Assembles a full schema tree. The only difference from GetFullSCHA is the true flag
        /// passed to GetAVFS.
        /// </summary>
        public SCHAData GetFullSCHAForEVAL(string SchaId)
        {
            // The schema root is loaded first, and each collection is then filled onto it.
            SCHAData SCHA = this.Fetch_SCHA(SchaId);

            // Each factor runs its own GetAVFFRS call, which issues two queries, so the number of
            // queries grows with the number of factors.
            SCHA.AVFs = this.GetAVFS(SchaId, true);
            foreach (var item in SCHA.AVFs)
            {
                item.AVFFRS = this.GetAVFFRS(item.Id);
            }
            // Each extended discipline gets its referenced factors through a separate GetRefAVFS
            // call.
            SCHA.DISCAVFEXs = this.GetDISCAVFEXS(SchaId);
            foreach (var item in SCHA.DISCAVFEXs)
            {
                item.RefAVFs = this.GetRefAVFS(item.Id);
            }
            SCHA.DISCAVFs = this.GetDISCAVFS(SchaId);
            return SCHA;
        }


        /// <summary>
        /// Same assembly as GetFullSCHAForEVAL, except that false is passed to GetAVFS.
        /// </summary>
        public SCHAData GetFullSCHA(string SchaId)
        {
            SCHAData SCHA = this.Fetch_SCHA(SchaId);

            SCHA.AVFs = this.GetAVFS(SchaId, false);
            foreach (var item in SCHA.AVFs)
            {
                item.AVFFRS = this.GetAVFFRS(item.Id);
            }
            SCHA.DISCAVFEXs = this.GetDISCAVFEXS(SchaId);
            foreach (var item in SCHA.DISCAVFEXs)
            {
                item.RefAVFs = this.GetRefAVFS(item.Id);
            }
            SCHA.DISCAVFs = this.GetDISCAVFS(SchaId);
            return SCHA;
        }

        /// <summary>
        /// Reports whether the named table has a row whose named column equals ObjectId. Table and
        /// column names are built into the SQL text, while the value is sent as a parameter.
        /// </summary>
        public bool ExistsObject(object ObjectId, string FieldnameId, string Tablename)
        {
            // Doubling embedded double quotes lets each name sit inside a quoted identifier
            // without ending it early. A null name becomes an empty identifier.
            string Field = (FieldnameId ?? string.Empty).Replace("\"", "\"\"");
            string Table = (Tablename ?? string.Empty).Replace("\"", "\"\"");
            NpgsqlCommand cmd = new NpgsqlCommand("Select \"" + Field + "\" From \"" + Table + "\" Where \"" + Field + "\"=:Id", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue(":Id", ObjectId);

            var Execresult = cmd.ExecuteReader();
            SafeDataReader reader = new SafeDataReader(Execresult);
            // Read returning true on the first row is enough; no column value is examined.
            bool exists = reader.Read();
            reader.Close();
            return exists;

        }

        /// <summary>
        /// Imports a schema and its whole child tree. With update set, the existing schema is
        /// deleted first so the same Id can be inserted again. Returns the stored schema data with
        /// the SCHADocId read back from the database.
        /// </summary>
        public SCHAData Import_SCHA(SCHA obj, bool update)
        {
            if (update)
                this.Delete_SCHA(obj.Id);

            SCHAData SCHAData = new SCHAData();
            // The ConcurrencyId inside the blob is a placeholder; the real version lives in the
            // ConcurrencyId column, which the read-back below copies in.
            SCHAData.ConcurrencyId = -1;
            SCHAData.CreationDate = obj.CreationDate;
            SCHAData.CreatorId = obj.CreatorId;
            SCHAData.Creator = obj.Creator;
            SCHAData.CreatorCode = obj.CreatorCode;
            SCHAData.CreatorEntityName = obj.CreatorEntityName;
            SCHAData.CreatorDocumentation = obj.CreatorDocumentation;
            SCHAData.EvaluationsLimit = obj.EvaluationsLimit;
            SCHAData.ParticipationsPerEvaluation = obj.ParticipationsPerEvaluation;
            SCHAData.MainEvaluatorsLimit = obj.MainEvaluatorsLimit;
            SCHAData.Description = obj.Description;
            SCHAData.Id = obj.Id;
            SCHAData.LastEditionDate = obj.LastEditionDate;
            SCHAData.LastEditor = obj.LastEditor;
            SCHAData.LastEditorCode = obj.LastEditorCode;
            SCHAData.Password = obj.Password;
            SCHAData.PasswordAnswer = obj.PasswordAnswer;
            SCHAData.PasswordQuestion = obj.PasswordQuestion;
            SCHAData.HideFraseNotesValues = obj.HideFraseNotesValues;
            SCHAData.ImageLinkTo = obj.ImageLinkTo;
            SCHAData.ImageLink = obj.ImageLink;
            // Registration is serialized only when present, so RegistrationData stays unset for
            // schemas without one.
            if (obj.Registration != null)
                SCHAData.RegistrationData = Util.SerializeObject(obj.Registration);
            SCHAData.RegistrationRequired = obj.RegistrationRequired;
            SCHAData.SCHAName = obj.SCHAName;
            SCHAData.SCHAType = obj.SCHAType;
            SCHAData.Version = obj.Version;
            SCHAData.Subversion = obj.Subversion;

            NpgsqlCommand cmd = new NpgsqlCommand("Insert INTO \"SCHA\" (\"Id\",\"SCHAName\",\"SCHAType\",\"Version\",\"Subversion\",\"Data\",\"CreatorEntityName\", \"ConcurrencyId\") Values (:Id,:SCHAName,:SCHAType,:Version,:Subversion,:Data,:CreatorEntityName,:ConcurrencyId)", this.Manager.Connection, this.Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", obj.Id);
            cmd.Parameters.AddWithValue(":SCHAName", obj.SCHAName);
            cmd.Parameters.AddWithValue(":SCHAType", obj.SCHAType);
            cmd.Parameters.AddWithValue(":Version", obj.Version);
            cmd.Parameters.AddWithValue(":Subversion", obj.Subversion);
            cmd.Parameters.AddWithValue(":Data", Util.SerializeObject(SCHAData));
            cmd.Parameters.AddWithValue(":CreatorEntityName", SCHAData.CreatorEntityName);
            // The row starts at the imported object's version plus one, following the other
            // inserts here.
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId + 1);
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new Exception("Erro inderterminado na inclusão de esquema de avaliação." + Environment.NewLine + "Esquema: " + obj.Description);
            }
            else
            {


                // The freshly inserted row is read back to obtain its SCHADocId column, which the
                // object did not carry when the row was inserted.
                NpgsqlCommand cmdObject = new NpgsqlCommand("Select * From \"SCHA\"  Where \"Id\"=:Id", this.Manager.Connection, this.Manager.Transaction);
                cmdObject.Parameters.AddWithValue(":Id", obj.Id);
                SafeDataReader reader = new SafeDataReader(cmdObject.ExecuteReader());
                int SCHADocId;
                if (reader.Read())
                {
                    SCHADocId = reader.GetInt32("SCHADocId");
                    // The blob is deserialized again so that SCHADocId and the row version can be
                    // set on it and written back with Update_SCHA.
                    SCHAData = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(reader.DataReader as NpgsqlDataReader, reader.GetOrdinal("Data")));
                    SCHAData.SCHADocId = SCHADocId;
                    SCHAData.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                }
                else
                {
                    // The reader is closed before the throw so the shared connection is not left
                    // with an open reader.
                    reader.Close();
                    throw new InfoException("Erro indeterminado na importação do esquema.");
                }
                reader.Close();
                // Writes the blob again, now with SCHADocId filled in; the UPDATE must find the
                // version just read from the row.
                this.Update_SCHA(SCHAData);

                // The business object also receives the SCHADocId, so the caller's copy matches
                // the stored row.
                obj.SCHADocId = SCHAData.SCHADocId;

                // Raised by one so the returned object follows the +1 that updates in this class
                // write to the row.
                SCHAData.ConcurrencyId += 1;
                // Children are inserted parent first: each factor, then its phrases, then each
                // phrase's notes.
                foreach (AVF avf in obj.AVFs)
                {
                    this.Insert_AVF(avf);
                    foreach (BusObjects.AVFFR avffr in avf.AVFFRS)
                    {
                        this.Insert_AVFFR(avffr);
                        foreach (BusObjects.AVFFRNT avfnt in avffr.AVFFRNTS)
                        {
                            this.Insert_AVFFRNT(avfnt);
                        }
                    }
                }
                // Disciplines carry no children here and are inserted after all factors.
                foreach (DISCAVF discavf in obj.DISCAVFs)
                {
                    this.Insert_DISCAVF(discavf);
                }
                // Each extended discipline is inserted before its RefAVF rows.
                foreach (DISCAVFEX discavfex in obj.DISCAVFEXs)
                {
                    this.Insert_DISCAVFEX(discavfex);
                    foreach (RefAVF refavf in discavfex.RefAVFs)
                    {
                        this.Insert_RefAVF(refavf);
                    }
                }
                return SCHAData;
            }
        }

        /// <summary>
        /// Saves an evaluation as a serialized blob and also writes its searchable fields to their
        /// own columns, using the same optimistic-concurrency check as the other updates.
        /// </summary>
        public void Update_EVAL(EVAL obj)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("Update \"EVAL\" SET \"SCHAId\"=:SCHAId, \"Title\"=:Title, \"Suspended\"=:Suspended, \"Evtor_Rpts\"=:Evtor_Rpts, \"AutomaticUpdateSCHAData\"=:AutomaticUpdateSCHAData, \"Data\"=:Data,\"AllowSelfEvaluation\" =:AllowSelfEvaluation,\"StartDate\"=:StartDate, \"EndDate\"=:EndDate,\"RefStartDate\"=:RefStartDate,\"RefEndDate\"=:RefEndDate, \"ConcurrencyId\"=:ConcurrencyId + 1 Where (\"ConcurrencyId\"=:ConcurrencyId AND \"Id\"=:Id)", this.Manager.Connection, this.Manager.Transaction);
            cmd.CommandType = System.Data.CommandType.Text;

            // A new EVALData is built from the business object, so only the fields copied below
            // end up in the stored blob.
            EVALData Data = new EVALData();

            Data.AllowSelfEvaluation = obj.AllowSelfEvaluation;
            Data.AutomaticUpdateSCHAData = obj.AutomaticUpdateSCHAData;
            // As in Import_SCHA, the blob holds a placeholder version and the column holds the
            // real one.
            Data.ConcurrencyId = -1;
            Data.SCHAId = obj.SCHAId;
            Data.SchemaData = obj.SchemaData;
            Data.CreationDate = obj.CreationDate;
            Data.CreatorId = obj.CreatorId;
            Data.Creator = obj.Creator;
            Data.CreatorCode = obj.CreatorCode;
            Data.Description = obj.Description;
            Data.Id = obj.Id;
            Data.LastEditionDate = obj.LastEditionDate;
            Data.LastEditor = obj.LastEditor;
            Data.LastEditorCode = obj.LastEditorCode;
            Data.Title = obj.Title;
            // All four dates are converted to UTC before they are stored, both in the blob and in
            // the date columns. Null dates stay null through the ?. operator.
            Data.RefEndDate = obj.RefEndDate?.ToUniversalTime();
            Data.RefStartDate = obj.RefStartDate?.ToUniversalTime();
            Data.StartDate = obj.StartDate?.ToUniversalTime();
            Data.EndDate = obj.EndDate?.ToUniversalTime();
            Data.LiberateEvaluatorReports = obj.LiberateEvaluatorReports;
            Data.Suspended = obj.Suspended;

            cmd.Parameters.AddWithValue(":SCHAId", obj.SCHAId);
            cmd.Parameters.AddWithValue(":Title", Data.Title);
            cmd.Parameters.AddWithValue(":Suspended", Data.Suspended);
            cmd.Parameters.AddWithValue(":Evtor_Rpts", Data.LiberateEvaluatorReports);
            cmd.Parameters.AddWithValue(":AutomaticUpdateSCHAData", Data.AutomaticUpdateSCHAData);
            cmd.Parameters.AddWithValue(":Data", Util.SerializeObject(Data));
            cmd.Parameters.AddWithValue(":AllowSelfEvaluation", Data.AllowSelfEvaluation);
            // A missing date is sent as DBNull rather than a null parameter value. The two lines
            // after the if/else reach the same result with the ?? operator.
            if (Data.StartDate.HasValue)
                cmd.Parameters.AddWithValue(":StartDate", Data.StartDate);
            else
                cmd.Parameters.AddWithValue(":StartDate", DBNull.Value);
            if (Data.EndDate.HasValue)
                cmd.Parameters.AddWithValue(":EndDate", Data.EndDate);
            else
                cmd.Parameters.AddWithValue(":EndDate", DBNull.Value);
            cmd.Parameters.AddWithValue(":RefStartDate", (object)Data.RefStartDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue(":RefEndDate", (object)Data.RefEndDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue(":Id", Data.Id);
            // A zero-row update is diagnosed by re-reading the version. With caller 5 and stored 6
            // the concurrent-edit message is thrown, equal values give the unknown-error message,
            // and no row gives not-found.
            if (cmd.ExecuteNonQuery() == 0)
            {
                cmd = new NpgsqlCommand("Select \"ConcurrencyId\" From \"EVAL\" Where \"Id\"=:Id", this.Manager.Connection, this.Manager.Transaction);
                cmd.Parameters.AddWithValue(":Id", Data.Id ?? string.Empty);
                NpgsqlDataReader DR = cmd.ExecuteReader();
                if (DR.Read())
                {
                    // The version is read and the reader closed before the throw, so the shared
                    // connection is free for the caller's next command.
                    int ConcId = DR.GetInt32(0);
                    DR.Close();
                    if (ConcId != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou a avaliação enquanto você a editava." + Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de avaliação.");
                }
                else
                    throw new Exception("Erro na atualização de avaliação. Avaliação não encontrada.");
            }
        }

    }
}

/*
 * Reads, updates and deletes evaluation factors (AVF), their phrases (AVFFR) with per-phrase
 * values (AVFFRNT), administrative units and users in MySQL. Most entity state is a serialized
 * `Data` blob, with a few columns stored beside it so that queries can filter on them. Every
 * command runs on Manager.Connection inside Manager.Transaction, except the formula rewrite in
 * Update_AVF, which reads through a separate connection. Updates use optimistic concurrency: the
 * ConcurrencyId column must still hold the caller's value. On success it is incremented; on a
 * mismatch a follow-up query decides which error to raise. The ConcurrencyId stored inside blobs
 * is written as -1, so readers take the real value from the column.
 */
using MineRex; using System; using System.Collections.Generic; using System.Data; using System.Diagnostics.CodeAnalysis; using System.Linq;
using System.Text; using System.Text.RegularExpressions; using BusinessPA.BusObjects; using Csla.Data; using MySql.Data.MySqlClient;

namespace BusinessPA.DAL {
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    internal partial class DALMySQL : IDALPA, IDisposable {

        #region IDALPA Members

        /// <summary>
        /// Loads one phrase from its blob and then attaches its value rows. Throws InfoException
        /// when no row matches the id. If several rows matched, the last one read would win.
        /// </summary>
        public AVFFRData Fetch_AVFFR(string AVFFRId) {
            AVFFRData avffrData = null;
            var cmd = new MySqlCommand("Select * From AVFFR Where Id=@Id",
                                       Manager.Connection,
                                       Manager.Transaction) {
                                                                CommandType = CommandType.Text,
                                                            };
            cmd.Parameters.AddWithValue("@Id", AVFFRId);
            using (var dataReader = cmd.ExecuteReader()) {
                while (dataReader.Read()) {
                    // The blob's ConcurrencyId is -1 as written by Update_AVFFR, so the column
                    // value replaces it on the next line.
                    avffrData = Util.DesserializeObject<AVFFRData>(Util.GetLongBinaryValue(dataReader, dataReader.GetOrdinal("Data")));
                    avffrData.ConcurrencyId = dataReader.GetInt32(dataReader.GetOrdinal("ConcurrencyId"));
                }
            }
            // Checked before the second query, so the value rows are never loaded for a phrase
            // that does not exist.
            if (avffrData == null)
                throw new InfoException("Não foi possível encontrar informações da frase com identificação '" + AVFFRId + "'.");
            // Ordering by `Order` is what gives AVFFRNTS its display order. A phrase with no value
            // rows gets an empty array, not null.
            cmd = new MySqlCommand("Select * From AVFFRNT Where AVFFRId=@AVFFRId ORDER BY `Order`",
                                   Manager.Connection,
                                   Manager.Transaction) {
                                                            CommandType = CommandType.Text,
                                                        };
            cmd.Parameters.AddWithValue("@AVFFRId", AVFFRId);
            using (var dataReader = cmd.ExecuteReader()) {
                var nts = new List<AVFFRNTData>();
                while (dataReader.Read()) {
                    var nData = new AVFFRNTData();
                    nData.Id = dataReader.GetString(dataReader.GetOrdinal("Id"));
                    nData.AVFFRID = dataReader.GetString(dataReader.GetOrdinal("AVFFRId"));
                    nData.NT = dataReader.GetFloat(dataReader.GetOrdinal("NT"));
                    nData.Order = dataReader.GetInt16(dataReader.GetOrdinal("Order"));
                    nData.ConcurrencyId = dataReader.GetInt32(dataReader.GetOrdinal("ConcurrencyId"));
                    nts.Add(nData);
                }
                avffrData.AVFFRNTS = nts.ToArray();
            }
            return avffrData;
        }

        #region Delete

        /// <summary>
        /// Both statements share Manager.Transaction, so a rollback restores the linked DISCAVFEX
        /// rows together with the factor.
        /// </summary>
        public void Delete_AVF(AVF obj) {
            // Remover os DiscAVFEx relacionadas
            MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand("DELETE D.* FROM DISCAVFEX As D INNER JOIN RefAVF As R ON (D.Id= R.DISCAVFEXId AND R.AVFId=@AVFId)", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@AVFId", obj.Id);
            cmd.ExecuteNonQuery();
            // Remover a AVF em si
            cmd = new MySql.Data.MySqlClient.MySqlCommand("DELETE FROM AVF WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Deletes by primary key. A missing id deletes nothing and raises no error.
        /// </summary>
        public void Delete_User(string UserId) {
            MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand("DELETE FROM `USER` WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", UserId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes only the AVFFR row; no statement here touches the AVFFRNT rows that reference
        /// this id.
        /// </summary>
        public void Delete_AVFFR(string AVFFRId) {
            MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand("DELETE FROM AVFFR WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@Id", AVFFRId);
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region Update Methods

        /// <summary>
        /// Saves a factor with an optimistic-concurrency check. If its description changed, it
        /// rewrites every linked DISCAVFEX formula that names the old description. The formula
        /// rewrite runs only after the AVF row itself has been updated.
        /// </summary>
        public void Update_AVF(AVF obj) {
            // The WHERE clause matches only if ConcurrencyId still equals the caller's value. For
            // example, stored 4 and caller 4 updates the row and sets it to 5. If another save
            // already raised it to 5, a caller holding 4 affects zero rows.
            var cmd = new MySqlCommand("Update AVF SET " + (
                    "SCHAId=@SCHAId, " + 
                    "`Data`=@Data," + 
                    "Active=@Active, " +
                    "ConcurrencyId=@ConcurrencyId + 1 " +
                    "Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)"
                ),
                                       Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            // The blob is rebuilt from obj, and ConcurrencyId -1 marks that the column, not the
            // blob, holds the real version.
            var data = new AVFData {
                                            ConcurrencyId = -1,
                                            Description = obj.Description,
                                            Id = obj.Id,
                                            Active = obj.Active,
                                            Meaning = obj.Meaning,
                                            SCHAId = obj.SCHAId
                                        };
            cmd.Parameters.AddWithValue("@SCHAId", data.SCHAId);
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.Parameters.AddWithValue("@Active", obj.Active);
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue("@Id", data.Id);
            // Zero affected rows can mean three things, and a re-read tells them apart. A
            // different stored version means another user saved first. The same version means some
            // other failure. No row at all means the factor is gone.
            if (cmd.ExecuteNonQuery() == 0) {
                cmd = new MySqlCommand("Select ConcurrencyId From AVF Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmd.Parameters.AddWithValue("@Id", data.Id);
                var dataReader = cmd.ExecuteReader();
                if (dataReader.Read()) {
                    int concorrencyId = dataReader.GetInt32(0);
                    dataReader.Close();
                    if (concorrencyId != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou o fator de avaliação enquanto você o editava." + System.Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de fator de avaliação.");
                } else
                    throw new Exception("Erro na atualização de fator de avaliação. Fator não encontrado.");
            }
            // Alterar Todas as Disciplinas que o tiverem
            if (obj.OldDescription != obj.Description) {
                // Uses a new connection, opened here and closed with the reader through
                // CommandBehavior.CloseConnection. The reader stays open while cmdUpd writes on
                // Manager.Connection, and a MySQL connection allows only one open reader at a
                // time. This SELECT is not part of Manager.Transaction.
                var cmdSel = new MySqlCommand("Select D.Id, D.Data From DISCAVFEX As D INNER JOIN RefAVF As R ON (D.Id = R.DISCAVFEXId AND R.AVFId=@AVFId);", new MySqlConnection(GetConnectionString())) {CommandType = CommandType.Text};
                cmdSel.Parameters.AddWithValue("@AVFId", obj.Id);
                cmdSel.Connection.Open();
                var sdr = new SafeDataReader(cmdSel.ExecuteReader(CommandBehavior.CloseConnection));
                // A single command object is reused for every row; its parameters are cleared and
                // re-added on each pass.
                var cmdUpd = new MySqlCommand("UPDATE DISCAVFEX SET `Data`= @Data WHERE Id=@Id;", Manager.Connection, Manager.Transaction);
                cmdUpd.CommandType = CommandType.Text;
                while (sdr.Read()) {
                    var discAVFEx = Util.DesserializeObject<DISCAVFEXData>(
                                                                              Util.GetLongBinaryValue(
                                                                                  sdr.DataReader,
                                                                                  sdr.GetOrdinal("Data"))
                                                                          );
                    // Matches the old description between `<-` and `->`, allowing whitespace on
                    // either side. For example, renaming "Nota" to "Média" turns "<- Nota ->*2"
                    // into "<-Média->*2". Regex.Escape makes characters in the old name match
                    // literally. A null old name is treated as empty.
                    discAVFEx.Formula =
                        Regex.Replace(discAVFEx.Formula, "<-\\s*" + Regex.Escape(obj.OldDescription ?? string.Empty) + "\\s*->",
                                       "<-" + obj.Description.Replace("$", "$$") + "->");
                    cmdUpd.Parameters.Clear();
                    cmdUpd.Parameters.AddWithValue("@Data", Util.SerializeObject(discAVFEx));
                    cmdUpd.Parameters.AddWithValue("@Id", discAVFEx.Id);
                    cmdUpd.ExecuteNonQuery();
                }
                sdr.Close();
                // Syncing OldDescription stops a second save of the same object from running the
                // rename again.
                obj.OldDescription = obj.Description;
            }
        }

        /// <summary>
        /// Each unit is updated in turn with its own concurrency check. The first failure throws
        /// and skips the rest, leaving earlier updates to the enclosing transaction.
        /// </summary>
        public void Update_MultipleUnidadesAdministrativas(UnidadeAdministrativa[] objs) {
            foreach (var n in objs)
                Update_UnidadeAdministrativa(n);
        }

        /// <summary>
        /// Updates a unit's parent and name with the same ConcurrencyId scheme as Update_AVF. The
        /// root unit is always rejected.
        /// </summary>
        public void Update_UnidadeAdministrativa(UnidadeAdministrativa obj) {
            if (obj.IsRoot)
                throw new InfoException("A unidade raiz não pode ser alterada.");
            var cmd = new MySqlCommand("Update UnidadeAdministrativa SET " +
                                       "IdPai=@IdPai, " +
                                       "Nome=@Nome, " +
                                       "ConcurrencyId=@ConcurrencyId + 1 " +
                                       "Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)",
                                       Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            // A blank parent id is stored as null instead of as an empty or whitespace string.
            if (Util.IsNullOrBlank(obj.IdPai))
                cmd.Parameters.AddWithValue("@IdPai", null);
            else
                cmd.Parameters.AddWithValue("@IdPai", obj.IdPai);
            cmd.Parameters.AddWithValue("@Nome", obj.Nome);
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            // Zero rows affected: the stored ConcurrencyId is re-read to choose between a
            // concurrent edit, an unknown error and a missing unit.
            if (cmd.ExecuteNonQuery() == 0) {
                cmd = new MySqlCommand("Select ConcurrencyId From UnidadeAdministrativa Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmd.Parameters.AddWithValue("@Id", obj.Id);
                var dataReader = cmd.ExecuteReader();
                if (dataReader.Read()) {
                    int concorrencyId = dataReader.GetInt32(0);
                    dataReader.Close();
                    if (concorrencyId != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou a unidade administrativa enquanto você a editava." + System.Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de unidade administrativa.");
                } else
                    throw new Exception("Erro na atualização de unidade administrativa. Unidade administrativa não encontrada.");
            }
        }

        /// <summary>
        /// Updates users one at a time. Any failure stops the loop at that user.
        /// </summary>
        public void Update_MultipleUsers(User[] objs) {
            foreach (var n in objs)
                Update_User(n);
        }

        /// <summary>
        /// Saves a user under the concurrency check. Then copies the user's name, image and
        /// customer code into every Participation row where the user takes part, so the
        /// participation blobs carry the same values.
        /// </summary>
        public void Update_User(User obj) {
            var userData = new UserData();
            userData.Active = obj.Active;
            userData.ConcurrencyId = -1;
            userData.CustomerCode = obj.CustomerCode;
            userData.Id = obj.Id;
            userData.ImageBytes = obj.ImageBytes;
            userData.IsAdmin = obj.IsAdmin;
            userData.LoginId = obj.LoginId;
            userData.MustChangePassword = obj.MustChangePassword;
            userData.Name = obj.Name;
            userData.Email = obj.Email;
            // The serialized blob receives NewPassword as given; the `Password` column receives
            // the GetStableHashCode value of it below.
            userData.Password = obj.NewPassword;
            userData.PasswordRecoveryAnswer = obj.PasswordRecoveryAnswer;
            userData.PasswordRecoveryQuestion = obj.PasswordRecoveryQuestion;
            userData.IdUnidadeAdministrativa = obj.IdUnidadeAdministrativa;
            var cmd = new MySqlCommand("Update `USER` SET " +
                                       "LoginId=@LoginId," +
                                       "CustomerCode=@CustomerCode, " + 
                                       "`Password`=@Password, " +
                                       "UnidadeAdministrativa=@UnidadeAdministrativa, " +
                                       "`Data`=@Data, " +
                                       "ConcurrencyId=@ConcurrencyId + 1 " +
                                       "Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)",
                                       Manager.Connection, Manager.Transaction) {
                                                                                    CommandType = CommandType.Text
                                                                                };
            cmd.Parameters.AddWithValue("@LoginId", userData.LoginId);
            cmd.Parameters.AddWithValue("@CustomerCode", userData.CustomerCode);
            // obj.Password is overwritten with NewPassword before the column value is computed
            // from it.
            obj.Password = obj.NewPassword;
            // GetDefaultUserIfNeeded looks the user up with the GetStableHashCode value of the
            // typed text. So the column must hold the same function's output, not the text itself.
            cmd.Parameters.AddWithValue("@Password", obj.Password.GetStableHashCode());
            cmd.Parameters.AddWithValue("@UnidadeAdministrativa", obj.IdUnidadeAdministrativa);
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(userData));
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue("@Id", userData.Id);
            // Same three-way diagnosis as the other updates: stale version, unknown error, or user
            // not found.
            if (cmd.ExecuteNonQuery() == 0) {
                cmd = new MySqlCommand("Select ConcurrencyId From `USER` Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmd.Parameters.AddWithValue("@Id", userData.Id);
                var dataReader = cmd.ExecuteReader();
                if (dataReader.Read()) {
                    int concorrencyId = dataReader.GetInt32(0);
                    dataReader.Close();
                    if (concorrencyId != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou os dados do usuário enquanto você o editava." + System.Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de usuário.");
                } else
                    throw new Exception("Erro na atualização de usuário. Usuário não encontrado.");
            }
            // Atualizar as participações relacionadas
            cmd = new MySqlCommand("Select * From Participation Where UserParticipantId=@Id", Manager.Connection, Manager.Transaction) {CommandType = CommandType.Text};
            cmd.Parameters.AddWithValue("@Id", obj.Id);
            var sqlDataReader = new SafeDataReader(cmd.ExecuteReader());
            while (sqlDataReader.Read()) {
                var partInfo = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(
                                                                  sqlDataReader.DataReader,
                                                                  sqlDataReader.GetOrdinal("Data")));
                partInfo.ImageBytes = obj.ImageBytes;
                partInfo.Name = obj.Name;
                partInfo.CustomerCode = obj.CustomerCode;
                // The participation's own version comes from its column, so Update_Participation
                // checks it against the stored row.
                partInfo.ConcurrencyId = sqlDataReader.GetInt32("ConcurrencyId");
                // Update_Participation runs while this reader is still open on Manager.Connection.
                Update_Participation(partInfo);
            }
            sqlDataReader.Close();
        }

        public void Update_AVFFR(AVFFR obj) {
            AVFFRData data = new AVFFRData();
            data.AVFId = obj.AVFId;
            data.ConcurrencyId = -1;
            data.Description = obj.Description;
            data.HideUniqueNoteValue = obj.HideUniqueNoteValue;
            data.Id = obj.Id;
            data.Order = obj.Order;

            var cmd = new MySqlCommand("Update AVFFR SET AVFId=@AVFId, `Data`=@Data, ConcurrencyId=@ConcurrencyId + 1 Where (ConcurrencyId=@ConcurrencyId AND Id=@Id)",
                                       Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            cmd.Parameters.AddWithValue("@AVFId", data.AVFId);
            cmd.Parameters.AddWithValue("@Data", Util.SerializeObject(data));
            cmd.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);
            cmd.Parameters.AddWithValue("@Id", data.Id);
            if (cmd.ExecuteNonQuery() == 0) {
                cmd = new MySqlCommand("Select ConcurrencyId From AVFFR Where Id=@Id", Manager.Connection, Manager.Transaction);
                cmd.Parameters.AddWithValue("@Id", data.Id);
                var dataReader = cmd.ExecuteReader();
                if (dataReader.Read()) {
                    int concorrencyId = dataReader.GetInt32(0);
                    dataReader.Close();
                    if (concorrencyId != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou a frase enquanto você a editava." + System.Environment.NewLine + "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de frase de fator de avaliação.");
                } else
                    throw new Exception("Erro na atualização de frase de fator de avaliação. Frase não encontrada.");
            }
        }

        #endregion

        /// <summary>
        /// Builds the root unit from rows flagged IsRoot and returns null when none exists. If more
        /// than one row is flagged, the last one read is returned.
        /// </summary>
        public UnidadeAdministrativaData GetUnidadeAdministrativaRaiz() {
            // The subquery finds any unit whose parent is this one. It skips a unit listed as its
            // own parent, so a self-referencing root does not count as having children. LIMIT 1
            // keeps the subquery scalar.
            SafeDataReader sdr = new SafeDataReader(new MySqlCommand(
                                                              "Select U.*, (Select U2.Id From UnidadeAdministrativa As U2 WHERE U2.IdPai = U.Id And U2.IdPai <> U2.Id LIMIT 1) As UnidadeFilha " +
                                                              "From UnidadeAdministrativa As U WHERE U.IsRoot", Manager.Connection, Manager.Transaction).ExecuteReader());
            var retVal = new UnidadeAdministrativaData();
            while (sdr.Read()) {
                retVal.Id = sdr.GetString("Id");
                retVal.IdPai = sdr.GetString("IdPai");
                retVal.Nome = sdr.GetString("Nome");
                retVal.IsRoot = sdr.GetBoolean("IsRoot");
                retVal.ConcurrencyId = sdr.GetInt32("ConcurrencyId");
                // SafeDataReader returns an empty string for a null column, so a root with no
                // child gets HasChildren false.
                if (string.IsNullOrEmpty(sdr.GetString("UnidadeFilha")))
                    retVal.HasChildren = false;
                else
                    retVal.HasChildren = true;
            }
            sdr.Close();
            // Id stays null or empty when no root row was read, and the method then returns null
            // instead of an empty object.
            if (!string.IsNullOrEmpty(retVal.Id))
                return retVal;
            else
                return null;
        }

        /// <summary>
        /// Returns the RefAVF links for one DISCAVFEX as an array, empty when none match. The
        /// fields are read directly from columns, with no blob involved.
        /// </summary>
        public RefAVFData[] GetRefAVFS(string DiscAVFEXId) {
            var retVal = new List<RefAVFData>();
            var cmd =
                new MySqlCommand("Select * From RefAVF Where DiscAVFEXId=@DiscAVFEXId", Manager.Connection,
                                 Manager.Transaction);
            cmd.Parameters.AddWithValue("@DiscAVFEXId", DiscAVFEXId);
            var sqlDataReader = cmd.ExecuteReader();
            while (sqlDataReader.Read()) {
                var value = new RefAVFData();
                value.Id = sqlDataReader.GetString(sqlDataReader.GetOrdinal("Id"));
                value.AVFId = sqlDataReader.GetString(sqlDataReader.GetOrdinal("AVFId"));
                value.DiscAVFEXId = sqlDataReader.GetString(sqlDataReader.GetOrdinal("DiscAVFEXId"));
                retVal.Add(value);
            }
            sqlDataReader.Close();
            return retVal.ToArray();
        }

        /// <summary>
        /// Same column mapping as the second half of Fetch_AVFFR: a phrase's value rows in `Order`
        /// sequence, or an empty array.
        /// </summary>
        public AVFFRNTData[] GetAVFFRNTS(string AVFFRId) {
            var retVal = new List<AVFFRNTData>();
            var cmd = new MySqlCommand("Select * From AVFFRNT Where AVFFRID=@AVFFRId ORDER BY `Order`",
                                       Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@AVFFRId", AVFFRId);
            var sqlDataReader = cmd.ExecuteReader();
            while (sqlDataReader.Read()) {
                var value = new AVFFRNTData();
                value.Id = sqlDataReader.GetString(sqlDataReader.GetOrdinal("Id"));
                value.AVFFRID = sqlDataReader.GetString(sqlDataReader.GetOrdinal("AVFFRId"));
                value.NT = sqlDataReader.GetFloat(sqlDataReader.GetOrdinal("NT"));
                value.Order = sqlDataReader.GetInt16(sqlDataReader.GetOrdinal("Order"));
                value.ConcurrencyId = sqlDataReader.GetInt32(sqlDataReader.GetOrdinal("ConcurrencyId"));
                retVal.Add(value);
            }
            sqlDataReader.Close();
            return retVal.ToArray();
        }

        /// <summary>
        /// Returns a lighter projection of every factor in one SCHA. The list is not filtered by
        /// activity and keeps the database's row order.
        /// </summary>
        public AVFInfoData[] GetAVFINFOS(string SchaId) {
            var retVal = new List<AVFInfoData>();
            var cmd = new MySqlCommand("Select `Data`, Active, ConcurrencyId From AVF WHERE SCHAId=@SCHAId", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@SCHAId", SchaId);
            var sqlDataReader = cmd.ExecuteReader();
            while (sqlDataReader.Read()) {
                var value = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(
                                                                 sqlDataReader,
                                                                 sqlDataReader.GetOrdinal("Data")));
                // The Active column may be null, so it is read as a nullable value first.
                bool? isActive = null;
                if (!sqlDataReader.IsDBNull(sqlDataReader.GetOrdinal("Active")))
                    isActive = sqlDataReader.GetBoolean(sqlDataReader.GetOrdinal("Active"));
                // Active is resolved in order: the blob's value if set, else the column, else
                // true. A blob false with a column true stays false.
                if (!value.Active.HasValue) {
                    if (isActive.HasValue) value.Active = isActive;
                    else value.Active = true;
                }
                // ConcurrencyId is copied from the deserialized blob, not from the column.
                var avfInfo = new AVFInfoData {
                                Description = value.Description,
                                Active = value.Active,
                                ConcurrencyId = value.ConcurrencyId,
                                Id = value.Id,
                                Meaning = value.Meaning
                };
                retVal.Add(avfInfo);
            }
            sqlDataReader.Close();
            return retVal.ToArray();
        }

        /// <summary>
        /// Same Active resolution as GetAVFINFOS, followed by an optional filter and a sort by
        /// Description.
        /// </summary>
        public AVFData[] GetAVFS(string SchaId, bool onlyActive = false) {
            var retVal = new List<AVFData>();
            var cmd = new MySqlCommand("Select `Data`, Active, ConcurrencyId From AVF WHERE SCHAId=@SCHAId", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@SCHAId", SchaId);
            var sqlDataReader = cmd.ExecuteReader();
            while (sqlDataReader.Read()) {
                var value = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(
                                                                 sqlDataReader,
                                                                 sqlDataReader.GetOrdinal("Data")));
                bool? isActive = null;
                if (!sqlDataReader.IsDBNull(sqlDataReader.GetOrdinal("Active")))
                    isActive = sqlDataReader.GetBoolean(sqlDataReader.GetOrdinal("Active"));
                if (!value.Active.HasValue) {
                    if (isActive.HasValue) value.Active = isActive;
                    else value.Active = true;
                }
                // Keeps a row unless it is inactive and onlyActive is set. With onlyActive false,
                // every factor is returned.
                if (!(!(bool)value.Active && onlyActive)) {
                    // The column's ConcurrencyId replaces the blob's -1, so a later Update_AVF
                    // checks against the real version.
                    value.ConcurrencyId = sqlDataReader.GetInt32(sqlDataReader.GetOrdinal("ConcurrencyId"));
                    retVal.Add(value);
                }
            }
            sqlDataReader.Close();
            // Sorting in memory by Description from the blob, since the description is stored only
            // inside `Data`.
            retVal = new List<AVFData>(retVal.OrderBy(d => d.Description));
            return retVal.ToArray();
        }
        
        /// <summary>
        /// Same mapping as GetAVFS across all SCHAs, with no activity filter and no sorting.
        /// </summary>
        public AVFData[] GetAllAVFS() {
            var retVal = new List<AVFData>();
            var sqlDataReader = new MySqlCommand("Select `Data`, Active, ConcurrencyId From AVF",
                                                 Manager.Connection,
                                                 Manager.Transaction).ExecuteReader();
            while (sqlDataReader.Read()) {
                var value = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(
                                                                 sqlDataReader,
                                                                 sqlDataReader.GetOrdinal("Data")));
                bool? isActive = null;
                if (!sqlDataReader.IsDBNull(sqlDataReader.GetOrdinal("Active")))
                    isActive = sqlDataReader.GetBoolean(sqlDataReader.GetOrdinal("Active"));
                if (!value.Active.HasValue) {
                    if (isActive.HasValue) value.Active = isActive;
                    else value.Active = true;
                }
                value.ConcurrencyId = sqlDataReader.GetInt32(sqlDataReader.GetOrdinal("ConcurrencyId"));
                retVal.Add(value);
            }
            sqlDataReader.Close();
            return retVal.ToArray();
        }

        /// <summary>
        /// Returns the ADMIN user only while the table holds at most one user. With two or more
        /// users it returns null at once. It also returns null when no row has login ADMIN and the
        /// stored password value for "ADMIN".
        /// </summary>
        public UserData GetDefaultUserIfNeeded() {
            UserData userData = null;
            var dataReader = new SafeDataReader(new MySqlCommand("Select Count(U.Id) As UserCount From `USER` as U",
                                                              Manager.Connection, Manager.Transaction)
                                                              { CommandType = CommandType.Text }.ExecuteReader());
            dataReader.Read();
            // A COUNT query always yields exactly one row, so the single Read is enough. Counts 0
            // and 1 both continue to the lookup.
            if (dataReader.GetInt32("UserCount") > 1) {
                dataReader.Close();
                return null;
            }
            dataReader.Close();
            var cmd = new MySqlCommand("Select U.* From `USER` as U WHERE (U.LoginId=@LoginId And U.Password=@Password)",
                                       Manager.Connection, Manager.Transaction) {
                                                                                    CommandType = CommandType.Text
                                                                                };
            cmd.Parameters.AddWithValue("@LoginId", "ADMIN");
            // Compares against the same GetStableHashCode output that Update_User writes into the
            // `Password` column.
            cmd.Parameters.AddWithValue("@Password", "ADMIN".GetStableHashCode());
            using (var dr = new SafeDataReader(cmd.ExecuteReader())) {
                while (dr.Read()) {
                    userData = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("Data")));
                    userData.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                }
                dr.Close();
            }
            return userData;
        }

        /// <summary>
        /// Loads every phrase of a factor and attaches the value rows of each phrase with one extra
        /// query, instead of one query per phrase. The result is sorted by the phrases' Order.
        /// </summary>
        public AVFFRData[] GetAVFFRS(string AVFId) {
            var retVal = new List<AVFFRData>();
            // Ordering by Id is required: the merge below walks these phrases alongside the value
            // rows sorted by AVFFRId, so both must follow the same sequence.
            var cmd = new MySqlCommand("Select `Data`, ConcurrencyId From AVFFR Where AVFID=@AVFId ORDER BY `Id`",
                                       Manager.Connection,
                                       Manager.Transaction);
            cmd.Parameters.AddWithValue("@AVFId", AVFId);
            var dataReader = cmd.ExecuteReader();
            while (dataReader.Read()) {
                var avffrData = Util.DesserializeObject<AVFFRData>(Util.GetLongBinaryValue(dataReader, dataReader.GetOrdinal("Data")));
                avffrData.ConcurrencyId = dataReader.GetInt32(dataReader.GetOrdinal("ConcurrencyId"));
                retVal.Add(avffrData);
            }
            dataReader.Close();
            cmd = new MySqlCommand("Select NT.* From AVFFRNT As NT INNER JOIN AVFFR As A ON (A.AVFID=@AVFId AND A.Id = NT.AVFFRId) ORDER BY NT.AVFFRId",
                                   Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue("@AVFId", AVFId);
            dataReader = cmd.ExecuteReader();
            // With no value rows at all, nothing is assigned and each phrase keeps the AVFFRNTS
            // value from its blob.
            if (dataReader.HasRows) {
                // The first row is read once before the loop. After that the current row carries
                // over between phrases, so a row that belongs to the next phrase is not lost.
                dataReader.Read();
                AVFFRNTData ntData;
                List<AVFFRNTData> nts;
                bool foundAll = false;
                for (int i = 0; i < retVal.Count; i++) {
                    nts = new List<AVFFRNTData>();
                    bool nextAVFFR = false;
                    // Collects consecutive rows whose AVFFRId equals this phrase's Id. The first
                    // mismatching row ends this phrase and is left current for the next one. For
                    // example, rows [A,A,C] with phrases [A,B,C] give A two rows, B none and C
                    // one.
                    do {
                        string id = dataReader.GetString(dataReader.GetOrdinal("AVFFRId"));
                        if (id == retVal[i].Id) {
                            ntData = new AVFFRNTData();
                            ntData.Id = dataReader.GetString(dataReader.GetOrdinal("Id"));
                            ntData.AVFFRID = id;
                            ntData.NT = dataReader.GetFloat(dataReader.GetOrdinal("NT"));
                            ntData.Order = dataReader.GetInt16(dataReader.GetOrdinal("Order"));
                            ntData.ConcurrencyId = dataReader.GetInt32(dataReader.GetOrdinal("ConcurrencyId"));
                            nts.Add(ntData);
                        } else {
                            nextAVFFR = true;
                            break;
                        }
                    } while (dataReader.Read());
                    // Reaching the end of the reader without a mismatch means every value row has
                    // been used. The loop stops, and any later phrases keep the AVFFRNTS value
                    // from their blob.
                    if (!nextAVFFR)
                        foundAll = true;
                    var avffrData = retVal[i];
                    avffrData.AVFFRNTS = nts.ToArray();
                    // The updated item is written back into the list at the same index.
                    retVal[i] = avffrData;
                    if (foundAll) break;
                }
            }
            dataReader.Close();
            // The final order follows each phrase's Order. The Id order was needed only for the
            // merge.
            return retVal.OrderBy(o => o.Order).ToArray();
        }

        #endregion
    }
}

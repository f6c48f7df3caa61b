/*
 * Loads and saves evaluation factors (AVF), their phrases (AVFFR) with grade rows (AVFFRNT),
 * administrative units and users against PostgreSQL. Most of it runs on the shared
 * Manager.Connection and Manager.Transaction. Structured values live in a serialized "Data" blob,
 * while columns like "ConcurrencyId", "Active" or "IdPai" sit beside it for filtering and
 * versioning. Every update uses the same optimistic-concurrency scheme: update only if the stored
 * version matches, then re-read the version to explain a zero-row result. Update_AVF and
 * Update_User also cascade changes to dependent rows on a second connection with its own
 * transaction, which commits separately from the shared one.
 */
namespace BusinessPA.DAL
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Data;
    using System.Text;
    using Csla.Data;
    using Npgsql;
    using MineRex;
    using System.Text.RegularExpressions;


    internal partial class DALPostgreSQL : IDALPA, IDisposable
    {
        #region Metodos Públicos

        /// <summary>
        /// Loads one phrase in two queries: first the AVFFR row, then its AVFFRNT grade rows sorted
        /// by "Order". It throws InfoException when no AVFFR row exists, so callers never get null.
        /// </summary>
        public AVFFRData Fetch_AVFFR(string AVFFRId)
        {
            AVFFRData obj = null;

            NpgsqlCommand fetchCmd = new NpgsqlCommand("Select * From \"AVFFR\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction) { CommandType = System.Data.CommandType.Text };
            fetchCmd.Parameters.AddWithValue(":Id", (object)AVFFRId);
            NpgsqlDataReader reader = fetchCmd.ExecuteReader();

            // If several rows shared the Id, the last one read would win; "Id" is expected to be
            // unique.
            while (reader.Read())
            {
                obj = Util.DesserializeObject<AVFFRData>(Util.GetLongBinaryValue(reader, reader.GetOrdinal("Data")));
                // The blob's own ConcurrencyId is not trusted (updates serialize -1 into it), so
                // the live version always comes from the column.
                obj.ConcurrencyId = reader.GetInt32(reader.GetOrdinal("ConcurrencyId"));
            }
            reader.Close();
            // The check comes after reader.Close() so the reader is released even on the not-found
            // path, before the exception leaves the method.
            if (obj == null)
            {
                throw new InfoException("Não foi possível encontrar informações da frase com identificação '" + AVFFRId + "'.");
            }
            NpgsqlCommand ntCmd = new NpgsqlCommand("Select * From \"AVFFRNT\" Where \"AVFFRId\"=:AVFFRId ORDER BY \"Order\"", Manager.Connection, Manager.Transaction) { CommandType = System.Data.CommandType.Text };
            ntCmd.Parameters.AddWithValue(":AVFFRId", (object)AVFFRId);
            reader = ntCmd.ExecuteReader();
            // An AVFFR with no grade rows still gets an empty array, not null.
            List<AVFFRNTData> NTS = new List<AVFFRNTData>();
            while (reader.Read())
            {
                AVFFRNTData NT = new AVFFRNTData();
                NT.Id = reader.GetString(reader.GetOrdinal("Id"));
                NT.AVFFRID = reader.GetString(reader.GetOrdinal("AVFFRId"));
                NT.NT = reader.GetFloat(reader.GetOrdinal("NT"));
                NT.Order = reader.GetInt16(reader.GetOrdinal("Order"));
                NT.ConcurrencyId = reader.GetInt32(reader.GetOrdinal("ConcurrencyId"));
                NTS.Add(NT);
            }
            obj.AVFFRNTS = NTS.ToArray();
            reader.Close();

            return obj;
        }

        /// <summary>
        /// Removes the DISCAVFEX rows linked to this factor through RefAVF, then the AVF row
        /// itself, both inside the shared transaction. DISCAVFEX rows that are not referenced from
        /// this AVF are left alone.
        /// </summary>
        public void Delete_AVF(BusinessPA.BusObjects.AVF obj)
        {
            // PostgreSQL DELETE ... USING joins RefAVF so only discs tied to :AVFId are deleted;
            // zero matches is not an error.
            NpgsqlCommand cmd1 = new NpgsqlCommand("DELETE FROM \"DISCAVFEX\" D USING \"RefAVF\" R WHERE (D.\"Id\"= R.\"DISCAVFEXId\" AND R.\"AVFId\"=:AVFId)", Manager.Connection, Manager.Transaction);
            cmd1.Parameters.AddWithValue(":AVFId", (object)obj.Id);
            cmd1.ExecuteNonQuery();

            NpgsqlCommand cmd2 = new NpgsqlCommand("DELETE FROM \"AVF\" WHERE \"Id\" = :Id", Manager.Connection, Manager.Transaction);
            cmd2.Parameters.AddWithValue(":Id", (object)obj.Id);
            cmd2.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes by Id in the shared transaction; a missing Id affects zero rows and does not
        /// throw.
        /// </summary>
        public void Delete_User(String UserId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"USER\" WHERE \"Id\" = :Id", Manager.Connection);
            cmd.Parameters.AddWithValue(":Id", UserId);
            cmd.Transaction = Manager.Transaction;
            cmd.ExecuteNonQuery();
        }

        public void Delete_AVFFR(string AVFFRId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"AVFFR\" WHERE \"Id\" = :Id", Manager.Connection);
            cmd.Transaction = Manager.Transaction;
            cmd.Parameters.AddWithValue(":Id", (object)AVFFRId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Saves a factor with optimistic concurrency. If the description changed, every DISCAVFEX
        /// formula that mentions the old description as "&lt;-Old-&gt;" is rewritten to the new
        /// one. Those rewrites run on a separate connection and transaction, which commit before
        /// this method returns, independently of Manager.Transaction.
        /// </summary>
        public void Update_AVF(BusinessPA.BusObjects.AVF obj)
        {
            NpgsqlConnection connection = null;
            NpgsqlTransaction transaction = null;
            try
            {
                // Version check and bump in one statement. Example: the client holds ConcurrencyId
                // 4 and the row is at 4, so one row is updated and the column becomes 5. If
                // another save already moved it to 5, the WHERE matches nothing and
                // ExecuteNonQuery returns 0.
                NpgsqlCommand Cmd = new NpgsqlCommand("Update \"AVF\" SET \"SCHAId\"=:SCHAId, \"Data\"=:Data,\"Active\"=:Active, \"ConcurrencyId\"=:ConcurrencyId + 1 Where (\"ConcurrencyId\"=:ConcurrencyId AND \"Id\"=:Id)", Manager.Connection, Manager.Transaction);
                Cmd.CommandType = CommandType.Text;

                BusinessPA.DAL.AVFData Data = new BusinessPA.DAL.AVFData();
                // -1 is written into the blob because readers always overwrite ConcurrencyId from
                // the column.
                Data.ConcurrencyId = -1;
                Data.Description = obj.Description;
                Data.Id = obj.Id;
                Data.Active = obj.Active;
                Data.Meaning = obj.Meaning;
                Data.SCHAId = obj.SCHAId;

                Cmd.Parameters.AddWithValue(":SCHAId", Data.SCHAId);
                Cmd.Parameters.AddWithValue(":Data", Util.SerializeObject(Data));
                Cmd.Parameters.AddWithValue(":Active", obj.Active);
                Cmd.Parameters.AddWithValue(":ConcurrencyId", (int)obj.ConcurrencyId);
                Cmd.Parameters.AddWithValue(":Id", Data.Id);

                // A zero row count can mean a version conflict, an unknown failure or a missing
                // row. The follow-up SELECT tells these apart.
                if (Cmd.ExecuteNonQuery() == 0)
                {
                    NpgsqlCommand cmdConcurrencyId = new NpgsqlCommand("Select \"ConcurrencyId\" From \"AVF\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                    cmdConcurrencyId.Parameters.AddWithValue(":Id", (object)Data.Id);
                    NpgsqlDataReader reader = cmdConcurrencyId.ExecuteReader();
                    if (reader.Read())
                    {
                        Int32 concurrencyId = reader.GetInt32(0);
                        reader.Close();
                        // A different stored version means someone else saved in between; an equal
                        // one means the WHERE failed for some other reason.
                        if (concurrencyId != obj.ConcurrencyId)
                        {
                            throw new Exception("Outro usuário alterou o fator de avaliação enquanto você o editava." + System.Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                        }
                        else
                        {
                            throw new Exception("Erro desconhecido na atualização de fator de avaliação.");
                        }
                    }
                    else
                    {
                        reader.Close();
                        throw new Exception("Erro na atualização de fator de avaliação. Fator não encontrado.");
                    }
                }
                else
                {
                    // The cascade only runs when the description text actually changed, so saves
                    // that leave the description alone never touch DISCAVFEX.
                    if (obj.OldDescription != obj.Description)
                    {
                        // Reads, on the shared connection, every disc linked to this AVF through
                        // RefAVF, including its serialized Data, which holds the formula.
                        NpgsqlCommand NpgsqlCommand = new NpgsqlCommand("Select D.\"Id\", D.\"Data\" From \"DISCAVFEX\" D INNER JOIN \"RefAVF\" R ON (D.\"Id\" = R.\"DISCAVFEXId\" AND R.\"AVFId\"=:AVFId);", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
                        NpgsqlCommand.Parameters.AddWithValue(":AVFId", obj.Id);
                        Csla.Data.SafeDataReader reader = new Csla.Data.SafeDataReader(NpgsqlCommand.ExecuteReader());

                        // The updates use a new connection from GetConnectionString, so they don't
                        // have to run on the connection whose reader is still open.
                        connection = new NpgsqlConnection(GetConnectionString());
                        connection.Open();
                        transaction = connection.BeginTransaction();
                        NpgsqlCommand updateDisc = new NpgsqlCommand("UPDATE \"DISCAVFEX\" SET \"Data\" = :Data WHERE \"Id\"=:Id;", connection, transaction);
                        updateDisc.CommandType = CommandType.Text;
                        while (reader.Read())
                        {
                            DISCAVFEXData disc = Util.DesserializeObject<DISCAVFEXData>(Util.GetLongBinaryValue(reader.DataReader, reader.GetOrdinal("Data")));
                            // Matches the old name between "<-" and "->" with optional surrounding
                            // whitespace. Regex.Escape makes characters in the old name literal.
                            // "$" is doubled in the new name because Regex.Replace treats "$" as a
                            // substitution marker. Example: old "Pontualidade", new "Custo $",
                            // formula "<- Pontualidade ->*2" becomes "<-Custo $->*2".
                            disc.Formula = Regex.Replace(disc.Formula, "<-\\s*" + Regex.Escape(obj.OldDescription) + "\\s*->", "<-" + obj.Description.Replace("$", "$$") + "->");
                            // Parameters are cleared on each pass so the single prepared command
                            // is reused per disc without piling up duplicate names.
                            updateDisc.Parameters.Clear();
                            updateDisc.Parameters.AddWithValue(":Data", Util.SerializeObject(disc));
                            updateDisc.Parameters.AddWithValue(":Id", disc.Id);
                            updateDisc.ExecuteNonQuery();
                        }
                        reader.Close();
                        transaction.Commit();
                        // Nulling the transaction after Commit tells the catch and finally blocks
                        // there is nothing left to roll back.
                        transaction = null;
                        connection.Close();
                        // Syncing OldDescription keeps a later save from repeating the replacement
                        // with a stale old name.
                        obj.OldDescription = obj.Description;
                    }
                }
            }
            catch (Exception Ex)
            {
                // The rollback is wrapped so a rollback failure cannot hide the original
                // exception. The rethrow keeps the message and nests the original as the inner
                // exception.
                try
                {
                    if (transaction != null)
                    {
                        transaction.Rollback();
                        transaction = null;
                    }
                }
                catch { }
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                    connection = null;
                }
                throw new Exception(Ex.Message, Ex);
            }
            finally
            {
                // The transaction is only non-null here if the method left between
                // BeginTransaction and Commit without the catch running. In that case it is rolled
                // back, and the side connection is always closed.
                try
                {
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }
                }
                catch { }
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Saves each unit in array order. An exception on one item stops the loop, and the earlier
        /// updates remain executed in the shared transaction.
        /// </summary>
        public void Update_MultipleUnidadesAdministrativas(BusinessPA.BusObjects.UnidadeAdministrativa[] objs)
        {
            foreach (BusinessPA.BusObjects.UnidadeAdministrativa obj in objs)
            {
                this.Update_UnidadeAdministrativa(obj);
            }
        }

        /// <summary>
        /// Same optimistic-concurrency update as Update_AVF, but only on plain columns, with no
        /// blob. The root unit is refused before any SQL runs.
        /// </summary>
        public void Update_UnidadeAdministrativa(BusinessPA.BusObjects.UnidadeAdministrativa obj)
        {
            if (obj.IsRoot)
            {
                throw new InfoException("A unidade raiz não pode ser alterada.");
            }
            NpgsqlCommand Cmd = new NpgsqlCommand("Update \"UnidadeAdministrativa\" SET \"IdPai\"=:IdPai, \"Nome\"=:Nome, \"ConcurrencyId\"=:ConcurrencyId + 1 Where (\"ConcurrencyId\"=:ConcurrencyId AND \"Id\"=:Id)", Manager.Connection, Manager.Transaction);

            Cmd.CommandType = CommandType.Text;
            // A blank parent is stored as SQL NULL rather than an empty string.
            if (Util.IsNullOrBlank(obj.IdPai))
            {
                Cmd.Parameters.AddWithValue(":IdPai", DBNull.Value);
            }
            else
            {
                Cmd.Parameters.AddWithValue(":IdPai", obj.IdPai);
            }
            Cmd.Parameters.AddWithValue(":Nome", (object)obj.Nome);
            Cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            Cmd.Parameters.AddWithValue(":Id", (object)obj.Id);
            // Zero rows: re-read the version. A different value is a concurrent edit, an equal one
            // is an unknown failure, and no row means the unit does not exist.
            if (Cmd.ExecuteNonQuery() == 0)
            {
                Cmd = new NpgsqlCommand("Select \"ConcurrencyId\" From \"UnidadeAdministrativa\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                Cmd.Parameters.AddWithValue(":Id", (object)obj.Id);
                NpgsqlDataReader reader = Cmd.ExecuteReader();
                if (reader.Read())
                {
                    Int32 concurrencyId = reader.GetInt32(0);
                    reader.Close();
                    if (concurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou a unidade administrativa enquanto você a editava." + System.Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de unidade administrativa.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de unidade administrativa. Unidade administrativa não encontrada.");
                }
            }
        }

        /// <summary>
        /// Saves users one by one in array order; the first failure stops the remaining saves.
        /// </summary>
        public void Update_MultipleUsers(BusinessPA.BusObjects.User[] objs)
        {
            foreach (BusinessPA.BusObjects.User obj in objs)
            {
                this.Update_User(obj);
            }
        }

        /// <summary>
        /// Saves a user with optimistic concurrency and then copies the user's name, image and
        /// customer code into every Participation where the user takes part. The participation
        /// updates go through Update_Participation on a separate connection and transaction. That
        /// transaction is committed in the finally block on success and rolled back in the catch on
        /// failure.
        /// </summary>
        public void Update_User(BusinessPA.BusObjects.User obj)
        {
            NpgsqlConnection connection = null;
            NpgsqlTransaction transaction = null;
            try
            {
                BusinessPA.DAL.UserData Data = new BusinessPA.DAL.UserData();
                Data.Active = obj.Active;
                // -1 goes into the blob because the version readers rely on is the column value.
                Data.ConcurrencyId = -1;
                Data.CustomerCode = obj.CustomerCode;
                Data.Id = obj.Id;
                Data.ImageBytes = obj.ImageBytes;
                Data.IsAdmin = obj.IsAdmin;
                Data.LoginId = obj.LoginId;
                Data.MustChangePassword = obj.MustChangePassword;
                Data.Name = obj.Name;
                Data.Email = obj.Email;
                Data.Password = obj.NewPassword;
                Data.PasswordRecoveryAnswer = obj.PasswordRecoveryAnswer;
                Data.PasswordRecoveryQuestion = obj.PasswordRecoveryQuestion;
                Data.IdUnidadeAdministrativa = obj.IdUnidadeAdministrativa;

                NpgsqlCommand Cmd = new NpgsqlCommand("Update \"USER\" SET \"LoginId\"=:LoginId,\"CustomerCode\"=:CustomerCode, \"Password\"=:Password, \"UnidadeAdministrativa\"=:UnidadeAdministrativa, \"Data\"=:Data, \"ConcurrencyId\"=:ConcurrencyId + 1 Where (\"ConcurrencyId\"=:ConcurrencyId AND \"Id\"=:Id)", Manager.Connection);

                Cmd.CommandType = CommandType.Text;
                Cmd.Parameters.AddWithValue(":LoginId", (object)Data.LoginId);
                Cmd.Parameters.AddWithValue(":CustomerCode", (object)Data.CustomerCode);
                // NewPassword becomes the current password before hashing. The "Password" column
                // receives the GetStableHashCode result of that string.
                obj.Password = obj.NewPassword;
                Cmd.Parameters.AddWithValue(":Password", (object)obj.Password.GetStableHashCode());
                if (Util.IsNullOrBlank(obj.IdUnidadeAdministrativa))
                {
                    Cmd.Parameters.AddWithValue(":UnidadeAdministrativa", DBNull.Value);
                }
                else
                {
                    Cmd.Parameters.AddWithValue(":UnidadeAdministrativa", obj.IdUnidadeAdministrativa);
                }
                Cmd.Parameters.AddWithValue(":Data", Util.SerializeObject(Data));
                Cmd.Parameters.AddWithValue(":ConcurrencyId", (int)obj.ConcurrencyId);
                Cmd.Parameters.AddWithValue(":Id", Data.Id);
                // The shared transaction is attached after construction, which has the same effect
                // as passing it to the constructor.
                Cmd.Transaction = Manager.Transaction;

                if (Cmd.ExecuteNonQuery() == 0)
                {
                    NpgsqlCommand cmdConcurrencyId = new NpgsqlCommand("Select \"ConcurrencyId\" From \"USER\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                    cmdConcurrencyId.Parameters.AddWithValue(":Id", (object)Data.Id);
                    NpgsqlDataReader reader = cmdConcurrencyId.ExecuteReader();
                    if (reader.Read())
                    {
                        Int32 concurrencyId = reader.GetInt32(0);
                        reader.Close();
                        if (concurrencyId != obj.ConcurrencyId)
                        {
                            throw new Exception("Outro usuário alterou os dados do usuário enquanto você o editava." + System.Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                        }
                        else
                        {
                            throw new Exception("Erro desconhecido na atualização de usuário.");
                        }
                    }
                    else
                        throw new Exception("Erro na atualização de usuário. Usuário não encontrado.");
                }
                else
                {

                    //Updating all participants with this user id
                    NpgsqlCommand cmd = new NpgsqlCommand("Select * From \"Participation\" Where \"UserParticipantId\"=:Id", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
                    cmd.Parameters.AddWithValue(":Id", obj.Id);
                    SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());

                    // The side connection is opened only after the reader on the shared connection
                    // has started, and it stays open for the whole loop.
                    connection = new NpgsqlConnection(_connectionString);
                    connection.Open();
                    transaction = connection.BeginTransaction();

                    while (reader.Read())
                    {
                        ParticipationData participation = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(reader.DataReader, reader.GetOrdinal("Data")));
                        participation.ImageBytes = obj.ImageBytes;
                        participation.Name = obj.Name;
                        participation.CustomerCode = obj.CustomerCode;
                        // Each participation's version comes from its column so that
                        // Update_Participation's concurrency check compares against the stored
                        // value.
                        participation.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                        this.Update_Participation(participation, connection, transaction);
                    }
                    reader.Close();
                }
            }
            catch (Exception Ex)
            {
                // The rollback and close here leave the connection closed, so the commit in the
                // finally block, which needs an open connection, is skipped on failure.
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }
                    connection.Close();
                }
                throw Ex;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    if (transaction != null)
                    {
                        transaction.Commit();
                    }
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Same optimistic-concurrency update for a phrase. Only the AVFFR row is written; its
        /// AVFFRNT grade rows are not touched.
        /// </summary>
        public void Update_AVFFR(BusinessPA.BusObjects.AVFFR obj)
        {
            AVFFRData Data = new AVFFRData();
            Data.AVFId = obj.AVFId;
            Data.ConcurrencyId = -1;
            Data.Description = obj.Description;
            Data.HideUniqueNoteValue = obj.HideUniqueNoteValue;
            Data.Id = obj.Id;
            Data.Order = obj.Order;

            // The version is checked and incremented in one statement. Zero affected rows sends
            // the code into the diagnostic re-read below.
            NpgsqlCommand Cmd = new NpgsqlCommand("Update \"AVFFR\" SET \"AVFId\"=:AVFId, \"Data\"=:Data, \"ConcurrencyId\"=:ConcurrencyId + 1 Where (\"ConcurrencyId\"=:ConcurrencyId AND \"Id\"=:Id)", Manager.Connection);
            Cmd.CommandType = CommandType.Text;

            Cmd.Parameters.AddWithValue(":AVFId", Data.AVFId);
            Cmd.Parameters.AddWithValue(":Data", Util.SerializeObject(Data));
            Cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);
            Cmd.Parameters.AddWithValue(":Id", Data.Id);
            Cmd.Transaction = Manager.Transaction;

            if (Cmd.ExecuteNonQuery() == 0)
            {
                NpgsqlCommand cmdConcurrencyId = new NpgsqlCommand("Select \"ConcurrencyId\" From \"AVFFR\" Where \"Id\"=:Id", Manager.Connection, Manager.Transaction);
                cmdConcurrencyId.Parameters.AddWithValue(":Id", (object)Data.Id);
                NpgsqlDataReader reader = cmdConcurrencyId.ExecuteReader();
                if (reader.Read())
                {
                    Int32 concurrencyId = reader.GetInt32(0);
                    reader.Close();
                    if (concurrencyId != obj.ConcurrencyId)
                    {
                        throw new Exception("Outro usuário alterou a frase enquanto você a editava." + System.Environment.NewLine + "Atualize seus dados e reenvie alterações.");
                    }
                    else
                    {
                        throw new Exception("Erro desconhecido na atualização de frase de fator de avaliação.");
                    }
                }
                else
                {
                    throw new Exception("Erro na atualização de frase de fator de avaliação. Frase não encontrada.");
                }
            }
        }

        /// <summary>
        /// Returns the unit flagged "IsRoot", or null if none exists. HasChildren is true when at
        /// least one other unit names it as parent. If several rows are flagged, the last one read
        /// wins.
        /// </summary>
        public UnidadeAdministrativaData GetUnidadeAdministrativaRaiz()
        {
            // The correlated subquery picks any one child Id. The U2."IdPai" <> U2."Id" condition
            // keeps a unit that is its own parent from counting as its own child.
            NpgsqlCommand Cmd = new NpgsqlCommand("Select U.*, (Select U2.\"Id\" From \"UnidadeAdministrativa\" U2 WHERE U2.\"IdPai\" = U.\"Id\" And U2.\"IdPai\" <> U2.\"Id\" LIMIT 1) \"UnidadeFilha\" From \"UnidadeAdministrativa\" U WHERE U.\"IsRoot\"", Manager.Connection, Manager.Transaction);

            SafeDataReader reader = new SafeDataReader(Cmd.ExecuteReader());

            UnidadeAdministrativaData Data = new UnidadeAdministrativaData();
            while (reader.Read())
            {
                Data.Id = reader.GetString("Id");
                Data.IdPai = reader.GetString("IdPai");
                Data.Nome = reader.GetString("Nome");
                Data.IsRoot = reader.GetBoolean("IsRoot");
                Data.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                // SafeDataReader turns a NULL subquery result into an empty string, so "no child"
                // shows up as empty rather than null.
                if (String.IsNullOrEmpty(reader.GetString("UnidadeFilha")))
                {
                    Data.HasChildren = false;
                }
                else
                {
                    Data.HasChildren = true;
                }
            }
            reader.Close();

            // With no root row the loop never sets Id, and the method returns null instead of an
            // empty object.
            if (!String.IsNullOrEmpty(Data.Id))
                return Data;
            else
                return null;
        }

        /// <summary>
        /// Lists the RefAVF links of one disc, in database order. No match gives an empty array.
        /// </summary>
        public RefAVFData[] GetRefAVFS(string DiscAVFEXId)
        {
            List<RefAVFData> Lista = new List<RefAVFData>();
            NpgsqlCommand Cmd = new NpgsqlCommand("Select * From \"RefAVF\" Where \"DISCAVFEXId\"=:DISCAVFEXId", Manager.Connection, Manager.Transaction);
            Cmd.Parameters.AddWithValue(":DISCAVFEXId", DiscAVFEXId);
            NpgsqlDataReader reader = Cmd.ExecuteReader();

            while (reader.Read())
            {
                RefAVFData Data = new RefAVFData();
                Data.Id = reader.GetString(reader.GetOrdinal("Id"));
                Data.AVFId = reader.GetString(reader.GetOrdinal("AVFId"));
                Data.DiscAVFEXId = reader.GetString(reader.GetOrdinal("DISCAVFEXId"));
                Lista.Add(Data);
            }
            reader.Close();

            return Lista.ToArray();
        }


        /// <summary>
        /// Returns a phrase's grade rows sorted by "Order", built the same way as the second half
        /// of Fetch_AVFFR, but without first checking that the phrase exists.
        /// </summary>
        public AVFFRNTData[] GetAVFFRNTS(string AVFFRId)
        {
            List<AVFFRNTData> Lista = new List<AVFFRNTData>();
            NpgsqlCommand Cmd = new NpgsqlCommand("Select * From \"AVFFRNT\" Where \"AVFFRId\"=:AVFFRId ORDER BY \"Order\"", Manager.Connection, Manager.Transaction);
            Cmd.Parameters.AddWithValue(":AVFFRId", (object)AVFFRId);
            NpgsqlDataReader reader = Cmd.ExecuteReader();

            while (reader.Read())
            {
                AVFFRNTData NT = new AVFFRNTData();
                NT.Id = reader.GetString(reader.GetOrdinal("Id"));
                NT.AVFFRID = reader.GetString(reader.GetOrdinal("AVFFRId"));
                NT.NT = reader.GetFloat(reader.GetOrdinal("NT"));
                NT.Order = reader.GetInt16(reader.GetOrdinal("Order"));
                NT.ConcurrencyId = reader.GetInt32(reader.GetOrdinal("ConcurrencyId"));
                Lista.Add(NT);
            }
            reader.Close();

            return Lista.ToArray();
        }

        /// <summary>
        /// Builds light AVFInfoData summaries for all factors of one schema, in database order,
        /// with Active resolved the same way as in GetAVFS.
        /// </summary>
        public AVFInfoData[] GetAVFINFOS(string SchaId)
        {
            List<AVFInfoData> Lista = new List<AVFInfoData>();
            NpgsqlCommand Cmd = new NpgsqlCommand("Select \"Data\",\"Active\", \"ConcurrencyId\" From \"AVF\" WHERE \"SCHAId\"=:SCHAId", Manager.Connection, Manager.Transaction);
            Cmd.Parameters.AddWithValue(":SCHAId", SchaId);
            NpgsqlDataReader reader = Cmd.ExecuteReader();

            while (reader.Read())
            {
                AVFData dataa = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(reader, reader.GetOrdinal("Data")));

                AVFInfoData Data = new AVFInfoData();
                int orde = reader.GetOrdinal("Active");
                bool? activeValue = reader.IsDBNull(orde) ? (bool?)null : reader.GetBoolean(orde);
                // Active fallback order: blob value, then the "Active" column, then true. Example:
                // blob null and column false gives false; blob null and column NULL gives true;
                // blob true wins whatever the column says.
                if (!dataa.Active.HasValue)
                {
                    if (activeValue.HasValue)
                    {
                        dataa.Active = activeValue;
                    }
                    else
                    {
                        dataa.Active = true;
                    }

                }
                Data.Active = dataa.Active;
                Data.ConcurrencyId = dataa.ConcurrencyId;
                Data.Description = dataa.Description;
                Data.Id = dataa.Id;
                Data.Meaning = dataa.Meaning;
                Lista.Add(Data);
            }
            reader.Close();

            return Lista.ToArray();
        }

        /// <summary>
        /// Loads the full factors of one schema, resolves Active, optionally drops inactive ones
        /// and sorts by Description.
        /// </summary>
        public AVFData[] GetAVFS(string SchaId, bool onlyActive = false)
        {
            List<AVFData> Lista = new List<AVFData>();
            NpgsqlCommand Cmd = new NpgsqlCommand("Select \"Data\", \"Active\", \"ConcurrencyId\" From \"AVF\" WHERE \"SCHAId\"=:SCHAId", Manager.Connection, Manager.Transaction);
            Cmd.Parameters.AddWithValue(":SCHAId", SchaId);
            NpgsqlDataReader reader = Cmd.ExecuteReader();

            while (reader.Read())
            {
                AVFData Data = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(reader, reader.GetOrdinal("Data")));
                int ordal = reader.GetOrdinal("Active");
                bool? activeValue = reader.IsDBNull(ordal) ? (bool?)null : reader.GetBoolean(ordal);
                if (!Data.Active.HasValue)
                {
                    if (activeValue.HasValue)
                    {
                        Data.Active = activeValue;
                    }
                    else
                    {
                        Data.Active = true;
                    }
                }
                // With onlyActive set, only factors whose resolved Active is false are dropped.
                // Since Active is never null by this point, every other factor is kept.
                if (!(Data.Active == false && onlyActive))
                {
                    // The version is read only for kept rows; the column value replaces the blob's
                    // -1.
                    Data.ConcurrencyId = reader.GetInt32(reader.GetOrdinal("ConcurrencyId"));
                    Lista.Add(Data);
                }

            }
            reader.Close();
            // Sorting happens in memory after the reader closes. The SQL has no ORDER BY, so
            // database order never reaches callers.
            Lista = Lista.OrderBy(d => d.Description).ToList();

            return Lista.ToArray();
        }
        /// <summary>
        /// Every factor from every schema, with its version from the column, unsorted. Active is
        /// left exactly as stored in the blob.
        /// </summary>
        public AVFData[] GetAllAVFS()
        {

            List<AVFData> Lista = new List<AVFData>();
            NpgsqlCommand Cmd = new NpgsqlCommand("Select \"Data\", \"ConcurrencyId\" From \"AVF\"", Manager.Connection, Manager.Transaction);
            NpgsqlDataReader reader = Cmd.ExecuteReader();

            while (reader.Read())
            {
                AVFData Data = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(reader, reader.GetOrdinal("Data")));
                Data.ConcurrencyId = reader.GetInt32(reader.GetOrdinal("ConcurrencyId"));
                Lista.Add(Data);
            }
            reader.Close();
            return Lista.ToArray();
        }

        /// <summary>
        /// Returns the built-in ADMIN account only when the USER table holds at most one row and
        /// that account still has the default login and password. Otherwise it returns null.
        /// </summary>
        public UserData GetDefaultUserIfNeeded()
        {
            UserData Data = null;
            NpgsqlCommand cmdCount = new NpgsqlCommand("Select Count(U.\"Id\") \"UserCount\" From \"USER\" U", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            Csla.Data.SafeDataReader reader = new Csla.Data.SafeDataReader(cmdCount.ExecuteReader());
            reader.Read();
            // Counts of 0 or 1 go on to the lookup. Two or more users end the check at once.
            if (reader.GetInt64("UserCount") > 1)
            {
                reader.Close();
                return null;
            }
            reader.Close();

            // The password is matched against the GetStableHashCode value of "ADMIN", the same
            // hashing Update_User uses when it stores passwords. A changed password therefore
            // finds no row and returns null.
            NpgsqlCommand Cmd = new NpgsqlCommand("Select U.* From \"USER\" U WHERE (U.\"LoginId\"=:LoginId And U.\"Password\"=:Password)", Manager.Connection, Manager.Transaction) { CommandType = CommandType.Text };
            Cmd.Parameters.AddWithValue(":LoginId", "ADMIN");
            Cmd.Parameters.AddWithValue(":Password", "ADMIN".GetStableHashCode());
            reader = new Csla.Data.SafeDataReader(Cmd.ExecuteReader());

            while (reader.Read())
            {
                // If several rows matched, the last one read would be returned, with its version
                // from the column.
                Data = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(reader.DataReader as NpgsqlDataReader, reader.GetOrdinal("Data")));
                Data.ConcurrencyId = reader.GetInt32("ConcurrencyId");
            }
            reader.Close();
            return Data;
        }

        #endregion
    }
}

/*
 * Reads and writes the MySQL tables for schema registrations, discrepancy guidance (DISCAVF,
 * DISCAVFEX), denied evaluation factors, formula references and user groups, and runs batch saves
 * that route each object to an insert, update or delete. Every command runs on the one connection
 * and transaction held by Manager, which the constructor creates from the connection string;
 * nothing is permanent until CommitTransaction is called. Inserts store ConcurrencyId plus one.
 * Updates match the stored ConcurrencyId and increment it, and when no row changes they read the
 * row again to tell a conflicting edit from a missing row. The connection string is cached in
 * _connectionString until Refresh clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using System.Data;
using System.Data.Common;
using BusinessPA.BusObjects;
using MineRex;
using Csla.Data;
using Csla;
using System.Data.SqlClient;
using System.Xml.XPath;
using System.Data.OleDb;
using System.Dynamic;
using dao;
using System.Windows;

namespace BusinessPA.DAL
{
	/// <summary>
	/// This class handles the actual data access
	/// </summary>
	/// <remarks>
	/// This class does not and should not depend on any CSLA base class - which means it
	/// can be swapped for another data access class with no impact on the business
	/// classes.
	/// </remarks>
	internal partial class DALMySQL : IDALPA, IDisposable
	{
		/// <summary>
		/// Cached result of GetConnectionString. A null or empty value makes the next call rebuild
		/// it from the settings.
		/// </summary>
		private string _connectionString;

		/// <summary>
		/// Disposes the manager and sets it to null, so every data method on this instance fails
		/// afterwards, and a second Dispose call would dereference the null Manager. Call it once,
		/// after the last command.
		/// </summary>
		public void Dispose()
		{
			Manager.Dispose();
			Manager = null;
			GC.Collect();
		}

		/// <summary>
		/// Gets the transaction manager for MySQL.
		/// </summary>
		/// <value>The transaction manager for MySQL.</value>
		private TransactionManager<MySqlConnection, MySqlTransaction> Manager { get; set; }

		/// <summary>
		/// The connection string is read once here to create the manager. A later Refresh changes
		/// only what GetConnectionString returns, not the connection this instance already holds.
		/// </summary>
		public DALMySQL()
		{
			Manager = TransactionManager<MySqlConnection, MySqlTransaction>.GetManager(GetConnectionString(), false);
		}

		#region Methods

		/// <summary>
		/// Every write in this class joins Manager.Transaction, so this commit makes all of them
		/// permanent together.
		/// </summary>
		public void CommitTransaction()
		{
			Manager.Commit();
		}

		/// <summary>
		/// Clears only the cached string; the next GetConnectionString call reads the settings
		/// again.
		/// </summary>
		public void Refresh()
		{
			_connectionString = null;
		}

		/// <summary>
		/// Provides the connection string used to access the database.
		/// </summary>
		/// <returns>The connection string.</returns>
		public string GetConnectionString()
		{
			// The value is built lazily, and an empty string counts as not yet built.
			if (string.IsNullOrEmpty(_connectionString))
			{
				// If the setting is missing or is not a MyConnectionString, cn is null, the cache
				// stays empty and the method returns null.
				MyConnectionString cn = CustomSettings.GetPropertyValue(Overrides.ConnectionString) as MyConnectionString;
                if (cn != null)
                {
                    string connectionString = cn.ConnectionString;
                    string providerName = cn.ProviderName;

                    // With a blank provider the stored string is used as is. With provider P and
                    // string "Server=s;Database=d", the result is
                    // "Provider=P;Server=s;Database=d".
                    _connectionString = Util.IsNullOrBlank(providerName) ? connectionString : "Provider=" + providerName + ";" + connectionString;
                }
			}

			return _connectionString;
		}

		/// <summary>
		/// Tests for a column by selecting it from the table. Any exception, such as an unknown
		/// column, an unknown table or a broken connection, is read as "field missing". The local
		/// flag really records that the probe failed, so the method returns its negation.
		/// </summary>
		public bool DoesFieldExist(string table, string field)
		{
			bool exists = false;
			MySqlDataReader dr = null;
			try
			{
				// Backticks inside the names are doubled so the quoted identifiers stay whole; a
				// field named a`b becomes `a``b`.
				string cmd = "Select `" + field.Replace("`", "``") + "` From `" + table.Replace("`", "``") + "`";

				MySqlCommand command = new MySqlCommand(cmd, Manager.Connection, Manager.Transaction);
				command.CommandType = System.Data.CommandType.Text;

				// The reader is closed right away without reading rows, because a MySQL connection
				// allows only one open reader and the shared connection must be free for the next
				// command.
				dr = command.ExecuteReader();
				dr.Close();
			}
			catch (Exception)
			{
				exists = true;
			}
			finally
			{
				// Covers the case where an exception is thrown after the reader opened but before
				// it was closed.
				if (dr != null && !dr.IsClosed)
				{
					dr.Close();
				}
			}
			return !exists;
		}

        /// <summary>
        /// Static and independent of the MySQL connection. It asks Util.CreateDaoField to add a
        /// boolean Active field to AVF, defaulting to true, in the file named by the
        /// ConnectionSourceFile setting.
        /// </summary>
        public static void UpdateDB()
        {
            Util.CreateDaoField(CustomSettings.GetPropertyValue(Overrides.ConnectionSourceFile) as string, "<dao-database-password>", "AVF", "Active", DataTypeEnum.dbBoolean, 0, false, "true");
        }

        /// <summary>
        /// When no row matches, the returned object keeps its default values, Id included. If
        /// several rows shared the Id, the last one read would win.
        /// </summary>
        public SCHARegistrationData Fetch_SCHARegistration(string IdReg)
        {
            SCHARegistrationData data = new SCHARegistrationData();

			MySqlCommand command = new MySqlCommand("Select * From SCHARegistration Where Id=@Id", Manager.Connection, Manager.Transaction);
			command.CommandType = System.Data.CommandType.Text;
			command.Parameters.AddWithValue("@Id", IdReg);

            MySqlDataReader dr = command.ExecuteReader();
            while (dr.Read())
            {
                // Id is set inside the loop, so it is set only when a row was found.
                data.Id = IdReg;
                data.SCHAId = dr.GetString(dr.GetOrdinal("SCHAId"));
                data.Version = dr.GetInt32(dr.GetOrdinal("Version"));
				data.Subversion = dr.GetInt32(dr.GetOrdinal("Subversion"));
				data.RegistrationKey = Util.GetLongBinaryValue(dr,dr.GetOrdinal("RegistrationKey"));
				// RegistrationName is stored as binary, written through Util.StringToByteArray2 by
				// the insert and update methods, and is turned back into an object here.
				data.RegistrationName = Util.DesserializeObject2(Util.GetLongBinaryValue(dr, dr.GetOrdinal("RegistrationName")));
            }
            // The reader must be closed before any other command can use the shared connection.
            dr.Close();

            return data;
        }

        /// <summary>
        /// Works as an upsert: any row with the same Id is deleted first, inside the same
        /// transaction, so the insert never meets an existing key for that Id.
        /// </summary>
        public void Insert_SCHARegistration(SCHARegistration reg)
        {
			MySqlCommand cmdDel = new MySqlCommand("DELETE FROM SCHARegistration WHERE Id=@Id", Manager.Connection, Manager.Transaction);
			cmdDel.Parameters.AddWithValue("@Id", reg.Id);
			cmdDel.ExecuteNonQuery();

            MySqlCommand command = new MySqlCommand("Insert Into SCHARegistration (Id, SCHAId, Version, Subversion, RegistrationName, RegistrationKey) Values (@Id, @SCHAId, @Version, @Subversion, @RegistrationName, @RegistrationKey) ", Manager.Connection, Manager.Transaction);
            command.CommandType = System.Data.CommandType.Text;
            command.Parameters.AddWithValue("@Id", reg.Id);
            command.Parameters.AddWithValue("@SCHAId", reg.SCHAId);
            command.Parameters.AddWithValue("@Version", reg.Version);
			command.Parameters.AddWithValue("@Subversion", reg.Subversion);
            command.Parameters.AddWithValue("@RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            command.Parameters.AddWithValue("@RegistrationKey", reg.RegistrationKey);

            // A zero row count throws; the delete above stays pending in the uncommitted
            // transaction.
            int ret = command.ExecuteNonQuery();
            if (ret == 0)
                throw new Exception("Erro no salvamento das informações de registro de esquema.");

        }

        /// <summary>
        /// Unlike the other updates, this one has no ConcurrencyId check, so the last writer wins.
        /// A zero row count is reported as an error.
        /// </summary>
        public void Update_SCHARegistration(SCHARegistration reg)
        {
            MySqlCommand command = new MySqlCommand("Update SCHARegistration Set SCHAId=@SCHAId,Version=@Version, Subversion=@Subversion, RegistrationKey = @RegistrationKey, RegistrationName = @RegistrationName Where Id=@Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@SCHAId", reg.SCHAId);
            command.Parameters.AddWithValue("@Version", reg.Version);
            command.Parameters.AddWithValue("@Subversion", reg.Subversion);
            command.Parameters.AddWithValue("@RegistrationKey", reg.RegistrationKey);
            command.Parameters.AddWithValue("@RegistrationName", Util.StringToByteArray2(reg.RegistrationName));
            command.Parameters.AddWithValue("@Id", reg.Id);

            int ret = command.ExecuteNonQuery();
            if (ret == 0)
                throw new Exception("Erro no salvamento das informações de registro de esquema.");

        }

        /// <summary>
        /// Routing per item: an item that is new and selected is inserted; any other valid item is
        /// updated if selected and deleted by Id if not. A new but unselected item therefore goes
        /// to Delete_AVFFRNTUse. The first invalid item throws and stops the loop, leaving earlier
        /// writes uncommitted in the transaction.
        /// </summary>
        public void Update_MultipleAVFFRNTUses(AVFFRNTUse[] notas)
        {
            foreach (AVFFRNTUse obj in notas)
            {
                if (obj.IsNew && obj.IsSelected)
                {
                    if (obj.IsValid)
                    {
                        this.Insert_AVFFRNTUse(obj);
                    }
                    else
                        throw new InfoException("Informação de nota de avaliação inválida para salvamento.");
                }
                else
                {
                    if (obj.IsValid)
                    {
                        if (obj.IsSelected)
                            this.Update_AVFFRNTUse(obj);
                        else
                            this.Delete_AVFFRNTUse(obj.Id);
                    }
                    else
                        throw new InfoException("Informação de nota de avaliação inválida para salvamento.");
                }
            }
        }

        /// <summary>
        /// Two passes: first every item with Related false is deleted by Id, new or not; then every
        /// new item with Related true is inserted. All deletions run before any insertion. Existing
        /// related items are not touched.
        /// </summary>
        public void Update_MultipleUserXGroups(UserXGroup[] usersxgroups)
        {
            foreach (UserXGroup obj in usersxgroups)
            {
                if (!obj.Related)
                {
                    this.Delete_UserXGroup(obj.Id);
                }

            }

            foreach (UserXGroup obj in usersxgroups)
            {
                if (obj.IsNew && obj.Related)
                {
                    this.Insert_UserXGroup(obj);
                }

            }
        }

        /// <summary>
        /// New items are inserted and all others updated. Validity is not checked here.
        /// </summary>
        public void Update_MultipleUSERGROUPs(USERGROUP[] usergroups)
        {
            foreach (USERGROUP obj in usergroups)
            {
                if (obj.IsNew)
                {
                    this.Insert_USERGROUP(obj);
                }
                else
                {
                    this.Update_USERGROUP(obj);
                }

            }
        }

        /// <summary>
        /// Same routing as the user group batch: new items are inserted, all others updated, with
        /// no validity check.
        /// </summary>
        public void Update_MultipleEvalGroups(EvalGroup[] groups)
        {
            foreach (EvalGroup obj in groups)
            {
                if (obj.IsNew)
                {
                    this.Insert_EvalGroup(obj);
                }
                else
                {
                    this.Update_EvalGroup(obj);
                }

            }
        }

        /// <summary>
        /// New participations are inserted and existing ones updated, in array order.
        /// </summary>
        public void Update_MultipleParticipations(Participation[] participations)
        {
            foreach (Participation obj in participations)
            {
                if (obj.IsNew)
                {
                    this.Insert_Participation(obj);
                }
                else
                {
                    this.Update_Participation(obj);
                }

            }
        }

        /// <summary>
        /// Id, SCHAId and AVFId go into their own columns, and the remaining fields are serialized
        /// into the Data column. dat.AVF is null, so only the AVF's Id is stored, through AVFId.
        /// </summary>
        public void Insert_DISCAVF(DISCAVF obj)
        {
            MySqlCommand command = new MySqlCommand("Insert Into DISCAVF (Id, SCHAId, AVFId, `Data`, ConcurrencyId) Values (@Id, @SCHAId, @AVFId,@Data, @ConcurrencyId) ", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.Parameters.AddWithValue("@SCHAId", obj.SCHAId);
            command.Parameters.AddWithValue("@AVFId", obj.AVF.Id);
            DISCAVFData dat = new DISCAVFData();
            dat.AVF = null;
            dat.ConcurrencyId = obj.ConcurrencyId;
            dat.DiscDir = obj.DiscDir;
            dat.FB = obj.FB;
            dat.Id = obj.Id;
            dat.MaxPerc = obj.MaxPerc;
            dat.MinPerc = obj.MinPerc;
            dat.SCHAId = obj.SCHAId;
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(dat));
            // The stored version starts one above the object's value: a new object with
            // ConcurrencyId 0 is saved as 1. The serialized copy keeps the unincremented value,
            // but GetDISCAVFS takes ConcurrencyId from the column instead.
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId+1);

            int ret = command.ExecuteNonQuery();
            if (ret == 0)
                throw new Exception("Erro no salvamento das informações de orientação para discordância de notas em fator de avaliação.");
        }
        /// <summary>
        /// Stores Id and SCHAId as columns and the other fields serialized in Data, with the column
        /// ConcurrencyId set one above the object's value.
        /// </summary>
        public void Insert_DISCAVFEX(DISCAVFEX obj)
        {
            MySqlCommand command = new MySqlCommand("Insert Into DISCAVFEX (Id, SCHAId, `Data`, ConcurrencyId) Values (@Id, @SCHAId, @Data, @ConcurrencyId) ", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.Parameters.AddWithValue("@SCHAId", obj.SCHAId);
            DISCAVFEXData dat = new DISCAVFEXData();
            dat.ConcurrencyId = obj.ConcurrencyId;
            dat.Description = obj.Description;
            dat.Formula = obj.Formula;
            dat.Verified = obj.Verified;
            dat.FB = obj.FB;
            dat.Id = obj.Id;
            dat.SCHAId = obj.SCHAId;
            dat.Scope = obj.Scope;
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(dat));
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId+1);

            int ret = command.ExecuteNonQuery();
            if (ret == 0)
                throw new Exception("Erro no salvamento das informações de orientação global para notas em avaliação.");
        }

        /// <summary>
        /// The table depends on EvalGroupDenied: DeniedAVFEG when true, DeniedAVF otherwise. The
        /// WHERE clause matches the version the object was loaded with, and SET raises it by one;
        /// an object at 3 updates only a row at 3, leaving it at 4. obj.ConcurrencyId itself is not
        /// changed here.
        /// </summary>
        public void Update_DeniedAVF(DeniedAVF obj)
        {
            MySqlCommand command;
            if (obj.EvalGroupDenied)
			{
                command = new MySqlCommand("UPDATE DeniedAVFEG SET Id=@Id,ObjectId=@ObjectId,AVFId=@AVFId, ConcurrencyId = @ConcurrencyId+1 WHERE Id=@Id AND ConcurrencyId=@ConcurrencyId;", Manager.Connection, Manager.Transaction);
            }
            else
                command = new MySqlCommand("UPDATE DeniedAVF SET Id=@Id,ObjectId=@ObjectId,AVFId=@AVFId, ConcurrencyId = @ConcurrencyId+1 WHERE Id=@Id AND ConcurrencyId=@ConcurrencyId;", Manager.Connection, Manager.Transaction);

            command.CommandType = System.Data.CommandType.Text;
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.Parameters.AddWithValue("@ObjectId", obj.ObjectId);
            command.Parameters.AddWithValue("@AVFId", obj.AVFId);
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);

            int ret = command.ExecuteNonQuery();
            // No row changed, so the stored version is read to find out why.
            if (ret == 0)
            {
                if (obj.EvalGroupDenied)
                {
                    command = new MySqlCommand("Select ConcurrencyId From DeniedAVFEG Where Id=@Id", Manager.Connection, Manager.Transaction);
                }
                else
                    command = new MySqlCommand("Select ConcurrencyId From DeniedAVF Where Id=@Id", Manager.Connection, Manager.Transaction);
                command.Parameters.AddWithValue("@Id", obj.Id);

                MySqlDataReader dr = command.ExecuteReader();
                if (dr.Read())
                {
                    int conc = dr.GetInt32(0);
                    dr.Close();
                    // A different stored version means another edit came first. An equal version
                    // means the row matched but still was not updated, which is reported as
                    // unknown. No row at all means the record is gone.
                    if (conc != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou os dados enquanto você os editava." + Environment.NewLine +
                            "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de fator de avaliação negado.");
                }
                else
                {
                    throw new Exception("Erro na atualização. Negação de fator de avaliação não encontrada.");
                }
            }
        }

        /// <summary>
        /// Same versioned update as Update_DeniedAVF, applied to DISCAVF with the fields packed
        /// into the Data column.
        /// </summary>
        public void Update_DISCAVF(DISCAVF obj)
        {
            MySqlCommand command = new MySqlCommand("UPDATE DISCAVF SET Id=@Id,SCHAId=@SCHAId,AVFId=@AVFId,`Data`=@Data, ConcurrencyId = @ConcurrencyId+1 WHERE Id=@Id AND ConcurrencyId=@ConcurrencyId;", Manager.Connection, Manager.Transaction);

            command.CommandType = System.Data.CommandType.Text;
            DISCAVFData dat = new DISCAVFData();
            dat.AVF = null;
            // The serialized copy carries -1 because the live version is kept in the ConcurrencyId
            // column, which GetDISCAVFS copies over the deserialized value.
            dat.ConcurrencyId = -1;
            dat.DiscDir = obj.DiscDir;
            dat.FB = obj.FB;
            dat.Id = obj.Id;
            dat.MaxPerc = obj.MaxPerc;
            dat.MinPerc = obj.MinPerc;
            dat.SCHAId = obj.SCHAId;
            command.Parameters.AddWithValue("@Id", dat.Id);
            command.Parameters.AddWithValue("@SCHAId", dat.SCHAId);
            command.Parameters.AddWithValue("@AVFId", obj.AVF.Id);
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(dat));
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);

            int ret = command.ExecuteNonQuery();
            if (ret == 0)
            {
                // Runs only when the versioned update matched no row; the stored version decides
                // which error is thrown.
                command = new MySqlCommand("Select ConcurrencyId From DISCAVF Where Id=@Id", Manager.Connection, Manager.Transaction);
                command.Parameters.AddWithValue("@Id", dat.Id);
                MySqlDataReader dr = command.ExecuteReader();
                if (dr.Read())
                {
                    int conc = dr.GetInt32(0);
                    dr.Close();
                    if (conc != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou os dados enquanto você os editava." + Environment.NewLine +
                            "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de orientação para discrepância em fator de avaliaçãp.");
                }
                else
                {
                    throw new Exception("Erro na atualização. Feedback para discrepância em fator de avaliação não encontrado.");
                }
            }
        }

        /// <summary>
        /// Versioned update of DISCAVFEX. The Data blob gets ConcurrencyId -1, and the column holds
        /// the real version.
        /// </summary>
        public void Update_DISCAVFEX(DISCAVFEX obj)
        {
            MySqlCommand command = new MySqlCommand("UPDATE DISCAVFEX SET Id=@Id,SCHAId=@SCHAId, `Data`=@Data, ConcurrencyId = @ConcurrencyId+1 WHERE Id=@Id AND ConcurrencyId=@ConcurrencyId;", Manager.Connection, Manager.Transaction);

            command.CommandType = System.Data.CommandType.Text;
            DISCAVFEXData dat = new DISCAVFEXData();
            dat.ConcurrencyId = -1;
            dat.Description = obj.Description;
            dat.Formula = obj.Formula;
            dat.Verified = obj.Verified;
            dat.FB = obj.FB;
            dat.Id = obj.Id;
            dat.SCHAId = obj.SCHAId;
            dat.Scope = obj.Scope;
            command.Parameters.AddWithValue("@Id", dat.Id);
            command.Parameters.AddWithValue("@SCHAId", dat.SCHAId);
            command.Parameters.AddWithValue("@Data", Util.SerializeObject(dat));
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId);

            int ret = command.ExecuteNonQuery();
            if (ret == 0)
            {
                // Only reached when the update changed nothing. A version mismatch is reported as
                // a concurrent edit, a match as unknown, and a missing row as not found.
                command = new MySqlCommand("Select ConcurrencyId From DISCAVFEX Where Id=@Id", Manager.Connection, Manager.Transaction);
                command.Parameters.AddWithValue("@Id", dat.Id);
                MySqlDataReader dr = command.ExecuteReader();
                if (dr.Read())
                {
                    int conc = dr.GetInt32(0);
                    dr.Close();
                    if (conc != obj.ConcurrencyId)
                        throw new Exception("Outro usuário alterou os dados enquanto você os editava." + Environment.NewLine +
                            "Atualize seus dados e reenvie as alterações.");
                    else
                        throw new Exception("Erro desconhecido na atualização de orientação global em avaliação.");
                }
                else
                {
                    throw new Exception("Erro na atualização. Feedback para discrepância em avaliação não encontrado.");
                }
            }
        }

        /// <summary>
        /// The affected row count is not checked, so deleting an Id that does not exist succeeds
        /// silently.
        /// </summary>
        public void Delete_DISCAVF(DISCAVF obj)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM DISCAVF WHERE Id=@Id", Manager.Connection, Manager.Transaction);
            command.CommandType = System.Data.CommandType.Text;
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// EvalGroupDenied picks the table, as in the insert and update. A missing Id is not an
        /// error.
        /// </summary>
        public void Delete_DeniedAVF(string objId, bool EvalGroupDenied)
        {

            MySqlCommand command = null;
            if (EvalGroupDenied)
                command = new MySqlCommand("DELETE FROM DeniedAVFEG WHERE Id=@Id", Manager.Connection, Manager.Transaction);
            else
                command = new MySqlCommand("DELETE FROM DeniedAVF WHERE Id=@Id", Manager.Connection, Manager.Transaction);

            command.CommandType = System.Data.CommandType.Text;
            command.Parameters.AddWithValue("@Id", objId);
            command.ExecuteNonQuery();
        }

        public void Delete_DISCAVFEX(DISCAVFEX obj)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM DISCAVFEX WHERE Id=@Id", Manager.Connection, Manager.Transaction);
            command.CommandType = System.Data.CommandType.Text;
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The implicit inner join with AVF leaves out DISCAVF rows whose AVFId has no AVF row.
        /// There is no ORDER BY, so result order is whatever MySQL returns.
        /// </summary>
        public DISCAVFData[] GetDISCAVFS(string SchaId)
        {
            List<DISCAVFData> dataList = new List<DISCAVFData>();
            
            MySqlCommand comm = new MySqlCommand("Select D.Id, D.SCHAid, D.AVFId, D.`Data`, D.ConcurrencyId, Q1.Data As AVFData From DISCAVF As D, AVF As Q1 WHERE D.SCHAID=@SCHAId AND D.AVFId = Q1.Id", Manager.Connection, Manager.Transaction);
            comm.CommandType = System.Data.CommandType.Text;
            comm.Parameters.AddWithValue("@SCHAId", SchaId);
            MySqlDataReader dr = comm.ExecuteReader();
            using SafeDataReader sdr = new SafeDataReader(dr);
            while (sdr.Read())
            {
                DISCAVFData data = Util.DesserializeObject<DISCAVFData>(sdr.DataReader as MySqlDataReader, sdr.GetOrdinal("Data"));
                // The column value replaces the version stored in the blob, which update writes as
                // -1 and insert writes one below the column.
                data.ConcurrencyId = sdr.GetInt32("ConcurrencyId");
                // Reads through the raw MySqlDataReader that SafeDataReader wraps, so both refer
                // to the same current row.
                AVFData avfData = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(dr, dr.GetOrdinal("AVFData")));
                // Only Id, ConcurrencyId, Description and Meaning are copied from the full AVF
                // record into the lighter info object.
                data.AVF = new AVFInfoData() { Id = avfData.Id, ConcurrencyId=avfData.ConcurrencyId, Description = avfData.Description, Meaning = avfData.Meaning };
                dataList.Add(data);
            }

            return dataList.ToArray();
        }

        /// <summary>
        /// Loads every DISCAVFEX row for the schema, copies the version from the column into each
        /// deserialized object, and sorts the results in memory.
        /// </summary>
        public DISCAVFEXData[] GetDISCAVFEXS(string SchaId)
        {
            List<DISCAVFEXData> dataList = new List<DISCAVFEXData>();

            MySqlCommand comm = new MySqlCommand("Select D.Id, D.SCHAid, D.`Data`, D.ConcurrencyId From DISCAVFEX As D WHERE D.SCHAID=@SCHAId", Manager.Connection, Manager.Transaction);
            comm.CommandType = System.Data.CommandType.Text;
            comm.Parameters.AddWithValue("@SCHAId", SchaId);
            MySqlDataReader reader = comm.ExecuteReader();
            using SafeDataReader dr = new SafeDataReader(reader);
            while (dr.Read())
            {
                DISCAVFEXData data = Util.DesserializeObject<DISCAVFEXData>(dr.DataReader as MySqlDataReader, dr.GetOrdinal("Data"));
                data.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                dataList.Add(data);
            }

            // Sorted by Scope, then by Description. OrderBy is stable, so rows equal on both keys
            // keep the order the reader returned them in.
            IOrderedEnumerable<DISCAVFEXData> result = dataList.OrderBy(x1 => x1.Scope).ThenBy(x2 => x2.Description);

            return result.ToArray();
        }

        /// <summary>
        /// The row goes into DeniedAVFEG or DeniedAVF depending on EvalGroupDenied, stored with the
        /// object's version plus one so later versioned updates match it.
        /// </summary>
        public void Insert_DeniedAVF(DeniedAVF obj)
        {
            MySqlCommand command;
            if(obj.EvalGroupDenied)
                command = new MySqlCommand("Insert INTO DeniedAVFEG (Id,ObjectId, AVFId, ConcurrencyId) Values (@Id,@ObjectId, @AVFId, @ConcurrencyId)", Manager.Connection, Manager.Transaction);
            else
                command = new MySqlCommand("Insert INTO DeniedAVF (Id,ObjectId, AVFId, ConcurrencyId) Values (@Id,@ObjectId, @AVFId, @ConcurrencyId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.Parameters.AddWithValue("@ObjectId", obj.ObjectId);
            command.Parameters.AddWithValue("@AVFId", obj.AVFId);
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            int ret = command.ExecuteNonQuery();
            if (ret == 0)
                throw new Exception("Erro inderterminado na inclusão de fator de avaliação negado.");
        }

        /// <summary>
        /// RefAVF has no ConcurrencyId column, so this row is not versioned.
        /// </summary>
        public void Insert_RefAVF(RefAVF obj)
        {
            MySqlCommand command;
            
                command = new MySqlCommand("Insert INTO RefAVF (Id,DISCAVFEXId, AVFId) Values (@Id,@DISCAVFEXId, @AVFId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.Parameters.AddWithValue("@DISCAVFEXId", obj.DiscAVFEXId);
            command.Parameters.AddWithValue("@AVFId", obj.AVFId);

            int ret = command.ExecuteNonQuery();
            if (ret == 0)
                throw new Exception("Erro inderterminado na inclusão de referência a fator de avaliação de fórmula.");
        }


        /// <summary>
        /// The group's version is stored as ConcurrencyId plus one. On failure, the error message
        /// includes the group name.
        /// </summary>
        public void Insert_USERGROUP(USERGROUP obj)
        {
            MySqlCommand command = new MySqlCommand("Insert INTO USERGROUP (Id,`Name`,Active,ConcurrencyId) Values (@Id,@Name,@Active,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", obj.Id);
            command.Parameters.AddWithValue("@Name", obj.Name);
            command.Parameters.AddWithValue("@Active", obj.Active);
            command.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            int ret = command.ExecuteNonQuery();
            if (ret == 0)
                throw new Exception("Erro inderterminado na inclusão de grupo de usuários." + Environment.NewLine +
                    "Grupo: " + obj.Name);
        }

        /// <summary>
        /// Removes rows tied to one evaluation whose AVFId no longer matches any AVF row; the left
        /// join leaves A.Id null for those. DeniedAVF rows are linked by ObjectId equal to the
        /// evaluation Id. DeniedAVFEG and AVFFRNTUSE rows are linked through EvalGroup rows with
        /// that EvalId. All three deletes join the shared transaction.
        /// </summary>
        public void Delete_OldSchaRelatedDataForEval(string EvalId)
        {
            // The inner select is wrapped in a derived table S because MySQL does not allow a
            // DELETE to read its own target table directly in a subquery, and the derived table is
            // materialized first.
            MySqlCommand command = new MySqlCommand("Delete D.* From DeniedAVF As D WHERE D.Id In (Select Id From (Select D1.Id, A.Id As AVFId From DeniedAVF As D1 Left Join AVF As A on ( A.Id = D1.AVFId) Where D1.ObjectId=@EvalId) As S Where S.AVFId is NULL)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@EvalId", EvalId);
            command.ExecuteNonQuery();

            // Group-level denials are narrowed by the inner join to groups of this evaluation
            // before orphaned AVF references are found.
            command = new MySqlCommand("Delete D.* From DeniedAVFEG As D WHERE D.Id In (Select Id From (Select D1.Id, A.Id As AVFId From (DeniedAVFEG As D1 INNER JOIN EvalGroup As E On (D1.ObjectId = E.Id And E.EvalId = @EvalId))  Left Join AVF As A on ( A.Id = D1.AVFId)) As S Where S.AVFId is NULL)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@EvalId", EvalId);
            command.ExecuteNonQuery();

            // Removes usage rows of this evaluation's groups that point to AVFs that no longer
            // exist.
            command = new MySqlCommand("Delete D.* From AVFFRNTUSE As D WHERE D.Id In (Select Id From (Select D1.Id, A.Id As AVFId From (AVFFRNTUSE As D1 INNER JOIN EvalGroup As E On (D1.EvalGroupId = E.Id And E.EvalId = @EvalId))  Left Join AVF As A on ( A.Id = D1.AVFId)) As S Where S.AVFId is NULL)", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@EvalId", EvalId);
            command.ExecuteNonQuery();
        
        }

        /// <summary>
        /// Deleting an Id with no row is silent. Insert_SCHARegistration does its own delete of the
        /// same kind before inserting.
        /// </summary>
        public void Delete_SCHARegistration(string IdReg)
        {
            MySqlCommand command = new MySqlCommand("DELETE FROM SCHARegistration WHERE Id = @Id", Manager.Connection, Manager.Transaction);
            command.Parameters.AddWithValue("@Id", IdReg);
            command.ExecuteNonQuery();
        }
        #endregion

    }
}

/*
 * Data-access methods for a PostgreSQL database: they read and write evaluation groups, user-group
 * links, denied AVF entries, participations, scheme registrations, password recovery data and
 * import specifications. Every command runs on the shared Manager.Connection and is enlisted in
 * Manager.Transaction, so these calls take part in whatever transaction the caller has open.
 * Several tables keep the full object as a serialized blob in a "Data" column. Those rows are
 * rebuilt with Util.GetLongBinaryValue and Util.DesserializeObject, and the separate ConcurrencyId
 * column is then copied onto the result. Each reader is closed before its method returns or issues
 * its next command on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Csla.Data;
using Npgsql;
using MineRex;
using System.Security.Cryptography;
using MineRex.DataImporter;

namespace BusinessPA.DAL
{
    internal partial class DALPostgreSQL : IDALPA, System.IDisposable
    {
        /// <summary>
        /// Returns the groups of an evaluation that sit under ParentGroupId, ordered by title. A
        /// null or empty ParentGroupId selects the top-level groups, whose ParentGroupId IS NULL.
        /// Each row also carries two correlated subqueries: one finds any child group and one finds
        /// any participation. These let the caller know whether the group has content below it
        /// without running another query.
        /// </summary>
        public EvalGroupData[] GetEvalGroups(string EvalId, string ParentGroupId)
        {
            List<EvalGroupData> lista = new List<EvalGroupData>();

            NpgsqlCommand cmd;

            string sQuery;
            // The two SQL texts differ only in the parent condition, because "= NULL" never
            // matches in SQL. The :ParentGroupId parameter is therefore added only when the text
            // refers to it.
            if (!string.IsNullOrEmpty(ParentGroupId))
                sQuery = "Select EG.*, (Select EG2.\"Id\" From \"EvalGroup\" EG2 WHERE EG2.\"ParentGroupId\" = EG.\"Id\" LIMIT 1) \"GrupoFilho\", (Select P.\"Id\" From \"Participation\" P WHERE P.\"EvalGroupId\" = EG.\"Id\" LIMIT 1) \"ParticipacaoFilha\"  From \"EvalGroup\" EG WHERE EG.\"EvalId\" = :EvalId AND EG.\"ParentGroupId\" = :ParentGroupId Order By EG.\"Title\"";
            else
                sQuery = "Select EG.*, (Select EG2.\"Id\" From \"EvalGroup\" EG2 WHERE EG2.\"ParentGroupId\" = EG.\"Id\" LIMIT 1) \"GrupoFilho\", (Select P.\"Id\" From \"Participation\" P WHERE P.\"EvalGroupId\" = EG.\"Id\" LIMIT 1) \"ParticipacaoFilha\"  From \"EvalGroup\" EG WHERE EG.\"EvalId\" = :EvalId AND EG.\"ParentGroupId\" Is NULL Order By EG.\"Title\"";

            cmd = new NpgsqlCommand(sQuery, Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            cmd.Parameters.AddWithValue(":EvalId", EvalId);

            if (!string.IsNullOrEmpty(ParentGroupId))
            {
                cmd.Parameters.AddWithValue(":ParentGroupId", ParentGroupId);
            }

            SafeDataReader r = new SafeDataReader(cmd.ExecuteReader());

            while (r.Read())
            {
                EvalGroupData eg = new EvalGroupData();
                eg.AllowAutoeval = r.GetBoolean("AllowAutoeval");
                eg.ConcurrencyId = r.GetInt32("ConcurrencyId");
                eg.Description = r.GetString("Description");
                eg.EvalId = r.GetString("EvalId");
                eg.ParentGroupId = r.GetString("ParentGroupId");
                // Csla's SafeDataReader returns an empty string for NULL. If a child group or a
                // participation exists, one of the lengths is positive. For example, a group with
                // no subgroups but one participation gives 0 + 32 > 0 for a 32-character id, so
                // HasChildren is true.
                eg.HasChildren = r.GetString("GrupoFilho").Length + r.GetString("ParticipacaoFilha").Length > 0;
                eg.Title = r.GetString("Title");
                eg.Id = r.GetString("Id");
                lista.Add(eg);
            }
            r.Close();
            return lista.ToArray();
        }

        /// <summary>
        /// Lists the AVF denials stored for one object, together with each AVF's meaning and
        /// description. The flag chooses the source table: DeniedAVFEG when it is true, DeniedAVF
        /// when it is false. The same flag is copied to each result so it stays clear which table
        /// the row came from.
        /// </summary>
        public DeniedAVFData[] GetDeniedAVFInfos(string objectId, bool EvalGroupDenieds)
        {
            List<DeniedAVFData> lista = new List<DeniedAVFData>();

            NpgsqlCommand cmd;
            if (EvalGroupDenieds)
                cmd = new NpgsqlCommand("Select D.\"Id\", D.\"AVFId\", D.\"ConcurrencyId\", A.\"Data\" From \"AVF\" A INNER JOIN \"DeniedAVFEG\" D ON (D.\"AVFId\"=A.\"Id\" AND D.\"ObjectId\"=:ObjectId)", Manager.Connection, Manager.Transaction);
            else
                cmd = new NpgsqlCommand("Select D.\"Id\", D.\"AVFId\", D.\"ConcurrencyId\", A.\"Data\" From \"AVF\" A INNER JOIN \"DeniedAVF\" D ON (D.\"AVFId\"=A.\"Id\" AND D.\"ObjectId\"=:ObjectId)", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue(":ObjectId", objectId);

            SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());

            while (reader.Read())
            {
                // Meaning and Description are not columns. They live inside the serialized AVF
                // blob, so each row's blob is deserialized here.
                AVFData avfData = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(reader.DataReader as NpgsqlDataReader, reader.GetOrdinal("Data")));
                DeniedAVFData data = new DeniedAVFData();
                data.EvalGroupDenied = EvalGroupDenieds;

                data.Id = reader.GetString("Id");
                data.AVFId = reader.GetString("AVFId");
                data.ObjectId = objectId;
                data.AVFMeaning = avfData.Meaning;
                data.AVFDescription = avfData.Description;
                data.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                lista.Add(data);
            }

            reader.Close();
            return lista.ToArray();

        }

        /// <summary>
        /// Returns every membership row of one user group. Name, code and user id are taken from
        /// the deserialized USER blob, not from columns. Because the join is an inner join, only
        /// actual members are returned, and Related is always true.
        /// </summary>
        public UserXGroupData[] GetUserXGroupsForGroup(string GroupId)
        {
            List<UserXGroupData> lista = new List<UserXGroupData>();

            NpgsqlCommand cmd = new NpgsqlCommand("Select U.\"Data\", UXG.\"USERGROUPId\" \"GroupId\", UXG.\"Id\", UXG.\"ConcurrencyId\" From \"USER\" U " +
                "INNER JOIN \"USER_X_GROUP\" UXG ON (U.\"Id\" = UXG.\"USERId\" AND UXG.\"USERGROUPId\"= :GROUPId)", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            cmd.Parameters.AddWithValue(":GROUPId", GroupId);

            SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());

            while (reader.Read())
            {
                UserData user = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(reader.DataReader as NpgsqlDataReader, reader.GetOrdinal("Data")));
                UserXGroupData data = new UserXGroupData();
                data.Id = reader.GetString(reader.GetOrdinal("Id"));
                data.UserId = user.Id;
                data.GroupId = reader.GetString("GroupId");
                data.UserName = user.Name;
                data.UserCode = user.CustomerCode;
                data.Related = true;
                data.ConcurrencyId = reader.GetInt32("ConcurrencyId");

                lista.Add(data);
            }

            reader.Close();

            return lista.ToArray();
        }

        /// <summary>
        /// Returns the user's group memberships ordered by group name. With all set, the LEFT JOIN
        /// yields one row for every group, whether the user belongs to it or not. Groups the user
        /// is not in come back with Related false, no Id and ConcurrencyId 0, which lets a caller
        /// show every group with a checkbox state.
        /// </summary>
        public UserXGroupData[] GetUserXGroups(string UserId, bool all = false)
        {
            try
            {
                List<UserXGroupData> lista = new List<UserXGroupData>();

                NpgsqlCommand cmd;

                if (all)
                {
                    cmd = new NpgsqlCommand("Select UG.\"Name\" \"GroupName\", UG.\"Id\" \"GroupId\", UXG.\"Id\", UXG.\"USERId\", UXG.\"ConcurrencyId\" From " +
                        "\"USERGROUP\" UG LEFT JOIN \"USER_X_GROUP\" UXG ON (UG.\"Id\"= UXG.\"USERGROUPId\" AND UXG.\"USERId\"= :USERId)  ORDER BY UG.\"Name\"", Manager.Connection, Manager.Transaction);

                }
                else
                {
                    cmd = new NpgsqlCommand("Select UG.\"Name\" \"GroupName\", UG.\"Id\" \"GroupId\", UXG.\"Id\", UXG.\"USERId\", UXG.\"ConcurrencyId\" From " +
                        "\"USERGROUP\" UG INNER JOIN \"USER_X_GROUP\" UXG ON (UG.\"Id\" = UXG.\"USERGROUPId\") WHERE UXG.\"USERId\" = :USERId ORDER BY UG.\"Name\"", Manager.Connection, Manager.Transaction);
                }

                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue(":USERId", UserId);

                SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());

                while (reader.Read())
                {
                    UserXGroupData data = new UserXGroupData();
                    // On the LEFT JOIN path an unmatched group has NULL link columns, so Id is
                    // only set when a link row exists.
                    if (!reader.IsDBNull("Id")) data.Id = reader.GetString(reader.GetOrdinal("Id"));
                    data.UserId = UserId;
                    data.GroupId = reader.GetString("GroupId");                        
                    data.GroupName = reader.GetString(reader.GetOrdinal("GroupName"));
                    // A non-null user column marks a real membership. For example, if the user
                    // belongs to group B but not A, then A has Related false and B has Related
                    // true.
                    data.Related = !reader.IsDBNull("UserId");
                    if (!reader.IsDBNull("ConcurrencyId")) 
                        data.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                    else
                        data.ConcurrencyId = 0;

                    lista.Add(data);
                }

                reader.Close();

                return lista.ToArray();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// When UserId is blank according to Util.IsNullOrBlank, every group is returned. Otherwise
        /// only the groups linked to that user are returned. Both paths order by name.
        /// </summary>
        public USERGROUPData[] GetUSERGROUPS(string UserId)
        {
            List<USERGROUPData> lista = new List<USERGROUPData>();

            SafeDataReader reader = null;
            NpgsqlCommand cmd = null;

            if (!Util.IsNullOrBlank(UserId))
            {
                cmd = new NpgsqlCommand("Select UG.* From \"USERGROUP\" UG "
                + "INNER JOIN \"USER_X_GROUP\" UXG ON (UXG.\"USERId\" = :USERId AND UG.\"Id\" = UXG.\"USERGROUPId\") ORDER BY UG.\"Name\"", Manager.Connection, Manager.Transaction);

                cmd.Parameters.AddWithValue(":USERId", UserId);
            }
            else
                cmd = new NpgsqlCommand("Select UG.* From \"USERGROUP\" UG ORDER BY UG.\"Name\"", Manager.Connection, Manager.Transaction);

            cmd.CommandType = CommandType.Text;

            reader = new SafeDataReader(cmd.ExecuteReader());

            while (reader.Read())
            {
                USERGROUPData data = new USERGROUPData();
                data.Id = reader.GetString("Id");
                data.Name = reader.GetString("Name");
                data.Active = reader.GetBoolean(reader.GetOrdinal("Active"));
                data.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                lista.Add(data);
            }

            reader.Close();

            return lista.ToArray();
        }

        /// <summary>
        /// Reads every USERGROUP row ordered by name. It does the same as GetUSERGROUPS with a
        /// blank user id.
        /// </summary>
        public USERGROUPData[] GetAllGROUPS()
        {
            List<USERGROUPData> lista = new List<USERGROUPData>();

            NpgsqlCommand cmd = new NpgsqlCommand("Select * From \"USERGROUP\" ORDER BY \"Name\"", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;

            SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());

            while (reader.Read())
            {
                USERGROUPData data = new USERGROUPData();
                data.Id = reader.GetString(reader.GetOrdinal("Id"));
                data.Name = reader.GetString(reader.GetOrdinal("Name"));
                data.Active = reader.GetBoolean(reader.GetOrdinal("Active"));
                data.ConcurrencyId = reader.GetInt32(reader.GetOrdinal("ConcurrencyId"));

                lista.Add(data);
            }

            reader.Close();

            return lista.ToArray();
        }

        /// <summary>
        /// Each of the delete methods below removes a row by primary key and ignores the
        /// affected-row count, so an id that does not exist is silently a no-op.
        /// </summary>
        public void Delete_Permission(string permId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"PG\" WHERE \"Id\" = :Id", Manager.Connection, Manager.Transaction);

            cmd.Parameters.AddWithValue(":Id", permId);

            cmd.ExecuteNonQuery();
        }

        public void Delete_RefAVF(string objId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"RefAVF\" WHERE \"Id\" = :Id", Manager.Connection, Manager.Transaction);

            cmd.Parameters.AddWithValue(":Id", objId);

            cmd.ExecuteNonQuery();
        }

        public void Delete_UserXGroup(string objId)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"USER_X_GROUP\" WHERE \"Id\" = :Id", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":Id", objId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The out value is the number of participations across all groups of the given evaluation.
        /// The return value is the number of rows in the whole EVAL table, with no filter. Both
        /// counts are read as 64-bit and cast to int. For example, an evaluation with 3 groups of 4
        /// participations gives cParticipants = 12.
        /// </summary>
        public int VerifyNonRegLimits(string EVALId, out int cParticipants)
        {
            long count = 0;
            long cParticipantsLong = 0;
            SafeDataReader reader = null;

            NpgsqlCommand cmdParticipantions = new NpgsqlCommand("Select Count(P.\"Id\") CP From \"Participation\" P, \"EvalGroup\" EG, \"EVAL\" E " +
                "Where P.\"EvalGroupId\"=EG.\"Id\" And EG.\"EvalId\"=E.\"Id\" AND E.\"Id\"=:EVALId;", Manager.Connection, Manager.Transaction);
            cmdParticipantions.CommandType = CommandType.Text;
            cmdParticipantions.Parameters.AddWithValue(":EVALId", EVALId);

            reader = new SafeDataReader(cmdParticipantions.ExecuteReader());
            // Count always yields one row, so Read succeeds. The preset 0 only stands if no row
            // comes back.
            if (reader.Read()) count = reader.GetInt64("CP");
            // The first reader must be closed before countCmd runs, because Npgsql does not allow
            // a second open reader on the same connection.
            reader.Close();

            NpgsqlCommand countCmd = new NpgsqlCommand("Select Count(E.\"Id\") CE From \"EVAL\" E", Manager.Connection, Manager.Transaction);
            countCmd.CommandType = CommandType.Text;
            reader = new SafeDataReader(countCmd.ExecuteReader());
            if (reader.Read()) cParticipantsLong = reader.GetInt64("CE");
            reader.Close();



            cParticipants = (int)count;
            return (int)(cParticipantsLong);
        }

        /// <summary>
        /// Works like VerifyNonRegLimits, but both counts are narrowed to the given scheme. The out
        /// value counts the evaluation's participations only if that evaluation belongs to SCHAId.
        /// The return value counts the evaluations of that scheme.
        /// </summary>
        public int VerifyNonRegSCHALimits(string SCHAId, string EVALId, out int cParticipants)
        {
            long count = 0;
            long cParticipantsLong = 0;
            SafeDataReader reader = null;

            NpgsqlCommand cmdParticipantions = new NpgsqlCommand("Select Count(P.\"Id\") CP From \"Participation\" P, \"EvalGroup\" EG, \"EVAL\" E " +
                "Where P.\"EvalGroupId\"=EG.\"Id\" And EG.\"EvalId\"=E.\"Id\" AND E.\"Id\"=:EVALId AND E.\"SCHAId\"=:SCHAId", Manager.Connection, Manager.Transaction);
            cmdParticipantions.CommandType = CommandType.Text;
            cmdParticipantions.Parameters.AddWithValue(":EVALId", EVALId);
            cmdParticipantions.Parameters.AddWithValue(":SCHAId", SCHAId);

            reader = new SafeDataReader(cmdParticipantions.ExecuteReader());           
            if (reader.Read()) count = reader.GetInt64("CP");
            reader.Close();

            NpgsqlCommand countCmd = new NpgsqlCommand("Select Count(E.\"Id\") CE From \"EVAL\" E WHERE E.\"SCHAId\"=:SCHAId", Manager.Connection, Manager.Transaction);

            countCmd.CommandType = CommandType.Text;
            countCmd.Parameters.AddWithValue(":SCHAId", SCHAId);

            reader = new SafeDataReader(countCmd.ExecuteReader());
            if (reader.Read()) 
                cParticipantsLong = reader.GetInt64("CE");

            reader.Close();           

            cParticipants = (int)count;
            return (int)(cParticipantsLong);
        }



        /// <summary>
        /// Admin status and activity live only inside the serialized user blob. Every USER row is
        /// therefore loaded and deserialized, and the count is taken in memory.
        /// </summary>
        public int CountActiveAdminUsers()
        {
            SafeDataReader reader = null;
            int cUsers = 0;

            NpgsqlCommand dataCommand = new NpgsqlCommand("Select \"Data\" From \"USER\"", Manager.Connection, Manager.Transaction);


            reader = new SafeDataReader(dataCommand.ExecuteReader());

            while (reader.Read())
            {
                // Ordinal 0 is safe here because the query selects only the Data column.
                UserData userData = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(reader.DataReader as NpgsqlDataReader, 0));

                if (userData.IsAdmin && userData.Active == true)
                {
                    cUsers++;
                }
                    
            }

            reader.Close();

            return cUsers;
        }





        /// <summary>
        /// Returns the distinct users with a participation whose UR is greater than zero in any
        /// group of the evaluation. The list is sorted by user name.
        /// </summary>
        public UserData[] GetParticipantEmailsByEvalId(string evalId)
        {
            List<UserData> lista = new List<UserData>();
            NpgsqlCommand cmd = new NpgsqlCommand("Select U.* from (\"USER\" U INNER JOIN \"Participation\" P ON U.\"Id\" = P.\"UserParticipantId\") " +
            "INNER JOIN \"EvalGroup\" As EG ON P.\"EvalGroupId\"=EG.\"Id\" WHERE EG.\"EvalId\"=:EvalId AND P.\"UR\" > 0 ORDER BY U.\"Id\"", Manager.Connection, Manager.Transaction);

            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue(":EvalId", evalId);

            SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());
            UserData data;

            string lastId = string.Empty;

            while (reader.Read())
            {
                data = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(reader.DataReader, reader.GetOrdinal("Data")));

                // A user with several participations appears in consecutive rows, because the SQL
                // orders by U."Id". Comparing with the previous id is therefore enough to drop
                // duplicates. For example, ids a, a, b produce two entries. This depends on the
                // ORDER BY, and the final sort by Name happens only after deduplication.
                if (data.Id != lastId)
                {
                    lista.Add(data);
                    lastId = data.Id;
                }
            }

            reader.Close();

            return lista.OrderBy(o => o.Name).ToArray();
        }

        /// <summary>
        /// Rebuilds each participation of an evaluation group from its blob, and then overwrites
        /// the blob's ConcurrencyId with the column value, so the result reflects the row as it is
        /// stored now.
        /// </summary>
        public ParticipationData[] GetParticipations(string EvalGroupId)
        {
            try
            {
                List<ParticipationData> lista = new List<ParticipationData>();

                NpgsqlCommand cmd = new NpgsqlCommand("Select P.\"Data\", P.\"ConcurrencyId\" From \"Participation\" P Where P.\"EvalGroupId\"=:EvalGroupId", Manager.Connection, Manager.Transaction);

                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue(":EvalGroupId", EvalGroupId);

                SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());

                while (reader.Read())
                {
                    ParticipationData data = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(reader.DataReader as NpgsqlDataReader, reader.GetOrdinal("Data")));
                    data.ConcurrencyId = reader.GetInt32("ConcurrencyId");
                    lista.Add(data);
                }
                reader.Close();
                return lista.ToArray();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same pattern as GetParticipations, but for participants without a user account, filtered
        /// by evaluation.
        /// </summary>
        public NonUserParticipantData[] GetNonUserParticipants(string EvalId)
        {
            List<NonUserParticipantData> lista = new List<NonUserParticipantData>();

            NpgsqlCommand cmd = new NpgsqlCommand("Select P.\"Data\", P.\"ConcurrencyId\" From \"NonUserParticipant\" P Where P.\"EvalId\"=:EvalId", 
                Manager.Connection, Manager.Transaction);

            cmd.Parameters.AddWithValue(":EvalId", EvalId);
            cmd.CommandType = CommandType.Text;

            SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());

            while (reader.Read())
            {
                NonUserParticipantData data = Util.DesserializeObject<NonUserParticipantData>(Util.GetLongBinaryValue(
                    reader.DataReader as NpgsqlDataReader, reader.GetOrdinal("Data")));

                data.ConcurrencyId = reader.GetInt32("ConcurrencyId");

                lista.Add(data);
            }

            reader.Close();

            return lista.ToArray();
        }

        /// <summary>
        /// Replaces the stored registration of a scheme. The registration must reference this
        /// scheme's Id; a scheme with the same name but a different Id is rejected with an
        /// InfoException.
        /// </summary>
        public void RegisterSCHA(BusinessPA.BusObjects.SCHA scha)
        {
            if (scha.Registration.SCHAId != scha.Id)
            {
                throw new InfoException("Este registro não é para o esquema '" + scha.SCHAName + "' ou é para outro de nome idêndico mas não o mesmo.");
            }

            // Any stored registration with this Id is removed before the new one is inserted. The
            // scheme itself is updated last. All three steps share the caller's transaction.
            Delete_SCHARegistration(scha.Registration.Id);
            Insert_SCHARegistration(scha.Registration);
            Update_SCHA(scha);

        }
        /// <summary>
        /// Looks up the recovery question, answer and password stored in the user blob for a login.
        /// If no user matches, a new object with its initial values is returned. If several rows
        /// match, the last one read wins.
        /// </summary>
        public PSWRecoveryInfoData GetPSWRecoveryInfo(string loginId)
        {
            PSWRecoveryInfoData objResult = new PSWRecoveryInfoData();
            SafeDataReader reader = null;

            NpgsqlCommand cmd = new NpgsqlCommand("Select \"Data\" From \"USER\" WHERE \"LoginId\"=:LoginId", Manager.Connection, Manager.Transaction);

            cmd.Parameters.AddWithValue(":LoginId", loginId);


            reader = new SafeDataReader(cmd.ExecuteReader());

            while (reader.Read())
            {
                UserData userData = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(reader.DataReader as NpgsqlDataReader, reader.GetOrdinal("Data")));
                objResult.PasswordRecoveryQuestion = userData.PasswordRecoveryQuestion;
                objResult.PasswordRecoveryAnswer = userData.PasswordRecoveryAnswer;
                objResult.Password = userData.Password;
            }

            reader.Close();

            return objResult;

        }

        /// <summary>
        /// Deletes every specification with the given title. Titles are the lookup key used
        /// throughout this group of methods.
        /// </summary>
        public void DeleteSpecification(string SpecificationTitle)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("DELETE FROM \"SpecImport\" Where \"Title\"=:Title", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":Title", SpecificationTitle);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when no specification has this title. If several share it, the last row
        /// read is returned.
        /// </summary>
        public Specification LoadSpecification(string SpecificationTitle)
        {
            Specification result = null;

            NpgsqlCommand cmd = new NpgsqlCommand("Select * From \"SpecImport\" Where \"Title\"=:Title", Manager.Connection, Manager.Transaction);
            cmd.Parameters.AddWithValue(":Title", SpecificationTitle);

            SafeDataReader reader = new SafeDataReader(cmd.ExecuteReader());

            while (reader.Read())
            {
                result = Util.DesserializeObject<Specification>(Util.GetLongBinaryValue(
                    reader.DataReader as NpgsqlDataReader, reader.GetOrdinal("Data")));
            }

            reader.Close();

            return result;
        }

        /// <summary>
        /// Inserts a new specification row. Any Id or ConcurrencyId the object already had is
        /// overwritten, so calling this with a loaded specification creates a second row instead of
        /// updating the first.
        /// </summary>
        public void SaveSpecification(Specification obj)
        {
            NpgsqlCommand cmd = new NpgsqlCommand("Insert Into \"SpecImport\" (\"Id\",\"Title\",\"Data\",\"ConcurrencyId\") Values (:Id,:Title,:Data,:ConcurrencyId)",
                Manager.Connection, Manager.Transaction);

            //Id generation
            obj.Id = (Guid.NewGuid().ToString()).Replace("-", "");
            // Id and ConcurrencyId are set before serialization, so the blob in Data carries the
            // same values as the columns.
            obj.ConcurrencyId = 0;

            cmd.Parameters.AddWithValue(":Id", obj.Id);
            cmd.Parameters.AddWithValue(":Title", obj.Title);
            cmd.Parameters.AddWithValue(":Data", Util.SerializeObject(obj));
            cmd.Parameters.AddWithValue(":ConcurrencyId", obj.ConcurrencyId);



            // An insert that reports zero affected rows is turned into an InfoException for the
            // caller.
            if (cmd.ExecuteNonQuery() == 0)
            {
                throw new InfoException("Ocorreu um erro indeterminado no salvamento da especificação");
            }
        }

        /// <summary>
        /// Loads and deserializes every specification ordered by title. Unlike the other readers
        /// here, it uses the raw NpgsqlDataReader, so GetLongBinaryValue receives it without a
        /// cast.
        /// </summary>
        public List<Specification> GetAllSpecification()
        {
            List<Specification> lista = new List<Specification>();

            NpgsqlCommand cmd = new NpgsqlCommand("Select * From \"SpecImport\" Order By \"Title\"",
                Manager.Connection, Manager.Transaction);

            NpgsqlDataReader reader = cmd.ExecuteReader();

            Specification s;

            while (reader.Read())
            {
                s = Util.DesserializeObject<Specification>(Util.GetLongBinaryValue(
                    reader, reader.GetOrdinal("Data")));
                lista.Add(s);
            }

            reader.Close();

            return lista;
        }

    }
}

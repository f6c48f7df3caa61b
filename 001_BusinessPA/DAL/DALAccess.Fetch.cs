/*
 * Loads single records for the data layer and writes the one company record. Each Fetch method
 * builds a parameterized OleDb query on the shared Manager.Connection and Manager.Transaction,
 * reads the result, and maps the columns into a data object. Every Fetch returns null when no row
 * matches, except Fetch_CompanyInfo, which returns an empty object. Several tables keep most
 * fields in a serialized Data column, which is read with Util.GetLongBinaryValue and deserialized.
 * Separate column values such as ConcurrencyId then overwrite what that blob held. All commands
 * join the manager's current transaction, so the connection must already be open when any method
 * is called.
 */
using System;
using System.Text;
using System.Data;
using BusinessPA.BusObjects;
using MineRex;

namespace BusinessPA.DAL
{
    partial class DALAccess
    {
        public USERGROUPData Fetch_USERGROUP(string GroupId)
        {
            // Stays null when no row has the given Id. If several rows matched, the loop would
            // keep only the last one read.
            USERGROUPData data = null;
            System.Data.OleDb.OleDbCommand catZipParam;
            catZipParam = new System.Data.OleDb.OleDbCommand("Select * From USERGROUP Where Id=@GroupId ORDER BY Name", Manager.Connection, Manager.Transaction);
            catZipParam.CommandType = CommandType.Text;
            catZipParam.Parameters.AddWithValue("@GroupId", GroupId);

            System.Data.OleDb.OleDbDataReader dbrG = catZipParam.ExecuteReader();
            // The CSLA SafeDataReader returns empty strings, false or zero in place of DBNull, so
            // the typed reads below do not throw on NULL columns.
            Csla.Data.SafeDataReader SDT = new Csla.Data.SafeDataReader(dbrG);
            while (SDT.Read())
            {
                data = new USERGROUPData();
                data.Id = SDT.GetString(SDT.GetOrdinal("Id"));
                data.Name = SDT.GetString(SDT.GetOrdinal("Name"));
                data.Active = SDT.GetBoolean(SDT.GetOrdinal("Active"));
                data.ConcurrencyId = SDT.GetInt32(SDT.GetOrdinal("ConcurrencyId"));
            }

            // Closing the wrapper closes the underlying reader, which frees the connection for the
            // next command on the same transaction.
            SDT.Close();

            return data;
        }

        public SCHAData Fetch_SCHA(string SchaId)
        {
            SCHAData data = null;
            var catZipParam = new System.Data.OleDb.OleDbCommand("Select Data,SCHADocId, ConcurrencyId From SCHA Where Id=@SCHAId", Manager.Connection, Manager.Transaction);
            catZipParam.CommandType = CommandType.Text;
            catZipParam.Parameters.AddWithValue("@SCHAId", SchaId);

            var dbrG = catZipParam.ExecuteReader();
            var SDT = new Csla.Data.SafeDataReader(dbrG);
            while (SDT.Read())
            {
                // The serialized Data column supplies most fields. The ConcurrencyId and SCHADocId
                // columns then overwrite the copies inside the blob, so callers see the column
                // values.
                data = Util.DesserializeObject<SCHAData>(Util.GetLongBinaryValue(SDT.DataReader, SDT.GetOrdinal("Data")));
                data.ConcurrencyId = SDT.GetInt32("ConcurrencyId");
                data.SCHADocId = SDT.GetInt32("SCHADocId");
            }
            SDT.Close();
            
            return data;
        }

        public AVFData Fetch_AVF(string Id)
        {
            AVFData data = null;
            System.Data.OleDb.OleDbCommand catZipParam;
            catZipParam = new System.Data.OleDb.OleDbCommand("Select Data, Active, ConcurrencyId From AVF Where Id=@Id", Manager.Connection, Manager.Transaction);
            catZipParam.CommandType = CommandType.Text;
            // A null Id is sent as an empty string, so the query runs normally and simply matches
            // no row.
            catZipParam.Parameters.AddWithValue("@Id", Id ?? string.Empty);
            System.Data.OleDb.OleDbDataReader dbrG = catZipParam.ExecuteReader();
            // This is a plain OleDb reader rather than SafeDataReader, so the Active column needs
            // the explicit DBNull check below.
            while (dbrG.Read())
            {
                data = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(dbrG, dbrG.GetOrdinal("Data")));
                bool? a;
                int iActive = dbrG.GetOrdinal("Active");
                if (dbrG.IsDBNull(iActive))
                    a = null;
                else
                    a = dbrG.GetBoolean(iActive);

                // Active is resolved in this order: the value in the blob, then the Active column,
                // then true. For example, a null blob value with a false column gives false, and a
                // null blob value with a NULL column gives true. A blob value of false stays false
                // whatever the column holds.
                if (!data.Active.HasValue)
                {
                    if(a.HasValue)
                        data.Active = a;
                    else
                        data.Active = true;
                }
                data.ConcurrencyId = dbrG.GetInt32(dbrG.GetOrdinal("ConcurrencyId"));
            }
            dbrG.Close();
            return data;
        }

        public ParticipationData Fetch_Participation(string objId)
        {
            // Each subquery pulls the serialized Data of the linked user or non-user participant,
            // so one row carries both the participation and its participant.
            var cmd = new System.Data.OleDb.OleDbCommand("Select " +
                "P.Data, P.ConcurrencyId,"+
                "(Select NU.Data From NonUserParticipant As NU Where NU.Id = P.NonUserParticipantId) As NUData, " +
                "(Select U.Data From [USER] As U where U.Id = P.UserParticipantId) As UData " +
                "From Participation As P "+
                "Where P.Id=@Id", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@Id", objId);
            var SDT = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            ParticipationData data = null;
            if (SDT.Read())
            {
                data = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(SDT.DataReader, SDT.GetOrdinal("Data")));
                UserData DataUserParticipant = null;
                // UData is NULL when the participation has no linked user. Only in that case is
                // NUData deserialized.
                if (!SDT.IsDBNull("UData"))
                    DataUserParticipant = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(SDT.DataReader, SDT.GetOrdinal("UData")));
                // A user participant takes priority: its image, name and Id replace those in the
                // participation blob, while Description stays as the blob had it.
                if (DataUserParticipant != null)
                {
                    data.ImageBytes = DataUserParticipant.ImageBytes;
                    data.Name = DataUserParticipant.Name;
                    data.UserParticipantId = DataUserParticipant.Id;
                }
                else
                {
                    // The non-user branch also copies Description and sets NonUserParticipantId
                    // instead of UserParticipantId.
                    var DataNonUserParticipant = Util.DesserializeObject<NonUserParticipantData>(Util.GetLongBinaryValue(SDT.DataReader, SDT.GetOrdinal("NUData")));
                    data.ImageBytes = DataNonUserParticipant.ImageBytes;
                    data.Description = DataNonUserParticipant.Description;
                    data.Name = DataNonUserParticipant.Name;
                    data.NonUserParticipantId = DataNonUserParticipant.Id;
                }
                data.ConcurrencyId = SDT.GetInt32("ConcurrencyId");
            }
            SDT.Close();
            return data;
        }
        
        public EvalGroupData Fetch_EvalGroup(string objId)
        {
            // The two TOP 1 subqueries only test for existence. They return the Id of some child
            // group or some participation in this group, or NULL when there is none.
            var cmd = new System.Data.OleDb.OleDbCommand("Select EG.*, " +
                "(Select TOP 1 EG2.Id From EvalGroup As EG2 WHERE EG2.ParentGroupId = EG.Id) As GrupoFilho, " +
                "(Select TOP 1 P.Id From Participation As P WHERE P.EvalGroupId = EG.Id) As ParticipacaoFilha " +
                " From EvalGroup As EG WHERE EG.Id = @Id", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@Id", objId);
            var SDT = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            EvalGroupData data = null;
            if (SDT.Read())
            {
                data = new EvalGroupData();
                data.AllowAutoeval = SDT.GetBoolean("AllowAutoeval");
                data.ConcurrencyId = SDT.GetInt32("ConcurrencyId");
                data.Description = SDT.GetString("Description");
                data.EvalId = SDT.GetString("EvalId");
                data.ParentGroupId = SDT.GetString("ParentGroupId");
                // SafeDataReader turns a NULL subquery result into an empty string, so the summed
                // length is zero only when both kinds of child are absent. For example, a group
                // with one participation and no subgroups gives 0 plus the length of that Id,
                // which is above zero, so HasChildren is true.
                data.HasChildren = SDT.GetString("GrupoFilho").Length + SDT.GetString("ParticipacaoFilha").Length > 0;
                data.Title = SDT.GetString("Title");
                data.Id = SDT.GetString("Id");
            }
            SDT.Close();
            return data;
        }

        public UserData Fetch_User(string Id)
        {
            UserData data = null;
            var catZipParam = new System.Data.OleDb.OleDbCommand("Select Data,UnidadeAdministrativa, ConcurrencyId From [USER] Where Id=@Id", Manager.Connection, Manager.Transaction);
            catZipParam.CommandType = CommandType.Text;
            catZipParam.Parameters.AddWithValue("@Id", Id);

            var dbrG = catZipParam.ExecuteReader();
            while (dbrG.Read())
            {
                // When the UnidadeAdministrativa column is NULL, IdUnidadeAdministrativa keeps
                // whatever the blob held.
                data = Util.DesserializeObject<UserData>(Util.GetLongBinaryValue(dbrG, dbrG.GetOrdinal("Data")));
                if (!dbrG.IsDBNull(dbrG.GetOrdinal("UnidadeAdministrativa")))
                    data.IdUnidadeAdministrativa = dbrG.GetString(dbrG.GetOrdinal("UnidadeAdministrativa"));

                data.ConcurrencyId = dbrG.GetInt32(dbrG.GetOrdinal("ConcurrencyId"));
            }
            dbrG.Close();
            return data;
        }

        public UnidadeAdministrativaData Fetch_UnidadeAdministrativa(string Id)
        {
            // A unit whose IdPai equals its own Id is excluded by the outer WHERE, so fetching it
            // returns null. The child subquery likewise skips self-parented rows, so such a unit
            // is never counted as its own child.
            var cmd = new System.Data.OleDb.OleDbCommand("Select "+
                "U.*, "+
                "(Select TOP 1 U2.Id From UnidadeAdministrativa As U2 WHERE U2.IdPai = U.Id And U2.IdPai <> U2.Id) As UnidadeFilha, " +
                "(Select Top 1 US.Id From [USER] as US WHERE US.UnidadeAdministrativa = U.Id) As UserFilho "+
                "From UnidadeAdministrativa As U WHERE U.Id = @Id And U.IdPai <> U.Id", Manager.Connection, Manager.Transaction);
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("@Id", Id);
            var SDT = new Csla.Data.SafeDataReader(cmd.ExecuteReader());
            UnidadeAdministrativaData data = null;
            if (SDT.Read())
            {
                data = new UnidadeAdministrativaData();
                data.ConcurrencyId = SDT.GetInt32("ConcurrencyId");
                data.Nome = SDT.GetString("Nome");
                data.IsRoot= SDT.GetBoolean("IsRoot");
                // This uses the same empty-string test as Fetch_EvalGroup: a child unit or an
                // assigned user makes HasChildren true.
                data.HasChildren = SDT.GetString("UnidadeFilha").Length + SDT.GetString("UserFilho").Length > 0;
                data.Id = SDT.GetString("Id");
                data.IdPai = SDT.GetString("IdPai");
            }
            SDT.Close();
            return data;
        }

        /// <summary>
        /// Reads the same AVF row as Fetch_AVF and applies the same Active fallback. It returns
        /// only a summary holding Active, Id, Description and Meaning, with ConcurrencyId taken
        /// from the column.
        /// </summary>
        public AVFInfoData Fetch_AVFInfo(string AVFId)
        {
            AVFInfoData avfInfoData = null;
            AVFData avfData = null;
            System.Data.OleDb.OleDbCommand catZipParam;
            catZipParam = new System.Data.OleDb.OleDbCommand("Select Data,Active,ConcurrencyId From AVF Where Id=@AVFId", Manager.Connection, Manager.Transaction);
            catZipParam.CommandType = CommandType.Text;
            catZipParam.Parameters.AddWithValue("@AVFId", AVFId);
            System.Data.OleDb.OleDbDataReader dbrG = catZipParam.ExecuteReader();
            while (dbrG.Read())
            {
                avfData = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(dbrG, dbrG.GetOrdinal("Data")));
                avfInfoData = new AVFInfoData();
                bool? a;
                int iActive = dbrG.GetOrdinal("Active");
                if (dbrG.IsDBNull(iActive))
                    a = null;
                else
                    a = dbrG.GetBoolean(iActive);

                if (!avfData.Active.HasValue)
                {
                    if (a.HasValue)
                        avfData.Active = a;
                    else
                        avfData.Active = true;
                }

                avfInfoData.Active = avfData.Active;
                avfInfoData.Id = avfData.Id;
                avfInfoData.Description = avfData.Description;
                avfInfoData.Meaning = avfData.Meaning;
                avfInfoData.ConcurrencyId = dbrG.GetInt32(dbrG.GetOrdinal("ConcurrencyId"));
            }
            dbrG.Close();
            return avfInfoData;
        }

        public CompanyInfoData Fetch_CompanyInfo()
        {
            // The object is created before the query, so an empty table yields an object with
            // default fields rather than null. Only the first row is read.
            var data = new CompanyInfoData();
            var catZipParam = new System.Data.OleDb.OleDbCommand("Select * from CompanyInfo", Manager.Connection, Manager.Transaction);
            catZipParam.CommandType = CommandType.Text;

            var dbrG = catZipParam.ExecuteReader();
            var SDT = new Csla.Data.SafeDataReader(dbrG);
            if (SDT.Read())
            {
                data.AddressLine1 = SDT.GetString("AddressLine1");
                data.AddressLine2 = SDT.GetString("AddressLine2");
                data.City = SDT.GetString("City");
                data.Company = SDT.GetString("Company");
                data.Country = SDT.GetString("Country");
                data.Document = SDT.GetString("Document");
                // ImageData is set only when the column has a value; otherwise it keeps its
                // default.
                if (!SDT.IsDBNull("ImageData"))
                    data.ImageData = Util.GetLongBinaryValue(SDT.DataReader, SDT.GetOrdinal("ImageData"));
                // PersonType is stored as an integer and cast to the enum. A NULL column reads as
                // 0.
                data.PersonType = (PersonType)SDT.GetInt32("PersonType");
                data.PostalCode = SDT.GetString("PostalCode");
                data.State = SDT.GetString("State");
                data.ConcurrencyId = SDT.GetInt32("ConcurrencyId");
            }
            SDT.Close();
            return data;
        }

        public void Insert_CompanyInfo(CompanyInfo obj)
        {
            // Inserts a new row without checking for existing rows or supplying an Id column.
            var cmdQuery = new System.Data.OleDb.OleDbCommand("Insert INTO CompanyInfo (AddressLine1,AddressLine2,City,Company,Country,Document,PersonType,PostalCode,State,ImageData,ConcurrencyId) Values (@AddressLine1,@AddressLine2,@City,@Company,@Country,@Document,@PersonType,@PostalCode,@State,@ImageData,@ConcurrencyId)", Manager.Connection, Manager.Transaction);
            cmdQuery.CommandType = CommandType.Text;

            cmdQuery.Parameters.AddWithValue("@AddressLine1", obj.AddressLine1);
            cmdQuery.Parameters.AddWithValue("@AddressLine2", obj.AddressLine2);
            cmdQuery.Parameters.AddWithValue("@City", obj.City);
            cmdQuery.Parameters.AddWithValue("@Company", obj.Company);
            cmdQuery.Parameters.AddWithValue("@Country", obj.Country);
            cmdQuery.Parameters.AddWithValue("@Document", obj.Document);
            cmdQuery.Parameters.AddWithValue("@PersonType", obj.PersonType);
            cmdQuery.Parameters.AddWithValue("@PostalCode", obj.PostalCode);
            cmdQuery.Parameters.AddWithValue("@State", obj.State);
            // ADO.NET needs DBNull.Value rather than null to send a SQL NULL, so a missing image
            // is passed this way.
            if (obj.ImageData != null)
                cmdQuery.Parameters.AddWithValue("@ImageData", obj.ImageData);
            else
                cmdQuery.Parameters.AddWithValue("@ImageData", DBNull.Value);
            // The stored ConcurrencyId is one past the object's value. For example, an object
            // carrying 0 is saved with 1.
            cmdQuery.Parameters.AddWithValue("@ConcurrencyId", obj.ConcurrencyId + 1);

            // If no row was inserted, a generic exception is raised, so callers never continue
            // silently.
            if (cmdQuery.ExecuteNonQuery() == 0)
                throw new Exception("Erro inderterminado na inclusão de informações da empresa.");
        }

    }
}

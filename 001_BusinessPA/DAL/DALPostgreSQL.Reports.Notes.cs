using System;
using System.Data;
using System.Linq;
using Csla.Data;
using MineRex;
using System.Collections.Generic;
using System.Text;
using BusinessPA.DAL;



namespace BusinessPA.DAL
{
  /// <summary>
  /// PostgreSQL data access layers implementation
  /// </summary>
  internal partial class DALPostgreSQL : IDALPA, IDisposable
  {
    public EvalGroupData[] GetEvalGroupsForNotesRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas)
    {
      // manConnection and manTransaction are a second connection, opened below, that carries only
      // the denied query, so drDenied can be read in step with dr while dr is still open on
      // Manager.Connection.
      Npgsql.NpgsqlConnection manConnection = null;
      Npgsql.NpgsqlTransaction manTransaction = null;
      SafeDataReader dr = null;
      SafeDataReader drDenied = null;
      try
      {
        List<EvalGroupData> EvalGroups = new List<EvalGroupData>();
        List<ParticipationData> participations = null;
        List<DeniedAVFData> deniedAvfs = null;

        bool demAdd = false;

        using (var Comm = new Npgsql.NpgsqlCommand("", Manager.Connection, Manager.Transaction))
        {
          string command;
          if (Util.IsNullOrBlank(UserId))
          {
            // This returns one row per participation of each group in the eval. Groups without
            // participations drop out of the inner join. Ordering by Title, Id and then P.Id keeps
            // each group's rows together, and each group's participation rows in Id order.
            command = "Select E.\"Id\", E.\"Title\", E.\"Description\",E.\"AllowAutoeval\", P.\"Data\" \"PData\" " +
                                     "From \"EvalGroup\" E INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId) Order By E.\"Title\", E.\"Id\", P.\"Id\"";
          }
          else
          {//Id EvalGroup Distinct
            // The Distinct subquery keeps only groups in which UserId has a participation with
            // UR=1. The outer join then brings back every participation of those groups, not just
            // the user's own.
            command = "Select E.\"Id\", E.\"Title\", E.\"Description\",E.\"AllowAutoeval\" " +
                      ",P.\"Data\" \"PData\" From (Select Distinct EG.\"Id\", EG.\"Title\", EG.\"Description\",EG.\"AllowAutoeval\" FROM \"EvalGroup\" EG INNER JOIN " +
            "\"Participation\" PT ON (PT.\"UserParticipantId\"=:UserId And PT.\"UR\"=1 AND EG.\"EvalId\"=:EvalId AND EG.\"Id\" = PT.\"EvalGroupId\")) E INNER JOIN \"Participation\" P ON P.\"EvalGroupId\"=E.\"Id\" Order By E.\"Title\", E.\"Id\", P.\"Id\"";

            Comm.Parameters.AddWithValue(":UserId", UserId);
          }
          Comm.Parameters.AddWithValue(":EvalId", EvalId);

          Comm.CommandText = command;
          Comm.CommandType = CommandType.Text;
          dr = new SafeDataReader(Comm.ExecuteReader());

          manConnection = new Npgsql.NpgsqlConnection(GetConnectionString());
          manConnection.Open();
          manTransaction = manConnection.BeginTransaction();
          using (var CommDenied = new Npgsql.NpgsqlCommand("", manConnection, manTransaction))
          {
            // This ordering must match the ordering of dr's query, because the two readers are
            // walked in step. The LEFT JOIN yields a row with a null AVFId for a group with no
            // denied entries. It also returns groups that dr never produces, such as groups
            // without participations; the merge loop discards those rows.
            if (Util.IsNullOrBlank(UserId))
              command = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" FROM \"EvalGroup\" EG LEFT JOIN \"DeniedAVFEG\" D ON (EG.\"Id\" = D.\"ObjectId\") WHERE EG.\"EvalId\"=:EvalId Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";
            else
            {
              command = "Select EG.\"Id\" \"EGId\", D.\"AVFId\" FROM (Select Distinct E.\"Title\", E.\"Id\" From \"EvalGroup\" E, \"Participation\" P Where (P.\"UserParticipantId\"=:UserId And P.\"UR\"=1" +
                " AND P.\"EvalGroupId\"=E.\"Id\" AND E.\"EvalId\"=:EvalId)) EG LEFT JOIN \"DeniedAVFEG\" D ON EG.\"Id\" = D.\"ObjectId\" " +
                "Order By EG.\"Title\", EG.\"Id\", D.\"AVFId\"";

              CommDenied.Parameters.AddWithValue(":UserId", UserId);
            }        

            CommDenied.Parameters.AddWithValue(":EvalId", EvalId);

            CommDenied.CommandText = command;
            CommDenied.CommandType = CommandType.Text;
            drDenied = new SafeDataReader(CommDenied.ExecuteReader());
            // readDenied tells whether drDenied is positioned on a row not yet consumed. It
            // carries over between the per-group merge loops, so a row that ends one group's loop
            // is seen first by the next.
            bool readDenied = drDenied.Read();

            EvalGroupData group = null;
            // With no group rows, Notas is set to null and an empty array is returned. The notes
            // query is never run, and the finally block still closes both readers and the second
            // connection.
            if (!dr.Read())
            {
              Notas = null;
              return EvalGroups.ToArray();
            }
            else
            {
              group = new EvalGroupData();
              group.Id = dr.GetString("Id");
              group.Title = dr.GetString("Title");
              group.Description = dr.GetString("Description");
              group.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
              participations = new List<ParticipationData>();
              deniedAvfs = new List<DeniedAVFData>();
              // prev is the last AVFId added for the current group, used to skip repeated AVFIds.
              // Ordering by AVFId makes repeats adjacent. partlastID plays the same role for
              // participation Ids.
              string prev = string.Empty;
              string partlastID = string.Empty;
              do
              {
                // A new Id means every row of the previous group has been read. That group is
                // finished, including its denied AVFs, before a new group is built from the
                // current row.
                if (group.Id != dr.GetString("Id"))
                {
                  group.Participations = participations.ToArray();

                  //DEMs processing                

                  prev = string.Empty;
                  demAdd = false;
                  // The merge skips denied rows until the current group's Id appears, collects
                  // that group's AVFIds, and breaks on the first row of another group without
                  // reading past it. Example: dr groups A, C; denied rows A:x, A:y, B:null, C:z. A
                  // gets x and y, stopping on B. C skips B, gets z, then Read returns false.
                  while (readDenied)
                  {
                    string egId = drDenied.GetString("EGId");
                    if (!demAdd && egId == group.Id)
                      demAdd = true;
                    if (demAdd)
                    {
                      if (egId != group.Id)
                        break;
                      string avfId = drDenied.GetString("AVFId");
                      // A null or empty AVFId comes from the LEFT JOIN row of a group with no
                      // denied entries and adds nothing.
                      if (!string.IsNullOrEmpty(avfId) && avfId != prev)
                      {
                        DeniedAVFData dem = new DeniedAVFData();
                        dem.EvalGroupDenied = true;
                        dem.ObjectId = egId;
                        dem.AVFId = avfId;
                        deniedAvfs.Add(dem);
                        prev = avfId;
                      }
                    }
                    readDenied = drDenied.Read();
                  }
                  group.DeniedAVFs = deniedAvfs.ToArray();
                  EvalGroups.Add(group);
                  group = new EvalGroupData();
                  group.Id = dr.GetString("Id");
                  group.Title = dr.GetString("Title");
                  group.Description = dr.GetString("Description");
                  group.AllowAutoeval = dr.GetBoolean("AllowAutoeval");
                  participations = new List<ParticipationData>();
                  deniedAvfs = new List<DeniedAVFData>();
                }

                // PData holds a serialized ParticipationData in a binary column. A participation
                // is appended only when its Id differs from the previous row's, so adjacent rows
                // with the same Id add it once.
                ParticipationData p = Util.DesserializeObject<ParticipationData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("PData")));

                if (partlastID != p.Id)
                {
                  partlastID = p.Id;
                  participations.Add(p);
                }
              }
              while (dr.Read());
              //Done with Last EvalGroup
              group.Participations = participations.ToArray();

              //DEMs processing                
              prev = string.Empty;
              // The do-while only finishes a group when the Id changes, so the final group is
              // merged and added here with the same loop.
              demAdd = false;
              while (readDenied)
              {
                string egId = drDenied.GetString("EGId");
                if (!demAdd && egId == group.Id)
                  demAdd = true;
                if (demAdd)
                {
                  if (egId != group.Id)
                    break;
                  string avfId = drDenied.GetString("AVFId");
                  if (!string.IsNullOrEmpty(avfId) && avfId != prev)
                  {
                    DeniedAVFData dem = new DeniedAVFData();
                    dem.EvalGroupDenied = true;
                    dem.ObjectId = egId;
                    dem.AVFId = avfId;
                    deniedAvfs.Add(dem);
                    prev = avfId;
                  }
                }
                readDenied = drDenied.Read();
              }
              group.DeniedAVFs = deniedAvfs.ToArray();
              EvalGroups.Add(group);
            }
            // Both readers are closed before the notes query, which runs on Manager.Connection,
            // the same connection dr was using.
            dr.Close();
            drDenied.Close();

            List<AVFFRNTUseData> NTs = new List<AVFFRNTUseData>();

            using (var CommNotes = new Npgsql.NpgsqlCommand("", Manager.Connection, Manager.Transaction))
            {
              // This selects AVFFRNTUSE rows whose participation in the eval's groups has UR 0 or
              // 3. It joins them to P2, a participation of the same group that matches either the
              // evaluator (UR 1 or 2) or the evaluated person. Several P2 rows can match one use,
              // so the same use may come back more than once.
              if (Util.IsNullOrBlank(UserId))
                command = "Select U.* From ((\"EvalGroup\" E INNER JOIN \"Participation\" P ON (P.\"EvalGroupId\"=E.\"Id\" And E.\"EvalId\"=:EvalId)) " +
                                              "INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND (P.\"UR\" = 0 OR P.\"UR\" = 3))) " +
                          "INNER JOIN \"Participation\" P2 ON(P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND ((U.\"EvaluatorId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=1 OR P2.\"UR\"=2)) " +
                                                               "OR (U.\"EvaluatedId\" = P2.\"NonUserParticipantId\" OR (U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))";
              else
              {
                // This is the same notes query, restricted by the Distinct subquery to groups
                // where UserId has a UR=1 participation.
                command = "Select U.* From (((Select Distinct EG.\"Id\" From \"EvalGroup\" EG, \"Participation\" PT Where PT.\"UserParticipantId\"=:UserId And PT.\"UR\"=1" +
                  " AND PT.\"EvalGroupId\"=EG.\"Id\" AND EG.\"EvalId\"=:EvalId) E " +                  
                                                      "INNER JOIN \"Participation\" P ON P.\"EvalGroupId\"=E.\"Id\") " +
                                              "INNER JOIN \"AVFFRNTUSE\" U ON (P.\"Id\"=U.\"ParticipationId\" AND (P.\"UR\" =0 OR P.\"UR\"=3))) " +
                        "INNER JOIN \"Participation\" P2 ON (P2.\"EvalGroupId\"=U.\"EvalGroupId\" AND ((U.\"EvaluatorId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=1 OR P2.\"UR\"=2)) " +
                                                             "OR (U.\"EvaluatedId\" = P2.\"NonUserParticipantId\" OR (U.\"EvaluatedId\"=P2.\"UserParticipantId\" AND (P2.\"UR\"=0 OR P2.\"UR\"=3)))))";
                CommNotes.Parameters.AddWithValue(":UserId", UserId);
              }
              CommNotes.Parameters.AddWithValue(":EvalId", EvalId);

              CommNotes.CommandText = command;
              CommNotes.CommandType = CommandType.Text;
              dr = new SafeDataReader(CommNotes.ExecuteReader());
              AVFFRNTUseData use = null;
              while (dr.Read())
              {
                use = new AVFFRNTUseData();
                use.AVFFRId = dr.GetString("AVFFRId");
                use.AVFFRNTId = dr.GetString("AVFFRNTId");
                use.AVFId = dr.GetString("AVFId");                
                use.ConcurrencyId = dr.GetInt32("ConcurrencyId");
                use.EvalGroupId = dr.GetString("EvalGroupId");
                use.EvaluatedId = dr.GetString("EvaluatedId");
                use.EvaluatedCode = dr.GetString("EvaluatedCode");
                use.EvaluatedName = dr.GetString("EvaluatedName");
                use.EvaluationDate = dr.GetDateTime("EvaluationDate");
                // A non-null EvaluatorComment is a serialized string stored as binary. A null
                // comment becomes an empty string rather than null.
                if (!dr.IsDBNull("EvaluatorComment"))
                {
                  var v = Util.GetLongBinaryValue((dr.DataReader as Npgsql.NpgsqlDataReader), dr.GetOrdinal("EvaluatorComment"));
                  use.EvaluatorComment = Util.DesserializeObject<string>(v);
                }
                else
                  use.EvaluatorComment = string.Empty;
                use.EvaluatorId = dr.GetString("EvaluatorId");
                use.EvaluatorCode = dr.GetString("EvaluatorCode");
                use.EvaluatorName = dr.GetString("EvaluatorName");
                use.Id = dr.GetString("Id");
                use.NT = dr.GetFloat("NT");
                use.Order = dr.GetInt16("Order");
                use.ParticipationId = dr.GetString("ParticipationId");
                NTs.Add(use);
              }

              // Grouping by Id keeps the first row of each use, removing the repeats caused by the
              // P2 join. LINQ to Objects GroupBy yields groups in first-seen order. Example: rows
              // with Ids u1, u2, u1 give u1, u2.
              IEnumerable<AVFFRNTUseData> uniqueUses = NTs.GroupBy(n => n.Id).Select(grp => grp.First());
              Notas = uniqueUses.ToArray();

              return EvalGroups.ToArray();
            }
          }
        }
      }
      catch (Exception e)
      {
        // On failure both readers are closed and the second connection's transaction is rolled
        // back before the exception is rethrown. Closing manConnection here means the finally
        // block's commit branch is skipped, because State is no longer Open.
        if (dr != null && !dr.IsClosed)
          dr.Close();

        if (drDenied != null && !drDenied.IsClosed)
          drDenied.Close();

        if (manConnection != null && manConnection.State == ConnectionState.Open)
        {
          if (manTransaction != null)
            manTransaction.Rollback();
          manConnection.Close();
        };
        throw e;
      }
      finally
      {
        if (dr != null && !dr.IsClosed)
          dr.Close();
        if (drDenied != null && !drDenied.IsClosed)
          drDenied.Close();
        // This branch is reached with an open connection only after a normal return. It commits
        // the transaction that carried the denied query, then closes the connection.
        if (manConnection != null && manConnection.State == ConnectionState.Open)
        {
          if (manTransaction != null)
            manTransaction.Commit();
          manConnection.Close();
        };
      }
    }

    /// <summary>
    /// This gathers, for the evals listed in Data, their denied AVFs, the average NT per evaluated
    /// person and AVF, and the AVF descriptions. It returns null when Data is empty or no averages
    /// are found.
    /// </summary>
    public EvalComparisonChartData GetEvalComparisonChartData(string EvalId, string UserId, EVALData[] Data)
    {
      EvalComparisonChartData Result = new EvalComparisonChartData();
      Result.CompanyInfo = Fetch_CompanyInfo();
      SafeDataReader dr;
      string Query = string.Empty;
      Result.EvalIds = new List<string>();
      StringBuilder sb = new StringBuilder();
      // Each eval gets a numbered placeholder, and its Id is recorded in the same position in
      // EvalIds. Example: Ids "a" and "b" give ":EvalId0,:EvalId1," in sb, which becomes the IN
      // list ":EvalId0,:EvalId1" after the trailing comma is cut, with EvalIds ["a","b"].
      for (int i = 0; i < Data.Length; i++)
      {
        Query = Data[i].Id;
        sb.Append(":EvalId" + i + ",");
        Result.EvalIds.Add(Query);
      }
      Query = sb.ToString();
      if (!string.IsNullOrEmpty(Query))
        Query = Query.Substring(0, Query.Length - 1);
      else
        return null;

      // This lists DeniedAVF rows whose ObjectId is one of the evals and whose AVFId exists in
      // AVF.
      var deniedCommand = new Npgsql.NpgsqlCommand("Select D.\"Id\", D.\"AVFId\",D.\"ObjectId\" " +
              "From \"DeniedAVF\" As D, \"AVF\" As A " +
              "WHERE D.\"ObjectId\" IN (" + Query + ") AND D.\"AVFId\" = A.\"Id\"", Manager.Connection, Manager.Transaction)
      { CommandType = CommandType.Text };
      // Placeholder names are rebuilt from EvalIds positions, so they line up with the IN list
      // only while EvalIds keeps the order used to build Query.
      AddEvalIdParameters(deniedCommand, Result.EvalIds);
      dr = new SafeDataReader(deniedCommand.ExecuteReader());
      Result.DeniedAvfs = new List<DeniedAVFData>();
      while (dr.Read())
      {
        DeniedAVFData dem = new DeniedAVFData();
        dem.Id = dr.GetString("Id");
        dem.AVFId = dr.GetString("AVFId");
        dem.ObjectId = dr.GetString("ObjectId");
        Result.DeniedAvfs.Add(dem);
      }
      dr.Close();



      //AVGPrincNT + Rastreabilidade
      var valuesCommand = new Npgsql.NpgsqlCommand("Select Q.\"EvaluatedName\", Q.\"EvaluatedCode\", Q.\"EvaluatedId\",Q.\"AVFId\",Q.\"EvalId\",Q.\"EvalTitle\", Q.\"EvalRefStartDate\",Q.\"ParticipationId\", AVG(Q.\"NT\") AVGPrincNT " +
        "From (Select Distinct U.\"EvaluatedName\", U.\"EvaluatedCode\", U.\"EvaluatedId\",U.\"AVFId\",E.\"EvalId\",E.\"Title\" as \"EvalTitle\", E.\"RefStartDate\" as \"EvalRefStartDate\", U.\"ParticipationId\", U.\"NT\", U.\"Id\" " +
        "FROM (Select EG.\"EvalId\", EG.\"Id\" as \"EGId\",EV.\"Title\", EV.\"RefStartDate\" From \"EvalGroup\" EG, \"EVAL\" EV WHERE EV.\"Id\" IN (" + Query + ") AND EG.\"EvalId\" = EV.\"Id\") E," +
        "(SELECT US.* " +
        "FROM \"AVFFRNTUSE\" US where NOT Exists (Select DN.\"AVFId\", DN.\"ObjectId\" FROM \"DeniedAVFEG\" DN WHERE DN.\"ObjectId\"=US.\"EvalGroupId\" " +
                  "AND DN.\"AVFId\" = US.\"AVFId\")) U," +
        "\"Participation\" P, \"Participation\" P2 " +
              "WHERE U.\"EvalGroupId\" = E.\"EGId\" AND (U.\"EvaluatorId\"=P.\"UserParticipantId\" " +
                        "AND P.\"UR\"=1 AND U.\"EvalGroupId\" = P.\"EvalGroupId\") " +
              "AND (P2.\"EvalGroupId\"=E.\"EGId\" AND U.\"EvaluatedId\"=P2.\"UserParticipantId\" " +
                        "AND U.\"EvalGroupId\" = P2.\"EvalGroupId\" AND (P2.\"UR\" = 0 OR P2.\"UR\" = 3)) ) AS Q " +
        "GROUP BY Q.\"EvaluatedName\", Q.\"EvaluatedCode\", Q.\"EvaluatedId\",Q.\"AVFId\",Q.\"EvalId\",Q.\"EvalTitle\", Q.\"EvalRefStartDate\",Q.\"ParticipationId\" ;", Manager.Connection, Manager.Transaction);
      // The values query averages NT per evaluated person, AVF, eval and participation. It leaves
      // out uses whose AVF appears in DeniedAVFEG for their group. It keeps only uses whose
      // evaluator has UR=1 and whose evaluated person has UR 0 or 3 in that group. The inner
      // Distinct includes U.Id, so each use counts once in the average however many participation
      // rows match.
      AddEvalIdParameters(valuesCommand, Result.EvalIds);
      dr = new SafeDataReader(valuesCommand.ExecuteReader());
      Result.Values = new List<EvalComparisonValue>();
      while (dr.Read())
      {
        EvalComparisonValue v = new EvalComparisonValue();
        v.EvalId = dr.GetString("EvalId");
        v.EvalTitle = dr.GetString("EvalTitle");
        v.EvalRefStartDate = dr.GetDateTime("EvalRefStartDate");
        v.EvaluatedId = dr.GetString("EvaluatedId");
        v.EvaluatedCode = dr.GetString("EvaluatedCode");
        v.EvaluatedName = dr.GetString("EvaluatedName");
        v.AVFId = dr.GetString("AVFId");
        // AVG is read as a double here and narrowed to float.
        v.AVGPrincNT = (float)dr.GetDouble("AVGPrincNT");
        Result.Values.Add(v);
      }
      dr.Close();

      // With no averages there is nothing to chart. Null is returned before the AVF descriptions
      // are loaded.
      if (Result.Values.Count == 0)
        return null;

      //Descrições das AVFs
      dr = new SafeDataReader(new Npgsql.NpgsqlCommand("Select A.\"Data\" From \"AVF\" A Inner Join \"SCHA\" S ON (A.\"SCHAId\" = S.\"Id\");", Manager.Connection, Manager.Transaction).ExecuteReader());
      // This loads every AVF joined to a SCHA, not only the AVFs of these evals. Each AVF is
      // deserialized from its binary Data column.
      Result.AVFs = new List<AVFData>();
      while (dr.Read())
      {
        AVFData avf = Util.DesserializeObject<AVFData>(Util.GetLongBinaryValue(dr.DataReader, dr.GetOrdinal("Data")));
        Result.AVFs.Add(avf);
      }

      // The inner join sets AVFDescription on each value in place. A value whose AVFId matches no
      // loaded AVF is dropped from the result. An AVF Id loaded twice would list the same value
      // object twice.
      Result.Values = (from v in Result.Values
                       join av in Result.AVFs on new { v.AVFId } equals new { AVFId = av.Id }
                       select new { v, av.Description }).Select(o =>
                       {
                         o.v.AVFDescription = o.Description;
                         return o.v;
                       }).ToList();

      dr.Close();
      return Result;
    }

    /// <summary>
    /// Parameter names must match the ":EvalId" + index placeholders built into the query text. A
    /// null id is bound as DBNull.
    /// </summary>
    private static void AddEvalIdParameters(Npgsql.NpgsqlCommand command, List<string> evalIds)
    {
      for (int i = 0; i < evalIds.Count; i++)
        command.Parameters.AddWithValue(":EvalId" + i, (object)evalIds[i] ?? DBNull.Value);
    }
  }
}

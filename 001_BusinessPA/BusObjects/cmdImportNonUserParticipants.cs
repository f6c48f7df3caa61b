/*
 * Reads the evaluation's existing participant codes once, then walks the import rows. Each row
 * fills a new NonUserParticipant by reflection from the mapped columns, and the participant is
 * saved unless its code is already taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Csla;
using MineRex.DataImporter;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  /// <summary>Creates the non-user participants of an evaluation from the rows of an import: one saved
  /// NonUserParticipant per row; a row that fails (invalid, or a code the evaluation already has) goes to Errors.</summary>
  [Serializable()]
  public class cmdImportNonUserParticipants : CommandBase
  {
    private cmdImportNonUserParticipants(DataImportTable data, string evalId) {
      Data = data;
      EvalId = evalId;
    }

    public DataImportTable Data { get; private set; }
    public string EvalId { get; private set; }
    public List<NonUserParticipant> Result { get; private set; }
    public List<string> Errors { get; private set; }

    public static cmdImportNonUserParticipants Execute(DataImportTable data, string evalId) {
      return DataPortal.Execute(new cmdImportNonUserParticipants(data, evalId));
    }

    protected override void DataPortal_Execute() {
      Result = new List<NonUserParticipant>();
      Errors = new List<string>();
      HashSet<string> codes;
      using(var dal = DALManager.GetDAL()) {
        // The code set is compared case-sensitively. Because Add below also records each new code,
        // two rows with code A1 save the first row and report the second as a duplicate.
        codes = new HashSet<string>(dal.GetNonUserParticipants(EvalId).Select(p => p.CustomerCode));
        dal.CommitTransaction();
      }
      for(int i = 0; i < Data.Rows.Count; i++) {
        try {
          NonUserParticipant np = NonUserParticipant.NewNonUserParticipant(EvalId);
          foreach(DataImportColumn col in Data.Columns.Where(c => !c.IsNullColumn))
            typeof(NonUserParticipant).GetProperty(col.TargetFieldname).SetValue(np, Data.Rows[i][col.SourceColumnIndex], null);
          if(codes.Add(np.CustomerCode))
            Result.Add(np.Save());
          else
            Errors.Add("Registro " + (i + 1) + ": já há um participante com o código '" + np.CustomerCode + "' nesta avaliação.");
        }
        catch(Exception ex) {
          // GetBaseException unwraps the reflection wrapper so the message shows the inner cause.
          // Rows are numbered from one, so index 0 reports as Registro 1.
          Errors.Add("Registro " + (i + 1) + ": " + ex.GetBaseException().Message);
        }
      }
    }
  }
}

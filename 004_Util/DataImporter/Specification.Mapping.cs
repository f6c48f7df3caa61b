using System.Collections.Generic;

namespace MineRex.DataImporter
{
  /// <summary>The mapping a Specification keeps for the data importer: how the file is read and the field of each
  /// column.</summary>
  public partial class Specification
  {
    public char Delimiter { get; set; }
    public bool FirstLineHasHeaders { get; set; }
    /// <summary>The TargetFieldname of each column of the file, by SourceColumnIndex (null: not imported).</summary>
    public List<string> TargetFieldnames { get; set; }
  }
}

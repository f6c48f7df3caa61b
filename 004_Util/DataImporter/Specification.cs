using System;

namespace MineRex.DataImporter
{
  /// <summary>A saved mapping of the data importer, kept serialized in the SpecImport table
  /// (Util.SerializeObject) and carried by BusinessPA's specification commands.
  /// Partial: the importer adds the mapping it keeps in its own file.</summary>
  [Serializable]
  public partial class Specification
  {
    public string Id { get; set; }
    /// <summary>
    /// The title is the specification's key in the wizard, compared exactly.
    /// </summary>
    public string Title { get; set; }
    public int ConcurrencyId { get; set; }
  }
}

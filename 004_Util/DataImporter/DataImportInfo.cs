using System;

namespace MineRex.DataImporter
{
  /// <summary>A field the import can fill: its name for the importer, its name for the user, its type and its rules.
  /// The field with IsNullColumn set is the "no field" choice: a source column given to it is not imported.</summary>
  [Serializable]
  public class DataImportInfo
  {
    public string TargetFieldname { get; set; }
    public string DisplayTargetFieldname { get; set; }
    /// <summary>The type the text of the file is converted to (not carried when serialized).</summary>
    [field: NonSerialized]
    public Type DataType { get; set; }
    public bool AllowDuplicatedValues { get; set; }
    public bool Mandatory { get; set; }
    /// <summary>
    /// DataImporter uses the first such field as NullField for unmatched columns.
    /// </summary>
    public bool IsNullColumn { get; set; }

    /// <summary>
    /// Wherever the field is shown as plain text, the user sees its display name.
    /// </summary>
    public override string ToString()
    {
      return DisplayTargetFieldname;
    }
  }
}

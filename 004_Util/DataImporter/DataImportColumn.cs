using System;
using System.ComponentModel;

namespace MineRex.DataImporter
{
  /// <summary>A column of the file and the field it is mapped to.</summary>
  [Serializable]
  public class DataImportColumn : INotifyPropertyChanged
  {
    private DataImportInfo m_Target;

    /// <summary>
    /// The event is not serialized, so serializing a column does not carry its subscribers.
    /// </summary>
    [field: NonSerialized]
    public event PropertyChangedEventHandler PropertyChanged;

    public DataImportColumn(int sourceColumnIndex, string sourceColumnName)
    {
      SourceColumnIndex = sourceColumnIndex;
      SourceColumnName = sourceColumnName;
    }

    /// <summary>Index of the column in the rows of the file (and of the table).</summary>
    public int SourceColumnIndex { get; private set; }
    /// <summary>The column's header in the file, or "Coluna n".</summary>
    public string SourceColumnName { get; private set; }
    /// <summary>A value of the column, shown to help the mapping.</summary>
    public string SampleValue { get; set; }

    /// <summary>The field this column fills; null or the "no field" choice leaves it out.</summary>
    public DataImportInfo Target
    {
      get { return m_Target; }
      set
      {
        m_Target = value;
        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs("Target"));
      }
    }

    /// <summary>
    /// Null for a column not imported; a saved specification keeps that null.
    /// </summary>
    public string TargetFieldname { get { return IsNullColumn ? null : m_Target.TargetFieldname; } }
    public string DisplayTargetFieldname { get { return m_Target == null ? null : m_Target.DisplayTargetFieldname; } }
    public bool Mandatory { get { return !IsNullColumn && m_Target.Mandatory; } }
    /// <summary>
    /// A column not imported is never checked for duplicates.
    /// </summary>
    public bool AllowDuplicatedValues { get { return IsNullColumn || m_Target.AllowDuplicatedValues; } }
    /// <summary>
    /// A null target counts as not imported. The properties above rely on this before they read
    /// m_Target.
    /// </summary>
    public bool IsNullColumn { get { return m_Target == null || m_Target.IsNullColumn; } }
  }
}

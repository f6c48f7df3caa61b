using System;
using System.Collections.Generic;

namespace MineRex.DataImporter
{
  /// <summary>The data of the file as the importer receives it: the mapped columns and the rows, each value converted
  /// to its field's type (null where the file has none), indexed by the columns' SourceColumnIndex.</summary>
  [Serializable]
  public class DataImportTable
  {
    public DataImportTable()
    {
      Columns = new List<DataImportColumn>();
      // Each row has one value per column, at the index of Columns and SourceColumnIndex.
      Rows = new List<object[]>();
    }

    public List<DataImportColumn> Columns { get; private set; }
    public List<object[]> Rows { get; private set; }
  }
}

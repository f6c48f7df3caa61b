using System.Collections.Generic;

namespace MineRex.DataImporter
{
  /// <summary>What the import wizard asks of the object that knows the data imported (users, participants...).</summary>
  public interface IImporterObject
  {
    string ResultMessage { get; set; }
    /// <summary>
    /// DataImporter clears and fills these lists directly, so they must not be null.
    /// </summary>
    List<string> Errors { get; set; }
    List<string> Warnings { get; set; }
    /// <summary>Checks the table (the rules that need the data imported, such as duplicated values) into Errors.</summary>
    void ValidateData(DataImportTable data);
    void SaveSpecification(Specification specification);
    void DeleteSpecification(Specification specification);
    /// <summary>
    /// Null when no specification has the title; the importer wizard then shows an error.
    /// </summary>
    Specification LoadSpecification(string specificationtitle);
    /// <summary>
    /// A null result is treated as an empty list.
    /// </summary>
    List<Specification> ListAllSpecification();
    void Import(DataImportTable data);
  }
}

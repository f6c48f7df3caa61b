using System.Windows.Controls;

namespace MineRex.DataImporter
{
  /// <summary>The import wizard's view (DataContext: DataImporter), shown in a host window.</summary>
  public partial class DataImporterView : UserControl
  {
    public DataImporterView()
    {
      // The XAML bindings expect a DataImporter as DataContext.
      InitializeComponent();
    }
  }
}

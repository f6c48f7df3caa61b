using System.Windows.Controls;

namespace MineRex.Controls
{
  /// <summary>The ListView that MineRex's XAML namespace offers to the views (EvalGroupVw's participations list).</summary>
  public class ListViewEx : ListView
  {
  }
}

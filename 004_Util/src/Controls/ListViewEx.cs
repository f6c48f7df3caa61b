// The ListView that MineRex's XAML namespace offers to the views (EvalGroupVw's participations list).
using System.Windows.Controls;

namespace MineRex.Controls
{
  public class ListViewEx : ListView
  {
  }
}

using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace MineRex.Views
{
  /// <summary>How to register the program (RegInfoVM): a message and the link to the sales page, opened in the browser.</summary>
  public partial class RegInfoVw : Window
  {
    public RegInfoVw()
    {
      InitializeComponent();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      // UseShellExecute must be true to open a URL in the default browser, because on .NET Core it
      // defaults to false.
      Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
      e.Handled = true;
    }
  }
}

using System.Windows;
using System.Windows.Controls;
using MineRex.Interactions;

namespace MineRex.Views
{
  /// <summary>The view of InteractionInputBox (Util.ShowInputBox, Util.ShowMsgBox).</summary>
  public partial class InputBoxVw : Window
  {
    public InputBoxVw()
    {
      InitializeComponent();
      Loaded += delegate
      {
        if (pwdResponse.IsVisible)
          pwdResponse.Focus();
        else if (txtResponse.IsVisible)
          txtResponse.Focus();
      };
    }

    /// <summary>
    /// On load, the password box gets focus if it is shown, otherwise the text box does. Each
    /// password change is copied into the view model's Response, because PasswordBox.Password
    /// cannot be bound.
    /// </summary>
    private void pwdResponse_PasswordChanged(object sender, RoutedEventArgs e)
    {
      InteractionInputBox vm = DataContext as InteractionInputBox;
      if (vm != null)
        vm.Response = pwdResponse.Password;
    }
  }
}

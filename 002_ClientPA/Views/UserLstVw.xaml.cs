using System.Windows;

namespace ClientPA.Views
{
  /// <summary>The users and organisational units editor (UsersEditorVM): the users, the units tree and the members of a
  /// unit.</summary>
  public partial class UserLstVw : Window
  {
    /// <summary>
    /// The constructor only loads the markup. Data and commands come from the DataContext.
    /// </summary>
    public UserLstVw()
    {
      InitializeComponent();
    }
  }
}

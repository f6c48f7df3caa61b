using System.Windows;

namespace ClientPA.Views
{
  /// <summary>The groups editor (UsersXGroupsVM): the users, the groups and their members.</summary>
  public partial class UsersXGroupsVw : Window
  {
    /// <summary>
    /// The constructor only loads the markup. Data and commands come from the DataContext.
    /// </summary>
    public UsersXGroupsVw()
    {
      InitializeComponent();
    }
  }
}

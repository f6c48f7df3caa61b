// The groups editor (UsersXGroupsVM): the users, the groups and their members.
using System.Windows;

namespace ClientPA.Views
{
  public partial class UsersXGroupsVw : Window
  {
    public UsersXGroupsVw()
    {
      InitializeComponent();
    }
  }
}

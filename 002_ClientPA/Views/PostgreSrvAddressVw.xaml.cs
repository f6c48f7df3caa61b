using System.Windows;
using ClientPA.ViewModels;

namespace ClientPA.Views
{
    /// <summary>The PostgreSQL server of the export from Access (PostgreSrvAddressVM.Show); the password box passes the password on.</summary>
    public partial class PostgreSrvAddressVw : Window
    {
        public PostgreSrvAddressVw()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Copies each change to the view model. The box is not filled from the view model, so it
        /// opens empty.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PostgreSrvAddressVM vm = DataContext as PostgreSrvAddressVM;
            if (vm != null)
                vm.Password = txtPassword.Password;
        }
    }
}

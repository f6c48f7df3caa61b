using System.Windows;
using ClientPA.ViewModels;

namespace ClientPA.Views
{
    /// <summary>The database settings (ServerCfgVM); the password box, which cannot be bound, passes the password on.</summary>
    public partial class ServerCfgVw : Window
    {
        public ServerCfgVw()
        {
            InitializeComponent();
            // PasswordBox.Password cannot be bound, so the box is filled when the view model
            // arrives. This also raises PasswordChanged, which writes the same value back.
            DataContextChanged += delegate
            {
                ServerCfgVM vm = DataContext as ServerCfgVM;
                if (vm != null)
                    txtPassword.Password = vm.Password;
            };
        }

        /// <summary>
        /// Each change to the box is copied to the view model at once.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ServerCfgVM vm = DataContext as ServerCfgVM;
            if (vm != null)
                vm.Password = txtPassword.Password;
        }
    }
}

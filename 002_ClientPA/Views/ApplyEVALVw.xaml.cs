using System.ComponentModel;
using System.Windows;

namespace ClientPA.Views
{
    /// <summary>
    /// Applying an evaluation: the groups and evaluated of the user and the score panel of the chosen evaluated.
    /// </summary>
    public partial class ApplyEVALVw : Window
    {
        public ApplyEVALVw()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The close goes ahead when there is no ApplyEVALVM, or when CanClose returns true.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ClientPA.ViewModels.ApplyEVALVM vm = this.DataContext as ClientPA.ViewModels.ApplyEVALVM;
            // e.Cancel keeps the window open while the view model refuses to close.
            if (vm != null && !vm.CanClose())
                e.Cancel = true;
        }
    }
}

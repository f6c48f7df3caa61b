/*
 * Code-behind for a WPF window; building it only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace MineRex.Views
{
    public partial class ErrorMessageVw : Window
    {
        public ErrorMessageVw()
        {
            this.InitializeComponent();
        }
    }
}

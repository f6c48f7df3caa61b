using System.Windows;

namespace ClientPA.Views
{
    public partial class MultiEvalSelectionVw : Window
    {
        public MultiEvalSelectionVw()
        {
            InitializeComponent();
        }
    }
}

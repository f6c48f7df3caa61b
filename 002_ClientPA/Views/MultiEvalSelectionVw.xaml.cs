using System.Windows;

namespace ClientPA.Views
{
    /// <summary>Chooses the evaluations of the evolution chart (MultiEvalSelectionVM).</summary>
    public partial class MultiEvalSelectionVw : Window
    {
        /// <summary>
        /// The constructor only loads the markup. Data and commands come from the DataContext.
        /// </summary>
        public MultiEvalSelectionVw()
        {
            InitializeComponent();
        }
    }
}

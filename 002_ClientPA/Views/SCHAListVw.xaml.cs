using System.Windows;

namespace ClientPA.Views
{
    /// <summary>The list of evaluation schemas (SCHAListVM), its commands bound by AttachedBehaviours.CommandBindings.</summary>
    public partial class SCHAListVw : Window
    {
        /// <summary>
        /// The constructor only loads the markup. Commands and data come from the DataContext.
        /// </summary>
        public SCHAListVw()
        {
            InitializeComponent();
        }
    }
}

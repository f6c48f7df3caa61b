using System.Windows;

namespace ClientPA.Views
{
    /// <summary>The list of evaluations (EvalListVM), its commands bound by AttachedBehaviours.CommandBindings.</summary>
    public partial class EVALListVw : Window
    {
        public EVALListVw()
        {
            // InitializeComponent must run before any named element from the XAML is used.
            InitializeComponent();
        }
    }
}

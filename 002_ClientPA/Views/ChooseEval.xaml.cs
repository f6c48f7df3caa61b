using System.Windows;

namespace ClientPA.Views
{
    /// <summary>Chooses one evaluation of a list (ChooseEVALVM).</summary>
    public partial class ChooseEval : Window
    {
        public ChooseEval()
        {
            // InitializeComponent must run before any named element from the XAML is used.
            InitializeComponent();
        }
    }
}

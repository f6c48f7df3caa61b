using System.Windows;
using ClientPA.ViewModels;

namespace ClientPA.Views
{
    /// <summary>The main window: the menu of every command of MainViewModel (its command and key bindings applied by
    /// AttachedBehaviours.CommandBindings).</summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The window builds its own view model, so the menu commands resolve against it from
            // the start.
            DataContext = new MainViewModel();
        }
    }
}

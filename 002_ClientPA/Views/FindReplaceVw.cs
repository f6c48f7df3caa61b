namespace ClientPA.Views
{
    public class FindReplaceVw : Csla.ViewControlBase
    {
        static FindReplaceVw()
        {
            // Lets WPF pick the theme style keyed to this type, not the base's.
            System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FindReplaceVw), new System.Windows.FrameworkPropertyMetadata(typeof(FindReplaceVw)));
        }

        public FindReplaceVw()
        {
        }
    }
}

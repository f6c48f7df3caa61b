namespace ClientPA.Views
{
    public class FunctionVw : Csla.ViewControlBase
    {
        static FunctionVw()
        {
            // The default style is resolved by this type rather than the base class.
            System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FunctionVw), new System.Windows.FrameworkPropertyMetadata(typeof(FunctionVw)));
        }

        public FunctionVw()
        {
        }
    }
}

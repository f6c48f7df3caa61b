/*
 * Makes AVFVw use its own type as default style key, so a themed template styles it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClientPA.Views
{
    public class AVFVw : Csla.ViewControlBase
    {
        public AVFVw ()
        { 
        }

        static AVFVw()
        {
            // Static constructor runs once, before first use.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(AVFVw), new FrameworkPropertyMetadata(typeof(AVFVw)));
        }
    }
}

/*
 * Points AVFFRDataVw's default style key at its own type, so the control picks up its theme
 * template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClientPA.Views
{
    public class AVFFRDataVw : Csla.ViewControlBase
    {
        public AVFFRDataVw ()
        { 
        }

        static AVFFRDataVw()
        {
            // Without this override the base control's default style would apply.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(AVFFRDataVw), new FrameworkPropertyMetadata(typeof(AVFFRDataVw)));
        }
    }
}

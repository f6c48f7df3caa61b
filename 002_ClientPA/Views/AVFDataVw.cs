/*
 * Gives the AVFDataVw control its own default style key, so WPF looks up that type's theme style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClientPA.Views
{
    public class AVFDataVw : Csla.ViewControlBase
    {
        public AVFDataVw ()
        { 
        }

        static AVFDataVw()
        {
            // Runs once per type, before any instance exists.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(AVFDataVw), new FrameworkPropertyMetadata(typeof(AVFDataVw)));
        }
    }
}

/*
 * Registers ApplyEvalMemberVw's own type as its default style key, so WPF applies the theme style
 * defined for it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClientPA.Views
{
    public class ApplyEvalMemberVw : Csla.ViewControlBase
    {
        public ApplyEvalMemberVw ()
        { 
        }

        static ApplyEvalMemberVw()
        {
            // Otherwise the inherited default style key would be used.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ApplyEvalMemberVw), new FrameworkPropertyMetadata(typeof(ApplyEvalMemberVw)));
        }
    }
}

/*
 * Makes WPF look up a default style keyed on this control's own type rather than inheriting
 * ViewControlBase's style.
 */
using System.Windows;
using System.Windows.Controls;
using BusinessPA.BusObjects;
using Csla;
using Csla.Core;


namespace ClientPA.Views
{
    public class EvalGroupMemberVw :  ViewControlBase
    {

        static EvalGroupMemberVw()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(EvalGroupMemberVw), new FrameworkPropertyMetadata(typeof(EvalGroupMemberVw)));
        }
    }
}

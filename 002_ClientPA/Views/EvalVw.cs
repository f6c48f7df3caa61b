/*
 * Overrides the default style key so WPF applies a theme style keyed on EVALVw instead of
 * ViewControlBase's.
 */
using System.Windows;
using System.Windows.Controls;
using BusinessPA.BusObjects;
using Csla;
using Csla.Core;


namespace ClientPA.Views
{
    public class EVALVw : ViewControlBase
    {

        static EVALVw()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(EVALVw), new FrameworkPropertyMetadata(typeof(EVALVw)));
        }
    }
}

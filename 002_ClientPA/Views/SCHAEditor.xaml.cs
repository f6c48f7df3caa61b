/*
 * Code-behind for the schema editor window bound to SCHAEditorVM. Closing goes through the view
 * model's cancel command. Password boxes, which cannot be bound, copy their text to and from SCHA
 * properties found by reflection. Loaded item lists are handed to any view model that implements
 * IGetItemsControl.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BusinessPA.BusObjects;
using ClientPA.ViewModels;
using MineRex.ViewModels;

namespace ClientPA.Views
{
    /// <summary>
    /// Interaction logic for SCHAEditor.xaml
    /// </summary>
    public partial class SCHAEditor : Window
    {
        public SCHAEditor()
        {
            this.InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            SCHAEditorVM viewModel = this.DataContext as SCHAEditorVM;
            // When the view model is itself closing, the cancel command is skipped; otherwise the
            // CancelEventArgs are passed to it as its parameter.
            if (viewModel != null && !viewModel.Closing)
                viewModel.CommandCancel.Execute(e);
        }

        // A PasswordBox does not bind: each edits the schema's property named in its Tag.
        private static PropertyInfo ModelProperty(object passwordBox)
        {
            // The Tag must hold the name of a public string property of SCHA.
            return typeof(SCHA).GetProperty((string)((PasswordBox)passwordBox).Tag);
        }

        private void Password_Loaded(object sender, RoutedEventArgs e)
        {
            SCHAEditorVM viewModel = this.DataContext as SCHAEditorVM;
            // A null property value shows as an empty box.
            if (viewModel != null)
                ((PasswordBox)sender).Password = (string)ModelProperty(sender).GetValue(viewModel.Model, null) ?? string.Empty;
        }

        private void Password_Changed(object sender, RoutedEventArgs e)
        {
            SCHAEditorVM viewModel = this.DataContext as SCHAEditorVM;
            if (viewModel != null)
                ModelProperty(sender).SetValue(viewModel.Model, ((PasswordBox)sender).Password, null);
        }

        // The feedback editors scroll their lists to the item found.
        private void ItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            IGetItemsControl viewModel = ((FrameworkElement)sender).DataContext as IGetItemsControl;
            if (viewModel != null)
                viewModel.ItemsControl = sender;
        }
    }
}

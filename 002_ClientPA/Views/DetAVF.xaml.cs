/*
 * Code-behind for a WPF window that copies binding validation errors into the CSLA business object
 * held by its view model. When the window loads, a handler for Validation.ErrorEvent is
 * registered, including events already marked handled, and it is removed again on unload. For
 * exception-based validation failures, that handler gathers the messages of the element that
 * raised the error. It then adds a UIValidationError to the model, or removes one, keyed by the
 * bound item's text and the friendly property name. Closing the window runs the view model's
 * cancel command unless the view model is already closing, and activating it focuses the
 * description box.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using System.ComponentModel;
using Csla;
using Csla.Wpf;
using Csla.Core;
using BusinessPA.BusObjects;
using ClientPA.ViewModels;
using System.Windows.Threading;
using MineRex;

namespace ClientPA.Views
{
	/// <summary>
	/// Interaction logic for DetAVF.xaml
	/// </summary>
	
    public partial class DetAVF : Window
	{
        /// <summary>
        /// Holds the delegate created in ControlBase_Loaded so ControlBase_Unloaded can remove that
        /// same instance; it is null before load and after unload.
        /// </summary>
        private RoutedEventHandler _objErrorEventRoutedEventHandler;

        #region initialization
        public DetAVF()
        {
            this.InitializeComponent();
            // Only the load and unload hooks are attached here; the validation error handler
            // itself is attached when Loaded fires.
            this.Unloaded += new RoutedEventHandler(ControlBase_Unloaded);
            this.Loaded += new RoutedEventHandler(ControlBase_Loaded);
        }

        private void ExceptionValidationErrorHandler(object sender, RoutedEventArgs e)
        {
            // The cast holds because this handler is registered only for Validation.ErrorEvent,
            // whose arguments are ValidationErrorEventArgs.
            ValidationErrorEventArgs objValidationErrorEventArgs = (ValidationErrorEventArgs)e;

            ViewModelBase<AVF> objViewModel = this.DataContext as ViewModelBase<AVF>;

            System.Windows.Data.BindingExpression objBinding = (System.Windows.Data.BindingExpression)objValidationErrorEventArgs.Error.BindingInError;

            // An error whose binding has no source item is ignored, so nothing is added to or
            // removed from the model.
            if (objBinding.DataItem == null)
            {
                return;
            }

            // The key uses the bound item's ToString() text, not a property name; together with
            // the friendly path it identifies one entry on the model.
            string propertyName = objBinding.DataItem.ToString();
            string propertyPath = objBinding.ParentBinding.Path.Path;

            // The raw binding path is swapped for the view model's display name, which serves both
            // as the message prefix and as the second part of the key.
            propertyPath = objViewModel.GetPropertyFriendlyName(propertyPath);

            StringBuilder errorMessage = new StringBuilder(1024);

            if (objValidationErrorEventArgs.Error.RuleInError is ExceptionValidationRule)
            {
                if (objViewModel != null)
                {
                    // All current errors on the element that raised the event are read, not only
                    // the one in the event args, so two exception-rule failures on it yield two
                    // message lines.
                    foreach (ValidationError item in Validation.GetErrors((DependencyObject)objValidationErrorEventArgs.OriginalSource))
                    {
                        if (item.RuleInError is System.Windows.Controls.ExceptionValidationRule)
                        {
                            errorMessage.AppendFormat("{0} tem erro ", propertyPath);
                            // An inner exception's message is used when one exists; otherwise the
                            // error content text is appended.
                            if (item.Exception == null || item.Exception.InnerException == null)
                            {
                                errorMessage.AppendLine(item.ErrorContent.ToString());
                            }
                            else
                            {
                                errorMessage.AppendLine(item.Exception.InnerException.Message);
                            }
                        }
                    }
                    // Added stores the combined message on the model, Removed drops the entry with
                    // the same key, and any other action value throws.
                    if (objValidationErrorEventArgs.Action == ValidationErrorEventAction.Added)
                    {
                        ((Csla.Core.BusinessBase)objViewModel.Model).AddUIValidationError(new UIValidationError(propertyName, propertyPath, errorMessage.ToString()));
                    }
                    else if (objValidationErrorEventArgs.Action == ValidationErrorEventAction.Removed)
                    {
                        ((Csla.Core.BusinessBase)objViewModel.Model).RemoveUIValidationError(propertyName, propertyPath);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("Action", objValidationErrorEventArgs.Action, "Action value was not programmed.");
                    }
                }
            }
            else
            {
                // For any rule that is not an exception rule, only an Added event is acted on, and
                // it removes the model's entry for this key.
                if (objValidationErrorEventArgs.Action == ValidationErrorEventAction.Added)
                {
                    ((Csla.Core.BusinessBase)objViewModel.Model).RemoveUIValidationError(propertyName, propertyPath);
                }
            }
        }
        
        #endregion

        #region eventos
        
        #region ControlBase

        void ControlBase_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Detaches the exact delegate added on load; any exception is shown through
                // Util.ShowEventHandlerError instead of escaping the event.
                this.RemoveHandler(System.Windows.Controls.Validation.ErrorEvent, _objErrorEventRoutedEventHandler);
                _objErrorEventRoutedEventHandler = null;
            }
            catch (Exception objExc)
            {
                Util.ShowEventHandlerError(objExc);
            }
        }

        private void ControlBase_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _objErrorEventRoutedEventHandler = new RoutedEventHandler(ExceptionValidationErrorHandler);
                // Passing true for handledEventsToo lets errors already marked handled by child
                // elements still reach this window.
                this.AddHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler, true);
            }
            catch (Exception objExc)
            {
                Util.ShowEventHandlerError(objExc);
            }
        }

        #endregion

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            AVFVM viewModel = this.DataContext as AVFVM;
            
            if (viewModel != null)
            {
                // Cancel runs only while the view model's Closing flag is false, and it receives
                // the closing event args as its command parameter.
                if (!viewModel.Closing)
                {
                    viewModel.CommandCancel.Execute(e);
                }
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Each activation of the window moves keyboard focus to txtDescription.
            this.txtDescription.Focus();
        }
         #endregion
		
	}
}

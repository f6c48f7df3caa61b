/*
 * Code-behind for a window that turns WPF binding exception errors into UI validation errors on
 * the CSLA model held by the window's data context. Loading the window registers one handler for
 * the bubbling Validation.ErrorEvent, and unloading removes it. The handler records an error on
 * the model when an exception error is added, and clears it when that error is removed or when a
 * different kind of rule reports. On closing, the view model's cancel command runs unless its
 * Closing flag is already true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Text;
using System.ComponentModel;

namespace ClientPA.Views
{
	public partial class CompanyInfoVw : Window
	{
        /// <summary>
        /// Keeps the delegate added in ControlBase_Loaded so ControlBase_Unloaded removes that same
        /// instance; null before loading and after unloading.
        /// </summary>
        RoutedEventHandler _objErrorEventRoutedEventHandler;

		public CompanyInfoVw()
		{
			this.InitializeComponent();
            this.Unloaded += new RoutedEventHandler(ControlBase_Unloaded);
            this.Loaded += new RoutedEventHandler(ControlBase_Loaded);
        }

        /// <summary>
        /// The cast of e holds because this handler is registered only for Validation.ErrorEvent.
        /// </summary>
        private void ExceptionValidationErrorHandler(object sender, RoutedEventArgs e)
        {
            ValidationErrorEventArgs arg = ((ValidationErrorEventArgs)(e));
            Csla.Wpf.ViewModelBase<BusinessPA.BusObjects.CompanyInfo> viewModel = this.DataContext as Csla.Wpf.ViewModelBase<BusinessPA.BusObjects.CompanyInfo>;
            BindingExpression bindingExpression = ((BindingExpression)(arg.Error.BindingInError));
            // With no bound data item there is no model object to report against, so the event is
            // ignored.
            if ((bindingExpression.DataItem == null))
            {
                return;
            }
            string fullModelName = bindingExpression.DataItem.ToString();
            string propertyName = bindingExpression.ParentBinding.Path.Path;
            if ((viewModel != null))
            {
                // The friendly name becomes both the message text and the key used to add or
                // remove the model's error, so Added and Removed must resolve to the same name.
                propertyName = viewModel.GetPropertyFriendlyName(propertyName);
            }
            System.Text.StringBuilder errorMessage = new System.Text.StringBuilder(1024);
            if ((((ValidationRule)(arg.Error.RuleInError)) is ExceptionValidationRule))
            {
                if ((viewModel != null))
                {
                    // Rebuilds the text from every exception error now on the source element, so
                    // two failing conversions on one text box give two lines, each "<name> tem
                    // erro " followed by the inner exception message or, without one, the error
                    // content.
                    foreach (ValidationError error in Validation.GetErrors(((DependencyObject)(arg.OriginalSource))))
                    {
                        if ((((ValidationRule)(error.RuleInError)) is ExceptionValidationRule))
                        {
                            errorMessage.AppendFormat("{0} tem erro ", propertyName);
                            if (((error.Exception == null) 
                                        || (error.Exception.InnerException == null)))
                            {
                                errorMessage.AppendLine(error.ErrorContent.ToString());
                            }
                            else
                            {
                                errorMessage.AppendLine(error.Exception.InnerException.Message);
                            }
                        }
                    }
                    if ((arg.Action == ValidationErrorEventAction.Added))
                    {
                        viewModel.Model.AddUIValidationError(new Csla.Core.UIValidationError(fullModelName, propertyName, errorMessage.ToString()));
                    }
                    else {
                        if ((arg.Action == ValidationErrorEventAction.Removed))
                        {
                            viewModel.Model.RemoveUIValidationError(fullModelName, propertyName);
                        }
                        else
                        {
                            // ValidationErrorEventAction has only Added and Removed, so this is
                            // reached only by an out-of-range value.
                            throw new ArgumentOutOfRangeException("Action", arg.Action, "Action value was not programmed.");
                        }
                    }
                }
            }
            else
            {
                if ((arg.Action == ValidationErrorEventAction.Added) && (viewModel != null))
                {
                    // A non-exception rule failing on the property drops any exception error
                    // recorded for it under the same names.
                    viewModel.Model.RemoveUIValidationError(fullModelName, propertyName);
                }
            }
        }

        private void ControlBase_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _objErrorEventRoutedEventHandler = new RoutedEventHandler(ExceptionValidationErrorHandler);
                // Passing true runs the handler even when a child element has already marked the
                // event handled.
                this.AddHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler, true);
            }
            catch (Exception objEx)
            {
                MineRex.Util.ShowEventHandlerError(objEx);
            }
        }

        private void ControlBase_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.RemoveHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler);
                _objErrorEventRoutedEventHandler = null;
            }
            catch (Exception objEx)
            {
                MineRex.Util.ShowEventHandlerError(objEx);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Uses the concrete view model type here because Closing and CommandCancel are read
            // from it.
            ClientPA.ViewModels.CompanyInfoVM viewModel = this.DataContext as ClientPA.ViewModels.CompanyInfoVM;
            if ((viewModel != null))
            {
                if ((viewModel.Closing == false))
                {
                    // The window's CancelEventArgs is passed as the command parameter.
                    viewModel.CommandCancel.Execute(e);
                }
            }
        }
    }
}

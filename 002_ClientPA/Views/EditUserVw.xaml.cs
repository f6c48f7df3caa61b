/*
 * Forwards WPF binding validation errors from this window to the User model held by its
 * ViewModelBase<User> DataContext. On Loaded it subscribes a handler to Validation.ErrorEvent, and
 * on Unloaded it removes that same delegate. For exception-rule errors the handler builds one
 * message per property. It then adds or removes an entry in the model's UI validation list, keyed
 * by the bound item's text and the property's friendly name. Closing the window runs the UserVM
 * cancel command unless that view model already reports Closing.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using BusinessPA.BusObjects;
using System.Collections.ObjectModel;
using Csla;
using System.ComponentModel;
using Csla.Core;
using Csla.Data;
using Csla.Wpf;
using System.Windows.Controls.Primitives;

using Microsoft.Reporting.WinForms;
using RepLib;
using MineRex;

namespace ClientPA.Views
{
    /// <summary>
    /// Interaction logic for EditUserVw.xaml
    /// </summary>
    public partial class EditUserVw : Window
    {
        /// <summary>
        /// Holds the delegate added on Loaded so Unloaded can remove that exact instance; it is
        /// null before Loaded and after Unloaded.
        /// </summary>
        private RoutedEventHandler _objErrorEventRoutedEventHandler;

        public EditUserVw()
        {
            InitializeComponent();
            this.Unloaded += new RoutedEventHandler(ControlBase_Unloaded);
            this.Loaded += new RoutedEventHandler(ControlBase_Loaded);
        }


        private void ExceptionValidationErrorHandler(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.ValidationErrorEventArgs objValidGenError = e as ValidationErrorEventArgs;
            ViewModelBase<User> objMyRegisterVM = this.DataContext as ViewModelBase<User>;
            BindingExpression objBindingExp = (BindingExpression)objValidGenError.Error.BindingInError;
            if (objMyRegisterVM == null || objBindingExp.DataItem == null)
                return;
            // The data item's ToString text and the friendly property name together form the key
            // passed to both AddUIValidationError and RemoveUIValidationError below.
            string strPropertyAdrress = objBindingExp.DataItem.ToString();
            string strPropertyPath = objBindingExp.ParentBinding.Path.Path;
            strPropertyPath = objMyRegisterVM.GetPropertyFriendlyName(strPropertyPath);

            StringBuilder sbRuleErros = new StringBuilder(1024);

            if (objValidGenError.Error.RuleInError is ExceptionValidationRule)
            {
                if (objMyRegisterVM != null)
                {
                    // Collects every exception-rule error currently on the source element; e.g.
                    // friendly name Nome with content Invalid gives the line "Nome tem erro
                    // Invalid".
                    ReadOnlyObservableCollection<ValidationError> objValidationErrors = System.Windows.Controls.Validation.GetErrors(objValidGenError.OriginalSource as DependencyObject);
                    foreach (ValidationError error in objValidationErrors)
                    {
                        if (error.RuleInError is ExceptionValidationRule)
                        {
                            sbRuleErros.AppendFormat("{0} tem erro ", strPropertyPath);
                            // When the exception wraps another, the inner message is used;
                            // otherwise the ErrorContent text is used.
                            if (error.Exception == null || error.Exception.InnerException == null)
                                sbRuleErros.AppendLine(error.ErrorContent.ToString());
                            else
                                sbRuleErros.AppendLine(error.Exception.InnerException.Message);
                        }
                    }

                    if (objValidGenError.Action == ValidationErrorEventAction.Added)
                    {
                        objMyRegisterVM.Model.AddUIValidationError(new UIValidationError(strPropertyAdrress, strPropertyPath, sbRuleErros.ToString()));
                    }
                    else if (objValidGenError.Action == ValidationErrorEventAction.Removed)
                    {
                        objMyRegisterVM.Model.RemoveUIValidationError(strPropertyAdrress, strPropertyPath);
                    }
                    else
                        throw new ArgumentOutOfRangeException("Action", objValidGenError.Action, "Action value was not programmed.");
                }
            }
            else if (objValidGenError.Action == ValidationErrorEventAction.Added)
            {
                //Apagar os erros atuais
                objMyRegisterVM.Model.RemoveUIValidationError(strPropertyAdrress, strPropertyPath);
            }
        }

        private void ControlBase_Loaded(object sender, RoutedEventArgs e)
        {
            _objErrorEventRoutedEventHandler = new RoutedEventHandler(this.ExceptionValidationErrorHandler);
            // Passing true as handledEventsToo lets this handler see errors even after another
            // handler has marked the event handled.
            this.AddHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler, true);
        }

        private void ControlBase_Unloaded(object sender, RoutedEventArgs e)
        {
            this.RemoveHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler);
            _objErrorEventRoutedEventHandler = null;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ClientPA.ViewModels.UserVM objUI = this.DataContext as ViewModels.UserVM;
            if (objUI != null)
                if (!objUI.Closing)
                {
                    // The CancelEventArgs is passed as the command parameter; the Closing check
                    // keeps the command from running when the view model already reports it is
                    // closing.
                    objUI.CommandCancel.Execute(e);
                }
        }

    }
}

/*
 * Mirrors WPF exception-validation errors from this window's bindings into the EvalGroup model
 * held by its ViewModelBase<EvalGroup> DataContext. A handler for Validation.ErrorEvent is
 * attached on Loaded and detached on Unloaded. Both steps are wrapped so that any exception is
 * shown through MineRex.Util.ShowEventHandlerError instead of propagating. The handler builds one
 * message from all exception-rule errors on the element and adds or removes a model entry keyed by
 * the data item's text and the property's friendly name. Closing routes through the EvalGroupVM
 * cancel command unless that view model is already closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BusinessPA.BusObjects;
using System.ComponentModel;
using System.Collections.ObjectModel;
using MineRex;
using System.Windows.Media.Effects;
using Csla;
using Csla.Wpf;
using RepLib;
using System.Text;
using Csla.Core;


namespace ClientPA.Views
{
    /// <summary>
    /// Interaction logic for EvalGroupVw.xaml
    /// </summary>
    public partial class EvalGroupVw : Window
    {
        /// <summary>
        /// Keeps the exact delegate registered on Loaded so the Unloaded handler can remove it.
        /// </summary>
        private System.Windows.RoutedEventHandler _objErrorEventRoutedEventHandler;

        public EvalGroupVw()
            : base()
        {
            InitializeComponent();
            this.Unloaded += new RoutedEventHandler(ControlBase_Unloaded);
            this.Loaded += new RoutedEventHandler(ControlBase_Loaded);
        }

        private void ExceptionValidationErrorHandler(object sender, RoutedEventArgs e)
        {
            ValidationErrorEventArgs objValidGenError = e as ValidationErrorEventArgs;
            ViewModelBase<EvalGroup> objMyRegisterVM = this.DataContext as ViewModelBase<EvalGroup>;
            // Without a ViewModelBase<EvalGroup> DataContext there is no model to record errors
            // in, so the event is ignored; the same holds when the binding has no data item.
            if (objMyRegisterVM == null)
                return;
            BindingExpression objBindingExp = (BindingExpression)objValidGenError.Error.BindingInError;
            if (objBindingExp.DataItem == null)
                return;

            string strPropertyAdrress = objBindingExp.DataItem.ToString();
            string strPropertyPath = objBindingExp.ParentBinding.Path.Path;
            // The raw binding path is replaced by the view model's friendly name, which both
            // prefixes each message line and forms half of the entry key.
            strPropertyPath = objMyRegisterVM.GetPropertyFriendlyName(strPropertyPath);

            StringBuilder sbRuleErros = new StringBuilder(1024);

            if (objValidGenError.Error.RuleInError is ExceptionValidationRule)
            {
                if (objMyRegisterVM != null)
                {
                    ReadOnlyObservableCollection<ValidationError> objValidationErrors = System.Windows.Controls.Validation.GetErrors(objValidGenError.OriginalSource as DependencyObject);
                    foreach (ValidationError error in objValidationErrors)
                    {
                        if (error.RuleInError is ExceptionValidationRule)
                        {
                            sbRuleErros.AppendFormat("{0} tem erro ", strPropertyPath);
                            // Each matching error adds one line: the inner exception's message
                            // when the exception wraps another, otherwise the ErrorContent text.
                            if (error.Exception == null || error.Exception.InnerException == null)
                                sbRuleErros.AppendLine(error.ErrorContent.ToString());
                            else
                                sbRuleErros.AppendLine(error.Exception.InnerException.Message);
                        }
                    }

                    if (objValidGenError.Action == ValidationErrorEventAction.Added)
                    {
                        // The lines from all exception-rule errors on the element go into one
                        // UIValidationError.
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
            try
            {
                _objErrorEventRoutedEventHandler = new RoutedEventHandler(this.ExceptionValidationErrorHandler);
                // handledEventsToo is true so errors already marked handled by inner elements
                // still reach this handler.
                this.AddHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler, true);
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }

        private void ControlBase_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clearing the field after removal leaves it null until the next Loaded creates a
                // new delegate.
                this.RemoveHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler);
                _objErrorEventRoutedEventHandler = null;
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Método para poder capturar eventos de fechamento da janela.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ClientPA.ViewModels.EvalGroupVM objUser = this.DataContext as ClientPA.ViewModels.EvalGroupVM;
            if (objUser != null)
                if (!objUser.Closing)
                {
                    // Runs the cancel command with the CancelEventArgs as its parameter; when the
                    // view model's Closing flag is already set, the close proceeds without calling
                    // it.
                    objUser.CommandCancel.Execute(e);
                    return;
                }

        }

    }
}

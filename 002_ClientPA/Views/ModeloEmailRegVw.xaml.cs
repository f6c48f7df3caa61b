/*
 * Code-behind for a view over a Settings view model that mirrors exception-based binding errors
 * into the model's UI validation errors. The constructor hooks Loaded and Unloaded: Loaded builds
 * the Validation.ErrorEvent handler and registers it, and Unloaded unregisters that same delegate
 * held in a field. Both lifecycle handlers pass any exception to Util.ShowEventHandlerError
 * instead of letting it escape. The error handler composes a message and adds or removes a Csla
 * UIValidationError for the binding's data item and friendly property name. Window_Closing runs
 * the cancel command of a SettingsVM unless its Closing flag is set.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.IO;
using System.Windows.Shapes;
using System.Windows.Forms;
using BusinessPA.BusObjects;
using Csla;
using Csla.Wpf;
using MineRex;

namespace ClientPA.Views
{
    public partial class ModeloEmailRegVw
    {
        public ModeloEmailRegVw()
        {
            this.InitializeComponent();
                        
            this.Unloaded += new RoutedEventHandler(ControlBase_Unloaded);
            this.Loaded += new RoutedEventHandler(ControlBase_Loaded);
        }

        #region "Atributos"

        /// <summary>
        /// Keeps the registered delegate between Loaded and Unloaded; RemoveHandler needs the same
        /// instance to detach it.
        /// </summary>
        private RoutedEventHandler _objErrorEventRoutedEventHandler;

        #endregion

        #region "Eventos"

        private void ExceptionValidationErrorHandler(object sender, RoutedEventArgs e)
        {
            ValidationErrorEventArgs objValidationErrorEventArgs = (ValidationErrorEventArgs)e;
            ViewModelBase<Settings> objModel = this.DataContext as ViewModelBase<Settings>;

            BindingExpression objBindingExpression = ((BindingExpression)objValidationErrorEventArgs.Error.BindingInError);

            // Errors from a binding without a data item are dropped, since the item's string is
            // the entry key.
            if (objBindingExpression.DataItem == null)
            {
                return;
            }

            string strKey = objBindingExpression.DataItem.ToString();
            // This path is replaced by its friendly name below; that name plus the item string is
            // the key for both adding and removing.
            string strPropertyName = objBindingExpression.ParentBinding.Path.Path;

            //Buscar o nome friendly da propriedade
            strPropertyName = objModel.GetPropertyFriendlyName(strPropertyName);

            System.Text.StringBuilder strBuildMessage = new System.Text.StringBuilder(1024);

            if (objValidationErrorEventArgs.Error.RuleInError is System.Windows.Controls.ExceptionValidationRule)
            {
                if (objModel != null)
                {
                    // All errors on the originating element are read, so several exception-rule
                    // errors give several lines, e.g. "Assunto tem erro" followed by each message.
                    foreach (ValidationError objValidationError in Validation.GetErrors(objValidationErrorEventArgs.OriginalSource as DependencyObject))
                    {
                        if (objValidationError.RuleInError is ExceptionValidationRule)
                        {
                            strBuildMessage.AppendFormat("{0} tem erro ", strPropertyName);
                            // When the exception wraps an inner exception, the inner message is
                            // shown; otherwise ErrorContent is converted to text.
                            if (objValidationError.Exception == null || objValidationError.Exception.InnerException == null)
                            {
                                strBuildMessage.AppendLine(objValidationError.ErrorContent.ToString());
                            }
                            else
                            {
                                strBuildMessage.AppendLine(objValidationError.Exception.InnerException.Message);
                            }
                        }
                    }

                    // Added records the composed message; Removed deletes by key and name; any
                    // other Action value throws, which the two-member enum allows only for
                    // out-of-range values.
                    if (objValidationErrorEventArgs.Action == ValidationErrorEventAction.Added)
                    {
                        objModel.Model.AddUIValidationError(new Csla.Core.UIValidationError(strKey, strPropertyName, strBuildMessage.ToString()));
                    }
                    else if (objValidationErrorEventArgs.Action == ValidationErrorEventAction.Removed)
                    {
                        objModel.Model.RemoveUIValidationError(strKey, strPropertyName);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("Action", objValidationErrorEventArgs.Action, @"Action value was not programmed.");
                    }
                }
            }
            else
            {
                //Remover os erros antigos
                if(objValidationErrorEventArgs.Action == ValidationErrorEventAction.Added)
                {
                    // A Removed event from a rule other than ExceptionValidationRule changes
                    // nothing here.
                    objModel.Model.RemoveUIValidationError(strKey, strPropertyName);
                }
            }
        }

        private void ControlBase_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _objErrorEventRoutedEventHandler = new RoutedEventHandler(ExceptionValidationErrorHandler);
                // The true argument subscribes to Validation.ErrorEvent even when another handler
                // has already marked it handled.
                this.AddHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler, true);
            }
			catch (Exception exc)
			{
				// Exceptions raised while attaching are reported here rather than leaving the
				// Loaded handler.
				Util.ShowEventHandlerError(exc);
			}
		}

		private void ControlBase_Unloaded(object sender, RoutedEventArgs e)
		{
			try
			{
				this.RemoveHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler);
				// The reference is released until the next Loaded creates a fresh delegate.
				_objErrorEventRoutedEventHandler = null;
			}
			catch (Exception exc)
			{
				Util.ShowEventHandlerError(exc);
			}
		}

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ClientPA.ViewModels.SettingsVM objModel = this.DataContext as ClientPA.ViewModels.SettingsVM;

            if (objModel != null)
            {
                if (!objModel.Closing)
                {
                    // Runs only for a SettingsVM whose Closing flag is false, with the window's
                    // CancelEventArgs as the command parameter.
                    objModel.CommandCancel.Execute(e);                    
                }
            }
        }        

        #endregion

    }
}

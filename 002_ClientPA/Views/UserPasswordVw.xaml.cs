namespace ClientPA.Views
{
  using System;
  using System.Collections.ObjectModel;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  
  public class UserPasswordVw : System.Windows.Window, System.Windows.Markup.IComponentConnector
  {
    private RoutedEventHandler _objErrorEventRoutedEventHandler;
    internal System.Windows.Controls.Grid MainContent;
    internal MineRex.Interactions.Interactions InteractionsGeneric;
    internal MineRex.Interactions.Interactions Interactions;
    internal System.Windows.Controls.PasswordBox txtOldPassword;
    internal System.Windows.Controls.PasswordBox txtNewPassword;
    internal System.Windows.Controls.PasswordBox txtConfirmPassword;
    internal System.Windows.Controls.TextBox txtPswQuestion;
    internal System.Windows.Controls.PasswordBox txtPswAnswer;
    internal System.Windows.Controls.PasswordBox txtPswAnswerConf;
    internal System.Windows.Controls.Button btnSalvar;
    internal System.Windows.Controls.Button btnCancelar;
    internal System.Windows.Controls.TextBox txtErrors;
    internal System.Windows.Controls.Expander expErrors;
    private bool _contentLoaded;
    
    public UserPasswordVw()
    {
      this.InitializeComponent();
      this.Unloaded += new RoutedEventHandler(this.ControlBase_Unloaded);
      this.Loaded += new RoutedEventHandler(this.ControlBase_Loaded);
    }
    
    #region Event Handlers
    private void ExceptionValidationErrorHandler(object sender, RoutedEventArgs e)
    {
      ValidationErrorEventArgs validationErrorEventArgs = ((ValidationErrorEventArgs)(e));
      Csla.Wpf.ViewModelBase<BusinessPA.BusObjects.User> __view = (this.DataContext as Csla.Wpf.ViewModelBase<BusinessPA.BusObjects.User>);
      System.Windows.Data.BindingExpression __expression = ((System.Windows.Data.BindingExpression)(validationErrorEventArgs.Error.BindingInError));
      if (__expression.DataItem == null)
        return;
      string __relPropName = __expression.DataItem.ToString();
      string __propName = __expression.ParentBinding.Path.Path;
      __propName = __view.GetPropertyFriendlyName(__propName);
      System.Text.StringBuilder __message = new System.Text.StringBuilder(1024);
      if ((validationErrorEventArgs.Error.RuleInError is ExceptionValidationRule))
      {
        if ((__view != null))
        {
          ReadOnlyObservableCollection<ValidationError> __validationErrors = Validation.GetErrors(((DependencyObject)(validationErrorEventArgs.OriginalSource)));
          foreach (ValidationError validationError in __validationErrors)
          {
            if ((validationError.RuleInError is ExceptionValidationRule))
            {
              __message.AppendFormat("{0} tem erro ", __propName);
              if (((validationError.Exception == null)
                          || (validationError.Exception.InnerException == null)))
              {
                __message.AppendLine(validationError.ErrorContent.ToString());
              }
              else
              {
                __message.AppendLine(validationError.Exception.InnerException.Message);
              }
            }
          }
          if ((validationErrorEventArgs.Action == ValidationErrorEventAction.Added))
          {
            ((Csla.Core.BusinessBase)(__view.Model)).AddUIValidationError(new Csla.Core.UIValidationError(__relPropName, __propName, __message.ToString()));
          }
          else
          {
            if ((validationErrorEventArgs.Action == ValidationErrorEventAction.Removed))
            {
              ((Csla.Core.BusinessBase)(__view.Model)).RemoveUIValidationError(__relPropName, __propName);
            }
            else
            {
              throw new System.ArgumentOutOfRangeException("Action", validationErrorEventArgs.Action, "Action value was not programmed.");
            }
          }
        }
      }
      else
      {
        if ((validationErrorEventArgs.Action == ValidationErrorEventAction.Added))
        {
          ((Csla.Core.BusinessBase)(__view.Model)).RemoveUIValidationError(__relPropName, __propName);
        }
      }
    }
    
    private void ControlBase_Loaded(object sender, RoutedEventArgs e)
    {
      this._objErrorEventRoutedEventHandler = new System.Windows.RoutedEventHandler(this.ExceptionValidationErrorHandler);
      this.AddHandler(System.Windows.Controls.Validation.ErrorEvent, this._objErrorEventRoutedEventHandler, true);
    }
    
    private void ControlBase_Unloaded(object sender, RoutedEventArgs e)
    {
      this.RemoveHandler(System.Windows.Controls.Validation.ErrorEvent, this._objErrorEventRoutedEventHandler);
      this._objErrorEventRoutedEventHandler = null;
    }
    
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      ClientPA.ViewModels.UserPasswordVM viewModel = (this.DataContext as ClientPA.ViewModels.UserPasswordVM);
      if (((viewModel != null)
                  && (viewModel.Closing == false)))
      {
        viewModel.CommandCancel.Execute(e);
      }
    }
    #endregion
    
    /// <summary>
    /// InitializeComponent
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent()
    {
      if (_contentLoaded)
      {
        return;
      }
      _contentLoaded = true;
      System.Uri resourceLocater = new System.Uri("/ClientPA;component/views/userpasswordvw.xaml", System.UriKind.Relative);
      System.Windows.Application.LoadComponent(this, resourceLocater);
    }
    
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
      switch (connectionId)
      {
      case 1:
        this.Closing += new System.ComponentModel.CancelEventHandler(this.Window_Closing);
        return;
      case 2:
        this.MainContent = ((System.Windows.Controls.Grid)(target));
        return;
      case 3:
        this.InteractionsGeneric = ((MineRex.Interactions.Interactions)(target));
        return;
      case 4:
        this.Interactions = ((MineRex.Interactions.Interactions)(target));
        return;
      case 5:
        this.txtOldPassword = ((System.Windows.Controls.PasswordBox)(target));
        return;
      case 6:
        this.txtNewPassword = ((System.Windows.Controls.PasswordBox)(target));
        return;
      case 7:
        this.txtConfirmPassword = ((System.Windows.Controls.PasswordBox)(target));
        return;
      case 8:
        this.txtPswQuestion = ((System.Windows.Controls.TextBox)(target));
        return;
      case 9:
        this.txtPswAnswer = ((System.Windows.Controls.PasswordBox)(target));
        return;
      case 10:
        this.txtPswAnswerConf = ((System.Windows.Controls.PasswordBox)(target));
        return;
      case 11:
        this.btnSalvar = ((System.Windows.Controls.Button)(target));
        return;
      case 12:
        this.btnCancelar = ((System.Windows.Controls.Button)(target));
        return;
      case 13:
        this.txtErrors = ((System.Windows.Controls.TextBox)(target));
        return;
      case 14:
        this.expErrors = ((System.Windows.Controls.Expander)(target));
        return;
      }
      this._contentLoaded = true;
    }
  }
}

namespace ClientPA.Views
{
  using System;
  using System.Collections.ObjectModel;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  
  public class UnidadeAdministrativaVw : System.Windows.Window, System.Windows.Markup.IComponentConnector
  {
    private RoutedEventHandler _objErrorEventRoutedEventHandler;
    internal MineRex.Interactions.Interactions InteractionsGeneric;
    internal MineRex.Interactions.Interactions InteractionsClose;
    internal System.Windows.Controls.TextBox txtName;
    internal System.Windows.Controls.TextBox txtErrors;
    internal System.Windows.Controls.Expander expErrors;
    private bool _contentLoaded;
    
    public UnidadeAdministrativaVw()
    {
      this.InitializeComponent();
      this.Unloaded += new RoutedEventHandler(this.ControlBase_Unloaded);
      this.Loaded += new RoutedEventHandler(this.ControlBase_Loaded);
    }
    
    #region Event Handlers
    private void ExceptionValidationErrorHandler(object sender, RoutedEventArgs e)
    {
      ValidationErrorEventArgs validationErrorEventArgs = ((ValidationErrorEventArgs)(e));
      Csla.Wpf.ViewModelBase<BusinessPA.BusObjects.UnidadeAdministrativa> __view = (this.DataContext as Csla.Wpf.ViewModelBase<BusinessPA.BusObjects.UnidadeAdministrativa>);
      System.Windows.Data.BindingExpression __expression = ((System.Windows.Data.BindingExpression)(validationErrorEventArgs.Error.BindingInError));
      if ((__expression.DataItem == null))
      {
        return;
      }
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
      try
      {
        this._objErrorEventRoutedEventHandler = new System.Windows.RoutedEventHandler(this.ExceptionValidationErrorHandler);
        this.AddHandler(System.Windows.Controls.Validation.ErrorEvent, this._objErrorEventRoutedEventHandler, true);
      }
      catch (System.Exception ex)
      {
        MineRex.Util.ShowEventHandlerError(ex);
      }
    }
    
    private void ControlBase_Unloaded(object sender, RoutedEventArgs e)
    {
      try
      {
        this.RemoveHandler(System.Windows.Controls.Validation.ErrorEvent, this._objErrorEventRoutedEventHandler);
        this._objErrorEventRoutedEventHandler = null;
      }
      catch (System.Exception ex)
      {
        MineRex.Util.ShowEventHandlerError(ex);
      }
    }
    
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      ClientPA.ViewModels.UnidadeAdministrativaVM viewModel = (this.DataContext as ClientPA.ViewModels.UnidadeAdministrativaVM);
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
      System.Uri resourceLocater = new System.Uri("/ClientPA;component/views/unidadeadministrativavw.xaml", System.UriKind.Relative);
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
        this.InteractionsGeneric = ((MineRex.Interactions.Interactions)(target));
        return;
      case 3:
        this.InteractionsClose = ((MineRex.Interactions.Interactions)(target));
        return;
      case 4:
        this.txtName = ((System.Windows.Controls.TextBox)(target));
        return;
      case 5:
        this.txtErrors = ((System.Windows.Controls.TextBox)(target));
        return;
      case 6:
        this.expErrors = ((System.Windows.Controls.Expander)(target));
        return;
      }
      this._contentLoaded = true;
    }
  }
}

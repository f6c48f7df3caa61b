// Stand-in for CSLA .NET 3.x's Csla.Wpf view model base and the fork's ViewControlBase (written
// from the callers, not from CSLA's source). WPF types live only here.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Csla.Core;

namespace Csla
{
  /// <summary>Base of the program's templated views (each sets its own default style key).</summary>
  public class ViewControlBase : Control { }
}

namespace Csla.Wpf
{
  public class ErrorEventArgs : EventArgs
  {
    internal ErrorEventArgs(Exception error) { Error = error; }
    public Exception Error { get; private set; }
  }

  /// <summary>
  /// View model over a Model: an editable model is kept in an edit (BeginEdit when set, CancelEdit and
  /// BeginEdit on cancel) and saved as a copy that then becomes the Model.
  /// </summary>
  public class ViewModelBase<T> : INotifyPropertyChanged
  {
    /// <summary>The program's UI dispatcher (a plain class, not a DependencyObject, so the business layer that names
    /// view-model types loads where WPF is absent).</summary>
    public System.Windows.Threading.Dispatcher Dispatcher
    {
      get { return Application.Current != null ? Application.Current.Dispatcher : System.Windows.Threading.Dispatcher.CurrentDispatcher; }
    }

    private T _model;
    private Exception _error;

    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler<ErrorEventArgs> ErrorOccurred;

    public T Model
    {
      get { return _model; }
      set
      {
        if (ReferenceEquals(_model, value)) return;
        T old = _model;
        _model = value;
        OnModelChanged(old, value);
        OnPropertyChanged("Model");
      }
    }

    /// <summary>The exception of the last failed save, null after a good one.</summary>
    public Exception Error
    {
      get { return _error; }
      protected set
      {
        if (ReferenceEquals(_error, value)) return;
        _error = value;
        OnPropertyChanged("Error");
        if (value != null && ErrorOccurred != null) ErrorOccurred(this, new ErrorEventArgs(value));
      }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    protected virtual void OnModelChanged(T oldValue, T newValue)
    {
      var undo = newValue as ISupportUndo;
      if (undo != null) undo.BeginEdit();
    }

    /// <summary>Called after a good save, with the saved object as Model.</summary>
    protected virtual void OnSaved() { }

    /// <summary>Saves a copy of the Model with its edits applied; the saved object becomes the Model. A failure goes to Error.</summary>
    protected virtual T DoSave()
    {
      T result = Model;
      Error = null;
      try
      {
        var copy = (Core.BusinessBase)ObjectCloner.Clone(Model);
        copy.ApplyEdit();
        result = (T)copy.SaveObject();
        Model = result;
        OnSaved();
      }
      catch (Exception ex)
      {
        Error = ex;
      }
      return result;
    }

    protected virtual void DoCancel()
    {
      var undo = Model as ISupportUndo;
      if (undo == null) return;
      undo.CancelEdit();
      undo.BeginEdit();
    }

    /// <summary>The friendly name of the property a binding path (from this view model) ends at, or its last name.</summary>
    public string GetPropertyFriendlyName(string propertyPath)
    {
      string[] names = propertyPath.Split('.');
      object owner = this;
      for (int i = 0; i < names.Length - 1 && owner != null; i++)
      {
        var property = owner.GetType().GetProperties().FirstOrDefault(p => p.Name == names[i]);
        owner = property == null ? null : property.GetValue(owner, null);
      }
      IPropertyInfo info = owner == null ? null : PropertyInfoManager.Find(owner.GetType(), names[names.Length - 1]);
      return info == null ? names[names.Length - 1] : info.FriendlyName;
    }
  }
}

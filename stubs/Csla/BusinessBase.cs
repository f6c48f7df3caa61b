// Stand-in for CSLA .NET's BusinessBase (a modified 3.x fork), written from the callers, not from
// CSLA's source: managed properties, status flags, n-level undo through children, validation and
// authorization rules, save through the data portal, UI validation errors.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Csla.Core.FieldManager;

namespace Csla.Core
{
  [Serializable]
  public abstract class BusinessBase : BindableBase, IEditableBusinessObject, IUndoableObject, ISupportUndo, IChild
  {
    #region State

    private FieldDataManager _fieldManager;
    private bool _isNew = true;
    private bool _isDirty = true;
    private bool _isDeleted;
    private bool _isChild;
    private List<UndoState> _undoStates = new List<UndoState>();
    private Validation.ValidationRules _validationRules;
    [NonSerialized] private Security.AuthorizationRules _authorizationRules;
    [NonSerialized] private int _bypassCount;
    [NonSerialized] private List<UIValidationError> _uiErrors;
    [NonSerialized] private object _parent;
    [NonSerialized] private EventHandler<ChildChangedEventArgs> _childChanged;
    [NonSerialized] private EventHandler<SavedEventArgs> _saved;

    [Serializable]
    private sealed class UndoState
    {
      internal bool IsNew, IsDirty, IsDeleted;
      internal List<FieldData> Fields;
      internal object[] Values;
    }

    #endregion

    #region Managed properties

    protected FieldDataManager FieldManager
    {
      get { return _fieldManager ?? (_fieldManager = new FieldDataManager()); }
    }

    protected P GetProperty<P>(PropertyInfo<P> propertyInfo)
    {
      return ReadProperty(propertyInfo);
    }

    protected P ReadProperty<P>(PropertyInfo<P> propertyInfo)
    {
      return FieldManager.Read(propertyInfo);
    }

    /// <summary>Stores the value; outside BypassPropertyChecks a change marks dirty, checks the rules and notifies.</summary>
    protected void SetProperty<P>(PropertyInfo<P> propertyInfo, P newValue)
    {
      // As in CSLA, a string property set to null holds the empty string.
      if (typeof(P) == typeof(string) && newValue == null) newValue = (P)(object)string.Empty;
      if (_bypassCount == 0 && Equals(ReadProperty(propertyInfo), newValue)) return;
      LoadProperty(propertyInfo, newValue);
      if (_bypassCount > 0) return;
      MarkDirty(true);
      string errors = AllErrors;
      ValidationRules.CheckRules(propertyInfo.Name);
      OnPropertyChanged(propertyInfo.Name);
      if (AllErrors != errors) OnPropertyChanged("AllErrors");
    }

    /// <summary>Stores the value without marking dirty; a child object or list is adopted.</summary>
    protected void LoadProperty<P>(PropertyInfo<P> propertyInfo, P newValue)
    {
      FieldData field = FieldManager.Find(propertyInfo.Name);
      if (field == null) FieldManager.Fields.Add(field = new FieldData(propertyInfo, null));
      else if (field.IsChild) Hook((IChild)field.Value, false);
      field.Value = newValue;
      if (!field.IsChild) return;
      Hook((IChild)newValue, true);
      if (field.IsUndoable) ((IChild)newValue).CopyState(EditLevel);
    }

    /// <summary>While the returned object is not disposed, setters only store values.</summary>
    protected IDisposable BypassPropertyChecks
    {
      get { return new Bypass(this); }
    }

    private sealed class Bypass : IDisposable
    {
      private BusinessBase _target;
      internal Bypass(BusinessBase target) { _target = target; target._bypassCount++; }
      public void Dispose()
      {
        if (_target != null) _target._bypassCount--;
        _target = null;
      }
    }

    #endregion

    #region Children

    private void Hook(IChild child, bool on)
    {
      child.Parent = on ? this : null;
      var list = child as IBindingList;
      if (list != null)
      {
        if (on) list.ListChanged += Child_ListChanged;
        else list.ListChanged -= Child_ListChanged;
      }
      else if (on) ((INotifyPropertyChanged)child).PropertyChanged += Child_PropertyChanged;
      else ((INotifyPropertyChanged)child).PropertyChanged -= Child_PropertyChanged;
    }

    private void Child_ListChanged(object sender, ListChangedEventArgs e)
    {
      if (_childChanged != null) _childChanged(this, new ChildChangedEventArgs(e));
    }

    private void Child_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (_childChanged != null) _childChanged(this, new ChildChangedEventArgs(null));
    }

    /// <summary>Raised with this object as sender when a child object or list changes.</summary>
    public event EventHandler<ChildChangedEventArgs> ChildChanged
    {
      add { _childChanged += value; }
      remove { _childChanged -= value; }
    }

    object IChild.Parent
    {
      get { return _parent; }
      set { _parent = value; }
    }

    [OnDeserialized]
    private void OnDeserializedHandler(StreamingContext context)
    {
      OnDeserialized(context);
    }

    /// <summary>Re-hooks the child objects after deserialization (and so after Clone).</summary>
    protected virtual void OnDeserialized(StreamingContext context)
    {
      foreach (IChild child in FieldManager.Children(false)) Hook(child, true);
    }

    #endregion

    #region Status

    public bool IsNew { get { return _isNew; } }

    /// <summary>This object or one of its children changed.</summary>
    public bool IsDirty
    {
      get { return IsSelfDirty || FieldManager.Children(false).Any(c => c.IsDirty); }
    }

    protected bool IsSelfDirty { get { return _isDirty; } }

    internal bool IsChild { get { return _isChild; } }

    /// <summary>No broken rule, no UI validation error, all children valid.</summary>
    public bool IsValid
    {
      get
      {
        return (_validationRules == null || _validationRules.IsValid) && (_uiErrors == null || _uiErrors.Count == 0)
          && FieldManager.Children(false).All(c => c.IsValid);
      }
    }

    /// <summary>The broken rules' and the UI validation errors' messages, one a line.</summary>
    public string AllErrors
    {
      get
      {
        var errors = _validationRules == null ? new List<string>() : _validationRules.BrokenDescriptions().ToList();
        if (_uiErrors != null) errors.AddRange(_uiErrors.Select(e => e.Message));
        return string.Join(Environment.NewLine, errors);
      }
    }

    protected void MarkOld()
    {
      _isNew = false;
      MarkClean();
    }

    protected void MarkNew()
    {
      _isNew = true;
      _isDeleted = false;
      MarkDirty();
    }

    protected void MarkClean()
    {
      _isDirty = false;
      OnPropertyChanged(string.Empty);
    }

    protected void MarkDirty()
    {
      MarkDirty(false);
    }

    protected void MarkDirty(bool suppressEvent)
    {
      _isDirty = true;
      if (!suppressEvent) OnPropertyChanged(string.Empty);
    }

    protected void MarkAsChild()
    {
      _isChild = true;
    }

    void IChild.MarkAsChild() { MarkAsChild(); }

    /// <summary>The data portal's marking: new (and dirty) before create, old and clean after fetch.</summary>
    internal void MarkPortal(bool isNew)
    {
      if (isNew) MarkNew();
      else MarkOld();
    }

    internal void MarkDeleted()
    {
      _isDeleted = true;
      MarkDirty(true);
    }

    public virtual object GetIdValue()
    {
      return null;
    }

    public override string ToString()
    {
      object id = GetIdValue();
      return id == null ? base.ToString() : id.ToString();
    }

    #endregion

    #region N-level undo

    public int EditLevel { get { return _undoStates.Count; } }

    public void BeginEdit()
    {
      CopyState(EditLevel + 1);
    }

    public void CancelEdit()
    {
      if (EditLevel > 0) UndoChanges(EditLevel - 1);
    }

    public void ApplyEdit()
    {
      if (EditLevel > 0) AcceptChanges(EditLevel - 1);
    }

    /// <summary>Accepts all edit levels when allLevels, one otherwise; the state stays as it is.</summary>
    public void ApplyEdit(bool allLevels)
    {
      if (allLevels) AcceptChanges(0);
      else ApplyEdit();
    }

    private static readonly ConcurrentDictionary<Type, FieldInfo[]> _undoableFields = new ConcurrentDictionary<Type, FieldInfo[]>();

    // the program's own serializable fields (not [NotUndoable], not events) take part in undo
    private static FieldInfo[] UndoableFields(Type type)
    {
      return _undoableFields.GetOrAdd(type, t =>
      {
        var fields = new List<FieldInfo>();
        for (; t.Assembly != typeof(BusinessBase).Assembly; t = t.BaseType)
          foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            if (!f.IsNotSerialized && !f.IsDefined(typeof(NotUndoableAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
              fields.Add(f);
        return fields.ToArray();
      });
    }

    void IChild.CopyState(int level) { CopyState(level); }

    private void CopyState(int level)
    {
      while (EditLevel < level)
      {
        FieldInfo[] extra = UndoableFields(GetType());
        _undoStates.Add(new UndoState
        {
          IsNew = _isNew,
          IsDirty = _isDirty,
          IsDeleted = _isDeleted,
          Fields = FieldManager.Fields.Where(f => f.IsUndoable).Select(f => new FieldData(f.Info, f.Value)).ToList(),
          Values = extra.Select(f => f.GetValue(this)).ToArray()
        });
        foreach (IChild child in FieldManager.Children(true)) child.CopyState(EditLevel);
      }
    }

    void IChild.UndoChanges(int level) { UndoChanges(level); }

    private void UndoChanges(int level)
    {
      if (EditLevel <= level) return;
      while (EditLevel > level)
      {
        UndoState state = _undoStates[EditLevel - 1];
        _undoStates.RemoveAt(EditLevel - 1);
        foreach (IChild child in FieldManager.Children(false)) Hook(child, false);
        FieldManager.Fields.RemoveAll(f => f.IsUndoable);
        FieldManager.Fields.AddRange(state.Fields);
        foreach (IChild child in FieldManager.Children(false)) Hook(child, true);
        _isNew = state.IsNew;
        _isDirty = state.IsDirty;
        _isDeleted = state.IsDeleted;
        FieldInfo[] extra = UndoableFields(GetType());
        for (int i = 0; i < extra.Length; i++) extra[i].SetValue(this, state.Values[i]);
        foreach (IChild child in FieldManager.Children(true)) child.UndoChanges(EditLevel);
      }
      OnPropertyChanged(string.Empty);
    }

    void IChild.AcceptChanges(int level) { AcceptChanges(level); }

    private void AcceptChanges(int level)
    {
      while (EditLevel > level)
      {
        _undoStates.RemoveAt(EditLevel - 1);
        foreach (IChild child in FieldManager.Children(true)) child.AcceptChanges(EditLevel);
      }
    }

    #endregion

    #region Rules

    protected Validation.ValidationRules ValidationRules
    {
      get
      {
        if (_validationRules == null) _validationRules = new Validation.ValidationRules();
        if (_validationRules.Target == null)
        {
          _validationRules.Target = this;
          AddBusinessRules();
        }
        return _validationRules;
      }
    }

    /// <summary>Registers the validation rules of this object (once per instance, also after Clone).</summary>
    protected virtual void AddBusinessRules() { }

    protected Security.AuthorizationRules AuthorizationRules
    {
      get
      {
        if (_authorizationRules == null)
        {
          _authorizationRules = new Security.AuthorizationRules(GetType());
          AddAuthorizationRules();
        }
        return _authorizationRules;
      }
    }

    /// <summary>Registers the type's method rules; the rules are shared by the type.</summary>
    protected virtual void AddAuthorizationRules() { }

    public bool CanExecuteMethod(string methodName)
    {
      return AuthorizationRules.CanExecute(methodName);
    }

    public void AddUIValidationError(UIValidationError error)
    {
      if (_uiErrors == null) _uiErrors = new List<UIValidationError>();
      _uiErrors.RemoveAll(e => e.Source == error.Source && e.Property == error.Property);
      _uiErrors.Add(error);
      OnPropertyChanged("AllErrors");
    }

    public void RemoveUIValidationError(string source, string property)
    {
      if (_uiErrors != null && _uiErrors.RemoveAll(e => e.Source == source && e.Property == property) > 0)
        OnPropertyChanged("AllErrors");
    }

    #endregion

    #region Saving

    public event EventHandler<SavedEventArgs> Saved
    {
      add { _saved += value; }
      remove { _saved -= value; }
    }

    internal void OnSaved(object newObject)
    {
      if (_saved != null) _saved(this, new SavedEventArgs(newObject));
    }

    /// <summary>Calls the (possibly overridden) Save of the concrete type.</summary>
    internal abstract object SaveObject();

    /// <summary>
    /// A child asks its root (the first object up its parents not marked as child) to save: all edit
    /// levels of the root are accepted and the root saved; a failure is handed back in e.Exception.
    /// </summary>
    public void RaiseChildSaveRequired(ChildSaveRequiredEventArgs e)
    {
      IChild root = this;
      while (root.Parent != null && !(root is BusinessBase && !((BusinessBase)root).IsChild)) root = (IChild)root.Parent;
      try
      {
        ((BusinessBase)root).ApplyEdit(true);
        ((BusinessBase)root).SaveObject();
      }
      catch (Exception ex)
      {
        e.Exception = ex;
      }
    }

    void IChild.UpdateChild(object[] parameters) { Update(parameters); }

    /// <summary>Deletes, inserts or updates a dirty object: a root (parameters null) through DataPortal_XYZ, a child through Child_XYZ.</summary>
    internal void Update(object[] parameters)
    {
      if (!IsDirty) return;
      string prefix = parameters == null ? "DataPortal_" : "Child_";
      if (_isDeleted)
      {
        if (!_isNew) DataPortal.Invoke(this, prefix + "DeleteSelf", parameters);
        MarkNew();
      }
      else
      {
        DataPortal.Invoke(this, prefix + (_isNew ? "Insert" : "Update"), parameters);
        MarkOld();
      }
    }

    #endregion

    #region Data portal methods

    internal static NotSupportedException NotImplemented(object target, string method)
    {
      return new NotSupportedException(method + " não foi implementado em " + target.GetType().Name + ".");
    }

    protected virtual void DataPortal_Create()
    {
      ValidationRules.CheckRules();
    }

    protected virtual void DataPortal_Fetch(object criteria) { throw NotImplemented(this, "DataPortal_Fetch"); }
    protected virtual void DataPortal_Insert() { throw NotImplemented(this, "DataPortal_Insert"); }
    protected virtual void DataPortal_Update() { throw NotImplemented(this, "DataPortal_Update"); }
    protected virtual void DataPortal_DeleteSelf() { throw NotImplemented(this, "DataPortal_DeleteSelf"); }
    protected virtual void DataPortal_Delete(object criteria) { throw NotImplemented(this, "DataPortal_Delete"); }

    #endregion
  }
}

namespace Csla
{
  /// <summary>Root or child business object of type T.</summary>
  [Serializable]
  public abstract class BusinessBase<T> : Core.BusinessBase where T : BusinessBase<T>
  {
    protected static PropertyInfo<P> RegisterProperty<P>(PropertyInfo<P> info)
    {
      return Core.PropertyInfoManager.Register(typeof(T), info);
    }

    /// <summary>Saves a copy through the data portal (insert when new, update when dirty) and returns it; raises Saved.</summary>
    public virtual T Save()
    {
      if (IsChild) throw new NotSupportedException("Um objeto filho não pode ser salvo diretamente; salve o objeto pai.");
      if (!IsValid) throw new InvalidOperationException("O objeto não é válido e não pode ser salvo." + Environment.NewLine + AllErrors);
      T result = IsDirty ? (T)DataPortal.Update(this) : (T)this;
      OnSaved(result);
      return result;
    }

    /// <summary>With forceUpdate a new object is saved as an update.</summary>
    public T Save(bool forceUpdate)
    {
      if (forceUpdate && IsNew)
      {
        MarkOld();
        MarkDirty(true);
      }
      return Save();
    }

    internal override object SaveObject()
    {
      return Save();
    }

    /// <summary>A deep copy (children, deleted items, undo states; no event subscriptions).</summary>
    public T Clone()
    {
      return (T)Core.ObjectCloner.Clone(this);
    }
  }

  /// <summary>Read-only object: properties are loaded, not set.</summary>
  [Serializable]
  public abstract class ReadOnlyBase<T> : ICloneable where T : ReadOnlyBase<T>
  {
    private Core.FieldManager.FieldDataManager _fieldManager = new Core.FieldManager.FieldDataManager();

    protected static PropertyInfo<P> RegisterProperty<P>(PropertyInfo<P> info)
    {
      return Core.PropertyInfoManager.Register(typeof(T), info);
    }

    protected P GetProperty<P>(PropertyInfo<P> propertyInfo)
    {
      return _fieldManager.Read(propertyInfo);
    }

    protected void LoadProperty<P>(PropertyInfo<P> propertyInfo, P newValue)
    {
      Core.FieldManager.FieldData field = _fieldManager.Find(propertyInfo.Name);
      if (field == null) _fieldManager.Fields.Add(new Core.FieldManager.FieldData(propertyInfo, newValue));
      else field.Value = newValue;
    }

    protected virtual void DataPortal_Fetch(object criteria) { throw Core.BusinessBase.NotImplemented(this, "DataPortal_Fetch"); }

    object ICloneable.Clone()
    {
      return Core.ObjectCloner.Clone(this);
    }
  }

  /// <summary>A command run in process by DataPortal.Execute.</summary>
  [Serializable]
  public abstract class CommandBase : Core.IBusinessObject
  {
    protected virtual void DataPortal_Execute() { throw Core.BusinessBase.NotImplemented(this, "DataPortal_Execute"); }
  }
}

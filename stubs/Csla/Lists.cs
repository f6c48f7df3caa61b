// Stand-in for CSLA .NET 3.x's list bases (written from the callers, not from CSLA's source):
// editable child lists with deleted items and n-level undo, read-only lists, root lists.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Csla.Core;

namespace Csla
{
  /// <summary>A list of child objects: removed old items are kept to be deleted on save.</summary>
  [Serializable]
  public abstract class BusinessListBase<T, C> : BindingList<C>, IUndoableObject, IChild
    where T : BusinessListBase<T, C>
    where C : Core.BusinessBase
  {
    protected bool _isChild;
    private List<C> _deleted = new List<C>();
    private List<ListState> _undoStates = new List<ListState>();
    [NonSerialized] private object _parent;

    [Serializable]
    private sealed class ListState
    {
      internal C[] Items, Deleted;
    }

    protected void MarkAsChild()
    {
      _isChild = true;
    }

    void IChild.MarkAsChild() { MarkAsChild(); }

    object IChild.Parent
    {
      get { return _parent; }
      set { _parent = value; }
    }

    /// <summary>The object the list is a child of (null for a root list).</summary>
    protected object Parent
    {
      get { return _parent; }
    }

    private IEnumerable<IChild> AllItems { get { return this.Concat(_deleted).Cast<IChild>(); } }

    bool IChild.IsDirty { get { return _deleted.Count > 0 || this.Any(i => i.IsDirty); } }

    bool IChild.IsValid { get { return this.All(i => i.IsValid); } }

    /// <summary>A deep copy with the deleted items and undo states.</summary>
    public T Clone()
    {
      return (T)ObjectCloner.Clone(this);
    }

    /// <summary>Adopts the item: parent link and the list's edit level.</summary>
    protected override void InsertItem(int index, C item)
    {
      ((IChild)item).Parent = this;
      ((IChild)item).CopyState(EditLevel);
      base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
      C item = this[index];
      if (!item.IsNew)
      {
        item.MarkDeleted();
        _deleted.Add(item);
      }
      base.RemoveItem(index);
    }

    /// <summary>A new child from the data portal, handed to AddingNew before it is added.</summary>
    protected override object AddNewCore()
    {
      C item = DataPortal.CreateChild<C>();
      OnAddingNew(new AddingNewEventArgs(item));
      Add(item);
      return item;
    }

    [OnDeserialized]
    private void OnDeserializedHandler(StreamingContext context)
    {
      foreach (IChild item in AllItems) item.Parent = this;
    }

    #region N-level undo

    private int EditLevel { get { return _undoStates.Count; } }

    int IUndoableObject.EditLevel { get { return EditLevel; } }

    public void CancelEdit()
    {
      if (_isChild) throw new NotSupportedException("CancelEdit não é permitido em uma lista filha; use o do objeto pai.");
      if (EditLevel > 0) ((IChild)this).UndoChanges(EditLevel - 1);
    }

    void IChild.CopyState(int level)
    {
      while (EditLevel < level)
      {
        _undoStates.Add(new ListState { Items = this.ToArray(), Deleted = _deleted.ToArray() });
        foreach (IChild item in AllItems) item.CopyState(EditLevel);
      }
    }

    /// <summary>Restores the membership (added items go, removed ones come back) and the items' values.</summary>
    void IChild.UndoChanges(int level)
    {
      if (EditLevel <= level) return;
      bool raise = RaiseListChangedEvents;
      RaiseListChangedEvents = false;
      while (EditLevel > level)
      {
        ListState state = _undoStates[EditLevel - 1];
        _undoStates.RemoveAt(EditLevel - 1);
        ClearItems();
        for (int i = 0; i < state.Items.Length; i++) base.InsertItem(i, state.Items[i]);
        _deleted = new List<C>(state.Deleted);
        foreach (IChild item in AllItems)
        {
          item.Parent = this;
          item.UndoChanges(EditLevel);
        }
      }
      RaiseListChangedEvents = raise;
      ResetBindings();
    }

    void IChild.AcceptChanges(int level)
    {
      while (EditLevel > level)
      {
        _undoStates.RemoveAt(EditLevel - 1);
        foreach (IChild item in AllItems) item.AcceptChanges(EditLevel);
      }
    }

    #endregion

    /// <summary>Deletes the removed items, then inserts or updates the dirty ones.</summary>
    void IChild.UpdateChild(object[] parameters)
    {
      foreach (C item in _deleted) item.Update(parameters);
      _deleted.Clear();
      foreach (C item in this) item.Update(parameters);
    }

    protected virtual void DataPortal_Fetch(object criteria) { throw Core.BusinessBase.NotImplemented(this, "DataPortal_Fetch"); }
  }

  /// <summary>A list that refuses changes while IsReadOnly.</summary>
  [Serializable]
  public abstract class ReadOnlyListBase<T, C> : BindingList<C> where T : ReadOnlyListBase<T, C>
  {
    public bool IsReadOnly { get; protected set; } = true;

    private void CheckWritable()
    {
      if (IsReadOnly) throw new NotSupportedException("A lista é somente leitura.");
    }

    protected override void InsertItem(int index, C item)
    {
      CheckWritable();
      base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
      CheckWritable();
      base.RemoveItem(index);
    }

    protected virtual void DataPortal_Fetch(object criteria) { throw Core.BusinessBase.NotImplemented(this, "DataPortal_Fetch"); }
  }

  /// <summary>A list of root objects, each edited and saved on its own.</summary>
  [Serializable]
  public abstract class EditableRootListBase<T> : BindingList<T> where T : Core.BusinessBase
  {
    /// <summary>
    /// This stub has only the fetch hook; CSLA's EditableRootListBase also saves each item by
    /// itself and deletes an item when it is removed.
    /// </summary>
    protected virtual void DataPortal_Fetch(object criteria) { throw Core.BusinessBase.NotImplemented(this, "DataPortal_Fetch"); }
  }
}

// Stand-in for CSLA .NET's small core types (written from the callers, not from CSLA's source):
// property infos, criteria, attributes, event args and the interfaces the program casts to.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Csla
{
  [Flags]
  public enum RelationshipTypes
  {
    None = 0,
    /// <summary>A child object or list: hooked, undone and saved with its parent.</summary>
    Child = 1,
    LazyLoad = 2,
    /// <summary>Holds root objects that the parent neither undoes nor saves.</summary>
    PrivateField = 4,
    /// <summary>Left out of n-level undo.</summary>
    NotUndoable = 8
  }

  [Serializable]
  public class PropertyInfo<T> : Core.IPropertyInfo
  {
    // As in CSLA, a string property registered without a default value defaults to the empty string.
    static T NoDefault { get { return typeof(T) == typeof(string) ? (T)(object)string.Empty : default(T); } }
    public PropertyInfo(string name) : this(name, null, NoDefault, RelationshipTypes.None) { }
    public PropertyInfo(string name, string friendlyName) : this(name, friendlyName, NoDefault, RelationshipTypes.None) { }
    public PropertyInfo(string name, string friendlyName, T defaultValue) : this(name, friendlyName, defaultValue, RelationshipTypes.None) { }
    public PropertyInfo(string name, string friendlyName, RelationshipTypes relationship) : this(name, friendlyName, NoDefault, relationship) { }
    public PropertyInfo(string name, string friendlyName, T defaultValue, RelationshipTypes relationship)
    {
      Name = name;
      FriendlyName = string.IsNullOrEmpty(friendlyName) ? name : friendlyName;
      DefaultValue = defaultValue;
      RelationshipType = relationship;
    }

    public string Name { get; private set; }
    public string FriendlyName { get; private set; }
    public T DefaultValue { get; private set; }
    public RelationshipTypes RelationshipType { get; private set; }
    object Core.IPropertyInfo.DefaultValue { get { return DefaultValue; } }
  }

  /// <summary>Criteria holding one value; B is the business type the criteria is for.</summary>
  [Serializable]
  public class SingleCriteria<B, C> : Core.ICriteria
  {
    public SingleCriteria(C value) { Value = value; }
    public C Value { get; private set; }
    Type Core.ICriteria.ObjectType { get { return typeof(B); } }
  }

  /// <summary>Accepted for compatibility: the data portal always runs in process.</summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class RunLocalAttribute : Attribute { }

  /// <summary>Marks a field that n-level undo leaves alone.</summary>
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class NotUndoableAttribute : Attribute { }
}

namespace Csla.Core
{
  public interface IPropertyInfo
  {
    string Name { get; }
    string FriendlyName { get; }
    object DefaultValue { get; }
    RelationshipTypes RelationshipType { get; }
  }

  internal interface ICriteria { Type ObjectType { get; } }

  public interface IBusinessObject { }

  public interface IEditableBusinessObject : IBusinessObject { }

  public interface IUndoableObject : IBusinessObject
  {
    int EditLevel { get; }
  }

  public interface ISupportUndo
  {
    void BeginEdit();
    void CancelEdit();
  }

  /// <summary>What a parent needs of a child object or list: undo, status, saving, parent link.</summary>
  internal interface IChild
  {
    object Parent { get; set; }
    void MarkAsChild();
    bool IsDirty { get; }
    bool IsValid { get; }
    void CopyState(int level);
    void UndoChanges(int level);
    void AcceptChanges(int level);
    void UpdateChild(object[] parameters);
  }

  public class SavedEventArgs : EventArgs
  {
    internal SavedEventArgs(object newObject) { NewObject = newObject; }
    public object NewObject { get; private set; }
  }

  public class ChildChangedEventArgs : EventArgs
  {
    internal ChildChangedEventArgs(ListChangedEventArgs listChangedArgs) { ListChangedArgs = listChangedArgs; }
    /// <summary>The child list's change, or null when a child object changed.</summary>
    public ListChangedEventArgs ListChangedArgs { get; private set; }
  }

  /// <summary>Asks the root object to save (see BusinessBase.RaiseChildSaveRequired).</summary>
  public class ChildSaveRequiredEventArgs : EventArgs
  {
    /// <summary>The exception of a failed save, null on success.</summary>
    public Exception Exception { get; set; }
  }

  /// <summary>A binding error of the view (a value that did not convert) that makes the object invalid.</summary>
  public class UIValidationError
  {
    internal readonly string Source, Property, Message;

    public UIValidationError(string source, string property, string message)
    {
      Source = source;
      Property = property;
      Message = message;
    }
  }

  [Serializable]
  public class MobileList<T> : List<T>
  {
    public MobileList(IEnumerable<T> collection) : base(collection) { }
  }

  /// <summary>Raises PropertyChanged; the event is not serialized.</summary>
  [Serializable]
  public abstract class BindableBase : INotifyPropertyChanged
  {
    [NonSerialized]
    private PropertyChangedEventHandler _propertyChanged;

    public event PropertyChangedEventHandler PropertyChanged
    {
      add { _propertyChanged += value; }
      remove { _propertyChanged -= value; }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
      if (_propertyChanged != null) _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
  }

  /// <summary>The properties registered per type (for their friendly names).</summary>
  internal static class PropertyInfoManager
  {
    private static readonly Dictionary<Type, List<IPropertyInfo>> _properties = new Dictionary<Type, List<IPropertyInfo>>();

    internal static PropertyInfo<P> Register<P>(Type type, PropertyInfo<P> info)
    {
      lock (_properties)
      {
        if (!_properties.TryGetValue(type, out List<IPropertyInfo> list)) _properties[type] = list = new List<IPropertyInfo>();
        list.Add(info);
      }
      return info;
    }

    internal static IPropertyInfo Find(Type type, string name)
    {
      lock (_properties)
        for (; type != null; type = type.BaseType)
          if (_properties.TryGetValue(type, out List<IPropertyInfo> list))
            foreach (IPropertyInfo info in list)
              if (info.Name == name) return info;
      return null;
    }
  }

  /// <summary>Deep copy through the binary formatter (the clone gets its OnDeserialized calls).</summary>
  internal static class ObjectCloner
  {
    internal static object Clone(object obj)
    {
      var formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.Clone));
      using (var buffer = new MemoryStream())
      {
        formatter.Serialize(buffer, obj);
        buffer.Position = 0;
        return formatter.Deserialize(buffer);
      }
    }
  }
}

namespace Csla.Core.FieldManager
{
  [Serializable]
  internal sealed class FieldData
  {
    internal readonly IPropertyInfo Info;
    internal object Value;
    internal FieldData(IPropertyInfo info, object value) { Info = info; Value = value; }
    internal bool IsChild { get { return (Info.RelationshipType & RelationshipTypes.Child) != 0 && Value is IChild; } }
    internal bool IsUndoable { get { return (Info.RelationshipType & RelationshipTypes.NotUndoable) == 0; } }
  }

  /// <summary>The managed property values of one object.</summary>
  [Serializable]
  public class FieldDataManager
  {
    internal List<FieldData> Fields = new List<FieldData>();

    internal FieldDataManager() { }

    internal FieldData Find(string name)
    {
      foreach (var f in Fields) if (f.Info.Name == name) return f;
      return null;
    }

    internal P Read<P>(PropertyInfo<P> propertyInfo)
    {
      FieldData field = Find(propertyInfo.Name);
      return field == null ? propertyInfo.DefaultValue : (P)field.Value;
    }

    internal IEnumerable<IChild> Children(bool undoable)
    {
      foreach (var f in Fields)
        if (f.IsChild && (!undoable || f.IsUndoable)) yield return (IChild)f.Value;
    }

    /// <summary>True once the property was set or loaded (even to null).</summary>
    public bool FieldExists(IPropertyInfo propertyInfo)
    {
      return Find(propertyInfo.Name) != null;
    }

    /// <summary>Saves the child objects and lists: deletes, inserts and updates through their Child_XYZ methods.</summary>
    public void UpdateChildren(params object[] parameters)
    {
      foreach (var child in Children(false)) child.UpdateChild(parameters);
    }
  }
}

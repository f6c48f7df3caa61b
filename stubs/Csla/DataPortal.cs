// Stand-in for CSLA .NET 3.x's data portal and ApplicationContext (written from the callers, not
// from CSLA's source): everything runs in process; the DataPortal_XYZ / Child_XYZ method that fits
// is found by name and number of parameters, whatever its accessibility.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;

namespace Csla
{
  public static class DataPortal
  {
    private static T New<T>(bool asChild)
    {
      var obj = (T)Activator.CreateInstance(typeof(T), true);
      if (asChild) ((Core.IChild)obj).MarkAsChild();
      return obj;
    }

    private static void Mark(object obj, bool isNew)
    {
      (obj as Core.BusinessBase)?.MarkPortal(isNew);
    }

    // old before the fetch (a fetch that finds nothing may mark the object new), clean after it unless it did
    private static void Fetched(object obj)
    {
      var bo = obj as Core.BusinessBase;
      if (bo != null && !bo.IsNew) bo.MarkPortal(false);
    }

    private static MethodInfo Find(Type type, string name, int parameterCount)
    {
      for (; type != null; type = type.BaseType)
        foreach (MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          if (m.Name == name && m.GetParameters().Length == parameterCount) return m;
      return null;
    }

    // calls name(args) if the object has it; exceptions reach the caller unwrapped
    private static bool Call(object target, string name, object[] args)
    {
      MethodInfo method = Find(target.GetType(), name, args.Length);
      if (method == null) return false;
      method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
      return true;
    }

    /// <summary>name(object[] parameters) if declared so, else name() (when parameters is null, name() only); a missing method is skipped.</summary>
    internal static void Invoke(object target, string name, object[] parameters)
    {
      if (parameters == null || !Call(target, name, new object[] { parameters })) Call(target, name, new object[0]);
    }

    /// <summary>A new object (marked new and dirty) initialized by its DataPortal_Create().</summary>
    public static T Create<T>()
    {
      T obj = New<T>(false);
      Mark(obj, true);
      Call(obj, "DataPortal_Create", new object[0]);
      return obj;
    }

    /// <summary>As Create, with the type's DataPortal_Create(criteria), or DataPortal_Create() if it has none.</summary>
    public static T Create<T>(object criteria)
    {
      T obj = New<T>(false);
      Mark(obj, true);
      if (!Call(obj, "DataPortal_Create", new object[] { criteria })) Call(obj, "DataPortal_Create", new object[0]);
      return obj;
    }

    /// <summary>An object loaded by its DataPortal_Fetch(criteria), criteria passed as given; then old and clean.</summary>
    public static T Fetch<T>(object criteria)
    {
      T obj = New<T>(false);
      Mark(obj, false);
      Call(obj, "DataPortal_Fetch", new object[] { criteria });
      Fetched(obj);
      return obj;
    }

    /// <summary>Deletes through DataPortal_Delete(criteria) of the type the criteria names.</summary>
    public static void Delete(object criteria)
    {
      Delete(((Core.ICriteria)criteria).ObjectType, criteria);
    }

    public static void Delete<T>(object criteria)
    {
      Delete(typeof(T), criteria);
    }

    private static void Delete(Type type, object criteria)
    {
      Call(Activator.CreateInstance(type, true), "DataPortal_Delete", new object[] { criteria });
    }

    /// <summary>Runs the command's DataPortal_Execute() and returns the same command.</summary>
    public static T Execute<T>(T command)
    {
      Call(command, "DataPortal_Execute", new object[0]);
      return command;
    }

    /// <summary>A new child (new, dirty) initialized by Child_Create(parameters) if it has one.</summary>
    public static T CreateChild<T>(params object[] parameters)
    {
      T obj = New<T>(true);
      Mark(obj, true);
      Invoke(obj, "Child_Create", parameters);
      return obj;
    }

    /// <summary>A child loaded by Child_Fetch(parameters); then old and clean.</summary>
    public static T FetchChild<T>(params object[] parameters)
    {
      T obj = New<T>(true);
      Mark(obj, false);
      Invoke(obj, "Child_Fetch", parameters);
      Fetched(obj);
      return obj;
    }

    /// <summary>Saves a copy of the root object and returns it (the original stays as it was).</summary>
    internal static object Update(Core.BusinessBase obj)
    {
      var copy = (Core.BusinessBase)Core.ObjectCloner.Clone(obj);
      copy.Update(null);
      return copy;
    }
  }

  public static class ApplicationContext
  {
    private static IPrincipal _user = new GenericPrincipal(new GenericIdentity(string.Empty), new string[0]);
    [ThreadStatic] private static Dictionary<string, object> _localContext;

    /// <summary>The current user, for the whole (desktop) process.</summary>
    public static IPrincipal User
    {
      get { return _user; }
      set { _user = value; }
    }

    public static string AuthenticationType { get { return "Csla"; } }

    /// <summary>Values kept for the current thread (the shared transaction managers).</summary>
    public static Dictionary<string, object> LocalContext
    {
      get { return _localContext ?? (_localContext = new Dictionary<string, object>()); }
    }
  }
}

// Stand-in for the weak-event helpers of the CSLA fork (Csla.WeakEvents, Csla.Extensions), written
// from the callers: a handler that holds its target weakly and unregisters itself once it is gone.
using System;
using System.Reflection;
using Csla.WeakEvents;

namespace Csla.WeakEvents
{
  public delegate void UnregisterCallback<E>(EventHandler<E> eventHandler) where E : EventArgs;

  public interface IWeakEventHandler<E> where E : EventArgs
  {
    MethodInfo TargetHandler { get; }
    object OriginalTarget { get; }
  }

  internal sealed class WeakEventHandler<E> : IWeakEventHandler<E> where E : EventArgs
  {
    private readonly WeakReference _target;
    private readonly MethodInfo _method;
    private UnregisterCallback<E> _unregister;
    internal readonly EventHandler<E> Handler;

    internal WeakEventHandler(EventHandler<E> eventHandler, UnregisterCallback<E> unregister)
    {
      _target = new WeakReference(eventHandler.Target);
      _method = eventHandler.Method;
      _unregister = unregister;
      Handler = Invoke;
    }

    public MethodInfo TargetHandler { get { return _method; } }
    public object OriginalTarget { get { return _target.Target; } }

    private void Invoke(object sender, E e)
    {
      object target = _target.Target;
      if (target != null)
        _method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, new object[] { sender, e }, null);
      else if (_unregister != null)
      {
        _unregister(Handler);
        _unregister = null;
      }
    }
  }
}

namespace Csla.Extensions
{
  public static class EventHandlerUtils
  {
    /// <summary>A handler whose Target is an IWeakEventHandler holding the original target weakly.</summary>
    public static EventHandler<E> MakeWeak<E>(this EventHandler<E> eventHandler, UnregisterCallback<E> unregisterAction)
      where E : EventArgs
    {
      return new WeakEventHandler<E>(eventHandler, unregisterAction).Handler;
    }
  }
}

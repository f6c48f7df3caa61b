using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace MineRex
{
  /// <summary>`using (new WpfHourGlass())` shows the wait cursor while
  /// the block runs. The argument (always null in the code) is an element whose own cursor changes; null means the
  /// whole application. Without an application object (tests) it does nothing, and its constructor names no WPF type.</summary>
  public sealed class WpfHourGlass : IDisposable
  {
    object m_Element, m_Previous;
    bool m_Set;

    public WpfHourGlass() : this(null)
    { }

    public WpfHourGlass(object element)
    {
      m_Element = element;
      if (Util.HasApp)
        Set();
    }

    /// <summary>
    /// NoInlining keeps Mouse and Cursors out of the constructor's compiled code, so they are never
    /// loaded when there is no application.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Set()
    {
      FrameworkElement fe = m_Element as FrameworkElement;
      // The previous cursor is saved so that nesting works: the inner block restores Wait and the
      // outer restores the original.
      m_Previous = fe != null ? fe.Cursor : Mouse.OverrideCursor;
      if (fe != null)
        fe.Cursor = Cursors.Wait;
      else
        Mouse.OverrideCursor = Cursors.Wait;
      m_Set = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Restore()
    {
      FrameworkElement fe = m_Element as FrameworkElement;
      if (fe != null)
        fe.Cursor = (Cursor)m_Previous;
      else
        Mouse.OverrideCursor = (Cursor)m_Previous;
      m_Set = false;
    }

    public void Dispose()
    {
      // Restore runs only after Set, so a second Dispose does nothing, and neither does one made
      // without an application.
      if (m_Set)
        Restore();
    }
  }
}

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MineRex.Interactions
{
  /// <summary>MineRex.Interactions.Interactions: the element views place in their XAML, and the host of the view
  /// models' interaction requests (see InteractionRequest). Raise is synchronous and modal:
  /// the view is made from its type, gets the view model as DataContext and the caption as title, is owned by the owner
  /// view model's window, and closes when its view model raises CloseNotification. A control view gets a host window.
  /// The element (collapsed) tells the host which window shows its DataContext, for view models shown inside controls.</summary>
  public class Interactions : FrameworkElement
  {
    /// <summary>
    /// Keys are held weakly, so registering does not keep a view model or its window alive.
    /// </summary>
    static readonly ConditionalWeakTable<object, Window> s_Windows = new ConditionalWeakTable<object, Window>();

    public Interactions()
    {
      Visibility = Visibility.Collapsed;
      // The window is only known once the element is in a loaded tree; a later DataContext change
      // registers again.
      Loaded += delegate { Register(); };
      DataContextChanged += delegate { Register(); };
    }

    void Register()
    {
      Window w = Window.GetWindow(this);
      if (w != null && DataContext != null)
        s_Windows.AddOrUpdate(DataContext, w);
    }

    /// <summary>The window that shows a view model: the one registered for it, or one whose DataContext it is.</summary>
    static Window WindowOf(object viewModel)
    {
      Window w;
      if (viewModel == null || Application.Current == null)
        return null;
      // A window without a PresentationSource is closed or not shown, so the search below is used
      // instead.
      if (s_Windows.TryGetValue(viewModel, out w) && PresentationSource.FromVisual(w) != null)
        return w;
      return Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.DataContext == viewModel);
    }

    internal static void ShowView(GenericInteractionRequestEventArgs e, object raiser)
    {
      object view = Activator.CreateInstance(e.ViewType);
      // A control view gets a host window that sizes to it and stays out of the taskbar.
      Window w = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight, ShowInTaskbar = false };
      w.DataContext = e.ViewModel;
      if (!string.IsNullOrEmpty(e.Caption))
        w.Title = e.Caption;
      // The owner is the owner view model's window, then the raiser's, then the active window
      // unless ApplicationModal.
      Window owner = WindowOf(e.OwnerViewModel) ?? WindowOf(raiser) ?? (e.Modality == ModalityType.ApplicationModal ? null : Util.ActiveWindow());
      // A window cannot own itself, and only a visible window is made owner; otherwise the dialog
      // centres on the screen.
      if (owner != null && owner != w && owner.IsVisible)
      {
        w.Owner = owner;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      }
      else
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
      if (e.RequestType == InteractionRequestType.Maximize)
        w.WindowState = WindowState.Maximized;
      // The window is registered before ShowDialog, so a CloseNotification raised inside the
      // dialog finds it.
      s_Windows.AddOrUpdate(e.ViewModel, w);
      // This blocks until the dialog closes, so Raise returns only when Result and Response are
      // final.
      w.ShowDialog();
    }

    internal static void CloseView(object viewModel)
    {
      Window w = WindowOf(viewModel);
      // Closing a view model that has no window does nothing.
      if (w != null)
        w.Close();
    }
  }
}

using MineRex.Interactions;

namespace MineRex.ViewModels
{
  /// <summary>The base of the client's view models over a CSLA business object: Csla's ViewModelBase with the
  /// interaction requests of MineRex.ViewModels.ViewModelBase.</summary>
  public class MyCSLAViewModel<T> : Csla.Wpf.ViewModelBase<T>
  {
    /// <summary>
    /// Made on first read: InteractionRequest(this, false) for dialogs and true for close. A view
    /// model that never shows a dialog makes none.
    /// </summary>
    InteractionRequest m_GenericInteractionNotification, m_CloseNotification;

    /// <summary>Raise(GenericInteractionRequestEventArgs) shows a dialog and returns when it closes.</summary>
    public InteractionRequest GenericInteractionNotification
    {
      get { return m_GenericInteractionNotification ?? (m_GenericInteractionNotification = new InteractionRequest(this, false)); }
    }

    /// <summary>Raise() closes the window that shows this view model.</summary>
    public InteractionRequest CloseNotification
    {
      get { return m_CloseNotification ?? (m_CloseNotification = new InteractionRequest(this, true)); }
    }
  }
}

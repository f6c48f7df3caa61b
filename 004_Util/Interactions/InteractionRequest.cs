using System;

namespace MineRex.Interactions
{
  /// <summary>
  /// The host reads only ApplicationModal, which stops a dialog without an owner window from taking
  /// the active window.
  /// </summary>
  public enum ModalityType
  {
    Modal,
    ApplicationModal,
    Parent,
    Generic
  }

  /// <summary>The kind of dialog. Maximize opens it maximized; the others differ only in their views.</summary>
  public enum InteractionRequestType
  {
    GenericHostDialog,
    Request,
    ShowWindow,
    Window,
    Generic,
    ModifyItem,
    FormEdit,
    Maximize,
    NoCancelButton,
    Notification,
    OkCancel,
    Panel,
    Edit
  }

  public class GenericInteractionRequestEventArgs : EventArgs
  {
    /// <param name="viewModel">the dialog's view model, the DataContext of the view</param>
    /// <param name="caption">the window's title</param>
    /// <param name="viewType">a Window, or a control that is shown in a host window</param>
    /// <param name="ownerViewModel">the view model whose window owns the dialog; null for the raising one's</param>
    public GenericInteractionRequestEventArgs(object viewModel, ModalityType modality, string caption, InteractionRequestType requestType,
      Type viewType, object ownerViewModel)
    {
      ViewModel = viewModel;
      Modality = modality;
      Caption = caption;
      RequestType = requestType;
      ViewType = viewType;
      OwnerViewModel = ownerViewModel;
    }

    public object ViewModel { get; private set; }
    public ModalityType Modality { get; private set; }
    public string Caption { get; private set; }
    public InteractionRequestType RequestType { get; private set; }
    public Type ViewType { get; private set; }
    public object OwnerViewModel { get; private set; }
  }

  /// <summary>A view model's request to its host: show a dialog (GenericInteractionNotification) or close (CloseNotification).</summary>
  public class InteractionRequest
  {
    readonly object m_Owner;
    readonly bool m_Close;

    /// <summary>
    /// The close flag alone decides what Raise does.
    /// </summary>
    internal InteractionRequest(object owner, bool close)
    {
      m_Owner = owner;
      m_Close = close;
    }

    /// <summary>
    /// A close request ignores args. A show request needs GenericInteractionRequestEventArgs: other
    /// types fail the cast, and null fails in ShowView.
    /// </summary>
    public void Raise(object args = null)
    {
      if (m_Close)
        Interactions.CloseView(m_Owner);
      else
        Interactions.ShowView((GenericInteractionRequestEventArgs)args, m_Owner);
    }
  }
}

using System;
using System.ComponentModel;
using MineRex.Interactions;

namespace MineRex.ViewModels
{
  /// <summary>The base of the client's plain view models
  /// and of BusinessPA's SystemObject ([Serializable], so the notifications are not serialized and are made when first
  /// used). Its constructor and fields name no WPF type: the business layer loads it without WPF.</summary>
  [Serializable]
  public class ViewModelBase : INotifyPropertyChanged
  {
    /// <summary>
    /// Not serialized, so subscribers (the views) are not carried with the object.
    /// </summary>
    [field: NonSerialized]
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Null after deserialization, and made again on first read.
    /// </summary>
    [NonSerialized]
    InteractionRequest m_GenericInteractionNotification, m_CloseNotification;
    /// <summary>
    /// Serialized with the object, so a model set here must be serializable too.
    /// </summary>
    object m_Model;

    protected virtual void OnPropertyChanged(string propertyName)
    {
      // Copied first, so an unsubscribe between the test and the call cannot leave null.
      PropertyChangedEventHandler h = PropertyChanged;
      if (h != null)
        h(this, new PropertyChangedEventArgs(propertyName));
    }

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

    public object Model
    {
      get { return m_Model; }
      set
      {
        // Raises the notification even when the value is unchanged.
        m_Model = value;
        OnPropertyChanged("Model");
      }
    }
  }
}

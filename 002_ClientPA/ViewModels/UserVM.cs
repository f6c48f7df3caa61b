using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Csla;
using System.Security.Principal;
using Csla.Core;
using MineRex.Commands;
using BusinessPA.BusObjects;
using MineRex;
using Csla.Wpf;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ClientPA.ViewModels
{
  /// <summary>
  /// View model for editing a single User: it exposes save, cancel, load-image and remove-image
  /// commands and keeps a cached image in step with the model's ImageBytes.
  /// </summary>
  public class UserVM : MineRex.ViewModels.MyCSLAViewModel<BusinessPA.BusObjects.User>
  {
    /// <summary>
    /// Save sets the parent's BypassUserActions back to false in its finally block, whenever a
    /// parent is set.
    /// </summary>
    private IUserVMParent m_Parent;
    /// <summary>
    /// Cached picture built from Model.ImageBytes on first read; Model_PropertyChanged clears it
    /// whenever ImageBytes changes.
    /// </summary>
    [NonSerialized]
    private BitmapImage m_Image;
    /// <summary>
    /// True only while CommandCancel_Executed is raising CloseNotification; its finally block
    /// resets it to false.
    /// </summary>
    private bool m_Closing = false;

    public UserVM(User model)
    {
      this.Model = model;
      commandSave = new RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
      commandCancel = new RelayCommand(CommandCancel_Executed, CanExecute_CommandCancel);
      commandLoadImage = new RelayCommand(CommandLoadImage_Executed, CanExecute_CommandLoadImage);
      commandRemoveImage = new RelayCommand(CommandRemoveImage_Executed, CanExecute_CommandRemoveImage);

      //Assina uma eventualidade na ocorrência de erros.
      this.ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);
      // Queued at ApplicationIdle priority, so MarkMeClean runs after work already waiting on the
      // dispatcher, and changes made by that work don't leave the new model dirty.
      Dispatcher.BeginInvoke(new Action<object>((o) =>
      {
        this.Model.MarkMeClean();
      }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { null });
    }

    public IUserVMParent Parent
    {
      get
      {
        return m_Parent;
      }
      set
      {
        // Notification is raised only when a different instance is assigned.
        if (!ReferenceEquals(m_Parent, value))
        {
          m_Parent = value;
          OnPropertyChanged("Parent");
        }
      }
    }

    public BitmapImage Image
    {
      get
      {
        // A null result from the helper isn't cached, so the helper is called again on the next
        // read.
        if (m_Image != null) return m_Image;
        m_Image = Util.GetBitmapImageFromBytes(Model.ImageBytes, 200);
        return m_Image;
      }
      private set
      {
        // The private setter lets Model_PropertyChanged drop the cache.
        if (!ReferenceEquals(m_Image, value))
        {
          m_Image = value;
          OnPropertyChanged("Image");
        }
      }
    }

    public bool Closing
    {
      get
      {
        return m_Closing;
      }
      set
      {
        if (m_Closing != value)
        {
          m_Closing = value;
          OnPropertyChanged("Closing");
        }
      }
    }

    #region Commands
    [NonSerialized]
    private RelayCommand commandRemoveImage = null;
    public RelayCommand CommandRemoveImage
    {
      get
      {
        return commandRemoveImage;
      }
    }

    [NonSerialized]
    private RelayCommand commandLoadImage = null;
    public RelayCommand CommandLoadImage
    {
      get
      {
        return commandLoadImage;
      }
    }

    [NonSerialized]
    private RelayCommand commandCancel = null;
    public RelayCommand CommandCancel
    {
      get
      {
        return commandCancel;
      }
    }

    [NonSerialized]
    private RelayCommand commandSave = null;
    public RelayCommand CommandSave
    {
      get
      {
        return commandSave;
      }
    }
    #endregion

    private void CommandLoadImage_Executed(object args)
    {
      string[] fileNames;
      // When the dialog returns false, the image is left unchanged; otherwise only the first
      // selected name is used.
      if (Util.ShowOpenFileDialog("Informe o arquivo da imagem",
        "Arquivos de imagem(*.BMP;*.JPG;*.GIF;*.PNG;*.TIFF)|*.BMP;*.JPG;*.GIF;*.PNG;*.TIFF|Todos os arquivos (*.*)|*.*", out fileNames, "", false, ""))
      {
        string f = fileNames[0];
        // Assigning ImageBytes fires Model_PropertyChanged, which clears the cached Image so the
        // view reloads it.
        Model.ImageBytes = Util.GetFileBytes(f, 0);
        return;
      }
    }

    private bool CanExecute_CommandLoadImage(object args)
    {
      return true;
    }

    private void CommandRemoveImage_Executed(object args)
    {
      try
      {
        Model.ImageBytes = null;
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    private bool CanExecute_CommandRemoveImage(object args)
    {
      // Remove is enabled only while the model holds image bytes.
      return Model.ImageBytes != null;
    }

    protected override void OnModelChanged(User oldValue, User newValue)
    {
      base.OnModelChanged(oldValue, newValue);
      // Skipping a reassignment of the same instance prevents the handler from being subscribed
      // twice.
      if (ReferenceEquals(oldValue, newValue)) return;
      if (oldValue != null) (oldValue as INotifyPropertyChanged).PropertyChanged -= Model_PropertyChanged;
      if (newValue != null)
      {
        // Each newly attached model starts with an empty OldPassword before the handler is
        // attached.
        newValue.OldPassword = System.String.Empty;
        (newValue as INotifyPropertyChanged).PropertyChanged += new PropertyChangedEventHandler(Model_PropertyChanged);
      }
    }

    private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "ImageBytes")
      {
        // The setter raises "Image" only if the cache was non-null, so the explicit raise makes
        // bindings reread even when nothing was cached yet.
        Image = null;
        OnPropertyChanged("Image");
      }
    }

    private void CommandCancel_Executed(object args)
    {
      // When args is a CancelEventArgs, setting Cancel stops the close; when it is null, this
      // method asks for the close itself through CloseNotification.
      System.ComponentModel.CancelEventArgs ce = args as System.ComponentModel.CancelEventArgs;
      try
      {
        // A dirty model prompts the user. Yes saves, provided the model is valid. No discards
        // through DoCancel. Cancel aborts the close. A clean model is simply cancelled.
        if (Model.IsDirty)
        {
          MessageBoxResult mbres = Util.MessageBox(
            "Algumas informações foram alteradas neste formulário." + System.Environment.NewLine + "Deseja salvar estas alterações antes de fechar?",
            Util.App.Title,
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Yes,
            MessageBoxOptions.None);
          if (mbres == MessageBoxResult.Yes)
          {
            if (Model.IsValid)
            {
              Save();
              // Save reports DoSave failures through Error rather than by throwing, so a non-null
              // Error keeps the form open.
              if (Error != null)
              {
                if (ce != null) ce.Cancel = true;
                return;
              }
            }
            else
            {
              Util.MessageBox(
                "Há erros neste formulário. Corrija-os antes de salvá-lo.",
                Util.App.Title,
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk,
                MessageBoxResult.Cancel,
                MessageBoxOptions.None);
              if (ce != null) ce.Cancel = true;
              return;
            }
          }
          else if (mbres == MessageBoxResult.Cancel)
          {
            if (ce != null) ce.Cancel = true;
            return;
          }
          else DoCancel();
        }

        else DoCancel();

        // Closing is true only while the close is being requested; the finally block sets it back
        // to false on every exit.
        Closing = true;
        if (ce == null) CloseNotification.Raise(null);
      }
      catch (Exception ex)
      {
        // Any exception also aborts the close before the error is shown.
        if (ce != null) ce.Cancel = true;
        Util.ShowEventHandlerError(ex);
      }
      finally
      {
        Closing = false;
      }
    }

    private bool CanExecute_CommandCancel(object args)
    {
      return true;
    }

    private void CommandSave_Executed(object args)
    {
      try
      {
        Save();
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    private bool CanExecute_CommandSave(object args)
    {
      // Save is enabled only for a model that is both valid and changed.
      return Model.IsValid && Model.IsDirty;
    }

    public void Save(bool silent = false)
    {
      try
      {
        using (new WpfHourGlass(null))
        {
          base.DoSave();
          // A null Error means DoSave succeeded. MarkMeClean then clears IsDirty, which disables
          // CommandSave and stops the cancel prompt.
          if (Error == null)
          {
            if (!silent) Util.MessageBox(
                  "Dados salvos com sucesso!",
                  Util.App.Title,
                  MessageBoxButton.OK,
                  MessageBoxImage.Asterisk,
                  MessageBoxResult.Cancel,
                  MessageBoxOptions.None);
            Model.MarkMeClean();
          }
          return;
        }
      }
      catch (Exception ex) { throw ex; }
      finally { if (Parent != null) Parent.BypassUserActions = false; }
    }

    /// <summary>
    /// Shows errors raised through ErrorOccurred, which the constructor subscribes to.
    /// </summary>
    void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
    {
      Util.ShowEventHandlerError(e.Error);
    }
  }
}

/*
 * Edits the company information record: its image, plus save and cancel with close handling. The
 * image is stored on the model as bytes, and the Image property rebuilds a bitmap from those bytes
 * on each read. Save and Cancel both go through Save(), which calls DoSave and then checks Error;
 * the window is closed through CloseNotification only when Error is null. Cancel also serves a
 * closing event: given a CancelEventArgs, it cancels the close instead of raising the
 * notification. Loading an image, removing it and saving all require the same Create permission.
 */
using BusinessPA.BusObjects;
using MineRex.Commands;
using MineRex.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using static MineRex.Util;
using BusinessPA.DAL;
using MineRex;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Sets the view model for the company information
    /// </summary>
    public class CompanyInfoVM : MyCSLAViewModel<CompanyInfo>
    {
        #region Declarations

        /// <summary>
        /// Commands are marked NonSerialized, so they are left out if the view model is serialized.
        /// </summary>
        [NonSerialized]
        private RelayCommand commandRemoveImage;

        [NonSerialized]
        private RelayCommand commandLoadImage;

        [NonSerialized]
        private RelayCommand commandCancel;

        [NonSerialized]
        private RelayCommand commandSave;

        /// <summary>
        /// True only briefly while Cancel finishes a close; the finally blocks reset it to false.
        /// </summary>
        private bool m_Closing;

        #endregion

        #region ViewModel Constructor

        public CompanyInfoVM(CompanyInfo model)
        {
            Model = model;

            commandSave = new RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
            commandCancel = new RelayCommand(CommandCancel_Executed, CanExecute_CommandCancel);
            commandLoadImage = new RelayCommand(CommandLoadImage_Executed, CanExecute_CommandLoadImage);
            commandRemoveImage = new RelayCommand(CommandRemoveImage_Executed, CanExecute_CommandRemoveImage);

            // Errors reported by the base class through ErrorOccurred are shown to the user here.
            this.ErrorOccurred += ErrorOcurredHandler;           
        }
        #endregion

        #region ViewModel Properties

        /// <summary>
        /// Gets or sets the company image 
        /// </summary>
        /// <value>The image.</value>
        public System.Windows.Media.Imaging.BitmapImage Image
        {
            get
            {
                // Rebuilt from the bytes on every read with no caching, and null when there are no
                // image bytes.
                if (Model.ImageData != null)
                {
                    return MineRex.Util.GetBitmapImageFromBytes(Model.ImageData);                   
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Set if I'm closing this window
        /// </summary>
        public bool Closing
        {
            get { return m_Closing; }
            set
            {
                if (m_Closing != value)
                {
                    m_Closing = value;
                    OnPropertyChanged("Closing");
                }
            }
        }
        #endregion

        #region Commands
        public RelayCommand CommandRemoveImage
        {
            get { return commandRemoveImage; }
        }
        public RelayCommand CommandLoadImage
        {
            get { return commandLoadImage; }
        }
        public RelayCommand CommandCancel
        {
            get { return commandCancel; }
        }
        public RelayCommand CommandSave
        {
            get { return commandSave; }
        }
        #endregion

        #region EventHandlers
        private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }
        #endregion

        #region CommandHandlers

        /// <summary>
        /// Call Chooses Image Command
        /// </summary>
        /// <param name="args"></param>
        void CommandLoadImage_Executed(object args)
        {
            string[] files_selected;
            // Accepts only BMP, JPG or PNG files; when the dialog is dismissed, nothing changes.
            if (Util.ShowOpenFileDialog("Informe o arquivo da imagem", "Arquivos de imagem(*.BMP;*.JPG;*.PNG)|*.BMP;*.JPG;*.PNG", out files_selected, "", false, ""))
            {
                // Only the first selected file is used.
                String file_path = files_selected.First();
                // Replaces the stored bytes with the file's contents.
                Model.ImageData = Util.GetFileBytes(file_path);
            }
        }

        bool CanExecute_CommandLoadImage(object args)
        {
            // Loading, removing and saving share this one permission check on Create.
            return (SystemObject.CheckPermission("Informações da empresa", "", PermissionTypes.Create));
        }

        /// <summary>
        /// Call Remove Image Command
        /// </summary>
        /// <param name="args"></param>
        void CommandRemoveImage_Executed(object args)
        {
            try
            {
                // Both the bytes and the model's Image are cleared.
                Model.ImageData = null;
                Model.Image = null;                
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);                
            }
        }

        bool CanExecute_CommandRemoveImage(object args)
        {
            return (SystemObject.CheckPermission("Informações da empresa", "", PermissionTypes.Create));
        }

        void CommandCancel_Executed(object args)
        {
            // A CancelEventArgs means the call comes from a closing event, and is null when the
            // command runs from a button; the paths below either cancel that event or raise
            // CloseNotification themselves.
            CancelEventArgs cancelArgs = args as CancelEventArgs;
            try
            {
                // An unmodified model skips the prompt and is cancelled directly.
                if (Model.IsDirty)
                {
                    // Yes saves first, Cancel keeps the window open, and No discards the changes
                    // through DoCancel.
                    MessageBoxResult result = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine + "Deseja salvar estas alterações antes de fechar?", Util.App.Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                    if (result == MessageBoxResult.Yes)
                    {
                        // An invalid model cannot be saved, so the close is blocked and the user
                        // is told to fix it.
                        if (!Model.IsValid)
                        {
                            Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                            if (cancelArgs != null) cancelArgs.Cancel = true;
                            return;
                        }
                        // Calls Save with silent = false, so a successful save also shows a
                        // message.
                        Save();                        
                        // A failed save leaves Error set, and the window stays open.
                        if (Error != null)
                        {
                            if (cancelArgs != null) cancelArgs.Cancel = true;
                            return;
                        }
                    }
                    else if (result == MessageBoxResult.Cancel)
                    {
                        if (cancelArgs != null) cancelArgs.Cancel = true;
                        return;
                    }
                    else DoCancel();
                }
                else DoCancel();

                // Closing is true only while the close is raised; the finally block resets it.
                Closing = true;
                // With a closing event the window is already closing, so the notification is
                // raised only for the button path.
                if (cancelArgs == null) CloseNotification.Raise(null);
                    return;
            }
            catch (Exception e)
            {
                // Any exception keeps the window open and shows the error.
                if (cancelArgs != null) cancelArgs.Cancel = true;
                Util.ShowEventHandlerError(e);                
            }
            finally
            {
                // Runs on every path, including the early returns.
                Closing = false;
            }
        }
        bool CanExecute_CommandCancel(object args)
        {
            return true;
        }
        void CommandSave_Executed(object args)
        {
            try
            {
                // Validation runs before saving, so an invalid model never reaches DoSave.
                if (!Model.IsValid)
                {
                    Util.MessageBox("Há erros nestas informações. Corrija-os e tente novamente.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    return;
                }

                Save();

                // The window closes only when the save left no error.
                if (Error == null)
                    CloseNotification.Raise(null);
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);                                
            }
            finally
            { Closing = false; }
        }
        bool CanExecute_CommandSave(object args)
        {
            return (SystemObject.CheckPermission("Informações da empresa", "", PermissionTypes.Create));
        }
        /// <summary>
        /// silent suppresses the success message; DoSave's failures are read through Error, and
        /// exceptions are passed on to the calling command.
        /// </summary>
        public void Save(bool silent = false)
        {
            try
            {
                DoSave();

                // The success message needs both a clean save and silent == false.
                if ((Error == null) && (!silent))
                {
                    Util.MessageBox("Dados salvos com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);                 
                }
            }
            catch (Exception e)
            {
                throw e;
            }            
        }
        #endregion        
    }
}

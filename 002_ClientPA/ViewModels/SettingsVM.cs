/*
 * Edits the Settings model through three bound commands: save, copy and cancel/close. Save
 * validates the model, then calls DoSave and shows a success message unless an Error was recorded.
 * Cancel asks what to do with unsaved changes and then closes, either by cancelling a pending
 * close event or by raising CloseNotification. Copy puts EmailRegModel on the clipboard. Errors
 * from ErrorOccurred and from command bodies are shown through Util.ShowEventHandlerError.
 */
using System;
using System.ComponentModel;

using BusinessPA.BusObjects;
using MineRex.ViewModels;
using MineRex.Commands;
using MineRex;
using Csla.Core;
using System.Net.Mail;
using System.Windows;
using Csla.Wpf;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Viewmodel para o objeto de negocio <see cref="BusinessPA.BusObjects.Settings"/>.
    /// </summary>
    public class SettingsVM : MyCSLAViewModel<Settings>
    {
        /// <summary>
        /// Indica se esta viewmodel esta em processo de fechar
        /// </summary>
        private bool m_Closing;
        /// <summary>
        /// The commands are built once in the constructor and exposed through read-only properties
        /// for binding.
        /// </summary>
        private RelayCommand commandCancel;
        private RelayCommand commandCopy;
        private RelayCommand commandSave;

        public SettingsVM(Settings model)
            : base()
        {
            // The model comes from the caller, which keeps ownership of the Settings instance.
            Model = model;

            commandSave = new RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
            commandCopy = new RelayCommand(CommandCopy_Executed, CanExecute_CommandCopy);
            commandCancel = new RelayCommand(CommandCancel_Executed, CanExecute_CommandCancel);
            // Errors raised through the base class ErrorOccurred event are shown to the user
            // instead of being dropped.
            this.ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);
        }



        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether [it is in close process].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [it is in close process]; otherwise, <c>false</c>.
        /// </value>
        public bool Closing
        {
            get { return m_Closing; }
            set
            {
                // PropertyChanged is raised only on a real change, so setting the same value twice
                // notifies once.
                if (m_Closing != value)
                {
                    m_Closing = value;
                    OnPropertyChanged("Closing");
                }
            }
        }
        #endregion

        #region Commands
        public RelayCommand CommandCancel { get { return commandCancel; } }
        private void CommandCancel_Executed(object args)
        {
            // When args is a CancelEventArgs, keeping the view open means setting Cancel.
            // Otherwise (cea null) this method closes the view itself through CloseNotification.
            CancelEventArgs cea = args as CancelEventArgs;

            try
            {
                // With no unsaved changes, the edits are discarded with DoCancel and the view
                // closes without asking.
                if (Model.IsDirty == true)
                {
                    MessageBoxResult confirm = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                       "Deseja salvar estas alterações antes de fechar?",
                       Util.App.Title,
                       MessageBoxButton.YesNoCancel,
                       MessageBoxImage.Question,
                       MessageBoxResult.Yes,
                       MessageBoxOptions.None);
                    // Yes saves and then closes. No discards the edits and closes. Cancel keeps
                    // the view open.
                    if (confirm == MessageBoxResult.Yes)
                    {
                        if (Model.IsValid == true)
                        {
                            Save();
                            // Save records failures in Error rather than always throwing, so a
                            // non-null Error keeps the view open and the user can retry.
                            if (Error != null)
                            {
                                if (cea != null) cea.Cancel = true;
                                return;
                            }
                        }
                        else
                        {
                            Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.",
                               Util.App.Title,
                               MessageBoxButton.OK,
                               MessageBoxImage.Asterisk,
                               MessageBoxResult.Cancel,
                               MessageBoxOptions.None);
                            // An invalid model is never saved here. The user must fix it or choose
                            // No to discard it.
                            if (cea != null) cea.Cancel = true;
                            return;
                        }
                    }
                    else if (confirm == MessageBoxResult.Cancel)
                    {
                        if (cea != null) cea.Cancel = true;
                        return;
                    }
                    else
                    {
                        DoCancel();
                    }
                }
                else
                {
                    DoCancel();
                }
                // Closing is true only while the close is being signalled, because the finally
                // block resets it to false. Handlers can read it to tell a close in progress from
                // other changes.
                Closing = true;
                if (cea == null) CloseNotification.Raise(null);
            }
            catch (Exception ex)
            {
                // Any exception also cancels a pending close, so the view stays open with the
                // user's data.
                if (cea != null)
                    cea.Cancel = true;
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
        #endregion Commands

        /// <summary>
        /// Shows the exception carried by the Csla.Wpf ErrorEventArgs.
        /// </summary>
        private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }

        #region Commands
        public RelayCommand CommandCopy { get { return commandCopy; } }
        private void CommandCopy_Executed(object args)
        {
            try
            {
                // The clipboard can throw if another process holds it; the catch reports that
                // instead of letting it escape the command.
                Clipboard.SetText(this.Model.EmailRegModel);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        private bool CanExecute_CommandCopy(object args)
        {
            // Copy is enabled only when EmailRegModel is non-blank.
            return !Util.IsNullOrBlank(this.Model.EmailRegModel);
        }
        #endregion Commands

        #region Commands
        public RelayCommand CommandSave { get { return commandSave; } }
        private void CommandSave_Executed(object args)
        {
            try
            {
                // Validation runs before saving, so Save is never reached with an invalid model
                // from this command.
                if (!Model.IsValid)
                {
                    Util.MessageBox("Há erros nestas informações. Corrija-os e tente novamente.",
                        Util.App.Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk,
                        MessageBoxResult.Cancel,
                        MessageBoxOptions.None);
                    return;
                }
                Save();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
            finally
            {
                Closing = false;
            }
        }
        private bool CanExecute_CommandSave(object args)
        {
            return true;
        }
        #endregion Commands

        #region Metodos
        /// <summary>
        /// With silent true, the success message is suppressed. Success is judged only by Error
        /// being null after DoSave, so a failure recorded in Error shows no message.
        /// </summary>
        public void Save(bool silent = false)
        {

            try
            {
                DoSave();
                if (Error == null && !silent)
                {                   
                    Util.MessageBox("Dados salvos com sucesso!",
                        Util.App.Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk,
                        MessageBoxResult.Cancel,
                        MessageBoxOptions.None);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are passed on to the caller; both command handlers in this class
                // catch them and show them to the user.
                throw ex;
            }
        }
        #endregion Metodos

    }
}

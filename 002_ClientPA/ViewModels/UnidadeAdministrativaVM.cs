/*
 * A view model edits a single UnidadeAdministrativa, exposing Save and Cancel commands for a WPF
 * form. Saving runs the base DoSave and treats the operation as successful only when Error is
 * still null afterwards. Closing goes through CloseNotification. On a successful close, the owner
 * reached through Parent gets RaiseUnlockWindowUpdate called on its Parent. Cancel can be
 * triggered by a button with no argument, or with a CancelEventArgs. In the second case it can
 * veto the close by setting Cancel.
 */
using BusinessPA.BusObjects;
using MineRex;
using MineRex.Commands;
using MineRex.ViewModels;
using Csla.Wpf;
using System;
using System.ComponentModel;
using System.Windows;

namespace ClientPA.ViewModels
{
    [Serializable]
    public class UnidadeAdministrativaVM : MyCSLAViewModel<UnidadeAdministrativa>
    {
        #region atributos
        private RelayCommand commandCancel;
        private RelayCommand commandSave;
        /// <summary>
        /// Set to true only for the final steps of a successful cancel, and reset to false in each
        /// command's finally block.
        /// </summary>
        private bool m_Closing;
        private UnidadesAdministrativasVM m_Parent;
        #endregion

        #region construtores
        public UnidadeAdministrativaVM(UnidadeAdministrativa model)
        {
            this.Model = model;
            this.commandSave = new RelayCommand(this.CommandSave_Executed, this.CanExecute_CommandSave);
            this.commandCancel = new RelayCommand(this.CommandCancel_Executed, this.CanExecute_CommandCancel);

            // Errors reported through the base ErrorOccurred event are shown with the same helper
            // that the commands' catch blocks use.
            this.ErrorOccurred += ErrorOcurredHandler;
        }
        #endregion

        #region propriedades
        public RelayCommand CommandCancel { get { return this.commandCancel; } }
        public RelayCommand CommandSave { get { return this.commandSave; } }
        public bool Closing
        {
            get { return m_Closing; }
            set
            {
                // The change notification is raised only when the value actually changes.
                if (m_Closing != value)
                {
                    m_Closing = value;
                    this.OnPropertyChanged("Closing");
                }
            }
        }
        public UnidadesAdministrativasVM Parent
        {
            get { return m_Parent; }
            set
            {
                if (m_Parent != value)
                {
                    m_Parent = value;
                    this.OnPropertyChanged("Parent");
                }
            }
        }
        #endregion

        #region métodos
        /// <summary>
        /// The silent flag suppresses only the success message. Failures are still left in Error
        /// for the caller to inspect.
        /// </summary>
        public void Save(bool silent = false)
        {
            this.DoSave();
            if (this.Error == null && !silent)
            {
                Util.MessageBox("Dados salvos com sucesso!");
            }
        }
        #endregion

        #region eventos
        private void ErrorOcurredHandler(object sender, ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }
        #endregion

        #region comandos
        private void CommandSave_Executed(object args)
        {
            try
            {
                // Validity is rechecked here because Execute can be called even when
                // CanExecute_CommandSave would return false.
                if (this.Model.IsValid)
                {
                    this.Save();
                    if (this.Error == null)
                    {
                        // The form closes, and the owner is unlocked, only if DoSave left no
                        // Error.
                        this.CloseNotification.Raise(null);
                        if (this.Parent != null)
                        {
                            this.Parent.Parent.RaiseUnlockWindowUpdate();
                        }
                    }
                }
                else
                {
                    Util.MessageBox("Há erros nestas informações. Corrija-os e tente novamente.");
                }
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
            finally
            {
                this.Closing = false;
            }
        }
        /// <summary>
        /// The command is enabled only when there are valid, unsaved changes. An untouched model,
        /// with IsDirty false, keeps Save disabled.
        /// </summary>
        private bool CanExecute_CommandSave(object args) { return (this.Model.IsValid && this.Model.IsDirty); }
        /// <summary>
        /// When args is a CancelEventArgs, a close is already in progress, and setting e.Cancel
        /// asks the caller to keep the form open. Yes saves, No discards through DoCancel, and
        /// Cancel aborts.
        /// </summary>
        private void CommandCancel_Executed(object args)
        {
            CancelEventArgs e = args as CancelEventArgs;
            try
            {
                if (Model.IsDirty)
                {
                    MessageBoxResult result = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                        "Deseja salvar estas alterações antes de fechar?", Util.App.Title,
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None);
                    if (result == MessageBoxResult.Yes)
                    {
                        // An invalid model is not saved. The user is told, and the close is
                        // vetoed.
                        if (Model.IsValid)
                        {
                            this.Save();
                            // A failed save returns early and vetoes the close, so the user can
                            // still see the unsaved data.
                            if (this.Error != null)
                            {
                                if (e != null)
                                {
                                    e.Cancel = true;
                                }
                                return;
                            }
                        }
                        else
                        {
                            Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.");
                            if (e != null)
                            {
                                e.Cancel = true;
                            }
                            return;
                        }
                    }
                    else if (result == MessageBoxResult.Cancel)
                    {
                        if (e != null)
                        {
                            e.Cancel = true;
                        }
                        return;
                    }
                    else
                    {
                        this.DoCancel();
                    }
                }
                else
                {
                    this.DoCancel();
                }
                this.Closing = true;
                // With no CancelEventArgs, nothing else is closing the form, so the close
                // notification is raised here.
                if (e == null)
                {
                    this.CloseNotification.Raise(null);
                }
                if (this.Parent != null)
                {
                    this.Parent.Parent.RaiseUnlockWindowUpdate();
                }
            }
            catch (Exception ex)
            {
                // Any exception vetoes the close before the error is shown, so the form stays open
                // in an unknown state instead of losing edits.
                if (e != null)
                {
                    e.Cancel = true;
                }
                Util.ShowEventHandlerError(ex);
            }
            finally
            {
                this.Closing = false;
            }
        }
        /// <summary>
        /// Cancel is always available. Dirty-checking happens inside the handler instead.
        /// </summary>
        private bool CanExecute_CommandCancel(object args) { return true; }
        #endregion
    }
}

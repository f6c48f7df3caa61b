/*
 * Runs a dialog that edits a User's password. The save command persists through DoSave only when
 * SaveInfo was true at construction, then closes the dialog if Error is null; with SaveInfo false
 * it closes without saving. The cancel command prompts to save when Model is dirty, with a
 * Yes/No/Cancel question, and when handed a CancelEventArgs it can veto a window close.
 */
using MineRex;
using MineRex.ViewModels;
using MineRex.Commands;
using BusinessPA.BusObjects;
using Csla.Core;
using Csla.Wpf;
using System;
using System.ComponentModel;
using System.Windows;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Wpf ViewModel for a USER MYCSLABO
    /// This ViewModel contains the MyCSLABO and properties needed for the binding between the MYCSLABO and the controls on the view
    /// </summary>
    public class UserPasswordVM : MyCSLAViewModel<User>
    {
        #region Private Fields

        private Boolean m_SaveInfo;
        private Boolean m_Closing = false;

        [NonSerialized()]
        private RelayCommand commandCancel;
        [NonSerialized()]
        private RelayCommand commandSave;
        #endregion

        /// <summary>
        /// _SaveInfo defaults to true; the setter is private, so this constructor is the only place
        /// it is set.
        /// </summary>
        public UserPasswordVM(bool _SaveInfo = true)
        {
            SaveInfo = _SaveInfo;
            commandSave = new RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
            commandCancel = new RelayCommand(CommandCancel_Executed, CanExecute_CommandCancel);
            ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);
        }

        #region Public Properties
        
        public Boolean SaveInfo
        {
            get { return m_SaveInfo; }
            private set
            {
                if (m_SaveInfo != value)
                {
                    m_SaveInfo = value;
                    OnPropertyChanged("SaveInfo");
                }
            }
        }
        public string Caption
        {
            get { return Util.App.Title + " - Senha de usuário"; }
        }
        public Boolean Closing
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

        public RelayCommand CommandCancel
        {
            get { return commandCancel; }
        }
        public RelayCommand CommandSave
        {
            get { return commandSave; }
        }
        #endregion
        #region Events
        private void CommandCancel_Executed(Object args)
        {
            CancelEventArgs e = args as CancelEventArgs;
            try
            {
                // Unlike the save command, this path does not check SaveInfo: choosing Yes calls
                // Save, which always runs DoSave.
                if (Model.IsDirty)
                {
                    var result = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                                  "Deseja salvar estas alterações antes de fechar?", Util.App.Title,
                                  MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                  MessageBoxResult.Yes, MessageBoxOptions.None);
                    if (result == MessageBoxResult.Yes)
                    {
                        if (Model.IsValid)
                        {
                            Save();
                            // A non-null Error after Save is taken as a failed save, so the window
                            // stays open.
                            if (Error != null)
                            {
                                if (e != null)
                                    e.Cancel = true;
                                return;
                            }
                        }
                        else
                        {
                            Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title,
                            MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                            if (e != null)
                                e.Cancel = true;
                            return;
                        }
                    }
                    else
                    {
                        if (result == MessageBoxResult.Cancel)
                        {
                            if (e != null)
                                e.Cancel = true;
                            return;
                        }
                        else
                        {
                            DoCancel();
                        }
                    }
                }
                else
                {
                    DoCancel();
                }

                Closing = true;

                // With e set the window is already closing, so the notification is raised only for
                // a close started by the command.
                if (e == null)
                    CloseNotification.Raise(null);
            }
            catch (Exception ex)
            {
                if (e != null)
                    e.Cancel = true;

                Util.ShowEventHandlerError(ex);
            }
            finally
            {
                // Runs on every path, including early returns, so Closing is true only briefly
                // during a successful close.
                Closing = false;
            }
        }
        private bool CanExecute_CommandCancel(Object args)
        {
            return true;
        }
        private void CommandSave_Executed(Object args)
        {
            try
            {
                if (SaveInfo)
                {
                    Save();
                }
                // With SaveInfo false no save runs, and the dialog closes as long as Error is
                // null.
                if (Error == null)
                {
                    Closing = true;
                    CloseNotification.Raise(null);
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private bool CanExecute_CommandSave(Object args)
        {
            // Requires a valid, dirty Model, so Save stays disabled until the Model has changes
            // that pass validation.
            var resultado = Model.IsValid && Model.IsDirty;
            return resultado;
        }
        #endregion

        #region Methods

        public void Save(Boolean silent = false)
        {
            using (new WpfHourGlass())
            {
                DoSave();
                if (Error == null)
                {
                    if (!silent)
                        Util.MessageBox("Dados salvos com sucesso!", Util.App.Title,
                                  MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    // Reached only after a successful save; the success message, unless silent, is
                    // shown before it.
                    Model.MarkMeClean();
                }
            }
        }

        private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }
        #endregion
    }
}

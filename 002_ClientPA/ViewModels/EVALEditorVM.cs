/*
 * Edits one evaluation. While it is new only the header can be saved; after each save that is not
 * part of closing, a groups editor is built over the saved Model. Save, cancel and schema update
 * are RelayCommands. Cancel doubles as the close path: given the window's CancelEventArgs, it sets
 * Cancel to keep the window open when the user backs out or a save fails. Updating the schema data
 * reloads the full schema into the Model and refreshes Caption.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using MineRex;
using MineRex.Commands;
using MineRex.ViewModels;

namespace ClientPA.ViewModels
{
    /// <summary>The evaluation editor: the header of an evaluation process (EVAL), saved and cancelled through EVAL,
    /// and, once the evaluation is saved, its groups editor (EVALGroupsEditorVM). Also saves the evaluators' e-mail
    /// list.</summary>
    public class EVALEditorVM : MyCSLAViewModel<EVAL>, ILockWindowUpdate
    {
        #region fields

        public event EventHandler LockWindowUpdate;
        public event EventHandler UnlockWindowUpdate;

        private object lockobj = new object();
        private bool m_InEdition;
        private bool m_Closing;
        private EVALGroupsEditorVM m_GroupsEditor;
        private RelayCommand commandSave;
        private RelayCommand commandCancel;
        private RelayCommand commandUpdateSCHAData;

        #endregion

        #region constructor

        public EVALEditorVM(EVAL model)
        {
            Model = model;
            // A new evaluation gets no groups editor; GroupsEditor stays null until Save builds
            // one.
            if (!model.IsNew)
                m_GroupsEditor = new EVALGroupsEditorVM(model, this);

            commandSave = new RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
            commandCancel = new RelayCommand(CommandCancel_Executed);
            // The schema update is enabled by the same InEdition flag that save needs.
            commandUpdateSCHAData = new RelayCommand(CommandUpdateSCHAData_Executed, o => InEdition);

            // Errors the base reports are shown here; Save then reads Error to return false.
            ErrorOccurred += (s, e) => Util.ShowEventHandlerError(e.Error);
        }

        #endregion

        #region properties

        /// <summary>The evaluation may be edited; its groups once it is saved.</summary>
        public bool InEdition
        {
            get { return m_InEdition; }
            set
            {
                if (m_InEdition != value)
                {
                    m_InEdition = value;
                    OnPropertyChanged("InEdition");
                }
            }
        }

        /// <summary>The schema whose data the evaluation holds.</summary>
        public string Caption
        {
            get
            {
                var s = Model.SchemaData;
                // For a schema named Base with version 2 and subversion 3, this reads "Esquema de
                // avaliação: Base (versão 2.3)"; with no schema data it is empty.
                return s == null ? "" : "Esquema de avaliação: " + s.SCHAName + " (versão " + s.Version + "." + s.Subversion + ")";
            }
        }

        public EVALGroupsEditorVM GroupsEditor
        {
            get { return m_GroupsEditor; }
            private set
            {
                // There is no equality check, so every assignment notifies the view, including a
                // rebuilt editor after each save.
                m_GroupsEditor = value;
                OnPropertyChanged("GroupsEditor");
            }
        }

        /// <summary>The window is being closed by the view model (its Closing handler must not cancel again).</summary>
        public bool Closing
        {
            get { return m_Closing; }
            set { m_Closing = value; }
        }

        public RelayCommand CommandSave
        {
            get { return commandSave; }
        }

        public RelayCommand CommandCancel
        {
            get { return commandCancel; }
        }

        public RelayCommand CommandUpdateSCHAData
        {
            get { return commandUpdateSCHAData; }
        }

        #endregion

        #region commands

        private void CommandSave_Executed(object args)
        {
            try
            {
                // The validity check runs again here and shows a message instead of attempting a
                // save.
                if (!Model.IsValid)
                {
                    Util.MessageBox("Há erros nestas informações. Corrija-os e tente novamente.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                Save(false);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private bool CanExecute_CommandSave(object args)
        {
            // Save is offered only while editing, with unsaved changes that pass validation.
            return InEdition && Model.IsDirty && Model.IsValid;
        }

        /// <summary>Closes the editor: changes are saved or dropped as the user says; a change made in the groups
        /// updates the evaluation too. args is the window's CancelEventArgs when the window is closing.</summary>
        private void CommandCancel_Executed(object args)
        {
            // e is null when the command is run directly; then a successful close raises
            // CloseNotification instead of leaving the close to the window.
            CancelEventArgs e = args as CancelEventArgs;
            try
            {
                if (Model.IsDirty)
                {
                    MessageBoxResult res = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                        "Deseja salvar estas alterações antes de fechar?", Util.App.Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                    // Cancel keeps the editor open and saves nothing.
                    if (res == MessageBoxResult.Cancel)
                    {
                        if (e != null) e.Cancel = true;
                        return;
                    }
                    if (res == MessageBoxResult.Yes)
                    {
                        if (!Model.IsValid)
                        {
                            Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            if (e != null) e.Cancel = true;
                            return;
                        }
                        // Save(true) keeps the current groups editor and only clears its
                        // EvalUpdateNeeded flag.
                        if (!Save(true))
                        {
                            if (e != null) e.Cancel = true;
                            return;
                        }
                    }
                    else
                        DoCancel();
                }
                // This also runs after the user chose No. A groups change that set
                // EvalUpdateNeeded still forces a save, and MarkMeDirty makes the unchanged
                // evaluation savable.
                if (GroupsEditor != null && GroupsEditor.EvalUpdateNeeded)
                {
                    Model.MarkMeDirty();
                    if (!Save(true))
                    {
                        if (e != null) e.Cancel = true;
                        return;
                    }
                }
                // Closing is set before CloseNotification is raised, and the finally block resets
                // it on every path.
                Closing = true;
                // When the window is already closing, leaving e.Cancel false is what lets it
                // close.
                if (e == null)
                    CloseNotification.Raise();
            }
            catch (Exception ex)
            {
                // Any exception keeps the window open.
                if (e != null) e.Cancel = true;
                Util.ShowEventHandlerError(ex);
            }
            finally
            {
                Closing = false;
            }
        }

        /// <summary>Takes the schema's current data into the evaluation. On save the data of factors the schema no
        /// longer has is deleted, scores included: once scores were applied the user is asked first.</summary>
        private void CommandUpdateSCHAData_Executed(object args)
        {
            try
            {
                // Applied scores are looked up only for a saved evaluation. The question defaults
                // to No, and any answer but Yes stops the update.
                if (!Model.IsNew && cmdGetEvaluationAppliedData.Execute(Model.Id).Notes.Length > 0 &&
                    Util.MessageBox("Já há notas aplicadas nesta avaliação. Ao salvar, as notas dos fatores que não existem mais no esquema serão excluídas." +
                        Environment.NewLine + "Deseja atualizar os dados do esquema?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;

                using (new WpfHourGlass())
                {
                    // The full schema replaces both the raw SchemaData and the SCHA object.
                    // SCHAUpdated marks the change, and PrepareDeniedAVFs runs after the new data
                    // is in place.
                    SCHAData data = cmdGetFullSCHAForEVAL.Execute(Model.SCHAId);
                    Model.SchemaData = data;
                    Model.Schema = SCHA.NewSCHA(data, false);
                    Model.SCHAUpdated = true;
                    Model.PrepareDeniedAVFs();
                }
                // Caption is computed from SchemaData, so its change must be raised by hand.
                OnPropertyChanged("Caption");
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        #endregion

        #region methods

        /// <summary>Saves the evaluation (a failure is shown through ErrorOccurred); the saved object becomes the Model
        /// and, unless the editor is closing, the groups editor is made again over it.</summary>
        private bool Save(bool closing)
        {
            using (new WpfHourGlass())
            {
                DoSave();
                // A failed DoSave leaves Error set; false tells the cancel path to keep the window
                // open.
                if (Error != null)
                    return false;
                // A normal save builds the groups editor over the saved Model, creating it the
                // first time a new evaluation is saved.
                if (!closing)
                    GroupsEditor = new EVALGroupsEditorVM(Model, this);
                else if (GroupsEditor != null)
                    GroupsEditor.EvalUpdateNeeded = false;
            }
            // The success message is skipped while closing.
            if (!closing)
                Util.MessageBox("Dados salvos com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return true;
        }

        public void RaiseLockWindowUpdate()
        {
            // The lock serializes raising the events, and the handlers run while it is held; the
            // null check skips raising when nobody subscribed.
            lock (lockobj)
                if (LockWindowUpdate != null)
                    LockWindowUpdate(this, null);
        }

        public void RaiseUnlockWindowUpdate()
        {
            lock (lockobj)
                if (UnlockWindowUpdate != null)
                    UnlockWindowUpdate(this, null);
        }

        /// <summary>Saves the e-mails of the evaluation's evaluators (and self-evaluated) to the text file the user chooses.</summary>
        public static void SalvarEmailsDeParticipantes(string evalId)
        {
            UserData[] users;
            // The hourglass covers only the query, not the dialogs that follow.
            using (new WpfHourGlass())
                users = cmdGetParticipantEmailsByEvalId.Execute(evalId);

            // Users without an e-mail are skipped. A user with name N and e-mail E gives the line
            // "N <E>;".
            string[] lines = users.Where(u => !string.IsNullOrEmpty(u.Email)).Select(u => u.Name + " <" + u.Email + ">;").ToArray();
            if (lines.Length == 0)
            {
                Util.MessageBox("Nenhum avaliador desta avaliação tem e-mail cadastrado.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            string fileName;
            // If the dialog is cancelled, nothing is written.
            if (!Util.ShowSaveFileDialog("Salvar a lista de e-mails dos participantes", "Arquivos de texto(*.txt)|*.txt", out fileName, ".txt"))
                return;
            // WriteAllLines replaces any existing file at that path.
            File.WriteAllLines(fileName, lines);
            Util.MessageBox("Lista de e-mails salva com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        #endregion
    }
}

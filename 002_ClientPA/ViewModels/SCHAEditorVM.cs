/*
 * Drives the editing window of one evaluation schema: save and cancel commands over the SCHA
 * model, lazily created editors for its factors and feedback rules, and static import and export
 * of schema files. The child editors are constructed with this view model. When SCHAUpdateNeeded
 * is set, Save forces the header to be saved even if it is unchanged. Closing goes through
 * CommandCancel, which may ask to save, discard or stay. It then either cancels the window's
 * closing event or raises CloseNotification itself.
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
    /// <summary>The schema editor: the schema's header (saved and cancelled through SCHA) and the editors of its
    /// factors and feedback rules, whose items save themselves; SCHAUpdateNeeded then asks for the schema to be saved
    /// again, so that the evaluations that use it get its new contents. Also the import and export of a schema file.</summary>
    [NeedsAuthorization("Editar esquemas próprios", EntityTypes.Transaction)]
    public class SCHAEditorVM : MyCSLAViewModel<SCHA>, ILockWindowUpdate
    {
        /// <summary>
        /// The open and save dialogs share this filter, so both offer only *.sch files.
        /// </summary>
        private const string SCHAFileFilter = "Esquema de avaliação (*.sch)|*.sch";

        private bool m_InEdition;
        private bool m_SCHAUpdateNeeded;
        private bool m_Closing;
        private AVFEditorVM m_AVFEditor;
        private DISCAVFEditorVM m_DISCAVFEditor;
        private DISCAVFEXEditorVM m_DISCAVFEXEditor;
        private RelayCommand commandSave;
        private RelayCommand commandCancel;
        /// <summary>
        /// Serializes the raising of LockWindowUpdate and UnlockWindowUpdate, so the handlers of a
        /// lock and of an unlock raised from different threads run one after the other.
        /// </summary>
        private object lockobj = new object();

        public event EventHandler LockWindowUpdate;
        public event EventHandler UnlockWindowUpdate;

        public SCHAEditorVM(SCHA scha)
        {
            Model = scha;
            commandSave = new RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
            commandCancel = new RelayCommand(CommandCancel_Executed, CanExecute_CommandCancel);
            // Errors that the base view model reports through ErrorOccurred go to
            // Util.ShowEventHandlerError.
            ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);
        }

        #region Props
        public string Caption
        {
            get
            {
                // A new schema has no name to show yet; Save raises the change of Caption so the
                // title follows a first save or a rename.
                return Util.App.Title + " - " + (Model.IsNew ? "Novo esquema de avaliação" : "Esquema de avaliação: " + Model.SCHAName);
            }
        }
        public bool InEdition
        {
            get { return m_InEdition; }
            set
            {
                // PropertyChanged is raised only on a real change, as in the other flags below.
                if (m_InEdition != value)
                {
                    m_InEdition = value;
                    OnPropertyChanged("InEdition");
                }
            }
        }
        /// <summary>An item of the schema was saved: the schema must be saved to reach the evaluations that use it.</summary>
        public bool SCHAUpdateNeeded
        {
            get { return m_SCHAUpdateNeeded; }
            set
            {
                if (m_SCHAUpdateNeeded != value)
                {
                    m_SCHAUpdateNeeded = value;
                    OnPropertyChanged("SCHAUpdateNeeded");
                }
            }
        }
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
        /// <summary>Set when the factors tab is opened (or a tab needs the factors): loads the factor editor once.</summary>
        public bool TabAVFsWasSelected
        {
            // True once the factor editor exists. Setting false does nothing, so the editor is
            // never unloaded.
            get { return m_AVFEditor != null; }
            set
            {
                if (value && m_AVFEditor == null)
                {
                    m_AVFEditor = new AVFEditorVM(this);
                    OnPropertyChanged("AVFEditor");
                    OnPropertyChanged("TabAVFsWasSelected");
                }
            }
        }
        public AVFEditorVM AVFEditor
        {
            get { return m_AVFEditor; }
        }
        public DISCAVFEditorVM DISCAVFEditor
        {
            // Created on first read, whereas the factor editor waits for TabAVFsWasSelected or
            // GetAVFEditor.
            get { return m_DISCAVFEditor ?? (m_DISCAVFEditor = new DISCAVFEditorVM(this)); }
        }
        public DISCAVFEXEditorVM DISCAVFEXEditor
        {
            get { return m_DISCAVFEXEditor ?? (m_DISCAVFEXEditor = new DISCAVFEXEditorVM(this)); }
        }
        public RelayCommand CommandSave
        {
            get { return commandSave; }
        }
        public RelayCommand CommandCancel
        {
            get { return commandCancel; }
        }
        #endregion

        /// <summary>
        /// Creates the factor editor when needed, so this does not return null.
        /// </summary>
        public AVFEditorVM GetAVFEditor()
        {
            TabAVFsWasSelected = true;
            return m_AVFEditor;
        }

        #region ILockWindowUpdate
        public void RaiseLockWindowUpdate()
        {
            lock (lockobj)
            {
                // Handlers receive null event args.
                if (LockWindowUpdate != null)
                    LockWindowUpdate(this, null);
            }
        }
        public void RaiseUnlockWindowUpdate()
        {
            lock (lockobj)
            {
                if (UnlockWindowUpdate != null)
                    UnlockWindowUpdate(this, null);
            }
        }
        #endregion

        #region Command Implementations
        private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }

        private void CommandSave_Executed(object args)
        {
            try
            {
                // A save that fails without an exception returns false and shows no success
                // message; any exception is shown as an error.
                if (Save())
                    Util.MessageBox("Dados salvos com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        private bool CanExecute_CommandSave(object args)
        {
            // With the header untouched but a child saved, IsDirty is false and SCHAUpdateNeeded
            // is true, so the command is enabled. An invalid header keeps it disabled in every
            // case.
            return Model.IsValid && (Model.IsDirty || SCHAUpdateNeeded);
        }

        /// <summary>Saves the schema (its header and any child it holds); true when saved.</summary>
        [NeedsAuthorization("Editar esquemas próprios", "Editar esquemas próprios", EntityTypes.Transaction, PermissionTypes.Execute)]
        public bool Save()
        {
            using (new WpfHourGlass())
            {
                if (SCHAUpdateNeeded && !Model.IsDirty)
                    Model.LastEditionDate = DateTime.Now; // nada mudou no cabeçalho: marca-o alterado para que seja salvo
                // DoSave's failure is read from Error right after, not from an exception.
                DoSave();
            }
            // On failure SCHAUpdateNeeded stays set, so the save command remains enabled.
            if (Error != null)
                return false;
            SCHAUpdateNeeded = false;
            OnPropertyChanged("Caption");
            if (Model.EvalsToUpdate > 0)
                Util.MessageBox("Há " + Model.EvalsToUpdate.ToString() + " avaliação(ões) que usam este esquema sem atualização automática dos seus dados." +
                    Environment.NewLine + "Elas não recebem estas alterações.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return true;
        }

        private void CommandCancel_Executed(object args)
        {
            // When the window is closing, args is a CancelEventArgs and setting e.Cancel keeps the
            // window open. With any other args, e is null and a finished close raises
            // CloseNotification.
            CancelEventArgs e = args as CancelEventArgs;
            try
            {
                // A pending child save survives discarding the header. Answering No runs DoCancel,
                // yet the schema is still saved when SCHAUpdateNeeded was set.
                bool save = SCHAUpdateNeeded;
                if (Model.IsDirty)
                {
                    MessageBoxResult r = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                        "Deseja salvar estas alterações antes de fechar?", Util.App.Title,
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                    // Yes with an invalid header is turned into Cancel, so the window does not
                    // close while the header has errors.
                    if (r == MessageBoxResult.Yes && !Model.IsValid)
                    {
                        Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title,
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        r = MessageBoxResult.Cancel;
                    }
                    if (r == MessageBoxResult.Cancel)
                    {
                        if (e != null) e.Cancel = true;
                        return;
                    }
                    if (r == MessageBoxResult.Yes)
                        save = true;
                    else
                        DoCancel();
                }
                // A failed save keeps the window open, whether the save was chosen by the user or
                // only pending.
                if (save && !Save())
                {
                    if (e != null) e.Cancel = true;
                    return;
                }
                // Closing is true only while the close is completed; finally resets it on every
                // path, early returns included.
                Closing = true;
                if (e == null)
                    CloseNotification.Raise();
            }
            catch (Exception ex)
            {
                if (e != null) e.Cancel = true;
                Util.ShowEventHandlerError(ex);
            }
            finally
            {
                Closing = false;
            }
        }
        private bool CanExecute_CommandCancel(object args)
        {
            // Cancelling and closing are always allowed.
            return true;
        }
        #endregion

        #region Import/Export
        /// <summary>Imports a schema file written by ExportSCHA; a schema already in the database is replaced if the user agrees.</summary>
        public static SCHA ImportSCHA()
        {
            // Returns null when the dialog is cancelled or the user declines the replacement.
            // Errors in reading or deserializing the file are not caught here.
            string[] file;
            if (!Util.ShowOpenFileDialog("Informe o arquivo do esquema de avaliação a importar.", SCHAFileFilter, out file, ".sch", false))
                return null;
            SCHAData data = Util.DesserializeObject<SCHAData>(Util.GetFileBytes(file[0]));
            // An existing schema is recognised by Id alone, among all the schemas that
            // colSCHA.GetcolSCHA returns; the result is passed to SCHAImporter as the update flag.
            bool update = colSCHA.GetcolSCHA().Any(s => s.Id == data.Id);
            // The default answer is No.
            if (update && Util.MessageBox("O esquema '" + data.SCHAName + "' já existe nesta base de dados." + Environment.NewLine +
                    "Deseja substituí-lo pelo esquema do arquivo?", Util.App.Title, MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                return null;
            SCHA scha;
            using (new WpfHourGlass())
                scha = SCHAImporter.ImportSCHA(data, update);
            Util.MessageBox("Esquema importado com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return scha;
        }

        /// <summary>Writes a schema with its full contents (cmdGetFullSCHA) to a file that ImportSCHA reads.</summary>
        [NeedsAuthorization("Exportar esquema", "Exportar esquema", EntityTypes.Transaction, PermissionTypes.Execute)]
        public static void ExportSCHA(SCHAData scha)
        {
            string file;
            // Returns without writing when the save dialog is cancelled.
            if (!Util.ShowSaveFileDialog("Informe o arquivo para onde exportar o esquema '" + scha.SCHAName + "'.", SCHAFileFilter, out file, ".sch"))
                return;
            using (new WpfHourGlass())
                File.WriteAllBytes(file, Util.SerializeObject(scha));
            Util.MessageBox("Esquema exportado com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        #endregion
    }
}

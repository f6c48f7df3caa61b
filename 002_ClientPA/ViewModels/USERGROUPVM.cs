/*
 * Edits one user group (Model) together with its permissions, which appear in four lists by entity
 * type: sheet, query, report and transaction. Each list is loaded on first read from
 * SystemObject.SystemObjectsForGroup. Every loaded item's Permission is watched, so any property
 * change marks the group dirty. Saving first copies new, non-None permissions from the lists into
 * Model.Permissions, then calls DoSave, and on success drops all four lists so they reload on next
 * read. The cancel command asks whether to save pending changes and, when called from a closing
 * window, keeps it open through CancelEventArgs.Cancel.
 */
using BusinessPA.BusObjects;
using Csla.Core;
using MineRex;
using MineRex.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Cria a ViewModel que representa um objeto do tipo USERGROUP, entitade do sistema usada para agrupar usuários.
    /// </summary>
    public class USERGROUPVM : MyCSLAViewModel<USERGROUP>
    {
        #region Private Fields

        /// <summary>
        /// Set to true only during the last step of a successful cancel/close, and reset to false
        /// in that command's finally block.
        /// </summary>
        private Boolean m_Closing = false;
        private MineRex.Commands.RelayCommand commandCancel;
        private MineRex.Commands.RelayCommand commandSave;
        /// <summary>
        /// Owning view model; the cancel command calls its RaiseUnlockWindowUpdate after a close,
        /// so it must be set before cancel runs.
        /// </summary>
        private UsersXGroupsVM m_Parent;

        /// <summary>
        /// Each of these four caches stays null until its property is first read; null means the
        /// next read reloads it from SystemObjectsForGroup.
        /// </summary>
        private List<SystemObject> m_SheetPermissions;
        private List<SystemObject> m_QueryPermissions;
        private List<SystemObject> m_ReportPermissions;
        private List<SystemObject> m_TransactionPermissions;

        #endregion

        #region Construtors

        public USERGROUPVM()
        {
            commandSave = new MineRex.Commands.RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
            commandCancel = new MineRex.Commands.RelayCommand(CommandCancel_Executed, CanExecute_CommandCancel);
            ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);
        }

        /// <summary>
        /// Wraps an existing group; MarkMeClean is called on it after assignment and before any
        /// edit made through this view model.
        /// </summary>
        public USERGROUPVM(USERGROUP model) : this()
        {
            Model = model;
            Model.MarkMeClean();
        }

        #endregion

        #region Public Properties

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
        public MineRex.Commands.RelayCommand CommandCancel
        {
            get { return commandCancel; }
        }
        public MineRex.Commands.RelayCommand CommandSave
        {
            get { return commandSave; }
        }
        public UsersXGroupsVM Parent
        {
            get { return m_Parent; }
            set
            {
                if (m_Parent != value)
                {
                    m_Parent = value;
                    OnPropertyChanged("Parent");
                }
            }
        }

        public List<SystemObject> SheetPermissions
        {
            get
            {
                if (m_SheetPermissions == null)
                {
                    // Lazy load: runs only while the cache is null, that is on first read or after
                    // Save or the setter cleared it.
                    List<SystemObject> sp = SystemObject.SystemObjectsForGroup(Model, EntityTypes.Sheet);
                    // ToList forces the Select to run once, so each item gets exactly one handler;
                    // a deferred Select would add another handler every time the list was
                    // enumerated.
                    m_SheetPermissions = sp.Select(o =>
                    {
                        o.Permission.PropertyChanged += OnPermissionChanged;
                        return o;
                    }).ToList();
                }
                return m_SheetPermissions;
            }
            set
            {
                if (m_SheetPermissions != value)
                {
                    // Before the cache is replaced, OnPermissionChanged is detached from the old
                    // items so they stop marking this group dirty; ToList is what makes the
                    // deferred Select actually run. The list stored here is overwritten on the
                    // next line.
                    if (m_SheetPermissions != null)
                    {
                        m_SheetPermissions = m_SheetPermissions.Select(o =>
                        {
                            o.Permission.PropertyChanged -= OnPermissionChanged;
                            return o;
                        }).ToList();
                    }
                    // Assigning null, as Save does, leaves the list to be rebuilt with fresh
                    // handlers by the getter.
                    m_SheetPermissions = value;
                    OnPropertyChanged("SheetPermissions");
                }
            }
        }
        public List<SystemObject> QueryPermissions
        {
            get
            {
                if (m_QueryPermissions == null)
                {
                    List<SystemObject> qp = SystemObject.SystemObjectsForGroup(Model, EntityTypes.Query);
                    m_QueryPermissions = qp.Select(o =>
                    {
                        o.Permission.PropertyChanged += OnPermissionChanged;
                        return o;
                    }).ToList();
                }
                return m_QueryPermissions;
            }
            set
            {
                if (m_QueryPermissions != value)
                {
                    if (m_QueryPermissions != null)
                    {
                        m_QueryPermissions = m_QueryPermissions.Select(o =>
                        {
                            o.Permission.PropertyChanged -= OnPermissionChanged;
                            return o;
                        }).ToList();
                    }
                    m_QueryPermissions = value;
                    OnPropertyChanged("QueryPermissions");
                }
            }
        }
        public List<SystemObject> ReportPermissions
        {
            get
            {
                if (m_ReportPermissions == null)
                {
                    List<SystemObject> qp = SystemObject.SystemObjectsForGroup(Model, EntityTypes.Report);
                    m_ReportPermissions = qp.Select(o =>
                    {
                        o.Permission.PropertyChanged += OnPermissionChanged;
                        return o;
                    }).ToList();
                }
                return m_ReportPermissions;
            }
            set
            {
                if (m_ReportPermissions != value)
                {
                    if (m_ReportPermissions != null)
                    {
                        m_ReportPermissions = m_ReportPermissions.Select(o =>
                        {
                            o.Permission.PropertyChanged -= OnPermissionChanged;
                            return o;
                        }).ToList();
                    }
                    m_ReportPermissions = value;
                    OnPropertyChanged("ReportPermissions");
                }
            }
        }
        public List<SystemObject> TransactionPermissions
        {
            get
            {
                if (m_TransactionPermissions == null)
                {
                    List<SystemObject> tp = SystemObject.SystemObjectsForGroup(Model, EntityTypes.Transaction);
                    m_TransactionPermissions = tp.Select(o =>
                    {
                        o.Permission.PropertyChanged += OnPermissionChanged;
                        return o;
                    }).ToList();
                }
                return m_TransactionPermissions;
            }
            set
            {
                if (m_TransactionPermissions != value)
                {
                    if (m_TransactionPermissions != null)
                    {
                        m_TransactionPermissions = m_TransactionPermissions.Select(o =>
                        {
                            o.Permission.PropertyChanged -= OnPermissionChanged;
                            return o;
                        }).ToList();
                    }
                    m_TransactionPermissions = value;
                    OnPropertyChanged("TransactionPermissions");
                }
            }
        }

        #endregion

        //Utilizar se houver necessidade de guardar as alterações de Permission feitas no grupo (fora da aba "Pemissões").
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Mirrors list changes into Model.Permissions: added items are appended, removed ones
            // are deleted by Id, and a Replace does both, removals first. For Add only the first
            // entry of NewItems is taken.
            Permission permission;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    permission = (e.NewItems[0] as Permission);
                    Model.Permissions.AddItem(permission);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    for (int i = 0; i < e.OldItems.Count; i++) {
                        permission = (e.OldItems[i] as Permission);
                        RemovePermission(permission.Id);
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    for (int i = 0; i < e.OldItems.Count; i++) {
                        permission = (e.OldItems[i] as Permission);
                        RemovePermission(permission.Id);
                    }
                    for (int i = 0; i < e.NewItems.Count; i++) {
                        permission = (e.NewItems[i] as Permission);
                        Model.Permissions.AddItem(permission);
                    }
                    break;
            }
        }
        /// <summary>
        /// Removes the first permission whose Id equals objId; returning right after Remove stops
        /// at one removal and keeps the loop from enumerating a collection it has just changed.
        /// With no match the list is left as it was.
        /// </summary>
        public void RemovePermission(String objId) {
            foreach (var permission in Model.Permissions) {
                if (permission.Id == objId) {
                    Model.Permissions.Remove(permission);
                    return;
                }
            }
        }
        private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }
        private void CommandCancel_Executed(Object args)
        {
            // args is a CancelEventArgs when the command comes from a window's closing event, and
            // null or another type when invoked as a plain command; setting e.Cancel = true is how
            // the close is vetoed in the first case.
            CancelEventArgs e = args as CancelEventArgs;
            try {
                // Pending changes mean either a dirty Model or a new permission with a type other
                // than None in any of the four lists. Reading those lists here loads any that were
                // not yet loaded.
                if (Model.IsDirty || VerifyNewPermissions()) {
                    var result = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                                  "Deseja salvar estas alterações antes de fechar?", Util.App.Title,
                                  MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                  MessageBoxResult.Yes, MessageBoxOptions.None);
                    // Yes saves only a valid group; a non-null Error after Save is taken as a
                    // failed save, so the window stays open.
                    if (result == MessageBoxResult.Yes) {
                        if (Model.IsValid) {
                            Save();
                            if (Error != null) {
                                if (e != null)
                                    e.Cancel = true;
                                return;
                            }
                        }
                        else {
                            Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title,
                            MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                            if (e != null)
                                e.Cancel = true;
                            return;
                        }
                    }
                    else {
                        // Cancel keeps the window open; No discards changes through DoCancel and
                        // goes on to close.
                        if (result == MessageBoxResult.Cancel) {
                            if (e != null)
                                e.Cancel = true;
                            return;
                        }
                        else {
                            DoCancel();
                        }
                    }
                }
                else {
                    DoCancel();
                }

                // Reached only after a save or a discard. Closing stays true while the close
                // notification and the parent unlock run, and the finally block sets it back to
                // false on every path.
                Closing = true;

                // When e is set the window is already closing, so the notification is raised only
                // for a close started by the command.
                if (e == null)
                    CloseNotification.Raise(null);

                Parent.RaiseUnlockWindowUpdate();
            }
            catch (Exception ex) {
                if (e != null)
                    e.Cancel = true;
                Util.ShowEventHandlerError(ex);
            }
            finally {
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
                Save();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        private bool CanExecute_CommandSave(Object args)
        {
            // Enabled only when there is something to save and it passes validation; permission
            // edits make Model dirty through OnPermissionChanged, which is what enables this.
            var resultado = (Model.IsDirty && Model.IsValid);
            return resultado;
        }
        /// <summary>
        /// Salva o grupo de usuários buscado dos parâmetros e mostra mensagem de confirmação.
        /// </summary>
        public void Save(Boolean silent = false) {
            try {
                using (new WpfHourGlass()) {
                    bool isNew = Model.IsNew;
                    AddNewPermissions();
                    DoSave();
                    if (Error == null) {
                        // Setting each list to null detaches its handlers, and the next read
                        // rebuilds it from SystemObjectsForGroup.
                        SheetPermissions = null;
                        QueryPermissions = null;
                        TransactionPermissions = null;
                        ReportPermissions = null;
                        if (!silent)
                            Util.MessageBox("Dados salvos com sucesso!", Util.App.Title,
                                      MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    }
                }
            }
            catch (Exception ex) {
                throw ex;
            }
        }
        /// <summary>
        /// Reading the four properties loads any list not yet loaded. A permission is added only if
        /// it is new, has a type other than PermissionTypes.None, and is not already in
        /// Model.Permissions. The lists are cleared only on success, so the Contains check keeps a
        /// second Save after a failed one from adding the same object twice. Example: a new
        /// permission left at None is skipped.
        /// </summary>
        private void AddNewPermissions() {

            foreach (var item in SheetPermissions) {
                if (item.Permission.IsNew && item.Permission.PermissionTypes != PermissionTypes.None && !Model.Permissions.Contains(item.Permission)) {
                    Model.Permissions.AddItem(item.Permission);
                }
            }
            foreach (var item in TransactionPermissions) {
                if (item.Permission.IsNew && item.Permission.PermissionTypes != PermissionTypes.None && !Model.Permissions.Contains(item.Permission)) {
                    Model.Permissions.AddItem(item.Permission);
                }
            }
            foreach (var item in ReportPermissions) {
                if (item.Permission.IsNew && item.Permission.PermissionTypes != PermissionTypes.None && !Model.Permissions.Contains(item.Permission)) {
                    Model.Permissions.AddItem(item.Permission);
                }
            }
            foreach (var item in QueryPermissions) {
                if (item.Permission.IsNew && item.Permission.PermissionTypes != PermissionTypes.None && !Model.Permissions.Contains(item.Permission)) {
                    Model.Permissions.AddItem(item.Permission);
                }
            }
        }
        /// <summary>
        /// Same test as AddNewPermissions without the Contains check; returns true at the first
        /// match, so later lists are not scanned. returnValue is only ever false.
        /// </summary>
        private bool VerifyNewPermissions() {

            bool returnValue = false;
            foreach (var item in SheetPermissions) {
                if (item.Permission.IsNew && item.Permission.PermissionTypes != PermissionTypes.None) {
                    return true;
                }
            }
            foreach (var item in TransactionPermissions) {
                if (item.Permission.IsNew && item.Permission.PermissionTypes != PermissionTypes.None) {
                    return true;
                }
            }
            foreach (var item in ReportPermissions) {
                if (item.Permission.IsNew && item.Permission.PermissionTypes != PermissionTypes.None) {
                    return true;
                }
            }
            foreach (var item in QueryPermissions) {
                if (item.Permission.IsNew && item.Permission.PermissionTypes != PermissionTypes.None) {
                    return true;
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Any property change on any watched permission marks the group dirty, which enables Save
        /// and triggers the prompt on cancel.
        /// </summary>
        private void OnPermissionChanged(object sender, PropertyChangedEventArgs e) {
            Model.MarkMeDirty();
        }
    }
}

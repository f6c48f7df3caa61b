namespace ClientPA.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using BusinessPA.BusObjects;
    using ClientPA.Behaviours;
    using ClientPA.Views;
    using MineRex;
    using MineRex.Interactions;
    using MineRex.ViewModels;

    /// <summary>
    /// View model whose inherited Model is the DragDropListCollectionView of UAMemberVM user
    /// entries; it also raises LockWindowUpdate and UnlockWindowUpdate around dialogs and exposes
    /// Model again through the explicit IUserVMParent implementation at the end of the class.
    /// </summary>
    [Serializable]
    public class UsersEditorVM: MyCSLAViewModel<DragDropListCollectionView>, ILockWindowUpdate, ISetCommandbindings, IUserVMParent
    {
        /// <summary>
        /// Monitor used only by RaiseLockWindowUpdate and RaiseUnlockWindowUpdate, so the re-check
        /// of each event and its invocation happen under the same lock.
        /// </summary>
        private object lockobj = new object();

        /// <summary>
        /// Filled once in MyInitializeThis with fourteen CommandBindings that map each
        /// RoutedCommand or ApplicationCommand to its Executed and CanExecute handlers in this
        /// class.
        /// </summary>
        private CommandBindingCollection m_CommandBindings;
        public CommandBindingCollection CommandBindings
        {
            get { return m_CommandBindings; }
            // PropertyChanged is raised only when a different collection instance is assigned;
            // adding bindings to the existing collection raises nothing here.
            set
            {
                if (m_CommandBindings != value)
                {
                    m_CommandBindings = value;
                    OnPropertyChanged("CommandBindings");
                }
            }
        }
        /// <summary>
        /// Holds the KeyBindings that give keyboard shortcuts to the commands bound in
        /// CommandBindings; filled once in MyInitializeThis.
        /// </summary>
        private InputBindingCollection m_InputBindings;
        public InputBindingCollection InputBindings
        {
            get { return m_InputBindings; }
            set
            {
                if (m_InputBindings != value)
                {
                    m_InputBindings = value;
                    OnPropertyChanged("InputBindings");
                }
            }
        }

        /// <summary>
        /// Set to true only while EditUser or CreateUser swap entries in the user list, and reset
        /// to false in their finally blocks and in the finally blocks of the New command handlers,
        /// so it can't stay true after an exception.
        /// </summary>
        public bool BypassUserActions { get; set; }

        /// <summary>
        /// One shared tree view model; the constructor assigns this same instance to every user
        /// entry, so tree focus and selection state are common to the list and the tree.
        /// </summary>
        private UnidadesAdministrativasVM m_UnidadesAdministrativas;
        public UnidadesAdministrativasVM UnidadesAdministrativas
        {
            // Created on first read with this class as its parent; the lazy creation itself raises
            // no PropertyChanged, only a later assignment through the setter does.
            get
            {
                if (m_UnidadesAdministrativas == null)
                    m_UnidadesAdministrativas = new UnidadesAdministrativasVM(this);
                return m_UnidadesAdministrativas;
            }
            set
            {
                if (m_UnidadesAdministrativas != value)
                {
                    m_UnidadesAdministrativas = value;
                    OnPropertyChanged("UnidadesAdministrativas");
                }
            }
        }

        /// <summary>
        /// Tracks Model.CurrentItem through OnCurrentChanged; many CanExecute handlers enable their
        /// command only when it isn't null.
        /// </summary>
        private UAMemberVM m_SelectedUser;
        public UAMemberVM SelectedUser
        {
            get { return m_SelectedUser; }
            set
            {
                if (m_SelectedUser != value)
                {
                    m_SelectedUser = value;
                    OnPropertyChanged("SelectedUser");
                }
            }
        }

        /// <summary>
        /// All setup happens in MyInitializeThis, so the view model has a loaded user list and its
        /// command bindings as soon as construction returns.
        /// </summary>
        public UsersEditorVM()
        {
            MyInitializeThis();
        }

        /// <summary>
        /// Loads the users, builds the list view, hooks current-item tracking and creates every
        /// command and key binding, all under a WpfHourGlass that is disposed when the using block
        /// ends.
        /// </summary>
        private void MyInitializeThis()
        {
            using (new WpfHourGlass())
            {
                //fetch all users

                var uamemberslist =
                    from u in colUSER.GetcolUSER()
                    orderby u.Name, u.CustomerCode
                    select new UAMemberVM(null, u, null, false);

                // The deferred query runs here, when the ObservableCollection copies it; for users
                // A(Name "Ana", code 2) and B("Ana", code 1), B comes first because CustomerCode
                // breaks the tie.
                base.Model = new DragDropListCollectionView(new ObservableCollection<UAMemberVM>(uamemberslist), null, null, null);
                // Subscribed after Model is assigned, because OnCurrentChanged reads
                // Model.CurrentItem; without it SelectedUser would never follow the list's current
                // item.
                Model.CurrentChanged += OnCurrentChanged;

                // Iterates the view rather than the source, giving each entry the shared
                // UnidadesAdministrativas so that SelectedUser.UnidadesAdministrativas in
                // CopyCommandCanExecute reaches the same tree state.
                foreach (UAMemberVM item in Model)
                    item.UnidadesAdministrativas = this.UnidadesAdministrativas;

                // Each instance creates its own RoutedCommand objects owned by this type; the
                // read-only properties below return these same instances, which the bindings below
                // also use.
                commandDeactivate = new RoutedCommand("CommandDeactivate", typeof(UsersEditorVM));
                commandDeleteUsers = new RoutedCommand("CommandDeleteUsers", typeof(UsersEditorVM));
                commandNewUser = new RoutedCommand("CommandNewUser", typeof(UsersEditorVM));
                commandEditUser = new RoutedCommand("CommandEditUser", typeof(UsersEditorVM));
                commandDeleteUA = new RoutedCommand("CommandDeleteUA", typeof(UsersEditorVM));
                commandNewUA = new RoutedCommand("CommandNewUA", typeof(UsersEditorVM));
                commandEditUA = new RoutedCommand("CommandEditUA", typeof(UsersEditorVM));
                commandClose = new RoutedCommand("CommandClose", typeof(UsersEditorVM));

                // Assigned through the setters so a view already bound to these properties
                // receives PropertyChanged for the new collections.
                this.CommandBindings = new CommandBindingCollection();
                this.InputBindings = new InputBindingCollection();

                CommandBinding command;
                KeyBinding inputbinding;

                // Custom commands bind to handlers that act on a fixed kind of target, users or
                // tree members, with their own CanExecute rules.
                command = new CommandBinding(CommandDeactivate, CommandDeactivate_Executed, CanExecute_CommandDeactivate);
                this.CommandBindings.Add(command);

                command = new CommandBinding(CommandNewUser, CommandNewUser_Executed, CanExecute_CommandNewUser);
                this.CommandBindings.Add(command);

                command = new CommandBinding(CommandEditUser, CommandEditUser_Executed, CanExecute_CommandEditUser);
                this.CommandBindings.Add(command);

                command = new CommandBinding(CommandDeleteUsers, CommandDeleteUsers_Executed, CanExecute_CommandDeleteUsers);
                this.CommandBindings.Add(command);

                command = new CommandBinding(CommandNewUA, CommandNewUA_Executed, CanExecute_CommandNewUA);
                this.CommandBindings.Add(command);

                command = new CommandBinding(CommandEditUA, CommandEditUA_Executed, CanExecute_CommandEditUA);
                this.CommandBindings.Add(command);

                command = new CommandBinding(CommandDeleteUA, CommandDeleteUA_Executed, CanExecute_CommandDeleteUA);
                this.CommandBindings.Add(command);

                // Delete, Open and New are generic ApplicationCommands whose handlers choose
                // between the user path and the tree path by FocusedObject; Open is served by the
                // edit handler.
                command = new CommandBinding(ApplicationCommands.Delete, CommandDelete_Executed, CanExecute_CommandDelete);
                this.CommandBindings.Add(command);

                command = new CommandBinding(ApplicationCommands.Open, CommandEdit_Executed, CanExecute_CommandEdit);
                this.CommandBindings.Add(command);

                command = new CommandBinding(ApplicationCommands.New, CommandNew_Executed, CanExecute_CommandNew);
                this.CommandBindings.Add(command);

                // Paste, Cut and Copy use the custom clipboard formats "CopyUAMemberVM" and
                // "CutUAMemberVM" rather than text.
                command = new CommandBinding(ApplicationCommands.Paste, PasteCommandExecuted, PasteCommandCanExecute);
                this.CommandBindings.Add(command);

                command = new CommandBinding(ApplicationCommands.Cut, CutCommandExecuted, CutCommandCanExecute);
                this.CommandBindings.Add(command);

                command = new CommandBinding(ApplicationCommands.Copy, CopyCommandExecuted, CopyCommandCanExecute);
                this.CommandBindings.Add(command);

                // Close routes through CommandClose_Executed, which raises CloseNotification
                // instead of closing a window directly.
                command = new CommandBinding(ApplicationCommands.Close, CommandClose_Executed, CanExecute_CommandClose);
                this.CommandBindings.Add(command);

                // CommandDeactivate is the only custom command given a shortcut, Ctrl+Shift+D; the
                // other gestures below target ApplicationCommands.
                inputbinding = new KeyBinding(CommandDeactivate, new KeyGesture(Key.D, ModifierKeys.Control | ModifierKeys.Shift));
                this.InputBindings.Add(inputbinding);

                inputbinding = new KeyBinding(ApplicationCommands.Cut, new KeyGesture(Key.X, ModifierKeys.Control));
                this.InputBindings.Add(inputbinding);

                inputbinding = new KeyBinding(ApplicationCommands.Copy, new KeyGesture(Key.C, ModifierKeys.Control));
                this.InputBindings.Add(inputbinding);

                inputbinding = new KeyBinding(ApplicationCommands.Paste, new KeyGesture(Key.V, ModifierKeys.Control));
                this.InputBindings.Add(inputbinding);

                inputbinding = new KeyBinding(ApplicationCommands.Open, new KeyGesture(Key.O, ModifierKeys.Control));
                this.InputBindings.Add(inputbinding);

                inputbinding = new KeyBinding(ApplicationCommands.New, new KeyGesture(Key.N, ModifierKeys.Control));
                this.InputBindings.Add(inputbinding);

                // Plain Delete with no modifier keys triggers the focus-dependent delete handler.
                inputbinding = new KeyBinding(ApplicationCommands.Delete, new KeyGesture(Key.Delete));
                this.InputBindings.Add(inputbinding);

                // Alt+F4 is bound to the Close command, so closing by keyboard also goes through
                // CloseNotification.
                inputbinding = new KeyBinding(ApplicationCommands.Close, new KeyGesture(Key.F4, ModifierKeys.Alt));
                this.InputBindings.Add(inputbinding);
            }
        }

        #region browse

        /// <summary>
        /// Copies the ids of every user flagged IsSelectedOnList, not only SelectedUser, under
        /// "CopyUAMemberVM"; with three listed users of which two are flagged, the clipboard
        /// receives a two-entry List&lt;UAMemberData&gt; of type User.
        /// </summary>
        private void CopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Clearing first means any early return leaves the clipboard empty, so an older
                // cut can't be pasted by mistake after a refused copy.
                Clipboard.Clear();
                // Copy acts only when the user list has focus and SelectedUser is itself flagged,
                // matching the conditions in CopyCommandCanExecute.
                if (!UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList) || SelectedUser == null || !SelectedUser.IsSelectedOnList) return;
                var memberslist = new List<UAMemberData>();
                // Walks the entries reached through UnidadesAdministrativas.Parent.Model, so a
                // multi-selection contributes every flagged user.
                foreach(UAMemberVM m in UnidadesAdministrativas.Parent.Model)
                {
                    if (m.IsSelectedOnList)
                    {
                        var u = m.Model as User;
                        memberslist.Add(new UAMemberData(u.Id, UAMemberType.User));
                    }
                }
                Clipboard.Clear();
                // The format name must match the string PasteCommandExecuted checks with
                // ContainsData and GetData, or paste won't find the data.
                Clipboard.SetDataObject(new DataObject("CopyUAMemberVM", memberslist));
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private void CopyCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only for a user entry that is flagged, with focus on the user list; the
            // focus is read through the entry's own UnidadesAdministrativas, which the constructor
            // set to the shared instance.
            e.CanExecute = SelectedUser != null
                  && SelectedUser.Model is User
                  && SelectedUser.IsSelectedOnList
                  && SelectedUser.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList);
        }

        /// <summary>
        /// Pastes clipboard data into a target tree node chosen by focus: copied users are
        /// reparented and moved in the tree, while cut users and units are reparented, persisted
        /// and then moved, with in-memory rollback if persisting fails.
        /// </summary>
        private void PasteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    // Target selection: with tree focus the selected tree item must be a
                    // UnidadeAdministrativa, otherwise paste does nothing.
                    UAMemberVM target = null;
                    if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                    {
                        if ((UnidadesAdministrativas.SelectedTreeItem != null) && (UnidadesAdministrativas.SelectedTreeItem.Model is UnidadeAdministrativa))
                            target = UnidadesAdministrativas.SelectedTreeItem;
                        else
                            return;
                    }
                    // With list focus a selected unit in the list wins; if the selected list item
                    // is a user, the unit selected in the tree receives the paste instead; with
                    // nothing selected in the list the tree selection is used if it is a unit.
                    if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                    {
                        if (UnidadesAdministrativas.SelectedListItem != null)
                        {
                            if (UnidadesAdministrativas.SelectedListItem.Model is UnidadeAdministrativa)
                                target = UnidadesAdministrativas.SelectedListItem;
                            else if (UnidadesAdministrativas.SelectedTreeItem.Model is UnidadeAdministrativa)
                                target = UnidadesAdministrativas.SelectedTreeItem;
                            else
                            {
                                return;
                            }
                        }
                        else if ((UnidadesAdministrativas.SelectedTreeItem != null) && (UnidadesAdministrativas.SelectedTreeItem.Model is UnidadeAdministrativa))
                            target = UnidadesAdministrativas.SelectedTreeItem;
                        else
                        {
                            return;
                        }
                    }
                    if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                    {
                        //enquanto não definir estrategia para renomear arquivos de usuario, sai
                        return; 
                    }

                    // target stays null when no branch above chose one, for example when focus is
                    // on the users list.
                    if (target == null)
                        return;

                    //--------------------------------
                    // Copiando
                    if (Clipboard.ContainsData("CopyUAMemberVM"))
                    {
                        // The as-cast yields null if the format holds anything but a
                        // List<UAMemberData>, and paste then stops without changes.
                        var tmp = Clipboard.GetDataObject().GetData("CopyUAMemberVM") as List<UAMemberData>;
                        if (tmp == null) return;
                        // Joins clipboard ids against the user list by User Id; the result follows
                        // clipboard order and drops ids no longer in the list, so clipboard [A, C]
                        // with list [A, B, C] gives pastelist [A, C].
                        var enumerableitems = Model.SourceCollection as IEnumerable<UAMemberVM>;
                        var pastelist = new List<UAMemberVM>(from m in tmp join u in enumerableitems.AsEnumerable() on m.Id equals (u.Model as User).Id select u);
                        //too complicated to copy users, make a new copy, just move
                        var usersupdate = new List<User>();
                        // Index-aligned with usersupdate: oldUAsIds[i] is the previous
                        // IdUnidadeAdministrativa of usersupdate[i], which the rollback loops rely
                        // on.
                        var oldUAsIds = new List<string>();
                        foreach (var item in pastelist)
                        {
                            var user = item.Model as User;
                            if (user != null)
                            {
                                // The root node can't hold users; the InfoException is caught by
                                // the outer handler and shown to the user.
                                if (target.IsRoot)
                                    throw new InfoException("Não é possível colar usuários diretamente no item raiz.");

                                oldUAsIds.Add(user.IdUnidadeAdministrativa);
                                // Reparenting is done by rewriting the user's
                                // IdUnidadeAdministrativa to the target unit's Id; nothing is
                                // persisted until the whole list has been processed.
                                user.IdUnidadeAdministrativa = (target.Model as UnidadeAdministrativa).Id;
                                usersupdate.Add(user);
                                continue;
                            }
                            else
                            {
                                //rollback user updates
                                for (int i = 0; i < oldUAsIds.Count; i++) usersupdate[i].IdUnidadeAdministrativa = oldUAsIds[i];
                                // Restores every user changed so far before showing the message
                                // that units can only be moved, so a refused paste leaves no
                                // in-memory edits behind.
                                Util.MessageBox("Não é permitido copiar unidades administrativas, apenas move-las.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                                return;
                            }
                        }

                        //try to update BD
                        try { cmdUpdateMultipleUsers.Execute(usersupdate); }
                        catch (Exception ex)
                        {
                            //rollback user updates
                            for (int i = 0; i < oldUAsIds.Count; i++) usersupdate[i].IdUnidadeAdministrativa = oldUAsIds[i];
                            // After restoring the old parent ids the exception goes to the outer
                            // catch for display, and the tree-update block below never runs.
                            throw ex;
                        }

                        //update UA Tree
                        try
                        {
                            // A pasted user already in the tree is detached from its old parent
                            // and re-added under target; one not yet in the tree gets a new node
                            // built with target as parent. Either way it ends up as a single child
                            // of target.
                            foreach (var item in pastelist)
                            {
                                if (item.Model is User)
                                {
                                    var itexists = UnidadesAdministrativas.Root.FindMember((item.Model as User).Id, UAMemberType.User);
                                    
                                    if (itexists == null)
                                        itexists = new UAMemberVM(UnidadesAdministrativas, item.Model, target, false);
                                    else
                                        itexists.Parent.RemoveChild(itexists);
                                    
                                    target.AddChild(itexists);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The database already holds the new parents at this point, so instead
                            // of rolling back the handler reports the error and raises
                            // CloseNotification to end the window.
                            Util.ShowEventHandlerError(ex);
                            Util.MessageBox("Erro fatal. Esta operação não pode continuar.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                            CloseNotification.Raise(null);
                            return;
                        }
                    }
                    //--------------------------------
                    // Cortando + colando
                    else if (Clipboard.ContainsData("CutUAMemberVM"))
                    {
                        // Cut data holds both users and units, so each entry is located in the
                        // tree by id and member type rather than in the user list.
                        var tmp = Clipboard.GetDataObject().GetData("CutUAMemberVM") as List<UAMemberData>;
                        if (tmp == null) return;
                        var pastelist = new List<UAMemberVM>();
                        var usersupdate = new List<User>();
                        var uasupdate = new List<UnidadeAdministrativa>();
                        var olduasids = new List<string>();
                        var oldusersids = new List<string>();                        
                        // The first item of the tree view is taken as the root for every
                        // FindMember lookup.
                        var root = (UnidadesAdministrativas.Model.GetItemAt(0) as UAMemberVM);
                        foreach (var item in tmp)
                        {
                            // A missing node aborts the whole paste before any database call,
                            // through the outer catch.
                            var uamem = root.FindMember(item.Id, item.MemberType);
                            if (uamem == null) throw new Exception("Erro na localização de dados de objeto sendo movido.");
                            
                            // Users and units are collected in one list; later steps split them
                            // again by Model type.
                            pastelist.Add(uamem);
                            if (uamem.Model is User)
                            {
                                if (target.IsRoot)
                                    throw new InfoException("Não é possível colar usuários diretamente no item raiz.");

                                var user = uamem.Model as User;
                                oldusersids.Add(user.IdUnidadeAdministrativa);
                                user.IdUnidadeAdministrativa = (target.Model as UnidadeAdministrativa).Id;
                                usersupdate.Add(user);
                                continue;
                            }
                            else
                            {
                                // Rejects moving a unit onto itself or into its own subtree, as
                                // the message states; both user and unit changes made so far are
                                // restored first.
                                if ((uamem == target) || target.DoVerifyIfIsAncestor(uamem))
                                {
                                    //rollback updates
                                    for (int p = 0; p < oldusersids.Count; p++) usersupdate[p].IdUnidadeAdministrativa = oldusersids[p];
                                    for (int p = 0; p < olduasids.Count; p++) uasupdate[p].IdPai = olduasids[p];
                                    Util.MessageBox("Uma unidade não pode ser movida para si mesma ou um de seus descendentes.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                                    return;
                                }

                                var uem = uamem.Model as UnidadeAdministrativa;
                                // Index-aligned with uasupdate: olduasids[i] is the former IdPai
                                // of uasupdate[i].
                                olduasids.Add(uem.IdPai);
                                uem.IdPai = (target.Model as UnidadeAdministrativa).Id;
                                uasupdate.Add(uem);
                                continue;
                            }
                        }

                        // Users are persisted and moved before units; if cut data holds only units
                        // this block is skipped.
                        if (usersupdate.Count > 0)
                        {
                            //try to update BD
                            try { cmdUpdateMultipleUsers.Execute(usersupdate); }
                            catch (Exception ex)
                            {
                                //rollback updates
                                for (int i = 0; i < oldusersids.Count; i++) usersupdate[i].IdUnidadeAdministrativa = oldusersids[i];
                                // Unit IdPai values changed in memory are restored too, because
                                // the failing user update means the unit update below never runs.
                                for (int i = 0; i < olduasids.Count; i++) uasupdate[i].IdPai = olduasids[i];
                                throw ex;
                            }

                            //update UA Tree
                            try
                            {
                                // Each moved user node is removed from its current parent before
                                // being added under target, so it never appears twice.
                                foreach (var item in pastelist)
                                {
                                    if (item.Model is User)
                                    {
                                        item.Parent.RemoveChild(item);
                                        target.AddChild(item);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Util.ShowEventHandlerError(ex);
                                Util.MessageBox("Erro fatal. Esta operação não pode continuar.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                                CloseNotification.Raise(null);
                                return;
                            }
                        }

                        // Units are persisted in a separate call; if it throws, only IdPai is
                        // restored. Example: cut one user and one unit, the user update succeeds,
                        // the unit update throws: the user stays moved in the database and tree,
                        // and the unit keeps its old parent.
                        if (uasupdate.Count > 0)
                        {
                            //try to update BD
                            try { cmdUpdateMultipleUnidadesAdministrativas.Execute(uasupdate); }
                            catch (Exception ex)
                            {
                                //rollback updates
                                for (int i = 0; i < olduasids.Count; i++) uasupdate[i].IdPai = olduasids[i];
                                // The exception reaches the outer catch, which displays it; the
                                // unit nodes are not moved.
                                throw ex;

                            }

                            //update UA Tree
                            try
                            {
                                // Unit nodes are moved the same way as users: detach from the
                                // current parent, then add under target.
                                foreach (var item in pastelist)
                                {
                                    if (item.Model is UnidadeAdministrativa)
                                    {
                                        item.Parent.RemoveChild(item);
                                        target.AddChild(item);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Util.ShowEventHandlerError(ex);
                                Util.MessageBox("Erro fatal. Esta operação não pode continuar.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                                CloseNotification.Raise(null);
                                return;
                            }
                        }
                    }

                    //-----------------------------------
                    if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                        target.IsSelected = true;
                    else
                        target.IsSelectedOnList = true;

                    // After the target is selected in whichever control had focus, its children
                    // are re-sorted so pasted nodes take their ordered place.
                    target.ReorderChildren();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Enables paste only when the tree selection is a unit, focus is on the tree or member
        /// list, and one of the two custom formats is on the clipboard.
        /// </summary>
        private void PasteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Set to false before any check so an early return or a caught exception leaves
                // the command disabled.
                e.CanExecute = false;
                if ((UnidadesAdministrativas.SelectedTreeItem == null) || !(UnidadesAdministrativas.SelectedTreeItem.Model is UnidadeAdministrativa))
                    return;

                e.CanExecute = (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree) ||
                                UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList)) &&
                               (Clipboard.ContainsData("CopyUAMemberVM") || Clipboard.ContainsData("CutUAMemberVM"));
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Puts the selected tree node, or the flagged children of the tree selection when the
        /// member list has focus, on the clipboard as "CutUAMemberVM"; nothing is moved until
        /// paste.
        /// </summary>
        private void CutCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // The clipboard is emptied before the focus checks, so a refused cut also discards
                // earlier copy or cut data.
                Clipboard.Clear();
                if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    // Refuses a missing tree selection and the root unit; any other unit or user
                    // node can be cut.
                    if ((UnidadesAdministrativas.SelectedTreeItem == null) ||
                        ((UnidadesAdministrativas.SelectedTreeItem.Model is UnidadeAdministrativa) &&
                         (UnidadesAdministrativas.SelectedTreeItem.Model as UnidadeAdministrativa).IsRoot)) return;
                    CutFromMembersTree(UnidadesAdministrativas.SelectedTreeItem);
                }
                else if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    // In the member list the candidates are the children of the tree selection, so
                    // a user selected in the tree has nothing to cut.
                    if (UnidadesAdministrativas.SelectedTreeItem == null || UnidadesAdministrativas.SelectedTreeItem.Model is User) return;
                    CutFromMembersList(UnidadesAdministrativas.SelectedTreeItem);
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// With the users list focused it is enabled whenever SelectedUser is set; in the tree, for
        /// any selected node except the root unit; in the member list, whenever an item is selected
        /// there.
        /// </summary>
        private void CutCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList))
            {
                e.CanExecute = SelectedUser != null;
                return;
            }
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                if (UnidadesAdministrativas.SelectedTreeItem != null)
                {
                    if (UnidadesAdministrativas.SelectedTreeItem.Model is UnidadeAdministrativa)
                        e.CanExecute = !(UnidadesAdministrativas.SelectedTreeItem.Model as UnidadeAdministrativa).IsRoot;
                    else
                        e.CanExecute = true;
                }
                else
                {
                    e.CanExecute = false;
                    return;
                }
            }
            else if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                e.CanExecute = UnidadesAdministrativas.SelectedListItem != null;
            else
            {
                e.CanExecute = false;
                return;
            }
        }

        /// <summary>
        /// Stores exactly one entry, typed User or UA from source.MemberType, so paste can locate
        /// it with FindMember by id and type.
        /// </summary>
        private void CutFromMembersTree(UAMemberVM source)
        {
            Clipboard.Clear();
            List<UAMemberData> users;
            if (source.MemberType == UAMemberType.User)
                users = new List<UAMemberData>() { new UAMemberData((source.Model as User).Id, UAMemberType.User) };
            else
                users = new List<UAMemberData>() { new UAMemberData((source.Model as UnidadeAdministrativa).Id, UAMemberType.UA) };
            Clipboard.SetDataObject(new DataObject("CutUAMemberVM", users));
        }

        /// <summary>
        /// Collects every child of source flagged IsSelectedOnList; an empty result is still placed
        /// on the clipboard, and paste then moves nothing but still selects and re-sorts the
        /// target.
        /// </summary>
        private void CutFromMembersList(UAMemberVM source)
        {
            var users = new List<UAMemberData>();
            foreach (UAMemberVM item in source.Children)
            {
                if (item.IsSelectedOnList)
                {
                    if (item.MemberType == UAMemberType.User)
                        users.Add(new UAMemberData((item.Model as User).Id, UAMemberType.User));
                    else
                        users.Add(new UAMemberData((item.Model as UnidadeAdministrativa).Id, UAMemberType.UA));
                }
            }
            Clipboard.Clear();
            Clipboard.SetDataObject(new DataObject("CutUAMemberVM", users));
        }
        #endregion

        #region commands
        /// <summary>
        /// Command fields are created once in MyInitializeThis and exposed through getters only;
        /// the CommandBindings use these same instances.
        /// </summary>
        private RoutedCommand commandClose;
        public RoutedCommand CommandClose
        {
            get { return commandClose; }
        }
        private RoutedCommand commandDeactivate;
        public RoutedCommand CommandDeactivate
        {
            get { return commandDeactivate; }
        }
        private RoutedCommand commandNewUser;
        public RoutedCommand CommandNewUser
        {
            get { return commandNewUser; }
        }
        private RoutedCommand commandEditUser;
        public RoutedCommand CommandEditUser
        {
            get { return commandEditUser; }
        }
        private RoutedCommand commandDeleteUsers;
        public RoutedCommand CommandDeleteUsers
        {
            get { return commandDeleteUsers; }
        }
        private RoutedCommand commandNewUA;
        public RoutedCommand CommandNewUA
        {
            get { return commandNewUA; }
        }
        private RoutedCommand commandDeleteUA;
        public RoutedCommand CommandDeleteUA
        {
            get { return commandDeleteUA; }
        }
        private RoutedCommand commandEditUA;
        public RoutedCommand CommandEditUA
        {
            get { return commandEditUA; }
        }

        #region close window
        /// <summary>
        /// Closing is delegated to whatever handles CloseNotification; any error is shown instead
        /// of thrown.
        /// </summary>
        private void CommandClose_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                CloseNotification.Raise(null);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Close is enabled in every state.
        /// </summary>
        private void CanExecute_CommandClose(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }
        #endregion close window

        #region desativar user

        /// <summary>
        /// Flips Active on every flagged user in the list: inactive users are activated and active
        /// ones deactivated, after a confirmation worded for the mix, an admin check, and a single
        /// persisted update.
        /// </summary>
        private void CommandDeactivate_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    var cnt = 0;
                    var selected = false;
                    var deselected = false;
                    // stati keeps each user's Active value at the same index as users, so a
                    // failure can restore every flag.
                    var stati = new List<bool>();
                    var users = new List<User>();
                    // Walks by index through the source collection, collecting flagged entries;
                    // deselected marks that some will be activated, selected that some will be
                    // deactivated.
                    for (int i = 0; i < Model.Count; i++)
                    {
                        var member = ((Model.SourceCollection as ObservableCollection<UAMemberVM>)[i]);
                        if (member.IsSelectedOnList)
                        {
                            var user = member.Model as User;
                            stati.Add(user.Active);
                            if (user.Active == false) //está inativo, vai ativar
                                deselected = true; //selecionado para ativação
                            else
                            {
                                selected = true; //selecionado para desativação
                                // cnt counts only active admins, because only those lose active
                                // status; inactive admins being activated don't count.
                                if (user.IsAdmin)
                                    cnt++;
                            }
                            users.Add(user);
                        }
                    }

                    if (users.Count > 0)
                    {
                        // Three prompts: a mixed one when both activation and deactivation are
                        // pending, one for activation only, one for deactivation only; answering
                        // No ends the handler with nothing changed.
                        if ((deselected && selected))
                        {
                            if (Util.MessageBox("Tem certeza de que pretende ativar/desativar os usuários selecionados?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) return;
                        }
                        else if (deselected)
                        {
                            if (Util.MessageBox("Tem certeza de que pretende ativar o(s) usuário(s) selecionado(s)?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) return;
                        }
                        else
                        {
                            if (Util.MessageBox("Tem certeza de que pretende desativar o(s) usuário(s) selecionado(s)?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) return;
                        }

                        try
                        {
                            // Refuses when deactivation would leave no active admin: with 2 active
                            // admins in the system, deactivating both gives 2 <= 2 and is refused,
                            // while deactivating one gives 2 > 1 and proceeds.
                            if (cnt > 0)
                            {
                                int active_admin_users = cmdCountActiveAdminUsers.Execute();
                                if (active_admin_users <= cnt)
                                {
                                    Util.MessageBox("Ao menos um usuário administrador precisa permanecer ativo no sistema para que outros sejam desativados ou excluídos.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                                    return;
                                }
                            }

                            // Active is toggled in memory before the update call, so the persisted
                            // state is the flipped one.
                            foreach (var item in users)
                                item.Active = !item.Active;

                            cmdUpdateMultipleUsers.Execute(users);

                            // ApplyEdit commits the new Active value and BeginEdit opens a fresh
                            // edit level, leaving each user ready for later edits.
                            foreach (var item in users)
                            {
                                item.ApplyEdit();
                                item.BeginEdit();
                            }

                            // The success message mirrors the confirmation choice, and uses
                            // singular or plural by users.Count.
                            if (selected && deselected)
                            {
                                Util.MessageBox("Usuário(s) ativado(s)/desativado(s) com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                            }
                            else if (deselected)
                            {
                                if (users.Count > 1)
                                    Util.MessageBox("Usuários ativados com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                                else
                                    Util.MessageBox("Usuário ativado com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                            }
                            else
                            {
                                if (users.Count > 1)
                                    Util.MessageBox("Usuários desativados com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                                else
                                    Util.MessageBox("Usuário desativado com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            //restore status
                            for (int i = 0; i < users.Count; i++) users[i].Active = stati[i];                            
                            Util.ShowEventHandlerError(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private void CanExecute_CommandDeactivate(object sender, CanExecuteRoutedEventArgs args)
        {
            // Counts flagged entries in the source collection; the command is enabled only for
            // exactly one, with user-list focus, a SelectedUser, and that user's
            // CanExecuteMethod("Desativar") returning true.
            var cnt = (Model.SourceCollection as ObservableCollection<UAMemberVM>).Count(o => o.IsSelectedOnList);
            args.CanExecute = ((cnt == 1) && (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList)) && (SelectedUser != null) && ((SelectedUser.Model as User).CanExecuteMethod("Desativar")));
        }
        #endregion desativar user

        #region delete

        /// <summary>
        /// Deletes tree members through DeleteUAMembers when SelectedUser is set or the command
        /// parameter is this view model.
        /// </summary>
        private void CommandDeleteUA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    if (SelectedUser != null || args.Parameter == this) DeleteUAMembers();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Enabled in the tree for any selected node except the root unit, in the member list for
        /// any selected item, and disabled otherwise.
        /// </summary>
        private void CanExecute_CommandDeleteUA(object sender, CanExecuteRoutedEventArgs e)
        {
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                if (UnidadesAdministrativas.SelectedTreeItem != null)
                {
                    if (UnidadesAdministrativas.SelectedTreeItem.Model is UnidadeAdministrativa)
                        e.CanExecute = !(UnidadesAdministrativas.SelectedTreeItem.Model as UnidadeAdministrativa).IsRoot;
                    else
                        e.CanExecute = true;
                }
                else
                    e.CanExecute = false;
            }
            else if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                e.CanExecute = UnidadesAdministrativas.SelectedListItem != null;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Deletes the flagged users through DeleteUsers under the same SelectedUser-or-parameter
        /// condition as the unit delete.
        /// </summary>
        private void CommandDeleteUsers_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    if (SelectedUser != null || args.Parameter == this) DeleteUsers();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private void CanExecute_CommandDeleteUsers(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = SelectedUser != null;
        }

        /// <summary>
        /// Generic Delete: the user path runs when the users list has focus with a SelectedUser, or
        /// when the parameter is this view model, forcing it; every other case goes to
        /// DeleteUAMembers.
        /// </summary>
        private void CommandDelete_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    if ((UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList) && (SelectedUser != null)) || args.Parameter == this)
                        DeleteUsers();
                    else
                        DeleteUAMembers();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Same focus rules as CutCommandCanExecute: user list needs SelectedUser, tree excludes
        /// the root unit, member list needs a selected item.
        /// </summary>
        private void CanExecute_CommandDelete(object sender, CanExecuteRoutedEventArgs e)
        {
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList))
            {
                e.CanExecute = SelectedUser != null;
                return;
            }
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                if (UnidadesAdministrativas.SelectedTreeItem != null)
                {
                    if (UnidadesAdministrativas.SelectedTreeItem.Model is UnidadeAdministrativa)
                        e.CanExecute = !(UnidadesAdministrativas.SelectedTreeItem.Model as UnidadeAdministrativa).IsRoot;
                    else
                        e.CanExecute = true;
                }
                else
                {
                    e.CanExecute = false;
                    return;
                }
            }
            else if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                e.CanExecute = UnidadesAdministrativas.SelectedListItem != null;
            else
            {
                e.CanExecute = false;
                return;
            }
        }


        /// <summary>
        /// Deletes every flagged user after confirmation, refuses when the flagged admins are at
        /// least as many as the active admins in the system, then removes each deleted user from
        /// the tree and the list.
        /// </summary>
        private void DeleteUsers()
        {
            var admins = 0;
            var users = new List<UAMemberVM>();
            foreach (UAMemberVM item in Model)
            {
                if (item.IsSelectedOnList)
                {
                    // Admins are counted whatever their Active state, so one selected inactive
                    // admin with one active admin in the system gives 1 <= 1 and the delete is
                    // refused.
                    if ((item.Model as User).IsAdmin) admins++;
                    users.Add(item);
                }
            }
            if (users.Count > 0)
            {
                if (Util.MessageBox("Tem certeza de que pretende excluir o(s) usuário(s) selecionado(s)?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) return;

                if (admins > 0)
                {
                    int active_admin_users = cmdCountActiveAdminUsers.Execute();
                    if (active_admin_users <= admins)
                    {
                        Util.MessageBox("Ao menos um usuário administrador precisa permanecer ativo no sistema para que outros sejam desativados ou excluídos.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                }

                // All selected users are deleted in one call before any view entry is touched; if
                // it throws, the tree and list remain as they were.
                cmdDeleteMultipleUsers.Execute(users.Select(u => u.Model as User).ToList());

                var root = UnidadesAdministrativas.Model.GetItemAt(0) as UAMemberVM;
                foreach (var item in users)
                {
                    // A user in the list may not be in the tree, so its tree node is removed only
                    // when FindMember returns one.
                    var itexists = root.FindMember((item.Model as User).Id, UAMemberType.User);
                    if (itexists != null)
                        itexists.Parent.RemoveChild(itexists);
                    Model.Remove(item);
                }

                Util.MessageBox("Usuário(s) excluído(s) com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
            }
        }

        /// <summary>
        /// Removes tree members: selected users are detached from their unit by clearing
        /// IdUnidadeAdministrativa, and selected units are deleted. Example: tree selection X with
        /// children U1 (user, flagged), U2 (user) and Y (unit, flagged), list focused: U1 is
        /// detached and saved, then Y is deleted, and both nodes leave X.
        /// </summary>
        private void DeleteUAMembers()
        {
            var idstodelete = new List<UAMemberVM>();
            
            //when deleting members from list
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
            {
                if (UnidadesAdministrativas.SelectedListItem == null)
                {
                    Util.MessageBox("Nenhum item está selecionado na lista para remoção.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                    return;
                }

                if (Util.MessageBox("Tem certeza de que pretende remover os itens selecionados na lista?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;
            }
            //when deleting members from tree
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                if (UnidadesAdministrativas.SelectedTreeItem == null)
                {
                    Util.MessageBox("Nenhum item está selecionado na árvore para remoção.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                    return;
                }

                if (Util.MessageBox("Tem certeza de que pretende remover o item '" + UnidadesAdministrativas.SelectedTreeItem.MemberTitle + "'?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;
            }
       
            //put in idstodelete the items wich will confirm deletion
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                if ((UnidadesAdministrativas.SelectedTreeItem.Model is UnidadeAdministrativa) && (UnidadesAdministrativas.SelectedTreeItem.Model as UnidadeAdministrativa).IsRoot)
                    throw new InfoException("Unidade raiz não pode ser removida.");
                
                idstodelete.Add(UnidadesAdministrativas.SelectedTreeItem);
            }
            else if (UnidadesAdministrativas.SelectedTreeItem.Children.Count > 0)
            {
                //select all selected items in the list
                foreach (UAMemberVM item in (UnidadesAdministrativas.SelectedTreeItem.Children))
                {
                    if (item.IsSelectedOnList)
                        idstodelete.Add(item);
                }
            }
            else
                idstodelete.Add(UnidadesAdministrativas.SelectedTreeItem);

            if (idstodelete.Count > 0)
            {
                //delete users
                var usersdel = new List<User>((idstodelete.Where(u => u.MemberType == UAMemberType.User).Select(u => u.Model as User)));
                if (usersdel.Count > 0)
                {
                    //for rollback
                    var oldUaIDs = new List<string>();
                    for (int i = 0; i < usersdel.Count; i++)
                    {
                        var user = usersdel[i];
                        oldUaIDs.Add(user.IdUnidadeAdministrativa);
                        user.IdUnidadeAdministrativa = null;
                    }
                    try { cmdUpdateMultipleUsers.Execute(usersdel); }
                    catch (Exception ex)
                    {
                        //rollback                        
                        for (int i = 0; i < oldUaIDs.Count; i++) usersdel[i].IdUnidadeAdministrativa = oldUaIDs[i];
                        // Rethrown after restoring the unit ids so the calling handler reports it;
                        // no node has been removed at this point.
                        throw ex;
                    }
                }

                try
                {
                    // User nodes are removed only after the update has been saved.
                    foreach (var item in idstodelete)
                    {
                        if (item.MemberType == UAMemberType.User)
                            item.Parent.RemoveChild(item);
                    }
                }
                catch (Exception ex)
                {
                    Util.ShowEventHandlerError(ex);
                    Util.MessageBox("Erro fatal. Esta operação não pode continuar.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                    CloseNotification.Raise(null);
                    return;
                }

                //delete units
                var unitsdel = new List<UnidadeAdministrativa>((idstodelete.Where(u => u.MemberType == UAMemberType.UA).Select(u => u.Model as UnidadeAdministrativa)));
                // Units are deleted in one call without a local rollback; an exception reaches the
                // calling handler and leaves the unit nodes in place.
                if (unitsdel.Count > 0)
                    cmdDeleteMultipleUnidadesAdministrativas.Execute(unitsdel);

                try
                {
                    // Unit nodes are removed only after the database delete returns.
                    foreach (var item in idstodelete)
                    {
                        if (item.MemberType == UAMemberType.UA)
                            item.Parent.RemoveChild(item);
                    }
                }
                catch (Exception ex)
                {
                    Util.ShowEventHandlerError(ex);
                    Util.MessageBox("Erro fatal. Esta operação não pode continuar.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                    CloseNotification.Raise(null);
                }

            }

            return;
        }
        #endregion delete

        #region edit
        /// <summary>
        /// Reopens the current list user in the EditUserVw dialog and, when the dialog returns a
        /// different model, replaces the list entry with a new one for that model, selects it alone
        /// and re-sorts.
        /// </summary>
        private void EditUser()
        {
            try
            {
                // Works on Model.CurrentItem, which the callers check for null before calling.
                var user = (Model.CurrentItem as UAMemberVM).Model as User;
                // ConcurrencyId is saved before the cancel loop and written back after it, so the
                // value held before the loop survives however many edit levels are undone.
                int id = user.ConcurrencyId;
                
                //clean up objects
                do
                    user.CancelEdit();
                while (user.EditLevel > 0);
                user.ConcurrencyId = id;
                // GROUPS is set to null before the user is wrapped in a new UserVM; the comment
                // below only says the object needs a refresh.
                user.GROUPS = null;
                
                //changed, need to refresh
                var newobj = new UserVM(user);
                user.MarkMeClean();
                
                newobj.Parent = this;

                
                // The window lock is raised before the modal dialog and released in the finally
                // block, including on the unconfirmed early return.
                RaiseLockWindowUpdate();
                base.GenericInteractionNotification.Raise(new GenericInteractionRequestEventArgs(newobj, ModalityType.Modal, Util.App.Title + " - Editor de usuário", InteractionRequestType.ShowWindow, typeof(EditUserVw), this));
                //confirmed
                if (newobj.Model == user)
                    return;

                // The returned model is brought back to edit level 0 before it is placed in the
                // list.
                do
                    newobj.Model.CancelEdit();
                while (newobj.Model.EditLevel > 0);

                BypassUserActions = true;
                // The old entry is removed by Id and a new entry added, rather than updated in
                // place, so the list shows the object returned by the dialog.
                RemoveUser(user.Id);
                var vm = new UAMemberVM(UnidadesAdministrativas, newobj.Model, null, false);
                (Model.SourceCollection as ObservableCollection<UAMemberVM>).Add(vm);
                // The new entry is flagged and all others cleared, so copy, delete and deactivate
                // act on this user only.
                vm.IsSelectedOnList = true;
                DeselectButUser(vm);
                ReorderModel();
            }
            finally
            {
                BypassUserActions = false;
                RaiseUnlockWindowUpdate();
            }
        }

        /// <summary>
        /// Open is enabled with a SelectedUser in the user list, or with any selected item in the
        /// tree or member list; other focus states disable it.
        /// </summary>
        private void CanExecute_CommandEdit(object sender, CanExecuteRoutedEventArgs args)
        {
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList))
            {
                args.CanExecute = SelectedUser != null;
                return;
            }
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                if (UnidadesAdministrativas.SelectedTreeItem != null)
                {
                    args.CanExecute = true;
                    return;
                }
                args.CanExecute = false;
                return;
            }
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
            {
                if (UnidadesAdministrativas.SelectedListItem != null)
                {
                    args.CanExecute = true;
                    return;
                }
                args.CanExecute = false;
                return;
            }
            args.CanExecute = false;
        }

        /// <summary>
        /// Generic Open: the user-list path delegates to EditUser, while tree and member-list
        /// selections open the user or unit dialog and, once confirmed, replace the node with one
        /// wrapping the returned model.
        /// </summary>
        private void CommandEdit_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Passing this view model as the parameter forces the user-list path whatever the
                // focus.
                if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList) || args.Parameter == this)
                {
                    if (Model.CurrentItem == null)
                    {
                        Util.MessageBox("Selecione um usuário da lista para editá-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                    EditUser();
                    return;
                }

                UAMemberVM tmp = null;
                if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    if (UnidadesAdministrativas.SelectedTreeItem == null)
                    {
                        Util.MessageBox("Selecione um item da árvore para editá-lo", "", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                    tmp = UnidadesAdministrativas.SelectedTreeItem;
                }
                else if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    if (UnidadesAdministrativas.SelectedListItem == null)
                    {
                        Util.MessageBox("Selecione um item da lista para editá-lo.", "", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                    tmp = UnidadesAdministrativas.SelectedListItem;
                }

                UnidadeAdministrativa selectedUA = null;
                // A user node opens EditUserVw; anything else is treated as a
                // UnidadeAdministrativa further down.
                User selectedUser = tmp.Model as User;

                if (selectedUser != null)
                {
                    do
                        selectedUser.CancelEdit();
                    while (selectedUser.EditLevel > 0);

                    var item = new UserVM(selectedUser);
                    item.Parent = this;

                    RaiseLockWindowUpdate();
                    var args2 = new GenericInteractionRequestEventArgs(item, ModalityType.Modal, Util.App.Title + " - Usuário", InteractionRequestType.ShowWindow, typeof(EditUserVw), this);

                    base.GenericInteractionNotification.Raise(args2);
                    //not confirmed
                    if (item.Model == selectedUser)
                        return;
                    //confirmed
                    if (tmp.Parent != null)
                    {
                        do
                            item.Model.CancelEdit();
                        while (item.Model.EditLevel > 0);

                        // The node is replaced rather than updated, then the parent re-sorted, so
                        // the tree shows the returned model in its ordered place; users without a
                        // parent node are left unchanged.
                        tmp.Parent.Children.Remove(tmp);
                        tmp.Parent.AddChild(new UAMemberVM(UnidadesAdministrativas, item.Model, tmp.Parent, false));
                        tmp.Parent.ReorderChildren();
                    }
                    return;
                }
                selectedUA = tmp.Model as UnidadeAdministrativa;
                // The root unit is refused before any dialog opens; the catch below shows the
                // InfoException.
                if (selectedUA.IsRoot) throw new InfoException("A unidade raiz não pode ser alterada.");

                do
                    selectedUA.CancelEdit();
                while (selectedUA.EditLevel > 0);


                var uavm = new UnidadeAdministrativaVM(selectedUA);
                uavm.Parent = this.UnidadesAdministrativas;

                RaiseLockWindowUpdate();
                var uaargs = new GenericInteractionRequestEventArgs(uavm, ModalityType.Modal, Util.App.Title + " - Unidade administrativa", InteractionRequestType.ShowWindow, typeof(UnidadeAdministrativaVw), this);

                base.GenericInteractionNotification.Raise(uaargs);
                //not confirmed
                if (uavm.Model == selectedUA)
                    return;

                //confirmed
                do
                    uavm.Model.CancelEdit();
                while (uavm.Model.EditLevel > 0);

                // The new unit node goes straight into the parent's Children source collection,
                // then ReorderChildren sorts it.
                tmp.Parent.Children.Remove(tmp);
                (tmp.Parent.Children.SourceCollection as ObservableCollection<UAMemberVM>).Add(new UAMemberVM(UnidadesAdministrativas, uavm.Model, tmp.Parent, false));
                tmp.Parent.ReorderChildren();
                return;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
            finally
            {
                // The unlock event is raised on every exit, including returns that happen before
                // any lock was raised.
                RaiseUnlockWindowUpdate();
            }
        }

        /// <summary>
        /// Like the Open rules for the tree and member list, except that the root tree node
        /// disables the command.
        /// </summary>
        private void CanExecute_CommandEditUA(object sender, CanExecuteRoutedEventArgs args)
        {
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                if ((UnidadesAdministrativas.SelectedTreeItem != null) && !UnidadesAdministrativas.SelectedTreeItem.IsRoot)
                {
                    args.CanExecute = true;
                    return;
                }
                args.CanExecute = false;
                return;
            }
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
            {
                if (UnidadesAdministrativas.SelectedListItem != null)
                {
                    args.CanExecute = true;
                    return;
                }
                args.CanExecute = false;
                return;
            }
            args.CanExecute = false;
        }

        /// <summary>
        /// Edits the selected tree or member-list node in the matching dialog, preserving
        /// ConcurrencyId and calling MarkMeClean before the dialog opens, and replaces the node
        /// when the dialog returns a different model.
        /// </summary>
        private void CommandEditUA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                UAMemberVM tmp = null;
                if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    if (UnidadesAdministrativas.SelectedTreeItem == null)
                    {
                        Util.MessageBox("Selecione um item da árvore para editá-lo", "", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                    tmp = UnidadesAdministrativas.SelectedTreeItem;
                }
                else if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    if (UnidadesAdministrativas.SelectedListItem == null)
                    {
                        Util.MessageBox("Selecione um item da lista para editá-lo.", "", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                    tmp = UnidadesAdministrativas.SelectedListItem;
                }

                UnidadeAdministrativa selectedUA = null;
                User selectedUser = tmp.Model as User;

                if (selectedUser != null)
                {
                    #region usuario
                    // ConcurrencyId is saved before the cancel loop and restored after the UserVM
                    // is created, then the user is marked clean before the dialog sees it.
                    int id = selectedUser.ConcurrencyId;

                    do
                        selectedUser.CancelEdit();
                    while (selectedUser.EditLevel > 0);

                    var item = new UserVM(selectedUser);
                    selectedUser.ConcurrencyId = id;
                    selectedUser.MarkMeClean();
                    item.Parent = this;

                    RaiseLockWindowUpdate();
                    var args2 = new GenericInteractionRequestEventArgs(item, ModalityType.Modal, Util.App.Title + " - Usuário", InteractionRequestType.ShowWindow, typeof(EditUserVw), this);

                    base.GenericInteractionNotification.Raise(args2);
                    //not confirmed
                    if (item.Model == selectedUser)
                        return;
                    //confirmed
                    if (tmp.Parent != null)
                    {
                        do
                            item.Model.CancelEdit();
                        while (item.Model.EditLevel > 0);

                        // A confirmed user edit swaps the old node for a new UAMemberVM under the
                        // same parent and re-sorts it; without a parent nothing in the tree
                        // changes.
                        tmp.Parent.Children.Remove(tmp);
                        tmp.Parent.AddChild(new UAMemberVM(UnidadesAdministrativas, item.Model, tmp.Parent, false));
                        tmp.Parent.ReorderChildren();
                    }
                    return;
                    #endregion usuario
                }
                selectedUA = tmp.Model as UnidadeAdministrativa;
                // The root unit can't be edited; the InfoException is shown by the catch below and
                // the finally still raises the unlock.
                if (selectedUA.IsRoot) throw new InfoException("A unidade raiz não pode ser alterada.");

                #region unidade administrativa
                // Same ConcurrencyId save-and-restore and MarkMeClean as the user branch, applied
                // to the unit before its dialog opens.
                int id2 = selectedUA.ConcurrencyId;

                do
                    selectedUA.CancelEdit();
                while (selectedUA.EditLevel > 0);


                var uavm = new UnidadeAdministrativaVM(selectedUA);
                selectedUA.ConcurrencyId = id2;
                selectedUA.MarkMeClean();
                uavm.Parent = this.UnidadesAdministrativas;

                RaiseLockWindowUpdate();
                var uaargs = new GenericInteractionRequestEventArgs(uavm, ModalityType.Modal, Util.App.Title + " - Unidade administrativa", InteractionRequestType.ShowWindow, typeof(UnidadeAdministrativaVw), this);

                base.GenericInteractionNotification.Raise(uaargs);
                //not confirmed
                if (uavm.Model == selectedUA)
                    return;

                //confirmed
                do
                    uavm.Model.CancelEdit();
                while (uavm.Model.EditLevel > 0);

                // The edited unit is re-added through the Children source collection under the
                // same parent, then re-sorted.
                tmp.Parent.Children.Remove(tmp);
                (tmp.Parent.Children.SourceCollection as ObservableCollection<UAMemberVM>).Add(new UAMemberVM(UnidadesAdministrativas, uavm.Model, tmp.Parent, false));
                tmp.Parent.ReorderChildren();
                return;
                #endregion unidade administrativa
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
            finally
            {
                RaiseUnlockWindowUpdate();
            }
        }

        /// <summary>
        /// Enabled whenever SelectedUser is set, regardless of focus.
        /// </summary>
        private void CanExecute_CommandEditUser(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = SelectedUser != null;
        }

        /// <summary>
        /// Edits the current list user through EditUser after checking that Model.CurrentItem isn't
        /// null.
        /// </summary>
        private void CommandEditUser_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            //edit now is made by EditUserVw, simply refresh . . .
            try
            {
                if (Model.CurrentItem == null)
                {
                    Util.MessageBox("Selecione um usuário da lista para editá-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                    return;
                }
                EditUser();
                return;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
            finally
            {
                RaiseUnlockWindowUpdate();
            }
        }        
        #endregion edit

        #region new objects

        #region user
        /// <summary>
        /// Creates a user through CreateUser; errors are shown and BypassUserActions is reset
        /// whatever happens.
        /// </summary>
        private void CommandNewUser_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                CreateUser();
                return;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
            finally
            {
                BypassUserActions = false;
            }
        }

        private void CanExecute_CommandNewUser(object sender, CanExecuteRoutedEventArgs args)
        {
            // New user is enabled in every state.
            args.CanExecute = true;
        }

        /// <summary>
        /// Generic New: the user-list focus, or this view model as parameter, creates a user; any
        /// other focus creates a unit.
        /// </summary>
        private void CommandNew_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList) || args.Parameter == this)
                    CreateUser();
                else
                    CreateUA();
                return;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
            finally
            {
                BypassUserActions = false;
            }
        }

        /// <summary>
        /// Enabled for the users list and the tree, and for the member list only when its selected
        /// item is a unit, since a new unit needs a unit parent.
        /// </summary>
        private void CanExecute_CommandNew(object sender, CanExecuteRoutedEventArgs args)
        {
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList))
            {
                args.CanExecute = true;
                return;
            }
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                args.CanExecute = true;
                return;
            }
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList) && (UnidadesAdministrativas.SelectedListItem != null) && (UnidadesAdministrativas.SelectedListItem.Model is UnidadeAdministrativa))
            {
                args.CanExecute = true;
                return;
            }
            args.CanExecute = false;
        }

        /// <summary>
        /// Shows EditUserVw for a new User; if the dialog returns a different model, adds it to the
        /// user list as the only flagged entry and re-sorts. No tree node is created here.
        /// </summary>
        private void CreateUser()
        {
            try
            {
                var user = User.NewUser();
                var item = new UserVM(user);
                item.Parent = this;
                var args = new GenericInteractionRequestEventArgs(item, ModalityType.Modal, Util.App.Title + " - Novo usuário", InteractionRequestType.ShowWindow, typeof(EditUserVw), this);
                base.GenericInteractionNotification.Raise(args);
                //not confirmed
                if (item.Model == user)
                    return;
                //confirmed
                do
                    item.Model.CancelEdit();
                while (item.Model.EditLevel > 0);
                BypassUserActions = true;

                var vm = new UAMemberVM(UnidadesAdministrativas, item.Model, null, false);
                (Model.SourceCollection as ObservableCollection<UAMemberVM>).Add(vm);
                vm.IsSelectedOnList = true;
                DeselectButUser(vm);
                // ReorderModel sorts by MemberTitle, so the new entry takes its place in that
                // order.
                ReorderModel();
            }
            finally
            {
                BypassUserActions = false;
            }
        }
        #endregion user

        #region UA
        /// <summary>
        /// Creates a unit through CreateUA; errors are shown and BypassUserActions is reset
        /// whatever happens.
        /// </summary>
        private void CommandNewUA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                CreateUA();
                return;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
            finally
            {
                BypassUserActions = false;
            }
        }

        /// <summary>
        /// Enabled for tree focus, and for member-list focus only when the selected list item is a
        /// unit.
        /// </summary>
        private void CanExecute_CommandNewUA(object sender, CanExecuteRoutedEventArgs args)
        {
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                args.CanExecute = true;
                return;
            }
            if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList) && ((UnidadesAdministrativas.SelectedListItem != null) && (UnidadesAdministrativas.SelectedListItem.Model is UnidadeAdministrativa)))
            {
                args.CanExecute = true;
                return;
            }
            args.CanExecute = false;
        }

        /// <summary>
        /// Creates a UnidadeAdministrativa under the unit selected in the focused tree or member
        /// list, shows it in UnidadeAdministrativaVw, and on confirmation adds, sorts and selects
        /// the new node.
        /// </summary>
        private void CreateUA()
        {
            try
            {
                UAMemberVM parent = null;
                // A missing parent and a user parent get the same message; with any other focus
                // the message asks the user to pick a parent unit in the tree.
                if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    parent = UnidadesAdministrativas.SelectedTreeItem;
                    if (parent != null && parent.MemberType == UAMemberType.User)
                    {
                        Util.MessageBox("Selecione uma unidade administrativa para ser o item pai da unidade a ser criada.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                    if (parent == null)
                    {
                        Util.MessageBox("Selecione uma unidade administrativa para ser o item pai da unidade a ser criada.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                }
                else if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    parent = UnidadesAdministrativas.SelectedListItem;
                    if (parent != null && parent.MemberType == UAMemberType.User)
                    {
                        Util.MessageBox("Selecione uma unidade administrativa para ser o item pai da unidade a ser criada.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                    if (parent == null)
                    {
                        Util.MessageBox("Selecione uma unidade administrativa para ser o item pai da unidade a ser criada.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                        return;
                    }
                }
                else
                {
                    Util.MessageBox("Clique na árvore de unidades e selecione uma unidade administrativa para ser o item pai da unidade a ser criada.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, 0);
                    return;
                }

                // The new unit is created with the parent's Id, so the parent is fixed before the
                // dialog opens.
                var ua = UnidadeAdministrativa.NewUnidadeAdministrativa((parent.Model as UnidadeAdministrativa).Id);
                var item = new UnidadeAdministrativaVM(ua);
                item.Parent = this.UnidadesAdministrativas;

                RaiseLockWindowUpdate();
                var args = new GenericInteractionRequestEventArgs(item, ModalityType.Modal, Util.App.Title + " - Nova unidade", InteractionRequestType.ShowWindow, typeof(UnidadeAdministrativaVw), this);
                base.GenericInteractionNotification.Raise(args);
                //not confirmed
                if (item.Model == ua)
                    return;
                //confirmed
                do
                    item.Model.CancelEdit();
                while (item.Model.EditLevel > 0);
                // The node is built from the model the dialog returned, then added under parent,
                // sorted and selected in the control that had focus.
                var vm = new UAMemberVM(UnidadesAdministrativas, item.Model, parent, false);
                parent.AddChild(vm);
                parent.ReorderChildren();
                if (UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                    vm.IsSelected = true;
                else
                    vm.IsSelectedOnList = true;

                return;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
            finally
            {
                // Unlock is raised on every exit, including the early returns taken before
                // RaiseLockWindowUpdate.
                RaiseUnlockWindowUpdate();
            }
        }
        #endregion UA
        #endregion new objects
        #endregion commands
        #region extra stuff
        /// <summary>
        /// Removes the first list entry whose User Id equals objId; returning right after Remove
        /// stops the foreach before it advances over the changed view. An unknown id leaves the
        /// list unchanged.
        /// </summary>
        public void RemoveUser(string objId)
        {
            foreach (UAMemberVM item in this.Model)
            {
                if ((item.Model as User).Id == objId)
                {
                    this.Model.Remove(item);
                    return;
                }
            }
        }

        /// <summary>
        /// Makes SelectedUser follow Model.CurrentItem and keeps IsSelectedOnList in step: the old
        /// selection is unflagged when there is no current item, the new one flagged otherwise.
        /// </summary>
        private void AjustaSelectedUser()
        {
            if (Model.CurrentItem == null)
            {
                if (SelectedUser != null)
                {
                    SelectedUser.IsSelectedOnList = false;
                    SelectedUser = null;
                }
            }
            else
            {
                SelectedUser = Model.CurrentItem as UAMemberVM;
                SelectedUser.IsSelectedOnList = true;
            }
        }

        /// <summary>
        /// Replaces any sort with MemberTitle ascending; the initial load was ordered by Name then
        /// CustomerCode, so entries may reorder the first time this runs.
        /// </summary>
        public void ReorderModel()
        {
            Model.SortDescriptions.Clear();
            Model.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Copies the current item into SelectedUser, or clears it; unlike AjustaSelectedUser it
        /// doesn't touch IsSelectedOnList.
        /// </summary>
        private void OnCurrentChanged(object sender, EventArgs e)
        {
            if (Model.CurrentItem != null)
            {
                var current = (Model.CurrentItem as UAMemberVM);
                SelectedUser = current;
            }
            else
                SelectedUser = null;
        }
        #endregion
        #region lock window update
        /// <summary>
        /// The event is checked before taking the lock and again inside it, so the call is skipped
        /// if the last handler unsubscribed in between; handlers receive null EventArgs.
        /// </summary>
        public void RaiseLockWindowUpdate()
        {
            if (LockWindowUpdate != null)
            {
                lock (this.lockobj)
                {
                    if (LockWindowUpdate != null)
                        LockWindowUpdate(this, null);
                }
            }

        }
        /// <summary>
        /// Same double check under lockobj as RaiseLockWindowUpdate, raising UnlockWindowUpdate
        /// instead.
        /// </summary>
        public void RaiseUnlockWindowUpdate()
        {
            if (UnlockWindowUpdate != null)
            {
                lock (this.lockobj)
                {
                    if (UnlockWindowUpdate != null)
                        UnlockWindowUpdate(this, null);
                }
            }

        }

        /// <summary>
        /// Raised around modal dialogs in the edit and create paths; each raise runs under lockobj.
        /// </summary>
        public event EventHandler LockWindowUpdate;
        public event EventHandler UnlockWindowUpdate;
        #endregion

        #region Multiple user selection
        /// <summary>
        /// Clears IsSelectedOnList on every list entry except obj, leaving obj as the only flagged
        /// entry.
        /// </summary>
        private void DeselectButUser(UAMemberVM obj)
        {
            foreach (UAMemberVM uam in Model)
            {
                if (uam != obj) uam.IsSelectedOnList = false;
            }
        }
        #endregion

        #region User changed
        public event PropertyChangedEventHandler UserChanged;
        #endregion
  
        /// <summary>
        /// Forwards to the inherited Model; OnCurrentChanged is subscribed only to the view created
        /// in MyInitializeThis.
        /// </summary>
        DragDropListCollectionView IUserVMParent.Model
        {
            get
            {
                return Model;
            }
            set
            {
                Model = value;
            }
        }
    }
}

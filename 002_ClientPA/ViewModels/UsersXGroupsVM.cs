/*
 * Manages users and their group memberships in one window. It loads every user, ordered by name
 * and then customer code, into a drag-drop list view, and shares one lazily created UserGroupsVM
 * that holds the group list, the members list and the focus state. Routed commands and key
 * gestures are bound once at construction. Each handler reads UserGroups.FocusedObject to decide
 * whether it acts on the users list, the group list or the members list. Copy and cut put
 * UGMemberData lists on the clipboard under named formats; paste turns them into UserXGroup links
 * that are saved in one batch before the in-memory collections change. Editing and creating open
 * modal editors through GenericInteractionNotification, then replace the list entry with the model
 * the editor returns.
 */
using Csla;
using Csla.Extensions;
using Csla.WeakEvents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows;
using System.Windows.Data;
using System.Collections.ObjectModel;
using Csla.Wpf;
using MineRex.ViewModels;
using MineRex;
using System.Windows.Threading;
using System.Collections;
using Csla.Rules;
using ClientPA.Behaviours;
using MineRex.Interactions;
using BusinessPA.BusObjects;

namespace ClientPA.ViewModels
{
	/// <summary>
	/// Window view model whose own Model is the user list: a DragDropListCollectionView over an
	/// ObservableCollection&lt;UGMemberVM&gt;, each entry wrapping a User. The groups side lives in
	/// UserGroups. Action methods work on every entry whose IsSelected is true, while SelectedUser
	/// and the UserGroups selected items only decide whether a command is enabled or which branch
	/// runs.
	/// </summary>
	[Serializable]
	public class UsersXGroupsVM : MyCSLAViewModel<DragDropListCollectionView>, ILockWindowUpdate, ISetCommandbindings, IUserVMParent
	{

		#region Propriedades de controle do binding 

        /// <summary>
        /// Retorna ou estabelece uma CommandBindingCollection
        /// </summary>
        private CommandBindingCollection m_CommandBindings;
        /// <summary>
        /// Retorna ou estabelece uma CommandBindingCollection
        /// </summary>
        public CommandBindingCollection CommandBindings
        {
            get 
            {
                return m_CommandBindings; 
            }
            set
            {
                // The reference comparison means that assigning the same collection again raises
                // no PropertyChanged. MyInitializeThis assigns a fresh collection once and then
                // fills it in place, which raises nothing further.
                if (!object.ReferenceEquals(m_CommandBindings, value))
                {
                    m_CommandBindings = value;
                    OnPropertyChanged("CommandBindings");
                }
            }
        }
        /// <summary>
        /// Holds the KeyBindings built in MyInitializeThis. Like CommandBindings, it notifies only
        /// when a different instance is assigned, so gestures added after assignment raise no
        /// PropertyChanged.
        /// </summary>
        private InputBindingCollection m_InputBindings;
        public InputBindingCollection InputBindings
        {
            get
            {
                return m_InputBindings;
            }
            set
            {
                if (!object.ReferenceEquals(m_InputBindings, value))
                {
                    m_InputBindings = value;
                    OnPropertyChanged("InputBindings");
                }
            }
        }

        #endregion

        #region Declarações de eventos

        /// <summary>
        /// Raised with this view model as sender and null arguments by RaiseLockWindowUpdate and
        /// RaiseUnlockWindowUpdate. EditUser, EditGroup and CreateUSERGROUP call those around their
        /// modal editor dialogs.
        /// </summary>
        public event EventHandler LockWindowUpdate;
        public event EventHandler UnlockWindowUpdate;

        /// <summary>
        /// Static backing delegate shared by every instance of this class. It holds only the weak
        /// wrappers produced by the add accessor, never the subscribers' own delegates, which is
        /// why add and remove compare through IWeakEventHandler.
        /// </summary>
        private static EventHandler<EventArgs> UserDeletedHandlers;
        public static event EventHandler<EventArgs> UserDeleted
        {
            add
            {
                // MakeWeak wraps the incoming delegate in a wrapper that records the original
                // method and target, read back below as TargetHandler and OriginalTarget. The
                // lambda is the removal callback handed to that wrapper; it takes the wrapper back
                // out of UserDeletedHandlers.
                EventHandler<EventArgs> handler = value.MakeWeak((eh) => { UserDeletedHandlers -= eh; });

                if (UserDeletedHandlers == null)
                    UserDeletedHandlers += handler;
                else
                {
                    // Duplicate check: the wrapper behind each registered entry is compared with
                    // the incoming method and target, and a match ends the add without
                    // registering. Example: a window that subscribes its OnUserDeleted twice still
                    // gets one call per RaiseUserDeleted.
                    Delegate[] dels = UserDeletedHandlers.GetInvocationList();
                    for (int i = 0; i < dels.Count(); i++)
                    {
                        IWeakEventHandler<EventArgs> weh = ((EventHandler<EventArgs>)dels.ElementAt(i)).Target as IWeakEventHandler<EventArgs>;
                        if (weh.TargetHandler == value.Method && weh.OriginalTarget == value.Target)
                            return;
                    }
                    // No match was found, so the new wrapper joins the multicast list after the
                    // existing entries.
                    UserDeletedHandlers += handler;
                }
            }
            remove 
            {
                // Nothing happens when no handler is registered or when the value to remove is
                // null.
                if (UserDeletedHandlers != null)
                {
                    if (value != null)
                    {
                        // The caller passes its own delegate, not the stored wrapper. Removal
                        // therefore searches for the wrapper whose TargetHandler and
                        // OriginalTarget match and subtracts that wrapper instead.
                        var handlers = UserDeletedHandlers.GetInvocationList();
                        for (int i = 0; i < handlers.Count(); i++)
                        {
                            EventHandler<EventArgs> evHandler = (EventHandler<EventArgs>)handlers.ElementAt(i);
                            IWeakEventHandler<EventArgs> weh = evHandler.Target as IWeakEventHandler<EventArgs>;
                            if (weh.TargetHandler == value.Method && weh.OriginalTarget == value.Target)
                            {
                                // Only the first matching wrapper is removed. Because add refuses
                                // duplicates, there is at most one wrapper per method and target.
                                UserDeletedHandlers -= evHandler;
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Invokes every registered wrapper synchronously on the calling thread. DeleteUsers calls
        /// it once per deleted user, with the User model as sender and null as the event arguments,
        /// so the deleted record travels as sender.
        /// </summary>
        public static void RaiseUserDeleted(object sender, EventArgs e)
        {
            if (UserDeletedHandlers != null)
                UserDeletedHandlers(sender, e);
        }

		#endregion

        /// <summary>
        /// Set to true by EditUser, EditGroup, CreateUser and CreateUSERGROUP while they rebuild
        /// list entries. It is put back to false in finally blocks, including those of the New
        /// command handlers that call CreateUser and CreateUSERGROUP.
        /// </summary>
        public bool BypassUserActions { get; set; }
        public bool BypassUSERGROUPActions { get; set; }

		#region Construtores

		/// <summary>
		/// All state is built in MyInitializeThis; nothing else runs in the constructor.
		/// </summary>
		public UsersXGroupsVM()
        {
            MyInitializeThis();
            return;
		}

        /// <summary>
        /// Loads the user list, then creates and registers every routed command and key gesture.
        /// The WpfHourGlass scope wraps the whole setup and is disposed when it ends, even if
        /// loading throws.
        /// </summary>
        private void MyInitializeThis()
        {
            using (new WpfHourGlass())
            {
                // Instancia o model
                ObservableCollection<UGMemberVM> users = new ObservableCollection<UGMemberVM>(colUSER.GetcolUSER().OrderBy(u => u.Name).ThenBy(u => u.CustomerCode).Select(u => new UGMemberVM(null, u, null, false)));
                // Users come from colUSER.GetcolUSER(), ordered by Name and then CustomerCode,
                // each wrapped in a UGMemberVM with no parent. The ObservableCollection becomes
                // the view's SourceCollection. Later code casts SourceCollection back to
                // ObservableCollection<UGMemberVM> to add and remove entries, so Model must keep
                // wrapping that type.
                Model = new DragDropListCollectionView(users, null, null, null);                
                // Keeps SelectedUser equal to the view's current item through OnCurrentChanged.
                Model.CurrentChanged += new EventHandler(OnCurrentChanged);
                // Reading UserGroups here creates the shared UserGroupsVM on first access and
                // hands the same instance to every user entry. With an empty user list the loop
                // body never runs, and m_UserGroups stays null until something else reads the
                // property.
                foreach (UGMemberVM user in (IEnumerable)Model)
                    user.UserGroups = UserGroups;

                // Instancia os comandos
                commandDeactivate = new RoutedCommand("CommandDeactivate", typeof(UsersXGroupsVM));
                // Each command is owned by this type. The whole block runs before the bindings
                // below read the commands through their properties, so the bindings must stay
                // after it.
                commandDeactivateGroup = new RoutedCommand("CommandDeactivateGroup", typeof(UsersXGroupsVM));
                commandDeleteUsers = new RoutedCommand("CommandDeleteUsers", typeof(UsersXGroupsVM));
                commandNewUser = new RoutedCommand("CommandNewUser", typeof(UsersXGroupsVM));
                commandEditUser = new RoutedCommand("CommandEditUser", typeof(UsersXGroupsVM));
                commandDeleteGroup = new RoutedCommand("CommandDeleteGroup", typeof(UsersXGroupsVM));
                commandNewGroup = new RoutedCommand("CommandNewGroup", typeof(UsersXGroupsVM));
                commandEditGroup = new RoutedCommand("CommandEditGroup", typeof(UsersXGroupsVM));
                commandClose = new RoutedCommand("CommandClose", typeof(UsersXGroupsVM));

                // Registra os comandos agindo localmente dentro da janela (eles não se propagam)
                CommandBindings = new CommandBindingCollection();
                InputBindings = new InputBindingCollection();
                // Each custom command gets its Executed and CanExecute handlers here. WPF calls
                // CanExecute handlers repeatedly as focus and input change, so these handlers only
                // read the current selection and focus state.
                CommandBindings.Add(new CommandBinding(CommandDeactivate, CommandDeactivate_Executed, CanExecute_CommandDeactivate));
                CommandBindings.Add(new CommandBinding(CommandDeactivateGroup, CommandDeactivateGroup_Executed, CanExecute_CommandDeactivateGroup));
                CommandBindings.Add(new CommandBinding(CommandNewUser, CommandNewUser_Executed, CanExecute_CommandNewUser));
                CommandBindings.Add(new CommandBinding(CommandEditUser, CommandEditUser_Executed, CanExecute_CommandEditUser));
                CommandBindings.Add(new CommandBinding(CommandDeleteUsers, CommandDeleteUsers_Executed, CanExecute_CommandDeleteUsers));                
                CommandBindings.Add(new CommandBinding(CommandNewGroup, CommandNewGroup_Executed, CanExecute_CommandNewGroup));
                CommandBindings.Add(new CommandBinding(CommandEditGroup, CommandEditGroup_Executed, CanExecute_CommandEditGroup));
                CommandBindings.Add(new CommandBinding(CommandDeleteGroup, CommandDeleteGroup_Executed, CanExecute_CommandDeleteGroup));

                // Comandos da aplicação para edição
                CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete, CommandDelete_Executed, CanExecute_CommandDelete));
                // Open is routed to the generic edit handler, so Ctrl+O edits whatever the focused
                // list selects: a user, a group, or the user behind a membership.
                CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, CommandEdit_Executed, CanExecute_CommandEdit));
                // New creates a user when the users list has focus, and a group otherwise.
                CommandBindings.Add(new CommandBinding(ApplicationCommands.New, CommandNew_Executed, CanExecute_CommandNew));            
                // Paste, Cut and Copy exchange lists of UGMemberData through the clipboard under
                // the formats CopyUsers, CopyUserXGroups and CutUserXGroups.
                CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PasteCommandExecuted, PasteCommandCanExecute));
                CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, CutCommandExecuted, CutCommandCanExecute));
                CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, CopyCommandExecuted, CopyCommandCanExecute));
                CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, CommandClose_Executed, CanExecute_CommandClose));

                // Registra os comandos de teclado do app
                InputBindings.Add(new KeyBinding(CommandDeactivate, new KeyGesture(Key.D, ModifierKeys.Control | ModifierKeys.Shift)));                
                // Ctrl+Shift+D above triggers CommandDeactivate. The remaining gestures map the
                // standard clipboard, Open, New, Delete and Alt+F4 shortcuts onto the application
                // commands bound above, so they reach the same handlers as menu items.
                InputBindings.Add(new KeyBinding(ApplicationCommands.Cut, new KeyGesture(Key.X, ModifierKeys.Control)));
                InputBindings.Add(new KeyBinding(ApplicationCommands.Copy, new KeyGesture(Key.C, ModifierKeys.Control)));
                InputBindings.Add(new KeyBinding(ApplicationCommands.Paste, new KeyGesture(Key.V, ModifierKeys.Control)));
                InputBindings.Add(new KeyBinding(ApplicationCommands.Open, new KeyGesture(Key.O, ModifierKeys.Control)));
                InputBindings.Add(new KeyBinding(ApplicationCommands.New, new KeyGesture(Key.N, ModifierKeys.Control)));
                InputBindings.Add(new KeyBinding(ApplicationCommands.Delete, new KeyGesture(Key.Delete)));
                // Alt+F4 reaches CommandClose_Executed, which raises CloseNotification rather than
                // closing a window directly.
                InputBindings.Add(new KeyBinding(ApplicationCommands.Close, new KeyGesture(Key.F4, ModifierKeys.Alt)));
            }
        }

        /// <summary>
        /// Writes the current selection to the clipboard. Both branches test focus first, so the
        /// focused list decides what is copied even when the other list also has a selection.
        /// </summary>
        private void CopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {     
            try
            {
                // Não é possível utilizar os itens de menu se não tiver uma linha selecionada na lista de dados
                if ((SelectedUser == null || !UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList)) &&
                    (UserGroups.SelectedListItem == null || !UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList)))                
                    return;

                // Each UGMemberData carries an Id, a parent Id and a member type. Users have no
                // parent, so they get string.Empty.
                List<UGMemberData> lugmd = new List<UGMemberData>();
                // Every user entry with IsSelected set is copied, not just SelectedUser;
                // SelectedUser only shows that a row is current.
                if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList) && SelectedUser != null)
                {
                    // Copia dado de usuário
                    foreach (UGMemberVM vmUser in (IEnumerable)Model)
                    {
                        if (vmUser.IsSelected)
                        {
                            User usr = vmUser.Model as User;
                            lugmd.Add(new UGMemberData(usr.Id, string.Empty, UGMemberType.User));
                        }
                    }

                    // The list is stored under the custom format CopyUsers. Paste recognises what
                    // was copied only by this format name.
                    Clipboard.Clear();
                    Clipboard.SetDataObject(new DataObject("CopyUsers", lugmd));
                }

                else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList) && UserGroups.SelectedListItem != null)
                {
                    // Copia dado de usuário x grupo
                    foreach (UGMemberVM vmListItem in (IEnumerable)UserGroups.SelectedListItem.Parent.Children)
                    {
                        // Members are read from the children of the selected member's parent
                        // group, so only selected rows of that one group are copied. Each entry
                        // stores the link Id and that group's Id as ParentId, which paste uses to
                        // find the source group.
                        if (vmListItem.IsSelected)
                        {
                            UserXGroup uxg = vmListItem.Model as UserXGroup;
                            lugmd.Add(new UGMemberData(uxg.Id, (UserGroups.SelectedListItem.Parent.Model as USERGROUP).Id, UGMemberType.UserXGroup));
                        }
                    }

                    Clipboard.Clear();
                    Clipboard.SetDataObject(new DataObject("CopyUserXGroups", lugmd));
                }
                return;

            }
            catch (Exception ex)
            {
                // Exceptions, clipboard failures included, are shown through
                // Util.ShowEventHandlerError and do not leave the routed event handler.
                Util.ShowEventHandlerError(ex);
                return;
            }
        }

        private void CopyCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Mirrors the guard in CopyCommandExecuted. && binds tighter than ||, so this reads as
            // two alternatives: a current user with the users list focused, or a selected member
            // with the members list focused. Example: members list focused, a member selected and
            // SelectedUser null gives true.
            e.CanExecute = SelectedUser != null && UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList) || UserGroups.SelectedListItem != null && UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList);
            return;
        }

        /// <summary>
        /// Applies the clipboard data to one target group, the selected group in UserGroups.
        /// Formats are tested in the order CopyUsers, CopyUserXGroups, CutUserXGroups, and only the
        /// first one present is handled. Each branch saves through one batch update before it
        /// touches the in-memory collections.
        /// </summary>
        internal void PasteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    // Aplica a operação em apenas um grupo por vez. Este é o grupo que define a ação.
                    UGMemberVM vGroup = null;
                    // The target is taken only when the group list has focus, or when the members
                    // list has focus with no member selected. Any other focus, or no selected
                    // group, ends the paste with no change.
                    if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList) ||
                        (UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList) && UserGroups.SelectedListItem == null))
                    {
                        if (UserGroups.SelectedGroupListItem != null)
                            vGroup = UserGroups.SelectedGroupListItem;
                        else
                            return;
                    }
                    else 
                        return;

                    if (Clipboard.ContainsData("CopyUsers"))
                    {
                        // GetData is cast with as, so data of another shape gives null and the
                        // paste stops.
                        List<UGMemberData> values = Clipboard.GetDataObject().GetData("CopyUsers") as List<UGMemberData>;
                        if (values == null)
                            return;

                        // Busca os dados que serão incluídos no grupo selecionado. Inclui tudo que ainda não foi incluído neste grupo.
                        IEnumerable<UGMemberVM> dataView = (Model.SourceCollection as ObservableCollection<UGMemberVM>).AsEnumerable();
                        // The join matches each copied Id with a user entry in this view's source
                        // collection. Ids whose user is no longer listed drop out silently, and
                        // the result follows the clipboard order.
                        List<UGMemberVM> lvmUser = new List<UGMemberVM>((from m in values
                                                                         join u in dataView on m.Id equals (u.Model as User).Id
                                                                         select u));

                        // Realiza a inclusão
                        List<UserXGroup> addedRecords = new List<UserXGroup>();
                        // The target group's business object supplies the GroupId and GroupName
                        // for every new link.
                        USERGROUP userGroup = vGroup.Model as USERGROUP;
                        foreach (UGMemberVM vmUser in lvmUser)
                        {
                            User user = vmUser.Model as User;
                            // Impede que o mesmo item seja incluído 2 vezes no mesmo grupo
                            if ((((vGroup.Children as CollectionView).SourceCollection as ObservableCollection<UGMemberVM>).FirstOrDefault(o => (o.Model as UserXGroup).UserId == user.Id)) != null)
                            {
                                // A user already linked to the target group ends the whole paste
                                // before anything is saved. Example: pasting three users where the
                                // second is already a member saves none of them and shows one
                                // message.
                                Util.MessageBox("O usuário '" + user.CustomerCode + " " + user.Name + "' já está incluído no grupo '" + vGroup.MemberTitle + "'.");
                                return;
                            }
                        
                            // Each new link gets the user's Id, name and code, the target group's
                            // Id and name, and Related set to true.
                            UserXGroup uxg = UserXGroup.NewUserXGroup(user.Id);
                            uxg.UserName = user.Name;
                            uxg.UserCode = user.CustomerCode;
                            uxg.GroupId = userGroup.Id;
                            uxg.GroupName = userGroup.Name;
                            uxg.Related = true;

                            addedRecords.Add(uxg);
                        }
                        
                        // Atualiza todos de uma vez
                        cmdUpdateMultipleUserXGroups.Execute(addedRecords);

                        // Adiciona todos os que foram salvos com sucesso na lista de seleção
                        foreach (UserXGroup uxg in addedRecords)
                        {
                            // Reached only when the batch update returned. An exception there goes
                            // to the outer catch and leaves the in-memory group untouched. Each
                            // saved link is marked as no longer new with MarkMeOld, added to the
                            // group's UsersXGroup, and shown as a child entry under the target.
                            uxg.MarkMeOld();
                            userGroup.UsersXGroup.AddItem(uxg);
                            // The child entry receives the shared UserGroups, the saved link, and
                            // the target group entry as its parent. DeleteUGMembers later reads
                            // that Parent.
                            var child = new UGMemberVM(UserGroups, uxg, vGroup as UGMemberVM);
                            vGroup.AddChild(child);
                        }
                    }
                    else if (Clipboard.ContainsData("CopyUserXGroups"))
                    {       
                        // Verifica se a origem não é o mesmo grupo de destino. Se for, ignora a operação
                        IDataObject ido = Clipboard.GetDataObject();
                        // Copy of memberships: the links stay in their source group, and new links
                        // for the same users are created in the target.
                        List<UGMemberData> values = ido.GetData("CopyUserXGroups") as List<UGMemberData>;
                        if (values == null || values.Count == 0)
                            return;

                        // Lê o ID do grupo de origem contido no primeiro item da lista. Ele sempre será o "mesmo" para todos os itens da lista.
                        UGMemberVM fromGroup = (UserGroups.Model.SourceCollection as ObservableCollection<UGMemberVM>).FirstOrDefault(o => (o.Model as USERGROUP).Id == values[0].ParentId);
                        // The source group is looked up by the ParentId of the first entry. All
                        // entries share that Id because copy collects only siblings under one
                        // group. If that group is gone from the group list, a message is shown and
                        // nothing changes.
                        if (fromGroup == null)
                        {
                            Util.MessageBox("Erro: não foi possível encontrar o grupo de origem dos dados.");
                            return;
                        }

                        // Busca os dados que serão incluídos no grupo de destino. Inclui tudo que ainda não foi incluído neste grupo.
                        IEnumerable<UGMemberVM> dataView = (fromGroup.Children as CollectionView).SourceCollection as ObservableCollection<UGMemberVM>;
                        // Joins the source group's child entries with the clipboard Ids, keeping
                        // only links still present there.
                        List<UGMemberVM> lvmGroup = (from u in dataView
                                                     join m in values on (u.Model as UserXGroup).Id equals m.Id
                                                     select u).ToList();

                        // Realiza a inclusão
                        List<UserXGroup> addedRecords = new List<UserXGroup>();
                        USERGROUP userGroup = vGroup.Model as USERGROUP;
                        foreach (UGMemberVM vmGroup in lvmGroup)
                        {
                            // The duplicate test compares UserId, not the link Id. Pasting back
                            // into the group the links came from therefore finds the first user
                            // already present and stops with the message, saving nothing.
                            UserXGroup uxg = vmGroup.Model as UserXGroup;
                            // Impede que o mesmo item seja incluído 2 vezes no mesmo grupo
                            if ((((vGroup.Children as CollectionView).SourceCollection as ObservableCollection<UGMemberVM>).FirstOrDefault(o => (o.Model as UserXGroup).UserId == uxg.UserId)) != null)
                            {
                                Util.MessageBox("O usuário '" + uxg.UserCode + " " + uxg.UserName + "' já está incluído no grupo '" + vGroup.MemberTitle + "'.");
                                return;
                            }

                            // The new link copies the user data from the source link and takes the
                            // target group's Id and name; the source link is not modified in this
                            // branch.
                            UserXGroup newUxg = UserXGroup.NewUserXGroup(uxg.UserId);
                            newUxg.UserName = uxg.UserName;
                            newUxg.UserCode = uxg.UserCode;
                            newUxg.GroupId = userGroup.Id;
                            newUxg.GroupName = userGroup.Name;
                            newUxg.Related = true;

                            addedRecords.Add(newUxg);
                        }

                        // Atualiza todos de uma vez
                        cmdUpdateMultipleUserXGroups.Execute(addedRecords);

                        // Same post-save step as for pasted users: only links saved by the batch
                        // reach the group collection and the view tree.
                        foreach (UserXGroup uxg in addedRecords)
                        {
                            uxg.MarkMeOld();
                            userGroup.UsersXGroup.AddItem(uxg);
                            var child = new UGMemberVM(UserGroups, uxg, vGroup as UGMemberVM);
                            vGroup.AddChild(child);
                        }
                    }
                    else if (Clipboard.ContainsData("CutUserXGroups"))
                    {
                        // Verifica se a origem não é o mesmo grupo de destino. Se for, ignora a operação
                        IDataObject ido = Clipboard.GetDataObject();
                        // Move of memberships: one batch both creates the links in the target
                        // group and detaches the originals from the source group.
                        List<UGMemberData> values = ido.GetData("CutUserXGroups") as List<UGMemberData>;
                        if (values == null || values.Count == 0)
                            return;

                        // Lê o ID do grupo de origem contido no primeiro item da lista. Ele sempre será o "mesmo" para todos os itens da lista.
                        UGMemberVM fromGroup = (UserGroups.Model.SourceCollection as ObservableCollection<UGMemberVM>).FirstOrDefault(o => (o.Model as USERGROUP).Id == values[0].ParentId);
                        if (fromGroup == null)
                        {
                            Util.MessageBox("Erro: não foi possível encontrar o grupo de origem dos dados.");
                            return;
                        }

                        // Busca os dados que serão incluídos no grupo de destino. Inclui tudo que ainda não foi incluído neste grupo.
                        IEnumerable<UGMemberVM> dataView = (fromGroup.Children as CollectionView).SourceCollection as ObservableCollection<UGMemberVM>;
                        // Same lookup as the copy branch: the source group comes from the first
                        // ParentId, then the source children matching the clipboard Ids.
                        List<UGMemberVM> lvmGroup = (from u in dataView
                                                     join m in values on (u.Model as UserXGroup).Id equals m.Id
                                                     select u).ToList();

                        // Realiza a inclusão
                        List<UserXGroup> addedRecords = new List<UserXGroup>();
                        USERGROUP userGroup = vGroup.Model as USERGROUP;
                        foreach (UGMemberVM vmGroup in lvmGroup)
                        {
                            // Two records go into the batch for each moved link: the new one for
                            // the target, and the source link with Related set to false. Example:
                            // cutting two members gives four records, in the order new1, old1,
                            // new2, old2.
                            UserXGroup uxg = vmGroup.Model as UserXGroup;
                            // Impede que o mesmo item seja incluído 2 vezes no mesmo grupo
                            if ((((vGroup.Children as CollectionView).SourceCollection as ObservableCollection<UGMemberVM>).FirstOrDefault(o => (o.Model as UserXGroup).UserId == uxg.UserId)) != null)
                            {
                                Util.MessageBox("O usuário '" + uxg.UserCode + " " + uxg.UserName + "' já está incluído no grupo '" + vGroup.MemberTitle + "'.");
                                return;
                            }
                           
                            // Cria um novo registro 
                            UserXGroup newUxg = UserXGroup.NewUserXGroup(uxg.UserId);
                            newUxg.UserName = uxg.UserName;
                            newUxg.UserCode = uxg.UserCode;
                            newUxg.GroupId = userGroup.Id;
                            newUxg.GroupName = userGroup.Name;
                            // Necessário. Do contrário ele vai acreditar que precisa deletar o registro antigo
                            newUxg.Related = true;
                            addedRecords.Add(newUxg);

                            // Desmarca a relação do registro antigo com o grupo
                            uxg.Related = false;
                            // The original link is sent with Related false in the same batch, so
                            // the detach happens in the same call as the insert.
                            addedRecords.Add(uxg);
                        }
                        
                        // Only the batch call is guarded here, so a failure can restore the source
                        // links before it is reported.
                        try
                        {
                            // Atualiza todos de uma vez. Esta coleção possui registros de inclusão e desmarcação de registros antigos.
                            cmdUpdateMultipleUserXGroups.Execute(addedRecords);
                        }
                        catch (Exception ex)
                        {
                            // On failure every source link gets Related true back, matching its
                            // state before the cut. The exception then continues to the outer
                            // catch, which shows it. The new links were never added anywhere.
                            foreach (UGMemberVM vmGroup in lvmGroup)
                                (vmGroup.Model as UserXGroup).Related = true;
                            throw ex;
                        }

                        foreach (UserXGroup uxg in addedRecords)
                        {
                            // addedRecords mixes new and detached links; only those whose GroupId
                            // is the target group's are new. Cutting into the source group itself
                            // never reaches this point, because the UserId check above returns
                            // first.
                            if (uxg.GroupId == userGroup.Id)
                            {
                                uxg.MarkMeOld();
                                userGroup.UsersXGroup.AddItem(uxg);
                                var child = new UGMemberVM(UserGroups, uxg, vGroup as UGMemberVM);
                                vGroup.AddChild(child);
                            }
                        }

                        // Só agora remove os itens do grupo anterior. 
                        // Do contrário a consulta do cmdUpdateMultipleUserXGroups não encontraria o usuário que foi escolhido para a cópia
                        foreach (UGMemberVM vmGroup in lvmGroup)
                        {
                            (fromGroup.Model as USERGROUP).UsersXGroup.RemoveWithoutDeletion(vmGroup.Model as UserXGroup);
                            // Source entries are removed last, both from the source group's
                            // UsersXGroup through RemoveWithoutDeletion and from its child list in
                            // the view.
                            fromGroup.RemoveChild(vmGroup);
                        }
                    }

                    // After any handled format, the target group is selected and its children
                    // re-sorted, so the new members appear in order.
                    vGroup.IsSelected = true;
                    vGroup.ReorderChildren();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
        }

        /// <summary>
        /// Enables paste only when a target group is selected, the group list or members list has
        /// focus, and one of the three clipboard formats is present. Clipboard access happens
        /// inside the try, so an error is shown and CanExecute stays at its default of false.
        /// </summary>
        private void PasteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Habilita o botão de paste somente se:
                // A) Houver informações sobre alguma cópia realizada anteriormente e
                // B) Se foi selecionado um grupo e
                // C) O foco está selecionado na lista de grupos ou no membro atual da lista interna
                e.CanExecute =
                    (UserGroups.SelectedGroupListItem != null &&
                     (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList) || UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList)) &&
                        (Clipboard.ContainsData("CopyUsers") || Clipboard.ContainsData("CopyUserXGroups") || Clipboard.ContainsData("CutUserXGroups")));
                return;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
        }

        /// <summary>
        /// Same selection rules and data as CopyCommandExecuted. From the users list the data is
        /// still stored as CopyUsers, so pasting it adds memberships and leaves the users in place.
        /// Only members-list data is stored as CutUserXGroups, which paste treats as a move.
        /// </summary>
        private void CutCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Não é possível utilizar os itens de menu se não tiver uma linha selecionada na lista de dados
                if ((SelectedUser == null || !UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList)) &&
                    (UserGroups.SelectedListItem == null || !UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList)))
                    return;

                List<UGMemberData> lugmd = new List<UGMemberData>();
                if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList) && SelectedUser != null)
                {
                    // Copia dado de usuário
                    foreach (UGMemberVM vmUser in (IEnumerable)Model)
                    {
                        if (vmUser.IsSelected)
                        {
                            User usr = vmUser.Model as User;
                            lugmd.Add(new UGMemberData(usr.Id, string.Empty, UGMemberType.User));
                        }
                    }

                    Clipboard.Clear();
                    Clipboard.SetDataObject(new DataObject("CopyUsers", lugmd));
                }

                else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList) && UserGroups.SelectedListItem != null)
                {
                    // Copia dado de usuário x grupo
                    foreach (UGMemberVM vmListItem in (IEnumerable)UserGroups.SelectedListItem.Parent.Children)
                    {
                        if (vmListItem.IsSelected)
                        {
                            UserXGroup uxg = vmListItem.Model as UserXGroup;
                            lugmd.Add(new UGMemberData(uxg.Id, (UserGroups.SelectedListItem.Parent.Model as USERGROUP).Id, UGMemberType.UserXGroup));
                        }
                    }

                    Clipboard.Clear();
                    Clipboard.SetDataObject(new DataObject("CutUserXGroups", lugmd));
                    
                }
                return;

            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
        }


        /// <summary>
        /// Unlike copy, this tests focus first and then the selection belonging to that list; any
        /// other focus disables cut.
        /// </summary>
        private void CutCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // O comando cut funciona em usuário ou usuXGrupo na lista de item de grupo na lista de membros
            if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                e.CanExecute = SelectedUser != null;
            else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                e.CanExecute = UserGroups.SelectedListItem != null;
            else
                e.CanExecute = false;
        }

        #endregion

        #region Propriedades

        /// <summary>
        /// Created lazily by the getter with this view model as its parent, and shared with every
        /// user entry. EditUser tests the field rather than the property, so an instance that was
        /// never created is not created there.
        /// </summary>
        private UserGroupsVM m_UserGroups;
        public UserGroupsVM UserGroups
        {
            get
            {
                if (m_UserGroups == null)
                    m_UserGroups = new UserGroupsVM(this);
                return m_UserGroups;
            }
            set
            {
                if (!object.ReferenceEquals(m_UserGroups, value))
                {
                    m_UserGroups = value;
                    OnPropertyChanged("UserGroups");
                }
            }
        }

        /// <summary>
        /// Tracks the view's current item through OnCurrentChanged. Most CanExecute handlers use it
        /// as the sign that a user row is current, while the actions themselves work on every
        /// IsSelected entry.
        /// </summary>
        private UGMemberVM m_SelectedUser;
        public UGMemberVM SelectedUser
        {
            get
            {
                return m_SelectedUser;
            }
            set
            {
                if (!object.ReferenceEquals(m_SelectedUser, value))
                {
                    m_SelectedUser = value;
                    OnPropertyChanged("SelectedUser");
                }
            }
        }
        
        #region Propriedades com os comandos

        private RoutedCommand commandClose;
        public RoutedCommand CommandClose
        {
            get
            {
                return commandClose;
            }
        }

        /// <summary>
        /// Each command property returns the RoutedCommand created in MyInitializeThis; the
        /// constructor sets them before any binding can read them.
        /// </summary>
        private RoutedCommand commandDeactivate;
        public RoutedCommand CommandDeactivate
        {
            get
            {
                return commandDeactivate;
            }
        }

        private RoutedCommand commandDeactivateGroup;
        public RoutedCommand CommandDeactivateGroup
        {
            get
            {
                return commandDeactivateGroup;
            }
        }

        private RoutedCommand commandNewUser;
        public RoutedCommand CommandNewUser
        {
            get
            {
                return commandNewUser;
            }
        }

        private RoutedCommand commandEditUser;
        public RoutedCommand CommandEditUser
        {
            get
            {
                return commandEditUser;
            }
        }

        private RoutedCommand commandDeleteUsers;
        public RoutedCommand CommandDeleteUsers
        {
            get
            {
                return commandDeleteUsers;
            }
        }

        private RoutedCommand commandNewGroup;
        public RoutedCommand CommandNewGroup
        {
            get
            {
                return commandNewGroup;
            }
        }

        private RoutedCommand commandDeleteGroup;
        public RoutedCommand CommandDeleteGroup
        {
            get
            {
                return commandDeleteGroup;
            }
        }

        private RoutedCommand commandEditGroup;
        public RoutedCommand CommandEditGroup
        {
            get
            {
                return commandEditGroup;
            }
        }

        #endregion

        #endregion
        
        #region Lógica reponsável por encomendar a edição dos usuários

        #region Remove o registro por ID

        public void RemoveUSERGROUP(string id)
        {
        }
        #endregion

        #endregion

        #region Bindings
        #region Bindings de Fechar

        /// <summary>
        /// Raises CloseNotification so the view closes the window; CanExecute_CommandClose enables
        /// it at all times.
        /// </summary>
        private void CommandClose_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                CloseNotification.Raise();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private void CanExecute_CommandClose(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }
        #endregion

        #region Bindings de desativação de usuários

        /// <summary>
        /// With a UGMemberVM parameter, the parameter's model type picks users or groups. Without
        /// one, the focused list decides, and members-list focus does nothing. In both cases the
        /// chosen method works on every selected entry of that list, not only on the parameter.
        /// </summary>
        internal void CommandDeactivate_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    // Desativa o usuário
                    if (args.Parameter is UGMemberVM)
                    {
                        UGMemberVM edited = args.Parameter as UGMemberVM;
                        if (edited.Model is User)
                        {
                            DeactivateUsers();
                        }
                        else if (edited.Model is USERGROUP)
                        {
                            DeactivateGroups();
                        }
                    }
                    else
                    {
                        if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                            DeactivateUsers();
                        else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList))
                            DeactivateGroups();
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Toggles Active on every selected user rather than setting it to false, after one
        /// confirmation and an admin check, and saves all of them in one batch. Example: with A
        /// active and B inactive selected, the mixed prompt appears; A ends inactive and B active.
        /// </summary>
        private void DeactivateUsers()
        {
            // Counts only selected users that are active admins, since only they lose active admin
            // status when toggled.
            int numActiveAdmins = 0;
            bool hasActive = false, hasInactive = false;
            // olValues holds each selected user's previous Active value at the same index as
            // lUser, for the rollback in the catch block.
            List<bool> olValues = new List<bool>();
            // Verifica antes se algo será desativado. Se algum item estiver selecionado, o método prossegue
            List<User> lUser = new List<User>();
            for (int i = 0; i < Model.Count; i++)
            {
                UGMemberVM edited = (Model.SourceCollection as ObservableCollection<UGMemberVM>)[i];
                // Entries are read by index from the source collection, and selection is judged by
                // each entry's IsSelected flag.
                if (edited.IsSelected)
                {
                    User u = edited.Model as User;                    
                    olValues.Add(u.Active);

                    if (!u.Active)
                        hasInactive = true;
                    else
                    {
                        hasActive = true;
                        if (u.IsAdmin)
                            numActiveAdmins++;
                    }
                    
                    lUser.Add(u);
                }
            }

            // An empty selection shows a message and changes nothing.
            if (lUser.Count == 0)
            {
                Util.MessageBox("Nenhum usuário está selecionado na lista de usuários."); 
                return;
            }
            else               
                if (hasInactive & hasActive)
                {
                    // The prompt wording depends on the mix found: both states, only inactive, or
                    // only active. No is the default result, and answering No returns before any
                    // change.
                    if (Util.MessageBox("Tem certeza de que pretende ativar/desativar os usuários selecionados?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;
                }
                else if (hasInactive)
                {
                    if (Util.MessageBox("Tem certeza de que pretende ativar o(s) usuário(s) selecionado(s)?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;
                }
                else
                    if (Util.MessageBox("Tem certeza de que pretende desativar o(s) usuário(s) selecionado(s)?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;

            try
            {
                #region Se o usuário tiver acesso administrativo, verifica se existe outro US com tal acesso. Do contrário, não é possível prosseguir
                // The result of cmdCountActiveAdminUsers.Execute(), read before the toggle, is
                // compared with the number of selected active admins; if it is not larger, the
                // operation stops. Example: 2 active admins in total with both selected gives 2 <=
                // 2 and is blocked; with one selected, 2 > 1 is allowed.
                if ((numActiveAdmins > 0) && (cmdCountActiveAdminUsers.Execute() <= numActiveAdmins))
                {
                    Util.MessageBox("Ao menos um usuário administrador precisa permanecer ativo no sistema para que outros sejam desativados ou excluídos.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    return;
                }
                #endregion

                #region Realiza a verificação de desativação do registro
                // Executa o comando de validação para todos os registros
                // Os registros possuem a flag Active como true, pois se for se o usuário estava ativo antes
                // A flag Active deve ser marcada agora
                foreach (var user in lUser)
                    user.Active = !user.Active;
                
                // Tenta atualizar todos de uma vez
                cmdUpdateMultipleUsers.Execute(lUser);

                // Aceita as flags com a alteração. Nunca
                foreach (var user in lUser)
                {
                    // ApplyEdit(true) commits the toggled values, and BeginEdit opens a new edit
                    // level. The user stays in edit mode, and a later cancel reverts to the saved
                    // state, not the pre-toggle one.
                    user.ApplyEdit(true);
                    user.BeginEdit();
                }
                #endregion

                // Success text follows the same three cases as the prompt, singular or plural by
                // the number of users.
                if (hasActive & hasInactive)
                    Util.MessageBox("Usuário(s) ativado(s)/desativado(s) com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                else if (hasInactive)
                {
                    if (lUser.Count > 1)
                        Util.MessageBox("Usuários ativados com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    else
                        Util.MessageBox("Usuário ativado com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                }
                else
                {
                    if (lUser.Count > 1)
                        Util.MessageBox("Usuários desativados com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    else
                        Util.MessageBox("Usuário desativado com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                }
            }
            catch (Exception ex)
            {
                // Retorna todos os valores da Active propriedade (e os value status)
                for (int i = 0; i < lUser.Count; i++)
                    (lUser[i]).Active = olValues[i];
                // The exception is rethrown after Active is restored from olValues, so
                // CommandDeactivate_Executed shows it and the users keep their earlier values.
                throw ex;
            }
        }
        /// <summary>
        /// Enabled for the users list when the current user's CanExecuteMethod("Desativar") allows
        /// it, or for the group list under the same check on the selected group. Any other focus
        /// disables it.
        /// </summary>
        private void CanExecute_CommandDeactivate(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute =
                (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList) &&
                    (SelectedUser != null && (SelectedUser.Model as User).CanExecuteMethod("Desativar")) ||
                UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList) &&
                    (UserGroups.SelectedGroupListItem != null && (UserGroups.SelectedGroupListItem.Model as USERGROUP).CanExecuteMethod("Desativar")));
        }
        /// <summary>
        /// Runs DeactivateGroups without looking at focus; CanExecute_CommandDeactivateGroup limits
        /// it to group-list focus with a selected group.
        /// </summary>
        internal void CommandDeactivateGroup_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    DeactivateGroups();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Same toggle, prompt, batch save and rollback scheme as DeactivateUsers, applied to every
        /// selected group and without the admin check.
        /// </summary>
        private void DeactivateGroups()
        {
            bool hasActive = false, hasInactive = false;
            List<bool> olValues = new List<bool>();
            
            // Verifica antes se algo será desativado. Se algum item estiver selecionado, o método prossegue
            List<USERGROUP> lUserGroup = new List<USERGROUP>();

            // Iterates the group list of UserGroups, reading entries from its source collection by
            // index.
            for (int i = 0; i < UserGroups.Model.Count; i++)
            {
                UGMemberVM edited = (UserGroups.Model.SourceCollection as ObservableCollection<UGMemberVM>)[i];
                if (edited.IsSelected)
                {
                    USERGROUP ug = edited.Model as USERGROUP;
                    olValues.Add(ug.Active);

                    if (!ug.Active)
                        hasInactive = true;
                    else
                        hasActive = true;

                    lUserGroup.Add(ug);
                }
            }
            if(lUserGroup.Count == 0)
            {
                Util.MessageBox("Nenhum grupo está selecionado na lista de grupos.");
                return;
            }
            else
                if (hasInactive & hasActive)
                {
                    if (Util.MessageBox("Tem certeza de que pretende ativar/desativar os grupos selecionados?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;
                }
                else if (hasInactive)
                {
                    if (Util.MessageBox("Tem certeza de que pretende ativar o(s) grupo(s) selecionado(s)?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;
                }
                else
                    if (Util.MessageBox("Tem certeza de que pretende desativar o(s) grupo(s) selecionado(s)?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;

            try
            {
                #region Realiza a verificação de desativação do registro
                // Executa o comando de validação para todos os registros
                // Os registros possuem a flag Active como true, pois se for se o usuário estava ativo antes
                // A flag Active deve ser marcada agora
                foreach (var ug in lUserGroup)
                    ug.Active = !ug.Active;

                // Tenta atualizar todos de uma vez
                cmdUpdateMultipleUSERGROUPs.Execute(lUserGroup);

                // Aceita as flags com a alteração. Nunca
                foreach (var ug in lUserGroup)
                {
                    // ApplyEdit here takes no argument; BeginEdit then reopens an edit level as in
                    // DeactivateUsers.
                    ug.ApplyEdit();
                    ug.BeginEdit();
                }
                #endregion
                if (hasActive & hasInactive)
                    Util.MessageBox("Grupo(s) ativado(s)/desativado(s) com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                else if (hasInactive)
                {
                    if (lUserGroup.Count > 1)
                        Util.MessageBox("Grupos ativados com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    else
                        Util.MessageBox("Grupo ativado com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                }
                else
                {
                    if (lUserGroup.Count > 1)
                        Util.MessageBox("Grupos desativados com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    else
                        Util.MessageBox("Grupo desativado com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                }
            }
            catch (Exception ex)
            {
                // Retorna todos os valores da Active propriedade (e os value status)
                for (int i = 0; i < lUserGroup.Count; i++)
                    (lUserGroup[i]).Active = olValues[i];
                // Active has been restored from olValues before the exception continues to the
                // calling handler.
                throw ex;
            }

        }
        private void CanExecute_CommandDeactivateGroup(object sender, CanExecuteRoutedEventArgs args)
        {
            // Enabled only with group-list focus and a selected group.
            args.CanExecute = (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList) && UserGroups.SelectedGroupListItem != null);
        }

        #endregion

        #region Bindings de exclusão de grupos de usuários

        /// <summary>
        /// Deletes through DeleteUGMembers when a group is selected or the parameter is this view
        /// model. DeleteUGMembers branches on focus, so with the members list focused it removes
        /// memberships, not the group.
        /// </summary>
        private void CommandDeleteGroup_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    if (UserGroups.SelectedGroupListItem != null || args.Parameter == this)
                        DeleteUGMembers();

                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private void CanExecute_CommandDeleteGroup(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled for group-list or members-list focus whenever a group is selected.
            if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList) || UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                e.CanExecute = UserGroups.SelectedGroupListItem != null;
            else
                e.CanExecute = false;
        }

        #endregion
        
        #region Bindings de exclusão de usuários

        /// <summary>
        /// Deletes every selected user through DeleteUsers, provided a current user exists.
        /// </summary>
        public void CommandDeleteUsers_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    if (SelectedUser != null)
                        DeleteUsers();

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

        #endregion

        #region Bindings de Delete

        /// <summary>
        /// With users-list focus and a current user, the Delete key and menu delete users. In every
        /// other case DeleteUGMembers decides by focus, and it does nothing for users-list focus.
        /// </summary>
        private void CommandDelete_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList) && SelectedUser != null)
                        DeleteUsers();
                    else
                        DeleteUGMembers();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private void CanExecute_CommandDelete(object sender, CanExecuteRoutedEventArgs e)
        {
            // Each focused list enables Delete only when it has its own selection.
            if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                e.CanExecute = SelectedUser != null;
            else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList))
            {
                if (UserGroups.SelectedGroupListItem != null)
                    e.CanExecute = true;
                else
                    e.CanExecute = false;
            }
            else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                e.CanExecute = UserGroups.SelectedListItem != null;
            else
                e.CanExecute = false;
        }

        #endregion

        #region DeleteUsers e DeleteUGMembers

        /// <summary>
        /// Deseleciona todos os registros menos o registro especificado no parâmetro.
        /// Este método é utilizado quando um usuário é criado ou editado
        /// </summary>
        /// <param name="obj"></param>
        private void DeselectButUser(UGMemberVM obj)
        {
            // Compares entries by reference, so only the passed entry keeps IsSelected.
            foreach (UGMemberVM ug in (IEnumerable)Model)
            {
                if (ug != obj)
                    ug.IsSelected = false;
            }
        }
        /// <summary>
        /// Deletes every selected user after a confirmation and the admin check, then removes each
        /// one from the list and announces its deletion.
        /// </summary>
        private void DeleteUsers()
        {
            int numActiveAdmins = 0;

            int count = 0;
            List<UGMemberVM> lObjs = new List<UGMemberVM>();
            foreach (UGMemberVM edited in (IEnumerable)Model)
            {
                if (edited.IsSelected)
                {
                    // Every selected admin is counted here, active or not, and the sum is checked
                    // against the active admin count below.
                    if ((edited.Model as User).IsAdmin)
                        numActiveAdmins++;
                    lObjs.Add(edited);
                    count++;
                }
            }

            // With no selected user the method returns silently, without a message.
            if (count > 0)
            {
                // Primeiro, solicita a confirmação de exclusão
				if (Util.MessageBox("Tem certeza de que pretende excluir o(s) usuário(s) selecionado(s)?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;

                #region Se o usuário tiver acesso administrativo, verifica se existe outro US com tal acesso. Do contrário, não é possível prosseguir
                // Runs after the confirmation. Example: with 3 active admins in total and 2 admins
                // selected, 3 > 2 lets the delete proceed.
                if ((numActiveAdmins > 0) && (cmdCountActiveAdminUsers.Execute() <= numActiveAdmins))
                {
                    Util.MessageBox("Ao menos um usuário administrador precisa permanecer ativo no sistema para que outros sejam desativados ou excluídos.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    return;
                }
                #endregion

                #region Atualiza os dados na tabela
                // Tenta atualizar todos de uma vez
				cmdDeleteMultipleUsers.Execute((from o in lObjs select (o.Model as User)).ToList());

                // Agora que todos foram deletados sem erros, remove da lista de seleção e avisa os outros da janela sobre isso
                foreach (UGMemberVM vmUG in lObjs)
                {
                    //Retira da lista
                    (Model.SourceCollection as ObservableCollection<UGMemberVM>).Remove(vmUG);
                    // Avisa a todos que o registro foi deletado.
                    RaiseUserDeleted(vmUG.Model, null);
                }
                #endregion

				// Reached only after cmdDeleteMultipleUsers returned and each deleted entry was
				// removed from the source collection and announced through RaiseUserDeleted. A
				// failure in the batch delete propagates to the command handler before any entry
				// is removed.
				Util.MessageBox("Usuário(s) excluído(s) com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
            }
        }
        /// <summary>
        /// Handles two cases by focus. On the group list it deletes the selected group if that
        /// group has no members; on the members list it detaches the selected memberships from the
        /// selected group. Any other focus does nothing.
        /// </summary>
        private void DeleteUGMembers()
        {

            List<UGMemberVM> lObj = new List<UGMemberVM>();
            // Members-list focus asks for confirmation first, before any other check, using the
            // selected group's title in the prompt.
            if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList) && Util.MessageBox("Tem certeza de que pretende remover estas associações de usuário ao grupo '" + ((USERGROUP)UserGroups.SelectedGroupListItem.Model).MemberTitle + "'?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                return;

            if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList))
            {
                // Group-list focus needs a selected group and its own confirmation.
                if (UserGroups.SelectedGroupListItem == null)
                {
                    Util.MessageBox("Nenhum item está selecionado na lista de grupos para remoção.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    return;
                }
                else if (Util.MessageBox("Tem certeza de que pretende remover o grupo '" + UserGroups.SelectedGroupListItem.MemberTitle + "'?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;
            }

            if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList))
            {
                // Permite somente que grupos sem usuários associados possam ser removidos
                if (UserGroups.SelectedGroupListItem != null)
                {
                    // A group that still shows children cannot be deleted. Example: a group with
                    // two members gets the message and stays; after both are detached it can be
                    // deleted.
                    if ((UserGroups.SelectedGroupListItem.Children as CollectionView).Count > 0)
                    {
                        Util.MessageBox("O grupo '" + UserGroups.SelectedGroupListItem.MemberTitle + "' possui usuários associados a ele. Você deve remover as associações de usuários com o grupo antes de poder excluí-lo.");
                        return;
                    }
                    // Only the one selected group is deleted, passed to the batch command as a
                    // list of one.
                    lObj.Add(UserGroups.SelectedGroupListItem);

                    #region Atualiza os dados na tabela
                    // If the delete fails, the exception reaches the command handler and the group
                    // stays in the list.
                    cmdDeleteMultipleUSERGROUPs.Execute((from o in lObj select (o.Model as USERGROUP)).ToList());

                    #endregion
                    try
                    {
                        // Remove da lista. Avisa os usuários para encerrarem a janela caso eles estejam usando este registro
                        (UserGroups.Model.SourceCollection as ObservableCollection<UGMemberVM>).Remove(lObj[0]);
                    }
                    catch (Exception ex)
                    {
                        // If removing the entry from the view fails after the delete was saved,
                        // the error is shown, a fatal-error message follows, and the window is
                        // closed through CloseNotification.
                        Util.ShowEventHandlerError(ex);
                        Util.MessageBox("Erro fatal. Esta operação não pode continuar.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel); 
                        CloseNotification.Raise();
                    }
                }

            }
            else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList))
            {
                // There is nothing to detach when no group is selected or it has no children.
                if (UserGroups.SelectedGroupListItem == null || (UserGroups.SelectedGroupListItem.Children as CollectionView).Count == 0)
                    return;

                // Verifica os itens que foram selecionados
                foreach (UGMemberVM ugMem in UserGroups.SelectedGroupListItem.Children)
                {
                    // The selected children of the selected group form the set to detach.
                    if (ugMem.IsSelected)
                        lObj.Add(ugMem);
                }

                // Retorna se não tiver nada selecionado
                if (lObj.Count == 0)
                    return;

                #region Atualiza os dados na tabela
                // Only UserXGroup entries are detached: Related is set to false on each, and all
                // of them are saved in one batch.
                List<UserXGroup> remUser = new List<UserXGroup>((from u in lObj where u.MemberType == UGMemberType.UserXGroup select u.Model as UserXGroup).ToList());
                if (remUser.Count > 0)  // Marca os que tem usuário não relacionado ao grupo de usuário.
                {
                    for (int i = 0; i < remUser.Count; i++)
                        remUser[i].Related = false;

                    // Tenta atualizar todos de uma vez
                    try
                    {
                        cmdUpdateMultipleUserXGroups.Execute(remUser);
                    }
                    catch (Exception ex)
                    {
                        // Desmarca o grupo de usuários na ação falha

                        for (int i = 0; i < remUser.Count; i++)
                            remUser[i].Related = true;
                        
                        // On failure Related is set back to true on every link, and the exception
                        // goes on to the caller, leaving the view unchanged.
                        throw ex;
                    }
                }
                #endregion                

                try
                {
                    // Remove todos da lista
                    for (int i = 0; i < lObj.Count; i++)
                    {
                        // After a successful save, each link leaves its parent group's UsersXGroup
                        // through RemoveWithoutDeletion, and its entry leaves the parent's
                        // children in the view.
                        if (lObj[i].MemberType == UGMemberType.UserXGroup)
                        {
                            (lObj[i].Parent.Model as USERGROUP).UsersXGroup.RemoveWithoutDeletion(lObj[i].Model as UserXGroup);
                                
                            // Remove da lista do View
                            lObj[i].Parent.RemoveChild(lObj[i]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while updating the collections shows the error and closes the
                    // window, as in the group-delete branch.
                    Util.ShowEventHandlerError(ex);
                    Util.MessageBox("Erro fatal. Esta operação não pode continuar.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel); 
                    CloseNotification.Raise();
                }
            }
        }
        #endregion
        
        #region Bindings de edição de usuários

        /// <summary>
        /// Opens the user editor for one entry. If the editor returns a different model, the method
        /// replaces the list entry with it and drops the user's memberships from every group in
        /// memory. Getting back the same model instance counts as no change and ends the method.
        /// </summary>
        private void EditUser(UGMemberVM edited)
        {
            try
            {
                // Lê o ID do registro que está sendo editado
                User user = edited.Model as User;

                // Utiliza o ID original do objeto antes de limpar as mudanças. Do contrário o ID será resetado
                int originalId = user.ConcurrencyId;
                // The original ConcurrencyId is read first because cancelling every open edit
                // level would roll it back too. CancelEdit repeats until EditLevel is 0,
                // discarding pending edits such as the level BeginEdit opened after a
                // deactivation.
                do
                    user.CancelEdit();
                while (user.EditLevel > 0);
                // The value read before cancelling is written back.
                user.ConcurrencyId = originalId;
                // GROUPS is cleared before the user is handed to the editor.
                user.GROUPS = null;
                
                UserVM rh = new UserVM(user);
                // The user is marked clean after the editor view model has been built around it.
                user.MarkMeClean();
                rh.Parent = this;
                // Window updates are locked for the dialog; the finally block unlocks them on
                // every path, including the early return.
                RaiseLockWindowUpdate();
                // Raises the interaction request for EditUserVw as a window modal to its parent,
                // with this view model as owner.
                GenericInteractionNotification.Raise(new GenericInteractionRequestEventArgs(rh,
                                                                                ModalityType.Parent,
                                                                                Util.App.Title + " - Editor de usuário",
                                                                                InteractionRequestType.Window,
                                                                                typeof(Views.EditUserVw),
                                                                                this
                                                                                ));
                // The same instance after the dialog means nothing was saved.
                if (rh.Model == user)
                    return;

                // The returned model's open edit levels are cancelled as well, before it is
                // wrapped in a new list entry.
                do
                    rh.Model.CancelEdit();
                while (rh.Model.EditLevel > 0);
                // Para usuários não há restrições quanto a chave primária. É possível rodar o update normalmente

                #region Remove os dados do ListItem selecionado e retira a lista

                #region Avisa a todos que o registro foi deletado.
                // Na backend ele foi deletado. Agora o model dos outros deve ser avisado para que todos se atualizem.
                // Todas as janelas possuem um método de delete, que validam se a instância do Model é a mesma que foi deletada.
                // A própria edição de registros faz isto.
                // A flag para bypassar as janelas de edição só é validada/ajustada caso as janelas possuam realmente um método RemoveUser !!!
                BypassUserActions = true;

                /// Remove da lista de seleção atual
                RemoveUser(user.Id);

                #endregion

                // Cria novamente o novo registro agora diferenciado. 
                var lbi = new UGMemberVM(UserGroups, rh.Model, null);
                (Model.SourceCollection as ObservableCollection<UGMemberVM>).Add(lbi);
                // The new entry wraps the saved model with the shared UserGroups. It is added to
                // the source collection and selected, and every other entry is deselected so later
                // multi-select actions apply to it alone.
                lbi.IsSelected = true;
                DeselectButUser(lbi);

                #endregion

                // Reordena o modelo
                ReorderModel();

                // Retira de cada grupo a associação com o usuário editado
                if (m_UserGroups != null)
                {
                    // In each group, the first link to the edited user is removed from the group's
                    // UsersXGroup with RemoveWithoutDeletion, and the matching child entry leaves
                    // the view. Example: a user in groups G1 and G2 disappears from both groups'
                    // member lists after an edit.
                    foreach (UGMemberVM vGroup in UserGroups.Model.SourceCollection as ObservableCollection<UGMemberVM>)
                    {
                        USERGROUP ug = vGroup.Model as USERGROUP;
                        UserXGroup uxg = ug.UsersXGroup.FirstOrDefault(o => o.UserId == user.Id);
                        if (uxg == null)
                            continue;

                        ug.UsersXGroup.RemoveWithoutDeletion(uxg);
                        UGMemberVM child = ((IEnumerable)vGroup.Children).Cast<UGMemberVM>().FirstOrDefault(o => (o.Model as UserXGroup).UserId == user.Id);
                        if (child != null)
                            vGroup.RemoveChild(child);
                    }
                }
            }
            finally
            {
                // Restaura a flag de bypass
                BypassUserActions = false;
                // This also runs after the early return. Callers such as CommandEdit_Executed
                // unlock again in their own finally, so UnlockWindowUpdate can be raised twice for
                // one edit.
                RaiseUnlockWindowUpdate();
            }
        }

        #region Bindings

        private void CanExecute_CommandEdit(object sender, CanExecuteRoutedEventArgs args)
        {
            // Enabled when the focused list has its own selection; any other focus disables it.
            if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                args.CanExecute = SelectedUser != null;
            else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList))
            {
                if (UserGroups.SelectedGroupListItem != null)
                    args.CanExecute = true;
                else
                    args.CanExecute = false;
            }
            else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList))
            {
                if (UserGroups.SelectedListItem != null)
                    args.CanExecute = true;
                else
                    args.CanExecute = false;
            }
            else
                args.CanExecute = false;
        }

        /// <summary>
        /// Edits by focus. The users list edits a user and the group list edits a group. The
        /// members list edits the user behind a membership, or a group when the selected item is
        /// not a membership. A command parameter, when given, replaces the selected item.
        /// </summary>
        internal void CommandEdit_Executed(object sender, ExecutedRoutedEventArgs args)
        {

            try
            {
                //Edita o objeto
                if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                {
                    if (args.Parameter == null)
                    {
                        // Without a parameter the view's current item is edited; if there is none,
                        // a message is shown.
                        if (Model.CurrentItem == null)
                        {
                            Util.MessageBox("Selecione um usuário da lista para editá-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                            return;
                        }
                        else
                            EditUser((UGMemberVM)Model.CurrentItem);
                    }
                    else
                        EditUser(args.Parameter as UGMemberVM);
                }
                else
                {
                    // Lê o item clicado. Ele poderá ser de usuário ou grupo
                    UGMemberVM objClicked = null;
                    if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList))
                    {                        
                        if (args.Parameter == null)
                        {
                            if (UserGroups.SelectedGroupListItem == null)
                            {
                                Util.MessageBox("Selecione um grupo da lista para editá-lo");
                                return;
                            }
                            else
                                objClicked = UserGroups.SelectedGroupListItem;
                        }
                        else
                            objClicked = args.Parameter as UGMemberVM;
                    }
                    else if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                    {  
                        if (args.Parameter == null)
                        {
                            if (UserGroups.SelectedListItem == null)
                            {
                                Util.MessageBox("Selecione um item da lista para editá-lo.");
                                return;
                            }
                            else
                                objClicked = UserGroups.SelectedListItem;
                        }
                        else
                            objClicked = args.Parameter as UGMemberVM;
                    }

                    // Edita o item
                    UserXGroup uxg = objClicked.Model as UserXGroup;
                    // For a membership, the matching user entry is looked up by UserId in this
                    // view's source collection; if the user is not listed, a message replaces the
                    // edit.
                    if (uxg != null)
                    {
                        UGMemberVM usr = ((Model.SourceCollection as ObservableCollection<UGMemberVM>)).Where(x => (x.Model as User).Id == uxg.UserId).FirstOrDefault();
                        if (usr == null)
                        {
                            Util.MessageBox("Não foi possível encontrar o usuário correspondente na lista de usuários da janela para iniciar a edição.");
                            return;
                        }
                        EditUser(usr);
                    }
                    else
                    {
                        // Edita o grupo
                        EditGroup(objClicked);
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                return;
            }
            finally
            {
                // Unlocks window updates on every exit path, including the message-only returns.
                RaiseUnlockWindowUpdate();
            }
        }


        #endregion

        #endregion

        #region Bindings de edição de grupos de usuários

        #region Bindings

        private void CanExecute_CommandEditGroup(object sender, CanExecuteRoutedEventArgs args)
        {
            // Enabled only with group-list focus and a selected group.
            if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList))
            {
                if (UserGroups.SelectedGroupListItem != null)
                    args.CanExecute = true;
                else
                    args.CanExecute = false;
            }
            else
                args.CanExecute = false;
        }

        /// <summary>
        /// Edits the selected group when the group list has focus; with any other focus it does
        /// nothing.
        /// </summary>
        private void CommandEditGroup_Executed(object sender, ExecutedRoutedEventArgs args)
        {

            try
            {
                //Edita o objeto
                if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UserGroupList))
                {
                    if (UserGroups.SelectedGroupListItem == null)
                    {
                        Util.MessageBox("Selecione um item da lista de grupos para editá-lo");
                        return;
                    }
                    else
                        EditGroup(UserGroups.SelectedGroupListItem);
                }
                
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


        #endregion
        /// <summary>
        /// Follows the same editor protocol as EditUser, for a group. It restores ConcurrencyId
        /// after cancelling edits and opens GroupVw modally. When a different model comes back, it
        /// replaces the group's entry, re-sorts the group list and selects the new entry.
        /// </summary>
        private void EditGroup(UGMemberVM edited)
        {
            try
            {
                // Lê o ID do registro que está sendo editado
                USERGROUP ug = edited.Model as USERGROUP;

                // Utiliza o ID original do objeto antes de limpar as mudanças. Do contrário o ID será resetado
                int originalId = ug.ConcurrencyId;
                // Cancels every open edit level; ConcurrencyId is written back afterwards.
                do
                    ug.CancelEdit();
                while (ug.EditLevel > 0);
                ug.ConcurrencyId = originalId;
                
                // The editor view model is created empty and then given the group.
                USERGROUPVM rh = new USERGROUPVM();
                rh.Model = ug;
                ug.MarkMeClean();

                rh.Parent = this;
                RaiseLockWindowUpdate();
                GenericInteractionNotification.Raise(new GenericInteractionRequestEventArgs(rh,
                                                                                ModalityType.Parent,
                                                                                Util.App.Title + " - Editor de grupo de usuário",
                                                                                InteractionRequestType.Window,
                                                                                typeof(Views.GroupVw),
                                                                                this
                                                                                ));
                // The same instance after the dialog means nothing was saved.
                if (rh.Model == ug)
                    return;

                do
                    rh.Model.CancelEdit();
                while (rh.Model.EditLevel > 0);
                // Para usuários não há restrições quanto a chave primária. É possível rodar o update normalmente

                #region Remove os dados do ListItem selecionado e retira a lista

                #region Avisa a todos que o registro foi deletado.
                // Na backend ele foi deletado. Agora o model dos outros deve ser avisado para que todos se atualizem.
                // Todas as janelas possuem um método de delete, que validam se a instância do Model é a mesma que foi deletada.
                // A própria edição de registros faz isto.
                // A flag para bypassar as janelas de edição só é validada/ajustada caso as janelas possuam realmente um método RemoveUser !!!
                BypassUserActions = true;

                /// Remove da lista de seleção atual
                UserGroups.RemoveUSERGROUP(ug.Id);

                #endregion

                // Cria novamente o novo registro agora diferenciado. 
                UGMemberVM newGroup = new UGMemberVM(UserGroups, rh.Model, null);
                (UserGroups.Model.SourceCollection as ObservableCollection<UGMemberVM>).Add(newGroup);
                // After the new entry is added, the group list is re-sorted and the returned model
                // marked clean.
                UserGroups.ReorderModel();
                rh.Model.MarkMeClean();
                // Selection is queued on the Dispatcher at ApplicationIdle priority, so it runs
                // after pending layout and binding work for the re-sorted list.
                Dispatcher.BeginInvoke(new Action<object>((o) =>
                {
                    // Grupos não alteram o status da propriedade Active depois de salvos. Não se faz necessário voltar o status
                    // dos registros como para os Users. A chave primária também não pode mais ser alterada para os grupos.
                    newGroup.IsSelected = true;

                }), DispatcherPriority.ApplicationIdle, new object[] { null });
                #endregion
            }
            finally
            {
                // Restaura a flag de bypass
                BypassUserActions = false;
                // Resets BypassUserActions and unlocks on every exit, including the early return.
                RaiseUnlockWindowUpdate();
            }
        }

        #endregion
        #endregion

        #region Lógicas de criação de novos objetos

        #region Bindings para criar usuário

        private void CanExecute_CommandEditUser(object sender, CanExecuteRoutedEventArgs args)
        {
            // Enabled whenever a user is current, whichever list has focus.
            args.CanExecute = (SelectedUser != null);
        }

        /// <summary>
        /// Edits the view's current user, whichever list has focus; if none is current, a message
        /// is shown.
        /// </summary>
        private void CommandEditUser_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                if (Model.CurrentItem == null)
                {
                    Util.MessageBox("Selecione um usuário da lista para editá-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    return;
                }
                else
                    EditUser((UGMemberVM)Model.CurrentItem);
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
        /// <summary>
        /// Creates a user; the finally block resets BypassUserActions even if CreateUser throws.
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
            args.CanExecute = true;
        }

        #endregion

        #region Bindings para comando New
        //Aqui estao os metodos que serao chamados para o tratamento do evento apertar o botao Novo
        private void CommandNew_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Users-list focus, or this view model as the parameter, selects user creation;
                // every other focus creates a group.
                if (UserGroups.FocusedObject.Equals(UAFocusedObjectType.UsersList) || args.Parameter == this)
                    CreateUser();
                else
                    CreateUSERGROUP();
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

        private void CanExecute_CommandNew(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }

        #endregion

        #region Bindings para grupos de usuários

        /// <summary>
        /// Creates a group. CreateUSERGROUP leaves BypassUserActions set, and this finally block
        /// resets it.
        /// </summary>
        private void CommandNewGroup_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                CreateUSERGROUP();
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
        private void CanExecute_CommandNewGroup(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }

        #endregion
        #region CreateUser

        /// <summary>
        /// Opens the user editor for a new User. A different model returned by the editor counts as
        /// saved: its entry is added, made the only selection, and the list re-sorted. This path
        /// raises no lock or unlock events.
        /// </summary>
        private void CreateUser()
        {
            try
            {
                User user = User.NewUser();
                UserVM vmUser = new UserVM(user);
                vmUser.Parent = this;
                GenericInteractionRequestEventArgs eia = new GenericInteractionRequestEventArgs(vmUser,
                                                                                ModalityType.Parent,
                                                                                Util.App.Title + " - Novo usuário",
                                                                                InteractionRequestType.Window,
                                                                                typeof(Views.EditUserVw),
                                                                                this
                                                                                );
                GenericInteractionNotification.Raise(eia);
                // The unchanged instance means the dialog was closed without saving.
                if (vmUser.Model == user)
                    return;

                // Open edit levels on the returned model are cancelled before it goes into the
                // list.
                do
                    vmUser.Model.CancelEdit();
                while (vmUser.Model.EditLevel > 0);

                BypassUserActions = true;
                UGMemberVM newUser = new UGMemberVM(UserGroups, vmUser.Model, null); // Cria com action bypassdo
                (Model.SourceCollection as ObservableCollection<UGMemberVM>).Add(newUser);                
                newUser.IsSelected = true;
                DeselectButUser(newUser);
                ReorderModel();                
            }
            finally
            {
                BypassUserActions = false;
            }
        }

        /// <summary>
        /// Group counterpart of CreateUser, wrapped in lock and unlock events. Unlike CreateUser it
        /// catches its own exceptions and shows them, so callers receive no exception from it.
        /// </summary>
        private void CreateUSERGROUP()
        {
            try
            {
                USERGROUP ug = USERGROUP.NewUSERGROUP();
                USERGROUPVM vmUG = new USERGROUPVM(ug);
                vmUG.Parent = this;
                RaiseLockWindowUpdate();
                GenericInteractionRequestEventArgs eia = new GenericInteractionRequestEventArgs(vmUG,
                                                                                ModalityType.Parent,
                                                                                Util.App.Title + " - Novo grupo",
                                                                                InteractionRequestType.Window,
                                                                                typeof(Views.GroupVw),
                                                                                this
                                                                                );
                GenericInteractionNotification.Raise(eia);
                if (vmUG.Model == ug)
                    return;

                do
                    vmUG.Model.CancelEdit();
                while (vmUG.Model.EditLevel > 0);

                // BypassUserActions is set here and reset only by the calling command handlers;
                // the finally block below only unlocks.
                BypassUserActions = true;
                UGMemberVM newUser = new UGMemberVM(UserGroups, vmUG.Model, null); // Cria com action bypassdo
                (UserGroups.Model.SourceCollection as ObservableCollection<UGMemberVM>).Add(newUser);
                newUser.IsSelected = true;
                UserGroups.ReorderModel();
                // The new group entry is selected, the group list re-sorted and the model marked
                // clean.
                vmUG.Model.MarkMeClean();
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


        #endregion

        #endregion

        #region Remove o registro por ID

        /// <summary>
        /// Removes the first entry whose User Id matches. The break ends the enumeration right
        /// after the removal, so the loop never continues over the changed collection. An unknown
        /// Id removes nothing.
        /// </summary>
        public void RemoveUser(string objId)
        {
            foreach (UGMemberVM vmUser in (IEnumerable)Model)
            {
                if ((vmUser.Model as User).Id == objId)
                {
                    Model.Remove(vmUser);
                    break;
                }
            }
        }

        #endregion
        
        /// <summary>
        /// Ajusta a flag isSelected
        /// </summary>
        private void AjustaSelectedUser()
        {
            // Ajusta a variável selectedUser e a flag
            if (Model.CurrentItem == null)
            {
                if (SelectedUser != null)
                {
                    SelectedUser.IsSelected = false;
                    SelectedUser = null;
                }
            }
            else
            {
                SelectedUser = (UGMemberVM)Model.CurrentItem;
                SelectedUser.IsSelected = true;
            }
        }

        /// <summary>
        /// Replaces any sort with MemberTitle ascending. Clearing and re-adding makes the view sort
        /// again, so added entries move to their place.
        /// </summary>
        public void ReorderModel()
        {
            Model.SortDescriptions.Clear();
            Model.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));
        }

        #region Handlers

        private void OnCurrentChanged(object sender, EventArgs e)
        {
            // Sets SelectedUser to the current entry, or to null when there is none; IsSelected
            // flags are not touched here.
            if (Model.CurrentItem != null)
            {
                UGMemberVM currentUser = (UGMemberVM)Model.CurrentItem;
                SelectedUser = currentUser;
            }
            else
                SelectedUser = null;
        }

        #endregion

        #region lock thread

        /// <summary>
        /// Lock object shared by both raise methods of this instance.
        /// </summary>
        private object lockobj = new object();

        /// <summary>
        /// The handler is checked before the lock and again inside it. The lock keeps
        /// LockWindowUpdate and UnlockWindowUpdate raises of this instance from overlapping, and
        /// handlers run while it is held.
        /// </summary>
        public void RaiseLockWindowUpdate()
        {
            if (LockWindowUpdate != null)
            {
                System.Threading.Monitor.Enter(lockobj);
                try
                {
                    if (LockWindowUpdate != null)
                        LockWindowUpdate(this, null);
                }
                finally
                {
                    System.Threading.Monitor.Exit(lockobj);
                }
            }
        }

        public void RaiseUnlockWindowUpdate()
        {
            // Same pattern for UnlockWindowUpdate, under the same lock.
            if (UnlockWindowUpdate != null)
            {
                System.Threading.Monitor.Enter(lockobj);
                try
                {
                    if (UnlockWindowUpdate != null)
                        UnlockWindowUpdate(this, null);
                }
                finally
                {
                    System.Threading.Monitor.Exit(lockobj);
                }
            }
        }
        /// <summary>
        /// Explicit IUserVMParent implementation that reads and writes the class's own Model.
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
        #endregion
    }
}

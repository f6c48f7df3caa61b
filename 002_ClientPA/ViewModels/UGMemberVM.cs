/*
 * Wraps one node of a user and group tree, either a group, a user or a user-in-group link, as a
 * bindable view model whose children are the group's membership links. Each node builds its own
 * clipboard, delete, open and deactivate command bindings and key gestures. These handlers use the
 * focused list reported by the shared UserGroupsVM to decide what to act on, and hand the heavier
 * work to the UsersXGroupsVM that UserGroupsVM.Parent is cast to. A group node loads its members
 * lazily on first read of Children. Drops onto a group node create new membership rows, save them
 * in one batch and then graft matching child nodes into the tree, moving rather than copying
 * unless ControlKeyPressed is set. Nodes holding membership links subscribe to static user update
 * and delete events so that they can mirror name changes or drop out of the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MineRex.ViewModels;
using System.ComponentModel;
using System.Windows;
using MineRex;
using System.Collections;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Fields marked NonSerialized (bindings, selection and the child collections) come back as
    /// null or false after deserialization; the Children getter rebuilds the child view on its next
    /// read because it tests for null.
    /// </summary>
    [Serializable]
    public class UGMemberVM : MyCSLAViewModel<BusinessPA.BusObjects.IUGMember>, BusinessPA.BusObjects.IUGMember, IDragDropViewModel, ISetCommandbindings
    {
        /// <summary>
        /// Shared context for the whole tree: its FocusedObject picks which branch the command
        /// handlers take, and its Parent is cast to UsersXGroupsVM whenever work is delegated.
        /// </summary>
        private UserGroupsVM m_UserGroups;
        [NonSerialized]
        private InputBindingCollection m_InputBindings;
        [NonSerialized]
        private CommandBindingCollection commandBindings;
        #region "Membership UI properties"
        [NonSerialized]
        private bool m_IsSelected;
        /// <summary>
        /// One command instance per node, so each node's Deactivate binding only answers to this
        /// node's own command object and its Ctrl+Shift+D key binding.
        /// </summary>
        private RoutedCommand m_DeactivateCommand = new RoutedCommand();
        private BitmapImage m_Image;
        #endregion
        /// <summary>
        /// Back link to the owning group node; copy, cut and drag read the selected siblings
        /// through Parent.Children, so a link node needs it set.
        /// </summary>
        private UGMemberVM m_Parent;
        [NonSerialized]
        protected ObservableCollection<UGMemberVM> childrenSource;
        [NonSerialized]
        private DragDropListCollectionView m_Children;
        

        /// <summary>
        /// Hooks the error handler before anything else, then stores model, context and parent and
        /// builds the command and key bindings. Children are not fetched here; that waits for the
        /// first read of Children.
        /// </summary>
        public UGMemberVM(UserGroupsVM userGroups, BusinessPA.BusObjects.IUGMember model, UGMemberVM _parent = null, bool lazyloadChildren = false)
        {
            this.ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(this.ErrorOcurredHandler);

            this.Model = model;
            this.UserGroups = userGroups;
            this.m_Parent = _parent;
            this.MyInitializeThis();

        }
        /// <summary>
        /// Set from outside the class; during a drop, true makes HandleDrop copy the links and
        /// false makes it move them.
        /// </summary>
        public bool ControlKeyPressed { get; set; }

        /// <summary>
        /// Full type name string; HandleMouseMove and HandleDrop use this same string as the data
        /// format for a single dragged node.
        /// </summary>
        public string VMTypeName
        {
            get { return this.GetType().ToString(); }
        }

        public UserGroupsVM UserGroups
        {
            get
            {
                return this.m_UserGroups;
            }
            set
            {
                // Raises PropertyChanged only when the reference actually changes.
                if (this.m_UserGroups != value)
                {
                    this.m_UserGroups = value;
                    OnPropertyChanged("UserGroups");
                }
            }
        }

        #region "UI properties"
        public InputBindingCollection InputBindings
        {
            get
            {
                return m_InputBindings;
            }
            set
            {
                m_InputBindings = value;
            }
        }

        public CommandBindingCollection CommandBindings
        {
            get { return commandBindings; }
            private set { commandBindings = value; }
        }

        /// <summary>
        /// Any change of selection, on or off, queues a pass that clears the IsSelected flag of
        /// every loaded child at ApplicationIdle priority. Selecting a group therefore ends with
        /// none of its members still marked selected.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }
            set
            {
                if (m_IsSelected != value)
                {
                    m_IsSelected = value;
                    // The deselect runs after pending layout and input work instead of inside the
                    // setter; each child it clears may in turn queue the same pass for its own
                    // children.
                    Dispatcher.BeginInvoke(
                                (Action<object>) delegate(object o)
                                {
                                    this.DeselectChildren();
                                },
                    DispatcherPriority.ApplicationIdle, new object[] { null });
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Built lazily only for User models, from their ImageBytes, and cached in m_Image. For any
        /// other model it stays null and the check repeats on every read.
        /// </summary>
        public BitmapImage Image
        {
            get
            {
                if (m_Image != null) return m_Image;
                if (this.Model is BusinessPA.BusObjects.User)
                {
                    m_Image = Util.GetBitmapImageFromBytes(((BusinessPA.BusObjects.User)this.Model).ImageBytes);
                }
                return m_Image;
            }
            set
            {
                if (m_Image != value)
                {
                    m_Image = value;
                    OnPropertyChanged("Image");
                }
            }
        }


        /// <summary>
        /// Maps the model's runtime type to the node kind. Child ordering and the drag rules depend
        /// on this; a model that matches none of the three types gives the zero value of
        /// UGMemberType.
        /// </summary>
        public UGMemberType MemberType
        {
            get
            {
                if (this.Model is BusinessPA.BusObjects.USERGROUP) return UGMemberType.Group;
                if (this.Model is BusinessPA.BusObjects.User) return UGMemberType.User;
                if (this.Model is BusinessPA.BusObjects.UserXGroup) return UGMemberType.UserXGroup;
                return 0;
            }
        }

        public UGMemberVM Parent
        {
            get { return this.m_Parent; }
            set
            {
                if (this.m_Parent != value)
                {
                    this.m_Parent = value;
                    this.OnPropertyChanged("Parent");
                }
            }
        }

        /// <summary>
        /// Has no access modifier, so it is private; it is only reached through this node's own
        /// command and key bindings.
        /// </summary>
        RoutedCommand DeactivateCommand
        {
            get { return m_DeactivateCommand; }
        }


        #endregion
        #region IUGMemberInterface

        public string MemberTitle
        {
            get
            {
                return this.Model.MemberTitle;
            }
        }

        /// <summary>
        /// First read on a group node loads the members through LoadChildren(false), which fills
        /// the field directly so that no PropertyChanged is raised from inside a getter. Non-group
        /// nodes keep a null field, so every read retries the load and returns null.
        /// </summary>
        public DragDropListCollectionView Children
        {
            get
            {
                if (m_Children == null) LoadChildren(false);
                return m_Children;
            }
            set
            {
                if (m_Children != value)
                {
                    m_Children = value;
                    OnPropertyChanged("Children");
                }
            }
        }

        #endregion

        /// <summary>
        /// Registers Delete, Open, Paste, Cut and Copy from ApplicationCommands plus this node's
        /// deactivate command, each with its own CanExecute check. It then binds Ctrl+X, Ctrl+C,
        /// Ctrl+V, Ctrl+O, Delete and Ctrl+Shift+D to those commands. The collections are exposed
        /// so a view can attach them.
        /// </summary>
        private void MyInitializeThis()
        {
            try
            {
                CommandBindings = new CommandBindingCollection();
                InputBindings = new InputBindingCollection();

                CommandBinding _cb = new CommandBinding(
                   ApplicationCommands.Delete,
                   new ExecutedRoutedEventHandler(DeleteCommandExecuted),
                   new CanExecuteRoutedEventHandler(DeleteCommandCanExecute));
                CommandBindings.Add(_cb);

                _cb = new CommandBinding(
                   ApplicationCommands.Open,
                   new ExecutedRoutedEventHandler(OpenCommandExecuted),
                   new CanExecuteRoutedEventHandler(OpenCommandCanExecute));
                CommandBindings.Add(_cb);

                _cb = new CommandBinding(
                    ApplicationCommands.Paste,
                    new ExecutedRoutedEventHandler(PasteCommandExecuted),
                    new CanExecuteRoutedEventHandler(PasteCommandCanExecute));
                CommandBindings.Add(_cb);

                _cb = new CommandBinding(
                    ApplicationCommands.Cut,
                    new ExecutedRoutedEventHandler(CutCommandExecuted),
                    new CanExecuteRoutedEventHandler(CutCommandCanExecute));
                CommandBindings.Add(_cb);

                _cb = new CommandBinding(
                    ApplicationCommands.Copy,
                    new ExecutedRoutedEventHandler(CopyCommandExecuted),
                    new CanExecuteRoutedEventHandler(CopyCommandCanExecute));
                CommandBindings.Add(_cb);

                _cb = new CommandBinding(
                    this.DeactivateCommand,
                    new ExecutedRoutedEventHandler(DeactivateCommandExecuted),
                    new CanExecuteRoutedEventHandler(DeactivateCommandCanExecute));
                CommandBindings.Add(_cb);
                KeyBinding _kb = new KeyBinding(
                    ApplicationCommands.Cut,
                    new KeyGesture(Key.X, ModifierKeys.Control));
                InputBindings.Add(_kb);

                _kb = new KeyBinding(
                    ApplicationCommands.Copy,
                    new KeyGesture(Key.C, ModifierKeys.Control));
                InputBindings.Add(_kb);

                _kb = new KeyBinding(
                    ApplicationCommands.Paste,
                    new KeyGesture(Key.V, ModifierKeys.Control));
                InputBindings.Add(_kb);

                _kb = new KeyBinding(
                    ApplicationCommands.Open,
                    new KeyGesture(Key.O, ModifierKeys.Control));
                InputBindings.Add(_kb);

                _kb = new KeyBinding(
                    ApplicationCommands.Delete,
                    new KeyGesture(Key.Delete));

                InputBindings.Add(_kb);
                _kb = new KeyBinding(
                    this.DeactivateCommand,
                    new KeyGesture(Key.D, ModifierKeys.Control | ModifierKeys.Shift));

                InputBindings.Add(_kb);
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Groups are not copyable. For a user, every selected entry of the users list is written
        /// under the "CopyUsers" format with an empty group id. For a link, every selected sibling
        /// under the same parent is written under "CopyUserXGroups" together with the parent
        /// group's id.
        /// </summary>
        private void CopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (this.Model is BusinessPA.BusObjects.USERGROUP) return;
                // The clipboard is cleared before the type checks, so a copy on any node other
                // than a group empties it even when that node's kind writes no new data.
                Clipboard.Clear();
                List<UGMemberData> _clipdata = new List<UGMemberData>();
                if (this.Model is BusinessPA.BusObjects.User)
                {
                    // The users list is read from UserGroups.Parent.Model, which the code
                    // enumerates as UGMemberVM items; only the ones flagged IsSelected are taken,
                    // so a copy started from one user covers the whole selection.
                    foreach (UGMemberVM _user in (IEnumerable)(UserGroups.Parent.Model))
                    {
                        if (_user.IsSelected)
                        {
                            BusinessPA.BusObjects.User _model = _user.Model as BusinessPA.BusObjects.User;
                            _clipdata.Add(new UGMemberData(_model.Id, string.Empty, UGMemberType.User));
                        }
                    }
                    Clipboard.SetDataObject(new DataObject("CopyUsers", _clipdata));
                }
                else if (this.Model is BusinessPA.BusObjects.UserXGroup)
                {
                    // se copiando um ou mais userxgroup entao grava como UserXGroup 
                    foreach (UGMemberVM _ugroup in this.Parent.Children)
                    {
                        if (_ugroup.IsSelected)
                        {
                            BusinessPA.BusObjects.UserXGroup ugroup = _ugroup.Model as BusinessPA.BusObjects.UserXGroup;
                            // The group id is taken from this node's parent, so all copied links
                            // are recorded as coming from the same source group.
                            _clipdata.Add(new UGMemberData(ugroup.Id, ((BusinessPA.BusObjects.USERGROUP)this.Parent.Model).Id,
                                UGMemberType.UserXGroup));
                        }
                    }
                    Clipboard.SetDataObject(new DataObject("CopyUserXGroups", _clipdata));
                }
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        void CopyCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Copy is only offered on users and links, which matches the early return for groups
            // in the handler.
            e.CanExecute = (this.Model is BusinessPA.BusObjects.User | this.Model is BusinessPA.BusObjects.UserXGroup);
        }

        void DeactivateCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Only acts when the users list or the group list has focus; with focus on the
                // members list the command silently does nothing.
                if (UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UsersList) || UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UserGroupList))
                {
                    ((UsersXGroupsVM)this.UserGroups.Parent).CommandDeactivate_Executed(sender, e);
                }
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        void DeactivateCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only for a selected node whose kind matches the focused list: a user while
            // the users list has focus, or a group while the group list has focus.
            e.CanExecute = this.IsSelected && ((this.Model is BusinessPA.BusObjects.User && UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UsersList))
                                                    || (this.Model is BusinessPA.BusObjects.USERGROUP && UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UserGroupList)));
        }

        private void PasteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ((UsersXGroupsVM)this.UserGroups.Parent).PasteCommandExecuted(sender, e);
        }

        private void PasteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Paste needs a group chosen in the group list, focus on that list, and data in at
            // least one of the three formats written by copy and cut.
            e.CanExecute = this.UserGroups.SelectedGroupListItem != null && (UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UserGroupList))
               && (Clipboard.ContainsData("CopyUsers") || Clipboard.ContainsData("CopyUserXGroups") || Clipboard.ContainsData("CutUserXGroups"));
        }

        /// <summary>
        /// Cut on the users list writes the same "CopyUsers" format that copy does, so pasting cut
        /// users adds them without removing anything. Cut on the members list writes
        /// "CutUserXGroups", which sets those links apart from copied ones.
        /// </summary>
        private void CutCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Cleared before the group check, so a cut on a group node still empties the
                // clipboard.
                Clipboard.Clear();
                if (this.Model is BusinessPA.BusObjects.USERGROUP) return;

                if (this.UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UsersList))
                {
                    // se estamos cortando um ou mais usuarios entao grava como User
                    Clipboard.Clear();
                    List<UGMemberData> _clipdata = new List<UGMemberData>();
                    foreach (UGMemberVM _user in (IEnumerable)(UserGroups.Parent.Model))
                    {
                        if (_user.IsSelected)
                        {
                            _clipdata.Add(new UGMemberData(((BusinessPA.BusObjects.User)_user.Model).Id,
                                string.Empty, UGMemberType.User));
                        }
                    }
                    Clipboard.SetDataObject(new DataObject("CopyUsers", _clipdata));
                }
                else if (UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.MembersList))
                {
                    // se cortando um ou mais userxgroup entao grava como UserXGroup 
                    List<UGMemberData> _clipdata = new List<UGMemberData>();
                    // Collects every selected sibling of this link under its parent group, paired
                    // with that parent's id, in the same way the copy path does.
                    foreach (UGMemberVM _ugroup in this.Parent.Children)
                    {
                        if (_ugroup.IsSelected)
                        {
                            _clipdata.Add(new UGMemberData(((BusinessPA.BusObjects.UserXGroup)_ugroup.Model).Id,
                            ((BusinessPA.BusObjects.USERGROUP)this.Parent.Model).Id, UGMemberType.UserXGroup));
                        }
                    }
                    Clipboard.Clear();
                    Clipboard.SetDataObject(new DataObject("CutUserXGroups", _clipdata));
                }
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private void CutCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Offered only for a selected node while the users list or the members list has focus.
            e.CanExecute = IsSelected && (UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UsersList)
                                            || UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.MembersList));
        }

        /// <summary>
        /// Sorting is done by the view: kind first, then title alphabetically, the same order
        /// LoadChildren uses when it builds the list. Clearing the descriptions first keeps
        /// repeated calls from stacking duplicate sort keys.
        /// </summary>
        public void ReorderChildren()
        {
            this.Children.SortDescriptions.Clear();
            this.Children.SortDescriptions.Add(new SortDescription("MemberType", ListSortDirection.Ascending));
            this.Children.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Runs only when the model's runtime type is exactly USERGROUP. It fetches the group's
        /// links by group id, wraps each as a child with this node as parent, and subscribes link
        /// children to the static user updated and deleted events. The result is ordered by kind
        /// and title, wrapped in a drag and drop view, and the children are then deselected at
        /// idle.
        /// </summary>
        void LoadChildren(bool RaisePropertyChanged = true)
        {
            if (this.Model.GetType() != typeof(BusinessPA.BusObjects.USERGROUP))
            {
                return;
            }
            // Shows the wait cursor for the fetch; it is released when the using block ends,
            // including on an exception.
            using (new WpfHourGlass(null))
            {
                List<UGMemberVM> _membrs = new List<UGMemberVM>();
                foreach (BusinessPA.BusObjects.UserXGroup _childuxg in BusinessPA.BusObjects.colUserXGroup.GetcolUserXGroup((this.Model as BusinessPA.BusObjects.USERGROUP).Id))
                {
                    var _child = new UGMemberVM(this.UserGroups, _childuxg, this, false);
                    _membrs.Add(_child);
                    // Static events hold these handlers, so the subscription keeps the child alive
                    // until RemoveChild detaches it.
                    if (_child.MemberType == UGMemberType.UserXGroup)
                    {
                        BusinessPA.BusObjects.User.ObjectUpdated += new EventHandler<EventArgs>(_child.UsersUpdatedHandler);
                        UsersXGroupsVM.UserDeleted += new EventHandler<EventArgs>(_child.UserDeletedHandler);
                    }
                }
                this.childrenSource = new ObservableCollection<UGMemberVM>(from p in _membrs orderby p.MemberType, p.MemberTitle select p);
                // Going through the Children setter raises PropertyChanged; writing the field
                // directly skips it, which is the path the Children getter takes.
                if (RaisePropertyChanged)
                {
                    this.Children = new DragDropListCollectionView((IList)childrenSource, new HandleDropHandler(this.HandleDrop), new HandleDragEnterHandler(this.HandleDragEnter), (HandleMouseMoveHandler)null);
                }
                else
                {
                    this.m_Children = new DragDropListCollectionView((IList)childrenSource, new HandleDropHandler(this.HandleDrop), new HandleDragEnterHandler(this.HandleDragEnter), (HandleMouseMoveHandler)null);
                }
                Dispatcher.BeginInvoke(
                            (Action<object>)delegate(object o)
                            {
                                this.DeselectChildren();
                            },
                DispatcherPriority.ApplicationIdle, new object[] { null });
            }
        }

        /// <summary>
        /// Reads the field and not Children, so it never triggers a load and does nothing for nodes
        /// whose children are not loaded yet.
        /// </summary>
        private void DeselectChildren()
        {
            if (m_Children != null)
                foreach (var _child in m_Children)
                {
                    ((UGMemberVM)_child).IsSelected = false;
                }
        }

        /// <summary>
        /// Routes Delete by focus: with the users list focused it deletes users, and with any other
        /// focus it runs the group delete command, both on the shared UsersXGroupsVM.
        /// </summary>
        void DeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                using (new WpfHourGlass(null))
                {
                    if (UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UsersList))
                    {
                        ((UsersXGroupsVM)UserGroups.Parent).CommandDeleteUsers.Execute((UsersXGroupsVM)UserGroups.Parent, null);
                    }
                    else
                    {
                        ((UsersXGroupsVM)UserGroups.Parent).CommandDeleteGroup.Execute((UsersXGroupsVM)UserGroups.Parent, null);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        void DeleteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled; whether a delete can proceed is left to the delegated commands.
            e.CanExecute = true;
        }

        #region Abrir edicao ao abrir a funcionalidade
        /// <summary>
        /// Opens the editor through UsersXGroupsVM.CommandEdit_Executed. The finally block raises
        /// the unlock on UserGroups.Parent whether the edit succeeded or failed.
        /// </summary>
        private void OpenCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            {
                try
                {
                    ((UsersXGroupsVM)this.UserGroups.Parent).CommandEdit_Executed(sender, e);
                }
                catch (System.Exception ex)
                {
                    Util.ShowEventHandlerError(ex);
                }
                finally
                {
                    this.UserGroups.Parent.RaiseUnlockWindowUpdate();
                }
            }
        }

        private void OpenCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled.
            e.CanExecute = true;
        }
        #endregion
        /// <summary>
        /// Built during type initialization with no context, model or parent; the constructor still
        /// runs MyInitializeThis, so this instance carries the full set of command and key
        /// bindings.
        /// </summary>
        static readonly UGMemberVM DummyChild = new UGMemberVM(null, null, null, false);

        /// <summary>
        /// Adds to the backing list first; reading Children here loads this group's members first
        /// if they are not loaded yet. Then it re-parents the node and hands it the shared context.
        /// Link nodes are subscribed to the static user events the same way LoadChildren does.
        /// </summary>
        public void AddChild(UGMemberVM m)
        {
            ((ObservableCollection<UGMemberVM>)this.Children.SourceCollection).Add(m);
            m.Parent = this;
            m.UserGroups = this.UserGroups;
            if (m.MemberType == UGMemberType.UserXGroup)
            {
                BusinessPA.BusObjects.User.ObjectUpdated += new EventHandler<EventArgs>(m.UsersUpdatedHandler);
                UsersXGroupsVM.UserDeleted += new EventHandler<EventArgs>(m.UserDeletedHandler);
            }
        }

        /// <summary>
        /// Unsubscribing with newly created delegates works because delegate equality compares
        /// target and method, so the handlers added in AddChild or LoadChildren are the ones
        /// removed. PropertyChanged for Children is raised so bound views refresh.
        /// </summary>
        public void RemoveChild(UGMemberVM m)
        {
            if (this.Children != null)
            {
                ((ObservableCollection<UGMemberVM>)this.Children.SourceCollection).Remove(m);
                if (m.MemberType == UGMemberType.UserXGroup)
                {
                    BusinessPA.BusObjects.User.ObjectUpdated -= new EventHandler<EventArgs>(m.UsersUpdatedHandler);
                    UsersXGroupsVM.UserDeleted -= new EventHandler<EventArgs>(m.UserDeletedHandler);
                }
                this.OnPropertyChanged("Children");
            }
        }

        /// <summary>
        /// Keeps the user name and customer code stored on this link in step with an edited user.
        /// It only acts when the sender is the user that this link points at; other updates are
        /// ignored.
        /// </summary>
        protected void UsersUpdatedHandler(object sender, EventArgs e)
        {
            if (this.MemberType != UGMemberType.UserXGroup) return;

            BusinessPA.BusObjects.User _user = sender as BusinessPA.BusObjects.User;
            BusinessPA.BusObjects.UserXGroup _userg = this.Model as BusinessPA.BusObjects.UserXGroup;
            if (_user.Id == _userg.UserId)
            {
                _userg.UserName = _user.Name;
                _userg.UserCode = _user.CustomerCode;
            }
        }

        /// <summary>
        /// When the linked user is deleted, detaches the link from the parent group's collection
        /// with RemoveWithoutDeletion and drops this node from the tree. RemoveChild then detaches
        /// this node's static event handlers.
        /// </summary>
        protected void UserDeletedHandler(object sender, EventArgs e)
        {
            try
            {
                if (this.MemberType != UGMemberType.UserXGroup) return;

                BusinessPA.BusObjects.User _user = sender as BusinessPA.BusObjects.User;
                BusinessPA.BusObjects.UserXGroup _userg = this.Model as BusinessPA.BusObjects.UserXGroup;
                if (_user.Id == _userg.UserId)
                {
                    ((BusinessPA.BusObjects.USERGROUP)this.Parent.Model).UsersXGroup.RemoveWithoutDeletion(_userg);
                    this.Parent.RemoveChild(this);
                }
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Only group nodes accept drops. The payload is either a single node under the type-name
        /// format, or a whole list view under "MultipleUsers" or "MultipleUserXGroups" whose
        /// IsSelected items are the ones dropped. New links are saved to the store first and only
        /// then added to the model and the tree. Any early return skips the final reselect and
        /// command requery.
        /// </summary>
        public void HandleDrop(object argdata)
        {
            try
            {
                using (new WpfHourGlass(null))
                {
                    if (!(this.Model is BusinessPA.BusObjects.USERGROUP)) return;

                    IDataObject _data = argdata as IDataObject;
                    if (_data == null) return;

                    DragDropListCollectionView droppedSourceCollection = null;
                    UGMemberVM droppedItem = null;

                    string _dataobjvalue = string.Empty;
                    string _datatype = typeof(UGMemberVM).ToString();
                    // A single node is checked first, so when a data object carries both formats
                    // it is handled as a single drop.
                    if (_data.GetDataPresent(_datatype))
                    {
                        droppedItem = _data.GetData(_datatype) as UGMemberVM;
                    }
                    else
                    {
                        if (_data.GetDataPresent("MultipleUsers"))
                        {
                            _dataobjvalue = "MultipleUsers";
                        }
                        else if (_data.GetDataPresent("MultipleUserXGroups"))
                        {
                            _dataobjvalue = "MultipleUserXGroups";
                        }
                        else
                        {
                            return;
                        }
                        droppedSourceCollection = _data.GetData(_dataobjvalue) as DragDropListCollectionView;
                    }

                    if (droppedItem == null && droppedSourceCollection == null)
                    {
                        return;
                    }

                    if (droppedItem != null)
                    {
                        BusinessPA.BusObjects.USERGROUP model = this.Model as BusinessPA.BusObjects.USERGROUP;
                        string usergId = model.Id;
                        if (droppedItem.Model is BusinessPA.BusObjects.User)
                        {
                            BusinessPA.BusObjects.User user = droppedItem.Model as BusinessPA.BusObjects.User;

                            // inserindo item no mesmo agrupador? deixa quieto...
                            if (((ObservableCollection<UGMemberVM>)this.Children.SourceCollection).Where(ux => ((BusinessPA.BusObjects.UserXGroup)ux.Model).UserId == user.Id).FirstOrDefault() != null)
                            {
                                Util.MessageBox("O usuário '" + user.CustomerCode + " " + user.Name + "' já está associado ao grupo '" + model.Name + "'.", "",
                                    MessageBoxButton.OK, MessageBoxImage.Information,
                                    MessageBoxResult.Cancel, MessageBoxOptions.None);
                                return;
                            }
                            // A single user dropped onto a group always gets a new link, whatever
                            // ControlKeyPressed says, since there is no old link to move.
                            BusinessPA.BusObjects.UserXGroup newuserxgroup = BusinessPA.BusObjects.UserXGroup.NewUserXGroup(user.Id);
                            newuserxgroup.GroupId = usergId;
                            newuserxgroup.Related = true;
                            newuserxgroup.UserName = user.Name;
                            newuserxgroup.UserCode = user.CustomerCode;
                            newuserxgroup.GroupName = this.MemberTitle;

                            // The link is saved before MarkMeOld and before it is added to the
                            // group's collection, so the model treats it as an existing row from
                            // here on.
                            BusinessPA.BusObjects.cmdUpdateMultipleUserXGroups.Execute(new List<BusinessPA.BusObjects.UserXGroup> { newuserxgroup });
                            newuserxgroup.MarkMeOld();
                            model.UsersXGroup.AddItem(newuserxgroup);
                            UGMemberVM _newmember = new UGMemberVM(this.UserGroups, newuserxgroup, this, false);
                            this.AddChild(_newmember);
                            this.ReorderChildren();
                            // Selecting the new member sets off the idle deselect of its own
                            // (empty) children and highlights it in the group.
                            _newmember.IsSelected = true;
                        }
                        else if (droppedItem.Model is BusinessPA.BusObjects.UserXGroup)
                        {
                            // Despite the variable name, this is the dragged link; its UserId is
                            // what the duplicate check and the new link use.
                            BusinessPA.BusObjects.UserXGroup user = droppedItem.Model as BusinessPA.BusObjects.UserXGroup;

                            if (((ObservableCollection<UGMemberVM>)this.Children.SourceCollection).Where(ux => ((BusinessPA.BusObjects.UserXGroup)ux.Model).UserId == user.UserId).FirstOrDefault() != null)
                            {
                                Util.MessageBox("O usuário '" + user.UserName + "' já está associado ao grupo '" + model.Name + "'.", "",
                                    MessageBoxButton.OK, MessageBoxImage.Information,
                                    MessageBoxResult.Cancel, MessageBoxOptions.None);
                                return;
                            }
                            BusinessPA.BusObjects.UserXGroup newuserxgroup = BusinessPA.BusObjects.UserXGroup.NewUserXGroup(user.UserId);
                            newuserxgroup.GroupId = usergId;
                            newuserxgroup.Related = true;
                            newuserxgroup.UserName = user.UserName;
                            newuserxgroup.UserCode = user.UserCode;
                            newuserxgroup.GroupName = this.MemberTitle;


                            try
                            {
                                // A move (no Ctrl) marks the old link unrelated and saves it in
                                // the same call as the new one. A copy saves only the new link.
                                if (!ControlKeyPressed)
                                {
                                    user.Related = false;
                                    BusinessPA.BusObjects.cmdUpdateMultipleUserXGroups.Execute(new List<BusinessPA.BusObjects.UserXGroup> { newuserxgroup, user });
                                }
                                else
                                {
                                    BusinessPA.BusObjects.cmdUpdateMultipleUserXGroups.Execute(new List<BusinessPA.BusObjects.UserXGroup> { newuserxgroup });
                                }
                            }
                            catch (System.Exception sysex)
                            {
                                // If the save fails during a move, the old link is marked related
                                // again so that the model matches what is stored, and the
                                // exception is passed on to the outer handler.
                                if (!ControlKeyPressed)
                                {
                                    user.Related = true;
                                }
                                throw sysex;
                            }
                            newuserxgroup.MarkMeOld();
                            model.UsersXGroup.AddItem(newuserxgroup);
                            UGMemberVM _newmember = new UGMemberVM(this.UserGroups, newuserxgroup, this, false);
                            this.AddChild(_newmember);
                            this.ReorderChildren();
                            _newmember.IsSelected = true;
                            // After a move, the old link is detached from its source group without
                            // deleting it, because the save above already recorded it as
                            // unrelated, and the dragged node is removed from its old parent.
                            if (!ControlKeyPressed)
                            {
                                ((BusinessPA.BusObjects.USERGROUP)droppedItem.Parent.Model).UsersXGroup.
                                    RemoveWithoutDeletion((BusinessPA.BusObjects.UserXGroup)droppedItem.Model);

                                droppedItem.Parent.RemoveChild(droppedItem);
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        List<BusinessPA.BusObjects.UserXGroup> userxgroups = new List<BusinessPA.BusObjects.UserXGroup>();
                        List<UGMemberVM> _membrstoremove = new List<UGMemberVM>();

                        BusinessPA.BusObjects.USERGROUP model = this.Model as BusinessPA.BusObjects.USERGROUP;

                        // Every selected user is turned into a new link for this group. A user who
                        // is already a member aborts the whole drop with a message before anything
                        // is saved, so links built earlier in the loop are dropped too.
                        if (_dataobjvalue == "MultipleUsers")
                        {
                            for (int i = 0; i < ((ObservableCollection<UGMemberVM>)droppedSourceCollection.SourceCollection).Count; i++)
                            {
                                UGMemberVM droppedObject = ((ObservableCollection<UGMemberVM>)droppedSourceCollection.SourceCollection)[i];

                                if (droppedObject.IsSelected)
                                {
                                    BusinessPA.BusObjects.User user = droppedObject.Model as BusinessPA.BusObjects.User;
                                    if (((IEnumerable<UGMemberVM>)this.Children.SourceCollection).Where(ux => ((BusinessPA.BusObjects.UserXGroup)ux.Model).UserId == user.Id).FirstOrDefault() != null)
                                    {
                                        Util.MessageBox("O usuário '" + user.CustomerCode + " " + user.Name + "' já está associado ao grupo '" + model.Name + "'.", "",
                                            MessageBoxButton.OK, MessageBoxImage.Information,
                                            MessageBoxResult.Cancel, MessageBoxOptions.None);
                                        return;
                                    }
                                    BusinessPA.BusObjects.UserXGroup newuserxgroup = BusinessPA.BusObjects.UserXGroup.NewUserXGroup(user.Id);
                                    newuserxgroup.UserName = user.Name;
                                    newuserxgroup.UserCode = user.CustomerCode;
                                    newuserxgroup.GroupId = model.Id;
                                    newuserxgroup.GroupName = model.Name;
                                    newuserxgroup.Related = true;

                                    userxgroups.Add(newuserxgroup);
                                }
                            }
                            // All new links are stored in a single batch call, and only afterwards
                            // are they marked old and grafted into the model and the tree.
                            BusinessPA.BusObjects.cmdUpdateMultipleUserXGroups.Execute(userxgroups);

                            foreach (BusinessPA.BusObjects.UserXGroup userxgroup in userxgroups)
                            {
                                userxgroup.MarkMeOld();
                                var _child = new UGMemberVM(this.UserGroups, userxgroup, this, false);
                                model.UsersXGroup.AddItem(userxgroup);
                                this.AddChild(_child);


                            }
                            this.ReorderChildren();
                        }
                        else if (_dataobjvalue == "MultipleUserXGroups")
                        {
                            // Each selected link yields a new link for this group. When moving,
                            // the old link is also marked unrelated and appended to the same list,
                            // so one batch writes both sides. For example, two links moved from
                            // group A produce four rows: two new ones for this group and two
                            // unrelated ones for A.
                            for (int i = 0; i < ((ObservableCollection<UGMemberVM>)droppedSourceCollection.SourceCollection).Count; i++)
                            {
                                UGMemberVM droppedObject = ((ObservableCollection<UGMemberVM>)droppedSourceCollection.SourceCollection)[i];

                                if (droppedObject.IsSelected)
                                {
                                    BusinessPA.BusObjects.UserXGroup user = droppedObject.Model as BusinessPA.BusObjects.UserXGroup;
                                    if (((IEnumerable<UGMemberVM>)this.Children.SourceCollection).Where(ux => ((BusinessPA.BusObjects.UserXGroup)ux.Model).UserId == user.UserId).FirstOrDefault() != null)
                                    {
                                        Util.MessageBox("O usuário '" + user.UserCode + " " + user.UserName + "' já está associado ao grupo '" + model.Name + "'.", "",
                                            MessageBoxButton.OK, MessageBoxImage.Information,
                                            MessageBoxResult.Cancel, MessageBoxOptions.None);
                                        return;
                                    }
                                    // Moved nodes are remembered here and only taken out of their
                                    // old group after the save has succeeded.
                                    _membrstoremove.Add(droppedObject);
                                    BusinessPA.BusObjects.UserXGroup newuserxgroup = BusinessPA.BusObjects.UserXGroup.NewUserXGroup(user.UserId);
                                    newuserxgroup.UserCode = user.UserCode;
                                    newuserxgroup.UserName = user.UserName;
                                    newuserxgroup.GroupId = model.Id;
                                    newuserxgroup.GroupName = model.Name;
                                    newuserxgroup.Related = true;
                                    userxgroups.Add(newuserxgroup);

                                    // se for operacao de mover entao "fica proibido" na tabela antiga
                                    if (!ControlKeyPressed)
                                    {
                                        user.Related = false;

                                        userxgroups.Add(user);
                                    }
                                }
                            }
                            try
                            {
                                BusinessPA.BusObjects.cmdUpdateMultipleUserXGroups.Execute(userxgroups);
                            }
                            catch (System.Exception sysex)
                            {
                                // On failure during a move, every row that belongs to another
                                // group, meaning the old links, is marked related again; the new
                                // links for this group are left as they are.
                                if (!ControlKeyPressed)
                                {
                                    foreach (BusinessPA.BusObjects.UserXGroup u in userxgroups)
                                    {
                                        if (u.GroupId != ((BusinessPA.BusObjects.USERGROUP)this.Model).Id)
                                            u.Related = true;
                                    }
                                }
                                throw sysex;
                            }

                            foreach (BusinessPA.BusObjects.UserXGroup userxgroup in userxgroups)
                            {
                                // The batch list holds both new and old rows, so only rows whose
                                // group id matches this group become children here.
                                if (userxgroup.GroupId == model.Id)
                                {
                                    userxgroup.MarkMeOld();
                                    model.UsersXGroup.AddItem(userxgroup);

                                    var _child = new UGMemberVM(this.UserGroups, userxgroup, this, false);
                                    this.AddChild(_child);
                                }
                            }

                            // Removal happens only when moving, and only for nodes collected in
                            // the loop above; on a copy the source links stay where they are.
                            if (!ControlKeyPressed)
                            {
                                foreach (UGMemberVM _membr in _membrstoremove)
                                {
                                    ((BusinessPA.BusObjects.USERGROUP)_membr.Parent.Model).UsersXGroup.RemoveWithoutDeletion((BusinessPA.BusObjects.UserXGroup)_membr.Model);
                                    _membr.Parent.RemoveChild(_membr);
                                }

                            }
                            this.ReorderChildren();
                        }
                    }
                }
                // Reselecting the target group also clears its children's selection at idle. The
                // requery makes WPF ask every CanExecute again now that membership and selection
                // have changed.
                this.IsSelected = true;
                CommandManager.InvalidateRequerySuggested();
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Sets the effect a drag over this node would have. A multi-item format takes precedence
        /// over a single node, with "MultipleUserXGroups" checked before "MultipleUsers". This
        /// method does not check whether this node is a group; that check is left to HandleDrop.
        /// </summary>
        public void HandleDragEnter(object argdata, out DragDropEffectsVM effect)
        {
            // se a ultima operacao foi de multiplos usuarios entao o drop será interpretado como multiplos usuarios
            IDataObject _data = argdata as IDataObject;
            string _datatype = null;
            effect = DragDropEffectsVM.None;
            string _thisType = typeof(UGMemberVM).ToString();
            if (_data.GetDataPresent("MultipleUserXGroups"))
            {
                _datatype = "MultipleUserXGroups";
            }
            else if (_data.GetDataPresent("MultipleUsers"))
            {
                _datatype = "MultipleUsers";
            }
            else if (!_data.GetDataPresent(_thisType))
            {
                return;
            }
            // For a multi-item drag, dropping a group's member list back onto that same group is
            // refused (None). Any other list, or a list of users, gives Move; a payload that is
            // not a list view leaves None.
            if (!string.IsNullOrEmpty(_datatype))
            {
                DragDropListCollectionView _dropitems = _data.GetData(_datatype) as DragDropListCollectionView;
                if (_dropitems != null)
                {
                    if (_dropitems == this.Children)
                    {
                        effect = DragDropEffectsVM.None;
                        return;
                    }
                    effect = DragDropEffectsVM.Move;
                    return;
                }
                return;
            }
            if (_data.GetDataPresent(_thisType))
            {
                UGMemberVM _dropitem = _data.GetData(_thisType) as UGMemberVM;

                // A single node can be dropped anywhere except onto itself.
                if ((_dropitem != null) && (this != _dropitem))
                {
                    effect = DragDropEffectsVM.Move;
                }
            }

        }

        /// <summary>
        /// Starts a drag from this node. Groups cannot be dragged. Which payload is built depends
        /// on the focused list: the whole users list for a user, the parent's member view when
        /// several siblings are selected, or this node alone.
        /// </summary>
        public void HandleMouseMove(out object data, out DragDropEffectsVM effect)
        {
            if (this.MemberType == UGMemberType.Group)
            {
                effect = DragDropEffectsVM.None;
                data = null;
                return;
            }
            effect = DragDropEffectsVM.Move;

            if (this.Model is BusinessPA.BusObjects.User && UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UsersList))
            {
                // The whole users list travels with the drag; HandleDrop later keeps only its
                // selected entries.
                data = new DataObject("MultipleUsers", UserGroups.Parent.Model);
            }
            else if (UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.UserGroupList))
            {
                // In the group list the effect stays Move but no data is offered.
                data = null;

            }
            else if (UserGroups.FocusedObject.Equals(Behaviours.UAFocusedObjectType.MembersList))
            {
                // Counts selected siblings under the same parent. With three selected, the count
                // is 3 and the parent's whole member view is sent as "MultipleUserXGroups"; with
                // one, only this node is sent under its type-name format.
                if ((
                    from o in (ObservableCollection<UGMemberVM>)this.Parent.Children.SourceCollection
                    where o.IsSelected == true
                    select o).Count() > 1)
                {
                    data = new DataObject("MultipleUserXGroups", this.Parent.Children);
                }
                else
                {
                    data = new DataObject(typeof(UGMemberVM).ToString(), this);
                }
            }
            else
            {
                data = null;
                effect = DragDropEffectsVM.None;
            }
        }
        #region Searching VM
        /// <summary>
        /// Depth-first search for a link or group by id, starting at this node. Only UserXGroup and
        /// Group ids are compared here; for any other kind the search goes straight on to the
        /// children. It reads m_Children directly, so unloaded branches are skipped and not
        /// fetched.
        /// </summary>
        public UGMemberVM FindMember(string Id, UGMemberType mtype)
        {
            if (this.MemberType == mtype)
            {
                if (mtype == UGMemberType.UserXGroup)
                {
                    if (Model != null && ((BusinessPA.BusObjects.UserXGroup)this.Model).Id == Id) return this;
                }
                else if (mtype == UGMemberType.Group)
                {
                    if (Model != null && ((BusinessPA.BusObjects.USERGROUP)this.Model).Id == Id) return this;
                }
            }
            if (this.m_Children != null)
                foreach (var _child in m_Children)
                {
                    var _ret = ((UGMemberVM)_child).FindMember(Id, mtype);
                    if (_ret != null) return _ret;
                }
            return null;
        }
        #endregion

        /// <summary>
        /// Reports errors raised through the base class's ErrorOccurred event with the same helper
        /// the command handlers use.
        /// </summary>
        private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }

        #region IUGMember Members


        /// <summary>
        /// Exposes the base class's save to callers that only know this node through the IUGMember
        /// interface, and returns the member that the save produced.
        /// </summary>
        public BusinessPA.BusObjects.IUGMember DoSelfSave()
        {
            return base.DoSave();
        }

        #endregion
    }
}

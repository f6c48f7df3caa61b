/*
 * Keeps one node of a tree of administrative units (UnidadeAdministrativa) and users, which
 * appears in a members tree, a members list and a users list. Each node wraps a CSLA business
 * object as Model and starts with a placeholder child that is replaced by real children when first
 * read. The owning ParticipantsInUATreeVM's focus and selection decide which control a command
 * acts on. Copy and cut put lists of ids and member types on the clipboard. Paste and
 * drag-and-drop set new parent ids, save them in batches, put the old ids back if a save throws,
 * and only then move the child nodes. Deletion, edit dialogs and an event-based ancestor check
 * complete the set.
 */
#region Using directives

using System;
using System.Collections.ObjectModel;

using Csla.Wpf;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using BusinessPA.BusObjects;
using MineRex;
using MineRex.Interactions;
using MineRex.ViewModels;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Linq;
using ClientPA.Views;
using ClientPA.Behaviours;
using CLInterfaces;
#endregion

namespace ClientPA.ViewModels
{
    #region EmptyBase

    /// <summary>
    /// Wraps one tree or list entry, either a unit or a user, and serves as its own drop target,
    /// drag source and command host; Children is a drag-and-drop view over childrenSource, and
    /// Parent and ParticipantsInUATree link the node back into the tree.
    /// </summary>
    public class ParticipantsInUAMemberVM : MyCSLAViewModel<IUAMember>, IUAMember, IDragDropViewModel, ISetCommandbindings
    {
        #region Constructor

        /// <summary>
        /// Raised by DoVerifyIfIsAncestor; handlers write the answer into IsAncestor on the shared
        /// args, and HandleVerifyIfIsAncestor raises it again so one query can pass from node to
        /// node.
        /// </summary>
        public event EventHandler<VerifyIfIsAncestorArgs> VerifyIfIsAncestor;
        /// <summary>
        /// Sets Model, tree and parent before MyInitializeThis, so the child view exists before a
        /// placeholder is added. A unit with lazyloadChildren false gets the placeholder only when
        /// HasChildren is true; any model with lazyloadChildren true always gets it; a user with
        /// false gets none. The static placeholder is itself built with a null model and false, so
        /// neither branch runs for it.
        /// </summary>
        public ParticipantsInUAMemberVM(ParticipantsInUATreeVM participantsInUATree, IUAMember model, ParticipantsInUAMemberVM _parent, bool lazyloadChildren)
        {
            Model = model;
            ParticipantsInUATree = participantsInUATree;
            m_Parent = _parent;
            MyInitializeThis();
            if (Model is UnidadeAdministrativa && !lazyloadChildren)
            {
                if ((Model as UnidadeAdministrativa).HasChildren)
                {
                    childrenSource.Add(DummyChild);
                }
            }
            else if (lazyloadChildren) childrenSource.Add(DummyChild);
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Full runtime type name of this view model, exposed so it can be bound.
        /// </summary>
        public string VMTypeName
        {
            get { return GetType().ToString(); }
        }

        private IParticipantSource m_ParticipantSource;
        /// <summary>
        /// Until a source is assigned, the getter falls back to the tree's Parent, so assigning
        /// null brings the fallback back.
        /// </summary>
        public IParticipantSource ParticipantSource
        {
            get { if (m_ParticipantSource == null) return ParticipantsInUATree.Parent; else return m_ParticipantSource; }
            set
            {
                if (m_ParticipantSource != value)
                {
                    m_ParticipantSource = value;
                    OnPropertyChanged("ParticipantSource");
                }
            }
        }


        /// <summary>
        /// Owning tree view model; it holds FocusedObject, SelectedTreeItem and SelectedListItem,
        /// which the command, drag and drop handlers read.
        /// </summary>
        private ParticipantsInUATreeVM m_ParticipantsInUATree;
        public ParticipantsInUATreeVM ParticipantsInUATree
        {
            get
            {
                return m_ParticipantsInUATree;
            }
            set
            {
                if (m_ParticipantsInUATree != value)
                {
                    m_ParticipantsInUATree = value;
                    OnPropertyChanged("ParticipantsInUATree");
                }
            }
        }

        /// <summary>
        /// Filled with fresh collections in MyInitializeThis and left out of serialization.
        /// </summary>
        [NonSerialized]
        CommandBindingCollection commandBindings;
        public CommandBindingCollection CommandBindings
        {
            get
            {
                return commandBindings;
            }
            private set
            {
                commandBindings = value;
            }
        }

        [NonSerialized]
        private InputBindingCollection m_InputBindings;
        public InputBindingCollection InputBindings
        {
            get { return m_InputBindings; }
            set { m_InputBindings = value; }
        }

        /// <summary>
        /// Compares the first source item by reference with the shared placeholder; it goes through
        /// the Children getter, which itself loads real children when the placeholder is the only
        /// entry.
        /// </summary>
        public bool HasDummyChild
        {
            get
            {
                return Children.Count == 1 && ((ObservableCollection<ParticipantsInUAMemberVM>)Children.SourceCollection)[0] == DummyChild;
            }
        }

        /// <summary>
        /// Only units can be root; users and the placeholder, whose Model is null, report false.
        /// </summary>
        public bool IsRoot
        {
            get
            {
                return Model is UnidadeAdministrativa && (Model as UnidadeAdministrativa).IsRoot;
            }
        }

        [NonSerialized]
        private bool m_IsExpanded;
        /// <summary>
        /// Expanding walks up through Parent setting IsExpanded, so each ancestor opens in turn;
        /// collapsing does not spread. On any change, a remaining placeholder is removed and
        /// replaced by the loaded children.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return m_IsExpanded;
            }
            set
            {
                if (m_IsExpanded != value)
                {
                    m_IsExpanded = value;
                    OnPropertyChanged("IsExpanded");

                    // Expand all the way up to the root.
                    if (m_IsExpanded && Parent != null)
                    {
                        Parent.IsExpanded = true;
                    }

                    // Lazy load the children.
                    if (HasDummyChild)
                    {
                        Children.Remove(DummyChild);
                        LoadChildren();
                    }
                }
            }
        }

        public bool ControlKeyPressed { get; set; }

        private BitmapImage m_Image;
        /// <summary>
        /// Decoded once from the user's ImageBytes and cached in m_Image; for a unit nothing is
        /// decoded and the getter returns null unless a value was assigned.
        /// </summary>
        public BitmapImage Image
        {
            get
            {
                if (m_Image != null)
                    return m_Image;
                if (Model is User)
                {
                    m_Image = Util.GetBitmapImageFromBytes((Model as User).ImageBytes);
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

        private bool m_IsSelected;
        /// <summary>
        /// Selecting registers this node as the tree's SelectedTreeItem. Deselecting clears that
        /// only if it still points here, so deselecting an old node after another was selected
        /// keeps the newer one. Any change also clears IsSelectedOnList on this node's children.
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
                    if (m_IsSelected)
                    {
                        ParticipantsInUATree.SelectedTreeItem = this;
                    }
                    else if (ParticipantsInUATree.SelectedTreeItem != null && ParticipantsInUATree.SelectedTreeItem == this)
                        ParticipantsInUATree.SelectedTreeItem = null;
                    // Walks m_Children rather than Children, so clearing the flags does not load
                    // children.
                    foreach (ParticipantsInUAMemberVM m in m_Children)
                        m.IsSelectedOnList = false;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        private bool m_IsSelectedOnList;
        /// <summary>
        /// List selection, separate from tree selection; copy, cut, delete and drag read this flag
        /// to choose which items take part.
        /// </summary>
        public bool IsSelectedOnList
        {
            get
            {
                return m_IsSelectedOnList;
            }
            set
            {
                if (m_IsSelectedOnList != value)
                {
                    m_IsSelectedOnList = value;
                    OnPropertyChanged("IsSelectedOnList");
                }
            }
        }

        /// <summary>
        /// Anything that is not a unit counts as User, including the placeholder with its null
        /// Model.
        /// </summary>
        public UAMemberType MemberType
        {
            get
            {
                if (Model is UnidadeAdministrativa)
                    return UAMemberType.UA;
                else
                    return UAMemberType.User;
            }
        }


        private ParticipantsInUAMemberVM m_Parent;
        /// <summary>
        /// Set by the constructor, AddChild and LoadChildren; paste and drop treat a null Parent as
        /// an entry that exists only in the users list and still has to be placed in the tree.
        /// </summary>
        public ParticipantsInUAMemberVM Parent
        {
            get
            {
                return m_Parent;
            }
            set
            {
                if (m_Parent != value)
                {
                    m_Parent = value;
                    OnPropertyChanged("Parent");
                }
            }
        }

        /// <summary>
        /// Display text from the model; ReorderChildren and LoadChildren sort on it after
        /// MemberType.
        /// </summary>
        public string MemberTitle
        {
            get
            {
                return Model.MemberTitle;
            }
        }

        /// <summary>
        /// Backing list for Children. LoadChildren replaces it with a new instance, and AddChild
        /// and RemoveChild reach the current list through Children.SourceCollection instead of this
        /// field.
        /// </summary>
        [NonSerialized]
        protected ObservableCollection<ParticipantsInUAMemberVM> childrenSource;

        [NonSerialized]
        private DragDropListCollectionView m_Children;

        /// <summary>
        /// When the view holds only the placeholder, reading it loads the real children through
        /// LoadChildren(false). That call swaps m_Children without raising PropertyChanged from
        /// inside the getter.
        /// </summary>
        public DragDropListCollectionView Children
        {
            get
            {
                if (m_Children != null && m_Children.Count == 1 && m_Children.Contains(DummyChild))
                {
                    LoadChildren(false);
                }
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

        #region Private Methods

        /// <summary>
        /// Creates the backing collection and its drag-and-drop view, with HandleDrop and
        /// HandleDragEnter as the view's callbacks. If a view already exists, childrenSource is
        /// read back from it so both refer to the same list. It then creates fresh binding
        /// collections and binds only ApplicationCommands.Copy, with Ctrl+C as its key gesture.
        /// </summary>
        private void MyInitializeThis()
        {
            if (childrenSource == null)
            {
                childrenSource = new ObservableCollection<ParticipantsInUAMemberVM>();
            }
            if (m_Children == null)
            {
                m_Children = new DragDropListCollectionView(childrenSource, HandleDrop, HandleDragEnter, null);
            }
            else
                childrenSource = m_Children.SourceCollection as ObservableCollection<ParticipantsInUAMemberVM>;
            CommandBindings = new CommandBindingCollection();
            InputBindings = new InputBindingCollection();

            CommandBinding CopyCommandBinding = new CommandBinding(
                ApplicationCommands.Copy,
                CopyCommandExecuted,
                CopyCommandCanExecute);
            CommandBindings.Add(CopyCommandBinding);

            //Adiciona a combinação de teclas CTRL+C ao comando copiar
            KeyBinding CopyKeyBinding = new KeyBinding(
                ApplicationCommands.Copy
                , Key.C
                , ModifierKeys.Control);
            InputBindings.Add(CopyKeyBinding);

        }

        /// <summary>
        /// Puts the ids and types of the items to move on the clipboard; the tree does not change
        /// until paste. From the users list the format is CopyUsers, the same one Copy writes, so
        /// pasting it reassigns those users. From the members list, every selected sibling in
        /// Parent.Children is taken; from the tree, only this node.
        /// </summary>
        private void CutCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // The root cannot be cut, and nothing is cut while an evaluation-group control has
                // focus.
                if (Model is UnidadeAdministrativa && (Model as UnidadeAdministrativa).IsRoot) return;

                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList) ||
                    ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree)) return;

                List<UAMemberData> lst = new List<UAMemberData>();
                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                {
                    foreach (ParticipantsInUAMemberVM m in ParticipantSource.Users)
                        if (m.IsSelectedOnList)
                        {
                            User user = m.Model as User;
                            lst.Add(new UAMemberData(user.Id, UAMemberType.User));
                        }
                    Clipboard.Clear();
                    Clipboard.SetDataObject(new DataObject("CopyUsers", lst));
                }
                else
                {
                    // The members list shows the parent's children, so selected siblings are
                    // collected from Parent.Children, each tagged as User or UA.
                    if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                    {
                        foreach (ParticipantsInUAMemberVM m in Parent.Children)
                            if (m.IsSelectedOnList)
                            {
                                if (m.MemberType == UAMemberType.User)
                                {
                                    User user = m.Model as User;
                                    lst.Add(new UAMemberData(user.Id, UAMemberType.User));
                                }
                                else
                                {
                                    UnidadeAdministrativa ua = m.Model as UnidadeAdministrativa;
                                    lst.Add(new UAMemberData(ua.Id, UAMemberType.UA));
                                }
                            }
                    }
                    else
                    {
                        // With the tree focused only this node is taken; a node with neither a
                        // user nor a unit model adds nothing.
                        User user = Model as User;
                        if (user != null)
                        {
                            lst.Add(new UAMemberData(user.Id, UAMemberType.User));
                        }
                        else
                        {
                            UnidadeAdministrativa ua = Model as UnidadeAdministrativa;
                            if (ua != null)
                            {
                                lst.Add(new UAMemberData(ua.Id, UAMemberType.UA));
                            }
                        }
                    }
                    Clipboard.Clear();
                    Clipboard.SetDataObject(new DataObject("CutParticipantsInUA", lst));
                }


            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }


        /// <summary>
        /// Enabled only when the members tree, members list or users list has focus and this node
        /// is not the root.
        /// </summary>
        private void CutCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute =
                    (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree) ||
                    ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList) ||
                    ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                    && !IsRoot;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }




        /// <summary>
        /// Resolves a target unit, then applies the clipboard list to it. In the tree the target is
        /// this node, if it is the selected tree item and a unit. In the members list it is this
        /// node if it is the selected list item and a unit, otherwise the selected tree unit.
        /// Example: with user row B selected in the list of selected tree unit X, B is the selected
        /// list item but not a unit, so X becomes the target. With no target nothing happens.
        /// </summary>
        public void PasteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                ParticipantsInUAMemberVM target = null;
                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    if (ParticipantsInUATree.SelectedTreeItem != null && ParticipantsInUATree.SelectedTreeItem == this && ParticipantsInUATree.SelectedTreeItem.MemberType == UAMemberType.UA)
                    {
                        target = this;
                    }
                }
                else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    if (ParticipantsInUATree.SelectedListItem != null)
                    {
                        if (ParticipantsInUATree.SelectedListItem == this)
                        {
                            if (Model is UnidadeAdministrativa)
                                target = this;
                            else if (ParticipantsInUATree.SelectedTreeItem != null && ParticipantsInUATree.SelectedTreeItem.MemberType == UAMemberType.UA)
                            {
                                target = ParticipantsInUATree.SelectedTreeItem;
                            }
                        }
                    }
                    else if (ParticipantsInUATree.SelectedTreeItem != null && ParticipantsInUATree.SelectedTreeItem.MemberType == UAMemberType.UA)
                    {
                        target = ParticipantsInUATree.SelectedTreeItem;
                    }
                }
                if (target == null) return;
                // CopyUsers holds users from the users list. Each user gets the target's id as
                // IdUnidadeAdministrativa, all are saved in one batch, and then their nodes are
                // moved.
                if (Clipboard.ContainsData("CopyUsers"))
                {
                    var lst = Clipboard.GetDataObject().GetData("CopyUsers") as List<UAMemberData>;
                    if (lst == null)
                        return;
                    // Clipboard ids are matched against the users list's source collection; the
                    // join keeps clipboard order and drops ids that are no longer in the list.
                    IEnumerable<ParticipantsInUAMemberVM> iter = (target.ParticipantSource.Users).SourceCollection as IEnumerable<ParticipantsInUAMemberVM>;
                    var lst1 = new List<ParticipantsInUAMemberVM>((from m in lst
                                                                   join u in iter
                                                                   .AsEnumerable()
                                                                   on m.Id equals (u.Model as User).Id
                                                                   select u));
                    List<User> users = new List<User>();
                    // old[j] holds the previous unit id of users[j]; both lists grow together, so
                    // index j restores the matching user.
                    List<string> old = new List<string>();
                    foreach (ParticipantsInUAMemberVM m in lst1)
                    {
                        User user = m.Model as User;
                        if (user != null)
                        {
                            // This depends only on the target, so it throws at the first user,
                            // before any id has changed.
                            if (target.IsRoot) throw new InfoException("Não é possível colar usuários diretamente no item raiz.");
                            old.Add(user.IdUnidadeAdministrativa);
                            user.IdUnidadeAdministrativa = (target.Model as UnidadeAdministrativa).Id;
                            users.Add(user);
                        }
                        else
                        {
                            // A non-user entry undoes the ids set so far and stops the paste with
                            // a message; units can be moved only through cut.
                            for (int j = 0; j < old.Count; j++)
                            {
                                users[j].IdUnidadeAdministrativa = old[j];
                            }
                            Util.MessageBox("Não é permitido copiar unidades administrativas, apenas move-las."
                        , Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                            return;
                        }
                    }
                    // One batch save. If it throws, each user's previous unit id is put back and
                    // the exception is rethrown to the outer handler, which shows it.
                    try
                    {
                        cmdUpdateMultipleUsers.Execute(users);
                    }
                    catch (Exception ex)
                    {
                        for (int j = 0; j < old.Count; j++)
                        {
                            users[j].IdUnidadeAdministrativa = old[j];
                        }
                        throw ex;
                    }
                    try
                    {
                        // Node moves happen only after the save succeeds. A node with a Parent is
                        // moved directly. A node without one is looked up in the tree by id, or
                        // created under the target if absent, then detached from any old parent
                        // and added.
                        foreach (ParticipantsInUAMemberVM m in lst1)
                        {
                            User user = m.Model as User;
                            if (user != null)
                            {
                                if (m.Parent != null)
                                {
                                    m.Parent.RemoveChild(m);
                                    target.AddChild(m);
                                }
                                else
                                {
                                    ParticipantsInUAMemberVM member = (ParticipantsInUATree.Root as ParticipantsInUAMemberVM).FindMember((m.Model as User).Id, UAMemberType.User);
                                    if (member == null)
                                    {
                                        member = new ParticipantsInUAMemberVM(target.ParticipantsInUATree, m.Model, target, false);
                                    }
                                    if (member.Parent != null)
                                    {
                                        member.Parent.RemoveChild(member);
                                    }
                                    target.AddChild(member);
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Util.ShowEventHandlerError(ex);
                        Util.MessageBox("Erro fatal. Esta operação não pode continuar."
                        , Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                        target.ParticipantsInUATree.Parent.CloseNotification.Raise(null);
                        return;
                    }
                }

                else if (Clipboard.ContainsData("CutParticipantsInUA") || Clipboard.ContainsData("CopyParticipantsInUA"))
                {
                    IDataObject iData = Clipboard.GetDataObject();
                    var lst = iData.GetData("CutParticipantsInUA") as List<UAMemberData>;
                    if (lst == null)
                    {
                        lst = iData.GetData("CopyParticipantsInUA") as List<UAMemberData>;
                        if (lst == null) return;
                    }
                    List<ParticipantsInUAMemberVM> lst1 = new List<ParticipantsInUAMemberVM>();
                    List<User> usrs = new List<User>();
                    List<UnidadeAdministrativa> uas = new List<UnidadeAdministrativa>();
                    List<string> ousr = new List<string>();
                    List<string> oua = new List<string>();
                    ParticipantsInUAMemberVM root = target.ParticipantsInUATree.Model.GetItemAt(0) as ParticipantsInUAMemberVM;
                    // Users get a new IdUnidadeAdministrativa and units a new IdPai. The pairs
                    // ousr/usrs and oua/uas are parallel by index, so any abort can put the old
                    // values back.
                    foreach (UAMemberData m in lst)
                    {
                        ParticipantsInUAMemberVM f = root.FindMember(m.Id, m.MemberType);
                        // An id not found in the tree undoes every change made so far and throws.
                        if (f == null)
                        {
                            for (int j = 0; j < ousr.Count; j++)
                            {
                                usrs[j].IdUnidadeAdministrativa = ousr[j];
                            }
                            for (int j = 0; j < oua.Count; j++)
                            {
                                uas[j].IdPai = oua[j];
                            }
                            throw new Exception("Erro na localização de dados de objeto sendo movido.");
                        }
                        lst1.Add(f);
                        User user = f.Model as User;
                        if (user != null)
                        {
                            // Any earlier user would already have thrown here, so ousr is empty
                            // and only unit parents need restoring.
                            if (target.IsRoot)
                            {
                                for (int j = 0; j < oua.Count; j++)
                                {
                                    uas[j].IdPai = oua[j];
                                }
                                throw new InfoException("Não é possível colar usuários diretamente no item raiz.");
                            }
                            ousr.Add(user.IdUnidadeAdministrativa);
                            user.IdUnidadeAdministrativa = (target.Model as UnidadeAdministrativa).Id;
                            usrs.Add(user);
                        }
                        else
                        {
                            // A unit pasted into itself, or one that fails this node's ancestor
                            // check, cancels the whole paste after both lists are restored.
                            if (f == target || DoVerifyIfIsAncestor(f))
                            {
                                for (int j = 0; j < ousr.Count; j++)
                                {
                                    usrs[j].IdUnidadeAdministrativa = ousr[j];
                                }
                                for (int j = 0; j < oua.Count; j++)
                                {
                                    uas[j].IdPai = oua[j];
                                }
                                Util.MessageBox("Uma unidade não pode ser movida para si mesma ou um de seus descendentes."
                        , Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                                return;
                            }
                            UnidadeAdministrativa ua = f.Model as UnidadeAdministrativa;
                            oua.Add(ua.IdPai);
                            ua.IdPai = (target.Model as UnidadeAdministrativa).Id;
                            uas.Add(ua);
                        }
                    }
                    // Users are saved and moved first, then units. A failed user save restores
                    // both lists; a failed unit save restores only the units, because the users
                    // are saved and moved by then. Example: cut two users and one unit, and the
                    // unit save throws; the two users stay in the target unit.
                    if (usrs.Count > 0)
                    {
                        try
                        {
                            cmdUpdateMultipleUsers.Execute(usrs);
                        }
                        catch (Exception ex)
                        {
                            for (int j = 0; j < ousr.Count; j++)
                            {
                                usrs[j].IdUnidadeAdministrativa = ousr[j];
                            }
                            for (int j = 0; j < oua.Count; j++)
                            {
                                uas[j].IdPai = oua[j];
                            }
                            throw ex;
                        }
                        try
                        {
                            foreach (ParticipantsInUAMemberVM m in lst1)
                            {
                                User user = m.Model as User;
                                if (user != null)
                                {
                                    m.Parent.RemoveChild(m);
                                    target.AddChild(m);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Util.ShowEventHandlerError(ex);
                            Util.MessageBox("Erro fatal. Esta operação não pode continuar."
                            , Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                            target.ParticipantsInUATree.CloseNotification.Raise(null);
                            return;
                        }
                    }
                    if (uas.Count > 0)
                    {
                        try
                        {
                            cmdUpdateMultipleUnidadesAdministrativas.Execute(uas);
                        }
                        catch (Exception ex)
                        {
                            for (int j = 0; j < oua.Count; j++)
                            {
                                uas[j].IdPai = oua[j];
                            }
                            throw ex;
                        }
                        try
                        {
                            foreach (ParticipantsInUAMemberVM m in lst1)
                            {
                                UnidadeAdministrativa ua = m.Model as UnidadeAdministrativa;
                                if (ua != null)
                                {
                                    m.Parent.RemoveChild(m);
                                    target.AddChild(m);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Util.ShowEventHandlerError(ex);
                            Util.MessageBox("Erro fatal. Esta operação não pode continuar."
                            , Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                            target.ParticipantsInUATree.CloseNotification.Raise(null);
                            return;
                        }
                    }
                }

                // The target is selected in whichever control had focus, and then its children are
                // sorted again.
                if (target.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                    target.IsSelected = true;
                else
                    target.IsSelectedOnList = true;
                target.ReorderChildren();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Enabled only on the node that is the selected item of the focused members list or
        /// members tree, when that node is a unit and the clipboard holds one of the three formats
        /// that paste reads.
        /// </summary>
        void PasteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = false;
                if (ParticipantsInUATree.SelectedListItem == this && ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    e.CanExecute =
                        (Clipboard.ContainsData("CopyUsers") ||
                        Clipboard.ContainsData("CutParticipantsInUA") ||
                        Clipboard.ContainsData("CopyParticipantsInUA"))
                        && Model is UnidadeAdministrativa;
                }
                else if (ParticipantsInUATree.SelectedTreeItem == this && ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    e.CanExecute =
                        (Clipboard.ContainsData("CopyUsers") ||
                        Clipboard.ContainsData("CutParticipantsInUA") ||
                        Clipboard.ContainsData("CopyParticipantsInUA"))
                        && Model is UnidadeAdministrativa;
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }


        /// <summary>
        /// Builds the same id list as cut, then always writes it, even when empty: CopyUsers when
        /// the users list has focus, otherwise CopyParticipantsInUA. Paste handles
        /// CopyParticipantsInUA the same way as a cut and gives the members it names a new parent.
        /// </summary>
        private void CopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (IsRoot) return;

                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList) ||
                    ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree)) return;


                List<UAMemberData> lst = new List<UAMemberData>();
                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                {
                    foreach (ParticipantsInUAMemberVM m in ParticipantSource.Users)
                        if (m.IsSelectedOnList)
                        {
                            User user = m.Model as User;
                            lst.Add(new UAMemberData(user.Id, UAMemberType.User));
                        }
                }
                else
                {
                    if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                    {
                        foreach (ParticipantsInUAMemberVM m in Parent.Children)
                            if (m.IsSelectedOnList)
                            {
                                if (m.MemberType == UAMemberType.User)
                                {
                                    User user = m.Model as User;
                                    lst.Add(new UAMemberData(user.Id, UAMemberType.User));
                                }
                                else
                                {
                                    UnidadeAdministrativa ua = m.Model as UnidadeAdministrativa;
                                    lst.Add(new UAMemberData(ua.Id, UAMemberType.UA));
                                }
                            }
                    }
                    else
                    {
                        User user = Model as User;
                        if (user != null)
                        {
                            lst.Add(new UAMemberData(user.Id, UAMemberType.User));
                        }
                        else
                        {
                            UnidadeAdministrativa ua = Model as UnidadeAdministrativa;
                            if (ua != null)
                            {
                                lst.Add(new UAMemberData(ua.Id, UAMemberType.UA));
                            }
                        }
                    }
                }
                // Clearing first means only the format written next is on the clipboard, which is
                // what PasteCommandCanExecute tests for.
                Clipboard.Clear();
                DataObject data = null;
                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                {
                    data = new DataObject("CopyUsers", lst);
                }
                else
                {
                    data = new DataObject("CopyParticipantsInUA", lst);
                }
                Clipboard.SetDataObject(data);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// True for any real user or unit; false for the placeholder, whose Model is null.
        /// </summary>
        private void CopyCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Model is User || Model is UnidadeAdministrativa;
        }

        /// <summary>
        /// Deletes the selected members of list; fromList picks items by IsSelectedOnList, false
        /// picks them by IsSelected. A root item or one without a model throws before any batch
        /// delete runs. Users are deleted in one batch, then units in a second, and the deleted
        /// entries are removed from list afterwards.
        /// </summary>
        public void DeleteUAMembers(DragDropListCollectionView list, bool fromList = true)
        {
            List<string> ou = new List<string>();
            List<ParticipantsInUAMemberVM> lst = new List<ParticipantsInUAMemberVM>();
            List<User> users = new List<User>();
            List<UnidadeAdministrativa> uas = new List<UnidadeAdministrativa>();
            foreach (ParticipantsInUAMemberVM m in list)
            {
                if (fromList ? m.IsSelectedOnList : m.IsSelected)
                {
                    if (m.Model == null || m.IsRoot) throw new InfoException("Item raiz não pode ser excluído.");
                    if (m.Model is User)
                    {
                        User user = m.Model as User;
                        ou.Add(user.IdUnidadeAdministrativa);
                        // Each user's unit id is cleared to an empty string before the delete
                        // batch; ou keeps the old ids in step with users so they can be restored
                        // by index.
                        user.IdUnidadeAdministrativa = string.Empty;
                        users.Add(user);
                        lst.Add(m);
                    }
                    else if (m.Model is UnidadeAdministrativa)
                    {
                        uas.Add(m.Model as UnidadeAdministrativa);
                        lst.Add(m);
                    }
                }

            }
            if (users.Count > 0)
            {
                try
                {
                    cmdDeleteMultipleUsers.Execute(users);
                }
                catch (Exception ex)
                {
                    // If the user batch throws, each user gets its old unit id back; the units are
                    // not deleted, because the exception leaves the method first.
                    for (int j = 0; j < users.Count; j++)
                    {
                        users[j].IdUnidadeAdministrativa = ou[j];
                    }
                    throw ex;
                }
            }
            cmdDeleteMultipleUnidadesAdministrativas.Execute(uas);

            for (int j = 0; j < lst.Count; j++)
            {
                list.Remove(lst[j]);
            }
        }

        /// <summary>
        /// Deletes every user selected in the given view in one batch and then removes their
        /// entries. No field is changed beforehand, so there is nothing to restore.
        /// </summary>
        public void DeleteUsers(DragDropListCollectionView list)
        {
            List<ParticipantsInUAMemberVM> lst = new List<ParticipantsInUAMemberVM>();
            List<User> users = new List<User>();
            foreach (ParticipantsInUAMemberVM m in list)
            {
                if (m.IsSelectedOnList)
                {
                    users.Add(m.Model as User);
                    lst.Add(m);
                }

            }
            cmdDeleteMultipleUsers.Execute(users);
            for (int j = 0; j < lst.Count; j++)
            {
                list.Remove(lst[j]);
            }
        }


        /// <summary>
        /// Asks for confirmation, then deletes according to focus: selected users in the users
        /// list, selected children of the selected tree unit, or the selected tree node itself.
        /// </summary>
        private void DeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                {
                    if (Util.MessageBox("Tem certeza de que pretende remover os usuários selecionados na lista?"
                       , Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;
                    DeleteUsers(ParticipantSource.Users);
                }
                else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    if (Util.MessageBox("Tem certeza de que pretende remover os itens selecionados na lista?"
                       , Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;
                    DeleteUAMembers(ParticipantsInUATree.SelectedTreeItem.Children);
                }
                else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    if (Util.MessageBox("Tem certeza de que pretende remover o item selecionado na árvore?"
                       , Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        return;
                    ParticipantsInUAMemberVM selected = ParticipantsInUATree.SelectedTreeItem;
                    // The tree node is wrapped in a temporary view with no callbacks and fromList
                    // false, so DeleteUAMembers picks it by IsSelected. Removing it from that
                    // temporary view does not touch the tree, so RemoveChild on the real parent
                    // follows.
                    DeleteUAMembers(new DragDropListCollectionView(
                        new List<ParticipantsInUAMemberVM>() { selected }, null, null, null), false);
                    if (selected.Parent != null) selected.Parent.RemoveChild(selected);
                }

            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }

        }

        /// <summary>
        /// For either list, enabled when the selected list item is the current item of the view
        /// that list shows; for the tree, whenever a tree item is selected. Any other focus leaves
        /// it disabled.
        /// </summary>
        private void DeleteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = false;
                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                {
                    e.CanExecute = ParticipantsInUATree.SelectedListItem != null && ParticipantsInUATree.SelectedListItem == ParticipantSource.Users.CurrentItem;
                }
                else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    e.CanExecute = ParticipantsInUATree.SelectedTreeItem != null && ParticipantsInUATree.SelectedListItem == ParticipantsInUATree.SelectedTreeItem.Children.CurrentItem;
                }
                else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    e.CanExecute = ParticipantsInUATree.SelectedTreeItem != null;
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Uses the same rules as DeleteCommandCanExecute.
        /// </summary>
        private void OpenCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = false;
                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                {
                    e.CanExecute = ParticipantsInUATree.SelectedListItem != null && ParticipantsInUATree.SelectedListItem == ParticipantSource.Users.CurrentItem;

                }
                else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    e.CanExecute = ParticipantsInUATree.SelectedTreeItem != null && ParticipantsInUATree.SelectedListItem == ParticipantsInUATree.SelectedTreeItem.Children.CurrentItem;
                }
                else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    e.CanExecute = ParticipantsInUATree.SelectedTreeItem != null;

                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Opens the selected item of the focused control in its edit dialog, choosing OpenUA or
        /// OpenUser by model type; the users list always opens a user.
        /// </summary>
        private void OpenCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList))
                {
                    User user = ParticipantsInUATree.SelectedListItem.Model as User;
                    OpenUser(user);
                }
                else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
                {
                    if (ParticipantsInUATree.SelectedListItem.Model is UnidadeAdministrativa)
                    {
                        UnidadeAdministrativa ua = ParticipantsInUATree.SelectedListItem.Model as UnidadeAdministrativa;
                        OpenUA(ua);
                    }
                    else
                    {
                        User user = ParticipantsInUATree.SelectedListItem.Model as User;
                        OpenUser(user);
                    }
                }
                else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                {
                    if (ParticipantsInUATree.SelectedTreeItem.Model is UnidadeAdministrativa)
                    {
                        UnidadeAdministrativa ua = ParticipantsInUATree.SelectedTreeItem.Model as UnidadeAdministrativa;
                        OpenUA(ua);
                    }
                    else
                    {
                        User user = ParticipantsInUATree.SelectedTreeItem.Model as User;
                        OpenUser(user);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }

        }
        /// <summary>
        /// Edits a unit in a modal dialog. Pending CSLA edit levels are cancelled before the edit
        /// view model is built. The ConcurrencyId read beforehand is written back afterwards, and
        /// MarkMeClean clears the dirty state left by that. Window updates are locked while the
        /// dialog runs; the finally block unlocks them on every exit. If a different model object
        /// comes back, this node is replaced in its parent.
        /// </summary>
        public void OpenUA(UnidadeAdministrativa ua)
        {
            try
            {
                if (ua == null) return;
                if (ua.IsRoot)
                {
                    throw new MineRex.InfoException("A unidade raiz não pode ser alterada.");
                }
                // Example: with ConcurrencyId 7 and EditLevel 2, the loop calls CancelEdit twice
                // to reach level 0, and ConcurrencyId is set back to 7 after the view model is
                // built.
                int tic = ua.ConcurrencyId;
                while (ua.EditLevel > 0)
                    ua.CancelEdit();
                UnidadeAdministrativaVM Admin = new UnidadeAdministrativaVM(ua);
                ua.ConcurrencyId = tic;
                ua.MarkMeClean();
                ParticipantsInUATree.Parent.Parent.RaiseLockWindowUpdate();
                Admin.Parent = null;
                GenericInteractionRequestEventArgs e = new GenericInteractionRequestEventArgs(Admin,
                    ModalityType.Modal, Util.App.Title + " - Unidade administrativa", InteractionRequestType.FormEdit,
                    typeof(UnidadeAdministrativaVw), null);
                GenericInteractionNotification.Raise(e);
                // The same instance means no replacement came back from the dialog, so the tree is
                // left as it is.
                if (Admin.Model == ua)
                    return;
                // The do-while calls CancelEdit at least once and repeats until the returned model
                // has no open edit level.
                do
                    Admin.Model.CancelEdit();
                while (Admin.Model.EditLevel > 0);
                // The old node leaves the parent's view, and a new node that wraps the returned
                // model takes its place; the root never gets here, because it throws above.
                Parent.Children.Remove(this);

                Parent.AddChild(new ParticipantsInUAMemberVM(ParticipantsInUATree, Admin.Model, Parent, false));

                Parent.ReorderChildren();

            }
            finally
            {
                ParticipantsInUATree.Parent.Parent.RaiseUnlockWindowUpdate();
            }

        }

        /// <summary>
        /// Follows the same edit flow as OpenUA, except that a returned replacement is assigned to
        /// this node's Model instead of replacing the node. Afterwards the users list and, if
        /// present, the parent's children are sorted again.
        /// </summary>
        public void OpenUser(User user)
        {
            try
            {
                if (user == null)
                {
                    return;
                }
                int tic = user.ConcurrencyId;
                while (user.EditLevel > 0)
                    user.CancelEdit();
                UserVM userVM = new UserVM(user);
                user.ConcurrencyId = tic;
                user.MarkMeClean();
                userVM.Parent = null;
                ParticipantsInUATree.Parent.Parent.RaiseLockWindowUpdate();
                GenericInteractionRequestEventArgs e = new GenericInteractionRequestEventArgs(userVM,
                    ModalityType.Modal, Util.App.Title + " - Usuário", InteractionRequestType.FormEdit,
                    typeof(EditUserVw), null);
                GenericInteractionNotification.Raise(e);
                if (userVM.Model == user)
                    return;
                do
                    userVM.Model.CancelEdit();
                while (userVM.Model.EditLevel > 0);
                // The node stays in place; only its Model changes, so existing bindings to this
                // node remain valid.
                Model = userVM.Model;
                ParticipantsInUATree.Parent.ReorderUsers();
                if (Parent != null) Parent.ReorderChildren();

            }
            finally
            {
                ParticipantsInUATree.Parent.Parent.RaiseUnlockWindowUpdate();
            }
        }

        /// <summary>
        /// Sorts the view, not the source collection, by MemberType and then MemberTitle; clearing
        /// first keeps repeated calls from piling up duplicate sort keys.
        /// </summary>
        public void ReorderChildren()
        {
            Children.SortDescriptions.Clear();
            Children.SortDescriptions.Add(new SortDescription("MemberType", ListSortDirection.Ascending));
            Children.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));

        }

        /// <summary>
        /// Builds the real children of a unit. It makes one new node per sub-unit returned for this
        /// unit's Id, and adds the existing user nodes from the users list whose unit id matches.
        /// Those user nodes are given this node as parent rather than copied. The result goes into
        /// a new collection and view, which replaces the placeholder collection.
        /// </summary>
        private void LoadChildren(bool RaisePropertyChanged = true)
        {
            // Exact type test: a user node has no children to load.
            if (Model.GetType() == typeof(User))
                return;
            List<ParticipantsInUAMemberVM> lst = new List<ParticipantsInUAMemberVM>();
            foreach (UnidadeAdministrativa item in colUnidadeAdministrativa.GetcolUnidadeAdministrativa(((Model as UnidadeAdministrativa)).Id))
            {
                ParticipantsInUAMemberVM m = new ParticipantsInUAMemberVM(ParticipantsInUATree, item, this, false);
                lst.Add(m);
            }

            // Reads the users list's source collection instead of its view, so the view's filter
            // or sort does not affect which users are taken.
            foreach (ParticipantsInUAMemberVM user in ((ObservableCollection<ParticipantsInUAMemberVM>)ParticipantSource.Users.SourceCollection).Where(
                o => o.Model is User && (o.Model as User).IdUnidadeAdministrativa == (Model as UnidadeAdministrativa).Id))
            {
                user.ParticipantsInUATree = ParticipantsInUATree;
                user.Parent = this;
                lst.Add(user);
            }

            // Same order as ReorderChildren: MemberType, then MemberTitle.
            childrenSource = new ObservableCollection<ParticipantsInUAMemberVM>(
                from p in lst
                orderby p.MemberType, p.MemberTitle
                select p);

            // Only the Children setter raises PropertyChanged; the getter path passes false and
            // assigns the field directly.
            if (RaisePropertyChanged)
                Children = new DragDropListCollectionView(childrenSource, HandleDrop, HandleDragEnter, null);
            else m_Children = new DragDropListCollectionView(childrenSource, HandleDrop, HandleDragEnter, null);
        }

        /// <summary>
        /// Reads Children first, so a node that still holds only the placeholder loads its children
        /// before the new one is appended. It then points the child's Parent and tree at this node.
        /// The old parent is not notified here; callers call RemoveChild on it first.
        /// </summary>
        public void AddChild(ParticipantsInUAMemberVM m)
        {
            ((ObservableCollection<ParticipantsInUAMemberVM>)Children.SourceCollection).Add(m);
            m.Parent = this;
            m.ParticipantsInUATree = ParticipantsInUATree;
        }

        /// <summary>
        /// Removes the child by reference from the backing collection and raises a Children change;
        /// ObservableCollection.Remove simply returns false for an item that is not present.
        /// </summary>
        public void RemoveChild(ParticipantsInUAMemberVM m)
        {
            if (Children != null)
            {
                ((ObservableCollection<ParticipantsInUAMemberVM>)Children.SourceCollection).Remove(m);
                OnPropertyChanged("Children");
            }
        }

        /// <summary>
        /// Drop callback of this node's children view. It accepts either one node, whose format is
        /// the full type name, or a whole list view (ColParticipantsInUAMemberVM) whose selected
        /// items move. Drops onto a user node and data in other formats are ignored.
        /// </summary>
        public void HandleDrop(Object argdata)
        {
            if (Model is User)
                return;
            IDataObject d = argdata as IDataObject;
            if (d == null) return;
            DragDropListCollectionView p = null;
            ParticipantsInUAMemberVM q = null;
            string format = typeof(ParticipantsInUAMemberVM).ToString();
            if (d.GetDataPresent(format))
            {
                q = d.GetData(format) as ParticipantsInUAMemberVM;
            }
            else
            {
                format = "ColParticipantsInUAMemberVM";
                if (d.GetDataPresent(format))
                {
                    p = d.GetData(format) as DragDropListCollectionView;
                }
            }
            if (q == null && p == null)
                return;

            if (q != null)              //dropped item is a single selected item.
            {
                if (q.IsRoot)
                {
                    Util.MessageBox("O objeto raiz não pode ser movido."
                    , Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }
                // The ancestor test goes through the VerifyIfIsAncestor event; with no handler, it
                // catches only a node dropped onto itself.
                if (DoVerifyIfIsAncestor(q))
                {
                    Util.MessageBox("Um objeto não pode ser movido para si mesmo ou um dos seus descendentes."
                       , Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }
                if (q.IsRoot)
                    return;
                string id = null;
                // User nodes returned at the top, so Model is a unit here and its Id is the new
                // parent id.
                id = (Model as UnidadeAdministrativa).Id;
                // A user can go into any non-root unit. A user dropped on the root matches neither
                // branch, so only the final selection and expansion run.
                if (q.Model is User && !IsRoot)
                {
                    User user = q.Model as User;
                    string old = user.IdUnidadeAdministrativa;
                    // Cancels edit levels down to 1, keeping one open level, before the new unit
                    // id is set and DoSave runs; if DoSave leaves an Error, the old id is restored
                    // and the drop ends.
                    do
                        user.CancelEdit();
                    while (user.EditLevel > 1);
                    user.IdUnidadeAdministrativa = id;
                    q.DoSave();
                    if (q.Error != null)
                    {
                        user.IdUnidadeAdministrativa = old;
                        return;
                    }
                    if (q.Parent == null) //if is empty is because it is from user tab
                    {
                        // The matching tree node is found by user id, or built under this unit if
                        // missing, and then detached from any old parent before it is added here.
                        ParticipantsInUAMemberVM m = (ParticipantsInUATree.Root as ParticipantsInUAMemberVM).FindMember((q.Model as User).Id, UAMemberType.User);
                        if (m == null)
                        {
                            User usr = q.Model as User;
                            do
                                usr.CancelEdit();
                            while (usr.EditLevel > 0);
                            m = new ParticipantsInUAMemberVM(ParticipantsInUATree, usr, this, false);
                        }
                        if (m.Parent != null)
                        {
                            m.Parent.RemoveChild(m);
                        }
                        AddChild(m);

                    }
                    else
                    {
                        q.Parent.RemoveChild(q);
                        AddChild(q);
                    }
                    // Sorts again, opens this unit, and selects the moved node in whichever
                    // control has focus.
                    ReorderChildren();
                    IsExpanded = true;
                    if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                        q.IsSelected = true;
                    else
                        q.IsSelectedOnList = true;
                }
                else if (q.Model is UnidadeAdministrativa)
                {
                    if (DoVerifyIfIsAncestor(q))
                    {
                        Util.MessageBox("Um objeto não pode ser movido para si mesmo ou para um dos seus descendentes."
                       , Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                        return;
                    }
                    UnidadeAdministrativa ua = q.Model as UnidadeAdministrativa;
                    // IdPai is the unit's parent id; it goes through the same cancel, save and
                    // restore steps as the user branch.
                    string old = ua.IdPai;
                    do
                        ua.CancelEdit();
                    while (ua.EditLevel > 1);
                    ua.IdPai = id;
                    q.DoSave();
                    if (q.Error != null)
                    {
                        ua.IdPai = old;
                        return;
                    }
                    q.Parent.RemoveChild(q);
                    AddChild(q);
                    ReorderChildren();
                }
            }
            else if (p != null)
            {
                // Validation and id changes for every selected item run first, inside the
                // WpfHourGlass scope. An InfoException from the root or ancestor rules restores
                // every id changed so far and stops the drop. The pairs old/lst and oldUa/lstUa
                // are parallel by index.
                List<ParticipantsInUAMemberVM> lst = new List<ParticipantsInUAMemberVM>();
                List<string> old = new List<string>();
                List<ParticipantsInUAMemberVM> lstUa = new List<ParticipantsInUAMemberVM>();
                List<string> oldUa = new List<string>();
                using (new WpfHourGlass(null))
                {
                    try
                    {
                        for (int i = 0; i < (p.SourceCollection as ObservableCollection<ParticipantsInUAMemberVM>).Count; i++)
                        {
                            ParticipantsInUAMemberVM item = (p.SourceCollection as ObservableCollection<ParticipantsInUAMemberVM>)[i];
                            if (item.IsSelectedOnList)
                            {
                                if (item.MemberType == UAMemberType.UA)
                                {
                                    if (item == this || DoVerifyIfIsAncestor(item)) throw new InfoException("Um objeto não pode ser movido para si mesmo ou um dos seus descendentes.");
                                }

                                if (item.MemberType == UAMemberType.User)
                                {
                                    if (IsRoot) throw new InfoException("Usuários não podem ser movidos para o item raiz.");
                                    User user = item.Model as User;
                                    old.Add(user.IdUnidadeAdministrativa);
                                    user.IdUnidadeAdministrativa = (Model as UnidadeAdministrativa).Id;
                                    lst.Add(item);
                                }
                                else
                                {
                                    UnidadeAdministrativa ua = item.Model as UnidadeAdministrativa;
                                    oldUa.Add(ua.IdPai);
                                    ua.IdPai = (Model as UnidadeAdministrativa).Id;
                                    lstUa.Add(item);
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        for (int j = 0; j < old.Count; j++)
                        {
                            (lst[j].Model as User).IdUnidadeAdministrativa = old[j];
                        }
                        for (int j = 0; j < oldUa.Count; j++)
                        {
                            (lstUa[j].Model as UnidadeAdministrativa).IdPai = oldUa[j];
                        }
                        Util.ShowEventHandlerError(ex);
                        return;
                    }
                }
                try
                {
                    // The user batch is saved and its nodes moved before the unit batch, so a
                    // failed unit save restores only unit parents. Both batch calls run even when
                    // their list is empty.
                    cmdUpdateMultipleUsers.Execute((from u in lst select u.Model as User).ToList());
                }
                catch (Exception ex)
                {
                    for (int j = 0; j < lst.Count; j++)
                    {
                        (lst[j].Model as User).IdUnidadeAdministrativa = old[j];
                    }
                    throw ex;
                }

                // Entries from the users tab are matched to a tree node by id, as in the
                // single-item path; other entries are moved from their current parent.
                foreach (ParticipantsInUAMemberVM m in lst)
                {
                    if (m.Parent == null) //if is empty is because it is from user tab
                    {
                        ParticipantsInUAMemberVM member = (ParticipantsInUATree.Root as ParticipantsInUAMemberVM).FindMember((m.Model as User).Id, UAMemberType.User);
                        if (member == null)
                        {
                            member = new ParticipantsInUAMemberVM(ParticipantsInUATree, m.Model, this, false);
                        }
                        if (member.Parent != null)
                        {
                            member.Parent.RemoveChild(member);
                        }
                        AddChild(member);

                    }
                    else
                    {
                        m.Parent.RemoveChild(m);
                        AddChild(m);
                    }
                }

                try
                {
                    cmdUpdateMultipleUnidadesAdministrativas.Execute((from uad in lstUa select uad.Model as UnidadeAdministrativa).ToList());
                }
                catch (Exception ex)
                {
                    for (int j = 0; j < lstUa.Count; j++)
                    {
                        (lstUa[j].Model as UnidadeAdministrativa).IdPai = oldUa[j];
                    }
                    throw ex;
                }

                foreach (ParticipantsInUAMemberVM m in lstUa)
                {
                    m.Parent.RemoveChild(m);
                    AddChild(m);
                }
                ReorderChildren();
            }
            // A drop that gets past the early returns ends by selecting and expanding this unit
            // and asking WPF to requery CanExecute, so command states reflect the new layout.
            IsSelected = true;
            IsExpanded = true;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Sets the effect allowed while dragging over this node. A list view is refused only when
        /// it is this node's own Children, since its items are already here. A single node is
        /// refused when it is the root or this node. Data in any other format is refused.
        /// </summary>
        public void HandleDragEnter(Object argdata, out DragDropEffectsVM effect)
        {
            IDataObject d = argdata as IDataObject;
            string format = "ColParticipantsInUAMemberVM";
            string format1 = typeof(ParticipantsInUAMemberVM).ToString();
            if (d.GetDataPresent(format))
            {
                DragDropListCollectionView p = d.GetData(format) as DragDropListCollectionView;
                if (p != null)
                {
                    if (p == Children)
                        effect = DragDropEffectsVM.None;
                    else
                        effect = DragDropEffectsVM.Move;
                    return;
                }
            }
            if (d.GetDataPresent(format1))
            {
                ParticipantsInUAMemberVM p = d.GetData(format1) as ParticipantsInUAMemberVM;
                if (p != null && !p.IsRoot && p != this)
                    effect = DragDropEffectsVM.Move;
                else
                    effect = DragDropEffectsVM.None;
            }
            else
                effect = DragDropEffectsVM.None;
        }

        /// <summary>
        /// Drag source that supplies data and an effect when a drag starts from this node; the root
        /// never starts one. From the users list the whole users view is offered, and from the tree
        /// the selected tree node. From the members list it offers the parent's children view when
        /// more than one sibling is selected, or else this node. HandleDrop reads these same two
        /// formats.
        /// </summary>
        public void HandleMouseMove(out Object data, out DragDropEffectsVM effect)
        {
            if (!IsRoot)
            {
                effect = DragDropEffectsVM.Move;

            }
            else
            {
                effect = DragDropEffectsVM.None;
                data = null;
                return;
            }
            if (Model is User && ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList))
            {
                data = new DataObject("ColParticipantsInUAMemberVM", ParticipantSource.Users);
            }
            else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                ParticipantsInUAMemberVM p = ParticipantsInUATree.SelectedTreeItem;
                if (p == null || p.IsRoot)
                    data = null;
                else
                    data = new DataObject(typeof(ParticipantsInUAMemberVM).ToString(), p);
            }
            else if (ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
            {
                // Example: with three siblings selected, the collection format is used and
                // HandleDrop moves all three; with one selected, only this node is sent.
                if ((Parent.Children.SourceCollection as ObservableCollection<ParticipantsInUAMemberVM>)
                    .Count(o => o.IsSelectedOnList) > 1)
                {
                    data = new DataObject("ColParticipantsInUAMemberVM", Parent.Children);
                }
                else
                    data = new DataObject(typeof(ParticipantsInUAMemberVM).ToString(), this);
            }
            else
            {
                data = null;
                effect = DragDropEffectsVM.None;
            }

        }

        /// <summary>
        /// Depth-first search of this subtree for a member of the given type and id; the root
        /// itself never matches. It walks m_Children rather than Children, so it sees only children
        /// already loaded and never starts loading; the placeholder fails the Model null test.
        /// </summary>
        public ParticipantsInUAMemberVM FindMember(string Id, UAMemberType mtype)
        {
            if (!IsRoot && MemberType == mtype)
            {
                if (mtype == UAMemberType.User)
                {
                    if (Model != null && (Model as User).Id == Id)
                    {
                        return this;
                    }
                }
                else
                {
                    if (Model != null && (Model as UnidadeAdministrativa).Id == Id)
                    {
                        return this;
                    }

                }
            }
            if (m_Children != null)
            {
                foreach (ParticipantsInUAMemberVM m in m_Children)
                {
                    ParticipantsInUAMemberVM member = m.FindMember(Id, mtype);
                    if (member != null)
                        return member;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns true at once when m is this node. Otherwise it raises VerifyIfIsAncestor and
        /// returns what the handlers left in IsAncestor, which stays false when nothing is
        /// subscribed.
        /// </summary>
        public bool DoVerifyIfIsAncestor(ParticipantsInUAMemberVM m)
        {
            if (m == this) return true;
            VerifyIfIsAncestorArgs e = new VerifyIfIsAncestorArgs() { Ancestor = m };
            if (VerifyIfIsAncestor != null)
            {
                VerifyIfIsAncestor(this, e);
            }
            return e.IsAncestor;
        }

        /// <summary>
        /// Once IsAncestor is true it is left alone. A root candidate counts as an ancestor, and so
        /// does a candidate that is this node or whose model's GetIdValue result matches this
        /// node's. Otherwise the handler raises this node's own VerifyIfIsAncestor with the same
        /// args, which passes the query on to that event's handlers.
        /// </summary>
        void HandleVerifyIfIsAncestor(object sender, VerifyIfIsAncestorArgs e)
        {
            if (e.IsAncestor) return;
            if ((e.Ancestor as ParticipantsInUAMemberVM).IsRoot)
            {
                e.IsAncestor = true;
                return;
            }
            if (e.Ancestor == this || ((e.Ancestor as ParticipantsInUAMemberVM).Model as Csla.Core.BusinessBase).GetIdValue() == (Model as Csla.Core.BusinessBase).GetIdValue())
            {
                e.IsAncestor = true;
                return;
            }
            if (VerifyIfIsAncestor != null)
            {
                VerifyIfIsAncestor(this, e);
            }
        }

        /// <summary>
        /// Single shared placeholder that marks a children list as not yet loaded; it has no tree,
        /// model or parent. Its presence in Children is what triggers LoadChildren.
        /// </summary>
        private static readonly ParticipantsInUAMemberVM DummyChild = new ParticipantsInUAMemberVM(null, null, null, false);

        #endregion
    }

    /// <summary>
    /// Shared state for one ancestor query: Ancestor is the candidate node, and IsAncestor is the
    /// answer, which stays false until a handler sets it.
    /// </summary>
    public class VerifyIfIsAncestorArgs : EventArgs
    {
        public VerifyIfIsAncestorArgs()
            : base()
        { }
        public bool IsAncestor { get; set; }
        public object Ancestor { get; set; }
    }

    #endregion
}

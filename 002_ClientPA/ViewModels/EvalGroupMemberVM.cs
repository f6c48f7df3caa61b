/*
 * Backs one node of an evaluation-group tree editor and its side lists. A node wraps an EvalGroup,
 * a Participation or a NonUserParticipant, or a null Model for the tree root, and shows its
 * children through a DragDropListCollectionView that loads lazily behind a placeholder child.
 * Clipboard copy, cut and paste, drag and drop, delete, the open and new dialogs, and the
 * evaluator, auxiliary, evaluated and self-evaluation marks all change the business objects first.
 * They then persist the changes through cmdUpdateMultipleParticipations,
 * cmdUpdateMultipleEvalGroups or CSLA saves, and only after that rearrange the child view models.
 * State is shared with the owning EVALGroupsEditorVM: the AllEvalGroups master list,
 * SelectedTreeItem, the focused panel reported by ParticipantsInUATree, Warnings and the
 * EvalUpdateNeeded flag. Ancestry checks travel upward through VerifyIfIsAncestor handlers, which
 * AddChild and LoadChildren wire from each child to its parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csla.Wpf;
using BusinessPA.BusObjects;
using System.ComponentModel;
using System.Windows.Input;
using MineRex.ViewModels;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using MineRex;
using MineRex.Interactions;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using ClientPA.Views;
using ClientPA.Behaviours;
using Csla;
using Csla.Core;
using BusinessPA.DAL;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Serializable view model for one tree node; it also implements IEvalGroupMember, so it
    /// answers MemberTitle like the models it wraps. The root is the instance whose Model is null.
    /// MemberType reports that instance as EvalGroup and IsRoot reports it as true. Fields marked
    /// NonSerialized (children view, bindings, expansion, tree selection) are not carried through
    /// serialization, and MyInitializeThis rebuilds them only when the constructor runs.
    /// </summary>
    [global::System.Serializable]
    public class EvalGroupMemberVM : MyCSLAViewModel<IEvalGroupMember>,
        IEvalGroupMember,
        IDragDropViewModel,
        ISetCommandbindings
    {
        /// <summary>
        /// Source collection behind m_Children. Before loading it holds either nothing (a leaf) or
        /// only DummyChild, so a tree view can show an expander before any real child exists.
        /// LoadChildren replaces the whole collection with a new one rather than editing it in
        /// place, so anything holding the old instance stops seeing updates.
        /// </summary>
        [NonSerialized]
        protected ObservableCollection<EvalGroupMemberVM> childrenSource = new ObservableCollection<EvalGroupMemberVM>();
        /// <summary>
        /// Optional override for where users and non-user participants are read from; while it is
        /// null, ParticipantSource falls back to EvalGroups.
        /// </summary>
        private IParticipantSource m_ParticipantSource;
        /// <summary>
        /// Count of child participations marked IsEvaluator, recomputed by OnChildrenSourceChanged
        /// whenever the child source changes; the getter ignores it for the root.
        /// </summary>
        private int m_EvaluatorCount;
        /// <summary>
        /// One shared placeholder, compared by reference in HasDummyChild and the Children getter.
        /// It is built with all-null arguments, so the constructor takes none of the model
        /// branches. Its Model stays null, which makes it report IsRoot and MemberType EvalGroup
        /// like the real root.
        /// </summary>
        private static readonly EvalGroupMemberVM DummyChild = new EvalGroupMemberVM(null, null, null, false);




        /// <summary>
        /// Raised upward through the tree: each parent's HandleVerifyIfIsAncestor listens on its
        /// children's events and re-raises its own. A query started at one node therefore visits
        /// every ancestor until one matches or the chain ends at a node nobody listens to.
        /// </summary>
        public event EventHandler<VerifyIfIsAncestorArgs> VerifyIfIsAncestor;


        /// <summary>
        /// The order of steps matters. Parent must be assigned before the Participation branch,
        /// because that branch reads Parent.Model to decide how many edit levels to undo. Model is
        /// assigned only after the child placeholder is chosen, and MyInitializeThis runs last so
        /// it wraps the childrenSource filled here. For an EvalGroup, an eager node gets the
        /// placeholder only when HasChildren is true, while a lazy node always gets it.
        /// </summary>
        public EvalGroupMemberVM(EVALGroupsEditorVM evalGroups, IEvalGroupMember model, EvalGroupMemberVM _parent = null, bool lazyloadChildren = false)
        {
            // Routes errors reported by the base CSLA view model into the shared error display.
            ErrorOccurred += ErrorOcurredHandler;
            EvalGroups = evalGroups;
            // Listens on the evaluation configuration model, so a change to its
            // AllowSelfEvaluation reaches this node's AllowSelfEvaluation binding through
            // OnModelPropertyChanged. The model itself is subscribed next, which requires it to
            // derive from BusinessBase.
            if (EvalGroups != null) EvalGroups.Parent.Model.PropertyChanged += OnModelPropertyChanged;
            m_Parent = _parent;
            if (model != null)
                (model as BusinessBase).PropertyChanged += OnModelPropertyChanged;

            if (model is EvalGroup)
            {
                (model as EvalGroup).Saved += OnOriginalModelSaved;
                if (!lazyloadChildren)//se não for preguiçoso, e tiver interesse em filhos, com certeza é porque já os tem
                {
                    if ((model as EvalGroup).HasChildren)//só adicionamos dummychild se de fato houver filhos; se não, assumiremos sua forma de folha.
                        childrenSource.Add(DummyChild);
                }
                else//se for preguiçoso, inicializamos sempre com dummychild
                    childrenSource.Add(DummyChild);
            }
            else if (model is Participation)//se é participação, fica sem filhos
                while ((model as IUndoableObject).EditLevel >= (Parent.Model as IUndoableObject).EditLevel)
                    (model as ISupportUndo).CancelEdit();
            else if (lazyloadChildren)
                childrenSource.Add(DummyChild);

            // Assigned after all subscriptions, because MemberType, IsRoot, MemberTitle and the
            // command handlers all derive their answers from Model.
            Model = model;

            // Builds the children view around childrenSource and creates the per-instance commands
            // and bindings.
            MyInitializeThis();
        }



        /// <summary>
        /// Combines up to three switches with AND. The root returns the configuration flag alone. A
        /// group needs the configuration flag and its own AllowAutoeval. A participation
        /// additionally needs a non-empty UserParticipantId and its parent group's AllowAutoeval.
        /// Example: configuration on, parent group on, UserParticipantId set gives true; the same
        /// participation with an empty UserParticipantId gives false whatever the flags say.
        /// </summary>
        public bool AllowSelfEvaluation
        {
            get
            {
                if (IsRoot)
                    //if root, all must have autoeval
                    return EvalGroups.Parent.Model.AllowSelfEvaluation;

                if (Model is Participation)
                {
                    // if self eval is off in avcfg, then it must be off in all participations too
                    return
                        (!(string.IsNullOrEmpty((Model as Participation).UserParticipantId))) &&
                        (EvalGroups.Parent.Model.AllowSelfEvaluation) &&
                        (Parent.Model as EvalGroup).AllowAutoeval;
                }
                else
                {
                    // if self eval is off in avcfg, then it must be off in all groups too. 
                    // if self eval is on in avcfg, it is defined by each group.
                    return EvalGroups.Parent.Model.AllowSelfEvaluation && (Model as EvalGroup).AllowAutoeval;
                }
            }
        }

        /// <summary>
        /// Read by copy, cut, FindMember and the drag code to reach the Users and NonUsers views;
        /// the setter raises a change only when the reference differs.
        /// </summary>
        public IParticipantSource ParticipantSource
        {
            get
            {
                return m_ParticipantSource == null ? EvalGroups : m_ParticipantSource;
            }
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
        /// The root always reports 1 whatever was stored. The setter raises the change on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public int EvaluatorCount
        {
            get
            {
                return IsRoot ? 1 : m_EvaluatorCount;
            }
            set
            {
                m_EvaluatorCount = value;
                OnPropertyChanged("EvaluatorCount");
            }
        }


        #region commands
        /// <summary>
        /// Backing fields for the four custom RoutedCommands. MyInitializeThis assigns each a new
        /// RoutedCommand, so every node instance exposes its own command objects.
        /// </summary>
        private RoutedCommand m_CommandMarkAsEvaluated;
        private RoutedCommand m_CommandMarkAsAuxEvaluator;
        private RoutedCommand m_CommandMarkAsEvaluator;
        private RoutedCommand m_CommandAllowAutoevaluation;
        /// <summary>
        /// The owning editor view model, shared by all nodes of one tree. AddChild copies the
        /// parent's value into each added child, so nodes moved between parents keep pointing at
        /// the same editor.
        /// </summary>
        private EVALGroupsEditorVM m_EvalGroups;

        public RoutedCommand CommandMarkAsEvaluated
        {
            get
            {
                return m_CommandMarkAsEvaluated;
            }
            set
            {
                if (m_CommandMarkAsEvaluated != value)
                {
                    m_CommandMarkAsEvaluated = value;
                    OnPropertyChanged("CommandMarkAsEvaluated");
                }
            }
        }
        public RoutedCommand CommandMarkAsAuxEvaluator
        {
            get
            {
                return m_CommandMarkAsAuxEvaluator;
            }
            set
            {
                if (m_CommandMarkAsAuxEvaluator != value)
                {
                    m_CommandMarkAsAuxEvaluator = value;
                    OnPropertyChanged("CommandMarkAsAuxEvaluator");
                }
            }
        }
        public RoutedCommand CommandMarkAsEvaluator
        {
            get
            {
                return m_CommandMarkAsEvaluator;
            }
            set
            {
                if (m_CommandMarkAsEvaluator != value)
                {
                    m_CommandMarkAsEvaluator = value;
                    OnPropertyChanged("CommandMarkAsEvaluator");
                }
            }
        }
        public RoutedCommand CommandAllowAutoevaluation
        {
            get
            {
                return m_CommandAllowAutoevaluation;
            }
            set
            {
                if (m_CommandAllowAutoevaluation != value)
                {
                    m_CommandAllowAutoevaluation = value;
                    OnPropertyChanged("CommandAllowAutoevaluation");
                }
            }
        }
        /// <summary>
        /// Exposed so the view can attach them to the element that hosts this node. The same
        /// bindings are also registered class-wide with CommandManager in MyInitializeThis.
        /// </summary>
        [NonSerialized]
        private CommandBindingCollection commandBindings;
        [NonSerialized]
        private InputBindingCollection m_InputBindings;
        [NonSerialized]
        private bool m_IsExpanded;
        [NonSerialized]
        private bool m_IsSelected;
        /// <summary>
        /// Selection inside the flat children or non-user list, kept apart from tree selection
        /// (m_IsSelected). Copy, cut, delete, drop and drag read this flag on siblings to decide
        /// which items take part.
        /// </summary>
        private bool m_IsSelectedOnList;
        /// <summary>
        /// Null for the root and the placeholder; set by the constructor and replaced by AddChild
        /// when the node moves.
        /// </summary>
        private EvalGroupMemberVM m_Parent;
        /// <summary>
        /// View over childrenSource that routes drops and drag-enter checks on the child list back
        /// to this node through HandleDrop and HandleDragEnter.
        /// </summary>
        [NonSerialized]
        private DragDropListCollectionView m_Children;

        public EVALGroupsEditorVM EvalGroups
        {
            get { return m_EvalGroups; }
            set
            {
                if (m_EvalGroups != value)
                {
                    m_EvalGroups = value;
                    OnPropertyChanged("EvalGroups");
                }
            }
        }
        public CommandBindingCollection CommandBindings
        {
            get { return commandBindings; }
            private set { commandBindings = value; }
        }
        public InputBindingCollection InputBindings
        {
            get { return m_InputBindings; }
            set { m_InputBindings = value; }
        }
        /// <summary>
        /// True only while the placeholder is the sole child, meaning the children have not been
        /// loaded yet. Once LoadChildren has run it is false even if the group turns out to be
        /// empty.
        /// </summary>
        public bool HasDummyChild
        {
            get
            {
                return (childrenSource != null) && (childrenSource.Count == 1) && (childrenSource[0] == DummyChild);
            }
        }
        public bool IsRoot
        {
            // Only the root and DummyChild have a null Model, so both satisfy this test;
            // MemberType returns EvalGroup for a null Model.
            get { return (MemberType == EvalGroupMemberType.EvalGroup) && (Model == null); }
        }
        public bool ControlKeyPressed { get; set; }
        /// <summary>
        /// Expanding walks upward: setting the parent's IsExpanded runs the same setter, so every
        /// ancestor opens in turn. Collapsing does not propagate. Any change while the placeholder
        /// is present triggers LoadChildren(true), which replaces Children and raises its change
        /// notification.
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
                    if (m_IsExpanded)
                        if (Parent != null)
                            Parent.IsExpanded = true;

                    if (HasDummyChild) LoadChildren(true);

                    OnPropertyChanged("IsExpanded");
                }
            }
        }
        /// <summary>
        /// Keeps EvalGroups.SelectedTreeItem pointing at the selected node. On deselection the
        /// shared value is cleared only if it still refers to this node, so a different node that
        /// has already become selected is left in place. Reading Children here can trigger the lazy
        /// load, and every child's list selection is cleared on either change.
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

                    if (value)
                        EvalGroups.SelectedTreeItem = this;
                    else //false
                        if (EvalGroups.SelectedTreeItem != null)
                    {
                        if (EvalGroups.SelectedTreeItem == this)
                            EvalGroups.SelectedTreeItem = null;
                    }

                    foreach (EvalGroupMemberVM item in Children)//desmarca os filhos 
                        item.IsSelectedOnList = false;

                    OnPropertyChanged("IsSelected");
                }
            }
        }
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
        /// A null Model counts as EvalGroup, and any model that is neither EvalGroup nor
        /// Participation counts as NonUser. This value is the first sort key in LoadChildren and
        /// ReorderChildren, so children are grouped by the enum's order before titles.
        /// </summary>
        public EvalGroupMemberType MemberType
        {
            get
            {
                if ((Model is EvalGroup) || (Model == null))
                    return EvalGroupMemberType.EvalGroup;
                else if (Model is Participation)
                    return EvalGroupMemberType.Participation;
                else
                    return EvalGroupMemberType.NonUser;
            }
        }
        public EvalGroupMemberVM Parent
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
        #endregion

        #region IDragDropViewModel Members
        /// <summary>
        /// The root has no model, so it shows a fixed label; every other node asks its model.
        /// </summary>
        public string MemberTitle
        {
            get
            {
                if (Model == null)
                    return "Todos os grupos de avaliação";
                else
                    return (Model as IEvalGroupMember).MemberTitle;
            }
        }

        /// <summary>
        /// Reading this has side effects. If the placeholder is the only child, LoadChildren(false)
        /// replaces it with real children without raising a Children change from inside the getter.
        /// The CollectionChanged subscription is then refreshed on every read;
        /// SubscribeChildrenSourceChanged removes before adding, so repeated reads keep exactly one
        /// handler.
        /// </summary>
        public DragDropListCollectionView Children
        {
            get
            {
                if ((this.childrenSource != null) && (this.childrenSource.Count == 1) && (this.childrenSource.Contains(DummyChild)))
                    LoadChildren(false);

                if (m_Children != null)
                    SubscribeChildrenSourceChanged(m_Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>);
                return m_Children;
            }
            // Unhooks the old source collection before swapping, so the discarded collection no
            // longer updates EvaluatorCount, then hooks the new one.
            set
            {
                if (m_Children != value)
                {
                    if (m_Children != null)
                        (m_Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>).CollectionChanged -= OnChildrenSourceChanged;
                    m_Children = value;
                    if (value != null)
                        SubscribeChildrenSourceChanged(m_Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>);
                    OnPropertyChanged("Children");
                }
            }
        }

        /// <summary>
        /// A CSLA save hands back a new object instance in e.NewObject. This moves the Saved and
        /// PropertyChanged subscriptions from the old group to the new one and makes the new one
        /// the Model. If the new object sits at edit level 0, it opens a level so later CancelEdit
        /// and ApplyEdit calls have one to act on. Loaded children are then rebuilt from the new
        /// object.
        /// </summary>
        private void OnOriginalModelSaved(object sender, Csla.Core.SavedEventArgs e)
        {
            if (e.NewObject is EvalGroup)
            {
                (e.NewObject as EvalGroup).Saved += OnOriginalModelSaved;
                (e.NewObject as EvalGroup).PropertyChanged += OnModelPropertyChanged; 
                // The new instance is subscribed first and the old one unsubscribed while Model
                // still refers to the old instance; after the assignment below, the old reference
                // would be lost.
                if (Model != null)
                {
                    (Model as EvalGroup).Saved -= OnOriginalModelSaved;
                    (Model as EvalGroup).PropertyChanged -= OnModelPropertyChanged;
                }
            }
            Model = e.NewObject as IEvalGroupMember;
            if ((e.NewObject as IEditableBusinessObject) != null)
                if ((e.NewObject as IUndoableObject).EditLevel == 0)
                    (e.NewObject as ISupportUndo).BeginEdit();

            // The expansion state is captured before the reload and written back afterwards; the
            // IsExpanded setter acts only when the value actually differs.
            var iswasexpanded = IsExpanded;
            if (m_Children != null)//se há filhos carregados no editor
                LoadChildren();//força refresh na grid dos filhos.
            IsExpanded = iswasexpanded;
        }

        /// <summary>
        /// Runs after a save through the base view model and subscribes the current group model's
        /// Saved and PropertyChanged events. It then rebuilds loaded children the same way
        /// OnOriginalModelSaved does.
        /// </summary>
        protected override void OnSaved()
        {
            if (Model is EvalGroup)
            {
                (Model as EvalGroup).Saved += OnOriginalModelSaved;
                (Model as EvalGroup).PropertyChanged += OnModelPropertyChanged;
            }

            var iswasexpanded = IsExpanded;
            if (m_Children != null)//se há filhos carregados no editor
                LoadChildren();//força refresh na grid dos filhos.
            IsExpanded = iswasexpanded;
        }

        /// <summary>
        /// The group's AllowAutoeval and the configuration's AllowSelfEvaluation both feed the
        /// AllowSelfEvaluation getter, so a change to either one raises a single change
        /// notification for it.
        /// </summary>
        internal void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((e.PropertyName == "AllowAutoeval") || (e.PropertyName == "AllowSelfEvaluation"))
                OnPropertyChanged("AllowSelfEvaluation");
        }

        /// <summary>
        /// Returns true when m is this node or any ancestor of it. Example, tree Root &gt; A &gt;
        /// B: B.DoVerifyIfIsAncestor(A) finds B != A and raises B's event. A's handler sees
        /// Ancestor == A and sets IsAncestor, so the result is true. Paste and drop call this on
        /// the target with the moved group, to refuse moving a group into itself or its own
        /// subtree.
        /// </summary>
        public bool DoVerifyIfIsAncestor(EvalGroupMemberVM m)
        {
            if (m == this)
                return true;

            // The args object carries the answer back up; handlers set IsAncestor on it and the
            // value is read once every handler has returned.
            VerifyIfIsAncestorArgs args = new VerifyIfIsAncestorArgs() { Ancestor = m };
            if (VerifyIfIsAncestor != null)
                VerifyIfIsAncestor(this, args);
            return args.IsAncestor;
        }

        /// <summary>
        /// Handler installed on each child's VerifyIfIsAncestor. It stops as soon as a match is
        /// recorded, matches when this node is the one asked about, and otherwise forwards the same
        /// args to its own listeners, that is to its parent. At a node with no listeners the chain
        /// ends and IsAncestor stays false.
        /// </summary>
        private void HandleVerifyIfIsAncestor(object sender, VerifyIfIsAncestorArgs e)
        {
            if (e.IsAncestor)
                return;

            if (e.Ancestor == this)
            {
                e.IsAncestor = true;
                return;
            }

            if (VerifyIfIsAncestor != null)
                VerifyIfIsAncestor(this, e);
        }

        /// <summary>
        /// Builds the children view around childrenSource, or, if a view already exists, adopts
        /// that view's source instead, so the two always refer to the same collection. It then
        /// creates the four custom RoutedCommands and binds them and six ApplicationCommands to
        /// this node's handlers. Each binding is both registered class-wide with CommandManager and
        /// added to this instance's CommandBindings.
        /// </summary>
        private void MyInitializeThis()
        {
            if (childrenSource == null)
                childrenSource = new ObservableCollection<EvalGroupMemberVM>();

            if (m_Children == null)
                m_Children = new DragDropListCollectionView(childrenSource, HandleDrop, HandleDragEnter);
            else
                childrenSource = m_Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>;

            // Keeps EvaluatorCount in step with additions and removals in the child source.
            childrenSource.CollectionChanged += OnChildrenSourceChanged;


            CommandBindings = new CommandBindingCollection();
            CommandBinding commandBinding = null;


            // One expression creates a new RoutedCommand, stores it through the property (raising
            // its change notification), builds the binding with the executed and can-execute
            // handlers, and registers it; the next line adds the same binding to the instance
            // collection.
            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(CommandAllowAutoevaluation = new RoutedCommand(), AllowAutoevaluationCommandExecuted, AllowAutoevaluationCommandCanExecute));
            CommandBindings.Add(commandBinding);

            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(CommandMarkAsEvaluator = new RoutedCommand(), MarkAsEvaluatorCommandExecuted, MarkAsEvaluatorCommandCanExecute));
            CommandBindings.Add(commandBinding);

            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(CommandMarkAsAuxEvaluator = new RoutedCommand(), MarkAsAuxEvaluatorCommandExecuted, MarkAsAuxEvaluatorCommandCanExecute));
            CommandBindings.Add(commandBinding);

            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(CommandMarkAsEvaluated = new RoutedCommand(), MarkAsEvaluatedCommandExecuted, MarkAsEvaluatedCommandCanExecute));
            CommandBindings.Add(commandBinding);


            // The standard Delete, Open, New, Paste, Cut and Copy commands are routed to this
            // node's handlers the same way as the custom ones.
            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(ApplicationCommands.Delete, DeleteCommandExecuted, DeleteCommandCanExecute));
            CommandBindings.Add(commandBinding);

            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(ApplicationCommands.Open, OpenCommandExecuted, OpenCommandCanExecute));
            CommandBindings.Add(commandBinding);

            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(ApplicationCommands.New, NewCommandExecuted, NewCommandCanExecute));
            CommandBindings.Add(commandBinding);

            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(ApplicationCommands.Paste, PasteCommandExecuted, PasteCommandCanExecute));
            CommandBindings.Add(commandBinding);

            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(ApplicationCommands.Cut, CutCommandExecuted, CutCommandCanExecute));
            CommandBindings.Add(commandBinding);

            CommandManager.RegisterClassCommandBinding(typeof(EvalGroupMemberVM), commandBinding = new CommandBinding(ApplicationCommands.Copy, CopyCommandExecuted, CopyCommandCanExecute));
            CommandBindings.Add(commandBinding);


            // Keyboard shortcuts: Delete, Ctrl+O, Ctrl+N, Ctrl+V, Ctrl+C and Ctrl+X, each
            // registered class-wide and also kept in this instance's InputBindings.
            InputBindings = new InputBindingCollection();
            KeyBinding keyBind = null;

            keyBind = new KeyBinding(ApplicationCommands.Delete, new KeyGesture(Key.Delete));
            CommandManager.RegisterClassInputBinding(typeof(EvalGroupMemberVM), keyBind);
            InputBindings.Add(keyBind);

            keyBind = new KeyBinding(ApplicationCommands.Open, new KeyGesture(Key.O, ModifierKeys.Control));
            CommandManager.RegisterClassInputBinding(typeof(EvalGroupMemberVM), keyBind);
            InputBindings.Add(keyBind);

            keyBind = new KeyBinding(ApplicationCommands.New, new KeyGesture(Key.N, ModifierKeys.Control));
            CommandManager.RegisterClassInputBinding(typeof(EvalGroupMemberVM), keyBind);
            InputBindings.Add(keyBind);

            keyBind = new KeyBinding(ApplicationCommands.Paste, new KeyGesture(Key.V, ModifierKeys.Control));
            CommandManager.RegisterClassInputBinding(typeof(EvalGroupMemberVM), keyBind);
            InputBindings.Add(keyBind);

            keyBind = new KeyBinding(ApplicationCommands.Copy, new KeyGesture(Key.C, ModifierKeys.Control));
            CommandManager.RegisterClassInputBinding(typeof(EvalGroupMemberVM), keyBind);
            InputBindings.Add(keyBind);

            keyBind = new KeyBinding(ApplicationCommands.Cut, new KeyGesture(Key.X, ModifierKeys.Control));
            CommandManager.RegisterClassInputBinding(typeof(EvalGroupMemberVM), keyBind);
            InputBindings.Add(keyBind);
        }


        /// <summary>
        /// Sets the participation's roles to evaluator only: IsEvaluator true, auxiliary and
        /// evaluated false, self-evaluation off. This is done only when the parent node wraps a
        /// real group. The change is saved through the parent with RaiseChildSaveRequired, and a
        /// failure comes back in ev.Exception rather than as a throw. On failure every flag returns
        /// to its snapshot and an edit level is reopened if needed. On success the parent's
        /// warnings are refreshed, the evaluation is flagged for update and the parent group is
        /// expanded.
        /// </summary>
        private void MarkAsEvaluatorCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    if (!(Model is Participation)) // se o item selecionado não for uma participação, não pode ser marcado como avaliador, auxiliar nem avaliado
                        return;
                    if ((Model as Participation).IsEvaluator) // se o item selecionado já for um avaliador, não pode ser marcado novamente.
                        return;

                    // Snapshot for rollback. IsEvaluator needs none, because the early return
                    // above guarantees it was false.
                    var iswasauxeval = (Model as Participation).IsAuxiliaryEvaluator;
                    var iswasavaluated = (Model as Participation).IsEvaluated;
                    var istoslfeval = (Model as Participation).AllowAutoeval;

                    if (Parent.Model is EvalGroup)
                    {
                        (Model as Participation).IsAuxiliaryEvaluator = false;
                        (Model as Participation).IsEvaluator = true;
                        (Model as Participation).IsEvaluated = false;
                        (Model as Participation).AllowAutoeval = false;
                        var ev = new Csla.Core.ChildSaveRequiredEventArgs();
                        (Model as Participation).RaiseChildSaveRequired(ev);
                        if (ev.Exception != null)
                        {
                            (Model as Participation).IsEvaluator = false;
                            (Model as Participation).IsEvaluated = iswasavaluated;
                            (Model as Participation).IsAuxiliaryEvaluator = iswasauxeval;
                            (Model as Participation).AllowAutoeval = istoslfeval;
                            MineRex.Util.ShowEventHandlerError(ev.Exception);
                            // If the failed save left the object at edit level 0, a new level is
                            // opened so later CancelEdit and ApplyEdit calls still have one to act
                            // on.
                            if ((Model as Participation).EditLevel == 0)
                                (Model as BusinessBase).BeginEdit();
                            return;
                        }
                        EvalGroups.UpdateWarningsForMember(Parent);
                        EvalGroups.EvalUpdateNeeded = true;
                        // Item 0 of EvalGroups.Model is taken as the tree root. FindMember
                        // searches only children that are already loaded, and expanding the found
                        // group also expands its ancestors through the IsExpanded setter.
                        var eg = (EvalGroups.Model.GetItemAt(0) as EvalGroupMemberVM).FindMember((Parent.Model as EvalGroup).Id, EvalGroupMemberType.EvalGroup);
                        if (eg != null)
                            eg.IsExpanded = true;
                        // Raising a change for Model makes bindings reread the role flags that
                        // were just changed on it.
                        OnPropertyChanged("Model");
                    }
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        /// <summary>
        /// Enabled only for participations with a non-null UserParticipantId; non-user
        /// participations do not qualify for this command.
        /// </summary>
        private void MarkAsEvaluatorCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = ((Model != null) &&
                               (Model is Participation) &&
                               ((Model as Participation).UserParticipantId != null));
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        /// <summary>
        /// Marks the participation as evaluated only, clearing the evaluator and auxiliary flags.
        /// Unlike the other two marks it leaves AllowAutoeval untouched. Saving, rollback and
        /// refresh follow MarkAsEvaluatorCommandExecuted; on failure IsEvaluated goes back to
        /// false, which the early return guarantees was its prior value.
        /// </summary>
        private void MarkAsEvaluatedCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    if (!(Model is Participation)) // se o item selecionado não for uma participação, não pode ser marcado como avaliador, auxiliar nem avaliado
                        return;
                    if ((Model as Participation).IsEvaluated) // se o item selecionado já for avaliado, não pode ser marcado novamente.
                        return;

                    var iswasavaluator = (Model as Participation).IsEvaluator;
                    var iswasauxeval = (Model as Participation).IsAuxiliaryEvaluator;

                    if (Parent.Model is EvalGroup)
                    {
                        (Model as Participation).IsEvaluated = true;
                        (Model as Participation).IsEvaluator = false;
                        (Model as Participation).IsAuxiliaryEvaluator = false;
                        var ev = new Csla.Core.ChildSaveRequiredEventArgs();
                        (Model as Participation).RaiseChildSaveRequired(ev);
                        if (ev.Exception != null)
                        {
                            (Model as Participation).IsEvaluated = false;
                            (Model as Participation).IsEvaluator = iswasavaluator;
                            (Model as Participation).IsAuxiliaryEvaluator = iswasauxeval;
                            MineRex.Util.ShowEventHandlerError(ev.Exception);
                            if ((Model as Participation).EditLevel == 0)
                                (Model as BusinessBase).BeginEdit();
                            return;
                        }
                        EvalGroups.UpdateWarningsForMember(Parent);
                        EvalGroups.EvalUpdateNeeded = true;
                        var eg = (EvalGroups.Model.GetItemAt(0) as EvalGroupMemberVM).FindMember((Parent.Model as EvalGroup).Id, EvalGroupMemberType.EvalGroup);
                        if (eg != null)
                            eg.IsExpanded = true;
                        OnPropertyChanged("Model");
                    }
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        /// <summary>
        /// Always enabled; MarkAsEvaluatedCommandExecuted does its own checks and silently ignores
        /// nodes that are not participations or are already evaluated.
        /// </summary>
        private void MarkAsEvaluatedCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = true;
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }

        }

        /// <summary>
        /// Marks the participation as auxiliary evaluator only and turns self-evaluation off, with
        /// the same save-through-parent, rollback and refresh steps as the evaluator mark.
        /// IsAuxiliaryEvaluator rolls back to false, which the early return guarantees was its
        /// prior value.
        /// </summary>
        private void MarkAsAuxEvaluatorCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    if (!(Model is Participation)) // se o item selecionado não for uma participação, não pode ser marcado como avaliador, auxiliar nem avaliado
                        return;
                    if ((Model as Participation).IsAuxiliaryEvaluator) // se o item selecionado já for avaliador auxiliar, não pode ser marcado novamente.
                        return;

                    var iswasavaluator = (Model as Participation).IsEvaluator;
                    var iswasavaluated = (Model as Participation).IsEvaluated;
                    var istoslfeval = (Model as Participation).AllowAutoeval;

                    if (Parent.Model is EvalGroup)
                    {
                        (Model as Participation).IsEvaluated = false;
                        (Model as Participation).IsEvaluator = false;
                        (Model as Participation).IsAuxiliaryEvaluator = true;
                        (Model as Participation).AllowAutoeval = false;
                        var ev = new Csla.Core.ChildSaveRequiredEventArgs();
                        (Model as Participation).RaiseChildSaveRequired(ev);
                        if (ev.Exception != null)
                        {
                            (Model as Participation).IsEvaluator = iswasavaluator;
                            (Model as Participation).IsEvaluated = iswasavaluated;
                            (Model as Participation).IsAuxiliaryEvaluator = false;
                            (Model as Participation).AllowAutoeval = istoslfeval;
                            MineRex.Util.ShowEventHandlerError(ev.Exception);
                            if ((Model as Participation).EditLevel == 0)
                                (Model as BusinessBase).BeginEdit();
                            return;
                        }
                        EvalGroups.UpdateWarningsForMember(Parent);
                        EvalGroups.EvalUpdateNeeded = true;
                        var eg = (EvalGroups.Model.GetItemAt(0) as EvalGroupMemberVM).FindMember((Parent.Model as EvalGroup).Id, EvalGroupMemberType.EvalGroup);
                        if (eg != null)
                            eg.IsExpanded = true;
                        OnPropertyChanged("Model");
                    }
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        /// <summary>
        /// Always enabled; the executed handler filters out non-participations and nodes that are
        /// already auxiliary evaluators.
        /// </summary>
        private void MarkAsAuxEvaluatorCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = true;
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Flips self-evaluation on the item. A group toggles AllowAutoeval and saves through
        /// DoSave, keeping its expansion state. A participation is toggled only when it belongs to
        /// a user and is already evaluated. It is saved through the parent, and on failure the same
        /// negation flips it back: false becomes true on toggle, and a failed save returns it to
        /// false. Both paths flag the evaluation for update on success.
        /// </summary>
        private void AllowAutoevaluationCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var eg = Model as EvalGroup;
                if (eg != null)// se o item clicado for um grupo
                {
                    var isexpanded = IsExpanded;
                    eg.AllowAutoeval = !(eg.AllowAutoeval);
                    DoSave();
                    IsExpanded = isexpanded;
                    EvalGroups.EvalUpdateNeeded = true;
                }
                else
                {
                    // se o item for um participante e for usuário e se já foi marcado como avaliado (senão, o autoeval já está desabilitado)
                    var p = Model as Participation;
                    if ((p != null) && (!string.IsNullOrEmpty(p.UserParticipantId)) && (p.IsEvaluated))
                    {
                        p.AllowAutoeval = !(p.AllowAutoeval);
                        var ev = new Csla.Core.ChildSaveRequiredEventArgs();
                        p.RaiseChildSaveRequired(ev);
                        if (ev.Exception != null)
                        {
                            p.AllowAutoeval = !(p.AllowAutoeval);
                            MineRex.Util.ShowEventHandlerError(ev.Exception);
                            if (p.EditLevel == 0)
                                (Model as BusinessBase).BeginEdit();
                            return;
                        }
                        EvalGroups.EvalUpdateNeeded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        /// <summary>
        /// Groups are always enabled. A participation is enabled only when it belongs to a user and
        /// is evaluated, matching the check in the executed handler. Non-user participations and
        /// any other model are disabled.
        /// </summary>
        private void AllowAutoevaluationCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                if (Model is EvalGroup)//grupos sempre permitem
                    e.CanExecute = true;
                else//no caso de ser participante...
                {
                    var p = Model as Participation;
                    if ((p != null) && !string.IsNullOrEmpty(p.UserParticipantId))//somente participantes usuários
                        e.CanExecute = p.IsEvaluated;
                    else
                        e.CanExecute = false;
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Puts a list of ids, not objects, on the clipboard under the format
        /// CopyEvalGroupMemberVM. Paste later resolves each id with FindMember, so copied items
        /// must still be found in the loaded tree at paste time. What is collected depends on the
        /// focused panel: selected non-users, selected sibling participations, or this
        /// participation alone. Groups are never copied.
        /// </summary>
        private void CopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Cleared before any check, so a copy attempted on the root, or one cancelled at
                // the prompt below, still leaves the clipboard empty.
                Clipboard.Clear();
                if (Model == null)
                    return;

                List<EvalGroupMemberData> uadlist = new List<EvalGroupMemberData>();
                if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.NonUserParticipantList))
                {//participantes nao-usuarios
                    foreach (EvalGroupMemberVM member in ParticipantSource.NonUsers)
                        if (member.IsSelectedOnList)
                        {
                            uadlist.Add(new EvalGroupMemberData((member.Model as NonUserParticipant).Id, EvalGroupMemberType.NonUser));
                        }
                }
                else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                {
                    // Ensures the question about skipped groups is asked at most once per copy;
                    // answering No abandons the copy with the clipboard already cleared.
                    var hasalreadyalerted = false;
                    // In the children list this node is one row among its siblings, so the
                    // selection is read from the parent's children rather than this node's.
                    foreach (EvalGroupMemberVM member in Parent.Children)
                        if (member.IsSelectedOnList)
                        {
                            if (member.MemberType == EvalGroupMemberType.Participation)
                            {
                                uadlist.Add(new EvalGroupMemberData((member.Model as Participation).Id, EvalGroupMemberType.Participation));
                            }
                            else if (!hasalreadyalerted)
                            {
                                if (MineRex.Util.MessageBox("Há grupo(s) de avaliação entre os itens selecionados e grupos de avaliação não podem ser copiados, apenas recortados. Se continuar, os grupos não serão copiados." + Environment.NewLine + "Deseja continuar esta operação?", MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                   MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) == MessageBoxResult.No)
                                    return;
                                hasalreadyalerted = true;
                            }
                        }
                }
                else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree))
                {
                    if (Model != null && (Model is EvalGroup))
                    {
                        MineRex.Util.MessageBox("Grupos de avaliação não são copiáveis.", MineRex.Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information,
                            MessageBoxResult.Cancel, MessageBoxOptions.None);
                        return;
                    }

                    uadlist.Add(new EvalGroupMemberData((Model as Participation).Id, EvalGroupMemberType.Participation));
                }
                // Reached by all three panel branches. If the focused panel is none of them, an
                // empty list is still placed on the clipboard.
                Clipboard.SetDataObject(new DataObject("CopyEvalGroupMemberVM", uadlist));
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        /// <summary>
        /// Enabled for any non-root node that is not a group; the executed handler still treats the
        /// three panels differently.
        /// </summary>
        private void CopyCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (Model != null) && (!(Model is EvalGroup));
        }

        /// <summary>
        /// Scans this node's direct children; reading Children may load them first. For User and
        /// NonUser it returns 1 at the first participation whose matching id equals objData. For UA
        /// it counts child groups whose Title equals objData, so two subgroups titled X return 2.
        /// Participations are never compared for UA and groups never for User or NonUser, and 0
        /// means no match.
        /// </summary>
        public int ObjectIsAlreadyContained(string objData, UAMemberType t)
        {
            int cont = 0;
            //verifica se o Id do elemento a ser colado já existe como filho dos filhos desde grupo de avaliação 
            foreach (EvalGroupMemberVM child in Children)
            {
                if (child.Model is Participation)
                {
                    if (t == UAMemberType.User)
                    {
                        if ((child.Model as Participation).UserParticipantId == objData)
                            return 1;
                    }
                    else if (t == UAMemberType.NonUser)
                    {
                        if ((child.Model as Participation).NonUserParticipantId == objData)
                            return 1;
                    }
                }
                else//eval group
                {
                    if (t == UAMemberType.UA)
                    {
                        if ((child.Model as EvalGroup).Title == objData)
                            cont++;
                    }
                }
            }
            return cont;
        }

        /// <summary>
        /// Pastes into this group (or the root) from one of three clipboard sources. These are
        /// users and administrative units from the side tree, members copied in this editor, or
        /// members cut in this editor. Window updates are locked for the whole operation, and the
        /// finally block always unlocks them, including on early returns. When anything was saved,
        /// the finally block also flags an evaluation update, re-sorts the children and recomputes
        /// all warnings.
        /// </summary>
        private void PasteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            int exists = 0;
            var atleastonemodified = false;
            try
            {
                using (new WpfHourGlass())
                {
                    EvalGroups.Parent.RaiseLockWindowUpdate();
                    // Only group nodes and the root accept pasted members; any other node returns
                    // here, and the finally block still unlocks the window.
                    if (MemberType != EvalGroupMemberType.EvalGroup)
                        return;
                    var myownegmodel = Model as EvalGroup;

                    // The three formats share the UAMemberData list type and are tried in this
                    // order; the first one present on the data object is used.
                    if (Clipboard.ContainsData("CopyParticipantsInUA") || Clipboard.ContainsData("CutParticipantsInUA") || Clipboard.ContainsData("CopyUsers"))
                    {
                        var idata = Clipboard.GetDataObject();
                        var uadlist = idata.GetData("CopyParticipantsInUA") as List<UAMemberData>;
                        if (uadlist == null)
                        {
                            uadlist = idata.GetData("CutParticipantsInUA") as List<UAMemberData>;
                            if (uadlist == null)
                            {
                                uadlist = idata.GetData("CopyUsers") as List<UAMemberData>;
                                if (uadlist == null)
                                    return;
                            }
                        }

                        // Inner join of clipboard ids against the user view models behind
                        // ParticipantSource.Users. Entries with no matching user, such as
                        // administrative units, drop out here and are handled by the UA loop
                        // further down.
                        var usersource = (ParticipantSource.Users as CollectionView).SourceCollection as IEnumerable<ParticipantsInUAMemberVM>;
                        List<ParticipantsInUAMemberVM> userslist = uadlist.Join(usersource.AsEnumerable(),
                            uad => uad.Id,
                            u => (u.Model as User).Id,
                            (uad, u) => u).ToList();

                        List<Participation> plist = new List<Participation>();

                        foreach (var usr in userslist)
                        {
                            var u = usr.Model as User;
                            // A user already in this group prompts the user: Yes skips that user,
                            // No abandons the paste. Nothing has been saved at that point, so an
                            // abandoned paste leaves the group unchanged.
                            exists = ObjectIsAlreadyContained(u.Id, UAMemberType.User);
                            if (exists == 0)
                            {
                                // New participations are created as evaluated and get a
                                // 32-character hex id, a GUID with its hyphens removed. Pasting at
                                // the root leaves EvalGroupId null.
                                Participation p = Participation.NewParticipation(new ParticipationData()
                                {
                                    CustomerCode = u.CustomerCode,
                                    EvalGroupId = myownegmodel == null ? null : myownegmodel.Id,
                                    Id = Guid.NewGuid().ToString().Replace("-", ""),
                                    IsEvaluated = true,
                                    Name = u.Name,
                                    ImageBytes = u.ImageBytes,
                                    UserParticipantId = u.Id
                                }, true);
                                plist.Add(p);
                            }
                            else
                            {
                                if (MineRex.Util.MessageBox(string.Format("Já há uma participação com o item '{0}' - '{1}' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?", u.CustomerCode, u.Name), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                    MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) == MessageBoxResult.No)
                                    return;
                            }
                        }
                        // The batch is saved before any view model is created. If the save throws,
                        // no child is added and atleastonemodified stays false, so the finally
                        // block skips the refresh.
                        cmdUpdateMultipleParticipations.Execute(plist);
                        atleastonemodified = true;
                        foreach (var p in plist)
                            AddChild(new EvalGroupMemberVM(EvalGroups, p, this, false));

                        // Each administrative unit becomes a subgroup tree. A name clash with an
                        // existing subgroup prompts the user: Yes skips that unit, No stops the
                        // paste, and whatever was saved earlier in this paste stays saved.
                        foreach (var uad in uadlist)
                            if (uad.MemberType == UAMemberType.UA)
                            {
                                // The unit is looked up by id in the side tree; if it is missing,
                                // the InfoException reaches the outer catch and is shown as an
                                // error.
                                var membrosua = EvalGroups.ParticipantsInUATree.Root.FindMember(uad.Id, UAMemberType.UA);
                                if (membrosua == null)
                                    throw new InfoException(string.Format("A informação sobre a unidade administrativa com identificação '{0}' não foi encontrada no contexto deste formulário.", uad.Id));
                                else
                                {
                                    var jaexistecomesternome = ObjectIsAlreadyContained((membrosua.Model as UnidadeAdministrativa).Nome, UAMemberType.UA);
                                    if (jaexistecomesternome > 0)
                                    {
                                        if (MineRex.Util.MessageBox(string.Format("Já existe um subgrupo com o mesmo nome da unidade administrativa '{0}' neste grupo de avaliação. Ela não será adicionada." + Environment.NewLine + "Deseja continuar?", (membrosua.Model as UnidadeAdministrativa).Nome), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                            MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) == MessageBoxResult.No)
                                            return;
                                        continue;
                                    }
                                    PasteUAInTree(this, membrosua);
                                    atleastonemodified = true;
                                }
                            }
                    }
                    else if (Clipboard.ContainsData("CopyEvalGroupMemberVM"))
                    {
                        // Copied members are resolved by id against this editor's tree. Every
                        // entry becomes a brand-new participation here, and the originals are left
                        // in place.
                        var ucebjects = Clipboard.GetData("CopyEvalGroupMemberVM") as List<EvalGroupMemberData>;
                        if (ucebjects == null)
                            return;

                        List<Participation> plist = new List<Participation>();

                        foreach (var ucd in ucebjects)
                        {
                            // An id that is no longer found in the loaded tree aborts the paste
                            // with an InfoException naming the kind of item that was lost.
                            var eg = (EvalGroups.Model.GetItemAt(0) as EvalGroupMemberVM).FindMember(ucd.Id, ucd.MemberType);
                            if (eg == null)
                            {
                                if (ucd.MemberType.Equals(EvalGroupMemberType.NonUser))
                                    throw new InfoException(string.Format("A informação sobre o participante não-usuário com identificação '{0}' não foi encontrada no contexto deste formulário.", ucd.Id));
                                else
                                    throw new InfoException(string.Format("A informação sobre a participação com identificação '{0}' não foi encontrada no contexto deste formulário.", ucd.Id));
                            }


                            // Stays null when the item is skipped as a duplicate, which the break
                            // inside the switch causes; the check after the switch then adds
                            // nothing for that entry.
                            ParticipationData pd = null;
                            switch (eg.MemberType)
                            {
                                case EvalGroupMemberType.Participation:
                                    {
                                        Participation p = eg.Model as Participation;
                                        if (!string.IsNullOrEmpty(p.UserParticipantId))
                                            exists = ObjectIsAlreadyContained(p.UserParticipantId, UAMemberType.User);
                                        else
                                            exists = ObjectIsAlreadyContained(p.NonUserParticipantId, UAMemberType.NonUser);

                                        if (exists > 0)
                                            if (MineRex.Util.MessageBox(string.Format("Já há uma participação com o item '{0}' -  '{1}' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?", p.CustomerCode, p.MemberTitle), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                                MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) != MessageBoxResult.No)
                                                break;
                                            else
                                                return;

                                        // The copy keeps the source's roles, self-evaluation flag,
                                        // name and image, and gets a new id, ConcurrencyId 0 and
                                        // this group as its EvalGroupId.
                                        pd = new ParticipationData();
                                        pd.AllowAutoeval = p.AllowAutoeval;
                                        pd.ConcurrencyId = 0;
                                        pd.CustomerCode = p.CustomerCode;
                                        pd.Description = p.Description;
                                        pd.EvalGroupId = myownegmodel == null ? null : myownegmodel.Id;
                                        pd.Id = Guid.NewGuid().ToString().Replace("-", "");
                                        pd.ImageBytes = p.ImageBytes;
                                        pd.IsAuxiliaryEvaluator = p.IsAuxiliaryEvaluator;
                                        pd.IsEvaluated = p.IsEvaluated;
                                        pd.IsEvaluator = p.IsEvaluator;
                                        pd.Name = p.Name;
                                        pd.NonUserParticipantId = p.NonUserParticipantId;
                                        pd.UserParticipantId = p.UserParticipantId;
                                        break;
                                    }
                                case EvalGroupMemberType.NonUser:
                                    {
                                        NonUserParticipant p = eg.Model as NonUserParticipant;
                                        exists = ObjectIsAlreadyContained(p.Id, UAMemberType.NonUser);
                                        if (exists > 0)
                                            if (MineRex.Util.MessageBox(string.Format("Já há uma participação com o item '{0}' - '{1}' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?", p.CustomerCode, p.Name), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                    MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) != MessageBoxResult.No)
                                                break;
                                            else
                                                return;

                                        // A non-user pasted from the side list becomes an
                                        // evaluated participation with self-evaluation off.
                                        pd = new ParticipationData();
                                        pd.Description = p.Description;
                                        pd.Id = Guid.NewGuid().ToString().Replace("-", "");
                                        pd.EvalGroupId = myownegmodel == null ? null : myownegmodel.Id;
                                        pd.NonUserParticipantId = p.Id;
                                        pd.AllowAutoeval = false;
                                        pd.CustomerCode = p.CustomerCode;
                                        pd.Name = p.Name;
                                        pd.ImageBytes = p.ImageBytes;
                                        pd.IsEvaluated = true;
                                        break;
                                    }
                            }

                            if (pd != null)
                            {
                                Participation p = Participation.NewParticipation(pd, true);
                                plist.Add(p);
                            }
                        }
                        // Saved as one batch before any view model is added, so a failed save
                        // leaves the tree unchanged.
                        if (plist.Count > 0)
                        {
                            cmdUpdateMultipleParticipations.Execute(plist);
                            atleastonemodified = true;
                            foreach (var p in plist)
                            {
                                var childrenVM = new EvalGroupMemberVM(EvalGroups, p, this, false);
                                AddChild(childrenVM);
                            }
                        }
                    }
                    else if (Clipboard.ContainsData("CutEvalGroupMemberVM"))
                    {
                        // Cut entries are moved, not copied. Existing participations and groups
                        // keep their identity and are re-pointed at this group in memory, and each
                        // prior value is recorded for rollback. Non-users become new
                        // participations. The first group that is this node or one of its
                        // ancestors undoes every change made so far and stops.
                        var ucebjects = Clipboard.GetDataObject().GetData("CutEvalGroupMemberVM") as List<EvalGroupMemberData>;
                        if (ucebjects == null)
                            return;
                        List<EvalGroupMemberVM> originalmembers = new List<EvalGroupMemberVM>();
                        List<Participation> plist = new List<Participation>();
                        List<EvalGroup> gplist = new List<EvalGroup>();
                        // eggroupprevparent holds each moved group's previous ParentGroupId at the
                        // same index as gplist. groupprevparent does the same for plist's
                        // EvalGroupId, so the rollback loops can restore entry i of each list by
                        // index.
                        List<string> eggroupprevparent = new List<string>();
                        List<string> groupprevparent = new List<string>();
                        // Item 0 of EvalGroups.Model is taken as the tree root, and every
                        // clipboard id is searched from there.
                        var rootegvm = (EvalGroups.Model.GetItemAt(0) as EvalGroupMemberVM);

                        foreach (var ucd in ucebjects)
                        {
                            var eg = rootegvm.FindMember(ucd.Id, ucd.MemberType);
                            if (eg == null)
                                throw new Exception("Erro na localização de dados de objeto sendo movido.");
                            originalmembers.Add(eg);
                            if (eg.Model is Participation)
                            {
                                Participation p = eg.Model as Participation;
                                if (!string.IsNullOrEmpty(p.UserParticipantId))
                                    exists = ObjectIsAlreadyContained(p.UserParticipantId, UAMemberType.User);
                                else
                                    exists = ObjectIsAlreadyContained(p.NonUserParticipantId, UAMemberType.NonUser);

                                if (exists > 0)
                                    if (MineRex.Util.MessageBox(string.Format("Já há uma participação com o item '{0}' - '{1}' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?", p.CustomerCode, p.MemberTitle), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                        MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) != MessageBoxResult.No)
                                    {
                                        // A skipped duplicate is dropped from originalmembers as
                                        // well, so the tree rearrangement below does not move its
                                        // view model.
                                        originalmembers.Remove(eg);
                                        continue;
                                    }
                                    else
                                        return;

                                groupprevparent.Add(p.EvalGroupId);
                                p.EvalGroupId = myownegmodel == null ? null : myownegmodel.Id;
                                plist.Add(p);
                            }
                            else if (eg.Model is NonUserParticipant)
                            {
                                NonUserParticipant p = eg.Model as NonUserParticipant;
                                exists = ObjectIsAlreadyContained(p.Id, UAMemberType.NonUser);
                                if (exists > 0)
                                    if (MineRex.Util.MessageBox(string.Format("Já há uma participação com o item '{0}' - '{1}' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?", p.CustomerCode, p.Name), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                        MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) != MessageBoxResult.No)
                                        continue;
                                    else
                                        return;
                                Participation newp = Participation.NewParticipation(new ParticipationData()
                                {
                                    Id = Guid.NewGuid().ToString().Replace("-", ""),
                                    CustomerCode = p.CustomerCode,
                                    Description = p.Description,
                                    EvalGroupId = myownegmodel == null ? null : myownegmodel.Id,
                                    ImageBytes = p.ImageBytes,
                                    IsEvaluated = true,
                                    Name = p.Name,
                                    NonUserParticipantId = p.Id,
                                    AllowAutoeval = false
                                }, true);
                                // For a participation created from a non-user, the recorded value
                                // is the new participation's own group id, so a rollback writes
                                // back the same value it already has.
                                groupprevparent.Add(newp.EvalGroupId);
                                plist.Add(newp);
                            }
                            else if (eg == this || DoVerifyIfIsAncestor(eg))
                            {
                                // restore a selecao anterior do grupo de avaliadores principal
                                for (int i = 0; i < groupprevparent.Count; i++)
                                    plist[i].EvalGroupId = groupprevparent[i];
                                // restore a selecao anterior dos sub-grupos
                                for (int i = 0; i < eggroupprevparent.Count; i++)
                                    gplist[i].ParentGroupId = eggroupprevparent[i];

                                // Only groups reach this test, because participations and
                                // non-users are handled above. Every participation and group
                                // already re-pointed in this loop is restored before the message,
                                // and nothing has been saved yet.
                                MineRex.Util.MessageBox("Um grupo não pode ser movido para si mesmo ou um de seus descendentes.", MineRex.Util.App.Title, MessageBoxButton.OK,
                                    MessageBoxImage.Information, MessageBoxResult.Cancel, MessageBoxOptions.None);
                                return;
                            }
                            else if (eg.Model is EvalGroup)
                            {
                                var movedGroup = eg.Model as EvalGroup;
                                eggroupprevparent.Add(movedGroup.ParentGroupId);
                                movedGroup.ParentGroupId = myownegmodel == null ? null : myownegmodel.Id;
                                gplist.Add(movedGroup);
                            }
                        }

                        // Participations are saved before groups. If their save fails, both lists
                        // are restored and the exception goes on to the outer catch.
                        if (plist.Count > 0)
                        {
                            try
                            {
                                cmdUpdateMultipleParticipations.Execute(plist);
                                atleastonemodified = true;
                            }
                            catch (Exception doex)
                            {
                                for (int i = 0; i < groupprevparent.Count; i++)
                                    plist[i].EvalGroupId = groupprevparent[i];
                                for (int i = 0; i < eggroupprevparent.Count; i++)
                                    gplist[i].ParentGroupId = eggroupprevparent[i];
                                throw doex;
                            }
                            try
                            {
                                // Moved participations keep their view model: it is detached from
                                // its old parent and attached here. The filter that follows
                                // selects plist entries that are not the model of any original
                                // member, which are the new participations made from non-users,
                                // and gives each a fresh view model.
                                foreach (var _tmp in originalmembers)
                                    if (_tmp.Model is Participation)
                                    {
                                        _tmp.Parent.RemoveChild(_tmp);
                                        AddChild(_tmp);
                                    }
                                foreach (var p in plist.Where(o => !originalmembers.Any(m => m.Model == o)))
                                    AddChild(new EvalGroupMemberVM(EvalGroups, p, this, false));
                            }
                            catch (Exception ex)
                            {
                                MineRex.Util.ShowEventHandlerError(ex);
                                MineRex.Util.MessageBox("Erro fatal. Esta operação não pode continuar.", MineRex.Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.Cancel, MessageBoxOptions.None);
                                // A failure here happens after the database accepted the move,
                                // while the tree may show the old arrangement. The user is told
                                // the error is fatal and the editor is asked to close.
                                EvalGroups.CloseNotification.Raise(null);
                                return;
                            }
                        }

                        // Moved groups are saved after the participations; a failure restores
                        // their ParentGroupId values and rethrows.
                        if (gplist.Count > 0)
                        {
                            try
                            {
                                cmdUpdateMultipleEvalGroups.Execute(gplist);
                                atleastonemodified = true;
                            }
                            catch (Exception doex)
                            {
                                for (int i = 0; i < eggroupprevparent.Count; i++)
                                    gplist[i].ParentGroupId = eggroupprevparent[i];
                                throw doex;
                            }
                            try
                            {
                                foreach (var _tmp in originalmembers)
                                    if (_tmp.Model is EvalGroup)
                                    {
                                        _tmp.Parent.RemoveChild(_tmp);
                                        AddChild(_tmp);
                                    }
                            }
                            catch (Exception ex)
                            {
                                MineRex.Util.ShowEventHandlerError(ex);
                                MineRex.Util.MessageBox("Erro fatal. Esta operação não pode continuar.", MineRex.Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.Cancel, MessageBoxOptions.None);
                                EvalGroups.CloseNotification.Raise(null);
                                return;
                            }
                        }
                    }

                    // Every paste path that does not return early ends with this node selected in
                    // whichever view currently has focus.
                    if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree))
                        IsSelected = true;
                    else
                        IsSelectedOnList = true;
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
            finally
            {
                if (atleastonemodified)
                {
                    EvalGroups.EvalUpdateNeeded = true;
                    ReorderChildren();
                    EvalGroups.Warnings = Warning.GetAllWarnings(EvalGroups, EvalGroups.AllEvalGroups);
                }
                EvalGroups.Parent.RaiseUnlockWindowUpdate();
            }

        }
        /// <summary>
        /// Enabled only while the tree or the children list has focus, one of the five clipboard
        /// formats is present, and this node wraps an EvalGroup. The root's Model is null, so the
        /// root reports false here.
        /// </summary>
        private void PasteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree))
            {
                e.CanExecute = ((Clipboard.ContainsData("CopyEvalGroupMemberVM") ||
                                 Clipboard.ContainsData("CutEvalGroupMemberVM") ||
                                 Clipboard.ContainsData("CopyParticipantsInUA") ||
                                 Clipboard.ContainsData("CutParticipantsInUA") ||
                                 Clipboard.ContainsData("CopyUsers")) &&
                                 (Model is EvalGroup));
            }
            else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
            {
                e.CanExecute = ((Clipboard.ContainsData("CopyEvalGroupMemberVM") ||
                                 Clipboard.ContainsData("CutEvalGroupMemberVM") ||
                                 Clipboard.ContainsData("CopyParticipantsInUA") ||
                                 Clipboard.ContainsData("CutParticipantsInUA") ||
                                 Clipboard.ContainsData("CopyUsers")) &&
                                 (Model is EvalGroup));
            }
        }

        /// <summary>
        /// Builds the whole group tree for the unit, then adds every created group view model to
        /// the AllEvalGroups source. LoadChildren finds subgroups by ParentGroupId in that list, so
        /// the new groups become visible to later reloads.
        /// </summary>
        public void PasteUAInTree(EvalGroupMemberVM target, ParticipantsInUAMemberVM UAMember)
        {
            var novosGrupos = new List<EvalGroupMemberVM>();
            PasteUATreeAsEvalGroupTree(target, UAMember, novosGrupos);

            //lista todos os grupos criados, pra postar novamente na lista master de grupos
            foreach (var g in novosGrupos)
                ((EvalGroups.AllEvalGroups as CollectionView).SourceCollection as ObservableCollection<EvalGroupMemberVM>).Add(g);
        }

        /// <summary>
        /// este método percorre a UA e a copia como uma estrutura de grupos de avaliação, recursivamente. 
        /// </summary>
        public void PasteUATreeAsEvalGroupTree(EvalGroupMemberVM target, ParticipantsInUAMemberVM UAMember, List<EvalGroupMemberVM> newGroups)
        {
            // Works depth-first. Each unit becomes an EvalGroup that is saved immediately, before
            // its own members, and is titled with the unit's Nome. It inherits AllowAutoeval from
            // the target group, or from the configuration when the target is the root. Users
            // directly under the unit become evaluated participations saved as one batch per
            // group; sub-units recurse with the new group as their target. The new group is
            // attached to its target last, and the finally block selects the target even when an
            // exception escapes.
            try
            {
                EvalGroupMemberVM newGroup = null;

                var mygm = target.Model as EvalGroup;

                EvalGroupData egd = new EvalGroupData();
                egd.EvalId = EvalGroups.Parent.Model.Id;
                // Stored on the group data so HasChildren on the new group reflects whether the
                // unit had members.
                egd.HasChildren = (UAMember.Model as UnidadeAdministrativa).HasChildren;
                egd.Id = Guid.NewGuid().ToString().Replace("-", "");
                if (mygm != null)
                {
                    egd.ParentGroupId = mygm.Id;
                    egd.AllowAutoeval = mygm.AllowAutoeval;
                }
                else
                    egd.AllowAutoeval = EvalGroups.Parent.Model.AllowSelfEvaluation;
                // The group takes the unit's name, which is also what ObjectIsAlreadyContained
                // compares against Title when checking UA name clashes.
                egd.Title = (UAMember.Model as UnidadeAdministrativa).Nome;

                // Chama CSLA datamapper pra salvar o grupo no banco.
                EvalGroup neweg = EvalGroup.NewEvalGroup(egd, true).Save();

                if (UAMember.Children.Count > 0)
                {
                    // eh preciso passar true para que o evalgroupvm carregue seus filhos locais
                    newGroup = new EvalGroupMemberVM(target.EvalGroups, neweg, target, true);
                }
                else
                {
                    newGroup = new EvalGroupMemberVM(target.EvalGroups, neweg, target, false);
                }
                // Collected across the whole recursion, so PasteUAInTree receives every group
                // created under the pasted unit, nested ones included.
                newGroups.Add(newGroup);

                var newPartiList = new List<Participation>();

                //percorre todos os filhos de UAMember adicionando grupos de avaliação criados aos grupos de avaliação submetidos
                foreach (ParticipantsInUAMemberVM um in UAMember.Children)
                {
                    if (um.Model is User)
                    {
                        var u = um.Model as User;
                        // Participations created here copy the new group's AllowAutoeval instead
                        // of always turning self-evaluation off.
                        var newParti = Participation.NewParticipation(new ParticipationData()
                                {
                                    AllowAutoeval = neweg.AllowAutoeval,
                                    CustomerCode = u.CustomerCode,
                                    EvalGroupId = neweg.Id,
                                    Id = Guid.NewGuid().ToString().Replace("-", ""), //convertido p/ compatibilizar com string
                                    IsEvaluated = true, // todos novos participantes sao marcados como evaluated (avaliados).
                                    Name = u.Name,
                                    ImageBytes = u.ImageBytes,
                                    UserParticipantId = u.Id
                                }, true);
                        newPartiList.Add(newParti);
                    }
                    else if (!(um.IsRoot))
                        PasteUATreeAsEvalGroupTree(newGroup, um, newGroups);
                    else
                        throw new InfoException("A unidade administrativa raiz não pode ser copiada.");
                }

                // salva novos participants
                if (newPartiList.Count > 0)
                    cmdUpdateMultipleParticipations.Execute(newPartiList);

                target.AddChild(newGroup);
            }
            finally
            {
                // Runs even if a save or an InfoException for a root unit aborted the recursion
                // partway; groups saved before the failure stay saved.
                target.IsSelected = true;
            }
        }

        /// <summary>
        /// Only records ids under the format CutEvalGroupMemberVM; nothing changes until a later
        /// paste performs the move. The ids come from this node when the tree has focus (the root
        /// refused), from the selected siblings in the children list, or from the selected entries
        /// of the non-user list.
        /// </summary>
        private void CutCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                Clipboard.Clear();
                if (Model == null)
                    return;

                // ver qual datagrid esta com o item selecionado...
                List<EvalGroupMemberData> uadlist = null;
                if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree))
                {
                    if (IsRoot)
                    {
                        MineRex.Util.MessageBox("O item raiz não pode ser copiado nem recortado.", MineRex.Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information,
                            MessageBoxResult.Cancel, MessageBoxOptions.None);
                        return;
                    }
                    else
                        switch (MemberType)
                        {
                            case EvalGroupMemberType.EvalGroup:
                                uadlist = new List<EvalGroupMemberData>() { new EvalGroupMemberData((Model as EvalGroup).Id, EvalGroupMemberType.EvalGroup) };
                                break;
                            case EvalGroupMemberType.Participation:
                                uadlist = new List<EvalGroupMemberData>() { new EvalGroupMemberData((Model as Participation).Id, EvalGroupMemberType.Participation) };
                                break;
                        }
                    Clipboard.SetDataObject(new DataObject("CutEvalGroupMemberVM", uadlist));
                }
                else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                {
                    uadlist = new List<EvalGroupMemberData>();
                    foreach (EvalGroupMemberVM member in Parent.Children)
                        if (member.IsSelectedOnList)
                        {
                            // In the children list every selected row that is not a participation
                            // is read as an EvalGroup.
                            if (member.MemberType == EvalGroupMemberType.Participation)
                                uadlist.Add(new EvalGroupMemberData((member.Model as Participation).Id, EvalGroupMemberType.Participation));
                            else
                                uadlist.Add(new EvalGroupMemberData((member.Model as EvalGroup).Id, EvalGroupMemberType.EvalGroup));
                        }

                    Clipboard.SetDataObject(new DataObject("CutEvalGroupMemberVM", uadlist));
                }
                else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.NonUserParticipantList))
                {
                    uadlist = new List<EvalGroupMemberData>();
                    foreach (EvalGroupMemberVM member in ParticipantSource.NonUsers)
                        if (member.IsSelectedOnList)
                        {
                            uadlist.Add(new EvalGroupMemberData((member.Model as NonUserParticipant).Id, EvalGroupMemberType.NonUser));
                        }

                    Clipboard.SetDataObject(new DataObject("CutEvalGroupMemberVM", uadlist));
                }

            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        /// <summary>
        /// Enabled on every node except the root; the executed handler still refuses the root when
        /// the tree has focus.
        /// </summary>
        private void CutCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (Model != null);
        }

        #endregion

        /// <summary>
        /// Clears first so repeated calls do not stack sort keys. It then sorts by MemberType and
        /// MemberTitle, matching the order LoadChildren uses when it builds the collection. Reading
        /// Children may load the children first.
        /// </summary>
        public void ReorderChildren()
        {
            Children.SortDescriptions.Clear();
            Children.SortDescriptions.Add(new System.ComponentModel.SortDescription("MemberType", System.ComponentModel.ListSortDirection.Ascending));
            Children.SortDescriptions.Add(new System.ComponentModel.SortDescription("MemberTitle", System.ComponentModel.ListSortDirection.Ascending));
        }

        /// <summary>
        /// Loading applies only to group nodes and the root; the exact type test means a subclass
        /// of EvalGroup also returns here. Subgroup view models are reused from AllEvalGroups,
        /// matched by ParentGroupId, or by a null or empty ParentGroupId at the root.
        /// Participations get new view models. The result is sorted into a new collection and a new
        /// view. With RaisePropertyChanged true the Children setter is used; otherwise the field is
        /// set quietly, as the getter needs.
        /// </summary>
        private void LoadChildren(bool RaisePropertyChanged = true)
        {
            if (Model != null && Model.GetType() != typeof(EvalGroup))
                return;

            using (new WpfHourGlass())
            {
                List<EvalGroupMemberVM> source = new List<EvalGroupMemberVM>();
                var eg = Model as EvalGroup;
                List<EvalGroupMemberVM> subgroups = null;
                var allgroups = (EvalGroups.AllEvalGroups as CollectionView).SourceCollection as ObservableCollection<EvalGroupMemberVM>;
                if ( !IsRoot )
                    subgroups = allgroups.Where(x => (x.Model as EvalGroup).ParentGroupId == eg.Id).ToList();
                else
                    subgroups = allgroups.Where(x => string.IsNullOrEmpty((x.Model as EvalGroup).ParentGroupId)).ToList();
                foreach (EvalGroupMemberVM eggroup in subgroups)
                {
                    source.Add(eggroup);
                    // Group view models survive reloads, so the handler is removed before it is
                    // added to keep exactly one subscription; participation view models are
                    // recreated on every load and only need the add.
                    eggroup.VerifyIfIsAncestor -= HandleVerifyIfIsAncestor;
                    eggroup.VerifyIfIsAncestor += HandleVerifyIfIsAncestor;
                }

                if (eg != null)
                {
                    var participList = eg.Participations;
                    if (participList != null)
                    {
                        foreach (Participation p in participList)
                        {
                            EvalGroupMemberVM partvm = new EvalGroupMemberVM(EvalGroups, p, this, false);
                            source.Add(partvm);
                            partvm.VerifyIfIsAncestor += HandleVerifyIfIsAncestor;
                        }
                        (eg as BusinessBase).ApplyEdit();
                        (eg as BusinessBase).BeginEdit();
                    }
                }

                // Example: groups titled B and A plus participation Z end up ordered by MemberType
                // first and title second, so A and B stay together in title order and Z is placed
                // according to its MemberType.
                childrenSource = new ObservableCollection<EvalGroupMemberVM>(source.OrderBy(p => p.MemberType).ThenBy(p => p.MemberTitle));
                if (m_Children != null)
                    (m_Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>).CollectionChanged -= OnChildrenSourceChanged;
                if (RaisePropertyChanged)
                    Children = new DragDropListCollectionView(childrenSource, HandleDrop, HandleDragEnter);
                else
                {
                    m_Children = new DragDropListCollectionView(childrenSource, HandleDrop, HandleDragEnter);
                    SubscribeChildrenSourceChanged(m_Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>);
                }
                // Recomputes EvaluatorCount for the new collection; the handler ignores both
                // arguments, so nulls are passed.
                OnChildrenSourceChanged(null, null);
            }
        }

        /// <summary>
        /// Removing before adding makes the call idempotent, so the Children getter can call it on
        /// every read without stacking handlers.
        /// </summary>
        private void SubscribeChildrenSourceChanged(ObservableCollection<EvalGroupMemberVM> col)
        {
            col.CollectionChanged -= OnChildrenSourceChanged;
            col.CollectionChanged += OnChildrenSourceChanged;
        }

        /// <summary>
        /// Example: children holding two participations marked IsEvaluator, one unmarked
        /// participation and one subgroup give 2. The count reads m_Children, so it needs the view
        /// to exist, which MyInitializeThis guarantees.
        /// </summary>
        private void OnChildrenSourceChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            EvaluatorCount = (m_Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>).Count(o => (o.Model is Participation) && ((o.Model as Participation).IsEvaluator));
        }

        #region DRAG DROP

        /// <summary>
        /// Chooses what to delete from the focused panel. The tree deletes this node alone, wrapped
        /// in a one-item view, with confirmation by name. The children list deletes the selected
        /// siblings through the parent's children. The non-user list hands over to the editor's
        /// remove command. atleastonedeleted is set once a branch has run, even if the user then
        /// declines the confirmation, and it triggers the refresh in the finally block.
        /// </summary>
        private void DeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var atleastonedeleted = false;
            try
            {
                using (new WpfHourGlass())
                {
                    if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree))
                    {
                        DeleteEvalGroupMembers(new DragDropListCollectionView(new List<EvalGroupMemberVM>() { this }, null, null), false);
                        atleastonedeleted = true;
                    }
                    else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                    {
                        DeleteEvalGroupMembers(Parent.Children);
                        atleastonedeleted = true;
                    }
                    else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.NonUserParticipantList))
                    {
                        EvalGroups.CommandRemoveParticipants.Execute(null);
                        atleastonedeleted = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
            finally
            {
                if (atleastonedeleted)
                {
                    EvalGroups.EvalUpdateNeeded = true;
                    EvalGroups.Warnings = Warning.GetAllWarnings(EvalGroups, EvalGroups.AllEvalGroups);
                }
            }
        }
        /// <summary>
        /// Every node except the root may be deleted.
        /// </summary>
        private void DeleteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!IsRoot)
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Post-order traversal: children are removed from AllEvalGroups before their parent.
        /// Reading ev.Children loads lazy subtrees first, so the whole subtree is visited.
        /// </summary>
        private void RemoveRecursivelyFromAllGroups(EvalGroupMemberVM ev)
        {
            foreach (EvalGroupMemberVM child in ev.Children)
            {
                RemoveRecursivelyFromAllGroups(child);
            }
            EvalGroups.RemoveFromAllEvalGroups(ev);
        }



        /// <summary>
        /// fromList false means the single item in list is the node to delete. A group is deleted
        /// through its parent's RemoveChild with save true, which calls EvalGroup.DeleteEvalGroup,
        /// and is then purged from AllEvalGroups together with its subtree. fromList true deletes
        /// the selected participations and groups of one sibling list; non-user rows are not
        /// collected. Both confirmations default to No. Warnings are recomputed here only when a
        /// group was removed.
        /// </summary>
        public void DeleteEvalGroupMembers(DragDropListCollectionView list, bool fromList = true)
        {
            var atleastonegroup = false;
            if (!fromList)
            {
                EvalGroupMemberVM member = list.GetItemAt(0) as EvalGroupMemberVM;
                if (member.MemberType == EvalGroupMemberType.EvalGroup)
                {
                    if (MineRex.Util.MessageBox(string.Format("Tem certeza de que pretende excluir o grupo '{0}'?", member.MemberTitle), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                      MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.No) return;
                    member.Parent.RemoveChild(member, true);
                    RemoveRecursivelyFromAllGroups(member);
                    atleastonegroup = true;
                }
                else
                {
                    if (MineRex.Util.MessageBox(string.Format("Tem certeza de que pretende excluir o participante '{0}'?", member.MemberTitle), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                      MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.No) return;
                    member.Parent.RemoveChild(this, true);
                }
            }
            else//veio do delete de dentro da lista, foram removidos elementos da lista
            {
                if (MineRex.Util.MessageBox("Tem certeza de que pretende excluir os itens selecionados?", MineRex.Util.App.Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.No) return;

                List<EvalGroupMemberVM> itemlist = new List<EvalGroupMemberVM>();
                // Only rows selected in the list are collected. Groups also raise atleastonegroup,
                // which triggers the warning refresh at the end.
                for (int i = 0; i < list.Count; i++)
                {
                    EvalGroupMemberVM member = list.GetItemAt(i) as EvalGroupMemberVM;
                    if (member.IsSelectedOnList)
                        if ((member.Model is Participation) || (member.Model is EvalGroup))
                            if (member.MemberType == EvalGroupMemberType.EvalGroup)
                            {
                                itemlist.Add(member);
                                atleastonegroup = true;
                            }
                            else
                                itemlist.Add(member);
                }

                // todos desses membros tem o mesmo pai, entao posso pegar o pai assim 
                EvalGroupMemberVM parent = (list.GetItemAt(0) as EvalGroupMemberVM).Parent;

                for (int i = 0; i < itemlist.Count; i++)
                {
                    parent.RemoveChild(itemlist[i], true);
                    if (itemlist[i].Model is EvalGroup)
                        EvalGroups.RemoveFromAllEvalGroups(itemlist[i]);
                }
            }

            // Re-expands the parent group in the tree after a deletion, except when this node or
            // its parent is the root.
            if (!IsRoot && !Parent.IsRoot)
            {
                var eg = (EvalGroups.Model.GetItemAt(0) as EvalGroupMemberVM).FindMember((Parent.Model as EvalGroup).Id, EvalGroupMemberType.EvalGroup);
                if (eg != null)
                    eg.IsExpanded = true;
            }
            if (atleastonegroup)
                EvalGroups.Warnings = Warning.GetAllWarnings(EvalGroups, EvalGroups.AllEvalGroups);
        }
        /// <summary>
        /// Reads m_Children directly, so it never triggers a lazy load.
        /// </summary>
        internal void DeselectChildren()
        {
            foreach (EvalGroupMemberVM child in m_Children)
            {
                child.IsSelectedOnList = false;
            }
        }
        /// <summary>
        /// Groups open the group dialog. Any other model is handed over as a NonUserParticipant,
        /// which comes out null for participations, and OpenNonUserParticipant ignores null. The
        /// finally block unlocks window updates through EvalGroups.
        /// </summary>
        private void OpenCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                var eg = Model as EvalGroup;
                if (eg != null)
                {
                    OpenEvalGroup(eg);
                }
                else
                {
                    var nu = Model as NonUserParticipant;
                    OpenNonUserParticipant(nu);
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
            finally
            {
                EvalGroups.RaiseUnlockWindowUpdate();
            }
        }
        /// <summary>
        /// Every node except the root may be opened.
        /// </summary>
        private void OpenCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!IsRoot)
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Undoes every pending edit level before the dialog while keeping ConcurrencyId, which is
        /// saved before the undo loop and written back afterwards. The model then goes to a modal
        /// EvalGroupVM dialog. If the dialog's Model is still the same instance, nothing was saved
        /// and the method stops. Otherwise this node is replaced: a new lazy view model for the
        /// saved group goes under the same parent and into AllEvalGroups, and the parent's children
        /// are re-sorted.
        /// </summary>
        public void OpenEvalGroup(EvalGroup eg)
        {
            if (eg == null)
                return;

            var cid = eg.ConcurrencyId;
            do
                eg.CancelEdit();
            while (eg.EditLevel > 0);
            eg.ConcurrencyId = cid;

            EvalGroupVM egvm = new EvalGroupVM(eg, EvalGroups);

            eg.MarkMeClean();
            GenericInteractionRequestEventArgs e = new GenericInteractionRequestEventArgs(egvm, ModalityType.Modal, MineRex.Util.App.Title + " - Grupo de avaliação", InteractionRequestType.Generic, typeof(EvalGroupVw), EvalGroups.Parent);
            GenericInteractionNotification.Raise(e);

            // A CSLA save produces a new instance, so an unchanged reference means the dialog did
            // not save.
            if (egvm.Model == eg)//nao salvou nada, nao fez alteracoes, entao nao atualiza
                return;

            do
                egvm.Model.CancelEdit();
            while (egvm.Model.EditLevel > 0);

            // The old node leaves both the parent's children and the master list before its
            // replacement is added, so neither holds two entries for the same group.
            Parent.RemoveChild(this);
            EvalGroups.RemoveFromAllEvalGroups(this);
            EvalGroupMemberVM egm = new EvalGroupMemberVM(EvalGroups, egvm.Model, Parent, true);
            Parent.AddChild(egm);
            ((EvalGroups.AllEvalGroups as CollectionView).SourceCollection as ObservableCollection<EvalGroupMemberVM>).Add(egm);
            Parent.ReorderChildren();

            // Selection of the new node is deferred to ApplicationIdle priority, so it runs only
            // after pending dispatcher work. It selects the node in whichever view has focus.
            Dispatcher.BeginInvoke(new Action<object>(o =>
            {
                if (EvalGroups.ParticipantsInUATree.FocusedObject != null)
                    if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                    {
                        Parent.DeselectChildren();
                        egm.IsSelectedOnList = true;
                    }
                    else
                        egm.IsSelected = true;
            }), DispatcherPriority.ApplicationIdle, new object[] { null });
            EvalGroups.Warnings = Warning.GetAllWarnings(EvalGroups, EvalGroups.AllEvalGroups);
            EvalGroups.EvalUpdateNeeded = true;
        }

        /// <summary>
        /// Same flow as OpenEvalGroup for a non-user participant, except that this view model is
        /// kept and only its Model is swapped for the saved instance. The non-user list's view then
        /// gets a title sort description added, and this row is selected in the list.
        /// </summary>
        public void OpenNonUserParticipant(NonUserParticipant nu)
        {
            if (nu == null)
                return;

            var cid = nu.ConcurrencyId;
            do
                nu.CancelEdit();
            while (nu.EditLevel > 0);
            nu.ConcurrencyId = cid;

            NonUserParticipantVM nuvm = new NonUserParticipantVM(nu, EvalGroups);

            EvalGroups.RaiseLockWindowUpdate();
            GenericInteractionRequestEventArgs e = new GenericInteractionRequestEventArgs(nuvm, ModalityType.Modal, MineRex.Util.App.Title + " - Participante não-usuário", InteractionRequestType.Generic, typeof(NonUserParticipantVw), EvalGroups.Parent);
            GenericInteractionNotification.Raise(e);

            if (nuvm.Model == nu)
                return;

            do
                nuvm.Model.CancelEdit();
            while (nuvm.Model.EditLevel > 0);

            this.Model = nuvm.Model;
            (ParticipantSource.NonUsers as CollectionView).SortDescriptions.Add(new System.ComponentModel.SortDescription("MemberTitle", System.ComponentModel.ListSortDirection.Ascending));

            IsSelectedOnList = true;
            EvalGroups.EvalUpdateNeeded = true;
        }


        /// <summary>
        /// On a group or the root, it creates a new group whose parent is this group, shows it in a
        /// modal dialog and, if the dialog saved, adds a lazy view model for it here and to
        /// AllEvalGroups. Selection is deferred as in OpenEvalGroup. On a non-user row it creates a
        /// new non-user participant in a dialog and re-sorts the non-user list after a save. A
        /// model instance unchanged after the dialog means nothing was saved.
        /// </summary>
        private void NewCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if ((Model is EvalGroup) || (Model == null))
                {
                    EvalGroup eg = EvalGroup.NewEvalGroup(EvalGroups.Parent.Model.Id);
                    EvalGroup mygm = Model as EvalGroup;
                    // At the root the new group gets an empty ParentGroupId, which LoadChildren's
                    // root filter accepts just like null.
                    var parentgrpid = string.Empty;
                    if (mygm != null)
                        parentgrpid = mygm.Id;
                    eg.ParentGroupId = parentgrpid;
                    eg.MarkMeClean();
                    EvalGroupVM egvm = new EvalGroupVM(eg, EvalGroups);
                    egvm.Parent = EvalGroups;

                    EvalGroups.Parent.RaiseLockWindowUpdate();
                    GenericInteractionRequestEventArgs ev = new GenericInteractionRequestEventArgs(egvm, ModalityType.Modal, MineRex.Util.App.Title + "- Novo grupo de avaliação", InteractionRequestType.Generic, typeof(EvalGroupVw), EvalGroups.Parent);
                    GenericInteractionNotification.Raise(ev);

                    if (egvm.Model == eg)
                        return;

                    do
                        egvm.Model.CancelEdit();
                    while (egvm.Model.EditLevel > 0);

                    EvalGroupMemberVM group = new EvalGroupMemberVM(EvalGroups, egvm.Model, this, true);
                    AddChild(group);
                    ((EvalGroups.AllEvalGroups as CollectionView).SourceCollection as ObservableCollection<EvalGroupMemberVM>).Add(group);
                    ReorderChildren();
                    EvalGroups.Warnings = Warning.GetAllWarnings(EvalGroups, EvalGroups.AllEvalGroups);

                    Dispatcher.BeginInvoke(new Action<object>(o =>
                    {
                        if (EvalGroups.ParticipantsInUATree.FocusedObject != null)
                            if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                            {
                                EvalGroups.SelectedTreeItem.DeselectChildren();
                                group.IsSelectedOnList = true;
                            }
                            else
                            {
                                group.Parent.IsExpanded = true;
                                group.IsSelected = true;
                            }
                    }), DispatcherPriority.ApplicationIdle, new object[] { null });
                    EvalGroups.EvalUpdateNeeded = true;
                }
                else if (Model is NonUserParticipant)
                {
                    NonUserParticipant nu = NonUserParticipant.NewNonUserParticipant(EvalGroups.Parent.Model.Id);
                    NonUserParticipantVM nuvm = new NonUserParticipantVM(nu, EvalGroups);
                    EvalGroups.Parent.RaiseLockWindowUpdate();
                    GenericInteractionRequestEventArgs ev = new GenericInteractionRequestEventArgs(nuvm, ModalityType.Modal, MineRex.Util.App.Title + "- Novo participante não-usuário", InteractionRequestType.Generic, typeof(NonUserParticipantVw), EvalGroups.Parent);
                    GenericInteractionNotification.Raise(ev);

                    if (nuvm.Model == nu)
                        return;
                    nuvm.Model.CancelEdit();

                    (ParticipantSource.NonUsers as CollectionView).SortDescriptions.Clear();
                    (ParticipantSource.NonUsers as CollectionView).SortDescriptions.Add(new System.ComponentModel.SortDescription("MemberTitle", System.ComponentModel.ListSortDirection.Ascending));
                    EvalGroups.EvalUpdateNeeded = true;
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
            finally
            {
                EvalGroups.Parent.RaiseUnlockWindowUpdate();
            }
        }
        /// <summary>
        /// Participations cannot create new items; every other node, the root included, can.
        /// </summary>
        private void NewCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!(Model is Participation))
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }


        /// <summary>
        /// For a participation, the group's Participations list is kept in step with the view. All
        /// edit levels are undone first (ConcurrencyId preserved), so the item is added at the base
        /// level, and one level is reopened afterwards. This requires this node's Model to be an
        /// EvalGroup. The view model is then added to the child source (Children may load first),
        /// re-parented, pointed at this editor and hooked into the ancestor chain.
        /// </summary>
        public void AddChild(EvalGroupMemberVM m)
        {
            var p = m.Model as Participation;
            if (p != null)
            {
                var eg = Model as EvalGroup;
                var cid = eg.ConcurrencyId;
                do
                    eg.CancelEdit();
                while (eg.EditLevel > 0);
                // An entry with the same Id is not added a second time, for example when the model
                // was already attached by the save; the view model is still added below.
                if ((Model as EvalGroup).Participations.Count(o => o.Id == p.Id) == 0)
                {
                    (Model as EvalGroup).Participations.RaiseListChangedEvents = true;
                    (Model as EvalGroup).Participations.AddItem(m.Model as Participation);
                }
                eg.ConcurrencyId = cid;
                eg.BeginEdit();
            }

            (Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>).Add(m);
            m.Parent = this;
            m.EvalGroups = EvalGroups;
            m.VerifyIfIsAncestor += HandleVerifyIfIsAncestor;
        }

        /// <summary>
        /// save false only detaches. A participation leaves the group's list through
        /// RemoveWithoutDeletion and its row is found by id and removed from the view; a group row
        /// is found by group id and removed. save true persists the removal. A participation is
        /// taken out of the list and the group is saved with DoSave, with DoCancel and a rethrow on
        /// failure. A group is deleted with EvalGroup.DeleteEvalGroup, and a failure to find its
        /// row is ignored.
        /// </summary>
        public void RemoveChild(EvalGroupMemberVM m, bool save = false)
        {
            if (Children != null)
            {
                if (!save)
                {
                    var p = m.Model as Participation;
                    if (p != null)
                    {
                        Participation preal = null;
                        try
                        {
                            preal = (Model as EvalGroup).Participations.FirstOrDefault(o => o.Id == p.Id);
                        }
                        catch
                        {
                        }
                        // The lookup above swallows any exception and leaves preal null, in which
                        // case the model list is left untouched.
                        if (preal != null)
                            (Model as EvalGroup).Participations.RemoveWithoutDeletion(preal);
                        EvalGroupMemberVM ev = (Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>).First(o => (o.Model is Participation) && ((o.Model as Participation).Id == preal.Id));
                        (Children as ListCollectionView).Remove(ev);
                    }
                    else
                    {
                        var eg = m.Model as EvalGroup;
                        EvalGroupMemberVM egv = (Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>).First(o => (o.Model is EvalGroup) && ((o.Model as EvalGroup).Id == eg.Id));
                        (Children as ListCollectionView).Remove(egv);
                    }
                }
                else // save true
                {
                    var p = m.Model as Participation;
                    if (p != null)
                    {
                        Participation preal = (Model as EvalGroup).Participations.FirstOrDefault(o => o.Id == p.Id);
                        if (preal != null)
                            (Model as EvalGroup).Participations.Remove(preal);
                        // In this branch the child view model is not removed from Children here;
                        // only the model list changes before the group is saved.
                        var _iswasexpanded = IsExpanded;
                        try
                        {
                            DoSave();
                        }
                        catch (Exception ex)
                        {
                            DoCancel();
                            throw ex;
                        }
                        IsExpanded = _iswasexpanded;
                    }
                    else
                    {
                        var eg = m.Model as EvalGroup;
                        if (eg != null)
                            EvalGroup.DeleteEvalGroup(eg);
                        try
                        {
                            EvalGroupMemberVM egv = (Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>).First(o => (o.Model is EvalGroup) && ((o.Model as EvalGroup).Id == eg.Id));
                            (Children as ListCollectionView).Remove(egv);
                        }
                        catch
                        {
                        }
                    }

                }
                OnPropertyChanged("Children");
            }
            try
            {
                // Unhooks this node from the child's ancestry event even when Children is null.
                m.VerifyIfIsAncestor -= HandleVerifyIfIsAncestor;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts four payload shapes, checked in this order: a multi-selection list view, one
        /// member of the administrative-unit tree, a unit list under ColParticipantsInUAMemberVM,
        /// and a single EvalGroupMemberVM. From a list, only rows with IsSelectedOnList are taken.
        /// Groups are dropped first, then participations, then non-users. There is no catch, so
        /// exceptions go to the caller. The finally block refreshes only when something moved, and
        /// always unlocks the window.
        /// </summary>
        public void HandleDrop(object argdata)
        {
            var atleastonemoved = false;
            int exists = 0;
            try
            {
                using (new WpfHourGlass())
                {
                    // nao pode modificar participantes do item raiz
                    if (MemberType != EvalGroupMemberType.EvalGroup)
                        return;

                    IDataObject data = argdata as IDataObject;

                    if (data == null)
                        return;

                    DragDropListCollectionView list = null;
                    EvalGroupMemberVM child = null;
                    ParticipantsInUAMemberVM ua = null;
                    List<EvalGroupMemberVM> importedegmlist = new List<EvalGroupMemberVM>();
                    List<NonUserParticipant> nonuserlist = new List<NonUserParticipant>();
                    List<User> userlist = new List<User>();
                    List<ParticipantsInUAMemberVM> ualist = new List<ParticipantsInUAMemberVM>();
                    List<EvalGroupMemberVM> egmgmembers = new List<EvalGroupMemberVM>();

                    // The assignment inside the condition both tests for the format and keeps the
                    // payload for the loop below.
                    if ((list = data.GetData(typeof(DragDropListCollectionView).ToString()) as DragDropListCollectionView) != null) // estao tentando mover um grupo de participantes em um evalgroup membro
                    {
                        foreach (EvalGroupMemberVM member in list)
                        {
                            if (member.IsSelectedOnList)
                            {
                                if (member.Model is Participation)
                                {
                                    Participation p = (member.Model as Participation);
                                    if (!string.IsNullOrEmpty(p.UserParticipantId))
                                        exists = ObjectIsAlreadyContained(p.UserParticipantId, UAMemberType.User);
                                    else
                                        exists = ObjectIsAlreadyContained(p.NonUserParticipantId, UAMemberType.NonUser);

                                    // For a duplicate, Yes skips just that row and No abandons the
                                    // whole drop before anything has been saved.
                                    if (exists > 0)
                                        if (MineRex.Util.MessageBox(string.Format("Já há uma participação com o item '{0}' - '{1}' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?", p.CustomerCode, member.MemberTitle), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                            MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) != MessageBoxResult.No)
                                            continue;
                                        else
                                            return;


                                    importedegmlist.Add(member);
                                }
                                else if (member.Model is NonUserParticipant)
                                {
                                    NonUserParticipant p = (member.Model as NonUserParticipant);
                                    exists = ObjectIsAlreadyContained(p.Id, UAMemberType.NonUser);
                                    if (exists > 0)
                                        if (MineRex.Util.MessageBox(string.Format("Já há uma participação com o item '{0}' - '{1}' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?", p.CustomerCode, member.MemberTitle), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                        MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) != MessageBoxResult.No)
                                            continue;
                                        else
                                            return;

                                    nonuserlist.Add(p);
                                }
                                else if (member.Model is EvalGroup)
                                {

                                    //verifica se o evalgroup q está sendo adicionado não é o proprio evalgroup
                                    if ((member.Model == Model) || DoVerifyIfIsAncestor(member))
                                        throw new InfoException(string.Format("O grupo '{0}' não pode ser movido para si mesmo ou um dos seus descendentes.", member.MemberTitle));

                                    egmgmembers.Add(member);
                                }
                            }
                        }

                        DropEvalGroups(egmgmembers);
                        DropParticipations(importedegmlist);
                        DropNonUsers(nonuserlist);
                        atleastonemoved = true;
                    }
                    else if ((ua = data.GetData(typeof(ParticipantsInUAMemberVM).ToString()) as ParticipantsInUAMemberVM) != null)//verifica se o foco esta em membro em usuario lista
                    {
                        if ((ua.Model is UnidadeAdministrativa))
                        {
                            ualist.Add(ua);
                            DropUAs(ualist);
                        }
                        else
                        {
                            // A single dragged user that is already in this group is refused with
                            // a message, without the Yes or No choice the list paths offer.
                            exists = ObjectIsAlreadyContained((ua.Model as User).Id, UAMemberType.User);
                            if (exists > 0)
                            {
                                Util.MessageBox(string.Format("Já há uma participação com o usuário '{0}' neste grupo. Ele não será adicionado.", ua.MemberTitle), MineRex.Util.App.Title,
                                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, MessageBoxResult.Cancel, MessageBoxOptions.None);
                                return;
                            }
                            userlist.Add(ua.Model as User);
                            DropUsers(userlist);
                        }
                        // The drop counts as a move only if a unit or user was queued; the
                        // refused-duplicate path returns before reaching this.
                        if (ualist.Count > 0 || userlist.Count > 0)
                            atleastonemoved = true;
                    }
                    else if ((list = data.GetData("ColParticipantsInUAMemberVM") as DragDropListCollectionView) != null)
                    {
                        foreach (ParticipantsInUAMemberVM itm in list)
                            if (itm.IsSelectedOnList)
                            {
                                if ((itm.Model is UnidadeAdministrativa))
                                {
                                    ualist.Add(itm);
                                }
                                else
                                {
                                    exists = ObjectIsAlreadyContained((itm.Model as User).Id, UAMemberType.User);
                                    if (exists > 0)
                                        if (MineRex.Util.MessageBox(string.Format("Já há uma participação com o usuário '{0}' - '{1}' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?", (itm.Model as User).CustomerCode, itm.MemberTitle), MineRex.Util.App.Title, MessageBoxButton.YesNo,
                                            MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) != MessageBoxResult.No)
                                            continue;
                                        else
                                            return;
                                    userlist.Add(itm.Model as User);
                                }
                            }
                        DropUAs(ualist);
                        DropUsers(userlist);
                        atleastonemoved = true;
                    }
                    else if ((child = data.GetData(typeof(EvalGroupMemberVM).ToString()) as EvalGroupMemberVM) != null)//verifica se o foco esta em membro em grupo lista
                    {
                        // A single dragged group gets the same self and descendant check as a
                        // group inside a multi-selection.
                        if (child.Model is EvalGroup)
                        {
                            if ((child.Model == Model) || DoVerifyIfIsAncestor(child)) // verifica se nao esta tentando copiar ele mesmo
                                throw new InfoException(string.Format("O grupo '{0}' não pode ser movido para si mesmo ou um dos seus descendentes.", child.MemberTitle));

                            egmgmembers.Add(child);
                            DropEvalGroups(egmgmembers);
                        }
                        else if (child.Model is NonUserParticipant)
                        {
                            exists = ObjectIsAlreadyContained((child.Model as NonUserParticipant).Id, UAMemberType.NonUser);
                            if (exists > 0)
                            {
                                Util.MessageBox(string.Format("Já há uma participação com o item '{0}' - '{1}' neste grupo. Ele não será adicionado.", (child.Model as NonUserParticipant).CustomerCode, child.MemberTitle),
                                    MineRex.Util.App.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, MessageBoxResult.Cancel, MessageBoxOptions.None);
                                return;
                            }

                            nonuserlist.Add(child.Model as NonUserParticipant);
                            DropNonUsers(nonuserlist);

                        }
                        else if (child.Model is Participation)
                        {
                            Participation p = child.Model as Participation;
                            if (!string.IsNullOrEmpty(p.UserParticipantId))
                                exists = ObjectIsAlreadyContained(p.UserParticipantId, UAMemberType.User);
                            else
                                exists = ObjectIsAlreadyContained(p.NonUserParticipantId, UAMemberType.NonUser);

                            if (exists > 0)
                            {
                                Util.MessageBox(string.Format("Já há uma participação com o item '{0}' - '{1}' neste grupo. Ele não será adicionado.", p.CustomerCode, child.MemberTitle), MineRex.Util.App.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, MessageBoxResult.Cancel, MessageBoxOptions.None);
                                return;
                            }
                            importedegmlist.Add(child);
                            DropParticipations(importedegmlist);
                        }
                        atleastonemoved = true;
                    }
                    // Every handled branch has finished here; the return sends control straight to
                    // the finally block.
                    return;
                }
            }
            finally
            {
                if (atleastonemoved)
                {
                    EvalGroups.EvalUpdateNeeded = true;
                    ShowDroppedItems();
                    ReorderChildren();
                    EvalGroups.Warnings = Warning.GetAllWarnings(EvalGroups, EvalGroups.AllEvalGroups);
                }
                EvalGroups.Parent.RaiseUnlockWindowUpdate();
            }
        }

        /// <summary>
        /// The first pass sets each group's ParentGroupId to this group's id, or to an empty string
        /// at the root, recording previous values at the same index as list. The groups are then
        /// saved as a batch, and any failure restores every recorded parent and rethrows. Only
        /// after a successful save are the view models moved from their old parents to this node,
        /// which is then re-sorted, selected and expanded.
        /// </summary>
        private void DropEvalGroups(List<EvalGroupMemberVM> list)
        {
            if (list.Count == 0)
                return;

            var previousEvalgroupParentid = new List<string>();

            using (new WpfHourGlass())
            {
                try
                {
                    foreach ( var ev in list )
                    {
                        var targetmodel = ev.Model as EvalGroup;
                        // sava o pai anterior do eg
                        previousEvalgroupParentid.Add(targetmodel.ParentGroupId);
                        if (!IsRoot)
                            // seta o novo pai
                            targetmodel.ParentGroupId = (Model as EvalGroup).Id;
                        else
                            // zera o ParentGroupId
                            targetmodel.ParentGroupId = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    //restaura os paiz anteriores
                    for (int i = 0; i < previousEvalgroupParentid.Count; i++)
                        (list[i].Model as EvalGroup).ParentGroupId = previousEvalgroupParentid[i];
                    throw ex;
                }
            }

            try
            {
                // salvar no banco de dados
                cmdUpdateMultipleEvalGroups.Execute((from uad in list select uad.Model as EvalGroup).ToList());
            }
            catch (Exception ex)
            {
                //restaura os paiz anteriores
                for (int i = 0; i < previousEvalgroupParentid.Count; i++)
                    (list[i].Model as EvalGroup).ParentGroupId = previousEvalgroupParentid[i];
                throw ex;
            }

            foreach (EvalGroupMemberVM dragged in list)
            {
                dragged.Parent.RemoveChild(dragged);
                AddChild(dragged);
            }

            ReorderChildren();
            IsSelected = true;
            IsExpanded = true;

            // Asks WPF to re-run every CanExecute, since moved items change which commands apply.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Same save-then-move pattern as DropEvalGroups, applied to each participation's
        /// EvalGroupId. Participations cannot be dropped on the root. Previous ids are kept at the
        /// same index as list for rollback.
        /// </summary>
        private void DropParticipations(List<EvalGroupMemberVM> list)
        {
            if (list.Count == 0)
                return;

            if (IsRoot)
                throw new InfoException("Participantes não podem ser movidos para o item raiz.");

            var previousEvalgroupid = new List<string>();

            using (new WpfHourGlass())
            {
                try
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var p = list[i].Model as Participation;
                        // sava o id do evalgroup pai anterior do eh
                        previousEvalgroupid.Add(p.EvalGroupId);
                        // seta o novo id do evalgroup pai
                        p.EvalGroupId = (Model as EvalGroup).Id;
                    }
                }
                catch (Exception ex)
                {
                    //restaura os ids anteriores
                    for (int i = 0; i < previousEvalgroupid.Count; i++)
                        (list[i].Model as Participation).EvalGroupId = previousEvalgroupid[i];
                    throw ex;
                }
            }

            try
            {
                // salvar no banco de dados
                cmdUpdateMultipleParticipations.Execute((from uad in list select uad.Model as Participation).ToList());
            }
            catch (Exception ex)
            {
                //restaura os ids anteriores
                for (int i = 0; i < previousEvalgroupid.Count; i++)
                    (list[i].Model as Participation).EvalGroupId = previousEvalgroupid[i];
                throw ex;
            }

            foreach (EvalGroupMemberVM dragged in list)
            {
                dragged.Parent.RemoveChild(dragged);
                AddChild(dragged);
            }

            ReorderChildren();
            IsSelected = true;
            IsExpanded = true;

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Turns dropped users into participations of this group, created as evaluated with
        /// self-evaluation copied from the group. Users already present, matched by
        /// UserParticipantId against this node's participation rows, are filtered out silently.
        /// Example: dropping U1 and U2 while U1 is already in the group creates only U2's
        /// participation. The batch is saved before any view model is added, so a failed save adds
        /// nothing.
        /// </summary>
        private void DropUsers(List<User> srclist)
        {
            if (srclist.Count == 0)
                return;

            if (IsRoot)
                throw new InfoException("Usuários não podem ser movidos para o item raiz.");

            var npd = Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>;
            var repet = from nu in srclist
                        join e in npd.Where(x => x.MemberType == EvalGroupMemberType.Participation).Select(x => x.Model)
                        on nu.Id equals (e as Participation).UserParticipantId
                        select nu;

            List<User> notrepetindolist;
            // A non-zero count only means at least one dropped user matched; in that case every
            // matched user is removed from the list.
            if (repet.Count(o => o != null) > 0)
                notrepetindolist = srclist.Where(e => !(repet.Contains(e))).ToList();
            else
                notrepetindolist = srclist;

            List<EvalGroupMemberVM> tmpegmdrop = new List<EvalGroupMemberVM>();
            using (new WpfHourGlass())
            {
                var egm = Model as EvalGroup;
                for (int i = 0; i < notrepetindolist.Count; i++)
                {
                    var ucd = notrepetindolist[i];
                    var p = Participation.NewParticipation((Model as EvalGroup).Id);
                    p.CustomerCode = ucd.CustomerCode;
                    p.AllowAutoeval = egm.AllowAutoeval;
                    p.IsEvaluated = true;
                    p.ImageBytes = ucd.ImageBytes;
                    p.Name = ucd.Name;
                    p.UserParticipantId = ucd.Id;
                    EvalGroupMemberVM childegm = new EvalGroupMemberVM(EvalGroups, p, this, false);
                    tmpegmdrop.Add(childegm);
                }
            }

            cmdUpdateMultipleParticipations.Execute((from egm in tmpegmdrop select egm.Model as Participation).ToList());

            foreach (EvalGroupMemberVM dragged in tmpegmdrop)
            {
                AddChild(dragged);
            }

            ReorderChildren();
            IsSelected = true;
            IsExpanded = true;

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Each unit becomes a subgroup tree through PasteUAInTree. A unit whose name matches an
        /// existing subgroup throws an InfoException and stops the loop; units pasted before it
        /// stay saved. With an empty list the node is still re-sorted, selected and expanded.
        /// </summary>
        private void DropUAs(List<ParticipantsInUAMemberVM> list)
        {
            using (new WpfHourGlass())
            {
                for (int i = 0; i < list.Count; i++)
                {
                    ParticipantsInUAMemberVM uad = list[i];
                    var jaexistecomesternome = ObjectIsAlreadyContained((uad.Model as UnidadeAdministrativa).Nome, UAMemberType.UA);
                    if (jaexistecomesternome > 0)
                        throw new InfoException(string.Format("Já existe um subgrupo com o mesmo nome da unidade administrativa '{0}' neste grupo de avaliação.", (uad.Model as UnidadeAdministrativa).Nome));
                    PasteUAInTree(this, uad);
                }
            }

            ReorderChildren();
            IsSelected = true;
            IsExpanded = true;

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Same filter, build, save and add sequence as DropUsers, for non-users matched by
        /// NonUserParticipantId. The new participations have self-evaluation off and copy the
        /// non-user's code, name, description and image.
        /// </summary>
        private void DropNonUsers(List<NonUserParticipant> srclist)
        {
            if (srclist.Count == 0)
                return;

            #region join
            if (IsRoot)
                throw new InfoException("Participantes não podem ser movidos para o item raiz.");

            var npd = Children.SourceCollection as ObservableCollection<EvalGroupMemberVM>;
            var repet = from nu in srclist
                        join e in npd.Where(x => x.MemberType == EvalGroupMemberType.Participation).Select(x => x.Model)
                        on nu.Id equals (e as Participation).NonUserParticipantId
                        select nu;

            List<NonUserParticipant> notrepetindolist;
            if (repet.Count(o => o != null) > 0)
                notrepetindolist = srclist.Where(e => !(repet.Contains(e))).ToList();
            else
                notrepetindolist = srclist;
            #endregion

            List<EvalGroupMemberVM> tmpegmdrop = new List<EvalGroupMemberVM>();
            using (new WpfHourGlass())
            {
                for (int i = 0; i < notrepetindolist.Count; i++)
                {
                    var nu = notrepetindolist[i];

                    var p = Participation.NewParticipation((Model as EvalGroup).Id);
                    p.AllowAutoeval = false;
                    p.CustomerCode = nu.CustomerCode;
                    p.Name = nu.Name;
                    p.NonUserParticipantId = nu.Id;
                    p.Description = nu.Description;
                    p.ImageBytes = nu.ImageBytes;
                    EvalGroupMemberVM childegm = new EvalGroupMemberVM(EvalGroups, p, this, false);
                    tmpegmdrop.Add(childegm);
                }
            }

            cmdUpdateMultipleParticipations.Execute((from egm in tmpegmdrop select egm.Model as Participation).ToList());

            foreach (EvalGroupMemberVM dragged in tmpegmdrop)
            {
                AddChild(dragged);
            }

            ReorderChildren();
            IsSelected = true;
            IsExpanded = true;

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Expands and selects the drop target so the moved items are visible, then re-queries
        /// command availability.
        /// </summary>
        private void ShowDroppedItems()
        {
            IsExpanded = true;
            IsSelected = true;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Only chooses the cursor effect. A list view that is this node's own Children gets None,
        /// since its items are already here. A single member that is neither the root nor this
        /// node, a unit-tree member, or a unit list gets Move; anything else gets None. The
        /// target's own type is not checked here; HandleDrop returns early on non-group targets.
        /// </summary>
        public void HandleDragEnter(object argdata, out DragDropEffectsVM effect)
        {
            IDataObject data = argdata as IDataObject;
            if (data == null)
            {
                effect = DragDropEffectsVM.None;
                return;
            }

            //verifica se o fonte pode soltar usuarios nesse target
            DragDropListCollectionView lst = data.GetData(typeof(DragDropListCollectionView).ToString()) as DragDropListCollectionView;
            if (lst != null)
            {
                if (lst == Children)//nao pode pertencer ao mesmo grupo
                    effect = DragDropEffectsVM.None;
                else
                    effect = DragDropEffectsVM.Move;
                return;
            }

            //no grid lateral ou na treeview, verifica se o fonte pode soltar este item nesse target
            EvalGroupMemberVM egvm = data.GetData(typeof(EvalGroupMemberVM).ToString()) as EvalGroupMemberVM;
            // Casting to object makes the null test a plain reference comparison.
            if (((object)egvm != null) && (!egvm.IsRoot) && (egvm != this))
            {
                effect = DragDropEffectsVM.Move;
                return;
            }

            if (((object)(data.GetData(typeof(ParticipantsInUAMemberVM).ToString())) as ParticipantsInUAMemberVM) != null)
            {
                effect = DragDropEffectsVM.Move;
                return;
            }
            if ((lst = data.GetData("ColParticipantsInUAMemberVM") as DragDropListCollectionView) != null)
            {
                effect = DragDropEffectsVM.Move;
                return;
            }

            effect = DragDropEffectsVM.None;
        }

        /// <summary>
        /// Builds the drag payload from the focused panel; the root cannot be dragged. In the
        /// member and non-user lists, more than one selected row sends the whole list view, and
        /// HandleDrop then picks the rows with IsSelectedOnList. Example: three selected rows send
        /// the list, while a single selected row sends just this view model. The unit tree sends
        /// its selected item unless that item is missing or is the root.
        /// </summary>
        public void HandleMouseMove(out object data, out DragDropEffectsVM effect)
        {
            if (!IsRoot)
                effect = DragDropEffectsVM.Move;
            else
            {
                effect = DragDropEffectsVM.None;
                data = null;
                return;
            }

            if ((Model is User) && (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.UsersList)))
            {
                data = new DataObject(typeof(DragDropListCollectionView).ToString(), ParticipantSource.Users);
            }
            // membros do primeiro datagrid de UA
            else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
                var samember = EvalGroups.ParticipantsInUATree.SelectedTreeItem;
                if ((samember == null) || (samember.IsRoot))
                {
                    data = null;
                    return;
                }
                data = new DataObject(typeof(ParticipantsInUAMemberVM).ToString(), (ParticipantsInUAMemberVM)samember);
            }
            // membros de segundo datagrid de UA
            else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.MembersList))
            {
                if ((Parent.Children.SourceCollection as IEnumerable<EvalGroupMemberVM>).Count(o => o.IsSelectedOnList) > 1)
                    data = new DataObject(typeof(DragDropListCollectionView).ToString(), Parent.Children);
                else
                    data = new DataObject(typeof(EvalGroupMemberVM).ToString(), (EvalGroupMemberVM)this);
            }
            else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.NonUserParticipantList))
            {
                if (((ParticipantSource.NonUsers as CollectionView).SourceCollection as IEnumerable<EvalGroupMemberVM>).Count(o => o.IsSelectedOnList) > 1)
                    data = new DataObject(typeof(DragDropListCollectionView).ToString(), ParticipantSource.NonUsers);
                else
                    data = new DataObject(typeof(EvalGroupMemberVM).ToString(), (EvalGroupMemberVM)this);
            }
            else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
            {
                if ((Parent.Children.SourceCollection as IEnumerable<EvalGroupMemberVM>).Count(o => o.IsSelectedOnList) > 1)
                    data = new DataObject(typeof(DragDropListCollectionView).ToString(), Parent.Children);
                else
                    data = new DataObject(typeof(EvalGroupMemberVM).ToString(), (EvalGroupMemberVM)this);
            }
            else if (EvalGroups.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree))
            {
                data = new DataObject(typeof(EvalGroupMemberVM).ToString(), (EvalGroupMemberVM)this);
            }
            else
            {
                data = null;
                effect = DragDropEffectsVM.None;
            }
        }

        #endregion

        /// <summary>
        /// Shows errors raised through the base view model's ErrorOccurred event.
        /// </summary>
        void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
        {
            MineRex.Util.ShowEventHandlerError(e.Error);
        }
        /// <summary>
        /// A NonUser id is looked up in the flat non-user list, wherever this search starts. Any
        /// other id is searched depth-first: this node, then each loaded child in turn, returning
        /// the first match. The walk reads m_Children, so subtrees still behind the placeholder are
        /// neither loaded nor searched. The placeholder itself matches nothing because its Model is
        /// null, and the root never matches itself.
        /// </summary>
        public EvalGroupMemberVM FindMember(string Id, EvalGroupMemberType mtype)
        {
            if (mtype == EvalGroupMemberType.NonUser)
                return ((ParticipantSource.NonUsers as CollectionView).SourceCollection as IEnumerable<EvalGroupMemberVM>).FirstOrDefault(o => (o.Model as NonUserParticipant).Id == Id);
            if (!IsRoot && MemberType == mtype)
            {
                if (mtype == EvalGroupMemberType.Participation)
                {
                    if (Model != null && (Model as Participation).Id == Id)
                        return this;
                }
                else if (mtype == EvalGroupMemberType.EvalGroup)
                {
                    if (Model != null && (Model as EvalGroup).Id == Id)
                        return this;
                }
                else
                    return null;
            }
            // Recursion stops at leaves, whose children view is empty, and the first non-null
            // result from any child is returned without searching further siblings.
            if (m_Children != null)
                foreach (var item in m_Children)
                {
                    EvalGroupMemberVM mem = (item as EvalGroupMemberVM).FindMember(Id, mtype);
                    if (mem != null)
                        return mem;
                }
            return null;
        }

    }

}

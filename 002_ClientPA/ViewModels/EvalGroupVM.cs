/*
 * Backs the editor tab for one evaluation group. It rebuilds the group's denied AVF list from the
 * selections made on the main evaluation. It also offers sorted drag-and-drop views over the
 * parent editor's user and non-user lists, and turns copy/paste, drag-drop and the add command
 * into new Participation items on the model. Every path that adds or removes participations nulls
 * the cached, sorted ParticipationsVM list and raises its change notice so the grid rebuilds it.
 * The constructor does its reconciliation, view setup and bindings before MarkMeClean, so none of
 * that counts as a user edit. Cancel detaches the PropertyChanged handlers that the constructor
 * and OnModelChanged attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using ClientPA.Behaviours;
using MineRex;
using MineRex.Commands;
using MineRex.Interactions;
using MineRex.ViewModels;
using Csla.Wpf;

namespace ClientPA.ViewModels {
    /// <summary>Define o ViewModel de edição de um grupo de avaliação.</summary> 
    public class EvalGroupVM : MyCSLAViewModel<EvalGroup>, IFocusedObject, IDragDropViewModel, ISetCommandbindings, IParticipantSource {

        #region Declarations

        /// <summary>
        /// Cache of the model's participations sorted by Name and then CustomerCode. Null means
        /// stale, and the ParticipationsVM getter rebuilds it on the next read. It is a detached
        /// list, so items added to Model.Participations do not show up here until the cache is
        /// nulled again.
        /// </summary>
        private List<Participation> m_ParticipationsVM = null;
        /// <summary>Command that handles a copy operation.</summary> 
        private RoutedCommand commandCopy = null;
        /// <summary>Command that handles a paste operation.</summary> 
        private RoutedCommand commandPaste = null;
        /// <summary>Command that handles a mark participation as evaluated action.</summary> 
        private RelayCommand commandMarkAsEvaluated = null;
        /// <summary>Command that handles a mark participation as auxiliary evaluator action.</summary> 
        private RelayCommand commandMarkAsAuxEvaluator = null;
        /// <summary>Command that handles a mark participation as evaluator action.</summary> 
        private RelayCommand commandMarkAsEvaluator = null;
        /// <summary>Command that handles a change AllowAutoeval operation.</summary> 
        private RelayCommand commandAllowAutoevaluation = null;
        /// <summary>Command bindings of this instance.</summary> 
        private CommandBindingCollection m_CommandBindings = null;
        /// <summary>Key bindings of this instance.</summary> 
        private InputBindingCollection m_InputBindings = null;
        /// <summary>The object which is focused now in the interface.</summary> 
        private Object m_FocusedObject = UAFocusedObjectType.None;
        /// <summary>It indicates whether the user closes the window.</summary> 
        private Boolean m_Closing = false;

        #endregion

        #region Constructors

        /// <summary>Inicializa uma nova instância desta classe.</summary> 
        public EvalGroupVM(EvalGroup model, EVALGroupsEditorVM parent) : base() {
            // Necessário para formulários com tabs
            this.Parent = parent;

            // Setting Model runs the OnModelChanged override further down, which subscribes
            // HandlePropertyChaged to this group. From then on, changes to the group's
            // AllowAutoeval re-raise AllowSelfEvaluation.
            this.Model = model;

            // Os itens denegados são "clonados" na entidade principal.
            // Então serão feitas as comparações para se remover ou adicionar os itens associados.
            // A idéia desta abordagem é evitar criar referências da aba corrente que está sendo aberta para os itens da avaliação principal e correr o risco da mesma
            // ser erroneamente alterada.
            var olcDeniedAVFs = Parent.Parent.Model.DeniedAVFs.Clone();
            // The group's own denied entries are worked on through a second clone, and that
            // working list becomes the source of the rebuilt, sorted collection below.
            var olcDeniedAVFsAux = this.Model.DeniedAVFs.Clone();
            // Each entry of the main evaluation is matched by AVFId, and its IsSelected flag
            // decides whether the group must hold a match. Example: main has A selected and B
            // unselected, and the group has B and C. Afterwards the group holds A (new) and C, and
            // B is gone. Entries found only in the group, like C, are never visited and stay as
            // they were.
            foreach (DeniedAVF dfAVFMain in olcDeniedAVFs) {
                // Iremos buscar o AVF no objeto...
                var dfAVF = (from o in olcDeniedAVFsAux
                             where o.AVFId == dfAVFMain.AVFId
                             select o).FirstOrDefault();

                // Selected in the main evaluation means the AVF must appear in this group's denied
                // list.
                if (dfAVFMain.IsSelected) {                        // Se o usuário quer que um item seja denegado para o grupo de avaliação...
                    if (dfAVF == null) {                           // Se ele não existe em um grupo de avaliação
                        // A missing entry is cloned from the main one, given a fresh 32-character
                        // hex Id (a Guid with its hyphens stripped) so it does not reuse the main
                        // entry's Id, and flagged EvalGroupDenied before being added to the
                        // working list.
                        dfAVF = dfAVFMain.Clone();                // Iremos incluí-lo.
                        dfAVF.Id = System.Guid.NewGuid().ToString().Replace("-", "");
                        dfAVF.EvalGroupDenied = true;
                        olcDeniedAVFsAux.Add(dfAVF);
                    } else {
                        // An entry the group already has keeps its own Id and flags. Only its
                        // meaning and description are refreshed, so the labels follow edits made
                        // on the main evaluation.
                        dfAVF.AVFMeaning = dfAVFMain.AVFMeaning;
                        dfAVF.AVFDescription = dfAVFMain.AVFDescription;
                    }
                } else {
                    // Unselected in the main evaluation: the group's matching entry, if any, is
                    // taken out of the working list through RemoveWithoutDeletion.
                    if (dfAVF != null) {     // Se ele existe...
                        olcDeniedAVFsAux.RemoveWithoutDeletion( dfAVF);
                    }
                }
            }

            // Ordering by AVFDescription gives the tab an alphabetical list. The query is lazy and
            // is only enumerated by the fill loop below.
            var olcOrdered = (from o in olcDeniedAVFsAux
                              orderby o.AVFDescription
                              select o);

            // A new, empty collection replaces the model's list and is filled in sorted order, so
            // anything bound to DeniedAVFs sees the reconciled entries sorted by description.
            this.Model.DeniedAVFs = colDeniedAVF.NewcolDeniedAVF();
            foreach (var obj in olcOrdered) {
                this.Model.DeniedAVFs.AddItem(obj);
            }

            // The view wraps the parent editor's ObservableCollection, so the member objects and
            // their selection flags are the same instances the parent holds. HandleMouseMove is
            // handed to the view as the callback that starts a drag from it.
            this.Users = new DragDropListCollectionView((this.Parent.Users.SourceCollection as ObservableCollection<ParticipantsInUAMemberVM>), null, null, this.HandleMouseMove);
            // Any sort inherited from the view setup is cleared before the single ascending sort
            // on MemberTitle is added.
            Users.SortDescriptions.Clear();
            Users.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));
            // Selection flags are reset because the items are shared with the parent. Without
            // this, items ticked elsewhere would be copied, dragged or added from this tab.
            foreach (object obj in this.Users) {
                ((ParticipantsInUAMemberVM)obj).IsSelectedOnList = false;
            }

            // Same setup for the non-user list: it wraps the parent's source collection, sorts by
            // MemberTitle and starts drags through HandleMouseMove.
            this.NonUsers = new DragDropListCollectionView((this.Parent.NonUsers.SourceCollection as ObservableCollection<EvalGroupMemberVM>), null, null, this.HandleMouseMove);
            NonUsers.SortDescriptions.Clear();
            NonUsers.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));
            // Clears the shared non-user tick flags for the same reason as the user list above.
            foreach (object obj in this.NonUsers) {
                ((EvalGroupMemberVM)obj).IsSelectedOnList = false;
            }

            // Additions and deletions on the participations list, from any caller, schedule a
            // rebuild of the ParticipationsVM cache through Participations_ListChanged.
            this.Model.Participations.ListChanged += this.Participations_ListChanged;


            // Commands
            this.commandSave = new RelayCommand(this.CommandSave_Executed, this.CanExecute_CommandSave);
            this.commandCancel = new RelayCommand(this.CommandCancel_Executed, this.CanExecute_CommandCancel);
            this.commandAddParticipants = new RelayCommand(this.CommandAddParticipants_Executed, this.CanExecute_CommandAddParticipants);
            // The delete relay command forwards to the routed delete handler with null arguments,
            // so the button and the Delete key run the same removal code.
            this.commandDeleteParticipations = new RelayCommand(this.DeleteParticipations_Executed, this.DeleteParticipationsCanExecute);
            // Of these relay commands, only save and allow-autoevaluation have can-execute checks
            // that can return false. Allow-autoevaluation's check also needs the Participation
            // passed as the command parameter.
            this.commandAllowAutoevaluation = new RelayCommand(this.CommandAllowAutoevaluation_Executed, this.CanExecute_CommandAllowAutoevaluation);
            this.commandMarkAsEvaluator = new RelayCommand(this.CommandMarkAsEvaluator_Executed, this.CanExecute_CommandMarkAsEvaluator);
            this.commandMarkAsAuxEvaluator = new RelayCommand(this.CommandMarkAsAuxEvaluator_Executed, this.CanExecute_CommandMarkAsAuxEvaluator);
            this.commandMarkAsEvaluated = new RelayCommand(this.CommandMarkAsEvaluated_Executed, this.CanExecute_CommandMarkAsEvaluated);

            // Errors reported by the CSLA base view model through ErrorOccurred go to the same
            // error display the command handlers use.
            this.ErrorOccurred += ErrorOcurredHandler;
            // Subscribing to the top-level evaluation model lets AllowSelfEvaluation re-notify
            // when the evaluation-wide flag changes. The cancel command removes this subscription.
            Parent.Parent.Model.PropertyChanged += this.HandlePropertyChaged;

            // Creates the routed command and key bindings for copy, paste and delete. The view
            // model exposes them through its CommandBindings and InputBindings properties.
            RegisterCommandBindings();
            
            // Marked clean last, after the denied-AVF rebuild above has changed the model. This
            // way IsDirty reflects only the user's edits, save starts disabled, and cancel does
            // not prompt on an untouched tab.
            Model.MarkMeClean();
        }
        
        #endregion

        #region Properties

        /// <summary>FEITO PARA O DATAGRID. Participantes deste gropo.</summary> 
        public List<Participation> ParticipationsVM {
            get {
                if (m_ParticipationsVM == null) {
                    // Built on the first read after a refresh. Sorting by Name and then
                    // CustomerCode means two participants with the same name are ordered by code.
                    // ToList takes a snapshot, so the grid gets a fixed list rather than a live
                    // query.
                    m_ParticipationsVM = (from pt in Model.Participations orderby pt.Name, pt.CustomerCode select pt).ToList();
                }
                return m_ParticipationsVM;
            }
        }

        private void Participations_ListChanged(object sender, System.ComponentModel.ListChangedEventArgs e) {
            // Only additions and deletions trigger a refresh. Edits to properties of an existing
            // item do not change membership, so they leave the cached list alone.
            if ((e.ListChangedType == System.ComponentModel.ListChangedType.ItemAdded)
                    || (e.ListChangedType == System.ComponentModel.ListChangedType.ItemDeleted)) {

                // The refresh is queued at ApplicationIdle instead of running inline, so it runs
                // after the current work, such as a loop of AddItem calls, has finished. Each
                // event queues its own refresh. The single-element object array supplies the one
                // argument of the Action<object>.
                Dispatcher.BeginInvoke(new Action<object>((o) => {
                    this.RefreshParticipationsVM();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { null });
            }
        }

        private void RefreshParticipationsVM() {
            // Nulling the cache and then raising the change notice is the refresh protocol. The
            // binding rereads ParticipationsVM, whose getter rebuilds the sorted list from the
            // model.
            m_ParticipationsVM = null;

            this.OnPropertyChanged("ParticipationsVM");
        }

        public Boolean AllowSelfEvaluation {
            get {
                // True only when both the evaluation as a whole and this group allow it. Example:
                // the evaluation allows it but the group's AllowAutoeval is false, so the result
                // is false. HandlePropertyChaged re-raises this property when either flag changes.
                return Parent.Parent.Model.AllowSelfEvaluation && Model.AllowAutoeval;
            }
        }

        /// <summary>Gets the command that handles a copy operation.</summary> 
        public RoutedCommand CommandCopy {
            get { return commandCopy; }
        }
        /// <summary>Gets the command that handles a paste operation.</summary> 
        public RoutedCommand CommandPaste {
            get { return commandPaste; }
        }

        /// <summary>Gets the command that marks a participation as evaluated.</summary> 
        public RelayCommand CommandMarkAsEvaluated {
            get { return commandMarkAsEvaluated; }
        }

        /// <summary>Gets the command that marks a participation as auxiliary evaluator.</summary> 
        public RelayCommand CommandMarkAsAuxEvaluator {
            get { return commandMarkAsAuxEvaluator; }
        }
        /// <summary>Gets the command that marks a participation as evaluator.</summary> 
        public RelayCommand CommandMarkAsEvaluator {
            get { return commandMarkAsEvaluator; }
        }

        /// <summary>Gets the command that handles a change AllowAutoeval operation.</summary> 
        public RelayCommand CommandAllowAutoevaluation {
            get { return commandAllowAutoevaluation; }
        }

        /// <summary>Gets or sets command bindings of this instance.</summary> 
        public CommandBindingCollection CommandBindings {
            get {
                return m_CommandBindings;
            }
            set {
                if (m_CommandBindings != value) {
                    m_CommandBindings = value;
                    OnPropertyChanged("CommandBindings");
                }
            }
        }

        /// <summary>Gets or sets if the key control is pressed.</summary> 
        public Boolean ControlKeyPressed { get; set; }

        /// <summary>Gets or sets key bindings of this instance.</summary> 
        public InputBindingCollection InputBindings {
            get {
                return m_InputBindings;
            }
            set {
                if (m_InputBindings != value) {
                    m_InputBindings = value;
                    OnPropertyChanged("InputBindings");
                }
            }
        }

        /// <summary>Gets or sets the object which is focused now on the screen.</summary> 
        public Object FocusedObject {
            get {
                return m_FocusedObject;
            }
            set {
                // Holds a UAFocusedObjectType value. Copy, paste and drag decisions all call
                // Equals on it, so it starts as None rather than null, which keeps those calls
                // from dereferencing null.
                if (m_FocusedObject != value) {
                    m_FocusedObject = value;
                    OnPropertyChanged("FocusedObject");
                }
            }
        }

        /// <summary>Gets or sets whether the user closes the window.</summary> 
        public Boolean Closing {
            get {
                return m_Closing;
            }
            set {
                // Set to true by the cancel command while it notifies the parent, and reset to
                // false in that command's finally block.
                if (m_Closing != value) {
                    m_Closing = value;
                    OnPropertyChanged("Closing");
                }
            }
        }

        /// <summary>Gets the command that handles a delete operation on participations.</summary> 
        public RelayCommand CommandDeleteParticipations {
            get { return commandDeleteParticipations; }
        }

        /// <summary>Gets the command that handles an add participants operation.</summary> 
        public RelayCommand CommandAddParticipants {
            get { return commandAddParticipants; }
        }

        /// <summary>Gets the command that handles the cancel operation.</summary> 
        public RelayCommand CommandCancel {
            get { return commandCancel; }
        }

        /// <summary>Gets the command that handles the save operation.</summary> 
        public RelayCommand CommandSave {
            get { return commandSave; }
        }

        /// <summary>Gets or sets a reference to this instance'es parent.</summary> 
        public EVALGroupsEditorVM Parent {
            get { return m_Parent; }
            set {
                if (m_Parent != value) { m_Parent = value; OnPropertyChanged("Parent"); }
            }
        }

        /// <summary>Gets or sets the users list.</summary> 
        public DragDropListCollectionView Users {
            get { return m_Users; }
            set {
                if (m_Users != value) { m_Users = value; OnPropertyChanged("Users"); }
            }
        }

        /// <summary>Gets or sets the non users list.</summary> 
        public DragDropListCollectionView NonUsers {
            get { return m_NonUsers; }
            set {
                if (m_NonUsers != value) { m_NonUsers = value; OnPropertyChanged("NonUsers"); }
            }
        }

        #endregion

        #region Methods

        #region Command copy management

        /// <summary>Method that specifies if the copy command can be executed.</summary> 
        private void CanExecute_CommandCopy(Object sender, CanExecuteRoutedEventArgs e) {
            // Copy is enabled only when the focused list's current item is also ticked. Other
            // ticked items matter only at execution time, when every ticked item in that list is
            // copied.
            if (FocusedObject.Equals(UAFocusedObjectType.UsersList)) {
                if ((Users.CurrentItem != null) && ((ParticipantsInUAMemberVM)(Users.CurrentItem)).IsSelectedOnList) {
                    e.CanExecute = true;
                } else {
                    e.CanExecute = false;
                }
            } else if (FocusedObject.Equals(UAFocusedObjectType.NonUserParticipantList)) {
                if ((NonUsers.CurrentItem != null) && ((EvalGroupMemberVM)(NonUsers.CurrentItem)).IsSelectedOnList) {
                    e.CanExecute = true;
                } else {
                    e.CanExecute = false;
                }
            } else {
                e.CanExecute = false;
            }
        }

        /// <summary>Method that handles the copy action.</summary> 
        private void Executed_CommandCopy(Object sender, ExecutedRoutedEventArgs e) {
            try {
                // Cleared first so an earlier copy does not linger. When neither member list has
                // focus, the method returns after this clear and leaves the clipboard empty.
                System.Windows.Clipboard.Clear();

                DataObject dataObject = null;
                if (FocusedObject.Equals(UAFocusedObjectType.UsersList)) {
                    // Only ids and a member type go onto the clipboard, not the view models
                    // themselves. Paste looks each id up again against the lists of this form.
                    var olc = new List<UAMemberData>();
                    // Every ticked user in the view is copied, not only the current item.
                    foreach (ParticipantsInUAMemberVM obj in Users) {
                        if (obj.IsSelectedOnList) {
                            var usr = obj.Model as User;
                            olc.Add(new UAMemberData(usr.Id, UAMemberType.User));
                        }
                    }

                    // "CopyUsers" is the custom format name the paste handler checks first.
                    // Copying from the non-user list uses "CopyEvalGroupMemberVM" instead.
                    dataObject = new DataObject("CopyUsers", olc);
                } else if (FocusedObject.Equals(UAFocusedObjectType.NonUserParticipantList)) {
                    var olc = new List<EvalGroupMemberData>();
                    foreach (EvalGroupMemberVM obj in NonUsers) {
                        if (obj.IsSelectedOnList) {
                            // Non-user entries carry the NonUserParticipant Id tagged as
                            // EvalGroupMemberType.NonUser.
                            olc.Add(new EvalGroupMemberData((obj.Model as NonUserParticipant).Id, EvalGroupMemberType.NonUser));
                        }
                    }

                    dataObject = new DataObject("CopyEvalGroupMemberVM", olc);
                } else {
                    return;
                }

                // The DataObject is placed on the system clipboard, so the list is available to a
                // later paste in this form.
                System.Windows.Clipboard.SetDataObject(dataObject);
            } catch (Exception ex) {
                // Command handlers show errors in the shared dialog instead of letting them reach
                // WPF's command routing.
                Util.ShowEventHandlerError(ex);
            }
        }
        #endregion

        #region Command paste management
        /// <summary>Method that specifies if the paste command can be executed.</summary> 
        private void CanExecute_CommandPaste(Object sender, CanExecuteRoutedEventArgs e) {
            // Paste is enabled only while the participations list has focus, whatever the
            // clipboard currently holds.
            e.CanExecute = FocusedObject.Equals(UAFocusedObjectType.ParticipationsList);
        }

        /// <summary>Method that handles the paste action.</summary> 
        private void Executed_CommandPaste(Object sender, ExecutedRoutedEventArgs e) {
            try {
                EvalGroup egThis = Model;
                // The user format is tested first and the non-user format only in the else branch,
                // so one paste handles one format.
                if (System.Windows.Clipboard.ContainsData("CopyUsers")) {
                    // A payload that does not cast to List<UAMemberData> ends the paste without
                    // changes.
                    var lst = System.Windows.Clipboard.GetDataObject().GetData("CopyUsers") as List<UAMemberData>;
                    if (lst == null) {
                        return;
                    }
                    // New participations are collected first and added only after the loop ends. A
                    // failed lookup or a No answer therefore returns before anything from this
                    // paste reaches the model.
                    var olcExistentParticipations = new List<Participation>();
                    foreach (var data in lst) {
                        User user = null;
                        // Each clipboard id is resolved against this tab's Users view by comparing
                        // the User Id. The first match wins.
                        foreach (ParticipantsInUAMemberVM item in Users) {
                            if (((User)item.Model).Id == ((UAMemberData)data).Id) {
                                user = item.Model as User;
                                break;
                            }
                        }

                        // An id that is not found in this form aborts the whole paste with an
                        // information message, and nothing collected so far is added.
                        if (user == null) {
                            Util.MessageBox("Não foi possível localizar informação sobre o usuário '" + data.Id + "' no contexto deste formulário para colá-lo.",
                                                  Util.App.Title,
                                                  MessageBoxButton.OK,
                                                  MessageBoxImage.Asterisk,
                                                  MessageBoxResult.Cancel,
                                                  MessageBoxOptions.None);
                            return;
                        }

                        // Verifica se o usuário está incluído:
                        if (ObjectIsAlreadyContained(user.Id, UAMemberType.User) == 0) {
                            // Cria um nó para o usuário com acesso pleno
                            Participation grp = Participation.NewParticipation(new ParticipationData() {
                                Id = Guid.NewGuid().ToString().Replace("-", ""),
                                EvalGroupId = (egThis != null ? egThis.Id : null),
                                UserParticipantId = user.Id,
                                IsEvaluated = true,
                                CustomerCode = user.CustomerCode,
                                ImageBytes = user.ImageBytes,
                                Name = user.Name
                                
                            }, true);

                            // Pasted users become evaluated participations carrying their code,
                            // name and image. Each gets a fresh 32-character hex Id from a Guid
                            // without hyphens, and the group's Id when a model is present.
                            olcExistentParticipations.Add(grp);
                        } else {
                            // A duplicate is skipped after a Yes/No prompt. Yes moves on to the
                            // next id, while No returns and discards every participation collected
                            // so far.
                            if (Util.MessageBox("Já há uma participação com o item '" + user.CustomerCode + "' - '" + user.Name + "' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?",
                                          Util.App.Title,
                                          MessageBoxButton.YesNo,
                                          MessageBoxImage.Question,
                                          MessageBoxResult.Yes,
                                          MessageBoxOptions.None) == MessageBoxResult.No) {
                                return;
                            }
                        }
                    }

                    // Adding to Model.Participations raises ListChanged for each item, which also
                    // queues the deferred cache refresh.
                    foreach (Participation grp in olcExistentParticipations) {
                        Model.Participations.AddItem(grp);
                    }
                } else {
                    if (System.Windows.Clipboard.ContainsData("CopyEvalGroupMemberVM")) {
                        // This branch reads the data with Clipboard.GetData, while the user branch
                        // goes through GetDataObject. Both stop on a failed cast to their list
                        // type.
                        var lst = System.Windows.Clipboard.GetData("CopyEvalGroupMemberVM") as List<EvalGroupMemberData>;
                        if (lst == null) {
                            return;
                        }
                        var olcExistentParticipations = new List<Participation>();
                        foreach (var data in lst) {
                            EvalGroupMemberVM nonUser = null;
                            // Non-user ids are resolved against the parent's NonUsers view. This
                            // tab's NonUsers view wraps the same source collection.
                            foreach (EvalGroupMemberVM item in Parent.NonUsers) {
                                if ((item.Model as NonUserParticipant).Id == data.Id) {
                                    nonUser = item;
                                    break;
                                }
                            }

                            if (nonUser == null) {
                                // Unlike the user branch, an unknown non-user id throws an
                                // InfoException, which the outer catch shows. Participations
                                // collected so far are not added here either.
                                throw new InfoException("A informação sobre o participante não-usuário com identificação '" + data.Id + "' não foi encontrada no contexto deste formulário.");
                            } else {
                                // Verifica se o usuário está incluído:
                                ParticipationData partData = null;
                                var npart = (nonUser.Model as NonUserParticipant);
                                // ObjectIsAlreadyContained returns 1 or 0, so a result above zero
                                // means this non-user already has a participation in the group.
                                if (ObjectIsAlreadyContained((nonUser.Model as NonUserParticipant).Id, UAMemberType.NonUser) > 0) {
                                    if (Util.MessageBox("Já há uma participação com o item '" + npart.CustomerCode+ "' - '" + npart.Name + "' neste grupo. Ele não será adicionado." + Environment.NewLine + "Deseja continuar?",
                                                  Util.App.Title,
                                                  MessageBoxButton.YesNo,
                                                  MessageBoxImage.Question,
                                                  MessageBoxResult.Yes,
                                                  MessageBoxOptions.None) == MessageBoxResult.No) {
                                        return;
                                    }
                                } else {
                                    // Non-user participations also copy the Description and start
                                    // with AllowAutoeval false. The self-evaluation toggle only
                                    // works on rows that have a UserParticipantId.
                                    partData = new ParticipationData() {
                                        Description = npart.Description,
                                        Id = Guid.NewGuid().ToString().Replace("-", ""),
                                        EvalGroupId = (egThis != null ? egThis.Id : null),
                                        NonUserParticipantId = npart.Id,
                                        CustomerCode = npart.CustomerCode,
                                        Name = npart.Name,
                                        ImageBytes = npart.ImageBytes,
                                        IsEvaluated = true,
                                        AllowAutoeval = false
                                    };
                                }

                                // Cria um nó para o usuário com acesso pleno
                                if (partData != null) {
                                    // partData stays null for duplicates the user chose to skip,
                                    // so only new entries become participations.
                                    Participation grp = Participation.NewParticipation(partData, true);
                                    olcExistentParticipations.Add(grp);
                                }
                            }
                        }

                        // The guard only skips an empty loop. Each added item raises ListChanged
                        // and schedules its own refresh.
                        if (olcExistentParticipations.Count > 0) {
                            foreach (Participation grp in olcExistentParticipations) {
                                Model.Participations.AddItem(grp);
                            }
                        }
                    }
                }

                // The cache is rebuilt right away after either branch, in addition to the
                // idle-time refreshes queued by ListChanged.
                this.RefreshParticipationsVM();
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>Returns if the object is already contained in the list of items.</summary> 
        /// <param name="objData">Identificação do participante.</param> 
        /// <param name="t">Tipo do participante.</param> 
        public Int32 ObjectIsAlreadyContained(String objData, UAMemberType t) {
            // Linear scan that returns 1 on the first match and 0 otherwise. The type chooses
            // which id column is compared, so a type other than User or NonUser never matches and
            // yields 0.
            foreach (Participation grp in Model.Participations) {
                if (t == UAMemberType.User) {
                    if (grp.UserParticipantId == objData) {
                        return 1;
                    }
                } else {
                    if (t == UAMemberType.NonUser) {
                        if (grp.NonUserParticipantId == objData) {
                            return 1;
                        }
                    }
                }
            }
            return 0;
        }
        #endregion

        /// <summary>Method that handles the PropertyChaged event.</summary> 
        private void HandlePropertyChaged(Object sender, PropertyChangedEventArgs e) {
            // The group (AllowAutoeval) and the top-level evaluation (AllowSelfEvaluation) both
            // feed this handler, so a change on either side re-raises the combined
            // AllowSelfEvaluation property.
            if ((e.PropertyName == "AllowAutoeval") || (e.PropertyName == "AllowSelfEvaluation")) {
                OnPropertyChanged("AllowSelfEvaluation");
            }
        }

        /// <summary>Called after the <see cref="P:Csla.Wpf.ViewModelBase`1.Model"/> property has changed, to provide subclasses a chance to react to the change.</summary> 
        /// <param name="oldValue">The original value of the <see cref="P:Csla.Wpf.ViewModelBase`1.Model"/> property.</param> 
        /// <param name="newValue">The new value of the <see cref="P:Csla.Wpf.ViewModelBase`1.Model"/> property.</param> 
        protected override void OnModelChanged(EvalGroup oldValue, EvalGroup newValue) {
            // Base handling runs first, then the group-level subscription is moved from the old
            // model to the new one.
            base.OnModelChanged(oldValue, newValue);

            // Unhooking the replaced group stops its property changes from raising notices on this
            // view model.
            if (oldValue != null) {
                oldValue.PropertyChanged -= this.HandlePropertyChaged;
            }
            if (newValue != null) {
                newValue.PropertyChanged += this.HandlePropertyChaged;
            }
        }

        #region Commands

        // ^ mark as evaluated
        private void CommandMarkAsEvaluated_Executed(Object args) {
            try {
                // The three role flags are set together so the row holds a single role. Marking as
                // evaluated works for user and non-user rows alike and leaves AllowAutoeval
                // unchanged.
                var part = args as Participation;
                if (part != null) {
                    part.IsEvaluator = false;
                    part.IsAuxiliaryEvaluator = false;
                    part.IsEvaluated = true;
                }
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            }
        }

        private Boolean CanExecute_CommandMarkAsEvaluated(Object args) {
            return true;
        }
        // ^ mark as evaluated

        // ^ auxevaluator
        private void CommandMarkAsAuxEvaluator_Executed(Object args) {
            try {
                var part = args as Participation;
                // Evaluator roles need a UserParticipantId, so non-user rows stay unchanged.
                // AllowAutoeval is cleared because the toggle command only accepts evaluated rows.
                if ((part != null) && (!String.IsNullOrEmpty(part.UserParticipantId))) {
                    part.IsEvaluator = false;
                    part.IsAuxiliaryEvaluator = true;
                    part.IsEvaluated = false;
                    part.AllowAutoeval = false;
                }
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            }
        }

        private Boolean CanExecute_CommandMarkAsAuxEvaluator(Object args) {
            return true;
        }
        // ^ auxevaluator

        // ^ is evalaluator
        private void CommandMarkAsEvaluator_Executed(Object args) {
            try {
                var part = args as Participation;
                // Same rule as the auxiliary evaluator command: only rows with a UserParticipantId
                // can become the main evaluator, and autoevaluation is switched off.
                if ((part != null) && (!String.IsNullOrEmpty(part.UserParticipantId))) {
                    part.IsEvaluator = true;
                    part.IsAuxiliaryEvaluator = false;
                    part.IsEvaluated = false;
                    part.AllowAutoeval = false;
                }
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            }
        }

        private Boolean CanExecute_CommandMarkAsEvaluator(Object args) {
            return true;
        }
        // ^ is evalaluator

        // ^ AllowAutoeval
        private void CommandAllowAutoevaluation_Executed(Object args) {
            try {
                var part = args as Participation;
                // The same conditions as the can-execute check are tested again, so a call that
                // skips can-execute still leaves non-qualifying rows unchanged.
                if ((part != null) && (AllowSelfEvaluation) && (!String.IsNullOrEmpty(part.UserParticipantId)) && (part.IsEvaluated)) {
                    part.AllowAutoeval = !part.AllowAutoeval;
                }
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            }
        }

        private Boolean CanExecute_CommandAllowAutoevaluation(Object args) {
            var part = args as Participation;
            // Example: the evaluation and the group both allow self-evaluation, and the row is an
            // evaluated user, so the toggle is enabled. A non-user row, an evaluator row, or a
            // null parameter gives false.
            if ((part != null) && (AllowSelfEvaluation) && (part.IsEvaluated) && (!String.IsNullOrEmpty(part.UserParticipantId))) {
                return true;
            } else {
                return false;
            }
        }
        // ^ AllowAutoeval

        #endregion

        #region Methods

        #region RegisterCommand
        /// <summary>Método que registra os comandos que serão usados nesta janela.</summary> 
        private void RegisterCommandBindings() {
            // Criando os objetos de controle do acesso ao teclado.
            CommandBindings = new CommandBindingCollection();
            // New collections are created and assigned through the properties, so any binding to
            // them receives a change notice.
            InputBindings = new InputBindingCollection();

            // Cópia de informação:
            var CBDelete = new CommandBinding(ApplicationCommands.Delete, CommandDeleteParticipations_Executed, CanExecute_CommandDeleteParticipations);
            // Delete goes to the routed handler that removes every participation marked
            // IsSelected.
            CommandBindings.Add(CBDelete);

            // The can-execute check for paste reads FocusedObject, so Ctrl+V does nothing unless
            // the participations list has focus.
            var CBPaste = new CommandBinding(ApplicationCommands.Paste, Executed_CommandPaste, CanExecute_CommandPaste);
            CommandBindings.Add(CBPaste);
            // The can-execute check for copy also reads FocusedObject and the focused list's
            // current item.
            var CBCopy = new CommandBinding(ApplicationCommands.Copy, Executed_CommandCopy, CanExecute_CommandCopy);
            CommandBindings.Add(CBCopy);

            // The key bindings only name the routed commands. The command bindings above supply
            // the handlers and the can-execute checks.
            var CopyKB = new KeyBinding(ApplicationCommands.Copy, Key.C, ModifierKeys.Control);
            InputBindings.Add(CopyKB);
            var PasteKB = new KeyBinding(ApplicationCommands.Paste, Key.V, ModifierKeys.Control);
            InputBindings.Add(PasteKB);

            // Delete uses a plain key gesture with no modifier.
            var DeleteKB = new KeyBinding(ApplicationCommands.Delete, new KeyGesture(Key.Delete));
            InputBindings.Add(DeleteKB);

            // Fim da cópia de informação.
        }
        #endregion

        #region Drag and drop

        /// <summary>Método para lidar com um objeto drag and drop.</summary> 
        public void HandleDrop(Object data) {
            try {
                // The payload is expected to be a WPF IDataObject carrying one of the drag formats
                // built in this class.
                System.Windows.IDataObject dataObject = data as System.Windows.IDataObject;
                if (data == null) { return; }

                // Four formats are accepted. The list and single-item formats for non-users, and
                // the list format for users, are the ones HandleMouseMove builds. A single
                // ParticipantsInUAMemberVM item is accepted too.
                if (dataObject.GetDataPresent("ColParticipantsInUAMemberVM")) {
                    // The payload is the whole Users view, so only its ticked items become
                    // participations.
                    var olc = dataObject.GetData("ColParticipantsInUAMemberVM") as DragDropListCollectionView;
                    foreach (ParticipantsInUAMemberVM obj in olc) {
                        if (obj.IsSelectedOnList) {
                            // A participation is created for each ticked user before the duplicate
                            // check, and a duplicate's new object is simply not added.
                            var part = Participation.NewParticipation(Model.Id);

                            var usr = obj.Model as User;
                            // Duplicates are found by UserParticipantId. Each one gets its own
                            // message, and the loop goes on with the remaining ticked users.
                            if (Model.Participations.Count(o => o.UserParticipantId == usr.Id) > 0) {
                                Util.MessageBox("O usuário '" + usr.Name + "' já está no grupo de avaliação.",
                                               Util.App.Title,
                                               MessageBoxButton.OK,
                                               MessageBoxImage.Asterisk,
                                               MessageBoxResult.Cancel,
                                               MessageBoxOptions.None);
                            } else {
                                // Dropped users default to evaluated and carry code, image and
                                // name from the User.
                                part.CustomerCode = usr.CustomerCode;
                                part.ImageBytes = usr.ImageBytes;
                                part.IsEvaluated = true;
                                part.Name = usr.Name;
                                part.UserParticipantId = usr.Id;

                                Model.Participations.AddItem(part);
                            }
                        }
                    }
                } else if (dataObject.GetDataPresent(typeof(ParticipantsInUAMemberVM).ToString())) {
                    // A single dragged user is added under the same duplicate rule as the list
                    // case.
                    var obj = dataObject.GetData(typeof(ParticipantsInUAMemberVM).ToString()) as ParticipantsInUAMemberVM;

                    var usr = obj.Model as User;
                    if (Model.Participations.Count(o => o.UserParticipantId == usr.Id) > 0) {
                        Util.MessageBox("Este usuário já está no grupo de avaliação.",
                                       Util.App.Title,
                                       MessageBoxButton.OK,
                                       MessageBoxImage.Asterisk,
                                       MessageBoxResult.Cancel,
                                       MessageBoxOptions.None);
                    } else {
                        var part = Participation.NewParticipation(Model.Id);

                        part.CustomerCode = usr.CustomerCode;
                        part.ImageBytes = usr.ImageBytes;
                        part.IsEvaluated = true;
                        part.Name = usr.Name;
                        part.UserParticipantId = usr.Id;

                        Model.Participations.AddItem(part);
                    }
                } else if (dataObject.GetDataPresent(typeof(EvalGroupMemberVM).ToString())) {
                    // A single non-user item comes from HandleMouseMove when at most one non-user
                    // is ticked.
                    var obj = dataObject.GetData(typeof(EvalGroupMemberVM).ToString()) as EvalGroupMemberVM;

                    var part = Participation.NewParticipation(Model.Id);

                    var usr = obj.Model as NonUserParticipant;
                    // Non-user duplicates are matched by NonUserParticipantId here. The add
                    // command matches non-users by CustomerCode instead.
                    if (Model.Participations.Count(o => o.NonUserParticipantId == usr.Id) > 0) {
                        Util.MessageBox("O participante '" + usr.Name + "' já está no grupo de avaliação.",
                                       Util.App.Title,
                                       MessageBoxButton.OK,
                                       MessageBoxImage.Asterisk,
                                       MessageBoxResult.Cancel,
                                       MessageBoxOptions.None);
                    } else {
                        part.CustomerCode = usr.CustomerCode;
                        part.ImageBytes = usr.ImageBytes;
                        part.IsEvaluated = true;
                        // Non-user rows start without autoevaluation, matching the paste and add
                        // paths.
                        part.AllowAutoeval = false;
                        part.Name = usr.Name;
                        part.NonUserParticipantId = usr.Id;

                        Model.Participations.AddItem(part);
                    }
                } else if (dataObject.GetDataPresent(typeof(DragDropListCollectionView).ToString())) {
                    // The generic view type name is read as the non-user list payload, and its
                    // items are cast to EvalGroupMemberVM. Items of another type would throw and
                    // reach the catch.
                    var olc = dataObject.GetData(typeof(DragDropListCollectionView).ToString()) as DragDropListCollectionView;
                    foreach (EvalGroupMemberVM obj in olc) {
                        if (obj.IsSelectedOnList) {
                            var part = Participation.NewParticipation(Model.Id);

                            var usr = obj.Model as NonUserParticipant;
                            if (Model.Participations.Count(o => o.NonUserParticipantId == usr.Id) > 0) {
                                Util.MessageBox("O participante '" + usr.Name + "' já está no grupo de avaliação.",
                                               Util.App.Title,
                                               MessageBoxButton.OK,
                                               MessageBoxImage.Asterisk,
                                               MessageBoxResult.Cancel,
                                               MessageBoxOptions.None);
                            } else {
                                part.CustomerCode = usr.CustomerCode;
                                part.ImageBytes = usr.ImageBytes;
                                part.IsEvaluated = true;
                                part.Name = usr.Name;
                                part.AllowAutoeval = false;
                                part.NonUserParticipantId = usr.Id;

                                Model.Participations.AddItem(part);
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            } finally {
                // The finally block runs the refresh and requery even after an error, so anything
                // added before the failure still reaches the grid.
                this.RefreshParticipationsVM();
                // Asks WPF to re-query CanExecute for all commands, so button states follow the
                // new participation list.
                CommandManager.InvalidateRequerySuggested();
            }
        }
        /// <summary>Método para lidar com o evento quando acontece um DragEnter.</summary> 
        public void HandleDragEnter(Object data, out DragDropEffectsVM effect) {
            System.Windows.IDataObject dataObject = data as System.Windows.IDataObject;
            // A null payload shows no drop effect.
            if (data == null) {
                effect = DragDropEffectsVM.None;
            } else {
                // Any of the four formats HandleDrop understands shows a Move effect, and any
                // other payload shows None.
                if ((dataObject.GetDataPresent("ColParticipantsInUAMemberVM")) ||
                    (dataObject.GetDataPresent(typeof(ParticipantsInUAMemberVM).ToString())) ||
                    (dataObject.GetDataPresent(typeof(EvalGroupMemberVM).ToString())) ||
                    (dataObject.GetDataPresent(typeof(DragDropListCollectionView).ToString()))) {
                    effect = DragDropEffectsVM.Move;
                } else {
                    effect = DragDropEffectsVM.None;
                }
            }
        }
        /// <summary>Método para lidar com o evento quando acontece um MouseMove.</summary> 
        public void HandleMouseMove(out Object data, out DragDropEffectsVM effect) {
            // Only the list that currently has focus can start a drag.
            if (FocusedObject.Equals(UAFocusedObjectType.UsersList)) {
                var lst = Users.SourceCollection as ObservableCollection<ParticipantsInUAMemberVM>;
                // Verifica a quantidade de registros selecionados
                var iCount = (from o in lst
                              where o.IsSelectedOnList
                              select o).Count();
                // Users always travel as the whole view under the list format, and only when at
                // least one item is ticked. With none ticked, no drag starts.
                if (iCount > 0) {       // Transfere uma lista
                    data = new DataObject("ColParticipantsInUAMemberVM", Users);
                    effect = DragDropEffectsVM.Copy;
                } else {                // Nada a transferir
                    data = null;
                    effect = DragDropEffectsVM.None;
                }
            } else if (FocusedObject.Equals(UAFocusedObjectType.NonUserParticipantList)) {
                var lst = NonUsers.SourceCollection as ObservableCollection<EvalGroupMemberVM>;
                // Verifica a quantidade de registros selecionados
                var iCount = (from o in lst
                              where o.IsSelectedOnList
                              select o).Count();
                // Non-users travel as the whole view when more than one is ticked. Example: two
                // ticked gives the list payload. With one or none ticked, the view's current item
                // is sent alone, and Copy is reported in both cases.
                if (iCount > 1) {       // Transfere uma lista
                    data = new DataObject(typeof(DragDropListCollectionView).ToString(), NonUsers);
                } else {                // Transfere apenas um item
                    data = new DataObject(typeof(EvalGroupMemberVM).ToString(), NonUsers.CurrentItem);
                }
                effect = DragDropEffectsVM.Copy;
            } else {
                data = null;
                effect = DragDropEffectsVM.None;
            }
        }
        #endregion

        #region Remove
        /// <summary>Método que remove um participante dado a sua identificação.</summary> 
        public void RemoveParticipation(String objId) {
            // Removes the first participation with the given Id. The break right after Remove ends
            // enumeration over the collection that was just changed.
            foreach (Participation part in Model.Participations) {
                if (part.Id == objId) {
                    Model.Participations.Remove(part);
                    this.RefreshParticipationsVM();
                    break;
                }
            }
        }
        #endregion

        #region Métodos auxiliares
        /// <summary>Método para lidar com o evento quando acontece um erro.</summary>
        private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e) {
            // Errors reported through the base class's event are shown in the shared dialog.
            Util.ShowEventHandlerError(e.Error);
        }
        #endregion

        #region Delete

        /// <summary>Método para remover os participantes selecionados.</summary> 
        private void DeleteParticipations_Executed(Object args) {
            try {
                // The relay command shares the routed handler. Null sender and arguments are fine
                // because that handler does not read them.
                this.CommandDeleteParticipations_Executed(null, null);
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            }
        }
        /// <summary>Método verificar se é possível remover os participantes.</summary> 
        private Boolean DeleteParticipationsCanExecute(Object args) {
            return true;
        }

        /// <summary>Executa o comando de deletar participantes.</summary> 
        private void CommandDeleteParticipations_Executed(Object sender, ExecutedRoutedEventArgs args) {
            try {
                // An empty selection shows a message and returns before the loop, so the success
                // message is never shown for zero removals.
                if (Model.Participations.Count(o => o.IsSelected == true) == 0) {
                    Util.MessageBox("Nenhuma participação está selecionada para remoção.",
                                  Util.App.Title,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Asterisk,
                                  MessageBoxResult.Cancel,
                                  MessageBoxOptions.None);
                    return;
                }

                // After each removal the index steps back, because removing item i shifts the next
                // item into slot i. Example: items 0 and 1 selected; remove 0, i drops to -1 and
                // increments to 0, and the former item 1 is examined and removed.
                for (Int32 i = 0; i < Model.Participations.Count; i++) {
                    var part = Model.Participations[i];
                    if (part.IsSelected) {
                        Model.Participations.Remove(part);
                        i--;
                    }
                }
                // One explicit refresh after all removals. ListChanged also queues idle-time
                // refreshes for each deletion.
                this.RefreshParticipationsVM();

                // Reached only when at least one participation was selected, because the empty
                // case returned above.
                Util.MessageBox("Itens removidos com sucesso.",
                               Util.App.Title,
                               MessageBoxButton.OK,
                               MessageBoxImage.Asterisk,
                               MessageBoxResult.Cancel,
                               MessageBoxOptions.None);
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>Verifica se é possível executar o comando de deletar participantes.</summary> 
        private void CanExecute_CommandDeleteParticipations(Object sender, CanExecuteRoutedEventArgs args) {
            args.CanExecute = true;
        }
        #endregion

        #region AddParticipants

        /// <summary>Executa o comando de adicionar participantes.</summary> 
        private void CommandAddParticipants_Executed(Object args) {
            try {
                // Only the parent views' current items are checked here, while the loops below use
                // the tick flags. A current item that is not ticked therefore adds nothing.
                if ((Parent.Users.CurrentItem == null) &&
                    (Parent.NonUsers.CurrentItem == null)) {
                    Util.MessageBox("Nenhum item está selecionado para adição.",
                                           Util.App.Title,
                                           MessageBoxButton.OK,
                                           MessageBoxImage.Asterisk,
                                           MessageBoxResult.Cancel,
                                           MessageBoxOptions.None);
                    return;
                }

                var olc = new List<Participation>();

                // Ticked users that already have a participation with the same UserParticipantId
                // go into olc for the final report instead of being added again.
                foreach (ParticipantsInUAMemberVM obj in Parent.Users) {
                    if (obj.IsSelectedOnList) {
                        var usr = obj.Model as User;
                        Participation part = null;

                        try {
                            // First throws when nothing matches. The empty catch turns that into
                            // part staying null, meaning the user is not yet in the group.
                            part = Model.Participations.First(o => { return (usr.Id == o.UserParticipantId); });
                        } catch { }
                        if (part == null) {
                            var p = Participation.NewParticipation(Model.Id);

                            p.IsEvaluated = true;
                            p.UserParticipantId = usr.Id;
                            p.CustomerCode = usr.CustomerCode;
                            p.ImageBytes = usr.ImageBytes;
                            p.Name = usr.Name;
                            Model.Participations.AddItem(p);
                        } else {
                            olc.Add(part);
                        }
                    }
                }

                // Ticked non-users go through the same add-or-report logic as users.
                foreach (EvalGroupMemberVM obj in Parent.NonUsers) {
                    if (obj.IsSelectedOnList) {
                        var nonUsr = obj.Model as NonUserParticipant;
                        Participation part = null;

                        try {
                            // Non-users are matched by CustomerCode here, not by
                            // NonUserParticipantId, so any existing participation with the same
                            // code counts as already included.
                            part = Model.Participations.First(o => { return (nonUsr.CustomerCode == o.CustomerCode); });
                        } catch { }
                        if (part == null) {
                            var p = Participation.NewParticipation(Model.Id);
                            // New non-user rows are evaluated and never start with autoevaluation.
                            p.AllowAutoeval = false;
                            p.IsEvaluated = true;
                            p.CustomerCode = nonUsr.CustomerCode;
                            p.NonUserParticipantId = nonUsr.Id;
                            p.ImageBytes = nonUsr.ImageBytes;
                            p.Name = nonUsr.Name;

                            Model.Participations.AddItem(p);
                        } else {
                            olc.Add(part);
                        }
                    }
                }

                // Refreshes once after both loops. ListChanged has also queued one idle refresh
                // per added item.
                this.RefreshParticipationsVM();

                // Lists one line per skipped participant, code then name, under the heading. This
                // message box uses an empty caption.
                if (olc.Count > 0) {
                    StringBuilder sb = new StringBuilder();
                    foreach (Participation part in olc) {
                        sb.AppendLine(part.CustomerCode + " " + part.Name);
                    }
                    Util.MessageBox("Estes participantes já estavam incluídos e não foram readicionados:" + Environment.NewLine + sb.ToString(),
                                           "",
                                           MessageBoxButton.OK,
                                           MessageBoxImage.Asterisk,
                                           MessageBoxResult.Cancel,
                                           MessageBoxOptions.None);
                }
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>Verifica se é possível executar o comando de adicionar participantes.</summary> 
        private Boolean CanExecute_CommandAddParticipants(Object args) {
            return true;
        }
        #endregion

        #region Cancel

        /// <summary>Executa o comando de cancelar as atualizações.</summary> 
        private void CommandCancel_Executed(Object args) {
            // When called from a window-closing event the argument is a CancelEventArgs, and
            // setting Cancel keeps the window open. From the button the argument is not that type,
            // so cancelArgs stays null.
            System.ComponentModel.CancelEventArgs cancelArgs = args as System.ComponentModel.CancelEventArgs;
            try {
                // If the model is dirty the user is asked whether to save. Yes with a valid model
                // saves silently, and a save error vetoes the close. No discards edits through
                // DoCancel. Cancel vetoes the close and leaves everything as it is.
                if (Model.IsDirty) {
                    var res = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine + "Deseja salvar estas alterações antes de fechar?",
                                                     Util.App.Title,
                                                     MessageBoxButton.YesNoCancel,
                                                     MessageBoxImage.Question,
                                                     MessageBoxResult.Yes,
                                                     MessageBoxOptions.None);
                    if (res == MessageBoxResult.Yes) {
                        if (Model.IsValid) {
                            // Silent save suppresses only the success message. The save flow still
                            // deselects and reselects the group and clears the cache.
                            Save(false);
                            // Save reports failures through base.Error rather than an exception,
                            // so it is checked here to decide whether closing may go on.
                            if (base.Error != null) {
                                if (cancelArgs != null)
                                    cancelArgs.Cancel = true;
                                return;
                            }
                        } else {
                            Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.",
                                           Util.App.Title,
                                           MessageBoxButton.OK,
                                           MessageBoxImage.Asterisk,
                                           MessageBoxResult.Cancel,
                                           MessageBoxOptions.None);
                            // An invalid model cannot be saved, so the close is vetoed and the
                            // user stays on the form to fix the errors.
                            if (cancelArgs != null)
                                cancelArgs.Cancel = true;
                            return;
                        }
                    } else if (res == MessageBoxResult.Cancel) {
                        if (cancelArgs != null)
                            cancelArgs.Cancel = true;
                        return;
                    } else {
                        // DoCancel, from the CSLA base view model, cancels the model's pending
                        // edits before the tab closes.
                        this.DoCancel();
                    }
                } else {
                    this.DoCancel();
                }

                // Avisa a janela pai de que deseja-se fechar o formulário atual
                this.Closing = true;
                // CloseNotification is raised only for button-driven cancels. When a
                // window-closing event started this, that window is already closing.
                if (cancelArgs == null) {
                    CloseNotification.Raise(null);
                }
                // Tells the top-level evaluation view model to unlock window updates now that this
                // tab is going away.
                this.Parent.Parent.RaiseUnlockWindowUpdate();


                // Removes the handlers the constructor and OnModelChanged attached, so a closed
                // tab stops receiving evaluation-level and group-level notices.
                Parent.Parent.Model.PropertyChanged -= this.HandlePropertyChaged;
                Model.PropertyChanged -= this.HandlePropertyChaged;
            } catch (Exception ex) {
                // Any failure during close vetoes the window close before the error is shown.
                if (cancelArgs != null) {
                    cancelArgs.Cancel = true;
                }
                Util.ShowEventHandlerError(ex);
            } finally {
                // Closing is true only during the notification steps above. The finally block
                // always sets it back to false, including after an early return or an error.
                this.Closing = false;
            }
        }

        /// <summary>Verifica se é possível executar o comando de cancelar.</summary> 
        private Boolean CanExecute_CommandCancel(Object args) {
            return true;
        }
        #endregion

        #region Save

        /// <summary>Executa o comando de salvar.</summary> 
        private void CommandSave_Executed(Object args) {
            try {
                // Checked here as well as in can-execute, because the command can be invoked
                // without the can-execute check having run.
                if (!Model.IsValid) {
                    Util.MessageBox("Há erros nestas informações. Corrija-os e tente novamente.",
                                   Util.App.Title,
                                   MessageBoxButton.OK,
                                   MessageBoxImage.Asterisk,
                                   MessageBoxResult.Cancel,
                                   MessageBoxOptions.None);
                    return;
                }

                Save();
            } catch (Exception ex) {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>Verifica se é possível executar o comando de salvar.</summary> 
        private Boolean CanExecute_CommandSave(Object args) {
            // Enabled only for a valid model with unsaved changes. Because the constructor marks
            // the model clean, a freshly opened tab starts with save disabled.
            return Model.IsValid && Model.IsDirty;
        }

        /// <summary>Método responsável por salvar os dados.</summary>
        public new void Save(Boolean silent = false) {
            // Hides the base Save with a version that takes a silent flag. Only the success
            // message depends on that flag.
            try {
                // The hourglass cursor lasts for the save and the follow-up steps inside the using
                // block.
                using (new WpfHourGlass(null)) {
                    this.DoSave();
                    // The base DoSave leaves base.Error null on success. On failure none of the
                    // refresh or reselection steps run.
                    if (base.Error == null) {
                        // After saving, the cache is dropped and re-announced so the grid rebuilds
                        // from the saved model.
                        this.m_ParticipationsVM = null;
                        OnPropertyChanged("ParticipationsVM");
                        if (!silent) {
                            Util.MessageBox("Dados salvos com sucesso!",
                                           Util.App.Title,
                                           MessageBoxButton.OK,
                                           MessageBoxImage.Asterisk,
                                           MessageBoxResult.Cancel,
                                           MessageBoxOptions.None);
                        }

                        // The parent's BypassEvalGroupActions flag is set for the rest of this
                        // call. The finally block clears it even when saving fails.
                        Parent.BypassEvalGroupActions = true;

                        // Como estamos nos portando de maneira diferente dos outros grupos de avaliação que apenas adicionam uma linha na data grid,
                        // somos obrigados a forçar uma atualização, donde desmarca e remarca o item para que sejam trocadas as vistas no data grid (CardVMs x editor).
                        Dispatcher.BeginInvoke(new Action<object>((o) => {
                            // Two separate idle-priority calls, queued in order, first deselect
                            // and then reselect the group so the parent grid swaps its views. Both
                            // run only after this method has returned.
                            Model.IsSelected = false;
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { null });
                        Dispatcher.BeginInvoke(new Action<object>((o) => {
                            Model.IsSelected = true;
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { null });
                    }
                }
            } catch (Exception ex) {
                throw ex;
            } finally {
                // Always reset, so a failed save does not leave the parent bypassing its group
                // actions.
                Parent.BypassEvalGroupActions = false;
            }
        }
        #endregion

        #endregion
        #endregion

        #region Declarations
        /// <summary>Reference to this class' parent.</summary> 
        private EVALGroupsEditorVM m_Parent = null;
        /// <summary>The collection of the users.</summary> 
        private DragDropListCollectionView m_Users = null;
        /// <summary>The collection of the non users.</summary> 
        private DragDropListCollectionView m_NonUsers = null;
        /// <summary>Command that handles a delete operation on participations.</summary> 
        private RelayCommand commandDeleteParticipations = null;
        /// <summary>Command that handles an add participants operation.</summary> 
        private RelayCommand commandAddParticipants = null;
        /// <summary>Command that handles the cancel operation.</summary> 
        private RelayCommand commandCancel = null;
        /// <summary>Command that handles the save operation.</summary> 
        private RelayCommand commandSave = null;

        #endregion
    }
}

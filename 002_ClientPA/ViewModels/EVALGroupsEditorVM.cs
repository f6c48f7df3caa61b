/*
 * Backs the editor for one evaluation's groups and its non-user participants, shown as a tree of
 * groups beside lists of users and non-users. The constructor loads every group of the evaluation
 * into a flat list (AllEvalGroups), links each group view model to its parent by ParentGroupId
 * under a synthetic root, and builds the warning list. It then loads all users and the
 * evaluation's non-user participants. Each command opens a modal dialog through
 * Parent.GenericInteractionNotification and afterwards patches the in-memory tree, the flat list
 * and the warnings, and sets EvalUpdateNeeded. Each group's participation list raises
 * ParticipationsChanged, which keeps the missing-main-evaluator warning in step as evaluators are
 * added or removed.
 */
using MineRex.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MineRex.Commands;
using Csla.Wpf;
using BusinessPA.BusObjects;
using System.Windows;
using System.ComponentModel;
using MineRex;
using ClientPA.Views;
using MineRex.Interactions;
using System.Windows.Data;
using Csla;
using MineRex.DataImporter;
using ClientPA.Behaviours;

namespace ClientPA.ViewModels
{
	/// <summary>
	/// Model is a view over a one-element collection holding the root node, so the group tree hangs
	/// entirely from that root; AllEvalGroups holds the same group view models flat, for lookups
	/// and removal.
	/// </summary>
	public class EVALGroupsEditorVM : MyCSLAViewModel<DragDropListCollectionView>, ILockWindowUpdate, IParticipantSource
	{
		#region private

			
		#region fields

		/// <summary>
		/// Raised by RaiseLockWindowUpdate with null event args; UnlockWindowUpdate below is its
		/// counterpart from RaiseUnlockWindowUpdate.
		/// </summary>
		public event EventHandler LockWindowUpdate;
		public event EventHandler UnlockWindowUpdate;
         
		public bool BypassEvalGroupActions = false;

		/// <summary>
		/// Held while either window-update event is invoked, so the lock and unlock handlers never
		/// run at the same time on two threads.
		/// </summary>
		private object lockobj = new object();
		/// <summary>
		/// Synthetic top node with a null Model; groups whose ParentGroupId is null or empty become
		/// its children in SetVMParents, and IsCurrentUserEvaluator starts its search here.
		/// </summary>
		private EvalGroupMemberVM root;

		#endregion

		#region commands

		private RelayCommand commandApplyEvaluation; //dd92ca09-0bad-4490-98ea-292e9459a234

		#endregion commands

		#endregion private

		#region constructor

		public EVALGroupsEditorVM(EVAL objEval, EVALEditorVM parent)
		{

            // The WpfHourGlass scope spans the whole load and is disposed when the block exits,
            // including when a step throws.
            using (new MineRex.WpfHourGlass())
            {

                // Copied once from the evaluation's schema; the setter raises no change
                // notification, so later changes to it do not reach bindings.
                this.MaxEvaluators = objEval.SchemaData.MainEvaluatorsLimit;

                this.Parent = parent;

                ObservableCollection<IEvalGroupMember> tree = new ObservableCollection<IEvalGroupMember>();

                // Created with a null model and a null parent; the null Model is how SetVMParents
                // and CommandNewEvalGroup_Executed recognise the root.
                this.root = new EvalGroupMemberVM(this, null, null, true);
                tree.Add(this.root);

                // Fetches every group of the evaluation in one call, whatever its depth, so the
                // nesting is rebuilt afterwards from ParentGroupId alone.
                colEvalGroup items = colEvalGroup.NewcolEvalGroup(cmdGetAllEvalGroups.Execute(objEval.Id));
                List<EvalGroupMemberVM> list = new List<EvalGroupMemberVM>();
                foreach(EvalGroup eg in items)
                {
                    EvalGroupMemberVM vm = new EvalGroupMemberVM(this, eg, null, false);
                    list.Add(vm);
                    // Each group's participation list reports its changes to
                    // ParticipationsChanged, which adds or removes that group's missing-evaluator
                    // warning.
                    eg.Participations.ListChanged += new ListChangedEventHandler(ParticipationsChanged);

                }
                // AllEvalGroups must be assigned before SetVMParents runs, because SetVMParents
                // reads its SourceCollection to find children.
                this.AllEvalGroups = new DragDropListCollectionView(new ObservableCollection<EvalGroupMemberVM>(list));

                // Links the whole tree depth-first starting at the root.
                this.SetVMParents(this.root);

                // Wraps the tree only after parents are set, so the view sees the finished
                // hierarchy.
                this.Model = new DragDropListCollectionView(tree);

                root.IsExpanded = true;
                root.IsSelected = true;

                // Built after the parents are linked, from the full flat list of groups.
                this.Warnings = Warning.GetAllWarnings(this, this.AllEvalGroups);

                // Reading ParticipantsInUATree here creates it lazily, so each user view model is
                // owned by the same tree instance.
                colUSER users = colUSER.GetcolUSER();
                List<ParticipantsInUAMemberVM> vms = new List<ParticipantsInUAMemberVM>();
                foreach (User u in users)
                {
                    ParticipantsInUAMemberVM vm = new ParticipantsInUAMemberVM(this.ParticipantsInUATree, u, null, false);
                    vms.Add(vm);
                }
                this.Users = new DragDropListCollectionView(new ObservableCollection<ParticipantsInUAMemberVM>(vms));
            
                // Sorts the user list by MemberTitle before the first display.
                this.ReorderUsers();

                //expand first item of participants in UA tree at life
                (this.ParticipantsInUATree.Model.GetItemAt(0) as ParticipantsInUAMemberVM).IsExpanded = true;
            
                //get all none user participants already saved for the eval
                colParticipants ncl = colParticipants.GetcolNonUserParticipants(objEval.Id);
                // Each saved non-user participant gets its own member view model with no parent;
                // these fill the NonUsers list, not the group tree.
                List<EvalGroupMemberVM> vml = new List<EvalGroupMemberVM>();
                foreach (NonUserParticipant np in ncl)
                {
                    EvalGroupMemberVM vm = new EvalGroupMemberVM(this, np, null, false);
                    vml.Add(vm);
                }
                this.NonUsers = new DragDropListCollectionView(new ObservableCollection<EvalGroupMemberVM>(vml));



                #region command initialization area ------ //dd92ca09-0bad-4490-98ea-292e9459a234

                // Commands are created last, so until the constructor finishes their getters
                // return null; each RelayCommand pairs an Executed handler with its CanExecute
                // predicate below.
                commandNewEvalGroup = new RelayCommand(new Action<object>(this.CommandNewEvalGroup_Executed), new Predicate<object>(this.CanExecute_CommandNewEvalGroup)); //dd92ca09-0bad-4490-98ea-292e9459a234

                commandEditEvalGroup = new RelayCommand(new Action<object>(this.CommandEditEvalGroup_Executed), new Predicate<object>(this.CanExecute_CommandEditEvalGroup)); //dd92ca09-0bad-4490-98ea-292e9459a234

                commandDeleteEvalGroup = new RelayCommand(new Action<object>(this.CommandDeleteEvalGroup_Executed), new Predicate<object>(this.CanExecute_CommandDeleteEvalGroup)); //dd92ca09-0bad-4490-98ea-292e9459a234

                commandApplyEvaluation = new RelayCommand(new Action<object>(this.CommandApplyEvaluation_Executed), new Predicate<object>(this.CanExecute_CommandApplyEvaluation)); //dd92ca09-0bad-4490-98ea-292e9459a234

                commandImportParticipants = new RelayCommand(new Action<object>(this.CommandImportParticipants_Executed), new Predicate<object>(this.CanExecute_CommandImportParticipants)); //dd92ca09-0bad-4490-98ea-292e9459a234

                commandRemoveParticipants = new RelayCommand(new Action<object>(this.CommandRemoveParticipants_Executed), new Predicate<object>(this.CanExecute_CommandRemoveParticipants)); //dd92ca09-0bad-4490-98ea-292e9459a234

                commandNewParticipant = new RelayCommand(new Action<object>(this.CommandNewParticipant_Executed), new Predicate<object>(this.CanExecute_CommandNewParticipant)); //dd92ca09-0bad-4490-98ea-292e9459a234

                commandEditParticipant = new RelayCommand(new Action<object>(this.CommandEditParticipant_Executed), new Predicate<object>(this.CanExecute_CommandEditParticipant)); //dd92ca09-0bad-4490-98ea-292e9459a234

                #endregion command initialization area ------ //dd92ca09-0bad-4490-98ea-292e9459a234

            }

		} 
		#endregion constructor

		#region observable properties

		#region Command Properties

		public RelayCommand CommandApplyEvaluation
		{
			get { return this.commandApplyEvaluation; }
		}


		#endregion Command Properties
		/// <summary>
		/// Every helper below casts this view's SourceCollection to
		/// ObservableCollection&lt;Warning&gt;, so any view assigned to Warnings must wrap that
		/// type.
		/// </summary>
		ListCollectionView m_Warnings;
		public ListCollectionView Warnings
		{
			get 
			{
				// Created on first read as an empty view, so bindings and the warning helpers
				// never see null.
				if (m_Warnings == null)
				{
					m_Warnings = new ListCollectionView(new ObservableCollection<Warning>());
				}
				return m_Warnings; 
			}
			set 
			{ 
				m_Warnings = value;
				// The setter raises the change even when the same view is assigned again; commands
				// replace the whole view after rebuilding it with Warning.GetAllWarnings.
				this.OnPropertyChanged("Warnings");
			}
		}

        /// <summary>
        /// Set true by each command that changes groups or participants; nothing in this class sets
        /// it back to false.
        /// </summary>
        bool m_EvalUpdateNeeded;
        internal bool EvalUpdateNeeded
        {
            get { return m_EvalUpdateNeeded; }
            set { m_EvalUpdateNeeded = value; }
        }


		/// <summary>
		/// The flat list of every group view model; SetVMParents, the warning rebuild and the
		/// participant propagation loops all read it.
		/// </summary>
		DragDropListCollectionView m_AllEvalGroups;
		public DragDropListCollectionView AllEvalGroups
		{
			get{ return m_AllEvalGroups;}

			set
			{
				if(m_AllEvalGroups != value)
				{
					m_AllEvalGroups = value;
					this.OnPropertyChanged("AllEvalGroups");
				}
			}
		}


		/// <summary>
		/// The node chosen in the group tree; the group commands use it as the target in tree mode
		/// and as the container of the children list in list mode.
		/// </summary>
		EvalGroupMemberVM m_SelectedTreeItem;
		public EvalGroupMemberVM SelectedTreeItem
		{
			get{ return m_SelectedTreeItem;}

			set
			{
				if(m_SelectedTreeItem != value)
				{
					m_SelectedTreeItem = value;
					this.OnPropertyChanged("SelectedTreeItem");
				}
			}
		}


		EvalGroupMemberVM m_SelectedListItem;
		public EvalGroupMemberVM SelectedListItem
		{
			get{ return m_SelectedListItem;}

			set
			{
				if(m_SelectedListItem != value)
				{
					m_SelectedListItem = value;
					this.OnPropertyChanged("SelectedListItem");
				}
			}
		}


		private RelayCommand commandRemoveParticipants; //dd92ca09-0bad-4490-98ea-292e9459a234

		public RelayCommand CommandRemoveParticipants
		{
			get{ return this.commandRemoveParticipants; }
		}


		private RelayCommand commandImportParticipants; //dd92ca09-0bad-4490-98ea-292e9459a234

		public RelayCommand CommandImportParticipants
		{
			get{ return this.commandImportParticipants; }
		}


		private RelayCommand commandDeleteEvalGroup; //dd92ca09-0bad-4490-98ea-292e9459a234

		public RelayCommand CommandDeleteEvalGroup
		{
			get{ return this.commandDeleteEvalGroup; }
		}


		private RelayCommand commandEditEvalGroup; //dd92ca09-0bad-4490-98ea-292e9459a234

		public RelayCommand CommandEditEvalGroup
		{
			get{ return this.commandEditEvalGroup; }
		}


		private RelayCommand commandNewEvalGroup; //dd92ca09-0bad-4490-98ea-292e9459a234

		public RelayCommand CommandNewEvalGroup
		{
			get{ return this.commandNewEvalGroup; }
		}


		private RelayCommand commandNewParticipant; //dd92ca09-0bad-4490-98ea-292e9459a234

		public RelayCommand CommandNewParticipant
		{
			get{ return this.commandNewParticipant; }
		}


		private RelayCommand commandEditParticipant; //dd92ca09-0bad-4490-98ea-292e9459a234

		public RelayCommand CommandEditParticipant
		{
			get{ return this.commandEditParticipant; }
		}


		/// <summary>
		/// Holds the schema's main-evaluator limit.
		/// </summary>
		int m_MaxEvaluators;
		public int MaxEvaluators
		{
			get{ return m_MaxEvaluators;}

			set
			{
                m_MaxEvaluators = value;
			}
		}


		/// <summary>
		/// Owning evaluation editor; its Model is the EVAL being edited, and its
		/// GenericInteractionNotification is how every dialog in this class is opened.
		/// </summary>
		EVALEditorVM m_Parent;
		public EVALEditorVM Parent
		{
			get{ return m_Parent;}

			set
			{
				if(m_Parent != value)
				{
					m_Parent = value;
					this.OnPropertyChanged("Parent");
				}
			}
		}


		DragDropListCollectionView m_Users;
		public DragDropListCollectionView Users
		{
			get{ return m_Users;}

			set
			{
				if(m_Users != value)
				{
					m_Users = value;
					this.OnPropertyChanged("Users");
				}
			}
		}


		DragDropListCollectionView m_NonUsers;
		public DragDropListCollectionView NonUsers
		{
			get{ return m_NonUsers;}

			set
			{
				if(m_NonUsers != value)
				{
					m_NonUsers = value;
					this.OnPropertyChanged("NonUsers");
				}
			}
		}


		ParticipantsInUATreeVM m_ParticipantsInUATree;
		public ParticipantsInUATreeVM ParticipantsInUATree
		{
			get 
			{
				// Created lazily with this view model as owner; its FocusedObject tells the group
				// commands whether the tree or the children list is active.
				if (m_ParticipantsInUATree == null)
				{
					m_ParticipantsInUATree = new ParticipantsInUATreeVM(this);
				}
				return m_ParticipantsInUATree; 
			}
			set
			{
				if(m_ParticipantsInUATree != value)
				{
					m_ParticipantsInUATree = value;
					this.OnPropertyChanged("ParticipantsInUATree");
				}
			}
		}
		#endregion Observable Properties

		#region command handling

		#region commandApplyEvaluation     // commandApplyEvaluation_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		/// <summary>
		/// Opens the apply-evaluation dialog only for a user who takes part in some group of this
		/// evaluation as evaluator, or as evaluated with self-evaluation allowed; otherwise a
		/// message names the login and explains the rule.
		/// </summary>
		private void CommandApplyEvaluation_Executed(object args)
		{
			try
			{
                // If the current identity is not a MyIdentity the cast yields null, the next line
                // throws, and the exception reaches ShowEventHandlerError.
                MyIdentity identity = Csla.ApplicationContext.User.Identity as MyIdentity;
                if (IsCurrentUserEvaluator(identity.User, this.root))
                {
                    ApplyEVALVM VM;
                    using (new MineRex.WpfHourGlass())
                    { 
                        // The dialog view model is built under the hourglass from the parent's
                        // EVAL.
                        VM = new ApplyEVALVM(this.Parent.Model); 
                    }

                    var e = new GenericInteractionRequestEventArgs(VM, ModalityType.Modal, Util.App.Title + " - Avaliação", InteractionRequestType.Request, typeof(ApplyEVALVw), Parent);
                    this.Parent.GenericInteractionNotification.Raise(e);

                    // After the dialog request returns, any edits left on the parent's EVAL are
                    // discarded with CancelEdit.
                    this.Parent.Model.CancelEdit();
                }
                else
                    Util.MessageBox("Você está logado como '" + identity.User.LoginId + "' e este usuário não tem nenhuma participação nesta avaliação como avaliador ou como avaliado com permissão para se autoavaliar." +
                       Environment.NewLine + "Para aplicar notas nesta avaliação, você precisará ser incluído em ao menos um grupo de avaliação com um dos papéis acima.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    



			}
			catch(Exception e1)
			{
				Util.ShowEventHandlerError(e1);
			}
		}


		private bool CanExecute_CommandApplyEvaluation(object args)
		{
				return true;
		}

        /// <summary>
        /// Depth-first search: a Participation child is tested directly, while any other child is
        /// searched recursively. Participation nodes are never descended into. Example: root →
        /// group A → participation with UserParticipantId equal to user.Id, IsEvaluator false,
        /// IsEvaluated true and AllowAutoeval true; the recursion into A returns true, so the root
        /// call returns true.
        /// </summary>
        private bool IsCurrentUserEvaluator(User user, EvalGroupMemberVM group)
        { 
	        foreach (EvalGroupMemberVM child in group.Children)
	        {
		        if (child.Model is Participation)
		        {
			        Participation participation = child.Model as Participation;
			        if (participation.UserParticipantId == user.Id &&
                        (participation.IsEvaluator ||  //is evaluator
                        (participation.IsEvaluated && participation.AllowAutoeval)) ) //is can be autoevaluated
			        {
				        return true;
			        }
		        }
		        else if (IsCurrentUserEvaluator(user, child))
		        {
			        return true;
		        }
	        }
	        // Reached when no node in this subtree matches, including when the node has no
	        // children.
	        return false;
        }

		#endregion commandApplyEvaluation     // commandApplyEvaluation_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

        #region util


        public void ReorderUsers()
        {
            // The sort keys are cleared first so repeated calls leave exactly one MemberTitle key
            // instead of stacking duplicates.
            this.Users.SortDescriptions.Clear();
            this.Users.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));
        }


        //recursively call itself to set the parents of the group viewmodels.
        private void SetVMParents(EvalGroupMemberVM par)
        {
            // For a group node, its children are the groups whose ParentGroupId equals its Id. For
            // the root (null Model), they are the groups with a null or empty ParentGroupId. Each
            // call scans the whole flat list, and every item's Model is cast to EvalGroup. A group
            // whose ParentGroupId matches no loaded group is never reached and keeps no parent.
            List<EvalGroupMemberVM> children;
            if (par.Model != null)
            {
                children = 
                    (from e in ((ObservableCollection<EvalGroupMemberVM>)this.AllEvalGroups.SourceCollection)
                    where (e.Model as EvalGroup).ParentGroupId == (par.Model as EvalGroup).Id
                    select e).ToList();
            }
            else
            {
                children = ((ObservableCollection<EvalGroupMemberVM>)this.AllEvalGroups.SourceCollection).Where(e => string.IsNullOrEmpty((e.Model as EvalGroup).ParentGroupId)).ToList();
            }
            foreach (EvalGroupMemberVM child in children)
            {
                // The parent is set before recursing, so each level is linked before its
                // descendants.
                child.Parent = par;
                SetVMParents(child);
            }
        }

        /// <summary>
        /// Rebuilds one group's warnings: it drops every warning for the group's Id, whatever its
        /// message, then recounts the group's direct evaluator participations and re-adds the
        /// missing-evaluator warning when the count is zero.
        /// </summary>
        public void UpdateWarningsForMember(EvalGroupMemberVM member)
        {
            string idEG = (member.Model as EvalGroup).Id;
            //first remove warning that may have been already issued;
            ObservableCollection<Warning> col = (ObservableCollection<Warning>)this.Warnings.SourceCollection;
            for (int i = 0; i < col.Count; i++)
            {
                if (col[i].Object.Id  == idEG)
                {
                    // After RemoveAt the next item shifts into index i, so i is stepped back to
                    // examine it. Example: for warnings [A, A, B] and Id A, index 0 is removed, i
                    // returns to 0, the second A is removed, and only B remains.
                    col.RemoveAt(i);
                    i--;
                }
            }

            // Counts only direct children whose Model is a Participation with IsEvaluator set;
            // evaluators in nested subgroups do not count toward this group.
            member.EvaluatorCount = ((ObservableCollection<EvalGroupMemberVM>)member.Children.SourceCollection).Count(x => x.Model is Participation && (x.Model as Participation).IsEvaluator);
            if (member.EvaluatorCount == 0)
            {
                AddWarning(member.Model as EvalGroup, "Faltando informar avaliador principal para o grupo.");
            }
        }
        /// <summary>
        /// Removes every warning matching both the object Id and the exact message; warnings for
        /// the same group with other messages stay.
        /// </summary>
        private void RemoveWarning(string IdObject, string Message)
        {
            ObservableCollection<Warning> col = (ObservableCollection<Warning>)this.Warnings.SourceCollection;
            for (int i = 0, l = col.Count; i <l; i++)
            {
                Warning item = col[i];
                if (item.Object.Id == IdObject && item.Message == Message)
                {
                    // Removing through the view also removes the item from its
                    // ObservableCollection source, so i and the cached bound l both step back to
                    // keep the scan aligned with the shrinking list.
                    this.Warnings.Remove(item);
                    i--;
                    l--;
                }
            }
        }
        /// <summary>
        /// Adds a warning only when no warning with the same object Id and message already exists,
        /// so repeated calls never duplicate it.
        /// </summary>
        private void AddWarning(EvalGroup obj, string Message)
        {

            if (((ObservableCollection<Warning>)this.Warnings.SourceCollection).FirstOrDefault(o => o.Object.Id == obj.Id && o.Message == Message) == null)
            {
                ((ObservableCollection<Warning>)this.Warnings.SourceCollection).Add(new Warning(this, obj, Message));
            }
        }

        //subscribed at the time a group adds a participation
        public void ParticipationsChanged(object sender, ListChangedEventArgs e)
        {
            // The sender is a group's colParticipation, and its Parent is the owning EvalGroup.
            // Any change to the list re-tests it: with zero evaluators the missing-evaluator
            // warning is added (AddWarning also checks for duplicates), otherwise it is removed.
            colParticipation list = sender as colParticipation;
            EvalGroup eg = list.Parent;
            //not yet an evaluator
            if (list.Count(o => o.IsEvaluator == true) == 0)
            {
                if (((ObservableCollection<Warning>)this.Warnings.SourceCollection).
                    FirstOrDefault(o => o.Object.Id == eg.Id && o.Message == "Faltando informar avaliador principal para o grupo.") == null)
                    this.AddWarning(eg, "Faltando informar avaliador principal para o grupo.");
            }
            else
            {
                this.RemoveWarning(eg.Id, "Faltando informar avaliador principal para o grupo.");
            }
        }
        /// <summary>
        /// Checks for subscribers once without the lock to skip locking when there are none, then
        /// again inside it before invoking with null event args.
        /// </summary>
        public void RaiseLockWindowUpdate()
        {
            if (this.LockWindowUpdate != null)
            {
                lock (this.lockobj)
                {
                    if (this.LockWindowUpdate != null)
                        this.LockWindowUpdate(this, null);
                }
            }
        }
        /// <summary>
        /// Mirror of RaiseLockWindowUpdate for the unlock event, using the same lock object.
        /// </summary>
        public void RaiseUnlockWindowUpdate()
        {
            if (this.UnlockWindowUpdate != null)
            {
                lock (this.lockobj)
                {
                    if (this.UnlockWindowUpdate != null)
                        this.UnlockWindowUpdate(this, null);
                }
            }
        }

        #endregion util

		#region comandEditParticipant     // commandeEditParticipant_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		/// <summary>
		/// Edits the non-user participant that is current and selected in NonUsers, then copies the
		/// saved name, code, description and image into every participation that refers to it in
		/// the group tree.
		/// </summary>
		private void CommandEditParticipant_Executed(object args)
		{

			try
			{
                if (this.NonUsers.CurrentItem == null || !(this.NonUsers.CurrentItem as EvalGroupMemberVM).IsSelectedOnList)
                {
                    Util.MessageBox("Selecione um item da lista para ser editado.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }
                EvalGroupMemberVM vm = this.NonUsers.CurrentItem as EvalGroupMemberVM;
                NonUserParticipant np = vm.Model as NonUserParticipant;
                // CancelEdit can roll ConcurrencyId back to its snapshot value, so the value
                // captured here is written back after the pending edit levels are undone.
                int concurrency = np.ConcurrencyId;
                // CancelEdit is repeated until EditLevel reaches zero, so no leftover edit level
                // from earlier bindings goes into the dialog.
                do { np.CancelEdit(); } while (np.EditLevel > 0);
                np.ConcurrencyId = concurrency; //revert to original concurrency Id
                NonUserParticipantVM nvm = new NonUserParticipantVM(np, this);
                // The model is marked clean only after the dialog view model has been built around
                // it.
                np.MarkMeClean();
                nvm.Parent = this;

				this.Parent.RaiseLockWindowUpdate();
                var e = new GenericInteractionRequestEventArgs(nvm, ModalityType.Modal, Util.App.Title + " - Participante não-usuário", InteractionRequestType.Request, typeof(NonUserParticipantVw), Parent);
                this.Parent.GenericInteractionNotification.Raise(e);
				// The dialog replaces its Model with another instance when the user saves; if it
				// still holds np, nothing was saved. The return still runs the finally block.
				if(nvm.Model == np)
				{
                    //it was cancelled!!!!!!!!
					return;
				}
                //need to clean the current model
                do { nvm.Model.CancelEdit(); } while (nvm.Model.EditLevel > 0);

                // The member view model now points at the saved instance, and MemberTitle-based
                // sorting and display follow it.
                vm.Model = nvm.Model;

				// Clearing and re-adding the sort key makes the list re-sort by the possibly
				// changed title.
				this.NonUsers.SortDescriptions.Clear();
				this.NonUsers.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));

                //now we need to propagate the changes to the child participations that may exist on the Eval tree
                //clenning all existing references to this user! in the evaltree
                foreach (EvalGroupMemberVM group in this.AllEvalGroups)
                {
                    // Scans only each group's direct children, but since AllEvalGroups lists every
                    // group, the whole tree is covered. ConcurrencyId is only increased by one in
                    // memory on each updated participation.
                    IEnumerable<Participation> parts = ((ObservableCollection<EvalGroupMemberVM>)group.Children.SourceCollection).
                        Where(y => y.Model is Participation && (y.Model as Participation).NonUserParticipantId == nvm.Model.Id).Select(y => (y.Model as Participation));
                    NonUserParticipant mod = vm.Model as NonUserParticipant;
                    foreach (Participation p in parts)
                    {
                        p.ImageBytes = mod.ImageBytes;
                        p.CustomerCode = mod.CustomerCode;
                        p.Name = mod.Name;
                        p.Description = mod.Description;
                        p.ConcurrencyId = p.ConcurrencyId + 1;
                    }
                }
                // Runs when the dispatcher is idle, after the re-sort has taken effect. It clears
                // IsSelectedOnList on every non-user and then selects the edited one; the trailing
                // ToList forces the side-effecting Select to run.
                this.Dispatcher.BeginInvoke(new Action<object>(o =>
                {
                    ((ObservableCollection<EvalGroupMemberVM>)this.NonUsers.SourceCollection).ToList().Select(x => { x.IsSelectedOnList = false; return x; }).ToList();
                    vm.IsSelectedOnList = true;
                }
                ), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { null });
			}
			catch (Exception e1)
			{
				Util.ShowEventHandlerError(e1);
			}
            finally
            {
                // Runs on every exit from the try block, including the early returns.
                this.Parent.RaiseUnlockWindowUpdate();
            }
		}


		private bool CanExecute_CommandEditParticipant(object args)
		{
			// Same test as the guard at the start of the handler: a current item that is also
			// marked selected on the list.
			return 
                this.NonUsers.CurrentItem != null && (this.NonUsers.CurrentItem as EvalGroupMemberVM).IsSelectedOnList;	
		}

		#endregion comandEditParticipant     // commandeEditParticipant_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234


		#region commandNewParticipant     // commandNewParticipant_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		/// <summary>
		/// Creates an unsaved non-user participant for the parent's evaluation Id and opens the
		/// participant dialog with it.
		/// </summary>
		private void CommandNewParticipant_Executed(object args)
		{

			try
			{
                NonUserParticipant np =
                    NonUserParticipant.NewNonUserParticipant(this.Parent.Model.Id);

                NonUserParticipantVM nvm = new NonUserParticipantVM(np, this);
                nvm.Parent = this;

				this.Parent.RaiseLockWindowUpdate();
                var e = new GenericInteractionRequestEventArgs(nvm, ModalityType.Modal, Util.App.Title + " - Novo participante não-usuário", InteractionRequestType.Request, typeof(NonUserParticipantVw), Parent);
                this.Parent.GenericInteractionNotification.Raise(e);
				// If the dialog still holds the original instance, nothing was saved; the finally
				// block still unlocks.
				if(nvm.Model == np)
				{
                    //it was cancelled!!!!!!!!
					return;
				}

				this.NonUsers.SortDescriptions.Clear();
				this.NonUsers.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));

                // After the list settles, marks only the item whose Id equals the saved model's Id
                // as selected and clears all the others; each item's Model is cast to
                // NonUserParticipant.
                this.Dispatcher.BeginInvoke(new Action<object>(o =>
                {
                    ((ObservableCollection<EvalGroupMemberVM>)this.NonUsers.SourceCollection).ToList().
                        Select(x => { 
                            if ((x.Model as NonUserParticipant).Id != nvm.Model.Id) 
                            {
                                x.IsSelectedOnList = false;
                            } 
                            else 
                            {
                                x.IsSelectedOnList = true;
                            };
                            return x; 
                        }).ToList();
                }
                ), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { null });
                this.EvalUpdateNeeded = true;
			}
			catch (Exception e1)
			{
				Util.ShowEventHandlerError(e1);
			}
            finally
            {
                this.Parent.RaiseUnlockWindowUpdate();
            }
		}


		private bool CanExecute_CommandNewParticipant(object args)
		{
			return true;	
		}

		#endregion commandNewParticipant     // commandNewParticipant_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234


		#region commandRemove     // commandRemoveParticipants_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		/// <summary>
		/// Deletes every non-user marked IsSelectedOnList, not just the current item, after two
		/// questions: whether to delete at all, and whether to also remove their participations
		/// across this evaluation.
		/// </summary>
		private void CommandRemoveParticipants_Executed(object args)
		{

			try
			{
                List<EvalGroupMemberVM> remList = new List<EvalGroupMemberVM>();
                List<NonUserParticipant> UsrIds = new List<NonUserParticipant>();
				// Iterates the view, so the items are taken in its current sort order; both lists
				// stay index-aligned.
				foreach(EvalGroupMemberVM en in this.NonUsers)
				{
					if(en.IsSelectedOnList)
					{
						remList.Add(en);
                        UsrIds.Add(en.Model as NonUserParticipant);
					}
				}


                if (remList.Count == 0)
                {
                    Util.MessageBox("Selecione os participantes da lista para exclui-los.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                if (Util.MessageBox("Tem certeza de que pretende remover os itens selecionados na lista?", Util.App.Title, 
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.No)
					return;


                bool removeInBranches = false;
                // Answering Yes to the second question makes the delete command receive the
                // evaluation Id; answering No passes string.Empty.
                if (Util.MessageBox("Gostaria de remover todas as participações deste(s) item(ns) neste processo de avaliação?", Util.App.Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.Yes)
                        removeInBranches = true;


                using (new MineRex.WpfHourGlass())
                {
                    if (removeInBranches)
                        cmdDeleteMultipleNonUsers.Execute(UsrIds, this.Parent.Model.Id);
                    else
                        cmdDeleteMultipleNonUsers.Execute(UsrIds, string.Empty);




					// The view models are removed only after the delete command returns; if it
					// throws, they stay in the list and the error is shown.
					foreach(EvalGroupMemberVM v in remList)
						this.NonUsers.Remove(v);

                    //find and remove all instances of these items through the eval tree
                    if (removeInBranches)
                    {
                        List<EvalGroupMemberVM> res = new List<EvalGroupMemberVM>();
                        foreach (EvalGroupMemberVM group in this.AllEvalGroups)
                        {
                            // Joins each group's direct participations to the deleted ids.
                            // Example: with UsrIds holding N1 and N2, and group G holding
                            // participations for N1 and U5, only the N1 node is selected.
                            var lisv = from pa in ((ObservableCollection<EvalGroupMemberVM>)@group.Children.SourceCollection)
                                       where pa.Model is Participation
                                       join np in UsrIds on (pa.Model as Participation).NonUserParticipantId equals np.Id
                                       select pa;
                            res.AddRange(lisv.ToList());
                        }
                        // Matches are collected across all groups first and removed afterwards, so
                        // no group's children collection changes while it is being enumerated.
                        foreach (EvalGroupMemberVM v in res)
                        {
                            v.Parent.RemoveChild(v, false);
                        }

                    }

                    this.EvalUpdateNeeded = true;

				}
			}
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}
		}


		private bool CanExecute_CommandRemoveParticipants(object args)
		{
			// Enabled only when the current item is selected, although the handler acts on every
			// selected item.
			return this.NonUsers.CurrentItem != null && (this.NonUsers.CurrentItem as EvalGroupMemberVM).IsSelectedOnList;	
		}

		#endregion commandRemove     // commandRemoveParticipants_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		#region commandImport     // commandImportParticipants_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		/// <summary>
		/// Imports non-user participants from a text file through the data-import wizard, then adds
		/// the created participants to NonUsers unselected and re-sorts the list.
		/// </summary>
		private void CommandImportParticipants_Executed(object args)
		{
			try
			{
                string[] filenames;
                // Returns silently when the dialog is cancelled; only the first chosen file is
                // used further down.
                if (!Util.ShowOpenFileDialog("Informe o arquivo dos dados a importar", "Arquivos de texto(*.txt)|*.txt", out filenames, ".txt"))
                    return;

                List<DataImportInfo> fields = new List<DataImportInfo>();

                // Name is mandatory and may repeat across rows.
                DataImportInfo info = new DataImportInfo();
                info.TargetFieldname = "Name";
                info.DisplayTargetFieldname = "Nome";
                info.DataType = typeof(string);
                info.AllowDuplicatedValues = true;
                info.Mandatory = true;
                fields.Add(info);

                // CustomerCode is mandatory and must not repeat.
                info = new DataImportInfo();
                info.TargetFieldname = "CustomerCode";
                info.DisplayTargetFieldname = "Código na empresa";
                info.DataType = typeof(string);
                info.AllowDuplicatedValues = false;
                info.Mandatory = true;
                fields.Add(info);

                // The entry with an empty target name is flagged IsNullColumn, the choice for a
                // source column that maps to no field.
                info = new DataImportInfo();
                info.TargetFieldname = "";
                info.DisplayTargetFieldname = "Nenhum campo";
                info.DataType = typeof(string);
                info.IsNullColumn = true; //indicates its the empty record
                fields.Add(info);


                // The importer is created with the evaluation Id and collects the created
                // participants in Result while the wizard runs.
                var importerObj = new NonUserParticipantsImporter(this.Parent.Model.Id);
                var newVM = new DataImporter(
                    "Assitente de importação de dados",
                    filenames[0],
                    fields.ToArray(),
                    importerObj);

                var e = new GenericInteractionRequestEventArgs(newVM, ModalityType.Modal, newVM.Caption, InteractionRequestType.Request, typeof(DataImporterView), this.Parent);
                this.Parent.GenericInteractionNotification.Raise(e);


                // A null or empty Result means nothing was imported, and the lists are left
                // untouched.
                if (importerObj.Result != null && importerObj.Result.Count > 0)
                {
                    using (new MineRex.WpfHourGlass())
                    {

                        this.EvalUpdateNeeded = true;
                        foreach (NonUserParticipant np in importerObj.Result)
                        {
                            EvalGroupMemberVM tmp = new EvalGroupMemberVM(this, np, null, false);
                            tmp.IsSelectedOnList = false;
                            ((ObservableCollection<EvalGroupMemberVM>)this.NonUsers.SourceCollection).Add(tmp);
                        }
                        this.NonUsers.SortDescriptions.Clear();
                        this.NonUsers.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));
                    }
                }

            }
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}
		}


		private bool CanExecute_CommandImportParticipants(object args)
		{
			return true;
		}

		#endregion commandImport     // commandImportParticipants_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234




		#region commandDeleteEvalGroup     // commandDeleteEvalGroup_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		/// <summary>
		/// Deletes the selected group in one of two modes, chosen by
		/// ParticipantsInUATree.FocusedObject: in tree mode the selected tree node, in list mode
		/// the current child of the selected node if it is a group and marked selected. Any other
		/// focus leaves eg null and shows the "nothing selected" message.
		/// </summary>
		private void CommandDeleteEvalGroup_Executed(object args)
		{
			try
			{
                //be careful, there are 2 modes: grouptree or grouplist
                EvalGroup eg = default(EvalGroup);
                EvalGroupMemberVM egvm = default(EvalGroupMemberVM);
                if (this.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree))
                {
                    if (this.SelectedTreeItem != null && this.SelectedTreeItem.Model is EvalGroup)
                    {
                        eg = this.SelectedTreeItem.Model as EvalGroup;
                        egvm = this.SelectedTreeItem;
                    }
                }
                else if (this.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                {
                    if (this.SelectedTreeItem.Children.CurrentItem != null &&
                        (this.SelectedTreeItem.Children.CurrentItem as EvalGroupMemberVM).Model is EvalGroup &&
                        (this.SelectedTreeItem.Children.CurrentItem as EvalGroupMemberVM).IsSelectedOnList)
                    {
                        eg = (this.SelectedTreeItem.Children.CurrentItem as EvalGroupMemberVM).Model as EvalGroup;
                        egvm = this.SelectedTreeItem.Children.CurrentItem as EvalGroupMemberVM;
                    }
                }


                if (eg == null)
                {
                    Util.MessageBox("Nenhum grupo está selecionado para exclusão.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                if (Util.MessageBox("Tem certeza de que pretende excluir o grupo de avaliação '" + eg.Title + "'?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.No)
                    return;

				// The window lock is raised only after both early returns; the finally block
				// raises the unlock on every path, including those returns.
				this.Parent.RaiseLockWindowUpdate();

                using (new MineRex.WpfHourGlass())
                {

                    // The group is deleted in storage first; the view-model tree and the flat list
                    // are updated only if that call succeeds.
                    EvalGroup.DeleteEvalGroup(eg);
                    egvm.Parent.RemoveChild(egvm, false);
                    this.RemoveFromAllEvalGroups(egvm);
                    this.EvalUpdateNeeded = true;
                    // Warnings are rebuilt from scratch, so the deleted group's warnings disappear
                    // along with it.
                    this.Warnings = Warning.GetAllWarnings(this, this.AllEvalGroups);
                }

                Util.MessageBox("Grupo de avaliação excluído com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
            }
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}
            finally
            {
                this.Parent.RaiseUnlockWindowUpdate();
            }
		}


		/// <summary>
		/// Mirrors the selection rules of the delete handler. If reading the focus or selection
		/// throws, the error is shown and the command reports false.
		/// </summary>
		private bool CanExecute_CommandDeleteEvalGroup(object args)
		{
			try
            {

                if (this.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                {
                    return this.SelectedTreeItem != null && this.SelectedTreeItem.Children.CurrentItem != null && 
                        (this.SelectedTreeItem.Children.CurrentItem as EvalGroupMemberVM).IsSelectedOnList &&
                        (this.SelectedTreeItem.Children.CurrentItem as EvalGroupMemberVM).Model is EvalGroup;
                }
                else if (this.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree))
                {
                    return this.SelectedTreeItem != null && this.SelectedTreeItem.Model is EvalGroup;
                }
            }
			catch(Exception e)
			{
				Util.ShowEventHandlerError(e);
			}
			return false;	
		}

		#endregion commandDeleteEvalGroup     // commandDeleteEvalGroup_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		#region commandNewEvalGroup     // commandNewEvalGroup_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		/// <summary>
		/// Creates a group under the selected tree node, which must be of group type. A root with a
		/// null Model gives an empty ParentGroupId, which SetVMParents treats as top level.
		/// </summary>
		private void CommandNewEvalGroup_Executed(object args)
		{
			try
			{
                if (this.SelectedTreeItem == null || this.SelectedTreeItem.MemberType != EvalGroupMemberType.EvalGroup)
                {
                    Util.MessageBox("Selecione um grupo na árvore para ser o item pai do grupo que será criado.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                EvalGroup eg = EvalGroup.NewEvalGroup(this.Parent.Model);
                if (this.SelectedTreeItem.Model != null)
                    eg.ParentGroupId = (this.SelectedTreeItem.Model as EvalGroup).Id;
                else
                    eg.ParentGroupId = string.Empty;

                EvalGroupVM vm = new EvalGroupVM(eg, this);

                var e = new GenericInteractionRequestEventArgs(vm, ModalityType.Modal, Util.App.Title + " - Novo grupo de avaliação", InteractionRequestType.Request, typeof(EvalGroupVw), Parent);
                this.Parent.GenericInteractionNotification.Raise(e);
                // An unchanged Model after the dialog means the user cancelled, and nothing is
                // added.
                if (vm.Model == eg)
                {
                    //it was cancelled!!!!!!!!
                    return;
                }

                // The saved model is brought back to EditLevel zero before it is wrapped in the
                // tree.
                do { vm.Model.CancelEdit(); } while (vm.Model.EditLevel > 0); //clean changes that may have been made in the new object.

                // Added under the selected node and the children re-sorted, then selected once the
                // dispatcher is idle: in list mode the siblings are deselected and the new item
                // selected on the list; in tree mode its parent is expanded and the node selected.
                EvalGroupMemberVM newGroup = new EvalGroupMemberVM(this, vm.Model, this.SelectedTreeItem, true);
                this.SelectedTreeItem.AddChild(newGroup);
                this.SelectedTreeItem.ReorderChildren();

                this.Dispatcher.BeginInvoke(new Action<object>(o =>
                {
                    if (this.ParticipantsInUATree.FocusedObject != null)
                    {
                        if (this.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                        {
                            this.SelectedTreeItem.DeselectChildren();
                            newGroup.IsSelectedOnList = true;
                        }
                        else
                        {
                            newGroup.Parent.IsExpanded = true;
                            newGroup.IsSelected = true;
                        }
                    }
                }
                ), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { null });

                ((ObservableCollection<EvalGroupMemberVM>)this.AllEvalGroups.SourceCollection).Add(newGroup);
                this.EvalUpdateNeeded = true;
                // The flat list gains the new group before the warnings are rebuilt, so a new
                // group without evaluators gets its warning at once.
                this.Warnings = Warning.GetAllWarnings(this, this.AllEvalGroups);
            }
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}
		}


		private bool CanExecute_CommandNewEvalGroup(object args)
		{
			// The root qualifies only if its MemberType is EvalGroup; any non-group node disables
			// the command.
			return this.SelectedTreeItem != null && this.SelectedTreeItem.MemberType == EvalGroupMemberType.EvalGroup ;
		}

		#endregion commandNewEvalGroup     // commandNewEvalGroup_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		#region commandEditEvalGroup     // commandEditEvalGroup_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		/// <summary>
		/// Edits the group chosen by the same tree-or-list rule as delete. In list mode a current
		/// child that is not selected on the list counts as no selection.
		/// </summary>
		private void CommandEditEvalGroup_Executed(object args)
		{
			try
			{
                EvalGroupMemberVM selGroupVM = this.SelectedTreeItem;
                if (selGroupVM != null && this.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                {
                    selGroupVM = selGroupVM.Children.CurrentItem as EvalGroupMemberVM;
                    if (selGroupVM != null && !selGroupVM.IsSelectedOnList)
                        selGroupVM = null;
                }
                if (selGroupVM == null || !(selGroupVM.Model is EvalGroup))
                {
                    Util.MessageBox("Selecione um grupo da árvore para editá-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                EvalGroup eg = selGroupVM.Model as EvalGroup;
                int concurrency = eg.ConcurrencyId;
                // Pending edit levels are undone before the dialog opens and the captured
                // ConcurrencyId is restored, as in the participant edit.
                do { eg.CancelEdit(); } while (eg.EditLevel > 0);
                eg.ConcurrencyId = concurrency; //revert to original concurrency Id

                EvalGroupVM vm = new EvalGroupVM(eg, this);
                eg.MarkMeClean();
                vm.Parent = this;

                var e = new GenericInteractionRequestEventArgs(vm, ModalityType.Modal, Util.App.Title + " - Grupo de avaliação", InteractionRequestType.Request, typeof(EvalGroupVw), Parent);
                this.Parent.GenericInteractionNotification.Raise(e);
                if (vm.Model == eg)
                {
                    //it was cancelled!!!!!!!!
                    return;
                }

                //updating the model members

                EvalGroupMemberVM parent = selGroupVM.Parent;
                // After a save the old member view model is replaced rather than updated: it is
                // detached from its parent and from the flat list, and a new one wrapping the
                // saved model takes its place.
                parent.RemoveChild(selGroupVM, false);
                this.RemoveFromAllEvalGroups(selGroupVM);

                do { vm.Model.CancelEdit(); } while (vm.Model.EditLevel > 0);
                EvalGroupMemberVM group = new EvalGroupMemberVM(this, vm.Model, parent, true);
                parent.AddChild(group);
                ((ObservableCollection<EvalGroupMemberVM>)this.AllEvalGroups.SourceCollection).Add(group);
                // Re-sorting after adding places the edited group by its possibly new title.
                parent.ReorderChildren();

                // The selection runs at idle time, after the parent's children view has re-sorted:
                // a list selection in list mode, a tree selection otherwise.
                this.Dispatcher.BeginInvoke(new Action<object>(o =>
                {
                    if (this.ParticipantsInUATree.FocusedObject != null)
                    {
                        if (this.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                        {
                            parent.DeselectChildren();
                            group.IsSelectedOnList = true;
                        }
                        else
                            group.IsSelected = true;
                    }
                }
                ), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { null });
                
                EvalUpdateNeeded = true;
                this.Warnings = Warning.GetAllWarnings(this, this.AllEvalGroups);
            }
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}
		}


		/// <summary>
		/// Same rules as CanExecute_CommandDeleteEvalGroup; an exception is shown and the command
		/// is disabled.
		/// </summary>
		private bool CanExecute_CommandEditEvalGroup(object args)
		{
			try
            {
                if (this.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupChildrenList))
                {
                    return this.SelectedTreeItem != null && this.SelectedTreeItem.Children.CurrentItem != null &&
                        (this.SelectedTreeItem.Children.CurrentItem as EvalGroupMemberVM).IsSelectedOnList &&
                        (this.SelectedTreeItem.Children.CurrentItem as EvalGroupMemberVM).Model is EvalGroup;
                }
                else if (this.ParticipantsInUATree.FocusedObject.Equals(UAFocusedObjectType.EvalGroupTree))
                {
                    return this.SelectedTreeItem != null && this.SelectedTreeItem.Model is EvalGroup;
                }

			}
			catch(Exception e)
			{
				Util.ShowEventHandlerError(e);
			}
			return false;	
		}

		#endregion commandEditEvalGroup     // commandEditEvalGroup_Executed - CanExecute method - dd92ca09-0bad-4490-98ea-292e9459a234

		#endregion command handling

        #region public methods ---------------------------------

        /// <summary>
        /// Unsubscribes the group view model's OnModelPropertyChanged from the parent EVAL's
        /// PropertyChanged, then removes it from the flat list. The unsubscription matches because
        /// delegates with the same target and method compare equal. Any exception from either step
        /// is caught and ignored.
        /// </summary>
        public void RemoveFromAllEvalGroups(EvalGroupMemberVM g)
        {
            try
            {
                ((MyCSLAViewModel<EVAL>)this.Parent).Model.PropertyChanged -= new PropertyChangedEventHandler(g.OnModelPropertyChanged);
                ((ListCollectionView)this.AllEvalGroups).Remove(g);
            }
            catch { }
        }


        #endregion public methods ------------------------------

	}
}

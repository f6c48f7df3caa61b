/*
 * Lists every user group, each wrapped in a UGMemberVM, in a ListCollectionView that serves as
 * Model. Ctrl+V is bound to the Paste command, whose execution is forwarded to the parent
 * UsersXGroupsVM. Paste is enabled only when a group is selected, the group or members list has
 * focus, and the clipboard holds one of three copy/cut formats. For drag and drop it accepts
 * multi-user data or a dragged UGMemberVM, hands drops to the selected group item, and never
 * starts a drag itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineRex.ViewModels;
using BusinessPA.BusObjects;
using MineRex;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Data;
using ClientPA.Behaviours;
using System.Windows;
using System.Windows.Input;
using Csla.Validation;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Wpf ViewModel for a USERGROUP MYCSLABO
    /// This ViewModel contains the MyCSLABO and properties needed for the binding between the MYCSLABO and the controls on the view
    /// </summary>
    [Serializable]
    public class UserGroupsVM : MyCSLAViewModel<ListCollectionView>, ISetCommandbindings, IFocusedObject, IDragDropViewModel
    {

        private InputBindingCollection m_InputBindings;
        private CommandBindingCollection m_CommandBindings;
        private UGMemberVM m_SelectedGroupListItem;
        private UGMemberVM m_SelectedListItem;
        private IUserVMParent m_Parent;
        /// <summary>
        /// Starts on the users list, so paste stays disabled until focus moves to the group list or
        /// the members list.
        /// </summary>
        private object m_FocusedObject = UAFocusedObjectType.UsersList;

        public UserGroupsVM(UsersXGroupsVM parent)
        {
            using (new WpfHourGlass())
            {
                Parent = parent;

                // Select is deferred; the ObservableCollection constructor enumerates it, so the
                // groups are fetched and wrapped once, inside the hourglass. Each wrapper receives
                // this view model as its owner.
                IEnumerable<UGMemberVM> itens = colUSERGROUP.GetcolUSERGROUP().Select(x => new UGMemberVM(this, x));
                Model = new ListCollectionView(new ObservableCollection<UGMemberVM>(itens));

                CommandBindings = new CommandBindingCollection();
                InputBindings = new InputBindingCollection();
                CommandBinding cmdb = new CommandBinding(ApplicationCommands.Paste, ExecutedCommandPaste, CanExecuteCommandPaste);
                CommandBindings.Add(cmdb);

                // Maps Ctrl+V to ApplicationCommands.Paste; the command binding above supplies
                // what Paste does and when it is allowed.
                KeyBinding cmdk = new KeyBinding(ApplicationCommands.Paste, Key.V, ModifierKeys.Control);
                InputBindings.Add(cmdk);

            }
        }

        public bool ControlKeyPressed { get; set; }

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
        public CommandBindingCollection CommandBindings {
            get { return m_CommandBindings; }
            set {
              if (m_CommandBindings != value) {
                m_CommandBindings = value;
                OnPropertyChanged("CommandBindings");
              }
            }
        }
        public UGMemberVM SelectedGroupListItem
        {
            get { return m_SelectedGroupListItem; }
            set
            {
                if (m_SelectedGroupListItem != value)
                {
                    m_SelectedGroupListItem = value;
                    OnPropertyChanged("SelectedGroupListItem");
                }
            }
        }
        public UGMemberVM SelectedListItem
        {
            get { return m_SelectedListItem; }
            set
            {
                if (m_SelectedListItem != value)
                {
                    m_SelectedListItem = value;
                    OnPropertyChanged("SelectedListItem");
                }
            }
        }

        public object FocusedObject {
            get {
                return this.m_FocusedObject;
            }
            set {
                if (this.m_FocusedObject != value) {
                    this.m_FocusedObject = value;
                    OnPropertyChanged("FocusedObject");
                    // Paste's CanExecute depends on FocusedObject, so WPF is asked to re-query
                    // command states after each change.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }
        public IUserVMParent Parent
        {
            get { return m_Parent;  }
            set {
                if (m_Parent != value) {
                    m_Parent = value;
                    OnPropertyChanged("Parent");
                }
            }
        }

        public void HandleDrop(object argdata)
        {
            // Drops go to the currently selected group; with no selection the drop is ignored.
            if (SelectedGroupListItem != null)
                SelectedGroupListItem.HandleDrop(argdata);
        }
        public void HandleDragEnter(object argdata, out DragDropEffectsVM effect)
        {
            // The "MultipleUsers" format is checked first: if present, the effect is Move only
            // when its data is a DragDropListCollectionView. Otherwise the data must be present
            // under the UGMemberVM type name and be a UGMemberVM to get Move; every other case
            // gives None.
            var dataObject = argdata as IDataObject;
            string dataFormat = null;
            string typeofThis = typeof(UGMemberVM).ToString();
            if (dataObject.GetDataPresent("MultipleUsers"))
            {
                dataFormat = "MultipleUsers";
            }
            else if (!dataObject.GetDataPresent(typeofThis))
            {
                effect = DragDropEffectsVM.None;
                return;
            }
            if (!string.IsNullOrEmpty(dataFormat))
            {
                if (dataObject.GetData(dataFormat) is DragDropListCollectionView)
                {
                    effect = DragDropEffectsVM.Move;
                }
                else
                {
                    effect = DragDropEffectsVM.None;
                }
                return;
            }
            if (dataObject.GetDataPresent(typeofThis))
            {
                if (dataObject.GetData(typeofThis) is UGMemberVM)
                {
                    effect = DragDropEffectsVM.Move;
                }
                else
                {
                    effect = DragDropEffectsVM.None;
                }
            }
            else
            {
                effect = DragDropEffectsVM.None;
            }
        }
        public void HandleMouseMove(out object data, out DragDropEffectsVM effect)
        {
            // Only a drop target: this view model never supplies drag data.
            effect = DragDropEffectsVM.None;
            data = null;
        }
        private void ExecutedCommandPaste(object sender, ExecutedRoutedEventArgs e)
        {
            (Parent as UsersXGroupsVM).PasteCommandExecuted(sender, e);
        }
        private void CanExecuteCommandPaste(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Example: a group selected, FocusedObject = MembersList and "CutUserXGroups" on
                // the clipboard give true. If an exception is thrown it is shown, and CanExecute
                // keeps its default of false.
                e.CanExecute =
                    SelectedGroupListItem != null &&
                    (FocusedObject.Equals(UAFocusedObjectType.UserGroupList) || FocusedObject.Equals(UAFocusedObjectType.MembersList)) &&
                    (Clipboard.ContainsData("CopyUsers") || Clipboard.ContainsData("CopyUserXGroups") || Clipboard.ContainsData("CutUserXGroups"));

            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Reordena o ListCollectionView conforme o desejado.
        /// </summary>
        public void ReorderModel()
        {
            // Clearing first keeps sorts from stacking up across calls, leaving a single ascending
            // sort on MemberTitle.
            Model.SortDescriptions.Clear();
            Model.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));
        }
        /// <summary>
        /// Removes the first group whose Id matches; returning right after Remove stops at one
        /// removal and keeps the loop from enumerating a collection it has just changed.
        /// </summary>
        public void RemoveUSERGROUP(string id) {
            foreach (UGMemberVM item in Model) {
                if ((item.Model as USERGROUP).Id == id) {
                    Model.Remove(item);
                    return;
                }
            }
        }
    }
}

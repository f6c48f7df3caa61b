/*
 * Builds the view model for a drag-and-drop tree of administrative units beside a flat list of
 * users, and decides when cut and paste are available. The constructor loads every user into Users
 * and puts a single root unit into Model, whose drop and drag-enter handlers come from that root
 * member. Each member gets a reference back to this tree. The selection and focus properties raise
 * change notifications, and the command checks read them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ClientPA.Behaviours;
using Csla.Wpf;
using MineRex.ViewModels;

namespace ClientPA.ViewModels
{
    public class ParticipantsInUATreeVM : MyCSLAViewModel<DragDropListCollectionView>, IFocusedObject
    {
        #region Private Fields
        private EVALGroupsEditorVM m_Parent;
        private DragDropListCollectionView m_Users;
        private ParticipantsInUAMemberVM m_SelectedTreeItem;
        private ParticipantsInUAMemberVM m_SelectedListItem;
        /// <summary>
        /// Starts as a boxed int 0, which equals neither UAFocusedObjectType value, so both command
        /// checks answer false until a focus value is set.
        /// </summary>
        private object m_FocusedObject = 0;
        #endregion

        #region Constructor
        public ParticipantsInUATreeVM(EVALGroupsEditorVM parent)
        {
            try
            {
                // Inicio propriedades
                Parent = parent;
                // Users are sorted by Name, then by CustomerCode, so two users named Ana with
                // codes 7 and 3 appear with code 3 first; this view gets no drag handlers.
                Users = new DragDropListCollectionView(new System.Collections.ObjectModel.ObservableCollection<ParticipantsInUAMemberVM>(BusinessPA.BusObjects.colUSER.GetcolUSER().OrderBy(u => u.Name).ThenBy(u => u.CustomerCode).Select(u => new ParticipantsInUAMemberVM(null, u, null, false))), null, null, null);
                // Gives each wrapped user a reference to this tree after the wrappers are built.
                foreach (ParticipantsInUAMemberVM item in Users)
                    item.ParticipantsInUATree = this;

                // Any failure while fetching the root unit leaves the constructor through the
                // rethrow below.
                BusinessPA.BusObjects.UnidadeAdministrativa uniadminraiz = BusinessPA.BusObjects.cmdGetUnidadeAdministrativaRaiz.Execute();
                ParticipantsInUAMemberVM ua = new ParticipantsInUAMemberVM(this, uniadminraiz, null, false);
                ua.ParticipantsInUATree = this;

                // Drops and drag-enter events on the tree view go to the root member's handlers,
                // so the root has to exist before this view is created.
                Model = new DragDropListCollectionView(new System.Collections.ObjectModel.ObservableCollection<ParticipantsInUAMemberVM>(),
                    ua.HandleDrop, ua.HandleDragEnter, null);

                (Model.SourceCollection as System.Collections.ObjectModel.ObservableCollection<ParticipantsInUAMemberVM>).Add(ua);

                // Fim propriedades
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Reads index 0, where the constructor placed the only root unit.
        /// </summary>
        public ParticipantsInUAMemberVM Root
        {
            get
            {
                if (Model != null)
                    return Model.GetItemAt(0) as ParticipantsInUAMemberVM;
                else
                    return null;
            }
        }

        public EVALGroupsEditorVM Parent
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

        public DragDropListCollectionView Users
        {
            get { return m_Users; }
            set
            {
                if (m_Users != value)
                {
                    m_Users = value;
                    OnPropertyChanged("Users");
                }
            }
        }

        public ParticipantsInUAMemberVM SelectedTreeItem
        {
            get { return m_SelectedTreeItem; }
            set
            {
                if (m_SelectedTreeItem != value)
                {
                    m_SelectedTreeItem = value;
                    OnPropertyChanged("SelectedTreeItem");
                }
            }
        }
        public ParticipantsInUAMemberVM SelectedListItem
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
        #endregion

        #region IFocusedObject Members

        public object FocusedObject
        {
            get { return m_FocusedObject; }
            set
            {
                if (m_FocusedObject != value)
                {
                    m_FocusedObject = value;
                    OnPropertyChanged("FocusedObject");
                }
            }
        }

        #endregion

        /// <summary>
        /// Paste is offered only while the members list or tree has focus, the clipboard holds data
        /// under either the cut or the copy format name, and a tree item is selected. Because
        /// CanExecute is cleared first, an exception leaves paste disabled after the error is
        /// shown.
        /// </summary>
        private void PasteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = false;
                if (FocusedObject.Equals(UAFocusedObjectType.MembersList) || FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                    e.CanExecute = (Clipboard.ContainsData("CutParticipantsInUA") || Clipboard.ContainsData("CopyParticipantsInUA")) &&
                                   SelectedTreeItem != null;
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// With tree focus, any selected node except the root can be cut. With list focus, the
        /// selected tree node must be an UnidadeAdministrativa whose children view has a current
        /// item marked IsSelectedOnList. With any other focus, cut stays disabled.
        /// </summary>
        private void CutCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = false;
                if (FocusedObject.Equals(UAFocusedObjectType.MembersTree))
                    e.CanExecute = SelectedTreeItem != null && !SelectedTreeItem.IsRoot;
                else if (FocusedObject.Equals(UAFocusedObjectType.MembersList))
                    e.CanExecute = SelectedTreeItem != null &&
                                   SelectedTreeItem.Model is BusinessPA.BusObjects.UnidadeAdministrativa &&
                                   SelectedTreeItem.Children.CurrentItem != null &&
                                   (SelectedTreeItem.Children.CurrentItem as ParticipantsInUAMemberVM).IsSelectedOnList;
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
    }
}

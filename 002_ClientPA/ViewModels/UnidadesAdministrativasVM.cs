/*
 * Backs a tree of administrative units and their users, kept in a DragDropListCollectionView whose
 * source collection holds one top-level member, which supplies the view's drop and drag-enter
 * callbacks. Users and units reach a new unit by two paths: a Paste command bound to Ctrl+V that
 * reads member ids from the clipboard under a copy or a cut format, and HandleDrop, which takes
 * either one dragged tree node or the selected rows of a list view. Both paths change each model's
 * parent id while recording the old value, save the batch, restore the recorded ids if saving
 * fails, then relink the view-model nodes under the target and reorder its children.
 * SelectedTreeItem is the target for both paths, and FocusedObject decides whether a paste runs
 * and how a dragged node is selected afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Data;
using System.Xml.Serialization;
using BusinessPA.BusObjects;
using MineRex;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using ClientPA.Behaviours;
using MineRex.ViewModels;




namespace ClientPA.ViewModels
{
	/// <summary>
	/// Model's source is an ObservableCollection&lt;UAMemberVM&gt; holding only the root member, so
	/// index 0 of the view is always read as the root.
	/// </summary>
	[Serializable]
	public class UnidadesAdministrativasVM : MyCSLAViewModel<DragDropListCollectionView>, ISetCommandbindings, IFocusedObject, IDragDropViewModel, IGetReadOnlySelectedItem
  {
    /// <summary>
    /// Both binding collections are created in the constructor and exposed so the view can attach
    /// them; they hold only the Paste command and its Ctrl+V key.
    /// </summary>
    InputBindingCollection m_InputBindings;
    CommandBindingCollection m_CommandBindings;

    /// <summary>
    /// UsersList matches neither MembersTree nor MembersList, so a paste returns without effect
    /// until the focus is set to one of those two values.
    /// </summary>
    private object m_FocusedObject = UAFocusedObjectType.UsersList;
    private object m_SelectedItem;

    /// <summary>
    /// Target node for both paste and drop; HandleDrop substitutes the root when it is null.
    /// </summary>
    private UAMemberVM m_SelectedTreeItem;

    public UAMemberVM SelectedTreeItem
    {
      get
      {
          return m_SelectedTreeItem;
      }
      set
      {
          if (m_SelectedTreeItem != value)
          {
              m_SelectedTreeItem = value;
              this.OnPropertyChanged("SelectedTreeItem");
          }
      }
    }

    private UAMemberVM m_SelectedListItem;

    public UAMemberVM SelectedListItem
    {
        get
        {
            return m_SelectedListItem;
        }
        set
        {
            if (m_SelectedListItem != value)
            {
                m_SelectedListItem = value;
                this.OnPropertyChanged("SelectedListItem");
            }
        }
    }

    private UsersEditorVM m_Parent;
    /// <summary>
    /// The editor that owns this tree: the copy path looks up users in its Model's source
    /// collection and raises its CloseNotification on a fatal failure.
    /// </summary>
    public UsersEditorVM Parent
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
    /// Loads the top unit, wraps it as the only item of Model and registers Paste; the hourglass
    /// stays up until construction ends.
    /// </summary>
    public UnidadesAdministrativasVM(UsersEditorVM parent)
    {
      using (WpfHourGlass hourglass = new WpfHourGlass())
      {
        System.Windows.Input.CommandBinding commandbindingPaste;
        System.Windows.Input.KeyBinding keysPaste;
        Parent = parent;
        UnidadeAdministrativa unidadeAdministrativaRaiz = cmdGetUnidadeAdministrativaRaiz.Execute();
        UAMemberVM member = new UAMemberVM(this, unidadeAdministrativaRaiz, null, false);
        // HandleDrop reads SelectedTreeItem.UnidadesAdministrativas.FocusedObject, so each member
        // needs this back-reference.
        member.UnidadesAdministrativas = this;
        // The collection view's drop and drag-enter callbacks are the root member's handlers, not
        // this class's HandleDrop and HandleDragEnter; no mouse-move callback is given.
        this.Model = new DragDropListCollectionView(new ObservableCollection<UAMemberVM>(), member.HandleDrop, member.HandleDragEnter, null);
        (this.Model.SourceCollection as ObservableCollection<UAMemberVM>).Add(member);
        member.IsExpanded = true;
        CommandBindings = new CommandBindingCollection();
        InputBindings = new InputBindingCollection();
        // The command binding ties ApplicationCommands.Paste to the two handlers below, and the
        // KeyBinding routes Ctrl+V to that same command.
        commandbindingPaste = new System.Windows.Input.CommandBinding(System.Windows.Input.ApplicationCommands.Paste, ExecutedCommandPaste, CanExecuteCommandPaste);
        CommandBindings.Add(commandbindingPaste);
        keysPaste = new System.Windows.Input.KeyBinding(ApplicationCommands.Paste, Key.V, ModifierKeys.Control);
        InputBindings.Add(keysPaste);
      }
    }

    public InputBindingCollection InputBindings
    {
      get
      {
        return m_InputBindings;
      }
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
    /// Returns null when Model is unset, and also when the first item is not a UAMemberVM, because
    /// of the as cast.
    /// </summary>
    public UAMemberVM Root
    {
      get
      {
        if (this.Model != null)
        {
          return this.Model.GetItemAt(0) as UAMemberVM;
        }
        return null;
      }
    }

    public CommandBindingCollection CommandBindings
    {
      get
      {
        return m_CommandBindings;
      }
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
    /// The field is typed object, so != compares references: assigning a newly boxed enum value
    /// raises PropertyChanged even if the value is equal. Readers therefore compare with Equals.
    /// </summary>
    public object FocusedObject
    {
      get
      {
        return m_FocusedObject;
      }
      set
      {
        if (m_FocusedObject != value)
        {
          m_FocusedObject = value;
          OnPropertyChanged("FocusedObject");
        }
      }
    }
    public bool ControlKeyPressed { get; set; }

    /// <summary>
    /// Maps the interface's untyped selection onto SelectedTreeItem; a value that is not a
    /// UAMemberVM becomes null through the as cast.
    /// </summary>
    object IGetReadOnlySelectedItem.SelectedItem
    {
      get
      {
        return this.SelectedTreeItem;
      }
      set
      {
        if (SelectedTreeItem != value)
          SelectedTreeItem = value as UAMemberVM;
      }
    }
    /// <summary>
    /// Pastes clipboard members into SelectedTreeItem. The copy format moves only users; the cut
    /// format moves users and units. Exceptions thrown or rethrown in the body, including
    /// InfoException messages, end at the outer catch, which shows them.
    /// </summary>
    void ExecutedCommandPaste(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
    {
      try
      {
        using (WpfHourGlass hourglass = new WpfHourGlass())
        {
          UAMemberVM uaPai = null;
          // Runs only when focus is on the members tree or list and the target wraps a unit;
          // otherwise it returns without a message.
          if ((FocusedObject.Equals(UAFocusedObjectType.MembersTree) || FocusedObject.Equals(UAFocusedObjectType.MembersList)) && SelectedTreeItem != null
              && SelectedTreeItem.Model is UnidadeAdministrativa)
          {
            uaPai = SelectedTreeItem;
          }
          else
            return;

          // The copy format is checked first, so when both formats are present the cut data is
          // ignored.
          if (System.Windows.Clipboard.ContainsData("CopyUAMemberVM"))
          {
            // Anything other than a List<UAMemberData> under this format yields null and ends the
            // paste.
            List<UAMemberData> clipboardItems = Clipboard.GetDataObject().GetData("CopyUAMemberVM") as List<UAMemberData>;
            if (clipboardItems == null)
              return;
            // Copied members are matched in the parent editor's collection, not in this tree. The
            // join keeps clipboard order: ids {5, 9} against users 5, 7, 9 give [5, 9].
            IEnumerable<UAMemberVM> allUAMembers = (Parent.Model.SourceCollection as IEnumerable<UAMemberVM>);

            List<UAMemberVM> membersVM = new List<UAMemberVM>(from m in clipboardItems
                                                              join u in allUAMembers.AsEnumerable()
                                                              on m.Id equals (u.Model as User).Id
                                                              select u);

            // Parallel lists: usersPastedMoved[i] held unit oldidUA[i] before the change, and
            // every rollback loop relies on this index pairing.
            List<User> usersPastedMoved = new List<User>();
            List<string> oldidUA = new List<string>();

            foreach (UAMemberVM item in membersVM)
            {
              User user = item.Model as User;
              if (user != null)
              {
                // Thrown before this user's id changes; the outer catch shows the message.
                if (uaPai.IsRoot)
                {
                  throw new InfoException("Não é possível colar usuários diretamente no item raiz.");
                }

                oldidUA.Add(user.IdUnidadeAdministrativa);
                user.IdUnidadeAdministrativa = (uaPai.Model as UnidadeAdministrativa).Id;

                usersPastedMoved.Add(user);
              }
              else
              {
                // A non-user member ends the copy: ids already changed are restored, a message is
                // shown and nothing is saved.
                for (int x = 0; x < oldidUA.Count; x++)
                {
                  usersPastedMoved[x].IdUnidadeAdministrativa = oldidUA[x];
                }
                //illegal drag and drop, message.
                MineRex.Util.MessageBox(@"Não é permitido copiar unidades administrativas, apenas move-las.", MineRex.Util.App.Title, MessageBoxButton.OK,
                MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                return;
              }
            }

            try
            {
              // All users are saved in one call. On failure every recorded unit id is restored and
              // the exception goes on to the outer handler.
              cmdUpdateMultipleUsers.Execute(usersPastedMoved);
            }
            catch (Exception ex)
            {
              for (int x = 0; x < oldidUA.Count; x++)
              {
                usersPastedMoved[x].IdUnidadeAdministrativa = oldidUA[x];
              }
              throw ex;
            }

            try
            {
              // Relinking runs only after a successful save. A node with a Parent moves directly;
              // a node without one comes from the flat list, so its tree counterpart is found by
              // user id and moved, or created under uaPai when absent.
              foreach (UAMemberVM item in membersVM)
              {
                if (item.Model is User)
                {
                  if (item.Parent != null)
                  {
                    item.Parent.RemoveChild(item);
                    uaPai.AddChild(item);
                  }
                  else
                  {
                    UAMemberVM puaUaMember = Root.FindMember((item.Model as User).Id, UAMemberType.User);
                    if (puaUaMember == null)
                    {
                      puaUaMember = new UAMemberVM(this, item.Model, uaPai, false);
                    }
                    else
                      //Raizes não devem ter Parent.  Mas é só CAUtela
                      if (puaUaMember.Parent != null)
                      {
                        puaUaMember.Parent.RemoveChild(puaUaMember);
                      }
                    uaPai.AddChild(puaUaMember);
                  }
                }
              }
            }
            catch (Exception ex)
            {
              // At this point the data is saved but the tree may be half relinked, so the error is
              // shown and the editor is asked to close.
              MineRex.Util.ShowEventHandlerError(ex);
              MineRex.Util.MessageBox("Erro fatal. Esta operação não pode continuar.", MineRex.Util.App.Title, MessageBoxButton.OK,
              MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
              Parent.CloseNotification.Raise(null);
              return;
            }
          }
          else if (System.Windows.Clipboard.ContainsData("CutUAMemberVM"))
          {
            // Cut members are resolved in this tree by id and member type, since they were taken
            // from it.
            List<UAMemberData> CUTObjs = Clipboard.GetDataObject().GetData("CutUAMemberVM") as List<UAMemberData>;
            if (CUTObjs == null)
              return;
            List<UAMemberVM> objsCUT = new List<UAMemberVM>();
            List<User> usersCUT = new List<User>();
            List<UnidadeAdministrativa> uasCUT = new List<UnidadeAdministrativa>();
            List<string> oldidUA = new List<string>();
            // Two pairs of parallel lists: usersCUT with oldidUA and uasCUT with oldidpai. Every
            // abort path restores both pairs before leaving.
            List<string> oldidpai = new List<string>();

            UAMemberVM Raiz = (this.Model.GetItemAt(0) as UAMemberVM);

            foreach (UAMemberData item in CUTObjs)
            {
              // A member that cannot be found in the tree undoes all changes so far and throws a
              // generic exception.
              UAMemberVM memberVM = Raiz.FindMember(item.Id, item.MemberType);
              if (memberVM == null)
              {
                for (int x = 0; x < oldidUA.Count; x++)
                {
                  usersCUT[x].IdUnidadeAdministrativa = oldidUA[x];
                }
                for (int x = 0; x < oldidpai.Count; x++)
                {
                  uasCUT[x].IdPai = oldidpai[x];
                }
                throw new Exception("Erro na localização de dados de objeto sendo movido.");
              }

              objsCUT.Add(memberVM);

              if (memberVM.Model is User)
              {
                // Users cannot be placed in the root; all changes are undone before the
                // InfoException.
                if (uaPai.IsRoot)
                {
                  for (int x = 0; x < oldidUA.Count; x++)
                  {
                    usersCUT[x].IdUnidadeAdministrativa = oldidUA[x];
                  }
                  for (int x = 0; x < oldidpai.Count; x++)
                  {
                    uasCUT[x].IdPai = oldidpai[x];
                  }
                  throw new InfoException("Não é possível colar usuários diretamente no item raiz.");
                }
                User user = memberVM.Model as User;
                oldidUA.Add(user.IdUnidadeAdministrativa);
                user.IdUnidadeAdministrativa = (uaPai.Model as UnidadeAdministrativa).Id;
                usersCUT.Add(user);
              }
              else
              {
                // Refuses moving a unit into itself or into one of its descendants. For example,
                // cutting unit A and pasting into its child B gives uaPai = B, the ancestor check
                // against A succeeds, and everything is restored.
                if ((memberVM == uaPai) || (uaPai.DoVerifyIfIsAncestor(memberVM as UAMemberVM)))
                {
                  for (int x = 0; x < oldidUA.Count; x++)
                  {
                    usersCUT[x].IdUnidadeAdministrativa = oldidUA[x];
                  }
                  for (int x = 0; x < oldidpai.Count; x++)
                  {
                    uasCUT[x].IdPai = oldidpai[x];
                  }
                  //illegal drag and drop, message.
                  MineRex.Util.MessageBox(@"Uma unidade não pode ser movida para si mesma ou um de seus descendentes.", MineRex.Util.App.Title, MessageBoxButton.OK,
                  MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                  return;
                }

                UnidadeAdministrativa ua = memberVM.Model as UnidadeAdministrativa;
                oldidpai.Add(ua.IdPai);
                ua.IdPai = (uaPai.Model as UnidadeAdministrativa).Id;
                uasCUT.Add(ua);

              }
            }

            // Users are saved and relinked before units. If the later unit save fails, only the
            // units' IdPai values are restored, and the users stay moved.
            if (usersCUT.Count > 0)
            {
              try
              {
                cmdUpdateMultipleUsers.Execute(usersCUT);
              }
              catch (Exception ex)
              {
                // Nothing has been saved yet when this fails, so both users and units are
                // reverted.
                for (int x = 0; x < oldidUA.Count; x++)
                {
                  usersCUT[x].IdUnidadeAdministrativa = oldidUA[x];
                }
                for (int x = 0; x < oldidpai.Count; x++)
                {
                  uasCUT[x].IdPai = oldidpai[x];
                }
                throw ex;
              }

              try
              {
                foreach (UAMemberVM item in objsCUT)
                {
                  if (item.Model is User)
                  {
                    // Cut members were found in this tree, so each moved node has a Parent to
                    // detach from.
                    item.Parent.RemoveChild(item);
                    uaPai.AddChild(item);
                  }
                }
              }
              catch (Exception ex)
              {
                MineRex.Util.ShowEventHandlerError(ex);
                MineRex.Util.MessageBox("Erro fatal. Esta operação não pode continuar.", MineRex.Util.App.Title, MessageBoxButton.OK,
                MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                // Unlike the copy path, this raises this view model's own CloseNotification.
                CloseNotification.Raise(null);
                return;
              }
            }

            if (uasCUT.Count > 0)
            {
              try
              {
                // Units are saved in a single batch. The catch below reverts only IdPai, because
                // the users were already saved.
                cmdUpdateMultipleUnidadesAdministrativas.Execute(uasCUT);
              }
              catch (Exception ex)
              {
                for (int x = 0; x < oldidpai.Count; x++)
                {
                  uasCUT[x].IdPai = oldidpai[x];
                }
                throw ex;
              }

              try
              {
                foreach (UAMemberVM item in objsCUT)
                {
                  if (item.Model is UnidadeAdministrativa)
                  {
                    item.Parent.RemoveChild(item);
                    uaPai.AddChild(item);
                  }
                }
              }
              catch (Exception ex)
              {
                MineRex.Util.ShowEventHandlerError(ex);
                MineRex.Util.MessageBox("Erro fatal. Esta operação não pode continuar.", MineRex.Util.App.Title, MessageBoxButton.OK,
                MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                CloseNotification.Raise(null);
                return;
              }
            }
          }

          // Reached after either branch, and also when neither clipboard format is present: the
          // target is selected and its children reordered.
          uaPai.IsSelected = true;
          uaPai.ReorderChildren();
        }
      }
      catch (Exception hannibal)
      {
        MineRex.Util.ShowEventHandlerError(hannibal);
      }
    }

    /// <summary>
    /// Enables Paste when a tree item is selected and either format is on the clipboard. Focus and
    /// the target's model type are not checked here, so Execute can still return silently. If
    /// clipboard access throws, the error is shown and CanExecute keeps its default of false.
    /// </summary>
    void CanExecuteCommandPaste(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
    {
      try
      {
        e.CanExecute = this.SelectedTreeItem != null && (System.Windows.Clipboard.ContainsData("CopyUAMemberVM") || System.Windows.Clipboard.ContainsData("CutUAMemberVM"));
      }
      catch (Exception hannibal)
      {
        MineRex.Util.ShowEventHandlerError(hannibal);
      }
    }

    /// <summary>
    /// Drops onto SelectedTreeItem. The data is either one UAMemberVM dragged from the tree or a
    /// DragDropListCollectionView whose rows marked IsSelectedOnList are moved.
    /// </summary>
    public void HandleDrop(Object argdata)
    {
      using (WpfHourGlass hourglass = new WpfHourGlass())
      {
        // A user node cannot receive members.
        if (SelectedTreeItem != null && SelectedTreeItem.Model is User)
        {
          MineRex.Util.MessageBox("Objetos só podem ser movidos ou copiados para dentro de unidades administrativas.", MineRex.Util.App.Title, MessageBoxButton.OK,
          MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
          return;
        }

        // With no selection the root becomes the target, which is why HandleDragEnter allows Move
        // when nothing is selected.
        if (SelectedTreeItem == null)
          SelectedTreeItem = this.Model.GetItemAt(0) as UAMemberVM;

        IDataObject data = argdata as IDataObject;
        if (data == null)
          return;

        DragDropListCollectionView draggedItemsFromList = null;
        UAMemberVM draggedItemFromTree = null;
        // Data formats are keyed by full type name, and the tree-node format is tried first.
        string objectFormat = typeof(UAMemberVM).ToString();
        if (data.GetDataPresent(objectFormat))
          draggedItemFromTree = data.GetData(objectFormat) as UAMemberVM;
        else
        {
          objectFormat = typeof(DragDropListCollectionView).ToString();
          if (data.GetDataPresent(objectFormat))
          {
            draggedItemsFromList = data.GetData(objectFormat) as DragDropListCollectionView;
          }
        }

        if (draggedItemFromTree == null && draggedItemsFromList == null)
          return;

        if (draggedItemFromTree != null)
        {
          if (draggedItemFromTree.IsRoot)
          {
            MineRex.Util.MessageBox("O objeto raiz não pode ser movido.", MineRex.Util.App.Title, MessageBoxButton.OK,
                    MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
            return;
          }

          if (draggedItemFromTree.IsRoot)
            return;

          // Checked for both users and units: the drop is refused when the dragged node is the
          // target or one of its ancestors.
          if (SelectedTreeItem.DoVerifyIfIsAncestor(draggedItemFromTree))
          {
            MineRex.Util.MessageBox("Um objeto não pode ser movido para si mesmo ou um dos seus descendentes.", MineRex.Util.App.Title, MessageBoxButton.OK,
                    MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
            return;
          }

          // Stays null when the target is not a unit; the user branch below excludes the root
          // target.
          string idUnidadeAdministrativa = null;
          if (SelectedTreeItem.Model is UnidadeAdministrativa)
            idUnidadeAdministrativa = (SelectedTreeItem.Model as UnidadeAdministrativa).Id;

          // A user dragged onto the root matches neither branch, so nothing moves, but the
          // selection and expansion at the end still run.
          if (draggedItemFromTree.Model is User && !SelectedTreeItem.IsRoot)
          {
            User user = draggedItemFromTree.Model as User;
            string idUAoriginal = user.IdUnidadeAdministrativa;
            // The do-while cancels at least once and keeps undoing pending CSLA edits until
            // EditLevel is at most 1. For example, level 3 becomes 2, then 1, then the loop stops.
            // Only after that is the new unit id set and saved.
            do
              user.CancelEdit();
            while (((Csla.Core.IUndoableObject)user).EditLevel > 1);
            user.IdUnidadeAdministrativa = idUnidadeAdministrativa;
            draggedItemFromTree.DoSelfSave();
            // A non-null Error is taken as a failed save: the original unit id is restored and the
            // tree is left as it was.
            if (draggedItemFromTree.Error != null)
            {
              user.IdUnidadeAdministrativa = idUAoriginal;
              return;
            }

            if (draggedItemFromTree.Parent != null)
            {
              draggedItemFromTree.Parent.RemoveChild(draggedItemFromTree);
              SelectedTreeItem.AddChild(draggedItemFromTree);
            }
            else
            {
              // A node without a Parent is found in the tree by user id and moved; when there is
              // no such node, a new one is built under the target.
              UAMemberVM puaUaMember = Root.FindMember((draggedItemFromTree.Model as User).Id, UAMemberType.User);
              if (puaUaMember == null)
              {
                User newUser = draggedItemFromTree.Model as User;
                // Before the new node wraps the user, all pending edits are cancelled down to
                // EditLevel 0.
                do
                  newUser.CancelEdit();
                while (((Csla.Core.IUndoableObject)newUser).EditLevel > 0);
                puaUaMember = new UAMemberVM(this, newUser, SelectedTreeItem, false);
              }
              else
                if (puaUaMember.Parent != null)
                {
                  puaUaMember.Parent.RemoveChild(puaUaMember);
                }
              SelectedTreeItem.AddChild(puaUaMember);
            }
            SelectedTreeItem.ReorderChildren();

            SelectedTreeItem.IsExpanded = true;

            // With focus on the tree, the moved node is selected in the tree; otherwise it is
            // marked as selected in the list.
            if (SelectedTreeItem.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
              draggedItemFromTree.IsSelected = true;
            else
              draggedItemFromTree.IsSelectedOnList = true;

          }
          else if (draggedItemFromTree.Model is UnidadeAdministrativa)
          {
            if (SelectedTreeItem.DoVerifyIfIsAncestor(draggedItemFromTree))
            {
              MineRex.Util.MessageBox("Um objeto não pode ser movido para um dos seus descendentes.", MineRex.Util.App.Title, MessageBoxButton.OK,
                      MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
              return;
            }
            UnidadeAdministrativa ua = draggedItemFromTree.Model as UnidadeAdministrativa;
            // The original parent id is kept so a failed save can put it back.
            string idoriginal = ua.IdPai;
            ua.IdPai = idUnidadeAdministrativa;

            draggedItemFromTree.DoSelfSave();
            if (draggedItemFromTree.Error != null)
            {
              ua.IdPai = idoriginal;
              return;
            }
            // A unit node dragged from the tree is expected to have a Parent to detach from.
            draggedItemFromTree.Parent.RemoveChild(draggedItemFromTree);
            SelectedTreeItem.AddChild(draggedItemFromTree);
            SelectedTreeItem.ReorderChildren();
          }
        }
        else
        {
          //mover para SelectedTreeItem
          List<UAMemberVM> users = new List<UAMemberVM>();
          // Parallel lists as in the paste path: users[i] with oldidUA[i] and uas[i] with
          // oldidpai[i].
          List<string> oldidUA = new List<string>();
          List<UAMemberVM> uas = new List<UAMemberVM>();
          List<string> oldidpai = new List<string>();
          try
          {
            ObservableCollection<UAMemberVM> listItems = draggedItemsFromList.SourceCollection as ObservableCollection<UAMemberVM>;
            // Walks the list by index and takes only rows marked IsSelectedOnList.
            for (int x = 0; x < listItems.Count; x++)
            {
              UAMemberVM item = listItems[x];
              if (item.IsSelectedOnList)
              {
                if (item.MemberType == UAMemberType.UA)
                {
                  // Throws to the catch below, which restores every id already changed and shows
                  // the message.
                  if (item == SelectedTreeItem || SelectedTreeItem.DoVerifyIfIsAncestor(item as UAMemberVM))
                  {
                    throw new InfoException("Um objeto não pode ser movido para si mesmo ou um dos seus descendentes.");
                  }
                }
                if (item.MemberType == UAMemberType.User)
                {
                  if (SelectedTreeItem.IsRoot)
                  {
                    throw new InfoException("Usuários não podem ser movidos para o item raiz.");
                  }
                  User user = item.Model as User;
                  oldidUA.Add(user.IdUnidadeAdministrativa);
                  user.IdUnidadeAdministrativa = (SelectedTreeItem.Model as UnidadeAdministrativa).Id;
                  users.Add(item);
                }
                else
                {
                  UnidadeAdministrativa ua = item.Model as UnidadeAdministrativa;
                  oldidpai.Add(ua.IdPai);
                  ua.IdPai = (SelectedTreeItem.Model as UnidadeAdministrativa).Id;
                  uas.Add(item);
                }
              }
            }
          }
          catch (Exception hercule)
          {
            // The loops run over the old-value lists, so only items that were actually changed are
            // reverted.
            for (int x = 0; x < oldidUA.Count; x++)
            {
              (users[x].Model as User).IdUnidadeAdministrativa = oldidUA[x];
            }
            for (int x = 0; x < oldidpai.Count; x++)
            {
              (uas[x].Model as UnidadeAdministrativa).IdPai = oldidpai[x];
            }
            MineRex.Util.ShowEventHandlerError(hercule);
            return;
          }

          try
          {
            // Users are saved first, even when the list is empty, and their nodes are relinked
            // before the units are saved. A later unit failure therefore leaves the users moved.
            cmdUpdateMultipleUsers.Execute(users.Select(u => u.Model as User).ToList()); 
          }
          catch (Exception ex)
          {
            // users and oldidUA grow together, so their counts match here. Exceptions rethrown
            // from this method reach the caller, because there is no outer catch.
            for (int x = 0; x < users.Count; x++)
            {
              (users[x].Model as User).IdUnidadeAdministrativa = oldidUA[x];
            }
            for (int x = 0; x < uas.Count; x++)
            {
              (uas[x].Model as UnidadeAdministrativa).IdPai = oldidpai[x];
            }
            throw ex;
          }

          foreach (UAMemberVM item in users)
          {
            if (item.Parent != null)
            {
              item.Parent.RemoveChild(item);
              SelectedTreeItem.AddChild(item);
            }
            else
            {
              // Rows from a flat list may have no tree Parent; the matching tree node is moved, or
              // a new one is created under the target.
              UAMemberVM puaUaMember = Root.FindMember((item.Model as User).Id, UAMemberType.User);
              if (puaUaMember == null)
              {
                puaUaMember = new UAMemberVM(this, item.Model, SelectedTreeItem, false);
              }
              else
                if (puaUaMember.Parent != null)
                {
                  puaUaMember.Parent.RemoveChild(puaUaMember);
                }
              SelectedTreeItem.AddChild(puaUaMember);
            }
          }

          try
          {
            // On failure only IdPai is restored, because the users are already saved and relinked.
            cmdUpdateMultipleUnidadesAdministrativas.Execute( uas.Select(uad => uad.Model as UnidadeAdministrativa).ToList());
          }
          catch (Exception ex)
          {
            for (int x = 0; x < uas.Count; x++)
            {
              (uas[x].Model as UnidadeAdministrativa).IdPai = oldidpai[x];
            }
            throw ex;
          }

          // Unit nodes are relinked after their save succeeds, and the target's children are
          // reordered once for the whole batch.
          foreach (UAMemberVM item in uas)
          {
            item.Parent.RemoveChild(item);
            SelectedTreeItem.AddChild(item);
          }
          SelectedTreeItem.ReorderChildren();
        }
        // Runs after every completed drop path, so the target ends up selected and expanded.
        SelectedTreeItem.IsSelected = true;
        SelectedTreeItem.IsExpanded = true;
        // Makes WPF re-query command states, so Paste's CanExecute is evaluated again after the
        // tree changed.
        CommandManager.InvalidateRequerySuggested();
      }
    }

    /// <summary>
    /// Offers Move when nothing is selected, since HandleDrop then uses the root, or when the
    /// target is a unit; a user target gets None.
    /// </summary>
    public void HandleDragEnter(Object data, out DragDropEffectsVM effect)
    {
      if (SelectedTreeItem == null || SelectedTreeItem.Model is UnidadeAdministrativa)
        effect = DragDropEffectsVM.Move;
      else
        effect = DragDropEffectsVM.None;
    }

    /// <summary>
    /// Always supplies no data and None, so no drag starts through this callback.
    /// </summary>
    public void HandleMouseMove(out Object data, out DragDropEffectsVM effect)
    {
      data = null;
      effect = DragDropEffectsVM.None;
    }
  }
}

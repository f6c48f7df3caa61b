/*
 * Serves as the node view model for a tree of administrative units and their users, with one
 * instance wrapping either an UnidadeAdministrativa or a User model. Each node holds its tree
 * parent, its owning container and a DragDropListCollectionView of child nodes, plus WPF command
 * and key bindings for copy, cut, paste, delete, open and new. Children load lazily: a shared
 * placeholder sits in the child collection until expansion or the first read of Children replaces
 * it with units fetched by Id and users taken from the container's user list. Moves by paste or by
 * drop first rewrite the models' parent ids, save them, restore the old ids if the save throws,
 * and only then relink node objects and re-sort. Ancestor checks climb upward through
 * VerifyIfIsAncestor events, to which each parent subscribes on its children.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using Csla;
using Csla.Wpf;

using MineRex;
using MineRex.ViewModels;
using MineRex.Interactions;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using BusinessPA.BusObjects;
using ClientPA.Behaviours;

#endregion

namespace ClientPA.ViewModels
{
  /// <summary>
  /// Of the fields declared here, the bindings, the expansion and tree-selection flags and both
  /// child collections are marked NonSerialized.
  /// </summary>
  [Serializable]
  public class UAMemberVM : MyCSLAViewModel<IUAMember>, IUAMember, IDragDropViewModel, ISetCommandbindings
  {
    #region Fields

    /// <summary>
    /// Owning container view model. Its FocusedObject decides which branch each command handler
    /// takes, and its SelectedTreeItem tracks the tree selection. Its Parent exposes the user list
    /// that copy, paste, drag and LoadChildren read.
    /// </summary>
    UnidadesAdministrativasVM m_UnidadesAdministrativas;

    [NonSerialized]
    InputBindingCollection m_InputBindings;

    [NonSerialized]
    CommandBindingCollection commandBindings;

    [NonSerialized]
    bool m_IsExpanded = false;

    [NonSerialized]
    bool m_IsSelected = false;

    /// <summary>
    /// Separate from m_IsSelected: it marks the node as chosen in the flat members or users list.
    /// Copy, cut, list drops and list deletes read this flag.
    /// </summary>
    bool m_IsSelectedOnList = false;

    /// <summary>
    /// Cached image, filled on the first read of Image for a User model.
    /// </summary>
    BitmapImage m_Image;

    /// <summary>
    /// Tree parent. It is null for the top node and for nodes that live only in the users list,
    /// which is why moves look such nodes up in the tree with FindMember.
    /// </summary>
    UAMemberVM m_Parent;

    /// <summary>
    /// Source of the Children view. LoadChildren replaces it with a new instance, so adds and
    /// removes go through Children.SourceCollection rather than a stored reference.
    /// </summary>
    [NonSerialized]
    protected ObservableCollection<UAMemberVM> childrenSource;

    /// <summary>
    /// View over childrenSource with this node's HandleDrop and HandleDragEnter attached, so items
    /// dropped onto this child list land in this node.
    /// </summary>
    [NonSerialized]
    DragDropListCollectionView m_Children;

    /// <summary>
    /// Shared placeholder that means "children not loaded yet". It is built with a null model and
    /// lazyloadChildren false, so its own constructor adds no placeholder. Its MemberType reads as
    /// User, and FindMember never matches it.
    /// </summary>
    private static readonly UAMemberVM DummyChild = new UAMemberVM(null, null, null, false);

    #endregion

    #region Constructors

    /// <summary>
    /// Constructor.
    /// </summary>
    public UAMemberVM(UnidadesAdministrativasVM unidadesAdministrativas, IUAMember model, UAMemberVM _parent, bool lazyloadChildren)
      : base()
    {
      // Errors raised by the CSLA view model base are routed to the shared error display.
      this.ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);

      this.Model = model;
      this.UnidadesAdministrativas = unidadesAdministrativas;
      this.m_Parent = _parent;

      // This must run before the placeholder step, because it creates childrenSource and the view
      // the placeholder is added to.
      this.MyInitializeThis();

      // A non-lazy unit gets a placeholder only when its model reports HasChildren, while a lazy
      // node gets one unconditionally. A non-lazy User ends with an empty child list.
      if (this.Model is UnidadeAdministrativa && !lazyloadChildren)
      {
        if ((this.Model as UnidadeAdministrativa).HasChildren)
        {
          this.childrenSource.Add(DummyChild);
        }
      }
      else if (lazyloadChildren)
      {
        this.childrenSource.Add(DummyChild);
      }
    }

    #endregion

    #region Public Properties

    public string VMTypeName
    {
      get
      {
        // Full name of the runtime type, so a derived class reports its own name.
        return this.GetType().ToString();
      }
    }

    public UnidadesAdministrativasVM UnidadesAdministrativas
    {
      get
      {
        return this.m_UnidadesAdministrativas;
      }
      set
      {
        if (this.m_UnidadesAdministrativas != value)
        {
          this.m_UnidadesAdministrativas = value;
          this.OnPropertyChanged("UnidadesAdministrativas");
        }
      }
    }

    public InputBindingCollection InputBindings
    {
      get
      {
        return this.m_InputBindings;
      }
      set
      {
        this.m_InputBindings = value;
      }
    }

    public CommandBindingCollection CommandBindings
    {
      get
      {
        return this.commandBindings;
      }
      private set
      {
        this.commandBindings = value;
      }
    }

    public bool HasDummyChild
    {
      get
      {
        // Reading Children here already swaps a lone placeholder for loaded children through the
        // getter. So this is true only when that load keeps the placeholder, as for a User model,
        // where LoadChildren returns at once.
        return this.Children.Count == 1 && this.Children.SourceCollection.Cast<UAMemberVM>().ElementAt(0) == DummyChild;
      }
    }

    public bool ControlKeyPressed { get; set; }

    public bool IsRoot
    {
      get
      {
        // A null model or a User model is never root.
        return (this.Model is UnidadeAdministrativa && (this.Model as UnidadeAdministrativa).IsRoot);
      }
    }


    public bool IsExpanded
    {
      get
      {
        return this.m_IsExpanded;
      }
      set
      {
        if (this.m_IsExpanded != value)
        {
          this.m_IsExpanded = value;
          this.OnPropertyChanged("IsExpanded");

          // Expansion propagates upward: setting the parent's IsExpanded runs this same setter
          // there, so the whole chain up to the top opens.
          if (this.m_IsExpanded && this.Parent != null)
          {
            this.Parent.IsExpanded = true;
          }

          // On the first expansion, the placeholder is replaced with the real children.
          if (this.HasDummyChild)
          {
            this.Children.Remove(DummyChild);
            this.LoadChildren();
          }
        }
      }
    }

    public bool IsSelected
    {
      get
      {
        return this.m_IsSelected;
      }
      set
      {
        if (this.m_IsSelected != value)
        {
          this.m_IsSelected = value;

          // Keeps the container's SelectedTreeItem in step. Deselecting clears it only when it
          // still points at this node, so a newer selection made elsewhere is not wiped.
          if (this.m_IsSelected)
          {
            this.UnidadesAdministrativas.SelectedTreeItem = this;
          }
          else if (this.UnidadesAdministrativas.SelectedTreeItem != null && this.UnidadesAdministrativas.SelectedTreeItem == this)
          {
            this.UnidadesAdministrativas.SelectedTreeItem = null;
          }

          // Queued at ApplicationIdle, so it runs after pending binding work. It clears
          // IsSelectedOnList on whatever m_Children holds when it runs, which may be a collection
          // that LoadChildren created in the meantime.
          this.Dispatcher.BeginInvoke(new Action<object>(o =>
          {
            this.DeselectChildren();
          }), DispatcherPriority.ApplicationIdle, (object)null);

          this.OnPropertyChanged("IsSelected");
        }
      }
    }

    public bool IsSelectedOnList
    {
      get
      {
        return this.m_IsSelectedOnList;
      }
      set
      {
        if (this.m_IsSelectedOnList != value)
        {
          this.m_IsSelectedOnList = value;
          this.OnPropertyChanged("IsSelectedOnList");
        }
      }
    }

    public BitmapImage Image
    {
      get
      {
        if (this.m_Image != null)
        {
          return this.m_Image;
        }

        // Only User models carry image bytes. For a unit, m_Image stays null and this test repeats
        // on each read.
        if (this.Model is User)
        {
          this.m_Image = Util.GetBitmapImageFromBytes((this.Model as User).ImageBytes);
        }

        return this.m_Image;
      }
      set
      {
        if (this.m_Image != value)
        {
          this.m_Image = value;
          this.OnPropertyChanged("Image");
        }
      }
    }

    public UAMemberType MemberType
    {
      get
      {
        // Anything that is not a unit reports User, including a null model such as the
        // placeholder's.
        if (this.Model is UnidadeAdministrativa)
        {
          return UAMemberType.UA;
        }
        return UAMemberType.User;
      }
    }

    public UAMemberVM Parent 
    { 
      get
      {
        return this.m_Parent;
      }
      set
      {
        if (this.m_Parent != value)
        {
          this.m_Parent = value;
          this.OnPropertyChanged("Parent");
        }
      }
    }

    public string MemberTitle
    {
      get
      {
        return this.Model.MemberTitle;
      }
    }

    public DragDropListCollectionView Children
    {
      get
      {
        // Reading Children is enough to trigger loading. A view holding only the placeholder is
        // rebuilt by LoadChildren(false), which assigns m_Children directly, so no PropertyChanged
        // fires from inside a getter.
        if (this.m_Children != null && this.m_Children.Count == 1 && this.m_Children.Contains(DummyChild))
        {
          this.LoadChildren(false);
        }

        return m_Children;
      }
      set
      {
        if (this.m_Children != value)
        {
          this.m_Children = value;
          this.OnPropertyChanged("Children");
        }
      }
    }

    #endregion

    #region Public Events

    public event EventHandler<VerifyIfIsAncestorArgs> VerifyIfIsAncestor;

    #endregion

    #region Public Methods

    /// <summary>
    /// Answers whether m is this node or sits above it. The args go to the parent through this
    /// node's event; the parent's HandleVerifyIfIsAncestor tests itself and re-raises its own
    /// event, so the query climbs until it matches or reaches a node with no subscriber. Example
    /// for A &gt; B &gt; C: C.DoVerifyIfIsAncestor(A) reaches B, which does not match and raises to
    /// A, and A sets IsAncestor.
    /// </summary>
    public bool DoVerifyIfIsAncestor(UAMemberVM m)
    {
      if (m == this)
      {
        return true;
      }

      VerifyIfIsAncestorArgs args = new VerifyIfIsAncestorArgs() 
      { 
        Ancestor = m
      };

      if (this.VerifyIfIsAncestor != null)
      {
        this.VerifyIfIsAncestor(this, args);
      }

      return args.IsAncestor;
    }

    /// <summary>
    /// Runs on the parent when a child raises VerifyIfIsAncestor. A root candidate always counts as
    /// an ancestor. A match is accepted by reference or by equal CSLA id values, so a different
    /// node object wrapping the same record also matches.
    /// </summary>
    private void HandleVerifyIfIsAncestor(object sender, VerifyIfIsAncestorArgs e)
    {
      // Once an answer is set, further handlers leave it unchanged.
      if (e.IsAncestor)
      {
        return;
      }

      if ((e.Ancestor as UAMemberVM).IsRoot)
      {
        e.IsAncestor = true;
        return;
      }

      if (e.Ancestor == this || ((e.Ancestor as UAMemberVM).Model as Csla.Core.BusinessBase).GetIdValue() == (this.Model as Csla.Core.BusinessBase).GetIdValue())
      {
        e.IsAncestor = true;
        return;
      }

      if (this.VerifyIfIsAncestor != null)
      {
        this.VerifyIfIsAncestor(this, e);
      }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Routes the standard application commands to this node's handlers. Ctrl+X, Ctrl+C, Ctrl+V,
    /// Ctrl+O, Ctrl+N and Delete are mapped to those commands. Both binding collections are rebuilt
    /// on every call.
    /// </summary>
    private void MyInitializeThis()
    {
      try
      {
        if (this.childrenSource == null)
        {
          this.childrenSource = new ObservableCollection<UAMemberVM>();
        }

        // At construction m_Children is still null, so a new view is made. If a view already
        // exists, childrenSource is re-pointed at that view's source so the two stay the same
        // collection.
        if (this.m_Children == null)
        {
          m_Children = new DragDropListCollectionView(this.childrenSource, this.HandleDrop, this.HandleDragEnter, null);
        }
        else
        {
          this.childrenSource = this.m_Children.SourceCollection as ObservableCollection<UAMemberVM>;
        }

        this.CommandBindings = new CommandBindingCollection();
        this.InputBindings = new InputBindingCollection();

        CommandBinding newBinding = default(CommandBinding);
        KeyBinding newKeyBinding = default(KeyBinding);

        newBinding = new CommandBinding(ApplicationCommands.Delete, DeleteCommandExecuted, DeleteCommandCanExecute);
        this.CommandBindings.Add(newBinding);

        newBinding = new CommandBinding(ApplicationCommands.Open, OpenCommandExecuted, OpenCommandCanExecute);
        this.CommandBindings.Add(newBinding);

        newBinding = new CommandBinding(ApplicationCommands.New, NewCommandExecuted, NewCommandCanExecute);
        this.CommandBindings.Add(newBinding);

        newBinding = new CommandBinding(ApplicationCommands.Paste, PasteCommandExecuted, PasteCommandCanExecute);
        this.CommandBindings.Add(newBinding);

        newBinding = new CommandBinding(ApplicationCommands.Cut, CutCommandExecuted, CutCommandCanExecute);
        this.CommandBindings.Add(newBinding);

        newBinding = new CommandBinding(ApplicationCommands.Copy, CopyCommandExecuted, CopyCommandCanExecute);
        this.CommandBindings.Add(newBinding);

        newKeyBinding = new KeyBinding(ApplicationCommands.Cut, new KeyGesture(Key.X, ModifierKeys.Control));
        this.InputBindings.Add(newKeyBinding);

        newKeyBinding = new KeyBinding(ApplicationCommands.Copy, new KeyGesture(Key.C, ModifierKeys.Control));
        this.InputBindings.Add(newKeyBinding);

        newKeyBinding = new KeyBinding(ApplicationCommands.Paste, new KeyGesture(Key.V, ModifierKeys.Control));
        this.InputBindings.Add(newKeyBinding);

        newKeyBinding = new KeyBinding(ApplicationCommands.Open, new KeyGesture(Key.O, ModifierKeys.Control));
        this.InputBindings.Add(newKeyBinding);

        newKeyBinding = new KeyBinding(ApplicationCommands.New, new KeyGesture(Key.N, ModifierKeys.Control));
        this.InputBindings.Add(newKeyBinding);

        newKeyBinding = new KeyBinding(ApplicationCommands.Delete, new KeyGesture(Key.Delete, ModifierKeys.None));
        this.InputBindings.Add(newKeyBinding);
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Copies user references only, and only from the users list. The clipboard is emptied first,
    /// so even an early return drops any earlier cut or copy. The payload is a list of UAMemberData
    /// ids under the format name "CopyUAMemberVM", not the node objects.
    /// </summary>
    private void CopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      try
      {
        Clipboard.Clear();

        if (this.Model is UnidadeAdministrativa && (this.Model as UnidadeAdministrativa).IsRoot)
        {
          return;
        }

        if (!this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList))
        {
          return;
        }

        if (!this.IsSelectedOnList)
        {
          return;
        }
        
        List<UAMemberData> dList = new List<UAMemberData>();

        // Scans the whole users list, not just this node, so every user marked IsSelectedOnList is
        // copied; this node only triggers the copy.
        foreach (UAMemberVM m in this.UnidadesAdministrativas.Parent.Model)
        {
          if (m.IsSelectedOnList)
          {
            User u = m.Model as User;
            dList.Add(new UAMemberData(u.Id, UAMemberType.User));
          }
        }

        Clipboard.Clear();
        Clipboard.SetDataObject(new DataObject("CopyUAMemberVM", dList));
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    private void CopyCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // Enabled only for a User that is marked in the list while the users list has focus, which
      // mirrors the early returns in CopyCommandExecuted.
      e.CanExecute = this.Model is User && this.IsSelectedOnList && this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList);
    }

    private void DeactivateCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      try
      {
        if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList))
        {
          this.UnidadesAdministrativas.Parent.CommandDeactivate.Execute(null, null);
        }
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    private void DeactivateCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = this.Model is User && 
                     this.IsSelectedOnList && 
                     this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList) && 
                     this.UnidadesAdministrativas.Parent != null &&
                     (this.UnidadesAdministrativas.Parent.Model.CurrentItem as UAMemberVM).IsSelectedOnList;
    }

    /// <summary>
    /// Applies the clipboard to this unit. Copy payloads reassign users from the users list to this
    /// unit, and cut payloads move users and units already present in the tree. In both cases the
    /// models are changed and saved first, old values are restored if the save fails, and node
    /// objects are relinked afterwards.
    /// </summary>
    private void PasteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      try
      {
        using (WpfHourGlass hg = new WpfHourGlass())
        {
          // Only units accept a paste.
          if (!(this.Model is UnidadeAdministrativa))
          {
            return;
          }

          if (Clipboard.ContainsData("CopyUAMemberVM"))
          {
            List<UAMemberData> dList = Clipboard.GetDataObject().GetData("CopyUAMemberVM") as List<UAMemberData>;

            if (dList == null)
            {
              return;
            }

            // Resolves the copied ids to node objects in the users list by joining on User.Id. Ids
            // no longer present in that list drop out silently.
            var pList = from m in dList
                        join u in (this.UnidadesAdministrativas.Parent.Model.SourceCollection as IEnumerable<UAMemberVM>) on m.Id equals(u.Model as User).Id
                        select u;

            List<UAMemberVM> updateUsers = new List<UAMemberVM>(pList);

            List<User> uList = new List<User>();
            List<string> oldUAList = new List<string>();

            foreach (UAMemberVM p in updateUsers)
            {
              User u = p.Model as User;

              if (u != null)
              {
                // IsRoot does not change inside the loop, so this throws at the first user, before
                // any model has been altered.
                if (this.IsRoot)
                {
                  throw new InfoException("Não é possível colar usuários diretamente no item raiz.");
                }

                // oldUAList and uList grow together, so index i in one matches index i in the
                // other for the restore loops.
                oldUAList.Add(u.IdUnidadeAdministrativa);
                u.IdUnidadeAdministrativa = (this.Model as UnidadeAdministrativa).Id;
                uList.Add(u);
              }
              else
              {
                // Voltando atrás
                for (int i = 0; i < oldUAList.Count; i++)
                {
                  uList[i].IdUnidadeAdministrativa = oldUAList[i];
                  continue;
                }

                // Informando ao usuario
                Util.MessageBox(
                    "Não é permitido copiar unidades administrativas, apenas move-las.",
                    Util.App.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk,
                    MessageBoxResult.Cancel,
                    MessageBoxOptions.None);

                // Finalizando
                return;
              }
            }

            try
            {
              cmdUpdateMultipleUsers.Execute(uList);
            }
            catch (Exception ex)
            {
              // Each user's previous unit is restored and the exception is rethrown to the outer
              // handler. No node has moved yet at this point.
              for (int i = 0; i < oldUAList.Count; i++)
              {
                uList[i].IdUnidadeAdministrativa = oldUAList[i];
                continue;
              }

              throw ex;
            }

            try
              {
                foreach (UAMemberVM p in updateUsers)
                {
                  if (p.Model is User)
                  {
                    // Nodes from the users list have no tree parent. The matching tree node is
                    // found by id, or created when the user's old unit was never loaded, then
                    // detached from its old parent and added here.
                    if (p.Parent != null)
                    {
                      p.Parent.RemoveChild(p);
                      this.AddChild(p);
                    }
                    else
                    {
                      UAMemberVM m = this.UnidadesAdministrativas.Root.FindMember((p.Model as User).Id, UAMemberType.User);

                      if (m == null)
                      {
                        m = new UAMemberVM(this.UnidadesAdministrativas, p.Model, this, false);
                      }

                      if (m.Parent != null)
                      {
                        m.Parent.RemoveChild(m);
                      }

                      this.AddChild(m);
                    }
                  }
                }
              }
              catch (Exception ex)
              {
                // A failure while relinking leaves the tree out of step with saved data, so the
                // user is warned and the container's close notification is raised.
                Util.ShowEventHandlerError(ex);

                // Informando ao usuario 
                Util.MessageBox(
                  "Erro fatal. Esta operação não pode continuar.",
                  Util.App.Title,
                  MessageBoxButton.OK,
                  MessageBoxImage.Asterisk,
                  MessageBoxResult.Cancel,
                  MessageBoxOptions.None);

                // Reinicializando
                this.UnidadesAdministrativas.Parent.CloseNotification.Raise();
                return;
              }
          }
          else if (Clipboard.ContainsData("CutUAMemberVM"))
          {
            List<UAMemberData> dList = Clipboard.GetDataObject().GetData("CutUAMemberVM") as List<UAMemberData>;

            if (dList == null)
            {
              return;
            }

            List<UAMemberVM> cutItems = new List<UAMemberVM>();
            List<User> uList = new List<User>();
            List<UnidadeAdministrativa> uaList = new List<UnidadeAdministrativa>();
            List<string> oldUsersUA = new List<string>();
            List<string> oldUA = new List<string>();

            // The search starts from the first item of the container's tree view. FindMember walks
            // only loaded children, so a cut item inside a collapsed, unloaded branch is not found
            // and the paste aborts.
            UAMemberVM root = (this.UnidadesAdministrativas.Model.GetItemAt(0) as UAMemberVM);

            foreach (UAMemberData d in dList)
            {
              UAMemberVM c = root.FindMember(d.Id, d.MemberType);

              // A missing item undoes every id rewritten so far, then throws.
              if (c == null)
              {
                for (int i = 0; i < oldUsersUA.Count; i++)
                {
                  uList[i].IdUnidadeAdministrativa = oldUsersUA[i];
                }

                for (int i = 0; i < oldUA.Count; i++)
                {
                  uaList[i].IdPai = oldUA[i];
                }

                throw new Exception("Erro na localização de dados de objeto sendo movido.");
              }

              cutItems.Add(c);

              if (c.Model is User)
              {
                // Pasting users into the root is refused after undoing any earlier rewrites in
                // this loop.
                if (this.IsRoot)
                {
                  for (int i = 0; i < oldUsersUA.Count; i++)
                  {
                    uList[i].IdUnidadeAdministrativa = oldUsersUA[i];
                  }

                  for (int i = 0; i < oldUA.Count; i++)
                  {
                    uaList[i].IdPai = oldUA[i];
                  }

                  throw new InfoException("Não é possível colar usuários diretamente no item raiz.");
                }

                User u = c.Model as User;

                oldUsersUA.Add(u.IdUnidadeAdministrativa);
                u.IdUnidadeAdministrativa = (this.Model as UnidadeAdministrativa).Id;
                uList.Add(u);
              }
              else
              {
                // A unit may not become its own child or a child of one of its descendants;
                // DoVerifyIfIsAncestor(c) is true when c is this node or above it. Example:
                // cutting A and pasting into B, a child of A, would make A its own grandparent.
                if (c == this || this.DoVerifyIfIsAncestor(c))
                {
                  // Voltando atrás
                  for (int i = 0; i < oldUsersUA.Count; i++)
                  {
                    uList[i].IdUnidadeAdministrativa = oldUsersUA[i];
                    continue;
                  }

                  for (int i = 0; i < oldUA.Count; i++)
                  {
                    uaList[i].IdPai = oldUA[i];
                    continue;
                  }

                  // Informando ao usuario
                  Util.MessageBox(
                      "Uma unidade não pode ser movida para si mesma ou um de seus descendentes.",
                      Util.App.Title,
                      MessageBoxButton.OK,
                      MessageBoxImage.Asterisk,
                      MessageBoxResult.Cancel,
                      MessageBoxOptions.None);

                  // Finalizando
                  return;
                }

                UnidadeAdministrativa ua = c.Model as UnidadeAdministrativa;

                // oldUA and uaList grow together, so they line up by index for the restore loops.
                oldUA.Add(ua.IdPai);
                ua.IdPai = (this.Model as UnidadeAdministrativa).Id;
                uaList.Add(ua);
              }
            }

            // Users are saved and relinked before units. A later failure in the unit save restores
            // only IdPai values, and the user moves stay.
            if (uList.Count > 0)
            {
              try
              {
                cmdUpdateMultipleUsers.Execute(uList);
              }
              catch (Exception ex)
              {
                for (int i = 0; i < oldUsersUA.Count; i++)
                {
                  uList[i].IdUnidadeAdministrativa = oldUsersUA[i];
                  continue;
                }

                for (int i = 0; i < oldUA.Count; i++)
                {
                  uaList[i].IdPai = oldUA[i];
                  continue;
                }

                throw ex;
              }

              try
              {
                foreach (UAMemberVM c in cutItems)
                {
                  if (c.Model is User)
                  {
                    // Cut items were found in the tree, so each one has a Parent to detach from.
                    c.Parent.RemoveChild(c);

                    this.AddChild(c);
                  }
                }
              }
              catch (Exception ex)
              {
                Util.ShowEventHandlerError(ex);

                // Informando ao usuario 
                Util.MessageBox(
                  "Erro fatal. Esta operação não pode continuar.",
                  Util.App.Title,
                  MessageBoxButton.OK,
                  MessageBoxImage.Asterisk,
                  MessageBoxResult.Cancel,
                  MessageBoxOptions.None);

                // Reinicializando
                this.UnidadesAdministrativas.CloseNotification.Raise();
                return;
              }
            }

            if (uaList.Count > 0)
            {
              try
              {
                // If this throws, only the unit parent ids are put back before the exception
                // propagates.
                cmdUpdateMultipleUnidadesAdministrativas.Execute(uaList);
              }
              catch (Exception ex)
              {
                for (int i = 0; i < oldUA.Count; i++)
                {
                  uaList[i].IdPai = oldUA[i];
                  continue;
                }

                throw ex;
              }

              try
              {
                foreach (UAMemberVM c in cutItems)
                {
                  if (c.Model is UnidadeAdministrativa)
                  {
                    c.Parent.RemoveChild(c);

                    this.AddChild(c);
                  }
                }
              }
              catch (Exception ex)
              {
                Util.ShowEventHandlerError(ex);

                // Informando ao usuario 
                Util.MessageBox(
                  "Erro fatal. Esta operação não pode continuar.",
                  Util.App.Title,
                  MessageBoxButton.OK,
                  MessageBoxImage.Asterisk,
                  MessageBoxResult.Cancel,
                  MessageBoxOptions.None);

                // Reinicializando
                this.UnidadesAdministrativas.CloseNotification.Raise();
                return;
              }
            }
          }

          // Selects the target in whichever view has focus, then re-sorts its children. The early
          // returns above skip this step.
          if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
          {
            this.IsSelected = true;
          }
          else
          {
            this.IsSelectedOnList = true;
          }
          
          this.ReorderChildren();
        }
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    /// <summary>
    /// Enabled in tree or members-list focus when either clipboard format is present. The node type
    /// is not checked here; PasteCommandExecuted itself ignores a paste onto anything that is not a
    /// unit.
    /// </summary>
    private void PasteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = this.UnidadesAdministrativas != null && 
                     (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree) || 
                       this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList)) &&
                     (Clipboard.ContainsData("CopyUAMemberVM") || Clipboard.ContainsData("CutUAMemberVM"));
    }

    /// <summary>
    /// Only records ids, so nothing changes until the paste. With tree focus the payload is just
    /// this node. With members-list focus it is every child of Parent marked IsSelectedOnList, this
    /// node included when marked.
    /// </summary>
    private void CutCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      try
      {
        Clipboard.Clear();

        if (this.Model is UnidadeAdministrativa && (this.Model as UnidadeAdministrativa).IsRoot)
        {
          return;
        }

        if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
        {
          Clipboard.Clear();

          List<UAMemberData> dList = null;

          if (this.MemberType == UAMemberType.User)
          {
            dList = new List<UAMemberData>() 
            { 
              new UAMemberData((this.Model as User).Id, UAMemberType.User)
            };
          }
          else
          {
            dList = new List<UAMemberData>() 
            { 
              new UAMemberData((this.Model as UnidadeAdministrativa).Id, UAMemberType.UA)
            };
          }

          Clipboard.SetDataObject(new DataObject("CutUAMemberVM", dList));
        }
        else if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
        {
          List<UAMemberData> dList = new List<UAMemberData>();

          foreach (UAMemberVM m in this.Parent.Children)
          {
            if (m.IsSelectedOnList)
            {
              if (m.MemberType == UAMemberType.User)
              {
                User u = (User)m.Model;

                dList.Add(new UAMemberData(u.Id, UAMemberType.User));
              }
              else
              {
                UnidadeAdministrativa ua = (UnidadeAdministrativa)m.Model;

                dList.Add(new UAMemberData(ua.Id, UAMemberType.UA));
              }
            }
          }

          Clipboard.Clear();
          Clipboard.SetDataObject(new DataObject("CutUAMemberVM", dList));
        }
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    /// <summary>
    /// Excludes the root unit. A null model reads false through the User test.
    /// </summary>
    private void CutCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree) ||
          this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
      {
        if (this.Model is UnidadeAdministrativa)
        {
          e.CanExecute = !(this.Model as UnidadeAdministrativa).IsRoot;
        }
        else
        {
          e.CanExecute = this.Model is User;
        }
      }
      else
      {
        e.CanExecute = false;
      }
    }

    /// <summary>
    /// Sorts the view, not the source collection: by MemberType in enum order, then by MemberTitle.
    /// This is the same order LoadChildren builds with.
    /// </summary>
    public void ReorderChildren()
    {
      this.Children.SortDescriptions.Clear();
      this.Children.SortDescriptions.Add(new SortDescription("MemberType", ListSortDirection.Ascending));
      this.Children.SortDescriptions.Add(new SortDescription("MemberTitle", ListSortDirection.Ascending));
    }

    /// <summary>
    /// Builds child nodes from two sources: the unit collection returned for this unit's Id, and
    /// users in the container's user list whose IdUnidadeAdministrativa equals that Id. Each child
    /// is created non-lazy, so it gets a placeholder only if its unit reports HasChildren, and this
    /// node subscribes to its VerifyIfIsAncestor. The result replaces both childrenSource and the
    /// view outright.
    /// </summary>
    private void LoadChildren(bool RaisePropertyChanged = true)
    {
      // Exact-type test: a User node has no children to load.
      if (this.Model.GetType() == typeof(User))
      {
        return;
      }

      using (WpfHourGlass hg = new WpfHourGlass())
      {
        List<UAMemberVM> childItems = new List<UAMemberVM>();

        colUnidadeAdministrativa children = colUnidadeAdministrativa.GetcolUnidadeAdministrativa((this.Model as UnidadeAdministrativa).Id);

        foreach (UnidadeAdministrativa m in children)
        {
          UAMemberVM n = new UAMemberVM(this.UnidadesAdministrativas, m, this, false);
          childItems.Add(n);

          n.VerifyIfIsAncestor += new EventHandler<VerifyIfIsAncestorArgs>(this.HandleVerifyIfIsAncestor);
        }

        // Users come from the container's in-memory list, not from a fetch, so the list must
        // already hold them.
        var usersQuery = ((ObservableCollection<UAMemberVM>)this.UnidadesAdministrativas.Parent.Model.SourceCollection).Where(o => o.Model is User && (o.Model as User).IdUnidadeAdministrativa == (this.Model as UnidadeAdministrativa).Id);

        foreach (UAMemberVM m in usersQuery)
        {
          // Creates a new node that shares the list item's model; the list item itself stays in
          // the users list.
          UAMemberVM n = new UAMemberVM(this.UnidadesAdministrativas, m.Model, this, false);
          n.UnidadesAdministrativas = this.UnidadesAdministrativas;
          n.Parent = this;

          childItems.Add(n);

          n.VerifyIfIsAncestor += new EventHandler<VerifyIfIsAncestorArgs>(this.HandleVerifyIfIsAncestor);
        }

        this.childrenSource = new ObservableCollection<UAMemberVM>(childItems.OrderBy(p => p.MemberType).ThenBy(p => p.MemberTitle));

        // The Children change is raised only when not called from the Children getter.
        if (RaisePropertyChanged)
        {
          this.Children = new DragDropListCollectionView(this.childrenSource, this.HandleDrop, this.HandleDragEnter, null);
        }
        else
        {
          this.m_Children = new DragDropListCollectionView(this.childrenSource, this.HandleDrop, this.HandleDragEnter, null);
        }

        // List selection is cleared after the new children are in place, at idle priority as in
        // the IsSelected setter.
        this.Dispatcher.BeginInvoke(new Action<object>(o => 
        {
          this.DeselectChildren();
        }), DispatcherPriority.ApplicationIdle, (object)null);
      }
    }

    private void DeselectChildren()
    {
      // Uses the field so that deselecting does not trigger the lazy load in the getter.
      foreach (UAMemberVM m in this.m_Children)
      {
        m.IsSelectedOnList = false;
      }
    }

    /// <summary>
    /// Users are not deleted but detached: their IdUnidadeAdministrativa becomes an empty string
    /// and is saved. Units are passed to cmdDeleteMultipleUnidadesAdministrativas. fromList picks
    /// the flag that marks an item: IsSelectedOnList for list deletes, IsSelected for the tree.
    /// </summary>
    public void DeleteUAMembers(DragDropListCollectionView srcList, bool fromList = true)
    {
      List<string> ua_UsersOld = new List<string>();

      List<UAMemberVM> toDelete = new List<UAMemberVM>();

      List<User> uList = new List<User>();
      List<UnidadeAdministrativa> uaList = new List<UnidadeAdministrativa>();

      foreach (UAMemberVM c in srcList)
      {
        if (fromList)
        {
          if (!c.IsSelectedOnList)
          {
            continue;
          }
        }
        else
        {
          if (!c.IsSelected)
          {
            continue;
          }
        }

        // A null model counts as the root, and this exception stops the delete before any save.
        if (c.Model == null)
        {
          throw new InfoException("Item raiz não pode ser excluído.");
        }

        toDelete.Add(c);

        if (c.Model is User)
        {
          User u = c.Model as User;

          uList.Add(u);
          ua_UsersOld.Add(u.IdUnidadeAdministrativa);
          u.IdUnidadeAdministrativa = string.Empty;
        }
        else
        { 
          uaList.Add(c.Model as UnidadeAdministrativa);
        }
      }

      if (uList.Count > 0)
      {
        try
        {
          cmdUpdateMultipleUsers.Execute(uList);
        }
        catch (Exception ex)
        {
          // ua_UsersOld was filled in step with uList, so each user gets back its own previous
          // unit before the rethrow.
          for (int i = 0; i < uList.Count; i++)
          {
            uList[i].IdUnidadeAdministrativa = ua_UsersOld[i];
            continue;
          }

          throw ex;
        }
      }

      if (uaList.Count > 0)
      {
        // There is no rollback here; a failure propagates with the users already saved.
        cmdDeleteMultipleUnidadesAdministrativas.Execute(uaList);
      }

      // Node removal comes last, after both saves have returned.
      foreach (UAMemberVM c in toDelete)
      {
        c.Parent.RemoveChild(c);
      }
    }

    /// <summary>
    /// Picks what to delete by focus. Users-list focus delegates to the container parent's command.
    /// Tree focus deletes only SelectedTreeItem, wrapped in a one-item view without drop handlers.
    /// Members-list focus deletes the marked children of SelectedTreeItem.
    /// </summary>
    private void DeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      try
      {
        using (WpfHourGlass hg = new WpfHourGlass())
        {
          if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList))
          {
            this.UnidadesAdministrativas.Parent.CommandDeleteUsers.Execute(null, null);
          }
          else if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
          {
            DragDropListCollectionView children = new DragDropListCollectionView(new List<UAMemberVM>() { this.UnidadesAdministrativas.SelectedTreeItem }, null, null, null);

            this.DeleteUAMembers(children, false);
          }
          else if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
          {
            this.DeleteUAMembers(this.UnidadesAdministrativas.SelectedTreeItem.Children, true);
          }
        }
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    private void DeleteCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // The root check is the only gate; which items go is decided by focus in
      // DeleteCommandExecuted.
      if (!this.IsRoot)
      {
        e.CanExecute = true;
      }
      else
      {
        e.CanExecute = false;
      }
    }

    /// <summary>
    /// Edits this node's model in a modal dialog, with window updates locked during the dialog.
    /// Every open edit level is undone first, so the dialog starts from the last accepted state.
    /// </summary>
    private void OpenCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      try
      {
        UnidadeAdministrativa ua = null;
        User user = this.Model as User;

        if (user != null)
        {
          // CancelEdit rolls fields back to their snapshots, which can include ConcurrencyId. The
          // value read first is written back after the view model is built, and MarkMeClean
          // follows.
          int conccId = user.ConcurrencyId;

          do
          {
            user.CancelEdit();
          } while (user.EditLevel > 0);
          
          UserVM userVM = new UserVM(user);
          user.ConcurrencyId = conccId;
          user.MarkMeClean();

          userVM.Parent = this.UnidadesAdministrativas.Parent;

          this.UnidadesAdministrativas.Parent.RaiseLockWindowUpdate();

          GenericInteractionRequestEventArgs args = new GenericInteractionRequestEventArgs(
            userVM,
            ModalityType.Modal,
            Util.App.Title + " - Usuário",
            InteractionRequestType.Edit,
            typeof(ClientPA.Views.EditUserVw),
            this.UnidadesAdministrativas.Parent);

          this.GenericInteractionNotification.Raise(args);

          // Cancelada operação
          if (userVM.Model == user)
          {
            return;
          }

          // Atualizando itens da lista de usuários, caso existam
          if (this.Parent != null)
          {
            do
            {
              userVM.Model.CancelEdit();
            } while (userVM.Model.EditLevel > 0);

            UAMemberVM newParent = this.Parent;
            newParent.Children.Remove(this);
            newParent.AddChild(new UAMemberVM(this.UnidadesAdministrativas, userVM.Model, newParent, false));
            newParent.ReorderChildren();
          }
        }
        else
        {
          ua = this.Model as UnidadeAdministrativa;

          // The root unit is refused before the dialog opens.
          if (ua.IsRoot)
          {
            throw new InfoException("A unidade raiz não pode ser alterada.");
          }

          int conccId = ua.ConcurrencyId;

          do
          {
            ua.CancelEdit();
          } while (ua.EditLevel > 0);

          UnidadeAdministrativaVM uaVM = new UnidadeAdministrativaVM(ua);

          ua.ConcurrencyId = conccId;
          ua.MarkMeClean();
          uaVM.Parent = this.UnidadesAdministrativas;

          this.UnidadesAdministrativas.Parent.RaiseLockWindowUpdate();

          GenericInteractionRequestEventArgs args = new GenericInteractionRequestEventArgs(
                                                      uaVM,
                                                      ModalityType.Modal,
                                                      Util.App.Title + " - Unidade administrativa",
                                                      InteractionRequestType.Edit,
                                                      typeof(ClientPA.Views.UnidadeAdministrativaVw),
                                                      this.UnidadesAdministrativas.Parent);

          this.GenericInteractionNotification.Raise(args);

          // Cancelada operação
          if (uaVM.Model == ua)
          {
            return;
          }

          // Open edit levels on the returned model are undone, then the old node is swapped for a
          // new one around that model and its siblings are re-sorted.
          do
          {
            uaVM.Model.CancelEdit();
          } while (uaVM.Model.EditLevel > 0);

          this.Parent.Children.Remove(this);
          this.Parent.AddChild(new UAMemberVM(this.UnidadesAdministrativas, uaVM.Model, this.Parent, false));
          this.Parent.ReorderChildren();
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
        // Runs on every exit, including the cancel returns, to pair with RaiseLockWindowUpdate.
        this.UnidadesAdministrativas.Parent.RaiseUnlockWindowUpdate();
      }
    }

    private void OpenCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      if (!this.IsRoot)
      {
        e.CanExecute = true;
      }
      else
      {
        e.CanExecute = false;
      }
    }

    /// <summary>
    /// Creates a unit under this one through the modal editor. The new node is added and the
    /// children re-sorted only when the dialog returns a model instance other than newUA.
    /// </summary>
    private void NewCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      try
      {
        UnidadeAdministrativa ua = this.Model as UnidadeAdministrativa;

        if (ua == null)
        {
          return;
        }
        
        UnidadeAdministrativa newUA =
          UnidadeAdministrativa.NewUnidadeAdministrativa((this.Model as UnidadeAdministrativa).Id);

        newUA.IdPai = ua.Id;

        UnidadeAdministrativaVM uaVM = new UnidadeAdministrativaVM(newUA);

        uaVM.Parent = this.UnidadesAdministrativas;

        this.UnidadesAdministrativas.Parent.RaiseLockWindowUpdate();

        GenericInteractionRequestEventArgs args = new GenericInteractionRequestEventArgs(
                                                    uaVM,
                                                    ModalityType.Modal,
                                                    Util.App.Title + "- Nova unidade administrativa",
                                                    InteractionRequestType.Edit,
                                                    typeof(ClientPA.Views.UnidadeAdministrativaVw),
                                                    this.UnidadesAdministrativas.Parent);

        this.GenericInteractionNotification.Raise(args);

        // Cancelada operação
        if (uaVM.Model == newUA)
        {
          return;
        }

        this.AddChild(new UAMemberVM(this.UnidadesAdministrativas, uaVM.Model, this, false));

        this.ReorderChildren();

        return;
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
        return;
      }
      finally
      {
        this.UnidadesAdministrativas.Parent.RaiseUnlockWindowUpdate();
      }
    }

    private void NewCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // Only units can hold a new child unit.
      if (this.Model is UnidadeAdministrativa)
      {
        e.CanExecute = true;
      }
      else
      {
        e.CanExecute = false;
      }
    }

    /// <summary>
    /// Goes through Children, so reading it can trigger the lazy load before the add. Sets Parent
    /// and container, and subscribes this node to the child's ancestor queries so
    /// DoVerifyIfIsAncestor can climb through it.
    /// </summary>
    public void AddChild(UAMemberVM m)
    {
      ((ObservableCollection<UAMemberVM>)this.Children.SourceCollection).Add(m);
      m.Parent = this;
      m.UnidadesAdministrativas = this.UnidadesAdministrativas;

      m.VerifyIfIsAncestor += new EventHandler<VerifyIfIsAncestorArgs>(this.HandleVerifyIfIsAncestor);

      return;
    }

    /// <summary>
    /// Unsubscribes the ancestor handler so the removed node's queries stop passing through its old
    /// parent. The Children change is raised even though the view already reflects the removal.
    /// </summary>
    public void RemoveChild(UAMemberVM m)
    {
      if (this.Children != null)
      {
        ((ObservableCollection<UAMemberVM>)this.Children.SourceCollection).Remove(m);
        this.OnPropertyChanged("Children");
      }

      try
      {
        m.VerifyIfIsAncestor -= new EventHandler<VerifyIfIsAncestorArgs>(this.HandleVerifyIfIsAncestor);
      }
      catch { }
    }

    /// <summary>
    /// Drop handler for this unit's child list. It accepts a single node, under a format named
    /// after UAMemberVM, or a whole list view, under a format named after
    /// DragDropListCollectionView, matching what HandleMouseMove puts in the data object. Single
    /// moves save through the dragged node's own DoSave, while list moves save in bulk.
    /// </summary>
    public void HandleDrop(object argdata)
    {
      using (WpfHourGlass hg = new WpfHourGlass())
      {
        if (this.Model is User)
        {
          return;
        }

        if (!(argdata is IDataObject))
        {
          return;
        }
        
        IDataObject data = argdata as IDataObject;

        DragDropListCollectionView srcList = null;

        UAMemberVM srcObject = null;

        string dataFormat = typeof(UAMemberVM).ToString();

        if (data.GetDataPresent(dataFormat))
        {
          srcObject = data.GetData(dataFormat) as UAMemberVM;
        }
        else
        {
          dataFormat = typeof(DragDropListCollectionView).ToString();

          if (data.GetDataPresent(dataFormat))
          {
            srcList = data.GetData(dataFormat) as DragDropListCollectionView;
          }
        }

        if (srcObject == null && srcList == null)
        {
          return;
        }

        // Mover um objeto apenas
        if (srcObject != null)
        {
          if (srcObject.IsRoot)
          {
            Util.MessageBox(
              "O objeto raiz não pode ser movido.",
              Util.App.Title,
              MessageBoxButton.OK,
              MessageBoxImage.Asterisk,
              MessageBoxResult.Cancel,
              MessageBoxOptions.None);
            return;
          }

          // True when the dragged node is this unit or one of its ancestors, so a unit cannot move
          // into its own subtree.
          if (this.DoVerifyIfIsAncestor(srcObject))
          {
            Util.MessageBox(
              "Um objeto não pode ser movido para si mesmo ou um dos seus descendentes.",
              Util.App.Title,
              MessageBoxButton.OK,
              MessageBoxImage.Asterisk,
              MessageBoxResult.Cancel,
              MessageBoxOptions.None);
            return;
          }

          if (srcObject.IsRoot)
          {
            return;
          }

          string ua_Id = null;
          ua_Id = (this.Model as UnidadeAdministrativa).Id;

          // A user dropped on the root matches neither branch below and stays where it is.
          if (srcObject.Model is User && !this.IsRoot)
          {
            User u = srcObject.Model as User;

            string ua_UserOld = u.IdUnidadeAdministrativa;

            // Cancels edits down to edit level 1, not 0 as in OpenCommandExecuted, before the
            // change that DoSave then saves.
            do
            { u.CancelEdit(); } while (u.EditLevel > 1);

            u.IdUnidadeAdministrativa = ua_Id;

            srcObject.DoSave();

            // On a save error the old unit id is put back and nothing moves.
            if (srcObject.Error != null)
            {
              u.IdUnidadeAdministrativa = ua_UserOld;
              return;
            }
            else
            {
              // A node dragged from the users list has no tree parent, so the tree node for that
              // user is found by id, or built from the model with its edits undone when it is not
              // loaded.
              if (srcObject.Parent == null)
              {
                UAMemberVM m = this.UnidadesAdministrativas.Root.FindMember((srcObject.Model as User).Id, UAMemberType.User);

                if (m == null)
                {
                  User oldUser = (srcObject.Model as User);

                  do
                  {
                    oldUser.CancelEdit(); 
                  } while (oldUser.EditLevel > 0);

                  m = new UAMemberVM(this.UnidadesAdministrativas, oldUser, this, false);
                }

                if (m.Parent != null)
                {
                  m.Parent.RemoveChild(m);
                }

                this.AddChild(m);
              }
              else
              {
                srcObject.Parent.RemoveChild(srcObject);
                this.AddChild(srcObject);
              }
            }

            this.ReorderChildren();
            this.IsExpanded = true;

            if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree))
            {
              srcObject.IsSelected = true;
            }
            else
            {
              srcObject.IsSelectedOnList = true;
            }
            
          }
          else if (srcObject.Model is UnidadeAdministrativa)
          {
            if (this.DoVerifyIfIsAncestor(srcObject))
            {
              Util.MessageBox(
                "Um objeto não pode ser movido para si mesmo ou para um dos seus descendentes.",
                Util.App.Title,
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk,
                MessageBoxResult.Cancel,
                MessageBoxOptions.None);
              return;
            }

            UnidadeAdministrativa ua = (srcObject.Model as UnidadeAdministrativa);

            string ua_PaiOld = ua.IdPai;

            do
            { 
              ua.CancelEdit(); 
            } while (ua.EditLevel > 1);

            // The unit's parent id is rewritten and saved; only on success is the node relinked
            // under this one.
            ua.IdPai = ua_Id;

            srcObject.DoSave();

            if (srcObject.Error != null)
            {
              ua.IdPai = ua_PaiOld;
              return;
            }
            else
            {
              srcObject.Parent.RemoveChild(srcObject);
              this.AddChild(srcObject);
            }

            this.ReorderChildren();
          }
        }

        // Mover uma lista
        else
        {
          List<UAMemberVM> usersItem = new List<UAMemberVM>();
          List<string> User_UA = new List<string>();

          List<UAMemberVM> uaItem = new List<UAMemberVM>();
          List<string> UA_Pai = new List<string>();

          try
          {
            // Only items marked IsSelectedOnList move. The checks run while ids are already being
            // rewritten, so any rejection throws into the catch below, which restores every value
            // recorded so far.
            for (int i = 0; i < ((ObservableCollection<UAMemberVM>)srcList.SourceCollection).Count; i++)
            {
              UAMemberVM c = ((ObservableCollection<UAMemberVM>)srcList.SourceCollection)[i];

              if (c.IsSelectedOnList)
              {
                // Verificando se não poderá ser movido para si mesmo ou para um de seus descendentes.
                if (c.MemberType == UAMemberType.UA)
                {
                  if (c == this || this.DoVerifyIfIsAncestor(c))
                  {
                    throw new InfoException("Um objeto não pode ser movido para si mesmo ou um dos seus descendentes.");
                  }
                }

                if (c.MemberType == UAMemberType.User)
                {
                  if (this.IsRoot)
                  {
                    throw new InfoException("Usuários não podem ser movidos para o item raiz.");
                  }

                  User u = c.Model as User;

                  User_UA.Add(u.IdUnidadeAdministrativa);
                  u.IdUnidadeAdministrativa = (this.Model as UnidadeAdministrativa).Id;
                  usersItem.Add(c);
                }
                else
                {
                  UnidadeAdministrativa ua = c.Model as UnidadeAdministrativa;

                  UA_Pai.Add(ua.IdPai);
                  ua.IdPai = (this.Model as UnidadeAdministrativa).Id;
                  uaItem.Add(c);
                }
              }
            }
          }
          catch (Exception ex)
          {
            // Voltando atrás
            for (int i = 0; i < User_UA.Count; i++)
            {
              (usersItem[i].Model as User).IdUnidadeAdministrativa = User_UA[i];
              continue;
            }

            for (int i = 0; i < UA_Pai.Count; i++)
            {
              (uaItem[i].Model as UnidadeAdministrativa).IdPai = UA_Pai[i];
              continue;
            }

            Util.ShowEventHandlerError(ex);
            return;
          }

          try
          {
            // Called even when no user was collected. On failure, both the user ids and the unit
            // ids rewritten above are restored, and the exception leaves HandleDrop.
            cmdUpdateMultipleUsers.Execute((from u in usersItem select u.Model as User).ToList());
          }
          catch (Exception ex)
          {
            for (int i = 0; i < usersItem.Count; i++)
            {
              (usersItem[i].Model as User).IdUnidadeAdministrativa = User_UA[i];
              continue;
            }

            for (int i = 0; i < uaItem.Count; i++)
            {
              (uaItem[i].Model as UnidadeAdministrativa).IdPai = UA_Pai[i];
            }

            throw ex;
          }

          // Same relinking as a paste from the users list: nodes without a tree parent are
          // resolved by id or created, then moved under this unit.
          foreach (UAMemberVM u in usersItem)
          {
            if (u.Parent == null)
            {
              UAMemberVM m = this.UnidadesAdministrativas.Root.FindMember((u.Model as User).Id, UAMemberType.User);

              if (m == null)
              {
                m = new UAMemberVM(this.UnidadesAdministrativas, u.Model, this, false);
              }

              if (m.Parent != null)
              {
                m.Parent.RemoveChild(m);
              }

              this.AddChild(m);
            }
            else
            {
              u.Parent.RemoveChild(u);
              this.AddChild(u);
            }
          }

          // Units are saved after the users have been saved and relinked, so a failure here
          // restores only IdPai.
          try
          {
            cmdUpdateMultipleUnidadesAdministrativas.Execute((from uad in uaItem select uad.Model as UnidadeAdministrativa).ToList());
          }
          catch (Exception ex)
          {
            for (int i = 0; i < uaItem.Count; i++)
            {
              (uaItem[i].Model as UnidadeAdministrativa).IdPai = UA_Pai[i];
              continue;
            }

            throw ex;
          }

          foreach (UAMemberVM ua in uaItem)
          {
            ua.Parent.RemoveChild(ua);
            this.AddChild(ua);
          }

          this.ReorderChildren();
        }

        // The target is selected and expanded. InvalidateRequerySuggested makes WPF re-query every
        // command's CanExecute against the new selection.
        this.IsSelected = true;
        this.IsExpanded = true;

        CommandManager.InvalidateRequerySuggested();

        return;
      }
    }

    /// <summary>
    /// Decides the drag effect only and changes nothing. A list is refused when it is this node's
    /// own child view, and a single node is refused when it is the root or this node.
    /// </summary>
    public void HandleDragEnter(object argdata, out DragDropEffectsVM effect)
    {
      IDataObject data = argdata as IDataObject;

      string dataFormat1 = typeof(DragDropListCollectionView).ToString();
      string dataFormat2 = typeof(UAMemberVM).ToString();

      if (data.GetDataPresent(dataFormat1))
      {
        DragDropListCollectionView dataObject = data.GetData(dataFormat1) as DragDropListCollectionView;

        // If the list format is present but yields no view, the single-node check below still
        // runs.
        if (dataObject != null)
        {
          if (dataObject == this.Children) // Não arrasta para ela mesma
          {
            effect = DragDropEffectsVM.None;
          }
          else
          {
            effect = DragDropEffectsVM.Move;
          }

          return;
        }
      }

      if (data.GetDataPresent(dataFormat2))
      {
        UAMemberVM srcObject = data.GetData(dataFormat2) as UAMemberVM;

        if (srcObject != null && !srcObject.IsRoot && srcObject != this)
        {
          effect = DragDropEffectsVM.Move;
        }
        else
        {
          effect = DragDropEffectsVM.None; // Não arrasta raiz, nem para si      
        }
      }
      else
      {
        effect = DragDropEffectsVM.None;
      }
    }

    /// <summary>
    /// Drag source that chooses its payload by focus. With the users list, the payload is the
    /// container's whole user list view, which HandleDrop filters by IsSelectedOnList. With the
    /// tree, it is the selected tree item, not necessarily this node. With the members list, it is
    /// the sibling view when more than one sibling is marked, and this node otherwise.
    /// </summary>
    public void HandleMouseMove(out object data, out DragDropEffectsVM effect)
    {
      if (!this.IsRoot)
      {
        effect = DragDropEffectsVM.Move;
      }
      else
      {
        effect = DragDropEffectsVM.None;
        data = null;

        return;
      }

      if (this.Model is User && this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.UsersList))
      {
        data = new DataObject(typeof(DragDropListCollectionView).ToString(), this.UnidadesAdministrativas.Parent.Model);
      }
      else if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersTree)) 
      {
        UAMemberVM selectedTreeItem = this.UnidadesAdministrativas.SelectedTreeItem;

        // Here data is null but effect keeps the Move set above.
        if (selectedTreeItem == null || selectedTreeItem.IsRoot)
        {
          data = null;
          return;
        }

        data = new DataObject(typeof(UAMemberVM).ToString(), selectedTreeItem);
      }
      else if (this.UnidadesAdministrativas.FocusedObject.Equals(UAFocusedObjectType.MembersList))
      {
        var query = from o in (ObservableCollection<UAMemberVM>)this.Parent.Children.SourceCollection
                    where o.IsSelectedOnList == true
                    select o;

        if (query.Count() > 1)
        {
          data = new DataObject(typeof(DragDropListCollectionView).ToString(), this.Parent.Children);
        }
        else
        {
          data = new DataObject(typeof(UAMemberVM).ToString(), this);
        }
      }
      else
      {
        data = null;
        effect = DragDropEffectsVM.None;
      }
    }

    private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
    {
      Util.ShowEventHandlerError(e.Error);
    }

    /// <summary>
    /// Depth-first search by type and id over loaded nodes. The root is never a match but is
    /// searched through. It walks m_Children rather than Children, so searching never triggers a
    /// lazy load, and the placeholder, having a null model, matches nothing.
    /// </summary>
    public UAMemberVM FindMember(string Id, UAMemberType mtype)
    {
      if (!this.IsRoot)
      {
        if (this.MemberType == mtype)
        {
          // Usuario
          if (mtype == UAMemberType.User)
          {
            if (this.Model != null && (this.Model as User).Id == Id)
            {
              return this;
            }
          }
          else // Unidade administrativa
          {
            if (this.Model != null && (this.Model as UnidadeAdministrativa).Id == Id)
            {
              return this;
            }
          }
        }
      }

      if (this.m_Children != null)
      {
        foreach (UAMemberVM m in this.m_Children)
        {
          var f = m.FindMember(Id, mtype);

          if (f != null)
          {
            return f;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Returns the result of the inherited DoSave as IUAMember.
    /// </summary>
    public IUAMember DoSelfSave()
    {
      return this.DoSave();
    }
    #endregion
  }
}

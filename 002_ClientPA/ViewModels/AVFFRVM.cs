/*
 * View model for a WPF form that edits one AVFFR business object and its list of AVFFRNT notes
 * through relay commands: save, cancel/close, start a new phrase, and add, remove and reorder
 * notes. Notes are shown through a ListCollectionView sorted by Order. That view is built lazily
 * over an ObservableCollection copy of Model.AVFFRNTS, and OnCollectionChanged copies changes to
 * that copy back into the model. Saving goes through the owning AVFVM in Parent, after which Model
 * is replaced by the matching object found in Parent.Model. The Closing flag, shared by save, new
 * and cancel, stops follow-up prompts once the form is closing, and setting AVFFRNTS to null after
 * a Model swap forces the notes view to be rebuilt.
 */
using System;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.ComponentModel;
using System.Windows.Data;
using Csla.Wpf;
using MineRex.ViewModels;
using MineRex.Commands;
using MineRex.Interactions;
using MineRex;

namespace ClientPA.ViewModels
{
  public class AVFFRVM : MyCSLAViewModel<BusinessPA.BusObjects.AVFFR>
  {

   RelayCommand commandNewFrase;
    /// <summary>
    /// Each command pairs an execute handler with a CanExecute predicate, and errors raised through
    /// the base class's ErrorOccurred event go to the same error display as the command handlers.
    /// </summary>
    public AVFFRVM()
    {
      commandSave = new RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
      commandCancel = new RelayCommand(CommandCancel_Executed, CanExecute_CommandCancel);
      commandNewFrase = new RelayCommand(CommandNewFrase_Executed, CanExecute_CommandNewFrase);
      commandAddNota = new RelayCommand(CommandAddNota_Executed, CanExecute_CommandAddNota);
      commandRemNota = new RelayCommand(CommandRemNota_Executed, CanExecute_CommandRemNota);
      commandUp = new RelayCommand(CommandUp_Executed, CanExecute_CommandUp);
      commandDown = new RelayCommand(CommandDown_Executed, CanExecute_CommandDown);
      ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);
    }

    /// <summary>
    /// Wraps TrataNovo so any exception is shown to the user instead of leaving the command
    /// handler.
    /// </summary>
    void CommandNewFrase_Executed(Object args)
    {
      try
      {
        TrataNovo();
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    /// <summary>
    /// Replaces the model with a new phrase
    /// </summary>
    private void TrataNovo()
    {
      // Starts as No so that for a clean model the && skips the prompt and the Cancel check below
      // falls through. Clean gives a new phrase at once, a dirty model answered No drops its
      // edits, and Cancel leaves everything as it is.
      System.Windows.MessageBoxResult response = System.Windows.MessageBoxResult.No;
      if (Model.IsDirty
        && (response = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                      "Deseja salvar estas alterações?",
                      Util.App.Title,
                      System.Windows.MessageBoxButton.YesNoCancel,
                      System.Windows.MessageBoxImage.Question,
                      System.Windows.MessageBoxResult.Yes)) == System.Windows.MessageBoxResult.Yes)
      {
        Save();
        // Save closes the form when the parent save fails, so no new phrase is created in that
        // case.
        if (Closing) return;
      }

      if (response == System.Windows.MessageBoxResult.Cancel) return;

      BusinessPA.BusObjects.AVFFR a = BusinessPA.BusObjects.AVFFR.NewAVFFR(Parent.Model.Id);
      // Discards the current phrase's uncommitted edits by unwinding its edit levels down to the
      // parent's. For example, with Parent at level 1 and Model at level 2, one CancelEdit runs.
      while (Model.EditLevel > Parent.Model.EditLevel)
        Model.CancelEdit();
      Model = a;
      // Null makes the AVFFRNTS getter rebuild the notes view from the new Model's list.
      AVFFRNTS = null;
    }

    bool CanExecute_CommandNewFrase(Object args)
    {return true;}


    private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
    {
      Util.ShowEventHandlerError(e.Error);
    }

    private void CommandCancel_Executed(Object args)
    {
      // args is a CancelEventArgs when the window is closing and null when the command comes from
      // a button. Setting c.Cancel keeps the window open.
      System.ComponentModel.CancelEventArgs c = (args as System.ComponentModel.CancelEventArgs);
      try
      {
        if (Model.IsDirty)
        {
          var response = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                      "Deseja salvar estas alterações antes de fechar?",
                      Util.App.Title,
                      System.Windows.MessageBoxButton.YesNoCancel,
                      System.Windows.MessageBoxImage.Question,
                      System.Windows.MessageBoxResult.Yes);
          if (response == System.Windows.MessageBoxResult.Yes)
          {
            if (Model.IsValid)
            {
              // If Model is still dirty afterwards, the save did not complete and the form must
              // stay open.
              CommandSave.Execute(null);
              if (Model.IsDirty)
              {   // Como deu erro no save tem de cancelar o fechamento para corrigir o erro
                if (c != null) c.Cancel = true;
                return;
              }
            }
            else
            {
              Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title,
                              System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
              if (c != null) c.Cancel = true;
              return;
            }
          }
          else if (response == System.Windows.MessageBoxResult.Cancel)
          {
            if (c != null)
              c.Cancel = true;
            return;
          }
          else
          {
            // The user chose No, so edits are discarded on both the phrase and the parent model.
            Model.CancelEdit();
            Parent.Model.CancelEdit();
          }
        }
        else
        { // Cancela as alterações e sai do formulário
          Model.CancelEdit();
          Parent.Model.CancelEdit();
        }

        Closing = true;
        if (c == null)  // Chamada através de botão (e não por fechar o formulário)
          CloseNotification.Raise();
        // Lets the view model three levels up resume window updates once this form is done.
        Parent.Parent.Parent.RaiseUnlockWindowUpdate();
        
      }
      catch (Exception ex)
      {
        if (c != null)
          c.Cancel = true;
        Util.ShowEventHandlerError(ex);
        Parent.Parent.Parent.RaiseUnlockWindowUpdate();
      }
      finally
      {
        // Runs on every path, including the early returns, so Closing never stays set after the
        // handler.
        Closing = false;
        if (!Model.IsNew)
        {// Força a atualizar a apareância do ítem salvo
          // These three calls are queued at the same priority, so they run in this order once the
          // dispatcher is idle.
          Dispatcher.BeginInvoke((Action<Object>)(o => { Parent.Model.IsSelected = false; }), DispatcherPriority.ApplicationIdle, null);
          Dispatcher.BeginInvoke((Action<Object>)(o => { Parent.Model.IsSelected = true; }), DispatcherPriority.ApplicationIdle, null);
          Dispatcher.BeginInvoke((Action<Object>)(o => { Model.IsSelected =true; }), DispatcherPriority.ApplicationIdle, null);
        }
      }
    }

    bool CanExecute_CommandCancel(Object args)
    {return true;}

    private void CommandAddNota_Executed(Object args)
    {
      try
      {
            InteractionInputBox input = Util.ShowInputBox(GenericInteractionNotification, "Informe a nota:", string.Empty,
              Util.App.Title, false, ModalityType.Generic);
          // An empty answer adds nothing and shows no error.
          if (input.Response.Length > 0)
          {
            float? fresult = null;
            try
            {
              // Convert.ToSingle parses with the current culture. Any parse failure is swallowed
              // and leaves fresult null, which leads to the InfoException below.
              fresult = Convert.ToSingle(input.Response);
            }
            catch { }
            if (fresult.HasValue)
            {
              BusinessPA.BusObjects.AVFFRNT nt = BusinessPA.BusObjects.AVFFRNT.NewAVFFRNT(Model.Id);
              nt.NT = fresult.Value;
              // Order equals the current count, so the note goes last; with 3 notes it gets Order
              // 3. Adding it to the view's source collection raises OnCollectionChanged, which
              // also adds it to Model.AVFFRNTS.
              nt.Order = (short)AVFFRNTS.Count;
              (AVFFRNTS.SourceCollection as ObservableCollection<BusinessPA.BusObjects.AVFFRNT>).Add(nt);
            }
            else
            {
              throw new InfoException("Valor inválido informado para nota. Deve ser um valor numérico.");
            }
          }
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    bool CanExecute_CommandAddNota(Object args)
    {return true;}

    private void CommandRemNota_Executed(Object args)
    {
      try
      {
        AjustaSelectedNT();
        if (SelectedNT == null)
        {
          Util.MessageBox("Selecione uma nota para ser removida.", Util.App.Title,
                          System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
        }
        // The note is removed from the model list directly and then from the view's source
        // collection, whose Remove event also calls RemoveAVFFRNT by Id.
        Model.AVFFRNTS.Remove(SelectedNT);
        (AVFFRNTS.SourceCollection as ObservableCollection<BusinessPA.BusObjects.AVFFRNT>).Remove(SelectedNT);
        AVFFRNTS.Refresh();
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    bool CanExecute_CommandRemNota(Object args)
    {
      // Also syncs SelectedNT with the view's current item, so the command is enabled only while a
      // note is current.
      AjustaSelectedNT();
      return SelectedNT != null;
    }


    private void CommandSave_Executed(Object args)
    {
      try
      {
        // Captured before Save because Save may replace Model with the parent's copy, which is no
        // longer new.
        bool isNew = Model.IsNew;
        Save();
        if (Closing)
          return; // Já tá fechando
        // After a first save of a new phrase, No closes the form and Yes calls TrataNovo. Model is
        // clean then, so TrataNovo does not prompt again.
        if (isNew)
        {     //Pergunta se deseja criar uma nova frase
          if (Util.MessageBox("Dados salvos com sucesso!" + Environment.NewLine +
                        "Deseja criar uma nova frase?",
                        Util.App.Title,
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question,
                        System.Windows.MessageBoxResult.Yes) == System.Windows.MessageBoxResult.No)
            CloseNotification.Raise();
          else
            TrataNovo();
        }
        else
        {
          Util.MessageBox("Dados salvos com sucesso!", Util.App.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
        }
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    bool CanExecute_CommandSave(Object args)
    {return Model.IsValid && Model.IsDirty;}

    private void CommandDown_Executed(Object args)
    {
      try
      {
        AjustaSelectedNT();
        if (SelectedNT == null)
        {
          Util.MessageBox("Selecione uma nota.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
          return;
        }
        // MoveAVFFRNTS looks only at whether the target is above or below the current Order, so
        // this moves the note down one place.
        MoveAVFFRNTS(SelectedNT, SelectedNT.Order + 1);
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    bool CanExecute_CommandDown(Object args)
    {return AVFFRNTS.Count > 1;}

    /// <summary>
    /// Saves the phrase through the parent
    /// </summary>
    private void Save()
    {
      // Validity is checked before any edit level is touched, so an invalid phrase leaves Parent
      // unchanged.
      if (!Model.IsValid)
        throw new InfoException("O objeto está inválido e não pode ser salvo. Corrija os erros e tente novamente.");

      using (new WpfHourGlass())
      {
        if (Model.IsNew)
        {
          // A new phrase is placed after the parent's existing phrases before Parent renumbers its
          // list and adds it to its view.
          Model.Order = Parent.AVFFRS.Count;
          Parent.AdjustAVFFRSOrder();
          (Parent.AVFFRS.SourceCollection as ObservableCollection<BusinessPA.BusObjects.AVFFR>).Add(Model);
        }
        // ApplyEdit commits the current edit level and BeginEdit opens a new one, so a later
        // CancelEdit undoes only changes made after this save.
        Model.ApplyEdit();
        Model.BeginEdit();
        Parent.Save(true);
      }

      // After Parent.Save the edited object is looked up again by Id in Parent.Model so the form
      // continues on the parent's copy.
      BusinessPA.BusObjects.AVFFR f = FindAVFFRInParentAVF(Model.Id);
      if ((Parent.Error == null) && f != null)
      {
        // CancelEdit restores earlier snapshots, so the concurrency value from the save is kept
        // and written back after the edit levels are unwound.
        int mainConcurrencyId = f.ConcurrencyId;
        while (f.EditLevel > 0) f.CancelEdit();
        f.ConcurrencyId = mainConcurrencyId;
        f.MarkMeClean();
        Model = f;
        AVFFRNTS = null;
      }
      else
      {
        // Reached when the parent reported an error or the phrase was not found. The parent edits
        // are cancelled and the form closes.
        Parent.Model.CancelEdit();
        Closing = true;
        CloseNotification.Raise();
        Parent.Parent.Parent.RaiseUnlockWindowUpdate();
      }
    }

    /// <summary>
    /// Fills SelectedNT with appropriate value. Must be used when 
    /// AVFFRNTS is filled.
    /// </summary>
    private void AjustaSelectedNT()
    {
      // With no current item, the previous selection is cleared both here and in its IsSelected
      // flag.
      if (AVFFRNTS.CurrentItem == null)
      {
        if (SelectedNT != null)
        {
          SelectedNT.IsSelected = false;
          SelectedNT = null;
        }
        return;
      }
      // CurrentItem follows the sorted view, so this is the note the user is on.
      SelectedNT = AVFFRNTS.CurrentItem as BusinessPA.BusObjects.AVFFRNT;
      SelectedNT.IsSelected = true; // Atualiza aparência na tela
    }

    void CommandUp_Executed(Object args)
    {
      try
      {
        AjustaSelectedNT();
        if (SelectedNT == null)
        {
          Util.MessageBox("Selecione uma nota.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
          return;
        }
        // For the first note (Order 0) the target is -1, and MoveAVFFRNTS returns without changing
        // anything.
        MoveAVFFRNTS(SelectedNT, SelectedNT.Order - 1);
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    bool CanExecute_CommandUp(Object args)
    {return AVFFRNTS.Count > 1;}

    /// <summary>
    /// Keeps SelectedNT in step with the view's current item without changing IsSelected.
    /// </summary>
    private void OnCurrentChanged(object sender, EventArgs e)
    {
      try
      {
        if (AVFFRNTS.CurrentItem != null)
        {
          SelectedNT = AVFFRNTS.CurrentItem as BusinessPA.BusObjects.AVFFRNT;
        }
        else
        {
          SelectedNT = null;
        }
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      try
      {
        BusinessPA.BusObjects.AVFFRNT nt;
        switch (e.Action)
        {
          case NotifyCollectionChangedAction.Add:
            // Only the first new item is read, which matches the single item raised by
            // ObservableCollection.Add.
            nt = e.NewItems[0] as BusinessPA.BusObjects.AVFFRNT;
            Model.AVFFRNTS.AddItem(nt);
            AVFFRNTS.Refresh();
            break;
          case NotifyCollectionChangedAction.Remove:
            for (int i = 0; i < e.OldItems.Count; i++)
            {
              nt = e.OldItems[i] as BusinessPA.BusObjects.AVFFRNT;
              // Model items are matched by Id, not by reference.
              RemoveAVFFRNT(nt.Id);
            }
            AVFFRNTS.Refresh();
            break;
          // Replace swaps items in the model but does not refresh the view. Move and Reset actions
          // are ignored.
          case NotifyCollectionChangedAction.Replace:
            for (int i = 0; i < e.OldItems.Count; i++)
            {
              nt = e.OldItems[i] as BusinessPA.BusObjects.AVFFRNT;
              RemoveAVFFRNT(nt.Id);
            }
            for (int i = 0; i < e.NewItems.Count; i++)
            {
              nt = e.NewItems[i] as BusinessPA.BusObjects.AVFFRNT;
              Model.AVFFRNTS.AddItem(nt);
            }
            break;
        }
      }
      catch (Exception ex)
      {
        Util.ShowEventHandlerError(ex);
      }
    }

    /// <summary>
    /// Renumbers Order to each note's position in the sorted view, giving 0 to n-1 with no gaps.
    /// </summary>
    public void AdjustAVFFRNTSOrder()
    {
      for (short i = 0; i < AVFFRNTS.Count; i++)
        (AVFFRNTS.GetItemAt(i) as BusinessPA.BusObjects.AVFFRNT).Order = i;
    }

    public void MoveAVFFRNTS(BusinessPA.BusObjects.AVFFRNT m, int newOrder)
    {
      // Checked against the requested value before renumbering, so a move up from Order 0 stops
      // here.
      if (newOrder < 0)
        return;

      int oldOrder = m.Order;

      // Re-map order values
      for (short i = 0; i < AVFFRNTS.Count; i++)
        (AVFFRNTS.GetItemAt(i) as BusinessPA.BusObjects.AVFFRNT).Order = i;

      // Only the direction is used: m moves exactly one place and the neighbour it passes shifts
      // the other way.
      if (newOrder > oldOrder)
      {
        oldOrder = m.Order;
        newOrder = oldOrder + 1;
        m.Order++;
      }
      else
      {
        oldOrder = m.Order;
        newOrder = oldOrder - 1;
        m.Order--;
      }

      // Example with orders 0,1,2 and m at 1 moving down: m becomes 2, and the note with Order in
      // (1,2] drops to 1. Refresh then re-sorts the view by the new orders.
      foreach (BusinessPA.BusObjects.AVFFRNT p in AVFFRNTS)
        if (p != m)
          if (newOrder > oldOrder)
          {
            if (p.Order > oldOrder && p.Order <= newOrder)
              p.Order--;
          }
          else
            if (p.Order < oldOrder && p.Order >= newOrder)
              p.Order++;

      AVFFRNTS.Refresh();
      // Marks the moved note as selected so it stays highlighted.
      m.IsSelected = true;
    }    

    public void RemoveAVFFRNT(string objId)
    {
      // Returning right after Remove ends the foreach before it enumerates the changed collection,
      // so only the first match is removed.
      foreach (BusinessPA.BusObjects.AVFFRNT item in Model.AVFFRNTS)
        if (item.Id == objId)
        {
          Model.AVFFRNTS.Remove(item);
          return;
        }
    }

    /// <summary>
    /// Linear search of the parent's phrases by Id; returns null when none matches.
    /// </summary>
    private BusinessPA.BusObjects.AVFFR FindAVFFRInParentAVF(string idAVFFR)
    {
      foreach (BusinessPA.BusObjects.AVFFR item in Parent.Model.AVFFRS)
        if (item.Id == idAVFFR)
          return item;
      return null;
    }

    public ListCollectionView AVFFRNTS
    {
      get
      {
        if (m_AVFFRNTS == null)
        {
          // The ObservableCollection is a copy of the model's list, so adds and removes reach the
          // model only through OnCollectionChanged.
          m_AVFFRNTS = new ListCollectionView(new ObservableCollection<BusinessPA.BusObjects.AVFFRNT>(Model.AVFFRNTS));
          m_AVFFRNTS.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
          (m_AVFFRNTS.SourceCollection as ObservableCollection<BusinessPA.BusObjects.AVFFRNT>).CollectionChanged +=
            new NotifyCollectionChangedEventHandler(OnCollectionChanged);
          m_AVFFRNTS.CurrentChanged += new EventHandler(OnCurrentChanged);

          // Seleciona sempre um item na lista (quando criações de itens)
          if (m_AVFFRNTS.Count > 0)
            Dispatcher.BeginInvoke((Action<Object>)(o =>
              {
                if (m_AVFFRNTS.Count > 0)
                  (m_AVFFRNTS.GetItemAt(0) as BusinessPA.BusObjects.AVFFRNT).IsSelected = true;
              })
              , DispatcherPriority.ApplicationIdle, null);
        }

        return m_AVFFRNTS;
      }
      set
      {
        // Setting null drops the cached view, and the next read rebuilds it from the current
        // Model.
        if (m_AVFFRNTS != value)
        {
          m_AVFFRNTS = value;
          OnPropertyChanged("AVFFRNTS");
        }
      }
    }
    private ListCollectionView m_AVFFRNTS;


    /// <summary>
    /// The note that the remove, up and down commands act on. It is updated by AjustaSelectedNT and
    /// OnCurrentChanged.
    /// </summary>
    public BusinessPA.BusObjects.AVFFRNT SelectedNT
    {
      get { return m_SelectedNT; }
      set
      {
        if (m_SelectedNT != value)
        {
          m_SelectedNT = value;
          OnPropertyChanged("SelectedNT");
        }
      }
    }
    BusinessPA.BusObjects.AVFFRNT m_SelectedNT;

    public RelayCommand CommandNewFrase
    {
      get { return commandNewFrase; }
    }

    public RelayCommand CommandDown
    {
      get { return commandDown; }
    }
    RelayCommand commandDown;

    public RelayCommand CommandUp
    {
      get { return commandUp; }
    }
    RelayCommand commandUp;

    public RelayCommand CommandRemNota
    {
      get { return commandRemNota; }
    }
    RelayCommand commandRemNota;

    public RelayCommand CommandAddNota
    {
      get { return commandAddNota; }
    }
    RelayCommand commandAddNota;

    /// <summary>
    /// True while the form is closing. Save, TrataNovo and CommandSave_Executed return early when
    /// it is set.
    /// </summary>
    public bool Closing
    {
      get { return m_Closing; }
      set
      {
        if (m_Closing != value)
        {
          m_Closing = value;
          OnPropertyChanged("Closing");
        }
      }
    }
    bool m_Closing = false;

    public RelayCommand CommandCancel
    {
      get { return commandCancel; }
    }
    RelayCommand commandCancel;

    public RelayCommand CommandSave
    {
      get { return commandSave; }
    }
    RelayCommand commandSave;

    /// <summary>
    /// Owning view model. Save, new and cancel all use it, so it must be set before those commands
    /// run.
    /// </summary>
    public AVFVM Parent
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
    AVFVM m_Parent; // Model owner
  }
}

/*
 * Drives an editor for a single AVF object in a WPF form. New, Save and Cancel commands wrap the
 * model's save and discard calls with confirmation prompts, and after a save the parent editor's
 * list is updated with the saved object. The AVFFRS child items are shown through a sorted view
 * over a copied observable collection, and its change events are forwarded to the model's own
 * list. The Closing flag is shared state: Save reads it to pick its message and may set it,
 * CommandSave then reads it to choose between closing and starting a new item, and CommandCancel
 * resets it in its finally block.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using MineRex;
using MineRex.Commands;
using MineRex.ViewModels;
using BusinessPA.BusObjects;
using Csla.Wpf;

namespace ClientPA.ViewModels
{
    public class AVFVM : MyCSLAViewModel<AVF>
    {
        private RelayCommand commandNew;
        /// <summary>
        /// True while the form is being closed; Save then shows a plain success message instead of
        /// offering a new item, and CommandSave closes instead of resetting.
        /// </summary>
        private bool m_Closing;
        private RelayCommand commandCancel;
        private RelayCommand commandSave;
        /// <summary>
        /// Owning editor that holds the list of AVF objects; its own Parent supplies the model that
        /// new items are created from, along with the update flag and the unlock notification.
        /// </summary>
        private AVFEditorVM m_Parent;
        /// <summary>
        /// Built on first read of AVFFRS and set to null whenever the model changes, so the next
        /// read rebuilds it from the current model.
        /// </summary>
        private ListCollectionView m_AVFFRS;

        public AVFVM(AVF model)
        {
            this.Model = model;
            this.commandNew = new RelayCommand(this.CommandNew_Executed, this.CanExecute_CommandNew);
            this.commandSave = new RelayCommand(this.CommandSave_Executed, this.CanExecute_CommandSave);
            this.commandCancel = new RelayCommand(this.CommandCancel_Executed, this.CanExecute_CommandCancel);
            // Errors reported through the base class event are shown by the common error display.
            this.ErrorOccurred += ErrorOcurredHandler;
        }

        public RelayCommand CommandNew
        {
            get { return commandNew; }
        }

        public bool Closing
        {
            get
            {
                return this.m_Closing;
            }
            set
            {
                if (this.m_Closing != value)
                {
                    this.m_Closing = value;
                    this.OnPropertyChanged("Closing");
                }
            }
        }

        public RelayCommand CommandCancel
        {
            get { return commandCancel; }
        }

        public RelayCommand CommandSave
        {
            get { return commandSave; }
        }
        public AVFEditorVM Parent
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

        public ListCollectionView AVFFRS
        {
            get
            {
                if (this.m_AVFFRS == null)
                {
                    // The view wraps a new ObservableCollection filled with the model's items, so
                    // adds and removes in the view reach the model only through
                    // OnCollectionChanged.
                    this.m_AVFFRS = new ListCollectionView(new ObservableCollection<AVFFR>(this.Model.AVFFRS));
                    // Sorted by Order ascending so that positions in the view match the Order
                    // numbers that AdjustAVFFRSOrder and MoveAVFFRS write.
                    this.m_AVFFRS.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
                    ((ObservableCollection<AVFFR>)this.m_AVFFRS.SourceCollection).CollectionChanged += OnCollectionChanged;
                }
                return this.m_AVFFRS;
            }

            set
            {
                if (this.m_AVFFRS != value)
                {
                    // The handler is detached from the old source so that a discarded view no
                    // longer writes into the model.
                    if (this.m_AVFFRS != null)
                        ((ObservableCollection<AVFFR>)this.m_AVFFRS.SourceCollection).CollectionChanged -= OnCollectionChanged;
                    this.m_AVFFRS = value;
                    if (this.m_AVFFRS != null)
                    {
                        // Any assigned view must wrap an ObservableCollection<AVFFR>, because its
                        // source is cast back to one; the sort is reset to the single Order sort.
                        this.m_AVFFRS.SortDescriptions.Clear();
                        this.m_AVFFRS.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
                        ((ObservableCollection<AVFFR>)this.m_AVFFRS.SourceCollection).CollectionChanged += OnCollectionChanged;
                    }
                    // Also raised when the view is set to null, so bindings re-read the getter and
                    // get a view rebuilt from the current model.
                    this.OnPropertyChanged("AVFFRS");
                }
            }
        }

        private void CommandNew_Executed(object args)
        {
            try
            {
                // A dirty model prompts first: Cancel keeps the current item, No drops the unsaved
                // changes by replacing the model, and Yes saves and stops if the save left an
                // Error.
                if (this.Model.IsDirty)
                {
                    MessageBoxResult result = MineRex.Util.MessageBox("Algumas informações foram alteradas neste formulário.\r\nDeseja salvar estas alterações?", Util.App.Title,
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                    if (result == MessageBoxResult.Cancel)
                        return;
                    if (result == MessageBoxResult.Yes)
                    {
                        this.Save();
                        if (Error != null)
                            return;
                        // Marks the grandparent editor for an update only after a successful save.
                        Parent.Parent.SCHAUpdateNeeded = true;
                    }
                }
                AVF item = AVF.NewAVF(Parent.Parent.Model);
                this.Model = item;
                // Clearing the view makes the next read build it from the new item's list.
                AVFFRS = null;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private bool CanExecute_CommandNew(object args)
        {
            return true;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                AVFFR objAVFFR = null;
                // Add forwards only NewItems[0]. Remove and Replace look up each old item by Id in
                // the model's list, and Replace then adds every new item. Move and Reset leave the
                // model unchanged.
                switch (e.Action)
                {
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                        objAVFFR = e.NewItems[0] as AVFFR;
                        Model.AVFFRS.AddItem(objAVFFR);
                        break;
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                        for (int i = 0; i < e.OldItems.Count; i++)
                        {
                            objAVFFR = e.OldItems[i] as AVFFR;
                            RemoveAVFFR(objAVFFR.Id);
                        }
                        break;
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                        for (int i = 0; i < e.OldItems.Count; i++)
                        {
                            objAVFFR = e.OldItems[i] as AVFFR;
                            RemoveAVFFR(objAVFFR.Id);
                        }
                        for (int i = 0; i < e.NewItems.Count; i++)
                        {
                            objAVFFR = e.NewItems[i] as AVFFR;
                            Model.AVFFRS.AddItem(objAVFFR);
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception err)
            {
                Util.ShowEventHandlerError(err);
            }
        }

        /// <summary>
        /// Removes the first item in the model's list whose Id matches and stops there; if nothing
        /// matches, nothing is removed.
        /// </summary>
        public void RemoveAVFFR(string objId)
        {
            foreach (AVFFR item in Model.AVFFRS)
            {
                if (item.Id == objId)
                {
                    Model.AVFFRS.RemoveWithoutDeletion(item);
                    return;
                }
            }
        }
        private void ErrorOcurredHandler(object sender, ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }

        private void CommandCancel_Executed(object args)
        {
            // When run from a window closing event, args is a CancelEventArgs and setting Cancel
            // keeps the window open; when run from a button it is null and the window is closed
            // through CloseNotification.
            CancelEventArgs cExceptionArgs = args as CancelEventArgs;
            try
            {
                if (this.Model.IsDirty)
                {
                    MessageBoxResult result = MineRex.Util.MessageBox("Algumas informações foram alteradas neste formulário.\r\nDeseja salvar estas alterações antes de fechar?", Util.App.Title,
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                    if (result == MessageBoxResult.Yes)
                    {
                        // Closing is set before Save so that Save shows the plain success message
                        // and does not offer a new item.
                        if (this.Model.IsValid)
                        {
                            Closing = true;
                            Save();
                            if (Error != null)
                            {
                                if (cExceptionArgs != null)
                                    cExceptionArgs.Cancel = true;
                                return;
                            }
                        }
                        else
                        {
                            // An invalid model cannot be saved, so the close is refused and the
                            // changes are kept.
                            Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk,
                                MessageBoxResult.Cancel);
                            if (cExceptionArgs != null)
                                cExceptionArgs.Cancel = true;
                            return;
                        }
                    }
                    else
                    {
                        if (result == MessageBoxResult.Cancel)
                        {
                            if (cExceptionArgs != null)
                                cExceptionArgs.Cancel = true;
                            return;
                        }
                        else
                            this.DoCancel();
                    }
                }
                else
                    this.DoCancel();
                // Reached after a save, a declined save or a clean model. The window is closed
                // here only when there are no event args, because a closing event closes the
                // window itself.
                Closing = true;
                if (cExceptionArgs == null)
                    this.CloseNotification.Raise(null);
                // Raises the grandparent's unlock notification on every path that gets this far.
                Parent.Parent.RaiseUnlockWindowUpdate();
            }
            catch (Exception err)
            {
                if (cExceptionArgs != null)
                    cExceptionArgs.Cancel = true;
                Closing = false;
                Util.ShowEventHandlerError(err);
            }
            finally
            {
                // Closing is always reset, so a later Save prompts normally.
                Closing = false;
                // For a saved model, IsSelected is set false and then true at idle priority. Both
                // calls are queued at the same priority and run in order, so listeners see a
                // deselect followed by a reselect.
                if (!Model.IsNew)
                {
                    Dispatcher.BeginInvoke(new Action<object>((o) =>
                    {
                        Model.IsSelected = false;
                    }), DispatcherPriority.ApplicationIdle, new object[1]);
                    Dispatcher.BeginInvoke(new Action<object>((o) =>
                    {
                        Model.IsSelected = true;
                    }), DispatcherPriority.ApplicationIdle, new object[1]);

                }
            }
        }

        private bool CanExecute_CommandCancel(object args)
        {
            return true;
        }

        private void CommandSave_Executed(object args)
        {
            try
            {
                // Save may set Closing when the user declines a new item. In that case
                // CommandCancel runs with null args and closes the window; otherwise CommandNew
                // replaces the model with a new item.
                this.Save();
                if (Closing)
                    CommandCancel.Execute(null);
                else
                    CommandNew.Execute(null);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private bool CanExecute_CommandSave(object args)
        {
            // Keeps the Save command disabled while the model has validation errors.
            return this.Model.IsValid;
        }

        /// <summary>
        /// silent suppresses only the success prompts; the parent list is still updated.
        /// </summary>
        public void Save(bool silent = false)
        {
            using (new WpfHourGlass())
            {
                // Read before DoSave because the save can change the model's new state, and this
                // value decides below whether to add to or replace in the parent list.
                bool wasNew = this.Model.IsNew;
                this.DoSave();
                if (Error == null)
                {
                    if (!silent)
                    {
                        // Answering No to the new-item question sets Closing, which CommandSave
                        // then uses to close the form instead of resetting it.
                        if (!Closing)
                        {
                            if (MineRex.Util.MessageBox("Dados salvos com sucesso! Deseja criar um novo item?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question,
                            MessageBoxResult.Yes) == MessageBoxResult.No)
                                Closing = true;
                        }
                        else
                            MineRex.Util.MessageBox("Dados salvos com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    }

                    // A new object is appended. For an existing one, the older entry is removed by
                    // Id first, so the parent list holds the saved instance exactly once.
                    // ReorderModel runs in both cases.
                    if (wasNew)
                    {
                        ((ObservableCollection<AVF>)Parent.Model.SourceCollection).Add(this.Model);
                        Parent.ReorderModel();
                    }
                    else
                    {
                        Parent.RemoveAVF(this.Model.Id);
                        ((ObservableCollection<AVF>)Parent.Model.SourceCollection).Add(this.Model);
                        Parent.ReorderModel();
                    }
                    // The saved model may hold different child items, so the view is rebuilt on
                    // the next read.
                    AVFFRS = null;
                }
            }
        }

        /// <summary>
        /// Renumbers Order to each item's position in the sorted view, which closes gaps and
        /// duplicates; for example, orders 2, 5, 5 become 0, 1, 2.
        /// </summary>
        public void AdjustAVFFRSOrder()
        {
            for (int i = 0; i < AVFFRS.Count; i++)
            {
                ((AVFFR)AVFFRS.GetItemAt(i)).Order = i;
            }
        }

        /// <summary>
        /// Only whether newOrder is above m.Order matters: the item moves one step in that
        /// direction and swaps with its neighbour. A negative newOrder is ignored.
        /// </summary>
        public void MoveAVFFRS(AVFFR m, int newOrder)
        {
            if (newOrder < 0)
                return;

            int currentOrder = m.Order;

            //Fix order
            for (int i = 0; i < AVFFRS.Count; i++)
            {
                ((AVFFR)AVFFRS.GetItemAt(i)).Order = i;
            }
            // currentOrder is read again inside each branch because the renumbering above may have
            // changed m.Order.
            if (newOrder > currentOrder)
            {
                currentOrder = m.Order;
                newOrder = currentOrder + 1;
                m.Order += 1;
            }
            else
            {
                currentOrder = m.Order;
                newOrder = currentOrder - 1;
                m.Order -= 1;
            }
            // Example with orders 0 to 3 and m at 1 moving up: currentOrder is 1, newOrder is 2, m
            // becomes 2, and the item that had 2 drops to 1. Moving down instead raises the
            // neighbour in range by one.
            foreach (object o in AVFFRS)
            {
                if (o != m)
                {
                    if (newOrder > currentOrder)
                    {
                        if (((AVFFR)o).Order > currentOrder && ((AVFFR)o).Order <= newOrder)
                            ((AVFFR)o).Order -= 1;
                    }
                    else
                    {
                        if (((AVFFR)o).Order < currentOrder && ((AVFFR)o).Order >= newOrder)
                            ((AVFFR)o).Order += 1;
                    }
                }
            }
            // Refresh re-sorts the view by the changed Order values before m is selected.
            AVFFRS.Refresh();
            m.IsSelected = true;
        }
    }
}

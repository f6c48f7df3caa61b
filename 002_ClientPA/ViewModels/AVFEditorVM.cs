/*
 * Edits a list of AVF items and the AVFFR phrases of the selected one. The AVFs loaded for the
 * parent SCHAEditorVM's model go into an ObservableCollection, and the ListCollectionView Model
 * wraps it. When Model's current item changes, OnCurrentChanged sets SelectedAVF and builds the
 * AVFFRS view over a copy of that AVF's phrases; that view's current item then drives
 * SelectedFrase. The RelayCommands either open modal detail dialogs through the parent's
 * GenericInteractionNotification, or delete, toggle or reorder items directly, saving as they go.
 * After a change they set Parent.SCHAUpdateNeeded, may raise AVFEditorChanged, and queue
 * re-selection by Id at ApplicationIdle, because a save can hand back a new object in place of the
 * bound one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Data;
using ClientPA.Views;
using System.Windows;
using System.Windows.Threading;
using BusinessPA.BusObjects;
using MineRex;
using MineRex.ViewModels;
using MineRex.Commands;
using MineRex.Interactions;

namespace ClientPA.ViewModels
{
    public class AVFEditorVM : MyCSLAViewModel<ListCollectionView>
    {
        /// <summary>
        /// Owning editor: it supplies the model the AVFs are loaded for, the dialog interaction
        /// request, the window-update lock and the SCHAUpdateNeeded flag that every successful
        /// change sets.
        /// </summary>
        private SCHAEditorVM m_Parent;
        private AVF m_SelectedAVF;
        /// <summary>
        /// View over a fresh copy of the selected AVF's phrases, sorted by Order. OnCurrentChanged
        /// rebuilds it each time Model's current item changes, so removing a phrase from the AVF
        /// does not by itself change this view.
        /// </summary>
        private ListCollectionView m_AVFFRS;
        private AVFFR m_SelectedFrase;
        private RelayCommand commandDeleteFrase;
        private RelayCommand commandEditFrase;
        private RelayCommand commandNewFrase;
        private RelayCommand commandDeleteAVF;
        private RelayCommand commandEditAVF;
        private RelayCommand commandNewAVF;
        private RelayCommand commandMoveFraseUp;
        private RelayCommand commandMoveFraseDown;
        private RelayCommand commandDeactivateAVF;

        /// <summary>
        /// Raised after an AVF is toggled, edited, deleted or added; the args carry the change
        /// type, the old object (null on add) and the new object (null on delete).
        /// </summary>
        public event EventHandler<AVFEditorChangedArgs> AVFEditorChanged;

        /// <summary>
        /// Only reachable through the public constructor below, which chains to it so the base
        /// initialisation runs first.
        /// </summary>
        private AVFEditorVM() : base() { }
        public AVFEditorVM(SCHAEditorVM SchaEdVm)
            : this()
        {
            // The hourglass object is disposed when the block ends, so it covers the loading and
            // the command setup.
            using (new WpfHourGlass())
            {
                Parent = SchaEdVm;
                // Later code casts Model.SourceCollection back to ObservableCollection<AVF>, so
                // Model must keep wrapping exactly this collection type.
                ObservableCollection<AVF> oAVFs = new ObservableCollection<AVF>(colAVF.GetcolAVF(SchaEdVm.Model));

                Model = new ListCollectionView(oAVFs);
                // Wiring this after Model is built means each move of the current item refreshes
                // SelectedAVF and the phrase view.
                Model.CurrentChanged += new EventHandler(OnCurrentChanged);

                //Comandos:
                commandMoveFraseUp = new RelayCommand
                    (
                    CommandMoveFraseUp_Executed, CanExecute_CommandMoveFraseUp
                    );
                commandMoveFraseDown = new RelayCommand
                    (
                    CommandMoveFraseDown_Executed, CanExecute_CommandMoveFraseDown
                    );
                commandNewAVF = new RelayCommand
                    (
                    CommandNewAVF_Executed, CanExecute_CommandNewAVF
                    );
                commandEditAVF = new RelayCommand
                    (
                    CommandEditAVF_Executed, CanExecute_CommandEditAVF
                    );
                commandDeleteAVF = new RelayCommand
                    (
                    CommandDeleteAVF_Executed, CanExecute_CommandDeleteAVF
                    );
                commandNewFrase = new RelayCommand
                    (
                    CommandNewFrase_Executed, CanExecute_CommandNewFrase
                    );
                commandEditFrase = new RelayCommand
                    (
                    CommandEditFrase_Executed, CanExecute_CommandEditFrase
                    );
                commandDeleteFrase = new RelayCommand
                    (
                    CommandDeleteFrase_Executed, CanExecute_CommandDeleteFrase
                    );
                commandDeactivateAVF = new RelayCommand
                (
                    CommandDeactivateAVF_Executed, CanExecute_CommandDeactivateAVF
                    );
            }
        }

        #region Props
        public SCHAEditorVM Parent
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
        public AVF SelectedAVF
        {
            get { return m_SelectedAVF; }
            set
            {
                // Only one AVF is flagged IsSelected through this property: the previous one is
                // cleared before the new one is set, and assigning the same reference does
                // nothing.
                if (m_SelectedAVF != value)
                {
                    if (m_SelectedAVF != null)
                        m_SelectedAVF.IsSelected = false;
                    m_SelectedAVF = value;
                    if (m_SelectedAVF != null)
                        m_SelectedAVF.IsSelected = true;
                    OnPropertyChanged("SelectedAVF");
                }
            }
        }
        public ListCollectionView AVFFRS
        {
            get { return m_AVFFRS; }
            set
            {
                if (m_AVFFRS != value)
                {
                    m_AVFFRS = value;
                    // Syncs SelectedFrase with the new view's current item. Assigning null leaves
                    // SelectedFrase as it was, which is why OnCurrentChanged clears SelectedFrase
                    // separately.
                    if (m_AVFFRS != null)
                        SelectedFrase = m_AVFFRS.CurrentItem as AVFFR;
                    OnPropertyChanged("AVFFRS");
                }
            }
        }
        public AVFFR SelectedFrase
        {
            get { return m_SelectedFrase; }
            set
            {
                // Same single-flag rule as SelectedAVF: the old phrase loses IsSelected before the
                // new one gains it.
                if (m_SelectedFrase != value)
                {
                    if (m_SelectedFrase != null)
                        m_SelectedFrase.IsSelected = false;
                    m_SelectedFrase = value;
                    if (value != null)
                        m_SelectedFrase.IsSelected = true;
                    OnPropertyChanged("SelectedFrase");
                }
            }
        }

        #endregion

        #region Commands
        public RelayCommand CommandDeleteFrase
        {
            get { return commandDeleteFrase; }
        }
        public RelayCommand CommandEditFrase
        {
            get { return commandEditFrase; }
        }
        public RelayCommand CommandNewFrase
        {
            get { return commandNewFrase; }
        }
        public RelayCommand CommandDeleteAVF
        {
            get { return commandDeleteAVF; }
        }
        public RelayCommand CommandEditAVF
        {
            get { return commandEditAVF; }
        }
        public RelayCommand CommandNewAVF
        {
            get { return commandNewAVF; }
        }
        public RelayCommand CommandMoveFraseUp
        {
            get { return commandMoveFraseUp; }
        }
        public RelayCommand CommandMoveFraseDown
        {
            get { return commandMoveFraseDown; }
        }
        public RelayCommand CommandDeactivateAVF
        {
            get { return commandDeactivateAVF; }
        }
        #endregion COMMANDS

        #region "Command Implementations"

        /// <summary>
        /// Flips the Active flag of Model's current AVF after a yes/no confirmation and saves it at
        /// once. The question asked depends on the current value.
        /// </summary>
        private void CommandDeactivateAVF_Executed(object args)
        {
            bool? Ativo = null;
            AVF avf = null;

            try
            {
                if (Model.CurrentItem != null)
                {
                    avf = Model.CurrentItem as AVF;

                    // Reads Active.Value, so this expects Active to hold a value here; the prompt
                    // differs only in the verb (deactivate or activate).
                    if (avf.Active.Value)
                    {
                        if (Util.MessageBox("Tem certeza de que deseja desativar o fator de avaliação:" + avf.Description +
                            "?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                            return;
                    }
                    else if (Util.MessageBox("Tem certeza de que deseja ativar o fator de avaliação:" + avf.Description +
                            "?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                            return;
                    
                    // The pre-toggle value is captured only after the user confirms. The catch
                    // block therefore rolls back only when the operation really started.
                    Ativo = avf.Active.Value;
                    int oldCID = avf.ConcurrencyId;
                    // Undoes every open edit level so the toggle starts from a single clean edit.
                    // The concurrency id read before the loop is written back afterwards, so the
                    // undo cannot change it.
                    while (avf.EditLevel > 0)
                        avf.CancelEdit();
                    avf.ConcurrencyId = oldCID;
                    // Writes the captured value back after the undo loop, so the toggle starts
                    // from the state the user was shown.
                    avf.Active = Ativo;
                    avf.MarkMeClean();
                    avf.BeginEdit();
                    // A single BeginEdit/ApplyEdit pair around the toggle. For example, true
                    // becomes false here, the AVF is saved, and the message below reports
                    // deactivation. A null Active stays null.
                    avf.Active = avf.Active == null ? null : !avf.Active;
                    avf.ApplyEdit(true);
                    avf.Save();

                    Parent.SCHAUpdateNeeded = true;
                    if (AVFEditorChanged != null)
                        AVFEditorChanged(avf, new AVFEditorChangedArgs(AVFEditorChangeType.AVFChanged, avf, avf));

                    // Checks the value after the save, so the message reports the state just
                    // written.
                    if (!avf.Active.Value)
                        Util.MessageBox("O fator foi desativado.", Util.App.Title, MessageBoxButton.OK,
                            MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    else
                        Util.MessageBox("O fator foi ativado.", Util.App.Title, MessageBoxButton.OK,
                            MessageBoxImage.Asterisk, MessageBoxResult.Cancel);

                    if (AVFEditorChanged != null)
                        AVFEditorChanged(avf, new AVFEditorChangedArgs(AVFEditorChangeType.AVFChanged, avf, avf));
                    Parent.SCHAUpdateNeeded = true;
                }
                else
                {
                    Util.MessageBox("Selecione um fator de avaliação da lista para a operação.", Util.App.Title, MessageBoxButton.OK,
                        MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                }
            }
            catch (Exception ex)
            {
                // On failure, restores the Active value from before the toggle and marks the
                // object clean so the list does not show a half-applied change.
                if (avf != null && Ativo != null)
                {
                    avf.Active = Ativo;
                    avf.MarkMeClean();
                }
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Enabled whenever an AVF is selected; the handler itself checks Model.CurrentItem.
        /// </summary>
        private bool CanExecute_CommandDeactivateAVF(object args)
        {
            return SelectedAVF != null;
        }

        /// <summary>
        /// Removes the selected phrase from the selected AVF and persists it. The AVF is saved
        /// through a clone, and the list entry is swapped for the saved object.
        /// </summary>
        private void CommandDeleteFrase_Executed(object args)
        {
            try
            {
                if (SelectedFrase != null)
                {
                    if (Util.MessageBox("Tem certeza de que pretende excluir a frase selecionada?", Util.App.Title, MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                            return;
                    
                    // Works on the AVF's own phrase collection, not on the AVFFRS view, which
                    // holds a copy.
                    SelectedAVF.AVFFRS.Remove(SelectedFrase);

                    // Saves a clone rather than the bound object. The object returned by Save
                    // becomes the new list entry, and BeginEdit opens an edit level on it as the
                    // other commands expect.
                    AVF avfTemp = SelectedAVF.Clone();
                    avfTemp.ApplyEdit();
                    AVF avfMaster = avfTemp.Save();
                    avfMaster.BeginEdit();
                    // Removes the old entry by Id before adding the saved one, so the list holds
                    // one entry for this AVF. ReorderModel then re-applies the Description sort so
                    // the new entry takes its sorted place.
                    RemoveAVF(SelectedAVF.Id);
                    ((ObservableCollection<AVF>)Model.SourceCollection).Add(avfMaster);
                    ReorderModel();

                    Parent.SCHAUpdateNeeded = true;

                    // Both actions are queued at the same ApplicationIdle priority and run in
                    // order, so IsSelected goes false and then true. Bound views see a change even
                    // if the flag was already true.
                    Dispatcher.BeginInvoke(new Action<object>
                        ((o) =>
                        {
                            avfMaster.IsSelected = false;
                        }),
                        DispatcherPriority.ApplicationIdle, new object[] { null }
                    );
                    Dispatcher.BeginInvoke(new Action<object>
                        ((o) =>
                        {
                            avfMaster.IsSelected = true;
                        }),
                        DispatcherPriority.ApplicationIdle, new object[] { null }
                    );
                }
                else
                {
                    Util.MessageBox("Selecione uma frase para a exclusão.", "", MessageBoxButton.OK,
                        MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private bool CanExecute_CommandDeleteFrase(object args)
        {
            return SelectedFrase != null;
        }

        /// <summary>
        /// Opens the phrase dialog (DetAVFFR) for the selected phrase. It runs only when that
        /// phrase is also the phrase view's current item.
        /// </summary>
        private void CommandEditFrase_Executed(object args)
        {
            try
            {
                if (SelectedFrase != null && AVFFRS.CurrentItem == SelectedFrase)
                {
                    AVFFR frase = SelectedFrase;
                    AVF avf = SelectedAVF;
                    int oldAVFCon = SelectedAVF.ConcurrencyId;
                    // Clears pending edit levels on the parent AVF and then on the phrase. Each
                    // keeps the concurrency id it had before, and both are marked clean before the
                    // dialog sees them.
                    while (avf.EditLevel > 0)
                        avf.CancelEdit();
                    avf.ConcurrencyId = oldAVFCon;
                    avf.MarkMeClean();
                    // The dialog's chain is phrase VM, then an AVFVM wrapping the AVF, then this
                    // editor, so the dialog can reach both the AVF and this list.
                    AVFVM avfvm = new AVFVM(avf);
                    avfvm.Parent = this;
                    AVFFRVM dlgVM = new AVFFRVM();
                    int oldCon = frase.ConcurrencyId;
                    while (frase.EditLevel > 0)
                        frase.CancelEdit();
                    frase.ConcurrencyId = oldCon;
                    dlgVM.Model = frase;
                    AVFFR oldFrase = frase;
                    frase.MarkMeClean();
                    dlgVM.Parent = avfvm;
                    // Locks window updates before the dialog. The unlock is called here only in
                    // the catch block.
                    Parent.RaiseLockWindowUpdate();
                    Parent.GenericInteractionNotification.Raise(
                        new GenericInteractionRequestEventArgs(dlgVM, ModalityType.Modal, Util.App.Title + " - " + "Editor de frase",
                            InteractionRequestType.ModifyItem, typeof(DetAVFFR), Parent));

                    // A different object reference after the dialog means the phrase model was
                    // replaced, which is taken as a saved change.
                    if (dlgVM.Model != oldFrase)
                        Parent.SCHAUpdateNeeded = true;

                    // Re-selects the AVF and then the phrase by Id once the UI is idle, since the
                    // objects bound before the dialog may have been replaced.
                    Dispatcher.BeginInvoke(new Action<object>
                        ((x) =>
                        {
                            SelectObjectAVF(avfvm.Model.Id);
                        }),
                        DispatcherPriority.ApplicationIdle, new object[] { null }
                    );
                    Dispatcher.BeginInvoke(new Action<object>
                        ((x) =>
                        {
                            SelectObjectFrase(dlgVM.Model.Id);
                        }),
                        DispatcherPriority.ApplicationIdle, new object[] { null }
                    );
                }
                else
                {
                    Util.MessageBox("Selecione uma frase para editá-la.", Util.App.Title, MessageBoxButton.OK,
                        MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                }
            }
            catch (Exception ex)
            {
                // On failure, the window-update lock taken before the dialog is released here.
                Util.ShowEventHandlerError(ex);
                Parent.RaiseUnlockWindowUpdate();
            }
        }

        private bool CanExecute_CommandEditFrase(object args)
        {
            return SelectedFrase != null;
        }

        /// <summary>
        /// Finds an AVF by Id in the view's current (sorted) order and selects it. It does not move
        /// Model's current item, and it does nothing if no Id matches.
        /// </summary>
        private void SelectObjectAVF(string Id)
        {
            foreach (object item in (IEnumerable)Model)
            {
                AVF avf = item as AVF;
                if (avf.Id == Id)
                {
                    avf.IsSelected = true;
                    SelectedAVF = avf;
                    return;
                }
            }
        }
        /// <summary>
        /// Same lookup over the current phrase view. It runs against whatever AVFFRS holds when the
        /// queued call executes, which may be a rebuilt view.
        /// </summary>
        private void SelectObjectFrase(string Id)
        {
            foreach (object item in (IEnumerable)AVFFRS)
            {
                AVFFR frase = item as AVFFR;
                if (frase.Id == Id)
                {
                    frase.IsSelected = true;
                    SelectedFrase = frase;
                    return;
                }
            }
        }

        /// <summary>
        /// Creates a phrase for the selected AVF, which must also be Model's current item, and
        /// opens it in the phrase dialog.
        /// </summary>
        private void CommandNewFrase_Executed(object args)
        {
            try
            {
                if (SelectedAVF != null && Model.CurrentItem == SelectedAVF)
                {
                    AVF avf = SelectedAVF;
                    // Unlike the edit commands, this undo loop does not save and restore the
                    // concurrency id.
                    while (avf.EditLevel > 0)
                        avf.CancelEdit();

                    AVFVM parent = new AVFVM(avf);
                    parent.Parent = this;
                    AVFFRVM dlgVM = new AVFFRVM();
                    // The new phrase is tied to the AVF through its Id. Whether it counts as saved
                    // is judged below by reference, not by IsNew.
                    AVFFR frase = AVFFR.NewAVFFR(SelectedAVF.Id);
                    dlgVM = new AVFFRVM();
                    dlgVM.Model = frase;
                    dlgVM.Parent = parent;
                    Parent.RaiseLockWindowUpdate();
                    GenericInteractionRequestEventArgs args1 =
                        new GenericInteractionRequestEventArgs(dlgVM, ModalityType.Modal, Util.App.Title + " - " + "Nova frase de fator de avaliação",
                            InteractionRequestType.ModifyItem, typeof(DetAVFFR), Parent);

                    Parent.GenericInteractionNotification.Raise(args1);

                    // If the dialog replaced the model, the phrase was saved: the AVF and the new
                    // phrase are re-selected once idle. Otherwise only the AVF is re-selected.
                    if (dlgVM.Model != frase)
                    {
                        Parent.SCHAUpdateNeeded = true;

                        Dispatcher.BeginInvoke(new Action<object>
                            ((x) =>
                            {
                                SelectObjectAVF(avf.Id);
                            }),
                            DispatcherPriority.ApplicationIdle, new object[] { null }
                        );
                        Dispatcher.BeginInvoke(new Action<object>
                            ((x) =>
                            {
                                SelectObjectFrase(dlgVM.Model.Id);
                            }),
                            DispatcherPriority.ApplicationIdle, new object[] { null }
                        );
                    }
                    else
                        Dispatcher.BeginInvoke(new Action<object>
                            ((x) =>
                            {
                                SelectObjectAVF(avf.Id);
                            }),
                            DispatcherPriority.ApplicationIdle, new object[] { null }
                        );
                }
                else
                {
                    // Routed through the catch below, so the user sees this message through
                    // ShowEventHandlerError and the window-update lock is released.
                    throw new InfoException("Selecione um fator de avaliação para criar uma nova frase.");
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                Parent.RaiseUnlockWindowUpdate();
            }
        }

        private bool CanExecute_CommandNewFrase(object args)
        {
            return SelectedAVF != null;
        }

        /// <summary>
        /// Deletes Model's current AVF after confirmation. It deletes the stored record first, then
        /// the list entry, so a failed delete leaves the list unchanged.
        /// </summary>
        private void CommandDeleteAVF_Executed(object args)
        {
            AVF avf;
            try
            {
                if (Model.CurrentItem != null)
                {
                    if (Util.MessageBox("Tem certeza de que deseja excluir este fator de avaliação da lista?", Util.App.Title, MessageBoxButton.YesNo,
                        MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    {
                        return;
                    }
                    else
                    {
                        avf = Model.CurrentItem as AVF;
                        AVF.DeleteAVF(avf);
                        // Removing through the view also removes the item from the
                        // ObservableCollection it wraps.
                        Model.Remove(avf);

                        Util.MessageBox("Exclusão realizada com sucesso!", Util.App.Title, MessageBoxButton.OK,
                            MessageBoxImage.Asterisk, MessageBoxResult.Cancel);

                        if (AVFEditorChanged != null)
                            AVFEditorChanged(avf, new AVFEditorChangedArgs(AVFEditorChangeType.AVFDeleted, avf, null));

                        Parent.SCHAUpdateNeeded = true;
                    }
                }
                else
                {
                    Util.MessageBox("Selecione um fator de avaliação da lista para exclui-lo.", Util.App.Title, MessageBoxButton.OK,
                        MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private bool CanExecute_CommandDeleteAVF(object args)
        {
            return SelectedAVF != null;
        }

        /// <summary>
        /// Opens the AVF dialog (DetAVF) for Model's current AVF, after clearing its pending edits
        /// while keeping its concurrency id.
        /// </summary>
        private void CommandEditAVF_Executed(object args)
        {
            AVF avfOld = null;

            try
            {
                if (Model.CurrentItem != null)
                {
                    avfOld = Model.CurrentItem as AVF;
                    // Keeps the description from before the dialog so listeners can be handed the
                    // old object as it was before editing.
                    string oldDesc = avfOld.Description;
                    int oldCon = avfOld.ConcurrencyId;
                    while (avfOld.EditLevel > 0)
                        avfOld.CancelEdit();
                    avfOld.ConcurrencyId = oldCon;
                    avfOld.MarkMeClean();

                    AVFVM dlgVM = new AVFVM(avfOld);
                    dlgVM.Parent = this;

                    Parent.RaiseLockWindowUpdate();
                    Parent.GenericInteractionNotification.Raise(
                        new GenericInteractionRequestEventArgs(dlgVM, ModalityType.Modal, Util.App.Title + " - " + "Editor de fator de avaliação",
                            InteractionRequestType.ModifyItem, typeof(DetAVF), Parent));

                    // A new reference means the dialog saved and returned a different object.
                    // Before the event is raised, the old object gets its original description
                    // back, so listeners see the old and new values side by side.
                    if (dlgVM.Model != avfOld)
                    {
                        Parent.SCHAUpdateNeeded = true;

                        if (AVFEditorChanged != null)
                        {
                            avfOld.Description = oldDesc;
                            AVFEditorChanged(avfOld,
                                new AVFEditorChangedArgs(
                                    AVFEditorChangeType.AVFChanged, avfOld, dlgVM.Model)
                            );
                        }
                    }
                }
                else
                {
                    Util.MessageBox("Selecione um fator de avaliação da lista para editá-lo.", Util.App.Title, MessageBoxButton.OK,
                        MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                Parent.RaiseUnlockWindowUpdate();
            }
        }

        private bool CanExecute_CommandEditAVF(object args)
        {
            return SelectedAVF != null;
        }
        /// <summary>
        /// Creates a new AVF for the parent's model and opens it in the AVF dialog. It counts as
        /// added only if IsNew is false afterwards, meaning it was saved.
        /// </summary>
        private void CommandNewAVF_Executed(object args)
        {
            try
            {
                AVFVM dlgVM = new AVFVM(AVF.NewAVF(Parent.Model));
                dlgVM.Parent = this;

                GenericInteractionRequestEventArgs args1 =
                        new GenericInteractionRequestEventArgs(dlgVM, ModalityType.Modal, Util.App.Title + " - " + "Novo fator de avaliação",
                            InteractionRequestType.ModifyItem, typeof(DetAVF), Parent);

                Parent.GenericInteractionNotification.Raise(args1);
                if (dlgVM.Model.IsNew == false)
                {
                    Parent.SCHAUpdateNeeded = true;

                    if (AVFEditorChanged != null)
                        AVFEditorChanged(this, new AVFEditorChangedArgs(AVFEditorChangeType.AVFAdded,
                            null, dlgVM.Model));
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Always enabled: adding an AVF needs no selection.
        /// </summary>
        private bool CanExecute_CommandNewAVF(object args)
        {
            return true;
        }

        /// <summary>
        /// Moves the current phrase one position earlier and saves at once. For example, a phrase
        /// with Order 3 is asked to move to 2.
        /// </summary>
        private void CommandMoveFraseUp_Executed(object args)
        {
            AVFFR frase;
            string idfrase;
            string idavf;

            try
            {
                // A missing phrase view returns silently, while a view with no current item shows
                // a message instead.
                if (AVFFRS == null)
                    return;
                if (AVFFRS.CurrentItem == null)
                {
                    Util.MessageBox("Selecione uma frase para ser movida.", Util.App.Title, MessageBoxButton.OK,
                    MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    return;
                }
                SelectedFrase = AVFFRS.CurrentItem as AVFFR;
                frase = SelectedFrase;
                // Both Ids are captured before saving, because later lookups must find the objects
                // again by Id rather than by reference.
                idfrase = frase.Id;
                idavf = SelectedAVF.Id;
                int oldCon = SelectedAVF.ConcurrencyId;
                while (SelectedAVF.EditLevel > 0)
                    SelectedAVF.CancelEdit();
                SelectedAVF.ConcurrencyId = oldCon;
                SelectedAVF.MarkMeClean();

                // The move and save go through an AVFVM wrapping the selected AVF, the same
                // wrapper the dialogs use.
                AVFVM avfVM = new AVFVM(SelectedAVF);
                avfVM.Parent = this;

                // The target position is Order minus one. This method does not check the position
                // against the list bounds.
                avfVM.MoveAVFFRS(frase, frase.Order - 1);
                avfVM.Save(true);
                Parent.SCHAUpdateNeeded = true;

                //AVFs
                AVF avfSelecionado = (from f in ((ObservableCollection<AVF>)Model.SourceCollection)
                                      where f.Id == idavf
                                      select f).First();

                // Re-selects the AVF by Id from the source collection; First throws if the Id is
                // gone, and the catch below shows that error. If MoveCurrentTo changes Model's
                // current item, OnCurrentChanged rebuilds AVFFRS, so the phrase is looked up only
                // after this point.
                SelectedAVF = avfSelecionado;
                Model.MoveCurrentTo(SelectedAVF);

                //AVFFRS
                AVFFR fraseSelecionada = (from f in ((ObservableCollection<AVFFR>)AVFFRS.SourceCollection)
                                          where f.Id == idfrase
                                          select f).First();


                // Moving the phrase view's current item is deferred to ApplicationIdle, after the
                // UI has handled the rebuilt view.
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action<object>
                                            ((o) =>
                                            {
                                                AVFFRS.MoveCurrentTo(fraseSelecionada);
                                            }),
                                            DispatcherPriority.ApplicationIdle, new object[] { null }
                                        );
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Enabled only when the phrase view has at least two entries, since one phrase has nowhere
        /// to move.
        /// </summary>
        private bool CanExecute_CommandMoveFraseUp(object args)
        {
            return AVFFRS != null && AVFFRS.Count > 1;
        }

        /// <summary>
        /// Mirror of the move-up command: the target position is Order plus one. For example, Order
        /// 2 is asked to move to 3; the steps and re-selection are the same.
        /// </summary>
        private void CommandMoveFraseDown_Executed(object args)
        {
            AVF avfOld;
            AVFFR frase;
            string idfrase;
            string idavf;

            try
            {
                if (AVFFRS == null)
                    return;
                if (AVFFRS.CurrentItem == null)
                {
                    Util.MessageBox("Selecione uma frase para ser movida.", Util.App.Title, MessageBoxButton.OK,
                    MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
                    return;
                }
                SelectedFrase = AVFFRS.CurrentItem as AVFFR;
                frase = SelectedFrase;
                idfrase = frase.Id;
                idavf = SelectedAVF.Id;
                avfOld = SelectedAVF;
                int oldCon = SelectedAVF.ConcurrencyId;
                while (SelectedAVF.EditLevel > 0)
                    SelectedAVF.CancelEdit();
                SelectedAVF = avfOld;
                SelectedAVF.ConcurrencyId = oldCon;
                SelectedAVF.MarkMeClean();

                AVFVM avfVM = new AVFVM(SelectedAVF);
                avfVM.Parent = this;

                avfVM.MoveAVFFRS(frase, frase.Order + 1);
                avfVM.Save(true);
                Parent.SCHAUpdateNeeded = true;

                //AVFs
                AVF avfSelecionado = (from f in ((ObservableCollection<AVF>)Model.SourceCollection)
                                      where f.Id == idavf
                                      select f).First();

                SelectedAVF = avfSelecionado;
                Model.MoveCurrentTo(SelectedAVF);

                //AVFFRS
                AVFFR fraseSelecionada = (from f in ((ObservableCollection<AVFFR>)AVFFRS.SourceCollection)
                                          where f.Id == idfrase
                                          select f).First();
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action<object>
                                            ((o) =>
                                            {
                                                AVFFRS.MoveCurrentTo(fraseSelecionada);
                                            }),
                                            DispatcherPriority.ApplicationIdle, new object[] { null }
                                        );
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private bool CanExecute_CommandMoveFraseDown(object args)
        {
            return AVFFRS != null && AVFFRS.Count > 1;
        }

        #endregion "COMMANDS"

        #region "Event methods"

        /// <summary>
        /// Removes the first AVF in the view with the given Id. The loop breaks at once after
        /// Remove, so enumeration never resumes over the changed collection.
        /// </summary>
        public void RemoveAVF(string objId)
        {
            foreach (AVF avf in (IEnumerable)Model)
            {
                if (avf.Id == objId)
                {
                    Model.Remove(avf);
                    break;
                }
            }
        }
        /// <summary>
        /// Clearing and re-adding the Description sort makes the view sort again, so an entry added
        /// at the end of the source collection appears in sorted place.
        /// </summary>
        public void ReorderModel()
        {
            Model.SortDescriptions.Clear();
            Model.SortDescriptions.Add(new System.ComponentModel.SortDescription("Description",
                System.ComponentModel.ListSortDirection.Ascending));
        } 

        /// <summary>
        /// Keeps SelectedAVF and the phrase view in step with Model's current item. It runs
        /// whenever the current item moves, including moves made by the commands.
        /// </summary>
        private void OnCurrentChanged(object sender, EventArgs e)
        {
            try
            {
                if (Model.CurrentItem != null)
                {
                    AVF avf = Model.CurrentItem as AVF;
                    SelectedAVF = avf;

                    //Frases do AVF
                    ListCollectionView frases = new ListCollectionView
                        (new ObservableCollection<AVFFR>(SelectedAVF.AVFFRS));
                    frases.SortDescriptions.Add(new System.ComponentModel.SortDescription("Order", System.ComponentModel.ListSortDirection.Ascending));
                    frases.CurrentChanged += new EventHandler(OnCurrentAVFFRChanged);
                    // Assigning through the property sets SelectedFrase from the new view's
                    // current item.
                    AVFFRS = frases;

                    AVFFR frase = null;
                    try
                    {
                        // GetItemAt throws on an empty view. The empty catch leaves frase null, so
                        // an AVF with no phrases flags nothing.
                        frase = frases.GetItemAt(0) as AVFFR;
                    }
                    catch { }
                    if (frase != null)
                        frase.IsSelected = true;
                }
                else
                {
                    // With no current AVF, all three selections are cleared. SelectedFrase is
                    // cleared explicitly because assigning null to AVFFRS leaves it unchanged.
                    SelectedAVF = null;
                    AVFFRS = null;
                    SelectedFrase = null;
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Mirrors the phrase view's current item into SelectedFrase. A view with no current item
        /// clears the selection.
        /// </summary>
        private void OnCurrentAVFFRChanged(object sender, EventArgs e)
        {
            try
            {
                if (AVFFRS.CurrentItem != null)
                {
                    AVFFR avffr = AVFFRS.CurrentItem as AVFFR;
                    SelectedFrase = avffr;
                }
                else
                {
                    SelectedFrase = null;
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        #endregion
    }
}

/*
 * Edits one DISCAVF range inside its parent editor. New, Save and Cancel prompt on unsaved
 * changes, check the range against sibling ranges, save, and keep the parent's list in step.
 * VerifyLimits walks Parent.Model and writes an overlap message into Model.CollectionScopeError.
 * Editing DiscDir, MinPerc or MaxPerc clears that message through the PropertyChanged subscription
 * that OnModelChanged maintains. Save puts the saved item back into the parent's source collection
 * while Parent.BypassDISCAVFActions is set. Closing decides whether a successful Save goes on to
 * Cancel or to New, and Parent and Parent.Parent must be set before AVFINFOs, VerifyLimits or Save
 * are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using BusinessPA.BusObjects;
using BusinessPA.DAL;
using MineRex;
using MineRex.Commands;
using MineRex.ViewModels;
using MineRex.Interactions;

using System.Windows.Data;
using System.Collections.ObjectModel;
using ClientPA.ViewModels;
using Csla;
using System.Windows;
using Csla.Wpf;
using ClientPA.Reports;
using System.IO;

namespace ClientPA.ViewModels
{
    public class DISCAVFVM : MyCSLAViewModel<DISCAVF>
    {
        private RelayCommand commandNew;
        public DISCAVFVM()
        {
            // The commands are built here so the public getters never return null; New and Cancel
            // can always execute, while Save follows Model.IsValid.
            commandNew = new RelayCommand(CommandNew_Executed, CanExecute_CommandNew);
            commandSave = new RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
            commandCancel = new RelayCommand(CommandCancel_Executed, CanExecute_CommandCancel);
            // Errors reported through the base view model's ErrorOccurred event are shown to the
            // user with Util.ShowEventHandlerError.
            ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);
        }

        public RelayCommand CommandNew
        {
            get { return commandNew; }
        }

        private ListCollectionView m_AVFINFOs;
        public ListCollectionView AVFINFOs
        {
            get
            {
                // The list loads only on the first read, for the grandparent model's Id; later
                // reads reuse the same view until the setter replaces it, and Description sorts
                // the choices.
                if (m_AVFINFOs == null)
                    using (new WpfHourGlass())
                    {
                        var avfs = new ObservableCollection<AVFInfo>(colAVFInfo.GetcolAVFInfo(this.Parent.Parent.Model.Id));
                        m_AVFINFOs = new ListCollectionView(avfs);
                        m_AVFINFOs.SortDescriptions.Add(new SortDescription("Description", ListSortDirection.Ascending));
                    }
                return m_AVFINFOs;
            }
            set
            {
                if (m_AVFINFOs != value)
                {
                    m_AVFINFOs = value;
                    OnPropertyChanged("AVFINFOs");
                }
            }
        }

        private bool m_Closing;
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

        /// <summary>
        /// With unsaved changes, Yes checks and saves, stopping if the form is invalid or the save
        /// set Error. No drops the edits, because the model is simply replaced. Cancel leaves
        /// everything as it is.
        /// </summary>
        private void CommandNew_Executed(object args)
        {
            try
            {
                if (Model.IsDirty)
                {
                    MessageBoxResult r = Util.MessageBox(
                            "Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                            "Deseja salvar estas alterações?", Util.App.Title,
                            MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                            MessageBoxResult.Yes, MessageBoxOptions.None);

                    if (r == MessageBoxResult.Yes)
                    {
                        Model.CollectionScopeError = VerifyLimits(Model);

                        if (!Model.IsValid)
                        {
                            Util.MessageBox(
                                     "Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title,
                                     MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                            return;
                        }

                        Save(false); //passa false para ter o aviso de save done aqui dentro.
                        if (Error != null)
                            return;
                        // The grandparent is flagged for an update only after a save that set no
                        // Error.
                        Parent.Parent.SCHAUpdateNeeded = true;
                    }
                    else if (r == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }
                // The new item is created from the grandparent's model. Clearing SelectedAVF sets
                // Model.AVF to null when it held a value, and the extra notification refreshes
                // bindings even when the setter had nothing to change.
                Model = DISCAVF.NewDISCAVF(Parent.Parent.Model);
                SelectedAVF = null;
                OnPropertyChanged("SelectedAVF");
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        bool CanExecute_CommandNew(object args)
        {
            return true;
        }

        private RelayCommand commandCancel;
        private RelayCommand commandSave;

        /// <summary>
        /// Moves the PropertyChanged handler from the old model to the new one, so only the model
        /// being edited can clear the overlap message.
        /// </summary>
        protected override void OnModelChanged(DISCAVF oldValue, DISCAVF newValue)
        {
            base.OnModelChanged(oldValue, newValue);
            if (oldValue != null)
            {
                try
                {
                    oldValue.PropertyChanged -= new PropertyChangedEventHandler(ModelPropertyChanged);
                }
                catch { }
            }

            if (newValue != null)
            {
                newValue.PropertyChanged += new PropertyChangedEventHandler(ModelPropertyChanged);
            }
        }

        void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to any field that VerifyLimits compares clears a stale overlap message; it
            // is only set again when a command runs VerifyLimits.
            switch (e.PropertyName)
            {
                case "DiscDir":
                case "MinPerc":
                case "MaxPerc":
                    Model.CollectionScopeError = string.Empty;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Método que verifica se os novos limites de DISCAVF sobrepõe os limites de outras DISCAVF's existentes
        /// </summary>
        /// <param name="value"></param>
        private string VerifyLimits(DISCAVF value)
        {
            // Compares against every other item (different Id) with the same AVF and DiscDir and
            // returns at the first overlap found. A MaxPerc of 0 acts as no upper limit in the
            // first two tests. Example: item 10–20 against new 15–30 fails the first test, but the
            // second finds 20 <= 30 and 20 >= 15, so an overlap is returned.
            foreach (DISCAVF item in this.Parent.Model)
            {
                if (item.Id != value.Id &&
                    item.AVF.Id == value.AVF.Id &&
                    item.DiscDir == value.DiscDir)
                {
                    // The first test catches an item that starts inside the new range, or at or
                    // above its start when the new MaxPerc is 0; e.g. new 15 with MaxPerc 0
                    // against an item starting at 40 overlaps.
                    if ((item.MinPerc >= value.MinPerc))
                    {
                        if ((item.MinPerc <= value.MaxPerc) || (value.MaxPerc == 0))
                            return "Sobreposição de faixas";
                    }
                    // The second test catches an item that ends inside the new range; an item
                    // whose MaxPerc is 0 overlaps when its MinPerc is at or below the new maximum.
                    if ((item.MaxPerc <= value.MaxPerc))
                    {
                        if ((item.MaxPerc == 0) ? (item.MinPerc <= value.MaxPerc) : (item.MaxPerc >= value.MinPerc))
                            return "Sobreposição de faixas";
                    }
                    // The third test catches an item that encloses the whole new range, e.g. item
                    // 0–100 around new 30–40, which the first two tests miss.
                    if ((item.MinPerc <= value.MinPerc) && (item.MaxPerc >= value.MaxPerc))
                        return "Sobreposição de faixas";
                }
            }
            // An empty string means no overlap, and assigning it clears any earlier message.
            return string.Empty;
        }

        private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }

        public RelayCommand CommandCancel
        {
            get { return commandCancel; }
        }

        public RelayCommand CommandSave
        {
            get { return commandSave; }
        }

        private void CommandCancel_Executed(object args)
        {
            // When args is a CancelEventArgs, every abort path sets Cancel so the pending close is
            // stopped. With null args, the close is raised below through CloseNotification
            // instead.
            var cancelArgs = args as CancelEventArgs;

            try
            {
                if (Model.IsDirty)
                {
                    MessageBoxResult r = Util.MessageBox(
                                "Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                                "Deseja salvar estas alterações antes de fechar?", Util.App.Title,
                                MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                MessageBoxResult.Yes, MessageBoxOptions.None);

                    if (r == MessageBoxResult.Yes)
                    {
                        Model.CollectionScopeError = VerifyLimits(Model);

                        if (Model.IsValid)
                        {
                            Save(false);
                            if (Error != null)
                            {
                                if (cancelArgs != null) cancelArgs.Cancel = true;
                                return;
                            }
                        }
                        else
                        {
                            Util.MessageBox(
                                     "Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title,
                                     MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                            if (cancelArgs != null) cancelArgs.Cancel = true;
                            return;
                        }
                    }
                    else if (r == MessageBoxResult.Cancel)
                    {
                        if (cancelArgs != null) cancelArgs.Cancel = true;
                        return;
                    }
                    else
                    {
                        // No discards the edits through DoCancel; a successful Yes skips it
                        // because the model was just saved.
                        DoCancel();
                    }
                }
                else
                    DoCancel();

                // Closing is true only while the close notification and the unlock run; finally
                // resets it, even when an exception was shown.
                Closing = true;

                if (cancelArgs == null)
                    CloseNotification.Raise();

                // Runs on every path that completes, whether the edits were saved, discarded or
                // absent.
                this.Parent.Parent.RaiseUnlockWindowUpdate();
            }
            catch (Exception ex)
            {
                if (cancelArgs != null) cancelArgs.Cancel = true;
                Util.ShowEventHandlerError(ex);
            }
            finally
            {
                Closing = false;
            }
        }

        bool CanExecute_CommandCancel(object args)
        {
            return true;
        }

        private void CommandSave_Executed(object args)
        {
            try
            {
                // After the save, Closing picks the next step: Save sets it when the user declines
                // to create another item, and then Cancel closes the editor with null args;
                // otherwise New starts a fresh item.
                Model.CollectionScopeError = VerifyLimits(Model);

                if (!Model.IsValid)
                {
                    Util.ShowEventHandlerError(new InfoException(
                        "Erro: Esta faixa irá sobrepor outras do mesmo tipo de discordância já existentes no esquema."));
                    return;
                }

                Save(false);

                if (Closing)
                {
                    CommandCancel.Execute(null);
                }
                else
                {
                    CommandNew.Execute(null);
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        public void Save(bool silent = false)
        {
            // silent skips the "create a new item?" prompt, whose No answer sets Closing. IsNew is
            // captured before DoSave, because a CSLA save normally clears it.
            bool isNewDISCAVF = false;
            try
            {
                using (new WpfHourGlass())
                {
                    isNewDISCAVF = Model.IsNew;

                    DoSave();

                    if (Error == null)
                    {
                        if (!silent)
                        {
                            if (Util.MessageBox("Dados salvos com sucesso! Deseja criar um novo item?", Util.App.Title,
                                MessageBoxButton.YesNo, MessageBoxImage.Question,
                                MessageBoxResult.Yes, MessageBoxOptions.None) == MessageBoxResult.No)
                                this.Closing = true;
                        }

                        // The bypass flag is on only while the parent's list is edited; finally
                        // turns it off even if DoSave or the list update throws.
                        Parent.BypassDISCAVFActions = true;
                        // A new item is appended. An existing one is removed by Id and the current
                        // Model added back, so the list holds the saved instance. The cast
                        // requires the parent's view to wrap an ObservableCollection<DISCAVF>.
                        if (isNewDISCAVF)
                        {
                            ((ObservableCollection<DISCAVF>)this.Parent.Model.SourceCollection).Add(Model);
                            Parent.ReorderModel();
                        }
                        else
                        {
                            Parent.RemoveDISCAVF(Model.Id);
                            ((ObservableCollection<DISCAVF>)this.Parent.Model.SourceCollection).Add(Model);
                            Parent.ReorderModel();
                        }

                        // Both calls are queued at ApplicationIdle with the same priority, so they
                        // run in order after the reorder. Selection goes false and then true,
                        // raising a fresh change even if the item was already selected.
                        this.Dispatcher.BeginInvoke(new Action<object>((o) => { Model.IsSelected = false; }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, (object)null);
                        this.Dispatcher.BeginInvoke(new Action<object>((o) => { Model.IsSelected = true; }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, (object)null);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Parent.BypassDISCAVFActions = false;
            }
        }

        bool CanExecute_CommandSave(object args)
        {
            return Model.IsValid;
        }

        DISCAVFEditorVM m_Parent;
        public DISCAVFEditorVM Parent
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

        /// <summary>
        /// Returns the AVFINFOs entry whose Id matches Model.AVF, unless the view's current item is
        /// that very object. A bound selector therefore gets an item from its own list, and null
        /// comes back when the model has no AVF.
        /// </summary>
        public AVFInfo SelectedAVF
        {
            get
            {
                if (AVFINFOs.CurrentItem == null)
                {
                    if (Model.AVF != null)
                        return (AVFINFOs.SourceCollection as IEnumerable<AVFInfo>).FirstOrDefault(o => o.Id == Model.AVF.Id);
                    else
                        return null;
                }
                else
                {
                    if (AVFINFOs.CurrentItem == Model.AVF)
                        return Model.AVF;
                    else
                        if (Model.AVF != null)
                            return (AVFINFOs.SourceCollection as IEnumerable<AVFInfo>).FirstOrDefault(o => o.Id == Model.AVF.Id);
                        else
                            return null;
                }
            }
            set
            {
                if (Model.AVF != value)
                {
                    Model.AVF = value;
                    OnPropertyChanged("SelectedAVF");
                }
            }
        }
    }
}

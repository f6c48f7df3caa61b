/*
 * Edits one participant's evaluation in a panel owned by ApplyEVALVM. AllowedAVFs holds the forms,
 * each with AVFFRS entries whose notes can be selected, while the UoWParticipantEvaluation model
 * receives only the notes to persist. Selecting a form queues selection of its first entry, and
 * selecting an entry subscribes to its notes so that choosing one note clears the others in that
 * form and marks the model dirty. SaveAll copies each form's evaluator comment into its selected
 * notes, gathers notes into the model and saves. It then copies ids, concurrency ids and new/old
 * states back onto the displayed notes and snapshots them into OldAllowedAVFs, which Cancel uses
 * to rebuild AllowedAVFs.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

using Csla.Wpf;
using Csla.Core;

using MineRex;
using MineRex.Commands;
using MineRex.ViewModels;

using BusinessPA;
using BusinessPA.DAL;
using BusinessPA.BusObjects;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// The model starts empty; the evaluation being edited lives in AllowedAVFs and reaches the
    /// model only when SaveAll copies notes across.
    /// </summary>
    public class ParticipantEvaluationVM : MyCSLAViewModel<UoWParticipantEvaluation>
    {
        #region Members
        #region Commands

        private RelayCommand commandClosePanel;
        public RelayCommand CommandClosePanel
        {
            get { return this.commandClosePanel; }
        }

        /// <summary>
        /// Snapshot built from each form's Copy(); restoring copies again from it, so the snapshot
        /// is never bound to the view and survives repeated cancels.
        /// </summary>
        private AVFData[] m_OldAllowedAVFs;
        public AVFData[] OldAllowedAVFs
        {
            get { return this.m_OldAllowedAVFs; }
            set { this.m_OldAllowedAVFs = value; }
        }

        private RelayCommand commandSave;
        public RelayCommand CommandSave
        {
            get { return this.commandSave; }
        }

        private RelayCommand commandCancel;
        public RelayCommand CommandCancel
        {
            get { return this.commandCancel; }
        }

        #endregion Commands

        /// <summary>
        /// The getter swaps a null field for an empty array, so loops such as SaveAll's never meet
        /// null; the setter notifies only when a different array reference is assigned.
        /// </summary>
        private AVFData[] m_AllowedAVFs;
        public AVFData[] AllowedAVFs
        {
            get
            {
                #region  Condições de Acesso

                if (this.m_AllowedAVFs == null)
                {
                    this.m_AllowedAVFs = new AVFData[0];
                }

                #endregion  Condições de Acesso

                return this.m_AllowedAVFs;
            }
            set
            {
                #region  Condições de Acesso

                if (this.m_AllowedAVFs != value)
                {
                    this.m_AllowedAVFs = value;

                    this.OnPropertyChanged("AllowedAVFs");
                }

                #endregion  Condições de Acesso
            }
        }

        private ListCollectionView m_ParticipantWarnings;
        public ListCollectionView ParticipantWarnings
        {
            get { return this.m_ParticipantWarnings; }
            set
            {
                if (this.m_ParticipantWarnings != value)
                {
                    this.m_ParticipantWarnings = value;

                    this.OnPropertyChanged("ParticipantWarnings");
                }
            }
        }

        /// <summary>
        /// The owning view model; the panel closes when CommandClosePanel_Executed clears
        /// Parent.ParticipantEvaluation.
        /// </summary>
        private ApplyEVALVM m_Parent;
        public ApplyEVALVM Parent
        {
            get
            {
                #region  Condições de Acesso

                #endregion  Condições de Acesso

                return this.m_Parent;
            }
            set
            {
                #region  Condições de Acesso

                if (this.m_Parent != value)
                {
                    this.m_Parent = value;

                    this.OnPropertyChanged("Parent");
                }

                #endregion  Condições de Acesso
            }
        }

        private EvalGroupData m_EvalGroupInfo;
        public EvalGroupData EvalGroupInfo
        {
            get
            {
                #region  Condições de Acesso

                #endregion  Condições de Acesso

                return this.m_EvalGroupInfo;
            }
            set
            {
                #region  Condições de Acesso

                if (this.m_EvalGroupInfo != value)
                {
                    this.m_EvalGroupInfo = value;

                    this.OnPropertyChanged("EvalGroupInfo");
                }

                #endregion  Condições de Acesso
            }
        }

        private ParticipationData m_ParticipationInfo;
        public ParticipationData ParticipationInfo
        {
            get
            {
                #region  Condições de Acesso

                #endregion  Condições de Acesso

                return this.m_ParticipationInfo;
            }
            set
            {
                #region  Condições de Acesso

                if (this.m_ParticipationInfo != value)
                {
                    this.m_ParticipationInfo = value;

                    this.OnPropertyChanged("ParticipationInfo");
                }

                #endregion  Condições de Acesso
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the previous form to the new one, so only
        /// the selected form's EvaluatorComment edits reach OnAVF_PropertyChanged.
        /// </summary>
        private AVFData m_SelectedAVFData;
        public AVFData SelectedAVFData
        {
            get { return this.m_SelectedAVFData; }
            set
            {
                if (this.m_SelectedAVFData != value)
                {
                    if (this.m_SelectedAVFData != null)
                    {
                        this.m_SelectedAVFData.PropertyChanged -= new PropertyChangedEventHandler(this.OnAVF_PropertyChanged);
                    }

                    this.m_SelectedAVFData = value;

                    if (this.m_SelectedAVFData != null)
                    {
                        this.m_SelectedAVFData.PropertyChanged += new PropertyChangedEventHandler(this.OnAVF_PropertyChanged);
                    }

                    this.OnPropertyChanged("SelectedAVFData");

                    // While Closing is set no entry selection is queued. Otherwise a form with
                    // entries gets its first entry selected at ApplicationIdle, after pending
                    // work; e.g. picking a form with three entries selects entry 0 once the
                    // dispatcher is idle, and a form with none leaves SelectedAVFFRData as it was.
                    if (!this.Closing)
                    {
                        if (this.SelectedAVFData != null)
                        {
                            if (this.SelectedAVFData.AVFFRS.Length > 0) //pode ser 0 ou não disponível pelo filtro
                            {
                                try
                                {
                                    // The queued delegate reads SelectedAVFData when it runs, not
                                    // when it is queued, so a later selection made before idle
                                    // decides whose first entry is picked; exceptions from queuing
                                    // are ignored.
                                    this.Dispatcher.BeginInvoke(
                                        new Action<object>(
                                            delegate(object o)
                                            {
                                                this.SelectedAVFFRData = this.SelectedAVFData.AVFFRS[0];
                                            }),
                                        System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                                        new object[1]);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes from every note of the previous entry and subscribes to every note of the
        /// new one, so OnAVFFRNTUse_PropertyChanged only hears notes of the current entry.
        /// </summary>
        private AVFFRData m_SelectedAVFFRData;
        public AVFFRData SelectedAVFFRData
        {
            get { return this.m_SelectedAVFFRData; }
            set
            {
                if (this.m_SelectedAVFFRData != value)
                {
                    if (this.m_SelectedAVFFRData != null)
                    {
                        foreach (AVFFRNTUse avffrnt in this.m_SelectedAVFFRData.Notes)
                        {
                            ((BindableBase)avffrnt).PropertyChanged -= new PropertyChangedEventHandler(this.OnAVFFRNTUse_PropertyChanged);
                        }
                    }

                    this.m_SelectedAVFFRData = value;

                    if (this.m_SelectedAVFFRData != null)
                    {
                        foreach (AVFFRNTUse avffrnt in this.m_SelectedAVFFRData.Notes)
                        {
                            ((BindableBase)avffrnt).PropertyChanged += new PropertyChangedEventHandler(this.OnAVFFRNTUse_PropertyChanged);
                        }
                    }

                    this.OnPropertyChanged("SelectedAVFFRData");
                }
            }
        }
        
        /// <summary>
        /// Raised while the close command saves or cancels so that reselecting a form does not
        /// queue a new entry selection; lowered again if closing is abandoned.
        /// </summary>
        private Boolean m_Closing = false;
        public Boolean Closing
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

        /// <summary>
        /// Raised with null event args from OnModelChanged, so it fires on every replacement of
        /// Model, not only after a save.
        /// </summary>
        public event EventHandler<EventArgs> ModelSaved;

        #endregion
        #region Constructor(s)

        /// <summary>
        /// Runs under the hourglass cursor. The allowed forms array is stored as given, so edits in
        /// this panel change the caller's objects; OldAllowedAVFs is not filled here, so
        /// StoreOldAllowedAVFs must run before Cancel has anything to restore.
        /// </summary>
        public ParticipantEvaluationVM(ApplyEVALVM parent, AVFData[] allowedAVFs, EvalGroupData evalGroupInfo, ParticipationData participationInfo)
        {
            using (new WpfHourGlass())
            {
                /// <summary>
                /// PRIORIDADE 05.1 ---> Atribui valores nas propriedades dos dados auxiliares da Avaliação de participante.
                /// </summary>
                #region 

                this.m_EvalGroupInfo = evalGroupInfo;
                this.m_ParticipationInfo = participationInfo;

                #endregion

                /// <summary>
                /// PRIORIDADE 05.2 ---> Atribui valores nas propriedades da Avaliação de participante.
                /// </summary>
                #region 

                this.AllowedAVFs = allowedAVFs;

                #endregion

                /// <summary>
                /// PRIORIDADE 05.3 ---> Inicia a classe de negócio principal e a encaminha com os dados auxiliares.
                /// </summary>
                #region 

                this.Model = UoWParticipantEvaluation.NewUoWParticipantEvaluation(null);
                // Errors reported through ErrorOccurred are shown to the user; SaveAll and the
                // close command additionally check Error to decide whether to continue.
                this.ErrorOccurred += new EventHandler<ErrorEventArgs>(this.ErrorOcurredHandler);
                this.Parent = parent;

                #endregion

                /// <summary>
                /// PRIORIDADE 05.4 ---> Instancia as propriedades dos comandos existentes.
                /// </summary>
                #region 

                this.commandClosePanel = new RelayCommand(CommandClosePanel_Executed, CanExecute_CommandClosePanel);
                this.commandSave = new RelayCommand(this.CommandSave_Executed, this.CanExecute_CommandSave);
                this.commandCancel = new RelayCommand(this.CommandCancel_Executed, this.CanExecute_CommandCancel);

                #endregion
            }
        }

        #endregion Constructor(s)

        #region Methods

        #region Command Members

        /// <summary>
        /// With unsaved changes the user chooses Yes to save, No to discard or Cancel to stay.
        /// Closing is raised before saving or discarding and lowered again when the save sets Error
        /// or anything throws, which keeps the panel open.
        /// </summary>
        private void CommandClosePanel_Executed(object args)
        {
            try
            {
                if (this.Model.IsDirty)
                {
                    //Confirma o Cancelamento
                    MessageBoxResult result = Util.MessageBox(
                        "Deseja salvar alterações feitas nesta avaliação de participante?",
                        Util.App.Title, MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question, MessageBoxResult.Yes,
                        MessageBoxOptions.None);
                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                    else
                    {
                        this.Closing = true;
                        
                        if (result == MessageBoxResult.No)
                        {
                            this.Cancel();
                        }
                        else
                        {
                            this.SaveAll();

                            if (this.Error != null)
                            {
                                this.Closing = false;
                                return;
                            }
                        }
                    }
                }

                // Clearing the parent's reference is the only step that closes the panel; it is
                // reached without a prompt when the model is clean.
                this.Parent.ParticipantEvaluation = null;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                this.Closing = false;
            }
        }

        private bool CanExecute_CommandClosePanel(object args)
        {
            return true;
        }

        /// <summary>
        /// Copies each allowed form so later edits to AllowedAVFs cannot alter the snapshot;
        /// SaveAll calls it after a successful save.
        /// </summary>
        internal void StoreOldAllowedAVFs()
        {
            using (new WpfHourGlass())
            {
                this.OldAllowedAVFs = this.AllowedAVFs.Select(o => o.Copy()).ToArray();
            }
        }

        /// <summary>
        /// Replaces AllowedAVFs with fresh copies of the snapshot, then reselects the form and
        /// entry with the same Ids among the new objects, since the old selections point at objects
        /// no longer in the array.
        /// </summary>
        private void RestoreOldAllowedAVFs()
        {
            #region 

            //XVI.1 AVFData ---> Services Forms - 2
            this.AllowedAVFs = (from o in this.OldAllowedAVFs
                                select o.Copy() as AVFData).ToArray();

            if (this.SelectedAVFData != null)
            {
                // First throws when the snapshot has no form with the selected Id. Unless Closing
                // is set, this assignment also queues selection of the form's first entry, and
                // that runs at idle after the entry restored below.
                this.SelectedAVFData = this.AllowedAVFs.First(o => o.Id == this.SelectedAVFData.Id);
                //XVI.1.3 AVFFRData ---> Services Forms - 2.3
                if (this.SelectedAVFFRData != null)
                {
                    this.SelectedAVFFRData = this.SelectedAVFData.AVFFRS.First(o => o.Id == this.SelectedAVFFRData.Id);
                }
            }

            #endregion
        }

        private void ErrorOcurredHandler(object sender, ErrorEventArgs e)
        {
            Util.ShowEventHandlerError(e.Error);
        }

        /// <summary>
        /// Asks for confirmation only when the model is dirty; a No answer leaves everything as it
        /// is and says so. Without changes it reverts at once.
        /// </summary>
        private void CommandCancel_Executed(object args)
        {
            try
            {
                if (this.Model.IsDirty)
                {
                    //Confirma o Cancelamento
                    if (Util.MessageBox(
                        "Confirma o cancelamento das alterações feitas nesta avaliação de participante?",
                        Util.App.Title, MessageBoxButton.YesNo,
                        MessageBoxImage.Question, MessageBoxResult.No,
                        MessageBoxOptions.None) == MessageBoxResult.Yes)
                    {
                        this.Cancel();

                        //Mostra mensagem em virtude do cancelamento.
                        Util.MessageBox(
                            "As alterações foram canceladas.",
                            Util.App.Title, MessageBoxButton.OK,
                            MessageBoxImage.Information, MessageBoxResult.Cancel,
                            MessageBoxOptions.None);
                    }
                    else
                    {
                        //Mostra mensagem em virtude do cancelamento.
                        Util.MessageBox(
                            "O cancelamento não foi feito por opção do usuário.",
                            Util.App.Title, MessageBoxButton.OK,
                            MessageBoxImage.Information, MessageBoxResult.Cancel,
                            MessageBoxOptions.None);
                        return;
                    }
                }
                else
                {
                    this.Cancel();

                    //Mostra mensagem em virtude do cancelamento.
                    Util.MessageBox(
                        "As alterações foram canceladas com sucesso.",
                        Util.App.Title, MessageBoxButton.OK,
                        MessageBoxImage.Information, MessageBoxResult.Cancel,
                        MessageBoxOptions.None);
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Cancel is offered only while there is a model with unsaved changes.
        /// </summary>
        private bool CanExecute_CommandCancel(object args)
        {
            return (this.Model != null && this.Model.IsDirty);
        }

        /// <summary>
        /// Does nothing without a model. The displayed forms are rebuilt from OldAllowedAVFs
        /// afterwards, which therefore must not be null.
        /// </summary>
        private void Cancel()
        {
            using (new WpfHourGlass())
            {
                if (this.Model == null)
                    return;
                // CancelEdit undoes the model's edits and BeginEdit opens a new edit level right
                // away so later changes can be undone again.
                this.Model.CancelEdit();
                this.Model.BeginEdit();
                this.RestoreOldAllowedAVFs();
            }
        }

        private void CommandSave_Executed(object args)
        {
            try
            {
                this.SaveAll();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Runs under the hourglass cursor and fills the model from the displayed forms before
        /// saving.
        /// </summary>
        private void SaveAll()
        {
            using (new WpfHourGlass())
            {
                // Starts from an empty collection each time, so the model holds exactly the notes
                // gathered in this pass and none from earlier saves.
                this.Model.Notes = colAVFFRNTUse.NewcolAVFFRNTUse();

                for (int i = 0; i < this.AllowedAVFs.Length; i++)
                {
                    /// <summary>
                    ///  ---------> Move os valores de EvaluatorComment para os AVFFRNTUse selecionados.
                    /// </summary>
                    #region 

                    AVFData avf = this.AllowedAVFs[i];

                    foreach (AVFFRData avffrData in avf.AVFFRS)
                    {
                        foreach (AVFFRNTUse avffrntUse in avffrData.Notes)
                        {
                            // All selected notes of a form receive that form's single
                            // EvaluatorComment.
                            if (avffrntUse.IsSelected)
                            {
                                avffrntUse.EvaluatorComment = avf.EvaluatorComment;
                            }

                            // A note is sent when it is new and selected, or when it is already
                            // stored whatever its selection; e.g. notes A (new, selected), B (new,
                            // unselected) and C (stored, unselected) send A and C only.
                            if ((avffrntUse.IsNew && avffrntUse.IsSelected) ||
                                (!avffrntUse.IsNew))
                            {
                                this.Model.Notes.Add(avffrntUse);
                            }
                        }
                    }

                    #endregion
                }

                // Keeps a reference to the collection that was sent, for comparison with
                // Model.Notes after DoSave.
                colAVFFRNTUse notes = this.Model.Notes;
                // With nothing gathered no save happens, yet the reconciliation, snapshot and
                // success message below still run.
                if (this.Model.Notes.Count > 0)
                {
                    this.DoSave();
                }

                // Reached only when no error was recorded. First pass: a model note whose Id
                // matches a note sent as stored but unselected is reset to new and clean, so a
                // deselected stored note counts as not stored.
                if (this.Error == null)
                {
                    // Para restabelecer os ids com seus valores novos
                    foreach (AVFFRNTUse avffrnt1 in this.Model.Notes)
                    {
                        foreach (AVFFRNTUse avffrnt2 in notes)
                        {
                            if (avffrnt1.Id == avffrnt2.Id &&
                                avffrnt2.IsNew == false && avffrnt2.IsSelected == false)
                            {
                                avffrnt1.MarkMeNew();
                                avffrnt1.MarkMeClean();                                
                            }
                        }
                    }

                    // Second pass, matching displayed notes to model notes by Id.
                    foreach (AVFData avf1 in this.AllowedAVFs)
                    {
                        foreach (AVFFRData avffrData1 in avf1.AVFFRS)
                        {
                            foreach (AVFFRNTUse avffrnt1 in avffrData1.Notes)
                            {
                                foreach (AVFFRNTUse avffrnt2 in this.Model.Notes)
                                {
                                    if (avffrnt1.Id == avffrnt2.Id)
                                    {
                                        // The saved ConcurrencyId is copied onto the displayed
                                        // note; its new/old state is then aligned, e.g. a
                                        // displayed new note that came back stored is marked old,
                                        // and a displayed stored note that came back new is marked
                                        // new and clean.
                                        avffrnt1.ConcurrencyId = avffrnt2.ConcurrencyId;

                                        if (!avffrnt1.IsNew && avffrnt2.IsNew)
                                        {
                                            avffrnt1.MarkMeNew();
                                            avffrnt1.MarkMeClean(); 
                                        }
                                        else if (avffrnt1.IsNew && !avffrnt2.IsNew)
                                        {
                                            avffrnt1.MarkMeOld();                                            
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The model is marked clean after the note flags change, so Save and Cancel,
                    // both requiring IsDirty, stay disabled until the next edit.
                    this.Model.MarkMeClean();

                    // Store old data to support cancel function.
                    this.StoreOldAllowedAVFs();

                    //Mostra mensagem em virtude do salvar.
                    Util.MessageBox(
                        "Avaliação salva com sucesso!",
                        "", MessageBoxButton.OK,
                        MessageBoxImage.Information, MessageBoxResult.Cancel,
                        MessageBoxOptions.None);
                }
            }
        }
        /// <summary>
        /// Save needs a model that is both valid and dirty.
        /// </summary>
        private bool CanExecute_CommandSave(object args)
        {
            return (
                this.Model != null &&
                this.Model.IsValid &&
                this.Model.IsDirty);
        }

        /// <summary>
        /// The base handling runs before ModelSaved is raised, so handlers see the new Model
        /// already in place.
        /// </summary>
        protected override void OnModelChanged(UoWParticipantEvaluation oldValue, UoWParticipantEvaluation newValue)
        {
            /// <summary>
            /// PRIORIDADE 01 ---> Instruções da classe Mãe de Navegação.
            /// </summary>
            #region 

            base.OnModelChanged(oldValue, newValue);

            #endregion  PRIORIDADE 01 ---> Instruções da classe Mãe de Navegação.
            /// <summary>
            /// PRIORIDADE 02 ---> Instruções desta classe.
            /// </summary>
            #region 

            EventHandler<EventArgs> handler = this.ModelSaved;
            if (handler != null)
            {
                handler(this, null);
            }

            #endregion  PRIORIDADE 02 ---> Instruções desta classe.
        }

        /// <summary>
        /// Only EvaluatorComment marks the model dirty, since the comment sits on the form and
        /// reaches the notes only in SaveAll; without this a comment-only edit would leave Save
        /// disabled.
        /// </summary>
        private void OnAVF_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            /// <summary>
            /// PRIORIDADE 01 ---> Ocorrências de Tratamento de Exceções.
            /// </summary>
            #region 

            try
            {

            #endregion  PRIORIDADE 01 ---> Ocorrências de Tratamento de Exceções.
            /// <summary>
            /// PRIORIDADE 02 ---> Ocorrências de Tratamento de Exceções.
            /// </summary>
            #region 

                if (e.PropertyName == "EvaluatorComment")
                {
                    this.Model.MarkMeDirty();
                }

            #endregion  PRIORIDADE 02 ---> Ocorrências de Tratamento de Exceções.
            /// <summary>
            /// PRIORIDADE 03 ---> Ocorrências de Tratamento de Exceções.
            /// </summary>
            #region 

            /// <summary>
            /// PRIORIDADE 01 ---> Captura da exceção.
            /// </summary>
            #region 

            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }

            #endregion  PRIORIDADE 01 ---> Captura da exceção.

            #endregion  PRIORIDADE 03 ---> Ocorrências de Tratamento de Exceções.
        }

        /// <summary>
        /// Evita a reentrada no tratamento de alterações de propriedade.
        /// </summary>
        private static Boolean HandlingPropertyChanged = false;

        /// <summary>
        /// Deselecting sibling notes below fires this handler again; the flag, static and so shared
        /// by every instance, makes those nested calls return early and is cleared in finally. Each
        /// other change marks the model dirty, and when a note becomes selected every other note of
        /// every entry of the selected form is deselected, e.g. selecting N2 in entry 1 clears N1
        /// there and N5 in entry 2.
        /// </summary>
        private void OnAVFFRNTUse_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ParticipantEvaluationVM.HandlingPropertyChanged)
            {
                return;
            }

            ParticipantEvaluationVM.HandlingPropertyChanged = true;

            try
            {
                /// <summary>
                /// VIII.0 Registra no Objeto de Negócio o Evento de Alteração (Dirty).
                /// </summary>
                #region 

                this.Model.MarkMeDirty();

                #endregion

                /// <summary>
                /// XIII.2 Responde ao Cerne do Evento de Seleção
                /// </summary>
                #region 

                AVFFRNTUse fRNote = sender as AVFFRNTUse;

                if (e.PropertyName == "IsSelected")
                {
                    // Walks the selected form, not just the sender's entry, and expects
                    // SelectedAVFData to be set whenever a subscribed note raises this event.
                    foreach (AVFFRData aVFFR in this.SelectedAVFData.AVFFRS)
                    {
                        foreach (AVFFRNTUse fRNote2 in aVFFR.Notes)
                        {
                            if ((fRNote != null) && (fRNote.IsSelected) &&
                                (fRNote2 != fRNote))
                            {
                                fRNote2.IsSelected = false;
                            }
                        }
                    }
                }

                #endregion
            }
            finally
            {
                ParticipantEvaluationVM.HandlingPropertyChanged = false;
            }
        }

        #endregion Command Members

        #endregion Methods
    }
}

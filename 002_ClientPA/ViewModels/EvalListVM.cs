/*
 * Shows a list of evaluation processes and handles creating, opening and deleting them through
 * routed commands. The constructor loads evaluation summaries into a ListCollectionView, which is
 * the Model, and then registers a command binding and, for most commands, a key binding. Opening
 * and creating both hand an EVALEditorVM to a modal editor through GenericInteractionNotification.
 * If the editor swapped in another model object, the list is reloaded, sorted by Title, and the
 * edited item is reselected later on the dispatcher. Deleting asks for confirmation, removes the
 * record and drops it from the backing list, and each CanExecute handler checks a permission.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Csla.Core;
using Csla.Wpf;
using MineRex;
using MineRex.Interactions;
using MineRex.ViewModels;
using BusinessPA.BusObjects;
using System.Collections.Generic;
using BusinessPA.DAL;
using System.ComponentModel;
using System.Windows.Data;
using ClientPA.Views;
using System.Linq;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Model is always built in this class from a ToList() result, so its SourceCollection is a
    /// List; the casts to List&lt;EVALData&gt; in delete and reselection depend on that.
    /// </summary>
    public class EvalListVM : MyCSLAViewModel<ListCollectionView>, ISetCommandbindings
    {
        #region variáveis locais

        /// <summary>
        /// Backing fields for the binding collections; the view reads them through the notifying
        /// properties below.
        /// </summary>
        private InputBindingCollection m_InputBindings;
        private CommandBindingCollection m_CommandBindings;

        // Declaração de comandos
        private RoutedCommand commandClose = new RoutedCommand();
        /// <summary>
        /// Plain RoutedCommands with no built-in gestures; their keys come only from
        /// RegisterCommandBindings.
        /// </summary>
        private RoutedCommand commandOpenEVAL = new RoutedCommand();
        private RoutedCommand commandNewEVAL = new RoutedCommand();
        private RoutedCommand commandDeleteEVAL = new RoutedCommand();

        private RoutedCommand commandHelp = new RoutedCommand();

        #endregion

        /// <summary>
        /// The hourglass covers both the server query and the binding setup, and the view gets
        /// working commands only after RegisterCommandBindings has run.
        /// </summary>
        public EvalListVM()
        {
            using (new WpfHourGlass())
            {
                Model = new ListCollectionView(cmdGetMultiEvalInfo.Execute().ToList());
                RegisterCommandBindings();
            }
        }

        #region INPUTBINDING E COMMANDBINDING

        //declaração da propriedade InputBindings
        public InputBindingCollection InputBindings
        {
            get
            {
                return m_InputBindings;
            }
            set
            {
                // Change notification is raised only when a different collection instance is
                // assigned; reassigning the same instance does nothing.
                if (m_InputBindings != value)
                {
                    m_InputBindings = value;
                    OnPropertyChanged("InputBindings");
                }
            }
        }

        //declaração da propriedade CommandBindings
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

        public RoutedCommand CommandClose
        {
            get { return commandClose; }
        }


        #region comando CommandOpenEVAL
        public RoutedCommand CommandOpenEVAL
        {
            get { return commandOpenEVAL; }
        }

        public RoutedCommand CommandDeleteEVAL
        {
            get { return commandDeleteEVAL; }
        }

        /// <summary>
        /// Only acts when the parameter is an EVALData; any other parameter is ignored without a
        /// message. The confirmation defaults to No, so pressing Enter cancels.
        /// </summary>
        private void CommandDeleteEVAL_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {      
                EVALData ev = args.Parameter as EVALData;

                if (ev != null)
                {
                    if (Util.MessageBox("Confirma que deseja excluir o processo de avaliação '" + ev.Title + "'?", Util.App.Title,
                                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    {
                        return;
                    }

                    // The record is deleted by Id before the list is touched, so if the delete
                    // throws, the item stays visible and the error is shown.
                    EVAL.DeleteEVAL(ev.Id);

                    // Removemos o processo da lista
                    ((List<EVALData>)Model.SourceCollection).Remove(ev);
                    // The backing List raises no change events, so without Refresh the view would
                    // still show the removed row.
                    Model.Refresh();
                }


            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }

        }

        /// <summary>
        /// Enabled only with a non-null parameter and the Delete permission on the
        /// evaluation-process object.
        /// </summary>
        private void CanExecute_CommandDeleteEVAL(object sender, CanExecuteRoutedEventArgs args)
        {
            // Verificar as permissões a serem validadas no comando Excluir processo de avaliação
            args.CanExecute = (args.Parameter != null) && SystemObject.CheckPermission("Processo de avaliação", "", PermissionTypes.Delete);
        }

        /// <summary>
        /// Returns an empty string when the box is cancelled, so a caller cannot tell a cancel
        /// apart from an empty entry.
        /// </summary>
        public string AskForSCHAPassword()
        {
            InteractionInputBox interaction = Util.ShowInputBox(
                GenericInteractionNotification,
                "Informe a senha para acessar o esquema de avaliação:",
                "",
                Util.App.Title, true, ModalityType.Modal);
            if (interaction.Result == InteractionMsgboxButton.Cancel)
                return "";
            else
                return interaction.Response;
        }

        /// <summary>
        /// Reloads the full evaluation by Id instead of using the list row. A null result means it
        /// no longer exists, so the user is told and the stale row is removed.
        /// </summary>
        private void CommandOpenEVAL_Executed(object sender, ExecutedRoutedEventArgs args)
        {

            EVALEditorVM vm = null;

            try
            {
                if (args.Parameter != null)
                {
                    EVALData e = args.Parameter as EVALData;
                    EVAL eval = EVAL.GetEval(e.Id);

                    if (eval == null)
                    {
                        Util.MessageBox("O processo de avaliação selecionado não foi encontrado. Possivelmente foi excluído por outro usuário.",
                                        "", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);   
                        
                        // Remove evaluation from the list.
                        Model.Remove(e);
                        Model.Refresh();
                        return;
                    }

                    // Criamos um nova cópia do evaluation para permitir o undo de toda a sessão de edição
                    int oldID = eval.ConcurrencyId;
                    // O begin edit que ocorre evita a criação de uma nova cópia.
                    while (((IUndoableObject)eval).EditLevel > 0)
                    {
                        // Cancels every open edit level down to zero, so the editor starts its own
                        // undo session from a clean level.
                        eval.CancelEdit();
                    }

                    vm = new EVALEditorVM(eval);
                    eval.ConcurrencyId = oldID;
                    // Clears the modified state after the concurrency id is restored, so the
                    // freshly loaded object does not count as changed.
                    eval.MarkMeClean();

                    vm.InEdition = true;
                    GenericInteractionRequestEventArgs interaction = new GenericInteractionRequestEventArgs(vm,
                        ModalityType.Modal, Util.App.Title + " - Avaliação", 
                        InteractionRequestType.NoCancelButton, typeof(EVALEditor), this);

                    // The checks that follow read vm.Model after the editor has run, which relies
                    // on this modal raise returning only once the editor is closed.
                    GenericInteractionNotification.Raise(interaction);
                    

                    // If the editor still holds the same instance, nothing was replaced and the
                    // list is left as is; it is reloaded only when vm.Model is a different object.
                    if (vm.Model == eval)
                    {
                        return;
                    }

                    using (new WpfHourGlass())
                    {
                        // Recarrega lista dos processos de avaliação.
                        Model = new ListCollectionView(cmdGetMultiEvalInfo.Execute().ToList());
                        // Reordena lista
                        Model.SortDescriptions.Clear();
                        Model.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
                        Model.Refresh();

                        // Seleciona o item recémeditado. Outra forma seria definir a propriedade IsSelected do item recém editado em
                        // BusinessPA.BusObjects.EVAL.SetEval
                        Dispatcher.BeginInvoke(new Action<object>((o) =>
                        {
                            var itemSel = (Model.SourceCollection as List<EVALData>).
                                          FirstOrDefault(x => x.Id == vm.Model.Id);

                            if (itemSel != null)
                                itemSel.IsSelected = true;
                        }), DispatcherPriority.Normal, new object[] { null });
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Opening requires a non-null parameter and the Update permission.
        /// </summary>
        private void CanExecute_CommandOpenEVAL(object sender, CanExecuteRoutedEventArgs args)
        {
            // Verificar as permissões a serem validadas no comando Editar processo de avaliação
            args.CanExecute = (args.Parameter != null) && SystemObject.CheckPermission("Processo de avaliação", "", PermissionTypes.Update);
        }
        #endregion
        #region comando CommandNewEVAL
        public RoutedCommand CommandNewEVAL
        {
            get { return commandNewEVAL; }
        }

        private void CommandNewEVAL_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Only the first schema returned is used. When there are none, the command ends
                // without a message.
                colSCHA cs = colSCHA.GetcolSCHA();

                if (cs != null && cs.Count > 0)
                {
                    SCHA sch = cs.FirstOrDefault();
                    NewEvaluation(sch.Id);
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Builds a new evaluation tied to one schema: the full schema data is fetched, a schema
        /// object is built from it, and the data, the object and its Id are all attached to the new
        /// EVAL before the editor opens.
        /// </summary>
        private void NewEvaluation(string SchaId)
        {
            EVALEditorVM vm = null;

            // Cria a nova avaliação
            SCHAData schData = cmdGetFullSCHAForEVAL.Execute(SchaId);
            ISchema sch = SCHA.NewSCHA(schData, false);
            EVAL e = EVAL.NewEVAL();
            e.Schema = sch;
            e.SchemaData = schData;
            e.SCHAId = sch.Id;

            vm = new EVALEditorVM(e);
            vm.InEdition = true;

            GenericInteractionRequestEventArgs interaction = new GenericInteractionRequestEventArgs(vm,
                   ModalityType.Modal, Util.App.Title + " - Nova avaliação",
                   InteractionRequestType.NoCancelButton, typeof(EVALEditor), this);

            GenericInteractionNotification.Raise(interaction);


            // Same identity check as in opening: if the editor returns with the original new
            // object, the list is not reloaded.
            if (vm.Model == e)
            {
                return;
            }

            using (new WpfHourGlass())
            {
                // Recarrega lista dos processos de avaliação.
                Model = new ListCollectionView(cmdGetMultiEvalInfo.Execute().ToList());
                // Reordena lista
                Model.SortDescriptions.Clear();
                Model.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
                Model.Refresh();

                // Seleciona o item recémeditado. Outra forma seria definir a propriedade IsSelected do item recém editado em
                // BusinessPA.BusObjects.EVAL.SetEval
                Dispatcher.BeginInvoke(new Action<object>((o) =>
                {
                    var itemSel = (Model.SourceCollection as List<EVALData>).
                                  FirstOrDefault(x => x.Id == vm.Model.Id);

                    if (itemSel != null)
                        itemSel.IsSelected = true;


                }), DispatcherPriority.Normal, new object[] { null });

            }
        }

        /// <summary>
        /// Creating needs only the Create permission and no parameter.
        /// </summary>
        private void CanExecute_CommandNewEVAL(object sender, CanExecuteRoutedEventArgs args)
        {
            // Verificar as permissões a serem validadas no comando Novo processo de avaliação
            args.CanExecute = SystemObject.CheckPermission("Processo de avaliação", "", PermissionTypes.Create);
        }
        #endregion
        #endregion

        #region Atribuição de commandbindings
        // Métodos que registram os commandbingings
        private void RegisterCommandBindings()
        {
            // Each of the five commands gets one CommandBinding that pairs its Executed and
            // CanExecute handlers; a view gains these only by reading CommandBindings after the
            // constructor.
            CommandBindings = new CommandBindingCollection();

            // Adicionamos nossos commandbindigs
            CommandBinding c = new CommandBinding(this.CommandHelp, this.CommandHelp_Executed, this.CanExecute_CommandHelp);
            CommandBindings.Add(c);

            c = new CommandBinding(this.CommandNewEVAL, this.CommandNewEVAL_Executed, this.CanExecute_CommandNewEVAL);
            CommandBindings.Add(c);

            c = new CommandBinding(this.CommandOpenEVAL, this.CommandOpenEVAL_Executed, this.CanExecute_CommandOpenEVAL);
            CommandBindings.Add(c);

            c = new CommandBinding(this.CommandDeleteEVAL, this.CommandDeleteEVAL_Executed, this.CanExecute_CommandDeleteEVAL);
            CommandBindings.Add(c);

            c = new CommandBinding(this.CommandClose, this.CommandClose_Executed, this.CanExecute_CommandClose);
            CommandBindings.Add(c);

            // Define as teclas de associadas ao comando.
            InputBindings = new InputBindingCollection();

            // Keys: F1 is help, Ctrl+N is new, Ctrl+A is open, Ctrl+X is delete, and close has no
            // key.
            InputBinding ib = new KeyBinding(this.CommandHelp, new KeyGesture(Key.F1));
            InputBindings.Add(ib);

            ib = new KeyBinding(this.CommandNewEVAL, new KeyGesture(Key.N, ModifierKeys.Control));
            InputBindings.Add(ib);

            // These KeyBindings set no CommandParameter, so on their own they pass a null
            // parameter, which the open and delete CanExecute handlers turn into disabled.
            ib = new KeyBinding(this.CommandOpenEVAL, new KeyGesture(Key.A, ModifierKeys.Control));
            InputBindings.Add(ib);

            ib = new KeyBinding(this.CommandDeleteEVAL, new KeyGesture(Key.X, ModifierKeys.Control));
            InputBindings.Add(ib);
        }

        #endregion

        #region CommandHelp

        // Acessa o comando Ajuda sobre o sistema.
        public RoutedCommand CommandHelp
        {
            get { return commandHelp; }
        }

        /// <summary>
        /// Help is always enabled, but executing it currently has no effect.
        /// </summary>
        private void CommandHelp_Executed(object sender, ExecutedRoutedEventArgs args)
        {
        }

        //Eventos de validação de CommandHelp.
        private void CanExecute_CommandHelp(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }
        #endregion

        #region CommandClose

        private void CommandClose_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Asks the view to close through CloseNotification; any error is shown instead of
                // escaping command routing.
                CloseNotification.Raise();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Close is always available, even while nothing is selected.
        /// </summary>
        private void CanExecute_CommandClose(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }

        #endregion

    }
}

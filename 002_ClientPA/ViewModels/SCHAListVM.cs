/*
 * A WPF view model that lists evaluation schemes (SCHA) and lets the user create, open, delete,
 * import, export and register them. The constructor loads every scheme into a colSCHA, wraps it in
 * a ListCollectionView as Model, and then builds the command and key bindings that the view must
 * attach. Each Executed handler checks permissions through SystemObject.CheckPermission before
 * doing anything, even though the matching CanExecute handler has already gated the command. It
 * then calls the business object or SCHAEditorVM, changes the underlying colSCHA, re-sorts by
 * SCHAName and selects the affected item. Editors open modally through
 * GenericInteractionNotification, and the handler compares the editor's Model afterwards to tell
 * whether anything was saved. Exceptions are caught in every handler and shown through
 * ShowEventHandlerError instead of propagating to WPF.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using Csla;
using Csla.Validation;
using Csla.Core;

using MineRex;
using MineRex.Interactions;

using BusinessPA.BusObjects;

namespace ClientPA.ViewModels
{
    public class SCHAListVM : MineRex.ViewModels.MyCSLAViewModel<ListCollectionView>, ISetCommandbindings
    {
        #region Bindable Properties

        InputBindingCollection m_InputBindings;
        public InputBindingCollection InputBindings
        {
            get { return m_InputBindings; }
            // The comparison is by reference, so assigning the same collection again raises no
            // PropertyChanged; a new instance notifies the view to re-read its bindings.
            set
            {
                if (m_InputBindings != value)
                {
                    m_InputBindings = value;
                    OnPropertyChanged("InputBindings");
                }
            }
        }

        CommandBindingCollection m_CommandBindings;
        public CommandBindingCollection CommandBindings
        {
            get { return m_CommandBindings; }
            set
            {
                if (m_CommandBindings != value)
                {
                    m_CommandBindings = value;
                    OnPropertyChanged("CommandBindings");
                }
            }
        }
        #endregion
        #region Routed Commands

        /// <summary>
        /// Each RoutedCommand is created once per view model instance and exposed read-only;
        /// RegisterCommandBindings pairs it with its Executed and CanExecute handlers.
        /// </summary>
        RoutedCommand commandRegisterSCHA = new RoutedCommand();
        public RoutedCommand CommandRegisterSCHA
        {
            get { return commandRegisterSCHA; }
        }

        RoutedCommand commandImportSCHA = new RoutedCommand();
        public RoutedCommand CommandImportSCHA
        {
            get { return commandImportSCHA; }
        }

        RoutedCommand commandOpenSCHA = new RoutedCommand();
        public RoutedCommand CommandOpenSCHA
        {
            get { return commandOpenSCHA; }
        }

        RoutedCommand commandNewSCHA = new RoutedCommand();
        public RoutedCommand CommandNewSCHA
        {
            get { return commandNewSCHA; }
        }

        RoutedCommand commandClose = new RoutedCommand();
        public RoutedCommand CommandClose
        {
            get { return commandClose; }
        }

        RoutedCommand commandExportSCHA = new RoutedCommand();
        public RoutedCommand CommandExportSCHA
        {
            get { return commandExportSCHA; }
        }

        RoutedCommand commandDeleteSCHA = new RoutedCommand();
        public RoutedCommand CommandDeleteSCHA
        {
            get { return commandDeleteSCHA; }
        }

        RoutedCommand commandHelp = new RoutedCommand();
        public RoutedCommand CommandHelp
        {
            get { return commandHelp; }
        }

        #endregion
        #region RoutedCommands Executed Event Handlers

        /// <summary>
        /// Raises CloseNotification with no payload so the hosting view can close this list.
        /// </summary>
        private void CommandClose_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                CloseNotification.Raise(null);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        private void CanExecute_CommandClose(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }

        /// <summary>
        /// Deletion rules: Delete permission on "Esquema de avaliação" allows deleting any scheme.
        /// Without it, the Execute permission "Excluir esquemas próprios" allows deleting only
        /// schemes whose CreatorId matches the current user. With neither, a message is shown and
        /// nothing is deleted. A Yes/No confirmation follows in every allowed case.
        /// </summary>
        private void CommandDeleteSCHA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // A null parameter, or one that is not a SCHA, makes the handler do nothing.
                var scha = args.Parameter as SCHA;
                if (scha != null)
                {
                    if (!SystemObject.CheckPermission(
                        "Esquema de avaliação",
                        "",
                        PermissionTypes.Delete))
                    {
                        if (SystemObject.CheckPermission(
                            "Excluir esquemas próprios",
                            "Excluir esquemas próprios",
                            PermissionTypes.Execute))
                        {
                            // The current user's Id comes from casting
                            // ApplicationContext.User.Identity to MyIdentity.
                            if (scha.CreatorId != ((MyIdentity)(ApplicationContext.User.Identity)).User.Id)
                            {
                                MineRex.Util.MessageBox("Você só tem permissão para excluir esquemas criados por você."
                                    + Environment.NewLine + "Este esquema não foi criado por você.",
                                    MineRex.Util.App.Title,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Asterisk);
                                return;
                            }
                        }
                        else
                        {
                            MineRex.Util.MessageBox("Você não tem permissão para excluir esquemas.",
                                MineRex.Util.App.Title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                            return;
                        }
                    }
                    // The dialog's default result is No, so only an explicit Yes proceeds.
                    if (MineRex.Util.MessageBox("Tem certeza de que pretende excluir o esquema '" + scha.SCHAName + "'?",
                        MineRex.Util.App.Title,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.No) == MessageBoxResult.No)
                    {
                        return;
                    }
                    // The WpfHourGlass is disposed at the end of this block, so its scope spans
                    // both the server delete and the list update.
                    using (new MineRex.WpfHourGlass(null))
                    {
                        // The delete by Id runs before the local removal. If DeleteSCHA throws,
                        // the item stays in the list and the catch shows the error.
                        SCHA.DeleteSCHA(scha.Id);
                        ((colSCHA)Model.SourceCollection).RemoveItem(scha);
                        // Refresh makes the view re-evaluate its items after the source collection
                        // changed.
                        Model.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        private void CanExecute_CommandDeleteSCHA(object sender, CanExecuteRoutedEventArgs args)
        {
            // Enabled when there is a parameter and the user holds either delete permission.
            // Ownership is checked only when the command executes.
            args.CanExecute = args.Parameter != null && (SystemObject.CheckPermission(
                "Esquema de avaliação",
                "",
                PermissionTypes.Delete)
                || SystemObject.CheckPermission(
                    "Excluir esquemas próprios",
                    "Excluir esquemas próprios",
                    PermissionTypes.Execute));
        }

        /// <summary>
        /// Import flow: check the "Importar esquema" permission, then let SCHAEditorVM.ImportSCHA
        /// produce a scheme. A null result ends the handler silently. Otherwise the scheme is
        /// merged into the list by Id, re-sorted and selected.
        /// </summary>
        private void CommandImportSCHA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                if (!SystemObject.CheckPermission(
                    "Importar esquema",
                    "Importar esquema",
                    PermissionTypes.Execute))
                {
                    MineRex.Util.MessageBox("Você não tem permissão para importar esquemas.",
                        MineRex.Util.App.Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                    return;
                }
                SCHA newScha = SCHAEditorVM.ImportSCHA();
                if (newScha == null)
                {
                    return;
                }
                // Matching by Id replaces an already listed scheme instead of duplicating it. For
                // example, if the list holds Id 7 and the import yields Id 7, the old item is
                // removed and the new one added, so the count is unchanged.
                SCHA oldScha = ((colSCHA)Model.SourceCollection).FirstOrDefault(s => s.Id == newScha.Id);
                if (oldScha == null)
                {
                    ((colSCHA)Model.SourceCollection).AddItem(newScha);
                }
                else
                {
                    ((colSCHA)Model.SourceCollection).RemoveItem(oldScha);
                    ((colSCHA)Model.SourceCollection).AddItem(newScha);
                }
                // Clearing first keeps the sort descriptions from stacking up. Adding the SCHAName
                // sort also re-sorts the view, so the new item lands in name order.
                Model.SortDescriptions.Clear();
                Model.SortDescriptions.Add(new SortDescription("SCHAName", ListSortDirection.Ascending));
                newScha.IsSelected = true;
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        private void CanExecute_CommandImportSCHA(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = SystemObject.CheckPermission("Importar esquema",
                    "Importar esquema",
                    PermissionTypes.Execute);
        }

        /// <summary>
        /// Shows an input box through GenericInteractionNotification. Cancel returns an empty
        /// string and any other result returns the typed text. Callers treat a blank value as
        /// cancel, so an empty entry behaves like Cancel.
        /// </summary>
        public string AskForSCHAPassword()
        {
            var ir = Util.ShowInputBox(base.GenericInteractionNotification,
                                "Informe a senha para acessar o esquema:",
                                "",
                                Util.App.Title,
                                true);
            // Returns "" on Cancel so callers can use a blank check to stop.
            if (ir.Result == MineRex.ViewModels.InteractionMsgboxButton.Cancel)
            {
                return "";
            }
            return ir.Response;
        }

        /// <summary>
        /// Open flow: without Update permission on "Esquema de avaliação", the user needs "Editar
        /// esquemas próprios" and must be the scheme's creator. Only SCHAType 1 can be opened. If
        /// the scheme has a non-blank Password, the user must enter it. A wrong entry offers the
        /// recovery question when one is set.
        /// </summary>
        private void CommandOpenSCHA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                if (args.Parameter != null)
                {
                    var scha = args.Parameter as SCHA;
                    if (!SystemObject.CheckPermission(
                        "Esquema de avaliação",
                        "",
                        PermissionTypes.Update))
                    {
                        if (!SystemObject.CheckPermission(
                            "Editar esquemas próprios",
                            "Editar esquemas próprios",
                            PermissionTypes.Execute))
                        {
                            MineRex.Util.MessageBox("Você não tem permissão para editar esquemas.",
                                MineRex.Util.App.Title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                            return;
                        }
                        if (scha.CreatorId != ((MyIdentity)(ApplicationContext.User.Identity)).User.Id)
                        {
                            Util.MessageBox("Você só tem permissão para editar esquemas criados por você."
                                + Environment.NewLine + "Este esquema não foi criado por você.",
                                MineRex.Util.App.Title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                            return;
                        }
                    }
                    // Any type other than 1 shows a message containing the ProductSite setting and
                    // stops before the editor opens.
                    if (scha.SCHAType != 1)
                    {
                        Util.MessageBox("Esta versão do programa não abre este tipo de esquema de avaliação."
                            + Environment.NewLine + "Favor baixar a versão mais atual do programa do site '"
                            + Properties.Settings.Default.ProductSite + "'.",
                            MineRex.Util.App.Title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
                        return;
                    }
                    if (!MineRex.Util.IsNullOrBlank(scha.Password))
                    {
                        var enteredPass = AskForSCHAPassword();
                        // A blank entry, whether from Cancel or an empty box, ends the attempt
                        // without any message.
                        if (Util.IsNullOrBlank(enteredPass))
                        {
                            return;
                        }
                        // Exact, case-sensitive comparison against the stored Password.
                        if (enteredPass == scha.Password)
                        {
                            OpenScha(scha);
                        }
                        else
                        {
                            // The Trim check makes a whitespace-only question count as no
                            // question, so the plain wrong-password message is shown instead.
                            if (!string.IsNullOrEmpty(scha.PasswordQuestion) && scha.PasswordQuestion.Trim().Length > 0)
                            {
                                MineRex.Util.MessageBox("Senha informada incorreta. Caso a tenha esquecido, responda à pergunta a seguir para recuperá-la e tente novamente.",
                                    MineRex.Util.App.Title,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Asterisk);
                                AskSCHAPasswordRecoveryQuestion(scha);
                            }
                            else
                            {
                                MineRex.Util.MessageBox("Senha informada incorreta.", "",
                                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            }
                        }
                    }
                    else
                    {
                        OpenScha(scha);
                    }
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Cancels every pending CSLA edit level, looping until EditLevel is 0, so the editor
        /// starts from the committed state. The ConcurrencyId is saved first and reassigned
        /// afterwards because CancelEdit restores snapshot values, which would otherwise roll it
        /// back. MarkMeClean then clears the dirty state before the modal editor opens.
        /// </summary>
        private void OpenScha(SCHA scha)
        {
            var concId = scha.ConcurrencyId;
            while (((IUndoableObject)scha).EditLevel > 0)
            {
                scha.CancelEdit();
            }
            scha.ConcurrencyId = concId;
            scha.MarkMeClean();
            var edVM = new SCHAEditorVM(scha);
            edVM.InEdition = true;
            GenericInteractionRequestEventArgs giArgsEd = new GenericInteractionRequestEventArgs(edVM, ModalityType.Modal, edVM.Caption, InteractionRequestType.Maximize, typeof(ClientPA.Views.SCHAEditor), this);
            // Raise returns only after the modal editor closes, so the code below sees the
            // editor's final Model.
            base.GenericInteractionNotification.Raise(giArgsEd);
            // If the editor still holds the same instance, its model was not replaced and the list
            // keeps its item. A different instance replaces the old item in the list.
            if (edVM.Model == scha)
            {
                return;
            }
            ((colSCHA)Model.SourceCollection).RemoveItem(scha);
            ((colSCHA)Model.SourceCollection).AddItem(edVM.Model);
            Model.SortDescriptions.Clear();
            Model.SortDescriptions.Add(new SortDescription("SCHAName", ListSortDirection.Ascending));
            edVM.Model.IsSelected = true;
        }

        /// <summary>
        /// Asks the scheme's PasswordQuestion through an input box. Cancel returns without a
        /// message. The answer is compared after trimming and upper-casing both sides, so " blue "
        /// matches "Blue". On a match the stored Password is shown in a message box; otherwise a
        /// wrong-answer message appears.
        /// </summary>
        private void AskSCHAPasswordRecoveryQuestion(SCHA scha)
        {
            // Only a null Password takes this branch.
            if (scha.Password == null)
            {
                Util.MessageBox("Não há senha de proteção do esquema definida no momento.", "",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            var ir = Util.ShowInputBox(base.GenericInteractionNotification,
                                scha.PasswordQuestion,
                                "",
                                Util.App.Title,
                                true);
            if (ir.Result == MineRex.ViewModels.InteractionMsgboxButton.Cancel)
            {
                return;
            }
            if (ir.Response.Trim().ToUpper() == scha.PasswordAnswer.Trim().ToUpper())
            {
                Util.ShowMsgBox(base.GenericInteractionNotification,
                                    "A senha de proteção é: " + scha.Password,
                                    Util.App.Title,
                                    MineRex.ViewModels.InteractionMsgboxButton.OK,
                                    MessageBoxImage.Asterisk,
                                    MineRex.ViewModels.InteractionMsgboxButton.OK,
                                    ModalityType.Modal);
            }
            else
            {
                Util.ShowMsgBox(base.GenericInteractionNotification,
                                    "Resposta incorreta à pergunta para recuperação da senha de proteção.",
                                    Util.App.Title,
                                    MineRex.ViewModels.InteractionMsgboxButton.OK,
                                    MessageBoxImage.Asterisk,
                                    MineRex.ViewModels.InteractionMsgboxButton.OK,
                                    ModalityType.Modal);
            }
        }

        /// <summary>
        /// Enabled when there is a parameter and the user holds either PermissionTypes.All on
        /// "Esquema de avaliação" or the Execute permission "Editar esquemas próprios".
        /// </summary>
        private void CanExecute_CommandOpenSCHA(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = args.Parameter != null && (SystemObject.CheckPermission(
                "Esquema de avaliação",
                "",
                PermissionTypes.All)
                || SystemObject.CheckPermission(
                    "Editar esquemas próprios",
                    "Editar esquemas próprios",
                    PermissionTypes.Execute));
        }

        /// <summary>
        /// Creation flow: requires Create permission on "Esquema de avaliação". It builds a new
        /// scheme with SCHA.NewSCHA and edits it in the modal editor. The list changes only if the
        /// editor ends with a different, no longer new model.
        /// </summary>
        private void CommandNewSCHA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                if (!SystemObject.CheckPermission(
                    "Esquema de avaliação",
                    "",
                    PermissionTypes.Create))
                {
                    Util.MessageBox("Você não tem permissão para criar esquemas.",
                                MineRex.Util.App.Title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                    return;
                }
                var newScha = SCHA.NewSCHA();
                var schAVM = new SCHAEditorVM(newScha);
                schAVM.InEdition = true;
                GenericInteractionRequestEventArgs giArgsEd = new GenericInteractionRequestEventArgs(schAVM,
                    ModalityType.Modal, schAVM.Caption, InteractionRequestType.Maximize,
                    typeof(ClientPA.Views.SCHAEditor), this);
                base.GenericInteractionNotification.Raise(giArgsEd);
                // Closing the editor without saving leaves the same instance, or one still marked
                // IsNew, so nothing is added to the list.
                if (schAVM.Model == newScha || schAVM.Model.IsNew)
                {
                    return;
                }
                ((colSCHA)Model.SourceCollection).AddItem(schAVM.Model);
                Model.SortDescriptions.Clear();
                Model.SortDescriptions.Add(new SortDescription("SCHAName", ListSortDirection.Ascending));
                schAVM.Model.IsSelected = true;
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        private void CanExecute_CommandNewSCHA(object sender, CanExecuteRoutedEventArgs args)
        {
            // New is available to any user with Create permission, independent of the current
            // selection.
            args.CanExecute = SystemObject.CheckPermission("Esquema de avaliação",
                "",
                PermissionTypes.Create);
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Loads all schemes and registers bindings inside a single WpfHourGlass scope, so both
        /// happen before the view can use the commands.
        /// </summary>
        public SCHAListVM()
        {
            using (new MineRex.WpfHourGlass(null))
            {
                // Every handler casts Model.SourceCollection to colSCHA, which holds because this
                // is where Model is built over a colSCHA.
                Model = new ListCollectionView(colSCHA.GetcolSCHA());
                RegisterCommandBindings();
            }
        }

        #endregion
        #region Setting CommandBindings

        private void RegisterCommandBindings()
        {
            CommandBindings = new CommandBindingCollection();
            CommandBinding commBind = new CommandBinding(CommandExportSCHA,
                                                            CommandExportSCHA_Executed,
                                                            CanExecute_CommandExportSCHA);
            CommandBindings.Add(commBind);
            commBind = new CommandBinding(CommandHelp,
                                                CommandHelp_Executed,
                                                CanExecute_CommandHelp);
            CommandBindings.Add(commBind);
            commBind = new CommandBinding(CommandNewSCHA,
                                                CommandNewSCHA_Executed,
                                                CanExecute_CommandNewSCHA);
            CommandBindings.Add(commBind);
            commBind = new CommandBinding(CommandRegisterSCHA,
                                                CommandRegisterSCHA_Executed,
                                                CanExecute_CommandRegisterSCHA);
            CommandBindings.Add(commBind);
            commBind = new CommandBinding(CommandImportSCHA,
                                              CommandImportSCHA_Executed,
                                              CanExecute_CommandImportSCHA);
            CommandBindings.Add(commBind);
            commBind = new CommandBinding(CommandOpenSCHA,
                                              CommandOpenSCHA_Executed,
                                              CanExecute_CommandOpenSCHA);
            CommandBindings.Add(commBind);
            commBind = new CommandBinding(CommandDeleteSCHA,
                                              CommandDeleteSCHA_Executed,
                                              CanExecute_CommandDeleteSCHA);
            CommandBindings.Add(commBind);
            commBind = new CommandBinding(CommandClose, CommandClose_Executed, CanExecute_CommandClose);
            CommandBindings.Add(commBind);

            InputBindings = new InputBindingCollection();
            InputBinding keyBind = new KeyBinding(CommandNewSCHA, new KeyGesture(Key.N, ModifierKeys.Control));
            InputBindings.Add(keyBind);
            keyBind = new KeyBinding(CommandOpenSCHA, new KeyGesture(Key.A, ModifierKeys.Control));
            InputBindings.Add(keyBind);
            keyBind = new KeyBinding(CommandDeleteSCHA, new KeyGesture(Key.X, ModifierKeys.Control));
            InputBindings.Add(keyBind);
            keyBind = new KeyBinding(CommandImportSCHA, new KeyGesture(Key.I, ModifierKeys.Control));
            InputBindings.Add(keyBind);
            keyBind = new KeyBinding(CommandExportSCHA, new KeyGesture(Key.E, ModifierKeys.Control));
            InputBindings.Add(keyBind);
            keyBind = new KeyBinding(CommandHelp, new KeyGesture(Key.F1));
            InputBindings.Add(keyBind);
        }

        /// <summary>
        /// Checks the "Exportar esquema" permission, then fetches the scheme by the list item's Id
        /// through cmdGetFullSCHA. The fetched result, not the list item, is passed to
        /// SCHAEditorVM.ExportSCHA.
        /// </summary>
        private void CommandExportSCHA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                if (args.Parameter != null)
                {
                    if (!SystemObject.CheckPermission(
                        "Exportar esquema",
                        "Exportar esquema",
                        PermissionTypes.Execute))
                    {
                        MineRex.Util.MessageBox("Você não tem permissão para exportar esquemas.",
                            MineRex.Util.App.Title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
                        return;
                    }
                    // The cast to SCHA is used directly, so the parameter must be a SCHA here.
                    var scha = cmdGetFullSCHA.Execute((args.Parameter as SCHA).Id);
                    SCHAEditorVM.ExportSCHA(scha);
                }
            }
            catch (Exception ex)
            {
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }
        private void CanExecute_CommandExportSCHA(object sender, CanExecuteRoutedEventArgs args)
        {
            // Enabled only with a parameter and the "Exportar esquema" Execute permission.
            args.CanExecute = args.Parameter != null &&
                SystemObject.CheckPermission(
                    "Exportar esquema",
                    "Exportar esquema",
                    PermissionTypes.Execute);
        }

        /// <summary>
        /// Registration flow: check the permission, then let the user pick a .srg file. Its bytes
        /// are decrypted with Util.fileKey and Util.IV and deserialized into a SCHARegistration.
        /// That registration is attached to a clone of the scheme and sent through cmdRegisterScha.
        /// The returned scheme replaces the listed one.
        /// </summary>
        private void CommandRegisterSCHA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                if (!SystemObject.CheckPermission(
                    "Registrar esquema",
                    "Registrar esquema",
                    PermissionTypes.Execute))
                {
                    MineRex.Util.MessageBox("Você não tem permissão para registrar esquemas.",
                        MineRex.Util.App.Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                    return;
                }
                string[] file;
                // The file dialog returns false when the user does not pick a file, and the
                // handler then stops before any work is done.
                var scha = args.Parameter as SCHA;
                if (!Util.ShowOpenFileDialog(
                                                "Informe o arquivo com a informação de registro.",
                                                "Chave de registro (*.srg) | *.srg",
                                                out file,
                                                ".srg",
                                                false))
                {
                    return;
                }
                using (new MineRex.WpfHourGlass(null))
                {
                    SCHARegistration regist = Util.DesserializeObject<SCHARegistration>(
                                                Util.DecryptFileBytes(
                                                    Util.GetFileBytes(file[0]), Util.fileKey, Util.IV));
                    // MarkMeOld flags the deserialized registration as an existing object rather
                    // than a new one before it is attached.
                    regist.MarkMeOld();
                    // Working on a clone leaves the listed instance untouched until
                    // cmdRegisterScha succeeds. If anything throws, the catch reports it and the
                    // list still holds the old item.
                    var schaCopy = scha.Clone();
                    schaCopy.Registration = regist;
                    SCHA newSCHA = cmdRegisterScha.Execute(schaCopy);
                    ((colSCHA)Model.SourceCollection).RemoveItem(scha);
                    ((colSCHA)Model.SourceCollection).AddItem(newSCHA);
                    newSCHA.IsSelected = true;
                    Model.SortDescriptions.Clear();
                    Model.SortDescriptions.Add(new SortDescription("SCHAName", ListSortDirection.Ascending));
                    Util.MessageBox("Parabéns, registro do esquema realizado com sucesso!", "",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    // Sets the selection again at ApplicationIdle priority, so it runs after
                    // pending layout and rendering work that follows the list change and the
                    // message box.
                    Dispatcher.BeginInvoke(new Action<object>(
                        (o) =>
                        {
                            newSCHA.IsSelected = true;
                        }), DispatcherPriority.ApplicationIdle, new object[] { null });
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        private void CanExecute_CommandRegisterSCHA(object sender, CanExecuteRoutedEventArgs args)
        {
            // Enabled only with a parameter and the "Registrar esquema" Execute permission.
            args.CanExecute = args.Parameter != null &&
                SystemObject.CheckPermission("Registrar esquema",
                    "Registrar esquema",
                    PermissionTypes.Execute);
        }

        private void CommandHelp_Executed(object sender, ExecutedRoutedEventArgs args)
        {

        }
        private void CanExecute_CommandHelp(object sender, CanExecuteRoutedEventArgs args)
        {
            // Help is always enabled.
            args.CanExecute = true;
        }
        #endregion
    }
}

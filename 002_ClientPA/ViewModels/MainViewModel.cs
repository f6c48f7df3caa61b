/*
 * Backs the main window with commands for evaluation reports and charts, XML and database exports,
 * evaluation and schema setup, user administration and maintenance. Commands come in two kinds:
 * RelayCommands built in the constructor from an execute method and a can-execute method, and
 * RoutedCommands wired to handler pairs through the CommandBindings collection that
 * RegisterCommandBindings fills. Two RoutedCommands also get keyboard shortcuts in InputBindings.
 * Most report handlers follow one path: load evaluations through a cmd* object, let the user pick
 * one in a modal ChooseEval dialog raised through GenericInteractionNotification, then load report
 * data for the chosen Id and hand it to a report view model. Can-execute methods gate commands on
 * SystemObject.CheckPermission or on the IsAdmin flag of the current MyIdentity user.
 */
using MineRex.ViewModels;
using MineRex.Interactions;
using System.Windows.Input;
using MineRex.Commands;
using System.Windows;
using System.Diagnostics;
using MineRex;
using BusinessPA.BusObjects;
using MineRex.DataImporter;
using BusinessPA.DAL;
using WFRptViewer;
using Csla;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using System.Windows.Threading;
using ClientPA.Views;
using Csla.Core;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// The InputBindings and CommandBindings properties raise change notification, so a bound view
    /// picks up the collections that the constructor builds. Every _Executed handler wraps its body
    /// in try/catch and hands any exception to Util.ShowEventHandlerError instead of letting it
    /// leave the handler.
    /// </summary>
    public class MainViewModel : ViewModelBase, ISetCommandbindings
    {

        /// <summary>
        /// Assigned once in the constructor. The getter always returns that same instance, so
        /// bindings made before construction finishes would see null.
        /// </summary>
        private RelayCommand commandExportGerEvaluationNTReportData;
        public RelayCommand CommandExportGerEvaluationNTReportData
        {
            get { return commandExportGerEvaluationNTReportData; }
        }

        /// <summary>
        /// Exports the general notes report data for one evaluation to an XML file. The steps are:
        /// load the evaluations, stop with a message if there are none, let the user choose one,
        /// ask for a file name, load NotesRPData, refuse empty data, and write the lines through
        /// NotesReportCRVM.ExportLinesToXML. Cancelling the chooser or the save dialog returns
        /// quietly with no message.
        /// </summary>
        void CommandExportGerEvaluationNTReportData_Executed(object args)
        {
            try
            {

				EVALData[] Evals = null;
                using (WpfHourGlass h = new WpfHourGlass())
                {
                    // Passes an empty string where CommandEvaluationNotesReport_Executed passes
                    // the current user's Id. That makes this the general variant of the same
                    // query.
                    Evals = cmdGetEvaluationsForEvaluatorReport.Execute("");
				}
				// Both null and a zero-length array end the command here with an informational
				// message, before the chooser is built.
				if (Evals == null || Evals.Length == 0)
				{
					Util.MessageBox("Não há avaliação para a geração do relatório.", Util.App.Title,
						MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
					return;
				}

                ChooseEVALVM vm = null;
                using (WpfHourGlass h = new WpfHourGlass())
                {
                    vm = new ChooseEVALVM("", ChooseOpMode.Select, (from i in Evals select i).ToList());
                }
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
                        ModalityType.Modal, "Escolha a avaliação para o relatório.", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
                // vm.Result is read right after Raise returns. The flow therefore depends on the
                // modal dialog having closed by then, with Result set only when the user picked an
                // evaluation.
                base.GenericInteractionNotification.Raise(iargs);

                if (vm.Result != null)
                {
                    string Filename = string.Empty;
                    Util.ShowSaveFileDialog("Informe um nome de arquivo e pasta para salvamento dos dados",
                        "Arquivos xml (.xml)|*.xml", out Filename, ".xml", "");
                    // A null or blank file name is treated as a cancelled save dialog and ends the
                    // command without a message.
                    if (Util.IsNullOrBlank(Filename))
                        return;
                    using (WpfHourGlass h = new WpfHourGlass())
                    {
                        NotesRPData data = cmdGetNotesRPData.Execute(vm.Result.Id, "");
						// Throwing here leaves the using block, so the hourglass object is
						// disposed before the catch below passes the InfoException to
						// Util.ShowEventHandlerError.
						if (data.Notas == null || data.Notas.Length == 0)
							throw new InfoException("Não há dados para exportação.");
                        NotesReportCRVM viewmodel = new NotesReportCRVM(data);
                        viewmodel.ExportLinesToXML(Filename);
                    }
                    // Reached only when ExportLinesToXML returned without throwing. Any failure
                    // skips this success message.
                    Util.MessageBox("Dados exportados com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                }

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

		/// <summary>
		/// Uses the same permission name as CanExecute_CommandGerEvaluationNotesReport, so the XML
		/// export and the on-screen general notes report are granted or denied together.
		/// </summary>
		private bool CanExecute_CommandExportGerEvaluationNTReportData(object args)
		{
			return SystemObject.CheckPermission("Relatório geral de notas em avaliação");
		}


		private RelayCommand commandExportEvaluationReportData;
		public RelayCommand CommandExportEvaluationReportData
		{
			get { return commandExportEvaluationReportData; }
		}

		/// <summary>
		/// Exports the discordance report data for one evaluation to XML. It uses the full
		/// evaluation list from cmdGetMultiEvalInfo, and unlike the notes export it does not check
		/// that list for emptiness before showing the chooser.
		/// </summary>
		void CommandExportEvaluationReportData_Executed(object args)
		{
			try
			{
				EVALData[] Evals = null;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetMultiEvalInfo.Execute();
				}

				ChooseEVALVM vm = new ChooseEVALVM("", ChooseOpMode.Select, Evals.ToList());
				GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
					ModalityType.Modal, Util.App.Title + " - Escolha a avaliação para o relatório", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
				base.GenericInteractionNotification.Raise(iargs);

				// A null Result means the chooser closed without a selection, and the command ends
				// with no message.
				EVALData Eval = vm.Result;
				if (Eval == null)
					return;

				string Filename = string.Empty;
				Util.ShowSaveFileDialog("Informe um nome de arquivo e pasta para salvamento dos dados",
					"Arquivos xml (.xml)|*.xml", out Filename, ".xml", "");
				if (Util.IsNullOrBlank(Filename))
					return;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					DiscRPData data = cmdGetDiscRPData.Execute(Eval.Id).Eval; //Only one report
					// Same rule as the notes export: a missing or empty Notas array raises
					// InfoException, and no file is written.
					if (data.Notas == null || data.Notas.Length == 0)
						throw new InfoException("Não há dados para exportação.");
					DiscReportCRRPVM viewmodel = new DiscReportCRRPVM(data);
					viewmodel.ExportLinesToXML(Filename);
				}
				Util.MessageBox("Dados exportados com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);

			}
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}
		}

		private bool CanExecute_CommandExportEvaluationReportData(object args)
		{
			// Shares its permission name with CanExecute_CommandEvaluationReport, which ties the
			// XML export to the on-screen report of the same data.
			return SystemObject.CheckPermission("Relatório geral de avaliação com orientações");
		}




		/// <summary>
		/// Caches the window caption after its first build. It is never reset, so a later change of
		/// user or title is not reflected.
		/// </summary>
		private string m_Caption;
        public string Caption
        {
            get
            {
                // Built lazily on the first read. Example: with title "App" and login "ana", the
                // caption becomes "App Usuário: ana". Because that string is never empty, the
                // identity is read only once.
                if (string.IsNullOrEmpty(m_Caption))
                {
                    // Requires the current identity to be a MyIdentity. With any other identity
                    // type, `as` yields null and the next line throws.
                    MyIdentity ident = ApplicationContext.User.Identity as MyIdentity;
                    m_Caption = Util.App.Title + " Usuário: " + ident.User.LoginId;
                }
                return m_Caption;
            }
        }

        private RelayCommand commandTest;
        public RelayCommand CommandTest
        {
            get { return commandTest; }
        }

        /// <summary>
        /// Only constructs a CRViewer and discards the reference, so any effect comes from its
        /// constructor. A construction failure is reported through the catch.
        /// </summary>
        void CommandTest_Executed(object args)
        {
            try
            {
                new CRViewer();
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        /// <summary>
        /// Leaves the test command enabled for every user.
        /// </summary>
        bool CanExecute_CommandTest(object args)
        {
            return true;
        }

        private RelayCommand commandListaEmails;
        public RelayCommand CommandListaEmails
        {
            get { return commandListaEmails; }
        }

        private RelayCommand commandVideos;
        public RelayCommand CommandVideos
        {
            get { return commandVideos; }
        }

        private RelayCommand commandGoToSales;
        public RelayCommand CommandGoToSales
        {
            get { return commandGoToSales; }
        }

        private RelayCommand commandExportFromAccessToPostgreSQL;
        public RelayCommand CommandExportFromAccessToPostgreSQL
        {
            get { return commandExportFromAccessToPostgreSQL; }
        }

		private RelayCommand commandPendingTasksReport;
		public RelayCommand CommandPendingTasksReport
		{
			get { return commandPendingTasksReport; }
		}

		private RelayCommand commandEvaluatorsDiscordanceReport;
		public RelayCommand CommandEvaluatorsDiscordanceReport
		{
			get { return commandEvaluatorsDiscordanceReport; }
		}

		private RelayCommand commandGerEvaluationNotesReport;
		public RelayCommand CommandGerEvaluationNotesReport
		{
			get { return commandGerEvaluationNotesReport; }
		}
        /// <summary>
        /// Evaluated on each read by calling the command's own CanExecute. Nothing in this class
        /// raises a change notification for it, so a binding sees a new value only when it reads
        /// the property again.
        /// </summary>
        public bool CanExecuteCommandGerEvaluationNotesReport
        {
            get { return CommandGerEvaluationNotesReport.CanExecute(null); }
        }



		private RelayCommand commandEvaluationNotesReport;
		public RelayCommand CommandEvaluationNotesReport
		{
			get { return commandEvaluationNotesReport; }
		}


        /// <summary>
        /// The Access-related menus are visible only when the Origin setting equals "Access2000"
        /// and the current user is an administrator. Both conditions are evaluated on every read.
        /// </summary>
        public Visibility AccessMenusVisibility
        {
            get 
            {
                // The comparison is an ordinal string comparison on the cast setting value. The &&
                // short-circuits, so the identity is not consulted when the origin differs.
                bool ShowAccessMenu = (string)CustomSettings.GetPropertyValue(Overrides.Origin) == "Access2000" &&
                    (ApplicationContext.User.Identity as MyIdentity).User.IsAdmin;
                return ShowAccessMenu ? Visibility.Visible : Visibility.Collapsed;
            }

        }


		private RelayCommand commandServerConfig;
		public RelayCommand CommandServerConfig
		{
			get { return commandServerConfig; }
		}




		private RelayCommand commandCompanyInfo;
        public RelayCommand CommandCompanyInfo
        {
            get { return commandCompanyInfo; }
        }




        /// <summary>
        /// Field initializers run before the constructor body, so these RoutedCommand instances
        /// already exist when RegisterCommandBindings uses them.
        /// </summary>
        private RoutedCommand commandRegistration = new RoutedCommand();
        private RoutedCommand commandRestore = new RoutedCommand();
        private RoutedCommand commandBackup = new RoutedCommand();
        private RoutedCommand commandHelp = new RoutedCommand();
        private InputBindingCollection m_InputBindings;
        public InputBindingCollection InputBindings
        {
            get { return m_InputBindings; }
            set
            {
                // A notification is raised only when a different collection reference is assigned.
                // Reassigning the same instance does nothing.
                if (m_InputBindings != value)
                {
                    m_InputBindings = value;
                    OnPropertyChanged("InputBindings");
                }
            }
        }

        private CommandBindingCollection m_CommandBindings;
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

        /// <summary>
        /// Created in the constructor after the bindings are registered.
        /// CommandRegistration_Executed calls Register on it, so it must stay non-null while that
        /// command can run.
        /// </summary>
        private RegistrationVM m_Registration;
        public RegistrationVM Registration
        {
            get { return m_Registration; }
            set
            {
                if (m_Registration != value)
                {
                    m_Registration = value;
                    OnPropertyChanged("Registration");
                }
            }
        }


        /// <summary>
        /// Creates every RelayCommand first, then the command and input bindings, then
        /// Registration. The RoutedCommands need no setup here because their fields are initialised
        /// at declaration.
        /// </summary>
        public MainViewModel() : base()
        {
            commandTest = new RelayCommand(CommandTest_Executed, CanExecute_CommandTest);
			commandExportGerEvaluationNTReportData = new RelayCommand(CommandExportGerEvaluationNTReportData_Executed, CanExecute_CommandExportGerEvaluationNTReportData);
			commandExportEvaluationReportData = new RelayCommand(CommandExportEvaluationReportData_Executed, CanExecute_CommandExportEvaluationReportData);
            commandListaEmails = new RelayCommand(CommandListaEmails_Executed, CanExecute_CommandListaEmails);
            commandMoveDB = new RelayCommand(CommandMoveDB_Executed, CanExecute_CommandMoveDB);
            commandVideos = new RelayCommand(CommandVideos_Executed, CanExecute_CommandVideos);
            commandExportFromAccessToPostgreSQL = new RelayCommand(CommandExportFromAccessToPostgreSQL_Executed, CanExecute_CommandExportFromAccessToPostgreSQL);
			commandServerConfig = new RelayCommand(CommandServerConfig_Executed, CanExecute_CommandServerConfig);
			commandCompanyInfo = new RelayCommand(CommandCompanyInfo_Executed, CanExecute_CommandCompanyInfo);
            commandAbout = new RelayCommand(CommandAbout_Executed, CanExecute_CommandAbout);

			commandEvaluationNotesReport = new RelayCommand(CommandEvaluationNotesReport_Executed, CanExecute_CommandEvaluationNotesReport);
			commandEvaluationReport = new RelayCommand(CommandEvaluationReport_Executed, CanExecute_CommandEvaluationReport);
			commandGerEvaluationNotesReport = new RelayCommand(CommandGerEvaluationNotesReport_Executed, CanExecute_CommandGerEvaluationNotesReport);
			commandEvaluatorsDiscordanceReport = new RelayCommand(CommandEvaluatorsDiscordanceReport_Executed, CanExecute_CommandEvaluatorsDiscordanceReport);
			commandPendingTasksReport = new RelayCommand(CommandPendingTasksReport_Executed, CanExecute_CommandPendingTasksReport);
            commandGoToSales = new RelayCommand(CommandGoToSales_Executed, CanExecute_CommandGoToSales);

			// Fills CommandBindings and InputBindings. Because it replaces both collections,
			// calling it again would raise change notifications and drop any bindings a view had
			// added to the old instances.
			RegisterCommandBindings();
            Registration = new RegistrationVM();

        }

        /// <summary>
        /// Opens the schema editor on the first schema returned by colSCHA.GetcolSCHA. An empty
        /// collection ends with an informational message instead.
        /// </summary>
        private void CommandEditSCHA_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                colSCHA SCHAs = colSCHA.GetcolSCHA();
                if (SCHAs.Count == 0)
                {
                    Util.MessageBox("Não há informações de fatores para editar.", Util.App.Title,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                // Only index 0 is edited, even when several schemas exist.
                OpenScha(SCHAs[0]);
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        /// <summary>
        /// Enabled only for administrators. The identity must be a MyIdentity, otherwise the
        /// dereference after `as` throws.
        /// </summary>
        void CanExecute_CommandEditSCHA(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = (ApplicationContext.User.Identity as MyIdentity).User.IsAdmin;
        }


        /// <summary>
        /// Resets a schema's pending edits before handing it to a modal SCHAEditorVM. The
        /// ConcurrencyId is read first and written back after the cancels, so cancelling the edit
        /// levels cannot change the value the object carries into the editor.
        /// </summary>
        private void OpenScha(SCHA scha)
        {
            int ConcId = scha.ConcurrencyId;
            // Cancels one edit level per pass until EditLevel reaches 0. An object already at
            // level 0 is not cancelled at all.
            while (scha.EditLevel > 0)
                scha.CancelEdit();

            scha.ConcurrencyId = ConcId; //müssen nicht geändert werden!
            // Called last, after the ConcurrencyId reassignment, so that assignment is covered by
            // the clean mark.
            scha.MarkMeClean();

            SCHAEditorVM viewmodel = new SCHAEditorVM(scha);
            // The editor view model is put into edit mode before the dialog is raised, so the view
            // opens already editable.
            viewmodel.InEdition = true;
            GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(viewmodel,
                ModalityType.Modal, viewmodel.Caption, InteractionRequestType.GenericHostDialog, typeof(ClientPA.Views.SCHAEditor), null);
            base.GenericInteractionNotification.Raise(iargs);
        }

        private RelayCommand commandAbout;
        public RelayCommand CommandAbout
        {
            get { return commandAbout; }
        }

        private RelayCommand commandMoveDB;
        public RelayCommand CommandMoveDB
        {
            get { return commandMoveDB; }
        }

        void CanExecute_CommandRegistration(object sender, CanExecuteRoutedEventArgs args)
        {
            // Uses the three-argument CheckPermission form with PermissionTypes.Execute, unlike
            // the single-argument checks used by the report commands.
            args.CanExecute = SystemObject.CheckPermission("Registrar o sistema", "Registrar o sistema", PermissionTypes.Execute);
        }

        void CommandRegistration_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Relies on Registration having been set in the constructor. Any failure inside
                // Register is shown through the catch.
                Registration.Register();
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        public RoutedCommand CommandRegistration
        {
            get { return commandRegistration; }
        }

        public RoutedCommand CommandRestore
        {
            get { return commandRestore; }
        }
        void CommandRestore_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                Maintenance.DoRestore();
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }
        void CanExecute_CommandRestore(object sender, CanExecuteRoutedEventArgs args)
        {
			// Restore is limited to administrators, and so is Backup below. The direct cast throws
			// if the identity is not a MyIdentity.
			args.CanExecute = ((MyIdentity)ApplicationContext.User.Identity).User.IsAdmin;
        }

        public RoutedCommand CommandBackup
        {
            get { return commandBackup; }
        }

        public RoutedCommand CommandHelp
        {
            get { return commandHelp; }
        }

        void CommandBackup_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Delegates the whole backup to Maintenance.DoBackup. This handler adds only the
                // error reporting.
                Maintenance.DoBackup();
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }
        void CanExecute_CommandBackup(object sender, CanExecuteRoutedEventArgs args)
        {
			args.CanExecute = ((MyIdentity)ApplicationContext.User.Identity).User.IsAdmin;
        }


        /// <summary>
        /// Moves the database file to a folder the user picks and points the DBFilename setting at
        /// the new location. Cancelling the folder dialog, choosing the folder the file already
        /// lives in, or refusing to overwrite an existing file ends the command before anything is
        /// copied.
        /// </summary>
        void CommandMoveDB_Executed(object args)
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog diag = new System.Windows.Forms.FolderBrowserDialog();
                diag.Description = "Selecione uma pasta de destino para o banco de dados.";
                if (diag.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                string FilePath = diag.SelectedPath;
                // Ensures the folder ends with a backslash before the file name is appended.
                // "D:\Data" becomes "D:\Data\", while "D:\" is left as is.
                if (FilePath.Substring(FilePath.Length - 1, 1) != "\\")
                    FilePath += "\\";

                //source database file
                string SrcFilenamePath = (string)CustomSettings.GetPropertyValue(Overrides.DBFilename);
                // Keeps only the source's file name. Example: source "C:\Db\pa.mdb" moved to
                // "D:\Data\" gives "D:\Data\pa.mdb".
                string DstFilenamePath = FilePath + System.IO.Path.GetFileName(SrcFilenamePath);
                // This is plain string equality, so it matches only when both paths are spelled
                // identically, including letter case and drive form.
                if (DstFilenamePath == SrcFilenamePath)
                {
                    Util.MessageBox("Você esta tentando mover um arquivo para a mesma pasta em que ele já está. Esta operação não pode ser feita.", "",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                // The overwrite prompt defaults to No. Answering No returns before any file is
                // touched.
                if (System.IO.File.Exists(DstFilenamePath))
                    if (Util.MessageBox("O arquivo '" + DstFilenamePath + "' já existe na pasta de destino. Deseja sobregravá-lo?", Util.App.Title,
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.No)
                            return;

                using (WpfHourGlass h = new WpfHourGlass())
                {
                    //move the database file
                    System.IO.File.Copy(SrcFilenamePath, DstFilenamePath, true);
                    // The source is deleted only after the copy has returned, so a failed copy
                    // leaves the original in place. If the delete fails, the copy exists but the
                    // setting below still names the source.
                    System.IO.File.Delete(SrcFilenamePath);

                    //update the connection string in app.config
                    CustomSettings.SetPropertyValue(Overrides.DBFilename, DstFilenamePath);
                    // The setting is changed and saved only after both file operations succeed, so
                    // the configuration keeps pointing at a file that exists.
                    Util.App.SaveConfiguration();

                }
                 // The message shows the normalised folder, including the trailing backslash added
                 // above.
                 Util.MessageBox("O banco de dados foi movido para a pasta: '"
                     + FilePath + "'.", "",
                     MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        bool CanExecute_CommandMoveDB(object args)
        {
            // The move is limited to administrators, which matches the other maintenance commands.
            return ((MyIdentity)ApplicationContext.User.Identity).User.IsAdmin;
        }

        /// <summary>
        /// Pairs each RoutedCommand with its execute and can-execute handlers in a new
        /// CommandBindingCollection. It then builds the keyboard shortcuts. A RoutedCommand left
        /// out of this method would stay disabled in any view that uses these bindings.
        /// </summary>
        void RegisterCommandBindings()
        {
            // Assigning through the property raises change notification for the new collection
            // before it is filled. Bindings are added to that same instance afterwards.
            CommandBindings = new CommandBindingCollection();
            CommandBinding binding = new CommandBinding(CommandBackup, CommandBackup_Executed, CanExecute_CommandBackup);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandChangePassword, CommandChangePassword_Executed, CanExecute_CommandChangePassword);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandExit, CommandExit_Executed, CanExecute_CommandExit);
            CommandBindings.Add(binding);
            binding = new CommandBinding(CommandHelp, CommandHelp_Executed, CanExecute_CommandHelp);
            CommandBindings.Add(binding);
            binding = new CommandBinding(CommandRegistration, CommandRegistration_Executed, CanExecute_CommandRegistration);
            CommandBindings.Add(binding);
            binding = new CommandBinding(CommandRestore, CommandRestore_Executed, CanExecute_CommandRestore);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandImportUsers, CommandImportUsers_Executed, CanExecute_CommandImportUsers);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandUsers, CommandUsers_Executed, CanExecute_CommandUsers);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandEditSCHA, CommandEditSCHA_Executed, CanExecute_CommandEditSCHA);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandNewEVAL, CommandNewEVAL_Executed, CanExecute_CommandNewEVAL);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandApplyEvaluation, CommandApplyEvaluation_Executed, CanExecute_CommandApplyEvaluation);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandEvaluatedEvolutionChart, CommandEvaluatedEvolutionChart_Executed, CanExecute_CommandEvaluatedEvolutionChart);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandMediasReport, CommandMediasReport_Executed, CanExecute_CommandMediasReport);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandMediasChart, CommandMediasChart_Executed, CanExecute_CommandMediasChart);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandUsersXGroups, CommandUsersXGroups_Executed, CanExecute_CommandUsersXGroups);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandShowSCHAList, CommandShowSCHAList_Executed, CanExecute_CommandShowSCHAList);
            CommandBindings.Add(binding);
            binding = new CommandBinding(commandShowEvalList, CommandShowEvalList_Executed, CanExecute_CommandShowEvalList);
            CommandBindings.Add(binding);


            InputBindings = new InputBindingCollection();
            // Ctrl+L opens the schema list through the same RoutedCommand bound above, so the
            // shortcut obeys CanExecute_CommandShowSCHAList.
            InputBinding IBinding = new KeyBinding(commandShowSCHAList, new KeyGesture(Key.L, ModifierKeys.Control));
            InputBindings.Add(IBinding);
            // Uses the public CommandEditSCHA property, which returns the same instance as the
            // commandEditSCHA field bound above. Ctrl+S therefore reaches
            // CommandEditSCHA_Executed.
            IBinding = new KeyBinding(CommandEditSCHA, new KeyGesture(Key.S, ModifierKeys.Control));
            InputBindings.Add(IBinding);


        }

        private RelayCommand commandEvaluationReport;
        public RelayCommand CommandEvaluationReport
        {
            get { return commandEvaluationReport; }
        }

        /// <summary>
        /// Shows the discordance report of one chosen evaluation on screen. It follows the same
        /// load, choose and fetch path as the XML export, but it does not refuse empty Notas data
        /// before building the view model.
        /// </summary>
        void CommandEvaluationReport_Executed(object args)
        {
            try
            {
                EVALData[] Evals = null;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetMultiEvalInfo.Execute();
				}

				ChooseEVALVM vm = new ChooseEVALVM("", ChooseOpMode.Select, Evals.ToList());
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
                        ModalityType.Modal, Util.App.Title + " - Escolha a avaliação para o relatório", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
                base.GenericInteractionNotification.Raise(iargs);

                EVALData Eval = vm.Result;
                if (Eval == null)
                    return;

				DiscReportCRRPVM viewmodel;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					viewmodel = new DiscReportCRRPVM(cmdGetDiscRPData.Execute(Eval.Id).Eval); //Only one report
                }
				// The report view model is passed to a RepLib.Exhibitor instance instead of going
				// through GenericInteractionNotification.
				new RepLib.Exhibitor().Show(viewmodel);
			}
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

		private bool CanExecute_CommandEvaluationReport(object args)
		{
			return SystemObject.CheckPermission("Relatório geral de avaliação com orientações");
		}
		/// <summary>
		/// Reads the command's own CanExecute on every access. No change notification is raised for
		/// it here.
		/// </summary>
		public bool CanExecuteCommandEvaluationReport
		{
			get { return CommandEvaluationReport.CanExecute(null); }
		}



		/// <summary>
		/// The chart and averages commands are RoutedCommands, so they work only through the
		/// bindings made in RegisterCommandBindings.
		/// </summary>
		private RoutedCommand commandEvaluatedEvolutionChart = new RoutedCommand();
        private RoutedCommand commandMediasChart = new RoutedCommand();
        private RoutedCommand commandMediasReport = new RoutedCommand();

        public RoutedCommand CommandEvaluatedEvolutionChart
        {
            get { return commandEvaluatedEvolutionChart; }
        }

        public RoutedCommand CommandMediasChart
        {
            get { return commandMediasChart; }
        }

        public RoutedCommand CommandMediasReport
        {
            get { return commandMediasReport; }
        }

        /// <summary>
        /// Shows the averages chart for one chosen evaluation. After selection it fetches chart
        /// data by evaluation Id and sets an EvaluatedAVGChartVM as the DataContext of a new
        /// ReportVw.
        /// </summary>
        void CommandMediasChart_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
				EVALData[] Evals = null;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetMultiEvalInfo.Execute();
				}
				
                ChooseEVALVM vm = new ChooseEVALVM("", ChooseOpMode.Select, Evals.ToList());
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
                        ModalityType.Modal, Util.App.Title + " - Escolha a avaliação para o relatório", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
                base.GenericInteractionNotification.Raise(iargs);

                EVALData Eval = vm.Result;
                if (Eval == null)
                    return;

				EvaluatedAVGChartVM viewmodel;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					// The second argument is an empty string, the same form used by the averages
					// report and the pending tasks report.
					viewmodel = new EvaluatedAVGChartVM(cmdGetEvaluatedAVGChartData.Execute(Eval.Id, ""));
				}
				// The view is opened with Show() on a fresh instance, outside the
				// GenericInteractionNotification path used for dialogs.
				new ReportVw() { DataContext = viewmodel }.Show();
			}
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}

		}

		void CanExecute_CommandMediasChart(object sender, CanExecuteRoutedEventArgs args)
		{
			args.CanExecute = SystemObject.CheckPermission("Gráficos de médias em avaliação");
		}

		/// <summary>
		/// Shows a comparison chart across the evaluations picked in a MultiEvalSelectionVM dialog.
		/// It builds the selection view model inside the hourglass scope and ends without output
		/// when the dialog reports Canceled.
		/// </summary>
		void CommandEvaluatedEvolutionChart_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
				MultiEvalSelectionVM vm;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					vm = new MultiEvalSelectionVM();
				}
				GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
						ModalityType.Modal, Util.App.Title, InteractionRequestType.GenericHostDialog, typeof(Views.MultiEvalSelectionVw), null);
				base.GenericInteractionNotification.Raise(iargs);
				if (vm.Canceled)
					return;

				EvalComparisonChartVM viewmodel;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					// Takes SourceCollection, the list under the view, so any sort or filter
					// applied to SelectedEvals does not change the array. The cast requires that
					// list to be a List<EVALData>, otherwise ToArray is called on null and throws.
					viewmodel = new EvalComparisonChartVM(cmdGetEvalComparisonChartData.Execute("", "", (vm.SelectedEvals.SourceCollection as List<EVALData>).ToArray()));
				}
				new ReportVw() { DataContext = viewmodel }.Show();
			}
			catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

		void CanExecute_CommandEvaluatedEvolutionChart(object sender, CanExecuteRoutedEventArgs args)
		{
			args.CanExecute = SystemObject.CheckPermission("Gráficos de evolução de notas de avaliados");
		}

		/// <summary>
		/// Averages report counterpart of CommandMediasChart_Executed. It uses the same chooser and
		/// Id, with EvaluatedAVGReportVM in place of the chart view model.
		/// </summary>
		void CommandMediasReport_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
				EVALData[] Evals = null;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetMultiEvalInfo.Execute();
				}

                ChooseEVALVM vm = new ChooseEVALVM("", ChooseOpMode.Select, Evals.ToList());
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
                        ModalityType.Modal, Util.App.Title + " - Escolha a avaliação para o relatório", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
                base.GenericInteractionNotification.Raise(iargs);

                EVALData Eval = vm.Result;
                if (Eval == null)
                    return;

				EvaluatedAVGReportVM viewmodel;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					viewmodel = new EvaluatedAVGReportVM(cmdGetEvaluatedAVGRPData.Execute(Eval.Id, ""));
				}
				new ReportVw() { DataContext = viewmodel }.Show();
			}
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}

		}

		void CanExecute_CommandMediasReport(object sender, CanExecuteRoutedEventArgs args)
		{
			args.CanExecute = SystemObject.CheckPermission("Relatório de médias em avaliação");
		}

		/// <summary>
		/// Opens the PDF manual from the Manuais subfolder of the application data folder. If the
		/// file is missing, it shows a message telling the user to reinstall.
		/// </summary>
		void CommandHelp_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Concatenates the separators explicitly. An ApplicationFolderPath of
                // "C:\Data\App" gives "C:\Data\App\Manuais\" followed by the file name, so that
                // path must not end with a backslash or the result contains a doubled one.
                string FilenamePath = Util.App.CommonAppData.ApplicationFolderPath + @"\Manuais" + @"\" + "LorsavanEvaluator.pdf"; 
                // UseShellExecute = true lets the operating system open the PDF with its
                // associated program. A document cannot be started as a process without the shell.
                if(System.IO.File.Exists(FilenamePath))
                    Process.Start(new ProcessStartInfo(FilenamePath) { UseShellExecute = true });
                else
                    Util.MessageBox("Erro: não foi possível encontrar o arquivo de ajuda. Reinstale o programa para que ele seja recriado.", 
                        Util.App.Title,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        void CanExecute_CommandHelp(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }


        /// <summary>
        /// Opens the schema list in a modal dialog with a fresh SCHAListVM each time, so no list
        /// state survives between openings.
        /// </summary>
        void CommandShowSCHAList_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(new SCHAListVM(),
                    ModalityType.Modal, Util.App.Title + " - Esquemas de avaliação", InteractionRequestType.GenericHostDialog, typeof(Views.SCHAListVw), null);
                base.GenericInteractionNotification.Raise(iargs);
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        void CanExecute_CommandShowSCHAList(object sender, CanExecuteRoutedEventArgs args)
        {
            // Enabled if any one of six permissions is granted. The || chain stops at the first
            // check that returns true.
            args.CanExecute = SystemObject.CheckPermission("Esquema de avaliação", "", PermissionTypes.Read | PermissionTypes.Update | PermissionTypes.Delete)
                || SystemObject.CheckPermission("Exportar esquema", "Exportar esquema", PermissionTypes.Execute)
                || SystemObject.CheckPermission("Importar esquema", "Importar esquema", PermissionTypes.Execute)
                || SystemObject.CheckPermission("Editar esquemas próprios", "Editar esquemas próprios", PermissionTypes.Execute)
                || SystemObject.CheckPermission("Excluir esquemas próprios", "Excluir esquemas próprios", PermissionTypes.Execute)
                || SystemObject.CheckPermission("Registrar esquema", "Registrar esquema", PermissionTypes.Execute);
        }

        void CommandShowEvalList_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Opens the evaluation list with a new EvalListVM on every call.
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(new EvalListVM(),
                    ModalityType.Modal, Util.App.Title + " - Avaliações", InteractionRequestType.GenericHostDialog, typeof(Views.EVALListVw), null);
                base.GenericInteractionNotification.Raise(iargs);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        void CanExecute_CommandShowEvalList(object sender, CanExecuteRoutedEventArgs args)
        {
            // Grants access on a single resource name with Read, Update and Delete combined into
            // one flag value.
            args.CanExecute = SystemObject.CheckPermission("Processo de avaliação", "", PermissionTypes.Read | PermissionTypes.Update | PermissionTypes.Delete);
        }


        RoutedCommand commandImportUsers = new RoutedCommand();
        public RoutedCommand CommandImportUsers
        {
            get { return commandImportUsers; }
        }

        /// <summary>
        /// Imports users from a text file through the DataImporter wizard. The descriptors built
        /// here define which target fields each file column can be mapped to, and UsersImporter
        /// receives the mapped data.
        /// </summary>
        void CommandImportUsers_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                string[] diag;
                // A false return means the dialog was cancelled. Multiselect is passed as false,
                // so only diag[0] is used.
                if (!Util.ShowOpenFileDialog("Informe o arquivo dos dados a importar", "Arquivos de texto(*.txt)|*.txt", out diag, ".txt", false, ""))
                    return;

                List<DataImportInfo> Fields = new List<DataImportInfo>();
                DataImportInfo fi = new DataImportInfo();
                fi.TargetFieldname = "Name";
                fi.DisplayTargetFieldname = "Nome";
                fi.DataType = typeof(string);
                // Name is mandatory and may repeat across rows.
                fi.AllowDuplicatedValues = true;
                fi.Mandatory = true;
                Fields.Add(fi);

                fi = new DataImportInfo();
                fi.TargetFieldname = "LoginId";
                fi.DisplayTargetFieldname = "Id. login";
                fi.DataType = typeof(string);
                // LoginId and CustomerCode are both mandatory and must be unique across the
                // imported rows.
                fi.AllowDuplicatedValues = false;
                fi.Mandatory = true;
                Fields.Add(fi);

                fi = new DataImportInfo();
                fi.TargetFieldname = "CustomerCode";
                fi.DisplayTargetFieldname = "Código na empresa";
                fi.DataType = typeof(string);
                fi.AllowDuplicatedValues = false;
                fi.Mandatory = true;
                Fields.Add(fi);

                // A fourth choice with an empty target name and IsNullColumn set, shown under its
                // own display label.
                fi = new DataImportInfo();
                fi.TargetFieldname = "";
                fi.DisplayTargetFieldname = "Nenhum campo";
                fi.DataType = typeof(string);
                fi.IsNullColumn = true;
                Fields.Add(fi);


                MineRex.DataImporter.DataImporter wiz = new MineRex.DataImporter.DataImporter("Assitente de importação de dados", diag[0], Fields.ToArray(), new UsersImporter());
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(wiz,
                    ModalityType.Modal, wiz.Caption, InteractionRequestType.GenericHostDialog, typeof(MineRex.DataImporter.DataImporterView), null);
                base.GenericInteractionNotification.Raise(iargs);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        void CanExecute_CommandImportUsers(object sender, CanExecuteRoutedEventArgs args)
        {
			// Importing users is limited to administrators, as are the user and group editors
			// below.
			args.CanExecute = (ApplicationContext.User.Identity as MyIdentity).User.IsAdmin;
        }

        RoutedCommand commandChangePassword = new RoutedCommand();
        public RoutedCommand CommandChangePassword
        {
            get { return commandChangePassword; }
        }

        /// <summary>
        /// Opens the password dialog for the logged-in user's own User object. Its pending edits
        /// are cancelled first, so the dialog starts from the object's last committed state.
        /// </summary>
        void CommandChangePassword_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                User u = ((MyIdentity)ApplicationContext.User.Identity).User;
                UserPasswordVM vm = new UserPasswordVM(true);
                // A do-while loop, so CancelEdit runs at least once even when EditLevel is already
                // 0, unlike the while loop in OpenScha.
                do { u.CancelEdit();  } while (u.EditLevel > 0);

                // The model is assigned only after the edit levels have been unwound, so the
                // dialog binds to the reset object.
                vm.Model = u;
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
                    ModalityType.Modal, vm.Caption, InteractionRequestType.GenericHostDialog, typeof(ClientPA.Views.UserPasswordVw), null);
                base.GenericInteractionNotification.Raise(iargs);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        void CanExecute_CommandChangePassword(object sender, CanExecuteRoutedEventArgs args)
        {
            // Every logged-in user may change their own password.
            args.CanExecute = true;
        }

        RoutedCommand commandUsersXGroups = new RoutedCommand();
        public RoutedCommand CommandUsersXGroups
        {
            get { return commandUsersXGroups; }
        }

        void CommandUsersXGroups_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Each call creates a new UsersXGroupsVM, and the dialog is modal.
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(new UsersXGroupsVM(),
                   ModalityType.Modal, Util.App.Title + " - Grupos de usuários x usuários", InteractionRequestType.GenericHostDialog, typeof(Views.UsersXGroupsVw), null);
                base.GenericInteractionNotification.Raise(iargs);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        void CanExecute_CommandUsersXGroups(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = (ApplicationContext.User.Identity as MyIdentity).User.IsAdmin;
        }


        RoutedCommand commandUsers = new RoutedCommand();
        public RoutedCommand CommandUsers
        {
            get { return commandUsers; }
        }

        void CommandUsers_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Each call creates a new UsersEditorVM, and the dialog is modal.
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(new UsersEditorVM(),
                   ModalityType.Modal, Util.App.Title + " - Usuários e unidades administrativas", InteractionRequestType.GenericHostDialog, typeof(Views.UserLstVw), null);
                base.GenericInteractionNotification.Raise(iargs);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        void CanExecute_CommandUsers(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = (ApplicationContext.User.Identity as MyIdentity).User.IsAdmin;
        }


        private RoutedCommand commandShowSCHAList = new RoutedCommand();
        private RoutedCommand commandShowEvalList = new RoutedCommand();

        private RoutedCommand commandApplyEvaluation = new RoutedCommand();
        private RoutedCommand commandNewEVAL = new RoutedCommand();
		private RoutedCommand commandEditSCHA = new RoutedCommand();

        public RoutedCommand CommandShowSCHAList
        {
            get { return commandShowSCHAList; }
        }

        public RoutedCommand CommandShowEvalList
        {
            get { return commandShowEvalList; }
        }

        public RoutedCommand CommandApplyEvaluation
        {
            get { return commandApplyEvaluation; }
        }

        public RoutedCommand CommandNewEVAL
        {
            get { return commandNewEVAL; }
        }

        public RoutedCommand CommandEditSCHA
        {
            get { return commandEditSCHA; }
        }

		void CanExecute_CommandApplyEvaluation(object sender, CanExecuteRoutedEventArgs args)
        {
            // Always enabled. Whether the user can actually apply notes is decided inside the
            // handler by the evaluations returned for that user.
            args.CanExecute = true;
        }

        /// <summary>
        /// Lets the current user apply notes in one evaluation. It lists the evaluations for the
        /// user's Id, explains the participation rules when that list is null or empty, and
        /// otherwise opens ApplyEVALVw on the full evaluation loaded for the chosen entry.
        /// </summary>
        void CommandApplyEvaluation_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                MyIdentity ident = ApplicationContext.User.Identity as MyIdentity;
                EVALData[] Evals = null;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetEvaluationsForUser.Execute(ident.User.Id);
					if (Evals == null || Evals.Length == 0)
					{
						Util.MessageBox("Você está logado com o usuário '" + ident.User.LoginId + "' e este usuário não tem nenhuma participação como avaliador ou como avaliado com permissão para " +
								"se autoavaliar em algum processo de avaliação liberado." + Environment.NewLine + Environment.NewLine + "Para aplicar notas em um processo de avaliação, " +
								"o processo deverá estar liberado para avaliações e você precisará estar incluído em ao menos um grupo de avaliação do processo com um dos papéis acima.", Util.App.Title,
							MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
						// Returning inside the using block still disposes the hourglass object
						// before the method exits.
						return;
					}
				}
				ChooseEVALVM vm = new ChooseEVALVM("Escolha uma avaliação da lista", ChooseOpMode.Select, Evals.ToList());
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
                    ModalityType.Modal, vm.Caption, InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
                base.GenericInteractionNotification.Raise(iargs);

                if (vm.Result != null)
                {
                    ApplyEVALVM avm;
                    using (WpfHourGlass h = new WpfHourGlass())
                    {
                        // The chooser works on light EVALData rows. The full EVAL is loaded by Id
                        // only after a selection, inside the hourglass scope.
                        avm = new ApplyEVALVM(EVAL.GetEval(vm.Result.Id));
                    }
                    GenericInteractionRequestEventArgs iargs2 = new GenericInteractionRequestEventArgs(avm,
                        ModalityType.Modal, Util.App.Title + " - Avaliação", InteractionRequestType.GenericHostDialog, typeof(Views.ApplyEVALVw), null);
                    base.GenericInteractionNotification.Raise(iargs2);
                }

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }



        /// <summary>
        /// Opens the company information editor. When the stored record has a null or empty
        /// Company, a new CompanyInfo replaces it, so the dialog starts from a fresh object instead
        /// of the loaded one.
        /// </summary>
        private void CommandCompanyInfo_Executed(object args)
        {
            try
            {
                CompanyInfo info = CompanyInfo.GetCompanyInfo();
                if(string.IsNullOrEmpty(info.Company))
                    info = CompanyInfo.NewCompanyInfo();

                CompanyInfoVM vm = new CompanyInfoVM(info);
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
                    ModalityType.Modal, Util.App.Title + " - Informações da empresa", InteractionRequestType.GenericHostDialog, typeof(Views.CompanyInfoVw), null);
                base.GenericInteractionNotification.Raise(iargs);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        private bool CanExecute_CommandCompanyInfo(object args)
        {
            // Requires Read and Update, combined into one flag value, on the company information
            // resource.
            return SystemObject.CheckPermission("Informações da empresa", "", PermissionTypes.Read|PermissionTypes.Update);
        }


        /// <summary>
        /// Starts a new evaluation from the first schema in the list. When the list is null or
        /// empty, the command ends without a message and no editor is opened.
        /// </summary>
        void CommandNewEVAL_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                colSCHA SCHAList;
				using (WpfHourGlass h = new WpfHourGlass())
				{
                    SCHAList = colSCHA.GetcolSCHA();  //Load SCHAs list in EVAL schedule
				}
                if (SCHAList != null && SCHAList.Count > 0)
                {
                    // Count > 0 was checked just above, so FirstOrDefault cannot return null here.
                    SCHA schedule = (from i in SCHAList select i).FirstOrDefault();
					NewEvaluation(schedule.Id);
				}

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

		/// <summary>
		/// Builds a new EVAL around a full copy of the schema and opens it in a modal EVALEditorVM.
		/// It has no error handling of its own, so exceptions reach the catch in
		/// CommandNewEVAL_Executed.
		/// </summary>
		private void NewEvaluation(string SchaId)
		{
			//embed the SCHA into the EVAL.SCHA object
			SCHAData data = cmdGetFullSCHAForEVAL.Execute(SchaId); //Load full SCHA: Groups, Factors & Subfactors scales 
			// The second argument to NewSCHA is false. The schema built from data becomes the
			// evaluation's own schema object.
			ISchema schema = BusinessPA.BusObjects.SCHA.NewSCHA(data, false);
			EVAL Eval = EVAL.NewEVAL();
			Eval.Schema = schema; //The SCHA is added in the EVAL

			// The raw SCHAData is kept next to the schema object, and SCHAId is taken from the new
			// schema rather than from the SchaId argument.
			Eval.SchemaData = data;
			Eval.SCHAId = schema.Id;

			EVALEditorVM Evalvm = new EVALEditorVM(Eval);
			Evalvm.InEdition = true; //edition is always possible for community evaluations
			GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(Evalvm,
				ModalityType.Modal, Util.App.Title + " - Nova avaliação", InteractionRequestType.GenericHostDialog, typeof(EVALEditor), null);
			base.GenericInteractionNotification.Raise(iargs);
		}

		void CanExecute_CommandNewEVAL(object sender, CanExecuteRoutedEventArgs args)
        {
            // Single-argument permission check on the evaluation process resource.
            args.CanExecute = SystemObject.CheckPermission("Processo de avaliação");
        }



		/// <summary>
		/// Shows the About dialog with the product name plus a version string, a short description,
		/// the registration name, a logo from the ClientPA resources, and developer details.
		/// </summary>
		private void CommandAbout_Executed(object args)
        {
            try
            {
                Version v = Assembly.GetCallingAssembly().GetName().Version;
                string Version = v.Major.ToString() + "." + v.MajorRevision.ToString() + "." +  v.Minor.ToString();
                // Requires Util.App.Registration to be a Registration. With any other type, the
                // `as` cast yields null and reading RegistrationName throws.
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(new MineRex.ViewModels.frmAboutVM("Lorsavan Evaluator - Avaliação de Desempenho " + Version,
                    "Programa para autoria de processos de avaliação de desempenho.",
                    (Util.App.Registration as Registration).RegistrationName, "", "http://www.vendor.example")
                {
                    Image = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ClientPA;component/Images/nlogo64.png")),
                    Developer = "Exemplo Software ME"
                }, ModalityType.Modal, Util.App.Title, InteractionRequestType.GenericHostDialog, typeof(MineRex.Views.frmAbout), null);

                base.GenericInteractionNotification.Raise(iargs);
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

		private bool CanExecute_CommandAbout(object args)
		{
			return true;
		}


		/// <summary>
		/// Opens the database access settings. Afterwards it checks them with VerifyDBConfigs, and
		/// when they are insufficient it shows a message and closes the application.
		/// </summary>
		private void CommandServerConfig_Executed(object args)
		{
			try
			{
				GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(new ServerCfgVM(),
					ModalityType.Modal, Util.App.Title + " - Configurações de acesso ao banco de dados", InteractionRequestType.GenericHostDialog, typeof(Views.ServerCfgVw), null);
				base.GenericInteractionNotification.Raise(iargs);

				// The check runs however the dialog was closed, so cancelling with incomplete
				// settings also leads to the close.
				if (!Util.App.VerifyDBConfigs())
				{
					Util.MessageBox("Não há dados suficientes para conectar o banco de dados e a aplicação será encerrada.", "",
						MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
					Util.App.Close();
				}
			}
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}
		}


		private bool CanExecute_CommandServerConfig(object args)
		{
			// Server settings are limited to administrators.
			return (ApplicationContext.User.Identity as MyIdentity).User.IsAdmin;
		}



		/// <summary>
		/// Saves the participants' e-mail list for one chosen evaluation by calling the static
		/// EVALEditorVM.SalvarEmailsDeParticipantes with its Id. Closing the chooser without a
		/// selection does nothing.
		/// </summary>
		void CommandListaEmails_Executed(object args)
        {
            try
            {
				EVALData[] Evals = null;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetMultiEvalInfo.Execute();
				}

				ChooseEVALVM vm = new ChooseEVALVM("", ChooseOpMode.Select, Evals.ToList());
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
                        ModalityType.Modal, Util.App.Title + " - Escolha a avaliação para o relatório", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
                base.GenericInteractionNotification.Raise(iargs);

                if (vm.Result == null)
                    return;

                EVALEditorVM.SalvarEmailsDeParticipantes(vm.Result.Id);
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

		private bool CanExecute_CommandListaEmails(object args)
		{
			return SystemObject.CheckPermission("Lista de e-mails de participantes em avaliação");
		}


		/// <summary>
		/// Opens a fixed web page through the shell. Failures such as having no default handler for
		/// the address are reported through the catch.
		/// </summary>
		void CommandVideos_Executed(object args)
        {
            try
            {
                Process.Start(new ProcessStartInfo("http://www.vendor.example/evaluator/videos.shtml") { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        bool CanExecute_CommandVideos(object args)
        {
			return true;
        }


        /// <summary>
        /// Shows a modal RegInfoVM with a header, an explanatory message and the registration page
        /// address as hyperlink text.
        /// </summary>
        void CommandGoToSales_Executed(object args)
        {
            try
            {
                GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(new MineRex.ViewModels.RegInfoVM()
                {
                    Header = "Como registrar o Lorsavan Evaluator Avaliação de Desempenho",
                    Message = "Para fazer seu registro, clique no botão abaixo para ser remetido à página de registro no site" +
                    " ou copie e cole o endereço da página na barra de endereço do seu navegador.",
                    HyperLinkText = "http://www.vendor.example/evaluator/vendas.shtml"

                }, ModalityType.Modal, Util.App.Title, InteractionRequestType.GenericHostDialog, typeof(MineRex.Views.RegInfoVw), null);

                base.GenericInteractionNotification.Raise(iargs);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }
        bool CanExecute_CommandGoToSales(object args)
        {
            return true;
        }


        /// <summary>
        /// Copies the data to a PostgreSQL server whose address the user enters. A null or
        /// cancelled dialog, or a blank address, database, port or user id, ends the command before
        /// any connection is attempted.
        /// </summary>
        void CommandExportFromAccessToPostgreSQL_Executed(object args)
        {
            try
            {
                PostgreSrvAddressVM vm = PostgreSrvAddressVM.Show();
                if (vm == null || vm.Canceled)
                    return;

                // The password is not among the required fields, so a blank password passes this
                // check.
                if (Util.IsNullOrBlank(vm.ServerAddress) || Util.IsNullOrBlank(vm.ServerDatabaseName) || Util.IsNullOrBlank(vm.Port) || Util.IsNullOrBlank(vm.UserId))
                {
                    Util.MessageBox("Dados insuficientes para a conexão ao servidor PostgreSQL.", "", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                // Inserts the entered values as they are. Example: server "db1", database "pa",
                // user "u", password "p", port "5432" give "Server=db1;Database=pa;User
                // Id=u;Password=p;Port=5432; Pooling=false".
                string conStrg = string.Format(@"Server={0};Database={1};User Id={2};Password={3};Port={4}; Pooling=false",
                                vm.ServerAddress, vm.ServerDatabaseName, vm.UserId, vm.Password, vm.Port);


                using (WpfHourGlass h = new WpfHourGlass())
                {
                    // The whole export runs inside one call. The success message below is reached
                    // only if it returns without throwing.
                    cmdExportFromAccessToPostgreSQL.Execute(conStrg);
                }

                Util.MessageBox("Dados exportados com sucesso!", "", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);

            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        bool CanExecute_CommandExportFromAccessToPostgreSQL(object args)
        {
            // The export is limited to administrators, matching the visibility rule of
            // AccessMenusVisibility.
            return ((MyIdentity)ApplicationContext.User.Identity).User.IsAdmin;
        }


		RoutedCommand commandExit = new RoutedCommand();
        public RoutedCommand CommandExit
        {
            get { return commandExit; }
        }

		/// <summary>
		/// Shows the evaluators' discordance report for one chosen evaluation, using
		/// EvaluatorsDiscReportVM in a new ReportVw. Closing the chooser without a selection
		/// returns without output.
		/// </summary>
		void CommandEvaluatorsDiscordanceReport_Executed(object args)
		{
			try
			{
				EVALData[] Evals;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetMultiEvalInfo.Execute();
				}

				ChooseEVALVM vm = new ChooseEVALVM("", ChooseOpMode.Select, Evals.ToList());
				GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
						ModalityType.Modal, Util.App.Title + " - Escolha a avaliação para o relatório", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
				base.GenericInteractionNotification.Raise(iargs);

				EVALData Eval = vm.Result;
				if (Eval == null)
					return;

				EvaluatorsDiscReportVM viewmodel;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					viewmodel = new EvaluatorsDiscReportVM(cmdGetEvaluatorsDiscRPData.Execute(Eval.Id));
				}
                new ReportVw() { DataContext = viewmodel }.Show();

			}
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}

		}

		private bool CanExecute_CommandEvaluatorsDiscordanceReport(object args)
		{
			return SystemObject.CheckPermission("Discrepâncias entre avaliadores principais e auxiliares");
		}

		/// <summary>
		/// Shows the general notes report for one chosen evaluation through RepLib.Exhibitor. It
		/// loads the same data as CommandExportGerEvaluationNTReportData_Executed but displays it
		/// instead of writing XML.
		/// </summary>
		void CommandGerEvaluationNotesReport_Executed(object args)
		{
			try
			{
				EVALData[] Evals = null;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetEvaluationsForEvaluatorReport.Execute("");
				}
				// Only Length is tested here, so this path expects a non-null array from the
				// query.
				if (Evals.Length == 0)
				{
					Util.MessageBox("Não há avaliação para a geração do relatório.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
					return;
				}

				ChooseEVALVM vm = null;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					vm = new ChooseEVALVM("", ChooseOpMode.Select, Evals.ToList());
				}
				GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
						ModalityType.Modal, "Escolha a avaliação para o relatório.", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
				base.GenericInteractionNotification.Raise(iargs);
				NotesReportCRVM viewmodel;

				if (vm.Result != null)
				{
					using (WpfHourGlass h = new WpfHourGlass())
					{
						// The empty-string second argument requests the general data, matching the
						// export variant.
						viewmodel = new NotesReportCRVM(cmdGetNotesRPData.Execute(vm.Result.Id, ""));
					}
                    new RepLib.Exhibitor().Show(viewmodel);
				}
			}
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}

		}

		private bool CanExecute_CommandGerEvaluationNotesReport(object args)
		{
			return SystemObject.CheckPermission("Relatório geral de notas em avaliação");
		}





		private bool CanExecute_CommandEvaluationNotesReport(object args)
		{
			// Always enabled. The data is restricted instead by passing the current user's Id to
			// both queries in the handler.
			return true;
		}

		/// <summary>
		/// Shows the notes report restricted to the current user. Both the evaluation list and the
		/// report data are queried with the user's Id, and the list is sorted before it reaches the
		/// chooser.
		/// </summary>
		void CommandEvaluationNotesReport_Executed(object args)
		{
			try
			{

				EVALData[] Evals = null;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetEvaluationsForEvaluatorReport.Execute((ApplicationContext.User.Identity as MyIdentity).User.Id);
				}
                if (Evals.Length == 0)
                {
                    // Shown when the user-filtered query returns an empty array. The command then
                    // ends.
                    Util.MessageBox("Não há nenhuma avaliação com este relatório liberado para ser emitido ou não há nota dada por este usuário em nenhuma avaliação.", Util.App.Title,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                // Orders the evaluations by Title in ascending order with the default string
                // comparison, so the chooser lists them alphabetically.
                Evals = (from i in Evals orderby ((EVALData)i).Title select i).ToArray();
				ChooseEVALVM vm = new ChooseEVALVM("", ChooseOpMode.Select, Evals.ToList());

				GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
						ModalityType.Modal, "Escolha a avaliação para o relatório.", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
				base.GenericInteractionNotification.Raise(iargs);

				NotesReportCRVM viewmodel;
				if (vm.Result != null)
				{
					using (WpfHourGlass h = new WpfHourGlass())
					{
						viewmodel = new NotesReportCRVM(cmdGetNotesRPData.Execute(vm.Result.Id, (ApplicationContext.User.Identity as MyIdentity).User.Id));
					}
                    new RepLib.Exhibitor().Show(viewmodel);
				}
			}
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}

		}

		void CommandExit_Executed(object sender, ExecutedRoutedEventArgs args)
        {
            try
            {
                // Closes the main window. The command is always enabled.
                Util.App.MainWindow.Close();
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        void CanExecute_CommandExit(object sender, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }

		/// <summary>
		/// Shows the pending tasks report for one chosen evaluation, using WarningsReportVM in a
		/// new ReportVw. Closing the chooser without a selection returns without output.
		/// </summary>
		void CommandPendingTasksReport_Executed(object args)
		{
			try
			{
				EVALData[] Evals;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					Evals = cmdGetMultiEvalInfo.Execute();
				}

				ChooseEVALVM vm = new ChooseEVALVM("", ChooseOpMode.Select, Evals.ToList());
				GenericInteractionRequestEventArgs iargs = new GenericInteractionRequestEventArgs(vm,
						ModalityType.Modal, Util.App.Title + " - Escolha a avaliação para o relatório", InteractionRequestType.GenericHostDialog, typeof(Views.ChooseEval), null);
				base.GenericInteractionNotification.Raise(iargs);

				EVALData Eval = vm.Result;
				if (Eval == null)
					return;

				WarningsReportVM viewmodel;
				using (WpfHourGlass h = new WpfHourGlass())
				{
					// Called with the evaluation Id and an empty string, the same argument form as
					// the averages queries.
					viewmodel = new WarningsReportVM(cmdGetWarningsRPData.Execute(Eval.Id, ""));
				}
                new ReportVw() { DataContext = viewmodel }.Show();

			}
			catch (Exception e)
			{
				Util.ShowEventHandlerError(e);
			}

		}

		private bool CanExecute_CommandPendingTasksReport(object args)
		{
			// Single-argument permission check on the pending tasks report resource.
			return SystemObject.CheckPermission("Relatório de tarefas pendentes em avaliação");
		}


	}
}

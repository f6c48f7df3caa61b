/*
 * Edits one NonUserParticipant model for the parent EVALGroupsEditorVM and keeps the parent's
 * NonUsers list in step after each save. The constructor builds the commands for new, save,
 * cancel, load image and remove image, which the view binds. Each command handler catches its own
 * exceptions and shows them through Util.ShowEventHandlerError. The Closing flag links the
 * commands: Save sets it when the user declines to create another item, CommandSave_Executed then
 * runs CommandCancel instead of CommandNew, and CommandCancel clears it in its finally block. A
 * non-null Error after a save counts as failure and stops the close or the switch to a new object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using MineRex.ViewModels;
using MineRex.Commands;
using BusinessPA.BusObjects;
using ClientPA.Views;
using MineRex;
using Csla;
using Csla.Core;
using Csla.Wpf.CommandSupport;
using BusinessPA;

namespace ClientPA.ViewModels
{
	public class NonUserParticipantVM : MyCSLAViewModel<NonUserParticipant>
    {		
		/// <summary>
		/// Set during a save-and-close sequence. Save reads it to pick its success message, and
		/// CommandSave_Executed reads it to choose between closing and starting a new item.
		/// </summary>
		private bool m_Closing;							
						
		/// <summary>
		/// The commands are excluded from serialization and are created only in the constructor.
		/// </summary>
		[NonSerialized]
		private RelayCommand commandNew;
		[NonSerialized]
		private RelayCommand commandRemoveImage;
		[NonSerialized]					
		private RelayCommand commandLoadImage;			
		[NonSerialized]				
		private RelayCommand commandCancel;
		[NonSerialized]				
		private RelayCommand commandSave;
		
		private EVALGroupsEditorVM m_Parent;

		public NonUserParticipantVM(
			BusinessPA.BusObjects.NonUserParticipant model, 
			EVALGroupsEditorVM parent
			)
		{				
			this.Parent = parent;
			this.Model = model;				
			//Instancia os comandos
		    commandSave = new RelayCommand(CommandSave_Executed, CanExecute_CommandSave);
			commandCancel = new RelayCommand(CommandCancel_Executed, CanExecute_CommandCancel);
			commandLoadImage = new RelayCommand(CommandLoadImage_Executed, CanExecute_CommandLoadImage);					
			commandRemoveImage = new RelayCommand(CommandRemoveImage_Executed, CanExecute_CommandRemoveImage);							
        	commandNew = new RelayCommand(CommandNew_Executed, CanExecute_CommandNew);			           	        
			
            // Errors reported through ErrorOccurred go to the same error display that the command
            // handlers use.
            this.ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);
		}

		#region Public Props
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

		public RelayCommand CommandNew
		{
			get { return commandNew; }
		}

		public RelayCommand CommandRemoveImage
		{
			get { return commandRemoveImage; }
		}						

		public RelayCommand CommandLoadImage
		{
			get { return commandLoadImage; }
		}
		
		public RelayCommand CommandCancel
		{
			get { return commandCancel; }
		}
		
		public RelayCommand CommandSave
		{
			get { return commandSave; }
		}

		/// <summary>
		/// Also used to reach the NonUsers collection that Save updates, and, through
		/// Parent.Parent, the window update lock that CommandCancel releases.
		/// </summary>
		public EVALGroupsEditorVM Parent
		{
			get { return m_Parent;}
			set 
			{
				if (m_Parent == value)
				{
					return;
				}
				m_Parent = value;
				OnPropertyChanged("Parent");
			}
		}
		#endregion

		#region EventHandler

		private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
		{
			Util.ShowEventHandlerError(e.Error);
		}
		#endregion

		#region Commandos

		#region CommandNew

		private void CommandNew_Executed(object args)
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

		private bool CanExecute_CommandNew(object args)
		{									
			return true;
		}

		/// <summary>
		/// When the model is dirty, Yes saves first and stops if Error is set, No discards the
		/// edits by replacing the model, and Cancel keeps the current object. Invalid data on Yes
		/// throws InfoException, which CommandNew_Executed shows to the user.
		/// </summary>
		private void TrataNovo()
		{
			if (Model.IsDirty)
			{
				MessageBoxResult messageBoxResult = Util.MessageBox(
					"Algumas informações foram alteradas neste formulário." +
					Environment.NewLine + "Deseja salvar estas alterações antes de fechar?",
					Util.App.Title,
					MessageBoxButton.YesNoCancel,
					MessageBoxImage.Question,
					MessageBoxResult.Yes);
				if (messageBoxResult == MessageBoxResult.Yes)
				{
					if (Model.IsValid)
					{
						Save(false);
						if (Error != null)
						{
							return;
						}
					}
					else
					{
						throw new InfoException("Há erros neste formulário. Corrija-os antes de salvá-lo.");
					}
				}
				else if (messageBoxResult == MessageBoxResult.Cancel)
				{
					return;
				}
			}
			//Instancia novo objeto
			var tmpModel = BusinessPA.BusObjects.NonUserParticipant.NewNonUserParticipant(Model.EvalId);
			Model = tmpModel;
		}

		#endregion

		#region CommandLoadImage

		private void CommandLoadImage_Executed(object args)
		{
			try
			{
				string[] fileArray;
				if (Util.ShowOpenFileDialog("Informe o arquivo da imagem", "Arquivos de imagem(*.BMP;*.JPG;*.GIF;*.PNG;*.TIFF)|*.BMP;*.JPG;*.GIF;*.PNG;*.TIFF|Todos os arquivos (*.*)|*.*",
					out fileArray))
				{
					// The dialog may return several paths; only the first is read, and its bytes
					// replace any existing image.
					var filename = fileArray[0];

					Model.ImageBytes = Util.GetFileBytes(filename);					
				}
			}
			catch (Exception ex)
			{
				Util.ShowEventHandlerError(ex);
			}
		}

		private bool CanExecute_CommandLoadImage(object args)
		{
			return true;
		}

		#endregion

		#region CommandRemoveImage

		private void CommandRemoveImage_Executed(object args)
		{
			try
			{
				// Both the raw bytes and Image are cleared. CanExecute_CommandRemoveImage tests
				// only ImageBytes, so the command is disabled once this runs.
				Model.ImageBytes = null;
				Model.Image = null;
			}
			catch (Exception ex)
			{
				Util.ShowEventHandlerError(ex);
			}
		}

		private bool CanExecute_CommandRemoveImage(object args)
		{
			return (Model.ImageBytes != null);
		}

		#endregion

		#region CommandCancel

		private void CommandCancel_Executed(object args)
		{
			// args is a CancelEventArgs when the command runs from the window's closing event and
			// null when it runs from a button or from CommandSave_Executed. Setting e.Cancel keeps
			// the window open.
			CancelEventArgs e = args as CancelEventArgs;
			try
			{
				if (Model.IsDirty)
				{
					MessageBoxResult messageBoxResult = Util.MessageBox(
						"Algumas informações foram alteradas neste formulário." + 
						Environment.NewLine + "Deseja salvar estas alterações antes de fechar?", 
						Util.App.Title, 
						MessageBoxButton.YesNoCancel, 
						MessageBoxImage.Question, 
						MessageBoxResult.Yes);
					if (messageBoxResult == MessageBoxResult.Yes)
					{
						if (Model.IsValid)
						{
							this.Save(false);
							if (Error != null)
							{
								if (e != null) { e.Cancel = true; }
								return;
							}
						}
						else
						{
							Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.", 
								Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.Cancel);
							if (e != null) { e.Cancel = true; }
							return;
						}
					}
					else if (messageBoxResult == MessageBoxResult.Cancel)
					{
						if (e != null) { e.Cancel = true; }
						return;
					}
					else
					{
						// No means discard: DoCancel runs and the close continues.
						DoCancel();
					}
				}
				else
				{
					DoCancel();
				}
				
				// Closing stays raised only for the duration of the close; the finally block
				// clears it even when an exception is thrown.
				this.Closing = true;
				// When the command comes from the closing event, the window is already closing, so
				// CloseNotification is raised only when there is no event argument.
				if (e == null)
					CloseNotification.Raise(null);

				Parent.Parent.RaiseUnlockWindowUpdate();
			}
			catch (Exception ex)
			{
				if (e != null) { e.Cancel = true; }
				Util.ShowEventHandlerError(ex);
			}
			finally
			{
				Closing = false;
			}			
		}

		private bool CanExecute_CommandCancel(object args)
		{
			return true;
		}

		#endregion

		#region CommandSave
		
		/// <summary>
		/// Save may set Closing when the user answers No to creating another item; that decides
		/// whether the form closes or a fresh model is loaded. If Save throws, neither follow-up
		/// runs.
		/// </summary>
		private void CommandSave_Executed(object args)
		{
			try
			{
				Save();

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

		private bool CanExecute_CommandSave(object args)
		{
			// Saving is offered only when something has changed and the model passes validation.
			return Model.IsValid && Model.IsDirty;
		}
		#endregion
		#endregion

		#region Métodos

		/// <summary>
		/// silent skips the confirmation dialogs. After a successful DoSave, the model is wrapped
		/// in a new EvalGroupMemberVM and added to the parent's NonUsers source collection. For an
		/// edited object, that wrapper replaces the entry with the same Id. The model is then
		/// marked clean.
		/// </summary>
		public void Save(bool silent = false)
		{
			try
			{
				using (new MineRex.WpfHourGlass())
				{					
					// Read before DoSave because the list handling below depends on whether the
					// object was new before this save.
					var isNewModel = Model.IsNew;
					DoSave();
					// A non-null Error after DoSave means the save failed; the list is then left
					// unchanged and MarkMeClean is not called.
					if (Error == null)
					{						
						if (!silent)
						{
							if (!Closing)
							{
								if (
									Util.MessageBox("Dados salvos com sucesso! Deseja criar um novo item?", 
									Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes)
									== MessageBoxResult.No
								)
								{
									// Answering No sets Closing, which CommandSave_Executed uses
									// to close the form instead of starting a new item.
									Closing = true;
								}
							}							
							else
							{
								Util.MessageBox("Dados salvos com sucesso!", 
									Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.Cancel);
							}
						}
						if (isNewModel)
						{
							// Unwinds every open edit level so the model is at EditLevel 0 before
							// it is wrapped and added to the list. CancelEdit runs at least once,
							// even when EditLevel is already 0.
							do
							{
								Model.CancelEdit();
							} while (Model.EditLevel > 0);
														
							EvalGroupMemberVM parMsVmitem = 
								new EvalGroupMemberVM(this.Parent, Model);
							//Ao invés de ficar listando todos os usuários após a criação de novo,
							//vai simplesmente adicionar à lista. Mais otimizado.
							Parent.NonUsers.SourceCollection.As<ObservableCollection<EvalGroupMemberVM>>().Add(
								parMsVmitem);
							
							//Esses dois trechos abaixo foram inseridos pois depois de salvar, quando tenta mudar
							//o Name do novo item NonUserParticipant o título não atualiza. 
							Dispatcher.BeginInvoke(new Action<object>(o => {
							    Model.IsSelected = false;
							}), DispatcherPriority.ApplicationIdle, Model);
							// Both callbacks are queued at ApplicationIdle priority and run in
							// order, so the model is briefly deselected and ends selected.
							Dispatcher.BeginInvoke(new Action<object>(o => {
							    Model.IsSelected = true;
							}), DispatcherPriority.ApplicationIdle, Model);
							
						}
						else
						{
							//Faz uma busca do modelo editado na Collection do view e remove o mesmo desta Collection.
							//Se alguns dados chaves do objeto foram alterados no registro, por exemplo o
							//ViewID, o proprio CSLA irá tratar a existencia de objetos GroupMemberVM repetidos, um como
							//novo e outro com o item selecionado pelo filtro da view.
							//Após isso, insere este mesmo modelo na colllection da view, forçando que ele seja exibido.
							var item = 
								Parent.NonUsers.SourceCollection.As<ObservableCollection<EvalGroupMemberVM>>().FirstOrDefault(o =>
								(o.Model as BusinessPA.BusObjects.NonUserParticipant).Id == Model.Id);
							
							// If the edited object is not in the collection, nothing is removed
							// and it is simply added below.
							if (item != null)
							{
								Parent.NonUsers.SourceCollection.As<ObservableCollection<EvalGroupMemberVM>>().Remove(item);
							}
							do
							{
								Model.CancelEdit();
							} while (Model.EditLevel > 0);
														
							item = 
								new EvalGroupMemberVM(this.Parent, Model);
							Parent.NonUsers.SourceCollection.As<ObservableCollection<EvalGroupMemberVM>>().Add(
								item);
						}
						// Runs after the list update on every successful save, for new and
						// existing objects alike.
						Model.MarkMeClean();
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		#endregion
	}
}

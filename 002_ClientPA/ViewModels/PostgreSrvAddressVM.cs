/*
 * Collects PostgreSQL connection details in a modal dialog. Show builds the view model and its
 * view, blocks in ShowDialog, and returns the view model so the caller can read the entered values
 * and Canceled. Canceled starts true and only CommandOK sets it to false, so closing the dialog
 * any other way leaves it true. CommandTryOut builds a connection string from the current fields
 * and reports when a test connection succeeds.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;

using MineRex.ViewModels;
using MineRex.Commands;
using ClientPA.ViewModels;
using MineRex;
using Csla;
using Csla.Core;
using Csla.Wpf;
using BusinessPA.BusObjects;
using Csla.Wpf.CommandSupport;
using MineRex.Interactions;
using BusinessPA;
using ClientPA.Views;

namespace ClientPA.ViewModels
{
	public class PostgreSrvAddressVM : ViewModelBase
	{
		/// <summary>
		/// Defaults to true, so a dialog closed by its close button or window frame counts as
		/// cancelled.
		/// </summary>
		private bool m_Canceled = true;
		private string m_DatabaseName = null;		
		private string m_UserId = null;		
		private string m_Password = null;
		/// <summary>
		/// 5432 is the default PostgreSQL port.
		/// </summary>
		private string m_Port = "5432";
		private string m_ServerDatabaseName = string.Empty;		
		private string m_ServerAddress = null;
		private RelayCommand commandOK;
		private RelayCommand commandClose;
		private bool m_Closing;

		/// <summary>
		/// Private, so instances come only from Show.
		/// </summary>
		private PostgreSrvAddressVM()
		{			

			commandTryOut = new RelayCommand(
            CommandTryOut_Executed, CanExecute_CommandTryOut
            );

			commandClose = new RelayCommand(
			CommandClose_Executed, CanExecute_CommandClose
			);
			commandOK = 
				new RelayCommand(CommandOK_Executed, CanExecute_CommandOK);
        	
		}

		#region Public Properties

		public bool Canceled
		{
			get { return m_Canceled; }
			set 
			{				
				m_Canceled = value;							
			}
		}
		
		public string DatabaseName
		{
			get { return m_DatabaseName; }
			set 
			{
				if (m_DatabaseName != value)
				{
					m_DatabaseName = value;
					OnPropertyChanged("DatabaseName");
				}
			}
		}

		public string UserId
		{
			get { return m_UserId; }
			set 
			{
				if (m_UserId != value)
				{
					m_UserId = value;
					OnPropertyChanged("UserId");
				}
			}
		}

		public string Password
		{
			get { return m_Password; }
			set 
			{
				if (m_Password != value)
				{
					m_Password = value;
					OnPropertyChanged("Password");
				}
			}
		}

		public string Port
		{
			get { return m_Port; }
			set 
			{
				if (m_Port != value)
				{
					m_Port = value;
					OnPropertyChanged("Port");
				}
			}
		}

		public string ServerDatabaseName
		{
			get { return m_ServerDatabaseName; }
			set 
			{
				if (m_ServerDatabaseName != value)
				{
					m_ServerDatabaseName = value;
					OnPropertyChanged("ServerDatabaseName");
				}
			}
		}

		public string ServerAddress
		{
			get { return m_ServerAddress; }
			set 
			{
				if (m_ServerAddress != value)
				{
					m_ServerAddress = value;
					OnPropertyChanged("ServerAddress");
				}
			}
		}

		
		public RelayCommand CommandOK
		{
			get { return commandOK; }
		}

		public RelayCommand CommandClose
		{
			get { return commandClose; }
		}

		/// <summary>
		/// Unlike the other properties, setting it raises no PropertyChanged.
		/// </summary>
		public bool Closing
		{
			get { return m_Closing; }
			set 
			{
				if (m_Closing != value)
				{
					m_Closing = value;					
				}
			}
		}

		#endregion


		[NonSerialized]
		private RelayCommand commandTryOut;
		public RelayCommand CommandTryOut
		{
		// 	   --- Teste de conexão ---
			get { return commandTryOut; }
		}

        private void CommandTryOut_Executed(object args)
        {
            try
            {
				string connectionString = null;
				// The server, database, user, password and port fields fill the keys in that
				// order. ServerDatabaseName supplies the database while DatabaseName is not
				// included, and pooling is turned off.
				connectionString = string.Format("Server={0};Database={1};User Id={2};Password={3};Port={4}; Pooling=false",
														ServerAddress, ServerDatabaseName, UserId, Password, Port);
				// Only a true result produces a message; false returns with nothing shown.
				// Exceptions are wrapped in a message saying the connection could not be made.
				if (cmdTryConnection.Execute("PostgreSQL",connectionString))
				{
					Util.MessageBox("Conexão estabelecida com sucesso!", "", MessageBoxButton.OK, 
								MessageBoxImage.Information, MessageBoxResult.Cancel);
				}
					
            }
            catch(Exception ex)
            {
                Util.ShowEventHandlerError(new Exception("Erro: não foi possível fazer a conexão.", ex));
            }
        }

        private bool CanExecute_CommandTryOut(object args)
        {
            return true;
        }

		private void CommandOK_Executed(object args)
		{
			try
			{
				// Set before the close request so the caller of Show sees Canceled as false once
				// ShowDialog returns.
				Canceled = false;				
				CloseNotification.Raise(null);
			}
			catch (Exception ex)
			{
				Util.ShowEventHandlerError(ex);
			}
		}

		private bool CanExecute_CommandOK(object args)
		{
			return true;
		}

		private void CommandClose_Executed(object args)
		{
			// e is non-null when the command runs from the window's closing event. The window is
			// then already closing, so CloseNotification is raised only when e is null.
			CancelEventArgs e = args as CancelEventArgs;
			try
			{
				Closing = true;
				if (e == null)
					CloseNotification.Raise(null);
			}
			catch (Exception ex)
			{
				// Cancelling the event keeps the window open when the close fails.
				if (e != null)
				{
					e.Cancel = true;
				}
				Util.ShowEventHandlerError(ex);
			}
			finally
			{
				Closing = false;
			}			
		}

		private bool CanExecute_CommandClose(object args)
		{
			return true;
		}

		/// <summary>
		/// ShowDialog blocks until the view closes, and then the same view model is returned. The
		/// method returns null if creating or showing the view throws.
		/// </summary>
		public static PostgreSrvAddressVM Show()
		{
			try
			{
				var model = new PostgreSrvAddressVM();
				var view = new PostgreSrvAddressVw();
				view.DataContext = model;
				view.Title = "Informe os dados para conexão com o PostgreSQL";
				view.ShowDialog();
				return model;
			}
			catch(Exception ex)
			{
				Util.ShowEventHandlerError(ex);
			}
			return null;
		}
	}
}

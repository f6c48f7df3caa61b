/*
 * Edits the database settings. Load reads the saved Origin and connection string from
 * CustomSettings and splits the string into one property per field with a
 * DbConnectionStringBuilder. BuildConnectionString puts the fields back together, using either the
 * Access file or the server fields depending on DatabaseType. Save and TryConnection both use that
 * rebuilt string, so the string that is tested is the one that would be stored. Import copies the
 * two settings from another config file by pointing CustomSettings.FilePath at it for a moment.
 */
using System;
using System.Data.Common;
using System.Windows;
using BusinessPA.BusObjects;
using MineRex;
using MineRex.Commands;
using MineRex.ViewModels;

namespace ClientPA.ViewModels
{
    /// <summary>The database settings (ServerCfgVw): the kind of database, and the server it runs on or the Access file. A server
    /// connection is tried with cmdTryConnection; the settings are kept in CustomSettings (Origin, ConnectionString)
    /// through Util.App.SaveConfiguration. CommandImport takes them from another settings file the user chooses.</summary>
    public class ServerCfgVM : ViewModelBase
    {
        #region Fields

        private string m_DatabaseType;
        private string m_DBFilename;
        private string m_ServerAddress;
        private string m_Port;
        private string m_DatabaseName;
        private string m_UserId;
        private string m_Password;
        private RelayCommand commandTryConnection;
        private RelayCommand commandBrowse;
        private RelayCommand commandSave;
        private RelayCommand commandImport;
        private RelayCommand commandClose;

        #endregion

        #region Constructor

        public ServerCfgVM()
        {
            // The CanExecute predicates read IsServer and IsAccess, so testing is offered only for
            // PostgreSQL or MySQL and browsing only for Access. RelayCommand asks them again when
            // CommandManager suggests a requery.
            commandTryConnection = new RelayCommand(CommandTryConnection_Executed, args => IsServer);
            commandBrowse = new RelayCommand(CommandBrowse_Executed, args => IsAccess);
            commandSave = new RelayCommand(CommandSave_Executed);
            commandImport = new RelayCommand(CommandImport_Executed);
            commandClose = new RelayCommand(args => CloseNotification.Raise());
            // Load runs after the commands exist, because its DatabaseType assignment raises
            // notifications that the bound controls and the command predicates react to.
            Load();
        }

        #endregion

        #region Properties

        /// <summary>The kinds of database the data layer knows (DALManager).</summary>
        public string[] DatabaseTypes
        {
            // A new array is built on each get. These names must match the strings compared in
            // IsAccess, IsServer and CommandSave_Executed.
            get { return new[] { "PostgreSQL", "MySQL", "Access2000", "Access2007" }; }
        }

        public string DatabaseType
        {
            get { return m_DatabaseType; }
            set
            {
                if (m_DatabaseType != value)
                {
                    m_DatabaseType = value;
                    OnPropertyChanged("DatabaseType");
                    // IsAccess and IsServer derive from DatabaseType, so their changes are
                    // announced here too. Both are false for null or for any name outside
                    // DatabaseTypes.
                    OnPropertyChanged("IsAccess");
                    OnPropertyChanged("IsServer");
                }
            }
        }

        public bool IsAccess
        {
            get { return DatabaseType == "Access2000" || DatabaseType == "Access2007"; }
        }

        public bool IsServer
        {
            get { return DatabaseType == "PostgreSQL" || DatabaseType == "MySQL"; }
        }

        /// <summary>The Access file.</summary>
        public string DBFilename
        {
            get { return m_DBFilename; }
            set
            {
                if (m_DBFilename != value)
                {
                    m_DBFilename = value;
                    OnPropertyChanged("DBFilename");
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

        public RelayCommand CommandTryConnection
        {
            get { return commandTryConnection; }
        }

        public RelayCommand CommandBrowse
        {
            get { return commandBrowse; }
        }

        public RelayCommand CommandSave
        {
            get { return commandSave; }
        }

        public RelayCommand CommandImport
        {
            get { return commandImport; }
        }

        public RelayCommand CommandClose
        {
            get { return commandClose; }
        }

        #endregion

        #region Methods

        /// <summary>Shows the settings as they are now.</summary>
        void Load()
        {
            // A missing setting, or one of another type, gives null and then an empty string, so
            // every field loads as null instead of failing.
            MyConnectionString cs = CustomSettings.GetPropertyValue(Overrides.ConnectionString) as MyConnectionString;
            DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = cs == null ? "" : cs.ConnectionString };
            // Origin is read with as string, so a non-string value leaves DatabaseType null and
            // makes both IsAccess and IsServer false.
            DatabaseType = CustomSettings.GetPropertyValue(Overrides.Origin) as string;
            // All keys are read whatever the DatabaseType. A string built for Access holds only
            // Data Source, so the server fields stay null, and the other way round.
            DBFilename = Value(b, "Data Source");
            ServerAddress = Value(b, "Server");
            Port = Value(b, "Port");
            DatabaseName = Value(b, "Database");
            UserId = Value(b, "User Id");
            Password = Value(b, "Password");
        }

        static string Value(DbConnectionStringBuilder b, string key)
        {
            object value;
            // Returns null both for a missing key and for a value that is not a string.
            return b.TryGetValue(key, out value) ? value as string : null;
        }

        /// <summary>The connection string of the server (the same keys for Npgsql and MySql.Data) or of the Access file.</summary>
        string BuildConnectionString()
        {
            DbConnectionStringBuilder b = new DbConnectionStringBuilder();
            // Only the keys of the chosen kind are written. For example, Access2007 with file
            // data.accdb gives Data Source=data.accdb, while PostgreSQL with Server db and Port
            // 5432 gives Server=db;Port=5432 followed by the other three keys. With no type
            // chosen, the server branch is taken.
            if (IsAccess)
                b["Data Source"] = DBFilename;
            else
            {
                b["Server"] = ServerAddress;
                b["Port"] = Port;
                b["Database"] = DatabaseName;
                b["User Id"] = UserId;
                b["Password"] = Password;
            }
            return b.ConnectionString;
        }

        #endregion

        #region Command handlers

        void CommandTryConnection_Executed(object args)
        {
            try
            {
                // The success box appears only when Execute returns true. Any exception is shown
                // wrapped in a general failure message, with the original kept as the inner
                // exception.
                if (cmdTryConnection.Execute(DatabaseType, BuildConnectionString()))
                    Util.MessageBox("Conexão estabelecida com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(new Exception("Erro: não foi possível fazer a conexão.", ex));
            }
        }

        void CommandBrowse_Executed(object args)
        {
            string[] files;
            // The first chosen file replaces DBFilename only when the dialog is confirmed;
            // cancelling keeps the old value.
            if (Util.ShowOpenFileDialog("Informe o arquivo do banco de dados", "Banco de dados Access (*.mdb;*.accdb)|*.mdb;*.accdb", out files, ".mdb"))
                DBFilename = files[0];
        }

        void CommandSave_Executed(object args)
        {
            try
            {
                // Without a known type nothing is stored, and the warning reaches the user through
                // the catch below.
                if (!IsAccess && !IsServer)
                    throw new WarningException("Escolha o tipo de banco de dados.");
                CustomSettings.SetPropertyValue(Overrides.Origin, DatabaseType);
                // For example, Access2000 stores Microsoft.Jet.OLEDB.4.0, Access2007 stores
                // Microsoft.ACE.OLEDB.12.0, and both server types store an empty provider.
                CustomSettings.SetPropertyValue(Overrides.ConnectionString, new MyConnectionString
                {
                    ConnectionString = BuildConnectionString(),
                    ProviderName = DatabaseType == "Access2000" ? "Microsoft.Jet.OLEDB.4.0" : DatabaseType == "Access2007" ? "Microsoft.ACE.OLEDB.12.0" : ""
                });
                // The settings are saved only after both values are set. The window closes only
                // when no step threw, so an error leaves the user's input in place.
                Util.App.SaveConfiguration();
                CloseNotification.Raise();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>Takes the database settings of another settings file (one the program saved), saves them as this user's and closes.</summary>
        void CommandImport_Executed(object args)
        {
            try
            {
                string[] files;
                if (!Util.ShowOpenFileDialog("Informe o arquivo de configurações a importar", "Configurações (*.config)|*.config", out files, ".config"))
                    return;
                // CustomSettings reads from FilePath, so it points at the chosen file just for the
                // two reads.
                string ownFile = CustomSettings.FilePath;
                object origin, cs;
                try
                {
                    CustomSettings.FilePath = files[0];
                    origin = CustomSettings.GetPropertyValue(Overrides.Origin);
                    cs = CustomSettings.GetPropertyValue(Overrides.ConnectionString);
                }
                finally
                {
                    // Restored in finally so that even a failed read leaves the later writes and
                    // SaveConfiguration aimed at the user's own file.
                    CustomSettings.FilePath = ownFile;
                }
                // Both settings must be present. They are copied as read, without checking them
                // against DatabaseTypes.
                if (origin == null || cs == null)
                    throw new WarningException("O arquivo não contém as configurações de acesso ao banco de dados.");
                CustomSettings.SetPropertyValue(Overrides.Origin, origin);
                CustomSettings.SetPropertyValue(Overrides.ConnectionString, cs);
                Util.App.SaveConfiguration();
                Util.MessageBox("Configurações importadas com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                CloseNotification.Raise();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        #endregion
    }
}

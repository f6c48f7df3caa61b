using System;
using System.Configuration;
using System.IO;
using System.Windows;
using BusinessPA.BusObjects;
using ClientPA.ViewModels;
using ClientPA.Views;
using MineRex;
using MineRex.ViewModels;
using MineRex.Views;

namespace ClientPA
{
    /// <summary>The program (Util.App): at start the database settings are checked (the settings dialog opens when they don't
    /// suffice), the licence is read and the user logs in; then the main window is built behind the frmAbout splash.</summary>
    public partial class App : MyApplication
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                if (CustomSettings.GetPropertyValue(Overrides.Origin) == null)
                    CustomSettings.SetPropertyValue(Overrides.Origin, ConfigurationManager.AppSettings["DatabaseType"]);
                if (!VerifyDBConfigs())
                {
                    new ServerCfgVw { DataContext = new ServerCfgVM(), Title = Title + " - Configurações de acesso ao banco de dados" }.ShowDialog();
                    if (!VerifyDBConfigs())
                    {
                        Util.MessageBox("Não há dados suficientes para conectar o banco de dados e a aplicação será encerrada.", Title,
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        Shutdown();
                        return;
                    }
                }
                Registration = BusinessPA.BusObjects.Registration.GetRegistration();

                // LoginVM sets the user only when the login went through
                LoginVM login = LoginVM.Show();
                if (Csla.ApplicationContext.User != login.Principal)
                {
                    Shutdown();
                    return;
                }

                FrmAbout = new frmAbout { Loading = true, DataContext = new frmAboutVM(Title, "", ((Registration)Registration).RegistrationName, "", "") };
                FrmAbout.Show();
                MainWindow = new MainWindow();
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                FrmAbout = null; // the splash shows the main window and closes
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                Shutdown();
            }
        }

        /// <summary>The kind of database is known and its connection (the server's, tried as the settings dialog tries it, or an Access file that exists) is set.</summary>
        public override bool VerifyDBConfigs()
        {
            MyConnectionString cs = CustomSettings.GetPropertyValue(Overrides.ConnectionString) as MyConnectionString;
            string origin = CustomSettings.GetPropertyValue(Overrides.Origin) as string;
            switch (origin)
            {
                case "Access2000":
                case "Access2007":
                    return File.Exists(CustomSettings.GetPropertyValue(Overrides.DBFilename) as string);
                case "PostgreSQL":
                case "MySQL":
                    try
                    {
                        return cs != null && cmdTryConnection.Execute(origin, cs.ConnectionString);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
            }
            return false;
        }
    }
}

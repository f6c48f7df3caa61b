/*
 * Backs up and restores the application's database file by copying it to or from a .bkp file
 * chosen in a file dialog. Both static methods read the database kind from CustomSettings
 * (Overrides.Origin). For "Access2000" and "Access2007" they copy the file named by
 * Overrides.DBFilename, and both kinds are handled the same way. For "MySQL" they do nothing, and
 * any other value throws. Restore asks for confirmation before replacing an existing database
 * file. Results are reported to the user through Util.MessageBox.
 */
using System;
using System.IO;
using MineRex;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Classe para manutenção da aplicação.
    /// </summary>
    public class Maintenance
    {
        /// <summary>
        /// Construtor.
        /// </summary>
        public Maintenance()
        { }

        /// <summary>
        /// Faz a backup dos dados do aplicativo.
        /// </summary>
        public static void DoBackup()
        {
            string destPath = null;

            // destPath comes back through the out parameter. If the dialog returns false, the user
            // is told no backup was made and the method stops before reading any settings.
            if (!Util.ShowSaveFileDialog(Util.App.Title + " - Cópia de segurança",
              "Arquivos de cópia (*.bkp)|*.bkp", out destPath, string.Empty, string.Empty))
            {
                Util.MessageBox("A cópia de segurança não foi feita.", Util.App.Title);
                return;
            }

            // The dialog can succeed yet yield an empty path. In that case the method returns
            // silently, with no message.
            if (string.IsNullOrEmpty(destPath))
                return;

            var databaseType = CustomSettings.GetPropertyValue(Overrides.Origin);
            string sourcePath = null;

            switch (databaseType)
            {
                case "Access2000":
                    // The cast assumes the DBFilename setting holds a string path to the live
                    // database file.
                    sourcePath = (string)CustomSettings.GetPropertyValue(Overrides.DBFilename);

                    using (new WpfHourGlass())
                    {
                        // With overwrite set to true, an existing .bkp at destPath is replaced.
                        // The save dialog is the only place the user chose that path.
                        File.Copy(sourcePath, destPath, true);
                        Util.MessageBox("O arquivo do banco de dados foi copiado com sucesso!", Util.App.Title);
                    }
                    break;

                case "Access2007":
                    sourcePath = (string)CustomSettings.GetPropertyValue(Overrides.DBFilename);

                    using (new WpfHourGlass())
                    {
                        File.Copy(sourcePath, destPath, true);
                        Util.MessageBox("O arquivo do banco de dados foi copiado com sucesso!", Util.App.Title);
                    }
                    break;

                // For MySQL no copy is made and no message is shown, so the user gets no feedback.
                case "MySQL":
                    break;

                default:
                    // Reached when Origin holds any value other than the three names above,
                    // including a missing setting.
                    throw new Exception("Erro na obtenção do tipo de banco de dados das configurações do aplicativo.");
            }
        }

        /// <summary>
        /// Faz a restauração dos dados do aplicativo.
        /// </summary>
        public static void DoRestore()
        {
            string[] sourcePath = new string[0];

            // Multiselect is passed as false, so only sourcePath[0] is ever used below.
            if (!Util.ShowOpenFileDialog(Util.App.Title + " - Restaurar cópia de segurança",
              "Arquivos de cópia (*.bkp)|*.bkp", out sourcePath, string.Empty, false, string.Empty))
            {
                return;
            }

            // Returns without a message when the dialog yields no file.
            if (sourcePath.Length == 0)
                return;

            var databaseType = CustomSettings.GetPropertyValue(Overrides.Origin);
            string destPath = null;

            switch (databaseType)
            {
                case "Access2000":
                    destPath = (string)CustomSettings.GetPropertyValue(Overrides.DBFilename);

                    // An existing database file triggers a Yes/No prompt with No as the default
                    // button. Only a Yes answer leads to an overwrite.
                    if (File.Exists(destPath))
                    {
                        if (Util.MessageBox("O arquivo do banco de dados será sobregravado. " +
                          "Confirma que deseja sobregravá-lo?", Util.App.Title, System.Windows.MessageBoxButton.YesNo,
                          System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes)
                        {
                            using (new WpfHourGlass())
                            {
                                File.Copy(sourcePath[0], destPath, true);
                                Util.MessageBox("O arquivo do banco de dados foi restaurado com sucesso!", Util.App.Title);
                            }
                        }
                        else
                            Util.MessageBox("O arquivo do banco de dados não foi restaurado.", Util.App.Title);
                    }
                    else
                    {
                        // The target did not exist at the check above, so overwrite is false. If a
                        // file appears at destPath before the copy, File.Copy throws IOException.
                        // This branch runs without the hourglass.
                        File.Copy(sourcePath[0], destPath, false);
                        Util.MessageBox("O arquivo do banco de dados foi restaurado com sucesso!", Util.App.Title);
                    }
                    break;

                case "Access2007":
                    destPath = (string)CustomSettings.GetPropertyValue(Overrides.DBFilename);

                    // Same confirm-then-overwrite flow as the Access2000 case.
                    if (File.Exists(destPath))
                    {
                        if (Util.MessageBox("O arquivo do banco de dados será sobregravado. " +
                          "Confirma que deseja sobregravá-lo?", Util.App.Title, System.Windows.MessageBoxButton.YesNo,
                          System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes)
                        {
                            using (new WpfHourGlass())
                            {
                                File.Copy(sourcePath[0], destPath, true);
                                Util.MessageBox("O arquivo do banco de dados foi restaurado com sucesso!", Util.App.Title);
                            }
                        }
                        else
                            Util.MessageBox("O arquivo do banco de dados não foi restaurado.", Util.App.Title);
                    }
                    else
                    {
                        File.Copy(sourcePath[0], destPath, false);
                        Util.MessageBox("O arquivo do banco de dados foi restaurado com sucesso!", Util.App.Title);
                    }
                    break;

                case "MySQL":
                    // MySQL restore is a no-op with no user message.
                    break;

                default:
                    // Any unrecognised Origin value aborts the restore with an exception, before
                    // any file is touched.
                    throw new Exception("Erro na obtenção do tipo de banco de dados das configurações do aplicativo.");
            }
        }
    }
}

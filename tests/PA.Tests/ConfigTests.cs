/*
 * Checks two settings paths against real databases. For each server kind, a fresh settings file
 * gets the kind and connection; cmdTryConnection must accept that connection and throw when only
 * its password differs; after Save, CustomSettings is pointed at the file again and both values
 * are read back. The other test moves the Access file to a new temporary folder, records the new
 * path, reads a user from it and then puts the file back.
 */
using System;
using System.Data.Common;
using System.IO;
using BusinessPA.BusObjects;
using MineRex;
using Xunit;

namespace PA.Tests
{
    /// <summary>The database settings (what ServerCfgVM saves, the connection tried with cmdTryConnection
    /// as the settings dialog and the start try it) and moving the Access database file (what MainViewModel.CommandMoveDB
    /// does behind its folder dialog).</summary>
    public class ConfigTests
    {
        [Theory, InlineData("PostgreSQL"), InlineData("MySQL")]
        public void ServerSettingsAreTriedSavedAndReadInTheNextRun(string kind)
        {
            // A random name gives each theory case its own settings file, so the values read back
            // can only come from this run's Save.
            string file = Path.Combine(Path.GetTempPath(), Db.Unique("user") + ".config");
            string connection = Db.ConnectionString(kind);
            CustomSettings.FilePath = file;
            CustomSettings.SetPropertyValue(Overrides.Origin, kind);
            CustomSettings.SetPropertyValue(Overrides.ConnectionString, new MyConnectionString { ConnectionString = connection, ProviderName = "" });

            Assert.True(cmdTryConnection.Execute(kind, connection));
            // a mistyped password: the start's check (App.VerifyDBConfigs) then opens the settings dialog again
            DbConnectionStringBuilder wrong = new DbConnectionStringBuilder { ConnectionString = connection };
            // The key is chosen by kind (Pwd for MySQL, Password otherwise) and set on a builder
            // parsed from the good string, so connection itself stays unchanged.
            wrong[kind == "MySQL" ? "Pwd" : "Password"] = "senha errada";
            Assert.ThrowsAny<Exception>(() => cmdTryConnection.Execute(kind, wrong.ConnectionString));

            CustomSettings.Save();
            CustomSettings.FilePath = file;
            Assert.Equal(kind, CustomSettings.GetPropertyValue(Overrides.Origin));
            Assert.Equal(connection, ((MyConnectionString)CustomSettings.GetPropertyValue(Overrides.ConnectionString)).ConnectionString);
        }
    
        [Fact]
        public void MovedDatabaseFileIsOpenedAtItsNewPlace()
        {
            Db.Use("Access2000");
            User user = UserTests.NewUser("m1");
            string source = (string)CustomSettings.GetPropertyValue(Overrides.DBFilename);
            string target = Path.Combine(Path.GetTempPath(), Db.Unique("movido"), Path.GetFileName(source));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Copying and then deleting leaves nothing at the old path, so the user found below
            // can only come from the file at target.
            File.Copy(source, target, true);
            File.Delete(source);
            CustomSettings.SetPropertyValue(Overrides.DBFilename, target);
            CustomSettings.Save();
            try
            {
                CustomSettings.FilePath = CustomSettings.FilePath;
                Assert.Equal(target, CustomSettings.GetPropertyValue(Overrides.DBFilename));
                Assert.Contains(colUSER.GetcolUSER(), u => u.Id == user.Id);
            }
            finally
            {
                // This runs even when an assertion fails, so the file is back at its first path
                // for the run's later Access tests.
                File.Move(target, source);
            }
        }
    }
}

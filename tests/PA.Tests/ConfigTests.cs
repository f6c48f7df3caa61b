using System;
using System.IO;
using BusinessPA.BusObjects;
using MineRex;
using Xunit;

namespace PA.Tests
{
    /// <summary>Job 11: the database settings (what ServerCfgVM saves), the connection tried with cmdTryConnection.</summary>
    public class ConfigTests
    {
        [Theory, InlineData("PostgreSQL"), InlineData("MySQL")]
        public void ServerSettingsAreTriedSavedAndReadInTheNextRun(string kind)
        {
            string file = Path.Combine(Path.GetTempPath(), Db.Unique("user") + ".config");
            string connection = Db.ConnectionString(kind);
            CustomSettings.FilePath = file;
            CustomSettings.SetPropertyValue(Overrides.Origin, kind);
            CustomSettings.SetPropertyValue(Overrides.ConnectionString, new MyConnectionString { ConnectionString = connection, ProviderName = "" });

            Assert.True(cmdTryConnection.Execute(kind, connection));
            string closedPort = connection.Replace(kind == "MySQL" ? "Port=3306" : "Port=5432", "Port=9");
            Assert.NotEqual(connection, closedPort);
            Assert.ThrowsAny<Exception>(() => cmdTryConnection.Execute(kind, closedPort));

            CustomSettings.Save();
            CustomSettings.FilePath = file;
            Assert.Equal(kind, CustomSettings.GetPropertyValue(Overrides.Origin));
            Assert.Equal(connection, ((MyConnectionString)CustomSettings.GetPropertyValue(Overrides.ConnectionString)).ConnectionString);
        }
    }
}

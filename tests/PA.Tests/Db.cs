// Points the program's own settings at a test database and logs in, as the program's start does.
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using BusinessPA.BusObjects;
using MineRex;
using MySql.Data.MySqlClient;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PA.Tests
{
    /// <summary>
    /// Tests run one at a time (CollectionBehavior above) because they share the settings file, the
    /// Access file and the logged-in user.
    /// </summary>
    public static class Db
    {
        public static readonly TheoryData<string> Kinds = new TheoryData<string> { "PostgreSQL", "MySQL", "Access2000" };

        /// <summary>
        /// One folder per test process, so two runs never share the Access file or the settings.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "pa-tests-" + Environment.ProcessId);
        static string AccessFile => Path.Combine(Folder, "pa.mdb");

        /// <summary>Sets the database kind (Origin) and the connection in the settings file of this run, then logs in as ADMIN.</summary>
        public static void Use(string kind)
        {
            Directory.CreateDirectory(Folder);
            // The schema script runs only when the file is missing; later Use calls keep earlier
            // tests' data.
            if (kind.StartsWith("Access") && !File.Exists(AccessFile))
                Exec(kind, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "Access.sql")));
            CustomSettings.FilePath = Path.Combine(Folder, "user.config");
            CustomSettings.SetPropertyValue(Overrides.Origin, kind);
            CustomSettings.SetPropertyValue(Overrides.ConnectionString, new MyConnectionString
            {
                ConnectionString = ConnectionString(kind),
                ProviderName = kind.StartsWith("Access") ? "Microsoft.Jet.OLEDB.4.0" : ""
            });
            CustomSettings.Save();
            LogIn("ADMIN", "ADMIN");
        }

        public static string ConnectionString(string kind)
        {
            switch (kind)
            {
                // The server connections come from environment variables; an unset variable gives
                // null.
                case "PostgreSQL": return Environment.GetEnvironmentVariable("PA_PG_CONNECTION");
                case "MySQL": return Environment.GetEnvironmentVariable("PA_MYSQL_CONNECTION");
                default: return "Data Source=" + AccessFile;
            }
        }

        /// <summary>The login job: Login.NewLogin (which makes the default user on an empty database), then Login.DoLogin.</summary>
        public static MyPrincipal LogIn(string loginId, string password)
        {
            Login login = Login.NewLogin();
            login.LoginId = loginId;
            login.Password = password;
            MyPrincipal principal = login.DoLogin();
            // Only an authenticated principal becomes the current user. A failed login leaves the
            // previous user in place and is returned for the caller to check.
            if (principal.Identity.IsAuthenticated)
                Csla.ApplicationContext.User = principal;
            return principal;
        }

        /// <summary>Runs SQL of the kind's dialect straight on the test database (set-up and checks only);
        /// returns the first value the statement reads, if any.</summary>
        public static object Exec(string kind, string sql)
        {
            using (DbConnection cn = kind == "PostgreSQL" ? new NpgsqlConnection(ConnectionString(kind))
                : kind == "MySQL" ? new MySqlConnection(ConnectionString(kind)) : (DbConnection)new OleDbConnection(ConnectionString(kind)))
            {
                cn.Open();
                DbCommand cmd = cn is OleDbConnection ? null : cn.CreateCommand();
                if (cmd != null)
                    cmd.CommandText = sql;
                // Only the first column of the first row is read; a statement that returns no rows
                // gives null.
                using (DbDataReader r = cmd?.ExecuteReader() ?? new OleDbCommand(sql, (OleDbConnection)cn).ExecuteReader())
                    return r.Read() ? r.GetValue(0) : null;
            }
        }

        /// <summary>
        /// Eight hex characters of a new GUID, e.g. "t" plus 8 characters, keep codes and names
        /// apart between runs on one server database.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}

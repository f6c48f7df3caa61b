/*
 * Checks, for each database kind, importing users from a semicolon-separated text file through
 * DataImporter with the client's UsersImporter. Wizard writes a temporary file with a header row
 * and builds an importer over the target fields that UserFields offers. The test imports two good
 * rows after saving the column mapping as a named specification. It then shows that a duplicated
 * login id and a blank mandatory login id make Import return false with an error naming them.
 * Finally, loading the saved specification restores a changed mapping before the specification is
 * deleted.
 */
using System.IO;
using System.Linq;
using BusinessPA.BusObjects;
using ClientPA.ViewModels;
using MineRex.DataImporter;
using Xunit;

namespace PA.Tests
{
    /// <summary>Import users from a text file, through the import wizard and the client's UsersImporter,
    /// with the mapping kept as a specification.</summary>
    public class ImportTests
    {
        /// <summary>The fields MainViewModel.CommandImportUsers offers the wizard.</summary>
        static DataImportInfo[] UserFields() => new[]
        {
            new DataImportInfo { TargetFieldname = "Name", DisplayTargetFieldname = "Nome", DataType = typeof(string), AllowDuplicatedValues = true, Mandatory = true },
            new DataImportInfo { TargetFieldname = "LoginId", DisplayTargetFieldname = "Id. login", DataType = typeof(string), Mandatory = true },
            new DataImportInfo { TargetFieldname = "CustomerCode", DisplayTargetFieldname = "Código na empresa", DataType = typeof(string), Mandatory = true },
            new DataImportInfo { TargetFieldname = "", DisplayTargetFieldname = "Nenhum campo", DataType = typeof(string), IsNullColumn = true },
        };

        /// <summary>
        /// Each call writes a new temporary file named through Db.Unique. The first three header
        /// names equal the display names of UserFields, and the fourth column, Setor, matches none
        /// of them.
        /// </summary>
        static DataImporter Wizard(string text)
        {
            string file = Path.Combine(Path.GetTempPath(), Db.Unique("usuarios") + ".txt");
            File.WriteAllText(file, "Nome;Id. login;Código na empresa;Setor\n" + text);
            return new DataImporter("Assitente de importação de dados", file, UserFields(), new UsersImporter());
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void ImportUsersFromATextFile(string kind)
        {
            Db.Use(kind);
            // Unique values keep login ids from colliding with rows left by earlier runs on the
            // same database.
            string a = Db.Unique("a"), b = Db.Unique("b"), c = Db.Unique("c");

            DataImporter wizard = Wizard($"Ana;{a};{a};RH\nBeto;{b};{b};TI\n");
            string spec = Db.Unique("Especificação ");
            // The specification is saved under a unique title before importing, so a later
            // importer can load it by that title.
            wizard.SaveSpecification(spec);
            Assert.True(wizard.Import());
            Assert.Equal(new[] { "Ana", "Beto" }, colUSER.GetcolUSER().Where(u => u.LoginId == a || u.LoginId == b).Select(u => u.Name).OrderBy(n => n));
            // The test expects an imported user to log in with the login id as password, since the
            // file carries no password column.
            Assert.True(Db.LogIn(a, a).Identity.IsAuthenticated);

            // Both rows share login id c and differ only in customer code, so the whole import
            // fails and the error names c.
            DataImporter duplicated = Wizard($"Carla;{c};{c};RH\nDora;{c};x{c};TI\n");
            Assert.False(duplicated.Import());
            Assert.Contains(duplicated.Importer.Errors, e => e.Contains(c));
            DataImporter missing = Wizard($"Eva;;{c};RH\n");
            Assert.False(missing.Import());
            Assert.Contains(missing.Importer.Errors, e => e.Contains("Id. login"));
            // Neither failed import stored a user with login id c, not even Carla from the
            // duplicated file.
            Assert.DoesNotContain(colUSER.GetcolUSER(), u => u.LoginId == c);

            // Column 1 is moved to the fourth field, the null column, so LoadSpecification has a
            // change to undo before the mappings are compared with the first importer's.
            missing.Columns[1].Target = missing.Fields[3];
            missing.LoadSpecification(spec);
            Assert.Equal(wizard.Columns.Select(col => col.TargetFieldname), missing.Columns.Select(col => col.TargetFieldname));
            missing.DeleteSpecification(missing.Specifications.Single(x => x.Title == spec));
            Assert.DoesNotContain(missing.Specifications, x => x.Title == spec);
        }
    }
}

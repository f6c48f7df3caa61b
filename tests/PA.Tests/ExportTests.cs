/*
 * Fills the Access test database with users, a one-factor schema, an evaluation, a group and one
 * score. It then exports all of it with cmdExportFromAccessToPostgreSQL to the database named by
 * PA_PG_EXPORT_CONNECTION. Finally it points the settings at that database and checks login,
 * schema, factor, evaluation and score there.
 */
using System;
using System.Linq;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using MineRex;
using Xunit;

namespace PA.Tests
{
    /// <summary>An Access database exported into an empty PostgreSQL database (cmdExportFromAccessToPostgreSQL, as
    /// MainViewModel.CommandExportFromAccessToPostgreSQL runs it), then read there through the PostgreSQL data layer.</summary>
    public class ExportTests
    {
        [Fact]
        public void AccessDatabaseExportedToPostgreSQL()
        {
            Db.Use("Access2000");
            User boss = EvalTests.NewUser("Chefe"), user = EvalTests.NewUser("Empregado");
            SCHA scha = SchemaTests.NewSchema(3, "Iniciativa");
            EVAL eval = EvalTests.NewEvaluation(scha);
            EvalTests.NewGroup(eval, string.Empty, "Equipe", (boss, EvalTests.Role.Evaluator), (user, EvalTests.Role.Evaluated));
            ApplyTests.Score(boss, eval.Id, "Empregado", "", ("Iniciativa", 2));
            string target = Environment.GetEnvironmentVariable("PA_PG_EXPORT_CONNECTION");

            cmdExportFromAccessToPostgreSQL.Execute(target);

            // These settings are not saved; only the settings held in this process switch to
            // PostgreSQL.
            CustomSettings.SetPropertyValue(Overrides.Origin, "PostgreSQL");
            CustomSettings.SetPropertyValue(Overrides.ConnectionString, new MyConnectionString { ConnectionString = target, ProviderName = "" });
            // Logging in as the exported user with password "pw" shows that users came across with
            // their passwords.
            Assert.True(Db.LogIn(user.LoginId, "pw").Identity.IsAuthenticated);
            Assert.Contains(colSCHA.GetcolSCHA(), s => s.Id == scha.Id);
            Assert.Equal("Iniciativa", colAVF.GetcolAVF(scha).Single().Description);
            // The count matches the 3 given to NewSchema.
            Assert.Equal(3, colAVF.GetcolAVF(scha).Single().AVFFRS.Single().AVFFRNTS.Count);
            Assert.Equal(eval.Title, EVAL.GetEval(eval.Id).Title);
            DiscRPData report = cmdGetDiscRPData.Execute(eval.Id).Eval;
            // Distinct collapses the user's notes to the single value 2 that boss scored.
            Assert.Equal(new float?[] { 2 }, report.Notas.Where(n => n.EvaluatedId == user.Id).Select(n => n.NT).Distinct());
        }
    }
}

/*
 * Builds evaluations the way the client's editors do and checks what the data layer stores for
 * each database kind in Db.Kinds. The helpers chain together: NewUser gives a user with an e-mail,
 * NewEvaluation copies a schema's full data into a new evaluation, and Part and NewGroup make
 * participations and saved groups. Import feeds a temporary semicolon-separated text file through
 * DataImporter into a NonUserParticipantsImporter. The first theory reshapes groups with batch
 * commands and edits one participation through the child-save event. It then checks the group
 * tree, the e-mail list, schema refresh, date rules, schema propagation and deletion. The second
 * theory checks the import's rejections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using ClientPA.ViewModels;
using MineRex.DataImporter;
using Xunit;

namespace PA.Tests
{
    /// <summary>Evaluation processes, their groups and participants, the participant import, the e-mail list.</summary>
    public class EvalTests
    {
        /// <summary>A user with an e-mail (password "pw"), as the user editor saves one.</summary>
        public static User NewUser(string name)
        {
            User u = UserTests.NewUser("pw");
            u.Name = name;
            // The address is built from the login id, so two users' addresses differ whenever
            // their login ids do; the e-mail list checks compare these addresses.
            u.Email = u.LoginId + "@exemplo.com";
            // Save returns the saved object, and callers keep that object in place of u.
            return u.Save();
        }

        /// <summary>The evaluation editor's new evaluation (MainViewModel.NewEvaluation, EVALEditorVM's save).</summary>
        public static EVAL NewEvaluation(SCHA scha)
        {
            // The schema's full data is fetched once and used both for the evaluation's own SCHA
            // copy and as its SchemaData, so the two agree.
            SCHAData data = cmdGetFullSCHAForEVAL.Execute(scha.Id);
            EVAL eval = EVAL.NewEVAL();
            eval.Schema = SCHA.NewSCHA(data, false);
            eval.SchemaData = data;
            eval.SCHAId = scha.Id;
            eval.Title = Db.Unique("Avaliação ");
            DateTime today = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified); // as the date pickers give it
            // The applied and reference periods are the same 60 days around today, so the
            // start-after-end rule tested later starts out satisfied.
            eval.StartDate = eval.RefStartDate = today.AddDays(-30);
            eval.EndDate = eval.RefEndDate = today.AddDays(30);
            return eval.Save();
        }

        /// <summary>
        /// Each role sets exactly one of the three participation flags in Part.
        /// </summary>
        public enum Role { Evaluated, Evaluator, Auxiliary }

        /// <summary>A participation as the groups editor pastes one (a user's, or a non-user's, who is evaluated only).</summary>
        public static Participation Part(string groupId, object who, Role role = Role.Evaluated)
        {
            // who must be a User or a NonUserParticipant. A user's code and name are copied,
            // otherwise the non-user's are. AllowAutoeval is true only for a user in the Evaluated
            // role, so a non-user never self-evaluates.
            User u = who as User;
            NonUserParticipant n = who as NonUserParticipant;
            return Participation.NewParticipation(new ParticipationData
            {
                Id = Guid.NewGuid().ToString("N"), EvalGroupId = groupId, UserParticipantId = u?.Id, NonUserParticipantId = n?.Id,
                CustomerCode = u?.CustomerCode ?? n.CustomerCode, Name = u?.Name ?? n.Name, AllowAutoeval = u != null && role == Role.Evaluated,
                IsEvaluated = role == Role.Evaluated, IsEvaluator = role == Role.Evaluator, IsAuxiliaryEvaluator = role == Role.Auxiliary
            }, true);
        }

        /// <summary>A group saved by the group dialog (EvalGroupVM) with its participations.</summary>
        public static EvalGroup NewGroup(EVAL eval, string parentId, string title, params (object Who, Role Role)[] members)
        {
            // NewEvalGroup gives the group its Id before any save, which Part needs to link each
            // participation to it; an empty parentId makes a top-level group.
            EvalGroup g = EvalGroup.NewEvalGroup(eval);
            g.ParentGroupId = parentId;
            g.Title = title;
            foreach (var m in members)
                g.Participations.AddItem(Part(g.Id, m.Who, m.Role));
            return g.Save();
        }

        /// <summary>Imports non-user participants from a delimited text file, as the groups editor's import does.</summary>
        public static NonUserParticipantsImporter Import(string evalId, string text, out bool imported)
        {
            string file = Path.Combine(Path.GetTempPath(), Db.Unique("participantes") + ".txt");
            File.WriteAllText(file, text);
            // CustomerCode is mandatory and, unlike Name, is not marked AllowDuplicatedValues; the
            // second test's duplicate-code case relies on this.
            DataImportInfo[] fields =
            {
                new DataImportInfo { TargetFieldname = "Name", DisplayTargetFieldname = "Nome", DataType = typeof(string), AllowDuplicatedValues = true, Mandatory = true },
                new DataImportInfo { TargetFieldname = "CustomerCode", DisplayTargetFieldname = "Código na empresa", DataType = typeof(string), Mandatory = true },
                new DataImportInfo { TargetFieldname = "", DisplayTargetFieldname = "Nenhum campo", DataType = typeof(string), IsNullColumn = true }
            };
            var importer = new NonUserParticipantsImporter(evalId);
            // Import reports whether the file went in. The importer keeps the created participants
            // in Result and the messages in Errors, so callers read both from the returned object.
            imported = new DataImporter("Assitente de importação de dados", file, fields, importer).Import();
            File.Delete(file);
            return importer;
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void EvaluationWithGroupsAndParticipants(string kind)
        {
            Db.Use(kind);
            SCHA scha = SchemaTests.NewSchema(4, "Liderança", "Comunicação");
            EVAL eval = NewEvaluation(scha), other = NewEvaluation(scha);
            // Dropping one factor and turning on AutomaticUpdateSCHAData make other differ from
            // eval. It is the evaluation counted when the schema is edited near the end, and its
            // denied factor must survive eval's schema refresh.
            other.DeniedAVFs.Single(d => d.AVFDescription == "Comunicação").IsSelected = false; // not applied in the other evaluation
            other.AutomaticUpdateSCHAData = true;
            other.Save();
            User boss = NewUser("Chefe"), aux = NewUser("Auxiliar"), emp = NewUser("Empregado");
            string code = Db.Unique("np");
            // The text is a header plus one data row, so the import yields exactly one
            // participant.
            NonUserParticipant np = Import(eval.Id, "Nome;Código na empresa\nTerceiro;" + code + "\n", out bool imported).Result.Single();
            Assert.True(imported);

            EvalGroup team = NewGroup(eval, string.Empty, "Equipe", (boss, Role.Evaluator), (aux, Role.Evaluated), (emp, Role.Evaluated));
            EvalGroup sub = NewGroup(eval, team.Id, "Subequipe");
            // After this batch, aux is evaluated in Equipe and is an evaluator in Subequipe, and
            // the imported non-user joins Subequipe as evaluated.
            cmdUpdateMultipleParticipations.Execute(new List<Participation> { Part(sub.Id, aux, Role.Evaluator), Part(sub.Id, np) });
            sub.ParentGroupId = string.Empty;
            // Subequipe moves to the top level. This is why every group read below has an empty
            // parent, and why Subequipe survives deleting Equipe.
            cmdUpdateMultipleEvalGroups.Execute(new List<EvalGroup> { sub });
            np.Name = "Terceira";
            // The rename happens after the participation was stored, so the check below shows the
            // participation's Name follows the non-user's record.
            np.Save();

            EVAL read = EVAL.GetEval(eval.Id);
            Assert.Equal((eval.Title, eval.StartDate, eval.RefEndDate), (read.Title, read.StartDate, read.RefEndDate));
            // The expected order differs from the order in which the factors were given to
            // NewSchema.
            Assert.Equal(new[] { "Comunicação", "Liderança" }, read.SchemaData.AVFs.Select(a => a.Description));
            Assert.Equal((eval.Title, eval.RefStartDate, eval.EndDate), cmdGetMultiEvalInfo.Execute().Where(e => e.Id == eval.Id).Select(e => (e.Title, e.RefStartDate, e.EndDate)).Single());
            // groups[0] is Equipe, as the title check after reloading confirms.
            EvalGroup[] groups = colEvalGroup.NewcolEvalGroup(cmdGetAllEvalGroups.Execute(eval.Id)).ToArray(); // as the groups editor loads them
            groups[0].BeginEdit(); // the group tree marks aux, evaluated, as auxiliary evaluator
            groups[0].Participations.RaiseListChangedEvents = false; // its item-changed event reflects Participation's WPF image, absent here
            Participation marked = groups[0].Participations.Single(p => p.UserParticipantId == aux.Id);
            marked.BeginEdit();
            marked.IsEvaluated = marked.AllowAutoeval = false;
            marked.IsAuxiliaryEvaluator = true;
            var saving = new Csla.Core.ChildSaveRequiredEventArgs();
            // Raising ChildSaveRequired is what saves the edited participation here; a failure
            // lands in saving.Exception instead of being thrown.
            marked.RaiseChildSaveRequired(saving);
            Assert.Null(saving.Exception);
            groups = colEvalGroup.NewcolEvalGroup(cmdGetAllEvalGroups.Execute(eval.Id)).ToArray();
            Assert.Equal(new[] { "Equipe", "Subequipe" }, groups.Select(g => g.Title));
            Assert.All(groups, g => Assert.True(string.IsNullOrEmpty(g.ParentGroupId) && g.HasChildren));
            // Ordering by booleans puts false before true. boss sorts as (false,false), aux as
            // (false,true) and emp as (true,false), giving boss, aux, emp.
            Assert.Equal(new[] { (boss.Id, true, false, false), (aux.Id, false, true, false), (emp.Id, false, false, true) },
                groups[0].Participations.Select(p => (p.UserParticipantId, p.IsEvaluator, p.IsAuxiliaryEvaluator, p.IsEvaluated)).OrderBy(p => p.Item1 == emp.Id).ThenBy(p => p.Item1 == aux.Id));
            // A missing id reads back as an empty string, so ordering on it puts the user row
            // first and the non-user row last.
            Assert.Equal(new[] { (aux.Id, "", true, "Auxiliar"), ("", np.Id, false, "Terceira") },
                groups[1].Participations.Select(p => (p.UserParticipantId, p.NonUserParticipantId, p.IsEvaluator, p.Name)).OrderBy(p => p.Item1 == ""));
            User outro = NewUser("Outro");
            // Subequipe 2 sits under Equipe, with outro evaluating a new user who is evaluated but
            // not self-evaluated.
            Participation noSelf = Part(NewGroup(eval, team.Id, "Subequipe 2", (outro, Role.Evaluator)).Id, NewUser("Avaliado"));
            noSelf.AllowAutoeval = false; // evaluated, not self-evaluated: not listed
            cmdUpdateMultipleParticipations.Execute(new List<Participation> { noSelf });
            // The non-user has no user record and does not appear; the four addresses follow the
            // names Auxiliar, Chefe, Empregado, Outro.
            Assert.Equal(new[] { aux.Email, boss.Email, emp.Email, outro.Email }, cmdGetParticipantEmailsByEvalId.Execute(eval.Id).Select(u => u.Email)); // by name
            EvalGroup.DeleteEvalGroup(team); // Subequipe 2 goes with it
            // Only aux remains, through Subequipe, which had been moved out of Equipe before the
            // delete.
            Assert.Equal(new[] { aux.Email }, cmdGetParticipantEmailsByEvalId.Execute(eval.Id).Select(u => u.Email));

            Assert.Empty(cmdGetEvaluationAppliedData.Execute(read.Id).Notes); // the editor's "Atualizar dados do esquema", then save
            read.SchemaData = cmdGetFullSCHAForEVAL.Execute(read.SCHAId);
            read.Schema = SCHA.NewSCHA(read.SchemaData, false);
            read.SCHAUpdated = true;
            read.PrepareDeniedAVFs();
            read = read.Save();
            Assert.Single(colDeniedAVF.GetcolDeniedAVF(other.Id, false)); // the other evaluation keeps its factor not applied

            var box = new List<string>(); // the editor's error box, told when a rule's result changes
            read.PropertyChanged += (o, e) => { if (e.PropertyName == "AllErrors") box.Add(read.AllErrors); };
            // In a chained assignment the rightmost target is set first, so RefStartDate changes
            // before StartDate; box keeps every AllErrors change, and its last entry is checked.
            read.StartDate = read.RefStartDate = read.EndDate.Value.AddDays(1); // the period moved forward: a start after the old end, then the end
            Assert.Contains("Data para iniciar a avaliação não pode ser maior que a data para o término.", box.Last());
            read.EndDate = read.RefEndDate = read.StartDate.Value.AddDays(30);
            // With the end 30 days past the new start the rule clears, AllErrors becomes empty and
            // the evaluation is valid again.
            Assert.Equal(("", true), (box.Last(), read.IsValid));
            read = read.Save();
            // Reading the evaluation again shows the moved dates were stored.
            Assert.Equal((read.StartDate, read.RefEndDate), (EVAL.GetEval(eval.Id).StartDate, EVAL.GetEval(eval.Id).RefEndDate));

            read.RefEndDate = read.RefStartDate.Value.AddDays(-1);
            // A reference end one day before the reference start makes the object invalid, and
            // saving it throws.
            Assert.False(read.IsValid);
            Assert.ThrowsAny<Exception>(() => read.Save());

            SCHA edited = colSCHA.GetcolSCHA().Single(s => s.Id == scha.Id); // the schema editor's save updates the evaluations that follow it
            edited.Description = "Revisado";
            // The count of 1 is other, the evaluation that follows the schema automatically; the
            // next line shows its stored schema data changed.
            Assert.Equal(1, edited.Save().EvalsToUpdate);
            Assert.Equal("Revisado", EVAL.GetEval(other.Id).SchemaData.Description);

            EVAL.DeleteEVAL(eval.Id);
            Assert.DoesNotContain(cmdGetMultiEvalInfo.Execute(), e => e.Id == eval.Id);
            // After deletion the evaluation is missing from the list, and fetching it by id
            // throws.
            Assert.ThrowsAny<Exception>(() => EVAL.GetEval(eval.Id));
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void NonUserParticipantsImportedAndRemoved(string kind)
        {
            Db.Use(kind);
            EVAL eval = NewEvaluation(SchemaTests.NewSchema(2, "Liderança"));
            string code = Db.Unique("c");

            // A row with an empty code fails the mandatory check, so nothing is imported and the
            // error names the column.
            NonUserParticipantsImporter missing = Import(eval.Id, "Nome;Código na empresa\nAna;\n", out bool imported);
            Assert.False(imported);
            Assert.Contains(missing.Errors, e => e.Contains("'Código na empresa' não foi informado"));
            // Two rows sharing one code in a single file are rejected, and imported stays false.
            NonUserParticipantsImporter twice = Import(eval.Id, "Nome;Código na empresa\nAna;" + code + "\nBia;" + code + "\n", out imported);
            Assert.False(imported);
            Assert.Contains(twice.Errors, e => e.Contains("não permite valores duplicados"));
            NonUserParticipant ana = Import(eval.Id, "Nome;Código na empresa\nAna;" + code + "\n", out imported).Result.Single();
            // A code already held by a participant of this evaluation is refused: Result stays
            // empty and an error is recorded.
            NonUserParticipantsImporter again = Import(eval.Id, "Nome;Código na empresa\nBia;" + code + "\n", out imported);
            Assert.Empty(again.Result);
            Assert.Contains(again.Errors, e => e.Contains("já há um participante com o código"));

            cmdDeleteMultipleNonUsers.Execute(new List<NonUserParticipant> { ana }, eval.Id); // the groups editor's removal
            // Once ana is deleted her code is free, so the row refused before now imports one
            // participant.
            Assert.Single(Import(eval.Id, "Nome;Código na empresa\nBia;" + code + "\n", out imported).Result);
        }
    }
}

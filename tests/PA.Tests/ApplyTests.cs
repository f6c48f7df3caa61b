/*
 * Tests applying an evaluation, where an evaluator scores an evaluated person. The Scored fixture
 * builds a schema, an evaluation, users, a non-user participant and a group, then has three
 * evaluators score the employee through Score. Score logs in as the evaluator and loads the
 * evaluation and that evaluator's group data. It then builds a unit of work of level uses over
 * every phrase of every factor not denied, selects the levels matching the given values, and
 * saves. The theory calls Db.Use before building the fixture, which leaves ADMIN logged in.
 */
using System;
using System.Linq;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using Xunit;
using static PA.Tests.EvalTests;

namespace PA.Tests
{
    /// <summary>Applying an evaluation (an evaluator scores an evaluated), as ApplyEVALVM and ParticipantEvaluationVM do.</summary>
    public class ApplyTests
    {
        /// <summary>The scored evaluation the apply and report tests share: factors "Comunicação" and "Liderança"; one group with a
        /// main evaluator (Chefe), an auxiliary evaluator (Auxiliar), an evaluated user who evaluates himself (Empregado) and a
        /// non-user evaluated (Terceiro) whom nobody has scored yet.</summary>
        public sealed class Scored
        {
            public SCHA Schema;
            public EVAL Eval;
            public User Boss, Aux, Emp;

            public Scored()
            {
                // The theory below expects each phrase of this schema to have levels 1 to 4.
                Schema = SchemaTests.NewSchema(4, "Liderança", "Comunicação");
                Eval = EvalTests.NewEvaluation(Schema);
                Boss = NewUser("Chefe");
                Aux = NewUser("Auxiliar");
                Emp = NewUser("Empregado");
                // Imports one non-user participant from semicolon-separated text with a header
                // row; Single fails unless exactly one is created.
                NonUserParticipant other = Import(Eval.Id, "Nome;Código na empresa\nTerceiro;" + Db.Unique("t") + "\n", out _).Result.Single();
                NewGroup(Eval, string.Empty, "Equipe", (Boss, Role.Evaluator), (Aux, Role.Auxiliary), (Emp, Role.Evaluated), (other, Role.Evaluated));
                // Only Empregado is scored, by Boss (Liderança 4, Comunicação 2), Aux and himself;
                // Terceiro stays unscored.
                Score(Boss, Eval.Id, "Empregado", "Bom líder", ("Liderança", 4), ("Comunicação", 2));
                Score(Aux, Eval.Id, "Empregado", "Regular", ("Liderança", 2), ("Comunicação", 2));
                Score(Emp, Eval.Id, "Empregado", "Eu", ("Liderança", 3), ("Comunicação", 1));
                Db.LogIn("ADMIN", "ADMIN");
            }
        }

        /// <summary>The evaluator logs in and opens the evaluation, picks for the evaluated, in each factor, the level of the given
        /// value (the notes he gave before come selected), comments and saves. Returns the notes he had given before.</summary>
        public static AVFFRNTUseData[] Score(User evaluator, string evalId, string evaluated, string comment, params (string Factor, float NT)[] levels)
        {
            Db.LogIn(evaluator.LoginId, "pw");
            EVAL eval = EVAL.GetEval(cmdGetEvaluationsForUser.Execute(evaluator.Id).Single(e => e.Id == evalId).Id);
            var data = cmdGetEvalGroupsDataForEvaluation.Execute(evaluator.Id, eval.Id, eval.AllowSelfEvaluation);
            // Factors can be denied for the whole evaluation or, in the filter below, for the
            // group alone; the evaluator is offered neither kind.
            var denied = colDeniedAVF.GetcolDeniedAVF(eval.Id, false).Select(d => d.AVFId).ToList();
            // Single throws unless exactly one of the evaluator's groups holds that name as an
            // evaluated participant.
            EvalGroupData group = data.EvalGroups.Single(g => g.Participations.Any(p => p.Name == evaluated && p.IsEvaluated));
            ParticipationData part = group.Participations.Single(p => p.Name == evaluated);
            UoWParticipantEvaluation uow = UoWParticipantEvaluation.NewUoWParticipantEvaluation(null);
            uow.Notes = colAVFFRNTUse.NewcolAVFFRNTUse();
            foreach (AVFData avf in eval.SchemaData.AVFs.Where(a => !denied.Contains(a.Id) && !group.DeniedAVFs.Any(d => d.AVFId == a.Id)))
                foreach (AVFFRData fr in avf.AVFFRS)
                    foreach (AVFFRNTData nt in fr.AVFFRNTS)
                    {
                        // A note the evaluator gave before is reused, keeping its Id; otherwise a
                        // new use is built with a fresh Id.
                        AVFFRNTUseData given = data.Notes.FirstOrDefault(n => n.ParticipationId == part.Id && n.AVFFRNTId == nt.Id);
                        AVFFRNTUse use = given != null ? AVFFRNTUse.NewAVFFRNTUse(given) : AVFFRNTUse.NewAVFFRNTUse(new AVFFRNTUseData
                        {
                            Id = Guid.NewGuid().ToString("N"), EvalGroupId = group.Id, ParticipationId = part.Id, AVFId = avf.Id, AVFFRId = fr.Id,
                            AVFFRNTId = nt.Id, EvaluatorId = evaluator.Id, EvaluatorCode = evaluator.CustomerCode, EvaluatorName = evaluator.Name,
                            EvaluatorComment = string.Empty, EvaluatedId = string.IsNullOrEmpty(part.UserParticipantId) ? part.NonUserParticipantId : part.UserParticipantId,
                            EvaluatedCode = part.CustomerCode, EvaluatedName = part.Name, EvaluationDate = DateTime.Now, NT = nt.NT, Order = nt.Order
                        }, true);
                        // Value-tuple equality on (factor description, level value): ("Liderança",
                        // 3) selects only level 3 of Liderança.
                        use.IsSelected = levels.Contains((avf.Description, nt.NT));
                        if (use.IsSelected)
                            use.EvaluatorComment = comment;
                        // New unselected levels are left out, but earlier notes are added selected
                        // or not, so their new state goes into the save.
                        if (!use.IsNew || use.IsSelected)
                            uow.Notes.Add(use);
                    }
            uow.MarkMeDirty();
            uow.Save();
            // These are the notes read before saving, not the ones just saved.
            return data.Notes;
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void ScoresAreSavedReadBackAndUpdated(string kind)
        {
            Db.Use(kind);
            Scored s = new Scored();

            AVFFRNTUseData[] first = Score(s.Boss, s.Eval.Id, "Empregado", "Melhorou", ("Liderança", 3), ("Comunicação", 2));
            AVFFRNTUseData[] second = cmdGetEvalGroupsDataForEvaluation.Execute(s.Boss.Id, s.Eval.Id, true).Notes;

            // Boss's fixture notes were Comunicação 2 and Liderança 4, both with the comment "Bom
            // líder".
            Assert.Equal(new float?[] { 2, 4 }, first.Select(n => n.NT).OrderBy(n => n));
            Assert.All(first, n => Assert.Equal(("Bom líder", s.Boss.Id, s.Emp.Id), (n.EvaluatorComment, n.EvaluatorId, n.EvaluatedId)));
            // After rescoring, Liderança 4 is no longer selected and is not read back, so only
            // levels 2 and 3 remain.
            Assert.Equal(new float?[] { 2, 3 }, second.Select(n => n.NT).OrderBy(n => n));
            Assert.All(second, n => Assert.Equal("Melhorou", n.EvaluatorComment));
            // The unchanged Comunicação 2 note kept its Id because Score reused it.
            Assert.Equal(first.Single(n => n.NT == 2).Id, second.Single(n => n.NT == 2).Id);

            Db.LogIn("ADMIN", "ADMIN");
            EVAL eval = EVAL.GetEval(s.Eval.Id);
            // With start and end both today, the evaluation is still listed for the evaluator, as
            // the next assert checks.
            eval.StartDate = eval.EndDate = DateTime.Today; // its first and its last day
            eval = eval.Save();
            Assert.Contains(cmdGetEvaluationsForUser.Execute(s.Boss.Id), e => e.Id == s.Eval.Id);
            Assert.All(eval.SchemaData.AVFs.SelectMany(a => a.AVFFRS), fr => // each phrase's levels in their own order, as the apply window shows them
                Assert.Equal(new float[] { 1, 2, 3, 4 }, fr.AVFFRNTS.OrderBy(n => n.Order).Select(n => n.NT)));
            eval.Suspended = true;
            eval.Save();
            Assert.DoesNotContain(cmdGetEvaluationsForUser.Execute(s.Boss.Id), e => e.Id == s.Eval.Id);
            // A new user outside the group never sees the evaluation.
            Assert.DoesNotContain(cmdGetEvaluationsForUser.Execute(UserTests.NewUser("x").Id), e => e.Id == s.Eval.Id);
        }
    }
}

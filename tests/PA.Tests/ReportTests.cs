/*
 * Checks the data commands behind the reports against the scored evaluation that ApplyTests.Scored
 * builds, for each database kind. Each test builds its own Scored, fetches a report's data through
 * its command, and compares notes, averages and counts with the scores in the class summary.
 * Before the discrepancy averages are read, Distribute sets on the fetched data the allowed
 * factors and note links that the report view model would. Other tests cover when an evaluator may
 * see reports, pending tasks that clear once the remaining evaluated person is scored, and
 * comparison data across two evaluations.
 */
using System;
using System.Linq;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using ClientPA.ViewModels;
using Xunit;
using static PA.Tests.ApplyTests;

namespace PA.Tests
{
    /// <summary>The data each report's commands build from the scored evaluation (Chefe gave Liderança 4 and
    /// Comunicação 2 to Empregado, Auxiliar 2 and 2, Empregado himself 3 and 1). The report view models read Util.App, a WPF
    /// Application, and cannot be built here.</summary>
    public class ReportTests
    {
        /// <summary>Hands each participation its notes, and each note its evaluator's role, as DiscReportCRRPVM does.</summary>
        static void Distribute(DiscRPData d)
        {
            // Allowed factors at evaluation level are the schema's factors minus those denied for
            // the whole evaluation.
            d.AllowedAVFs = d.Eval.SchemaData.AVFs.Where(a => !d.DeniedAvfs.Any(x => x.AVFId == a.Id)).ToArray();
            foreach (EvalGroupData g in d.EvalgroupsData)
            {
                // Each group then removes its own denied factors from the evaluation-level list,
                // so a factor denied at either level is dropped.
                g.AllowedAVFs = d.AllowedAVFs.Where(a => !g.DeniedAVFs.Any(x => x.AVFId == a.Id)).ToArray();
                foreach (ParticipationData p in g.Participations)
                {
                    p.EvalGroup = g;
                    // A participation's notes are those in d.Notas whose ParticipationId matches
                    // it.
                    p.AVFFRNTUseDatas = d.Notas.Where(n => n.ParticipationId == p.Id).ToList();
                    // A note's role comes from its evaluator's participation in the same group. An
                    // auxiliary evaluator is tested first, then the evaluated person
                    // (self-evaluation), and anyone else counts as a committed evaluator. A person
                    // who is both auxiliary and evaluated therefore counts as auxiliary.
                    foreach (AVFFRNTUseData n in p.AVFFRNTUseDatas)
                        n.EvaluatorType = (int)(g.Participations.Any(o => o.UserParticipantId == n.EvaluatorId && o.IsAuxiliaryEvaluator) ? AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator
                            : g.Participations.Any(o => o.UserParticipantId == n.EvaluatorId && o.IsEvaluated) ? AVFFRNTUseData.EvaluatorTypes.OwnerEvaluated : AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator);
                }
            }
        }

        /// <summary>
        /// Notes become (evaluator name, factor description, score) triples sorted by name, then
        /// factor, so comparisons do not depend on the order a command returns them in.
        /// </summary>
        static (string, string, float?)[] Notes(EVAL eval, AVFFRNTUseData[] notes) =>
            notes.Select(n => (n.EvaluatorName, eval.SchemaData.AVFs.Single(a => a.Id == n.AVFId).Description, n.NT)).OrderBy(n => n).ToArray();

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void GeneralReportAveragesOfMainAuxiliaryAndSelfEvaluation(string kind)
        {
            Db.Use(kind);
            Scored s = new Scored();

            DiscRPData d = cmdGetDiscRPData.Execute(s.Eval.Id).Eval;
            Assert.Equal(s.Eval.Title, d.Eval.Title);
            // There are six notes: three evaluators times two factors.
            Assert.Equal(6, d.Notas.Length);
            // What the XML export's lines take from each note (DiscReportCRRPVM): its date and its evaluator's comment.
            Assert.Equal(new[] { ("Auxiliar", "Regular"), ("Chefe", "Bom líder"), ("Empregado", "Eu") },
                d.Notas.Select(n => (n.EvaluatorName, n.EvaluatorComment)).Distinct().OrderBy(n => n));
            // Scored enters its notes on the day the test runs, so each note's date is today.
            Assert.All(d.Notas, n => Assert.Equal(DateTime.Today, n.EvaluationDate.Date));
            Distribute(d);

            // The factor averages follow the main evaluator only: Chefe gave 4 on Liderança (the
            // highest) and 2 on Comunicação (the lowest).
            Assert.Equal((4f, true), (d.AVFMedias["Liderança"].Media, d.AVFMedias["Liderança"].IsMaxMedia));
            Assert.Equal((2f, true), (d.AVFMedias["Comunicação"].Media, d.AVFMedias["Comunicação"].IsMinMedia));
            Assert.Equal(2f, d.MediaDeAvaliadoresAuxEmFatorNaOrg("Liderança"));
            // Liderança across evaluators without the self-score is (4 + 2) / 2 = 3, while the
            // auxiliary alone gave 2.
            Assert.Equal(3f, d.MediaDeAvaliadoresEmFatorNaOrg("Liderança"));
            // The main average is (4 + 2) / 2 = 3; the average over all evaluator notes is (4 + 2
            // + 2 + 2) / 4 = 2.5. The two evaluated persons are Empregado and Terceiro.
            Assert.Equal((3f, 2.5f, 2), (d.MediaDeNotasDeAvaliadoresPrincNaOrg, d.MediaDeNotasDeAvaliadoresNaOrg, d.NumeroDeAvaliadosNaOrg));
            EvalGroupData g = d.EvalgroupsData.Single();
            Assert.Equal((1, 1, 2), (g.NumeroDeAvaliadoresPrincNoGrupo, g.NumeroDeAvaliadoresAuxNoGrupo, g.NumeroDeAvaliadosNoGrupo));
            Assert.Equal(2f, g.MediaDeAvaliadoresAuxEmFatorNoGrupo("Comunicação"));
            ParticipationData emp = g.Participations.Single(p => p.Name == "Empregado");
            // The self-scores are 3 and 1, averaging 2.
            Assert.Equal((3f, 1f, 2f), (emp.NotaDeAutoAvalEmFator("Liderança"), emp.NotaDeAutoAvalEmFator("Comunicação"), emp.MediaDeAutoavaliacoesDeAvaliado));
            // On Empregado the main evaluator averages (4 + 2) / 2 = 3 and the auxiliary (2 + 2) /
            // 2 = 2.
            Assert.Equal((3f, 2f, 6.0), (emp.MediaDeAvaliadoresPrincNoAvaliado, emp.MediaDeAvaliadoresAuxNoAvaliado, emp.PontuacaoDeAvaliadoNoGrupo));
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void NotesReportsOfAllAndOfTheEvaluator(string kind)
        {
            Db.Use(kind);
            Scored s = new Scored();
            string id = s.Eval.Id;

            // An empty evaluator id lists every evaluation. The boss sees this one only after
            // LiberateEvaluatorReports is set and saved.
            Assert.Contains(cmdGetEvaluationsForEvaluatorReport.Execute(""), e => e.Id == id);
            Assert.DoesNotContain(cmdGetEvaluationsForEvaluatorReport.Execute(s.Boss.Id), e => e.Id == id);
            EVAL eval = EVAL.GetEval(id);
            eval.LiberateEvaluatorReports = true;
            eval.Save();
            Assert.Contains(cmdGetEvaluationsForEvaluatorReport.Execute(s.Boss.Id), e => e.Id == id);

            // An empty evaluator id returns every evaluator's notes.
            NotesRPData all = cmdGetNotesRPData.Execute(id, "");
            Assert.Equal(new[] { ("Auxiliar", "Regular"), ("Chefe", "Bom líder"), ("Empregado", "Eu") },
                all.Notas.Select(n => (n.EvaluatorName, n.EvaluatorComment)).Distinct().OrderBy(n => n));
            // With the boss's id, the data names the boss and holds the boss's two scores.
            NotesRPData mine = cmdGetNotesRPData.Execute(id, s.Boss.Id);
            Assert.Equal(("Chefe", s.Boss.CustomerCode), (mine.UserName, mine.UserCode));
            Assert.Equal(new[] { ("Chefe", "Comunicação", (float?)2), ("Chefe", "Liderança", 4) }, Notes(eval, mine.Notas.Where(n => n.EvaluatorId == mine.UserId).ToArray()));
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void PendingTasksUntilEveryoneIsScored(string kind)
        {
            Db.Use(kind);
            Scored s = new Scored();

            WarningsRPData w = cmdGetWarningsRPData.Execute(s.Eval.Id, "");
            // Terceiro, not yet scored, appears in none of the six notes, and the evaluation still
            // has warnings.
            Assert.Equal(6, w.Notas.Length);
            Assert.DoesNotContain(w.Notas, n => n.EvaluatedName == "Terceiro");
            Assert.True(WarningsReportVM.VerifyIfHasWarnings(s.Eval.Id));

            // Once the two remaining evaluators score Terceiro, no warning is left.
            Score(s.Boss, s.Eval.Id, "Terceiro", "", ("Liderança", 1), ("Comunicação", 1));
            Score(s.Aux, s.Eval.Id, "Terceiro", "", ("Liderança", 1), ("Comunicação", 1));
            Db.LogIn("ADMIN", "ADMIN");
            Assert.False(WarningsReportVM.VerifyIfHasWarnings(s.Eval.Id));
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void DiscrepancyAveragesAndEvolutionData(string kind)
        {
            Db.Use(kind);
            Scored s = new Scored();
            EVAL next = EvalTests.NewEvaluation(s.Schema);
            User third = EvalTests.NewUser("Terceiro chefe");
            // All three are plain evaluators here, so in this evaluation every score counts as a
            // main one.
            EvalTests.NewGroup(next, string.Empty, "Equipe", (s.Boss, EvalTests.Role.Evaluator), (s.Aux, EvalTests.Role.Evaluator), (third, EvalTests.Role.Evaluator), (s.Emp, EvalTests.Role.Evaluated));
            Score(s.Boss, next.Id, "Empregado", "", ("Liderança", 2), ("Comunicação", 4));
            Score(s.Aux, next.Id, "Empregado", "", ("Liderança", 2), ("Comunicação", 4));
            Score(third, next.Id, "Empregado", "", ("Liderança", 2), ("Comunicação", 1));
            Db.LogIn("ADMIN", "ADMIN");

            // Discrepancy data between evaluators holds only Chefe's and Auxiliar's notes; the
            // self-evaluation is left out.
            Assert.Equal(new[] { ("Auxiliar", "Comunicação", (float?)2), ("Auxiliar", "Liderança", 2), ("Chefe", "Comunicação", 2), ("Chefe", "Liderança", 4) },
                Notes(s.Eval, cmdGetEvaluatorsDiscRPData.Execute(s.Eval.Id).Notas));
            string noGroups = EvalTests.NewEvaluation(s.Schema).Id;
            // An evaluation without groups gives an empty group list to the averages report and
            // null, not empty, notes to the chart.
            Assert.Empty(cmdGetEvaluatedAVGRPData.Execute(noGroups).EvalgroupsData);
            Assert.Null(cmdGetEvaluatedAVGChartData.Execute(noGroups, "").Notas);
            var all = Notes(s.Eval, cmdGetDiscRPData.Execute(s.Eval.Id).Eval.Notas);
            // The discrepancy, averages report and averages chart commands return the same notes.
            Assert.Equal(all, Notes(s.Eval, cmdGetEvaluatedAVGRPData.Execute(s.Eval.Id).Notas));
            Assert.Equal(all, Notes(s.Eval, cmdGetEvaluatedAVGChartData.Execute(s.Eval.Id).Notas));

            EVALData[] both = cmdGetMultiEvalInfo.Execute().Where(e => e.Id == s.Eval.Id || e.Id == next.Id).ToArray();
            EvalComparisonChartData evolution = cmdGetEvalComparisonChartData.Execute("", "", both);
            // The first evaluation averages only Chefe: 2 and 4. The second averages all three
            // evaluators: Comunicação (4 + 4 + 1) / 3 = 3 and Liderança 2. Sorting by "is next"
            // puts the first evaluation before the second.
            Assert.Equal(new[] { (s.Eval.Id, "Comunicação", (float?)2), (s.Eval.Id, "Liderança", 4), (next.Id, "Comunicação", 3), (next.Id, "Liderança", 2) },
                evolution.Values.Where(v => v.EvaluatedId == s.Emp.Id).Select(v => (v.EvalId, v.AVFDescription, v.AVGPrincNT)).OrderBy(v => v.EvalId == next.Id).ThenBy(v => v.AVFDescription));
        }
    }
}

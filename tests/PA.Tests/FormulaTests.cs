/*
 * Builds a C# class deriving from FEvaluator around one formula, compiles it and records on the
 * formula whether it compiled, its errors and the schema factors it names, then checks that
 * outcome against a database of each kind. TestFormula must run before Save, since Save stores the
 * Verified flag and RefAVFs it set. The second test saves tested formulas, scores an evaluation,
 * prepares the report data by hand and asks an FEvaluator built from that data which feedbacks
 * apply to each evaluated person and to the organization.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using ClientPA.ViewModels;
using CLInterfaces.EvaluationObjectModel;
using MineRex;
using Xunit;

namespace PA.Tests
{
    /// <summary>Formula feedback: a formula tested as the formula dialog tests it, and the feedback of
    /// the verified formulas of a schema on a scored evaluation, as the reports get it (FEvaluator).</summary>
    public class FormulaTests
    {
        /// <summary>
        /// Matches each factor reference written &lt;-name-&gt;; the lazy quantifiers end a match
        /// at the first -&gt;, so "&lt;-A-&gt; + &lt;-B-&gt;" yields two matches. Only the whole
        /// match value is used, not the group.
        /// </summary>
        const string Factor = @"<\-.*?(.*?)\->";

        /// <summary>DISCAVFEXVM.CommandTest (the dialog needs WPF: the same steps): the schema's factors the formula names become
        /// its RefAVFs; the formula, a method of a FEvaluator class, is compiled by Scripting; it is verified when there is
        /// no error, else its errors are kept.</summary>
        internal static CompilerResults TestFormula(DISCAVFEX formula)
        {
            StringBuilder sb = new StringBuilder();
            // The usings take the first eight lines of the generated source, which fixes the line
            // numbers that compiler errors report.
            foreach (string u in new[] { "System", "System.Text", "System.Linq", "System.Text.RegularExpressions", "System.Collections.Generic",
                "ClientPA.ViewModels", "CLInterfaces", "CLInterfaces.EvaluationObjectModel" })
                sb.AppendLine("using " + u + ";");
            sb.AppendLine("public class FeedbacksGlobais:FEvaluator{");
            string sc = formula.Formula.Trim(), parStr = "";
            // Normalize (form C) makes a composed and a decomposed accent give the same factor
            // name.
            MatchCollection matches = Regex.Matches(sc.Normalize(), Factor);
            var factors = new List<string>();
            for (int i = 0; i < matches.Count; i++)
            {
                string name = matches[i].Value.Replace("<-", "").Replace("->", "").Trim();
                // A factor named twice gets one parameter line, so the generated method declares
                // no duplicate local.
                if (!factors.Contains(name))
                {
                    factors.Add(name);
                    parStr += "string _" + Regex.Replace(name.Normalize(), AVF.DescriptionAntiPattern, "_") + " = (string) pars[" + i + "];" + Environment.NewLine;
                }
            }
            // Emptied before refilling, so a formula tested again keeps only the factors its
            // current text names.
            while (formula.RefAVFs.Count > 0)
                formula.RefAVFs.RemoveAt(0);
            // Factors are matched on trimmed description; a name that no factor has adds no
            // RefAVF, yet its parameter line was still generated above.
            foreach (AVF a in colAVF.GetcolAVF(formula.Schema).Where(f => factors.Contains(f.Description.Trim())))
                formula.RefAVFs.AddItem(RefAVF.NewRefAVF(a.Id));
            sb.AppendLine("public bool a" + formula.Id + "(params object[] pars){");
            sb.AppendLine(parStr);
            // The formula body runs under PermitOnly of MyPermissionSet; the finally reverts it
            // even when the formula throws.
            sb.AppendLine("try { MyPermissionSet.PermitOnly();");
            // Each reference becomes the same underscore-prefixed, pattern-cleaned name built for
            // the parameter lines, so the expression reads those locals.
            sc = Regex.Replace(sc.Normalize(), Factor, o => "_" + Regex.Replace(o.Value.Replace("<-", "").Replace("->", "").Trim().Normalize(), AVF.DescriptionAntiPattern, "_"));
            // The cast makes a formula whose value cannot convert to bool a compile error, so it
            // is not verified.
            sb.AppendLine("return (bool)( " + sc + ");");
            sb.AppendLine("} finally {System.Security.CodeAccessPermission.RevertPermitOnly();}");
            sb.AppendLine("}");
            sb.AppendLine("}");
            // References: the assemblies holding FEvaluator and IEvaluationContext, and the one
            // holding Enumerable, for LINQ in formulas.
            string[] refAsm = { typeof(FEvaluator).Assembly.Location, typeof(IEvaluationContext).Assembly.Location, typeof(Enumerable).Assembly.Location };
            CompilerResults r = Scripting.CompileScript(sb.ToString(), refAsm, Scripting.Languages.CSharp);
            // Set on every test, so a formula that now fails loses an earlier true.
            formula.Verified = r.Errors.Count == 0;
            // Each error becomes "text linha: n" plus a newline; the string is empty when there is
            // no error.
            formula.FormulaErrors = string.Concat(r.Errors.Cast<CompilerError>().Select(e => e.ErrorText + " linha: " + e.Line + Environment.NewLine));
            return r;
        }

        /// <summary>A new formula of the schema as the formula dialog fills it.</summary>
        internal static DISCAVFEX NewFormula(SCHA scha, FeedbackScope scope, string formula, string feedback)
        {
            DISCAVFEX f = DISCAVFEX.NewDISCAVFEX(scha);
            f.Description = feedback;
            f.Scope = scope;
            f.Formula = formula;
            f.FB = feedback;
            return f;
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void TestAFormula(string kind)
        {
            Db.Use(kind);
            SCHA scha = SchemaTests.NewSchema(5, "Comunicação");
            // The good formula compares a factor mean with 4; the bad one calls an unknown method,
            // which must give exactly one compile error.
            DISCAVFEX good = NewFormula(scha, FeedbackScope.Evaluated, "MediaDeAvaliadoresPrincEmFatorNoAvaliado(<-Comunicação->) >= 4", "Bom comunicador.");
            DISCAVFEX bad = NewFormula(scha, FeedbackScope.Evaluated, "NotaInexistente(<-Comunicação->) > 1", "Nunca.");

            CompilerResults ok = TestFormula(good);
            CompilerResults error = TestFormula(bad);

            Assert.Empty(ok.Errors);
            Assert.NotNull(ok.CompiledAssembly.GetType("FeedbacksGlobais").GetMethod("a" + good.Id));
            Assert.True(good.IsValid);
            CompilerError e = Assert.Single(error.Errors.Cast<CompilerError>());
            Assert.Equal(14, e.Line);
            Assert.Contains("NotaInexistente", e.ErrorText);
            Assert.Equal(e.ErrorText + " linha: 14" + Environment.NewLine, bad.FormulaErrors);
            Assert.False(bad.IsValid);
            good.Save();
            Assert.True(good.Verified); // the copy still open takes the saved one's data, verified as it
            DISCAVFEX read = colDISCAVFEX.GetcolDISCAVFEX(scha).Single();
            Assert.Equal((FeedbackScope.Evaluated, good.Formula, true, "Bom comunicador."), (read.Scope, read.Formula, read.Verified, read.FB));
            // The saved RefAVF points at the schema's only factor, found through the name inside
            // <-...->.
            Assert.Equal(colAVFInfo.GetcolAVFInfo(scha.Id).Single().Id, read.RefAVFs.Single().AVFId);

            AVF factor = colAVF.GetcolAVF(scha).Single(); // the factor renamed: the formulas that name it follow
            factor.Description = "Comunicação oral";
            factor.Save();
            Assert.Equal("MediaDeAvaliadoresPrincEmFatorNoAvaliado(<-Comunicação oral->) >= 4", colDISCAVFEX.GetcolDISCAVFEX(scha).Single().Formula);
        }

        [Theory, MemberData(nameof(Db.Kinds), MemberType = typeof(Db))]
        public void FormulaFeedbackOfAScoredEvaluation(string kind)
        {
            Db.Use(kind);
            SCHA scha = SchemaTests.NewSchema(5, "Comunicação", "Liderança");
            // Each formula is tested before saving, so it is stored verified and with its RefAVFs.
            foreach (DISCAVFEX f in new[] {
                NewFormula(scha, FeedbackScope.Evaluated, "MediaDeAvaliadoresPrincEmFatorNoAvaliado(<-Comunicação->) >= 4", "Continue comunicando-se bem."),
                NewFormula(scha, FeedbackScope.Evaluated, "MediaDeAvaliadoresPrincEmFatorNoAvaliado(<-Liderança->) >= 4", "Lidera bem."),
                NewFormula(scha, FeedbackScope.Organization, "NumeroDeAvaliadosNaOrg() == 2", "Equipe pequena.") })
            {
                TestFormula(f);
                f.Save();
            }
            User boss = EvalTests.NewUser("Chefe"), ana = EvalTests.NewUser("Ana"), bia = EvalTests.NewUser("Bia");
            EVAL eval = EvalTests.NewEvaluation(scha);
            EvalTests.NewGroup(eval, string.Empty, "Equipe", (boss, EvalTests.Role.Evaluator), (ana, EvalTests.Role.Evaluated), (bia, EvalTests.Role.Evaluated));
            // With Chefe the only evaluator, Ana's Comunicação 5 meets >= 4 and her Liderança 2
            // does not; Bia's 3 and 3 meet neither.
            ApplyTests.Score(boss, eval.Id, "Ana", "", ("Comunicação", 5), ("Liderança", 2));
            ApplyTests.Score(boss, eval.Id, "Bia", "", ("Comunicação", 3), ("Liderança", 3));

            // The report's data and its preparation (DiscReportCRRPVM: the factors allowed, each evaluated's notes)
            DiscRPData data = cmdGetDiscRPData.Execute(eval.Id).Eval;
            // Each group gets the schema's factors as allowed ones, and each participation its
            // group and the notes carrying its own participation and group ids, before the
            // FEvaluator is built.
            foreach (EvalGroupData g in data.EvalgroupsData)
            {
                g.AllowedAVFs = data.Eval.SchemaData.AVFs;
                foreach (ParticipationData p in g.Participations)
                {
                    p.EvalGroup = g;
                    p.AVFFRNTUseDatas = data.Notas.Where(n => n.ParticipationId == p.Id && n.EvalGroupId == g.Id).ToList();
                }
            }
            FEvaluator fev = new FEvaluator().BuildFEvaluator(data);
            string Feedback(ParticipationData p)
            {
                // CurGroup and CurEvaluated are set before invoking, so the one FEvaluator serves
                // each evaluated person in turn.
                fev.CurGroup = p.EvalGroup;
                fev.CurEvaluated = p;
                // Feedbacks of the evaluated-scope formulas that return true, joined with |; an
                // empty string when none holds.
                return string.Join("|", fev.EvaluatedFuncs.Where(ff => ff.Invoke()).Select(ff => ff.Feedback));
            }

            // Only evaluated participations, so Chefe's is left out.
            ParticipationData[] evaluated = data.EvalgroupsData.Single().Participations.Where(p => p.IsEvaluated).ToArray();
            Assert.Equal("Continue comunicando-se bem.", Feedback(evaluated.Single(p => p.UserParticipantId == ana.Id)));
            Assert.Equal("", Feedback(evaluated.Single(p => p.UserParticipantId == bia.Id)));
            // Cleared so the organization formulas run with no current person, after the calls
            // above left Bia's set.
            fev.CurGroup = null;
            fev.CurEvaluated = null;
            // Two evaluated people make NumeroDeAvaliadosNaOrg() == 2 the single organization
            // formula that returns true.
            Assert.Equal("Equipe pequena.", fev.EvalFuncs.Single(ff => ff.Invoke()).Feedback);
        }
    }
}

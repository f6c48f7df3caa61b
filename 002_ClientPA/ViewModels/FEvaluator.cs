/*
 * Turns the verified formulas of an evaluation's schema into generated C# methods, compiles them
 * at run time into a subclass of this evaluator, and sorts the resulting delegates into three
 * lists by scope. BuildFEvaluator writes one bool method per formula, whose factor markers become
 * string arguments. It compiles that source against this assembly, instantiates the subclass and
 * binds each method into a FeedbackFormula. The formula bodies run on that instance, so the public
 * functions below read its shared Data, CurGroup and CurEvaluated. The group and evaluated
 * functions dereference CurGroup and CurEvaluated directly, so those must be set before the
 * formulas that use them are called.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using CLInterfaces;
using CLInterfaces.EvaluationObjectModel;
using MineRex;

namespace ClientPA.ViewModels
{
    /// <summary>The feedback-formula evaluator: compiles the verified formulas (DISCAVFEX) of an evaluation's schema
    /// into a class derived from it, the way DISCAVFEXVM.CommandTest builds its test source, and hands them out by
    /// scope as FeedbackFormula items; the formulas call the functions below on the group and evaluated being reported.</summary>
    public class FEvaluator
    {
        #region Context
        /// <summary>The whole evaluation (organisation scope).</summary>
        public DiscRPData Data { get; set; }
        /// <summary>The group being reported (group scope), or null.</summary>
        public EvalGroupData CurGroup { get; set; }
        /// <summary>The evaluated being reported (evaluated scope), or null.</summary>
        public ParticipationData CurEvaluated { get; set; }

        /// <summary>
        /// Filled by BuildFEvaluator, where each formula goes to exactly one of these three lists
        /// by its Scope. The lists belong to the evaluator that BuildFEvaluator returns, which is a
        /// new instance whenever there are formulas.
        /// </summary>
        public List<FeedbackFormula> EvalFuncs { get; } = new List<FeedbackFormula>();
        public List<FeedbackFormula> GroupFuncs { get; } = new List<FeedbackFormula>();
        public List<FeedbackFormula> EvaluatedFuncs { get; } = new List<FeedbackFormula>();

        /// <summary>What the formulas call around their body. Code access security does not exist on .NET 10
        /// (PermissionSet.PermitOnly throws there), so the formulas run with the program's rights.</summary>
        protected sealed class FormulaPermissionSet
        {
            public void PermitOnly() { }
        }
        /// <summary>
        /// Protected and static, so every generated formula method in the subclass reaches it by
        /// its simple name.
        /// </summary>
        protected static readonly FormulaPermissionSet MyPermissionSet = new FormulaPermissionSet();
        #endregion

        #region Build
        /// <summary>
        /// Copies these seven members of the notes data into a new DiscRPData and builds on that;
        /// any other DiscRPData member keeps its default value.
        /// </summary>
        public FEvaluator BuildFEvaluator(NotesRPData data)
        {
            return BuildFEvaluator(new DiscRPData
            {
                CompanyInfo = data.CompanyInfo, Eval = data.Eval, EvalgroupsData = data.EvalgroupsData, Notas = data.Notas,
                DeniedAvfs = data.DeniedAvfs, AllowedAVFs = data.AllowedAVFs, HasWarnings = data.HasWarnings
            });
        }

        /// <summary>An evaluator of the schema's verified formulas on the data; this one when there is none.</summary>
        public FEvaluator BuildFEvaluator(DiscRPData data)
        {
            // Matches each factor marker from "<-" to the nearest "->". The lazy quantifiers keep
            // "<-a-> > <-b->" as two matches, "<-a->" and "<-b->", instead of one match spanning
            // both.
            const string factor = @"<\-.*?(.*?)\->";
            // A schema with no formula list counts as empty, and unverified or blank formulas are
            // skipped, so they get no method and no delegate.
            var formulas = (data.Eval.SchemaData.DISCAVFEXs ?? new DISCAVFEXData[0]).Where(f => f.Verified && !f.Formula.IsNullOrBlank()).ToList();
            // With no formulas nothing is compiled, and this instance itself receives the data and
            // is returned.
            FEvaluator fev = this;
            // Maps each formula Id to the keys of its factors in order of appearance, kept so each
            // FeedbackFormula gets the argument names its delegate reads by position.
            var pars = new Dictionary<string, object[]>();
            if (formulas.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                // The generated source imports these namespaces, so formulas may use their types
                // and this evaluator's types unqualified.
                foreach (string u in new[] { "System", "System.Text", "System.Linq", "System.Text.RegularExpressions", "System.Collections.Generic", "ClientPA.ViewModels", "CLInterfaces", "CLInterfaces.EvaluationObjectModel" })
                    sb.AppendLine("using " + u + ";");
                // The generated class derives from FEvaluator, so formula bodies call the public
                // functions below and MyPermissionSet without qualification.
                sb.AppendLine("public class FeedbacksGlobais:FEvaluator{");
                foreach (DISCAVFEXData f in formulas)
                {
                    // Each factor named <-name-> is an argument: its name as the data's dictionaries key it
                    string sc = f.Formula.Trim();
                    MatchCollection ms = Regex.Matches(sc.Normalize(), factor);
                    // Each key is the marker text without its arrows, trimmed and normalized, with
                    // every match of AVF.DescriptionAntiPattern replaced by '_'. The body below
                    // applies the same steps, so a declared variable and its uses carry the same
                    // name.
                    var keys = ms.Cast<Match>().Select(m => Regex.Replace(m.Value.Replace("<-", "").Replace("->", "").Trim().Normalize(), AVF.DescriptionAntiPattern, "_")).ToArray();
                    pars[f.Id] = keys;
                    // The method is named "a" plus the formula Id, the name later bound by
                    // Delegate.CreateDelegate. Arguments arrive in pars in the order the factors
                    // appear.
                    sb.AppendLine("public bool a" + f.Id + "(params object[] pars){");
                    for (int i = 0; i < keys.Length; i++)
                        if (Array.IndexOf(keys, keys[i]) == i)
                            sb.AppendLine("string _" + keys[i] + " = (string) pars[" + i + "];");
                    sb.AppendLine("try { MyPermissionSet.PermitOnly();");
                    // Each marker is replaced by '_' plus its key, and the whole expression is
                    // cast to bool. Example, for a name with no character matching
                    // AVF.DescriptionAntiPattern: MediaDeAvaliadoEmFator(<-Lideranca->) > 3
                    // becomes return (bool)( MediaDeAvaliadoEmFator(_Lideranca) > 3); an
                    // expression whose type cannot be cast to bool fails to compile and is
                    // reported below.
                    sb.AppendLine("return (bool)( " + Regex.Replace(sc.Normalize(), factor, o => "_" + Regex.Replace(o.Value.Replace("<-", "").Replace("->", "").Trim().Normalize(), AVF.DescriptionAntiPattern, "_")) + ");");
                    sb.AppendLine("} finally {System.Security.CodeAccessPermission.RevertPermitOnly();}");
                    sb.AppendLine("}");
                }
                sb.AppendLine("}");

                // The compile references the assembly of FEvaluator itself, the one of
                // IEvaluationContext and the one holding Enumerable. That lets the base class, the
                // object model types and LINQ resolve.
                string[] refAsm = { Assembly.GetExecutingAssembly().Location, typeof(IEvaluationContext).Assembly.Location, typeof(Enumerable).Assembly.Location };
                CompilerResults r = Scripting.CompileScript(sb.ToString(), refAsm, Scripting.Languages.CSharp);
                // Any compiler error stops the whole build. One InfoException lists every error,
                // each with its line number in the generated source rather than in the formula
                // text.
                if (r.Errors.Count > 0)
                    throw new InfoException("Há erros nas fórmulas das orientações do esquema desta avaliação:" + Environment.NewLine +
                        string.Join(Environment.NewLine, r.Errors.Cast<CompilerError>().Select(e => e.ErrorText + " linha: " + e.Line)));
                // Created through the generated class's parameterless constructor; from here on
                // fev, not this, is the evaluator that holds the data and the lists.
                fev = (FEvaluator)Activator.CreateInstance(r.CompiledAssembly.GetType("FeedbacksGlobais"));
            }
            // Only Data is set; CurGroup and CurEvaluated stay null until the caller picks the
            // group and the evaluated being reported.
            fev.Data = data;
            foreach (DISCAVFEXData f in formulas)
            {
                // Binds the instance method named "a" plus Id on fev by name. The FeedbackFormula
                // also carries the formula's FB and its factor keys, whose order matches the
                // indexes the method reads.
                var ff = new FeedbackFormula((FeedbackFormulaDelegate)Delegate.CreateDelegate(typeof(FeedbackFormulaDelegate), fev, "a" + f.Id), pars[f.Id], f.FB);
                (f.Scope == FeedbackScope.Evaluated ? fev.EvaluatedFuncs : f.Scope == FeedbackScope.EvaluationGroup ? fev.GroupFuncs : fev.EvalFuncs).Add(ff);
            }
            return fev;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Every evaluated participation of every group, so a person evaluated in two groups
        /// appears twice, once per participation.
        /// </summary>
        IEnumerable<ParticipationData> Evaluateds { get { return Data.EvalgroupsData.SelectMany(x => x.Participations).Where(x => x.IsEvaluated); } }
        /// <summary>
        /// The user participant id when it is set, otherwise the non-user id; this is what decides
        /// whether two participations belong to the same person.
        /// </summary>
        static string Person(ParticipationData x) { return x.UserParticipantId.IsNullOrBlank() ? x.NonUserParticipantId : x.UserParticipantId; }

        /// <summary>True when the current evaluated (in any of its groups) has the given average of main evaluators in the factor.</summary>
        bool EvaluatedHasOrgAverage(string fator, Func<IEnumerable<float?>, float?> pick)
        {
            // Takes the main-evaluator average of each evaluated participation in the factor,
            // dropping those that have no average.
            var medias = Evaluateds.Select(x => new { x, m = x.MediaDeAvaliadoresPrincEmFatorNoAvaliado(fator)?.Media }).Where(o => o.m != null).ToList();
            // The pick is Enumerable.Max or Enumerable.Min, which returns null on an empty
            // sequence of float?, and that null makes the answer false.
            float? best = pick(medias.Select(o => o.m));
            // Ties count. With averages 4.2 for A, 3.1 for B and 4.2 for C, Max gives 4.2 and the
            // answer is true for both A and C. Matching by Person lets the best value come from
            // any of the current person's groups.
            return best != null && medias.Any(o => o.m == best && Person(o.x) == Person(CurEvaluated));
        }
        #endregion

        #region Functions of the formulas
        /// <summary>
        /// Runs the given delegate for a formula and returns its result unchanged.
        /// </summary>
        public bool Execute(ExecuteDelegate function) { return function(); }

        // Evaluated scope
        public float? MaxNotaEmAvaliadoNoGrupo() { return CurEvaluated.MaxNotaEmAvaliadoNoGrupo; }
        public float? MinNotaEmAvaliadoNoGrupo() { return CurEvaluated.MinNotaEmAvaliadoNoGrupo; }
        /// <summary>
        /// True when the group's MaioresAvaliadosPorFator holds a pair whose key is this factor and
        /// whose value is the current evaluated's Id; this needs both CurGroup and CurEvaluated
        /// set.
        /// </summary>
        public bool AvaliadoEMaiorNoFatorNoGrupo(string fator) { return CurGroup.MaioresAvaliadosPorFator.Any(kv => kv.Key == fator && kv.Value == CurEvaluated.Id); }
        public bool AvaliadoEMenorNoFatorNoGrupo(string fator) { return CurGroup.MenoresAvaliadosPorFator.Any(kv => kv.Key == fator && kv.Value == CurEvaluated.Id); }
        /// <summary>
        /// Compares across the whole organisation, not only CurGroup; EvaluatedHasOrgAverage
        /// decides how ties and empty data come out.
        /// </summary>
        public bool AvaliadoEMaiorNoFatorNaOrg(string fator) { return EvaluatedHasOrgAverage(fator, Enumerable.Max); }
        public bool AvaliadoEMenorNoFatorNaOrg(string fator) { return EvaluatedHasOrgAverage(fator, Enumerable.Min); }
        public bool AvaliadoTemMaiorPontuacaoNoGrupo() { return CurEvaluated.AvaliadoTemMaiorPontuacaoNoGrupo(); }
        public bool AvaliadoTemMenorPontuacaoNoGrupo() { return CurEvaluated.AvaliadoTemMenorPontuacaoNoGrupo(); }
        /// <summary>
        /// A missing score becomes 0, so unlike the other score functions this one does not return
        /// null.
        /// </summary>
        public double? PontuacaoDeAvaliadoNoGrupo() { return CurEvaluated.PontuacaoDeAvaliadoNoGrupo ?? 0; }
        public float? NotaDeAutoAvalEmFator(string fator) { return CurEvaluated.NotaDeAutoAvalEmFator(fator); }
        public float? MediaDeAvaliadoresPrincEmFatorNoAvaliado(string fator) { return CurEvaluated.MediaDeAvaliadoresPrincEmFatorNoAvaliado(fator)?.Media; }
        public float? MediaDeAvaliadoresAuxEmFatorNoAvaliado(string fator) { return CurEvaluated.MediaDeAvaliadoresAuxEmFatorNoAvaliado(fator)?.Media; }
        public float? MediaDoAvaliadoEmFatorNoGrupo(string fator) { return CurEvaluated.MediaDoAvaliadoEmFatorNoGrupo(fator)?.Media; }
        /// <summary>
        /// A factor the evaluated has no average for returns null instead of throwing.
        /// </summary>
        public float? MediaDeAvaliadoEmFator(string fator) { return CurEvaluated.MediasDeAvaliadoEmFator.TryGetValue(fator, out float? v) ? v : null; }
        public float? MediaDeAutoavaliacoesDeAvaliado() { return CurEvaluated.MediaDeAutoavaliacoesDeAvaliado; }
        public float? MinMediaDoAvaliadoNoGrupo() { return CurEvaluated.MinMediaDoAvaliadoNoGrupo?.Media; }
        public float? MaxMediaDoAvaliadoNoGrupo() { return CurEvaluated.MaxMediaDoAvaliadoNoGrupo?.Media; }
        public float? MediaDeAvaliadoresPrincNoAvaliado() { return CurEvaluated.MediaDeAvaliadoresPrincNoAvaliado; }
        public float? MediaDeAvaliadoresAuxNoAvaliado() { return CurEvaluated.MediaDeAvaliadoresAuxNoAvaliado; }
        /// <summary>
        /// Comparing with true turns any null answer into false, as in the other EFatorDa
        /// functions.
        /// </summary>
        public bool EFatorDaMinMediaDoAvaliadoNoGrupo(string fator) { return CurEvaluated.EFatorDaMinMediaDoAvaliadoNoGrupo(fator) == true; }
        public bool EFatorDaMaxMediaDoAvaliadoNoGrupo(string fator) { return CurEvaluated.EFatorDaMaxMediaDoAvaliadoNoGrupo(fator) == true; }
        public float? MinNotaDeAutoAval() { return CurEvaluated.MinNotaDeAutoAval; }
        public float? MaxNotaDeAutoAval() { return CurEvaluated.MaxNotaDeAutoAval; }
        public bool EFatorDaMinNotaDeAutoAval(string fator) { return CurEvaluated.EFatorDaMinNotaDeAutoAval(fator) == true; }
        public bool EFatorDaMaxNotaDeAutoAval(string fator) { return CurEvaluated.EFatorDaMaxNotaDeAutoAval(fator) == true; }

        // Group scope
        public float? MinMediaDeAvaliadoresPrincNoGrupo() { return CurGroup.MinMediaDeAvaliadoresPrincNoGrupo?.Media; }
        public float? MaxMediaDeAvaliadoresPrincNoGrupo() { return CurGroup.MaxMediaDeAvaliadoresPrincNoGrupo?.Media; }
        public float? MinMediaDeAvaliadosEmFatorNoGrupo(string fator) { return CurGroup.MinMediaDeAvaliadosNoFator(fator)?.Media; }
        public float? MaxMediaDeAvaliadosEmFatorNoGrupo(string fator) { return CurGroup.MaxMediaDeAvaliadosNoFator(fator)?.Media; }
        public bool EFatorDaMinMediaDeAvaliadoresPrincNoGrupo(string fator) { return CurGroup.EFatorDaMinMediaDeAvaliadoresPrincNoGrupo(fator) == true; }
        public bool EFatorDaMaxMediaDeAvaliadoresPrincNoGrupo(string fator) { return CurGroup.EFatorDaMaxMediaDeAvaliadoresPrincNoGrupo(fator) == true; }
        /// <summary>
        /// Returns the group's highest score; here a null passes through, unlike in
        /// PontuacaoDeAvaliadoNoGrupo.
        /// </summary>
        public double? MaiorPontuacaoDeAvaliadosNoGrupo() { return CurGroup.MaiorPontuacaoGrupo; }
        public double? MenorPontuacaoDeAvaliadosNoGrupo() { return CurGroup.MenorPontuacaoGrupo; }
        public float? MinNotaDeAvaliadoresPrincEmFatorNoGrupo(string fator) { return CurGroup.MinNotaDeAvaliadoresPrincEmFatorNoGrupo(fator); }
        public float? MaxNotaDeAvaliadoresPrincEmFatorNoGrupo(string fator) { return CurGroup.MaxNotaDeAvaliadoresPrincEmFatorNoGrupo(fator); }
        public float? MediaDeAvaliadoresPrincEmFatorNoGrupo(string fator) { return CurGroup.MediaDeAvaliadoresPrincEmFatorNoGrupo(fator)?.Media; }
        public float? MediaDeAvaliadoresAuxEmFatorNoGrupo(string fator) { return CurGroup.MediaDeAvaliadoresAuxEmFatorNoGrupo(fator); }
        public float? MediaDeAvaliadoresEmFatorNoGrupo(string fator) { return CurGroup.MediaDeAvaliadoresEmFatorNoGrupo(fator); }
        public float? MediaDeNotasDeAvaliadoresPrincNoGrupo() { return CurGroup.MediaDeNotasDeAvaliadoresPrincNoGrupo; }
        public float? MediaDeNotasDeAvaliadoresNoGrupo() { return CurGroup.MediaDeNotasDeAvaliadoresNoGrupo; }
        public float? MediaDeNotasDeAvaliadoresAuxNoGrupo() { return CurGroup.MediaDeNotasDeAvaliadoresAuxNoGrupo; }
        public float? MinNotaDeAvaliadoresPrincNoGrupo() { return CurGroup.MinNotaDeAvaliadoresPrincNoGrupo; }
        public float? MaxNotaDeAvaliadoresPrincNoGrupo() { return CurGroup.MaxNotaDeAvaliadoresPrincNoGrupo; }
        public bool EFatorDaMinNotaDeAvaliadoresPrincNoGrupo(string fator) { return CurGroup.EFatorDaMinNotaDeAvaliadoresPrincNoGrupo(fator) == true; }
        public bool EFatorDaMaxNotaDeAvaliadoresPrincNoGrupo(string fator) { return CurGroup.EFatorDaMaxNotaDeAvaliadoresPrincNoGrupo(fator) == true; }
        public int? NumeroDeAvaliadosNoGrupo() { return CurGroup.NumeroDeAvaliadosNoGrupo; }
        public int? NumeroDeAvaliadoresAuxNoGrupo() { return CurGroup.NumeroDeAvaliadoresAuxNoGrupo; }
        public int? NumeroDeAvaliadoresPrincNoGrupo() { return CurGroup.NumeroDeAvaliadoresPrincNoGrupo; }
        public float? MaxMediaDeAvaliadoresAuxNoGrupo() { return CurGroup.MaxMediaDeAvaliadoresAuxNoGrupo; }
        public float? MinMediaDeAvaliadoresAuxNoGrupo() { return CurGroup.MinMediaDeAvaliadoresAuxNoGrupo; }
        public float? MaxMediaDeAvaliadoresNoGrupo() { return CurGroup.MaxMediaDeAvaliadoresNoGrupo; }
        public float? MinMediaDeAvaliadoresNoGrupo() { return CurGroup.MinMediaDeAvaliadoresNoGrupo; }

        // Organisation scope
        public float? MinMediaDeAvaliadoresPrincNaOrg() { return Data.MinMediaDeAvaliadoresPrincNaOrg?.Media; }
        public float? MaxMediaDeAvaliadoresPrincNaOrg() { return Data.MaxMediaDeAvaliadoresPrincNaOrg?.Media; }
        public bool EFatorDaMinMediaDeAvaliadoresPrincNaOrg(string fator) { return Data.EFatorDaMinMediaDeAvaliadoresPrincNaOrg(fator) == true; }
        public bool EFatorDaMaxMediaDeAvaliadoresPrincNaOrg(string fator) { return Data.EFatorDaMaxMediaDeAvaliadoresPrincNaOrg(fator) == true; }
        /// <summary>
        /// Takes the minimum over each group's own minimum in the factor. Min on float? skips
        /// nulls, so groups without an average are ignored; null comes back only when no group has
        /// a value. Example: 2.5, null and 3.0 give 2.5.
        /// </summary>
        public float? MinMediaDeAvaliadosEmFatorNaOrg(string fator) { return Data.EvalgroupsData.Select(x => x.MinMediaDeAvaliadosNoFator(fator)?.Media).Min(); }
        public float? MaxMediaDeAvaliadosEmFatorNaOrg(string fator) { return Data.EvalgroupsData.Select(x => x.MaxMediaDeAvaliadosNoFator(fator)?.Media).Max(); }
        /// <summary>
        /// Same idea over scores: the largest group maximum, with nulls skipped.
        /// </summary>
        public double? MaiorPontuacaoDeAvaliadosNaOrg() { return Data.EvalgroupsData.Select(x => x.MaiorPontuacaoGrupo).Max(); }
        public double? MenorPontuacaoDeAvaliadosNaOrg() { return Data.EvalgroupsData.Select(x => x.MenorPontuacaoGrupo).Min(); }
        public float? MediaDeAvaliadoresPrincEmFatorNaOrg(string fator) { return Data.MediaDeAvaliadoresPrincEmFatorNaOrg(fator); }
        public float? MediaDeAvaliadoresAuxEmFatorNaOrg(string fator) { return Data.MediaDeAvaliadoresAuxEmFatorNaOrg(fator); }
        public float? MediaDeAvaliadoresEmFatorNaOrg(string fator) { return Data.MediaDeAvaliadoresEmFatorNaOrg(fator); }
        public float? MediaDeNotasDeAvaliadoresPrincNaOrg() { return Data.MediaDeNotasDeAvaliadoresPrincNaOrg; }
        public float? MediaDeNotasDeAvaliadoresNaOrg() { return Data.MediaDeNotasDeAvaliadoresNaOrg; }
        public float? MediaDeNotasDeAvaliadoresAuxNaOrg() { return Data.MediaDeNotasDeAvaliadoresAuxNaOrg; }
        public int? NumeroDeAvaliadosNaOrg() { return Data.NumeroDeAvaliadosNaOrg; }
        /// <summary>
        /// Reads a value computed on Data; the organisation functions need only Data, which
        /// BuildFEvaluator sets.
        /// </summary>
        public float? MinMediaDeAvaliadoresAuxNaOrg() { return Data.MinMediaDeAvaliadoresAuxNaOrg; }
        public float? MaxMediaDeAvaliadoresAuxNaOrg() { return Data.MaxMediaDeAvaliadoresAuxNaOrg; }
        public float? MinMediaDeAvaliadoresNaOrg() { return Data.MinMediaDeAvaliadoresNaOrg; }
        public float? MaxMediaDeAvaliadoresNaOrg() { return Data.MaxMediaDeAvaliadoresNaOrg; }
        #endregion
    }
}

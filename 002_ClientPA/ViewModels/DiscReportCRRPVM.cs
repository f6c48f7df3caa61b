/*
 * Builds the rows for the general evaluation report with guidance, and hands them to a report
 * viewer or to an XML file. The constructor does all the work. It filters the evaluation's notes
 * down to the permitted evaluation factors. It pairs each CommitedEvaluator note with the
 * evaluated person's own self-assessment note in the same group and factor, and turns each pair
 * into a detail line holding both notes and their percent discordance. It then runs the feedback
 * formulas at participant, group and evaluation level, adds range-based discordance feedback per
 * factor, and writes the texts onto chosen detail lines. The constructor mutates the DiscRPData it
 * receives, and InitializationProc and ExportLinesToXML only read what it leaves behind.
 */
using Csla.Core;

namespace ClientPA.ViewModels
{

    using BusinessPA;
    using BusinessPA.BusObjects;
    using BusinessPA.DAL;
    using ClientPA.Views;
    using MineRex;
    using RepLib;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Serialization;

    using Auth = BusinessPA.BusObjects.PermissionTypes;

    /// <summary>
    /// Construction either completes all filtering, line building and feedback attachment or throws
    /// InfoException, so a live instance always has at least one detail line.
    /// </summary>
    [NeedsAuthorization(
        "Relatório geral de avaliação com orientações",
        EntityTypes.Report,
        Auth.Print)]
    public class DiscReportCRRPVM : ICRReportDataVM, IBusinessObject
    {
        /// <summary>
        /// Set in the constructor. InitializationProc writes its own copy of the same literal into
        /// the header, so changing this property does not change the printed header.
        /// </summary>
        public string ReportTitle { get; set; }
        /// <summary>
        /// The caller's object, changed in place. The constructor overwrites AllowedAVFs, Notas,
        /// HasWarnings, Feedbacks and possibly CompanyInfo.Company, and it fills arrays on its
        /// groups and participations. InitializationProc reads the header fields from it.
        /// </summary>
        private DiscRPData Data;
        /// <summary>
        /// One row per evaluator note that survives the group and factor joins. Feedback texts are
        /// written onto selected rows rather than into separate rows. The report and the XML export
        /// both use this list.
        /// </summary>
        private List<DiscRPLineDataCR> DetailLines = new List<DiscRPLineDataCR>();


        public DiscReportCRRPVM(DiscRPData evaldata)
        {
            // A null evaldata fails here with NullReferenceException. An empty note set throws
            // before any field of evaldata is changed.
            if (evaldata.Notas == null || evaldata.Notas.Length == 0) { throw new InfoException("Não há dados para emissão deste relatório."); }

            Data = evaldata;

            
            // For a registered installation, the registration name replaces the company name that
            // the header later prints.
            if (Util.App.Registration != null)
            {
                Registration reg = Util.App.Registration as Registration;
                if (reg.RegisteredApp)
                {
                    Data.CompanyInfo.Company = reg.RegistrationName;
                }
            }

            // Only stored here; InitializationProc copies it into the header.
            Data.HasWarnings = WarningsReportVM.VerifyIfHasWarnings(Data.Eval.Id);

            this.ReportTitle = "Relatório geral de avaliação com orientações";
            // Keeps each schema factor unless any entry in DeniedAvfs has the same id, and
            // preserves schema order.
            var avfs = this.Data.Eval.SchemaData.AVFs;
            var ap = new List<AVFData>();
            foreach (var avf in avfs)
            {
                bool add = true;
                foreach (var d in Data.DeniedAvfs) 
                {
                    if (d.AVFId == avf.Id) add = false;
                }
                if (add) ap.Add(avf);
            }
            // AllowedAVFs must be assigned before the query below. That query keeps only notes
            // whose factor is allowed, and the GroupBy on Id keeps the first of any notes sharing
            // an Id, so a note produced twice counts once.
            Data.AllowedAVFs = ap.ToArray();

            //To show only notes for AVFs existent in the Eval Schema.
            var join1 = from n in Data.Notas
                        join a in Data.AllowedAVFs on n.AVFId equals a.Id
                        select n;

            //Correct double karma BUG
            Data.Notas = join1.GroupBy(n => n.Id)
                                       .Select(grp => grp.First()).ToArray();


            // Each group gets a narrower list: the globally allowed factors minus the group's own
            // denied entries.
            foreach (EvalGroupData egd in Data.EvalgroupsData)
            {
                var alowedAvfs = new List<AVFData>();
                foreach (var avf in Data.AllowedAVFs)
                {
                    bool add = true;
                    foreach (var d in egd.DeniedAVFs)
                    {
                        if (d.AVFId == avf.Id) add = false;
                    }
                    if (add) alowedAvfs.Add(avf);
                }
                egd.AllowedAVFs = alowedAvfs.ToArray();

                foreach (ParticipationData pd in egd.Participations)
                {
                    // The back reference is set on every participation, including ones that are
                    // not evaluated.
                    pd.EvalGroup = egd;
                    if (pd.IsEvaluated)
                    {
                        //To show only notes for AVFs existent in the Eval Schema.
                        var join2 = from n in Data.Notas
                                    join a in egd.AllowedAVFs on new { Pid = n.ParticipationId, Gid = n.EvalGroupId, n.AVFId }
                                    equals new { Pid = pd.Id, Gid = egd.Id, AVFId = a.Id }
                                    select n;

                        // Notes for this participation must match its id, the group id and a
                        // factor allowed for this group. Duplicates by note Id are again reduced
                        // to the first.
                        pd.AVFFRNTUseDatas = join2.GroupBy(n => n.Id).Select(grp => grp.First()).ToList();

                        //To show only notes for participants existent in the group.
                        pd.AVFFRNTUseDatas.Join(egd.Participations,
                                             n => new { UId = n.EvaluatorId, Eval = true },
                                             p => new { UId = p.UserParticipantId, Eval = p.IsAuxiliaryEvaluator },
                                             (n, p) => n)
                                             .Select(n => { n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator; return n; }).ToList();
                        // Like the join just above, this runs only for its side effect: ToList
                        // forces the Select, which rewrites EvaluatorType on each note whose
                        // evaluator is a group participant with the flag set. A false flag never
                        // equals the constant true key. Because this pass runs second, a note
                        // whose evaluator is both auxiliary and evaluated ends as OwnerEvaluated.
                        // Notes matching neither pass keep their loaded type.
                        pd.AVFFRNTUseDatas.Join(egd.Participations,
                                             n => new { UId = n.EvaluatorId, Eval = true },
                                             p => new { UId = p.UserParticipantId, Eval = p.IsEvaluated },
                                             (n, p) => n)
                                             .Select(n => { n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.OwnerEvaluated; return n; }).ToList();

                    }
                }
            }
            
            
            // This query is deferred and reads the retyped notes, so it must follow the loop
            // above. Notes retyped to ThirdPartyEvaluator or OwnerEvaluated drop out here, as does
            // any note where the evaluator rated themself.
            var evalNotes = Data.EvalgroupsData.SelectMany(o => o.Participations).SelectMany(p => p.AVFFRNTUseDatas).Where(n => (n.EvaluatorId != n.EvaluatedId) && n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator);
            if (evalNotes.Count() == 0) { throw new InfoException("Nenhuma nota foi dada por avaliador principal ainda nesta avaliação." + Environment.NewLine + "Não há dados para gerar o relatório."); }
            // A self note is any note whose evaluator is the evaluated person, whatever its
            // EvaluatorType.
            var selfNotes = Data.EvalgroupsData.SelectMany(o => o.Participations).SelectMany(p => p.AVFFRNTUseDatas).Where(n => n.EvaluatorId == n.EvaluatedId);

            // A left join, so every evaluator note survives. For example, an evaluator's 8 on
            // factor F for person P in group G pairs with P's own note on F in G; if P has none,
            // EvaluatedNT is null.
            var join3 = from ntUseEvaluator in evalNotes
                            join ntUseEvaluated in selfNotes on
                            new { EGId = ntUseEvaluator.EvalGroupId, PId = ntUseEvaluator.EvaluatedId, AVFId = ntUseEvaluator.AVFId } equals
                            new { EGId = ntUseEvaluated.EvalGroupId, PId = ntUseEvaluated.EvaluatorId, AVFId = ntUseEvaluated.AVFId }
                            into q
                            from d in q.DefaultIfEmpty()
                            select new { NTUseEvaluator = ntUseEvaluator, EvaluatedNT = d == null ? (float?)null : d.NT };

            // An inner join, so an evaluator note whose group id is not in EvalgroupsData is
            // dropped at this step.
            var join4 = from a in join3
                        join eg in Data.EvalgroupsData on a.NTUseEvaluator.EvalGroupId equals eg.Id
                        select new { NTUseEvaluator = a.NTUseEvaluator, EvaluatedNT = a.EvaluatedNT, GroupId = eg.Id, GroupName = eg.Title };

            // An inner join on the global allowed factors, which adds the factor description and
            // drops any note whose factor is missing there.
            var query = from a in join4
                        join d in Data.AllowedAVFs
                        on a.NTUseEvaluator.AVFId equals d.Id
                        select new { NTUseEvaluator = a.NTUseEvaluator, EvaluatedNT = a.EvaluatedNT, GroupId = a.GroupId, GroupName = a.GroupName, AVFId = d.Id, AVFDescription = d.Description };
            // Reached only when every evaluator note was lost in the group or factor join. Passing
            // this check guarantees DetailLines is not empty.
            if (query.Count() == 0) { throw new InfoException("Não há dados suficientes para gerar o retatório." + Environment.NewLine + 
                "Pode não haver notas de avaliadores principais e auto-avaliação num mesmo fator." + Environment.NewLine + 
                "Verifique o 'Relatório de pendências em avaliação' para esta avaliação."); }

            // The CR fields keep nulls, while the Num fields turn them into 0. For an evaluator 8
            // with no self note: EvaluatedNTCR is null and EvaluatedNTNum is 0, PercentDiscCR is
            // null and PercentDiscNum is 0.
            var detailLineQuery = from a in query
                                  select new DiscRPLineDataCR
                                  {
                                      EvalId = Data.Eval.Id,
                                      GroupId = a.GroupId,
                                      GroupName = a.GroupName,
                                      AVFId = a.AVFId,
                                      AVFDescription = a.AVFDescription,

                                      EvaluatorNTCR = a.NTUseEvaluator.NT,
                                      EvaluatorNTNum = a.NTUseEvaluator.NT == null ? 0 : (double)a.NTUseEvaluator.NT,
                                      EvaluatorId = a.NTUseEvaluator.EvaluatorId,
                                      EvaluatorCode = a.NTUseEvaluator.EvaluatorCode,
                                      Evaluator = a.NTUseEvaluator.EvaluatorName,

                                      PercentDiscCR = CalcPercentDiscordance(a.NTUseEvaluator.NT, a.EvaluatedNT),
                                      PercentDiscNum = (a.NTUseEvaluator.NT == null || a.EvaluatedNT == null) ? 0 : (double)CalcPercentDiscordance(a.NTUseEvaluator.NT, a.EvaluatedNT),

                                      EvaluatedNTCR = a.EvaluatedNT,
                                      EvaluatedNTNum = a.EvaluatedNT == null ? 0 : (double)a.EvaluatedNT,
                                      EvaluatedId = a.NTUseEvaluator.EvaluatedId,
                                      EvaluatedCode = a.NTUseEvaluator.EvaluatedCode,
                                      Evaluated = a.NTUseEvaluator.EvaluatedName,
                                      EvaluationDate = a.NTUseEvaluator.EvaluationDate,
                                      EvaluatorComment = a.NTUseEvaluator.EvaluatorComment,
                                      EvaluatorType = a.NTUseEvaluator.EvaluatorType
                                  };

            // Materialized once so that the feedback code below mutates the same row objects the
            // report later reads; re-enumerating the query would build fresh rows.
            this.DetailLines = detailLineQuery.ToList();

            #region Feedback Treatment

            FEvaluator fev = new FEvaluator();
            // The instance returned by BuildFEvaluator replaces the empty one. CurGroup and
            // CurEvaluated are then set as the context before each batch of formula invocations.
            fev = fev.BuildFEvaluator(Data);
            fev.CurEvaluated = null;
            // Shared across groups but reset before each participant's discordance text, so factor
            // headings start fresh per participant.
            string lastAVFDesc = string.Empty;
            foreach (EvalGroupData egd in Data.EvalgroupsData)
            {
                //Avaliação por subordinado
                DiscRPLineDataCR firstEvalGroupEvaluatedLine = null;
                // Group context for the participant formulas. It stays set while the group
                // formulas run after the inner loop.
                fev.CurGroup = egd;
                foreach (ParticipationData pd in egd.Participations)
                {
                    if (pd.IsEvaluated)
                    {
                        DiscRPLineDataCR firstEvaluatedLine = null;
                        var feedbacks = new List<DiscRPFBLine>();
                        fev.CurEvaluated = pd;
                        // Each participant formula is invoked under the current group and
                        // participant context. Only the ones returning true add a line, with blank
                        // feedback text normalized to "".
                        foreach (FeedbackFormula ff in fev.EvaluatedFuncs)
                        {
                            if (ff.Invoke())
                            {
                                feedbacks.Add(new DiscRPFBLine
                                {
                                    AVFName = "",
                                    EvalId = Data.Eval.Id,
                                    EvalGroupId = egd.Id,
                                    ParticipationId = pd.Id,
                                    EvaluatedId = (pd.UserParticipantId.IsNullOrBlank() ? pd.NonUserParticipantId : pd.UserParticipantId),
                                    FB = ff.Feedback.IsNullOrBlank() ? "" : ff.Feedback.Trim(), //Show the lines as we get
                                });
                            }
                        }
                        pd.Feedbacks = feedbacks.ToArray();

                        // The evaluated id is the user id, or the non-user id when the user id is
                        // blank. The participant's formula text is attached to the first detail
                        // line of this group with that id; if there is none, the text is computed
                        // but not shown.
                        firstEvaluatedLine = this.DetailLines.FirstOrDefault(dl => dl.GroupId == egd.Id && dl.EvaluatedId == (pd.UserParticipantId.IsNullOrBlank() ? pd.NonUserParticipantId : pd.UserParticipantId));
                        if (firstEvaluatedLine != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            // Each feedback is preceded by an empty line. AppendLine("") always
                            // adds a newline, so the builder is non-empty exactly when at least
                            // one feedback exists.
                            for (int k = 0; k < pd.Feedbacks.Length; ++k)
                            {
                                var fb = pd.Feedbacks[k];
                                sb.AppendLine("");
                                sb.AppendLine(fb.FB);
                            }
                            if (sb.Length > 0)
                            {
                                firstEvaluatedLine.Feedbacks = sb.ToString();
                                // Only ever set to 1, and only on the one line that carries the
                                // text.
                                firstEvaluatedLine.FeedbacksCount = 1;
                            }
                        }

                        // Discordance feedback matches detail lines by UserParticipantId alone, so
                        // non-user participants get none.
                        if (!pd.UserParticipantId.IsNullOrBlank()) //It's supposed that it's always true
                        {
                            //--begin Feedbacks based on notes and discordances
                            var lines = this.DetailLines.Where(ppl => ppl.EvaluatedId == pd.UserParticipantId && ppl.GroupId == egd.Id).ToList();
                            var discFeedbacks = new List<DiscRPFBLine>();
                            // Each schema discordance rule names one factor, a percent range and a
                            // direction, and is checked against this participant's lines for that
                            // factor.
                            foreach (var d in Data.Eval.SchemaData.DISCAVFs)
                            {
                                // Needs a line that has a self note, because the discordance
                                // compares against it.
                                firstEvaluatedLine = lines.Where(o => o.EvaluatedNTCR != null && o.AVFId == d.AVF.Id).FirstOrDefault();
                                if (firstEvaluatedLine != null)
                                {
                                    // Average ignores null evaluator notes and returns null only
                                    // when all of them are null, which skips the rule.
                                    float? avgEvaluatorNT = lines.Where(o => o.AVFId == d.AVF.Id).Average(o => (float?)o.EvaluatorNTCR);
                                    // The percent uses the evaluators' average against the self
                                    // note. For example, an average of 8 against a self note of 6
                                    // gives 100 - 6/8*100 = 25.
                                    if (avgEvaluatorNT != null)
                                    {
                                        //Calculate percent
                                        float? discPerc = CalcPercentDiscordance(avgEvaluatorNT.Value, ((float?)firstEvaluatedLine.EvaluatedNTCR).Value);
                                        if (discPerc != null)
                                        {
                                            // The ternary assigns only in its true branch.
                                            // discPerc becomes negative when the evaluators'
                                            // average is above the self note and stays
                                            // non-negative otherwise, so 8 against 6 gives -25
                                            // while apc is 25.
                                            var apc = avgEvaluatorNT.Value > ((float?)(firstEvaluatedLine.EvaluatedNTCR)).Value ? discPerc *= -1 : discPerc;
                                            apc = Math.Abs(apc.Value);
                                            // Both range bounds are inclusive and compare against
                                            // the unsigned percent.
                                            if (d.MinPerc <= apc && d.MaxPerc >= apc)
                                            {
                                                // This branch takes equal notes too, because a zero
                                                // percent passes the >= 0 test.
                                                if (d.DiscDir == SentidoDeDiscordancia.AutoevalGreaterThanEval && discPerc >= 0)
                                                {
                                                    DiscRPFBLine df = new DiscRPFBLine
                                                    {
                                                        AVFName = firstEvaluatedLine.AVFDescription,
                                                        EvalGroupId = egd.Id,
                                                        ParticipationId = pd.Id,
                                                        FB = d.FB.IsNullOrBlank() ? "" : d.FB.Trim(),
                                                        EvaluatedId = pd.UserParticipantId
                                                    };
                                                    discFeedbacks.Add(df);
                                                }

                                                // This branch needs a strictly negative sign,
                                                // meaning the evaluators' average is above the self
                                                // note.
                                                if (d.DiscDir == SentidoDeDiscordancia.EvalGreaterThanAutoeval && discPerc < 0)
                                                {
                                                    DiscRPFBLine df = new DiscRPFBLine
                                                    {
                                                        AVFName = firstEvaluatedLine.AVFDescription,
                                                        EvalGroupId = egd.Id,
                                                        ParticipationId = pd.Id,
                                                        FB = d.FB.IsNullOrBlank() ? "" : d.FB.Trim(),
                                                        EvaluatedId = pd.UserParticipantId
                                                    };
                                                    discFeedbacks.Add(df);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // ToList never returns null, so only the count matters here.
                            if (lines != null && lines.Count > 0)
                            {
                                firstEvaluatedLine = lines[0];
                                // Overwritten for each user participant that has lines, so the
                                // group text goes on the first line of the last such participant
                                // in the group.
                                firstEvalGroupEvaluatedLine = firstEvaluatedLine;
                                // Sorting by factor name puts the feedbacks of each factor next to
                                // each other, so the heading is written once per factor.
                                pd.DiscFeedbacks = discFeedbacks.OrderBy(dfb => dfb.AVFName).ToArray(); 
                                lastAVFDesc = string.Empty;
                                StringBuilder sb = new StringBuilder();
                                for (int k = 0; k < pd.DiscFeedbacks.Length; ++k)
                                {
                                    var avf = pd.DiscFeedbacks[k];
                                    sb.AppendLine("");
                                    // For example, two feedbacks on a factor named Teamwork give
                                    // an empty line, TEAMWORK, an empty line and the first text,
                                    // then an empty line and the second text.
                                    if (avf.AVFName != lastAVFDesc)
                                    {
                                        lastAVFDesc = avf.AVFName;

                                        sb.AppendLine(lastAVFDesc.ToUpper());
                                        sb.AppendLine("");
                                        sb.AppendLine(avf.FB);
                                    }
                                    else sb.AppendLine(avf.FB);
                                }
                                if (sb.Length > 0)
                                {
                                    firstEvaluatedLine.DiscFeedbacks = sb.ToString();
                                    firstEvaluatedLine.DiscFeedbacksCount = 1;
                                }
                            }
                            //--End Feedbacks based on notes and discordances
                        }
                    }
                }

                //Avaliação do grupo
                var feedbacksgrp = new List<DiscRPFBLine>();
                // Group formulas run with no current participant.
                fev.CurEvaluated = null;
                foreach (FeedbackFormula ff in fev.GroupFuncs)
                {
                    if (ff.Invoke())
                    {
                        feedbacksgrp.Add(new DiscRPFBLine
                        {
                            EvalId = Data.Eval.Id,
                            EvalGroupId = egd.Id,
                            FB = ff.Feedback.IsNullOrBlank() ? "" : ff.Feedback.Trim() //Show the lines as we get
                        });
                    }
                }
                egd.Feedbacks = feedbacksgrp.ToArray();

                // Falls back to the group's first detail line when no user participant in the
                // group had lines.
                if (firstEvalGroupEvaluatedLine == null) firstEvalGroupEvaluatedLine = this.DetailLines.FirstOrDefault(ld => ld.GroupId == egd.Id);
                if (firstEvalGroupEvaluatedLine != null)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int k = 0; k < egd.Feedbacks.Length; ++k)
                    {
                        var fb = egd.Feedbacks[k];
                        sb.AppendLine("");
                        sb.AppendLine(fb.FB);
                    }
                    if (sb.Length > 0)
                    {
                        firstEvalGroupEvaluatedLine.FeedbacksGP = sb.ToString();
                        firstEvalGroupEvaluatedLine.FeedbacksGPCount = 1;
                    }
                }
            }

            // Evaluation-level formulas run with neither a group nor a participant in context.
            fev.CurEvaluated = null;
            fev.CurGroup = null;
            var feedbacks2 = new List<DiscRPFBLine>();
            foreach (FeedbackFormula ff in fev.EvalFuncs)
            {
                if (ff.Invoke())
                {
                    feedbacks2.Add(new DiscRPFBLine
                    {
                        EvalId = Data.Eval.Id,
                        FB = ff.Feedback.IsNullOrBlank() ? "" : ff.Feedback.Trim() //Show the lines as we get
                    });
                }
            }
            Data.Feedbacks = feedbacks2.ToArray();
            if (Data.Feedbacks.Length > 0)
            {
                // Never null here, because the check after the joins guarantees at least one
                // detail line.
                DiscRPLineDataCR firstLine = DetailLines.FirstOrDefault();
                if (firstLine != null)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int k = 0; k < Data.Feedbacks.Length; ++k)
                    {
                        var fb = Data.Feedbacks[k];
                        sb.AppendLine("");
                        sb.AppendLine(fb.FB);
                    }
                    if (sb.Length > 0)
                    {
                        firstLine.FeedbacksOrg = sb.ToString();
                        firstLine.FeedbacksOrgCount = 1;
                    }
                }
            }
            #endregion

        }

        /// <summary>
        /// Fills the viewer's report info: the main report bound to DetailLines and a single header
        /// subreport. Any exception is shown via Util.ShowEventHandlerError instead of propagating,
        /// which can leave the viewer with a main report and no subreports.
        /// </summary>
        public void InitializationProc(Exhibitor o)
        {
            try
            {
                CReportInfo MainReport = new CReportInfo();
                // The report file is resolved under the Reports folder of the application's common
                // data path.
                MainReport.ReportPath = Util.App.CommonAppData.ApplicationFolderPath + "\\Reports\\DiscCRRPT.rpt";
                MainReport.ReportName = "DiscCRRPT.rpt";
                MainReport.Data = this.DetailLines;
                o.ReportInfo = MainReport;

                CReportInfo Header = new CReportInfo();
                Header.ReportPath = Util.App.CommonAppData.ApplicationFolderPath + "\\Reports\\DiscCRRPTHeader.rpt";
                Header.ReportName = "DiscCRRPTHeader.rpt";
                DefaultRPHeaderData headerdata = new DefaultRPHeaderData();
                headerdata.ImageBoxRPTHeight = 96;
                headerdata.ImageBoxRPTWidth = 96;
                headerdata.EvalTitle = Data.Eval.Title;
                headerdata.Company = Data.CompanyInfo.Company;
                headerdata.ReportTitle = "Relatório geral de avaliação com orientações";
                // A missing date is replaced by 1001-01-01, because the header record takes
                // non-nullable dates.
                headerdata.StartDate = Data.Eval.StartDate.HasValue ? Data.Eval.StartDate.Value : new DateTime(1001, 01, 01);
                headerdata.EndDate = Data.Eval.EndDate.HasValue ? Data.Eval.EndDate.Value : new DateTime(1001, 01, 01);
                headerdata.RefStartDate = Data.Eval.RefStartDate.HasValue ? Data.Eval.RefStartDate.Value : new DateTime(1001, 01, 01);
                headerdata.RefEndDate = Data.Eval.RefEndDate.HasValue ? Data.Eval.RefEndDate.Value : new DateTime(1001, 01, 01);
                headerdata.HasWarnings = Data.HasWarnings;
                headerdata.ImageData = Data.CompanyInfo.ImageData;
                // The header subreport is bound to a one-item list.
                Header.Data = new List<DefaultRPHeaderData>() { headerdata };
                o.SubReportsInfo = new List<CReportInfo> { Header };
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Returns a symmetric percent: null if either note is missing, 0 if they are equal, 100 if
        /// exactly one is 0. Otherwise it returns 100 minus the smaller note as a percent of the
        /// larger. For example, 6 and 8 in either order give 25. The sign is applied by the caller.
        /// </summary>
        private float? CalcPercentDiscordance(float? NTEvaluator, float? NTEvaluated)
        {
                    
            if (NTEvaluator == null || NTEvaluated == null) return null;
            if (NTEvaluator == NTEvaluated) return 0;
            // Reached only with unequal notes, so one of them being zero returns 100 before any
            // division by zero.
            if (NTEvaluated == 0 || NTEvaluator == 0) return 100.0f;
            
            // Divides the smaller note by the larger, keeping the ratio at or below 1 for positive
            // notes.
            if (NTEvaluated > NTEvaluator)
            {
                return 100 - ((NTEvaluator / NTEvaluated) * 100);
            }
            else
            {
                return 100 - ((NTEvaluated / NTEvaluator) * 100);
            }
        }   

        /// <summary>
        /// Serializes DetailLines to XML, renames the tags and inserts a block of field
        /// descriptions after the XML declaration, then overwrites the target file.
        /// </summary>
        public void ExportLinesToXML(string file)
        {
            var ser = new XmlSerializer(typeof(List<DiscRPLineDataCR>));

            MemoryStream stream = new MemoryStream();

            ser.Serialize(stream, DetailLines);

            // The stream must be rewound after serializing, or the reader would start at the end
            // and read nothing.
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);
            // Assumes the serializer's first line is the XML declaration, so the description
            // comments land between the declaration and the root element.
            string s1 = sr.ReadLine();
            string s2 = sr.ReadToEnd();
            // Both replacements act on the raw text, not on parsed tags. They rename element names
            // such as AVFId to EVFId, and they also change any matching text inside values, such
            // as factor descriptions.
            s2 = s2.Replace("DiscRPLineDataCR", "Registro");
            s2 = s2.Replace("AVF", "EVF");
            StringBuilder sb = new StringBuilder();
            sb.Append(s1);
            sb.AppendLine();
            // The descriptions use the renamed field names, so they stay in step with the Replace
            // calls above.
            sb.AppendLine("<!-- Descrição dos campos dos registros  -->");
            sb.AppendLine("<!-- Registro: linha contendo a nota dada pelo avaliador no fator de avaliação para um avaliado, a nota de autoavaliação no mesmo fator e o percentual de discordância entre as notas. -->");
            sb.AppendLine("<!-- EvalId: identificação do processo de avaliação  -->");
            sb.AppendLine("<!-- GroupId: identificação do grupo de avaliação -->");
            sb.AppendLine("<!-- GroupName: nome do grupo de avaliação -->");
            sb.AppendLine("<!-- EVFId: identificação do fator de avaliação -->");
            sb.AppendLine("<!-- EVFDescription: nome do fator de avaliação -->");
            sb.AppendLine("<!-- EvaluatorNTCR: nota dada pelo avaliador -->");
            sb.AppendLine("<!-- EvaluatorNTNum: nota dada pelo avaliador com mais casas decimais -->");
            sb.AppendLine("<!-- EvaluatorId: identificação do avaliador -->");
            sb.AppendLine("<!-- EvaluatorCode: código do avaliador na empresa -->");
            sb.AppendLine("<!-- Evaluator: nome do avaliador -->");
            sb.AppendLine("<!-- PercentDiscCR: percentual de discordância entre a nota do avaliador e do avaliado -->");
            sb.AppendLine("<!-- PercentDiscNum: percentual de discordância entre a nota do avaliador e do avaliado com mais casas decimais. Quando este valor for zero e o valor do campo EvaluatedNTNum também for zero, deve ser desconsiderado. -->");
            sb.AppendLine("<!-- EvaluatedNTCR: nota de autoavaliação -->");
            sb.AppendLine("<!-- EvaluatedNTNum: nota de autoavaliação com mais casas decimais. Quando for zero, é por que não houve autoavaliação no fator já que a nota mínima está acima de zero. -->");
            sb.AppendLine("<!-- EvaluatedId: identificação do avaliado -->");
            sb.AppendLine("<!-- EvaluatedCode: código do avaliado na empresa -->");
            sb.AppendLine("<!-- Evaluated: nome do avaliado -->");
            sb.AppendLine("<!-- EvaluationDate: data da avaliação -->");
            sb.AppendLine("<!-- EvaluatorComment: comentário do avaliador ou autoavaliador -->");
            sb.AppendLine("<!-- EvaluatorType: tipo de avaliador: 0 para Principal; 1 para Auxiliar; 2 para Auto -->");
            sb.AppendLine("<!-- Feedbacks: orientações no que diz respeito ao avaliado (pode ou não haver) -->");
            sb.AppendLine("<!-- FeedbacksCount: uso interno do sistema -->");
            sb.AppendLine("<!-- FeedbacksGP: orientações orientações no que diz respeito ao grupo de avaliação (para desenvolvimentos futuros) -->");
            sb.AppendLine("<!-- FeedbacksGPCount: uso interno do sistema -->");
            sb.AppendLine("<!-- FeedbacksOrg: orientações no que diz respeito à organização como um todo (para desenvolvimentos futuros) -->");
            sb.AppendLine("<!-- FeedbacksOrgCount: uso interno do sistema -->");
            sb.AppendLine("<!-- DiscFeedbacks: Orientações baseadas nas discordâncias entre as notas de avaliação e autoavaliação em todos os fatores para o avaliado no grupo.  -->");
            sb.AppendLine("<!-- DiscFeedbacksCount:  uso interno do sistema  -->");
            sb.AppendLine();
            sb.Append(s2);

            // WriteAllText creates the file or replaces its contents.
            File.WriteAllText(file, sb.ToString());
        }


    }
}

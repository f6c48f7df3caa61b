/*
 * Builds the rows of a report that averages each evaluated person's notes per evaluation factor
 * (AVF), then shows them in a local ReportViewer. The constructor does all the work in order. It
 * drops denied factors for the whole evaluation and then per group, and attaches each evaluated
 * participation's distinct notes. It marks notes from auxiliary evaluators, groups and averages
 * everything, and packs the result into Data.Lines at up to three factors per line. It throws
 * InfoException when there is nothing to show. InitializationProc then binds those lines, company
 * info and parameters to the embedded report, and SubreportProcessing feeds feedback rows to the
 * subreport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessPA.BusObjects;
using BusinessPA.DAL;

using Csla.Core;
using MineRex;
using Microsoft.Reporting.WinForms;
using WFRptViewer;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Declares this view model as needing Read permission on a Report entity; the attribute
    /// carries the display name under which that permission is identified.
    /// </summary>
    [NeedsAuthorizationAttribute("Relatório de médias em avaliação", EntityTypes.Report, PermissionTypes.Read)]
    public class EvaluatedAVGReportVM : IReportDataVM, IBusinessObject
    {
        /// <summary>
        /// Input data that the constructor filters and fills in place (AllowedAVFs, Notas,
        /// HasWarnings, Lines); InitializationProc and SubreportProcessing read it afterwards.
        /// </summary>
        private EvaluatedAVGRPData Data;
        private String ReportTitle { get; set; }

        /// <summary>
        /// Throws InfoException up front when there are no notes at all, and again at the end when
        /// filtering leaves no report line.
        /// </summary>
        public EvaluatedAVGReportVM(EvaluatedAVGRPData notesdata)
        {
            if (notesdata.Notas == null || notesdata.Notas.Length == 0)
            {
                throw new InfoException("Não há dados para emissão deste relatório.");
            }

            this.Data = notesdata; 

            // When the registration says the application is registered, the registered name
            // replaces the company name printed in the report header.
            if ((Util.App.Registration as Registration).RegisteredApp)            
                Data.CompanyInfo.Company = (Util.App.Registration as Registration).RegistrationName;

            // Passed later to the report as the HasWarnings parameter.
            this.Data.HasWarnings = WarningsReportVM.VerifyIfHasWarnings(this.Data.Eval.Id);

            this.ReportTitle = this.Data.Eval.Title;


            // Keeps, in schema order, each AVF whose Id appears in none of the evaluation's
            // DeniedAvfs entries.
            AVFData[] allAVFForAnEval = this.Data.Eval.SchemaData.AVFs;
            List<AVFData> allowedAVFs = new List<AVFData>();
            for (int i = 0; i < allAVFForAnEval.Length; i++)
            {
                AVFData av = allAVFForAnEval[i];
                var isValid = true;
                foreach (DeniedAVFData deniedData in this.Data.DeniedAvfs)
                {
                    if (deniedData.AVFId == av.Id)
                    {
                        isValid = false;
                        break;
                    }
                }
                if (isValid) allowedAVFs.Add(av);
            }
            this.Data.AllowedAVFs = allowedAVFs.ToArray();

            // Keeps only notes where evaluator and evaluated differ and whose AVF is allowed; the
            // grouping that follows collapses notes sharing an Id to the first one met, in input
            // order.
            var allNotes = 
                from n in this.Data.Notas
                where n.EvaluatedId != n.EvaluatorId
                join al in this.Data.AllowedAVFs on n.AVFId equals al.Id
                select n as AVFFRNTUseData;
            // Do a distinct with Ids
            this.Data.Notas = (from n in allNotes
                              group n by n.Id into grp
                              select grp.First() as AVFFRNTUseData).ToArray();

            // Per group, the allowed AVFs are the evaluation-wide allowed set minus that group's
            // own DeniedAVFs, so a factor denied at either level never reaches the group.
            EvalGroupData[] groupsData = this.Data.EvalgroupsData; 
            for (int i = 0; i < groupsData.Length; i++)
            {
                EvalGroupData groupData = groupsData[i];
                List<AVFData> allowedAVFsGrp = new List<AVFData>();
                for (int iav = 0; iav < this.Data.AllowedAVFs.Length; iav++)
                {
                    var avfSource = this.Data.AllowedAVFs[iav];
                    var isValid = true;
                    foreach (DeniedAVFData deniedData in groupData.DeniedAVFs)
                    {
                        if (deniedData.AVFId == avfSource.Id)
                        {
                            isValid = false;
                            break;
                        }
                    }
                    if (isValid)
                        allowedAVFsGrp.Add(avfSource);
                }
                groupData.AllowedAVFs = allowedAVFsGrp.ToArray();

                ParticipationData[] partsData = groupData.Participations;
                for (int ip = 0; ip < partsData.Length; ip++)
                {
                    ParticipationData partData = partsData[ip];
                    // Back-reference from each participation to its group, set for every
                    // participation, evaluated or not.
                    partData.EvalGroup = groupData;
                    if (partData.IsEvaluated)
                    {
                        // Matches notes on all three of participation Id, group Id and an AVF
                        // allowed in this group, so a note lands only in its own participation.
                        var tmp = 
                            from n in this.Data.Notas
                            join av in groupData.AllowedAVFs on
                                new { a = n.ParticipationId, b = n.EvalGroupId, c = n.AVFId }
                                equals 
                                new { a = partData.Id, b = groupData.Id, c = av.Id }
                            select n as AVFFRNTUseData;

                        // Do a distinct with Ids
                        partData.AVFFRNTUseDatas = (from n in tmp.ToList()
                                                    group n by n.Id into grp
                                                    select grp.First() as AVFFRNTUseData).ToList();
                        
                        // Selects this participation's notes whose evaluator is a participant of
                        // the same group flagged as auxiliary evaluator.
                        tmp = 
                            from n in partData.AVFFRNTUseDatas
                            join p in groupData.Participations on new { a = n.EvaluatorId, b = true }
                                equals new { a = p.UserParticipantId, b = p.IsAuxiliaryEvaluator }
                            select n;
                        // The Select is used only for its side effect, and ToList forces the
                        // deferred query to run. Without it no EvaluatorType would change. Because
                        // AVFFRNTUseData is a reference type (it is used with 'as'), the change
                        // lands on the objects held in AVFFRNTUseDatas.
                        tmp.Select(n =>
                            {
                                n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator;
                                return n;
                            }).ToList();                        
                    }
                }
            }

            // Flattens every participation's notes, adds group title and AVF description, and
            // drops self-evaluations. It groups by evaluated, group, AVF and evaluator type, so
            // one AVF can yield two entries: committed and other. The ordering keeps each
            // evaluated/group block and each AVF's entries adjacent, which the packing loop below
            // relies on.
            var allnotes =
                from n in this.Data.EvalgroupsData.SelectMany(g => g.Participations.SelectMany(p => p.AVFFRNTUseDatas)).ToArray()
                join eg in this.Data.EvalgroupsData on n.EvalGroupId equals eg.Id
                select new
                {
                    GroupName = eg.Title,
                    Nota = n
                }
                into grpNote
                join av in this.Data.AllowedAVFs on grpNote.Nota.AVFId equals av.Id
                select new
                {
                    GroupName = grpNote.GroupName,
                    AVFName = av.Description,
                    Nota = grpNote.Nota
                }
                into nts
                where nts.Nota.EvaluatorId != nts.Nota.EvaluatedId
                group nts by new
                {
                    EvaluatedId = nts.Nota.EvaluatedId,
                    EvalGroupId = nts.Nota.EvalGroupId,
                    AVFId = nts.Nota.AVFId,
                    EvaluatorType = nts.Nota.EvaluatorType
                } into ntsg
                select new
                {
                    // Name, code, group name and AVF name come from the first element; each group
                    // has at least one, so First and the later Average cannot fail on an empty
                    // group.
                    EvaluatedId = ntsg.Key.EvaluatedId,
                    EvaluatedName = ntsg.First().Nota.EvaluatedName,
                    EvaluatedCode = ntsg.First().Nota.EvaluatedCode,
                    EvalGroupId = ntsg.Key.EvalGroupId,
                    GroupName = ntsg.First().GroupName,
                    AVFName = ntsg.First().AVFName,
                    AVFId = ntsg.Key.AVFId,
                    EvaluatorType = ntsg.Key.EvaluatorType,
                    Notas = ntsg.ToList()
                } into nsFinal
                orderby nsFinal.EvaluatedName, nsFinal.EvaluatedCode, nsFinal.GroupName, nsFinal.EvalGroupId, nsFinal.AVFName, nsFinal.EvaluatorType
                select nsFinal;

            // Packing state: eid/egid is the evaluated/group of the open line, fid the current
            // AVF, and fcount its slot (1 to 3) in the open line. pcountin1/acountin1 count
            // committed and other averages written to that line.
            var eid = string.Empty;
            var egid = string.Empty;
            var fid = string.Empty;
            const int maxFactors = 3;

            var pcountin1 = 0;
            var acountin1 = 0;
            List<EvaluatedAVGLineData> evaluationLines = null;
            EvaluatedAVGLineData evalLine = null;
            // Starting above maxFactors forces the first note to open a new line.
            var fcount = maxFactors + 1;
            var anotes = allnotes.ToList();
            for (int i = 0; i < anotes.Count; i++)
            {
                var note = anotes[i];
                // A new evaluated or group flushes the open line and its batch into Data.Lines.
                // Resetting fcount to 4 guarantees the next note starts a fresh line even if its
                // AVFId equals the old fid.
                if (eid != note.EvaluatedId || egid != note.EvalGroupId)
                {
                    if (evaluationLines != null)
                    {
                        evalLine.PrincEvaluatorValuesInThisLine = pcountin1;
                        evalLine.AuxEvaluatorValuesInThisLine = acountin1;
                        evaluationLines.Add(evalLine);
                        this.Data.Lines.AddRange(evaluationLines);
                    }
                    evaluationLines = new List<EvaluatedAVGLineData>();
                    fid = string.Empty;
                    fcount = maxFactors + 1;
                    evalLine = null;
                }
                // Only a change of AVF advances the slot, so the committed and other entries of
                // one AVF share a slot. Example with AVFs A, B, C, D each having both types: A
                // gets fcount 5, which opens a line with A in slot 1. B and C take slots 2 and 3.
                // D reaches 4, closes that line and opens a second one with D in slot 1.
                if (fid != note.AVFId) { fid = note.AVFId; fcount++; }                
                if (fcount > maxFactors)
                {
                    if (evalLine != null)
                    {
                        evalLine.PrincEvaluatorValuesInThisLine = pcountin1;
                        evalLine.AuxEvaluatorValuesInThisLine = acountin1;
                        evaluationLines.Add(evalLine);
                    }
                    
                    // eid and egid are updated only here; this stays consistent because every new
                    // evaluated/group block passes through this branch on its first note.
                    evalLine = new EvaluatedAVGLineData();
                    evalLine.EvalId = this.Data.Eval.Id;
                    evalLine.EvaluatedId = note.EvaluatedId;
                    evalLine.EvaluatedName = note.EvaluatedName;
                    evalLine.EvaluatedCode = note.EvaluatedCode;
                    evalLine.EvalGroupId = note.EvalGroupId;
                    evalLine.GroupName = note.GroupName;
                    fcount = 1;
                    eid = note.EvaluatedId;
                    egid = note.EvalGroupId;
                    pcountin1 = 0;
                    acountin1 = 0;
                }
                // Committed evaluator entries fill the principal average of the slot; any other
                // evaluator type, including third-party, fills the auxiliary average.
                switch (fcount)
                {
                    case 1:
                        evalLine.Factor1 = note.AVFName;
                        if (note.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator)
                        {
                            evalLine.AvgPrinc1 = note.Notas.Average(nt => nt.Nota.NT);
                            pcountin1++;
                        }
                        else
                        {
                            evalLine.AvgAux1 = note.Notas.Average(nt => nt.Nota.NT);
                            acountin1++;
                        }
                        break;
                    case 2:
                        evalLine.Factor2 = note.AVFName;
                        if (note.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator)
                        {
                            evalLine.AvgPrinc2 = note.Notas.Average(nt => nt.Nota.NT);
                            pcountin1++;
                        }
                        else
                        {
                            evalLine.AvgAux2 = note.Notas.Average(nt => nt.Nota.NT);
                            acountin1++;
                        }
                        break;
                    case 3:
                        evalLine.Factor3 = note.AVFName;
                        if (note.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator)
                        {
                            evalLine.AvgPrinc3 = note.Notas.Average(nt => nt.Nota.NT);
                            pcountin1++;
                        }
                        else
                        {
                            evalLine.AvgAux3 = note.Notas.Average(nt => nt.Nota.NT);
                            acountin1++;
                        }
                        break;
                    // Unreachable while fcount is kept between 1 and 3 by the branch above.
                    default:
                        break;
                }
            }

            // Flushes the last open line, which the loop only writes when a later note starts a
            // new block.
            if (evaluationLines != null)
            {
                evalLine.PrincEvaluatorValuesInThisLine = pcountin1;
                evalLine.AuxEvaluatorValuesInThisLine = acountin1;
                evaluationLines.Add(evalLine);
                this.Data.Lines.AddRange(evaluationLines);
            }

            if (this.Data.Lines.Count == 0)
            {
                throw new InfoException("Não há dados para gerar o retatório." + Environment.NewLine + "Pode ainda não haver notas de avaliadores para nenhum avaliado." + Environment.NewLine + "Verifique o 'Relatório de pendências em avaliação' para esta avaliação.");
            }
        }

        /// <summary>
        /// Configures the viewer for local processing of the embedded report. The dates are sent
        /// only when they have a value, so the report must treat them as optional. Any exception is
        /// shown through Util.ShowEventHandlerError instead of propagating.
        /// </summary>
        public void InitializationProc(ReportVw o)
        {
            try
            {
                o.Viewer.Reset();
                o.Viewer.ProcessingMode = ProcessingMode.Local;
                o.Viewer.LocalReport.ReportEmbeddedResource = "ClientPA.Reports.EvaluatedAVGRPT.rdlc";
                o.Viewer.LocalReport.EnableExternalImages = true;
                o.Viewer.SetDisplayMode(DisplayMode.PrintLayout);
                o.Viewer.ZoomMode = ZoomMode.FullPage;

                List<ReportParameter> reportParams = new List<ReportParameter>();
                reportParams.Add(new ReportParameter("EvalTitle", Data.Eval.Title, true));
                if (Data.Eval.RefStartDate.HasValue) reportParams.Add(new ReportParameter("RefDataIni", Data.Eval.RefStartDate.ToString(), true));
                if (Data.Eval.RefEndDate.HasValue) reportParams.Add(new ReportParameter("RefDataFim", Data.Eval.RefEndDate.ToString(), true));
                if (Data.Eval.StartDate.HasValue) reportParams.Add(new ReportParameter("DataIni", Data.Eval.StartDate.ToString(), true));
                if (Data.Eval.EndDate.HasValue) reportParams.Add(new ReportParameter("DataFim", Data.Eval.EndDate.ToString(), true));
                reportParams.Add(new ReportParameter("HasWarnings", Data.HasWarnings.ToString(), true));
                o.Viewer.LocalReport.SetParameters(reportParams);

                // The company info is wrapped in a one-item list because a report data source
                // takes a collection.
                o.Viewer.LocalReport.DataSources.Add(new ReportDataSource("CompanyInfoDS", new List<CompanyInfoData>() { Data.CompanyInfo }));
                o.Viewer.LocalReport.DataSources.Add(new ReportDataSource("EvaluatedAVFDS", this.Data.Lines.ToList()));
                o.Viewer.LocalReport.DisplayName = "Relatório de médias de avaliados em fatores de avaliação";
                // Runs SubreportProcessing each time the report asks for subreport data during
                // RefreshReport.
                o.Viewer.LocalReport.SubreportProcessing += new SubreportProcessingEventHandler(SubreportProcessing);                                
                o.Viewer.RefreshReport();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Handles only the DiscFBRPT subreport; other paths get no data source from here.
        /// </summary>
        private void SubreportProcessing(object sr, SubreportProcessingEventArgs e)
        {                        
            try
            {
                List<DiscRPFBLine> notesCuert = new List<DiscRPFBLine>();

                switch (e.ReportPath)
                {
                    case "DiscFBRPT":
                        // Collects the DiscFeedbacks of participations in the requested group
                        // whose user or non-user participant Id equals the EvaluatedId parameter's
                        // first value. If either parameter is absent, the list stays empty.
                        if(e.Parameters["EvalGroupId"] != null &&
                            e.Parameters["EvaluatedId"] != null)
                        notesCuert = Data.EvalgroupsData
                            .SelectMany(gg => gg.Participations)
                            .Where(x => x.EvalGroupId.Equals(e.Parameters["EvalGroupId"].Values[0]) && (x.UserParticipantId .Equals(e.Parameters["EvaluatedId"].Values[0]) || x.NonUserParticipantId.Equals(e.Parameters["EvaluatedId"].Values[0])))
                            .SelectMany(p => p.DiscFeedbacks).ToList();
                        
                        // An empty list is still added, so the subreport always gets a
                        // DiscFeedbacks source.
                        e.DataSources.Add(new ReportDataSource("DiscFeedbacks", notesCuert));                        
                        break;
                    default:
                        break;
                }                    
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        
        /// <summary>
        /// Returns how far two notes differ as a percentage of the larger one, and gives the same
        /// result whichever argument is larger. A missing value gives null, equal values give 0,
        /// and a zero on either side gives 100.
        /// </summary>
        private float? CalcPercentDiscordance(float? NTEvaluator, float? NTEvaluated)
        {
            if (!NTEvaluated.HasValue || !NTEvaluator.HasValue)
                return null;

            if (NTEvaluator == NTEvaluated)
                return 0;

            if (NTEvaluated == 0 || NTEvaluator == 0)
                return 100;

            // Example: evaluator 8 and evaluated 10 give 100 - (8 / 10 × 100) = 20; swapping them
            // also gives 20.
            if (NTEvaluated > NTEvaluator)
                return 100 - ((NTEvaluator / NTEvaluated) * 100);
            else
                return 100 - ((NTEvaluated / NTEvaluator) * 100);
        }


    }
}

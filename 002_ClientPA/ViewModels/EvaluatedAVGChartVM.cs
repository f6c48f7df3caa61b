/*
 * Builds the data for a chart of average scores per evaluated person and evaluation factor, and
 * hands it to a local RDLC report in a WinForms ReportViewer. The constructor does most of the
 * work. It removes notes on factors denied for the evaluation or for a group. It attaches the rest
 * to evaluated participations and tags who gave each note. It then folds them into one
 * EvaluatedChartAvgsGroup per person, group and factor, appended to Data.Lines. InitializationProc
 * is called afterwards to configure the viewer from Data and hook SubreportProcessing, which
 * serves each chart subreport the lines of one person in one group.
 */
namespace ClientPA.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BusinessPA.BusObjects;
    using BusinessPA.DAL;
    using MineRex;
    using Microsoft.Reporting.WinForms;
    using WFRptViewer;

    /// <summary>
    /// The attribute carries the report caption, the Report entity type and the Read permission.
    /// IReportDataVM is what lets a ReportVw drive this class through InitializationProc.
    /// </summary>
    [NeedsAuthorization("Gráficos de médias em avaliação", EntityTypes.Report, PermissionTypes.Read)]
    public class EvaluatedAVGChartVM : IReportDataVM, Csla.Core.IBusinessObject
    {
        /// <summary>
        /// Filled and rewritten by the constructor: Notas, AllowedAVFs, HasWarnings,
        /// CompanyInfo.Company and Lines change here. It is read afterwards by InitializationProc
        /// and SubreportProcessing, so it must be fully built before either runs.
        /// </summary>
        BusinessPA.DAL.EvaluatedAVGChartData Data;

        string ReportTitle
        {
            get;
            set;
        }

        /// <summary>
        /// Runs the whole pipeline eagerly, so a report without usable data fails with
        /// InfoException at construction rather than during rendering. The check on Notas comes
        /// before any other use of notesdata.
        /// </summary>
        public EvaluatedAVGChartVM(EvaluatedAVGChartData notesdata)
        {
            if (notesdata.Notas == null || notesdata.Notas.Count() == 0)
            {
                throw new InfoException("Não há dados para emissão deste relatório.");
            }

            this.Data = notesdata;

            // The cast uses 'as', and the company name is overwritten by the registration name
            // only when RegisteredApp is true; otherwise CompanyInfo keeps the value it came with.
            if ((Util.App.Registration as BusinessPA.BusObjects.Registration).RegisteredApp)
                this.Data.CompanyInfo.Company = (Util.App.Registration as BusinessPA.BusObjects.Registration).RegistrationName;

            // Stored so InitializationProc can pass it to the report as the HasWarnings parameter.
            this.Data.HasWarnings = WarningsReportVM.VerifyIfHasWarnings(this.Data.Eval.Id);

            this.ReportTitle = this.Data.Eval.Title;

            // Allowed factors for the whole evaluation are the schema AVFs whose Id is not listed
            // in DeniedAvfs, in schema order; with no denied entries every AVF is kept.
            AVFData[] avfs = this.Data.Eval.SchemaData.AVFs;
            List<AVFData> allowedavfs = new List<AVFData>();
            foreach (AVFData avf in avfs)
            {
                bool allowed = true;
                foreach (DeniedAVFData denied in this.Data.DeniedAvfs)
                {
                    if (denied.AVFId == avf.Id)
                    {
                        allowed = false;
                        break;
                    }
                }

                if (allowed)
                    allowedavfs.Add(avf);
            }

            this.Data.AllowedAVFs = allowedavfs.ToArray();

            // The inner join drops notes whose AVFId matches no allowed factor. A note would come
            // out twice if two allowed AVFs shared an Id, which the grouping by note Id right
            // after undoes by keeping the first of each Id.
            var iv = from n in this.Data.Notas
                     join al in this.Data.AllowedAVFs on n.AVFId equals al.Id
                     select n;

            this.Data.Notas = (from n in iv
                               group n by n.Id into grp
                               select grp.First()).ToArray();


            // Each group narrows the evaluation-wide list by its own DeniedAVFs, so a factor
            // denied in one group can still be charted for another group.
            foreach (EvalGroupData ed in this.Data.EvalgroupsData)
            {
                List<AVFData> allowedavfs2 = new List<AVFData>();
                for (int j = 0; j < this.Data.AllowedAVFs.Length; j++)
                {
                    AVFData avf = this.Data.AllowedAVFs[j];
                    bool allowed = true;
                    foreach (DeniedAVFData denied in ed.DeniedAVFs)
                    {
                        if (denied.AVFId == avf.Id)
                        {
                            allowed = false;
                            break;
                        }
                    }

                    if (allowed)
                        allowedavfs2.Add(avf);
                }

                ed.AllowedAVFs = allowedavfs2.ToArray();

                foreach (ParticipationData pd in ed.Participations)
                {
                    // The back-reference is set on every participation, including those skipped
                    // just below.
                    pd.EvalGroup = ed;

                    // Only evaluated participations receive notes, since they are the people the
                    // chart is drawn for.
                    if (!pd.IsEvaluated)
                        continue;

                    // A note belongs to this participation only when ParticipationId, EvalGroupId
                    // and AVFId all match pd, this group and a factor allowed in this group. The
                    // anonymous-type keys compare all three properties together.
                    var ivp = from n in this.Data.Notas
                              join av in ed.AllowedAVFs on new { A = n.ParticipationId, B = n.EvalGroupId, C = n.AVFId } equals new { A = pd.Id, B = ed.Id, C = av.Id }
                              select n;

                    // Deduplicated by note Id again, and the result replaces pd's list. The two
                    // statements after this retag evaluators by their participation in the same
                    // group. Notes from an auxiliary evaluator become ThirdPartyEvaluator, then
                    // notes from an evaluated participant become OwnerEvaluated. A person who is
                    // both ends as OwnerEvaluated because that pass runs last. CommitedEvaluator
                    // is never assigned here, so it can only be a type a note already had.
                    pd.AVFFRNTUseDatas = (from n in ivp.ToList()
                                          group n by n.Id into grp
                                          select grp.First()).ToList();

                    (from n in
                         (from n in pd.AVFFRNTUseDatas
                          join p in ed.Participations on n.EvaluatorId equals p.UserParticipantId
                          where
                              p.IsAuxiliaryEvaluator
                          select n)
                     select n).ToList().ForEach(n => n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator);

                    (from n in
                         (from n in pd.AVFFRNTUseDatas
                          join p in ed.Participations on n.EvaluatorId equals p.UserParticipantId
                          where
                              p.IsEvaluated
                          select n)
                     select n).ToList().ForEach(n => n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.OwnerEvaluated);
                }
            }

            // Flattens the notes now attached to every participation of every group into one array
            // used by both groupings below.
            var notas = (from g in this.Data.EvalgroupsData
                         from p in g.Participations
                         from n in p.AVFFRNTUseDatas
                         select n).ToArray();

            // Peer notes: each note is joined to its group title and its factor description, and
            // notes where the evaluator is the evaluated person are dropped. The rest are grouped
            // per evaluated person, group, factor and evaluator type, so each bucket later yields
            // a single value.
            var lesna = (from n in notas
                         join eg in this.Data.EvalgroupsData on n.EvalGroupId equals eg.Id
                         select new { eg.Title, n }
                             into o
                             join av in this.Data.AllowedAVFs on o.n.AVFId equals av.Id
                             select new { GroupName = o.Title, AVFName = av.Description, Nota = o.n }
                             into o
                             where o.Nota.EvaluatorId != o.Nota.EvaluatedId
                             select o).GroupBy(o => new { o.Nota.EvaluatedId, o.Nota.EvalGroupId, o.Nota.AVFId, o.Nota.EvaluatorType });

            // Each bucket becomes a flat record. Name, code, group name and factor name come from
            // its first note, which is consistent because every note in a bucket shares the
            // evaluated person, group and factor. Notas keeps all notes for averaging.
            var lesnaa = (from nts in lesna
                          select new
                          {
                              EvaluatedId = nts.Key.EvaluatedId,
                              EvaluatedName = nts.First().Nota.EvaluatedName,
                              EvaluatedCode = nts.First().Nota.EvaluatedCode,
                              EvalGroupId = nts.Key.EvalGroupId,
                              GroupName = nts.First().GroupName,
                              AVFName = nts.First().AVFName,
                              AVFId = nts.Key.AVFId,
                              EvaluatorType = nts.Key.EvaluatorType,
                              Notas = nts.ToList()
                          }).ToList();

            // Self-assessments pass through the same joins and grouping, but only notes whose
            // evaluator is the evaluated person are kept.
            var lesnaa2 = (from nts in
                               (from n in notas
                                join eg in this.Data.EvalgroupsData on n.EvalGroupId equals eg.Id
                                select new { eg.Title, n }
                                    into o
                                    join av in this.Data.AllowedAVFs on o.n.AVFId equals av.Id
                                    select new { GroupName = o.Title, AVFName = av.Description, Nota = o.n }
                                    into o
                                    where o.Nota.EvaluatorId == o.Nota.EvaluatedId
                                    select o).GroupBy(o => new { o.Nota.EvaluatedId, o.Nota.EvalGroupId, o.Nota.AVFId, o.Nota.EvaluatorType })
                           select new
                           {
                               EvaluatedId = nts.Key.EvaluatedId,
                               EvaluatedName = nts.First().Nota.EvaluatedName,
                               EvaluatedCode = nts.First().Nota.EvaluatedCode,
                               EvalGroupId = nts.Key.EvalGroupId,
                               GroupName = nts.First().GroupName,
                               AVFName = nts.First().AVFName,
                               AVFId = nts.Key.AVFId,
                               EvaluatorType = nts.Key.EvaluatorType,
                               Notas = nts.ToList()
                           }).ToList();

            // A self note and peer notes from other evaluated participants can share one key with
            // type OwnerEvaluated. They stay as two records, and the stable OrderBy keeps the peer
            // record ahead of the self record appended here.
            lesnaa.AddRange(lesnaa2);

            // peid and gid hold the person and group of the batch being filled, fid the factor of
            // the open line; they drive the control breaks in the loop below.
            string peid = string.Empty;
            string gid = string.Empty;
            string fid = string.Empty;
            // agrs2 gathers the closed factor lines of the current person and group; line is the
            // factor line still being filled and is added to agrs2 only when closed.
            List<EvaluatedChartAvgsGroup> agrs2 = null;
            EvaluatedChartAvgsGroup line = null;
            // This order places all records of one person and group together, factors by name
            // within them. That lets the loop close lines and batches purely on key changes;
            // ordering by EvaluatorType also keeps one factor's records adjacent.
            var sorted = (from o in lesnaa
                          orderby o.EvaluatedName, o.EvaluatedCode, o.GroupName, o.EvalGroupId, o.AVFName, o.EvaluatorType
                          select o).ToList();

            for (int i = 0; i < sorted.Count; i++)
            {
                var e = sorted[i];
                // Person or group changed: the open line is closed and the batch goes to
                // Data.Lines. Clearing fid makes the next step open a fresh line even if the
                // factor Id matches the previous group's last factor.
                if (peid != e.EvaluatedId || gid != e.EvalGroupId)
                {
                    if (agrs2 != null)
                    {
                        agrs2.Add(line);
                        this.Data.Lines.AddRange(agrs2);
                    }

                    agrs2 = new List<EvaluatedChartAvgsGroup>();
                    fid = string.Empty;
                    line = null;
                }

                // A new factor within the batch: the previous line is closed, and a new one starts
                // with all three values at zero, so a factor with no auxiliary notes shows AvgAux
                // 0.
                if (fid != e.AVFId)
                {
                    fid = e.AVFId;

                    if (line != null)
                    {
                        agrs2.Add(line);
                        line = null;
                    }

                    if (line == null)
                    {
                        line = new EvaluatedChartAvgsGroup();
                        line.EvalId = this.Data.Eval.Id;
                        line.EvaluatedId = e.EvaluatedId;
                        line.EvaluatedName = e.EvaluatedName;
                        line.EvaluatedCode = e.EvaluatedCode;
                        line.EvalGroupId = e.EvalGroupId;
                        line.GroupName = e.GroupName;
                        // peid and gid are only updated when a line is opened, which a batch break
                        // triggers because fid was cleared.
                        peid = e.EvaluatedId;
                        gid = e.EvalGroupId;
                        line.Factor = e.AVFName;
                        line.Autoeval = 0;
                        line.AvgAux = 0;
                        line.AvgPrinc = 0;
                    }
                }

                // Example for one person, group and factor: committed-evaluator notes 8 and 6 give
                // AvgPrinc 7, one auxiliary note 9 gives AvgAux 9, and a self note 5 gives
                // Autoeval 5. A peer record tagged OwnerEvaluated holds no self note, so
                // FirstOrDefault returns null and Autoeval is left as it was. Other types change
                // nothing.
                switch (e.EvaluatorType)
                {
                    case (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator:
                        line.AvgPrinc = e.Notas.Average(nt => nt.Nota.NT);
                        break;
                    case (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator:
                        line.AvgAux = e.Notas.Average(nt => nt.Nota.NT);
                        break;
                    case (int)AVFFRNTUseData.EvaluatorTypes.OwnerEvaluated:
                        var nota2 = e.Notas.FirstOrDefault(nt => nt.Nota.EvaluatorId == nt.Nota.EvaluatedId);

                        if (nota2 != null)
                            line.Autoeval = nota2.Nota.NT;

                        break;
                }
            }

            // The last batch has no following key change to flush it, so it is added here; agrs2
            // is still null only when there were no records.
            if (agrs2 != null)
            {
                agrs2.Add(line);
                this.Data.Lines.AddRange(agrs2);
            }

            // Catches input that passed the first check but lost every note to the factor filters
            // or to the evaluated-participation join.
            if (this.Data.Lines.Count == 0)
            {
                throw new InfoException("Não há dados para gerar o retatório." +
                    Environment.NewLine +
                    "Verifique o 'Relatório de pendências em avaliação' para esta avaliação."
                    );
            }
        }

        /// <summary>
        /// Repeats the same pipeline step for step. A call passing only the data binds to the other
        /// constructor, because C# prefers the candidate that needs no default arguments, so this
        /// one is reached only when the bool is given explicitly.
        /// </summary>
        public EvaluatedAVGChartVM(EvaluatedAVGChartData notesdata, bool dummy = false)
        {
            if (notesdata.Notas == null || notesdata.Notas.Count() == 0)
            {
                throw new InfoException("Não há dados para emissão deste relatório.");
            }

            this.Data = notesdata;

            if ((Util.App.Registration as BusinessPA.BusObjects.Registration).RegisteredApp)
                this.Data.CompanyInfo.Company = (Util.App.Registration as BusinessPA.BusObjects.Registration).RegistrationName;

            // Computed from the evaluation Id alone, independent of the filtering that follows.
            this.Data.HasWarnings = WarningsReportVM.VerifyIfHasWarnings(this.Data.Eval.Id);

            this.ReportTitle = this.Data.Eval.Title;

            AVFData[] avfs = this.Data.Eval.SchemaData.AVFs;
            List<AVFData> allowedavfs = new List<AVFData>();
            foreach (AVFData avf in avfs)
            {
                bool allowed = true;
                foreach (DeniedAVFData denied in this.Data.DeniedAvfs)
                {
                    if (denied.AVFId == avf.Id)
                    {
                        allowed = false;
                        break;
                    }
                }

                if (allowed)
                    allowedavfs.Add(avf);
            }

            this.Data.AllowedAVFs = allowedavfs.ToArray();

            var iv = from n in this.Data.Notas
                     join al in this.Data.AllowedAVFs on n.AVFId equals al.Id
                     select n;

            // From here on Data.Notas holds only notes on evaluation-allowed factors, one per Id;
            // the per-group joins below read this narrowed array.
            this.Data.Notas = (from n in iv
                               group n by n.Id into grp
                               select grp.First()).ToArray();


            foreach (EvalGroupData ed in this.Data.EvalgroupsData)
            {
                List<AVFData> allowedavfs2 = new List<AVFData>();
                for (int j = 0; j < this.Data.AllowedAVFs.Length; j++)
                {
                    AVFData avf = this.Data.AllowedAVFs[j];
                    bool allowed = true;
                    foreach (DeniedAVFData denied in ed.DeniedAVFs)
                    {
                        if (denied.AVFId == avf.Id)
                        {
                            allowed = false;
                            break;
                        }
                    }

                    if (allowed)
                        allowedavfs2.Add(avf);
                }

                ed.AllowedAVFs = allowedavfs2.ToArray();

                foreach (ParticipationData pd in ed.Participations)
                {
                    pd.EvalGroup = ed;

                    if (!pd.IsEvaluated)
                        continue;

                    var ivp = from n in this.Data.Notas
                              join av in ed.AllowedAVFs on new { A = n.ParticipationId, B = n.EvalGroupId, C = n.AVFId } equals new { A = pd.Id, B = ed.Id, C = av.Id }
                              select n;

                    // Same dedup and evaluator retagging as the other constructor; the retagging
                    // mutates the notes themselves, so the shared Notas array sees the new types
                    // too.
                    pd.AVFFRNTUseDatas = (from n in ivp.ToList()
                                          group n by n.Id into grp
                                          select grp.First()).ToList();

                    (from n in
                         (from n in pd.AVFFRNTUseDatas
                          join p in ed.Participations on n.EvaluatorId equals p.UserParticipantId
                          where
                              p.IsAuxiliaryEvaluator
                          select n)
                     select n).ToList().ForEach(n => n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator);

                    (from n in
                         (from n in pd.AVFFRNTUseDatas
                          join p in ed.Participations on n.EvaluatorId equals p.UserParticipantId
                          where
                              p.IsEvaluated
                          select n)
                     select n).ToList().ForEach(n => n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.OwnerEvaluated);
                }
            }

            var notas = (from g in this.Data.EvalgroupsData
                         from p in g.Participations
                         from n in p.AVFFRNTUseDatas
                         select n).ToArray();

            var lesna = (from n in notas
                         join eg in this.Data.EvalgroupsData on n.EvalGroupId equals eg.Id
                         select new { eg.Title, n }
                             into o
                             join av in this.Data.AllowedAVFs on o.n.AVFId equals av.Id
                             select new { GroupName = o.Title, AVFName = av.Description, Nota = o.n }
                             into o
                             where o.Nota.EvaluatorId != o.Nota.EvaluatedId
                             select o).GroupBy(o => new { o.Nota.EvaluatedId, o.Nota.EvalGroupId, o.Nota.AVFId, o.Nota.EvaluatorType });

            var lesnaa = (from nts in lesna
                          select new
                          {
                              EvaluatedId = nts.Key.EvaluatedId,
                              EvaluatedName = nts.First().Nota.EvaluatedName,
                              EvaluatedCode = nts.First().Nota.EvaluatedCode,
                              EvalGroupId = nts.Key.EvalGroupId,
                              GroupName = nts.First().GroupName,
                              AVFName = nts.First().AVFName,
                              AVFId = nts.Key.AVFId,
                              EvaluatorType = nts.Key.EvaluatorType,
                              Notas = nts.ToList()
                          }).ToList();

            // Self records are built separately so they survive the peer filter above and can feed
            // Autoeval.
            var lesnaa2 = (from nts in
                               (from n in notas
                                join eg in this.Data.EvalgroupsData on n.EvalGroupId equals eg.Id
                                select new { eg.Title, n }
                                    into o
                                    join av in this.Data.AllowedAVFs on o.n.AVFId equals av.Id
                                    select new { GroupName = o.Title, AVFName = av.Description, Nota = o.n }
                                    into o
                                    where o.Nota.EvaluatorId == o.Nota.EvaluatedId
                                    select o).GroupBy(o => new { o.Nota.EvaluatedId, o.Nota.EvalGroupId, o.Nota.AVFId, o.Nota.EvaluatorType })
                           select new
                           {
                               EvaluatedId = nts.Key.EvaluatedId,
                               EvaluatedName = nts.First().Nota.EvaluatedName,
                               EvaluatedCode = nts.First().Nota.EvaluatedCode,
                               EvalGroupId = nts.Key.EvalGroupId,
                               GroupName = nts.First().GroupName,
                               AVFName = nts.First().AVFName,
                               AVFId = nts.Key.AVFId,
                               EvaluatorType = nts.Key.EvaluatorType,
                               Notas = nts.ToList()
                           }).ToList();

            lesnaa.AddRange(lesnaa2);

            string peid = string.Empty;
            string gid = string.Empty;
            string fid = string.Empty;
            List<EvaluatedChartAvgsGroup> agrs2 = null;
            EvaluatedChartAvgsGroup line = null;
            var sorted = (from o in lesnaa
                          orderby o.EvaluatedName, o.EvaluatedCode, o.GroupName, o.EvalGroupId, o.AVFName, o.EvaluatorType
                          select o).ToList();

            for (int i = 0; i < sorted.Count; i++)
            {
                var e = sorted[i];
                // A break on either key alone is enough, so the same person in two groups yields
                // two separate batches.
                if (peid != e.EvaluatedId || gid != e.EvalGroupId)
                {
                    if (agrs2 != null)
                    {
                        agrs2.Add(line);
                        this.Data.Lines.AddRange(agrs2);
                    }

                    agrs2 = new List<EvaluatedChartAvgsGroup>();
                    fid = string.Empty;
                    line = null;
                }

                if (fid != e.AVFId)
                {
                    fid = e.AVFId;

                    if (line != null)
                    {
                        agrs2.Add(line);
                        line = null;
                    }

                    if (line == null)
                    {
                        line = new EvaluatedChartAvgsGroup();
                        line.EvalId = this.Data.Eval.Id;
                        line.EvaluatedId = e.EvaluatedId;
                        line.EvaluatedName = e.EvaluatedName;
                        line.EvaluatedCode = e.EvaluatedCode;
                        line.EvalGroupId = e.EvalGroupId;
                        line.GroupName = e.GroupName;
                        peid = e.EvaluatedId;
                        gid = e.EvalGroupId;
                        line.Factor = e.AVFName;
                        line.Autoeval = 0;
                        line.AvgAux = 0;
                        line.AvgPrinc = 0;
                    }
                }

                // AvgPrinc and AvgAux are plain means over each bucket's notes; Autoeval takes a
                // single self note rather than a mean.
                switch (e.EvaluatorType)
                {
                    case (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator:
                        line.AvgPrinc = e.Notas.Average(nt => nt.Nota.NT);
                        break;
                    case (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator:
                        line.AvgAux = e.Notas.Average(nt => nt.Nota.NT);
                        break;
                    case (int)AVFFRNTUseData.EvaluatorTypes.OwnerEvaluated:
                        var nota2 = e.Notas.FirstOrDefault(nt => nt.Nota.EvaluatorId == nt.Nota.EvaluatedId);

                        if (nota2 != null)
                            line.Autoeval = nota2.Nota.NT;

                        break;
                }
            }

            // Flushes the final open line and batch that the loop leaves pending.
            if (agrs2 != null)
            {
                agrs2.Add(line);
                this.Data.Lines.AddRange(agrs2);
            }

            if (this.Data.Lines.Count == 0)
            {
                throw new InfoException("Não há dados para gerar o retatório." +
                    Environment.NewLine +
                    "Verifique o 'Relatório de pendências em avaliação' para esta avaliação."
                    );
            }
        }

        /// <summary>
        /// Must run after construction, since it reads Data.Lines and the evaluation fields the
        /// constructor prepared. Reset clears earlier viewer state before the embedded RDLC is
        /// loaded in local processing mode.
        /// </summary>
        public void InitializationProc(ReportVw o)
        {
            try
            {
                o.Viewer.Reset();
                o.Viewer.ProcessingMode = ProcessingMode.Local;
                o.Viewer.LocalReport.ReportEmbeddedResource = "ClientPA.Reports.EvaluatedAVGChart.rdlc";
                o.Viewer.LocalReport.EnableExternalImages = true;
                o.Viewer.SetDisplayMode(DisplayMode.PrintLayout);
                o.Viewer.ZoomMode = ZoomMode.Percent;
                // EvalTitle and HasWarnings are always sent; each date is sent only when it has a
                // value, formatted by Nullable ToString under the current culture.
                List<ReportParameter> parameters = new List<ReportParameter>();

                parameters.Add(new ReportParameter("EvalTitle", this.Data.Eval.Title));

                if (this.Data.Eval.RefStartDate.HasValue)
                    parameters.Add(new ReportParameter("RefDataIni", this.Data.Eval.RefStartDate.ToString()));

                if (this.Data.Eval.RefEndDate.HasValue)
                    parameters.Add(new ReportParameter("RefDataFim", this.Data.Eval.RefEndDate.ToString()));

                if (this.Data.Eval.StartDate.HasValue)
                    parameters.Add(new ReportParameter("DataIni", this.Data.Eval.StartDate.ToString()));

                if (this.Data.Eval.EndDate.HasValue)
                    parameters.Add(new ReportParameter("DataFim", this.Data.Eval.EndDate.ToString()));

                // The bool is passed as its text, True or False.
                parameters.Add(new ReportParameter("HasWarnings", this.Data.HasWarnings.ToString()));

                // Parameters and data sources are set before RefreshReport so the first render
                // already has them.
                o.Viewer.LocalReport.SetParameters(parameters);
                // Company info is wrapped in a one-item list so it can serve as a data source.
                // dsCategories receives every line here; subreports later receive a filtered
                // subset under the same name.
                o.Viewer.LocalReport.DataSources.Add(new ReportDataSource("dsCompanyInfo", new List<CompanyInfoData>() { this.Data.CompanyInfo }));
                o.Viewer.LocalReport.DataSources.Add(new ReportDataSource("dsCategories", this.Data.Lines.ToList()));

                o.Viewer.LocalReport.DisplayName = "Gráficos de médias de avaliados em fatores de avaliação";
                // Attached before RefreshReport, because subreport data is requested while the
                // report is being processed.
                o.Viewer.LocalReport.SubreportProcessing += new SubreportProcessingEventHandler(this.SubreportProcessing);

                o.Viewer.RefreshReport();
            }
            catch (Exception ex)
            {
                // Any failure in setup is shown through Util.ShowEventHandlerError instead of
                // propagating to the caller.
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Raised during rendering for each subreport instance. It adds dsCategories only for
        /// subEvaluatedAVGChart and only when both EvalGroupId and EvaluatedId parameters are
        /// present; otherwise no data source is added here.
        /// </summary>
        private void SubreportProcessing(object sr, Microsoft.Reporting.WinForms.SubreportProcessingEventArgs e)
        {
            try
            {
                List<EvaluatedChartAvgsGroup> jes = new List<EvaluatedChartAvgsGroup>();
                string subname = e.ReportPath;

                if (subname == "subEvaluatedAVGChart")
                {
                    if (e.Parameters["EvalGroupId"] != null && e.Parameters["EvaluatedId"] != null)
                    {
                        // Matches on the first value of each parameter, giving one person's factor
                        // lines in one group, in the order the constructor appended them to Lines.
                        jes = this.Data.Lines.Where(o => o.EvalGroupId == e.Parameters["EvalGroupId"].Values[0] && o.EvaluatedId == e.Parameters["EvaluatedId"].Values[0]).ToList();
                        e.DataSources.Add(new Microsoft.Reporting.WinForms.ReportDataSource("dsCategories", jes));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors raised while supplying subreport data are reported the same way rather
                // than thrown into the viewer's processing.
                Util.ShowEventHandlerError(ex);
            }
        }
    }
}

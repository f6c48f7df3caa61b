/*
 * Builds the rows of a report that compares each grade an evaluator gave an evaluated person on a
 * factor with the average grades of main and auxiliary evaluators for the same group, person and
 * factor, then feeds those rows to a local ReportViewer. The constructor does all the data work.
 * It narrows the factors to those allowed for the evaluation and then for each group, keeps only
 * grades on those factors, and tags grades from auxiliary evaluators. It then averages grades by
 * group, person, factor and evaluator type and stores the resulting lines in Data.
 * InitializationProc reads Data.Lines and the evaluation fields, so it relies on the constructor
 * having finished. CalcPercentDisc turns each grade and average into a percentage difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csla.Core;
using System.Data.SqlClient;
using System.Data;
using MineRex;
using WFRptViewer;
using Microsoft.Reporting.WinForms;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using System.ComponentModel;

namespace ClientPA.ViewModels {
  [NeedsAuthorization("Discrepâncias entre avaliadores principais e auxiliares", EntityTypes.Report, PermissionTypes.Read)]
  public class EvaluatorsDiscReportVM : IReportDataVM, IBusinessObject
  {
    /// <summary>
    /// Throws InfoException at once when there are no grades. A second InfoException at the end
    /// covers the case where the filtering removes every line.
    /// </summary>
    public EvaluatorsDiscReportVM(EvaluatorsDiscRPData data)
    {
      if (data.Notas == null || data.Notas.Length == 0)
        throw new InfoException("Não há dados para emissão deste relatório.\r\nVerifique se há notas dadas nesta avaliação por avaliadores e avaliadores auxiliares\r\nnos mesmos fatores de ao menos um avaliado.\r\nConsulte o relatório de tarefas pendentes para esta avaliação.");

      this.Data = data;

      // When the application is registered, the company name shown in the report header is
      // replaced by the registration name.
      if ((Util.App.Registration as Registration).RegisteredApp)
        this.Data.CompanyInfo.Company = (Util.App.Registration as Registration).RegistrationName;

      //Get if this evaluation has warnings
      Data.HasWarnings = WarningsReportVM.VerifyIfHasWarnings(Data.Eval.Id);

      this.ReportTitle = this.Data.Eval.Title;

      //Define quais fatores o avaliador poderá ver como opção na emissão deste relatório.

      #region AVFs
      var avfs = this.Data.Eval.SchemaData.AVFs;
      // The global allowed list holds every schema factor whose Id does not appear in
      // Data.DeniedAvfs.
      var aAVFs = new List<AVFData>();

      for (int i = 0; i < avfs.Length; i++)
      {
        var aAVF = avfs[i] as AVFData;
        var havfj = true;
        foreach (DeniedAVFData daVFD in Data.DeniedAvfs)
        {
          if (daVFD.AVFId == aAVF.Id)
          {
            havfj = false;
            break;
          }
        }

        if (havfj)
          aAVFs.Add(aAVF);
      }

      Data.AllowedAVFs = aAVFs.ToArray();

      // The inner join drops grades on factors that are not allowed. Grouping by grade Id and
      // taking the first keeps a single copy if the join yields the same grade more than once, for
      // example when two allowed entries share an Id.
      var listaQry = from n in Data.Notas
                     join al in Data.AllowedAVFs on n.AVFId equals al.Id
                     select n;

      Data.Notas = listaQry.GroupBy(n => n.Id).Select(grp => grp.First()).ToArray();

      #endregion

      // Each group narrows the global allowed factors further by its own DeniedAVFs, so a factor
      // denied in one group can still appear in another.
      foreach (var grupo in Data.EvalgroupsData)
      {
        var aAVFs1 = new List<AVFData>();
        for (int j = 0; j < Data.AllowedAVFs.Length; j++)
        {
          var aAVF = Data.AllowedAVFs[j];
          var havfj = true;
          foreach (DeniedAVFData daVFD in grupo.DeniedAVFs)
          {
            if (daVFD.AVFId == aAVF.Id)
            {
              havfj = false;
              break;
            }
          }
          if (havfj)
            aAVFs1.Add(aAVF);
        }
        grupo.AllowedAVFs = aAVFs1.ToArray();

        foreach (var participacao in grupo.Participations)
        {
          participacao.EvalGroup = grupo;

          if (participacao.IsEvaluated == true)
          {

            // A grade belongs to this participation only when its ParticipationId, EvalGroupId and
            // AVFId all match this participation, this group and one of the group's allowed
            // factors. The result is deduplicated by grade Id and stored on the participation.
            var qParEvfO = from n in Data.Notas
                           join av in grupo.AllowedAVFs on new { EVGId = n.ParticipationId, G = n.EvalGroupId, A = n.AVFId } equals new { EVGId = participacao.Id, G = grupo.Id, A = av.Id }
                           select n;
            var lParEvfO = qParEvfO.ToList();

            var qPart = lParEvfO.GroupBy(n => n.Id).Select(grp => grp.First());

            var lPaatFrntL = qPart.ToList();

            participacao.AVFFRNTUseDatas = lPaatFrntL;

            // The join finds grades whose evaluator is a participant of the same group flagged as
            // an auxiliary evaluator, and the Select sets their EvaluatorType to
            // ThirdPartyEvaluator. The change happens as a side effect on the grade objects, and
            // ToList is what forces the deferred query to run.
            var r = (from n in participacao.AVFFRNTUseDatas
                     join p in grupo.Participations
                     on new { C = n.EvaluatorId, X = true }
                     equals new { C = p.UserParticipantId, X = (bool)p.IsAuxiliaryEvaluator }
                     select n).Select(n =>
                     {
                       n.EvaluatorType = (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator;
                       return n;
                     }
                                    ).ToList();
          }
        }
      }

      // Flattens the filtered grades of every participation in every group into the single array
      // that all later queries read.
      AVFFRNTUseData[] notas = Data.EvalgroupsData.SelectMany(g => g.Participations.SelectMany(p=>p.AVFFRNTUseDatas)).ToArray();

      // Averages grade values per group, evaluated person, factor and evaluator type. For example,
      // two type 0 grades of 8 and 6 for the same person and factor give Media 7.
      var Rslt = from n in notas
                 group n by new 
                 {
                   IdG = n.EvalGroupId,
                   IdEd = n.EvaluatedId,
                   IdAvf = n.AVFId,
                   ET = n.EvaluatorType
                 } into g
                 select new { 
                   AVFId = g.Key.IdAvf,
                   EvalGroupId = g.Key.IdG,
                   EvaluatedId = g.Key.IdEd,
                   EvaluatorType = g.Key.ET,
                   Media = (from ng in g select ng.NT).ToList().Average()
                 };

      // Each grade is left-joined to the type 0 average (MediaPrinc) and then to the type 1
      // average (MediaAux), and a missing average becomes null instead of dropping the grade.
      // Grouping by grade Id keeps one row per grade. The final inner join with EvalgroupsData
      // adds the group title, so a grade whose group Id is not in EvalgroupsData is dropped.
      var lP = from nt in
                 (from nt in notas
                                join m in Rslt
                                on new { EG = nt.EvalGroupId, E = nt.AVFId, Ed = nt.EvaluatedId, ET = (int)0 } 
                                equals new { EG = m.EvalGroupId, E = m.AVFId, Ed = m.EvaluatedId, ET = m.EvaluatorType } 
                                into pm
                                from m1 in pm.DefaultIfEmpty()
                                select new
                                {
                                  nt.Id,
                                  NT = (float)nt.NT,
                        EvaluatorId = nt.EvaluatorId,
                        Evaluator = nt.EvaluatorName,
                        EvaluatorCode = nt.EvaluatorCode,
                        EvaluatedId = nt.EvaluatedId,
                        Evaluated = nt.EvaluatedName,
                        EvaluatedCode = nt.EvaluatedCode,
                        EvalGroupId = nt.EvalGroupId,
                        EvaluatorType = nt.EvaluatorType,
                        EvaluatorComment = nt.EvaluatorComment,
                        AVFId = nt.AVFId,
                        MediaPrinc = m1 == null ? (float?)null : m1.Media
                      }
                     into nt
                     join m in Rslt
                     on new { EG = nt.EvalGroupId, E = nt.AVFId, Ed = nt.EvaluatedId, ET = (int)1 } 
                     equals new { EG = m.EvalGroupId, E = m.AVFId, Ed = m.EvaluatedId, ET = m.EvaluatorType } 
                     into jj
                                from m1 in jj.DefaultIfEmpty()
                                select new
                                {
                                  IdNT = nt.Id,
                                  NT = nt.NT,
                        EvaluatorId = nt.EvaluatorId,
                        Evaluator = nt.Evaluator,
                        EvaluatorCode = nt.EvaluatorCode,
                        EvaluatedId = nt.EvaluatedId,
                        Evaluated = nt.Evaluated,
                        EvaluatedCode = nt.EvaluatedCode,
                        EvalGroupId = nt.EvalGroupId,
                        EvaluatorType = nt.EvaluatorType,
                        EvaluatorComment = nt.EvaluatorComment,
                        AVFId = nt.AVFId,
                        MediaPrinc = nt.MediaPrinc==null?(float?)null:nt.MediaPrinc,
                        MediaAux = m1 == null ? (float?)null : m1.Media
                      } into na group na by na.IdNT into o select o.First())
                 join g in Data.EvalgroupsData on nt.EvalGroupId equals g.Id
                           select new { Nota = nt, GroupName = g.Title };

         // The inner join with AllowedAVFs supplies the factor description. Each line then carries
         // the grade, both averages and the grade's percentage distance from each average.
         var l = from k in (from nt in lP
                  join a in Data.AllowedAVFs on nt.Nota.AVFId equals a.Id
                  select new { Nota = nt.Nota, GroupName = nt.GroupName, AVFName = a.Description }
                    ) select new EvaluatorsDiscLineData
                {
                  EvalId = Data.Eval.Id,
                  AuxEvaluatorsAVG = k.Nota.MediaAux == null ? (float?)null : k.Nota.MediaAux,
                  AVFDescription = k.AVFName,
                  AVFId = k.Nota.AVFId,
                  Evaluated = k.Nota.Evaluated,
                  EvaluatedCode = k.Nota.EvaluatedCode,
                  EvaluatedId = k.Nota.EvaluatedId,
                  Evaluator = k.Nota.Evaluator,
                  EvaluatorCode = k.Nota.EvaluatorCode,
                  EvaluatorComment = k.Nota.EvaluatorComment,
                  EvaluatorId = k.Nota.EvaluatorId,
                  EvaluatorNT = k.Nota.NT,
                  EvaluatorsAVG = k.Nota.MediaPrinc == null ? (float?)null : k.Nota.MediaPrinc,
                  EvaluatorType = k.Nota.EvaluatorType,
                  GroupId = k.Nota.EvalGroupId,
                  GroupName = k.GroupName,
                  PercentDiscAux = CalcPercentDisc(k.Nota.NT, k.Nota.MediaAux),
                  PercentDiscPrin = CalcPercentDisc(k.Nota.NT, k.Nota.MediaPrinc)
                };

      // data and Data point to the same object here, so the check below sees the list just
      // assigned.
      Data.Lines = l.ToList();

      if (data.Lines.Count == 0)
        throw new InfoException("Não há dados para gerar o retatório.\r\nVerifique o 'Relatório de pendências em avaliação' para esta avaliação.");
    }

    /// <summary>
    /// Returns null when there is no average, 0 when the grade equals the average, and 100 when
    /// either value is zero. Otherwise it returns the absolute difference against the average
    /// rounded to two decimals, divided by that average when the average is higher and by the grade
    /// otherwise, as a percentage. For example, grade 6 and average 7.5 give 1.5 / 7.5 = 20, and
    /// grade 9 and average 7.5 give 1.5 / 9 ≈ 16.67.
    /// </summary>
    private float? CalcPercentDisc(float? NTEvaluator, float?average) 
    {
      if (average==null)
        return null;
      else if(NTEvaluator == average )
        return 0;
      else if (average == 0 || NTEvaluator == 0)
        return (float?)100;
      else
      {
        double avgn = Math.Round(((double)average), 2);
        double Dif = Math.Abs(avgn - (float)NTEvaluator);

        if(average>((double)NTEvaluator))
          return (float)(((Dif / avgn) * 100)) ;
        else
          return (float)((Dif / (double)(float)NTEvaluator) * 100);

      }
    }

    /// <summary>
    /// Returns 0 when both values are equal, including when both are null, and 100 when either is
    /// zero. It returns null when one is null and the other is non-zero. Otherwise it returns 100
    /// minus the smaller over the larger times 100, so grades 6 and 8 give 100 − 75 = 25.
    /// </summary>
    private float? CalcPercentDiscordance(float? NTEvaluator, float? NTEvaluated)
    {
      if (NTEvaluator == NTEvaluated)
        return 0;
      else if (NTEvaluated == 0 || NTEvaluator == 0)
        return (float?)100;
      else if (NTEvaluated == null || NTEvaluator == null)
        return null;
      else if (NTEvaluated > NTEvaluator)
        return (((((float)(100)) - ((((NTEvaluator / NTEvaluated) as float?) * (float?)100) as float?))));
      else
        return (((((float)(100)) - ((((((NTEvaluated / NTEvaluator) as float?) * (float?)100) as float?)))))); 
    }

        /// <summary>
        /// Holds the input together with the values the constructor computes (AllowedAVFs, filtered
        /// Notas, HasWarnings and Lines), which the report setup reads.
        /// </summary>
        public EvaluatorsDiscRPData Data { get; set; }

        private string ReportTitle { get; set; }


        public void InitializationProc(ReportVw o)
        {
            try
            {
                // Reset clears the report definition, parameters and data sources left from any
                // earlier use of the viewer before this report is loaded.
                o.Viewer.Reset();
                o.Viewer.ProcessingMode = ProcessingMode.Local;
                // The report definition is loaded from an embedded resource, so this string must
                // match the resource's namespace-qualified name in the assembly.
                o.Viewer.LocalReport.ReportEmbeddedResource = "ClientPA.Reports.EvaluatorsDiscRPT.rdlc";
                o.Viewer.LocalReport.ShowDetailedSubreportMessages = true;
                o.Viewer.LocalReport.EnableExternalImages = true;
                o.Viewer.SetDisplayMode(DisplayMode.PrintLayout);
                o.Viewer.ZoomMode = ZoomMode.FullPage;

                var l = new List<ReportParameter>();
                l.Add(new ReportParameter("EvalTitle", this.Data.Eval.Title, true));
                // Each date parameter is sent only when the evaluation has that date, formatted by
                // DateTime.ToString with the current culture.
                if (Data.Eval.RefStartDate.HasValue)
                    l.Add(new ReportParameter("RefDataIni", Data.Eval.RefStartDate.ToString(), true));
                if (Data.Eval.RefEndDate.HasValue)
                    l.Add(new ReportParameter("RefDataFim", Data.Eval.RefEndDate.ToString(), true));
                if (Data.Eval.StartDate.HasValue)
                    l.Add(new ReportParameter("DataIni", Data.Eval.StartDate.ToString(), true));
                if (Data.Eval.EndDate.HasValue)
                    l.Add(new ReportParameter("DataFim", Data.Eval.EndDate.ToString(), true));
                l.Add(new ReportParameter("HasWarnings", Data.HasWarnings.ToString(), true));

                o.Viewer.LocalReport.SetParameters(l);

                // Data source names must match the dataset names declared in the rdlc definition
                // for local processing to bind the lists to the report.
                o.Viewer.LocalReport.DataSources.Add(new ReportDataSource("CompanyInfoDS", new List<CompanyInfoData> { Data.CompanyInfo }));
                o.Viewer.LocalReport.DataSources.Add(new ReportDataSource("EvaluatorsDiscDS", this.Data.Lines.ToList()));

                o.Viewer.LocalReport.DisplayName = "Relatório de discrepâncias entre notas de avaliadores principais e auxiliares";
                o.Viewer.LocalReport.SubreportProcessing += SubreportProcessing;

                // Any exception during setup is shown through Util.ShowEventHandlerError instead
                // of propagating to the caller.
                o.Viewer.RefreshReport();
            }
            catch (Exception x)
            { Util.ShowEventHandlerError(x); }
        }

        private void SubreportProcessing(object sr, Microsoft.Reporting.WinForms.SubreportProcessingEventArgs e)
        {
            try
            {
            }
            catch (Exception x)
            { Util.ShowEventHandlerError(x); }
        }

    }
}

/*
 * Builds the rows of a report that lists evaluation tasks still missing a Notas entry, and loads
 * them into a local ReportViewer. The constructor takes a WarningsRPData, puts in the registered
 * company name, and runs DoTasks. DoTasks narrows the AVFs per evaluation and per group, filters
 * the Notas, and tags participations. It then pairs each evaluator task with the participants it
 * must evaluate, and keeps the pairs that have no matching Notas entry. DoTasks writes these
 * results back into the shared data object, so InitializationProc depends on the constructor
 * having filled Lines and HasWarnings. VerifyIfHasWarnings reuses DoTasks in a mode that returns
 * before any lines are built.
 */
using BusinessPA.BusObjects;
using Csla;
using static MineRex.Util;
using Microsoft.Reporting.WinForms;
using RepLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using WFRptViewer;
using BusinessPA.DAL;
using System.Threading.Tasks;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Marked with NeedsAuthorization as a Report entity requiring Execute permission. It
    /// implements IReportDataVM so that a ReportVw can hand its viewer to InitializationProc.
    /// </summary>
    [NeedsAuthorization("Relatório de tarefas pendentes em avaliação", EntityTypes.Report, PermissionTypes.Execute)]
    public class WarningsReportVM : IReportDataVM, Csla.Core.IBusinessObject
    {


        #region Report Data
        /// <summary>
        /// Serves as both input and output: DoTasks overwrites its AllowedAVFs, Notas, HasWarnings
        /// and per-group data, and the constructor stores the resulting lines in Lines.
        /// </summary>
        private WarningsRPData Data;
        #endregion


        #region Read-only properties
        private string ReportTitle { get; set; }
        
        #endregion


        #region Constructors

        /// <summary>
        /// DoTasks must run here, before InitializationProc, because the report parameters and the
        /// WarningsDS source read the values it leaves in Data.
        /// </summary>
        public WarningsReportVM(WarningsRPData data)
        {
            Data = data;


            /* Registered User */
            if ((MineRex.Util.App.Registration as Registration).RegisteredApp)
            {

                // The company name is replaced only for a registered app; otherwise the
                // CompanyInfo passed in is kept as it is.
                Data.CompanyInfo.Company = (MineRex.Util.App.Registration as Registration).RegistrationName;

            }

            ReportTitle = Data.Eval.Title;



            bool Warnings;
            // The out flag is ignored because Data.HasWarnings already holds the same answer, and
            // InitializationProc reads it from there.
            Data.Lines = DoTasks(data, out Warnings);
        }
        /// <summary>
        /// Returns the pending-task lines, and sets HasWarnings to true when there is at least one.
        /// With QueryingHasWarnings true, it returns an empty list as soon as Data.HasWarnings is
        /// known. It mutates data in place.
        /// </summary>
        private static List<WarningLineData> DoTasks(WarningsRPData data, out bool HasWarnings, bool QueryingHasWarnings = false)
        {
            List<WarningLineData> ret = new List<WarningLineData>();

            var d = data;
            

            var AVFs = d.Eval.SchemaData.AVFs;
            List<AVFData> RealAuthorized = new List<AVFData>();
            // An AVF is kept unless its Id appears in DeniedAvfs. For example, AVFs {A, B, C} with
            // B denied leave AllowedAVFs {A, C}.
            foreach (var a in AVFs)
            {
                bool IsRealAuthorized = true;
                foreach (var da in d.DeniedAvfs)
                {
                    if (da.AVFId == a.Id)
                    {
                        IsRealAuthorized = false;
                        break;
                    }
                }
                if (IsRealAuthorized)
                    RealAuthorized.Add(a);
            }

            d.AllowedAVFs = RealAuthorized.ToArray();


            // Keeps only the Notas entries whose AVFId is in AllowedAVFs. The GroupBy on Id
            // followed by First leaves one entry per Id.
            var fit = (from n in d.Notas
                       join av in d.AllowedAVFs on
                   n.AVFId equals av.Id
                       select n);
            d.Notas = fit.GroupBy(n => n.Id).Select(grp => grp.First()).ToArray();
            

            // Preenchimento completo
            
            foreach(var eg in d.EvalgroupsData)
            {
                List<AVFData> RealAuthorized2 = new List<AVFData>();
                // The group-level list starts from the evaluation-level AllowedAVFs, so a group
                // can only narrow it further. For example, {A, C} with C denied in the group gives
                // {A}.
                for (int e = 0; e < d.AllowedAVFs.Length; e++)
                {
                    var a = d.AllowedAVFs[e];
                    bool IsRealAuthorized = true;
                    foreach (var da in eg.DeniedAVFs)
                    {
                        if (da.AVFId == a.Id)
                        {
                            IsRealAuthorized = false;
                            break;
                        }
                    }
                    if (IsRealAuthorized)
                        RealAuthorized2.Add(a);
                }
                eg.AllowedAVFs = RealAuthorized2.ToArray();
                
                foreach (var part in eg.Participations)
                {
                    // Sets a back-reference from each participation to its owning group.
                    part.EvalGroup = eg;
                    if (part.IsEvaluated)
                    {
                        // The join key compares each Notas entry with this participation and this
                        // group, not with av. Each match therefore repeats once per group AVF, and
                        // an empty eg.AllowedAVFs gives no rows at all.
                        var avfs = (from n in d.Notas
                                              join av in eg.AllowedAVFs on
                                          new { P = n.ParticipationId, G = n.EvalGroupId }
                                          equals new { P = part.Id, G = eg.Id }
                                              select n).ToList();
                        // The GroupBy collapses those repeats. Each of the two queries below sets
                        // EvaluatorType inside Select, and its ToList is what forces that to run.
                        // The first marks Normal where the evaluator is an evaluated participant
                        // of the group. The second marks Auxiliar where the evaluator is an
                        // auxiliary evaluator, so Auxiliar wins when both apply.
                        part.AVFFRNTUseDatas = avfs.GroupBy(n => n.Id).Select(grp => grp.First()).ToList();

                        (from n in part.AVFFRNTUseDatas
                         join p in eg.Participations on
                          new { A = n.EvaluatorId, B = true }
                          equals
                          new { A = p.UserParticipantId, B = p.IsEvaluated }
                         select n).Select(n => { n.EvaluatorType = ParticipationType.Normal; return n; }).ToList();
                        (from n in part.AVFFRNTUseDatas
                         join p in eg.Participations on
                          new { A = n.EvaluatorId, B = true }
                          equals
                          new { A = p.UserParticipantId, B = p.IsAuxiliaryEvaluator }
                         select n).Select(n => { n.EvaluatorType = ParticipationType.Auxiliar; return n; }).ToList();
                    }
                }

            }
            // These are the participations that have to give grades: responsible evaluators,
            // auxiliary evaluators, and self-evaluators.
            var part4 =
                from t in d.EvalgroupsData.SelectMany(o => o.Participations)
                where t.IsAuxiliaryEvaluator || t.IsEvaluator|| t.AllowAutoeval
                select t;
            // Cross-joins groups with AllowedAVFs, keeps only each group's own allowed AVFs, and
            // attaches them to that group's grading participations. The final GroupBy leaves one
            // task per participation and AVF. For example, a group allowing {A} with two
            // evaluators yields two tasks.
            var Tasks2 =
                (from e in part4
                 join g in
                     (from eg in d.EvalgroupsData
                      join a in d.AllowedAVFs
                      on true equals true
                      select new { EG = eg, AVFId = a.Id, AVFName = a.Description }).Where(x => x.EG.AllowedAVFs.FirstOrDefault(o => o.Id == x.AVFId) != null)
                 on e.EvalGroupId equals g.EG.Id
                 select new { Participation = e, AVFId = g.AVFId, AVFName = g.AVFName, GroupName = g.EG.Title }).GroupBy(o => new { PId = o.Participation.Id, AVFId = o.AVFId }).Select(grp => grp.First());

            var evaluatedParts =
                from t in d.EvalgroupsData.SelectMany(o => o.Participations)
                where t.IsEvaluated
                select t;

            // The first half pairs each evaluator or auxiliary task with every evaluated
            // participant in the same group. The second half pairs a self-evaluation task only
            // with the evaluated participation of the same user. EvaluatedId falls back to
            // NonUserParticipantId when UserParticipantId is empty. The left join on group,
            // evaluator, evaluated and AVF leaves Nota null when no grade exists, which marks the
            // task as pending. The outer query is deferred, so it runs again at each enumeration
            // below.
            var warns =
                from w in
                 (from e in Tasks2
                  join a in evaluatedParts
                  on new { A = e.Participation.EvalGroupId, B = (e.Participation.IsEvaluator || e.Participation.IsAuxiliaryEvaluator) } equals new { A = a.EvalGroupId, B = true }
                  select new { EvaluatorId = e.Participation.UserParticipantId, Evaluator = e.Participation.Name, EvaluatorCode = e.Participation.CustomerCode, EvaluatorType = (e.Participation.IsEvaluator) ? ParticipationType.Responsavel : (e.Participation.IsAuxiliaryEvaluator) ? ParticipationType.Auxiliar : ParticipationType.Normal, EvaluatedId = (!string.IsNullOrEmpty(a.UserParticipantId)) ? a.UserParticipantId : a.NonUserParticipantId, Evaluated = a.Name, EvaluatedCode = a.CustomerCode, AVFId = e.AVFId, AVFName = e.AVFName, EvalGroupId = e.Participation.EvalGroupId, GroupName = e.GroupName })
                 .Concat(
                 from e in Tasks2
                 join a in evaluatedParts
                 on new { A = e.Participation.EvalGroupId, B = e.Participation.AllowAutoeval, Me = e.Participation.UserParticipantId } equals new { A = a.EvalGroupId, B = true, Me = a.UserParticipantId }
                 select new { EvaluatorId = e.Participation.UserParticipantId, Evaluator = e.Participation.Name, EvaluatorCode = e.Participation.CustomerCode, EvaluatorType = (e.Participation.IsEvaluator) ? ParticipationType.Responsavel : (e.Participation.IsAuxiliaryEvaluator) ? ParticipationType.Auxiliar : ParticipationType.Normal, EvaluatedId = (!string.IsNullOrEmpty(a.UserParticipantId)) ? a.UserParticipantId : a.NonUserParticipantId, Evaluated = a.Name, EvaluatedCode = a.CustomerCode, AVFId = e.AVFId, AVFName = e.AVFName, EvalGroupId = e.Participation.EvalGroupId, GroupName = e.GroupName })
                 .ToList()
                join n in d.Notas
           on new { G = w.EvalGroupId, R = w.EvaluatorId, E = w.EvaluatedId, A = w.AVFId }
           equals new { G = n.EvalGroupId, R = n.EvaluatorId, E = n.EvaluatedId, A = n.AVFId }
           into found
           from y in found.DefaultIfEmpty<AVFFRNTUseData>()
                select new { Tarefa = w, Nota = y };


            // Finding one row with a null Nota is enough to decide HasWarnings.
            var warns2 = warns.FirstOrDefault(o => o.Nota == null);
            if (warns2 == null)
            {
                d.HasWarnings = false;
            }
            else
            {
                d.HasWarnings = true;
            }
            
            // Query mode returns the empty list here, skipping the projection into report lines.
            if(QueryingHasWarnings)
            {
                HasWarnings = d.HasWarnings;
                return ret;
            }

            // A task whose evaluator and evaluated Ids are equal is labelled as a self-evaluation.
            ret = (from x in warns
                        where x.Nota == null
                        select new WarningLineData()
                        {
                            AVFId = x.Tarefa.AVFId,
                            AVFName = x.Tarefa.AVFName,
                            EvalGroup = x.Tarefa.GroupName,
                            EvalGroupId = x.Tarefa.EvalGroupId,
                            Evaluated = x.Tarefa.Evaluated,
                            EvaluatedCode = x.Tarefa.EvaluatedCode,
                            EvaluatedId = x.Tarefa.EvaluatedId,
                            Evaluator = x.Tarefa.Evaluator,
                            EvaluatorCode = x.Tarefa.EvaluatorCode,
                            EvaluatorId = x.Tarefa.EvaluatorId,
                            EvaluatorType = x.Tarefa.EvaluatorType,
                            Task = (x.Tarefa.EvaluatedId == x.Tarefa.EvaluatorId) ? "Autoavaliação" : "Avaliação"
                        }).ToList();
            // This matches Data.HasWarnings, since both reflect whether any pending row exists.
            HasWarnings = ret.Count > 0 ? true : false;
            return ret;
            }

    
        #endregion


        #region IReportDataVM

        /// <summary>
        /// Configures the viewer for the embedded WarningsRPT.rdlc in local mode, passes header
        /// parameters, and binds the company and warning lines as data sources. Any exception is
        /// routed to ShowEventHandlerError instead of propagating.
        /// </summary>
        public void InitializationProc(ReportVw o)
        {
            try
            {
                // Reset comes first so that the settings and data sources added below start from
                // the viewer's default state.
                o.Viewer.Reset();

                // set report mode
                o.Viewer.ProcessingMode = Microsoft.Reporting.WinForms.ProcessingMode.Local;
                o.Viewer.LocalReport.ReportEmbeddedResource = "ClientPA.Reports.WarningsRPT.rdlc";

                o.Viewer.LocalReport.EnableExternalImages = true;

                o.Viewer.SetDisplayMode(Microsoft.Reporting.WinForms.DisplayMode.PrintLayout);
                o.Viewer.ZoomMode = Microsoft.Reporting.WinForms.ZoomMode.Percent;

                List<ReportParameter> reportParameters = new List<ReportParameter>();

                reportParameters.Add(new ReportParameter("UserCode", Data.UserCode, true));

                reportParameters.Add(new ReportParameter("UserName", Data.UserName, true));
                reportParameters.Add(new ReportParameter("EvalTitle", Data.Eval.Title, true));
                // Each date parameter is added only when its value exists, so the report must
                // accept it being absent. Present dates are turned into text by ToString.
                if (Data.Eval.RefStartDate.HasValue)
                {
                    reportParameters.Add(new ReportParameter("RefDataIni", Data.Eval.RefStartDate.ToString(), true));
                }
                if (Data.Eval.RefEndDate.HasValue)
                {
                    reportParameters.Add(new ReportParameter("RefDataFim", Data.Eval.RefEndDate.ToString(), true));
                }
                if (Data.Eval.StartDate.HasValue)
                {
                    reportParameters.Add(new ReportParameter("DataIni", Data.Eval.StartDate.ToString(), true));
                }
                if (Data.Eval.EndDate.HasValue)
                {
                    reportParameters.Add(new ReportParameter("DataFim", Data.Eval.EndDate.ToString(), true));
                }

                // Passed as the text form of the bool, so the report receives "True" or "False".
                reportParameters.Add(new ReportParameter("HasWarnings", Data.HasWarnings.ToString(), true));



                o.Viewer.LocalReport.SetParameters(reportParameters);

                // load ds and realod

                o.Viewer.LocalReport.DataSources.Add(

                  new Microsoft.Reporting.WinForms.ReportDataSource("CompanyInfoDS", new List<CompanyInfoData>() { Data.CompanyInfo }));

                // The names CompanyInfoDS and WarningsDS have to match the dataset names declared
                // in the rdlc.
                o.Viewer.LocalReport.DataSources.Add(

                  new Microsoft.Reporting.WinForms.ReportDataSource("WarningsDS", Data.Lines.ToList()));

                o.Viewer.LocalReport.DisplayName = "Relatório de tarefas pendentes em avaliação";

                o.Viewer.RefreshReport();
            }
            catch (Exception ex)
            {
                MineRex.Util.App.ShowEventHandlerError(ex);
            }

        }

        /// <summary>
        /// Loads fresh report data for the evaluation and runs DoTasks in query mode. The method
        /// only answers whether any task is still missing a Notas entry.
        /// </summary>
        public static bool VerifyIfHasWarnings(string EvalId)
        {
            var Data = cmdGetWarningsRPData.Execute(EvalId, "");
            bool HasWarnings = false;
            
            DoTasks(Data,out HasWarnings, true);
            return HasWarnings;
        }
        #endregion

    }


}

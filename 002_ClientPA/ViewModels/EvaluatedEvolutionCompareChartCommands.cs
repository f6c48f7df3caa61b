/*
 * Prepares data for the evaluated-notes evolution chart and feeds it to a local ReportViewer. The
 * constructor rejects empty input, drops AVFs listed in DeniedAvfs and keeps only the values of
 * the remaining AVFs. It throws an InfoException when nothing is left, so a built instance always
 * has values. InitializationProc binds the main report to the company info and values, and
 * SubreportProcessing gives each chart subreport the values for one EvaluatedId and AVFId pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel;
using System.Windows;

using WFRptViewer;

using MineRex;
using MineRex.Commands;
using MineRex.ViewModels;

using BusinessPA.BusObjects;
using ClientPA.Reports;
using Csla;
using Csla.Core;
using MineRex.Interactions;

using BusinessPA.DAL;
using Microsoft.Reporting.WinForms;

namespace ClientPA.ViewModels
{
    [NeedsAuthorization("Gráficos de evolução de notas de avaliados", EntityTypes.Report, PermissionTypes.Read)]
    public class EvalComparisonChartVM : IReportDataVM, IBusinessObject
    {
        private string ReportTitle { get; set; }

        private EvalComparisonChartData Data;


        public EvalComparisonChartVM(EvalComparisonChartData notesdata)
        {
            if (notesdata == null || notesdata.Values.Count == 0)
                throw new InfoException("Não há dados para emissão deste relatório.");

            Data = notesdata;

            // Registered installs print the registration name in place of the company name carried
            // in the data.
            if ((Util.App.Registration as Registration).RegisteredApp)
            {
                Data.CompanyInfo.Company = (Util.App.Registration as Registration).RegistrationName;
            }

            ReportTitle = "Gráficos de evolução de notas de avaliados";

            // Keeps, in order, each AVF whose Id matches no AVFId in DeniedAvfs; e.g. AVFs 1, 2
            // and 3 with 2 denied leave 1 and 3.
            var list = new List<AVFData>();
            for (int i = 0; i < Data.AVFs.Count; i++)
            {
                AVFData item = Data.AVFs[i];
                bool add = true;
                foreach (var denied in Data.DeniedAvfs)
                {
                    if (denied.AVFId == item.Id)
                    {
                        add = false;
                        break;
                    }
                }
                if (add) list.Add(item);
            }
            Data.AllowedAVFs = list;

            // The inner join keeps only values whose AVFId is allowed; a value would appear twice
            // if two allowed AVFs shared an Id.
            var aux = from n in Data.Values
                      join al in Data.AllowedAVFs on n.AVFId equals al.Id
                      select n;

            Data.Values = aux.ToList();

            // This second check covers values that existed only for denied AVFs.
            if (Data.Values.Count == 0)
            {
                throw new InfoException("Não há dados para gerar o retatório." + Environment.NewLine + "Verifique o 'Relatório de pendências em avaliação' para esta avaliação.");
            }
        }

        public void InitializationProc(ReportVw o)
        {
            try
            {
                o.Viewer.Reset();
                o.Viewer.ProcessingMode = ProcessingMode.Local;
                o.Viewer.LocalReport.ReportEmbeddedResource = "ClientPA.Reports.EvaluatedEvolutionChart.rdlc";
                o.Viewer.LocalReport.EnableExternalImages = true;
                o.Viewer.SetDisplayMode(DisplayMode.PrintLayout);
                o.Viewer.ZoomMode = ZoomMode.FullPage;

                // The company info goes to dsCompanyInfo as a one-item list; the values are copied
                // into a new list for dsValues.
                List<CompanyInfoData> ci = new List<CompanyInfoData>();
                ci.Add(Data.CompanyInfo);
                o.Viewer.LocalReport.DataSources.Add(new ReportDataSource("dsCompanyInfo", ci));
                o.Viewer.LocalReport.DataSources.Add(new ReportDataSource("dsValues", Data.Values.ToList()));
                ((Report)o.Viewer.LocalReport).DisplayName = "Gráficos de evolução de notas de avaliados";
                // Subreport data is not bound up front; each subreport instance asks for it
                // through this handler when the report renders.
                o.Viewer.LocalReport.SubreportProcessing += new SubreportProcessingEventHandler(SubreportProcessing);

                o.Viewer.RefreshReport();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        void SubreportProcessing(object sr, SubreportProcessingEventArgs e)
        {
            try
            {
                var aux = new List<EvalComparisonValue>();
                var srName = e.ReportPath;
                switch (srName)
                {
                    case "subEvaluatedEvolutionChart":
                        // Both parameters must be present, and only their first values are
                        // compared. The rows are ordered by EvalRefStartDate for the chart, and
                        // any other subreport gets no data source from here.
                        if (e.Parameters["EvaluatedId"] != null && e.Parameters["AVFId"] != null)
                        {
                            aux = this.Data.Values.Where(o => o.EvaluatedId == e.Parameters["EvaluatedId"].Values[0] && o.AVFId == e.Parameters["AVFId"].Values[0]).ToList();

                            e.DataSources.Add(new ReportDataSource("dsValues", aux.OrderBy(o => o.EvalRefStartDate).ToList()));
                        }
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
    }
}

/*
 * Feeds one DiscRPLineData record to the ReportViewer hosted in a ReportVw, using the report
 * definition embedded in the assembly and processing it locally. The view calls InitializationProc
 * with itself. The record is wrapped as the report's only data source, and then the viewer is
 * refreshed in print layout.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;

using Microsoft.Reporting.WinForms;

using MineRex.ViewModels;
using BusinessPA;
using BusinessPA.DAL;
using MineRex;
using WFRptViewer;

using Csla;
using System.Windows.Controls;

namespace ClientPA.ViewModels
{
    public class Report1VM : IReportDataVM, Csla.Core.IBusinessObject
    {

        private string ReportTitle
        {
            get;
            set;
        }

        //No caso de relatórios com parâmetros, substituir o(s) atributos ítens
        //abaixo pelo(s) parâmetro(s) que serão passados no construtor
        private DiscRPLineData Data = null;

        #region "Seção Ctor"        //"Seção Ctor" = Construtores        
        public Report1VM(DiscRPLineData mydata)
        {
            Data = mydata;
        }
        #endregion

        public void InitializationProc(ReportVw o)
        {

            try
            {
                // Reset returns the viewer to its defaults, so repeated calls do not stack data
                // sources from an earlier report.
                o.Viewer.Reset();

                o.Viewer.ProcessingMode = ProcessingMode.Local;
                o.Viewer.LocalReport.ReportEmbeddedResource = "ClientPA.Reports.Report1.rdlc";
                o.Viewer.LocalReport.ShowDetailedSubreportMessages = true;
                o.Viewer.SetDisplayMode(DisplayMode.PrintLayout);
                o.Viewer.ZoomMode = ZoomMode.Percent;

                // The name "dataset" must match the dataset name in the report definition. The
                // single record is wrapped in a one-item list because a data source takes a
                // collection.
                ReportDataSource rdc = new ReportDataSource("dataset", new List<DiscRPLineData>() { Data });

                //Passa a info de dados ao relatório
                o.Viewer.LocalReport.DataSources.Add(rdc);

                //O displayname é o nome do relatório no toolbar...
                o.Viewer.LocalReport.DisplayName = "Relatório teste";
                o.Viewer.RefreshReport();

            }
            catch (Exception e)
            {
                // Failures are shown to the user instead of propagating, which can leave the
                // viewer partly set up.
                Util.ShowEventHandlerError(e);
            }


        }
    }
}

using System.Collections;
using System.Collections.Generic;
using CrystalDecisions.CrystalReports.Engine;
using WFRptViewer;

namespace RepLib
{
    /// <summary>A report file and the rows it shows.</summary>
    public class CReportInfo
    {
        public string ReportPath { get; set; }
        public string ReportName { get; set; }
        public IEnumerable Data { get; set; }
    }

    /// <summary>
    /// Report view model: it fills the Exhibitor it is given and supplies the window caption.
    /// </summary>
    public interface ICRReportDataVM
    {
        string ReportTitle { get; set; }
        void InitializationProc(Exhibitor o);
    }

    /// <summary>Shows a Crystal report whose definition and data a report view model gives.</summary>
    public class Exhibitor
    {
        /// <summary>The main report.</summary>
        public CReportInfo ReportInfo { get; set; }

        /// <summary>The subreports of the main report, by name, with their rows.</summary>
        public List<CReportInfo> SubReportsInfo { get; set; }

        /// <summary>Lets the view model fill ReportInfo and SubReportsInfo, then shows the report in a CRViewer.</summary>
        public void Show(ICRReportDataVM vm)
        {
            // The view model fills ReportInfo and SubReportsInfo on this instance. If it leaves
            // ReportInfo null, nothing is shown.
            vm.InitializationProc(this);
            if (ReportInfo == null)
                return;
            ReportDocument doc = new ReportDocument();
            doc.Load(ReportInfo.ReportPath);
            doc.SetDataSource(ReportInfo.Data);
            if (SubReportsInfo != null)
                foreach (CReportInfo sub in SubReportsInfo)
                    doc.Subreports[sub.ReportName].SetDataSource(sub.Data);
            // ReportTitle becomes the viewer caption.
            CRViewer viewer = new CRViewer { Text = vm.ReportTitle };
            viewer.Viewer.ReportSource = doc;
            viewer.Show();
        }
    }
}

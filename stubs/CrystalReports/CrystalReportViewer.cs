// Stand-in for SAP Crystal Reports' WinForms viewer (CrystalDecisions.Windows.Forms.CrystalReportViewer), which
// no registry serves here. Written from the callers (WFRptViewer.CRViewer, RepLib.Exhibitor), not from SAP's
// code: it shows the report document it is given, rendered by ReportDocument, in a browser pane.
using System;
using System.Net;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;

namespace CrystalDecisions.Windows.Forms
{
  public class CrystalReportViewer : UserControl
  {
    readonly WebBrowser m_Browser = new WebBrowser { Dock = DockStyle.Fill };
    object m_ReportSource;

    public CrystalReportViewer()
    {
      Controls.Add(m_Browser);
    }

    /// <summary>The report shown: a loaded ReportDocument with its data.</summary>
    public object ReportSource
    {
      get { return m_ReportSource; }
      set
      {
        m_ReportSource = value;
        string body;
        try
        {
          body = value is ReportDocument doc ? doc.RenderHtml() : "";
        }
        catch (Exception ex)
        {
          body = "<p>Erro ao processar o relatório: " + WebUtility.HtmlEncode(ex.Message) + "</p>";
        }
        m_Browser.DocumentText = "<html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"><style>body{font-family:Segoe UI,Arial;font-size:9pt}" +
          " table{border-collapse:collapse;margin-bottom:8px} td,th{border:1px solid #bbb;padding:2px 4px;vertical-align:top}</style></head><body>" + body + "</body></html>";
      }
    }
  }
}

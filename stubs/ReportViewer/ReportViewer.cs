// Stand-in for Microsoft's WinForms ReportViewer control (Microsoft.Reporting.WinForms), which no registry
// serves here. Written from the callers (the client's report view models), not from Microsoft's code: the
// control shows the local report that LocalReport renders (LocalReport.cs) in a browser pane.
using System;
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
  public enum ProcessingMode { Local, Remote }

  public enum DisplayMode { Normal, PrintLayout }

  public enum ZoomMode { FullPage, PageWidth, Percent }

  public class ReportViewer : UserControl
  {
    readonly WebBrowser m_Browser = new WebBrowser { Dock = DockStyle.Fill };

    public ReportViewer()
    {
      Controls.Add(m_Browser);
      LocalReport = new LocalReport();
    }

    public LocalReport LocalReport { get; private set; }

    public ProcessingMode ProcessingMode { get; set; }

    public ZoomMode ZoomMode { get; set; }

    public DisplayMode DisplayMode { get; private set; }

    public void SetDisplayMode(DisplayMode mode)
    {
      DisplayMode = mode;
    }

    /// <summary>Back to a new, empty local report.</summary>
    public void Reset()
    {
      LocalReport = new LocalReport();
      m_Browser.DocumentText = "";
    }

    /// <summary>Processes the report with its parameters and data sources and shows it; an error is shown in its place.</summary>
    public void RefreshReport()
    {
      string page;
      try
      {
        page = LocalReport.RenderHtml();
      }
      catch (Exception ex)
      {
        page = "<html><body><p>Ocorreu um erro durante o processamento do relatório.</p><p>" + System.Net.WebUtility.HtmlEncode(ex.Message) + "</p></body></html>";
      }
      m_Browser.DocumentText = page;
    }
  }
}

// Stand-in for SAP Crystal Reports for .NET (CrystalDecisions.CrystalReports.Engine.ReportDocument), which no
// registry serves here. Written from the callers (RepLib.Exhibitor), not from SAP's code. A report file (.rpt)
// of this stand-in is XML: <Report> with <Subreport File="x.rpt"/> (shown above the body, loaded from the same
// folder) and <Fields><Field Name="property" Heading="text"/></Fields>, the columns shown for each data row.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace CrystalDecisions.CrystalReports.Engine
{
  public class ReportDocument
  {
    XElement m_Definition;
    List<object> m_Rows = new List<object>();

    /// <summary>The subreports of the loaded report, by file name.</summary>
    public Dictionary<string, ReportDocument> Subreports { get; } = new Dictionary<string, ReportDocument>();

    public void Load(string filename)
    {
      if (!File.Exists(filename))
        throw new IOException("Falha ao carregar o relatório: o arquivo '" + filename + "' não foi encontrado.");
      m_Definition = XDocument.Load(filename).Root;
      Subreports.Clear();
      foreach (XElement sub in m_Definition.Elements("Subreport"))
      {
        var doc = new ReportDocument();
        doc.Load(Path.Combine(Path.GetDirectoryName(filename), (string)sub.Attribute("File")));
        Subreports[(string)sub.Attribute("File")] = doc;
      }
    }

    /// <summary>The rows of the report: objects whose properties are the report's fields.</summary>
    public void SetDataSource(IEnumerable data)
    {
      if (m_Definition == null)
        throw new InvalidOperationException("Falha ao carregar o relatório.");
      m_Rows = data.Cast<object>().ToList();
    }

    /// <summary>The report as HTML: its subreports, then a table of its fields for each data row.</summary>
    internal string RenderHtml()
    {
      var sb = new StringBuilder();
      foreach (ReportDocument sub in Subreports.Values)
        sb.Append(sub.RenderHtml());
      var fields = m_Definition.Element("Fields").Elements("Field").Select(f => new { Name = (string)f.Attribute("Name"), Heading = (string)f.Attribute("Heading") }).ToList();
      sb.Append("<table><tr>");
      foreach (var f in fields)
        sb.Append("<th>").Append(WebUtility.HtmlEncode(f.Heading)).Append("</th>");
      sb.Append("</tr>");
      foreach (object row in m_Rows)
      {
        sb.Append("<tr>");
        foreach (var f in fields)
        {
          PropertyInfo pi = row.GetType().GetProperty(f.Name);
          if (pi == null)
            throw new InvalidOperationException("O campo '" + f.Name + "' do relatório não existe na fonte de dados.");
          object v = pi.GetValue(row);
          sb.Append("<td>").Append(v is byte[] img ? "<img src=\"data:image/png;base64," + Convert.ToBase64String(img) + "\">"
            : WebUtility.HtmlEncode(v is float || v is double ? Convert.ToDouble(v).ToString("0.##") : v is DateTime d ? d.ToString("d") : Convert.ToString(v)).Replace("\n", "<br>"))
            .Append("</td>");
        }
        sb.Append("</tr>");
      }
      return sb.Append("</table>").ToString();
    }
  }
}

// Stand-in for Microsoft's ReportViewer local processing (Microsoft.Reporting.WinForms.LocalReport and the
// types the callers hand it), which no registry serves here. Written from the callers, not from Microsoft's
// code. It reads the RDLC definition (RDL 2005 layout: Textbox, Image, Table, Chart, Subreport), checks the
// parameters and data sources against it and renders it as HTML; subreports are loaded from the resources
// beside the main report and get their data through SubreportProcessing, as with the real control.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
  public sealed class ReportParameter
  {
    public ReportParameter(string name, string value) : this(name, value, true) { }

    public ReportParameter(string name, string value, bool visible)
    {
      Name = name;
      Values.Add(value);
      Visible = visible;
    }

    public string Name { get; set; }
    public StringCollection Values { get; } = new StringCollection();
    public bool Visible { get; set; }
  }

  public sealed class ReportDataSource
  {
    public ReportDataSource(string name, object value)
    {
      Name = name;
      Value = value;
    }

    public string Name { get; set; }
    /// <summary>The rows: an IEnumerable of objects whose properties are the data set's fields.</summary>
    public object Value { get; set; }
  }

  public sealed class ReportDataSourceCollection : Collection<ReportDataSource> { }

  public sealed class ReportParameterInfo
  {
    internal ReportParameterInfo(string name, IList<string> values)
    {
      Name = name;
      Values = values;
    }

    public string Name { get; private set; }
    public IList<string> Values { get; private set; }
  }

  public sealed class ReportParameterInfoCollection : ReadOnlyCollection<ReportParameterInfo>
  {
    internal ReportParameterInfoCollection(IList<ReportParameterInfo> list) : base(list) { }

    /// <summary>The parameter of that name, or null.</summary>
    public ReportParameterInfo this[string name]
    {
      get { return this.FirstOrDefault(p => p.Name == name); }
    }
  }

  public sealed class SubreportProcessingEventArgs : EventArgs
  {
    internal SubreportProcessingEventArgs(string reportPath, ReportParameterInfoCollection parameters)
    {
      ReportPath = reportPath;
      Parameters = parameters;
    }

    public string ReportPath { get; private set; }
    public ReportParameterInfoCollection Parameters { get; private set; }
    public ReportDataSourceCollection DataSources { get; } = new ReportDataSourceCollection();
  }

  public delegate void SubreportProcessingEventHandler(object sender, SubreportProcessingEventArgs e);

  public abstract class Report
  {
    public string DisplayName { get; set; }
  }

  public sealed class LocalReport : Report
  {
    /// <summary>
    /// Only a bare field or parameter reference is recognised, optionally inside one of six
    /// aggregates with a data-set scope; any other expression shows #Erro, whereas ReportViewer
    /// evaluates full Visual Basic expressions.
    /// </summary>
    static readonly Regex Expr = new Regex(@"^=\s*(?:(First|Sum|Avg|Count|Max|Min)\(\s*)?(Fields|Parameters)!(\w+)\.Value\s*(?:,\s*""(\w+)""\s*)?\)?\s*$");

    Assembly m_Assembly;
    string m_Resource;
    XElement m_Definition;
    readonly Dictionary<string, string> m_Parameters = new Dictionary<string, string>();

    public event SubreportProcessingEventHandler SubreportProcessing;

    /// <summary>The manifest resource name of the definition, in the assembly that names it.</summary>
    public string ReportEmbeddedResource
    {
      get { return m_Resource; }
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        m_Assembly = Assembly.GetCallingAssembly();
        m_Resource = value;
        m_Definition = null;
      }
    }

    public bool EnableExternalImages { get; set; }
    public bool ShowDetailedSubreportMessages { get; set; }
    public ReportDataSourceCollection DataSources { get; } = new ReportDataSourceCollection();

    public void SetParameters(IEnumerable<ReportParameter> parameters)
    {
      var declared = Load(m_Resource).Elements(Rd("ReportParameters")).Elements(Rd("ReportParameter")).Select(p => (string)p.Attribute("Name")).ToList();
      foreach (ReportParameter p in parameters)
      {
        if (!declared.Contains(p.Name))
          throw new ArgumentException("Houve uma tentativa de definir o parâmetro de relatório '" + p.Name + "', que não está definido neste relatório.");
        // Only the first of a parameter's values is kept, so a multi-value parameter reaches the
        // report as one string, unlike ReportViewer, which keeps every value.
        m_Parameters[p.Name] = p.Values.Count > 0 ? p.Values[0] : null;
      }
    }

    #region Rendering

    /// <summary>The RDL 2005 definition namespace, the layout the report files use.</summary>
    static readonly XNamespace Ns = "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition";

    static XName Rd(string name)
    {
      return Ns + name;
    }

    XElement Load(string resource)
    {
      if (resource == m_Resource && m_Definition != null)
        return m_Definition;
      if (m_Assembly == null || resource == null)
        throw new InvalidOperationException("A definição do relatório não foi especificada.");
      using (Stream s = m_Assembly.GetManifestResourceStream(resource))
      {
        if (s == null)
          throw new InvalidOperationException("A definição do relatório '" + resource + "' não foi encontrada.");
        XElement def = XDocument.Load(s).Root;
        if (def.Name != Rd("Report"))
          throw new InvalidOperationException("A definição do relatório '" + resource + "' não é válida.");
        if (resource == m_Resource)
          m_Definition = def;
        return def;
      }
    }

    /// <summary>What a data region of the report shows: its data sets, parameters, rows in scope and current row.</summary>
    sealed class Scope
    {
      public XElement Definition;
      public Dictionary<string, IList> Data;
      public Dictionary<string, string> Parameters;
      public IList Rows;
      public object Row;
      public string DataSet;
    }

    internal string RenderHtml()
    {
      XElement def = Load(m_Resource);
      var sb = new StringBuilder("<html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"><style>" +
        "body{font-family:Segoe UI,Arial;font-size:9pt} table{border-collapse:collapse} td,th{border:1px solid #bbb;padding:2px 4px;vertical-align:top}" +
        " .bar{background:#4a7ebb;height:10px;display:inline-block}</style></head><body>");
      sb.Append("<h3>").Append(WebUtility.HtmlEncode(DisplayName)).Append("</h3>");
      var data = DataSources.ToDictionary(d => d.Name, d => (IList)((IEnumerable)d.Value).Cast<object>().ToList());
      var parameters = def.Elements(Rd("ReportParameters")).Elements(Rd("ReportParameter")).ToDictionary(p => (string)p.Attribute("Name"),
        p => m_Parameters.TryGetValue((string)p.Attribute("Name"), out string v) ? v : null);
      // Only the Body's items are rendered, in document order; PageHeader, PageFooter, pagination,
      // item positions, sizes and styles are not read, unlike ReportViewer's page layout.
      Items(sb, def.Element(Rd("Body")), new Scope { Definition = def, Data = data, Parameters = parameters });
      return sb.Append("</body></html>").ToString();
    }

    void Items(StringBuilder sb, XElement container, Scope sc)
    {
      XElement items = container == null ? null : container.Element(Rd("ReportItems"));
      if (items == null)
        return;
      foreach (XElement item in items.Elements())
      {
        // Other item types, such as Rectangle, List, Matrix or Line, are skipped without output,
        // where ReportViewer renders them.
        switch (item.Name.LocalName)
        {
          case "Textbox":
            sb.Append("<div>").Append(Text(Eval((string)item.Element(Rd("Value")), sc))).Append("</div>");
            break;
          case "Image":
            // Only a value that evaluates to a byte array is drawn, and it is always labelled PNG;
            // Source, MIMEType and EnableExternalImages are not read, so no embedded or external
            // image shows, unlike ReportViewer.
            byte[] img = Eval((string)item.Element(Rd("Value")), sc) as byte[];
            if (img != null && img.Length > 0)
              sb.Append("<img src=\"data:image/png;base64,").Append(Convert.ToBase64String(img)).Append("\">");
            break;
          case "Table":
            Table(sb, item, sc);
            break;
          case "Chart":
            Chart(sb, item, sc);
            break;
          case "Subreport":
            Subreport(sb, item, sc);
            break;
        }
      }
    }

    /// <summary>A table: its header, then for each group (TableGroups, first level) the group's header, detail rows
    /// and footer, then its footer.</summary>
    void Table(StringBuilder sb, XElement table, Scope sc)
    {
      Scope inner = Region(table, sc);
      var all = inner.Rows.Cast<object>().ToList();
      // Only the first TableGroup is used, and the table's Filters and Sorting are not read;
      // ReportViewer applies nested groups, filters and sort expressions.
      XElement group = table.Elements(Rd("TableGroups")).Elements(Rd("TableGroup")).FirstOrDefault();
      var keys = group == null ? new List<string>() : group.Descendants(Rd("GroupExpression")).Select(e => (string)e).ToList();
      var groups = all.GroupBy(r => string.Join("\u0001", keys.Select(k => Text(Eval(k, With(inner, all, r)))))).ToList();
      sb.Append("<table>");
      TableRows(sb, table.Element(Rd("Header")), "th", With(inner, all, all.FirstOrDefault()));
      foreach (var g in groups)
      {
        var rows = g.ToList();
        TableRows(sb, group == null ? null : group.Element(Rd("Header")), "th", With(inner, rows, rows[0]));
        foreach (object row in rows)
          TableRows(sb, table.Element(Rd("Details")), "td", With(inner, rows, row));
        TableRows(sb, group == null ? null : group.Element(Rd("Footer")), "td", With(inner, rows, rows[0]));
      }
      TableRows(sb, table.Element(Rd("Footer")), "td", With(inner, all, all.FirstOrDefault()));
      sb.Append("</table>");
    }

    void TableRows(StringBuilder sb, XElement part, string tag, Scope sc)
    {
      if (part == null)
        return;
      foreach (XElement tr in part.Element(Rd("TableRows")).Elements(Rd("TableRow")))
      {
        sb.Append("<tr>");
        foreach (XElement cell in tr.Element(Rd("TableCells")).Elements(Rd("TableCell")))
        {
          sb.Append("<" + tag + ">");
          Items(sb, cell, sc);
          sb.Append("</" + tag + ">");
        }
        sb.Append("</tr>");
      }
    }

    static Scope With(Scope sc, IList rows, object row)
    {
      return new Scope { Definition = sc.Definition, Data = sc.Data, Parameters = sc.Parameters, DataSet = sc.DataSet, Rows = rows, Row = row };
    }

    /// <summary>A chart as a table: one line per category, one bar per series value.</summary>
    void Chart(StringBuilder sb, XElement chart, Scope sc)
    {
      Scope inner = Region(chart, sc);
      // Only the first GroupExpression becomes the category and only the first Value of each
      // series is plotted, drawn as HTML bars rather than as ReportViewer's chart types.
      string category = (string)chart.Descendants(Rd("GroupExpression")).First();
      var labels = chart.Descendants(Rd("StaticMember")).Select(m => (string)m.Element(Rd("Label"))).ToList();
      var values = chart.Element(Rd("ChartData")).Elements(Rd("ChartSeries")).Select(s => (string)s.Descendants(Rd("Value")).First()).ToList();
      var groups = inner.Rows.Cast<object>().GroupBy(r => Text(Eval(category, With(inner, inner.Rows, r)))).ToList();
      var points = groups.Select(g => values.Select(v => Convert.ToDouble(Eval(v, With(inner, g.ToList(), g.First())) ?? 0.0)).ToList()).ToList();
      double max = points.SelectMany(p => p).DefaultIfEmpty(0).Max();
      sb.Append("<table><tr><th>").Append(Text((string)chart.Element(Rd("Title")))).Append("</th><th>");
      sb.Append(string.Join(" / ", labels.Select(Text))).Append("</th></tr>");
      for (int i = 0; i < groups.Count; i++)
      {
        sb.Append("<tr><td>").Append(groups[i].Key).Append("</td><td>");
        for (int j = 0; j < values.Count; j++)
          sb.Append("<div>").Append(j < labels.Count ? Text(labels[j]) + ": " : "").Append("<span class=\"bar\" style=\"width:")
            .Append(max > 0 ? (int)(300 * points[i][j] / max) : 0).Append("px\"></span> ").Append(Text(points[i][j])).Append("</div>");
        sb.Append("</td></tr>");
      }
      sb.Append("</table>");
    }

    void Subreport(StringBuilder sb, XElement sub, Scope sc)
    {
      string name = (string)sub.Element(Rd("ReportName"));
      try
      {
        var parameters = sub.Elements(Rd("Parameters")).Elements(Rd("Parameter")).Select(p => new ReportParameterInfo((string)p.Attribute("Name"),
          new List<string> { Convert.ToString(Eval((string)p.Element(Rd("Value")), sc), CultureInfo.InvariantCulture) })).ToList();
        var args = new SubreportProcessingEventArgs(name, new ReportParameterInfoCollection(parameters));
        SubreportProcessing?.Invoke(this, args);
        string resource = m_Resource.Substring(0, m_Resource.LastIndexOf('.', m_Resource.LastIndexOf('.') - 1) + 1) + name + ".rdlc";
        XElement def = Load(resource);
        Items(sb, def.Element(Rd("Body")), new Scope
        {
          Definition = def,
          Data = args.DataSources.ToDictionary(d => d.Name, d => (IList)((IEnumerable)d.Value).Cast<object>().ToList()),
          Parameters = parameters.ToDictionary(p => p.Name, p => p.Values[0])
        });
      }
      catch (Exception ex)
      {
        sb.Append("<div>Erro: não foi possível mostrar o sub-relatório '").Append(Text(name)).Append("'.")
          .Append(ShowDetailedSubreportMessages ? " " + Text(ex.Message) : "").Append("</div>");
      }
    }

    /// <summary>The scope of a data region: the rows of its data set, which must have been supplied.</summary>
    Scope Region(XElement region, Scope sc)
    {
      string ds = (string)region.Element(Rd("DataSetName"));
      if (!sc.Data.TryGetValue(ds, out IList rows))
        throw new InvalidOperationException("Não foi fornecida uma instância da fonte de dados '" + ds + "'.");
      return new Scope { Definition = sc.Definition, Data = sc.Data, Parameters = sc.Parameters, DataSet = ds, Rows = rows };
    }

    /// <summary>Evaluates a value: a literal, or =[Aggregate(]Fields!X.Value[, "DataSet")] or =Parameters!X.Value.</summary>
    object Eval(string value, Scope sc)
    {
      if (value == null || !value.StartsWith("="))
        return value;
      Match m = Expr.Match(value);
      if (!m.Success)
        return "#Erro";
      if (m.Groups[2].Value == "Parameters")
        return sc.Parameters.TryGetValue(m.Groups[3].Value, out string p) ? p : "#Erro";
      string dataSet = m.Groups[4].Success ? m.Groups[4].Value : sc.DataSet;
      if (dataSet == null || !sc.Data.TryGetValue(dataSet, out IList all))
        throw new InvalidOperationException("Não foi fornecida uma instância da fonte de dados '" + dataSet + "'.");
      XElement field = sc.Definition.Element(Rd("DataSets")).Elements().First(d => (string)d.Attribute("Name") == dataSet)
        .Descendants(Rd("Field")).FirstOrDefault(f => (string)f.Attribute("Name") == m.Groups[3].Value);
      if (field == null)
        return "#Erro";
      string member = (string)field.Element(Rd("DataField"));
      IList rows = m.Groups[4].Success || sc.Rows == null ? all : sc.Rows;
      Func<object, object> get = r =>
      {
        if (r == null) return null;
        PropertyInfo pi = r.GetType().GetProperty(member);
        if (pi != null) return pi.GetValue(r);
        FieldInfo fi = r.GetType().GetField(member);
        return fi != null ? fi.GetValue(r) : "#Erro";
      };
      switch (m.Groups[1].Value)
      {
        case "": return get(m.Groups[4].Success ? (all.Count > 0 ? all[0] : null) : sc.Row ?? (rows.Count > 0 ? rows[0] : null));
        case "First": return rows.Count > 0 ? get(rows[0]) : null;
        // This gives the number of rows in scope, nulls included, whereas ReportViewer's Count
        // counts only non-null values.
        case "Count": return rows.Count;
      }
      var numbers = rows.Cast<object>().Select(get).Where(v => v != null).Select(v => Convert.ToDouble(v)).ToList();
      if (numbers.Count == 0) return null;
      switch (m.Groups[1].Value)
      {
        case "Sum": return numbers.Sum();
        case "Avg": return numbers.Average();
        case "Max": return numbers.Max();
        default: return numbers.Min();
      }
    }

    static string Text(object v)
    {
      // Numbers and dates get fixed patterns in the current culture; a textbox's Format style is
      // never read, though ReportViewer would apply it.
      string s = v is float || v is double ? Convert.ToDouble(v).ToString("0.##") : v is DateTime d ? d.ToString("d") : Convert.ToString(v);
      return WebUtility.HtmlEncode(s ?? "").Replace("\n", "<br>");
    }

    #endregion
  }
}

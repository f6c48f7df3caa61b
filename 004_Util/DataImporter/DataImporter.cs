using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using MineRex.Commands;
using MineRex.ViewModels;

namespace MineRex.DataImporter
{
  /// <summary>The import wizard's view model: reads a delimited text file, lets the user map its columns to the target
  /// fields, checks the data (mapping, mandatory values, types; the importer object adds its own checks, such as
  /// duplicated values), keeps mapping specifications through the importer object and hands it the table. Reading,
  /// checking and importing need no screen; only the commands' questions use message boxes.</summary>
  public class DataImporter : ViewModelBase
  {
    private readonly string m_Text;
    private List<string[]> m_Lines;
    private List<int> m_LineNumbers;
    private char m_Delimiter;
    private bool m_FirstLineHasHeaders = true;
    private string m_ResultMessage;
    private List<string> m_Messages = new List<string>();
    private List<Specification> m_Specifications;
    private Specification m_SelectedSpecification;
    private string m_SpecificationTitle;

    public DataImporter(string caption, string fileName, DataImportInfo[] fields, IImporterObject importer)
    {
      Caption = caption;
      FileName = fileName;
      Fields = fields;
      Importer = importer;
      Columns = new ObservableCollection<DataImportColumn>();
      // The text is read once; each change of delimiter, header option or specification splits it
      // again without opening the file.
      m_Text = ReadText(fileName);
      // Only the first line is counted when guessing the delimiter.
      string first = m_Text.Split('\r', '\n')[0];
      // The delimiter found most often in the first line wins, and a tie goes to the earlier one
      // in Delimiters. "a;b,c;d" has two ';' and one ',', so ';' is chosen. With none of them
      // present, every count is 0 and ';' is chosen.
      m_Delimiter = Delimiters.Values.OrderByDescending(d => first.Count(c => c == d)).First();
      ReadFile();
      RefreshSpecifications();

      // Each command goes through Execute so that an exception is shown to the user and the
      // binding never sees it.
      CommandCheck = new RelayCommand(o => Execute(() => CheckData()), o => Columns.Count > 0);
      CommandImport = new RelayCommand(CommandImport_Executed, o => Columns.Count > 0);
      CommandSaveSpecification = new RelayCommand(CommandSaveSpecification_Executed, o => !SpecificationTitle.IsNullOrBlank());
      CommandLoadSpecification = new RelayCommand(o => Execute(() => LoadSpecification(SelectedSpecification.Title)), o => SelectedSpecification != null);
      CommandDeleteSpecification = new RelayCommand(CommandDeleteSpecification_Executed, o => SelectedSpecification != null);
      CommandClose = new RelayCommand(o => CloseNotification.Raise());
    }

    #region Properties
    public string Caption { get; private set; }
    public string FileName { get; private set; }
    public DataImportInfo[] Fields { get; private set; }
    public IImporterObject Importer { get; private set; }
    /// <summary>The columns of the file, each with the field it is mapped to.</summary>
    public ObservableCollection<DataImportColumn> Columns { get; private set; }

    public int RowCount
    {
      get { return m_Lines.Count; }
    }

    /// <summary>The delimiters the user can choose, by their names.</summary>
    public static readonly Dictionary<string, char> Delimiters = new Dictionary<string, char>
    {
      { "Ponto e vírgula (;)", ';' }, { "Tabulação", '\t' }, { "Vírgula (,)", ',' }, { "Barra vertical (|)", '|' }
    };

    /// <summary>The character between the values of a line; setting it reads the file again.</summary>
    public char Delimiter
    {
      get { return m_Delimiter; }
      set
      {
        m_Delimiter = value;
        OnPropertyChanged("Delimiter");
        // Reading again rebuilds Columns, so the current mapping is lost.
        ReadFile();
      }
    }

    /// <summary>The first line holds the columns' names; setting it reads the file again.</summary>
    public bool FirstLineHasHeaders
    {
      get { return m_FirstLineHasHeaders; }
      set
      {
        m_FirstLineHasHeaders = value;
        OnPropertyChanged("FirstLineHasHeaders");
        ReadFile();
      }
    }

    public string ResultMessage
    {
      get { return m_ResultMessage; }
      private set { m_ResultMessage = value; OnPropertyChanged("ResultMessage"); }
    }

    /// <summary>The importer object's errors and warnings after the last check or import.</summary>
    public List<string> Messages
    {
      get { return m_Messages; }
      private set { m_Messages = value; OnPropertyChanged("Messages"); }
    }

    public List<Specification> Specifications
    {
      get { return m_Specifications; }
      private set { m_Specifications = value; OnPropertyChanged("Specifications"); }
    }

    public Specification SelectedSpecification
    {
      get { return m_SelectedSpecification; }
      set
      {
        m_SelectedSpecification = value;
        OnPropertyChanged("SelectedSpecification");
        // Selecting a specification copies its title, so Save then replaces that one.
        if (value != null)
          SpecificationTitle = value.Title;
      }
    }

    public string SpecificationTitle
    {
      get { return m_SpecificationTitle; }
      set { m_SpecificationTitle = value; OnPropertyChanged("SpecificationTitle"); }
    }

    public RelayCommand CommandCheck { get; private set; }
    public RelayCommand CommandImport { get; private set; }
    public RelayCommand CommandSaveSpecification { get; private set; }
    public RelayCommand CommandLoadSpecification { get; private set; }
    public RelayCommand CommandDeleteSpecification { get; private set; }
    public RelayCommand CommandClose { get; private set; }
    #endregion Properties

    #region Reading the file
    /// <summary>UTF-8 when the bytes are valid UTF-8, otherwise the Windows code page of the Portuguese texts (1252).</summary>
    private static string ReadText(string fileName)
    {
      byte[] bytes = File.ReadAllBytes(fileName);
      try
      {
        // throwOnInvalid makes bad bytes throw, which is what moves reading to the 1252 fallback.
        // GetString keeps a byte order mark, so it is trimmed here.
        return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
      }
      catch (DecoderFallbackException)
      {
        return CodePagesEncodingProvider.Instance.GetEncoding(1252).GetString(bytes);
      }
    }

    /// <summary>Splits a line at the delimiter; a value between double quotes may hold the delimiter ("" is a quote).</summary>
    private static string[] SplitLine(string line, char delimiter)
    {
      List<string> values = new List<string>();
      StringBuilder value = new StringBuilder();
      bool quoted = false;
      for (int i = 0; i < line.Length; i++)
      {
        char c = line[i];
        // Inside quotes, a doubled quote adds one quote and skips the second. `a;"b;c";"d""e"`
        // gives a, b;c and d"e.
        if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
          value.Append(line[++i]);
        else if (c == '"')
          quoted = !quoted;
        else if (c == delimiter && !quoted)
        {
          values.Add(value.ToString().Trim());
          value.Clear();
        }
        else
          value.Append(c);
      }
      // The last value is always added, so "a;" gives two values, "a" and "".
      values.Add(value.ToString().Trim());
      return values.ToArray();
    }

    /// <summary>Reads the lines of the file into columns (mapped to the field of the same name, if any) and rows.</summary>
    public void ReadFile()
    {
      // "\r\n" comes first so a Windows line break counts as one break, not two.
      string[] lines = m_Text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
      m_Lines = new List<string[]>();
      m_LineNumbers = new List<int>();
      for (int i = 0; i < lines.Length; i++)
        if (lines[i].Trim().Length > 0)
        {
          m_Lines.Add(SplitLine(lines[i], m_Delimiter));
          // Blank lines are dropped, but each kept line remembers its 1-based line in the file so
          // error messages point there.
          m_LineNumbers.Add(i + 1);
        }
      string[] headers = m_FirstLineHasHeaders && m_Lines.Count > 0 ? m_Lines[0] : new string[0];
      // The header line leaves both lists together, keeping m_LineNumbers aligned with m_Lines.
      if (m_FirstLineHasHeaders && m_Lines.Count > 0)
      {
        m_Lines.RemoveAt(0);
        m_LineNumbers.RemoveAt(0);
      }

      // Rebuilding the columns discards any mapping the user made.
      Columns.Clear();
      // There is one column for the widest of the header and the rows. With 3 headers and a row of
      // 5 values there are 5 columns, and the 4th is named "Coluna 4".
      int count = Math.Max(headers.Length, m_Lines.Count == 0 ? 0 : m_Lines.Max(l => l.Length));
      for (int i = 0; i < count; i++)
      {
        string name = i < headers.Length && headers[i].Length > 0 ? headers[i] : "Coluna " + (i + 1);
        DataImportColumn col = new DataImportColumn(i, name);
        // The sample comes from the first data row, never from the header.
        col.SampleValue = m_Lines.Count > 0 && i < m_Lines[0].Length ? m_Lines[0][i] : null;
        // A column is matched to a field by its user name or its importer name, ignoring case.
        // Without a match it goes to NullField, which is null when Fields has no "no field" entry;
        // a null target also counts as not imported.
        col.Target = Fields.FirstOrDefault(f => !f.IsNullColumn && (string.Equals(f.DisplayTargetFieldname, name, StringComparison.CurrentCultureIgnoreCase) ||
          string.Equals(f.TargetFieldname, name, StringComparison.CurrentCultureIgnoreCase))) ?? NullField;
        Columns.Add(col);
      }
      OnPropertyChanged("RowCount");
    }

    private DataImportInfo NullField
    {
      get { return Fields.FirstOrDefault(f => f.IsNullColumn); }
    }
    #endregion Reading the file

    #region Checking and importing
    /// <summary>Builds the table from the rows, converting each mapped value to its field's type, and lists the
    /// errors of the mapping and of the values.</summary>
    public DataImportTable BuildTable(List<string> errors)
    {
      DataImportTable table = new DataImportTable();
      table.Columns.AddRange(Columns);
      if (m_Lines.Count == 0)
        errors.Add("O arquivo não contém dados a importar.");
      foreach (DataImportInfo field in Fields.Where(f => !f.IsNullColumn))
      {
        // Targets are compared by reference, so mapping counts only see the instances in Fields.
        int mapped = Columns.Count(c => c.Target == field);
        if (mapped == 0 && field.Mandatory)
          errors.Add("O campo obrigatório '" + field.DisplayTargetFieldname + "' não foi associado a nenhuma coluna do arquivo.");
        else if (mapped > 1)
          errors.Add("O campo '" + field.DisplayTargetFieldname + "' foi associado a mais de uma coluna do arquivo.");
      }

      // Rows are converted even after mapping errors, so one check lists every error.
      for (int r = 0; r < m_Lines.Count; r++)
      {
        int lineNumber = m_LineNumbers[r];
        object[] row = new object[Columns.Count];
        for (int i = 0; i < row.Length; i++)
        {
          DataImportColumn col = Columns[i];
          // An empty value, or one missing at the end of a short row, becomes null.
          string text = i < m_Lines[r].Length && m_Lines[r][i].Length > 0 ? m_Lines[r][i] : null;
          // Convert.ChangeType cannot target Nullable<T>, so an int? field converts to int.
          // Columns that are not imported, and fields without a type, stay text.
          Type type = col.IsNullColumn || col.Target.DataType == null ? typeof(string) : Nullable.GetUnderlyingType(col.Target.DataType) ?? col.Target.DataType;
          object value = text;
          if (text == null && col.Mandatory)
            errors.Add("Linha " + lineNumber + ": o campo obrigatório '" + col.DisplayTargetFieldname + "' não foi informado.");
          else if (text != null && type != typeof(string))
          {
            try
            {
              // Numbers and dates are read in the current culture.
              value = Convert.ChangeType(text, type, CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
              // A value that fails conversion stays as text in the row. The error it adds makes
              // CheckData return null, so such a row is never imported.
              errors.Add("Linha " + lineNumber + ": o valor '" + text + "' não é válido para o campo '" + col.DisplayTargetFieldname + "'.");
            }
          }
          row[i] = value;
        }
        table.Rows.Add(row);
      }
      return table;
    }

    /// <summary>Checks the data: the mapping and the values here, then the importer object's own validation.
    /// Returns the table to import, or null when there are errors (in the importer's Errors and in Messages).</summary>
    public DataImportTable CheckData()
    {
      // BuildTable writes into the importer's own Errors, so both lists are cleared first to drop
      // the last check's messages.
      Importer.Errors.Clear();
      Importer.Warnings.Clear();
      DataImportTable table = BuildTable(Importer.Errors);
      // The importer's validation only sees tables whose values all converted to their field
      // types.
      if (Importer.Errors.Count == 0)
        Importer.ValidateData(table);
      else
        Importer.ResultMessage = "Há erros nos dados a importar. Veja a lista abaixo.";
      ShowResult();
      // Errors added by ValidateData also make the result null.
      return Importer.Errors.Count == 0 ? table : null;
    }

    /// <summary>Checks the data and, without errors, hands the table to the importer object.</summary>
    public bool Import()
    {
      DataImportTable table = CheckData();
      if (table == null)
        return false;
      Importer.Import(table);
      // This runs a second time so the import's own result replaces the check's.
      ShowResult();
      return true;
    }

    private void ShowResult()
    {
      ResultMessage = Importer.ResultMessage;
      Messages = Importer.Errors.Concat(Importer.Warnings).ToList();
    }
    #endregion Checking and importing

    #region Specifications
    public void RefreshSpecifications()
    {
      // A null list counts as empty, so the specification commands can search it.
      Specifications = Importer.ListAllSpecification() ?? new List<Specification>();
    }

    /// <summary>Saves the present mapping under the title, in place of a specification of the same title.</summary>
    public void SaveSpecification(string title)
    {
      // Titles are matched exactly, as in the command's question. The old specification is deleted
      // and a new one saved in its place.
      Specification old = Specifications.FirstOrDefault(s => s.Title == title);
      if (old != null)
        Importer.DeleteSpecification(old);
      Importer.SaveSpecification(new Specification
      {
        Title = title,
        Delimiter = m_Delimiter,
        FirstLineHasHeaders = m_FirstLineHasHeaders,
        TargetFieldnames = Columns.Select(c => c.TargetFieldname).ToList()
      });
      RefreshSpecifications();
    }

    /// <summary>Reads the file as the specification says and maps its columns to the fields it names.</summary>
    public void LoadSpecification(string title)
    {
      Specification spec = Importer.LoadSpecification(title);
      if (spec == null)
        throw new InfoException("A especificação '" + title + "' não foi encontrada.");
      // The fields are set directly so the file is read once, not once per property setter; the
      // notifications are raised by hand.
      m_Delimiter = spec.Delimiter;
      m_FirstLineHasHeaders = spec.FirstLineHasHeaders;
      OnPropertyChanged("Delimiter");
      OnPropertyChanged("FirstLineHasHeaders");
      // ReadFile maps by name first; the loop below then replaces every column's target.
      ReadFile();
      foreach (DataImportColumn col in Columns)
      {
        string name = col.SourceColumnIndex < spec.TargetFieldnames.Count ? spec.TargetFieldnames[col.SourceColumnIndex] : null;
        // Fields are matched by importer name exactly. Columns past the saved list, or naming no
        // field, are not imported.
        col.Target = Fields.FirstOrDefault(f => !f.IsNullColumn && name != null && f.TargetFieldname == name) ?? NullField;
      }
      SpecificationTitle = spec.Title;
    }

    public void DeleteSpecification(Specification spec)
    {
      Importer.DeleteSpecification(spec);
      RefreshSpecifications();
    }
    #endregion Specifications

    #region Commands
    private static void Execute(Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        Util.ShowEventHandlerError(e);
      }
    }

    private void CommandImport_Executed(object args)
    {
      Execute(() =>
      {
        // RowCount leaves out the header line.
        if (Util.MessageBox("Confirma a importação de " + RowCount + " linha(s) do arquivo?", Caption, MessageBoxButton.YesNo,
          MessageBoxImage.Question) == MessageBoxResult.Yes)
          Import();
      });
    }

    private void CommandSaveSpecification_Executed(object args)
    {
      Execute(() =>
      {
        // The title is saved trimmed; CanExecute already refuses a blank title.
        string title = SpecificationTitle.Trim();
        if (!Specifications.Any(s => s.Title == title) || Util.MessageBox("Já existe uma especificação com o título '" + title +
          "'. Deseja substituí-la?", Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
          SaveSpecification(title);
      });
    }

    private void CommandDeleteSpecification_Executed(object args)
    {
      Execute(() =>
      {
        if (Util.MessageBox("Confirma a exclusão da especificação '" + SelectedSpecification.Title + "'?", Caption, MessageBoxButton.YesNo,
          MessageBoxImage.Question) == MessageBoxResult.Yes)
          DeleteSpecification(SelectedSpecification);
      });
    }
    #endregion Commands
  }
}

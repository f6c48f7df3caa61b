using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace MineRex
{
  /// <summary>The keys of CustomSettings. DBFilename is the Access file of the connection too.</summary>
  public enum Overrides
  {
    ConnectionString,
    ConnectionSourceFile,
    Origin,
    /// <summary>
    /// An alias with the same value, so parsing "DBFilename" gives ConnectionSourceFile.
    /// </summary>
    DBFilename = ConnectionSourceFile
  }

  [Serializable]
  public class MyConnectionString
  {
    public string ConnectionString { get; set; }
    public string ProviderName { get; set; }
  }

  /// <summary>The program's own per-user settings: the DALs read the connection, the client reads Origin and moves the
  /// Access file (DBFilename). They are kept in an XML file in the user's local application data, so what one run
  /// saves the next one reads.</summary>
  public static class CustomSettings
  {
    static string m_FilePath;
    static Dictionary<Overrides, object> m_Values;

    /// <summary>The settings file; setting it (tests) drops what was read, and the next read loads that file.</summary>
    public static string FilePath
    {
      get
      {
        if (m_FilePath == null)
        {
          Assembly a = Assembly.GetEntryAssembly();
          m_FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            a == null ? "MineRex" : a.GetName().Name, "user.config");
        }
        return m_FilePath;
      }
      set { m_FilePath = value; m_Values = null; }
    }

    static Dictionary<Overrides, object> Values
    {
      get
      {
        // Read once, on first use. A missing file gives no values. A setting whose name is not an
        // Overrides member makes Enum.Parse throw.
        if (m_Values == null)
        {
          m_Values = new Dictionary<Overrides, object>();
          if (File.Exists(FilePath))
            foreach (XElement e in XDocument.Load(FilePath).Root.Elements("setting"))
            {
              Overrides key = (Overrides)Enum.Parse(typeof(Overrides), (string)e.Attribute("name"));
              m_Values[key] = key == Overrides.ConnectionString
                ? new MyConnectionString { ConnectionString = e.Value, ProviderName = (string)e.Attribute("providerName") }
                : (object)e.Value;
            }
        }
        return m_Values;
      }
    }

    public static object GetPropertyValue(Overrides key)
    {
      object value;
      // This value is never stored on its own; it is the Data Source of the connection string. For
      // example, "Data Source=x.mdb" gives "x.mdb". It is null when there is no connection string
      // or no Data Source.
      if (key == Overrides.ConnectionSourceFile)
      {
        MyConnectionString cs = GetPropertyValue(Overrides.ConnectionString) as MyConnectionString;
        DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = cs == null ? "" : cs.ConnectionString };
        return b.TryGetValue("Data Source", out value) ? value as string : null;
      }
      return Values.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>Sets a value for this run; Save keeps it. The Access file is set inside the connection string.</summary>
    public static void SetPropertyValue(Overrides key, object value)
    {
      // Keeps the provider and the other keys of the connection string, and replaces only Data
      // Source.
      if (key == Overrides.ConnectionSourceFile)
      {
        MyConnectionString cs = GetPropertyValue(Overrides.ConnectionString) as MyConnectionString ?? new MyConnectionString();
        DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = cs.ConnectionString ?? "" };
        b["Data Source"] = value;
        Values[Overrides.ConnectionString] = new MyConnectionString { ConnectionString = b.ConnectionString, ProviderName = cs.ProviderName };
      }
      else
        Values[key] = value;
    }

    public static void Save()
    {
      // Null values are not written, so after a reload they read as null again. A connection
      // string keeps its provider as an attribute ("" for none).
      XElement root = new XElement("settings", Values.Where(kv => kv.Value != null).Select(kv =>
      {
        MyConnectionString cs = kv.Value as MyConnectionString;
        return new XElement("setting", new XAttribute("name", kv.Key),
          cs == null ? null : new XAttribute("providerName", cs.ProviderName ?? ""), cs == null ? kv.Value.ToString() : cs.ConnectionString);
      }));
      // The folder does not exist before the first save.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
      new XDocument(root).Save(FilePath);
    }
  }
}

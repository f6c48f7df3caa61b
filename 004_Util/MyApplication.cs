using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MineRex.Views;

namespace MineRex
{
  /// <summary>The application type that MineRex.Util.App returns.
  /// ClientPA's App derives from it and supplies what only it knows (VerifyDBConfigs; Title through its assembly
  /// title).</summary>
  public abstract class MyApplication : Application
  {
    CommonAppData m_CommonAppData;

    protected MyApplication()
    {
      // Registering in the constructor makes Util.App available before startup code runs.
      Util.App = this;
    }

    /// <summary>The caption of messages and dialogs: the entry assembly's title.</summary>
    public virtual string Title
    {
      get
      {
        // GetEntryAssembly can be null in some hosts. GetType gives the derived App, so its
        // assembly is the client's.
        Assembly a = Assembly.GetEntryAssembly() ?? GetType().Assembly;
        AssemblyTitleAttribute t = a.GetCustomAttribute<AssemblyTitleAttribute>();
        // An empty title falls back to the assembly name.
        return t != null && t.Title.Length > 0 ? t.Title : a.GetName().Name;
      }
    }

    /// <summary>The licence of the program (a BusinessPA Registration, set by the client).</summary>
    public object Registration { get; set; }

    /// <summary>The splash window while the program starts; the client sets it to null when ready.</summary>
    public frmAbout FrmAbout { get; set; }

    /// <summary>The folder shared by all users that holds the installed reports and manuals.</summary>
    public virtual CommonAppData CommonAppData
    {
      // The folder is built once, on first use, from Title, so a Title override changes its name.
      get { return m_CommonAppData ?? (m_CommonAppData = new CommonAppData(Title)); }
    }

    public void Close()
    {
      Shutdown();
    }

    public virtual void SaveConfiguration()
    {
      CustomSettings.Save();
    }

    /// <summary>True when the settings hold enough to connect to the database.</summary>
    public abstract bool VerifyDBConfigs();

    /// <summary>Replaces the theme dictionaries of a control with the given files of a theme folder.</summary>
    public virtual void ApplyThemes(ContentControl ctrl, string themeFolder, string[] themeFiles)
    {
      // All merged dictionaries of the control are removed, not just earlier theme files.
      ctrl.Resources.MergedDictionaries.Clear();
      foreach (string file in themeFiles)
        ctrl.Resources.MergedDictionaries.Add(ThemeManager.GetThemeResourceDictionary(themeFolder, file));
    }

    public virtual void ShowEventHandlerError(Exception ex)
    {
      Util.ShowEventHandlerError(ex);
    }
  }

  public class CommonAppData
  {
    public CommonAppData(string applicationName)
    {
      // Under CommonApplicationData, usually C:\ProgramData on Windows, in a folder named after
      // the title.
      ApplicationFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), applicationName);
    }

    public string ApplicationFolderPath { get; private set; }
  }
}

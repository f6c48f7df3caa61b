/*
 * Loads theme resource dictionaries from the assembly and offers a fixed list of four theme names
 * for binding. A ThemeInfo pairs a folder under Themes with file names. Assigning a ThemeInfo to
 * an element through the attached property runs OnThemeChanged, which hands the folder and files
 * to Util.App.ApplyThemes when the element is a ContentControl.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace MineRex
{
  public class ThemeInfo
  {
    public ThemeInfo(string themeFolder, string[] themeFiles)
    {
      ThemeFolder = themeFolder;
      ThemeFiles = themeFiles;
    }
    public string ThemeFolder { get; set; }
    public string[] ThemeFiles { get; set; }
  }

  static class ThemeManager
  {
    static internal ResourceDictionary GetThemeResourceDictionary(string themefolder, string theme)
    {
      if (theme != null)
      {
        // For example, folder ShinyBlue and file Dark.xaml resolve to
        // /MineRex;component/Themes/ShinyBlue/Dark.xaml; a component that is not a
        // ResourceDictionary comes back as null through the as cast.
        return Application.LoadComponent(new Uri(string.Format("/MineRex;component/Themes/{0}/{1}", themefolder, theme), System.UriKind.Relative)) as ResourceDictionary;
      }
      return null;
    }

    static internal ListCollectionView Themes
    {
      get
      {
        string[] themes = GetThemes();
        ObservableCollection<string> availableThemes = new ObservableCollection<string>();
        for (int i = 0; i <= themes.GetUpperBound(0); i++)
        {
          availableThemes.Add(themes[i]);
        }
        // A new view over a fresh collection is built on each get, so callers never share
        // current-item state.
        return new ListCollectionView(availableThemes);
      }
    }

    static internal string[] GetThemes()
    {
      return new string[]{"ExpressionDark", 
                                "ExpressionLight", 
                                "ShinyBlue", 
                                "ShinyRed"};
    }

    static internal ThemeInfo GetTheme(DependencyObject d)
    {
      return (ThemeInfo)d.GetValue(ThemeProperty);
    }

    static internal void SetTheme(DependencyObject d, ThemeInfo value)
    {
      d.SetValue(ThemeProperty, value);
    }

    /// <summary>
    /// The null default means nothing is applied until SetTheme assigns a ThemeInfo.
    /// </summary>
    static internal readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached("ThemeInfo",
                                                                                                typeof(ThemeInfo),
                                                                                                typeof(ThemeManager),
                                                                                                new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnThemeChanged)));
    private static void OnThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ThemeInfo themeInfo = e.NewValue as ThemeInfo;
      // Setting null returns early, so nothing is undone or reapplied.
      if (themeInfo == null)
      {
        return;
      }

      // Other element types accept the value but get no themes applied.
      ContentControl ctrl = d as ContentControl;
      if (ctrl != null)
      {
        Util.App.ApplyThemes(ctrl, themeInfo.ThemeFolder, themeInfo.ThemeFiles);
      }
    }
  }


}

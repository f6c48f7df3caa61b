/*
 * One-way WPF converter that ignores the bound value and turns the name in the binding parameter
 * into the matching SystemIcons icon as a BitmapSource.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace MineRex
{
  [ValueConversion(typeof(String), typeof(BitmapSource))]
  public class SystemIconConverter : IValueConverter
  {
    public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
    {
      try
      {
        // Reflection finds a public static SystemIcons property by that name, so Warning gives
        // SystemIcons.Warning; an unknown name or null parameter throws and yields null.
        return Imaging.CreateBitmapSourceFromHIcon(((Icon)typeof(SystemIcons).GetProperty(parameter.ToString(), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(null, null)).Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
      }
      catch (Exception)
      {
        return null;
      }
    }

    public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}

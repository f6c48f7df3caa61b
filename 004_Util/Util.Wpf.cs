/*
 * Shows errors, message boxes, input boxes and file dialogs, and builds WPF images and walks the
 * visual tree. ShowEventHandlerError traces the exception when there is no application; otherwise
 * it calls ShowError, which moves onto the UI thread and picks the information box, the warning
 * box or the error window by the type of the base exception. ShowInputBox and ShowMsgBox build an
 * InteractionInputBox, raise it through the caller's request and read its Result after the modal
 * dialog returns. ActiveWindow supplies the owner for the message boxes, the error window and the
 * file dialogs here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using MineRex.Interactions;
using MineRex.ViewModels;
using MineRex.Views;

namespace MineRex
{
  /// <summary>MineRex.Util, the members that show something (WPF).
  /// ShowEventHandlerError is called by business objects: without an application object (tests) it only traces, and its
  /// own body names no WPF type, so it runs where WPF is absent. No generic constraint names a WPF type either: such a
  /// constraint makes the whole class fail to load without WPF.</summary>
  public static partial class Util
  {
    #region Messages

    public static void ShowEventHandlerError(Exception ex)
    {
      if (!HasApp)
        Trace.TraceError(ex.ToString());
      else
        ShowError(ex);
    }

    /// <summary>
    /// Not inlined, so compiling ShowEventHandlerError does not pull in the WPF types named here,
    /// and the trace-only path runs without them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void ShowError(Exception ex)
    {
      Application app = Application.Current;
      // Invoke is synchronous, so a background caller waits until the message is closed. The
      // repeated call runs on the UI thread and passes this check.
      if (app != null && !app.Dispatcher.CheckAccess())
      {
        app.Dispatcher.Invoke(new Action(() => ShowError(ex)));
        return;
      }
      // The innermost exception decides the box, so an InfoException wrapped in other exceptions
      // still gets the information box. The error window also shows the full chain, wrappers
      // included.
      Exception inner = ex.GetBaseException();
      if (inner is InfoException)
        MessageBox(inner.Message, null, MessageBoxButton.OK, MessageBoxImage.Information);
      else if (inner is WarningException)
        MessageBox(inner.Message, null, MessageBoxButton.OK, MessageBoxImage.Warning);
      else
      {
        // TrimStart drops the leading separator when the title is empty, so "" becomes "Erro"
        // instead of " - Erro".
        ErrorMessageVw w = new ErrorMessageVw { Title = (App.Title + " - Erro").TrimStart(' ', '-') };
        w.scrMsg.Content = new TextBlock { Text = inner.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
        w.scrStack.Content = new TextBox { Text = ex.ToString(), IsReadOnly = true, BorderThickness = new Thickness(0) };
        Window owner = ActiveWindow();
        if (owner != null)
          w.Owner = owner;
        w.ShowDialog();
      }
    }

    internal static Window ActiveWindow()
    {
      Application app = Application.Current;
      if (app == null)
        return null;
      // Prefers the focused window and falls back to the main window only while it is visible.
      // Null lets the dialog open without an owner.
      return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? (app.MainWindow != null && app.MainWindow.IsVisible ? app.MainWindow : null);
    }

    public static MessageBoxResult MessageBox(string text, string caption = null, MessageBoxButton button = MessageBoxButton.OK,
      MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None)
    {
      // Only a null caption is replaced. An empty string stays empty.
      if (caption == null)
        caption = App == null ? "" : App.Title;
      Window owner = ActiveWindow();
      return owner == null ? System.Windows.MessageBox.Show(text, caption, button, icon, defaultResult, options)
        : System.Windows.MessageBox.Show(owner, text, caption, button, icon, defaultResult, options);
    }

    /// <summary>Asks for a text through the view model's interaction request; Result tells OK or Cancel.</summary>
    public static InteractionInputBox ShowInputBox(InteractionRequest request, string prompt, string defaultResponse, string title,
      bool isPassword, ModalityType modality = ModalityType.Modal)
    {
      InteractionInputBox box = new InteractionInputBox(prompt, defaultResponse, isPassword, true, InteractionMsgboxButton.OK | InteractionMsgboxButton.Cancel, MessageBoxImage.Question);
      request.Raise(new GenericInteractionRequestEventArgs(box, modality, title, InteractionRequestType.Request, typeof(InputBoxVw), null));
      // Any result other than OK clears Response, so cancelling returns "" even if the user typed
      // something.
      if (box.Result != InteractionMsgboxButton.OK)
        box.Response = "";
      return box;
    }

    /// <summary>A message box shown through the view model's interaction request; returns the button pressed.</summary>
    public static InteractionMsgboxButton ShowMsgBox(InteractionRequest request, string message, string title, InteractionMsgboxButton buttons,
      MessageBoxImage icon, InteractionMsgboxButton defaultButton, ModalityType modality)
    {
      // Presetting Result makes closing the window without a button return defaultButton.
      InteractionInputBox box = new InteractionInputBox(message, "", false, false, buttons, icon) { Result = defaultButton };
      request.Raise(new GenericInteractionRequestEventArgs(box, modality, title, InteractionRequestType.Notification, typeof(InputBoxVw), null));
      return box.Result;
    }

    #endregion

    #region File dialogs

    public static bool ShowSaveFileDialog(string title, string filter, out string fileName, string defaultExt = "", string initialDirectory = "")
    {
      SaveFileDialog d = new SaveFileDialog { Title = title, Filter = filter, DefaultExt = defaultExt, InitialDirectory = initialDirectory, OverwritePrompt = true };
      // ShowDialog returns a nullable bool, and == true counts both null and false as cancelled.
      bool ok = d.ShowDialog(ActiveWindow()) == true;
      fileName = ok ? d.FileName : "";
      return ok;
    }

    public static bool ShowOpenFileDialog(string title, string filter, out string[] fileNames, string defaultExt = "", bool multiselect = false, string initialDirectory = "")
    {
      OpenFileDialog d = new OpenFileDialog { Title = title, Filter = filter, DefaultExt = defaultExt, Multiselect = multiselect, InitialDirectory = initialDirectory, CheckFileExists = true };
      bool ok = d.ShowDialog(ActiveWindow()) == true;
      // On cancel the out value is an empty array, not null.
      fileNames = ok ? d.FileNames : new string[0];
      return ok;
    }

    #endregion

    #region Images and visual tree

    /// <summary>A frozen BitmapImage from image bytes, decoded at the given width (0 = its own size); null for no bytes.</summary>
    public static BitmapImage GetBitmapImageFromBytes(byte[] bytes, int size = 0)
    {
      if (bytes == null || bytes.Length == 0)
        return null;
      BitmapImage img = new BitmapImage();
      using (MemoryStream ms = new MemoryStream(bytes))
      {
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image stays usable after the
        // MemoryStream is disposed. Freeze then lets other threads use it.
        img.CacheOption = BitmapCacheOption.OnLoad;
        // 0 keeps the natural width. With only the width set, the height scales in proportion.
        img.DecodePixelWidth = size;
        img.StreamSource = ms;
        img.EndInit();
      }
      img.Freeze();
      return img;
    }

    /// <summary>The element itself or its nearest visual (or logical) ancestor of type T.</summary>
    public static T FindAncestor<T>(object current) where T : class
    {
      DependencyObject d = current as DependencyObject;
      while (d != null && !(d is T))
        d = d is Visual || d is Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
      return d as T;
    }

    /// <summary>Scrolls an item of a (virtualizing) items control into view.</summary>
    public static void VirtualizedScrollIntoView(object itemsControl, object item)
    {
      ItemsControl ic = itemsControl as ItemsControl;
      if (ic == null || item == null)
        return;
      // ListBox and DataGrid scroll by their own method. Any other ItemsControl falls through to
      // the panel path below.
      if (ic is ListBox)
      {
        ((ListBox)ic).ScrollIntoView(item);
        return;
      }
      if (ic is DataGrid)
      {
        ((DataGrid)ic).ScrollIntoView(item);
        return;
      }
      int index = ic.Items.IndexOf(item);
      if (index < 0)
        return;
      // A virtualizing panel may not have created the item's container yet. Bringing the index
      // into view creates it, so ContainerFromIndex can then return it for BringIntoView.
      VirtualizingStackPanel panel = FindChild<VirtualizingStackPanel>(ic);
      if (panel != null)
        panel.BringIndexIntoViewPublic(index);
      FrameworkElement container = ic.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
      if (container != null)
        container.BringIntoView();
    }

    static T FindChild<T>(DependencyObject d) where T : class
    {
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
      {
        DependencyObject c = VisualTreeHelper.GetChild(d, i);
        // Searches depth first in child order and returns the first match, never d itself.
        T found = c as T ?? FindChild<T>(c);
        if (found != null)
          return found;
      }
      return null;
    }

    #endregion
  }
}

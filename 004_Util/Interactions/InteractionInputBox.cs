/*
 * Defines the button flags and the view model behind the input and message box. The constructor
 * turns the prompt, default response, input and password switches, button flags and icon into
 * bindable properties, and each of the OK and Cancel commands stores its button in Result before
 * raising the close request. Callers raise the dialog, which returns once it closes, and then read
 * Result and Response.
 */
using System;
using System.Windows;
using System.Windows.Media;
using MineRex.Commands;
using MineRex.ViewModels;

namespace MineRex.ViewModels
{
  /// <summary>The buttons of an interaction message box (callers name it in MineRex.ViewModels and, by import, with MineRex.Interactions).</summary>
  [Flags]
  public enum InteractionMsgboxButton
  {
    /// <summary>
    /// Flags are combined, so OK | Cancel (3) shows both buttons.
    /// </summary>
    OK = 1,
    Cancel = 2
  }
}

namespace MineRex.Interactions
{
  /// <summary>The input and message box of Util.ShowInputBox/ShowMsgBox, shown through the interaction requests
  /// (view: MineRex.Views.InputBoxVw); the callers read Result and Response after Raise.</summary>
  public class InteractionInputBox : ViewModelBase
  {
    public InteractionInputBox(string prompt, string response, bool isPassword, bool showInput, InteractionMsgboxButton buttons, MessageBoxImage icon)
    {
      Prompt = prompt;
      Response = response ?? "";
      // Only one of the text box and the password box is shown, and neither when showInput is
      // false.
      ShowText = showInput && !isPassword;
      ShowPassword = showInput && isPassword;
      ShowOK = (buttons & InteractionMsgboxButton.OK) != 0;
      ShowCancel = (buttons & InteractionMsgboxButton.Cancel) != 0;
      // Closing the window without a button leaves Cancel. ShowMsgBox's initializer overwrites
      // this after the constructor runs.
      Result = InteractionMsgboxButton.Cancel;
      // Any other icon value leaves Icon null.
      string iconName = icon == MessageBoxImage.Error ? "Error" : icon == MessageBoxImage.Warning ? "Warning"
        : icon == MessageBoxImage.Question ? "Question" : icon == MessageBoxImage.Information ? "Information" : null;
      if (iconName != null)
        Icon = new SystemIconConverter().Convert(null, null, iconName, null) as ImageSource;
      CommandOK = new RelayCommand(p => Close(InteractionMsgboxButton.OK));
      CommandCancel = new RelayCommand(p => Close(InteractionMsgboxButton.Cancel));
    }

    public string Prompt { get; private set; }
    public string Response { get; set; }
    public bool ShowText { get; private set; }
    public bool ShowPassword { get; private set; }
    public bool ShowOK { get; private set; }
    public bool ShowCancel { get; private set; }
    public ImageSource Icon { get; private set; }
    public InteractionMsgboxButton Result { get; set; }
    public RelayCommand CommandOK { get; private set; }
    public RelayCommand CommandCancel { get; private set; }

    void Close(InteractionMsgboxButton result)
    {
      // Result is stored before the close request, so the caller that raised the dialog reads it
      // as soon as the dialog returns.
      Result = result;
      CloseNotification.Raise();
    }
  }
}

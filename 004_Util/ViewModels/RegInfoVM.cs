namespace MineRex.ViewModels
{
  /// <summary>The view model of Views.RegInfoVw: how to register the program, with the link to the sales page.</summary>
  public class RegInfoVM : ViewModelBase
  {
    /// <summary>
    /// Plain properties without notification, so set them before the view binds.
    /// </summary>
    public string Header { get; set; }
    public string Message { get; set; }
    public string HyperLinkText { get; set; }
  }
}

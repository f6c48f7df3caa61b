/*
 * Holds the About box texts, which are fixed by the constructor, plus an image and a developer
 * name that callers set afterwards. No setter raises PropertyChanged, so a bound view does not
 * show later changes.
 */
using System.Windows.Media;

namespace MineRex.ViewModels
{
  /// <summary>The view model of Views.frmAbout (the About box).</summary>
  public class frmAboutVM : ViewModelBase
  {
    public frmAboutVM(string title, string description, string registrationName, string warning, string url)
    {
      Title = title;
      Description = description;
      RegistrationName = registrationName;
      Warning = warning;
      Url = url;
    }

    public string Title { get; private set; }
    public string Description { get; private set; }
    public string RegistrationName { get; private set; }
    public string Warning { get; private set; }
    public string Url { get; private set; }
    public ImageSource Image { get; set; }
    public string Developer { get; set; }
  }
}

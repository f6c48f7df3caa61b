/*
 * Shows an about window that can also act as a timed loading screen. If Loading is set before the
 * window loads, a background timer fills a progress bar, then shows the main window and closes
 * this one. OnClosing refuses to close while Loading is true, so each exit path clears Loading
 * first.
 */
using MineRex;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MineRex.Views
{
  public partial class frmAbout : Window
  {
    private Brush oldc;
    private UpdateProgressBarDelegate updatePbDelegate;
    private DispatcherTimer dt;

    public bool Loading { get; set; }

    public frmAbout()
    {
        {
            this.InitializeComponent();
        }
    }

    private void Button_Click(object sender , RoutedEventArgs e)
    {
        {
            this.Close();
        }
    }

    private void Window_Loaded(object sender , RoutedEventArgs e)
    {
        // Without Loading set, the window stays a plain about box with its OK button.
        if (!this.Loading)
            return;
        this.tbWarning.Visibility = Visibility.Hidden;
        this.btnOK.Visibility = Visibility.Hidden;
        this.tbLoading.Visibility = Visibility.Visible;
        this.ProgBar.Minimum = 0.0;
        this.ProgBar.Maximum = 14000.0;
        this.ProgBar.Value = 0.0;
        this.updatePbDelegate = new UpdateProgressBarDelegate(this.ProgBar.SetValue);
        this.ProgBar.Visibility = Visibility.Visible;
        // Each 200 ms tick adds 200 to a range of 14000, so a full run takes 70 ticks, about 14
        // seconds.
        this.dt = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 200), DispatcherPriority.Background, new EventHandler(this.dt_tick), Dispatcher.CurrentDispatcher);
        this.dt.Start();
    }

    private void dt_tick(object sender , EventArgs e)
    {
        if (this.ProgBar.Value < this.ProgBar.Maximum)
        {
            this.ProgBar.Value += 200.0;
            // Loading continues while Util.App.FrmAbout is set; once it is null, the screen ends
            // early.
            if (Util.App.FrmAbout != null)
                return;
            // Loading is cleared before Close, since OnClosing would otherwise cancel it.
            this.dt.Stop();
            this.Loading = false;
            this.Visibility = Visibility.Collapsed;
            Util.App.MainWindow.Show();
            this.Close();
        }
        else
        {
            this.dt.Stop();
            this.Loading = false;
            Util.App.FrmAbout = null;
            Util.App.MainWindow.Show();
            Close();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (this.Loading)
            e.Cancel = true;
        else
            base.OnClosing(e);
    }

    private delegate void UpdateProgressBarDelegate(DependencyProperty dp , object value);
  }
}

using System.Windows;

namespace WFRptViewer
{
    /// <summary>The maker's report window (WFRptViewer): hosts the WinForms ReportViewer as Viewer; the report view
    /// model given as DataContext sets it up through IReportDataVM.InitializationProc.</summary>
    public partial class ReportVw : Window
    {
        public ReportVw()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on every new DataContext. A null value or one that is not an IReportDataVM leaves
        /// the viewer untouched.
        /// </summary>
        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            IReportDataVM vm = e.NewValue as IReportDataVM;
            if (vm == null)
                return;
            vm.InitializationProc(this);
            // Read after InitializationProc, so the title shows the DisplayName the view model
            // gave the report.
            Title = Viewer.LocalReport.DisplayName;
        }
    }
}

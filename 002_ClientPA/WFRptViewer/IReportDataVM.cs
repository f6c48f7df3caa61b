namespace WFRptViewer
{
    /// <summary>The maker's WFRptViewer: a report view model shown in ReportVw sets up its viewer (definition,
    /// parameters, data).</summary>
    public interface IReportDataVM
    {
        /// <summary>
        /// ReportVw calls this each time the view model becomes its DataContext. Viewer.LocalReport
        /// must be set up when it returns.
        /// </summary>
        void InitializationProc(ReportVw o);
    }
}

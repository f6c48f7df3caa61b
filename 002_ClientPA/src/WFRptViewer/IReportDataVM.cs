// The maker's WFRptViewer: a report view model shown in ReportVw sets up its viewer (definition, parameters, data).
namespace WFRptViewer
{
    public interface IReportDataVM
    {
        void InitializationProc(ReportVw o);
    }
}

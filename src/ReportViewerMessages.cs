using Microsoft.Reporting.WinForms;
namespace Reporting
{
    /// <summary>
    /// The viewer's texts, localized by the host from its text ids.
    /// </summary>
    public class ReportViewerMessages : IReportViewerMessages
    {
        private ReportModule m_module;

        public ReportViewerMessages(ReportModule module)
        {
            m_module = module;
        }

        public string PrintButtonToolTip
        {
            get { return m_module.Substitute("#TxMsg1406"); }
        }
    }
}

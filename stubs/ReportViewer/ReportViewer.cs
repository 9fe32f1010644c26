// Stand-in for the RDLC renderer's viewer control, not a viewer: it shows the report's lines as
// text under a print button, and prints them through the print dialog.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    /// <summary>
    /// The texts that this viewer shows.
    /// </summary>
    public interface IReportViewerMessages
    {
        string PrintButtonToolTip { get; }
    }

    /// <summary>
    /// Shows a LocalReport.
    /// </summary>
    public class ReportViewer : UserControl
    {
        private LocalReport m_localReport = new LocalReport();
        private IReportViewerMessages m_messages;
        private TextBox m_view = new TextBox();
        private Button m_print = new Button();

        public ReportViewer()
        {
            m_view.Multiline = true;
            m_view.ReadOnly = true;
            m_view.ScrollBars = ScrollBars.Both;
            m_view.Dock = DockStyle.Fill;
            m_print.Dock = DockStyle.Top;
            m_print.Text = "Print";
            m_print.Click += delegate { PrintDialog(); };
            Controls.Add(m_view);
            Controls.Add(m_print);
        }

        public LocalReport LocalReport
        {
            get { return m_localReport; }
        }

        public IReportViewerMessages Messages
        {
            get { return m_messages; }
            set
            {
                m_messages = value;
                m_print.Text = value.PrintButtonToolTip;
            }
        }

        /// <summary>Shows the report's lines.</summary>
        public void RefreshReport()
        {
            m_view.Lines = m_localReport.Lines().ToArray();
            m_view.Select(0, 0);
        }

        /// <summary>Shows the print dialog and prints the report's pages.</summary>
        public DialogResult PrintDialog()
        {
            using (PrintDocument document = new PrintDocument())
            using (PrintDialog dialog = new PrintDialog())
            {
                dialog.Document = document;
                DialogResult result = dialog.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    SizeF size;
                    List<List<string>> pages = m_localReport.Pages("<DeviceInfo/>", out size);
                    int page = 0;
                    document.PrintController = new StandardPrintController();
                    document.PrintPage += delegate (object sender, PrintPageEventArgs e)
                    {
                        LocalReport.DrawPage(e.Graphics, pages[page]);
                        e.HasMorePages = ++page < pages.Count;
                    };
                    document.Print();
                }
                return result;
            }
        }
    }
}

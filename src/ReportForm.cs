using System;
using System.Windows.Forms;
using Microsoft.Reporting.WinForms;
namespace Reporting
{
    /// <summary>
    /// Window that previews a report in the renderer's viewer.
    /// </summary>
    public class ReportForm : Form
    {
        #region Implementation fields
        private RenderingEngine m_engine;
        private ReportViewerMessages m_messages;
        private ReportViewer m_viewer = new ReportViewer();
        private bool m_print;
        #endregion

        /// <summary>
        /// The title is a text id for the caller to localize.
        /// </summary>
        public ReportForm(RenderingEngine engine, ReportViewerMessages messages)
        {
            m_engine = engine;
            m_messages = messages;
            Text = "#TxMsg1404";
            Width = 800;
            Height = 600;
            m_viewer.Dock = DockStyle.Fill;
            Controls.Add(m_viewer);
        }

        /// <summary>
        /// Open the viewer's print dialog once the report shows.
        /// </summary>
        public bool Print
        {
            get { return m_print; }
            set { m_print = value; }
        }

        /// <summary>
        /// Loads the engine's layout and data into the viewer and hands it the messages.
        /// </summary>
        public void Init()
        {
            m_engine.LoadReport(m_viewer.LocalReport);
            m_engine.LoadData();
            m_viewer.Messages = m_messages;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            m_viewer.RefreshReport();
            if (m_print)
            {
                m_viewer.PrintDialog();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using Microsoft.Reporting.WinForms;
namespace Reporting
{
    /// <summary>
    /// Renders one report: the substituted layout over a DataTable, to the printer, to a PDF file
    /// or into a viewer's LocalReport.
    /// </summary>
    public class RenderingEngine
    {
        static string IMAGE_OUTPUT_FORMAT = "PNG";

        #region Implementation fields
        private DataTable m_table;
        private string m_orderBy;
        private StringBuilder m_layout;
        private string m_path;
        private LocalReport m_report;
        private List<Stream> m_pages;
        #endregion

        /// <param name="table">Data of the report; its name names the data source</param>
        /// <param name="orderBy">Sort order of the rows, or null</param>
        /// <param name="layout">Substituted RDLC text</param>
        /// <param name="path">Original path of the template</param>
        public RenderingEngine(DataTable table, string orderBy, StringBuilder layout, string path)
        {
            m_table = table;
            m_orderBy = orderBy;
            m_layout = layout;
            m_path = path;
        }

        /// <summary>
        /// Makes a new LocalReport and loads the layout into it.
        /// </summary>
        public void CreateNewReport()
        {
            LoadReport(new LocalReport());
        }

        /// <summary>
        /// Loads the layout into the given LocalReport, such as a viewer's, and renders through it.
        /// </summary>
        public void LoadReport(LocalReport report)
        {
            m_report = report;
            m_report.DisplayName = Path.GetFileNameWithoutExtension(m_path);
            m_report.LoadReportDefinition(new StringReader(m_layout.ToString()));
        }

        /// <summary>
        /// Gives the report the table as its data source, sorted by the order when there is one.
        /// </summary>
        public void LoadData()
        {
            DataView view = new DataView(m_table);
            if (!string.IsNullOrEmpty(m_orderBy))
            {
                view.Sort = m_orderBy;
            }
            m_report.DataSources.Clear();
            m_report.DataSources.Add(new ReportDataSource(m_table.TableName, view));
        }

        /// <summary>
        /// Trusts an assembly for the report's custom code.
        /// </summary>
        public void SetTrustedAssembly(string assemblyName)
        {
            m_report.AddTrustedCodeModuleInCurrentAppDomain(assemblyName);
        }

        /// <summary>
        /// Prints the report's pages to the default printer without a dialog.
        /// </summary>
        public void Print()
        {
            Warning[] warnings;
            m_pages = new List<Stream>();
            m_report.Render("Image", new PDFDeviceInfoSettings(IMAGE_OUTPUT_FORMAT).ToString(), CreateStream, out warnings);
            using (PrintDocument document = new PrintDocument())
            {
                int page = 0;
                document.PrintController = new StandardPrintController();
                document.PrintPage += delegate (object sender, PrintPageEventArgs e)
                {
                    m_pages[page].Position = 0;
                    using (Image image = Image.FromStream(m_pages[page]))
                    {
                        e.Graphics.DrawImage(image, e.PageBounds);
                    }
                    e.HasMorePages = ++page < m_pages.Count;
                };
                document.Print();
            }
        }

        /// <summary>
        /// Writes the report to the file as PDF.
        /// </summary>
        public void Export(string file)
        {
            File.WriteAllBytes(file, m_report.Render("PDF", new PDFDeviceInfoSettings().ToString()));
        }

        private Stream CreateStream(string name, string extension, Encoding encoding, string mimeType, bool willSeek)
        {
            Stream stream = new MemoryStream();
            m_pages.Add(stream);
            return stream;
        }
    }
}

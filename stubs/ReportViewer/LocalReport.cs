// Stand-in for the RDLC renderer, not a renderer: it lays out the template's plain Textbox values
// as heading lines, then one line per data row with the values of its columns in order, on pages
// of the device info's PageWidth and PageHeight, as PDF or as PNG images.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.Reporting.WinForms
{
    public delegate Stream CreateStreamCallback(string name, string extension, Encoding encoding, string mimeType, bool willSeek);

    public sealed class Warning
    {
    }

    public sealed class ReportDataSource
    {
        public ReportDataSource(string name, object dataSourceValue)
        {
            Name = name;
            Value = dataSourceValue;
        }

        public string Name { get; set; }

        /// <summary>A DataTable or a DataView.</summary>
        public object Value { get; set; }
    }

    public sealed class ReportDataSourceCollection : Collection<ReportDataSource>
    {
    }

    /// <summary>
    /// A report processed in this program: its definition, its data and its rendering.
    /// </summary>
    public sealed class LocalReport
    {
        private const float MARGIN = 36;
        private const float LEADING = 14;
        private XmlDocument m_definition = new XmlDocument();
        private ReportDataSourceCollection m_dataSources = new ReportDataSourceCollection();
        private List<Assembly> m_trusted = new List<Assembly>();

        public string DisplayName { get; set; }

        public ReportDataSourceCollection DataSources
        {
            get { return m_dataSources; }
        }

        public void LoadReportDefinition(TextReader reader)
        {
            m_definition.Load(reader);
        }

        /// <summary>Trusts the assembly, which must load, for the report's custom code.</summary>
        public void AddTrustedCodeModuleInCurrentAppDomain(string assemblyName)
        {
            m_trusted.Add(Assembly.Load(assemblyName));
        }

        /// <summary>Renders the report as "PDF".</summary>
        public byte[] Render(string format, string deviceInfo)
        {
            // This stub renders only "PDF" from this overload and throws NotSupportedException for
            // any other format. The real LocalReport also renders formats such as Excel and Word.
            if (format != "PDF")
            {
                throw new NotSupportedException(format);
            }
            SizeF size;
            List<List<string>> pages = Pages(deviceInfo, out size);
            List<string> objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            StringBuilder kids = new StringBuilder();
            foreach (List<string> page in pages)
            {
                StringBuilder content = new StringBuilder();
                content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 10 Tf {0} TL {1} {2} Td", LEADING, MARGIN, size.Height - MARGIN);
                foreach (string line in page)
                {
                    content.Append(" T* (").Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj");
                }
                content.Append(" ET");
                kids.Append(objects.Count + 1).Append(" 0 R ");
                objects.Add(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>",
                    size.Width, size.Height, objects.Count + 2));
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            objects[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>";

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // one byte a character, so that the offsets above hold
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(pdf.ToString());
        }

        /// <summary>Renders the report as "Image": one PNG page per stream.</summary>
        public void Render(string format, string deviceInfo, CreateStreamCallback createStream, out Warning[] warnings)
        {
            // This stub accepts only "Image" and always writes PNG pages. The real LocalReport
            // also renders other formats through this overload.
            if (format != "Image")
            {
                throw new NotSupportedException(format);
            }
            SizeF size;
            List<List<string>> pages = Pages(deviceInfo, out size);
            for (int i = 0; i < pages.Count; i++)
            {
                Stream stream = createStream("Page" + (i + 1), "png", null, "image/png", false);
                using (Bitmap bitmap = new Bitmap((int)(size.Width * 4 / 3), (int)(size.Height * 4 / 3)))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    DrawPage(graphics, pages[i]);
                    bitmap.Save(stream, ImageFormat.Png);
                }
            }
            warnings = new Warning[0];
        }

        #region Implementation utilities
        /// <summary>The plain Textbox values, then a line per data row.</summary>
        internal List<string> Lines()
        {
            List<string> lines = new List<string>();
            foreach (XmlNode value in m_definition.GetElementsByTagName("Value"))
            {
                // Expression values starting with "=" are dropped rather than evaluated as the
                // real renderer does, so field values appear only in the data-row lines.
                if (value.ParentNode.Name == "Textbox" && !value.InnerText.StartsWith("="))
                {
                    lines.Add(value.InnerText);
                }
            }
            // Every source's rows are listed in collection order whatever its Name. The real
            // renderer binds each source to the dataset of that name and lays the rows out as the
            // template's report items say.
            foreach (ReportDataSource source in m_dataSources)
            {
                DataView view = source.Value as DataView ?? ((DataTable)source.Value).DefaultView;
                foreach (DataRowView row in view)
                {
                    lines.Add(string.Join("  ", Array.ConvertAll(row.Row.ItemArray, item => Convert.ToString(item, CultureInfo.InvariantCulture))));
                }
            }
            return lines;
        }

        /// <summary>Splits the lines into pages of the device info's size, in points.</summary>
        internal List<List<string>> Pages(string deviceInfo, out SizeF size)
        {
            XmlDocument info = new XmlDocument();
            info.LoadXml(deviceInfo);
            size = new SizeF(Points(info, "PageWidth", 612), Points(info, "PageHeight", 792));
            int perPage = Math.Max(1, (int)((size.Height - 2 * MARGIN) / LEADING));
            List<string> lines = Lines();
            List<List<string>> pages = new List<List<string>>();
            for (int i = 0; i == 0 || i < lines.Count; i += perPage)
            {
                pages.Add(lines.GetRange(i, Math.Min(perPage, lines.Count - i)));
            }
            return pages;
        }

        /// <summary>Draws a page's lines, in points from the page's corner.</summary>
        internal static void DrawPage(Graphics graphics, List<string> lines)
        {
            graphics.PageUnit = GraphicsUnit.Point;
            using (Font font = new Font(FontFamily.GenericSansSerif, 10))
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    graphics.DrawString(lines[i], font, Brushes.Black, MARGIN, MARGIN + i * LEADING);
                }
            }
        }

        private static float Points(XmlDocument info, string name, float fallback)
        {
            XmlNode node = info.DocumentElement[name];
            Match match = Regex.Match(node == null ? "" : node.InnerText, @"^([\d.]+)(in|cm|mm|pt)$");
            if (!match.Success)
            {
                return fallback;
            }
            float value = float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            switch (match.Groups[2].Value)
            {
                case "in": return value * 72;
                case "cm": return value * 72 / 2.54f;
                case "mm": return value * 72 / 25.4f;
                default: return value;
            }
        }
        #endregion
    }
}

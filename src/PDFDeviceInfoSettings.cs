/*
 * Builds a PDF device-info XML string from page size, margin and optional column settings. Both
 * constructors start the page at 8.5in by 11in with 0.25in margins. ToString joins the inherited
 * output format and each value into elements under DeviceInfo. Columns and ColumnSpacing appear
 * only when non-empty, while the page and margin values are always written.
 */
using System;

namespace Reporting
{
	public class PDFDeviceInfoSettings : BaseDeviceInfoSettings
	{
		public const string FORMAT_PDF = "PDF";

		private string m_columns;
		private string m_columnSpacing;
		private string m_pageWidth;
		private string m_pageHeight;
		private string m_marginLeft;
		private string m_marginRight;
		private string m_marginTop;
		private string m_marginBottom;

		#region Properties
		public string Columns {
			get { return m_columns; }
			set { m_columns = value; }
		}

		public string ColumnSpacing {
			get { return m_columnSpacing; }
			set { m_columnSpacing = value; }
		}

		public string PageWidth {
			get { return m_pageWidth; }
			set { m_pageWidth = value; }
		}

		public string PageHeight {
			get { return m_pageHeight; }
			set { m_pageHeight = value; }
		}

		public string MarginLeft {
			get { return m_marginLeft; }
			set { m_marginLeft = value; }
		}

		public string MarginRight {
			get { return m_marginRight; }
			set { m_marginRight = value; }
		}

		public string MarginTop {
			get { return m_marginTop; }
			set { m_marginTop = value; }
		}

		public string MarginBottom {
			get { return m_marginBottom; }
			set { m_marginBottom = value; }
		}
		#endregion

		public PDFDeviceInfoSettings() : base(FORMAT_PDF) {
			m_pageWidth = "8.5in";
			m_pageHeight = "11in";
			m_marginLeft = "0.25in";
			m_marginRight = "0.25in";
			m_marginTop = "0.25in";
			m_marginBottom = "0.25in";
		}

		/// <summary>
		/// Takes the output format from the caller in place of "PDF" and applies the same page and
		/// margin defaults.
		/// </summary>
		public PDFDeviceInfoSettings(string outputFormat) : base(outputFormat) {
			m_pageWidth = "8.5in";
			m_pageHeight = "11in";
			m_marginLeft = "0.25in";
			m_marginRight = "0.25in";
			m_marginTop = "0.25in";
			m_marginBottom = "0.25in";
		}

		/// <summary>
		/// With the defaults and Columns set to " 2 ", the output begins with the PDF OutputFormat
		/// element, then &lt;Columns&gt;2&lt;/Columns&gt;, then PageWidth 8.5in. MarginTop comes
		/// before MarginLeft. Page and margin values are trimmed without a null check, so setting
		/// any of them to null makes this throw.
		/// </summary>
		public override string ToString() {
			string settings = "<DeviceInfo>" +
				"<OutputFormat>" + OutputFormat + "</OutputFormat>" +
				(!string.IsNullOrEmpty(Columns) ? "<Columns>" + Columns.Trim() + "</Columns>" : string.Empty) +
				(!string.IsNullOrEmpty(ColumnSpacing) ? "<ColumnSpacing>" + ColumnSpacing.Trim() + "</ColumnSpacing>" : string.Empty) +
				"<PageWidth>" + PageWidth.Trim() + "</PageWidth>" +
				"<PageHeight>" + PageHeight.Trim() + "</PageHeight>" +
				"<MarginTop>" + MarginTop.Trim() + "</MarginTop>" +
				"<MarginLeft>" + MarginLeft.Trim() + "</MarginLeft>" +
				"<MarginRight>" + MarginRight.Trim() + "</MarginRight>" +
				"<MarginBottom>" + MarginBottom.Trim() + "</MarginBottom>" +
			"</DeviceInfo>";

			return settings;
		}
	}
}

/*
 * Holds the output format name, fixed once at construction by a derived class.
 */
namespace Reporting {
	public class BaseDeviceInfoSettings
	{
		private string m_outputFormat;
		public string OutputFormat {
			get { return m_outputFormat; }
		}

		protected BaseDeviceInfoSettings(string outputFormat) {
			m_outputFormat = outputFormat;
		}
	}
}

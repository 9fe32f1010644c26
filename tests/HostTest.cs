using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CMPNetModule;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Reporting.Tests
{
    /// <summary>
    /// Runs the example host on a copy of the sample data and templates in a folder of its own.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected string m_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected HostTest()
        {
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example");
            Directory.CreateDirectory(Path.Combine(m_folder, "templates"));
            File.Copy(Path.Combine(example, "Sample.xml"), Path.Combine(m_folder, "Sample.xml"));
            foreach (string file in Directory.GetFiles(Path.Combine(example, "templates")))
            {
                File.Copy(file, Path.Combine(m_folder, "templates", Path.GetFileName(file)));
            }
            Environment.CurrentDirectory = m_folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(m_folder, true);
        }

        /// <summary>Runs ReportHost Sample.xml with these arguments.</summary>
        protected static void Run(params string[] args)
        {
            ReportHost.Program.Run(new[] { "Sample.xml" }.Concat(args).ToArray());
        }

        /// <summary>The CMPException that the run ends in.</summary>
        protected static CMPException Fails(params string[] args)
        {
            return Assert.Throws<CMPException>(() => Run(args));
        }

        /// <summary>Adds a row to a table of the data file.</summary>
        protected static void AddRow(string table, params object[] values)
        {
            DataSet data = new DataSet();
            data.ReadXml("Sample.xml", XmlReadMode.ReadSchema);
            data.Tables[table].Rows.Add(values);
            data.WriteXml("Sample.xml", XmlWriteMode.WriteSchema);
        }

        /// <summary>The text lines of the PDF that the run writes to out.pdf, or null without one.</summary>
        protected static string[] Export(params string[] args)
        {
            Run(args);
            if (!File.Exists("out.pdf"))
            {
                return null;
            }
            string pdf = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes("out.pdf"));
            File.Delete("out.pdf");
            return Regex.Matches(pdf, @"\((.*?)\) Tj").Cast<Match>().Select(match => match.Groups[1].Value).ToArray();
        }

        /// <summary>
        /// Runs while a timer reads and closes each window that the run opens, topmost first; gives
        /// the texts of each window's controls.
        /// </summary>
        protected static List<string> Shown(params string[] args)
        {
            List<string> seen = new List<string>();
            using (Timer timer = new Timer())
            {
                timer.Interval = 1500;
                timer.Tick += delegate
                {
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (form != null)
                    {
                        seen.Add(Texts(form));
                        form.Close();
                    }
                };
                timer.Start();
                Run(args);
            }
            return seen;
        }

        private static string Texts(Control control)
        {
            return control.Text + "|" + string.Concat(control.Controls.Cast<Control>().Select(Texts));
        }
    }
}

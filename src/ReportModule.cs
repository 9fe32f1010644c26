/*
 * Lets the host preview, print, export or open for layout editing an RDLC report built from the
 * current record, the marked objects or a part's bill of materials. PrintReport parses the command
 * string and loads fixed variables from a root or named record buffer. It then calls
 * GeneratePreview, which builds a DataTable whose columns come from the template's first DataSet,
 * fills it through the ReportEnumerate callback, and renders it with RenderingEngine. For BOM
 * reports, ReportEnumerate recurses through Folder_xref_Child_Part records. The m_ menu methods
 * find the configured report entries of a type through GetSingleReport, then preview, edit or copy
 * the chosen template. State passes between these steps in instance fields, so PrintReport sets
 * the BOM flags, level limit and table before any enumeration callback reads them.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Globalization;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Drawing.Printing;
using CMPNetModule;
namespace Reporting
{
    /// <summary>
    /// Its public methods marked PSPMethod are the entry points; PrintReport resets the BOM flags
    /// and level limit on every call, so no earlier call's mode carries over.
    /// </summary>
    [PSPClass("Exposed PSP class")]
    public class ReportModule : CCustomerNetModuleBase
    {
        /// <summary>
        /// Appended as ORDER BY to every multilevel BOM condition, so siblings come back sorted by
        /// this column at each level.
        /// </summary>
        static string STRBOM_ORDER_BY = "X_POSITION";
        /// <summary>
        /// The four accepted command words; CheckCommand compares against them exactly, after
        /// PrintReport has lowercased the command.
        /// </summary>
        static string PREVIEW_CMD_STRING = "preview";
        static string REPORT_CMD_STRING = "report";
        static string EXPORT_CMD_STRING = "export";
        static string LAYOUT_CMD_STRING = "layout";

        #region Implementation fields
        /// <summary>
        /// Rows for the current report; rebuilt by GenerateDataTable at the start of each
        /// GeneratePreview and filled by ReportEnumerate or ReportFieldEnumerate3.
        /// </summary>
        private DataTable m_table;
        /// <summary>
        /// True for multilevel and summary BOMs only; ReportEnumerate descends into children only
        /// when it is set.
        /// </summary>
        private bool m_recurse;
        private CMPEntityType m_entityType;
        /// <summary>
        /// Condition for the top-level BOM query: the root AIMKEY as parent, plus the ORDER BY
        /// clause for multilevel BOMs.
        /// </summary>
        private string m_whereCondition;
        /// <summary>
        /// Current BOM level, 1 for the root's direct children; ReportEnumerate raises it around
        /// each child query and lowers it afterwards.
        /// </summary>
        private int m_depth;
        private bool m_multilevelBom;
        private bool m_summaryBom;
        /// <summary>
        /// Deepest level to expand, or -1 for no limit; set from the optional numeric argument of
        /// PrintReport.
        /// </summary>
        private int m_maxLevel;
        /// <summary>
        /// Accumulated quantity factors of the ancestors; the top is the factor for the records now
        /// being enumerated, 1 for the root's children.
        /// </summary>
        private Stack<decimal> m_quantityStack;
        /// <summary>
        /// Summary BOM rows keyed by AIMKEY, so a part met under several assemblies keeps a single
        /// row with a summed quantity.
        /// </summary>
        private Dictionary<string, DataRow> m_rowHash;
        /// <summary>
        /// Filled by ReportConfigEnumerate while GetSingleReport enumerates the configured reports.
        /// </summary>
        private List<ReportEntry> m_reports;
        /// <summary>
        /// Variables filled from the fixed buffer during PrintReport and cleared at its end.
        /// </summary>
        private List<CMPVariable> m_fixedVars;
        #endregion

        #region Implementation utilities

        /// <summary>
        /// Called by PrintReport to generate a DataTable
        /// representing the current parameters.
        /// 
        /// From the path, parameters are parsed, and
        /// the selection is enumerated to fill the DataTable.
        /// Report is then rendered with RenderingEngine to
        /// the preferred output type.
        /// </summary>
        /// <param name="path">Path to RDLC file</param>
        /// <param name="print">Print after rendering</param>
        /// <param name="silent">Don't display preview</param>
        /// <param name="saveFile">File name to which to save report</param>
        /// <param name="isBom">BOM report mode</param>
        /// <param name="mark">Mark exclusive</param>
        private void GeneratePreview(string path, bool print, bool silent, string saveFile, bool isBom, bool mark)
        {
            // generate data table
            m_table = GenerateDataTable(path);

            // Reset on every call because the field outlives the call; a normal report must not
            // recurse even if an earlier BOM report did.
            m_recurse =  false;
            String orderBy = null;

            if (isBom)
            {
                // BOM report

                // check for document explorer parent
                String rootAIMKEY;
                // Inside the child-part view itself, the root is the parent shown by the GUI view,
                // not the current child row.
                if (Functions.DBNAME() == "FOLDER_XREF_CHILD_PART")
                    rootAIMKEY = Functions.GUIViewParent("#AIMKEY");
                else
                    rootAIMKEY = GetField("AIMKEY").Value;
                if (rootAIMKEY == String.Empty)
                {
                    // Returning here skips rendering, so nothing is shown, printed or exported.
                    return;
                }
                // only numeric keys go into the condition
                if (!IsNumericKey(rootAIMKEY))
                {
                    return;
                }

                // if multilevel or summary bom, then we will be recursing
                if (m_multilevelBom || m_summaryBom)
                {
                    m_recurse = true;
                }
                // if this is a single level bom, check for order by
                if (!m_multilevelBom && !m_summaryBom)
                {
                    // Only single-level BOMs take a sort column from the entity type setting; it
                    // goes to RenderingEngine, while multilevel BOMs sort in the query instead.
                    string toOrderBy = Functions.ETYPE("BOM_REPORT_ORDER_BY");
                    if (toOrderBy != null && toOrderBy.Length > 0)
                        orderBy = toOrderBy;
                }
                m_depth = 1;

                // initialize stacks and hash tables
                m_quantityStack = new Stack<decimal>();
                // The root's factor of 1, so a direct child's summary quantity equals its own
                // X_QUANTITY.
                m_quantityStack.Push(1);
                m_rowHash = new Dictionary<string, DataRow>();

                // get entity type and condition for for_all_rela
                m_entityType = GetEntityType("Folder_xref_Child_Part");
                // rootAIMKEY has passed IsNumericKey, so the condition compares the parent key
                // with a number.
                m_whereCondition = "X_PARENT_AIMKEY=" + rootAIMKEY;
                if (m_multilevelBom)
                {
                    m_whereCondition += " ORDER BY " + STRBOM_ORDER_BY;
                }

                // enumerate
                Functions.ForAllRela(m_entityType, m_whereCondition, "ReportEnumerate");
            }
            else
            {
                // normal report
                using (CMPSelection selection = GetSelection("reportList"))
                {
                    // clear selection
                    selection.Create();

                    // add current or marked objects from owning selection
                    try
                    {
                        // use mark
                        if (mark)
                        {
                            // Adds the marked objects of the owning selection; an exception from
                            // Add is swallowed, which can leave the selection empty and skip
                            // enumeration.
                            selection.Add(CMPSelection.AddOptions.select_mark_objects);
                        }
                        // use current
                        else
                        {
                            selection.Add(CMPSelection.AddOptions.select_current_record);
                        }
                    }
                    catch (Exception) { }

                    // enumerate
                    if (selection.Count > 0)
                    {
                        // Names ReportEnumerate, which appends one row per record; m_recurse is
                        // false here, so no child queries run.
                        selection.Enumerate("ReportEnumerate");
                        if (m_table.Rows.Count == 0)
                        {
                            // Enumeration produced no rows: fall back to the current record and
                            // fill one empty row from it.
                            CMPRecordBuffer recordBuffer = GetRecordBuffer("__CURRENT__");
                            // The row must exist before the call, because ReportFieldEnumerate3
                            // writes only when the table has exactly one row.
                            m_table.Rows.Add(m_table.NewRow());
                            // ReportFieldEnumerate1 receives ReportFieldEnumerate3 as its argument
                            // and passes it on to EnumFields; ReportFieldEnumerate3 copies a named
                            // field into row 0 when the table has that column.
                            recordBuffer.Call("ReportFieldEnumerate1", "ReportFieldEnumerate3");
                        }
                        else if (m_table.Rows.Count == 1)
                        {
                            // with a 1-item mark selection, make sure 
                            // that we are rendering the item marked
                            if (mark && selection.Count == 1)
                            {
                                CMPRecordBuffer recordBuffer = GetRecordBuffer("__CURRENT__");
                                CMPField fieldAIMKEY = GetField("AIMKEY");
                                // get aimkey of current item
                                decimal current = 0;
                                // A key that does not parse leaves current at 0, which differs
                                // from any stored key other than 0 and forces the rebuild below.
                                decimal.TryParse(recordBuffer.GetFieldValue(fieldAIMKEY), out current);
                                // get aimkey in table
                                try
                                {
                                    // The cast throws when the cell is DBNull or is not a decimal;
                                    // the empty catch then keeps the enumerated row.
                                    decimal marked = (decimal)m_table.Rows[0][fieldAIMKEY.Name];
                                    if (current != marked)
                                    {
                                        // Replaces the enumerated row with one built from the
                                        // current record, the same way as the empty-table
                                        // fallback.
                                        m_table.Rows.Clear();
                                        m_table.Rows.Add(m_table.NewRow());
                                        recordBuffer.Call("ReportFieldEnumerate1", "ReportFieldEnumerate3");
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }

            // update report
            try
            {
                // The engine gets the layout with every Textbox value run through Substitute, and
                // the original path alongside it.
                RenderingEngine engine = new RenderingEngine(
                    m_table,    // data set
                    orderBy,    // bom orderby
                    SubstRDLC(path, false),   // report layout
                    path        // original path
                    );

                // report preview
                if (!silent)
                {
                    ReportForm reportForm = new ReportForm(engine, new ReportViewerMessages(this));

                    // localize title
                    reportForm.Text = Substitute(reportForm.Text);

                    // set print option
                    if (print)
                    {
                        reportForm.Print = true;
                    }
                    // initialize and run
                    reportForm.Init();
                    // Trusted assemblies are registered after Init and before any export or
                    // showing of the dialog.
                    SetTrustedAssemblies(engine);
                    // save
                    if (saveFile != null)
                    {
                        // With a file name, the report is exported before the dialog opens;
                        // PrintReport passes a file name only for the export command.
                        engine.Export(saveFile);
                    }
                    // Keeps the working directory so it can be put back after the modal dialog,
                    // whatever changed it while the dialog was open.
                    string dir = Environment.CurrentDirectory;
                    reportForm.ShowDialog();
                    reportForm.Dispose();
                    Environment.CurrentDirectory = dir;
                }
                // no ui, run synchronously
                else
                {
                    // Without UI the engine is created and loaded explicitly; print takes
                    // precedence, so a save file is ignored when printing.
                    engine.CreateNewReport();
                    engine.LoadData();
                    SetTrustedAssemblies(engine);
                    // print
                    if (print)
                    {
                        engine.Print();
                    }
                    // save
                    else if (saveFile != null)
                    {
                        engine.Export(saveFile);
                    }
                }
            }
            catch (CMPException)
            {
                // CMPExceptions keep their own code and text; any other exception is wrapped with
                // code 5 and the original as inner exception.
                throw;
            }
            catch (Exception exception)
            {
                throw new CMPException(5, "Error rendering report", "#TxMsg1409", exception);
            }
        }

        /// <summary>
        /// Registers each assembly named by the numbered settings TrustedReportAssembly1, 2, 3 and
        /// so on, stopping at the first number whose substitution is null or empty; with entries 1
        /// and 2 set and 3 empty, two assemblies are registered.
        /// </summary>
        private void SetTrustedAssemblies(RenderingEngine engine)
        {
            for (int i = 1; true; i++)
            {
                string trustedAssemblyName = Substitute("#(I:report:TrustedReportAssembly" + i + ")");
                if (trustedAssemblyName == null)
                {
                    break;
                }
                if (trustedAssemblyName.Length == 0)
                {
                    return;
                }
                engine.SetTrustedAssembly(trustedAssemblyName);
            }
        }

        /// <summary>
        /// Checks whether a key value is numeric and may be used in a condition.
        /// </summary>
        /// <param name="key">Key value</param>
        /// <returns>True if the key is numeric</returns>
        private static bool IsNumericKey(string key)
        {
            decimal parsed;
            // NumberStyles.Float accepts surrounding white space, a leading sign, a decimal point
            // and an exponent, but no thousands separator, so "12", "-1.5" and "1e3" pass while
            // "1,000" and "12a" fail.
            return decimal.TryParse(key, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out parsed);
        }

        /// <summary>
        /// Checks that the command is one of the known report commands.
        /// </summary>
        /// <param name="cmd">Command</param>
        private void CheckCommand(string cmd)
        {
            // The comparison is exact and case-sensitive.
            string[] commands = new string[] { PREVIEW_CMD_STRING, REPORT_CMD_STRING, EXPORT_CMD_STRING, LAYOUT_CMD_STRING };
            foreach (string command in commands)
            {
                if (command == cmd)
                {
                    return;
                }
            }
            // Any other word ends the call before a template is loaded.
            throw new CMPException(1, "Unknown command " + cmd);
        }

        /// <summary>
        /// Checks that the report template exists and is an RDLC file.
        /// </summary>
        /// <param name="path">Path to RDLC file</param>
        private void CheckTemplateExists(string path)
        {
            // Existence is checked before the extension, so a missing file of another type is
            // reported as not found.
            if (!File.Exists(path))
            {
                throw new CMPException(1, "report template " + path + " not found", "#TxMsg1415");
            }
            // The extension test ignores case, so ".RDLC" passes.
            if (Path.GetExtension(path).ToLower() != ".rdlc")
            {
                throw new CMPException(1, "report template " + path + " is not an RDLC file", "#TxMsg1408");
            }
        }

        /// <summary>
        /// Instantiates an XML file and substitutes all text in TextBox
        /// elements of a report definition for its substituted version.
        /// With localizeOnly, only the text identifiers are substituted.
        /// </summary>
        /// <param name="path">Path to RDLC file</param>
        /// <param name="localizeOnly">Substitute text identifiers only</param>
        /// <returns>StringBuilder containing XML elements.</returns>
        private StringBuilder SubstRDLC(string path, bool localizeOnly)
        {
            // load document
            XmlDocument document = new XmlDocument();
            // A null XmlResolver stops Load from fetching external DTDs or entities referenced by
            // the template.
            document.XmlResolver = null;
            document.Load(path);

            // enumerate
            XmlNodeList list = document.DocumentElement.SelectNodes("descendant::*");
            // Visits every element below the root, so Textboxes nested anywhere in the layout are
            // found.
            foreach (XmlNode node in list)
            {
                // find textbox and update value for localization
                if (node.Name == "Textbox")
                {
                    // Each Textbox needs a Value child: node["Value"] is null otherwise, and
                    // reading InnerText then throws.
                    string value = node["Value"].InnerText;
                    if (localizeOnly)
                    {
                        // do localization only
                        Match match;
                        while (true)
                        {
                            // Matches "#Tx", then word characters and at least three digits; \w+
                            // also takes digits, so an identifier like #TxAbc123 is matched whole
                            // and replaced by its substitution.
                            match = Regex.Match(value, @"#Tx\w+\d{3,}");
                            if (!match.Success)
                            {
                                break;
                            }
                            // Rebuilds the value around the match, then searches again from the
                            // start, so each pass replaces the first remaining identifier until
                            // none is left.
                            value =
                                value.Substring(0, match.Index) +
                                Substitute(match.Value) +
                                value.Substring(match.Index + match.Length);
                        }
                    }
                    else
                    {
                        // substitute anything
                        value = Substitute(value);
                    }
                    // Only the in-memory document changes; the template file on disk is not
                    // touched.
                    node["Value"].InnerText = value;
                }
            }

            // out to stream
            StringBuilder text = new StringBuilder();
            // Serializes the edited document, indented, into the StringBuilder that
            // RenderingEngine receives or that LocalizeReportTemplate writes to a file.
            using (TextWriter writer = new StringWriter(text))
            {
                XmlTextWriter xmlwriter = new XmlTextWriter(writer);
                xmlwriter.Formatting = Formatting.Indented;
                // WriteContentTo writes the document's children, so any XML declaration is kept
                // along with the root element.
                document.WriteContentTo(xmlwriter);
                return text;
            }
        }

        /// <summary>
        /// Opens RDLC file and generates DataTable from schema.
        /// 
        /// The parameters of the report are then read to set
        /// substitutions and environment variables.
        /// </summary>
        /// <param name="path">Path to RDLC file</param>
        /// <returns>DataTable</returns>
        private DataTable GenerateDataTable(String path)
        {
            // load document
            XmlDocument document = new XmlDocument();
            // As in SubstRDLC, external resources referenced by the template are not resolved.
            document.XmlResolver = null;
            document.Load(path);

            // enumerate
            XmlNodeList list = document.DocumentElement.SelectNodes("descendant::*");

            // find dataset
            DataTable table = new DataTable();
            // Only the first DataSet element is used; the break stops the search once its fields
            // are read.
            foreach (XmlNode node in list)
            {
                // find primary dataset
                if (node.Name == "DataSet")
                {
                    // iterate fields
                    table.TableName = node.Attributes["Name"].Value;
                    // Each field becomes a column named by its Name attribute and typed by
                    // Type.GetType on the rd:TypeName text; for example, System.Decimal gives a
                    // decimal column that AddField parses with invariant culture.
                    foreach (XmlNode field in node["Fields"].ChildNodes)
                    {
                        String name = field.Attributes["Name"].Value;
                        // read type name
                        String typeName = field["rd:TypeName"].InnerText;
                        table.Columns.Add(name, Type.GetType(typeName));
                    }
                    break;
                }
            }

            // Parameters are read after the columns exist, since substitutions attach to columns
            // by name.
            ReadParameters(path, table);

            return table;
        }


        /// <summary>
        /// Reads the parameters of the RDLC and adds
        /// internal report information to the table.
        /// </summary>
        /// <param name="path">Path to RDLC file</param>
        /// <param name="table"></param>
        private void ReadParameters(string path, DataTable table)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(path);

            // enumerate
            XmlNode parameters = document.DocumentElement["ReportParameters"];
            // A template without ReportParameters leaves the table as built.
            if (parameters == null)
            {
                return;
            }
            foreach (XmlNode node in parameters.ChildNodes)
            {
                // look for report parameter
                if (node.Name != "ReportParameter")
                {
                    continue;
                }
                // check for subst or enviornment
                if (node.Attributes["Name"].Value.StartsWith("subst", StringComparison.InvariantCultureIgnoreCase) ||
                    node.Attributes["Name"].Value.StartsWith("enviornment", StringComparison.InvariantCultureIgnoreCase))
                {
                    XmlNode value = null;
                    try
                    {
                        // An indexer returns null for a missing element and the next indexer then
                        // throws; the catch turns a missing DefaultValue, Values or Value into
                        // value == null.
                        value = node["DefaultValue"]["Values"]["Value"];
                    }
                    catch { }
                    if (value != null)
                    {
                        // read name=value pair
                        string values = value.InnerText;
                        int pos = values.IndexOf('=');
                        // pos >= 1 requires a non-empty name before '=': "NAME=abc" gives name
                        // NAME and value abc, while "=abc" or "abc" are ignored. Only the first
                        // '=' splits, so "A=b=c" gives value "b=c".
                        if (pos >= 1)
                        {
                            string name = values.Substring(0, pos);
                            string val = values.Substring(pos + 1);
                            if (node.Attributes["Name"].Value.StartsWith("subst", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // add substitution
                                if (table.Columns.Contains(name))
                                {
                                    DataColumn column = table.Columns[name];
                                    // AddField later fills this column with Substitute("abc")
                                    // instead of the record's field value; a second subst
                                    // parameter for the same column makes Add throw.
                                    column.ExtendedProperties.Add("subst", val);
                                }
                            }
                            else if (node.Attributes["Name"].Value.StartsWith("enviornment", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // add environment variable
                                CMPVariable variable = GetVariable(name);
                                // Sets the host variable named before '=' to the text after it,
                                // before any record is enumerated.
                                variable.Value = val;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds an object defined in the table to the row.
        /// The type of object (from schema) is used to
        /// parse the value of the field.  Falls through
        /// intelligently for basic types like string and
        /// int.
        /// </summary>
        /// <param name="row">Row to contain value</param>
        /// <param name="column">Column to receive value</param>
        /// <param name="field">CMPNetModule field</param>
        private void AddField(DataRow row, DataColumn column, CMPField field)
        {
            String value;

            // check for substitution
            if (column.ExtendedProperties.ContainsKey("subst"))
            {
                // The substitution runs again for each row that is filled.
                value = Substitute((string)column.ExtendedProperties["subst"]);
            }
            else
            {
                value = field.Value;
            }

            // Return if the value is null or empty
            if (value == null || value.Length == 0)
            {
                // Null or empty text leaves the cell DBNull rather than storing an empty string or
                // zero.
                return;
            }

            // parse type
            if (column.DataType == typeof(string))
            {
                // Columns of a type not handled in this chain stay DBNull. Values are written by
                // field name; callers pass the field whose name matches the column.
                row[field.Name] = value;
            }
            else if (column.DataType == typeof(decimal))
            {
                row[field.Name] = decimal.Parse(value, NumberFormatInfo.InvariantInfo);
            }
            else if (column.DataType == typeof(Int16))
            {
                // Int16, Int32, Int64 and Char parse with the current culture, while decimal, float
                // and double parse with invariant culture.
                row[field.Name] = Int16.Parse(value);
            }
            else if (column.DataType == typeof(Int32) || column.DataType == typeof(Int64) || column.DataType == typeof(Boolean))
            {
                // Convert.ChangeType uses the current culture; a Boolean column needs text such as
                // "True" or "false".
                row[field.Name] = Convert.ChangeType(value, column.DataType);
            }
            else if (column.DataType == typeof(float))
            {
                row[field.Name] = float.Parse(value, NumberFormatInfo.InvariantInfo);
            }
            else if (column.DataType == typeof(double))
            {
                row[field.Name] = double.Parse(value, NumberFormatInfo.InvariantInfo);
            }
            else if (column.DataType == typeof(Char))
            {
                row[field.Name] = Char.Parse(value);
            }
            else if (column.DataType == typeof(DateTime))
            {
                // Date text is read as yyyyMMdd from its first eight characters; anything after
                // them is ignored, and shorter text throws.
                int y = int.Parse(value.Substring(0, 4));
                int m = int.Parse(value.Substring(4, 2));
                int d = int.Parse(value.Substring(6, 2));
                row[field.Name] = new DateTime(y, m, d);
            }
        }

        /// <summary>
        /// This method collects the entries of the report config ET
        /// of the specified class.  A single report is returned; with
        /// several entries, the user chooses one.
        /// </summary>
        /// <param name="entityType">CMPNetModule entity type</param>
        /// <param name="reportType">Report type as specified in RDLC parameters</param>
        /// <returns>ReportEntry, or null if none was chosen</returns>
        private ReportEntry GetSingleReport(CMPEntityType entityType, string reportType)
        {
            // enumerate
            m_reports = new List<ReportEntry>();
            // A failing enumeration keeps its exception but is given this display text.
            try
            {
                Functions.Report_enumerate(entityType, reportType, "ReportConfigEnumerate");
            }
            catch (CMPException cmpe)
            {
                cmpe.DisplayText = "#TxMsg1407";
                throw;
            }
            ReportEntry report = null;
            // Finding no entry is an error, unlike a cancelled choice, which returns null.
            if (m_reports.Count == 0)
            {
                throw new CMPException(7, "No " + reportType + " reports defined for entity type " + entityType.Name, "#TxMsg1415");
            }
            else if (m_reports.Count == 1)
            {
                report = m_reports[0];
            }
            else
            {
                // use pop menu to choose
                CMPVariableList varList = GetVariableList("ReportNames");
                // Names are listed in enumeration order, so the 1-based index returned by the menu
                // maps to m_reports[i - 1]; "2" picks the second entry.
                foreach (ReportEntry entry in m_reports)
                {
                    varList.Add(entry.Name);
                }
                CMPVariable var = GetVariable("ReportIndex");
                if (Functions.Shell_popm(varList, var, CMPSelectionResult.ShowSelect, "#TxMsg1405") == CMPDialogResult.OK)
                {
                    try
                    {
                        int i = Int32.Parse(var.Value);
                        // A value that does not parse or is out of range is swallowed and leaves
                        // report null.
                        report = m_reports[i - 1];
                    }
                    catch { }
                }
                // Both are cleared so the next call starts with an empty menu list.
                var.Clear();
                varList.Clear();
            }
            return report;
        }

        /// <summary>
        /// Returns the configured report path, or the report type if none is set.
        /// </summary>
        /// <param name="reportType"></param>
        /// <returns></returns>
        private string CheckReportFolder(string reportType)
        {
            // A non-empty ReportPath setting replaces the report type given to GetSingleReport.
            string folder = Functions.DBI("ReportPath");
            if (folder != null && folder.Length > 0)
            {
                return folder;
            }
            return reportType;
        }

        /// <summary>
        /// If there is a matching report entry, it display it via LAYOUT_CMD_STRING.
        /// </summary>
        /// <param name="entityType"></param>
        /// <param name="reportType"></param>
        private void EditReport(CMPEntityType entityType, string reportType)
        {
            reportType = CheckReportFolder(reportType);
            ReportEntry report = GetSingleReport(entityType, reportType);
            if (report != null)
            {
                // The layout command opens the chosen template with the program registered for it;
                // PrintReport substitutes the quoted path.
                PrintReport("layout \"" + report.Path + "\" mark");
            }
        }

        /// <summary>
        /// Finds reports of the given type and previews the chosen one.
        /// </summary>
        /// <param name="entityType"></param>
        /// <param name="reportType"></param>
        /// <returns></returns>
        private void DisplayReport(CMPEntityType entityType, string reportType)
        {
            reportType = CheckReportFolder(reportType);
            ReportEntry report = GetSingleReport(entityType, reportType);
            if (report != null)
            {
                // "mark" makes GeneratePreview report the marked objects rather than the current
                // record.
                PrintReport("preview \"" + report.Path + "\" mark");
            }
        }
        #endregion

        #region Exposed methods

        /// <summary>
        /// Writes a localized copy of a report template.
        /// Arguments: source template, target template.
        /// </summary>
        /// <param name="arguments"></param>
        [PSPMethod("PSP Method")]
        public void LocalizeReportTemplate(string arguments)
        {
            // Only the first two arguments are used, as source and target.
            List<Argument> args = CMPUtil.ParseArguments(arguments);
            if (args.Count < 2)
            {
                throw new CMPException(1, "Not enough arguments");
            }
            string sourcePath = args[0].Text;
            string targetPath = args[1].Text;
            // make sure the target is an rdlc file
            if (!targetPath.EndsWith(".rdlc", StringComparison.InvariantCultureIgnoreCase))
            {
                // A target without the extension gets it appended, so "b" becomes "b.rdlc".
                targetPath += ".rdlc";
            }
            // without folder, the target goes beside the source
            string folder = Path.GetDirectoryName(targetPath);
            // GetDirectoryName returns an empty string for a bare file name; target "b.rdlc" with
            // source "reports/a.rdlc" then becomes "reports/b.rdlc".
            if (folder == String.Empty)
            {
                folder = Path.GetDirectoryName(sourcePath);
                if (folder != String.Empty)
                {
                    targetPath = Path.Combine(folder, targetPath);
                }
            }
            try
            {
                // Only #Tx identifiers are replaced; other expressions in the Textboxes stay for
                // the full substitution at render time.
                StringBuilder text = SubstRDLC(sourcePath, true);
                // WriteAllText replaces an existing target file.
                File.WriteAllText(targetPath, text.ToString());
            }
            catch (Exception exception)
            {
                throw new CMPException(3, "Error in LocalizeRDLC", "#TxMsg1413", exception);
            }
        }

        /// <summary>
        /// Passes its argument, the name of the next callback, on to EnumFields.
        /// </summary>
        [PSPMethod("PSP Method")]
        public void ReportFieldEnumerate1(string arguments)
        {
            Functions.EnumFields(arguments);
        }

        /// <summary>
        /// Copies the named field of the buffer into the variable Fixed_&lt;field&gt; and records
        /// it, so PrintReport can clear it after the command.
        /// </summary>
        [PSPMethod("PSP Method")]
        public void ReportFieldEnumerate2(string arguments)
        {
            // keep field value in a fixed variable
            List<Argument> args = CMPUtil.ParseArguments(arguments);
            // args[0] must be present; an empty argument list throws here.
            CMPVariable variable = GetVariable("Fixed_" + args[0].Text);
            variable.Value = GetField(args[0].Text).Value;
            m_fixedVars.Add(variable);
        }

        /// <summary>
        /// Writes the named field into row 0 only when the table has exactly one row and a column
        /// of that name, so fields unknown to the template are skipped.
        /// </summary>
        [PSPMethod("PSP Method")]
        public void ReportFieldEnumerate3(string arguments)
        {
            // fill the single row of the table
            List<Argument> args = CMPUtil.ParseArguments(arguments);
            if (m_table.Rows.Count == 1 && m_table.Columns.Contains(args[0].Text))
            {
                DataRow row = m_table.Rows[0];
                DataColumn column = m_table.Columns[args[0].Text];
                AddField(row, column, GetField(args[0].Text));
            }
        }

        /// <summary>
        /// Per-record callback: builds a row from the current record for every column of m_table
        /// and, for recursive BOMs, queries the record's children with it as parent. It always
        /// returns 0.
        /// </summary>
        [PSPMethod("PSP Method")]
        public int ReportEnumerate(string arguments)
        {
            bool addRow = true;
            decimal quantity = 0;
            try
            {
                // summary bom lists leaf parts with accumulated quantity
                if (m_summaryBom)
                {
                    // A match means the part is an assembly, and a summary gives it no row of its
                    // own; its children are still visited below.
                    addRow = !Functions.Chkexist(m_entityType, "X_PARENT_AIMKEY=#AIMKEY");
                    // Quantity is this record's X_QUANTITY times the parent's factor: under the
                    // root (1) a child with 2 gives 2, and a grandchild with 3 under it gives 3 ×
                    // 2 = 6.
                    quantity = decimal.Parse(GetField("X_QUANTITY").Value, NumberFormatInfo.InvariantInfo) * m_quantityStack.Peek();
                }
                if (addRow)
                {
                    DataRow row = m_table.NewRow();
                    foreach (DataColumn column in m_table.Columns)
                    {
                        // Every column is read from the record field of the same name; STL_LEVEL
                        // or QUANTITY is overwritten next.
                        AddField(row, column, GetField(column.ColumnName));
                    }
                    if (m_multilevelBom && m_table.Columns.Contains("STL_LEVEL"))
                    {
                        // Direct children of the root get 1, their children 2, and so on.
                        row["STL_LEVEL"] = m_depth;
                    }
                    else if (m_summaryBom && m_table.Columns.Contains("QUANTITY"))
                    {
                        // In a summary BOM the computed total replaces the record's own quantity.
                        row["QUANTITY"] = quantity;
                    }
                    if (m_summaryBom)
                    {
                        // add quantity to an existing row of the same part
                        string aimkey = GetField("AIMKEY").Value;
                        if (m_rowHash.ContainsKey(aimkey))
                        {
                            // A repeated part adds its quantity to the first row and drops the new
                            // one; a part with 6 under one assembly and 4 under another ends as
                            // one row of 10.
                            m_rowHash[aimkey]["QUANTITY"] = (decimal)m_rowHash[aimkey]["QUANTITY"] + quantity;
                        }
                        else
                        {
                            m_table.Rows.Add(row);
                            m_rowHash.Add(aimkey, row);
                        }
                    }
                    else
                    {
                        m_table.Rows.Add(row);
                    }
                }
            }
            catch (Exception exception)
            {
                // Stops the running enumeration before the wrapped error propagates.
                Functions.BreakEnum();
                throw new CMPException(2, "Error reading selection set", "#TxMsg1410", exception);
            }

            // recurse into children
            if (m_recurse)
            {
                // With m_maxLevel 2, rows at depth 1 are expanded to depth 2 and those are not
                // expanded further; -1 expands every level. The key must be numeric because it
                // goes into the next condition.
                if ((m_maxLevel == -1 || m_depth < m_maxLevel) && IsNumericKey(GetField("AIMKEY").Value))
                {
                    m_depth++;
                    // Pushes the factor for the children; outside summary BOMs quantity stays 0,
                    // and the stack is not read.
                    m_quantityStack.Push(quantity);
                    string whereCondition = "X_PARENT_AIMKEY=" + GetField("AIMKEY").Value;
                    if (m_multilevelBom)
                    {
                        whereCondition += " ORDER BY " + STRBOM_ORDER_BY;
                    }
                    // Each child is handled by this method again; the pop and decrement after the
                    // call undo the push and increment, so siblings see their own depth and
                    // factor.
                    Functions.ForAllRela(m_entityType, whereCondition, "ReportEnumerate");
                    m_quantityStack.Pop();
                    m_depth--;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs a report command.
        /// Arguments: [__BOM__|__STRBOM__|__SUMBOM__] [max level] command template
        /// [silent] [mark] [keep=file] [fixed=buffer]
        /// </summary>
        /// <param name="arguments"></param>
        [PSPMethod("PSP Method")]
        public void PrintReport(string arguments)
        {
            bool isBom = false;
            m_multilevelBom = false;
            m_summaryBom = false;
            m_maxLevel = -1;
            // The whole string is substituted before splitting; the path and option values are
            // substituted again below.
            arguments = Substitute(arguments);
            List<Argument> args = CMPUtil.ParseArguments(arguments);
            // Command and template are the minimum; a BOM keyword and a max level each shift the
            // remaining arguments by one.
            if (args.Count < 2)
            {
                throw new CMPException(1, "Not enough arguments");
            }
            // Example: __STRBOM__ 3 preview "r.rdlc" silent gives a multilevel BOM down to level
            // 3, command preview, template r.rdlc, and no UI.
            int index = 0;

            // bom type
            string text = args[index].Text.ToUpper();
            // BOM keywords are compared in upper case, so __strbom__ also matches.
            if (text == "__STRBOM__")
            {
                isBom = true;
                m_multilevelBom = true;
                index++;
            }
            else if (text == "__SUMBOM__")
            {
                isBom = true;
                m_summaryBom = true;
                index++;
            }
            else if (text == "__BOM__")
            {
                isBom = true;
                index++;
            }

            // max level
            text = args[index].Text;
            int maxLevel;
            // Any integer in this position is taken as the max level, even when no BOM keyword
            // came first.
            if (int.TryParse(text, out maxLevel))
            {
                m_maxLevel = maxLevel;
                index++;
            }

            // command and template
            string command = args[index++].Text.ToLower();
            CheckCommand(command);
            string path = Substitute(args[index++].Text);

            // options
            string keep = null;
            string fixedBuffer = null;
            bool silent = false;
            bool mark = false;
            for (; index < args.Count; index++)
            {
                // Splits name=value options so that keep= and fixed= can be read by name.
                args[index].ParseNameValue();
                if (string.Compare(args[index].Text, "silent", true) == 0)
                {
                    silent = true;
                }
                if (string.Compare(args[index].Text, "mark", true) == 0)
                {
                    mark = true;
                }
                else if (args[index].IsNameValuePair && string.Compare(args[index].Name, "keep", true) == 0)
                {
                    keep = Substitute(args[index].Value);
                }
                else if (args[index].IsNameValuePair && string.Compare(args[index].Name, "fixed", true) == 0)
                {
                    fixedBuffer = Substitute(args[index].Value);
                }
            }
            // When the host forbids UI, only silent runs are accepted.
            if (SilentMode && !silent)
            {
                throw new CMPException(8, "UI is prohibited.  PrintReport must be run with the silent option.");
            }
            CheckTemplateExists(path);

            // fixed variables
            m_fixedVars = new List<CMPVariable>();
            // BOM reports always load fixed variables from the root record; other reports do so
            // only when fixed= names a buffer.
            if (isBom || fixedBuffer != null)
            {
                CMPRecordBuffer buffer = null;
                bool destroy = false;
                if (isBom)
                {
                    if (Functions.DBNAME() == "FOLDER_XREF_CHILD_PART")
                    {
                        // Inside the child-part view, the parent shown by the GUI view supplies
                        // the root fields.
                        buffer = GetRecordBuffer("__GUIViewParent__");
                    }
                    else
                    {
                        // Otherwise a temporary buffer is created and loaded, then destroyed once
                        // its fields are copied.
                        buffer = GetRecordBuffer("RootBuffer");
                        buffer.Create();
                        buffer.Load();
                        destroy = true;
                    }
                }
                else if (fixedBuffer != null)
                {
                    buffer = GetRecordBuffer(fixedBuffer);
                }
                // Fills the Fixed_ variables from the buffer's fields before rendering, so the
                // template can show root data next to the rows.
                buffer.Call("ReportFieldEnumerate1", "ReportFieldEnumerate2");
                if (destroy)
                {
                    buffer.Destroy();
                }
            }

            // run command
            if (command == PREVIEW_CMD_STRING)
            {
                // Preview and report differ only in the print flag: report prints from the dialog
                // or, when silent, prints directly.
                GeneratePreview(path, false, silent, null, isBom, mark);
            }
            else if (command == REPORT_CMD_STRING)
            {
                GeneratePreview(path, true, silent, null, isBom, mark);
            }
            else if (command == EXPORT_CMD_STRING)
            {
                // Export needs a target file given as keep=.
                if (keep == null)
                {
                    throw new CMPException(1, "'keep' parameter is required for export operations");
                }
                GeneratePreview(path, false, silent, keep, isBom, mark);
            }
            else if (command == LAYOUT_CMD_STRING)
            {
                // open template in the registered editor
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = path;
                    startInfo.UseShellExecute = true;
                    // Shell execute opens the template with the program registered for its
                    // extension.
                    Process.Start(startInfo);
                }
                catch (Exception exception)
                {
                    throw new CMPException(4, "Error launching RDLC editor", "#TxMsg1414", exception);
                }
            }

            // clear fixed variables
            foreach (CMPVariable variable in m_fixedVars)
            {
                // Clears the fixed variables so that their values do not carry into later
                // commands.
                variable.Clear();
            }
        }

        /// <summary>
        /// Appends one entry from the ReportName and ReportPath variables; m_reports must already
        /// have been created by GetSingleReport.
        /// </summary>
        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero", "", "RX")]
        public void ReportConfigEnumerate(string arguments)
        {
            m_reports.Add(new ReportEntry(GetVariable("ReportName").Value, GetVariable("ReportPath").Value));
        }

        /// <summary>
        /// Each menu method pairs a report type with edit, preview or copy for the entity type
        /// chosen by _GetEntityType.
        /// </summary>
        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero && isReportEditor", "", "RX")]
        public void m_EditLabelReport(string arguments)
        {
            EditReport(_GetEntityType(), "Label");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero && isReportEditor", "", "RX")]
        public void m_EditListReport(string arguments)
        {
            EditReport(_GetEntityType(), "List");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero && isReportEditor", "", "RX")]
        public void m_EditDatasheetReport(string arguments)
        {
            EditReport(_GetEntityType(), "DataSheet");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero && !ismodal", "", "RX")]
        public void m_PrintPreviewDatasheetSelected(string arguments)
        {
            DisplayReport(_GetEntityType(), "DataSheet");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero", "", "RX")]
        public void m_PrintPreviewListSelected(string arguments)
        {
            DisplayReport(_GetEntityType(), "List");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero", "", "RX")]
        public void m_PrintPreviewLabelSelected(string arguments)
        {
            DisplayReport(_GetEntityType(), "Label");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero && isReportEditor", "", "RX")]
        public void m_EditStlListReport(string arguments)
        {
            EditReport(_GetEntityType(), "BOM");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero", "", "RX")]
        public void m_PrintPreviewStlListSelected(string arguments)
        {
            // BOM previews look up the type directly, without CheckReportFolder, and pass no mark
            // option.
            ReportEntry report = GetSingleReport(_GetEntityType(), "BOM");
            if (report != null)
            {
                // __BOM__ gives a single-level BOM of the current root.
                PrintReport("__BOM__ preview \"" + report.Path + "\"");
            }
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "", "", "RX")]
        public void m_CopyStlListReport(string arguments)
        {
            CopyReport(_GetEntityType(), "BOM");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero && isReportEditor", "", "RX")]
        public void m_EditStrStlListReport(string arguments)
        {
            EditReport(_GetEntityType(), "STRBOM");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero", "", "RX")]
        public void m_PrintPreviewStrStlListSelected(string arguments)
        {
            ReportEntry report = GetSingleReport(_GetEntityType(), "STRBOM");
            if (report != null)
            {
                // __STRBOM__ lists every level with STL_LEVEL filled and siblings ordered by
                // position.
                PrintReport("__STRBOM__ preview \"" + report.Path + "\"");
            }
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "", "", "RX")]
        public void m_CopyStrStlListReport(string arguments)
        {
            CopyReport(_GetEntityType(), "STRBOM");
        }


        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero && isReportEditor", "", "RX")]
        public void m_EditSumStlListReport(string arguments)
        {
            EditReport(_GetEntityType(), "SUMBOM");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "nummark_gt_zero", "", "RX")]
        public void m_PrintPreviewSumStlListSelected(string arguments)
        {
            ReportEntry report = GetSingleReport(_GetEntityType(), "SUMBOM");
            if (report != null)
            {
                // __SUMBOM__ gives one row per leaf part with its quantity totalled across the
                // whole structure.
                PrintReport("__SUMBOM__ preview \"" + report.Path + "\"");
            }
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "", "", "RX")]
        public void m_CopySumStlListReport(string arguments)
        {
            CopyReport(_GetEntityType(), "SUMBOM");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "", "", "RX")]
        public void m_CopyLabelReport(string arguments)
        {
            CopyReport(_GetEntityType(), "Label");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "", "", "RX")]
        public void m_CopyListReport(string arguments)
        {
            CopyReport(_GetEntityType(), "List");
        }

        [PSPMethod("PSP Method"), PSPMethodCond("TRUE", "", "", "RX")]
        public void m_CopyDatasheetReport(string arguments)
        {
            CopyReport(_GetEntityType(), "DataSheet");
        }

        #endregion
        /// <summary>
        /// Copies the report to a new name/folder.
        /// </summary>
        /// <param name="entityType"></param>
        /// <param name="reportType"></param>
        private void CopyReport(CMPEntityType entityType, string reportType)
        {
            // check single report availability
            ReportEntry report = GetSingleReport(entityType, reportType);
            // A cancelled or failed choice ends without copying.
            if (report == null)
            {
                return;
            }

            // check template availability
            string existingPath = Substitute(report.Path);
            // The configured path is substituted before it is checked and copied.
            CheckTemplateExists(existingPath);

            // create file name
            CMPVariable variable = GetVariable("newFile");
            // The proposed name is derived from the existing path by CMPUtil.PadSymbols.
            variable.Value = CMPUtil.PadSymbols(report.Path, 3, 2, 2);

            string newPath;
            // do until success or cancel
            while (true)
            {
                // get variable from user
                if (Functions.Shell_read("#TxMsg1403", variable) != CMPDialogResult.OK)
                {
                    variable.Clear();
                    return;
                }
                // get value and make sure that it's valid
                newPath = Substitute(variable.Value);
                try
                {
                    // check if the file exists
                    if (File.Exists(newPath))
                    {
                        // Each failed check shows a message and prompts again, keeping the last
                        // input in the variable.
                        Functions.Shell_read("#TxMsg1411", null);
                        continue;
                    }
                    // check extension
                    if (!newPath.EndsWith(".rdlc", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Functions.Shell_read("#TxMsg1416", null);
                        continue;
                    }
                    // check for absolute path
                    if (newPath != Path.GetFullPath(newPath))
                    {
                        // GetFullPath differs for a relative path or one with . or .. segments, so
                        // only absolute, normalized paths are accepted.
                        Functions.Shell_read("#TxMsg1417", null);
                        continue;
                    }
                    // check for file name
                    if (Path.GetFileNameWithoutExtension(newPath).Length == 0)
                    {
                        // A path such as ".rdlc" has an empty file name.
                        Functions.Shell_read("#TxMsg1418", null);
                        continue;
                    }

                    // copy file
                    File.Copy(existingPath, newPath);
                }
                catch (Exception exception)
                {
                    // Copy or path errors end the command with code 3.
                    throw new CMPException(3, "Error in CopyReport", "#TxMsg1412", exception);
                }
                // Reached only after a successful copy, which ends the loop.
                break;
            }

            // create report entry
            string newName = CMPUtil.PadSymbols(variable.Value, 2);
            try
            {
                // Registers the copy under its file name without extension, with the entity type,
                // the report type and a name derived from the entered path.
                Functions.Report_add(Path.GetFileNameWithoutExtension(newPath), entityType, reportType, newName);
            }
            catch (CMPException cmpe)
            {
                cmpe.DisplayText = "#TxMsg1407";
                throw;
            }
            variable.Clear();
        }

        /// <summary>
        /// Gets the correct entity type for report.
        /// </summary>
        /// <returns></returns>
        private CMPEntityType _GetEntityType()
        {
            // Checks three document entity types in order, and the first match wins; if none
            // matches, the module's default entity type is used.
            if (CMPUtil.ConvertToBool(Substitute("#(== isEtype(\"AIM.DOC.ENG\"))")))
            {
                return GetEntityType("AIM.DOC.ENG");
            }
            if (CMPUtil.ConvertToBool(Substitute("#(== isEtype(\"AIM.DOC.OFF\"))")))
            {
                return GetEntityType("AIM.DOC.OFF");
            }
            if (CMPUtil.ConvertToBool(Substitute("#(== isEtype(\"AIM.DOC.SECONDARY\"))")))
            {
                return GetEntityType("AIM.DOC.SECONDARY");
            }
            else
            {
                return GetEntityType();
            }
        }
    }
        #region ReportEntry
        /// <summary>
        /// A free-standing data structure for representing report entries.
        /// </summary>
        public class ReportEntry
        {
            /// <summary>
            /// Name is set in config ET.
            /// </summary>
            public string Name;

            /// <summary>
            /// Path is set in config ET.
            /// </summary>
            public string Path;

            /// <summary>
            /// Stores name and path as given; callers pass Path through Substitute before using it
            /// as a file.
            /// </summary>
            public ReportEntry(String name, String path)
            {
                Name = name;
                Path = path;
            }
        }
        #endregion
}

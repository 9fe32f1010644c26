// Stand-in for the host program's session and database, not the host itself: the database is a
// DataSet read from an XML data file with its schema inline, and callbacks call the module's
// [PSPMethod] methods by name.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace CMPNetModule
{
    /// <summary>
    /// The host's session: its database, the records that the host sets before it calls the
    /// module, the variables and record buffers, and the module whose methods callbacks call.
    /// </summary>
    public class CMPHost
    {
        /// <summary>
        /// The session that a module created now joins.
        /// </summary>
        public static CMPHost Current;

        #region Session state
        /// <summary>Current entity type, such as AIM.PART.</summary>
        public string EntityType;
        /// <summary>View name that Functions.DBNAME gives.</summary>
        public string ViewName = "";
        /// <summary>Parent record of the GUI view.</summary>
        public DataRow ViewParent;
        /// <summary>Marked records of the owning list.</summary>
        public List<DataRow> Marked = new List<DataRow>();
        /// <summary>True while the host forbids UI.</summary>
        public bool SilentMode;
        #endregion

        #region Implementation fields
        private string m_path;
        private DataSet m_data = new DataSet();
        private DataRow m_record;
        private object m_module;
        internal bool m_break;
        internal Dictionary<string, string> m_variables = new Dictionary<string, string>();
        internal Dictionary<string, DataRow> m_buffers = new Dictionary<string, DataRow>();
        internal Dictionary<string, List<DataRow>> m_selections = new Dictionary<string, List<DataRow>>();
        #endregion

        /// <summary>
        /// Reads the data file and makes it the current session.
        /// </summary>
        public static CMPHost Open(string path)
        {
            CMPHost host = new CMPHost();
            host.m_path = path;
            host.m_data.ReadXml(path, XmlReadMode.ReadSchema);
            Current = host;
            return host;
        }

        /// <summary>
        /// Makes the record of the current entity type with that key the current record.
        /// </summary>
        public void SetCurrent(string key)
        {
            m_record = Find(key);
        }

        /// <summary>
        /// Finds the record with that AIMKEY in the table of the current entity type, or of the
        /// nearest entity type above it; null if there is none.
        /// </summary>
        public DataRow Find(string key)
        {
            string type = EntityType;
            while (m_data.Tables[type] == null && type.Contains("."))
            {
                type = type.Substring(0, type.LastIndexOf('.'));
            }
            foreach (DataRow row in Table(type).Rows)
            {
                if (Value(row, "AIMKEY") == key)
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>
        /// Calls the module's [PSPMethod] method of that name with the current record.
        /// </summary>
        public object Call(string method, string argument)
        {
            return Call(method, argument, m_record);
        }

        #region Implementation utilities
        internal DataRow Record
        {
            get { return m_record; }
        }

        internal object Module
        {
            set { m_module = value; }
        }

        internal DataTable Table(string name)
        {
            DataTable table = m_data.Tables[name];
            if (table == null)
            {
                throw new CMPException(1, "No table " + name);
            }
            return table;
        }

        /// <summary>
        /// Calls a [PSPMethod] method with the record that is current during the call. An
        /// exception thrown inside reaches the caller as itself.
        /// </summary>
        internal object Call(string method, string argument, DataRow record)
        {
            MethodInfo info = m_module.GetType().GetMethod(method);
            if (info == null || !info.IsDefined(typeof(PSPMethodAttribute), false))
            {
                throw new CMPException(1, "No method " + method);
            }
            DataRow saved = m_record;
            m_record = record;
            try
            {
                return info.Invoke(m_module, new object[] { argument });
            }
            catch (TargetInvocationException exception)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
            finally
            {
                m_record = saved;
            }
        }

        /// <summary>
        /// Calls the method once for each record, with the argument of the same index, until the
        /// end or until BreakEnum.
        /// </summary>
        internal void Enumerate(string method, IList<DataRow> records, IList<string> arguments)
        {
            m_break = false;
            for (int i = 0; i < records.Count && !m_break; i++)
            {
                Call(method, arguments == null ? "" : arguments[i], records[i]);
            }
            m_break = false;
        }

        internal static string Value(DataRow row, string field)
        {
            if (row == null || !row.Table.Columns.Contains(field))
            {
                return "";
            }
            return Convert.ToString(row[field], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Value of the row whose KEY is key in a table of KEY and VALUE, or null.
        /// </summary>
        internal string Lookup(string table, string key)
        {
            foreach (DataRow row in Table(table).Rows)
            {
                if (Value(row, "KEY") == key)
                {
                    return Value(row, "VALUE");
                }
            }
            return null;
        }

        internal void AddReport(string name, string entityType, string reportType, string path)
        {
            Table("Report").Rows.Add(entityType, reportType, name, path);
            m_data.WriteXml(m_path, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// One pass: ## is #, #(expression) is evaluated, #NAME is a field of the record, a
        /// variable or a catalogue text; anything else stays as it is.
        /// </summary>
        internal string Substitute(string text, DataRow record)
        {
            if (text == null)
            {
                return null;
            }
            return Regex.Replace(text, @"##|#\(((?:[^()]|\([^()]*\))*)\)|#(\w+)", delegate (Match match)
            {
                string value;
                if (match.Value == "##")
                {
                    return "#";
                }
                if (match.Groups[1].Success)
                {
                    return Evaluate(match.Groups[1].Value) ?? match.Value;
                }
                string name = match.Groups[2].Value;
                if (record != null && record.Table.Columns.Contains(name))
                {
                    return Value(record, name);
                }
                if (m_variables.TryGetValue(name, out value))
                {
                    return value;
                }
                return Lookup("Text", name) ?? match.Value;
            });
        }

        private string Evaluate(string expression)
        {
            Match match = Regex.Match(expression, "^== isEtype\\(\"(.*)\"\\)$");
            if (match.Success)
            {
                string type = match.Groups[1].Value;
                return EntityType == type || EntityType.StartsWith(type + ".") ? "1" : "0";
            }
            match = Regex.Match(expression, "^I:(.*)$");
            if (match.Success)
            {
                return Lookup("Setting", match.Groups[1].Value) ?? "";
            }
            return null;
        }
        #endregion
    }
}

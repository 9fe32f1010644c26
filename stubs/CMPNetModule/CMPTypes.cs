// Stand-in for the host's module API, not the host itself: the handles, helpers, exception and
// attributes that a module uses.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace CMPNetModule
{
    #region Handles
    /// <summary>
    /// A field by name; its value is read from the record current at that moment, empty where the
    /// record lacks it.
    /// </summary>
    public class CMPField
    {
        private CMPHost m_host;
        private string m_name;

        internal CMPField(CMPHost host, string name)
        {
            m_host = host;
            m_name = name;
        }

        public string Name
        {
            get { return m_name; }
        }

        public string Value
        {
            get { return CMPHost.Value(m_host.Record, m_name); }
        }
    }

    public class CMPEntityType
    {
        private string m_name;

        internal CMPEntityType(string name)
        {
            m_name = name;
        }

        public string Name
        {
            get { return m_name; }
        }
    }

    /// <summary>
    /// A host variable by name; an undefined one reads empty.
    /// </summary>
    public class CMPVariable
    {
        private CMPHost m_host;
        private string m_name;

        internal CMPVariable(CMPHost host, string name)
        {
            m_host = host;
            m_name = name;
        }

        public string Value
        {
            get
            {
                string value;
                return m_host.m_variables.TryGetValue(m_name, out value) ? value : "";
            }
            set { m_host.m_variables[m_name] = value; }
        }

        /// <summary>Undefines the variable.</summary>
        public void Clear()
        {
            m_host.m_variables.Remove(m_name);
        }
    }

    /// <summary>
    /// The entries of a pop-up menu.
    /// </summary>
    public class CMPVariableList : List<string>
    {
    }

    /// <summary>
    /// A named list of records.
    /// </summary>
    public class CMPSelection : IDisposable
    {
        public enum AddOptions { select_mark_objects, select_current_record }

        private CMPHost m_host;
        private List<DataRow> m_records;

        internal CMPSelection(CMPHost host, string name)
        {
            m_host = host;
            if (!host.m_selections.TryGetValue(name, out m_records))
            {
                host.m_selections[name] = m_records = new List<DataRow>();
            }
        }

        public int Count
        {
            get { return m_records.Count; }
        }

        /// <summary>Empties the selection.</summary>
        public void Create()
        {
            m_records.Clear();
        }

        /// <summary>Adds the marked records or the current one.</summary>
        public void Add(AddOptions options)
        {
            if (options == AddOptions.select_mark_objects)
            {
                m_records.AddRange(m_host.Marked);
            }
            else if (m_host.Record != null)
            {
                m_records.Add(m_host.Record);
            }
        }

        /// <summary>Calls the method with each record as the current one.</summary>
        public void Enumerate(string method)
        {
            m_host.Enumerate(method, m_records.ToArray(), null);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A record buffer: __CURRENT__ is the current record, __GUIViewParent__ the view parent, any
    /// other name a buffer of its own.
    /// </summary>
    public class CMPRecordBuffer
    {
        private CMPHost m_host;
        private string m_name;

        internal CMPRecordBuffer(CMPHost host, string name)
        {
            m_host = host;
            m_name = name;
        }

        private DataRow Record
        {
            get
            {
                DataRow record;
                if (m_name == "__CURRENT__")
                {
                    return m_host.Record;
                }
                if (m_name == "__GUIViewParent__")
                {
                    return m_host.ViewParent;
                }
                m_host.m_buffers.TryGetValue(m_name, out record);
                return record;
            }
        }

        /// <summary>Empties the buffer.</summary>
        public void Create()
        {
            m_host.m_buffers[m_name] = null;
        }

        /// <summary>Fills the buffer with a copy of the current record.</summary>
        public void Load()
        {
            DataRow record = m_host.Record;
            if (record != null)
            {
                DataTable copy = record.Table.Clone();
                copy.ImportRow(record);
                record = copy.Rows[0];
            }
            m_host.m_buffers[m_name] = record;
        }

        /// <summary>Drops the buffer.</summary>
        public void Destroy()
        {
            m_host.m_buffers.Remove(m_name);
        }

        /// <summary>Calls the module's method with the buffer as the current record.</summary>
        public void Call(string method, string arguments)
        {
            m_host.Call(method, arguments, Record);
        }

        public string GetFieldValue(CMPField field)
        {
            return CMPHost.Value(Record, field.Name);
        }
    }
    #endregion

    #region Utilities
    public static class CMPUtil
    {
        /// <summary>
        /// Splits the text on blanks outside double quotes; the quotes are dropped.
        /// </summary>
        public static List<Argument> ParseArguments(string text)
        {
            List<Argument> arguments = new List<Argument>();
            foreach (Match match in Regex.Matches(text, "(?:\"[^\"]*\"|[^\\s\"])+"))
            {
                arguments.Add(new Argument(match.Value.Replace("\"", "")));
            }
            return arguments;
        }

        /// <summary>
        /// Protects each # of the text against as many Substitute passes as the first count says.
        /// </summary>
        public static string PadSymbols(string text, params int[] counts)
        {
            return text.Replace("#", new string('#', 1 << counts[0]));
        }

        /// <summary>True for 1 and true, false for anything else.</summary>
        public static bool ConvertToBool(string text)
        {
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One argument of an argument string, optionally a name=value pair.
    /// </summary>
    public class Argument
    {
        public string Text;
        public string Name;
        public string Value;
        public bool IsNameValuePair;

        public Argument(string text)
        {
            Text = text;
        }

        /// <summary>Splits name=value.</summary>
        public void ParseNameValue()
        {
            int pos = Text.IndexOf('=');
            IsNameValuePair = pos > 0;
            if (IsNameValuePair)
            {
                Name = Text.Substring(0, pos);
                Value = Text.Substring(pos + 1);
            }
        }
    }

    public enum CMPDialogResult { OK, Cancel }

    public enum CMPSelectionResult { ShowSelect }
    #endregion

    /// <summary>
    /// A host error with a code and a text id for display.
    /// </summary>
    public class CMPException : Exception
    {
        private int m_code;

        public CMPException(int code, string message) : this(code, message, null, null)
        {
        }

        public CMPException(int code, string message, string displayText) : this(code, message, displayText, null)
        {
        }

        public CMPException(int code, string message, string displayText, Exception inner) : base(message, inner)
        {
            m_code = code;
            DisplayText = displayText;
        }

        public int Code
        {
            get { return m_code; }
        }

        public string DisplayText { get; set; }
    }

    #region Attributes
    [AttributeUsage(AttributeTargets.Class)]
    public class PSPClassAttribute : Attribute
    {
        public PSPClassAttribute(string description)
        {
        }
    }

    /// <summary>Marks a method that the host may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PSPMethodAttribute : Attribute
    {
        public PSPMethodAttribute(string description)
        {
        }
    }

    /// <summary>The host's condition for offering the method in a menu.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PSPMethodCondAttribute : Attribute
    {
        public PSPMethodCondAttribute(string enabled, string condition, string icon, string flags)
        {
        }
    }
    #endregion
}

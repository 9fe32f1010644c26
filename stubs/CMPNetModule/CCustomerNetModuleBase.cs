// Stand-in for the host's module API, not the host itself: the base class of a module and the
// host functions that it calls, working on the session of CMPHost. Dialogs are the console's.
using System;
using System.Collections.Generic;
using System.Data;

namespace CMPNetModule
{
    /// <summary>
    /// Base of a module: it joins the current session when it is created.
    /// </summary>
    public class CCustomerNetModuleBase
    {
        private CMPHost m_host;
        private CMPFunctions m_functions;

        public CCustomerNetModuleBase()
        {
            m_host = CMPHost.Current;
            m_host.Module = this;
            m_functions = new CMPFunctions(m_host);
        }

        /// <summary>The host's functions.</summary>
        public CMPFunctions Functions
        {
            get { return m_functions; }
        }

        /// <summary>True while the host forbids UI.</summary>
        public bool SilentMode
        {
            get { return m_host.SilentMode; }
        }

        /// <summary>A handle on the field of that name of the record current when it is read.</summary>
        public CMPField GetField(string name)
        {
            return new CMPField(m_host, name);
        }

        /// <summary>The current entity type.</summary>
        public CMPEntityType GetEntityType()
        {
            return new CMPEntityType(m_host.EntityType);
        }

        public CMPEntityType GetEntityType(string name)
        {
            return new CMPEntityType(name);
        }

        /// <summary>The selection of that name.</summary>
        public CMPSelection GetSelection(string name)
        {
            return new CMPSelection(m_host, name);
        }

        /// <summary>The record buffer of that name: __CURRENT__, __GUIViewParent__ or one of its own.</summary>
        public CMPRecordBuffer GetRecordBuffer(string name)
        {
            return new CMPRecordBuffer(m_host, name);
        }

        /// <summary>A handle on the variable of that name.</summary>
        public CMPVariable GetVariable(string name)
        {
            return new CMPVariable(m_host, name);
        }

        /// <summary>A new, empty variable list.</summary>
        public CMPVariableList GetVariableList(string name)
        {
            return new CMPVariableList();
        }

        /// <summary>Substitutes the text in the current record.</summary>
        public string Substitute(string text)
        {
            return m_host.Substitute(text, m_host.Record);
        }
    }

    /// <summary>
    /// The host functions that a module calls.
    /// </summary>
    public class CMPFunctions
    {
        private CMPHost m_host;

        internal CMPFunctions(CMPHost host)
        {
            m_host = host;
        }

        /// <summary>The view name.</summary>
        public string DBNAME()
        {
            return m_host.ViewName;
        }

        /// <summary>Substitutes the expression in the GUI view parent's record.</summary>
        public string GUIViewParent(string expression)
        {
            return m_host.Substitute(expression, m_host.ViewParent);
        }

        /// <summary>Setting of the current entity type, or null.</summary>
        public string ETYPE(string key)
        {
            return m_host.Lookup("Setting", m_host.EntityType + ":" + key);
        }

        /// <summary>Database setting, or null.</summary>
        public string DBI(string key)
        {
            return m_host.Lookup("Setting", "DBI:" + key);
        }

        /// <summary>
        /// Calls the method for each record of the entity type that meets the condition
        /// ("FIELD=value", optionally followed by " ORDER BY FIELD").
        /// </summary>
        public void ForAllRela(CMPEntityType entityType, string condition, string method)
        {
            m_host.Enumerate(method, Select(entityType, condition), null);
        }

        /// <summary>True if a record of the entity type meets the condition, substituted in the current record.</summary>
        public bool Chkexist(CMPEntityType entityType, string condition)
        {
            return Select(entityType, m_host.Substitute(condition, m_host.Record)).Length > 0;
        }

        /// <summary>Stops the running enumeration after the current callback.</summary>
        public void BreakEnum()
        {
            m_host.m_break = true;
        }

        /// <summary>Calls the method with the name of each field of the current record.</summary>
        public void EnumFields(string method)
        {
            DataRow record = m_host.Record;
            List<string> names = new List<string>();
            if (record != null)
            {
                foreach (DataColumn column in record.Table.Columns)
                {
                    names.Add(column.ColumnName);
                }
            }
            m_host.Enumerate(method, names.ConvertAll(name => record), names);
        }

        /// <summary>
        /// Sets the variables ReportName and ReportPath for each configured report of the entity
        /// type and report type, and calls the method.
        /// </summary>
        public void Report_enumerate(CMPEntityType entityType, string reportType, string method)
        {
            foreach (DataRow row in m_host.Table("Report").Select())
            {
                if (CMPHost.Value(row, "ETYPE") == entityType.Name && CMPHost.Value(row, "TYPE") == reportType)
                {
                    m_host.m_variables["ReportName"] = CMPHost.Value(row, "NAME");
                    m_host.m_variables["ReportPath"] = CMPHost.Value(row, "PATH");
                    m_host.Call(method, "");
                }
            }
        }

        /// <summary>Configures a report and writes the data file back.</summary>
        public void Report_add(string name, CMPEntityType entityType, string reportType, string path)
        {
            m_host.AddReport(name, entityType.Name, reportType, path);
        }

        /// <summary>
        /// Shows the text; with a variable, reads a new value for it, where an empty line keeps
        /// the value shown. End of input is Cancel.
        /// </summary>
        public CMPDialogResult Shell_read(string text, CMPVariable variable)
        {
            Console.WriteLine(m_host.Substitute(text, m_host.Record));
            if (variable == null)
            {
                return CMPDialogResult.OK;
            }
            Console.Write("[" + variable.Value + "] ");
            string line = Console.ReadLine();
            if (line == null)
            {
                return CMPDialogResult.Cancel;
            }
            if (line.Length > 0)
            {
                variable.Value = line;
            }
            return CMPDialogResult.OK;
        }

        /// <summary>
        /// Lists the entries numbered and reads the 1-based choice into the variable. End of
        /// input is Cancel.
        /// </summary>
        public CMPDialogResult Shell_popm(CMPVariableList list, CMPVariable variable, CMPSelectionResult mode, string title)
        {
            Console.WriteLine(m_host.Substitute(title, m_host.Record));
            for (int i = 0; i < list.Count; i++)
            {
                Console.WriteLine((i + 1) + " " + list[i]);
            }
            string line = Console.ReadLine();
            if (line == null)
            {
                return CMPDialogResult.Cancel;
            }
            variable.Value = line;
            return CMPDialogResult.OK;
        }

        private DataRow[] Select(CMPEntityType entityType, string condition)
        {
            int order = condition.IndexOf(" ORDER BY ", StringComparison.OrdinalIgnoreCase);
            if (order < 0)
            {
                return m_host.Table(entityType.Name).Select(condition);
            }
            return m_host.Table(entityType.Name).Select(condition.Substring(0, order), condition.Substring(order + 10));
        }
    }
}

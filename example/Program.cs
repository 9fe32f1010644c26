// Example host: plays the host's part for the Reporting module. It reads a data file, sets the
// session, creates ReportModule and calls one of its methods by name.
using System;
using CMPNetModule;
using Reporting;

namespace ReportHost
{
    public static class Program
    {
        /// <summary>
        /// Exit code 2 means too few arguments and 1 a host error; other exceptions are not caught.
        /// STA suits the Windows Forms report window and print dialog.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("ReportHost DATA ENTITYTYPE CURRENTKEY [--mark=K,K] [--view=NAME] [--parent=KEY] [--silent] METHOD [ARGUMENTS]");
                return 2;
            }
            try
            {
                Run(args);
                return 0;
            }
            catch (CMPException exception)
            {
                // Call rethrows a module method's exception as itself, so a CMPException raised
                // inside the module arrives here.
                Console.Error.WriteLine("Error {0}: {1} {2}", exception.Code, exception.Message, exception.DisplayText);
                return 1;
            }
        }

        /// <summary>
        /// Runs one call: DATA ENTITYTYPE CURRENTKEY [options] METHOD [ARGUMENTS].
        /// </summary>
        public static void Run(params string[] args)
        {
            CMPHost host = CMPHost.Open(args[0]);
            host.EntityType = args[1];
            // EntityType must be set first, because Find searches that type's table or the nearest
            // parent table, so AIM.PART.X falls back to AIM.PART.
            host.SetCurrent(args[2]);
            int index = 3;
            // Options run until the first argument without "--", which then names the method.
            for (; args[index].StartsWith("--"); index++)
            {
                // The limit of two keeps any later = in the value, and --silent gives a single
                // part.
                string[] option = args[index].Substring(2).Split(new char[] { '=' }, 2);
                if (option[0] == "mark")
                {
                    foreach (string key in option[1].Split(','))
                    {
                        host.Marked.Add(host.Find(key));
                    }
                }
                else if (option[0] == "view")
                {
                    host.ViewName = option[1];
                }
                else if (option[0] == "parent")
                {
                    host.ViewParent = host.Find(option[1]);
                }
                else if (option[0] == "silent")
                {
                    host.SilentMode = true;
                }
            }
            // The base constructor registers the module with CMPHost.Current, so it must follow
            // Open and needs no variable.
            new ReportModule();
            // Only the argument after METHOD is passed, or an empty string when there is none.
            host.Call(args[index], index + 1 < args.Length ? args[index + 1] : "");
        }
    }
}

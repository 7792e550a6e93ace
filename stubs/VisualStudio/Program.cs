// Stand-in for Visual Studio 2008: VisualStudio.exe <server> <command short name> [<server path>]
// loads the add-in that the .AddIn file beside it names, runs its UI setup, prints each command
// bar, prints the command's status and executes the command when it is enabled.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using EnvDTE;
using Extensibility;

namespace VisualStudio
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: VisualStudio.exe <server> <command short name> [<server path>]");
                return 2;
            }
            XNamespace ns = "http://schemas.microsoft.com/AutomationExtensibility";
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            XElement addIn = XDocument.Load(Directory.GetFiles(folder, "*.AddIn").First()).Root.Element(ns + "Addin");
            string fullClassName = (string)addIn.Element(ns + "FullClassName");
            object connect = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element(ns + "Assembly"))).CreateInstance(fullClassName);

            VisualStudioHost host = new VisualStudioHost(args[0], args.Length > 2 ? args[2] : null, fullClassName);
            IDTExtensibility2 extensibility = (IDTExtensibility2)connect;
            Array custom = new object[0];
            ext_ConnectMode mode = (string)addIn.Element(ns + "CommandPreload") == "1" ? ext_ConnectMode.ext_cm_UISetup : ext_ConnectMode.ext_cm_Startup;
            extensibility.OnConnection(host.DTE, mode, host.AddIn, ref custom);
            foreach (var bar in host.Bars)
                Console.WriteLine(bar.Key + ": " + string.Join(" | ", bar.Value.Select((caption, i) => (i + 1) + " " + caption)));

            IDTCommandTarget target = (IDTCommandTarget)connect;
            string commandName = fullClassName + "." + args[1];
            vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
            object commandText = null;
            target.QueryStatus(commandName, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref commandText);
            bool enabled = (status & vsCommandStatus.vsCommandStatusEnabled) != 0;
            Console.WriteLine(commandName + ": " + (enabled ? "enabled" : "disabled"));
            if (enabled)
            {
                object varIn = null, varOut = null;
                bool handled = false;
                target.Exec(commandName, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
                Console.WriteLine("Handled: " + handled);
            }

            extensibility.OnBeginShutdown(ref custom);
            extensibility.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            // Ends at once: Mono would finalize the dialogs the add-in left undisposed after their
            // fonts at exit, and fail.
            Console.Out.Flush();
            _exit(0);
            return 0;
        }

        [DllImport("libc")]
        static extern void _exit(int status);
    }
}

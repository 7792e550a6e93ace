/*
 * Plays a Visual Studio user for the tests. NewServer copies the sample data to a fresh temporary
 * folder and sets TFS_DATA to it. Run loads the add-in in UI setup mode on a VisualStudioHost,
 * then calls Exec while a 50 ms timer watches the open forms. Each tick closes a message box after
 * saving its text, or passes a newly shown dialog to the test's callback once. Tests run one at a
 * time, since TFS_DATA and Application.OpenForms are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using Extensibility;
using VisualStudio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syrolia.TeamFoundation.Addins.Tests
{
    /// <summary>Plays the user of Visual Studio: runs a command of the add-in, acts on the dialog
    /// it opens and closes each message box, keeping its text.</summary>
    class User
    {
        public const string AddInClass = "Syrolia.TeamFoundation.Addins.Connect";
        public readonly List<string> Messages = new List<string>();
        public bool DialogLeftOpen;
        public bool Handled;
        readonly Action<Form> onDialog;
        Form seen;

        User(Action<Form> onDialog)
        {
            this.onDialog = onDialog;
        }

        /// <summary>A fresh copy of the sample data becomes the server's state; drop folders go under it.</summary>
        public static string NewServer()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder to the first folder that contains stubs, which holds
            // the sample data.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            string data = Path.Combine(Path.GetTempPath(), "tfs-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(root, "stubs", "TeamFoundation", "data"), data);
            string build = Path.Combine(data, "build.xml");
            // Drop locations in build.xml under \tmp\drops\ are pointed at this copy's drops
            // folder in backslash form.
            File.WriteAllText(build, File.ReadAllText(build).Replace(@"\tmp\drops\", data.Replace('/', '\\') + @"\drops\"));
            Environment.SetEnvironmentVariable("TFS_DATA", data);
            return data;
        }

        /// <summary>
        /// Copies a folder tree recursively. File.Copy throws on an existing file, so the
        /// destination must be new, as the GUID name makes it.
        /// </summary>
        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        public static XElement Builds(string data)
        {
            return XDocument.Load(Path.Combine(data, "build.xml")).Root;
        }

        public static Connect Load(VisualStudioHost host)
        {
            Connect connect = new Connect();
            Array custom = new object[0];
            // Connects in UI setup mode, which registers the commands and bar controls before
            // QueryStatus or Exec.
            connect.OnConnection(host.DTE, ext_ConnectMode.ext_cm_UISetup, host.AddIn, ref custom);
            return connect;
        }

        /// <summary>Runs the command as Visual Studio does on a click, on Source Control Explorer's selection.</summary>
        public static User Run(string command, string serverPath, Action<Form> onDialog, string server = "tfs01.example", vsCommandExecOption option = vsCommandExecOption.vsCommandExecOptionDoDefault)
        {
            Connect connect = Load(new VisualStudioHost(server, serverPath, AddInClass));
            User user = new User(onDialog);
            // The dialogs Exec shows run modal loops that dispatch the timer's ticks; the timer is
            // disposed once Exec returns.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += user.Tick;
                timer.Start();
                object varIn = null, varOut = null;
                // Handled is written straight into the user's field through ref.
                connect.Exec(AddInClass + "." + command, option, ref varIn, ref varOut, ref user.Handled);
            }
            return user;
        }

        void Tick(object sender, EventArgs e)
        {
            // The last visible form in OpenForms is taken as the one on top.
            Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (top == null)
                return;
            // A form with a private msgbox_text field is taken as a message box; its text is saved
            // before it closes.
            FieldInfo text = top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text != null)
            {
                Messages.Add((string)text.GetValue(top));
                top.Close();
            }
            else if (top != seen)
            {
                // Acted on outside the tick, so that the timer goes on ticking while the
                // message boxes the action opens are up.
                seen = top;
                top.BeginInvoke((MethodInvoker)delegate
                {
                    onDialog(top);
                    // A dialog still visible after the callback counts as left open and is closed
                    // so Exec can return.
                    if (top.Visible)
                    {
                        DialogLeftOpen = true;
                        top.Close();
                    }
                });
            }
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }
    }
}

// Stand-in for Visual Studio 2008 as an add-in sees it: the DTE with its commands and command
// bars, Team Explorer on one server and Source Control Explorer with one item selected.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Members = System.Collections.Generic.Dictionary<string, System.Func<object[], object>>;

namespace VisualStudio
{
    /// <summary>
    /// Unlike Visual Studio, every object built here answers only the members named in its table,
    /// and any other call throws NotImplementedException.
    /// </summary>
    public class VisualStudioHost
    {
        const int E_NOINTERFACE = unchecked((int)0x80004002);
        readonly List<Command> commands = new List<Command>();
        readonly string fullClassName;
        readonly TeamExplorer teamExplorer;
        readonly VersionControlExt versionControl;

        /// <param name="serverPath">The item selected in Source Control Explorer; its team project is Team Explorer's project.</param>
        public VisualStudioHost(string server, string serverPath, string fullClassName)
        {
            this.fullClassName = fullClassName;
            VersionControlServer vcs = (VersionControlServer)TeamFoundationServerFactory.GetServer(server).GetService(typeof(VersionControlServer));
            VersionControlExplorerItem[] selection = serverPath == null ? new VersionControlExplorerItem[0]
                : new[] { new VersionControlExplorerItem(serverPath, vcs.ServerItemExists(serverPath, ItemType.Folder)) };
            versionControl = new VersionControlExt(new VersionControlExplorerExt(new Workspace(vcs), selection));
            teamExplorer = new TeamExplorer(server, serverPath == null ? null : vcs.GetTeamProjectForServerPath(serverPath).Name);

            Bars = new Dictionary<string, List<string>>
            {
                { "Source Control Explorer", new List<string> { "Get Latest Version", "Check Out for Edit...", "Branch...", "Delete" } },
                { "Team Explorer - Builds", new List<string> { "Queue New Build...", "New Build Definition...", "Manage Build Agents...", "Manage Build Qualities..." } },
            };
            // The add-in object answers no member here, unlike Visual Studio's AddIn, which has
            // properties such as ProgID.
            AddIn = Automation.Create(new Members());
            DTE = Automation.Create(new Members
            {
                { "get_Commands", a => CommandsObject() },
                { "get_CommandBars", a => Automation.Create(new Members { { "get_Item", a2 => Bar((string)a2[0]) } }) },
                { "GetObject", a => (string)a[0] == "Microsoft.VisualStudio.TeamFoundation.VersionControl.VersionControlExt" ? versionControl : null },
                { "QueryService", QueryService },
            });
        }

        /// <summary>The DTE2 object, also the OLE service provider.</summary>
        public object DTE { get; private set; }
        public object AddIn { get; private set; }
        /// <summary>The captions of each command bar's controls, in order.</summary>
        public Dictionary<string, List<string>> Bars { get; private set; }

        object QueryService(object[] args)
        {
            if ((Guid)args[0] != typeof(IVsTeamExplorer).GUID)
                return E_NOINTERFACE;
            args[2] = Marshal.GetIUnknownForObject(teamExplorer);
            return 0;
        }

        object CommandsObject()
        {
            // AddNamedCommand2 keeps only the command name and button text; the other arguments
            // Visual Studio takes, such as tooltip and icon, are ignored.
            return Automation.Create(new Members
            {
                { "get_Count", a => commands.Count },
                { "Item", a => a[0] is int ? commands[(int)a[0] - 1] : commands.First(c => string.Equals(c.Name, (string)a[0], StringComparison.OrdinalIgnoreCase)) },
                { "AddNamedCommand2", a => NewCommand(fullClassName + "." + a[1], (string)a[2]) },
            });
        }

        Command NewCommand(string name, string buttonText)
        {
            Command command = (Command)Automation.Create(new Members
            {
                { "get_Name", a => name },
                { "AddControl", a => AddControl(((CommandBar)a[0]).Name, buttonText, (int)a[1]) },
            });
            commands.Add(command);
            return command;
        }

        object AddControl(string barName, string caption, int position)
        {
            List<string> controls = Bars[barName];
            controls.Insert(Math.Min(Math.Max(position, 1), controls.Count + 1) - 1, caption);
            return Control(caption);
        }

        object Bar(string name)
        {
            List<string> controls = Bars[name];
            return Automation.Create(new Members
            {
                { "get_Name", a => name },
                { "get_Controls", a => Automation.Create(new Members
                    {
                        { "get_Count", a2 => controls.Count },
                        { "get_Item", a2 => Control(controls[Convert.ToInt32(a2[0]) - 1]) },
                    }) },
            });
        }

        static object Control(string caption)
        {
            return Automation.Create(new Members { { "get_Caption", a => caption } });
        }

        /// <summary>Team Explorer connected to a server, with a team project selected when it has one.</summary>
        public class TeamExplorer : IVsTeamExplorer
        {
            readonly string projectName;

            public TeamExplorer(string server, string projectName)
            {
                this.projectName = projectName;
                // GetProperty gives the server name for any item and property id, where Visual
                // Studio's hierarchy answers each property with its own value.
                TeamExplorerUIHierarchy = (IVsUIHierarchy)Automation.Create(new Members
                {
                    { "GetProperty", a => { a[2] = server; return 0; } },
                });
                TeamExplorerWindow = (IVsUIHierarchyWindow)Automation.Create(new Members
                {
                    // One node is selected: the team project's.
                    { "GetCurrentSelection", a => { a[0] = IntPtr.Zero; a[1] = 0u; a[2] = null; return 0; } },
                });
            }

            public IVsUIHierarchy TeamExplorerUIHierarchy { get; private set; }
            public IVsUIHierarchyWindow TeamExplorerWindow { get; private set; }

            public ProjectContextExt GetProjectContext()
            {
                return new ProjectContextExt(projectName);
            }
        }
    }
}

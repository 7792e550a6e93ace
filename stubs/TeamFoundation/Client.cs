// Stand-in for the Team Foundation Server 2008 client: the server's state lives in the data
// folder named by the environment variable TFS_DATA (vc/ for version control, build.xml for builds).
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
    public static class TeamFoundationServerFactory
    {
        static readonly Dictionary<string, TeamFoundationServer> servers = new Dictionary<string, TeamFoundationServer>(StringComparer.OrdinalIgnoreCase);

        public static TeamFoundationServer GetServer(string name)
        {
            TeamFoundationServer server;
            if (!servers.TryGetValue(name, out server))
                servers[name] = server = new TeamFoundationServer(name);
            return server;
        }
    }

    public class TeamFoundationServer
    {
        readonly object versionControl, build;

        public TeamFoundationServer(string name)
        {
            Name = name;
            versionControl = new VersionControlServer(this);
            build = new BuildServer();
        }

        public string Name { get; private set; }

        /// <summary>The server's data folder, read on every call.</summary>
        internal static string DataFolder
        {
            get { return Environment.GetEnvironmentVariable("TFS_DATA"); }
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(VersionControlServer))
                return versionControl;
            if (serviceType == typeof(IBuildServer))
                return build;
            return null;
        }
    }
}

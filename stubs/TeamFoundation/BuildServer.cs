// Stand-in for the Team Foundation Server 2008 build service. Agents, definitions, queued builds
// and builds live in $TFS_DATA/build.xml: every query reads it, every change writes it at once.
// Nothing builds: queued builds only wait.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.Build.Client
{
    static class BuildStore
    {
        static string FilePath
        {
            get { return Path.Combine(TeamFoundationServer.DataFolder, "build.xml"); }
        }

        internal static XElement Load()
        {
            return XDocument.Load(FilePath).Root;
        }

        internal static void Change(Action<XElement> change)
        {
            XDocument document = XDocument.Load(FilePath);
            change(document.Root);
            document.Save(FilePath);
        }

        internal static XElement Find(XElement root, string element, int id)
        {
            return root.Elements(element).FirstOrDefault(e => (int)e.Attribute("id") == id);
        }

        internal static int NextId(XElement root, string element)
        {
            return root.Elements(element).Select(e => (int)e.Attribute("id")).DefaultIfEmpty(0).Max() + 1;
        }

        internal static T Parse<T>(XElement e, string attribute)
        {
            return (T)Enum.Parse(typeof(T), (string)e.Attribute(attribute));
        }

        internal static bool Is(XElement e, string attribute, string value)
        {
            return string.Equals((string)e.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>No attribute for a null value.</summary>
        internal static XAttribute Attribute(string name, object value)
        {
            return value == null ? null : new XAttribute(name, value);
        }
    }

    class BuildServer : IBuildServer
    {
        public IBuildAgent[] QueryBuildAgents(string teamProject)
        {
            return BuildStore.Load().Elements("agent").Where(e => BuildStore.Is(e, "project", teamProject)).Select(e => new BuildAgent(e)).ToArray();
        }

        public IBuildAgentQueryResult QueryBuildAgents(IBuildAgentSpec buildAgentSpec)
        {
            BuildAgentSpec spec = (BuildAgentSpec)buildAgentSpec;
            return new BuildAgentQueryResult { Agents = QueryBuildAgents(spec.TeamProject).Where(a => a.Name.Equals(spec.Name, StringComparison.OrdinalIgnoreCase)).ToArray() };
        }

        public IBuildAgentSpec CreateBuildAgentSpec(string teamProject, string agentName)
        {
            return new BuildAgentSpec { TeamProject = teamProject, Name = agentName };
        }

        public IBuildDefinition[] QueryBuildDefinitions(string teamProject)
        {
            XElement root = BuildStore.Load();
            return root.Elements("definition").Where(e => BuildStore.Is(e, "project", teamProject)).Select(e => new BuildDefinition(e, root)).ToArray();
        }

        public IBuildDefinition GetBuildDefinition(string teamProject, string name)
        {
            // A name that matches no definition makes First throw InvalidOperationException. The
            // Team Foundation client throws its BuildDefinitionNotFoundException instead.
            return QueryBuildDefinitions(teamProject).First(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public IBuildDefinition CreateBuildDefinition(string teamProject)
        {
            return new BuildDefinition(teamProject);
        }

        /// <summary>The build waits on the request's agent, else on the definition's default agent.</summary>
        public IQueuedBuild QueueBuild(IBuildRequest request)
        {
            BuildRequest buildRequest = (BuildRequest)request;
            IBuildAgent agent = buildRequest.BuildAgent ?? buildRequest.Definition.DefaultBuildAgent;
            XElement queued = null;
            BuildStore.Change(root => root.Add(queued = new XElement("queuedBuild",
                new XAttribute("id", BuildStore.NextId(root, "queuedBuild")),
                new XAttribute("definition", buildRequest.Definition.Id),
                BuildStore.Attribute("agent", agent == null ? null : agent.Name),
                BuildStore.Attribute("arguments", buildRequest.CommandLineArguments),
                new XAttribute("status", QueueStatus.Queued))));
            return new QueuedBuild(queued, buildRequest.Definition);
        }

        public IQueuedBuildSpec CreateBuildQueueSpec(string teamProject)
        {
            return new QueuedBuildSpec { TeamProject = teamProject, Status = QueueStatus.All };
        }

        /// <summary>Queued builds of the spec's team project with one of its statuses, in queue order.</summary>
        public IQueuedBuildQueryResult QueryQueuedBuilds(IQueuedBuildSpec buildQueueSpec)
        {
            QueuedBuildSpec spec = (QueuedBuildSpec)buildQueueSpec;
            XElement root = BuildStore.Load();
            List<IQueuedBuild> queuedBuilds = new List<IQueuedBuild>();
            foreach (XElement e in root.Elements("queuedBuild"))
            {
                XElement definition = BuildStore.Find(root, "definition", (int)e.Attribute("definition"));
                // The spec's QueryOptions is never read, so each result carries its definition and
                // that definition's default agent. The Team Foundation server fills in definitions
                // and agents only when the options ask for them.
                if (definition != null && BuildStore.Is(definition, "project", spec.TeamProject) && (BuildStore.Parse<QueueStatus>(e, "status") & spec.Status) != 0)
                    queuedBuilds.Add(new QueuedBuild(e, new BuildDefinition(definition, root)));
            }
            return new QueuedBuildQueryResult { QueuedBuilds = queuedBuilds.ToArray() };
        }
    }

    class BuildAgent : IBuildAgent
    {
        readonly string teamProject;

        internal BuildAgent(XElement e)
        {
            teamProject = (string)e.Attribute("project");
            Name = (string)e.Attribute("name");
            Status = BuildStore.Parse<AgentStatus>(e, "status");
        }

        public string Name { get; private set; }
        public AgentStatus Status { get; private set; }

        public void Refresh()
        {
            Status = new BuildServer().QueryBuildAgents(teamProject).First(a => a.Name == Name).Status;
        }
    }

    class BuildAgentSpec : IBuildAgentSpec
    {
        internal string TeamProject { get; set; }
        internal string Name { get; set; }
    }

    class BuildAgentQueryResult : IBuildAgentQueryResult
    {
        public IBuildAgent[] Agents { get; set; }
    }

    class Schedule : ISchedule
    {
        internal ScheduleDays DaysToBuild { get; set; }
        internal int StartTime { get; set; }
    }

    class RetentionPolicy : IRetentionPolicy
    {
        internal BuildStatus BuildStatus { get; set; }
        internal int NumberToKeep { get; set; }
    }

    class WorkspaceMapping : IWorkspaceMapping
    {
        public string ServerItem { get; set; }
        public string LocalItem { get; set; }
        public WorkspaceMappingType MappingType { get; set; }
        public WorkspaceMappingDepth Depth { get; set; }
    }

    class WorkspaceTemplate : IWorkspaceTemplate
    {
        readonly List<IWorkspaceMapping> mappings = new List<IWorkspaceMapping>();

        public List<IWorkspaceMapping> Mappings
        {
            get { return mappings; }
        }

        public IWorkspaceMapping AddMapping(string serverItem, string localItem, WorkspaceMappingType type, WorkspaceMappingDepth depth)
        {
            WorkspaceMapping mapping = new WorkspaceMapping { ServerItem = serverItem, LocalItem = localItem, MappingType = type, Depth = depth };
            mappings.Add(mapping);
            return mapping;
        }
    }

    class BuildDefinition : IBuildDefinition
    {
        readonly string teamProject;

        internal BuildDefinition(string teamProject)
        {
            this.teamProject = teamProject;
            Enabled = true;
            Schedules = new List<ISchedule>();
            RetentionPolicies = new Dictionary<BuildStatus, IRetentionPolicy>();
            Workspace = new WorkspaceTemplate();
        }

        internal BuildDefinition(XElement e, XElement root) : this((string)e.Attribute("project"))
        {
            Id = (int)e.Attribute("id");
            Name = (string)e.Attribute("name");
            Description = (string)e.Attribute("description");
            Enabled = (bool)e.Attribute("enabled");
            ConfigurationFolderPath = (string)e.Attribute("configurationFolder");
            DefaultDropLocation = (string)e.Attribute("dropLocation");
            ContinuousIntegrationType = BuildStore.Parse<ContinuousIntegrationType>(e, "ciType");
            ContinuousIntegrationQuietPeriod = (int)e.Attribute("quietPeriod");
            DefaultBuildAgent = root.Elements("agent").Where(a => BuildStore.Is(a, "project", teamProject) && BuildStore.Is(a, "name", (string)e.Attribute("agent"))).Select(a => new BuildAgent(a)).FirstOrDefault();
            foreach (XElement s in e.Elements("schedule"))
                Schedules.Add(new Schedule { DaysToBuild = BuildStore.Parse<ScheduleDays>(s, "days"), StartTime = (int)s.Attribute("startTime") });
            foreach (RetentionPolicy policy in e.Elements("retention").Select(r => new RetentionPolicy { BuildStatus = BuildStore.Parse<BuildStatus>(r, "status"), NumberToKeep = (int)r.Attribute("keep") }))
                RetentionPolicies.Add(policy.BuildStatus, policy);
            foreach (XElement m in e.Elements("mapping"))
                Workspace.AddMapping((string)m.Attribute("server"), (string)m.Attribute("local"), BuildStore.Parse<WorkspaceMappingType>(m, "type"), BuildStore.Parse<WorkspaceMappingDepth>(m, "depth"));
        }

        internal int Id { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public string ConfigurationFolderPath { get; set; }
        public IBuildAgent DefaultBuildAgent { get; set; }
        public ContinuousIntegrationType ContinuousIntegrationType { get; set; }
        public int ContinuousIntegrationQuietPeriod { get; set; }
        public List<ISchedule> Schedules { get; private set; }
        public Dictionary<BuildStatus, IRetentionPolicy> RetentionPolicies { get; private set; }
        public string DefaultDropLocation { get; set; }
        public IWorkspaceTemplate Workspace { get; private set; }

        public Uri Uri
        {
            get { return new Uri("vstfs:///Build/BuildDefinition/" + Id); }
        }

        public IBuildRequest CreateBuildRequest()
        {
            return new BuildRequest { Definition = this };
        }

        public IBuildDetail[] QueryBuilds()
        {
            return BuildStore.Load().Elements("buildDetail").Where(e => (int)e.Attribute("definition") == Id).Select(e => new BuildDetail(e)).ToArray();
        }

        /// <summary>A new definition gets its id here.</summary>
        public void Save()
        {
            BuildStore.Change(root =>
            {
                XElement old = BuildStore.Find(root, "definition", Id);
                if (old == null)
                    Id = BuildStore.NextId(root, "definition");
                XElement e = new XElement("definition",
                    new XAttribute("id", Id), new XAttribute("project", teamProject), new XAttribute("name", Name),
                    BuildStore.Attribute("description", Description), new XAttribute("enabled", Enabled),
                    new XAttribute("configurationFolder", ConfigurationFolderPath),
                    BuildStore.Attribute("agent", DefaultBuildAgent == null ? null : DefaultBuildAgent.Name),
                    BuildStore.Attribute("dropLocation", DefaultDropLocation),
                    new XAttribute("ciType", ContinuousIntegrationType), new XAttribute("quietPeriod", ContinuousIntegrationQuietPeriod),
                    Schedules.Cast<Schedule>().Select(s => new XElement("schedule", new XAttribute("days", s.DaysToBuild), new XAttribute("startTime", s.StartTime))),
                    RetentionPolicies.Values.Cast<RetentionPolicy>().Select(r => new XElement("retention", new XAttribute("status", r.BuildStatus), new XAttribute("keep", r.NumberToKeep))),
                    Workspace.Mappings.Select(m => new XElement("mapping", new XAttribute("server", m.ServerItem), new XAttribute("local", m.LocalItem ?? ""), new XAttribute("type", m.MappingType), new XAttribute("depth", m.Depth))));
                if (old == null)
                    root.Add(e);
                else
                    old.ReplaceWith(e);
            });
        }

        public void Delete()
        {
            BuildStore.Change(root => BuildStore.Find(root, "definition", Id).Remove());
        }
    }

    class BuildRequest : IBuildRequest
    {
        internal BuildDefinition Definition { get; set; }
        public string CommandLineArguments { get; set; }
        public IBuildAgent BuildAgent { get; set; }
    }

    class QueuedBuildSpec : IQueuedBuildSpec
    {
        internal string TeamProject { get; set; }
        public QueryOptions QueryOptions { get; set; }
        public QueueStatus Status { get; set; }
    }

    class QueuedBuildQueryResult : IQueuedBuildQueryResult
    {
        public IQueuedBuild[] QueuedBuilds { get; set; }
    }

    class QueuedBuild : IQueuedBuild
    {
        readonly int id;

        internal QueuedBuild(XElement e, IBuildDefinition definition)
        {
            id = (int)e.Attribute("id");
            BuildDefinition = definition;
            Status = BuildStore.Parse<QueueStatus>(e, "status");
            XElement build = BuildStore.Find(e.Parent, "buildDetail", (int?)e.Attribute("build") ?? 0);
            if (build != null)
                Build = new BuildDetail(build);
        }

        public IBuildDefinition BuildDefinition { get; private set; }
        public QueueStatus Status { get; private set; }
        public IBuildDetail Build { get; private set; }

        public void Cancel()
        {
            BuildStore.Change(root => BuildStore.Find(root, "queuedBuild", id).SetAttributeValue("status", QueueStatus.Canceled));
            Status = QueueStatus.Canceled;
        }
    }

    class BuildDetail : IBuildDetail
    {
        readonly int id;

        internal BuildDetail(XElement e)
        {
            id = (int)e.Attribute("id");
            Status = BuildStore.Parse<BuildStatus>(e, "status");
        }

        public BuildStatus Status { get; private set; }

        /// <summary>A stopped build also ends its entry in the queue.</summary>
        public void Stop()
        {
            BuildStore.Change(root =>
            {
                BuildStore.Find(root, "buildDetail", id).SetAttributeValue("status", BuildStatus.Stopped);
                foreach (XElement queued in root.Elements("queuedBuild").Where(q => (int?)q.Attribute("build") == id))
                    queued.SetAttributeValue("status", QueueStatus.Completed);
            });
            Status = BuildStatus.Stopped;
        }

        public void Delete()
        {
            // Only the build's own entry leaves build.xml. The Team Foundation Delete also removes
            // the build's drop, label and test results.
            BuildStore.Change(root => BuildStore.Find(root, "buildDetail", id).Remove());
        }
    }
}

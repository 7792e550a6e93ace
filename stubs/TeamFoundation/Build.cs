// Stand-in for the Team Foundation Server 2008 build client: the types the add-in calls.
using System;
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.Build.Client
{
    public enum AgentStatus { Enabled, Disabled, Unreachable, Initializing }

    [Flags]
    public enum BuildStatus { None = 0, InProgress = 1, Succeeded = 2, PartiallySucceeded = 4, Failed = 8, Stopped = 16, NotStarted = 32, All = 63 }

    [Flags]
    public enum QueueStatus { None = 0, InProgress = 1, Queued = 2, Postponed = 4, Completed = 8, Canceled = 16, All = 31 }

    [Flags]
    public enum QueryOptions { None = 0, Definitions = 1, Agents = 2, Workspaces = 4, All = 7 }

    public enum ContinuousIntegrationType { None, Individual, Batch, Schedule, ScheduleForced }

    public enum WorkspaceMappingType { Map, Cloak }

    public enum WorkspaceMappingDepth { OneLevel = 1, Full = 120 }

    [Flags]
    public enum ScheduleDays { None = 0, Monday = 1, Tuesday = 2, Wednesday = 4, Thursday = 8, Friday = 16, Saturday = 32, Sunday = 64, All = 127 }

    public interface IBuildServer
    {
        IBuildAgent[] QueryBuildAgents(string teamProject);
        IBuildAgentQueryResult QueryBuildAgents(IBuildAgentSpec buildAgentSpec);
        IBuildAgentSpec CreateBuildAgentSpec(string teamProject, string agentName);
        IBuildDefinition[] QueryBuildDefinitions(string teamProject);
        IBuildDefinition GetBuildDefinition(string teamProject, string name);
        IBuildDefinition CreateBuildDefinition(string teamProject);
        IQueuedBuild QueueBuild(IBuildRequest request);
        IQueuedBuildSpec CreateBuildQueueSpec(string teamProject);
        IQueuedBuildQueryResult QueryQueuedBuilds(IQueuedBuildSpec buildQueueSpec);
    }

    public interface IBuildAgent
    {
        string Name { get; }
        AgentStatus Status { get; }
        void Refresh();
    }

    public interface IBuildAgentSpec
    {
    }

    public interface IBuildAgentQueryResult
    {
        IBuildAgent[] Agents { get; }
    }

    public interface IBuildDefinition
    {
        string Name { get; set; }
        string Description { get; set; }
        bool Enabled { get; set; }
        string ConfigurationFolderPath { get; set; }
        IBuildAgent DefaultBuildAgent { get; set; }
        ContinuousIntegrationType ContinuousIntegrationType { get; set; }
        int ContinuousIntegrationQuietPeriod { get; set; }
        List<ISchedule> Schedules { get; }
        Dictionary<BuildStatus, IRetentionPolicy> RetentionPolicies { get; }
        string DefaultDropLocation { get; set; }
        IWorkspaceTemplate Workspace { get; }
        Uri Uri { get; }
        IBuildRequest CreateBuildRequest();
        IBuildDetail[] QueryBuilds();
        void Save();
        void Delete();
    }

    /// <summary>
    /// Empty in this stub. The Team Foundation ISchedule exposes the days to build and the start
    /// time; here those sit only on the internal Schedule class.
    /// </summary>
    public interface ISchedule
    {
    }

    /// <summary>
    /// Empty in this stub. The Team Foundation IRetentionPolicy exposes the build status and the
    /// number of builds to keep; here those sit only on the internal RetentionPolicy class.
    /// </summary>
    public interface IRetentionPolicy
    {
    }

    public interface IWorkspaceTemplate
    {
        List<IWorkspaceMapping> Mappings { get; }
        IWorkspaceMapping AddMapping(string serverItem, string localItem, WorkspaceMappingType type, WorkspaceMappingDepth depth);
    }

    public interface IWorkspaceMapping
    {
        string ServerItem { get; }
        string LocalItem { get; }
        WorkspaceMappingType MappingType { get; }
        WorkspaceMappingDepth Depth { get; }
    }

    public interface IBuildRequest
    {
        string CommandLineArguments { get; set; }
        IBuildAgent BuildAgent { get; set; }
    }

    public interface IQueuedBuildSpec
    {
        QueryOptions QueryOptions { get; set; }
        QueueStatus Status { get; set; }
    }

    public interface IQueuedBuildQueryResult
    {
        IQueuedBuild[] QueuedBuilds { get; }
    }

    public interface IQueuedBuild
    {
        IBuildDefinition BuildDefinition { get; }
        QueueStatus Status { get; }
        IBuildDetail Build { get; }
        void Cancel();
    }

    public interface IBuildDetail
    {
        BuildStatus Status { get; }
        void Stop();
        void Delete();
    }
}

// Stand-in for the Team Explorer and Source Control Explorer types of Visual Studio's Team
// Foundation package; the Visual Studio stand-in creates them.
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation;

namespace Microsoft.TeamFoundation.Common
{
    public interface IVsTeamExplorer
    {
        IVsUIHierarchy TeamExplorerUIHierarchy { get; }
        IVsUIHierarchyWindow TeamExplorerWindow { get; }
        ProjectContextExt GetProjectContext();
    }
}

namespace Microsoft.VisualStudio.TeamFoundation
{
    public class ProjectContextExt
    {
        public ProjectContextExt(string projectName)
        {
            ProjectName = projectName;
        }

        public string ProjectName { get; private set; }
    }
}

namespace Microsoft.VisualStudio.TeamFoundation.VersionControl
{
    public class VersionControlExt
    {
        public VersionControlExt(VersionControlExplorerExt explorer)
        {
            Explorer = explorer;
        }

        public VersionControlExplorerExt Explorer { get; private set; }
    }

    public class VersionControlExplorerExt
    {
        public VersionControlExplorerExt(Workspace workspace, VersionControlExplorerItem[] selectedItems)
        {
            Workspace = workspace;
            SelectedItems = selectedItems;
        }

        public Workspace Workspace { get; private set; }
        public VersionControlExplorerItem[] SelectedItems { get; private set; }
    }

    public class VersionControlExplorerItem
    {
        public VersionControlExplorerItem(string sourceServerPath, bool isFolder)
        {
            SourceServerPath = sourceServerPath;
            IsFolder = isFolder;
        }

        public string SourceServerPath { get; private set; }
        public bool IsFolder { get; private set; }
    }
}

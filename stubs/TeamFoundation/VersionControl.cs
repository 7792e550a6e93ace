// Stand-in for the Team Foundation Server 2008 version control client. The latest version of
// $/<TeamProject>/... lives in $TFS_DATA/vc/<TeamProject>/...; a workspace keeps its mappings
// and pending changes in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum ItemType { Any, Folder, File }

    public enum RecursionType { None, OneLevel, Full }

    [Flags]
    public enum GetOptions { None = 0, Overwrite = 1, GetAll = 2 }

    public class VersionSpec
    {
        public static readonly VersionSpec Latest = new VersionSpec();
    }

    /// <summary>The server keeps only the latest version, so every date gives it.</summary>
    public class DateVersionSpec : VersionSpec
    {
        public DateVersionSpec(DateTime date)
        {
        }
    }

    public class TeamProject
    {
        internal TeamProject(string name)
        {
            Name = name;
            ServerItem = "$/" + name;
        }

        public string Name { get; private set; }
        public string ServerItem { get; private set; }

        public override bool Equals(object obj)
        {
            TeamProject other = obj as TeamProject;
            return other != null && ServerPath.Equal(ServerItem, other.ServerItem);
        }

        public override int GetHashCode()
        {
            return ServerItem.ToUpperInvariant().GetHashCode();
        }
    }

    public class Item
    {
        internal Item(string serverItem, ItemType itemType)
        {
            ServerItem = serverItem;
            ItemType = itemType;
        }

        public string ServerItem { get; private set; }
        public ItemType ItemType { get; private set; }
    }

    public class ItemSet
    {
        internal ItemSet(Item[] items)
        {
            Items = items;
        }

        public Item[] Items { get; private set; }
    }

    public class WorkingFolder
    {
        public WorkingFolder(string serverItem, string localItem)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
        }

        public string ServerItem { get; private set; }
        public string LocalItem { get; private set; }
    }

    public class GetRequest
    {
        /// <summary>
        /// The version spec is dropped, so a get always copies the latest content. The Team
        /// Foundation GetRequest keeps the version spec and gets that version.
        /// </summary>
        public GetRequest(string item, RecursionType recursionType, VersionSpec versionSpec)
        {
            Item = item;
            Recursion = recursionType;
        }

        internal string Item { get; private set; }
        internal RecursionType Recursion { get; private set; }
    }

    public class PendingChange
    {
        internal PendingChange(string serverItem, string localItem, bool isDelete)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
            IsDelete = isDelete;
        }

        public string ServerItem { get; private set; }
        public string LocalItem { get; private set; }
        internal bool IsDelete { get; private set; }
    }

    public class PolicyOverrideInfo
    {
        /// <summary>
        /// The policy failures are dropped. The Team Foundation PolicyOverrideInfo keeps them as
        /// PolicyFailures alongside the comment.
        /// </summary>
        public PolicyOverrideInfo(string comment, object[] policyFailures)
        {
            Comment = comment;
        }

        public string Comment { get; private set; }
    }

    /// <summary>Server paths: '\' stands for '/', and names compare ignoring case.</summary>
    static class ServerPath
    {
        internal static string Normalize(string path)
        {
            return path.Replace('\\', '/').TrimEnd('/');
        }

        internal static bool Equal(string a, string b)
        {
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsUnder(string path, string parent)
        {
            return (Normalize(path) + "/").StartsWith(Normalize(parent) + "/", StringComparison.OrdinalIgnoreCase);
        }

        static string Root
        {
            get { return Path.Combine(TeamFoundationServer.DataFolder, "vc"); }
        }

        /// <summary>The file or folder in vc/ that holds a server item, found ignoring case.</summary>
        internal static string ToDisk(string serverItem)
        {
            string disk = Root;
            foreach (string part in Normalize(serverItem).Substring(1).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string match = Directory.Exists(disk) ? Directory.GetFileSystemEntries(disk).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase)) : null;
                disk = match ?? Path.Combine(disk, part);
            }
            return disk;
        }

        internal static string ToServer(string disk)
        {
            return "$" + disk.Substring(Root.Length).Replace('\\', '/');
        }

        internal static void Copy(string from, string to, RecursionType recursion)
        {
            if (File.Exists(from))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(from, to, true);
                return;
            }
            Directory.CreateDirectory(to);
            if (recursion == RecursionType.None)
                return;
            foreach (string entry in Directory.GetFileSystemEntries(from))
                Copy(entry, Path.Combine(to, Path.GetFileName(entry)), recursion == RecursionType.Full ? RecursionType.Full : RecursionType.None);
        }
    }

    public class VersionControlServer
    {
        internal VersionControlServer(TeamFoundationServer server)
        {
            TeamFoundationServer = server;
        }

        public TeamFoundationServer TeamFoundationServer { get; private set; }

        /// <summary>
        /// The refresh flag is ignored, because every call lists the folders under vc/ afresh.
        /// </summary>
        public TeamProject[] GetAllTeamProjects(bool refresh)
        {
            return Directory.GetDirectories(ServerPath.ToDisk("$/")).Select(d => new TeamProject(Path.GetFileName(d))).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public TeamProject GetTeamProjectForServerPath(string serverPath)
        {
            string name = ServerPath.Normalize(serverPath).Substring(1).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)[0];
            return GetAllTeamProjects(false).First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The item itself comes first, then what lies below it down to the recursion.</summary>
        public ItemSet GetItems(string path, RecursionType recursion)
        {
            List<Item> items = new List<Item>();
            AddItems(items, ServerPath.ToDisk(path), recursion);
            return new ItemSet(items.ToArray());
        }

        static void AddItems(List<Item> items, string disk, RecursionType recursion)
        {
            bool isFolder = Directory.Exists(disk);
            if (!isFolder && !File.Exists(disk))
                return;
            items.Add(new Item(ServerPath.ToServer(disk), isFolder ? ItemType.Folder : ItemType.File));
            if (isFolder && recursion != RecursionType.None)
                foreach (string entry in Directory.GetFileSystemEntries(disk).OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
                    AddItems(items, entry, recursion == RecursionType.Full ? RecursionType.Full : RecursionType.None);
        }

        public bool ServerItemExists(string path, ItemType itemType)
        {
            string disk = ServerPath.ToDisk(path);
            return (itemType != ItemType.File && Directory.Exists(disk)) || (itemType != ItemType.Folder && File.Exists(disk));
        }

        /// <summary>
        /// Returns nothing, ignores the version and copies the whole tree into place at once. The
        /// Team Foundation CreateBranch returns the new changeset number.
        /// </summary>
        public void CreateBranch(string sourcePath, string targetPath, VersionSpec version)
        {
            ServerPath.Copy(ServerPath.ToDisk(sourcePath), ServerPath.ToDisk(targetPath), RecursionType.Full);
        }
    }

    public class Workspace
    {
        readonly List<WorkingFolder> folders = new List<WorkingFolder>();
        readonly List<PendingChange> pendingChanges = new List<PendingChange>();

        public Workspace(VersionControlServer server)
        {
            VersionControlServer = server;
        }

        public VersionControlServer VersionControlServer { get; private set; }

        public void Map(string serverItem, string localItem)
        {
            folders.Add(new WorkingFolder(serverItem, localItem));
        }

        public void DeleteMapping(WorkingFolder workingFolder)
        {
            folders.RemoveAll(f => ServerPath.Equal(f.ServerItem, workingFolder.ServerItem));
        }

        public bool IsServerPathMapped(string serverPath)
        {
            return GetLocalItemForServerItem(serverPath) != null;
        }

        /// <summary>Null when no working folder holds the item.</summary>
        public string GetLocalItemForServerItem(string serverItem)
        {
            WorkingFolder folder = folders.FirstOrDefault(f => ServerPath.IsUnder(serverItem, f.ServerItem));
            if (folder == null)
                return null;
            string rest = ServerPath.Normalize(serverItem).Substring(ServerPath.Normalize(folder.ServerItem).Length);
            return folder.LocalItem + rest.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>An item is a server path ($/...) or a local path under a working folder.</summary>
        string ToServerItem(string item)
        {
            if (item.StartsWith("$", StringComparison.Ordinal))
                return ServerPath.Normalize(item);
            string local = Path.GetFullPath(item);
            WorkingFolder folder = folders.First(f => (local + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(f.LocalItem) + Path.DirectorySeparatorChar, StringComparison.Ordinal));
            return ServerPath.Normalize(folder.ServerItem + local.Substring(Path.GetFullPath(folder.LocalItem).Length).Replace(Path.DirectorySeparatorChar, '/'));
        }

        /// <summary>
        /// Returns nothing and ignores the options, so local files are always overwritten. The Team
        /// Foundation Get returns a GetStatus and honors Overwrite for writable local files.
        /// </summary>
        public void Get(string[] items, VersionSpec version, RecursionType recursion, GetOptions options)
        {
            foreach (string item in items)
                Get(new GetRequest(item, recursion, version), options);
        }

        public void Get(GetRequest request, GetOptions options)
        {
            string serverItem = ToServerItem(request.Item);
            ServerPath.Copy(ServerPath.ToDisk(serverItem), GetLocalItemForServerItem(serverItem), request.Recursion);
        }

        /// <summary>
        /// Returns nothing, keeps duplicate edits of one item and leaves the local file's read-only
        /// flag alone. The Team Foundation PendEdit returns the number of changes pended and makes
        /// the file writable.
        /// </summary>
        public void PendEdit(string path)
        {
            string serverItem = ToServerItem(path);
            pendingChanges.Add(new PendingChange(serverItem, GetLocalItemForServerItem(serverItem), false));
        }

        public void PendDelete(string path, RecursionType recursion)
        {
            string serverItem = ToServerItem(path);
            pendingChanges.Add(new PendingChange(serverItem, GetLocalItemForServerItem(serverItem), true));
        }

        /// <summary>
        /// Matches the path only against server paths, so a local path finds nothing. The Team
        /// Foundation GetPendingChanges also takes local paths.
        /// </summary>
        public PendingChange[] GetPendingChanges(string path, RecursionType recursion)
        {
            return pendingChanges.Where(c => recursion == RecursionType.Full ? ServerPath.IsUnder(c.ServerItem, path) : ServerPath.Equal(c.ServerItem, path)).ToArray();
        }

        /// <summary>Edited files go from their local copies into vc/; deleted items leave it.</summary>
        public void CheckIn(PendingChange[] changes, string comment, object checkinNote, object[] workItemChanges, PolicyOverrideInfo policyOverride)
        {
            foreach (PendingChange change in changes)
            {
                string disk = ServerPath.ToDisk(change.ServerItem);
                if (!change.IsDelete)
                    File.Copy(change.LocalItem, disk, true);
                else if (Directory.Exists(disk))
                    Directory.Delete(disk, true);
                else
                    File.Delete(disk);
                pendingChanges.Remove(change);
            }
        }
    }
}

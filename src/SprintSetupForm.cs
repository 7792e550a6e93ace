/*
 * Branches a selected version-control folder into a new folder under a chosen target folder, then
 * clones the build definitions whose configuration folder lies under the source path. Load reads
 * the first selected explorer item, resolves the version control and build services, fills the
 * project and agent lists, and loads the target project's folder tree. A Branch click validates
 * the input and sets the static sprint folder names that every later renaming step reads. It then
 * creates the branch, edits and checks in the branch's team build files, clones the build
 * definitions and queues some of them. Changing the target project reloads both the tree and the
 * agent list.
 */
namespace Syrolia.TeamFoundation.Addins
{
    #region using(s)...
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.TeamFoundation.Build.Client;
    using Microsoft.TeamFoundation.Client;
    using Microsoft.TeamFoundation.VersionControl.Client;
    using Microsoft.VisualStudio.TeamFoundation.VersionControl;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using System.Xml;
    #endregion

    public partial class SprintSetupForm : Form
    {
        /// <summary>
        /// Taken from the explorer's workspace on Load; the version control and build services are
        /// both requested from it.
        /// </summary>
        private TeamFoundationServer tfsServer = null;

        /// <summary>
        /// Team project that owns the selected source path; set once on Load and used to rewrite
        /// names, drop locations and local mapping paths.
        /// </summary>
        private TeamProject sourceTeamProject = null;

        /// <summary>
        /// Static so the static tree helpers and EnsureTeamProjectIsMapped callers can reach it;
        /// every Load overwrites it, so all instances share the server of the form loaded last.
        /// </summary>
        private static VersionControlServer vcs = null;

        private IBuildServer buildServer = null;

        /// <summary>
        /// Starts equal to the source project and is replaced only when the project combo box
        /// yields a TeamProject; new definitions, agents and the tree all come from it.
        /// </summary>
        private TeamProject targetTeamProject = null;

        /// <summary>
        /// Added as the last entry of the agent list; selecting it sets defaultBuildAgent to null,
        /// so each clone keeps its source definition's agent.
        /// </summary>
        private static string defaultBuildAgentDisplayName = "Default";

        /// <summary>
        /// Null means each clone keeps its source definition's default agent; otherwise this agent
        /// is set on every clone.
        /// </summary>
        private IBuildAgent defaultBuildAgent = null;

        /// <summary>
        /// Dotted form of the source path relative to its team project, for example "$/Proj/Main"
        /// gives "Main"; set in DoSprintSetup before any renaming helper reads it.
        /// </summary>
        private static string ExistingSprintFolderName = string.Empty;

        /// <summary>
        /// Dotted form of the new branch path relative to the target project, for example
        /// "$/Proj/Releases/S1" gives "Releases.S1"; it becomes the prefix of every cloned
        /// definition name.
        /// </summary>
        private static string NewSprintFolderName = string.Empty;

        /// <summary>
        /// Local folder under the user's Personal folder that the target team project is mapped to
        /// when the new branch path is not mapped yet.
        /// </summary>
        private static string localFolderToMap = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Project_360");

        /// <summary>
        /// Supplies both the selected source item and the workspace used for mapping, getting,
        /// editing and checking in.
        /// </summary>
        private VersionControlExplorerExt SourceControlExplorer = null;

        /// <summary>
        /// The explorer is stored before InitializeComponent, and Load depends on it holding at
        /// least one selected item.
        /// </summary>
        public SprintSetupForm(VersionControlExplorerExt vce)
        {
            this.SourceControlExplorer = vce;
            InitializeComponent();
        }

        /// <summary>
        /// Server path of the first selected item; used as a folder-boundary prefix to pick build
        /// definitions and workspace mappings, and as the text replaced when paths are rebased.
        /// </summary>
        private string SourceServerPath = string.Empty;

        /// <summary>
        /// Order matters: the server must be resolved before vcs and buildServer, and vcs before
        /// LoadTeamProjects and LoadTreeView. Reading SelectedItems[0] throws when nothing is
        /// selected.
        /// </summary>
        private void SprintSetupForm_Load(object sender, EventArgs e)
        {
            // Only the first selected item is used; other selections are ignored.
            VersionControlExplorerItem vceItem = this.SourceControlExplorer.SelectedItems[0];
            this.SourceServerPath = vceItem.SourceServerPath;
            this.lblSrcFolder.Text = this.SourceServerPath;

            // Get Team Foundation Server...
            this.tfsServer = this.SourceControlExplorer.Workspace.VersionControlServer.TeamFoundationServer;
            this.sourceTeamProject = this.SourceControlExplorer.Workspace.VersionControlServer.GetTeamProjectForServerPath(this.SourceControlExplorer.SelectedItems[0].SourceServerPath);
            // The target defaults to the source project until the user picks another one.
            this.targetTeamProject = this.sourceTeamProject;

            // Get VC server and Build server...
            vcs = this.tfsServer.GetService(typeof(VersionControlServer)) as VersionControlServer;
            this.buildServer = this.tfsServer.GetService(typeof(IBuildServer)) as IBuildServer;

            // DropDownList stops free typing, so the selection is always one of the bound entries
            // that the change handlers look up.
            this.cmbBoxBuildAgents.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbBoxTargetProject.DropDownStyle = ComboBoxStyle.DropDownList;

            // Load team projects
            LoadTeamProjects();

            // Load tree view for the current selected team project
            LoadTreeView(this.sourceTeamProject);

            // Load build agents...
            LoadBuildAgents(this.sourceTeamProject);
        }

        /// <summary>
        /// The selection handler is detached while the list is rebound, so binding and preselecting
        /// "Default" do not trigger an agent query; finally reattaches it even when
        /// QueryBuildAgents throws. For example, agents A and B give the list A, B, Default.
        /// </summary>
        private void LoadBuildAgents(TeamProject teamProject)
        {
            // Remove the event handler on the build agents selection change...
            this.cmbBoxBuildAgents.SelectedIndexChanged -= new EventHandler(cmbBoxBuildAgents_SelectedIndexChanged);

            try
            {
                // Find all build agents for this team projects
                IBuildAgent[] buildAgentsListForThisTeamProject = this.buildServer.QueryBuildAgents(teamProject.Name);

                List<string> buildAgentsDisplayNameList = new List<string>();
                foreach (IBuildAgent buildAgent in buildAgentsListForThisTeamProject)
                {
                    buildAgentsDisplayNameList.Add(buildAgent.Name);
                }
                // Add the Default build agent item for the selection 
                buildAgentsDisplayNameList.Add(defaultBuildAgentDisplayName);

                // Bind the data source...
                this.cmbBoxBuildAgents.DataSource = buildAgentsDisplayNameList;

                // Select the default agent by default, and forget any agent picked before...
                this.cmbBoxBuildAgents.SelectedItem = defaultBuildAgentDisplayName;
                // Cleared because the rebuilt list starts on "Default", which keeps the field and
                // the shown selection consistent after a project change.
                this.defaultBuildAgent = null;
            }
            finally
            {
                // Put back an event handler on the build agents selection change...
                this.cmbBoxBuildAgents.SelectedIndexChanged += new EventHandler(cmbBoxBuildAgents_SelectedIndexChanged);
            }
        }

        /// <summary>
        /// The handler is detached so binding and preselecting the source project do not reload the
        /// tree; Load calls LoadTreeView itself right after this.
        /// </summary>
        private void LoadTeamProjects()
        {
            // Remove the event handler on the team project selection change...
            this.cmbBoxTargetProject.SelectedIndexChanged -= new EventHandler(cmbBoxTargetProject_SelectedIndexChanged);
            
            try
            {
                // Find all teams projects
                TeamProject[] teamProjectsArr = vcs.GetAllTeamProjects(false);

                // The items are TeamProject objects with no ValueMember, so SelectedValue returns
                // the TeamProject itself, which UpdateTreeView relies on; DisplayMember only
                // controls the shown text.
                this.cmbBoxTargetProject.DataSource = teamProjectsArr;
                this.cmbBoxTargetProject.DisplayMember = "Name";

                // Give any default selection...
                this.cmbBoxTargetProject.SelectedItem = this.sourceTeamProject;
            }
            finally
            {
                // Put back an event handler on the team project selection change...
                this.cmbBoxTargetProject.SelectedIndexChanged += new EventHandler(cmbBoxTargetProject_SelectedIndexChanged);
            }

        }

        /// <summary>
        /// Replaces the whole tree with one root node for the project and its direct child folders;
        /// deeper levels are added on expansion.
        /// </summary>
        private void LoadTreeView(TeamProject teamProject)
        {
            this.trViewSCExplorer.Nodes.Clear();

            // The root text is the project's server path, such as "$/Proj"; TreeNode.FullPath
            // joins node texts with the default "\" separator, so a child gives "$/Proj\Main",
            // which later code turns back into "/".
            TreeNode rootNode = this.trViewSCExplorer.Nodes.Add(teamProject.ServerItem);
            string rootPath = teamProject.ServerItem;

            AddTreeNode(rootNode, rootPath);
        }

        /// <summary>
        /// Adds one level of child folders under the node without clearing what is already there;
        /// the first returned item is skipped, as the queried folder itself is expected there, and
        /// files are not added.
        /// </summary>
        private static void AddTreeNode(TreeNode tNode, string path)
        {
            ItemSet set = vcs.GetItems(path, RecursionType.OneLevel);

            foreach (Item item in set.Items)
            {
                if (!item.Equals(set.Items[0]))
                {
                    if (item.ItemType == ItemType.Folder)
                    {
                        string serverItem = item.ServerItem;
                        // Only the last path segment is shown, so "$/Proj/Main/Src" becomes a node
                        // labelled "Src".
                        tNode.Nodes.Add(serverItem.Substring(serverItem.LastIndexOf('/') + 1));
                    }
                }
            }
        }

        private void blnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Any exception from the whole branching and cloning sequence ends up in the message box
        /// here; the cursor is reset in finally in either case.
        /// </summary>
        private void btnCreateSprint_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;

            try
            {
                DoSprintSetup();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Expcetion occurred while processing for the new sprint setup - " + ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Steps run in order: validate, build the target path, set the static folder names,
        /// branch, then clone build definitions. The form closes only when both steps report
        /// success.
        /// </summary>
        private void DoSprintSetup()
        {
            // Validate before getting into the sprint setup only if the validation passes...
            if (IsOkToDoSprintSetup())
            {
                // FullPath uses "\" between nodes, so "$/Proj\Releases" plus "/S1" becomes
                // "$/Proj\Releases/S1" and the Replace gives "$/Proj/Releases/S1".
                string targetNodePath = this.trViewSCExplorer.SelectedNode.FullPath + @"/" + this.txtSprintName.Text;
                targetNodePath = targetNodePath.Replace(@"\", @"/");

                // Must be set before branching and cloning, since GetNewBuildDefinitionName and
                // GetNewDefaultDropLocation read both static names.
                NewSprintFolderName = GetSpecificFolderName(targetNodePath, this.targetTeamProject.ServerItem);
                ExistingSprintFolderName = GetSpecificFolderName(this.SourceServerPath, this.sourceTeamProject.ServerItem);

                // BranchSourceCode returns true or throws; a throw skips the build definition step
                // and reaches the click handler's message box.
                bool sourceBranchSetup = this.BranchSourceCode(targetNodePath);
                bool buildSetup = CreateNewBuildDefinitionsForNewSprint(targetNodePath);

                if (sourceBranchSetup && buildSetup)
                {
                    MessageBox.Show("Branch created successfully and new build definitions have been added and configured for this new setup. This form will be closed now.");
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Finds the definitions in the target project whose configuration folder lies under the
        /// new branch, orders them through IdentifyBuildDefinitionsToQueue and queues each on every
        /// enabled target agent. It runs after the clones are saved, since it finds them by
        /// querying the server.
        /// </summary>
        private void DoSprintSpecificPrerequisites()
        {
            IBuildAgent[] buildAgentsArr = this.buildServer.QueryBuildAgents(this.targetTeamProject.Name);

            IBuildDefinition[] buildDefinitionsArr = this.buildServer.QueryBuildDefinitions(this.targetTeamProject.Name);

            // Find the sprint specific build definitions
            string targetNodePath = this.trViewSCExplorer.SelectedNode.FullPath + @"/" + this.txtSprintName.Text;
            targetNodePath = targetNodePath.Replace(@"\", @"/");

            List<IBuildDefinition> buildDefinitionSelected = new List<IBuildDefinition>();
            foreach (IBuildDefinition bld in buildDefinitionsArr)
            {
                string configFolderPath = bld.ConfigurationFolderPath;
                // Appending "/" to both sides makes the match stop at folder boundaries:
                // "$/P/S1/Build" matches "$/P/S1", but "$/P/S10/Build" does not.
                if ((configFolderPath + @"/").StartsWith(targetNodePath + @"/", StringComparison.OrdinalIgnoreCase))
                {
                    buildDefinitionSelected.Add(bld);
                }
            }

            List<IBuildDefinition> buildDefinitionsToQueue = new List<IBuildDefinition>();
            IdentifyBuildDefinitionsToQueue(buildDefinitionsToQueue, buildDefinitionSelected);
            QueueSelectedBuildDefnsOnSelectedBuildAgents(buildDefinitionsToQueue, buildAgentsArr);
        }

        /// <summary>
        /// Two passes put every BuildTasks definition ahead of every BuildTargets definition in the
        /// queue order; definitions matching neither marker are not queued, and a name containing
        /// both markers is added twice.
        /// </summary>
        private static void IdentifyBuildDefinitionsToQueue(List<IBuildDefinition> buildDefinitionsToQueue, List<IBuildDefinition> allSpecifiedBuildDefinitions)
        {
            #region Queue build task definitions...

            foreach (IBuildDefinition buildDefinition in allSpecifiedBuildDefinitions)
            {
                if (IsBuildTasksDefinition(buildDefinition))
                {
                    buildDefinitionsToQueue.Add(buildDefinition);
                }
            }
            #endregion

            #region Queue build definitions... 

            foreach (IBuildDefinition buildDefinition in allSpecifiedBuildDefinitions)
            {
                if (IsBuildTargetsDefinition(buildDefinition))
                {
                    buildDefinitionsToQueue.Add(buildDefinition);
                }
            }
            #endregion
        }

        /// <summary>
        /// Selects the source project's definitions configured under the source path, clones them
        /// into the target project and queues the new ones. On any exception it shows a message and
        /// returns false; clones already saved are not removed.
        /// </summary>
        private bool CreateNewBuildDefinitionsForNewSprint(string targetNodePath)
        {
            try
            {
                IBuildDefinition[] buildDefinitionsArr = this.buildServer.QueryBuildDefinitions(this.sourceTeamProject.Name);

                List<IBuildDefinition> buildDefinitionsExisting = new List<IBuildDefinition>();
                foreach (IBuildDefinition bld in buildDefinitionsArr)
                {
                    string configFolderPath = bld.ConfigurationFolderPath;
                    // Same folder-boundary test as in DoSprintSpecificPrerequisites, here against
                    // the source path.
                    if ((configFolderPath + @"/").StartsWith(SourceServerPath + @"/", StringComparison.OrdinalIgnoreCase))
                    {
                        buildDefinitionsExisting.Add(bld);
                    }
                }

                DuplicateNewBuildDefinitions(targetNodePath, buildDefinitionsExisting);

                DoSprintSpecificPrerequisites();

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception occurred while adding new build definitions and configuring them for the new sprint. - " + ex);
                return false;
            }
        }

        /// <summary>
        /// Queues each definition in list order, so BuildTasks requests are sent before
        /// BuildTargets requests.
        /// </summary>
        private void QueueSelectedBuildDefnsOnSelectedBuildAgents(List<IBuildDefinition> lstBuildDefnsToQueue, IBuildAgent[] selectedBuildAgentsArr)
        {
            foreach (IBuildDefinition buildDefinition in lstBuildDefnsToQueue)
            {
                QueueBuildDefinitionOnSpecifiedBuildAgents(buildDefinition, selectedBuildAgentsArr);
            }
        }

        /// <summary>
        /// One request object is reused: its agent is reassigned and it is queued once per enabled
        /// agent, while agents in any other status are skipped. The command line sets the MSBuild
        /// property prmQueueSelfOnAllOtherBuildAgents to false for each queued build.
        /// </summary>
        private void QueueBuildDefinitionOnSpecifiedBuildAgents(IBuildDefinition buildDefinition, IBuildAgent[] selectedBuildAgents)
        {
            IBuildRequest buildRequest = buildDefinition.CreateBuildRequest();
            buildRequest.CommandLineArguments = @"/p:prmQueueSelfOnAllOtherBuildAgents=false";

            foreach (IBuildAgent buildAgent in selectedBuildAgents)
            {
                if (buildAgent.Status == AgentStatus.Enabled)
                {
                    buildRequest.BuildAgent = buildAgent;
                    this.buildServer.QueueBuild(buildRequest);
                    buildAgent.Refresh();
                }
            }
        }

        /// <summary>
        /// Case-sensitive substring test; "Main.BuildTargets.App" matches, "Main.buildtargets.App"
        /// does not.
        /// </summary>
        private static bool IsBuildTargetsDefinition(IBuildDefinition buildDefinition)
        {
            return (buildDefinition.Name.Contains(".BuildTargets."));
        }

        /// <summary>
        /// Case-sensitive substring test; "Main.BuildTasks.Core" matches.
        /// </summary>
        private static bool IsBuildTasksDefinition(IBuildDefinition buildDefinition)
        {
            return (buildDefinition.Name.Contains(".BuildTasks."));
        }

        /// <summary>
        /// Each source definition gets a new definition in the target project, with its settings
        /// copied or rewritten for the new branch. Every clone is saved on its own, so a failure
        /// part way leaves the earlier clones saved.
        /// </summary>
        private void DuplicateNewBuildDefinitions(string targetNodePath, List<IBuildDefinition> buildDefinitionsExisting)
        {
            foreach (IBuildDefinition buildDefinition in buildDefinitionsExisting)
            {
                IBuildDefinition buildDefnClone = this.buildServer.CreateBuildDefinition(this.targetTeamProject.Name);

                UpdateBuildDefinitionNameAndDescription(buildDefnClone, buildDefinition);

                string sourceRootPath = this.SourceServerPath;
                string sourcePath = buildDefinition.ConfigurationFolderPath;
                // Replace rebases every occurrence of the source path:
                // "$/Proj/Main/TeamBuildTypes/X" with target "$/Proj/Releases/S1" becomes
                // "$/Proj/Releases/S1/TeamBuildTypes/X".
                string targetPath = sourcePath.Replace(sourceRootPath, targetNodePath);

                buildDefnClone.ConfigurationFolderPath = targetPath;

                // Null means "Default" was chosen, so the clone keeps the source definition's
                // agent.
                if (this.defaultBuildAgent == null)
                    buildDefnClone.DefaultBuildAgent = buildDefinition.DefaultBuildAgent;
                else
                    buildDefnClone.DefaultBuildAgent = this.defaultBuildAgent;

                UpdateContinuousIntegrationDetailsOfBuildDefinition(buildDefnClone, buildDefinition);
                UpdateScheduleOfBuildDefinition(buildDefnClone, buildDefinition);
                UpdateRetentionPoliciesOfBuildDefinition(buildDefnClone, buildDefinition);

                // Update the drop location... 
                buildDefnClone.DefaultDropLocation = GetNewDefaultDropLocation(buildDefinition.DefaultDropLocation);

                // Runs before Save, so the rebased mappings are stored with the new definition.
                DuplicateWorkspaceTemplate(buildDefinition, buildDefnClone, targetNodePath);

                buildDefnClone.Save();
            }
        }

        /// <summary>
        /// Enabled is copied, so a disabled source definition yields a disabled clone.
        /// </summary>
        private static void UpdateBuildDefinitionNameAndDescription(IBuildDefinition buildDefnNew, IBuildDefinition buildDefnExisting)
        {
            buildDefnNew.Name = GetNewBuildDefinitionName(buildDefnExisting.Name);
            buildDefnNew.Description = buildDefnExisting.Description;
            buildDefnNew.Enabled = buildDefnExisting.Enabled;
        }

        /// <summary>
        /// Strips the existing sprint prefix and one separator character, then prefixes the new
        /// sprint name. With "Main" and "Releases.S1", "Main.BuildTasks.Core" becomes
        /// "Releases.S1.BuildTasks.Core"; a name without the prefix, such as "Nightly", becomes
        /// "Releases.S1.Nightly".
        /// </summary>
        private static string GetNewBuildDefinitionName(string existingBuildDefintionName)
        {
            if (existingBuildDefintionName.StartsWith(ExistingSprintFolderName, StringComparison.OrdinalIgnoreCase))
                existingBuildDefintionName = existingBuildDefintionName.Substring(ExistingSprintFolderName.Length + 1);

            return NewSprintFolderName + "." + existingBuildDefintionName;
        }

        /// <summary>
        /// Removes the project server item, splits on "/" and joins the parts with dots.
        /// "$/Proj/Releases/S1" with "$/Proj" gives "/Releases/S1", then the parts Releases and S1,
        /// then ".Releases.S1". A path equal to the server item gives an empty result.
        /// </summary>
        public static string GetSpecificFolderName(string sourceControlPath, string teamProjectServerItem)
        {
            string sprintFolderName = string.Empty;

            string parentfolderPath = sourceControlPath.Replace(teamProjectServerItem, "");
            string[] paths = parentfolderPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pathPart in paths)
            {
                sprintFolderName = sprintFolderName + "." + pathPart;
            }
            // The loop puts a dot before every part, so the leading one is dropped here.
            if (sprintFolderName.StartsWith(".", StringComparison.OrdinalIgnoreCase))
                sprintFolderName = sprintFolderName.Substring(1);

            return sprintFolderName;
        }

        private static void UpdateContinuousIntegrationDetailsOfBuildDefinition(IBuildDefinition buildDefnNew, IBuildDefinition buildDefnExisting)
        {
            buildDefnNew.ContinuousIntegrationType = buildDefnExisting.ContinuousIntegrationType;
            buildDefnNew.ContinuousIntegrationQuietPeriod = buildDefnExisting.ContinuousIntegrationQuietPeriod;
        }

        /// <summary>
        /// Any schedules the new definition starts with are removed first, so it ends up with
        /// exactly the source's schedules; the same schedule objects are added.
        /// </summary>
        private static void UpdateScheduleOfBuildDefinition(IBuildDefinition buildDefnNew, IBuildDefinition buildDefnExisting)
        {
            // Remove any added schedules first...
            buildDefnNew.Schedules.Clear();

            foreach (ISchedule schedule in buildDefnExisting.Schedules)
            {
                buildDefnNew.Schedules.Add(schedule);
            }
        }

        /// <summary>
        /// The new definition's own retention entries are dropped first, then the source's policy
        /// is copied for each BuildStatus value that has one, so only statuses the source defines
        /// end up present.
        /// </summary>
        private static void UpdateRetentionPoliciesOfBuildDefinition(IBuildDefinition buildDefnNew, IBuildDefinition buildDefnExisting)
        {
            // Always try to clear the existing retention policy settings...
            buildDefnNew.RetentionPolicies.Clear();

            foreach (BuildStatus buildStatus in Enum.GetValues(typeof(BuildStatus)))
            {
                if (buildDefnExisting.RetentionPolicies.ContainsKey(buildStatus))
                {
                    IRetentionPolicy retentionPolicyExisting;
                    bool hasRetentionPolicy = buildDefnExisting.RetentionPolicies.TryGetValue(buildStatus,
                        out retentionPolicyExisting);
                    if (hasRetentionPolicy)
                        buildDefnNew.RetentionPolicies.Add(buildStatus, retentionPolicyExisting);
                }
            }
        }

        /// <summary>
        /// Swaps whole "\"-bounded segments: first the old sprint name, then the source project
        /// name. "D:\Drops\Proj\Main\Nightly" becomes "D:\Drops\Proj\Releases.S1\Nightly", and the
        /// project segment changes only when the target project differs. A segment at the end with
        /// no trailing "\" is left unchanged.
        /// </summary>
        private string GetNewDefaultDropLocation(string buildDefinitionExistingDropLocation)
        {
            // Replace the parent folder first
            string oldParentfolderName = ExistingSprintFolderName;
            string newParentFolderName = NewSprintFolderName;

            string newDropLocation = buildDefinitionExistingDropLocation.Replace((@"\" + oldParentfolderName + @"\"), (@"\" + newParentFolderName + @"\"));
            
            // Replace the team project name next...
            newDropLocation = newDropLocation.Replace((@"\" + this.sourceTeamProject.Name + @"\"), (@"\" + this.targetTeamProject.Name + @"\"));
            
            // Create if non-existent...
            if (!Directory.Exists(newDropLocation))
                Directory.CreateDirectory(newDropLocation);

            return newDropLocation;
        }

        /// <summary>
        /// Mappings under the source path are rebased to the target path and get a rewritten local
        /// path; every other mapping is copied unchanged. A rebased mapping with no local item
        /// keeps an empty one.
        /// </summary>
        private void DuplicateWorkspaceTemplate(IBuildDefinition buildDefinition, IBuildDefinition buildDefnClone, string targetNodePath)
        {
            foreach (IWorkspaceMapping workspaceMapping in buildDefinition.Workspace.Mappings)
            {
                if ((workspaceMapping.ServerItem + @"/").StartsWith(SourceServerPath + @"/", StringComparison.OrdinalIgnoreCase))
                {
                    string serverItem = workspaceMapping.ServerItem.Replace(SourceServerPath, targetNodePath);
                    string localItem = string.Empty;

                    // The $(SourceDir) is a macro that is its value is used from the property $(Tfs_SourceDirRootWithTeamProject). 
                    // See the file Microsoft.TeamFoundation.Build.targets for details about the property $(Tfs_SourceDirRootWithTeamProject).
                    // The property Tfs_SourceDirRootWithTeamProject is defined(defaulted) in the microsoft team build file TFCommon.targets...
                    if (!string.IsNullOrEmpty(workspaceMapping.LocalItem))
                    {
                        string teamProjetName = this.sourceTeamProject.Name + @"\";
                        #region New Workspace template...
                        string wrkspaceLocalItem = workspaceMapping.LocalItem;
                        // The last "Proj\" in the local path must sit after index 0; the rest
                        // after it is kept behind the $(SourceDir) macro, so
                        // "C:\Builds\Proj\Main\Src" becomes "$(SourceDir)\Main\Src". Otherwise the
                        // local path is used as it stands.
                        int indexOfTeamProjectName = wrkspaceLocalItem.LastIndexOf(teamProjetName, StringComparison.OrdinalIgnoreCase);

                        // kept it reallt generic so that nt only fr teambuild but also t build teambuild+branck...
                        if (indexOfTeamProjectName > 0 && (indexOfTeamProjectName + teamProjetName.Length) > 0)
                        {
                            wrkspaceLocalItem = wrkspaceLocalItem.Substring(indexOfTeamProjectName + teamProjetName.Length);
                            wrkspaceLocalItem = @"$(SourceDir)\" + wrkspaceLocalItem;
                        }
                        #endregion

                        // The source path in the same macro form, so "$/Proj/Main" becomes
                        // "$(SourceDir)\Main" and can be found inside the rewritten local path.
                        string sourceBranchPathWithSourceDirMacroKeyWord = SourceServerPath.Replace(this.sourceTeamProject.ServerItem, @"$(SourceDir)");
                        sourceBranchPathWithSourceDirMacroKeyWord = sourceBranchPathWithSourceDirMacroKeyWord.Replace(@"/", @"\");

                        // The target path with the target project's server item swapped for the
                        // macro; it replaces the source part of the local path in the next step.
                        string targetBranchPathWithSourceDirMacroKeyWord = targetNodePath.Replace(this.targetTeamProject.ServerItem, @"$(SourceDir)");

                        localItem = wrkspaceLocalItem.Replace(sourceBranchPathWithSourceDirMacroKeyWord, targetBranchPathWithSourceDirMacroKeyWord);
                    }

                    buildDefnClone.Workspace.AddMapping(serverItem, localItem, workspaceMapping.MappingType, workspaceMapping.Depth);
                }
                else
                {
                    buildDefnClone.Workspace.AddMapping(workspaceMapping.ServerItem, workspaceMapping.LocalItem, workspaceMapping.MappingType, workspaceMapping.Depth);
                }
            }
        }

        /// <summary>
        /// Checks in order that a sprint name is entered, a target node is selected and the folder
        /// does not yet exist on the server; the first failure shows a message and returns false
        /// without checking the rest.
        /// </summary>
        private bool IsOkToDoSprintSetup()
        {
            bool isOkToDoSprintSetup = false;

            #region Validations...
            if (string.IsNullOrEmpty(this.txtSprintName.Text))
            {
                MessageBox.Show("Please enter sprint name");
                this.txtSprintName.Focus();
                return isOkToDoSprintSetup;
            }

            if (this.trViewSCExplorer.SelectedNode == null)
            {
                MessageBox.Show("Please select target folder.");
                return isOkToDoSprintSetup;
            }

            // Checks the combined path as a folder on the server so an existing branch is not
            // overwritten.
            string targetNodePath = Path.Combine(this.trViewSCExplorer.SelectedNode.FullPath, this.txtSprintName.Text);
            if (vcs.ServerItemExists(targetNodePath, ItemType.Folder))
            {
                MessageBox.Show("Please change the sprint name or the target folder. This folder already exist.");
                return isOkToDoSprintSetup;
            }
            #endregion

            isOkToDoSprintSetup = true;
            return isOkToDoSprintSetup;
        }

        /// <summary>
        /// The team project is mapped first, so the new branch's build files can be fetched and
        /// checked in. A mapping created here is removed afterwards, together with its local
        /// folder, also when a step fails.
        /// </summary>
        private bool BranchSourceCode(string targetNodePath)
        {
            // True means the new branch path was already mapped; false means a mapping was made
            // here and must be removed in finally.
            bool teamProjectIsMapped = EnsureTeamProjectIsMapped(this.SourceControlExplorer.Workspace, targetNodePath, this.targetTeamProject.ServerItem);
            
            try
            {
                #region Branch the code...
                // Branches the source as of the current time.
                DateVersionSpec dateVersionSpec = new DateVersionSpec(DateTime.Now);
                vcs.CreateBranch(this.SourceServerPath, targetNodePath, dateVersionSpec);
                #endregion

                // Needs the mapping made above, since it gets, edits and checks in files through
                // the local workspace.
                MakeSprintSpecificChanges(targetNodePath);
            }
            finally
            {
                if (!teamProjectIsMapped)
                    DeleteTemporaryWorkspace(this.SourceControlExplorer.Workspace, this.targetTeamProject.ServerItem);
            }

            // Only reached when no step threw; failures leave as exceptions after the finally
            // block runs.
            return true;
        }

        /// <summary>
        /// When the node path is not mapped, maps the whole team project to the shared local folder
        /// and returns false to tell the caller a temporary mapping exists. A
        /// MissingMethodException from Map is swallowed, and false is still returned.
        /// </summary>
        public static bool EnsureTeamProjectIsMapped(Workspace workspace, string nodePath, string teamProjectServerItem)
        {
            bool teamProjectIsMapped = true;

            if (!workspace.IsServerPathMapped(nodePath))
            {
                // If source doesnt exist this might break the code so addressing this error...
                try
                {
                    // Set before the mapping call, so the caller's cleanup also runs when that
                    // call fails with a swallowed MissingMethodException.
                    teamProjectIsMapped = false;

                    if (!Directory.Exists(localFolderToMap))
                        Directory.CreateDirectory(localFolderToMap);

                    workspace.Map(teamProjectServerItem, localFolderToMap);
                }
                catch (MissingMethodException)
                {
                    // Handle this problem gracefully if any interface methods are not supported
                    // later versions of team foundation
                }
            }

            return teamProjectIsMapped;
        }

        /// <summary>
        /// Deletes the project's mapping and then its local folder, with all files reset to Normal
        /// attributes first; nothing happens when the project is not mapped.
        /// </summary>
        public static void DeleteTemporaryWorkspace(Workspace workspace, string teamProjectServerItem)
        {
            if (workspace.IsServerPathMapped(teamProjectServerItem))
            {
                // Resolved before the mapping is removed, because afterwards the server item no
                // longer maps to a local path.
                string localItem = workspace.GetLocalItemForServerItem(teamProjectServerItem);
                // If source doesnt exist this might break the code so addressing this error...
                try
                {
                    workspace.DeleteMapping(new WorkingFolder(teamProjectServerItem, localItem));
                }
                catch (MissingMethodException)
                {
                    // Handle this problem gracefully if any interface methods are not supported
                    // later versions of team foundation
                }

                // Attributes such as read-only are cleared first, since Directory.Delete fails on
                // read-only files.
                if (Directory.Exists(localItem))
                {
                    foreach (string currentFile in Directory.GetFiles(localItem, "*.*", SearchOption.AllDirectories))
                    {
                        FileInfo currentfileInfo = new FileInfo(currentFile);
                        currentfileInfo.Attributes = FileAttributes.Normal;
                    }

                    Directory.Delete(localItem, true);
                }
            }
        }

        /// <summary>
        /// Expanding a node loads one level under each of its children, so those children show an
        /// expand glyph when they have subfolders.
        /// </summary>
        private void trViewSCExplorer_AfterExpand(object sender, TreeViewEventArgs e)
        {
            ExpandChildNodes(e.Node);
        }

        private static void ExpandChildNodes(TreeNode parentNode)
        {
            foreach (TreeNode childNode in parentNode.Nodes)
                AddTreeNode(childNode, childNode.FullPath);
        }

        private void trViewSCExplorer_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
        }

        /// <summary>
        /// Clearing the grandchildren on collapse keeps AddTreeNode from adding duplicates when the
        /// node is expanded and loaded again.
        /// </summary>
        private void trViewSCExplorer_BeforeCollapse(object sender, TreeViewCancelEventArgs e)
        {
            CollapseTreeviewChildNodes(e.Node);
        }

        private static void CollapseTreeviewChildNodes(TreeNode parentNode)
        {
            foreach (TreeNode childNode in parentNode.Nodes)
            {
                childNode.Collapse();
                childNode.Nodes.Clear();
            }
        }

        /// <summary>
        /// Gets the latest TeamBuildTypes folder of the mapped target path, overwriting local
        /// copies, and returns its .targets files followed by its .proj files. If the folder does
        /// not exist locally, Directory.GetFiles throws and the exception reaches the click
        /// handler.
        /// </summary>
        public static List<string> DownloadTeambuildfilesOnLocalMachine(Workspace workspace, string targetFolderPath)
        {
            // Get the local folder to which the team project is mapped to...
            string teamProjectSourceControlMappedFolder = workspace.GetLocalItemForServerItem(targetFolderPath);
            
            // The target path is resolved to its local folder first, so the Get and the file
            // search both work on a local path.
            string teambuildFolderToDownload = Path.Combine(teamProjectSourceControlMappedFolder, "TeamBuildTypes");

            // Download...
            try
            {
                workspace.Get(
                    new String[] { teambuildFolderToDownload },
                    VersionSpec.Latest,
                    RecursionType.Full,
                    GetOptions.Overwrite | GetOptions.GetAll);
            }
            catch (MissingMethodException)
            {
                // Handle this problem gracefully if any interface methods are not supported
                // later versions of team foundation
            }

            string[] targetsFiles = Directory.GetFiles(teambuildFolderToDownload, "*.targets", SearchOption.AllDirectories);
            string[] projFiles = Directory.GetFiles(teambuildFolderToDownload, "*.proj", SearchOption.AllDirectories);

            List<string> teambuildfiles = new List<string>();
            teambuildfiles.AddRange(targetsFiles);
            teambuildfiles.AddRange(projFiles);

            return teambuildfiles;
        }

        /// <summary>
        /// With XmlResolver set to null, external resources such as DTDs referenced by the file are
        /// not fetched while loading.
        /// </summary>
        public static XmlDocument LoadRawXmlDocument(string strFilePath)
        {
            XmlDocument rawXmlDocument = new XmlDocument();
            rawXmlDocument.XmlResolver = null;
            rawXmlDocument.Load(strFilePath);
            return rawXmlDocument;
        }

        /// <summary>
        /// For each file it sets BranchFolder and BranchRoot to the new branch, sets
        /// ExecuteUpdateSetupTask to true and renames the values of BuildToQueue properties; a file
        /// is checked out and saved only when hasFileChanged was set.
        /// </summary>
        private void UpdateTeambuildFiles(Workspace workspace, List<string> teambuildFiles, string targetFolderPath)
        {
            foreach (string teamProjectFilePath in teambuildFiles)
            {
                XmlDocument rawXmlDocument = LoadRawXmlDocument(teamProjectFilePath);

                // Remember the cool part - namespaces in XML - You have to add a namespace manager 
                // and associate an alias to your namespace and then vaild expression should use this 'alias' in place of node1n or node2n
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(rawXmlDocument.NameTable);
                // MSBuild elements live in a namespace, so the XPath queries below need this "pr"
                // prefix to match them.
                namespaceManager.AddNamespace("pr", @"http://schemas.microsoft.com/developer/msbuild/2003");

                bool hasFileChanged = false;

                #region Update BranchFolder value in the target and other .targets or .proj files...
                
                // Use "pr" for each msbuild schema namespaces in xpath expression...
                // Yes; Use case sensitive xpath expression here...
                XmlNodeList branchFolderNodes = rawXmlDocument.SelectNodes(@"pr:Project/pr:PropertyGroup/pr:BranchFolder", namespaceManager);
                // BranchFolder gets the branch path relative to the target project, with "\"
                // separators: "$/Proj/Releases/S1" becomes "Releases\S1".
                string newFolderName = targetFolderPath.Replace(this.targetTeamProject.ServerItem + "/", "");
                newFolderName = newFolderName.Replace(@"/", @"\");

                // Replace any macro part of this value with only this branched folder name...
                foreach (XmlNode branchFolderNode in branchFolderNodes)
                {
                    branchFolderNode.InnerText = newFolderName;
                    hasFileChanged = true;
                }

                #endregion

                // BranchRoot gets the full server path with "/" separators, such as
                // "$/Proj/Releases/S1".
                XmlNodeList branchRootNodes = rawXmlDocument.SelectNodes(@"pr:Project/pr:PropertyGroup/pr:BranchRoot", namespaceManager);

                foreach (XmlNode branchRootNode in branchRootNodes)
                {
                    branchRootNode.InnerText = targetFolderPath;
                    hasFileChanged = true;
                }

                #region Update any files that contain build definition name...
                // IsUpdateSetupRequired returns true, so this runs for every file; only files that
                // contain the element are changed.
                if (IsUpdateSetupRequired())
                {
                    // Update the value to true only for the target project file; That will be executing the update setup build task...
                    XmlNode execUtilsUpdateSetupTask = rawXmlDocument.SelectSingleNode("pr:Project/pr:PropertyGroup/pr:ExecuteUpdateSetupTask", namespaceManager);
                    if (execUtilsUpdateSetupTask != null)
                        execUtilsUpdateSetupTask.InnerText = "true";
                }
                #endregion

                #region Update any files that contain build definitions to queue...
                // Only direct children of top-level PropertyGroup elements are examined; nested
                // elements are not.
                XmlNodeList propertyGroups = rawXmlDocument.SelectNodes("pr:Project/pr:PropertyGroup", namespaceManager);
                foreach (XmlNode propertyGroup in propertyGroups)
                {
                    foreach (XmlNode innerNode in propertyGroup.ChildNodes)
                    {
                        // Update build definitions in all available Build To Queue and/or Ignored Builds Task - only if the build definition name is already not guessed correctly...
                        if (IsNodeContainsBuildDefinitionToQueue(innerNode.Name))
                        {
                            // Uses the same renaming as the cloned definitions, so
                            // "Main.BuildTasks.Core" becomes "Releases.S1.BuildTasks.Core" and the
                            // queued names match the clones.
                            innerNode.InnerText = GetNewBuildDefinitionName(innerNode.InnerText);
                            hasFileChanged = true;
                        }
                    }
                }
                #endregion

                // Save only if any change happend
                if (hasFileChanged)
                {
                    CheckoutAndSaveXmlDocument(workspace, teamProjectFilePath, rawXmlDocument);
                }
            }
        }

        /// <summary>
        /// Returns a constant; the attribute keeps this an instance method without the
        /// code-analysis warning.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private bool IsUpdateSetupRequired()
        {
            return true;
        }

        /// <summary>
        /// Download, edit and check-in run in this order on the target branch, all through the
        /// explorer's workspace.
        /// </summary>
        private void MakeSprintSpecificChanges(string targetFolderPath)
        {
            Workspace workspace = this.SourceControlExplorer.Workspace;

            // Doesnt allow the '\' && ensures the path is represented with '/'...
            targetFolderPath = targetFolderPath.Replace(@"\", @"/");

            List<string> teambuildFiles = DownloadTeambuildfilesOnLocalMachine(workspace, targetFolderPath);

            UpdateTeambuildFiles(workspace, teambuildFiles, targetFolderPath);

            CheckinTeambuildfilesFromLocalMachine(workspace, targetFolderPath);
        }

        /// <summary>
        /// Case-insensitive suffix test on the element name, so "TargetsBuildToQueue" and
        /// "buildtoqueue" both match.
        /// </summary>
        private static bool IsNodeContainsBuildDefinitionToQueue(string nodeName)
        {
            return (nodeName.EndsWith(@"BuildToQueue", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The edit is pended before saving so the local file is checked out for writing and its
        /// change is picked up by the later check-in; a MissingMethodException from PendEdit is
        /// swallowed and the save still runs.
        /// </summary>
        private static void CheckoutAndSaveXmlDocument(Workspace workspace, String filePath, XmlDocument rawXmlDocument)
        {
            try
            {
                workspace.PendEdit(filePath);
            }
            catch (MissingMethodException)
            {
                // Handle this problem gracefully if any interface methods are not supported
                // later versions of team foundation
            }
            rawXmlDocument.Save(filePath);
        }

        /// <summary>
        /// Checks in every pending change under the target path with a policy override, so check-in
        /// policies do not block it; nothing happens when no change is pending.
        /// </summary>
        private static void CheckinTeambuildfilesFromLocalMachine(Workspace workspace, string targetFolderPath)
        {
            PendingChange[] pendingChanges = workspace.GetPendingChanges(targetFolderPath, RecursionType.Full);

            if (pendingChanges.Length > 0)
            {
                PolicyOverrideInfo policyOverrideInfo = new PolicyOverrideInfo("Modified by Teambuild Addins to support sprint branching."
                    , null);

                try
                {
                    workspace.CheckIn(
                            pendingChanges,
                            "Modified by Teambuild Addins to support sprint branching.",
                            null,
                            null,
                            policyOverrideInfo);
                }
                catch (MissingMethodException)
                {
                    // Handle this problem gracefully if any interface methods are not supported
                    // later versions of team foundation
                }
            }
        }

        private void txtSprintName_TextChanged(object sender, EventArgs e)
        {

        }

        private void trViewSCExplorer_AfterSelect(object sender, TreeViewEventArgs e)
        {
            UpdateTargetFolderLabel(e.Node);
        }

        /// <summary>
        /// Shows the node's FullPath, which uses "\" between node texts, such as "$/Proj\Releases".
        /// </summary>
        private void UpdateTargetFolderLabel(TreeNode node)
        {
            this.lblTargetFolder.Text = node.FullPath;
        }

        private void cmbBoxTargetProject_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateTreeView();
        }

        /// <summary>
        /// The target project changes only when the selection is a TeamProject; the tree and agent
        /// list are then reloaded for it, which also resets the chosen agent to "Default".
        /// </summary>
        private void UpdateTreeView()
        {
            if ((cmbBoxTargetProject.SelectedValue as TeamProject) != null)
                this.targetTeamProject = cmbBoxTargetProject.SelectedValue as TeamProject;

            LoadTreeView(this.targetTeamProject);
            LoadBuildAgents(this.targetTeamProject);
        }

        private void cmbBoxBuildAgents_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateDefaultBuildAgent();
        }

        /// <summary>
        /// "Default", compared case-insensitively, clears the agent; any other name is looked up in
        /// the target project and the first agent returned becomes the default for all clones.
        /// </summary>
        private void UpdateDefaultBuildAgent()
        {
            if (!cmbBoxBuildAgents.SelectedItem.ToString().Equals(defaultBuildAgentDisplayName, StringComparison.OrdinalIgnoreCase))
            {
                string agentName = cmbBoxBuildAgents.SelectedItem as string;
                IBuildAgentSpec agentSpec = this.buildServer.CreateBuildAgentSpec(this.targetTeamProject.Name
                    , agentName);

                IBuildAgentQueryResult agentResult = this.buildServer.QueryBuildAgents(agentSpec);
                if (agentResult != null && agentResult.Agents != null)
                    this.defaultBuildAgent = agentResult.Agents[0];
            }
            else
                defaultBuildAgent = null;
        }
    }
}

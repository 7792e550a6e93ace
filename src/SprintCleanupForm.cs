/*
 * Cleans up a branch folder selected in Source Control Explorer by deleting the build definitions
 * configured under it, its source, or both. The Load handler stores the selected item's server
 * path in a static field and resolves the server, team project and build service that every later
 * step uses. On Clean, build definitions go first: their queued and running builds are stopped,
 * their builds and the definitions are deleted, and then a drop folder is removed. After that the
 * code is fetched, pend-deleted and checked in through a workspace mapping ensured by
 * SprintSetupForm. Finally a cleanup build is queued when definitions were chosen. An exception
 * reaching the click handler stops the remaining steps and leaves the form open.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using System.IO;

namespace Syrolia.TeamFoundation.Addins
{

    public class SprintCleanupForm : Form
    {
        /// <summary>
        /// Static so the static methods CheckinPendingChanges and DeleteDropLocations can read it;
        /// it is shared by every instance, and each Load overwrites it.
        /// </summary>
        static string SourceServerPath = string.Empty;

        public SprintCleanupForm(VersionControlExplorerExt vce)
        {
            SourceControlExplorer = vce;
            InitializeComponent();
        }

        void SprintCleanupForm_Load(object sender, EventArgs e)
        {
            // Only the first selected item is used.
            VersionControlExplorerItem SelectedItem = SourceControlExplorer.SelectedItems[0];
            SourceServerPath = SelectedItem.SourceServerPath;
            lblSelectedNode.Text = SourceServerPath;
            tfsServer = SourceControlExplorer.Workspace.VersionControlServer.TeamFoundationServer;
            // The team project's ServerItem is the root that later steps strip from
            // SourceServerPath and pass to SprintSetupForm.
            teamProject = SourceControlExplorer.Workspace.VersionControlServer.GetTeamProjectForServerPath(SourceControlExplorer.SelectedItems[0].SourceServerPath);
            buildServer = tfsServer.GetService(typeof(IBuildServer)) as IBuildServer;
        }

        void btnAction_Click(object sender, EventArgs e)
        {
            // The finally block restores the normal cursor even when an action throws.
            this.Cursor = Cursors.WaitCursor;
            try
            {
                PerformUserDefinedAction();
            }
            catch (Exception ex)
            {
                // The message uses the whole exception text, not just its Message.
                MessageBox.Show("Exception caught while performing the action: " + ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        void PerformUserDefinedAction()
        {
            // Filled by DeleteBuildDefns with the numeric IDs of deleted definitions and later
            // handed to the cleanup build.
            List<string> buildDefinitionIDsToDelete = new List<string>();
            if (chkBldDefns.Checked)
                DeleteBuildDefns(buildDefinitionIDsToDelete);
            
            if(chkCode.Checked)
            {
                // Code deletion works through the local workspace, so the team project must be
                // mapped before Get, PendDelete and CheckIn run.
                bool teamProjectIsMapped = SprintSetupForm.EnsureTeamProjectIsMapped(SourceControlExplorer.Workspace, SourceServerPath, teamProject.ServerItem);
                try
                {
                    DeleteCode();
                }
                finally
                {
                    // The temporary workspace mapping is removed only when EnsureTeamProjectIsMapped
                    // returned false, also when the deletion fails.
                    if(!teamProjectIsMapped)
                        SprintSetupForm.DeleteTemporaryWorkspace(SourceControlExplorer.Workspace, teamProject.ServerItem);
                }
            }
            
            // Runs after code deletion, and only when build definitions were chosen; deleting code
            // alone queues no cleanup build.
            if (chkBldDefns.Checked)
                WorkOnGeneralCleanup(buildDefinitionIDsToDelete);
            
            // Reached only when no exception escaped the steps above.
            MessageBox.Show("Action performed successfully, this form will be closed now.");
            Close();
        }

        void WorkOnGeneralCleanup(List<string> buildDefinitionIDsToDelete)
        {
            string buildDefinitionIDs = string.Empty;
            // An empty list leaves an empty string, which makes QueueCleanupBuild omit the IDs
            // property; ["12","15"] becomes "12,15".
            if (buildDefinitionIDsToDelete.Count > 0)
                buildDefinitionIDs = string.Join(",", buildDefinitionIDsToDelete.ToArray());
            QueueCleanupBuild(buildDefinitionIDs);
        }

        void QueueCleanupBuild(string buildDefinitionIDs)
        {
            // Example: ServerItem "$/Proj" and SourceServerPath "$/Proj/Sprints/S1" give
            // "Sprints/S1", then "Sprints\S1". A path equal to the project root has no "/" after
            // it and stays unchanged.
            string branchName = SourceServerPath.Replace(teamProject.ServerItem + "/", "");
            branchName = branchName.Replace("/","\\");
            IBuildDefinition MainCleanupBuildDefinition = buildServer.GetBuildDefinition(teamProject.Name, MainCleanupBuildDefinitionName);
            IBuildRequest request = MainCleanupBuildDefinition.CreateBuildRequest();
            // With IDs the arguments become
            // /p:prmBranchFolder=Sprints\S1;prmBuildDefinitionIdsToDelete="12,15". The semicolon
            // separates MSBuild properties in one /p switch, and the quotes keep the comma list as
            // one value.
            request.CommandLineArguments = "/p:prmBranchFolder=" + branchName;
            if(!string.IsNullOrEmpty(buildDefinitionIDs))
                request.CommandLineArguments += ";prmBuildDefinitionIdsToDelete=\""+ buildDefinitionIDs +"\"";
            buildServer.QueueBuild(request);
        }

        static string MainCleanupBuildDefinitionName
        {
            get 
            {
                return "Main.Cleanup.Pinned";
            }
        }

        void DeleteCode()
        {
            Workspace workspace = SourceControlExplorer.Workspace;
            try
            {
                // GetAll with Overwrite downloads the files one level below the path even if local
                // copies exist. A MissingMethodException is swallowed so the delete and check-in
                // still run.
                workspace.Get(new GetRequest(SourceServerPath, RecursionType.OneLevel, VersionSpec.Latest), GetOptions.GetAll | GetOptions.Overwrite);            
            }
            catch(MissingMethodException)
            {
                /*This is error caused by known Bugs in TFS.
                 http://social.msdn.microsoft.com/Forums/en-US/tfsversioncontrol/thread/acda97f5-cdbc-4035-9688-9ca45a7f81e4/
                 */
            }

            try
            {
                // Full recursion pends a delete on the whole folder tree under the selected path.
                workspace.PendDelete(SourceServerPath, RecursionType.Full);
            }
            catch(MissingMethodException)
            {
                /*This is error caused by known Bugs in TFS.
                 http://social.msdn.microsoft.com/Forums/en-US/tfsversioncontrol/thread/acda97f5-cdbc-4035-9688-9ca45a7f81e4/
                 */
            }

            // Runs even when the Get or PendDelete above threw a MissingMethodException.
            CheckinPendingChanges(workspace);
        }

        static void CheckinPendingChanges(Workspace workspace)
        {
            PendingChange[] pendingChanges;
            // Only changes under SourceServerPath are taken, so other pending changes in the
            // workspace are left out of this check-in; with none, nothing is checked in.
            pendingChanges = workspace.GetPendingChanges(SourceServerPath, RecursionType.Full);
            if (pendingChanges.Length > 0)
            {
                // Passing override info lets the check-in go ahead despite failing check-in
                // policies, with this text recorded as the reason.
                PolicyOverrideInfo polOverrideInfo = new PolicyOverrideInfo("Overriden policy - deleted by code of Sprint cleanup addin", null);
                try
                {
                    workspace.CheckIn(pendingChanges, "Deleted by Sprint Cleanup Addin", null, null, polOverrideInfo);            
                }
                catch(MissingMethodException)
                {
                    /*This is error caused by known Bugs in TFS.
                     http://social.msdn.microsoft.com/Forums/en-US/tfsversioncontrol/thread/acda97f5-cdbc-4035-9688-9ca45a7f81e4/
                     */
                }
            }
        }
        
        void StopAliveBuilds(IBuildDefinition buildDefinition, IQueuedBuildSpec queuedBuildSpecification)
        {
            // After each cancel or stop the loop breaks and re-queries, so it ends only when a
            // full pass finds no Postponed, Queued or InProgress build of this definition.
            bool anyBuildCancelled = true;
            while (anyBuildCancelled)
            {
                anyBuildCancelled = false;
                IQueuedBuildQueryResult result = buildServer.QueryQueuedBuilds(queuedBuildSpecification);
                IQueuedBuild[] queuedBuilds = result.QueuedBuilds;
                foreach (IQueuedBuild queuedBuild in queuedBuilds)
                {
                    // The queue query covers all definitions of the team project, so entries are
                    // matched to this definition by name.
                    if (queuedBuild.BuildDefinition.Name != buildDefinition.Name)
                    {
                        continue;
                    }

                    if (queuedBuild.Status == QueueStatus.Postponed || queuedBuild.Status == QueueStatus.Queued)
                    {
                        queuedBuild.Cancel();
                        anyBuildCancelled = true;
                    }
                    else if (queuedBuild.Status == QueueStatus.InProgress)
                    {
                        if (queuedBuild.Build != null)
                            queuedBuild.Build.Stop();
                        anyBuildCancelled = true;
                    }
                    if (anyBuildCancelled)
                        break;
                }
            }
        }

        void DoDeletion(List<IBuildDefinition> buildDefinitionsToDelete, IQueuedBuildSpec queuedBuildSpecification, List<string> dropLocationPaths)
        {
            foreach (IBuildDefinition def in buildDefinitionsToDelete)
            {
                StopAliveBuilds(def, queuedBuildSpecification);
                // All builds of the definition are deleted, and running ones are stopped first.
                IBuildDetail[] allBuilds = def.QueryBuilds();

                foreach (IBuildDetail build in allBuilds)
                {
                    if (build.Status == BuildStatus.InProgress)
                    {
                        build.Stop();
                    }
                    build.Delete();
                }

                try
                {
                    // The drop location is recorded before the delete attempt, so it stays in the
                    // list even when def.Delete fails. The failure is shown and the loop moves on
                    // to the next definition.
                    dropLocationPaths.Add(def.DefaultDropLocation);
                    def.Delete();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Build Definition delete failed - " + ex);
                }
            }
        }

    	void DeleteBuildDefns(List<string> buildDefinitionIDsToDelete)
    	{
            List<IBuildDefinition> buildDefinitionsToDelete = new List<IBuildDefinition>();
            IBuildDefinition[] buildDefinitionsInTeamProject = buildServer.QueryBuildDefinitions(teamProject.Name);
            foreach (IBuildDefinition buildDefinition in buildDefinitionsInTeamProject)
            {
                 // Appending "/" to both sides matches whole path segments, case-insensitively:
                 // with SourceServerPath "$/P/S1", "$/P/S1" and "$/P/S1/Build" match but "$/P/S10"
                 // does not.
                 if ((buildDefinition.ConfigurationFolderPath + "/").StartsWith(SourceServerPath + "/", StringComparison.OrdinalIgnoreCase)) 
                 {
                     buildDefinitionsToDelete.Add(buildDefinition);
                     // The last URI segment is taken as the ID; a URI ending in "/42" yields "42".
                     if(buildDefinition.Uri.Segments.Length > 0)
                        buildDefinitionIDsToDelete.Add(buildDefinition.Uri.Segments[buildDefinition.Uri.Segments.Length - 1]);
                 }
            }

            List<string> dropLocationPaths = new List<string>();
            IQueuedBuildSpec buildQueueSpec = buildServer.CreateBuildQueueSpec(teamProject.Name);
            buildQueueSpec.QueryOptions = QueryOptions.Definitions;
            // All five statuses are requested so the query returns every queue entry;
            // StopAliveBuilds acts only on Postponed, Queued and InProgress ones.
            buildQueueSpec.Status = QueueStatus.Queued | QueueStatus.InProgress | QueueStatus.Postponed | QueueStatus.Canceled | QueueStatus.Completed;
            DoDeletion(buildDefinitionsToDelete, buildQueueSpec, dropLocationPaths);
            // Drop folders are removed only after the definitions and their builds were deleted.
            DeleteDropLocations(dropLocationPaths, teamProject.ServerItem);
    	}

        static void DeleteDropLocations(List<string> dropLocationPaths, string teamProjectServerItem)
        {
            string folderName = SprintSetupForm.GetSpecificFolderName(SourceServerPath, teamProjectServerItem);
            if (dropLocationPaths.Count > 0)
            {
                // Only the first recorded drop location is used. It is cut just after the last
                // occurrence of folderName: "D:\Drops\S1\Def1" with "S1" gives "D:\Drops\S1". A
                // match at index 0 or no match deletes nothing.
                int indexOfFolderName = dropLocationPaths[0].LastIndexOf(folderName, StringComparison.OrdinalIgnoreCase);
                if (indexOfFolderName > 0)
                {
                    string dropLocationHavingFolderName = dropLocationPaths[0].Substring(0, indexOfFolderName + folderName.Length);
                    // Deletes the folder recursively, and only when it exists.
                    if (Directory.Exists(dropLocationHavingFolderName))
                        Directory.Delete(dropLocationHavingFolderName, true);
                }
            }
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        void grpBoxAction_Enter(object sender, EventArgs e)
        {

        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.lblSelectedNode = new System.Windows.Forms.Label();
            this.grpBoxAction = new System.Windows.Forms.GroupBox();
            this.chkBldDefns = new System.Windows.Forms.CheckBox();
            this.chkCode = new System.Windows.Forms.CheckBox();
            this.btnAction = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.grpBoxAction.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(37, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(74, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "You Selected:";
            // 
            // lblSelectedNode
            // 
            this.lblSelectedNode.AutoSize = true;
            this.lblSelectedNode.Location = new System.Drawing.Point(125, 9);
            this.lblSelectedNode.Name = "lblSelectedNode";
            this.lblSelectedNode.Size = new System.Drawing.Size(35, 13);
            this.lblSelectedNode.TabIndex = 2;
            this.lblSelectedNode.Text = "label2";
            // 
            // grpBoxAction
            // 
            this.grpBoxAction.Controls.Add(this.chkBldDefns);
            this.grpBoxAction.Controls.Add(this.chkCode);
            this.grpBoxAction.Location = new System.Drawing.Point(40, 42);
            this.grpBoxAction.Name = "grpBoxAction";
            this.grpBoxAction.Size = new System.Drawing.Size(169, 88);
            this.grpBoxAction.TabIndex = 3;
            this.grpBoxAction.TabStop = false;
            this.grpBoxAction.Text = "Clean options";
            this.grpBoxAction.Enter += new System.EventHandler(this.grpBoxAction_Enter);
            // 
            // chkBldDefns
            // 
            this.chkBldDefns.AutoSize = true;
            this.chkBldDefns.Location = new System.Drawing.Point(18, 30);
            this.chkBldDefns.Name = "chkBldDefns";
            this.chkBldDefns.Size = new System.Drawing.Size(135, 17);
            this.chkBldDefns.TabIndex = 1;
            this.chkBldDefns.Text = "Delete Build Definitions";
            this.chkBldDefns.UseVisualStyleBackColor = true;
            // 
            // chkCode
            // 
            this.chkCode.AutoSize = true;
            this.chkCode.Location = new System.Drawing.Point(18, 53);
            this.chkCode.Name = "chkCode";
            this.chkCode.Size = new System.Drawing.Size(85, 17);
            this.chkCode.TabIndex = 0;
            this.chkCode.Text = "Delete Code";
            this.chkCode.UseVisualStyleBackColor = true;
            // 
            // btnAction
            // 
            this.btnAction.Location = new System.Drawing.Point(128, 148);
            this.btnAction.Name = "btnAction";
            this.btnAction.Size = new System.Drawing.Size(88, 23);
            this.btnAction.TabIndex = 4;
            this.btnAction.Text = "Clean";
            this.btnAction.UseVisualStyleBackColor = true;
            this.btnAction.Click += new System.EventHandler(this.btnAction_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(36, 148);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // SprintCleanupForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.ClientSize = new System.Drawing.Size(260, 195);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnAction);
            this.Controls.Add(this.grpBoxAction);
            this.Controls.Add(this.lblSelectedNode);
            this.Controls.Add(this.label1);
            this.Name = "SprintCleanupForm";
            this.Text = "Clean branch - Deletes the source and/or build definitions.";
            this.Load += new System.EventHandler(this.SprintCleanupForm_Load);
            this.grpBoxAction.ResumeLayout(false);
            this.grpBoxAction.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Set by the constructor; Load and the code deletion read its Workspace and SelectedItems.
        /// </summary>
        VersionControlExplorerExt SourceControlExplorer = null;

        Label label1;
        Label lblSelectedNode;
        GroupBox grpBoxAction;
        CheckBox chkBldDefns;
        CheckBox chkCode;
        Button btnAction;
        Button btnCancel;
        /// <summary>
        /// These three are assigned in the Load handler and used by every cleanup step.
        /// </summary>
        TeamFoundationServer tfsServer = null;
        Microsoft.TeamFoundation.VersionControl.Client.TeamProject teamProject = null;
        IBuildServer buildServer = null;
    }
}

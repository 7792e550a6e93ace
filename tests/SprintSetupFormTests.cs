/*
 * Runs NewSprintSetup against the copied sample server and drives its dialog: the source control
 * tree, sprint name box, agent and target project combo boxes, and the Create button. The tests
 * check the branch copied under vc and the TFSBuild.proj files rewritten in it. They check the
 * definitions added to build.xml with their agent, schedule, retention, mappings and drop folder.
 * They also check the builds queued and the validation messages shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.TeamFoundation.VersionControl.Client;
using Xunit;

namespace Syrolia.TeamFoundation.Addins.Tests
{
    public class SprintSetupFormTests
    {
        /// <summary>
        /// Finds a direct child by its text; First throws and fails the test when none has it.
        /// </summary>
        static TreeNode Child(TreeNode node, string text)
        {
            return node.Nodes.Cast<TreeNode>().First(n => n.Text == text);
        }

        [Fact]
        public void BranchCopiesTheSprintWithItsBuildFilesAndDefinitionsAndQueuesThem()
        {
            string data = User.NewServer();
            User user = User.Run("NewSprintSetup", "$/Proj/Main/S4", form =>
            {
                TreeView tree = User.Find<TreeView>(form, "trViewSCExplorer");
                // The root is expanded first because the tree fills in children only on expansion.
                tree.Nodes[0].Expand();
                tree.SelectedNode = Child(tree.Nodes[0], "Main");
                User.Find<TextBox>(form, "txtSprintName").Text = "S5";
                User.Find<ComboBox>(form, "cmbBoxBuildAgents").SelectedItem = "Agent1";
                User.Find<Button>(form, "btnCreateSprint").PerformClick();
            });

            Assert.StartsWith("Branch created successfully", Assert.Single(user.Messages));
            Assert.False(user.DialogLeftOpen);
            Assert.True(File.Exists(Path.Combine(data, "vc/Proj/Main/S5/Source/Program.cs")));
            Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Project_360")));

            XNamespace ns = "http://schemas.microsoft.com/developer/msbuild/2003";
            // The new branch keeps the S4 names of its build type folders, but the TFSBuild.proj
            // inside is rewritten for S5.
            XElement properties = XDocument.Load(Path.Combine(data, "vc/Proj/Main/S5/TeamBuildTypes/Main.S4.BuildTasks.Tools/TFSBuild.proj")).Root.Element(ns + "PropertyGroup");
            Assert.Equal(@"Main\S5", properties.Element(ns + "BranchFolder").Value);
            Assert.Equal("$/Proj/Main/S5", properties.Element(ns + "BranchRoot").Value);
            Assert.Equal("true", properties.Element(ns + "ExecuteUpdateSetupTask").Value);
            Assert.Equal("Main.S5.BuildTargets.App", properties.Element(ns + "TargetsBuildToQueue").Value);
            // The source branch's own project file still points at S4, so only the copy is edited.
            Assert.Contains("<BranchRoot>$/Proj/Main/S4</BranchRoot>", File.ReadAllText(Path.Combine(data, "vc/Proj/Main/S4/TeamBuildTypes/Main.S4.BuildTasks.Tools/TFSBuild.proj")));

            XElement builds = User.Builds(data);
            XElement tasks = builds.Elements("definition").Single(d => d.Attribute("name").Value == "Main.S5.BuildTasks.Tools");
            XElement targets = builds.Elements("definition").Single(d => d.Attribute("name").Value == "Main.S5.BuildTargets.App");
            // The definition is named for S5, but its configuration folder keeps the S4 type
            // folder inside the S5 branch.
            Assert.Equal("$/Proj/Main/S5/TeamBuildTypes/Main.S4.BuildTargets.App", targets.Attribute("configurationFolder").Value);
            Assert.Equal("Agent1", targets.Attribute("agent").Value);
            Assert.Equal("Schedule", targets.Attribute("ciType").Value);
            // The drop location is the data folder in backslash form plus drops\Proj\Main.S5\App,
            // and the folder is also created.
            Assert.Equal(data.Replace('/', '\\') + @"\drops\Proj\Main.S5\App", targets.Attribute("dropLocation").Value);
            Assert.True(Directory.Exists(Path.Combine(data, "drops/Proj/Main.S5/App")));
            Assert.Equal("Monday, Wednesday, Friday|10800", string.Join(";", targets.Elements("schedule").Select(s => s.Attribute("days").Value + "|" + s.Attribute("startTime").Value)));
            Assert.Equal("All|10", string.Join(";", targets.Elements("retention").Select(r => r.Attribute("status").Value + "|" + r.Attribute("keep").Value)));
            // The new branch is mapped under $(SourceDir), while the shared TeamBuildTypes folder
            // is cloaked with no local path.
            Assert.Equal(new[] { "$/Proj/Main/S5|$(SourceDir)/Main/S5|Map", "$/Proj/Main/TeamBuildTypes||Cloak" },
                targets.Elements("mapping").Select(m => m.Attribute("server").Value + "|" + m.Attribute("local").Value + "|" + m.Attribute("type").Value));
            // Retention rules are sorted before comparing, so their order in build.xml does not
            // matter.
            Assert.Equal("Failed|5;Succeeded|3", string.Join(";", tasks.Elements("retention").Select(r => r.Attribute("status").Value + "|" + r.Attribute("keep").Value).OrderBy(r => r)));

            // The tasks definition is queued before the targets one, both on the agent picked in
            // the combo box.
            Assert.Equal(new[] { tasks.Attribute("id").Value + "|Agent1", targets.Attribute("id").Value + "|Agent1" },
                builds.Elements("queuedBuild").Select(q => q.Attribute("definition").Value + "|" + q.Attribute("agent").Value));
        }

        [Fact]
        public void ChangingTheTargetProjectResetsTheAgentToDefault()
        {
            string data = User.NewServer();
            User.Run("NewSprintSetup", "$/Proj/Main/S4", form =>
            {
                ComboBox projects = User.Find<ComboBox>(form, "cmbBoxTargetProject");
                User.Find<ComboBox>(form, "cmbBoxBuildAgents").SelectedItem = "Agent1";
                // 1 minus the index flips between indexes 0 and 1, so the second flip returns to
                // the first project, yet the agent picked above is still reset.
                projects.SelectedIndex = 1 - projects.SelectedIndex;
                projects.SelectedIndex = 1 - projects.SelectedIndex;
                TreeView tree = User.Find<TreeView>(form, "trViewSCExplorer");
                tree.Nodes[0].Expand();
                tree.SelectedNode = Child(tree.Nodes[0], "Main");
                User.Find<TextBox>(form, "txtSprintName").Text = "S5";
                User.Find<Button>(form, "btnCreateSprint").PerformClick();
            });

            // Both S5 definitions get Agent2, not the Agent1 chosen before the project changed.
            Assert.Equal(new[] { "Agent2", "Agent2" }, User.Builds(data).Elements("definition").Where(d => d.Attribute("name").Value.StartsWith("Main.S5.")).Select(d => d.Attribute("agent").Value));
        }

        [Fact]
        public void AFailedBranchStillRemovesTheTemporaryMapping()
        {
            string data = User.NewServer();
            // Branching the 360 root to S1 reports an exception, yet ReadMe.txt is copied and no
            // Project_360 folder remains in Personal.
            User user = User.Run("NewSprintSetup", "$/360/Main", form =>
            {
                TreeView tree = User.Find<TreeView>(form, "trViewSCExplorer");
                tree.SelectedNode = tree.Nodes[0];
                User.Find<TextBox>(form, "txtSprintName").Text = "S1";
                User.Find<Button>(form, "btnCreateSprint").PerformClick();
            });

            Assert.StartsWith("Expcetion occurred", Assert.Single(user.Messages));
            Assert.True(File.Exists(Path.Combine(data, "vc/360/S1/ReadMe.txt")));
            Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Project_360")));
        }

        [Fact]
        public void DialogShowsTheSourceProjectAndLazyTreeAndChecksTheInput()
        {
            User.NewServer();
            string targetProject = null, targetFolder = null;
            string[] expanded = null, collapsed = null;
            // Create is clicked three times: with no name, with S4 but no target folder, and with
            // Main selected where S4 already exists, giving the three messages in that order.
            User user = User.Run("NewSprintSetup", "$/Proj/Main/S4", form =>
            {
                targetProject = ((TeamProject)User.Find<ComboBox>(form, "cmbBoxTargetProject").SelectedItem).Name;
                TreeView tree = User.Find<TreeView>(form, "trViewSCExplorer");
                Button branch = User.Find<Button>(form, "btnCreateSprint");
                branch.PerformClick();
                User.Find<TextBox>(form, "txtSprintName").Text = "S4";
                branch.PerformClick();
                // Expanding Main lists S4 and TeamBuildTypes; collapsing the root then leaves Main
                // with no children.
                tree.Nodes[0].Expand();
                TreeNode main = Child(tree.Nodes[0], "Main");
                main.Expand();
                expanded = main.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                tree.SelectedNode = main;
                targetFolder = User.Find<Label>(form, "lblTargetFolder").Text;
                branch.PerformClick();
                tree.Nodes[0].Collapse();
                collapsed = main.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                // The test closes the form itself, so DialogLeftOpen stays false.
                form.Close();
            });

            Assert.Equal("Proj", targetProject);
            Assert.Equal(new[] { "S4", "TeamBuildTypes" }, expanded);
            Assert.Empty(collapsed);
            // The label joins the project path and node text with a backslash, giving $/Proj\Main.
            Assert.Equal(@"$/Proj\Main", targetFolder);
            Assert.Equal(new[] { "Please enter sprint name", "Please select target folder.", "Please change the sprint name or the target folder. This folder already exist." }, user.Messages);
        }
    }
}

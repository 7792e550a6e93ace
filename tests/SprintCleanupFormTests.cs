/*
 * Runs SprintCleanupAddin on the copied sample data and checks what the cleanup dialog removes and
 * queues. Clean sets the two check boxes and clicks the action button. The tests then read
 * build.xml, the drop folders and the version control folders of the copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Syrolia.TeamFoundation.Addins.Tests
{
    public class SprintCleanupFormTests
    {
        static User Clean(string serverPath, bool definitions, bool code)
        {
            return User.Run("SprintCleanupAddin", serverPath, form =>
            {
                User.Find<CheckBox>(form, "chkBldDefns").Checked = definitions;
                User.Find<CheckBox>(form, "chkCode").Checked = code;
                User.Find<Button>(form, "btnAction").PerformClick();
            });
        }

        [Fact]
        public void CleanRemovesTheBranchBuildsDropFolderAndCodeThenQueuesTheCleanupBuild()
        {
            string data = User.NewServer();
            XDocument build = XDocument.Load(Path.Combine(data, "build.xml"));
            // Adds an S40 definition, whose name starts with Main.S4 too, and queued, running and
            // finished builds for definitions 1, 2 and 4.
            build.Root.Add(
                new XElement("definition", new XAttribute("id", 4), new XAttribute("project", "Proj"), new XAttribute("name", "Main.S40.BuildTasks.Tools"), new XAttribute("enabled", true),
                    new XAttribute("configurationFolder", "$/Proj/Main/S40/TeamBuildTypes/Main.S40.BuildTasks.Tools"), new XAttribute("ciType", "None"), new XAttribute("quietPeriod", 0)),
                XElement.Parse("<queuedBuild id='1' definition='2' status='Queued' />"),
                XElement.Parse("<queuedBuild id='2' definition='2' status='Queued' />"),
                XElement.Parse("<queuedBuild id='3' definition='1' status='InProgress' build='1' />"),
                XElement.Parse("<queuedBuild id='4' definition='4' status='Queued' />"),
                XElement.Parse("<buildDetail id='1' definition='1' status='InProgress' />"),
                XElement.Parse("<buildDetail id='2' definition='2' status='Succeeded' />"));
            build.Save(Path.Combine(data, "build.xml"));
            // Creates an S4 drop folder so its removal can be checked while drops/Proj survives.
            Directory.CreateDirectory(Path.Combine(data, "drops/Proj/Main.S4/Tools"));

            User user = Clean("$/Proj/Main/S4", true, true);

            Assert.Equal(new[] { "Action performed successfully, this form will be closed now." }, user.Messages);
            Assert.False(user.DialogLeftOpen);
            XElement builds = User.Builds(data);
            // Definitions 1 and 2 of S4 are deleted, while 3 and the S40 definition 4 remain, so
            // the S40 definition is not mistaken for S4.
            Assert.Equal(new[] { "3", "4" }, builds.Elements("definition").Select(d => d.Attribute("id").Value));
            // Builds 1 and 2 of definition 2 become Canceled and in-progress build 3 becomes
            // Completed. Build 4 of S40 stays Queued, and the fifth entry is the new cleanup
            // build.
            Assert.Equal(new[] { "Canceled", "Canceled", "Completed", "Queued", "Queued" }, builds.Elements("queuedBuild").Select(q => q.Attribute("status").Value));
            Assert.Empty(builds.Elements("buildDetail"));
            XElement cleanup = builds.Elements("queuedBuild").Last();
            Assert.Equal("3", cleanup.Attribute("definition").Value);
            // The cleanup build gets the branch folder in backslash form and the deleted ids, 1
            // and 2, quoted.
            Assert.Equal(@"/p:prmBranchFolder=Main\S4;prmBuildDefinitionIdsToDelete=""1,2""", cleanup.Attribute("arguments").Value);
            Assert.False(Directory.Exists(Path.Combine(data, "drops/Proj/Main.S4")));
            Assert.True(Directory.Exists(Path.Combine(data, "drops/Proj")));
            Assert.False(Directory.Exists(Path.Combine(data, "vc/Proj/Main/S4")));
            Assert.True(Directory.Exists(Path.Combine(data, "vc/Proj/Main/TeamBuildTypes")));
            // The cleanup leaves no Project_360 folder in the user's Personal folder.
            Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Project_360")));
        }

        [Fact]
        public void CleanOfCodeAloneQueuesNothing()
        {
            // With definitions unticked, the S4 code is still deleted and one message shown, but
            // all three definitions stay and nothing is queued.
            string data = User.NewServer();
            User user = Clean("$/Proj/Main/S4", false, true);

            Assert.Single(user.Messages);
            Assert.False(Directory.Exists(Path.Combine(data, "vc/Proj/Main/S4")));
            Assert.Equal(3, User.Builds(data).Elements("definition").Count());
            Assert.Empty(User.Builds(data).Elements("queuedBuild"));
        }

        [Fact]
        public void CleanIsRefusedOnAProtectedMainFolder()
        {
            string data = User.NewServer();
            bool opened = false;
            // On $/360/Main the command refuses before any dialog opens, so onDialog never runs
            // and vc/360/Main stays.
            User user = User.Run("SprintCleanupAddin", "$/360/Main", form => opened = true);

            Assert.False(opened);
            Assert.Equal(new[] { "The cleanup addin is configured not to operate on this node." }, user.Messages);
            Assert.True(Directory.Exists(Path.Combine(data, "vc/360/Main")));
        }
    }
}

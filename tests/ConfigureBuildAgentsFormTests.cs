/*
 * Opens the build-agent dialog of RegisterBuildAgentsAddin through User and checks, in the copied
 * build.xml, which builds its Configure button queues.
 */
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Syrolia.TeamFoundation.Addins.Tests
{
    public class ConfigureBuildAgentsFormTests
    {
        [Fact]
        public void DeployQueuesBuildTasksThenBuildTargetsOnTheSelectedEnabledAgents()
        {
            string data = User.NewServer();
            string[] listed = null;
            User user = User.Run("RegisterBuildAgentsAddin", "$/Proj", form =>
            {
                ListBox agents = User.Find<ListBox>(form, "lstBoxAgentstoConfigure");
                listed = Enumerable.Range(0, agents.Items.Count).Select(i => agents.GetItemText(agents.Items[i])).ToArray();
                // Selects the first two listed agents, Agent1 and Agent2, before clicking
                // Configure.
                agents.SetSelected(0, true);
                agents.SetSelected(1, true);
                User.Find<Button>(form, "btnConfigure").PerformClick();
            });

            Assert.True(user.Handled);
            Assert.False(user.DialogLeftOpen);
            Assert.Empty(user.Messages);
            Assert.Equal(new[] { "Agent1", "Agent2" }, listed);
            XElement builds = User.Builds(data);
            // Definition 2 is Main.S4.BuildTasks.Tools, 1 is Main.S4.BuildTargets.App, listed first on the server.
            Assert.Equal(new[] { "2|Agent1|Queued", "1|Agent1|Queued" },
                builds.Elements("queuedBuild").Select(q => q.Attribute("definition").Value + "|" + q.Attribute("agent").Value + "|" + q.Attribute("status").Value));
            // Each queued build carries the same single MSBuild property argument.
            Assert.All(builds.Elements("queuedBuild"), q => Assert.Equal("/p:prmQueueSelfOnAllOtherBuildAgents=false", q.Attribute("arguments").Value));
        }

        [Fact]
        public void DeployWithNoAgentSelectedQueuesNothingAndCloses()
        {
            string data = User.NewServer();
            // With no agent selected, the click still closes the dialog, and build.xml gets no
            // queuedBuild element.
            User user = User.Run("RegisterBuildAgentsAddin", "$/Proj", form => User.Find<Button>(form, "btnConfigure").PerformClick());

            Assert.False(user.DialogLeftOpen);
            Assert.Empty(User.Builds(data).Elements("queuedBuild"));
        }
    }
}

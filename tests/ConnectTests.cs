/*
 * Tests the add-in's Connect class directly against VisualStudioHost. They check where UI setup
 * puts its controls and which commands QueryStatus enables for a given server and selection. They
 * also check how Exec answers an unknown command or a non-default option.
 */
using System;
using EnvDTE;
using VisualStudio;
using Xunit;

namespace Syrolia.TeamFoundation.Addins.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void UISetupPutsEachControlOnItsBarOnce()
        {
            // A null server path means nothing is selected and no team project is looked up.
            VisualStudioHost host = new VisualStudioHost("tfs01.example", null, User.AddInClass);
            Connect connect = User.Load(host);
            Array custom = new object[0];
            connect.OnConnection(host.DTE, Extensibility.ext_ConnectMode.ext_cm_UISetup, host.AddIn, ref custom);

            // The two sprint controls sit at positions 2 and 3 of Source Control Explorer. Deploy
            // Prerequisites is fifth, after the four built-in controls, and each caption appears
            // once.
            Assert.Equal(new[] { "Get Latest Version", "Branch for sprint", "Clean branch", "Check Out for Edit...", "Branch...", "Delete" }, host.Bars["Source Control Explorer"]);
            Assert.Equal(new[] { "Queue New Build...", "New Build Definition...", "Manage Build Agents...", "Manage Build Qualities...", "Deploy Prerequisites" }, host.Bars["Team Explorer - Builds"]);
        }

        /// <summary>
        /// Loads a fresh add-in on a fresh server copy and reports whether QueryStatus sets the
        /// Enabled flag. Status starts as Unsupported, so a command the add-in leaves untouched
        /// reads as disabled.
        /// </summary>
        static bool Enabled(string server, string serverPath, string command)
        {
            User.NewServer();
            Connect connect = User.Load(new VisualStudioHost(server, serverPath, User.AddInClass));
            vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
            object text = null;
            connect.QueryStatus(User.AddInClass + "." + command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
            return (status & vsCommandStatus.vsCommandStatusEnabled) != 0;
        }

        [Fact]
        public void DeployPrerequisitesIsEnabledOnlyOnTheSupportedServerWithAProject()
        {
            // Deploy Prerequisites needs both tfs01.example and a selected item that gives a team
            // project. The two sprint commands are enabled without either.
            Assert.True(Enabled("tfs01.example", "$/Proj", "RegisterBuildAgentsAddin"));
            Assert.False(Enabled("other.example", "$/Proj", "RegisterBuildAgentsAddin"));
            Assert.False(Enabled("tfs01.example", null, "RegisterBuildAgentsAddin"));
            Assert.True(Enabled("other.example", null, "NewSprintSetup"));
            Assert.True(Enabled("other.example", null, "SprintCleanupAddin"));
        }

        [Fact]
        public void ExecSaysSoOnAnUnknownCommandAndLeavesOtherOptionsUnhandled()
        {
            User.NewServer();
            // An unknown command shows one message naming it and leaves Handled false. Next,
            // NewSprintSetup with PromptUser shows nothing and is not handled.
            User user = User.Run("NoSuchCommand", "$/Proj/Main/S4", form => { });
            Assert.False(user.Handled);
            Assert.StartsWith("Command name does not match for execution: " + User.AddInClass + ".NoSuchCommand", Assert.Single(user.Messages));

            user = User.Run("NewSprintSetup", "$/Proj/Main/S4", form => { }, option: vsCommandExecOption.vsCommandExecOptionPromptUser);
            Assert.False(user.Handled);
            Assert.Empty(user.Messages);
        }
    }
}

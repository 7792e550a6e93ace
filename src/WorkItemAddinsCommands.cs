using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;

namespace Syrolia.TeamFoundation.Addins 
{
    #region Definition of every addin's constants

    /// <summary>
    /// Constants for the Deploy Prerequisites command, which opens ConfigureBuildAgentsForm from
    /// the Team Explorer builds menu.
    /// </summary>
    struct structRegisterBuildAgentsAddin
    {
        public static string strBarName = "Team Explorer - Builds";
        /// <summary>
        /// The short command name identifies the command in Visual Studio, so changing it registers
        /// a separate command.
        /// </summary>
        public static string strShortCommandName = "RegisterBuildAgentsAddin";
        public static string strCommandText = "Deploy Prerequisites";
        public static string strCommandTooltip = "Registers the prerequisites on the Build Agents";
    }

    struct structNewSprintSetup
    {
        public static string strBarName = "Source Control Explorer"; //Bar where menu is added
        public static string strShortCommandName = "NewSprintSetup"; //Used on commandbar and macros
        public static string strCommandText = "Branch for sprint"; //Used on commandbar
        public static string strCommandTooltip = "Set up a new sprint supporting Team build environment"; //This is the tooltip for the control
    }

    /// <summary>
    /// Constants for the Clean branch command, which opens SprintCleanupForm on a Source Control
    /// Explorer item.
    /// </summary>
    struct structSprintCleanup
    {
        public static string strBarName = "Source Control Explorer"; //Bar where menu is added
        public static string strShortCommandName = "SprintCleanupAddin"; //Used on commandbar and macros
        public static string strCommandText = "Clean branch"; //Used on commandbar
        public static string strCommandTooltip = "Perform complete cleanup of a sprint branch from tfs"; //This is the tooltip for the control
    }

    #endregion
}

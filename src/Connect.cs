using System;
using System.Collections.Generic;
using Extensibility;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Microsoft.TeamFoundation.Build.Client;

using System.Windows.Forms;
using System.Reflection;
using Microsoft.TeamFoundation.Common;
using System.Runtime.InteropServices;

namespace Syrolia.TeamFoundation.Addins
{
     /// <summary>The object for implementing an Add-in.</summary>
     /// <seealso class='IDTExtensibility2' />
     public partial class Connect : IDTExtensibility2, IDTCommandTarget
     {
          private VersionControlExplorerExt _sourceControlExplorer;
          private DTE2 _applicationObject;
          private AddIn _addInInstance;
          private string strSupportedTFSServerName = "tfs01.example";
          /// <summary>
          /// Server paths whose cleanup is refused. They are compared with List.Contains, so
          /// matching uses ordinal, case-sensitive string equality against the full path of the
          /// first selected item.
          /// </summary>
          private List<string> NodesCleanupNotAllowed = new List<string>() { "$/360/Main", "$/OH Test2/ProArcMain/Main" , "$/ProArc/Main"};
        

          private static string GetFullCommandName(string strShortName)
          {
               return "Syrolia.TeamFoundation.Addins.Connect." + strShortName;
          }

          /// <summary>
          /// EnvDTE collections are 1-based, so the loop runs from 1 through Count inclusive.
          /// </summary>
          private static bool CommandExists(Commands2 commands, string strFullCommandName)
          {
               for (int i = 1; i <= commands.Count; i++)
                    if (String.Compare(strFullCommandName, commands.Item(i, 0).Name, StringComparison.OrdinalIgnoreCase) == 0)
                         return true;
               return false;
          }

          /// <summary>
          /// Caption comparison is exact and case-sensitive, unlike the command-name check in
          /// CommandExists.
          /// </summary>
          private static bool ControlExists(CommandBar bar, string strCommandText)
          {
               for (int i = 1; i <= bar.Controls.Count; i++)
                    if (bar.Controls[i].Caption.Equals(strCommandText))
                         return true;
               return false;
          }

          /// <summary>
          /// Finds the command by its full name or adds it, then puts its control on the named
          /// command bar at the given position unless the bar already holds a control with that
          /// caption.
          /// </summary>
          private void AddCommand(string strBarName, string strShortCommandName, string strCommandText, string strCommandTooltip, int iPosition)
          {
               Commands2 commands = (Commands2)_applicationObject.Commands;
               string strFullCommandName = GetFullCommandName(strShortCommandName);
               Command command;
               if (CommandExists(commands, strFullCommandName))
                    command = commands.Item(strFullCommandName, 0);
               else
               {
                    object[] contextGUIDS = new object[] { };
                    command = commands.AddNamedCommand2(_addInInstance, strShortCommandName, strCommandText, strCommandTooltip, true, 59, ref contextGUIDS,
                         (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled,
                         (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
               }

               CommandBar bar = ((CommandBars)_applicationObject.CommandBars)[strBarName];
               if (!ControlExists(bar, strCommandText))
                    command.AddControl(bar, iPosition);
          }

          /// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
          public Connect()
          { }

          /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
          /// <param term='application'>Root object of the host application.</param>
          /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
          /// <param term='addInInst'>Object representing this Add-in.</param>
          /// <seealso class='IDTExtensibility2' />
          public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
          {
               _applicationObject = (DTE2)application;
               _addInInstance = (AddIn)addInInst;

               // Commands and menu controls are created only during UI setup, so they are not
               // added again on every load.
               if (connectMode == ext_ConnectMode.ext_cm_UISetup)
               {
                    try
                {
                        // The last argument is the position of each control within its command
                        // bar.
                        AddCommand(structNewSprintSetup.strBarName, structNewSprintSetup.strShortCommandName, structNewSprintSetup.strCommandText, structNewSprintSetup.strCommandTooltip, 2);
                        AddCommand(structRegisterBuildAgentsAddin.strBarName, structRegisterBuildAgentsAddin.strShortCommandName, structRegisterBuildAgentsAddin.strCommandText, structRegisterBuildAgentsAddin.strCommandTooltip, 5);
                        AddCommand(structSprintCleanup.strBarName, structSprintCleanup.strShortCommandName, structSprintCleanup.strCommandText, structSprintCleanup.strCommandTooltip, 3);
                    }
                    catch (ArgumentException ex)
                    {
                        MessageBox.Show("Exception Caught while adding commands - " + ex);
                    }
               }
          }
          
          /// <summary>
          /// Reads the server name and project name from Team Explorer and returns true only when
          /// Team Explorer has a hierarchy, a project context and a current selection, and the
          /// server is the supported one. Failing to get the service or the root node name throws
          /// instead of returning false. buildTypeName is never assigned a value other than null.
          /// </summary>
          private bool QueryTFSInformation(out string serverName, out string projectName , out string buildTypeName)
          {
              serverName = null;
              projectName = null;
              buildTypeName = null;

              // The DTE object also implements the OLE service provider interface, which lets the
              // Team Explorer service be requested by its interface GUID.
              var serviceProvider = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)_applicationObject;

              Guid guidTeamExplorer = typeof(IVsTeamExplorer).GUID;
              IntPtr ptrTeamExplorer;
              int hr = serviceProvider.QueryService(
                  ref guidTeamExplorer,
                  ref guidTeamExplorer,
                  out ptrTeamExplorer);

              // A non-zero HRESULT means the service was not obtained, and ptrTeamExplorer cannot
              // be used in that case.
              if (hr != VSConstants.S_OK)
                  throw new ApplicationException
                      ("Failed to get Team Explorer service");

              var teamExplorer = (Microsoft.TeamFoundation.Common.IVsTeamExplorer)
                  Marshal.GetObjectForIUnknown(ptrTeamExplorer);
              Marshal.Release(ptrTeamExplorer);

              // With no hierarchy loaded there is no server node to read, so the command is
              // treated as unavailable rather than as an error.
              if (teamExplorer.TeamExplorerUIHierarchy == null)
                  return false;

              // get the stuff we need from the TreeNodeHierarchy
              object result;
              hr = teamExplorer.TeamExplorerUIHierarchy.GetProperty(
                  (uint)VSConstants.VSITEMID.Root,
                  (int)__VSHPROPID.VSHPROPID_Name,
                  out result);
              if (hr != VSConstants.S_OK)
                  throw new ApplicationException
                      ("Failed to get TFS server node name");
              // The name of the root node of the Team Explorer tree is taken as the server name.
              serverName = result as string;

              // get the stuff we need from Team Explorer
              var projectContext = teamExplorer.GetProjectContext();
              if (projectContext.ProjectName == null)
                  return false;
              projectName = projectContext.ProjectName;

              IVsMultiItemSelect selectionService;
              uint itemid;
              IntPtr ptrSelectionContainer;
              hr = teamExplorer.TeamExplorerWindow.GetCurrentSelection(
                  out ptrSelectionContainer, out itemid, out selectionService);
              if (ptrSelectionContainer != IntPtr.Zero)
                  Marshal.Release(ptrSelectionContainer);
              if (hr != VSConstants.S_OK)
                  return false;

              // check we have the data we expected
              if (!serverName.Equals(strSupportedTFSServerName, StringComparison.OrdinalIgnoreCase))
              {
                  return false;
              }

              return true;
          }

          /// <summary>
          /// Answers only when no status text is wanted. Other requests leave status unchanged.
          /// </summary>
          public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
          {
              if (neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
              {
                  // Only this command is enabled conditionally, and it costs a Team Explorer query
                  // on every status poll. The other two commands are always enabled here, and
                  // their server and folder checks are deferred until Exec.
                  if (commandName == GetFullCommandName(structRegisterBuildAgentsAddin.strShortCommandName))
                  {
                      status = vsCommandStatus.vsCommandStatusSupported;
                      string tfsServerName = string.Empty;
                      string projectName = string.Empty;
                      string strBuildType = string.Empty;
                      bool bResult = QueryTFSInformation(out tfsServerName, out projectName, out strBuildType);
                      if (bResult == true)
                      {
                          status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
                      }
                  }
                  else if (commandName.Equals(GetFullCommandName(structNewSprintSetup.strShortCommandName)))
                  {
                      status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
                  }
                  else if (commandName.Equals(GetFullCommandName(structSprintCleanup.strShortCommandName)))
                  {
                      status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
                  }
              }
          }
          
          /// <summary>
          /// Resolves the Source Control Explorer on first use and caches it for the life of the
          /// add-in. If the version control object cannot be obtained, the as-cast yields null and
          /// reading Explorer throws.
          /// </summary>
          private VersionControlExplorerExt SourceControlExplorer
          {
              get
              {
                  if (null == _sourceControlExplorer)
                  {
                      VersionControlExt sourceControl = _applicationObject.GetObject("Microsoft.VisualStudio.TeamFoundation.VersionControl.VersionControlExt") as VersionControlExt;
                      _sourceControlExplorer = sourceControl.Explorer;
                  }

                  return _sourceControlExplorer;
              }
          }

          /// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
          /// <param term='commandName'>The name of the command to execute.</param>
          /// <param term='executeOption'>Describes how the command should be run.</param>
          /// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
          /// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
          /// <param term='handled'>Informs the caller if the command was handled or not.</param>
          /// <seealso class='Exec' />
          public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
          {
              handled = false;
              // Only default execution is handled. Other options leave handled false, so the host
              // can route the command elsewhere.
              if (executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
              {
                  if (commandName.Equals(GetFullCommandName(structRegisterBuildAgentsAddin.strShortCommandName)))
                  {
                      WorkOnConfigureBuildAgentAddin();
                      handled = true;
                  }
                  else if (commandName.Equals(GetFullCommandName(structNewSprintSetup.strShortCommandName)))
                  {
                      WorkOnSprintSetupAddin();
                      handled = true;
                  }
                  else if (commandName.Equals(GetFullCommandName(structSprintCleanup.strShortCommandName)))
                  {
                      WorkOnSprintCleanupAddin();
                      handled = true;
                  }
                  else
                      MessageBox.Show("Command name does not match for execution: " + commandName + ", and OurName: " + GetFullCommandName(structNewSprintSetup.strShortCommandName));
              }
          }

          private List<string> CleanupNotAllowedNodes
          {
              get
              {
                  return NodesCleanupNotAllowed;
              }
          }

          #region Add-in OnClick Impolementations
          private void WorkOnConfigureBuildAgentAddin()
          {
              string tfsServerName = string.Empty;
              string projectName = string.Empty;
              string strBuildType = string.Empty;

              bool bResult = QueryTFSInformation(out tfsServerName, out projectName, out strBuildType);
              if (bResult == true)
              {
                  ConfigureBuildAgentsForm formConfigBuildAgents = new ConfigureBuildAgentsForm(tfsServerName, projectName);
                  formConfigBuildAgents.ShowDialog();
              }
          }

          private void WorkOnSprintSetupAddin()
          {
              if (IsOkToSupportSourceControlExplorerAddins())
              {
                  SprintSetupForm formSprintSetup = new SprintSetupForm(SourceControlExplorer);
                  formSprintSetup.ShowDialog();
              }
          }
          
          private void WorkOnSprintCleanupAddin()
          {
              if (IsOkToSupportSourceControlExplorerAddins())
              {
                  // Only the first selected item is checked against the protected list, and the
                  // match is exact and case-sensitive, so a differently cased path or a subfolder
                  // of a protected Main folder is not refused by this check.
                  // IsOkToSupportSourceControlExplorerAddins has already ensured at least one item
                  // is selected, so index 0 exists.
                  if (CleanupNotAllowedNodes.Contains(SourceControlExplorer.SelectedItems[0].SourceServerPath))
                      MessageBox.Show("The cleanup addin is configured not to operate on this node.");
                  else
                  {
                      SprintCleanupForm formSprintCleanup = new SprintCleanupForm(SourceControlExplorer);
                      formSprintCleanup.ShowDialog();
                  }
              }
          }

          /// <summary>
          /// Requires a folder to be selected and the workspace server to be the supported one. The
          /// team project name is looked up but plays no part in the decision.
          /// </summary>
          private bool IsOkToSupportSourceControlExplorerAddins()
          {
              bool bRetVal = false;
              // only execute command when folder is selected
              if (IsFolderSelectedInSourceControlExplorer)
              {
                  // get currently selected tfs server name and team project name
                  string currentTFSServerName = SourceControlExplorer.Workspace.VersionControlServer.TeamFoundationServer.Name;
                  string currentTeamProjectName = SourceControlExplorer.Workspace.VersionControlServer.GetTeamProjectForServerPath(SourceControlExplorer.SelectedItems[0].SourceServerPath).Name;

                  // only allow add-ins to work in the context of the selected tfs server name and team project name
                  if (IsSupportedTFSServerAndTeamProject(currentTFSServerName, currentTeamProjectName))
                  {
                      bRetVal = true;
                  }
              }

              return bRetVal;
          }

          private bool IsSupportedTFSServerAndTeamProject(string tfsServerName, string teamProjectName)
          {
              // teamProjectName is not used. Only the server name decides support, compared
              // ignoring case.
              return tfsServerName.Equals(strSupportedTFSServerName, StringComparison.OrdinalIgnoreCase);
          }

          private bool IsFolderSelectedInSourceControlExplorer
          {
              get
              {
                  // The order of the checks matters: the null test and the length test must both
                  // pass before index 0 is read.
                  return (null != SourceControlExplorer && SourceControlExplorer.SelectedItems.Length > 0 && SourceControlExplorer.SelectedItems[0].IsFolder);
              }
          }
          #endregion Add-in OnClick Impolementations

          /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
          /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
          /// <param term='custom'>Array of parameters that are host application specific.</param>
          /// <seealso class='IDTExtensibility2' />
          public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
          {
          }

          /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
          /// <param term='custom'>Array of parameters that are host application specific.</param>
          /// <seealso class='IDTExtensibility2' />		
          public void OnAddInsUpdate(ref Array custom)
          {
          }

          /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
          /// <param term='custom'>Array of parameters that are host application specific.</param>
          /// <seealso class='IDTExtensibility2' />
          public void OnStartupComplete(ref Array custom)
          {
          }

          /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
          /// <param term='custom'>Array of parameters that are host application specific.</param>
          /// <seealso class='IDTExtensibility2' />
          public void OnBeginShutdown(ref Array custom)
          {
          }
     }
}

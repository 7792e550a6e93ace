/*
 * Lets the user pick build agents of one team project and queues selected build definitions on
 * each picked agent. The server and project names come in through the constructor, and the Load
 * handler connects, fetches the project's agents and binds them to a multi-select list. The Deploy
 * click collects the selected agents and gathers definitions whose names contain ".BuildTasks.",
 * then those containing ".BuildTargets.". It then queues each gathered definition once per
 * selected agent whose status is Enabled. The form closes after that click whether queuing
 * succeeded or an error message was shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Syrolia.TeamFoundation.Addins
{
    public class ConfigureBuildAgentsForm : Form
    {
        /// <summary>
        /// Assigned in LoadConfigureBuildAgentsForm; the definition query and queuing use
        /// buildServer, so they depend on the Load event having run first.
        /// </summary>
        TeamFoundationServer tfsServer = null;
        IBuildServer buildServer = null;
        string TeamFoundationServerName = string.Empty;
        string TeamProjectName = string.Empty;

        /// <summary>
        /// The names are only stored here; the server connection happens later, in the Load
        /// handler.
        /// </summary>
        public ConfigureBuildAgentsForm(string tfsServerName, string teamProjectName)
        {
            TeamFoundationServerName = tfsServerName;
            TeamProjectName = teamProjectName;
            InitializeComponent();
        }

        void ConfigureBuildAgentsForm_Load(object sender, EventArgs e)
        {
            LoadConfigureBuildAgentsForm();
        }

        void LoadConfigureBuildAgentsForm()
        {
            tfsServer = TeamFoundationServerFactory.GetServer(TeamFoundationServerName);
            buildServer = tfsServer.GetService(typeof(IBuildServer)) as IBuildServer;
            var agents = buildServer.QueryBuildAgents(TeamProjectName);
            // Each list item is the IBuildAgent object itself, shown by its Name, so
            // ConfigureBuildAgents can cast SelectedItems back to agents.
            lstBoxAgentstoConfigure.DataSource = agents;
            lstBoxAgentstoConfigure.DisplayMember = "Name";
        }

        private bool NoBuildAgentsSelected()
        {
            return (lstBoxAgentstoConfigure.SelectedItems.Count <= 0);
        }

        void btnConfigure_Click(object sender, EventArgs e)
        {
            try
            {
                ConfigureBuildAgents();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception occurred while performing operation - " + ex.Message);
            }
            finally
            {
                // Runs after success, after the error message, and also when nothing was selected
                // and ConfigureBuildAgents returned early.
                Close();
            }
        }

        void ConfigureBuildAgents()
        {
            // With no selection nothing is queued, but the click handler still closes the form.
            if(NoBuildAgentsSelected())
                return;

            IBuildAgent[] specifiedBuildAgents = new IBuildAgent[lstBoxAgentstoConfigure.SelectedItems.Count];
            for (int loopIndex = 0; loopIndex < specifiedBuildAgents.Length; loopIndex++)
            {
                // The "as" cast gives null for any item that is not an IBuildAgent.
                specifiedBuildAgents[loopIndex] = lstBoxAgentstoConfigure.SelectedItems[loopIndex] as IBuildAgent;
            }

            List<IBuildDefinition> BuildDefinitionsToQueue = new List<IBuildDefinition>();
            // The list order set here is the order in which definitions are queued on each agent.
            IdentifyBuildDefinitionToQueue(BuildDefinitionsToQueue);
            QueueSelectedBuildDefnsOnSelectedBuildAgents(BuildDefinitionsToQueue, specifiedBuildAgents);
        }

        void IdentifyBuildDefinitionToQueue(List<IBuildDefinition> buildDefinitionsToQueue)
        {
            var buildDefinitions = buildServer.QueryBuildDefinitions(TeamProjectName);

            // Two separate passes put every BuildTasks definition before every BuildTargets one:
            // names "A.BuildTargets.x" and "B.BuildTasks.y" give the list [B..., A...]. A name
            // containing both markers is added twice.
            foreach (IBuildDefinition buildDefinition in buildDefinitions)
            {
                if (IsBuildTasksDefinition(buildDefinition))
                {
                    buildDefinitionsToQueue.Add(buildDefinition);
                }
            }
            
            foreach (IBuildDefinition buildDefinition in buildDefinitions)
            {
                if (IsBuildTargetsDefinition(buildDefinition))
                {
                    buildDefinitionsToQueue.Add(buildDefinition);
                }
            }
        }

        void QueueSelectedBuildDefnsOnSelectedBuildAgents(List<IBuildDefinition> BuildDefinitionsToQueue, IBuildAgent[] specifiedBuildAgents)
        {
            foreach (IBuildDefinition buildDefinition in BuildDefinitionsToQueue)
            {
                QueueBuildDefinitionOnSpecifiedBuildAgents(buildDefinition, specifiedBuildAgents);
            }
        }

        static bool IsBuildTargetsDefinition(IBuildDefinition buildDefinition)
        {
            // Case-sensitive substring test with a dot on both sides, so a name ending in
            // ".BuildTargets" without a trailing dot does not match.
            return buildDefinition.Name.Contains(".BuildTargets.");
        }

        static bool IsBuildTasksDefinition(IBuildDefinition buildDefinition)
        {
            return buildDefinition.Name.Contains(".BuildTasks.");
        }

        void QueueBuildDefinitionOnSpecifiedBuildAgents(IBuildDefinition buildDefinition, IBuildAgent[] specifiedBuildAgents)
        {
            // One request object is reused for all agents; only its BuildAgent changes before each
            // QueueBuild call.
            IBuildRequest buildRequest = buildDefinition.CreateBuildRequest();
            // Every queued build receives the MSBuild property prmQueueSelfOnAllOtherBuildAgents
            // set to false.
            buildRequest.CommandLineArguments = "/p:prmQueueSelfOnAllOtherBuildAgents=false";
            foreach (IBuildAgent agentToRegister in specifiedBuildAgents)
            {
                // Agents in any other status are skipped without a message.
                if (agentToRegister.Status == AgentStatus.Enabled)
                {
                    buildRequest.BuildAgent = agentToRegister;
                    buildServer.QueueBuild(buildRequest);
                    // Reloads the agent's properties from the server after a build was queued on
                    // it.
                    agentToRegister.Refresh();
                }
            }
        }

        void button1_Click(object sender, EventArgs e)
        {
            Close();
        }        

        #region OtherStuff
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so it stays null here and the check
            // keeps Dispose from calling into it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnConfigure = new System.Windows.Forms.Button();
            this.lstBoxAgentstoConfigure = new System.Windows.Forms.ListBox();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnConfigure
            // 
            this.btnConfigure.Location = new System.Drawing.Point(241, 216);
            this.btnConfigure.Name = "btnConfigure";
            this.btnConfigure.Size = new System.Drawing.Size(75, 23);
            this.btnConfigure.TabIndex = 5;
            this.btnConfigure.Text = "Deploy";
            this.btnConfigure.UseVisualStyleBackColor = true;
            this.btnConfigure.Click += new System.EventHandler(this.btnConfigure_Click);
            // 
            // lstBoxAgentstoConfigure
            // 
            this.lstBoxAgentstoConfigure.FormattingEnabled = true;
            this.lstBoxAgentstoConfigure.Location = new System.Drawing.Point(12, 12);
            this.lstBoxAgentstoConfigure.Name = "lstBoxAgentstoConfigure";
            this.lstBoxAgentstoConfigure.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
            this.lstBoxAgentstoConfigure.Size = new System.Drawing.Size(441, 186);
            this.lstBoxAgentstoConfigure.TabIndex = 3;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(151, 216);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 6;
            this.button1.Text = "Cancel";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // ConfigureBuildAgentsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(472, 251);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.btnConfigure);
            this.Controls.Add(this.lstBoxAgentstoConfigure);
            this.Name = "ConfigureBuildAgentsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Deploy Prerequisites to";
            this.Load += new System.EventHandler(this.ConfigureBuildAgentsForm_Load);
            this.ResumeLayout(false);
        }
        
        Button btnConfigure;
        ListBox lstBoxAgentstoConfigure;
        Button button1;
        System.ComponentModel.IContainer components = null;

        #endregion

    }
}

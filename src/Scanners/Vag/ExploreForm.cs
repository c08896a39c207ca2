/*
 * Runs a step-by-step probe of a connected VAG control unit, showing progress in a text log and
 * building an XML control-unit entry and configuration that can be saved. The Explore button calls
 * ExploreStart, which creates the XML skeleton, then starts idleTimer. Each tick runs one step of
 * the current Action (descriptions, groups, zones, actuators, adaptions, memory) until its Explore
 * method returns false. The actuator step instead waits for the button between actuators. When the
 * work ends or is canceled, ExploreFinish writes the function list, the Finished event fires, and
 * Save can merge the result into an XML configuration file or write the log as RTF or text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using Capabilities = MonoScan.MonoComm.Vag.Iso.Capabilities;
using MeasurementMode = MonoScan.MonoComm.Vag.MeasurementMode;
using Status = MonoScan.MonoComm.Status;
using TestActuatorOption = MonoScan.MonoComm.Vag.Iso.TestActuatorOption;
using Zone = MonoScan.MonoComm.Vag.Zone;

namespace MonoScan.Scanners.Vag
{
    /// <summary>
    /// Child window for one control unit whose Code attribute comes from the XmlNode passed in. All
    /// exploration state lives in the fields below and is only touched from UI events, so the timer
    /// ticks and button clicks take turns.
    /// </summary>
    public class ExploreForm : ChildForm
    {
        /// <summary>
        /// Exploration stages in the order idleTimer_Tick walks them; Finish is the last value and
        /// triggers ExploreFinish on the next tick.
        /// </summary>
        private enum Action
        {
            Descriptions,
            Groups,
            Zones,
            Actuators,
            Adaptions,
            Memory,
            Finish
        }


        private IContainer components;
        private ProgressBar progressBar;
        private ToolPanel toolPanel;
        private Label actionLabel;
        private CheckBox descriptionsCheckBox;
        private CheckBox groupsCheckBox;
        private CheckBox zonesCheckBox;
        private CheckBox actuatorsCheckBox;
        private CheckBox adaptionsCheckBox;
        private CheckBox memoryCheckBox;
        private Button exploreButton;
        private RichTextBox richTextBox;
        /// <summary>
        /// Drives exploration: each Tick runs exactly one probe step, so the UI stays responsive
        /// between requests to the control unit.
        /// </summary>
        private IdleTimer idleTimer;
        /// <summary>
        /// Disabled, always-checked button-look check box 2 pixels high, drawn as a separator line
        /// in the tool panel.
        /// </summary>
        private CheckBox checkBox;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem wrapMenuItem;
        private ToolStripSeparator menuItem2;
        private ToolStripMenuItem copyMenuItem;
        private ToolStripMenuItem selectAllMenuItem;
        private ToolStripMenuItem saveAsMenuItem;
        private ToolStripSeparator menuItem1;
        private ToolStripMenuItem saveMenuItem;
        private MenuStrip mainMenu;
        private ToolStripMenuItem exploreMenuItem;
        private ToolStripMenuItem exploreCopyMenuItem;
        private ToolStripMenuItem exploreSelectAllMenuItem;
        private ToolStripSeparator menuItem4;
        private ToolStripMenuItem exploreSaveAsMenuItem;
        private ToolStripMenuItem exploreSaveMenuItem;
        private ToolStripMenuItem exploreWrapMenuItem;
        private ToolStripSeparator menuItem3;

        /// <summary>
        /// Backing delegate for the Finished event; invoked at most once per form because every
        /// raise first sets finished to true.
        /// </summary>
        private EventHandler finishedEventHandler;

        //ExploreForm
        private Scanner scanner;

        //ExploreForm
        private XmlNode xmlNode;

        //ExploreFinish
        private bool finished;

        //MenuItem Explore
        private bool started;
        //ExploreForm, Dispose
        private int statusMessageId;

        //MenuItem Explore, idleTimer
        private Action action;

        //ExploreStart
        private XmlDocument xmlDocument;
        /// <summary>
        /// Created in ExploreStart as children of xmlDocument; Save appends controlUnitXmlNode and
        /// configurationXmlNode into the loaded or newly created file tree.
        /// </summary>
        private XmlNode controlUnitXmlNode;
        private XmlNode configurationXmlNode;
        /// <summary>
        /// Target for the Function entries that ExploreFinish writes once exploration ends or is
        /// canceled.
        /// </summary>
        private XmlNode functionsXmlNode;

        //Execute
        private MonoComm.Vag.Iso.Capabilities capabilities;

        //ExploreDescriptions
        private XmlNode descriptionsXmlNode;

        //ExploreGroups, ExploreFinish
        private byte groupCode;
        /// <summary>
        /// -1 means the groups step never ran; ExploreFinish treats -1 as unknown and keeps the
        /// related function, while 0 after a run drops it.
        /// </summary>
        private int groupCount;
        private XmlNode groupsXmlNode;

        //ExploreZones, ExploreFinish
        private byte zoneCode;
        /// <summary>
        /// Same -1 convention as groupCount, for zones.
        /// </summary>
        private int zoneCount;
        private XmlNode zonesXmlNode;

        //ExploreActuators, ExploreFinish
        private ushort actuatorCode;
        /// <summary>
        /// Same -1 convention, for actuators; also decides whether a leading blank line is printed
        /// before the first actuator.
        /// </summary>
        private int actuatorCount;
        private XmlNode actuatorsXmlNode;

        //ExploreAdaptions, ExploreFinish
        private byte adaptionCode;
        /// <summary>
        /// Same -1 convention, for adaptions.
        /// </summary>
        private int adaptionCount;
        private XmlNode adaptionsXmlNode;

        //ExploreMemory, ExploreFinish
        private int memoryCount;
        /// <summary>
        /// Set by ExploreMemory to say which memory kinds answered; ExploreFinish reads them only
        /// when memoryCount is not -1.
        /// </summary>
        private bool ramMemory;
        private bool epromMemory;
        private bool eepromMemory;


        /// <summary>
        /// With a non-null scanner, stores the scanner and control-unit node and fixes the minimum
        /// size. With a null scanner only the controls are built, and no other field is set.
        /// </summary>
        public ExploreForm(Scanner scanner, XmlNode xmlNode)
        {
            if (scanner != null)
            {
                this.scanner = scanner;
                this.xmlNode = xmlNode;

                InitializeComponent();

                //Adjust Form.MinimumSize
                Size clientSize = new Size(20 + exploreButton.Width +
                    2 * Math.Max(descriptionsCheckBox.Right, Math.Max(groupsCheckBox.Right, Math.Max(zonesCheckBox.Right,
                    Math.Max(ClientRectangle.Width - actuatorsCheckBox.Left, Math.Max(ClientRectangle.Width - adaptionsCheckBox.Left,
                    ClientRectangle.Width - memoryCheckBox.Left))))), richTextBox.Top);
                MinimumSize = SizeFromClientSize(clientSize);

                //Finish
                finished = false;

                //Explore
                started = false;
            }
            else
                InitializeComponent();
        }


        /// <summary>
        /// Builds the tool panel, the read-only log box, the context menu and a hidden main menu
        /// whose Explore item merges into the parent's menu at index 2; both menus share the same
        /// click handlers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            toolPanel = new ToolPanel();
            actionLabel = new Label();
            exploreButton = new Button();
            zonesCheckBox = new CheckBox();
            groupsCheckBox = new CheckBox();
            memoryCheckBox = new CheckBox();
            adaptionsCheckBox = new CheckBox();
            actuatorsCheckBox = new CheckBox();
            descriptionsCheckBox = new CheckBox();
            progressBar = new ProgressBar();
            checkBox = new CheckBox();
            richTextBox = new RichTextBox();
            contextMenu = new ContextMenuStrip(components);
            wrapMenuItem = new ToolStripMenuItem();
            menuItem2 = new ToolStripSeparator();
            copyMenuItem = new ToolStripMenuItem();
            selectAllMenuItem = new ToolStripMenuItem();
            menuItem1 = new ToolStripSeparator();
            saveAsMenuItem = new ToolStripMenuItem();
            saveMenuItem = new ToolStripMenuItem();
            idleTimer = new IdleTimer(components);
            mainMenu = new MenuStrip();
            exploreMenuItem = new ToolStripMenuItem();
            exploreWrapMenuItem = new ToolStripMenuItem();
            menuItem3 = new ToolStripSeparator();
            exploreCopyMenuItem = new ToolStripMenuItem();
            exploreSelectAllMenuItem = new ToolStripMenuItem();
            menuItem4 = new ToolStripSeparator();
            exploreSaveAsMenuItem = new ToolStripMenuItem();
            exploreSaveMenuItem = new ToolStripMenuItem();
            toolPanel.SuspendLayout();
            contextMenu.SuspendLayout();
            mainMenu.SuspendLayout();
            SuspendLayout();
            // 
            // ToolPanel
            // 
            toolPanel.Controls.Add(actionLabel);
            toolPanel.Controls.Add(exploreButton);
            toolPanel.Controls.Add(zonesCheckBox);
            toolPanel.Controls.Add(groupsCheckBox);
            toolPanel.Controls.Add(memoryCheckBox);
            toolPanel.Controls.Add(adaptionsCheckBox);
            toolPanel.Controls.Add(actuatorsCheckBox);
            toolPanel.Controls.Add(descriptionsCheckBox);
            toolPanel.Controls.Add(progressBar);
            toolPanel.Controls.Add(checkBox);
            toolPanel.Dock = DockStyle.Top;
            toolPanel.Location = new Point(0, 0);
            toolPanel.Name = "toolPanel";
            toolPanel.Size = new Size(592, 127);
            toolPanel.TabIndex = 0;
            // 
            // ActionLabel
            // 
            actionLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            actionLabel.Location = new Point(2, 30);
            actionLabel.Name = "actionLabel";
            actionLabel.Size = new Size(587, 14); // Mono draws no line of this font in 13 pixels
            actionLabel.TabIndex = 1;
            // 
            // ExploreButton
            // 
            exploreButton.Anchor = (AnchorStyles.Top);
            exploreButton.Location = new Point(254, 79);
            exploreButton.Name = "exploreButton";
            exploreButton.Size = new Size(85, 23);
            exploreButton.TabIndex = 3;
            exploreButton.Text = "Explore";
            exploreButton.UseVisualStyleBackColor = true;
            exploreButton.Click += new EventHandler(exploreButton_Click);
            // 
            // ZonesCheckBox
            // 
            zonesCheckBox.AutoSize = true;
            zonesCheckBox.Location = new Point(5, 103);
            zonesCheckBox.Name = "zonesCheckBox";
            zonesCheckBox.Size = new Size(219, 17);
            zonesCheckBox.TabIndex = 6;
            zonesCheckBox.Text = "Explore Control Unit Measurement Zones";
            zonesCheckBox.UseVisualStyleBackColor = true;
            // 
            // GroupsCheckBox
            // 
            groupsCheckBox.AutoSize = true;
            groupsCheckBox.Location = new Point(5, 80);
            groupsCheckBox.Name = "groupsCheckBox";
            groupsCheckBox.Size = new Size(223, 17);
            groupsCheckBox.TabIndex = 5;
            groupsCheckBox.Text = "Explore Control Unit Measurement Groups";
            groupsCheckBox.UseVisualStyleBackColor = true;
            // 
            // MemoryCheckBox
            // 
            memoryCheckBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            memoryCheckBox.AutoSize = true;
            memoryCheckBox.Location = new Point(429, 103);
            memoryCheckBox.Name = "memoryCheckBox";
            memoryCheckBox.RightToLeft = RightToLeft.Yes;
            memoryCheckBox.Size = new Size(159, 17);
            memoryCheckBox.TabIndex = 9;
            memoryCheckBox.Text = "Explore Control Unit Memory";
            memoryCheckBox.UseVisualStyleBackColor = true;
            // 
            // AdaptionsCheckBox
            // 
            adaptionsCheckBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            adaptionsCheckBox.AutoSize = true;
            adaptionsCheckBox.Location = new Point(419, 80);
            adaptionsCheckBox.Name = "adaptionsCheckBox";
            adaptionsCheckBox.RightToLeft = RightToLeft.Yes;
            adaptionsCheckBox.Size = new Size(169, 17);
            adaptionsCheckBox.TabIndex = 8;
            adaptionsCheckBox.Text = "Explore Control Unit Adaptions";
            adaptionsCheckBox.UseVisualStyleBackColor = true;
            // 
            // ActuatorsCheckBox
            // 
            actuatorsCheckBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            actuatorsCheckBox.AutoSize = true;
            actuatorsCheckBox.Location = new Point(421, 57);
            actuatorsCheckBox.Name = "actuatorsCheckBox";
            actuatorsCheckBox.RightToLeft = RightToLeft.Yes;
            actuatorsCheckBox.Size = new Size(167, 17);
            actuatorsCheckBox.TabIndex = 7;
            actuatorsCheckBox.Text = "Explore Control Unit Actuators";
            actuatorsCheckBox.UseVisualStyleBackColor = true;
            // 
            // DescriptionsCheckBox
            // 
            descriptionsCheckBox.AutoSize = true;
            descriptionsCheckBox.Location = new Point(5, 57);
            descriptionsCheckBox.Name = "descriptionsCheckBox";
            descriptionsCheckBox.Size = new Size(180, 17);
            descriptionsCheckBox.TabIndex = 4;
            descriptionsCheckBox.Text = "Explore Control Unit Descriptions";
            descriptionsCheckBox.UseVisualStyleBackColor = true;
            // 
            // ProgressBar
            // 
            progressBar.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            progressBar.ForeColor = Color.RoyalBlue;
            progressBar.Location = new Point(5, 6);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(583, 19);
            progressBar.Step = 1;
            progressBar.TabIndex = 0;
            // 
            // Line
            // 
            checkBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            checkBox.Appearance = Appearance.Button;
            checkBox.Checked = true;
            checkBox.CheckState = CheckState.Checked;
            checkBox.Enabled = false;
            checkBox.FlatStyle = FlatStyle.Popup;
            checkBox.Location = new Point(5, 49);
            checkBox.Name = "checkBox";
            checkBox.Size = new Size(583, 2);
            checkBox.TabIndex = 2;
            checkBox.TabStop = false;
            // 
            // RichTextBox
            // 
            richTextBox.BackColor = SystemColors.Window;
            richTextBox.BorderStyle = BorderStyle.None;
            richTextBox.ContextMenuStrip = contextMenu;
            richTextBox.DetectUrls = false;
            richTextBox.Dock = DockStyle.Fill;
            richTextBox.Location = new Point(0, 127);
            richTextBox.Name = "richTextBox";
            richTextBox.ReadOnly = true;
            richTextBox.Size = new Size(592, 126);
            richTextBox.TabIndex = 1;
            richTextBox.Text = "";
            richTextBox.WordWrap = false;
            // 
            // contextMenu
            // 
            contextMenu.Items.AddRange(new ToolStripItem[] {
            wrapMenuItem,
            menuItem2,
            copyMenuItem,
            selectAllMenuItem,
            menuItem1,
            saveAsMenuItem,
            saveMenuItem});
            contextMenu.Name = "contextMenu";
            contextMenu.Size = new System.Drawing.Size(137, 126);
            contextMenu.Opening += new System.ComponentModel.CancelEventHandler(contextMenu_Opening);
            //
            // wrapMenuItem
            //
            wrapMenuItem.Image = MonoScan.Properties.Resources.Wrap;
            wrapMenuItem.Name = "wrapMenuItem";
            wrapMenuItem.Size = new System.Drawing.Size(136, 22);
            wrapMenuItem.Text = "Wrap";
            wrapMenuItem.Click += new System.EventHandler(wrapMenuItem_Click);
            //
            // menuItem2
            //
            menuItem2.Name = "menuItem2";
            menuItem2.Size = new System.Drawing.Size(133, 6);
            //
            // copyMenuItem
            //
            copyMenuItem.Image = MonoScan.Properties.Resources.Copy;
            copyMenuItem.Name = "copyMenuItem";
            copyMenuItem.Size = new System.Drawing.Size(136, 22);
            copyMenuItem.Text = "Copy";
            copyMenuItem.Click += new System.EventHandler(copyMenuItem_Click);
            //
            // selectAllMenuItem
            //
            selectAllMenuItem.Image = MonoScan.Properties.Resources.Select;
            selectAllMenuItem.Name = "selectAllMenuItem";
            selectAllMenuItem.Size = new System.Drawing.Size(136, 22);
            selectAllMenuItem.Text = "Select All";
            selectAllMenuItem.Click += new System.EventHandler(selectAllMenuItem_Click);
            //
            // menuItem1
            //
            menuItem1.Name = "menuItem1";
            menuItem1.Size = new System.Drawing.Size(133, 6);
            //
            // saveAsMenuItem
            //
            saveAsMenuItem.Image = MonoScan.Properties.Resources.Save;
            saveAsMenuItem.Name = "saveAsMenuItem";
            saveAsMenuItem.Size = new System.Drawing.Size(136, 22);
            saveAsMenuItem.Text = "Save As...";
            saveAsMenuItem.Click += new EventHandler(saveAsMenuItem_Click);
            //
            // saveMenuItem
            //
            saveMenuItem.Image = MonoScan.Properties.Resources.Save;
            saveMenuItem.Name = "saveMenuItem";
            saveMenuItem.Size = new System.Drawing.Size(136, 22);
            saveMenuItem.Text = "Save";
            saveMenuItem.Click += new EventHandler(saveMenuItem_Click);
            // 
            // idleTimer
            // 
            idleTimer.Tick += new EventHandler(idleTimer_Tick);
            //
            // mainMenu
            //
            mainMenu.Items.AddRange(new ToolStripItem[] {
            exploreMenuItem});
            mainMenu.Location = new System.Drawing.Point(0, 0);
            mainMenu.Name = "mainMenu";
            mainMenu.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            mainMenu.Size = new System.Drawing.Size(592, 24);
            mainMenu.TabIndex = 1;
            mainMenu.Visible = false;
            //
            // exploreMenuItem
            //
            exploreMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            exploreWrapMenuItem,
            menuItem3,
            exploreCopyMenuItem,
            exploreSelectAllMenuItem,
            menuItem4,
            exploreSaveAsMenuItem,
            exploreSaveMenuItem});
            exploreMenuItem.MergeAction = System.Windows.Forms.MergeAction.Insert;
            exploreMenuItem.MergeIndex = 2;
            exploreMenuItem.Name = "exploreMenuItem";
            exploreMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
            exploreMenuItem.Size = new System.Drawing.Size(51, 20);
            exploreMenuItem.Text = "Explore";
            exploreMenuItem.DropDownOpening += new System.EventHandler(exploreMenuItem_DropDownOpening);
            exploreMenuItem.DropDownClosed += new System.EventHandler(exploreMenuItem_DropDownClosed);
            //
            // exploreWrapMenuItem
            //
            exploreWrapMenuItem.Image = MonoScan.Properties.Resources.Wrap;
            exploreWrapMenuItem.Name = "exploreWrapMenuItem";
            exploreWrapMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control |
            System.Windows.Forms.Keys.W;
            exploreWrapMenuItem.Size = new System.Drawing.Size(183, 22);
            exploreWrapMenuItem.Text = "Wrap   ";
            exploreWrapMenuItem.Click += new System.EventHandler(wrapMenuItem_Click);
            //
            // menuItem3
            //
            menuItem3.Name = "menuItem3";
            menuItem3.Size = new System.Drawing.Size(180, 6);
            //
            // exploreCopyMenuItem
            //
            exploreCopyMenuItem.Image = MonoScan.Properties.Resources.Copy;
            exploreCopyMenuItem.Name = "exploreCopyMenuItem";
            exploreCopyMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys.C | System.Windows.Forms.Keys.Control));
            exploreCopyMenuItem.Size = new System.Drawing.Size(183, 22);
            exploreCopyMenuItem.Text = "Copy   ";
            exploreCopyMenuItem.Click += new System.EventHandler(copyMenuItem_Click);
            //
            // exploreSelectAllMenuItem
            //
            exploreSelectAllMenuItem.Image = MonoScan.Properties.Resources.Select;
            exploreSelectAllMenuItem.Name = "exploreSelectAllMenuItem";
            exploreSelectAllMenuItem.Size = new System.Drawing.Size(183, 22);
            exploreSelectAllMenuItem.Text = "Select All";
            exploreSelectAllMenuItem.Click += new System.EventHandler(selectAllMenuItem_Click);
            //
            // menuItem4
            //
            menuItem4.Name = "menuItem4";
            menuItem4.Size = new System.Drawing.Size(180, 6);
            //
            // exploreSaveAsMenuItem
            //
            exploreSaveAsMenuItem.Image = MonoScan.Properties.Resources.Save;
            exploreSaveAsMenuItem.Name = "exploreSaveAsMenuItem";
            exploreSaveAsMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control |
            System.Windows.Forms.Keys.S;
            exploreSaveAsMenuItem.Size = new System.Drawing.Size(183, 22);
            exploreSaveAsMenuItem.Text = "Save As...   ";
            exploreSaveAsMenuItem.Click += new System.EventHandler(saveAsMenuItem_Click);
            //
            // exploreSaveMenuItem
            //
            exploreSaveMenuItem.Image = MonoScan.Properties.Resources.Save;
            exploreSaveMenuItem.Name = "exploreSaveMenuItem";
            exploreSaveMenuItem.Size = new System.Drawing.Size(183, 22);
            exploreSaveMenuItem.Text = "Save";
            exploreSaveMenuItem.Click += new System.EventHandler(saveMenuItem_Click);
            //
            // ExploreForm
            //
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            ClientSize = new System.Drawing.Size(592, 253);
            ContextMenuStrip = contextMenu;
            Controls.Add(this.richTextBox);
            Controls.Add(toolPanel);
            Controls.Add(mainMenu);
            MainMenuStrip = mainMenu;
            Name = "ExploreForm";
            Text = " Explore";
            toolPanel.ResumeLayout(false);
            toolPanel.PerformLayout();
            contextMenu.ResumeLayout(false);
            mainMenu.ResumeLayout(false);
            mainMenu.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }


        /// <summary>
        /// Prepares the form for a run: sets the intro text and picks which steps are offered for
        /// the active protocol. It must run before the Explore button is used, because
        /// ExploreFinish reads the capabilities it loads under Vag2000.
        /// </summary>
        public void Execute()
        {
            actionLabel.Text = "MonoScan is going to explore the control unit." +
                " This can take several minutes to complete.";

            // Under Vag2000 only groups and actuators can be explored, and only when the unit's
            // capability flags report them. Descriptions, zones, adaptions and memory stay
            // unchecked and disabled.
            if (scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
            {
                Status status = MonoComm.Vag.Iso.ReadCapabilities(out capabilities);
                if (status != Status.Success)
                {
                    // Statuses at or above Status.Error are tolerated: a fixed default capability
                    // set is assumed instead. Any other non-success status aborts with an
                    // exception.
                    if (status >= Status.Error)
                        capabilities = Capabilities.Syncro | Capabilities.ClearAll | Capabilities.GroupMeasurements
                            | Capabilities.ActuatorTest | Capabilities.ReadSingle | Capabilities.ClearSingle;
                    else
                        throw new MonoComm.Exception(status);
                }

                descriptionsCheckBox.Checked = false;
                descriptionsCheckBox.Enabled = false;
                // Groups default to checked whenever supported, while actuators below are only
                // enabled and always start unchecked.
                groupsCheckBox.Checked = (capabilities & Capabilities.Groups) != 0;
                groupsCheckBox.Enabled = (capabilities & Capabilities.Groups) != 0;
                zonesCheckBox.Checked = false;
                zonesCheckBox.Enabled = false;
                actuatorsCheckBox.Checked = false;
                actuatorsCheckBox.Enabled = (capabilities & Capabilities.Actuators) != 0;
                adaptionsCheckBox.Checked = false;
                adaptionsCheckBox.Enabled = false;
                memoryCheckBox.Checked = false;
                memoryCheckBox.Enabled = false;
            }
            else
            {
                // On the other protocol every step is offered and checked, except actuators, which
                // stay unchecked so that activation needs an explicit choice.
                descriptionsCheckBox.Checked = true;
                descriptionsCheckBox.Enabled = true;
                groupsCheckBox.Checked = true;
                groupsCheckBox.Enabled = true;
                zonesCheckBox.Checked = true;
                zonesCheckBox.Enabled = true;
                actuatorsCheckBox.Checked = false;
                actuatorsCheckBox.Enabled = true;
                adaptionsCheckBox.Checked = true;
                adaptionsCheckBox.Enabled = true;
                memoryCheckBox.Checked = true;
                memoryCheckBox.Enabled = true;
            }

            exploreButton.Text = "Explore";
            // Moves focus to the progress bar after the check boxes change their enabled state.
            progressBar.Focus();
        }


        /// <summary>
        /// Raised once when exploration completes, is canceled, or the form is disposed without
        /// finishing.
        /// </summary>
        public event EventHandler Finished
        {
            // Synchronized accessors lock on the form instance while combining or removing
            // handlers.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                finishedEventHandler = (EventHandler)Delegate.Combine(finishedEventHandler, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                finishedEventHandler = (EventHandler)Delegate.Remove(finishedEventHandler, value);
            }
        }


        /// <summary>
        /// Stops a running exploration and restores scanner idling only if the timer was still
        /// active. It pops the status message pushed at start and raises Finished if it has not
        /// fired yet. Each step has its own empty catch, so a failure in one does not skip the
        /// others during disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (started)
                {
                    // The timer is stopped while waiting for the Next button between actuators;
                    // idling was already restarted then, so StartIdle is only called here when the
                    // timer was running.
                    if (idleTimer.Enabled)
                    {
                        try
                        {
                            idleTimer.Stop();
                        }
                        catch { }
                        try
                        {
                            scanner.StartIdle();
                        }
                        catch { }
                    }
                    try
                    {
                        scanner.MainForm.PopStatusMessage(statusMessageId);
                    }
                    catch { }
                    started = false;
                }
                // Setting finished before invoking guarantees the event is not raised a second
                // time from a later path.
                if (!finished)
                {
                    try
                    {
                        finished = true;
                        if (finishedEventHandler != null)
                            finishedEventHandler.Invoke(this, new EventArgs());
                    }
                    catch { }
                }
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }


        //Explore
        private void exploreButton_Click(object sender, EventArgs e)
        {
            // One button with three roles. Before a run it is Explore and starts exploration.
            // During the actuator step it is Next and advances one actuator. Otherwise it is
            // Cancel and ends the run keeping what was found. Failures in any role close the form
            // and report the exception.
            if (!started)
            {
                try
                {
                    // Actuator testing activates actuators, so the user must confirm with OK
                    // before anything starts; Cancel returns without changing state.
                    if (actuatorsCheckBox.Checked)
                    {
                        string text = "Actuators exploration implies actuators activation." +
                            " Make sure the engine is stopped";
                        DialogResult result = scanner.MainForm.ShowDialogBox(this, text,
                            MessageFormButtons.OkCancel, MessageFormIcon.Exclamation,
                            ShowDialogOptions.Throw);
                        if (result == DialogResult.Cancel)
                            return;
                    }

                    // The id is kept in statusMessageId so Dispose, cancel and finish can pop
                    // exactly this message.
                    statusMessageId = scanner.MainForm.PushStatusMessage("Exploring");
                    try
                    {
                        // Resets counters and builds a fresh XML skeleton, so pressing Explore
                        // again after a previous run starts from empty results.
                        ExploreStart();

                        //Initialize Action.Descriptions
                        action = Action.Descriptions;
                        // All check boxes are locked for the run because each Explore step rereads
                        // its box on every tick.
                        descriptionsCheckBox.Enabled = false;
                        groupsCheckBox.Enabled = false;
                        zonesCheckBox.Enabled = false;
                        actuatorsCheckBox.Enabled = false;
                        adaptionsCheckBox.Enabled = false;
                        memoryCheckBox.Enabled = false;
                        exploreButton.Text = "Cancel";

                        // Scanner idling is stopped while the timer drives requests and restarted
                        // if the timer cannot start, so the two are never both off or both on.
                        scanner.StopIdle();
                        try
                        {
                            idleTimer.Start();
                            started = true;
                        }
                        catch
                        {
                            scanner.StartIdle();
                            throw;
                        }
                    }
                    catch
                    {
                        scanner.MainForm.PopStatusMessage(statusMessageId);
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    Close();
                    scanner.MainForm.HandleException("Could not start exploration", ex);
                }
            }
            else
                if (action == Action.Actuators)
            {
                try
                {
                    // Tests the next actuator. While it returns true the form keeps waiting for
                    // another Next press. On false the actuator list is done, so the timer resumes
                    // with the adaptions step and idling stops again.
                    if (!ExploreActuators())
                    {
                        // Advance to next action
                        action = Action.Adaptions;

                        scanner.StopIdle();
                        try
                        {
                            idleTimer.Start();
                        }
                        catch
                        {
                            scanner.StartIdle();
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Close();
                    scanner.MainForm.HandleException("Could not keep exploration", ex);
                }
            }
            else
            {
                try
                {
                    // Cancel order: stop the timer, resume idling, then finish the XML. Each inner
                    // catch undoes the step before it, so a failure leaves the timer running and
                    // idling stopped as during exploration.
                    idleTimer.Stop();
                    try
                    {
                        scanner.StartIdle();
                        try
                        {
                            // Writes the function list from whatever counts were reached, so a
                            // canceled run can still be saved.
                            ExploreFinish();

                            actionLabel.Text = "Exploration has been canceled";
                            exploreButton.Enabled = false;

                            scanner.MainForm.PopStatusMessage(statusMessageId);
                            started = false;
                        }
                        catch
                        {
                            scanner.StopIdle();
                            throw;
                        }
                    }
                    catch
                    {
                        idleTimer.Start();
                        throw;
                    }

                    // Advance to Action.Finish
                    finished = true;
                    if (finishedEventHandler != null)
                        finishedEventHandler.Invoke(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    Close();
                    scanner.MainForm.HandleException("Could not cancel exploration", ex);
                }
            }
        }


        /// <summary>
        /// Runs one step per tick. An Explore method returning true means more of the same stage
        /// remains; false moves action to the next stage. Unchecked stages return false at once, so
        /// they cost a single tick each.
        /// </summary>
        private void idleTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (action == Action.Descriptions)
                {
                    if (!ExploreDescriptions())
                        // Advance to next action
                        action = Action.Groups;
                }
                else
                    if (action == Action.Groups)
                {
                    if (!ExploreGroups())
                        // Advance to next action
                        action = Action.Zones;
                }
                else
                    if (action == Action.Zones)
                {
                    if (!ExploreZones())
                        // Advance to next action
                        action = Action.Actuators;
                }
                else
                    if (action == Action.Actuators)
                {
                    // True means one actuator is active and listed. The timer stops and idling
                    // resumes until the user presses Next, which is handled in
                    // exploreButton_Click.
                    if (ExploreActuators())
                    {
                        // If idling cannot restart, the timer is restarted before rethrowing so
                        // the form is not left with neither running.
                        idleTimer.Stop();
                        try { scanner.StartIdle(); }
                        catch
                        {
                            idleTimer.Start();
                            throw;
                        }
                    }
                    else
                        // Advance to next action
                        action = Action.Adaptions;
                }
                else
                    if (action == Action.Adaptions)
                {
                    if (!ExploreAdaptions())
                        // Advance to next action
                        action = Action.Memory;
                }
                else
                    if (action == Action.Memory)
                {
                    if (!ExploreMemory())
                        // Advance to Action.Finish
                        action = Action.Finish;
                }
                else
                {
                    // Finish stage: the same stop, idle and finish order as cancel, plus filling
                    // the progress bar and disabling the button, since a run cannot be repeated
                    // from this state.
                    idleTimer.Stop();
                    try
                    {
                        scanner.StartIdle();
                        try
                        {
                            ExploreFinish();

                            progressBar.Value = progressBar.Maximum;
                            actionLabel.Text = "Exploration finished. You can save the results as text or XML configuration.";
                            exploreButton.Text = "Explore";
                            exploreButton.Enabled = false;

                            scanner.MainForm.PopStatusMessage(statusMessageId);
                            started = false;
                        }
                        catch
                        {
                            scanner.StopIdle();
                            throw;
                        }
                    }
                    catch
                    {
                        idleTimer.Start();
                        throw;
                    }
                    // Raised after the UI is updated, so handlers see a finished form with saving
                    // enabled.
                    finished = true;
                    if (finishedEventHandler != null)
                        finishedEventHandler.Invoke(this, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                // Any failure during a step closes the form, and Dispose then restores idling and
                // pops the status message.
                Close();
                scanner.MainForm.HandleException("Could not keep exploration", ex);
            }
        }


        /// <summary>
        /// Resets stage counters and builds the text header and the XML skeleton for one run.
        /// </summary>
        private void ExploreStart()
        {
            // Initialize
            groupCode = 0;
            // Codes of 0 mark each stage's first call, and counts of -1 mark stages that have not
            // run yet, as ExploreFinish expects.
            groupCount = -1;
            zoneCode = 0;
            zoneCount = -1;
            actuatorCode = 0;
            actuatorCount = -1;
            adaptionCode = 0;
            adaptionCount = -1;
            memoryCount = -1;

            // The control unit code names the ControlUnit element, its configuration reference and
            // the Configuration element, which is how Save matches existing entries.
            string controlUnit = Configuration.GetXmlNodeAttribute(xmlNode, "Code");

            // ControlUnit
            string text = String.Format("\r\n     Control unit {0}\r\n", controlUnit);
            richTextBox.AppendText(text);
            richTextBox.ScrollToCaret();

            // A fresh document per run; Save later loads the existing file into this same
            // document, so the nodes created here share its owner and can be appended without
            // importing.
            xmlDocument = new XmlDocument();

            controlUnitXmlNode = Configuration.CreateXmlNode(xmlDocument, "ControlUnit");
            Configuration.CreateXmlNodeAttribute(controlUnitXmlNode, "Code", controlUnit);
            // The configuration reference attribute name depends on the protocol in use, with the
            // control unit code as its value.
            if (scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
                Configuration.CreateXmlNodeAttribute(controlUnitXmlNode, "Configuration2000", controlUnit);
            else
                Configuration.CreateXmlNodeAttribute(controlUnitXmlNode, "Configuration1281", controlUnit);

            // Configuration
            configurationXmlNode = Configuration.CreateXmlNode(xmlDocument, "Configuration");
            Configuration.CreateXmlNodeAttribute(configurationXmlNode, "Name", controlUnit);

            // Configuration.Functions
            functionsXmlNode = Configuration.CreateChildXmlNodes(configurationXmlNode, "Functions");

            // Configuration.Descriptions
            descriptionsXmlNode = Configuration.CreateChildXmlNodes(configurationXmlNode, "Descriptions");

            // Configuration.Faults
            Configuration.CreateChildXmlNodes(configurationXmlNode, "Faults");

            // Configuration.Measurements
            XmlNode measurementsXmlNode = Configuration.CreateChildXmlNodes(configurationXmlNode, "Measurements");
            // Groups and Zones sit under Measurements; the Faults node is created empty and
            // nothing in this form fills it.
            groupsXmlNode = Configuration.CreateChildXmlNodes(measurementsXmlNode, "Groups");
            zonesXmlNode = Configuration.CreateChildXmlNodes(measurementsXmlNode, "Zones");

            // Configuration.Actuators
            actuatorsXmlNode = Configuration.CreateChildXmlNodes(configurationXmlNode, "Actuators");

            // Configuration.Adaptions
            adaptionsXmlNode = Configuration.CreateChildXmlNodes(configurationXmlNode, "Adaptions");
        }


        /// <summary>
        /// Single-step stage: reads all descriptions at once and always returns false. Each
        /// description becomes a Description element with a 1-based Code followed by a comment
        /// carrying its text.
        /// </summary>
        private bool ExploreDescriptions()
        {
            if (descriptionsCheckBox.Checked)
            {
                actionLabel.Text = "Exploring control unit descriptions...";
                actionLabel.Update();

                progressBar.Value = progressBar.Minimum;
                progressBar.Update();

                string[] descriptions;
                // NotAvailable is reported as zero descriptions; any other non-success status
                // throws and ends exploration.
                Status status = MonoComm.Vag.GetDescriptions(out descriptions);
                if (status == Status.Success)
                {
                    string text = String.Format("\r\n     Descriptions : {0} descriptions found\r\n", descriptions.Length);
                    richTextBox.AppendText(text);
                    richTextBox.ScrollToCaret();

                    for (int i = 0; i < descriptions.Length; i++)
                    {
                        string description = descriptions[i];

                        // A leading "$SC:" or "$WC:" prefix is cut off without trimming, while
                        // other texts are trimmed. Example: "$SC:ABC" becomes "ABC", and " ABC "
                        // becomes "ABC".
                        if (description.StartsWith("$SC:"))
                            description = description.Remove(0, 4);
                        else
                            if (description.StartsWith("$WC:"))
                            description = description.Remove(0, 4);
                        else
                            description = description.Trim();

                        XmlNode descriptionXmlNode = Configuration.CreateChildXmlNodes(descriptionsXmlNode, "Description");
                        Configuration.CreateXmlNodeAttribute(descriptionXmlNode, "Code", (i + 1).ToString());
                        // The comment is added to the Descriptions parent, so it lands right after
                        // the Description element just created.
                        Configuration.CreateChildXmlComment(descriptionsXmlNode, description);
                    }
                }
                else
                    if (status == Status.NotAvailable)
                {
                    string text = String.Format("\r\n     Descriptions : 0 descriptions found\r\n");
                    richTextBox.AppendText(text);
                    richTextBox.ScrollToCaret();
                }
                else
                    throw new MonoComm.Exception(status);
            }

            //Continue
            return false;
        }


        /// <summary>
        /// Probes one measurement group per call, codes 0 to 255, returning true until the last
        /// code is done. Results become Group elements with nested Zones.
        /// </summary>
        private bool ExploreGroups()
        {
            if (groupsCheckBox.Checked)
            {
                // groupCode 0 is both the first group probed and the first-call marker, so setup
                // and the probe of group 0 happen on the same tick.
                if (groupCode == 0)
                {
                    actionLabel.Text = "Exploring control unit measurement groups 0 - 255...";
                    actionLabel.Update();

                    // Range 0..256 with one increment per code: after the 256th probe the bar is
                    // exactly full.
                    progressBar.Minimum = 0;
                    progressBar.Maximum = 256;
                    progressBar.Value = 0;
                    progressBar.Update();

                    groupCount = 0;
                }

                Zone[] zones = null;
                Status status;
                // Vag2000 reads groups by local identifier; the other protocol requests group
                // measurements from RAM.
                if (scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
                    status = MonoComm.Vag.Iso.ReadDataByLocalId(groupCode, ref zones);
                else
                    status = MonoComm.Vag.GetGroupMeasurements(MeasurementMode.ReadFromRam, groupCode, ref zones);
                // Statuses at or above Status.Error only skip the group; any other non-success
                // status throws.
                if (status == Status.Success)
                {
                    // The blank line before the first found group separates the list from the
                    // earlier output.
                    if (groupCount == 0)
                    {
                        richTextBox.AppendText("\r\n");
                        richTextBox.ScrollToCaret();
                    }

                    string text = String.Format("     Measurement group {0}, {1} zones\r\n", groupCode, zones.Length);
                    richTextBox.AppendText(text);
                    richTextBox.ScrollToCaret();

                    XmlNode groupXmlNode = Configuration.CreateChildXmlNodes(groupsXmlNode, "Group");
                    Configuration.CreateXmlNodeAttribute(groupXmlNode, "Code", groupCode.ToString());

                    CreateChildZonesXmlNodes(groupXmlNode, zones);

                    groupCount++;
                }
                else
                    if (status < Status.Error)
                {
                    throw new MonoComm.Exception(status);
                }

                // Under Vag1281 the group is closed after every probe, including skipped ones, and
                // a failed close aborts exploration.
                if (scanner.MainForm.ConnectionProtocol == Protocol.Vag1281)
                {
                    status = MonoComm.Vag.CloseGroupMeasurements(groupCode);
                    if (status != Status.Success)
                        throw new MonoComm.Exception(status);
                }

                progressBar.Value += 1;

                // groupCode is a byte, so incrementing past 255 would wrap to 0, rerun the
                // first-call setup and never end. The stage ends at 255 instead.
                if (groupCode < 255)
                {
                    groupCode++;
                    return true;
                }
                else
                {
                    string text = String.Format("\r\n     Measurement groups : {0} measurement groups found\r\n", groupCount);
                    richTextBox.AppendText(text);
                    richTextBox.ScrollToCaret();
                    return false;
                }
            }

            //Exit
            return false;
        }


        /// <summary>
        /// Probes one measurement zone per call, codes 0 to 255, with the same first-call and
        /// byte-wrap rules as ExploreGroups.
        /// </summary>
        private bool ExploreZones()
        {
            if (zonesCheckBox.Checked)
            {
                if (zoneCode == 0)
                {
                    actionLabel.Text = "Exploring control unit measurement zones 0 - 255...";
                    actionLabel.Update();

                    progressBar.Minimum = 0;
                    progressBar.Maximum = 256;
                    progressBar.Value = 0;
                    progressBar.Update();

                    zoneCount = 0;
                }

                ushort value;
                // NotAvailable just skips the zone; any other non-success status throws.
                Status status = MonoComm.Vag.GetMeasurement(zoneCode, out value);
                if (status == Status.Success)
                {
                    if (zoneCount == 0)
                    {
                        richTextBox.AppendText("\r\n");
                        richTextBox.ScrollToCaret();
                    }

                    string text = String.Format("     Measurement zone {0}\r\n", zoneCode);
                    richTextBox.AppendText(text);
                    richTextBox.ScrollToCaret();

                    XmlNode zoneXmlNode = Configuration.CreateChildXmlNodes(zonesXmlNode, "Zone");
                    Configuration.CreateXmlNodeAttribute(zoneXmlNode, "Code", zoneCode.ToString());
                    // The zone's current value is stored as a comment right after its Zone
                    // element.
                    Configuration.CreateChildXmlComment(zonesXmlNode, value.ToString());

                    zoneCount++;
                }
                else
                    if (status != Status.NotAvailable)
                {
                    throw new MonoComm.Exception(status);
                }

                progressBar.Value += 1;

                if (zoneCode < 255)
                {
                    zoneCode++;
                    return true;
                }
                else
                {
                    string text = String.Format("\r\n     Measurement zones : {0} measurement zones found\r\n", zoneCount);
                    richTextBox.AppendText(text);
                    richTextBox.ScrollToCaret();
                    return false;
                }
            }

            //Exit
            return false;
        }


        /// <summary>
        /// Tests one actuator per call and returns true while an actuator was found. It returns
        /// false at the end of the list, when the unit reports an error status, or when the box is
        /// unchecked. On the first call it sets up the progress bar, counter and Next button.
        /// </summary>
        private bool ExploreActuators()
        {
            if (actuatorsCheckBox.Checked)
            {
                Zone[] zones;
                Status status;
                // actuatorCode 0 is the first-call marker; since a step that yields code 0 ends
                // the list, the stage never reenters setup.
                if (actuatorCode == 0)
                {
                    actionLabel.Text = "Exploring control unit actuators. Use Next button to move to the next actuator...";
                    actionLabel.Update();

                    progressBar.Value = progressBar.Minimum;
                    progressBar.Update();

                    exploreButton.Text = "Next";
                    exploreButton.Update();

                    actuatorCount = 0;

                    // Under Vag2000 the helpers also return the actuator's data zones. The other
                    // protocol returns only the code, so zones is null.
                    if (scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
                        status = IsoTestFirstActuator(out actuatorCode, out zones);
                    else
                    {
                        status = MonoComm.Vag.TestActuator(out actuatorCode);
                        zones = null;
                    }
                }
                else
                    if (scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
                    status = IsoTestNextActuator(out actuatorCode, out zones);
                else
                {
                    status = MonoComm.Vag.TestActuator(out actuatorCode);
                    zones = null;
                }
                // Success with code 0 means there are no more actuators, which prints the total
                // and returns the button to Cancel.
                if (status == Status.Success)
                {
                    if (actuatorCode != 0)
                    {
                        if (actuatorCount == 0)
                        {
                            richTextBox.AppendText("\r\n");
                            richTextBox.ScrollToCaret();
                        }

                        // null zones produce a plain Actuator line and element. An empty array
                        // produces the element without a Zones child.
                        if (zones != null)
                        {
                            string text = String.Format("     Actuator {0}, {1} zones\r\n", actuatorCode, zones.Length);
                            richTextBox.AppendText(text);
                            richTextBox.ScrollToCaret();

                            XmlNode actuatorXmlNode = Configuration.CreateChildXmlNodes(actuatorsXmlNode, "Actuator");
                            Configuration.CreateXmlNodeAttribute(actuatorXmlNode, "Code", actuatorCode.ToString());

                            if (zones.Length != 0)
                                CreateChildZonesXmlNodes(actuatorXmlNode, zones);
                        }
                        else
                        {
                            string text = String.Format("     Actuator {0}\r\n", actuatorCode);
                            richTextBox.AppendText(text);
                            richTextBox.ScrollToCaret();

                            XmlNode actuatorXmlNode = Configuration.CreateChildXmlNodes(actuatorsXmlNode, "Actuator");
                            Configuration.CreateXmlNodeAttribute(actuatorXmlNode, "Code", actuatorCode.ToString());
                        }

                        actuatorCount++;

                        return true;
                    }
                    else
                    {
                        string text = String.Format("\r\n     Actuators : {0} actuators found\r\n", actuatorCount);
                        richTextBox.AppendText(text);
                        richTextBox.ScrollToCaret();

                        exploreButton.Text = "Cancel";

                        return false;
                    }
                }
                else
                    if (status >= Status.Error)
                {
                    string text = String.Format("\r\n     Actuators : {0} actuators found\r\n", actuatorCount);
                    richTextBox.AppendText(text);
                    richTextBox.ScrollToCaret();

                    exploreButton.Text = "Cancel";

                    return false;
                }
                else
                    throw new MonoComm.Exception(status);
            }

            //Exit
            return false;
        }


        /// <summary>
        /// Starts actuator testing, then reads the first actuator through IsoTestActuator. Failure
        /// returns code 0 and null zones with the failing status.
        /// </summary>
        private Status IsoTestFirstActuator(out ushort actuatorCode, out Zone[] zones)
        {
            Status status = MonoComm.Vag.Iso.TestActuator(TestActuatorOption.Start);
            if (status != Status.Success)
            {
                actuatorCode = 0;
                zones = null;
                return status;
            }

            return IsoTestActuator(out actuatorCode, out zones);
        }


        /// <summary>
        /// Same as IsoTestFirstActuator, but moves to the next actuator instead of starting.
        /// </summary>
        private Status IsoTestNextActuator(out ushort actuatorCode, out Zone[] zones)
        {
            Status status = MonoComm.Vag.Iso.TestActuator(TestActuatorOption.Next);
            if (status != Status.Success)
            {
                actuatorCode = 0;
                zones = null;
                return status;
            }

            return IsoTestActuator(out actuatorCode, out zones);
        }


        /// <summary>
        /// Reads the active actuator's data. The first zone's Int is the actuator code, and empty
        /// data or code 0 mean the end of the list with Success. It then sends tester present,
        /// steps the test and reads data again to get the zones. Every failure path sets
        /// actuatorCode to 0 because the caller passes its field as this out parameter.
        /// </summary>
        private Status IsoTestActuator(out ushort actuatorCode, out Zone[] zones)
        {
            Zone[] newZones = null;
            Status status = MonoComm.Vag.Iso.ReadActuatorData(ref newZones);
            if (status != Status.Success)
            {
                actuatorCode = 0;
                zones = null;
                return status;
            }

            // There are no more actuators
            if (newZones.Length == 0)
            {
                actuatorCode = 0;
                zones = null;
                return Status.Success;
            }

            Zone zone = newZones[0];
            // The code is truncated to 16 bits to fit a ushort.
            actuatorCode = (ushort)zone.Int;

            // This happens sometimes
            if (actuatorCode == 0)
            {
                zones = null;
                return Status.Success;
            }

            // Send tester present
            status = MonoComm.Iso.TesterPresent();
            if (status != Status.Success)
            {
                actuatorCode = 0;
                zones = null;
                return status;
            }

            // Test actuator
            status = MonoComm.Vag.Iso.TestActuator(TestActuatorOption.Next);
            if (status != Status.Success)
            {
                actuatorCode = 0;
                zones = null;
                return status;
            }

            // Read actuator data
            zones = null;
            // The second read supplies the zones recorded for this actuator.
            status = MonoComm.Vag.Iso.ReadActuatorData(ref zones);
            if (status != Status.Success)
            {
                // An error-level status on this read keeps the actuator but drops its zones, so it
                // is listed without a zone count. Lower statuses fail the whole step.
                if (status >= Status.Error)
                {
                    zones = null;
                }
                else
                {
                    actuatorCode = 0;
                    zones = null;
                    return status;
                }
            }

            return Status.Success;
        }


        /// <summary>
        /// Probes one adaption per call for codes 1 to 255. Each hit becomes an Adaption element
        /// with optional Zones, followed by a comment holding its value.
        /// </summary>
        private bool ExploreAdaptions()
        {
            if (adaptionsCheckBox.Checked)
            {
                // adaptionCode 0 is only the first-call marker; it is replaced by 1 at once, so
                // adaption 0 is never probed.
                if (adaptionCode == 0)
                {
                    actionLabel.Text = "Exploring control unit adaptions 1 - 255...";
                    actionLabel.Update();

                    // Range 1..256 with 255 increments, so the bar fills exactly after code 255.
                    progressBar.Minimum = 1;
                    progressBar.Maximum = 256;
                    progressBar.Value = 1;
                    progressBar.Update();

                    adaptionCode = 1;
                    adaptionCount = 0;
                }

                ushort value;
                Zone[] zones = null;
                // NotAvailable skips the code; any other non-success status throws.
                Status status = MonoComm.Vag.GetGroupAdaption(adaptionCode, out value, ref zones);
                if (status == Status.Success)
                {
                    if (adaptionCount == 0)
                    {
                        richTextBox.AppendText("\r\n");
                        richTextBox.ScrollToCaret();
                    }

                    string text = String.Format("     Adaption {0}, {1} zones\r\n", adaptionCode, zones.Length);
                    richTextBox.AppendText(text);
                    richTextBox.ScrollToCaret();

                    XmlNode adaptionXmlNode = Configuration.CreateChildXmlNodes(adaptionsXmlNode, "Adaption");
                    Configuration.CreateXmlNodeAttribute(adaptionXmlNode, "Code", adaptionCode.ToString());

                    if (zones.Length > 0)
                        CreateChildZonesXmlNodes(adaptionXmlNode, zones);

                    // The value comment is appended to the Adaptions parent after the element and
                    // its zones, so it follows the whole Adaption entry.
                    Configuration.CreateChildXmlComment(adaptionsXmlNode, value.ToString());

                    adaptionCount++;
                }
                else
                    if (status != Status.NotAvailable)
                {
                    throw new MonoComm.Exception(status);
                }

                progressBar.Value += 1;

                // Stops at 255 for the same byte-wrap reason as the group and zone stages.
                if (adaptionCode < 255)
                {
                    adaptionCode++;
                    return true;
                }
                else
                {
                    string text = String.Format("\r\n     Adaptions : {0} adaptions found\r\n", adaptionCount);
                    richTextBox.AppendText(text);
                    richTextBox.ScrollToCaret();
                    return false;
                }
            }

            //Exit
            return false;
        }


        /// <summary>
        /// Single-step stage that checks RAM, EPROM and EEPROM in turn with a one-byte read at
        /// address 0. Each kind that answers is printed and flagged, NotAvailable clears its flag,
        /// and any other status throws.
        /// </summary>
        private bool ExploreMemory()
        {
            if (memoryCheckBox.Checked)
            {
                actionLabel.Text = "Exploring control unit memory...";
                actionLabel.Update();

                // Three probes, three increments: the bar ends at Maximum 3.
                progressBar.Minimum = 0;
                progressBar.Maximum = 3;
                progressBar.Value = 0;
                progressBar.Update();

                memoryCount = 0;

                byte checksum;
                byte[] data = new byte[1];
                Status status = MonoComm.Vag.GetRamData(0x0000, 0x01, out checksum, data);
                if (status == Status.Success)
                {
                    richTextBox.AppendText("\r\n");
                    richTextBox.ScrollToCaret();

                    richTextBox.AppendText("     RAM\r\n");
                    richTextBox.ScrollToCaret();
                    richTextBox.Update();

                    ramMemory = true;

                    memoryCount++;
                }
                else
                    if (status == Status.NotAvailable)
                    ramMemory = false;
                else
                    throw new MonoComm.Exception(status);

                progressBar.Value += 1;
                progressBar.Update();

                status = MonoComm.Vag.GetEpromData(0x0000, 0x01, out checksum, data);
                if (status == Status.Success)
                {
                    // memoryCount still 0 means nothing was printed yet, so this kind gets the
                    // leading blank line.
                    if (memoryCount == 0)
                    {
                        richTextBox.AppendText("\r\n");
                        richTextBox.ScrollToCaret();
                    }

                    richTextBox.AppendText("     EPROM\r\n");
                    richTextBox.ScrollToCaret();
                    richTextBox.Update();

                    epromMemory = true;

                    memoryCount++;
                }
                else
                    if (status == Status.NotAvailable)
                    epromMemory = false;
                else
                    throw new MonoComm.Exception(status);

                progressBar.Value += 1;
                progressBar.Update();

                status = MonoComm.Vag.GetEepromData(0x0000, 0x01, out checksum, data);
                if (status == Status.Success)
                {
                    if (memoryCount == 0)
                    {
                        richTextBox.AppendText("\r\n");
                        richTextBox.ScrollToCaret();
                    }

                    richTextBox.AppendText("     EEPROM\r\n");
                    richTextBox.ScrollToCaret();
                    richTextBox.Update();

                    eepromMemory = true;

                    memoryCount++;
                }
                else
                    if (status == Status.NotAvailable)
                    eepromMemory = false;
                else
                    throw new MonoComm.Exception(status);

                progressBar.Value += 1;

                richTextBox.AppendText(String.Format("\r\n     Memory : {0} memory kinds found\r\n", memoryCount));
                richTextBox.ScrollToCaret();

                //Exit
                return false;
            }

            //Exit
            return false;
        }


        /// <summary>
        /// Builds the Functions list for the saved configuration and sets the configuration's
        /// Scanner attribute for the protocol. It runs once per run, on finish or cancel, so the
        /// list reflects the counts reached by then.
        /// </summary>
        private void ExploreFinish()
        {
            // Under Vag2000 the optional functions follow the capability flags read in Execute,
            // not the counts.
            if (scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
            {
                XmlNode functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ReadDescriptions");
                Configuration.CreateChildXmlNodes(functionsXmlNode, "Separator");
                functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ReadFaults");
                functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ClearFaults");

                if ((capabilities & Capabilities.Groups) != 0)
                {
                    Configuration.CreateChildXmlNodes(functionsXmlNode, "Separator");
                    functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                    Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "MeasureGroups");
                }

                if ((capabilities & Capabilities.Actuators) != 0)
                {
                    Configuration.CreateChildXmlNodes(functionsXmlNode, "Separator");
                    functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                    Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "TestActuators");
                }

                Configuration.CreateChildXmlNodes(functionsXmlNode, "Separator");
                functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "Explore");

                // Under Vag2000 the Explore function is placed directly in Functions, with no
                // Advanced sub-nodes.
                Configuration.CreateXmlNodeAttribute(configurationXmlNode, "Scanner", "ControlUnit2000");
            }
            else
            {
                XmlNode functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ReadDescriptions");
                Configuration.CreateChildXmlNodes(functionsXmlNode, "Separator");
                functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ReadFaults");
                functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ClearFaults");
                // The separator appears if either measurement kind may be listed. Example: groups
                // explored with 0 found and zones never run (-1) gives a separator, no
                // MeasureGroups and a MeasureZones entry.
                if ((groupCount == -1) || (zoneCount == -1) || (groupCount + zoneCount > 0))
                    Configuration.CreateChildXmlNodes(functionsXmlNode, "Separator");
                // -1 keeps the function because that stage was not explored, while a run that
                // found nothing drops it.
                if ((groupCount == -1) || (groupCount > 0))
                {
                    functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                    Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "MeasureGroups");
                }
                if ((zoneCount == -1) || (zoneCount > 0))
                {
                    functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                    Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "MeasureZones");
                }
                if ((actuatorCount == -1) || (actuatorCount > 0))
                {
                    Configuration.CreateChildXmlNodes(functionsXmlNode, "Separator");
                    functionXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Function");
                    Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "TestActuators");
                }
                Configuration.CreateChildXmlNodes(functionsXmlNode, "Separator");
                // Adaption, recoding, login and memory functions go under an Advanced node, with
                // the memory functions in a second Advanced node nested inside it.
                XmlNode advancedXmlNode = Configuration.CreateChildXmlNodes(functionsXmlNode, "Advanced");
                if ((adaptionCount == -1) || (adaptionCount > 0))
                {
                    functionXmlNode = Configuration.CreateChildXmlNodes(advancedXmlNode, "Function");
                    Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ReadAdaptions");
                }
                functionXmlNode = Configuration.CreateChildXmlNodes(advancedXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ClearAdaptions");
                Configuration.CreateChildXmlNodes(advancedXmlNode, "Separator");
                functionXmlNode = Configuration.CreateChildXmlNodes(advancedXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "Recode");
                Configuration.CreateChildXmlNodes(advancedXmlNode, "Separator");
                functionXmlNode = Configuration.CreateChildXmlNodes(advancedXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "Login");
                Configuration.CreateChildXmlNodes(advancedXmlNode, "Separator");
                // Holds Explore first, then one read function per memory kind.
                XmlNode memoryXmlNode = Configuration.CreateChildXmlNodes(advancedXmlNode, "Advanced");
                functionXmlNode = Configuration.CreateChildXmlNodes(memoryXmlNode, "Function");
                Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "Explore");
                // The separator appears only if at least one read function will follow. With
                // memoryCount -1 all three are listed; after a run only the kinds whose flag is
                // set are listed.
                if ((memoryCount == -1) || (memoryCount > 0))
                    Configuration.CreateChildXmlNodes(memoryXmlNode, "Separator");
                if ((memoryCount == -1) || ramMemory)
                {
                    functionXmlNode = Configuration.CreateChildXmlNodes(memoryXmlNode, "Function");
                    Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ReadRam");
                }
                if ((memoryCount == -1) || epromMemory)
                {
                    functionXmlNode = Configuration.CreateChildXmlNodes(memoryXmlNode, "Function");
                    Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ReadEprom");
                }
                if ((memoryCount == -1) || eepromMemory)
                {
                    functionXmlNode = Configuration.CreateChildXmlNodes(memoryXmlNode, "Function");
                    Configuration.CreateXmlNodeAttribute(functionXmlNode, "Name", "ReadEeprom");
                }

                Configuration.CreateXmlNodeAttribute(configurationXmlNode, "Scanner", "ControlUnit1281");
            }
        }


        /// <summary>
        /// Writes a Zones child with one entry per zone, each with a 1-based Code followed by a
        /// comment describing it. Text zones become ZoneText. Types 0x10 and 0x88 become ZoneStatus
        /// with set bits. Type 0x25 becomes ZoneText looked up by value. Other nonzero types become
        /// Zone with scaled numeric text, and type 0 gives "NA".
        /// </summary>
        private void CreateChildZonesXmlNodes(XmlNode parentXmlNode, Zone[] zones)
        {
            XmlNode childZonesXmlNode = Configuration.CreateChildXmlNodes(parentXmlNode, "Zones");

            for (int i = 0; i < zones.Length; i++)
            {
                Zone zone = zones[i];

                // A zone that carries its own string takes precedence over its type.
                if (zone.String != null)
                {
                    XmlNode zoneXmlNode = Configuration.CreateChildXmlNodes(childZonesXmlNode, "ZoneText");
                    Configuration.CreateXmlNodeAttribute(zoneXmlNode, "Code", (i + 1).ToString());
                    Configuration.CreateChildXmlComment(childZonesXmlNode, zone.String);
                }
                else
                    if ((zone.Type == 0x10) || (zone.Type == 0x88))
                {
                    // For status zones only bits 8 to 15 of the value are examined, written as bit
                    // codes 7 down to 0.
                    int value = zone.Int;

                    XmlNode zoneXmlNode = Configuration.CreateChildXmlNodes(childZonesXmlNode, "ZoneStatus");
                    Configuration.CreateXmlNodeAttribute(zoneXmlNode, "Code", (i + 1).ToString());

                    XmlNode bitsXmlNode = Configuration.CreateChildXmlNodes(zoneXmlNode, "Bits");
                    for (int j = 7; j >= 0; j--)
                    {
                        // Example: value 0x0500 sets bits 10 and 8, so Bit elements with Code 2
                        // and then Code 0 are written.
                        if ((value & (0x0100 << j)) != 0)
                        {
                            XmlNode bitXmlNode = Configuration.CreateChildXmlNodes(bitsXmlNode, "Bit");
                            Configuration.CreateXmlNodeAttribute(bitXmlNode, "Code", j.ToString());
                        }
                    }

                    Configuration.CreateChildXmlComment(childZonesXmlNode, GetZoneStatusValueText(value));
                }
                else
                    if (zone.Type == 0x25)
                {
                    // If the table has no text for this value, the comment falls back to "String "
                    // plus the number.
                    string text = Configuration.GetZoneStringText((ushort)zone.Int);
                    if (text == null)
                        text = "String " + zone.Int.ToString();

                    XmlNode zoneXmlNode = Configuration.CreateChildXmlNodes(childZonesXmlNode, "ZoneText");
                    Configuration.CreateXmlNodeAttribute(zoneXmlNode, "Code", (i + 1).ToString());
                    Configuration.CreateChildXmlComment(childZonesXmlNode, text);
                }
                else
                    if (zone.Type != 0x00)
                {
                    // Numeric zones get text from GetZoneNumericValueText, which applies the Scale
                    // and Unit set for this type in the main configuration.
                    XmlNode zoneXmlNode = Configuration.CreateChildXmlNodes(childZonesXmlNode, "Zone");
                    Configuration.CreateXmlNodeAttribute(zoneXmlNode, "Code", (i + 1).ToString());
                    Configuration.CreateChildXmlComment(childZonesXmlNode, GetZoneNumericValueText(zone.Type, zone.Int));
                }
                else
                {
                    XmlNode zoneXmlNode = Configuration.CreateChildXmlNodes(childZonesXmlNode, "Zone");
                    Configuration.CreateXmlNodeAttribute(zoneXmlNode, "Code", (i + 1).ToString());
                    Configuration.CreateChildXmlComment(childZonesXmlNode, "NA");
                }
            }
        }


        /// <summary>
        /// Byte-array variant: every byte becomes a Zone with a 1-based Code and its decimal value
        /// as the comment.
        /// </summary>
        private void CreateChildZonesXmlNodes(XmlNode parentXmlNode, byte[] zones)
        {
            XmlNode childZonesXmlNode = Configuration.CreateChildXmlNodes(parentXmlNode, "Zones");

            for (int i = 0; i < zones.Length; i++)
            {
                byte value = zones[i];

                XmlNode zoneXmlNode = Configuration.CreateChildXmlNodes(childZonesXmlNode, "Zone");
                Configuration.CreateXmlNodeAttribute(zoneXmlNode, "Code", (i + 1).ToString());
                Configuration.CreateChildXmlComment(childZonesXmlNode, value.ToString());
            }
        }


        /// <summary>
        /// Formats a numeric zone value using the ZoneType entry with this code under Vag/ZoneTypes
        /// in the main form's XML. An optional Scale selects scaled formatting and an optional Unit
        /// is appended after a space.
        /// </summary>
        private string GetZoneNumericValueText(byte zoneType, int value)
        {
            String text;

            XmlNode typeXmlNode = Configuration.FindXmlNode(scanner.MainForm.XmlNode,
                "Vag/ZoneTypes/ZoneType[@Code=\"{0}\"]", zoneType);

            String scaleText = Configuration.FindXmlNodeAttribute(typeXmlNode, "Scale");
            if (scaleText != null)
            {
                // A Scale that is not an integer makes Parse throw, which ends exploration through
                // the calling step's handler.
                int scale = Int32.Parse(scaleText);
                text = Configuration.GetValueNumericText(scale, value);
            }
            else
                text = value.ToString();

            String unitText = Configuration.FindXmlNodeAttribute(typeXmlNode, "Unit");
            if (unitText != null)
                text += " " + unitText;

            return text;
        }


        /// <summary>
        /// Delegates formatting of status zone values to Configuration.GetValueStatusText.
        /// </summary>
        private string GetZoneStatusValueText(int value)
        {
            return Configuration.GetValueStatusText(16, uint.MaxValue, value);
        }


        //MenuItem
        private void exploreMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // Items are enabled only when they can act: copy needs a selection, select-all needs
            // text, and saving needs a finished run.
            exploreWrapMenuItem.Checked = richTextBox.WordWrap;
            exploreCopyMenuItem.Enabled = (richTextBox.SelectionLength != 0);
            exploreSelectAllMenuItem.Enabled = (richTextBox.TextLength != 0);
            exploreSaveAsMenuItem.Enabled = finished;
            exploreSaveMenuItem.Enabled = finished;
        }


        //MenuItem
        private void exploreMenuItem_DropDownClosed(object sender, EventArgs e)
        {
            // After the drop-down closes everything is re-enabled so the shortcut keys keep
            // working; each handler rechecks its own condition before acting.
            exploreCopyMenuItem.Enabled = true;
            exploreSelectAllMenuItem.Enabled = true;
            exploreSaveAsMenuItem.Enabled = true;
            exploreSaveMenuItem.Enabled = true;
        }


        //ContextMenu
        private void contextMenu_Opening(object sender, CancelEventArgs e)
        {
            // Same state rules as the main menu drop-down, applied to the context menu just before
            // it opens.
            wrapMenuItem.Checked = richTextBox.WordWrap;
            copyMenuItem.Enabled = (richTextBox.SelectionLength != 0);
            selectAllMenuItem.Enabled = (richTextBox.TextLength != 0);
            saveAsMenuItem.Enabled = finished;
            saveMenuItem.Enabled = finished;
        }


        //MenuItem ContextMenu
        private void wrapMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Application.Update();

                richTextBox.WordWrap = !richTextBox.WordWrap;
            }
            catch (Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not change wrap mode", ex);
            }
        }


        private void copyMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // The selection is checked again because a shortcut key can fire while the menu
                // item is enabled regardless of the selection.
                if (richTextBox.SelectionLength != 0)
                {
                    Application.Update();

                    richTextBox.Copy();
                }
            }
            catch (Exception ex)
            {
                scanner.MainForm.HandleException("Could not copy exploration", ex);
            }
        }


        private void selectAllMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (richTextBox.TextLength != 0)
                {
                    Application.Update();

                    // Mono's SelectAll may select nothing (caret at the end, or all already selected)
                    richTextBox.Select(0, richTextBox.TextLength);
                }
            }
            catch (Exception ex)
            {
                scanner.MainForm.HandleException("Could not select all exploration", ex);
            }
        }


        private void saveAsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Saving is ignored until the run has finished or been canceled, since only then
                // is the XML complete.
                if (finished)
                {
                    Application.Update();

                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.Title = " Save Exploration";
                    // The extension of the chosen name decides the format in Save; XML is the
                    // default filter.
                    saveFileDialog.Filter = "Configuration Files (*.xml)|*.xml|Rich Text Files (*.rtf)|*.rtf|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                    saveFileDialog.FilterIndex = 1;

                    // Cancel leaves everything unchanged; other results go on to Save with the
                    // chosen name.
                    DialogResult result = scanner.MainForm.ShowDialogFile(scanner.MainForm, saveFileDialog,
                        ShowDialogOptions.Throw);
                    if (result == DialogResult.Cancel)
                        return;

                    Save(saveFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                scanner.MainForm.HandleException("Could not save exploration", ex);
            }
        }


        private void saveMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (finished)
                {
                    Application.Update();

                    // Save without a dialog merges into MonoScan.xml in the installation folder,
                    // or creates it.
                    string fileName = Path.Combine(Application.InstallationFolder, "MonoScan.xml");
                    Save(fileName);
                }
            }
            catch (Exception ex)
            {
                scanner.MainForm.HandleException("Could not save exploration", ex);
            }
        }


        /// <summary>
        /// Saves by extension. For .xml the control unit and configuration are merged into an
        /// existing file or written to a new one. For .rtf or .txt the log is written, and any
        /// other extension fails. An existing file is written to a ".tmp" file first and replaced
        /// only after that write succeeds.
        /// </summary>
        private void Save(string fileName)
        {
            string fileType = Path.GetExtension(fileName);
            if (String.Equals(fileType, ".xml", StringComparison.OrdinalIgnoreCase))
            {
                string controlUnit = Configuration.GetXmlNodeAttribute(xmlNode, "Code");

                try
                {
                    // Existing configuration file: load, validate, merge, write to the temporary
                    // file, then replace.
                    if (File.Exists(fileName))
                    {
                        // The temporary name is the file name plus .tmp, so saving a.xml writes
                        // a.xml.tmp beside it.
                        string tmpFileName = fileName + ".tmp";

                        // The original stays open with read sharing while the merged copy is
                        // written, and is closed before File.Replace runs below.
                        using (FileStream fileStream = new FileStream(fileName, FileMode.Open,
                            FileAccess.ReadWrite, FileShare.Read, 4096))
                        {
                            // No resolver is set, so Load does not fetch external resources
                            // referenced by the file.
                            xmlDocument.XmlResolver = null;
                            // Loading into the run's own document keeps the explored nodes and the
                            // loaded tree under one owner, so AppendChild below works without
                            // importing.
                            xmlDocument.Load(fileStream);

                            XmlNode scannerXmlNode = Configuration.FindXmlNode(xmlDocument, "MonoScan");
                            if (scannerXmlNode == null)
                            {
                                string text = String.Format("'{0}' is not a valid MonoScan configuration file", fileName);
                                throw new Exception(text);
                            }

                            // SchemaVersion is preferred, then Version, and a file with neither
                            // counts as version "1". Any mismatch with the current version aborts
                            // before anything is written.
                            string version = Configuration.FindXmlNodeAttribute(
                                scannerXmlNode, "SchemaVersion");
                            if (version == null)
                                version = Configuration.FindXmlNodeAttribute(
                                    scannerXmlNode, "Version");
                            if (version == null)
                                version = "1";
                            if (version != MainForm.currentConfigurationVersion)
                            {
                                string text = String.Format(
                                    "MonoScan configuration schema version is invalid {0} vs {1}",
                                    version, MainForm.currentConfigurationVersion);
                                throw new Exception(text);
                            }

                            XmlNode vagXmlNode = Configuration.FindXmlNode(scannerXmlNode, "Vag");
                            if (vagXmlNode == null)
                                vagXmlNode = Configuration.CreateChildXmlNodes(scannerXmlNode, "Vag");

                            XmlNode controlUnitsXmlNode = Configuration.FindXmlNode(vagXmlNode, "ControlUnits");
                            if (controlUnitsXmlNode == null)
                                controlUnitsXmlNode = Configuration.CreateChildXmlNodes(vagXmlNode, "ControlUnits");

                            // Entries are matched by the control unit code. If one exists, Yes
                            // deletes it together with a comment directly before it. No keeps the
                            // file's entry and skips adding the new one.
                            XmlNode existingControlUnitXmlNode = Configuration.FindXmlNode(controlUnitsXmlNode,
                                "ControlUnit[@Code=\"{0}\"]", controlUnit);
                            bool mergeControlUnit;
                            if (existingControlUnitXmlNode != null)
                            {
                                string text = String.Format(
                                    "Element <ControlUnit Code=\"{0}\"> already exists in the configuration file" +
                                    "\r\n\r\nDo you want to overwrite it ?",
                                    controlUnit);
                                DialogResult result = scanner.MainForm.ShowDialogBox(this, text,
                                    MessageFormButtons.YesNo, MessageFormIcon.Exclamation,
                                    ShowDialogOptions.Throw);
                                if (result == DialogResult.Yes)
                                {
                                    XmlNode previousXmlNode = existingControlUnitXmlNode.PreviousSibling;
                                    if ((previousXmlNode != null) &&
                                        (previousXmlNode.NodeType == XmlNodeType.Comment))
                                        controlUnitsXmlNode.RemoveChild(previousXmlNode);
                                    controlUnitsXmlNode.RemoveChild(existingControlUnitXmlNode);
                                    mergeControlUnit = true;
                                }
                                else
                                    mergeControlUnit = false;
                            }
                            else
                                mergeControlUnit = true;
                            // Each added entry is preceded by a generated comment, matching the
                            // comment-plus-element pairs removed on overwrite.
                            if (mergeControlUnit)
                            {
                                string comment = "Automatically generated control unit";
                                Configuration.CreateChildXmlComment(controlUnitsXmlNode, comment);
                                controlUnitsXmlNode.AppendChild(controlUnitXmlNode);
                            }

                            XmlNode configurationsXmlNode = Configuration.FindXmlNode(vagXmlNode, "Configurations");
                            if (configurationsXmlNode == null)
                                configurationsXmlNode = Configuration.CreateChildXmlNodes(vagXmlNode, "Configurations");

                            // Configurations follow the same find, ask and replace rules, matched
                            // by the Name attribute.
                            XmlNode existingConfigurationXmlNode = Configuration.FindXmlNode(configurationsXmlNode,
                                "Configuration[@Name=\"{0}\"]", controlUnit);
                            bool mergeConfiguration;
                            if (existingConfigurationXmlNode != null)
                            {
                                string text = String.Format(
                                    "Element <Configuration Name=\"{0}\"> already exists in the configuration file" +
                                    "\r\n\r\nDo you want to overwrite it ?",
                                    controlUnit);
                                DialogResult result = scanner.MainForm.ShowDialogBox(this, text,
                                    MessageFormButtons.YesNo, MessageFormIcon.Exclamation,
                                    ShowDialogOptions.Throw);
                                if (result == DialogResult.Yes)
                                {
                                    XmlNode previousXmlNode = existingConfigurationXmlNode.PreviousSibling;
                                    if ((previousXmlNode != null) &&
                                        (previousXmlNode.NodeType == XmlNodeType.Comment))
                                        configurationsXmlNode.RemoveChild(previousXmlNode);
                                    configurationsXmlNode.RemoveChild(existingConfigurationXmlNode);
                                    mergeConfiguration = true;
                                }
                                else
                                    mergeConfiguration = false;
                            }
                            else
                                mergeConfiguration = true;
                            if (mergeConfiguration)
                            {
                                string comment = "Automatically generated configuration for control unit " +
                                    controlUnit;
                                Configuration.CreateChildXmlComment(configurationsXmlNode, comment);
                                configurationsXmlNode.AppendChild(configurationXmlNode);
                            }

                            // The temporary name is created or truncated, and the document is
                            // saved tab-indented in UTF-8.
                            FileStream tmpFileStream = new FileStream(tmpFileName, FileMode.Create,
                                FileAccess.Write, FileShare.Read, 4096);
                            try
                            {
                                using (tmpFileStream)
                                {
                                    using (XmlTextWriter xmlTextWriter = new XmlTextWriter(tmpFileStream, Encoding.UTF8))
                                    {
                                        xmlTextWriter.IndentChar = '\t';
                                        xmlTextWriter.Indentation = 1;
                                        xmlTextWriter.Formatting = Formatting.Indented;
                                        xmlDocument.Save(xmlTextWriter);
                                    }
                                }
                            }
                            catch
                            {
                                // A failed write removes the partial temporary file before
                                // rethrowing.
                                File.Delete(tmpFileName);
                                throw;
                            }
                        }

                        try
                        {
                            // Replace runs only after both streams are closed; if it fails, the
                            // temporary file is deleted and the original is left as it was.
                            File.Replace(tmpFileName, fileName, null);
                        }
                        catch
                        {
                            File.Delete(tmpFileName);
                            throw;
                        }
                    }
                    else
                    {
                        // No file yet: a new MonoScan root with the current schema version, then
                        // Vag, ControlUnits and Configurations holding the generated entries.
                        XmlNode scannerXmlNode = Configuration.CreateRootXmlNode(xmlDocument, "MonoScan");
                        Configuration.CreateXmlNodeAttribute(scannerXmlNode, "SchemaVersion", MainForm.currentConfigurationVersion);

                        XmlNode vagXmlNode = Configuration.CreateChildXmlNodes(scannerXmlNode, "Vag");

                        XmlNode controlUnitsXmlNode = Configuration.CreateChildXmlNodes(vagXmlNode, "ControlUnits");
                        string comment = "Automatically generated control unit";
                        Configuration.CreateChildXmlComment(controlUnitsXmlNode, comment);
                        controlUnitsXmlNode.AppendChild(controlUnitXmlNode);

                        XmlNode configurationsXmlNode = Configuration.CreateChildXmlNodes(vagXmlNode, "Configurations");
                        comment = "Automatically generated configuration for control unit " + controlUnit;
                        Configuration.CreateChildXmlComment(configurationsXmlNode, comment);
                        configurationsXmlNode.AppendChild(configurationXmlNode);

                        // CreateNew fails if the file appeared since the existence check, so
                        // nothing existing is overwritten on this path.
                        FileStream fileStream = new FileStream(fileName, FileMode.CreateNew,
                            FileAccess.Write, FileShare.Read, 4096);
                        try
                        {
                            using (fileStream)
                            {
                                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(fileStream, Encoding.UTF8))
                                {
                                    xmlTextWriter.IndentChar = '\t';
                                    xmlTextWriter.Indentation = 1;
                                    xmlTextWriter.Formatting = Formatting.Indented;
                                    xmlDocument.Save(xmlTextWriter);
                                }
                            }
                        }
                        catch
                        {
                            // Removes the partial new file if writing fails.
                            File.Delete(fileName);
                            throw;
                        }
                    }
                }
                finally
                {
                    // Always runs, so a later Save starts from an empty document whichever branch
                    // it takes.
                    xmlDocument.RemoveAll();
                }
            }
            else
                if (File.Exists(fileName))
            {
                // Log formats use the same temporary-file-then-replace order as the XML merge when
                // the target exists.
                string tmpFileName = fileName + ".tmp";
                FileStream fileStream = new FileStream(tmpFileName, FileMode.Create,
                    FileAccess.Write, FileShare.Read, 4096);
                try
                {
                    using (fileStream)
                        Write(fileType, fileStream);
                    File.Replace(tmpFileName, fileName, null);
                }
                catch
                {
                    File.Delete(tmpFileName);
                    throw;
                }
            }
            else
            {
                // With an unsupported extension, Write throws after the file is created, and this
                // catch deletes it again.
                FileStream fileStream = new FileStream(fileName, FileMode.CreateNew,
                      FileAccess.Write, FileShare.Read, 4096);
                try
                {
                    using (fileStream)
                        Write(fileType, fileStream);
                }
                catch
                {
                    File.Delete(fileName);
                    throw;
                }
            }
        }


        /// <summary>
        /// Maps .rtf to rich text and .txt to plain text, compared without regard to case, and
        /// throws for any other extension.
        /// </summary>
        private void Write(string fileType, FileStream fileStream)
        {
            RichTextBoxStreamType streamType;
            if (String.Equals(fileType, ".rtf", StringComparison.OrdinalIgnoreCase))
                streamType = RichTextBoxStreamType.RichText;
            else
                if (String.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
                streamType = RichTextBoxStreamType.PlainText;
            else
                throw new Exception(String.Format("Unsupported file type '{0}'", fileType));

            // Writes the whole log box content in the chosen format to the already opened stream.
            richTextBox.SaveFile(fileStream, streamType);
        }
    }
}

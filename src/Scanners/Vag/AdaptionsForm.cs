/*
 * Lets the user pick one configured adaption channel, polls the control unit for its current value
 * and zone readings, and writes a chosen new value back after confirmation. The constructor fills
 * the channel list from the configuration's Adaption nodes. Execute selects the first channel and
 * starts the idle timer, and SelectAdaption builds zone indicators plus matching graph lines for
 * whichever channel is chosen. MeasureAdaption is the one path that calls MonoComm.Vag for reads
 * and test values, feeding groupZones into the indicators or the graph depending on the graphing
 * flag. The context and main menus switch between those two views and export them as text or a
 * binary graph file, while scanner idle stays stopped from a successful Execute until Dispose.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Zone = MonoScan.MonoComm.Vag.Zone;

namespace MonoScan.Scanners.Vag
{
    using MonoScan.Indicators;

    public class AdaptionsForm : ZonesForm
    {
        /// <summary>
        /// Null only when the constructor received a null scanner; Execute and most handlers
        /// dereference it, so such a form can be laid out but not run.
        /// </summary>
        private Scanner scanner;
        private XmlNode xmlNode;
        /// <summary>
        /// Item i of this list is the source of combo box item i, because the constructor adds
        /// exactly one caption per node in list order; SelectAdaption indexes it with the combo's
        /// selected index.
        /// </summary>
        private XmlNodeList adaptionXmlNodeList;
        /// <summary>
        /// Zone type definitions handed to SetZoneIndicatorType when indicator types are first
        /// established for a channel.
        /// </summary>
        private XmlNode zoneTypesXmlNode;
        private IContainer components;
        private ToolPanel toolPanel;
        private ComboBox channelComboBox;
        private CheckBox testCheckBox;
        private Button saveButton;
        private TextBox currentTextBox;
        private Label currentLabel;
        private CheckBox newDownCheckBox;
        private CheckBox newUpCheckBox;
        private TextBox newTextBox;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem graphingMenuItem;
        private ToolStripSeparator menuItem1;
        private ToolStripMenuItem copyMenuItem;
        private ToolStripMenuItem clearMenuItem;
        private ToolStripSeparator menuItem2;
        private ToolStripMenuItem saveAsMenuItem;
        private MenuStrip mainMenu;
        private ToolStripMenuItem adaptionsMenuItem;
        private ToolStripMenuItem adaptionsGraphingMenuItem;
        private ToolStripSeparator menuItem3;
        private ToolStripMenuItem adaptionsCopyMenuItem;
        private ToolStripMenuItem adaptionsClearMenuItem;
        private ToolStripSeparator menuItem4;
        private ToolStripMenuItem adaptionsSaveAsMenuItem;

        /// <summary>
        /// Set only after Execute has stopped scanner idle and started the idle timer; Dispose uses
        /// it to decide whether to undo those two steps.
        /// </summary>
        private bool started;

        // the currently selected adaption index
        private int adaptionIndex;
        /// <summary>
        /// Channel code from the selected Adaption node's Code attribute; every read, test and save
        /// call sends it.
        /// </summary>
        private byte adaptionCode;
        // note: the following values are specific to the selected adaption
        private ushort minValue;
        /// <summary>
        /// GetNewValue and SetNewValue clamp the edit box to minValue..maxValue, which is 0..65535
        /// when the channel has no Range node.
        /// </summary>
        private ushort maxValue;

        // true while the graph is shown instead of the zone indicators
        private bool graphing;

        /// <summary>
        /// One indicator per child of the channel's Zones node that CreateZoneIndicator accepted,
        /// or three code-0 placeholders; each Code is a 1-based index into groupZones.
        /// </summary>
        private ZoneIndicator[] zoneIndicators;

        /// <summary>
        /// Reset by SelectAdaption; the first Ok measurement afterwards assigns each indicator and
        /// graph line its zone type and then sets this, so that work is done once per channel.
        /// </summary>
        private bool zoneTypesSet;

        // if the last measurement succeeded
        private bool zonesAvailable;
        // the zone set returned by the last measurement
        // note: will be 'null' only if 'zonesAvailable' is false
        private Zone[] groupZones;

        /// <summary>
        /// Always created by the constructor; its Zones are replaced on each channel switch, and it
        /// is a child control only while graphing.
        /// </summary>
        private ZoneGraph zoneGraph;
        /// <summary>
        /// Per-tick value buffer parallel to zoneGraph.Zones; int.MinValue in a slot means that
        /// line gets no point for the tick.
        /// </summary>
        private int[] graphZones;


        //
        // constructor/destructor
        //

        public AdaptionsForm(Scanner scanner, XmlNode xmlNode)
        {
            // A null scanner skips configuration entirely and builds just the controls and a bare
            // graph, with no settings subscription and no minimum size.
            if (scanner == null)
            {
                InitializeComponent();
                zoneGraph = new ZoneGraph();
                return;
            }

            this.scanner = scanner;
            this.xmlNode = xmlNode;

            InitializeComponent();

            // get the supported adaption list from the configuration
            adaptionXmlNodeList = Configuration.FindXmlNodes(xmlNode, "Adaption");

            // If FindXmlNodes returns null or an empty list, the combo stays empty and the check
            // below rejects the configuration.
            if (adaptionXmlNodeList != null)
            {
                for (int i = 0; i < adaptionXmlNodeList.Count; i++)
                {
                    XmlNode adaptionXmlNode = adaptionXmlNodeList[i];
                    // A missing Caption falls back to the Code attribute, so Code 5 is listed as
                    // 'Adaption 5'; each item gets a leading space that GetCaption later strips.
                    string caption = Configuration.FindXmlNodeAttribute(
                        adaptionXmlNode, "Caption");
                    if (caption == null)
                    {
                        caption = "Adaption " + Configuration.GetXmlNodeAttribute(
                            adaptionXmlNode, "Code");
                    }

                    // dress up the caption a bit
                    channelComboBox.Items.Add(" " + caption);
                }
            }
            // Every later step assumes at least one channel, since Execute selects index 0
            // unconditionally.
            if (channelComboBox.Items.Count == 0)
            {
                throw new Exception("No adaptions are specified in the configuration");
            }

            // get the zone type definitions from the configuration
            zoneTypesXmlNode = Configuration.FindXmlNode(scanner.MainForm.XmlNode, "Vag/ZoneTypes");

            // graph
            zoneGraph = new ZoneGraph();
            // Capacity, background and cursor come from main-form settings and are reapplied by
            // OnSettingsChanged; time weight and time scale are fixed values set only here.
            zoneGraph.Capacity = scanner.MainForm.GraphCapacity;
            zoneGraph.BlackBackground = scanner.MainForm.GraphBlackBackground;
            zoneGraph.CursorType = scanner.MainForm.GraphCursorType;
            zoneGraph.TimeWeight = -3;
            zoneGraph.TimeScale = 5;
            zoneGraph.Dock = DockStyle.Fill;
            zoneGraph.TabIndex = 1;

            // Removed again in Dispose; otherwise the main form's event would keep referencing
            // this form and call into it after it closes.
            scanner.MainForm.SettingsChanged += new EventHandler(OnSettingsChanged);

            // The minimum width leaves room for the centred Test-to-Save group plus twice the
            // wider side group, so the top-anchored centre controls stay clear of both sides. With
            // the designer sizes: Save right 488 minus Test left 206 is 282; combo right 156
            // against 692 minus label left 544, which is 148, gives 156, doubled to 312; so 20 +
            // 282 + 312 = 614 wide by the panel's 32 high.
            Size size = new Size(
                20 + saveButton.Right - testCheckBox.Left +
                2 * Math.Max(channelComboBox.Right, ClientRectangle.Width - currentLabel.Left),
                toolPanel.Height);
            // SizeFromClientSize adds the border and title bar, so the limit applies to the client
            // area computed above.
            this.MinimumSize = SizeFromClientSize(size);

            started = false;
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AdaptionsForm));
            this.toolPanel = new ToolPanel();
            this.newDownCheckBox = new System.Windows.Forms.CheckBox();
            this.newUpCheckBox = new System.Windows.Forms.CheckBox();
            this.newTextBox = new System.Windows.Forms.TextBox();
            this.currentLabel = new System.Windows.Forms.Label();
            this.currentTextBox = new System.Windows.Forms.TextBox();
            this.saveButton = new System.Windows.Forms.Button();
            this.testCheckBox = new System.Windows.Forms.CheckBox();
            this.channelComboBox = new System.Windows.Forms.ComboBox();
            this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.graphingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.copyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.saveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mainMenu = new System.Windows.Forms.MenuStrip();
            this.adaptionsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.adaptionsGraphingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.adaptionsCopyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.adaptionsClearMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.adaptionsSaveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolPanel.SuspendLayout();
            this.contextMenu.SuspendLayout();
            this.mainMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolPanel
            // 
            this.toolPanel.Controls.Add(this.newDownCheckBox);
            this.toolPanel.Controls.Add(this.newUpCheckBox);
            this.toolPanel.Controls.Add(this.newTextBox);
            this.toolPanel.Controls.Add(this.currentLabel);
            this.toolPanel.Controls.Add(this.currentTextBox);
            this.toolPanel.Controls.Add(this.saveButton);
            this.toolPanel.Controls.Add(this.testCheckBox);
            this.toolPanel.Controls.Add(this.channelComboBox);
            this.toolPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolPanel.Location = new System.Drawing.Point(0, 0);
            this.toolPanel.Name = "toolPanel";
            this.toolPanel.Size = new System.Drawing.Size(692, 32);
            this.toolPanel.TabIndex = 0;
            // 
            // newDownCheckBox
            // 
            this.newDownCheckBox.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.newDownCheckBox.Appearance = System.Windows.Forms.Appearance.Button;
            this.newDownCheckBox.Image = ((System.Drawing.Image)(resources.GetObject("newDownCheckBox.Image")));
            this.newDownCheckBox.ImageAlign = System.Drawing.ContentAlignment.BottomRight;
            this.newDownCheckBox.Location = new System.Drawing.Point(304, 7);
            this.newDownCheckBox.Name = "newDownCheckBox";
            this.newDownCheckBox.Size = new System.Drawing.Size(20, 20);
            this.newDownCheckBox.TabIndex = 3;
            this.newDownCheckBox.TabStop = false;
            this.newDownCheckBox.Click += new System.EventHandler(this.newDownCheckBox_Click);
            // 
            // newUpCheckBox
            // 
            this.newUpCheckBox.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.newUpCheckBox.Appearance = System.Windows.Forms.Appearance.Button;
            this.newUpCheckBox.Image = global::MonoScan.Properties.Resources.Up;
            this.newUpCheckBox.ImageAlign = System.Drawing.ContentAlignment.BottomRight;
            this.newUpCheckBox.Location = new System.Drawing.Point(370, 7);
            this.newUpCheckBox.Name = "newUpCheckBox";
            this.newUpCheckBox.Size = new System.Drawing.Size(20, 20);
            this.newUpCheckBox.TabIndex = 2;
            this.newUpCheckBox.TabStop = false;
            this.newUpCheckBox.Click += new System.EventHandler(this.newUpCheckBox_Click);
            // 
            // newTextBox
            // 
            this.newTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.newTextBox.Location = new System.Drawing.Point(322, 7);
            this.newTextBox.Name = "newTextBox";
            this.newTextBox.Size = new System.Drawing.Size(49, 20);
            this.newTextBox.TabIndex = 1;
            this.newTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.newTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.newTextBox_KeyDown);
            // 
            // currentLabel
            // 
            this.currentLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.currentLabel.AutoSize = true;
            this.currentLabel.Location = new System.Drawing.Point(544, 9);
            this.currentLabel.Name = "currentLabel";
            this.currentLabel.Size = new System.Drawing.Size(71, 13);
            this.currentLabel.TabIndex = 6;
            this.currentLabel.Text = "Current Value";
            // 
            // currentTextBox
            // 
            this.currentTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.currentTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.currentTextBox.Location = new System.Drawing.Point(622, 6);
            this.currentTextBox.Name = "currentTextBox";
            this.currentTextBox.ReadOnly = true;
            this.currentTextBox.Size = new System.Drawing.Size(65, 20);
            this.currentTextBox.TabIndex = 7;
            this.currentTextBox.TabStop = false;
            this.currentTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // saveButton
            // 
            this.saveButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.saveButton.Location = new System.Drawing.Point(403, 6);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(85, 22);
            this.saveButton.TabIndex = 5;
            this.saveButton.Text = "Save";
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // testCheckBox
            // 
            this.testCheckBox.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.testCheckBox.Appearance = System.Windows.Forms.Appearance.Button;
            this.testCheckBox.Location = new System.Drawing.Point(206, 6);
            this.testCheckBox.Name = "testCheckBox";
            this.testCheckBox.Size = new System.Drawing.Size(85, 22);
            this.testCheckBox.TabIndex = 4;
            this.testCheckBox.Text = "Test";
            this.testCheckBox.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.testCheckBox.Click += new System.EventHandler(this.testCheckBox_Click);
            // 
            // channelComboBox
            // 
            this.channelComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.channelComboBox.Location = new System.Drawing.Point(5, 6);
            this.channelComboBox.Name = "channelComboBox";
            this.channelComboBox.Size = new System.Drawing.Size(151, 21);
            this.channelComboBox.TabIndex = 0;
            this.channelComboBox.SelectionChangeCommitted += new System.EventHandler(this.channelComboBox_SelectionChangeCommitted);
            // 
            // contextMenu
            // 
            this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.graphingMenuItem,
            this.menuItem1,
            this.copyMenuItem,
            this.clearMenuItem,
            this.menuItem2,
            this.saveAsMenuItem});
            this.contextMenu.Name = "contextMenu";
            this.contextMenu.Size = new System.Drawing.Size(137, 104);
            this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenu_Opening);
            // 
            // graphingMenuItem
            // 
            this.graphingMenuItem.Image = global::MonoScan.Properties.Resources.Graphing;
            this.graphingMenuItem.Name = "graphingMenuItem";
            this.graphingMenuItem.Size = new System.Drawing.Size(136, 22);
            this.graphingMenuItem.Text = "Graphing";
            this.graphingMenuItem.Click += new System.EventHandler(this.graphingMenuItem_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Name = "menuItem1";
            this.menuItem1.Size = new System.Drawing.Size(133, 6);
            // 
            // copyMenuItem
            // 
            this.copyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
            this.copyMenuItem.Name = "copyMenuItem";
            this.copyMenuItem.Size = new System.Drawing.Size(136, 22);
            this.copyMenuItem.Text = "Copy";
            this.copyMenuItem.Click += new System.EventHandler(this.copyMenuItem_Click);
            // 
            // clearMenuItem
            // 
            this.clearMenuItem.Image = global::MonoScan.Properties.Resources.Clear;
            this.clearMenuItem.Name = "clearMenuItem";
            this.clearMenuItem.Size = new System.Drawing.Size(136, 22);
            this.clearMenuItem.Text = "Clear";
            this.clearMenuItem.Click += new System.EventHandler(this.clearMenuItem_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Name = "menuItem2";
            this.menuItem2.Size = new System.Drawing.Size(133, 6);
            // 
            // saveAsMenuItem
            // 
            this.saveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
            this.saveAsMenuItem.Name = "saveAsMenuItem";
            this.saveAsMenuItem.Size = new System.Drawing.Size(136, 22);
            this.saveAsMenuItem.Text = "Save As...";
            this.saveAsMenuItem.Click += new System.EventHandler(this.saveAsMenuItem_Click);
            // 
            // mainMenu
            // 
            this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.adaptionsMenuItem});
            this.mainMenu.Location = new System.Drawing.Point(0, 0);
            this.mainMenu.Name = "mainMenu";
            this.mainMenu.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.mainMenu.Size = new System.Drawing.Size(692, 24);
            this.mainMenu.TabIndex = 1;
            this.mainMenu.Visible = false;
            // 
            // adaptionsMenuItem
            // 
            this.adaptionsMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.adaptionsGraphingMenuItem,
            this.menuItem3,
            this.adaptionsCopyMenuItem,
            this.adaptionsClearMenuItem,
            this.menuItem4,
            this.adaptionsSaveAsMenuItem});
            this.adaptionsMenuItem.MergeAction = System.Windows.Forms.MergeAction.Insert;
            this.adaptionsMenuItem.MergeIndex = 2;
            this.adaptionsMenuItem.Name = "adaptionsMenuItem";
            this.adaptionsMenuItem.Size = new System.Drawing.Size(67, 20);
            this.adaptionsMenuItem.Text = "Adaptions";
            this.adaptionsMenuItem.DropDownOpening += new System.EventHandler(this.adaptionsMenuItem_DropDownOpening);
            this.adaptionsMenuItem.DropDownClosed += new System.EventHandler(this.adaptionsMenuItem_DropDownClosed);
            // 
            // adaptionsGraphingMenuItem
            // 
            this.adaptionsGraphingMenuItem.Image = global::MonoScan.Properties.Resources.Graphing;
            this.adaptionsGraphingMenuItem.Name = "adaptionsGraphingMenuItem";
            this.adaptionsGraphingMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.G)));
            this.adaptionsGraphingMenuItem.Size = new System.Drawing.Size(183, 22);
            this.adaptionsGraphingMenuItem.Text = "Graphing   ";
            this.adaptionsGraphingMenuItem.Click += new System.EventHandler(this.graphingMenuItem_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Name = "menuItem3";
            this.menuItem3.Size = new System.Drawing.Size(180, 6);
            // 
            // adaptionsCopyMenuItem
            // 
            this.adaptionsCopyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
            this.adaptionsCopyMenuItem.Name = "adaptionsCopyMenuItem";
            this.adaptionsCopyMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C)));
            this.adaptionsCopyMenuItem.Size = new System.Drawing.Size(183, 22);
            this.adaptionsCopyMenuItem.Text = "Copy   ";
            this.adaptionsCopyMenuItem.Click += new System.EventHandler(this.copyMenuItem_Click);
            // 
            // adaptionsClearMenuItem
            // 
            this.adaptionsClearMenuItem.Image = global::MonoScan.Properties.Resources.Clear;
            this.adaptionsClearMenuItem.Name = "adaptionsClearMenuItem";
            this.adaptionsClearMenuItem.Size = new System.Drawing.Size(183, 22);
            this.adaptionsClearMenuItem.Text = "Clear";
            this.adaptionsClearMenuItem.Click += new System.EventHandler(this.clearMenuItem_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Name = "menuItem4";
            this.menuItem4.Size = new System.Drawing.Size(180, 6);
            // 
            // adaptionsSaveAsMenuItem
            // 
            this.adaptionsSaveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
            this.adaptionsSaveAsMenuItem.Name = "adaptionsSaveAsMenuItem";
            this.adaptionsSaveAsMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
            this.adaptionsSaveAsMenuItem.Size = new System.Drawing.Size(183, 22);
            this.adaptionsSaveAsMenuItem.Text = "Save As...   ";
            this.adaptionsSaveAsMenuItem.Click += new System.EventHandler(this.saveAsMenuItem_Click);
            // 
            // AdaptionsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(692, 253);
            this.ContextMenuStrip = this.contextMenu;
            this.Controls.Add(this.toolPanel);
            this.Controls.Add(this.mainMenu);
            this.MainMenuStrip = this.mainMenu;
            this.Name = "AdaptionsForm";
            this.Text = " Adaptions";
            this.toolPanel.ResumeLayout(false);
            this.toolPanel.PerformLayout();
            this.contextMenu.ResumeLayout(false);
            this.mainMenu.ResumeLayout(false);
            this.mainMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        //
        // methods
        //

        public void Execute()
        {
            // initialize the screen state
            testCheckBox.Checked = false;
            // These resets come before SelectAdaption, which reads graphing to decide whether the
            // new indicators join Controls and reads testCheckBox to choose a plain read over a
            // test.
            graphing = false;
            adaptionIndex = -1;
            zonesAvailable = false;
            groupZones = null;

            // select the first applicable adaption
            channelComboBox.SelectedIndex = 0;
            // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the
            // channel is selected explicitly; this also takes the first measurement and can throw
            // before idle is stopped.
            SelectAdaption(0);

            // Idle is stopped before the timer starts; if starting fails, idle is restarted and
            // the exception rethrown, and started stays false so Dispose does not restart idle a
            // second time.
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

        //
        // protected
        //

        protected void SelectAdaption(int index)
        {
            // remember the selected adaption
            adaptionIndex = index;

            // get adaption specification
            XmlNode adaptionXmlNode = adaptionXmlNodeList[index];
            // A non-numeric Code throws here; from Execute that reaches the caller, and from a
            // channel change it closes the form.
            adaptionCode = (byte) int.Parse(Configuration.GetXmlNodeAttribute(
                adaptionXmlNode, "Code"));

            // get the adaption range limits
            XmlNode rangeXmlNode = Configuration.FindXmlNode(adaptionXmlNode, "Range");
            // Without a Range node the new value may be anything from 0 to 65535; a Min or Max
            // outside that span makes ushort.Parse throw.
            if (rangeXmlNode != null)
            {
                minValue = ushort.Parse(Configuration.GetXmlNodeAttribute(
                    rangeXmlNode, "Min"));
                maxValue = ushort.Parse(Configuration.GetXmlNodeAttribute(
                    rangeXmlNode, "Max"));
            }
            else
            {
                // the full unsigned word range
                minValue = 0;
                maxValue = ushort.MaxValue;
            }

            // get the zone definitions from the configuration
            ArrayList list = new ArrayList();

            XmlNode zonesXmlNode = Configuration.FindXmlNode(
                adaptionXmlNode, "Zones");

            if (zonesXmlNode != null)
            {
                // for each zone definition...
                XmlNodeList zoneXmlNodeList = zonesXmlNode.ChildNodes;
                // Each child node is offered to CreateZoneIndicator and nodes it returns null for
                // are skipped, so indicator order follows configuration order.
                for (int i = 0; i < zoneXmlNodeList.Count; i++)
                {
                    XmlNode zoneXmlNode = zoneXmlNodeList[i];

                    // create the associated zone indicator
                    ZoneIndicator zoneIndicator = CreateZoneIndicator(zoneXmlNode);
                    if (zoneIndicator != null)
                    {
                        list.Add(zoneIndicator);
                    }
                }
            }
            else
            {
                // no zones
                // give three 'Invalid Definition' indicators
                ZoneTextIndicator unknownZoneTextIndicator;
                // Code 0 never passes the 1-based range test in MeasureAdaption, so these
                // placeholders get no zone type and show a not-available value while indicators
                // are displayed.
                unknownZoneTextIndicator = new ZoneTextIndicator();
                unknownZoneTextIndicator.Code = 0;
                list.Add(unknownZoneTextIndicator);
                unknownZoneTextIndicator = new ZoneTextIndicator();
                unknownZoneTextIndicator.Code = 0;
                list.Add(unknownZoneTextIndicator);
                unknownZoneTextIndicator = new ZoneTextIndicator();
                unknownZoneTextIndicator.Code = 0;
                list.Add(unknownZoneTextIndicator);
            }

            // convert the ArrayList into an array
            zoneIndicators = (ZoneIndicator[])
                list.ToArray(typeof(ZoneIndicator));

            // The same list is reused to collect graph lines, so it must be emptied first.
            list.Clear();

            // for each zone indicator...
            for (int j = 0; j < zoneIndicators.Length; j++)
            {
                // if it's a graph zone indicator...
                ZoneNumericIndicator zoneNumericIndicator =
                    zoneIndicators[j] as ZoneNumericIndicator;
                // Only numeric indicators get a graph line, in indicator order; MeasureAdaption
                // relies on that order to pair each numeric indicator with its entry in
                // zoneGraph.Zones.
                if (zoneNumericIndicator != null)
                {
                    // create a graph line from it
                    ZoneNumeric graphZone = CreateGraphZone(zoneNumericIndicator);

                    list.Add(graphZone);
                }
            }

            zoneGraph.Zones = (ZoneNumeric[])
                list.ToArray(typeof(ZoneNumeric));

            // Sized to the graph line count so MeasureAdaption can fill one slot per line on each
            // tick.
            graphZones = new int[list.Count];

            zoneTypesSet = false;

            // leave test mode on adaption switch
            testCheckBox.Checked = false;
            // Unchecking in code raises no Click, so the edit box is unlocked here directly
            // instead of through testCheckBox_Click.
            newTextBox.ReadOnly = false;

            // Measured before the indicators join Controls, so they already carry values or
            // not-available text when first shown; true seeds the edit box from the read value.
            MeasureAdaption(true);

            // if displaying zone indicators...
            if (!graphing)
            {
                // While graphing, the new indicators are kept out of Controls;
                // graphingMenuItem_Click adds them when the view switches back.
                SuspendLayout();
                    // remove and dispose the old zone indicators
                    for (int i = Controls.Count - 1; i >= 0; i--)
                    {
                        // The loop runs backwards because disposing a child control removes it
                        // from Controls, which would otherwise shift the indices still to be
                        // visited.
                        if (Controls[i] is ZoneIndicator)
                        {
                            Controls[i].Dispose();
                        }
                    }

                    // add the new zone indicators
                    Controls.AddRange(zoneIndicators);
                ResumeLayout();
            }
        }

        protected void UnselectAdaption(int index)
        {
            zoneGraph.ClearValues();

            zonesAvailable = false;
            groupZones = null;
            graphZones = null;

            zoneIndicators = null;

            // indicate we are unselected
            adaptionIndex = -1;
        }

        // note: on entry
        //       'setNewValue' is true if we'd like to set the "New value" editbox
        //       for first measurement after a switch
        protected void MeasureAdaption(bool setNewValue)
        {
            // find out what the current adaption is
            // and also what the zones are
            ushort value;

            MonoComm.Status status;
            // Test mode passes the clamped edit box value to TestGroupAdaption on every call;
            // otherwise only GetGroupAdaption is made. Both may replace groupZones through the ref
            // argument.
            if (testCheckBox.Checked)
            {
                // GetNewValue clamps to the channel range, which lies within 0..65535, so this
                // cast cannot wrap.
                ushort newValue = (ushort) GetNewValue();
                status = MonoComm.Vag.TestGroupAdaption(adaptionCode, newValue,
                    out value, ref groupZones);
            }
            else
            {
                status = MonoComm.Vag.GetGroupAdaption(adaptionCode,
                    out value, ref groupZones);
            }

            // Only Ok and ReadFailed are handled; any other status is thrown as
            // MonoComm.Exception, which OnIdle turns into closing the form.
            if (status == MonoComm.Status.Ok)
            {
                // update screen features derived from returned adaption value

                // show the current value
                currentTextBox.BackColor = SystemColors.Window;
                currentTextBox.Text = value.ToString();

                // Lets graphingMenuItem_Click redraw the indicators from groupZones without taking
                // a new measurement.
                zonesAvailable = true;

                // are the zone indicator types not yet set?
                if (!zoneTypesSet)
                {
                    // establish the 'type' of each zone indicator...
                    int i = 0;  // index into 'zoneIndicators'
                    int j = 0;  // index into 'zoneGraph.Zones'
                    for (; i < zoneIndicators.Length; i++)
                    {
                        ZoneIndicator zoneIndicator = zoneIndicators[i];

                        // if the zone has a valid ID...
                        // note: can come about if display template has an invalid ID
                        if (zoneIndicator.Code > 0 &&
                            zoneIndicator.Code <= groupZones.Length)
                        {
                            // Example: Code 3 with five returned zones reads groupZones[2]; Code 6
                            // or 0 leaves that indicator's type unset.
                            Zone zone = groupZones[
                                zoneIndicator.Code - 1];    // 1-based to 0-based
                            SetZoneIndicatorType(zoneIndicator,
                                zone.Type, zoneTypesXmlNode);
                        }

                        // if the indicator relates to a graph zone
                        ZoneNumericIndicator zoneNumericIndicator =
                            zoneIndicator as ZoneNumericIndicator;
                        if (zoneNumericIndicator != null)
                        {
                            ZoneNumeric graphZone = zoneGraph.Zones[j];

                            SetGraphZoneType(graphZone, zoneNumericIndicator);

                            j++;
                        }
                    }

                    // Set only on the Ok path, so after a ReadFailed the types are tried again on
                    // the next good read.
                    zoneTypesSet = true;
                }

                // update the selected adaption display

                // if displaying zone indicators...
                if (!graphing)
                {
                    // Indicators are updated only while visible; a hidden set is refreshed from
                    // groupZones when the view switches back.
                    int i;

                    for (i = 0; i < zoneIndicators.Length; i++)
                    {
                        ZoneIndicator zoneIndicator = zoneIndicators[i];

                        // if the zone is available...
                        if (zoneIndicator.Code > 0 &&
                            zoneIndicator.Code <= groupZones.Length)
                        {
                            // display the zone indicator's current value
                            Zone zone = groupZones[zoneIndicator.Code - 1];
                                // 1-based to 0-based

                            SetZoneIndicatorValue(zoneIndicator, ref zone);
                        }
                        else   // indicator graph ID is invalid
                        {
                            zoneIndicator.SetNotAvailableValue();
                        }
                    }
                }

                // set all graphing lines' values at once

                uint tickCount = Win32.GetTickCount();

                // Graph lines are fed on every tick in both views, so the history is already
                // filled when graphing is turned on.
                int count = zoneGraph.Zones.Length;
                for (int i = 0; i < count; i++)
                {
                    ZoneNumeric graphZone = zoneGraph.Zones[i];

                    // if the zone is available...
                    if (graphZone.Code > 0 &&
                        graphZone.Code <= groupZones.Length)
                    {
                        Zone zone = groupZones[graphZone.Code - 1]; // 1-based to 0-based

                        // SetGraphZoneValue writes the plotted value straight into this tick's
                        // slot of graphZones.
                        SetGraphZoneValue(graphZone, out graphZones[i],
                            ref zone);
                    }
                    else  // graph ID invalid
                    {
                        // avoid drawing a point for this line
                        graphZones[i] = int.MinValue;
                    }
                }

                // line up the points and draw them
                zoneGraph.AddValues((int)tickCount, graphZones);

                if (setNewValue)
                {
                    // initialize the "New value" editbox to the current adaption value
                    SetNewValue(value);
                }
            }
            else if (status == MonoComm.Status.ReadFailed)
            {
                // the adaption could not be read

                // indicate unavailable in textbox
                currentTextBox.BackColor = SystemColors.Control;
                // NA on a grey background marks a failed read, while the previous groupZones array
                // is left as it was.
                currentTextBox.Text = "NA";

                zonesAvailable = false;

                // display a 'not available' value

                // if displaying zone indicators...
                if (!graphing)
                {
                    for (int i = 0; i < zoneIndicators.Length; i++)
                    {
                        zoneIndicators[i].SetNotAvailableValue();
                    }
                }

                // AddValues is still called, with every slot set to int.MinValue, so no line gets
                // a point for this tick.
                uint tickCount = Win32.GetTickCount();
                int count = zoneGraph.Zones.Length;
                for (int i = 0; i < count; i++)
                {
                    graphZones[i] = int.MinValue;
                }
                zoneGraph.AddValues((int)tickCount, graphZones);

                // Integer midpoint: with no Range node (0 + 65535) / 2 gives 32767; with Min 10
                // and Max 20 it gives 15.
                if (setNewValue)
                {
                    // initialize the "New value" editbox to the middle value
                    SetNewValue((minValue + maxValue) / 2);
                }
            }
            else  // failure of a less clear-cut kind
            {
                // treat as hard error
                throw new MonoComm.Exception(status);
            }
        }

        //
        // protected virtuals
        //

        protected override void OnIdle()
        {
            try
            {
                // false keeps whatever the user has typed; only the first measurement after a
                // channel switch overwrites the edit box.
                MeasureAdaption(false);

                base.OnIdle();
            }
            catch (Exception exception)
            {
                // Any failure, including a status other than Ok or ReadFailed, closes the form
                // before it is reported.
                Close();
                scanner.MainForm.HandleException("Could not keep adaption reading", exception);
            }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            // if we have been set up to show zone indicators...
            if (!graphing &&
                zoneIndicators != null && zoneIndicators.Length != 0)
            {
                // lay them out
                Rectangle clientRectangle = ClientRectangle;
                // Indicators fill the client area below the tool panel; with the designer size of
                // 692 by 253 and a 32-pixel panel, that is a 692 by 221 rectangle starting at y
                // 32. While graphing, the docked graph takes this space instead.
                Rectangle displayRectangle = new Rectangle(clientRectangle.Left,
                    toolPanel.Bottom,
                    clientRectangle.Width, clientRectangle.Bottom - toolPanel.Bottom);
                LayoutZoneIndicators(zoneIndicators, displayRectangle);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Idle is restarted only if Execute got as far as starting the timer; each step
                // swallows its own failure so the rest of disposal still runs.
                if (started)
                {
                    try
                    {
                        idleTimer.Stop();
                    }
                    catch
                    {
                    }

                    try
                    {
                        scanner.StartIdle();
                    }
                    catch
                    {
                    }

                    started = false;
                }

                if (scanner != null)
                {
                    {
                        try
                        {
                            // A new delegate with the same target and method compares equal, so
                            // this removes the handler added in the constructor.
                            scanner.MainForm.SettingsChanged -= new EventHandler(OnSettingsChanged);
                        }
                        catch
                        {
                        }
                    }
                }

                if (zoneGraph != null)
                {
                    // Disposed explicitly because the graph is not a child control while the
                    // indicators are shown, so the form's own disposal would not reach it then.
                    zoneGraph.Dispose();
                }

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        //
        // private events
        //

        private void channelComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            try
            {
                int index = channelComboBox.SelectedIndex;
                // Reselecting the current channel does nothing, so its graph history and edit box
                // contents are kept.
                if (index != adaptionIndex)
                {
                    UnselectAdaption(index);
                    SelectAdaption(index);
                }
            }
            catch (Exception exception)
            {
                Close();
                scanner.MainForm.HandleException("Could not select adaption channel",
                    exception);
            }
        }

        private void testCheckBox_Click(object sender, EventArgs e)
        {
            // the new value can't be edited while it is being tested
            if (testCheckBox.Checked)
            {
                // Locked while testing because every idle tick sends the edit box value to the
                // unit; unchecking unlocks it again.
                newTextBox.ReadOnly = true;
            }
            else
            {
                newTextBox.ReadOnly = false;
            }
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The workshop code comes from the main form and is shown in the confirmation, so
                // the user sees what accompanies the save.
                uint workshopCode = scanner.MainForm.WorkshopCode;
                // Clamped by GetNewValue, which may also rewrite the edit box before the
                // confirmation shows the value.
                ushort newValue = (ushort) GetNewValue();

                // ask for confirmation before writing to the control unit
                string message = string.Format(
                    "Adaption value {0} will be saved to control unit\n\nWorkshop Code : {1}",
                    newValue, workshopCode);
                DialogResult dialogResult = scanner.MainForm.ShowDialogBox(
                    scanner.MainForm, message, MessageFormButtons.OkCancel,
                    MessageFormIcon.Exclamation, ShowDialogOptions.Throw);
                if (dialogResult == DialogResult.Cancel)
                {
                    return;
                }

                // Popped in finally, so the status message is cleared whether the save succeeds or
                // throws.
                int statusMessageId = scanner.MainForm.PushStatusMessage("Saving adaption");
                try
                {
                    ushort value;
                    Zone[] zones = null;
                    // Only the status is checked; the returned value and zones are discarded, and
                    // later idle reads show the unit's state.
                    MonoComm.Status status = MonoComm.Vag.SaveGroupAdaption(workshopCode,
                        adaptionCode, newValue, out value, ref zones);
                    if (status != MonoComm.Status.Ok)
                    {
                        throw new MonoComm.Exception(status);
                    }
                }
                finally
                {
                    scanner.MainForm.PopStatusMessage(statusMessageId);
                }
            }
            catch (Exception exception)
            {
                scanner.MainForm.HandleException("Could not save adaption value", exception);
            }
        }

        // note: on entry text box contains valid numeric text
        //       (except when empty)
        //       
        // note: 'KeyDown' includes all keys, 'KeyPress' only non-control

        // note: fires when the control receives the keypress
        private void newTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the arrows, Home, End, Delete, Backspace and the top-row digit keys reach the
            // text box; numeric-keypad digits, minus signs and letters are suppressed, which
            // limits typed text to non-negative digits for GetNewValue.
            if (e.KeyCode == Keys.Up)
            {
                // Up steps by 1, or by 10 with Ctrl, and SetNewValue clamps the result; with no
                // Range node, 65530 plus 10 becomes 65535.
                int newValue = GetNewValue();
                if (e.Control)
                {
                    // control modifier provides a ten times boost
                    newValue += 10;
                }
                else
                {
                    newValue++;
                }
                SetNewValue(newValue);

                // suppress windows processing
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Down)
            {
                // Down mirrors Up; with a Range Min of 10, a value of 15 stepped down with Ctrl
                // gives 5, which SetNewValue raises to 10.
                int newValue = GetNewValue();
                if (e.Control)
                {
                    // control modifier provides a ten times boost
                    newValue -= 10;
                }
                else
                {
                    newValue--;
                }
                SetNewValue(newValue);

                // suppress windows processing
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Left)
            {
                // let windows process the key
                e.SuppressKeyPress = false;
            }
            else if (e.KeyCode == Keys.Right)
            {
                // let windows process the key
                e.SuppressKeyPress = false;
            }
            else if (e.KeyCode == Keys.Home)
            {
                // let windows process the key
                e.SuppressKeyPress = false;
            }
            else if (e.KeyCode == Keys.End)
            {
                // let windows process the key
                e.SuppressKeyPress = false;
            }
            else if (e.KeyCode == Keys.Delete)
            {
                // let windows process the key
                e.SuppressKeyPress = false;
            }
            else if (e.KeyCode == Keys.Back)
            {
                // let windows process the key
                e.SuppressKeyPress = false;
            }
            else if ((e.KeyCode >= Keys.D0) && (e.KeyCode <= Keys.D9))
            {
                // let windows process the key
                e.SuppressKeyPress = false;
            }
            else
            {
                // suppress windows processing
                e.SuppressKeyPress = true;
            }
        }

        private void newUpCheckBox_Click(object sender, EventArgs e)
        {
            // Update repaints the button in its pressed state before the 100 ms sleep, which
            // blocks the UI thread; the step is then applied and the button released and
            // repainted.
            newUpCheckBox.Update();

            // "timeout" after holding down for 1/10th second
            System.Threading.Thread.Sleep(100);

            int newValue = GetNewValue();
            // GetNewValue clamps first and SetNewValue clamps again, so clicking at maxValue
            // leaves the value unchanged.
            SetNewValue(newValue + 1);

            newUpCheckBox.Checked = false;
            newUpCheckBox.Update();
            // Focus returns to the edit box with nothing selected, so the arrow keys keep working
            // there.
            newTextBox.Focus();
            newTextBox.SelectionLength = 0;
        }

        /// <summary>
        /// Same sequence as newUpCheckBox_Click with a step of -1; at minValue the value stays put.
        /// </summary>
        private void newDownCheckBox_Click(object sender, EventArgs e)
        {
            newDownCheckBox.Update();

            // "timeout" after holding down for 1/10th second
            System.Threading.Thread.Sleep(100);

            int newValue = GetNewValue();
            SetNewValue(newValue - 1);

            newDownCheckBox.Checked = false;
            newDownCheckBox.Update();
            newTextBox.Focus();
            newTextBox.SelectionLength = 0;
        }

        /// <summary>
        /// Check and enable states are set each time the menu opens, not when graphing changes, so
        /// they always match the current view.
        /// </summary>
        private void adaptionsMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // ensure the "Adaptions" menu gets its checkmark bitmaps right
            adaptionsGraphingMenuItem.Checked = graphing;

            // it is not at all useful to clear graph more than once
            adaptionsClearMenuItem.Enabled = graphing;
        }

        private void adaptionsMenuItem_DropDownClosed(object sender, EventArgs e)
        {
            // ensure the "Adaptions" menu doesn't hold back the context menus clear
            adaptionsClearMenuItem.Enabled = true;
        }

        private void contextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // ensure the context menu graphing item is correct
            graphingMenuItem.Checked = graphing;

            // it is not at all useful to clear graph more than once
            clearMenuItem.Enabled = graphing;
        }

        private void graphingMenuItem_Click(object sender, System.EventArgs e)
        {
            try
            {
                // 'refresh' the application, closing the context menu
                Application.Update();

                if (graphing)
                {
                    graphing = false;

                    // if measurement worked...
                    // display the current indicator values
                    if (zonesAvailable)
                    {
                        // Indicators were not updated while hidden, so they are refreshed from the
                        // last groupZones before being shown; if the last read failed, they all
                        // show not-available.
                        int count = zoneIndicators.Length;
                        for (int i = 0; i < count; i++)
                        {
                            ZoneIndicator zoneIndicator = zoneIndicators[i];

                            // if the ID of the zone indicator is valid...
                            if (zoneIndicator.Code > 0 &&
                                zoneIndicator.Code <= groupZones.Length)
                            {
                                // display the zone indicator's current value
                                Zone zone = groupZones[zoneIndicator.Code - 1];
                                    // 1-based to 0-based
                                SetZoneIndicatorValue(zoneIndicator, ref zone);
                            }
                            else   // available zone but indicator graph ID is invalid
                            {
                                zoneIndicator.SetNotAvailableValue();
                            }
                        }
                    }
                    else   // zones are not available
                    {
                        int count = zoneIndicators.Length;
                        for (int i = 0; i < count; i++)
                        {
                            zoneIndicators[i].SetNotAvailableValue();
                        }
                    }

                    SuspendLayout();
                        // remove the graph
                        for (int i = Controls.Count - 1; i >= 0; i--)
                        {
                            if (Controls[i] is ZoneGraph)
                            {
                                // The graph is removed but not disposed, because the same instance
                                // is reused on the next switch and disposed with the form.
                                Controls.RemoveAt(i);
                            }
                        }

                        // add the zone indicators
                        Controls.AddRange(zoneIndicators);
                    ResumeLayout();
                }
                else
                {
                    graphing = true;

                    SuspendLayout();
                        // remove the zone indicators
                        for (int i = Controls.Count - 1; i >= 0; i--)
                        {
                            if (Controls[i] is ZoneIndicator)
                            {
                                // Indicators are removed without disposal so the same instances
                                // can be added back when graphing is switched off.
                                Controls.RemoveAt(i);
                            }
                        }

                        // add the graph and the tool panel
                        Controls.Add(zoneGraph);
                        Controls.Add(toolPanel);
                    ResumeLayout();
                }
            }
            catch (Exception exception)
            {
                Close();
                scanner.MainForm.HandleException("Could not switch adaptions views",
                    exception);
            }
        }

        private void copyMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // 'refresh' the application, closing the context menu
                Application.Update();

                // Write(TextWriter) fills the builder through a StringWriter; the text follows the
                // current view, either graph data or indicator lines.
                StringBuilder stringBuilder = new StringBuilder();
                using (StringWriter stringWriter = new StringWriter(stringBuilder))
                {
                    Write(stringWriter);
                }
                // true keeps the text on the clipboard after the application exits.
                Clipboard.SetDataObject(stringBuilder.ToString(), true);
            }
            catch (Exception exception)
            {
                scanner.MainForm.HandleException("Could not export adaption channel",
                    exception);
            }
        }

        private void saveAsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // 'refresh' the application, closing the context menu
                Application.Update();

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = " Save Adaptions";
                // The binary .msg format is offered only while graphing; text is always available.
                if (graphing)
                {
                    saveFileDialog.DefaultExt = "msg";
                    saveFileDialog.Filter =
                        "Graph Files (*.msg)|*.msg|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                }
                else
                {
                    saveFileDialog.DefaultExt = "txt";
                    saveFileDialog.Filter =
                        "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                }
                saveFileDialog.FilterIndex = 1;
                DialogResult dialogResult = scanner.MainForm.ShowDialogFile(
                    scanner.MainForm, saveFileDialog, ShowDialogOptions.Throw);
                if (dialogResult == DialogResult.Cancel)
                {
                    return;
                }

                // The extension, not the chosen filter, decides the format in Write; a name such
                // as 'log.csv' makes Write throw an unsupported file type error.
                string fileType = Path.GetExtension(saveFileDialog.FileName);

                // save to a temporary file name...
                if (File.Exists(saveFileDialog.FileName))
                {
                    string tempFileName = saveFileDialog.FileName + ".tmp";
                    // The temporary file sits beside the target, its name plus .tmp, so
                    // File.Replace stays on one volume.
                    FileStream fileStream = new FileStream(tempFileName,
                        FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
                    // A failed write leaves the existing file untouched, because the target is
                    // replaced only after the temporary stream has been written and closed.
                    try
                    {
                        using (fileStream)
                        {
                            Write(fileType, fileStream);
                        }

                        // ...and on success rename it to the desired name
                        File.Replace(tempFileName, saveFileDialog.FileName, null);
                    }
                    catch
                    {
                        // get rid of half-baked file
                        File.Delete(tempFileName);
                        throw;
                    }
                }
                else
                {
                    // save to a new file name
                    // (create the file if it doesn't already exist)
                    FileStream fileStream = new FileStream(saveFileDialog.FileName,
                        FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
                    // CreateNew fails if the file appeared after the existence check; the stream
                    // is opened before this try, so that failure deletes nothing.
                    try
                    {
                        using (fileStream)
                        {
                            Write(fileType, fileStream);
                        }
                    }
                    catch
                    {
                        // get rid of half-baked file
                        File.Delete(saveFileDialog.FileName);
                        throw;
                    }
                }
            }
            catch (Exception exception)
            {
                scanner.MainForm.HandleException("Could not save adaptions", exception);
            }
        }

        private void clearMenuItem_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Ignored outside graphing, which covers the main-menu item that is re-enabled
                // after its drop-down closes.
                if (graphing)
                {
                    // 'refresh' the application, closing the context menu
                    Application.Update();

                    zoneGraph.ClearValues();
                }
            }
            catch (Exception exception)
            {
                Close();
                scanner.MainForm.HandleException("Could not clear graph", exception);
            }
        }

        //
        // private - event handlers
        //

        private void OnSettingsChanged(
            object sender, EventArgs eventArgs)
        {
            try
            {
                // Mirrors the settings applied in the constructor; the fixed time weight and time
                // scale are left alone.
                zoneGraph.Capacity = scanner.MainForm.GraphCapacity;
                zoneGraph.BlackBackground = scanner.MainForm.GraphBlackBackground;
                zoneGraph.CursorType = scanner.MainForm.GraphCursorType;
            }
            catch (Exception exception)
            {
                Close();
                scanner.MainForm.HandleException("Could not apply options", exception);
            }
        }

        //
        // private
        //

        private string GetCaption()
        {
            // reuse the channel selector title
            // remove the leading space
            return string.Format("Adaption '{0}' : {1}",
                channelComboBox.Text.Remove(0, 1),
                currentTextBox.Text);
        }

        /// <summary>
        /// Reads the edit box, clamps it and writes any correction back, so the box shows the value
        /// in use. Empty text counts as 0, and '70000' with no Range node returns 65535 and puts
        /// 65535 in the box. Text that is not an integer makes int.Parse throw.
        /// </summary>
        private int GetNewValue()
        {
            int newValue;
            if (newTextBox.Text == "")
            {
                newValue = 0;
                newTextBox.Text = "0";
            }
            else
            {
                newValue = int.Parse(newTextBox.Text);
            }

            // force the new value to be in range
            if (newValue < minValue)
            {
                newValue = minValue;
                newTextBox.Text = minValue.ToString();
            }
            else if (newValue > maxValue)
            {
                newValue = maxValue;
                newTextBox.Text = maxValue.ToString();
            }
            return newValue;
        }

        /// <summary>
        /// Clamps without reading the box, so callers may pass out-of-range sums such as the
        /// current value plus 10.
        /// </summary>
        private void SetNewValue(int newValue)
        {
            // force the new value to be in range
            if (newValue < minValue)
            {
                newValue = minValue;
            }
            else if (newValue > maxValue)
            {
                newValue = maxValue;
            }
            newTextBox.Text = newValue.ToString();
        }

        /// <summary>
        /// The extension is compared case-insensitively, so '.MSG' also writes the binary format.
        /// </summary>
        private void Write(string fileType, FileStream fileStream)
        {
            if (string.Equals(fileType, ".msg",
                StringComparison.OrdinalIgnoreCase))
            {
                // Disposing the writer also closes fileStream; the caller's using then disposes it
                // again, which FileStream allows.
                using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                {
                    Write(binaryWriter);
                }
            }
            else if (string.Equals(fileType, ".txt",
                StringComparison.OrdinalIgnoreCase))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    Write(streamWriter);
                }
            }
            else
            {
                throw new Exception(
                    string.Format("Unsupported file type '{0}'", fileType));
            }
        }

        private void Write(TextWriter textWriter)
        {
            // GetCaption drops the combo's leading space; for the item ' Adaption 5' with a
            // current value of 750, the first line reads Adaption 'Adaption 5' : 750, indented by
            // five spaces.
            textWriter.Write("\r\n     {0}\r\n", GetCaption());

            if (graphing)
            {
                textWriter.Write("\r\n");
                zoneGraph.Write(textWriter);
            }
            else
            {
                // Each indicator is written through TextWriter.Write(object), which uses its
                // ToString, one indented line per indicator.
                for (int i = 0; i < zoneIndicators.Length; i++)
                {
                    textWriter.Write("\r\n     ");
                    textWriter.Write(zoneIndicators[i]);
                }
            }

            textWriter.Write("\r\n");
        }

        private void Write(BinaryWriter binaryWriter)
        {
            // Binary layout: the caption as a length-prefixed string from BinaryWriter, followed
            // by the graph's own data.
            binaryWriter.Write(GetCaption());
            zoneGraph.Write(binaryWriter);
        }
    }
}

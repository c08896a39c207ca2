/*
 * Shows live readings for one item chosen from a combo box that lists configured groups first and
 * then single zones. The chosen item decides whether a group is read by its code or one zone is
 * read by its code. Execute selects the first item, stops the scanner's idle work and starts the
 * idle timer. Each OnIdle tick then calls MeasureZones, which feeds either the indicator controls
 * or the shared ZoneGraph, depending on the graphing flag. Copy and Save As write a caption plus
 * indicator text or graph data. Any failure in measuring or switching closes the form, and Dispose
 * undoes the setup.
 */
#region Using Directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using Indicators = MonoScan.Indicators;

#endregion

namespace MonoScan.Scanners.Vag
{
    // Measurements form class //

    public class MeasurementsForm : ZonesForm
    {
        #region Private Fields

        /// <summary>
        /// Null only on the designer path of the constructor; every other member expects it to be
        /// set.
        /// </summary>
        private Scanner scanner;

        /// <summary>
        /// Configuration node whose Groups/Group and Zones/Zone children fill the combo box in the
        /// constructor.
        /// </summary>
        private XmlNode xmlNode;

        /// <summary>
        /// Combo box items below this index are groups; items at or above it are zones, offset by
        /// this count into zoneXmlNodeList. With 3 groups and 2 zones, item 4 maps to
        /// zoneXmlNodeList[1].
        /// </summary>
        private int groupCount;
        /// <summary>
        /// Either list stays null when its Measurements flag is not passed or the configuration has
        /// no matching nodes.
        /// </summary>
        private XmlNodeList groupXmlNodeList;
        private XmlNodeList zoneXmlNodeList;

        /// <summary>
        /// Type definitions taken from the main form's configuration and passed to
        /// SetZoneIndicatorType when group zones get their types.
        /// </summary>
        private XmlNode zoneTypesXmlNode;

        private System.ComponentModel.IContainer components;

        private ToolPanel toolPanel;

        private ComboBox groupComboBox;
        private CheckBox basicSettingsCheckBox;

        /// <summary>
        /// Hidden strip whose Measurements item is set to merge by insertion at index 2; it holds
        /// the same commands as the context menu and shares its handlers.
        /// </summary>
        private MenuStrip mainMenu;
        private ToolStripMenuItem measurementsMenuItem;
        private ToolStripMenuItem measurementsGraphingMenuItem;
        private ToolStripSeparator menuItem3;
        private ToolStripMenuItem measurementsCopyMenuItem;
        private ToolStripMenuItem measurementsClearMenuItem;
        private ToolStripSeparator menuItem4;
        private ToolStripMenuItem measurementsSaveAsMenuItem;

        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem graphingMenuItem;
        private ToolStripMenuItem copyMenuItem;
        private ToolStripMenuItem saveAsMenuItem;
        private ToolStripSeparator menuItem1;
        private ToolStripMenuItem clearMenuItem;
        private ToolStripSeparator menuItem2;

        /// <summary>
        /// Set only after Execute has started the timer; Dispose checks it before closing the
        /// group, stopping the timer and restarting scanner idle work.
        /// </summary>
        private bool started;

        /// <summary>
        /// Normal or Basic; passed only to the non-Vag2000 group read, and it also chooses the
        /// caption wording in GetCaption.
        /// </summary>
        private MonoComm.Vag.MeasurementMode measurementMode;

        /// <summary>
        /// Selected combo index, or -1 while nothing is selected; MeasureZones branches on it.
        /// </summary>
        private int index;
        /// <summary>
        /// Parsed from the Code attribute; the byte cast keeps only the low eight bits, so 300
        /// becomes 44.
        /// </summary>
        private byte groupCode;
        private byte zoneCode;
        /// <summary>
        /// When true, only the graph is shown and the indicators are not updated. The graph still
        /// receives a value on every pass.
        /// </summary>
        private bool graphing;

        private ZoneGraph zoneGraph;
        private Indicators.ZoneIndicator[] zoneIndicators;

        /// <summary>
        /// Types are applied once per selection, after the first successful group read, and cleared
        /// again when the selection or the mode changes.
        /// </summary>
        private bool zoneTypesSet;
        /// <summary>
        /// Records whether the last read succeeded; used to refill the indicators when leaving
        /// graph view.
        /// </summary>
        private bool zonesAvailable;
        /// <summary>
        /// Passed by ref to the group read calls; set to null whenever the selection or the mode
        /// changes.
        /// </summary>
        private MonoComm.Vag.Zone[] groupZones;
        /// <summary>
        /// Last raw 16-bit reading for a single zone, kept so the indicator can be refilled after
        /// graph view.
        /// </summary>
        private UInt16 zoneValue;
        /// <summary>
        /// One slot for each graph zone, in the same order as zoneGraph.Zones; int.MinValue marks a
        /// missing value.
        /// </summary>
        private int[] graphZones;

        #endregion

        #region Constructors

        /// <summary>
        /// With a null scanner, only the controls and an empty graph are built, for the designer.
        /// Otherwise the combo box is filled from the configuration, the graph takes the main
        /// form's settings, and a minimum size is computed. The constructor throws when no group
        /// and no zone is configured.
        /// </summary>
        public MeasurementsForm(Measurements measurements, Scanner scanner, XmlNode xmlNode)
        {
            // Check scanner
            if (scanner == null)
            {
                // Initialize form without scanner for designer support
                InitializeComponent();

                // Create Zone Graph
                this.zoneGraph = new ZoneGraph();

                // Leaves scanner, the XML lists and the graph settings unset; the form is not
                // meant to measure in this state.
                return;
            }
            this.scanner = scanner;

            // Keep XML node
            this.xmlNode = xmlNode;

            // Initialize form
            InitializeComponent();

            // Load group menu items
            if ((measurements & Measurements.Groups) != 0)
            {
                // Each group becomes one combo item, in document order, so its combo index equals
                // its index in this list.
                this.groupXmlNodeList = Configuration.FindXmlNodes(xmlNode, "Groups/Group");
                if (this.groupXmlNodeList != null)
                    for (int i = 0; i < this.groupXmlNodeList.Count; i++)
                    {
                        XmlNode groupXmlNode = this.groupXmlNodeList[i];
                        string caption = Configuration.FindXmlNodeAttribute(groupXmlNode, "Caption");
                        // Without a Caption attribute the Code is used, so Code 7 gives the item "
                        // Group 7".
                        if (caption == null)
                            caption = "Group " + Configuration.GetXmlNodeAttribute(groupXmlNode, "Code");
                        // The leading space is part of every item; GetCaption strips exactly one
                        // character to undo it.
                        this.groupComboBox.Items.Add(" " + caption);
                    }
            }
            // Read before zones are appended, so it counts groups only.
            this.groupCount = this.groupComboBox.Items.Count;

            // Load zone menu items
            if ((measurements & Measurements.Zones) != 0)
            {
                this.zoneXmlNodeList = Configuration.FindXmlNodes(xmlNode, "Zones/Zone");
                if (this.zoneXmlNodeList != null)
                    for (int i = 0; i < this.zoneXmlNodeList.Count; i++)
                    {
                        XmlNode zoneXmlNode = this.zoneXmlNodeList[i];
                        string caption = Configuration.FindXmlNodeAttribute(zoneXmlNode, "Caption");
                        if (caption == null)
                            caption = "Zone " + Configuration.GetXmlNodeAttribute(zoneXmlNode, "Code");
                        this.groupComboBox.Items.Add(" " + caption);
                    }
            }

            // Check measurements
            if (this.groupComboBox.Items.Count == 0)
                throw new Exception("No groups or zones are specified in the configuration");

            // Keep zone types XML node
            this.zoneTypesXmlNode = Configuration.FindXmlNode(this.scanner.MainForm.XmlNode, "Vag/ZoneTypes");

            // Create Zone Graph
            this.zoneGraph = new ZoneGraph();
            // Copied from the main form here and copied again in OnSettingsChanged whenever the
            // settings change.
            this.zoneGraph.Capacity = this.scanner.MainForm.GraphCapacity;
            this.zoneGraph.BlackBackground = this.scanner.MainForm.GraphBlackBackground;
            this.zoneGraph.CursorType = this.scanner.MainForm.GraphCursorType;
            this.zoneGraph.TimeWeight = -3;
            this.zoneGraph.Dock = DockStyle.Fill;
            this.zoneGraph.TabIndex = 1;

            // Hook scanner events
            this.scanner.MainForm.SettingsChanged += OnSettingsChanged;

            // Size controls
            Size toolPanelMinimumSize;
            // Under Vag1281 with groups, the panel must fit the combo box and the right-anchored
            // checkbox: 10 + 175 + (588 - 491) = 282 pixels wide. Otherwise it must fit only the
            // combo box, with equal 5-pixel margins: 5 + 175 = 180.
            if (this.scanner.MainForm.ConnectionProtocol == Protocol.Vag1281)
            {
                if (this.groupCount > 0)
                    toolPanelMinimumSize = new Size(10 + this.groupComboBox.Right + this.ClientRectangle.Width - this.basicSettingsCheckBox.Left, this.toolPanel.Height);
                else
                    toolPanelMinimumSize = new Size(this.groupComboBox.Left + this.groupComboBox.Right, this.toolPanel.Height);
            }
            else
            {
                // Basic mode only affects the Vag1281 read path, so the checkbox is hidden for
                // other protocols.
                this.basicSettingsCheckBox.Visible = false;
                toolPanelMinimumSize = new Size(this.groupComboBox.Left + this.groupComboBox.Right, this.toolPanel.Height);
            }
            // Converts the client size to a window size that includes borders and caption.
            this.MinimumSize = this.SizeFromClientSize(toolPanelMinimumSize);

            // Finish loading
            this.started = false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the tool panel, the context menu and the hidden merge menu. Copy, Clear, Save As
        /// and Graphing on both menus are wired to the same handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolPanel = new ToolPanel();
            this.basicSettingsCheckBox = new System.Windows.Forms.CheckBox();
            this.groupComboBox = new System.Windows.Forms.ComboBox();
            this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.graphingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.copyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.saveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mainMenu = new System.Windows.Forms.MenuStrip();
            this.measurementsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.measurementsGraphingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.measurementsCopyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.measurementsClearMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.measurementsSaveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolPanel.SuspendLayout();
            this.contextMenu.SuspendLayout();
            this.mainMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolPanel
            // 
            this.toolPanel.Controls.Add(this.basicSettingsCheckBox);
            this.toolPanel.Controls.Add(this.groupComboBox);
            this.toolPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolPanel.Location = new System.Drawing.Point(0, 0);
            this.toolPanel.Name = "toolPanel";
            this.toolPanel.Size = new System.Drawing.Size(588, 32);
            this.toolPanel.TabIndex = 0;
            // 
            // basicSettingsCheckBox
            // 
            this.basicSettingsCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.basicSettingsCheckBox.Location = new System.Drawing.Point(491, 6);
            this.basicSettingsCheckBox.Name = "basicSettingsCheckBox";
            this.basicSettingsCheckBox.Size = new System.Drawing.Size(95, 23);
            this.basicSettingsCheckBox.TabIndex = 1;
            this.basicSettingsCheckBox.Text = "Basic Settings";
            this.basicSettingsCheckBox.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.basicSettingsCheckBox.Click += new System.EventHandler(this.basicSettingsCheckBox_Click);
            // 
            // groupComboBox
            // 
            this.groupComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.groupComboBox.Location = new System.Drawing.Point(5, 6);
            this.groupComboBox.Name = "groupComboBox";
            this.groupComboBox.Size = new System.Drawing.Size(170, 21);
            this.groupComboBox.TabIndex = 0;
            this.groupComboBox.SelectionChangeCommitted += new System.EventHandler(this.groupComboBox_SelectionChangeCommitted);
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
            this.contextMenu.Size = new System.Drawing.Size(126, 104);
            this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenu_Opening);
            // 
            // graphingMenuItem
            // 
            this.graphingMenuItem.Image = global::MonoScan.Properties.Resources.Graphing;
            this.graphingMenuItem.Name = "graphingMenuItem";
            this.graphingMenuItem.Size = new System.Drawing.Size(125, 22);
            this.graphingMenuItem.Text = "Graphing";
            this.graphingMenuItem.Click += new System.EventHandler(this.graphingMenuItem_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Name = "menuItem1";
            this.menuItem1.Size = new System.Drawing.Size(122, 6);
            // 
            // copyMenuItem
            // 
            this.copyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
            this.copyMenuItem.Name = "copyMenuItem";
            this.copyMenuItem.Size = new System.Drawing.Size(125, 22);
            this.copyMenuItem.Text = "Copy";
            this.copyMenuItem.Click += new System.EventHandler(this.copyMenuItem_Click);
            // 
            // clearMenuItem
            // 
            this.clearMenuItem.Image = global::MonoScan.Properties.Resources.Clear;
            this.clearMenuItem.Name = "clearMenuItem";
            this.clearMenuItem.Size = new System.Drawing.Size(125, 22);
            this.clearMenuItem.Text = "Clear";
            this.clearMenuItem.Click += new System.EventHandler(this.clearMenuItem_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Name = "menuItem2";
            this.menuItem2.Size = new System.Drawing.Size(122, 6);
            // 
            // saveAsMenuItem
            // 
            this.saveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
            this.saveAsMenuItem.Name = "saveAsMenuItem";
            this.saveAsMenuItem.Size = new System.Drawing.Size(125, 22);
            this.saveAsMenuItem.Text = "Save As...";
            this.saveAsMenuItem.Click += new System.EventHandler(this.saveAsMenuItem_Click);
            // 
            // mainMenu
            // 
            this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.measurementsMenuItem});
            this.mainMenu.Location = new System.Drawing.Point(0, 0);
            this.mainMenu.Name = "mainMenu";
            this.mainMenu.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.mainMenu.Size = new System.Drawing.Size(588, 24);
            this.mainMenu.TabIndex = 1;
            this.mainMenu.Visible = false;
            // 
            // measurementsMenuItem
            // 
            this.measurementsMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.measurementsGraphingMenuItem,
            this.menuItem3,
            this.measurementsCopyMenuItem,
            this.measurementsClearMenuItem,
            this.menuItem4,
            this.measurementsSaveAsMenuItem});
            this.measurementsMenuItem.MergeAction = System.Windows.Forms.MergeAction.Insert;
            this.measurementsMenuItem.MergeIndex = 2;
            this.measurementsMenuItem.Name = "measurementsMenuItem";
            this.measurementsMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.measurementsMenuItem.Size = new System.Drawing.Size(85, 20);
            this.measurementsMenuItem.Text = "Measurements";
            this.measurementsMenuItem.DropDownClosed += new System.EventHandler(this.measurementsMenuItem_DropDownClosed);
            this.measurementsMenuItem.DropDownOpening += new System.EventHandler(this.measurementsMenuItem_DropDownOpening);
            // 
            // measurementsGraphingMenuItem
            // 
            this.measurementsGraphingMenuItem.Image = global::MonoScan.Properties.Resources.Graphing;
            this.measurementsGraphingMenuItem.Name = "measurementsGraphingMenuItem";
            this.measurementsGraphingMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.G)));
            this.measurementsGraphingMenuItem.Size = new System.Drawing.Size(172, 22);
            this.measurementsGraphingMenuItem.Text = "Graphing   ";
            this.measurementsGraphingMenuItem.Click += new System.EventHandler(this.graphingMenuItem_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Name = "menuItem3";
            this.menuItem3.Size = new System.Drawing.Size(169, 6);
            // 
            // measurementsCopyMenuItem
            // 
            this.measurementsCopyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
            this.measurementsCopyMenuItem.Name = "measurementsCopyMenuItem";
            this.measurementsCopyMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C)));
            this.measurementsCopyMenuItem.Size = new System.Drawing.Size(172, 22);
            this.measurementsCopyMenuItem.Text = "Copy   ";
            this.measurementsCopyMenuItem.Click += new System.EventHandler(this.copyMenuItem_Click);
            // 
            // measurementsClearMenuItem
            // 
            this.measurementsClearMenuItem.Image = global::MonoScan.Properties.Resources.Clear;
            this.measurementsClearMenuItem.Name = "measurementsClearMenuItem";
            this.measurementsClearMenuItem.Size = new System.Drawing.Size(172, 22);
            this.measurementsClearMenuItem.Text = "Clear";
            this.measurementsClearMenuItem.Click += new System.EventHandler(this.clearMenuItem_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Name = "menuItem4";
            this.menuItem4.Size = new System.Drawing.Size(169, 6);
            // 
            // measurementsSaveAsMenuItem
            // 
            this.measurementsSaveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
            this.measurementsSaveAsMenuItem.Name = "measurementsSaveAsMenuItem";
            this.measurementsSaveAsMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
            this.measurementsSaveAsMenuItem.Size = new System.Drawing.Size(172, 22);
            this.measurementsSaveAsMenuItem.Text = "Save As...   ";
            this.measurementsSaveAsMenuItem.Click += new System.EventHandler(this.saveAsMenuItem_Click);
            // 
            // MeasurementsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(588, 249);
            this.ContextMenuStrip = this.contextMenu;
            this.Controls.Add(this.toolPanel);
            this.Controls.Add(this.mainMenu);
            this.MainMenuStrip = this.mainMenu;
            this.Name = "MeasurementsForm";
            this.Text = " Measurements";
            this.toolPanel.ResumeLayout(false);
            this.contextMenu.ResumeLayout(false);
            this.mainMenu.ResumeLayout(false);
            this.mainMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Resets mode, view and selection, then shows and measures the first item once, before the
        /// scanner's idle work is stopped and the timer is armed. If arming the timer throws, idle
        /// work is restarted and the exception is passed on.
        /// </summary>
        public void Execute()
        {
            // Reset basic settings
            this.basicSettingsCheckBox.Checked = false;

            // Reset measurement mode
            this.measurementMode = MonoComm.Vag.MeasurementMode.Normal;

            // Reset zone graphing
            this.graphing = false;

            // Reset zone selection
            this.index = -1;
            // Clearing the buffers makes the first read start from a null buffer and forces the
            // zone types to be applied again.
            this.zonesAvailable = false;
            this.groupZones = null;
            this.graphZones = null;

            // Select first item
            this.groupComboBox.SelectedIndex = 0;
            // Called directly because setting SelectedIndex in code does not raise
            // SelectionChangeCommitted.
            SelectZones(0);

            // Start scanner and arm timer
            this.scanner.StopIdle();
            try
            {
                this.idleTimer.Start();
                // Set only after the timer started, so Dispose undoes only a setup that fully
                // happened.
                this.started = true;
            }
            catch
            {
                this.scanner.StartIdle();
                throw;
            }
        }

        /// <summary>
        /// Runs one measurement pass per timer tick before base processing. On any failure the form
        /// is closed first, so measuring stops, and the error is then reported through the main
        /// form.
        /// </summary>
        protected override void OnIdle()
        {
            try
            {
                MeasureZones();
                base.OnIdle();
            }
            catch (Exception exception)
            {
                Close();
                this.scanner.MainForm.HandleException("Could not keep measurements", exception);
            }
        }

        /// <summary>
        /// Builds indicators from the configuration for the chosen item, then one graph zone per
        /// numeric indicator. It measures once, and then swaps the indicator controls in when the
        /// indicator view is showing.
        /// </summary>
        protected void SelectZones(int index)
        {
            // Stored first because MeasureZones, called below, branches on it.
            this.index = index;

            // Create zone indicators
            XmlNode zonesXmlNode;
            ArrayList zoneIndicatorList;
            if (index < this.groupCount)
                // Select group
            {
                XmlNode groupXmlNode = this.groupXmlNodeList[index];
                // int.Parse throws on a missing or non-numeric Code; callers catch this, close the
                // form and report it.
                this.groupCode = (byte)int.Parse(Configuration.GetXmlNodeAttribute(groupXmlNode, "Code"));
                zoneIndicatorList = new ArrayList();
                // Each child of the group's Zones node is offered to CreateZoneIndicator; null
                // results are skipped, so there may be fewer indicators than children.
                zonesXmlNode = Configuration.FindXmlNode(groupXmlNode, "Zones");
                if (zonesXmlNode != null)
                {
                    XmlNodeList zoneXmlNodes = zonesXmlNode.ChildNodes;
                    for (int i = 0; i < zoneXmlNodes.Count; i++)
                    {
                        XmlNode zoneXmlNode = zoneXmlNodes[i];
                        Indicators.ZoneIndicator zoneIndicator = CreateZoneIndicator(zoneXmlNode);
                        if (zoneIndicator != null)
                            zoneIndicatorList.Add(zoneIndicator);
                    }
                }
                this.zoneIndicators = (Indicators.ZoneIndicator[])zoneIndicatorList.ToArray(typeof(Indicators.ZoneIndicator));
            }
            else
                // Select zone
            {
                // Zone items come after the groups, so groupCount is subtracted; with 3 groups,
                // item 3 maps to the first zone.
                XmlNode zoneXmlNode = this.zoneXmlNodeList[index - this.groupCount];
                this.zoneCode = (byte)int.Parse(Configuration.GetXmlNodeAttribute(zoneXmlNode, "Code"));
                Indicators.ZoneIndicator zoneIndicator = CreateZoneIndicator(zoneXmlNode);
                if (zoneIndicator != null)
                {
                    // A single zone gets its type here from fixed arguments, while group zones get
                    // theirs from the first successful read.
                    SetZoneIndicatorType(zoneIndicator, 254, null);
                    this.zoneIndicators = new Indicators.ZoneIndicator[] { zoneIndicator };
                }
                else
                    this.zoneIndicators = new Indicators.ZoneIndicator[0];
            }

            // Create zone graph source
            ArrayList zoneGraphZoneList = new ArrayList();
            // Graph zones are made only for numeric indicators, in indicator order; MeasureZones
            // keeps a separate counter that relies on this order.
            for (int i = 0; i < this.zoneIndicators.Length; i++)
            {
                Indicators.ZoneIndicator zoneIndicator = this.zoneIndicators[i];
                if (zoneIndicator is Indicators.ZoneNumericIndicator)
                {
                    ZoneNumeric zoneGraphZone = CreateGraphZone((Indicators.ZoneNumericIndicator)zoneIndicator);
                    zoneGraphZoneList.Add(zoneGraphZone);
                }
            }
            this.zoneGraph.Zones = (ZoneNumeric[])zoneGraphZoneList.ToArray(typeof(ZoneNumeric));
            // Sized to match zoneGraph.Zones, which the measurement loops use as their bound.
            this.graphZones = new int[zoneGraphZoneList.Count];

            // Initialize zone types
            this.zoneTypesSet = false;

            // The checkbox shows only while a group is selected, because the mode applies only to
            // group reads.
            if (this.scanner.MainForm.ConnectionProtocol == Protocol.Vag1281)
                // Protocol 1281
            {
                // Show basic status
                this.basicSettingsCheckBox.Visible = index < this.groupCount;
            }

            // Measure zones
            MeasureZones();

            // Add zone indicators to form
            if (this.graphing == false)
            {
                // In graph view the new indicators are not added here; graphingMenuItem_Click adds
                // them when switching back.
                this.SuspendLayout();
                // The old indicators are disposed, which removes them from Controls; the loop
                // runs backwards so that a removal does not shift the items still to be checked.
                for (int i = this.Controls.Count - 1; i >= 0; i--)
                    if (this.Controls[i] is Indicators.ZoneIndicator)
                        this.Controls[i].Dispose();
                this.Controls.AddRange(this.zoneIndicators);
                this.ResumeLayout();
            }
        }

        /// <summary>
        /// Clears the graph and the buffers of the outgoing selection. Under Vag1281 it also closes
        /// group measurements when that selection was a group. Must run before SelectZones, which
        /// overwrites index.
        /// </summary>
        protected void UnselectZones(int index)
        {
            // Clear zone graph
            this.zoneGraph.ClearValues();

            // Reset zones available flag
            this.zonesAvailable = false;

            if (this.scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
                // Protocol 2000
            {
                // Reset zone buffer
                this.groupZones = null;
            }
            else
                // Protocol 1281
            {
                // Still the previous selection here, because SelectZones sets the new index
                // afterwards.
                if (this.index < this.groupCount)
                {
                    // Close zone group
                    MonoComm.Status status = MonoComm.Vag.CloseGroupMeasurements(this.groupCode);
                    // A failed close is thrown; the combo box handler then closes the form.
                    if (status != MonoComm.Status.Ok)
                        throw new MonoComm.Exception(status);

                    // Reset zone buffer
                    this.groupZones = null;
                }
            }

            // Delete graph zone source
            this.graphZones = null;

            // Reset zone indicators collection
            this.zoneIndicators = null;

            // Clear selection
            this.index = -1;
        }

        /// <summary>
        /// Reads the selected group or zone once and pushes the result to the indicators (when not
        /// graphing) and always to the graph, with a tick-count timestamp.
        /// </summary>
        protected void MeasureZones()
        {
            if (this.index < this.groupCount)
                // Group
            {
                MonoComm.Status status;

                // Vag2000 reads the group by local identifier and ignores measurementMode; other
                // protocols pass the mode.
                if (this.scanner.MainForm.ConnectionProtocol == Protocol.Vag2000)
                    // Read zone group by local identifier
                    status = MonoComm.Vag.Iso.ReadDataByLocalId(this.groupCode, ref this.groupZones);
                else
                    // Read zone group measurements
                    status = MonoComm.Vag.GetGroupMeasurements(this.measurementMode, this.groupCode, ref this.groupZones);

                // Check status
                if (status == MonoComm.Status.Ok)
                    // Set zones available flag
                    this.zonesAvailable = true;
                else if (status >= MonoComm.Status.Error)
                    // Reset zones available flag
                {
                    // Status values ordered at or above Error count as a missing reading:
                    // indicators show not-available and the graph gets int.MinValue gaps. Any
                    // other non-Ok status is thrown.
                    this.zonesAvailable = false;

                    // Reset zone indicators
                    if (!this.graphing)
                        for (int i = 0; i < this.zoneIndicators.Length; i++)
                            this.zoneIndicators[i].SetNotAvailableValue();

                    // Reset zone graph
                    int tickCount = (int)Win32.GetTickCount();
                    // The bound is the graph's zone count, which equals graphZones.Length from
                    // SelectZones.
                    for (int i = this.zoneGraph.Zones.Length, j = 0; j < i; j++)
                        graphZones[j] = int.MinValue;
                    this.zoneGraph.AddValues(tickCount, graphZones);

                    // Returning here leaves zoneTypesSet false, so types are applied after the
                    // next successful read.
                    return;
                }
                else
                    // Report error
                    throw new MonoComm.Exception(status);

                // Types come from the Type each zone reports, so they can only be set once a read
                // has filled groupZones.
                if (!this.zoneTypesSet)
                    // Set zone types
                {
                    // i walks all indicators while j advances only on numeric ones, keeping j
                    // aligned with zoneGraph.Zones as built in SelectZones.
                    for (int i = 0, j = 0; i < this.zoneIndicators.Length; i++)
                    {
                        // Set zone indicator type
                        Indicators.ZoneIndicator zoneIndicator = this.zoneIndicators[i];
                        // Codes are 1-based positions in the read buffer: Code 1 reads
                        // groupZones[0]. Code 0 or a code beyond the buffer length is left
                        // untyped.
                        if (zoneIndicator.Code > 0 && zoneIndicator.Code <= this.groupZones.Length)
                        {
                            MonoComm.Vag.Zone zone = this.groupZones[zoneIndicator.Code - 1];
                            SetZoneIndicatorType(zoneIndicator, zone.Type, this.zoneTypesXmlNode);
                        }

                        // Set zone graph type
                        if (zoneIndicator is Indicators.ZoneNumericIndicator)
                        {
                            // The graph zone takes its type from the indicator after the indicator
                            // has been typed just above.
                            ZoneNumeric zoneGraphZone = zoneGraph.Zones[j];
                            SetGraphZoneType(zoneGraphZone, (Indicators.ZoneNumericIndicator)zoneIndicator);
                            j++;
                        }
                    }

                    this.zoneTypesSet = true;
                }

                // Skipped while graphing; graphingMenuItem_Click refreshes the indicators from
                // groupZones when the view switches back.
                if (!this.graphing)
                    // Indicate zones
                    for (int i = 0; i < this.zoneIndicators.Length; i++)
                    {
                        Indicators.ZoneIndicator zoneIndicator = this.zoneIndicators[i];
                        if (zoneIndicator.Code > 0 && zoneIndicator.Code <= this.groupZones.Length)
                        {
                            MonoComm.Vag.Zone zone = this.groupZones[zoneIndicator.Code - 1];
                            SetZoneIndicatorValue(zoneIndicator, ref zone);
                        }
                        else
                            zoneIndicator.SetNotAvailableValue();
                    }

                // One timestamp is shared by all zones of this pass.
                int timestamp = (int)Win32.GetTickCount();
                for (int i = this.zoneGraph.Zones.Length, j = 0; j < i; j++)
                {
                    ZoneNumeric zone = this.zoneGraph.Zones[j];
                    if (zone.Code > 0 && zone.Code <= this.groupZones.Length)
                    {
                        MonoComm.Vag.Zone measurementZone = this.groupZones[zone.Code - 1];
                        // Writes straight into this zone's slot; codes outside the buffer get an
                        // int.MinValue gap instead.
                        SetGraphZoneValue(zone, out this.graphZones[j], ref measurementZone);
                    }
                    else
                        this.graphZones[j] = int.MinValue;
                }
                this.zoneGraph.AddValues(timestamp, this.graphZones);
            }
            else
                // Zone
            {
                // Single zones are read with the same call for every protocol, and measurementMode
                // is not used.
                MonoComm.Status status = MonoComm.Vag.GetMeasurement(this.zoneCode, out this.zoneValue);
                if (status == MonoComm.Status.Ok)
                    // Set zones available flag
                {
                    this.zonesAvailable = true;

                    // Indicate zone
                    if (!this.graphing && this.zoneIndicators.Length > 0)
                        this.zoneIndicators[0].SetShortValue(this.zoneValue);

                    // Add zone graph value
                    int tickCount = (int)Win32.GetTickCount();
                    if (this.zoneGraph.Zones.Length > 0)
                    {
                        // A signed zone reads the 16 bits as Int16, so 0xFFFF becomes -1; unsigned
                        // keeps 65535.
                        if (this.zoneGraph.Zones[0].Signed)
                            this.graphZones[0] = (Int16)this.zoneValue;
                        else
                            this.graphZones[0] = this.zoneValue;
                    }
                    this.zoneGraph.AddValues(tickCount, this.graphZones);
                }
                else if (status == MonoComm.Status.NotAvailable)
                    //Reset zones available flag
                {
                    // Only NotAvailable is tolerated in the zone branch; every other non-Ok status
                    // is thrown, unlike the group branch, which tolerates any status at or above
                    // Error.
                    this.zonesAvailable = false;

                    // Reset zone indicator
                    if (!this.graphing && this.zoneIndicators.Length > 0)
                        this.zoneIndicators[0].SetNotAvailableValue();

                    // Reset zone graph value
                    int tickCount = (int)Win32.GetTickCount();
                    if (this.zoneGraph.Zones.Length > 0)
                        this.graphZones[0] = int.MinValue;
                    this.zoneGraph.AddValues(tickCount, this.graphZones);
                }
                else
                    // Report error
                    throw new MonoComm.Exception(status);
            }
        }

        // Overridden to handle resizing of zone indicators
        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Do base processing
            base.OnLayout(levent);

            // Check values initialized
            if (this.graphing == false && this.zoneIndicators != null && this.zoneIndicators.Length > 0)
            {
                // Calculate zone indicators container rectangle
                Rectangle clientRectangle = this.ClientRectangle;
                // Indicators fill the client area below the tool panel; with the designer sizes
                // this is (0, 32, 588, 217).
                Rectangle containerRectangle = new Rectangle(clientRectangle.Left, this.toolPanel.Bottom, clientRectangle.Width, clientRectangle.Bottom - this.toolPanel.Bottom);

                // Arrange zone indicators
                LayoutZoneIndicators(this.zoneIndicators, containerRectangle);
            }
        }

        // Overridden to stop measurements
        protected override void Dispose(bool disposing)
        {
            // Each cleanup step has its own try so that one failure cannot skip the rest. The
            // graph is disposed explicitly because in indicator view it is not in Controls and
            // would not be reached by base disposal.
            if (disposing)
            {
                // Close selected zone group
                if (this.started)
                {
                    try
                    {
                        // Mirrors UnselectZones: only a Vag1281 group has measurements to close,
                        // and the returned status is ignored here.
                        if (this.scanner.MainForm.ConnectionProtocol == Protocol.Vag1281 && this.index < this.groupCount)
                            MonoComm.Vag.CloseGroupMeasurements(this.groupCode);
                    }
                    catch
                    {
                        // Ignore exceptions
                    }

                    // Disarm timer and start scanner
                    try
                    {
                        this.idleTimer.Stop();
                    }
                    catch
                    {
                        // Ignore exceptions
                    }
                    try
                    {
                        // Restores the idle work that Execute stopped.
                        this.scanner.StartIdle();
                    }
                    catch
                    {
                        // Ignore exceptions
                    }
                    this.started = false;
                }

                // Unhook scanner events
                if (this.scanner != null)
                {
                    try
                    {
                        // Stops the main form from calling OnSettingsChanged on a disposed form.
                        this.scanner.MainForm.SettingsChanged -= OnSettingsChanged;
                    }
                    catch
                    {
                        // Ignore exceptions
                    }
                }

                // Dispose zone graph
                if (this.zoneGraph != null)
                    this.zoneGraph.Dispose();

                // Dispose components
                if (this.components != null)
                    this.components.Dispose();
            }

            // Do base processing
            base.Dispose(disposing);
        }

        #endregion

        #region Private Event Handling Methods

        /// <summary>
        /// Raised only by user selection. Reselecting the current item does nothing; otherwise the
        /// old item is unselected before the new one is built.
        /// </summary>
        private void groupComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            try
            {
                int index = this.groupComboBox.SelectedIndex;
                if (index != this.index)
                {
                    UnselectZones(index);
                    SelectZones(index);
                }
            }
            catch (Exception exception)
            {
                Close();
                this.scanner.MainForm.HandleException("Could not select measurement group", exception);
            }
        }

        /// <summary>
        /// The checkbox has already toggled when Click fires. Turning it on asks for confirmation
        /// and reverts on Cancel. Either way the buffers and types are reset and the group is read
        /// again at once in the new mode.
        /// </summary>
        private void basicSettingsCheckBox_Click(object sender, EventArgs e)
        {
            try
            {
                // Set measurement mode
                if (this.basicSettingsCheckBox.Checked)
                {
                    DialogResult result = this.scanner.MainForm.ShowDialogBox(this, "Basic Settings mode will be activated for the selected group", MessageFormButtons.OkCancel, MessageFormIcon.Exclamation, ShowDialogOptions.Throw);
                    if (result == DialogResult.Cancel)
                    {
                        // Setting Checked in code does not raise Click, so this revert does not
                        // re-enter the handler.
                        this.basicSettingsCheckBox.Checked = false;
                        return;
                    }
                    this.measurementMode = MonoComm.Vag.MeasurementMode.Basic;
                }
                else
                    this.measurementMode = MonoComm.Vag.MeasurementMode.Normal;

                // Reset zone availability
                this.zonesAvailable = false;

                // Reset zone groups
                if (this.index < this.groupCount)
                    this.groupZones = null;

                // Reset zone types
                this.zoneTypesSet = false;

                // Re-measure zones
                MeasureZones();
            }
            catch (Exception exception)
            {
                Close();
                this.scanner.MainForm.HandleException("Could not switch measurement mode", exception);
            }
        }

        /// <summary>
        /// Syncs the check mark with the current view; Clear is enabled only in graph view.
        /// </summary>
        private void measurementsMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            this.measurementsGraphingMenuItem.Checked = this.graphing;
            this.measurementsClearMenuItem.Enabled = this.graphing;
        }

        private void measurementsMenuItem_DropDownClosed(object sender, EventArgs e)
        {
            // Clear is enabled again after the menu closes; clearMenuItem_Click itself does
            // nothing outside graph view.
            this.measurementsClearMenuItem.Enabled = true;
        }

        private void contextMenu_Opening(object sender, CancelEventArgs e)
        {
            this.graphingMenuItem.Checked = this.graphing;
            this.clearMenuItem.Enabled = this.graphing;
        }

        /// <summary>
        /// Toggles between the indicator and graph views. Controls are removed rather than
        /// disposed, so each view keeps its objects and the graph keeps its history.
        /// </summary>
        private void graphingMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Update display
                Application.Update();

                if (this.graphing)	// Graphing
                {
                    this.graphing = false;

                    // Indicators were not updated while graphing, so they are refilled from the
                    // last stored reading before being shown.
                    if (this.zonesAvailable)
                    {
                        if (this.index < this.groupCount)
                        {
                            for (int i = 0; i < this.zoneIndicators.Length; i++)
                            {
                                Indicators.ZoneIndicator indicator = this.zoneIndicators[i];
                                // Same 1-based code check as MeasureZones: Code 1 reads
                                // groupZones[0].
                                if (indicator.Code > 0 && indicator.Code <= this.groupZones.Length)
                                {
                                    MonoComm.Vag.Zone zone = this.groupZones[indicator.Code - 1];
                                    SetZoneIndicatorValue(indicator, ref zone);
                                }
                                else
                                    indicator.SetNotAvailableValue();
                            }
                        }
                        else if (this.zoneIndicators.Length > 0)
                            this.zoneIndicators[0].SetShortValue(this.zoneValue);
                    }
                    else
                    {
                        for (int i = 0; i < this.zoneIndicators.Length; i++)
                            this.zoneIndicators[i].SetNotAvailableValue();
                    }

                    // The graph is only removed, so its values remain for the next switch to graph
                    // view.
                    this.SuspendLayout();
                    for (int i = this.Controls.Count - 1; i >= 0; i--)
                        if (this.Controls[i] is ZoneGraph)
                            this.Controls.RemoveAt(i);
                    // Adds the current indicators, including any that SelectZones created while
                    // the graph was shown.
                    this.Controls.AddRange(this.zoneIndicators);
                    this.ResumeLayout();
                }
                else	// Indicators
                {
                    this.graphing = true;

                    this.SuspendLayout();
                    for (int i = this.Controls.Count - 1; i >= 0; i--)
                        if (this.Controls[i] is Indicators.ZoneIndicator)
                            this.Controls.RemoveAt(i);
                    // Adding toolPanel again moves it to the end of Controls, so it is docked
                    // before the fill-docked graph and the graph gets only the space below it.
                    this.Controls.Add(this.zoneGraph);
                    this.Controls.Add(this.toolPanel);
                    this.ResumeLayout();
                }
            }
            catch (Exception exception)
            {
                Close();
                this.scanner.MainForm.HandleException("Could not switch measurements views", exception);
            }
        }

        /// <summary>
        /// Writes the same text as a .txt save into a string and copies it with copy=true, so the
        /// text remains after the application exits. Errors are reported without closing the form.
        /// </summary>
        private void copyMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Update display
                Application.Update();

                // Access clipboard
                StringBuilder textBuilder = new StringBuilder();
                using (StringWriter textWriter = new StringWriter(textBuilder))
                    Write(textWriter);

                // Copy text to clipboard
                Clipboard.SetDataObject(textBuilder.ToString(), true);
            }
            catch (Exception exception)
            {
                this.scanner.MainForm.HandleException("Could not export measurements", exception);
            }
        }

        private void saveAsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Update display
                Application.Update();

                // Prepare dialog box
                SaveFileDialog fileDialog = new SaveFileDialog();
                fileDialog.Title = " Save Measurements";
                // The binary .msg format is offered only in graph view; the text format is always
                // available.
                if (this.graphing)
                {
                    fileDialog.DefaultExt = "msg";
                    fileDialog.Filter = "Graph Files (*.msg)|*.msg|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                }
                else
                {
                    fileDialog.DefaultExt = "txt";
                    fileDialog.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                }
                // FilterIndex is 1-based, so the first filter listed is the default.
                fileDialog.FilterIndex = 1;

                // Show dialog box
                DialogResult result = this.scanner.MainForm.ShowDialogFile(this.scanner.MainForm, fileDialog, ShowDialogOptions.Throw);
                if (result == DialogResult.Cancel)
                    return;

                // Get file type
                string fileType = Path.GetExtension(fileDialog.FileName);

                // Save file
                if (File.Exists(fileDialog.FileName))
                {
                    // Create temporary file path
                    String tempFilePath = fileDialog.FileName + ".tmp";

                    // Save temporary file
                    FileStream fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
                    // An existing file is written to a .tmp sibling first and replaced only after
                    // a complete write, so a failure leaves the old file untouched.
                    try
                    {
                        using (fileStream)
                            Write(fileType, fileStream);
                        // The null backup argument means no copy of the old file is kept; the .tmp
                        // name is gone after the replace.
                        File.Replace(tempFilePath, fileDialog.FileName, null);
                    }
                    catch
                    {
                        // Removes the partial temporary file before passing the error on.
                        File.Delete(tempFilePath);
                        throw;
                    }
                }

                else
                {
                    // Save file
                    FileStream fileStream = new FileStream(fileDialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
                    // CreateNew fails if the file appeared after the existence check rather than
                    // overwriting it.
                    try
                    {
                        using (fileStream)
                            Write(fileType, fileStream);
                    }
                    catch
                    {
                        // CreateNew guarantees this file did not exist before, so only this
                        // write's partial output is removed.
                        File.Delete(fileDialog.FileName);
                        throw;
                    }
                }
            }
            catch (Exception exception)
            {
                this.scanner.MainForm.HandleException("Could not save measurements", exception);
            }
        }

        /// <summary>
        /// Only the graph holds accumulated values, so outside graph view the command does nothing.
        /// </summary>
        private void clearMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (this.graphing)
                {
                    // Update display
                    Application.Update();

                    // Clear zone graph
                    this.zoneGraph.ClearValues();
                }
            }
            catch (Exception exception)
            {
                Close();
                this.scanner.MainForm.HandleException("Could not clear graph", exception);
            }
        }

        /// <summary>
        /// Reapplies the same three graph settings the constructor copied; a failure closes the
        /// form.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs eventArgs)
        {
            try
            {
                this.zoneGraph.Capacity = this.scanner.MainForm.GraphCapacity;
                this.zoneGraph.BlackBackground = this.scanner.MainForm.GraphBlackBackground;
                this.zoneGraph.CursorType = this.scanner.MainForm.GraphCursorType;
            }
            catch (Exception exception)
            {
                Close();
                this.scanner.MainForm.HandleException("Could not apply options", exception);
            }
        }

        #endregion

        #region Private File Handling Methods

        /// <summary>
        /// Builds the header for copy and save. A Normal-mode group item " Group 7" gives
        /// "Measurement Group 'Group 7'"; Basic mode gives "Basic Settings Group", and zone items
        /// give "Measurement Zone".
        /// </summary>
        private string GetCaption()
        {
            string caption = (this.index < this.groupCount) ? ((this.measurementMode == MonoComm.Vag.MeasurementMode.Normal) ? "Measurement Group" : "Basic Settings Group") : "Measurement Zone";
            // Strips the space the constructor put before every item; an empty Text would make
            // Remove throw.
            string title = this.groupComboBox.Text.Remove(0, 1);
            return string.Format("{0} '{1}'", caption, title);
        }

        /// <summary>
        /// Chooses the format by extension, ignoring case, so ".TXT" also writes text. Any other
        /// extension throws, and saveAsMenuItem_Click then deletes the partial file.
        /// </summary>
        private void Write(string fileType, FileStream fileStream)
        {
            // Check file type
            if (string.Equals(fileType, ".msg", StringComparison.OrdinalIgnoreCase))
            {
                // Save as a graph file
                using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                    Write(binaryWriter);
            }
            else if (string.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                // Save as a text file
                using (StreamWriter textWriter = new StreamWriter(fileStream))
                    Write(textWriter);
            }
            else
                // Throw an exception
                throw new Exception("Unsupported file type '" + fileType + "'");
        }

        /// <summary>
        /// Writes a blank line and the caption indented by five spaces. It then writes either the
        /// graph's own text after a blank line or one indented line per indicator, and ends with a
        /// line break.
        /// </summary>
        private void Write(TextWriter textWriter)
        {
            // Write to text file
            textWriter.Write("\r\n");
            textWriter.Write("     {0}\r\n", GetCaption());
            if (this.graphing)
            {
                textWriter.Write("\r\n");
                zoneGraph.Write(textWriter);
            }
            else
            {
                for (int i = 0; i < this.zoneIndicators.Length; i++)
                {
                    textWriter.Write("\r\n     ");
                    // Write(object) writes the indicator's ToString result.
                    textWriter.Write(this.zoneIndicators[i]);
                }
            }
            textWriter.Write("\r\n");
        }

        /// <summary>
        /// The .msg layout is the caption as a length-prefixed BinaryWriter string, followed by the
        /// graph's own binary data.
        /// </summary>
        private void Write(BinaryWriter binaryWriter)
        {
            // Write group or zone name
            binaryWriter.Write(GetCaption());

            // Write to binary file
            zoneGraph.Write(binaryWriter);
        }

        #endregion
    }
}

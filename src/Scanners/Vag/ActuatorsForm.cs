/*
 * Runs actuator tests over the Iso link and shows each actuator's live measurement zones either as
 * indicator controls or as a graph. Execute asks the unit for the first actuator code.
 * SelectActuator looks that code up in the XML configuration to build the caption, the indicators
 * and the matching graph zones. The Start button then begins the test, stops the scanner's idle
 * work and starts idleTimer, while OnIdle calls MeasureActuator to copy each read into the
 * indicators and the graph. Next ends the current test and moves on, closing the form when the
 * unit reports no further actuator; Copy and Save As write the current view out.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace MonoScan.Scanners.Vag
{
	// Inside the block, so Iso is MonoComm.Vag.Iso (not the namespace MonoScan.Scanners.Iso)
	// and the zone indicators are MonoScan.Indicators (not the older copies in MonoScan).
	using MonoScan.Indicators;
	using Iso = MonoScan.MonoComm.Vag.Iso;
	using Zone = MonoScan.MonoComm.Vag.Zone;

	/// <summary>
	/// Builds on ZonesForm, which supplies idleTimer, the zone indicator and graph zone factories,
	/// the Set... helpers that apply zone types and values, and LayoutZoneIndicators.
	/// </summary>
	public class ActuatorsForm : ZonesForm
	{
	//*** FORM FIELDS ***//
	
    private Scanner scanner;
    /// <summary>
    /// Configuration node whose Actuator children, keyed by their Code attribute, give each
    /// actuator's caption and Zones list.
    /// </summary>
    private XmlNode xmlNode;
    /// <summary>
    /// The Vag/ZoneTypes node of the main form's configuration, passed to SetZoneIndicatorType when
    /// zone types are first applied.
    /// </summary>
    private XmlNode zoneTypesXmlNode;
	private IContainer components = null;

	//*** CONSTRUCTORS ***//

    public ActuatorsForm(Scanner scanner, XmlNode xmlNode)
    {
        // With a null scanner only the controls and an empty graph are built; the configuration
        // nodes stay null, no settings are applied and SettingsChanged is not subscribed.
        if (scanner == null)
        {
            InitializeComponent();
            zoneGraph = new ZoneGraph();
            return;
        }
        this.scanner = scanner;
        this.xmlNode = xmlNode;
        InitializeComponent();
        zoneTypesXmlNode = Configuration.FindXmlNode(scanner.MainForm.XmlNode, "Vag/ZoneTypes");
        zoneGraph = new ZoneGraph();
        zoneGraph.Capacity = scanner.MainForm.GraphCapacity;
        zoneGraph.BlackBackground = scanner.MainForm.GraphBlackBackground;
        zoneGraph.CursorType = scanner.MainForm.GraphCursorType;
        // The three graph settings above come from the main form and are applied again by
        // OnSettingsChanged whenever they change.
        zoneGraph.TimeWeight = -3;
        zoneGraph.TimeScale = 5;
        zoneGraph.Dock = DockStyle.Fill;
        zoneGraph.TabIndex = 1;
        scanner.MainForm.SettingsChanged += new EventHandler(OnSettingsChanged);
        // The minimum width leaves room for the button plus twice the wider of the caption side
        // and the status side. With the designer sizes, captionTextBox.Right is 256, 692 - 535
        // gives 157 for the status side, and 20 + 84 + 2 * 256 yields a 616 by 32 client size.
        Size size = new Size(20 + testButton.Width + (2 * Math.Max(captionTextBox.Right, ClientRectangle.Width - statusLabel.Left)), toolPanel.Height);
        MinimumSize = SizeFromClientSize(size);
        actuatorStarted = false;
    }
    private void InitializeComponent()
    {
        components = new Container();
        toolPanel = new ToolPanel();
        statusLabel = new Label();
        statusTextBox = new TextBox();
        captionTextBox = new TextBox();
        testButton = new Button();
        contextMenu = new ContextMenuStrip(components);
        graphingMenuItem = new ToolStripMenuItem();
        menuItem1 = new ToolStripSeparator();
        copyMenuItem = new ToolStripMenuItem();
        clearMenuItem = new ToolStripMenuItem();
        menuItem2 = new ToolStripSeparator();
        saveAsMenuItem = new ToolStripMenuItem();
        mainMenu = new MenuStrip();
        actuatorsMenuItem = new ToolStripMenuItem();
        actuatorsGraphingMenuItem = new ToolStripMenuItem();
        menuItem3 = new ToolStripSeparator();
        actuatorsCopyMenuItem = new ToolStripMenuItem();
        actuatorsClearMenuItem = new ToolStripMenuItem();
        menuItem4 = new ToolStripSeparator();
        actuatorsSaveAsMenuItem = new ToolStripMenuItem();
        toolPanel.SuspendLayout();
        contextMenu.SuspendLayout();
        mainMenu.SuspendLayout();
        SuspendLayout();
        toolPanel.Controls.Add(statusLabel);
        toolPanel.Controls.Add(statusTextBox);
        toolPanel.Controls.Add(captionTextBox);
        toolPanel.Controls.Add(testButton);
        toolPanel.Dock = DockStyle.Top;
        toolPanel.Location = new Point(0, 0);
        toolPanel.Name = "toolPanel";
        toolPanel.Size = new Size(692, 32);
        toolPanel.TabIndex = 0;
        statusLabel.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
        statusLabel.AutoSize = true;
        statusLabel.Location = new Point(535, 9);
        statusLabel.Name = "statusLabel";
        statusLabel.Size = new Size(80, 13);
        statusLabel.TabIndex = 2;
        statusLabel.Text = "Actuator Status";
        statusTextBox.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
        statusTextBox.Font = new Font("Microsoft Sans Serif", 8.25F, ((FontStyle.Bold)), GraphicsUnit.Point, ((byte)(204)));
        statusTextBox.Location = new Point(622, 6);
        statusTextBox.Name = "statusTextBox";
        statusTextBox.ReadOnly = true;
        statusTextBox.Size = new Size(65, 20);
        statusTextBox.TabIndex = 3;
        statusTextBox.TabStop = false;
        statusTextBox.TextAlign = HorizontalAlignment.Center;
        captionTextBox.BackColor = System.Drawing.SystemColors.Window;
        captionTextBox.Location = new Point(5, 6);
        captionTextBox.Name = "captionTextBox";
        captionTextBox.ReadOnly = true;
        captionTextBox.Size = new Size(251, 20);
        captionTextBox.TabIndex = 0;
        captionTextBox.TabStop = false;
        testButton.Anchor = ((AnchorStyles.Top));
        testButton.Location = new Point(304, 5);
        testButton.Name = "testButton";
        testButton.Size = new Size(84, 23);
        testButton.TabIndex = 1;
        testButton.Text = "Start";
        testButton.UseVisualStyleBackColor = false;
        testButton.Click += new EventHandler(testButton_Click);
        contextMenu.Items.AddRange(new ToolStripItem[] {
            graphingMenuItem,
            menuItem1,
            copyMenuItem,
            clearMenuItem,
            menuItem2,
            saveAsMenuItem});
        contextMenu.Name = "contextMenu";
        contextMenu.Size = new Size(126, 104);
        contextMenu.Opening += new CancelEventHandler(contextMenu_Opening);
        graphingMenuItem.Image = MonoScan.Properties.Resources.Graphing;
        graphingMenuItem.Name = "graphingMenuItem";
        graphingMenuItem.Size = new Size(125, 22);
        graphingMenuItem.Text = "Graphing";
        graphingMenuItem.Click += new EventHandler(graphingMenuItem_Click);
        menuItem1.Name = "menuItem1";
        menuItem1.Size = new Size(122, 6);
        copyMenuItem.Image = MonoScan.Properties.Resources.Copy;
        copyMenuItem.Name = "copyMenuItem";
        copyMenuItem.Size = new Size(125, 22);
        copyMenuItem.Text = "Copy";
        copyMenuItem.Click += new EventHandler(copyMenuItem_Click);
        clearMenuItem.Image = MonoScan.Properties.Resources.Clear;
        clearMenuItem.Name = "clearMenuItem";
        clearMenuItem.Size = new Size(125, 22);
        clearMenuItem.Text = "Clear";
        clearMenuItem.Click += new EventHandler(clearMenuItem_Click);
        menuItem2.Name = "menuItem2";
        menuItem2.Size = new Size(122, 6);
        saveAsMenuItem.Image = MonoScan.Properties.Resources.Save;
        saveAsMenuItem.Name = "saveAsMenuItem";
        saveAsMenuItem.Size = new Size(125, 22);
        saveAsMenuItem.Text = "Save As...";
        saveAsMenuItem.Click += new EventHandler(saveAsMenuItem_Click);
        mainMenu.Items.AddRange(new ToolStripItem[] {
            actuatorsMenuItem});
        mainMenu.Location = new Point(0, 0);
        mainMenu.Name = "mainMenu";
        mainMenu.Padding = new Padding(0, 2, 0, 2);
        mainMenu.Size = new Size(692, 24);
        mainMenu.TabIndex = 1;
        mainMenu.Visible = false;
        actuatorsMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            actuatorsGraphingMenuItem,
            menuItem3,
            actuatorsCopyMenuItem,
            actuatorsClearMenuItem,
            menuItem4,
            actuatorsSaveAsMenuItem});
        actuatorsMenuItem.MergeAction = MergeAction.Insert;
        actuatorsMenuItem.MergeIndex = 2;
        actuatorsMenuItem.Name = "actuatorsMenuItem";
        actuatorsMenuItem.Size = new Size(66, 20);
        actuatorsMenuItem.Text = "Actuators";
        actuatorsMenuItem.DropDownClosed += new EventHandler(actuatorsMenuItem_DropDownClosed);
        actuatorsMenuItem.DropDownOpening += new EventHandler(actuatorsMenuItem_DropDownOpening);
        actuatorsGraphingMenuItem.Image = MonoScan.Properties.Resources.Graphing;
        actuatorsGraphingMenuItem.Name = "actuatorsGraphingMenuItem";
        actuatorsGraphingMenuItem.ShortcutKeys = Keys.G | Keys.Control;
        actuatorsGraphingMenuItem.Size = new Size(165, 22);
        actuatorsGraphingMenuItem.Text = "Graphing   ";
        actuatorsGraphingMenuItem.Click += new EventHandler(graphingMenuItem_Click);
        menuItem3.Name = "menuItem3";
        menuItem3.Size = new Size(162, 6);
        actuatorsCopyMenuItem.Image = MonoScan.Properties.Resources.Copy;
        actuatorsCopyMenuItem.Name = "actuatorsCopyMenuItem";
        actuatorsCopyMenuItem.ShortcutKeys = Keys.C | Keys.Control;
        actuatorsCopyMenuItem.Size = new Size(165, 22);
        actuatorsCopyMenuItem.Text = "Copy   ";
        actuatorsCopyMenuItem.Click += new EventHandler(copyMenuItem_Click);
        actuatorsClearMenuItem.Image = MonoScan.Properties.Resources.Clear;
        actuatorsClearMenuItem.Name = "actuatorsClearMenuItem";
        actuatorsClearMenuItem.Size = new Size(165, 22);
        actuatorsClearMenuItem.Text = "Clear";
        actuatorsClearMenuItem.Click += new EventHandler(clearMenuItem_Click);
        menuItem4.Name = "menuItem4";
        menuItem4.Size = new Size(162, 6);
        actuatorsSaveAsMenuItem.Image = MonoScan.Properties.Resources.Save;
        actuatorsSaveAsMenuItem.Name = "actuatorsSaveAsMenuItem";
        actuatorsSaveAsMenuItem.Size = new Size(165, 22);
        actuatorsSaveAsMenuItem.Text = "Save As...   ";
        actuatorsSaveAsMenuItem.Click += new EventHandler(saveAsMenuItem_Click);
        AutoScaleBaseSize = new Size(5, 13);
        ClientSize = new Size(692, 253);
        ContextMenuStrip = contextMenu;
        Controls.Add(toolPanel);
        Controls.Add(mainMenu);
        MainMenuStrip = mainMenu;
        Name = "ActuatorsForm";
        Text = " Actuators";
        toolPanel.ResumeLayout(false);
        toolPanel.PerformLayout();
        contextMenu.ResumeLayout(false);
        mainMenu.ResumeLayout(false);
        mainMenu.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

	//*** FORM METHODS ***//

    public void Execute()
    {
        // Resets the view and measurement state before any actuator is chosen; failures from
        // SelectFirstActuator reach the caller as exceptions.
        graphing = false;
        zonesAvailable = false;
        zones = null;
        SelectFirstActuator();
    }
    private void SelectFirstActuator()
    {
        // GetFirstOrCurrent starts the sequence, and the first zone then read carries the actuator
        // code as an integer. An empty read or a code of 0 means the unit offered nothing, which
        // is an error here.
        MonoComm.Status status;
        // Start testing
        status = Iso.TestActuator(Iso.TestActuatorOption.GetFirstOrCurrent);
        if (status != MonoComm.Status.OK)
        {
            throw new MonoComm.Exception(status);
        }
        // Read zone information
        Zone[] actuatorZones = null;
        status = Iso.ReadActuatorData(ref actuatorZones);
        if (status != MonoComm.Status.OK)
        {
            throw new MonoComm.Exception(status);
        }
        if (actuatorZones.Length == 0)
        {
            throw new Exception("No actuators to test");
        }
        // Parse zone information
        Zone firstZone = actuatorZones[0];
        ushort firstActuatorCode = (ushort)firstZone.Int;
        if (firstActuatorCode == 0)
        {
            throw new Exception("No actuators to test");
        }
        // Read configuration
        SelectActuator(firstActuatorCode);
    }
    private void SelectNextActuator()
    {
        // Same sequence as SelectFirstActuator, but it asks for the next actuator. An empty read
        // or a code of 0 ends the run by closing the form instead of throwing.
        MonoComm.Status status;
        // Select next actuator
        status = Iso.TestActuator(Iso.TestActuatorOption.GetNextOrFirst);
        if (status != MonoComm.Status.OK)
        {
            throw new MonoComm.Exception(status);
        }
        // Read zone information
        Zone[] actuatorZones = null;
        status = Iso.ReadActuatorData(ref actuatorZones);
        if (status != MonoComm.Status.OK)
        {
            throw new MonoComm.Exception(status);
        }
        if (actuatorZones.Length == 0)
        {
            Close();
            return;
        }
        // Parse zone information
        Zone firstZone = actuatorZones[0];
        ushort nextActuatorCode = (ushort)firstZone.Int;
        if (nextActuatorCode == 0)
        {
            Close();
            return;
        }
        // Read configuration
        SelectActuator(nextActuatorCode);
    }
    private void SelectActuator(ushort actuatorCode)
    {
        // Read configuration
        const string ACTUATOR_XPATH = "Actuator[@Code=\"{0}\"]";
        // When no Actuator node has this code, the node whose Code is "Default" is used instead.
        // The caption falls back to "Actuator " plus the code, so code 17 shows " Actuator 17".
        XmlNode actuatorXmlNode = Configuration.FindXmlNode(xmlNode, ACTUATOR_XPATH, actuatorCode);
        if (actuatorXmlNode == null)
        {
            actuatorXmlNode = Configuration.FindXmlNode(xmlNode, "Actuator[@Code=\"Default\"]");
        }
        string actuatorCaption = Configuration.FindXmlNodeAttribute(actuatorXmlNode, "Caption");
        if (actuatorCaption == null)
        {
            actuatorCaption = "Actuator " + actuatorCode;
        }
        // Update form
        captionTextBox.Text = " " + actuatorCaption;
        // A newly selected actuator is always shown as not running, so the button starts it again
        // rather than moving on.
        statusTextBox.BackColor = System.Drawing.SystemColors.Control;
        statusTextBox.Text = "OFF";
        testButton.Text = "&Start";
        // Update zone indicators
        ArrayList list = new ArrayList();
        XmlNode zonesXmlNode = Configuration.FindXmlNode(actuatorXmlNode, "Zones");
        if (zonesXmlNode != null)
        {
            XmlNodeList xmlNodeList = zonesXmlNode.ChildNodes;
            for (int i = 0; i < xmlNodeList.Count; i++)
            {
                XmlNode zoneXmlNode = xmlNodeList[i];
                ZoneIndicator zoneIndicator = CreateZoneIndicator(zoneXmlNode);
                if (zoneIndicator != null)
                {
                    list.Add(zoneIndicator);
                }
            }
        }
        else
        {
            // Without a Zones node, three text indicators with Code 0 are shown. Code 0 is never a
            // valid 1-based zone index, so MeasureActuator always marks them not available.
            ZoneTextIndicator zoneTextIndicator;
            zoneTextIndicator = new ZoneTextIndicator();
            zoneTextIndicator.Code = 0;
            list.Add(zoneTextIndicator);
            zoneTextIndicator = new ZoneTextIndicator();
            zoneTextIndicator.Code = 0;
            list.Add(zoneTextIndicator);
            zoneTextIndicator = new ZoneTextIndicator();
            zoneTextIndicator.Code = 0;
            list.Add(zoneTextIndicator);
        }
        zoneIndicators = (ZoneIndicator[])list.ToArray(typeof(ZoneIndicator));
        // Update zone graph
        list.Clear();
        // One graph zone is made for each numeric indicator, in indicator order. MeasureActuator
        // depends on this order when it walks the indicators with a separate graph zone counter.
        for (int i = 0; i < zoneIndicators.Length; i++)
        {
            ZoneNumericIndicator zoneNumericIndicator = zoneIndicators[i] as ZoneNumericIndicator;
            if (zoneNumericIndicator != null)
            {
                ZoneNumeric zone = CreateGraphZone(zoneNumericIndicator);
                list.Add(zone);
            }
        }
        zoneGraph.Zones = (ZoneNumeric[])list.ToArray(typeof(ZoneNumeric));
        // graphZones holds one sample per graph zone and is refilled on each measurement before
        // being passed to AddValues.
        graphZones = new int[list.Count];
        // Cleared so that the next successful read applies zone types to the new indicators and
        // graph zones.
        zoneTypesSet = false;
        // Update layout
        if (!graphing)
        {
            // In graph mode the new indicators are not added here; graphingMenuItem_Click adds
            // zoneIndicators when the view switches back.
            SuspendLayout();
            // The old indicators are disposed, which removes them from Controls; the loop runs
            // from the end so its indices stay valid after each removal.
            for (int i = Controls.Count - 1; i >= 0; i--)
            {
                if (Controls[i] is ZoneIndicator)
                {
                    Controls[i].Dispose();
                }
            }
            Controls.AddRange(zoneIndicators);
            ResumeLayout();
        }
    }
    /// <summary>
    /// GetNextOrFirst is sent to start the test. The first measurement is taken at once, before the
    /// timer runs, so the view fills without waiting for the first tick.
    /// </summary>
    private void StartActuator()
    {
        // Start testing
        MonoComm.Status status = Iso.TestActuator(Iso.TestActuatorOption.GetNextOrFirst);
        if (status != MonoComm.Status.OK)
        {
            throw new MonoComm.Exception(status);
        }
        actuatorStarted = true;
        // Update form
        statusTextBox.BackColor = System.Drawing.SystemColors.Window;
        statusTextBox.Text = "ON";
        testButton.Text = "&Next";
        MeasureActuator();
        // Enable timer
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
    /// <summary>
    /// Undoes StartActuator in reverse order. If restarting the scanner's idle work or clearing the
    /// graph fails, the timer is started again so the form keeps polling, and the error still
    /// propagates.
    /// </summary>
    private void UnselectActuator()
    {
        // Disable timer
        idleTimer.Stop();
        try
        {
            scanner.StartIdle();
            zoneGraph.ClearValues();
            // Reset basic measurements
            zonesAvailable = false;
            // zoneIndicators is nulled here, so SelectNextActuator must run afterwards to rebuild
            // it before any further measurement or layout.
            zones = null;
            graphZones = null;
            zoneIndicators = null;
            actuatorStarted = false;
        }
        catch
        {
            idleTimer.Start();
            throw;
        }
    }
        /// <summary>
        /// Each poll either updates the view or closes the form and reports the failure through the
        /// main form.
        /// </summary>
        protected override void OnIdle()
        {
            try
            {
                MeasureActuator();
                base.OnIdle();
            }
            catch (Exception exception)
            {
                Close();
                scanner.MainForm.HandleException("Could not keep measurements", exception);
            }
        }
        private void MeasureActuator()
        {
            // ReadActuatorData fills zones by reference. An indicator's or graph zone's Code is a
            // 1-based index into it, so Code 3 reads zones[2] when at least three zones came back,
            // while Code 0 or a code above zones.Length has no value.
            MonoComm.Status status = Iso.ReadActuatorData(ref zones);
            if (status == MonoComm.Status.OK)
            {
                zonesAvailable = true;
                // Update basic measurements
                if (!zoneTypesSet)
                {
                    // Runs once per selected actuator. graphZoneIndex advances only for numeric
                    // indicators, matching the order in which SelectActuator created the graph
                    // zones.
                    int graphZoneIndex = 0;
                    for (int i = 0; i < zoneIndicators.Length; i++)
                    {
                        ZoneIndicator indicator = zoneIndicators[i];
                        if ((indicator.Code > 0) && (indicator.Code <= zones.Length))
                        {
                            Zone zone = zones[indicator.Code - 1];
                            SetZoneIndicatorType(indicator, zone.Type, zoneTypesXmlNode);
                        }
                        ZoneNumericIndicator numericIndicator = indicator as ZoneNumericIndicator;
                        if (numericIndicator != null)
                        {
                            ZoneNumeric graphZone = zoneGraph.Zones[graphZoneIndex];
                            SetGraphZoneType(graphZone, numericIndicator);
                            graphZoneIndex++;
                        }
                    }
                    zoneTypesSet = true;
                }
                // Indicators are left untouched while the graph is shown; graphingMenuItem_Click
                // refreshes them from zones when the view switches back.
                if (!graphing)
                {
                    for (int i = 0; i < zoneIndicators.Length; i++)
                    {
                        ZoneIndicator indicator = zoneIndicators[i];
                        if ((indicator.Code > 0) && (indicator.Code <= zones.Length))
                        {
                            Zone zone = zones[indicator.Code - 1];
                            SetZoneIndicatorValue(indicator, ref zone);
                        }
                        else
                        {
                            indicator.SetNotAvailableValue();
                        }
                    }
                }
                // Update graph measurements
                int time = (int)Win32.GetTickCount();
                {
                    int i;
                    int length = zoneGraph.Zones.Length;
                    for (i = 0; i < length; i++)
                    {
                        ZoneNumeric zone = zoneGraph.Zones[i];
                        if ((zone.Code > 0) && (zone.Code <= zones.Length))
                        {
                            Zone measurementZone = zones[zone.Code - 1];
                            SetGraphZoneValue(zone, out graphZones[i], ref measurementZone);
                        }
                        else
                        {
                            graphZones[i] = int.MinValue;
                        }
                    }
                }
                zoneGraph.AddValues(time, graphZones);
            }
            else if (status >= MonoComm.Status.Error)
            {
                // On an error status the read is still recorded: every indicator shows not
                // available and a row of int.MinValue samples is added with the current time. Any
                // status that is neither OK nor at or above Error throws.
                zonesAvailable = false;
                // Update basic measurements
                if (!graphing)
                {
                    for (int i = 0; i < zoneIndicators.Length; i++)
                    {
                        zoneIndicators[i].SetNotAvailableValue();
                    }
                }
                // Update graph measurements
                int time = (int)Win32.GetTickCount();
                {
                    int length = zoneGraph.Zones.Length;
                    for (int i = 0; i < length; i++)
                    {
                        graphZones[i] = int.MinValue;
                    }
                }
                zoneGraph.AddValues(time, graphZones);
            }
            else
            {
                throw new MonoComm.Exception(status);
            }
        }
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Indicators fill the client area below the tool panel. With a 692 by 253 client and a
            // 32-pixel panel, the bounds are 0, 32, 692, 221.
            if (!graphing
                && (zoneIndicators != null)
                && (zoneIndicators.Length != 0))
            {
                Rectangle clientRectangle = ClientRectangle;
                Rectangle bounds = new Rectangle(
                        clientRectangle.Left,
                        toolPanel.Bottom,
                        clientRectangle.Width,
                        clientRectangle.Bottom - toolPanel.Bottom);
                LayoutZoneIndicators(zoneIndicators, bounds);
            }
        }
        protected override void Dispose(bool disposing)
        {
            // Each cleanup step has its own empty catch, so one failure does not stop the later
            // steps or the base disposal.
            if (disposing)
            {
                if (idleTimer.Enabled)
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
                        // Idle work is restarted only when the timer was still running, since only
                        // then had StartActuator stopped it.
                        scanner.StartIdle();
                    }
                    catch
                    {
                    }
                }
                if (actuatorStarted)
                {
                    try
                    {
                        // A started test gets the same GetNextOrFirst request that StartActuator
                        // and SelectNextActuator send, before the form goes away.
                        Iso.TestActuator(Iso.TestActuatorOption.GetNextOrFirst);
                    }
                    catch
                    {
                    }
                    actuatorStarted = false;
                }
                if (scanner != null)
                {
                    try
                    {
                        // A new delegate for the same method and target compares equal to the one
                        // subscribed in the constructor, so this removes that subscription.
                        scanner.MainForm.SettingsChanged -= new System.EventHandler(OnSettingsChanged);
                    }
                    catch
                    {
                    }
                }
                if (zoneGraph != null)
                {
                    // The graph is disposed explicitly because it is not in Controls while the
                    // indicators are shown.
                    zoneGraph.Dispose();
                }
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        private void testButton_Click(object sender, EventArgs e)
        {
            // While a test runs, the button acts as Next; otherwise it acts as Start. Both paths
            // close the form and report if anything fails.
            if (actuatorStarted)
            {
                try
                {
                    UnselectActuator();
                    SelectNextActuator();
                }
                catch (Exception exception)
                {
                    Close();
                    scanner.MainForm.HandleException("Could not select next actuator", exception);
                }
            }
            else
            {
                try
                {
                    StartActuator();
                }
                catch (Exception exception)
                {
                    Close();
                    scanner.MainForm.HandleException("Could not start actuator", exception);
                }
            }
        }

		//*** CONTEXT MENU EVENTS ***//

        private void actuatorsMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // Clear is offered only in graph mode while the drop-down is open. It is re-enabled
            // when the drop-down closes, and clearMenuItem_Click itself ignores clicks outside
            // graph mode.
            actuatorsGraphingMenuItem.Checked = graphing;
            actuatorsClearMenuItem.Enabled = graphing;
        }
        private void actuatorsMenuItem_DropDownClosed(object sender, EventArgs e)
        {
            actuatorsClearMenuItem.Enabled = true;
        }
        private void contextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            graphingMenuItem.Checked = graphing;
            clearMenuItem.Enabled = graphing;
        }
        private void graphingMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Application.Update lets pending repaints finish before the view work starts.
                Application.Update();
                if (graphing)
                {
                    graphing = false;
                    // Indicators were not updated while graphing, so they are refreshed from the
                    // last read zones, or marked not available if the last read failed.
                    if (zonesAvailable)
                    {
                        for (int i = 0; i < zoneIndicators.Length; i++)
                        {
                            ZoneIndicator indicator = zoneIndicators[i];
                            if ((indicator.Code > 0) && (indicator.Code <= zones.Length))
                            {
                                Zone zone = zones[indicator.Code - 1];
                                SetZoneIndicatorValue(indicator, ref zone);
                            }
                            else
                            {
                                indicator.SetNotAvailableValue();
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < zoneIndicators.Length; i++)
                        {
                            zoneIndicators[i].SetNotAvailableValue();
                        }
                    }
                    SuspendLayout();
                    for (int i = Controls.Count - 1; i >= 0; i--)
                    {
                        if (Controls[i] is ZoneGraph)
                        {
                            // The graph is only removed from Controls, not disposed, because the
                            // same instance keeps collecting values and is shown again later.
                            Controls.RemoveAt(i);
                        }
                    }
                    Controls.AddRange(zoneIndicators);
                    ResumeLayout();
                }
                else
                {
                    graphing = true;
                    SuspendLayout();
                    for (int i = Controls.Count - 1; i >= 0; i--)
                    {
                        if (Controls[i] is ZoneIndicator)
                        {
                            // Indicators are only removed, not disposed, so the same instances
                            // return when graphing is turned off.
                            Controls.RemoveAt(i);
                        }
                    }
                    Controls.Add(zoneGraph);
                    // toolPanel is added after zoneGraph so the two docked controls keep their
                    // order: the panel across the top and the filled graph below it.
                    Controls.Add(toolPanel);
                    ResumeLayout();
                }
            }
            catch (Exception exception)
            {
                Close();
                scanner.MainForm.HandleException("Could not switch actuator views", exception);
            }
        }
        private void copyMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Application.Update();
                StringBuilder stringBuilder = new StringBuilder();
                using (StringWriter textWriter = new StringWriter(stringBuilder))
                {
                    Write(textWriter);
                }
                // Passing true keeps the text on the clipboard after the application exits.
                Clipboard.SetDataObject(stringBuilder.ToString(), true);
            }
            catch (Exception exception)
            {
                scanner.MainForm.HandleException("Could not copy actuator", exception);
            }
        }
        private void saveAsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Application.Update();
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = " Save Adaptions";
                // Graph mode offers .msg first; otherwise text is the default. The extension of
                // the chosen name, not the filter, later decides the format.
                if (graphing)
                {
                    saveFileDialog.DefaultExt = "msg";
                    saveFileDialog.Filter = "Graph Files (*.msg)|*.msg|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                }
                else
                {
                    saveFileDialog.DefaultExt = "txt";
                    saveFileDialog.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                }
                saveFileDialog.FilterIndex = 1;
                DialogResult result = scanner.MainForm.ShowDialogFile(scanner.MainForm, saveFileDialog, ShowDialogOptions.Throw);
                if (result == DialogResult.Cancel)
                {
                    return;
                }
                string fileType = Path.GetExtension(saveFileDialog.FileName);
                // An existing file is replaced through its name plus ".tmp", so a failed write
                // leaves the old file intact.
                if (File.Exists(saveFileDialog.FileName))
                {
                    string tempFilename = saveFileDialog.FileName + ".tmp";
                    // The temporary name is the full file name plus ".tmp". File.Replace then
                    // moves it over the target, and on any failure the temporary file is deleted.
                    FileStream tempFileStream = new FileStream(tempFilename, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
                    try
                    {
                        using (tempFileStream)
                        {
                            Write(fileType, tempFileStream);
                        }
                        File.Replace(tempFilename, saveFileDialog.FileName, null);
                    }
                    catch
                    {
                        File.Delete(tempFilename);
                        throw;
                    }
                }
                else
                {
                    // CreateNew fails if a file with this name appeared after the existence check,
                    // rather than overwriting it. A failed or unsupported write deletes the partly
                    // written new file.
                    FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
                    try
                    {
                        using (fileStream)
                        {
                            Write(fileType, fileStream);
                        }
                    }
                    catch
                    {
                        File.Delete(saveFileDialog.FileName);
                        throw;
                    }
                }
            }
            catch (Exception exception)
            {
                scanner.MainForm.HandleException("Could not save actuator", exception);
            }
        }
        private void clearMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Clears the recorded samples only in graph mode; in indicator mode the click does
                // nothing.
                if (graphing)
                {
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

		//*** SCANNER EVENTS ***//

        private void OnSettingsChanged(
                object sender,
                EventArgs eventArgs)
        {
            try
            {
                // Applies the same three main form settings as the constructor, so an open graph
                // follows option changes.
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

		//*** HELPER METHODS ***//

        private string GetCaption()
        {
            // Drops the leading space that SelectActuator puts before the caption, so " Actuator
            // 17" becomes "Actuator 'Actuator 17'". The caption must already be set.
            return string.Format("Actuator '{0}'", captionTextBox.Text.Remove(0, 1));
        }
        private void Write(string fileType, FileStream fileStream)
        {
            // The extension is compared without regard to case, so ".MSG" selects the binary form.
            // Disposing the writer flushes and closes the underlying file stream.
            if (string.Equals(fileType, ".msg", StringComparison.OrdinalIgnoreCase))
            {
                using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                {
                    Write(binaryWriter);
                }
            }
            else if (string.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                using (StreamWriter textWriter = new StreamWriter(fileStream))
                {
                    Write(textWriter);
                }
            }
            else
            {
                throw new Exception(string.Format("Unsupported file type '{0}'", fileType));
            }
        }
        private void Write(
                TextWriter textWriter)
        {
            // Text layout: a blank line, then the caption indented five spaces, then either the
            // graph text or each indicator's text on its own indented line.
            textWriter.Write(
                    "\r\n"
                    + "     {0}\r\n"
                    ,
                    GetCaption());
            if (graphing)
            {
                textWriter.Write("\r\n");
                zoneGraph.Write(textWriter);
            }
            else
            {
                for (int i = 0; i < zoneIndicators.Length; i++)
                {
                    textWriter.Write("\r\n     ");
                    textWriter.Write(zoneIndicators[i]);
                }
            }
            textWriter.Write("\r\n");
        }
        private void Write(
                BinaryWriter binaryWriter)
        {
            // The binary form always holds the caption as a length-prefixed string followed by the
            // graph data, whichever view is shown.
            binaryWriter.Write(GetCaption());
            zoneGraph.Write(binaryWriter);
        }

		//*** FORM FIELDS ***//

        private ToolPanel toolPanel;
        private TextBox captionTextBox;
        private TextBox statusTextBox;
        private Label statusLabel;
        private Button testButton;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem graphingMenuItem;
        private ToolStripSeparator menuItem1;
        private ToolStripMenuItem copyMenuItem;
        private ToolStripMenuItem clearMenuItem;
        private ToolStripSeparator menuItem2;
        private ToolStripMenuItem saveAsMenuItem;
        private MenuStrip mainMenu;
        private ToolStripMenuItem actuatorsMenuItem;
        private ToolStripMenuItem actuatorsGraphingMenuItem;
        private ToolStripSeparator menuItem3;
        private ToolStripMenuItem actuatorsCopyMenuItem;
        private ToolStripMenuItem actuatorsClearMenuItem;
        private ToolStripSeparator menuItem4;
        private ToolStripMenuItem actuatorsSaveAsMenuItem;

		//*** CLASS FIELDS ***//

        private bool actuatorStarted;

		//*** GRAPH FIELDS ***//

        private bool graphing;
        /// <summary>
        /// One control per configured zone of the selected actuator; it is null between
        /// UnselectActuator and the next SelectActuator.
        /// </summary>
        private MonoScan.Indicators.ZoneIndicator[] zoneIndicators;
        /// <summary>
        /// False after each SelectActuator until MeasureActuator has applied zone types to the new
        /// indicators and graph zones.
        /// </summary>
        private bool zoneTypesSet;
        /// <summary>
        /// Whether the last read succeeded; graphingMenuItem_Click uses it to choose between real
        /// values and not available.
        /// </summary>
        private bool zonesAvailable;
        /// <summary>
        /// Last zones read from the unit, indexed by Code - 1.
        /// </summary>
        private Zone[] zones;
        /// <summary>
        /// Built once per form and reused across actuators; only its Zones and values change.
        /// </summary>
        private ZoneGraph zoneGraph;
        /// <summary>
        /// Sample buffer parallel to zoneGraph.Zones.
        /// </summary>
        private int[] graphZones;

	}
}

/*
 * Runs a two-channel PCSU1000 oscilloscope from a Windows Forms child window and plots its
 * captured frames in a ZoneGraph. The constructor builds the graph and layout, then Execute loads
 * the range lists, sends the default settings and allocates the sample buffers. The selection
 * handlers send one device setting, pause, and store the chosen index in a field that the idle
 * timer and stop logic read later. Start runs a repeated or single capture, and each timer tick
 * polls DataReady, scales the raw samples of the active channels against the selected voltage
 * range and feeds them to the graph. Copy and Save As write the graph as text or binary.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MonoScan.Scanners.Velleman.Pcsu1000 
{
public class OscilloscopeForm: ChildForm
{
	/// <summary>
	/// Supplies MainForm, which provides the graph display options, the file dialog and the error
	/// reporting used by every handler.
	/// </summary>
	private Scanner scanner;
	
	/// <summary>
	/// Built in code rather than in InitializeComponent. Its zone 0 is channel 1 and zone 1 is
	/// channel 2, the same order used by SetNotAvailable, TriggerZone and the values array.
	/// </summary>
	private ZoneGraph zoneGraph;
	private ZoneNumeric zoneNumeric1;
	private ZoneNumeric zoneNumeric2;
	
	private System.ComponentModel.IContainer components;
	
	private ToolPanel topToolPanel;
	private System.Windows.Forms.ComboBox timeComboBox;
	private System.Windows.Forms.ComboBox voltageComboBox2;
	private System.Windows.Forms.ComboBox couplingComboBox2;
	private System.Windows.Forms.ComboBox voltageComboBox1;
	private System.Windows.Forms.ComboBox couplingComboBox1;
	private System.Windows.Forms.Button startButton;
	private ToolPanel bottomToolPanel;
	private System.Windows.Forms.ComboBox triggerComboBox;
	private System.Windows.Forms.ComboBox runningModeComboBox;
	private System.Windows.Forms.ComboBox triggerSourceComboBox;
	private System.Windows.Forms.ComboBox triggerEdgeComboBox;
	private System.Windows.Forms.TrackBar triggerLevelTrackBar;
	
	private System.Windows.Forms.MenuStrip mainMenu;
	private System.Windows.Forms.ToolStripMenuItem oscilloscopeMenuItem;
	private System.Windows.Forms.ToolStripMenuItem oscilloscopeCopyMenuItem;
	private System.Windows.Forms.ToolStripSeparator menuItem4;
	private System.Windows.Forms.ToolStripMenuItem oscilloscopeSaveAsMenuItem;
	private System.Windows.Forms.ContextMenuStrip contextMenu;
	private System.Windows.Forms.ToolStripMenuItem copyMenuItem;
	private System.Windows.Forms.ToolStripSeparator menuItem2;
	private System.Windows.Forms.ToolStripMenuItem saveAsMenuItem;
	
	/// <summary>
	/// Created with the components container, so it is disposed with it. Its Tick event drives all
	/// data polling between Start and Stop.
	/// </summary>
	private IdleTimer idleTimer;
	/// <summary>
	/// Reused for every plotted point: index 0 holds channel 1 and index 1 holds channel 2.
	/// </summary>
	private int[] values;
	/// <summary>
	/// Raw read buffers. Words 0 and 2 are read as the rate and offset headers, and samples start
	/// at word 3.
	/// </summary>
	private int[] data1;
	private int[] data2;
	/// <summary>
	/// Holds the last committed coupling index (0 to 5). The idle timer tests it for 5 (NA) to
	/// decide which channels to read.
	/// </summary>
	private int coupling1;
	private int coupling2;
	/// <summary>
	/// Used with x10 probe coupling. It has the same 18 divisions in the same order as
	/// voltageRanges, with captions ten times larger. Each caption equals Min and Max times ten to
	/// the weight; for example -800..800 at weight -1 is -80.0..80.0 V. The first nine entries are
	/// bipolar and use position 0, and the last nine are unipolar and use position 64.
	/// </summary>
	private static VoltageRange[] voltageRangesX10 = new VoltageRange[] 
	{ 
		new VoltageRange(" -80.0 V / 80.0 V", "V", -1, -800, 800, global::Velleman.Pcsu1000.VoltageDivision.V2, 0),
		new VoltageRange(" -40.0 V / 40.0 V", "V", -1, -400, 400, global::Velleman.Pcsu1000.VoltageDivision.V1, 0),
		new VoltageRange(" -20.0 V / 20.0 V", "V", -1, -200, 200, global::Velleman.Pcsu1000.VoltageDivision.Mv500, 0),
		new VoltageRange(" -8.00 V / 8.00 V", "V", -2, -800, 800, global::Velleman.Pcsu1000.VoltageDivision.Mv200, 0),
		new VoltageRange(" -4.00 V / 4.00 V", "V", -2, -400, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv100, 0),
		new VoltageRange(" -2.00 V / 2.00 V", "V", -2, -200, 200, global::Velleman.Pcsu1000.VoltageDivision.Mv50, 0),
		new VoltageRange(" -800 mV / 800 mV", "mV", 0, -800, 800, global::Velleman.Pcsu1000.VoltageDivision.Mv20, 0),
		new VoltageRange(" -400 mV / 400 mV", "mV", 0, -400, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv10, 0),
		new VoltageRange(" -200 mV / 200 mV", "mV", 0, -200, 200, global::Velleman.Pcsu1000.VoltageDivision.Mv5, 0),
		new VoltageRange(" 0 V / 160.0 V", "V", -1, 0, 1600, global::Velleman.Pcsu1000.VoltageDivision.V2, 64),
		new VoltageRange(" 0 V / 80.0 V", "V", -1, 0, 800, global::Velleman.Pcsu1000.VoltageDivision.V1, 64),
		new VoltageRange(" 0 V / 40.0 V", "V", -1, 0, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv500, 64),
		new VoltageRange(" 0 V / 16.00 V", "V", -2, 0, 1600, global::Velleman.Pcsu1000.VoltageDivision.Mv200, 64),
		new VoltageRange(" 0 V / 8.00 V", "V", -2, 0, 800, global::Velleman.Pcsu1000.VoltageDivision.Mv100, 64),
		new VoltageRange(" 0 V / 4.00 V", "V", -2, 0, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv50, 64),
		new VoltageRange(" 0 mV / 1600 mV", "mV", 0, 0, 1600, global::Velleman.Pcsu1000.VoltageDivision.Mv20, 64),
		new VoltageRange(" 0 mV / 800 mV", "mV", 0, 0, 800, global::Velleman.Pcsu1000.VoltageDivision.Mv10, 64),
		new VoltageRange(" 0 mV / 400 mV", "mV", 0, 0, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv5, 64)
	};
	/// <summary>
	/// Used with plain DC or AC coupling. Entry i shares its division and position with entry i of
	/// voltageRangesX10, so switching tables keeps the hardware setting valid.
	/// </summary>
	private static VoltageRange[] voltageRanges = new VoltageRange[] 
	{ 
		new VoltageRange(" -8.00 V / 8.00 V", "V", -2, -800, 800, global::Velleman.Pcsu1000.VoltageDivision.V2, 0),
		new VoltageRange(" -4.00 V / 4.00 V", "V", -2, -400, 400, global::Velleman.Pcsu1000.VoltageDivision.V1, 0),
		new VoltageRange(" -2.00 V / 2.00 V", "V", -2, -200, 200, global::Velleman.Pcsu1000.VoltageDivision.Mv500, 0),
		new VoltageRange(" -800 mV / 800 mV", "mV", 0, -800, 800, global::Velleman.Pcsu1000.VoltageDivision.Mv200, 0),
		new VoltageRange(" -400 mV / 400 mV", "mV", 0, -400, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv100, 0),
		new VoltageRange(" -200 mV / 200 mV", "mV", 0, -200, 200, global::Velleman.Pcsu1000.VoltageDivision.Mv50, 0),
		new VoltageRange(" -80.0 mV / 80.0 mV", "mV", -1, -800, 800, global::Velleman.Pcsu1000.VoltageDivision.Mv20, 0),
		new VoltageRange(" -40.0 mV / 40.0 mV", "mV", -1, -400, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv10, 0),
		new VoltageRange(" -20.0 mV / 20.0 mV", "mV", -1, -200, 200, global::Velleman.Pcsu1000.VoltageDivision.Mv5, 0),
		new VoltageRange(" 0 V / 16.00 V", "V", -2, 0, 1600, global::Velleman.Pcsu1000.VoltageDivision.V2, 64),
		new VoltageRange(" 0 V / 8.00 V", "V", -2, 0, 800, global::Velleman.Pcsu1000.VoltageDivision.V1, 64),
		new VoltageRange(" 0 V / 4.00 V", "V", -2, 0, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv500, 64),
		new VoltageRange(" 0 mV / 1600 mV", "mV", 0, 0, 1600, global::Velleman.Pcsu1000.VoltageDivision.Mv200, 64),
		new VoltageRange(" 0 mV / 800 mV", "mV", 0, 0, 800, global::Velleman.Pcsu1000.VoltageDivision.Mv100, 64),
		new VoltageRange(" 0 mV / 400 mV", "mV", 0, 0, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv50, 64),
		new VoltageRange(" 0 mV / 160.0 mV", "mV", -1, 0, 1600, global::Velleman.Pcsu1000.VoltageDivision.Mv20, 64),
		new VoltageRange(" 0 mV / 80.0 mV", "mV", -1, 0, 800, global::Velleman.Pcsu1000.VoltageDivision.Mv10, 64),
		new VoltageRange(" 0 mV / 40.0 mV", "mV", -1, 0, 400, global::Velleman.Pcsu1000.VoltageDivision.Mv5, 64)
	};
	/// <summary>
	/// Each refers to one of the two static tables. The coupling handlers compare it by reference
	/// to decide whether a swap is needed.
	/// </summary>
	private VoltageRange[] voltageRanges1;
	private VoltageRange[] voltageRanges2;
	/// <summary>
	/// The active entry for the channel. Its range span scales every sample in idleTimer_Tick, so
	/// it must change whenever the table or the selection changes.
	/// </summary>
	private VoltageRange voltageRange1;
	private VoltageRange voltageRange2;
	/// <summary>
	/// Eight sampling rates from 1250 Hz to 250000 Hz, with timeScale going from 10 down to 3 as
	/// the rate rises.
	/// </summary>
	private static TimeRange[] timeRanges = new TimeRange[] 
	{ 
		new TimeRange("         1250 Hz", 10, global::Velleman.Pcsu1000.TimeDivision.Ms100),
		new TimeRange("         2500 Hz", 9, global::Velleman.Pcsu1000.TimeDivision.Ms50),
		new TimeRange("         6250 Hz", 8, global::Velleman.Pcsu1000.TimeDivision.Ms20),
		new TimeRange("         12500 Hz", 7, global::Velleman.Pcsu1000.TimeDivision.Ms10),
		new TimeRange("         25000 Hz", 6, global::Velleman.Pcsu1000.TimeDivision.Ms5),
		new TimeRange("         62500 Hz", 5, global::Velleman.Pcsu1000.TimeDivision.Ms2),
		new TimeRange("        125000 Hz", 4, global::Velleman.Pcsu1000.TimeDivision.Ms1),
		new TimeRange("        250000 Hz", 3, global::Velleman.Pcsu1000.TimeDivision.Mks500)
	};
	private TimeRange timeRange;
	/// <summary>
	/// These record the last committed trigger settings. trigger, triggerEdge and triggerSource
	/// hold combo box indexes, and triggerLevel holds the uninverted track bar value.
	/// </summary>
	private int trigger;
	private int triggerSource;
	private int triggerEdge;
	private int triggerLevel;
	/// <summary>
	/// Holds 0 for repeated run and 1 for single run. It is set only when a start succeeds, so it
	/// reflects the mode actually running, not the current combo box selection.
	/// </summary>
	private int runningMode;
	/// <summary>
	/// True from a successful start until a stop, a single-run completion or Dispose. Dispose uses
	/// it to decide whether the device needs stopping.
	/// </summary>
	private bool started;
	
	public OscilloscopeForm(Scanner scanner)
	{
		this.scanner = scanner;
	
		InitializeComponent();
		
		zoneGraph = new ZoneGraph();
		// 4096 matches the number of points written on each tick.
		zoneGraph.Capacity = 4096;
		zoneGraph.TimeWeight = -6;
		zoneGraph.BlackBackground = scanner.MainForm.GraphBlackBackground;
		zoneGraph.CursorType = scanner.MainForm.GraphCursorType;
		zoneGraph.Dock = DockStyle.Fill;
		zoneGraph.TabStop = true;
		zoneGraph.TabIndex = 2;
		
		zoneNumeric1 = new ZoneNumeric();
		zoneNumeric1.Caption = "Channel 1";
		zoneNumeric2 = new ZoneNumeric();
		zoneNumeric2.Caption = "Channel 2";
		
		// Zone order fixes the channel numbering used everywhere else: zone 0 is channel 1 and
		// zone 1 is channel 2.
		zoneGraph.Zones = new ZoneNumeric[] { zoneNumeric1, zoneNumeric2 };
		
		// Lets display option changes in the main form reach the graph. Dispose removes this
		// handler.
		scanner.MainForm.SettingsChanged += new EventHandler(OnSettingsChanged);
		
		SuspendLayout();
		Controls.Add(zoneGraph);
		zoneGraph.BringToFront(); // Mono ignores adding a control again, so the Fill graph would be docked first
		Controls.Add(topToolPanel);
		Controls.Add(bottomToolPanel);
		Controls.Add(mainMenu);
		ResumeLayout();
		
		// The minimum width leaves room for the centred controls plus twice the wider of the left-
		// and right-anchored columns, so those groups cannot overlap; the height fits just the two
		// tool panels.
		System.Drawing.Size size = new System.Drawing.Size(20 + Math.Max(startButton.Width, Math.Max(timeComboBox.Width, triggerLevelTrackBar.Width)) + 2 * Math.Max(couplingComboBox1.Right, Math.Max(voltageComboBox1.Right, Math.Max(runningModeComboBox.Right, Math.Max(triggerComboBox.Right, Math.Max(ClientRectangle.Width - couplingComboBox2.Left, Math.Max(ClientRectangle.Width - voltageComboBox2.Left, Math.Max(ClientRectangle.Width - triggerEdgeComboBox.Left, ClientRectangle.Width - triggerSourceComboBox.Left))))))), topToolPanel.Height + bottomToolPanel.Height);
		// SizeFromClientSize adds the border and caption to the computed client size, so the limit
		// applies to the whole window.
		MinimumSize = SizeFromClientSize(size);
		
		started = false;
	}
	
	/// <summary>
	/// The menu strip is hidden; its Oscilloscope item is set to MergeAction.Insert at MergeIndex 3
	/// for menu merging. The same two handlers serve both the menu-bar and context-menu Copy and
	/// Save As items. runningModeComboBox has no change handler, so its value only matters when
	/// Start is clicked. The trigger level track bar covers 0 to 255, the range the inversion in
	/// triggerLevelTrackBar_ValueChanged assumes.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.topToolPanel = new ToolPanel();
		this.startButton = new System.Windows.Forms.Button();
		this.timeComboBox = new System.Windows.Forms.ComboBox();
		this.voltageComboBox2 = new System.Windows.Forms.ComboBox();
		this.couplingComboBox2 = new System.Windows.Forms.ComboBox();
		this.voltageComboBox1 = new System.Windows.Forms.ComboBox();
		this.couplingComboBox1 = new System.Windows.Forms.ComboBox();
		this.bottomToolPanel = new ToolPanel();
		this.triggerLevelTrackBar = new System.Windows.Forms.TrackBar();
		this.triggerSourceComboBox = new System.Windows.Forms.ComboBox();
		this.triggerEdgeComboBox = new System.Windows.Forms.ComboBox();
		this.triggerComboBox = new System.Windows.Forms.ComboBox();
		this.runningModeComboBox = new System.Windows.Forms.ComboBox();
		this.idleTimer = new IdleTimer(this.components);
		this.mainMenu = new System.Windows.Forms.MenuStrip();
		this.oscilloscopeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.oscilloscopeCopyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.menuItem4 = new System.Windows.Forms.ToolStripSeparator();
		this.oscilloscopeSaveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
		this.copyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.menuItem2 = new System.Windows.Forms.ToolStripSeparator();
		this.saveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.topToolPanel.SuspendLayout();
		this.bottomToolPanel.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.triggerLevelTrackBar)).BeginInit();
		this.mainMenu.SuspendLayout();
		this.contextMenu.SuspendLayout();
		this.SuspendLayout();
		// 
		// topToolPanel
		// 
		this.topToolPanel.Controls.Add(this.startButton);
		this.topToolPanel.Controls.Add(this.timeComboBox);
		this.topToolPanel.Controls.Add(this.voltageComboBox2);
		this.topToolPanel.Controls.Add(this.couplingComboBox2);
		this.topToolPanel.Controls.Add(this.voltageComboBox1);
		this.topToolPanel.Controls.Add(this.couplingComboBox1);
		this.topToolPanel.Dock = System.Windows.Forms.DockStyle.Top;
		this.topToolPanel.Location = new System.Drawing.Point(0, 0);
		this.topToolPanel.Name = "topToolPanel";
		this.topToolPanel.Size = new System.Drawing.Size(692, 59);
		this.topToolPanel.TabIndex = 0;
		// 
		// startButton
		// 
		this.startButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
		this.startButton.Location = new System.Drawing.Point(292, 5);
		this.startButton.Name = "startButton";
		this.startButton.Size = new System.Drawing.Size(109, 23);
		this.startButton.TabIndex = 0;
		this.startButton.Text = "Start";
		this.startButton.UseVisualStyleBackColor = false;
		this.startButton.Click += new System.EventHandler(this.startButton_Click);
		// 
		// timeComboBox
		// 
		this.timeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.timeComboBox.Anchor = System.Windows.Forms.AnchorStyles.Top;
		this.timeComboBox.Location = new System.Drawing.Point(292, 33);
		this.timeComboBox.Name = "timeComboBox";
		this.timeComboBox.Size = new System.Drawing.Size(109, 21);
		this.timeComboBox.TabIndex = 5;
		this.timeComboBox.SelectionChangeCommitted += new System.EventHandler(this.timeComboBox_SelectionChangeCommitted);
		// 
		// voltageComboBox2
		// 
		this.voltageComboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.voltageComboBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.voltageComboBox2.Location = new System.Drawing.Point(567, 33);
		this.voltageComboBox2.Name = "voltageComboBox2";
		this.voltageComboBox2.Size = new System.Drawing.Size(121, 21);
		this.voltageComboBox2.TabIndex = 4;
		this.voltageComboBox2.SelectionChangeCommitted += new System.EventHandler(this.voltageComboBox2_SelectionChangeCommitted);
		// 
		// couplingComboBox2
		// 
		this.couplingComboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.couplingComboBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.couplingComboBox2.Items.AddRange(new object[] {
			" DC x 10",
			" AC x 10",
			" DC",
			" AC",
			" GND",
			" NA"});
		this.couplingComboBox2.Location = new System.Drawing.Point(567, 6);
		this.couplingComboBox2.Name = "couplingComboBox2";
		this.couplingComboBox2.Size = new System.Drawing.Size(121, 21);
		this.couplingComboBox2.TabIndex = 3;
		this.couplingComboBox2.SelectionChangeCommitted += new System.EventHandler(this.couplingComboBox2_SelectionChangeCommitted);
		// 
		// voltageComboBox1
		// 
		this.voltageComboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.voltageComboBox1.Location = new System.Drawing.Point(5, 33);
		this.voltageComboBox1.Name = "voltageComboBox1";
		this.voltageComboBox1.Size = new System.Drawing.Size(121, 21);
		this.voltageComboBox1.TabIndex = 2;
		this.voltageComboBox1.SelectionChangeCommitted += new System.EventHandler(this.voltageComboBox1_SelectionChangeCommitted);
		// 
		// couplingComboBox1
		// 
		this.couplingComboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.couplingComboBox1.Items.AddRange(new object[] {
			" DC x 10",
			" AC x 10",
			" DC",
			" AC",
			" GND",
			" NA"});
		this.couplingComboBox1.Location = new System.Drawing.Point(5, 6);
		this.couplingComboBox1.Name = "couplingComboBox1";
		this.couplingComboBox1.Size = new System.Drawing.Size(121, 21);
		this.couplingComboBox1.TabIndex = 1;
		this.couplingComboBox1.SelectionChangeCommitted += new System.EventHandler(this.couplingComboBox1_SelectionChangeCommitted);
		// 
		// bottomToolPanel
		// 
		this.bottomToolPanel.Controls.Add(this.triggerLevelTrackBar);
		this.bottomToolPanel.Controls.Add(this.triggerSourceComboBox);
		this.bottomToolPanel.Controls.Add(this.triggerEdgeComboBox);
		this.bottomToolPanel.Controls.Add(this.triggerComboBox);
		this.bottomToolPanel.Controls.Add(this.runningModeComboBox);
		this.bottomToolPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
		this.bottomToolPanel.Location = new System.Drawing.Point(0, 221);
		this.bottomToolPanel.Name = "bottomToolPanel";
		this.bottomToolPanel.Size = new System.Drawing.Size(692, 32);
		this.bottomToolPanel.TabIndex = 1;
		// 
		// triggerLevelTrackBar
		// 
		this.triggerLevelTrackBar.Anchor = System.Windows.Forms.AnchorStyles.Top;
		this.triggerLevelTrackBar.AutoSize = false;
		this.triggerLevelTrackBar.LargeChange = 32;
		this.triggerLevelTrackBar.Location = new System.Drawing.Point(283, 3);
		this.triggerLevelTrackBar.Maximum = 255;
		this.triggerLevelTrackBar.Name = "triggerLevelTrackBar";
		this.triggerLevelTrackBar.Size = new System.Drawing.Size(126, 24);
		this.triggerLevelTrackBar.TabIndex = 4;
		this.triggerLevelTrackBar.TickFrequency = 128;
		this.triggerLevelTrackBar.TickStyle = System.Windows.Forms.TickStyle.None;
		this.triggerLevelTrackBar.ValueChanged += new System.EventHandler(this.triggerLevelTrackBar_ValueChanged);
		// 
		// triggerSourceComboBox
		// 
		this.triggerSourceComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.triggerSourceComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.triggerSourceComboBox.Items.AddRange(new object[] {
			" Channel 1",
			" Channel 2",
			" External"});
		this.triggerSourceComboBox.Location = new System.Drawing.Point(465, 6);
		this.triggerSourceComboBox.Name = "triggerSourceComboBox";
		this.triggerSourceComboBox.Size = new System.Drawing.Size(109, 21);
		this.triggerSourceComboBox.TabIndex = 2;
		this.triggerSourceComboBox.SelectionChangeCommitted += new System.EventHandler(this.triggerSourceComboBox_SelectionChangeCommitted);
		// 
		// triggerEdgeComboBox
		// 
		this.triggerEdgeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.triggerEdgeComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.triggerEdgeComboBox.Items.AddRange(new object[] {
			" Rising Edge",
			" Falling Edge"});
		this.triggerEdgeComboBox.Location = new System.Drawing.Point(579, 6);
		this.triggerEdgeComboBox.Name = "triggerEdgeComboBox";
		this.triggerEdgeComboBox.Size = new System.Drawing.Size(109, 21);
		this.triggerEdgeComboBox.TabIndex = 3;
		this.triggerEdgeComboBox.SelectionChangeCommitted += new System.EventHandler(this.triggerEdgeComboBox_SelectionChangeCommitted);
		// 
		// triggerComboBox
		// 
		this.triggerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.triggerComboBox.Items.AddRange(new object[] {
			" Triggering Off",
			" Triggering On"});
		this.triggerComboBox.Location = new System.Drawing.Point(119, 6);
		this.triggerComboBox.Name = "triggerComboBox";
		this.triggerComboBox.Size = new System.Drawing.Size(109, 21);
		this.triggerComboBox.TabIndex = 1;
		this.triggerComboBox.SelectionChangeCommitted += new System.EventHandler(this.triggerComboBox_SelectionChangeCommitted);
		// 
		// runningModeComboBox
		// 
		this.runningModeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.runningModeComboBox.Items.AddRange(new object[] {
			" Repeated Run",
			" Single Run"});
		this.runningModeComboBox.Location = new System.Drawing.Point(5, 6);
		this.runningModeComboBox.Name = "runningModeComboBox";
		this.runningModeComboBox.Size = new System.Drawing.Size(109, 21);
		this.runningModeComboBox.TabIndex = 0;
		// 
		// idleTimer
		// 
		this.idleTimer.Tick += new System.EventHandler(this.idleTimer_Tick);
		// 
		// mainMenu
		// 
		this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.oscilloscopeMenuItem});
		this.mainMenu.Location = new System.Drawing.Point(0, 0);
		this.mainMenu.Name = "mainMenu";
		this.mainMenu.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
		this.mainMenu.Size = new System.Drawing.Size(692, 24);
		this.mainMenu.TabIndex = 2;
		this.mainMenu.Visible = false;
		// 
		// oscilloscopeMenuItem
		// 
		this.oscilloscopeMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.oscilloscopeCopyMenuItem,
			this.menuItem4,
			this.oscilloscopeSaveAsMenuItem});
		this.oscilloscopeMenuItem.MergeAction = System.Windows.Forms.MergeAction.Insert;
		this.oscilloscopeMenuItem.MergeIndex = 3;
		this.oscilloscopeMenuItem.Name = "oscilloscopeMenuItem";
		this.oscilloscopeMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
		this.oscilloscopeMenuItem.Size = new System.Drawing.Size(73, 20);
		this.oscilloscopeMenuItem.Text = "Oscilloscope";
		// 
		// oscilloscopeCopyMenuItem
		// 
		this.oscilloscopeCopyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
		this.oscilloscopeCopyMenuItem.Name = "oscilloscopeCopyMenuItem";
		this.oscilloscopeCopyMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C)));
		this.oscilloscopeCopyMenuItem.Size = new System.Drawing.Size(172, 22);
		this.oscilloscopeCopyMenuItem.Text = "Copy   ";
		this.oscilloscopeCopyMenuItem.Click += new System.EventHandler(this.oscilloscopeCopyMenuItem_Click);
		// 
		// menuItem4
		// 
		this.menuItem4.Name = "menuItem4";
		this.menuItem4.Size = new System.Drawing.Size(169, 6);
		// 
		// oscilloscopeSaveAsMenuItem
		// 
		this.oscilloscopeSaveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
		this.oscilloscopeSaveAsMenuItem.Name = "oscilloscopeSaveAsMenuItem";
		this.oscilloscopeSaveAsMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
		this.oscilloscopeSaveAsMenuItem.Size = new System.Drawing.Size(172, 22);
		this.oscilloscopeSaveAsMenuItem.Text = "Save As...   ";
		this.oscilloscopeSaveAsMenuItem.Click += new System.EventHandler(this.oscilloscopeSaveAsMenuItem_Click);
		// 
		// contextMenu
		// 
		this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.copyMenuItem,
			this.menuItem2,
			this.saveAsMenuItem});
		this.contextMenu.Name = "contextMenu";
		this.contextMenu.Size = new System.Drawing.Size(126, 54);
		// 
		// copyMenuItem
		// 
		this.copyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
		this.copyMenuItem.Name = "copyMenuItem";
		this.copyMenuItem.Size = new System.Drawing.Size(125, 22);
		this.copyMenuItem.Text = "Copy";
		this.copyMenuItem.Click += new System.EventHandler(this.oscilloscopeCopyMenuItem_Click);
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
		this.saveAsMenuItem.Click += new System.EventHandler(this.oscilloscopeSaveAsMenuItem_Click);
		// 
		// OscilloscopeForm
		// 
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
		this.ClientSize = new System.Drawing.Size(692, 253);
		this.ContextMenuStrip = this.contextMenu;
		this.Controls.Add(this.bottomToolPanel);
		this.Controls.Add(this.topToolPanel);
		this.Controls.Add(this.mainMenu);
		this.MainMenuStrip = this.mainMenu;
		this.Name = "OscilloscopeForm";
		this.Text = " Oscilloscope";
		this.topToolPanel.ResumeLayout(false);
		this.bottomToolPanel.ResumeLayout(false);
		((System.ComponentModel.ISupportInitialize)(this.triggerLevelTrackBar)).EndInit();
		this.mainMenu.ResumeLayout(false);
		this.mainMenu.PerformLayout();
		this.contextMenu.ResumeLayout(false);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
	
	public void Execute()
	{
		// Execute must run before Start is enabled: it fills the range lists, sends every default
		// setting to the device and allocates the sample buffers the idle timer reads. Each device
		// call is followed by a 50 ms pause, which the handlers below keep as well.
		couplingComboBox1.SelectedIndex = 0;
		// Index 0 is " DC x 10", so the device gets DC and the channel starts on the x10 table.
		global::Velleman.Pcsu1000.Coupling1(global::Velleman.Pcsu1000.Coupling.Dc);
		System.Threading.Thread.Sleep(50);
		// Captions are added only here. The coupling handlers later replace Items[i] in place,
		// which relies on the list already holding all 18 entries.
		for (int i = 0; i < voltageRangesX10.Length; i++) voltageComboBox1.Items.Add(voltageRangesX10[i].caption);
		voltageRanges1 = voltageRangesX10;
		coupling1 = 0;
		voltageComboBox1.SelectedIndex = 0;
		VoltageRange voltageRange;
		voltageRange = voltageRanges1[0];
		global::Velleman.Pcsu1000.Voltage1(voltageRange.voltageDivision);
		System.Threading.Thread.Sleep(50);
		// The Y position is always sent after the division, in the same order as the voltage
		// handlers.
		global::Velleman.Pcsu1000.YPosition1(voltageRange.position);
		System.Threading.Thread.Sleep(50);
		voltageRange1 = voltageRange;
		// The numeric zone takes its unit, weight and Min..Max from the same entry, so the
		// displayed scale matches the hardware range.
		zoneNumeric1.Unit = voltageRange.unit;
		zoneNumeric1.Weight = voltageRange.weight;
		zoneNumeric1.Range = voltageRange.range;

		couplingComboBox2.SelectedIndex = 0;
		global::Velleman.Pcsu1000.Coupling2(global::Velleman.Pcsu1000.Coupling.Dc);
		System.Threading.Thread.Sleep(50);
		for (int i = 0; i < voltageRangesX10.Length; i++) voltageComboBox2.Items.Add(voltageRangesX10[i].caption);
		voltageRanges2 = voltageRangesX10;
		coupling2 = 0;
		voltageComboBox2.SelectedIndex = 0;
		
		voltageRange = voltageRanges2[0];		
		global::Velleman.Pcsu1000.Voltage2(voltageRange.voltageDivision);
		System.Threading.Thread.Sleep(50);
		global::Velleman.Pcsu1000.YPosition2(voltageRange.position);
		System.Threading.Thread.Sleep(50);
		voltageRange2 = voltageRange;
		zoneNumeric2.Unit = voltageRange.unit;
		zoneNumeric2.Weight = voltageRange.weight;
		zoneNumeric2.Range = voltageRange.range;
		
		for (int i = 0; i < timeRanges.Length; i++) timeComboBox.Items.Add(timeRanges[i].caption);
		timeComboBox.SelectedIndex = 0;
		// This local shadows the field of the same name; the field is assigned from it below.
		TimeRange timeRange = timeRanges[0];
		global::Velleman.Pcsu1000.Time(timeRange.timeDivision);
		System.Threading.Thread.Sleep(50);
		this.timeRange = timeRange;
		zoneGraph.TimeScale = timeRange.timeScale; 
		
		// No device call is made here; the running mode takes effect only when Start is clicked.
		runningModeComboBox.SelectedIndex = 0;
		
		triggerComboBox.SelectedIndex = 0;
		global::Velleman.Pcsu1000.TrgOn(false);
		System.Threading.Thread.Sleep(50);
		trigger = 0;
		triggerEdgeComboBox.SelectedIndex = 0;
		global::Velleman.Pcsu1000.TrgEdge(global::Velleman.Pcsu1000.TriggerEdge.Positive);
		System.Threading.Thread.Sleep(50);
		triggerEdge = 0;
		triggerSourceComboBox.SelectedIndex = 0;
		global::Velleman.Pcsu1000.TrgSource(global::Velleman.Pcsu1000.TriggerSource.Channel1);
		System.Threading.Thread.Sleep(50);
		// Zone 0 matches trigger source index 0, channel 1.
		zoneGraph.TriggerZone = 0;
		triggerSource = 0;
		// The midpoint of 0..255 rounds up to 128. It is sent inverted, as in
		// triggerLevelTrackBar_ValueChanged; 128 inverts to 127.
		triggerLevelTrackBar.Value = (triggerLevelTrackBar.Minimum + triggerLevelTrackBar.Maximum + 1) / 2;
		global::Velleman.Pcsu1000.TrgLevel((triggerLevelTrackBar.Maximum + triggerLevelTrackBar.Minimum) - triggerLevelTrackBar.Value);
		System.Threading.Thread.Sleep(50);
		// Values stay within 0..255, so the byte cast keeps them unchanged.
		zoneGraph.TriggerValue = (byte)triggerLevelTrackBar.Value;
		triggerLevel = triggerLevelTrackBar.Value;
		values = new int[2];
		// 5000 words hold the three header words plus 4096 samples, with room to spare.
		data1 = new int[5000];
		data2 = new int[5000];
	}
	
	protected override void Dispose(bool disposing)
	{
		if (disposing) 
		{
			// The device is stopped only when a run is active; a form closed before Start makes no
			// device call.
			if (started) 
			{
				try 
				{
					// Stopping must use the same mode that was started, so runningMode is the
					// value saved at start, not the current combo box selection. Errors are
					// swallowed because the form is closing anyway.
					if (runningMode == 0) global::Velleman.Pcsu1000.RunOn(false); else global::Velleman.Pcsu1000.SingleOn(false);
				}
				catch 
				{
				}
				try 
				{
					// Stopping the timer here prevents another tick from reading the device during
					// teardown.
					idleTimer.Stop();
				}
				catch 
				{
				}
				started = false;
			}
			
			if (scanner != null) 
			{
				try 
				{
					// The handler is unhooked so the main form no longer calls into this disposed
					// window.
					scanner.MainForm.SettingsChanged -= new EventHandler(OnSettingsChanged);
				}
				catch 
				{
				}
			}
			
			if (zoneGraph != null) 
			{
				// zoneGraph is created outside InitializeComponent, so the components container
				// does not hold it.
				zoneGraph.Dispose();
			}
			
			if (components != null)
			{
				// Disposes the idle timer and the context menu, which were both created with this
				// container.
				components.Dispose();
			}
		}
		base.Dispose(disposing);
	}
	
	/// <summary>
	/// Index mapping: 0 is DC x10, 1 is AC x10, 2 is DC, 3 is AC, 4 is GND and 5 is NA. Changing
	/// between DC and AC on the same probe setting makes no table swap.
	/// </summary>
	private void couplingComboBox1_SelectionChangeCommitted(object sender, EventArgs e)
	{
		try 
		{
			// Each coupling index maps to one hardware coupling; NA (5) sends nothing, and the
			// idle timer then skips the channel.
			switch (couplingComboBox1.SelectedIndex) 
			{
				case  0:
				case  2:
				{
					global::Velleman.Pcsu1000.Coupling1(global::Velleman.Pcsu1000.Coupling.Dc);
					System.Threading.Thread.Sleep(50);
					break;
				}
				case  1:
				case  3:
				{
					global::Velleman.Pcsu1000.Coupling1(global::Velleman.Pcsu1000.Coupling.Ac);
					System.Threading.Thread.Sleep(50);
					break;
				}
				case  4:
				{
					global::Velleman.Pcsu1000.Coupling1(global::Velleman.Pcsu1000.Coupling.Gnd);
					System.Threading.Thread.Sleep(50);
					break;						
				}
			}
			// Indexes 0 and 1 are the x10 probe settings and 2 and 3 the plain ones; GND and NA
			// leave the current table in place.
			switch (couplingComboBox1.SelectedIndex) 
			{
				case  0:
				case  1:
				{
					// Both the x10 and the plain tables hold 18 entries in the same order of
					// divisions, so the selected index stays valid when the captions are swapped
					// in place; only the scale shown changes, the hardware division is not resent.
					if (voltageRanges1 == voltageRanges)
					{
						zoneGraph.SetNotAvailable(0);
						
						for (int i = 0; i < voltageRangesX10.Length; i++) voltageComboBox1.Items[i] = voltageRangesX10[i].caption;
						voltageRanges1 = voltageRangesX10;
						// The current selection is reused in the new table. For example, index 0
						// showing "-8.00 V / 8.00 V" becomes "-80.0 V / 80.0 V", and the V2
						// division stays as set on the device.
						voltageRange1 = voltageRanges1[voltageComboBox1.SelectedIndex];
						zoneNumeric1.Unit = voltageRange1.unit;
						zoneNumeric1.Weight = voltageRange1.weight;
						zoneNumeric1.Range = voltageRange1.range;
					}
					break;
				}
				case  2:
				case  3:
				{
					if (voltageRanges1 == voltageRangesX10)
					{
						zoneGraph.SetNotAvailable(0);

						for (int i = 0; i < voltageRanges.Length; i++) voltageComboBox1.Items[i] = voltageRanges[i].caption;
						voltageRanges1 = voltageRanges;
						// Here the swap goes the other way. For example, index 3 "-8.00 V / 8.00
						// V" in the x10 table becomes "-800 mV / 800 mV", with unit mV and weight
						// 0.
						voltageRange1 = voltageRanges1[voltageComboBox1.SelectedIndex];
						zoneNumeric1.Unit = voltageRange1.unit;
						zoneNumeric1.Weight = voltageRange1.weight;
						zoneNumeric1.Range = voltageRange1.range;
					}
					break;
				}
			}
			// Stored after the device calls and the table swap. GND (4) is still read by the idle
			// timer; only NA (5) excludes the channel.
			coupling1 = couplingComboBox1.SelectedIndex;
		}
		catch (Exception exception) 
		{
			// Any device failure closes the window before reporting, so the form never stays open
			// in a state that differs from the hardware.
			Close(); 
			scanner.MainForm.HandleException("Could not switch channel coupling", exception);
		}		
	}

	/// <summary>
	/// Mirrors couplingComboBox1_SelectionChangeCommitted for channel 2, using Coupling2, zone 1
	/// and the channel 2 range fields.
	/// </summary>
	private void couplingComboBox2_SelectionChangeCommitted(object sender, EventArgs e)
	{
		try 
		{
			switch (couplingComboBox2.SelectedIndex) 
			{
				case  0:
				case  2:
				{
					global::Velleman.Pcsu1000.Coupling2(global::Velleman.Pcsu1000.Coupling.Dc);
					System.Threading.Thread.Sleep(50);
					break;
				}
				case  1:
				case  3:
				{
					global::Velleman.Pcsu1000.Coupling2(global::Velleman.Pcsu1000.Coupling.Ac);
					System.Threading.Thread.Sleep(50);
					break;
				}
				case  4:
				{
					global::Velleman.Pcsu1000.Coupling2(global::Velleman.Pcsu1000.Coupling.Gnd);
					System.Threading.Thread.Sleep(50);
					break;						
				}
			}
			switch (couplingComboBox2.SelectedIndex) 
			{
				case  0:
				case  1:
				{
					if (voltageRanges2 == voltageRanges)
					{
						zoneGraph.SetNotAvailable(1);
						
						for (int i = 0; i < voltageRangesX10.Length; i++) voltageComboBox2.Items[i] = voltageRangesX10[i].caption;
						voltageRanges2 = voltageRangesX10;
						voltageRange2 = voltageRanges2[voltageComboBox2.SelectedIndex];
						zoneNumeric2.Unit = voltageRange2.unit;
						zoneNumeric2.Weight = voltageRange2.weight;
						zoneNumeric2.Range = voltageRange2.range;
					}
					break;
				}
				case  2:
				case  3:
				{
					if (voltageRanges2 == voltageRangesX10)
					{
						zoneGraph.SetNotAvailable(1);

						for (int i = 0; i < voltageRanges.Length; i++) voltageComboBox2.Items[i] = voltageRanges[i].caption;
						voltageRanges2 = voltageRanges;
						voltageRange2 = voltageRanges2[voltageComboBox2.SelectedIndex];
						zoneNumeric2.Unit = voltageRange2.unit;
						zoneNumeric2.Weight = voltageRange2.weight;
						zoneNumeric2.Range = voltageRange2.range;
					}
					break;
				}
			}
			coupling2 = couplingComboBox2.SelectedIndex;
		}
		catch (Exception exception) 
		{
			Close(); 
			scanner.MainForm.HandleException("Could not switch channel coupling", exception);
		}		
	}

	private void voltageComboBox1_SelectionChangeCommitted(object sender, EventArgs e)
	{
		try 
		{
			// The channel's trace is marked not available before switching, so samples taken with
			// the old range are not shown on the new scale.
			zoneGraph.SetNotAvailable(0);
			// The index is looked up in whichever table is current, x10 or plain. Both tables give
			// the same division and position at a given index, so only the displayed scale depends
			// on the probe choice.
			VoltageRange voltageRange = voltageRanges1[voltageComboBox1.SelectedIndex];
			global::Velleman.Pcsu1000.Voltage1(voltageRange.voltageDivision);
			System.Threading.Thread.Sleep(50);
			global::Velleman.Pcsu1000.YPosition1(voltageRange.position);
			System.Threading.Thread.Sleep(50);
			voltageRange1 = voltageRange;
			zoneNumeric1.Unit = voltageRange.unit;
			zoneNumeric1.Weight = voltageRange.weight;
			zoneNumeric1.Range = voltageRange.range;
		}
		catch (Exception exception) 
		{
			Close(); 
			scanner.MainForm.HandleException("Could not switch channel range", exception);
		}		
	}

	/// <summary>
	/// Mirrors voltageComboBox1_SelectionChangeCommitted for channel 2, using zone 1 and the
	/// channel 2 range fields.
	/// </summary>
	private void voltageComboBox2_SelectionChangeCommitted(object sender, EventArgs e)
	{
		try 
		{
			zoneGraph.SetNotAvailable(1);
			VoltageRange voltageRange = voltageRanges2[voltageComboBox2.SelectedIndex];
			global::Velleman.Pcsu1000.Voltage2(voltageRange.voltageDivision);
			System.Threading.Thread.Sleep(50);
			global::Velleman.Pcsu1000.YPosition2(voltageRange.position);
			System.Threading.Thread.Sleep(50);
			voltageRange2 = voltageRange;
			zoneNumeric2.Unit = voltageRange.unit;
			zoneNumeric2.Weight = voltageRange.weight;
			zoneNumeric2.Range = voltageRange.range;
		}
		catch (Exception exception) 
		{
			Close(); 
			scanner.MainForm.HandleException("Could not switch channel range", exception);
		}		
	}

	private void timeComboBox_SelectionChangeCommitted(object sender, EventArgs e)
	{
		try 
		{
			zoneGraph.ClearValues();
			// The index matches timeRanges because the list was filled from that table in Execute.
			TimeRange timeRange = timeRanges[timeComboBox.SelectedIndex];
			global::Velleman.Pcsu1000.Time(timeRange.timeDivision);
			// Changing the sampling rate waits 200 ms, longer than the 50 ms used after other
			// settings; the plotted values are cleared first because their time scale no longer
			// applies.
			System.Threading.Thread.Sleep(200);
			this.timeRange = timeRange;
			// timeScale goes to the graph only after the device accepted the new rate.
			zoneGraph.TimeScale = timeRange.timeScale; 
		}
		catch (Exception exception) 
		{
			Close(); 
			scanner.MainForm.HandleException("Could not switch sampling rate", exception);
		}		
	}

	private void triggerComboBox_SelectionChangeCommitted(object sender, EventArgs e)
	{
		try 
		{
			if (triggerComboBox.SelectedIndex == 0) 
			{
				global::Velleman.Pcsu1000.TrgOn(false);
				System.Threading.Thread.Sleep(50);
			} 
			else if (triggerComboBox.SelectedIndex == 1) 
			{
				global::Velleman.Pcsu1000.TrgOn(true);
				System.Threading.Thread.Sleep(50);
			}
			// If the device call throws, trigger keeps its previous value and the form closes.
			trigger = triggerComboBox.SelectedIndex;
		}
		catch (Exception exception) 
		{
			Close(); 
			scanner.MainForm.HandleException("Could not switch trigger", exception);
		}		
	}

	private void triggerEdgeComboBox_SelectionChangeCommitted(object sender, EventArgs e)
	{
		try 
		{
			if (triggerEdgeComboBox.SelectedIndex == 0) 
			{
				global::Velleman.Pcsu1000.TrgEdge(global::Velleman.Pcsu1000.TriggerEdge.Positive);
				System.Threading.Thread.Sleep(50);
			} 
			else if (triggerEdgeComboBox.SelectedIndex == 1) 
			{
				global::Velleman.Pcsu1000.TrgEdge(global::Velleman.Pcsu1000.TriggerEdge.Negative);
				System.Threading.Thread.Sleep(50);
			}
			triggerEdge = triggerEdgeComboBox.SelectedIndex;
		}
		catch (Exception exception) 
		{
			Close(); 
			scanner.MainForm.HandleException("Could not switch trigger edge", exception);
		}		
	}

	private void triggerSourceComboBox_SelectionChangeCommitted(object sender, EventArgs e)
	{
		try 
		{
			switch (triggerSourceComboBox.SelectedIndex) 
			{
				case 0:
				{
					global::Velleman.Pcsu1000.TrgSource(global::Velleman.Pcsu1000.TriggerSource.Channel1);
					System.Threading.Thread.Sleep(50);
					// TriggerZone tells the graph which channel's zone the trigger level belongs
					// to.
					zoneGraph.TriggerZone = 0;
					break;
				}
				case 1:
				{
					global::Velleman.Pcsu1000.TrgSource(global::Velleman.Pcsu1000.TriggerSource.Channel2);
					System.Threading.Thread.Sleep(50);
					zoneGraph.TriggerZone = 1;
					break;
				}
				case 2:
				{
					global::Velleman.Pcsu1000.TrgSource(global::Velleman.Pcsu1000.TriggerSource.External);
					System.Threading.Thread.Sleep(50);
					// An external trigger has no zone, so -1 tells the graph there is no trigger
					// line to draw.
					zoneGraph.TriggerZone = -1;
					break;
				}
			}
			// The source index is stored only after the device and graph are updated.
			triggerSource = triggerSourceComboBox.SelectedIndex;
		}
		catch (Exception exception) 
		{
			Close(); 
			scanner.MainForm.HandleException("Could not switch trigger source", exception);
		}		
	}

	/// <summary>
	/// Runs on every value change, including each step of a drag or key press, and each change
	/// costs one device call and a 50 ms pause.
	/// </summary>
	private void triggerLevelTrackBar_ValueChanged(object sender, EventArgs e)
	{
		try 
		{
			// The track bar is inverted before it goes to the device, so the value sent is Maximum
			// + Minimum - Value; with 0..255, a bar value of 200 sends 55. The graph and
			// triggerLevel keep the uninverted bar value.
			global::Velleman.Pcsu1000.TrgLevel((triggerLevelTrackBar.Maximum + triggerLevelTrackBar.Minimum) - triggerLevelTrackBar.Value);
			System.Threading.Thread.Sleep(50);
			// The graph takes the uninverted value.
			zoneGraph.TriggerValue = (byte)triggerLevelTrackBar.Value;
			triggerLevel = triggerLevelTrackBar.Value;
		}
		catch (Exception exception) 
		{
			Close(); 
			scanner.MainForm.HandleException("Could not switch trigger level", exception);
		}		
	}

	private void startButton_Click(object sender, EventArgs e)
	{
		if (!started) 
		{
			try 
			{
				// Index 0 is repeated run and index 1 is single run. The matching Off call is used
				// on stop.
				if (runningModeComboBox.SelectedIndex == 0) global::Velleman.Pcsu1000.RunOn(true); else global::Velleman.Pcsu1000.SingleOn(true);
				// Recorded only after the On call succeeds, so a failed start leaves the previous
				// mode in place.
				runningMode = runningModeComboBox.SelectedIndex;
				startButton.Text = "Stop";
				idleTimer.Start();
				started = true;
			}
			catch (Exception exception) 
			{
				Close(); 
				scanner.MainForm.HandleException("Could not start measurements", exception);
			}
		}
		else 
		{			
			try 
			{
				// Uses the saved runningMode rather than the combo box, which the user may have
				// changed while running.
				if (runningMode == 0) global::Velleman.Pcsu1000.RunOn(false); else global::Velleman.Pcsu1000.SingleOn(false);
				startButton.Text = "Start";
				idleTimer.Stop();
				started = false;
			}
			catch (Exception exception) 
			{
				Close(); 
				scanner.MainForm.HandleException("Could not stop measurements", exception);
			}
		}
	}

	/// <summary>
	/// Each tick polls the device. When DataReady is false nothing happens and the next tick tries
	/// again.
	/// </summary>
	private void idleTimer_Tick(object sender, EventArgs e)
	{
		try 
		{
			if (global::Velleman.Pcsu1000.DataReady()) 
			{
				// Coupling index 5 is the " NA" entry, meaning the channel is switched off; only
				// the active channels are read, and an inactive one is plotted as Int32.MinValue.
				// When both are NA nothing is read or plotted, but single-run mode still stops
				// below.
				if (coupling1 != 5 && coupling2 != 5) 
				{
					global::Velleman.Pcsu1000.ReadCh1(data1);
					global::Velleman.Pcsu1000.ReadCh2(data2);
					// data1[0] is divided into 1,000,000 to give the per-sample step; if the
					// driver ever returned 0 here this would throw and the catch would close the
					// form. Example: a value of 250000 gives dt = 4, so 4096 samples span 16380
					// units.
					int dt = 1000000 / data1[0];
					// Each channel has its own offset from its own header word 2, while the time
					// step comes from data1 only.
					int offset1 = data1[2];
					int offset2 = data2[2];
					int span1 = (voltageRange1.range.Max - voltageRange1.range.Min);
					int span2 = (voltageRange2.range.Max - voltageRange2.range.Min);
					int t = 0;
					// Samples start at index 3 of the buffer, after the header words used above,
					// and exactly 4096 are copied, matching zoneGraph.Capacity; the 5000-element
					// buffers leave room past 3 + 4095.
					for (int i = 0; i < 4096; i++) 
					{
						int dataIndex = 3 + i;
						// Raw samples are 0..255; subtracting the offset read from data1[2] and
						// scaling by the range span maps them onto the zone's Min..Max. Example:
						// the -800..800 range has span 1600, so a sample 128 above the offset
						// becomes 128 * 1600 / 255 = 803.
						values[0] = ((data1[dataIndex] - offset1) * span1) / 255;
						values[1] = ((data2[dataIndex] - offset2) * span2) / 255;
						// i selects one of the 4096 graph points, and t is its time in steps of
						// dt.
						zoneGraph.SetValues(i, t, values);
						t += dt;
					}
				} 
				else if (coupling1 != 5 && coupling2 == 5) 
				{
					global::Velleman.Pcsu1000.ReadCh1(data1);
					// With channel 2 off, both the time step and the samples come from data1.
					int dt = 1000000 / data1[0];
					int offset = data1[2];
					int span = (voltageRange1.range.Max - voltageRange1.range.Min);
					int t = 0;
					for (int i = 0; i < 4096; i++) 
					{
						values[0] = ((data1[3 + i] - offset) * span) / 255;
						values[1] = Int32.MinValue;
						zoneGraph.SetValues(i, t, values);
						t += dt;
					}
				} 
				else if (coupling1 == 5 && coupling2 != 5) 
				{
					global::Velleman.Pcsu1000.ReadCh2(data2);
					// With channel 1 off, the time step comes from data2[0] instead of data1[0].
					int dt = 1000000 / data2[0];
					int offset = data2[2];
					int span = (voltageRange2.range.Max - voltageRange2.range.Min);
					int t = 0;
					for (int i = 0; i < 4096; i++) 
					{
						values[0] = Int32.MinValue;
						values[1] = ((data2[3 + i] - offset) * span) / 255;
						zoneGraph.SetValues(i, t, values);
						t += dt;
					}
				}
				// In single-run mode the capture is stopped after the first ready frame, returning
				// the button and timer to their idle state just as a Stop click would.
				if (runningMode == 1) 
				{
					// The device, button, timer and started flag are reset in the same order as
					// the Stop branch of startButton_Click.
					global::Velleman.Pcsu1000.SingleOn(false);
					startButton.Text = "Start";
					idleTimer.Stop();				
					started = false;
				}
			}
		}
		catch (Exception exception) 
		{
			Close(); 
			scanner.MainForm.HandleException("Could not keep measurements", exception);
		}		
	}

	/// <summary>
	/// The clipboard text uses the same layout as a .txt save, because both go through
	/// Write(TextWriter).
	/// </summary>
	private void oscilloscopeCopyMenuItem_Click(object sender, EventArgs e)
	{
		try 
		{
			// Application.Update repaints pending areas before the copy or save work starts.
			Application.Update();
			StringBuilder stringBuilder = new StringBuilder();
			using (StringWriter stringWriter = new StringWriter(stringBuilder))
			{
				Write(stringWriter);
			} 			
			// Passing true keeps the text on the clipboard after the application exits.
			Clipboard.SetDataObject(stringBuilder.ToString(), true);
		}
		catch (Exception exception) 
		{ 
			scanner.MainForm.HandleException("Could not copy oscillogram", exception); 
		}
	}

	private void oscilloscopeSaveAsMenuItem_Click(object sender, EventArgs e)
	{
		try 
		{
			Application.Update();
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Title = " Save Oscillogram";
			saveFileDialog.DefaultExt = "msg";
			saveFileDialog.Filter = "Graph Files (*.msg)|*.msg|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
			saveFileDialog.FilterIndex = 1;
			// The Throw option is passed so that dialog failures reach the catch below.
			DialogResult dialogResult = scanner.MainForm.ShowDialogFile(scanner.MainForm, saveFileDialog, ShowDialogOptions.Throw);
			// Cancelling returns without writing any file.
			if (dialogResult == DialogResult.Cancel) return;
			// The extension includes its dot, for example ".msg", which is the form Write(string,
			// FileStream) compares against.
			string fileType = Path.GetExtension(saveFileDialog.FileName);
			// An existing file is replaced through a .tmp file, so a failed write leaves the old
			// file intact and the temp file is removed.
			if (File.Exists(saveFileDialog.FileName)) 
			{
				string tempFileName;
				FileStream fileStream;
				tempFileName = saveFileDialog.FileName + ".tmp";
				fileStream = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
				try 
				{
					using (fileStream)
					{
						Write(fileType, fileStream);
					}
					// A null backup name replaces the target without keeping a backup copy.
					File.Replace(tempFileName, saveFileDialog.FileName, null);
				}
				catch 
				{
					// An unsupported extension also ends here. For example, choosing "plot.csv"
					// throws in Write, the temp file is deleted, and the rethrow reaches the outer
					// report.
					File.Delete(tempFileName);
					throw;
				}
			} 
			else 
			{
				FileStream fileStream;
				// CreateNew fails if the file appeared after the dialog closed, instead of
				// overwriting it; on failure the partial file is deleted.
				fileStream = new FileStream(saveFileDialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
				try 
				{
					using (fileStream)
					{
						Write(fileType, fileStream);
					}
				}
				catch 
				{
					// The file was created by this call, so deleting it removes only this partial
					// output.
					File.Delete(saveFileDialog.FileName);
					throw;
				}
			}
		}
		catch (Exception exception) 
		{ 
			scanner.MainForm.HandleException("Could not save oscillogram", exception); 
		}
	}

	/// <summary>
	/// Disposing the writer also closes fileStream, which the caller's using block then disposes
	/// again.
	/// </summary>
	private void Write(string fileType, FileStream fileStream)
	{
		// The extension chosen in the dialog picks the format: .msg is binary and .txt is text,
		// compared without case; anything else throws and nothing usable is written.
		if (String.Equals(fileType, ".msg", StringComparison.OrdinalIgnoreCase)) 
		{
			using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
			{
				Write(binaryWriter);
			}
		} 
		else if (String.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase)) 
		{
			using (StreamWriter streamWriter = new StreamWriter(fileStream))
			{
				Write(streamWriter);
			}
		} 
		else 
		{
			throw new Exception(String.Format("Unsupported file type '{0}'", fileType));
		}
	}
	
	private void Write(TextWriter textWriter)
	{
		// The title and the trailing line break wrap the graph's own text output.
		textWriter.Write("\r\n     Oscillogram\r\n\r\n");
		zoneGraph.Write(textWriter);
		textWriter.Write("\r\n");
	}

	private void Write(BinaryWriter binaryWriter)
	{
		// The binary file begins with the "Oscillogram" string written by BinaryWriter with its
		// length prefix, before the graph data.
		binaryWriter.Write("Oscillogram");
		// The graph appends its data after the header string, so a reader has to consume that
		// string first.
		zoneGraph.Write(binaryWriter);
	}
		
	/// <summary>
	/// Only the display options are copied; device settings and captured data are not touched.
	/// </summary>
	private void OnSettingsChanged(object sender, EventArgs eventArgs)
	{
		try 
		{
			zoneGraph.BlackBackground = scanner.MainForm.GraphBlackBackground;
			zoneGraph.CursorType = scanner.MainForm.GraphCursorType;
		}
		catch (Exception exception) 
		{
			Close();
			scanner.MainForm.HandleException("Could not apply options", exception); 
		}
	}

	/// <summary>
	/// One selectable voltage range: the caption shown in the list, the unit and power-of-ten
	/// weight for display, the Min..Max span of scaled values, the hardware division and the Y
	/// position sent with it. Bipolar ranges use position 0, unipolar ranges 64.
	/// </summary>
	private class VoltageRange
	{
		public string caption;
		public string unit;
		public int weight;
		/// <summary>
		/// Min and Max bound the scaled sample values; Max minus Min is the span used in
		/// idleTimer_Tick, for example 1600 for both -800..800 and 0..1600.
		/// </summary>
		public Range range;
		public global::Velleman.Pcsu1000.VoltageDivision voltageDivision;
		/// <summary>
		/// Sent to the device through YPosition1 or YPosition2 right after the division.
		/// </summary>
		public int position;

		public VoltageRange(string caption, string unit, int weight, int min, int max, global::Velleman.Pcsu1000.VoltageDivision voltageDivision, int position)
		{
			this.caption = caption;
			this.unit = unit;
			this.weight = weight;
			this.range.Min = min;
			this.range.Max = max;
			this.voltageDivision = voltageDivision;
			this.position = position;
		}
	}

	/// <summary>
	/// One sampling rate: its caption, the time scale exponent given to the graph and the hardware
	/// time division.
	/// </summary>
	private class TimeRange
	{
		public string caption;
		/// <summary>
		/// Assigned to zoneGraph.TimeScale whenever this rate is selected.
		/// </summary>
		public int timeScale;
		public global::Velleman.Pcsu1000.TimeDivision timeDivision;

		public TimeRange(string caption, int timeScale, global::Velleman.Pcsu1000.TimeDivision timeDivision)
		{
			this.caption = caption;
			this.timeScale = timeScale;
			this.timeDivision = timeDivision;
		}
	}
}
}

/*
 * Reads two channels of a PCSU1000 unit through the static PCSU1000 calls and shows an averaged
 * value for each, either as two arrow indicators or as a two-zone graph. The constructor builds
 * both views, and Execute configures the device, fills the range lists and starts a 100 ms idle
 * timer. Each tick calls MeasureChannels, which captures once, averages each channel with
 * GetAggregatedValue and passes the values to the indicators and the graph. The combo boxes change
 * the mode and range of each channel and re-measure at once, and the menus switch view, copy,
 * clear or save. The mode, range, graphing and started fields are state shared by these handlers;
 * most handlers close the form on failure, while copy and save only report the error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MonoScan.Indicators;
using PCSU1000 = Velleman.Pcsu1000;

namespace MonoScan.Scanners.Velleman.Pcsu1000
{
    public class MultimeterForm : ChildForm
    {
        /// <summary>
        /// Supplies MainForm, which this form uses for graph settings, the SettingsChanged event,
        /// the file dialog and error reporting; Dispose checks it for null before unsubscribing.
        /// </summary>
        private Scanner scanner;

        // Components...

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Top-docked strip that holds the four combo boxes; its height sets the minimum client
        /// height, and its bottom is where OnLayout places the indicators.
        /// </summary>
        private ToolPanel toolPanel;

        /// <summary>
        /// The voltage combo boxes get their items in Execute; their selected index indexes
        /// voltageRanges1 or voltageRanges2, depending on the channel's mode.
        /// </summary>
        private System.Windows.Forms.ComboBox voltageComboBox2;
        /// <summary>
        /// Mode combo box indexes 0, 1 and 2 become mode values 0 (x10 table), 1 (normal table) and
        /// 2 (channel not read).
        /// </summary>
        private System.Windows.Forms.ComboBox modeComboBox2;
        private System.Windows.Forms.ComboBox voltageComboBox1;
        private System.Windows.Forms.ComboBox modeComboBox1;

        /// <summary>
        /// Hidden menu strip; its single item uses MergeAction.Insert at MergeIndex 3, so it
        /// appears only through ToolStrip menu merging.
        /// </summary>
        private System.Windows.Forms.MenuStrip mainMenu;
        private System.Windows.Forms.ToolStripMenuItem multimeterMenuItem;
        private System.Windows.Forms.ToolStripMenuItem multimeterGraphingMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuItem3;
        private System.Windows.Forms.ToolStripMenuItem multimeterClearMenuItem;
        private System.Windows.Forms.ToolStripMenuItem multimeterCopyMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuItem4;
        private System.Windows.Forms.ToolStripMenuItem multimeterSaveAsMenuItem;
        /// <summary>
        /// Form-wide context menu; its items share click handlers with the main menu items, so both
        /// menus behave the same.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip  contextMenu;
        private System.Windows.Forms.ToolStripMenuItem graphingMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuItem5;
        private System.Windows.Forms.ToolStripMenuItem copyMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuItem2;
        private System.Windows.Forms.ToolStripMenuItem saveAsMenuItem;

        /// <summary>
        /// Created in the constructor rather than in InitializeComponent; they are not docked, so
        /// OnLayout sizes them by hand.
        /// </summary>
        private Indicators.ZoneArrowIndicator zoneArrowIndicator1;
        private Indicators.ZoneArrowIndicator zoneArrowIndicator2;
        private IdleTimer idleTimer;
        /// <summary>
        /// Shown only in graphing view, but it gets a value pair on every measurement whatever the
        /// view.
        /// </summary>
        private ZoneGraph zoneGraph;
        private ZoneNumeric zoneNumeric1;
        private ZoneNumeric zoneNumeric2;

        // Constructor...
        public MultimeterForm(Scanner scanner)
        {
            this.scanner = scanner;

            // Initialize components...
            InitializeComponent();

            // The indicators, graph and numeric zones are built after InitializeComponent, so the
            // designer code never touches them.
            zoneArrowIndicator1 = new MonoScan.Indicators.ZoneArrowIndicator();
            zoneArrowIndicator1.Caption = "Channel 1";

            zoneArrowIndicator2 = new MonoScan.Indicators.ZoneArrowIndicator();
            zoneArrowIndicator2.Caption = "Channel 2";

            zoneGraph = new ZoneGraph();
            // Graph settings come from the main form here; OnSettingsChanged applies them again
            // whenever the main form raises SettingsChanged.
            zoneGraph.Capacity = scanner.MainForm.GraphCapacity;
            zoneGraph.BlackBackground = scanner.MainForm.GraphBlackBackground;
            zoneGraph.CursorType = scanner.MainForm.GraphCursorType;
            zoneGraph.TimeWeight = -3;
            zoneGraph.Dock = DockStyle.Fill;
            zoneGraph.TabStop = true;
            zoneGraph.TabIndex = 1;
            // Dispose removes this handler; without that, the main form would keep a reference to
            // this form and call it after it closes.
            scanner.MainForm.SettingsChanged += OnSettingsChanged;            

            zoneNumeric1 = new ZoneNumeric();
            zoneNumeric1.Caption = "Channel 1";

            zoneNumeric2 = new ZoneNumeric();
            zoneNumeric2.Caption = "Channel 2";

            // Zone order matches graphValues: index 0 is channel 1 and index 1 is channel 2, the
            // same indexes passed to SetNotAvailable.
            zoneGraph.Zones = new ZoneNumeric[] {zoneNumeric1, zoneNumeric2};

            SuspendLayout();

            // Add controls...
            Controls.Add(zoneArrowIndicator1);
            // The arrow view is the first view, so zoneGraph is not added until graphing is turned
            // on.
            Controls.Add(zoneArrowIndicator2);
            Controls.Add(toolPanel);

            ResumeLayout();

            // Set non graphing view...
            graphing = false;

            // Compute minnimal size...                       
            Size minSize = new Size(
                20 + 2 * (System.Math.Max(voltageComboBox1.Right, ClientRectangle.Width - voltageComboBox2.Left)), 
                toolPanel.Height);
            // The width keeps both voltage combo boxes clear of each other, since voltageComboBox2
            // is anchored right; with the designer layout, Right is 91+121=212 and 590-379=211, so
            // the minimum client size is 20+2*212=444 by 32.
            MinimumSize = SizeFromClientSize(minSize);

            // Stays false until Execute finishes, so Dispose only stops a timer that was actually
            // started.
            started = false;
        }

        /// <summary>
        /// Designer-style setup of the menus, the tool panel and the combo boxes; the voltage combo
        /// boxes get no items here, and the mode combo boxes get three each.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            idleTimer = new IdleTimer(components);
            mainMenu = new System.Windows.Forms.MenuStrip();
            multimeterMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            multimeterGraphingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            menuItem3 = new System.Windows.Forms.ToolStripSeparator();
            multimeterCopyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            multimeterClearMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            menuItem4 = new System.Windows.Forms.ToolStripSeparator();
            multimeterSaveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            contextMenu = new System.Windows.Forms.ContextMenuStrip(components);
            graphingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            menuItem5 = new System.Windows.Forms.ToolStripSeparator();
            copyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            clearMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            menuItem2 = new System.Windows.Forms.ToolStripSeparator();
            saveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            toolPanel = new ToolPanel();
            voltageComboBox2 = new System.Windows.Forms.ComboBox();
            modeComboBox2 = new System.Windows.Forms.ComboBox();
            voltageComboBox1 = new System.Windows.Forms.ComboBox();
            modeComboBox1 = new System.Windows.Forms.ComboBox();
            mainMenu.SuspendLayout();
            contextMenu.SuspendLayout();
            toolPanel.SuspendLayout();
            SuspendLayout();
            // idleTimer...
            idleTimer.Tick += new System.EventHandler(idleTimer_Tick);
            // mainMenu...
            mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            multimeterMenuItem});
            mainMenu.Location = new System.Drawing.Point(0, 0);
            mainMenu.Name = "mainMenu";
            mainMenu.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            mainMenu.Size = new System.Drawing.Size(590, 24);
            mainMenu.TabIndex = 1;
            mainMenu.Visible = false;
            // multimeterMenuItem...           
            multimeterMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            multimeterGraphingMenuItem,
            menuItem3,
            multimeterCopyMenuItem,
            multimeterClearMenuItem,
            menuItem4,
            multimeterSaveAsMenuItem});
            multimeterMenuItem.MergeAction = System.Windows.Forms.MergeAction.Insert;
            multimeterMenuItem.MergeIndex = 3;
            multimeterMenuItem.Name = "multimeterMenuItem";
            multimeterMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
            multimeterMenuItem.Size = new System.Drawing.Size(65, 20);
            multimeterMenuItem.Text = "Multimeter";
            multimeterMenuItem.DropDownClosed += new System.EventHandler(multimeterMenuItem_DropDownClosed);
            multimeterMenuItem.DropDownOpening += new System.EventHandler(multimeterMenuItem_DropDownOpening);
            // multimeterGraphingMenuItem...
            multimeterGraphingMenuItem.Image = global::MonoScan.Properties.Resources.Graphing;
            multimeterGraphingMenuItem.Name = "multimeterGraphingMenuItem";
            multimeterGraphingMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.G;
            multimeterGraphingMenuItem.Size = new System.Drawing.Size(172, 22);
            multimeterGraphingMenuItem.Text = "Graphing   ";
            multimeterGraphingMenuItem.Click += new System.EventHandler(multimeterGraphingMenuItem_Click);
            // menuItem3...
            menuItem3.Name = "menuItem3";
            menuItem3.Size = new System.Drawing.Size(169, 6);
            // multimeterCopyMenuItem...
            multimeterCopyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
            multimeterCopyMenuItem.Name = "multimeterCopyMenuItem";
            multimeterCopyMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.C;
            multimeterCopyMenuItem.Size = new System.Drawing.Size(172, 22);
            multimeterCopyMenuItem.Text = "Copy   ";
            multimeterCopyMenuItem.Click += new System.EventHandler(multimeterCopyMenuItem_Click);
            // multimeterClearMenuItem...
            multimeterClearMenuItem.Image = global::MonoScan.Properties.Resources.Clear;
            multimeterClearMenuItem.Name = "multimeterClearMenuItem";
            multimeterClearMenuItem.Size = new System.Drawing.Size(172, 22);
            multimeterClearMenuItem.Text = "Clear";
            multimeterClearMenuItem.Click += new System.EventHandler(multimeterClearMenuItem_Click);
            // menuItem4...
            menuItem4.Name = "menuItem4";
            menuItem4.Size = new System.Drawing.Size(169, 6);
            // multimeterSaveAsMenuItem...
            multimeterSaveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
            multimeterSaveAsMenuItem.Name = "multimeterSaveAsMenuItem";
            multimeterSaveAsMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S;
            multimeterSaveAsMenuItem.Size = new System.Drawing.Size(172, 22);
            multimeterSaveAsMenuItem.Text = "Save As...   ";
            multimeterSaveAsMenuItem.Click += new System.EventHandler(multimeterSaveAsMenuItem_Click);
            // contextMenu...
            contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            graphingMenuItem,
            menuItem5,
            copyMenuItem,
            clearMenuItem,
            menuItem2,
            saveAsMenuItem});
            contextMenu.Name = "contextMenu";
            contextMenu.Size = new System.Drawing.Size(126, 104);
            contextMenu.Opening += new System.ComponentModel.CancelEventHandler(contextMenu_Opening);
            // graphingMenuItem...
            graphingMenuItem.Image = global::MonoScan.Properties.Resources.Graphing;
            graphingMenuItem.Name = "graphingMenuItem";
            graphingMenuItem.Size = new System.Drawing.Size(125, 22);
            graphingMenuItem.Text = "Graphing";
            graphingMenuItem.Click += new System.EventHandler(multimeterGraphingMenuItem_Click);
            // menuItem5...
            menuItem5.Name = "menuItem5";
            menuItem5.Size = new System.Drawing.Size(122, 6);
            // copyMenuItem...
            copyMenuItem.Image = global::MonoScan.Properties.Resources.Copy;
            copyMenuItem.Name = "copyMenuItem";
            copyMenuItem.Size = new System.Drawing.Size(125, 22);
            copyMenuItem.Text = "Copy";
            copyMenuItem.Click += new System.EventHandler(multimeterCopyMenuItem_Click);
            // clearMenuItem...
            clearMenuItem.Image = global::MonoScan.Properties.Resources.Clear;
            clearMenuItem.Name = "clearMenuItem";
            clearMenuItem.Size = new System.Drawing.Size(125, 22);
            clearMenuItem.Text = "Clear";
            clearMenuItem.Click += new System.EventHandler(multimeterClearMenuItem_Click);
            // menuItem2...
            menuItem2.Name = "menuItem2";
            menuItem2.Size = new System.Drawing.Size(122, 6);
            // saveAsMenuItem...
            saveAsMenuItem.Image = global::MonoScan.Properties.Resources.Save;
            saveAsMenuItem.Name = "saveAsMenuItem";
            saveAsMenuItem.Size = new System.Drawing.Size(125, 22);
            saveAsMenuItem.Text = "Save As...";
            saveAsMenuItem.Click += new System.EventHandler(multimeterSaveAsMenuItem_Click);
            // toolPanel...
            toolPanel.Controls.Add(voltageComboBox2);
            toolPanel.Controls.Add(modeComboBox2);
            toolPanel.Controls.Add(voltageComboBox1);
            toolPanel.Controls.Add(modeComboBox1);
            toolPanel.Dock = System.Windows.Forms.DockStyle.Top;
            toolPanel.Location = new System.Drawing.Point(0, 0);
            toolPanel.Name = "toolPanel";
            toolPanel.Size = new System.Drawing.Size(590, 32);
            toolPanel.TabIndex = 0;
            // voltageComboBox2...
            voltageComboBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            voltageComboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            voltageComboBox2.Location = new System.Drawing.Point(379, 6);
            voltageComboBox2.Name = "voltageComboBox2";
            voltageComboBox2.Size = new System.Drawing.Size(121, 21);
            voltageComboBox2.TabIndex = 3;
            voltageComboBox2.SelectionChangeCommitted += new System.EventHandler(voltageComboBox2_SelectionChangeCommitted);
            // modeComboBox2...
            modeComboBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            modeComboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            modeComboBox2.Items.AddRange(new object[] {
            " V x 10",
            " V",
            " NA"});
            modeComboBox2.Location = new System.Drawing.Point(505, 6);
            modeComboBox2.Name = "modeComboBox2";
            modeComboBox2.Size = new System.Drawing.Size(81, 21);
            modeComboBox2.TabIndex = 2;
            modeComboBox2.SelectionChangeCommitted += new System.EventHandler(modeComboBox2_SelectionChangeCommitted);
            // voltageComboBox1...
            voltageComboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            voltageComboBox1.Location = new System.Drawing.Point(91, 6);
            voltageComboBox1.Name = "voltageComboBox1";
            voltageComboBox1.Size = new System.Drawing.Size(121, 21);
            voltageComboBox1.TabIndex = 1;
            voltageComboBox1.SelectionChangeCommitted += new System.EventHandler(voltageComboBox1_SelectionChangeCommitted);
            // modeComboBox1...
            modeComboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            modeComboBox1.Items.AddRange(new object[] {              
            " V x 10",
            " V",
            " NA"});
            modeComboBox1.Location = new System.Drawing.Point(5, 6);
            modeComboBox1.Name = "modeComboBox1";
            modeComboBox1.Size = new System.Drawing.Size(81, 21);
            modeComboBox1.TabIndex = 0;
            modeComboBox1.SelectionChangeCommitted += new System.EventHandler(modeComboBox1_SelectionChangeCommitted);
            // MultimeterForm...                        
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            ClientSize = new System.Drawing.Size(590, 251);
            ContextMenuStrip = contextMenu;
            Controls.Add(toolPanel);
            Controls.Add(mainMenu);
            MainMenuStrip = mainMenu;
            Name = "MultimeterForm";
            Text = " Multimeter";            
            mainMenu.ResumeLayout(false);
            mainMenu.PerformLayout();
            contextMenu.ResumeLayout(false);
            toolPanel.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        // Execution...
        public void Execute()
        {                                  
            // Init channel 1...
            modeComboBox1.SelectedIndex = 0;
            // Execute must run once after construction: it adds the voltage captions, allocates
            // the sample arrays and selects the first ranges. MeasureChannels depends on all of
            // these, and a second call would append the captions again.
            for (int i = 0; i < voltageRangesX10.Length; i++)
                voltageComboBox1.Items.Add(voltageRangesX10[i].caption);
            voltageRanges1 = voltageRangesX10;
            mode1 = 0;
            voltageComboBox1.SelectedIndex = 0;
            VoltageRange voltageRange = voltageRanges1[0];
            // Each device call is followed by a 50 ms pause before the next one; the same pattern
            // appears wherever ranges change.
            PCSU1000.Voltage1(voltageRange.voltageDivision);
            System.Threading.Thread.Sleep(50);
            PCSU1000.YPosition1(voltageRange.position);
            System.Threading.Thread.Sleep(50);
            PCSU1000.Coupling1(PCSU1000.Coupling.Dc);
            System.Threading.Thread.Sleep(50);
            // The stored range scales the samples in GetAggregatedValue, and the indicator and
            // graph zone get the same unit, weight and range so both views read alike.
            this.voltageRange1 = voltageRange;
            zoneArrowIndicator1.Unit = voltageRange.unit;
            zoneArrowIndicator1.Weight = voltageRange.weight;
            zoneArrowIndicator1.Range = voltageRange.range;
            zoneNumeric1.Unit = voltageRange.unit;
            zoneNumeric1.Weight = voltageRange.weight;
            zoneNumeric1.Range = voltageRange.range;

            // Init channel 2...
            modeComboBox2.SelectedIndex = 0;
            // Channel 2 starts exactly like channel 1: x10 mode, table index 0 and DC coupling.
            for (int i = 0; i < voltageRangesX10.Length; i++)
                voltageComboBox2.Items.Add(voltageRangesX10[i].caption);
            voltageRanges2 = voltageRangesX10;
            mode2 = 0;
            voltageComboBox2.SelectedIndex = 0;
            voltageRange = voltageRanges2[0];
            PCSU1000.Voltage2(voltageRange.voltageDivision);
            System.Threading.Thread.Sleep(50);
            PCSU1000.YPosition2(voltageRange.position);
            System.Threading.Thread.Sleep(50);
            PCSU1000.Coupling2(PCSU1000.Coupling.Dc);
            System.Threading.Thread.Sleep(50);
            this.voltageRange2 = voltageRange;
            zoneArrowIndicator2.Unit = voltageRange.unit;
            zoneArrowIndicator2.Weight = voltageRange.weight;
            zoneArrowIndicator2.Range = voltageRange.range;
            zoneNumeric2.Unit = voltageRange.unit;
            zoneNumeric2.Weight = voltageRange.weight;
            zoneNumeric2.Range = voltageRange.range;

            // Init time and trigger... 
            PCSU1000.Time(PCSU1000.TimeDivision.Mks200);
            System.Threading.Thread.Sleep(50);
            PCSU1000.TrgOn(false);
            System.Threading.Thread.Sleep(50);

            // Init measurements...
            graphValues = new int[2];
            // 5000 entries leave room for the highest index GetAggregatedValue reads, which is
            // 3+63*64=4035.
            data1 = new int[5000];
            data2 = new int[5000];

            // Measure both channels at first...
            MeasureChannels();

            // Start a timer for idle channel measurements...
            idleTimer.Interval = 100;
            idleTimer.Start();
            started = true;
        }

        private void idleTimer_Tick(object sender, EventArgs e)
        {
            // A failed tick closes the form first and then reports, so the timer does not keep
            // hitting the same error.
            try
            {
                // Measure for idle modes...
                MeasureChannels();
            }
            catch (Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not keep measurements", ex);
            }
        }

        /// <summary>
        /// Picks one of four branches from mode1 and mode2. It triggers a single capture only if at
        /// least one channel is on, and reads only the channels whose mode is not 2. An off channel
        /// is sent as int.MinValue to the graph and as not available to its indicator.
        /// </summary>
        private void MeasureChannels()
        {        
            // Select channel measurement based on modes...
            if ((mode1 != 2) && (mode2 != 2))
            {
                // Measure a single trigger event...
                PCSU1000.SingleOn(true);
                // The loop polls DataReady every 50 ms until it reports true; nothing here bounds
                // the wait, so the calling thread stays blocked until the device reports data.
                System.Threading.Thread.Sleep(50);
                while (!PCSU1000.DataReady())
                    System.Threading.Thread.Sleep(50);

                // Read sample data...                               
                PCSU1000.ReadCh1(data1);
                // Both channels are read from the same capture, so the two values belong to one
                // trigger event.
                PCSU1000.ReadCh2(data2);

                // Aggregate data...
                int value1 = GetAggregatedValue(voltageRange1.range, data1);
                int value2 = GetAggregatedValue(voltageRange2.range, data2);

                // Show channel values...
                if (!graphing)
                {
                    zoneArrowIndicator1.SetIntValue(value1);
                    zoneArrowIndicator2.SetIntValue(value2);
                }

                // Graph channels...
                int dataTime = (int)Win32.GetTickCount();
                graphValues[0] = value1;
                graphValues[1] = value2;
                zoneGraph.AddValues(dataTime, graphValues);
            }
            else if ((mode1 != 2) && (mode2 == 2))
            {
                // Measure a single trigger event...
                PCSU1000.SingleOn(true);
                System.Threading.Thread.Sleep(50);
                while (!PCSU1000.DataReady())
                    System.Threading.Thread.Sleep(50);

                // Read sample data...                                               
                PCSU1000.ReadCh1(data1);

                // Aggregate data...
                int value1 = GetAggregatedValue(voltageRange1.range, data1);

                // Show channel values...
                if (!graphing)
                {
                    zoneArrowIndicator1.SetIntValue(value1);
                    zoneArrowIndicator2.SetNotAvailableValue();
                }

                // Graph channels...
                int dataTime = (int)Win32.GetTickCount();
                graphValues[0] = value1;
                // int.MinValue marks a missing channel value; the view switch checks for this
                // exact value.
                graphValues[1] = int.MinValue;
                zoneGraph.AddValues(dataTime, graphValues);
            }
            else if ((mode1 == 2) && (mode2 != 2))
            {
                // Measure a single trigger event...
                PCSU1000.SingleOn(true);
                System.Threading.Thread.Sleep(50);
                while (!PCSU1000.DataReady())
                    System.Threading.Thread.Sleep(50);

                // Read sample data...                               
                PCSU1000.ReadCh2(data2);

                // Aggregate data...
                int value2 = GetAggregatedValue(voltageRange2.range, data2);

                // Show channel values...
                if (!graphing)
                {
                    zoneArrowIndicator1.SetNotAvailableValue();
                    zoneArrowIndicator2.SetIntValue(value2);
                }

                // Graph channels...
                int dataTime = (int)Win32.GetTickCount();
                graphValues[0] = int.MinValue;
                graphValues[1] = value2;
                zoneGraph.AddValues(dataTime, graphValues);
            }
            else
            {
                // Show channel values...
                if (!graphing)
                {
                    zoneArrowIndicator1.SetNotAvailableValue();
                    zoneArrowIndicator2.SetNotAvailableValue();
                }

                // Graph channels...
                int dataTime = (int)Win32.GetTickCount();
                graphValues[0] = int.MinValue;
                graphValues[1] = int.MinValue;
                zoneGraph.AddValues(dataTime, graphValues);
            }
        }
        
        /// <summary>
        /// Averages 64 samples spaced 64 apart, subtracts the sample at index 2 and scales the
        /// difference by the range width over 255. The result is an integer in the units that the
        /// indicators' Range and Weight are set for.
        /// </summary>
        private int GetAggregatedValue(Range range, int[] data)
        {
            const int samples = 64;
            int dataOffset = 2;
            // 3 + 64*64 = 4099 is an exclusive bound, so the loop visits indexes 3, 67, ... 4035,
            // which is exactly 64 samples.
            int dataMaxOffset = 3 + samples * samples;

            // Aggregate data...
            int value = 0;
            for (int dataIndex = 3; dataIndex < dataMaxOffset; dataIndex += samples)
                value += data[dataIndex];
            // Integer division truncates toward zero; a sum of 12863 gives 200.
            value /= samples;
            // Example for range -800..800 with a mean of 200 and data[2] of 128:
            // (200-128)*1600/255 = 115200/255, which truncates to 451. For 0..1600 the width is
            // the same, so the result is the same.
            value = (value - data[dataOffset]) * (range.Max - range.Min) / 255;

            return value;
        }

        /// <summary>
        /// Only the arrow view is laid out by hand: each indicator gets half the client width, from
        /// the tool panel's bottom to the form's bottom. The graph relies on DockStyle.Fill.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Full call...
            base.OnLayout(levent);

            // Layout controls...
            if (!graphing && zoneArrowIndicator1 != null && zoneArrowIndicator2 != null)
            {
                Rectangle clientBounds = ClientRectangle;
                int halfWidth = clientBounds.Width / 2;
                int restHeight = clientBounds.Height - toolPanel.Height;
                zoneArrowIndicator1.SetBounds(0, toolPanel.Bottom, halfWidth, restHeight);
                zoneArrowIndicator2.SetBounds(halfWidth, toolPanel.Bottom, halfWidth, restHeight);
            }
        }

        // Dispose pattern...
        protected override void Dispose(bool disposing)
        {
            // Stops the timer and unsubscribes before disposing the controls, so no tick or
            // settings event reaches a disposed graph or indicator.
            if (disposing)
            {
                // Stop timer...
                if (started)
                {
                    try
                    {
                        idleTimer.Stop();
                    }
                    catch { }
                    started = false;
                }
                if (scanner != null)
                {
                    try
                    {
                        scanner.MainForm.SettingsChanged -= OnSettingsChanged;
                    }
                    catch { }
                }

                // Dispose ZoneGraph & ZoneArrowIndicator...
                if (zoneGraph != null)
                    zoneGraph.Dispose();
                if (zoneArrowIndicator2 != null)
                    zoneArrowIndicator2.Dispose();
                if (zoneArrowIndicator1 != null)
                    zoneArrowIndicator1.Dispose();
                
                // Dispose components...
                if (components != null)
                    components.Dispose();
            }

            // Full call...
            base.Dispose(disposing);
        }
        
        // Event handler...
        private void modeComboBox1_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // Switching between modes 0 and 1 swaps the caption table and the display scaling
            // without sending anything to the device. Mode 2 only stops reading the channel.
            try
            {   
                switch (modeComboBox1.SelectedIndex)
                {
                    case 0:

                        // Set x10...                      
                        if (voltageRanges1 != voltageRangesX10)
                        {                            
                            // Marks graph zone 0 as not available before its unit and weight
                            // change.
                            zoneGraph.SetNotAvailable(0);
                            // Items are replaced in place. Both tables have 18 entries with the
                            // same division, position, minimum and maximum at each index, so the
                            // selected index and the device setting stay valid; only the captions,
                            // unit and weight change.
                            for (int i = 0; i < voltageRangesX10.Length; i++)
                                voltageComboBox1.Items[i] = voltageRangesX10[i].caption;
                            voltageRanges1 = voltageRangesX10;
                            voltageRange1 = voltageRanges1[voltageComboBox1.SelectedIndex];
                            zoneArrowIndicator1.Unit = voltageRange1.unit;
                            zoneArrowIndicator1.Weight = voltageRange1.weight;
                            zoneArrowIndicator1.Range = voltageRange1.range;
                            zoneNumeric1.Unit = voltageRange1.unit;
                            zoneNumeric1.Weight = voltageRange1.weight;
                            zoneNumeric1.Range = voltageRange1.range;
                        }
                        mode1 = 0;
                        break;

                    case 1:

                        // Set normal...
                        if (voltageRanges1 != voltageRanges)
                        {	
                            zoneGraph.SetNotAvailable(0);
                            for (int i = 0; i < voltageRanges.Length; i++)
                                voltageComboBox1.Items[i] = voltageRanges[i].caption;
                            voltageRanges1 = voltageRanges;
                            voltageRange1 = voltageRanges1[voltageComboBox1.SelectedIndex];
                            zoneArrowIndicator1.Unit = voltageRange1.unit;
                            zoneArrowIndicator1.Weight = voltageRange1.weight;
                            zoneArrowIndicator1.Range = voltageRange1.range;
                            zoneNumeric1.Unit = voltageRange1.unit;
                            zoneNumeric1.Weight = voltageRange1.weight;
                            zoneNumeric1.Range = voltageRange1.range;
                        }
                        mode1 = 1;
                        break;

                    // Mode 2 keeps voltageRanges1 and voltageRange1 as they are, so the later
                    // comparison against the chosen table still works.
                    case 2:

                        // Set off...
                        mode1 = 2;
                        break;
                }

                // Measure for new settings...
                MeasureChannels();
            }
            catch (Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not switch channel mode", ex);
            }
        }

        /// <summary>
        /// Mirrors the channel 1 handler, using channel 2's fields and graph zone index 1.
        /// </summary>
        private void modeComboBox2_SelectionChangeCommitted(object sender, EventArgs e)
        {
            try
            {
                // Switch channel mode...
                switch (modeComboBox2.SelectedIndex)
                {
                    case 0:

                        // Set x10...                        	        
                        if (voltageRanges2 != voltageRangesX10)
                        {	
                            zoneGraph.SetNotAvailable(1);
                            for (int i = 0; i < voltageRangesX10.Length; i++)
                                voltageComboBox2.Items[i] = voltageRangesX10[i].caption;
                            voltageRanges2 = voltageRangesX10;
                            voltageRange2 = voltageRanges2[voltageComboBox2.SelectedIndex];
                            zoneArrowIndicator2.Unit = voltageRange2.unit;
                            zoneArrowIndicator2.Weight = voltageRange2.weight;
                            zoneArrowIndicator2.Range = voltageRange2.range;
                            zoneNumeric2.Unit = voltageRange2.unit;
                            zoneNumeric2.Weight = voltageRange2.weight;
                            zoneNumeric2.Range = voltageRange2.range;
                        }
                        mode2 = 0;
                        break;

                    case 1:

                        // Set normal...
                        if (voltageRanges2 != voltageRanges)
                        {	
                            zoneGraph.SetNotAvailable(1);
                            for (int i = 0; i < voltageRanges.Length; i++)
                                voltageComboBox2.Items[i] = voltageRanges[i].caption;
                            voltageRanges2 = voltageRanges;
                            voltageRange2 = voltageRanges2[voltageComboBox2.SelectedIndex];
                            zoneArrowIndicator2.Unit = voltageRange2.unit;
                            zoneArrowIndicator2.Weight = voltageRange2.weight;
                            zoneArrowIndicator2.Range = voltageRange2.range;
                            zoneNumeric2.Unit = voltageRange2.unit;
                            zoneNumeric2.Weight = voltageRange2.weight;
                            zoneNumeric2.Range = voltageRange2.range;
                        }
                        mode2 = 1;
                        break;

                    case 2:

                        // Set off...
                        mode2 = 2;
                        break;
                }

                // Measure for new settings...
                MeasureChannels();
            }
            catch (Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not switch channel mode", ex);
            }
        }

        /// <summary>
        /// Takes the new range from the current mode's table and sends its division and position;
        /// coupling stays at the DC value set in Execute.
        /// </summary>
        private void voltageComboBox1_SelectionChangeCommitted(object sender, EventArgs e)
        {
            try
            {
                // Set voltage unit 1...   
                zoneGraph.SetNotAvailable(0);
                VoltageRange voltageRange = voltageRanges1[voltageComboBox1.SelectedIndex];
                PCSU1000.Voltage1(voltageRange.voltageDivision);
                System.Threading.Thread.Sleep(50);
                PCSU1000.YPosition1(voltageRange.position);
                System.Threading.Thread.Sleep(50);
                this.voltageRange1 = voltageRange;
                zoneArrowIndicator1.Unit = voltageRange.unit;
                zoneArrowIndicator1.Weight = voltageRange.weight;
                zoneArrowIndicator1.Range = voltageRange.range;
                zoneNumeric1.Unit = voltageRange.unit;
                zoneNumeric1.Weight = voltageRange.weight;
                zoneNumeric1.Range = voltageRange.range;

                // Measure for new settings...
                MeasureChannels();
            }
            catch (Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not switch channel range", ex);
            }
        }

        /// <summary>
        /// Mirrors the channel 1 range handler, using channel 2's device calls and graph zone index
        /// 1.
        /// </summary>
        private void voltageComboBox2_SelectionChangeCommitted(object sender, EventArgs e)
        {
            try
            {
                // Set voltage unit 2...                
                zoneGraph.SetNotAvailable(1);
                VoltageRange voltageRange = voltageRanges2[voltageComboBox2.SelectedIndex];
                PCSU1000.Voltage2(voltageRange.voltageDivision);
                System.Threading.Thread.Sleep(50);
                PCSU1000.YPosition2(voltageRange.position);
                System.Threading.Thread.Sleep(50);
                this.voltageRange2 = voltageRange;
                zoneArrowIndicator2.Unit = voltageRange.unit;
                zoneArrowIndicator2.Weight = voltageRange.weight;
                zoneArrowIndicator2.Range = voltageRange.range;
                zoneNumeric2.Unit = voltageRange.unit;
                zoneNumeric2.Weight = voltageRange.weight;
                zoneNumeric2.Range = voltageRange.range;

                // Measure for new settings...
                MeasureChannels();
            }
            catch (Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not switch channel range", ex);
            }
        }

        private void multimeterMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // Graphing shows as checked, and Clear is enabled only in graphing view.
            multimeterGraphingMenuItem.Checked = graphing;
            multimeterClearMenuItem.Enabled = graphing;
        }

        private void multimeterMenuItem_DropDownClosed(object sender, EventArgs e)
        {
            // Clear is enabled again when the drop-down closes; its click handler checks graphing
            // itself, so nothing happens outside graphing view.
            multimeterClearMenuItem.Enabled = true;
        }

        /// <summary>
        /// Same state as the main menu's drop-down, for the context menu items.
        /// </summary>
        private void contextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            graphingMenuItem.Checked = graphing;
            clearMenuItem.Enabled = graphing;
        }
        
        /// <summary>
        /// Toggles between the arrow view and the graph view by swapping child controls inside a
        /// suspended layout; the graphing flag changes first, so OnLayout sees the new view.
        /// </summary>
        private void multimeterGraphingMenuItem_Click(object sender, EventArgs e)
        {
            // Switch views...
            try
            {   
                // Application.Update processes pending paints before the controls are rearranged.
                Application.Update();
                if (graphing)
                {
                    // Switch to non graphing view...
                    graphing = false;

                    // Set arrow indicator values...
                    if (graphValues[0] != int.MinValue)
                        zoneArrowIndicator1.SetIntValue(graphValues[0]);
                    else
                        zoneArrowIndicator1.SetNotAvailableValue();
                    if (graphValues[1] != int.MinValue)
                        zoneArrowIndicator2.SetIntValue(graphValues[1]);
                    else
                        zoneArrowIndicator2.SetNotAvailableValue();

                    // Add arrow indicator controls...
                    SuspendLayout();
                    Controls.Remove(zoneGraph);
                    Controls.Add(zoneArrowIndicator1);
                    Controls.Add(zoneArrowIndicator2);
                    ResumeLayout();
                }
                else
                {
                    // Switch to graphing view...
                    graphing = true;

                    // Remove arrow indicator controls...
                    SuspendLayout();
                    Controls.Remove(zoneArrowIndicator2);
                    Controls.Remove(zoneArrowIndicator1);
                    Controls.Add(zoneGraph);
                    zoneGraph.BringToFront(); // Mono ignores adding a control again, so the Fill graph would be docked first
                    // toolPanel and mainMenu are added again after zoneGraph so that, as the
                    // existing note explains, the filled graph does not take the space they are
                    // docked to.
                    Controls.Add(toolPanel);
                    Controls.Add(mainMenu);
                    ResumeLayout();
                }
            }
            catch (Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not switch measurements views", ex);
            }
        }
                
        private void multimeterCopyMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // The text format is used whatever the view, through the TextWriter overload of
                // Write.
                Application.Update();
                System.Text.StringBuilder copyText = new System.Text.StringBuilder();
                using (StringWriter copyWriter = new StringWriter(copyText))
                {
                    // Write measurements on clipboard...
                    Write(copyWriter);
                }
                // Passing true asks the clipboard to keep the text after this application exits.
                Clipboard.SetDataObject(copyText.ToString(), true);
            }
            catch (Exception ex)
            {
                // A copy failure only reports the error; the form stays open.
                scanner.MainForm.HandleException("Could not copy measurements", ex);
            }
        }

        private void multimeterClearMenuItem_Click(object sender, EventArgs e)
        {
            // Clear measurements...
            try
            {
                // Clearing affects only the graph's stored values; in arrow view the command does
                // nothing.
                if (graphing)
                {
                    Application.Update();
                    zoneGraph.ClearValues();
                }
            }
            catch (Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not clear measurements", ex);
            }
        }

        private void multimeterSaveAsMenuItem_Click(object sender, EventArgs e)
        {
            // Save measurements...
            try
            {
                Application.Update();
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = " Save Measurements";
                // The .msg binary format is offered only in graphing view. Still, Write chooses
                // the format from the extension typed, not from the filter selected.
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
                // Any result other than Cancel goes on to write the file.
                DialogResult result = scanner.MainForm.ShowDialogFile(scanner.MainForm, saveFileDialog, ShowDialogOptions.Throw);
                if (result == DialogResult.Cancel)
                    return;
                // Path.GetExtension keeps the dot, so Write compares against ".msg" and ".txt".
                string fileType = Path.GetExtension(saveFileDialog.FileName);
                if (File.Exists(saveFileDialog.FileName))
                {
                    // An existing file is replaced through a temporary file, so it stays intact if
                    // writing fails.
                    string tempFile = saveFileDialog.FileName + ".tmp";
                    FileStream tempFileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);

                    // Write measurement file replacing existing...
                    try
                    {
                        using (tempFileStream)
                        {
                            Write(fileType, tempFileStream);
                        }
                        // File.Replace moves the finished temporary file over the target; the null
                        // argument means no backup is kept.
                        File.Replace(tempFile, saveFileDialog.FileName, null);
                    }
                    catch
                    {
                        // Removes the partial temporary file and rethrows to the outer handler,
                        // which reports the error.
                        File.Delete(tempFile);
                        throw;
                    }
                }
                else
                {
                    // FileMode.CreateNew fails if the file appeared after the Exists check. That
                    // failure happens before the try block, so the other file is never deleted.
                    FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);

                    // Write measurement file...
                    try
                    {
                        using (fileStream)
                        {
                            Write(fileType, fileStream);
                        }
                    }
                    catch
                    {
                        // Only a file created by this call reaches this delete, for example when
                        // Write throws on an unsupported extension.
                        File.Delete(saveFileDialog.FileName);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                scanner.MainForm.HandleException("Could not save measurements", ex);
            }
        }
        
        /// <summary>
        /// Applies the main form's graph settings again; a failure closes the form like the other
        /// handlers.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs eventArgs)
        {
            // Apply options...
            try
            {
                zoneGraph.Capacity = scanner.MainForm.GraphCapacity;
                zoneGraph.BlackBackground = scanner.MainForm.GraphBlackBackground;
                zoneGraph.CursorType = scanner.MainForm.GraphCursorType;
            }
            catch (Exception ex)
            {
                Close();
                scanner.MainForm.HandleException("Could not apply options", ex);
            }
        }

        /// <summary>
        /// Chooses the format by extension without regard to case, so "data.MSG" writes binary. Any
        /// other extension, such as ".csv", throws before a byte is written.
        /// </summary>
        private void Write(string fileType, FileStream fileStream)
        {
            // Select file type...
            if (string.Equals(fileType, ".msg", StringComparison.OrdinalIgnoreCase))
            {
                // Write in binary format...
                using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                {
                    Write(binaryWriter);
                }
            }
            else if (string.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                // Write in text format...
                using (StreamWriter textWriter = new StreamWriter(fileStream))
                {
                    Write(textWriter);
                }
            }
            else
            {
                // Unsupported...
                throw new Exception(string.Format("Unsupported file type '{0}'", fileType));
            }
        }

        /// <summary>
        /// Writes a headline, then either the graph's text output or each indicator through
        /// TextWriter.Write(object), which writes the indicator's ToString text.
        /// </summary>
        private void Write(TextWriter textWriter)
        {
            // Write headline...
            textWriter.Write("\r\n     Measurements\r\n");

            // Select view...
            if (graphing)
            {	
                // Write graph...
                textWriter.Write("\r\n");
                zoneGraph.Write(textWriter);
            }
            else
            {
                // Write measurements...
                textWriter.Write("\r\n     ");
                textWriter.Write(zoneArrowIndicator1);
                textWriter.Write("\r\n     ");
                textWriter.Write(zoneArrowIndicator2);
            }
            textWriter.Write("\r\n");
        }

        /// <summary>
        /// BinaryWriter.Write(string) writes a length prefix before the headline; the graph data
        /// follows, whichever view is showing.
        /// </summary>
        private void Write(BinaryWriter binaryWriter)
        {
            // Write headline...
            binaryWriter.Write("Measurements");

            // Write graph...
            zoneGraph.Write(binaryWriter);
        }

        // Voltage range...
        private class VoltageRange
        {
            /// <summary>
            /// One selectable range: its caption for the combo box, plus the display unit and
            /// weight, the scaling bounds and the device settings for that range.
            /// </summary>
            public string caption;
            public string unit;
            /// <summary>
            /// Scaling the bounds by ten to this power gives the caption limits; for example, 800
            /// with weight -1 is 80.0.
            /// </summary>
            public int weight;
            public Range range;
            public PCSU1000.VoltageDivision voltageDivision;
            /// <summary>
            /// Sent with YPosition1 or YPosition2; symmetric ranges use 0 and ranges starting at
            /// zero use 64.
            /// </summary>
            public int position;

            public VoltageRange(string caption, string unit, int weight, int min, int max, PCSU1000.VoltageDivision voltageDivision, int position)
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

        // Voltage ranges...
        private static VoltageRange[] voltageRangesX10 = new VoltageRange[]
        {
            new VoltageRange(" -80.0 V / 80.0 V", "V", -1, -800, 800, PCSU1000.VoltageDivision.V2, 0),
            new VoltageRange(" -40.0 V / 40.0 V", "V", -1, -400, 400, PCSU1000.VoltageDivision.V1, 0),
            new VoltageRange(" -20.0 V / 20.0 V", "V", -1, -200, 200, PCSU1000.VoltageDivision.Mv500, 0),
            new VoltageRange(" -8.00 V / 8.00 V", "V", -2, -800, 800, PCSU1000.VoltageDivision.Mv200, 0),
            new VoltageRange(" -4.00 V / 4.00 V", "V", -2, -400, 400, PCSU1000.VoltageDivision.Mv100, 0),
            new VoltageRange(" -2.00 V / 2.00 V", "V", -2, -200, 200, PCSU1000.VoltageDivision.Mv50, 0),
            new VoltageRange(" -800 mV / 800 mV", "mV", 0, -800, 800, PCSU1000.VoltageDivision.Mv20, 0),
            new VoltageRange(" -400 mV / 400 mV", "mV", 0, -400, 400, PCSU1000.VoltageDivision.Mv10, 0),
            new VoltageRange(" -200 mV / 200 mV", "mV", 0, -200, 200, PCSU1000.VoltageDivision.Mv5, 0), 
            new VoltageRange(" 0 V / 160.0 V", "V", -1, 0, 1600, PCSU1000.VoltageDivision.V2, 64),
            new VoltageRange(" 0 V / 80.0 V", "V", -1, 0, 800, PCSU1000.VoltageDivision.V1, 64),
            new VoltageRange(" 0 V / 40.0 V", "V", -1, 0, 400, PCSU1000.VoltageDivision.Mv500, 64),
            new VoltageRange(" 0 V / 16.00 V", "V", -2, 0, 1600, PCSU1000.VoltageDivision.Mv200, 64),
            new VoltageRange(" 0 V / 8.00 V", "V", -2, 0, 800, PCSU1000.VoltageDivision.Mv100, 64),
            new VoltageRange(" 0 V / 4.00 V", "V", -2, 0, 400, PCSU1000.VoltageDivision.Mv50, 64),
            new VoltageRange(" 0 mV / 1600 mV", "mV", 0, 0, 1600, PCSU1000.VoltageDivision.Mv20, 64),
            new VoltageRange(" 0 mV / 800 mV", "mV", 0, 0, 800, PCSU1000.VoltageDivision.Mv10, 64),
            new VoltageRange(" 0 mV / 400 mV", "mV", 0, 0, 400, PCSU1000.VoltageDivision.Mv5, 64)
        };
        /// <summary>
        /// Index for index, this table matches voltageRangesX10 in bounds, division and position,
        /// but its unit or weight makes the displayed figures ten times smaller (80.0 V becomes
        /// 8.00 V), matching mode 1.
        /// </summary>
        private static VoltageRange[] voltageRanges = new VoltageRange[]
        {
            new VoltageRange(" -8.00 V / 8.00 V", "V", -2, -800, 800, PCSU1000.VoltageDivision.V2, 0),
            new VoltageRange(" -4.00 V / 4.00 V", "V", -2, -400, 400, PCSU1000.VoltageDivision.V1, 0),
            new VoltageRange(" -2.00 V / 2.00 V", "V", -2, -200, 200, PCSU1000.VoltageDivision.Mv500, 0),
            new VoltageRange(" -800 mV / 800 mV", "mV", 0, -800, 800, PCSU1000.VoltageDivision.Mv200, 0),
            new VoltageRange(" -400 mV / 400 mV", "mV", 0, -400, 400, PCSU1000.VoltageDivision.Mv100, 0),
            new VoltageRange(" -200 mV / 200 mV", "mV", 0, -200, 200, PCSU1000.VoltageDivision.Mv50, 0),
            new VoltageRange(" -80.0 mV / 80.0 mV", "mV", -1, -800, 800, PCSU1000.VoltageDivision.Mv20, 0),
            new VoltageRange(" -40.0 mV / 40.0 mV", "mV", -1, -400, 400, PCSU1000.VoltageDivision.Mv10, 0),
            new VoltageRange(" -20.0 mV / 20.0 mV", "mV", -1, -200, 200, PCSU1000.VoltageDivision.Mv5, 0),
            new VoltageRange(" 0 V / 16.00 V", "V", -2, 0, 1600, PCSU1000.VoltageDivision.V2, 64),
            new VoltageRange(" 0 V / 8.00 V", "V", -2, 0, 800, PCSU1000.VoltageDivision.V1, 64),
            new VoltageRange(" 0 V / 4.00 V", "V", -2, 0, 400, PCSU1000.VoltageDivision.Mv500, 64),
            new VoltageRange(" 0 mV / 1600 mV", "mV", 0, 0, 1600, PCSU1000.VoltageDivision.Mv200, 64),
            new VoltageRange(" 0 mV / 800 mV", "mV", 0, 0, 800, PCSU1000.VoltageDivision.Mv100, 64),
            new VoltageRange(" 0 mV / 400 mV", "mV", 0, 0, 400, PCSU1000.VoltageDivision.Mv50, 64),
            new VoltageRange(" 0 mV / 160.0 mV", "mV", -1, 0, 1600, PCSU1000.VoltageDivision.Mv20, 64),
            new VoltageRange(" 0 mV / 80.0 mV", "mV", -1, 0, 800, PCSU1000.VoltageDivision.Mv10, 64),
            new VoltageRange(" 0 mV / 40.0 mV", "mV", -1, 0, 400, PCSU1000.VoltageDivision.Mv5, 64)
        };

        // Temporary values...
        private int[] graphValues;
        /// <summary>
        /// Raw sample buffers that ReadCh1 and ReadCh2 fill; they are allocated once in Execute and
        /// reused on every measurement.
        /// </summary>
        private int[] data1;
        private int[] data2;
        /// <summary>
        /// 0 is x10, 1 is normal and 2 is off; MeasureChannels branches on whether each value
        /// equals 2.
        /// </summary>
        private int mode1;
        private int mode2;
        /// <summary>
        /// The table currently used for the channel's combo box captions; its reference is compared
        /// to pick up mode changes.
        /// </summary>
        private VoltageRange[] voltageRanges1;
        private VoltageRange[] voltageRanges2;
        /// <summary>
        /// The range used for scaling and for the indicator settings; it is replaced on every range
        /// or table change.
        /// </summary>
        private VoltageRange voltageRange1;
        private VoltageRange voltageRange2;
        /// <summary>
        /// True while the graph view is showing; it decides indicator updates, layout, Clear, the
        /// save formats and the text output.
        /// </summary>
        private bool graphing;
        /// <summary>
        /// Set at the end of Execute, and cleared in Dispose once the timer is stopped.
        /// </summary>
        private bool started;
    }
}

/*
 * Reads the engine control unit's body measurement block and shows it either as a set of zone
 * indicators or as a scrolling graph, with Copy, Clear and Save As commands on a context menu and
 * on a merged main-menu item. Execute asks whether the engine is idling, builds indicators from
 * the matching Zones XML node, builds a graph zone for each arrow indicator, takes a first
 * reading, stops scanner idle and starts the idle timer. Each OnIdle then calls MeasureZones,
 * which refreshes the indicators when not graphing and appends one sample to the graph. The
 * graphing flag decides which controls sit on the form and what Copy and Save write. Dispose
 * restarts scanner idle only when Execute got as far as setting started.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using Status = MonoScan.MonoComm.Status;

using MonoScan.Properties;

using Exception = System.Exception;

namespace MonoScan.Scanners.Vag.MonoMotronic121
{
    // Inside the block, so the zone indicators are MonoScan.Indicators and not the older copies
    // in namespace MonoScan.
    using MonoScan.Indicators;

    public class BasicSettingsForm : ZonesForm
    {
        private IContainer components;

        /// <summary>
        /// Stays null only when the designer path of the constructor runs; Dispose checks it before
        /// unhooking the settings event.
        /// </summary>
        private Scanner scanner;
        private XmlNode xmlNode;

        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem graphingMenuItem;
        private ToolStripSeparator menuItem1;
        private ToolStripMenuItem copyMenuItem;
        private ToolStripMenuItem clearMenuItem;
        private ToolStripSeparator menuItem2;
        private ToolStripMenuItem saveAsMenuItem;
        private MenuStrip mainMenu;
        private ToolStripMenuItem basicSettingsMenuItem;
        private ToolStripMenuItem basicSettingsGraphingMenuItem;
        private ToolStripSeparator menuItem3;
        private ToolStripMenuItem basicSettingsCopyMenuItem;
        private ToolStripMenuItem basicSettingsClearMenuItem;
        private ToolStripSeparator menuItem4;
        private ToolStripMenuItem basicSettingsSaveAsMenuItem;

        /// <summary>
        /// Set only after idleTimer has started, so Dispose stops the timer and restarts scanner
        /// idle only when Execute actually handed idle time to this form.
        /// </summary>
        private bool started;

        private bool graphing;
        /// <summary>
        /// Null until Execute runs; OnLayout checks for that before laying them out.
        /// </summary>
        private ZoneIndicator[] zoneIndicators;
        private ZoneGraph zoneGraph;
        /// <summary>
        /// One slot per graph zone, in zoneGraph.Zones order rather than zoneIndicators order,
        /// reused for every sample; Int32.MinValue marks a zone with no value.
        /// </summary>
        private int[] graphZones;

        /// <summary>
        /// Whether the last reading succeeded; the graphing toggle uses it to decide whether the
        /// cached zones can refill the indicators.
        /// </summary>
        private bool zonesAvailable;
        /// <summary>
        /// Passed by ref to GetMeasurements, which may assign it; reset to null by Execute and read
        /// again only after a Success status.
        /// </summary>
        private byte[] zones;

        public BasicSettingsForm(Scanner scanner, XmlNode xmlNode)
        {
            // for the form designer
            if (scanner == null)
            {
                // The designer path creates the controls and graph without touching scanner, so no
                // options are applied and no event is hooked.
                InitializeComponent();
                zoneGraph = new ZoneGraph();
                return;
            }

            this.scanner = scanner;
            this.xmlNode = xmlNode;

            InitializeComponent();
            zoneGraph = new ZoneGraph();

            // apply options
            zoneGraph.Capacity = scanner.MainForm.GraphCapacity;
            zoneGraph.BlackBackground = scanner.MainForm.GraphBlackBackground;
            zoneGraph.CursorType = scanner.MainForm.GraphCursorType;
            zoneGraph.TimeWeight = -3;

            // The graph is docked but not added to Controls here; graphingMenuItem_Click adds it
            // when graph view is switched on.
            zoneGraph.Dock = DockStyle.Fill;
            zoneGraph.TabIndex = 0;

            // listen for settings change
            scanner.MainForm.SettingsChanged += OnSettingsChanged;

            // we are not started until the first execution
            started = false;
        }

        /// <summary>
        /// Builds two parallel menus that share the same click handlers: a context menu on the
        /// form, and a hidden strip whose Basic Settings item is set to insert at merge index 2
        /// when merged into another strip.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            contextMenu = new ContextMenuStrip(components);
            
            graphingMenuItem = new ToolStripMenuItem();
            menuItem1 = new ToolStripSeparator();
            copyMenuItem = new ToolStripMenuItem();
            clearMenuItem = new ToolStripMenuItem();
            menuItem2 = new ToolStripSeparator();
            saveAsMenuItem = new ToolStripMenuItem();

            mainMenu = new MenuStrip();

            basicSettingsMenuItem = new ToolStripMenuItem();
            basicSettingsGraphingMenuItem = new ToolStripMenuItem();
            menuItem3 = new ToolStripSeparator();
            basicSettingsCopyMenuItem = new ToolStripMenuItem();
            basicSettingsClearMenuItem = new ToolStripMenuItem();
            menuItem4 = new ToolStripSeparator();
            basicSettingsSaveAsMenuItem = new ToolStripMenuItem();

            contextMenu.SuspendLayout();
            mainMenu.SuspendLayout();
            SuspendLayout();

            //
            // contextMenu
            //
            contextMenu.Items.AddRange(
                new ToolStripItem[] {
                    graphingMenuItem,
                    menuItem1,
                    copyMenuItem,
                    clearMenuItem,
                    menuItem2,
                    saveAsMenuItem
                });
            contextMenu.Name = "contextMenu";
            contextMenu.Size = new System.Drawing.Size(126, 104);
            contextMenu.Opening += contextMenu_Opening;
            //
            // graphingMenuItem
            //
            graphingMenuItem.Image = Resources.Graphing;
            graphingMenuItem.Name = "graphingMenuItem";
            graphingMenuItem.Size = new Size(125, 22);
            graphingMenuItem.Text = "Graphing";
            graphingMenuItem.Click += graphingMenuItem_Click;
            //
            // menuItem1
            //
            menuItem1.Name = "menuItem1";
            menuItem1.Size = new Size(122, 6);
            //
            // copyMenuItem
            //
            copyMenuItem.Image = Resources.Copy;
            copyMenuItem.Name = "copyMenuItem";
            copyMenuItem.Size = new Size(125, 22);
            copyMenuItem.Text = "Copy";
            copyMenuItem.Click += copyMenuItem_Click;
            //
            // clearMenuItem
            //
            clearMenuItem.Image = Resources.Clear;
            clearMenuItem.Name = "clearMenuItem";
            clearMenuItem.Size = new Size(125, 22);
            clearMenuItem.Text = "Clear";
            clearMenuItem.Click += clearMenuItem_Click;
            //
            // menuItem2
            //
            menuItem2.Name = "menuItem2";
            menuItem2.Size = new Size(122, 6);
            //
            // saveAsMenuItem
            //
            saveAsMenuItem.Image = Resources.Save;
            saveAsMenuItem.Name = "saveAsMenuItem";
            saveAsMenuItem.Size = new Size(125, 22);
            saveAsMenuItem.Text = "Save As...";
            saveAsMenuItem.Click += saveAsMenuItem_Click;

            //
            // mainMenu
            //
            mainMenu.Items.AddRange(
                new ToolStripItem[] {
                    basicSettingsMenuItem
                });
            mainMenu.Location = new System.Drawing.Point(0, 0);
            mainMenu.Name = "mainMenu";
            mainMenu.Padding = new Padding(0, 2, 0, 2);
            mainMenu.Size = new System.Drawing.Size(592, 24);
            mainMenu.TabIndex = 1;
            mainMenu.Visible = false;
            //
            // basicSettingsMenuItem
            //
            basicSettingsMenuItem.DropDownItems.AddRange(
                new ToolStripItem[] {
                    basicSettingsGraphingMenuItem,
                    menuItem3,
                    basicSettingsCopyMenuItem,
                    basicSettingsClearMenuItem,
                    menuItem4,
                    basicSettingsSaveAsMenuItem
                });
            basicSettingsMenuItem.MergeAction = MergeAction.Insert;
            basicSettingsMenuItem.MergeIndex = 2;
            basicSettingsMenuItem.Name = "basicSettingsMenuItem";
            basicSettingsMenuItem.Padding = new Padding(2, 0, 2, 0);
            basicSettingsMenuItem.Size = new Size(81, 20);
            basicSettingsMenuItem.Text = "Basic Settings";
            basicSettingsMenuItem.DropDownClosed += basicSettingsMenuItem_DropDownClosed;
            basicSettingsMenuItem.DropDownOpening += basicSettingsMenuItem_DropDownOpening;
            //
            // basicSettingsGraphingMenuItem
            //
            basicSettingsGraphingMenuItem.Image = Resources.Graphing;
            basicSettingsGraphingMenuItem.Name = "basicSettingsGraphingMenuItem";
            basicSettingsGraphingMenuItem.ShortcutKeys = Keys.G | Keys.Control;
            basicSettingsGraphingMenuItem.Size = new Size(172, 22);
            basicSettingsGraphingMenuItem.Text = "Graphing   ";
            basicSettingsGraphingMenuItem.Click += graphingMenuItem_Click;
            //
            // menuItem3
            //
            menuItem3.Name = "menuItem3";
            menuItem3.Size = new Size(169, 6);
            //
            // basicSettingsCopyMenuItem
            //
            basicSettingsCopyMenuItem.Image = Resources.Copy;
            basicSettingsCopyMenuItem.Name = "basicSettingsCopyMenuItem";
            basicSettingsCopyMenuItem.ShortcutKeys = Keys.C | Keys.Control;
            basicSettingsCopyMenuItem.Size = new Size(172, 22);
            basicSettingsCopyMenuItem.Text = "Copy   ";
            basicSettingsCopyMenuItem.Click += copyMenuItem_Click;
            //
            // basicSettingsClearMenuItem
            //
            basicSettingsClearMenuItem.Image = Resources.Clear;
            basicSettingsClearMenuItem.Name = "basicSettingsClearMenuItem";
            basicSettingsClearMenuItem.Size = new Size(172, 22);
            basicSettingsClearMenuItem.Text = "Clear";
            basicSettingsClearMenuItem.Click += clearMenuItem_Click;
            //
            // menuItem4
            //
            menuItem4.Name = "menuItem4";
            menuItem4.Size = new Size(169, 6);
            //
            // basicSettingsSaveAsMenuItem
            //
            basicSettingsSaveAsMenuItem.Image = Resources.Save;
            basicSettingsSaveAsMenuItem.Name = "basicSettingsSaveAsMenuItem";
            basicSettingsSaveAsMenuItem.ShortcutKeys = Keys.S | Keys.Control;
            basicSettingsSaveAsMenuItem.Size = new Size(172, 22);
            basicSettingsSaveAsMenuItem.Text = "Save As...   ";
            basicSettingsSaveAsMenuItem.Click += saveAsMenuItem_Click;

            AutoScaleBaseSize = new Size(5, 13);
            ClientSize = new Size(592, 253);
            ContextMenuStrip = contextMenu;
            Controls.Add(mainMenu);
            MainMenuStrip = mainMenu;
            Name = "BasicSettingsForm";
            Text = " Basic Settings";

            contextMenu.ResumeLayout(false);
            mainMenu.ResumeLayout(false);
            mainMenu.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Must run once before the timer drives OnIdle, since it fills zoneIndicators,
        /// zoneGraph.Zones and graphZones that MeasureZones relies on.
        /// </summary>
        public void Execute()
        {
            bool engineIdling = scanner.MainForm.ShowDialogBox(scanner.MainForm, "Is engine idling ?", MessageFormButtons.YesNo, MessageFormIcon.Question, ShowDialogOptions.Throw) == DialogResult.Yes;

            // load indicators
            ArrayList list = new ArrayList();
            // Picks the Zones node for the idling answer; if there is none, the lists stay empty
            // and the form shows no indicators and a graph with no zones.
            XmlNode zonesXmlNode = Configuration.FindXmlNode(xmlNode, "Zones[@Idling=\"{0}\"]", engineIdling);
            if (zonesXmlNode != null)
            {
                XmlNodeList zoneXmlNodes = zonesXmlNode.ChildNodes;
                for (int i = 0; i < zoneXmlNodes.Count; i++)
                {
                    XmlNode zoneXmlNode = zoneXmlNodes[i];
                    ZoneIndicator zoneIndicator = CreateZoneIndicator(zoneXmlNode);
                    // Child nodes for which CreateZoneIndicator returns null are skipped.
                    if (zoneIndicator != null)
                    {
                        SetZoneIndicatorType(zoneIndicator, 255, null);
                        list.Add(zoneIndicator);
                    }
                }
            }
            zoneIndicators = (ZoneIndicator[])list.ToArray(typeof(ZoneIndicator));

            // load zones
            list.Clear();
            for (int i = 0; i < zoneIndicators.Length; i++)
            {
                // Only arrow indicators get a graph zone, so graphZones can be shorter than
                // zoneIndicators and the two are not index-aligned.
                ZoneArrowIndicator zoneIndicator = zoneIndicators[i] as ZoneArrowIndicator;
                if (zoneIndicator != null)
                {
                    ZoneNumeric graphZone = CreateGraphZone(zoneIndicator);
                    list.Add(graphZone);
                }
            }
            zoneGraph.Zones = (ZoneNumeric[])list.ToArray(typeof(ZoneNumeric));
            graphZones = new int[list.Count];

            // reset measurements
            zonesAvailable = false;
            // Anything that throws up to this point leaves scanner idle running and the timer
            // stopped, so there is nothing to undo.
            zones = null;

            // take initial measurements
            MeasureZones();

            // show indicators
            graphing = false;

            SuspendLayout();
            // Positioning happens in OnLayout once the indicators are in Controls.
            Controls.AddRange(zoneIndicators);
            ResumeLayout();

            // stop scanner idle
            scanner.StopIdle();

            // start timer
            try
            {
                // If the timer cannot start, scanner idle is restarted and the error rethrown;
                // started stays false, so Dispose will not restart idle a second time.
                idleTimer.Start();
                started = true;
            }
            catch
            {
                scanner.StartIdle();
                throw;
            }
        }

        protected void MeasureZones()
        {
            // Only Success and NotAvailable are handled; any other status throws, which OnIdle
            // turns into closing the form.
            Status status = MonoComm.Vag.GetMeasurements(MonoComm.Vag.MeasurementMode.Body, ref zones);
            if (status == Status.Success)
            {
                zonesAvailable = true;

                // While graphing, indicators are not in Controls and are left untouched;
                // graphingMenuItem_Click refreshes them from zones when switching back.
                if (!graphing)
                {
                    for (int i = 0; i < zoneIndicators.Length; i++)
                    {
                        ZoneIndicator zoneIndicator = zoneIndicators[i];
                        // Code is a 1-based position in the zones block: Code 3 reads zones[2],
                        // while Code 0 or a Code past the block length shows as not available.
                        if (zoneIndicator.Code > 0 && zoneIndicator.Code <= zones.Length)
                        {
                            zoneIndicator.SetByteValue(zones[zoneIndicator.Code - 1]);
                        }
                        else
                        {
                            zoneIndicator.SetNotAvailableValue();
                        }
                    }
                }

                // convert to values
                int tickCount = (int)Win32.GetTickCount();
                int count = zoneGraph.Zones.Length;
                for (int i = 0; i < count; i++)
                {
                    ZoneNumeric zone = zoneGraph.Zones[i];
                    if (zone.Code > 0 && zone.Code <= zones.Length)
                    {
                        if (zone.Signed)
                        {
                            // Signed zones reinterpret the byte, so 240 (0xF0) becomes -16,
                            // whereas the unsigned branch keeps 240.
                            graphZones[i] = (sbyte)zones[zone.Code - 1];
                        }
                        else
                        {
                            graphZones[i] = zones[zone.Code - 1];
                        }
                    }
                    else
                    {
                        // Int32.MinValue tells the graph this zone has no value in this sample.
                        graphZones[i] = Int32.MinValue;
                    } 
                }

                // update graph
                zoneGraph.AddValues(tickCount, graphZones);
            }
            else if (status == Status.NotAvailable)
            {
                // A NotAvailable reading still adds a sample with every slot set to
                // Int32.MinValue, so the graph keeps advancing in time.
                zonesAvailable = false;

                if (!graphing)
                {
                    for (int i = 0; i < zoneIndicators.Length; i++)
                    {
                        zoneIndicators[i].SetNotAvailableValue();
                    }
                }

                // convert to values
                int tickCount = (int)Win32.GetTickCount();
                int count = zoneGraph.Zones.Length;
                for (int i = 0; i < count; i++)
                {
                    graphZones[i] = Int32.MinValue;
                }

                // update graph
                zoneGraph.AddValues(tickCount, graphZones);
            }
            else
            {
                throw new MonoComm.Exception(status);
            }
        }

        #region Event Handlers

        /// <summary>
        /// base.OnIdle runs only after a successful measurement; any failure closes the form and
        /// reports the error.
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
                scanner.MainForm.HandleException("Could not keep basic settings", exception);
            }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            // Only indicator view needs manual layout; the graph fills the client area through its
            // Dock setting.
            if (!graphing && zoneIndicators != null)
            {
                LayoutZoneIndicators(zoneIndicators, ClientRectangle);
            }
        }

        /// <summary>
        /// Each teardown step has its own try so that one failure does not skip the others.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (started)
                {
                    try { idleTimer.Stop(); }
                    catch { }

                    try { scanner.StartIdle(); }
                    catch { }

                    started = false;
                }

                if (scanner != null)
                {
                    try { scanner.MainForm.SettingsChanged -= OnSettingsChanged; }
                    catch { }
                }

                if (zoneGraph != null)
                {
                    zoneGraph.Dispose();
                }

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        // adapters

        private void OnSettingsChanged(object sender, EventArgs eventArgs)
        {
            // A failure while applying graph options closes the form instead of leaving a graph
            // with partly applied settings.
            try
            {
                // apply options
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

        private void basicSettingsMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            basicSettingsGraphingMenuItem.Checked = graphing;
            // Clear only applies to the graph, so it is enabled only while graphing.
            basicSettingsClearMenuItem.Enabled = graphing;
        }

        private void basicSettingsMenuItem_DropDownClosed(object sender, EventArgs e)
        {
            // Re-enabled once the drop-down closes; clearMenuItem_Click itself ignores the command
            // when not graphing.
            basicSettingsClearMenuItem.Enabled = true;
        }

        private void contextMenu_Opening(object sender, CancelEventArgs e)
        {
            graphingMenuItem.Checked = graphing;
            clearMenuItem.Enabled = graphing;
        }

        /// <summary>
        /// Toggles between indicator and graph view by swapping the form's child controls; the menu
        /// strip is never removed.
        /// </summary>
        private void graphingMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Application.Update();

                if (graphing)
                {
                    graphing = false;

                    // MeasureZones left the indicators stale while graphing, so they are refilled
                    // from the last cached reading before they are shown again.
                    if (zonesAvailable)
                    {
                        for (int i = 0; i < zoneIndicators.Length; i++)
                        {
                            ZoneIndicator zoneIndicator = zoneIndicators[i];
                            if (zoneIndicator.Code > 0 && zoneIndicator.Code <= zones.Length)
                            {
                                zoneIndicator.SetByteValue(zones[zoneIndicator.Code - 1]);
                            }
                            else
                            {
                                zoneIndicator.SetNotAvailableValue();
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
                    // Walks backward so that RemoveAt does not shift controls that are still to be
                    // checked.
                    for (int i = Controls.Count - 1; i >= 0; i--)
                    {
                        if (Controls[i] is ZoneGraph)
                        {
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
                            Controls.RemoveAt(i);
                        }
                    }
                    Controls.Add(zoneGraph);
                    ResumeLayout();
                }
            }
            catch (Exception exception)
            {
                Close();
                scanner.MainForm.HandleException("Could not switch basic settings views", exception);
            }
        }

        /// <summary>
        /// Copies the text form of whichever view is current, built by Write(TextWriter).
        /// </summary>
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

                // Passing true asks the clipboard to keep the text after the application exits.
                Clipboard.SetDataObject(stringBuilder.ToString(), true);
            }
            catch (Exception exception)
            {
                scanner.MainForm.HandleException("Could not export basic settings", exception);
            }
        }

        private void saveAsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Application.Update();

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Title = " Save Basic Settings";
                // The binary .msg format holds graph data only, so it is offered only in graph
                // view.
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

                // The chosen extension, not the filter, picks the format; an extension other than
                // .msg or .txt makes Write throw, which the outer catch reports.
                string fileType = Path.GetExtension(saveFileDialog.FileName);

                // An existing file is written to a .tmp copy first and swapped in by File.Replace,
                // so the old file stays intact if writing fails; the temp file is deleted on
                // failure.
                if (File.Exists(saveFileDialog.FileName))
                {
                    string tempFileName = saveFileDialog.FileName + ".tmp";
                    FileStream fileStream = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
                    try
                    {
                        using (fileStream)
                        {
                            Write(fileType, fileStream);
                        }

                        File.Replace(tempFileName, saveFileDialog.FileName, null);
                    }
                    catch
                    {
                        File.Delete(tempFileName);
                        throw;
                    }
                }
                else
                {
                    // CreateNew throws if the file appeared after the check; that happens before
                    // the try, so no file is deleted in that case, while a failure during writing
                    // deletes the partial file.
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
                scanner.MainForm.HandleException("Could not save basic settings", exception);
            }
        }

        /// <summary>
        /// Clearing the graph does not close the form on success; a failure does, as with the other
        /// graph commands.
        /// </summary>
        private void clearMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // clear entire graph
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

        #endregion

        #region Output

        private void Write(String fileType, FileStream fileStream)
        {
            // The comparison ignores case, so a name ending in .MSG also gets the binary format.
            if (String.Equals(fileType, ".msg", StringComparison.OrdinalIgnoreCase))
            {
                using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                {
                    Write(binaryWriter);
                }
            }
            else if (String.Equals(fileType, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                using (StreamWriter textWriter = new StreamWriter(fileStream))
                {
                    Write(textWriter);
                }
            }
            else
            {
                throw new Exception(String.Format("Unsupported file type '{0}'", fileType));
            }
        }

        /// <summary>
        /// Writes a title line, then either the graph's text output or one indicator per line
        /// indented by five spaces, with CRLF line ends throughout.
        /// </summary>
        private void Write(TextWriter textWriter)
        {
            textWriter.Write("\r\n     Basic Settings\r\n");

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

        private void Write(BinaryWriter binaryWriter)
        {
            // BinaryWriter writes the title as a length-prefixed string, followed by the graph's
            // own binary data.
            binaryWriter.Write("Basic Settings");
            zoneGraph.Write(binaryWriter);
        }

        #endregion
    }
}

/*
 * Drives one control unit through ISO diagnostics and exposes its functions in the main form's
 * shared Control Unit menu. The constructor builds the function items, and the configuration's
 * Functions node decides which of them appear. Execute opens an extended session and reads the
 * unit's capabilities before the base loop starts, and OnIdle keeps the session alive. Each click
 * opens a form. The measurements, actuators and explore forms set a busy flag that blocks every
 * other function until that form's Disposed or Finished event clears it. Dispose closes the forms,
 * ends the session and returns the shared menu item to an empty, hidden state.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using MonoScan.Properties;
using Exception = System.Exception;
using Status = MonoScan.MonoComm.Status;

namespace MonoScan.Scanners.Vag
{
    // Inside the block, so Iso is MonoComm.Vag.Iso and not the namespace MonoScan.Scanners.Iso.
    using Iso = MonoScan.MonoComm.Vag.Iso;

    public class Scanner2000 : Scanner
    {
        private XmlNode controlUnitXmlNode;
        private XmlNode configurationXmlNode;
        private ToolStripMenuItem controlUnitReadDescriptionsMenuItem;
        private ToolStripMenuItem controlUnitClearFaultsMenuItem;
        private ToolStripMenuItem controlUnitReadFaultsMenuItem;
        private ToolStripMenuItem controlUnitReadGroupMeasurementsMenuItem;
        private ToolStripMenuItem controlUnitTestActuatorsMenuItem;
        private ToolStripMenuItem controlUnitExploreMenuItem;
        /// <summary>
        /// Id of the status message pushed when a measurements or actuators form opens. It is
        /// popped by that form's Disposed handler, and both of those clicks require IsIdling, so
        /// one field serves both.
        /// </summary>
        private int statusMessageId;
        /// <summary>
        /// Kept so that Dispose stops a session only if Execute really switched to extended
        /// diagnostics.
        /// </summary>
        private Iso.DiagnosticSessionMode diagnosticSessionMode;
        /// <summary>
        /// Flags reported by the unit, or a fixed fallback set; they decide whether the
        /// measurements and actuators functions are offered.
        /// </summary>
        private Iso.Capabilities capabilities;
        /// <summary>
        /// These three flags are set while a measurements, actuators or explore form is open; while
        /// any of them is true, IsIdling is false and every function is refused.
        /// </summary>
        private bool groupMeasurements;
        private bool actuators;
        private bool exploring;

        /// <summary>
        /// Hooks the shared menu item's open and close events and creates all six function items.
        /// It fills the menu only from a Functions node; without one, the menu shows the caption
        /// "Control Unit" but has no items.
        /// </summary>
        public Scanner2000(MainForm mainForm, XmlNode controlUnitXmlNode, XmlNode configurationXmlNode,
            int idleInterval) : base(mainForm, idleInterval)
        {
            this.controlUnitXmlNode = controlUnitXmlNode;
            this.configurationXmlNode = configurationXmlNode;
            ToolStripMenuItem menuItem = mainForm.ControlUnitMenuItem;
            menuItem.DropDownClosed += new EventHandler(controlUnitMenuItem_DropDownClosed);
            menuItem.DropDownOpening += new EventHandler(controlUnitMenuItem_DropDownOpening);
            controlUnitReadDescriptionsMenuItem = new ToolStripMenuItem();
            controlUnitReadDescriptionsMenuItem.Text = "Read Descriptions   ";
            controlUnitReadDescriptionsMenuItem.Image = Resources.Descriptions;
            controlUnitReadDescriptionsMenuItem.ShortcutKeys = Keys.F1;
            controlUnitReadDescriptionsMenuItem.Click += new EventHandler(controlUnitReadDescriptionsMenuItem_Click);
            controlUnitReadFaultsMenuItem = new ToolStripMenuItem();
            controlUnitReadFaultsMenuItem.Text = "Read Faults   ";
            controlUnitReadFaultsMenuItem.Image = Resources.Faults;
            controlUnitReadFaultsMenuItem.ShortcutKeys = Keys.F2;
            controlUnitReadFaultsMenuItem.Click += new EventHandler(controlUnitReadFaultsMenuItem_Click);
            controlUnitClearFaultsMenuItem = new ToolStripMenuItem();
            controlUnitClearFaultsMenuItem.Text = "Clear Faults...   ";
            controlUnitClearFaultsMenuItem.Image = Resources.Clear;
            controlUnitClearFaultsMenuItem.ShortcutKeys = Keys.F5;
            controlUnitClearFaultsMenuItem.Click += new EventHandler(controlUnitClearFaultsMenuItem_Click);
            controlUnitReadGroupMeasurementsMenuItem = new ToolStripMenuItem();
            controlUnitReadGroupMeasurementsMenuItem.Text = "Measure Groups   ";
            controlUnitReadGroupMeasurementsMenuItem.Image = Resources.Measurements;
            controlUnitReadGroupMeasurementsMenuItem.ShortcutKeys = Keys.F8;
            controlUnitReadGroupMeasurementsMenuItem.Click += new EventHandler(controlUnitReadGroupMeasurementsMenuItem_Click);
            controlUnitTestActuatorsMenuItem = new ToolStripMenuItem();
            controlUnitTestActuatorsMenuItem.Text = "Test Actuators...   ";
            controlUnitTestActuatorsMenuItem.Image = Resources.Actuators;
            controlUnitTestActuatorsMenuItem.ShortcutKeys = Keys.F3;
            controlUnitTestActuatorsMenuItem.Click += new EventHandler(controlUnitTestActuatorsMenuItem_Click);
            // Explore gets no shortcut key, unlike the other five functions.
            controlUnitExploreMenuItem = new ToolStripMenuItem();
            controlUnitExploreMenuItem.Text = "Explore...";
            controlUnitExploreMenuItem.Image = Resources.Explore;
            controlUnitExploreMenuItem.Click += new EventHandler(controlUnitExploreMenuItem_Click);
            XmlNode functionsXmlNode = Configuration.FindXmlNode(configurationXmlNode, "Functions");
            if (functionsXmlNode != null)
            {
                string caption = Configuration.FindXmlNodeAttribute(functionsXmlNode, "Caption");
                if (caption == null) caption = "Control Unit";
                menuItem.Text = caption;
                AddFunctions(menuItem, functionsXmlNode);
            }
            else menuItem.Text = "Control Unit";
            menuItem.Visible = true;
            // Stays the default until Execute succeeds in starting an extended session.
            diagnosticSessionMode = Iso.DiagnosticSessionMode.DefaultSession;
            groupMeasurements = false;
            actuators = false;
            exploring = false;
        }

        /// <summary>
        /// Walks the child nodes in document order. A Function node adds the prebuilt item matching
        /// its Name, a Separator node adds a separator, and an Advanced node recurses into a new
        /// "Advanced" submenu. Any other node is skipped, but an unknown Function name throws and
        /// aborts construction. For example, ReadFaults, Separator, then Advanced containing
        /// Explore gives Read Faults, a separator line and an Advanced submenu holding Explore.
        /// </summary>
        protected void AddFunctions(ToolStripMenuItem parentMenuItem, XmlNode xmlNode)
        {
            XmlNodeList xmlNodeCollection = xmlNode.ChildNodes;
            for (int i = 0; i < xmlNodeCollection.Count; i++)
            {
                XmlNode childXmlNode = xmlNodeCollection[i];
                if (childXmlNode.Name == "Function")
                {
                    string name = Configuration.GetXmlNodeAttribute(childXmlNode, "Name");
                    if (name == "ReadDescriptions") parentMenuItem.DropDownItems.Add(controlUnitReadDescriptionsMenuItem);
                    else if (name == "ReadFaults") parentMenuItem.DropDownItems.Add(controlUnitReadFaultsMenuItem);
                    else if (name == "ClearFaults") parentMenuItem.DropDownItems.Add(controlUnitClearFaultsMenuItem);
                    else if (name == "MeasureGroups") parentMenuItem.DropDownItems.Add(controlUnitReadGroupMeasurementsMenuItem);
                    else if (name == "TestActuators") parentMenuItem.DropDownItems.Add(controlUnitTestActuatorsMenuItem);
                    else if (name == "Explore") parentMenuItem.DropDownItems.Add(controlUnitExploreMenuItem);
                    else throw new Exception(string.Format("Function name is invalid : '{0}'", name));
                }
                else if (childXmlNode.Name == "Separator")
                {
                    ToolStripSeparator separator = new ToolStripSeparator();
                    parentMenuItem.DropDownItems.Add(separator);
                }
                else if (childXmlNode.Name == "Advanced")
                {
                    ToolStripMenuItem advancedMenuItem = new ToolStripMenuItem();
                    advancedMenuItem.Text = "Advanced";
                    // Advanced nodes may nest, and each level adds another Advanced submenu.
                    AddFunctions(advancedMenuItem, childXmlNode);
                    parentMenuItem.DropDownItems.Add(advancedMenuItem);
                }
            }
        }

        /// <summary>
        /// A start status below Status.Error throws. Any other non-success status is tolerated and
        /// leaves the session at its default. For capabilities, success stores what was read, a
        /// status at or above Error falls back to a fixed set, and anything else throws.
        /// </summary>
        public override void Execute()
        {
            Status status = Iso.StartDiagnosticSession(Iso.DiagnosticSessionMode.ExtendedDiagnostics);
            if (status == Status.Success) diagnosticSessionMode = Iso.DiagnosticSessionMode.ExtendedDiagnostics;
            else if (status < Status.Error) throw new MonoComm.Exception(status);
            Iso.Capabilities newCapabilities;
            status = Iso.ReadCapabilities(out newCapabilities);
            if (status == Status.Success) capabilities = newCapabilities;
            else if (status >= Status.Error) // ignore error
                capabilities = Iso.Capabilities.Syncro | Iso.Capabilities.ClearAll | Iso.Capabilities.GroupMeasurements
                    | Iso.Capabilities.ActuatorTest | Iso.Capabilities.ReadSingle | Iso.Capabilities.ClearSingle;
            else throw new MonoComm.Exception(status);
            base.Execute();
        }

        /// <summary>
        /// Sends TesterPresent before the base idle work. Only a non-success status below Error
        /// throws, which also skips base.OnIdle. Failures go to HandleException instead of escaping
        /// the idle path.
        /// </summary>
        protected override void OnIdle()
        {
            try
            {
                Status status = Iso.TesterPresent();
                if (status != Status.Success && status < Status.Error) throw new MonoComm.Exception(status);
                base.OnIdle();
            }
            catch (Exception x)
            {
                mainForm.HandleException("Could not keep idling", x);
            }
        }

        /// <summary>
        /// Each cleanup step has its own empty catch, so a failure in one step does not skip the
        /// later steps or base.Dispose. The order is forms first, then the session, then the menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    CloseAllForms();
                }
                catch
                {
                }
                try
                {
                    if (diagnosticSessionMode != Iso.DiagnosticSessionMode.DefaultSession)
                        Iso.StopDiagnosticSession();
                }
                catch
                {
                }
                try
                {
                    ToolStripMenuItem menuItem = mainForm.ControlUnitMenuItem;
                    menuItem.Visible = false;
                    // Clearing the items and removing both handlers leaves the shared main menu
                    // item ready for the next scanner, which adds its own.
                    // Mono keeps a removed item's shortcut working (its handler would run on this disposed
                    // scanner), so the shortcuts are cleared first.
                    foreach (ToolStripItem item in menuItem.DropDownItems)
                        if (item is ToolStripMenuItem)
                            ((ToolStripMenuItem)item).ShortcutKeys = Keys.None;
                    menuItem.DropDownItems.Clear();
                    // Removing with a new delegate instance works because delegates compare equal
                    // by target and method.
                    menuItem.DropDownClosed -= new EventHandler(controlUnitMenuItem_DropDownClosed);
                    menuItem.DropDownOpening -= new EventHandler(controlUnitMenuItem_DropDownOpening);
                }
                catch
                {
                }
            }
            base.Dispose(disposing);
        }

        private bool IsGroupMeasurementsSupported()
        {
            // True when the GroupMeasurements bit overlaps the stored flags.
            return (capabilities & Iso.Capabilities.GroupMeasurements) != Iso.Capabilities.None;
        }

        private bool IsTestActuatorsSupported()
        {
            return (capabilities & Iso.Capabilities.ActuatorTest) != Iso.Capabilities.None;
        }

        private bool IsIdling()
        {
            // True only when no measurements, actuators or explore form is marked open; every
            // click handler checks it, and so does the drop-down's enabling.
            return !groupMeasurements && !actuators && !exploring;
        }

        private void controlUnitMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            // The flags are read each time the menu opens, so the greyed items match the current
            // busy state and capabilities.
            bool idling = IsIdling();
            controlUnitReadDescriptionsMenuItem.Enabled = idling;
            controlUnitReadFaultsMenuItem.Enabled = idling;
            controlUnitClearFaultsMenuItem.Enabled = idling;
            controlUnitReadGroupMeasurementsMenuItem.Enabled = IsGroupMeasurementsSupported() && idling;
            controlUnitTestActuatorsMenuItem.Enabled = IsTestActuatorsSupported() && idling;
            controlUnitExploreMenuItem.Enabled = idling;
        }

        private void controlUnitMenuItem_DropDownClosed(object sender, EventArgs e)
        {
            // Re-enables every item once the menu closes. The click handlers recheck IsIdling and
            // capabilities themselves, so a shortcut pressed while a form is busy does nothing.
            controlUnitReadDescriptionsMenuItem.Enabled = true;
            controlUnitReadFaultsMenuItem.Enabled = true;
            controlUnitClearFaultsMenuItem.Enabled = true;
            controlUnitReadGroupMeasurementsMenuItem.Enabled = true;
            controlUnitTestActuatorsMenuItem.Enabled = true;
            controlUnitExploreMenuItem.Enabled = true;
        }

        /// <summary>
        /// Runs the form's Execute while a status message is shown, then hands the form to AddForm.
        /// If either throws, the form is disposed and the error reaches HandleException. The
        /// message is popped in finally, so it shows only during the read.
        /// </summary>
        private void controlUnitReadDescriptionsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling())
                {
                    Application.Update();
                    // This id is a local; the statusMessageId field is used only by the forms
                    // whose message outlives the click.
                    int statusMessageId = mainForm.PushStatusMessage("Reading descriptions");
                    try
                    {
                        // create ECU descriptions form without a configuration XML node
                        DescriptionsForm form = new DescriptionsForm(this, null);
                        try
                        {
                            form.Execute();
                            AddForm(form);
                        }
                        catch
                        {
                            form.Dispose();
                            throw;
                        }
                    }
                    finally
                    {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception x)
            {
                mainForm.HandleException("Could not read descriptions", x);
            }
        }

        /// <summary>
        /// Follows the descriptions pattern but passes the Faults node, which is null when the
        /// configuration has none. It also fixes the form height at 200 before Execute.
        /// </summary>
        private void controlUnitReadFaultsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling())
                {
                    Application.Update();
                    int statusMessageId = mainForm.PushStatusMessage("Reading faults");
                    try
                    {
                        // get Faults Parameters
                        XmlNode xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Faults");
                        // create ECU faults form with the Faults Parameters XML node
                        FaultsForm form = new FaultsForm(this, xmlNode);
                        try
                        {
                            form.Height = 200;
                            form.Execute();
                            AddForm(form);
                        }
                        catch
                        {
                            form.Dispose();
                            throw;
                        }
                    }
                    finally
                    {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception x)
            {
                mainForm.HandleException("Could not read faults", x);
            }
        }

        /// <summary>
        /// Asks for confirmation first, and Cancel returns before any status message is pushed. The
        /// clear covers all DTC groups, and any non-success status throws here, unlike the
        /// tolerated statuses in Execute and OnIdle.
        /// </summary>
        private void controlUnitClearFaultsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling())
                {
                    Application.Update();
                    string text = "Control unit fault memory will be cleared";
                    DialogResult dialogResult = mainForm.ShowDialogBox(mainForm, text, MessageFormButtons.OkCancel,
                        MessageFormIcon.Exclamation, ShowDialogOptions.Throw);
                    if (dialogResult == DialogResult.Cancel) return;
                    int statusMessageId = mainForm.PushStatusMessage("Clearing faults");
                    try
                    {
                        Status status = Iso.ClearDiagnosticInformationExtended(Iso.DtcGroupCode.AllGroups);
                        if (status != Status.Success) throw new MonoComm.Exception(status);
                    }
                    finally
                    {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception x)
            {
                mainForm.HandleException("Could not clear faults", x);
            }
        }

        /// <summary>
        /// Unlike descriptions and faults, the status message stays up for the life of the form. It
        /// is popped in the catch only when opening fails, and otherwise by
        /// measurementsForm_Disposed.
        /// </summary>
        private void controlUnitReadGroupMeasurementsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsGroupMeasurementsSupported() && IsIdling())
                {
                    Application.Update();
                    statusMessageId = mainForm.PushStatusMessage("Measurements");
                    try
                    {
                        // get Measurements Parameters
                        XmlNode xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Measurements");
                        // create ECU measurements form with the Measurements Parameters XML node
                        MeasurementsForm form = new MeasurementsForm(Measurements.Groups, this, xmlNode);
                        try
                        {
                            form.Execute();
                            AddForm(form, 75, 75, FormWindowState.Maximized);
                            // The Disposed handler and the busy flag are attached only after
                            // AddForm succeeds. A failed open therefore disposes the form without
                            // running the handler, so the message is popped once, by the catch
                            // below.
                            form.Disposed += new EventHandler(measurementsForm_Disposed);
                            groupMeasurements = true;
                        }
                        catch
                        {
                            form.Dispose();
                            throw;
                        }
                    }
                    catch
                    {
                        mainForm.PopStatusMessage(statusMessageId);
                        throw;
                    }
                }
            }
            catch (Exception x)
            {
                mainForm.HandleException("Could not start measurements", x);
            }
        }

        private void measurementsForm_Disposed(object sender, EventArgs e)
        {
            // close float message
            mainForm.PopStatusMessage(statusMessageId);
            // Pops the message pushed when the form opened and clears the flag so that other
            // functions are allowed again.
            groupMeasurements = false;
        }

        /// <summary>
        /// Same life cycle as measurements, preceded by an OK/Cancel warning; Cancel returns before
        /// the message is pushed.
        /// </summary>
        private void controlUnitTestActuatorsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsTestActuatorsSupported() && IsIdling())
                {
                    Application.Update();
                    string text = "Actuators test will be started. Make sure the engine is stopped";
                    DialogResult dialogResult = mainForm.ShowDialogBox(mainForm, text, MessageFormButtons.OkCancel,
                        MessageFormIcon.Exclamation, ShowDialogOptions.Throw);
                    if (dialogResult == DialogResult.Cancel) return;
                    statusMessageId = mainForm.PushStatusMessage("Actuators");
                    try
                    {
                        // get Actuators
                        XmlNode xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Actuators");
                        // create ECU actuators form with the Actuators XML node
                        ActuatorsForm form = new ActuatorsForm(this, xmlNode);
                        try
                        {
                            form.Execute();
                            AddForm(form, 75, 75, FormWindowState.Maximized);
                            form.Disposed += new EventHandler(actuatorsForm_Disposed);
                            actuators = true;
                        }
                        catch
                        {
                            form.Dispose();
                            throw;
                        }
                    }
                    catch
                    {
                        mainForm.PopStatusMessage(statusMessageId);
                        throw;
                    }
                }
            }
            catch (Exception x)
            {
                mainForm.HandleException("Could not start actuators test", x);
            }
        }

        private void actuatorsForm_Disposed(object sender, EventArgs e)
        {
            // close float message
            mainForm.PopStatusMessage(statusMessageId);
            // Pops the actuators message and makes the scanner idle again.
            actuators = false;
        }

        /// <summary>
        /// Pushes no status message and passes the control unit node rather than the configuration
        /// node. The busy flag is cleared by the form's Finished event rather than by Disposed.
        /// </summary>
        private void controlUnitExploreMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling())
                {
                    Application.Update();
                    ExploreForm form = new ExploreForm(this, controlUnitXmlNode);
                    try
                    {
                        form.Execute();
                        AddForm(form, 75, 75, FormWindowState.Maximized);
                        form.Finished += new EventHandler(exploreForm_Finished);
                        exploring = true;
                    }
                    catch
                    {
                        form.Dispose();
                        throw;
                    }
                }
            }
            catch (Exception x)
            {
                mainForm.HandleException("Could not explore", x);
            }
        }

        private void exploreForm_Finished(object sender, EventArgs e)
        {
            // Lets the other functions run again once exploring ends.
            exploring = false;
        }
    }
}

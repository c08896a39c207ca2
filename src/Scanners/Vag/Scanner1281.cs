/*
 * Adds a VAG control-unit menu to the main form and runs that menu's diagnostic functions. The
 * constructor builds one menu item per function, wires its click handler and subscribes to the
 * shared menu's open and close events. It then adds the items listed in the configuration's
 * "Functions" node, in the order the configuration gives. Each click handler either runs a short
 * MonoComm.Vag call wrapped in a pushed and popped status message, or opens a long-lived form and
 * sets a flag or counter. IsIdling reads those flags and counters to block a second function while
 * one runs. Dispose reverses the setup so the shared menu can be built again.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using MonoScan.Properties;

namespace MonoScan.Scanners.Vag {
    /// <summary>
    /// Scanner for one control unit whose menu content comes from XML configuration. Long-running
    /// functions record their state in the fields below, and the Disposed or Finished handlers
    /// clear that state again.
    /// </summary>
    public class Scanner1281 : Scanner {
        /// <summary>
        /// Passed unchanged to ExploreForm; no other function reads it.
        /// </summary>
        private XmlNode controlUnitXmlNode;
        /// <summary>
        /// Source of the "Functions" menu layout and of the "Descriptions", "Faults",
        /// "Measurements", "Actuators" and "Adaptions" nodes handed to the forms.
        /// </summary>
        private XmlNode configurationXmlNode;

        /// <summary>
        /// One shared instance per function. AddFunctions inserts these instances into the menu
        /// instead of copies, so enabling or renaming an item here changes what the menu shows.
        /// </summary>
        private ToolStripMenuItem controlUnitReadDescriptionsMenuItem;
        private ToolStripMenuItem controlUnitReadFaultsMenuItem;
        private ToolStripMenuItem controlUnitClearFaultsMenuItem;
        private ToolStripMenuItem controlUnitReadGroupMeasurementsMenuItem;
        private ToolStripMenuItem controlUnitReadZoneMeasurementsMenuItem;
        private ToolStripMenuItem controlUnitTestActuatorsMenuItem;
        private ToolStripMenuItem controlUnitRecodeMenuItem;
        private ToolStripMenuItem controlUnitReadAdaptionsMenuItem;
        private ToolStripMenuItem controlUnitClearAdaptionsMenuItem;
        private ToolStripMenuItem controlUnitLoginMenuItem;
        private ToolStripMenuItem controlUnitExploreMenuItem;
        private ToolStripMenuItem controlUnitReadRamMenuItem;
        private ToolStripMenuItem controlUnitReadEpromMenuItem;
        private ToolStripMenuItem controlUnitReadEepromMenuItem;

        /// <summary>
        /// Status message id for whichever long-lived function is running: group or zone
        /// measurements, actuators test or adaptions. Only one of these can hold it at a time
        /// because IsIdling must be true to start any of them. The short functions shadow it with a
        /// local variable.
        /// </summary>
        private int statusMessageId;
        /// <summary>
        /// True from a successful group-measurements start until that form is disposed.
        /// </summary>
        private bool groupMeasurements;
        /// <summary>
        /// Number of zone-measurement forms open. Unlike the other functions, zones can be opened
        /// again while this is above zero.
        /// </summary>
        private int zoneMeasurementsCount;
        /// <summary>
        /// Non-null while an actuators test is in progress; the test menu item then reads "Next
        /// Actuator".
        /// </summary>
        private ActuatorsTest actuatorsTest;
        private bool adaptions;
        /// <summary>
        /// Set when an explore form starts and cleared by its Finished event, not by Disposed.
        /// </summary>
        private bool exploring;
        private bool ramData;
        private bool epromData;
        private bool eepromData;


        /// <summary>
        /// Stores the XML nodes, builds every function item, fills the shared control-unit menu
        /// from configuration and shows it. An unknown function name makes AddFunctions throw, so
        /// the exception leaves this constructor after the menu events have already been
        /// subscribed.
        /// </summary>
        public Scanner1281(MainForm mainForm, XmlNode controlUnitXmlNode,
            XmlNode configurationXmlNode, int idleInterval)
            : base(mainForm, idleInterval) {

            // Store attributes

            this.controlUnitXmlNode = controlUnitXmlNode;
            this.configurationXmlNode = configurationXmlNode;

            // Setup the control unit menu

            ToolStripMenuItem controlUnitMenuItem = mainForm.ControlUnitMenuItem;
            // These handlers are removed again in Dispose. Without that, a later scanner using the
            // same menu would also run this instance's handlers.
            controlUnitMenuItem.DropDownOpening +=
                new EventHandler(controlUnitMenuItem_DropDownOpening);
            controlUnitMenuItem.DropDownClosed +=
                new EventHandler(controlUnitMenuItem_DropDownClosed);

            // Item text carries trailing spaces, presumably to leave room beside the shortcut
            // text. The actuators item's text is swapped between "Test Actuators..." and "Next
            // Actuator" while a test runs.
            controlUnitReadDescriptionsMenuItem = new ToolStripMenuItem();
            controlUnitReadDescriptionsMenuItem.Text = "Read Descriptions   ";
            controlUnitReadDescriptionsMenuItem.Image = Resources.Descriptions;
            controlUnitReadDescriptionsMenuItem.ShortcutKeys = Keys.F1;
            controlUnitReadDescriptionsMenuItem.Click +=
            new EventHandler(controlUnitReadDescriptionsMenuItem_Click);

            controlUnitReadFaultsMenuItem = new ToolStripMenuItem();
            controlUnitReadFaultsMenuItem.Text = "Read Faults   ";
            controlUnitReadFaultsMenuItem.Image = Resources.Faults;
            controlUnitReadFaultsMenuItem.ShortcutKeys = Keys.F2;
            controlUnitReadFaultsMenuItem.Click +=
                new EventHandler(controlUnitReadFaultsMenuItem_Click);

            controlUnitClearFaultsMenuItem = new ToolStripMenuItem();
            controlUnitClearFaultsMenuItem.Text = "Clear Faults...   ";
            controlUnitClearFaultsMenuItem.Image = Resources.Clear;
            controlUnitClearFaultsMenuItem.ShortcutKeys = Keys.F5;
            controlUnitClearFaultsMenuItem.Click +=
                new EventHandler(controlUnitClearFaultsMenuItem_Click);

            controlUnitReadGroupMeasurementsMenuItem = new ToolStripMenuItem();
            controlUnitReadGroupMeasurementsMenuItem.Text = "Measure Groups   ";
            controlUnitReadGroupMeasurementsMenuItem.Image = Resources.Measurements;
            controlUnitReadGroupMeasurementsMenuItem.ShortcutKeys = Keys.F8;
            controlUnitReadGroupMeasurementsMenuItem.Click +=
                new EventHandler(controlUnitReadGroupMeasurementsMenuItem_Click);

            controlUnitReadZoneMeasurementsMenuItem = new ToolStripMenuItem();
            controlUnitReadZoneMeasurementsMenuItem.Text = "Measure Zones   ";
            controlUnitReadZoneMeasurementsMenuItem.Image = Resources.Measurement;
            controlUnitReadZoneMeasurementsMenuItem.ShortcutKeys = Keys.F9;
            controlUnitReadZoneMeasurementsMenuItem.Click +=
                new EventHandler(controlUnitReadZoneMeasurementsMenuItem_Click);

            controlUnitTestActuatorsMenuItem = new ToolStripMenuItem();
            controlUnitTestActuatorsMenuItem.Text = "Test Actuators...   ";
            controlUnitTestActuatorsMenuItem.Image = Resources.Actuators;
            controlUnitTestActuatorsMenuItem.ShortcutKeys = Keys.F3;
            controlUnitTestActuatorsMenuItem.Click +=
                new EventHandler(controlUnitTestActuatorsMenuItem_Click);

            controlUnitReadAdaptionsMenuItem = new ToolStripMenuItem();
            controlUnitReadAdaptionsMenuItem.Text = "Read Adaptions   ";
            controlUnitReadAdaptionsMenuItem.Image = Resources.Adaptions;
            controlUnitReadAdaptionsMenuItem.ShortcutKeys = Keys.F10;
            controlUnitReadAdaptionsMenuItem.Click +=
                new EventHandler(controlUnitReadAdaptionsMenuItem_Click);

            controlUnitClearAdaptionsMenuItem = new ToolStripMenuItem();
            controlUnitClearAdaptionsMenuItem.Text = "Clear Adaptions...";
            controlUnitClearAdaptionsMenuItem.Image = Resources.Clear;
            controlUnitClearAdaptionsMenuItem.Click +=
                new EventHandler(controlUnitClearAdaptionsMenuItem_Click);

            controlUnitRecodeMenuItem = new ToolStripMenuItem();
            controlUnitRecodeMenuItem.Text = "Recode...   ";
            controlUnitRecodeMenuItem.Image = Resources.Recode;
            controlUnitRecodeMenuItem.ShortcutKeys = Keys.F7;
            controlUnitRecodeMenuItem.Click +=
                new EventHandler(controlUnitRecodeMenuItem_Click);

            controlUnitLoginMenuItem = new ToolStripMenuItem();
            controlUnitLoginMenuItem.Text = "Login...   ";
            controlUnitLoginMenuItem.Image = Resources.Login;
            controlUnitLoginMenuItem.ShortcutKeys = Keys.F11;
            controlUnitLoginMenuItem.Click +=
                new EventHandler(controlUnitLoginMenuItem_Click);

            controlUnitExploreMenuItem = new ToolStripMenuItem();
            controlUnitExploreMenuItem.Text = "Explore...";
            controlUnitExploreMenuItem.Image = Resources.Explore;
            controlUnitExploreMenuItem.Click +=
                new EventHandler(controlUnitExploreMenuItem_Click);

            controlUnitReadRamMenuItem = new ToolStripMenuItem();
            controlUnitReadRamMenuItem.Text = "Read RAM...";
            controlUnitReadRamMenuItem.Image = Resources.Data;
            controlUnitReadRamMenuItem.Click +=
                new EventHandler(controlUnitReadRamMenuItem_Click);

            controlUnitReadEpromMenuItem = new ToolStripMenuItem();
            controlUnitReadEpromMenuItem.Text = "Read EPROM...";
            controlUnitReadEpromMenuItem.Image = Resources.Data;
            controlUnitReadEpromMenuItem.Click +=
                new EventHandler(controlUnitReadEpromMenuItem_Click);

            controlUnitReadEepromMenuItem = new ToolStripMenuItem();
            controlUnitReadEepromMenuItem.Text = "Read EEPROM...";
            controlUnitReadEepromMenuItem.Image = Resources.Data;
            controlUnitReadEepromMenuItem.Click +=
                new EventHandler(controlUnitReadEepromMenuItem_Click);

            // Without a "Functions" node no items are added, so the menu is shown with the default
            // caption and no entries.
            XmlNode functionsXmlNode = Configuration.FindXmlNode(
                configurationXmlNode, "Functions");
            if (functionsXmlNode != null) {
                // Set caption

                string caption = Configuration.FindXmlNodeAttribute(
                    functionsXmlNode, "Caption");
                // A missing Caption attribute falls back to the same default as a missing
                // Functions node.
                if (caption == null) {
                    caption = "Control Unit";
                }
                controlUnitMenuItem.Text = caption;

                // Add functions

                AddFunctions(controlUnitMenuItem, functionsXmlNode);
            }
            else {
                controlUnitMenuItem.Text = "Control Unit";
            }

            // Shown only after all items are added, so a constructor that throws in AddFunctions
            // leaves the menu hidden.
            controlUnitMenuItem.Visible = true;

            // Initialize function variables

            this.groupMeasurements = false;
            // No function is running after construction, so IsIdling starts out true.
            this.zoneMeasurementsCount = 0;
            this.actuatorsTest = null;
            this.adaptions = false;
            this.exploring = false;
            this.ramData = false;
            this.epromData = false;
            this.eepromData = false;
        }

        /// <summary>
        /// Walks the child nodes of xmlNode in document order and appends the matching item for
        /// each one to parentMenuItem. "Function" elements select one of the prebuilt items by
        /// their Name attribute. "Separator" and "FunctionSeparator" both add a separator.
        /// "Advanced" recurses into a new "Advanced" submenu, so nesting follows the XML. Any other
        /// node name, including comment or text nodes, is skipped.
        /// </summary>
        protected void AddFunctions(ToolStripMenuItem parentMenuItem,
            XmlNode xmlNode) {

            XmlNodeList list = xmlNode.ChildNodes;
            for (int index = 0; index < list.Count; index++) {
                XmlNode childXmlElement = list[index];
                // Name is read with GetXmlNodeAttribute, not the Find variant used for Caption, so
                // this attribute is treated as required here.
                if (childXmlElement.Name == "Function") {
                    string functionName = Configuration.GetXmlNodeAttribute(
                        childXmlElement, "Name");

                    if (functionName == "ReadDescriptions") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitReadDescriptionsMenuItem);
                    }
                    else if (functionName == "ReadFaults") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitReadFaultsMenuItem);
                    }
                    else if (functionName == "ClearFaults") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitClearFaultsMenuItem);
                    }
                    else if (functionName == "MeasureGroups") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitReadGroupMeasurementsMenuItem);
                    }
                    else if (functionName == "MeasureZones") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitReadZoneMeasurementsMenuItem);
                    }
                    else if (functionName == "TestActuators") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitTestActuatorsMenuItem);
                    }
                    else if (functionName == "ReadAdaptions") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitReadAdaptionsMenuItem);
                    }
                    else if (functionName == "ClearAdaptions") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitClearAdaptionsMenuItem);
                    }
                    else if (functionName == "Recode") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitRecodeMenuItem);
                    }
                    else if (functionName == "Login") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitLoginMenuItem);
                    }
                    else if (functionName == "Explore") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitExploreMenuItem);
                    }
                    else if (functionName == "ReadRam") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitReadRamMenuItem);
                    }
                    else if (functionName == "ReadEprom") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitReadEpromMenuItem);
                    }
                    else if (functionName == "ReadEeprom") {
                        parentMenuItem.DropDownItems.Add(
                            controlUnitReadEepromMenuItem);
                    }
                    else {
                        // An unrecognised name aborts the whole menu build. Items already added
                        // stay in the parent's drop-down.
                        throw new Exception(String.Format(
                            "Function name is invalid : '{0}'", functionName));
                    }
                }
                else if (childXmlElement.Name == "Separator" ||
                    childXmlElement.Name == "FunctionSeparator") {

                    // A new separator is created for each element, because a ToolStripItem can sit
                    // in only one place in a menu.
                    ToolStripSeparator separator = new ToolStripSeparator();
                    parentMenuItem.DropDownItems.Add(separator);
                }
                else if (childXmlElement.Name == "Advanced") {
                    // The submenu is filled before it is attached. An "Advanced" element with no
                    // children still produces an empty "Advanced" entry.
                    ToolStripMenuItem advancedFunctionsMenuItem =
                        new ToolStripMenuItem();
                    advancedFunctionsMenuItem.Text = "Advanced";

                    // Recursion lets an "Advanced" element contain its own "Advanced" element,
                    // nested to any depth.
                    AddFunctions(advancedFunctionsMenuItem, childXmlElement);

                    parentMenuItem.DropDownItems.Add(advancedFunctionsMenuItem);
                }
            }
        }

        /// <summary>
        /// Periodic keep-alive with the control unit. Both Success and NoResponse count as normal.
        /// Any other status becomes a MonoComm.Exception, which skips base.OnIdle and goes to the
        /// main form's handler instead of leaving the idle callback.
        /// </summary>
        protected override void OnIdle() {
            try {
                MonoComm.Status status = MonoComm.Vag.Idle();

                switch (status) {
                    case MonoComm.Status.Success:
                    case MonoComm.Status.NoResponse:
                        // Alright
                        break;

                    default:
                        // Converting the status to an exception routes it through the same catch
                        // and message as any other idle failure.
                        throw new MonoComm.Exception(status);
                }

                // Call base class idle

                base.OnIdle();
            }
            catch (Exception exception) {
                // Reported with the main form's handler rather than rethrown, so a failed idle
                // tick does not escape into the caller's idle loop.
                mainForm.HandleException("Could not keep idling", exception);
            }
        }

        /// <summary>
        /// Managed cleanup runs in a fixed order: stop the actuators test, close every form, then
        /// hide and empty the shared menu. Each step has its own empty catch, so a failure in one
        /// step still lets the later steps and base.Dispose run.
        /// </summary>
        protected override void Dispose(bool disposing) {

            if (disposing) {
                // Actuators test

                if (actuatorsTest != null) {
                    // The test is disposed and set to null before the UI is touched. If the menu
                    // or status update throws, the test is still released.
                    actuatorsTest.Dispose();
                    actuatorsTest = null;

                    // Restores the item text and pops the status message that the running test
                    // held.
                    try {
                        controlUnitTestActuatorsMenuItem.Text = "Test Actuators...";
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                    catch {}
                }

                // Close all forms

                try {
                    // Closing the forms can raise their Disposed handlers, which pop status
                    // messages and reset flags such as groupMeasurements and
                    // zoneMeasurementsCount.
                    CloseAllForms();
                }
                catch {}

                // Hide and cleanup the control unit menu

                try {
                    // The menu belongs to the main form and outlives this scanner, so it is hidden
                    // and emptied instead of disposed.
                    ToolStripMenuItem controlUnitMenuItem =
                        mainForm.ControlUnitMenuItem;

                    controlUnitMenuItem.Visible = false;
                    // The items are cleared and the handlers removed, so a later scanner can
                    // rebuild the same shared menu without getting old entries or duplicate
                    // events.
                    // Mono keeps a removed item's shortcut working (its handler would run on this disposed
                    // scanner), so the shortcuts are cleared first.
                    foreach (ToolStripItem item in controlUnitMenuItem.DropDownItems)
                        if (item is ToolStripMenuItem)
                            ((ToolStripMenuItem)item).ShortcutKeys = Keys.None;
                    controlUnitMenuItem.DropDownItems.Clear();
                    controlUnitMenuItem.DropDownClosed -=
                        new EventHandler(controlUnitMenuItem_DropDownClosed);
                    controlUnitMenuItem.DropDownOpening -=
                        new EventHandler(controlUnitMenuItem_DropDownOpening);
                }
                catch {}
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// True only when no long-lived function is active: no group measurements, zero zone forms,
        /// no actuators test, no adaptions, explore, RAM, EPROM or EEPROM form. The click handlers
        /// and the drop-down opening both use it as the gate for starting a function.
        /// </summary>
        private bool IsIdling() {
            return (!groupMeasurements && (zoneMeasurementsCount == 0) &&
                (actuatorsTest == null) && !adaptions && !exploring && !ramData &&
                !epromData && !eepromData);
        }

        /// <summary>
        /// Enables items for display only. Zone measurements stay enabled while zone forms exist so
        /// more can be opened. The actuators item stays enabled during a test because its click
        /// then means "Next Actuator".
        /// </summary>
        private void controlUnitMenuItem_DropDownOpening(Object sender, EventArgs e) {
            bool isIdling = IsIdling();

            controlUnitReadDescriptionsMenuItem.Enabled = isIdling;
            controlUnitReadFaultsMenuItem.Enabled = isIdling;
            controlUnitClearFaultsMenuItem.Enabled = isIdling;
            controlUnitReadGroupMeasurementsMenuItem.Enabled = isIdling;
            // Example: with one zone form open, isIdling is false but the count is 1, so this item
            // is enabled and every other item except the actuators item is disabled.
            controlUnitReadZoneMeasurementsMenuItem.Enabled = isIdling ||
                (zoneMeasurementsCount > 0);
            controlUnitTestActuatorsMenuItem.Enabled =
                isIdling || (actuatorsTest != null);
            controlUnitRecodeMenuItem.Enabled = isIdling;
            controlUnitReadAdaptionsMenuItem.Enabled = isIdling;
            controlUnitClearAdaptionsMenuItem.Enabled = isIdling;
            controlUnitLoginMenuItem.Enabled = isIdling;
            controlUnitExploreMenuItem.Enabled = isIdling;
            controlUnitReadRamMenuItem.Enabled = isIdling;
            controlUnitReadEpromMenuItem.Enabled = isIdling;
            controlUnitReadEepromMenuItem.Enabled = isIdling;
        }

        /// <summary>
        /// Re-enables every item once the drop-down closes, so shortcut keys keep reaching the
        /// click handlers. The busy check therefore cannot rely on the Enabled state, and each
        /// handler calls IsIdling again itself.
        /// </summary>
        private void controlUnitMenuItem_DropDownClosed(Object sender, EventArgs e) {
            controlUnitReadDescriptionsMenuItem.Enabled = true;
            controlUnitReadFaultsMenuItem.Enabled = true;
            controlUnitClearFaultsMenuItem.Enabled = true;
            controlUnitReadGroupMeasurementsMenuItem.Enabled = true;
            controlUnitReadZoneMeasurementsMenuItem.Enabled = true;
            controlUnitTestActuatorsMenuItem.Enabled = true;
            controlUnitRecodeMenuItem.Enabled = true;
            controlUnitReadAdaptionsMenuItem.Enabled = true;
            controlUnitClearAdaptionsMenuItem.Enabled = true;
            controlUnitLoginMenuItem.Enabled = true;
            controlUnitExploreMenuItem.Enabled = true;
            controlUnitReadRamMenuItem.Enabled = true;
            controlUnitReadEpromMenuItem.Enabled = true;
            controlUnitReadEepromMenuItem.Enabled = true;
        }

        /// <summary>
        /// Opens a descriptions form from the "Descriptions" configuration node. The status message
        /// is local and is popped by the finally as soon as the form has started or failed.
        /// </summary>
        private void controlUnitReadDescriptionsMenuItem_Click(Object sender,
            EventArgs e) {

            try {
                if (IsIdling()) {
                    Application.Update();

                    // A local statusMessageId that hides the field, so a short function never
                    // overwrites the id a long-lived function holds.
                    int statusMessageId = mainForm.PushStatusMessage("Reading descriptions");
                    try {
                        XmlNode descriptionsXmlNode = Configuration.FindXmlNode(configurationXmlNode,
                            "Descriptions");

                        // The form is disposed and the exception rethrown if Execute or AddForm
                        // fails, so a half-started form is never left open. The outer catch
                        // reports the failure.
                        DescriptionsForm descriptionsForm = new DescriptionsForm(this, descriptionsXmlNode);
                        try {
                            descriptionsForm.Execute();
                            // Registered only after Execute succeeds, so CloseAllForms in Dispose
                            // tracks only started forms.
                            AddForm(descriptionsForm);
                        }
                        catch {
                            descriptionsForm.Dispose();
                            throw;
                        }
                    }
                    finally {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not read descriptions", exception);
            }
        }

        /// <summary>
        /// Same pattern as reading descriptions, using the "Faults" node and a FaultsForm.
        /// </summary>
        private void controlUnitReadFaultsMenuItem_Click(Object sender,
            EventArgs e) {

            try {
                if (IsIdling()) {
                    Application.Update();

                    int statusMessageId = mainForm.PushStatusMessage("Reading faults");
                    try {
                        XmlNode faultsXmlNode = Configuration.FindXmlNode(configurationXmlNode,
                            "Faults");

                        FaultsForm faultsForm = new FaultsForm(this, faultsXmlNode);
                        try {
                            faultsForm.Execute();
                            AddForm(faultsForm);
                        }
                        catch {
                            faultsForm.Dispose();
                            throw;
                        }
                    }
                    finally {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not read faults", exception);
            }
        }

        /// <summary>
        /// Asks for confirmation, then sends ClearFaults. Any status other than Success becomes an
        /// exception, reported as "Could not clear faults".
        /// </summary>
        private void controlUnitClearFaultsMenuItem_Click(Object sender,
            EventArgs e) {

            try {
                if (IsIdling()) {
                    Application.Update();

                    string message = "Control unit fault memory will be cleared";

                    // ShowDialogOptions.Throw lets an error while the dialog is shown go to this
                    // handler's catch.
                    DialogResult dialogResult = mainForm.ShowDialogBox(mainForm,
                        message, MessageFormButtons.OkCancel,
                        MessageFormIcon.Exclamation, ShowDialogOptions.Throw);

                    // Cancel returns before the status message is pushed, so there is nothing to
                    // pop.
                    if (dialogResult == DialogResult.Cancel) {
                        return;
                    }

                    int statusMessageId = mainForm.PushStatusMessage("Clearing faults");
                    try {
                        MonoComm.Status status = MonoComm.Vag.ClearFaults();

                        if (status != MonoComm.Status.Success) {
                            throw new MonoComm.Exception(status);
                        }
                    }
                    finally {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not clear faults", exception);
            }
        }

        /// <summary>
        /// Starts a maximized group-measurements form. The field statusMessageId is used because
        /// the message outlives this handler.
        /// </summary>
        private void controlUnitReadGroupMeasurementsMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling()) {
                    Application.Update();

                    // The message stays up while the form lives. It is popped in
                    // groupMeasurementsForm_Disposed, or in the catch below if the form never starts.
                    statusMessageId = mainForm.PushStatusMessage("Measurements");
                    try {
                        XmlNode measurementsXmlNode = Configuration.FindXmlNode(configurationXmlNode,
                             "Measurements");

                        // Group and zone measurements use the same form class and the same
                        // "Measurements" node, and differ only in the Measurements kind and window
                        // layout.
                        MeasurementsForm measurementsForm = new MeasurementsForm(
                             Measurements.Groups, this, measurementsXmlNode);
                        try {
                            measurementsForm.Execute();
                            AddForm(measurementsForm, 75, 75, FormWindowState.Maximized);

                            // The handler is attached only after a successful start. A form
                            // disposed in the catch below therefore never runs it, and the catch
                            // pops the message itself instead.
                            measurementsForm.Disposed += new EventHandler(
                                 groupMeasurementsForm_Disposed);

                            // Set last, so a failed start leaves IsIdling true.
                            groupMeasurements = true;
                        }
                        catch {
                            measurementsForm.Dispose();
                            throw;
                        }
                    }
                    catch {
                        mainForm.PopStatusMessage(statusMessageId);
                        throw;
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not start measurements", exception);
            }
        }

        /// <summary>
        /// Pops the message pushed when this form started and frees the scanner for other
        /// functions.
        /// </summary>
        private void groupMeasurementsForm_Disposed(Object sender, EventArgs e) {
            mainForm.PopStatusMessage(statusMessageId);
            groupMeasurements = false;
        }

        /// <summary>
        /// Opens a zone-measurements form. Several can run at once while no other function is
        /// active. One shared status message covers all of them: it is pushed only when the count
        /// is zero and popped only when the last form closes.
        /// </summary>
        private void controlUnitReadZoneMeasurementsMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling() || (zoneMeasurementsCount > 0)) {
                    Application.Update();

                    if (zoneMeasurementsCount == 0) {
                        // Example: opening three zones pushes once at count 0, then the count goes
                        // 1, 2, 3. The second and third opens reuse the stored id.
                        statusMessageId = mainForm.PushStatusMessage("Measurements");
                    }
                    try {
                        XmlNode measurementsXmlNode = Configuration.FindXmlNode(configurationXmlNode,
                             "Measurements");

                        MeasurementsForm measurementsForm = new MeasurementsForm(
                             Measurements.Zones, this, measurementsXmlNode);
                        try {
                            measurementsForm.Execute();
                            AddForm(measurementsForm, 50, 50, FormWindowState.Normal);

                            measurementsForm.Disposed += new EventHandler(
                                 zoneMeasurementsForm_Disposed);

                            // Counted only after a successful start, so the count equals the
                            // number of forms whose Disposed handler will run.
                            zoneMeasurementsCount++;
                        }
                        catch {
                            measurementsForm.Dispose();
                            throw;
                        }
                    }
                    catch {
                        // The message is popped only if no earlier zone form exists. Otherwise it
                        // belongs to the forms still open and must stay up.
                        if (zoneMeasurementsCount == 0) {
                            mainForm.PopStatusMessage(statusMessageId);
                        }
                        throw;
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not start measurements", exception);
            }
        }

        /// <summary>
        /// Checks the count before decrementing. Closing forms at counts 3, 2, 1 leaves the message
        /// up until the last one, which pops it and brings the count back to 0.
        /// </summary>
        private void zoneMeasurementsForm_Disposed(Object sender, EventArgs e) {
            if (zoneMeasurementsCount == 1) {
                mainForm.PopStatusMessage(statusMessageId);
            }
            zoneMeasurementsCount--;
        }

        /// <summary>
        /// The same item both starts the test and advances it. With no test running it confirms,
        /// renames the item to "Next Actuator", pushes the status message and calls Start. With a
        /// test running it calls Next. A false result from Start or Next means the test is over:
        /// the test is disposed, the item text and status message are restored and a completion box
        /// is shown.
        /// </summary>
        private void controlUnitTestActuatorsMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling() || (actuatorsTest != null)) {
                    Application.Update();

                    // Only a new test needs confirmation. "Next Actuator" clicks go straight to
                    // Next.
                    if (actuatorsTest == null) {
                        string message = "Actuators test will be started. " +
                            "Make sure the engine is stopped\n\n" +
                            "Use menu Next Actuator to move to the next actuator";

                        DialogResult dialogResult = mainForm.ShowDialogBox(
                            mainForm, message, MessageFormButtons.OkCancel,
                            MessageFormIcon.Exclamation, ShowDialogOptions.Throw);

                        if (dialogResult == DialogResult.Cancel) {
                            return;
                        }

                        // Renamed and the message pushed before the test is created, so both catch
                        // blocks below restore them on any failure.
                        controlUnitTestActuatorsMenuItem.Text =
                            "Next Actuator";
                        statusMessageId = mainForm.PushStatusMessage("Actuators");

                        try {
                            XmlNode actuatorsXmlNode = Configuration.FindXmlNode(
                                configurationXmlNode, "Actuators");

                            // Assigned to the field before Start runs. IsIdling already sees the
                            // test as active, and the inner catch can dispose it.
                            actuatorsTest = new ActuatorsTest(this,
                                actuatorsXmlNode);
                            try {
                                // False here means the test finished without a step to run, so it
                                // is torn down at once.
                                if (!actuatorsTest.Start()) {
                                    actuatorsTest.Dispose();
                                    actuatorsTest = null;

                                    controlUnitTestActuatorsMenuItem.Text =
                                        "Test Actuators...";
                                    mainForm.PopStatusMessage(statusMessageId);

                                    // The test is torn down already, so an error while this box
                                    // shows is reported at once (NoThrow) and not passed to the
                                    // cleanup below.
                                    mainForm.ShowDialogBox(mainForm, "Actuators test completed",
                                        MessageFormButtons.Ok, MessageFormIcon.Asterisk,
                                        ShowDialogOptions.NoThrow);
                                }
                            }
                            catch {
                                // The inner catch releases the test. The outer catch it rethrows
                                // to restores the text and message, which splits the cleanup
                                // across the two levels.
                                actuatorsTest.Dispose();
                                actuatorsTest = null;

                                throw;
                            }
                        }
                        catch {
                            controlUnitTestActuatorsMenuItem.Text =
                                "Test Actuators...";
                            mainForm.PopStatusMessage(statusMessageId);

                            throw;
                        }
                    }
                    else {
                        try {
                            // False from Next means the last actuator has been handled.
                            if (!actuatorsTest.Next()) {
                                actuatorsTest.Dispose();
                                actuatorsTest = null;

                                controlUnitTestActuatorsMenuItem.Text =
                                    "Test Actuators...";
                                mainForm.PopStatusMessage(statusMessageId);

                                // As at start, NoThrow keeps an error while this box shows out
                                // of the cleanup below.
                                mainForm.ShowDialogBox(mainForm, "Actuators test completed",
                                    MessageFormButtons.Ok, MessageFormIcon.Asterisk,
                                    ShowDialogOptions.NoThrow);
                            }
                        }
                        catch {
                            // A failure from Next ends the test entirely. The next click starts a
                            // fresh test with a new confirmation.
                            actuatorsTest.Dispose();
                            actuatorsTest = null;

                            controlUnitTestActuatorsMenuItem.Text =
                                "Test Actuators...";
                            mainForm.PopStatusMessage(statusMessageId);

                            throw;
                        }
                    }
                }
            }
            catch (Exception exception) {
                // Failures from both starting and advancing are reported with this one message.
                mainForm.HandleException("Could not start actuator", exception);
            }
        }

        /// <summary>
        /// Opens a maximized adaptions form. It holds the field statusMessageId until
        /// adaptionsForm_Disposed, in the same way as group measurements.
        /// </summary>
        private void controlUnitReadAdaptionsMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling()) {
                    Application.Update();

                    statusMessageId = mainForm.PushStatusMessage("Adaptions");
                    try {
                        XmlNode adaptionsXmlNode = Configuration.FindXmlNode(
                            configurationXmlNode, "Adaptions");

                        AdaptionsForm adaptionsForm = new AdaptionsForm(this,
                            adaptionsXmlNode);
                        try {
                            adaptionsForm.Execute();
                            AddForm(adaptionsForm, 75, 75,
                                FormWindowState.Maximized);

                            adaptionsForm.Disposed += new EventHandler(
                                adaptionsForm_Disposed);

                            // Set only after Execute, AddForm and the Disposed subscription
                            // succeed.
                            adaptions = true;
                        }
                        catch {
                            adaptionsForm.Dispose();
                            throw;
                        }
                    }
                    catch {
                        mainForm.PopStatusMessage(statusMessageId);
                        throw;
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not start adaptions reading", exception);
            }
        }

        /// <summary>
        /// Pops the message pushed at start and frees the scanner.
        /// </summary>
        private void adaptionsForm_Disposed(Object sender, EventArgs e) {
            mainForm.PopStatusMessage(statusMessageId);
            adaptions = false;
        }

        /// <summary>
        /// Confirms with the workshop code shown in the message, then sends ClearAdaptions with
        /// that code. Any non-Success status is reported as "Could not clear adaptions".
        /// </summary>
        private void controlUnitClearAdaptionsMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling()) {
                    Application.Update();

                    string message = "All control unit adaption values will be cleared\n\n" +
                        "Workshop Code : " + mainForm.WorkshopCode.ToString();

                    // This confirmation uses NoThrow, unlike the Throw used when clearing faults,
                    // so an error while it shows is not passed to this handler's catch.
                    DialogResult dialogResult = mainForm.ShowDialogBox(
                        mainForm, message, MessageFormButtons.OkCancel, MessageFormIcon.Exclamation,
                        ShowDialogOptions.NoThrow);

                    if (dialogResult == DialogResult.Cancel) {
                        return;
                    }

                    int statusMessageId = mainForm.PushStatusMessage("Clearing adaptions");
                    MonoComm.Status status;
                    try {
                        status = MonoComm.Vag.ClearAdaptions(mainForm.WorkshopCode);
                        if (status != MonoComm.Status.Success) {
                            throw new MonoComm.Exception(status);
                        }
                    }
                    finally {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not clear adaptions", exception);
            }
        }

        /// <summary>
        /// Asks for a new coding through a modal CodingForm preset with the workshop code. It sends
        /// SetCoding and shows the descriptions returned by the control unit in the main form.
        /// </summary>
        private void controlUnitRecodeMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling()) {
                    Application.Update();

                    CodingForm codingForm = new CodingForm();
                    try {
                        codingForm.WorkshopCode = mainForm.WorkshopCode;

                        // Cancel returns out of the try, and the finally still disposes the coding
                        // form.
                        DialogResult dialogResult = mainForm.ShowDialogForm(mainForm, codingForm,
                            ShowDialogOptions.Throw);

                        if (dialogResult == DialogResult.Cancel) {
                            return;
                        }
                        // Read after the dialog closes with a non-Cancel result and before the
                        // form is disposed in the finally.
                        ushort coding = codingForm.Coding;

                        int statusMessageId = mainForm.PushStatusMessage("Coding");
                        try {
                            string[] descriptions;
                            MonoComm.Status status = MonoComm.Vag.SetCoding(
                                mainForm.WorkshopCode, coding, out descriptions);

                            if (status != MonoComm.Status.Success) {
                                throw new MonoComm.Exception(status);
                            }

                            // Reached only on Success, so the main form's descriptions change only
                            // when the control unit accepted the coding.
                            mainForm.SetDescriptions(descriptions);
                        }
                        finally {
                            mainForm.PopStatusMessage(statusMessageId);
                        }
                    }
                    finally {
                        codingForm.Dispose();
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not recode", exception);
            }
        }

        /// <summary>
        /// Asks for a pass code through a modal LoginForm and sends it with the workshop code. A
        /// non-Success status is reported as "Could not login". The login form is disposed in every
        /// case.
        /// </summary>
        private void controlUnitLoginMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling()) {
                    Application.Update();

                    LoginForm loginForm = new LoginForm();
                    try {
                        loginForm.WorkshopCode = mainForm.WorkshopCode;

                        DialogResult dialogResult = mainForm.ShowDialogForm(mainForm, loginForm,
                            ShowDialogOptions.Throw);

                        if (dialogResult == DialogResult.Cancel) {
                            return;
                        }
                        ushort passCode = loginForm.PassCode;

                        int statusMessageId = mainForm.PushStatusMessage("Logging in");
                        try {
                            MonoComm.Status status = MonoComm.Vag.Login(mainForm.WorkshopCode,
                                passCode);

                            if (status != MonoComm.Status.Success) {
                                throw new MonoComm.Exception(status);
                            }
                        }
                        finally {
                            mainForm.PopStatusMessage(statusMessageId);
                        }
                    }
                    finally {
                        loginForm.Dispose();
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not login", exception);
            }
        }

        /// <summary>
        /// Opens a maximized explore form for controlUnitXmlNode. No status message is pushed, and
        /// the exploring flag blocks other functions until the form reports Finished.
        /// </summary>
        private void controlUnitExploreMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling()) {
                    Application.Update();

                    ExploreForm exploreForm = new ExploreForm(this,
                        controlUnitXmlNode);
                    try {
                        exploreForm.Execute();
                        AddForm(exploreForm, 75, 75,
                            FormWindowState.Maximized);

                        // Finished is used here, not Disposed, so the flag can clear while the
                        // form is still open.
                        exploreForm.Finished += new EventHandler(
                            exploreForm_Finished);

                        exploring = true;
                    }
                    catch {
                        exploreForm.Dispose();
                        throw;
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not explore", exception);
            }
        }

        /// <summary>
        /// Clears only the flag. The form itself stays registered until it is closed.
        /// </summary>
        private void exploreForm_Finished(Object sender, EventArgs e) {
            exploring = false;
        }

        /// <summary>
        /// Opens a RAM data form. Unlike the other forms it is added without calling Execute first.
        /// It blocks other functions until its Finished event.
        /// </summary>
        private void controlUnitReadRamMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling()) {
                    Application.Update();

                    // The three memory readers share DataForm and differ only in the DataFormKind
                    // and in which flag their Finished handler clears.
                    DataForm dataForm = new DataForm(DataFormKind.Ram, this);
                    try {
                        AddForm(dataForm, 75, 75,
                            FormWindowState.Maximized);

                        dataForm.Finished += new EventHandler(
                            ramForm_Finished);

                        ramData = true;
                    }
                    catch {
                        dataForm.Dispose();
                        throw;
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not read RAM", exception);
            }
        }

        /// <summary>
        /// Lets functions start again once the RAM form reports Finished.
        /// </summary>
        private void ramForm_Finished(Object sender, EventArgs e) {
            ramData = false;
        }

        /// <summary>
        /// Same as the RAM reader with DataFormKind.Eprom and the epromData flag.
        /// </summary>
        private void controlUnitReadEpromMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling()) {
                    Application.Update();

                    DataForm dataForm = new DataForm(DataFormKind.Eprom, this);
                    try {
                        AddForm(dataForm, 75, 75,
                            FormWindowState.Maximized);

                        dataForm.Finished += new EventHandler(
                            epromForm_Finished);

                        epromData = true;
                    }
                    catch {
                        dataForm.Dispose();
                        throw;
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not read EPROM", exception);
            }
        }

        /// <summary>
        /// Lets functions start again once the EPROM form reports Finished.
        /// </summary>
        private void epromForm_Finished(Object sender, EventArgs e) {
            epromData = false;
        }

        /// <summary>
        /// Same as the RAM reader with DataFormKind.Eeprom and the eepromData flag.
        /// </summary>
        private void controlUnitReadEepromMenuItem_Click(Object sender, EventArgs e) {
            try {
                if (IsIdling()) {
                    Application.Update();

                    DataForm dataForm = new DataForm(DataFormKind.Eeprom, this);
                    try {
                        AddForm(dataForm, 75, 75,
                            FormWindowState.Maximized);

                        dataForm.Finished += new EventHandler(
                            eepromForm_Finished);

                        eepromData = true;
                    }
                    catch {
                        dataForm.Dispose();
                        throw;
                    }
                }
            }
            catch (Exception exception) {
                mainForm.HandleException("Could not read EEPROM", exception);
            }
        }

        /// <summary>
        /// Lets functions start again once the EEPROM form reports Finished.
        /// </summary>
        private void eepromForm_Finished(Object sender, EventArgs e) {
            eepromData = false;
        }
    }
}

/*
 * Builds and runs the control-unit menu for a Digifant scanner. The constructor reads the
 * "Functions" configuration node, and AddFunctions turns each listed function into a menu item
 * wired to its click handler; the menu is then placed first in the main form's menu bar. Click
 * handlers either send one request through MonoComm.Vag while a status message shows, or open a
 * long-lived form and set a flag that the form's Disposed handler clears again. The popup handler
 * reads those flags to disable the other functions while a session is open. OnIdle keeps the link
 * polled between requests, and Dispose ends any actuator test, closes forms and removes the menu.
 */
using System;
using System.Windows.Forms;
using System.Xml;


namespace MonoScan.Scanners.Vag.Digifant {

    /// <summary>
    /// Uses mainForm, configurationXmlNode, controlUnitXmlNode, AddForm and CloseAllForms, which
    /// are not declared here and so come from the base Scanner class.
    /// </summary>
    public class Scanner : Scanners.Scanner {

        //--

        #region Constructors

        public Scanner(MainForm mainForm, XmlNode controlUnitXmlNode, XmlNode configurationXmlNode, int idleInterval) :
                            base(mainForm, controlUnitXmlNode, configurationXmlNode, idleInterval) {
            XmlNode xmlNode;
            string caption;
            MenuItem.MenuItemCollection mainMenuItems;
            MenuItem firstMenuItem;

            // Every item is created up front, even ones the configuration never lists, so the
            // popup handler and Dispose can touch any of them without null checks.
            controlUnitMenuItem = new MenuItem();
            controlUnitReadDescriptionsMenuItem = new MenuItem();
            controlUnitReadFaultsMenuItem = new MenuItem();
            controlUnitClearFaultsMenuItem = new MenuItem();
            controlUnitReadGroupMeasurementsMenuItem = new MenuItem();
            controlUnitReadZoneMeasurementsMenuItem = new MenuItem();
            controlUnitTestActuatorsMenuItem = new MenuItem();
            controlUnitRecodeMenuItem = new MenuItem();
            controlUnitReadAdaptionsMenuItem = new MenuItem();
            controlUnitClearAdaptionsMenuItem = new MenuItem();
            controlUnitLoginMenuItem = new MenuItem();
            controlUnitExploreMenuItem = new MenuItem();
            controlUnitReadRamMenuItem = new MenuItem();
            controlUnitReadEpromMenuItem = new MenuItem();
            controlUnitReadEepromMenuItem = new MenuItem();

            // Without a "Functions" node the menu gets its default caption but no items and no
            // Popup handler, so it shows empty.
            xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Functions");
            if (xmlNode != null) {
                caption = Configuration.FindXmlNodeAttribute(xmlNode, "Caption");
                // A missing Caption attribute falls back to the same text used when the whole node
                // is absent.
                if (caption == null) caption = "Control &Unit";
                controlUnitMenuItem.Text = caption;

                // The Popup handler is attached before the items are added; it only changes
                // Enabled, so the order does not matter for the contents.
                controlUnitMenuItem.Popup += new EventHandler(controlUnitMenuItem_Popup);
                AddFunctions(controlUnitMenuItem, xmlNode);
            }
            else {
                controlUnitMenuItem.Text = "Control &Unit";
            }

            // -- Insert control unit menu into main menu

            mainMenuItems = mainForm.MainMenu.MenuItems;
            // Reads index 0 before clearing, so the main menu must already hold at least one item.
            // After Clear only that first item is put back, behind the control unit menu. For
            // example, a bar of File, View and Help becomes Control Unit and File.
            firstMenuItem = mainMenuItems[0];
            mainMenuItems.Clear();
            mainMenuItems.Add(controlUnitMenuItem);
            mainMenuItems.Add(firstMenuItem);

            // Every session flag starts cleared and actuatorsTest starts null, so the first popup
            // computes idling as true and enables every listed function.
            groupMeasurements = false;
            zoneMeasurements = false;
            actuatorsTest = null;
            adaptions = false;
            exploring = false;
            ramData = false;
            epromData = false;
            eepromData = false;
        }

        #endregion Constructors

        //--

        #region Control unit functions

        protected MenuItem controlUnitMenuItem;

        /// <summary>
        /// Each field below backs one function name accepted by AddFunctions; the item only enters
        /// the menu when the configuration names that function.
        /// </summary>
        protected MenuItem controlUnitReadDescriptionsMenuItem;
        protected MenuItem controlUnitReadFaultsMenuItem;
        protected MenuItem controlUnitClearFaultsMenuItem;
        protected MenuItem controlUnitReadGroupMeasurementsMenuItem;
        protected MenuItem controlUnitReadZoneMeasurementsMenuItem;
        protected MenuItem controlUnitTestActuatorsMenuItem;
        protected MenuItem controlUnitRecodeMenuItem;
        protected MenuItem controlUnitReadAdaptionsMenuItem;
        protected MenuItem controlUnitClearAdaptionsMenuItem;
        protected MenuItem controlUnitLoginMenuItem;
        protected MenuItem controlUnitExploreMenuItem;
        protected MenuItem controlUnitReadRamMenuItem;
        protected MenuItem controlUnitReadEpromMenuItem;
        protected MenuItem controlUnitReadEepromMenuItem;

        /// <summary>
        /// Walks the child nodes of xmlNode in document order, so the menu shows items in the order
        /// the configuration lists them.
        /// </summary>
        protected void AddFunctions(MenuItem parentMenuItem, XmlNode xmlNode) {
            XmlNodeList xmlNodeList;
            int i;
            XmlNode xmlFunctionNode;
            string functionName;
            MenuItem menuItem;

            // Child nodes with any other name, such as comments or text, match none of the
            // branches below and are skipped without error.
            xmlNodeList = xmlNode.ChildNodes;
            for (i = 0; i < xmlNodeList.Count; i++) {
                xmlFunctionNode = xmlNodeList[i];
                if (xmlFunctionNode.Name == "Function") {
                    // The Name attribute is compared case-sensitively with ordinal string
                    // equality, so "readfaults" would not match and would hit the throw below.
                    functionName = Configuration.GetXmlNodeAttribute(xmlFunctionNode, "Name");
                    if (functionName == "ReadDescriptions") {
                        // Each branch sets the caption and the Click handler, then adds the shared
                        // field instance under parentMenuItem. Inside an Advanced node that parent
                        // is the submenu, not the top menu.
                        controlUnitReadDescriptionsMenuItem.Text = "Read Descriptions";
                        controlUnitReadDescriptionsMenuItem.Click += new EventHandler(controlUnitReadDescriptionsMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitReadDescriptionsMenuItem);
                    }
                    else if (functionName == "ReadFaults") {
                        controlUnitReadFaultsMenuItem.Text = "Read Faults";
                        controlUnitReadFaultsMenuItem.Click += new EventHandler(controlUnitReadFaultsMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitReadFaultsMenuItem);
                    }
                    else if (functionName == "ClearFaults") {
                        // A trailing "..." marks functions whose handlers show a confirmation or
                        // input dialog before anything is sent.
                        controlUnitClearFaultsMenuItem.Text = "Clear Faults...";
                        controlUnitClearFaultsMenuItem.Click += new EventHandler(controlUnitClearFaultsMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitClearFaultsMenuItem);
                    }
                    else if (functionName == "MeasureGroups") {
                        controlUnitReadGroupMeasurementsMenuItem.Text = "Measure Groups";
                        controlUnitReadGroupMeasurementsMenuItem.Click += new EventHandler(controlUnitReadGroupMeasurementsMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitReadGroupMeasurementsMenuItem);
                    }
                    else if (functionName == "MeasureZones") {
                        controlUnitReadZoneMeasurementsMenuItem.Text = "Measure Zones";
                        controlUnitReadZoneMeasurementsMenuItem.Click += new EventHandler(controlUnitReadZoneMeasurementsMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitReadZoneMeasurementsMenuItem);
                    }
                    else if (functionName == "TestActuators") {
                        controlUnitTestActuatorsMenuItem.Text = "Test Actuators...";
                        controlUnitTestActuatorsMenuItem.Click += new EventHandler(controlUnitTestActuatorsMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitTestActuatorsMenuItem);
                    }
                    else if (functionName == "ReadAdaptions") {
                        controlUnitReadAdaptionsMenuItem.Text = "Read Adaptions";
                        controlUnitReadAdaptionsMenuItem.Click += new EventHandler(controlUnitReadAdaptionsMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitReadAdaptionsMenuItem);
                    }
                    else if (functionName == "ClearAdaptions") {
                        controlUnitClearAdaptionsMenuItem.Text = "Clear Adaptions...";
                        controlUnitClearAdaptionsMenuItem.Click += new EventHandler(controlUnitClearAdaptionsMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitClearAdaptionsMenuItem);
                    }
                    else if (functionName == "Recode") {
                        controlUnitRecodeMenuItem.Text = "Recode...";
                        controlUnitRecodeMenuItem.Click += new EventHandler(controlUnitRecodeMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitRecodeMenuItem);
                    }
                    else if (functionName == "Login") {
                        controlUnitLoginMenuItem.Text = "Login...";
                        controlUnitLoginMenuItem.Click += new EventHandler(controlUnitLoginMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitLoginMenuItem);
                    }
                    else if (functionName == "Explore") {
                        controlUnitExploreMenuItem.Text = "Explore...";
                        controlUnitExploreMenuItem.Click += new EventHandler(controlUnitExploreMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitExploreMenuItem);
                    }
                    else if (functionName == "ReadRam") {
                        controlUnitReadRamMenuItem.Text = "Read RAM...";
                        controlUnitReadRamMenuItem.Click += new EventHandler(controlUnitReadRamMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitReadRamMenuItem);
                    }
                    else if (functionName == "ReadEprom")
                    {
                        controlUnitReadEpromMenuItem.Text = "Read EPROM...";
                        controlUnitReadEpromMenuItem.Click += new EventHandler(controlUnitReadEpromMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitReadEpromMenuItem);
                    }
                    else if (functionName == "ReadEeprom")
                    {
                        controlUnitReadEepromMenuItem.Text = "Read EEPROM...";
                        controlUnitReadEepromMenuItem.Click += new EventHandler(controlUnitReadEepromMenuItem_Click);
                        parentMenuItem.MenuItems.Add(controlUnitReadEepromMenuItem);
                    }
                    else {
                        // An unknown function name aborts the constructor with this exception, so
                        // a typo in the configuration stops the scanner from being built.
                        throw new Exception(string.Format("Invalid function name '{0}'", functionName));
                    }
                }
                else if (xmlFunctionNode.Name == "Separator" || xmlFunctionNode.Name == "FunctionSeparator") {
                    // A menu item whose Text is "-" is drawn by Windows Forms as a separator line.
                    menuItem = new MenuItem();
                    menuItem.Text = "-";
                    parentMenuItem.MenuItems.Add(menuItem);
                }
                else if (xmlFunctionNode.Name == "Advanced") {
                    // Nested "Advanced" nodes become a submenu, and the recursion lets them hold
                    // functions, separators and further Advanced nodes.
                    menuItem = new MenuItem();
                    menuItem.Text = "Advanced";
                    AddFunctions(menuItem, xmlFunctionNode);
                    parentMenuItem.MenuItems.Add(menuItem);
                }
            }
        }

        #endregion Control unit functions

        //--

        #region MainForm interface

        protected int statusMessageId;
        /// <summary>
        /// Session flags, each set when its form opens and cleared by that form's Disposed handler;
        /// the popup handler combines all of them with actuatorsTest.
        /// </summary>
        private bool groupMeasurements;
        private bool zoneMeasurements;
        /// <summary>
        /// Non-null exactly while an actuator test is running; the Test Actuators handler uses this
        /// to choose between starting a test and stepping to the next actuator.
        /// </summary>
        private ActuatorsTest actuatorsTest;
        private bool adaptions;
        private bool exploring;
        private bool ramData;
        private bool epromData;
        private bool eepromData;

        /// <summary>
        /// Polls the link with MonoComm.Vag.Idle. Success and NoResponse both count as normal and
        /// go on to the base idle handling; any other status becomes a MonoComm.Exception that is
        /// reported by HandleException and not rethrown.
        /// </summary>
        protected override void OnIdle() {
            MonoComm.Status status;

            try {
                status = MonoComm.Vag.Idle();
                switch (status) {
                case MonoComm.Status.Success:
                case MonoComm.Status.NoResponse:
                    base.OnIdle();
                    break;
                default:
                    throw new MonoComm.Exception(status);
                }
            }
            catch (Exception e) {
                mainForm.HandleException("Could not keep idling", e);
            }
        }

        /// <summary>
        /// Teardown steps run in a fixed order: end the actuator test, close the forms, remove the
        /// menu. Each step sits in its own empty catch, so one failure does not stop the later
        /// steps or the call to base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                // The test is disposed and nulled first, so the caption reset below cannot leave a
                // live test behind if it throws.
                if (actuatorsTest != null) {
                    actuatorsTest.Dispose();
                    actuatorsTest = null;
                    try {
                        controlUnitTestActuatorsMenuItem.Text = "Test Actuators...";
                    }
                    catch {
                    }
                }

                try {
                    CloseAllForms();
                }
                catch {
                }

                try {
                    // Removes the menu that the constructor inserted, leaving the main form's
                    // original first item in place.
                    mainForm.MainMenu.MenuItems.Remove(controlUnitMenuItem);
                }
                catch {
                }
            }

            base.Dispose(disposing);
        }

        #endregion MainForm interface

        //--

        #region Menu handlers

        private void controlUnitMenuItem_Popup(object sender, EventArgs e) {
            bool idling;

            // Idling is true only when no flag is set and no actuator test runs. One open
            // measurement, adaptions, explore or memory form therefore disables every other
            // function.
            idling = !groupMeasurements && !zoneMeasurements && actuatorsTest == null && !adaptions &&
                            !exploring && !ramData && !epromData && !eepromData;
            controlUnitReadDescriptionsMenuItem.Enabled = idling;
            controlUnitReadFaultsMenuItem.Enabled = idling;
            controlUnitClearFaultsMenuItem.Enabled = idling;
            controlUnitReadGroupMeasurementsMenuItem.Enabled = idling;
            controlUnitReadZoneMeasurementsMenuItem.Enabled = idling;
            // Stays enabled while a test runs, because clicking it then advances to the next
            // actuator instead of starting a new test.
            controlUnitTestActuatorsMenuItem.Enabled = idling || actuatorsTest != null;
            controlUnitRecodeMenuItem.Enabled = idling;
            controlUnitReadAdaptionsMenuItem.Enabled = idling;
            controlUnitClearAdaptionsMenuItem.Enabled = idling;
            controlUnitLoginMenuItem.Enabled = idling;
            controlUnitExploreMenuItem.Enabled = idling;
            controlUnitReadRamMenuItem.Enabled = idling;
            controlUnitReadEpromMenuItem.Enabled = idling;
            controlUnitReadEepromMenuItem.Enabled = idling;
        }

        private void controlUnitReadDescriptionsMenuItem_Click(object sender, EventArgs e) {
            int statusMessageId;
            XmlNode xmlNode;
            DescriptionsForm descriptionsForm;

            try {
                // The pushed message is popped in the finally below, whether the form opens or an
                // exception is thrown.
                statusMessageId = mainForm.PushStatusMessage("Reading descriptions");
                try {
                    // Repaints the form so the pushed status message appears before the blocking
                    // work below starts.
                    mainForm.Update();

                    xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Descriptions");

                    // FindXmlNode's result, possibly null when the configuration has no
                    // "Descriptions" node, is passed straight to the form.
                    descriptionsForm = new DescriptionsForm(this, xmlNode);
                    try {
                        descriptionsForm.Execute();
                        // The form is registered only after Execute succeeds. If either call
                        // throws, the form is disposed here so no half-built form is left open.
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
            catch (Exception ex) {
                mainForm.HandleException("Could not read descriptions", ex);
            }
        }

        private void controlUnitReadFaultsMenuItem_Click(object sender, EventArgs e) {
            int statusMessageId;
            XmlNode xmlNode;
            FaultsForm faultsForm;

            try {
                statusMessageId = mainForm.PushStatusMessage("Reading faults");
                try {
                    mainForm.Update();

                    // Same push, execute and register pattern as descriptions, using the "Faults"
                    // configuration node.
                    xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Faults");

                    faultsForm = new FaultsForm(this, xmlNode);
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
            catch (Exception ex) {
                mainForm.HandleException("Could not read faults", ex);
            }
        }

        private void controlUnitClearFaultsMenuItem_Click(object sender, EventArgs e) {
            string message;
            DialogResult dialogResult;
            int statusMessageId;
            MonoComm.Status status;

            try {
                message = "Control unit fault memory will be cleared";

                // Cancel returns before any status message is pushed, so nothing is sent to the
                // control unit and nothing needs popping.
                dialogResult = mainForm.ShowDialogBox(message, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation,
                                    ShowDialogOptions.Throw);
                if (dialogResult == DialogResult.Cancel) return;

                statusMessageId = mainForm.PushStatusMessage("Clearing faults");
                try {
                    mainForm.Update();

                    // Anything other than Success is turned into an exception, so the status
                    // message is still popped by the finally and the error is then reported below.
                    status = MonoComm.Vag.ClearFaults();
                    if (status != MonoComm.Status.Success) throw (new MonoComm.Exception(status));
                }
                finally {
                    mainForm.PopStatusMessage(statusMessageId);
                }
            }
            catch (Exception ex) {
                mainForm.HandleException("Could not clear faults", ex);
            }
        }

        /// <summary>
        /// Unlike the one-shot handlers, this writes the statusMessageId field and not a local,
        /// because the message must stay up for the form's whole lifetime and is popped by
        /// groupMeasurementsForm_Disposed. The popup's idling rule keeps a second session from
        /// overwriting the field while one is open.
        /// </summary>
        private void controlUnitReadGroupMeasurementsMenuItem_Click(object sender, EventArgs e) {
            XmlNode xmlNode;
            MeasurementsForm measurementsForm;

            try {
                statusMessageId = mainForm.PushStatusMessage("Measurements");
                try {
                    mainForm.Update();

                    xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Measurements");

                    // Measurements.Groups selects group mode; the zone handler builds the same
                    // form with Measurements.Zones and the same "Measurements" node.
                    measurementsForm = new MeasurementsForm(Measurements.Groups, this, xmlNode);
                    try {
                        measurementsForm.Execute();
                        AddForm(measurementsForm);
                        // Subscribing only after Execute and AddForm succeed matters. If either
                        // throws, the Dispose in the catch below runs without this handler, so the
                        // outer catch pops the message just once.
                        measurementsForm.Disposed += new EventHandler(groupMeasurementsForm_Disposed);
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
            catch (Exception ex) {
                mainForm.HandleException("Could not start measurements", ex);
            }
        }

        /// <summary>
        /// Ends a group measurement session by popping the status message pushed at start and
        /// clearing the flag, so the popup enables the functions again.
        /// </summary>
        private void groupMeasurementsForm_Disposed(object sender, EventArgs e) {
            mainForm.PopStatusMessage(statusMessageId);
            groupMeasurements = false;
        }

        private void controlUnitReadZoneMeasurementsMenuItem_Click(object sender, EventArgs e) {
            XmlNode xmlNode;
            MeasurementsForm measurementsForm;

            try {
                // Shares the statusMessageId field with the group and adaptions handlers, which
                // works because the popup allows only one of these sessions at a time.
                statusMessageId = mainForm.PushStatusMessage("Measurements");
                try {
                    mainForm.Update();

                    xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Measurements");

                    measurementsForm = new MeasurementsForm(Measurements.Zones, this, xmlNode);
                    try {
                        measurementsForm.Execute();
                        AddForm(measurementsForm);
                        // Subscribed only after Execute and AddForm succeed, so a failure there
                        // pops the status message once, in the catch below.
                        measurementsForm.Disposed += new EventHandler(zoneMeasurementsForm_Disposed);
                        zoneMeasurements = true;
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
            catch (Exception ex) {
                mainForm.HandleException("Could not start measurements", ex);
            }
        }

        /// <summary>
        /// Pops the zone session's status message and clears its flag when the form goes away.
        /// </summary>
        private void zoneMeasurementsForm_Disposed(object sender, EventArgs e) {
            mainForm.PopStatusMessage(statusMessageId);
            zoneMeasurements = false;
        }

        private void controlUnitTestActuatorsMenuItem_Click(object sender, EventArgs e) {
            string message;
            DialogResult dialogResult;
            XmlNode xmlNode;
            bool active;
            
            try {
                // A null actuatorsTest means this click starts a test; otherwise the else branch
                // steps the running one.
                if (actuatorsTest == null) {
                    message = "Actuators test will be started. Make sure the engine is stopped\n\n" +
                                    "Use menu Next Actuator to move to the next actuator";

                    dialogResult = mainForm.ShowDialogBox(message, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation,
                                    ShowDialogOptions.Throw);
                    // Cancel leaves the caption and actuatorsTest untouched, so the next click
                    // asks again.
                    if (dialogResult == DialogResult.Cancel) return;

                    // The caption changes before the test starts so that the outer catch has a
                    // known state to undo on any failure.
                    controlUnitTestActuatorsMenuItem.Text = "Next Actuator";
                    try {
                        xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Actuators");

                        actuatorsTest = new ActuatorsTest(this, xmlNode);
                        try {
                            // Start returning false means no actuator is active to step through,
                            // so the test is torn down at once and the menu goes back to its start
                            // caption.
                            active = actuatorsTest.Start();
                            if (!active) {
                                actuatorsTest.Dispose();
                                actuatorsTest = null;
                                controlUnitTestActuatorsMenuItem.Text = "Test Actuators...";
                                message = "Actuators test completed";

                                // The test is torn down already, so an error while this box shows
                                // is reported at once (NoThrow) and not passed to the cleanup below.
                                mainForm.ShowDialogBox(message, MessageBoxButtons.OK, MessageBoxIcon.Information,
                                    ShowDialogOptions.NoThrow);
                            }
                        }
                        catch {
                            // Disposes and clears the test on failure; the enclosing catch then
                            // restores the caption and rethrows.
                            actuatorsTest.Dispose();
                            actuatorsTest = null;
                            throw;
                        }
                    }
                    catch {
                        controlUnitTestActuatorsMenuItem.Text = "Test Actuators...";
                        throw;
                    }
                }
                else {
                    try {
                        // Next returning false means the last actuator is done, handled the same
                        // way as a Start that returns false.
                        active = actuatorsTest.Next();
                        if (!active) {
                            actuatorsTest.Dispose();
                            actuatorsTest = null;
                            controlUnitTestActuatorsMenuItem.Text = "Test Actuators...";
                            message = "Actuators test completed";

                            // As at start, NoThrow keeps an error while this box shows out of the
                            // cleanup below.
                            mainForm.ShowDialogBox(message, MessageBoxButtons.OK, MessageBoxIcon.Information,
                                ShowDialogOptions.NoThrow);
                        }
                    }
                    catch {
                        // A failed step ends the whole test, so the next click starts over with a
                        // confirmation dialog.
                        actuatorsTest.Dispose();
                        actuatorsTest = null;
                        controlUnitTestActuatorsMenuItem.Text = "Test Actuators...";
                        throw;
                    }
                }
            }
            catch (Exception ex) {
                mainForm.HandleException("Could not start actuator", ex);
            }
        }

        private void controlUnitReadAdaptionsMenuItem_Click(object sender, EventArgs e) {
            XmlNode xmlNode;
            AdaptionsForm adaptionsForm;

            try {
                // Writes the shared statusMessageId field because the message stays up until
                // adaptionsForm_Disposed pops it.
                statusMessageId = mainForm.PushStatusMessage("Adaptions");
                try {
                    mainForm.Update();

                    xmlNode = Configuration.FindXmlNode(configurationXmlNode, "Adaptions");

                    adaptionsForm = new AdaptionsForm(this, xmlNode);
                    try {
                        adaptionsForm.Execute();
                        AddForm(adaptionsForm);
                        // Subscribed only after Execute and AddForm succeed, so a failure there is
                        // popped once, by the catch below, and not again from Disposed.
                        adaptionsForm.Disposed += new EventHandler(adaptionsForm_Disposed);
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
            catch (Exception ex) {
                mainForm.HandleException("Could not start adaptions reading", ex);
            }
        }

        /// <summary>
        /// Pops the status message pushed when the adaptions form opened and clears the flag.
        /// </summary>
        private void adaptionsForm_Disposed(object sender, EventArgs e) {
            mainForm.PopStatusMessage(statusMessageId);
            adaptions = false;
        }

        private void controlUnitClearAdaptionsMenuItem_Click(object sender, EventArgs e) {
            string message;
            DialogResult dialogResult;
            int statusMessageId;
            MonoComm.Status status;

            try {
                // The workshop code shown in the confirmation is the same value sent with the
                // clear request below.
                message = "All control unit adaption values will be cleared\n\n" + 
                    "Workshop Code : " + mainForm.WorkshopCode.ToString();

                dialogResult = mainForm.ShowDialogBox(message, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation,
                                    ShowDialogOptions.Throw);
                if (dialogResult == DialogResult.Cancel) return;

                statusMessageId = mainForm.PushStatusMessage("Clearing adaptions");
                try {
                    mainForm.Update();

                    status = MonoComm.Vag.ClearAdaptions(mainForm.WorkshopCode);
                    if (status != MonoComm.Status.Success) throw new MonoComm.Exception(status);
                }
                finally {
                    mainForm.PopStatusMessage(statusMessageId);
                }
            }
            catch (Exception ex) {
                mainForm.HandleException("Could not clear adaptions", ex);
            }
        }

        /// <summary>
        /// The coding form is disposed in the outer finally on every path, including the early
        /// return on Cancel, because a return inside try still runs finally.
        /// </summary>
        private void controlUnitRecodeMenuItem_Click(object sender, EventArgs e) {
            CodingForm codingForm;
            int statusMessageId;
            DialogResult dialogResult;
            ushort coding;
            MonoComm.Status status;
            string[] descriptions;

            try {
                codingForm = new CodingForm();
                try {
                    codingForm.WorkshopCode = mainForm.WorkshopCode;

                    dialogResult = mainForm.ShowDialogForm(codingForm, ShowDialogOptions.Throw);
                    if (dialogResult == DialogResult.Cancel) return;

                    // The coding value is read before the dialog form is disposed and is the only
                    // input sent to SetCoding besides the workshop code.
                    coding = codingForm.Coding;

                    statusMessageId = mainForm.PushStatusMessage("Coding");
                    try {
                        mainForm.Update();

                        // On success, the description strings from the control unit's reply are
                        // passed on to the main form.
                        status = MonoComm.Vag.SetCoding(mainForm.WorkshopCode, coding, out descriptions);
                        if (status != MonoComm.Status.Success) throw (new MonoComm.Exception(status));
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
            catch (Exception ex) {
                mainForm.HandleException("Could not recode", ex);
            }
        }

        /// <summary>
        /// Same shape as recoding: the login form is disposed in finally on every path, and the
        /// pass code entered with the workshop code is sent to the control unit.
        /// </summary>
        private void controlUnitLoginMenuItem_Click(object sender, EventArgs e) {
            LoginForm loginForm;
            int statusMessageId;
            DialogResult dialogResult;
            ushort passCode;
            MonoComm.Status status;

            try {
                loginForm = new LoginForm();
                try {
                    loginForm.WorkshopCode = mainForm.WorkshopCode;

                    dialogResult = mainForm.ShowDialogForm(loginForm, ShowDialogOptions.Throw);
                    if (dialogResult == DialogResult.Cancel) return;

                    passCode = loginForm.PassCode;

                    statusMessageId = mainForm.PushStatusMessage("Logging in");
                    try {
                        mainForm.Update();

                        // A non-Success status is rethrown as a MonoComm.Exception after the
                        // status message is popped, then reported as a failed login.
                        status = MonoComm.Vag.Login(mainForm.WorkshopCode, passCode);
                        if (status != MonoComm.Status.Success) throw (new MonoComm.Exception(status));
                    }
                    finally {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
                finally {
                    loginForm.Dispose();
                }
            }
            catch (Exception ex) {
                mainForm.HandleException("Could not login", ex);
            }
        }

        /// <summary>
        /// Opens the explore form with the control unit's own XML node, not a configuration child
        /// node. No status message is pushed, so the Disposed handler only clears the flag.
        /// </summary>
        private void controlUnitExploreMenuItem_Click(object sender, EventArgs e) {
            ExploreForm exploreForm;

            try {
                exploreForm = new ExploreForm(this, controlUnitXmlNode);
                try {
                    AddForm(exploreForm);
                    // Subscribed after AddForm succeeds, so a failed AddForm leaves exploring
                    // false.
                    exploreForm.Disposed += new EventHandler(exploreForm_Disposed);
                    exploring = true;
                }
                catch {
                    exploreForm.Dispose();
                    throw;
                }
            }
            catch (Exception ex) {
                mainForm.HandleException("Could not explore", ex);
            }
        }

        private void exploreForm_Disposed(object sender, EventArgs e) {
            exploring = false;
        }

        private void controlUnitReadRamMenuItem_Click(object sender, EventArgs e) {
            DataForm dataForm;

            try {
                // The RAM, EPROM and EEPROM handlers differ only in the DataFormKind passed and
                // the flag they set and clear.
                dataForm = new DataForm(DataFormKind.Ram, this);
                try {
                    AddForm(dataForm);
                    dataForm.Disposed += new EventHandler(ramDataForm_Disposed);
                    // While set, the popup disables every other function until the RAM form is
                    // disposed.
                    ramData = true;
                }
                catch {
                    dataForm.Dispose();
                    throw;
                }
            }
            catch (Exception ex) {
                mainForm.HandleException("Could not read RAM", ex);
            }
        }

        private void ramDataForm_Disposed(object sender, EventArgs e) {
            ramData = false;
        }

        private void controlUnitReadEpromMenuItem_Click(object sender, EventArgs e) {
            DataForm dataForm;

            try {
                // EPROM variant of the same pattern; epromData blocks other functions until this
                // form is disposed.
                dataForm = new DataForm(DataFormKind.Eprom, this);
                try {
                    AddForm(dataForm);
                    dataForm.Disposed += new EventHandler(epromDataForm_Disposed);
                    epromData = true;
                }
                catch {
                    dataForm.Dispose();
                    throw;
                }
            }
            catch (Exception ex) {
                mainForm.HandleException("Could not read EPROM", ex);
            }
        }

        private void epromDataForm_Disposed(object sender, EventArgs e) {
            epromData = false;
        }

        private void controlUnitReadEepromMenuItem_Click(object sender, EventArgs e) {
            DataForm dataForm;

            try {
                // EEPROM variant; eepromData is cleared by eepromDataForm_Disposed when the form
                // goes away.
                dataForm = new DataForm(DataFormKind.Eeprom, this);
                try {
                    AddForm(dataForm);
                    dataForm.Disposed += new EventHandler(eepromDataForm_Disposed);
                    eepromData = true;
                }
                catch {
                    dataForm.Dispose();
                    throw;
                }
            }
            catch (Exception ex) {
                mainForm.HandleException("Could not read EEPROM", ex);
            }
        }

        private void eepromDataForm_Disposed(object sender, EventArgs e) {
            eepromData = false;
        }

        #endregion Menu handlers

    }

}

/*
 * Connects a Mono Motronic control unit to the main window. The constructor fills the main form's
 * shared control-unit menu with six commands, and each click handler either opens a form or drives
 * the unit through MonoComm.Vag. Three fields mark a session that outlives its click:
 * basicSettings, actuatorsTest and ramData. IsIdling is true only when all three are clear, and
 * each command checks it before starting; the actuator command also proceeds while its own test
 * runs. The Basic Settings and Actuators sessions keep their status message id in statusMessageId
 * so it can be popped by a later handler or by Dispose, which stops any running test, closes forms
 * and empties the menu.
 */
using System;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;
using MonoScan.Properties;
using MonoScan.Scanners;

namespace MonoScan.Scanners.Vag.MonoMotronic121
{
    public class Scanner : Scanners.Scanner
    {
        XmlNode controlUnitXmlNode; // ECU description
        /// <summary>
        /// Each command looks up its own child node here by name (Descriptions, Faults,
        /// BasicSettings or Actuators) through Configuration.FindXmlNode.
        /// </summary>
        XmlNode configurationXmlNode; // Memory addresses of data

        /// <summary>
        /// Kept as fields so DropDownOpening can enable or disable them. The actuator item's text
        /// also switches between "Test Actuators..." and "Next Actuator" while a test runs.
        /// </summary>
        ToolStripMenuItem monoMotronicReadDescriptionsMenuItem;
        ToolStripMenuItem monoMotronicReadFaultsMenuItem;
        ToolStripMenuItem monoMotronicClearFaultsMenuItem;
        ToolStripMenuItem monoMotronicBasicSettingsMenuItem;
        ToolStripMenuItem monoMotronicTestActuatorsMenuItem;
        ToolStripMenuItem monoMotronicReadRamMenuItem;

        /// <summary>
        /// Id of the status message pushed by Basic Settings or Actuators and popped in a later
        /// call. Only one of these sessions can hold it at a time, because each starts only when
        /// IsIdling is true.
        /// </summary>
        int statusMessageId;
        /// <summary>
        /// True from the moment the basic settings form is added until that form's Disposed event
        /// fires.
        /// </summary>
        bool basicSettings;
        /// <summary>
        /// Non-null only while an actuator test is running; the same menu click then advances it
        /// instead of starting a new one.
        /// </summary>
        ActuatorsTest actuatorsTest;
        /// <summary>
        /// True from the opening of the RAM form until its Finished event fires.
        /// </summary>
        bool ramData;


        /// <summary>
        /// Takes over the main form's existing ControlUnitMenuItem instead of creating a menu of
        /// its own: it renames the item, hooks its open and close events and fills it. Dispose
        /// undoes each of these steps.
        /// </summary>
        public Scanner
        (
            MainForm mainForm,
            XmlNode controlUnitXmlNode,
            XmlNode configurationXmlNode,
            int idleInterval
        )
            : base(mainForm, idleInterval)
        {
            this.controlUnitXmlNode = controlUnitXmlNode;
            this.configurationXmlNode = configurationXmlNode;

            // menu

            ToolStripMenuItem monoMotronicMenuItem = mainForm.ControlUnitMenuItem;

            monoMotronicMenuItem.Text = "Mono Motronic";

            // Opening greys out commands that cannot run now. Closing enables every item again, so
            // a shortcut key still reaches its handler, and that handler's own IsIdling check is
            // then the real guard.
            monoMotronicMenuItem.DropDownOpening += this.monoMotronicMenuItem_DropDownOpening;
            monoMotronicMenuItem.DropDownClosed += this.monoMotronicMenuItem_DropDownClosed;

            // read descriptions

            this.monoMotronicReadDescriptionsMenuItem = new ToolStripMenuItem();
            this.monoMotronicReadDescriptionsMenuItem.Text = "Read Descriptions   ";
            this.monoMotronicReadDescriptionsMenuItem.Image = Resources.Descriptions;
            // Shortcut keys are F1 descriptions, F2 faults, F3 actuators, F4 basic settings and F5
            // clear faults.
            this.monoMotronicReadDescriptionsMenuItem.ShortcutKeys = Keys.F1;
            this.monoMotronicReadDescriptionsMenuItem.Click += this.monoMotronicReadDescriptionsMenuItem_Click;

            // -------------------------

            ToolStripItem sep1MenuItem = new ToolStripSeparator();

            // read faults

            this.monoMotronicReadFaultsMenuItem = new ToolStripMenuItem();
            this.monoMotronicReadFaultsMenuItem.Text = "Read Faults   ";
            this.monoMotronicReadFaultsMenuItem.Image = Resources.Faults;
            this.monoMotronicReadFaultsMenuItem.ShortcutKeys = Keys.F2;
            this.monoMotronicReadFaultsMenuItem.Click += this.monoMotronicReadFaultsMenuItem_Click;

            // clear faults

            monoMotronicClearFaultsMenuItem = new ToolStripMenuItem();
            monoMotronicClearFaultsMenuItem.Text = "Clear Faults...   ";
            monoMotronicClearFaultsMenuItem.Image = Resources.Clear;
            monoMotronicClearFaultsMenuItem.ShortcutKeys = Keys.F5;
            monoMotronicClearFaultsMenuItem.Click += this.monoMotronicClearFaultsMenuItem_Click;

            // -------------------------

            ToolStripItem sep2MenuItem = new ToolStripSeparator();

            // basic settings

            monoMotronicBasicSettingsMenuItem = new ToolStripMenuItem();
            monoMotronicBasicSettingsMenuItem.Text = "Basic Settings   ";
            monoMotronicBasicSettingsMenuItem.Image = Resources.Measurements;
            monoMotronicBasicSettingsMenuItem.ShortcutKeys = Keys.F4;
            monoMotronicBasicSettingsMenuItem.Click += this.monoMotronicBasicSettingsMenuItem_Click;

            // -------------------------

            ToolStripItem sep3MenuItem = new ToolStripSeparator();

            // test actuators

            monoMotronicTestActuatorsMenuItem = new ToolStripMenuItem();
            monoMotronicTestActuatorsMenuItem.Text = "Test Actuators...   ";
            monoMotronicTestActuatorsMenuItem.Image = Resources.Actuators;
            monoMotronicTestActuatorsMenuItem.ShortcutKeys = Keys.F3;
            // Because this item later reads "Next Actuator", F3 both starts the actuator test and
            // steps it forward.
            monoMotronicTestActuatorsMenuItem.Click += this.monoMotronicTestActuatorsMenuItem_Click;

            // -------------------------

            ToolStripItem sep4MenuItem = new ToolStripSeparator();

            // read RAM

            this.monoMotronicReadRamMenuItem = new ToolStripMenuItem();
            this.monoMotronicReadRamMenuItem.Text = "Read RAM...";
            this.monoMotronicReadRamMenuItem.Image = Resources.Data;
            // The RAM item gets no shortcut key, so it can only be started from the menu.
            this.monoMotronicReadRamMenuItem.Click += this.monoMotronicReadRamMenuItem_Click;

            // -------------------------

            // add menu items

            monoMotronicMenuItem.DropDownItems.AddRange
            (
                new ToolStripItem[]
                {
                    this.monoMotronicReadDescriptionsMenuItem,
                    sep1MenuItem,
                    this.monoMotronicReadFaultsMenuItem,
                    this.monoMotronicClearFaultsMenuItem,
                    sep2MenuItem,
                    this.monoMotronicBasicSettingsMenuItem,
                    sep3MenuItem,
                    this.monoMotronicTestActuatorsMenuItem,
                    sep4MenuItem,
                    this.monoMotronicReadRamMenuItem
                }
            );

            // The menu is shown only after all of its items are in place; Dispose hides it again.
            monoMotronicMenuItem.Visible = true;

            // All three session markers start clear, so IsIdling is true and every command is
            // available at first.
            this.basicSettings = false;
            this.actuatorsTest = null;
            this.ramData = false;

        } // Scanner

        /// <summary>
        /// Polls the unit with MonoComm.Vag.Idle. Ok and Busy both count as healthy and pass on to
        /// the base idle handling, while any other status is turned into a MonoComm.Exception.
        /// </summary>
        protected override void OnIdle()
        {
            try
            {
                MonoComm.Status status = MonoComm.Vag.Idle();
                switch (status)
                {
                    case MonoComm.Status.Ok:
                    case MonoComm.Status.Busy:
                        base.OnIdle();
                        break;

                    default:
                        throw new MonoComm.Exception(status);
                }
            }
            catch (Exception e)
            {
                // Any exception, including the one built from a bad status, is reported to the
                // main form here and does not leave OnIdle.
                mainForm.HandleException("Could not keep idling", e);
            }

        } // OnIdle

        /// <summary>
        ///     disposes the scanner
        /// </summary>
        /// <param name="disposing">
        /// true to release both managed and unmanaged resources; false to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // Managed cleanup runs only when disposing is true; base.Dispose runs in both cases.
            if (disposing)
            {
                // cleanup
                if (this.actuatorsTest != null)
                {
                    // A test that is still running is torn down first, and the menu text and
                    // status message are restored the same way the click handler does when a test
                    // ends.
                    this.actuatorsTest.Dispose();
                    this.actuatorsTest = null;

                    // Each cleanup step sits in its own empty catch, so a failure in one step does
                    // not skip the later steps or base.Dispose.
                    try
                    {
                        this.monoMotronicTestActuatorsMenuItem.Text = "Test Actuators...";
                        mainForm.PopStatusMessage(this.statusMessageId);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    CloseAllForms();
                }
                catch
                {
                }

                try
                {
                    ToolStripMenuItem monoMotronicMenuItem = mainForm.ControlUnitMenuItem;

                    monoMotronicMenuItem.Visible = false;
                    // Mono keeps a removed item's shortcut working (its handler would run on this disposed
                    // scanner), so the shortcuts are cleared first.
                    foreach (ToolStripItem item in monoMotronicMenuItem.DropDownItems)
                        if (item is ToolStripMenuItem)
                            ((ToolStripMenuItem)item).ShortcutKeys = Keys.None;
                    // Removes every item this scanner added, separators included, so the shared
                    // menu is left empty.
                    monoMotronicMenuItem.DropDownItems.Clear();

                    // The menu item belongs to the main form, so these handlers are detached to
                    // leave no calls into this disposed scanner.
                    monoMotronicMenuItem.DropDownOpening -= this.monoMotronicMenuItem_DropDownOpening;
                    monoMotronicMenuItem.DropDownClosed -= this.monoMotronicMenuItem_DropDownClosed;
                }
                catch
                {
                }
            }

            base.Dispose(disposing);
        } // Dispose

        /// <summary>
        /// Example: with basicSettings false, actuatorsTest null and ramData true, the result is
        /// false, and every command but a running actuator test is refused.
        /// </summary>
        bool IsIdling()
        {
            return ((!this.basicSettings) &&
                    (this.actuatorsTest == null) &&
                    (!this.ramData));

        } // IsIdling

        private void monoMotronicMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            bool idle = this.IsIdling();

            this.monoMotronicReadDescriptionsMenuItem.Enabled = idle;
            this.monoMotronicReadFaultsMenuItem.Enabled = idle;
            this.monoMotronicClearFaultsMenuItem.Enabled = idle;
            this.monoMotronicBasicSettingsMenuItem.Enabled = idle;
            // During an actuator test idle is false, but this item stays enabled (showing "Next
            // Actuator") so the test can advance; every other item is greyed out.
            this.monoMotronicTestActuatorsMenuItem.Enabled = idle || (this.actuatorsTest != null);
            this.monoMotronicReadRamMenuItem.Enabled = idle;

        } // monoMotronicMenuItem_DropDownOpening

        private void monoMotronicMenuItem_DropDownClosed(object sender, EventArgs e)
        {
            this.monoMotronicReadDescriptionsMenuItem.Enabled = true;
            this.monoMotronicReadFaultsMenuItem.Enabled = true;
            this.monoMotronicClearFaultsMenuItem.Enabled = true;
            this.monoMotronicBasicSettingsMenuItem.Enabled = true;
            this.monoMotronicTestActuatorsMenuItem.Enabled = true;
            this.monoMotronicReadRamMenuItem.Enabled = true;

        } // monoMotronicMenuItem_DropDownClosed

        private void monoMotronicReadDescriptionsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling())
                {
                    Application.Update();

                    // A local id, not the field: the message is popped in the finally below as
                    // soon as the form is open, since no session continues after this click.
                    int statusMessageId = mainForm.PushStatusMessage("Reading descriptions");
                    try
                    {
                        XmlNode descriptionsXmlNode = Configuration.FindXmlNode(configurationXmlNode, "Descriptions");

                        DescriptionsForm descriptionsForm = new DescriptionsForm(this, descriptionsXmlNode);
                        try
                        {
                            // Execute runs before AddForm. If it throws, the form is disposed here
                            // and the exception is passed on to the outer catch, which reports it.
                            descriptionsForm.Execute();

                            // Once added, the form belongs to the scanner's form list and is no
                            // longer disposed here.
                            this.AddForm(descriptionsForm);
                        }
                        catch
                        {
                            descriptionsForm.Dispose();

                            throw;
                        }
                    }
                    finally
                    {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception ex)
            {
                mainForm.HandleException("Could not read descriptions", ex);
            }
        } // monoMotronicReadDescriptionsMenuItem_Click

        private void monoMotronicReadFaultsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling())
                {
                    Application.Update();

                    int statusMessageId = mainForm.PushStatusMessage("Reading faults");
                    try
                    {
                        // Same pattern as Read Descriptions, using the Faults node and a
                        // FaultsForm.
                        XmlNode faultsXmlNode = Configuration.FindXmlNode(configurationXmlNode, "Faults");

                        FaultsForm faultsForm = new FaultsForm(this, faultsXmlNode);
                        try
                        {
                            faultsForm.Execute();

                            this.AddForm(faultsForm);
                        }
                        catch
                        {
                            faultsForm.Dispose();

                            throw;
                        }
                    }
                    finally
                    {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception ex)
            {
                mainForm.HandleException("Could not read faults", ex);
            }

        } // monoMotronicReadFaultsMenuItem_Click

        private void monoMotronicClearFaultsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling())
                {
                    Application.Update();

                    // confirm
                    string message = "Control unit fault memory will be cleared";
                    // With the Throw option, an error while showing the box goes to the outer
                    // catch before anything is sent to the unit.
                    DialogResult result = mainForm.ShowDialogBox
                    (
                        mainForm,
                        message,
                        MessageFormButtons.OkCancel,
                        MessageFormIcon.Exclamation,
                        ShowDialogOptions.Throw
                    );

                    // Cancel leaves without clearing and without pushing a status message.
                    if (result == DialogResult.Cancel)
                    {
                        return;
                    }

                    int statusMessageId = mainForm.PushStatusMessage("Clearing faults");
                    try
                    {
                        // Only Ok counts as success here. Unlike in OnIdle, a Busy status is
                        // treated as a failure.
                        MonoComm.Status status = MonoComm.Vag.ClearFaults();
                        if (status != MonoComm.Status.Ok)
                        {
                            throw new MonoComm.Exception(status);
                        }
                    }
                    finally
                    {
                        mainForm.PopStatusMessage(statusMessageId);
                    }
                }
            }
            catch (Exception ex)
            {
                mainForm.HandleException("Could not clear faults", ex);
            }

        } // monoMotronicClearFaultsMenuItem_Click

        private void monoMotronicBasicSettingsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling())
                {
                    Application.Update();

                    // Stored in the field because the message must stay up until the form is
                    // disposed, which happens long after this handler returns.
                    this.statusMessageId = mainForm.PushStatusMessage("Basic Settings");
                    try
                    {
                        XmlNode basicSettingsXmlNode = Configuration.FindXmlNode(configurationXmlNode, "BasicSettings");

                        BasicSettingsForm basicSettingsForm = new BasicSettingsForm(this, basicSettingsXmlNode);
                        try
                        {
                            basicSettingsForm.Execute();

                            this.AddForm(basicSettingsForm, 75, 75, FormWindowState.Maximized);

                            // update flag
                            basicSettingsForm.Disposed += this.basicSettingsForm_Disposed;
                            // The flag is set only after the form is added and its Disposed
                            // handler is hooked; if any earlier step fails, the flag stays false.
                            this.basicSettings = true;
                        }
                        catch
                        {
                            basicSettingsForm.Dispose();

                            throw;
                        }
                    }
                    catch
                    {
                        // The message is popped only on failure. On success it stays, and
                        // basicSettingsForm_Disposed pops it later.
                        mainForm.PopStatusMessage(this.statusMessageId);

                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                mainForm.HandleException("Could not enter basic settings", ex);
            }

        } // monoMotronicBasicSettingsMenuItem_Click

        /// <summary>
        /// Ends the basic settings session: it pops the message pushed at the start and makes
        /// IsIdling true again.
        /// </summary>
        private void basicSettingsForm_Disposed(object sender, EventArgs e)
        {
            mainForm.PopStatusMessage(this.statusMessageId);
            this.basicSettings = false;

        } // basicSettingsForm_Disposed

        /// <summary>
        /// One menu item serves two roles. With no test running it asks for confirmation and starts
        /// a test; while a test runs, each click moves to the next actuator.
        /// </summary>
        private void monoMotronicTestActuatorsMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling() || (this.actuatorsTest != null))
                {
                    Application.Update();

                    if (this.actuatorsTest == null)
                    {
                        // confirm
                        string message = "Actuators test will be started. Make sure the engine is stopped" + "\n\n" +
                                         "Use menu Next Actuator to move to the next actuator";
                        DialogResult result = mainForm.ShowDialogBox
                        (
                            mainForm,
                            message,
                            MessageFormButtons.OkCancel,
                            MessageFormIcon.Exclamation,
                            ShowDialogOptions.Throw
                        );

                        if (result == DialogResult.Cancel)
                        {
                            return;
                        }

                        // The text is changed and the message pushed before the test is created,
                        // so the catch below can restore both if creation or Start fails.
                        this.monoMotronicTestActuatorsMenuItem.Text = "Next Actuator";
                        this.statusMessageId = mainForm.PushStatusMessage("Actuators");
                        try
                        {
                            XmlNode actuatorsXmlNode = Configuration.FindXmlNode(configurationXmlNode, "Actuators");

                            this.actuatorsTest = new ActuatorsTest(this, actuatorsXmlNode);
                            try
                            {
                                // A false result means the test has nothing active, so it is torn
                                // down at once and the user is told it has completed.
                                bool active = this.actuatorsTest.Start();
                                if (!active)
                                {
                                    this.actuatorsTest.Dispose();
                                    this.actuatorsTest = null;

                                    this.monoMotronicTestActuatorsMenuItem.Text = "Test Actuators...";
                                    mainForm.PopStatusMessage(this.statusMessageId);

                                    // The test is torn down already, so an error while this box
                                    // shows is reported at once (NoThrow) and not passed to the
                                    // cleanup below.
                                    message = "Actuators test completed";
                                    result = mainForm.ShowDialogBox
                                    (
                                        mainForm,
                                        message,
                                        MessageFormButtons.Ok,
                                        MessageFormIcon.Asterisk,
                                        ShowDialogOptions.NoThrow
                                    );
                                }
                            }
                            catch
                            {
                                // Disposes the half-started test and rethrows. The enclosing catch
                                // then restores the menu text and pops the message.
                                this.actuatorsTest.Dispose();
                                this.actuatorsTest = null;

                                throw;
                            }
                        }
                        catch
                        {
                            // Undoes the menu text change and the status message for any failure
                            // after they were set, including one passed on from the inner catch.
                            this.monoMotronicTestActuatorsMenuItem.Text = "Test Actuators...";
                            mainForm.PopStatusMessage(this.statusMessageId);

                            throw;
                        }
                    }
                    else
                    {
                        try
                        {
                            // A false result from Next means the last actuator is done and the
                            // session ends.
                            bool active = this.actuatorsTest.Next();
                            if (!active)
                            {
                                this.actuatorsTest.Dispose();
                                this.actuatorsTest = null;

                                this.monoMotronicTestActuatorsMenuItem.Text = "Test Actuators...";
                                mainForm.PopStatusMessage(this.statusMessageId);

                                // As at start, NoThrow keeps an error while this box shows
                                // out of the cleanup below.
                                string message = "Actuators test completed";
                                DialogResult result = mainForm.ShowDialogBox
                                (
                                    mainForm,
                                    message,
                                    MessageFormButtons.Ok,
                                    MessageFormIcon.Asterisk,
                                    ShowDialogOptions.NoThrow
                                );
                            }
                        }
                        catch
                        {
                            // There is no enclosing handler on this path, so this one catch does
                            // the full teardown: it disposes the test, resets the menu text and
                            // pops the message.
                            this.actuatorsTest.Dispose();
                            this.actuatorsTest = null;

                            this.monoMotronicTestActuatorsMenuItem.Text = "Test Actuators...";
                            mainForm.PopStatusMessage(this.statusMessageId);

                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message below is used for failures both when starting a test and when
                // advancing one.
                mainForm.HandleException("Could not start actuator", ex);
            }

        } // monoMotronicTestActuatorsMenuItem_Click

        private void monoMotronicReadRamMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (IsIdling())
                {
                    Application.Update();

                    // Unlike the other forms, the RAM form is not executed before it is added; it
                    // is passed straight to AddForm.
                    DataForm ramForm = new DataForm(DataFormKind.Ram, this);
                    try
                    {
                        this.AddForm(ramForm, 75, 75, FormWindowState.Maximized);

                        // update flag
                        ramForm.Finished += this.ramForm_Finished;
                        // The flag is set only after the Finished handler is hooked, so the flag
                        // is always cleared by that event.
                        this.ramData = true;
                    }
                    catch
                    {
                        ramForm.Dispose();

                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                mainForm.HandleException("Could not read RAM", ex);
            }

        } // monoMotronicReadRamMenuItem_Click

        /// <summary>
        /// Ends the RAM session on the form's Finished event rather than on Disposed, unlike Basic
        /// Settings; no status message needs popping here.
        /// </summary>
        private void ramForm_Finished(object sender, EventArgs e)
        {
            // update flag
            this.ramData = false;

        } // ramForm_Finished

    } // Scanner

} // MonoScan.Scanners.Vag.MonoMotronic121

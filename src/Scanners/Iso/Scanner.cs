/*
 * Adds a "Control Unit" menu with read-faults and clear-faults commands to the main form, and
 * keeps the control unit session alive while idle. The constructor fills and shows the menu that
 * the main form shares, and Dispose hides and empties it again. Each idle tick sends a
 * tester-present request before the base idle work. Both menu handlers show a status message while
 * they work and pass any error to the main form's exception handler, so no exception leaves an
 * event handler.
 */
using System;
using System.Windows.Forms;

namespace MonoScan.Scanners.Iso
{
   public class Scanner : Scanners.Scanner
   {
      // internal variables
      ToolStripMenuItem controlUnitReadFaultsMenuItem;
      ToolStripMenuItem controlUnitClearFaultsMenuItem;

      public Scanner(MainForm mainForm, int idleInterval) : base(mainForm, idleInterval)
      {
         // setup menu
         ToolStripMenuItem controlUnitMenuItem = mainForm.ControlUnitMenuItem;
         controlUnitMenuItem.Text = "Control Unit";

         controlUnitReadFaultsMenuItem = new ToolStripMenuItem();
         controlUnitReadFaultsMenuItem.Text = "Read Faults";
         controlUnitReadFaultsMenuItem.Image = Properties.Resources.Faults;
         controlUnitReadFaultsMenuItem.Click += new EventHandler(controlUnitReadFaultsMenuItem_Click);

         controlUnitClearFaultsMenuItem = new ToolStripMenuItem();
         controlUnitClearFaultsMenuItem.Text = "Clear Faults...";
         controlUnitClearFaultsMenuItem.Image = Properties.Resources.Clear;
         controlUnitClearFaultsMenuItem.Click += new EventHandler(controlUnitClearFaultsMenuItem_Click);

         controlUnitMenuItem.DropDownItems.AddRange(new ToolStripItem[] { controlUnitReadFaultsMenuItem, controlUnitClearFaultsMenuItem });
         controlUnitMenuItem.Visible = true;
      }

      protected override void OnIdle()
      {
         try
         {
            // The request is sent on every idle tick, before the base class's idle work runs.
            MonoComm.Status status = MonoComm.Iso.TesterPresent();
            if ((status != MonoComm.Status.Success) && (status < MonoComm.Status.Error))
               throw new MonoComm.Exception(status);
            base.OnIdle();
         }
         catch (Exception exception)
         {
            // Idle errors are reported here rather than thrown out of the idle callback.
            mainForm.HandleException("Could not keep idling", exception);
         }
      }

      protected override void Dispose(bool disposing)
      {
         // Each cleanup step has its own try block, so a failure while closing forms still lets
         // the menu be hidden. Errors are discarded because nothing here could report them.
         if (disposing)
         {
            try
            {
               CloseAllForms();
            }
            catch {}

            try
            {
               ToolStripMenuItem controlUnitMenuItem = mainForm.ControlUnitMenuItem;
               controlUnitMenuItem.Visible = false;
               // This removes every drop-down item on the shared menu, not just the two this class
               // added.
               controlUnitMenuItem.DropDownItems.Clear();
            }
            catch {}
         }
         base.Dispose(disposing);
      }

      void controlUnitReadFaultsMenuItem_Click(object sender, EventArgs e)
      {
         try
         {
            Application.Update();
            int statusMessageId = mainForm.PushStatusMessage("Reading faults");
            try
            {
               System.Xml.XmlNode faultsXmlNode = Configuration.FindXmlNode(mainForm.XmlNode, "Iso/Faults");
               FaultsForm faultsForm = new FaultsForm(this, faultsXmlNode);
               try
               {
                  // The form is added to the open forms only after Execute succeeds. If Execute
                  // fails, the form is disposed and the exception is rethrown to the outer
                  // handler.
                  faultsForm.Execute();
                  AddForm(faultsForm);
               }
               catch
               {
                  faultsForm.Dispose();
                  throw;
               }
            }
            finally
            {
               // The status message pushed above is popped whether loading succeeds or throws.
               mainForm.PopStatusMessage(statusMessageId);
            }
         }
         catch (Exception exception)
         {
            mainForm.HandleException("Could not read faults", exception);
         }
      }

      void controlUnitClearFaultsMenuItem_Click(object sender, EventArgs e)
      {
         try
         {
            Application.Update();
            string message = "Control unit fault memory will be cleared";
            DialogResult dialogResult = mainForm.ShowDialogBox(mainForm, message, MessageFormButtons.OkCancel, MessageFormIcon.Exclamation, ShowDialogOptions.Throw);
            // Only Cancel aborts. Any other result goes on to clear the fault memory.
            if (dialogResult == DialogResult.Cancel)
               return;
            int statusMessageId = mainForm.PushStatusMessage("Clearing faults");
            try
            {
               MonoComm.Status status = MonoComm.Iso.ClearDiagnosticInformation();
               // Unlike the idle check, any status other than Success is raised as an error here.
               if (status != MonoComm.Status.Success)
                  throw new MonoComm.Exception(status);
            }
            finally
            {
               mainForm.PopStatusMessage(statusMessageId);
            }
         }
         catch (Exception exception)
         {
            mainForm.HandleException("Could not clear faults", exception);
         }
      }
   }
}

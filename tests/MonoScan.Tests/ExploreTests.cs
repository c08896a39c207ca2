/*
 * Drives Connection > Explore through the main window as a user would: it starts the scan, waits
 * for it to end, then saves the result as RTF, text and XML, and in one test into the installed
 * MonoScan.xml that the next MainForm reads. Each test clears the saved configuration before and
 * after its run and works in its own temporary folder. The test that overwrites MonoScan.xml
 * restores its text in finally. While a scan runs, Connect stays disabled; it is enabled again
 * once the main window drops its exploreForm field.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace MonoScan.Tests
{
	/// <summary>
	/// Connection > Explore (MonoScan.ExploreForm): the scan of the stand-in vehicle's Vag/Systems.
	/// </summary>
	public class ExploreTests
	{
		/// <summary>
		/// Reads whether the Connect item under the Connection menu is enabled, which these tests
		/// use to see whether the link is free.
		/// </summary>
		private static bool ConnectEnabled(MainForm mainForm)
		{
			return TestHelpers.Enabled(TestHelpers.FindMenuItem(mainForm.MainMenuStrip.Items, "Connection"), "Connect");
		}

		[Fact]
		public void ExploreReportsEachUnitAndSavesTheSystemsForTheNextStart()
		{
			// Explore > Save overwrites this file, so its text is kept here and written back in
			// finally.
			string installedXml = Path.Combine(TestHelpers.Folder, "MonoScan.xml");
			string original = File.ReadAllText(installedXml);
			// A GUID in the folder name keeps test runs from sharing files.
			string folder = Path.Combine(Path.GetTempPath(), "ExploreTests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			TestHelpers.DeleteConfiguration();
			MainForm mainForm = TestHelpers.CreateMainForm();
			try
			{
				ExploreForm exploreForm;
				// The answerer records the texts of the dialogs shown while it lives; an empty
				// Texts list afterwards means no message came up.
				using (DialogAnswerer answerer = new DialogAnswerer(null))
				{
					TestHelpers.Click(mainForm, "Connection", "Explore...");
					// The new explore window is the main window's active MDI child.
					exploreForm = (ExploreForm)mainForm.ActiveMdiChild;
					TestHelpers.Get<Button>(exploreForm, "exploreButton").PerformClick();
					// While the scan runs the link is taken: no Connect.
					Assert.False(ConnectEnabled(mainForm));
					// Waits up to 60 s for the main window to clear its exploreForm field, which
					// it does when the scan finishes.
					TestHelpers.PumpUntil(() => TestHelpers.Get<ExploreForm>(mainForm, "exploreForm") == null, 60000);
					Assert.Empty(answerer.Texts);
					// Finished made the main window forget the window.
					Assert.Null(TestHelpers.Get<ExploreForm>(mainForm, "exploreForm"));
					Assert.True(ConnectEnabled(mainForm));

					string text = TestHelpers.Text(exploreForm);
					// Each answering unit is listed with its protocol, its baud rate where KW1281
					// is used, and its part number; Airbags does not answer, which leaves five
					// systems.
					Assert.Contains("Engine, KW1281, 9600 baud, 3A0907311", text);
					Assert.Contains("Auto Trans, KW2000, 01M927733", text);
					Assert.Contains("ABS Brakes, KW2000, ", text);
					Assert.Contains("Instruments, KW1281, 9600 baud, 1H0919033A", text);
					Assert.Contains("Immobilizer, KW1281, 4800 baud", text);
					Assert.DoesNotContain("Airbags", text);
					Assert.Contains("Systems : 5 systems found", text);

					// Select All and Copy are reached through the main window's Explore menu,
					// where the child's menu appears.
					TestHelpers.Click(mainForm, "Explore", "Select All");
					TestHelpers.Click(mainForm, "Explore", "Copy");
					Assert.Contains("Systems : 5 systems found", Clipboard.GetText());
				}

				// Each format goes through the same Save As dialog; here only the presence of a
				// unit name is checked, and the XML structure is checked below.
				foreach (string name in new string[] { "explore.rtf", "explore.txt", "explore.xml" })
				{
					string path = Path.Combine(folder, name);
					using (DialogAnswerer answerer = new DialogAnswerer(f => TestHelpers.ChooseFile(f, path)))
					{
						TestHelpers.Click(mainForm, "Explore", "Save As...");
						Assert.Empty(answerer.Texts);
					}
					Assert.Contains("Instruments", File.ReadAllText(path));
				}

				// The XML file: the answering units with their protocol, the silent address under
				// Other.
				XmlDocument saved = new XmlDocument();
				saved.Load(Path.Combine(folder, "explore.xml"));
				// Codes are two-digit addresses: 25 answered at 4800 baud, 02 and 03 answered with
				// Slow and Fast start, and 15 stayed silent.
				Assert.Equal("10", saved.SelectSingleNode("/MonoScan/@SchemaVersion").Value);
				Assert.Equal("4800", saved.SelectSingleNode("/MonoScan/Vag/Systems/System[@Code='25']/@BaudRate").Value);
				Assert.Equal("Slow", saved.SelectSingleNode("/MonoScan/Vag/Systems/System[@Code='02']/@StartCommType").Value);
				Assert.Equal("Fast", saved.SelectSingleNode("/MonoScan/Vag/Systems/System[@Code='03']/@StartCommType").Value);
				Assert.NotNull(saved.SelectSingleNode("/MonoScan/Vag/Systems/Other/System[@Code='15']"));

				// With the window done, Connect works again.
				TestHelpers.Connect(mainForm, "Instruments");
				Assert.True(TestHelpers.Get<bool>(mainForm, "connected"));
				TestHelpers.Click(mainForm, "Connection", "Disconnect");

				// Save: into the installed MonoScan.xml, which the next start reads.
				using (DialogAnswerer answerer = new DialogAnswerer(null))
				{
					// Save opens no file dialog: Texts staying empty shows that it wrote
					// MonoScan.xml without asking.
					TestHelpers.Click(mainForm, "Explore", "Save");
					Assert.Empty(answerer.Texts);
				}
				mainForm.Dispose();

				// A fresh MainForm reads the saved file, so each system in the Connect submenu now
				// carries its protocol and its start type or baud rate.
				mainForm = TestHelpers.CreateMainForm();
				ToolStripMenuItem connectMenuItem = TestHelpers.FindMenuItem(TestHelpers.FindMenuItem(mainForm.MainMenuStrip.Items, "Connection").DropDownItems, "Connect");
				string captions = "";
				foreach (ToolStripItem item in connectMenuItem.DropDownItems)
					captions += item.Text + "\n";
				Assert.Contains("Auto Trans - KW2000, Slow", captions);
				Assert.Contains("Immobilizer - KW1281, 4800", captions);
				// Other holds the addresses that did not answer, such as 15.
				Assert.Contains("Other", captions);
				XmlDocument installed = new XmlDocument();
				installed.Load(installedXml);
				// The rest of the data file is kept.
				Assert.NotNull(installed.SelectSingleNode("/MonoScan/Iso/Faults"));
				Assert.NotNull(installed.SelectSingleNode("/MonoScan/Vag/ControlUnits"));
			}
			finally
			{
				// Runs even on failure: it disposes whichever MainForm is current, removes the
				// saved configuration, writes back MonoScan.xml and deletes the folder.
				mainForm.Dispose();
				TestHelpers.DeleteConfiguration();
				File.WriteAllText(installedXml, original);
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void CancelPutsTheSystemsNotYetProbedUnderOther()
		{
			string folder = Path.Combine(Path.GetTempPath(), "ExploreTests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			TestHelpers.DeleteConfiguration();
			MainForm mainForm = TestHelpers.CreateMainForm();
			try
			{
				// The canceled scan is still saved through Save As, to show what it left behind.
				string path = Path.Combine(folder, "canceled.xml");
				using (DialogAnswerer answerer = new DialogAnswerer(null))
				{
					TestHelpers.Click(mainForm, "Connection", "Explore...");
					ExploreForm exploreForm = (ExploreForm)mainForm.ActiveMdiChild;
					Button exploreButton = TestHelpers.Get<Button>(exploreForm, "exploreButton");
					// The first click starts the scan and turns the button into Cancel; the second
					// click cancels the scan before any system has been probed.
					exploreButton.PerformClick();
					Assert.Equal("Cancel", exploreButton.Text);
					exploreButton.PerformClick();
					Assert.Empty(answerer.Texts);
					// After Cancel the button stays disabled and the main window has already
					// dropped exploreForm, just as after a finished scan.
					Assert.False(exploreButton.Enabled);
					Assert.Null(TestHelpers.Get<ExploreForm>(mainForm, "exploreForm"));
				}
				using (DialogAnswerer answerer = new DialogAnswerer(f => TestHelpers.ChooseFile(f, path)))
				{
					TestHelpers.Click(mainForm, "Explore", "Save As...");
					Assert.Empty(answerer.Texts);
				}
				XmlDocument saved = new XmlDocument();
				saved.Load(path);
				// Nothing was probed: every configured system (Airbags from Other too) is kept.
				Assert.Null(saved.SelectSingleNode("/MonoScan/Vag/Systems/System"));
				Assert.Equal(6, saved.SelectNodes("/MonoScan/Vag/Systems/Other/System").Count);
			}
			finally
			{
				mainForm.Dispose();
				TestHelpers.DeleteConfiguration();
				Directory.Delete(folder, true);
			}
		}
	}
}

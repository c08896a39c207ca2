using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MonoScan.Scanners.Velleman.Pcsu1000;
using Xunit;

namespace MonoScan.Tests
{
	/// <summary>
	/// The Velleman PCSU1000 jobs, run through the main window's menus as a user runs them, against the
	/// simulated scope of stubs/Velleman (channel 1: 14.1 V supply through an x10 probe, channel 2: a
	/// 0.1..0.9 V lambda sensor).
	/// </summary>
	public class ScopeTests : IDisposable
	{
		private readonly MainForm mainForm;
		private readonly DialogAnswerer answerer;
		private readonly string folder = Path.Combine(Path.GetTempPath(), "scope-tests-" + Guid.NewGuid().ToString("N"));
		private string fileName;

		public ScopeTests()
		{
			Directory.CreateDirectory(folder);
			mainForm = TestHelpers.CreateMainForm();
			// File dialogs get fileName; any message box the program shows is recorded in answerer.Texts.
			answerer = new DialogAnswerer(f => fileName != null && TestHelpers.ChooseFile(f, fileName));
		}

		public void Dispose()
		{
			answerer.Dispose();
			mainForm.Dispose();
			Directory.Delete(folder, true);
		}

		[Fact]
		public void ConnectScopeShowsOnAndDisconnectClearsIt()
		{
			TestHelpers.Click(mainForm, "Connection", "Connect Scope");
			Assert.Equal("ON", StatusText());
			Assert.True(mainForm.ScopeMenuItem.Visible);
			Assert.Equal(new[] {"Multimeter", "Oscilloscope", "Velleman"}, ScopeItems().Select(i => i.Text.Trim()).ToArray());

			DisconnectScope();
			Assert.Equal("", StatusText());
			Assert.False(mainForm.ScopeMenuItem.Visible);
			Assert.Empty(answerer.Texts);
		}

		[Fact]
		public void MultimeterShowsBothChannelsGraphsCopiesClearsAndSaves()
		{
			TestHelpers.Click(mainForm, "Connection", "Connect Scope");
			TestHelpers.Click(mainForm, "Scope", "Multimeter");
			MultimeterForm form = mainForm.MdiChildren.OfType<MultimeterForm>().Single();
			TestHelpers.Pump(300);

			// x10 on -80..80 V: the supply reads about 14 V; plain volts on 0..4 V: the BNC's 1.41 V
			// and the lambda sensor's 0.1..0.9 V.
			double[] values = Needles(form);
			Assert.InRange(values[0], 13.0, 15.0);
			TestHelpers.Commit(form, "modeComboBox1", 1);
			TestHelpers.Commit(form, "modeComboBox2", 1);
			TestHelpers.Commit(form, "voltageComboBox1", 11);
			TestHelpers.Commit(form, "voltageComboBox2", 11);
			values = Needles(form);
			Assert.InRange(values[0], 1.35, 1.47);
			Assert.InRange(values[1], 0.03, 0.97);
			// Every range of both tables measures without closing the window.
			for (int mode = 0; mode < 2; mode++)
				for (int range = 0; range < 18; range++) {
					TestHelpers.Commit(form, "modeComboBox1", mode);
					TestHelpers.Commit(form, "voltageComboBox1", range);
					TestHelpers.Commit(form, "voltageComboBox2", range);
				}
			TestHelpers.Commit(form, "modeComboBox2", 2);
			Assert.Contains("Channel 2 : NA", CopyText(form, "Multimeter"));

			Item(form, "Multimeter", "Graphing").PerformClick();
			TestHelpers.Pump(600);
			string table = CopyText(form, "Multimeter");
			Assert.Contains("Time (ms); Channel 1", table);
			Assert.True(Rows(table).Length >= 3);
			Item(form, "Multimeter", "Clear").PerformClick();
			Assert.Empty(Rows(CopyText(form, "Multimeter")));
			TestHelpers.Pump(400);

			using (BinaryReader reader = new BinaryReader(File.OpenRead(Save(form, "Multimeter", "graph.msg"))))
				Assert.Equal("Measurements", reader.ReadString());
			Assert.Contains("Time (ms); Channel 1", File.ReadAllText(Save(form, "Multimeter", "graph.txt")));
			Assert.Empty(answerer.Texts);
		}

		[Fact]
		public void OscilloscopeRunsTriggersCopiesSavesAndOpens()
		{
			TestHelpers.Click(mainForm, "Connection", "Connect Scope");
			TestHelpers.Click(mainForm, "Scope", "Oscilloscope");
			OscilloscopeForm form = mainForm.MdiChildren.OfType<OscilloscopeForm>().Single();
			// 250 kHz, channel 1 plain volts on 0..4 V (the BNC's 1.41 V and its ripple).
			TestHelpers.Commit(form, "timeComboBox", 7);
			TestHelpers.Commit(form, "couplingComboBox1", 2);
			TestHelpers.Commit(form, "voltageComboBox1", 11);

			// Single run: one frame, then the button reads Start again.
			Button start = TestHelpers.Get<Button>(form, "startButton");
			TestHelpers.Commit(form, "runningModeComboBox", 1);
			start.PerformClick();
			Assert.Equal("Stop", start.Text);
			Assert.True(TestHelpers.PumpUntil(() => start.Text == "Start", 5000));
			string[][] rows = Rows(CopyText(form, "Oscilloscope"));
			Assert.Equal(4096, rows.Length);
			Assert.Equal("4", rows[1][0]);
			Assert.InRange(double.Parse(rows[100][1]), 1.3, 1.5);

			// Triggered on channel 1 at the level of its trace (1.41 V on the bar's 0..4 V): a frame comes
			// only when the level the window sends is the one the bar shows.
			TestHelpers.Commit(form, "triggerComboBox", 1);
			TestHelpers.Get<TrackBar>(form, "triggerLevelTrackBar").Value = (int)Math.Round(1.41 * 255 / 4.0);
			start.PerformClick();
			Assert.True(TestHelpers.PumpUntil(() => start.Text == "Start", 5000));

			// Repeated run keeps taking frames until Stop.
			TestHelpers.Commit(form, "runningModeComboBox", 0);
			TestHelpers.Commit(form, "triggerComboBox", 0);
			start.PerformClick();
			TestHelpers.Pump(1000);
			Assert.Equal("Stop", start.Text);
			start.PerformClick();
			Assert.Equal("Start", start.Text);

			Assert.StartsWith("\r\n     Oscillogram", File.ReadAllText(Save(form, "Oscilloscope", "trace.txt")));
			string msg = Save(form, "Oscilloscope", "trace.msg");

			// Tools > Open File shows the saved oscillogram.
			int windows = mainForm.MdiChildren.Length;
			fileName = msg;
			TestHelpers.Click(mainForm, "Tools", "Open File...");
			Assert.Equal(windows + 1, mainForm.MdiChildren.Length);
			Assert.Empty(answerer.Texts);
		}

		[Fact]
		public void F12OpensNoMultimeterWhileTheOscilloscopeIsOpen()
		{
			TestHelpers.Click(mainForm, "Connection", "Connect Scope");
			TestHelpers.Click(mainForm, "Scope", "Oscilloscope");
			OscilloscopeForm oscilloscope = mainForm.MdiChildren.OfType<OscilloscopeForm>().Single();
			// F12 clicks the item with the drop-down closed, where it is enabled.
			ToolStripMenuItem multimeter = ScopeItems().First();
			Assert.True(multimeter.Enabled);
			multimeter.PerformClick();
			Assert.Empty(mainForm.MdiChildren.OfType<MultimeterForm>());

			oscilloscope.Close();
			TestHelpers.Pump(100);
			multimeter.PerformClick();
			Assert.Single(mainForm.MdiChildren.OfType<MultimeterForm>());
			Assert.Empty(answerer.Texts);
		}

		[Fact]
		public void VellemanShowsAndHidesTheVendorPanel()
		{
			TestHelpers.Click(mainForm, "Connection", "Connect Scope");
			foreach (bool shown in new[] {true, false}) {
				TestHelpers.Click(mainForm, "Scope", "Velleman");
				mainForm.ScopeMenuItem.ShowDropDown();
				Assert.Equal(shown, ScopeItems().Last().Checked);
				mainForm.ScopeMenuItem.HideDropDown();
			}
			Assert.Empty(answerer.Texts);
		}

		// --- helpers ---

		/// <summary>Connection > Disconnect: the scope's item, which follows the vehicle's of the same text.</summary>
		private void DisconnectScope()
		{
			ToolStripMenuItem connection = TestHelpers.FindMenuItem(mainForm.MainMenuStrip.Items, "Connection");
			connection.ShowDropDown();
			ToolStripMenuItem disconnect = connection.DropDownItems.OfType<ToolStripMenuItem>().Last(i => i.Text.Trim() == "Disconnect");
			connection.HideDropDown();
			disconnect.PerformClick();
			TestHelpers.Pump(50);
		}

		private IEnumerable<ToolStripMenuItem> ScopeItems()
		{
			return mainForm.ScopeMenuItem.DropDownItems.OfType<ToolStripMenuItem>();
		}

		private string StatusText()
		{
			return TestHelpers.Get<StatusBarPanel>(mainForm, "scopeConnectionStatusBarPanel").Text;
		}

		/// <summary>An item of the window's menu, as merged into the main window's menu bar.</summary>
		private ToolStripMenuItem Item(Form form, string menu, string item)
		{
			Assert.Same(form, mainForm.ActiveMdiChild);
			return TestHelpers.FindMenuItem(TestHelpers.FindMenuItem(mainForm.MainMenuStrip.Items, menu).DropDownItems, item);
		}

		private string CopyText(Form form, string menu)
		{
			Item(form, menu, "Copy").PerformClick();
			return Clipboard.GetText();
		}

		/// <summary>The needles' readings, from the window's own Copy text ("Channel 1 : 13.8 V").</summary>
		private double[] Needles(Form form)
		{
			string[] lines = CopyText(form, "Multimeter").Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
			return lines.Where(l => l.Contains("Channel")).Select(l => {
				string[] parts = l.Split(':')[1].Trim().Split(' ');
				return double.Parse(parts[0]) * (parts[1] == "mV" ? 0.001 : 1);
			}).ToArray();
		}

		private static string[][] Rows(string table)
		{
			return table.Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries)
				.Select(l => l.Trim()).Where(l => l.Length > 0 && char.IsDigit(l[0]))
				.Select(l => l.Split(';').Select(p => p.Trim()).ToArray()).ToArray();
		}

		private string Save(Form form, string menu, string name)
		{
			fileName = Path.Combine(folder, name);
			Item(form, menu, "Save As...").PerformClick();
			Assert.True(File.Exists(fileName), fileName);
			return fileName;
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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
		private readonly List<string> messages = new List<string>();
		private readonly System.Windows.Forms.Timer watcher = new System.Windows.Forms.Timer();
		private readonly string folder = Path.Combine(Path.GetTempPath(), "scope-tests-" + Guid.NewGuid().ToString("N"));
		private string fileDialogTitle;
		private string fileDialogName;

		public ScopeTests()
		{
			Directory.CreateDirectory(folder);
			mainForm = new MainForm();
			mainForm.Show();
			// Answers the file dialogs and records (and closes) any message box the program shows.
			watcher.Interval = 100;
			watcher.Tick += Watch;
			watcher.Start();
			Pump(200);
		}

		public void Dispose()
		{
			watcher.Stop();
			mainForm.Close();
			mainForm.Dispose();
			Directory.Delete(folder, true);
		}

		[Fact]
		public void ConnectScopeShowsOnAndDisconnectClearsIt()
		{
			Click("Connection", "Connect Scope");
			Assert.Equal("ON", StatusText());
			Assert.True(mainForm.ScopeMenuItem.Visible);
			Assert.Equal(new[] {"Multimeter", "Oscilloscope", "Velleman"}, ScopeItems().Select(i => i.Text.Trim()).ToArray());

			Click("Connection", "Disconnect");
			Assert.Equal("", StatusText());
			Assert.False(mainForm.ScopeMenuItem.Visible);
			Assert.Empty(messages);
		}

		[Fact]
		public void MultimeterShowsBothChannelsGraphsCopiesClearsAndSaves()
		{
			Click("Connection", "Connect Scope");
			ScopeItem("Multimeter").PerformClick();
			MultimeterForm form = mainForm.MdiChildren.OfType<MultimeterForm>().Single();
			Pump(300);

			// x10 on -80..80 V: the supply reads about 14 V; plain volts on 0..4 V: the BNC's 1.41 V
			// and the lambda sensor's 0.1..0.9 V.
			double[] values = Needles(form);
			Assert.InRange(values[0], 13.0, 15.0);
			Commit(form, "modeComboBox1", 1);
			Commit(form, "modeComboBox2", 1);
			Commit(form, "voltageComboBox1", 11);
			Commit(form, "voltageComboBox2", 11);
			values = Needles(form);
			Assert.InRange(values[0], 1.35, 1.47);
			Assert.InRange(values[1], 0.03, 0.97);
			// Every range of both tables measures without closing the window.
			for (int mode = 0; mode < 2; mode++)
				for (int range = 0; range < 18; range++) {
					Commit(form, "modeComboBox1", mode);
					Commit(form, "voltageComboBox1", range);
					Commit(form, "voltageComboBox2", range);
				}
			Commit(form, "modeComboBox2", 2);
			Assert.Contains("Channel 2 : NA", CopyText(form, "Multimeter", "Copy"));

			Item(form, "Multimeter", "Graphing").PerformClick();
			Pump(600);
			string table = CopyText(form, "Multimeter", "Copy");
			Assert.Contains("Time (ms); Channel 1", table);
			Assert.True(Rows(table).Length >= 3);
			Item(form, "Multimeter", "Clear").PerformClick();
			Assert.Empty(Rows(CopyText(form, "Multimeter", "Copy")));
			Pump(400);

			Assert.Equal("Measurements", new BinaryReader(new MemoryStream(File.ReadAllBytes(Save(form, "Multimeter", "graph.msg")))).ReadString());
			Assert.Contains("Time (ms); Channel 1", File.ReadAllText(Save(form, "Multimeter", "graph.txt")));
			Assert.Empty(messages);
		}

		[Fact]
		public void OscilloscopeRunsTriggersCopiesSavesAndOpens()
		{
			Click("Connection", "Connect Scope");
			ScopeItem("Oscilloscope").PerformClick();
			OscilloscopeForm form = mainForm.MdiChildren.OfType<OscilloscopeForm>().Single();
			// 250 kHz, channel 1 plain volts on 0..4 V (the BNC's 1.41 V and its ripple).
			Commit(form, "timeComboBox", 7);
			Commit(form, "couplingComboBox1", 2);
			Commit(form, "voltageComboBox1", 11);

			// Single run: one frame, then the button reads Start again.
			Button start = Get<Button>(form, "startButton");
			Commit(form, "runningModeComboBox", 1);
			start.PerformClick();
			Assert.Equal("Stop", start.Text);
			Assert.True(PumpUntil(() => start.Text == "Start", 5000));
			string[][] rows = Rows(CopyText(form, "Oscilloscope", "Copy"));
			Assert.Equal(4096, rows.Length);
			Assert.Equal("4", rows[1][0]);
			Assert.InRange(double.Parse(rows[100][1]), 1.3, 1.5);

			// Triggered on channel 1 at 1.41 V: the trace crosses that level at sample 512, upwards on
			// the rising edge and downwards on the falling one.
			Commit(form, "triggerComboBox", 1);
			TrackBar level = Get<TrackBar>(form, "triggerLevelTrackBar");
			level.Value = (int)Math.Round(1.41 * 255 / 4.0);
			double threshold = level.Value * 4.0 / 255;
			foreach (int edge in new[] {0, 1}) {
				Commit(form, "triggerEdgeComboBox", edge);
				start.PerformClick();
				Assert.True(PumpUntil(() => start.Text == "Start", 5000));
				rows = Rows(CopyText(form, "Oscilloscope", "Copy"));
				double before = double.Parse(rows[511][1]), at = double.Parse(rows[512][1]);
				if (edge == 0)
					Assert.True(before < threshold && at >= threshold - 0.02, before + " " + at);
				else
					Assert.True(before > threshold && at <= threshold + 0.02, before + " " + at);
			}

			// Repeated run keeps taking frames until Stop.
			Commit(form, "runningModeComboBox", 0);
			Commit(form, "triggerComboBox", 0);
			start.PerformClick();
			Pump(1000);
			Assert.Equal("Stop", start.Text);
			start.PerformClick();
			Assert.Equal("Start", start.Text);

			Assert.StartsWith("\r\n     Oscillogram", File.ReadAllText(Save(form, "Oscilloscope", "trace.txt")));
			string msg = Save(form, "Oscilloscope", "trace.msg");
			Assert.Empty(messages);

			// Tools > Open File shows the saved oscillogram.
			int before2 = mainForm.MdiChildren.Length;
			fileDialogTitle = " Open File";
			fileDialogName = msg;
			Click("Tools", "Open File...");
			Assert.Equal(before2 + 1, mainForm.MdiChildren.Length);
			Assert.Empty(messages);
		}

		[Fact]
		public void VellemanShowsAndHidesTheVendorPanel()
		{
			Click("Connection", "Connect Scope");
			ToolStripMenuItem velleman = ScopeItem("Velleman");
			velleman.PerformClick();
			Pump(200);
			Form panel = System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(f => f.Text == "PCSU1000");
			Assert.True(panel.Visible);
			mainForm.ScopeMenuItem.ShowDropDown();
			Assert.True(velleman.Checked);
			mainForm.ScopeMenuItem.HideDropDown();
			velleman.PerformClick();
			Pump(200);
			Assert.False(panel.Visible);
			Click("Connection", "Disconnect");
			Assert.Empty(messages);
		}

		// --- helpers ---

		private static void Pump(int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			do {
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(10);
			} while (DateTime.Now < end);
		}

		private static bool PumpUntil(Func<bool> done, int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!done() && DateTime.Now < end) {
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(10);
			}
			return done();
		}

		private void Watch(object sender, EventArgs e)
		{
			foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray()) {
				if (fileDialogTitle != null && form.Text == fileDialogTitle) {
					Controls(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileDialogName;
					fileDialogTitle = null;
					Controls(form).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save" || b.Text.Replace("&", "") == "Open").PerformClick();
				}
				else if (form.GetType().Name == "MessageForm") {
					messages.Add(string.Join(" ", Controls(form).Select(c => c.Text)));
					form.Close();
				}
			}
		}

		private static IEnumerable<Control> Controls(Control parent)
		{
			foreach (Control child in parent.Controls) {
				yield return child;
				foreach (Control grandChild in Controls(child))
					yield return grandChild;
			}
		}

		private void Click(string menu, string item)
		{
			ToolStripMenuItem top = mainForm.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "").Trim() == menu);
			top.ShowDropDown();
			// Last: the scope's "Disconnect" follows the vehicle's.
			ToolStripMenuItem found = top.DropDownItems.OfType<ToolStripMenuItem>().Last(i => i.Text.Replace("&", "").Trim() == item);
			top.HideDropDown();
			found.PerformClick();
			Pump(100);
		}

		private IEnumerable<ToolStripMenuItem> ScopeItems()
		{
			return mainForm.ScopeMenuItem.DropDownItems.OfType<ToolStripMenuItem>();
		}

		private ToolStripMenuItem ScopeItem(string text)
		{
			return ScopeItems().First(i => i.Text.Trim() == text);
		}

		private string StatusText()
		{
			return Get<StatusBarPanel>(mainForm, "scopeConnectionStatusBarPanel").Text;
		}

		private static T Get<T>(object owner, string field)
		{
			return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		/// <summary>Chooses an entry of a combo box of the window as the user does.</summary>
		private static void Commit(Form form, string comboBox, int index)
		{
			ComboBox box = Get<ComboBox>(form, comboBox);
			box.SelectedIndex = index;
			typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] {EventArgs.Empty});
			Pump(50);
		}

		private static ToolStripMenuItem Item(Form form, string menu, string item)
		{
			ToolStripMenuItem top = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == menu);
			return top.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.Trim() == item);
		}

		private static string CopyText(Form form, string menu, string item)
		{
			Item(form, menu, item).PerformClick();
			return Clipboard.GetText();
		}

		/// <summary>The needles' readings, from the window's own Copy text ("Channel 1 : 13.8 V").</summary>
		private static double[] Needles(Form form)
		{
			string[] lines = CopyText(form, "Multimeter", "Copy").Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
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
			fileDialogName = Path.Combine(folder, name);
			fileDialogTitle = menu == "Multimeter" ? " Save Measurements" : " Save Oscillogram";
			Item(form, menu, "Save As...").PerformClick();
			Assert.True(File.Exists(fileDialogName), fileDialogName);
			return fileDialogName;
		}
	}
}

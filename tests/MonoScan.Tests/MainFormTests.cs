/*
 * Each test builds a MainForm from a deleted configuration, drives it through its menus with
 * TestHelpers, and disposes it in a finally block before deleting the configuration again, so no
 * test reads settings another one saved. Several tests dispose a form and create a second one,
 * because MonoScan.cfg is written when the form is disposed and read when the next one starts.
 * Modal dialogs are answered inside DialogAnswerer scopes: with null the dialogs' texts are
 * recorded, and with a delegate the dialog form is handed to it and its return value picks the
 * answer. Temporary files and the PATH variable are restored in finally blocks as well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MonoScan.Tests
{
	/// <summary>
	/// The main window's jobs, run as a user runs them: through MainForm as Program.Main creates it
	/// and its menu items, with the modal dialogs answered by a DialogAnswerer.
	/// </summary>
	public class MainFormTests
	{
		/// <summary>
		/// Empty while disconnected; otherwise the link protocol, such as "KW1281" or "KW2000",
		/// which can differ from the chosen Protocol option (VagAuto connects either).
		/// </summary>
		private static string Protocol(MainForm form)
		{
			return TestHelpers.Get<StatusBarPanel>(form, "protocolStatusBarPanel").Text;
		}

		/// <summary>
		/// Its drop-down holds the systems for the current Protocol option, so it is rebuilt when
		/// that option changes.
		/// </summary>
		private static ToolStripMenuItem ConnectMenu(MainForm form)
		{
			return TestHelpers.Get<ToolStripMenuItem>(form, "scannerConnectMenuItem");
		}

		[Fact]
		public void StartListsSystemsAndKeepsConfiguration()
		{
			TestHelpers.DeleteConfiguration();
			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				ToolStripItemCollection items = ConnectMenu(form).DropDownItems;
				// The six entries in order; the sixth is a submenu, not a system, and holds
				// Airbags.
				Assert.Equal(new string[] { "Engine", "Auto Trans", "ABS Brakes - KW2000, Fast", "Instruments", "Immobilizer", "Other" },
					new string[] { items[0].Text, items[1].Text, items[2].Text, items[3].Text, items[4].Text, items[5].Text });
				Assert.Equal("Airbags", ((ToolStripMenuItem)items[5]).DropDownItems[0].Text);
				Assert.Contains("Loaded '", TestHelpers.Get<Logger>(form, "logger").Text);

				// Bounds and logging visibility are changed before disposal, since disposal is
				// when they are saved.
				form.SetBounds(40, 50, 1000, 600);
				TestHelpers.Click(form, "Connection", "Logging");
			}
			finally
			{
				form.Dispose();
			}

			// The file is read only after Dispose, which is when it gets written.
			string cfg = File.ReadAllText(Path.Combine(TestHelpers.Folder, "MonoScan.cfg"));
			Assert.Contains("<Window Left=\"40\" Top=\"50\" Width=\"1000\" Height=\"600\" State=\"Normal\" />", cfg);

			form = TestHelpers.CreateMainForm();
			try
			{
				// The second form must take the saved bounds rather than a default size.
				Assert.Equal(new System.Drawing.Rectangle(40, 50, 1000, 600), form.Bounds);
				Assert.True(TestHelpers.Get<Logger>(form, "logger").Visible);
			}
			finally
			{
				form.Dispose();
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void StartWithOtherSchemaVersionShowsWhy()
		{
			TestHelpers.DeleteConfiguration();
			string xmlFile = Path.Combine(TestHelpers.Folder, "MonoScan.xml");
			string xml = File.ReadAllText(xmlFile);
			// Version 10 becomes 9, which load must refuse with the two version numbers in its
			// message; the original text is written back in finally so later tests load a valid
			// file.
			File.WriteAllText(xmlFile, xml.Replace("SchemaVersion=\"10\"", "SchemaVersion=\"9\""));
			try
			{
				using (DialogAnswerer answerer = new DialogAnswerer(null))
				{
					// Returns once the message is closed: the main window is never run.
					Program.Main();
					Assert.Single(answerer.Texts);
					Assert.Contains("Could not load MonoScan.xml", answerer.Texts[0]);
					Assert.Contains("MonoScan.xml schema version is invalid 9 vs 10", answerer.Texts[0]);
				}
			}
			finally
			{
				File.WriteAllText(xmlFile, xml);
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void ConnectAndDisconnectVagSystems()
		{
			TestHelpers.DeleteConfiguration();
			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				TestHelpers.Click(form, "Connection", "Connect", "Instruments");
				// The status shows the unit's identification in brackets, fields separated by
				// bars.
				Assert.Equal("[1H0919033A  |  KOMBI+WEGFAHRSP VDO V05  |  01102  |  12345]", TestHelpers.Status(form));
				Assert.Equal("KW1281", Protocol(form));
				Assert.True(form.ControlUnitMenuItem.Visible);
				Assert.Equal("Instruments", form.ControlUnitMenuItem.Text);

				TestHelpers.Click(form, "Connection", "Disconnect");
				// Disconnect must clear both status texts and hide the unit's menu.
				Assert.Equal("", TestHelpers.Status(form));
				Assert.Equal("", Protocol(form));
				Assert.False(form.ControlUnitMenuItem.Visible);

				// Under VagAuto the gearbox answers KW1281 at 10400 asking for KW2000: slow init.
				TestHelpers.Click(form, "Connection", "Connect", "Auto Trans");
				Assert.Equal("[01M927733 | AG4 Getriebe 01M | 000002 | 12345 | 444]", TestHelpers.Status(form));
				Assert.Equal("KW2000", Protocol(form));
				Assert.Equal("Transmission", form.ControlUnitMenuItem.Text);
				TestHelpers.Click(form, "Connection", "Disconnect");
				Assert.Equal("", TestHelpers.Status(form));
			}
			finally
			{
				form.Dispose();
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void ConnectToAddressWithoutUnitShowsError()
		{
			TestHelpers.DeleteConfiguration();
			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				using (DialogAnswerer answerer = new DialogAnswerer(null))
				{
					// No unit answers at this address: one message carrying the driver's status
					// code, and the form stays disconnected.
					TestHelpers.Click(form, "Connection", "Connect", "Other", "Airbags");
					Assert.Single(answerer.Texts);
					Assert.Contains("Could not connect", answerer.Texts[0]);
					Assert.Contains("MonoComm: 0x00000001", answerer.Texts[0]);
				}
				Assert.Equal("", TestHelpers.Status(form));
				Assert.False(form.ControlUnitMenuItem.Visible);
				// Still disconnected: Connect is offered again and Disconnect is not.
				ToolStripMenuItem connection = TestHelpers.Get<ToolStripMenuItem>(form, "scannerMenuItem");
				Assert.True(TestHelpers.Enabled(connection, "Connect"));
				Assert.False(TestHelpers.Enabled(connection, "Disconnect"));
			}
			finally
			{
				form.Dispose();
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void OptionsApplyAndSaveOrCancel()
		{
			TestHelpers.DeleteConfiguration();
			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				// Cancel changes nothing.
				using (DialogAnswerer answerer = new DialogAnswerer(f =>
				{
					OptionsForm options = (OptionsForm)f;
					options.Port = 7;
					options.Protocol = MonoScan.Protocol.Iso2000;
					return false;
				}))
				{
					TestHelpers.Click(form, "Tools", "Options...");
					Assert.IsType<OptionsForm>(answerer.Forms[0]);
				}
				Assert.Equal(1, form.Port);
				Assert.Equal(MonoScan.Protocol.VagAuto, form.Protocol);

				// OK applies each field; the protocol rebuilds the Connect menu.
				OptionsForm shown = null;
				// The first asserts check the defaults the dialog opens with, before new values
				// are set.
				TestHelpers.SetOptions(form, options =>
				{
					shown = options;
					Assert.Equal(MonoScan.Protocol.VagAuto, options.Protocol);
					Assert.Equal(new uint[] { 9600, 10400, 4800, 2000, 1200 }, options.BaudRates);
					Assert.Equal((byte)0xF1, options.ScannerAddress);
					Assert.Equal(MonoComm.MessageLevel.Warning, options.MessageLevel);
					options.Protocol = MonoScan.Protocol.Iso2000;
					options.Port = 3;
					options.BaudRates = new uint[] { 4800, 9600 };
					options.GraphCursorType = ZoneGraphCursorType.Point;
					options.VagBlockTimeout = 800;
				});
				Assert.NotNull(shown);
				Assert.Equal(MonoScan.Protocol.Iso2000, form.Protocol);
				Assert.Equal(3, form.Port);
				Assert.Equal(new uint[] { 4800, 9600 }, form.BaudRates);
				Assert.Equal(ZoneGraphCursorType.Point, form.GraphCursorType);
				// Under Iso2000 the Connect menu holds OBD-II alone.
				Assert.Single(ConnectMenu(form).DropDownItems);
				Assert.Equal("OBD-II", ConnectMenu(form).DropDownItems[0].Text);
			}
			finally
			{
				form.Dispose();
			}
			// Each changed option is written to its own element of the saved file.
			string cfg = File.ReadAllText(Path.Combine(TestHelpers.Folder, "MonoScan.cfg"));
			Assert.Contains("Protocol=\"Iso2000\"", cfg);
			Assert.Contains("<Adapter Port=\"3\"", cfg);
			Assert.Contains("<Kw1281 BlockTimeout=\"800\"", cfg);

			// The next start reads them back.
			form = TestHelpers.CreateMainForm();
			try
			{
				Assert.Equal(MonoScan.Protocol.Iso2000, form.Protocol);
				Assert.Equal(3, form.Port);
				Assert.Equal(new uint[] { 4800, 9600 }, form.BaudRates);
				Assert.Equal("OBD-II", ConnectMenu(form).DropDownItems[0].Text);
			}
			finally
			{
				form.Dispose();
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void OptionsWithInvalidBaudRatesApplyNothing()
		{
			TestHelpers.DeleteConfiguration();
			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				List<string> texts;
				// "fast" cannot be read as a baud rate; the Protocol set before it must not be
				// applied either.
				TestHelpers.SetOptions(form, options =>
				{
					options.Protocol = MonoScan.Protocol.Iso2000;
					TestHelpers.Get<TextBox>(options, "baudRatesTextBox").Text = "9600, fast";
				}, out texts);
				Assert.Single(texts);
				Assert.Contains("Could not apply options", texts[0]);
				// Every value is read before any is applied.
				Assert.Equal(MonoScan.Protocol.VagAuto, form.Protocol);
				Assert.Equal(new uint[] { 9600, 10400, 4800, 2000, 1200 }, form.BaudRates);
				Assert.Equal("Engine", ConnectMenu(form).DropDownItems[0].Text);
			}
			finally
			{
				form.Dispose();
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void ConnectAndDisconnectIsoSystem()
		{
			TestHelpers.DeleteConfiguration();
			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				TestHelpers.SetOptions(form, options => options.Protocol = MonoScan.Protocol.Iso2000);
				TestHelpers.Click(form, "Connection", "Connect", "OBD-II");
				// An empty pair of brackets: the connection gives no identification fields.
				Assert.Equal("[]", TestHelpers.Status(form));
				Assert.Equal("KW2000", Protocol(form));
				Assert.True(form.ControlUnitMenuItem.Visible);
				TestHelpers.Click(form, "Connection", "Disconnect");
				Assert.Equal("", Protocol(form));
				Assert.False(form.ControlUnitMenuItem.Visible);
			}
			finally
			{
				form.Dispose();
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void ErrorDuringFileDialogEndsItAndIsThrown()
		{
			TestHelpers.DeleteConfiguration();
			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				// The delegate runs while the dialog is shown and reports an error to the form;
				// ShowDialogFile with Throw must end the dialog and throw that same exception,
				// leaving the dialog hidden.
				using (SaveFileDialog saveFileDialog = new SaveFileDialog())
				using (DialogAnswerer answerer = new DialogAnswerer(f =>
				{
					// An error that arrives while the dialog is open (a measurement, the link).
					form.HandleException(null, new IOException("Link lost"));
					return true;
				}))
				{
					saveFileDialog.Title = " Save Measurements";
					IOException ex = Assert.Throws<IOException>(() => form.ShowDialogFile(form, saveFileDialog, ShowDialogOptions.Throw));
					Assert.Equal("Link lost", ex.Message);
					Assert.Single(answerer.Forms);
					Assert.False(answerer.Forms[0].Visible);
				}
			}
			finally
			{
				form.Dispose();
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void LoggingShowsMessagesAndItsMenuWorks()
		{
			TestHelpers.DeleteConfiguration();
			MainForm form = TestHelpers.CreateMainForm();
			string path = TestHelpers.TempFile(".txt");
			// A file next to the log file with the same base name, checked after the second save
			// to be untouched.
			string sibling = Path.ChangeExtension(path, ".tmp");
			try
			{
				Logger logger = TestHelpers.Get<Logger>(form, "logger");
				TestHelpers.Click(form, "Connection", "Logging");
				Assert.True(logger.Visible);
				using (DialogAnswerer answerer = new DialogAnswerer(null))
				{
					TestHelpers.Click(form, "Connection", "Connect", "Other", "Airbags");
				}
				// The MonoComm stand-in reports each unanswered attempt as a warning.
				Assert.True(logger.Text.Length > ("Loaded '" + TestHelpers.Folder).Length + 10);

				ContextMenuStrip menu = logger.ContextMenuStrip;
				// The context menu is shown so its items can be clicked as the user clicks them.
				menu.Show(logger, 10, 10);
				TestHelpers.FindMenuItem(menu.Items, "Go End").PerformClick();
				TestHelpers.FindMenuItem(menu.Items, "Copy").PerformClick();
				// Pumping lets the copy reach the clipboard before it is read.
				TestHelpers.Pump(100);
				Assert.Equal(logger.Text, Clipboard.GetText());

				using (DialogAnswerer answerer = new DialogAnswerer(f => TestHelpers.ChooseFile(f, path)))
				{
					TestHelpers.FindMenuItem(menu.Items, "Save As...").PerformClick();
				}
				Assert.Equal(logger.Text, File.ReadAllText(path));

				// Saved over it again (the dialog asks nothing): a file of its base name with .tmp is left as it was.
				File.WriteAllText(sibling, "kept");
				logger.AppendText("More\r\n");
				using (DialogAnswerer answerer = new DialogAnswerer(f =>
				{
					((SaveFileDialog)TestHelpers.GetFileDialog(f)).OverwritePrompt = false;
					return TestHelpers.ChooseFile(f, path);
				}))
				{
					TestHelpers.FindMenuItem(menu.Items, "Save As...").PerformClick();
				}
				Assert.Equal(logger.Text, File.ReadAllText(path));
				Assert.Equal("kept", File.ReadAllText(sibling));

				TestHelpers.FindMenuItem(menu.Items, "Clear").PerformClick();
				Assert.Equal("", logger.Text);
				menu.Close();

				TestHelpers.Click(form, "Connection", "Logging");
				Assert.False(logger.Visible);
			}
			finally
			{
				form.Dispose();
				File.Delete(path);
				File.Delete(sibling);
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void OpenFileShowsGraphsAndTexts()
		{
			TestHelpers.DeleteConfiguration();
			// Three supported types and one, .xyz, the form must refuse.
			string msg = TestHelpers.TempFile(".msg"), rtf = TestHelpers.TempFile(".rtf"), txt = TestHelpers.TempFile(".txt"), other = TestHelpers.TempFile(".xyz");
			// A graph as a graph window saves it: its caption, then the graph.
			using (ZoneGraph graph = new ZoneGraph())
			{
				ZoneNumeric zone = new ZoneNumeric();
				zone.Caption = "Engine Speed";
				graph.Capacity = 100;
				graph.Zones = new ZoneNumeric[] { zone };
				// Two values, at 0 and 100, for the single zone.
				graph.AddValues(0, new int[] { 850 });
				graph.AddValues(100, new int[] { 900 });
				using (BinaryWriter writer = new BinaryWriter(File.Create(msg)))
				{
					// The caption written before the graph becomes part of the window title
					// checked below.
					writer.Write("Measurements");
					graph.Write(writer);
				}
			}
			// Only "17" is inside \b ... \b0, so only it must come out bold.
			File.WriteAllText(rtf, @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Faults of \b 17\b0\par}");
			File.WriteAllText(txt, "Descriptions of 17");
			File.WriteAllText(other, "?");

			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				foreach (string path in new string[] { msg, rtf, txt })
				{
					using (DialogAnswerer answerer = new DialogAnswerer(f => TestHelpers.ChooseFile(f, path)))
					{
						TestHelpers.Click(form, "Tools", "Open File...");
						Assert.Empty(answerer.Texts);
					}
				}
				Form[] children = form.MdiChildren;
				Assert.Equal(3, children.Length);
				FileGraphForm graphForm = Assert.IsType<FileGraphForm>(Array.Find(children, c => c is FileGraphForm));
				Assert.Contains("Measurements - " + Path.GetFileName(msg), graphForm.Text);
				FileTextForm[] textForms = Array.ConvertAll(Array.FindAll(children, c => c is FileTextForm), c => (FileTextForm)c);
				Assert.Equal(2, textForms.Length);
				string texts = TestHelpers.Text(textForms[0]) + "|" + TestHelpers.Text(textForms[1]);
				Assert.Contains("Faults of 17", texts);
				Assert.Contains("Descriptions of 17", texts);
				// The rich text keeps its formatting
				RichTextBox box = TestHelpers.Get<RichTextBox>(Array.Find(textForms, t => t.Text.Contains(Path.GetFileName(rtf))), "richTextBox");
				// Selecting the two characters of "17" exposes their font.
				box.Select(box.Text.IndexOf("17"), 2);
				Assert.True(box.SelectionFont.Bold);

				using (DialogAnswerer answerer = new DialogAnswerer(f => TestHelpers.ChooseFile(f, other)))
				{
					TestHelpers.Click(form, "Tools", "Open File...");
					Assert.Single(answerer.Texts);
					Assert.Contains("Unsupported file type '.xyz'", answerer.Texts[0]);
				}
				// A refused file must open no window.
				Assert.Equal(3, form.MdiChildren.Length);
			}
			finally
			{
				form.Dispose();
				foreach (string path in new string[] { msg, rtf, txt, other })
					File.Delete(path);
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void WindowMenuArrangesSelectsAndClosesWindows()
		{
			TestHelpers.DeleteConfiguration();
			string[] paths = { TestHelpers.TempFile(".txt"), TestHelpers.TempFile(".txt"), TestHelpers.TempFile(".txt") };
			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				foreach (string path in paths)
				{
					// Each file holds its own path, so each window shows different text.
					File.WriteAllText(path, path);
					using (DialogAnswerer answerer = new DialogAnswerer(f => TestHelpers.ChooseFile(f, path)))
					{
						TestHelpers.Click(form, "Tools", "Open File...");
					}
				}
				Form[] children = form.MdiChildren;
				Assert.Equal(3, children.Length);
				// The layout commands are compared by position, so no child may stay maximized.
				foreach (Form child in children)
					child.WindowState = FormWindowState.Normal;

				TestHelpers.Click(form, "Window", "Tile Vertically");
				// Vertical tiling puts windows side by side: same Top, different Left.
				Assert.True(children[0].Top == children[1].Top && children[0].Left != children[1].Left);
				TestHelpers.Click(form, "Window", "Tile Horizontally");
				Assert.True(children[0].Left == children[1].Left && children[0].Top != children[1].Top);
				TestHelpers.Click(form, "Window", "Cascade");
				Assert.True(children[0].Left != children[1].Left && children[0].Top != children[1].Top);

				Form active = form.ActiveMdiChild;
				// Next then Previous must return to the window that was active first.
				TestHelpers.Click(form, "Window", "Next");
				Assert.NotSame(active, form.ActiveMdiChild);
				TestHelpers.Click(form, "Window", "Previous");
				Assert.Same(active, form.ActiveMdiChild);

				Form other = Array.Find(children, c => c != form.ActiveMdiChild);
				// The Select submenu lists windows by their titles.
				TestHelpers.Click(form, "Window", "Select", other.Text);
				Assert.Same(other, form.ActiveMdiChild);

				TestHelpers.Click(form, "Window", "Close All");
				Assert.Empty(form.MdiChildren);
			}
			finally
			{
				form.Dispose();
				foreach (string path in paths)
					File.Delete(path);
				TestHelpers.DeleteConfiguration();
			}
		}

		[Fact]
		public void HelpOpensManualsAndAbout()
		{
			TestHelpers.DeleteConfiguration();
			// A stand-in for the system's viewer: on Unix the program opens a manual with xdg-open
			// found on PATH; this one records what it was asked to open.
			string bin = Path.Combine(Path.GetTempPath(), "MainFormTests-bin-" + Guid.NewGuid().ToString("N"));
			string opened = Path.Combine(bin, "opened.txt");
			Directory.CreateDirectory(bin);
			// A shell script named xdg-open that appends its first argument to opened.txt.
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
			Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
			string oldPath = Environment.GetEnvironmentVariable("PATH");
			// Putting the directory first on PATH makes this script found before any other
			// xdg-open.
			Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
			MainForm form = TestHelpers.CreateMainForm();
			try
			{
				using (DialogAnswerer answerer = new DialogAnswerer(null))
				{
					TestHelpers.Click(form, "Help", "MonoScan Manual");
					TestHelpers.Click(form, "Help", "USB-KL Manual");
					TestHelpers.Click(form, "Help", "RS232-KL Manual");
					// The script runs in separate processes, so the test waits up to 5000 ms for
					// three lines.
					TestHelpers.PumpUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length >= 3, 5000);
					Assert.Empty(answerer.Texts);

					TestHelpers.Click(form, "Help", "About...");
					Assert.IsType<AboutForm>(Assert.Single(answerer.Forms));
				}
				string[] lines = File.ReadAllLines(opened);
				// One line per manual, in the order the menu items were clicked, each a file under
				// the program's folder.
				Assert.Equal(new string[] {
					Path.Combine(TestHelpers.Folder, "MonoScan.pdf"),
					Path.Combine(TestHelpers.Folder, "Adapters/USB-KL/USB-KL.pdf"),
					Path.Combine(TestHelpers.Folder, "Adapters/RS232-KL/RS232-KL.pdf") }, lines);
				foreach (string line in lines)
					Assert.True(File.Exists(line));
			}
			finally
			{
				form.Dispose();
				Environment.SetEnvironmentVariable("PATH", oldPath);
				Directory.Delete(bin, true);
				TestHelpers.DeleteConfiguration();
			}
		}
	}
}

// The helpers the test classes share: the main window as Program.Main creates it, its menus, the modal
// dialogs it shows, and the texts and files of its windows.
// The tests must run without xunit's shadow copies (else MonoScan.exe is loaded from a temporary folder without
// MonoScan.xml and the native stand-ins): xunit.runner.json {"shadowCopy": false} beside the test binaries.
//
//   MainForm form = TestHelpers.CreateMainForm();   // the main window as Program.Main creates it, shown;
//                                                    // MonoScan.xml, the manuals and the native stand-ins
//                                                    // lie beside the test binaries (Application.InstallationFolder)
//   ... form.Dispose();                              // as on exit: closes the windows, writes MonoScan.cfg
//   TestHelpers.DeleteConfiguration();               // removes MonoScan.cfg, so the next MainForm starts from defaults
//
//   using (DialogAnswerer answerer = new DialogAnswerer(f => { ...; return true; })) {
//       TestHelpers.Click(form, "Connection", "Connect", "Instruments");   // a menu item, as the user clicks it
//   }
//   While the answerer lives, each modal form that opens (MessageForm, OptionsForm, AboutForm, LoginForm, a file
//   dialog, ...) is handed to the function on the UI thread (from a timer inside the dialog's own loop); return true
//   when the function closed it (or will), false to get the default answer (an exception it throws goes to
//   answerer.Errors, the form gets the default answer and Dispose throws it): a MessageForm presses its first button
//   (OK / Yes), any other form is cancelled. answerer.Texts lists the text of every MessageForm seen (its labels).
//   TestHelpers.ChooseFile(f, path) fills a (Mono) file dialog with path and presses Open/Save; false if f is no file dialog.
//   TestHelpers.Pump(ms) runs the message loop; TestHelpers.PumpUntil(done, ms) runs it until done() or ms have passed;
//   TestHelpers.Call(obj, "name", args) calls a private method by name;
//   TestHelpers.Get<T>(obj, "field") reads a private field.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MonoScan.Tests
{
	public static class TestHelpers
	{
		public static string Folder
		{
			get { return MonoScan.Application.InstallationFolder; }
		}

		public static MainForm CreateMainForm()
		{
			StartFileDialogsInFolder();
			MainForm mainForm = new MainForm();
			mainForm.Show();
			Pump(100);
			return mainForm;
		}

		/// <summary>
		/// Mono's file dialogs open in the folder the last one showed, which ~/.mono/mwf_config keeps for
		/// every process of the machine; where that folder is gone (another work tree's), they show a
		/// Desktop folder that may not exist either, and Save then shows an error box from inside the
		/// answerer's tick, where no tick closes it. They open in the folder of the test binaries instead.
		/// </summary>
		private static void StartFileDialogsInFolder()
		{
			Type config = typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig");
			if (config != null)
				config.GetMethod("SetValue", BindingFlags.Static | BindingFlags.Public).Invoke(null, new object[] { "FileDialog", "LastFolder", Folder });
		}

		public static void DeleteConfiguration()
		{
			File.Delete(Path.Combine(Folder, "MonoScan.cfg"));
		}

		private static readonly List<string> tempFiles = new List<string>();

		/// <summary>
		/// A new path in the temporary folder, with extension; DeleteTempFiles removes the files.
		/// </summary>
		public static string TempFile(string extension)
		{
			string path = Path.Combine(Path.GetTempPath(), "MonoScan.Tests-" + Guid.NewGuid().ToString("N") + extension);
			tempFiles.Add(path);
			return path;
		}

		/// <summary>
		/// Deletes the files of the paths TempFile gave (the tests run one after another).
		/// </summary>
		public static void DeleteTempFiles()
		{
			foreach (string path in tempFiles)
				File.Delete(path);
			tempFiles.Clear();
		}

		/// <summary>
		/// Runs the message loop for about ms milliseconds.
		/// </summary>
		public static void Pump(int ms)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			do
			{
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(10);
			} while (DateTime.Now < end);
		}

		/// <summary>
		/// Runs the message loop until done() or for about ms milliseconds; returns done().
		/// </summary>
		public static bool PumpUntil(Func<bool> done, int ms)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while (!done() && DateTime.Now < end)
				Pump(10);
			return done();
		}

		/// <summary>
		/// Clicks a menu item of the main menu found by its path of texts (trimmed; "&amp;" ignored),
		/// opening each parent drop-down first as the user does (so DropDownOpening runs).
		/// </summary>
		public static void Click(Form form, params string[] path)
		{
			ToolStripMenuItem item = FindMenuItem(form.MainMenuStrip.Items, path[0]);
			for (int i = 1; i < path.Length; i++)
			{
				item.ShowDropDown();
				item = FindMenuItem(item.DropDownItems, path[i]);
			}
			item.PerformClick();
			Pump(50);
		}

		public static ToolStripMenuItem FindMenuItem(ToolStripItemCollection items, string text)
		{
			foreach (ToolStripItem item in items)
			{
				if (item is ToolStripMenuItem && item.Text != null && Clean(item.Text) == Clean(text))
					return (ToolStripMenuItem)item;
			}
			throw new InvalidOperationException("No menu item '" + text + "'");
		}

		private static string Clean(string text)
		{
			return text.Replace("&", "").Trim();
		}

		public static object Call(object obj, string name, params object[] args)
		{
			MethodInfo method = null;
			for (Type type = obj.GetType(); method == null && type != null; type = type.BaseType)
				method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
			try
			{
				return method.Invoke(obj, args);
			}
			catch (TargetInvocationException ex)
			{
				throw ex.InnerException;
			}
		}

		public static T Get<T>(object obj, string name)
		{
			for (Type type = obj.GetType(); type != null; type = type.BaseType)
			{
				FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
				if (field != null)
					return (T)field.GetValue(obj);
			}
			throw new InvalidOperationException("No field '" + name + "'");
		}

		/// <summary>
		/// Connects to a system of the Connection > Connect menu, where no message box may show.
		/// </summary>
		public static void Connect(MainForm mainForm, params string[] system)
		{
			using (DialogAnswerer answerer = new DialogAnswerer(null))
			{
				Click(mainForm, new[] { "Connection", "Connect" }.Concat(system).ToArray());
				Pump(200);
				Assert.Empty(answerer.Texts);
			}
		}

		/// <summary>
		/// Tools > Options...: set changes the options dialog, which is then closed with OK; texts gets
		/// the texts of the message boxes shown.
		/// </summary>
		public static void SetOptions(MainForm mainForm, Action<OptionsForm> set, out List<string> texts)
		{
			bool shown = false;
			using (DialogAnswerer answerer = new DialogAnswerer(f =>
			{
				OptionsForm optionsForm = f as OptionsForm;
				if (optionsForm == null)
					return false;
				shown = true;
				set(optionsForm);
				optionsForm.DialogResult = DialogResult.OK;
				return true;
			}))
			{
				Click(mainForm, "Tools", "Options...");
				texts = answerer.Texts;
			}
			if (!shown)
				throw new InvalidOperationException("No Options dialog");
		}

		/// <summary>
		/// The same, where no message box may show.
		/// </summary>
		public static void SetOptions(MainForm mainForm, Action<OptionsForm> set)
		{
			List<string> texts;
			SetOptions(mainForm, set, out texts);
			if (texts.Count != 0)
				throw new InvalidOperationException(String.Join("\n", texts));
		}

		/// <summary>
		/// Chooses an entry of a combo box of a window as the user does.
		/// </summary>
		public static void Commit(Form form, string comboBox, int index)
		{
			ComboBox box = Get<ComboBox>(form, comboBox);
			box.SelectedIndex = index;
			Call(box, "OnSelectionChangeCommitted", EventArgs.Empty);
			Pump(50);
		}

		/// <summary>
		/// Clicks a menu item that opens a window and returns the newest window of type T.
		/// </summary>
		public static T Open<T>(MainForm mainForm, params string[] path) where T : Form
		{
			Click(mainForm, path);
			Pump(300);
			return mainForm.MdiChildren.OfType<T>().Last();
		}

		/// <summary>
		/// Whether an item of a menu is enabled while the menu is open, as its DropDownOpening sets it.
		/// </summary>
		public static bool Enabled(ToolStripMenuItem menu, string item)
		{
			menu.ShowDropDown();
			bool enabled = FindMenuItem(menu.DropDownItems, item).Enabled;
			menu.HideDropDown();
			return enabled;
		}

		/// <summary>
		/// The text of a window's richTextBox.
		/// </summary>
		public static string Text(Form form)
		{
			return Get<RichTextBox>(form, "richTextBox").Text;
		}

		/// <summary>
		/// The main window's status text.
		/// </summary>
		public static string Status(MainForm mainForm)
		{
			return Get<StatusBarPanel>(mainForm, "mainStatusBarPanel").Text;
		}

		/// <summary>
		/// Saves through a window's Save As item (the field menuItem) into path, chosen in the file
		/// dialog; errors gets the texts of the message boxes shown.
		/// </summary>
		public static string SaveAs(Form form, string menuItem, string path, out string errors)
		{
			File.Delete(path);
			using (DialogAnswerer answerer = new DialogAnswerer(f => ChooseFile(f, path)))
			{
				Get<ToolStripMenuItem>(form, menuItem).PerformClick();
				errors = String.Join("\n", answerer.Texts);
			}
			return path;
		}

		/// <summary>
		/// The same, where no message box may show.
		/// </summary>
		public static string SaveAs(Form form, string menuItem, string path)
		{
			string errors;
			SaveAs(form, menuItem, path, out errors);
			if (errors != "")
				throw new InvalidOperationException(errors);
			return path;
		}

		/// <summary>
		/// The graph view of a window with zone indicators, through the window's menu (prefix +
		/// "GraphingMenuItem" and so on): Graphing (values keep coming), Copy and Save As .msg with the
		/// window's caption, Clear, back to the indicators, Save As .txt with zoneCaption.
		/// </summary>
		public static void CheckGraphing(Form form, string prefix, string caption, string zoneCaption)
		{
			ZoneGraph zoneGraph = Get<ZoneGraph>(form, "zoneGraph");
			Get<ToolStripMenuItem>(form, prefix + "GraphingMenuItem").PerformClick();
			Pump(500);
			Assert.Contains(zoneGraph, form.Controls.Cast<Control>());
			Assert.True(Get<int>(zoneGraph, "valuesCount") > 2);
			Get<ToolStripMenuItem>(form, prefix + "CopyMenuItem").PerformClick();
			Assert.Contains(caption, Clipboard.GetText());
			string path = Path.Combine(Path.GetTempPath(), prefix);
			using (BinaryReader reader = new BinaryReader(File.OpenRead(SaveAs(form, prefix + "SaveAsMenuItem", path + ".msg"))))
				Assert.Contains(caption, reader.ReadString());
			Get<ToolStripMenuItem>(form, prefix + "ClearMenuItem").PerformClick();
			Assert.True(Get<int>(zoneGraph, "valuesCount") <= 1);
			Get<ToolStripMenuItem>(form, prefix + "GraphingMenuItem").PerformClick();
			Assert.DoesNotContain(zoneGraph, form.Controls.Cast<Control>());
			Assert.Contains(zoneCaption, File.ReadAllText(SaveAs(form, prefix + "SaveAsMenuItem", path + ".txt")));
		}

		/// <summary>
		/// The menu's (the unit's) Test Actuators...: the status text shows each actuator of captions in turn,
		/// Next Actuator moves on; after the last one the test completes and the item is back.
		/// </summary>
		public static void CheckTestActuators(MainForm mainForm, string menu, params string[] captions)
		{
			using (DialogAnswerer answerer = new DialogAnswerer(null))
			{
				Click(mainForm, menu, "Test Actuators...");
				foreach (string caption in captions)
				{
					Assert.EndsWith("Actuators - " + caption, Status(mainForm));
					Click(mainForm, menu, "Next Actuator");
				}
				Pump(300);
				Assert.Contains("Actuators test completed", string.Join("", answerer.Texts));
			}
			Assert.DoesNotContain("Actuators", Status(mainForm));
			FindMenuItem(mainForm.ControlUnitMenuItem.DropDownItems, "Test Actuators...");
		}

		/// <summary>
		/// The file dialog behind a Mono file dialog form, or null.
		/// </summary>
		public static FileDialog GetFileDialog(Form form)
		{
			FieldInfo field = form.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic);
			return field != null ? field.GetValue(form) as FileDialog : null;
		}

		public static bool ChooseFile(Form form, string path)
		{
			FileDialog fileDialog = GetFileDialog(form);
			if (fileDialog == null)
				return false;
			Get<ComboBox>(fileDialog, "fileNameComboBox").Text = path;
			Get<Button>(fileDialog, "openSaveButton").PerformClick();
			return true;
		}

		/// <summary>
		/// The texts of the labels of a form, one per line.
		/// </summary>
		public static string TextOf(Control control)
		{
			string text = "";
			foreach (Control child in control.Controls)
			{
				if (child is Label)
					text += child.Text + "\n";
				else
					text += TextOf(child);
			}
			return text;
		}
	}

	public class DialogAnswerer : IDisposable
	{
		private Func<Form, bool> answer;
		private System.Windows.Forms.Timer timer;
		private HashSet<Form> seen = new HashSet<Form>();
		public List<string> Texts = new List<string>();
		public List<Form> Forms = new List<Form>();
		public List<Exception> Errors = new List<Exception>();

		public DialogAnswerer(Func<Form, bool> answer)
		{
			this.answer = answer;
			timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += OnTick;
			timer.Start();
		}

		private void OnTick(object sender, EventArgs e)
		{
			List<Form> forms = new List<Form>();
			foreach (Form form in System.Windows.Forms.Application.OpenForms)
				forms.Add(form);
			foreach (Form form in forms)
			{
				if (!form.Modal || !form.Visible || seen.Contains(form))
					continue;
				seen.Add(form);
				Forms.Add(form);
				if (form is MessageForm)
					Texts.Add(TestHelpers.TextOf(form));
				try
				{
					if (answer != null && answer(form))
						continue;
				}
				catch (Exception ex)
				{
					// Kept for the test to look at; the dialog is then cancelled.
					Errors.Add(ex);
				}
				if (form is MessageForm)
					((Button)form.AcceptButton).PerformClick();
				else
					form.DialogResult = DialogResult.Cancel;
			}
		}

		public void Dispose()
		{
			timer.Stop();
			timer.Dispose();
			if (Errors.Count != 0)
				throw new InvalidOperationException("The dialog answer failed", Errors[0]);
		}
	}
}

// The text, dialog and memory windows of a KW1281 unit (the stand-in's instruments, address 17, and
// immobilizer, address 25), run through the Control Unit menu that Scanner1281 builds.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MonoScan.Scanners.Vag;
using Xunit;

namespace MonoScan.Tests
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own MainForm from a cleared
	/// configuration, and Dispose then removes the form, the configuration and any temporary files.
	/// </summary>
	public class Kw1281Tests : IDisposable
	{
		private MainForm mainForm;

		public Kw1281Tests()
		{
			TestHelpers.DeleteConfiguration();
			mainForm = TestHelpers.CreateMainForm();
		}

		public void Dispose()
		{
			mainForm.Dispose();
			TestHelpers.DeleteConfiguration();
			TestHelpers.DeleteTempFiles();
		}

		// Wrap, Select All, Copy and Save As .rtf/.txt of a text window
		private static void CheckTextWindow(Form form, string prefix, string line)
		{
			RichTextBox richTextBox = TestHelpers.Get<RichTextBox>(form, "richTextBox");

			// The prefixed Wrap item and the window's own wrapMenuItem toggle the same box: the
			// first turns wrapping on and the second turns it back off.
			TestHelpers.Get<ToolStripMenuItem>(form, prefix + "WrapMenuItem").PerformClick();
			Assert.True(richTextBox.WordWrap);
			TestHelpers.Get<ToolStripMenuItem>(form, "wrapMenuItem").PerformClick();
			Assert.False(richTextBox.WordWrap);

			// The caret goes to the end first, so the selected text can only come from Select All.
			richTextBox.Select(richTextBox.TextLength, 0);
			TestHelpers.Get<ToolStripMenuItem>(form, prefix + "SelectAllMenuItem").PerformClick();
			Assert.Contains(line, richTextBox.SelectedText);
			TestHelpers.Get<ToolStripMenuItem>(form, prefix + "CopyMenuItem").PerformClick();
			Assert.Contains(line, Clipboard.GetText());

			// Text is saved through the prefixed menu and must hold the line; RTF is saved through
			// the window's own Save As item and must start with the RTF header.
			Assert.Contains(line, File.ReadAllText(TestHelpers.SaveAs(form, prefix + "SaveAsMenuItem", TestHelpers.TempFile(".txt"))));
			Assert.StartsWith("{\\rtf", File.ReadAllText(TestHelpers.SaveAs(form, "saveAsMenuItem", TestHelpers.TempFile(".rtf"))));
		}

		[Fact]
		public void ReadDescriptionsShowsTheUnitsIdentification()
		{
			TestHelpers.Connect(mainForm, "Instruments");

			Form form = TestHelpers.Open<DescriptionsForm>(mainForm, "Instruments", "Read Descriptions");

			string text = TestHelpers.Text(form);
			// Coding is shown as five digits with a leading zero.
			Assert.Contains("Part Number : 1H0919033A", text);
			Assert.Contains("Coding : 01102", text);
			Assert.Contains("Workshop Code : 12345", text);
			CheckTextWindow(form, "descriptions", "Component : KOMBI+WEGFAHRSP VDO V05");
		}

		[Fact]
		public void ReadFaultsShowsTheTextsOfTheConfigurationAndTheSharedTables()
		{
			TestHelpers.Connect(mainForm, "Instruments");

			Form form = TestHelpers.Open<FaultsForm>(mainForm, "Instruments", "Read Faults");

			string text = TestHelpers.Text(form);
			Assert.Contains("Faults count : 3", text);
			Assert.Contains("Sporadic fault : Fuel Level Sender (G) / Open or Short to Plus", text);
			Assert.Contains("Fault : Coolant Temperature Sender (G2) / Short to Ground", text);
			// A current fault is red
			RichTextBox richTextBox = TestHelpers.Get<RichTextBox>(form, "richTextBox");
			// One character at the start of the current fault's line is selected so its colour can
			// be read; ToArgb compares colour values rather than named colours.
			richTextBox.Select(text.IndexOf("Fault : Coolant"), 1);
			Assert.Equal(System.Drawing.Color.Red.ToArgb(), richTextBox.SelectionColor.ToArgb());
			CheckTextWindow(form, "faults", "Load Voltage Terminal 30 / Implausible Signal");
		}

		[Fact]
		public void ClearFaultsEmptiesTheFaultMemory()
		{
			TestHelpers.Connect(mainForm, "Immobilizer");
			// Reading once first shows that there is a fault to clear.
			Assert.Contains("Key Not Authorized / Implausible Signal", TestHelpers.Text(TestHelpers.Open<FaultsForm>(mainForm, "Control Unit", "Read Faults")));

			using (DialogAnswerer answerer = new DialogAnswerer(null))
			{
				TestHelpers.Click(mainForm, "Control Unit", "Clear Faults...");
				// Single fails unless exactly one dialog, the confirmation, was shown.
				Assert.Contains("Control unit fault memory will be cleared", answerer.Texts.Single());
			}

			Assert.Contains("No faults", TestHelpers.Text(TestHelpers.Open<FaultsForm>(mainForm, "Control Unit", "Read Faults")));
		}

		[Fact]
		public void RecodeSendsTheCodingAndShowsTheNewDescriptions()
		{
			TestHelpers.Connect(mainForm, "Instruments");

			using (DialogAnswerer answerer = new DialogAnswerer(f =>
			{
				// The Recode dialog is filled with 1234 and closed with OK.
				TestHelpers.Get<NumericUpDown>(f, "codeNumericUpDown").Value = 1234;
				f.DialogResult = DialogResult.OK;
				return true;
			}))
				TestHelpers.Click(mainForm, "Instruments", "Recode...");

			// The new coding shows padded to five digits, 01234, both in the status bar and in
			// Read Descriptions.
			Assert.Contains("01234", TestHelpers.Status(mainForm));
			Assert.Contains("Coding : 01234", TestHelpers.Text(TestHelpers.Open<DescriptionsForm>(mainForm, "Instruments", "Read Descriptions")));
		}

		[Fact]
		public void LoginAcceptsThePassCodeAndRefusesAnother()
		{
			TestHelpers.Connect(mainForm, "Immobilizer");

			// 13861 must be accepted without any message; 13862, one higher, must be refused with
			// a Could not login message.
			foreach (int passCode in new[] { 13861, 13862 })
			{
				using (DialogAnswerer answerer = new DialogAnswerer(f =>
				{
					// Only a LoginForm gets the pass code; for any other form the handler returns
					// false, and the refusal's text still ends up in Texts.
					if (!(f is LoginForm))
						return false;
					TestHelpers.Get<NumericUpDown>(f, "codeNumericUpDown").Value = passCode;
					f.DialogResult = DialogResult.OK;
					return true;
				}))
				{
					TestHelpers.Click(mainForm, "Control Unit", "Login...");
					if (passCode == 13861)
						Assert.Empty(answerer.Texts);
					else
						Assert.StartsWith("Could not login", answerer.Texts.Single());
				}
			}
		}

		[Fact]
		public void ExploreSavesTheUnitsConfigurationIntoMonoScanXml()
		{
			// Explore > Save writes into this file, so its text is restored in finally.
			string xmlPath = Path.Combine(TestHelpers.Folder, "MonoScan.xml");
			string original = File.ReadAllText(xmlPath);
			try
			{
				TestHelpers.Connect(mainForm, "Immobilizer");
				Form form = TestHelpers.Open<MonoScan.Scanners.Vag.ExploreForm>(mainForm, "Control Unit", "Advanced", "Explore...");

				// Groups, zones and adaptions take one code per tick: left out here
				TestHelpers.Get<CheckBox>(form, "groupsCheckBox").Checked = false;
				TestHelpers.Get<CheckBox>(form, "zonesCheckBox").Checked = false;
				TestHelpers.Get<CheckBox>(form, "adaptionsCheckBox").Checked = false;
				TestHelpers.Get<Button>(form, "exploreButton").PerformClick();
				// Waits up to 5 s for the window's finished field.
				TestHelpers.PumpUntil(() => TestHelpers.Get<bool>(form, "finished"), 5000);

				CheckTextWindow(form, "explore", "Descriptions : 5 descriptions found");
				TestHelpers.Get<ToolStripMenuItem>(form, "exploreSaveMenuItem").PerformClick();

				string xml = File.ReadAllText(xmlPath);
				// The part number maps to a configuration of the same name run by the
				// ControlUnit1281 scanner, with ReadEeprom among its functions and a comment node
				// in the file.
				Assert.Contains("<ControlUnit Code=\"6X0953253\" Configuration1281=\"6X0953253\" />", xml);
				Assert.Contains("<Configuration Name=\"6X0953253\" Scanner=\"ControlUnit1281\">", xml);
				Assert.Contains("<Function Name=\"ReadEeprom\" />", xml);
				Assert.Contains("<!--VWZ7Z0W0612345-->", xml);
			}
			finally
			{
				File.WriteAllText(xmlPath, original);
			}
		}

		/// <summary>
		/// Shared by the memory tests: connects Instruments, opens the DataForm for function under
		/// Instruments &gt; Advanced, and waits up to 10 s for finished, failing if it never comes.
		/// </summary>
		private DataForm Read(string function)
		{
			TestHelpers.Connect(mainForm, "Instruments");
			DataForm form = TestHelpers.Open<DataForm>(mainForm, "Instruments", "Advanced", function);
			Assert.True(TestHelpers.PumpUntil(() => TestHelpers.Get<bool>(form, "finished"), 10000));
			return form;
		}

		[Fact]
		public void ReadRamFillsTheViewAndSavesAsIntelHexAndText()
		{
			DataForm form = Read("Read RAM...");

			// RAM bytes of the stand-in are (address * 7 + 3) & 0xFF beyond its first 16 bytes
			string text = TestHelpers.Text(form);
			// The data ends at 03FF and again at 07FF; the 0500 line checked later shows that the
			// hole runs from 0400 to 04FF.
			Assert.Contains(Line(0x03F0), text);
			Assert.DoesNotContain("  0400 :", text);
			Assert.Contains(Line(0x07F0), text);
			Assert.DoesNotContain("  0800 :", text);

			string[] hex = File.ReadAllLines(TestHelpers.SaveAs(form, "dataSaveAsMenuItem", TestHelpers.TempFile(".hex")));
			// Each record holds 16 bytes: 0x000..0x3FF gives 0x40 records and 0x500..0x7FF gives
			// 0x30, so there are 0x70 data lines plus the end record. Below 64K no extended
			// address record appears, so hex[0x3F] is the 03F0 line and hex[0x40] jumps to 0500.
			Assert.Equal(0x70 + 1, hex.Length);
			// Substring(9) drops the two spaces, the address and " : " of the expected line, and
			// removing the spaces leaves the record's data digits.
			Assert.StartsWith(":1003F000" + Line(0x03F0).Substring(9).Replace(" ", ""), hex[0x3F]);
			Assert.StartsWith(":10050000", hex[0x40]);
			Assert.Equal(":00000001FF", hex.Last());
			Assert.Contains(Line(0x0500), File.ReadAllText(TestHelpers.SaveAs(form, "dataSaveAsMenuItem", TestHelpers.TempFile(".txt"))));

			// The protected range leaves a hole that binary files cannot hold
			string errors;
			// Saving as .bin reports the hole as an error, which is collected in errors.
			TestHelpers.SaveAs(form, "saveAsMenuItem", TestHelpers.TempFile(".bin"), out errors);
			Assert.Contains("Non continued data cannot be saved in binary format", errors);
		}

		[Fact]
		public void ReadEpromFillsTheViewAndSavesAsBinary()
		{
			DataForm form = Read("Read EPROM...");

			byte[] data = File.ReadAllBytes(TestHelpers.SaveAs(form, "dataSaveAsMenuItem", TestHelpers.TempFile(".bin")));
			Assert.Equal(0x8000, data.Length);
			Assert.Contains(String.Format("  7F00 :  {0:X2} {1:X2}", data[0x7F00], data[0x7F01]), TestHelpers.Text(form));
		}

		[Fact]
		public void ReadEepromFillsTheViewAndCopiesIt()
		{
			DataForm form = Read("Read EEPROM...");

			RichTextBox richTextBox = TestHelpers.Get<RichTextBox>(form, "richTextBox");
			// Only Wrap, Select All and Copy are checked here, and Copy is the window's own item
			// rather than a prefixed one.
			TestHelpers.Get<ToolStripMenuItem>(form, "dataWrapMenuItem").PerformClick();
			Assert.True(richTextBox.WordWrap);
			TestHelpers.Get<ToolStripMenuItem>(form, "dataSelectAllMenuItem").PerformClick();
			TestHelpers.Get<ToolStripMenuItem>(form, "copyMenuItem").PerformClick();
			Assert.Contains("  0000 : ", Clipboard.GetText());
		}

		/// <summary>
		/// Builds the expected view line for the 16 bytes from address: for 0x03F0, 0x3F0 * 7 + 3 =
		/// 0x1B93, so the first byte is 93, and each following byte is 7 higher, modulo 256.
		/// </summary>
		private static string Line(int address)
		{
			string line = String.Format("  {0:X4} : ", address);
			for (int i = address; i < address + 16; i++)
				line += String.Format(" {0:X2}", (i * 7 + 3) & 0xFF);
			return line;
		}
	}
}

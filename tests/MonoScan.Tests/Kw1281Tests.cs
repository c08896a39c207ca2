// The text, dialog and memory windows of a KW1281 unit (the stand-in's instruments, address 17, and
// immobilizer, address 25), run through the Control Unit menu that Scanner1281 builds.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MonoScan;
using MonoScan.Scanners.Vag;
using Xunit;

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
	}

	private void Connect(string system)
	{
		TestHelpers.Click(mainForm, "Connection", "Connect", system);
		TestHelpers.Pump(200);
	}

	private T Open<T>(params string[] path) where T : Form
	{
		TestHelpers.Click(mainForm, path);
		TestHelpers.Pump(200);
		return mainForm.MdiChildren.OfType<T>().Last();
	}

	private static string Text(Form form)
	{
		return TestHelpers.Get<RichTextBox>(form, "richTextBox").Text;
	}

	private static string Status(MainForm mainForm)
	{
		return TestHelpers.Get<StatusBarPanel>(mainForm, "mainStatusBarPanel").Text;
	}

	/// <summary>
	/// Saves through the window's Save As item into a temporary file; the texts of any error boxes
	/// go to errors.
	/// </summary>
	private static string SaveAs(Form form, string menuItem, string extension, out string errors)
	{
		string path = Path.Combine(Path.GetTempPath(), "Kw1281Tests" + extension);
		File.Delete(path);
		using (DialogAnswerer answerer = new DialogAnswerer(f => TestHelpers.ChooseFile(f, path)))
		{
			TestHelpers.Get<ToolStripMenuItem>(form, menuItem).PerformClick();
			errors = String.Join("\n", answerer.Texts);
		}
		return path;
	}

	private static string SaveAs(Form form, string menuItem, string extension)
	{
		string errors;
		string path = SaveAs(form, menuItem, extension, out errors);
		Assert.Equal("", errors);
		return path;
	}

	// Wrap, Select All, Copy and Save As .rtf/.txt of a text window
	private static void CheckTextWindow(Form form, string prefix, string line)
	{
		RichTextBox richTextBox = TestHelpers.Get<RichTextBox>(form, "richTextBox");

		TestHelpers.Get<ToolStripMenuItem>(form, prefix + "WrapMenuItem").PerformClick();
		Assert.True(richTextBox.WordWrap);
		TestHelpers.Get<ToolStripMenuItem>(form, "wrapMenuItem").PerformClick();
		Assert.False(richTextBox.WordWrap);

		richTextBox.Select(richTextBox.TextLength, 0);
		TestHelpers.Get<ToolStripMenuItem>(form, prefix + "SelectAllMenuItem").PerformClick();
		Assert.Contains(line, richTextBox.SelectedText);
		TestHelpers.Get<ToolStripMenuItem>(form, prefix + "CopyMenuItem").PerformClick();
		Assert.Contains(line, Clipboard.GetText());

		Assert.Contains(line, File.ReadAllText(SaveAs(form, prefix + "SaveAsMenuItem", ".txt")));
		Assert.StartsWith("{\\rtf", File.ReadAllText(SaveAs(form, "saveAsMenuItem", ".rtf")));
	}

	[Fact]
	public void ReadDescriptionsShowsTheUnitsIdentification()
	{
		Connect("Instruments");

		Form form = Open<DescriptionsForm>("Instruments", "Read Descriptions");

		string text = Text(form);
		Assert.Contains("Part Number : 1H0919033A", text);
		Assert.Contains("Coding : 01102", text);
		Assert.Contains("Workshop Code : 12345", text);
		CheckTextWindow(form, "descriptions", "Component : KOMBI+WEGFAHRSP VDO V05");
	}

	[Fact]
	public void ReadFaultsShowsTheTextsOfTheConfigurationAndTheSharedTables()
	{
		Connect("Instruments");

		Form form = Open<FaultsForm>("Instruments", "Read Faults");

		string text = Text(form);
		Assert.Contains("Faults count : 3", text);
		Assert.Contains("Sporadic fault : Fuel Level Sender (G) / Open or Short to Plus", text);
		Assert.Contains("Fault : Coolant Temperature Sender (G2) / Short to Ground", text);
		CheckTextWindow(form, "faults", "Load Voltage Terminal 30 / Implausible Signal");
	}

	[Fact]
	public void ClearFaultsEmptiesTheFaultMemory()
	{
		Connect("Immobilizer");
		Assert.Contains("Key Not Authorized / Implausible Signal", Text(Open<FaultsForm>("Control Unit", "Read Faults")));

		using (DialogAnswerer answerer = new DialogAnswerer(null))
		{
			TestHelpers.Click(mainForm, "Control Unit", "Clear Faults...");
			Assert.Contains("Control unit fault memory will be cleared", answerer.Texts.Single());
		}

		Assert.Contains("No faults", Text(Open<FaultsForm>("Control Unit", "Read Faults")));
	}

	[Fact]
	public void RecodeSendsTheCodingAndShowsTheNewDescriptions()
	{
		Connect("Instruments");

		using (DialogAnswerer answerer = new DialogAnswerer(f =>
		{
			TestHelpers.Get<NumericUpDown>(f, "codeNumericUpDown").Value = 1234;
			f.DialogResult = DialogResult.OK;
			return true;
		}))
			TestHelpers.Click(mainForm, "Instruments", "Recode...");

		Assert.Contains("01234", Status(mainForm));
		Assert.Contains("Coding : 01234", Text(Open<DescriptionsForm>("Instruments", "Read Descriptions")));
	}

	[Fact]
	public void LoginAcceptsThePassCodeAndRefusesAnother()
	{
		Connect("Immobilizer");

		foreach (int passCode in new[] { 13861, 13862 })
		{
			using (DialogAnswerer answerer = new DialogAnswerer(f =>
			{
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
		string xmlPath = Path.Combine(TestHelpers.Folder, "MonoScan.xml");
		string original = File.ReadAllText(xmlPath);
		try
		{
			Connect("Immobilizer");
			Form form = Open<MonoScan.Scanners.Vag.ExploreForm>("Control Unit", "Advanced", "Explore...");

			// Groups, zones and adaptions take one code per tick: left out here
			TestHelpers.Get<CheckBox>(form, "groupsCheckBox").Checked = false;
			TestHelpers.Get<CheckBox>(form, "zonesCheckBox").Checked = false;
			TestHelpers.Get<CheckBox>(form, "adaptionsCheckBox").Checked = false;
			TestHelpers.Get<Button>(form, "exploreButton").PerformClick();
			for (int i = 0; i < 50 && !TestHelpers.Get<bool>(form, "finished"); i++)
				TestHelpers.Pump(100);

			CheckTextWindow(form, "explore", "Descriptions : 5 descriptions found");
			TestHelpers.Get<ToolStripMenuItem>(form, "exploreSaveMenuItem").PerformClick();

			string xml = File.ReadAllText(xmlPath);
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

	private DataForm Read(string function)
	{
		Connect("Instruments");
		DataForm form = Open<DataForm>("Instruments", "Advanced", function);
		for (int i = 0; i < 100 && !TestHelpers.Get<bool>(form, "finished"); i++)
			TestHelpers.Pump(100);
		Assert.True(TestHelpers.Get<bool>(form, "finished"));
		return form;
	}

	[Fact]
	public void ReadRamFillsTheViewAndSavesAsIntelHexAndText()
	{
		DataForm form = Read("Read RAM...");

		// RAM bytes of the stand-in are (address * 7 + 3) & 0xFF beyond its first 16 bytes
		string text = Text(form);
		Assert.Contains(Line(0x03F0), text);
		Assert.DoesNotContain("  0400 :", text);
		Assert.Contains(Line(0x07F0), text);
		Assert.DoesNotContain("  0800 :", text);

		string[] hex = File.ReadAllLines(SaveAs(form, "dataSaveAsMenuItem", ".hex"));
		Assert.Equal(0x70 + 1, hex.Length);
		Assert.StartsWith(":1003F000" + Line(0x03F0).Substring(9).Replace(" ", ""), hex[0x3F]);
		Assert.StartsWith(":10050000", hex[0x40]);
		Assert.Equal(":00000001FF", hex.Last());
		Assert.Contains(Line(0x0500), File.ReadAllText(SaveAs(form, "dataSaveAsMenuItem", ".txt")));

		// The protected range leaves a hole that binary files cannot hold
		string errors;
		SaveAs(form, "saveAsMenuItem", ".bin", out errors);
		Assert.Contains("Non continued data cannot be saved in binary format", errors);
	}

	[Fact]
	public void ReadEpromFillsTheViewAndSavesAsBinary()
	{
		DataForm form = Read("Read EPROM...");

		byte[] data = File.ReadAllBytes(SaveAs(form, "dataSaveAsMenuItem", ".bin"));
		Assert.Equal(0x8000, data.Length);
		Assert.Contains("1H0919033A", System.Text.Encoding.ASCII.GetString(data, 0x7F00, 0x100));
		Assert.Contains(String.Format("  7F00 :  {0:X2} {1:X2}", data[0x7F00], data[0x7F01]), Text(form));
	}

	[Fact]
	public void ReadEepromShowsTheCodingAndWorkshopCode()
	{
		DataForm form = Read("Read EEPROM...");

		// coding 01102 = 0x044E and workshop code 12345 = 0x3039, little-endian
		Assert.Contains("  0000 :  4E 04 39 30", Text(form));
		Assert.DoesNotContain("  00C0 :", Text(form));
		CheckDataWindow(form);
	}

	private static string Line(int address)
	{
		string line = String.Format("  {0:X4} : ", address);
		for (int i = address; i < address + 16; i++)
			line += String.Format(" {0:X2}", (i * 7 + 3) & 0xFF);
		return line;
	}

	private static void CheckDataWindow(Form form)
	{
		RichTextBox richTextBox = TestHelpers.Get<RichTextBox>(form, "richTextBox");
		TestHelpers.Get<ToolStripMenuItem>(form, "dataWrapMenuItem").PerformClick();
		Assert.True(richTextBox.WordWrap);
		TestHelpers.Get<ToolStripMenuItem>(form, "dataSelectAllMenuItem").PerformClick();
		TestHelpers.Get<ToolStripMenuItem>(form, "copyMenuItem").PerformClick();
		Assert.Contains("  01F0 :  FF FF", Clipboard.GetText());
	}

	[Fact]
	public void ReadFaultsShowsACurrentFaultInRed()
	{
		Connect("Instruments");
		RichTextBox richTextBox = TestHelpers.Get<RichTextBox>(Open<FaultsForm>("Instruments", "Read Faults"), "richTextBox");

		richTextBox.Select(richTextBox.Text.IndexOf("Fault : Coolant"), 1);
		Assert.Equal(System.Drawing.Color.Red.ToArgb(), richTextBox.SelectionColor.ToArgb());
	}
}

// The Mono Motronic 1.2.1 unit of the stand-in (address 01, KW1281), through the "Mono Motronic"
// menu that MainForm builds for it (MonoMotronic121.Scanner), as the user clicks it.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MonoScan;
using MonoScan.Scanners.Vag;
using BasicSettingsForm = MonoScan.Scanners.Vag.MonoMotronic121.BasicSettingsForm;
using ZoneIndicator = MonoScan.Indicators.ZoneIndicator;
using ZoneNumericIndicator = MonoScan.Indicators.ZoneNumericIndicator;
using Xunit;

public class MonoMotronicTests : IDisposable
{
	private MainForm mainForm;

	public MonoMotronicTests()
	{
		TestHelpers.DeleteConfiguration();
		mainForm = TestHelpers.CreateMainForm();
		TestHelpers.Click(mainForm, "Connection", "Connect", "Engine");
		TestHelpers.Pump(200);
	}

	public void Dispose()
	{
		mainForm.Dispose();
		TestHelpers.DeleteConfiguration();
	}

	private string StatusText()
	{
		return TestHelpers.Get<StatusBarPanel>(mainForm, "mainStatusBarPanel").Text;
	}

	private T Open<T>(string function) where T : Form
	{
		TestHelpers.Click(mainForm, "Mono Motronic", function);
		TestHelpers.Pump(300);
		return mainForm.MdiChildren.OfType<T>().Single();
	}

	private static string SaveAs(Form form, string path)
	{
		File.Delete(path);
		using (DialogAnswerer answerer = new DialogAnswerer(f => TestHelpers.ChooseFile(f, path)))
			TestHelpers.Get<ToolStripMenuItem>(form, "basicSettingsSaveAsMenuItem").PerformClick();
		return path;
	}

	private BasicSettingsForm OpenBasicSettings(string answer)
	{
		using (DialogAnswerer answerer = new DialogAnswerer(f =>
		{
			if (!(f is MessageForm)) return false;
			f.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<Button>().Concat(new[] { c as Button }))
				.Single(b => b != null && b.Text.Replace("&", "") == answer).PerformClick();
			return true;
		}))
		{
			BasicSettingsForm form = Open<BasicSettingsForm>("Basic Settings");
			Assert.Contains("Is engine idling ?", answerer.Texts.Single());
			return form;
		}
	}

	private static string[] Captions(Form form)
	{
		return TestHelpers.Get<ZoneIndicator[]>(form, "zoneIndicators").Cast<ZoneNumericIndicator>().Select(z => z.Caption).ToArray();
	}

	[Fact]
	public void ReadDescriptions()
	{
		DescriptionsForm form = Open<DescriptionsForm>("Read Descriptions");
		string text = TestHelpers.Get<RichTextBox>(form, "richTextBox").Text;
		Assert.Contains("3A0907311", text);
		Assert.Contains("MONO MOTRONIC 1.2.1", text);
	}

	[Fact]
	public void ReadFaults()
	{
		string text = TestHelpers.Get<RichTextBox>(Open<FaultsForm>("Read Faults"), "richTextBox").Text;
		Assert.Contains("Coolant Temperature Sender (G62)", text);
		Assert.Contains("Lambda Regulation", text);
	}

	[Fact]
	public void ClearFaults()
	{
		using (DialogAnswerer answerer = new DialogAnswerer(null))
		{
			TestHelpers.Click(mainForm, "Mono Motronic", "Clear Faults...");
			Assert.Contains("fault memory will be cleared", answerer.Texts.Single());
			// For 2 s the unit answers the idle keep-alive with Busy, which the scanner accepts.
			TestHelpers.Pump(2500);
			Assert.Single(answerer.Texts);
		}
		string text = TestHelpers.Get<RichTextBox>(Open<FaultsForm>("Read Faults"), "richTextBox").Text;
		Assert.DoesNotContain("G62", text);
	}

	[Fact]
	public void BasicSettingsIdling()
	{
		BasicSettingsForm form = OpenBasicSettings("Yes");
		Assert.Equal(new[] { "Engine Speed (/10 /min)", "Coolant Temperature (+50 °C)", "Lambda Regulation (128 + 4 * %)", "Throttle Angle (0.5 °)" }, Captions(form));
		Assert.True(TestHelpers.Get<bool>(form, "zonesAvailable"));
		Assert.Equal(6, TestHelpers.Get<byte[]>(form, "zones").Length);

		// Graphing (values keep coming), Copy, Save As .msg, Clear, back to indicators, Save As .txt
		ZoneGraph zoneGraph = TestHelpers.Get<ZoneGraph>(form, "zoneGraph");
		TestHelpers.Get<ToolStripMenuItem>(form, "basicSettingsGraphingMenuItem").PerformClick();
		TestHelpers.Pump(500);
		Assert.Contains(zoneGraph, form.Controls.Cast<Control>());
		Assert.True(TestHelpers.Get<int>(zoneGraph, "valuesCount") > 2);
		TestHelpers.Get<ToolStripMenuItem>(form, "basicSettingsCopyMenuItem").PerformClick();
		Assert.Contains("Basic Settings", Clipboard.GetText());
		using (BinaryReader reader = new BinaryReader(File.OpenRead(SaveAs(form, Path.Combine(Path.GetTempPath(), "mm-basic.msg")))))
		{
			Assert.Equal("Basic Settings", reader.ReadString());
			new ZoneGraph().Read(reader);
		}
		TestHelpers.Get<ToolStripMenuItem>(form, "basicSettingsClearMenuItem").PerformClick();
		Assert.True(TestHelpers.Get<int>(zoneGraph, "valuesCount") <= 1);
		TestHelpers.Get<ToolStripMenuItem>(form, "basicSettingsGraphingMenuItem").PerformClick();
		Assert.DoesNotContain(zoneGraph, form.Controls.Cast<Control>());
		string text = File.ReadAllText(SaveAs(form, Path.Combine(Path.GetTempPath(), "mm-basic.txt")));
		Assert.Contains("Throttle Angle (0.5 °)", text);

		// Closing gives the menu back to the other functions; Mono disposes a closed MDI child
		// twice, and the status message must be popped only once.
		Exception thrown = null;
		System.Threading.ThreadExceptionEventHandler handler = (s, e) => thrown = e.Exception;
		System.Windows.Forms.Application.ThreadException += handler;
		form.Close();
		TestHelpers.Pump(100);
		System.Windows.Forms.Application.ThreadException -= handler;
		Assert.Null(thrown);
		Assert.DoesNotContain("Basic Settings", StatusText());
		mainForm.ControlUnitMenuItem.ShowDropDown();
		Assert.True(TestHelpers.FindMenuItem(mainForm.ControlUnitMenuItem.DropDownItems, "Read Faults").Enabled);
		mainForm.ControlUnitMenuItem.HideDropDown();
	}

	[Fact]
	public void BasicSettingsNotIdling()
	{
		BasicSettingsForm form = OpenBasicSettings("No");
		Assert.Equal(new[] { "Engine Speed (/10 /min)", "Coolant Temperature (+50 °C)", "Intake Air Temperature (+50 °C)", "Supply Voltage (1/16 V)" }, Captions(form));
		// Supply voltage 14.0..14.2 V * 16
		byte voltage = TestHelpers.Get<byte[]>(form, "zones")[5];
		Assert.InRange(voltage, 224, 228);
		// While basic settings run, the other functions are disabled.
		mainForm.ControlUnitMenuItem.ShowDropDown();
		Assert.False(TestHelpers.FindMenuItem(mainForm.ControlUnitMenuItem.DropDownItems, "Read Faults").Enabled);
		mainForm.ControlUnitMenuItem.HideDropDown();
	}

	[Fact]
	public void TestActuators()
	{
		using (DialogAnswerer answerer = new DialogAnswerer(null))
		{
			TestHelpers.Click(mainForm, "Mono Motronic", "Test Actuators...");
			foreach (string caption in new[] { "Injector", "Idle Stabilizer", "Fuel Pump Relay" })
			{
				Assert.EndsWith(caption, StatusText());
				TestHelpers.Click(mainForm, "Mono Motronic", "Next Actuator");
			}
			TestHelpers.Pump(200);
			Assert.Contains("Actuators test completed", string.Join("", answerer.Texts));
		}
		Assert.DoesNotContain("Actuators", StatusText());
		TestHelpers.FindMenuItem(mainForm.ControlUnitMenuItem.DropDownItems, "Test Actuators...");
	}

	[Fact]
	public void ReadRam()
	{
		DataForm form = Open<DataForm>("Read RAM...");
		for (int i = 0; i < 50 && !TestHelpers.Get<bool>(form, "finished"); i++)
			TestHelpers.Pump(100);
		Assert.True(TestHelpers.Get<bool>(form, "finished"));
		// RAM ends at 0x00FF; 0x0080-0x00FF is protected and stays unread.
		Assert.Equal(0x100, TestHelpers.Get<int>(form, "dataSize"));
		string text = TestHelpers.Get<RichTextBox>(form, "richTextBox").Text;
		Assert.Contains("0070 :", text);
		Assert.DoesNotContain("0080 :", text);
		// The other functions are offered again once reading is over.
		mainForm.ControlUnitMenuItem.ShowDropDown();
		Assert.True(TestHelpers.FindMenuItem(mainForm.ControlUnitMenuItem.DropDownItems, "Basic Settings").Enabled);
		mainForm.ControlUnitMenuItem.HideDropDown();
	}
}

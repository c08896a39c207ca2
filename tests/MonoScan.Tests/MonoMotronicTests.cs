// The Mono Motronic 1.2.1 unit of the stand-in (address 01, KW1281), through the "Mono Motronic"
// menu that MainForm builds for it (MonoMotronic121.Scanner), as the user clicks it.
using System;
using System.Linq;
using System.Windows.Forms;
using MonoScan.Scanners.Vag;
using Xunit;

namespace MonoScan.Tests
{
	using BasicSettingsForm = MonoScan.Scanners.Vag.MonoMotronic121.BasicSettingsForm;
	using ZoneIndicator = MonoScan.Indicators.ZoneIndicator;
	using ZoneNumericIndicator = MonoScan.Indicators.ZoneNumericIndicator;

	public class MonoMotronicTests : IDisposable
	{
		private MainForm mainForm;

		public MonoMotronicTests()
		{
			TestHelpers.DeleteConfiguration();
			mainForm = TestHelpers.CreateMainForm();
			TestHelpers.Connect(mainForm, "Engine");
		}

		public void Dispose()
		{
			mainForm.Dispose();
			TestHelpers.DeleteConfiguration();
		}

		private T Open<T>(string function) where T : Form
		{
			return TestHelpers.Open<T>(mainForm, "Mono Motronic", function);
		}

		private bool Enabled(string function)
		{
			return TestHelpers.Enabled(mainForm.ControlUnitMenuItem, function);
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
			Assert.Contains("MONO MOTRONIC 1.2.1", TestHelpers.Text(Open<DescriptionsForm>("Read Descriptions")));
		}

		[Fact]
		public void ClearFaults()
		{
			Assert.Contains("Coolant Temperature Sender (G62)", TestHelpers.Text(Open<FaultsForm>("Read Faults")));
			using (DialogAnswerer answerer = new DialogAnswerer(null))
			{
				TestHelpers.Click(mainForm, "Mono Motronic", "Clear Faults...");
				Assert.Contains("fault memory will be cleared", answerer.Texts.Single());
				// For 2 s the unit answers the idle keep-alive with Busy, which the scanner accepts.
				TestHelpers.Pump(2500);
				Assert.Single(answerer.Texts);
			}
			Assert.DoesNotContain("G62", TestHelpers.Text(Open<FaultsForm>("Read Faults")));
		}

		[Fact]
		public void BasicSettingsIdling()
		{
			BasicSettingsForm form = OpenBasicSettings("Yes");
			Assert.Equal(new[] { "Engine Speed (/10 /min)", "Coolant Temperature (+50 °C)", "Lambda Regulation (128 + 4 * %)", "Throttle Angle (0.5 °)" }, Captions(form));
			Assert.True(TestHelpers.Get<bool>(form, "zonesAvailable"));
			Assert.Equal(6, TestHelpers.Get<byte[]>(form, "zones").Length);

			TestHelpers.CheckGraphing(form, "basicSettings", "Basic Settings", "Throttle Angle (0.5 °)");

			// Closing gives the menu back to the other functions; Mono disposes a closed MDI child
			// twice, and the status message must be popped only once.
			Exception thrown = null;
			System.Threading.ThreadExceptionEventHandler handler = (s, e) => thrown = e.Exception;
			System.Windows.Forms.Application.ThreadException += handler;
			form.Close();
			TestHelpers.Pump(100);
			System.Windows.Forms.Application.ThreadException -= handler;
			Assert.Null(thrown);
			Assert.DoesNotContain("Basic Settings", TestHelpers.Status(mainForm));
			Assert.True(Enabled("Read Faults"));
		}

		[Fact]
		public void BasicSettingsNotIdling()
		{
			BasicSettingsForm form = OpenBasicSettings("No");
			Assert.Equal(new[] { "Engine Speed (/10 /min)", "Coolant Temperature (+50 °C)", "Intake Air Temperature (+50 °C)", "Supply Voltage (1/16 V)" }, Captions(form));
			// While basic settings run, the other functions are disabled.
			Assert.False(Enabled("Read Faults"));
		}

		[Fact]
		public void TestActuators()
		{
			TestHelpers.CheckTestActuators(mainForm, "Mono Motronic", "Injector", "Idle Stabilizer", "Fuel Pump Relay");
		}

		[Fact]
		public void ReadRam()
		{
			DataForm form = Open<DataForm>("Read RAM...");
			Assert.True(TestHelpers.PumpUntil(() => TestHelpers.Get<bool>(form, "finished"), 5000));
			// RAM ends at 0x00FF; 0x0080-0x00FF is protected and stays unread.
			Assert.Equal(0x100, TestHelpers.Get<int>(form, "dataSize"));
			string text = TestHelpers.Text(form);
			Assert.Contains("0070 :", text);
			Assert.DoesNotContain("0080 :", text);
			// The other functions are offered again once reading is over.
			Assert.True(Enabled("Basic Settings"));
		}
	}
}

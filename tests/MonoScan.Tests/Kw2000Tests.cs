// The KW2000 units of the stand-in (02 gearbox, 5-baud init; 03 ABS, fast init only) through the
// Control Unit menu that Scanner2000 builds from their configurations, as the user clicks it.
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using MonoScan.Scanners.Vag;
using Xunit;

namespace MonoScan.Tests
{
	using ExploreForm = MonoScan.Scanners.Vag.ExploreForm;

	public class Kw2000Tests : IDisposable
	{
		private MainForm mainForm;
		private string menu;

		public Kw2000Tests()
		{
			TestHelpers.DeleteConfiguration();
			mainForm = TestHelpers.CreateMainForm();
		}

		public void Dispose()
		{
			mainForm.Dispose();
			TestHelpers.DeleteConfiguration();
		}

		private void Connect(string system, string menu)
		{
			this.menu = menu;
			TestHelpers.Connect(mainForm, system);
			Assert.Equal(Protocol.Vag2000, mainForm.ConnectionProtocol);
		}

		private T Open<T>(params string[] function) where T : Form
		{
			return TestHelpers.Open<T>(mainForm, new[] { menu }.Concat(function).ToArray());
		}

		private bool[] MenuEnabled(params string[] items)
		{
			return items.Select(i => TestHelpers.Enabled(mainForm.ControlUnitMenuItem, i)).ToArray();
		}

		[Fact]
		public void ReadDescriptions()
		{
			Connect("Auto Trans", "Transmission");
			string text = TestHelpers.Text(Open<DescriptionsForm>("Read Descriptions"));
			Assert.Contains("01M927733", text);
			Assert.Contains("AG4 Getriebe 01M", text);
		}

		[Fact]
		public void ReadFaultsWithFreezeFrames()
		{
			Connect("Auto Trans", "Transmission");
			string text = TestHelpers.Text(Open<FaultsForm>("Read Faults"));
			Assert.Contains("Transmission Input Speed Sender (G182)", text);
			Assert.Contains("2450", text);
			// The Dtc structures the driver fills: the sporadic flag and the sub code (ISO sub codes are 128 + code in SubFaults)
			Assert.Contains("Sporadic fault : Gearbox Oil Temperature Sender (G93) / Signal Outside Tolerance", text);
		}

		[Fact]
		public void ClearFaults()
		{
			Connect("ABS Brakes - KW2000, Fast", "Control Unit");
			Assert.Contains("ABS Hydraulic Pump (V64)", TestHelpers.Text(Open<FaultsForm>("Read Faults")));
			using (DialogAnswerer answerer = new DialogAnswerer(null))
			{
				TestHelpers.Click(mainForm, menu, "Clear Faults...");
				Assert.Contains("fault memory will be cleared", answerer.Texts.Single());
			}
			mainForm.MdiChildren.Single().Close();
			Assert.DoesNotContain("V64", TestHelpers.Text(Open<FaultsForm>("Read Faults")));
		}

		[Fact]
		public void MeasureGroupsDisablesTheOtherFunctionsWhileOpen()
		{
			Connect("Auto Trans", "Transmission");
			// The gearbox reports every capability: measurements and actuators are offered.
			Assert.Equal(new[] { true, true, true }, MenuEnabled("Measure Groups", "Test Actuators...", "Read Faults"));
			MeasurementsForm form = Open<MeasurementsForm>("Measure Groups");
			TestHelpers.Pump(300);
			Assert.True(TestHelpers.Get<bool>(form, "zonesAvailable"));
			Assert.Equal(new[] { false, false, false }, MenuEnabled("Measure Groups", "Test Actuators...", "Read Faults"));
			form.Close();
			TestHelpers.Pump(100);
			Assert.Equal(new[] { true, true }, MenuEnabled("Measure Groups", "Test Actuators..."));
		}

		[Fact]
		public void MeasureGroupsRestoredFromMaximisedTakesItsBounds()
		{
			Connect("ABS Brakes - KW2000, Fast", "Control Unit");
			MeasurementsForm form = Open<MeasurementsForm>("Measure Groups");
			Assert.Equal(FormWindowState.Maximized, form.WindowState);
			form.WindowState = FormWindowState.Normal;
			// Three quarters of the main window's client area (Scanner.AddForm)
			Assert.Equal(new System.Drawing.Size(75 * mainForm.ClientRectangle.Width / 100, 75 * mainForm.ClientRectangle.Height / 100), form.Size);
		}

		[Fact]
		public void TestActuators()
		{
			Connect("Auto Trans", "Transmission");
			ActuatorsForm form;
			using (DialogAnswerer answerer = new DialogAnswerer(null))
			{
				form = Open<ActuatorsForm>("Test Actuators...");
				Assert.Contains("Make sure the engine is stopped", answerer.Texts.Single());
			}
			TextBox caption = TestHelpers.Get<TextBox>(form, "captionTextBox");
			TextBox status = TestHelpers.Get<TextBox>(form, "statusTextBox");
			Button button = TestHelpers.Get<Button>(form, "testButton");
			Assert.Equal(" Solenoid Valve 1 (N88)", caption.Text);
			Assert.Equal("OFF", status.Text);

			// Start: the selected actuator runs and its data (code, voltage, output) are polled
			button.PerformClick();
			TestHelpers.Pump(600);
			Assert.Equal("ON", status.Text);
			Assert.Equal("&Next", button.Text);
			MonoComm.Vag.Zone[] zones = TestHelpers.Get<MonoComm.Vag.Zone[]>(form, "zones");
			Assert.Equal(new[] { 1, 3 }, new[] { zones[0].Int, zones.Length });

			TestHelpers.CheckGraphing(form, "actuators", "Actuator 'Solenoid Valve 1 (N88)'", "Solenoid Voltage");

			// Next: the second actuator, stopped until started; after the last one the window closes
			button.PerformClick();
			TestHelpers.Pump(100);
			Assert.Equal(" Solenoid Valve 2 (N89)", caption.Text);
			Assert.Equal("OFF", status.Text);
			button.PerformClick();
			TestHelpers.Pump(300);
			zones = TestHelpers.Get<MonoComm.Vag.Zone[]>(form, "zones");
			Assert.Equal(new[] { 2, 3 }, new[] { zones[0].Int, zones.Length });
			button.PerformClick();
			TestHelpers.Pump(100);
			Assert.True(form.IsDisposed);
			Assert.Equal(new[] { true }, MenuEnabled("Test Actuators..."));
		}

		[Fact]
		public void Explore()
		{
			Connect("Auto Trans", "Transmission");
			ExploreForm form = Open<ExploreForm>("Advanced", "Explore...");
			bool finished = false;
			form.Finished += delegate { finished = true; };
			Button button = TestHelpers.Get<Button>(form, "exploreButton");
			// Actuators only when the user opts in; each one runs until the user clicks Next
			TestHelpers.Get<CheckBox>(form, "actuatorsCheckBox").Checked = true;
			using (DialogAnswerer answerer = new DialogAnswerer(null))
			{
				button.PerformClick();
				Assert.Contains("Make sure the engine is stopped", answerer.Texts.Single());
			}
			for (int i = 0; i < 300 && !finished; i++)
			{
				TestHelpers.Pump(100);
				if (button.Text == "Next")
					button.PerformClick();
			}
			Assert.True(finished);
			Assert.Contains("Measurement groups : 3 measurement groups found", TestHelpers.Text(form));
			// Every actuator with the data read while it ran: its own code first, then voltage and output
			Assert.Contains("Actuator 1, 3 zones\r\n     Actuator 2, 3 zones\r\n\r\n     Actuators : 2 actuators found", TestHelpers.Text(form));
			XmlNodeList actuators = TestHelpers.Get<XmlNode>(form, "actuatorsXmlNode").SelectNodes("Actuator");
			Assert.Equal(new[] { "1", "2" }, actuators.Cast<XmlNode>().Select(a => a.Attributes["Code"].Value));
			foreach (XmlNode actuator in actuators)
				Assert.Equal(actuator.Attributes["Code"].Value, actuator.SelectSingleNode("Zones/comment()").Value.Trim());
		}

		[Fact]
		public void TesterPresentKeepsTheSessionWhileIdle()
		{
			TestHelpers.SetOptions(mainForm, options => options.MessageLevel = MonoComm.MessageLevel.Log2);
			Connect("Auto Trans", "Transmission");
			mainForm.ClearLogMessages();
			TestHelpers.Pump(1200);
			// The blocks sent while idle: TesterPresent (3E) from the scanner to the gearbox
			Assert.Contains("TX 81 02 F1 3E", TestHelpers.Get<Logger>(mainForm, "logger").Text);
		}

		[Fact]
		public void ShortcutAfterReconnectReachesTheNewUnit()
		{
			Connect("Auto Trans", "Transmission");
			TestHelpers.Click(mainForm, "Connection", "Disconnect");
			Connect("ABS Brakes - KW2000, Fast", "Control Unit");
			// F8 through the main window's key handling, as the user presses it
			Message message = Message.Create(mainForm.Handle, 0x100, (IntPtr)Keys.F8, IntPtr.Zero);
			TestHelpers.Call(mainForm, "ProcessCmdKey", message, Keys.F8);
			TestHelpers.Pump(300);
			// The ABS unit's default configuration shows whatever it sends: its four wheel speeds
			MeasurementsForm form = mainForm.MdiChildren.OfType<MeasurementsForm>().Single();
			Assert.Equal(Enumerable.Repeat("0 km/h", 4), TestHelpers.Get<Indicators.ZoneIndicator[]>(form, "zoneIndicators").Select(i => i.ToString().Split(':')[1].Trim()));
		}
	}
}

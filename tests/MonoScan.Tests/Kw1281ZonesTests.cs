// The zone windows of a KW1281 unit (the stand-in's instruments, address 17), opened through the
// Control Unit menu that Scanner1281 builds, as the user opens them.
using System;
using System.Linq;
using System.Windows.Forms;
using MonoScan.Scanners.Vag;
using Xunit;

namespace MonoScan.Tests
{
	using ZoneIndicator = MonoScan.Indicators.ZoneIndicator;
	using ZoneStatusIndicator = MonoScan.Indicators.ZoneStatusIndicator;

	/// <summary>
	/// xUnit makes a new instance for every test and disposes it afterwards, so each test starts
	/// connected to Instruments with a fresh main window and no saved configuration.
	/// </summary>
	public class Kw1281ZonesTests : IDisposable
	{
		private MainForm mainForm;

		public Kw1281ZonesTests()
		{
			// Deleted first so the new main window starts from default options, not from a file an
			// earlier test left.
			TestHelpers.DeleteConfiguration();
			mainForm = TestHelpers.CreateMainForm();
			TestHelpers.Connect(mainForm, "Instruments");
		}

		/// <summary>
		/// The form is disposed before the configuration is deleted, since disposing writes
		/// MonoScan.cfg.
		/// </summary>
		public void Dispose()
		{
			mainForm.Dispose();
			TestHelpers.DeleteConfiguration();
		}

		private T OpenWindow<T>(string function) where T : Form
		{
			// "Instruments" is the menu text that matches the system connected in the constructor.
			return TestHelpers.Open<T>(mainForm, "Instruments", function);
		}

		private static int ValueCount(ZoneGraph zoneGraph)
		{
			// The number of values the graph holds; tests compare it before and after pumping
			// messages to see that measuring goes on.
			return TestHelpers.Get<int>(zoneGraph, "valuesCount");
		}

		[Fact]
		public void MeasureGroups()
		{
			MeasurementsForm form = OpenWindow<MeasurementsForm>("Measure Groups");
			ZoneIndicator[] zoneIndicators = TestHelpers.Get<ZoneIndicator[]>(form, "zoneIndicators");
			ZoneGraph zoneGraph = TestHelpers.Get<ZoneGraph>(form, "zoneGraph");

			// Group 1: speed, engine speed (idling, with ripple), two texts from the unit
			Assert.Equal(4, zoneIndicators.Length);
			Assert.StartsWith("Engine Speed : ", zoneIndicators[1].ToString());
			Assert.EndsWith("/min", zoneIndicators[1].ToString());
			Assert.InRange(zoneIndicators[1].Value.Int, 800, 1200);
			Assert.Equal("Oil pressure OK", zoneIndicators[2].Value.String);
			// After an int is set, ToString shows the caption with that number instead of the
			// unit's text.
			zoneIndicators[2].SetIntValue(5);
			Assert.Equal("Oil Pressure : 5", zoneIndicators[2].ToString());
			int count = ValueCount(zoneGraph);
			// 500 ms of message pumping lets new measurements arrive.
			TestHelpers.Pump(500);
			Assert.True(ValueCount(zoneGraph) > count);

			TestHelpers.CheckGraphing(form, "measurements", "Speeds", "Engine Speed");

			// Group 3: the oil level through the ZoneStrings table, ending in the warning lamps (status bits)
			TestHelpers.Commit(form, "groupComboBox", 2);
			// Read again after the group change, which can replace the indicator array.
			zoneIndicators = TestHelpers.Get<ZoneIndicator[]>(form, "zoneIndicators");
			Assert.Equal("Oil level OK", zoneIndicators[1].Value.String);
			Assert.IsType<ZoneStatusIndicator>(zoneIndicators[3]);
			Assert.Equal(MonoScan.ValueType.Int, zoneIndicators[3].Value.Type);

			// A graph capacity of 0 keeps no values, and the window goes on measuring.
			TestHelpers.SetOptions(mainForm, o => o.GraphCapacity = 0);
			// A null answerer records any message; none may appear while measuring with no graph
			// capacity.
			using (DialogAnswerer answerer = new DialogAnswerer(null))
			{
				TestHelpers.Pump(500);
				Assert.Empty(answerer.Texts);
			}
			Assert.Equal(0, ValueCount(zoneGraph));

			form.Close();
			// The close is processed by pumping, after which no MDI child may remain.
			TestHelpers.Pump(100);
			Assert.Empty(mainForm.MdiChildren);
		}

		[Fact]
		public void MeasureZones()
		{
			MeasurementsForm form = OpenWindow<MeasurementsForm>("Measure Zones");
			TestHelpers.Commit(form, "groupComboBox", 1);

			// In Measure Zones the selected entry shows a single indicator.
			ZoneIndicator zoneIndicator = TestHelpers.Get<ZoneIndicator[]>(form, "zoneIndicators").Single();
			ZoneGraph zoneGraph = TestHelpers.Get<ZoneGraph>(form, "zoneGraph");
			Assert.InRange(zoneIndicator.Value.Int, 800, 1200);
			int count = ValueCount(zoneGraph);
			TestHelpers.Pump(500);
			Assert.True(ValueCount(zoneGraph) > count);
		}

		[Fact]
		public void TestActuators()
		{
			TestHelpers.CheckTestActuators(mainForm, "Instruments", "Speedometer", "Tachometer", "Fuel Gauge", "Coolant Temperature Gauge");
		}

		private static AdaptionsForm SelectChannel(AdaptionsForm form, int index)
		{
			// Returns the form so a window can be opened and given a channel in one expression.
			TestHelpers.Commit(form, "channelComboBox", index);
			return form;
		}

		[Fact]
		public void ReadAdaptions()
		{
			AdaptionsForm form = SelectChannel(OpenWindow<AdaptionsForm>("Read Adaptions"), 2);
			TextBox currentTextBox = TestHelpers.Get<TextBox>(form, "currentTextBox");
			TextBox newTextBox = TestHelpers.Get<TextBox>(form, "newTextBox");
			CheckBox testCheckBox = TestHelpers.Get<CheckBox>(form, "testCheckBox");
			Assert.Equal("128", currentTextBox.Text);
			Assert.Equal("128", newTextBox.Text);

			// Test shows the new value without storing it
			newTextBox.Text = "140";
			// OnClick is called directly; the first click shows 140 without saving, the second
			// goes back to the stored 128.
			TestHelpers.Call(testCheckBox, "OnClick", EventArgs.Empty);
			TestHelpers.Pump(300);
			Assert.Equal("140", currentTextBox.Text);
			TestHelpers.Call(testCheckBox, "OnClick", EventArgs.Empty);
			TestHelpers.Pump(300);
			Assert.Equal("128", currentTextBox.Text);

			using (DialogAnswerer answerer = new DialogAnswerer(null))
				TestHelpers.Get<Button>(form, "saveButton").PerformClick();
			TestHelpers.Pump(300);
			Assert.Equal("140", currentTextBox.Text);
			form.Close();
			TestHelpers.Pump(100);

			// Another window reads the saved value from the unit
			form = SelectChannel(OpenWindow<AdaptionsForm>("Read Adaptions"), 2);
			Assert.Equal("140", TestHelpers.Get<TextBox>(form, "currentTextBox").Text);
		}

		[Fact]
		public void ClearAdaptions()
		{
			ushort value;
			MonoComm.Vag.Zone[] zones = null;
			// A value is saved straight through the driver, so Clear Adaptions has something to
			// reset; afterwards channel entry 2 reads 128 again, as in ReadAdaptions before
			// saving.
			Assert.Equal(MonoComm.Status.Ok, MonoComm.Vag.SaveGroupAdaption(12345, 30, 150, out value, ref zones));

			using (DialogAnswerer answerer = new DialogAnswerer(null))
				TestHelpers.Click(mainForm, "Instruments", "Clear Adaptions...");
			AdaptionsForm form = SelectChannel(OpenWindow<AdaptionsForm>("Read Adaptions"), 2);
			Assert.Equal("128", TestHelpers.Get<TextBox>(form, "currentTextBox").Text);
		}
	}
}

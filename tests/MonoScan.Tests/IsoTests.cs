/*
 * Exercises the ISO/OBD scanner end to end. Each test starts from a cleared configuration,
 * connects to OBD-II with Iso2000 chosen in the options, and disposes the main window and the
 * configuration in finally. Faults are read into an Iso FaultsForm, checked for their texts,
 * wrapped, copied and saved. Clearing asks one confirmation, and idling sends tester-present
 * blocks. The mnemonic of a raw code is checked directly.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MonoScan.Tests
{
	/// <summary>
	/// The ISO/OBD system (address 33 of the stand-in vehicle) through the main window's menus,
	/// with the protocol set to Iso2000 in Tools > Options.
	/// </summary>
	public class IsoTests
	{
		/// <summary>
		/// The message level is a parameter because only the idle test needs Log2, at which the
		/// logger shows the bytes sent.
		/// </summary>
		private static MainForm ConnectIso(MonoComm.MessageLevel messageLevel = MonoComm.MessageLevel.Log1)
		{
			TestHelpers.DeleteConfiguration();
			MainForm mainForm = TestHelpers.CreateMainForm();
			TestHelpers.SetOptions(mainForm, options =>
			{
				options.Protocol = Protocol.Iso2000;
				options.MessageLevel = messageLevel;
			});
			// Connects to OBD-II through the Connect menu; the connected field must then be true,
			// or the test stops here.
			TestHelpers.Connect(mainForm, "OBD-II");
			Assert.True(TestHelpers.Get<bool>(mainForm, "connected"));
			return mainForm;
		}

		/// <summary>
		/// Read Faults must open no dialog and leave an Iso FaultsForm as the active MDI child; its
		/// text is returned, and the form is handed out for the menu checks.
		/// </summary>
		private static string ReadFaults(MainForm mainForm, out Form faultsForm)
		{
			using (DialogAnswerer answerer = new DialogAnswerer(null))
			{
				TestHelpers.Click(mainForm, "Control Unit", "Read Faults");
				Assert.Empty(answerer.Texts);
			}
			faultsForm = mainForm.ActiveMdiChild;
			Assert.IsType<MonoScan.Scanners.Iso.FaultsForm>(faultsForm);
			return TestHelpers.Text(faultsForm);
		}

		private static void Close(MainForm mainForm)
		{
			mainForm.Dispose();
			TestHelpers.DeleteConfiguration();
		}

		[Fact]
		public void ReadFaultsShowsStoredCodesWithTheirDescriptionsAndSavesThem()
		{
			MainForm mainForm = ConnectIso();
			string folder = Path.Combine(Path.GetTempPath(), "IsoTests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				Form faultsForm;
				string text = ReadFaults(mainForm, out faultsForm);
				Assert.Contains("Faults count : 3", text);
				// Descriptions from Iso/Faults of MonoScan.xml, keyed by the P-code mnemonic.
				Assert.Contains("Fault : Mass or Volume Air Flow Circuit Range/Performance", text);
				Assert.Contains("Fault : O2 Sensor Circuit (Bank 1 Sensor 1)", text);
				Assert.Contains("Fault : Catalyst System Efficiency Below Threshold (Bank 1)", text);

				RichTextBox richTextBox = TestHelpers.Get<RichTextBox>(faultsForm, "richTextBox");
				bool wrap = richTextBox.WordWrap;
				// Wrap toggles, so the test only checks for a change from the starting state.
				TestHelpers.Click(mainForm, "Faults", "Wrap");
				Assert.NotEqual(wrap, richTextBox.WordWrap);
				TestHelpers.Click(mainForm, "Faults", "Select All");
				Assert.NotEqual(0, richTextBox.SelectionLength);
				TestHelpers.Click(mainForm, "Faults", "Copy");
				Assert.Contains("Faults count : 3", Clipboard.GetText());

				foreach (string name in new string[] { "faults.rtf", "faults.txt" })
				{
					string path = Path.Combine(folder, name);
					using (DialogAnswerer answerer = new DialogAnswerer(f => TestHelpers.ChooseFile(f, path)))
					{
						TestHelpers.Click(mainForm, "Faults", "Save As...");
						Assert.Empty(answerer.Texts);
					}
					string saved = File.ReadAllText(path);
					Assert.Contains("Catalyst System Efficiency Below Threshold", saved);
					// The saved text starts with {\rtf exactly when the .rtf name was chosen, so
					// the chosen extension decides the format.
					Assert.Equal(name.EndsWith(".rtf"), saved.StartsWith(@"{\rtf"));
				}
			}
			finally
			{
				Close(mainForm);
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void ClearFaultsEmptiesTheFaultMemory()
		{
			MainForm mainForm = ConnectIso();
			try
			{
				using (DialogAnswerer answerer = new DialogAnswerer(null))
				{
					TestHelpers.Click(mainForm, "Control Unit", "Clear Faults...");
					// Only the confirmation was asked (and answered OK), no error.
					Assert.Single(answerer.Texts);
					Assert.Contains("fault memory will be cleared", answerer.Texts[0]);
				}
				Form faultsForm;
				// Faults are read again after clearing: the count line is gone and No faults is
				// shown instead.
				string text = ReadFaults(mainForm, out faultsForm);
				Assert.Contains("No faults", text);
				Assert.DoesNotContain("Faults count", text);
			}
			finally
			{
				Close(mainForm);
			}
		}

		[Fact]
		public void IdleKeepsTheSessionWithTesterPresent()
		{
			MainForm mainForm = ConnectIso(MonoComm.MessageLevel.Log2);
			try
			{
				// Only what the logger gains after this point is searched, so blocks sent while
				// connecting don't count.
				int start = TestHelpers.Get<Logger>(mainForm, "logger").Text.Length;
				// The scanner idles every quarter of the block time the system gave (2000 ms).
				TestHelpers.Pump(1500);
				// At 2000 / 4 = 500 ms per turn, 1500 ms of pumping leaves room for about three
				// idle sends, and at least one of them must appear.
				string log = TestHelpers.Get<Logger>(mainForm, "logger").Text;
				// The tester-present block (service 3E) sent to system 33, as the Log2 level shows it.
				Assert.Contains("TX 81 33 F1 3E", log.Substring(start));
				// The session must still be up after the idle period.
				Assert.True(TestHelpers.Get<bool>(mainForm, "connected"));
			}
			finally
			{
				Close(mainForm);
			}
		}

		[Fact]
		public void MnemonicLetterComesFromTheTopTwoBits()
		{
			// FaultsForm is built with null arguments only to reach its GetCodeMnemonic through
			// TestHelpers.Call.
			using (MonoScan.Scanners.Iso.FaultsForm faultsForm = new MonoScan.Scanners.Iso.FaultsForm(null, null))
			{
				// The top two bits pick the letter (00 P, 01 C, 10 B, 11 U) and the other 14 bits
				// print as four hex digits: 0xBFFF is 10 11 1111 1111 1111, which gives B and
				// 3FFF.
				Assert.Equal("P0420", TestHelpers.Call(faultsForm, "GetCodeMnemonic", (ushort)0x0420));
				Assert.Equal("C0123", TestHelpers.Call(faultsForm, "GetCodeMnemonic", (ushort)0x4123));
				Assert.Equal("B3FFF", TestHelpers.Call(faultsForm, "GetCodeMnemonic", (ushort)0xBFFF));
				Assert.Equal("U0001", TestHelpers.Call(faultsForm, "GetCodeMnemonic", (ushort)0xC001));
			}
		}
	}
}

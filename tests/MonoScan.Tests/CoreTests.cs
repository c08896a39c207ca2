/*
 * Checks core pieces without a vehicle link: the text of numeric and status readings, the
 * DataWriter binary, Intel HEX and text layouts, a ZoneGraph's binary and table round trip and its
 * painting, and that IdleTimer never runs its Tick handler nested. Each test builds its own
 * objects and disposes them. The protected OnPaint and Timer.OnTick are reached by reflection,
 * through TestHelpers.Call or MethodInfo.Invoke.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MonoScan.Tests
{
	public class CoreTests
	{
		/// <summary>
		/// Invariant culture makes the expected texts, such as the decimal point in "0.05", hold
		/// whatever the machine's regional settings are.
		/// </summary>
		public CoreTests()
		{
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
		}

		[Fact]
		public void NumericTextScalesByPowerOfTen()
		{
			// The first argument is a power of ten applied to the second: 5 × 10^-2 gives 0.05 and
			// 5 × 10^2 gives 500, while a zero power leaves -7 and its sign unchanged.
			Assert.Equal("0.05", Configuration.GetValueNumericText(-2, 5));
			Assert.Equal("500", Configuration.GetValueNumericText(2, 5));
			Assert.Equal("-7", Configuration.GetValueNumericText(0, -7));
		}

		/// <summary>
		/// Worked through: 0xA5 is 1010 0101 and the mask 0xF0 keeps only the top four bits, so
		/// 1010 is shown and the four masked-out bits become dashes.
		/// </summary>
		[Fact]
		public void StatusTextShowsBitsMostSignificantFirstAndMasksTheRest()
		{
			// As FaultsForm shows a status zone: the high byte is the mask, the low byte the bits.
			Assert.Equal("1010----", Configuration.GetValueStatusText(8, 0xF0, 0xA5));
		}

		/// <summary>
		/// Runs write against a DataWriter over a fresh MemoryStream and returns the bytes as ASCII
		/// text; the stream is handed out as well for checks on raw bytes.
		/// </summary>
		private static string WriteData(Action<DataWriter> write, out MemoryStream stream)
		{
			stream = new MemoryStream();
			write(new DataWriter(stream));
			return Encoding.ASCII.GetString(stream.ToArray());
		}

		/// <summary>
		/// Intel HEX records read byte count, four address digits, record type, data, checksum;
		/// type 04 carries the upper 16 bits of the address, so 0x10000 gives 0001 and then a data
		/// record at 0000.
		/// </summary>
		[Fact]
		public void DataWriterWritesBinaryIntelHexAndText()
		{
			MemoryStream stream;
			// Binary: the trailing empty cells are left out.
			WriteData(w => w.Write(0, 4, new ushort[] { 0x41, 0x42, 0x100, 0x100 }), out stream);
			// Only 0x41 and 0x42 come out; 0x100 does not fit in a byte and marks a cell as empty,
			// here and in the HEX and text layouts below.
			Assert.Equal(new byte[] { 0x41, 0x42 }, stream.ToArray());

			// Intel HEX: a record per run, the gap skipped, then the end record.
			Assert.Equal(":020010000102EB\r\n:00000001FF",
				WriteData(w => w.WriteIntelHex(0x10, 2, new ushort[] { 1, 2 }, 16), out stream));
			// The empty middle cell splits the data into one-byte records at 0000 and 0002. Each
			// checksum is the two's complement of the byte sum: 01+00+02+00+02 = 05 gives FB, and
			// 02+00+10+00+01+02 = 15 gives EB.
			Assert.Equal(":0100000001FE\r\n:0100020002FB\r\n:00000001FF",
				WriteData(w => w.WriteIntelHex(0, 3, new ushort[] { 1, 0x100, 2 }, 16), out stream));
			// Above 64K: an extended linear address record, then four address digits.
			Assert.Equal(":020000040001F9\r\n:020000000102FB\r\n:00000001FF",
				WriteData(w => w.WriteIntelHex(0x10000, 2, new ushort[] { 1, 2 }, 16), out stream));

			// Text: lineSize cells a line, empty cells as XX.
			Assert.Equal("\r\n  0100 :  12 XX\r\n  0102 :  34",
				WriteData(w => w.WriteText(0x100, 3, new ushort[] { 0x12, 0x100, 0x34 }, 2), out stream));
		}

		[Fact]
		public void ZoneGraphReadsBackWhatItWrote()
		{
			// rpm has no Points table; temperature maps raw 0..200 onto -40..160 through two
			// points and has a NormalRange that the read-back checks.
			ZoneNumeric rpm = new ZoneNumeric();
			rpm.Caption = "Engine speed";
			rpm.Code = 1;
			rpm.Range = new Range(0, 255);
			rpm.Weight = 1;
			rpm.Unit = "/min";
			ZoneNumeric temperature = new ZoneNumeric();
			temperature.Caption = "Coolant temperature";
			temperature.Code = 2;
			temperature.Signed = true;
			temperature.Range = new Range(0, 200);
			temperature.NormalRange = new Range(80, 110);
			temperature.Points = new Point[] { new Point(0, -40), new Point(200, 160) };

			byte[] file;
			string table;
			using (ZoneGraph zoneGraph = new ZoneGraph())
			{
				// Each AddValues array holds one raw value per zone, in the order of Zones.
				zoneGraph.Zones = new ZoneNumeric[] { rpm, temperature };
				zoneGraph.Capacity = 100;
				zoneGraph.AddValues(1000, new int[] { 80, 100 });
				// int.MinValue stands for a missing reading and comes out as NA in the table.
				zoneGraph.AddValues(1200, new int[] { 90, int.MinValue });
				StringWriter writer = new StringWriter();
				// The text table is kept so it can be compared with the table the read-back graph
				// writes, which shows that the binary file carries everything the table shows.
				zoneGraph.Write(writer);
				table = writer.ToString();
				MemoryStream stream = new MemoryStream();
				zoneGraph.Write(new BinaryWriter(stream));
				file = stream.ToArray();
			}

			using (ZoneGraph zoneGraph = new ZoneGraph())
			{
				zoneGraph.Read(new BinaryReader(new MemoryStream(file)));
				Assert.Equal(2, zoneGraph.Zones.Length);
				ZoneNumeric zone = zoneGraph.Zones[1];
				Assert.Equal("Coolant temperature", zone.Caption);
				Assert.True(zone.Signed);
				Assert.Equal(110, zone.NormalRange.Max);
				Assert.Equal(new Point(200, 160), zone.Points[1]);
				Assert.Null(zoneGraph.Zones[0].Points);
				StringWriter writer = new StringWriter();
				zoneGraph.Write(writer);
				Assert.Equal(table, writer.ToString());
			}
			// Rows give the relative time and then each zone's shown value: 1200 - 1000 = 200;
			// with Weight 1, rpm 80 and 90 show as 800 and 900; temperature 100 on the line from
			// (0,-40) to (200,160) gives -40 + 100 = 60.
			Assert.Contains("0; 800; 60", table);
			Assert.Contains("200; 900; NA", table);
		}

		[Fact]
		public void ZoneGraphPaintsMoreZonesThanItHasColours()
		{
			// Eleven zero-valued zones are painted into a 600 × 400 bitmap; the test passes if
			// OnPaint and the binary round trip after it throw nothing.
			ZoneNumeric[] zones = new ZoneNumeric[11];
			for (int i = 0; i < zones.Length; i++)
			{
				zones[i] = new ZoneNumeric();
				zones[i].Range = new Range(0, 255);
			}
			using (ZoneGraph zoneGraph = new ZoneGraph())
			using (Bitmap bitmap = new Bitmap(600, 400))
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				zoneGraph.Size = bitmap.Size;
				zoneGraph.Zones = zones;
				zoneGraph.Capacity = 10;
				zoneGraph.AddValues(1000, new int[zones.Length]);
				zoneGraph.AddValues(1200, new int[zones.Length]);
				TestHelpers.Call(zoneGraph, "OnPaint", new PaintEventArgs(graphics, new Rectangle(Point.Empty, bitmap.Size)));
				MemoryStream stream = new MemoryStream();
				zoneGraph.Write(new BinaryWriter(stream));
				zoneGraph.Read(new BinaryReader(new MemoryStream(stream.ToArray())));
				Assert.Equal(zones.Length, zoneGraph.Zones.Length);
			}
		}

		/// <summary>
		/// A nested tick is made by invoking Timer.OnTick from inside the handler while depth is 1.
		/// maxDepth staying at 1 shows that IdleTimer dropped that tick, and Enabled being true
		/// inside the handler shows it did so without stopping the timer.
		/// </summary>
		[Fact]
		public void IdleTimerDoesNotReenterItsHandler()
		{
			// A modal dialog shown from a tick runs its own message loop, which on Windows delivers
			// the next WM_TIMER at once: OnTick is called again while the handler still runs.
			MethodInfo onTick = typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance);
			int ticks = 0, depth = 0, maxDepth = 0;
			using (IdleTimer idleTimer = new IdleTimer())
			{
				idleTimer.Interval = 10;
				idleTimer.Tick += delegate
				{
					depth++;
					maxDepth = Math.Max(maxDepth, depth);
					ticks++;
					Assert.True(idleTimer.Enabled);
					if (depth == 1)
						onTick.Invoke(idleTimer, new object[] { EventArgs.Empty });
					depth--;
				};
				idleTimer.Start();
				TestHelpers.Pump(300);
				// After Stop, neither a direct OnTick call nor 50 ms of pumping may add a tick.
				idleTimer.Stop();
				int stoppedTicks = ticks;
				onTick.Invoke(idleTimer, new object[] { EventArgs.Empty });
				TestHelpers.Pump(50);
				Assert.Equal(stoppedTicks, ticks);
			}
			Assert.Equal(1, maxDepth);
			// More than one tick in 300 ms at a 10 ms interval shows the timer kept firing after
			// the handled ticks.
			Assert.True(ticks > 1);
		}
	}
}

// Stand-in for the vendor's PCSU1000 library: the global class Velleman.Pcsu1000 through which
// MonoScan drives the Velleman PCSU1000 two-channel USB oscilloscope (Connection > Connect Scope,
// the Scope menu, the Multimeter and Oscilloscope windows) and shows or hides the vendor's own panel.
// No device is here, so this simulates one. Channel 1 probes the car's supply through an x10 probe
// (1.41 V at the BNC, i.e. 14.1 V, with alternator ripple); channel 2 a lambda sensor (0.05..0.85 V
// switching about once a second); the external input gets a 25 Hz cam pulse. Every frame holds 4096
// samples taken at the rate of the time division (125 per division), scaled by the voltage division
// (8 divisions full scale, 0..255 counts), shifted by the Y position and coupled (Dc, Ac without the
// mean, Gnd flat). A triggered frame starts 512 samples before the first crossing of count
// 255 - level on the chosen source and edge after arming. ReadCh1/ReadCh2 fill buf[0] with the sample
// rate in Hz, buf[1] with the full scale in mV, buf[2] with the ground level and buf[3..4098] with the
// samples of the last ready frame.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Velleman
{
	public static class Pcsu1000
	{
		public enum VoltageDivision {V2, V1, Mv500, Mv200, Mv100, Mv50, Mv20, Mv10, Mv5}
		public enum Coupling {Dc, Ac, Gnd}
		public enum TimeDivision {Mks200, Mks500, Ms1, Ms2, Ms5, Ms10, Ms20, Ms50, Ms100}
		public enum TriggerEdge {Positive, Negative}
		public enum TriggerSource {Channel1, Channel2, External}

		private const int	samples = 4096;
		private const int	pretrigger = 512;

		// Volts per division, in the order of VoltageDivision; seconds per division, in the order of TimeDivision.
		private static readonly double[]	volts = {2, 1, 0.5, 0.2, 0.1, 0.05, 0.02, 0.01, 0.005};
		private static readonly double[]	seconds = {0.0002, 0.0005, 0.001, 0.002, 0.005, 0.01, 0.02, 0.05, 0.1};

		private class Channel
		{
			public VoltageDivision	voltage;
			public Coupling			coupling;
			public int				position;
			public int[]			frame = new int[samples];
		}

		private static Channel[]		channels;
		private static TimeDivision		time;
		private static bool				trgOn;
		private static TriggerEdge		trgEdge;
		private static TriggerSource	trgSource;
		private static int				trgLevel;
		private static bool				armed;
		private static bool				repeated;
		private static double			armTime;
		private static double			searchTime;
		private static long				frameStart;
		private static int				frames;
		private static Stopwatch		clock;
		private static Form				panel;
		private static Label			panelLabel;

		public static void Start()
		{
			Stop();
			channels = new Channel[] {new Channel(), new Channel()};
			time = TimeDivision.Ms1;
			trgLevel = 128;
			frames = 0;
			clock = Stopwatch.StartNew();
		}

		public static void Stop()
		{
			if (panel != null)
				panel.Dispose();
			panel = null;
			clock = null;
			armed = false;
		}

		public static void Show(bool visible)
		{
			Check();
			if (visible && (panel == null || panel.IsDisposed)) {
				panel = new Form();
				panel.Text = "PCSU1000";
				panel.FormBorderStyle = FormBorderStyle.FixedToolWindow;
				panel.ShowInTaskbar = false;
				panel.ClientSize = new Size(260, 150);
				panelLabel = new Label();
				panelLabel.Dock = DockStyle.Fill;
				panelLabel.Font = new Font(FontFamily.GenericMonospace, 8.25f);
				panel.Controls.Add(panelLabel);
			}
			if (panel != null && !panel.IsDisposed)
				panel.Visible = visible;
			UpdatePanel();
		}

		public static void Voltage1(VoltageDivision voltage) { Check(); channels[0].voltage = voltage; UpdatePanel(); }
		public static void Voltage2(VoltageDivision voltage) { Check(); channels[1].voltage = voltage; UpdatePanel(); }
		public static void YPosition1(int position) { Check(); channels[0].position = position; UpdatePanel(); }
		public static void YPosition2(int position) { Check(); channels[1].position = position; UpdatePanel(); }
		public static void Coupling1(Coupling coupling) { Check(); channels[0].coupling = coupling; UpdatePanel(); }
		public static void Coupling2(Coupling coupling) { Check(); channels[1].coupling = coupling; UpdatePanel(); }
		public static void Time(TimeDivision division) { Check(); time = division; Arm(armed, repeated); }
		public static void TrgOn(bool on) { Check(); trgOn = on; Arm(armed, repeated); }
		public static void TrgEdge(TriggerEdge edge) { Check(); trgEdge = edge; Arm(armed, repeated); }
		public static void TrgSource(TriggerSource source) { Check(); trgSource = source; Arm(armed, repeated); }
		public static void TrgLevel(int level) { Check(); trgLevel = Math.Max(0, Math.Min(255, level)); Arm(armed, repeated); }
		public static void RunOn(bool on) { Check(); Arm(on, true); }
		public static void SingleOn(bool on) { Check(); Arm(on, false); }

		/// <summary>
		/// True once a frame has been captured since arming; the frame is then kept for ReadCh1/ReadCh2.
		/// A repeated run arms again at once, a single run stays idle until the next SingleOn(true).
		/// </summary>
		public static bool DataReady()
		{
			Check();
			if (!armed)
				return false;
			double now = clock.Elapsed.TotalSeconds;
			double dt = seconds[(int)time] / 125;
			if (frameStart == long.MinValue) {
				if (!trgOn)
					frameStart = (long)Math.Ceiling(armTime / dt);
				else {
					// Looks for the trigger crossing in what has been sampled since the last look.
					long k = Math.Max((long)Math.Ceiling(searchTime / dt), (long)(now / dt) - 200000);
					int threshold = 255 - trgLevel;
					int previous = TriggerCount(k * dt);
					for (k++; k * dt <= now; k++) {
						int count = TriggerCount(k * dt);
						if (trgEdge == TriggerEdge.Positive ? previous < threshold && count >= threshold : previous > threshold && count <= threshold) {
							frameStart = k - pretrigger;
							break;
						}
						previous = count;
					}
					searchTime = k * dt;
					if (frameStart == long.MinValue)
						return false;
				}
			}
			if (now < (frameStart + samples) * dt)
				return false;
			for (int c = 0; c < 2; c++)
				for (int i = 0; i < samples; i++)
					channels[c].frame[i] = Count(c, (frameStart + i) * dt);
			frames++;
			Arm(repeated, repeated);
			return true;
		}

		public static void ReadCh1(int[] buf) { Read(0, buf); }
		public static void ReadCh2(int[] buf) { Read(1, buf); }

		private static void Read(int c, int[] buf)
		{
			Check();
			buf[0] = (int)Math.Round(125 / seconds[(int)time]);
			buf[1] = (int)Math.Round(8000 * volts[(int)channels[c].voltage]);
			buf[2] = Ground(c);
			Array.Copy(channels[c].frame, 0, buf, 3, samples);
		}

		private static void Check()
		{
			if (clock == null)
				throw new InvalidOperationException("PCSU1000 is not started");
		}

		private static void Arm(bool on, bool repeat)
		{
			armed = on;
			repeated = repeat;
			armTime = searchTime = clock.Elapsed.TotalSeconds;
			frameStart = long.MinValue;
			UpdatePanel();
		}

		private static int Ground(int c)
		{
			return Math.Max(0, Math.Min(255, 128 - 2 * channels[c].position));
		}

		/// <summary>
		/// The sample of channel c at time t (seconds since Start), in counts 0..255.
		/// </summary>
		private static int Count(int c, double t)
		{
			Channel channel = channels[c];
			if (channel.coupling == Coupling.Gnd)
				return Ground(c);
			double mean = c == 0 ? 1.41 : 0.45;
			double v;
			if (c == 0)
				v = mean + 0.03 * (Math.Abs(Math.Sin(2 * Math.PI * 360 * t)) - 2 / Math.PI) + 0.002 * Noise(t);
			else
				v = mean + 0.4 * Math.Tanh(3 * Math.Sin(2 * Math.PI * 1.2 * t)) + 0.004 * Noise(t);
			if (channel.coupling == Coupling.Ac)
				v -= mean;
			int count = Ground(c) + (int)Math.Round(v * 255 / (8 * volts[(int)channel.voltage]));
			return Math.Max(0, Math.Min(255, count));
		}

		/// <summary>
		/// Noise in -0.5..0.5 that depends only on the time, so a frame shows what the trigger saw.
		/// </summary>
		private static double Noise(double t)
		{
			ulong n = (ulong)(t * 1e7) * 0x9E3779B97F4A7C15UL;
			n ^= n >> 29;
			n *= 0xBF58476D1CE4E5B9UL;
			n ^= n >> 32;
			return (n % 10000) / 10000.0 - 0.5;
		}

		private static int TriggerCount(double t)
		{
			if (trgSource == TriggerSource.External)
				return (t * 25) % 1 < 0.1 ? 255 : 0;
			return Count(trgSource == TriggerSource.Channel1 ? 0 : 1, t);
		}

		private static void UpdatePanel()
		{
			if (panel == null || panel.IsDisposed || !panel.Visible)
				return;
			panelLabel.Text = string.Format(
				" CH1  {0,-7} {1,-4} Y {2}\n CH2  {3,-7} {4,-4} Y {5}\n TIME {6}/div\n TRIG {7} {8} {9} {10}\n RUN  {11}\n FRAMES {12}",
				channels[0].voltage, channels[0].coupling, channels[0].position,
				channels[1].voltage, channels[1].coupling, channels[1].position,
				time, trgOn ? "On" : "Off", trgSource, trgEdge, 255 - trgLevel,
				!armed ? "Stopped" : repeated ? "Repeated" : "Single", frames);
		}
	}
}

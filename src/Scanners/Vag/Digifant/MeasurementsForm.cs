/*
 * Shows live VAG Digifant measurements for one chosen group or single zone, either as a grid of
 * indicator controls or as a scrolling graph. The constructor fills one combo box with groups
 * first and then zones from the XML configuration, so a combo index below groupCount names a group
 * and any higher index names a zone. Execute selects entry 0 and enables the idle timer, and each
 * OnIdle call then runs one of three measure paths chosen by the selection and its group code.
 * Each path updates the indicators when they are shown and always appends one sample to the graph.
 * Combo selections and the F1 hotkey reach the form through a subclassed window procedure, and
 * Dispose undoes the hotkey, the subclassing, the timer and the settings subscription.
 */
namespace MonoScan.Scanners.Vag.Digifant
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Drawing;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Windows.Forms;
	using System.Xml;

	using Indicators;

	/// <summary>
	/// Keeps the selection state shared by all measure paths: index is the combo position (-1 while
	/// nothing is selected), groupCode or zoneCode is the code parsed from configuration, and
	/// zones, measurementHeaders and zoneValue hold the latest raw data. The indicator array and
	/// the graph sample array are rebuilt on every selection.
	/// </summary>
	public class MeasurementsForm : ZonesForm
	{
		// ---------------------------------------------------------------------

		const int mainGraphingFunctionId = 1;

		// Form fields -----------------------------------------------

		Scanner scanner;
		/// <summary>
		/// Configuration node of this form; group entries come from its "Groups/Group" children and
		/// zone entries from "Zones/Zone".
		/// </summary>
		System.Xml.XmlNode xmlNode;

		// Groups fields ---------------------------------------------

		int groupCount;
		/// <summary>
		/// Group nodes in combo order, so combo indexes 0 to groupCount - 1 map straight onto this
		/// list.
		/// </summary>
		XmlNodeList groupXmlNodeList;
		/// <summary>
		/// The zone at combo index i is element i - groupCount of this list; with 3 groups, combo
		/// index 4 picks zone element 1.
		/// </summary>
		XmlNodeList zoneXmlNodeList;
		/// <summary>
		/// "Vag/ZoneTypes" node of the main form's configuration, passed to SetZoneIndicatorType
		/// when ECU headers supply the indicator type.
		/// </summary>
		XmlNode zoneTypesXmlNode;

		// Measurements fields ---------------------------------------

		Win32.WindowProcDelegate windowProcDelegate;
		/// <summary>
		/// Previous window procedure returned by SetWindowLong; every message is forwarded to it,
		/// Dispose restores it, and zero means the window is not subclassed. The delegate field
		/// above keeps the managed callback reachable for as long as its native pointer is
		/// installed.
		/// </summary>
		IntPtr windowProc;
		/// <summary>
		/// True only when the hotkey was registered, so Dispose unregisters it only in that case.
		/// </summary>
		bool functionKeyF1;

		// Designer fields -------------------------------------------

		System.ComponentModel.IContainer components;
		System.Windows.Forms.MenuItem mainGraphingMenuItem;
		System.Windows.Forms.MenuItem mainCopyMenuItem;
		System.Windows.Forms.MenuItem menuItem1;
		System.Windows.Forms.MenuItem menuItem2;
		System.Windows.Forms.MenuItem closeMenuItem;
		System.Windows.Forms.MenuItem menuItem3;
		System.Windows.Forms.MenuItem saveAsMenuItem;
		System.Windows.Forms.MenuItem clearMenuItem;
		System.Windows.Forms.MenuItem flushMenuItem;
		System.Windows.Forms.MainMenu mainMenu;
		/// <summary>
		/// Lists groups followed by zones; each caption carries a leading space that GetCaption
		/// strips again.
		/// </summary>
		System.Windows.Forms.ComboBox groupComboBox;
		System.Windows.Forms.MenuItem mainMenuItem;
		System.Windows.Forms.MenuItem mainBasicSettingsMenuItem;

		// State fields ----------------------------------------------

		bool started;
		/// <summary>
		/// Default or BasicSettings, switched from the menu and passed to the group measurement
		/// calls; MeasureZone does not use it.
		/// </summary>
		MonoComm.Vag.MeasurementMode measurementMode;
		int index;
		byte zoneCode;
		/// <summary>
		/// Zero sends a group through the generic MeasureZones path; any higher value uses the
		/// Digifant header path.
		/// </summary>
		byte groupCode;
		/// <summary>
		/// Null means headers were not fetched yet or were dropped after MeasurementsUnavailable;
		/// OnIdle then reopens the group before measuring.
		/// </summary>
		MonoComm.Vag.Digifant.MeasurementHeader[] measurementHeaders;
		/// <summary>
		/// While true the graph is on the form, the indicators are detached and the measure paths
		/// skip updating them.
		/// </summary>
		bool graphing;
		ZoneGraph zoneGraph;
		ZoneIndicator[] zoneIndicators;
		/// <summary>
		/// Whether the last measurement succeeded; read when leaving graph view to decide whether
		/// stored data can refill the indicators.
		/// </summary>
		bool zonesAvailable;
		/// <summary>
		/// Raw byte per zone, indexed by zone code minus one.
		/// </summary>
		byte[] zones;
		/// <summary>
		/// Last 16-bit reading of the single selected zone.
		/// </summary>
		ushort zoneValue;
		/// <summary>
		/// One sample per graph zone, parallel to zoneGraph.Zones; int.MinValue marks a missing
		/// value.
		/// </summary>
		int[] graphZones;

		// ---------------------------------------------------------------------

		public MeasurementsForm(Measurements measurements, Scanner scanner,
			System.Xml.XmlNode xmlNode)
		{
			// Any failure disposes the partly built form, which releases whatever was already set
			// up (subscription, subclassing, hotkey), and then rethrows.
			try
			{
				// Required designer function
				this.InitializeComponent();

				this.scanner = scanner;
				this.xmlNode = xmlNode;

				// Fill Group List
				if ((measurements & Measurements.Groups) != 0)
				{
					// The lookup may return null, which the next check handles by adding no
					// groups.
					this.groupXmlNodeList = Configuration.FindXmlNodes(xmlNode,
						"Groups/Group");

					if (this.groupXmlNodeList != null)
					{
						for (int i = 0; i < this.groupXmlNodeList.Count; i++)
						{
							XmlNode groupXmlNode = this.groupXmlNodeList[i];

							// Get group caption
							string caption = Configuration.FindXmlNodeAttribute(
								groupXmlNode, "Caption");
							// Without a Caption attribute the code is used instead, so Code 7
							// appears as " Group 7" in the combo.
							if (caption == null)
								caption = "Group " + Configuration.GetXmlNodeAttribute(
									groupXmlNode, "Code");

							// The leading space is removed again in GetCaption.
							this.groupComboBox.Items.Add(" " + caption);
						}
					}
				}

				// Taken before zones are appended, so this count is the boundary between group and
				// zone entries.
				this.groupCount = this.groupComboBox.Items.Count;

				// Fill Zone List
				if ((measurements & Measurements.Zones) != 0)
				{
					this.zoneXmlNodeList = Configuration.FindXmlNodes(xmlNode,
						"Zones/Zone");

					if (this.zoneXmlNodeList != null)
					{
						for (int i = 0; i < this.zoneXmlNodeList.Count; i++)
						{
							XmlNode zoneXmlNode = this.zoneXmlNodeList[i];

							// Get zone caption
							string caption = Configuration.FindXmlNodeAttribute(
								zoneXmlNode, "Caption");
							if (caption == null)
								caption = "Zone " + Configuration.GetXmlNodeAttribute(
									zoneXmlNode, "Code");

							// Zones go into the same combo after the groups, keeping the index
							// mapping described at groupCount.
							this.groupComboBox.Items.Add(" " + caption);
						}
					}
				}

				// At least one entry is needed because Execute selects index 0 unconditionally.
				if (this.groupComboBox.Items.Count == 0)
					throw new Exception("No groups or zones are specified in the configuration");

				this.zoneTypesXmlNode = Configuration.FindXmlNode(
					this.scanner.MainForm.XmlNode, "Vag/ZoneTypes");

				// Init graph
				this.zoneGraph = new ZoneGraph();
				this.zoneGraph.Capacity = this.scanner.MainForm.GraphCapacity;
				this.zoneGraph.BlackBackground = this.scanner.MainForm.GraphBlackBackground;
				this.zoneGraph.CursorType = this.scanner.MainForm.GraphCursorType;
				this.zoneGraph.TimeWeight = -3;

				// Subscribe to settings change events
				this.scanner.MainForm.SettingsChanged +=
					new System.EventHandler(this.OnSettingsChanged);

				// Redirect window procedure to this object for hotkeys
				this.windowProcDelegate = new Win32.WindowProcDelegate(this.WindowProc);
				// Replaces the window procedure of this form's handle with WindowProc; the return
				// value is the old procedure, and zero is treated as failure.
				this.windowProc = (IntPtr)Win32.SetWindowLong(this.Handle, Win32.GWL_WNDPROC,
					(int)Marshal.GetFunctionPointerForDelegate(this.windowProcDelegate));
				if (this.windowProc == IntPtr.Zero)
					throw new Exception("Could not subclass");

				// The hotkey is only registered when the main form configures a nonzero key.
				if (this.scanner.MainForm.FunctionKeyF1 != 0)
				{
					// Modifier 8 is MOD_WIN
					this.functionKeyF1 = Win32.RegisterHotKey(Handle, MeasurementsForm.mainGraphingFunctionId,
						8, this.scanner.MainForm.FunctionKeyF1) != 0;

					if (!this.functionKeyF1)
						throw new Exception("Could not register F1 key");
				}

				// Stays false until Execute enables the timer, so Dispose restarts the scanner's
				// idle process only after Execute ran.
				this.started = false;
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.flushMenuItem = new System.Windows.Forms.MenuItem();
			this.mainMenuItem = new System.Windows.Forms.MenuItem();
			this.mainGraphingMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.mainCopyMenuItem = new System.Windows.Forms.MenuItem();
			this.clearMenuItem = new System.Windows.Forms.MenuItem();
			this.saveAsMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.mainBasicSettingsMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.closeMenuItem = new System.Windows.Forms.MenuItem();
			this.groupComboBox = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			//
			// mainMenu
			//
			this.mainMenu.MenuItems.Add(this.flushMenuItem);
			this.mainMenu.MenuItems.Add(this.mainMenuItem);
			//
			// flushMenuItem
			//
			this.flushMenuItem.Text = "Flush";
			this.flushMenuItem.Click += new System.EventHandler(this.flushMenuItem_Click);
			//
			// mainMenuItem
			//
			this.mainMenuItem.MenuItems.Add(this.mainGraphingMenuItem);
			this.mainMenuItem.MenuItems.Add(this.menuItem3);
			this.mainMenuItem.MenuItems.Add(this.mainCopyMenuItem);
			this.mainMenuItem.MenuItems.Add(this.clearMenuItem);
			this.mainMenuItem.MenuItems.Add(this.saveAsMenuItem);
			this.mainMenuItem.MenuItems.Add(this.menuItem1);
			this.mainMenuItem.MenuItems.Add(this.mainBasicSettingsMenuItem);
			this.mainMenuItem.MenuItems.Add(this.menuItem2);
			this.mainMenuItem.MenuItems.Add(this.closeMenuItem);
			this.mainMenuItem.Text = "Menu";
			this.mainMenuItem.Popup += new System.EventHandler(this.mainMenuItem_Popup);
			//
			// mainGraphingMenuItem
			//
			this.mainGraphingMenuItem.Text = "Graphing     F1";
			this.mainGraphingMenuItem.Click += new System.EventHandler(this.mainGraphingMenuItem_Click);
			//
			// menuItem3
			//
			this.menuItem3.Text = "-";
			//
			// mainCopyMenuItem
			//
			this.mainCopyMenuItem.Text = "Copy";
			this.mainCopyMenuItem.Click += new System.EventHandler(this.mainCopyMenuItem_Click);
			//
			// clearMenuItem
			//
			this.clearMenuItem.Text = "Clear";
			this.clearMenuItem.Click += new System.EventHandler(this.clearMenuItem_Click);
			//
			// saveAsMenuItem
			//
			this.saveAsMenuItem.Text = "Save As...";
			this.saveAsMenuItem.Click += new System.EventHandler(this.saveAsMenuItem_Click);
			//
			// menuItem1
			//
			this.menuItem1.Text = "-";
			//
			// mainBasicSettingsMenuItem
			//
			this.mainBasicSettingsMenuItem.Text = "Basic Settings...";
			this.mainBasicSettingsMenuItem.Click += new System.EventHandler(this.mainBasicSettingsMenuItem_Click);
			//
			// menuItem2
			//
			this.menuItem2.Text = "-";
			//
			// closeMenuItem
			//
			this.closeMenuItem.Text = "Close";
			this.closeMenuItem.Click += new System.EventHandler(this.closeMenuItem_Click);
			//
			// groupComboBox
			//
			this.groupComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)
				(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupComboBox.Location = new System.Drawing.Point(6, 7);
			this.groupComboBox.Name = "groupComboBox";
			this.groupComboBox.Size = new System.Drawing.Size(228, 22);
			this.groupComboBox.TabIndex = 0;
			//
			// MeasurementsForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.groupComboBox);
			this.Menu = mainMenu;
			this.Name = "MeasurementsForm";
			this.Text = " Measurements";
			this.ResumeLayout(false);
		}
		#endregion

		// Measurements members --------------------------------------------------

		#region Public methods
		public void Execute()
		{
			// Set up measurements
			this.graphing = false;
			// Execute starts in indicator view, where clearing the graph is not offered.
			this.clearMenuItem.Enabled = false;
			// Reset to -1 so SelectZones starts from no selection.
			this.index = -1;
			this.measurementHeaders = null;
			this.zonesAvailable = false;
			this.zones = null;
			this.graphZones = null;

			// Select first group or zone
			SelectZones(0);
			// SelectZones has already set index to 0, so if this ever led into the selection
			// handler, its index comparison would skip a second selection.
			this.groupComboBox.SelectedIndex = 0;

			// Stop main idle watchdog process
			this.scanner.StopIdle();

			// Execute measurements
			try
			{
				// Enabling the timer starts the OnIdle polling; started lets Dispose stop the
				// timer and restart the scanner's idle process.
				this.idleTimer.Enabled = true;
				this.started = true;
			}
			catch
			{
				// Rethrow on start busy watchdog
				this.scanner.StartIdle();
				// If starting fails, the scanner's idle process is restarted before the exception
				// propagates.
				throw;
			}
		}
		#endregion

		#region Protected methods
		/// <summary>
		/// Builds indicators and graph zones for combo entry index, takes a first measurement and,
		/// unless graphing, swaps them onto the form. When switching, UnselectZones must run first.
		/// Digifant groups get their indicator types later from ECU headers, while code-0 groups
		/// and single zones get the fixed types 0xff and 0xfe here.
		/// </summary>
		protected void SelectZones(int index)
		{
			this.index = index;

			if (index < this.groupCount)
			{
				// Select group
				XmlNode groupXmlNode = this.groupXmlNodeList[index];
				// int.Parse throws on a missing or non-numeric Code, which the caller reports.
				groupCode = (byte)int.Parse(
					Configuration.GetXmlNodeAttribute(groupXmlNode, "Code"));

				ArrayList zoneIndicatorsArrayList = new ArrayList();

				// Create a zone control for each Zone element
				XmlNode zonesXmlNode = Configuration.FindXmlNode(groupXmlNode, "Zones");
				// A group without a Zones child yields an empty indicator array.
				if (zonesXmlNode != null)
				{
					// Every child node is tried, and CreateZoneIndicator returning null just skips
					// that node.
					XmlNodeList zonesXmlNodeList = zonesXmlNode.ChildNodes;

					// Types for these indicators are set later in OpenDigifantZones from the
					// headers.
					if (groupCode > 0)
					{
						// Normal group
						for (int i = 0; i < zonesXmlNodeList.Count; i++)
						{
							XmlNode zoneXmlNode = zonesXmlNodeList[i];

							// Create type indicator
							ZoneIndicator zoneIndicator = CreateZoneIndicator(zoneXmlNode);
							if (zoneIndicator != null)
							{
								zoneIndicatorsArrayList.Add(zoneIndicator);
							}
						}
					}
					else
					{
						// Unknown group -- Don't care
						for (int i = 0; i < zonesXmlNodeList.Count; i++)
						{
							XmlNode zoneXmlNode = zonesXmlNodeList[i];

							// Create type indicator
							ZoneIndicator zoneIndicator = CreateZoneIndicator(zoneXmlNode);
							if (zoneIndicator != null)
							{
								// Code-0 groups get the fixed type 0xff without the zone types
								// node.
								SetZoneIndicatorType(zoneIndicator, 0xff, null);
								zoneIndicatorsArrayList.Add(zoneIndicator);
							}
						}
					}
				}

				this.zoneIndicators = (ZoneIndicator[])zoneIndicatorsArrayList.ToArray(
					typeof(ZoneIndicator));
			}
			else
			{
				// Select zone
				XmlNode zoneXmlNode = this.zoneXmlNodeList[index - this.groupCount];
				// Zone entries keep their code in zoneCode for MeasureZone.
				this.zoneCode = (byte)int.Parse(
					Configuration.GetXmlNodeAttribute(zoneXmlNode, "Code"));

				// Create Zone indicator
				ZoneIndicator zoneIndicator = CreateZoneIndicator(zoneXmlNode);
				if (zoneIndicator != null)
				{
					// A single zone gets the fixed type 0xfe.
					SetZoneIndicatorType(zoneIndicator, 0xfe, null);
					this.zoneIndicators = new ZoneIndicator[] {zoneIndicator};
				}
				else
				{
					// An empty array keeps the later loops and Length checks valid.
					this.zoneIndicators = new ZoneIndicator[0];
				}
			}

			// Calculate total graph zones
			ArrayList zoneArrayList = new ArrayList();

			// Only numeric indicators get graph zones, so graph index and indicator index differ;
			// indicators [numeric, other, numeric] give graph zones 0 and 1.
			for (int i = 0; i < this.zoneIndicators.Length; i++)
			{
				ZoneNumericIndicator zoneNumericIndicator =
					this.zoneIndicators[i] as ZoneNumericIndicator;
				if (zoneNumericIndicator != null)
				{
					// Create zone for graphing
					ZoneNumeric zone = CreateGraphZone(zoneNumericIndicator);

					// Add zone to array list
					zoneArrayList.Add(zone);
				}
			}

			this.zoneGraph.Zones = (ZoneNumeric[])zoneArrayList.ToArray(typeof(ZoneNumeric));

			// Create graph zone value array
			this.graphZones = new int[zoneArrayList.Count];

			// Enable deselection option if in group mode
			this.mainBasicSettingsMenuItem.Enabled = index < this.groupCount;

			// Get and set Zone types and values
			if (index < this.groupCount)
			{
				// Digifant groups need headers first; if they are unavailable, headers stay null
				// and OnIdle retries on later ticks.
				if (this.groupCode > 0)
				{
					OpenDigifantZones();
					if (this.measurementHeaders != null)
						MeasureDigifantZones();
				}
				else
				{
					// Code-0 groups read the generic measurement block.
					MeasureZones();
				}
			}
			else
			{
				// Zone entries read one 16-bit value.
				MeasureZone();
			}

			// Add group zones to form
			if (!this.graphing)
			{
				// In graph view the graph stays on the form and the new indicators are attached
				// when graphing is switched off.
				this.SuspendLayout();

				// Remove all existing zones from form except group combobox
				for (int i = this.Controls.Count - 1; i >= 0; i--)
				{
					// Walking backwards keeps RemoveAt from shifting controls not yet visited.
					if (this.Controls[i] != this.groupComboBox)
						this.Controls.RemoveAt(i);
				}

				// Add all zone indicators
				for (int i = 0; i < this.zoneIndicators.Length; i++)
				{
					this.Controls.Add(this.zoneIndicators[i]);
				}

				this.ResumeLayout();
			}
		}

		/// <summary>
		/// The parameter is the incoming selection while this.index is still the outgoing one. The
		/// graph and the stored data are cleared, and for an outgoing Digifant group
		/// CloseDigifantZones runs only when the incoming entry is also a group with a code above
		/// zero; the headers are dropped in both cases.
		/// </summary>
		protected void UnselectZones(int index)
		{
			// Clear graph
			this.zoneGraph.ClearValues();
			this.zonesAvailable = false;

			// this.index still names the outgoing selection here.
			if (this.index < this.groupCount)
			{
				// Unselect group
				this.zones = null;
				if (this.groupCode > 0)
				{
					// Here index is the incoming selection, read from the group list to get its
					// code.
					if (index < this.groupCount)
					{
						XmlNode groupXmlNode = this.groupXmlNodeList[index];
						byte groupCode = (byte)int.Parse(
							Configuration.GetXmlNodeAttribute(groupXmlNode, "Code"));

						if (groupCode > 0)
							CloseDigifantZones();
					}

					measurementHeaders = null;
				}
			}

			// Remove zones from control
			this.graphZones = null;
			this.zoneIndicators = null;

			// Marks that nothing is selected until SelectZones runs.
			this.index = -1;
		}

		/// <summary>
		/// Fetches headers for groupCode in the current mode, sets indicator and graph zone types
		/// from them and sizes the zone buffer. On MeasurementsUnavailable the headers stay null
		/// and the types are left as they were; any other status throws MonoComm.Exception.
		/// </summary>
		protected void OpenDigifantZones()
		{
			MonoComm.Status status = MonoComm.Vag.Digifant.GetMeasurementHeaders(
				this.measurementMode, this.groupCode, out this.measurementHeaders);
			if (status != MonoComm.Status.Success)
			{
				if (status == MonoComm.Status.MeasurementsUnavailable)
				{
					// Measurements are temporarily unavailable
					this.measurementHeaders = null;
					return;
				}
				else
				{
					// Otherwise rethrow
					throw new MonoComm.Exception(status);
				}
			}

			// Set zone types
			int zoneNumericIndex = 0;
			for (int i = 0; i < this.zoneIndicators.Length; i++)
			{
				// Set zone indicator type
				ZoneIndicator zoneIndicator = this.zoneIndicators[i];
				// Codes are one-based into the headers, so Code 3 uses headers[2]; codes outside
				// the range keep their current type.
				if (zoneIndicator.Code > 0 && zoneIndicator.Code <=
					this.measurementHeaders.Length)
				{
					// Request zone
					MonoComm.Vag.Digifant.MeasurementHeader measurementHeader =
						this.measurementHeaders[zoneIndicator.Code - 1];

					SetZoneIndicatorType(zoneIndicator, measurementHeader.Type,
						this.zoneTypesXmlNode);
				}

				// Set graph zone type
				ZoneNumericIndicator zoneNumericIndicator = zoneIndicator as
					ZoneNumericIndicator;
				// zoneNumericIndex advances only for numeric indicators, matching the order in
				// which SelectZones built zoneGraph.Zones.
				if (zoneNumericIndicator != null)
				{
					ZoneNumeric zone = this.zoneGraph.Zones[zoneNumericIndex];

					// Set graph zone type
					SetGraphZoneType(zone, zoneNumericIndicator);

					zoneNumericIndex++;
				}
			}

			// Create zone value array
			this.zones = new byte[this.measurementHeaders.Length];
		}

		/// <summary>
		/// Sends the VAG idle command; MeasurementsUnavailable is ignored and any other failure
		/// throws.
		/// </summary>
		protected void CloseDigifantZones()
		{
			MonoComm.Status status = MonoComm.Vag.Idle();
			if (status != MonoComm.Status.Success)
			{
				if (status == MonoComm.Status.MeasurementsUnavailable)
				{
					// Measurements are temporarily unavailable
					return;
				}
				else
				{
					// Otherwise rethrow
					throw new MonoComm.Exception(status);
				}
			}
		}

		/// <summary>
		/// Reads one raw byte per header into zones, decodes them into indicator values and appends
		/// one graph sample. Requires measurementHeaders and zones from a successful
		/// OpenDigifantZones.
		/// </summary>
		protected void MeasureDigifantZones()
		{
			MonoComm.Status status = MonoComm.Vag.Digifant.GetMeasurements(
				this.measurementMode, this.groupCode, this.zones);
			if (status != MonoComm.Status.Success)
			{
				if (status == MonoComm.Status.MeasurementsUnavailable)
				{
					// Measurements are temporarily unavailable
					this.zonesAvailable = false;
					// Indicators are blanked only when they are on the form.
					if (!this.graphing)
					{
						for (int i = 0; i < this.zoneIndicators.Length; i++)
						{
							ZoneIndicator zoneIndicator = this.zoneIndicators[i];
							zoneIndicator.Value = Value.Null;
						}
					}
					int tickCount = (int)Win32.GetTickCount();
					// Fills every graph slot with int.MinValue so the graph records a gap at this
					// time.
					for (int j = this.zoneGraph.Zones.Length, k = 0; k < j;
						this.graphZones[k++] = int.MinValue);
					zoneGraph.AddValues(tickCount, this.graphZones);
					// Dropping the headers makes OnIdle reopen the group on the next tick.
					this.measurementHeaders = null;
					return;
				}
				else
				{
					throw new MonoComm.Exception(status);
				}
			}

			this.zonesAvailable = true;
			if (!this.graphing)
			{
				for (int i = 0; i < this.zoneIndicators.Length; i++)
				{
					ZoneIndicator zoneIndicator = this.zoneIndicators[i];
					if (zoneIndicator.Code > 0 && zoneIndicator.Code <=
						this.measurementHeaders.Length)
					{
						int code = zoneIndicator.Code - 1;
						// GetZoneValue decodes the raw byte with the header of the same code.
						Value value = Configuration.GetZoneValue(ref
							this.measurementHeaders[code], this.zones[code]);
						zoneIndicator.Value = value;
					}
					else
					{
						zoneIndicator.Value = Value.Null;
					}
				}
			}

			int timestamp = (int)Win32.GetTickCount();
			for (int i = this.zoneGraph.Zones.Length, j = 0; j < i; j++)
			{
				ZoneNumeric zone = this.zoneGraph.Zones[j];
				if (zone.Code > 0 && zone.Code <= this.measurementHeaders.Length)
				{
					int code = zone.Code - 1;

					Value value = Configuration.GetZoneValue(ref this.measurementHeaders[code],
						this.zones[code]);
					// Only integer results can be plotted; any other decoded type is recorded as a
					// gap.
					if (value.Type == ValueType.Integer)
						this.graphZones[j] = value.Int;
					else
						this.graphZones[j] = int.MinValue;
				}
				else
				{
					this.graphZones[j] = int.MinValue;
				}
			}
			this.zoneGraph.AddValues(timestamp, this.graphZones);
		}

		/// <summary>
		/// Reads the generic measurement block into zones and shows each byte directly. zones is
		/// passed by ref, so the callee may supply a new array, and the range checks below use its
		/// current length.
		/// </summary>
		protected void MeasureZones()
		{
			MonoComm.Status status = MonoComm.Vag.GetMeasurements(
				this.measurementMode, ref this.zones);
			if (status != MonoComm.Status.Success)
			{
				if (status == MonoComm.Status.MeasurementsUnavailable)
				{
					// Measurements are temporarily unavailable
					this.zonesAvailable = false;
					if (!this.graphing)
					{
						for (int i = 0; i < this.zoneIndicators.Length; i++)
						{
							ZoneIndicator zoneIndicator = this.zoneIndicators[i];
							zoneIndicator.Value = Value.Null;
						}
					}
					int tickCount = (int)Win32.GetTickCount();
					for (int j = this.zoneGraph.Zones.Length, k = 0; k < j;
						this.graphZones[k++] = int.MinValue);
					zoneGraph.AddValues(tickCount, this.graphZones);
					return;
				}
				else
				{
					throw new MonoComm.Exception(status);
				}
			}

			this.zonesAvailable = true;
			if (!this.graphing)
			{
				for (int i = 0; i < this.zoneIndicators.Length; i++)
				{
					ZoneIndicator zoneIndicator = this.zoneIndicators[i];
					// Codes are one-based, so Code 1 shows zones[0].
					if (zoneIndicator.Code > 0 && zoneIndicator.Code <= this.zones.Length)
						zoneIndicator.ByteValue = this.zones[zoneIndicator.Code - 1];
					else
						zoneIndicator.Value = Value.Null;
				}
			}

			int timestamp = (int)Win32.GetTickCount();
			for (int i = this.zoneGraph.Zones.Length, j = 0; j < i; j++)
			{
				ZoneNumeric zone = this.zoneGraph.Zones[j];
				if (zone.Code > 0 && zone.Code <= this.zones.Length)
				{
					// Signed zones reinterpret the byte, so 0xF0 plots as -16 and otherwise as
					// 240.
					if (zone.Signed)
						this.graphZones[j] = (sbyte)zones[zone.Code - 1];
					else
						this.graphZones[j] = zones[zone.Code - 1];
				}
				else
				{
					this.graphZones[j] = int.MinValue;
				}
			}
			this.zoneGraph.AddValues(timestamp, this.graphZones);
		}

		/// <summary>
		/// Reads one 16-bit value for zoneCode into zoneValue, shows it and appends it to the
		/// graph.
		/// </summary>
		protected void MeasureZone()
		{
			MonoComm.Status status = MonoComm.Vag.GetMeasurement(
				this.zoneCode, out this.zoneValue);
			if (status != MonoComm.Status.Success)
			{
				if (status == MonoComm.Status.MeasurementsUnavailable)
				{
					// Measurements are temporarily unavailable
					this.zonesAvailable = false;
					// The indicator array may be empty when CreateZoneIndicator returned null.
					if (!this.graphing && this.zoneIndicators.Length > 0)
						this.zoneIndicators[0].Value = Value.Null;
					int tickCount = (int)Win32.GetTickCount();
					// graphZones is empty when no numeric zone exists, so only a present slot is
					// marked as a gap.
					if (this.zoneGraph.Zones.Length > 0)
						this.graphZones[0] = int.MinValue;
					zoneGraph.AddValues(tickCount, this.graphZones);
					return;
				}
				else
				{
					throw new MonoComm.Exception(status);
				}
			}

			this.zonesAvailable = true;
			if (!this.graphing && this.zoneIndicators.Length > 0)
				this.zoneIndicators[0].ShortValue = this.zoneValue;
			int timestamp = (int)Win32.GetTickCount();
			if (this.zoneGraph.Zones.Length > 0)
			{
				// Signed zones reinterpret the 16 bits, so 0xFFFE plots as -2 and otherwise as
				// 65534.
				if (this.zoneGraph.Zones[0].Signed)
					this.graphZones[0] = (short)this.zoneValue;
				else
					this.graphZones[0] = this.zoneValue;
			}
			this.zoneGraph.AddValues(timestamp, this.graphZones);
		}
		#endregion

		// Form members --------------------------------------------------

		#region Overrides
		protected override void OnIdle()
		{
			// Runs the measure path for the current selection; any exception disposes the form and
			// is reported through the main form.
			try
			{
				// Get measurements
				if (this.index < this.groupCount)
				{
					if (groupCode > 0)
					{
						// Headers are null after an unavailable or failed open; the group is
						// reopened and measured only if headers came back.
						if (this.measurementHeaders == null)
						{
							OpenDigifantZones();
							if (this.measurementHeaders != null)
								MeasureDigifantZones();
						}
						else
						{
							MeasureDigifantZones();
						}
					}
					else
					{
						MeasureZones();
					}
				}
				else
				{
					MeasureZone();
				}

				// Call base event
				base.OnIdle();
			}
			catch (Exception e)
			{
				Dispose();
				this.scanner.MainForm.HandleException("Could not keep measurements", e);
			}
		}

		protected override void OnResize(EventArgs e)
		{
			// zoneIndicators is null before the first selection and after an unselect, so layout
			// is skipped then.
			if (this.zoneIndicators != null)
			{
				this.SuspendLayout();

				System.Drawing.Rectangle clientRectangle = ClientRectangle;
				int left = this.groupComboBox.Left;
				int top = this.groupComboBox.Top;

				// The graph fills the area below the combo with the combo's left and top offsets
				// as margins.
				if (this.graphing)
				{
					// Size graph
					this.zoneGraph.Bounds = new System.Drawing.Rectangle(left,
						this.groupComboBox.Bottom + top, clientRectangle.Width - 2 * left,
						clientRectangle.Bottom - this.groupComboBox.Bottom - 2 * top);
				}
				else
				{
					// Size zones
					if (zoneIndicators.Length > 0)
					{
						// Starts with 4 columns when the client area is not wider than tall and 3
						// otherwise, then rebalances; 5 indicators with 4 columns give 2 rows, and
						// the recomputed column count is (5 + 1) / 2 = 3.
						int columns = (clientRectangle.Width <= clientRectangle.Height ?
							4 : 3);
						int rows = (zoneIndicators.Length + columns - 1) / columns;
						columns = (zoneIndicators.Length + rows - 1) / rows;

						// Integer division splits the space below the combo into equal cells, so
						// leftover pixels stay unused.
						Size zoneSize = new Size((clientRectangle.Width - 2 * left) /
							columns, (clientRectangle.Bottom - this.groupComboBox.Bottom -
							2 * top) / rows);

						Rectangle bounds = new Rectangle(left, this.groupComboBox.Bottom +
							top, zoneSize.Width, zoneSize.Height);

						for (int i = 0; i < this.zoneIndicators.Length; i++)
						{
							ZoneIndicator zoneIndicator = this.zoneIndicators[i];
							zoneIndicator.Bounds = bounds;
							// After the last column the next cell wraps to the left edge of the
							// following row.
							if (i % columns == columns - 1)
							{
								bounds.X = left;
								bounds.Y += bounds.Height;
							}
							else
							{
								bounds.X += bounds.Width;
							}
						}
					}
				}

				this.ResumeLayout();
			}

			base.OnResize(e);
		}

		/// <summary>
		/// Tears down the constructor and Execute setup. Each step is wrapped so one failing step
		/// does not stop the rest, and flags are cleared so a repeated Dispose from the event
		/// handlers skips steps already done.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.functionKeyF1)
				{
					try
					{
						Win32.UnregisterHotKey(this.Handle, MeasurementsForm.mainGraphingFunctionId);
					}
					catch {}
					this.functionKeyF1 = false;
				}

				if (this.windowProc != IntPtr.Zero)
				{
					// Restore window procedure
					try
					{
						// Restores the saved window procedure so messages no longer reach
						// WindowProc.
						Win32.SetWindowLong(this.Handle, Win32.GWL_WNDPROC,
							(int)this.windowProc);
					}
					catch {}

					this.windowProc = IntPtr.Zero;
				}

				// Only after Execute ran were the timer enabled and the scanner's idle process
				// stopped.
				if (this.started)
				{
					try
					{
						this.idleTimer.Enabled = false;
					}
					catch {}

					try
					{
						this.scanner.StartIdle();
					}
					catch {}

					this.started = false;
				}

				if (this.scanner != null)
				{
					try
					{
						// A new delegate removes the subscription because delegates compare equal
						// by target and method.
						this.scanner.MainForm.SettingsChanged -=
							new EventHandler(OnSettingsChanged);
					}
					catch {}
				}

				if (this.zoneGraph != null)
					this.zoneGraph.Dispose();

				if (this.components != null)
					this.components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		// ---------------------------------------------------------------------

		#region Window handling
		IntPtr WindowProc(IntPtr handle, uint message, UIntPtr wparam, IntPtr
			lparam)
		{
			// The combo reports to its parent through WM_COMMAND with its own handle in lparam and
			// the notification code in the high word of wparam.
			if (message == Win32.WM_COMMAND && lparam == this.groupComboBox.Handle)
			{
				ushort notifyCode = (ushort)(wparam.ToUInt32() >> 16);
				switch (notifyCode)
				{
					case Win32.CBN_SELENDOK:
						groupComboBox_SelectionChangeCommitted(this.groupComboBox,
							null);
						break;
				}
			}
			else if (message == Win32.WM_HOTKEY)
			{
				// For WM_HOTKEY, wparam carries the id given to RegisterHotKey.
				int id = (int)wparam.ToUInt32();

				switch (id)
				{
					case MeasurementsForm.mainGraphingFunctionId:
						mainGraphingMenuItem_Click(this.mainGraphingMenuItem, null);
						break;
				}
			}
			// Every message, including the handled ones, is forwarded to the saved procedure so
			// default handling still runs.
			return Win32.CallWindowProc(this.windowProc,
				handle, message, wparam, lparam);
		}
		#endregion

		#region Group/zone events
		/// <summary>
		/// Switches the measurement to the committed combo entry while a "Selecting" status message
		/// is shown; failures dispose the form.
		/// </summary>
		private void groupComboBox_SelectionChangeCommitted(object sender, EventArgs e)
		{
			try
			{
				int index = this.groupComboBox.SelectedIndex;

				// Picking the entry already measured does nothing.
				if (index != this.index)
				{
					int statusMessageId = this.scanner.MainForm.PushStatusMessage(
						"Selecting");
					try
					{
						// Update repaints the main form so the status message shows before the
						// blocking device calls.
						this.scanner.MainForm.Update();
						// Unselect runs first and gets the new index, since it needs both the
						// outgoing and incoming selections.
						UnselectZones(index);
						SelectZones(index);
					}
					finally
					{
						// The status message is popped even when the selection throws.
						this.scanner.MainForm.PopStatusMessage(statusMessageId);
					}
				}
			}
			catch (Exception ex)
			{
				Dispose();
				this.scanner.MainForm.HandleException("Could not select measurement group",
					ex);
			}
		}
		#endregion

		#region Main menu events
		private void mainMenuItem_Popup(object sender, System.EventArgs e)
		{
			// Check marks are refreshed from the current state each time the menu opens.
			this.mainBasicSettingsMenuItem.Checked =
				this.measurementMode == MonoComm.Vag.MeasurementMode.BasicSettings;
			this.mainGraphingMenuItem.Checked = this.graphing;
		}

		/// <summary>
		/// Toggles between graph and indicator views; every measure path feeds the graph in both
		/// views, so the graph already holds history. Leaving graph view refills the indicators
		/// from stored data, because they were not updated while graphing.
		/// </summary>
		private void mainGraphingMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (graphing)
				{
					this.graphing = false;
					this.clearMenuItem.Enabled = false;

					// Set zone indicator values
					if (this.zonesAvailable)
					{
						// These branches repeat the indicator updates of the three measure paths
						// using the last stored data.
						if (index < this.groupCount)
						{
							if (this.groupCode > 0)
							{
								for (int i = 0; i < this.zoneIndicators.Length; i++)
								{
									ZoneIndicator zoneIndicator = this.zoneIndicators[i];
									if (zoneIndicator.Code > 0 && zoneIndicator.Code <=
										this.measurementHeaders.Length)
									{
										int code = zoneIndicator.Code - 1;
										Value value = Configuration.GetZoneValue(ref
											this.measurementHeaders[code], this.zones[code]);
										zoneIndicator.Value = value;
									}
									else
									{
										zoneIndicator.Value = Value.Null;
									}
								}
							}
							else
							{
								for (int i = 0; i < this.zoneIndicators.Length; i++)
								{
									ZoneIndicator zoneIndicator = this.zoneIndicators[i];
									if (zoneIndicator.Code > 0 && zoneIndicator.Code <= this.zones.Length)
										zoneIndicator.ByteValue = this.zones[zoneIndicator.Code - 1];
									else
										zoneIndicator.Value = Value.Null;
								}
							}
						}
						else
						{
							// Single zone mode shows the last stored 16-bit value if an indicator
							// exists.
							if (this.zoneIndicators.Length > 0)
								this.zoneIndicators[0].ShortValue = this.zoneValue;
						}
					}
					else
					{
						// Set zone indicator values to non-available
						for (int i = 0; i < this.zoneIndicators.Length; i++)
						{
							// Without a successful last measurement every indicator is blanked.
							this.zoneIndicators[i].Value = Value.Null;
						}
					}

					// Reconnect zone indicator controls to form
					this.SuspendLayout();

					// Remove all existing zones from form except group combobox
					for (int i = this.Controls.Count - 1; i >= 0; i--)
					{
						if (this.Controls[i] != this.groupComboBox)
							this.Controls.RemoveAt(i);
					}

					// Add all zone indicators
					for (int i = 0; i < this.zoneIndicators.Length; i++)
					{
						this.Controls.Add(this.zoneIndicators[i]);
					}

					this.ResumeLayout();
				}
				else
				{
					// Clearing the graph is only offered while it is shown.
					this.graphing = true;
					this.clearMenuItem.Enabled = true;

					// Disconnect zone indicator controls from form

					this.SuspendLayout();

					// Remove all existing zones from form except group combobox
					for (int i = this.Controls.Count - 1; i >= 0; i--)
					{
						if (this.Controls[i] != this.groupComboBox)
							this.Controls.RemoveAt(i);
					}

					// Add graph control
					this.Controls.Add(this.zoneGraph);

					this.ResumeLayout();
				}
			}
			catch (Exception ex)
			{
				Dispose();
				this.scanner.MainForm.HandleException("Could not switch measurements views", ex);
			}
		}

		/// <summary>
		/// Copies the current view as text to the clipboard; failures are reported without closing
		/// the form.
		/// </summary>
		private void mainCopyMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				System.Text.StringBuilder stringBuilder =
					new System.Text.StringBuilder();
				// Disposing the writer leaves the StringBuilder readable for the clipboard call.
				using (System.IO.StringWriter stringWriter =
					new System.IO.StringWriter(stringBuilder))
				{
					Write(stringWriter);
				}
				System.Windows.Forms.Clipboard.SetDataObject(stringBuilder.ToString());
			}
			catch (Exception ex)
			{
				this.scanner.MainForm.HandleException("Could not export measurements", ex);
			}
		}

		private void saveAsMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				SaveFileDialog saveDialog = new SaveFileDialog();
				// The graph file type is offered only in graph view; Write picks the format from
				// the chosen extension.
				if (this.graphing)
					saveDialog.Filter = "MonoScan Graph Files|*.msg|" +
						"Text Files|*.txt|All Files|*.*";
				else
					saveDialog.Filter = "Text Files|*.txt|" +
						"All Files|*.*";
				// FilterIndex is one-based, so the first filter is preselected.
				saveDialog.FilterIndex = 1;
				DialogResult dialogResult = scanner.MainForm.ShowDialogFile(saveDialog,
					ShowDialogOptions.Throw);

				if (dialogResult == DialogResult.Cancel)
					return;

				// The extension includes its dot, for example ".txt", and Write rejects anything
				// other than .msg or .txt.
				string fileType = System.IO.Path.GetExtension(saveDialog.FileName);

				// Save to file
				if (System.IO.File.Exists(saveDialog.FileName))
				{
					// Overwrite existing file
					string temporaryFileName = saveDialog.FileName + ".tmp";
					System.IO.FileStream fileStream = new System.IO.FileStream(
						temporaryFileName, System.IO.FileMode.Create,
						System.IO.FileAccess.Write, System.IO.FileShare.Read, 4096);
					try
					{
						using (fileStream)
						{
							Write(fileType, fileStream);
						}

						System.IO.File.Delete(saveDialog.FileName);
						System.IO.File.Move(temporaryFileName, saveDialog.FileName);
					}
					catch
					{
						// A failed write removes the temporary file before the error is reported.
						System.IO.File.Delete(temporaryFileName);
						throw;
					}
				}
				else
				{
					// Create new file
					System.IO.FileStream fileStream = new System.IO.FileStream(
						saveDialog.FileName, System.IO.FileMode.CreateNew,
						System.IO.FileAccess.Write, System.IO.FileShare.Read, 4096);
					try
					{
						using (fileStream)
						{
							Write(fileType, fileStream);
						}
					}
					catch
					{
						System.IO.File.Delete(saveDialog.FileName);
						throw;
					}
				}
			}
			catch (Exception ex)
			{
				this.scanner.MainForm.HandleException("Could not save measurements", ex);
			}
		}

		/// <summary>
		/// Empties the graph history; failures dispose the form.
		/// </summary>
		private void clearMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				this.zoneGraph.ClearValues();
			}
			catch (Exception ex)
			{
				Dispose();
				this.scanner.MainForm.HandleException("Could not clear graph", ex);
			}
		}

		/// <summary>
		/// Checked mirrors the current mode as set on menu popup. Switching to BasicSettings needs
		/// confirmation, and the mode is only stored here, to be passed by later measurement calls.
		/// </summary>
		private void mainBasicSettingsMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (!this.mainBasicSettingsMenuItem.Checked)
				{
					DialogResult dialogResult =
						scanner.MainForm.ShowDialogBox("Basic Settings mode will be activated for the selected group",
						MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
						ShowDialogOptions.Throw);

					if (dialogResult == DialogResult.Cancel)
						return;

					this.measurementMode = MonoComm.Vag.MeasurementMode.BasicSettings;
				}
				else
				{
					this.measurementMode = MonoComm.Vag.MeasurementMode.Default;
				}
			}
			catch (Exception ex)
			{
				Dispose();
				this.scanner.MainForm.HandleException(
					"Could not switch measurement mode", ex);
			}
		}

		private void closeMenuItem_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Saves the current view under a generated name in the flush folder, then clears the graph
		/// so the next flush holds only newer samples, and beeps on success.
		/// </summary>
		private void flushMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Create folder if neccessary
				string folder = scanner.MainForm.FlushFolder;
				if (!System.IO.Directory.Exists(folder))
					System.IO.Directory.CreateDirectory(folder);

				// Create file name
				string fileName = MonoScan.Application.GenerateFileName();
				// The extension depends on the view and selects the matching writer in Write.
				string fileType = this.graphing ? ".msg" : ".txt";
				string path = System.IO.Path.Combine(folder, System.IO.Path.ChangeExtension(
					fileName, fileType));

				// CreateNew fails if the generated name already exists, which is reported instead
				// of overwriting.
				System.IO.FileStream flushFileStream = new System.IO.FileStream(path,
					System.IO.FileMode.CreateNew, System.IO.FileAccess.Write,
					System.IO.FileShare.Read, 4096);

				try
				{
					using (flushFileStream)
					{
						Write(fileType, flushFileStream);
					}
				}
				catch
				{
					// A failed write deletes the partial file.
					System.IO.File.Delete(path);
					throw;
				}

				if (this.graphing)
					this.zoneGraph.ClearValues();

				// Make sound
				Win32.MessageBeep(Win32.MB_ICONINFORMATION);
			}
			catch (Exception ex)
			{
				this.scanner.MainForm.HandleException("Could not flush measurements", ex);
			}
		}
		#endregion

		#region Other event methods
		/// <summary>
		/// Reapplies the main form's graph settings whenever they change; failures dispose the
		/// form.
		/// </summary>
		private void OnSettingsChanged(System.Object sender,
			EventArgs eventArgs)
		{
			try
			{
				this.zoneGraph.BlackBackground =
					this.scanner.MainForm.GraphBlackBackground;
				this.zoneGraph.CursorType =
					this.scanner.MainForm.GraphCursorType;
				this.zoneGraph.Capacity =
					this.scanner.MainForm.GraphCapacity;
			}
			catch (Exception ex)
			{
				Dispose();
				this.scanner.MainForm.HandleException("Could not apply new settings",
					ex);
			}
		}
		#endregion

		// ---------------------------------------------------------------------

		#region Output Methods
		void Write(string fileType, System.IO.FileStream fileStream)
		{
			// The comparison ignores case, so ".MSG" is accepted too; any other extension throws.
			if (string.Compare(fileType, ".msg", true) == 0)
			{
				using (System.IO.BinaryWriter fileBinaryWriter =
					new System.IO.BinaryWriter(fileStream))
				{
					Write(fileBinaryWriter);
				}
			}
			else if (string.Compare(fileType, ".txt", true) == 0)
			{
				using (System.IO.StreamWriter fileStreamWriter =
					new System.IO.StreamWriter(fileStream))
				{
					Write(fileStreamWriter);
				}
			}
			else
			{
				throw new Exception(string.Format(
					"Unsupported file type '{0}'", fileType));
			}
		}

		/// <summary>
		/// Writes the caption line indented by five spaces, then either the graph's text form or
		/// one indented line per indicator using the indicator's ToString.
		/// </summary>
		void Write(System.IO.TextWriter textWriter)
		{
			textWriter.Write("\r\n     {0}\r\n", GetCaption());

			if (this.graphing)
			{
				// Write graph
				textWriter.Write("\r\n");
				this.zoneGraph.Write(textWriter);
			}
			else
			{
				// Write zone indicators
				for (int i = 0; i < this.zoneIndicators.Length; i++)
				{
					textWriter.Write("\r\n     ");
					textWriter.Write(this.zoneIndicators[i]);
				}
			}
			textWriter.Write("\r\n");
		}

		/// <summary>
		/// Writes the graph's binary data, then the caption as a length-prefixed string.
		/// </summary>
		void Write(System.IO.BinaryWriter binaryWriter)
		{
			// Write labels
			this.zoneGraph.Write(binaryWriter);
			binaryWriter.Write(GetCaption());
		}
		#endregion

		// Helper methods ---------------------------------------------------

		#region Miscellaneous
		string GetCaption()
		{
			// Builds "kind 'caption'" from the combo text without its leading space, so " Group 7"
			// in default mode gives "Group 'Group 7'", in BasicSettings mode "Basic Settings
			// 'Group 7'", and a zone entry gives "Zone '...'".
			return string.Format("{0} '{1}'", this.index < this.groupCount ?
				(this.measurementMode == MonoComm.Vag.MeasurementMode.Default ? "Group" : "Basic Settings") :
				"Zone", this.groupComboBox.Text.Remove(0, 1));
		}
		#endregion
	}
}

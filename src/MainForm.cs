/*
 * Hosts the application's main MDI window: it opens the communication library session, loads
 * options from MonoScan.cfg and the system and control unit database from MonoScan.xml, and fills
 * the Connect submenu from that database. Choosing a system runs one of the connect paths (KW1281
 * baud-rate probing, KW2000 slow or fast start, or ISO start). On success a scanner is created and
 * run, and the link is recorded in connected, connectionProtocol and a status-bar entry. A stack
 * of status texts and a set of saved dialog fields tie errors to the UI through HandleException:
 * outside a dialog errors appear in a message box, while inside one they are stored, the dialog is
 * ended and the ShowDialog* call that opened it rethrows them. Options, window bounds and logger
 * state are written back to MonoScan.cfg on disposal or on a system suspend.
 */
using System;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using MonoScan.Scanners;
using MonoScan.Scanners.Vag;
using MonoScan.Scanners.Iso;
using MonoScan.Scanners.Velleman;
using MonoScan.Scanners.Velleman.Pcsu1000;
using MonoScan.Scanners.Vag.MonoMotronic121;

namespace MonoScan
{
    /// <summary>
    /// MainForm
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Exact string that VerifyConfigurationVersion compares with the SchemaVersion (or
        /// Version) attribute of MonoScan.xml. Any other value stops startup with an upgrade
        /// message, including "010" or a missing attribute, which counts as "1".
        /// </summary>
        public const string currentConfigurationVersion = "10";

        /// <summary>
        /// Kept in a field for the life of the form because MonoComm.Construct is handed this
        /// delegate; holding it here keeps it reachable for as long as the library may call
        /// MonoCommMessageHandler with log text.
        /// </summary>
        private MonoComm.MessageHandlerDelegate monoCommMessageHandlerDelegate;
        /// <summary>
        /// Set only after MonoComm.Construct succeeds. Dispose calls MonoComm.Destruct only while
        /// this is true and clears it afterwards, so the library session is torn down once.
        /// </summary>
        private bool constructed = false;
        /// <summary>
        /// True from a WM_WINDOWPOSCHANGING that paused drawing of the child windows until the
        /// matching WM_WINDOWPOSCHANGED resumes it.
        /// </summary>
        private bool redrawDisabled = false;
        /// <summary>
        /// The four logo bitmaps are loaded and given a transparent background in
        /// InitializeMdiClient, drawn by mdiClient_Paint and disposed in DisposeMdiClient.
        /// </summary>
        private Bitmap volkswagenBitmap;
        private Bitmap audiBitmap;
        private Bitmap seatBitmap;
        private Bitmap skodaBitmap;
        /// <summary>
        /// The MDI client that exists because IsMdiContainer is set. InitializeMdiClient finds it
        /// by scanning Controls. It is painted with the logos and paused while the form is resized.
        /// </summary>
        private MdiClient mdiClient;
        private System.ComponentModel.IContainer components;
        private MenuStrip mainMenu;
        private ToolStripMenuItem scannerMenuItem;
        private ToolStripMenuItem scannerConnectMenuItem;
        private ToolStripMenuItem scannerDisconnectMenuItem;
        private ToolStripMenuItem scannerExploreMenuItem;
        private ToolStripSeparator menuItem1;
        private ToolStripMenuItem scannerScopeConnectMenuItem;
        private ToolStripMenuItem scannerScopeDisconnectMenuItem;
        private ToolStripSeparator menuItem6;
        private ToolStripMenuItem scannerLoggingMenuItem;
        private ToolStripMenuItem controlUnitMenuItem;
        private ToolStripMenuItem scopeMenuItem;
        private ToolStripMenuItem toolsMenuItem;
        private ToolStripMenuItem toolsOpenFileMenuItem;
        private ToolStripSeparator menuItem3;
        private ToolStripMenuItem toolsOptionsMenuItem;
        private ToolStripMenuItem windowMenuItem;
        private ToolStripMenuItem windowTileVerticallyMenuItem;
        private ToolStripMenuItem windowTileHorizontallyMenuItem;
        private ToolStripMenuItem windowCascadeMenuItem;
        private ToolStripSeparator menuItem4;
        private ToolStripMenuItem windowNextMenuItem;
        private ToolStripMenuItem windowPreviousMenuItem;
        private ToolStripMenuItem windowSelectMenuItem;
        private ToolStripSeparator menuItem2;
        private ToolStripMenuItem windowCloseAllMenuItem;
        private ToolStripMenuItem helpMenuItem;
        private ToolStripMenuItem helpUsbKlManualMenuItem;
        private ToolStripMenuItem helpRs232KlManualMenuItem;
        private ToolStripMenuItem helpMonoScanManualMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem helpAboutMenuItem;
        private Splitter logSplitter;
        private Logger logger;
        private StatusBar statusBar;
        private StatusBarPanel mainStatusBarPanel;
        private StatusBarPanel protocolStatusBarPanel;
        private StatusBarPanel connectionStatusBarPanel;
        private StatusBarPanel scopeConnectionStatusBarPanel;
        /// <summary>
        /// Stack of status texts, shown joined by " - " in mainStatusBarPanel. An entry's index is
        /// the id returned by PushStatusMessage, and popping an id drops that entry and every entry
        /// pushed after it.
        /// </summary>
        private ArrayList statusMessageArrayList;
        /// <summary>
        /// Protocol chosen in the options. For VagAuto it is only a request; the protocol actually
        /// in use after connecting is kept in connectionProtocol.
        /// </summary>
        private Protocol protocol;
        /// <summary>
        /// KW1281 baud rates, tried in array order when a system has no BaudRate attribute of its
        /// own; read from MonoScan.cfg or set to defaults in ReadConfiguration.
        /// </summary>
        private uint[] baudRates;
        private uint workshopCode = 0;
        /// <summary>
        /// Global start mode for KW2000 and ISO links. SlowFast and FastSlow try the second mode
        /// only when the first answers BaudRateOperationOutOfRange; Slow and Fast try a single
        /// mode.
        /// </summary>
        private StartCommType startCommType;
        /// <summary>
        /// Serial port number. The connect paths turn it into a device name, e.g. 3 becomes
        /// \\.\COM3.
        /// </summary>
        private int port;
        private bool graphBlackBackground;
        private ZoneGraphCursorType graphCursorType;
        private int graphCapacity;
        /// <summary>
        /// NoThrow while no ShowDialog* call is active; otherwise the options of the innermost open
        /// dialog. HandleException uses it to choose between a message box and passing the
        /// exception to that dialog.
        /// </summary>
        private ShowDialogOptions showDialogOptions;
        /// <summary>
        /// The modal form currently shown through ShowDialogForm or ShowDialogBox. It is null for a
        /// file dialog, which HandleException finds by dialogTitle instead.
        /// </summary>
        private Form dialogForm;
        private string dialogTitle;
        /// <summary>
        /// Exception captured by HandleException while a dialog is open. The ShowDialog* method
        /// that opened the dialog clears it and rethrows it once the dialog has returned.
        /// </summary>
        private Exception dialogException;
        /// <summary>
        /// Bounds of the form while in the Normal state, so the saved window size is the restored
        /// size even when the form closes maximized.
        /// </summary>
        private Rectangle normalRectangle;
        /// <summary>
        /// Set only after a connect path has created and run its scanner; Disconnect and Dispose
        /// reset it. While it is true, scanner, connectionProtocol and connectedStatusMessageId
        /// describe the live link.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Protocol of the live link (Vag1281, Vag2000 or Iso2000). Disconnect and Dispose use it
        /// to pick the library call that ends the session.
        /// </summary>
        private Protocol connectionProtocol;
        private Scanners.Scanner scanner;
        /// <summary>
        /// Id of the status entry pushed after connecting. Popping it in Disconnect also removes
        /// the "Disconnecting" text and any later entries, and SetDescriptions overwrites this
        /// entry in place.
        /// </summary>
        private int connectedStatusMessageId;
        /// <summary>
        /// Non-null while an ExploreForm is open. Connect and Explore do nothing until its Finished
        /// event clears this.
        /// </summary>
        private ExploreForm exploreForm;
        private Scanners.Scanner scopeScanner;
        private bool scopeConnected;
        /// <summary>
        /// The loaded MonoScan.xml document and its MonoScan root. Both are set only after the
        /// whole database has loaded. The connect paths look up systems, control units and
        /// configurations under xmlNode.
        /// </summary>
        private XmlDocument xmlDocument;
        private XmlNode xmlNode;


        /// <summary>
        /// Initializes a new instance of the <see cref="MainForm"/> class.
        /// </summary>
        public MainForm() {
            // Order matters here. The controls must exist before InitializeMdiClient can find the
            // MDI client. MonoComm.Construct must succeed before ReadConfiguration, which reads
            // and changes the library's settings and message level.
            this.InitializeComponent();

            this.InitializeMdiClient();

            this.logger.MainForm = this;

            this.statusMessageArrayList = new ArrayList();
            this.mainStatusBarPanel.Text = "";
            this.protocolStatusBarPanel.Text = "";
            this.connectionStatusBarPanel.Text = "";
            this.scopeConnectionStatusBarPanel.Text = "";

            // A zero-width client area as tall as the menu plus the status bar is converted to a
            // window size, so the form cannot shrink below its menu and status bar.
            Size nonClientSize = new Size(0, this.mainMenu.Height + this.statusBar.Height);
            this.MinimumSize = this.SizeFromClientSize(nonClientSize);

            // The form does all its painting in WM_PAINT and does not handle the separate
            // background-erase message.
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);

            // No dialog is open yet, so errors reported through HandleException appear in a
            // message box.
            this.showDialogOptions = ShowDialogOptions.NoThrow;

            this.monoCommMessageHandlerDelegate = new MonoComm.MessageHandlerDelegate(this.MonoCommMessageHandler);
            // The context pointer is zero, and log text from the library arrives through
            // MonoCommMessageHandler. A failing status stops construction with a
            // MonoComm.Exception before constructed is set.
            MonoComm.Status monoCommStatus = MonoComm.Construct(IntPtr.Zero, this.monoCommMessageHandlerDelegate);
            if (monoCommStatus != MonoComm.Status.Ok) {
                throw new MonoComm.Exception(monoCommStatus);
            }
            this.constructed = true;

            // Reads MonoScan.cfg and MonoScan.xml. A database that cannot be loaded makes this
            // throw, which ends construction.
            this.ReadConfiguration();

            // Builds and disposes one instance of each dialog and child form, so an exception from
            // any of those constructors surfaces here during startup.
            this.PrepareForms();
        }

        /// <summary>
        /// Designer-style layout of the menus, splitter, logger and status bar. The Connect item
        /// gets no Click handler of its own; AddSystems fills its drop-down with items that carry
        /// the handler. The Control Unit and Scope menus start hidden and are exposed through the
        /// ControlUnitMenuItem and ScopeMenuItem properties.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.mainMenu = new MenuStrip();
            this.scannerMenuItem = new ToolStripMenuItem();
            this.scannerConnectMenuItem = new ToolStripMenuItem();
            this.scannerDisconnectMenuItem = new ToolStripMenuItem();
            this.scannerExploreMenuItem = new ToolStripMenuItem();
            this.menuItem1 = new ToolStripSeparator();
            this.scannerScopeConnectMenuItem = new ToolStripMenuItem();
            this.scannerScopeDisconnectMenuItem = new ToolStripMenuItem();
            this.menuItem6 = new ToolStripSeparator();
            this.scannerLoggingMenuItem = new ToolStripMenuItem();
            this.controlUnitMenuItem = new ToolStripMenuItem();
            this.scopeMenuItem = new ToolStripMenuItem();
            this.toolsMenuItem = new ToolStripMenuItem();
            this.toolsOpenFileMenuItem = new ToolStripMenuItem();
            this.menuItem3 = new ToolStripSeparator();
            this.toolsOptionsMenuItem = new ToolStripMenuItem();
            this.windowMenuItem = new ToolStripMenuItem();
            this.windowTileVerticallyMenuItem = new ToolStripMenuItem();
            this.windowTileHorizontallyMenuItem = new ToolStripMenuItem();
            this.windowCascadeMenuItem = new ToolStripMenuItem();
            this.menuItem4 = new ToolStripSeparator();
            this.windowNextMenuItem = new ToolStripMenuItem();
            this.windowPreviousMenuItem = new ToolStripMenuItem();
            this.windowSelectMenuItem = new ToolStripMenuItem();
            this.menuItem2 = new ToolStripSeparator();
            this.windowCloseAllMenuItem = new ToolStripMenuItem();
            this.helpMenuItem = new ToolStripMenuItem();
            this.helpMonoScanManualMenuItem = new ToolStripMenuItem();
            this.helpUsbKlManualMenuItem = new ToolStripMenuItem();
            this.helpRs232KlManualMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.helpAboutMenuItem = new ToolStripMenuItem();
            this.logSplitter = new Splitter();
            this.logger = new Logger();
            this.statusBar = new StatusBar();
            this.mainStatusBarPanel = new StatusBarPanel();
            this.protocolStatusBarPanel = new StatusBarPanel();
            this.connectionStatusBarPanel = new StatusBarPanel();
            this.scopeConnectionStatusBarPanel = new StatusBarPanel();
            this.mainMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mainStatusBarPanel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.protocolStatusBarPanel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.connectionStatusBarPanel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.scopeConnectionStatusBarPanel)).BeginInit();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.Items.AddRange(new ToolStripItem[] {
            this.scannerMenuItem,
            this.controlUnitMenuItem,
            this.scopeMenuItem,
            this.toolsMenuItem,
            this.windowMenuItem,
            this.helpMenuItem});
            this.mainMenu.Location = new System.Drawing.Point(0, 0);
            this.mainMenu.Name = "mainMenu";
            this.mainMenu.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
            this.mainMenu.Size = new System.Drawing.Size(792, 24);
            this.mainMenu.TabIndex = 6;
            // 
            // scannerMenuItem
            // 
            this.scannerMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.scannerConnectMenuItem,
            this.scannerDisconnectMenuItem,
            this.scannerExploreMenuItem,
            this.menuItem1,
            this.scannerScopeConnectMenuItem,
            this.scannerScopeDisconnectMenuItem,
            this.menuItem6,
            this.scannerLoggingMenuItem});
            this.scannerMenuItem.MergeIndex = 0;
            this.scannerMenuItem.Name = "scannerMenuItem";
            this.scannerMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.scannerMenuItem.Size = new System.Drawing.Size(69, 20);
            this.scannerMenuItem.Text = "Connection";
            this.scannerMenuItem.DropDownClosed += new System.EventHandler(this.scannerMenuItem_DropDownClosed);
            this.scannerMenuItem.DropDownOpening += new System.EventHandler(this.scannerMenuItem_DropDownOpening);
            // 
            // scannerConnectMenuItem
            // 
            this.scannerConnectMenuItem.Image = global::MonoScan.Properties.Resources.Connect;
            this.scannerConnectMenuItem.Name = "scannerConnectMenuItem";
            this.scannerConnectMenuItem.Size = new System.Drawing.Size(172, 22);
            this.scannerConnectMenuItem.Text = "Connect";
            // 
            // scannerDisconnectMenuItem
            // 
            this.scannerDisconnectMenuItem.Image = global::MonoScan.Properties.Resources.Disconnect;
            this.scannerDisconnectMenuItem.Name = "scannerDisconnectMenuItem";
            this.scannerDisconnectMenuItem.ShortcutKeys = Keys.F6;
            this.scannerDisconnectMenuItem.Size = new System.Drawing.Size(172, 22);
            this.scannerDisconnectMenuItem.Text = "Disconnect        ";
            this.scannerDisconnectMenuItem.Click += new System.EventHandler(this.scannerDisconnectMenuItem_Click);
            // 
            // scannerExploreMenuItem
            // 
            this.scannerExploreMenuItem.Image = global::MonoScan.Properties.Resources.Explore;
            this.scannerExploreMenuItem.Name = "scannerExploreMenuItem";
            this.scannerExploreMenuItem.Size = new System.Drawing.Size(172, 22);
            this.scannerExploreMenuItem.Text = "Explore...";
            this.scannerExploreMenuItem.Click += new System.EventHandler(this.scannerExploreMenuItem_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Name = "menuItem1";
            this.menuItem1.Size = new System.Drawing.Size(169, 6);
            // 
            // scannerScopeConnectMenuItem
            // 
            this.scannerScopeConnectMenuItem.Image = global::MonoScan.Properties.Resources.Connect;
            this.scannerScopeConnectMenuItem.Name = "scannerScopeConnectMenuItem";
            this.scannerScopeConnectMenuItem.Size = new System.Drawing.Size(172, 22);
            this.scannerScopeConnectMenuItem.Text = "Connect Scope";
            this.scannerScopeConnectMenuItem.Click += new System.EventHandler(this.scannerConnectScopeMenuItem_Click);
            // 
            // scannerScopeDisconnectMenuItem
            // 
            this.scannerScopeDisconnectMenuItem.Image = global::MonoScan.Properties.Resources.Disconnect;
            this.scannerScopeDisconnectMenuItem.Name = "scannerScopeDisconnectMenuItem";
            this.scannerScopeDisconnectMenuItem.Size = new System.Drawing.Size(172, 22);
            this.scannerScopeDisconnectMenuItem.Text = "Disconnect";
            this.scannerScopeDisconnectMenuItem.Click += new System.EventHandler(this.scannerDisconnectScopeMenuItem_Click);
            // 
            // menuItem6
            // 
            this.menuItem6.Name = "menuItem6";
            this.menuItem6.Size = new System.Drawing.Size(169, 6);
            // 
            // scannerLoggingMenuItem
            // 
            this.scannerLoggingMenuItem.Image = global::MonoScan.Properties.Resources.Logging;
            this.scannerLoggingMenuItem.Name = "scannerLoggingMenuItem";
            this.scannerLoggingMenuItem.ShortcutKeys = Keys.Control | Keys.L;
            this.scannerLoggingMenuItem.Size = new System.Drawing.Size(172, 22);
            this.scannerLoggingMenuItem.Text = "Logging        ";
            this.scannerLoggingMenuItem.Click += new System.EventHandler(this.scannerLoggingMenuItem_Click);
            // 
            // controlUnitMenuItem
            // 
            this.controlUnitMenuItem.MergeIndex = 1;
            this.controlUnitMenuItem.Name = "controlUnitMenuItem";
            this.controlUnitMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.controlUnitMenuItem.Size = new System.Drawing.Size(72, 20);
            this.controlUnitMenuItem.Text = "Control Unit";
            this.controlUnitMenuItem.Visible = false;
            // 
            // scopeMenuItem
            // 
            this.scopeMenuItem.MergeIndex = 2;
            this.scopeMenuItem.Name = "scopeMenuItem";
            this.scopeMenuItem.Size = new System.Drawing.Size(48, 20);
            this.scopeMenuItem.Text = "Scope";
            this.scopeMenuItem.Visible = false;
            // 
            // toolsMenuItem
            // 
            this.toolsMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.toolsOpenFileMenuItem,
            this.menuItem3,
            this.toolsOptionsMenuItem});
            this.toolsMenuItem.MergeIndex = 3;
            this.toolsMenuItem.Name = "toolsMenuItem";
            this.toolsMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.toolsMenuItem.Size = new System.Drawing.Size(40, 20);
            this.toolsMenuItem.Text = "Tools";
            // 
            // toolsOpenFileMenuItem
            // 
            this.toolsOpenFileMenuItem.Image = global::MonoScan.Properties.Resources.Open;
            this.toolsOpenFileMenuItem.Name = "toolsOpenFileMenuItem";
            this.toolsOpenFileMenuItem.ShortcutKeys = Keys.Control | Keys.O;
            this.toolsOpenFileMenuItem.Size = new System.Drawing.Size(180, 22);
            this.toolsOpenFileMenuItem.Text = "Open File...   ";
            this.toolsOpenFileMenuItem.Click += new System.EventHandler(this.toolsOpenMenuItem_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Name = "menuItem3";
            this.menuItem3.Size = new System.Drawing.Size(177, 6);
            // 
            // toolsOptionsMenuItem
            // 
            this.toolsOptionsMenuItem.Image = global::MonoScan.Properties.Resources.Options;
            this.toolsOptionsMenuItem.Name = "toolsOptionsMenuItem";
            this.toolsOptionsMenuItem.Size = new System.Drawing.Size(180, 22);
            this.toolsOptionsMenuItem.Text = "Options...";
            this.toolsOptionsMenuItem.Click += new System.EventHandler(this.toolsOptionsMenuItem_Click);
            // 
            // windowMenuItem
            // 
            this.windowMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.windowTileVerticallyMenuItem,
            this.windowTileHorizontallyMenuItem,
            this.windowCascadeMenuItem,
            this.menuItem4,
            this.windowNextMenuItem,
            this.windowPreviousMenuItem,
            this.windowSelectMenuItem,
            this.menuItem2,
            this.windowCloseAllMenuItem});
            this.windowMenuItem.MergeIndex = 4;
            this.windowMenuItem.Name = "windowMenuItem";
            this.windowMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.windowMenuItem.Size = new System.Drawing.Size(53, 20);
            this.windowMenuItem.Text = "Window";
            this.windowMenuItem.DropDownClosed += new System.EventHandler(this.windowMenuItem_DropDownClosed);
            this.windowMenuItem.DropDownOpening += new System.EventHandler(this.windowMenuItem_DropDownOpening);
            // 
            // windowTileVerticallyMenuItem
            // 
            this.windowTileVerticallyMenuItem.Image = global::MonoScan.Properties.Resources.TileVert;
            this.windowTileVerticallyMenuItem.Name = "windowTileVerticallyMenuItem";
            this.windowTileVerticallyMenuItem.ShortcutKeys = Keys.Control | Keys.T;
            this.windowTileVerticallyMenuItem.Size = new System.Drawing.Size(183, 22);
            this.windowTileVerticallyMenuItem.Text = "Tile Vertically   ";
            this.windowTileVerticallyMenuItem.Click += new System.EventHandler(this.windowTileVerticallyMenuItem_Click);
            // 
            // windowTileHorizontallyMenuItem
            // 
            this.windowTileHorizontallyMenuItem.Image = global::MonoScan.Properties.Resources.TileHor;
            this.windowTileHorizontallyMenuItem.Name = "windowTileHorizontallyMenuItem";
            this.windowTileHorizontallyMenuItem.Size = new System.Drawing.Size(183, 22);
            this.windowTileHorizontallyMenuItem.Text = "Tile Horizontally";
            this.windowTileHorizontallyMenuItem.Click += new System.EventHandler(this.windowTileHorizontallyMenuItem_Click);
            // 
            // windowCascadeMenuItem
            // 
            this.windowCascadeMenuItem.Image = global::MonoScan.Properties.Resources.Cascade;
            this.windowCascadeMenuItem.Name = "windowCascadeMenuItem";
            this.windowCascadeMenuItem.Size = new System.Drawing.Size(183, 22);
            this.windowCascadeMenuItem.Text = "Cascade";
            this.windowCascadeMenuItem.Click += new System.EventHandler(this.windowCascadeMenuItem_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Name = "menuItem4";
            this.menuItem4.Size = new System.Drawing.Size(180, 6);
            // 
            // windowNextMenuItem
            // 
            this.windowNextMenuItem.Image = global::MonoScan.Properties.Resources.Next;
            this.windowNextMenuItem.Name = "windowNextMenuItem";
            this.windowNextMenuItem.ShortcutKeys = Keys.Control | Keys.F6;
            this.windowNextMenuItem.Size = new System.Drawing.Size(183, 22);
            this.windowNextMenuItem.Text = "Next   ";
            this.windowNextMenuItem.Click += new System.EventHandler(this.windowNextMenuItem_Click);
            // 
            // windowPreviousMenuItem
            // 
            this.windowPreviousMenuItem.Image = global::MonoScan.Properties.Resources.Previous;
            this.windowPreviousMenuItem.Name = "windowPreviousMenuItem";
            this.windowPreviousMenuItem.Size = new System.Drawing.Size(183, 22);
            this.windowPreviousMenuItem.Text = "Previous";
            this.windowPreviousMenuItem.Click += new System.EventHandler(this.windowPreviousMenuItem_Click);
            // 
            // windowSelectMenuItem
            // 
            this.windowSelectMenuItem.Image = global::MonoScan.Properties.Resources.Select;
            this.windowSelectMenuItem.Name = "windowSelectMenuItem";
            this.windowSelectMenuItem.Size = new System.Drawing.Size(183, 22);
            this.windowSelectMenuItem.Text = "Select";
            // 
            // menuItem2
            // 
            this.menuItem2.Name = "menuItem2";
            this.menuItem2.Size = new System.Drawing.Size(180, 6);
            // 
            // windowCloseAllMenuItem
            // 
            this.windowCloseAllMenuItem.Image = global::MonoScan.Properties.Resources.Close;
            this.windowCloseAllMenuItem.Name = "windowCloseAllMenuItem";
            this.windowCloseAllMenuItem.Size = new System.Drawing.Size(183, 22);
            this.windowCloseAllMenuItem.Text = "Close All";
            this.windowCloseAllMenuItem.Click += new System.EventHandler(this.windowCloseAllMenuItem_Click);
            // 
            // helpMenuItem
            // 
            this.helpMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.helpMonoScanManualMenuItem,
            this.helpUsbKlManualMenuItem,
            this.helpRs232KlManualMenuItem,
            this.toolStripSeparator1,
            this.helpAboutMenuItem});
            this.helpMenuItem.MergeIndex = 5;
            this.helpMenuItem.Name = "helpMenuItem";
            this.helpMenuItem.Padding = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.helpMenuItem.Size = new System.Drawing.Size(36, 20);
            this.helpMenuItem.Text = "Help";
            // 
            // helpMonoScanManualMenuItem
            // 
            this.helpMonoScanManualMenuItem.Image = global::MonoScan.Properties.Resources.Manual;
            this.helpMonoScanManualMenuItem.Name = "helpMonoScanManualMenuItem";
            this.helpMonoScanManualMenuItem.Size = new System.Drawing.Size(160, 22);
            this.helpMonoScanManualMenuItem.Text = "MonoScan Manual";
            this.helpMonoScanManualMenuItem.Click += new System.EventHandler(this.helpMonoScanManualMenuItem_Click);
            // 
            // helpUsbKlManualMenuItem
            // 
            this.helpUsbKlManualMenuItem.Image = global::MonoScan.Properties.Resources.Manual;
            this.helpUsbKlManualMenuItem.Name = "helpUsbKlManualMenuItem";
            this.helpUsbKlManualMenuItem.Size = new System.Drawing.Size(160, 22);
            this.helpUsbKlManualMenuItem.Text = "USB-KL Manual";
            this.helpUsbKlManualMenuItem.Click += new System.EventHandler(this.helpUsbKlManualMenuItem_Click);
            // 
            // helpRs232KlManualMenuItem
            // 
            this.helpRs232KlManualMenuItem.Image = global::MonoScan.Properties.Resources.Manual;
            this.helpRs232KlManualMenuItem.Name = "helpRs232KlManualMenuItem";
            this.helpRs232KlManualMenuItem.Size = new System.Drawing.Size(160, 22);
            this.helpRs232KlManualMenuItem.Text = "RS232-KL Manual";
            this.helpRs232KlManualMenuItem.Click += new System.EventHandler(this.helpRs232KlManualMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(157, 6);
            // 
            // helpAboutMenuItem
            // 
            this.helpAboutMenuItem.Name = "helpAboutMenuItem";
            this.helpAboutMenuItem.Size = new System.Drawing.Size(160, 22);
            this.helpAboutMenuItem.Text = "About...";
            this.helpAboutMenuItem.Click += new System.EventHandler(this.helpAboutMenuItem_Click);
            // 
            // logSplitter
            // 
            this.logSplitter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.logSplitter.Location = new System.Drawing.Point(0, 313);
            this.logSplitter.Name = "logSplitter";
            this.logSplitter.Size = new System.Drawing.Size(792, 3);
            this.logSplitter.TabIndex = 5;
            this.logSplitter.TabStop = false;
            // 
            // logger
            // 
            this.logger.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.logger.Location = new System.Drawing.Point(0, 316);
            this.logger.Name = "logger";
            this.logger.Size = new System.Drawing.Size(792, 128);
            this.logger.TabIndex = 0;
            this.logger.TabStop = false;
            // 
            // statusBar
            // 
            this.statusBar.Location = new System.Drawing.Point(0, 444);
            this.statusBar.Name = "statusBar";
            this.statusBar.Panels.AddRange(new StatusBarPanel[] {
            this.mainStatusBarPanel,
            this.protocolStatusBarPanel,
            this.connectionStatusBarPanel,
            this.scopeConnectionStatusBarPanel});
            this.statusBar.ShowPanels = true;
            this.statusBar.Size = new System.Drawing.Size(792, 22);
            this.statusBar.TabIndex = 0;
            // 
            // mainStatusBarPanel
            // 
            this.mainStatusBarPanel.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
            this.mainStatusBarPanel.MinWidth = 0;
            this.mainStatusBarPanel.Name = "mainStatusBarPanel";
            this.mainStatusBarPanel.Width = 605;
            // 
            // protocolStatusBarPanel
            // 
            this.protocolStatusBarPanel.Alignment = System.Windows.Forms.HorizontalAlignment.Center;
            this.protocolStatusBarPanel.MinWidth = 0;
            this.protocolStatusBarPanel.Name = "protocolStatusBarPanel";
            this.protocolStatusBarPanel.Width = 65;
            // 
            // connectionStatusBarPanel
            // 
            this.connectionStatusBarPanel.Alignment = System.Windows.Forms.HorizontalAlignment.Center;
            this.connectionStatusBarPanel.MinWidth = 0;
            this.connectionStatusBarPanel.Name = "connectionStatusBarPanel";
            this.connectionStatusBarPanel.Width = 50;
            // 
            // scopeConnectionStatusBarPanel
            // 
            this.scopeConnectionStatusBarPanel.Alignment = System.Windows.Forms.HorizontalAlignment.Center;
            this.scopeConnectionStatusBarPanel.MinWidth = 0;
            this.scopeConnectionStatusBarPanel.Name = "scopeConnectionStatusBarPanel";
            this.scopeConnectionStatusBarPanel.Width = 50;
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(792, 466);
            this.Controls.Add(this.logSplitter);
            this.Controls.Add(this.logger);
            this.Controls.Add(this.statusBar);
            this.Controls.Add(this.mainMenu);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.IsMdiContainer = true;
            this.MainMenuStrip = this.mainMenu;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = " MonoScan";
            this.mainMenu.ResumeLayout(false);
            this.mainMenu.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mainStatusBarPanel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.protocolStatusBarPanel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.connectionStatusBarPanel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.scopeConnectionStatusBarPanel)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Prepares the logos and the MDI client. The colour of each bitmap's top-left pixel is
        /// made transparent, so the logo's own background does not show against the grey client.
        /// The client is found by type among Controls and must exist, because painting and resizing
        /// depend on it.
        /// </summary>
        private void InitializeMdiClient() {
            this.volkswagenBitmap = global::MonoScan.Properties.Resources.Volkswagen;
            this.volkswagenBitmap.MakeTransparent(this.volkswagenBitmap.GetPixel(0, 0));
            this.audiBitmap = global::MonoScan.Properties.Resources.Audi;
            this.audiBitmap.MakeTransparent(this.audiBitmap.GetPixel(0, 0));
            this.seatBitmap = global::MonoScan.Properties.Resources.Seat;
            this.seatBitmap.MakeTransparent(this.seatBitmap.GetPixel(0, 0));
            this.skodaBitmap = global::MonoScan.Properties.Resources.Skoda;
            this.skodaBitmap.MakeTransparent(this.skodaBitmap.GetPixel(0, 0));

            this.mdiClient = null;
            foreach (Control control in this.Controls) {
                this.mdiClient = control as MdiClient;
                if (this.mdiClient != null) {
                    break;
                }
            }
            if (this.mdiClient == null) {
                throw new Exception("Could not find MDI client window");
            }
            this.mdiClient.BackColor = Color.Gray;
            this.mdiClient.Paint += new PaintEventHandler(this.mdiClient_Paint);

            // SetStyle(UserPaint | AllPaintingInWmPaint | OptimizedDoubleBuffer, true)
            MethodInfo methodInfo = typeof(MdiClient).GetMethod("SetStyle", BindingFlags.NonPublic | BindingFlags.Instance);
            // SetStyle is protected on Control, so it is reached through reflection. If the method
            // is not found, the client keeps its default styles.
            if (methodInfo != null) {
                methodInfo.Invoke(this.mdiClient, new object[] { ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true });
            }

            // CS_HREDRAW | CS_VREDRAW
            int style = (int)Win32.GetClassLongPtr(this.mdiClient.Handle, Win32.GCL_STYLE);
            // The horizontal and vertical redraw class styles make the whole client repaint on any
            // width or height change. The centred logo layout needs this, because every logo moves
            // when the width changes.
            style |= Win32.CS_HREDRAW | Win32.CS_VREDRAW;
            Win32.SetClassLongPtr(this.mdiClient.Handle, Win32.GCL_STYLE, (IntPtr)style);
        }

        /// <summary>
        /// Gets the control unit menu item.
        /// </summary>
        /// <value>The control unit menu item.</value>
        public ToolStripMenuItem ControlUnitMenuItem {
            get { return this.controlUnitMenuItem; }
        }

        /// <summary>
        /// Gets the scope menu item.
        /// </summary>
        /// <value>The scope menu item.</value>
        public ToolStripMenuItem ScopeMenuItem {
            get { return this.scopeMenuItem; }
        }

        /// <summary>
        /// Appends the log message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void AppendLogMessage(string message) {
            this.logger.AppendText(message);
        }

        /// <summary>
        /// Clears the log messages.
        /// </summary>
        public void ClearLogMessages() {
            this.logger.ClearText();
        }

        /// <summary>
        /// Pushes the status message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns></returns>
        public int PushStatusMessage(string message) {
            // The new text is added to the panel directly rather than rebuilding it. E.g. with "A"
            // shown, pushing "B" shows "A - B" and returns 1, the id that PopStatusMessage later
            // needs.
            this.statusMessageArrayList.Add(message);

            string text = this.mainStatusBarPanel.Text;
            if (text.Length != 0) {
                text += " - ";
            }
            text += message;
            this.mainStatusBarPanel.Text = text;

            return this.statusMessageArrayList.Count - 1;
        }

        /// <summary>
        /// Pops the status message.
        /// </summary>
        /// <param name="id">The id.</param>
        public void PopStatusMessage(int id) {
            // Ids outside the stack are rejected. Popping id 1 from ["A", "B", "C"] removes both
            // "B" and "C", so nested push and pop pairs must be popped in reverse order, or an
            // outer pop clears the inner entries.
            if (id < 0 || id >= this.statusMessageArrayList.Count) {
                throw new InvalidOperationException("Invalid status messages contol");
            }
            this.statusMessageArrayList.RemoveRange(id, this.statusMessageArrayList.Count - id);

            this.UpdateStatusBar();
        }

        /// <summary>
        /// Sets the descriptions.
        /// </summary>
        /// <param name="descriptions">The descriptions.</param>
        public void SetDescriptions(string[] descriptions) {
            // Replaces the text of the connected entry in place, keeping its id and the entries
            // pushed after it. This is valid only while connected, because
            // connectedStatusMessageId refers to no entry otherwise.
            if (!this.connected) {
                throw new InvalidOperationException("Not connected");
            }
            this.statusMessageArrayList[this.connectedStatusMessageId] = GetStatusMessage1281(descriptions);

            this.UpdateStatusBar();
        }

        /// <summary>
        /// Rebuilds the panel text from the whole stack; an empty stack leaves the panel blank.
        /// </summary>
        private void UpdateStatusBar() {
            string text = "";
            for (int i = 0; i < this.statusMessageArrayList.Count; i++) {
                if (i != 0) {
                    text += " - ";
                }
                text += (string)this.statusMessageArrayList[i];
            }
            this.mainStatusBarPanel.Text = text;
        }

        /// <summary>
        /// Gets the connection protocol.
        /// </summary>
        /// <value>The connection protocol.</value>
        public Protocol ConnectionProtocol {
            get {
                // Throws while disconnected rather than returning the protocol of an earlier link.
                if (!this.connected) {
                    throw new InvalidOperationException("Not connected");
                }
                return this.connectionProtocol;
            }
        }

        /// <summary>
        /// Gets the protocol.
        /// </summary>
        /// <value>The protocol.</value>
        public Protocol Protocol {
            get { return this.protocol; }
        }

        /// <summary>
        /// Gets the baud rates.
        /// </summary>
        /// <value>The baud rates.</value>
        public uint[] BaudRates {
            get { return this.baudRates; }
        }

        /// <summary>
        /// Gets the message level.
        /// </summary>
        /// <value>The message level.</value>
        public MonoComm.MessageLevel MessageLevel {
            // Read from the library on each access, so it reflects the level last set by
            // ReadConfiguration or the options dialog.
            get { return MonoComm.GetMessageLevel(); }
        }

        /// <summary>
        /// Gets the workshop code.
        /// </summary>
        /// <value>The workshop code.</value>
        public uint WorkshopCode {
            get { return this.workshopCode; }
        }

        /// <summary>
        /// Gets the type of the start comm.
        /// </summary>
        /// <value>The type of the start comm.</value>
        public StartCommType StartCommType {
            get { return this.startCommType; }
        }

        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port {
            get { return this.port; }
        }

        /// <summary>
        /// Gets a value indicating whether [graph black background].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [graph black background]; otherwise, <c>false</c>.
        /// </value>
        public bool GraphBlackBackground {
            get { return this.graphBlackBackground; }
        }

        /// <summary>
        /// Gets the type of the graph cursor.
        /// </summary>
        /// <value>The type of the graph cursor.</value>
        public ZoneGraphCursorType GraphCursorType {
            get { return this.graphCursorType; }
        }

        /// <summary>
        /// Gets the graph capacity.
        /// </summary>
        /// <value>The graph capacity.</value>
        public int GraphCapacity {
            get { return this.graphCapacity; }
        }

        /// <summary>
        /// Event for notification  that settings have been changed.
        /// </summary>
        public event EventHandler SettingsChanged;

        /// <summary>
        /// Gets the configuration XML node.
        /// </summary>
        /// <value>The configuration XML node.</value>
        public XmlNode XmlNode {
            get { return this.xmlNode; }
        }

        /// <summary>
        /// Shows the dialog form.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="form">The form.</param>
        /// <param name="options">The options.</param>
        /// <returns></returns>
        public DialogResult ShowDialogForm(IWin32Window owner, Form form, ShowDialogOptions options) {
            // The dialog fields are saved, replaced and restored in finally so that dialogs can
            // nest. An error raised inside this dialog reaches HandleException with this dialog's
            // options, and the outer dialog's fields are back in place once it closes.
            DialogResult result;

            // Save old values
            ShowDialogOptions oldShowDialogOptions = showDialogOptions;
            Form oldDialogForm = this.dialogForm;
            string oldDialogTitle = this.dialogTitle;

            // Setup new values
            this.showDialogOptions = options;
            this.dialogForm = form;
            this.dialogTitle = null;

            try {
                result = form.ShowDialog(owner);
            }
            finally {
                // Restore old values
                this.showDialogOptions = oldShowDialogOptions;
                this.dialogForm = oldDialogForm;
                this.dialogTitle = oldDialogTitle;
            }
            // A captured exception is cleared before it is rethrown, so the next dialog that
            // returns cannot raise it a second time.
            if (this.dialogException != null) {
                Exception ex = this.dialogException;
                this.dialogException = null;
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Shows the dialog box.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="text">The text.</param>
        /// <param name="buttons">The buttons.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="options">The options.</param>
        /// <returns></returns>
        public DialogResult ShowDialogBox(IWin32Window owner, string text, MessageFormButtons buttons, MessageFormIcon icon, ShowDialogOptions options) {
            // Uses the same save and restore scheme as ShowDialogForm around a MessageForm that
            // the using block disposes. HandleException calls this with NoThrow, so errors raised
            // while such a box is open are also shown as boxes.
            DialogResult result;

            using (MessageForm messageForm = new MessageForm("MonoScan", text, icon, buttons)) {

                // Save old values
                ShowDialogOptions oldShowDialogOptions = this.showDialogOptions;
                Form oldDialogForm = this.dialogForm;
                string oldDialogTitle = this.dialogTitle;

                // Setup new values
                this.showDialogOptions = options;
                this.dialogForm = messageForm;
                this.dialogTitle = null;

                try {
                    result = messageForm.ShowDialog(owner);
                }
                finally {
                    // Restore old values
                    this.showDialogOptions = oldShowDialogOptions;
                    this.dialogForm = oldDialogForm;
                    this.dialogTitle = oldDialogTitle;
                }
            }
            // The exception check runs after the using block, so the message form is already
            // disposed when the stored exception is rethrown.
            if (this.dialogException != null) {
                Exception ex = this.dialogException;
                this.dialogException = null;
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Shows the dialog file.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="fileDialog">The file dialog.</param>
        /// <param name="options">The options.</param>
        /// <returns></returns>
        public DialogResult ShowDialogFile(IWin32Window owner, FileDialog fileDialog, ShowDialogOptions options) {
            // A FileDialog is not a Form, so dialogForm is null and the dialog's title is kept
            // instead. HandleException uses that title to find and end the dialog window.
            DialogResult result;

            // Save old values
            ShowDialogOptions oldShowDialogOptions = showDialogOptions;
            Form oldDialogForm = this.dialogForm;
            string oldDialogTitle = this.dialogTitle;

            // Setup new values
            this.showDialogOptions = options;
            this.dialogForm = null;
            this.dialogTitle = fileDialog.Title;

            try {
                result = fileDialog.ShowDialog(owner);
            }
            finally {
                // Restore old values
                this.showDialogOptions = oldShowDialogOptions;
                this.dialogForm = oldDialogForm;
                this.dialogTitle = oldDialogTitle;
            }

            if (dialogException != null) {
                Exception ex = this.dialogException;
                this.dialogException = null;
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Handles the exception.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public void HandleException(string message, Exception exception) {
            // If not in dialog, communicate through dialog box
            if (this.showDialogOptions == ShowDialogOptions.NoThrow) {
                // Outside any dialog the error is shown in a message box. Library errors are
                // recognised by type so that their status can decide whether the link is closed
                // first.
                MonoComm.Exception monoCommException = exception as MonoComm.Exception;
                if (monoCommException != null) {
                    string text = null;
                    // Any of these statuses while connected closes the link before the box is
                    // shown, and the text gains "Connection has been closed". E.g. a message M
                    // with EcuSessionLost while connected gives M, a blank line, the library
                    // message, a blank line and that note. Without a link, or for other statuses,
                    // only the message and the library text appear.
                    if ((monoCommException.Status == MonoComm.Status.EcuSessionLost
                            || monoCommException.Status == MonoComm.Status.InvalidConfiguration
                            || monoCommException.Status == MonoComm.Status.InvalidBlockChecksum
                            || monoCommException.Status == MonoComm.Status.InvalidBlockCounter
                            || monoCommException.Status == MonoComm.Status.BaudRateOperationOutOfRange
                            || monoCommException.Status == MonoComm.Status.InvalidChecksum
                            || monoCommException.Status == MonoComm.Status.UseKwp2000InitComm
                            || monoCommException.Status == MonoComm.Status.InvalidBlockEnd
                            || monoCommException.Status == MonoComm.Status.InvalidBlockHeader
                            || monoCommException.Status == MonoComm.Status.InvalidBlockLength)
                        && this.connected)
                    {
                        this.Disconnect();

                        if (message != null) {
                            text += message;
                            text += "\n\n";
                        }

                        text += monoCommException.Message;
                        text += "\n\nConnection has been closed";
                    }
                    else {
                        if (message != null) {
                            text += message;
                            text += "\n\n";
                        }

                        text += monoCommException.Message;
                    }

                    this.ShowDialogBox(this, text, MessageFormButtons.Ok, MessageFormIcon.Hand, ShowDialogOptions.NoThrow);
                }

                else {
                    // A system suspend closes an open link, logs that in the logger and saves the
                    // configuration, all without a message box. A failure while saving is ignored.
                    if (exception is PowerSuspendException) {
                        if (this.connected) {
                            this.Disconnect();
                            this.AppendLogMessage("\r\n\r\nConnection has been closed due to the system suspension\r\n");
                        }
                        try {
                            this.WriteConfiguration();
                        }
                        catch {
                        }
                    }
                    else {
                        // For any other exception, the box shows the optional caller text and the
                        // exception's message, separated by a blank line.
                        string text = null;
                        if (message != null) {
                            text += message;
                            text += "\n\n";
                        }
                        text += exception.Message;
                        this.ShowDialogBox(this, text, MessageFormButtons.Ok, MessageFormIcon.Hand, ShowDialogOptions.NoThrow);
                    }
                }
            }

            // If in dialog, pass the exception to the outer dialog box
            else {
                // Inside a dialog, the exception is stored and the dialog is ended, so control
                // returns to the ShowDialog* method that opened it, which rethrows. A file dialog
                // is ended by finding its window by title; a form dialog is ended by setting its
                // DialogResult.
                this.dialogException = exception;
                if (this.dialogForm == null) {
                    Win32.EndDialog(Win32.FindWindow(null, this.dialogTitle), IntPtr.Zero);
                    // Under Mono the file dialog is a form of its own, which the native calls
                    // above do not reach; it is ended like the other dialogs.
                    foreach (Form form in System.Windows.Forms.Application.OpenForms) {
                        if (form.Modal && form.Text == this.dialogTitle) {
                            form.DialogResult = DialogResult.Cancel;
                            break;
                        }
                    }
                }
                else {
                    // Setting DialogResult on a modal form closes it. This OK result never reaches
                    // the caller, because the stored exception is thrown first.
                    this.dialogForm.DialogResult = DialogResult.OK;
                }
            }
        }

        /// <summary>
        /// Gets the create params.
        /// </summary>
        /// <value>The create params.</value>
        protected override CreateParams CreateParams {
            get {
                // The redraw class styles make the form repaint fully on any size change;
                // InitializeMdiClient adds the same styles to the MDI client's window class.
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= Win32.CS_HREDRAW | Win32.CS_VREDRAW;
                return cp;
            }
        }

        /// <summary>
        /// Processes Windows messages.
        /// </summary>
        /// <param name="message">The Windows <see cref="T:System.Windows.Forms.Message"/> to process.</param>
        protected override void WndProc(ref Message message) {
            // Power and position messages go to handlers that call base.WndProc themselves when
            // needed; every other message is passed straight on.
            if (message.Msg == Win32.WM_POWERBROADCAST) {
                this.OnPowerBroadcast(ref message);
            }
                
            else if (message.Msg == Win32.WM_WINDOWPOSCHANGING) {
                this.OnWindowPositionChanging(ref message);
            }

            else if (message.Msg == Win32.WM_WINDOWPOSCHANGED) {
                this.OnWindowPositionChanged(ref message);
            }

            else {
                base.WndProc(ref message);
            }
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Forms.Form.Closing"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.ComponentModel.CancelEventArgs"/> that contains the event data.</param>
        protected override void OnClosing(CancelEventArgs e) {
            // Closing is not cancelled here, whatever earlier handlers set.
            e.Cancel = false;
            base.OnClosing(e);
        }

        /// <summary>
        /// Raises the WM_POWERBROADCAST event.
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void OnPowerBroadcast(ref Message message) {
            // A suspend-type notification is consumed without base.WndProc and turned into a
            // PowerSuspendException. Outside a dialog, HandleException then closes the link and
            // saves the settings. Other notifications get the default handling.
            int wParam = (int)message.WParam;
            // PBT_APMSTANDBY, PBT_APMSUSPEND, PBT_APMRESUMECRITICAL
            if (wParam == 5
                    || wParam == 4
                    || wParam == 6)
            {
                this.HandleException(null, new PowerSuspendException());
                return;
            }

            base.WndProc(ref message);
        }

        /// <summary>
        /// Raises the WM_WINDOWPOSCHANGING event.
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void OnWindowPositionChanging(ref Message message) {
            // Only real size changes pause drawing: moves with SWP_NOSIZE set, and changes that
            // keep the width and height, do nothing. E.g. dragging the edge from 800 to 810 pixels
            // wide pauses the client, the status bar and a visible logger until
            // WM_WINDOWPOSCHANGED arrives.
            Win32.WINDOWPOS windowPos = (Win32.WINDOWPOS)message.GetLParam(typeof(Win32.WINDOWPOS));
            if ((windowPos.flags & Win32.SWP_NOSIZE) == 0) {
                if ((windowPos.cx != this.Width) || (windowPos.cy != this.Height)) {
                    Win32.SendMessage(this.mdiClient.Handle, Win32.WM_SETREDRAW, UIntPtr.Zero, IntPtr.Zero);
                    Win32.SendMessage(this.statusBar.Handle, Win32.WM_SETREDRAW, UIntPtr.Zero, IntPtr.Zero);
                    // The logger is paused only while visible, and OnWindowPositionChanged applies
                    // the same test when resuming it.
                    if (this.logger.Visible) {
                        Win32.SendMessage(this.logger.Handle, Win32.WM_SETREDRAW, UIntPtr.Zero, IntPtr.Zero);
                    }
                    this.redrawDisabled = true;
                }
            }

            base.WndProc(ref message);
        }

        /// <summary>
        /// Raises the WM_WINDOWPOSCHANGED event.
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void OnWindowPositionChanged(ref Message message) {
            // The base handling runs first, so the controls are laid out at the new size before
            // drawing resumes and the whole form, children included, is invalidated in one pass.
            base.WndProc(ref message);
            if (this.redrawDisabled) {
                this.redrawDisabled = false;
                if (this.logger.Visible) {
                    Win32.SendMessage(this.logger.Handle, Win32.WM_SETREDRAW, (UIntPtr)1, IntPtr.Zero);
                }
                Win32.SendMessage(this.statusBar.Handle, Win32.WM_SETREDRAW, (UIntPtr)1, IntPtr.Zero);
                Win32.SendMessage(this.mdiClient.Handle, Win32.WM_SETREDRAW, (UIntPtr)1, IntPtr.Zero);
                this.Invalidate(true);
            }
            // Bounds are recorded only in the Normal state, so maximizing or minimizing keeps the
            // last restored rectangle for WriteConfiguration.
            if (this.WindowState == FormWindowState.Normal) {
                this.normalRectangle = this.Bounds;
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="T:System.Windows.Forms.Form"/> and its child controls and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing) {
            // Managed teardown runs in dependency order. The scanner is disposed before its link
            // is closed, and the link is closed before the library is destructed. Each library and
            // file step swallows its errors so the remaining steps still run.
            if (disposing) {
                if (this.connected) {
                    this.scanner.Dispose();
                    try {
                        // Vag2000 and Iso2000 sessions end with Iso.StopCommunication and Vag1281
                        // with Vag.Disconnect, the same choice Disconnect makes.
                        if (this.connectionProtocol == MonoScan.Protocol.Vag2000) {
                            MonoComm.Iso.StopCommunication();
                        }
                        else if (this.connectionProtocol == MonoScan.Protocol.Vag1281) {
                            MonoComm.Vag.Disconnect();
                        }
                        else {
                            MonoComm.Iso.StopCommunication();
                        }
                    }
                    catch {
                    }
                    this.connected = false;
                }

                if (this.exploreForm != null) {
                    this.exploreForm.Close();
                }

                if (this.scopeConnected) {
                    this.scopeScanner.Dispose();
                    try {
                        Velleman.Pcsu1000.Stop();
                    }
                    catch {
                    }
                    this.scopeConnected = false;
                }

                try {
                    foreach (Form mdiChild in this.MdiChildren) {
                        mdiChild.Close();
                    }
                }
                catch {
                }
                try {
                    // Settings are saved after every link is closed but before MonoComm.Destruct,
                    // because WriteConfiguration reads the library's settings and message level.
                    this.WriteConfiguration();
                }
                catch {
                }

                if (this.constructed) {
                    try {
                        MonoComm.Destruct();
                    }
                    catch {
                    }
                    this.constructed = false;
                }

                this.DisposeMdiClient();
            }
            else {
                // Without managed disposal, only the library link and session are closed; the
                // scanner, forms and bitmaps are not touched.
                if (this.connected) {
                    try {
                        if (this.connectionProtocol == MonoScan.Protocol.Vag2000) {
                            MonoComm.Iso.StopCommunication();
                        }
                        else if (this.connectionProtocol == MonoScan.Protocol.Vag1281) {
                            MonoComm.Vag.Disconnect();
                        }
                        else {
                            MonoComm.Iso.StopCommunication();
                        }
                    }
                    catch {
                    }
                }

                if (this.constructed) {
                    try {
                        MonoComm.Destruct();
                    }
                    catch {
                    }
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Frees the logos in reverse order of loading; the null checks let this run even if not
        /// all four were loaded.
        /// </summary>
        private void DisposeMdiClient() {
            if (this.skodaBitmap != null) {
                this.skodaBitmap.Dispose();
            }
            if (this.seatBitmap != null) {
                this.seatBitmap.Dispose();
            }
            if (this.audiBitmap != null) {
                this.audiBitmap.Dispose();
            }
            if (this.volkswagenBitmap != null) {
                this.volkswagenBitmap.Dispose();
            }
        }

        #region Event Handlers

        /// <summary>
        /// Logos are drawn only for the three KW protocol choices, and only when all four fit: the
        /// client must be as wide as their combined width and at least as tall as each one. The
        /// spare width is split into five equal gaps, one at each side and three between the logos.
        /// E.g. a 1000-pixel client and 600 pixels of logos give gaps of 80, so the first logo
        /// starts at 80 and the next at 80 + its width + 80. Each logo is centred vertically.
        /// </summary>
        private void mdiClient_Paint(object sender, PaintEventArgs e) {
            Rectangle clientRectangle = this.mdiClient.ClientRectangle;
            if (this.protocol == MonoScan.Protocol.VagAuto ||
                    this.protocol == MonoScan.Protocol.Vag2000 ||
                    this.protocol == MonoScan.Protocol.Vag1281)
            {
                int totalWidth = this.volkswagenBitmap.Width + this.audiBitmap.Width + this.seatBitmap.Width + this.skodaBitmap.Width;
                if (clientRectangle.Width >= totalWidth &&
                    clientRectangle.Height >= this.volkswagenBitmap.Height &&
                    clientRectangle.Height >= this.audiBitmap.Height &&
                    clientRectangle.Height >= this.seatBitmap.Height &&
                    clientRectangle.Height >= this.skodaBitmap.Height)
                {
                    float margin = (clientRectangle.Width - totalWidth) / 5f;
                    float middle = (clientRectangle.Top + clientRectangle.Bottom) / 2f;
                    float x = clientRectangle.Left + margin;
                    e.Graphics.DrawImage(this.volkswagenBitmap, x, middle - this.volkswagenBitmap.Height / 2);
                    x += this.volkswagenBitmap.Width + margin;
                    e.Graphics.DrawImage(this.audiBitmap, x, middle - this.audiBitmap.Height / 2);
                    x += this.audiBitmap.Width + margin;
                    e.Graphics.DrawImage(this.seatBitmap, x, middle - this.seatBitmap.Height / 2);
                    x += this.seatBitmap.Width + margin;
                    e.Graphics.DrawImage(this.skodaBitmap, x, middle - this.skodaBitmap.Height / 2);
                    x += this.skodaBitmap.Width + margin;
                }
            }
        }

        /// <summary>
        /// Items are enabled from the current state only while the menu is open. Connect and
        /// Explore need no link and no open ExploreForm, and Logging is checked when the logger is
        /// visible.
        /// </summary>
        private void scannerMenuItem_DropDownOpening(object sender, EventArgs e) {
            this.scannerConnectMenuItem.Enabled = !this.connected && this.exploreForm == null;
            this.scannerDisconnectMenuItem.Enabled = this.connected;
            this.scannerExploreMenuItem.Enabled = !this.connected && this.exploreForm == null;
            this.scannerScopeConnectMenuItem.Enabled = !this.scopeConnected;
            this.scannerScopeDisconnectMenuItem.Enabled = this.scopeConnected;
            this.scannerLoggingMenuItem.Checked = this.logger.Visible;
        }

        /// <summary>
        /// Re-enabling everything on close keeps the shortcut keys (F6, Ctrl+L) working while the
        /// menu is closed; the click handlers repeat the state checks themselves.
        /// </summary>
        private void scannerMenuItem_DropDownClosed(object sender, EventArgs e) {
            this.scannerConnectMenuItem.Enabled = true;
            this.scannerDisconnectMenuItem.Enabled = true;
            this.scannerExploreMenuItem.Enabled = true;
            this.scannerScopeConnectMenuItem.Enabled = true;
            this.scannerScopeDisconnectMenuItem.Enabled = true;
        }

        private void scannerConnectMenuItem_Click(object sender, EventArgs e) {
            // Connect
            try {
                // Nothing happens when a link or an ExploreForm already exists.
                if (!this.connected && this.exploreForm == null) {
                    Application.Update();
                    Cursor cursor = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    try {
                        // Update explore window
                        if (this.exploreForm != null) {
                            this.exploreForm.Update();
                        }

                        // Read the system information
                        XmlNode systemXmlNode = (XmlNode)((ToolStripMenuItem)sender).Tag;

                        // VAG systems
                        if (this.protocol == MonoScan.Protocol.VagAuto ||
                                this.protocol == MonoScan.Protocol.Vag2000 ||
                                this.protocol == MonoScan.Protocol.Vag1281)
                        {
                            // The system node comes from the clicked item's Tag, set by
                            // AddSystems. The three KW protocol choices go through ConnectVag, and
                            // any other choice goes through ConnectIso.
                            this.ConnectVag(systemXmlNode);
                        }

                        // ISO systems
                        else {
                            this.ConnectIso(systemXmlNode);
                        }
                    }
                    finally {
                        // The cursor is restored even when connecting throws; HandleException then
                        // reports the failure under "Could not connect".
                        Cursor.Current = cursor;
                    }
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not connect", ex);
            }
        }

        private void ConnectVag(XmlNode systemXmlNode) {
            // The port becomes a device path, e.g. port 12 gives \\.\COM12. The system's Code
            // attribute is parsed as hex, so "1F" gives 31.
            string commPortName = "\\\\.\\COM" + this.port.ToString(CultureInfo.InvariantCulture);
            byte systemCode = byte.Parse(Configuration.GetXmlNodeAttribute(systemXmlNode, "Code"), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

            // Check if explicit communications protocol specified for this system
            Protocol commProtocol;
            string protocolText = Configuration.FindXmlNodeAttribute(systemXmlNode, "Protocol");
            // A system's own Protocol attribute (Kw2000 or Kw1281, in any case) overrides the
            // global choice, and any other value is an error. Without it, the global protocol
            // decides, which may be VagAuto.
            if (protocolText != null) {
                if (string.Equals(protocolText, "Kw2000", StringComparison.OrdinalIgnoreCase)) {
                    commProtocol = MonoScan.Protocol.Vag2000;
                }
                else if (string.Equals(protocolText, "Kw1281", StringComparison.OrdinalIgnoreCase)) {
                    commProtocol = MonoScan.Protocol.Vag1281;
                }
                else {
                    throw new Exception(String.Format("Communication protocol is invalid : '{0}'", protocolText));
                }
            }
            else {
                commProtocol = this.protocol;
            }

            // Auto protocol trying KW1281 first, then KW2000
            if (commProtocol == MonoScan.Protocol.VagAuto) {
                this.ConnectVagAuto(commPortName, systemCode, systemXmlNode);
            }

            // KW2000 using 10400 baud and start communication ISO9141
            else if (commProtocol == MonoScan.Protocol.Vag2000) {
                this.ConnectVag2000(commPortName, systemCode, systemXmlNode);
            }

            // KW1281 using variable baud rate
            else {
                this.ConnectVag1281(commPortName, systemCode, systemXmlNode);
            }
        }

        private void ConnectVagAuto(string commPortName, byte systemCode, XmlNode systemXmlNode) {
            if (this.baudRates.Length == 0) {
                throw new Exception("No KW1281 baud rates specified");
            }
            string[] kwp1281Descriptions = null;
            uint blockCharTime = 0;
            uint actualBaudRate = 0;
            // The initial value matters. If the first rate answers BaudRateOperationOutOfRange,
            // the status stays at this value and the fast-start KW2000 branch below is taken.
            MonoComm.Status vagStatus = MonoComm.Status.BaudRateOperationOutOfRange;
            // Each baud rate is tried in order with its own status text. Ok stops the loop.
            // InvalidChecksum is recorded and the next rate is tried. UseKwp2000InitComm is
            // recorded and stops the loop only at 10400 baud when slow starts are allowed.
            // BaudRateOperationOutOfRange stops without changing the recorded status, and any
            // other status is recorded and stops. After the loop, actualBaudRate holds the last
            // rate tried.
            for (int index = 0; index < this.baudRates.Length; index++) {
                actualBaudRate = this.baudRates[index];
                int pushedStatusMessageId = this.PushStatusMessage("Connecting at " + actualBaudRate.ToString(CultureInfo.InvariantCulture) + " baud rate");
                try {
                    MonoComm.Status status = MonoComm.Vag.Connect(commPortName, actualBaudRate, systemCode, out kwp1281Descriptions, out blockCharTime);
                    if (status == MonoComm.Status.Ok) {
                        vagStatus = MonoComm.Status.Ok;
                        break;
                    }
                    else if (status == MonoComm.Status.InvalidChecksum) {
                        vagStatus = MonoComm.Status.InvalidChecksum;
                    }
                    else if (status == MonoComm.Status.UseKwp2000InitComm) {
                        vagStatus = MonoComm.Status.UseKwp2000InitComm;
                        if (this.startCommType != StartCommType.Fast && actualBaudRate == 10400) {
                            break;
                        }
                    }
                    else if (status == MonoComm.Status.BaudRateOperationOutOfRange) {
                        break;
                    }
                    else {
                        vagStatus = status;
                        break;
                    }
                }
                finally {
                    // Popping in finally removes the per-rate text even when Connect throws,
                    // leaving the stack as it was before this attempt.
                    this.PopStatusMessage(pushedStatusMessageId);
                }
            }

            // Connected with KW1281
            if (vagStatus == MonoComm.Status.Ok) {
                try {
                    // The scanner's idle interval is a quarter of the block character time
                    // reported by the link; e.g. 1000 gives 250.
                    this.scanner = this.CreateVagScanner1281(kwp1281Descriptions, (int)(blockCharTime / 4));
                    try {
                        // If the scanner fails to start, it is disposed and the field is cleared,
                        // then the outer catch ends the KW1281 link. The connection fields and
                        // status bar change only after Execute succeeds.
                        this.scanner.Execute();
                        this.connectedStatusMessageId = this.PushStatusMessage(this.GetStatusMessage1281(kwp1281Descriptions));
                        this.protocolStatusBarPanel.Text = "KW1281";
                        this.connectionStatusBarPanel.Text = actualBaudRate.ToString(CultureInfo.InvariantCulture);
                        this.connectionProtocol = MonoScan.Protocol.Vag1281;
                        this.connected = true;
                    }
                    catch {
                        this.scanner.Dispose();
                        this.scanner = null;
                        throw;
                    }
                }
                catch {
                    MonoComm.Vag.Disconnect();
                    throw;
                }
            }

            // Connected with KW2000 using 10400 baud with INIT-COMM
            else if (vagStatus == MonoComm.Status.UseKwp2000InitComm) {
                // Reached only when the last attempt was at 10400 baud and slow starts are
                // allowed. The KW2000 session is started slow, and a failed identification read
                // stops it before rethrowing.
                if (this.startCommType != StartCommType.Fast && actualBaudRate == 10400) {
                    MonoComm.Vag.Iso.IdentificationGeneral identificationGeneral;

                    // Connect
                    {
                        int pushedStatusMessageId = this.PushStatusMessage("Connecting at 10400 baud rate");
                        try {
                            vagStatus = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Slow, systemCode, out blockCharTime);
                            if (vagStatus != MonoComm.Status.Ok) {
                                throw new MonoComm.Exception(vagStatus);
                            }
                            try {
                                vagStatus = MonoComm.Vag.Iso.ReadEcuIdentificationGeneral(out identificationGeneral);
                                if (vagStatus != MonoComm.Status.Ok) {
                                    throw new MonoComm.Exception(vagStatus);
                                }
                            }
                            catch {
                                MonoComm.Iso.StopCommunication();
                                throw;
                            }
                        }
                        finally {
                            this.PopStatusMessage(pushedStatusMessageId);
                        }
                    }

                    // Start scanner
                    try {
                        this.scanner = this.CreateVagScanner2000(identificationGeneral, (int)(blockCharTime / 4));
                        try {
                            this.scanner.Execute();
                            this.connectedStatusMessageId = this.PushStatusMessage(this.GetStatusMessage2000(identificationGeneral));
                            this.protocolStatusBarPanel.Text = "KW2000";
                            this.connectionStatusBarPanel.Text = "10400";
                            this.connectionProtocol = MonoScan.Protocol.Vag2000;
                            this.connected = true;
                        }
                        catch {
                            this.scanner.Dispose();
                            this.scanner = null;
                            throw;
                        }
                    }
                    catch {
                        MonoComm.Iso.StopCommunication();
                        throw;
                    }
                }

                else {
                    // UseKwp2000InitComm at another rate, or with a Fast-only setting, is reported
                    // as an error with that status.
                    throw new MonoComm.Exception(vagStatus);
                }
            }

            // Connected with KW2000 using 10400 baud with FAST-INIT
            else if (vagStatus == MonoComm.Status.BaudRateOperationOutOfRange) {
                // This status remains only when the first rate answered
                // BaudRateOperationOutOfRange. A fast KW2000 start is then tried unless the
                // setting is Slow.
                if (this.startCommType != StartCommType.Slow) {
                    MonoComm.Vag.Iso.IdentificationGeneral identificationGeneral;

                    // Connect
                    {
                        int pushedStatusMessageId = this.PushStatusMessage("Connecting at 10400 baud rate");
                        try {
                            vagStatus = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Fast, systemCode, out blockCharTime);
                            if (vagStatus != MonoComm.Status.Ok) {
                                throw new MonoComm.Exception(vagStatus);
                            }
                            try {
                                vagStatus = MonoComm.Vag.Iso.ReadEcuIdentificationGeneral(out identificationGeneral);
                                if (vagStatus != MonoComm.Status.Ok) {
                                    throw new MonoComm.Exception(vagStatus);
                                }
                            }
                            catch {
                                MonoComm.Iso.StopCommunication();
                                throw;
                            }
                        }
                        finally {
                            this.PopStatusMessage(pushedStatusMessageId);
                        }
                    }

                    // Start scanner
                    try {
                        this.scanner = this.CreateVagScanner2000(identificationGeneral, (int)(blockCharTime / 4));
                        try {
                            this.scanner.Execute();
                            this.connectedStatusMessageId = this.PushStatusMessage(this.GetStatusMessage2000(identificationGeneral));
                            this.protocolStatusBarPanel.Text = "KW2000";
                            this.connectionStatusBarPanel.Text = "10400";
                            this.connectionProtocol = MonoScan.Protocol.Vag2000;
                            this.connected = true;
                        }
                        catch {
                            this.scanner.Dispose();
                            this.scanner = null;
                            throw;
                        }
                    }
                    catch {
                        MonoComm.Iso.StopCommunication();
                        throw;
                    }
                }
                else {
                    throw new MonoComm.Exception(vagStatus);
                }
            }

            // Otherwise error
            else {
                throw new MonoComm.Exception(vagStatus);
            }
        }

        private void ConnectVag2000(string commPortName, byte systemCode, XmlNode systemXmlNode) {
            // Get slow/fast overrides
            StartCommType commType;
            // A system's StartCommType attribute can force only Slow or Fast; the combined
            // SlowFast and FastSlow modes come only from the global setting.
            string startCommTypeText = Configuration.FindXmlNodeAttribute(systemXmlNode, "StartCommType");
            if (startCommTypeText != null) {
                if (string.Equals(startCommTypeText, "Slow", StringComparison.OrdinalIgnoreCase)) {
                    commType = MonoScan.StartCommType.Slow;
                }
                else if (string.Equals(startCommTypeText, "Fast", StringComparison.OrdinalIgnoreCase)) {
                    commType = MonoScan.StartCommType.Fast;
                }
                else {
                    throw new Exception(String.Format("Start communication type is invalid : '{0}'", startCommTypeText));
                }
            }
            else {
                commType = this.startCommType;
            }

            // Connect
            uint blockCharTime;
            MonoComm.Vag.Iso.IdentificationGeneral identificationGeneral;
            int pushedStatusMessageId = this.PushStatusMessage("Connecting at 10400 baud rate");
            try {
                // Slow-Fast
                if (commType == MonoScan.StartCommType.SlowFast) {
                    // The combined modes retry with the other start type only on
                    // BaudRateOperationOutOfRange. Any other failure, or a failed retry, throws
                    // with that status.
                    MonoComm.Status vagStatus = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Slow, systemCode, out blockCharTime);
                    if (vagStatus != MonoComm.Status.Ok) {
                        if (vagStatus == MonoComm.Status.BaudRateOperationOutOfRange) {
                            vagStatus = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Fast, systemCode, out blockCharTime);
                            if (vagStatus != MonoComm.Status.Ok) {
                                throw new MonoComm.Exception(vagStatus);
                            }
                        }
                        else {
                            throw new MonoComm.Exception(vagStatus);
                        }
                    }
                }
                // Fast-Slow
                else if (commType == MonoScan.StartCommType.FastSlow) {
                    MonoComm.Status vagStatus = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Fast, systemCode, out blockCharTime);
                    if (vagStatus != MonoComm.Status.Ok) {
                        if (vagStatus == MonoComm.Status.BaudRateOperationOutOfRange) {
                            vagStatus = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Slow, systemCode, out blockCharTime);
                            if (vagStatus != MonoComm.Status.Ok) {
                                throw new MonoComm.Exception(vagStatus);
                            }
                        }
                        else {
                            throw new MonoComm.Exception(vagStatus);
                        }
                    }
                }
                
                // Slow
                else if (commType == MonoScan.StartCommType.Slow) {
                    MonoComm.Status vagStatus = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Slow, systemCode, out blockCharTime);
                    if (vagStatus != MonoComm.Status.Ok) {
                        throw new MonoComm.Exception(vagStatus);
                    }
                }

                // Fast
                else {
                    MonoComm.Status vagStatus = MonoComm.Vag.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Fast, systemCode, out blockCharTime);
                    if (vagStatus != MonoComm.Status.Ok) {
                        throw new MonoComm.Exception(vagStatus);
                    }
                }
                // The identification read is the first exchange on the new session. If it fails,
                // the session is stopped before the exception leaves, and the status text is
                // popped in finally either way.
                try {
                    MonoComm.Status vagStatus = MonoComm.Vag.Iso.ReadEcuIdentificationGeneral(out identificationGeneral);
                    if (vagStatus != MonoComm.Status.Ok) {
                        throw new MonoComm.Exception(vagStatus);
                    }
                }
                catch {
                    MonoComm.Iso.StopCommunication();
                    throw;
                }
            }
            finally {
                this.PopStatusMessage(pushedStatusMessageId);
            }

            // Start scanner
            try {
                // Same start sequence as the other connect paths: the scanner is disposed and the
                // session stopped on failure, and only full success sets the connection fields.
                this.scanner = this.CreateVagScanner2000(identificationGeneral, (int)(blockCharTime / 4));
                try {
                    this.scanner.Execute();
                    this.connectedStatusMessageId = this.PushStatusMessage(this.GetStatusMessage2000(identificationGeneral));
                    this.protocolStatusBarPanel.Text = "KW2000";
                    this.connectionStatusBarPanel.Text = "10400";
                    this.connectionProtocol = MonoScan.Protocol.Vag2000;
                    this.connected = true;
                }
                catch {
                    this.scanner.Dispose();
                    this.scanner = null;
                    throw;
                }
            }
            catch {
                MonoComm.Iso.StopCommunication();
                throw;
            }
        }

        private void ConnectVag1281(string commPortName, byte systemCode, XmlNode systemXmlNode) {
            // Determine the baud rates to try
            uint[] baudRates;
            // A system's BaudRate attribute replaces the global list with a single rate, e.g.
            // "4800" tries only 4800. Without it, the global list must not be empty.
            string baudRate = Configuration.FindXmlNodeAttribute(systemXmlNode, "BaudRate");
            if (baudRate != null) {
                baudRates = new uint[1] { uint.Parse(baudRate) };
            }
            else {
                if (this.baudRates.Length == 0) {
                    throw new Exception("No KW1281 baud rates specified");
                }
                baudRates = this.baudRates;
            }

            // Try the baud rates in descending preferred order
            string[] kwp1281Descriptions = null;
            uint blockCharTime = 0;
            uint actualBaudRate = 0;
            MonoComm.Status vagStatus = MonoComm.Status.BaudRateOperationOutOfRange;
            // Unlike the VagAuto loop, UseKwp2000InitComm never stops the search here and no
            // KW2000 fallback follows. Any final status other than Ok is thrown, including a
            // BaudRateOperationOutOfRange left from the first attempt.
            for (int index = 0; index < baudRates.Length; index++) {
                actualBaudRate = baudRates[index];
                int pushedStatusMessageId = this.PushStatusMessage("Connecting at " + actualBaudRate.ToString(CultureInfo.InvariantCulture) + " baud rate");
                try {
                    MonoComm.Status status = MonoComm.Vag.Connect(commPortName, actualBaudRate, systemCode, out kwp1281Descriptions, out blockCharTime);
                    if (status == MonoComm.Status.Ok) {
                        vagStatus = MonoComm.Status.Ok;
                        break;
                    }
                    else if (status == MonoComm.Status.InvalidChecksum) {
                        vagStatus = MonoComm.Status.InvalidChecksum;
                    }
                    else if (status == MonoComm.Status.UseKwp2000InitComm) {
                        vagStatus = MonoComm.Status.UseKwp2000InitComm;
                    }
                    else if (status == MonoComm.Status.BaudRateOperationOutOfRange) {
                        break;
                    }
                    else {
                        vagStatus = status;
                        break;
                    }
                }
                finally {
                    this.PopStatusMessage(pushedStatusMessageId);
                }
            }
            if (vagStatus != MonoComm.Status.Ok) {
                throw new MonoComm.Exception(vagStatus);
            }

            // Start scanner
            try {
                this.scanner = this.CreateVagScanner1281(kwp1281Descriptions, (int)(blockCharTime / 4));
                try {
                    this.scanner.Execute();
                    this.connectedStatusMessageId = this.PushStatusMessage(this.GetStatusMessage1281(kwp1281Descriptions));
                    this.protocolStatusBarPanel.Text = "KW1281";
                    this.connectionStatusBarPanel.Text = actualBaudRate.ToString(CultureInfo.InvariantCulture);
                    this.connectionProtocol = MonoScan.Protocol.Vag1281;
                    this.connected = true;
                }
                catch {
                    this.scanner.Dispose();
                    this.scanner = null;
                    throw;
                }
            }
            catch {
                MonoComm.Vag.Disconnect();
                throw;
            }
        }

        private Scanners.Scanner CreateVagScanner2000(MonoComm.Vag.Iso.IdentificationGeneral identificationGeneral, int idleInterval) {
            // The trimmed part number selects the ControlUnit entry. When none matches, the
            // Default entry is cloned, and the clone is given this code as its Code attribute.
            string controlUnitCode = identificationGeneral.partNumber.Trim();

            // Get control unit information
            XmlNode controlUnitXmlNode = Configuration.FindXmlNode(this.xmlNode, "Vag/ControlUnits/ControlUnit[@Code=\"{0}\"]", controlUnitCode);

            // If not found, create a default one
            if (controlUnitXmlNode == null) {
                controlUnitXmlNode = Configuration.GetXmlNode(this.xmlNode, "Vag/ControlUnits/ControlUnit[@Code=\"Default\"]");
                controlUnitXmlNode = controlUnitXmlNode.Clone();
                Configuration.CreateXmlNodeAttribute(controlUnitXmlNode, "Code", controlUnitCode);
            }
            // The control unit names its KW2000 configuration in the Configuration2000 attribute,
            // and that configuration's Scanner attribute picks the class; ControlUnit2000 is the
            // only scanner name accepted here.
            string configurationName = Configuration.GetXmlNodeAttribute(controlUnitXmlNode, "Configuration2000");

            // Get configuration information
            XmlNode configurationXmlNode = Configuration.GetXmlNode(this.xmlNode, "Vag/Configurations/Configuration[@Name=\"{0}\"]", configurationName);
            string scannerName = Configuration.GetXmlNodeAttribute(configurationXmlNode, "Scanner");

            // Create scanner
            Scanners.Scanner scanner;
            switch (scannerName) {
            case "ControlUnit2000":
                scanner = new Scanner2000(this, controlUnitXmlNode, configurationXmlNode, idleInterval);
                break;
            default:
                throw new Exception("Scanner name is invalid '" + scannerName + "'");
            }

            // Return the scanner
            return scanner;
        }

        private Scanners.Scanner CreateVagScanner1281(string[] kwp1281Descriptions, int idleInterval) {
            // The control unit number is the trimmed entry of the KW1281 description array at the
            // Identification1281.ControlUnitNumber index. Lookup and the Default fallback then
            // work as in CreateVagScanner2000.
            string controlUnitCode = kwp1281Descriptions[(int)Identification1281.ControlUnitNumber].Trim();

            // Get control unit information
            XmlNode controlUnitXmlNode = Configuration.FindXmlNode(this.xmlNode, "Vag/ControlUnits/ControlUnit[@Code=\"{0}\"]", controlUnitCode);

            // If not found, create a default one
            if (controlUnitXmlNode == null) {
                controlUnitXmlNode = Configuration.GetXmlNode(this.xmlNode, "Vag/ControlUnits/ControlUnit[@Code=\"Default\"]");
                controlUnitXmlNode = controlUnitXmlNode.Clone();
                Configuration.CreateXmlNodeAttribute(controlUnitXmlNode, "Code", controlUnitCode);
            }
            // KW1281 units use the Configuration1281 attribute, and two scanner names are accepted
            // here; any other name throws.
            string configurationName = Configuration.GetXmlNodeAttribute(controlUnitXmlNode, "Configuration1281");

            // Get configuration information
            XmlNode configurationXmlNode = Configuration.GetXmlNode(this.xmlNode, "Vag/Configurations/Configuration[@Name=\"{0}\"]", configurationName);
            string scannerName = Configuration.GetXmlNodeAttribute(configurationXmlNode, "Scanner");

            // Create scanner
            Scanners.Scanner scanner;
            switch (scannerName) {
            case "ControlUnit1281":
                scanner = new Scanner1281(this, controlUnitXmlNode, configurationXmlNode, idleInterval);
                break;
            case "MonoMotronic121":
                scanner = new MonoScan.Scanners.Vag.MonoMotronic121.Scanner(this, controlUnitXmlNode, configurationXmlNode, idleInterval);
                break;
            default:
                throw new Exception("Scanner name is invalid '" + scannerName + "'");
            }

            // Return the scanner
            return scanner;
        }

        private string GetStatusMessage2000(MonoComm.Vag.Iso.IdentificationGeneral identificationGeneral) {
            // Example: part number "ABC ", name "UNIT", coding 123, workshop code 45 and importer
            // code 7 give "[ABC | UNIT | 000123 | 00045 | 007]". The D formats pad with zeros to
            // 6, 5 and 3 digits.
            return string.Format("[{0} | {1} | {2:D6} | {3:D5} | {4:D3}]",
                identificationGeneral.partNumber.Trim(),
                identificationGeneral.partName.Trim(),
                identificationGeneral.coding,
                identificationGeneral.workshopCode,
                identificationGeneral.importerCode);
        }

        private string GetStatusMessage1281(string[] descriptions) {
            // Descriptions are joined with "  |  " inside brackets. Entries starting with "$SC:"
            // or "$WC:" lose only those four characters and are not trimmed; all others are
            // trimmed. E.g. {" 123 ", "$SC:00042"} gives "[123  |  00042]", and an empty array
            // gives "[]".
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < descriptions.Length; i++) {
                if (i != 0) {
                    sb.Append("  |  ");
                }
                string description = descriptions[i];
                if (description.StartsWith("$SC:")) {
                    description = description.Remove(0, 4);
                }
                else if (description.StartsWith("$WC:")) {
                    description = description.Remove(0, 4);
                }
                else {
                    description = description.Trim();
                }
                sb.Append(description);
            }
            sb.Append("]");
            return sb.ToString();
        }

        private void ConnectIso(XmlNode systemXmlNode) {
            string commPortName = "\\\\.\\COM" + this.port.ToString(CultureInfo.InvariantCulture);
            byte systemCode = byte.Parse(Configuration.GetXmlNodeAttribute(systemXmlNode, "Code"), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

            // Connect
            uint blockCharTime;
            // ISO systems always use the global start mode, with the same retry rule as
            // ConnectVag2000, and no identification is read. The connected status entry is "[]".
            int pushedStatusMessageId = this.PushStatusMessage("Connecting at 10400 baud rate");
            try {
                // Slow-Fast
                if (this.startCommType == MonoScan.StartCommType.SlowFast) {
                    MonoComm.Status scanStatus = MonoComm.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Slow, systemCode, out blockCharTime);
                    if (scanStatus != MonoComm.Status.Ok) {
                        if (scanStatus == MonoComm.Status.BaudRateOperationOutOfRange) {
                            scanStatus = MonoComm.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Fast, systemCode, out blockCharTime);
                            if (scanStatus != MonoComm.Status.Ok) {
                                throw new MonoComm.Exception(scanStatus);
                            }
                        }
                        else {
                            throw new MonoComm.Exception(scanStatus);
                        }
                    }
                }

                // Fast-Slow
                else if (this.startCommType == MonoScan.StartCommType.FastSlow) {
                    MonoComm.Status scanStatus = MonoComm.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Fast, systemCode, out blockCharTime);
                    if (scanStatus != MonoComm.Status.Ok) {
                        if (scanStatus == MonoComm.Status.BaudRateOperationOutOfRange) {
                            scanStatus = MonoComm.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Slow, systemCode, out blockCharTime);
                            if (scanStatus != MonoComm.Status.Ok) {
                                throw new MonoComm.Exception(scanStatus);
                            }
                        }
                        else {
                            throw new MonoComm.Exception(scanStatus);
                        }
                    }
                }

                // Slow
                else if (this.startCommType == MonoScan.StartCommType.Slow) {
                    MonoComm.Status scanStatus = MonoComm.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Slow, systemCode, out blockCharTime);
                    if (scanStatus != MonoComm.Status.Ok) {
                        throw new MonoComm.Exception(scanStatus);
                    }
                }

                // Fast
                else {
                    MonoComm.Status scanStatus = MonoComm.Iso.StartCommunication(commPortName, MonoComm.Iso.StartCommType.Fast, systemCode, out blockCharTime);
                    if (scanStatus != MonoComm.Status.Ok) {
                        throw new MonoComm.Exception(scanStatus);
                    }
                }
            }
            finally {
                this.PopStatusMessage(pushedStatusMessageId);
            }

            // Start scanner
            try {
                // The ISO scanner needs no database lookup; it receives only the idle interval,
                // again a quarter of the block character time.
                this.scanner = new MonoScan.Scanners.Iso.Scanner(this, (int)(blockCharTime / 4));
                try {
                    this.scanner.Execute();
                    this.connectedStatusMessageId = this.PushStatusMessage("[]");
                    this.protocolStatusBarPanel.Text = "KW2000";
                    this.connectionStatusBarPanel.Text = "10400";
                    this.connectionProtocol = MonoScan.Protocol.Iso2000;
                    this.connected = true;
                }
                catch {
                    this.scanner.Dispose();
                    this.scanner = null;
                    throw;
                }
            }
            catch {
                MonoComm.Iso.StopCommunication();
                throw;
            }
        }

        private void scannerDisconnectMenuItem_Click(object sender, EventArgs e) {
            // Does nothing when no link is open, which matters because the F6 shortcut stays
            // enabled while the menu is closed.
            if (this.connected) {
                Application.Update();
                this.Disconnect();
            }
        }

        /// <summary>
        /// Requires a live link; the scanner is disposed first. "Disconnecting" is pushed without
        /// keeping its id, because popping connectedStatusMessageId afterwards removes it together
        /// with the connection entry. Library and status-bar errors are swallowed, so connected is
        /// cleared even when closing the link fails.
        /// </summary>
        private void Disconnect() {
            this.scanner.Dispose();
            this.scanner = null;

            try {
                this.PushStatusMessage("Disconnecting");
            }
            catch {
            }

            try {
                if (this.connectionProtocol == MonoScan.Protocol.Vag2000) {
                    MonoComm.Iso.StopCommunication();
                }
                else if (this.connectionProtocol == MonoScan.Protocol.Vag1281) {
                    MonoComm.Vag.Disconnect();
                }
                else {
                    MonoComm.Iso.StopCommunication();
                }
            }
            catch {
            }

            try {
                this.PopStatusMessage(this.connectedStatusMessageId);
                this.protocolStatusBarPanel.Text = "";
                this.connectionStatusBarPanel.Text = "";
            }
            catch {
            }

            this.connected = false;
        }

        private void scannerExploreMenuItem_Click(object sender, EventArgs e) {
            try {
                if (!this.connected && this.exploreForm == null) {
                    Application.Update();
                    // The explorer always receives the Vag/Systems node, whatever protocol is
                    // selected.
                    XmlNode systemsXmlNode = Configuration.FindXmlNode(this.xmlNode, "Vag/Systems");
                    ExploreForm exploreForm = new ExploreForm(this, systemsXmlNode);
                    try {
                        // Child forms start 14 pixels in and at three quarters of the client size,
                        // e.g. 600 by 300 for an 800 by 400 client. The bounds are set before
                        // MdiParent is assigned.
                        exploreForm.SetBounds(14, 14, (int)(0.75f * this.ClientRectangle.Width), (int)(0.75f * this.ClientRectangle.Height));
                        exploreForm.MdiParent = this;
                        exploreForm.WindowState = FormWindowState.Maximized; // Mono loses the bounds of a form maximised before its MdiParent is set
                        exploreForm.Show();
                        // The Finished handler clears exploreForm, which makes Connect and Explore
                        // available again. The field is set only after Show succeeds, and any
                        // failure disposes the form.
                        exploreForm.Finished += new EventHandler(this.exploreForm_Finished);
                        this.exploreForm = exploreForm;
                    }
                    catch {
                        exploreForm.Dispose();
                        throw;
                    }
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not explore", ex);
            }
        }

        private void exploreForm_Finished(object sender, EventArgs e) {
            this.exploreForm = null;
        }

        private void scannerConnectScopeMenuItem_Click(object sender, EventArgs e) {
            try {
                // Starting is layered like the link connect paths: the measurement application is
                // started, then a scanner is created on it and run, and each layer is undone in
                // reverse if a later one fails. scopeConnected and the "ON" text are set only
                // after full success.
                if (!this.scopeConnected) {
                    Application.Update();
                    Cursor cursor = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    try {
                        // Start measurement application
                        Velleman.Pcsu1000.Start();
                        try {
                            // Start scanner
                            this.scopeScanner = new Scanners.Velleman.Pcsu1000.Scanner(this);
                            try {
                                this.scopeScanner.Execute();
                                this.scopeConnectionStatusBarPanel.Text = "ON";
                                this.scopeConnected = true;
                            }
                            catch {
                                this.scopeScanner.Dispose();
                                this.scopeScanner = null;
                                throw;
                            }
                        }
                        catch {
                            Velleman.Pcsu1000.Stop();
                            throw;
                        }
                    }
                    finally {
                        Cursor.Current = cursor;
                    }
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not connect to Velleman PCSU1000 scope", ex);
            }
        }

        private void scannerDisconnectScopeMenuItem_Click(object sender, EventArgs e) {
            if (this.scopeConnected) {
                Application.Update();
                this.DisconnectScope();
            }
        }

        /// <summary>
        /// Requires scopeConnected. The scanner is disposed before the application is stopped, and
        /// errors from stopping or clearing the panel are ignored, so the flag is reset even when
        /// stopping fails.
        /// </summary>
        private void DisconnectScope() {
            {
                this.scopeScanner.Dispose();
                this.scopeScanner = null;
                try {
                    Velleman.Pcsu1000.Stop();
                }
                catch {
                }

                try {
                    this.scopeConnectionStatusBarPanel.Text = "";
                }
                catch {
                }
                this.scopeConnected = false;
            }
        }

        private void scannerLoggingMenuItem_Click(object sender, EventArgs e) {
            // Layout is suspended while the logger and its splitter are shown or hidden together,
            // so docking is recomputed once at ResumeLayout.
            this.SuspendLayout();
            if (this.logger.Visible) {
                this.logSplitter.Visible = false;
                this.logger.Visible = false;
            }
            else {
                // Under Mono the logger's window, made in its constructor before it had a parent,
                // stays outside the form while hidden; adding it again moves it in, at its place
                // in the docking order.
                int index = this.Controls.GetChildIndex(this.logger);
                this.Controls.Remove(this.logger);
                this.Controls.Add(this.logger);
                this.Controls.SetChildIndex(this.logger, index);
                Rectangle rectangle = this.ClientRectangle;
                // Only X, Y and Width are applied; the height of 0 is ignored, so the logger keeps
                // its height. The top sits the logger's height plus the status bar's height above
                // the client bottom, e.g. 466 - 128 - 22 = 316.
                this.logger.SetBounds(rectangle.Left, rectangle.Bottom - this.logger.Height - statusBar.Height, rectangle.Width, 0, BoundsSpecified.X | BoundsSpecified.Y | BoundsSpecified.Width);
                this.logSplitter.Visible = true;
                this.logger.Visible = true;
            }
            this.ResumeLayout();
            this.logSplitter.PerformLayout(); // Mono's Splitter finds its target (the log) only on its own layout
        }

        private void toolsOpenMenuItem_Click(object sender, EventArgs e) {
            try {
                Application.Update();
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = " Open File";
                openFileDialog.Filter = "Graph Files (*.msg)|*.msg|Rich Text Files (*.rtf)|*.rtf|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                // Filter indexes start at 1, so 4 selects "All Files (*.*)".
                openFileDialog.FilterIndex = 4;
                DialogResult result = this.ShowDialogFile(this, openFileDialog, ShowDialogOptions.NoThrow);
                // Only Cancel ends here; any other result goes on to open the chosen file.
                if (result == DialogResult.Cancel) {
                    return;
                }
                Application.Update();

                string extension = Path.GetExtension(openFileDialog.FileName);
                // The extension, compared in any case, picks the viewer: .msg opens a graph form,
                // .rtf and .txt open a text form, and anything else is an error reported under
                // "Could not open file".
                if (string.Equals(extension, ".msg", StringComparison.OrdinalIgnoreCase)) {
                    FileGraphForm graphForm = new FileGraphForm(this);
                    try {
                        graphForm.SetBounds(14, 14, (int)(0.75f * this.ClientRectangle.Width), (int)(0.75f * this.ClientRectangle.Height));
                        // The file is loaded before the form joins the MDI parent, so a load
                        // failure disposes a form that was never shown.
                        graphForm.Execute(openFileDialog.FileName);
                        graphForm.MdiParent = this;
                        graphForm.WindowState = FormWindowState.Maximized; // Mono loses the bounds of a form maximised before its MdiParent is set
                        graphForm.Show();
                    }
                    catch {
                        graphForm.Dispose();
                        throw;
                    }
                }

                else if (string.Equals(extension, ".rtf", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase)) {
                    FileTextForm textForm = new FileTextForm(this);
                    try {
                        textForm.SetBounds(14, 14, (int)(0.75f * this.ClientRectangle.Width), (int)(0.75f * this.ClientRectangle.Height));
                        textForm.Execute(openFileDialog.FileName);
                        textForm.MdiParent = this;
                        textForm.WindowState = FormWindowState.Maximized; // Mono loses the bounds of a form maximised before its MdiParent is set
                        textForm.Show();
                    }
                    catch {
                        textForm.Dispose();
                        throw;
                    }
                }

                else {
                    throw new Exception(string.Format("Unsupported file type '{0}'", extension));
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not open file", ex);
            }
        }

        private void toolsOptionsMenuItem_Click(object sender, EventArgs e) {
            try {
                Application.Update();
                using (OptionsForm optionsForm = new OptionsForm()) {

                    // Establish initial values
                    optionsForm.Protocol = this.protocol;

                    optionsForm.MessageLevel = MonoComm.GetMessageLevel();
                    // TextCapacity is edited in thousands; e.g. 2,000,000 shows as 2000, and the
                    // integer division drops any remainder.
                    optionsForm.LogCapacity = this.logger.TextCapacity / 1000;

                    optionsForm.WorkshopCode = this.workshopCode;
                    MonoComm.Settings monoCommSettings;
                    // The library settings are read first and only the fields the form edits are
                    // changed, so SetSettings later writes back the other fields unchanged.
                    MonoComm.GetSettings(out monoCommSettings);
                    optionsForm.StartCommType = this.startCommType;
                    optionsForm.IsoBlockTimeout = monoCommSettings.iso.blockTimeout;
                    optionsForm.IsoByteTimeout = monoCommSettings.iso.byteTimeout;
                    optionsForm.IsoConnectAttemptCount = monoCommSettings.iso.connectAttemptCount;
                    optionsForm.ServiceAttemptCount = monoCommSettings.iso.serviceAttemptCount;
                    optionsForm.ScannerAddress = monoCommSettings.iso.scannerAddress;

                    optionsForm.BaudRates = this.baudRates;
                    optionsForm.VagBlockTimeout = monoCommSettings.vag.timeout;
                    // The form's byte timeout maps to vag.breakTimeout, the same field that the
                    // ByteTimeout attribute of the Kw1281 config section holds.
                    optionsForm.VagByteTimeout = monoCommSettings.vag.breakTimeout;
                    optionsForm.VagConnectAttemptCount = monoCommSettings.vag.connectAttemptCount;
                    optionsForm.SendAttemptCount = monoCommSettings.vag.blockAttemptCount;
                    optionsForm.BreakAttemptCount = monoCommSettings.vag.breakAttemptCount;

                    optionsForm.Port = this.port;
                    optionsForm.EnableDtr = monoCommSettings.port.enableDtr;

                    optionsForm.GraphBlackBackground = this.graphBlackBackground;
                    optionsForm.GraphCursorType = this.graphCursorType;
                    optionsForm.GraphCapacity = this.graphCapacity;

                    // Display form
                    DialogResult result = this.ShowDialogForm(this, optionsForm, ShowDialogOptions.NoThrow);
                    // Cancel leaves every setting unchanged. All values are read from the form
                    // before any of them is applied.
                    if (result == DialogResult.Cancel) {
                        return;
                    }

                    // Set final values
                    Protocol optionsProtocol = optionsForm.Protocol;

                    MonoComm.MessageLevel optionsMessageLevel = optionsForm.MessageLevel;
                    int optionsLogCapacity = optionsForm.LogCapacity;

                    uint optionsWorkshopCode = optionsForm.WorkshopCode;
                    StartCommType optionsStartCommType = optionsForm.StartCommType;
                    uint optionsIsoBlockTimeout = optionsForm.IsoBlockTimeout;
                    uint optionsIsoByteTimeout = optionsForm.IsoByteTimeout;
                    uint optionsIsoConnectAttemptCount = optionsForm.IsoConnectAttemptCount;
                    uint optionsServiceAttemptCount = optionsForm.ServiceAttemptCount;
                    byte optionsScannerAddress = optionsForm.ScannerAddress;

                    uint[] optionsBaudRates = optionsForm.BaudRates;
                    uint optionsVagBlockTimeout = optionsForm.VagBlockTimeout;
                    uint optionsVagByteTimeout = optionsForm.VagByteTimeout;
                    uint optionsVagConnectAttemptCount = optionsForm.VagConnectAttemptCount;
                    uint optionsSendAttemptCount = optionsForm.SendAttemptCount;
                    uint optionsBreakAttemptCount = optionsForm.BreakAttemptCount;

                    int optionsPort = optionsForm.Port;
                    bool optionsEnableDtr = optionsForm.EnableDtr;

                    bool optionsGraphBlackBackground = optionsForm.GraphBlackBackground;
                    int optionsGraphCapacity = optionsForm.GraphCapacity;
                    ZoneGraphCursorType optionsGraphCursorType = optionsForm.GraphCursorType;

                    // Apply options
                    this.SetProtocol(optionsProtocol);
                    this.logger.TextCapacity = optionsLogCapacity * 1000;

                    this.workshopCode = optionsWorkshopCode;
                    this.baudRates = optionsBaudRates;
                    this.startCommType = optionsStartCommType;
                    this.port = optionsPort;
                    this.graphBlackBackground = optionsGraphBlackBackground;
                    this.graphCursorType = optionsGraphCursorType;
                    this.graphCapacity = optionsGraphCapacity;

                    // The fields above are assigned before the library calls. If SetMessageLevel
                    // or SetSettings fails, those fields keep their new values while the library
                    // keeps the settings it had, and the error is shown under "Could not apply
                    // options".
                    MonoComm.Status monoCommStatus = MonoComm.SetMessageLevel(optionsMessageLevel);
                    if (monoCommStatus != MonoComm.Status.Ok) {
                        throw new MonoComm.Exception(monoCommStatus);
                    }

                    monoCommSettings.iso.blockTimeout = optionsIsoBlockTimeout;
                    monoCommSettings.iso.byteTimeout = optionsIsoByteTimeout;
                    monoCommSettings.iso.connectAttemptCount = optionsIsoConnectAttemptCount;
                    monoCommSettings.iso.serviceAttemptCount = optionsServiceAttemptCount;
                    monoCommSettings.iso.scannerAddress = optionsScannerAddress;

                    monoCommSettings.vag.timeout = optionsVagBlockTimeout;
                    monoCommSettings.vag.breakTimeout = optionsVagByteTimeout;
                    monoCommSettings.vag.connectAttemptCount = optionsVagConnectAttemptCount;
                    monoCommSettings.vag.blockAttemptCount = optionsSendAttemptCount;
                    monoCommSettings.vag.breakAttemptCount = optionsBreakAttemptCount;

                    monoCommSettings.port.enableDtr = optionsEnableDtr;

                    monoCommStatus = MonoComm.SetSettings(ref monoCommSettings);
                    if (monoCommStatus != MonoComm.Status.Ok) {
                        throw new MonoComm.Exception(monoCommStatus);
                    }

                    // A live KW1281 scanner gets a quarter of the new block timeout as its idle
                    // interval, e.g. 1000 gives 250; KW2000 and ISO scanners keep theirs.
                    if (this.connected && this.connectionProtocol == MonoScan.Protocol.Vag1281) {
                        this.scanner.IdleInterval = (int)(optionsVagBlockTimeout / 4);
                    }

                    // Notify about the changes
                    if (this.SettingsChanged != null) {
                        // Raised with null event data after all options were applied, so handlers
                        // cannot rely on the EventArgs argument.
                        this.SettingsChanged(this, null);
                    }
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not apply options", ex);
            }
        }

        /// <summary>
        /// Clears the Connect submenu and rebuilds it from this.xmlNode for the new protocol. The
        /// MDI client is repainted because whether the logos show depends on the protocol. An
        /// unchanged protocol does nothing.
        /// </summary>
        private void SetProtocol(Protocol protocol) {
            if (protocol != this.protocol) {
                this.protocol = protocol;
                this.scannerConnectMenuItem.DropDownItems.Clear();
                AddSystems(this.xmlNode);
                this.mdiClient.Invalidate();
            }
        }

        private void AddSystems(XmlNode xmlNode) {
            XmlNode systemsXmlNode;
            // The KW protocol choices list Vag/Systems and all others list Iso/Systems; a database
            // without that section leaves the submenu empty. The root is taken as a parameter
            // because ReadConfiguration calls this before this.xmlNode is set.
            if (this.protocol == MonoScan.Protocol.VagAuto || this.protocol == MonoScan.Protocol.Vag2000 || this.protocol == MonoScan.Protocol.Vag1281) {
                systemsXmlNode = Configuration.FindXmlNode(xmlNode, "Vag/Systems");
            }
            else {
                systemsXmlNode = Configuration.FindXmlNode(xmlNode, "Iso/Systems");
            }
            if (systemsXmlNode != null) {
                this.AddSystems(this.scannerConnectMenuItem, systemsXmlNode);
            }
        }

        private void AddSystems(ToolStripMenuItem parentMenuItem, XmlNode xmlNode) {
            // Walks the direct children. Each System becomes an item whose Tag is its node and
            // whose Click connects to it. Each Other becomes an "Other" submenu filled
            // recursively, so Other sections can nest. Any other node name, including comments and
            // text, is skipped.
            XmlNodeList childXmlNodes = xmlNode.ChildNodes;
            for (int index = 0; index < childXmlNodes.Count; index++) {
                XmlNode childXmlNode = childXmlNodes[index];
                if (childXmlNode.Name == "System") {
                    string caption;
                    if (this.protocol == MonoScan.Protocol.VagAuto || this.protocol == MonoScan.Protocol.Vag2000 || this.protocol == MonoScan.Protocol.Vag1281) {
                        caption = this.GetVagSystemCaption(childXmlNode);
                    }
                    else {
                        caption = this.GetIsoSystemCaption(childXmlNode);
                    }
                    ToolStripMenuItem systemMenuItem = new ToolStripMenuItem();
                    systemMenuItem.Text = caption;
                    systemMenuItem.Tag = childXmlNode;
                    systemMenuItem.Click += new System.EventHandler(this.scannerConnectMenuItem_Click);
                    parentMenuItem.DropDownItems.Add(systemMenuItem);
                }

                else if (childXmlNode.Name == "Other") {
                    ToolStripMenuItem otherMenuItem = new ToolStripMenuItem();
                    otherMenuItem.Text = "Other";
                    this.AddSystems(otherMenuItem, childXmlNode);
                    parentMenuItem.DropDownItems.Add(otherMenuItem);
                }
            }
        }

        private string GetVagSystemCaption(XmlNode systemXmlNode) {
            // The caption defaults to "System" plus the Code attribute and then gains any protocol
            // override. E.g. Code 01, Protocol Kw1281 and BaudRate 9600 give "System 01 - KW1281,
            // 9600", and Protocol Kw2000 with StartCommType Fast gives "System 01 - KW2000, Fast".
            // An invalid Protocol or StartCommType throws, so a bad entry stops the database load
            // or the options change.
            string caption = Configuration.FindXmlNodeAttribute(systemXmlNode, "Caption");
            if (caption == null) {
                caption = String.Format("System {0}", Configuration.GetXmlNodeAttribute(systemXmlNode, "Code"));
            }

            string protocol = Configuration.FindXmlNodeAttribute(systemXmlNode, "Protocol");
            if (protocol != null) {
                if (string.Equals(protocol, "Kw2000", StringComparison.OrdinalIgnoreCase)) {
                    caption += " - KW2000";

                    string startCommType = Configuration.FindXmlNodeAttribute(systemXmlNode, "StartCommType");
                    if (startCommType != null) {
                        if (string.Equals(startCommType, "Slow", StringComparison.OrdinalIgnoreCase)) {
                            caption += ", Slow";
                        }
                        else if (string.Equals(startCommType, "Fast", StringComparison.OrdinalIgnoreCase)) {
                            caption += ", Fast";
                        }
                        else {
                            throw new Exception(String.Format("Start communication type is invalid : '{0}'", startCommType));
                        }
                    }
                }
                else if (string.Equals(protocol, "Kw1281", StringComparison.OrdinalIgnoreCase)) {
                    caption += " - KW1281";

                    string baudRate = Configuration.FindXmlNodeAttribute(systemXmlNode, "BaudRate");
                    if (baudRate != null) {
                        caption += ", " + baudRate;
                    }
                }
                else {
                    throw new Exception(String.Format("Communication protocol is invalid : '{0}'", protocol));
                }
            }

            return caption;
        }

        private string GetIsoSystemCaption(XmlNode systemXmlNode) {
            // ConnectIso reads no per-system overrides, so the caption is only Caption or the
            // code.
            string caption = Configuration.FindXmlNodeAttribute(systemXmlNode, "Caption");
            if (caption == null) {
                caption = String.Format("System {0}", Configuration.GetXmlNodeAttribute(systemXmlNode, "Code"));
            }

            return caption;
        }

        private void windowMenuItem_DropDownOpening(object sender, EventArgs e) {
            // Update the state of menu items
            Form[] forms = this.MdiChildren;
            int numberOfForms = forms.Length;
            Form activeForm = this.ActiveMdiChild;
            this.windowTileVerticallyMenuItem.Enabled = (numberOfForms > 0);
            this.windowTileHorizontallyMenuItem.Enabled = (numberOfForms > 0);
            this.windowCascadeMenuItem.Enabled = (numberOfForms > 0);

            this.windowNextMenuItem.Enabled = (numberOfForms > 1);
            this.windowPreviousMenuItem.Enabled = (numberOfForms > 1);
            this.windowSelectMenuItem.Enabled = (numberOfForms > 0);
            this.windowCloseAllMenuItem.Enabled = (numberOfForms > 0);

            this.windowSelectMenuItem.DropDownItems.Clear();
            for (int index = 0; index < numberOfForms; index++) {
                Form form = forms[index];
                ToolStripMenuItem childMenuItem = new ToolStripMenuItem();
                childMenuItem.Text = form.Text;
                childMenuItem.Checked = (form == activeForm);
                childMenuItem.Tag = form;
                childMenuItem.Click += new System.EventHandler(this.windowSelectMenuItem_Click);
                this.windowSelectMenuItem.DropDownItems.Add(childMenuItem);
            }
        }

        private void windowMenuItem_DropDownClosed(object sender, EventArgs e) {
            // Re-enabled on close so the Ctrl+T and Ctrl+F6 shortcuts keep working; their handlers
            // check the child count themselves.
            this.windowTileVerticallyMenuItem.Enabled = true;
            this.windowTileHorizontallyMenuItem.Enabled = true;
            this.windowCascadeMenuItem.Enabled = true;
            this.windowNextMenuItem.Enabled = true;
            this.windowPreviousMenuItem.Enabled = true;
            this.windowSelectMenuItem.Enabled = true;
            this.windowCloseAllMenuItem.Enabled = true;
        }

        private void windowTileVerticallyMenuItem_Click(object sender, EventArgs e) {
            try {
                if (this.MdiChildren.Length > 0) {
                    Application.Update();
                    this.LayoutMdi(MdiLayout.TileVertical);
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not tile windows vertically", ex);
            }
        }

        private void windowTileHorizontallyMenuItem_Click(object sender, EventArgs e) {
            try {
                if (this.MdiChildren.Length > 0) {
                    Application.Update();
                    this.LayoutMdi(MdiLayout.TileHorizontal);
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not tile windows horizintally", ex);
            }
        }

        private void windowCascadeMenuItem_Click(object sender, EventArgs e) {
            try {
                if (this.MdiChildren.Length > 0) {
                    Application.Update();
                    this.LayoutMdi(MdiLayout.Cascade);
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not cascade windows", ex);
            }
        }

        private void windowNextMenuItem_Click(object sender, EventArgs e) {
            try {
                if (this.MdiChildren.Length > 1) {
                    Application.Update();
                    // Mono's MDI client does not handle WM_MDINEXT (lParam 0 activates the next
                    // child and 1 the previous one), so the child is activated directly.
                    this.ActivateNextMdiChild(1);
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not select window", ex);
            }
        }

        private void windowPreviousMenuItem_Click(object sender, EventArgs e) {
            try {
                if (this.MdiChildren.Length > 1) {
                    Application.Update();
                    this.ActivateNextMdiChild(-1);
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not select window", ex);
            }
        }

        private void ActivateNextMdiChild(int step) {
            // Steps cyclically through MdiChildren from the active child. With three children and
            // the active one at index 0, a step of -1 gives (0 - 1 + 3) % 3 = 2, the last child.
            // With no active child IndexOf gives -1, so a step of 1 selects index 0. Adding the
            // length keeps the sum non-negative for a step of -1.
            Form[] forms = this.MdiChildren;
            int index = Array.IndexOf(forms, this.ActiveMdiChild);
            forms[(index + step + forms.Length) % forms.Length].Activate();
        }

        private void windowSelectMenuItem_Click(object sender, EventArgs e) {
            try {
                if (this.MdiChildren.Length > 0) {
                    Application.Update();
                    // The item's Tag holds the form, set when the Select submenu was built;
                    // choosing the child that is already active does nothing.
                    Form form = (Form)((ToolStripMenuItem)sender).Tag;
                    if (form != this.ActiveMdiChild) {
                        form.Hide();
                        form.Activate();
                        form.Show();
                        form.SendToBack(); // Mono leaves the window shown again behind and restacks only a window whose place changes
                        form.BringToFront();
                    }
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not select window", ex);
            }
        }

        private void windowCloseAllMenuItem_Click(object sender, EventArgs e) {
            try {
                if (this.MdiChildren.Length > 0) {
                    Application.Update();
                    // Closes each child in the array taken when the loop starts.
                    foreach (Form form in this.MdiChildren) {
                        form.Close();
                    }
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not clos all windows", ex);
            }
        }

        private void helpMonoScanManualMenuItem_Click(object sender, EventArgs e) {
            try {
                Application.Update();
                // Manuals are looked up under the installation folder; the two adapter manuals sit
                // under Adapters, in a folder named after the adapter.
                string manualFile = Path.Combine(Application.InstallationFolder, "MonoScan.pdf");
                OpenManual(manualFile);
            }
            catch (Exception ex) {
                this.HandleException("Could not open MonoScan manual", ex);
            }

        }

        private void helpUsbKlManualMenuItem_Click(object sender, EventArgs e) {
            try {
                Application.Update();
                string manualFile = Path.Combine(Path.Combine(Path.Combine(Application.InstallationFolder, "Adapters"), "USB-KL"), "USB-KL.pdf");
                OpenManual(manualFile);
            }
            catch (Exception ex) {
                this.HandleException("Could not open USB-KL manual", ex);
            }

        }

        private void helpRs232KlManualMenuItem_Click(object sender, EventArgs e) {
            try {
                Application.Update();
                string manualFile = Path.Combine(Path.Combine(Path.Combine(Application.InstallationFolder, "Adapters"), "RS232-KL"), "RS232-KL.pdf");
                OpenManual(manualFile);
            }
            catch (Exception ex) {
                this.HandleException("Could not open RS232-KL manual", ex);
            }
        }

        private static void OpenManual(string manualFile) {
            // Mono opens an existing document that is not executable with "Access denied" instead
            // of through the system's viewer, so on Unix the viewer is started directly.
            if (Environment.OSVersion.Platform == PlatformID.Unix) {
                // The path is wrapped in quotes so that a folder name with spaces stays a single
                // argument.
                Process.Start("xdg-open", "\"" + manualFile + "\"");
            }
            else {
                Process.Start(manualFile);
            }
        }

        private void helpAboutMenuItem_Click(object sender, EventArgs e) {
            try {
                Application.Update();
                // The using block disposes the About form whatever the dialog result. Errors
                // raised inside it are rethrown by ShowDialogForm and shown here.
                using (AboutForm aboutForm = new AboutForm(this)) {
                    this.ShowDialogForm(this, aboutForm, ShowDialogOptions.NoThrow);
                }
            }
            catch (Exception ex) {
                this.HandleException("Could not open About window", ex);
            }
        }

        #endregion Event Handlers

        #region Auxiliary Functions

        private void MonoCommMessageHandler(IntPtr contextPtr, string message) {
            // Update repaints the logger at once, so each text from the library appears even while
            // a connect attempt is still running in a click handler.
            this.logger.AppendText(message);
            this.logger.Update();
        }

        #endregion Auxiliary Functions

        #region Configuration Functions

        private void ReadConfiguration() {
            // MonoScan.cfg
            XmlDocument optionsXmlDocument = new XmlDocument();
            // External entities and DTDs are not resolved for either file.
            optionsXmlDocument.XmlResolver = null;
            XmlNode monoScanXmlNode;
            string cfgFile = Path.Combine(Application.InstallationFolder, "MonoScan.cfg");
            // MonoScan.cfg is optional, and every section below has a default branch for a node
            // that is not found.
            if (File.Exists(cfgFile)) {
                optionsXmlDocument.Load(cfgFile);
                monoScanXmlNode = Configuration.GetXmlNode(optionsXmlDocument, "MonoScan");
            }
            else {
                monoScanXmlNode = null;
            }
         
            // Options
            XmlNode optionsXmlNode = Configuration.FindXmlNode(monoScanXmlNode, "Options");

            // General options
            MonoComm.Status status;
            MonoComm.Settings monoCommSettings;
            // The current library settings are the starting point. The sections below overwrite
            // fields, and one SetSettings call applies them all.
            MonoComm.GetSettings(out monoCommSettings);
            XmlNode generalXmlNode = Configuration.FindXmlNode(optionsXmlNode, "General");
            if (generalXmlNode != null) {
                string xmlProtocol = Configuration.GetXmlNodeAttribute(generalXmlNode, "Protocol");
                // Enum names are parsed case-sensitively and match what WriteConfiguration writes
                // with ToString. LogCapacity is stored in thousands, e.g. 2000 becomes 2,000,000.
                this.protocol = (Protocol)Enum.Parse(typeof(Protocol), xmlProtocol);
                string messageLevel = Configuration.GetXmlNodeAttribute(generalXmlNode, "MessagesLevel");
                status = MonoComm.SetMessageLevel((MonoComm.MessageLevel)Enum.Parse(typeof(MonoComm.MessageLevel), messageLevel));
                if (status != MonoComm.Status.Ok) {
                    throw new MonoComm.Exception(status);
                }
                this.logger.TextCapacity = int.Parse(Configuration.GetXmlNodeAttribute(generalXmlNode, "LogCapacity")) * 1000;
                this.workshopCode = uint.Parse(Configuration.GetXmlNodeAttribute(generalXmlNode, "WorkshopCode"));
            }
            else {
                this.protocol = MonoScan.Protocol.VagAuto;
                status = MonoComm.SetMessageLevel(MonoComm.MessageLevel.Warning);
                if (status != MonoComm.Status.Ok) {
                    throw new MonoComm.Exception(status);
                }
                this.logger.TextCapacity = 2000 * 1000;
                this.workshopCode = 0;
            }

            // KW2000 options
            XmlNode kw2000XmlNode = Configuration.FindXmlNode(optionsXmlNode, "Kw2000");
            if (kw2000XmlNode != null) {
                string startCommTypeText = Configuration.GetXmlNodeAttribute(kw2000XmlNode, "StartCommType");
                this.startCommType = (StartCommType)Enum.Parse(typeof(StartCommType), startCommTypeText);
                monoCommSettings.iso.blockTimeout = uint.Parse(Configuration.GetXmlNodeAttribute(kw2000XmlNode, "BlockTimeout"));
                monoCommSettings.iso.byteTimeout = uint.Parse(Configuration.GetXmlNodeAttribute(kw2000XmlNode, "ByteTimeout"));
                monoCommSettings.iso.connectAttemptCount = uint.Parse(Configuration.GetXmlNodeAttribute(kw2000XmlNode, "ConnectAttemptCount"));
                monoCommSettings.iso.serviceAttemptCount = uint.Parse(Configuration.GetXmlNodeAttribute(kw2000XmlNode, "ServiceAttemptCount"));
                monoCommSettings.iso.scannerAddress = byte.Parse(Configuration.GetXmlNodeAttribute(kw2000XmlNode, "ScannerAddress"), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }
            else {
                // Defaults used when no Kw2000 section exists. The scanner address is read and
                // written as two hex digits.
                this.startCommType = MonoScan.StartCommType.SlowFast;
                monoCommSettings.iso.blockTimeout = 50;
                monoCommSettings.iso.byteTimeout = 20;
                monoCommSettings.iso.connectAttemptCount = 3;
                monoCommSettings.iso.serviceAttemptCount = 3;
                monoCommSettings.iso.scannerAddress = 0xF1;
            }

            // KW1281 options
            XmlNode kw1281XmlNode = Configuration.FindXmlNode(optionsXmlNode, "Kw1281");
            if (kw1281XmlNode != null) {
                XmlNode baudRatesXmlNode = Configuration.GetXmlNode(kw1281XmlNode, "BaudRates");
                XmlNodeList baudRateXmlNodes = Configuration.FindXmlNodes(baudRatesXmlNode, "BaudRate");
                // The array size follows the number of BaudRate nodes, so an empty BaudRates
                // element gives an empty list, which the KW1281 connect paths reject. File order
                // is the order in which the rates are tried.
                this.baudRates = new uint[baudRateXmlNodes.Count];
                for (int i = 0; i < baudRateXmlNodes.Count; i++) {
                    this.baudRates[i] = uint.Parse(Configuration.GetXmlNodeAttribute(baudRateXmlNodes[i], "Value"));
                }

                monoCommSettings.vag.timeout = uint.Parse(Configuration.GetXmlNodeAttribute(kw1281XmlNode, "BlockTimeout"));
                monoCommSettings.vag.breakTimeout = uint.Parse(Configuration.GetXmlNodeAttribute(kw1281XmlNode, "ByteTimeout"));
                monoCommSettings.vag.connectAttemptCount = uint.Parse(Configuration.GetXmlNodeAttribute(kw1281XmlNode, "ConnectAttemptCount"));
                monoCommSettings.vag.blockAttemptCount = uint.Parse(Configuration.GetXmlNodeAttribute(kw1281XmlNode, "SendAttemptCount"));
                monoCommSettings.vag.breakAttemptCount = uint.Parse(Configuration.GetXmlNodeAttribute(kw1281XmlNode, "BreakAttemptCount"));
            }
            else {
                // Default rates in the order they are tried. 10400 is second, the rate at which
                // the VagAuto loop can switch to a slow KW2000 start.
                this.baudRates = new uint[] { 9600, 10400, 4800, 2000, 1200 };
                monoCommSettings.vag.timeout = 1000;
                monoCommSettings.vag.breakTimeout = 60;
                monoCommSettings.vag.connectAttemptCount = 3;
                monoCommSettings.vag.blockAttemptCount = 3;
                monoCommSettings.vag.breakAttemptCount = 3;
            }

            // Adapter options
            XmlNode adapterXmlNode = Configuration.FindXmlNode(optionsXmlNode, "Adapter");
            if (adapterXmlNode != null) {
                this.port = int.Parse(Configuration.GetXmlNodeAttribute(adapterXmlNode, "Port"));
                monoCommSettings.port.enableDtr = bool.Parse(Configuration.GetXmlNodeAttribute(adapterXmlNode, "EnableDtr"));
            }
            else {
                // Port 1 becomes \\.\COM1 when connecting.
                this.port = 1;
                monoCommSettings.port.enableDtr = true;
            }

            // Display options
            XmlNode displayXmlNode = Configuration.FindXmlNode(optionsXmlNode, "Display");
            if (displayXmlNode != null) {
                this.graphBlackBackground = bool.Parse(Configuration.GetXmlNodeAttribute(displayXmlNode, "GraphBlackBackground"));
                this.graphCursorType = (ZoneGraphCursorType)Enum.Parse(typeof(ZoneGraphCursorType), Configuration.GetXmlNodeAttribute(displayXmlNode, "GraphCursorType"));
                this.graphCapacity = int.Parse(Configuration.GetXmlNodeAttribute(displayXmlNode, "GraphCapacity"));
            }
            else {
                this.graphBlackBackground = true;
                this.graphCursorType = ZoneGraphCursorType.Line;
                this.graphCapacity = 4000;
            }

            // Apply configuration
            status = MonoComm.SetSettings(ref monoCommSettings);
            if (status != MonoComm.Status.Ok) {
                throw new MonoComm.Exception(status);
            }

            // Window
            XmlNode windowXmlNode = Configuration.FindXmlNode(monoScanXmlNode, "Window");
            {
                if (windowXmlNode != null) {
                    // Saved bounds are restored before the window state, so a window saved
                    // maximized still returns to its saved normal size, and normalRectangle starts
                    // from those bounds.
                    this.SetBounds(
                        int.Parse(Configuration.GetXmlNodeAttribute(windowXmlNode, "Left")),
                        int.Parse(Configuration.GetXmlNodeAttribute(windowXmlNode, "Top")),
                        int.Parse(Configuration.GetXmlNodeAttribute(windowXmlNode, "Width")),
                        int.Parse(Configuration.GetXmlNodeAttribute(windowXmlNode, "Height")));
                    // The saved bounds are final; scaling them on load (always under Mono, whose
                    // font differs from AutoScaleBaseSize) would widen the window at every start.
                    this.AutoScale = false;

                    this.normalRectangle = this.Bounds;

                    string windowState = Configuration.GetXmlNodeAttribute(windowXmlNode, "State");
                    this.WindowState = (FormWindowState)Enum.Parse(typeof(FormWindowState), windowState);
                }
                else {
                    // Without saved bounds, the form is centred at its designed size.
                    this.StartPosition = FormStartPosition.CenterScreen;
                    this.normalRectangle = this.Bounds;
                }
            }

            // Logging
            XmlNode loggingXmlNode = Configuration.FindXmlNode(monoScanXmlNode, "Logging");
            if (loggingXmlNode != null) {
                // The logger height is restored even when logging is disabled, so turning logging
                // on later uses the saved height.
                this.logger.Height = int.Parse(Configuration.GetXmlNodeAttribute(loggingXmlNode, "Height"));
                bool isLoggingEnabled = bool.Parse(Configuration.GetXmlNodeAttribute(loggingXmlNode, "Enabled"));
                if (isLoggingEnabled) {
                    this.logSplitter.Visible = true;
                    this.logger.Visible = true;
                }
                else {
                    this.logger.Visible = false;
                    this.logSplitter.Visible = false;
                }
            }
            else {
                this.logger.Visible = false;
                this.logSplitter.Visible = false;
            }

            // MonoScan.xml
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            // MonoScan.xml is required. Any failure here, including a version mismatch or an
            // invalid system entry while building the Connect submenu, is rethrown under "Could
            // not load MonoScan.xml" with the original as inner exception.
            try {
                string xmlFile = Path.Combine(Application.InstallationFolder, "MonoScan.xml");
                xmlDocument.Load(xmlFile);
                XmlNode xmlNode = Configuration.GetXmlNode(xmlDocument, "MonoScan");

                // Verify the schema version
                VerifyConfigurationVersion(xmlNode);

                // Read the systems
                AddSystems(xmlNode);

                // Read the database
                Configuration.Read(xmlNode);

                // Save the xml document and node
                this.xmlDocument = xmlDocument;
                // Both fields are set only after the version check, the submenu build and
                // Configuration.Read have all succeeded.
                this.xmlNode = xmlNode;

                // Log a message
                this.logger.AppendText(String.Format("Loaded '{0}'\r\n", xmlFile));
            }
            catch (Exception ex) {
                throw new Exception("Could not load MonoScan.xml\n\n" + ex.Message, ex);
            }
        }

        private void VerifyConfigurationVersion(XmlNode xmlNode) {
            // SchemaVersion takes precedence over Version, and a file with neither counts as
            // version "1". The comparison is an exact string match: "10" passes, while "9" fails
            // with both numbers in the message.
            string version = Configuration.FindXmlNodeAttribute(xmlNode, "SchemaVersion");
            if (version == null) {
                version = Configuration.FindXmlNodeAttribute(xmlNode, "Version");
            }
            if (version == null) {
                version = "1";
            }
            if (version != MainForm.currentConfigurationVersion) {
                throw new Exception(String.Format("MonoScan.xml schema version is invalid {0} vs {1}\n\nUpgrade or replace MonoScan.xml", version, MainForm.currentConfigurationVersion));
            }
        }

        private void WriteConfiguration() {
            XmlDocument optionsXmlDocument = new XmlDocument();
            // Builds a fresh document from the in-memory settings, using the section and attribute
            // names ReadConfiguration expects. Bools, enums and numbers are written with ToString
            // so the Parse calls there read them back, e.g. "True" or "VagAuto".
            XmlNode monoScanXmlNode = Configuration.CreateRootXmlNode(optionsXmlDocument, "MonoScan");

            XmlNode optionsXmlNode = Configuration.CreateChildXmlNode(monoScanXmlNode, "Options");

            MonoComm.Settings monoCommSettings;
            MonoComm.GetSettings(out monoCommSettings);

            // General options
            XmlNode generalXmlNode = Configuration.CreateChildXmlNode(optionsXmlNode, "General");
            Configuration.CreateXmlNodeAttribute(generalXmlNode, "Protocol", this.protocol.ToString());
            Configuration.CreateXmlNodeAttribute(generalXmlNode, "MessagesLevel", MonoComm.GetMessageLevel().ToString());
            // Integer division, e.g. a capacity of 2,500,500 is written as 2500.
            Configuration.CreateXmlNodeAttribute(generalXmlNode, "LogCapacity", (this.logger.TextCapacity / 1000).ToString());
            Configuration.CreateXmlNodeAttribute(generalXmlNode, "WorkshopCode", this.workshopCode.ToString());

            // KW2000 options
            XmlNode kw2000XmlNode = Configuration.CreateChildXmlNode(optionsXmlNode, "Kw2000");
            Configuration.CreateXmlNodeAttribute(kw2000XmlNode, "StartCommType", this.startCommType.ToString());
            Configuration.CreateXmlNodeAttribute(kw2000XmlNode, "BlockTimeout", monoCommSettings.iso.blockTimeout.ToString());
            Configuration.CreateXmlNodeAttribute(kw2000XmlNode, "ByteTimeout", monoCommSettings.iso.byteTimeout.ToString());
            Configuration.CreateXmlNodeAttribute(kw2000XmlNode, "ConnectAttemptCount", monoCommSettings.iso.connectAttemptCount.ToString());
            Configuration.CreateXmlNodeAttribute(kw2000XmlNode, "ServiceAttemptCount", monoCommSettings.iso.serviceAttemptCount.ToString());
            // Two hex digits, matching the hex parse in ReadConfiguration.
            Configuration.CreateXmlNodeAttribute(kw2000XmlNode, "ScannerAddress", monoCommSettings.iso.scannerAddress.ToString("X2"));

            // KW1281
            XmlNode kw1281XmlNode = Configuration.CreateChildXmlNode(optionsXmlNode, "Kw1281");
            {
                XmlNode baudRatesXmlNode = Configuration.CreateChildXmlNode(kw1281XmlNode, "BaudRates");
                for (int i = 0; i < this.baudRates.Length; i++) {
                    XmlNode baudRateXmlNode = Configuration.CreateChildXmlNodes(baudRatesXmlNode, "BaudRate");
                    Configuration.CreateXmlNodeAttribute(baudRateXmlNode, "Value", this.baudRates[i].ToString());
                }

                Configuration.CreateXmlNodeAttribute(kw1281XmlNode, "BlockTimeout", monoCommSettings.vag.timeout.ToString());
                Configuration.CreateXmlNodeAttribute(kw1281XmlNode, "ByteTimeout", monoCommSettings.vag.breakTimeout.ToString());
                Configuration.CreateXmlNodeAttribute(kw1281XmlNode, "ConnectAttemptCount", monoCommSettings.vag.connectAttemptCount.ToString());
                Configuration.CreateXmlNodeAttribute(kw1281XmlNode, "SendAttemptCount", monoCommSettings.vag.blockAttemptCount.ToString());
                Configuration.CreateXmlNodeAttribute(kw1281XmlNode, "BreakAttemptCount", monoCommSettings.vag.breakAttemptCount.ToString());
            }

            // Adapter options
            XmlNode adapterXmlNode = Configuration.CreateChildXmlNode(optionsXmlNode, "Adapter");
            Configuration.CreateXmlNodeAttribute(adapterXmlNode, "Port", this.port.ToString());
            Configuration.CreateXmlNodeAttribute(adapterXmlNode, "EnableDtr", monoCommSettings.port.enableDtr.ToString());

            // Display options
            XmlNode displayXmlNode = Configuration.CreateChildXmlNode(optionsXmlNode, "Display");
            Configuration.CreateXmlNodeAttribute(displayXmlNode, "GraphBlackBackground", this.graphBlackBackground.ToString());
            Configuration.CreateXmlNodeAttribute(displayXmlNode, "GraphCursorType", this.graphCursorType.ToString());
            Configuration.CreateXmlNodeAttribute(displayXmlNode, "GraphCapacity", this.graphCapacity.ToString());

            // Window
            XmlNode windowXmlNode = Configuration.CreateChildXmlNode(monoScanXmlNode, "Window");
            // normalRectangle is written rather than Bounds, so a maximized window saves its
            // restored size along with the Maximized state.
            Configuration.CreateXmlNodeAttribute(windowXmlNode, "Left", this.normalRectangle.Left.ToString());
            Configuration.CreateXmlNodeAttribute(windowXmlNode, "Top", this.normalRectangle.Top.ToString());
            Configuration.CreateXmlNodeAttribute(windowXmlNode, "Width", this.normalRectangle.Width.ToString());
            Configuration.CreateXmlNodeAttribute(windowXmlNode, "Height", this.normalRectangle.Height.ToString());
            Configuration.CreateXmlNodeAttribute(windowXmlNode, "State", this.WindowState.ToString());

            // Logging
            XmlNode loggingXmlNode = Configuration.CreateChildXmlNode(monoScanXmlNode, "Logging");
            Configuration.CreateXmlNodeAttribute(loggingXmlNode, "Height", this.logger.Height.ToString());
            Configuration.CreateXmlNodeAttribute(loggingXmlNode, "Enabled", this.logger.Visible.ToString());

            // MonoScan.cfg
            string cfgFile = Path.Combine(Application.InstallationFolder, "MonoScan.cfg");
            // An existing file is replaced through a .tmp file that is written in full first. An
            // error while writing leaves the old file as it was and deletes the temporary file. A
            // new file is created directly and deleted if writing fails.
            if (File.Exists(cfgFile)) {
                string tmpFile = cfgFile + ".tmp";
                FileStream fs = new FileStream(tmpFile, FileMode.Create, FileAccess.Write, FileShare.Read, 4096);
                try {
                    using (fs) {
                        using (XmlTextWriter xw = new XmlTextWriter(fs, Encoding.UTF8)) {
                            xw.IndentChar = '\t';
                            xw.Indentation = 1;
                            xw.Formatting = Formatting.Indented;
                            optionsXmlDocument.Save(xw);
                        }
                    }
                    // The null backup name means no backup copy of the old file is kept.
                    File.Replace(tmpFile, cfgFile, null);
                }
                catch {
                    File.Delete(tmpFile);
                    throw;
                }
            }
            else {
                FileStream fs = new FileStream(cfgFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096);
                try {
                    using (fs) {
                        using (XmlTextWriter xw = new XmlTextWriter(fs, Encoding.UTF8)) {
                            xw.IndentChar = '\t';
                            xw.Indentation = 1;
                            xw.Formatting = Formatting.Indented;
                            optionsXmlDocument.Save(xw);
                        }
                    }
                }
                catch {
                    File.Delete(cfgFile);
                    throw;
                }
            }
        }

        #endregion Configuration Functions

        /// <summary>
        /// Constructs each dialog and child form type, and both file dialog types, with null or
        /// minimal arguments and disposes each at once. Nothing is kept, and an exception from any
        /// constructor leaves the MainForm constructor.
        /// </summary>
        private void PrepareForms() {
            Form form;
            FileDialog fileDialog;

            form = new AboutForm(this);
            form.Dispose();

            form = new MonoScan.Scanners.Vag.ActuatorsForm(null, null);
            form.Dispose();

            form = new MonoScan.Scanners.Vag.AdaptionsForm(null, null);
            form.Dispose();

            form = new MonoScan.Scanners.Vag.CodingForm();
            form.Dispose();

            form = new MonoScan.Scanners.Vag.DescriptionsForm(null, null);
            form.Dispose();

            form = new MonoScan.Scanners.Vag.FaultsForm(null, null);
            form.Dispose();

            form = new MonoScan.Scanners.Vag.LoginForm();
            form.Dispose();

            form = new MonoScan.Scanners.Vag.MeasurementsForm(MonoScan.Scanners.Vag.Measurements.All, null, null);
            form.Dispose();

            form = new OptionsForm();
            form.Dispose();

            form = new MonoScan.Scanners.Vag.MonoMotronic121.BasicSettingsForm(null, null);
            form.Dispose();

            form = new FileGraphForm(null);
            form.Dispose();

            form = new DataForm(MonoScan.Scanners.Vag.DataFormKind.Ram, null);
            form.Dispose();

            form = new FileTextForm(null);
            form.Dispose();

            form = new MonoScan.Scanners.Vag.ExploreForm(null, null);
            form.Dispose();

            fileDialog = new OpenFileDialog();
            fileDialog.Dispose();

            fileDialog = new SaveFileDialog();
            fileDialog.Dispose();

            form = new MessageForm(null, null, MessageFormIcon.Asterisk, MessageFormButtons.Ok);
            form.Dispose();
        }
    }
}

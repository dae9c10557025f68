/*
 * Starts and runs the main window of a tray program that watches a folder and keeps an audit log.
 * The constructor runs once, in a fixed order: it enforces a single instance through a named
 * mutex, creates the program folders, reads a processor ID, and shapes a borderless window. It
 * then either runs first-time configuration or loads saved registry settings, starts a recursive
 * watcher on the watch folder with an initial scan, and checks the license's remaining days. The
 * remaining handlers drag the window, open its right-click menu, and on exit optionally secure
 * at-risk files, save the window position and write an audit entry.
 */
namespace IXVETRA {
    #region Using Directives

    using System;
    using System.Collections;
    using System.Drawing;
    using System.Security;
    using System.Security.Cryptography;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Windows;
    using System.Windows.Forms;
    using System.Management;
    using System.Threading;
    using Microsoft.Win32;

    #endregion Using Directives

    public partial class Form1 : System.Windows.Forms.Form {
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem filesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem issuesToReportToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem lockedToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem HidetoolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem ShowtoolStripMenuItem1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.Timer AtRiskTimer;
        private System.Windows.Forms.Timer PasswordTimer;
        private System.Windows.Forms.ToolStripMenuItem secureItemsAtRiskToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sendSecureMessageToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem decodeSecuredMessageToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem contactsKeyRingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openWatchFolderInExplorerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem auditLogReviewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private string PinCode;
        private string password;
        private string productkey;
        private string installdate;
        private string DeviceID;
        private string LicenseExpirationDate;
        private string emailAddress;
        private string ccAddress;
        private string smtpbox;
        private string smtpport;
        private string emailPwd;
        private string emailSettings;
        private bool SSLValue;
        private string SSLstringValue;
        private string encryptedfilename;
        private string unencryptedfilename;

        /// <summary>
        /// Public, and built in the constructor only after the settings have been loaded, so its
        /// Path reflects the loaded defaultfolder.
        /// </summary>
        public FileSystemWatcher MyFileWatcher;
        /// <summary>
        /// Held for the process lifetime; while it exists, a second start finds it by mutexName and
        /// quits.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Client coordinates of the last left-button press, used by Form1_MouseMove to drag the
        /// borderless window.
        /// </summary>
        private System.Drawing.Point lastPoint;
        private Audit AuditFile;
        /// <summary>
        /// Message from the expected OpenExisting failure on a normal start, kept only for tracing.
        /// </summary>
        private string startupMutexError;

        /// <summary>
        /// Field initializers may only read static members, so defaultvaultdir,
        /// defaultTripleDESVaultdir and defaultdatadir must be static members of this class.
        /// </summary>
        private string defaultworkdir = Path.Combine(defaultvaultdir, "~work");
        private string defaultTripleDESworkdir = Path.Combine(defaultTripleDESVaultdir, "~work");
        private string defaultfavdir = Path.Combine(defaultvaultdir, "fav");
        //

        public bool traces = false;
        public bool indent = true;
        public bool OutlookOK = false;
        public bool EnvOK = false;
        public bool TripleDES = false;
        public bool mailSent = false;
        /// <summary>
        /// Starts true, so password state counts as expired until something clears it.
        /// </summary>
        private bool PasswordExpired = true;
        private bool NotInScan = true;
        private bool ScanRequested = true;
        private bool AutoLock = false;
        /// <summary>
        /// Set by the constructor's license-expiry paths before exiting; exitTSMI_Click reads it to
        /// skip auto-locking and to pick the audit message.
        /// </summary>
        private bool ForcedExit = false;
        private bool debugflag = false;
        private bool PIN4Msgs = false;
        private bool PromptOnDrop = true;
        private bool RunOnStartup = false;
        private bool CreateVaultDirStructure = false;
        private bool suppressscan = false;
        private int FilesAtRisk = 0;
        private int PasswordTimerInterval = 5;
        private string tracelogpath = Path.Combine(defaultdatadir, "trace.log");
        private string auditlogpath = Path.Combine(defaultdatadir, "audit.xml");
        private string keyringpath = Path.Combine(defaultdatadir, "KeyRing.txt");
        /// <summary>
        /// 100 is only the initial capacity; the ArrayList grows past it.
        /// </summary>
        private ArrayList HasBeenNotified = new ArrayList(100);
        private CheckedListBox MainWatchList = new CheckedListBox();
        private CheckedListBox FavoritesList = new CheckedListBox();
        private CheckedListBox ExcludedFoldersList = new CheckedListBox();
        /// <summary>
        /// Must match exactly between instances, because the single-instance check opens the mutex
        /// by this name.
        /// </summary>
        private string mutexName = "IXVETRA3.0_Mutex";
        private ExternalTrace et = new ExternalTrace();
        public int AuditPurge = 30;

        // trace type constants
        public int NORMAL = 0;
        public int INFO = 1;
        public int WARNING = 2;
        public int ERROR = 3;
        #region Constants
        // use these for cases of "Trace Collection In Progress... " as a progress indicator for the tracelog view later
        /*
         * 0 - normal, green text
         * 1 - informational, blue text
         * 2 - warnings, orange text
         * 3 - errors, red text
         */

        // statically set list of filetypes
        private string worddocfilestring = ".DOC .DOCX .DOT .DOTX .FRM .ODT .OTT .RTF .SDW .STW .SXW .WPD .WPS .WPT .WRI";
        /// <summary>
        /// Each list is uppercase, dot-prefixed extensions separated by spaces, so callers have to
        /// match extensions in that form.
        /// </summary>
        private string spreadsheetstring = ".123 .CSV .ODS .OTS .QPW .STC .SXC .TAB .VC .WK .WQ .XLS .XLSX";
        private string presentationstring = ".ODP .PDF .PPS .PPT .PPTS .PPTX .PRZ .PUB .STI .SXI;";
        private string textfilestring = ".ANS .ASC .TXT .ME .README .1ST";
        private string mediafilestring = ".ACT .ART .BMP .BLP .CIT .CPT .CUT .DIB .DJVU .EXIF .GIF .ICNS .ICO .IFF .JNG .JPG .JPEG .JFIF .JP2 .LBM .MAX .MIFF .MNG .MSP .NITF .PBM .PC1 .PC2 .PDN .PGM .PI1 .PI2 .PI3 .PICT .PCT .PNG .PNM .PPM .PSB .PSD .PDD .PSP .PX .PXR .QFX .RAW. .RLE .SCT .SGI .RRGB .TGA .TIF .TIFF .XBM .SCF .XPM .ASF .AIF .AIF1 .AIFF .AU .AVI .MID .MP2 .MP3 .M1V .SND .WAV .WM";
        private string databasefilestring = ".ACCDB .DB .DBF .EAP .FDB .GDB .KEXI .KEXIC .MDB .LDB .ADP .MDE .MDF .MYD .MYI .NSF .ODB .PDI .SQL .WDB;";
        private string webpagefilestring = ".HTML .XHTML .XML .MHTML .ASPX .BML .CFM .CGI .JSP .SSI;";
        private string cadfilestring = ".CAD .DWG .DGN .DXF .ICD .DGN .SLDASM .SLDDRW .SLDPRT .STL .PRT";
        private string sourceandscriptstring = ".ASL .ASP .AU3 .BAT .BB .BMAX .CMD .EGG .HTA .ICI .JS .LUA .MRC .NUT .PL .PS1 .PS1XML .PSC1 .PY .PYC .PYO .RB .SH .TCL .VBX .ASM .S .BAS .C .CLS .CBL .COB .CPP .CC .CXX .CS .D .E .FOR .FTN .F .F77 .FRX .GM6 .GMD .GMK .H .HPP .INC .JAVA .L .M .M4 .ML .PAS .PP .PHP1 .PHP3 .PHP4 .PHP5 .PL1 .PM .PY .PY1 .RESX .VBP .Y";
        private string archivefilestring = ".7Z .ACE .ALZ .ARC .ARJ .BKF .BZ2 .CAB .DAA .GHO .GHS .GZ .JAR .LBR .LQR .LZH .LZO .LZX .PAK .PAR .PAR2 .DOOM .RAR .TAR .TGZ .TIB .UHA .UIF .ZOO .ZIP";
        /// <summary>
        /// Drawn from the word, spreadsheet, presentation and text lists plus .XML, leaving out
        /// some of their entries such as .FRM, .XLSX and .PPTX.
        /// </summary>
        private string commonfilestring = ".DOC .DOCX .DOT .DOTX .ODT .OTT .RTF .SDW .STW .SXW .WPD .WPS .WPT .WRI .XML  .123 .CSV .ODS .OTS .QPW .STC .SXC .TAB .VC .WK .WQ .XLS  .ODP .PDF .PPS .PPT .PRZ .PUB .STI .SXI  .ANS .ASC .TXT .ME .README .1ST";
        #endregion

        // string builders
        StringBuilder MyFileFilterString = new StringBuilder();
        /// <summary>
        /// These builders are reused by clearing them with Remove(0, Length) rather than being
        /// replaced, so every holder of the same instance sees the new text.
        /// </summary>
        StringBuilder IXVETRAPassword = new StringBuilder();
        StringBuilder defaultfolder = new StringBuilder();
        StringBuilder UserCustomString = new StringBuilder();
        StringBuilder HintString = new StringBuilder();
        StringBuilder ckbxstatus = new StringBuilder();
        StringBuilder newpath = new StringBuilder();

        // tooltips
        ToolTip toolTip1 = new ToolTip();

        /// <summary>
        /// Designer container for the components created in InitializeComponent.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // constructor
        public Form1() {
            //
            // try to open it - if it works, close down and exit program
            // if we get an exception, there is no instance of it so
            // create the mutex and continue running
            //
            try {
                // check for existing session, if found close down
                mutex = Mutex.OpenExisting(mutexName);
                // OpenExisting returns only when another instance already owns the named mutex, so
                // this instance shows the notice and exits with code 0.
                MessageBox.Show("Jalvatro DataVault is already running. Check the system tray (notification area).", "Application is already active", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Environment.Exit(0);
            }
            catch( Exception ex ) {
                // OpenExisting throws when no such mutex exists; any exception lands here, and a
                // new mutex is created with initial ownership for this process.
                mutex = new Mutex(true, mutexName);
                startupMutexError = ex.Message.ToString();
            }

            //
            // tracing for startup or initialization problem
            //
            DialogResult load_response;
            // With traces on, an existing trace log is truncated only if the user answers Yes;
            // with traces off, it is deleted so each start begins without one.
            StreamWriter str;
            if( File.Exists(tracelogpath) ) {
                if( traces ) {  // for program debugging - log file grow to immense sizes
                    load_response = MessageBox.Show("A previous trace log exists.  Do you want to overwrite it?", "Log file exists", MessageBoxButtons.YesNo);
                    if( load_response == DialogResult.Yes ) {
                        str = new StreamWriter(tracelogpath, false);
                        str.WriteLine(System.DateTime.Now.ToString() + "\tA new log has been started:\n");
                        str.Close();
                    }
                }
                else {
                    File.Delete(tracelogpath);
                }
            }

            //
            // see if environment is appropriate to store settings and such
            //
            EnvOK = CheckIXVETRAEnv();
            // Without the vault, data and startup folders nothing can be stored, so startup stops
            // here.
            if( !EnvOK ) {
                MessageBox.Show("There was a problem creating the application environment. Exiting now.", "Error", MessageBoxButtons.OK);
                Environment.Exit(0);
            }

            //
            // dismiss the form1 class startup activity which normally is NOT an error
            //
            if( traces )
                et.Trace(false, "Startup (Expected) MUTEX EXCEPTION - no other instance is running", startupMutexError, NORMAL); 

            //
            // final UI initial setup work and component initialization
            //
            InitializeComponent();
            if ( traces ) 
                et.Trace("InitializeComponent", "call successful",NORMAL);

            // The about dialog is modal, so startup waits here until the user closes it.
            AboutBox ab = new AboutBox();                                         //new form to add product info
            ab.ShowDialog();
            ab.Dispose();

            // startup file watcher on desired folder
            defaultfolder.Remove(0, defaultfolder.Length);
            // Builds the default watch folder as root\My Vault\My WatchFolder; settings loaded
            // later may replace it before the watcher reads it.
            defaultfolder.Append(Path.Combine(root, "My Vault", "My WatchFolder"));
            if( traces )
                et.Trace(indent, "Default folder set to", defaultfolder.ToString());

            // set the title bar string in Form1
            this.Text = Application.ProductName.ToString() + " (Version " + Application.ProductVersion.ToString() + ") ";
            if( traces )
                et.Trace(indent, "Starting", this.Text);

            // The first CPU with a non-empty ProcessorId wins. A WMI failure, including a null
            // property value, is caught, and an empty result is replaced by the fixed fallback.
            // DeviceID is assigned from ProcessorID unconditionally after that line, because the
            // single-line if governs only the replacement.
            string ProcessorID = "";
            try {
            ManagementClass mc = new ManagementClass("Win32_Processor");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach( ManagementObject mo in moc ) {
                ProcessorID = mo.Properties["ProcessorId"].Value.ToString();
                if( ProcessorID.Length > 0 ) {
                    this.DeviceID = ProcessorID;    // capitalized variable name
                    break;                  // only report ProcessorID of first CPU in PC
                }
            }
            }
            catch( Exception ex ) {         // no WMI here (Mono): fall through to the fallback
                if( traces )
                    et.Trace(indent, "Device ID lookup failed", ex.Message.ToString(), WARNING);
            }
            // use this if we can not discover one
            if( string.IsNullOrEmpty(ProcessorID) ) ProcessorID = "F0F1F2F3F4F5F6F7"; DeviceID = ProcessorID;

            // trace diagnostics for program development
            if( traces )
                et.Trace(indent, "Discovered Device ID: ", DeviceID);

            string workpath = Environment.CurrentDirectory;
            if( traces )
                et.Trace(indent, "default workpath is ", workpath);

            #region Form Settings
            // Make this a two layer bit-block transfer form-----
            this.FormBorderStyle = FormBorderStyle.None;
            // Needs BackgroundImage, which InitializeComponent must already have set. The window
            // takes the bitmap's size, and Region clips it to the shape computed from that bitmap.
            this.Width = this.BackgroundImage.Width;
            this.Height = this.BackgroundImage.Height;
            this.Region = BitmapToRegion.getRegionFast((Bitmap)this.BackgroundImage, Color.FromArgb(0, 0, 0), 100);
            if( traces )
                et.Trace(indent, "custom bitmap shape created", "call successful");

            // Setup dragdrop for the form image -----
            this.AllowDrop = true;
            // Drops on the window go to Form1_DragDrop, and a double-click goes to ShowtheWF.
            this.DragDrop += new DragEventHandler(Form1_DragDrop);
            this.DoubleClick += new EventHandler(ShowtheWF);
            if( traces )
                et.Trace(indent, "DragDrop setup", "call successful");

            // separately handled for system tray context menu = - 
            ShowtoolStripMenuItem1.Enabled = false;

            // get and record current screen resolution for later positioning -----
            int ScreenHeight = Screen.PrimaryScreen.Bounds.Height;
            // Only the primary screen is measured, so on multi-monitor setups the position is
            // relative to that screen.
            int ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
            if( traces ) {
                et.Trace(indent, "Screen resolution is", ScreenWidth.ToString() + "x" + ScreenHeight.ToString());
                MessageBox.Show("Your screen resolution is " + ScreenWidth.ToString() + "x" + ScreenHeight.ToString(), "Screen Resolution", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Set the position on the screen
            this.Left = ScreenWidth - 160;
            this.Top = ScreenHeight - (ScreenHeight - 64);
            if( traces )
                et.Trace(indent, "Form1 initial position set to", this.Left.ToString() + "x" + this.Top.ToString());
            #endregion

            // Check if registry key exists to see if prog has been run before and settings saved.  If not, call Configuration Dialog / setup
            RegistryKey HSDVtestRegKey = Registry.CurrentUser.OpenSubKey(@"Software\IXVETRA3.0", true);
            if( HSDVtestRegKey == null ) {
                // Both timers stay off while the first-run dialog is open, so no scan or password
                // prompt fires before any settings exist.
                AtRiskTimer.Enabled = false;
                PasswordTimer.Enabled = false;
                if( traces )
                    et.Trace("Calling configuration dialog for initial setup", "Registry key was not present");
                // ----------------------------------------------------------------
                // call the configuration dialog class - preset to My Vault/My WatchFolder
                // ----------------------------------------------------------------
                Configuration cd = new Configuration(traces, debugflag, Path.Combine(root, "My Vault", "My WatchFolder"));
                load_response = cd.ShowDialog();
                cd.Dispose();
                if( load_response == DialogResult.OK ) {
                    if( traces )
                        et.Trace(indent, "return from settings dialog call", "OK");
                    // Settings are read back through LoadRegSettings only after the dialog reports
                    // OK, and only then are the timers re-enabled.
                    MessageBox.Show("The settings were saved.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // call LoadRegSettings procedure to retrieve settings properly
                    LoadRegSettings();

                    // set prog logic to enable authentication by password (single-user usage model)
                    AtRiskTimer.Enabled = true;
                    PasswordTimer.Enabled = true;
                }
                else {
                    if( traces )
                        et.Trace("Oh Shit!", "Settings call CANCELLED in initial setup call to configuration class.");
                    // Cancelling the first-run dialog ends the program, because nothing below can
                    // run without saved settings.
                    MessageBox.Show("Settings were not set.  Program will exit.", "Failed to establish program settings.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Environment.Exit(0);
                }
            }
            else {
                // The key was opened only to test that it exists; it is closed before
                // LoadRegSettings reads the settings.
                HSDVtestRegKey.Close();
                // load the registry settings software keys
                LoadRegSettings();

                // check for Outlook settings - take info from Outlook if it exists so those can be used
                OutlookOK = CheckOutlookSettings();
                // The Outlook check result is shown only when tracing is on; otherwise it is just
                // stored in OutlookOK.
                if( traces ) {
                    if( !OutlookOK )
                        MessageBox.Show("Outlook was not detected on this system.", "Outlook check");
                    else
                        MessageBox.Show("Outlook settings were verified or changed to allow sending secured attachments.", "Outlook check completed");
                }
            }

            // setup File Watchers after the object is ready with settings
            if( traces )
                et.Trace(indent, "Form1 Initialization", "setting file watchers next");
            MyFileWatcher = new FileSystemWatcher();
            if( traces )
                et.Trace(indent, "Form1 Initialization", "setting file watcher to default folder");
            // The folder must exist when this is assigned; the FileSystemWatcher.Path setter
            // throws ArgumentException for a missing directory.
            MyFileWatcher.Path = defaultfolder.ToString();
            MyFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes |
                                         NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            if( traces )
                et.Trace(indent, "Form1 Initialization", "setting file filter to watch everything");
            if( MyFileFilterString.Length > 0 ) MyFileFilterString.Remove(0, MyFileFilterString.Length);
            MyFileFilterString.Append("*.*");
            // "*.*" passes every file to the handlers, so any filtering by file type has to happen
            // there.
            MyFileWatcher.Filter = MyFileFilterString.ToString();
            // define folder watcher events
            MyFileWatcher.Renamed += new RenamedEventHandler(OnRenamed);
            MyFileWatcher.Changed += new FileSystemEventHandler(OnChanged);
            MyFileWatcher.Created += new FileSystemEventHandler(OnCreated);
            MyFileWatcher.Deleted += new FileSystemEventHandler(OnDeleted);
            // Events come from the whole folder tree, so changes in subfolders also reach
            // OnRenamed, OnChanged, OnCreated and OnDeleted.
            MyFileWatcher.IncludeSubdirectories = true;
            MyFileWatcher.SynchronizingObject = this;   // its events scan on the form's thread, not beside it
            // SynchronizingObject invokes through the form, which needs a window handle; the
            // handle is created before events are enabled, since the form is not yet shown.
            CreateHandle();
            MyFileWatcher.EnableRaisingEvents = true;

            // for vault checking
            // initial vulnerable file scan on defaultfolder if it has not been scanned before
            if( traces )
                et.Trace(indent, "Filewatchers are all set", "calling initial scan for vulnerable files next");
            // The first scan runs synchronously inside the constructor, so startup waits for it to
            // finish.
            ScanForVulnerableFiles();

            // The audit log is opened with AuditPurge (30 by default) and the trace flag.
            AuditFile = new Audit(this.AuditPurge, this.traces, true);

            DateTime ED = DateTime.Now;
            // Parsed with the current culture's date rules; a null or unparseable
            // LicenseExpirationDate throws here and ends construction.
            DateTime CD = DateTime.Parse(this.LicenseExpirationDate);
            Int32 _Result = DateTime.Compare(ED, CD);

            string o_Output;
            // DateTime.Compare is negative when now is before the expiry, zero when equal, and
            // positive after; this picks the matching phrase.
            if( _Result < 0 )
                o_Output = "is prior to the expiration date of ";
            else if( _Result == 0 )
                o_Output = "is the same as the expiration date of ";
            else
                o_Output = "is after the expiration date of ";

            // calculate number of days left
            TimeSpan tsResult = CD.Subtract(ED);
            // TimeSpan.Days truncates toward zero. An expiry 2.5 days away gives 2, and a moment
            // 12 hours past expiry gives 0, which still counts as in the renewal window rather
            // than expired.
            string a_result = tsResult.Days.ToString();
            // Convert.ToInt16 throws OverflowException if the day count falls outside the Int16
            // range.
            int DaysRemaining = Convert.ToInt16(tsResult.Days);
            // Needs a product key of at least 20 characters. When characters 19 and 20 are "07",
            // 335 is subtracted, so 340 days become 5.
            if( this.productkey.Substring(18, 2).Contains("07") ) {
                DaysRemaining = DaysRemaining - 335;
            }

            if( traces )
                MessageBox.Show("Today's Date of " + ED + "\n" + o_Output + "\n" +
                            CD + ".\n\nYou have " + DaysRemaining.ToString() +
                            " days remaining before renewal or purchase is required.", 
                            "License Expiration Status");
            else {
                string Dloutput = "Today's Date of " + ED + " " + o_Output + " " + CD + ".  You have " +
                     DaysRemaining.ToString() + " days remaining before renewal or purchase is required.";
                // Without tracing, the same status text is shown in the DaysLeft dialog instead of
                // a message box.
                DaysLeft dl = new DaysLeft(Dloutput);
                dl.ShowDialog();
            }

            // Offers renewal only for 0 to 9 remaining days; a negative count takes the expired
            // branch below.
            if( DaysRemaining >= 0 && DaysRemaining < 10 ) {
                load_response = MessageBox.Show("You have " + DaysRemaining.ToString() + " days before your license expires.  Would you like to renew it now?", "Renew your license", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if( load_response == DialogResult.Yes ) {
                    // Opens the purchase page in iexplore.exe, then explains how to enter the new
                    // key.
                    System.Diagnostics.Process.Start("iexplore.exe", "http://jalvatrollc.example/product/buyakey.html");
                    MessageBox.Show("After you have received an email with your new key, go to the Finalize tab in Program Settings and click on the button next to the expiration date to insert your new key.",
                          "New Product Key Installation Instructions", MessageBoxButtons.OK);
                }
            }
            else if( DaysRemaining < 0 ) {
                load_response = MessageBox.Show("Your product license has expired.  Have you obtained a license key to use this product.",
                                "Visit http://jalvatrollc.example/buyAkey.html to get a license.",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if( load_response == DialogResult.Yes ) {
                    // InsertProductKey returns whether a new key was accepted; only true lets
                    // startup continue past an expired license.
                    bool Validated = InsertProductKey(this.traces);
                    if( Validated ) {
                        if( traces )
                            et.Trace("New product key inserted", "Product license has been validated.");
                    }
                    else {
                        // ForcedExit is set before the Exit item is clicked, so an exit handler
                        // reading it treats this as a forced exit.
                        this.ForcedExit = true;
                        if( traces )
                            et.Trace("Forced EXIT", "Product license key failed validation and/or was expired");
                        this.exitToolStripMenuItem.PerformClick();
                        this.Close();
                        // Environment.Exit ends the process even though the constructor has not
                        // returned, so no form is left half-built.
                        Environment.Exit(0);
                    }
                }
                else {
                    // Declining to enter a key on an expired license takes the same forced-exit
                    // path as a key that fails validation.
                    ForcedExit = true;
                    if( traces )
                        et.Trace("Forced EXIT", "Product license has expired");
                    this.exitToolStripMenuItem.PerformClick();
                    this.Close();
                    Environment.Exit(0);
                }
            }
            // done with startup constructor routine
            if( traces ) et.Trace("IXVETRA 3.0 initialization", "completed.");
        }    // THE END - OF - FORM1 Constructor function

        // creates the program's folders when they are missing: false when that cannot be done
        private bool CheckIXVETRAEnv() {
            // CreateDirectory also creates any missing parent folders and does nothing for folders
            // that already exist, so each vault root is created along with its ~work and fav
            // subfolders.
            try {
                foreach( string vault in new string[] { Path.Combine(defaultpgmdir, "AESVault"), defaultTripleDESVaultdir } ) {
                    Directory.CreateDirectory(Path.Combine(vault, "~work"));
                    Directory.CreateDirectory(Path.Combine(vault, "fav"));
                }
                Directory.CreateDirectory(defaultdatadir);
                Directory.CreateDirectory(defaultstartupdir);
                return true;
            }
            catch( Exception ex ) {
                if( traces )
                    et.Trace("CheckIXVETRAEnv", ex.Message.ToString(), ERROR);
                // Any failure, such as a denied path, returns false; the constructor then shows an
                // error and exits.
                return false;
            }
        }

        private void exitTSMI_Click(object sender, EventArgs e) {
            if( traces )
                et.Trace("exitTSMI_Click", "module entry");
            // lock whatever is at risk before leaving, unless this exit is forced
            if( AutoLock && !ForcedExit ) {
                // Rescans first so the at-risk items are current, then runs the same handler as
                // the secure-items menu entry.
                ScanForVulnerableFiles();
                secureItemsAtRiskToolStripMenuItem_Click(sender, e);
            }
            // CreateSubKey opens the key, creating it if it is missing, so the position is saved
            // even if the key was removed.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\IXVETRA3.0");
            // Saved as "Top,Left", with Top first; whatever reads LastXY must split it in that
            // order.
            key.SetValue("LastXY", this.Top.ToString() + "," + this.Left.ToString());
            // The audit message records whether the exit was forced, through ForcedExit, or asked
            // for by the user.
            AuditFile.MakeAuditEntry("PROGRAM EXIT", ForcedExit ? "Forced exit" : "Exit requested by user", Environment.UserName.ToString(), traces);
            // The tray icon is hidden before the process ends so no stale icon is left in the
            // notification area.
            notifyIcon1.Visible = false;
            Environment.Exit(0);
        }

        // the icon window has no border: drag it with the left button
        private void Form1_MouseDown(object sender, MouseEventArgs e) {
            // Records where the left button went down, in client coordinates, as the anchor for
            // dragging.
            if( e.Button == MouseButtons.Left )
                lastPoint = new System.Drawing.Point(e.X, e.Y);
        }

        private void Form1_MouseMove(object sender, MouseEventArgs e) {
            if( e.Button == MouseButtons.Left ) {
                // Moves the window by the cursor's offset from the anchor, so the grabbed point
                // stays under the cursor. A press at (10,10) followed by a move to (15,12) shifts
                // the window 5 right and 2 down.
                this.Left += e.X - lastPoint.X;
                this.Top += e.Y - lastPoint.Y;
            }
        }

        private void MouseRightClickMenu(object sender, MouseEventArgs e) {
            // Cursor.Position is in screen coordinates, which ContextMenuStrip.Show(Point)
            // expects.
            if( e.Button == MouseButtons.Right )
                contextMenuStrip1.Show(Cursor.Position);
        }

    }   // Class Form1

}   // namespace IXVETRA

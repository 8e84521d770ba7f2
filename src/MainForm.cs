using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;

namespace NvmeDoctor
{
    /// <summary>
    /// NVMe Doctor - professional window.
    /// Diagnoses, fixes and repairs M.2 / NVMe / SATA SSD cards, and guarantees that the
    /// system disk is never modified by any action.
    ///
    /// Events and layout live here; behaviour is split into the partial files
    /// MainForm.Ui.cs (window construction), MainForm.Scan.cs (scan / repair worker),
    /// MainForm.Events.cs (Drop Events and worker handlers) and MainForm.Tasks.cs (list, status and task start).
    /// </summary>
    public partial class MainForm : Form
    {
        public const string WindowTitle = "NVMe Doctor  |  EvvoLix";
        public MainForm()
        {
            Text = WindowTitle;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Width = 1280;
            Height = 880;
            MinimumSize = new Size(1000, 600);   // never hide the log / progress bar
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg; ForeColor = Theme.Fg; Font = Theme.Ui(9);

            // The licence is loaded before BuildUi and ApplyLicenseUi, which lock buttons
            // according to AppLicense.IsPro.
            AppLicense.Load();   // Pro vs Lite
            BuildUi();
            ApplyLicenseUi();
            // The worker is created after BuildUi, but nothing can start it before the window is
            // shown, so the buttons' handlers never see a null worker.
            worker = new System.ComponentModel.BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += Worker_DoWork;
            worker.ProgressChanged += Worker_ProgressChanged;
            worker.RunWorkerCompleted += Worker_Completed;
            // Every 30 s the disk list is compared with a fresh enumeration; AutoTick skips the
            // poll while a task or a health read runs.
            autoTimer = new Timer();
            autoTimer.Interval = 30000;
            autoTimer.Tick += AutoTick;
            // A 500 ms tick redraws the elapsed / remaining label; SetBusy starts and stops it
            // with each task.
            uiTimer = new Timer();
            uiTimer.Interval = 500;
            uiTimer.Tick += delegate { UpdateTimeLabel(); };
            // Disks are enumerated only once the window is visible, so the log and list exist when
            // LoadDisks writes to them.
            Shown += delegate { LoadDisks(); autoTimer.Start(); };
        }

        #region Fields

        // --- controls ---
        private DarkList list;
        private RichTextBox log;
        private MapPanel map;
        private SlimProgress bar;
        private Label status;
        private Button bDiag, bLoc, bInfo, bHealth, bEvents, bQuick, bFull, bAll, bRefresh, bSave;
        private Button bRepair, bTrim, bRecNames, bRecover, bPersist, bPart, bFormat, bCap, bAct, bStop;
        private ComboBox cbPeriod;
        private Label licChip;
        private SplitContainer main;
        private Timer autoTimer;
        private ScanMetrics lastScan;
        private LocateResult lastLocate;
        private RepairResult lastRepair;
        private bool healthBusy = false;
        private string disksSig = "";

        // --- Drop Events ---
        private DateTime appStart = DateTime.Now;       // baseline for the "Since app opened" period
        /// <summary>
        /// The live poll reads only events after this time, and each poll moves it forward, so the
        /// same event is never announced twice.
        /// </summary>
        private DateTime lastEventCheck = DateTime.Now; // only NEW events are announced
        private bool eventsBusy = false;
        private DateTime eventsSince = DateTime.Now;
        private string eventsPeriodName = "";

        // --- task timing / ETA ---
        private readonly Stopwatch taskWatch = new Stopwatch();
        private Timer uiTimer;
        private int curPct = -1;
        private DateTime lastActivity = DateTime.Now;
        private Label timeLbl;
        private Mode runningMode;
        /// <summary>
        /// Progress bounds for the disk in work, in percent of the whole task; with 4 disks the
        /// third runs from 50 to 75.
        /// </summary>
        private double scanLo = 0, scanHi = 100;          // progress range for the disk currently being processed
        /// <summary>
        /// Set by a diagnosis that found data at risk; Worker_Completed offers the backup once and
        /// then resets the disk number to -1.
        /// </summary>
        private int pendBackDisk = -1; private List<string> pendBackLetters = new List<string>();   // offer a rescue backup after a diagnosis

        // --- background worker / state ---
        private System.ComponentModel.BackgroundWorker worker;
        /// <summary>
        /// Volatile because StopTask on the UI thread reads it to kill the helper process started
        /// by the worker thread.
        /// </summary>
        private volatile Process child;
        private List<DiskItem> disks = new List<DiskItem>();
        private Dictionary<int, double> medians = new Dictionary<int, double>();

        // --- test mode (automated battery) ---
        public static bool Quiet = false;          // no dialogs, no licence popup
        public static readonly System.Text.StringBuilder DebugLog = new System.Text.StringBuilder();
        public static int LogProcessed = 0;        // proves a headless run actually reached the log

        private ToolTip tips = new ToolTip();
        private readonly List<double[]> pctSamples = new List<double[]>();
        private double smoothRate;
        /// <summary>
        /// Non-null only during DoRepair's format step; WipeRaw uses it to mark rewritten baseline
        /// error areas.
        /// </summary>
        private List<double> repairBadGb = null;     // baseline problem areas while a repair rewrites the card

        /// <summary>
        /// SaveTaskReport copies the log from this offset, so each report holds only its own task's
        /// lines.
        /// </summary>
        private int logStart = 0;                                 // text length at task start
        private readonly List<string> trace = new List<string>(); // per-block speed trace for the task report

        #endregion
    }
}

/*
 * Drives the main window through the Ui helper against fake disks and checks the log, grid cells
 * and controls after each job. The constructor registers four disks before any test calls Open, so
 * the first listing sees them. A disk added after Open appears only once AutoTick is called. Jobs
 * start from button presses or from Run and Begin with a Mode, and the assertions read the log
 * text these return. Tests that need a dialog set MainForm.Quiet to false and put it back to true
 * in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace NvmeDoctor.Tests
{
    /// <summary>The window's Lite jobs and the read-only scans, on a host with four disks.</summary>
    [Collection("window")]
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own Ui and disks, and
        /// Dispose tears them down.
        /// </summary>
        readonly Ui ui = new Ui();

        public WindowTests()
        {
            // Disk 0 shows as Protected. Disks 1, 2 and 3 give the three health paths: NVMe keys
            // (temp=308 is shown as Temp 35 C), a SMART list whose attribute 5 value 12 appears as
            // reallocated sectors, and rc. keys.
            ui.Disk(0, 256L << 20, "model=System NVMe", "bus=17", "system=1");
            ui.Disk(1, 2L << 30, "model=Kingston NV2", "bus=17", "vid=0x2646", "serial=NV2S001", "firmware=S7H0",
                "temp=308", "spare=100", "spare_thres=10", "used=2", "hours=120");
            ui.Disk(2, 1L << 30, "model=Crucial MX500", "bus=11", "smart=5:100:100:12,9:98:98:1234");
            ui.Disk(3, 1L << 30, "model=USB Bridge", "bus=7", "rc.Wear=5", "rc.Temperature=40", "rc.PowerOnHours=77", "rc.ReadErrorsTotal=0");
        }

        public void Dispose() { ui.Dispose(); }

        [Fact]
        public void StartListsDisksReadsHealthAndSeesANewDisk()
        {
            ui.Open();
            // Four disks but three cards: the protected system disk is not counted as a card.
            Assert.Contains("Found 4 disk(s), 3 card(s)", ui.Log);
            Assert.Equal("Protected", ui.Cell(0, 4));
            Assert.Equal("Ready", ui.Cell(1, 4));
            Assert.Equal("98% OK", ui.Cell(1, 5));
            Assert.Equal("30% BAD", ui.Cell(2, 5));

            ui.Disk(4, 1L << 30, "model=New Card", "bus=7");
            // AutoTick is called directly with a null sender so the rescan happens now, without
            // waiting for the timer.
            ui.Call("AutoTick", null, EventArgs.Empty);
            Assert.Equal("New Card", ui.Cell(4, 1));
        }

        [Fact]
        public void CardInfoWarnsOfAFalseIdentityAndSize()
        {
            // The model name and vendor ID disagree, and nsbytes claims far more than the 1 GB
            // image, so Info must flag both.
            ui.Disk(5, 1L << 30, "model=Samsung 990 PRO", "bus=17", "vid=0x1987", "nsbytes=2000000000000");
            ui.Open();
            ui.Select(5);
            string log = ui.Press("bInfo");
            Assert.Contains("Vendor ID:    0x1987", log);
            Assert.Contains("!! Model says Samsung but vendor ID is not Samsung", log);
            Assert.Contains("!! Windows size (1 GB) differs from the drive's own report", log);
            // Column 7 carries a short pointer to the log's warnings.
            Assert.Equal("IDENTITY WARNING - see log", ui.Cell(5, 7));
        }

        [Fact]
        public void HealthCheckReadsNvmeSataAndUsbCards()
        {
            ui.Open();
            // One card of each kind: NVMe, SMART and rc. keys.
            ui.Select(1, 2, 3);
            string log = ui.Press("bHealth");
            Assert.Contains("[98% OK]", log);
            Assert.Contains("Temp 35 C", log);
            Assert.Contains("Reallocated sectors 12", log);
            Assert.Contains("=> Software cannot repair this; replace the card.", log);
            Assert.Contains("Wear 5%  |  Temp 40 C  |  Power-on 77 h  |  Read errors 0", log);
            // With rc.Wear=5, the grid shows 95% OK.
            Assert.Equal("95% OK", ui.Cell(3, 5));
        }

        [Fact]
        public void QuickScanIsCleanAndFillsTheMapAndTheTaskReportIsWritten()
        {
            ui.Open();
            ui.Select(1);
            MainForm.Quiet = false;   // the task report and the completed box belong to a normal run
            try
            {
                // Answer arms a handler for the completion box before the press, and Until waits
                // until it reports the box as shown.
                var shown = ui.Answer(DialogResult.OK);
                string log = ui.Press("bQuick");
                Ui.Until(shown);
                Assert.Contains("Surface clean and uniform.", log);
                Assert.Equal("CLEAN", ui.Cell(1, 6));
                Assert.Equal(2, ui.On(delegate { return ((MapPanel)ui.Field("map")).Cells.Count; }));
                // The report path comes from the log line, and the file is read and then deleted
                // so the test leaves nothing behind.
                string report = Regex.Match(log, "Report saved: (.*)").Groups[1].Value;
                Assert.Contains("Task:      Quick scan", File.ReadAllText(report));
                File.Delete(report);
            }
            finally { MainForm.Quiet = true; }
        }

        [Fact]
        public void LiteRefusesTwoCardsAtOnceAndProJobs()
        {
            ui.Open();
            ui.Select(1, 2);
            // The empty log after this mark and the idle worker together show that none of the
            // three clicks started a job.
            int start = ui.Log.Length;
            ui.Click("bQuick");
            ui.Click("bFull");
            ui.Click("bDiag");
            Assert.False(ui.On(delegate { return ((System.ComponentModel.BackgroundWorker)ui.Field("worker")).IsBusy; }));
            Assert.Equal("", ui.Log.Substring(start));
        }

        [Fact]
        public void FullScanOfACardWithoutImageIsUnreadableAndTestAllCoversEveryCard()
        {
            ui.Open();
            // Removing disk 3's image makes the full scan fail to read it.
            File.Delete(ui.Img(3));
            Assert.Contains("Cannot read the card", ui.Run(Mode.Full, 3));
            Assert.Equal("UNREADABLE", ui.Cell(3, 6));

            // Mode.All starts from disk 1 and the callback adds disks 2 and 3, so exactly these
            // three are scanned and disk 0 stays out.
            string log = ui.Run(Mode.All, 1, delegate (WorkArgs a) { a.Disks.Add(2); a.Disks.Add(3); });
            Assert.Contains("--- Disk 1: Kingston NV2", log);
            Assert.Contains("--- Disk 2: Crucial MX500", log);
            Assert.Contains("--- Disk 3: USB Bridge", log);
            Assert.DoesNotContain("--- Disk 0", log);
            Assert.Equal("CLEAN", ui.Cell(2, 6));
            // Surface result (column 6) and health (column 5) are kept apart: a clean scan leaves
            // 30% BAD in place.
            Assert.Equal("30% BAD", ui.Cell(2, 5));
        }

        [Fact]
        public void FaultLocatorOnTheSataCardReportsTheFlashInItsWindow()
        {
            ui.Open();
            MainForm.Quiet = false;   // the report window opens only in a normal run
            try
            {
                var shown = ui.Answer(DialogResult.OK, "FaultLocatorDialog");
                string log = ui.Run(Mode.Locate, 2);
                Ui.Until(shown);
                // The 12 reallocated sectors put the fault in flash memory, and column 7 then
                // names it.
                Assert.Contains("5. Flash memory: FAULT", log);
                Assert.Contains("Reallocated sectors: 12", log);
                Assert.Equal("Flash memory", ui.Cell(2, 7));
                File.Delete(Regex.Match(log, "Report saved: (.*)").Groups[1].Value);
            }
            finally { MainForm.Quiet = true; }
        }

        /// <summary>
        /// Calls Control's protected On method for the event through reflection, which raises the
        /// event without real user input.
        /// </summary>
        static void Raise(Control c, string evt)
        {
            typeof(Control).GetMethod("On" + evt, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Depth-first search that returns the first control whose Text matches exactly, or null if
        /// none does.
        /// </summary>
        static Control Find(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c.Text == text) return c;
                var inner = Find(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        [Fact]
        public void ActivationRefusesBadKeysAndStaysLiteAndTheSupportWindowOpens()
        {
            ui.Open();
            var seen = new List<string>();
            // A 200 ms timer answers the activation dialog twice: first with text that is not a
            // key, then with a well-formed key that fails the signature check. Each round records
            // the ID box and result text, then closes the dialog.
            ui.On(delegate
            {
                var t = new Timer { Interval = 200 };
                t.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms)
                        if (f is ActivationDialog && f.Visible)
                        {
                            Func<string, Control> c = delegate (string n) { return (Control)typeof(ActivationDialog).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); };
                            c("keyBox").Text = seen.Count == 0 ? "not a key" : "NVD1.AAAA.AAAA";
                            ((Button)Find(f, "Activate")).PerformClick();
                            seen.Add(c("idBox").Text + " " + c("result").Text);
                            f.Close();
                            if (seen.Count == 2) t.Stop();
                            return;
                        }
                };
                t.Start();
            });
            // Clicking the license chip and then bAct gives the timer its two dialog rounds.
            ui.On(delegate { Raise((Control)ui.Field("licChip"), "Click"); });
            ui.Click("bAct");
            string id = AppLicense.MachineId;
            Assert.Equal(id + " This is not a valid NVMe Doctor license key.", seen[0]);
            Assert.Equal(id + " The license key is not genuine (signature check failed).", seen[1]);
            // After both refusals the chip still reads LITE and bFormat stays locked.
            Assert.StartsWith("LITE", ui.On(delegate { return ((Label)ui.Field("licChip")).Text; }));
            Assert.True(ui.On(delegate { return ((UiButton)ui.Field("bFormat")).Locked; }));

            var shown = ui.Answer(DialogResult.Cancel, "SupportDialog");
            ui.On(delegate { Raise(Find(ui.Form, "WhatsApp support (QR)"), "Click"); });
            // shown() must be true, meaning the support dialog opened from its text-labelled link.
            Assert.True(shown());
        }

        [Fact]
        public void StopEndsALongFullScan()
        {
            // 512 GB keeps a full scan running long enough to stop it part way.
            ui.Disk(6, 512L << 30, "model=Big Card", "bus=17");
            ui.Open();
            int start = ui.Begin(Mode.Full, 6);
            // Waits for the first map cell, so Stop lands after the scan has begun.
            Ui.Until(delegate { return ui.On(delegate { return ((MapPanel)ui.Field("map")).Cells.Count; }) > 0; });
            ui.Click("bStop");
            string log = ui.Wait(start);
            Assert.Contains("Stopped.", log);
            Assert.Contains("Full scan stopped after", log);
            Assert.Equal("stopped", ui.Cell(6, 6));
        }
    }
}

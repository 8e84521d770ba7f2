/*
 * Runs the Pro disk jobs against image-backed test cards. Each test declares cards with ui.Disk,
 * opens the window, and runs a job on one disk number. It then checks three things: the returned
 * log, the status text in column 7 of that disk's row, and the result as Windows storage reports
 * it through WMI. Steps within a test run in order and lean on earlier ones; for example, the TRIM
 * of D: needs the format that created D:. Partitioned writes a boot sector into an image before
 * the window opens, so that card starts with a volume.
 */
using System;
using System.IO;
using System.Management;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NvmeDoctor.Tests
{
    /// <summary>
    /// The jobs that write to a card through diskpart, raw writes, robocopy and defrag: Pro jobs,
    /// handed to the worker behind the licence check as their buttons hand them.
    /// </summary>
    [Collection("window")]
    public class DiskJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a fresh class instance per test, so each test gets its own instance and
        /// Dispose releases it afterwards.
        /// </summary>
        readonly Ui ui = new Ui();

        public void Dispose() { ui.Dispose(); }

        static string Wmi(string query, string prop)
        {
            // Queries naming a Win32_ class go to root\cimv2; the MSFT_ storage classes live under
            // root\Microsoft\Windows\Storage.
            string scope = query.Contains("Win32_") ? @"\\.\root\cimv2" : @"\\.\root\Microsoft\Windows\Storage";
            using (var s = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query)))
                foreach (ManagementObject o in s.Get()) return Convert.ToString(o[prop]);
            // Null only when the query matched no object; the check after a partition delete
            // relies on this.
            return null;
        }

        /// <summary>One MBR partition from 1 MiB, as a card that already holds a volume.</summary>
        void Partitioned(int n)
        {
            // FileMode.Open needs the image to exist already, so this must follow ui.Disk(n).
            using (var f = new FileStream(ui.Img(n), FileMode.Open))
            {
                // Only sector 0 is rewritten. It becomes a zeroed MBR whose first table entry gets
                // a type byte at 450, start LBA 2048 at 454 and sector count 8192 at 458. With
                // 512-byte sectors that is 1 MiB in and 4 MiB long.
                var mbr = new byte[512];
                mbr[450] = 0x0C;
                BitConverter.GetBytes(2048).CopyTo(mbr, 454);
                BitConverter.GetBytes(8192).CopyTo(mbr, 458);
                // Without the 55 AA boot signature the partition table would not be recognised.
                mbr[510] = 0x55; mbr[511] = 0xAA;
                f.Write(mbr, 0, 512);
            }
        }

        [Fact]
        public void FormatEachMethodShowsThroughWmiAndTrimRetrimsTheVolume()
        {
            // 256L << 20 is 256 MiB. The later asserts show that locked=1 on disk 4 makes its
            // writes fail.
            ui.Disk(1, 256L << 20, "model=Card A", "bus=7");
            ui.Disk(2, 256L << 20, "model=Card B", "bus=7");
            ui.Disk(3, 256L << 20, "model=Card C", "bus=7");
            ui.Disk(4, 256L << 20, "model=Locked Card", "bus=7", "locked=1");
            ui.Open();
            // With WorkArgs left as they are, a format gives GPT and NTFS, and the first card
            // formatted gets D:.
            Assert.Contains("Done. Card is formatted and ready.", ui.Run(Mode.Format, 1));
            Assert.Equal("GPT", Storage.PartStyle(1));
            Assert.StartsWith("D: 2", Storage.Volumes(1));
            Assert.Equal("NTFS", Wmi("SELECT FileSystem FROM Win32_LogicalDisk WHERE DeviceID='D:'", "FileSystem"));

            // The delegate edits the job's WorkArgs before it starts, replacing style, file
            // system, full-format flag and label.
            ui.Run(Mode.Format, 2, delegate (WorkArgs a) { a.Style = "MBR"; a.Fs = "FAT32"; a.FullFormat = true; a.Label = "PHOTOS"; });
            Assert.Equal("Formatted: FAT32 MBR", ui.Cell(2, 7));
            Assert.Equal("MBR", Storage.PartStyle(2));
            // The second card formatted in this test gets E:.
            Assert.Equal("PHOTOS", Wmi("SELECT VolumeName FROM Win32_LogicalDisk WHERE DeviceID='E:'", "VolumeName"));

            // A full wipe still ends in the default NTFS on GPT.
            string log = ui.Run(Mode.Format, 3, delegate (WorkArgs a) { a.WipeAll = true; });
            Assert.Contains("Wipe finished without write errors.", log);
            Assert.Equal("Formatted: NTFS GPT", ui.Cell(3, 7));

            // The locked card's format fails on the write-protect error.
            log = ui.Run(Mode.Format, 4);
            Assert.Contains("The media is write protected.", log);
            Assert.Equal("FORMAT FAILED (card locked/failing?)", ui.Cell(4, 7));

            // This only works because the first format created D:; the log puts "TRIM done." on
            // the line after the TRIM line.
            Assert.Contains("TRIM D: ...\n  TRIM done.", ui.Run(Mode.Trim, 1));
            // Disk 4 never got a volume because its format failed.
            Assert.Contains("No lettered volumes on this disk", ui.Run(Mode.Trim, 4));
        }

        [Fact]
        public void PartitionManagerListsCreatesDeletesAndRefusesTooLargeASize()
        {
            ui.Disk(1, 256L << 20, "model=Card A", "bus=7");
            ui.Open();
            // The DiskItem handed to the dialog comes from the same enumeration that lists the
            // disks.
            var d = ui.On(delegate { return Storage.EnumerateDisks().Find(delegate (DiskItem x) { return x.Number == 1; }); });
            PartitionDialog dlg = null;
            ui.On(delegate { dlg = new PartitionDialog(d); dlg.Show(); });
            // Reads the dialog's private fields by name, so renaming lv, sizeBox, fsBox, labelBox,
            // bCreate or bDelete breaks this test.
            Func<string, object> f = delegate (string name) { return typeof(PartitionDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg); };
            var lv = (ListView)f("lv");
            Func<int> rows = delegate { return ui.On(delegate { return lv.Items.Count; }); };
            try
            {
                Assert.Equal(0, rows());
                // 100 MB, FAT32, labelled DATA, created as if the button were clicked.
                ui.On(delegate { ((TextBox)f("sizeBox")).Text = "100"; ((ComboBox)f("fsBox")).SelectedItem = "FAT32"; ((TextBox)f("labelBox")).Text = "DATA"; ((Button)f("bCreate")).PerformClick(); });
                Assert.Equal(1, rows());
                // Reads columns 1, 2 and 4 of the first row: letter, size, and file system with
                // label.
                Assert.Equal("D:|100 MB|FAT32   \"DATA\"", ui.On(delegate { return lv.Items[0].SubItems[1].Text + "|" + lv.Items[0].SubItems[2].Text + "|" + lv.Items[0].SubItems[4].Text; }));

                var refused = ui.Answer(DialogResult.OK);
                // 1000 MB is more than the 256 MiB card, so the create is refused with a message
                // answered OK and no row is added.
                ui.On(delegate { ((TextBox)f("sizeBox")).Text = "1000"; ((Button)f("bCreate")).PerformClick(); });
                Assert.True(refused());
                Assert.Equal(1, rows());

                // Deleting asks for confirmation first; the Yes answer lets it go ahead.
                var asked = ui.Answer(DialogResult.Yes);
                ui.On(delegate { lv.Items[0].Selected = true; ((Button)f("bDelete")).PerformClick(); });
                Assert.True(asked());
                Assert.Equal(0, rows());
                // Once deleted, WMI lists no partition on disk 1, so Wmi finds no object.
                Assert.Null(Wmi("SELECT * FROM MSFT_Partition WHERE DiskNumber=1", "Size"));

                // The card is GPT and empty now: a create with the same style needs no convert.
                ui.On(delegate { ((TextBox)f("sizeBox")).Text = "0"; ((Button)f("bCreate")).PerformClick(); });
                Assert.Equal(1, rows());
            }
            finally { ui.On(delegate { dlg.Close(); }); }
        }

        [Fact]
        public void CapacityTestPassesAndFailsOnALockedCard()
        {
            ui.Disk(1, 256L << 20, "model=Card A", "bus=7");
            ui.Disk(2, 256L << 20, "model=Locked Card", "bus=7", "locked=1");
            ui.Open();
            // The capacity test reports 256 test blocks on this 256 MiB card.
            Assert.Contains("PASS: all 256 test blocks read back correctly", ui.Run(Mode.CapTest, 1));
            Assert.Contains("Capacity test could not run", ui.Run(Mode.CapTest, 2));
            // The locked card's row shows an error rather than a pass or fail.
            Assert.Equal("CAPACITY TEST ERROR", ui.Cell(2, 7));
        }

        [Fact]
        public void PersistenceTestPassesAndCatchesACardThatReverts()
        {
            ui.Disk(1, 256L << 20, "model=Card A", "bus=7");
            Partitioned(1);
            ui.Open();
            // The snapshot holds the MBR from Partitioned but no markers. Restoring it later
            // undoes every write while keeping that table, which the "present again" line reports.
            byte[] before = File.ReadAllBytes(ui.Img(1));
            Assert.Contains("Markers written and read back right away: 32 of 32", ui.Run(Mode.PersistWrite, 1));
            Assert.Contains("PASS: everything written before the power cycle is still there.", ui.Run(Mode.PersistVerify, 1));

            // A second write run, then the image is put back, as a card that reverts after a power
            // cycle would behave.
            ui.Run(Mode.PersistWrite, 1);
            File.WriteAllBytes(ui.Img(1), before);
            string log = ui.Run(Mode.PersistVerify, 1);
            Assert.Contains("FAIL: none of the written data survived.", log);
            Assert.Contains("A MBR partition table is present again", log);
            Assert.Equal("PERSISTENCE FAILED - reverts after power cycle", ui.Cell(1, 7));
        }

        [Fact]
        public void DiagnoseGivesEachVerdictAndBackupCopiesTheFailingCardsVolume()
        {
            ui.Disk(1, 256L << 20, "model=Good Card", "bus=7");
            // readonly=1 is the software read-only flag that Diagnose clears and reports as fixed.
            ui.Disk(2, 256L << 20, "model=Flagged Card", "bus=7", "readonly=1");
            ui.Disk(3, 256L << 20, "model=Locked Card", "bus=7", "locked=1");
            // Disk 4 carries SMART values and holds volume F:, whose files sit under the host's
            // volumes/F folder.
            ui.Disk(4, 256L << 20, "model=Failing Card", "bus=11", "smart=5:100:100:40", "letter.1=F");
            // Card 3 is left without a partition table.
            foreach (int n in new[] { 1, 2, 4 }) Partitioned(n);
            string vol = Path.Combine(ui.Host, "volumes", "F");
            Directory.CreateDirectory(Path.Combine(vol, "Photos"));
            File.WriteAllText(Path.Combine(vol, "Photos", "a.txt"), "holiday");
            ui.Open();
            Assert.Contains("FAULT:    No fault found.", ui.Run(Mode.Diagnose, 1));
            string log = ui.Run(Mode.Diagnose, 2);
            Assert.Contains("FIXED: Cleared the software read-only flag", log);
            Assert.Contains("FAULT:    No fault found.", log);
            Assert.Contains("FAULT:    The card has locked itself read-only", ui.Run(Mode.Diagnose, 3));

            // The backup offer is answered No, so Diagnose only lists the volumes; the backup runs
            // as its own job below.
            var offered = ui.Answer(DialogResult.No);
            log = ui.Run(Mode.Diagnose, 4);
            Assert.Contains("Data volumes found on this card: F:  -> you will be asked to back them up.", log);
            Ui.Until(offered);

            string dest = Path.Combine(ui.Host, "backup");
            // The delegate sets the destination and picks F: as the one volume to copy.
            log = ui.Run(Mode.Backup, 4, delegate (WorkArgs a) { a.BackupDest = dest; a.BackupLetters.Add("F"); });
            Assert.Contains("Backup of F:\\ finished", log);
            // The copy lands in a Card4_F folder under the destination and keeps its folder tree.
            Assert.Equal("holiday", File.ReadAllText(Path.Combine(dest, "Card4_F", "Photos", "a.txt")));
        }

        [Fact]
        public void RepairAttemptJudgesAHealthyAndALockedCard()
        {
            ui.Disk(1, 256L << 20, "model=Card A", "bus=17", "vid=0x2646");
            ui.Disk(2, 256L << 20, "model=Locked Card", "bus=7", "locked=1");
            ui.Open();
            // Quiet is static and shared by the tests in this collection, so it is set back in
            // finally.
            MainForm.Quiet = false;   // the before / after window opens only in a normal run
            try
            {
                // The answer is aimed at the window named RepairDialog.
                var shown = ui.Answer(DialogResult.OK, "RepairDialog");
                string log = ui.Run(Mode.Repair, 1);
                Ui.Until(shown);
                Assert.Contains("Repair result: REPAIRED", log);
                // The saved report's path follows "Report saved: " in the log; deleting it leaves
                // nothing behind from the run.
                File.Delete(System.Text.RegularExpressions.Regex.Match(log, "Report saved: (.*)").Groups[1].Value);
            }
            finally { MainForm.Quiet = true; }
            // With Quiet back on, the locked card's repair runs without the dialog and is judged
            // not repaired.
            Assert.Contains("Repair result: NOT REPAIRED", ui.Run(Mode.Repair, 2));
            Assert.Equal("Repair: NOT REPAIRED", ui.Cell(2, 7));
        }
    }
}

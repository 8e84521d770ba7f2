/*
 * Holds the worker-thread side of every task. Worker_DoWork re-reads the disks, checks each chosen
 * disk is still present and, for writing or recovery modes, still the same model and size, then
 * hands it to the routine for the mode. The routines reach the UI only through Log, Row and Msg,
 * which queue worker progress messages, and they poll worker.CancellationPending between steps.
 * scanLo and scanHi give each disk, and each step inside a disk, a slice of the 0-100 range that
 * DoScan and WipeRaw report into. DoScan leaves its figures in lastScan, which DoRepair and
 * DoLocate read right after calling it. Raw access goes through NvmeNative handles in FileStreams
 * with buffer size 1, and partitioning goes through diskpart scripts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace NvmeDoctor
{
    public partial class MainForm
    {
        #region Scan / repair worker

        /// <summary>
        /// Entry point of the BackgroundWorker on a pool thread. runningMode is set here, so
        /// StopTask and Worker_Completed know which task is running.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var args = (WorkArgs)e.Argument;
            runningMode = args.Mode;
            // Until the loop narrows it per disk, the whole 0-100 range is the progress slice.
            scanLo = 0;
            scanHi = 100;
            Log("=== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "  " + TaskName(args.Mode) + " ===", Color.Navy);

            // The Events task has no disk list; it only reads the event log.
            if (args.Mode == Mode.Events)
            {
                DoEvents();
                if (worker.CancellationPending) e.Cancel = true;
                return;
            }

            // Disks are enumerated again, so a card unplugged since the list was drawn is reported
            // as gone instead of being used.
            var current = Storage.EnumerateDisks();
            int idx = -1, n = Math.Max(1, args.Disks.Count);
            foreach (int num in args.Disks)
            {
                idx++;
                // Each disk gets an equal slice of the percent range. Example: with 4 disks the
                // third (idx 2) reports between 50 and 75.
                scanLo = 100.0 * idx / n;
                scanHi = 100.0 * (idx + 1) / n;
                if (worker.CancellationPending) break;
                var d = current.Find(delegate (DiskItem x) { return x.Number == num; });
                if (d == null) { Log("Disk " + num + " is gone.", Color.Firebrick); continue; }
                // The system disk is checked again here as well as in Start. It only reaches the
                // read-only modes Health, Info, Quick and Full, so Mode.All also skips it.
                if (d.IsSystem && !ReadOnlyMode(args.Mode))
                {
                    Log("Disk " + num + " is the system disk - this action is not allowed on it.", Color.Gray);
                    continue;
                }
                // Size is shown in decimal GB by integer division, e.g. 512,110,190,592 bytes
                // shows as 512 GB.
                Log("--- Disk " + num + ": " + d.Model + " (" + (d.Size / 1000000000L) + " GB, " + d.Bus + ")", Color.Black);

                // Mode.All runs the health check and then a quick scan on the same disk. Full is
                // the only mode that asks DoScan for a complete pass.
                if (args.Mode == Mode.Health || args.Mode == Mode.All) DoHealth(d);
                if (args.Mode == Mode.Quick || args.Mode == Mode.Full || args.Mode == Mode.All)
                    DoScan(d, args.Mode != Mode.Full);
                if (args.Mode == Mode.Trim) DoTrim(d);
                if (args.Mode == Mode.Info) DoInfo(d);
                if (args.Mode == Mode.Diagnose) DoDiagnose(d);
                if (args.Mode == Mode.Locate) DoLocate(d);
                if (args.Mode == Mode.Backup) DoBackup(d, args);
                if (args.Mode == Mode.Recover || args.Mode == Mode.FsRecover)
                {
                    // For recovery and for every writing mode, the model and size must still match
                    // what was recorded when the task was started. A different card now holding
                    // the same number is skipped.
                    if (d.Model != args.ConfirmModel || d.Size != args.ConfirmSize)
                    {
                        Log("Disk changed since selection - aborted for safety.", Color.Firebrick);
                        continue;
                    }
                    if (args.Mode == Mode.Recover) DoRecover(d, args); else DoFsRecover(d, args);
                }
                if (args.Mode == Mode.PersistWrite || args.Mode == Mode.PersistVerify)
                {
                    if (d.Model != args.ConfirmModel || d.Size != args.ConfirmSize)
                    {
                        Log("Disk changed since selection - aborted for safety.", Color.Firebrick);
                        continue;
                    }
                    if (args.Mode == Mode.PersistWrite) DoPersistWrite(d); else DoPersistVerify(d);
                }
                if (args.Mode == Mode.Format || args.Mode == Mode.CapTest || args.Mode == Mode.Repair)
                {
                    if (d.Model != args.ConfirmModel || d.Size != args.ConfirmSize)
                    {
                        Log("Disk changed since confirmation - aborted for safety.", Color.Firebrick);
                        continue;
                    }
                    if (args.Mode == Mode.Format) DoFormat(d, args);
                    else if (args.Mode == Mode.Repair) DoRepair(d, args);
                    else DoCapTest(d);
                }
                // After each disk the bar is moved to the end of that disk's slice, even when the
                // routine returned early.
                Msg("pct", "", Color.Black, 0, 0, 0, 0, (int)(100.0 * (idx + 1) / n));
            }
            // A stop seen between disks, or one a routine returned on, marks the run as cancelled,
            // so Worker_Completed reports it as stopped.
            if (worker.CancellationPending) e.Cancel = true;
        }

        /// <summary>Counts disk / controller drop and reset events for Harddisk N in the last 24 hours.</summary>
        private int DropEvents(int n)
        {
            int hits = 0;
            try
            {
                // Reads the same System log as ReadDiskEvents but a narrower set: disk IDs 11 and
                // 157 and stornvme 129, within a fixed window of 86,400,000 ms (24 hours).
                string q = "*[System[((Provider[@Name='disk'] and (EventID=11 or EventID=157)) or (Provider[@Name='stornvme'] and EventID=129))"
                         + " and TimeCreated[timediff(@SystemTime) <= 86400000]]]";
                using (var r = new EventLogReader(new EventLogQuery("System", PathType.LogName, q)))
                {
                    EventRecord rec;
                    while (!worker.CancellationPending && (rec = r.ReadEvent()) != null)
                    {
                        string desc = "";
                        try { desc = rec.FormatDescription() ?? ""; } catch { }
                        // The number is followed by a word boundary, so counting disk 1 does not
                        // also count Harddisk10 or Harddisk12 events.
                        if (System.Text.RegularExpressions.Regex.IsMatch(desc, "Harddisk" + n + @"\b")) hits++;
                        rec.Dispose();
                    }
                }
            }
            catch { }
            // A failed query leaves the count at what was reached, zero if nothing was read.
            return hits;
        }

        /// <summary>Re-reads one disk, or returns the copy captured earlier if it has gone.</summary>
        private DiskItem Refetch(int n, DiskItem fallback)
        {
            // Used after diskpart changes a disk, so flags such as IsReadOnly and IsOffline are
            // read fresh. An enumeration failure, or the number no longer being present, returns
            // the copy passed in.
            try
            {
                var cur = Storage.EnumerateDisks();
                var fresh = cur.Find(delegate (DiskItem x) { return x.Number == n; });
                if (fresh != null) return fresh;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Five-step check of one disk that ends in a single verdict. The steps share the disk's
        /// progress slice [dLo, dHi], taken from scanLo and scanHi at entry and reported as
        /// fractions: identity 2-15%, automatic steps 25%, health 35%, scan 35-90%, events 92%.
        /// Example: in a one-disk run the surface scan reports between 35 and 90.
        /// </summary>
        private void DoDiagnose(DiskItem d)
        {
            Color B = Color.FromArgb(200, 30, 30), W = Color.FromArgb(200, 120, 0), G = Color.FromArgb(30, 130, 50);
            int num = d.Number;
            var fixes = new List<string>();
            double dLo = scanLo, dHi = scanHi;
            // The slice is kept in locals because scanLo and scanHi are changed for the scan step,
            // and progress after it must still use the original slice.
            Action<double> progress = delegate (double f) { Msg("pct", "", Color.Black, 0, 0, 0, 0, (int)(dLo + (dHi - dLo) * f)); };
            progress(0.02);

            // 1. Identity - what the card REALLY is.
            Log("Step 1/5  Identity", Color.Navy);
            int idSev;
            // GetInfo marks lines "!" for a warning and "!!" for a serious one; idSev is the
            // identity severity, used in the verdict.
            foreach (string line in Storage.GetInfo(d, out idSev))
            {
                if (line.StartsWith("Model") || line.StartsWith("Vendor") || line.StartsWith("Namespace")
                    || line.StartsWith("Capacity") || line.StartsWith("!") || line.StartsWith("Windows model") || line.StartsWith("Partition"))
                    Log("  " + line, line.StartsWith("!!") ? B : (line.StartsWith("!") ? W : Color.Black));
            }
            // Cancellation is checked between steps. A return here logs no verdict and leaves the
            // details column unchanged.
            if (worker.CancellationPending) return; progress(0.15);

            // 2. Fix soft problems Windows can clear on its own.
            Log("Step 2/5  Safe automatic fixes", Color.Navy);
            if (d.IsReadOnly)
            {
                // With noerr, diskpart continues past a failed command. Whether the flag really
                // cleared is judged by re-reading the disk, not by diskpart's output.
                RunDiskpart("select disk " + num + "\r\nattributes disk clear readonly noerr\r\n");
                d = Refetch(num, d);
                if (!d.IsReadOnly) fixes.Add("Cleared the software read-only flag");
            }
            if (d.IsOffline)
            {
                RunDiskpart("select disk " + num + "\r\nonline disk noerr\r\n");
                d = Refetch(num, d);
                if (!d.IsOffline) fixes.Add("Brought the disk online");
            }
            if (fixes.Count == 0) Log("  Nothing needed fixing at this level.", Color.DimGray);
            foreach (string f in fixes) Log("  FIXED: " + f, G);
            if (worker.CancellationPending) return; progress(0.25);

            // 3. Health (SMART).
            Log("Step 3/5  Health (SMART)", Color.Navy);
            var h = Storage.CheckHealth(d);
            Log("  [" + h.Text + "] " + h.Summary, LevelColor(h.Level));
            foreach (string nn in h.Notes) Log("  - " + nn, LevelColor(h.Level));
            Row(num, 5, h.Text, LevelColor(h.Level));
            progress(0.35);

            // 4. Read-only surface scan.
            Log("Step 4/5  Surface scan (read-only)", Color.Navy);
            // The scan reports into 35-90% of this disk's slice. Afterwards both ends are set to
            // dHi, so any later scan progress for this disk lands at the end.
            scanLo = dLo + (dHi - dLo) * 0.35; scanHi = dLo + (dHi - dLo) * 0.9;
            string scan = DoScan(d, true);
            // DoScan returns STOPPED only after it saw a cancellation, so the diagnosis ends
            // without a verdict.
            if (scan == "STOPPED") return;
            scanLo = dHi; scanHi = dHi;
            if (worker.CancellationPending) return; progress(0.92);

            // 5. Recent drop / reset events.
            Log("Step 5/5  Disconnect history (last 24 hours)", Color.Navy);
            int drops = DropEvents(num);
            Log(drops > 0 ? "  " + drops + " drop/reset event(s) logged for this disk number." : "  No drop/reset events.",
                drops > 0 ? W : G);

            // Verdict.
            string style = Storage.PartStyle(num);
            var letters = Storage.Letters(num);
            string fault, fix, what; Color col = G; bool hasData = false;
            // The checks run in priority order, and the first match sets fault, fix, what and the
            // colour. The order is: false identity, locked read-only, unreadable, bad sectors or
            // critical health, disconnects, slow areas, no partition, healthy. Example: a card
            // with read errors and drop events gets the bad-sector verdict, because drops decide
            // only when scan and health were fine. hasData marks the verdicts where a backup offer
            // is made.
            if (idSev >= 2) { fault = "The card reports a false identity or size (fake / relabelled card, or enclosure problem)."; fix = "NO"; what = "Do not trust this card with real data. Run 'Capacity test' to confirm, then replace it with a genuine card."; col = B; hasData = true; }
            else if (d.IsReadOnly) { fault = "The card has locked itself read-only (write protection by the controller, usually end of life or failing controller). The software flag was cleared but it stays locked."; fix = "NO"; what = "1) Back up the data now (read still works).  2) Replace the card."; col = B; hasData = true; }
            else if (scan == "UNREADABLE") { fault = "The card cannot be read at all: dead controller, or a bad enclosure / cable / port."; fix = "MAYBE"; what = "Try another USB port, cable and enclosure (or a direct M.2 slot). If it still fails, the card is dead: replace it. Data cannot be recovered with this tool."; col = B; }
            else if (h.Level >= 2 || scan == "ERRORS") { fault = (scan == "ERRORS" ? "Bad sectors: parts of the flash memory are physically damaged and unreadable." : "The flash memory is worn out or failing (SMART reports critical health / media errors / low spare)."); fix = "NO (bad flash cannot be repaired by software)"; what = "1) Back up the data now, before it gets worse.  2) Replace the card."; col = B; hasData = true; }
            else if (drops > 0) { fault = "The card disconnects by itself: unstable controller, loose contact or a power problem."; fix = "MAYBE"; what = "Clean the gold contacts, reseat the card, try another slot/port/enclosure. If it still vanishes, replace the card. Copy important data off it soon."; col = W; hasData = true; }
            else if (scan == "SLOW")
            {
                fault = "Some flash areas are very slow (weak cells or no TRIM).";
                // TRIM is tried only when the disk has lettered volumes, because DoTrim works per
                // drive letter. The quick scan is then repeated, and only a CLEAN result upgrades
                // the verdict.
                if (letters.Count > 0)
                {
                    Log("  Trying TRIM, then re-scanning ...", Color.DimGray);
                    DoTrim(d);
                    string scan2 = DoScan(d, true);
                    if (scan2 == "CLEAN") { fix = "YES - fixed by TRIM"; what = "Nothing more to do. Re-test it again in a few days."; col = G; fault = "Slow areas (no TRIM). Repaired."; }
                    else { fix = "PARTLY"; what = "Back up the data, then use Format with 'Wipe every sector' (rewrites all cells) and re-test. If still slow, replace the card."; col = W; hasData = true; }
                }
                else { fix = "PARTLY"; what = "Format with 'Wipe every sector' (this rewrites all cells) and re-test. If still slow, replace the card."; col = W; }
            }
            else if (style == "RAW/none" && letters.Count == 0 && d.Size > 0)
            { fault = "The card is healthy but has no valid partition / file system (empty, or the partition table was damaged)."; fix = "YES"; what = "If it held data you need, use a data-recovery tool first. Otherwise use 'Format / Partition' to prepare it."; col = W; }
            else { fault = "No fault found. The card is healthy and the surface is clean."; fix = "Not needed"; what = "The card is OK to use."; col = G; }

            Log("", Color.Black);
            Log("============ DIAGNOSIS RESULT ============", Color.Navy);
            Log("FAULT:    " + fault, col);
            Log("FIXABLE:  " + fix, col);
            // A Percent below 0 means the health check gave no percentage, so the line is left
            // out.
            if (h.Percent >= 0) Log("HEALTH:   " + h.Percent + "%  (from the card's own wear and error counters)", col);
            Log("WHAT TO DO:  " + what, col);
            // Stores the backup offer that Worker_Completed shows when this task ends. The letters
            // are kept so a backup folder on this same card can be refused.
            if (hasData && letters.Count > 0)
            {
                Log("Data volumes found on this card: " + string.Join(", ", letters.ConvertAll(delegate (string x) { return x + ":"; }).ToArray()) + "  -> you will be asked to back them up.", W);
                pendBackDisk = num; pendBackLetters = letters;
            }
            else if (hasData) Log("No readable volumes with a drive letter - nothing to back up from this tool.", Color.DimGray);
            Row(num, 7, fault, col);
        }

        // ------------------------------------------------------------------ persistence test

        private void DoPersistWrite(DiskItem d)
        {
            // Step 1 of the persistence test. It cleans the disk with diskpart and writes a seeded
            // marker at each offset from PersistState.Offsets. It flushes, reads every marker back
            // at once and, only if all match, saves seed, size, model and time for
            // DoPersistVerify. The write pass reports 0-50% and the read-back pass 50-100%.
            Color B = Color.FromArgb(200, 30, 30), W = Color.FromArgb(200, 120, 0), G = Color.FromArgb(30, 130, 50);
            Log("Persistence test, step 1 of 2: cleaning the card and writing markers ...", Color.Navy);

            // 1. Make the card a clean base, exactly like after using CLEAN.
            string outp = RunDiskpart("select disk " + d.Number + "\r\nattributes disk clear readonly noerr\r\nonline disk noerr\r\nclean\r\n");
            // Only diskpart lines about cleaning, errors or protection are logged. A line is green
            // when it contains 'succe' (as in succeeded), red otherwise.
            foreach (string line in outp.Split('\n'))
            {
                string s = line.Trim();
                if (s.Length == 0) continue;
                if (s.IndexOf("clean", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.IndexOf("protected", StringComparison.OrdinalIgnoreCase) >= 0)
                    Log("  " + s, s.IndexOf("succe", StringComparison.OrdinalIgnoreCase) >= 0 ? G : B);
            }
            // Success is read from diskpart's text 'succeeded in cleaning'. Any other output ends
            // the test before anything is written.
            if (outp.IndexOf("succeeded in cleaning", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Log("The card refused to be cleaned. It is write-protected or failing: replace it.", B);
                Row(d.Number, 7, "PERSISTENCE: card refuses writes", B); return;
            }
            // Give Windows a moment to re-read the now-empty partition table.
            System.Threading.Thread.Sleep(2500);

            // 2. Write a random marker across the card, then verify it from disk right away.
            var st = new PersistState();
            // Each run gets a new seed. Step 2 regenerates the markers from the saved seed and
            // index, which is why the seed goes into the saved state.
            st.Seed = new System.Random().Next(1000, 1000000000);
            st.Size = d.Size; st.Model = d.Model; st.Time = DateTime.UtcNow;
            // Offsets are computed on the size rounded down to whole 512-byte sectors. Step 2
            // makes the same call, so both steps visit the same places.
            long[] offs = PersistState.Offsets(d.Size - d.Size % 512);
            int okNow = 0;
            try
            {
                // The raw handle is opened for writing, and buffer size 1 makes the FileStream
                // pass each read and write straight to the handle.
                using (var h = NvmeNative.OpenRawWrite(d.Number))
                using (var fs = new FileStream(h, FileAccess.ReadWrite, 1, false))
                {
                    Msg("reset", "", Color.Black, d.Number, 0, 0, offs.Length, -1);
                    for (int i = 0; i < offs.Length; i++)
                    {
                        // Stopping here leaves the card cleaned and partly marked, but saves no
                        // state, so the next Persistence Test starts a new run.
                        if (worker.CancellationPending) { Log("Stopped by the user. The card was already cleaned; no test state was saved.", W); return; }
                        fs.Seek(offs[i], SeekOrigin.Begin);
                        byte[] m = PersistState.Marker(st.Seed, i);
                        fs.Write(m, 0, m.Length);
                        // Speed 100 just paints the cell as fine. The percent runs 0-50 over the
                        // write pass, e.g. marker 10 of 40 gives 50*10/40 = 12.
                        Msg("cell", "", Color.Black, d.Number, 0, 100, offs.Length, 50 * (i + 1) / offs.Length);
                    }
                    // Flush(true) also asks the operating system to flush its buffers to the
                    // device before the read-back starts.
                    fs.Flush(true);
                    byte[] probe = new byte[4096];
                    Msg("reset", "", Color.Black, d.Number, 0, 0, offs.Length, -1);
                    for (int i = 0; i < offs.Length; i++)
                    {
                        fs.Seek(offs[i], SeekOrigin.Begin);
                        int r = 0;
                        // Reads until the 4096-byte probe is full or the stream ends. A short read
                        // fails this marker.
                        while (r < probe.Length) { int rr = fs.Read(probe, r, probe.Length - r); if (rr <= 0) break; r += rr; }
                        byte[] m = PersistState.Marker(st.Seed, i);
                        bool ok = r == probe.Length;
                        // Only every 64th byte is compared, and only within the marker's length,
                        // so a 4096-byte marker is checked at 64 positions.
                        for (int k = 0; ok && k < m.Length; k += 64) if (probe[k] != m[k]) ok = false;
                        if (ok) okNow++;
                        Msg("cell", "", Color.Black, d.Number, 0, ok ? 100 : -1, offs.Length, 50 + 50 * (i + 1) / offs.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Could not write to the card: " + ex.Message, B);
                Row(d.Number, 7, "PERSISTENCE: write failed", B); return;
            }
            // Every marker must read back. One miss ends the test here without saving state, since
            // the card already loses data before any power cycle.
            Log("  Markers written and read back right away: " + okNow + " of " + offs.Length, okNow == offs.Length ? G : B);
            if (okNow != offs.Length)
            {
                Log("The card cannot even hold data until the next read: failing. Replace it.", B);
                Row(d.Number, 7, "PERSISTENCE: failed immediately", B); return;
            }
            // The saved state is what makes StartPersist offer the Verify choice on the next
            // press.
            st.Save();
            Log("", Color.Black);
            Log("NEXT: remove the card completely (unplug USB / take it out of the enclosure or slot, or shut the PC down fully), wait 10 seconds,", W);
            Log("      connect it again, press Refresh List, select the card and press Persistence Test again, then choose YES (Verify).", W);
            Row(d.Number, 7, "Persistence: unplug, reconnect, then verify", W);
        }

        /// <summary>
        /// Step 2 of the persistence test. It loads the saved state and refuses a disk whose size
        /// is off by more than 2%. It reads the first 1 KiB for a partition table and checks every
        /// marker. found counts matching markers, and blank counts places where all sampled bytes
        /// are zero. The state is deleted only after a complete check; a stop or a read failure
        /// keeps it for another try.
        /// </summary>
        private void DoPersistVerify(DiskItem d)
        {
            Color B = Color.FromArgb(200, 30, 30), W = Color.FromArgb(200, 120, 0), G = Color.FromArgb(30, 130, 50);
            var st = PersistState.Load();
            if (st == null) { Log("No persistence test is pending. Start step 1 first.", W); return; }
            Log("Persistence test, step 2 of 2: checking the markers after the power cycle ...", Color.Navy);
            // The tolerance is 1/50 of the saved size: a 500 GB saved size allows a difference of
            // up to 10 GB. The model is not compared.
            if (Math.Abs(st.Size - d.Size) > st.Size / 50)
            {
                Log("This card has a different size than the tested one (" + (st.Size / 1000000000L) + " GB vs " + (d.Size / 1000000000L) + " GB). Select the same card.", W);
                return;
            }

            long[] offs = PersistState.Offsets(d.Size - d.Size % 512);
            int found = 0, blank = 0; bool mbr = false, gpt = false;
            try
            {
                using (var h = NvmeNative.OpenRawRead(d.Number))
                using (var fs = new FileStream(h, FileAccess.Read, 1, false))
                {
                    // A leftover partition table would explain the old Windows coming back.
                    byte[] head = new byte[1024];
                    fs.Seek(0, SeekOrigin.Begin);
                    int rr = 0;
                    while (rr < head.Length) { int x = fs.Read(head, rr, head.Length - rr); if (x <= 0) break; rr += x; }
                    // Bytes 510-511 are compared with the MBR signature values, and bytes 512-519
                    // with the GPT header text. Either one means a partition table is present
                    // although step 1 cleaned the disk.
                    mbr = rr >= 512 && head[510] == 0x55 && head[511] == 0xAA;
                    gpt = rr >= 1024 && System.Text.Encoding.ASCII.GetString(head, 512, 8) == "EFI PART";

                    byte[] probe = new byte[4096];
                    Msg("reset", "", Color.Black, d.Number, 0, 0, offs.Length, -1);
                    for (int i = 0; i < offs.Length; i++)
                    {
                        if (worker.CancellationPending) { Log("Stopped.", Color.DimGray); return; }
                        fs.Seek(offs[i], SeekOrigin.Begin);
                        int r = 0;
                        while (r < probe.Length) { int x = fs.Read(probe, r, probe.Length - r); if (x <= 0) break; r += x; }
                        byte[] m = PersistState.Marker(st.Seed, i);
                        // One pass over every 64th byte serves both tests: any mismatch clears ok,
                        // and any nonzero byte clears blankHere. A spot that fails and reads all
                        // zeros counts as blank, not as found.
                        bool ok = r == probe.Length, blankHere = true;
                        for (int k = 0; k < probe.Length; k += 64)
                        {
                            if (ok && probe[k] != m[k]) ok = false;
                            if (probe[k] != 0) blankHere = false;
                        }
                        if (ok) found++; else if (blankHere) blank++;
                        Msg("cell", "", Color.Black, d.Number, 0, ok ? 100 : -1, offs.Length, (int)(100.0 * (i + 1) / offs.Length));
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Could not read the card: " + ex.Message, B);
                return;
            }

            string line = "  Markers found: " + found + " of " + offs.Length + "   (blank areas: " + blank + ")";
            Log(line, found == offs.Length ? G : B);
            if (mbr || gpt)
                Log("  A " + (gpt ? "GPT" : "MBR") + " partition table is present again at the start of the card although the test cleaned it.", B);

            // There are three outcomes: every marker found is a pass, none found means no write
            // survived, and anything between is partial loss.
            if (found == offs.Length)
            {
                Log("PASS: everything written before the power cycle is still there. The card stores data permanently.", G);
                Log("If Windows still brings the old partition back, look elsewhere: another drive with an old boot loader, BIOS boot order, or leftover EFI entry. Unplug all other drives during the install.", W);
                Row(d.Number, 7, "Persistence test PASSED", G);
            }
            else if (found == 0)
            {
                Log("FAIL: none of the written data survived. The card does NOT save writes permanently: it falls back to its old content after a power cycle.", B);
                Log("This is exactly the 'old partition and old Windows come back' fault. It is a controller/firmware or flash failure and cannot be repaired by software. Back up the data and replace the card.", B);
                Row(d.Number, 7, "PERSISTENCE FAILED - reverts after power cycle", B);
            }
            else
            {
                Log("FAIL: only part of the written data survived. The card is losing writes. Replace it.", B);
                Row(d.Number, 7, "PERSISTENCE FAILED - partial loss", B);
            }
            // Reached only after a verdict, so a stopped or failed read leaves the test pending.
            PersistState.Delete();
        }

        // ------------------------------------------------------------- recovery by name (NTFS/exFAT/FAT)

        private void DoFsRecover(DiskItem d, WorkArgs a)
        {
            // The output folder name holds the disk number and the start minute, so repeated runs
            // get separate folders unless they start within the same minute.
            string dest = Path.Combine(a.RecDest, "NVMeDoctor_NameRecovery_Card" + d.Number + "_" + DateTime.Now.ToString("yyyyMMdd-HHmm"));
            try { System.IO.Directory.CreateDirectory(dest); }
            catch (Exception ex) { Log("Cannot create the destination folder: " + ex.Message, Color.Firebrick); return; }
            string drv = Path.GetPathRoot(dest).Substring(0, 1);
            long size = d.Size - d.Size % 512;
            Log("File-system recovery (read-only) -> " + dest + (a.DeletedOnly ? "   [deleted files only]" : ""), Color.Black);
            // FsRecoverer's log levels map to colours by index: 0 gray, 1 amber, 2 red, 3 green.
            Color[] cols = { Color.DimGray, Color.FromArgb(200, 120, 0), Color.Firebrick, Color.FromArgb(30, 130, 50) };
            Action<string, int> log = delegate (string text, int lvl) { Log(text, cols[lvl]); };
            Func<bool> cancelled = delegate { return worker.CancellationPending; };
            // Free space is read from the destination drive's letter. If DriveInfo fails,
            // long.MaxValue is returned, which reports unlimited space.
            Func<long> free = delegate { try { return new System.IO.DriveInfo(drv).AvailableFreeSpace; } catch { return long.MaxValue; } };
            FsRecoverer rec = null;
            try
            {
                using (var hk = NvmeNative.OpenRawRead(d.Number))
                using (var fsk = new FileStream(hk, FileAccess.Read, 1, false))
                {
                    var raw = new RawReader(fsk, size);
                    var touched = new bool[300];
                    Msg("reset", "", Color.Black, d.Number, 0, 0, 300, -1);
                    raw.OnTouch = delegate (long off)
                    {
                        // The disk is split into 300 equal map segments, and the first touch of a
                        // segment lights it once. Example: on a 300 GB disk an offset at 150 GB
                        // gives segment 150; an offset at the very end is capped at 299.
                        int seg = (int)Math.Min(299, off * 300 / Math.Max(1, size));
                        if (touched[seg]) return;
                        touched[seg] = true;
                        Msg("mark", "", Color.Black, d.Number, seg, 100, 300, -1);
                    };
                    rec = new FsRecoverer(raw, size, dest, a.DeletedOnly, log, cancelled, free);
                    rec.Run();
                }
            }
            catch (Exception ex) { Log("Recovery could not read the card: " + ex.Message, Color.Firebrick); return; }
            // rec is set whenever this point is reached, because any exception before or inside
            // Run returns from the catch above.
            Log("=== Name recovery finished ===", Color.Navy);
            Log("  Saved: " + rec.Saved + "   Overwritten (data gone): " + rec.Overwritten + "   Skipped (compressed/encrypted/complex): " + rec.Skipped + "   Failed: " + rec.Failed,
                rec.Saved > 0 ? Color.FromArgb(30, 130, 50) : Color.FromArgb(200, 120, 0));
            if (rec.Saved > 0) Log("Recovered files are in: " + dest + "  (folders 'existing' and 'deleted' keep the original paths)", Color.Black);
            else Log("Nothing recoverable by file index. Try 'Recover files...' (carving).", Color.FromArgb(200, 120, 0));
            Row(d.Number, 7, rec.Saved + " files recovered with names", Color.Black);
        }

        // -------------------------------------------------------------------- data recovery (carving)

        private void DoRecover(DiskItem d, WorkArgs a)
        {
            // Carves files by content from the raw disk. It reads 8 MiB windows in order, tests
            // the start of each 512-byte sector for a header of a chosen type, and asks Carver for
            // the file's length. It then copies that range out through RawReader. Files land in
            // per-kind folders, numbered in the order they are saved, without names or paths.
            Color bad = Color.FromArgb(200, 30, 30), good = Color.FromArgb(30, 130, 50);
            string dest = Path.Combine(a.RecDest, "NVMeDoctor_Recovered_Card" + d.Number + "_" + DateTime.Now.ToString("yyyyMMdd-HHmm"));
            try { System.IO.Directory.CreateDirectory(dest); }
            catch (Exception ex) { Log("Cannot create the destination folder: " + ex.Message, bad); return; }
            string drv = Path.GetPathRoot(dest);
            long size = d.Size - d.Size % 512;
            Log("Recovery scan (read-only) -> " + dest, Color.Black);
            Log("Reading the whole card; this can take a long time. Use Stop to finish early (files found so far are kept).", Color.DimGray);

            // The map gets one cell per 256 MiB read. Example: a 64 GiB disk gives 256 cells, and
            // a disk under 256 MiB still gets 1.
            int segN = (int)Math.Max(1, size / (256L << 20));
            Msg("reset", "", Color.Black, d.Number, 0, 0, segN, -1);

            var counts = new Dictionary<string, int>();
            int found = 0, readErr = 0;
            bool stop = false;
            long nextFree = 0;                  // after a carved file, skip the area it covered
            // A speed cell is sent after every 256 MiB read, timed from the previous cell.
            long lastCellPos = 0; var cellWatch = Stopwatch.StartNew();
            try
            {
                // Two handles: fsk feeds the sequential read into buf, and fsr backs RawReader,
                // which the carver and CopyOut position freely. Carving therefore never moves
                // fsk's position.
                using (var hk = NvmeNative.OpenRawRead(d.Number))
                using (var hr = NvmeNative.OpenRawRead(d.Number))
                using (var fsk = new FileStream(hk, FileAccess.Read, 1, false))
                using (var fsr = new FileStream(hr, FileAccess.Read, 1, false))
                {
                    var raw = new RawReader(fsr, size);
                    byte[] buf = new byte[8 << 20];
                    long pos = 0;
                    while (pos < size && !stop)
                    {
                        if (worker.CancellationPending) break;
                        // Window size is rounded down to whole sectors, and the last window can be
                        // shorter than 8 MiB.
                        int want = (int)Math.Min(buf.Length, size - pos);
                        want -= want % 512;
                        if (want <= 0) break;
                        int got = 0;
                        try
                        {
                            fsk.Seek(pos, SeekOrigin.Begin);
                            while (got < want) { int r = fsk.Read(buf, got, want - got); if (r <= 0) break; got += r; }
                        }
                        catch { readErr++; got = 0; }
                        // A failed window counts one read error and is treated as empty. A window
                        // with less than one sector read is skipped by its full size, so an
                        // unreadable area does not end the scan.
                        if (got < 512) { pos += want; continue; }

                        // Only sector starts are tested; i + 16 <= got keeps every header check
                        // inside the bytes read.
                        for (int i = 0; i + 16 <= got; i += 512)
                        {
                            long off = pos + i;
                            // Sectors inside the span of the last carved file are skipped, so
                            // pieces of that file are not tested as new files.
                            if (off < nextFree) continue;
                            string ext = null, kind = null; long len = -1;
                            try
                            {
                                // Each branch runs only if its type was chosen and the leading
                                // bytes tied to that extension match. The video check looks at
                                // bytes 4-7 instead of the first ones. Carver's length search is
                                // capped (64 MiB for jpg and png, 256 MiB pdf, 512 MiB zip, 8 GiB
                                // mp4). Results under a minimum size (4 KiB jpg, 2 KiB png and
                                // pdf, 1 KiB zip, 100 KiB mp4) are rejected by setting len to -1.
                                byte b0 = buf[i];
                                if (a.RecPhotos && b0 == 0xFF && buf[i + 1] == 0xD8 && buf[i + 2] == 0xFF
                                    && ((buf[i + 3] >= 0xE0 && buf[i + 3] <= 0xEF) || buf[i + 3] == 0xDB || buf[i + 3] == 0xC4 || buf[i + 3] == 0xFE))
                                {
                                    len = Carver.JpegLen(raw, off, 64L << 20); if (len >= 4096) { ext = "jpg"; kind = "photos"; } else len = -1;
                                }
                                else if (a.RecPhotos && b0 == 0x89 && buf[i + 1] == 0x50 && buf[i + 2] == 0x4E && buf[i + 3] == 0x47
                                    && buf[i + 4] == 0x0D && buf[i + 5] == 0x0A && buf[i + 6] == 0x1A && buf[i + 7] == 0x0A)
                                {
                                    len = Carver.PngLen(raw, off, 64L << 20); if (len >= 2048) { ext = "png"; kind = "photos"; } else len = -1;
                                }
                                else if (a.RecDocs && b0 == 0x25 && buf[i + 1] == 0x50 && buf[i + 2] == 0x44 && buf[i + 3] == 0x46 && buf[i + 4] == 0x2D)
                                {
                                    len = Carver.PdfLen(raw, off, 256L << 20); if (len >= 2048) { ext = "pdf"; kind = "documents"; } else len = -1;
                                }
                                else if (a.RecDocs && b0 == 0x50 && buf[i + 1] == 0x4B && buf[i + 2] == 0x03 && buf[i + 3] == 0x04)
                                {
                                    len = Carver.ZipLen(raw, off, 512L << 20); if (len >= 1024) { ext = Carver.ZipExt(raw, off, len); kind = "documents"; } else len = -1;
                                }
                                else if (a.RecVideo && buf[i + 4] == 0x66 && buf[i + 5] == 0x74 && buf[i + 6] == 0x79 && buf[i + 7] == 0x70)
                                {
                                    len = Carver.Mp4Len(raw, off, 8L << 30, size); if (len >= 102400) { ext = "mp4"; kind = "videos"; } else len = -1;
                                }
                            }
                            catch { len = -1; readErr++; }
                            // A Carver exception counts as a read error and the sector is passed
                            // over.
                            if (len <= 0 || ext == null) continue;

                            long fsFree = 0;
                            try { fsFree = new System.IO.DriveInfo(drv.Substring(0, 1)).AvailableFreeSpace; } catch { }
                            // Recovery stops when saving this file would leave less than 100 MiB
                            // free, e.g. a 5 MiB file needs 105 MiB. Free space that cannot be
                            // read counts as 0, which also stops it.
                            if (fsFree < len + (100L << 20))
                            {
                                Log("Destination drive is full - stopping. Free space and run again.", bad);
                                stop = true; break;
                            }
                            string sub = Path.Combine(dest, kind);
                            System.IO.Directory.CreateDirectory(sub);
                            // Names are numbered by files saved so far, e.g. the 7th saved file is
                            // recovered_00007.jpg. A failed save does not use up a number.
                            string outPath = Path.Combine(sub, "recovered_" + (found + 1).ToString("00000") + "." + ext);
                            try
                            {
                                raw.CopyOut(off, len, outPath);
                                // Counted only once saved, so the summary tells the files really written.
                                counts.TryGetValue(ext, out int c); counts[ext] = c + 1;
                                found++;
                                if (found % 25 == 0) Log("  " + found + " files recovered so far ...", Color.DimGray);
                            }
                            catch (Exception ex) { Log("  could not save a " + ext + ": " + ex.Message, bad); }
                            // nextFree moves past the carved range rounded up to whole sectors,
                            // even when saving failed. Example: len 5000 at off skips sectors up
                            // to off + 5120.
                            nextFree = off + ((len + 511) & ~511L);
                        }
                        // pos moves by the bytes actually read, so a window that came back short
                        // resumes where the read ended.
                        pos += got;
                        if (pos - lastCellPos >= (256L << 20))
                        {
                            // Example: 256 MiB read in 2 s gives 128 MB/s. The 0.001 s floor
                            // prevents a division by zero.
                            double mbps = (pos - lastCellPos) / 1048576.0 / Math.Max(0.001, cellWatch.Elapsed.TotalSeconds);
                            lastCellPos = pos; cellWatch.Restart();
                            Msg("cell", "", Color.Black, d.Number, 0, mbps, segN, (int)(100.0 * pos / size));
                        }
                    }
                }
            }
            catch (Exception ex) { Log("Recovery could not read the card: " + ex.Message, bad); return; }

            Log("=== Recovery finished ===", Color.Navy);
            if (found == 0)
            {
                Log("No recoverable files of the chosen types were found. The data may be TRIM-ed/overwritten, stored in other formats, or the card is too damaged.", Color.FromArgb(200, 120, 0));
                // When nothing was saved, the output folder and any empty type folders are
                // removed.
                try { System.IO.Directory.Delete(dest, true); } catch { }
            }
            else
            {
                foreach (var kv in counts) Log("  " + kv.Value + " x ." + kv.Key, Color.Black);
                Log("Total " + found + " file(s) saved to: " + dest, good);
                Log("Check them: carved files can be incomplete if the data was fragmented or partly overwritten. Names and folders are not recoverable.", Color.DimGray);
            }
            if (readErr > 0) Log("Note: " + readErr + " unreadable area(s) were skipped (bad sectors).", Color.FromArgb(200, 120, 0));
            Row(d.Number, 7, found + " files recovered", Color.Black);
        }

        // ------------------------------------------------------------------ rescue backup (robocopy)

        private void DoBackup(DiskItem d, WorkArgs a)
        {
            // Copies each lettered volume of the card with robocopy into its own 'CardN_X' folder
            // under the destination, one volume after another. /E includes subfolders, /COPY:DAT
            // keeps data, attributes and timestamps, and /R:1 /W:1 allow one retry after 1 s on a
            // failing file. /XJ skips junctions, and the two system folders are excluded.
            foreach (string letter in a.BackupLetters)
            {
                if (worker.CancellationPending) return;
                string src = letter + ":\\";
                string dst = Path.Combine(a.BackupDest, "Card" + d.Number + "_" + letter);
                Log("Backing up " + src + " -> " + dst + " ...", Color.Black);
                // The root's backslash is doubled, or it would escape the closing quote.
                var psi = new ProcessStartInfo("robocopy.exe",
                    "\"" + src + "\\\" \"" + dst + "\" /E /COPY:DAT /R:1 /W:1 /XJ /NP /NFL /NDL /XD \"System Volume Information\" \"$RECYCLE.BIN\"");
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                using (var p = Process.Start(psi))
                {
                    // child lets StopTask kill robocopy from the UI thread. It is cleared once the
                    // process has exited.
                    child = p;
                    // All output is read before WaitForExit, so a full output pipe cannot hold
                    // robocopy up.
                    string outp = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    child = null;
                    if (worker.CancellationPending) { Log("  Backup stopped by the user.", Color.Gray); return; }
                    foreach (string line in outp.Split('\n'))
                    {
                        string s = line.Trim();
                        if (s.StartsWith("Files :") || s.StartsWith("Dirs :") || s.StartsWith("Bytes :") || s.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0)
                            Log("  " + s, s.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0 ? Color.Firebrick : Color.Black);
                    }
                    // robocopy exit codes below 8 report copies, extra or mismatched files without
                    // failures. Codes of 8 and above mean some files or folders could not be
                    // copied.
                    if (p.ExitCode < 8)
                        Log("  Backup of " + src + " finished (some files may have been skipped if the card is damaged).", Color.FromArgb(30, 130, 50));
                    else
                        Log("  Backup had errors (robocopy code " + p.ExitCode + "). The card is failing; copy again from another port, or use a recovery tool.", Color.Firebrick);
                }
            }
        }

        /// <summary>
        /// Logs every identity line with the same '!!' and '!' colouring as the diagnosis. It flags
        /// the details column when the identity severity is 2 or more.
        /// </summary>
        private void DoInfo(DiskItem d)
        {
            int idSev;
            var lines = Storage.GetInfo(d, out idSev);
            foreach (string line in lines)
                Log("  " + line, line.StartsWith("!!") ? Color.FromArgb(200, 30, 30) : (line.StartsWith("!") ? Color.FromArgb(200, 120, 0) : Color.Black));
            if (idSev >= 2) Row(d.Number, 7, "IDENTITY WARNING - see log", Color.Firebrick);
        }

        /// <summary>
        /// Runs diskpart with a script in a uniquely named temp file and returns everything it
        /// printed. Callers judge success by searching that text, since no exit code is read. child
        /// is set so StopTask can kill diskpart. The script file is deleted in finally, even when
        /// the process cannot be started.
        /// </summary>
        private string RunDiskpart(string script)
        {
            string f = Path.Combine(Path.GetTempPath(), "nvmedoctor-" + Guid.NewGuid().ToString("N") + ".txt");
            // ASCII text, with one diskpart command per line as the callers build it.
            File.WriteAllText(f, script, System.Text.Encoding.ASCII);
            try
            {
                var psi = new ProcessStartInfo("diskpart.exe", "/s \"" + f + "\"");
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                using (var p = Process.Start(psi))
                {
                    child = p;
                    string outp = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    child = null;
                    return outp;
                }
            }
            finally { try { File.Delete(f); } catch { } }
        }

        /// <summary>
        /// Builds one diskpart script: select, clear read-only, online, clean, convert to the
        /// chosen style, one primary partition, format, assign a letter. With WipeAll the first
        /// four commands run alone first, then WipeRaw zeroes the disk, and a fresh script repeats
        /// select and clean before the rest. Returns true only when the output shows the format
        /// finished.
        /// </summary>
        private bool DoFormat(DiskItem d, WorkArgs a)
        {
            Log("Erasing and partitioning disk " + d.Number + " (" + a.Style + ", " + a.Fs + ", label '" + a.Label + "') ...", Color.FromArgb(170, 20, 20));
            // ' quick' is added unless a full format was chosen. The label sits in double quotes,
            // which is why StartDestructive refuses labels containing a quote.
            string fsarg = "format fs=" + a.Fs.ToLowerInvariant() + " label=\"" + a.Label + "\"" + (a.FullFormat ? "" : " quick");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("select disk " + d.Number);
            sb.AppendLine("attributes disk clear readonly noerr");
            sb.AppendLine("online disk noerr");
            sb.AppendLine("clean");
            // With 'wipe every sector' the partition table is cleared first, then every sector
            // is overwritten with zeros before the card is partitioned again.
            string cleanOut = "";
            // A failed clean before the wipe is only logged; the wipe still runs, and only a false
            // from WipeRaw ends the format.
            if (a.WipeAll)
            {
                cleanOut = RunDiskpart(sb.ToString());
                if (cleanOut.IndexOf("succeeded in cleaning", StringComparison.OrdinalIgnoreCase) < 0)
                    Log("  Could not clear the partition table first; trying the wipe anyway.", Color.Firebrick);
                if (!WipeRaw(d))
                {
                    Row(d.Number, 7, worker.CancellationPending ? "wipe stopped" : "WIPE FAILED", Color.Firebrick);
                    return false;
                }
                // The wipe changed the partition table behind Windows' back, so release and
                // re-read the disk before the real script runs, or its picture is stale.
                sb = new System.Text.StringBuilder();
                sb.AppendLine("select disk " + d.Number);
                sb.AppendLine("clean");
            }
            sb.AppendLine("convert " + a.Style.ToLowerInvariant());
            sb.AppendLine("create partition primary");
            sb.AppendLine(fsarg);
            sb.AppendLine("assign");
            string outp = RunDiskpart(sb.ToString());
            foreach (string line in outp.Split('\n'))
            {
                string trim = line.Trim();
                if (trim.Length == 0 || trim.StartsWith("Microsoft DiskPart") || trim.StartsWith("Copyright") || trim.StartsWith("On computer")) continue;
                bool isErr = trim.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                          || trim.IndexOf("write protected", StringComparison.OrdinalIgnoreCase) >= 0
                          || (trim.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0);
                Log("  " + trim, isErr ? Color.Firebrick : Color.Black);
            }
            // Success means the output has either the 'successfully formatted' line, or both '100
            // percent' and a successful assign.
            bool success = outp.IndexOf("successfully formatted", StringComparison.OrdinalIgnoreCase) >= 0
                        || (outp.IndexOf("100 percent", StringComparison.OrdinalIgnoreCase) >= 0
                            && outp.IndexOf("DiskPart successfully assigned", StringComparison.OrdinalIgnoreCase) >= 0);
            if (success)
            {
                Log("Done. Card is formatted and ready.", Color.FromArgb(30, 130, 50));
                Row(d.Number, 7, "Formatted: " + a.Fs + " " + a.Style, Color.Black);
            }
            else
            {
                Log("Format did NOT complete. If it says write protected / media is read-only, or the old partitions come back after reboot, the card's controller has locked itself: replace the card.", Color.Firebrick);
                Row(d.Number, 7, "FORMAT FAILED (card locked/failing?)", Color.Firebrick);
            }
            return success;
        }

        /// <summary>Overwrites the whole card with zeros, window by window, with live progress.</summary>
        private bool WipeRaw(DiskItem d)
        {
            // Size is rounded down to 4 KiB and split into at most 400 windows of equal size, each
            // a multiple of 4 KiB, with one map cell per window. Example: 500,000,000,000 bytes
            // gives 1863 windows by the 256 MiB rule, capped to 400 windows of 1,250,000,896
            // bytes; the last window is shorter.
            long size = d.Size - (d.Size % 4096);
            int seg = (int)Math.Max(1, Math.Min(400, size / (256L << 20) + 1));
            long perSeg = (size + seg - 1) / seg;
            perSeg += (4096 - perSeg % 4096) % 4096;
            Msg("reset", "", Color.Black, d.Number, 0, 0, seg, -1);
            Log("Writing zeros to every sector (" + (size / 1000000000L) + " GB) - watch the Surface map ...", Color.Black);
            Row(d.Number, 6, "wiping", Color.DimGray);
            int badZones = 0;
            try
            {
                using (Microsoft.Win32.SafeHandles.SafeFileHandle h = NvmeNative.OpenRawWrite(d.Number, true))
                using (FileStream fs = new FileStream(h, FileAccess.ReadWrite, 1, false))
                {
                    // A 4 MiB block of zeros is written again and again, and every write length is
                    // a multiple of 4096.
                    byte[] zeros = new byte[4 << 20];
                    for (long done = 0; done < size; )
                    {
                        if (worker.CancellationPending) { Log("Stopped.", Color.DimGray); return false; }
                        long end = Math.Min(size, done + perSeg);
                        long off = done;
                        int fails = 0, errsHere = 0;
                        Stopwatch sw = Stopwatch.StartNew();
                        // A seek failure at the window start marks the window as failed and skips
                        // all its writes.
                        try { fs.Seek(done, SeekOrigin.Begin); } catch { fails++; }
                        while (off < end && fails == 0 && !worker.CancellationPending)
                        {
                            int chunk = (int)Math.Min(zeros.Length, end - off);
                            chunk -= chunk % 4096;
                            if (chunk <= 0) break;
                            try { fs.Write(zeros, 0, chunk); off += chunk; }
                            catch
                            {
                                // One bad sector inside a window must not end the wipe: skip
                                // past it and keep going, so every area is still rewritten.
                                fails++; errsHere++; badZones++;
                                off += chunk;
                                // After a failed write, writing goes on from the next chunk. If
                                // even that seek fails, the window ends with fails still set.
                                try { fs.Seek(off, SeekOrigin.Begin); fails = 0; } catch { break; }
                                // More than 100 failed chunks in total ends this window. The check
                                // after the window then ends the wipe.
                                if (badZones > 100) break;   // the whole card is unwritable
                            }
                        }
                        sw.Stop();
                        // The speed counts every byte the window passed over, including chunks
                        // that failed.
                        double mbps = sw.Elapsed.TotalSeconds > 0 ? (off - done) / 1048576.0 / sw.Elapsed.TotalSeconds : 0;
                        bool errSeg = fails > 0 || errsHere > 0;
                        double gbPos = done / 1073741824.0, gbEnd = end / 1073741824.0;
                        // A window is marked for recheck when a baseline problem position from
                        // DoRepair falls inside it, with 0.01 GB slack on both sides. repairBadGb
                        // is null outside a repair.
                        bool retest = repairBadGb != null && repairBadGb.Exists(delegate (double g) { return g >= gbPos - 0.01 && g <= gbEnd + 0.01; });
                        // Map codes: -1 for an area the card refused to write, -2 for a rewritten
                        // baseline problem area. A write error takes precedence over a recheck.
                        if (errSeg) { mbps = -1; Log("  PROBLEM at " + gbPos.ToString("0.00") + " GB: the card refused to write this area.", Color.Firebrick); }
                        else if (retest) { mbps = -2; Log("  Problem area at " + gbPos.ToString("0.00") + " GB was rewritten OK - the card should remap it; the final scan will confirm.", Color.FromArgb(60, 150, 230)); }
                        // Progress is placed by the window's end inside the caller's scanLo-scanHi
                        // slice.
                        Msg("cell", "", Color.Black, d.Number, 0, mbps, seg, (int)(scanLo + (scanHi - scanLo) * end / size));
                        // Too many write errors: the card cannot be wiped.
                        if (badZones > 100) { Log("Too many write errors - the card cannot be wiped.", Color.Firebrick); return false; }
                        // done moves by the full window size even when the inner loop stopped
                        // early. A pending stop is caught at the top of the next pass.
                        done += perSeg;
                    }
                    fs.Flush();
                }
            }
            catch (Exception ex)
            {
                Log("Wipe could not run: " + ex.Message + " (card locked, in use, or disappeared)", Color.Firebrick);
                return false;
            }
            Log(badZones == 0
                ? "Wipe finished without write errors."
                : "Wipe finished with " + badZones + " write error(s) (bad areas).",
                badZones == 0 ? Color.FromArgb(30, 130, 50) : Color.Firebrick);
            // Returns true even when some areas failed. Only a stop, more than 100 failures or a
            // failure to open or run the wipe returns false, so DoFormat still partitions a card
            // with some bad areas.
            return true;
        }

        /// <summary>
        /// Copies health and scan figures into a RepairSnap, so the state before and after a repair
        /// can be compared. Without scan metrics, the scan fields keep their defaults.
        /// </summary>
        private RepairSnap Snap(HealthResult h, ScanMetrics sm, DiskItem d, string kind)
        {
            var s = new RepairSnap();
            s.HasSmart = h.HasSmart;
            // Spare is -1, meaning unknown, when there is no SMART data or no spare threshold.
            s.Spare = (h.HasSmart && h.SpareThres > 0) ? h.Spare : -1;
            s.SpareThres = h.SpareThres;
            s.Used = h.Used;
            s.Percent = h.Percent;
            s.CritWarn = h.CritWarn;
            s.MediaErrors = h.MediaErrors;
            s.ReadOnly = d.IsReadOnly;
            s.DiskBytes = d.Size;
            s.ScanKind = kind;
            if (sm != null)
            {
                s.Errors = sm.Errors;
                s.Slow = sm.Slow;
                s.Blocks = sm.Blocks;
                s.Unreadable = sm.Unreadable;
                s.Median = sm.Median;
                // ErrGb is copied into a new list, so the snapshot does not share the scan's list.
                s.ErrGb = new List<double>(sm.ErrGb);
            }
            return s;
        }

        /// <summary>
        /// Guided repair attempt: a before/after compare with a plain-English verdict.
        /// Wipes every sector (which is what convinces the controller to swap bad blocks
        /// from its spare flash), repartitions, then scans the card again and reports
        /// whether the numbers actually improved.
        /// </summary>
        private void DoRepair(DiskItem d, WorkArgs a)
        {
            // Progress within the disk's slice: baseline scan 2-10%, wipe and format 12-55%, full
            // scan 58-93%.
            int num = d.Number;
            double dLo = scanLo, dHi = scanHi;
            double span = dHi - dLo;
            Action<double> progress = delegate (double f) { Msg("pct", "", Color.Black, 0, 0, 0, 0, (int)(dLo + span * f)); };
            lastRepair = null;
            Log("Repair attempt: 1) baseline  2) write every sector + format  3) full scan  4) before / after report", Color.Navy);
            progress(0.01);

            // The disk is re-read first, so the baseline starts from current flags and size.
            d = Refetch(num, d);
            HealthResult h1 = Storage.CheckHealth(d);
            scanLo = dLo + span * 0.02; scanHi = dLo + span * 0.10;
            Log("Step 1: baseline (health and quick scan) ...", Color.Black);
            string bScan = DoScan(d, true);
            if (bScan == "STOPPED" || worker.CancellationPending) return;
            // lastScan holds the ScanMetrics that the DoScan call above just created.
            var before = Snap(h1, lastScan, d, "quick sample");

            // The repair reformats as NTFS on GPT with label CARD, as a quick format after a full
            // wipe, whatever args held before.
            a.Fs = "NTFS"; a.Style = "GPT"; a.Label = "CARD"; a.FullFormat = false; a.WipeAll = true;
            // Estimate at 200 MB/s with a 10 s floor. Example: 1 TB gives 5000 s, shown as 83
            // minutes, and 16 GB gives 80 s, shown as 80 seconds.
            double wipeSec = Math.Max(10, d.Size / 200000000.0);
            Log("Step 2: writing zeros to every sector, then formatting (about " + (wipeSec < 90 ? Math.Round(wipeSec) + " seconds" : Math.Round(wipeSec / 60.0) + " minutes") + " at 200 MB/s; slower cards take longer) ...", Color.Black);
            scanLo = dLo + span * 0.12; scanHi = dLo + span * 0.55;
            // WipeRaw reads repairBadGb to mark rewritten problem areas. The finally clears it, so
            // later wipes outside a repair mark nothing.
            repairBadGb = before.ErrGb == null ? null : new List<double>(before.ErrGb);
            if (repairBadGb != null && repairBadGb.Count > 0)
                Log("The baseline found " + repairBadGb.Count + " problem area(s); they are outlined on the Surface map while they are rewritten.", Color.Black);
            bool formatted;
            try { formatted = DoFormat(d, a); }
            finally { repairBadGb = null; }
            if (worker.CancellationPending) return;
            progress(0.57);

            d = Refetch(num, d);
            RepairSnap after;
            // A full scan runs only when the format succeeded. Otherwise the after state holds
            // health only, with scan kind 'not run'.
            if (formatted)
            {
                scanLo = dLo + span * 0.58; scanHi = dLo + span * 0.93;
                Log("Step 3: full read of the whole card ...", Color.Black);
                string aScan = DoScan(d, false);
                if (aScan == "STOPPED" || worker.CancellationPending) return;
                var h2 = Storage.CheckHealth(d);
                after = Snap(h2, lastScan, d, "full scan");
            }
            else
            {
                var h2 = Storage.CheckHealth(d);
                after = Snap(h2, null, d, "not run");
            }
            // Any later progress for this disk lands at the end of its slice.
            scanLo = dHi; scanHi = dHi;

            lastRepair = RepairJudge.Judge(before, after, formatted, num, d.Model);
            Color col = lastRepair.Verdict == "REPAIRED" ? Color.FromArgb(30, 130, 50)
                      : lastRepair.Verdict == "PARTLY" ? Color.FromArgb(200, 120, 0)
                      : Color.FromArgb(200, 30, 30);
            Log("Repair result: " + lastRepair.Verdict + " - " + lastRepair.Headline, col);
            Log("  " + lastRepair.Advice, Color.Black);
            Row(num, 7, "Repair: " + lastRepair.Verdict, col);
        }

        /// <summary>
        /// Writes unique data across the whole card, then reads it back. A card with a
        /// faked (relabelled) capacity wraps around and fails here, which no SMART tool reports.
        /// </summary>
        private void DoCapTest(DiskItem d)
        {
            Log("Capacity test: cleaning disk, then writing/verifying test blocks across the whole card ...", Color.FromArgb(170, 20, 20));
            // The clean's output is not checked; problems show up in the raw writes or in the
            // read-back.
            RunDiskpart("select disk " + d.Number + "\r\nattributes disk clear readonly noerr\r\nonline disk noerr\r\nclean\r\n");
            // A pause before the raw handle is opened, like the one in the persistence test, so
            // Windows can re-read the emptied disk.
            System.Threading.Thread.Sleep(2000);

            // Up to 256 test spots, spread from offset 0 to the last whole MiB. Example: a 64 GiB
            // disk gives 256 blocks at 257 MiB steps, the last at 65,535 MiB, which is the card's
            // final MiB.
            long size = d.Size - (d.Size % (1 << 20));       // multiple of 1 MiB
            int blocks = (int)Math.Min(256, size / (1 << 20));           // up to 256 spots
            long[] offs = new long[blocks];
            for (int i = 0; i < blocks; i++)
            {
                offs[i] = ((size - (1 << 20)) / (blocks - 1)) * i;
                offs[i] -= offs[i] % (1 << 20);
            }
            Msg("reset", "", Color.Black, d.Number, 0, 0, blocks, -1);

            int bad = 0;
            long firstBad = -1;
            try
            {
                using (Microsoft.Win32.SafeHandles.SafeFileHandle h = NvmeNative.OpenRawWrite(d.Number))
                using (FileStream fs = new FileStream(h, FileAccess.ReadWrite, 1, false))
                {
                    // 1 MiB blocks. Every block is written before any is read back, so if a later
                    // write landed on an earlier block's storage, that earlier block fails the
                    // check.
                    byte[] data = new byte[1 << 20];
                    byte[] readBack = new byte[1 << 20];
                    for (int i = 0; i < blocks; i++)
                    {
                        if (worker.CancellationPending) { Log("Stopped.", Color.DimGray); return; }
                        // Filling by block index gives each block different bytes. The verify pass
                        // regenerates them instead of keeping every block in memory.
                        Fill(data, i);
                        fs.Seek(offs[i], SeekOrigin.Begin);
                        fs.Write(data, 0, data.Length);
                        Msg("cell", "", Color.Black, d.Number, 0, 100, blocks, (int)(50.0 * (i + 1) / blocks));
                    }
                    fs.Flush();
                    // Read every block back and compare it with the data that was written.
                    Msg("reset", "", Color.Black, d.Number, 0, 0, blocks, -1);
                    for (int i = 0; i < blocks; i++)
                    {
                        if (worker.CancellationPending) { Log("Stopped.", Color.DimGray); return; }
                        Fill(data, i);
                        fs.Seek(offs[i], SeekOrigin.Begin);
                        int got = 0;
                        while (got < readBack.Length)
                        {
                            int r = fs.Read(readBack, got, readBack.Length - got);
                            if (r <= 0) break;
                            got += r;
                        }
                        bool same = got == readBack.Length;
                        // Two bytes of every 4 KiB are compared (offsets k and k+17), 512 bytes
                        // per block.
                        if (same)
                        {
                            // Compare a deterministic sample to keep reads fast.
                            for (int k = 0; k < readBack.Length; k += 4096)
                                if (readBack[k] != data[k] || readBack[k + 17] != data[k + 17]) { same = false; break; }
                        }
                        if (!same) { bad++; if (firstBad < 0) firstBad = offs[i]; }
                        // The verify pass reports from 50 up toward 100, after the write pass used
                        // 0-50.
                        Msg("cell", "", Color.Black, d.Number, 0, same ? 100 : -1, blocks, 50 + (int)(50.0 * i / blocks));
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Capacity test could not run: " + ex.Message + " (card locked, in use, or disappeared)", Color.Firebrick);
                Row(d.Number, 7, "CAPACITY TEST ERROR", Color.Firebrick);
                return;
            }

            if (bad == 0)
            {
                Log("PASS: all " + blocks + " test blocks read back correctly across " + (size / 1000000000L) + " GB. Capacity looks real.", Color.FromArgb(30, 130, 50));
                Log("The card is now empty/unpartitioned - use Format / Partition to prepare it.", Color.DimGray);
                Row(d.Number, 7, "Capacity test PASSED", Color.Black);
            }
            else
            {
                Log("FAIL: " + bad + " of " + blocks + " test blocks were corrupted (first at " + (firstBad / 1073741824.0).ToString("0.0") + " GiB). The card is FAKE-capacity or defective. Do not use it.", Color.Firebrick);
                Row(d.Number, 7, "CAPACITY TEST FAILED - fake/defective", Color.Firebrick);
            }
        }

        /// <summary>
        /// A seeded Random gives the same bytes for the same index on each call, which the verify
        /// pass relies on. Example: index 2 uses seed 2*7919+13 = 15851.
        /// </summary>
        private static void Fill(byte[] buf, int seed)
        {
            var rnd = new Random(seed * 7919 + 13);
            rnd.NextBytes(buf);
        }

        /// <summary>
        /// Levels of 0 and below are green, 1 is amber, 2 and above are red.
        /// </summary>
        private static Color LevelColor(int lvl)
        {
            if (lvl >= 2) return Color.FromArgb(200, 30, 30);
            return lvl == 1 ? Color.FromArgb(200, 120, 0) : Color.FromArgb(30, 130, 50);
        }

        /// <summary>
        /// Logs the health result and sets column 5 to the health text. Column 7 gets the short
        /// detail, or the first note, or is emptied.
        /// </summary>
        private void DoHealth(DiskItem d)
        {
            var r = Storage.CheckHealth(d);
            Color c = LevelColor(r.Level);
            Log("[" + r.Text + "]", c);
            if (r.Summary.Length > 0) Log("  " + r.Summary, Color.Black);
            foreach (string n in r.Notes) Log("  - " + n, c);
            if (r.Level >= 2) Log("  => Software cannot repair this; replace the card.", c);
            Row(d.Number, 5, r.Text, c);
            Row(d.Number, 7, r.Short.Length > 0 ? r.Short : (r.Notes.Count > 0 ? r.Notes[0] : ""), Color.Black);
        }

        /// <summary>Sequential read-only scan. Returns CLEAN, SLOW, ERRORS, UNREADABLE or STOPPED.</summary>
        private string DoScan(DiskItem d, bool quick)
        {
            // Quick mode reads a 32 MiB window at the start of every 1 GiB, and full mode reads
            // every 256 MiB stretch end to end. Example: a 500 GiB disk gives 500 map cells in
            // quick mode and 2000 in full mode.
            long size = d.Size;
            long chunk = quick ? (32L << 20) : (256L << 20);   // quick = 32 MiB windows every 1 GiB
            long stride = quick ? (1L << 30) : (256L << 20);
            int segCount = (int)((size + stride - 1) / stride); // what the map will show
            Msg("reset", "", Color.Black, d.Number, 0, 0, segCount, -1);
            Log("Read-only surface scan (" + (quick ? "quick sampling" : "full") + ") ...", Color.Black);
            Row(d.Number, 6, "scanning", Color.DimGray);
            var speeds = new List<double>();
            var badPositions = new List<string>();
            int errors = 0;
            string result;
            ScanMetrics metrics = new ScanMetrics();
            // lastScan is replaced at the start, so a caller reading it after a stop gets this
            // scan's metrics, not the previous scan's.
            lastScan = metrics;
            double worstWindow = 0;   // slowest single window, in seconds
            try
            {
                using (Microsoft.Win32.SafeHandles.SafeFileHandle h = NvmeNative.OpenRawRead(d.Number))
                using (FileStream fs = new FileStream(h, FileAccess.Read, 1, false))
                {
                    // 1 MiB read buffer, and every read length is a multiple of 4 KiB.
                    byte[] buf = new byte[1 << 20];
                    int seg = 0;
                    for (long start = 0; start < size; start += stride, seg++)
                    {
                        if (worker.CancellationPending) break;
                        long len = Math.Min(chunk, size - start);
                        long read = 0;
                        int fails = 0;
                        Stopwatch sw = Stopwatch.StartNew();
                        try { fs.Seek(start, SeekOrigin.Begin); }
                        catch { fails++; }
                        while (read < len && fails == 0 && !worker.CancellationPending)
                        {
                            int want = (int)Math.Min(buf.Length, len - read);
                            want -= want % 4096;
                            if (want <= 0) break;
                            try
                            {
                                int r = fs.Read(buf, 0, want);
                                if (r <= 0) break;
                                read += r;
                            }
                            catch
                            {
                                // One unreadable area must not end the scan: record it,
                                // step past it and keep scanning the rest of the card.
                                fails++;
                                // At most 20 errors are logged, 10 positions go into the summary,
                                // and 300 into ErrGb, which DoRepair later passes to WipeRaw.
                                if (errors < 20)
                                    Log("  PROBLEM at " + (((start + read) / 1073741824.0).ToString("0.00")) + " GB: read error (outlined on the Surface map).", Color.Firebrick);
                                if (badPositions.Count < 10) badPositions.Add(((start + read) / 1073741824.0).ToString("0.00") + " GB");
                                if (metrics.ErrGb.Count < 300) metrics.ErrGb.Add((start + read) / 1073741824.0);
                                // The failed request's length is counted as read and the stream is
                                // repositioned past it, so the scan goes on. The error count and a
                                // -1 speed entry are recorded for it.
                                read += want;
                                try { fs.Seek(start + read, SeekOrigin.Begin); }
                                catch { break; }
                                fails = 0;
                                errors++;
                                speeds.Add(-1);
                            }
                        }
                        sw.Stop();
                        // The slowest window's time is kept and stored as MaxBlockSec.
                        if (sw.Elapsed.TotalSeconds > worstWindow) worstWindow = sw.Elapsed.TotalSeconds;
                        double mbps = sw.Elapsed.TotalSeconds > 0 ? (read / 1048576.0) / sw.Elapsed.TotalSeconds : 0;
                        // fails is still set only when a seek failed, either at the window start
                        // or after a read error.
                        if (fails > 0) { errors++; mbps = -1; }
                        if (mbps > 0) speeds.Add(mbps);
                        Msg("cell", "", Color.Black, d.Number, 0, mbps, segCount, (int)(scanLo + (scanHi - scanLo) * start / size));
                        // More than 200 errors stops this card's scan. The result below is still
                        // computed from what was read.
                        if (errors > 200) { Log("Too many read errors - aborting this card.", Color.Firebrick); break; }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Cannot read the card: " + ex.Message, Color.Firebrick);
                Row(d.Number, 6, "UNREADABLE", Color.FromArgb(200, 30, 30));
                metrics.Unreadable = true; metrics.Error = ex.Message; metrics.Result = "UNREADABLE";
                return "UNREADABLE";
            }

            // A stop takes priority over the figures gathered so far.
            if (worker.CancellationPending)
            {
                Log("Stopped.", Color.DimGray);
                Row(d.Number, 6, "stopped", Color.DimGray);
                return "STOPPED";
            }

            // Only positive speeds count, so the -1 entries for errors and windows with no data
            // are left out.
            var ok = speeds.FindAll(delegate (double x) { return x > 0; });
            if (ok.Count == 0)
            {
                Row(d.Number, 6, "UNREADABLE", Color.FromArgb(200, 30, 30));
                Log("No data could be read.", Color.Firebrick);
                metrics.Unreadable = true; metrics.Result = "UNREADABLE";
                return "UNREADABLE";
            }
            ok.Sort();
            // The median is the upper middle value for an even count, and a window is slow below a
            // quarter of it. Example: a median of 800 MB/s makes every window under 200 MB/s slow.
            double median = ok[ok.Count / 2];
            double min = ok[0];
            int slow = ok.FindAll(delegate (double x) { return x < median * 0.25; }).Count;

            metrics.Median = median; metrics.Min = min; metrics.Slow = slow; metrics.Errors = errors; metrics.Blocks = ok.Count;
            metrics.MaxBlockSec = worstWindow;
            Log(string.Format("  Blocks: {0}  Median: {1:N0} MB/s  Min: {2:N0} MB/s  Slow blocks: {3}", ok.Count, median, min, slow), Color.Black);
            // Result order: any read error gives ERRORS, otherwise any slow window gives SLOW,
            // otherwise CLEAN.
            if (errors > 0)
            {
                Log("  Read errors: " + errors + ". First bad areas: " + string.Join(", ", badPositions.ToArray()), Color.Firebrick);
                Log("  Bad sectors = worn or failing flash. Do not trust this card.", Color.Firebrick);
                result = "ERRORS";
                Row(d.Number, 6, result, Color.FromArgb(200, 30, 30));
            }
            else if (slow > 0)
            {
                Log("  No read errors, but some areas are very slow (weak cells). TRIM may help.", Color.FromArgb(200, 120, 0));
                result = "SLOW";
                Row(d.Number, 6, result, Color.FromArgb(200, 120, 0));
            }
            else
            {
                Log("  Surface clean and uniform.", Color.FromArgb(30, 130, 50));
                result = "CLEAN";
                Row(d.Number, 6, result, Color.FromArgb(30, 130, 50));
            }
            metrics.Result = result;
            return result;
        }

        /// <summary>
        /// Gathers evidence for Locator.Analyze: identity severity, health, a quick scan in 15-85%
        /// of the disk's slice, and counts per event ID from the last 24 hours. The result is kept
        /// in lastLocate for the dialog in Worker_Completed.
        /// </summary>
        private void DoLocate(DiskItem d)
        {
            int num = d.Number;
            double dLo = scanLo, dHi = scanHi;
            Action<double> progress = delegate (double f) { Msg("pct", "", Color.Black, 0, 0, 0, 0, (int)(dLo + (dHi - dLo) * f)); };

            lastLocate = null;
            Log("Collecting evidence from the card (identity, health, surface, Windows events) ...", Color.Black);
            progress(0.03);
            d = Refetch(num, d);
            int idSev;
            // Only the identity severity is used; the info lines are discarded.
            Storage.GetInfo(d, out idSev);
            if (worker.CancellationPending) return;
            progress(0.10);

            var h = Storage.CheckHealth(d);
            Row(num, 5, h.Text, LevelColor(h.Level));
            if (worker.CancellationPending) return;
            progress(0.15);

            scanLo = dLo + (dHi - dLo) * 0.15; scanHi = dLo + (dHi - dLo) * 0.85;
            string scan = DoScan(d, true);
            scanLo = dHi; scanHi = dHi;
            if (scan == "STOPPED" || worker.CancellationPending) return;
            // lastScan holds this scan's metrics, and they are taken into sm before anything else
            // can run a new scan.
            var sm = lastScan;
            progress(0.88);

            // Windows log events for this drive in the last 24 hours.
            var inp = new LocateInput();
            inp.Disk = d;
            inp.Health = h;
            inp.IdentityWarn = idSev;
            inp.Scan = sm;
            try
            {
                DateTime since = DateTime.Now.AddHours(-24);
                foreach (EventRow e in ReadDiskEvents(since, delegate { return worker.CancellationPending; }))
                {
                    // Events whose disk number could not be read (-1) are counted for this disk as
                    // well.
                    if (e.Disk != num && e.Disk != -1) continue;
                    switch (e.Id)
                    {
                        case 157: inp.Vanished++; break;
                        case 129: inp.Reset++; break;
                        case 11: inp.CtrlErr++; break;
                        case 51: inp.Paging++; break;
                        case 153: inp.Retried++; break;
                        case 7: inp.BadBlock++; break;
                    }
                }
            }
            catch { }

            // If the log could not be read, the counts gathered so far are analysed.
            lastLocate = Locator.Analyze(inp);
            string report = lastLocate.ToReport();
            // The report is echoed to the log line by line, coloured by its ': FAULT', ': SUSPECT'
            // or ': OK' markers. The title line and blank lines are skipped.
            foreach (string raw in report.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("NVMe Doctor")) continue;
                Color c = line.Contains(": FAULT") ? Color.FromArgb(200, 30, 30)
                        : line.Contains(": SUSPECT") ? Color.FromArgb(200, 120, 0)
                        : line.Contains(": OK") ? Color.FromArgb(30, 130, 50)
                        : (line.StartsWith("MOST LIKELY") || line.StartsWith("WHAT TO DO") ? Color.Black : Color.DimGray);
                Log(line, c);
            }
            Row(num, 7, lastLocate.Headline, Color.Black);
        }

        private void DoTrim(DiskItem d)
        {
            // Find lettered volumes on this disk via the storage provider.
            var letters = new List<string>();
            try
            {
                // Queries the Windows storage WMI namespace for this disk's partitions.
                var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                scope.Connect();
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_Partition WHERE DiskNumber=" + d.Number)))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        long dl = Storage.GetLong(o, "DriveLetter");
                        // DriveLetter comes back as a character code, and 0 means the partition
                        // has no letter.
                        if (dl > 0) letters.Add(((char)dl).ToString());
                    }
                }
            }
            catch (Exception ex) { Log("Cannot list volumes: " + ex.Message, Color.Firebrick); return; }

            if (letters.Count == 0) { Log("No lettered volumes on this disk (nothing to TRIM).", Color.DimGray); return; }
            foreach (string letter in letters)
            {
                Log("TRIM " + letter + ": ...", Color.Black);
                // defrag with /L runs a retrim of that volume only, one volume at a time.
                var psi = new ProcessStartInfo("defrag.exe", letter + ": /L");
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
                using (var p = Process.Start(psi))
                {
                    // child lets StopTask kill defrag. A stop is checked after it exits.
                    child = p;
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    child = null;
                    if (worker.CancellationPending) { Log("  TRIM stopped by the user.", Color.Gray); return; }
                    Log(p.ExitCode == 0 ? "  TRIM done." : ("  defrag exit code " + p.ExitCode), p.ExitCode == 0 ? Color.FromArgb(30, 130, 50) : Color.Firebrick);
                }
            }
        }

        #endregion
    }
}

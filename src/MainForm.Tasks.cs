/*
 * Covers the UI-thread side of tasks: filling and refreshing the disk list, writing to the log and
 * list cells, starting, stopping and timing tasks, and the licence gates. Start, StartRecoverMode,
 * StartPersist and StartDestructive check the selection, build a WorkArgs, call SetBusy(true) and
 * run the worker. Msg, Log and Row are how worker code reaches the UI, through ReportProgress.
 * AutoTick reloads the list when the disk signature changes; otherwise it polls health and new
 * events in the background. SetPct, EstimateRemaining and UpdateTimeLabel share curPct, pctSamples
 * and smoothRate, which SetBusy(true) resets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace NvmeDoctor
{
    public partial class MainForm
    {
        #region List management

        /// <summary>
        /// Rebuilds the list from a fresh enumeration, keeping the selection by disk number. It
        /// stores the new signature so AutoTick stops seeing a change, then starts a health
        /// refresh. If the enumeration fails, the list stays empty and the previous disks list is
        /// kept.
        /// </summary>
        public void LoadDisks()
        {
            // remember which are selected
            var checkedNums = new List<int>();
            // Selection is remembered by the disk number in each item's Tag, not by row position.
            foreach (ListViewItem it in list.SelectedItems) checkedNums.Add((int)it.Tag);

            list.Items.Clear();
            try { disks = Storage.EnumerateDisks(); }
            catch (Exception ex) { AppendLog("Could not list disks: " + ex.Message, Color.Firebrick); return; }
            // The signature is stored with the list, so AutoTick compares later enumerations
            // against what is shown.
            disksSig = DiskSignature(disks);

            int cards = 0;
            foreach (var d in disks)
            {
                var it = new ListViewItem(d.Number.ToString());
                it.UseItemStyleForSubItems = false;
                it.SubItems.Add(d.Model);
                it.SubItems.Add((d.Size / 1000000000L) + " GB");
                it.SubItems.Add(d.Bus);
                // Column indexes are fixed: 4 State, 5 Health and 6 Scan, filled later by SetRow,
                // and 7 Details. The system disk's row is muted and marked for read-only checks.
                it.SubItems.Add(d.IsSystem ? "Protected" : "Ready");
                it.SubItems.Add("-");
                it.SubItems.Add("-");
                it.SubItems.Add(d.IsSystem ? "System disk - read-only checks only (Card Info, Health, Scan)" : "");
                it.Tag = d.Number;

                Color fg = d.IsSystem ? Theme.Muted : Theme.Fg;
                foreach (ListViewItem.ListViewSubItem sub in it.SubItems) sub.ForeColor = fg;

                if (!d.IsSystem) cards++;
                list.Items.Add(it);
            }
            // The available count leaves out disks flagged as system.
            AppendLog("Found " + disks.Count + " disk(s), " + cards + " card(s) available for testing.", Color.DimGray);
            if (cards == 0)
                AppendLog("No external card detected. Connect a card (for example in a Type-C enclosure); the list updates by itself.", Color.FromArgb(200, 120, 0));

            // restore the selection
            foreach (ListViewItem it in list.Items)
                if (checkedNums.Contains((int)it.Tag)) it.Selected = true;

            // Health runs on a pool thread, so the list appears before SMART data is read.
            RefreshHealthAsync();
        }

        /// <summary>
        /// Example: disks 0 and 2 give '0|ModelA|512110190592;2|ModelB|1000204886016;'. Any change
        /// in count, number, model or size changes the string.
        /// </summary>
        private static string DiskSignature(List<DiskItem> ds)
        {
            // number + model + size, enough to notice a change without a full rewrite.
            var sb = new System.Text.StringBuilder();
            // Order follows the enumeration, so the same disks returned in another order also
            // count as a change.
            foreach (var d in ds) sb.Append(d.Number).Append('|').Append(d.Model).Append('|').Append(d.Size).Append(';');
            return sb.ToString();
        }

        /// <summary>Reads SMART health for every disk on a background thread.</summary>
        private void RefreshHealthAsync()
        {
            // healthBusy prevents overlapping refreshes and makes AutoTick skip while one runs. It
            // is cleared in finally.
            if (healthBusy) return;
            healthBusy = true;
            // The pool thread works on a copy, so LoadDisks replacing the disks list does not
            // disturb the loop.
            var snap = new List<DiskItem>(disks);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    foreach (var d in snap)
                    {
                        HealthResult h = Storage.CheckHealth(d);
                        // dd and the other locals are new on each pass, so each queued delegate
                        // updates its own disk.
                        var dd = d;
                        string detail = h.Short.Length > 0 ? h.Short : (h.Notes.Count > 0 ? h.Notes[0] : "");
                        string full = h.Summary.Length > 0 ? h.Summary : detail;
                        // Disks labelled 'NO SMART' are greyed instead of getting a level colour.
                        Color col = (h.Label == "NO SMART") ? Color.DimGray : LevelColor(h.Level);
                        MethodInvoker m = delegate
                        {
                            SetRow(dd.Number, 5, h.Text, col);
                            // For the system disk, the details cell is overwritten only when there
                            // is a detail, so its read-only note stays otherwise.
                            if (!dd.IsSystem || detail.Length > 0)
                            {
                                SetRow(dd.Number, 7, (dd.IsSystem ? "System  ·  " : "") + detail, Color.Black);
                                // The tooltip turns each '  |  ' in the summary into a line break.
                                SetTip(dd.Number, 7, (dd.IsSystem ? "System disk  |  " : "") + full.Replace("  |  ", "\r\n"));
                            }
                        };
                        // BeginInvoke throws once the window handle is gone, and that update is
                        // then dropped.
                        try { BeginInvoke(m); } catch { }
                    }
                }
                catch { }
                finally { healthBusy = false; }
            });
        }

        private void AutoTick(object s, EventArgs e)
        {
            // Skips while a task or a health refresh runs.
            if (worker.IsBusy || healthBusy) return;
            // More than one open form means a dialog is showing, so the list is not rebuilt
            // underneath it.
            if (System.Windows.Forms.Application.OpenForms.Count > 1) return;   // dialog open
            string sig = "";
            try { sig = DiskSignature(Storage.EnumerateDisks()); } catch { return; }
            // A change reloads the list, and that reload starts the health refresh itself, so this
            // tick stops here.
            if (sig != disksSig) { LoadDisks(); return; }       // something was plugged / unplugged
            RefreshHealthAsync();                   // same disks: refresh their health
            CheckNewEventsAsync();                  // surprise removals / bad blocks while the app is open
        }
        #endregion

        #region Logging / status

        private void AppendLog(string text, Color c)
        {
            // Selects just the appended text to colour it, then moves the caret to the end and
            // scrolls. The selection length counts the text without the '\n'.
            int start = log.TextLength;
            log.AppendText(text + "\n");
            log.Select(start, text.Length);
            log.SelectionColor = Theme.Map(c);
            log.Select(log.TextLength, 0);
            log.ScrollToCaret();
        }

        private void SetRow(int disk, int col, string text, Color c)
        {
            foreach (ListViewItem it in list.Items)
            {
                if ((int)it.Tag == disk)
                {
                    // Matches the row by the disk number in Tag; a disk that is not in the list is
                    // ignored.
                    it.SubItems[col].Text = text;
                    // Colour only the evidence columns; the name columns stay readable.
                    if (col == 5 || col == 6) it.SubItems[col].ForeColor = Theme.Map(c);
                    list.Invalidate();
                    return;
                }
            }
        }
        private void SetTip(int disk, int col, string tip)
        {
            foreach (ListViewItem it in list.Items)
            {
                if ((int)it.Tag == disk)
                {
                    it.SubItems[col].Tag = tip;   // DarkList shows this as a styled tooltip
                    return;
                }
            }
        }
        #endregion

        #region Task plumbing

        /// <summary>
        /// Ignored when no task runs or a stop is already pending.
        /// </summary>
        private void StopTask()
        {
            if (!worker.IsBusy || worker.CancellationPending) return;

            // A formatting run that is stopped half way ends with no valid partition or file
            // system on the card, which looks (and in Windows behaves) exactly like a failure.
            // Warn first so the next state is expected, not a surprise.
            if ((runningMode == Mode.Format || runningMode == Mode.CapTest || runningMode == Mode.PersistWrite)
                && !MainForm.Quiet
                && MessageBox.Show(this,
                    "Stopping now can leave the card without a valid partition or file system.\r\n\r\nStop anyway?",
                    "Stop " + TaskName(runningMode), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // CancelAsync only sets CancellationPending; the worker stops at its next check.
            worker.CancelAsync();
            bStop.Enabled = false;
            status.Text = "Stopping ... finishing the current step";
            status.ForeColor = Theme.Amber;
            // Kill a running helper process (diskpart, robocopy, defrag) so the task does not
            // wait for it to finish; the work thread then exits through the normal cancel path.
            var p = child;
            // child is read once into p, because the worker thread can clear it at any moment. A
            // process that already exited is left alone.
            if (p != null) { try { if (!p.HasExited) p.Kill(); } catch { } }
        }

        private static string Fmt(double sec)
        {
            // Negative, NaN or infinite input shows as 00:00. Examples: 125 s gives '02:05', and
            // 3725 s gives '1:02:05'.
            if (sec < 0 || double.IsNaN(sec) || double.IsInfinity(sec)) sec = 0;
            TimeSpan t = TimeSpan.FromSeconds(Math.Round(sec));
            return t.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("{0:00}:{1:00}", t.Minutes, t.Seconds);
        }

        private static string TaskName(Mode m)
        {
            switch (m)
            {
                case Mode.Health: return "Health check";
                case Mode.Quick: return "Quick scan";
                case Mode.Full: return "Full scan";
                case Mode.All: return "Test of all cards";
                case Mode.Trim: return "Trim";
                case Mode.Events: return "Drop events check";
                case Mode.Info: return "Card info";
                case Mode.Format: return "Format";
                case Mode.CapTest: return "Capacity test";
                case Mode.Diagnose: return "Diagnosis";
                case Mode.Backup: return "Backup";
                case Mode.Recover: return "Deep recover";
                case Mode.FsRecover: return "Smart recover";
                case Mode.PersistWrite: return "Persistence test (step 1 of 2)";
                case Mode.PersistVerify: return "Persistence test (verification)";
                case Mode.Locate: return "Fault Locator";
                case Mode.Repair: return "Repair attempt";
                default: return "Task";
            }
        }

        private void SetPct(int p)
        {
            // Clamped to 0-100, and only a rise is stored. Each rise is sampled with the elapsed
            // time for EstimateRemaining.
            p = Math.Max(0, Math.Min(100, p));
            if (p > curPct)
            {
                curPct = p;
                pctSamples.Add(new double[] { taskWatch.Elapsed.TotalSeconds, curPct });
            }
            bar.Indeterminate = false;
            bar.Value = curPct;
        }

        /// <summary>Estimated seconds remaining for the running task.</summary>
        private double EstimateRemaining(double el)
        {
            // Starts from the whole-task average, then prefers a recent rate: the first sample
            // taken within the last 120 s and at least 10 s before the latest rise. Example: at
            // 195 s and 50%, with samples (90 s, 30%) and (190 s, 50%), the rate is
            // (50-30)/(190-90) = 0.2 %/s. smoothRate then blends each new rate in at 10%.
            double rate = curPct / Math.Max(1.0, el);          // overall average %/s
            double lastRise = el;                              // "now"
            if (pctSamples.Count > 0) lastRise = pctSamples[pctSamples.Count - 1][0];
            for (int i = 0; i < pctSamples.Count; i++)
            {
                var s = pctSamples[i];
                if (el - s[0] <= 120.0 && lastRise - s[0] >= 10.0 && curPct > s[1])
                { rate = (curPct - s[1]) / (lastRise - s[0]); break; }
            }
            smoothRate = smoothRate <= 0 ? rate : (smoothRate * 0.9 + rate * 0.1);
            double sinceRise = el - lastRise;
            // Remaining time at the smoothed rate, less the time since the last rise: in the
            // example above, 50/0.2 - 5 = 245 s. After a stall longer than 1.5 times the expected
            // time per percent, it becomes (100 - pct) times the stall, e.g. 10 s stalled at 50%
            // gives 500 s.
            double remaining = (100 - curPct) / Math.Max(1e-6, smoothRate) - sinceRise;
            // If we have been stuck since the last sample, stretch out instead of shrinking.
            if (sinceRise > 1.5 / Math.Max(1e-6, smoothRate)) remaining = (100 - curPct) * sinceRise;
            // The estimate is never allowed below 5% of the rate-based time, so it cannot reach
            // zero while work is left.
            return Math.Max(remaining, (100 - curPct) / Math.Max(1e-6, smoothRate) * 0.05);
        }

        private void UpdateTimeLabel()
        {
            // Called every 500 ms by uiTimer while a task runs, and once from SetBusy(true).
            var t = taskWatch.Elapsed; double el = t.TotalSeconds;
            double since = (DateTime.Now - lastActivity).TotalSeconds;
            string upd = "  Update " + (int)since + "s ago";
            // A full estimate needs at least 1% and 3 s. curPct of -1, meaning no percent reported
            // yet, shows that no estimate exists.
            if (curPct >= 1 && el >= 3)
            {
                double rem = EstimateRemaining(el);
                timeLbl.Text = string.Format("{0}%  Elapsed {1}  Remaining ~{2}  Total ~{3}", curPct, Fmt(el), Fmt(rem), Fmt(el + rem)) + upd;
            }
            else if (curPct >= 0) timeLbl.Text = curPct + "%  Elapsed " + Fmt(el) + "  Remaining: calculating..." + upd;
            else timeLbl.Text = "Working...  Elapsed " + Fmt(el) + "  No time estimate for this task" + upd;
            // After 45 s without any worker message the status shows a warning. Once messages
            // resume, an amber status goes back to muted.
            if (worker.IsBusy && since > 45)
            {
                status.Text = "No update for " + Fmt(since) + ": a slow card, or the task may be stuck. Use Stop if this continues.";
                status.ForeColor = Theme.Amber;
            }
            else if (status.ForeColor.ToArgb() == Theme.Amber.ToArgb()) status.ForeColor = Theme.Muted;
        }

        /// <summary>
        /// Enables the buttons when busy is false and disables them when it is true; Stop works the
        /// other way round. Starting a task resets timing, percent, ETA samples, the speed trace
        /// and logStart, which the task report uses.
        /// </summary>
        private void SetBusy(bool busy)
        {
            bRefresh.Enabled = bHealth.Enabled = bQuick.Enabled = bFull.Enabled = bAll.Enabled = bTrim.Enabled = bEvents.Enabled = bSave.Enabled = !busy;
            bInfo.Enabled = bFormat.Enabled = bCap.Enabled = bDiag.Enabled = bRecover.Enabled = bRecNames.Enabled = bPersist.Enabled = bPart.Enabled = !busy;
            bStop.Enabled = busy;
            map.Active = busy;
            map.Invalidate();
            if (busy)
            {
                // logStart marks where this task's log begins, so SaveTaskReport copies only the
                // new text.
                taskWatch.Restart(); curPct = -1; pctSamples.Clear(); smoothRate = 0; trace.Clear(); logStart = log.TextLength; lastActivity = DateTime.Now;
                bar.Value = 0; bar.Indeterminate = true; status.ForeColor = Theme.Muted; status.Text = "Running ...";
                uiTimer.Start(); UpdateTimeLabel();
            }
            else { uiTimer.Stop(); taskWatch.Stop(); bar.Indeterminate = false; }
        }
        #endregion

        #region Starting tasks / reports

        /// <summary>
        /// The checks run in order: worker idle, Pro licence for the deeper modes, exactly one disk
        /// for Locate, and one disk at most for a Lite quick scan. Other modes collect the selected
        /// disks, or every disk when allCards is set, leaving out the system disk unless the mode
        /// is read-only.
        /// </summary>
        private void Start(Mode mode, bool allCards)
        {
            if (worker.IsBusy) return;
            if ((mode == Mode.Full || mode == Mode.All || mode == Mode.Diagnose || mode == Mode.Locate || mode == Mode.Trim)
                && !ProOnly(TaskName(mode))) return;
            if (mode == Mode.Locate && list.SelectedItems.Count != 1) { MessageBox.Show("Select exactly ONE card in the list.", "NVMe Doctor"); return; }
            if (!AppLicense.IsPro && mode == Mode.Quick && list.SelectedItems.Count > 1)
            { ProOnly("Scanning several cards at once"); return; }
            var a = new WorkArgs();
            a.Mode = mode;
            if (mode == Mode.Events)
            {
                eventsSince = PeriodStart();
                // The combo text becomes the period name that DoEvents prints and checks for
                // 'Since'.
                eventsPeriodName = cbPeriod.SelectedItem.ToString();
            }
            if (mode != Mode.Events)
            {
                foreach (ListViewItem it in list.Items)
                {
                    int num = (int)it.Tag;
                    var d = disks.Find(delegate (DiskItem x) { return x.Number == num; });
                    if (d == null) continue;
                    if (d.IsSystem && !ReadOnlyMode(mode)) continue;   // system disk only via info/health/scan
                    // allCards ignores the selection; Test All Cards and Drop Events pass it.
                    if (!allCards && !it.Selected) continue;
                    a.Disks.Add(num);
                }
                if (a.Disks.Count == 0) { MessageBox.Show("Select one or more cards in the list first (the system disk cannot be used).", "NVMe Doctor"); return; }
            }
            // Only the full scan asks for confirmation here, because it reads the whole card.
            if (mode == Mode.Full && MessageBox.Show("A full scan reads the whole card and can take a long time. Continue?", "NVMe Doctor", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            SetBusy(true);
            worker.RunWorkerAsync(a);
        }

        /// <summary>Data recovery: requires one selected card and a destination folder.</summary>
        private void StartRecover()
        {
            StartRecoverMode(false);
        }

        /// <summary>Content carving (false) or file-system recovery with original names (true).</summary>
        private void StartRecoverMode(bool fsMode)
        {
            // One disk, not the system disk, and a destination chosen in the dialog. The disk's
            // model and size are recorded so Worker_DoWork can refuse if another card holds this
            // number when the task runs.
            if (worker.IsBusy) return;
            if (!ProOnly(fsMode ? "Smart Recover" : "Deep Recover")) return;
            if (list.SelectedItems.Count != 1) { MessageBox.Show("Select exactly ONE card in the list.", "NVMe Doctor"); return; }
            int num = (int)list.SelectedItems[0].Tag;
            var d = disks.Find(delegate (DiskItem x) { return x.Number == num; });
            if (d == null || d.IsSystem) { MessageBox.Show("That disk is protected (system disk).", "NVMe Doctor"); return; }

            var args = new WorkArgs();
            args.Mode = fsMode ? Mode.FsRecover : Mode.Recover;
            // Model and size are taken from the list as it is shown and checked again on the
            // worker thread.
            args.Disks.Add(num); args.ConfirmModel = d.Model; args.ConfirmSize = d.Size;
            using (var dlg = new RecoverDialog(d, fsMode))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                args.DeletedOnly = dlg.DeletedOnly.Checked;
                args.RecDest = dlg.Dest.Text; args.RecPhotos = dlg.Photos.Checked; args.RecDocs = dlg.Docs.Checked; args.RecVideo = dlg.Video.Checked;
            }
            // GetPathRoot gives e.g. 'E:\' for a local folder. An empty or one-character root,
            // such as '\' for a rooted path without a drive, is refused.
            string root = Path.GetPathRoot(args.RecDest);
            if (string.IsNullOrEmpty(root) || root.Length < 2) { MessageBox.Show("Choose a folder on a local drive.", "NVMe Doctor"); return; }
            // never write back onto the card being recovered
            var mounts = Storage.Letters(num);
            // The destination's letter, upper-cased, is compared with the letters listed for this
            // disk.
            if (mounts.Contains(root.Substring(0, 1).ToUpperInvariant()))
            { MessageBox.Show("That folder is on the card being recovered. Choose another drive.", "NVMe Doctor"); return; }

            SetBusy(true);
            worker.RunWorkerAsync(args);
        }

        /// <summary>
        /// Modes allowed on the system disk; Start and Worker_DoWork skip it for every other mode.
        /// </summary>
        private static bool ReadOnlyMode(Mode m)
        {
            return m == Mode.Health || m == Mode.Info || m == Mode.Quick || m == Mode.Full;
        }

        /// <summary>Opens the Partition Manager for exactly one selected disk.</summary>
        private void StartPartitions()
        {
            if (worker.IsBusy) return;
            if (!ProOnly("Partition Manager")) return;
            if (list.SelectedItems.Count != 1) { MessageBox.Show("Select exactly ONE card in the list.", "NVMe Doctor"); return; }
            int num = (int)list.SelectedItems[0].Tag;
            var d = disks.Find(delegate (DiskItem x) { return x.Number == num; });
            if (d == null || d.IsSystem) { MessageBox.Show("That disk is protected (system disk).", "NVMe Doctor"); return; }
            using (var dlg = new PartitionDialog(d)) dlg.ShowDialog(this);
            LoadDisks();   // re-read the list: the card's partitions and names may have changed
        }

        /// <summary>Two-step power-cycle test: step 1 cleans the card and writes random marker data,
        /// step 2 (after the card is unplugged and reconnected) verifies that data is still there.</summary>
        private void StartPersist()
        {
            if (worker.IsBusy) return;
            if (!ProOnly("Persistence Test")) return;
            if (list.SelectedItems.Count != 1) { MessageBox.Show("Select exactly ONE card in the list.", "NVMe Doctor"); return; }
            int num = (int)list.SelectedItems[0].Tag;
            var d = disks.Find(delegate (DiskItem x) { return x.Number == num; });
            if (d == null || d.IsSystem) { MessageBox.Show("That disk is protected (system disk).", "NVMe Doctor"); return; }
            var args = new WorkArgs();
            args.Mode = Mode.PersistWrite;
            args.Disks.Add(num); args.ConfirmModel = d.Model; args.ConfirmSize = d.Size;

            // A saved state turns the button into a three-way choice: Yes runs the verify step on
            // the selected disk, No goes on to a new test, and Cancel does nothing.
            var pending = PersistState.Load();
            if (pending != null)
            {
                var r = MessageBox.Show(this, "A persistence test was started on " + pending.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " for a " + (pending.Size / 1000000000L) + " GB card (" + pending.Model + ").\r\n\r\nYes     = VERIFY now on the selected card (you must have unplugged and reconnected it).\r\nNo      = start a NEW test (erases the selected card).\r\nCancel = do nothing.",
                    "Persistence Test", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) return;
                // Verify needs no erase confirmation, because it only reads.
                if (r == DialogResult.Yes) { args.Mode = Mode.PersistVerify; SetBusy(true); worker.RunWorkerAsync(args); return; }
            }
            // New test: the card is erased, so ask for confirmation first.
            using (var dlg = new FormatDialog(d, "Persistence test", Storage.Volumes(num))) { if (dlg.ShowDialog(this) != DialogResult.OK) return; }
            SetBusy(true);
            worker.RunWorkerAsync(args);
        }

        private void StartDestructive(Mode mode)
        {
            if (worker.IsBusy) return;
            if (!ProOnly(TaskName(mode))) return;
            if (list.SelectedItems.Count != 1) { MessageBox.Show("Select exactly ONE card in the list.", "NVMe Doctor"); return; }
            int num = (int)list.SelectedItems[0].Tag;
            var d = disks.Find(delegate (DiskItem x) { return x.Number == num; });
            if (d == null || d.IsSystem) { MessageBox.Show("That disk is protected (system disk).", "NVMe Doctor"); return; }

            var args = new WorkArgs();
            args.Mode = mode; args.Disks.Add(num);
            args.ConfirmModel = d.Model; args.ConfirmSize = d.Size;
            string desc = mode == Mode.Format ? "Format / Partition" : (mode == Mode.Repair ? "Repair attempt" : "Capacity test");
            using (var dlg = new FormatDialog(d, desc, Storage.Volumes(num)))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (mode == Mode.Format)
                {
                    args.Fs = dlg.Fs.SelectedItem.ToString();
                    args.Style = dlg.Style.SelectedItem.ToString();
                    args.Label = dlg.VolLabel.Text.Trim().Length == 0 ? "CARD" : dlg.VolLabel.Text.Trim();
                    args.FullFormat = dlg.FullFormat;
                    args.WipeAll = dlg.WipeAll;
                    // FAT32 is refused above 32 GiB (32 x 1024^3 = 34,359,738,368 bytes), e.g. on
                    // a 64 GB card.
                    if (args.Fs == "FAT32" && d.Size > 32L * 1024 * 1024 * 1024)
                    { MessageBox.Show("Windows cannot format FAT32 above 32 GB. Choose NTFS or exFAT.", "NVMe Doctor"); return; }
                    // A quote would end the label early inside the diskpart format line.
                    if (args.Label.IndexOf('"') >= 0) { MessageBox.Show("Invalid label.", "NVMe Doctor"); return; }
                }
            }
            SetBusy(true);
            worker.RunWorkerAsync(args);
        }
        /// <summary>Pro licensing: Lite keeps the tool limited to card information, health and a quick scan.</summary>
        private bool ProOnly(string feature)
        {
            // Pro passes. In Quiet mode Lite is refused without a dialog. Otherwise the user may
            // open activation, but the call still returns false, so the action has to be started
            // again.
            if (AppLicense.IsPro) return true;
            if (Quiet) return false;
            var r = MessageBox.Show(this,
                feature + " is part of NVMe Doctor Pro.\r\n\r\nThe free Lite version shows card information, health and a quick scan. Pro repairs, recovers and tests cards in depth.\r\n\r\nOpen the activation window?",
                "NVMe Doctor Pro", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes) ShowActivation();
            return false;
        }

        private void ShowActivation()
        {
            using (var d = new ActivationDialog()) d.ShowDialog(this);
            ApplyLicenseUi();
        }

        private void ApplyLicenseUi()
        {
            bool pro = AppLicense.IsPro;
            // Locks the buttons of Pro features. Locked belongs to UiButton, so each button is
            // cast.
            foreach (var b in new[] { bDiag, bLoc, bRepair, bFull, bAll, bRecNames, bRecover, bTrim, bPart, bFormat, bCap, bPersist, bSave })
                ((UiButton)b).Locked = !pro;
            if (licChip != null)
            {
                licChip.Text = pro ? "PRO" : "LITE  -  click to activate Pro";
                licChip.BackColor = pro ? Color.FromArgb(20, 83, 45) : Color.FromArgb(82, 55, 8);
                licChip.ForeColor = pro ? Theme.Green : Theme.Amber;
            }
            if (bAct != null) bAct.Text = pro ? "License" : "Activate Pro";
            tips.SetToolTip(licChip, AppLicense.Describe());
        }

        private void SaveReport(object s, EventArgs e)
        {
            if (!ProOnly("Save Report")) return;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "Text report (*.txt)|*.txt";
                sfd.FileName = "nvme-report-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt";
                if (sfd.ShowDialog() != DialogResult.OK) return;
                File.WriteAllText(sfd.FileName, log.Text + "\r\n--\r\nNVMe Doctor - Developed by EvvoLix\r\n", System.Text.Encoding.UTF8);
            }
        }

        #endregion

        #region Worker communication helpers

        /// <summary>
        /// Packs one UiMsg for Worker_ProgressChanged. A negative pct is sent as 0. Log and Row
        /// pass -1, and the handler uses the percent only for 'pct' and 'cell'.
        /// </summary>
        private void Msg(string kind, string text, Color c, int disk, int col, double speed, int total, int pct)
        {
            var m = new UiMsg();
            m.Kind = kind; m.Text = text; m.Color = c; m.Disk = disk; m.Col = col; m.Speed = speed; m.Total = total;
            // In Quiet mode the log text is also kept in DebugLog, a shared static StringBuilder,
            // under a lock.
            if (Quiet && kind == "log") { lock (DebugLog) DebugLog.AppendLine(text); }
            // ReportProgress hands the message to the UI thread, and the handler runs there.
            worker.ReportProgress(pct < 0 ? 0 : pct, m);
        }

        private void Log(string text, Color c) { Msg("log", text, c, 0, 0, 0, 0, -1); }
        private void Row(int disk, int col, string text, Color c) { Msg("row", text, c, disk, col, 0, 0, -1); }
        #endregion
    }
}

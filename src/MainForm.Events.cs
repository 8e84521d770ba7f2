/*
 * Reads disk and storage-controller problem events from the Windows System log and turns them into
 * grouped, colour-coded log lines. It serves both the on-demand Drop Events task and a background
 * poll that reports new events while the window is open. It also holds the BackgroundWorker
 * handlers that apply worker messages to the UI and close each task with a report file, a status
 * line and a dialog. ReadDiskEvents is the single query path: DoEvents, CheckNewEventsAsync and
 * DoLocate all call it, then map the Harddisk number parsed from each event onto the disks
 * connected now. Worker_Completed can chain a backup task from the disk and letters a diagnosis
 * left in pendBackDisk and pendBackLetters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NvmeDoctor
{
    public partial class MainForm
    {
        #region Disk events

        /// <summary>
        /// Turns an event ID into a short phrase for the log, looking only at the ID, so a stornvme
        /// event that shares an ID with a disk event gets the disk meaning. 129 is here for the
        /// stornvme resets that DropEvents and DoLocate count. Any other ID, such as a stornvme
        /// event picked only by its level, falls back to the provider name and number, e.g. ID 5
        /// from stornvme becomes 'stornvme event 5'.
        /// </summary>
        private static string EventMeaning(int id, string provider)
        {
            switch (id)
            {
                case 7:   return "bad block";
                case 11:  return "controller error";
                case 51:  return "paging error";
                case 153: return "I/O retried";
                case 157: return "drive vanished (surprise removed)";
                case 129: return "device reset (timeout)";
            }
            return provider + " event " + id;
        }

        /// <summary>
        /// Returns System-log records newer than since as EventRow values with time, ID, meaning
        /// and the disk number parsed from the description. The cancelled callback is checked
        /// before each record, so a stop request ends the read early and the rows read so far are
        /// still returned.
        /// </summary>
        private static List<EventRow> ReadDiskEvents(DateTime since, Func<bool> cancelled)
        {
            var rows = new List<EventRow>();
            // The XPath timediff filter counts milliseconds back from the moment the query runs,
            // with a one-second minimum. Example: since set 30 days back gives 2,592,000,000 ms. A
            // since equal to now, or in the future, is raised to 1000.
            double ms = Math.Max(1000, (DateTime.Now - since).TotalMilliseconds);
            // Picks disk-provider events with the five IDs EventMeaning names, plus every stornvme
            // event at levels 1 to 3 (critical, error, warning) whatever its ID, all limited by
            // the time window.
            string query = "*[System[((" +
                "Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153 or EventID=157)) or " +
                "(Provider[@Name='stornvme'] and (Level=1 or Level=2 or Level=3)))" +
                " and TimeCreated[timediff(@SystemTime) <= " + (long)ms + "]]]";
            // An unreadable log or a rejected query throws out of this method. DoEvents reports
            // that to the user, while CheckNewEventsAsync and DoLocate swallow it.
            using (var r = new EventLogReader(new EventLogQuery("System", PathType.LogName, query)))
            {
                EventRecord rec;
                while (!cancelled() && (rec = r.ReadEvent()) != null)
                {
                    var row = new EventRow();
                    // A record without a creation time is stamped with the current time, so it
                    // still has a time to compare and to show as 'last'.
                    row.Time = rec.TimeCreated.HasValue ? rec.TimeCreated.Value : DateTime.Now;
                    row.Id = rec.Id;
                    row.Meaning = EventMeaning(rec.Id, rec.ProviderName);
                    string desc = "";
                    // FormatDescription can throw or return null. Either way the row is kept with
                    // an empty description, which then yields disk -1.
                    try { desc = rec.FormatDescription() ?? ""; } catch { }
                    // The first 'HarddiskN' in the text gives the disk number, e.g. a description
                    // containing 'Harddisk6' yields 6. With no match the disk is -1, which callers
                    // show as an unknown disk.
                    var mm = System.Text.RegularExpressions.Regex.Match(desc, @"Harddisk(\d+)");
                    row.Disk = mm.Success ? int.Parse(mm.Groups[1].Value) : -1;
                    rows.Add(row);
                    // Each record is disposed as soon as its fields are copied, so records are
                    // released one at a time during a long read.
                    rec.Dispose();
                }
            }
            return rows;
        }

        /// <summary>Start of the period for Drop Events.</summary>
        private DateTime PeriodStart()
        {
            // Index order follows the items added to cbPeriod in BuildUi. Index 0, and -1 when
            // nothing is selected, both fall to appStart, the moment the form was created.
            switch (cbPeriod.SelectedIndex)
            {
                case 1: return DateTime.Now.AddHours(-1);
                case 2: return DateTime.Now.AddHours(-24);
                case 3: return DateTime.Now.AddDays(-30);
                default: return appStart;   // since the app was opened
            }
        }

        /// <summary>
        /// Runs on the worker thread for the Events task. It groups events since eventsSince by
        /// disk and meaning, and logs each group with its count and latest time. It then names each
        /// connected non-system disk that had no events. Disk numbers are translated against a
        /// fresh enumeration, not against the list in the window.
        /// </summary>
        private void DoEvents()
        {
            Color bad = Color.FromArgb(200, 30, 30), warn = Color.FromArgb(200, 120, 0), good = Color.FromArgb(30, 130, 50);
            Log("Disk events: " + eventsPeriodName + "  (from " + eventsSince.ToString("yyyy-MM-dd HH:mm:ss") + " until now)", Color.Black);

            var cur = new Dictionary<int, DiskItem>();
            // An enumeration failure leaves cur empty. Every numbered event then shows as
            // 'HarddiskN (not connected now)' instead of ending the task.
            try { foreach (var x in Storage.EnumerateDisks()) cur[x.Number] = x; } catch { }

            var rows = new List<EventRow>();
            // The Stop button's cancellation is passed in, so the log read ends between records. A
            // query failure is logged and ends the task without any result lines.
            try { rows = ReadDiskEvents(eventsSince, delegate { return worker.CancellationPending; }); }
            catch (Exception ex) { Log("  Could not read the event log: " + ex.Message, Color.Firebrick); return; }

            var counts = new Dictionary<string, int>();       // "Disk N (model) - meaning"
            var last = new Dictionary<string, EventRow>();
            var seenDisks = new HashSet<int>();
            foreach (var e in rows)
            {
                // An event is dropped only when its number matches a connected disk flagged
                // IsSystem. Numbers that are not connected now are still listed.
                if (e.Disk >= 0 && cur.TryGetValue(e.Disk, out DiskItem o) && o.IsSystem) continue;   // the system disk is not listed
                string who = e.Disk < 0 ? "unknown disk"
                    : (cur.TryGetValue(e.Disk, out DiskItem o2) ? ("Disk " + e.Disk + " (" + o2.Model + ")") : ("Harddisk" + e.Disk + " (not connected now)"));
                // The key is both the display text and the group. Example: three 'I/O retried'
                // events on connected Disk 3 give the key 'Disk 3 (model) - I/O retried' with
                // count 3.
                string key = who + " - " + e.Meaning;
                counts.TryGetValue(key, out int c); counts[key] = c + 1;
                // last keeps the newest event per key by comparing times, so the read order of the
                // log does not matter.
                if (!last.TryGetValue(key, out EventRow le) || e.Time > le.Time) last[key] = e;
                if (e.Disk >= 0) seenDisks.Add(e.Disk);
            }

            if (counts.Count == 0)
            {
                Log("  No disk errors in this period. The connected cards look stable.", good);
            }
            else
            {
                var keys = new List<string>(counts.Keys);
                // Groups whose text contains 'vanished' come first, then higher counts before
                // lower. Example: a 'drive vanished' group with 1 event is listed above an 'I/O
                // retried' group with 9.
                keys.Sort(delegate (string a, string b)
                {
                    int ra = a.Contains("vanished") ? 0 : 1, rb = b.Contains("vanished") ? 0 : 1;
                    return ra == rb ? counts[b].CompareTo(counts[a]) : ra.CompareTo(rb);
                });
                foreach (string k in keys)
                {
                    // Only the newest event's time of day is shown, as '  4x  <key>   (last
                    // HH:mm:ss)'. A vanished group is red, any other group amber.
                    string line = "  " + counts[k] + "x  " + k + "   (last " + last[k].Time.ToString("HH:mm:ss") + ")";
                    Log(line, k.Contains("vanished") ? bad : warn);
                }
            }

            // Cards currently connected with no events at all is useful to confirm they are fine.
            foreach (var x in cur)
            {
                if (x.Value.IsSystem) continue;
                if (!seenDisks.Contains(x.Key)) Log("  Disk " + x.Key + " (" + x.Value.Model + "): no events in this period", good);
            }
            Log("  Numbers like Harddisk6 are Windows' disk numbers at that time and get reused; \"not connected now\" means an earlier card.", Color.DimGray);
            Log("  'Drive vanished' = card pulled out without Safely Remove, or a failing controller / bad contact / power problem.", Color.DimGray);
            // eventsPeriodName is the combo text captured in Start, so this tip appears only for
            // the 'Since app opened' choice.
            if (eventsPeriodName.StartsWith("Since"))
                Log("  Tip: this view starts when the app was opened. Plug the card in after opening the app (or pick 'Last hour') to see its events.", Color.DimGray);
        }

        /// <summary>
        /// Background poll while the app is open: only asks for events newer than the
        /// previous check, translates the disk number, and shows an alert for anything new,
        /// so a card that starts dropping out comes to light immediately.
        /// </summary>
        private void CheckNewEventsAsync()
        {
            // eventsBusy keeps polls from overlapping. AutoTick sets and reads it on the UI
            // thread, and the pool thread clears it in finally, so a query that throws still lets
            // the next poll run.
            if (eventsBusy) return;
            eventsBusy = true;
            // The window moves forward before the query starts, so the next poll asks only from
            // this moment on.
            DateTime from = lastEventCheck;
            lastEventCheck = DateTime.Now;
            // The query and the disk enumeration run on a pool thread, so the 30-second timer tick
            // does not block the window. Results return to the UI thread through BeginInvoke.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // This poll is not tied to the worker, so its callback never cancels and each
                    // query reads to the end.
                    var rows = ReadDiskEvents(from, delegate { return false; });
                    var cur = new Dictionary<int, DiskItem>();
                    foreach (var x in Storage.EnumerateDisks()) cur[x.Number] = x;
                    var counts = new Dictionary<string, int>();
                    foreach (var e in rows)
                    {
                        if (e.Disk >= 0 && cur.TryGetValue(e.Disk, out DiskItem o) && o.IsSystem) continue;
                        string who = e.Disk < 0 ? "unknown disk"
                            : (cur.TryGetValue(e.Disk, out DiskItem o2) ? ("Disk " + e.Disk + " (" + o2.Model + ")") : ("Harddisk" + e.Disk));
                        string key = who + " - " + e.Meaning;
                        counts.TryGetValue(key, out int c); counts[key] = c + 1;
                    }
                    if (counts.Count > 0)
                    {
                        // The keys are copied into a list before the delegate is built. The pool
                        // thread does not touch counts after this point, so the UI thread reads
                        // both on its own.
                        var keys = new List<string>(counts.Keys);
                        MethodInvoker m = delegate
                        {
                            AppendLog("LIVE ALERT " + DateTime.Now.ToString("HH:mm:ss") + ": new disk events while the app is open", Color.FromArgb(200, 30, 30));
                            foreach (string k in keys)
                                AppendLog("  " + counts[k] + "x  " + k, k.Contains("vanished") ? Color.FromArgb(200, 30, 30) : Color.FromArgb(200, 120, 0));
                            // The status line is taken over only when no task is running, so a
                            // live alert never replaces a running task's status.
                            if (!worker.IsBusy) { status.Text = "New disk events detected - see the Activity log"; status.ForeColor = Theme.Amber; }
                        };
                        // BeginInvoke throws when the window handle no longer exists, for example
                        // while the form closes. The alert is then dropped.
                        try { BeginInvoke(m); } catch { }
                    }
                }
                catch { }
                finally { eventsBusy = false; }
            });
        }
        #endregion

        #region Worker event handlers

        /// <summary>
        /// Runs on the UI thread for each Msg call from the worker: UserState carries the UiMsg and
        /// ProgressPercentage the percent. Every message refreshes lastActivity, which feeds the
        /// 'Update Ns ago' text and the stuck warning in UpdateTimeLabel.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var m = e.UserState as UiMsg;
            if (m == null) return;
            lastActivity = DateTime.Now;
            switch (m.Kind)
            {
                // In Quiet mode LogProcessed counts the log lines that reached the UI, alongside
                // the DebugLog text that Msg collects.
                case "log": if (Quiet) LogProcessed++; AppendLog(m.Text, m.Color); break;
                case "row": SetRow(m.Disk, m.Col, m.Text, m.Color); break;
                case "pct": SetPct(e.ProgressPercentage); break;
                case "reset":
                    // 'reset' starts a new surface map with Total expected cells. The cell list is
                    // replaced with an empty one, so the previous pass disappears on the next
                    // paint.
                    map.Cells = new List<double>(); map.Total = m.Total; map.Invalidate();
                    break;
                // 'mark' fills a map of fixed size in any order: the list is padded with zeros up
                // to Total, then cell Col gets Speed. An out-of-range Col only repaints.
                // DoFsRecover uses it to light the 300 segments its reader touches.
                case "mark":
                    while (map.Cells.Count < m.Total) map.Cells.Add(0);
                    if (m.Col >= 0 && m.Col < map.Cells.Count) map.Cells[m.Col] = m.Speed;
                    map.Invalidate();
                    break;
                case "cell":
                    // The report's speed trace is capped at 5000 lines, while the map and status
                    // keep updating past the cap. Speed codes: -2 (a baseline problem area
                    // rewritten by WipeRaw) prints 'PROBLEM AREA REWRITTEN', -1 prints 'ERROR',
                    // and anything else prints MB/s. The -1.5 cut keeps the two negative codes
                    // apart.
                    if (trace.Count < 5000)
                        trace.Add(Fmt(taskWatch.Elapsed.TotalSeconds).PadLeft(10) + "  " + e.ProgressPercentage.ToString().PadLeft(3) + "%  "
                            + (m.Speed <= -1.5 ? "PROBLEM AREA REWRITTEN" : (m.Speed < 0 ? "ERROR" : m.Speed.ToString("N1") + " MB/s")));
                    map.Cells.Add(m.Speed);
                    map.Invalidate();
                    // A cell also carries the task percent. SetPct ignores values below the
                    // current one, so the bar never moves back.
                    SetPct(e.ProgressPercentage);
                    status.Text = m.Speed <= -1.5
                        ? ("Disk " + m.Disk + ": " + e.ProgressPercentage + "% done - problem area rewritten, will be rechecked")
                        : (m.Speed < 0
                        ? ("Disk " + m.Disk + ": " + e.ProgressPercentage + "% done - PROBLEM AREA found")
                        : ("Disk " + m.Disk + ": " + e.ProgressPercentage + "% done, " + m.Speed.ToString("N0") + " MB/s"));
                    break;
            }
        }

        /// <summary>
        /// Writes a text report of the finished task into a fixed folder under the user's Personal
        /// (Documents) folder and returns its path. It returns null in Quiet mode or on any I/O
        /// failure, and the caller then logs nothing. Only the log text added since the task began
        /// (from logStart) goes in, followed by the speed trace.
        /// </summary>
        private string SaveTaskReport(string name, string outcome, TimeSpan took, string error)
        {
            if (Quiet) return null;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NVMe Doctor Reports");
                Directory.CreateDirectory(dir);
                // The file name is a timestamp plus the task name, with every run of other
                // characters turned into '-' and the ends trimmed. Example: 'Persistence test
                // (step 1 of 2)' becomes 'Persistence-test-step-1-of-2'.
                string file = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + System.Text.RegularExpressions.Regex.Replace(name, "[^A-Za-z0-9]+", "-").Trim('-') + ".txt");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("NVMe Doctor - task report");
                sb.AppendLine("Task:      " + name);
                sb.AppendLine("Result:    " + outcome + (error != null ? " (" + error + ")" : ""));
                sb.AppendLine("Finished:  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // curPct is -1 until the first percent arrives, so it is floored at 0 for the
                // report.
                sb.AppendLine("Duration:  " + Fmt(took.TotalSeconds) + "   Progress reached: " + Math.Max(0, curPct) + "%");
                sb.AppendLine("Licence:   " + (AppLicense.IsPro ? "Pro" : "Lite"));
                sb.AppendLine();
                sb.AppendLine("---- Activity log ----");
                // logStart is clamped between 0 and the current text length, so Substring cannot
                // start past the end.
                int n = Math.Max(0, Math.Min(logStart, log.TextLength));
                // AppendLog ends lines with a bare '\n'; they are widened to '\r\n' for the text
                // file.
                sb.AppendLine(log.Text.Substring(n).Replace("\n", "\r\n"));
                if (trace.Count > 0)
                {
                    sb.AppendLine("---- Speed trace (elapsed, progress, speed per block) ----");
                    foreach (string line in trace) sb.AppendLine(line);
                }
                sb.AppendLine("--");
                sb.AppendLine("NVMe Doctor - Developed by EvvoLix");
                File.WriteAllText(file, sb.ToString(), System.Text.Encoding.UTF8);
                return file;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs on the UI thread when Worker_DoWork returns. The outcome is chosen in this order:
        /// error, then stop, then success. The report is saved before any modal dialog, so the
        /// 'Report saved' line comes first.
        /// </summary>
        private void Worker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // SetBusy(false) also stops taskWatch, so took is the final elapsed time of the task.
            SetBusy(false);
            TimeSpan took = taskWatch.Elapsed;
            string name = TaskName(runningMode);
            string saved = SaveTaskReport(name, e.Error != null ? "FAILED" : (e.Cancelled ? "STOPPED" : "COMPLETED"), took, e.Error != null ? e.Error.Message : null);
            if (saved != null) AppendLog("Report saved: " + saved, Color.DimGray);
            if (e.Error != null)
            {
                AppendLog("Error: " + e.Error.Message, Color.Firebrick);
                status.Text = name + " failed.";
                status.ForeColor = Theme.RedText;
                timeLbl.Text = "Failed after " + Fmt(took.TotalSeconds);
                MessageBox.Show(this, name + " failed after " + Fmt(took.TotalSeconds) + ".\r\n\r\n" + e.Error.Message,
                    "NVMe Doctor - Task failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (e.Cancelled)
            {
                status.Text = name + " stopped.";
                timeLbl.Text = "Stopped after " + Fmt(took.TotalSeconds) + " at " + Math.Max(0, curPct) + "%";
                AppendLog(name + " stopped after " + Fmt(took.TotalSeconds) + ".", Color.Gray);
            }
            else
            {
                // The bar is set to 100 directly, because the last percent a disk reported can be
                // below 100.
                bar.Value = 100;
                status.Text = name + " completed.";
                status.ForeColor = Theme.Green;
                timeLbl.Text = "100%   Completed in " + Fmt(took.TotalSeconds);
                AppendLog(name + " completed in " + Fmt(took.TotalSeconds) + ".", Color.FromArgb(30, 130, 50));
                System.Media.SystemSounds.Asterisk.Play();
                // After step 1 of the persistence test, the message explains how to start the
                // verify step.
                string extra = runningMode == Mode.PersistWrite
                    ? "\r\n\r\nNext: unplug and reconnect the card, then run Persistence Test again and choose Verify."
                    : "\r\n\r\nSee the Activity log for the results.";
                if (!MainForm.Quiet)
                {
                    // Fault Locator and Repair show their own result dialogs when a result object
                    // was stored. Otherwise the generic completion message is shown.
                    if (runningMode == Mode.Locate && lastLocate != null)
                    {
                        // Fault Locator shows a dedicated dialog instead of the generic completed message.
                        using (var rd = new FaultLocatorDialog(lastLocate)) rd.ShowDialog(this);
                    }
                    else if (runningMode == Mode.Repair && lastRepair != null)
                    {
                        using (var rd = new RepairDialog(lastRepair)) rd.ShowDialog(this);
                    }
                    else
                    {
                        MessageBox.Show(this, name + " completed.\r\n\r\nTime taken: " + Fmt(took.TotalSeconds) + extra,
                            "NVMe Doctor - Task complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            AppendLog("", Color.Black);

            // After a diagnosis on an unhealthy card, offer to rescue the data before anything else.
            if (pendBackDisk >= 0 && e.Error == null && !e.Cancelled)
            {
                int d = pendBackDisk; var letters = pendBackLetters; pendBackDisk = -1;
                if (MessageBox.Show("Card " + d + " is failing, but its data may still be readable.\r\n\r\nBack up the data now to another drive?",
                        "Back up your data", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    using (var fb = new FolderBrowserDialog())
                    {
                        fb.Description = "Choose a backup folder on a DIFFERENT, healthy drive (not the failing card).";
                        if (fb.ShowDialog(this) == DialogResult.OK)
                        {
                            // The first character of the chosen folder's root, upper-cased, is
                            // compared with the card's own letters. Example: 'e:\Backup' gives
                            // 'E'. A match would put the backup on the failing card, so the offer
                            // ends.
                            string root = Path.GetPathRoot(fb.SelectedPath).Substring(0, 1).ToUpperInvariant();
                            if (letters.Contains(root)) { MessageBox.Show("That folder is on the failing card itself. Choose another drive.", "NVMe Doctor"); return; }
                            var args = new WorkArgs();
                            args.Mode = Mode.Backup; args.Disks.Add(d); args.BackupDest = fb.SelectedPath; args.BackupLetters = letters;
                            // The backup starts as a new worker run straight from this handler,
                            // with the saved disk and letters. Worker_DoWork then runs DoBackup
                            // for that disk.
                            SetBusy(true);
                            worker.RunWorkerAsync(args);
                        }
                    }
                }
            }
        }
        #endregion
    }
}

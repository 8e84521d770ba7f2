/*
 * Checks Drop Events and the live alert against a fake events.log in the host folder. The test
 * writes lines built by Ev, picks a period in cbPeriod, presses bEvents and reads the grouped
 * report. It then appends a newer event and calls AutoTick by name, to see that only the new event
 * raises an alert.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace NvmeDoctor.Tests
{
    /// <summary>Drop Events for a period, and the live alert of the 30 s tick.</summary>
    [Collection("window")]
    public class EventsTests : IDisposable
    {
        readonly Ui ui = new Ui();

        public void Dispose() { ui.Dispose(); }

        /// <summary>
        /// Fields are separated by '|': local time hoursAgo back with milliseconds, provider, event
        /// id, level, then a message naming \Device\HarddiskN\DRN. The report maps the event to
        /// disk N through that name.
        /// </summary>
        static string Ev(double hoursAgo, string provider, int id, int level, int disk)
        {
            return DateTime.Now.AddHours(-hoursAgo).ToString("yyyy-MM-ddTHH:mm:ss.fff") + "|" + provider + "|" + id + "|" + level
                + "|The device, \\Device\\Harddisk" + disk + "\\DR" + disk + ", has an event.";
        }

        [Fact]
        public void DropEventsGroupsThePeriodsEventsAndTheTickAlertsNewOnes()
        {
            ui.Disk(0, 64L << 20, "model=System NVMe", "bus=17", "system=1");
            ui.Disk(1, 64L << 20, "model=Card A", "bus=7");
            ui.Disk(2, 64L << 20, "model=Card B", "bus=7");
            // Only the two recent disk 1 lines and the Harddisk9 line should count. Disk 0 is the
            // system disk, the 48-hour-old line is outside the period, and the ntfs line has
            // another provider.
            File.WriteAllLines(Path.Combine(ui.Host, "events.log"), new[] {
                Ev(2, "disk", 7, 2, 1), Ev(1, "disk", 157, 3, 1), Ev(1, "disk", 153, 3, 0), Ev(3, "disk", 157, 3, 9),
                Ev(48, "disk", 7, 2, 1), Ev(1, "ntfs", 55, 2, 1) });
            ui.Open();
            // Index 2 is the period the report names "Last 24 hours".
            ui.On(delegate { ((ComboBox)ui.Field("cbPeriod")).SelectedIndex = 2; });
            string log = ui.Press("bEvents");

            Assert.Contains("Disk events: Last 24 hours", log);
            int vanished = log.IndexOf("1x  Disk 1 (Card A) - drive vanished (surprise removed)");
            int gone = log.IndexOf("1x  Harddisk9 (not connected now) - drive vanished (surprise removed)");
            int bad = log.IndexOf("1x  Disk 1 (Card A) - bad block");
            // IndexOf above 0 proves each line is there; the order puts both vanish lines before
            // the bad-block line.
            Assert.True(vanished > 0 && gone > 0 && bad > Math.Max(vanished, gone), log);
            Assert.Contains("Disk 2 (Card B): no events in this period", log);
            Assert.DoesNotContain("Disk 0", log);
            Assert.DoesNotContain("ntfs", log);

            File.AppendAllText(Path.Combine(ui.Host, "events.log"), Ev(0, "disk", 11, 2, 1) + "\n");
            // Only text logged after this point is checked, so the report above cannot satisfy the
            // asserts.
            int start = ui.Log.Length;
            ui.Call("AutoTick", null, EventArgs.Empty);
            Ui.Until(delegate { return ui.Log.Substring(start).Contains("1x  Disk 1 (Card A) - controller error"); });
            Assert.Contains("LIVE ALERT", ui.Log.Substring(start));
            // The bad-block event already reported is not raised again by the tick.
            Assert.DoesNotContain("bad block", ui.Log.Substring(start));
        }
    }
}

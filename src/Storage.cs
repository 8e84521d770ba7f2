/*
 * Collects disk identity and health for the program through three sources: the Windows Storage WMI
 * namespace, the cimv2 Win32_DiskDrive class, and raw NVMe or ATA pages returned by NvmeNative.
 * EnumerateDisks builds the DiskItem list, and GetInfo and CheckHealth take one of those items and
 * use its Number to address the same disk in each source. Each query opens its own WMI connection,
 * so methods can be called in any order. Most failures are swallowed and turn into -1, null, "?"
 * or a missing line rather than an exception, except in EnumerateDisks.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace NvmeDoctor
{
    static class Storage
    {
        /// <summary>
        /// Storage-management WMI namespace shared by every query here except the Win32_DiskDrive
        /// lookup, which uses root\cimv2.
        /// </summary>
        const string Scope = @"\\.\root\Microsoft\Windows\Storage";

        /// <summary>
        /// Turns the numeric BusType code into a short label; any unlisted code comes back as "Bus"
        /// plus the number, for example 99 gives "Bus99".
        /// </summary>
        static string BusName(int b)
        {
            switch (b)
            {
                case 3: return "ATA";
                case 7: return "USB";
                case 8: return "RAID";
                case 11: return "SATA";
                case 12: return "SD";
                case 13: return "MMC";
                case 17: return "NVMe";
                default: return "Bus" + b;
            }
        }

        /// <summary>
        /// Reads a WMI property as a long, returning -1 when the property is null, missing or not
        /// convertible. A char value, such as a drive letter, comes back as its character code, so
        /// 'D' gives 68. A property that truly holds -1 looks the same as a missing one.
        /// </summary>
        public static long GetLong(ManagementBaseObject o, string p)
        {
            try { var v = o[p]; if (v == null) return -1; if (v is char) return (char)v; return Convert.ToInt64(v); }
            catch { return -1; }
        }

        /// <summary>
        /// Lists every MSFT_Disk as a DiskItem sorted by disk number. Unlike the other queries, a
        /// failed connection or query here is not caught and reaches the caller.
        /// </summary>
        public static List<DiskItem> EnumerateDisks()
        {
            var list = new List<DiskItem>();
            var scope = new ManagementScope(Scope); scope.Connect();
            using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_Disk")))
            {
                foreach (ManagementObject o in s.Get())
                {
                    var d = new DiskItem();
                    // A missing Number becomes -1 through GetLong, and the later sort puts such a
                    // disk first.
                    d.Number = (int)GetLong(o, "Number");
                    // A null FriendlyName becomes "Unknown"; any other name has surrounding spaces
                    // trimmed.
                    object fn = o["FriendlyName"];
                    d.Model = fn == null ? "Unknown" : fn.ToString().Trim();
                    d.Size = GetLong(o, "Size");
                    d.Bus = BusName((int)GetLong(o, "BusType"));
                    // Convert.ToBoolean turns a null property into false, so a disk is marked as
                    // system only when either flag is actually true.
                    d.IsSystem = Convert.ToBoolean(o["IsSystem"]) || Convert.ToBoolean(o["IsBoot"]);
                    d.IsReadOnly = Convert.ToBoolean(o["IsReadOnly"]);
                    // IsOffline is read inside its own try, so a value that cannot be converted
                    // leaves the field unset instead of dropping the whole list.
                    try { d.IsOffline = Convert.ToBoolean(o["IsOffline"]); } catch { }
                    d.HealthStatus = (int)GetLong(o, "HealthStatus");
                    list.Add(d);
                }
            }
            // Ascending by Number, so the list order follows Windows disk numbering.
            list.Sort(delegate(DiskItem a, DiskItem b) { return a.Number.CompareTo(b.Number); });
            return list;
        }

        /// <summary>
        /// Returns the first reliability counter object linked to the MSFT_PhysicalDisk whose
        /// DeviceId equals the disk number. It returns null when there is no match, no related
        /// counter, or any error.
        /// </summary>
        static ManagementObject GetCounters(int n)
        {
            try
            {
                var scope = new ManagementScope(Scope); scope.Connect();
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk WHERE DeviceId='" + n + "'")))
                    foreach (ManagementObject o in s.Get())
                        foreach (ManagementObject c in o.GetRelated("MSFT_StorageReliabilityCounter"))
                            return c;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps a PCI vendor ID to a display brand; unlisted IDs give "Unknown vendor". GetInfo
        /// compares model names against the IDs in this table.
        /// </summary>
        static string BrandFromVid(int vid)
        {
            switch (vid)
            {
                case 0x144D: return "Samsung";
                case 0x15B7: return "SanDisk / Western Digital";
                case 0x1344: return "Micron / Crucial";
                case 0x1C5C: return "SK hynix";
                case 0x1E0F: return "KIOXIA / Toshiba";
                case 0x1179: return "Toshiba";
                case 0x8086: return "Intel / Solidigm";
                case 0x2646: return "Kingston";
                case 0x1CC1: return "ADATA";
                case 0x1BB1: return "Seagate";
                case 0x1D97: return "Longsys (Lexar)";
                case 0x1987: return "Phison controller (brand = model name)";
                case 0x126F: return "Silicon Motion controller (brand = model name)";
                case 0x10EC: return "Realtek controller (brand = model name)";
                case 0x1E4B: return "MAXIO controller (brand = model name)";
                default: return "Unknown vendor";
            }
        }

        /// <summary>
        /// Decodes a fixed-width ASCII field, turning NUL padding into spaces and trimming, so a
        /// field padded with zeros or spaces reads as plain text.
        /// </summary>
        static string Ascii(byte[] b, int off, int len)
        {
            return System.Text.Encoding.ASCII.GetString(b, off, len).Replace('\0', ' ').Trim();
        }

        /// <summary>
        /// Builds the text lines for the drive information view and sets warnLevel: 0 for nothing
        /// found, 1 for a doubtful brand, 2 for a size mismatch or a brand and vendor conflict.
        /// NVMe details appear only when the Identify read succeeds; the Windows-side lines are
        /// always appended after them.
        /// </summary>
        public static List<string> GetInfo(DiskItem d, out int warnLevel)
        {
            var lines = new List<string>();
            warnLevel = 0;
            long size = d.Size;

            byte[] ctl = null, ns = null;
            // A failed or throwing Identify read leaves ctl null, and the method then takes the
            // non-NVMe branch.
            try { ctl = NvmeNative.ReadIdentify(d.Number, 1, 0); } catch { }

            if (ctl != null)
            {
                // The second Identify buffer is used below as namespace data; if it fails, only
                // the capacity check is skipped.
                try { ns = NvmeNative.ReadIdentify(d.Number, 0, 1); } catch { }
                int vid = BitConverter.ToUInt16(ctl, 0);
                string model = Ascii(ctl, 24, 40);
                string sn = Ascii(ctl, 4, 20);
                string fw = Ascii(ctl, 64, 8);
                lines.Add("Model:        " + model);
                lines.Add("Vendor ID:    0x" + vid.ToString("X4") + "  ->  " + BrandFromVid(vid));
                lines.Add("Serial:       " + sn);
                lines.Add("Firmware:     " + fw);
                ulong tnvm = BitConverter.ToUInt64(ctl, 280);
                if (tnvm > 0) lines.Add("Total NVM capacity (controller): " + (tnvm / 1000000000UL) + " GB");

                if (ns != null)
                {
                    ulong nsze = BitConverter.ToUInt64(ns, 0);
                    // The low four bits pick the active LBA format, and the byte at offset 2 of
                    // that four-byte format entry is the sector size as a power of two.
                    int flbas = ns[26] & 0x0F;
                    int lbads = ns[128 + 4 * flbas + 2];
                    // Shifting the sector count by that exponent gives bytes: 1953525168 sectors
                    // with an exponent of 9 gives 1,000,204,886,016 bytes, shown as 1000 GB with
                    // 512-byte sectors.
                    ulong real = nsze << lbads;
                    lines.Add("Namespace:    " + (real / 1000000000UL) + " GB  (" + (1 << lbads) + " byte sectors)");
                    // Relative difference against the drive's own size, with Math.Max keeping a
                    // zero namespace size from dividing by zero. For a 1000 GB namespace, a
                    // Windows size of 990 GB is 1% and passes, while 970 GB is 3% and warns.
                    double diff = Math.Abs((double)real - size) / Math.Max(1, (double)real);
                    if (diff > 0.02)
                    {
                        warnLevel = 2;
                        lines.Add("!! Windows size (" + (size / 1000000000L) + " GB) differs from the drive's own report - enclosure or firmware problem.");
                    }
                }
                string up = model.ToUpperInvariant();
                // A model name that claims a brand whose vendor ID is different raises warnLevel
                // to 2 directly; the next check uses Math.Max so it never lowers an earlier 2 to
                // 1.
                if (up.Contains("SAMSUNG") && vid != 0x144D)
                { warnLevel = 2; lines.Add("!! Model says Samsung but vendor ID is not Samsung - likely FAKE or relabelled."); }
                if ((up.StartsWith("WD") || up.Contains("SANDISK")) && vid != 0x15B7)
                { warnLevel = Math.Max(warnLevel, 1); lines.Add("!  Model says WD/SanDisk but vendor ID differs - check authenticity."); }
            }
            else
            {
                lines.Add("(Drive did not answer NVMe Identify - SATA M.2, or a USB enclosure that hides it. Showing Windows' view.)");
            }

            try
            {
                // Win32_DiskDrive Index is matched to the Storage disk number. Any failure skips
                // only these Windows lines.
                var scope = new ManagementScope(@"\\.\root\cimv2"); scope.Connect();
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_DiskDrive WHERE Index=" + d.Number)))
                    foreach (ManagementObject o in s.Get())
                    {
                        lines.Add("Windows model:    " + o["Model"]);
                        // A null serial becomes an empty string before trimming.
                        lines.Add("Windows serial:   " + (o["SerialNumber"] ?? "").ToString().Trim());
                        lines.Add("Firmware (Win):   " + o["FirmwareRevision"]);
                        lines.Add("Interface:        " + o["InterfaceType"] + " / " + d.Bus);
                        string pnp = (o["PNPDeviceID"] ?? "").ToString();
                        if (pnp.Length > 0) lines.Add("Connection ID:    " + pnp);
                        if (d.Bus == "USB") lines.Add("Connected through a USB enclosure/bridge. Speed and SMART depend on the enclosure.");
                    }
            }
            catch { }

            // Shows the Windows size both in decimal GB and in binary GiB, for example
            // 1,000,204,886,016 bytes as 1000 GB and 931.5 GiB.
            lines.Add("Capacity (Windows): " + (size / 1000000000L) + " GB decimal  (" + (size / 1073741824.0).ToString("0.0") + " GiB)");
            lines.Add("Partition style / read-only: " + PartStyle(d.Number) + " / " + (d.IsReadOnly ? "YES" : "no"));
            lines.Add("Volumes: " + Volumes(d.Number));
            lines.Add("Note: only a write test (\"Capacity test\") can prove the capacity is real; fake cards report a false size to Windows.");
            return lines;
        }

        /// <summary>
        /// Collects the drive letters of the disk's partitions; a zero or -1 DriveLetter means no
        /// letter and is skipped. Errors give an empty list.
        /// </summary>
        public static List<string> Letters(int n)
        {
            var res = new List<string>();
            try
            {
                var scope = new ManagementScope(Scope); scope.Connect();
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_Partition WHERE DiskNumber=" + n)))
                    foreach (ManagementObject o in s.Get())
                    {
                        long dl = GetLong(o, "DriveLetter");
                        if (dl > 0) res.Add(((char)dl).ToString());
                    }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Reads the partition style of the first matching disk: 1 is MBR, 2 is GPT, and any other
        /// value is RAW/none. No match or an error gives "?".
        /// </summary>
        public static string PartStyle(int n)
        {
            try
            {
                var scope = new ManagementScope(Scope); scope.Connect();
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT PartitionStyle FROM MSFT_Disk WHERE Number=" + n)))
                    foreach (ManagementObject o in s.Get())
                    {
                        long ps = GetLong(o, "PartitionStyle");
                        return ps == 1 ? "MBR" : (ps == 2 ? "GPT" : "RAW/none");
                    }
            }
            catch { }
            return "?";
        }

        /// <summary>
        /// Describes each partition as letter and size in decimal MB, such as "E: 64000 MB; (no
        /// letter) 16 MB;". TrimEnd removes only the final space, so the text ends with a
        /// semicolon.
        /// </summary>
        public static string Volumes(int n)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                var scope = new ManagementScope(Scope); scope.Connect();
                int cnt = 0;
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_Partition WHERE DiskNumber=" + n)))
                    foreach (ManagementObject o in s.Get())
                    {
                        cnt++;
                        long dl = GetLong(o, "DriveLetter");
                        long ds = GetLong(o, "Size");
                        sb.Append((dl > 0 ? ((char)dl) + ":" : "(no letter)") + " " + (ds / 1000000L) + " MB; ");
                    }
                // Zero partitions returns a fixed text instead of the empty builder; a query error
                // returns "?".
                if (cnt == 0) return "none (empty / unpartitioned)";
            }
            catch { return "?"; }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Scores a disk from the Windows flags and then from one SMART source, tried in order: the
        /// NVMe health log, the ATA SMART page, then the Storage reliability counters. Level rules
        /// hold on every path: severe findings set 2 directly, mild ones use Math.Max, so a level
        /// never drops once raised. Paths that never assign Percent leave the HealthResult default.
        /// </summary>
        public static HealthResult CheckHealth(DiskItem d)
        {
            var h = new HealthResult();
            int level = 0;
            if (d.IsReadOnly) { level = 2; h.Notes.Add("Disk is READ-ONLY. Delete/format is rejected or reverts after reboot. Typical of a drive locked at end of life or with a failing controller."); }
            if (d.HealthStatus == 1) { level = Math.Max(level, 1); h.Notes.Add("Windows reports health: Warning"); }
            if (d.HealthStatus == 2) { level = 2; h.Notes.Add("Windows reports health: Unhealthy"); }

            byte[] nhl = null;
            try { nhl = NvmeNative.ReadHealthLog(d.Number); } catch { }
            var sum = new List<string>();

            if (nhl != null)
            {
                h.HasSmart = true;
                // NVMe health log layout: byte 0 holds critical warning bits, bytes 1-2 the
                // temperature in kelvin, then spare, spare threshold and percentage used. Power-on
                // hours, unsafe shutdowns and media errors are read as 64-bit values at 128, 144
                // and 160.
                int cw = nhl[0];
                int temp = BitConverter.ToUInt16(nhl, 1);
                int spare = nhl[3], thr = nhl[4], used = nhl[5];
                ulong hours = BitConverter.ToUInt64(nhl, 128);
                ulong unsafe_ = BitConverter.ToUInt64(nhl, 144);
                ulong media = BitConverter.ToUInt64(nhl, 160);
                sum.Add("Wear used " + used + "%");
                sum.Add("Spare " + spare + "% (min " + thr + "%)");
                // A temperature of zero is treated as not reported and is left out of the summary
                // and the heat check.
                if (temp > 0) sum.Add("Temp " + (temp - 273) + " C");
                sum.Add("Power-on " + hours + " h");
                sum.Add("Media errors " + media);
                sum.Add("Unsafe shutdowns " + unsafe_);
                if (cw != 0)
                {
                    level = 2;
                    var bits = new List<string>();
                    if ((cw & 1) != 0) bits.Add("spare capacity below threshold");
                    if ((cw & 2) != 0) bits.Add("temperature outside the safe range");
                    if ((cw & 4) != 0) bits.Add("reliability degraded (flash/controller failing)");
                    if ((cw & 8) != 0) bits.Add("MEDIA IS IN READ-ONLY MODE: the card locked itself, writes and formats are not kept");
                    if ((cw & 16) != 0) bits.Add("volatile memory backup failed");
                    h.Notes.Add("NVMe critical warning 0x" + cw.ToString("X2") + ": " + string.Join("; ", bits.ToArray()));
                }
                if (media > 0) { level = 2; h.Notes.Add("Media/data integrity errors: " + media); }
                if (used >= 90) { level = 2; h.Notes.Add("Wear " + used + "% - end of life"); }
                else if (used >= 70) { level = Math.Max(level, 1); h.Notes.Add("Wear " + used + "%"); }
                if (spare <= thr) { level = 2; h.Notes.Add("Available spare is at or below threshold"); }
                // 75 C here is 348 K in the raw field.
                if (temp > 0 && temp - 273 >= 75) { level = Math.Max(level, 1); h.Notes.Add("High temperature: " + (temp - 273) + " C"); }
                // health percent: worst predominates
                int p = 100 - used;
                // Worst case wins: used 35% starts at 65, any media error caps it at 40, any
                // critical warning at 20, and spare at or below its threshold at 10.
                if (media > 0) p = Math.Min(p, 40);
                if (cw != 0) p = Math.Min(p, 20);
                if (spare <= thr) p = Math.Min(p, 10);
                h.Percent = Math.Max(0, Math.Min(100, p));
                h.CritWarn = cw; h.MediaErrors = (long)media; h.Used = used; h.Spare = spare; h.SpareThres = thr;
            }
            else
            {
                // SATA 2.5" / mSATA path: SMART attribute page
                byte[] page = null;
                try { page = NvmeNative.ReadAtaSmart(d.Number); } catch { }
                if (page != null)
                {
                    var attrs = new System.Collections.Generic.Dictionary<int, int[]>();
                    // The ATA SMART page holds up to 30 twelve-byte entries starting at offset 2.
                    // Each stores the ID at byte 0, the normalized value at +3, the worst value at
                    // +4, and raw data from +5, of which only the low three bytes are kept. An ID
                    // of 0 marks an empty slot, and a repeated ID keeps its later entry.
                    for (int i = 0; i < 30; i++)
                    {
                        int off = 2 + i * 12;
                        int id = page[off];
                        if (id == 0) continue;
                        int raw = page[off + 5] | (page[off + 6] << 8) | (page[off + 7] << 16);
                        attrs[id] = new int[] { page[off + 3], page[off + 4], raw };
                    }
                    h.HasSmart = true;
                    int[] a;
                    if (attrs.TryGetValue(9, out a)) sum.Add("Power-on " + a[2] + " h");
                    if (attrs.TryGetValue(194, out a)) sum.Add("Temp " + (a[2] & 0xFF) + " C");
                    // wear / life left (different vendors use different IDs)
                    int[] wear = null;
                    // The first ID present in this order supplies the wear entry, and its
                    // normalized value is read as life left.
                    foreach (int id in new int[] { 231, 233, 177, 202 })
                        if (wear == null && attrs.TryGetValue(id, out a)) wear = a;
                    if (wear != null)
                    {
                        // many SSDs report "remaining" as the normalized value
                        sum.Add("Life left ~" + wear[0] + "%");
                        if (wear[0] <= 10) { level = 2; h.Notes.Add("SSD life left only ~" + wear[0] + "%"); }
                        else if (wear[0] <= 30) { level = Math.Max(level, 1); h.Notes.Add("SSD life left ~" + wear[0] + "%"); }
                    }
                    // bad and nm are parallel arrays; any nonzero raw count among these IDs raises
                    // the level to 2.
                    int[] bad = { 5, 187, 197, 198 };
                    string[] nm = { "Reallocated sectors", "Reported uncorrectable errors", "Pending sectors", "Offline uncorrectable sectors" };
                    for (int i = 0; i < bad.Length; i++)
                        if (attrs.TryGetValue(bad[i], out a))
                        {
                            sum.Add(nm[i] + " " + a[2]);
                            if (a[2] > 0) { level = 2; h.Notes.Add(nm[i] + ": " + a[2]); }
                        }
                    if (attrs.TryGetValue(199, out a) && a[2] > 0)
                    { level = Math.Max(level, 1); h.Notes.Add("Interface CRC errors: " + a[2] + " (bad cable/contact)"); }

                    // Percent is the clamped life-left value, or -1 without a wear attribute. Any
                    // severe finding caps it at 30, or sets 30 when it was unknown; for example
                    // 80% life with 4 reallocated sectors becomes 30.
                    int p = wear != null ? Math.Max(0, Math.Min(100, wear[0])) : -1;
                    if (level >= 2) p = p < 0 ? 30 : Math.Min(p, 30);
                    h.Percent = p;
                }
                else
                {
                    // USB bridge: basic SMART via reliability counters
                    var c = page == null ? GetCounters(d.Number) : null;
                    if (c != null)
                    {
                        // Each counter is -1 when the property is missing, which is why every use
                        // checks for >= 0 or > 0.
                        long wear = GetLong(c, "Wear"), temp = GetLong(c, "Temperature"), hours = GetLong(c, "PowerOnHours");
                        long rerr = GetLong(c, "ReadErrorsTotal"), werr = GetLong(c, "WriteErrorsTotal"), runc = GetLong(c, "ReadErrorsUncorrected");
                        // HasSmart depends on wear, temperature, hours or read errors only; write
                        // and uncorrected counts alone do not set it.
                        if (wear >= 0 || temp >= 0 || hours >= 0 || rerr >= 0) h.HasSmart = true;
                        if (wear >= 0) sum.Add("Wear " + wear + "%");
                        if (temp > 0) sum.Add("Temp " + temp + " C");
                        if (hours >= 0) sum.Add("Power-on " + hours + " h");
                        if (rerr >= 0) sum.Add("Read errors " + rerr);
                        if (werr >= 0) sum.Add("Write errors " + werr);
                        if (wear >= 90) { level = 2; h.Notes.Add("Wear " + wear + "% - end of life"); }
                        else if (wear >= 70) { level = Math.Max(level, 1); h.Notes.Add("Wear " + wear + "%"); }
                        if (runc > 0) { level = 2; h.Notes.Add("Uncorrected read errors: " + runc); }
                        if (rerr > 0) { level = Math.Max(level, 1); h.Notes.Add("Read errors: " + rerr); }
                        if (werr > 0) { level = 2; h.Notes.Add("Write errors: " + werr); }
                        if (temp >= 75) { level = Math.Max(level, 1); h.Notes.Add("High temperature: " + temp + " C"); }
                        if (wear >= 0)
                        {
                            // Health is 100 minus wear, capped at 30 when any severe finding
                            // exists; for example wear 20 with write errors gives 30.
                            int p = 100 - (int)wear;
                            if (level >= 2) p = Math.Min(p, 30);
                            h.Percent = Math.Max(0, Math.Min(100, p));
                        }
                    }
                }
            }

            // The advice note is added whenever all three sources gave nothing readable.
            if (!h.HasSmart) h.Notes.Add("Health not readable through this enclosure/adapter (it blocks SMART). The surface scan still works; for full health, connect the card directly to an M.2 slot.");

            // Windows read-only / unhealthy is itself a typical sign of a controller locked at end of life
            if (h.Percent >= 0 && (d.IsReadOnly || d.HealthStatus == 2)) h.Percent = Math.Min(h.Percent, 10);

            // The health figure goes first in the summary only when known; the parts are joined
            // with spaced bars.
            if (h.Percent >= 0) sum.Insert(0, "Health " + h.Percent + "%");
            h.Summary = string.Join("  |  ", sum.ToArray());
            h.Level = level;
            return h;
        }
    }
}

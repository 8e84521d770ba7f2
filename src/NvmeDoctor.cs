/*
 * Holds the shared data types and helpers of a Windows drive tool: disk and health records, a
 * saved marker-test state, a raw sector reader, file-type carvers, two confirmation dialogs, and
 * the argument and message objects passed between the UI and a worker thread. The carvers take a
 * RawReader, the byte offset of a file signature and a length cap, and return a file length or -1
 * when the structure does not hold. PersistState keeps its data in a small text file under local
 * application data, so a later launch can load it, recompute the same markers at the same offsets
 * and compare them. Both dialogs expose their controls as public fields, so a caller reads the
 * user's choices after DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace NvmeDoctor
{
    public class DiskItem
    {
        public int Number;
        public string Model;
        /// <summary>
        /// Size is in bytes: FormatDialog divides it by 1,000,000,000 to show decimal GB and by
        /// 200,000,000 to estimate seconds at 200 MB/s.
        /// </summary>
        public long Size;
        /// <summary>
        /// FormatDialog compares this to exactly "USB" and adds its not-a-USB-disk warning for any
        /// other value.
        /// </summary>
        public string Bus;
        public bool IsSystem;
        public bool IsReadOnly;
        public bool IsOffline;
        public int HealthStatus;
    }

    // Plain-language drive health. Level: 0=OK, 1=WARNING, 2=BAD.
    public class HealthResult
    {
        /// <summary>
        /// Label treats any value of 2 or more as BAD.
        /// </summary>
        public int Level;
        public int Percent = -1;       // estimated health %, -1 when no SMART data
        public string Summary = "";    // raw status, e.g. "Predictive failure", "OK"
        public int CritWarn;           // NVMe critical warning byte (0 = none)
        public long MediaErrors;       // NVMe media errors
        public int Used;               // NVMe percentage used (wear)
        public int Spare;
        public int SpareThres;
        public List<string> Notes = new List<string>();
        public bool HasSmart;

        public string Label
        {
            get
            {
                // The Level checks come before the HasSmart check, so a BAD or WARNING level still
                // shows without SMART data, and NO SMART appears only when Level is below 1.
                if (Level >= 2) return "BAD";
                if (Level == 1) return "WARNING";
                if (!HasSmart) return "NO SMART";
                return "OK";
            }
        }

        // Short text for the small top-corner badge.
        public string Text
        {
            get
            {
                if (Percent < 0) return Label;    // no %, so BAD / OK instead
                return Percent + "% " + Label;    // e.g. "83% OK"
            }
        }

        // One clean line for the info box, e.g. "Healthy  ·  Wear 47%  ·  Spare 100%".
        public string Short
        {
            get
            {
                // The regex drops a leading "Health N% | " prefix, and Replace swaps the wide pipe
                // separators for middle dots, e.g. "Health 83% | Healthy  |  Wear 47%" becomes
                // "Healthy  ·  Wear 47%".
                string s = Summary;
                s = Regex.Replace(s, @"^Health \d+%\s*\|\s*", "");
                return s.Replace("  |  ", "  ·  ");
            }
        }
    }

    // Remembers a repair test between launches, so a reboot (full power cycle) can check it.
    internal class PersistState
    {
        /// <summary>
        /// The number of markers, and the length of the array that Offsets returns.
        /// </summary>
        public const int Count = 32;
        public int Seed;
        public long Size;
        public string Model = "";
        public DateTime Time;

        /// <summary>
        /// Creates the folder on every call so that Save and Load never meet a missing directory;
        /// Directory.CreateDirectory does nothing when the folder already exists.
        /// </summary>
        static string FilePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "EvvoLix", "NvmeDoctor");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "persist-test.txt");
        }

        /// <summary>
        /// Writes four lines in the same order that Load reads them by index. Time uses the
        /// round-trip "o" format so Load, with RoundtripKind, restores its DateTimeKind. Model must
        /// hold no line break, or the lines Load reads would shift.
        /// </summary>
        public void Save()
        {
            File.WriteAllLines(FilePath(), new string[] {
                Seed.ToString(), Size.ToString(), Model, Time.ToString("o") });
        }

        /// <summary>
        /// A missing file, a short file or any parse failure all return null, so a null result
        /// means there is no saved test to check.
        /// </summary>
        public static PersistState Load()
        {
            try
            {
                string[] l = File.ReadAllLines(FilePath());
                PersistState p = new PersistState();
                p.Seed = int.Parse(l[0]);
                p.Size = long.Parse(l[1]);
                p.Model = l[2];
                p.Time = DateTime.Parse(l[3], null, System.Globalization.DateTimeStyles.RoundtripKind);
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Errors are swallowed, so clearing the state never interrupts the caller.
        /// </summary>
        public static void Delete()
        {
            try { File.Delete(FilePath()); }
            catch {}
        }

        /// <summary>
        /// Spreads Count offsets across the disk on whole-MiB boundaries, starting at 1 MiB, with
        /// the last one 1 MiB before the end. For a 1024 MiB disk, span = 1022 MiB / 31 =
        /// 34,569,182 bytes, so o[0] = 1 MiB, o[1] = 33 MiB, o[30] = 990 MiB and o[31] = 1023 MiB.
        /// The span never drops below 1 MiB.
        /// </summary>
        public static long[] Offsets(long size)
        {
            const long MB = 1048576;
            long span = Math.Max(MB, (size - 2 * MB) / (Count - 1));
            long[] o = new long[Count];
            // Dividing by MB before multiplying back rounds each position down to a MiB boundary.
            for (int i = 0; i < Count - 1; i++) o[i] = MB + (span * i / MB) * MB;
            o[Count - 1] = (size - MB) / MB * MB;
            return o;
        }

        // Deterministic 4 KiB marker: recognisable text + pseudo-random body, fixed by (seed, index).
        public static byte[] Marker(int seed, int idx)
        {
            // Because the random seed comes from (seed, idx), a later check can rebuild the
            // expected 4 KiB block with the same runtime's Random instead of storing it. The first
            // 16 bytes are then overwritten with a fixed ASCII tag so that a found block is
            // recognisable.
            byte[] b = new byte[4096];
            new Random(seed + idx * 104729).NextBytes(b);
            Encoding.ASCII.GetBytes("NVMEDOC-PERSIST!").CopyTo(b, 0);
            return b;
        }
    }

    // Reads raw sectors from the card, aligned to whole 512-byte sectors.
    internal class RawReader
    {
        /// <summary>
        /// The stream is only read through here; it is opened and closed by whoever creates the
        /// reader.
        /// </summary>
        readonly FileStream fs;
        readonly long size;
        /// <summary>
        /// Called with the requested offset before each in-range ReadAt, and once at the start of
        /// CopyOut.
        /// </summary>
        public Action<long> OnTouch;

        public RawReader(FileStream f, long s) { fs = f; size = s; }

        /// <summary>
        /// Widens the request to whole 512-byte sectors, reads that span, then returns only the
        /// asked-for bytes. For off = 1000 and count = 100: start = 512, end = 1100, stop = 1536,
        /// 1024 bytes are read, 488 are skipped and 100 are returned. It returns null for an offset
        /// outside the disk or when nothing usable was read, and it may return fewer than count
        /// bytes near the end of the disk or after a short read.
        /// </summary>
        public byte[] ReadAt(long off, int count)
        {
            if (off < 0 || off >= size) return null;
            if (OnTouch != null) OnTouch(off);
            long start = off & ~511L;
            long end = Math.Min(size, off + count);
            long stop = (end + 511) & ~511L;
            // Caps the read at the disk end, so the last read is not a whole sector when size is
            // not a multiple of 512.
            if (stop > size) stop = size;
            int total = (int)(stop - start);
            if (total <= 0) return null;
            byte[] raw = new byte[total];
            fs.Seek(start, SeekOrigin.Begin);
            int got = 0, r;
            while (got < total)
            {
                r = fs.Read(raw, got, total - got);
                // A zero or negative read ends the loop, so the result is cut short instead of
                // spinning.
                if (r <= 0) break;
                got += r;
            }
            int skip = (int)(off - start);
            // Limited both by the bytes actually read past the skip and by the requested end.
            int avail = (int)Math.Min(got - skip, end - off);
            if (avail <= 0) return null;
            byte[] res = new byte[avail];
            Array.Copy(raw, skip, res, 0, avail);
            return res;
        }

        /// <summary>
        /// Copies len bytes in chunks of up to 4 MiB. It stops at the first null read, so the
        /// output file can be shorter than len, and the file is created or truncated even when
        /// nothing is read.
        /// </summary>
        public void CopyOut(long off, long len, string path)
        {
            if (OnTouch != null && off >= 0 && off < size) OnTouch(off);
            using (FileStream o = File.Create(path))
            {
                long done = 0;
                while (done < len)
                {
                    int want = (int)Math.Min(4 << 20, len - done);
                    byte[] b = ReadAt(off + done, want);
                    if (b == null) break;
                    o.Write(b, 0, b.Length);
                    done += b.Length;
                }
            }
        }
    }

    // File-type detectors: given a signature offset, work out the file length.
    internal static class Carver
    {
        // JPEG: walk SOI + length-prefixed segments, then scan entropy data for EOI.
        public static long JpegLen(RawReader r, long off, long max)
        {
            // Starts right after the 2-byte SOI marker at off.
            long p = off + 2;
            while (p < off + max)
            {
                byte[] hdr = r.ReadAt(p, 4);
                if (hdr == null || hdr.Length < 2 || hdr[0] != 0xFF) return -1;
                int m = hdr[1];
                // SOI, RST0-RST7 and TEM are markers with no length field, so only their 2 bytes
                // are skipped; a 0xFF fill byte is skipped on its own.
                if (m == 0xD8 || (m >= 0xD0 && m <= 0xD7) || m == 0x01) { p += 2; continue; }
                if (m == 0xFF) { p += 1; continue; }
                if (m == 0xD9) return p + 2 - off;
                if (hdr.Length < 4) return -1;
                // A big-endian segment length that counts its own 2 bytes, so the next marker sits
                // 2 + len past this one; e.g. FF E0 00 10 moves p forward by 18.
                int len = (hdr[2] << 8) | hdr[3];
                if (len < 2) return -1;
                p += 2 + len;
                // After the start-of-scan header comes entropy-coded data with no length, so it is
                // scanned for the next real marker in 1 MiB windows.
                if (m == 0xDA)
                {
                    bool found = false;
                    while (!found && p < off + max)
                    {
                        byte[] seg = r.ReadAt(p, 1 << 20);
                        if (seg == null || seg.Length < 2) return -1;
                        for (int i = 0; i < seg.Length - 1; i++)
                        {
                            if (seg[i] != 0xFF) continue;
                            int n = seg[i + 1];
                            // FF 00 (a stuffed byte) and restart markers belong to the scan data,
                            // so the pair is skipped and the scan goes on.
                            if (n == 0x00 || (n >= 0xD0 && n <= 0xD7)) { i++; continue; }
                            if (n == 0xD9) return p + i + 2 - off;
                            // Any other marker ends the scan data; p is set to that 0xFF and the
                            // outer loop parses it as a segment.
                            p += i; found = true; break;
                        }
                        // Moving one byte short of the window end lets a 0xFF at the window's last
                        // position be checked again together with the byte after it.
                        if (!found) p += seg.Length - 1;
                    }
                    if (!found) return -1;
                }
            }
            return -1;
        }

        // PNG: walk length-prefixed chunks to IEND.
        public static long PngLen(RawReader r, long off, long max)
        {
            // Starts after the 8-byte PNG signature.
            long p = off + 8;
            while (p < off + max)
            {
                // Each chunk is a 4-byte big-endian data length and a 4-byte type, followed by the
                // data and a 4-byte CRC, so the chunk takes 12 + len bytes in total.
                byte[] h = r.ReadAt(p, 8);
                if (h == null || h.Length < 8) return -1;
                long len = ((long)h[0] << 24) | ((long)h[1] << 16) | ((long)h[2] << 8) | h[3];
                for (int i = 4; i < 8; i++)
                    if ((h[i] < 'A' || h[i] > 'z') || (h[i] > 'Z' && h[i] < 'a')) return -1;
                if (len > max) return -1;
                p += 12 + len;
                // The IEND chunk is included in the length; with a zero-length IEND it adds
                // exactly 12 bytes.
                if (h[4] == 'I' && h[5] == 'E' && h[6] == 'N' && h[7] == 'D') return p - off;
            }
            return -1;
        }

        // PDF: find the last %%EOF before the next %PDF- header.
        public static long PdfLen(RawReader r, long off, long max)
        {
            // last keeps the end of the most recent "%%EOF" found; a later one replaces it, so
            // appended updates stay inside the file.
            long p = off, last = -1;
            while (p < off + max)
            {
                byte[] b = r.ReadAt(p, 1 << 20);
                if (b == null || b.Length < 8) break;
                for (int i = 0; i <= b.Length - 5; i++)
                {
                    if (b[i] != '%') continue;
                    if (b[i + 1] == '%' && b[i + 2] == 'E' && b[i + 3] == 'O' && b[i + 4] == 'F')
                    { last = p + i + 5; i += 4; continue; }
                    // The "%PDF-" at the starting offset itself is skipped; any later one marks
                    // the next file, and the result is cut at the last %%EOF before it.
                    if (!(p == off && i == 0))
                        if (b[i + 1] == 'P' && b[i + 2] == 'D' && b[i + 3] == 'F' && b[i + 4] == '-')
                        {
                            if (last <= 0) return -1;
                            return last - off;
                        }
                }
                // Stepping 4 bytes short of the window end lets a 5-byte token split across two
                // windows be seen whole in the next one.
                p += b.Length - 4;
            }
            // -1 when no %%EOF was found at all.
            return last <= 0 ? -1 : last - off;
        }

        // ZIP / Office: find the last End Of Central Directory record.
        public static long ZipLen(RawReader r, long off, long max)
        {
            // Scans forward in 1 MiB windows and returns at the first end-of-central-directory
            // signature "PK\x05\x06" it meets.
            long p = off;
            while (p < off + max)
            {
                byte[] b = r.ReadAt(p, 1 << 20);
                if (b == null || b.Length < 22) break;
                for (int i = 0; i <= b.Length - 22; i++)
                {
                    if (b[i] == 0x50 && b[i + 1] == 0x4B && b[i + 2] == 5 && b[i + 3] == 6)
                    {
                        // The little-endian comment length at bytes 20-21 of the 22-byte fixed
                        // record; the file ends after the record and the comment.
                        int cl = b[i + 20] | (b[i + 21] << 8);
                        return (p + i + 22 + cl) - off;
                    }
                }
                // The 21-byte overlap makes a record that starts near the end of one window fall
                // fully inside the next.
                p += b.Length - 21;
            }
            return -1;
        }

        public static string ZipExt(RawReader r, long off, long len)
        {
            // The central directory, which holds the entry names, sits at the end of the archive,
            // so only the last 64 KiB at most are searched.
            long tail = Math.Min(len, 64 << 10);
            byte[] b = r.ReadAt(off + len - tail, (int)tail);
            if (b == null) return "zip";
            string t = Encoding.ASCII.GetString(b);
            // Office Open XML files keep their parts under these folder prefixes. The checks run
            // in order, so an archive holding both "word/" and "xl/" entries reports docx.
            if (t.Contains("word/")) return "docx";
            if (t.Contains("xl/")) return "xlsx";
            if (t.Contains("ppt/")) return "pptx";
            return "zip";
        }

        static bool ValidBox(string t)
        {
            // Only these top-level box types count; the first box of any other type ends the walk
            // in Mp4Len.
            switch (t) { case "ftyp": case "moov": case "mdat": case "free": case "skip": case "wide":
                case "uuid": case "moof": case "mfra": case "sidx": case "pdin": case "meta": case "styp": return true; }
            return false;
        }

        // MP4 / MOV / 3GP: walk top-level ISO-BMFF boxes from the 'ftyp' at off.
        public static long Mp4Len(RawReader r, long off, long max, long diskSize)
        {
            // Adds up consecutive known top-level boxes; good counts how many were accepted.
            long p = off;
            int good = 0;
            while (p < off + max)
            {
                byte[] hdr = r.ReadAt(p, 16);
                if (hdr == null || hdr.Length < 8) break;
                long len = ((long)hdr[0] << 24) | ((long)hdr[1] << 16) | ((long)hdr[2] << 8) | hdr[3];
                string tag = Encoding.ASCII.GetString(hdr, 4, 4);
                if (!ValidBox(tag)) break;
                // A 32-bit size of 1 means the real size is a 64-bit big-endian value in the next
                // 8 bytes.
                if (len == 1)
                {
                    if (hdr.Length < 16) break;
                    len = 0;
                    for (int i = 8; i < 16; i++) len = (len << 8) | hdr[i];
                }
                // Sizes below 8 cannot hold a box header, so a size of 0 also stops the walk here.
                if (len < 8) break;
                p += len;
                good++;
            }
            // At least two boxes are needed, e.g. ftyp plus mdat; a ftyp of 32 bytes followed by a
            // 1000-byte mdat and then an unknown box gives 1032. The end is capped at diskSize
            // because a box may claim more than the disk holds.
            if (good < 2) return -1;
            return Math.Min(p, diskSize) - off;
        }
    }

    // Options dialog used when starting a recovery.
    internal class RecoverDialog : Form
    {
        public CheckBox Photos, Docs, Video, DeletedOnly;
        public TextBox Dest;

        /// <summary>
        /// fsMode selects the index-based recovery layout, which shows only DeletedOnly. Otherwise
        /// only the three type boxes are shown.
        /// </summary>
        public RecoverDialog(DiskItem d, bool fsMode)
        {
            Text = (fsMode ? "Recover with original names - Disk " : "Recover files (carving) - Disk ") + d.Number;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(500, 330);

            Label info = new Label();
            info.SetBounds(12, 10, 476, 110);
            info.Text = "File carving reads the whole card (read-only) and rebuilds files from their content. Use it for formatted, RAW or damaged cards.\r\n\r\nFile names and folders cannot be recovered. On SSD/M.2 cards, deleted data that was already TRIM-ed is usually gone for good. If the card still opens in Explorer, copy the files normally instead.";
            Controls.Add(info);

            Photos = new CheckBox(); Photos.Text = "Photos (JPG, PNG)"; Photos.Checked = true; Photos.SetBounds(16, 128, 400, 22);
            Docs = new CheckBox(); Docs.Text = "Documents (PDF, DOCX / XLSX / PPTX, ZIP)"; Docs.Checked = true; Docs.SetBounds(16, 152, 400, 22);
            Video = new CheckBox(); Video.Text = "Videos (MP4 / MOV / 3GP)"; Video.Checked = true; Video.SetBounds(16, 176, 400, 22);
            // This shares space with the type boxes, but it is only added in fsMode, when those
            // boxes are not added.
            DeletedOnly = new CheckBox(); DeletedOnly.Text = "Deleted files only (skip files that still exist)"; DeletedOnly.SetBounds(16, 140, 460, 22);
            if (fsMode)
            {
                info.Text = "Reads the card's file index (NTFS, exFAT, FAT32) and rebuilds files WITH their original names and folders. Works for existing files on a damaged/lost partition and for deleted files whose data is not overwritten yet.\r\n\r\nOutput: 'existing' and 'deleted' folders. If the index is wiped (full format, SSD TRIM) nothing can be found; use carving then. FAT12/16 and ext4 are not supported.";
                // In fsMode the hidden type boxes are forced on, so a caller that reads them gets
                // every type.
                Photos.Checked = Docs.Checked = Video.Checked = true;
                Controls.Add(DeletedOnly);
            }
            else { Controls.Add(Photos); Controls.Add(Docs); Controls.Add(Video); }

            Label l2 = new Label(); l2.Text = "Save recovered files to (a DIFFERENT drive, with enough free space):";
            l2.AutoSize = true; l2.Location = new Point(14, 214); Controls.Add(l2);
            // Read-only, so the folder can only be set through Browse.
            Dest = new TextBox(); Dest.SetBounds(14, 238, 372, 24); Dest.ReadOnly = true; Controls.Add(Dest);
            UiButton browse = new UiButton(BtnKind.Secondary); browse.Text = "Browse"; browse.SetBounds(394, 234, 92, 32);
            browse.Click += delegate
            {
                using (FolderBrowserDialog fd = new FolderBrowserDialog())
                    if (fd.ShowDialog(this) == DialogResult.OK) Dest.Text = fd.SelectedPath;
            };
            Controls.Add(browse);

            UiButton ok = new UiButton(BtnKind.Primary); ok.Text = "Start Recovery"; ok.SetBounds(256, 284, 134, 34);
            ok.Click += delegate
            {
                // Checks that a folder was chosen, and in carving mode that at least one type is
                // ticked, before returning OK.
                if (Dest.Text.Length == 0) { MessageBox.Show("Choose a destination folder first.", "Recover files"); return; }
                if (!fsMode && !Photos.Checked && !Docs.Checked && !Video.Checked) { MessageBox.Show("Tick at least one file type.", "Recover files"); return; }
                DialogResult = DialogResult.OK; Close();
            };
            UiButton cancel = new UiButton(BtnKind.Secondary); cancel.Text = "Cancel"; cancel.SetBounds(398, 284, 88, 34);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(cancel);
            CancelButton = cancel;
            Theme.Apply(this);
        }
    }

    // One entry read from the Windows drive event log.
    internal class EventRow
    {
        public DateTime Time;
        public int Id;
        /// <summary>
        /// Stays -1 when no disk number is set.
        /// </summary>
        public int Disk = -1;
        public string Meaning = "";
    }

    // Everything the worker thread needs to know, copied out of the UI.
    internal class WorkArgs
    {
        public Mode Mode;
        public string ConfirmModel;
        public long ConfirmSize;
        /// <summary>
        /// These defaults match FormatDialog's first file system and partition style choices and
        /// its default volume label.
        /// </summary>
        public string Fs = "NTFS";
        public string Style = "GPT";
        public string Label = "CARD";
        public bool FullFormat;
        public bool WipeAll;
        public List<int> Disks = new List<int>();
        public List<string> BackupLetters = new List<string>();
        public string BackupDest;
        public string RecDest;
        public bool RecPhotos, RecDocs, RecVideo, DeletedOnly;
    }

    // Format dialog: file system, partition style, label, and the disk must be typed to confirm.
    internal class FormatDialog : Form
    {
        /// <summary>
        /// Fs, Style, VolLabel and Method are created only for the "Format / Partition" page and
        /// stay null for every other kind.
        /// </summary>
        public ComboBox Fs, Style;
        public TextBox VolLabel;
        public TextBox Confirm;
        public ComboBox Method;          // quick / full / wipe+quick (format pages only)
        Label MethodHint;
        readonly string needed;
        /// <summary>
        /// Index 0 is quick, 1 is full and 2 is wipe then quick; both properties return false when
        /// Method was never created.
        /// </summary>
        public bool FullFormat { get { return Method != null && Method.SelectedIndex == 1; } }
        public bool WipeAll { get { return Method != null && Method.SelectedIndex == 2; } }

        void ShowHint(DiskItem d)
        {
            if (Method.SelectedIndex == 0)
                MethodHint.Text = "Quick format takes a few seconds. The old data is erased, not overwritten.";
            else
            {
                // Time to write the whole card at 200 MB/s. 16 GB gives 80 s and shows as "80
                // seconds"; 64 GB gives 320 s, which is 90 or more, so it shows as
                // Math.Round(5.33) = "5 minutes".
                double sec = d.Size / 200000000.0;  // ~200 MB/s
                string t = sec < 90 ? Math.Round(sec) + " seconds" : Math.Round(sec / 60.0) + " minutes";
                MethodHint.Text = "About " + t + " for " + (d.Size / 1000000000L) + " GB at 200 MB/s. Slower cards take longer.";
            }
        }

        public FormatDialog(DiskItem d, string kind, string volumes)
        {
            // The exact confirmation phrase, e.g. "ERASE 3" for disk 3.
            needed = "ERASE " + d.Number;
            Text = kind + " - Disk " + d.Number;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            // The format page is taller because it holds four option rows and a hint line.
            ClientSize = new Size(480, kind == "Format / Partition" ? 430 : 330);

            Label warn = new Label();
            warn.SetBounds(12, 10, 456, 110);
            warn.ForeColor = Theme.RedText;
            warn.Text = "ALL DATA ON THIS DISK WILL BE ERASED.\r\n\r\nDisk " + d.Number + ": " + d.Model + "\r\n" + (d.Size / 1000000000L) + " GB, bus " + d.Bus + "\r\n" + volumes + (d.Bus == "USB" ? "" : "\r\nWARNING: this is NOT a USB disk. Make sure it is really a test card!");
            Controls.Add(warn);

            int y = 126;
            if (kind == "Format / Partition")
            {
                AddLbl("File system", y);
                Fs = new ComboBox(); Fs.DropDownStyle = ComboBoxStyle.DropDownList;
                Fs.Items.AddRange(new object[] { "NTFS", "exFAT", "FAT32" }); Fs.SelectedIndex = 0;
                Fs.SetBounds(130, y - 3, 120, 24); Controls.Add(Fs);
                y += 32;

                AddLbl("Partition style", y);
                Style = new ComboBox(); Style.DropDownStyle = ComboBoxStyle.DropDownList;
                Style.Items.AddRange(new object[] { "GPT", "MBR" }); Style.SelectedIndex = 0;
                Style.SetBounds(130, y - 3, 120, 24); Controls.Add(Style);
                y += 32;

                AddLbl("Volume label", y);
                // 11 characters is the FAT32 volume label limit; it applies whatever file system
                // is chosen.
                VolLabel = new TextBox(); VolLabel.Text = "CARD"; VolLabel.MaxLength = 11;
                VolLabel.SetBounds(130, y - 3, 120, 24); Controls.Add(VolLabel);
                y += 32;

                AddLbl("Format method", y);
                Method = new ComboBox(); Method.DropDownStyle = ComboBoxStyle.DropDownList;
                Method.Items.AddRange(new object[] { "Quick format (fast, recommended)", "Full format (slow, writes the whole card)", "Wipe every sector, then quick format (very slow)" });
                Method.SelectedIndex = 0; Method.SetBounds(130, y - 3, 336, 24); Controls.Add(Method);
                y += 30;
                MethodHint = new Label();
                MethodHint.SetBounds(14, y, 452, 20);
                MethodHint.ForeColor = Theme.Muted;
                Controls.Add(MethodHint);
                y += 26;
                Method.SelectedIndexChanged += delegate { ShowHint(d); };
                ShowHint(d);
            }
            else
            {
                Label info = new Label();
                info.SetBounds(14, y - 6, 452, 70);
                // The repair estimate uses integer division plus one: 64 GB gives 320 s, then 320
                // / 60 = 5, plus 1 = 6 minutes.
                info.Text = kind == "Repair attempt"
                    ? "Tries to make a card with bad sectors usable again. 1) baseline scan and health, 2) writes zeros to EVERY sector (forces the card to move bad blocks to its spare flash) and formats, 3) full scan, 4) before / after report with a verdict. All data is erased and it takes long (about " + (d.Size / 200000000L / 60 + 1) + " minutes at 200 MB/s for " + (d.Size / 1000000000L) + " GB)."
                    : kind == "Persistence test"
                        ? "Step 1 of 2. Cleans the card and writes test markers, then asks you to unplug and reconnect the card (full power cycle). Step 2 checks whether the markers survived. If they vanish, the card does not store writes permanently and must be replaced."
                        : "Writes test patterns across the whole card and reads them back to find FAKE capacity (cards that claim more space than they have). The card is cleaned first and must be re-partitioned afterwards.";
                Controls.Add(info);
                y += 70;
            }

            AddLbl("Type  " + needed + "  to confirm:", y);
            y += 22;
            Confirm = new TextBox(); Confirm.SetBounds(14, y, 200, 24); Controls.Add(Confirm);

            UiButton ok = new UiButton(BtnKind.Danger); ok.Text = "Erase And Continue"; ok.SetBounds(228, y - 4, 150, 32);
            ok.Click += delegate
            {
                // Only a trimmed, case-sensitive exact match lets the dialog return OK.
                if (Confirm.Text.Trim() != needed) { MessageBox.Show("Type exactly: " + needed, "Confirm"); return; }
                DialogResult = DialogResult.OK; Close();
            };
            UiButton cancel = new UiButton(BtnKind.Secondary); cancel.Text = "Cancel"; cancel.SetBounds(386, y - 4, 86, 32);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok); Controls.Add(cancel);
            CancelButton = cancel;
            Theme.Apply(this);
        }

        void AddLbl(string t, int y)
        {
            Label l = new Label(); l.Text = t; l.AutoSize = true; l.Location = new Point(14, y); Controls.Add(l);
        }
    }

    // A message from the worker thread to the UI thread.
    internal class UiMsg
    {
        public string Kind;    // log | row | pct | reset | mark | cell
        public string Text;
        /// <summary>
        /// Black unless the sender sets a colour.
        /// </summary>
        public Color Color = Color.Black;
        public int Disk;     // which disk a row or map message belongs to
        public int Col;      // the list column of a row message, the map cell of a mark message
        public double Speed; // MB/s of a map cell; -1 a problem area, -2 one rewritten
        public int Total;    // the map's cell count for reset, mark and cell messages
    }
}

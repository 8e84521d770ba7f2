// Stand-in for Windows' diskpart.exe (`diskpart /s script`) on Linux / Mono: runs the script on the
// stand-in host folder (diskN.img, diskN.ini), really rewriting the image's MBR / GPT and boot
// sectors and the ini's flags, letters and labels, and prints diskpart's English messages, which
// the program reads. Like diskpart, it stops at the first failing command unless that has noerr.
#if STANDIN
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using H = NvmeDoctor.StandinHost;

namespace NvmeDoctor
{
    internal static class Diskpart
    {
        const long MiB = 1 << 20;
        const string Vds = "Virtual Disk Service error:\n", Ev = "\nSee the System Event Log for more information.";
        static int disk = -1, part = -1;

        // Code is diskpart's exit code: 4 a service failure, 5 a syntax error.
        class Fail : Exception { public int Code; public Fail(string m, int c = 4) : base(m) { Code = c; } }

        public static int Run(string[] args)
        {
            Console.WriteLine("\nMicrosoft DiskPart version 10.0.19041.3636\n\nCopyright (C) Microsoft Corporation.\nOn computer: " + Environment.MachineName.ToUpperInvariant() + "\n");
            if (args.Length < 2 || args[0].ToLowerInvariant() != "/s") { Console.WriteLine("This stand-in only runs scripts: diskpart /s <script>"); return 2; }
            if (!File.Exists(args[1])) { Console.WriteLine("The system cannot find the file specified."); return 3; }
            foreach (string raw in File.ReadAllLines(args[1]))
            {
                var t = Tokens(raw);
                if (t.Count == 0 || Is(t[0], "rem")) continue;
                if (Is(t[0], "exit")) break;
                bool noerr = t.RemoveAll(x => Is(x, "noerr")) > 0;
                Console.WriteLine();
                try { Do(t); }
                catch (Exception e) when (e is Fail || e is IOException || e is UnauthorizedAccessException)
                {
                    Console.WriteLine(e is Fail ? e.Message : "DiskPart has encountered an error: " + e.Message + Ev);
                    if (!noerr) return e is Fail ? ((Fail)e).Code : 4;
                }
            }
            return 0;
        }

        // Words split at blanks; quotes group a value such as label="MY CARD" and are dropped.
        static List<string> Tokens(string s)
        {
            var res = new List<string>(); var sb = new StringBuilder(); bool q = false;
            foreach (char c in s + " ")
                if (c == '"') q = !q;
                else if (char.IsWhiteSpace(c) && !q) { if (sb.Length > 0) res.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            return res;
        }

        // diskpart takes keywords abbreviated to three letters or more ("sel dis 1").
        static bool Is(string a, string w) { return a.Equals(w, StringComparison.OrdinalIgnoreCase) || (a.Length >= 3 && w.StartsWith(a, StringComparison.OrdinalIgnoreCase)); }
        static string Opt(List<string> t, string k)
        {
            var x = t.FirstOrDefault(s => s.StartsWith(k + "=", StringComparison.OrdinalIgnoreCase));
            return x == null ? null : x.Substring(k.Length + 1);
        }

        static void Do(List<string> t)
        {
            string c = t[0], o = t.Count > 1 ? t[1] : "", a = t.Count > 2 ? t[2] : "";
            if (Is(c, "select") && Is(o, "disk")) SelectDisk(a);
            else if (Is(c, "select") && Is(o, "partition")) SelectPart(a);
            else if (Is(c, "attributes") && Is(o, "disk") && Is(a, "clear") && t.Count > 3 && Is(t[3], "readonly")) ClearReadonly();
            else if (Is(c, "online") && Is(o, "disk")) Online();
            else if (Is(c, "clean")) Clean();
            else if (Is(c, "convert") && (Is(o, "gpt") || Is(o, "mbr"))) Convert(Is(o, "gpt"));
            else if (Is(c, "create") && Is(o, "partition") && Is(a, "primary")) Create(Opt(t, "size"));
            else if (Is(c, "format")) Format((Opt(t, "fs") ?? "ntfs").ToUpperInvariant(), Opt(t, "label") ?? "", t.Any(x => Is(x, "quick")));
            else if (Is(c, "assign")) Assign(Opt(t, "letter"));
            else if (Is(c, "list") && Is(o, "partition")) List();
            else if (Is(c, "detail") && Is(o, "partition")) Detail();
            else if (Is(c, "delete") && Is(o, "partition")) Delete();
            else throw new Fail("The arguments specified for this command are not valid.\nFor more information on the command type: HELP " + c.ToUpperInvariant(), 5);
        }

        // ------------------------------------------------------------ selection and flags

        static Dictionary<string, string> Sel()
        {
            var ini = disk < 0 ? null : H.Disk(disk);
            if (ini == null) throw new Fail("There is no disk selected.\nPlease select a disk and try again.");
            return ini;
        }

        // For every command that writes to the card; a locked card stays write protected.
        static void Writable()
        {
            var ini = Sel();
            if (H.Flag(ini, "locked") || H.Flag(ini, "readonly")) throw new Fail("DiskPart has encountered an error: The media is write protected." + Ev);
            if (H.Flag(ini, "offline")) throw new Fail(Vds + "The disk is offline.");
            if (H.ImageSize(disk) < MiB) throw new Fail("DiskPart has encountered an error: The device is not ready." + Ev);
        }

        static void SelectDisk(string a)
        {
            part = -1;
            if (!int.TryParse(a, out disk) || H.Disk(disk) == null) { disk = -1; throw new Fail("The disk you specified is not valid.\n\nThere is no disk selected."); }
            Console.WriteLine("Disk " + disk + " is now the selected disk.");
        }

        static void SelectPart(string a)
        {
            Sel();
            if (!int.TryParse(a, out part) || part < 1 || part > Parts().Count) { part = -1; throw new Fail("The partition you specified is not valid.\nPlease select a valid partition.\n\nThere is no partition selected."); }
            Console.WriteLine("Partition " + part + " is now the selected partition.");
        }

        static void ClearReadonly()
        {
            if (H.Flag(Sel(), "locked")) throw new Fail("DiskPart failed to clear disk attributes.");
            H.Set(disk, "readonly", null);
            Console.WriteLine("Disk attributes cleared successfully.");
        }

        static void Online()
        {
            if (!H.Flag(Sel(), "offline")) throw new Fail(Vds + "This disk is already online.");
            H.Set(disk, "offline", null);
            Console.WriteLine("DiskPart successfully onlined the selected disk.");
        }

        static List<H.Part> Parts() { int st; return H.Partitions(disk, out st); }

        static H.Part Selected(string what)
        {
            Sel();
            var ps = Parts();
            if (part < 1 || part > ps.Count) throw new Fail("There is no " + what + " selected.\nPlease select a " + what + " and try again.");
            return ps[part - 1];
        }

        // ------------------------------------------------------------ image access

        static FileStream Open() { return new FileStream(H.ImagePath(disk), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite); }
        static void Put(FileStream s, long off, byte[] b) { s.Seek(off, SeekOrigin.Begin); s.Write(b, 0, b.Length); }

        // Writes only chunks that are not zero already, so a sparse image stays sparse.
        static void Zero(FileStream s, long off, long len)
        {
            var z = new byte[MiB];
            for (long p = off, end = Math.Min(off + len, s.Length); p < end; p += MiB)
            {
                int n = (int)Math.Min(MiB, end - p);
                if (H.ReadAt(s, p, n).Any(x => x != 0)) { s.Seek(p, SeekOrigin.Begin); s.Write(z, 0, n); }
            }
        }

        // Little-endian fields as (offset, width, value) triples.
        static void F(byte[] b, params long[] t) { for (int i = 0; i < t.Length; i += 3) for (int k = 0; k < t[i + 1]; k++) b[t[i] + k] = (byte)(t[i + 2] >> (8 * k)); }
        static void Txt(byte[] b, int o, string s, bool wide = false) { (wide ? Encoding.Unicode : Encoding.ASCII).GetBytes(s).CopyTo(b, o); }
        static long I64(byte[] b, int o) { return BitConverter.ToInt64(b, o); }

        static uint Crc(byte[] b, int len)
        {
            uint c = 0xFFFFFFFF;
            for (int i = 0; i < len; i++) { c ^= b[i]; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1)); }
            return ~c;
        }

        // The partition table as bytes: the MBR sector, and on GPT the header and entry array.
        class Table
        {
            public int Style, Size = 128; public long Sectors; public byte[] Mbr, Hdr, Ents;
            public Table(FileStream s)
            {
                Sectors = s.Length / 512; Mbr = H.ReadAt(s, 0, 512); Hdr = H.ReadAt(s, 512, 512);
                if (Encoding.ASCII.GetString(Hdr, 0, 8) == "EFI PART")
                {
                    Style = 2; Size = BitConverter.ToInt32(Hdr, 84);
                    Ents = H.ReadAt(s, I64(Hdr, 72) * 512, Math.Min(BitConverter.ToInt32(Hdr, 80), 256) * Size);
                }
                else if (Mbr[510] == 0x55 && Mbr[511] == 0xAA) Style = 1;
            }
            // Used slots in table order as {slot, first LBA, last LBA}; position + 1 is the partition
            // number, as StandinHost.Partitions (so also the WMI stand-in) counts it.
            public List<long[]> Used()
            {
                var r = new List<long[]>();
                if (Style == 2) { for (int i = 0; i < Ents.Length / Size; i++) if (!Free(i)) r.Add(new[] { i, I64(Ents, i * Size + 32), I64(Ents, i * Size + 40) }); }
                else if (Style == 1) for (int i = 0; i < 4; i++) { int e = 446 + 16 * i; long st = BitConverter.ToUInt32(Mbr, e + 8); if (!Free(i)) r.Add(new[] { i, st, st + BitConverter.ToUInt32(Mbr, e + 12) - 1 }); }
                return r;
            }
            public bool Free(int i) { return Style == 2 ? Ents.Skip(i * Size).Take(16).All(x => x == 0) : Mbr[450 + 16 * i] == 0; }
            public void Save(FileStream s)
            {
                Put(s, 0, Mbr);
                if (Style != 2) return;
                // Both copies with their CRCs, so that fdisk and Windows accept the table.
                long n = Sectors;
                F(Hdr, 88, 4, Crc(Ents, Ents.Length));
                for (int copy = 0; copy < 2; copy++)
                {
                    var h = (byte[])Hdr.Clone();
                    F(h, 16, 4, 0, 24, 8, copy == 0 ? 1 : n - 1, 32, 8, copy == 0 ? n - 1 : 1, 72, 8, copy == 0 ? 2 : n - 1 - (Ents.Length + 511) / 512);
                    F(h, 16, 4, Crc(h, 92));
                    Put(s, I64(h, 72) * 512, Ents); Put(s, I64(h, 24) * 512, h);
                }
            }
        }

        // ------------------------------------------------------------ commands that change the card

        static void Clean()
        {
            Writable();
            if (H.Flag(Sel(), "system")) throw new Fail(Vds + "Clean is not allowed on the disk containing the current boot,\nsystem, pagefile, crashdump or hibernation volume.");
            using (var s = Open()) { Zero(s, 0, MiB); Zero(s, s.Length - MiB, MiB); }
            // The volumes go with the table: their letters, labels and files.
            foreach (var kv in Sel())
                if (kv.Key.StartsWith("letter.") || kv.Key.StartsWith("label."))
                {
                    H.Set(disk, kv.Key, null);
                    if (kv.Key.StartsWith("letter.")) DropVolume(kv.Value);
                }
            part = -1;
            Console.WriteLine("DiskPart succeeded in cleaning the disk.");
        }

        static void DropVolume(string letter)
        {
            string d = H.VolumeDir(letter);
            if (letter.Length == 1 && Directory.Exists(d)) Directory.Delete(d, true);
        }

        static void Convert(bool gpt)
        {
            Writable();
            int st; bool used = H.Partitions(disk, out st).Count > 0;
            // Like diskpart, a disk that holds partitions or already has the asked style is not convertible.
            if (used || st == (gpt ? 2 : 1)) throw new Fail(Vds + "The specified disk is not convertible. CDROMs and DVDs\nare examples of disks that are not convertible.");
            using (var s = Open()) NewTable(s, gpt);
            Console.WriteLine("DiskPart successfully converted the selected disk to " + (gpt ? "GPT" : "MBR") + " format.");
        }

        static void NewTable(FileStream s, bool gpt)
        {
            // Old tables of either style go first, so only the new one is found.
            var t = new Table(s) { Style = gpt ? 2 : 1, Mbr = new byte[512], Hdr = new byte[512], Ents = new byte[128 * 128], Size = 128 };
            Zero(s, 0, 34 * 512); Zero(s, (t.Sectors - 33) * 512, 33 * 512);
            F(t.Mbr, 510, 2, 0xAA55);
            if (!gpt) F(t.Mbr, 440, 4, new Random().Next());   // a fresh disk signature
            else
            {
                // The protective MBR (one 0xEE entry over the disk) and an empty 128-entry table.
                F(t.Mbr, 448, 1, 2, 450, 4, 0xFFFFFFEE, 454, 4, 1, 458, 4, Math.Min(t.Sectors - 1, uint.MaxValue));
                Txt(t.Hdr, 0, "EFI PART");
                F(t.Hdr, 8, 4, 0x10000, 12, 4, 92, 40, 8, 34, 48, 8, t.Sectors - 34, 80, 4, 128, 84, 4, 128);
                Guid.NewGuid().ToByteArray().CopyTo(t.Hdr, 56);
            }
            t.Save(s);
        }

        static void Create(string sizeArg)
        {
            Writable();
            long want = 0;
            if (sizeArg != null && (!long.TryParse(sizeArg, out want) || want <= 0)) throw new Fail("The arguments specified for this command are not valid.", 5);
            want *= 2048;
            using (var s = Open())
            {
                var t = new Table(s);
                // A raw disk gets MBR, as diskpart initializes it.
                if (t.Style == 0) { NewTable(s, false); t = new Table(s); }
                var used = t.Used();
                long lo = t.Style == 2 ? I64(t.Hdr, 40) : 1, hi = t.Style == 2 ? I64(t.Hdr, 48) : Math.Min(t.Sectors - 1, uint.MaxValue);
                long start = -1, count = 0, at = lo;
                // The first free extent that fits, starting on a 1 MiB boundary.
                foreach (var ext in used.OrderBy(u => u[1]).Concat(new[] { new[] { 0, hi + 1, hi } }))
                {
                    long a = (at + 2047) / 2048 * 2048, room = ext[1] - a;
                    if (start < 0 && room >= Math.Max(want, 2048)) { start = a; count = want > 0 ? want : room; }
                    at = Math.Max(at, ext[2] + 1);
                }
                int slot = Enumerable.Range(0, t.Style == 2 ? t.Ents.Length / t.Size : 4).Where(t.Free).DefaultIfEmpty(-1).First();
                if (start < 0 || slot < 0) throw new Fail(Vds + "There is not enough usable space for this operation.");
                if (t.Style == 2)
                {
                    int e = slot * t.Size;
                    Array.Clear(t.Ents, e, t.Size);
                    new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7").ToByteArray().CopyTo(t.Ents, e); Guid.NewGuid().ToByteArray().CopyTo(t.Ents, e + 16);
                    F(t.Ents, e + 32, 8, start, e + 40, 8, start + count - 1); Txt(t.Ents, e + 56, "Basic data partition", true);
                }
                else F(t.Mbr, 446 + 16 * slot, 8, unchecked((long)0xFFFFFE07FFFFFE00), 454 + 16 * slot, 4, start, 458 + 16 * slot, 4, count);
                t.Save(s);
                // A new partition holds no file system until it is formatted, as on Windows.
                Zero(s, start * 512, Math.Min(MiB, count * 512));
                var after = t.Used();
                part = after.FindIndex(u => u[0] == slot) + 1;
                Remap(used, after);
            }
            Console.WriteLine("DiskPart succeeded in creating the specified partition.");
        }

        // Letters and labels are kept by partition number; when a change renumbers the partitions,
        // they follow their partition (found by its start), and a removed one's are dropped.
        static void Remap(List<long[]> before, List<long[]> after)
        {
            var keep = new List<KeyValuePair<string, string>>();
            foreach (var kv in Sel())
            {
                int dot = kv.Key.IndexOf('.'), n;
                if (!(kv.Key.StartsWith("letter.") || kv.Key.StartsWith("label.")) || !int.TryParse(kv.Key.Substring(dot + 1), out n) || n < 1 || n > before.Count) continue;
                int j = after.FindIndex(u => u[1] == before[n - 1][1]);
                H.Set(disk, kv.Key, null);
                if (j >= 0) keep.Add(new KeyValuePair<string, string>(kv.Key.Substring(0, dot + 1) + (j + 1), kv.Value));
                else if (kv.Key.StartsWith("letter.")) DropVolume(kv.Value);
            }
            foreach (var kv in keep) H.Set(disk, kv.Key, kv.Value);
        }

        static void Delete()
        {
            Writable();
            Selected("partition");
            using (var s = Open())
            {
                var t = new Table(s); var used = t.Used(); int slot = (int)used[part - 1][0];
                if (t.Style == 2) Array.Clear(t.Ents, slot * t.Size, t.Size); else Array.Clear(t.Mbr, 446 + 16 * slot, 16);
                t.Save(s);
                Remap(used, t.Used());
            }
            part = -1;
            Console.WriteLine("DiskPart successfully deleted the selected partition.");
        }

        static void Format(string fs, string label, bool quick)
        {
            Writable();
            var p = Selected("volume");
            long n = p.Size / 512, hid = p.Offset / 512, serial = new Random().Next();
            var b = new byte[512]; var root = new byte[32];
            long head, backup, fat = 0, fatLen = 0, rootAt, eoc = 0xFFFFFFFF;
            if (fs == "FAT32")
            {
                if (p.Size > 32L << 30) throw new Fail(Vds + "The volume size is too big.");
                // Cluster sizes as Windows picks them: 512 B below 260 MB, then 4, 8, 16 KiB.
                int spc = p.Size < 260 * MiB ? 1 : p.Size < 8L << 30 ? 8 : p.Size < 16L << 30 ? 16 : 32, rs = 32;
                fatLen = (n - rs + 128L * spc) / (128L * spc + 1);
                if ((n - rs - 2 * fatLen) / spc < 65525) throw new Fail(Vds + "The volume size is too small.");
                F(b, 0, 3, 0x9058EB, 11, 2, 512, 13, 1, spc, 14, 2, rs, 16, 1, 2, 21, 1, 0xF8, 24, 2, 63, 26, 2, 255, 28, 4, hid, 32, 4, n,
                    36, 4, fatLen, 44, 4, 2, 48, 2, 1, 50, 2, 6, 64, 1, 0x80, 66, 1, 0x29, 67, 4, serial);
                string l = (label.Length == 0 ? "NO NAME" : label.ToUpperInvariant()).PadRight(11).Substring(0, 11);
                Txt(b, 3, "MSDOS5.0"); Txt(b, 71, l); Txt(b, 82, "FAT32   ");
                // The label also as the root directory's first entry, where Windows reads it.
                Txt(root, 0, l); root[11] = 8;
                fat = rs; eoc = 0x0FFFFFFF; rootAt = rs + 2 * fatLen; head = rootAt + spc; backup = 6;
            }
            else if (fs == "EXFAT")
            {
                // 4 KiB clusters up to 256 MB, then 32 KiB, then 128 KiB; the root directory is cluster 2.
                int sh = p.Size <= 256 * MiB ? 3 : p.Size <= 32L << 30 ? 6 : 8, spc = 1 << sh;
                fat = 128; fatLen = ((n >> sh) * 4 + 519) / 512; rootAt = (fat + fatLen + spc - 1) / spc * spc;
                F(b, 0, 3, 0x9076EB, 64, 8, hid, 72, 8, n, 80, 4, fat, 84, 4, fatLen, 88, 4, rootAt, 92, 4, (n - rootAt) >> sh,
                    96, 4, 2, 100, 4, serial, 104, 2, 0x100, 108, 1, 9, 109, 1, sh, 110, 1, 1, 111, 1, 0x80);
                Txt(b, 3, "EXFAT   ");
                string l = label.Length > 11 ? label.Substring(0, 11) : label;
                root[0] = 0x83; root[1] = (byte)l.Length; Txt(root, 2, l, true);
                head = rootAt + spc; backup = 12;
            }
            else if (fs == "NTFS")
            {
                // 4 KiB clusters, 1 KiB records; the MFT (cluster 4) is cleared but not built.
                F(b, 0, 3, 0x9052EB, 11, 2, 512, 13, 1, 8, 21, 1, 0xF8, 24, 2, 63, 26, 2, 255, 28, 4, hid, 36, 4, 0x800080,
                    40, 8, n - 1, 48, 8, 4, 56, 8, 2, 64, 1, 0xF6, 68, 1, 1, 72, 4, serial);
                Txt(b, 3, "NTFS    ");
                rootAt = head = 160; backup = n - 1;
            }
            else throw new Fail(Vds + "The file system is incompatible.");
            F(b, 510, 2, 0xAA55);
            using (var s = Open())
            {
                // A full format writes every sector; a quick one only the file system's structures.
                Zero(s, p.Offset, quick ? head * 512 : p.Size);
                Put(s, p.Offset, b); Put(s, p.Offset + backup * 512, b);
                if (fs == "FAT32") { var info = new byte[512]; F(info, 0, 4, 0x41615252, 484, 4, 0x61417272, 488, 8, -1, 508, 4, 0xAA550000); Put(s, p.Offset + 512, info); Put(s, p.Offset + 7 * 512, info); }
                // Each FAT starts with the media entries and the root directory's end of chain.
                var f0 = new byte[12]; F(f0, 0, 4, eoc - 7, 4, 8, eoc | eoc << 32);
                for (long i = 0; fat > 0 && i < (fs == "FAT32" ? 2 : 1); i++) Put(s, p.Offset + (fat + i * fatLen) * 512, f0);
                if (label.Length > 0) Put(s, p.Offset + rootAt * 512, root);
                var t = new Table(s);
                if (t.Style == 1) { t.Mbr[450 + 16 * t.Used()[part - 1][0]] = (byte)(fs == "FAT32" ? 0x0C : 0x07); t.Save(s); }
            }
            H.Set(disk, "label." + part, label.Length > 0 ? label : null);
            // A formatted volume is empty, so its mounted files go too.
            string letter = H.Str(Sel(), "letter." + part, null);
            if (letter != null) { DropVolume(letter); Directory.CreateDirectory(H.VolumeDir(letter)); }
            Console.WriteLine("  100 percent completed\n\nDiskPart successfully formatted the volume.");
        }

        static void Assign(string want)
        {
            Selected("volume");
            var taken = H.Disks().SelectMany(d => H.Disk(d) ?? new Dictionary<string, string>()).Where(kv => kv.Key.StartsWith("letter.")).Select(kv => kv.Value.ToUpperInvariant()).ToList();
            string mine = H.Str(Sel(), "letter." + part, null);
            // A letter with leftover files in volumes/ is skipped, so a new volume never shows old files.
            Func<string, bool> free = x => x == mine || (!taken.Contains(x) && (!Directory.Exists(H.VolumeDir(x)) || !Directory.EnumerateFileSystemEntries(H.VolumeDir(x)).Any()));
            string l = want != null ? want.TrimEnd(':').ToUpperInvariant() : mine ?? "DEFGHIJKLMNOPQRSTUVWXYZ".Select(ch => ch.ToString()).FirstOrDefault(free);
            if (l == null || l.Length != 1 || !free(l)) throw new Fail(Vds + "The specified drive letter is not free to be assigned.");
            if (mine != null && mine != l) DropVolume(mine);
            H.Set(disk, "letter." + part, l);
            Directory.CreateDirectory(H.VolumeDir(l));
            Console.WriteLine("DiskPart successfully assigned the drive letter or mount point.");
        }

        // ------------------------------------------------------------ reports

        // diskpart's sizes: the largest unit that still shows 10 or more, e.g. 1024 KB, 100 MB.
        static string Sz(long b)
        {
            int i = 0;
            while (i < 4 && b >= 10L << (10 * (i + 1))) i++;
            return (b >> (10 * i)) + " " + new[] { "B", "KB", "MB", "GB", "TB" }[i];
        }

        static void List()
        {
            Sel();
            var ps = Parts();
            if (ps.Count == 0) { Console.WriteLine("There are no partitions on this disk to show."); return; }
            Console.WriteLine("  Partition ###  Type              Size     Offset\n  -------------  ----------------  -------  -------");
            foreach (var p in ps)
            {
                string kind = p.MbrType == 5 || p.MbrType == 15 ? "Extended" : p.GptType == null || p.GptType.Contains("ebd0a0a2") ? "Primary" : "Unknown";
                Console.WriteLine("{0} Partition {1,-3}  {2,-16}  {3,7}  {4,7}", p.Number == part ? "*" : " ", p.Number, kind, Sz(p.Size), Sz(p.Offset));
            }
        }

        static void Detail()
        {
            var p = Selected("partition"); var ini = Sel();
            // Volume numbers run over all disks, as diskpart numbers the machine's volumes.
            int vol = p.Number, st;
            foreach (int d in H.Disks().Where(d => d < disk)) vol += H.Partitions(d, out st).Count;
            Console.WriteLine("Partition " + p.Number + "\nType    : " + (p.GptType != null ? p.GptType.Trim('{', '}') + "\nHidden  : No\nRequired: No\nAttrib  : 0000000000000000"
                : p.MbrType.ToString("X2") + "\nHidden  : No\nActive  : No") + "\nOffset in Bytes: " + p.Offset + "\n");
            Console.WriteLine("  Volume ###  Ltr  Label        Fs     Type        Size     Status     Info\n  ----------  ---  -----------  -----  ----------  -------  ---------  --------");
            string label = H.Str(ini, "label." + p.Number, "");
            Console.WriteLine("* Volume {0,-3}   {1,-1}   {2,-11}  {3,-5}  Partition   {4,7}  Healthy", vol, H.Str(ini, "letter." + p.Number, " "),
                label.Length > 11 ? label.Substring(0, 11) : label, H.FileSystem(disk, p.Offset), Sz(p.Size));
        }
    }
}
#endif

// Stand-in host: the folder that plays this machine and its disks for the WMI, device, event-log
// and helper-program stand-ins (see README, "Stand-ins"). Every call reads the folder afresh, so a
// test or a person can plug a disk in (add diskN.ini and diskN.img) while the program runs.
#if STANDIN
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NvmeDoctor
{
    internal static class StandinHost
    {
        /// <summary>$STANDIN_HOST, or $HOME/standin-host when it is unset.</summary>
        public static string Dir
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("STANDIN_HOST");
                return string.IsNullOrEmpty(d) ? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/tmp", "standin-host") : d;
            }
        }

        public static string IniPath(int n) { return Path.Combine(Dir, "disk" + n + ".ini"); }
        public static string ImagePath(int n) { return Path.Combine(Dir, "disk" + n + ".img"); }
        public static string VolumeDir(string letter) { return Path.Combine(Dir, "volumes", letter.ToUpperInvariant()); }

        /// <summary>key=value lines; null when the file is missing.</summary>
        public static Dictionary<string, string> ReadIni(string path)
        {
            if (!File.Exists(path)) return null;
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.TrimStart().StartsWith("#")) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (IOException) { return null; }
            return d;
        }

        public static Dictionary<string, string> Disk(int n) { return ReadIni(IniPath(n)); }

        /// <summary>The numbers of the disks that exist now (one diskN.ini each), ascending.</summary>
        public static List<int> Disks()
        {
            var res = new List<int>();
            if (Directory.Exists(Dir))
                foreach (string f in Directory.GetFiles(Dir, "disk*.ini"))
                {
                    int n;
                    if (int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(4), out n)) res.Add(n);
                }
            res.Sort();
            return res;
        }

        /// <summary>Sets one key of diskN.ini; a null value removes it.</summary>
        public static void Set(int n, string key, string value)
        {
            var ini = Disk(n);
            if (ini == null) return;
            if (value == null) ini.Remove(key); else ini[key] = value;
            var sb = new StringBuilder();
            foreach (var kv in ini) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            File.WriteAllText(IniPath(n), sb.ToString());
        }

        public static string Str(Dictionary<string, string> ini, string key, string def)
        {
            string v;
            return ini != null && ini.TryGetValue(key, out v) ? v : def;
        }

        /// <summary>A decimal or 0x-hex number; def when absent or unreadable.</summary>
        public static long Num(Dictionary<string, string> ini, string key, long def)
        {
            string v = Str(ini, key, null);
            if (v == null) return def;
            try { return v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(v.Substring(2), 16) : long.Parse(v); }
            catch (FormatException) { return def; }
        }

        public static bool Flag(Dictionary<string, string> ini, string key) { return Num(ini, key, 0) != 0; }

        /// <summary>The image length, the disk's size; -1 when there is no image (a dead card).</summary>
        public static long ImageSize(int n)
        {
            var fi = new FileInfo(ImagePath(n));
            return fi.Exists ? fi.Length : -1;
        }

        public class Part
        {
            public int Number;          // 1-based, in table order, as Windows numbers them
            public long Offset, Size;   // bytes
            public string GptType;      // "{guid}" on GPT, else null
            public int MbrType;         // MBR type byte, 0 on GPT
        }

        public static byte[] ReadAt(Stream s, long off, int len)
        {
            var b = new byte[len];
            if (off < 0 || off >= s.Length) return b;
            s.Seek(off, SeekOrigin.Begin);
            int got = 0, r;
            while (got < len && (r = s.Read(b, got, len - got)) > 0) got += r;
            return b;
        }

        /// <summary>Partition style read from the image: 0 RAW, 1 MBR, 2 GPT; and its partitions.</summary>
        public static List<Part> Partitions(int n, out int style)
        {
            style = 0;
            var res = new List<Part>();
            if (ImageSize(n) < 1024) return res;
            using (var s = new FileStream(ImagePath(n), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] mbr = ReadAt(s, 0, 512), hdr = ReadAt(s, 512, 512);
                if (Encoding.ASCII.GetString(hdr, 0, 8) == "EFI PART")
                {
                    style = 2;
                    long lba = BitConverter.ToInt64(hdr, 72);
                    int count = Math.Min(BitConverter.ToInt32(hdr, 80), 256), size = BitConverter.ToInt32(hdr, 84);
                    if (size < 128) return res;
                    byte[] ents = ReadAt(s, lba * 512, count * size);
                    for (int i = 0; i < count; i++)
                    {
                        var g = new byte[16];
                        Array.Copy(ents, i * size, g, 0, 16);
                        var guid = new Guid(g);
                        if (guid == Guid.Empty) continue;
                        long first = BitConverter.ToInt64(ents, i * size + 32), last = BitConverter.ToInt64(ents, i * size + 40);
                        res.Add(new Part { Number = res.Count + 1, Offset = first * 512, Size = (last - first + 1) * 512, GptType = "{" + guid + "}" });
                    }
                }
                else if (mbr[510] == 0x55 && mbr[511] == 0xAA)
                {
                    style = 1;
                    for (int i = 0; i < 4; i++)
                    {
                        int e = 446 + 16 * i;
                        if (mbr[e + 4] == 0) continue;
                        res.Add(new Part { Number = res.Count + 1, Offset = BitConverter.ToUInt32(mbr, e + 8) * 512L, Size = BitConverter.ToUInt32(mbr, e + 12) * 512L, MbrType = mbr[e + 4] });
                    }
                }
            }
            return res;
        }

        /// <summary>The file system that a boot sector names: NTFS, exFAT, FAT32, or RAW.</summary>
        public static string FileSystem(int n, long offset)
        {
            if (ImageSize(n) <= offset) return "RAW";
            byte[] b;
            using (var s = new FileStream(ImagePath(n), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) b = ReadAt(s, offset, 512);
            string oem = Encoding.ASCII.GetString(b, 3, 8);
            if (oem == "NTFS    ") return "NTFS";
            if (oem == "EXFAT   ") return "exFAT";
            if (Encoding.ASCII.GetString(b, 82, 8) == "FAT32   ") return "FAT32";
            return "RAW";
        }
    }
}
#endif

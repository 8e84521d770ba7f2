// Stand-ins for Windows' robocopy.exe and defrag.exe on Linux / Mono, and the entry point of all
// three helper stand-ins (diskpart is in Diskpart.cs): one program, copied as diskpart.exe,
// robocopy.exe and defrag.exe, that acts by the name it was started as. Drive X: is the host
// folder's volumes/X/ (see stubs/Host.cs).
#if STANDIN
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using H = NvmeDoctor.StandinHost;

namespace NvmeDoctor
{
    internal static class Tools
    {
        static int Main(string[] args)
        {
            string me = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
            // Run as StandinTools.exe, the first argument names the tool.
            if (me == "standintools" && args.Length > 0) { me = args[0].ToLowerInvariant(); args = args.Skip(1).ToArray(); }
            if (me == "diskpart") return Diskpart.Run(args);
            if (me == "robocopy") return Robocopy(args);
            if (me == "defrag") return Defrag(args);
            Console.Error.WriteLine("usage: StandinTools diskpart|robocopy|defrag args (or run it copied under one of those names)");
            return 2;
        }

        static string Map(string p)
        {
            if (p.Length < 2 || p[1] != ':' || !char.IsLetter(p[0])) return p;
            return Path.Combine(H.VolumeDir(p.Substring(0, 1)), p.Substring(2).Replace('\\', '/').Trim('/'));
        }

        static string Now(string f) { return DateTime.Now.ToString(f); }

        // Summary counters, per row: total, copied, skipped, failed.
        static long[] dirs = new long[4], files = new long[4], bytes = new long[4];

        static int Robocopy(string[] a)
        {
            // Source and destination come first, so a Linux path there is not taken for an option.
            var pos = a.Take(2).ToList(); var xd = new List<string>(); bool sub = false, inXd = false;
            foreach (string x in a.Skip(2))
                if (x.StartsWith("/")) { string u = x.ToUpperInvariant(); inXd = u == "/XD"; sub |= u == "/E" || u == "/S"; }
                else if (inXd) xd.Add(x);
            Console.WriteLine("\n" + new string('-', 79) + "\n   ROBOCOPY     ::     Robust File Copy for Windows\n" + new string('-', 79) + "\n");
            if (pos.Count < 2) { Console.WriteLine("ERROR : Invalid Parameter #1 : \"" + string.Join(" ", a) + "\""); return 16; }
            Console.WriteLine("  Started : " + Now("F") + "\n   Source : " + pos[0] + "\n     Dest : " + pos[1] + "\n");
            if (!Directory.Exists(Map(pos[0])))
            {
                Console.WriteLine(Now("yyyy/MM/dd HH:mm:ss") + " ERROR 2 (0x00000002) Accessing Source Directory " + pos[0] + "\nThe system cannot find the file specified.");
                return 16;
            }
            Copy(Map(pos[0]), Map(pos[1]), sub, xd);
            Console.WriteLine(new string('-', 78) + "\n\n               Total    Copied   Skipped  Mismatch    FAILED    Extras");
            Row("Dirs :", dirs.Select(v => v.ToString()));
            Row("Files :", files.Select(v => v.ToString()));
            Row("Bytes :", bytes.Select(Size));
            Console.WriteLine("   Ended : " + Now("F"));
            // robocopy's exit bits: 1 files copied, 8 some copies failed.
            return (files[1] > 0 ? 1 : 0) | (files[3] > 0 ? 8 : 0);
        }

        static void Row(string name, IEnumerable<string> v)
        {
            var c = v.ToList();
            Console.WriteLine("{0,10}{1,10}{2,10}{3,10}{4,10}{5,10}{4,10}", name, c[0], c[1], c[2], 0, c[3]);
        }

        static string Size(long b)
        {
            double d = b; int i = -1;
            while (d >= 1024 && i < 3) { d /= 1024; i++; }
            return i < 0 ? b.ToString() : d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + "kmgt"[i];
        }

        static void Copy(string src, string dst, bool sub, List<string> xd)
        {
            dirs[0]++;
            dirs[Directory.Exists(dst) ? 2 : 1]++;
            Directory.CreateDirectory(dst);
            foreach (var fi in new DirectoryInfo(src).GetFiles())
            {
                var di = new FileInfo(Path.Combine(dst, fi.Name));
                // Like robocopy, a file of the same size and time is not copied again; the time is
                // compared to 2 s, as with /FFT, since Mono sets file times to whole microseconds.
                int k = di.Exists && di.Length == fi.Length && Math.Abs((di.LastWriteTimeUtc - fi.LastWriteTimeUtc).TotalSeconds) < 2 ? 2 : 1;
                try { if (k == 1) { fi.CopyTo(di.FullName, true); File.SetLastWriteTimeUtc(di.FullName, fi.LastWriteTimeUtc); } }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    k = 3;
                    Console.WriteLine(Now("yyyy/MM/dd HH:mm:ss") + " ERROR 5 (0x00000005) Copying File " + fi.FullName + "\n" + e.Message);
                }
                files[0]++; bytes[0] += fi.Length; files[k]++; bytes[k] += fi.Length;
            }
            if (sub)
                foreach (string d in Directory.GetDirectories(src))
                    if (!xd.Any(x => x.Equals(Path.GetFileName(d), StringComparison.OrdinalIgnoreCase) || Map(x).TrimEnd('/') == d))
                        Copy(d, Path.Combine(dst, Path.GetFileName(d)), sub, xd);
        }

        // defrag X: /L retrims the volume; here it checks that the volume is there and writable.
        static int Defrag(string[] a)
        {
            Console.WriteLine("Microsoft Drive Optimizer\nCopyright (c) Microsoft Corp.\n");
            string v = a.FirstOrDefault(x => !x.StartsWith("/")) ?? "", l = v.Substring(0, Math.Min(1, v.Length)).ToUpperInvariant();
            if (v.TrimEnd('\\').Length != 2 || v[1] != ':') { Console.WriteLine("The parameter is incorrect. (0x80070057)"); return 87; }
            if (!Directory.Exists(H.VolumeDir(l))) { Console.WriteLine("The system cannot find the drive specified. (0x8007000F)"); return 15; }
            foreach (var ini in H.Disks().Select(H.Disk))
                if (ini != null && ini.Any(kv => kv.Key.StartsWith("letter.") && kv.Value.ToUpperInvariant() == l) && (H.Flag(ini, "locked") || H.Flag(ini, "readonly")))
                { Console.WriteLine("The media is write protected. (0x80070013)"); return 19; }
            Console.WriteLine("Invoking retrim on (" + l + ":)...\n\n\tRetrim:  100% complete.\n\nThe operation completed successfully.");
            return 0;
        }
    }
}
#endif

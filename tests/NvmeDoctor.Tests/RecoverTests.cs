using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Xunit;

namespace NvmeDoctor.Tests
{
    /// <summary>Deep Recover (carving) and Smart Recover (FAT32 / exFAT / NTFS metadata) on cards built with the Debian tools.</summary>
    [Collection("window")]
    public class RecoverTests : IDisposable
    {
        readonly Ui ui = new Ui();
        readonly Random rnd = new Random(7);
        string Out { get { return Path.Combine(ui.Host, "out"); } }
        public void Dispose() { ui.Dispose(); }

        byte[] Noise(int n) { var b = new byte[n]; rnd.NextBytes(b); return b; }
        static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }
        static int I32(byte[] d, int o) { return BitConverter.ToInt32(d, o); }

        /// <summary>Runs a bash script in the host folder (files in in/); a missing tool fails here with its message.</summary>
        void Sh(string script, params object[] files)
        {
            Directory.CreateDirectory(Path.Combine(ui.Host, "in"));
            for (int i = 0; i < files.Length; i += 2) File.WriteAllBytes(Path.Combine(ui.Host, "in", (string)files[i]), (byte[])files[i + 1]);
            var p = Process.Start(new ProcessStartInfo("bash", "-e") { WorkingDirectory = ui.Host, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            p.StandardInput.Write("exec 2>&1; export PATH=$PATH:/usr/sbin:/sbin MTOOLS_SKIP_CHECK=1\n" + script);
            p.StandardInput.Close();
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, script + "\n" + o);
        }

        string Run(Mode m, bool deletedOnly = false)
        {
            if (ui.Form == null) ui.Open();
            return ui.Run(m, 1, delegate (WorkArgs a) { a.RecDest = Out; a.RecPhotos = a.RecDocs = a.RecVideo = true; a.DeletedOnly = deletedOnly; });
        }

        /// <summary>The job's one output folder holds exactly these files, byte for byte.</summary>
        void Expect(Dictionary<string, byte[]> want)
        {
            string root = Assert.Single(Directory.GetDirectories(Out));
            var got = new List<string>(); var keys = new List<string>(want.Keys);
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) got.Add(f.Substring(root.Length + 1));
            got.Sort(StringComparer.Ordinal); keys.Sort(StringComparer.Ordinal);
            Assert.Equal(keys, got);
            foreach (var kv in want) Assert.True(Convert.ToBase64String(kv.Value) == Convert.ToBase64String(File.ReadAllBytes(Path.Combine(root, kv.Key))), kv.Key);
            Directory.Delete(Out, true);
        }

        static byte[] Cat(params byte[][] parts)
        {
            var m = new MemoryStream();
            foreach (byte[] p in parts) m.Write(p, 0, p.Length);
            return m.ToArray();
        }

        static uint Crc(byte[] d)
        {
            uint c = ~0u;
            foreach (byte b in d) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1)); }
            return ~c;
        }

        /// <summary>A ZIP of stored entries (name, data pairs); each entry's data starts on a 512-byte boundary.</summary>
        static byte[] Zip(params object[] e)
        {
            var z = new MemoryStream(); var cd = new MemoryStream();
            var w = new BinaryWriter(z); var c = new BinaryWriter(cd);
            for (int i = 0; i < e.Length; i += 2)
            {
                byte[] n = Ascii((string)e[i]), d = (byte[])e[i + 1];
                int at = (int)z.Position, pad = (512 - (at + 30 + n.Length) % 512) % 512;
                w.Write(0x04034b50); w.Write((short)20); w.Write(0); w.Write(0); w.Write(Crc(d)); w.Write(d.Length); w.Write(d.Length);
                w.Write((short)n.Length); w.Write((short)pad); w.Write(n); w.Write(new byte[pad]); w.Write(d);
                c.Write(0x02014b50); c.Write(0x00140014); c.Write(0); c.Write(0); c.Write(Crc(d)); c.Write(d.Length); c.Write(d.Length);
                c.Write(n.Length); c.Write(0); c.Write((short)0); c.Write(0); c.Write(at); c.Write(n);
            }
            int cdAt = (int)z.Position, count = e.Length / 2;
            w.Write(cd.ToArray()); w.Write(0x06054b50); w.Write(0); w.Write((short)count); w.Write((short)count); w.Write((int)cd.Length); w.Write(cdAt); w.Write((short)0);
            return z.ToArray();
        }

        [Fact]
        public void DeepRecoverCarvesEveryTypeWholeAndOnlyOnce()
        {
            ui.Disk(1, 64L << 20, "model=Camera Card", "bus=7");
            byte[] jpg, png;
            using (var bmp = new Bitmap(200, 200))
            {
                for (int x = 0; x < 200; x++) for (int y = 0; y < 200; y++) bmp.SetPixel(x, y, Color.FromArgb(rnd.Next(1 << 24) | -16777216));
                var m = new MemoryStream(); bmp.Save(m, ImageFormat.Jpeg); jpg = m.ToArray();
                m = new MemoryStream(); bmp.Save(m, ImageFormat.Png); png = m.ToArray();
            }
            string text = "";
            for (int i = 0; i < 60; i++) text += "BT /F1 12 Tf 72 " + (780 - 12 * i) + " Td (Line " + i + " of the report) Tj ET\n";
            // An incrementally updated PDF: the carve must run to its last %%EOF.
            byte[] pdf = Ascii("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
                + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Contents 4 0 R/Resources<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>>>>>>>endobj\n"
                + "4 0 obj<</Length " + text.Length + ">>stream\n" + text + "endstream endobj\ntrailer<</Size 5/Root 1 0 R>>\n%%EOF\n"
                + "2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1/Rotate 90>>endobj\ntrailer<</Size 5/Root 1 0 R>>\n%%EOF");
            byte[] zip = Zip("notes.txt", Ascii(text));
            // A DOCX that stores a photo on a sector boundary: the photo must not come out a second time.
            byte[] docx = Zip("[Content_Types].xml", Ascii("<?xml version=\"1.0\"?><Types/>"), "word/document.xml", Ascii("<w:document/>"), "word/media/image1.jpg", jpg);
            byte[] mp4 = Cat(Ascii("\0\0\0\x18" + "ftypisom\0\0\x02\0isomiso2"), new byte[] { 0, 1, 144, 8 }, Ascii("mdat"), Noise(102400), Ascii("\0\0\0\x08moov"));
            var planted = new[] { jpg, png, zip, docx, mp4, pdf, pdf };
            long[] at = { 1 << 20, 2 << 20, 3 << 20, 4 << 20, 5 << 20, 8 << 20, (8 << 20) + ((pdf.Length + 511) & ~511) };   // the second PDF right after the first
            using (var f = new FileStream(ui.Img(1), FileMode.Open))
                for (int i = 0; i < at.Length; i++) { f.Position = at[i]; f.Write(planted[i], 0, planted[i].Length); }

            string log = Run(Mode.Recover);
            foreach (string s in new[] { "1 x .jpg", "1 x .png", "1 x .zip", "1 x .docx", "1 x .mp4", "2 x .pdf", "Total 7 file(s) saved" }) Assert.Contains(s, log);
            string[] names = { "photos/recovered_00001.jpg", "photos/recovered_00002.png", "documents/recovered_00003.zip", "documents/recovered_00004.docx",
                "videos/recovered_00005.mp4", "documents/recovered_00006.pdf", "documents/recovered_00007.pdf" };
            var want = new Dictionary<string, byte[]>();
            for (int i = 0; i < names.Length; i++) want[names[i]] = planted[i];
            Expect(want);
        }

        [Fact]
        public void SmartRecoverFat32InAPartitionKeepsNamesAndFoldersAndSeesReusedClusters()
        {
            ui.Disk(1, 40L << 20, "model=FAT Card", "bus=7");
            byte[] keep = Noise(3000), beach = Noise(5000), gone = Noise(6000), nb = Noise(6000);
            Sh("echo start=2048,type=c | sfdisk -q disk1.img; mkfs.fat -F 32 -s 1 --offset 2048 disk1.img; I=disk1.img@@1M\n"
                + "mmd -i $I ::/Docs ::/Trip; mcopy -i $I in/keep '::/Docs/keep me.txt'; mcopy -i $I in/beach '::/Trip/beach day.jpg'; mcopy -i $I in/gone ::/gone.bin; mdel -i $I ::/gone.bin",
                "keep", keep, "beach", beach, "gone", gone);
            // No next-free hint in FSInfo: mtools allocates from the start, so the new file takes gone.bin's clusters
            // (in another folder, as mtools would reuse gone.bin's directory slot too).
            using (var f = new FileStream(ui.Img(1), FileMode.Open)) { f.Position = (1 << 20) + 512 + 492; f.Write(new byte[] { 255, 255, 255, 255 }, 0, 4); }
            Sh("mcopy -i disk1.img@@1M in/new '::/Docs/new copy.bin'; mdeltree -i disk1.img@@1M ::/Trip", "new", nb);

            string log = Run(Mode.FsRecover);
            Assert.Contains("Found FAT32 volume at 1 MB -> Volume1_FAT32", log);
            Assert.Contains("Saved: 3   Overwritten (data gone): 1   Skipped (compressed/encrypted/complex): 0   Failed: 0", log);
            Expect(new Dictionary<string, byte[]> { { "Volume1_FAT32/existing/Docs/keep me.txt", keep }, { "Volume1_FAT32/existing/Docs/new copy.bin", nb },
                { "Volume1_FAT32/deleted/Trip/beach day.jpg", beach } });

            log = Run(Mode.FsRecover, true);
            Assert.Contains("[deleted files only]", log);
            Expect(new Dictionary<string, byte[]> { { "Volume1_FAT32/deleted/Trip/beach day.jpg", beach } });
        }

        /// <summary>Writes an exFAT file entry set (0x85 file, 0xC0 stream, 0xC1 names; in-use bits cleared when deleted).</summary>
        static void ExEntry(byte[] d, ref int at, bool deleted, bool dir, string name, int cluster, int size, bool fatChain)
        {
            int n = (name.Length + 14) / 15, u = deleted ? 0 : 0x80;
            d[at] = (byte)(0x05 | u); d[at + 1] = (byte)(1 + n); d[at + 4] = (byte)(dir ? 0x10 : 0x20);
            int s = at + 32;
            d[s] = (byte)(0x40 | u); d[s + 1] = (byte)(fatChain ? 1 : 3); d[s + 3] = (byte)name.Length;
            BitConverter.GetBytes((long)size).CopyTo(d, s + 8); BitConverter.GetBytes(cluster).CopyTo(d, s + 20); BitConverter.GetBytes((long)size).CopyTo(d, s + 24);
            for (int k = 0; k < n; k++)
            {
                d[s + 32 * (k + 1)] = (byte)(0x41 | u);
                Encoding.Unicode.GetBytes(name, 15 * k, Math.Min(15, name.Length - 15 * k), d, s + 32 * (k + 1) + 2);
            }
            at += 32 * (2 + n);
        }

        [Fact]
        public void SmartRecoverBareExfatKeepsNamesAndFoldersAndSeesAReusedChain()
        {
            ui.Disk(1, 32L << 20, "model=exFAT Card", "bus=7");
            Sh("mkfs.exfat disk1.img");
            byte[] d = File.ReadAllBytes(ui.Img(1)), photo = Noise(5000), draft = Noise(3000), nb = Noise(6000);
            int cb = 1 << (d[108] + d[109]), heap = I32(d, 88) << d[108], fat = I32(d, 80) << d[108], bitmap = 0;
            Func<int, int> at = c => heap + (c - 2) * cb;
            int root = at(I32(d, 96)), cam = at(10);
            for (; d[root] != 0; root += 32) if (d[root] == 0x81) bitmap = at(I32(d, root + 20));
            foreach (int c in new[] { 10, 11, 12, 14, 15 }) d[bitmap + (c - 2) / 8] |= (byte)(1 << ((c - 2) % 8));
            ExEntry(d, ref root, false, true, "Camera", 10, cb, false);
            ExEntry(d, ref cam, false, false, "IMG_0001 from the trip.jpg", 11, photo.Length, false);
            ExEntry(d, ref root, true, false, "old draft.txt", 13, draft.Length, false);
            ExEntry(d, ref root, true, false, "lost.bin", 14, nb.Length, true);   // its FAT chain now belongs to new.bin
            ExEntry(d, ref root, false, false, "new.bin", 14, nb.Length, true);
            BitConverter.GetBytes(15).CopyTo(d, fat + 14 * 4); BitConverter.GetBytes(-1).CopyTo(d, fat + 15 * 4);
            photo.CopyTo(d, at(11)); draft.CopyTo(d, at(13)); nb.CopyTo(d, at(14));
            File.WriteAllBytes(ui.Img(1), d);

            string log = Run(Mode.FsRecover);
            Assert.Contains("Found EXFAT volume at 0 MB -> Volume1_EXFAT", log);
            Assert.Contains("Saved: 3   Overwritten (data gone): 1   Skipped (compressed/encrypted/complex): 0   Failed: 0", log);
            Expect(new Dictionary<string, byte[]> { { "Volume1_EXFAT/existing/Camera/IMG_0001 from the trip.jpg", photo }, { "Volume1_EXFAT/existing/new.bin", nb },
                { "Volume1_EXFAT/deleted/old draft.txt", draft } });
        }

        /// <summary>Deletes an NTFS file as Windows does: clears its record's in-use flag and frees its clusters in $Bitmap.</summary>
        void NtfsDelete(string name)
        {
            byte[] d = File.ReadAllBytes(ui.Img(1));
            int mft = I32(d, 48) * 4096;   // mkntfs -c 4096, 1 KiB records
            Func<int, int[]> run = r =>
            {
                int a = r + BitConverter.ToUInt16(d, r + 20);
                while (I32(d, a) != 0x80) a += I32(d, a + 4);
                int p = a + BitConverter.ToUInt16(d, a + 32), ls = d[p] & 15, os = d[p] >> 4, len = 0, lcn = 0;
                for (int i = ls; i > 0; i--) len = len << 8 | d[p + i];
                for (int i = os; i > 0; i--) lcn = lcn << 8 | d[p + ls + i];
                return new[] { lcn, len };
            };
            var l1 = Encoding.GetEncoding(28591);
            int from = mft + 24 * 1024, o = l1.GetString(d, from, 256 * 1024).IndexOf(l1.GetString(Encoding.Unicode.GetBytes(name)), StringComparison.Ordinal);
            Assert.True(o >= 0, name);
            int rec = from + o / 1024 * 1024;   // the file's own record (records from 24 on)
            d[rec + 22] &= 0xFE;
            int[] f = run(rec), bm = run(mft + 6 * 1024);
            for (int c = f[0]; c < f[0] + f[1]; c++) d[bm[0] * 4096 + c / 8] &= (byte)~(1 << (c % 8));
            File.WriteAllBytes(ui.Img(1), d);
        }

        [Fact]
        public void SmartRecoverBareNtfsKeepsNamesAndSeesReusedClusters()
        {
            ui.Disk(1, 32L << 20, "model=NTFS Card", "bus=7");
            byte[] readme = Noise(200), report = Noise(9000), gone = Noise(9000), nb = Noise(9000);
            Sh("mkntfs -F -Q -q -c 4096 disk1.img; ntfscp disk1.img in/readme 'read me.txt'; ntfscp disk1.img in/report 'old report.bin'; ntfscp disk1.img in/gone gone.bin",
                "readme", readme, "report", report, "gone", gone);
            NtfsDelete("gone.bin");
            Sh("ntfscp disk1.img in/new new.bin", "new", nb);   // takes the clusters gone.bin freed
            NtfsDelete("old report.bin");

            string log = Run(Mode.FsRecover);
            Assert.Contains("Found NTFS volume at 0 MB -> Volume1_NTFS", log);
            Assert.Contains("Saved: 3   Overwritten (data gone): 1   Skipped (compressed/encrypted/complex): 0   Failed: 0", log);
            Expect(new Dictionary<string, byte[]> { { "Volume1_NTFS/existing/read me.txt", readme }, { "Volume1_NTFS/existing/new.bin", nb },
                { "Volume1_NTFS/deleted/old report.bin", report } });
        }
    }
}

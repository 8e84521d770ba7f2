/*
 * Builds card images with known content and runs Deep Recover (Mode.Recover) or Smart Recover
 * (Mode.FsRecover) on disk 1, then compares the saved files byte for byte. Images are made with
 * Debian tools through Sh. They are then edited directly with Put, NtfsDelete or raw byte writes
 * to reproduce deletions and reused clusters. Run starts a job with every file type on and output
 * under Out. Expect checks that Out holds one job folder with exactly the given files, then
 * deletes Out so a test can run another job; Smart adds the log checks of a metadata recovery.
 */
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
    /// <summary>Deep Recover (carving) and Smart Recover (FAT32 / exFAT / NTFS metadata), on cards made with the Debian tools.</summary>
    [Collection("window")]
    public class RecoverTests : IDisposable
    {
        readonly Ui ui = new Ui();
        /// <summary>
        /// A fixed seed makes the noise and the random pictures the same on every run.
        /// </summary>
        readonly Random rnd = new Random(7);
        string Out { get { return Path.Combine(ui.Host, "out"); } }
        public void Dispose() { ui.Dispose(); }

        byte[] Noise(int n) { var b = new byte[n]; rnd.NextBytes(b); return b; }
        /// <summary>
        /// Code page 28591 maps each byte to the char of the same value and back, so A and
        /// GetString keep bytes exact.
        /// </summary>
        static readonly Encoding L1 = Encoding.GetEncoding(28591);
        static byte[] A(string s) { return L1.GetBytes(s); }
        static int I32(byte[] d, int o) { return BitConverter.ToInt32(d, o); }
        /// <summary>
        /// Overwrites bytes in place at a byte offset; the image must exist.
        /// </summary>
        static void Put(string img, long at, byte[] b) { using (var f = new FileStream(img, FileMode.Open)) { f.Position = at; f.Write(b, 0, b.Length); } }

        /// <summary>Runs bash in the host folder on in/ files (name, bytes pairs); a missing tool fails here.</summary>
        void Sh(string script, params object[] files)
        {
            Directory.CreateDirectory(Path.Combine(ui.Host, "in"));
            for (int i = 0; i < files.Length; i += 2) File.WriteAllBytes(Path.Combine(ui.Host, "in", (string)files[i]), (byte[])files[i + 1]);
            var p = Process.Start(new ProcessStartInfo("bash", "-e") { WorkingDirectory = ui.Host, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            p.StandardInput.Write("exec 2>&1; export PATH=$PATH:/usr/sbin:/sbin MTOOLS_SKIP_CHECK=1 I=disk1.img@@1M\n" + script);
            p.StandardInput.Close();
            // Output is read to the end before waiting, so a full pipe cannot stall bash.
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, script + "\n" + o);
        }

        string Run(Mode m, bool delOnly = false)
        {
            // The window opens on the first job only, after the test has declared its disk.
            if (ui.Form == null) ui.Open();
            return ui.Run(m, 1, delegate (WorkArgs a) { a.RecDest = Out; a.RecPhotos = a.RecDocs = a.RecVideo = true; a.DeletedOnly = delOnly; });
        }

        /// <summary>The job's output folder holds exactly these (path under dir, bytes) files.</summary>
        void Expect(string dir, params object[] files)
        {
            // Assert.Single demands exactly one job folder; root ends in '/' so the cut below
            // leaves paths relative to it.
            string root = Path.Combine(Assert.Single(Directory.GetDirectories(Out)), dir) + "/";
            var want = new List<string>(); var got = new List<string>();
            for (int i = 0; i < files.Length; i += 2) want.Add((string)files[i]);
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) got.Add(f.Substring(root.Length));
            want.Sort(StringComparer.Ordinal); got.Sort(StringComparer.Ordinal);
            Assert.Equal(want, got);
            for (int i = 0; i < files.Length; i += 2)
                Assert.True(Convert.ToBase64String((byte[])files[i + 1]) == Convert.ToBase64String(File.ReadAllBytes(root + files[i])), (string)files[i]);
            // Removing Out lets a later call in the same test again find a single folder.
            Directory.Delete(Out, true);
        }

        /// <summary>Smart Recover saves these files from volume 1 (fs at mb MB) and counts over as overwritten.</summary>
        void Smart(string fs, int mb, bool delOnly, int over, params object[] files)
        {
            string log = Run(Mode.FsRecover, delOnly);
            // Smart Recover numbers volumes from 1, names the folder after the file system, and
            // reports the volume's offset in MB.
            Assert.Contains("Found " + fs + " volume at " + mb + " MB -> Volume1_" + fs, log);
            // Saved counts the expected files, and nothing may be skipped or failed.
            Assert.Contains("Saved: " + files.Length / 2 + "   Overwritten (data gone): " + over + "   Skipped (compressed/encrypted/complex): 0   Failed: 0", log);
            Expect("Volume1_" + fs, files);
        }

        static uint Crc(byte[] d)
        {
            // CRC-32 as ZIP uses it: reflected polynomial 0xEDB88320, all-ones start and final
            // inversion. The mask is all ones only when the low bit is set.
            uint c = ~0u;
            foreach (byte b in d) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1)); }
            return ~c;
        }

        /// <summary>A ZIP of stored (name, bytes) entries, each entry's data on a 512-byte boundary.</summary>
        static byte[] Zip(params object[] e)
        {
            var z = new MemoryStream(); var cd = new MemoryStream();
            var w = new BinaryWriter(z); var c = new BinaryWriter(cd);
            for (int i = 0; i < e.Length; i += 2)
            {
                byte[] n = A((string)e[i]), d = (byte[])e[i + 1];
                // pad brings the data start to a multiple of 512. For notes.txt at 0:
                // (0+30+9+511)%512 = 38, pad = 473, and 30+9+473 = 512.
                int at = (int)z.Position, pad = 511 - (at + 30 + n.Length + 511) % 512;
                // Local header: version 20, then eight zero bytes (flags, method 0 = stored, time,
                // date), CRC, both sizes and name length. The padding goes in as the extra field.
                w.Write(0x04034b50); w.Write((short)20); w.Write(0L); w.Write(Crc(d)); w.Write(d.Length); w.Write(d.Length);
                w.Write((short)n.Length); w.Write((short)pad); w.Write(n); w.Write(new byte[pad]); w.Write(d);
                // The central entry repeats the local header's fields. Writing the name length as
                // an int also writes a zero extra-field length, and the ten zero bytes cover
                // comment, disk and attributes.
                c.Write(0x02014b50); c.Write(0x00140014); c.Write(0L); c.Write(Crc(d)); c.Write(d.Length); c.Write(d.Length);
                c.Write(n.Length); c.Write(0L); c.Write((short)0); c.Write(at); c.Write(n);
            }
            int cdAt = (int)z.Position, count = e.Length / 2;
            // The end record gives the entry count twice, the directory's size and its offset.
            w.Write(cd.ToArray()); w.Write(0x06054b50); w.Write(0); w.Write((short)count); w.Write((short)count); w.Write((int)cd.Length); w.Write(cdAt); w.Write((short)0);
            return z.ToArray();
        }

        [Fact]
        public void DeepRecoverCarvesEveryTypeWholeAndOnce()
        {
            ui.Disk(1, 64L << 20, "model=Camera Card", "bus=7");
            byte[] jpg, png;
            using (var bmp = new Bitmap(200, 200))
            {
                // Random colours with the alpha byte set keep both pictures from compressing
                // small.
                for (int x = 0; x < 200; x++) for (int y = 0; y < 200; y++) bmp.SetPixel(x, y, Color.FromArgb(rnd.Next(1 << 24) | -16777216));
                var m = new MemoryStream(); bmp.Save(m, ImageFormat.Jpeg); jpg = m.ToArray();
                m = new MemoryStream(); bmp.Save(m, ImageFormat.Png); png = m.ToArray();
            }
            string text = "";
            // Sixty text-drawing lines give the page stream some length.
            for (int i = 0; i < 60; i++) text += "BT /F1 12 Tf 72 " + (780 - 12 * i) + " Td (Line " + i + ") Tj ET\n";
            // Updated incrementally: the carve must run to the last %%EOF.
            byte[] pdf = A("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R"
                + "/MediaBox[0 0 612 792]/Contents 4 0 R/Resources<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>>>>>>>endobj\n4 0 obj<</Length " + text.Length
                + ">>stream\n" + text + "endstream endobj\ntrailer<</Size 5/Root 1 0 R>>\n%%EOF\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1/Rotate 90>>endobj\ntrailer<</Size 5/Root 1 0 R>>\n%%EOF");
            byte[] zip = Zip("notes.txt", A(text));
            // Its photo lies on a sector boundary and must not come out a second time.
            byte[] docx = Zip("[Content_Types].xml", A("<Types/>"), "word/document.xml", A("<w:document/>"), "word/media/image1.jpg", jpg);
            var mp4 = new MemoryStream();
            // An ftyp box, then an mdat header followed by 102400 bytes of noise, then an 8-byte
            // moov box.
            mp4.Write(A("\0\0\0\x0018ftypisom\0\0\x0002\0isomiso2\0\x0001\x0090\x0008mdat"), 0, 32);
            mp4.Write(Noise(102400), 0, 102400); mp4.Write(A("\0\0\0\x0008moov"), 0, 8);
            var planted = new[] { jpg, png, zip, docx, mp4.ToArray(), pdf, pdf };   // one a MiB, the second PDF in the sector after the first
            // Files 0 to 5 start at 1 to 6 MiB. The second PDF goes at 6 MiB plus the first PDF's
            // length rounded up to 512, so it begins in the very next sector.
            for (int i = 0; i < 7; i++) Put(ui.Img(1), i < 6 ? (i + 1) << 20 : (6 << 20) + (pdf.Length + 511) / 512 * 512, planted[i]);

            string log = Run(Mode.Recover);
            foreach (string s in new[] { "1 x .jpg", "1 x .png", "1 x .zip", "1 x .docx", "1 x .mp4", "2 x .pdf", "Total 7 file(s) saved" }) Assert.Contains(s, log);
            // Files are numbered in disk order and sorted into photos, documents and videos by
            // type.
            Expect("", "photos/recovered_00001.jpg", jpg, "photos/recovered_00002.png", png, "documents/recovered_00003.zip", zip, "documents/recovered_00004.docx", docx,
                "videos/recovered_00005.mp4", planted[4], "documents/recovered_00006.pdf", pdf, "documents/recovered_00007.pdf", pdf);
        }

        [Fact]
        public void SmartRecoverFat32InAPartition()
        {
            ui.Disk(1, 40L << 20, "model=FAT Card", "bus=7");
            // gone and nb are the same length, so the new file needs exactly the clusters gone.bin
            // freed.
            byte[] keep = Noise(3000), beach = Noise(5000), gone = Noise(6000), nb = Noise(6000);
            // The partition starts at sector 2048 (1 MiB) and holds FAT32 with one sector per
            // cluster; two folders are filled and gone.bin is deleted.
            Sh("echo start=2048,type=c | sfdisk -q disk1.img; mkfs.fat -F 32 -s 1 --offset 2048 disk1.img; mmd -i $I ::/Docs ::/Trip\n"
                + "mcopy -i $I in/keep '::/Docs/keep me.txt'; mcopy -i $I in/beach '::/Trip/beach day.jpg'; mcopy -i $I in/gone ::/gone.bin; mdel -i $I ::/gone.bin",
                "keep", keep, "beach", beach, "gone", gone);
            // No next-free hint in FSInfo: mtools allocates from the start, so the new file takes gone.bin's clusters
            // (in another folder, as it would take gone.bin's directory slot too).
            Put(ui.Img(1), (1 << 20) + 512 + 492, new byte[] { 255, 255, 255, 255 });
            Sh("mcopy -i $I in/new '::/Docs/new copy.bin'; mdeltree -i $I ::/Trip", "new", nb);

            // gone.bin is the one file counted as overwritten; Trip was removed by mdeltree, so
            // beach day.jpg is only deleted.
            Smart("FAT32", 1, false, 1, "existing/Docs/keep me.txt", keep, "existing/Docs/new copy.bin", nb, "deleted/Trip/beach day.jpg", beach);
            // With deleted-only set, the existing files are left out but the overwrite count stays
            // 1.
            Smart("FAT32", 1, true, 1, "deleted/Trip/beach day.jpg", beach);
        }

        /// <summary>An exFAT entry set: 0x85 file, 0xC0 stream, 0xC1 names; in-use bits cleared when deleted.</summary>
        static void ExEntry(byte[] d, ref int at, bool deleted, bool dir, string name, int cluster, int size, bool fatChain)
        {
            // n is the number of 15-character name entries. "IMG_0001 from the trip.jpg" has 26
            // characters, so n = (26+14)/15 = 2, and the set is 4 entries or 128 bytes.
            int n = (name.Length + 14) / 15, u = deleted ? 0 : 0x80, s = at + 32;
            // Secondary count 1+n, then the attribute byte: 0x10 directory, 0x20 archive.
            d[at] = (byte)(0x05 | u); d[at + 1] = (byte)(1 + n); d[at + 4] = (byte)(dir ? 0x10 : 0x20);
            // Flag bit 0 allows allocation and bit 1 means no FAT chain, so 3 marks a contiguous
            // file; then the name length.
            d[s] = (byte)(0x40 | u); d[s + 1] = (byte)(fatChain ? 1 : 3); d[s + 3] = (byte)name.Length;
            // Valid data length at +8, first cluster at +20, data length at +24.
            BitConverter.GetBytes((long)size).CopyTo(d, s + 8); BitConverter.GetBytes(cluster).CopyTo(d, s + 20); BitConverter.GetBytes((long)size).CopyTo(d, s + 24);
            for (int k = 0; k < n; k++)
            {
                d[s + 32 * k + 32] = (byte)(0x41 | u);
                Encoding.Unicode.GetBytes(name, 15 * k, Math.Min(15, name.Length - 15 * k), d, s + 32 * k + 34);
            }
            // Moves past the whole set so the next entry follows it.
            at += 32 * (2 + n);
        }

        [Fact]
        public void SmartRecoverBareExfat()
        {
            ui.Disk(1, 32L << 20, "model=exFAT Card", "bus=7");
            Sh("mkfs.exfat disk1.img");
            byte[] d = File.ReadAllBytes(ui.Img(1)), photo = Noise(5000), draft = Noise(3000), nb = Noise(6000), kept = Noise(6000);
            // Boot sector fields: sector and cluster shifts at 108 and 109, heap offset at 88, FAT
            // offset at 80, root cluster at 96.
            int cb = 1 << (d[108] + d[109]), heap = I32(d, 88) << d[108], fat = I32(d, 80) << d[108], bitmap = 0;
            // Cluster numbers start at 2 in the heap.
            Func<int, int> at = c => heap + (c - 2) * cb;
            int root = at(I32(d, 96)), cam = at(10);
            // Walks the root to its zero end marker and takes the bitmap's cluster from its 0x81
            // entry; new sets are written from that end onward.
            for (; d[root] != 0; root += 32) if (d[root] == 0x81) bitmap = at(I32(d, root + 20));
            // Marks Camera (10), the photo (11–12) and new.bin (14–15) in use. Clusters 13 and
            // 16–17 stay free for the deleted files.
            foreach (int c in new[] { 10, 11, 12, 14, 15 }) d[bitmap + (c - 2) / 8] |= (byte)(1 << ((c - 2) % 8));
            ExEntry(d, ref root, false, true, "Camera", 10, cb, false);
            ExEntry(d, ref cam, false, false, "IMG_0001 from the trip.jpg", 11, photo.Length, false);
            ExEntry(d, ref root, true, false, "old draft.txt", 13, draft.Length, false);
            ExEntry(d, ref root, true, false, "lost.bin", 14, nb.Length, true);   // its FAT chain now belongs to new.bin
            ExEntry(d, ref root, false, false, "new.bin", 14, nb.Length, true);
            // Deleted as Windows deletes: its FAT chain stays, only the bitmap lets its clusters go.
            ExEntry(d, ref root, true, false, "kept chain.bin", 16, kept.Length, true);
            ExEntry(d, ref root, true, false, "old clip.bin", 11, photo.Length, false);   // contiguous; the photo took its clusters
            // FAT chains 14→15 and 16→17, each ended by all ones.
            BitConverter.GetBytes(15).CopyTo(d, fat + 14 * 4); BitConverter.GetBytes(-1).CopyTo(d, fat + 15 * 4);
            BitConverter.GetBytes(17).CopyTo(d, fat + 16 * 4); BitConverter.GetBytes(-1).CopyTo(d, fat + 17 * 4);
            // Only the files meant to survive get their data; the overwritten entries point at
            // other files' clusters.
            photo.CopyTo(d, at(11)); draft.CopyTo(d, at(13)); nb.CopyTo(d, at(14)); kept.CopyTo(d, at(16));
            File.WriteAllBytes(ui.Img(1), d);

            // lost.bin and old clip.bin make up the two overwritten files.
            Smart("EXFAT", 0, false, 2, "existing/Camera/IMG_0001 from the trip.jpg", photo, "existing/new.bin", nb, "deleted/old draft.txt", draft,
                "deleted/kept chain.bin", kept);
        }

        /// <summary>Deletes an NTFS file as Windows does: clears its record's in-use flag and its clusters in $Bitmap.</summary>
        void NtfsDelete(string name)
        {
            byte[] d = File.ReadAllBytes(ui.Img(1));
            // The MFT's cluster number is at boot-sector offset 48; the search starts at record
            // 24, past the reserved records.
            int mft = I32(d, 48) * 4096, from = mft + 24 * 1024;   // mkntfs -c 4096: 1 KiB records
            Func<int, int[]> run = r =>   // first data run of the record at r: { lcn, clusters }
            {
                // Starts at the record's first-attribute offset and hops by each attribute's
                // length until the 0x80 data attribute.
                int a = r + BitConverter.ToUInt16(d, r + 20);
                while (I32(d, a) != 0x80) a += I32(d, a + 4);
                // The run list starts at the offset given at +32. The low nibble of its header is
                // the length field's size and the high nibble the cluster field's size.
                int p = a + BitConverter.ToUInt16(d, a + 32), ls = d[p] & 15, len = 0, lcn = 0;
                // Both fields are little-endian, read from the last byte down; the first run's
                // cluster number is taken as positive.
                for (int i = ls; i > 0; i--) len = len << 8 | d[p + i];
                for (int i = d[p] >> 4; i > 0; i--) lcn = lcn << 8 | d[p + ls + i];
                return new[] { lcn, len };
            };
            // The name is searched as UTF-16 bytes in the first 256 records, through Latin-1 so
            // byte positions equal char positions.
            int o = L1.GetString(d, from, 256 * 1024).IndexOf(L1.GetString(Encoding.Unicode.GetBytes(name)), StringComparison.Ordinal);
            Assert.True(o >= 0, name);
            // Rounds the hit down to the start of its 1 KiB record.
            int rec = from + o / 1024 * 1024;
            // Bit 0 of the flags at +22 is the in-use flag.
            d[rec + 22] &= 0xFE;
            // Record 6 is $Bitmap, whose first run holds the cluster bitmap.
            int[] f = run(rec), bm = run(mft + 6 * 1024);
            for (int c = f[0]; c < f[0] + f[1]; c++) d[bm[0] * 4096 + c / 8] &= (byte)~(1 << (c % 8));
            File.WriteAllBytes(ui.Img(1), d);
        }

        [Fact]
        public void SmartRecoverBareNtfs()
        {
            ui.Disk(1, 32L << 20, "model=NTFS Card", "bus=7");
            // All 9000 bytes, so the data is not resident and new.bin needs the same clusters
            // gone.bin had.
            byte[] readme = Noise(200), report = Noise(9000), gone = Noise(9000), nb = Noise(9000);
            // ${f%%:*} is the name in in/ before the colon, and ${f#*:} the file name inside the
            // volume after it.
            Sh("mkntfs -F -Q -q -c 4096 disk1.img; for f in readme:'read me.txt' report:'old report.bin' gone:gone.bin; do ntfscp disk1.img in/${f%%:*} \"${f#*:}\"; done",
                "readme", readme, "report", report, "gone", gone);
            NtfsDelete("gone.bin");
            Sh("ntfscp disk1.img in/new new.bin", "new", nb);   // takes the clusters gone.bin freed
            NtfsDelete("old report.bin");

            // gone.bin is the only overwritten file.
            Smart("NTFS", 0, false, 1, "existing/read me.txt", readme, "existing/new.bin", nb, "deleted/old report.bin", report);
        }
    }
}

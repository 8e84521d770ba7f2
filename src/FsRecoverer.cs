/*
 * Finds NTFS, exFAT and FAT32 volumes on a raw device and copies their files out, using each file
 * system's own directory or MFT records to get names, folders and cluster lists. Run calls
 * FindVolumes, which checks the GPT, the MBR, offset 0 and a 1 MiB sweep. It then hands each
 * volume to the walker for its format. Each walker turns entries into byte runs and checks a
 * deleted file's clusters against that format's allocation data (FAT entries, the exFAT allocation
 * bitmap or the NTFS $Bitmap). It then writes the file through WriteRuns under
 * outRoot/VolumeN_TYPE/deleted|existing/folders. The four public counters are shared by all
 * volumes, and an IOException whose message is "disk full" ends the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NvmeDoctor {

/// <summary>
/// File-system-aware recovery: when the boot sector survives but files were deleted, the file system's own
/// metadata (NTFS $MFT, FAT32 directory table) still says which clusters each file used. Reading that gives
/// back original names and folder structure, and skips files whose clusters were since given to
/// something else (they are counted as overwritten).
/// </summary>
class FsRecoverer {
    /// <summary>
    /// Source of every read; offsets passed to ReadAt are absolute byte offsets, and a null result
    /// is handled as an unreadable range.
    /// </summary>
    RawReader r;
    /// <summary>
    /// Upper bound for candidate volume offsets and for the boot-sector sweep in FindVolumes.
    /// </summary>
    long diskSize;
    string outRoot;
    /// <summary>
    /// When true, entries not marked deleted (directly or through a deleted parent folder) are not
    /// written, though folders are still walked.
    /// </summary>
    bool deletedOnly;
    /// <summary>
    /// Receives a message and a level; the code passes 0 for progress, 1 for notices about skipped
    /// data and 2 for failures.
    /// </summary>
    Action<string,int> log;
    /// <summary>
    /// Polled between volumes, sweep steps, directory entries and MFT batches; a true result makes
    /// each walk return early.
    /// </summary>
    Func<bool> cancelled;
    /// <summary>
    /// Optional; when set, WriteRuns requires the file size plus 100 MiB to be free before it
    /// writes.
    /// </summary>
    Func<long> freeSpace;
    /// <summary>
    /// Totals across all volumes: files written, deleted files whose clusters are in use again,
    /// write errors, and entries whose data could not be located or used.
    /// </summary>
    public int Saved, Overwritten, Failed, Skipped;

    public FsRecoverer(RawReader reader, long size, string outDir, bool deletedOnly, Action<string,int> log, Func<bool> cancelled, Func<long> freeSpace) {
        r = reader; diskSize = size; outRoot = outDir; this.deletedOnly = deletedOnly; this.log = log; this.cancelled = cancelled; this.freeSpace = freeSpace;
    }

    // ---------- little-endian helpers ----------
    static int U16(byte[] b, int o) { return b[o] | (b[o+1] << 8); }
    /// <summary>
    /// Returns long so values of 2^31 and above stay positive; bytes FF FF FF FF give 4294967295,
    /// not -1.
    /// </summary>
    static long U32(byte[] b, int o) { return (long)b[o] | ((long)b[o+1] << 8) | ((long)b[o+2] << 16) | ((long)b[o+3] << 24); }
    /// <summary>
    /// The high half lands in bits 32 to 63, so a value with its top bit set comes back negative.
    /// </summary>
    static long U64(byte[] b, int o) { return U32(b, o) | (U32(b, o+4) << 32); }
    static string Asc(byte[] b, int o, int n) { return Encoding.ASCII.GetString(b, o, n); }

    /// <summary>
    /// Invalid file-name characters and control characters become '_', and trailing dots and spaces
    /// are trimmed. Reserved device names get a '_' prefix. For example "a:b." becomes "a_b", "..."
    /// becomes "_" and "con.txt" becomes "_con.txt".
    /// </summary>
    static string Sanitize(string n) {
        if (string.IsNullOrEmpty(n)) return "_";
        StringBuilder sb = new StringBuilder();
        char[] bad = Path.GetInvalidFileNameChars();
        foreach (char c in n) sb.Append(Array.IndexOf(bad, c) >= 0 || c < 32 ? '_' : c);
        string s = sb.ToString().TrimEnd('.', ' ');
        if (s.Length == 0) s = "_";
        // reserved DOS names
        string up = s.ToUpperInvariant();
        // Only the part before the first dot is compared, so "NUL.tar.gz" also becomes
        // "_NUL.tar.gz".
        int dot = up.IndexOf('.');
        string baseN = dot >= 0 ? up.Substring(0, dot) : up;
        string[] res = { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3" };
        if (Array.IndexOf(res, baseN) >= 0) s = "_" + s;
        return s;
    }

    /// <summary>
    /// Builds outRoot/volTag/deleted|existing/dir.../name. Past 240 characters it falls back to a
    /// flat _long_paths folder named by id, which is a first cluster or an MFT record number. A
    /// deep "photo.jpg" with id 1234 becomes _long_paths/file_1234.jpg; an extension over 12
    /// characters, dot included, is dropped.
    /// </summary>
    string OutPath(string volTag, bool deleted, List<string> dirs, string name, long id) {
        string p = Path.Combine(outRoot, volTag, deleted ? "deleted" : "existing");
        foreach (string d in dirs) p = Path.Combine(p, Sanitize(d));
        p = Path.Combine(p, Sanitize(name));
        if (p.Length > 240) {
            // very deep path: shorten
            string ext = Path.GetExtension(name); if (ext.Length > 12) ext = "";
            p = Path.Combine(outRoot, volTag, deleted ? "deleted" : "existing", "_long_paths", "file_" + id + Sanitize(ext));
        }
        return p;
    }

    /// <summary>
    /// Inserts " (2)", " (3)" and so on before the extension until a name is free, so "a.jpg"
    /// becomes "a (2).jpg". If candidates up to 9999 all exist, the original path is returned.
    /// </summary>
    static string Unique(string path) {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path), b = Path.GetFileNameWithoutExtension(path), e = Path.GetExtension(path);
        for (int i = 2; i < 10000; i++) { string cand = Path.Combine(dir, b + " (" + i + ")" + e); if (!File.Exists(cand)) return cand; }
        return path;
    }

    /// <summary>Writes a file whose data runs are (offset, length) byte ranges; offset -1 means a sparse (all zero) run.</summary>
    bool WriteRuns(List<long[]> runs, long size, string path) {
        // Runs are consumed in order until size bytes are written. Each run is read in pieces of
        // at most 4 MiB, and an unreadable piece is written as zeros so later bytes keep their
        // offsets. For example, size 10000 with one 12288-byte run gives a single read of 10000
        // bytes, leaving the cluster slack out.
        try {
            // The "disk full" IOException is rethrown by the catch below, unlike other errors. Run
            // then stops, so no further volume is tried.
            if (freeSpace != null && freeSpace() < size + 100L * 1024 * 1024) { log("Destination drive is full - stopping.", 2); throw new IOException("disk full"); }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Called after the folder exists so that two entries with the same name, such as a
            // deleted and a recreated file, both survive.
            path = Unique(path);
            using (FileStream fs = File.Create(path)) {
                long written = 0;
                foreach (long[] run in runs) {
                    long done = 0;
                    while (done < run[1] && written < size) {
                        int n = (int)Math.Min(Math.Min(4 * 1024 * 1024, run[1] - done), size - written);
                        byte[] d;
                        // A negative run offset marks a sparse run, which is written as zeros
                        // without reading.
                        if (run[0] < 0) d = new byte[n];
                        else { d = r.ReadAt(run[0] + done, n); if (d == null) d = new byte[n]; }
                        fs.Write(d, 0, d.Length); done += n; written += d.Length;
                    }
                    if (written >= size) break;
                }
                // Pads with zeros when the runs cover less than the recorded size, for example a
                // cluster chain cut short.
                while (written < size) { int n = (int)Math.Min(1024 * 1024, size - written); fs.Write(new byte[n], 0, n); written += n; }
            }
            Saved++;
            // Progress line every 50 saved files.
            if (Saved % 50 == 0) log("  " + Saved + " files recovered so far ...", 0);
            return true;
        }
        catch (IOException ex) { if (ex.Message == "disk full") throw; Failed++; return false; }
        catch { Failed++; return false; }
    }

    /// <summary>
    /// Extends the previous run when the new one starts where it ends: (1000,4096) followed by
    /// (5096,4096) becomes (1000,8192). The last array is changed in place, and sparse runs (offset
    /// -1) are never merged.
    /// </summary>
    static void AddRun(List<long[]> runs, long off, long len) {
        if (runs.Count > 0) {
            long[] last = runs[runs.Count - 1];
            if (last[0] >= 0 && off >= 0 && last[0] + last[1] == off) { last[1] += len; return; }
        }
        runs.Add(new long[] { off, len });
    }

    /// <summary>
    /// Reads len bytes into one buffer in 8 MiB pieces. It returns null when len is not positive,
    /// len exceeds cap, or any piece is null. A short piece ends the loop and leaves the rest of
    /// the buffer zero.
    /// </summary>
    byte[] ReadBig(long off, long len, long cap) {
        if (len <= 0 || len > cap) return null;
        byte[] buf = new byte[len]; long p = 0;
        while (p < len) { int n = (int)Math.Min(8 * 1024 * 1024, len - p); byte[] d = r.ReadAt(off + p, n); if (d == null) return null; Array.Copy(d, 0, buf, p, d.Length); p += d.Length; if (d.Length < n) break; }
        return buf;
    }

    /// <summary>Recognises an NTFS / exFAT / FAT32 boot sector; returns null for anything else (incl. FAT12/16).</summary>
    static string FsType(byte[] b) {
        // NTFS and exFAT carry their name in the OEM field at byte 3. FAT32 has its type string at
        // byte 82, while FAT12/16 keep theirs at byte 54, so those are not matched.
        if (b == null || b.Length < 512) return null;
        string oem = Asc(b, 3, 8);
        if (oem == "NTFS    ") return "ntfs";
        if (oem == "EXFAT   ") return "exfat";
        if (Asc(b, 82, 8) == "FAT32   ") return "fat32";
        return null;
    }

    /// <summary>
    /// Collects candidate offsets from the GPT, the MBR primary entries, offset 0 and the sweep;
    /// the add delegate drops duplicates and out-of-range values. Only candidates whose first
    /// sector FsType recognises are returned, sorted by offset.
    /// </summary>
    List<long> FindVolumes() {
        // Preferred path: partition table.
        List<long> offs = new List<long>();
        Action<long> add = delegate(long o) { if (o >= 0 && o < diskSize && !offs.Contains(o)) offs.Add(o); };
        try {
            // GPT header at LBA 1 with 512-byte sectors assumed: entry array LBA at 72, entry
            // count at 80, entry size at 84, and each entry's starting LBA at +32.
            byte[] h = r.ReadAt(512, 512);
            if (h != null && Asc(h, 0, 8) == "EFI PART") {
                long entryLba = U64(h, 72); int entryCount = (int)U32(h, 80), entrySize = (int)U32(h, 84);
                // At most 256 entries of at least 128 bytes are read, which bounds the read size.
                byte[] entries = (entryCount > 0 && entryCount <= 256 && entrySize >= 128) ? r.ReadAt(entryLba * 512, entryCount * entrySize) : null;
                if (entries != null) for (int i = 0; i < entryCount && (i + 1) * entrySize <= entries.Length; i++) {
                    // An entry whose 16-byte type GUID is all zero is unused.
                    bool empty = true; for (int k = 0; k < 16; k++) if (entries[i * entrySize + k] != 0) { empty = false; break; }
                    if (!empty) add(U64(entries, i * entrySize + 32) * 512);
                }
            }
        } catch { }
        try {
            byte[] m = r.ReadAt(0, 512);
            // MBR entries start at 446; the type byte is at +4 (450) and the starting LBA at +8
            // (454).
            if (m != null && m[510] == 0x55 && m[511] == 0xAA)
                for (int i = 0; i < 4; i++) {
                    int t = m[450 + 16 * i]; long lba = U32(m, 454 + 16 * i);
                    // 0xEE is the GPT protective entry, already covered above.
                    if (t == 0x00 || t == 0xEE) continue;
                    // Logical partitions inside extended containers are not followed; they are
                    // found only if the sweep hits them.
                    if (t == 0x05 || t == 0x0F) continue;            // extended container
                    if (lba > 0) add(lba * 512);
                }
        } catch { }
        // Offset 0 is always a candidate.
        add(0);                                                       // an unpartitioned card

        // Safety net: a sweep for boot-sector signatures. This is what lets the tool find a volume on a
        // card whose partition table is gone or wrong.
        for (long pos = 1024L * 1024; pos < Math.Min(diskSize, 8589934592L); pos += 1024 * 1024) {
            if (cancelled()) break;
            try { if (FsType(r.ReadAt(pos, 512)) != null) add(pos); } catch { }
        }
        List<long> found = new List<long>();
        // Re-checks every candidate; a read failure or an unknown type drops it.
        foreach (long off in offs) try { if (FsType(r.ReadAt(off, 512)) != null) found.Add(off); } catch { }
        found.Sort();
        return found;
    }

    /// <summary>
    /// Volumes are numbered from 1 in offset order, giving tags such as "Volume1_FAT32". A failure
    /// inside one volume is logged and the next is tried; only the disk-full signal ends the run.
    /// </summary>
    public void Run() {
        List<long> vols = FindVolumes();
        if (vols.Count == 0) { log("No NTFS / exFAT / FAT32 file system found on this card (the boot area may be erased, or it uses FAT12/16, ext4, APFS ...). Use 'Recover files...' (carving) instead.", 1); return; }
        int idx = 0;
        foreach (long v in vols) {
            if (cancelled()) return;
            idx++;
            string fs = FsType(r.ReadAt(v, 512));
            string tag = "Volume" + idx + "_" + fs.ToUpperInvariant();
            // The offset is shown in whole MiB, rounded down.
            log("Found " + fs.ToUpperInvariant() + " volume at " + (v / (1024 * 1024)) + " MB -> " + tag, 0);
            try {
                if (fs == "fat32") RecoverFat32(v, tag);
                else if (fs == "exfat") RecoverExfat(v, tag);
                else RecoverNtfs(v, tag);
            }
            catch (IOException ex) { if (ex.Message == "disk full") return; log("  Volume failed: " + ex.Message, 2); }
            catch (Exception ex) { log("  Volume failed: " + ex.Message, 2); }
        }
    }

    // ================= FAT32 =================
    class FatCtx {
        /// <summary>
        /// DataOff is the absolute byte offset of cluster 2, and valid cluster numbers run from 2
        /// to Clusters+1. Fat holds the first FAT copy. Seen keeps every directory cluster already
        /// walked, which stops folder loops.
        /// </summary>
        public long Vol, DataOff, ClusterBytes, Clusters;
        public byte[] Fat;
        public string Tag;
        public HashSet<long> Seen = new HashSet<long>();
    }

    void RecoverFat32(long vol, string tag) {
        byte[] bs = r.ReadAt(vol, 512);
        // Boot-sector fields: bytes per sector at 11, sectors per cluster at 13, reserved sectors
        // at 14, FAT count at 16, total sectors at 19 or 32, FAT size at 36 and root cluster at
        // 44.
        int bps = U16(bs, 11), spc = bs[13], rsvd = U16(bs, 14), nFats = bs[16];
        long fatSz = U32(bs, 36), root = U32(bs, 44), totSec = U16(bs, 19) != 0 ? U16(bs, 19) : U32(bs, 32);
        if (!(bps == 512 || bps == 1024 || bps == 2048 || bps == 4096) || spc == 0 || (spc & (spc - 1)) != 0 || fatSz == 0 || root < 2) { log("  FAT32 boot sector looks damaged - skipped.", 1); return; }
        FatCtx c = new FatCtx();
        c.Vol = vol; c.Tag = tag;
        // Example: 512 bytes per sector, 8 sectors per cluster, 32 reserved and two FATs of 1000
        // sectors give 4096-byte clusters and DataOff = vol + (32 + 2000) * 512 = vol + 1040384.
        c.ClusterBytes = (long)bps * spc;
        c.DataOff = vol + (rsvd + nFats * fatSz) * bps;
        // Data sectors divided by sectors per cluster, rounded down.
        c.Clusters = (totSec - rsvd - nFats * fatSz) / spc;
        // Only the first FAT is read, capped at 768 MiB.
        c.Fat = ReadBig(vol + rsvd * bps, fatSz * bps, 768L * 1024 * 1024);
        if (c.Fat == null) { log("  Could not read the FAT table.", 2); return; }
        WalkFat(c, root, new List<string>(), false, 0);
    }

    /// <summary>
    /// Entries are 28 bits, so the top four bits are masked off. A cluster beyond the table returns
    /// the end marker, so chains stop there and the overwrite check counts that cluster as in use.
    /// </summary>
    long FatNext(FatCtx c, long cl) {
        long o = cl * 4;
        if (c.Fat == null || o + 4 > c.Fat.Length) return 0x0FFFFFFF;
        return U32(c.Fat, (int)o) & 0x0FFFFFFF;
    }

    /// <summary>
    /// Deleted entries use contiguous mode because deletion zeroes their FAT entries; ceil(size /
    /// ClusterBytes) clusters are assumed, at least one. Size 10000 with 4096-byte clusters gives
    /// first..first+2. The result is empty if the range would pass the last cluster. Otherwise the
    /// FAT is followed until an end marker (0x0FFFFFF8 or above), a free entry, an out-of-range
    /// cluster or a repeat.
    /// </summary>
    List<long> FatChain(FatCtx c, long first, bool contiguous, long size) {
        List<long> ch = new List<long>();
        if (first < 2 || first >= c.Clusters + 2) return ch;
        if (contiguous) {
            long need = Math.Max(1, (size + c.ClusterBytes - 1) / c.ClusterBytes);
            if (first + need > c.Clusters + 2) return ch;
            for (long i = 0; i < need; i++) ch.Add(first + i);
            return ch;
        }
        long cl = first;
        HashSet<long> seen = new HashSet<long>();
        while (cl >= 2 && cl < c.Clusters + 2 && seen.Add(cl) && ch.Count < 100000000) {
            ch.Add(cl);
            long nx = FatNext(c, cl);
            if (nx >= 0x0FFFFFF8 || nx == 0) break;
            cl = nx;
        }
        return ch;
    }

    /// <summary>
    /// Cluster n lies at DataOff + (n-2) * ClusterBytes; neighbouring clusters merge into one run
    /// through AddRun.
    /// </summary>
    List<long[]> ClusterRuns(FatCtx c, List<long> cls) {
        List<long[]> runs = new List<long[]>();
        foreach (long cl in cls) AddRun(runs, c.DataOff + (cl - 2) * c.ClusterBytes, c.ClusterBytes);
        return runs;
    }

    /// <summary>
    /// Recursion stops past depth 40 or at a cluster already walked. A folder inside a deleted tree
    /// has no chain left, so four contiguous clusters are read for it.
    /// </summary>
    void WalkFat(FatCtx c, long dirCluster, List<string> path, bool dirDeleted, int depth) {
        if (depth > 40 || cancelled() || !c.Seen.Add(dirCluster)) return;
        List<long> chain = FatChain(c, dirCluster, dirDeleted, dirDeleted ? c.ClusterBytes * 4 : 0);
        // At most 4096 clusters of one folder are scanned.
        if (chain.Count > 4096) chain = chain.GetRange(0, 4096);
        // Long-name entries are held until the short entry they belong to; deleted ones keep
        // attribute 0x0F and are collected too.
        List<byte[]> lfn = new List<byte[]>();
        foreach (long cl in chain) {
            byte[] d = r.ReadAt(c.DataOff + (cl - 2) * c.ClusterBytes, (int)c.ClusterBytes);
            if (d == null) break;
            for (int i = 0; i + 32 <= d.Length; i += 32) {
                if (cancelled()) return;
                byte f0 = d[i];
                // A 0x00 first byte marks the end of the folder and returns from the whole walk,
                // skipping any later clusters.
                if (f0 == 0x00) return;                      // end of directory
                byte attr = d[i + 11];
                if (attr == 0x0F) { byte[] e = new byte[32]; Array.Copy(d, i, e, 0, 32); lfn.Add(e); continue; }
                // a completed short-name entry
                List<byte[]> ents = lfn; lfn = new List<byte[]>();
                if ((attr & 0x08) != 0) continue;            // volume label
                bool del = (f0 == 0xE5);
                string name;
                if (ents.Count > 0) {
                    StringBuilder sb = new StringBuilder();
                    // On disk the part holding the end of the name comes first, hence the reverse
                    // order. Each part holds 13 UTF-16 characters at offsets 1-10, 14-25 and
                    // 28-31; a 0x0000 or 0xFFFF ends the name.
                    for (int e = ents.Count - 1; e >= 0; e--) {
                        byte[] le = ents[e];
                        int[] offs = { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 };
                        bool end = false;
                        foreach (int o in offs) {
                            char ch = (char)(le[o] | (le[o + 1] << 8));
                            if (ch == 0 || ch == 0xFFFF) { end = true; break; }
                            sb.Append(ch);
                        }
                        if (end) break;
                    }
                    name = sb.ToString();
                }
                else {
                    string baseN = Asc(d, i, 8).TrimEnd(), ext = Asc(d, i + 8, 3).TrimEnd();
                    // Deletion overwrites the first byte with 0xE5, so a deleted "PHOTO   JPG"
                    // comes out as "_HOTO.JPG".
                    if (del && baseN.Length > 0) baseN = "_" + baseN.Substring(1);   // first byte was destroyed
                    name = ext.Length > 0 ? baseN + "." + ext : baseN;
                }
                if (name == "." || name == ".." || name.Length == 0) continue;
                // The first cluster is split into a high word at 20 and a low word at 26; the size
                // is at 28.
                long hi = U16(d, i + 20), lo = U16(d, i + 26), size = U32(d, i + 28);
                long first = (hi << 16) | lo;
                bool isDir = (attr & 0x10) != 0;
                bool deleted = dirDeleted || del;
                // Folders are walked whatever deletedOnly says, since deleted files can sit in
                // live folders.
                if (isDir) { var np = new List<string>(path); np.Add(name); WalkFat(c, first, np, deleted, depth + 1); continue; }
                if (deletedOnly && !deleted) continue;
                List<long> cls = FatChain(c, first, deleted, size);
                // For example, a zero-length file with first cluster 0 or an out-of-range cluster
                // yields no chain.
                if (cls.Count == 0) { Skipped++; continue; }
                if (deleted) {
                    // if any cluster is in use again, the file was (at least partly) overwritten
                    bool allFree = true; foreach (long fc in cls) if (FatNext(c, fc) != 0) { allFree = false; break; }
                    if (!allFree) { Overwritten++; continue; }
                }
                WriteRuns(ClusterRuns(c, cls), size, OutPath(c.Tag, deleted, path, name, first));
            }
        }
    }

    // ================= exFAT =================
    class ExCtx {
        /// <summary>
        /// HeapOff is the byte offset of cluster 2, and FatOff that of the FAT. Bitmap is filled
        /// while the root is walked and holds one bit per cluster from cluster 2.
        /// </summary>
        public long Vol, HeapOff, ClusterBytes, Clusters, FatOff;
        public byte[] Fat, Bitmap;
        public string Tag;
        public HashSet<long> Seen = new HashSet<long>();
    }

    void RecoverExfat(long vol, string tag) {
        byte[] bs = r.ReadAt(vol, 512);
        // Sector and cluster sizes are stored as powers of two. Other fields are at 80 (FAT
        // offset), 84 (FAT length), 88 (heap offset), 92 (cluster count) and 96 (root cluster),
        // all in sectors or clusters.
        int bps = bs[108], spc = bs[109];
        // This allows 512- to 4096-byte sectors and clusters of at most 2^25 bytes. Shifts 9 and 3
        // give 512-byte sectors and 4096-byte clusters.
        if (bps < 9 || bps > 12 || spc > 25 - bps) { log("  exFAT boot sector looks damaged - skipped.", 1); return; }
        ExCtx c = new ExCtx();
        c.Vol = vol; c.Tag = tag;
        long bytesPerSec = 1L << bps;
        c.ClusterBytes = bytesPerSec << spc;
        c.FatOff = vol + U32(bs, 80) * bytesPerSec;
        long fatLen = U32(bs, 84) * bytesPerSec;
        c.HeapOff = vol + U32(bs, 88) * bytesPerSec;
        c.Clusters = U32(bs, 92);
        long root = U32(bs, 96);
        // Only the (Clusters + 2) * 4 bytes of entries needed are read.
        c.Fat = ReadBig(c.FatOff, Math.Min(fatLen, (c.Clusters + 2) * 4), 768L * 1024 * 1024);
        if (c.Fat == null) { log("  Could not read the exFAT FAT table.", 2); return; }
        WalkExfat(c, root, false, 0, new List<string>(), false, 0);
    }

    /// <summary>
    /// noFatChain means the entry says its clusters are contiguous. A deleted entry whose FAT entry
    /// at first is zero or missing is also treated as contiguous. Otherwise 32-bit FAT entries are
    /// followed, with no mask, until a value of 0xFFFFFFF8 or above, 0, a repeat or the table end.
    /// </summary>
    List<long> ExChain(ExCtx c, long first, bool noFatChain, long size, bool deleted) {
        List<long> ch = new List<long>();
        if (first < 2 || first >= c.Clusters + 2) return ch;
        bool contiguous = noFatChain;
        if (!contiguous && deleted) {
            // a deleted entry's FAT chain is usually wiped; then treat its clusters as contiguous
            if (first * 4 + 4 > c.Fat.Length || U32(c.Fat, (int)(first * 4)) == 0) contiguous = true;
        }
        if (contiguous) {
            long need = Math.Max(1, (size + c.ClusterBytes - 1) / c.ClusterBytes);
            if (first + need > c.Clusters + 2) return ch;
            for (long i = 0; i < need; i++) ch.Add(first + i);
            return ch;
        }
        long cl = first;
        HashSet<long> seen = new HashSet<long>();
        while (cl >= 2 && cl < c.Clusters + 2 && seen.Add(cl) && ch.Count < 100000000) {
            ch.Add(cl);
            if (cl * 4 + 4 > c.Fat.Length) break;
            long nx = U32(c.Fat, (int)(cl * 4));
            if (nx >= 0xFFFFFFF8 || nx == 0) break;
            cl = nx;
        }
        return ch;
    }

    /// <summary>
    /// A folder is read into one buffer because an entry set can cross a cluster boundary. Its
    /// length comes from dirSize; without it, one cluster is used, or four in a deleted tree. At
    /// most 8192 clusters are read.
    /// </summary>
    void WalkExfat(ExCtx c, long dirCluster, bool noFatChain, long dirSize, List<string> path, bool dirDeleted, int depth) {
        if (depth > 40 || cancelled() || !c.Seen.Add(dirCluster)) return;
        List<long> chain = ExChain(c, dirCluster, noFatChain, dirSize > 0 ? dirSize : c.ClusterBytes * (dirDeleted ? 4 : 1), dirDeleted);
        if (chain.Count > 8192) chain = chain.GetRange(0, 8192);
        List<byte> buf = new List<byte>();
        foreach (long cl in chain) { byte[] d = r.ReadAt(c.HeapOff + (cl - 2) * c.ClusterBytes, (int)c.ClusterBytes); if (d == null) break; buf.AddRange(d); }
        byte[] b = buf.ToArray();
        for (int i = 0; i + 32 <= b.Length; i += 32) {
            if (cancelled()) return;
            int ty = b[i];
            // Type 0x00 ends the folder.
            if (ty == 0x00) return;
            // The root's Allocation Bitmap entry (0x81) locates the map of clusters in use.
            if (ty == 0x81 && depth == 0 && c.Bitmap == null) { c.Bitmap = ReadBig(c.HeapOff + (U32(b, i + 20) - 2) * c.ClusterBytes, U64(b, i + 24), 512L * 1024 * 1024); continue; }
            // 0x85 is a file entry in use, and 0x05 is the same type with the in-use bit cleared.
            if (ty != 0x85 && ty != 0x05) continue;
            bool deleted = (ty == 0x05);
            int secCount = b[i + 1];
            int attrs = U16(b, i + 4);
            // A set needs the stream extension and at least one name entry, and it must fit in the
            // buffer.
            if (secCount < 2 || i + 32 * (secCount + 1) > b.Length) continue;
            int p = i + 32;
            int sTy = b[p];
            if ((sTy & 0x7F) != 0x40) continue;              // expected Stream Extension
            // Bit 1 of the stream flags is the NoFatChain flag passed to ExChain.
            bool noChain = (b[p + 1] & 0x02) != 0;
            int nameLen = b[p + 3];
            // First cluster is at +20, data length at +24 and valid data length at +8.
            long start = U32(b, p + 20), size = U64(b, p + 24);
            long dataLen = U64(b, p + 8);                    // valid data length; may be less than the size
            StringBuilder sb = new StringBuilder();
            for (int k = 2; k <= secCount; k++) {
                int q = i + 32 * k;
                // Name entries are 0xC1, or 0x41 when deleted, with 15 UTF-16 characters each, cut
                // at nameLen. A 20-character name uses two entries: 15 and 5.
                if ((b[q] & 0x7F) != 0x41) break;
                for (int n = 0; n < 15 && sb.Length < nameLen; n++) sb.Append((char)(b[q + 2 + n * 2] | (b[q + 3 + n * 2] << 8)));
            }
            string name = sb.ToString();
            // Skips the secondaries; the loop's own +32 then reaches the next set. The continue
            // statements above move on by only one entry.
            i += 32 * secCount;
            if (name.Length == 0) continue;
            bool isDir = (attrs & 0x10) != 0;
            bool del = deleted || dirDeleted;
            // The folder's stream size is passed so its cluster count matches its real length.
            if (isDir) { var np = new List<string>(path); np.Add(name); WalkExfat(c, start, noChain, size, np, del, depth + 1); continue; }
            if (deletedOnly && !del) continue;
            // A 10 MiB file with 6 MiB of valid data is written as 6 MiB.
            long want = (dataLen > 0 && dataLen <= size) ? dataLen : size;
            List<long> fileChain = ExChain(c, start, noChain, size, del);
            // A zero-size file has no clusters and is written empty; any other empty chain is
            // skipped.
            if (fileChain.Count == 0) { if (size == 0) WriteRuns(new List<long[]>(), 0, OutPath(c.Tag, del, path, name, start)); else Skipped++; continue; }
            // Deletion clears the file's Allocation Bitmap bits but may leave its FAT chain in place,
            // so only the bitmap tells: a cluster set in it again belongs to something else.
            if (del && c.Bitmap != null) {
                bool allFree = true;
                // Cluster cl is bit cl-2, read least significant bit first. Cluster 10 is bit 8,
                // which is byte 1, bit 0.
                foreach (long cl in fileChain) if ((cl - 2) / 8 < c.Bitmap.Length && ((c.Bitmap[(cl - 2) / 8] >> (int)((cl - 2) & 7)) & 1) != 0) { allFree = false; break; }
                if (!allFree) { Overwritten++; continue; }
            }
            List<long[]> runs = new List<long[]>();
            foreach (long cl in fileChain) AddRun(runs, c.HeapOff + (cl - 2) * c.ClusterBytes, c.ClusterBytes);
            WriteRuns(runs, want, OutPath(c.Tag, del, path, name, start));
        }
    }

    // ================= NTFS =================
    class NtfsCtx {
        /// <summary>
        /// RecSize is the byte size of an MFT record. MftRuns are the absolute byte runs holding
        /// the $MFT data, and Bitmap is the $Bitmap content with one bit per cluster.
        /// </summary>
        public long Vol, ClusterBytes, RecSize, RecCount;
        public List<long[]> MftRuns = new List<long[]>();
        public byte[] Bitmap;
        public string Tag;
    }
    /// <summary>
    /// Name and parent record come from the preferred $FILE_NAME; Dir comes from the record header.
    /// </summary>
    class Ent { public string Name; public long Parent; public bool Dir; }
    /// <summary>
    /// Describes the first unnamed $DATA attribute of one record; AttrList marks an
    /// $ATTRIBUTE_LIST.
    /// </summary>
    class DataInfo {
        public bool Found, Resident, Compressed, Encrypted, AttrList;
        public byte[] Content;
        public long Size;
        public List<long[]> Runs;
    }

    /// <summary>
    /// The last two bytes of each 512-byte stride must equal the update sequence number and are
    /// then restored from the array, changing rec in place. For a 1024-byte record with usaCount 3,
    /// positions 510 and 1022 are checked.
    /// </summary>
    static bool Fixup(byte[] rec) {
        if (rec.Length < 48 || Asc(rec, 0, 4) != "FILE") return false;
        int usaOff = U16(rec, 4), usaCount = U16(rec, 6);
        if (usaCount < 2 || usaOff + usaCount * 2 > rec.Length) return false;
        for (int i = 1; i < usaCount; i++) {
            int pos = i * 512 - 2;
            if (pos + 2 > rec.Length) break;
            if (rec[pos] != rec[usaOff] || rec[pos + 1] != rec[usaOff + 1]) return false;   // torn record
            rec[pos] = rec[usaOff + 2 * i]; rec[pos + 1] = rec[usaOff + 2 * i + 1];
        }
        return true;
    }

    /// <summary>
    /// Each run starts with a header: the low nibble gives the length size and the high nibble the
    /// offset size. Offsets are signed cluster deltas from the previous run. Bytes 21 18 34 56 give
    /// 0x18 = 24 clusters at LCN 0x5634 = 22068. Runs come back as absolute byte ranges; a bad
    /// header or a negative LCN gives null.
    /// </summary>
    static List<long[]> DecodeRuns(byte[] rec, int pos, long vol, long clusterBytes) {
        List<long[]> runs = new List<long[]>();
        long cur = 0; int guard = 0;
        while (pos < rec.Length && rec[pos] != 0 && guard++ < 200000) {
            int head = rec[pos++];
            int lenSz = head & 0x0F, offSz = head >> 4;
            if (lenSz == 0 || lenSz > 8 || offSz > 8 || pos + lenSz + offSz > rec.Length) return null;
            long len = 0;
            for (int i = lenSz - 1; i >= 0; i--) len = (len << 8) | rec[pos + i];
            pos += lenSz;
            // A run without an offset is sparse and leaves the running LCN unchanged.
            if (offSz == 0) { runs.Add(new long[] { -1, len * clusterBytes }); continue; }   // sparse
            long off = 0;
            for (int i = offSz - 1; i >= 0; i--) off = (off << 8) | rec[pos + i];
            // sign-extend
            if ((rec[pos + offSz - 1] & 0x80) != 0 && offSz < 8) off -= 1L << (8 * offSz);
            pos += offSz;
            cur += off;
            if (cur < 0) return null;
            runs.Add(new long[] { vol + cur * clusterBytes, len * clusterBytes });
        }
        return runs;
    }

    /// <summary>
    /// Walks attributes from the offset at 20 up to the used size at 24, at most 64 of them. For
    /// resident $FILE_NAME (48), Win32 or Win32&amp;DOS names score 0, POSIX 1 and DOS-only 2. The
    /// starting score of 9 accepts any name, and lower scores replace it. Type 32 sets AttrList;
    /// the first unnamed $DATA (128) fills data only when wantData.
    /// </summary>
    static void ParseRecord(byte[] rec, NtfsCtx c, out Ent best, out int bestScore, DataInfo data, bool wantData) {
        best = null; bestScore = 9;
        int off = U16(rec, 20);
        int used = (int)Math.Min(U32(rec, 24), rec.Length);
        int guard = 0;
        while (off + 16 <= used && guard++ < 64) {
            long type = U32(rec, off);
            if (type == 0xFFFFFFFF) break;
            int len = (int)U32(rec, off + 4);
            if (len <= 0) break;
            // An attribute that runs past the buffer ends parsing and keeps what was found.
            if (off + len > rec.Length) return;
            int nonres = rec[off + 8];
            int nameLen = rec[off + 9];
            int flags = U16(rec, off + 12);
            if (type == 48 && nonres == 0) {
                int co = off + U16(rec, off + 20);
                if (co + 66 <= rec.Length) {
                    int nl = rec[co + 64], ns = rec[co + 65];
                    if (co + 66 + nl * 2 <= rec.Length) {
                        int score = ns == 1 || ns == 3 ? 0 : ns == 0 ? 1 : 2;   // prefer Win32 name, then POSIX
                        if (score < bestScore) {
                            bestScore = score;
                            Ent ee = new Ent();
                            // The low 48 bits are the parent record number; the high 16 are its
                            // sequence number.
                            ee.Parent = U64(rec, co) & 0xFFFFFFFFFFFFL;
                            ee.Name = Encoding.Unicode.GetString(rec, co + 66, nl * 2);
                            ee.Dir = (U16(rec, 22) & 0x02) != 0;   // directory flag of the record
                            best = ee;
                        }
                    }
                }
            }
            else if (type == 32) data.AttrList = true;
            else if (type == 128 && nameLen == 0) {
                if (wantData && !data.Found) {
                    data.Found = true;
                    data.Compressed = (flags & 0x0001) != 0;
                    data.Encrypted = (flags & 0x4000) != 0;
                    if (nonres == 0) {
                        data.Resident = true;
                        // A resident value has its length at +16 and its offset at +20.
                        int vlen = (int)U32(rec, off + 16);
                        int vo = off + U16(rec, off + 20);
                        if (vo + vlen <= rec.Length) { data.Content = new byte[vlen]; Array.Copy(rec, vo, data.Content, 0, vlen); data.Size = vlen; }
                    }
                    else {
                        // A non-resident attribute has its real size at +48 and its run list
                        // offset at +32.
                        data.Size = U64(rec, off + 48);
                        data.Runs = DecodeRuns(rec, off + U16(rec, off + 32), c.Vol, c.ClusterBytes);
                    }
                }
            }
            off += len;
        }
    }

    /// <summary>
    /// Maps a logical offset within the $MFT onto its runs. Runs (A,4096),(B,8192) with logical
    /// 6144 give a read at B + 2048. The result can be shorter than count, or null if nothing was
    /// read.
    /// </summary>
    byte[] ReadMft(NtfsCtx c, long logical, int count) {
        // gather bytes from the MFT's own data runs
        byte[] dest = new byte[count]; int got = 0;
        long pos = 0;
        foreach (long[] run in c.MftRuns) {
            long end = pos + run[1];
            if (logical + got < end && logical + got >= pos && run[0] >= 0) {
                long localOff = logical + got - pos;
                int n = (int)Math.Min(end - (logical + got), count - got);
                byte[] d = r.ReadAt(run[0] + localOff, n);
                if (d == null) return null;
                Array.Copy(d, 0, dest, got, d.Length); got += d.Length;
                if (d.Length < n) break;
            }
            pos = end;
            if (got >= count) break;
        }
        // Callers only use whole records that fit, via the (i + 1) * RecSize check.
        if (got < count) { byte[] s = new byte[got]; Array.Copy(dest, s, got); return got == 0 ? null : s; }
        return dest;
    }

    /// <summary>
    /// The MFT LCN is at 48. Byte 64 is signed: a positive value counts clusters per record, a
    /// negative one gives 2^-value bytes, so 0xF6 (-10) means 1024.
    /// </summary>
    void RecoverNtfs(long vol, string tag) {
        byte[] bs = r.ReadAt(vol, 512);
        int bps = U16(bs, 11), spc = bs[13];
        if (bps < 512 || spc == 0) { log("  NTFS boot sector looks damaged - skipped.", 1); return; }
        NtfsCtx c = new NtfsCtx();
        c.Vol = vol; c.Tag = tag;
        c.ClusterBytes = (long)bps * spc;
        long mftLcn = U64(bs, 48);
        sbyte cpr = (sbyte)bs[64];
        c.RecSize = cpr > 0 ? cpr * c.ClusterBytes : (1L << (-cpr));
        if (c.RecSize < 512 || c.RecSize > 65536) { log("  NTFS record size invalid - skipped.", 1); return; }
        // Record 0 describes the $MFT itself; its $DATA runs locate every other record, even when
        // the MFT is fragmented.
        byte[] mftRecord = r.ReadAt(vol + mftLcn * c.ClusterBytes, (int)c.RecSize);
        if (mftRecord == null || !Fixup(mftRecord)) { log("  The $MFT record is damaged; the file index cannot be read. Use carving instead.", 1); return; }
        DataInfo di = new DataInfo();
        ParseRecord(mftRecord, c, out _, out _, di, true);
        if (!di.Found || di.Runs == null || di.Runs.Count == 0) { log("  Could not locate the MFT extents.", 1); return; }
        c.MftRuns = di.Runs;
        c.RecCount = di.Size / c.RecSize;
        if (c.RecCount > 12000000) { log("  MFT is very large (" + c.RecCount + " records); reading the first 12 million.", 1); c.RecCount = 12000000; }
        // $Bitmap gives the in-use cluster map, so a deleted file can be checked for being overwritten
        try {
            // Record 6 is $Bitmap, read through the MFT runs like any record.
            byte[] recB = ReadMft(c, 6 * c.RecSize, (int)c.RecSize);
            if (recB != null && Fixup(recB)) {
                DataInfo db = new DataInfo();
                ParseRecord(recB, c, out _, out _, db, true);
                if (db.Found && db.Runs != null && db.Size > 0 && db.Size < 512L * 1024 * 1024) {
                    // Sparse runs give zeros; any failed read discards the whole bitmap.
                    byte[] bm = new byte[db.Size]; long o = 0;
                    foreach (long[] rn in db.Runs) {
                        long n = Math.Min(rn[1], db.Size - o); if (n <= 0) break;
                        byte[] d = rn[0] < 0 ? new byte[n] : ReadBig(rn[0], n, 512L * 1024 * 1024);
                        if (d == null) { bm = null; break; }
                        Array.Copy(d, 0, bm, o, d.Length); o += n;
                    }
                    c.Bitmap = bm;
                }
            }
        } catch { }
        if (c.Bitmap == null) log("  (cluster bitmap unreadable: deleted files cannot be checked for overwriting)", 1);

        // ---- pass 1: index every record (parent + name), so full paths can be built ----
        Dictionary<long, Ent> idx = new Dictionary<long, Ent>();
        // Records are read 1024 at a time in both passes. Pass 1 indexes every base record with a
        // name, folders and deleted ones included, so pass 2 can resolve parents.
        const long batch = 1024;
        for (long first = 0; first < c.RecCount; first += batch) {
            if (cancelled()) return;
            int cnt = (int)Math.Min(batch, c.RecCount - first);
            byte[] data = ReadMft(c, first * c.RecSize, (int)(cnt * c.RecSize));
            if (data == null) continue;
            for (int i = 0; i < cnt && (i + 1) * c.RecSize <= data.Length; i++) {
                byte[] rec = new byte[c.RecSize];
                Array.Copy(data, i * c.RecSize, rec, 0, (int)c.RecSize);
                // A non-zero base reference at 32 marks an extension record, which is skipped.
                if (!Fixup(rec) || U64(rec, 32) != 0) continue;
                DataInfo fileData = new DataInfo();
                Ent e;
                ParseRecord(rec, c, out e, out _, fileData, false);
                if (e != null) idx[first + i] = e;
            }
        }
        log("  Read " + idx.Count + " file index entries.", 0);

        // ---- pass 2: recover ----
        for (long first = 0; first < c.RecCount; first += batch) {
            if (cancelled()) return;
            int cnt = (int)Math.Min(batch, c.RecCount - first);
            byte[] data = ReadMft(c, first * c.RecSize, (int)(cnt * c.RecSize));
            if (data == null) continue;
            for (int i = 0; i < cnt && (i + 1) * c.RecSize <= data.Length; i++) {
                long recNo = first + i;
                if (recNo < 24) continue;                  // reserved system records ($MFT itself included)
                byte[] rec = new byte[c.RecSize];
                Array.Copy(data, i * c.RecSize, rec, 0, (int)c.RecSize);
                if (!Fixup(rec) || U64(rec, 32) != 0) continue;
                // Header flag 0x01 means in use, so a cleared bit marks a deleted file.
                int flags = U16(rec, 22);
                if ((flags & 0x02) != 0) continue;       // directory record
                bool deleted = (flags & 0x01) == 0;
                if (deletedOnly && !deleted) continue;
                DataInfo fileData = new DataInfo();
                Ent e;
                ParseRecord(rec, c, out e, out _, fileData, true);
                if (e == null || !fileData.Found) continue;
                if (fileData.AttrList) { Skipped++; continue; }                  // file spread over several records
                if (fileData.Compressed || fileData.Encrypted) { Skipped++; continue; } // raw compressed/encrypted streams are not usable
                if (!fileData.Resident && fileData.Runs == null) { Skipped++; continue; }
                // Any name starting with '$' is passed over without counting.
                if (e.Name.StartsWith("$")) continue;
                // walk the parent chain to get the folder path
                List<string> path = new List<string>();
                // Parents are followed up to record 5, the root folder, for at most 64 levels.
                // Parent 40 named "Docs" with parent 5 gives ["Docs"]. A parent missing from the
                // index puts the known part under "_orphans".
                long par = e.Parent; int guard = 0; bool orphan = false;
                while (par != 5 && guard++ < 64) {
                    Ent pe;
                    if (!idx.TryGetValue(par, out pe)) { orphan = true; break; }
                    path.Insert(0, pe.Name);
                    par = pe.Parent;
                }
                if (orphan) path.Insert(0, "_orphans");
                string outPath = OutPath(c.Tag, deleted, path, e.Name, recNo);
                // Resident content lives inside the MFT record, so it is written directly, with no
                // overwrite or free-space check.
                if (fileData.Resident) {
                    try { Directory.CreateDirectory(Path.GetDirectoryName(outPath)); File.WriteAllBytes(Unique(outPath), fileData.Content ?? new byte[0]); Saved++; }
                    catch { Failed++; }
                    continue;
                }
                if (deleted && c.Bitmap != null) {
                    bool clash = false;
                    foreach (long[] rn in fileData.Runs) {
                        if (rn[0] < 0) continue;
                        // Byte runs are turned back into cluster numbers. Cluster 20 is byte 2,
                        // bit 4 of $Bitmap.
                        long firstCl = (rn[0] - c.Vol) / c.ClusterBytes, clCount = rn[1] / c.ClusterBytes;
                        for (long cl = firstCl; cl < firstCl + clCount && !clash; cl++) {
                            long bb = cl >> 3;
                            if (bb < c.Bitmap.Length && ((c.Bitmap[bb] >> (int)(cl & 7)) & 1) != 0) clash = true;
                        }
                        if (clash) break;
                    }
                    if (clash) { Overwritten++; continue; }
                }
                // The run list comes from DecodeRuns and the size from the $DATA attribute.
                WriteRuns(fileData.Runs, fileData.Size, outPath);
            }
        }
    }
}

}

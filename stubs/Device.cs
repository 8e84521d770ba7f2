// Stand-in for raw disks: the managed half of the kernel32.dll stand-in (stubs/kernel32.c calls
// Open and Ioctl through Mono's embedding API). \\.\PhysicalDriveN is diskN.img of the host folder,
// and the storage IOCTLs that src/NvmeNative.cs sends are answered from diskN.ini (see README).
// Health log keys left out of the ini give a healthy card: spare 100 %, threshold 10 %, rest 0.
#if STANDIN
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NvmeDoctor
{
    internal static class StandinDevice
    {
        // Which disk each open handle plays, for DeviceIoControl.
        static readonly Dictionary<long, int> disks = new Dictionary<long, int>();
        static readonly IntPtr Invalid = new IntPtr(-1);

        /// <summary>CreateFile: a handle that Mono's FileStream accepts, or -1 (error 2).</summary>
        static IntPtr Open(string name, uint access)
        {
            try
            {
                const string prefix = @"\\.\PhysicalDrive";
                int n;
                if (name == null || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(name.Substring(prefix.Length), out n)) return Invalid;
                var ini = StandinHost.Disk(n);
                if (ini == null || !File.Exists(StandinHost.ImagePath(n))) return Invalid;
                // A locked card write-protects itself: it opens, but writes through it throw.
                bool write = (access & 0x40000000) != 0 && !StandinHost.Flag(ini, "locked");
                var fs = File.Open(StandinHost.ImagePath(n), FileMode.Open,
                    write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
                IntPtr h = fs.SafeFileHandle.DangerousGetHandle();
                // The program's SafeFileHandle owns the handle from now on: this FileStream must
                // never close it, neither on dispose nor in its finalizer.
                fs.SafeFileHandle.SetHandleAsInvalid();
                GC.SuppressFinalize(fs);
                lock (disks) disks[h.ToInt64()] = n;
                return h;
            }
            catch (Exception) { return Invalid; }
        }

        /// <summary>DeviceIoControl: bytes written to outBuf, or -1 for FALSE.</summary>
        static int Ioctl(IntPtr h, uint code, IntPtr inBuf, int inSize, IntPtr outBuf, int outSize)
        {
            try
            {
                int n;
                lock (disks) if (!disks.TryGetValue(h.ToInt64(), out n)) return -1;
                var ini = StandinHost.Disk(n);
                if (ini == null || inBuf == IntPtr.Zero || outBuf == IntPtr.Zero) return -1;
                // Copied first: the program passes one array as both request and reply.
                var req = new byte[Math.Max(0, inSize)];
                Marshal.Copy(inBuf, req, 0, req.Length);
                byte[] reply = code == 0x2D1400 ? Query(n, ini, req) : code == 0x07C088 ? Smart(ini, req) : null;
                if (reply == null || reply.Length > outSize) return -1;
                Marshal.Copy(reply, 0, outBuf, reply.Length);
                return reply.Length;
            }
            catch (Exception) { return -1; }
        }

        // IOCTL_STORAGE_QUERY_PROPERTY with NVMe protocol data: STORAGE_PROTOCOL_SPECIFIC_DATA at 8
        // (type, data type, request value, sub value, data offset, data length), payload at
        // 8 + data offset. Only a disk with vid= speaks NVMe; a USB bridge hides it.
        static byte[] Query(int n, Dictionary<string, string> ini, byte[] req)
        {
            if (req.Length < 32 || BitConverter.ToInt32(req, 8) != 3 || StandinHost.Str(ini, "vid", "") == "") return null;
            int type = BitConverter.ToInt32(req, 12), value = BitConverter.ToInt32(req, 16);
            int off = BitConverter.ToInt32(req, 24), len = BitConverter.ToInt32(req, 28);
            byte[] data = type == 1 && value == 1 ? Controller(ini) : type == 1 && value == 0 ? Namespace(n, ini)
                : type == 2 && value == 2 ? HealthLog(ini) : null;
            if (data == null || off < 40 || len < 0) return null;
            var r = new byte[8 + off + Math.Min(len, data.Length)];
            BitConverter.GetBytes(48).CopyTo(r, 0);     // STORAGE_PROTOCOL_DATA_DESCRIPTOR Version
            BitConverter.GetBytes(48).CopyTo(r, 4);     // and Size
            Array.Copy(req, 8, r, 8, 24);               // the request's protocol fields, echoed
            BitConverter.GetBytes(r.Length - 8 - off).CopyTo(r, 36);
            Array.Copy(data, 0, r, 8 + off, r.Length - 8 - off);
            return r;
        }

        static byte[] Controller(Dictionary<string, string> ini)
        {
            var d = new byte[4096];
            BitConverter.GetBytes((ushort)StandinHost.Num(ini, "vid", 0)).CopyTo(d, 0);
            Ascii(d, 4, 20, StandinHost.Str(ini, "serial", ""));
            Ascii(d, 24, 40, StandinHost.Str(ini, "model", ""));
            Ascii(d, 64, 8, StandinHost.Str(ini, "firmware", ""));
            BitConverter.GetBytes(StandinHost.Num(ini, "tnvmcap", 0)).CopyTo(d, 280);
            d[516] = 1;                                 // NN: one namespace
            return d;
        }

        static byte[] Namespace(int n, Dictionary<string, string> ini)
        {
            var d = new byte[4096];
            int lbads = (int)StandinHost.Num(ini, "lbads", 9);
            long blocks = StandinHost.Num(ini, "nsbytes", Math.Max(0, StandinHost.ImageSize(n))) >> lbads;
            for (int i = 0; i < 3; i++) BitConverter.GetBytes(blocks).CopyTo(d, 8 * i);   // NSZE, NCAP, NUSE
            d[130] = (byte)lbads;                       // LBA format 0 (FLBAS 26 and NLBAF 25 stay 0)
            return d;
        }

        static byte[] HealthLog(Dictionary<string, string> ini)
        {
            var d = new byte[512];
            d[0] = (byte)StandinHost.Num(ini, "critwarn", 0);
            BitConverter.GetBytes((ushort)StandinHost.Num(ini, "temp", 0)).CopyTo(d, 1);
            d[3] = (byte)StandinHost.Num(ini, "spare", 100);
            d[4] = (byte)StandinHost.Num(ini, "spare_thres", 10);
            d[5] = (byte)StandinHost.Num(ini, "used", 0);
            BitConverter.GetBytes(StandinHost.Num(ini, "hours", 0)).CopyTo(d, 128);
            BitConverter.GetBytes(StandinHost.Num(ini, "unsafe", 0)).CopyTo(d, 144);
            BitConverter.GetBytes(StandinHost.Num(ini, "media", 0)).CopyTo(d, 160);
            return d;
        }

        // SMART_RCV_DRIVE_DATA for SMART READ DATA (feature D0): SENDCMDOUTPARAMS = 16-byte header,
        // then the 512-byte attribute page: entries from 2, 12 bytes each (id, flags 2, current,
        // worst, raw 6). Without smart= the drive refuses the command.
        static byte[] Smart(Dictionary<string, string> ini, byte[] req)
        {
            string list = StandinHost.Str(ini, "smart", null);
            if (list == null || req.Length < 11 || req[4] != 0xD0) return null;
            var r = new byte[16 + 512];
            BitConverter.GetBytes(512).CopyTo(r, 0);
            r[16] = 0x10;                               // page revision
            int i = 0;
            foreach (string a in list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = a.Trim().Split(':');
                if (f.Length != 4 || i == 30) continue;
                int e = 16 + 2 + 12 * i++;
                r[e] = byte.Parse(f[0]);
                r[e + 3] = byte.Parse(f[1]);
                r[e + 4] = byte.Parse(f[2]);
                Array.Copy(BitConverter.GetBytes(long.Parse(f[3])), 0, r, e + 5, 6);
            }
            return r;
        }

        // NVMe identify strings are ASCII, padded with spaces, not NUL-terminated.
        static void Ascii(byte[] d, int at, int len, string s)
        {
            for (int i = 0; i < len; i++) d[at + i] = i < s.Length && s[i] < 128 ? (byte)s[i] : (byte)' ';
        }
    }
}
#endif

/*
 * Reaches a physical disk by number through kernel32 CreateFile and DeviceIoControl on its
 * \\.\PhysicalDriveN path. The NVMe readers put an IOCTL_STORAGE_QUERY_PROPERTY request in one
 * buffer that also receives the reply, then copy the payload from the offset the driver reports.
 * ReadAtaSmart sends an ATA SMART READ DATA command instead. Query methods dispose their handle
 * and return null on failure; OpenRawRead and OpenRawWrite throw Win32Exception and leave the
 * returned handle for the caller to dispose.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

public static class NvmeNative {
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tmpl);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuf, int inSize, byte[] outBuf, int outSize, out int ret, IntPtr ov);
    /// <summary>
    /// Its access bits are zero (any access), so the zero-access handles opened for NVMe queries
    /// are enough.
    /// </summary>
    const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;
    public static byte[] ReadIdentify(int disk, int cns, int nsid) {
        // Access 0 opens for queries only; share 3 allows read and write sharing, and disposition
        // 3 opens an existing device.
        using (SafeFileHandle h = CreateFile(@"\\.\PhysicalDrive" + disk, 0u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero)) {
            if (h.IsInvalid) return null;
            // The buffer holds an 8-byte property header, a 40-byte protocol-specific descriptor,
            // then the 4096-byte Identify data: 8 + 40 + 4096 = 4144.
            byte[] q = new byte[4144];
            // Property 50 asks for device protocol-specific data; query type 0 is a standard
            // query.
            BitConverter.GetBytes(50).CopyTo(q, 0);
            BitConverter.GetBytes(0).CopyTo(q, 4);
            BitConverter.GetBytes(3).CopyTo(q, 8);       // ProtocolTypeNvme
            BitConverter.GetBytes(1).CopyTo(q, 12);      // NVMeDataTypeIdentify
            BitConverter.GetBytes(cns).CopyTo(q, 16);    // ProtocolDataRequestValue (CNS)
            BitConverter.GetBytes(nsid).CopyTo(q, 20);   // ProtocolDataRequestSubValue (NSID)
            BitConverter.GetBytes(40).CopyTo(q, 24);     // offset of ProtocolData within struct
            BitConverter.GetBytes(4096).CopyTo(q, 28);
            int ret;
            bool ok = DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, q.Length, q, q.Length, out ret, IntPtr.Zero);
            if (!ok) return null;
            // The reply puts an 8-byte descriptor header before the same structure, so the offset
            // field stays at byte 24 and counts from byte 8; offset 40 puts the data at 48, ending
            // exactly at 4144.
            int hdr = 8 + BitConverter.ToInt32(q, 24);   // PropertyOutputData + ProtocolDataOffset
            if (hdr + 4096 > q.Length) return null;
            byte[] data = new byte[4096];
            Array.Copy(q, hdr, data, 0, 4096);
            return data;
        }
    }
    public static SafeFileHandle OpenRawWrite(int disk) {
        return OpenRawWrite(disk, false);
    }
    public static SafeFileHandle OpenRawWrite(int disk, bool writeThrough) {
        // With writeThrough, 0x80000000 is FILE_FLAG_WRITE_THROUGH; the access mask 0xC0000000
        // asks for read and write.
        uint flags = writeThrough ? 0x80000000u : 0u;
        SafeFileHandle h = CreateFile(@"\\.\PhysicalDrive" + disk,
            0xC0000000u, 3u, IntPtr.Zero, 3u, flags, IntPtr.Zero);
        if (h.IsInvalid) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return h;
    }
    public static byte[] ReadAtaSmart(int disk) {
        // SMART_RCV_DRIVE_DATA (0x07C088) carries read and write access bits, so this handle needs
        // both, unlike the NVMe queries.
        using (SafeFileHandle h = CreateFile(@"\\.\PhysicalDrive" + disk, 0xC0000000u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero)) {
            if (h.IsInvalid) return null;
            byte[] inb = new byte[32];                      // SENDCMDINPARAMS
            BitConverter.GetBytes(512).CopyTo(inb, 0);      // cBufferSize
            inb[4] = 0xD0;                                  // bFeaturesReg = SMART READ DATA
            inb[5] = 1;                                     // bSectorCountReg
            inb[6] = 1;                                     // bSectorNumberReg
            // Low and high cylinder 0x4F/0xC2 form the signature the ATA SMART command requires.
            inb[7] = 0x4F;                                  // bCylLowReg
            inb[8] = 0xC2;                                  // bCylHighReg
            inb[9] = 0xA0;
            inb[10] = 0xB0;                                 // bCommandReg = SMART
            // The output has a 16-byte header (buffer size plus driver status) before the 512-byte
            // SMART data sector.
            byte[] outb = new byte[16 + 512];
            int ret;
            if (!DeviceIoControl(h, 0x07C088, inb, inb.Length, outb, outb.Length, out ret, IntPtr.Zero)) return null;
            byte[] data = new byte[512];
            Array.Copy(outb, 16, data, 0, 512);
            return data;
        }
    }
    public static SafeFileHandle OpenRawRead(int disk) {
        SafeFileHandle h = CreateFile(@"\\.\PhysicalDrive" + disk,
            0x80000000u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
        if (h.IsInvalid) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return h;
    }
    // NVMe SMART / health log, log 0x02, read-only.
    public static byte[] ReadHealthLog(int disk) {
        using (SafeFileHandle h = CreateFile(@"\\.\PhysicalDrive" + disk, 0u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero)) {
            if (h.IsInvalid) return null;
            // Same layout as ReadIdentify, sized for a 512-byte log: 48 + 512 = 560.
            byte[] q = new byte[560];
            BitConverter.GetBytes(50).CopyTo(q, 0);
            BitConverter.GetBytes(0).CopyTo(q, 4);
            BitConverter.GetBytes(3).CopyTo(q, 8);
            BitConverter.GetBytes(2).CopyTo(q, 12);     // NVMeDataTypeLogPage
            BitConverter.GetBytes(2).CopyTo(q, 16);     // LogPageId = 0x02
            BitConverter.GetBytes(0).CopyTo(q, 20);
            BitConverter.GetBytes(40).CopyTo(q, 24);
            BitConverter.GetBytes(512).CopyTo(q, 28);
            int ret;
            if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, q.Length, q, q.Length, out ret, IntPtr.Zero)) return null;
            int off = 8 + BitConverter.ToInt32(q, 24);
            if (off + 512 > q.Length) return null;
            byte[] d = new byte[512];
            Array.Copy(q, off, d, 0, 512);
            return d;
        }
    }
}

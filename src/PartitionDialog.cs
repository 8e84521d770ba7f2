/*
 * A dialog that lists the partitions of one disk and creates or deletes partitions on it by
 * running diskpart scripts. Reload reads partitions through the Windows Storage WMI provider and
 * falls back to parsing diskpart output when that yields nothing. It then recomputes the free
 * space, raw state and style that DoCreate relies on. DoCreate and DoDelete first recheck the disk
 * with StillSame, run a generated script through Diskpart and print its filtered output. They then
 * poll with ReloadAfterChange until the partition count changes. All work runs on the UI thread,
 * which blocks while diskpart and the waits run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace NvmeDoctor {
internal class PartitionDialog : Form {
    readonly DiskItem disk;
    DarkList lv;
    TextBox sizeBox, labelBox, log;
    ComboBox fsBox, styleBox;
    Label info;
    UiButton bCreate, bDelete, bClose;
    /// <summary>
    /// Set by each Reload and read by DoCreate, so they describe the disk as of the last reload
    /// rather than at the moment of the click.
    /// </summary>
    bool raw;  long freeMb;  string style;
    public PartitionDialog(DiskItem d) {
        disk=d; Text="Partition Manager - Disk "+d.Number;
        StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false; MinimizeBox=false; ClientSize=new Size(740,600);
        BackColor=Theme.Bg; ForeColor=Theme.Fg; Font=Theme.Ui(9f);

        info=new Label(); info.SetBounds(16,12,708,40); info.ForeColor=Theme.Muted; Controls.Add(info);

        lv=new DarkList(); lv.SetBounds(16,56,708,190);
        lv.Columns.Add("No.",56); lv.Columns.Add("Letter",70); lv.Columns.Add("Size",110);
        lv.Columns.Add("Type",140); lv.Columns.Add("File system / label",320);
        lv.MultiSelect=false; lv.SetRowHeight(36); Controls.Add(lv);

        Label l1=new Label(); l1.Text="CREATE A NEW PARTITION IN FREE SPACE";
        l1.Font=Theme.UiBold(8f); l1.ForeColor=Theme.Muted; l1.AutoSize=true; l1.Location=new Point(16,262); Controls.Add(l1);
        AddLbl("Size (MB, 0 = all free space)",16,288);
        sizeBox=new TextBox(); sizeBox.Text="0"; sizeBox.SetBounds(16,310,150,26); Controls.Add(sizeBox);
        AddLbl("File system",184,288);
        fsBox=new ComboBox(); fsBox.DropDownStyle=ComboBoxStyle.DropDownList; fsBox.Items.AddRange(new object[]{"NTFS","exFAT","FAT32"});
        fsBox.SelectedIndex=0; fsBox.SetBounds(184,310,120,26); Controls.Add(fsBox);
        AddLbl("Volume label",322,288);
        // Eleven characters is the FAT volume label limit; the cap applies whichever file system
        // is chosen.
        labelBox=new TextBox(); labelBox.Text="CARD"; labelBox.MaxLength=11; labelBox.SetBounds(322,310,150,26); Controls.Add(labelBox);
        AddLbl("Partition style (new card only)",490,288);
        styleBox=new ComboBox(); styleBox.DropDownStyle=ComboBoxStyle.DropDownList; styleBox.Items.AddRange(new object[]{"GPT","MBR"});
        styleBox.SelectedIndex=0; styleBox.SetBounds(490,310,120,26); Controls.Add(styleBox);

        bCreate=new UiButton(BtnKind.Primary); bCreate.Text="Create Partition"; bCreate.SetBounds(16,352,150,34);
        bCreate.Click+=delegate { DoCreate(); }; Controls.Add(bCreate);
        bDelete=new UiButton(BtnKind.Danger); bDelete.Text="Delete Selected"; bDelete.SetBounds(176,352,150,34);
        bDelete.Click+=delegate { DoDelete(); }; Controls.Add(bDelete);
        bClose=new UiButton(BtnKind.Secondary); bClose.Text="Close"; bClose.SetBounds(574,352,150,34);
        bClose.Click+=delegate { DialogResult=DialogResult.OK; Close(); }; Controls.Add(bClose);

        Label l2=new Label(); l2.Text="RESULT"; l2.Font=Theme.UiBold(8f); l2.ForeColor=Theme.Muted; l2.AutoSize=true;
        l2.Location=new Point(16,402); Controls.Add(l2);
        log=new TextBox(); log.Multiline=true; log.ReadOnly=true; log.ScrollBars=ScrollBars.Vertical;
        log.SetBounds(16,424,708,160); log.BackColor=Theme.Console; log.ForeColor=Theme.Fg;
        log.Font=new Font("Consolas",9f); log.BorderStyle=BorderStyle.FixedSingle; Controls.Add(log);
        Theme.Apply(this);
        log.BackColor=Theme.Console; lv.BackColor=Theme.Bg;
        // Fills the list and the free-space figures before the dialog first shows.
        Reload();
    }
    void AddLbl(string t,int x,int y) { Label l=new Label(); l.Text=t; l.AutoSize=true; l.Location=new Point(x,y); l.ForeColor=Theme.Fg; Controls.Add(l); }
    void Say(string t) { log.AppendText(t+"\r\n"); }

    // Ask Windows to rescan the storage stack.
    static void RefreshStorageCache() {
        // Any failure is ignored; the reload that follows still shows whatever Windows currently
        // reports.
        try {
            ManagementScope s=new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            using (ManagementClass c=new ManagementClass(s,new ManagementPath("MSFT_StorageSetting"),null)) {
                c.InvokeMethod("UpdateHostStorageCache",null,null);
            }
        } catch {}
    }
    // After a change Windows needs a moment; reload up to 5 times until the partition
    // list changes.
    void ReloadAfterChange(int before) {
        Cursor=Cursors.WaitCursor;
        try {
            for (int i=0;i<5;i++) {
                // Waits 0.6 s, then 1.2 s per retry, up to 5.4 s in all, with the UI thread
                // asleep.
                Thread.Sleep(i==0 ? 600 : 1200);
                RefreshStorageCache();
                Reload();
                // When the count stays the same, for example after a failed command, all five
                // tries run.
                if (lv.Items.Count!=before) break;   // list changed - done
            }
        } finally { Cursor=Cursors.Default; }
    }

    void Reload() {
        lv.Items.Clear();
        // n counts every partition WMI returns, extended ones included, and decides below whether
        // the disk is treated as raw.
        long used=0; int n=0;
        try {
            ManagementScope s=new ManagementScope(@"\\.\root\Microsoft\Windows\Storage"); s.Connect();
            using (ManagementObjectSearcher q=new ManagementObjectSearcher(s,
              new ObjectQuery("SELECT * FROM MSFT_Partition WHERE DiskNumber="+disk.Number))) {
                foreach (ManagementObject p in q.Get()) {
                    n++;
                    long num=Storage.GetLong(p,"PartitionNumber");
                    long letter=Storage.GetLong(p,"DriveLetter");
                    long size=Storage.GetLong(p,"Size");
                    string type=PartType(p);
                    // An extended partition only holds the logical ones, which are counted themselves.
                    if (type!="Extended") used += Math.Max(0,size);
                    string lett=(letter>0) ? ((char)letter)+":" : "-";
                    string fs="";
                    if (letter>0) fs=FsOf(((char)letter).ToString());
                    var item=new ListViewItem(num.ToString());
                    item.UseItemStyleForSubItems=false;
                    // Sizes show as whole MiB, rounded down.
                    item.SubItems.Add(lett); item.SubItems.Add((size/1048576)+" MB");
                    item.SubItems.Add(type); item.SubItems.Add(fs);
                    foreach (ListViewItem.ListViewSubItem sub in item.SubItems) sub.ForeColor=Theme.Fg;
                    // The partition number kept in Tag is what DoDelete passes to diskpart.
                    item.Tag=(int)num; lv.Items.Add(item);
                }
            }
        } catch (ManagementException me) {
            // NotFound is not logged, since the diskpart fallback runs next.
            if (me.ErrorCode!=ManagementStatus.NotFound) Say("Could not read partitions: "+me.Message);
        } catch (Exception ex) { Say("Could not read partitions: "+ex.Message); }

        // When the Storage module does not enumerate the partitions, fall back
        // to diskpart so the list is never empty by mistake.
        if (lv.Items.Count==0) {
            long diskpartUsed=ReloadViaDiskpart();
            // If diskpart finds partitions with a nonzero counted size, its byte total and row
            // count replace the WMI figures; otherwise n stays 0.
            if (diskpartUsed>0) { used=diskpartUsed; n=lv.Items.Count; }
        }

        style=Storage.PartStyle(disk.Number);
        // A disk with no partitions is also treated as raw, so the next create runs "convert" when
        // the chosen style differs.
        raw=(style=="RAW/none") || n==0;
        // Example: a 64,000,000,000-byte disk with 1,073,741,824 bytes used gives 60,011 MiB, less
        // 2, so 60,009 MB free. A negative result is clamped to 0.
        freeMb=Math.Max(0,(disk.Size-used)/1048576 - 2);
        styleBox.Enabled=raw;
        // The size shown here is in decimal gigabytes, while free space is in MiB.
        info.Text=disk.Model+"   |   "+(disk.Size/1000000000)+" GB   |   "+disk.Bus+"   |   style: "+style+
                  "   |   free space: about "+freeMb+" MB"+(n==0 ? "   |   no partitions" : "");
        lv.FitLast();
    }

    // Convert a size from diskpart output (number and unit) to bytes.
    static long ToBytes(string num,string unit) {
        // The regex has already limited num to digits, but a value too large for long throws,
        // which the caller's catch logs.
        long v=long.Parse(num);
        switch (unit.ToUpperInvariant()) {
            case "KB": return v*1024L;
            case "MB": return v*1048576L;
            case "GB": return v*1073741824L;
            // Anything other than KB, MB or GB is treated as TB; the regex lets only those four
            // units through. Example: 500 MB gives 524,288,000 bytes.
            default:   return v*1099511627776L;
        }
    }

    // Fallback reader: partitions and their drive letters through diskpart.
    // Returns the used bytes, fills the list view.
    long ReloadViaDiskpart() {
        long used=0;
        var nums=new List<int>();
        try {
            string script="select disk "+disk.Number+"\r\nlist partition\r\n";
            string o=Diskpart(script);
            foreach (string ln in o.Split('\n')) {
                // Captures the number, the type text up to a gap of two or more spaces, then the
                // size and its unit. The final number and unit are matched but not used, and an
                // optional leading * is allowed.
                Match m=Regex.Match(ln.TrimEnd('\r'), @"^\s*\*?\s*Partition\s+(\d+)\s+(.+?)\s{2,}(\d+)\s*(KB|MB|GB|TB)\s+(\d+)\s*(KB|MB|GB|TB)\s*$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                int num=int.Parse(m.Groups[1].Value);
                long size=ToBytes(m.Groups[3].Value, m.Groups[4].Value);
                // An extended partition only holds the logical ones, which are counted themselves.
                if (!m.Groups[2].Value.Trim().Equals("Extended",StringComparison.OrdinalIgnoreCase)) used+=size;
                nums.Add(num);
                var it=new ListViewItem(num.ToString());
                it.UseItemStyleForSubItems=false;
                it.SubItems.Add("-");
                it.SubItems.Add((size/1048576)+" MB");
                it.SubItems.Add(m.Groups[2].Value.Trim());
                it.SubItems.Add("");
                foreach (ListViewItem.ListViewSubItem sub in it.SubItems) sub.ForeColor=Theme.Fg;
                it.Tag=num; lv.Items.Add(it);
            }
            // letters and filesystems come from "detail partition"
            if (nums.Count==0) return 0;
            StringBuilder details=new StringBuilder("select disk "+disk.Number+"\r\n");
            // One script selects and details each partition in turn, so its output sections come
            // in the order of nums.
            foreach (int num in nums) details.Append("select partition "+num+"\r\ndetail partition\r\n");
            string r=Diskpart(details.ToString());
            // part holds the number from the last Partition heading line; volume rows seen before
            // any heading are ignored.
            int part=-1;
            foreach (string ln in r.Split('\n')) {
                string l=ln.TrimEnd('\r');
                Match pm=Regex.Match(l, @"^\s*Partition\s+(\d+)\s*$", RegexOptions.IgnoreCase);
                if (pm.Success) { part=int.Parse(pm.Groups[1].Value); continue; }
                // Captures the drive letter, the label text and the file system from a volume row
                // that ends in the word Partition.
                Match vm=Regex.Match(l, @"^\s*\*?\s*Volume\s+\d+\s+([A-Z])\s+(.*?)\s*(NTFS|FAT32|FAT|exFAT|ReFS|RAW|UDF)\s+Partition\b", RegexOptions.IgnoreCase);
                if (vm.Success && part>=0) {
                    foreach (ListViewItem it in lv.Items) {
                        if ((int)it.Tag!=part) continue;
                        it.SubItems[1].Text=vm.Groups[1].Value.ToUpperInvariant()+":";
                        // The label is quoted only when it is nonempty, in the same layout FsOf
                        // produces.
                        it.SubItems[4].Text=vm.Groups[3].Value+(vm.Groups[2].Value.Trim().Length>0 ? "   \""+vm.Groups[2].Value.Trim()+"\"" : "");
                    }
                }
            }
        } catch (Exception ex) { Say("Could not read partitions with diskpart: "+ex.Message); return 0; }
        return used;
    }

    /// <summary>
    /// The GPT type is used whenever it is present; only a missing or empty one falls through to
    /// the MBR type. An unlisted GUID shows as a generic GPT partition.
    /// </summary>
    static string PartType(ManagementBaseObject p) {
        try {
            object gt=p["GptType"];
            if (gt!=null && gt.ToString().Length>0) {
                string g=gt.ToString().Trim('{','}').ToLowerInvariant();
                switch (g) {
                    case "c12a7328-f81f-11d2-ba4b-00a0c93ec93b": return "System (EFI)";
                    case "e3c9e316-0b5c-4db8-817d-f92df00215ae": return "Reserved (MSR)";
                    case "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7": return "Basic data";
                    case "de94bba4-06d1-4d40-a16a-bfd50179d6ac": return "Recovery";
                    default: return "GPT partition";
                }
            }
        } catch {}
        try {
            long mbr=Storage.GetLong(p,"MbrType");
            switch (mbr) {
                case -1: return "";
                case 5: case 15: return "Extended";
                case 6: case 14: return "FAT16";
                case 7: return "NTFS / exFAT";
                case 11: case 12: return "FAT32";
                case 39: return "Recovery";
                case 0x83: return "Linux";
                default: return "MBR type "+mbr;
            }
        } catch {}
        return "";
    }
    /// <summary>
    /// The first matching logical disk wins, and a missing FileSystem shows as RAW. Any failure
    /// returns an empty string.
    /// </summary>
    static string FsOf(string letter) {
        try {
            ManagementScope s=new ManagementScope(@"\\.\root\cimv2"); s.Connect();
            using (ManagementObjectSearcher q=new ManagementObjectSearcher(s,
              new ObjectQuery("SELECT FileSystem, VolumeName FROM Win32_LogicalDisk WHERE DeviceID='"+letter+":'"))) {
                foreach (ManagementObject o in q.Get()) {
                    return (o["FileSystem"]??"RAW")+(string.IsNullOrEmpty((o["VolumeName"]??"").ToString())?"":"   \""+o["VolumeName"]+"\"");
                }
            }
        } catch {}
        return "";
    }

    /// <summary>
    /// Enumerates the disks again and requires the same number to show the same model and size and
    /// not be the system disk. This keeps commands from being sent when the number now points at a
    /// different device. A failed enumeration also returns false.
    /// </summary>
    bool StillSame() {
        try {
            var now=Storage.EnumerateDisks().Find(delegate(DiskItem x){ return x.Number==disk.Number; });
            if (now!=null && !now.IsSystem && now.Model==disk.Model && now.Size==disk.Size) return true;
        } catch {}
        MessageBox.Show("The card changed or disappeared. Close this window and select it again.",
            "Partition Manager");
        return false;
    }

    // Run a diskpart script and return its output
    string Diskpart(string script) {
        // Each run writes its script to a new, uniquely named temp file, which is removed in
        // finally even when diskpart fails to start.
        string f=Path.Combine(Path.GetTempPath(),"nvmedoctor-"+Guid.NewGuid().ToString("N")+".txt");
        File.WriteAllText(f,script,Encoding.ASCII);
        Cursor=Cursors.WaitCursor;
        try {
            var pi=new ProcessStartInfo("diskpart.exe","/s \""+f+"\"");
            pi.CreateNoWindow=true; pi.UseShellExecute=false; pi.RedirectStandardOutput=true;
            using (Process p=Process.Start(pi)) {
                // Reading all output before WaitForExit keeps diskpart from stalling on a full
                // output pipe; only standard output is captured.
                string o=p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        } finally { Cursor=Cursors.Default; try { File.Delete(f); } catch {} }
    }
    void ShowOutput(string o) {
        foreach (string line in o.Split('\n')) {
            string l=line.Trim();
            if (l.Length==0) continue;
            // Drops blank lines, the banner and the echoed prompts, so the log shows only the
            // command results.
            if (l.StartsWith("Microsoft DiskPart") || l.StartsWith("Copyright") ||
                l.StartsWith("On computer") || l.StartsWith("DISKPART>")) continue;
            Say(l);
        }
    }

    void DoCreate() {
        if (!StillSame()) return;
        int sizeMb;
        // 0 means all free space; negative or non-numeric input is rejected before anything runs.
        if (!int.TryParse(sizeBox.Text.Trim(), out sizeMb) || sizeMb<0) {
            MessageBox.Show("Size must be a number of MB (0 = all free space).", "Partition Manager"); return;
        }
        string fs=fsBox.SelectedItem.ToString();
        string lab=labelBox.Text.Trim(); if (lab.Length==0) lab="CARD";
        // A double quote would end the quoted label in the format command, so it is refused.
        if (lab.IndexOf('"')>=0) { MessageBox.Show("Invalid label.", "Partition Manager"); return; }
        long wanted=(sizeMb==0) ? freeMb : sizeMb;
        // A request may exceed the estimate by 1 MB before it is refused.
        if (wanted>freeMb+1) {
            MessageBox.Show("Not enough free space (about "+freeMb+" MB free).", "Partition Manager"); return;
        }
        // With size 0 this tests freeMb, so FAT32 is also refused when "all free space" on the
        // card exceeds 32768 MB.
        if (fs=="FAT32" && wanted>32768) {
            MessageBox.Show("Windows cannot format FAT32 above 32 GB. Choose NTFS or exFAT, or a size up to 32768 MB.", "Partition Manager"); return;
        }
        StringBuilder s=new StringBuilder();
        s.AppendLine("select disk "+disk.Number);
        // noerr lets the script carry on when either command fails, so a disk that is already
        // writable and online is not blocked.
        s.AppendLine("attributes disk clear readonly noerr");
        s.AppendLine("online disk noerr");
        // Converting the partition style is done only on a disk seen as raw, and not to the style it
        // has: diskpart refuses both a partitioned disk and a same-style convert.
        if (raw && style!=styleBox.SelectedItem.ToString()) s.AppendLine("convert "+styleBox.SelectedItem.ToString().ToLowerInvariant());
        // With no size, create uses all free space; freeMb only serves the checks above.
        s.AppendLine("create partition primary"+(sizeMb>0 ? " size="+sizeMb : ""));
        s.AppendLine("format fs="+fs.ToLowerInvariant()+" label=\""+lab+"\" quick");
        // assign without a letter lets diskpart pick the next free one.
        s.AppendLine("assign");
        Say("--- Creating partition ("+(sizeMb==0 ? "all free space" : sizeMb+" MB")+", "+fs+") ...");
        // Taken before the script runs, so ReloadAfterChange can tell when the list has changed.
        int before=lv.Items.Count;
        ShowOutput(Diskpart(s.ToString()));
        ReloadAfterChange(before);
    }

    void DoDelete() {
        if (lv.SelectedItems.Count!=1) {
            MessageBox.Show("Select one partition in the list first.", "Partition Manager"); return;
        }
        if (!StillSame()) return;
        ListViewItem it=lv.SelectedItems[0];
        int num=(int)it.Tag;
        string msg="Delete partition "+num+" ("+it.SubItems[1].Text+", "+it.SubItems[2].Text+
            ") on disk "+disk.Number+" - "+disk.Model+"?\r\n\r\nALL DATA IN THIS PARTITION WILL BE LOST.";
        // The second button, No, is the default, so pressing Enter does not delete.
        if (MessageBox.Show(msg,"Delete partition",MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
        Say("--- Deleting partition "+num+" ...");
        int before=lv.Items.Count;
        // override lets diskpart delete a partition it would otherwise refuse to remove.
        ShowOutput(Diskpart("select disk "+disk.Number+"\r\nselect partition "+num+"\r\ndelete partition override\r\n"));
        ReloadAfterChange(before);
    }
}
}

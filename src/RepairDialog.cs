/*
 * Builds a fixed-width modal dialog from a RepairResult: the disk and verdict lines, a
 * three-column table comparing the Before and After snapshots row by row, then the advice and a
 * Close button. Controls are stacked top to bottom by a running y, and the client size is taken
 * from the final y before Theme.Apply styles the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NvmeDoctor {
/// <summary>
/// Shows a repair attempt's verdict, the before / after figures side by side and what to do.
/// </summary>
internal class RepairDialog : Form {
    /// <summary>
    /// Row labels; Cells must return its values in this same order and count, since row i reads
    /// b[i] and a[i].
    /// </summary>
    static readonly string[] Rows={"Read errors","Slow blocks","Median speed","Health","Spare","Media errors","Read-only"};

    public RepairDialog(RepairResult r) {
        Text="Repair Attempt - Disk "+r.DiskNumber;
        StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false; MinimizeBox=false; Font=Theme.Ui(9f);
        const int W=560;
        // Any verdict other than "REPAIRED" or "PARTLY" falls to red text.
        Color vc=r.Verdict=="REPAIRED" ? Theme.Green : (r.Verdict=="PARTLY" ? Theme.Amber : Theme.RedText);
        int y=FaultLocatorDialog.Put(this,"Disk "+r.DiskNumber+": "+r.Model,Theme.Ui(9f),Theme.Muted,16,12,W)+6;
        y=FaultLocatorDialog.Put(this,r.Verdict,Theme.UiBold(16f),vc,16,y,W);
        y=FaultLocatorDialog.Put(this,r.Headline,Theme.Ui(10f),Theme.Fg,16,y,W)+10;

        // Height grows with the row count: 7 rows give 7*28+34 = 230 pixels.
        DarkList lv=new DarkList(); lv.SetBounds(16,y,W,Rows.Length*28+34);
        lv.Columns.Add("",150); lv.Columns.Add("Before ("+r.Before.ScanKind+")",200); lv.Columns.Add("After ("+r.After.ScanKind+")",200);
        string[] b=Cells(r.Before), a=Cells(r.After);
        for (int i=0;i<Rows.Length;i++) lv.Items.Add(new ListViewItem(new[]{Rows[i],b[i],a[i]}));
        Controls.Add(lv); lv.FitLast();
        y+=lv.Height+12;

        y=FaultLocatorDialog.Put(this,"WHAT TO DO",Theme.UiBold(8f),Theme.Muted,16,y,W);
        y=FaultLocatorDialog.Put(this,r.Advice,Theme.Ui(9.5f),Theme.Fg,16,y,W)+8;
        UiButton close=new UiButton(BtnKind.Secondary); close.Text="Close"; close.SetBounds(W-104,y+6,120,34);
        close.Click+=delegate { Close(); }; Controls.Add(close);
        // Escape closes the dialog through the same button.
        CancelButton=close;
        // 16-pixel margins on both sides give 560+32 = 592 wide.
        ClientSize=new Size(W+32,y+56);
        Theme.Apply(this);
    }

    // One column of the table, in the order of Rows; "-" where the value is unknown or the scan
    // did not run.
    static string[] Cells(RepairSnap s) {
        // Scan rows show figures only for a scan that ran on a readable disk, and the median needs
        // at least one block.
        bool scan=s.ScanKind!="not run" && !s.Unreadable;
        return new[]{
            scan ? s.Errors.ToString() : (s.Unreadable ? "unreadable" : "-"),
            scan ? s.Slow.ToString() : "-",
            scan && s.Blocks>0 ? s.Median.ToString("N0")+" MB/s" : "-",
            s.Percent>=0 ? s.Percent+"%" : "-",
            s.Spare>=0 ? s.Spare+"% (minimum "+s.SpareThres+"%)" : "-",
            s.HasSmart ? s.MediaErrors.ToString() : "-",
            s.ReadOnly ? "Yes" : "No"};
    }
}
}

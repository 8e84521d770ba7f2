using System;
using System.Drawing;
using System.Windows.Forms;

namespace NvmeDoctor {
/// <summary>
/// Shows a Fault Locator result: the five stages with their ratings and evidence, then the
/// headline, what to do and the measured throughput.
/// </summary>
internal class FaultLocatorDialog : Form {
    public FaultLocatorDialog(LocateResult r) {
        Text="Fault Locator - Disk "+r.DiskNumber;
        StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false; MinimizeBox=false; Font=Theme.Ui(9f);
        const int W=600;
        int worst=-1;
        foreach (int l in r.Level) worst=Math.Max(worst,l);
        int y=Put(this,"Disk "+r.DiskNumber+": "+r.Model,Theme.Ui(9f),Theme.Muted,16,12,W)+8;
        y=Put(this,"MOST LIKELY FAULT AREA",Theme.UiBold(8f),Theme.Muted,16,y,W);
        y=Put(this,r.Headline,Theme.UiBold(13f),LevelColor(worst),16,y,W)+10;
        for (int i=0;i<5;i++) {
            Put(this,(i+1)+". "+r.Stage[i],Theme.UiBold(9.5f),Theme.Fg,16,y,W-130);
            y=Put(this,LocateResult.LevelText(r.Level[i]),Theme.UiBold(9.5f),LevelColor(r.Level[i]),W-94,y,110);
            if (r.Evidence[i].Count>0) y=Put(this,"- "+string.Join("\r\n- ",r.Evidence[i].ToArray()),Theme.Ui(9f),Theme.Muted,34,y,W-18);
            y+=6;
        }
        y=Put(this,"WHAT TO DO",Theme.UiBold(8f),Theme.Muted,16,y+6,W);
        y=Put(this,r.Advice,Theme.Ui(9.5f),Theme.Fg,16,y,W)+8;
        y=Put(this,"THROUGHPUT",Theme.UiBold(8f),Theme.Muted,16,y,W);
        y=Put(this,r.Throughput,Theme.Ui(9.5f),Theme.Fg,16,y,W)+8;
        if (r.NeedsCardLab) y=Put(this,"Software cannot narrow this further: test the card in EvvoLix Card Lab (direct PCIe access).",Theme.Ui(9f),Theme.Blue,16,y,W)+8;
        UiButton close=new UiButton(BtnKind.Secondary); close.Text="Close"; close.SetBounds(W-104,y+6,120,34);
        close.Click+=delegate { Close(); }; Controls.Add(close);
        CancelButton=close;
        ClientSize=new Size(W+32,y+56);
        Theme.Apply(this);
    }

    internal static Color LevelColor(int l) { return l==2 ? Theme.RedText : (l==1 ? Theme.Amber : (l==0 ? Theme.Green : Theme.Muted)); }

    /// <summary>
    /// Adds a wrapping label at y and returns the y below it. The height is measured, because
    /// evidence and advice run to any length. RepairDialog lays out its text the same way.
    /// </summary>
    internal static int Put(Control parent,string t,Font f,Color c,int x,int y,int w) {
        Label l=new Label(); l.Text=t; l.Font=f; l.ForeColor=c; l.UseMnemonic=false;
        int h=TextRenderer.MeasureText(t,f,new Size(w,0),TextFormatFlags.WordBreak).Height+2;
        l.SetBounds(x,y,w,h); parent.Controls.Add(l);
        return y+h;
    }
}
}

/*
 * Rates a card across five stages, from its port to its flash, using the evidence one run
 * gathered, and formats the verdict as a text report. Analyze hands the input to Rules. Rules sets
 * each stage the run reached to OK, then raises stages through Add, which keeps the highest level
 * per stage and records a reason. Analyze then finds the worst level across all stages and joins
 * the names and advice of every stage at that level. LocateResult holds the parallel stage arrays
 * that Rules fills and ToReport prints in stage order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NvmeDoctor {

/// <summary>
/// Figures from one surface scan. When Unreadable is set, the card was listed but gave no data:
/// Analyze reports no throughput and Rules skips every scan-based check.
/// </summary>
internal class ScanMetrics {
    public bool Unreadable;
    public double Median, Min, MaxBlockSec;
    public int Slow, Errors, Blocks;
    public string Result="", Error="";
    public List<double> ErrGb=new List<double>();
}
/// <summary>
/// Everything one run found. The six counts are event counts over 24 hours, which Rules maps onto
/// stages. A null Health or Scan is treated as an empty one.
/// </summary>
internal class LocateInput {
    public DiskItem Disk;
    public HealthResult Health;
    public int IdentityWarn;
    public ScanMetrics Scan;
    public int Vanished, Reset, CtrlErr, Paging, Retried, BadBlock;
}

// Levels: -1 not tested, 0 OK, 1 SUSPECT, 2 FAULT
internal class LocateResult {
    public string[] Stage={"Port, cable, enclosure","Power","Controller and firmware","Mapping table (FTL)","Flash memory"};
    /// <summary>
    /// Every stage starts at -1. Add only ever raises a value, so each entry ends as the highest
    /// level any finding gave that stage.
    /// </summary>
    public int[] Level={-1,-1,-1,-1,-1};
    public List<string>[] Evidence={new List<string>(),new List<string>(),new List<string>(),new List<string>(),new List<string>()};
    public string Headline="", Advice="", Throughput="";
    public int DiskNumber;
    public string Model="";
    public bool NeedsCardLab;

    public static string LevelText(int l) { return l==2 ? "FAULT" : (l==1 ? "SUSPECT" : (l==0 ? "OK" : "NOT TESTED")); }

    public string ToReport() {
        StringBuilder b=new StringBuilder();
        b.AppendLine("NVMe Doctor - Fault Locator");
        b.AppendLine("Disk "+DiskNumber+": "+Model+"    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        b.AppendLine(new string('-',60));
        for (int i=0;i<5;i++) {
            b.AppendLine((i+1)+". "+Stage[i]+": "+LevelText(Level[i]));
            foreach (string e in Evidence[i]) b.AppendLine("     - "+e);
        }
        b.AppendLine(new string('-',60));
        b.AppendLine("MOST LIKELY FAULT AREA: "+Headline);
        b.AppendLine("WHAT TO DO: "+Advice);
        if (NeedsCardLab) b.AppendLine("Recommended: test this card in EvvoLix Card Lab (direct PCIe access).");
        b.AppendLine("Note: software can narrow a fault to an area, not to a single component.");
        b.AppendLine("NVMe Doctor - Developed by EvvoLix");
        return b.ToString();
    }
}

/// <summary>
/// Turns the evidence of one Fault Locator run into a rating per stage, a headline and advice.
/// </summary>
internal static class Locator {
    /// <summary>
    /// Indexed by stage in the same order as LocateResult.Stage, so Analyze takes the advice at the
    /// stage's index.
    /// </summary>
    static readonly string[] Advice={
        "Reseat the card and try another port, cable and enclosure, then run the Fault Locator again.",
        "Use a port or hub with its own power and a short cable; if the card still drops out, test it without the enclosure.",
        "Do not trust this card: copy off what you need and replace it. A fake or locked controller cannot be repaired.",
        "Back up, then run TRIM or Repair Attempt so the card rebuilds its mapping table; replace it if the problem returns.",
        "Copy off your data now. Repair Attempt may move a few bad blocks to spare flash; worn flash means replacing the card."};

    public static LocateResult Analyze(LocateInput i) {
        var r=new LocateResult();
        r.DiskNumber=i.Disk.Number; r.Model=i.Disk.Model??"";
        Rules(i,r);
        ScanMetrics s=i.Scan;
        // A missing scan and an unreadable card both give the not-measured text rather than zero
        // figures.
        r.Throughput=s!=null && !s.Unreadable
            ? string.Format("Median {0:N0} MB/s, minimum {1:N0} MB/s, slowest block {2:0.00} s",s.Median,s.Min,s.MaxBlockSec)
            : "Not measured: the card could not be read.";
        int worst=-1; var top=new List<string>(); var todo=new List<string>();
        for (int k=0;k<5;k++) worst=Math.Max(worst,r.Level[k]);
        // Example: levels {0,1,2,-1,2} give worst 2 and pick stages 2 and 4. The headline reads
        // "Controller and firmware / Flash memory" and both advice lines are joined.
        for (int k=0;k<5;k++) if (worst>0 && r.Level[k]==worst) { top.Add(r.Stage[k]); todo.Add(Advice[k]); }
        // This covers both the all-OK case and the nothing-tested case, so a card that no check
        // reached also reports no fault.
        if (worst<=0) {
            r.Headline="No fault found";
            r.Advice="Nothing to do. Run the Fault Locator again if the card misbehaves.";
            return r;
        }
        r.Headline=string.Join(" / ",top.ToArray())+(worst==1 ? " (suspect)" : "");
        r.Advice=string.Join(" ",todo.ToArray());
        // Software cannot tell apart stages that share the top rating, nor the enclosure from the
        // card's own port and power; testing the card directly can.
        r.NeedsCardLab=top.Count>1 || r.Level[0]==worst || r.Level[1]==worst;
        return r;
    }

    // Stages that this run reached start as OK; each finding raises its stage. Event counts of
    // three or more in a day are a pattern (FAULT), fewer may be chance (SUSPECT).
    static void Rules(LocateInput i,LocateResult r) {
        DiskItem d=i.Disk; HealthResult h=i.Health??new HealthResult(); ScanMetrics s=i.Scan??new ScanMetrics();
        bool read=i.Scan!=null && !s.Unreadable;
        string gone="The card vanished from Windows "+i.Vanished+" time(s) in 24 h (event 157)";
        string reset=i.Reset+" reset(s) of the card in 24 h (event 129)";
        // Without a readable scan, stages stay NOT TESTED unless a finding raises them. SMART data
        // marks only the controller stage as tested.
        if (read) for (int k=0;k<5;k++) r.Level[k]=0;
        if (h.HasSmart) r.Level[2]=0;
        // 0 Port, cable, enclosure
        Add(r,s.Unreadable,0,2,"The card is listed but no data can be read from it");
        Add(r,d.Bus=="USB" && !h.HasSmart,0,1,"The USB enclosure blocks SMART, so the card's own health cannot be read");
        // Resets weigh on the port by count (two give SUSPECT, three give FAULT) but only ever as
        // SUSPECT on power. Vanishing is weighed the other way round.
        Add(r,i.Reset>0,0,Ev(i.Reset),reset);
        Add(r,i.Vanished>0,0,1,gone);
        // 1 Power
        Add(r,i.Vanished>0,1,Ev(i.Vanished),gone);
        Add(r,i.Reset>0,1,1,reset);
        // 2 Controller and firmware
        Add(r,i.IdentityWarn>=2,2,2,"False identity or size: the card is fake or relabelled");
        Add(r,i.IdentityWarn==1,2,1,"The identity does not match the vendor: check authenticity");
        Add(r,i.CtrlErr>0,2,Ev(i.CtrlErr),i.CtrlErr+" controller error(s) in 24 h (event 11)");
        Add(r,d.IsReadOnly || (h.CritWarn&8)!=0,2,2,"The card locked itself read-only (end of life or failing controller)");
        // 3 Mapping table (FTL)
        Add(r,i.Paging>0,3,Ev(i.Paging),i.Paging+" paging error(s) in 24 h (event 51)");
        Add(r,i.Retried>0,3,Ev(i.Retried),i.Retried+" retried read(s) or write(s) in 24 h (event 153)");
        // Slow blocks point at the mapping table only when the scan found no read errors; read
        // errors are rated on the flash stage instead.
        Add(r,read && s.Errors==0 && s.Slow>0,3,1,s.Slow+" slow block(s) without read errors: data is slow to find");
        // 4 Flash memory
        Add(r,i.BadBlock>0,4,2,i.BadBlock+" bad-block event(s) in 24 h (event 7)");
        Add(r,read && s.Errors>0,4,2,s.Errors+" read error(s) in the surface scan");
        Add(r,h.MediaErrors>0,4,2,"SMART media errors: "+h.MediaErrors);
        // SpareThres>0 keeps an unset threshold of zero from matching. Mask 1 of CritWarn raises
        // this stage even when HasSmart is false.
        Add(r,(h.HasSmart && h.SpareThres>0 && h.Spare<=h.SpareThres) || (h.CritWarn&1)!=0,4,2,"Spare flash is at or below its threshold ("+h.Spare+"%, minimum "+h.SpareThres+"%)");
        Add(r,(h.CritWarn&4)!=0,4,2,"SMART critical warning: reliability degraded");
        // Example: Used 75 gives SUSPECT, and Used 95 gives FAULT with the end-of-life tag.
        // Anything under 70 adds nothing.
        Add(r,h.Used>=70,4,h.Used>=90 ? 2 : 1,"Wear "+h.Used+"%"+(h.Used>=90 ? " - end of life" : ""));
        // SATA and USB health has no NVMe figures, only notes; they count at the level the
        // health check gave them.
        foreach (string n in h.Notes) {
            // Matching is a case-insensitive substring test. One note can match both word lists
            // and then counts on both stages.
            Add(r,Has(n,"Reallocated","Pending","ncorrect","Read errors","Write errors","life left"),4,h.Level>=2 ? 2 : 1,n);
            Add(r,Has(n,"CRC"),0,1,n);
        }
    }

    static void Add(LocateResult r,bool when,int stage,int level,string why) {
        if (!when) return;
        // Levels are raised and never lowered: a later SUSPECT cannot undo an earlier FAULT, yet
        // its reason is still listed.
        r.Level[stage]=Math.Max(r.Level[stage],level);
        r.Evidence[stage].Add(why);
    }
    static int Ev(int n) { return n>=3 ? 2 : 1; }
    static bool Has(string n,params string[] words) {
        foreach (string w in words) if (n.IndexOf(w,StringComparison.OrdinalIgnoreCase)>=0) return true;
        return false;
    }
}
}

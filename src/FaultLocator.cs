using System;
using System.Collections.Generic;
using System.Text;

namespace NvmeDoctor {

/// <summary>
/// Results of one surface scan: timings in seconds, counts of slow and failed blocks, and the
/// positions of errors in GB.
/// </summary>
internal class ScanMetrics {
    public bool Unreadable;
    public double Median, Min, MaxBlockSec;
    public int Slow, Errors, Blocks;
    public string Result="", Error="";
    public List<double> ErrGb=new List<double>();
}
internal class LocateInput {
    public DiskItem Disk;
    public HealthResult Health;
    public int IdentityWarn;
    public ScanMetrics Scan;
    /// <summary>
    /// Counts of event kinds seen for the disk, used as evidence for the stages.
    /// </summary>
    public int Vanished, Reset, CtrlErr, Paging, Retried, BadBlock;
}

// Levels: -1 not tested, 0 OK, 1 SUSPECT, 2 FAULT
internal class LocateResult {
    /// <summary>
    /// The five stages in fixed order; Stage, Level and Evidence share the same index from 0 to 4.
    /// </summary>
    public string[] Stage={"Port, cable, enclosure","Power","Controller and firmware","Mapping table (FTL)","Flash memory"};
    /// <summary>
    /// All stages start as not tested (-1) until evidence sets them.
    /// </summary>
    public int[] Level={-1,-1,-1,-1,-1};
    public List<string>[] Evidence={new List<string>(),new List<string>(),new List<string>(),new List<string>(),new List<string>()};
    public string Headline="", Advice="", Throughput="";
    public int DiskNumber;
    public string Model="";
    public bool NeedsCardLab;

    /// <summary>
    /// Any value other than 0, 1 or 2 prints as NOT TESTED.
    /// </summary>
    public static string LevelText(int l) { return l==2 ? "FAULT" : (l==1 ? "SUSPECT" : (l==0 ? "OK" : "NOT TESTED")); }

    public string ToReport() {
        StringBuilder b=new StringBuilder();
        b.AppendLine("NVMe Doctor - Fault Locator");
        b.AppendLine("Disk "+DiskNumber+": "+Model+"    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        b.AppendLine(new string('-',60));
        // Loops over exactly five stages, so the three arrays must each keep at least five
        // entries.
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
}

using System;
using System.Collections.Generic;

namespace NvmeDoctor {

/// <summary>
/// Health and scan figures of the card at one point of a repair attempt. Spare and Percent are
/// -1 when unknown; ScanKind is "quick sample", "full scan" or "not run".
/// </summary>
internal class RepairSnap {
    public bool HasSmart, ReadOnly, Unreadable;
    public int Spare=-1, SpareThres, Used, Percent=-1, CritWarn, Errors, Slow, Blocks;
    public long MediaErrors, DiskBytes;
    public double Median;
    public string ScanKind="not run";
    public List<double> ErrGb;
}

internal class RepairResult {
    public string Verdict="", Headline="", Advice="";
    public RepairSnap Before, After;
    public int DiskNumber;
    public string Model="";
}

internal static class RepairJudge {
    const string Replace="Replace the card: it cannot be trusted with data.";

    public static RepairResult Judge(RepairSnap before,RepairSnap after,bool formatted,int disk,string model) {
        var r=new RepairResult();
        r.Before=before; r.After=after; r.DiskNumber=disk; r.Model=model??"";
        // A drop in spare flash means the controller swapped bad blocks for spare ones.
        string remap=before.Spare>=0 && after.Spare>=0 && after.Spare<before.Spare
            ? " Spare flash fell from "+before.Spare+"% to "+after.Spare+"%: the card moved bad blocks to spare flash." : "";
        string left=after.Errors+" read error(s) and "+after.Slow+" slow block(s)";
        if (!formatted) return Set(r,"NOT REPAIRED","The card could not be rewritten (locked, in use or removed), so nothing was repaired.",Replace);
        if (after.ReadOnly) return Set(r,"NOT REPAIRED","The card is read-only after the rewrite: it locked itself.",Replace);
        if (after.Unreadable) return Set(r,"NOT REPAIRED","The card cannot be read after the rewrite.",Replace);
        if (after.CritWarn!=0) return Set(r,"NOT REPAIRED","SMART reports a critical warning (0x"+after.CritWarn.ToString("X2")+") after the rewrite.",Replace);
        if (after.MediaErrors>before.MediaErrors) return Set(r,"NOT REPAIRED","SMART media errors grew from "+before.MediaErrors+" to "+after.MediaErrors+" during the repair.",Replace);
        bool cleanBefore=!before.Unreadable && before.Errors==0 && before.Slow==0, cleanAfter=after.Errors==0 && after.Slow==0;
        if (cleanBefore && cleanAfter) return Set(r,"REPAIRED","Nothing needed repairing: the card reads clean."+remap,"The card can be used. Re-test it in a few days.");
        if (cleanAfter) return Set(r,"REPAIRED","The problems found before are gone: the full read is clean."+remap,"The card can be used again. Re-test it in a few days; if errors return, replace it.");
        if (Bad(after)<Bad(before)) return Set(r,"PARTLY","Fewer problems than before, but the full read still finds "+left+"."+remap,"Use the card only for data you can lose, or run Repair Attempt again; replace it if errors remain.");
        return Set(r,"NOT REPAIRED","The full read still finds "+left+", no fewer than before.",Replace);
    }

    // Share of what the scan read that was bad. Errors count per 1 MiB read and slow blocks per
    // window (32 MiB quick, 256 MiB full), so a 3% quick sample compares fairly with a full read.
    static double Bad(RepairSnap s) {
        if (s.Unreadable) return 1;
        double n=Math.Max(1,s.Blocks);
        return s.Errors/(n*(s.ScanKind=="full scan" ? 256 : 32))+s.Slow/n;
    }

    static RepairResult Set(RepairResult r,string verdict,string headline,string advice) {
        r.Verdict=verdict; r.Headline=headline; r.Advice=advice;
        return r;
    }
}
}

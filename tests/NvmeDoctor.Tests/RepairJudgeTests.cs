/*
 * Checks how RepairJudge.Judge turns a before-and-after pair of snapshots into a verdict and
 * headline. A clean full scan after a rewrite gives REPAIRED, while errors after a clean baseline
 * give NOT REPAIRED. So do more errors than before, no rewrite, a read-only or unreadable drive, a
 * critical warning or media errors. Snap and Verdict fix every other field, so each case changes
 * only the scan kind, the error counts or the one flag under test.
 */
using Xunit;

namespace NvmeDoctor.Tests {
public class RepairJudgeTests {
    // A snapshot as Snap fills it; quick samples read about 3% of what a full scan reads.
    static RepairSnap Snap(string kind,int errors,int slow,int spare=100) {
        return new RepairSnap { HasSmart=true, Spare=spare, SpareThres=10, Percent=90, ScanKind=kind,
            Errors=errors, Slow=slow, Blocks=kind=="full scan" ? 1864 : 466, Median=1800 };
    }
    /// <summary>
    /// Passes formatted as the rewrite flag, with the same 3 and drive name every time, and keeps
    /// only the verdict text.
    /// </summary>
    static string Verdict(RepairSnap b,RepairSnap a,bool formatted=true) { return RepairJudge.Judge(b,a,formatted,3,"Test SSD").Verdict; }

    [Fact]
    public void CleanAfterRewriteIsRepaired() {
        // Spare falls from 100 to 97 across the rewrite, so the headline must report that drop
        // even though the verdict is still REPAIRED.
        RepairResult r=RepairJudge.Judge(Snap("quick sample",5,0,100),Snap("full scan",0,0,97),true,3,"Test SSD");
        Assert.Equal("REPAIRED",r.Verdict);
        Assert.True(r.Headline.Contains("Spare flash fell from 100% to 97%"),r.Headline);
        Assert.Equal("REPAIRED",Verdict(Snap("quick sample",0,2),Snap("full scan",0,0)));
        // A clean baseline and a clean result still count as REPAIRED, and the headline says there
        // was nothing to repair.
        r=RepairJudge.Judge(Snap("quick sample",0,0),Snap("full scan",0,0),true,3,"Test SSD");
        Assert.Equal("REPAIRED",r.Verdict);
        Assert.True(r.Headline.Contains("Nothing needed repairing"),r.Headline);
    }

    [Fact]
    public void FewerErrorsIsPartlyAndMoreIsNotRepaired() {
        // 20 errors in the full read are far fewer than the 20 x 32 a full read of the
        // baseline's rate would find.
        Assert.Equal("PARTLY",Verdict(Snap("quick sample",20,0),Snap("full scan",20,0)));
        Assert.Equal("NOT REPAIRED",Verdict(Snap("quick sample",2,0),Snap("full scan",200,0)));
        // A single error after a clean baseline is enough for NOT REPAIRED.
        Assert.Equal("NOT REPAIRED",Verdict(Snap("quick sample",0,0),Snap("full scan",1,0)));
    }

    [Fact]
    public void NotRewrittenLockedOrWarningIsNotRepaired() {
        // With formatted false and a scan kind of not run, the drive was never rewritten, so its
        // zero errors afterwards do not count.
        Assert.Equal("NOT REPAIRED",Verdict(Snap("quick sample",5,0),Snap("not run",0,0),false));
        // Each case keeps a clean full scan and changes one field, so the verdict comes from that
        // field alone.
        var ro=Snap("full scan",0,0); ro.ReadOnly=true;
        Assert.Equal("NOT REPAIRED",Verdict(Snap("quick sample",5,0),ro));
        var gone=Snap("full scan",0,0); gone.Unreadable=true;
        Assert.Equal("NOT REPAIRED",Verdict(Snap("quick sample",5,0),gone));
        var warn=Snap("full scan",0,0); warn.CritWarn=4;
        Assert.Equal("NOT REPAIRED",Verdict(Snap("quick sample",5,0),warn));
        var media=Snap("full scan",0,0); media.MediaErrors=9;
        Assert.Equal("NOT REPAIRED",Verdict(Snap("quick sample",5,0),media));
    }
}
}

/*
 * Exercises Locator.Analyze, which turns gathered evidence into a LocateResult: one level per
 * stage, a headline, evidence lines and a throughput text. Each fact starts from the healthy Input
 * and changes one piece of evidence. From the asserts, stage 0 is the port, 1 power, 2 controller
 * and 4 flash; -1 marks a stage not assessed. The headline names the stages at the highest level
 * found.
 */
using Xunit;

namespace NvmeDoctor.Tests {
public class LocatorTests {
    // Evidence as DoLocate gathers it: an NVMe card with SMART and a clean quick scan.
    static LocateInput Input() {
        // Built fresh on each call, so one fact's changes never reach another.
        var i=new LocateInput();
        i.Disk=new DiskItem { Number=3, Model="Test SSD", Bus="NVMe", Size=500000000000 };
        i.Health=new HealthResult { HasSmart=true, Percent=95, Used=5, Spare=100, SpareThres=10 };
        i.Scan=new ScanMetrics { Median=900, Min=700, MaxBlockSec=0.05, Blocks=466, Result="CLEAN" };
        return i;
    }

    [Fact]
    public void HealthyCardHasEveryStageOkAndNoFault() {
        LocateResult r=Locator.Analyze(Input());
        Assert.Equal(new[]{0,0,0,0,0},r.Level);
        Assert.Equal("No fault found",r.Headline);
        Assert.False(r.NeedsCardLab);
        // The scan's median of 900 appears in the throughput text.
        Assert.True(r.Throughput.Contains("900 MB/s"),r.Throughput);
        Assert.Equal(3,r.DiskNumber);
    }

    [Fact]
    public void ReadErrorsPointAtTheFlash() {
        // Four read errors put flash at level 2 and leave the port at 0.
        var i=Input(); i.Scan.Errors=4;
        LocateResult r=Locator.Analyze(i);
        Assert.Equal(2,r.Level[4]);
        Assert.True(r.Headline.Contains("Flash"),r.Headline);
        Assert.True(r.Evidence[4][0].Contains("4 read error"),r.Evidence[4][0]);
        Assert.Equal(0,r.Level[0]);
    }

    [Fact]
    public void VanishedAndResetPointAtPowerAndConnection() {
        // Three vanishes and a reset put power at 2 and the port at 1, and call for a card lab.
        // With one vanish both stages tie at 1 and the headline names both.
        var i=Input(); i.Vanished=3; i.Reset=1;
        LocateResult r=Locator.Analyze(i);
        Assert.Equal(2,r.Level[1]);
        Assert.Equal(1,r.Level[0]);
        Assert.Equal("Power",r.Headline);
        Assert.True(r.NeedsCardLab);
        i.Vanished=1;
        r=Locator.Analyze(i);
        Assert.Equal(1,r.Level[0]); Assert.Equal(1,r.Level[1]);
        Assert.True(r.Headline.Contains("Port"),r.Headline); Assert.True(r.Headline.Contains("Power"),r.Headline);
    }

    [Fact]
    public void FalseIdentityPointsAtTheController() {
        // For the values shown, the identity warning becomes the controller's level directly: 2
        // gives 2, 1 gives 1.
        var i=Input(); i.IdentityWarn=2;
        LocateResult r=Locator.Analyze(i);
        Assert.Equal(2,r.Level[2]);
        Assert.True(r.Headline.Contains("Controller"),r.Headline);
        i.IdentityWarn=1;
        Assert.Equal(1,Locator.Analyze(i).Level[2]);
    }

    [Fact]
    public void UnreadableCardPointsAtTheConnection() {
        // No SMART data, a USB bus and an unreadable scan leave power, stage 3 and flash
        // unassessed.
        var i=Input(); i.Health=new HealthResult(); i.Disk.Bus="USB";
        i.Scan=new ScanMetrics { Unreadable=true, Result="UNREADABLE" };
        LocateResult r=Locator.Analyze(i);
        Assert.Equal(2,r.Level[0]);
        Assert.Equal(new[]{-1,-1,-1},new[]{r.Level[1],r.Level[3],r.Level[4]});
        Assert.StartsWith("Port",r.Headline);
        Assert.True(r.Throughput.Contains("Not measured"),r.Throughput);
    }
}
}

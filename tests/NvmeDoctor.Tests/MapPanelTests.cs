/*
 * Checks that MapPanel fits every cell into a 440×210 panel. For 1 and 16 cells it paints the
 * control into a bitmap and looks for Theme.Red. The test takes that colour as the mark of the
 * final -1 cell.
 */
using System.Drawing;
using Xunit;

namespace NvmeDoctor.Tests
{
    [Collection("window")]
    public class MapPanelTests
    {
        /// <summary>Every cell of a small card fits in the panel, including the last row.</summary>
        [Fact]
        public void EveryCellOfASmallCardIsDrawn()
        {
            using (var ui = new Ui())
                foreach (int n in new[] { 1, 16 })
                    Assert.True(ui.On(delegate
                    {
                        using (var map = new MapPanel { Size = new Size(440, 210) })
                        using (var bmp = new Bitmap(440, 210))
                        {
                            // Only the last cell is -1; the rest are 100.
                            for (int i = 0; i < n; i++) map.Cells.Add(i == n - 1 ? -1 : 100);
                            map.DrawToBitmap(bmp, new Rectangle(0, 0, 440, 210));
                            bool last = false;
                            // Every second pixel is sampled in each direction, so a red area
                            // narrower than 2 px could be missed.
                            for (int x = 0; x < 440; x += 2)
                                for (int y = 0; y < 210; y += 2)
                                    last |= bmp.GetPixel(x, y).ToArgb() == Theme.Red.ToArgb();
                            return last;
                        }
                    }), n + " cells");
        }
    }
}

/*
 * The rules the jobs rest on: Recipe.Validate's refusals, fit against crop, EXIF orientation,
 * mark placement, Export's names and ExportTrial's limit, failures, cancellation and progress.
 */
using System.Drawing;
using Xunit;
using static Renretor.PhotoStudio.Tests.Helpers;

namespace Renretor.PhotoStudio.Tests;

public class ImagingTests
{
    [Fact]
    public void ValidateRefusesEachRuleAndPassesDefaults()
    {
        // The defaults pass, and an empty prefix is accepted too.
        var ok = new Recipe(); ok.Validate(); (ok with { Prefix = "" }).Validate();
        // Each bad recipe changes one field from the defaults: sizes, quality, opacity and mark
        // size out of range, an unknown format or position, a prefix that is too long, holds a
        // slash or ends in a dot or space, and an overlong watermark.
        Recipe[] bad = [ok with { Width = 63 }, ok with { Height = 4097 }, ok with { Quality = 0 }, ok with { Opacity = 101 }, ok with { MarkSize = 4 }, ok with { Format = "GIF" }, ok with { Position = "top" },
            ok with { Prefix = new string('a', 61) }, ok with { Prefix = "a/b" }, ok with { Prefix = "shop." }, ok with { Prefix = "shop " }, ok with { Watermark = new string('w', 121) }];
        foreach (var recipe in bad) Assert.Throws<ArgumentException>(recipe.Validate);
    }

    [Fact]
    public void FitLeavesWhiteBarsWhereCropFills()
    {
        string photo = Photo(Folder(), "wide.jpg", 400, 300);
        using var fit = Imaging.Render(photo, new Recipe { Width = 100, Height = 100 }); using var crop = Imaging.Render(photo, new Recipe { Width = 100, Height = 100, Crop = true });
        // Fitting 400x300 into 100x100 scales by 0.25 to 100x75, so row 5 lies in the top bar and
        // row 20 inside the photo.
        Assert.Equal(Color.White.ToArgb(), fit.GetPixel(50, 5).ToArgb()); Assert.NotEqual(Color.White.ToArgb(), fit.GetPixel(50, 20).ToArgb());
        // With crop the photo covers both the top row and the left edge.
        Assert.NotEqual(Color.White.ToArgb(), crop.GetPixel(50, 5).ToArgb()); Assert.NotEqual(Color.White.ToArgb(), crop.GetPixel(1, 50).ToArgb());
    }

    [Fact]
    public void LoadTurnsByExifOrientation()
    {
        string dir = Folder();
        // EXIF orientation 6 needs a quarter turn to display upright, so a 40x20 image loads as
        // 20x40; orientation 1 leaves it as stored.
        using (var turned = Imaging.Load(Tiff(dir, 40, 20, 6))) Assert.Equal(new Size(20, 40), turned.Size);
        using (var upright = Imaging.Load(Tiff(dir, 40, 20, 1))) Assert.Equal(new Size(40, 20), upright.Size);
    }

    [Fact]
    public void MarksAreDrawnWherePositionPutsThem()
    {
        // Dark counts pixels whose HSL brightness is under 0.6; white is 1.0 and pure red is (1 +
        // 0) / 2 = 0.5, so only logo pixels count.
        string dir = Folder(), photo = Photo(dir, "white.jpg", 200, 200, Color.White), logo = Photo(dir, "logo.png", 50, 25, Color.Red);
        var recipe = new Recipe { Width = 200, Height = 200, Opacity = 100, Logo = logo, Position = "ซ้ายบน" };
        // With this position the red logo lands in the top-left quarter: more than 500 dark pixels
        // there and none in the bottom-right quarter.
        using (var left = Imaging.Render(photo, recipe)) { Assert.True(Dark(left, new(0, 0, 100, 100)) > 500); Assert.Equal(0, Dark(left, new(100, 100, 100, 100))); }
        // An empty logo makes the text watermark the mark; at the other position it must appear in
        // the bottom strip on the right and nowhere in the top-left quarter.
        using var text = Imaging.Render(photo, recipe with { Logo = "", Watermark = "MARK", Position = "ขวาล่าง" });
        Assert.True(Dark(text, new(100, 150, 100, 50)) > 20); Assert.Equal(0, Dark(text, new(0, 0, 100, 100)));
    }

    [Fact]
    public void ExportNamesAndLeavesNoTemporaryFile()
    {
        string dir = Folder(), photo = Photo(dir, "shoe.jpg"), output = Path.Combine(dir, "out");
        var recipe = new Recipe { Width = 64, Height = 64, Prefix = "shop" };
        // Index 3 is written as three digits; a second export with the same index finds
        // shop-003.jpg taken and adds "-1".
        Assert.Equal("shop-003.jpg", Path.GetFileName(Imaging.Export(photo, output, recipe, 3)));
        Assert.Equal("shop-003-1.jpg", Path.GetFileName(Imaging.Export(photo, output, recipe, 3)));
        // With an empty prefix the source's own name, shoe, is used, and PNG changes the
        // extension.
        Assert.Equal("shoe-003.png", Path.GetFileName(Imaging.Export(photo, output, recipe with { Prefix = "", Format = "PNG" }, 3)));
        // Three exports leave exactly three files, so no temporary file remains.
        Assert.Equal(3, Directory.GetFiles(output).Length);
    }

    [Fact]
    public void ExportTrialLimitsListsFailuresAndReports()
    {
        string dir = Folder(), photo = Photo(dir, "a.jpg"), broken = Path.Combine(dir, "broken.jpg"); File.WriteAllText(broken, "not an image");
        var reports = new List<int>(); var recipe = new Recipe { Width = 64, Height = 64, Prefix = "p" };
        // Fourteen paths are given; the broken file uses one of the ten trial slots, so nine
        // succeed, and progress is reported for all ten attempts, the failed one included.
        var result = Imaging.ExportTrial([photo, broken, .. Enumerable.Repeat(photo, 12)], Path.Combine(dir, "out"), recipe, CancellationToken.None, new SyncProgress<(int Done, string File)>(p => reports.Add(p.Done)));
        Assert.Equal((9, false), (result.Completed, result.Stopped)); Assert.StartsWith("broken.jpg: ", Assert.Single(result.Errors));
        Assert.Equal(Enumerable.Range(1, Imaging.TrialLimit), reports); Assert.Equal(9, Directory.GetFiles(Path.Combine(dir, "out")).Length);
        // An invalid recipe throws before the output folder is created.
        Assert.Throws<ArgumentException>(() => Imaging.ExportTrial([photo], Path.Combine(dir, "bad"), recipe with { Width = 1 }, CancellationToken.None)); Assert.False(Directory.Exists(Path.Combine(dir, "bad")));
    }

    [Fact]
    public void ExportTrialStopsBetweenFilesWhenCancelled()
    {
        string dir = Folder(), photo = Photo(dir, "a.jpg"); using var stop = new CancellationTokenSource();
        // SyncProgress reports inline, so cancelling after the second file takes effect before the
        // third starts: two completed and Stopped set.
        var result = Imaging.ExportTrial(Enumerable.Repeat(photo, 5), Path.Combine(dir, "out"), new Recipe { Width = 64, Height = 64 }, stop.Token, new SyncProgress<(int Done, string File)>(p => { if (p.Done == 2) stop.Cancel(); }));
        Assert.Equal((2, true), (result.Completed, result.Stopped));
    }
}

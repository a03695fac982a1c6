/*
 * Checks without the window that imaging and export work on this machine: makes sample photos and
 * a transparent PNG logo in the given folder, runs them through Recipe.Validate, Imaging.Render
 * and Imaging.ExportTrial into a new subfolder, prints PASS or FAIL for each check and a closing
 * count, and sets the exit code to 0 only when every check passed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Renretor.PhotoStudio;

internal static class SelfTest
{
    /// <summary>
    /// Every check goes through the local Check, which prints one line and bumps a counter; an
    /// exception anywhere in the sequence is caught once and recorded as a single failed
    /// "self-test" check, so later checks are skipped but the closing count and exit code are still
    /// written.
    /// </summary>
    public static void Run(string folder)
    {
        int passed = 0, failed = 0;
        // Check closes over passed and failed; seen is what was actually observed and is printed
        // on a pass as well as a failure.
        void Check(string name, bool ok, string seen) { Console.WriteLine($"{(ok ? "PASS" : "FAIL")} {name}: {seen}"); if (ok) passed++; else failed++; }
        try
        {
            // When folder is an existing file, CreateDirectory throws, the outer catch records one
            // failure and the exit code becomes 1.
            Directory.CreateDirectory(folder);
            string landscape = Sample(folder, "landscape.jpg", 400, 300), portrait = Sample(folder, "portrait.jpg", 300, 400), logo = Path.Combine(folder, "logo.png");
            // The logo is 32-bit ARGB cleared to transparent, so only the ellipse is opaque, and
            // PNG keeps that alpha.
            using (var bmp = new Bitmap(100, 50, PixelFormat.Format32bppArgb)) { using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.Transparent); g.FillEllipse(Brushes.OrangeRed, 0, 0, 100, 50); } bmp.Save(logo, ImageFormat.Png); }
            // The timestamp plus six hex digits of a new GUID give each run its own output folder,
            // so counts on disk are not mixed with an earlier run's files.
            string output = Path.Combine(folder, $"export-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}");
            // Reaching the Check after ExportTrial means a width of 10 was not refused; on the
            // refusal path the check also requires that the output folder was not created.
            try { Imaging.ExportTrial([landscape], output, new Recipe { Width = 10 }, CancellationToken.None); Check("recipe out of range refused", false, "a width of 10 was accepted"); }
            catch (ArgumentException ex) { Check("recipe out of range refused", !Directory.Exists(output), ex.Message + (Directory.Exists(output) ? " but the folder was written" : ", nothing written")); }
            // Top renders the 400x300 landscape into 200x200 and reads pixel (100, 5); fitting
            // scales by 0.5 to 200x150, leaving 50 spare rows as bars, so row 5 is expected white,
            // while crop covers the whole canvas.
            Color Top(bool crop) { using var bmp = Imaging.Render(landscape, new Recipe { Width = 200, Height = 200, Crop = crop }); return bmp.GetPixel(100, 5); }
            Color fit = Top(false), crop = Top(true);
            Check("fit leaves white bars", fit.ToArgb() == Color.White.ToArgb(), $"400x300 into 200x200, top pixel {fit}");
            Check("crop fills the canvas", crop.ToArgb() != Color.White.ToArgb(), $"400x300 into 200x200, top pixel {crop}");
            var recipe = new Recipe { Width = 320, Height = 240, Prefix = "check", Watermark = "Photo Studio", Logo = logo };
            // TrialLimit + 2 paths alternate landscape and portrait; ExportTrial must stop after
            // TrialLimit files, with the two left over counted neither as exports nor as errors.
            string[] paths = Enumerable.Range(0, Imaging.TrialLimit + 2).Select(i => i % 2 == 0 ? landscape : portrait).ToArray();
            // The file count is taken from disk, independently of result.Completed.
            var result = Imaging.ExportTrial(paths, output, recipe, CancellationToken.None); int count = Directory.GetFiles(output).Length;
            Check("trial limit", result.Completed == Imaging.TrialLimit && count == Imaging.TrialLimit && result.Errors.Count == 0, $"{paths.Length} photos given, {result.Completed} exported, {count} files, {result.Errors.Count} errors");
            // The canvas is exactly the recipe's 320x240 even though the source is 400x300.
            Check("JPG size and format", Is(Path.Combine(output, "check-001.jpg"), 320, 240, ImageFormat.Jpeg, out string seen), seen);
            // Exporting again into the same folder numbers from 001, which already exists, so the
            // new file takes a "-1" suffix.
            Imaging.ExportTrial([landscape], output, recipe, CancellationToken.None);
            // check-010 exists only if the first run reached ten files; the ordinal sort lists the
            // first three names for the log.
            Check("numbered names", File.Exists(Path.Combine(output, "check-010.jpg")) && File.Exists(Path.Combine(output, "check-001-1.jpg")), string.Join(", ", Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).Take(3)) + " ...");
            // The with-copy keeps prefix, watermark and logo but switches to PNG at 240x320, so
            // check-001.png does not collide with the JPEGs.
            Imaging.ExportTrial([portrait], output, recipe with { Format = "PNG", Width = 240, Height = 320 }, CancellationToken.None);
            Check("PNG size and format", Is(Path.Combine(output, "check-001.png"), 240, 320, ImageFormat.Png, out seen), seen);
            Console.WriteLine("samples and exports in " + Path.GetFullPath(folder));
        }
        catch (Exception ex) { Check("self-test", false, $"{ex.GetType().Name}: {ex.Message}"); }
        Console.WriteLine($"self-test: {passed} passed, {failed} failed");
        Environment.ExitCode = failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// The gradient and ellipse leave no white area in the sample, which the crop check relies on.
    /// </summary>
    private static string Sample(string folder, string name, int width, int height)
    {
        string path = Path.Combine(folder, name);
        using var bmp = new Bitmap(width, height); using (var g = Graphics.FromImage(bmp)) { using var brush = new LinearGradientBrush(new Rectangle(0, 0, width, height), Color.SteelBlue, Color.DarkOrange, 45f); g.FillRectangle(brush, 0, 0, width, height); g.FillEllipse(Brushes.ForestGreen, width / 4, height / 4, width / 2, height / 2); }
        bmp.Save(path, ImageFormat.Jpeg); return path;
    }

    /// <summary>
    /// Reads the file back to compare size and encoding; seen reports a missing file or what was
    /// found, and disposing the image releases the file.
    /// </summary>
    private static bool Is(string path, int width, int height, ImageFormat format, out string seen)
    {
        if (!File.Exists(path)) { seen = Path.GetFileName(path) + " is missing"; return false; }
        using var img = Image.FromFile(path); seen = $"{Path.GetFileName(path)} {img.Width}x{img.Height} {(img.RawFormat.Equals(format) ? format.ToString() : "another format")}";
        return img.Width == width && img.Height == height && img.RawFormat.Equals(format);
    }
}

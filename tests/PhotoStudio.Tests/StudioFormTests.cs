/*
 * One test for each job of the window, through Program and StudioForm as a user meets them: the
 * buttons are clicked and modal dialogs answered from inside their own message loop.
 */
using System.Windows.Forms;
using Xunit;
using static Renretor.PhotoStudio.Tests.Helpers;

namespace Renretor.PhotoStudio.Tests;

public class StudioFormTests
{
    /// <summary>
    /// The array is cast to object so reflection passes it as AddPaths' single argument rather than
    /// spreading it.
    /// </summary>
    static StudioForm Open(params string[] photos) { var form = new StudioForm(); form.Show(); if (photos.Length > 0) Call(form, "AddPaths", (object)photos); return form; }
    static List<string> Paths(StudioForm form) => Field<List<string>>(form, "paths");
    static string Status(StudioForm form) => Field<Label>(form, "status").Text;
    /// <summary>
    /// Invokes the assembly's entry point with args, starting Program just as a process launch
    /// would.
    /// </summary>
    static void Main(params string[] args) => typeof(StudioForm).Assembly.EntryPoint!.Invoke(null, [args]);

    [Fact]
    public void StartOpensTheMainWindow()
    {
        string? title = null; using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // The timer fires inside the message loop that Main runs, reads the visible window's title
        // and closes it so Main returns.
        timer.Tick += (_, _) => { if (Application.OpenForms.OfType<StudioForm>().FirstOrDefault(f => f.Visible) is { } form) { title = form.Text; form.Close(); } };
        timer.Start(); Main(); Assert.Contains("Trial", title);
    }

    [Fact]
    public void SelfTestRunsInsteadOfTheWindowAndSetsTheExitCode()
    {
        try
        {
            // A writable folder gives exit code 0; a path that is a file makes the self-test fail
            // and sets 1.
            Main("--self-test", Path.Combine(Folder(), "check")); Assert.Equal(0, Environment.ExitCode);
            string file = Path.Combine(Folder(), "file"); File.WriteAllText(file, ""); Main("--self-test", file); Assert.Equal(1, Environment.ExitCode);
        }
        finally { Environment.ExitCode = 0; }
    }

    [Fact]
    public void AddPhotosKeepsSupportedSkipsListedAndCountsTheRest()
    {
        string dir = Folder(), a = Photo(dir, "a.jpg"), b = Photo(dir, "b.TIFF"), note = Path.Combine(dir, "note.txt"); File.WriteAllText(note, "");
        // Answer starts its timer before the click, because the modal dialog blocks PerformClick
        // until the timer answers it.
        using var form = Open(); Answer(a); Button(form, "＋ เพิ่มรูป").PerformClick(); Assert.Equal([a], Paths(form));
        // b.TIFF is accepted despite its upper-case extension, note.txt is the one skipped file,
        // and the upper-cased path of a is treated as a duplicate, neither added again nor counted
        // as skipped.
        Call(form, "AddPaths", (object)new[] { b, note, a.ToUpperInvariant() });
        Assert.Equal([a, b], Paths(form)); Assert.EndsWith("ข้าม 1 ไฟล์ที่ไม่รองรับ", Status(form));
    }

    [Fact]
    public void AddFolderTakesItsSupportedImagesSortedWithoutSubfolders()
    {
        // The subfolder's x.jpg must not be picked up, and z.gif is not taken; the expected order
        // a.bmp, B.png, c.jpg ignores case, since an ordinal sort would put B first.
        string dir = Folder(), sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName; Photo(sub, "x.jpg"); Photo(dir, "c.jpg"); Photo(dir, "B.png"); Photo(dir, "a.bmp"); File.WriteAllText(Path.Combine(dir, "z.gif"), "");
        using var form = Open(); Answer(dir); Button(form, "เพิ่มโฟลเดอร์").PerformClick();
        Assert.Equal(["a.bmp", "B.png", "c.jpg"], Field<ListBox>(form, "files").Items.Cast<string>());
    }

    [Fact]
    public void DropAddsFilesAndFoldersButNotWhileExporting()
    {
        string dir = Folder(), a = Photo(dir, "a.jpg"); using var form = Open();
        // Each drag gets fresh event args, because OnDragEnter writes its answer into Effect.
        DragEventArgs Drag() => new(new DataObject(DataFormats.FileDrop, new[] { dir }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
        var enter = Drag(); Call(form, "OnDragEnter", enter); Assert.Equal(DragDropEffects.Copy, enter.Effect); Call(form, "OnDragDrop", Drag()); Assert.Equal([a], Paths(form));
        // Setting busy imitates a running export; the folder now holds b.jpg, yet the drop must be
        // refused and the list left unchanged.
        SetField(form, "busy", true); Photo(dir, "b.jpg"); enter = Drag(); Call(form, "OnDragEnter", enter); Call(form, "OnDragDrop", Drag());
        Assert.Equal(DragDropEffects.None, enter.Effect); Assert.Equal([a], Paths(form));
    }

    [Fact]
    public void RemoveTakesOutTheSelectedPhotosAndClearKeepsFilesOnDisk()
    {
        string dir = Folder(), a = Photo(dir, "a.jpg"), b = Photo(dir, "b.jpg"), c = Photo(dir, "c.jpg"); using var form = Open(a, b, c);
        // Selects the first and third photos, leaving only b.
        var files = Field<ListBox>(form, "files"); files.ClearSelected(); files.SetSelected(0, true); files.SetSelected(2, true);
        Button(form, "เอารูปที่เลือกออก").PerformClick(); Assert.Equal([b], Paths(form)); Assert.Equal(["b.jpg"], files.Items.Cast<string>());
        // Clearing the list leaves the files on disk.
        Button(form, "ล้างรายการ").PerformClick(); Assert.Empty(Paths(form)); Assert.Empty(files.Items); Assert.True(File.Exists(b));
    }

    [Fact]
    public void PreviewRendersTheSelectedPhotoAfterAPauseAndShowsFailures()
    {
        string dir = Folder(), broken = Path.Combine(dir, "broken.jpg"); File.WriteAllText(broken, "not an image");
        using var form = Open(Photo(dir, "a.jpg"), broken); var preview = Field<PictureBox>(form, "preview");
        // The preview is rendered after a delay, so the loop is pumped until it shows the default
        // 1080 width, then again after the width changes to 500.
        Pump(() => preview.Image?.Width == 1080); Field<NumericUpDown>(form, "width").Value = 500; Pump(() => preview.Image?.Width == 500);
        // Selecting the unreadable file clears the preview and puts a failure message in the
        // status.
        var files = Field<ListBox>(form, "files"); files.ClearSelected(); files.SelectedIndex = 1; Pump(() => preview.Image == null && Status(form).StartsWith("แสดงตัวอย่างไม่ได้"));
    }

    [Fact]
    public void ChooseAndRemoveTheLogo()
    {
        string logo = Photo(Folder(), "logo.png"); using var form = Open();
        // Current builds a Recipe from the controls; the logo label shows only the file name.
        Answer(logo); Button(form, "เลือกโลโก้ PNG").PerformClick(); Assert.Equal(logo, ((Recipe)Call(form, "Current")!).Logo); Assert.Equal("logo.png", Field<Label>(form, "logoLabel").Text);
        Button(form, "ลบโลโก้").PerformClick(); Assert.Equal("", ((Recipe)Call(form, "Current")!).Logo); Assert.Equal("ยังไม่เลือกโลโก้", Field<Label>(form, "logoLabel").Text);
    }

    [Fact]
    public void SaveRecipeWritesTheSettingsOrSaysWhyNot()
    {
        string dir = Folder(), file = Path.Combine(dir, "shop.json"); using var form = Open();
        // Fit index 1 means crop and position index 3 gives the position in the expected recipe;
        // the prefix's surrounding spaces must be trimmed on save.
        Field<NumericUpDown>(form, "width").Value = 800; Field<ComboBox>(form, "fit").SelectedIndex = 1; Field<ComboBox>(form, "position").SelectedIndex = 3; Field<TextBox>(form, "prefix").Text = " shop ";
        Answer(file); Button(form, "บันทึกสูตร").PerformClick();
        Assert.Equal(new Recipe { Width = 800, Crop = true, Position = "ซ้ายบน", Prefix = "shop" }, System.Text.Json.JsonSerializer.Deserialize<Recipe>(File.ReadAllText(file)));
        // An invalid prefix is refused with one message box and no file is written.
        Field<TextBox>(form, "prefix").Text = "a/b"; var messages = Answer(Path.Combine(dir, "bad.json")); Button(form, "บันทึกสูตร").PerformClick();
        Assert.StartsWith("บันทึกสูตรไม่สำเร็จ: ", Assert.Single(messages)); Assert.False(File.Exists(Path.Combine(dir, "bad.json")));
    }

    [Fact]
    public void LoadRecipeFillsEveryControlOrSaysWhyNot()
    {
        // A file of 100,001 spaces is the second kind of input that must be refused.
        string dir = Folder(), file = Path.Combine(dir, "shop.json"), big = Path.Combine(dir, "big.json"); File.WriteAllText(big, new string(' ', 100_001));
        // Every field differs from the defaults, including a logo path that does not exist, so a
        // complete round trip through the controls is checked.
        var loaded = new Recipe { Width = 640, Height = 480, Crop = true, Format = "PNG", Quality = 70, Watermark = "ร้าน", Logo = "/gone/logo.png", Opacity = 40, MarkSize = 30, Position = "กลางภาพ", Prefix = "shop" };
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(loaded)); using var form = Open();
        var messages = Answer(file); Button(form, "โหลดสูตร").PerformClick(); Assert.Equal(loaded, Call(form, "Current")); Assert.StartsWith("โหลดสูตรแล้ว: ", Assert.Single(messages));
        // A width of 10 and the oversized file each give one failure message.
        File.WriteAllText(file, """{"Width":10}"""); foreach (var bad in new[] { file, big }) { messages = Answer(bad); Button(form, "โหลดสูตร").PerformClick(); Assert.StartsWith("โหลดสูตรไม่สำเร็จ: ", Assert.Single(messages)); }
        // Failed loads leave the controls as the last good load set them.
        Assert.Equal(loaded, Call(form, "Current"));
    }

    [Fact]
    public void ExportMakesANewFolderWithTheFirstTenPhotosAndTheTrialNote()
    {
        string dir = Folder(), output = Folder(); using var form = Open(Enumerable.Range(1, 12).Select(i => Photo(dir, $"p{i:00}.jpg")).ToArray());
        // ExportBatch returns its Task; the loop is pumped because the export's updates and
        // dialogs need the UI thread.
        Field<TextBox>(form, "prefix").Text = "shop"; var messages = Answer(output); var export = (Task)Call(form, "ExportBatch")!; Pump(() => export.IsCompleted);
        string made = Assert.Single(Directory.GetDirectories(output)); Assert.StartsWith("PhotoStudio-", Path.GetFileName(made));
        Assert.Equal(Enumerable.Range(1, 10).Select(i => $"shop-{i:000}.jpg"), Directory.GetFiles(made).Select(Path.GetFileName).OrderBy(n => n));
        // One summary message reports ten exported and that the trial handled only the first ten
        // of twelve.
        Assert.Contains("สำเร็จ 10 รูป", Assert.Single(messages)); Assert.Contains("รุ่นทดลองประมวลผลเฉพาะ 10 รูปแรกจาก 12 รูป", messages[0]); Assert.StartsWith("เสร็จแล้ว", Status(form));
    }

    // Starts an export of ten large photos into a new folder and waits for the first progress.
    static (Task Export, List<string> Messages) StartSlowExport(StudioForm form)
    {
        // Ten 3000x2000 photos rendered at 4096x4096 make each file slow enough for Stop or Close
        // to arrive mid-run.
        string dir = Folder(); Call(form, "AddPaths", (object)Enumerable.Range(1, 10).Select(i => Photo(dir, $"p{i}.jpg", 3000, 2000)).ToArray());
        Field<NumericUpDown>(form, "width").Value = Field<NumericUpDown>(form, "height").Value = 4096;
        // Waits for the first progress status so the export is surely running.
        var messages = Answer(Folder()); var export = (Task)Call(form, "ExportBatch")!; Pump(() => Status(form).StartsWith("ประมวลผล 1/10")); return (export, messages);
    }

    [Fact]
    public void StopCancelsTheExportBetweenFiles()
    {
        using var form = Open(); var (export, messages) = StartSlowExport(form);
        // Stop cancels between files; the result message and the status both report the stop.
        Button(form, "หยุด").PerformClick(); Pump(() => export.IsCompleted); Assert.StartsWith("ผลการส่งออก: หยุดแล้ว", Assert.Single(messages)); Assert.StartsWith("หยุดแล้ว", Status(form));
    }

    [Fact]
    public void ClosingWhileExportingCancelsAndKeepsTheWindowOpen()
    {
        using var form = Open(); var (export, messages) = StartSlowExport(form);
        // Closing during an export is refused: the window stays visible, the status says it is
        // stopping, and the export then ends as stopped.
        form.Close(); Assert.True(form.Visible); Assert.StartsWith("กำลังหยุด", Status(form)); Pump(() => export.IsCompleted); Assert.StartsWith("ผลการส่งออก: หยุดแล้ว", Assert.Single(messages));
    }

    [Fact]
    public void OpenFolderStartsExplorerWithTheResultsFolder()
    {
        string bin = Folder(), results = Directory.CreateDirectory(Path.Combine(Folder(), "my results")).FullName, log = Path.Combine(bin, "opened");
        // A shell script named explorer.exe, placed first on PATH and made executable, writes its
        // arguments to the log file.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$*\" > '{log}'\n"); System.Diagnostics.Process.Start("chmod", $"+x {bin}/explorer.exe").WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!; Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        // lastDirectory is set directly and the button enabled by hand; the loop is pumped until
        // the log holds the results path, and PATH is restored afterwards.
        try { using var form = Open(); SetField(form, "lastDirectory", results); var open = Button(form, "เปิดโฟลเดอร์ผลลัพธ์"); open.Enabled = true; open.PerformClick(); Pump(() => File.Exists(log) && File.ReadAllText(log).Trim() == results); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}

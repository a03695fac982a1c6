/*
 * Shared test helpers: temporary folders, sample photos, a TIFF with an orientation tag,
 * reflection into StudioForm's private members, answering modal dialogs, pumping the message loop
 * and a progress sink that reports synchronously.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Renretor.PhotoStudio.Tests;

internal static class Helpers
{
    public static string Folder() { string d = Path.Combine(Path.GetTempPath(), "ps-test-" + Guid.NewGuid().ToString("N").Substring(0, 8)); Directory.CreateDirectory(d); return d; }

    // Writes a JPEG, or a PNG by its extension, filled with one color.
    public static string Photo(string dir, string name, int w = 80, int h = 60, Color? color = null)
    {
        string path = Path.Combine(dir, name); using var bmp = new Bitmap(w, h); using (var g = Graphics.FromImage(bmp)) g.Clear(color ?? Color.SteelBlue);
        bmp.Save(path, name.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg); return path;
    }

    // Writes a grey, uncompressed 8-bit TIFF whose Orientation tag (0x0112) holds the given value.
    public static string Tiff(string dir, int w, int h, ushort orientation)
    {
        string path = Path.Combine(dir, $"o{orientation}.tif"); using var bw = new BinaryWriter(File.Create(path));
        (ushort Tag, ushort Type, int Value)[] tags = [(256, 3, w), (257, 3, h), (258, 3, 8), (259, 3, 1), (262, 3, 1), (273, 4, 134), (274, 3, orientation), (277, 3, 1), (278, 3, h), (279, 4, w * h)];
        bw.Write(0x002A4949); bw.Write(8); bw.Write((ushort)tags.Length); foreach (var t in tags) { bw.Write(t.Tag); bw.Write(t.Type); bw.Write(1); bw.Write(t.Value); }
        bw.Write(0); bw.Write(Enumerable.Repeat((byte)64, w * h).ToArray()); return path;
    }

    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    public static void SetField(object o, string name, object? value) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(o, value);
    public static object? Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);
    public static Button Button(Control root, string text) => root.Controls.Cast<Control>().Select(c => c is Button b && b.Text == text ? b : Button(c, text)).FirstOrDefault(b => b != null)!;
    // Answers each modal dialog from inside its message loop: a folder or file dialog gets the
    // given path, typed as a user types it, and is confirmed (cancelled when the path is null); a
    // message box is closed and its "caption: text" kept.
    static System.Windows.Forms.Timer? answering;
    public static List<string> Answer(string? path)
    {
        List<string> messages = []; answering?.Dispose(); answering = new System.Windows.Forms.Timer { Interval = 50 };
        answering.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible) is not { } dialog) return;
            var name = All(dialog).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown); var tree = All(dialog).OfType<TreeView>().FirstOrDefault();
            if (path == null || (name ?? (Control?)tree) == null) { messages.Add(dialog.Text + ": " + dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog)); dialog.Close(); return; }
            if (tree != null) ((FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tree)).SelectedPath = path; else name!.Text = path;
            All(dialog).OfType<Button>().First(b => b.Text is "Open" or "Save" or "OK").PerformClick();
        };
        answering.Start(); return messages;
    }
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    public static void Pump(Func<bool> until) { for (int i = 0; i < 600 && !until(); i++) { Application.DoEvents(); Thread.Sleep(20); } Assert.True(until()); }

    public static int Dark(Bitmap bmp, Rectangle area) { int n = 0; for (int x = area.Left; x < area.Right; x++) for (int y = area.Top; y < area.Bottom; y++) if (bmp.GetPixel(x, y).GetBrightness() < .6f) n++; return n; }
}

internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }

/*
 * Holds one immutable export setup covering sizing, encoding, watermarking and naming. Validate
 * throws ArgumentException with a Thai message at the first rule that fails, and Imaging calls it
 * before rendering anything.
 */
namespace Renretor.PhotoStudio;

public sealed record Recipe
{
    public int Width { get; init; } = 1080;
    public int Height { get; init; } = 1080;
    public bool Crop { get; init; }
    public string Format { get; init; } = "JPG";
    public int Quality { get; init; } = 90;
    public string Watermark { get; init; } = "";
    public string Logo { get; init; } = "";
    public int Opacity { get; init; } = 65;
    public int MarkSize { get; init; } = 20;
    public string Position { get; init; } = "ขวาล่าง";
    public string Prefix { get; init; } = "";

    public void Validate()
    {
        if (Width is < 64 or > 4096 || Height is < 64 or > 4096) throw new ArgumentException("ขนาดภาพต้องอยู่ระหว่าง 64–4096 พิกเซล");
        if (Quality is < 1 or > 100 || Opacity is < 0 or > 100 || MarkSize is < 5 or > 50) throw new ArgumentException("ค่าสูตรอยู่นอกช่วงที่รองรับ");
        if (Format is not ("JPG" or "PNG")) throw new ArgumentException("รองรับการส่งออก JPG และ PNG");
        if (Position is not ("ขวาล่าง" or "ซ้ายล่าง" or "ขวาบน" or "ซ้ายบน" or "กลางภาพ")) throw new ArgumentException("ตำแหน่งลายน้ำไม่ถูกต้อง");
        // The prefix starts every output file name, so characters the platform rejects in file
        // names, and a trailing dot or space, are refused. An empty prefix passes and makes Export
        // use the source file name instead.
        if (Prefix.Length > 60 || Prefix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Prefix.EndsWith('.') || Prefix.EndsWith(' ')) throw new ArgumentException("ชื่อชุดไม่เกิน 60 ตัวอักษร และห้ามมีอักขระพิเศษ เช่น / : * ?");
        if (Watermark.Length > 120) throw new ArgumentException("ข้อความลายน้ำยาวได้ไม่เกิน 120 ตัวอักษร");
    }
}

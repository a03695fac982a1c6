/*
 * Load decodes and uprights a photo, and Render scales it onto a white canvas of the recipe size
 * and adds the optional logo and text mark. Export encodes that canvas to a temporary file, then
 * moves it to a free numbered name. ExportTrial runs Export over at most TrialLimit files. Callers
 * own and dispose every returned Bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace Renretor.PhotoStudio;

public static class Imaging
{
    public const int TrialLimit = 10;
    public sealed record BatchResult(int Completed, List<string> Errors, bool Stopped);

    /// <summary>
    /// A bad recipe throws before any file is touched; after that, a failing file only adds "name:
    /// message" to Errors. Cancellation is checked between files and returns Stopped true with the
    /// count so far. Progress is reported after every file, failed ones too.
    /// </summary>
    public static BatchResult ExportTrial(IEnumerable<string> paths, string directory, Recipe recipe, CancellationToken token, IProgress<(int Done,string File)>? progress=null)
    {
        recipe.Validate();
        string[] files = paths.Take(TrialLimit).ToArray();
        int completed = 0; List<string> errors = [];
        for (int i = 0; i < files.Length; i++)
        {
            if (token.IsCancellationRequested) return new(completed, errors, true);
            try { Export(files[i], directory, recipe, i + 1); completed++; }
            catch (Exception ex) { errors.Add(Path.GetFileName(files[i]) + ": " + ex.Message); }
            progress?.Report((i + 1, Path.GetFileName(files[i])));
        }
        return new(completed, errors, false);
    }

    private static readonly string[] ImageExtensions = [".jpg",".jpeg",".png",".bmp",".tif",".tiff"];
    public static bool Supported(string path)=>ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static Bitmap Load(string path)
    {
        using var stream = File.OpenRead(path);
        using var img = Image.FromStream(stream, false, true);
        if ((long)img.Width * img.Height > 60_000_000) throw new InvalidDataException("ภาพใหญ่เกิน 60 ล้านพิกเซล");
        // The first two bytes of property 0x0112 are read as a ushort. Values 2 to 8 pick the turn
        // or flip applied in place, and a short value or any other number leaves the image
        // unchanged.
        if (img.PropertyIdList.Contains(0x0112)) { var item=img.GetPropertyItem(0x0112); int o=item?.Value is { Length:>=2 } v ? BitConverter.ToUInt16(v,0) : 1; var f=o switch { 2=>RotateFlipType.RotateNoneFlipX,3=>RotateFlipType.Rotate180FlipNone,4=>RotateFlipType.Rotate180FlipX,5=>RotateFlipType.Rotate90FlipX,6=>RotateFlipType.Rotate90FlipNone,7=>RotateFlipType.Rotate270FlipX,8=>RotateFlipType.Rotate270FlipNone,_=>RotateFlipType.RotateNoneFlipNone }; img.RotateFlip(f); }
        return new Bitmap(img);
    }

    public static Bitmap Render(string path, Recipe recipe)
    {
        recipe.Validate(); using var src = Load(path);
        var bmp = new Bitmap(recipe.Width, recipe.Height, PixelFormat.Format24bppRgb);
        try
        {
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White); g.CompositingQuality = CompositingQuality.HighQuality; g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Fit takes the smaller ratio and leaves white bars; crop takes the larger, filling
            // the canvas and centering the overflow. For 4000x3000 into 1080x1080, fit gives 0.27
            // (1080x810, with 135-pixel bars above and below) and crop gives 0.36 (1440x1080, with
            // 180 pixels cut from each side).
            double scale = recipe.Crop ? Math.Max((double)recipe.Width / src.Width, (double)recipe.Height / src.Height) : Math.Min((double)recipe.Width / src.Width, (double)recipe.Height / src.Height);
            float w = (float)(src.Width * scale), h = (float)(src.Height * scale);
            using var attrs = new ImageAttributes(); attrs.SetWrapMode(WrapMode.TileFlipXY);
            g.DrawImage(src, Rectangle.Round(new RectangleF((recipe.Width - w) / 2, (recipe.Height - h) / 2, w, h)), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attrs);
            float margin = Math.Max(3, Math.Min(recipe.Width, recipe.Height) * .025f);
            PointF Place(float wm, float hm) => new(recipe.Position.Contains("ซ้าย") ? margin : recipe.Position == "กลางภาพ" ? (recipe.Width - wm) / 2 : recipe.Width - wm - margin, recipe.Position.Contains("บน") ? margin : recipe.Position == "กลางภาพ" ? (recipe.Height - hm) / 2 : recipe.Height - hm - margin);
            float markMax = recipe.Width * recipe.MarkSize / 100f; float logoH=0;
            // Logo scale is capped by MarkSize percent of the width and by 30 percent of the
            // height. A 500x250 logo on 1080x1080 at 20 gets min(0.432, 1.296), so it is drawn at
            // 216x108. Opacity/100 scales its alpha.
            if (!string.IsNullOrWhiteSpace(recipe.Logo)) { using var logo=Load(recipe.Logo); float ls=Math.Min(markMax/logo.Width, recipe.Height*.30f/logo.Height); float lw=logo.Width*ls; logoH=logo.Height*ls; var pos=Place(lw,logoH); using var la=new ImageAttributes(); la.SetColorMatrix(new ColorMatrix { Matrix33=recipe.Opacity/100f }); g.DrawImage(logo,Rectangle.Round(new RectangleF(pos.X,pos.Y,lw,logoH)),0,0,logo.Width,logo.Height,GraphicsUnit.Pixel,la); }
            // Text height starts at MarkSize/5 percent of the shorter side (43.2 pixels for 1080
            // at 20) and only shrinks, to fit between the side margins. With a logo, the text
            // moves past it, down for top positions and up otherwise, clamped inside the margins.
            // Alpha is Opacity*2.55 truncated, so 65 gives 165.
            if (!string.IsNullOrWhiteSpace(recipe.Watermark)) { float baseH=Math.Max(4,Math.Min(recipe.Width,recipe.Height)*recipe.MarkSize/100f/5f); using var large=new Font("Tahoma",baseH,FontStyle.Bold,GraphicsUnit.Pixel); var size=g.MeasureString(recipe.Watermark,large); float fit=Math.Min(1,(recipe.Width-margin*2)/size.Width); using var font=new Font("Tahoma",baseH*fit,FontStyle.Bold,GraphicsUnit.Pixel); size=g.MeasureString(recipe.Watermark,font); var pos=Place(size.Width,size.Height); if(logoH>0)pos.Y=Math.Clamp(pos.Y+(recipe.Position.Contains("บน")?logoH+margin:-logoH-margin),margin,Math.Max(margin,recipe.Height-size.Height-margin)); using var shadow=new SolidBrush(Color.FromArgb((int)(recipe.Opacity*2.55),25,42,68));using var white=new SolidBrush(Color.FromArgb((int)(recipe.Opacity*2.55),Color.White)); g.DrawString(recipe.Watermark,font,white,pos.X+1,pos.Y+1);g.DrawString(recipe.Watermark,font,shadow,pos); }
            return bmp;
        }
        catch { bmp.Dispose(); throw; }
    }

    public static string Export(string input, string directory, Recipe recipe, int index)
    {
        using var bmp=Render(input,recipe); Directory.CreateDirectory(directory);
        // A name taken from the source file can exceed the recipe's 60-character limit, so it is
        // cut to 80 characters and trailing dots and spaces are dropped.
        string prefix=string.IsNullOrWhiteSpace(recipe.Prefix)?Path.GetFileNameWithoutExtension(input):recipe.Prefix; if(prefix.Length>80)prefix=prefix[..80]; prefix=prefix.TrimEnd('.',' '); string ext=recipe.Format=="PNG"?".png":".jpg";
        var tmp=Path.Combine(directory,$".photo-studio-{Guid.NewGuid():N}.tmp"); try { using (var stream=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write)) { if(recipe.Format=="PNG")bmp.Save(stream,ImageFormat.Png); else { var codec=ImageCodecInfo.GetImageEncoders().First(c=>c.FormatID==ImageFormat.Jpeg.Guid); using var p=new EncoderParameters(1); p.Param[0]=new EncoderParameter(Encoder.Quality,(long)recipe.Quality); bmp.Save(stream,codec,p); } }
        // Tries prefix-001.jpg, then prefix-001-1.jpg and so on. Only a clash with an existing
        // file moves on to the next name; other failures propagate. The finally deletes the
        // temporary file if no move happened.
        for(int c=0;c<10000;c++){string candidate=Path.Combine(directory,$"{prefix}-{index:000}{(c==0?"":$"-{c}")}{ext}"); try{File.Move(tmp,candidate,overwrite:false);return candidate;}catch(IOException)when(File.Exists(candidate)){}}
        throw new IOException("มีไฟล์ชื่อซ้ำมากเกินไป กรุณาเลือกโฟลเดอร์อื่น");
        } finally { if(File.Exists(tmp)) File.Delete(tmp); }
    }
}

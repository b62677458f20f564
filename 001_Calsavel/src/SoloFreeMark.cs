using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Text.Json;

namespace Calsavel;

// The Free mark on result pictures: the picture options sent with uploads,
// the mark drawn on images and on JPEG frames. Free only; otherwise the
// pictures are sent and shown as they are.
public static class SoloFreeMark
{
    public const string Mark = "Made with Calsavel CFD (free)";
    public static readonly Color Plate = Color.FromArgb(20, 34, 54);

    // The picture options: thumbnails ask for a thumb, Free asks for the
    // mark, anything else sends an empty object.
    public static string PictureOpts(bool thumb)
        => thumb ? "{thumb:true}"
            : SoloTrialMark.FreeNow() ? "{free:" + JsonSerializer.Serialize(Mark) + "}" : "{}";

    // Where the mark sits and its size (22 px on a 1,080 px short side, at
    // least 14 px): bottom right.
    public static (RectangleF Box, float Px) Place(int w, int h, Graphics g)
    {
        // Scaled against a 1,080 px short side: 720 px gives 22 × 0.667 ≈ 15 px; 540 px would give
        // 11, held at 14.
        var s = Math.Min(w, h) / 1080f;
        var px = (float)Math.Max(14, Math.Round(22 * s));
        var pad = 12 * s;
        using var f = Font(px);
        // The typographic format measures without GDI+ padding, matching DrawString in Draw.
        var tw = g.MeasureString(Mark, f, PointF.Empty, StringFormat.GenericTypographic).Width;
        var bw = tw + 2 * pad;
        var bh = px + 2 * (9 * s);
        // The plate sits 40·s from the right edge and 30·s from the bottom.
        return (new RectangleF(w - 40 * s - bw, h - 30 * s - bh, bw, bh), px);
    }
    /// <summary>
    /// Pixel units keep the size in image pixels at any DPI.
    /// </summary>
    private static Font Font(float px) => new("Segoe UI Semibold", px, FontStyle.Regular, GraphicsUnit.Pixel);

    public static void Draw(Bitmap bmp)
    {
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        var (b, px) = Place(bmp.Width, bmp.Height, g);
        using (var pl = new SolidBrush(Plate)) g.FillRectangle(pl, b);
        // The same scale as in Place, so the text sits at the plate's padding.
        var s = Math.Min(bmp.Width, bmp.Height) / 1080f;
        using var f = Font(px);
        g.DrawString(Mark, f, Brushes.White, b.X + 12 * s, b.Y + 9 * s, StringFormat.GenericTypographic);
    }
    // A fresh copy of an image with the mark. The copy is the caller's to
    // draw in and dispose.
    public static Bitmap Stamp(Image src) => Stamp(src, SoloTrialMark.FreeNow());
    public static Bitmap Stamp(Image src, bool free)
    {
        // A fresh 32-bit ARGB bitmap, since Graphics.FromImage fails on indexed formats.
        var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
        // The explicit size draws pixel for pixel, not scaled by the source's DPI.
        using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, src.Width, src.Height);
        if (free) Draw(bmp);
        return bmp;
    }

    // Re-encodes a JPEG frame with the mark (quality 92, per frame). A problem
    // is logged and passed on to the caller.
    public static byte[] Frame(byte[] jpeg, bool free)
    {
        // Off Free the same array is returned, not a copy.
        if (!free) return jpeg;
        try
        {
            using var ms = new MemoryStream(jpeg);
            // The stream stays open while the image is in use, as GDI+ requires.
            using var src = Image.FromStream(ms);
            using var bmp = Stamp(src, true);
            var enc = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid)!;
            using var prm = new EncoderParameters(1);
            prm.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
            using var o = new MemoryStream();
            bmp.Save(o, enc, prm);
            return o.ToArray();
        }
        catch (Exception ex)
        {
            Log.Write("free mark (frame): " + ex.Message);
            // Rethrown after logging; no unmarked frame is returned from here.
            throw;
        }
    }
}

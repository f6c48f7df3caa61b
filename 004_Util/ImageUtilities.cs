using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace MineRex
{
  /// <summary>System.Drawing images for the reports
  /// (DefaultRPHeaderData's logo, the report bitmaps of NotesReportCRVM).</summary>
  public static class ImageUtilities
  {
    /// <summary>An image from its bytes, detached from the stream; null for no bytes.</summary>
    public static Image ByteArrayToImage(byte[] bytes)
    {
      if (bytes == null || bytes.Length == 0)
        return null;
      // Image.FromStream needs its stream for the image's whole life. Copying into a new Bitmap
      // lets both be disposed here.
      using (MemoryStream ms = new MemoryStream(bytes))
      using (Image img = Image.FromStream(ms))
        return new Bitmap(img);
    }

    public static byte[] ImageToByteArray(Image image)
    {
      if (image == null)
        return null;
      using (MemoryStream ms = new MemoryStream())
      {
        // An image built in memory has RawFormat MemoryBmp, which has no encoder, so it is saved
        // as BMP.
        image.Save(ms, image.RawFormat.Guid == ImageFormat.MemoryBmp.Guid ? ImageFormat.Bmp : image.RawFormat);
        return ms.ToArray();
      }
    }

    /// <summary>The image scaled to fit a width x height report box, keeping its proportions and centred on white, as PNG bytes.</summary>
    public static byte[] ReportImageBytes(Image image, int width, int height)
    {
      if (image == null)
        return null;
      // The smaller ratio fits both sides. A 400x200 image in a 100x100 box gets scale 0.25,
      // becomes 100x50, and is drawn at (0, 25).
      float scale = System.Math.Min((float)width / image.Width, (float)height / image.Height);
      int w = (int)(image.Width * scale), h = (int)(image.Height * scale);
      using (Bitmap box = new Bitmap(width, height))
      using (Graphics g = Graphics.FromImage(box))
      using (MemoryStream ms = new MemoryStream())
      {
        g.Clear(Color.White);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(image, (width - w) / 2, (height - h) / 2, w, h);
        box.Save(ms, ImageFormat.Png);
        return ms.ToArray();
      }
    }
  }
}

using System;
using System.Drawing;

namespace pdfconverter.Utils.Image
{
    /// <summary>Makes the small images that the image list shows.</summary>
    public static class ThumbnailHelper
    {
        /// <summary>A copy of <paramref name="bitmap"/> that fits a square of <paramref name="size"/> pixels, aspect kept.</summary>
        public static Bitmap CreateThumbnail(Bitmap bitmap, int size)
        {
            var scale = Math.Min(1.0, Math.Min((double)size / bitmap.Width, (double)size / bitmap.Height));
            var width = Math.Max(1, (int)Math.Round(bitmap.Width * scale));
            var height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
            var thumbnail = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(thumbnail))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(bitmap, 0, 0, width, height);
            }

            return thumbnail;
        }
    }
}

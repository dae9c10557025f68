using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace IXVETRA
{
    /// <summary>
    /// Builds a window Region from a bitmap: every pixel whose colour is farther than a tolerance
    /// from a given (cut-away) colour belongs to the region. Distance is the sum of the absolute
    /// red, green and blue differences.
    /// </summary>
    public static class BitmapToRegion
    {
        /// <summary>
        /// Returns the Region of all pixels of bitmap whose colour distance from color is greater
        /// than tolerance, made of one rectangle per horizontal run of such pixels in each row.
        /// </summary>
        public static Region getRegionFast(Bitmap bitmap, Color color, int tolerance)
        {
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");

            int width = bitmap.Width;
            int height = bitmap.Height;
            Region region = new Region();
            region.MakeEmpty();
            if (width == 0 || height == 0)
                return region;

            Rectangle bounds = new Rectangle(0, 0, width, height);
            BitmapData data = bitmap.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] row = new int[width];
                int cr = color.R;
                int cg = color.G;
                int cb = color.B;

                for (int y = 0; y < height; y++)
                {
                    IntPtr rowStart = new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride);
                    Marshal.Copy(rowStart, row, 0, width);

                    int runStart = -1;
                    for (int x = 0; x < width; x++)
                    {
                        int argb = row[x];
                        int r = (argb >> 16) & 0xFF;
                        int g = (argb >> 8) & 0xFF;
                        int b = argb & 0xFF;
                        int distance = Math.Abs(r - cr) + Math.Abs(g - cg) + Math.Abs(b - cb);
                        bool keep = distance > tolerance;

                        if (keep && runStart < 0)
                        {
                            runStart = x;
                        }
                        else if (!keep && runStart >= 0)
                        {
                            region.Union(new Rectangle(runStart, y, x - runStart, 1));
                            runStart = -1;
                        }
                    }
                    if (runStart >= 0)
                        region.Union(new Rectangle(runStart, y, width - runStart, 1));
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return region;
        }
    }
}

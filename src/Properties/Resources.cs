using System.Drawing;

namespace IXVETRA.Properties
{
    /// <summary>
    /// The program's images.  The icon window's shape is a blank placeholder:
    /// a plain white 132x130 image (black is the colour BitmapToRegion cuts away).
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap custom_shape
        {
            get
            {
                Bitmap shape = new Bitmap(132, 130);
                using (Graphics g = Graphics.FromImage(shape))
                    g.Clear(Color.White);
                return shape;
            }
        }
    }
}

/*
 * Turns an icon reference, a file path with an optional comma and index, into a square bitmap,
 * cached per reference and size. Load checks the cache under a lock, extracts outside it, then
 * stores the result. Unresolved references are stored as null and are not tried again. Extract
 * tries an .ico file, then the file's associated icon, then native extraction. Scale centers any
 * image in a transparent square.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Welraro.SoftManager
{
    public static class IconLoader
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int ExtractIconEx(string file, int index, IntPtr[] large, IntPtr[] small, int count);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        private static readonly Dictionary<string, Bitmap> Cache = new Dictionary<string, Bitmap>();
        private static readonly object Sync = new object();

        public static Bitmap Load(string displayIcon, int size)
        {
            if (string.IsNullOrEmpty(displayIcon)) return null;
            // The same reference at another size is a separate entry. Every caller with the same
            // key receives the same Bitmap instance, which stays owned by the cache.
            string key = displayIcon + "|" + size;
            Bitmap cached;
            lock (Sync)
            {
                if (Cache.TryGetValue(key, out cached)) return cached;
            }
            // The lock is not held here, so slow file access does not block other lookups.
            Bitmap bmp = Extract(displayIcon, size);
            lock (Sync) { Cache[key] = bmp; }
            return bmp;
        }

        private static Bitmap Extract(string displayIcon, int size)
        {
            string path = displayIcon.Trim();
            int index = 0;
            try
            {
                // Example: "C:\App\app.exe",-101 splits at the last comma into index -101 and the
                // quoted path, whose quotes are stripped below. A comma at position 0 to 2 is not
                // taken as a separator.
                int comma = path.LastIndexOf(',');
                if (comma > 2)
                {
                    int parsed;
                    if (int.TryParse(path.Substring(comma + 1).Trim(), out parsed))
                    {
                        index = parsed;
                        path = path.Substring(0, comma).Trim();
                    }
                }
                path = path.Trim('"');
                path = Environment.ExpandEnvironmentVariables(path);
                if (!System.IO.File.Exists(path)) return null;

                if (path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                {
                    using (Icon icon = new Icon(path, size, size))
                    using (Bitmap bitmap = icon.ToBitmap())
                        return Scale(bitmap, size);
                }
                // A non-zero index skips this step. A negative one, as in the example above, falls
                // through here and reaches ExtractIconEx as index 0.
                if (index == 0)
                {
                    try
                    {
                        using (Icon icon = Icon.ExtractAssociatedIcon(path))
                        {
                            if (icon != null) using (Bitmap bitmap = icon.ToBitmap()) return Scale(bitmap, size);
                        }
                    }
                    catch { }
                }
                IntPtr[] large = new IntPtr[1];
                IntPtr[] small = new IntPtr[1];
                // Asks for one icon at the index. The large image is preferred, and the small one
                // is used when no large handle came back.
                int count = ExtractIconEx(path, index >= 0 ? index : 0, large, small, 1);
                if (count > 0)
                {
                    IntPtr handle = large[0] != IntPtr.Zero ? large[0] : small[0];
                    if (handle != IntPtr.Zero)
                    {
                        try
                        {
                            using (Icon icon = Icon.FromHandle(handle))
                            using (Bitmap bitmap = icon.ToBitmap())
                                return Scale(bitmap, size);
                        }
                        finally
                        {
                            // Icon.FromHandle does not take ownership of the handles. Both are
                            // destroyed here, after ToBitmap has copied the pixels.
                            DestroyIcon(large[0]);
                            DestroyIcon(small[0]);
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Fits the image inside the square and keeps its aspect ratio. A 32 by 16 image at size 24
        /// gets scale 0.75, so it is drawn 24 by 12 and offset 6 pixels down, leaving transparent
        /// bands above and below.
        /// </summary>
        public static Bitmap Scale(Image image, int size)
        {
            Bitmap result = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.Clear(Color.Transparent);
                float scale = Math.Min(size / (float)image.Width, size / (float)image.Height);
                int w = Math.Max(1, (int)(image.Width * scale));
                int h = Math.Max(1, (int)(image.Height * scale));
                g.DrawImage(image, (size - w) / 2, (size - h) / 2, w, h);
            }
            return result;
        }

        /// <summary>
        /// For size 32 the corner radius is 7.04 and the inset 7.68, so the glyph box is 16.64
        /// square and the glyph is given width 2.4, never less than 1.
        /// </summary>
        public static Bitmap Fallback(int size, string glyphId, Color background, Color foreground)
        {
            Bitmap result = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                Theme.Quality(g);
                g.Clear(Color.Transparent);
                RectangleF r = new RectangleF(0, 0, size, size);
                Theme.FillRound(g, r, size * 0.22f, background);
                float inset = size * 0.24f;
                Glyph.Draw(g, glyphId, new RectangleF(inset, inset, size - inset * 2, size - inset * 2), foreground, Math.Max(1f, size * 0.075f));
            }
            return result;
        }
    }
}

/*
 * Draws small named line icons in a 24-by-24 design grid that is translated and scaled to fill the
 * requested box. Draw saves the caller's graphics state and sets the transform. It then strokes or
 * fills the shape chosen by the id with one pen and one brush of the same color, and restores the
 * state, so several glyphs can be drawn in a row on one Graphics. FillStar builds the filled stars
 * of the sparkle glyph.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Welraro.SoftManager
{
    internal static class Glyph
    {
        /// <summary>
        /// The id selects the shape, and any id not listed falls to the default circle, including
        /// null. The pen is used under the scale transform, so its width is in grid units. A width
        /// of 2 in a 48-pixel box (scale 2) strokes about 4 pixels, and a box that is not square
        /// stretches strokes unevenly.
        /// </summary>
        public static void Draw(Graphics g, string id, RectangleF box, Color color, float width)
        {
            // Returns before saving any state, so a zero or negative box never reaches the scale
            // transform below.
            if (box.Width <= 0 || box.Height <= 0) return;
            // Paired with the Restore at the end. Without it, the transform and smoothing mode set
            // here would carry into later drawing on the same Graphics.
            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(box.X, box.Y);
            // Maps grid coordinates to pixels: with a 32 by 16 box, grid point (12, 12) lands at
            // box.X + 16, box.Y + 8.
            g.ScaleTransform(box.Width / 24f, box.Height / 24f);
            using (Pen pen = new Pen(color, width))
            using (SolidBrush brush = new SolidBrush(color))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                switch (id)
                {
                    case "uninstall":
                        g.DrawLine(pen, 4.5f, 7, 19.5f, 7);
                        g.DrawLine(pen, 9, 7, 9, 4.4f);
                        g.DrawLine(pen, 9, 4.4f, 15, 4.4f);
                        g.DrawLine(pen, 15, 4.4f, 15, 7);
                        using (GraphicsPath p = Theme.Round(new RectangleF(5.8f, 7, 12.4f, 13.6f), 2.4f)) g.DrawPath(pen, p);
                        g.DrawLine(pen, 10, 10.6f, 10, 17.2f);
                        g.DrawLine(pen, 14, 10.6f, 14, 17.2f);
                        break;
                    // Four rounded 7.4-unit squares in a 2 by 2 grid, with a 2-unit gap between
                    // them (3.6 + 7.4 + 2 = 13).
                    case "apps":
                        using (GraphicsPath p1 = Theme.Round(new RectangleF(3.6f, 3.6f, 7.4f, 7.4f), 1.8f)) g.DrawPath(pen, p1);
                        using (GraphicsPath p2 = Theme.Round(new RectangleF(13, 3.6f, 7.4f, 7.4f), 1.8f)) g.DrawPath(pen, p2);
                        using (GraphicsPath p3 = Theme.Round(new RectangleF(3.6f, 13, 7.4f, 7.4f), 1.8f)) g.DrawPath(pen, p3);
                        using (GraphicsPath p4 = Theme.Round(new RectangleF(13, 13, 7.4f, 7.4f), 1.8f)) g.DrawPath(pen, p4);
                        break;
                    case "power":
                        // GDI+ measures angles clockwise from the positive x-axis. Starting at 312
                        // and sweeping 276 degrees ends at 228, which leaves an 84-degree gap
                        // centered on 270, the top of the circle, where the stem line passes
                        // through.
                        g.DrawArc(pen, 4.6f, 4.8f, 14.8f, 14.8f, 312, 276);
                        g.DrawLine(pen, 12, 3.2f, 12, 10.2f);
                        break;
                    case "chip":
                        // A rounded body with an inner square die, then three pins of 3.6 units on
                        // each of the four sides.
                        using (GraphicsPath p = Theme.Round(new RectangleF(7, 7, 10, 10), 2)) g.DrawPath(pen, p);
                        using (GraphicsPath p = Theme.Round(new RectangleF(10.2f, 10.2f, 3.6f, 3.6f), 0.8f)) g.DrawPath(pen, p);
                        g.DrawLine(pen, 3.4f, 9.5f, 7, 9.5f);
                        g.DrawLine(pen, 3.4f, 12, 7, 12);
                        g.DrawLine(pen, 3.4f, 14.5f, 7, 14.5f);
                        g.DrawLine(pen, 17, 9.5f, 20.6f, 9.5f);
                        g.DrawLine(pen, 17, 12, 20.6f, 12);
                        g.DrawLine(pen, 17, 14.5f, 20.6f, 14.5f);
                        g.DrawLine(pen, 9.5f, 3.4f, 9.5f, 7);
                        g.DrawLine(pen, 12, 3.4f, 12, 7);
                        g.DrawLine(pen, 14.5f, 3.4f, 14.5f, 7);
                        g.DrawLine(pen, 9.5f, 17, 9.5f, 20.6f);
                        g.DrawLine(pen, 12, 17, 12, 20.6f);
                        g.DrawLine(pen, 14.5f, 17, 14.5f, 20.6f);
                        break;
                    case "sparkle":
                        // A large star near the middle and a small one toward the lower right,
                        // both filled rather than stroked.
                        FillStar(g, brush, 11.6f, 11.2f, 8.6f, 3.6f);
                        FillStar(g, brush, 18.8f, 18.6f, 3.8f, 1.5f);
                        break;
                    case "info":
                        g.DrawEllipse(pen, 3.6f, 3.6f, 16.8f, 16.8f);
                        g.FillEllipse(brush, 11.1f, 7.1f, 1.9f, 1.9f);
                        g.DrawLine(pen, 12, 10.8f, 12, 16.8f);
                        break;
                    case "search":
                        g.DrawEllipse(pen, 4, 4, 12, 12);
                        g.DrawLine(pen, 15.2f, 15.2f, 20.4f, 20.4f);
                        break;
                    case "refresh":
                        // Sweeping 280 degrees from 40 leaves an 80-degree gap centered on 0
                        // degrees, the right side. The filled triangle that follows is the
                        // arrowhead at the arc's upper end.
                        g.DrawArc(pen, 4.4f, 4.4f, 15.2f, 15.2f, 40, 280);
                        using (GraphicsPath h = new GraphicsPath())
                        {
                            h.AddLine(16.6f, 2.6f, 16.9f, 8.2f);
                            h.AddLine(16.9f, 8.2f, 11.4f, 7.6f);
                            h.CloseFigure();
                            g.FillPath(brush, h);
                        }
                        break;
                    case "folder":
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            // The outline steps right and down from 9.2 to 11.2 and from 7.2 to
                            // 9.6 to form a tab, then runs to the right edge. CloseFigure joins
                            // the last point back to the first.
                            p.AddLines(new[] { new PointF(3.6f, 7.2f), new PointF(9.2f, 7.2f), new PointF(11.2f, 9.6f), new PointF(20.4f, 9.6f), new PointF(20.4f, 19.2f), new PointF(3.6f, 19.2f) });
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        break;
                    case "copy":
                        using (GraphicsPath p = Theme.Round(new RectangleF(8.4f, 8.4f, 11.6f, 11.6f), 2)) g.DrawPath(pen, p);
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            // The back sheet shows only as an open corner behind the front square:
                            // a quarter arc plus two lines, left unclosed.
                            p.AddArc(4, 4, 5.2f, 5.2f, 180, 90);
                            p.AddLine(6.6f, 4, 6.6f, 6.6f);
                            p.AddLine(6.6f, 6.6f, 10.2f, 6.6f);
                            g.DrawPath(pen, p);
                        }
                        break;
                    case "export":
                        g.DrawLine(pen, 12, 3.6f, 12, 14.2f);
                        g.DrawLine(pen, 7.8f, 10.2f, 12, 14.4f);
                        g.DrawLine(pen, 16.2f, 10.2f, 12, 14.4f);
                        g.DrawLine(pen, 4.4f, 16.4f, 4.4f, 19.6f);
                        g.DrawLine(pen, 4.4f, 19.6f, 19.6f, 19.6f);
                        g.DrawLine(pen, 19.6f, 19.6f, 19.6f, 16.4f);
                        break;
                    case "check":
                        g.DrawLine(pen, 4.2f, 12.4f, 9.4f, 17.6f);
                        g.DrawLine(pen, 9.4f, 17.6f, 19.8f, 6.4f);
                        break;
                    case "close":
                        g.DrawLine(pen, 6, 6, 18, 18);
                        g.DrawLine(pen, 18, 6, 6, 18);
                        break;
                    case "box":
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            // The top face is a closed diamond, and the vertical edges and center
                            // line drawn after it give the box its sides.
                            p.AddLine(12, 2.4f, 20.4f, 7.2f);
                            p.AddLine(20.4f, 7.2f, 12, 12);
                            p.AddLine(12, 12, 3.6f, 7.2f);
                            p.AddLine(3.6f, 7.2f, 12, 2.4f);
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                            g.DrawLine(pen, 3.6f, 7.2f, 3.6f, 16.8f);
                            g.DrawLine(pen, 3.6f, 16.8f, 12, 21.6f);
                            g.DrawLine(pen, 12, 21.6f, 20.4f, 16.8f);
                            g.DrawLine(pen, 20.4f, 16.8f, 20.4f, 7.2f);
                            g.DrawLine(pen, 12, 12, 12, 21.6f);
                        }
                        break;
                    case "shield":
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            p.AddLine(12, 2.8f, 20, 5.6f);
                            p.AddLine(20, 5.6f, 20, 11.4f);
                            p.AddBezier(20, 11.4f, 20, 16.4f, 16.4f, 19.6f, 12, 21.4f);
                            p.AddBezier(12, 21.4f, 7.6f, 19.6f, 4, 16.4f, 4, 11.4f);
                            p.AddLine(4, 11.4f, 4, 5.6f);
                            p.AddLine(4, 5.6f, 12, 2.8f);
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        g.DrawLine(pen, 8.6f, 12, 11.2f, 14.6f);
                        g.DrawLine(pen, 11.2f, 14.6f, 15.6f, 9.6f);
                        break;
                    case "warning":
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            p.AddLine(12, 3.2f, 21.2f, 19.6f);
                            p.AddLine(21.2f, 19.6f, 2.8f, 19.6f);
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        g.DrawLine(pen, 12, 9, 12, 13.6f);
                        g.FillEllipse(brush, 11.1f, 16.1f, 1.8f, 1.8f);
                        break;
                    case "chevron":
                        g.DrawLine(pen, 9.6f, 5.4f, 16.2f, 12);
                        g.DrawLine(pen, 16.2f, 12, 9.6f, 18.6f);
                        break;
                    case "trash-small":
                        g.DrawLine(pen, 5, 7, 19, 7);
                        using (GraphicsPath p = Theme.Round(new RectangleF(6.4f, 7, 11.2f, 13.4f), 2)) g.DrawPath(pen, p);
                        g.DrawLine(pen, 10, 4.2f, 14, 4.2f);
                        g.DrawLine(pen, 10.2f, 10.4f, 10.2f, 17);
                        g.DrawLine(pen, 13.8f, 10.4f, 13.8f, 17);
                        break;
                    case "dot":
                        g.FillEllipse(brush, 6, 6, 12, 12);
                        break;
                    case "plug":
                        using (GraphicsPath p = Theme.Round(new RectangleF(8.4f, 8.6f, 7.2f, 7), 2)) g.DrawPath(pen, p);
                        g.DrawLine(pen, 10.6f, 8.6f, 10.6f, 4.2f);
                        g.DrawLine(pen, 13.4f, 8.6f, 13.4f, 4.2f);
                        g.DrawLine(pen, 12, 15.6f, 12, 18.4f);
                        g.DrawArc(pen, 8.6f, 17.4f, 6.8f, 3.8f, 0, 180);
                        break;
                    default:
                        // Also reached for a mistyped id, so an unknown name shows a plain circle
                        // rather than nothing.
                        g.DrawEllipse(pen, 4, 4, 16, 16);
                        break;
                }
            }
            // Runs after the pen and brush are disposed and brings back the caller's transform and
            // smoothing mode.
            g.Restore(state);
        }

        /// <summary>
        /// Builds an eight-point polygon that alternates outer and inner radii every 45 degrees,
        /// giving a four-pointed star. Angles start at 90 degrees, and y is subtracted because
        /// screen y grows downward. For i = 0 the point is (cx, cy - outer), the top tip; for i = 2
        /// it is (cx - outer, cy), the left tip.
        /// </summary>
        private static void FillStar(Graphics g, Brush brush, float cx, float cy, float outer, float inner)
        {
            PointF[] pts = new PointF[8];
            for (int i = 0; i < 8; i++)
            {
                double a = Math.PI / 2.0 + i * Math.PI / 4.0;
                float r = (i % 2 == 0) ? outer : inner;
                pts[i] = new PointF((float)(cx + Math.Cos(a) * r), (float)(cy - Math.Sin(a) * r));
            }
            g.FillPolygon(brush, pts);
        }
    }
}

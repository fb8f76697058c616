/*
 * Loads embedded assembly resources, caches images by resource name and draws the logo clipped to
 * a rounded square.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Welraro.SoftManager
{
/// <summary>程序集内嵌资源读取。</summary>
internal static class Res
{
	static readonly Dictionary<string, Image> Images = new Dictionary<string, Image>();

	public static Image Image(string name)
	{
		Image img;
		if (Images.TryGetValue(name, out img)) return img;
		try
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			// GDI+ reads the stream for as long as the image lives, so it stays open with the
			// cached image.
			Stream s = asm.GetManifestResourceStream(name);
			if (s != null) img = System.Drawing.Image.FromStream(s);
		}
		catch { }
		// Null is cached too, so a missing or unreadable resource is looked up only once.
		Images[name] = img;
		return img;
	}

	public static Icon AppIcon()
	{
		try
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			using (Stream s = asm.GetManifestResourceStream("Welraro.SoftManager.app.ico"))
			{
				// The icon is not cached and its stream is disposed once the Icon is built. Null
				// means the resource is missing or loading failed.
				if (s != null) return new Icon(s);
			}
		}
		catch { }
		return null;
	}

	public static void DrawLogo(Graphics g, RectangleF box)
	{
		Image img = Image("Welraro.SoftManager.logo.png");
		// Without the image, a teal rounded square with a corner radius of 24% of the width is
		// drawn instead.
		if (img == null) { Theme.FillRound(g, box, box.Width * 0.24f, Theme.Teal); return; }
		System.Drawing.Drawing2D.GraphicsState state = g.Save();
		using (System.Drawing.Drawing2D.GraphicsPath path = Theme.Round(box, box.Width * 0.24f))
		{
			g.SetClip(path);
			g.DrawImage(img, box);
		}
		g.Restore(state);
	}
}
}

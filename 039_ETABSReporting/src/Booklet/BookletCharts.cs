/*
 * Renders line charts and storey-profile charts with System.Drawing and saves them as fixed-size
 * PNG files. Each public method collects all the points and derives axis ranges that Nice rounds
 * up. Frame then paints the background, grid, ticks and axis titles and returns the plot
 * rectangle, and a local transform maps data coordinates into that rectangle for the reference
 * lines and series. Legend is drawn last, before saving. Series and legend entries pick colours
 * from Palette by the same index, so they match. The methods return the path on success, or null,
 * without writing a file, when there is too little data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;

namespace ETABS.Reporting.Booklet
{
	/// <summary>Minimal PNG chart renderer for the booklet.</summary>
	public static class BookletCharts
	{
		/// <summary>
		/// Fixed canvas size in pixels. Frame derives the plot width from W, while the plot height
		/// is a fixed 720.
		/// </summary>
		private const int W = 1200, H = 900;
		/// <summary>
		/// Series k uses Palette[k % 4], so a fifth series reuses the first colour.
		/// </summary>
		private static readonly Color[] Palette = { Color.FromArgb(31, 78, 121), Color.FromArgb(197, 90, 17), Color.FromArgb(84, 130, 53), Color.FromArgb(112, 48, 160) };

		public class Series // named list of X/Y points
		{
			public string Name;
			public List<PointF> Points = new List<PointF>();
			public bool Dashed;
		}

		/// <summary>Line chart with optional vertical and horizontal reference lines.</summary>
		public static string Line(string path, string xLabel, string yLabel, IList<Series> series,
			IList<KeyValuePair<string, float>> vLines = null, IList<KeyValuePair<string, float>> hLines = null,
			bool dots = false, float yMax = 0f)
		{
			var pts = series.SelectMany(s => s.Points).ToList();
			// The check counts points across all series, so two one-point series pass here but are
			// later skipped at drawing time.
			if (pts.Count < 2) return null;

			float maxY = pts.Max(p => p.Y);
			// Horizontal reference lines count toward the y range, so a limit above all the data
			// still fits on the axis.
			if (hLines != null && hLines.Count > 0) maxY = Math.Max(maxY, hLines.Max(l => l.Value));

			// Both axes start at zero. As an example, a largest X of 7 gives Nice(7) = 10.
			float x0 = 0, x1 = Nice(pts.Max(p => p.X));
			// The y range gets 10% headroom unless yMax is positive. For example, a maxY of 3.4
			// becomes 3.74, which Nice rounds up to 5.
			float y0 = 0, y1 = yMax > 0 ? yMax : Nice(maxY * 1.10f);

			using (var bmp = new Bitmap(W, H))
			using (var g = Graphics.FromImage(bmp))
			{
				var plot = Frame(g, xLabel, yLabel, x0, x1, y0, y1);

				// Pixel y grows downward, so data y is measured up from plot.Bottom.
				Func<PointF, PointF> T = p => new PointF(
					plot.Left + (p.X - x0) / (x1 - x0) * plot.Width,
					plot.Bottom - (p.Y - y0) / (y1 - y0) * plot.Height);

				if (vLines != null)
				{
					using (var pen = new Pen(Color.Gray, 2) { DashStyle = DashStyle.Dash })
					using (var font = new Font(FontName, 15f))
						foreach (var l in vLines)
						{
							// A vertical line lying exactly on an axis end is skipped, including a
							// value of 0.
							if (l.Value <= x0 || l.Value >= x1) continue;
							PointF a = T(new PointF(l.Value, y0)), b = T(new PointF(l.Value, y1));
							g.DrawLine(pen, a, b);
							g.DrawString(l.Key, font, Brushes.DimGray, b.X + 4, b.Y + 4);
						}
				}
				if (hLines != null)
					using (var font = new Font(FontName, 15f))
						foreach (var l in hLines)
						{
							using (var pen = new Pen(Color.FromArgb(156, 0, 6), 3) { DashStyle = DashStyle.Dash })
							{
								PointF a = T(new PointF(x0, l.Value)), b = T(new PointF(x1, l.Value));
								g.DrawLine(pen, a, b);
								// The label sits just above the line near the left edge of the
								// plot.
								g.DrawString(l.Key, font, new SolidBrush(Color.FromArgb(156, 0, 6)), a.X + 6, a.Y - 26);
							}
						}

				for (int k = 0; k < series.Count; k++)
				{
					PointF[] pp = series[k].Points.Select(T).ToArray();
					// A series this short is not drawn, but its name still goes to the Legend.
					if (pp.Length < 2) continue;
					Color c = Palette[k % Palette.Length];
					using (var pen = new Pen(c, 4) { DashStyle = series[k].Dashed ? DashStyle.Dash : DashStyle.Solid })
						g.DrawLines(pen, pp);
					if (dots)
						using (var b = new SolidBrush(c))
							foreach (var p in pp) g.FillEllipse(b, p.X - 6, p.Y - 6, 12, 12);
				}

				Legend(g, plot, series.Select(s => s.Name).ToList(), series.Select(s => s.Dashed).ToList());
				bmp.Save(path, ImageFormat.Png);
			}
			return path;
		}

		/// <summary>Profile over stories: y is the storey index, value along x.</summary>
		public static string StoryProfile(string path, string xLabel, IList<string> storiesBottomUp,
			IList<Series> series, IList<KeyValuePair<string, float>> limits = null)
		{
			if (storiesBottomUp.Count == 0 || series.Count == 0) return null;

			var all = series.SelectMany(s => s.Points.Select(p => p.X)).ToList();
			if (limits != null) all.AddRange(limits.Select(l => l.Value));
			// The check is reached when every series has no points and there are no limits.
			if (all.Count == 0) return null;

			// Limit values count toward the x range, so a limit larger than every data value still
			// shows.
			float x0 = 0, x1 = Nice(all.Max() * 1.10f);
			// A half-step margin keeps the bottom and top storeys inside the frame; with 10
			// storeys the range is -0.5 to 9.5. Point Y values are therefore storey indices.
			float y0 = -0.5f, y1 = storiesBottomUp.Count - 0.5f;

			using (var bmp = new Bitmap(W, H))
			using (var g = Graphics.FromImage(bmp))
			{
				var plot = Frame(g, xLabel, null, x0, x1, y0, y1, storiesBottomUp);
				Func<PointF, PointF> T = p => new PointF(
					plot.Left + (p.X - x0) / (x1 - x0) * plot.Width,
					plot.Bottom - (p.Y - y0) / (y1 - y0) * plot.Height);

				if (limits != null)
					using (var font = new Font(FontName, 15f))
						foreach (var l in limits)
						{
							using (var pen = new Pen(Color.FromArgb(156, 0, 6), 3) { DashStyle = DashStyle.Dash })
							{
								PointF a = T(new PointF(l.Value, y0)), b = T(new PointF(l.Value, y1));
								g.DrawLine(pen, a, b);
								g.DrawString(l.Key, font, new SolidBrush(Color.FromArgb(156, 0, 6)), b.X + 4, b.Y + 4);
							}
						}

				for (int k = 0; k < series.Count; k++)
				{
					Color c = Palette[k % Palette.Length];
					PointF[] pp = series[k].Points.Select(T).ToArray();
					using (var pen = new Pen(c, 4) { DashStyle = series[k].Dashed ? DashStyle.Dash : DashStyle.Solid })
					{
						if (pp.Length >= 2) g.DrawLines(pen, pp);
						// Dots are always drawn here, so a one-point series still appears as a
						// dot.
						using (var b = new SolidBrush(c)) foreach (var p in pp) g.FillEllipse(b, p.X - 6, p.Y - 6, 12, 12);
					}
				}

				Legend(g, plot, series.Select(s => s.Name).ToList(), series.Select(s => s.Dashed).ToList());
				bmp.Save(path, ImageFormat.Png);
			}
			return path;
		}

		/// <summary>
		/// Every access enumerates the installed fonts, which is why Frame reads it once into face.
		/// </summary>
		private static string FontName
		{
			get
			{
				// Prefer Vazirmatn when installed, otherwise Tahoma.
				using (var fonts = new InstalledFontCollection())
					return fonts.Families.Any(f => f.Name == "Vazirmatn") ? "Vazirmatn" : "Tahoma";
			}
		}

		/// <summary>Draws white background, gridded plot frame and axis tick labels. Returns the plot rect in pixels.</summary>
		private static RectangleF Frame(Graphics g, string xLabel, string yLabel, float x0, float x1, float y0, float y1, IList<string> yNames = null)
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
			g.Clear(Color.White);
			string face = FontName;
			// When storey names label the y axis, the left margin widens from 130 to 190 pixels to
			// fit them.
			var plot = new RectangleF(yNames != null ? 190 : 130, 50, W - (yNames != null ? 190 : 130) - 50, 720);
			using (var grid = new Pen(Color.FromArgb(225, 225, 225), 1))
			using (var axis = new Pen(Color.FromArgb(89, 89, 89), 2))
			using (var tickFont = new Font(face, 16f))
			using (var labelFont = new Font(face, 19f, FontStyle.Bold))
			{
				// Six ticks split the x range into fifths. With a range of 0 to 10, the labels are
				// 0, 2, 4, 6, 8 and 10.
				for (int k = 0; k <= 5; k++)
				{
					float xv = x0 + (x1 - x0) * k / 5;
					float px = plot.Left + plot.Width * k / 5;
					g.DrawLine(grid, px, plot.Top, px, plot.Bottom);
					string s = Label(xv);
					var sz = g.MeasureString(s, tickFont);
					g.DrawString(s, tickFont, Brushes.Black, px - sz.Width / 2, plot.Bottom + 8);
				}

				if (yNames == null)
					for (int k = 0; k <= 5; k++)
					{
						float yv = y0 + (y1 - y0) * k / 5;
						float py = plot.Bottom - plot.Height * k / 5;
						g.DrawLine(grid, plot.Left, py, plot.Right, py);
						string s = Label(yv);
						var sz = g.MeasureString(s, tickFont);
						g.DrawString(s, tickFont, Brushes.Black, plot.Left - sz.Width - 8, py - sz.Height / 2);
					}
				else
				{
					// Storey labels are thinned to about 20 at most. With 45 storeys, step =
					// ceil(2.25) = 3, which labels indices 0, 3 and so on up to 42.
					int step = Math.Max(1, (int)Math.Ceiling(yNames.Count / 20.0));
					for (int k = 0; k < yNames.Count; k += step)
					{
						// This uses the same mapping as T, so the gridlines pass through the
						// storey points.
						float py = plot.Bottom - (k - y0) / (y1 - y0) * plot.Height;
						g.DrawLine(grid, plot.Left, py, plot.Right, py);
						var sz = g.MeasureString(yNames[k], tickFont);
						g.DrawString(yNames[k], tickFont, Brushes.Black, plot.Left - sz.Width - 8, py - sz.Height / 2);
					}
				}

				g.DrawRectangle(axis, plot.Left, plot.Top, plot.Width, plot.Height);

				if (!string.IsNullOrEmpty(xLabel))
				{
					var sz = g.MeasureString(xLabel, labelFont);
					g.DrawString(xLabel, labelFont, Brushes.Black, plot.Left + plot.Width / 2 - sz.Width / 2, plot.Bottom + 50);
				}
				if (!string.IsNullOrEmpty(yLabel))
				{
					// The title is rotated about a point 30 pixels from the left edge. Restore
					// undoes the transform before anything else is drawn.
					var state = g.Save();
					g.TranslateTransform(30, plot.Top + plot.Height / 2);
					g.RotateTransform(-90);
					var sz = g.MeasureString(yLabel, labelFont);
					g.DrawString(yLabel, labelFont, Brushes.Black, -sz.Width / 2, -sz.Height / 2);
					g.Restore(state);
				}
			}
			return plot;
		}

		private static void Legend(Graphics g, RectangleF plot, IList<string> names, IList<bool> dashed)
		{
			// The legend is skipped when there are no series, or when there is one series with an
			// empty name. A single named series still gets a legend.
			if (names.Count < 2 && (names.Count == 0 || string.IsNullOrEmpty(names[0]))) return;
			using (var font = new Font(FontName, 16f))
			{
				float y = plot.Top + 12;
				for (int k = 0; k < names.Count; k++)
				{
					var sz = g.MeasureString(names[k], font);
					// The position is computed per entry, so text right edges align 20 pixels
					// inside the plot, with a 48-pixel sample line to their left.
					float x = plot.Right - 20 - sz.Width - 60;
					using (var pen = new Pen(Palette[k % Palette.Length], 4) { DashStyle = dashed[k] ? DashStyle.Dash : DashStyle.Solid })
						g.DrawLine(pen, x, y + sz.Height / 2, x + 48, y + sz.Height / 2);
					g.DrawString(names[k], font, Brushes.Black, x + 56, y);
					y += sz.Height + 6;
				}
			}
		}

		/// <summary>Rounds up to 1/2/2.5/5/10 x 10^n.</summary>
		private static float Nice(float v)
		{
			if (v <= 0) return 1;
			// m is the power of ten at or below v. For v = 0.0137, m = 0.01 and f = 1.37, which
			// rounds up to 2, giving 0.02.
			double m = Math.Pow(10, Math.Floor(Math.Log10(v)));
			double f = v / m;
			// A value already on a step is kept, so 5 stays 5. Zero or negative input gives 1 (see
			// above).
			return (float)((f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10) * m);
		}

		/// <summary>
		/// Decimal places shrink as magnitude grows: 250.4 gives "250", 3.456 gives "3.46" and
		/// 0.1234 gives "0.123". The current culture's decimal separator is used.
		/// </summary>
		private static string Label(float v) =>
			Math.Abs(v) >= 100 ? v.ToString("0") : Math.Abs(v) >= 1 ? v.ToString("0.##") : v.ToString("0.###");
	}
}

using System;
using System.Collections.Generic;

// Plain polygon geometry.
public static class Geo
{
	/// <summary>Point-in-polygon (ray casting); polygon vertices as [x, y] pairs.</summary>
	public static bool Inside(double[] p, List<double[]> poly)
	{
		bool inside = false;
		int n = poly.Count;
		// j trails i, so the first pass tests the closing edge from the last vertex back to the
		// first.
		for (int i = 0, j = n - 1; i < n; j = i++)
		{
			var pi = poly[i]; var pj = poly[j];
			// The first test passes only when the edge's end heights differ, so the division never
			// meets a zero denominator.
			if ((pi[1] > p[1]) != (pj[1] > p[1]) && p[0] < (pj[0] - pi[0]) * (p[1] - pi[1]) / (pj[1] - pi[1]) + pi[0])
				inside = !inside;
		}
		return inside;
	}

	/// <summary>Distance from <paramref name="p"/> to segment (ax,ay)-(bx,by).</summary>
	public static double SegDist(double[] p, double ax, double ay, double bx, double by)
	{
		double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
		// t is clamped to 0..1 so the nearest point stays on the segment; a near-zero-length
		// segment measures to (ax, ay).
		double t = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((p[0] - ax) * dx + (p[1] - ay) * dy) / len2));
		double px = ax + t * dx - p[0], py = ay + t * dy - p[1];
		return Math.Sqrt(px * px + py * py);
	}

	/// <summary>Distance from <paramref name="p"/> to the nearest polygon edge.</summary>
	public static double PolyDist(double[] p, List<double[]> poly)
	{
		// An empty polygon returns double.MaxValue.
		double d = double.MaxValue;
		for (int i = 0; i < poly.Count; i++)
		{
			var a = poly[i]; var b = poly[(i + 1) % poly.Count];
			d = Math.Min(d, SegDist(p, a[0], a[1], b[0], b[1]));
		}
		return d;
	}
}

/*
 * Lays out ground-floor parking on a rasterised land area. For plan directions 0° and 90°, and for
 * offsets across one module in 0.5 m steps, it sweeps stall-width slices along the direction,
 * placing an aisle and then stalls on either side wherever all sample points are free. The trial
 * with the most stalls wins. The result is then given a size class, and its entrance count is the
 * number of outside zones touching the land grown by 5 cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>چیدمانِ پارکینگِ همکف: شمارِ خودرو، رده، زاویهٔ راهرو، ورودی‌ها و خودِ جای‌پارک‌ها و راهروها.</summary>
public class ParkingResult
{
    public int Cars;
    public string SizeClass;
    public double AngleDeg;
    public int Entrances;
    /// <summary>
    /// Aisles and Stalls are rectangles with four corners each, in world coordinates.
    /// </summary>
    public List<List<P>> Aisles = new List<List<P>>();
    public List<List<P>> Stalls = new List<List<P>>();
}

/// <summary>
/// جای‌پارکِ ۲٫۵×۵ در دو سوی راهروی ۵ متری (مبحث ۴ بند ۴-۵-۱۰-۲) روی ردپای همکف؛
/// جای‌پارکی که با ستون (با نازک‌کاری)، دیوار، پله یا داکت برخورد کند کنار می‌رود.
/// </summary>
public static class Parking
{
    public static ParkingResult Count(Raster land, List<List<P>> blocked, List<Column> cols, List<ShearWall> walls, double finish, List<List<P>> outside)
    {
        ParkingResult best = null;
        var onLand = new List<P>();
        // The world positions of the occupied cells are used only to find the extent along u and
        // v.
        for (int y = 0; y < land.H; y++) for (int x = 0; x < land.W; x++) if (land.Px[y * land.W + x] != 0) onLand.Add(land.World(x, y));
        // Empty land gives zero cars, the smallest size class and no rectangles.
        if (onLand.Count == 0) return new ParkingResult { SizeClass = Size(0) };
        // A point is free when it is on land and outside every blocked polygon, every column
        // (grown by finish) and every wall band of half thickness plus finish.
        Func<P, bool> free = p => land.At(p) != 0 && !blocked.Any(b => Geo.InPolygon(b, p))
            && !cols.Any(c => InColumn(c, p, finish)) && !walls.Any(w => Geo.SegDist(p, w.A, w.B) < w.T / 2 + finish);
        foreach (double deg in new[] { 0.0, 90.0 })
        {
            double a = deg * Math.PI / 180;
            P u = new P(Math.Cos(a), Math.Sin(a)), v = new P(-u.Y, u.X);
            double u0 = onLand.Min(p => Dot(p, u)), u1 = onLand.Max(p => Dot(p, u)), v0 = onLand.Min(p => Dot(p, v)), v1 = onLand.Max(p => Dot(p, v));
            // One module is a stall depth, an aisle and a second stall depth, so shifting up to
            // one module tries every band alignment.
            double module = 2 * Codes.StallL + Codes.AisleMedium;
            for (double shift = 0; shift < module; shift += 0.5)
            {
                var r = new ParkingResult { AngleDeg = deg };
                // s is the start of the lower stall band; a band group is tried only while its
                // aisle ends within v1 plus one stall depth.
                for (double s = v0 - Codes.StallL + shift; s + Codes.StallL + Codes.AisleMedium <= v1 + Codes.StallL; s += module)
                {
                    double a0 = s + Codes.StallL, a1 = a0 + Codes.AisleMedium;   // aisle band across v
                    for (double t = u0; t + Codes.StallW <= u1 + 1e-9; t += Codes.StallW)
                    {
                        // A slice is used only when its aisle is clear, and each stall band is
                        // then tested on its own.
                        if (!Clear(free, u, v, t, t + Codes.StallW, a0, a1)) continue;
                        bool any = false;
                        foreach (var band in new[] { new[] { s, a0 }, new[] { a1, a1 + Codes.StallL } })
                            if (Clear(free, u, v, t, t + Codes.StallW, band[0], band[1])) { r.Stalls.Add(Rect(u, v, t, t + Codes.StallW, band[0], band[1])); any = true; }
                        // The aisle slice is kept only when at least one adjoining stall fits.
                        if (any) r.Aisles.Add(Rect(u, v, t, t + Codes.StallW, a0, a1));
                    }
                }
                r.Cars = r.Stalls.Count;
                // The strict comparison keeps the earliest trial on a tie.
                if (best == null || r.Cars > best.Cars) best = r;
            }
        }
        best.SizeClass = Size(best.Cars);
        var footprint = land.Dilate(5);
        // A null zone list counts zero entrances.
        best.Entrances = (outside ?? new List<List<P>>()).Count(z => z.Any(p => footprint.At(p) != 0));
        return best;
    }

    /// <summary>
    /// The four classes cover 0–3, 4–25, 26–150 and more than 150 cars.
    /// </summary>
    static string Size(int cars) { return cars <= 3 ? "خیلی کوچک" : cars <= 25 ? "کوچک" : cars <= 150 ? "متوسط" : "بزرگ"; }

    static double Dot(P a, P b) { return a.X * b.X + a.Y * b.Y; }

    static P At(P u, P v, double s, double t) { return u * s + v * t; }

    static List<P> Rect(P u, P v, double s0, double s1, double t0, double t1)
    {
        return new List<P> { At(u, v, s0, t0), At(u, v, s1, t0), At(u, v, s1, t1), At(u, v, s0, t1) };
    }

    /// <summary>Every sample point of the rectangle, 25 cm apart, is free.</summary>
    static bool Clear(Func<P, bool> free, P u, P v, double s0, double s1, double t0, double t1)
    {
        // Sampling starts 0.1 m inside and steps 0.25 m; a 2.5 m width gives 10 samples, from 0.1
        // to 2.35.
        for (double s = s0 + 0.1; s < s1; s += 0.25)
            for (double t = t0 + 0.1; t < t1; t += 0.25)
                if (!free(At(u, v, s, t))) return false;
        return true;
    }

    static bool InColumn(Column c, P p, double finish)
    {
        // Each column side is at least 0.3 m, and finish is added on each side before the point is
        // turned into the column's axes.
        double hb = Math.Max(c.B, 0.3) / 2 + finish, hh = Math.Max(c.H, 0.3) / 2 + finish;
        P d = Geo.Rotate(p - c.C, -c.Ang);
        return Math.Abs(d.X) <= hb && Math.Abs(d.Y) <= hh;
    }
}

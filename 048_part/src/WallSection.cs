using System;

/// <summary>
/// مشخصاتِ مقطعِ دیوار: طول، ضخامت، مصالح و آرماتورِ لبه‌ها.
/// </summary>
public class WallSection
{
    public double H;              // طولِ دیوار
    public double B;              // ضخامت
    public double Edge = 60;      // ضخامتِ نوار لایه‌ای
    public int N2;
    public int N3 = 2;
    public double Fc;
    public double Fy;
    public double As;             // مجموعِ سطحِ مقطعِ آرماتورِ هر لبه

    public double Ag { get { return B * H; } }

    public static WallSection Of(double L, double t, double rho, double fc, double fy)
    {
        // N2 is at least 2. Math.Round rounds halves to even, so L = 625 gives 2.5 → 2 → N2 = 3,
        // and L = 1000 gives 5.
        int n2 = Math.Max(2, (int)Math.Round(L / 250) + 1);
        // As = rho·L·t. For example, 0.01 × 2000 × 200 = 4000.
        return new WallSection { H = L, B = t, N2 = n2, Fc = fc, Fy = fy, As = rho * L * t };
    }
}

/// <summary>
/// خاکِ پشتِ دیوارِ حائل: فشارِ سکون K0·(γ·z + q) و فشارِ لرزه‌ایِ افزوده ΔK·γ·(H − z) (مثلثِ وارونه)
/// در عمقِ z زیرِ ترازِ زمین (ZGround)؛ دیوار در نوارهای حداکثر StripMax بار می‌گیرد.
/// </summary>
public class SoilDesign
{
    public double K0, Gamma, Q, PhiDeg, ZGround;
    public double StripMax = 0.75;
    public bool Seismic;
    public double DeltaK;

    public double AtRest(double z) { return z <= 0 ? 0 : K0 * (Gamma * z + Q); }

    public double Quake(double z) { return !Seismic || z <= 0 || z > ZGround ? 0 : DeltaK * Gamma * (ZGround - z); }
}

/// <summary>گزینه‌های ترکیب‌های بارِ CodeCombos.Write.</summary>
public class ComboOptions
{
    public double Rho = 1;
    public bool Spectral, Orthogonal, Soil, SoilQuake, Cantilever, Asd, Service, Edition4, VerticalInCombos;
    /// <summary>Upward factors of D and L in U8-EVup.</summary>
    public double CantileverUpD, CantileverUpL;
}

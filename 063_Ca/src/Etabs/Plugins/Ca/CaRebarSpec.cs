/*
 * Stores one bar size unchanged and without validation, through a constructor taking five values.
 * The private setters keep the values fixed afterwards, and units follow the property suffixes:
 * millimetres, square millimetres and kilograms per metre.
 */
namespace Etabs.Plugins.Ca
{
    /// <summary>Rebar size data: designation, size number, nominal diameter, area and mass.</summary>
    public sealed class CaRebarSpec
    {
        public string Designation { get; private set; }
        public int SizeNumber { get; private set; }
        public double NominalDiameterMm { get; private set; }
        public double AreaMm2 { get; private set; }
        public double MassKgPerM { get; private set; }

        public CaRebarSpec(string designation, int sizeNumber, double nominalDiameterMm, double areaMm2, double massKgPerM)
        {
            Designation = designation;
            SizeNumber = sizeNumber;
            NominalDiameterMm = nominalDiameterMm;
            AreaMm2 = areaMm2;
            MassKgPerM = massKgPerM;
        }
    }
}

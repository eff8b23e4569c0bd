/*
 * Holds one reinforcing-bar size as a fixed record: its designation, size number, nominal diameter
 * in millimetres, area in square millimetres and mass in kilograms per metre. The constructor sets
 * all of them once and does not check them.
 */
namespace Etabs.Plugins.Ca
{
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

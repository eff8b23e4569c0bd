public class FdSafeOptions
{
    public double Ks, FloorDead, FloorLive, SoilOver;
    public double Fc = 25, Fy = 400, CoverBot = 0.075, CoverTop = 0.05;
    public bool Visible = true;                      // نمایشِ رابطِ کاربری SAFE
    public string ExePath = "";                      // مسیرِ SAFE.exe
    public bool WallStiffness = true;
    public double EdgeKsFactor = 2.0;                // ضریبِ Ks لبه
    /// <summary>
    /// In FdPunch.Check any value but none and cap tries stirrups first, then a cap.
    /// </summary>
    public string ShearRemedy = "auto";              // none | auto | stirrups | cap
}

// Stand-in for the ETABS 2016 API: the enums the bridge plug-in uses, names only.
namespace ETABS2016
{
    public enum eUnits { lb_in_F, lb_ft_F, kip_in_F, kip_ft_F, kN_mm_C, kN_m_C, kgf_mm_C, kgf_m_C, N_mm_C, Ton_m_C, kN_cm_C, kgf_cm_C, Ton_cm_C }
    public enum eItemType { Objects }
    public enum eShellType { ShellThin, ShellThick }
    public enum eWallPropType { Specified }
    public enum eSlabType { Slab }
    public enum eFrameDesignOrientation { Null, Column, Beam, Brace }
    public enum eAreaDesignOrientation { Null, Wall, Floor }
    public enum eCNameType { LoadCase, LoadCombo }
}

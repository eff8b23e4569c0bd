// Stand-in for the ETABS API: the e* enumerations, with the real API's numeric values.
namespace ETABSv1
{
    public enum eUnits
    {
        lb_in_F = 1, lb_ft_F = 2, kip_in_F = 3, kip_ft_F = 4, kN_mm_C = 5, kN_m_C = 6, kgf_mm_C = 7, kgf_m_C = 8,
        N_mm_C = 9, N_m_C = 10, Ton_mm_C = 11, Ton_m_C = 12, kN_cm_C = 13, kgf_cm_C = 14, N_cm_C = 15, Ton_cm_C = 16
    }

    public enum eItemType { Objects = 0, Group = 1, SelectedObjects = 2, Objectwise = Objects }

    public enum eItemTypeElm { ObjectElm = 0, Element = 1, GroupElm = 2, SelectionElm = 3 }

    public enum eFramePropType
    {
        I = 1, Channel = 2, T = 3, Angle = 4, DblAngle = 5, Box = 6, Pipe = 7, Rectangular = 8, Circle = 9, General = 10,
        DbChannel = 11, Auto = 12, SD = 13, Variable = 14, Joist = 15, Bridge = 16, Cold_C = 17, Cold_2C = 18, Cold_Z = 19,
        Cold_L = 20, Cold_2L = 21, Cold_Hat = 22, BuiltupICoverplate = 23, PCCGirderI = 24, PCCGirderU = 25,
        BuiltupIHybrid = 26, BuiltupUHybrid = 27, Concrete_L = 28, FilledTube = 29, FilledPipe = 30, EncasedRectangle = 31,
        EncasedCircle = 32, BucklingRestrainedBrace = 33, CoreBrace_BRB = 34, ConcreteTee = 35, ConcreteBox = 36,
        ConcretePipe = 37, ConcreteCross = 38, SteelPlate = 39, SteelRod = 40, PCCGirderSuperT = 41, Cold_Box = 42,
        Cold_I = 43, Cold_Pipe = 44, Cold_T = 45, Trapezoidal = 46, PCCGirderBox = 47
    }

    public enum eMatType { Steel = 1, Concrete = 2, NoDesign = 3, Aluminum = 4, ColdFormed = 5, Rebar = 6, Tendon = 7, Masonry = 8 }

    public enum eLoadPatternType
    {
        Dead = 1, SuperDead = 2, Live = 3, ReduceLive = 4, Quake = 5, Wind = 6, Snow = 7, Other = 8, Move = 9,
        Temperature = 10, Rooflive = 11, Notional = 12, PatternLive = 13, Wave = 14, Braking = 15, Centrifugal = 16,
        Friction = 17, Ice = 18, WindOnLiveLoad = 19, HorizontalEarthPressure = 20, VerticalEarthPressure = 21,
        EarthSurcharge = 22, DownDrag = 23, VehicleCollision = 24, VesselCollision = 25, TemperatureGradient = 26,
        Settlement = 27, Shrinkage = 28, Creep = 29, WaterloadPressure = 30, LiveLoadSurcharge = 31, LockedInForces = 32,
        PedestrianLL = 33, Prestress = 34, Hyperstatic = 35, Bouyancy = 36, StreamFlow = 37, Impact = 38, Construction = 39,
        QuakeDrift = 61, ApproxQuakeDrift = 62, WindDrift = 63,
        // older (ETABS 2013-2016) names of the same values
        LTYPE_DEAD = 1, LTYPE_SUPERDEAD = 2, LTYPE_LIVE = 3, LTYPE_REDUCELIVE = 4, LTYPE_QUAKE = 5, LTYPE_WIND = 6,
        LTYPE_SNOW = 7, LTYPE_OTHER = 8, LTYPE_ROOFLIVE = 11
    }

    public enum eLoadCaseType
    {
        LinearStatic = 1, NonlinearStatic = 2, Modal = 3, ResponseSpectrum = 4, LinearHistory = 5, NonlinearHistory = 6,
        LinearDynamic = 7, NonlinearDynamic = 8, MovingLoad = 9, Buckling = 10, SteadyState = 11,
        PowerSpectralDensity = 12, LinearStaticMultiStep = 13, HyperStatic = 14, ExternalResults = 15,
        StagedConstruction = 16, NonlinearStagedConstruction = 17
    }

    public enum eCNameType { LoadCase = 0, LoadCombo = 1 }

    public enum eShellType { ShellThin = 1, ShellThick = 2, Membrane = 3, Layered = 6 }

    public enum eSlabType { Slab = 0, Drop = 1, Stiff = 2, Ribbed = 3, Waffle = 4, Mat = 5, Footing = 6 }

    public enum eDeckType { Filled = 0, Unfilled = 1, SolidSlab = 2 }

    public enum eWallPropType { Specified = 1, AutoSelectList = 2 }

    public enum eDiaphragmOption { Disconnect = 1, FromShellObject = 2, DefinedDiaphragm = 3 }

    public enum eFrameDesignOrientation { Column = 1, Beam = 2, Brace = 3, Null = 4, Other = 5 }

    public enum eAreaDesignOrientation { Wall = 1, Floor = 2, Ramp_DO_NOT_USE = 3, Null = 4, Other = 5 }
}

// Stand-in for the ETABS API: cPropMaterial, on "Material Properties - General" (Material, Type, ...), "... - Basic Mechanical
// Properties" (UnitWeight, UnitMass, E1, G12, U12, A1), "... - Steel Data", "... - Concrete Data", "... - Rebar Data", and the
// "Mass Source Definition". Stresses are force/length², weights force/length³, in model units in the tables.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cPropMaterial
    {
        readonly cSapModel _sap;
        internal cPropMaterial(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        List<string> Gen(string name)
        {
            var t = M.Table(Schema.MatGeneral);
            return t == null || string.IsNullOrWhiteSpace(name) ? null : t.Find("Material", name.Trim());
        }

        /// <summary>A material's row in a data table (created when the material exists).</summary>
        List<string> Data(string table, string name, bool create)
        {
            if (Gen(name) == null) return null;
            var t = M.Table(table, create);
            if (t == null) return null;
            return create ? t.Upsert("Material", name) : t.Find("Material", name);
        }

        internal static eMatType ParseType(string s)
        {
            string k = TableData.Norm(s);
            foreach (eMatType t in Enum.GetValues(typeof(eMatType))) if (TableData.Norm(t.ToString()) == k) return t;
            return eMatType.NoDesign;
        }

        static string TypeText(eMatType t) { return t == eMatType.NoDesign ? "NoDesign" : t.ToString(); }

        /// <summary>Gravity in model length units per s².</summary>
        double G { get { return 9.80665 / UnitsInfo.Length(M.Units); } }

        /// <summary>
        /// Color -1 is stored and returned as -1 in this stub, while the ETABS API takes -1 as a
        /// request to pick a display color itself.
        /// </summary>
        public int SetMaterial(string Name, eMatType MatType, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || !Enum.IsDefined(typeof(eMatType), MatType)) return 1;
            var t = M.Table(Schema.MatGeneral, true);
            var r = t.Upsert("Material", Name.Trim());
            t.Set(r, "Type", TypeText(MatType));
            t.Set(r, "SymType", "Isotropic");
            t.Set(r, "Color", Color.ToString(ModelStore.CI));
            if (!string.IsNullOrEmpty(GUID) || t.Get(r, "GUID") == "") t.Set(r, "GUID", string.IsNullOrEmpty(GUID) ? Guid.NewGuid().ToString() : GUID);
            t.Set(r, "Notes", Notes ?? "");
            Data(Schema.MatMech, Name, true);
            M.Touch();
            return 0;
        }

        public int GetMaterial(string Name, ref eMatType MatType, ref int Color, ref string Notes, ref string GUID)
        {
            var r = Gen(Name);
            if (r == null) return 1;
            var t = M.Table(Schema.MatGeneral);
            MatType = ParseType(t.Get(r, "Type")); Color = (int)t.Num(r, "Color"); Notes = t.Get(r, "Notes"); GUID = t.Get(r, "GUID");
            return 0;
        }

        /// <summary>Material names, all or of one type (MatType 0 = all).</summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName, eMatType MatType = (eMatType)0)
        {
            var t = M.Table(Schema.MatGeneral);
            MyName = t == null ? new string[0] : t.Rows.Where(r => (int)MatType == 0 || ParseType(t.Get(r, "Type")) == MatType)
                .Select(r => t.Get(r, "Material")).Where(n => n != "").ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        /// <summary>
        /// Temp is ignored in this stub and by every other method here that takes it, so each
        /// material keeps one set of values. The ETABS API applies these values at that temperature
        /// for temperature-dependent materials.
        /// </summary>
        public int SetMPIsotropic(string Name, double E, double U, double A, double Temp = 0)
        {
            var r = Data(Schema.MatMech, Name, true);
            if (r == null || E <= 0) return 1;
            var t = M.Table(Schema.MatMech);
            double e = M.In(E, -2, 1);
            t.Set(r, "E1", e); t.Set(r, "U12", U); t.Set(r, "A1", M.In(A, 0, 0, -1)); t.Set(r, "G12", e / (2 * (1 + U)));
            M.Touch();
            return 0;
        }

        public int GetMPIsotropic(string Name, ref double E, ref double U, ref double A, ref double G, double Temp = 0)
        {
            var r = Data(Schema.MatMech, Name, false);
            if (r == null) return 1;
            var t = M.Table(Schema.MatMech);
            E = M.Out(t.Num(r, "E1", "E"), -2, 1); U = t.Num(r, "U12", "U"); A = M.Out(t.Num(r, "A1", "A"), 0, 0, -1);
            G = t.Has(r, "G12") ? M.Out(t.Num(r, "G12"), -2, 1) : E / (2 * (1 + U));
            return 0;
        }

        /// <summary>MyOption 1: Value is weight per volume; 2: mass per volume. The other follows (m = w / g).</summary>
        public int SetWeightAndMass(string Name, int MyOption, double Value, double Temp = 0)
        {
            var r = Data(Schema.MatMech, Name, true);
            if (r == null || (MyOption != 1 && MyOption != 2)) return 1;
            var t = M.Table(Schema.MatMech);
            double w, m;
            if (MyOption == 1) { w = M.In(Value, -3, 1); m = w / G; }
            else { m = M.In(Value, -4, 1); w = m * G; }
            t.Set(r, "UnitWeight", w); t.Set(r, "UnitMass", m);
            M.Touch();
            return 0;
        }

        public int GetWeightAndMass(string Name, ref double W, ref double M_, double Temp = 0)
        {
            var r = Data(Schema.MatMech, Name, false);
            if (r == null) return 1;
            var t = M.Table(Schema.MatMech);
            W = M.Out(t.Num(r, "UnitWeight"), -3, 1);
            M_ = M.Out(t.Has(r, "UnitMass") ? t.Num(r, "UnitMass") : t.Num(r, "UnitWeight") / G, -4, 1);
            return 0;
        }

        public int SetOSteel_1(string Name, double Fy, double Fu, double EFy, double EFu, int SSType, int SSHysType, double StrainAtHardening,
            double StrainAtMaxStress, double StrainAtRupture, double FinalSlope, double Temp = 0)
        {
            var r = Data(Schema.MatSteel, Name, true);
            if (r == null || Fy <= 0 || Fu < Fy) return 1;
            var t = M.Table(Schema.MatSteel);
            t.Set(r, "Fy", M.In(Fy, -2, 1)); t.Set(r, "Fu", M.In(Fu, -2, 1)); t.Set(r, "Fye", M.In(EFy, -2, 1)); t.Set(r, "Fue", M.In(EFu, -2, 1));
            t.Set(r, "SSCurveOpt", SSType.ToString(ModelStore.CI)); t.Set(r, "SSHysType", SSHysType.ToString(ModelStore.CI));
            t.Set(r, "SHard", StrainAtHardening); t.Set(r, "SMax", StrainAtMaxStress); t.Set(r, "SRup", StrainAtRupture); t.Set(r, "FinalSlope", FinalSlope);
            M.Touch();
            return 0;
        }

        public int GetOSteel_1(string Name, ref double Fy, ref double Fu, ref double EFy, ref double EFu, ref int SSType, ref int SSHysType,
            ref double StrainAtHardening, ref double StrainAtMaxStress, ref double StrainAtRupture, ref double FinalSlope, double Temp = 0)
        {
            var r = Data(Schema.MatSteel, Name, false);
            if (r == null) return 1;
            var t = M.Table(Schema.MatSteel);
            Fy = M.Out(t.Num(r, "Fy"), -2, 1); Fu = M.Out(t.Num(r, "Fu"), -2, 1);
            EFy = t.Has(r, "Fye") ? M.Out(t.Num(r, "Fye"), -2, 1) : Fy; EFu = t.Has(r, "Fue") ? M.Out(t.Num(r, "Fue"), -2, 1) : Fu;
            SSType = (int)t.Num(r, "SSCurveOpt"); SSHysType = (int)t.Num(r, "SSHysType");
            StrainAtHardening = t.Num(r, "SHard"); StrainAtMaxStress = t.Num(r, "SMax"); StrainAtRupture = t.Num(r, "SRup"); FinalSlope = t.Num(r, "FinalSlope");
            return 0;
        }

        public int GetOSteel(string Name, ref double Fy, ref double Fu, ref double EFy, ref double EFu, ref int SSType, ref int SSHysType,
            ref double StrainAtHardening, ref double StrainAtMaxStress, ref double StrainAtRupture, double Temp = 0)
        {
            double slope = 0;
            return GetOSteel_1(Name, ref Fy, ref Fu, ref EFy, ref EFu, ref SSType, ref SSHysType, ref StrainAtHardening, ref StrainAtMaxStress, ref StrainAtRupture, ref slope, Temp);
        }

        public int SetOConcrete_1(string Name, double Fc, bool IsLightweight, double FcsFactor, int SSType, int SSHysType, double StrainAtFc,
            double StrainUltimate, double FinalSlope, double FrictionAngle = 0, double DilatationalAngle = 0, double Temp = 0)
        {
            var r = Data(Schema.MatConcrete, Name, true);
            if (r == null || Fc <= 0) return 1;
            var t = M.Table(Schema.MatConcrete);
            t.Set(r, "Fc", M.In(Fc, -2, 1)); t.Set(r, "LtWtConc", ModelStore.YesNo(IsLightweight));
            if (IsLightweight) t.Set(r, "LtWtFact", FcsFactor);
            t.Set(r, "SSCurveOpt", SSType.ToString(ModelStore.CI)); t.Set(r, "SSHysType", SSHysType.ToString(ModelStore.CI));
            t.Set(r, "SFc", StrainAtFc); t.Set(r, "SCap", StrainUltimate); t.Set(r, "FinalSlope", FinalSlope);
            t.Set(r, "FAngle", FrictionAngle); t.Set(r, "DAngle", DilatationalAngle);
            M.Touch();
            return 0;
        }

        /// <summary>As SetOConcrete_1 without the final slope.</summary>
        public int SetOConcrete(string Name, double Fc, bool IsLightweight, double FcsFactor, int SSType, int SSHysType, double StrainAtFc,
            double StrainUltimate, double FrictionAngle = 0, double DilatationalAngle = 0, double Temp = 0)
        {
            return SetOConcrete_1(Name, Fc, IsLightweight, FcsFactor, SSType, SSHysType, StrainAtFc, StrainUltimate, 0, FrictionAngle, DilatationalAngle, Temp);
        }

        public int GetOConcrete_1(string Name, ref double Fc, ref bool IsLightweight, ref double FcsFactor, ref int SSType, ref int SSHysType,
            ref double StrainAtFc, ref double StrainUltimate, ref double FinalSlope, ref double FrictionAngle, ref double DilatationalAngle, double Temp = 0)
        {
            var r = Data(Schema.MatConcrete, Name, false);
            if (r == null) return 1;
            var t = M.Table(Schema.MatConcrete);
            Fc = M.Out(t.Num(r, "Fc"), -2, 1); IsLightweight = ModelStore.IsYes(t.Get(r, "LtWtConc")); FcsFactor = t.Num(r, "LtWtFact");
            SSType = (int)t.Num(r, "SSCurveOpt"); SSHysType = (int)t.Num(r, "SSHysType");
            StrainAtFc = t.Num(r, "SFc"); StrainUltimate = t.Num(r, "SCap"); FinalSlope = t.Num(r, "FinalSlope");
            FrictionAngle = t.Num(r, "FAngle"); DilatationalAngle = t.Num(r, "DAngle");
            return 0;
        }

        /// <summary>As GetOConcrete_1 without the final slope.</summary>
        public int GetOConcrete(string Name, ref double Fc, ref bool IsLightweight, ref double FcsFactor, ref int SSType, ref int SSHysType,
            ref double StrainAtFc, ref double StrainUltimate, ref double FrictionAngle, ref double DilatationalAngle, double Temp = 0)
        {
            double slope = 0;
            return GetOConcrete_1(Name, ref Fc, ref IsLightweight, ref FcsFactor, ref SSType, ref SSHysType, ref StrainAtFc, ref StrainUltimate, ref slope, ref FrictionAngle, ref DilatationalAngle, Temp);
        }

        public int SetORebar_1(string Name, double Fy, double Fu, double EFy, double EFu, int SSType, int SSHysType, double StrainAtHardening,
            double StrainUltimate, double FinalSlope, bool UseCaltransSSDefaults, double Temp = 0)
        {
            var r = Data(Schema.MatRebar, Name, true);
            if (r == null || Fy <= 0 || Fu < Fy) return 1;
            var t = M.Table(Schema.MatRebar);
            t.Set(r, "Fy", M.In(Fy, -2, 1)); t.Set(r, "Fu", M.In(Fu, -2, 1)); t.Set(r, "Fye", M.In(EFy, -2, 1)); t.Set(r, "Fue", M.In(EFu, -2, 1));
            t.Set(r, "SSCurveOpt", SSType.ToString(ModelStore.CI)); t.Set(r, "SSHysType", SSHysType.ToString(ModelStore.CI));
            t.Set(r, "SHard", StrainAtHardening); t.Set(r, "SCap", StrainUltimate); t.Set(r, "FinalSlope", FinalSlope);
            t.Set(r, "UseCTDef", ModelStore.YesNo(UseCaltransSSDefaults));
            M.Touch();
            return 0;
        }

        /// <summary>As SetORebar_1 without the final slope.</summary>
        public int SetORebar(string Name, double Fy, double Fu, double EFy, double EFu, int SSType, int SSHysType, double StrainAtHardening,
            double StrainUltimate, bool UseCaltransSSDefaults, double Temp = 0)
        {
            return SetORebar_1(Name, Fy, Fu, EFy, EFu, SSType, SSHysType, StrainAtHardening, StrainUltimate, 0, UseCaltransSSDefaults, Temp);
        }

        /// <summary>As GetORebar_1 without the final slope.</summary>
        public int GetORebar(string Name, ref double Fy, ref double Fu, ref double EFy, ref double EFu, ref int SSType, ref int SSHysType,
            ref double StrainAtHardening, ref double StrainUltimate, ref bool UseCaltransSSDefaults, double Temp = 0)
        {
            double slope = 0;
            return GetORebar_1(Name, ref Fy, ref Fu, ref EFy, ref EFu, ref SSType, ref SSHysType, ref StrainAtHardening, ref StrainUltimate, ref slope, ref UseCaltransSSDefaults, Temp);
        }

        public int GetORebar_1(string Name, ref double Fy, ref double Fu, ref double EFy, ref double EFu, ref int SSType, ref int SSHysType,
            ref double StrainAtHardening, ref double StrainUltimate, ref double FinalSlope, ref bool UseCaltransSSDefaults, double Temp = 0)
        {
            var r = Data(Schema.MatRebar, Name, false);
            if (r == null) return 1;
            var t = M.Table(Schema.MatRebar);
            Fy = M.Out(t.Num(r, "Fy"), -2, 1); Fu = M.Out(t.Num(r, "Fu"), -2, 1);
            EFy = t.Has(r, "Fye") ? M.Out(t.Num(r, "Fye"), -2, 1) : Fy; EFu = t.Has(r, "Fue") ? M.Out(t.Num(r, "Fue"), -2, 1) : Fu;
            SSType = (int)t.Num(r, "SSCurveOpt"); SSHysType = (int)t.Num(r, "SSHysType");
            StrainAtHardening = t.Num(r, "SHard"); StrainUltimate = t.Num(r, "SCap"); FinalSlope = t.Num(r, "FinalSlope");
            UseCaltransSSDefaults = ModelStore.IsYes(t.Get(r, "UseCTDef"));
            return 0;
        }

        /// <summary>The (default) mass source "MsSrc1": element self mass, added mass, and load patterns with multipliers.</summary>
        public int SetMassSource_1(ref bool IncludeElements, ref bool IncludeAddedMass, ref bool IncludeLoads, int NumberLoads, ref string[] LoadPat, ref double[] SF)
        {
            if (!IncludeElements && !IncludeAddedMass && !IncludeLoads) return 1;
            var t = M.Table(Schema.MassSource, true);
            t.RemoveWhere(new[] { "Name" }, new[] { "MsSrc1" });
            int n = IncludeLoads ? Math.Max(1, NumberLoads) : 1;
            for (int i = 0; i < n; i++)
            {
                var r = t.NewRow();
                t.Set(r, "Name", "MsSrc1");
                if (i == 0)
                {
                    t.Set(r, "Elements", ModelStore.YesNo(IncludeElements)); t.Set(r, "Masses", ModelStore.YesNo(IncludeAddedMass));
                    t.Set(r, "Loads", ModelStore.YesNo(IncludeLoads)); t.Set(r, "IsDefault", "Yes");
                }
                if (IncludeLoads && i < NumberLoads && LoadPat != null && i < LoadPat.Length)
                {
                    t.Set(r, "LoadPattern", LoadPat[i]);
                    t.Set(r, "Multiplier", SF != null && i < SF.Length ? SF[i] : 1.0);
                }
            }
            M.Touch();
            return 0;
        }

        public int GetMassSource_1(ref bool IncludeElements, ref bool IncludeAddedMass, ref bool IncludeLoads, ref int NumberLoads, ref string[] LoadPat, ref double[] SF)
        {
            var t = M.Table(Schema.MassSource);
            if (t == null || t.Rows.Count == 0) { IncludeElements = true; IncludeAddedMass = true; IncludeLoads = false; NumberLoads = 0; LoadPat = new string[0]; SF = new double[0]; return 0; }
            var def = t.Rows.FirstOrDefault(r => ModelStore.IsYes(t.Get(r, "IsDefault"))) ?? t.Rows[0];
            string name = t.Get(def, "Name");
            var rows = t.Where(new[] { "Name" }, new[] { name }).ToList();
            IncludeElements = ModelStore.IsYes(t.Get(rows[0], "Elements")); IncludeAddedMass = ModelStore.IsYes(t.Get(rows[0], "Masses"));
            IncludeLoads = ModelStore.IsYes(t.Get(rows[0], "Loads"));
            var lr = rows.Where(r => t.Has(r, "LoadPattern")).ToList();
            NumberLoads = lr.Count; LoadPat = lr.Select(r => t.Get(r, "LoadPattern")).ToArray(); SF = lr.Select(r => t.Num(r, "Multiplier")).ToArray();
            return 0;
        }
    }
}

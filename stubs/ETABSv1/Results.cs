// Stand-in for the ETABS API: cAnalysisResults (SapModel.Results). Results.* members read the model file's result
// tables (served only while the model is analysed, see Analyze.cs), in present units.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cAnalysisResults
    {
        readonly cSapModel _sap;
        internal cAnalysisResults(cSapModel sap) { _sap = sap; Setup = new cAnalysisResultsSetup(sap); }
        ModelStore M { get { return _sap.Store; } }

        public cAnalysisResultsSetup Setup { get; private set; }

        /// <summary>Rows of a result table for the cases/combos selected for output (an empty selection reports none).</summary>
        internal List<List<string>> Selected(TableData t, string caseField = "Output Case")
        {
            return t == null ? new List<List<string>>() : t.Rows.Where(r => Setup.Selected(t.Get(r, caseField, "OutputCase", "Case"))).ToList();
        }

        /// <summary>Frame forces from "Element Forces - Frames" (rows of the frame's UniqueName, or its Label), present units.</summary>
        public int FrameForce(string Name, eItemTypeElm ItemTypeElm, ref int NumberResults, ref string[] Obj, ref double[] ObjSta, ref string[] Elm,
            ref double[] ElmSta, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum, ref double[] P, ref double[] V2,
            ref double[] V3, ref double[] T, ref double[] M2, ref double[] M3)
        {
            _sap.Alive();
            // one frame, or every frame of the group "All"
            bool all = ItemTypeElm == eItemTypeElm.GroupElm && string.Equals(Name, "All", StringComparison.OrdinalIgnoreCase);
            // Only the group "All" is expanded; any other name given with GroupElm, and any
            // ElementElm name, is looked up as a frame object name, whereas ETABS reports every
            // frame of the named group or the named element.
            var fs = all ? _sap.FrameObj.All().ToList() : new[] { _sap.FrameObj.Get(Name) }.Where(x => x != null).ToList();
            if (fs.Count == 0 || !M.Analyzed) return 1;
            var t = M.ResultTable("Element Forces - Frames");
            Func<List<string>, cFrameObj.Frame> of = r => fs.FirstOrDefault(f => string.Equals(t.Get(r, "Unique Name", "UniqueName"), f.Name, StringComparison.OrdinalIgnoreCase)
                || (!t.Has(r, "Unique Name", "UniqueName") && string.Equals(t.Get(r, "Frame", "Label"), f.Label, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(t.Get(r, "Story"), f.Story, StringComparison.OrdinalIgnoreCase)));
            var rows = Selected(t).Where(r => of(r) != null).ToList();
            NumberResults = rows.Count;
            Obj = rows.Select(r => of(r).Name).ToArray();
            Elm = rows.Select(r => { string e = t.Get(r, "Element"); return e == "" ? of(r).Name : e; }).ToArray();
            ObjSta = rows.Select(r => M.Out(t.Num(r, "Station"), 1)).ToArray();
            ElmSta = rows.Select(r => M.Out(t.Has(r, "Elem Station") ? t.Num(r, "Elem Station") : t.Num(r, "Station"), 1)).ToArray();
            LoadCase = rows.Select(r => t.Get(r, "Output Case", "OutputCase", "Case")).ToArray();
            StepType = rows.Select(r => t.Get(r, "Step Type", "StepType")).ToArray();
            StepNum = rows.Select(r => t.Num(r, "Step Number", "StepNum")).ToArray();
            P = rows.Select(r => M.Out(t.Num(r, "P"), 0, 1)).ToArray();
            V2 = rows.Select(r => M.Out(t.Num(r, "V2"), 0, 1)).ToArray();
            V3 = rows.Select(r => M.Out(t.Num(r, "V3"), 0, 1)).ToArray();
            T = rows.Select(r => M.Out(t.Num(r, "T"), 1, 1)).ToArray();
            M2 = rows.Select(r => M.Out(t.Num(r, "M2"), 1, 1)).ToArray();
            M3 = rows.Select(r => M.Out(t.Num(r, "M3"), 1, 1)).ToArray();
            return 0;
        }

        /// <summary>Rows of a joint result table for one point, or every point of the group "All" (selected cases only).</summary>
        int JointRows(string table, string Name, eItemTypeElm ItemTypeElm, out TableData t, out List<List<string>> rows,
            ref int NumberResults, ref string[] Obj, ref string[] Elm, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum)
        {
            // Unlike the other result readers, the joint readers never call Alive, so after ETABS
            // has exited they still answer instead of throwing as a dead COM object would.
            t = M.ResultTable(table); rows = null;
            // As in FrameForce, only "All" counts as a group; another group name is treated as a
            // point name, where ETABS would report the group's points.
            bool all = ItemTypeElm == eItemTypeElm.GroupElm && string.Equals(Name, "All", StringComparison.OrdinalIgnoreCase);
            if (!M.Analyzed || (!all && _sap.PointObj.Row(Name) == null)) return 1;
            var tt = t;
            rows = Selected(t).Where(r => all || string.Equals(tt.Get(r, "Unique Name", "UniqueName"), Name, StringComparison.OrdinalIgnoreCase)).ToList();
            NumberResults = rows.Count;
            Obj = rows.Select(r => tt.Get(r, "Unique Name", "UniqueName")).ToArray(); Elm = Obj.ToArray();
            LoadCase = rows.Select(r => tt.Get(r, "Output Case", "OutputCase", "Case")).ToArray();
            StepType = rows.Select(r => tt.Get(r, "Step Type", "StepType")).ToArray(); StepNum = rows.Select(r => tt.Num(r, "Step Number", "StepNum")).ToArray();
            return 0;
        }

        /// <summary>Joint displacements from "Joint Displacements" (Ux..Rz), present units.</summary>
        public int JointDispl(string Name, eItemTypeElm ItemTypeElm, ref int NumberResults, ref string[] Obj, ref string[] Elm, ref string[] LoadCase,
            ref string[] StepType, ref double[] StepNum, ref double[] U1, ref double[] U2, ref double[] U3, ref double[] R1, ref double[] R2, ref double[] R3)
        {
            TableData t; List<List<string>> rows;
            if (JointRows("Joint Displacements", Name, ItemTypeElm, out t, out rows, ref NumberResults, ref Obj, ref Elm, ref LoadCase, ref StepType, ref StepNum) != 0) return 1;
            U1 = rows.Select(r => M.Out(t.Num(r, "Ux", "U1"), 1)).ToArray(); U2 = rows.Select(r => M.Out(t.Num(r, "Uy", "U2"), 1)).ToArray();
            U3 = rows.Select(r => M.Out(t.Num(r, "Uz", "U3"), 1)).ToArray();
            R1 = rows.Select(r => t.Num(r, "Rx", "R1")).ToArray(); R2 = rows.Select(r => t.Num(r, "Ry", "R2")).ToArray(); R3 = rows.Select(r => t.Num(r, "Rz", "R3")).ToArray();
            return 0;
        }

        /// <summary>Joint reactions from "Joint Reactions" (FX..MZ), present units.</summary>
        public int JointReact(string Name, eItemTypeElm ItemTypeElm, ref int NumberResults, ref string[] Obj, ref string[] Elm, ref string[] LoadCase,
            ref string[] StepType, ref double[] StepNum, ref double[] F1, ref double[] F2, ref double[] F3, ref double[] M1, ref double[] M2, ref double[] M3)
        {
            TableData t; List<List<string>> rows;
            if (JointRows("Joint Reactions", Name, ItemTypeElm, out t, out rows, ref NumberResults, ref Obj, ref Elm, ref LoadCase, ref StepType, ref StepNum) != 0) return 1;
            F1 = rows.Select(r => M.Out(t.Num(r, "FX", "F1"), 0, 1)).ToArray(); F2 = rows.Select(r => M.Out(t.Num(r, "FY", "F2"), 0, 1)).ToArray();
            F3 = rows.Select(r => M.Out(t.Num(r, "FZ", "F3"), 0, 1)).ToArray();
            M1 = rows.Select(r => M.Out(t.Num(r, "MX", "M1"), 1, 1)).ToArray(); M2 = rows.Select(r => M.Out(t.Num(r, "MY", "M2"), 1, 1)).ToArray();
            M3 = rows.Select(r => M.Out(t.Num(r, "MZ", "M3"), 1, 1)).ToArray();
            return 0;
        }

        /// <summary>Modal periods from "Modal Periods And Frequencies" (Case, Mode, Period, Frequency, CircFreq, Eigenvalue), selected cases only.</summary>
        public int ModalPeriod(ref int NumberResults, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum, ref double[] Period,
            ref double[] Frequency, ref double[] CircFreq, ref double[] EigenValue)
        {
            _sap.Alive();
            if (!M.Analyzed) return 1;
            var t = M.ResultTable("Modal Periods And Frequencies");
            var rows = Selected(t, "Case");
            NumberResults = rows.Count;
            LoadCase = rows.Select(r => t.Get(r, "Case", "Output Case")).ToArray();
            StepType = rows.Select(r => "Mode").ToArray();
            StepNum = rows.Select(r => t.Num(r, "Mode", "Step Number")).ToArray();
            Period = rows.Select(r => t.Num(r, "Period")).ToArray();
            Frequency = rows.Select(r => t.Num(r, "Frequency")).ToArray();
            CircFreq = rows.Select(r => t.Num(r, "CircFreq")).ToArray();
            EigenValue = rows.Select(r => t.Num(r, "Eigenvalue")).ToArray();
            return 0;
        }

        /// <summary>Story drifts from "Story Drifts" (Story, Output Case, Direction, Drift, Label, X, Y, Z), selected cases only.</summary>
        public int StoryDrifts(ref int NumberResults, ref string[] Story, ref string[] LoadCase, ref string[] StepType, ref double[] StepNum,
            ref string[] Direction, ref double[] Drift, ref string[] Label, ref double[] X, ref double[] Y, ref double[] Z)
        {
            _sap.Alive();
            if (!M.Analyzed) return 1;
            var t = M.ResultTable("Story Drifts");
            var rows = Selected(t);
            NumberResults = rows.Count;
            Story = rows.Select(r => t.Get(r, "Story")).ToArray();
            LoadCase = rows.Select(r => t.Get(r, "Output Case", "OutputCase", "Case")).ToArray();
            StepType = rows.Select(r => t.Get(r, "Step Type", "StepType")).ToArray();
            StepNum = rows.Select(r => t.Num(r, "Step Number", "StepNum")).ToArray();
            Direction = rows.Select(r => t.Get(r, "Direction")).ToArray();
            Drift = rows.Select(r => t.Num(r, "Drift")).ToArray();
            Label = rows.Select(r => t.Get(r, "Label")).ToArray();
            X = rows.Select(r => M.Out(t.Num(r, "X"), 1)).ToArray();
            Y = rows.Select(r => M.Out(t.Num(r, "Y"), 1)).ToArray();
            Z = rows.Select(r => M.Out(t.Num(r, "Z"), 1)).ToArray();
            return 0;
        }

        /// <summary>Pier forces from "Pier Forces" (Story, Pier, Output Case, Location, P, V2, V3, T, M2, M3), selected cases only.</summary>
        public int PierForce(ref int NumberResults, ref string[] StoryName, ref string[] PierName, ref string[] LoadCase, ref string[] Location,
            ref double[] P, ref double[] V2, ref double[] V3, ref double[] T, ref double[] M2, ref double[] M3)
        {
            _sap.Alive();
            if (!M.Analyzed) return 1;
            var t = M.ResultTable("Pier Forces");
            var rows = Selected(t);
            NumberResults = rows.Count;
            StoryName = rows.Select(r => t.Get(r, "Story")).ToArray();
            PierName = rows.Select(r => t.Get(r, "Pier")).ToArray();
            LoadCase = rows.Select(r => t.Get(r, "Output Case", "OutputCase", "Case")).ToArray();
            Location = rows.Select(r => t.Get(r, "Location")).ToArray();
            P = rows.Select(r => M.Out(t.Num(r, "P"), 0, 1)).ToArray();
            V2 = rows.Select(r => M.Out(t.Num(r, "V2"), 0, 1)).ToArray();
            V3 = rows.Select(r => M.Out(t.Num(r, "V3"), 0, 1)).ToArray();
            T = rows.Select(r => M.Out(t.Num(r, "T"), 1, 1)).ToArray();
            M2 = rows.Select(r => M.Out(t.Num(r, "M2"), 1, 1)).ToArray();
            M3 = rows.Select(r => M.Out(t.Num(r, "M3"), 1, 1)).ToArray();
            return 0;
        }

        /// <summary>Shell forces from "Shell Stresses - Forces" rows of the area (UniqueName / Area), selected cases only; forces per length.</summary>
        public int AreaForceShell(string Name, eItemTypeElm ItemTypeElm, ref int NumberResults, ref string[] Obj, ref string[] Elm, ref string[] PointElm,
            ref string[] LoadCase, ref string[] StepType, ref double[] StepNum, ref double[] F11, ref double[] F22, ref double[] F12, ref double[] FMax,
            ref double[] FMin, ref double[] FAngle, ref double[] FVM, ref double[] M11, ref double[] M22, ref double[] M12, ref double[] MMax,
            ref double[] MMin, ref double[] MAngle, ref double[] V13, ref double[] V23, ref double[] VMax, ref double[] VAngle)
        {
            _sap.Alive();
            if (!M.Analyzed) return 1;
            var t = M.ResultTable("Shell Stresses - Forces");
            // Every item type other than ObjectElm returns the rows of all areas, ignoring Name,
            // whereas ETABS limits ElementElm to that element and GroupElm to that group's areas.
            bool all = ItemTypeElm != eItemTypeElm.ObjectElm;
            var rows = Selected(t).Where(r => all || string.Equals(t.Get(r, "Unique Name", "UniqueName", "Area"), Name ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            Func<string, int, int, double[]> col = (f, l, fo) => rows.Select(r => M.Out(t.Num(r, f), l, fo)).ToArray();
            NumberResults = rows.Count;
            Obj = rows.Select(r => t.Get(r, "Unique Name", "UniqueName", "Area")).ToArray();
            Elm = rows.Select(r => t.Get(r, "Element", "AreaElem")).ToArray();
            PointElm = rows.Select(r => t.Get(r, "Point", "PointElem")).ToArray();
            LoadCase = rows.Select(r => t.Get(r, "Output Case", "OutputCase", "Case")).ToArray();
            StepType = rows.Select(r => t.Get(r, "Step Type", "StepType")).ToArray();
            StepNum = rows.Select(r => t.Num(r, "Step Number", "StepNum")).ToArray();
            F11 = col("F11", -1, 1); F22 = col("F22", -1, 1); F12 = col("F12", -1, 1); FMax = col("FMax", -1, 1); FMin = col("FMin", -1, 1);
            FAngle = col("FAngle", 0, 0); FVM = col("FVM", -1, 1);
            M11 = col("M11", 0, 1); M22 = col("M22", 0, 1); M12 = col("M12", 0, 1); MMax = col("MMax", 0, 1); MMin = col("MMin", 0, 1);
            MAngle = col("MAngle", 0, 0); V13 = col("V13", -1, 1); V23 = col("V23", -1, 1); VMax = col("VMax", -1, 1); VAngle = col("VAngle", 0, 0);
            return 0;
        }

        /// <summary>Shell stresses from "Shell Stresses - Stresses" rows of the area (UniqueName / Area), selected cases only; force/length².</summary>
        public int AreaStressShell(string Name, eItemTypeElm ItemTypeElm, ref int NumberResults, ref string[] Obj, ref string[] Elm, ref string[] PointElm,
            ref string[] LoadCase, ref string[] StepType, ref double[] StepNum, ref double[] S11Top, ref double[] S22Top, ref double[] S12Top,
            ref double[] SMaxTop, ref double[] SMinTop, ref double[] SAngleTop, ref double[] SVMTop, ref double[] S11Bot, ref double[] S22Bot,
            ref double[] S12Bot, ref double[] SMaxBot, ref double[] SMinBot, ref double[] SAngleBot, ref double[] SVMBot, ref double[] S13Avg,
            ref double[] S23Avg, ref double[] SMaxAvg, ref double[] SAngleAvg)
        {
            _sap.Alive();
            if (!M.Analyzed) return 1;
            var t = M.ResultTable("Shell Stresses - Stresses");
            // Same as AreaForceShell: any non-ObjectElm item type returns every area's rows
            // whatever Name is.
            bool all = ItemTypeElm != eItemTypeElm.ObjectElm;
            var rows = Selected(t).Where(r => all || string.Equals(t.Get(r, "Unique Name", "UniqueName", "Area"), Name ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            Func<string, int, double[]> col = (f, l) => rows.Select(r => M.Out(t.Num(r, f), l, l == 0 ? 0 : 1)).ToArray();
            NumberResults = rows.Count;
            Obj = rows.Select(r => t.Get(r, "Unique Name", "UniqueName", "Area")).ToArray();
            Elm = rows.Select(r => t.Get(r, "Element", "AreaElem")).ToArray();
            PointElm = rows.Select(r => t.Get(r, "Point", "PointElem")).ToArray();
            LoadCase = rows.Select(r => t.Get(r, "Output Case", "OutputCase", "Case")).ToArray();
            StepType = rows.Select(r => t.Get(r, "Step Type", "StepType")).ToArray();
            StepNum = rows.Select(r => t.Num(r, "Step Number", "StepNum")).ToArray();
            S11Top = col("S11Top", -2); S22Top = col("S22Top", -2); S12Top = col("S12Top", -2); SMaxTop = col("SMaxTop", -2); SMinTop = col("SMinTop", -2);
            SAngleTop = col("SAngleTop", 0); SVMTop = col("SVMTop", -2);
            S11Bot = col("S11Bot", -2); S22Bot = col("S22Bot", -2); S12Bot = col("S12Bot", -2); SMaxBot = col("SMaxBot", -2); SMinBot = col("SMinBot", -2);
            SAngleBot = col("SAngleBot", 0); SVMBot = col("SVMBot", -2);
            S13Avg = col("S13Avg", -2); S23Avg = col("S23Avg", -2); SMaxAvg = col("SMaxAvg", -2); SAngleAvg = col("SAngleAvg", 0);
            return 0;
        }
    }
}

// Stand-in for the ETABS API: cStory, on "Story Definitions" (top-down, as ETABS lists it) and "Tower and Base Story Definitions".
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cStory
    {
        readonly cSapModel _sap;
        internal cStory(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        internal sealed class Level { public string Name; public double Height, Elevation; public bool Master, Splice; public string Similar; public double SpliceH; public int Color; }

        /// <summary>Base elevation (model units).</summary>
        internal double BaseElevation()
        {
            var tb = M.Table(Schema.TowerBase);
            return tb != null && tb.Rows.Count > 0 ? tb.Num(tb.Rows[0], "BSElev") : 0.0;
        }

        internal string BaseName()
        {
            var tb = M.Table(Schema.TowerBase);
            string n = tb != null && tb.Rows.Count > 0 ? tb.Get(tb.Rows[0], "BSName") : "";
            return n == "" ? "Base" : n;
        }

        /// <summary>Stories bottom-up with elevations, in model units.</summary>
        internal List<Level> Levels()
        {
            var list = new List<Level>();
            var t = M.Table(Schema.Stories);
            if (t == null) return list;
            foreach (var r in t.Rows)
            {
                string name = t.Get(r, "Story", "Name");
                if (name == "") continue;
                list.Add(new Level
                {
                    Name = name, Height = t.Num(r, "Height"),
                    Master = ModelStore.IsYes(t.Get(r, "MasterStory", "IsMaster")), Similar = t.Get(r, "SimilarTo"),
                    Splice = ModelStore.IsYes(t.Get(r, "SpliceStory", "SpliceAbove")), SpliceH = t.Num(r, "SpliceHeight"),
                    Color = (int)t.Num(r, "Color")
                });
            }
            // the table is top-down (as ETABS lists it); elevations are heights summed from the base upward
            list.Reverse();
            double z = BaseElevation();
            foreach (var l in list) { z += l.Height; l.Elevation = z; }
            return list;
        }

        /// <summary>Name of the story whose level is nearest to z (model units) from below within tolerance; base when below the first.</summary>
        internal string StoryAt(double z)
        {
            var lv = Levels();
            double tol = 0.01 * UnitsInfo.Factor(eUnits.N_m_C, M.Units, 1, 0, 0); // 1 cm
            string best = BaseName();
            foreach (var l in lv) if (l.Elevation <= z + tol) best = l.Name;
            return best;
        }

        /// <summary>Base first, then the stories bottom-up (as ETABS returns them). Elevations and heights in present units.</summary>
        public int GetStories(ref int NumberStories, ref string[] StoryNames, ref double[] StoryElevations, ref double[] StoryHeights,
            ref bool[] IsMasterStory, ref string[] SimilarToStory, ref bool[] SpliceAbove, ref double[] SpliceHeight)
        {
            var lv = Levels();
            var names = new List<string> { BaseName() }; var el = new List<double> { M.Out(BaseElevation(), 1) }; var h = new List<double> { 0 };
            var ms = new List<bool> { false }; var sim = new List<string> { "None" }; var sp = new List<bool> { false }; var sph = new List<double> { 0 };
            foreach (var l in lv)
            {
                names.Add(l.Name); el.Add(M.Out(l.Elevation, 1)); h.Add(M.Out(l.Height, 1)); ms.Add(l.Master);
                sim.Add(l.Similar == "" ? "None" : l.Similar); sp.Add(l.Splice); sph.Add(M.Out(l.SpliceH, 1));
            }
            NumberStories = names.Count; StoryNames = names.ToArray(); StoryElevations = el.ToArray(); StoryHeights = h.ToArray();
            IsMasterStory = ms.ToArray(); SimilarToStory = sim.ToArray(); SpliceAbove = sp.ToArray(); SpliceHeight = sph.ToArray();
            return M.Table(Schema.Stories) == null ? 1 : 0;
        }

        /// <summary>Stories bottom-up without the base; BaseElevation separately (present units).</summary>
        public int GetStories_2(ref double BaseElevation, ref int NumberStories, ref string[] StoryNames, ref double[] StoryElevations,
            ref double[] StoryHeights, ref bool[] IsMasterStory, ref string[] SimilarToStory, ref bool[] SpliceAbove,
            ref double[] SpliceHeight, ref int[] color)
        {
            var lv = Levels();
            BaseElevation = M.Out(this.BaseElevation(), 1);
            NumberStories = lv.Count;
            StoryNames = lv.Select(l => l.Name).ToArray();
            StoryElevations = lv.Select(l => M.Out(l.Elevation, 1)).ToArray();
            StoryHeights = lv.Select(l => M.Out(l.Height, 1)).ToArray();
            IsMasterStory = lv.Select(l => l.Master).ToArray();
            SimilarToStory = lv.Select(l => l.Similar == "" ? "None" : l.Similar).ToArray();
            SpliceAbove = lv.Select(l => l.Splice).ToArray();
            SpliceHeight = lv.Select(l => M.Out(l.SpliceH, 1)).ToArray();
            color = lv.Select(l => l.Color).ToArray();
            return M.Table(Schema.Stories) == null ? 1 : 0;
        }

        /// <summary>Replaces the stories: names etc. given bottom-up, heights in present units.</summary>
        public int SetStories_2(double BaseElevation, int NumberStories, ref string[] StoryNames, ref double[] StoryHeights,
            ref bool[] IsMasterStory, ref string[] SimilarToStory, ref bool[] SpliceAbove, ref double[] SpliceHeight, ref int[] color)
        {
            if (NumberStories < 1 || StoryNames == null || StoryHeights == null || StoryNames.Length < NumberStories || StoryHeights.Length < NumberStories) return 1;
            M.RemoveTable(Schema.Stories);
            var t = M.Table(Schema.Stories, true);
            for (int i = NumberStories - 1; i >= 0; i--)
            {
                var r = t.NewRow();
                t.Set(r, "Tower", "T1");
                t.Set(r, "Story", StoryNames[i]);
                t.Set(r, "Height", M.In(StoryHeights[i], 1));
                t.Set(r, "MasterStory", ModelStore.YesNo(IsMasterStory != null && i < IsMasterStory.Length && IsMasterStory[i]));
                t.Set(r, "SimilarTo", SimilarToStory != null && i < SimilarToStory.Length && !string.IsNullOrEmpty(SimilarToStory[i]) ? SimilarToStory[i] : "None");
                t.Set(r, "SpliceStory", ModelStore.YesNo(SpliceAbove != null && i < SpliceAbove.Length && SpliceAbove[i]));
                t.Set(r, "SpliceHeight", M.In(SpliceHeight != null && i < SpliceHeight.Length ? SpliceHeight[i] : 0, 1));
                t.Set(r, "Color", (color != null && i < color.Length ? color[i] : 0).ToString(ModelStore.CI));
            }
            var tb = M.Table(Schema.TowerBase, true);
            var b = tb.Rows.Count > 0 ? tb.Rows[0] : tb.NewRow();
            tb.Set(b, "Tower", "T1");
            if (tb.Get(b, "BSName") == "") tb.Set(b, "BSName", "Base");
            tb.Set(b, "BSElev", M.In(BaseElevation, 1));
            M.Touch();
            return 0;
        }

        public int SetStories(double BaseElevation, int NumberStories, ref string[] StoryNames, ref double[] StoryHeights,
            ref bool[] IsMasterStory, ref string[] SimilarToStory, ref bool[] SpliceAbove, ref double[] SpliceHeight)
        {
            int[] c = new int[NumberStories];
            return SetStories_2(BaseElevation, NumberStories, ref StoryNames, ref StoryHeights, ref IsMasterStory, ref SimilarToStory, ref SpliceAbove, ref SpliceHeight, ref c);
        }

        /// <summary>Story names bottom-up (the base not included).</summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var lv = Levels();
            // top story first, as ETABS lists the names (038 and 054 turn it bottom-up)
            MyName = lv.Select(l => l.Name).Reverse().ToArray();
            NumberNames = MyName.Length;
            return M.Table(Schema.Stories) == null ? 1 : 0;
        }

        public int GetElevation(string Name, ref double Elevation)
        {
            if (string.Equals(Name, BaseName(), StringComparison.OrdinalIgnoreCase)) { Elevation = M.Out(BaseElevation(), 1); return 0; }
            var l = Levels().FirstOrDefault(x => string.Equals(x.Name, Name, StringComparison.OrdinalIgnoreCase));
            if (l == null) return 1;
            Elevation = M.Out(l.Elevation, 1);
            return 0;
        }

        public int GetHeight(string Name, ref double Height)
        {
            var l = Levels().FirstOrDefault(x => string.Equals(x.Name, Name, StringComparison.OrdinalIgnoreCase));
            if (l == null) return 1;
            Height = M.Out(l.Height, 1);
            return 0;
        }
    }
}

// Stand-in for AutoCAD's file format: a drawing is written as a plain ASCII DXF (R12 layout, AC1009) with its
// layers, linetypes, text styles and entities, and read back from the same form. Text outside ASCII is
// written as \U+XXXX.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AutoCAD
{
    internal static class Dxf
    {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        public static void Write(Document doc, string path)
        {
            var w = new StringBuilder();
            Action<int, object> g = (code, value) =>
                w.Append(code).Append('\n').Append(value is double d ? d.ToString("0.0########", CI) : Escape(Convert.ToString(value, CI))).Append('\n');
            double[] box = doc.ModelSpace.Extents();

            g(0, "SECTION"); g(2, "HEADER");
            g(9, "$ACADVER"); g(1, "AC1009");
            g(9, "$EXTMIN"); g(10, box[0]); g(20, box[1]); g(30, 0.0);
            g(9, "$EXTMAX"); g(10, box[2]); g(20, box[3]); g(30, 0.0);
            g(0, "ENDSEC");

            g(0, "SECTION"); g(2, "TABLES");
            var linetypes = doc.Linetypes.All.Where(l => !l.Name.StartsWith("By", StringComparison.OrdinalIgnoreCase)).ToList();
            g(0, "TABLE"); g(2, "LTYPE"); g(70, linetypes.Count);
            foreach (var l in linetypes)
            {
                g(0, "LTYPE"); g(2, l.Name); g(70, 0); g(3, l.Name); g(72, 65); g(73, l.Pattern.Length); g(40, l.Pattern.Sum(Math.Abs));
                foreach (double p in l.Pattern) g(49, p);
            }
            g(0, "ENDTAB");
            g(0, "TABLE"); g(2, "LAYER"); g(70, doc.Layers.Count);
            foreach (var l in doc.Layers.All) { g(0, "LAYER"); g(2, l.Name); g(70, 0); g(62, l.color); g(6, l.Linetype); }
            g(0, "ENDTAB");
            g(0, "TABLE"); g(2, "STYLE"); g(70, doc.TextStyles.Count);
            foreach (var s in doc.TextStyles.All) { g(0, "STYLE"); g(2, s.Name); g(70, 0); g(40, 0.0); g(41, 1.0); g(50, 0.0); g(71, 0); g(42, 2.5); g(3, s.fontFile ?? "txt"); g(4, ""); }
            g(0, "ENDTAB");
            g(0, "ENDSEC");

            g(0, "SECTION"); g(2, "ENTITIES");
            foreach (var e in doc.ModelSpace.All) Entity(e, g);
            g(0, "ENDSEC");
            g(0, "EOF");
            File.WriteAllText(path, w.ToString(), new UTF8Encoding(false));
        }

        static void Entity(Entity e, Action<int, object> g)
        {
            Action<string> head = kind => { g(0, kind); g(8, e.Layer); if (!string.IsNullOrEmpty(e.Linetype)) g(6, e.Linetype); };
            Action<int, double[]> pt = (code, p) => { g(code, p[0]); g(code + 10, p[1]); g(code + 20, p.Length > 2 ? p[2] : 0.0); };
            if (e is Line line) { head("LINE"); pt(10, line.StartPoint); pt(11, line.EndPoint); }
            else if (e is Arc arc) { head("ARC"); pt(10, arc.Center); g(40, arc.Radius); g(50, Deg(arc.StartAngle)); g(51, Deg(arc.EndAngle)); }
            else if (e is Circle circle) { head("CIRCLE"); pt(10, circle.Center); g(40, circle.Radius); }
            else if (e is Point point) { head("POINT"); pt(10, point.Coordinates); }
            else if (e is BlockReference block) { head("INSERT"); g(2, block.Name); pt(10, block.InsertionPoint); g(41, block.XScaleFactor); g(42, block.XScaleFactor); g(50, Deg(block.Rotation)); }
            else if (e is Text text)
            {
                head("TEXT"); pt(10, text.InsertionPoint); g(40, text.Height); g(1, text.TextString);
                if (text.Rotation != 0) g(50, Deg(text.Rotation));
                g(7, text.StyleName);
                if (text.Alignment != 0)
                {
                    int a = text.Alignment;
                    g(72, a < 6 ? a : (a - 6) % 3); pt(11, text.TextAlignmentPoint); g(73, a < 6 ? 0 : 3 - (a - 6) / 3);
                }
            }
            else if (e is LWPolyline pl)
            {
                head("POLYLINE"); g(66, 1); pt(10, new double[3]); g(70, pl.Closed ? 1 : 0);
                if (pl.ConstantWidth > 0) { g(40, pl.ConstantWidth); g(41, pl.ConstantWidth); }
                for (int i = 0; i + 1 < pl.Coordinates.Length; i += 2)
                {
                    g(0, "VERTEX"); g(8, e.Layer); pt(10, new[] { pl.Coordinates[i], pl.Coordinates[i + 1], 0 });
                    double bulge;
                    if (pl.Bulges.TryGetValue(i / 2, out bulge)) g(42, bulge);
                }
                g(0, "SEQEND"); g(8, e.Layer);
            }
        }

        /// <summary>Reads back the layers and entities of a DXF this stand-in wrote.</summary>
        public static void Read(Document doc, string path)
        {
            // Only LINE, CIRCLE, ARC, POINT, TEXT and POLYLINE entities are rebuilt. Text
            // rotation, style and alignment, polyline closing, bulges and widths, INSERTs,
            // linetype and style tables, and layer linetypes are dropped, whereas AutoCAD keeps
            // all of these when it opens a DXF.
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            var pairs = new List<KeyValuePair<int, string>>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
                pairs.Add(new KeyValuePair<int, string>(int.Parse(lines[i].Trim(), CI), Unescape(lines[i + 1])));
            var ms = doc.ModelSpace;
            for (int i = 0; i < pairs.Count; i++)
            {
                if (pairs[i].Key != 0) continue;
                string kind = pairs[i].Value;
                var f = new Dictionary<int, string>();
                var xy = new List<double>();
                int j = i + 1;
                for (; j < pairs.Count && pairs[j].Key != 0; j++) f[pairs[j].Key] = pairs[j].Value;
                if (kind == "POLYLINE")
                    for (; j < pairs.Count && pairs[j].Value != "SEQEND"; j++)
                        if (pairs[j].Key == 10) { xy.Add(N(pairs[j].Value)); xy.Add(N(pairs[j + 1].Value)); }
                Func<int, double[]> p = c => new[] { N(f[c]), N(f[c + 10]), 0.0 };
                string layer;
                if (kind == "LAYER") { doc.Layers.Add(f[2]).color = int.Parse(f[62], CI); continue; }
                if (!f.TryGetValue(8, out layer)) continue;
                doc.ActiveLayer = doc.Layers.Add(layer);
                Entity e = null;
                if (kind == "LINE") e = ms.AddLine(p(10), p(11));
                else if (kind == "CIRCLE") e = ms.AddCircle(p(10), N(f[40]));
                else if (kind == "ARC") e = ms.AddArc(p(10), N(f[40]), N(f[50]) * Math.PI / 180, N(f[51]) * Math.PI / 180);
                else if (kind == "POINT") e = ms.AddPoint(p(10));
                else if (kind == "TEXT") e = ms.AddText(f[1], p(10), N(f[40]));
                else if (kind == "POLYLINE" && xy.Count >= 4) e = ms.AddLightWeightPolyline(xy.ToArray());
                if (e != null && f.ContainsKey(6)) e.Linetype = f[6];
            }
            doc.ActiveLayer = doc.Layers.Item("0");
        }

        static double Deg(double radians) { return radians * 180 / Math.PI; }
        static double N(string s) { return double.Parse(s.Trim(), CI); }

        static string Escape(string s)
        {
            var b = new StringBuilder();
            foreach (char c in s ?? "") if (c < 128) b.Append(c); else b.Append("\\U+").Append(((int)c).ToString("X4", CI));
            return b.ToString();
        }

        static string Unescape(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
                if (i + 7 <= s.Length && string.CompareOrdinal(s, i, "\\U+", 0, 3) == 0)
                { b.Append((char)int.Parse(s.Substring(i + 3, 4), NumberStyles.HexNumber, CI)); i += 6; }
                else b.Append(s[i]);
            return b.ToString();
        }
    }
}

/*
 * Holds parsed DXF data. DxfFile.Read walks the file's code/value line pairs and fills HEADER
 * variables, named BLOCKS and top-level ENTITIES. Each entity keeps its group codes both indexed
 * by code and in file order. Accessors return a fallback when a code is missing or does not parse.
 * Segments turns LINE, closed or open LWPOLYLINE and optionally ARC entities into Seg pieces.
 */
using System;
using System.Collections.Generic;

/// <summary>گروهٔ کد-مقدار یک موجودیتِ DXF ('LINE', 'LWPOLYLINE', 'INSERT', …).</summary>
public class DxfEntity
{
    public string Type;
    /// <summary>همهٔ کدهای گروه (یک کد می‌تواند چند بار بیاید)؛ Seq ترتیبِ پیاپی را نگه می‌دارد.</summary>
    public readonly Dictionary<int, List<string>> Codes = new Dictionary<int, List<string>>();
    public readonly List<KeyValuePair<int, string>> Seq = new List<KeyValuePair<int, string>>();
    /// <summary>
    /// Both collections are filled here, so values must be added through Add to keep them in step.
    /// </summary>
    public void Add(int code, string value)
    {
        List<string> l;
        if (!Codes.TryGetValue(code, out l)) Codes[code] = l = new List<string>();
        l.Add(value);
        Seq.Add(new KeyValuePair<int, string>(code, value));
    }
    public string Layer => Txt(8);
    /// <summary>
    /// Reads the i-th occurrence of a code, or returns the fallback when the code is missing or has
    /// fewer occurrences.
    /// </summary>
    public string Txt(int code, int i = 0, string fallback = "")
    {
        List<string> l; return Codes.TryGetValue(code, out l) && l.Count > i ? l[i] : fallback;
    }
    /// <summary>
    /// Parsing uses the invariant culture and the Float style, which allows signs, decimals and
    /// exponents. A value that is missing or does not parse gives NaN by default.
    /// </summary>
    public double Num(int code, int i = 0, double fallback = double.NaN)
    {
        double v; var s = Txt(code, i, null); return s != null && double.TryParse(s.Trim(),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : fallback;
    }
    /// <summary>تعداد گروه‌های داده‌ای که کدِ داده‌شده دارد — برای LWPOLYLINE تعدادِ رأسْ.</summary>
    public int Count(int code) { List<string> l; return Codes.TryGetValue(code, out l) ? l.Count : 0; }
    /// <summary>رأس‌های یک LWPOLYLINE به ترتیب کد ۱۰/۲۰ (جفت‌های ناقص کنار گذاشته می‌شوند).</summary>
    public List<P> Vertices()
    {
        var v = new List<P>();
        // The i-th code 10 is paired with the i-th code 20, up to the shorter count, and pairs
        // with a NaN are dropped. Bulges are ignored here.
        int n10 = Count(10), n20 = Count(20);
        int n = Math.Min(n10, n20);
        for (int i = 0; i < n; i++)
        {
            double x = Num(10, i), y = Num(20, i);
            if (!double.IsNaN(x) && !double.IsNaN(y)) v.Add(new P(x, y));
        }
        return v;
    }

    /// <summary>رأسهای LWPOLYLINE با گسترشِ کمانهای گرد (کدِ ۴۲): بولج→کمانِ واقعی.</summary>
    public List<P> ArcVertices(double maxSeg = 0.3)
    {
        // Walks codes in file order. A 20 completes the pending 10 and adds a zero bulge. A 42
        // overwrites the bulge of the vertex just completed, and a 42 before any vertex is
        // ignored. Values that do not parse are skipped. For example, 10=0, 20=0, 42=1, 10=2, 20=0
        // gives vertices (0,0) and (2,0) with bulges [1,0], and Expand turns that edge into a half
        // circle.
        var v = new List<P>(); var bulge = new List<double>();
        double pendingX = double.NaN;
        foreach (var kv in Seq)
        {
            double val;
            if (!double.TryParse(kv.Value.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out val)) continue;
            if (kv.Key == 10) pendingX = val;
            else if (kv.Key == 20 && !double.IsNaN(pendingX)) { v.Add(new P(pendingX, val)); bulge.Add(0); pendingX = double.NaN; }
            else if (kv.Key == 42 && bulge.Count > 0) bulge[bulge.Count - 1] = val;
        }
        return Arcs.Expand(v, bulge, Closed, maxSeg);
    }
    /// <summary>شکلِ LWPOLYLINE'هیِ بسته (flag ۷۰&1).</summary>
    public bool Closed { get { int f; return int.TryParse(Txt(70, 0, "0").Trim(), out f) && (f & 1) == 1; } }
    /// <summary>
    /// Returns false when code 10 or 20 is missing or unparseable; p is still set, with NaN in it.
    /// </summary>
    public bool FirstPoint(out P p)
    {
        double x = Num(10), y = Num(20);
        p = new P(x, y); return !double.IsNaN(x) && !double.IsNaN(y);
    }
}

/// <summary>یک پروندهٔ DXF با SECTIONهای HEADER / BLOCKS / ENTITIES، و نمایهٔ بلوک‌ها.</summary>
public class DxfFile
{
    public readonly List<DxfEntity> Entities = new List<DxfEntity>();
    /// <summary>
    /// Block names are looked up ignoring case.
    /// </summary>
    public readonly Dictionary<string, List<DxfEntity>> Blocks = new Dictionary<string, List<DxfEntity>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the first value after each $ variable is stored, so for multi-value variables later
    /// components are dropped.
    /// </summary>
    public readonly Dictionary<string, string> Header = new Dictionary<string, string>(); // "$INSUNITS"، …

    /// <summary>خواندنِ ASCII-DXF ساده همراه با بلوک‌ها.</summary>
    public static DxfFile Read(string path)
    {
        var d = new DxfFile();
        var lines = System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8);
        string section = null; string sectName = null; DxfEntity cur = null;
        List<DxfEntity> curBlock = null; string curBlockName = null; bool pendingBlockName = false;
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            // When a code line is not an integer, i-- followed by the loop's i += 2 moves on by
            // one line, letting the reader fall back into step with the pairs.
            int code; if (!int.TryParse(lines[i].Trim(), out code)) { i--; continue; }
            var val = lines[i + 1].TrimEnd('\r');
            // SECTION sets "?" so that the next code 2 supplies the section name. Sections other
            // than HEADER, BLOCKS and ENTITIES are read but ignored.
            if (code == 0 && val == "SECTION") { section = "?"; cur = null; continue; }
            if (section == "?" && code == 2) { section = val.Trim(); continue; }
            if (code == 0 && val == "ENDSEC") { section = null; cur = null; continue; }
            if (section == "HEADER")
            {
                if (code == 9) sectName = val.Trim();
                else if (sectName != null && !d.Header.ContainsKey(sectName)) d.Header[sectName] = val.Trim();
                continue;
            }
            if (section == "BLOCKS")
            {
                // The name is the first code 2 after BLOCK, before any entity starts. Other header
                // codes of the block are dropped because cur is null. At ENDBLK an unnamed block
                // is discarded, and a repeated name replaces the earlier block.
                if (code == 0 && val == "BLOCK") { curBlock = new List<DxfEntity>(); curBlockName = null; pendingBlockName = true; cur = null; continue; }
                if (code == 0 && val == "ENDBLK") { if (curBlockName != null) d.Blocks[curBlockName] = curBlock; curBlock = null; pendingBlockName = false; cur = null; continue; }
                if (pendingBlockName && curBlockName == null && code == 2 && cur == null) { curBlockName = val; continue; }   // نامِ بلوک (گروه ۲ پس از BLOCK)
                if (curBlock != null && code == 0) { cur = new DxfEntity { Type = val.Trim() }; curBlock.Add(cur); continue; }
                if (cur != null) cur.Add(code, val);
                continue;
            }
            if (section == "ENTITIES")
            {
                // Each code 0 starts a new entity, and codes that appear before the first one are
                // dropped.
                if (code == 0) { cur = new DxfEntity { Type = val.Trim() }; d.Entities.Add(cur); continue; }
                if (cur != null) cur.Add(code, val);
            }
        }
        return d;
    }

    /// <summary>موجودیت‌ها را به پاره‌خط تبدیل می‌کند (LINE، LWPOLYLINE و در صورتِ خواست ARC).</summary>
    public static List<Seg> Segments(IEnumerable<DxfEntity> ents, double maxClosedSize = double.MaxValue, bool includeArcs = false)
    {
        var segs = new List<Seg>();
        foreach (var e in ents)
        {
            if (e.Type == "LINE")
            {
                var a = new P(e.Num(10), e.Num(20)); var b = new P(e.Num(11), e.Num(21));
                // Zero-length lines (under 1e-6) are not added.
                if (!double.IsNaN(a.X) && !double.IsNaN(b.X) && Geo.Dist(a, b) >= 1e-6) segs.Add(new Seg(a, b));
            }
            else if (e.Type == "LWPOLYLINE")
            {
                // Only straight vertices are used here; closed outlines whose larger bounding-box
                // side exceeds maxClosedSize are skipped whole. A 2×0.5 box with a limit of 1 is
                // left out.
                var v = e.Vertices();                                       // فقط رأسِ خط (۱۰/۲۰) — کمانها نادیده
                if (v.Count < 2) continue;
                if (e.Closed)
                {   // کوچکترین جعبهٔ محیطی از همان رأسها
                    double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
                    if (v.Count > 0) { minX = double.MaxValue; maxX = double.MinValue; minY = double.MaxValue; maxY = double.MinValue; foreach (var p in v) { minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X); minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); } }
                    double w = maxX - minX, h = maxY - minY;
                    if (Math.Max(w, h) > maxClosedSize) continue;
                    // Repeating the first vertex adds the closing edge. Consecutive duplicate
                    // vertices produce no segment.
                    v.Add(v[0]);
                }
                for (int i = 0; i + 1 < v.Count; i++)
                    if (Geo.Dist(v[i], v[i + 1]) > 1e-6) segs.Add(new Seg(v[i], v[i + 1]));
            }
            else if (e.Type == "ARC" && includeArcs)
            {
                double cx = e.Num(10), cy = e.Num(20), r = e.Num(40), a0 = e.Num(50), a1 = e.Num(51);
                if (double.IsNaN(cx) || double.IsNaN(r)) continue;
                if (a1 < a0) a1 += 360;
                // Angles are in degrees and wrap past 360, giving about 15° pieces and at least 2.
                // An arc from 0 to 90 gives 6 pieces, and one from 350 to 10 becomes 350–370 and
                // gives 2.
                int n = Math.Max(2, (int)((a1 - a0) / 15));
                var prev = new P(cx + r * Math.Cos(a0 * Math.PI / 180), cy + r * Math.Sin(a0 * Math.PI / 180));
                for (int i = 1; i <= n; i++)
                {
                    double t = (a0 + (a1 - a0) * i / n) * Math.PI / 180;
                    var cur = new P(cx + r * Math.Cos(t), cy + r * Math.Sin(t));
                    segs.Add(new Seg(prev, cur));
                    prev = cur;
                }
            }
        }
        return segs;
    }
}

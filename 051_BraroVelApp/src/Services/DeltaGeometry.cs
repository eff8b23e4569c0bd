/*
 * Builds a centred, undeformed 3D model for viewing from CSV tables in a bundle directory. Node
 * coordinates are first read into a case-insensitive id map. Column, beam and brace rows and floor
 * and wall polygons are then resolved against that map, and any reference to an unknown id is
 * dropped. LoadFromBundle drives everything; the readers only add to the map or list passed in.
 * After loading, only nodes used by a frame or polygon are kept, shifted so their bounding-box
 * centre is the origin, and each frame gets a story band from clustered node heights. Any
 * exception returns whatever was filled so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BraroVel.App.Services
{
    /// <summary>A node read from the geometry bundle (file coordinates).</summary>
    public class Pt3D
    {
        public string Id;
        /// <summary>
        /// Hold file coordinates until LoadFromBundle subtracts the bounding-box centre in place.
        /// </summary>
        public double X, Y, Z;
    }

    /// <summary>One frame with its endpoints resolved through the node map.</summary>
    public class Frame3D
    {
        public string Name;
        public string Label;      // ColumnBay/BeamBay/Label column, falls back to Name
        public string Story;
        /// <summary>
        /// True only for rows from the column table; beams and braces are false.
        /// </summary>
        public bool IsCol;
        /// <summary>
        /// Zero-based and clamped to 0..StoryCount-1.
        /// </summary>
        public int StoryIndex;    // resolved against the story elevations
        /// <summary>
        /// These are the same Pt3D instances held in the node map and slab lists, so centring a
        /// node moves every frame end that shares it.
        /// </summary>
        public Pt3D I, J;
    }

    /// <summary>A slab polygon (floor/wall).</summary>
    public class Slab3D
    {
        /// <summary>
        /// Points in UniquePt1..UniquePt8 column order, skipping ids not in the map; a kept polygon
        /// has at least three.
        /// </summary>
        public List<Pt3D> Pts = new List<Pt3D>();
        public int StoryIndex;
    }

    /// <summary>
    /// 3D view geometry for the delta stage, read from the geometry bundle
    /// (tables/*.csv, with results/joints.csv as the node fallback). Only undeformed geometry is kept.
    /// </summary>
    public class DeltaGeometry
    {
        /// <summary>
        /// After a successful load, holds only nodes referenced by a frame, slab or wall, not every
        /// entry read from the file.
        /// </summary>
        public List<Pt3D> Nodes = new List<Pt3D>();
        public List<Frame3D> Frames = new List<Frame3D>();
        public List<Slab3D> Slabs = new List<Slab3D>();
        public List<Slab3D> Walls = new List<Slab3D>();
        /// <summary>
        /// Stays 10 when loading stops early; otherwise at least 1, because the search below starts
        /// from 1.
        /// </summary>
        public double Radius = 10;      // bounding-sphere radius, camera default distance
        /// <summary>
        /// Number of gaps between clustered Z levels, never below 1.
        /// </summary>
        public int StoryCount = 1;
        /// <summary>
        /// Floor slabs alone do not count, matching the early return after the readers.
        /// </summary>
        public bool HasGeometry => Frames.Count > 0 || Walls.Count > 0;

        public static DeltaGeometry LoadFromBundle(string bundleDir)
        {
            var g = new DeltaGeometry();
            if (string.IsNullOrWhiteSpace(bundleDir)) return g;
            string tables = Path.Combine(bundleDir, "tables");
            if (!Directory.Exists(tables)) return g;
            try
            {
                var map = new Dictionary<string, Pt3D>(StringComparer.OrdinalIgnoreCase);
                ReadPoints(Path.Combine(tables, "Point_Object_Connectivity.csv"), map);
                // The results joints file is read only when the point table gave no usable node.
                if (map.Count == 0)
                    ReadResultsJoints(Path.Combine(bundleDir, "results", "joints.csv"), map);
                if (map.Count == 0) return g;

                // Frames end up ordered columns, then beams, then braces.
                ReadFrames(Path.Combine(tables, "Column_Object_Connectivity.csv"), true, map, g.Frames);
                ReadFrames(Path.Combine(tables, "Beam_Object_Connectivity.csv"), false, map, g.Frames);
                ReadFrames(Path.Combine(tables, "Brace_Object_Connectivity.csv"), false, map, g.Frames);
                ReadSlabs(Path.Combine(tables, "Floor_Object_Connectivity.csv"), map, g.Slabs);
                ReadSlabs(Path.Combine(tables, "Wall_Object_Connectivity.csv"), map, g.Walls);
                // A bundle with only floors returns here with Nodes empty and Radius 10.
                if (g.Frames.Count == 0 && g.Walls.Count == 0) return g;

                // centre on the bounding-box centre of the used nodes
                var used = new HashSet<Pt3D>();
                // Pt3D does not override equality, so the set dedupes by reference; each shared
                // node is listed once and so shifted once below.
                foreach (var fr in g.Frames) { used.Add(fr.I); used.Add(fr.J); }
                foreach (var s in g.Slabs) foreach (var p in s.Pts) used.Add(p);
                foreach (var w in g.Walls) foreach (var p in w.Pts) used.Add(p);
                g.Nodes = used.ToList();
                // Nodes is non-empty here because at least one frame or wall exists; Min on an
                // empty list would throw.
                double minX = g.Nodes.Min(p => p.X), maxX = g.Nodes.Max(p => p.X);
                double minY = g.Nodes.Min(p => p.Y), maxY = g.Nodes.Max(p => p.Y);
                double minZ = g.Nodes.Min(p => p.Z), maxZ = g.Nodes.Max(p => p.Z);
                double cx = (minX + maxX) / 2.0, cy = (minY + maxY) / 2.0, cz = (minZ + maxZ) / 2.0;
                // story elevations = distinct Z levels more than 0.35 apart
                var levels = g.Nodes.Select(p => p.Z).OrderBy(v => v).ToList();
                var mids = new List<double>();
                foreach (double v in levels)
                    if (mids.Count == 0 || v - mids[mids.Count - 1] > 0.35) mids.Add(v);
                g.StoryCount = Math.Max(1, mids.Count - 1);
                // frames take the story band holding their mid height
                foreach (var fr in g.Frames)
                {
                    double em = (fr.I.Z + fr.J.Z) / 2.0;
                    int best = 0;
                    for (int k = 1; k < mids.Count; k++)
                        if (em >= (mids[k - 1] + mids[k]) / 2.0 - 0.5) best = k - 1;
                    // With a single level the loop above never runs, and best stays 0.
                    fr.StoryIndex = Math.Max(0, Math.Min(g.StoryCount - 1, best));
                }
                double rad = 1;
                foreach (var p in g.Nodes)
                {
                    // Mutates the shared node objects, so frames and polygons see the centred
                    // coordinates.
                    p.X -= cx; p.Y -= cy; p.Z -= cz;
                    double r = Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z);
                    if (r > rad) rad = r;
                }
                g.Radius = rad;
            }
            catch { /* geometry is best-effort */ }
            return g;
        }

        /// <summary>
        /// Looks up header columns by name, ignoring case. It skips rows that are too short, have
        /// an empty id or have unparsable coordinates; the first row for an id wins.
        /// </summary>
        static void ReadPoints(string path, Dictionary<string, Pt3D> map)
        {
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 2) return;
            string[] hdr = SplitCsv(lines[0]);
            int iN = FindCol(hdr, "UniqueName", "Unique Name", "Name");
            int iX = FindCol(hdr, "X"), iY = FindCol(hdr, "Y"), iZ = FindCol(hdr, "Z");
            if (iN < 0 || iX < 0 || iY < 0 || iZ < 0) return;
            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = SplitCsv(lines[i]);
                if (f.Length <= Math.Max(iN, Math.Max(iX, Math.Max(iY, iZ)))) continue;
                string id = f[iN].Trim();
                if (id.Length == 0) continue;
                if (!TryD(f[iX], out double x) || !TryD(f[iY], out double y) || !TryD(f[iZ], out double z)) continue;
                if (!map.ContainsKey(id)) map[id] = new Pt3D { Id = id, X = x, Y = y, Z = z };
            }
        }

        /// <summary>
        /// Reads fixed columns id, X, Y, Z with no header lookup; the first line is skipped as a
        /// header.
        /// </summary>
        static void ReadResultsJoints(string path, Dictionary<string, Pt3D> map)
        {
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = SplitCsv(lines[i]);
                if (f.Length < 4) continue;
                if (!TryD(f[1], out double x) || !TryD(f[2], out double y) || !TryD(f[3], out double z)) continue;
                string id = f[0].Trim();
                if (!map.ContainsKey(id)) map[id] = new Pt3D { Id = id, X = x, Y = y, Z = z };
            }
        }

        /// <summary>
        /// Name and both endpoint columns are required, while Story and Label are optional. Label
        /// falls back to the name when its column is absent or the row is short.
        /// </summary>
        static void ReadFrames(string path, bool isCol, Dictionary<string, Pt3D> pts, List<Frame3D> list)
        {
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 2) return;
            string[] hdr = SplitCsv(lines[0]);
            int iU = FindCol(hdr, "Unique Name", "UniqueName", "Name");
            int iST = FindCol(hdr, "Story");
            // FindCol scans header columns left to right, so the leftmost matching header wins
            // whichever name it matches.
            int iLB = FindCol(hdr, "ColumnBay", "BeamBay", "Label");
            int iI = FindCol(hdr, "UniquePtI", "PointI", "JointI");
            int iJ = FindCol(hdr, "UniquePtJ", "PointJ", "JointJ");
            if (iU < 0 || iI < 0 || iJ < 0) return;
            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = SplitCsv(lines[i]);
                if (f.Length <= Math.Max(iU, Math.Max(iI, iJ))) continue;
                // A frame whose either endpoint id is not in the map is dropped.
                if (!pts.TryGetValue(f[iI].Trim(), out Pt3D a) || !pts.TryGetValue(f[iJ].Trim(), out Pt3D b)) continue;
                list.Add(new Frame3D
                {
                    Name = f[iU].Trim(),
                    Story = iST >= 0 && iST < f.Length ? f[iST].Trim() : "",
                    Label = iLB >= 0 && iLB < f.Length ? f[iLB].Trim() : f[iU].Trim(),
                    IsCol = isCol, I = a, J = b
                });
            }
        }

        /// <summary>
        /// Uses up to eight UniquePt1..UniquePt8 header columns and needs at least three of them.
        /// Per row, empty or unknown ids are skipped, and the polygon is kept only if three or more
        /// points resolve.
        /// </summary>
        static void ReadSlabs(string path, Dictionary<string, Pt3D> pts, List<Slab3D> list)
        {
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 2) return;
            string[] hdr = SplitCsv(lines[0]);
            var cols = new List<int>();
            for (int k = 1; k <= 8; k++)
            {
                int c = FindCol(hdr, "UniquePt" + k);
                if (c >= 0) cols.Add(c);
            }
            if (cols.Count < 3) return;
            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = SplitCsv(lines[i]);
                var s = new Slab3D();
                foreach (int c in cols)
                {
                    if (c >= f.Length) continue;
                    string id = f[c].Trim();
                    if (id.Length == 0) continue;
                    if (pts.TryGetValue(id, out Pt3D p)) s.Pts.Add(p);
                }
                if (s.Pts.Count >= 3) list.Add(s);
            }
        }

        /// <summary>
        /// Header cells are trimmed and unquoted before a case-insensitive comparison; returns -1
        /// when no column matches.
        /// </summary>
        static int FindCol(string[] hdr, params string[] names)
        {
            for (int i = 0; i < hdr.Length; i++)
            {
                string h = hdr[i].Trim().Trim('"');
                foreach (string n in names)
                    if (string.Equals(h, n, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Uses invariant culture, so "1.5" parses and "1,5" fails; null becomes empty and fails.
        /// </summary>
        static bool TryD(string s, out double v) =>
            double.TryParse((s ?? "").Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        /// <summary>Comma separator with double-quote quoting.</summary>
        static string[] SplitCsv(string line)
        {
            // Quotes toggle quoting and are dropped, so a,"b,c",d splits into a, b,c and d. A
            // doubled quote toggles twice and adds nothing. An empty line yields one empty field.
            var list = new List<string>();
            // A null line gives no fields, so every caller's length check skips it.
            if (line == null) return new string[0];
            bool inQ = false;
            var cur = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') { inQ = !inQ; continue; }
                if (c == ',' && !inQ) { list.Add(cur.ToString()); cur.Clear(); continue; }
                cur.Append(c);
            }
            list.Add(cur.ToString());
            return list.ToArray();
        }
    }
}

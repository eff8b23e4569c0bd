/*
 * Reads the ETABS database tables once and builds case-insensitive lookups keyed "Story|Pier":
 * plan wall legs, pier axis angle, concrete strength, design overwrite row, and Section Designer
 * shapes with their placed bars. Read must fill these before TryGet is useful, because a plain new
 * instance has empty lookups and every TryGet on it returns false. TryGet builds one PierSection
 * per story, pier and location and caches it. The section comes from a mapped Section Designer
 * section, from uniform bars in the overwrite row, or from a default uniform layout marked
 * "Program Determined".
 */
namespace Plugin_ffec7ba324684da39a6ecb0c0559a2cf
{
	using System;
	using System.ComponentModel;
	using System.Linq;
	using System.Collections.Generic;
	using System.Text.RegularExpressions;
	using Etabs.Sdk;
	using ETABSv1;

	/// <summary>
	/// مقطعِ پیرها از جدول‌های ایتبس: هندسهٔ دیوارها در پلان، مقطعِ کلیِ Section Designer
	/// و آرماتورِ یکنواخت یا تعیین‌شده توسط برنامه.
	/// </summary>
	public class PierSections
	{
		/// <summary>
		/// The order matters, because the first code whose table has rows supplies both the
		/// preferences and the overwrites.
		/// </summary>
		private static readonly string[] Codes = { "ACI 318-14", "ACI 318-19", "ACI 318-11", "ACI 318-08" };

		/// <summary>
		/// These defaults stay in place whenever the preference table gives a value that is not
		/// positive.
		/// </summary>
		public double Fy, PhiT = 0.9, PhiC = 0.65, PMaxFactor = 0.8, RhoMin = 0.0025, RhoMax = 0.04;

		/// <summary>
		/// Each leg is stored as {x0, y0, x1, y1, thickness} in plan coordinates.
		/// </summary>
		private readonly Dictionary<string, List<double[]>> legs = new Dictionary<string, List<double[]>>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, double> angle = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, double> fcOf = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, Dictionary<string, string>> over = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, List<SdShape>> sd = new Dictionary<string, List<SdShape>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The key is "Story|Pier|location". Null results are cached too, so a pier that cannot be
		/// built is not rebuilt on every call.
		/// </summary>
		private readonly Dictionary<string, PierSection> cache = new Dictionary<string, PierSection>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Poly holds the vertices in table order, in Section Designer coordinates, and Bars holds
		/// the bars placed along them.
		/// </summary>
		private class SdShape
		{
			public string Name;
			public double Fy;
			public List<double[]> Poly = new List<double[]>();
			public List<WallBar> Bars = new List<WallBar>();
		}

		public static PierSections Read(ControlContext ctx, cSapModel sap)
		{
			var ps = new PierSections();
			string folder = ctx.OutputFolder;
			Func<string, List<Dictionary<string, string>>> tbl = k => StressMethod.Rows(sap, folder, k);
			Func<Dictionary<string, string>, string, string> G = StressMethod.Get;
			Func<Dictionary<string, string>, string, double> N = (r, k) => StressMethod.Num(G(r, k));

			var fyOf = tbl("Material Properties - Rebar Data").ToDictionary(r => G(r, "Material"), r => N(r, "Fy"),
				StringComparer.OrdinalIgnoreCase);

			// ترجیحاتِ دیوار: نخستین کُدی که جدولش خالی نیست.
			foreach (string cd in Codes)
			{
				var d = tbl("Shear Wall Design Preferences - " + cd);
				if (d.Count == 0) continue;
				double v;
				if ((v = N(d[0], "Phi (Tension)")) > 0) ps.PhiT = v;
				if ((v = N(d[0], "Phi (Compression)")) > 0) ps.PhiC = v;
				if ((v = N(d[0], "PMax Factor")) > 0) ps.PMaxFactor = v;
				if ((v = N(d[0], "Section Design IP-Min")) > 0) ps.RhoMin = v;
				if ((v = N(d[0], "Section Design IP-Max")) > 0) ps.RhoMax = v;
				// If the rebar material is not found, Fy stays 0, and the check just below
				// replaces it with 400.
				fyOf.TryGetValue(G(d[0], "Rebar Material"), out ps.Fy);
				break;
			}
			if (ps.Fy <= 0) { ps.Fy = 400; ctx.Log("⚠ مصالحِ میلگردِ ترجیحاتِ طراحیِ دیوار خوانده نشد — fy = 400 MPa"); }

			foreach (string cd in Codes)
			{
				var d = tbl("Shear Wall Pier Design Overwrites - " + cd);
				if (d.Count == 0) continue;
				// When a story and pier pair appears more than once, the later row replaces the
				// earlier one.
				foreach (var r in d) ps.over[G(r, "Story") + "|" + G(r, "Pier")] = r;
				break;
			}
			foreach (var r in tbl("Pier Section Properties"))
			{
				string key = G(r, "Story") + "|" + G(r, "Pier");
				ps.angle[key] = N(r, "AxisAngle");
				ps.fcOf[key] = StressMethod.Fc(sap, G(r, "Material"));
			}

			// ۱) هندسهٔ دیوارها: مختصاتِ گره‌ها، برچسبِ پیر و ضخامتِ هر دیوار.
			var pt = tbl("Point Object Connectivity")
				.GroupBy(r => G(r, "UniqueName"))
				.ToDictionary(g => g.Key, g => new[] { N(g.First(), "X"), N(g.First(), "Y") });
			var pierOf = tbl("Area Assignments - Pier Labels")
				.ToDictionary(r => G(r, "UniqueName"), r => G(r, "Pier Name"));
			var propOf = tbl("Area Assignments - Section Properties")
				.ToDictionary(r => G(r, "UniqueName"), r => G(r, "Section Property"));
			var thick = tbl("Wall Property Definitions - Specified")
				.ToDictionary(r => G(r, "Name"), r => N(r, "Wall Thickness"), StringComparer.OrdinalIgnoreCase);
			foreach (var w in tbl("Wall Object Connectivity"))
			{
				string un = G(w, "UniqueName");
				string pier, prop;
				double t;
				// A wall is skipped if it has no pier label, if its label is "None", or if it has
				// no section property or a non-positive thickness.
				if (!pierOf.TryGetValue(un, out pier) || pier == "" || pier.Equals("None", StringComparison.OrdinalIgnoreCase)
					|| !propOf.TryGetValue(un, out prop) || !thick.TryGetValue(prop, out t) || t <= 0) continue;
				var pts = new List<double[]>();
				for (int k = 1; k <= 4; k++)
				{
					double[] q;
					// Points closer than 1 in both X and Y count as one point. As a result, the
					// top and bottom nodes of a vertical panel collapse into two plan points.
					if (pt.TryGetValue(G(w, "UniquePt" + k), out q)
						&& !pts.Any(o => Math.Abs(o[0] - q[0]) < 1 && Math.Abs(o[1] - q[1]) < 1))
						pts.Add(q);
				}
				// Fewer than two distinct plan points gives no usable axis.
				if (pts.Count < 2) continue;
				// دو گرهٔ دورتر از هم، محورِ دیوار در پلان‌اند.
				double[] p0 = pts[0], p1 = pts[1];
				// The farthest pair becomes the leg ends. For points (0,0), (3000,0) and (1500,0),
				// the leg runs from 0 to 3000.
				double far = 0;
				for (int a = 0; a < pts.Count; a++)
					for (int b = a + 1; b < pts.Count; b++)
					{
						double dd = Math.Sqrt(Math.Pow(pts[b][0] - pts[a][0], 2) + Math.Pow(pts[b][1] - pts[a][1], 2));
						if (dd > far) { far = dd; p0 = pts[a]; p1 = pts[b]; }
					}
				string key = G(w, "Story") + "|" + pier;
				List<double[]> lg;
				if (!ps.legs.TryGetValue(key, out lg)) ps.legs[key] = lg = new List<double[]>();
				lg.Add(new[] { p0[0], p0[1], p1[0], p1[1], t });
			}
			// Merging waits until every wall has been added, so legs split across several area
			// objects are joined.
			foreach (var lg in ps.legs.Values) Merge(lg);

			// ۲) مقطع‌های Section Designer: چندضلعیِ هر شکل؛ نامِ خالی یعنی همان مقطع/شکلِ ردیفِ پیشین.
			string sn = "", shn = "";
			// sn, shn and skip carry across rows, because continuation rows leave these columns
			// blank.
			bool skip = false;
			foreach (var r in tbl("Section Designer Shapes - Concrete Polygon"))
			{
				string st = G(r, "Section Type");
				// A blank type follows the previous row's type because continuation rows leave it empty.
				if (st != "") skip = !st.Equals("Pier", StringComparison.OrdinalIgnoreCase);
				if (skip) continue;
				if (G(r, "Section Name") != "") sn = G(r, "Section Name");
				if (G(r, "Shape Name") != "") shn = G(r, "Shape Name");
				List<SdShape> li;
				if (!ps.sd.TryGetValue(sn, out li)) ps.sd[sn] = li = new List<SdShape>();
				var sh = li.FirstOrDefault(q => q.Name == shn);
				// A new shape starts with the preference Fy, and a row that names a known rebar
				// material overrides it.
				if (sh == null) li.Add(sh = new SdShape { Name = shn, Fy = ps.Fy });
				sh.Poly.Add(new[] { N(r, "X"), N(r, "Y") });
				double fy;
				if (G(r, "Rebar Material") != "" && fyOf.TryGetValue(G(r, "Rebar Material"), out fy)) sh.Fy = fy;
			}
			if (ps.sd.Count > 0)
			{
				var edges = tbl("Section Designer Shapes - Reinforcing Along Shape Edges");
				var corners = tbl("Section Designer Shapes - Reinforcing At Shape Corners");
				foreach (var kv in ps.sd)
				{
					foreach (var sh in kv.Value)
					{
						// The four arrays are indexed by vertex. Corner ID and Edge ID are
						// 1-based, and IDs outside the polygon are ignored.
						int n = sh.Poly.Count;
						var cornerDia = new double[n];
						var edgeDia = new double[n];
						var cover = new double[n];
						var spacing = new double[n];
						var count = new int[n];
						Func<Dictionary<string, string>, bool> mine = r =>
							G(r, "Section Name").Equals(kv.Key, StringComparison.OrdinalIgnoreCase)
							&& G(r, "Shape Name").Equals(sh.Name, StringComparison.OrdinalIgnoreCase);
						foreach (var c in corners.Where(mine))
						{
							int k = (int)N(c, "Corner ID") - 1;
							if (k >= 0 && k < n) cornerDia[k] = N(c, "Diameter");
						}
						foreach (var e in edges.Where(mine))
						{
							int k = (int)N(e, "Edge ID") - 1;
							if (k < 0 || k >= n) continue;
							edgeDia[k] = N(e, "Diameter");
							cover[k] = N(e, "Clear Cover to Rebar");
							// A "Spac..." layout sets only the spacing and other layouts set only
							// the bar count, so the entry that is not used stays 0.
							if (G(e, "Bar Layout Type").StartsWith("Spac", StringComparison.OrdinalIgnoreCase))
								spacing[k] = N(e, "Maximum Bar Spacing");
							else
								count[k] = (int)N(e, "Number of Bars");
						}
						sh.Bars = PierSection.PlaceBars(sh.Poly, cornerDia, edgeDia, cover, spacing, count, sh.Fy);
					}
				}
			}
			return ps;
		}

		public bool TryGet(string story, string pierLabel, string location, out PierSection sec)
		{
			string key = story + "|" + pierLabel;
			if (cache.TryGetValue(key + "|" + location, out sec)) return sec != null;
			sec = Build(key, location);
			cache[key + "|" + location] = sec;
			return sec != null;
		}

		private PierSection Build(string key, string location)
		{
			List<double[]> lg;
			double ang;
			// Both plan legs and an axis angle are required; otherwise no section is returned.
			if (!legs.TryGetValue(key, out lg) || lg.Count == 0 || !angle.TryGetValue(key, out ang)) return null;
			// Plan points are rotated into the pier's local axes. At 90°, the point (0,1000)
			// becomes u=1000, v=0.
			double cos = Math.Cos(ang * Math.PI / 180), sin = Math.Sin(ang * Math.PI / 180);
			// هر ساق در محورهای محلیِ پیر: مرکز، طول، ضخامت و جهت.
			var segs = new List<double[]>();
			foreach (var p in lg)
			{
				double len = Math.Sqrt((p[2] - p[0]) * (p[2] - p[0]) + (p[3] - p[1]) * (p[3] - p[1]));
				if (len < 1) continue;
				double mx = (p[0] + p[2]) / 2, my = (p[1] + p[3]) / 2;
				double ux = (p[2] - p[0]) / len, uy = (p[3] - p[1]) / len;
				// Each segment is stored as {centre u, centre v, length, thickness, direction u,
				// direction v}.
				segs.Add(new[] { mx * cos + my * sin, -mx * sin + my * cos, len, p[4], ux * cos + uy * sin, -ux * sin + uy * cos });
			}
			if (segs.Count == 0) return null;

			var sec = new PierSection();
			sec.Gross(segs);
			double fc;
			// A missing entry leaves fc at 0, which later selects the 30 cover.
			fcOf.TryGetValue(key, out fc);
			Dictionary<string, string> ov;
			over.TryGetValue(key, out ov);
			string type = ov == null ? "" : StressMethod.Get(ov, "Pier Section Type");
			// Design stays true unless an overwrite row says "Check...".
			sec.Design = ov == null || !StressMethod.Get(ov, "Design/Check").StartsWith("Check", StringComparison.OrdinalIgnoreCase);
			// A Top location uses "Pier Sec. Top" only when that column is filled; otherwise it
			// falls back to "Pier Sec. Bottom".
			string sdName = ov == null ? "" : StressMethod.Get(ov,
				location.StartsWith("Top", StringComparison.OrdinalIgnoreCase) && StressMethod.Get(ov, "Pier Sec. Top") != ""
					? "Pier Sec. Top" : "Pier Sec. Bottom");

			List<SdShape> shapes;
			if (type.StartsWith("General", StringComparison.OrdinalIgnoreCase) && sdName != "" && sd.TryGetValue(sdName, out shapes))
			{
				var all = shapes.SelectMany(q => q.Poly).ToList();
				double spanX = all.Max(q => q[0]) - all.Min(q => q[0]);
				double spanY = all.Max(q => q[1]) - all.Min(q => q[1]);
				// محوری از مقطع که طولش به طولِ دیوار نزدیک‌تر است، امتدادِ دیوار است.
				bool alongX = Math.Abs(spanX - sec.Lw) <= Math.Abs(spanY - sec.Lw);
				double u0 = alongX ? all.Min(q => q[0]) : all.Min(q => q[1]);
				// The wall direction is shifted so that its minimum lands on sec.UMin. When Y is
				// the wall direction, the old X becomes -v.
				Func<double, double, double[]> map = (x, y) => alongX
					? new[] { x - u0 + sec.UMin, y }
					: new[] { y - u0 + sec.UMin, -x };
				foreach (var sh in shapes)
				{
					sec.Polys.Add(sh.Poly.Select(q => map(q[0], q[1])).ToList());
					sec.Bars.AddRange(sh.Bars.Select(b =>
					{
						var uv = map(b.U, b.V);
						// Each bar is copied to new mapped coordinates, and its area and Fy are
						// kept.
						return new WallBar { U = uv[0], V = uv[1], Area = b.Area, Fy = b.Fy };
					}));
				}
				sec.Source = "SD " + sdName;
				return sec;
			}

			double cover = ov != null ? StressMethod.Num(StressMethod.Get(ov, "Clear Cover")) : 0;
			// The small tolerance lets an fc read as slightly under 25 still get the 25 cover.
			if (cover <= 0) cover = fc >= 24.999999 ? 25 : 30;
			// A non-empty type implies an overwrite row exists, because type is "" when ov is
			// null.
			if (type.StartsWith("Uniform", StringComparison.OrdinalIgnoreCase))
			{
				double endDia = BarDia(StressMethod.Get(ov, "End/Corner Bar Size"));
				double edgeDia = BarDia(StressMethod.Get(ov, "Edge Bar Size"));
				double spacing = StressMethod.Num(StressMethod.Get(ov, "Edge Bar Spacing"));
				// If the edge size or spacing is missing, this falls through to the default layout
				// below.
				if (edgeDia > 0 && spacing > 0)
				{
					sec.Uniform(segs, endDia, edgeDia, spacing, cover, Fy);
					sec.Source = "Uniform";
					return sec;
				}
			}
			// The default layout uses 10 bars at 250 spacing and forces design mode.
			sec.Uniform(segs, 10, 10, 250, cover, Fy);
			sec.Design = true;
			sec.Source = "Program Determined";
			return sec;
		}

		/// <summary>ساق‌های هم‌راستا و به‌هم‌رسیده را یکی می‌کند.</summary>
		private static void Merge(List<double[]> l)
		{
			// After every merge the pair scan restarts, and it stops once a full pass finds
			// nothing to join.
			bool merged = true;
			while (merged)
			{
				merged = false;
				for (int a = 0; a < l.Count && !merged; a++)
				{
					for (int b = a + 1; b < l.Count && !merged; b++)
					{
						double[] p = l[a], q = l[b];
						double lp = Math.Sqrt((p[2] - p[0]) * (p[2] - p[0]) + (p[3] - p[1]) * (p[3] - p[1]));
						double lq = Math.Sqrt((q[2] - q[0]) * (q[2] - q[0]) + (q[3] - q[1]) * (q[3] - q[1]));
						if (lp < 1 || lq < 1) continue;
						double ux = (p[2] - p[0]) / lp, uy = (p[3] - p[1]) / lp;
						double vx = (q[2] - q[0]) / lq, vy = (q[3] - q[1]) / lq;
						// The cross product of the unit directions must be at most 0.0175, which
						// is roughly a 1° difference.
						if (Math.Abs(ux * vy - uy * vx) > 0.0175) continue;
						// The start of q must lie within 50 of p's line, measured perpendicular to
						// it.
						if (Math.Abs(-(q[0] - p[0]) * uy + (q[1] - p[1]) * ux) > 50) continue;
						// Both ends of q are projected onto p's axis, measured from p's start.
						double t0 = (q[0] - p[0]) * ux + (q[1] - p[1]) * uy;
						double t1 = (q[2] - p[0]) * ux + (q[3] - p[1]) * uy;
						double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
						// A gap larger than 50 beyond either end of p keeps the two legs separate.
						if (lo > lp + 50 || hi < -50) continue;
						double s0 = Math.Min(0, lo), s1 = Math.Max(lp, hi);
						// For example, p from 0 to 2000 and q from 2030 to 3000 along X merge into
						// 0 to 3000, keeping the larger thickness.
						l[a] = new[] { p[0] + ux * s0, p[1] + uy * s0, p[0] + ux * s1, p[1] + uy * s1, Math.Max(p[4], q[4]) };
						l.RemoveAt(b);
						merged = true;
					}
				}
			}
		}

		/// <summary>قطرِ میلگرد (mm) از نامِ اندازه؛ اندازه‌های «#» به اینچ/۸ تبدیل می‌شوند.</summary>
		private static double BarDia(string s)
		{
			// Only the first number in the name is used. For example, "16d" gives 16 and "#5"
			// gives Math.Round(5 × 25.4 / 8) = 16.
			if (string.IsNullOrEmpty(s)) return 0;
			var m = Regex.Match(s, "\\d+(\\.\\d+)?");
			if (!m.Success) return 0;
			double v = StressMethod.Num(m.Value);
			if (!s.TrimStart().StartsWith("#")) return v;
			return Math.Round(v * 25.4 / 8);
		}
	}
}

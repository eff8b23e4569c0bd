/*
 * Sizes reinforced-concrete columns in an ETABS model through the cSapModel API. Catalog reads the
 * model's rectangular and circular column sections into SizingSection records, and Expand adds
 * candidate bar layouts, round diameters and optional new dimensions, all flagged Virtual until
 * Ensure writes them into the model. ReadDemands turns the exported concrete design tables into
 * per-frame demands, and LowerMap links each vertical frame to the one under it. ResizeChains,
 * CascadeDown and ChainBlocker then walk each stack downward, stepping flagged frames up and
 * enlarging lower frames so each one supports the section above. The static Turned set is shared
 * state: LowerMap fills it and Facing reads it, so LowerMap must run before any chain walk.
 */
using ETABSv1;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public static class ColumnSizing
{
	/// <summary>
	/// Ultimate concrete strain and steel modulus used by the strain-compatibility routines Mn and
	/// MnRound; bar stress is Es·Ecu·(c−y)/c, clipped to ±fy.
	/// </summary>
	public const double Ecu = 0.003;
	public const double Es = 200000.0;
	/// <summary>
	/// Tolerance for treating two dimensions, diameters or covers as equal in SameLayout, Supports,
	/// NoShrink and the dimension grids.
	/// </summary>
	public const double Tol = 0.5;
	/// <summary>
	/// Largest allowed bar pitch along a round column's circumference; RoundLadder divides the
	/// perimeter by it to get the bar count.
	/// </summary>
	public const double MaxUnsupportedClear = 150.0;
	/// <summary>
	/// Bounds and step of the rectangular width and depth grid that NewDims generates: 350 to 1000
	/// in steps of 50, so 14 values on each side.
	/// </summary>
	public const double NewMin = 350.0;
	public const double NewMax = 1000.0;
	public const double NewStep = 50.0;
	/// <summary>
	/// Diameter step and ceiling for the extra round sections RoundLadder proposes.
	/// </summary>
	public const double RoundStep = 50.0;
	public const double RoundMax = 1500.0;
	/// <summary>
	/// Brand text taken from the environment; Ensure writes it into the notes of every section it
	/// creates.
	/// </summary>
	private static string AppName
	{
		get
		{
			return BrandEnv("APP_BRAND_NAME", "BRAROVEL");
		}
	}
	private static string AppLogo
	{
		get
		{
			return BrandEnv("APP_BRAND_LOGO", "BRAROVEL");
		}
	}
	private static bool Standalone
	{
		get
		{
			return AppName != "Eldafen";
		}
	}
	/// <summary>
	/// Returns the trimmed environment value, or the fallback when the variable is unset, blank or
	/// cannot be read.
	/// </summary>
	private static string BrandEnv(string name, string fallback)
	{
		try
		{
			string value = Environment.GetEnvironmentVariable(name);
			return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
		}
		catch
		{
			return fallback;
		}
	}
	/// <summary>
	/// Bar diameters tried by Layouts, RoundLayouts and BarAreas, in ascending order; a diameter
	/// with no matching rebar definition in the model gets area 0 and is skipped.
	/// </summary>
	public static readonly double[] BarSizes = new double[] { 16.0, 18.0, 20.0, 22.0, 25.0, 28.0, 32.0 };
	/// <summary>
	/// Frames whose local axes are turned about 90° from the frame above. LowerMap fills this set
	/// on every call and never clears it, and Facing reads it.
	/// </summary>
	public static readonly HashSet<string> Turned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Collects every usable column section, keyed case-insensitively by name. A section is kept
	/// only when it is rectangular or circular, has column rebar in a supported pattern, has a
	/// resolvable bar area and has positive fc and fy. Any section that fails a step is skipped
	/// silently.
	/// </summary>
	public static Dictionary<string, SizingSection> Catalog(cSapModel sap)
	{
		// rebCache keeps the Fc and Fy lookups per material for this one pass.
		Dictionary<string, SizingSection> catalog = new Dictionary<string, SizingSection>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, double> rebCache = new Dictionary<string, double>();
		int n = 0;
		string[] names = null;
		sap.PropFrame.GetNameList(ref n, ref names);
		foreach (string p in names ?? new string[0])
		{
			// Section names beginning with B, after trimming and ignoring case, are never treated
			// as columns.
			if (p.Trim().ToUpperInvariant().StartsWith("B"))
			{
				continue;
			}
			eFramePropType type = eFramePropType.Rectangular;
			if (sap.PropFrame.GetTypeOAPI(p, ref type) != 0)
			{
				continue;
			}
			// A circle reports only its diameter, so width is set equal to depth; later code
			// checks B and H the same way for both shapes.
			bool circle = type == eFramePropType.Circle;
			if (!circle && type != eFramePropType.Rectangular)
			{
				continue;
			}
			string fileName = "";
			string mat = "";
			string notes = "";
			string guid = "";
			double depth = 0;
			double width = 0;
			int colour = 0;
			if (circle)
			{
				if (sap.PropFrame.GetCircle(p, ref fileName, ref mat, ref depth, ref colour, ref notes, ref guid) != 0)
				{
					continue;
				}
				width = depth;
			}
			else if (sap.PropFrame.GetRectangle(p, ref fileName, ref mat, ref depth, ref width, ref colour, ref notes, ref guid) != 0)
			{
				continue;
			}
			string matL = "";
			string matT = "";
			string barName = "";
			string tieName = "";
			string cornerName = "";
			int pattern = 0;
			int confineType = 0;
			double cover = 0;
			double tieSpacing = 0;
			double extraA = 0;
			double extraB = 0;
			int nCircle = 0;
			int n3 = 0;
			int n2 = 0;
			int legs2 = 0;
			int legs3 = 0;
			bool designed = false;
			int rebarType = 0;
			// Reads column rebar when the rebar-type query fails or returns 1. GetRebarColumn_1
			// also returns a corner bar; if it fails, the older call is tried with the corner name
			// cleared.
			if (sap.PropFrame.GetTypeRebar(p, ref rebarType) != 0 || rebarType == 1)
			{
				if (sap.PropFrame.GetRebarColumn_1(p, ref matL, ref matT,
						ref pattern, ref confineType, ref cover, ref nCircle, ref n3, ref n2, ref barName, ref tieName, ref tieSpacing,
						ref legs2, ref legs3, ref designed, ref cornerName, ref extraA, ref extraB) != 0)
				{
					cornerName = "";
					if (sap.PropFrame.GetRebarColumn(p, ref matL, ref matT,
						ref pattern, ref confineType, ref cover, ref nCircle, ref n3, ref n2, ref barName, ref tieName, ref tieSpacing,
						ref legs2, ref legs3, ref designed) != 0)
						continue;
				}
				// Circles need pattern 2 with at least four bars. Rectangles need pattern 1 with
				// at least two bars along each face.
				if ((circle ? pattern != 2 || nCircle < 4 : pattern != 1 || n3 < 2 || n2 < 2))
					continue;
				double barA = 0, barD = 0, tieA = 0, tieD = 0, cornerA, cornerD;
				sap.PropRebar.GetRebarProps(barName, ref barA, ref barD);
				sap.PropRebar.GetRebarProps(tieName, ref tieA, ref tieD);
				// If the tie bar can't be resolved, a 10-diameter definition is looked up instead;
				// if that also fails, the tie stays at zero size.
				if (tieD <= 0.0 || tieA <= 0.0)
				{
					tieName = RebarName(sap, null, 10.0) ?? "";
					if (tieName.Length == 0 || sap.PropRebar.GetRebarProps(tieName, ref tieA, ref tieD) != 0)
					{
						tieA = 0.0;
						tieD = 0.0;
					}
				}
				cornerA = 0.0;
				cornerD = 0.0;
				// A corner bar counts only on rectangles, and only when it is named, differs from
				// the main bar and resolves. A failed lookup zeroes it.
				if (!circle && !string.IsNullOrWhiteSpace(cornerName) &&
					!string.Equals(cornerName, barName, StringComparison.OrdinalIgnoreCase) &&
					sap.PropRebar.GetRebarProps(cornerName, ref cornerA, ref cornerD) != 0)
				{
					cornerA = 0.0;
					cornerD = 0.0;
				}
				// The concrete strength comes from the section material and the yield strength
				// from the longitudinal rebar material. Either one at zero, or a zero bar area,
				// drops the section.
				double fc = Fc(sap, mat, rebCache), fy = Fy(sap, matL, rebCache);
				if (fc <= 0.0 || fy <= 0.0 || barA <= 0.0)
					continue;
				// Edge is the distance from the face to the bar centre. With cover 40, tie 10 and
				// bar 20 it is 40+10+10 = 60. A rectangle with n3 = 3 and n2 = 4 holds 2(3+4)−4 =
				// 10 bars, since the corners are shared. ConfineType values at or below 0 become
				// 1.
				catalog[p] = new SizingSection { Name = p, B = width, H = depth, Round = circle, ConfineType = confineType > 0 ? confineType : 1,
					Cover = cover, Edge = cover + tieD + barD / 2.0,
					N3 = circle ? 0 : n3, N2 = circle ? 0 : n2,
					NBars = circle ? nCircle : 2 * (n3 + n2) - 4, BarName = barName, BarDia = barD, BarArea = barA,
					CornerBarName = cornerA > 0.0 ? cornerName : null, CornerDia = cornerA > 0.0 ? cornerD : 0.0, CornerArea = cornerA,
					Designed = designed,
					Fc = fc, Fy = fy, Mat = mat, MatLong = matL, MatTie = matT,
					TieName = tieName, TieDia = tieD, TieArea = tieA, TieSpacing = tieSpacing, Legs2 = legs2, Legs3 = legs3 };
			}
		}
		return catalog;
	}
	/// <summary>
	/// Builds a name from the dimensions divided by 10. For example, (400, 500, 12, 20) gives
	/// "C40X50-12T20".
	/// </summary>
	public static string LayoutName(double b, double h, int nBars, double dia)
	{
		return "C" + (b / 10.0).ToString("0") + "X" + (h / 10.0).ToString("0") + "-" + nBars + "T" + dia.ToString("0");
	}
	/// <summary>
	/// RoundName(600) gives "CD60", and RoundName(600, 10, 25) gives "CD60-10T25".
	/// </summary>
	public static string RoundName(double dia, int nBars = 0, double bar = 0)
	{
		return "CD" + (dia / 10.0).ToString("0") + (nBars > 0 ? "-" + nBars + "T" + bar.ToString("0") : "");
	}
	/// <summary>
	/// Enumerates rectangular bar layouts for the dimensions of dims, one bar diameter at a time,
	/// over every pair of face counts that Counts allows. Only layouts with steel ratio between 1%
	/// and rhoMax are kept. Each result is a Virtual copy that takes its materials and ties from
	/// dims.
	/// </summary>
	public static List<SizingSection> Layouts(SizingSection dims, double rhoMax, Func<double, double> barArea, double maxHx = 0.0, bool allTied = false)
	{
		if (dims.Round) return RoundLayouts(dims, rhoMax, barArea);
		List<SizingSection> results = new List<SizingSection>();
		double tieD = dims.TieDia > 0.0 ? dims.TieDia : 10.0;
		foreach (double barDia in BarSizes)
		{
			// The bar-centre span is the section size minus two edges. If the bars don't fit, that
			// diameter is skipped.
			double edge = dims.Cover + tieD + barDia / 2.0;
			double iw = dims.B - 2.0 * edge;
			double id = dims.H - 2.0 * edge;
			if (iw <= 0.0 || id <= 0.0) continue;
			// The minimum centre spacing is the bar diameter plus a clear gap of max(1.5·d, 40):
			// 60 for a 20 bar and 80 for a 32 bar. The maximum spacing is maxHx when it is given,
			// otherwise 300 + d.
			double minCc = barDia + Math.Max(1.5 * barDia, 40.0);
			double maxCc = maxHx > 0.0 ? maxHx : 300.0 + barDia;
			List<int> bs = Counts(iw, minCc, maxCc);
			List<int> bd = Counts(id, minCc, maxCc);
			double ab = barArea(barDia);
			if (ab <= 0.0) continue;
			foreach (int bx in bs)
				foreach (int by in bd)
				{
					// Corner bars are shared by two faces. For example, bx = 3 and by = 4 give
					// 2(3+4)−4 = 10 bars.
					int n = 2 * (bx + by) - 4;
					double rho = n * ab / (dims.B * dims.H);
					// The 1e-9 slack keeps a ratio that lands exactly on 1% or on rhoMax inside
					// the range.
					if (rho < 0.01 - 1e-9 || rho > rhoMax + 1e-9) continue;
					// Legs3 counts ties across the by bars on the depth faces and Legs2 across the
					// bx bars on the width faces. Each count is sized from the spacing of its own
					// row.
					results.Add(new SizingSection {
						Name = LayoutName(dims.B, dims.H, n, barDia), B = dims.B, H = dims.H,
						Cover = dims.Cover, Edge = edge, N3 = bx, N2 = by, NBars = n,
						BarName = barDia.ToString("0"), BarDia = barDia, BarArea = ab,
						Designed = false, Fc = dims.Fc, Fy = dims.Fy,
						Mat = dims.Mat, MatLong = dims.MatLong, MatTie = dims.MatTie,
						TieName = dims.TieName, TieDia = tieD, TieArea = dims.TieArea,
						TieSpacing = dims.TieSpacing > 0.0 ? dims.TieSpacing : 100.0,
						Legs3 = Legs(by, id / (by - 1), maxHx, allTied), Legs2 = Legs(bx, iw / (bx - 1), maxHx, allTied),
						Virtual = true });
				}
		}
		return results;
	}
	/// <summary>
	/// Counts tie legs across a row of n bars at spacing s. Two bars always take 2 legs.
	/// </summary>
	public static int Legs(int n, double s, double maxHx, bool allTied)
	{
		if (n <= 2) return 2;
		int k = allTied ? 1 : 2;
		// Every k-th bar carries a tie leg; k shrinks until the distance between
		// tied bars stays within maxHx.
		while (k > 1 && maxHx > 0.0 && k * s > maxHx + 1e-6) k--;
		// This is the number of tied bars: every k-th bar plus the last one. With n = 5 and maxHx
		// = 0, k stays 2 and gives (4+1)/2+1 = 3. With s = 100 and maxHx = 150, 2·100 exceeds 150,
		// so k drops to 1 and gives 5.
		return (n - 1 + k - 1) / k + 1;
	}
	/// <summary>
	/// Steel ratio ceiling: 0.06 for special columns, otherwise 0.08, divided by one plus the
	/// spliced fraction. The fraction is clamped to 0..1 and defaults to 1. For example, a special
	/// column with the default fraction gets 0.03.
	/// </summary>
	public static double RhoCap(Etabs.Sdk.ControlContext ctx)
	{
		double splicedFraction = Math.Max(0.0, Math.Min(1.0, Num(Setting(ctx, "SplicedFraction"), 1.0)));
		return (SpecialColumns(ctx) ? 0.06 : 0.08) / (1.0 + splicedFraction);
	}
	public static double HxCap(Etabs.Sdk.ControlContext ctx)
	{
		// A special column limits the tie-supported bar spacing to NewMin; a value of 0 means no
		// limit in Layouts and Legs.
		return SpecialColumns(ctx) ? NewMin : 0.0;
	}
	public static bool SpecialColumns(Etabs.Sdk.ControlContext ctx)
	{
		// Ductility class per direction: 4 = special moment frame, 3 = special
		// through walls, 2 = intermediate, 1 = ordinary; the stricter direction governs.
		string x = (Setting(ctx, "LateralSystemX") ?? "").Trim();
		// The X direction falls back to the general LateralSystem setting and then to a fixed
		// default text. An empty Y, or a Y that begins with the "same as" marker, copies X.
		if (x.Length == 0) x = (Setting(ctx, "LateralSystem") ?? "").Trim();
		string y = (Setting(ctx, "LateralSystemY") ?? "").Trim();
		if (x.Length == 0) x = "قاب خمشی بتنی متوسط";
		if (y.Length == 0 || y.StartsWith("همان", StringComparison.Ordinal)) y = x;
		// Maps a text to 4, 2 or 1 according to its frame-kind marker words, or to −1 when the
		// text names no moment frame.
		Func<string, int> moment = delegate(string s)
		{
			return s.Contains("دوگانه") ? (s.Contains("متوسط") ? 2 : 4)
				: s.Contains("قاب خمشی") ? (s.Contains("معمولی") ? 1 : s.Contains("متوسط") ? 2 : 4)
				: -1;
		};
		Func<string, bool> wall = delegate(string s)
		{
			return s.Contains("دیوار") && !s.Substring(s.IndexOf("دیوار", StringComparison.Ordinal)).Contains("معمولی");
		};
		// A direction without a frame class counts as 3 when anything, including a wall flag,
		// makes the system special, and as 0 otherwise. When one direction is 2 and the other is
		// −1, the result is 3, so the column is special. When both directions are 2, the result is
		// 2, so it is not special.
		int a = moment(x), b = moment(y);
		bool special = a >= 2 || b >= 2 || wall(x) || wall(y);
		if (a < 0) a = special ? 3 : 0;
		if (b < 0) b = special ? 3 : 0;
		int w = Math.Max(a, b);
		return w == 4 || w == 3;
	}
	private static string Setting(Etabs.Sdk.ControlContext ctx, string key)
	{
		// Reads a setting from the control context's text first and then from its raw input, which
		// is converted with the invariant culture; a missing context gives null.
		if (ctx == null) return null;
		string t = ctx.GetText(key, null);
		if (!string.IsNullOrWhiteSpace(t)) return t;
		object o = ctx.Input(key);
		return o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
	}
	private static double Num(string s, double fallback)
	{
		double d;
		// Parses a setting as an invariant-culture number and returns the fallback when it is
		// blank or cannot be parsed.
		return string.IsNullOrWhiteSpace(s) || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? fallback : d;
	}
	/// <summary>
	/// Round counterpart of Layouts. For each diameter it tries every bar count whose chord spacing
	/// fits, and keeps those with steel ratio in the range from 1% to rhoMax. It computes no tie
	/// legs.
	/// </summary>
	private static List<SizingSection> RoundLayouts(SizingSection dims, double rhoMax, Func<double, double> barArea)
	{
		List<SizingSection> results = new List<SizingSection>();
		double tieD = dims.TieDia > 0.0 ? dims.TieDia : 10.0;
		foreach (double barDia in BarSizes)
		{
			double edge = dims.Cover + tieD + barDia / 2.0;
			// The bar circle's radius is half the diameter minus the edge. dims.B holds the
			// diameter.
			double radius = dims.B / 2.0 - edge;
			double ab = barArea(barDia);
			if (radius <= 0.0 || ab <= 0.0)
				continue;
			double minCc = barDia + Math.Max(1.5 * barDia, 40.0);
			// Six to forty bars, as long as the chord between neighbouring bars
			// keeps the minimum spacing.
			for (int n = 6; n <= 40 && 2.0 * radius * Math.Sin(Math.PI / n) >= minCc - 1e-6; n++)
			{
				// Ag is taken from dims here, whereas the rectangular path uses B·H directly.
				double rho = n * ab / dims.Ag;
				if (rho < 0.01 - 1e-9 || rho > rhoMax + 1e-9)
					continue;
				results.Add(new SizingSection {
					Name = RoundName(dims.B, n, barDia), B = dims.B, H = dims.B,
					Round = true, ConfineType = dims.ConfineType,
					Cover = dims.Cover, Edge = edge, NBars = n,
					BarName = barDia.ToString("0"), BarDia = barDia, BarArea = ab,
					Designed = false, Fc = dims.Fc, Fy = dims.Fy,
					Mat = dims.Mat, MatLong = dims.MatLong, MatTie = dims.MatTie,
					TieName = dims.TieName, TieDia = tieD, TieArea = dims.TieArea,
					TieSpacing = dims.TieSpacing > 0.0 ? dims.TieSpacing : 100.0, Virtual = true });
			}
		}
		return results;
	}
	/// <summary>
	/// Returns the bar counts from 2 to 20 whose centre spacing over span stays between minCc and
	/// maxCc. For example, span 300 with minCc 60 and maxCc 320 gives 2 through 6; 7 bars would
	/// give 50 and stop the loop.
	/// </summary>
	private static List<int> Counts(double span, double minCc, double maxCc)
	{
		List<int> counts = new List<int>();
		for (int n = 2; n <= 20; n++)
		{
			double cc = span / (n - 1);
			// Spacing only shrinks as n grows, so the first spacing below the minimum ends the
			// search.
			if (cc < minCc) break;
			if (cc <= maxCc) counts.Add(n);
		}
		return counts;
	}
	/// <summary>
	/// Returns the first of PickLayouts, or null when no layout qualifies.
	/// </summary>
	public static SizingSection PickLayout(SizingSection dims, double asReq, SizingSection upper, double rhoMax, Func<double, double> barArea, double maxHx = 0.0, bool allTied = false)
	{
		return PickLayouts(dims, asReq, upper, rhoMax, barArea, maxHx, allTied).FirstOrDefault();
	}
	/// <summary>
	/// Keeps the layouts that meet the required steel area and still cover the frame above. They
	/// are ordered by steel area, then bar count, then imbalance, so the lightest and most even
	/// layout comes first.
	/// </summary>
	public static List<SizingSection> PickLayouts(SizingSection dims, double asReq, SizingSection upper, double rhoMax, Func<double, double> barArea, double maxHx = 0.0, bool allTied = false)
	{
		return Layouts(dims, rhoMax, barArea, maxHx, allTied)
			.Where(delegate(SizingSection s) { return s.As >= asReq - 1e-6 && Covers(s, upper); })
			.OrderBy(delegate(SizingSection s) { return s.As; })
			.ThenBy(delegate(SizingSection s) { return s.NBars; })
			.ThenBy(Imbalance)
			.ToList();
	}
	/// <summary>
	/// When either section is designed, or when nothing is above, the check passes. Otherwise the
	/// section must have at least as many bars, and neither a smaller bar diameter nor a smaller
	/// MaxDia, than the one above. The 0.01 slack absorbs rounding.
	/// </summary>
	public static bool Covers(SizingSection s, SizingSection upper)
	{
		return upper == null || upper.Designed || s.Designed ||
			(s.NBars >= upper.NBars && s.BarDia >= upper.BarDia - 0.01 && s.MaxDia >= upper.MaxDia - 0.01);
	}
	/// <summary>
	/// Difference between the bar spacings along the width and along the depth. For example, B =
	/// 400, H = 500, Edge 60, N3 = 3 and N2 = 4 give |280/2 − 380/3| ≈ 13.3. Round sections, and
	/// sections with fewer than two bars per face, count as balanced.
	/// </summary>
	private static double Imbalance(SizingSection s)
	{
		if (s.Round || s.N3 < 2 || s.N2 < 2) return 0.0;
		return Math.Abs((s.B - 2.0 * s.Edge) / (s.N3 - 1) - (s.H - 2.0 * s.Edge) / (s.N2 - 1));
	}
	public static bool SameLayout(SizingSection a, SizingSection b)
	{
		if (a == null || b == null) return false;
		// Designed sections match on shape and size alone. Undesigned ones must also match bar
		// counts, diameters, tie legs and cover within Tol.
		return a.Round == b.Round && Math.Abs(a.B - b.B) < Tol && Math.Abs(a.H - b.H) < Tol && a.Designed == b.Designed &&
			(a.Designed || (a.N3 == b.N3 && a.N2 == b.N2 && a.NBars == b.NBars &&
			 Math.Abs(a.BarDia - b.BarDia) < Tol && Math.Abs(a.CornerDia - b.CornerDia) < Tol &&
			 a.Legs2 == b.Legs2 && a.Legs3 == b.Legs3 && Math.Abs(a.Cover - b.Cover) < Tol));
	}
	/// <summary>
	/// Adds s under its name, or returns the existing entry when that entry has the same layout. On
	/// a clash with a different layout it tries Name-2 up to Name-99. The first free slot renames s
	/// in place; an identical occupant is returned instead of s.
	/// </summary>
	public static SizingSection Register(Dictionary<string, SizingSection> catalog, SizingSection s)
	{
		SizingSection have;
		if (!catalog.TryGetValue(s.Name, out have))
		{
			catalog[s.Name] = s;
			return s;
		}
		if (SameLayout(have, s)) return have;
		string original = s.Name;
		for (int k = 2; k < 100; k++)
		{
			string n = original + "-" + k;
			if (!catalog.TryGetValue(n, out have))
			{
				s.Name = n;
				catalog[n] = s;
				return s;
			}
			if (SameLayout(have, s)) return have;
		}
		// When every suffix up to 99 holds a different layout, s comes back unregistered under its
		// original name.
		return s;
	}
	/// <summary>
	/// Builds the catalog that the sizing steps choose from. It starts as a copy of catalog, so
	/// existing model sections keep their entries. It then adds the bar layouts of one prototype
	/// per dimension, the round diameters from RoundLadder and, when newSections is set, a grid of
	/// new rectangular dimensions.
	/// </summary>
	public static Dictionary<string, SizingSection> Expand(cSapModel sap, Dictionary<string, SizingSection> catalog, double rhoMax, double maxHx = 0.0, bool newSections = false, string fallbackMat = null)
	{
		// Candidate layouts for every catalog dimension: alternative bar counts
		// and diameters within the reinforcement ratio limits.
		Dictionary<string, SizingSection> all = new Dictionary<string, SizingSection>(catalog, StringComparer.OrdinalIgnoreCase);
		Dictionary<double, double> areas = BarAreas(sap);
		// A diameter missing from BarAreas maps to area 0, which makes Layouts skip it.
		Func<double, double> barArea = delegate(double d) { double a; return areas.TryGetValue(d, out a) ? a : 0.0; };
		// Groups sections by shape and rounded size, such as "400x500" or "O600x600", and keeps
		// one per group, preferring a designed one.
		List<SizingSection> protos = catalog.Values
			.GroupBy(delegate(SizingSection s) { return (s.Round ? "O" : "") + Math.Round(s.B) + "x" + Math.Round(s.H); })
			.Select(delegate(IGrouping<string, SizingSection> g) { return g.OrderBy(delegate(SizingSection s) { return s.Designed ? 0 : 1; }).First(); })
			.ToList();
		// RoundLadder may already place designed round sections straight into all.
		protos.AddRange(RoundLadder(sap, catalog, all));
		List<SizingSection> generated = newSections ? NewDims(sap, catalog, protos, fallbackMat) : new List<SizingSection>();
		// A generated dimension whose name is already taken in the model is
		// filed under the first free -n slot instead.
		HashSet<string> taken = null;
		// Model frame-section names are read only when there are generated dimensions, because
		// only those are renamed around existing names by Free.
		if (generated.Count > 0)
		{
			int frameCount = 0;
			string[] frameNames = null;
			sap.PropFrame.GetNameList(ref frameCount, ref frameNames);
			taken = new HashSet<string>(frameNames ?? new string[0], StringComparer.OrdinalIgnoreCase);
		}
		foreach (SizingSection proto in protos.Concat(generated))
		{
			// Generated prototypes are told apart by reference, since protos and generated are
			// distinct objects.
			bool gen = generated.Contains(proto);
			// Layouts are registered in order of increasing imbalance. Among same-named layouts,
			// the most balanced one therefore gets the plain name and the others get -2, -3
			// suffixes.
			List<SizingSection> layouts = Layouts(proto, rhoMax, barArea, maxHx, false)
				.OrderBy(Imbalance).ToList();
			foreach (SizingSection layout in layouts)
			{
				if (gen) Free(layout, taken, all);
				Register(all, layout);
			}
			// A designed generated dimension also gets its lightest, most balanced
			// layout under the plain dimension name.
			if (!gen || !proto.Designed) continue;
			// The twin is named without a bar suffix, for example "C40X50", and flagged Designed.
			// A designed frame can then be assigned the dimension without fixing a layout.
			SizingSection best = layouts.OrderBy(delegate(SizingSection s) { return s.As; })
				.ThenBy(Imbalance).FirstOrDefault();
			if (best == null) continue;
			SizingSection twin = best.Clone();
			twin.Name = "C" + (proto.B / 10.0).ToString("0") + "X" + (proto.H / 10.0).ToString("0");
			twin.Designed = true;
			Free(twin, taken, all);
			Register(all, twin);
		}
		return all;
	}
	private static List<SizingSection> NewDims(cSapModel sap, Dictionary<string, SizingSection> catalog, List<SizingSection> have, string fallbackMat)
	{
		List<SizingSection> news = new List<SizingSection>();
		SizingSection proto = NewProto(sap, catalog, fallbackMat);
		if (proto == null) return news;
		// Dimensions the catalog already holds are skipped; the generated ones are
		// designed whenever the catalog holds a designed rectangle.
		bool designed = catalog.Values.Any(delegate(SizingSection s) { return !s.Round && s.Designed; });
		// Walks the grid from NewMin to NewMax on both sides; the 0.5 slack keeps NewMax itself
		// despite floating-point accumulation.
		for (double b = NewMin; b <= NewMax + 0.5; b += NewStep)
			for (double h = NewMin; h <= NewMax + 0.5; h += NewStep)
			{
				// Skips any size that already matches a rectangular prototype within Tol.
				if (have.Any(delegate(SizingSection s) { return !s.Round && Math.Abs(s.B - b) < Tol && Math.Abs(s.H - h) < Tol; }))
					continue;
				SizingSection fresh = proto.Clone();
				// The bar count and diameter are zero here, so the name carries "-0T0". Expand
				// renames each layout from its own bar data.
				fresh.Name = LayoutName(b, h, 0, 0.0);
				fresh.B = b; fresh.H = h; fresh.Round = false; fresh.Designed = designed; fresh.Virtual = true;
				news.Add(fresh);
			}
		return news;
	}
	private static SizingSection NewProto(cSapModel sap, Dictionary<string, SizingSection> catalog, string fallbackMat)
	{
		// The template is the catalog's first rectangular, undesigned section with
		// plain confinement and no corner bars; without a catalog it is built from
		// the model's materials.
		SizingSection t = catalog.Values.OrderBy(delegate(SizingSection s) { return s.Round ? 1 : 0; }).ThenBy(delegate(SizingSection s) { return s.Designed ? 1 : 0; }).ThenBy(delegate(SizingSection s) { return s.Name; }, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
		// The ordering only prefers rectangular, undesigned sections; if the catalog holds none,
		// the first round or designed one is still used. The clone drops special confinement and
		// corner bars.
		if (t != null)
		{
			SizingSection p = t.Clone();
			p.ConfineType = 1;
			p.CornerBarName = null;
			p.CornerDia = 0.0;
			p.CornerArea = 0.0;
			return p;
		}
		// Without a catalog, materials are scanned in name order. The first concrete with positive
		// fc and the first rebar material with positive fy are used, and fallbackMat, when given,
		// takes the concrete's place.
		Dictionary<string, double> cache = new Dictionary<string, double>();
		string mc = fallbackMat;
		string ms = null;
		int mn = 0;
		string[] mnames = null;
		sap.PropMaterial.GetNameList(ref mn, ref mnames);
		foreach (string nm in (mnames ?? new string[0]).OrderBy(delegate(string x) { return x; }, StringComparer.OrdinalIgnoreCase))
		{
			eMatType tp = eMatType.Steel;
			int sd = 0;
			string gr = "";
			string gs = "";
			if (sap.PropMaterial.GetMaterial(nm, ref tp, ref sd, ref gr, ref gs) != 0)
				continue;
			if (mc == null && tp == eMatType.Concrete && Fc(sap, nm, cache) > 0.0)
				mc = nm;
			if (ms == null && tp == eMatType.Rebar && Fy(sap, nm, cache) > 0.0)
				ms = nm;
		}
		if (mc == null || ms == null) return null;
		// The tie must be a resolvable 10-diameter bar, or no template is built. Cover is set to
		// 40 and tie spacing to 100.
		string tie = RebarName(sap, null, 10.0);
		double ta = 0.0, td = 0.0;
		if (tie == null || sap.PropRebar.GetRebarProps(tie, ref ta, ref td) != 0 || ta <= 0.0) return null;
		return new SizingSection { Cover = 40.0, ConfineType = 1, Fc = Fc(sap, mc, cache), Fy = Fy(sap, ms, cache),
			Mat = mc, MatLong = ms, MatTie = ms, TieName = tie, TieDia = td, TieArea = ta, TieSpacing = 100.0 };
	}
	/// <summary>
	/// Renames a generated section whose name already exists in the model but not in all, using the
	/// first Name-k that is either unused in the model or already in all.
	/// </summary>
	private static void Free(SizingSection s, HashSet<string> taken, Dictionary<string, SizingSection> all)
	{
		// A name already in all is left alone, because Register will compare layouts there.
		if (taken == null || !taken.Contains(s.Name) || all.ContainsKey(s.Name)) return;
		string stem = s.Name;
		for (int k = 2; k < 100; k++)
		{
			string n = stem + "-" + k;
			if (!taken.Contains(n) || all.ContainsKey(n)) { s.Name = n; return; }
		}
	}
	/// <summary>
	/// Maps each vertical concrete frame whose section is not in the catalog to that section's
	/// name.
	/// </summary>
	public static Dictionary<string, string> UnlistedConcreteColumns(cSapModel sap, Dictionary<string, SizingSection> catalog)
	{
		Dictionary<string, string> result = new Dictionary<string, string>();
		Dictionary<string, bool> concrete = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		int n = 0;
		string[] names = null;
		sap.FrameObj.GetNameList(ref n, ref names);
		foreach (string fr in names ?? new string[0])
		{
			string sec = "";
			string ign = "";
			if (sap.FrameObj.GetSection(fr, ref sec, ref ign) != 0 || string.IsNullOrEmpty(sec) || catalog.ContainsKey(sec)) continue;
			// The concrete test runs once per section name and is cached. A section whose material
			// lookup fails counts as not concrete.
			if (!concrete.TryGetValue(sec, out bool heavy))
			{
				string mat = "";
				eMatType mt = eMatType.Steel;
				int colour = 0;
				string worry = "";
				string user = "";
				heavy = sap.PropFrame.GetMaterial(sec, ref mat) == 0 && !string.IsNullOrEmpty(mat) &&
					sap.PropMaterial.GetMaterial(mat, ref mt, ref colour, ref worry, ref user) == 0 && mt == eMatType.Concrete;
				concrete[sec] = heavy;
			}
			if (!heavy) continue;
			string head = "", tail = "";
			if (sap.FrameObj.GetPoints(fr, ref head, ref tail) != 0) continue;
			double hx = 0.0, hy = 0.0, hz = 0.0, tx = 0.0, ty = 0.0, tz = 0.0;
			sap.PointObj.GetCoordCartesian(head, ref hx, ref hy, ref hz);
			sap.PointObj.GetCoordCartesian(tail, ref tx, ref ty, ref tz);
			// Vertical means the ends differ by at most 1 in x and y and by at least 1 in z.
			if (Math.Abs(hx - tx) > 1.0 || Math.Abs(hy - ty) > 1.0 || Math.Abs(hz - tz) < 1.0) continue;
			result[fr] = sec;
		}
		return result;
	}
	public static int AdoptUnlisted(cSapModel sap, Dictionary<string, string> unlisted,
		Dictionary<string, SizingSection> all, Action<string, string, string> onChange, StringBuilder log)
	{
		// Each unlisted rectangular column adopts the smallest undesigned section at
		// least as large as its own, materialised in the model on the way.
		int changed = 0;
		Dictionary<string, double> cache = new Dictionary<string, double>();
		// Sections are ranked with Smaller, so the pick is the least area, then the squarest, then
		// the lightest steel.
		Comparer<SizingSection> order = Comparer<SizingSection>.Create(Smaller);
		// Unlocks the model so the sections can be edited.
		sap.SetModelIsLocked(false);
		foreach (KeyValuePair<string, string> it in unlisted)
		{
			eFramePropType type = eFramePropType.Rectangular;
			string fileName = "", mat = "", notes = "", guid = "";
			double depth = 0.0, width = 0.0;
			int colour = 0;
			// Only rectangular sections are handled; others are logged and skipped.
			if (sap.PropFrame.GetTypeOAPI(it.Value, ref type) != 0 || type != eFramePropType.Rectangular ||
				sap.PropFrame.GetRectangle(it.Value, ref fileName, ref mat, ref depth, ref width,
				ref colour, ref notes, ref guid) != 0) { log.AppendLine("⚠ " + it.Key + " (" + it.Value + "): فقط ستونِ مستطیلی مقطعِ تازه می‌گیرد"); continue; }
			SizingSection cur = new SizingSection { B = width, H = depth };
			// NoShrink keeps candidates no smaller than the frame's own width and depth, and
			// Designed excludes the fixed-bar designs.
			SizingSection adopt = all.Values.Where(delegate(SizingSection s) { return !s.Round && !s.Designed && NoShrink(s, cur); })
				.OrderBy(delegate(SizingSection s) { return s; }, order).FirstOrDefault();
			if (adopt == null)
			{
				log.AppendLine("⚠ " + it.Key + " (" + it.Value + " " + (width / 10.0).ToString("0") + "×" + (depth / 10.0).ToString("0") + "): مقطعِ تازه‌ای با این ابعاد نیست (سقف " + (NewMax / 10.0).ToString("0") + " سانت)");
				continue;
			}
			// The model's own material rides along under a section name of its own.
			if (!string.IsNullOrEmpty(mat) && !string.Equals(mat, adopt.Mat, StringComparison.OrdinalIgnoreCase) &&
				Fc(sap, mat, cache) > 0.0)
			{
				// The material name is added to the section name with every non-alphanumeric
				// character turned into an underscore. Register then either reuses a matching copy
				// or files it under a free suffix.
				SizingSection copy = adopt.Clone();
				copy.Mat = mat;
				copy.Fc = Fc(sap, mat, cache);
				copy.Name = adopt.Name + "-" + new string(mat.Select(delegate(char ch) { return char.IsLetterOrDigit(ch) ? ch : '_'; }).ToArray());
				adopt = Register(all, copy);
			}
			// Assign writes the section into the model if needed and returns −9 when that fails;
			// any nonzero code leaves the frame unchanged.
			int err = Assign(sap, it.Key, adopt);
			if (err != 0)
			{
				log.AppendLine("   ✖ SetSection " + it.Key + " کد " + err);
				continue;
			}
			log.AppendLine("   ✅ " + it.Key + ": " + it.Value + " → " + adopt.Name + "  (مقطعِ ستونیِ تازه)");
			if (onChange != null) onChange(it.Key, it.Value, adopt.Name);
			changed++;
		}
		return changed;
	}
	/// <summary>
	/// Proposes extra round diameters in RoundStep increments above the smallest catalog circle.
	/// Each one takes its materials, cover and bar from a template circle. A designed template also
	/// places the new sections straight into all.
	/// </summary>
	private static List<SizingSection> RoundLadder(cSapModel sap, Dictionary<string, SizingSection> catalog, Dictionary<string, SizingSection> all)
	{
		List<SizingSection> result = new List<SizingSection>();
		List<SizingSection> circles = catalog.Values.Where(delegate(SizingSection s) { return s.Round; }).ToList();
		if (circles.Count == 0) return result;
		int frameCount = 0;
		string[] frameNames = null;
		sap.PropFrame.GetNameList(ref frameCount, ref frameNames);
		// Holds the model's existing section names, used to avoid proposing names that exist in
		// the model but not in all.
		HashSet<string> taken = new HashSet<string>(frameNames ?? new string[0], StringComparer.OrdinalIgnoreCase);
		// The smallest round section, designed ones first, serves as the template.
		SizingSection proto = circles.OrderBy(delegate(SizingSection s) { return s.Designed ? 0 : 1; }).ThenBy(delegate(SizingSection s) { return s.B; }).First();
		// The top diameter is the larger of the biggest circle plus 300 and 1.13 times the largest
		// rectangular side rounded up to RoundStep. For example, circles of 500 and 600 and a 700
		// side give max(900, 800) = 900.
		double top = Math.Max(circles.Max(delegate(SizingSection s) { return s.B; }) + 300.0,
			Math.Ceiling(catalog.Values.Where(delegate(SizingSection s) { return !s.Round; }).Select(delegate(SizingSection s) { return Math.Max(s.B, s.H); }).DefaultIfEmpty(0.0).Max() * 1.13 / RoundStep) * RoundStep);
		// Diameters stop at RoundMax.
		top = Math.Min(RoundMax, top);
		double tieD = proto.TieDia > 0.0 ? proto.TieDia : 10.0;
		// Starts at the first multiple of RoundStep strictly above the smallest circle. A 500
		// circle starts at 550, and diameters already in the catalog are skipped.
		for (double d = Math.Ceiling((circles.Min(delegate(SizingSection s) { return s.B; }) + 1.0) / RoundStep) * RoundStep;
			d <= top + 0.5; d += RoundStep)
		{
			if (circles.Any(delegate(SizingSection s) { return Math.Abs(s.B - d) < Tol; }))
				continue;
			string name = RoundName(d);
			// A name that already exists as a model section outside the catalog is skipped rather
			// than overwritten. For example, at d = 800 with cover 40, π·690/150 rounds up to 15
			// bars.
			if (taken.Contains(name) && !all.ContainsKey(name)) continue;
			// Enough bars that their pitch on the circumference stays within
			// MaxUnsupportedClear, and at least six.
			int nBars = Math.Max(6, (int)Math.Ceiling(Math.PI * Math.Max(100.0, d - 2.0 * proto.Cover - 30.0) / MaxUnsupportedClear));
			SizingSection gen = new SizingSection {
				Name = name, B = d, H = d, Round = true, ConfineType = proto.ConfineType, Cover = proto.Cover,
				Edge = proto.Cover + tieD + proto.BarDia / 2.0, NBars = nBars,
				BarName = proto.BarName, BarDia = proto.BarDia, BarArea = proto.BarArea,
				Designed = true, Fc = proto.Fc, Fy = proto.Fy,
				Mat = proto.Mat, MatLong = proto.MatLong, MatTie = proto.MatTie,
				TieName = proto.TieName, TieDia = tieD, TieArea = proto.TieArea,
				TieSpacing = proto.TieSpacing > 0.0 ? proto.TieSpacing : 100.0, Virtual = true };
			// The section is generated as designed, but is entered in all only when the template
			// is designed and the name is free. It is returned either way, for Expand to build
			// layouts from.
			if (proto.Designed && !all.ContainsKey(name)) all[name] = gen;
			result.Add(gen);
		}
		return result;
	}
	public static Dictionary<double, double> BarAreas(cSapModel sap)
	{
		// Maps each size in BarSizes to the area of its rebar definition; diameters without a
		// usable definition are left out.
		Dictionary<double, double> areas = new Dictionary<double, double>();
		foreach (double d in BarSizes)
		{
			string nm = RebarName(sap, null, d);
			double a = 0.0, dd = 0.0;
			if (nm != null && sap.PropRebar.GetRebarProps(nm, ref a, ref dd) == 0 && a > 0.0)
				areas[d] = a;
		}
		return areas;
	}
	/// <summary>
	/// Writes a virtual section and its column rebar into the model. True when the
	/// section exists in the model afterwards.
	/// </summary>
	public static bool Ensure(cSapModel sap, SizingSection s)
	{
		// Sections already in the model pass at once. Bar and tie names are first resolved to
		// definitions that exist, falling back to a lookup by diameter.
		if (s == null || !s.Virtual) return true;
		string bar = RebarName(sap, s.BarName, s.BarDia), tie = RebarName(sap, s.TieName, s.TieDia);
		if (bar == null || tie == null) return false;
		s.BarName = bar; s.TieName = tie;
		// SetRectangle takes depth H before width B, matching how Catalog read it with
		// GetRectangle.
		if ((s.Round ? sap.PropFrame.SetCircle(s.Name, s.Mat, s.B, -1, AppName + " — ستونِ دایره‌ای", "")
			: sap.PropFrame.SetRectangle(s.Name, s.Mat, s.H, s.B, -1, AppName + " — چیدمانِ میلگرد", "")) != 0)
			return false;
		// Round sections use pattern 2 with their ConfineType and NBars. Rectangles use pattern 1,
		// confinement 1 and N3 and N2 bars per face, together with the tie legs.
		if ((s.Round ? sap.PropFrame.SetRebarColumn(s.Name, s.MatLong, s.MatTie, 2, s.ConfineType, s.Cover,
				s.NBars, 0, 0, s.BarName, s.TieName, s.TieSpacing, 0, 0, s.Designed)
			: sap.PropFrame.SetRebarColumn(s.Name, s.MatLong, s.MatTie, 1, 1, s.Cover,
				0, s.N3, s.N2, s.BarName, s.TieName, s.TieSpacing, s.Legs2, s.Legs3, s.Designed)) != 0)
			return false;
		// Cleared only after both calls succeed, so a later Assign retries a section that failed
		// partway.
		s.Virtual = false;
		return true;
	}
	public static string RebarName(cSapModel sap, string name, double dia)
	{
		// An existing name that resolves is returned unchanged.
		double a = 0.0, d = 0.0;
		if (!string.IsNullOrEmpty(name) && sap.PropRebar.GetRebarProps(name, ref a, ref d) == 0)
			return name;
		// Otherwise pick the definition of that diameter, preferring the plain
		// diameter name, then the name with a trailing "d".
		if (dia <= 0.0) return null;
		// Matches definitions with positive area within 0.5 of dia. For dia 20, the name "20"
		// ranks 0, "20d" ranks 1 and any other matching name ranks 2. The first name at the best
		// rank wins.
		int n = 0;
		string[] names = null;
		sap.PropRebar.GetNameList(ref n, ref names);
		string want = dia.ToString("0"), pick = null;
		int rank = 9;
		foreach (string r in (names ?? new string[0]))
		{
			if (sap.PropRebar.GetRebarProps(r, ref a, ref d) != 0 || a <= 0.0 || Math.Abs(d - dia) > 0.5) continue;
			string t = r.Trim();
			int k = string.Equals(t, want, StringComparison.OrdinalIgnoreCase) ? 0
				: string.Equals(t, want + "d", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
			if (k < rank) { rank = k; pick = r; }
		}
		return pick;
	}
	public static int Assign(cSapModel sap, string frame, SizingSection s)
	{
		// Returns −9 when the section cannot be created. Otherwise it returns the SetSection code,
		// with the section name first passed through MaterialGuard.Frame.
		if (!Ensure(sap, s)) return -9;
		return sap.FrameObj.SetSection(frame, MaterialGuard.Frame(sap, frame, s.Name), eItemType.Objects);
	}
	public static bool Supports(SizingSection lower, SizingSection upper)
	{
		// A lower section must be at least as wide and as deep as the one above, within Tol.
		if (lower == null || upper == null) return true;
		if (lower.B < upper.B - Tol || lower.H < upper.H - Tol) return false;
		// Only undesigned layouts compare bar counts and diameters.
		if (lower.Designed || upper.Designed) return true;
		return lower.NBars >= upper.NBars && lower.BarDia >= upper.BarDia - 0.01 &&
			lower.MaxDia >= upper.MaxDia - 0.01;
	}
	/// <summary>
	/// Section as seen from a lower frame turned 90° to it: width and depth, bar
	/// rows and tie legs swap.
	/// </summary>
	public static SizingSection Facing(SizingSection upper, string lowerFrame)
	{
		// Only rectangles turn, and only when the lower frame is in Turned.
		if (upper != null && !upper.Round && lowerFrame != null && Turned.Contains(lowerFrame))
			return Turn(upper);
		return upper;
	}
	public static SizingSection Turn(SizingSection s)
	{
		// Works on a clone, so the catalog entry keeps its own orientation.
		SizingSection t = s.Clone();
		t.B = s.H; t.H = s.B;
		t.N3 = s.N2; t.N2 = s.N3;
		t.Legs2 = s.Legs3; t.Legs3 = s.Legs2;
		return t;
	}
	/// <summary>
	/// Upsizing only — never reduce a column's cross-section. Round and rectangular
	/// columns are not interchangeable.
	/// </summary>
	public static bool NoShrink(SizingSection candidate, SizingSection current)
	{
		// Null current allows anything. Otherwise the shapes must match, and neither width nor
		// depth may drop by more than Tol.
		return current == null || (candidate.Round == current.Round && candidate.B >= current.B - Tol && candidate.H >= current.H - Tol);
	}
	/// <summary>
	/// Catalog order by area, then aspect (squarer first) — direction-less so a
	/// turned column below ranks exactly like its unturned section.
	/// </summary>
	public static int Smaller(SizingSection a, SizingSection b)
	{
		// Ag decides first, then how far the section is from square. Steel area is rounded before
		// comparing, and the name breaks any remaining tie, so the order is total.
		int c = a.Ag.CompareTo(b.Ag);
		if (c != 0) return c;
		c = Math.Abs(a.B - a.H).CompareTo(Math.Abs(b.B - b.H));
		if (c != 0) return c;
		// Undesigned layouts are ranked further by steel area, bar count and diameter.
		if (!a.Designed && !b.Designed)
		{
			c = Math.Round(a.As).CompareTo(Math.Round(b.As));
			if (c != 0) return c;
			c = a.NBars.CompareTo(b.NBars);
			if (c != 0) return c;
			c = a.BarDia.CompareTo(b.BarDia);
			if (c != 0) return c;
		}
		return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Smallest catalog section of the same designed kind that is not smaller than
	/// <paramref name="current"/>, supports <paramref name="upper"/>, carries no less
	/// steel when undesigned, and passes <paramref name="allowed"/>.
	/// </summary>
	public static SizingSection MinCover(SizingSection current, SizingSection upper, IEnumerable<SizingSection> catalog, Func<SizingSection, bool> allowed)
	{
		// The As slack of 1.0 lets a layout with nearly equal steel qualify.
		return catalog
			.Where(delegate(SizingSection s)
			{
				return s.Designed == current.Designed && NoShrink(s, current) && Supports(s, upper) &&
					(s.Designed || s.As >= current.As - 1.0) && (allowed == null || allowed(s));
			})
			.OrderBy(delegate(SizingSection s) { return s; }, Comparer<SizingSection>.Create(Smaller)).FirstOrDefault();
	}
	/// <summary>
	/// First frame below <paramref name="frame"/> that no allowed catalog section can
	/// turn into a support for the chain above it; null when the whole chain can follow.
	/// </summary>
	public static string ChainBlocker(string frame, SizingSection candidate, Dictionary<string, string> sectionOf,
		Dictionary<string, string> lower, Dictionary<string, SizingSection> catalog, Func<string, SizingSection, bool> capOk = null)
	{
		// Simulates a cascade without touching the model. It walks down while the next lower frame
		// is known, carrying the section that the frame above would end up with.
		SizingSection current = candidate;
		for (string lf; current != null && lower.TryGetValue(frame, out lf) && sectionOf.ContainsKey(lf); frame = lf)
		{
			SizingSection below;
			// A lower section outside the catalog ends the walk and counts as no blocker.
			if (!catalog.TryGetValue(sectionOf[lf], out below)) break;
			current = Facing(current, lf);
			// A frame that already supports the level above passes its own section downward.
			// Otherwise the smallest allowed cover becomes the new upper section.
			if (Supports(below, current)) { current = below; continue; }
			string capped = lf;
			SizingSection cover = MinCover(below, current, catalog.Values, delegate(SizingSection s) { return capOk == null || capOk(capped, s); });
			if (cover == null) return lf;
			current = cover;
		}
		return null;
	}
	public static string ChainFailure(cSapModel sap, string blocker, Dictionary<string, string> sectionOf)
	{
		string sec;
		// Builds the failure message from the blocker's label, adding its section name when known.
		return "زنجیرهٔ زیرین تا پایه مقطعِ کافی ندارد — " + FrameTag(sap, blocker) + (sectionOf != null && sectionOf.TryGetValue(blocker, out sec) ? " (" + sec + ")" : "");
	}
	public static string FrameTag(cSapModel sap, string frame)
	{
		string label = "", story = "";
		// Gives "label/story" when ETABS has a label for the frame, otherwise the frame name.
		return sap.FrameObj.GetLabelFromName(frame, ref label, ref story) == 0 && label != "" ? label + "/" + story : frame;
	}
	public static Dictionary<string, string> LowerMap(cSapModel sap, IEnumerable<string> frames)
	{
		// Frames are paired by shared joint: the bottom joint of a frame is the top
		// joint of the frame below it.
		Dictionary<string, string> heads = new Dictionary<string, string>();
		// heads maps each frame's top joint to that frame, spans maps each frame to its bottom
		// joint, and axes holds the local-axis angle.
		Dictionary<string, string> spans = new Dictionary<string, string>();
		Dictionary<string, double> axes = new Dictionary<string, double>();
		foreach (string fr in frames)
		{
			string point1 = "", point2 = "";
			if (sap.FrameObj.GetPoints(fr, ref point1, ref point2) != 0) continue;
			double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
			sap.PointObj.GetCoordCartesian(point1, ref x1, ref y1, ref z1);
			sap.PointObj.GetCoordCartesian(point2, ref x2, ref y2, ref z2);
			if (Math.Abs(x1 - x2) > 1.0 || Math.Abs(y1 - y2) > 1.0 || Math.Abs(z1 - z2) < 1.0) continue; // vertical frames only
			string bottom = z1 < z2 ? point1 : point2, top = z1 < z2 ? point2 : point1;
			// A second frame sharing the same top joint overwrites the first.
			heads[top] = fr;
			spans[fr] = bottom;
			double angle = 0.0;
			bool reflected = false;
			// Frames whose axis angle cannot be read never change their Turned state.
			if (sap.FrameObj.GetLocalAxes(fr, ref angle, ref reflected) == 0) axes[fr] = angle;
		}
		// A lower frame whose local axes differ from the upper one by about 90° is
		// marked as turned.
		Dictionary<string, string> lower = new Dictionary<string, string>();
		// A frame's bottom joint being another frame's top joint makes that other frame the one
		// below.
		foreach (KeyValuePair<string, string> p in spans)
		{
			string below;
			if (heads.TryGetValue(p.Value, out below))
			{
				lower[p.Key] = below;
				double a, b;
				if (axes.TryGetValue(p.Key, out a) && axes.TryGetValue(below, out b))
				{
					// Takes the angle difference modulo 180, kept non-negative. For example, 90
					// against 0 gives 90 and marks a turn, while 0 against 180 gives 0 and clears
					// it.
					double d = Math.Abs((((a - b) % 180.0) + 180.0) % 180.0);
					if (d > 45.0 && d < 135.0) Turned.Add(below); else Turned.Remove(below);
				}
			}
		}
		return lower;
	}
	public static Dictionary<string, string> UpperMap(Dictionary<string, string> lower)
	{
		Dictionary<string, string> upper = new Dictionary<string, string>();
		// Inverts lower; a frame sitting on two others keeps whichever comes last.
		foreach (KeyValuePair<string, string> kv in lower) upper[kv.Value] = kv.Key;
		return upper;
	}
	public static Dictionary<string, SizingDemand> ReadDemands(cSapModel sap, string folder, Dictionary<string, SizingSection> catalog, Func<string, string> sectionOf)
	{
		Dictionary<string, SizingDemand> demands = new Dictionary<string, SizingDemand>();
		string code = "";
		// The design code in use names both tables; "ACI 318-14" is used when none is reported.
		sap.DesignConcrete.GetCode(ref code);
		if (string.IsNullOrEmpty(code)) code = "ACI 318-14";
		foreach (Dictionary<string, string> row in Table(sap, folder, "Concrete Column PMM Envelope - " + code))
		{
			string ua = Get(row, "UniqueName");
			// Envelope rows without a frame name, or whose P cannot be read, are dropped. Each
			// remaining row adds a P, M Major, M Minor triple to that frame's demand.
			if (ua == "" || double.IsNaN(Num(Get(row, "P")))) continue;
			SizingDemand d;
			if (!demands.TryGetValue(ua, out d)) demands[ua] = d = new SizingDemand();
			d.Rows.Add(new double[] { Num(Get(row, "P")), Num(Get(row, "M Major")), Num(Get(row, "M Minor")) });
		}
		foreach (Dictionary<string, string> row in Table(sap, folder, "Concrete Column Design Summary - " + code))
		{
			string ua = Get(row, "UniqueName");
			SizingDemand d;
			// Summary rows apply only to frames that already have envelope rows.
			if (ua == "" || !demands.TryGetValue(ua, out d)) continue;
			string err = Get(row, "ErrMsg"), status = Get(row, "Status");
			// Check for real (non-trivial) errors only
			bool realErr = err != "" && !err.StartsWith("No Message", StringComparison.OrdinalIgnoreCase);
			// A real error message or an "O/S" status marks the frame as failed.
			bool overstressed = status.IndexOf("O/S", StringComparison.OrdinalIgnoreCase) >= 0;
			if (realErr || overstressed)
			{
				// ShearError stays set only while every failure is a shear message alone.
				bool shear = realErr && !overstressed && err.IndexOf("shear", StringComparison.OrdinalIgnoreCase) >= 0;
				// The first failure sets ShearError from its own row. Later failures can only
				// clear it.
				d.ShearError = d.Failed ? d.ShearError && shear : shear;
				d.Failed = true;
			}
			double r = Num(Get(row, "PMMRatio"));
			// Keeps the largest PMM ratio across the frame's rows.
			if (!double.IsNaN(r)) d.EtabsRatio = double.IsNaN(d.EtabsRatio) ? r : Math.Max(d.EtabsRatio, r);
			double asv = Num(Get(row, "As"));
			// The steel ratio is As over the gross area of the frame's current section, falling
			// back to the table's design section. The largest ratio is kept.
			string frameSection = sectionOf(ua) ?? Get(row, "DesignSect");
			SizingSection section;
			if (!double.IsNaN(asv) && catalog.TryGetValue(frameSection, out section) && section.Ag > 0.0)
				d.EtabsRho = double.IsNaN(d.EtabsRho) ? asv / section.Ag : Math.Max(d.EtabsRho, asv / section.Ag);
		}
		return demands;
	}
	/// <summary>
	/// Uniaxial nominal moment at axial load P by strain compatibility: nEdge bars in
	/// each face row and two in every intermediate row of nSide rows (no phi).
	/// </summary>
	public static double Mn(double b, double h, double edge, int nEdge, int nSide, double As, double fc, double fy, double P)
	{
		// Rows are placed from the compression face. With nEdge = 3 and nSide = 4 there are 10
		// bars: 3 in each face row and 2 in each of the two inner rows. Every bar gets As/10.
		int total = 2 * (nEdge + nSide) - 4;
		double each = As / total;
		List<double> ys = new List<double>();
		List<double> areas = new List<double>();
		ys.Add(edge);
		areas.Add(nEdge * each);
		for (int k = 1; k < nSide - 1; k++)
		{
			ys.Add(edge + (h - 2 * edge) * k / (nSide - 1));
			areas.Add(2 * each);
		}
		ys.Add(h - edge);
		areas.Add(nEdge * each);
		// beta1 is 0.85 up to fc 28 and drops 0.05 per 7 above that, with a floor of 0.65. For
		// example, fc 35 gives 0.80.
		double beta1 = fc <= 28.0 ? 0.85 : Math.Max(0.65, 0.85 - 0.05 * (fc - 28.0) / 7.0);
		Func<double, double[]> load = delegate(double c)
		{
			// Forces are summed for neutral-axis depth c, taking compression as positive. The
			// block depth a is capped at h, and moments are taken about mid-depth.
			double a = Math.Min(beta1 * c, h);
			double force = 0.85 * fc * a * b;
			double moment = force * (h / 2.0 - a / 2.0);
			for (int k = 0; k < ys.Count; k++)
			{
				double sig = Math.Max(-fy, Math.Min(fy, Es * Ecu * (c - ys[k]) / c));
				// Bars inside the compression block subtract the concrete they displace.
				if (ys[k] < a) sig -= 0.85 * fc;
				force += sig * areas[k];
				moment += sig * areas[k] * (h / 2.0 - ys[k]);
			}
			return new[] { force, moment };
		};
		// Bisects c between 1e-3 and 50h on the rising axial force. A P outside the force range at
		// the two ends gives 0, and 50 halvings narrow the interval far below a millimetre.
		double lo = 1e-3, hi = 50.0 * h;
		if (load(hi)[0] < P || load(lo)[0] > P) return 0.0;
		for (int i = 0; i < 50; i++)
		{
			double mid = (lo + hi) / 2.0;
			if (load(mid)[0] < P) lo = mid; else hi = mid;
		}
		return Math.Max(0.0, load((lo + hi) / 2.0)[1]);
	}
	/// <summary>
	/// Round-column counterpart of <see cref="Mn"/>: N bars spaced evenly about the
	/// centroid, with the neutral axis found by bisection (strain-compatibility
	/// capacity, no phi).
	/// </summary>
	public static double MnRound(double D, double edge, int n, double As, double fc, double fy, double P)
	{
		if (n < 1 || D <= 0.0) return 0.0;
		// Bar depths are measured from the compression face. Bar 0 sits nearest that face at r −
		// dist, and the rest are spaced evenly around the circle.
		double r = D / 2.0;
		double dist = r - edge;
		double bar = As / n;
		double[] ys = new double[n];
		for (int i = 0; i < n; i++) ys[i] = r - dist * Math.Cos(2.0 * Math.PI * i / n);
		double beta1 = fc <= 28.0 ? 0.85 : Math.Max(0.65, 0.85 - 0.05 * (fc - 28.0) / 7.0);
		Func<double, double[]> load = delegate(double c)
		{
			// The compression block is a circular segment of depth a. With half-angle θ, its area
			// is r²(θ − sinθ·cosθ) and its centroid lies 2r³sin³θ/(3·area) from the centre.
			double a = Math.Min(beta1 * c, D);
			double arg = Math.Max(-1.0, Math.Min(1.0, (r - a) / r));
			double theta = Math.Acos(arg);
			double area = r * r * (theta - Math.Sin(theta) * Math.Cos(theta));
			double centroid = area > 1e-9
				? 2.0 * r * r * r * Math.Pow(Math.Sin(theta), 3.0) / (3.0 * area) : r;
			double force = 0.85 * fc * area;
			double moment = force * centroid;
			for (int i = 0; i < n; i++)
			{
				double sig = Math.Max(-fy, Math.Min(fy, Es * Ecu * (c - ys[i]) / c));
				if (ys[i] < a) sig -= 0.85 * fc;
				force += sig * bar;
				moment += sig * bar * (r - ys[i]);
			}
			return new[] { force, moment };
		};
		// Same bisection and zero result as in Mn, over 0 to 50·D.
		double lo = 1e-3, hi = 50.0 * D;
		if (load(hi)[0] < P || load(lo)[0] > P) return 0.0;
		for (int i = 0; i < 50; i++)
		{
			double mid = (lo + hi) / 2.0;
			if (load(mid)[0] < P) lo = mid; else hi = mid;
		}
		return Math.Max(0.0, load((lo + hi) / 2.0)[1]);
	}
	/// <summary>
	/// Axis helper: Major = b·h with bars along b; Minor = h·b with bars along h.
	/// </summary>
	public static double MnAxis(SizingSection s, double As, double P, bool major)
	{
		// Round columns have no axis preference, so major and minor give the same result.
		if (s.Round) return MnRound(s.B, s.Edge, s.NBars, As, s.Fc, s.Fy, P);
		return major ? Mn(s.B, s.H, s.Edge, s.N3, s.N2, As, s.Fc, s.Fy, P)
			: Mn(s.H, s.B, s.Edge, s.N2, s.N3, As, s.Fc, s.Fy, P);
	}
	public static Dictionary<string, SizingColumn> Columns(cSapModel sap, Dictionary<string, SizingSection> catalog)
	{
		Dictionary<string, SizingColumn> cols = new Dictionary<string, SizingColumn>();
		int n = 0;
		string[] names = null;
		sap.FrameObj.GetNameList(ref n, ref names);
		foreach (string fr in names ?? new string[0])
		{
			string sec = "", ang = "";
			// Only frames whose section is in the catalog become columns. Z is the higher end,
			// used to start each stack from the top.
			if (sap.FrameObj.GetSection(fr, ref sec, ref ang) != 0 || !catalog.ContainsKey(sec)) continue;
			string lb = "", st = "";
			sap.FrameObj.GetLabelFromName(fr, ref lb, ref st);
			string a = "", b = "";
			sap.FrameObj.GetPoints(fr, ref a, ref b);
			double ax = 0, ay = 0, az = 0, bx2 = 0, by2 = 0, bz2 = 0;
			sap.PointObj.GetCoordCartesian(a, ref ax, ref ay, ref az);
			sap.PointObj.GetCoordCartesian(b, ref bx2, ref by2, ref bz2);
			cols[fr] = new SizingColumn { Name = fr, Section = sec, Label = lb, Story = st, Z = Math.Max(az, bz2) };
		}
		return cols;
	}
	/// <summary>
	/// Demand level of a frame: the ETABS P-M-M ratio over its limit for undesigned
	/// sections, the steel ratio over rhoMax for designed ones. Failed frames rate at
	/// least 1.01 (9.99 without a ratio); 0 when nothing is known.
	/// </summary>
	public static double Level(SizingSection s, SizingDemand d, double pmmLimit, double rhoMax)
	{
		// Designed sections are measured by steel ratio against rhoMax, and undesigned ones by the
		// ETABS PMM ratio against pmmLimit. For example, a ratio of 0.9 with limit 0.95 gives
		// 0.947, and 1.01 once the frame has failed.
		double etabsSide = s.Designed
			? (double.IsNaN(d.EtabsRho) ? double.NaN : d.EtabsRho / rhoMax)
			: (double.IsNaN(d.EtabsRatio) ? double.NaN : d.EtabsRatio / pmmLimit);
		if (d.Failed)
			return double.IsNaN(etabsSide) ? 9.99 : Math.Max(etabsSide, 1.01);
		if (!double.IsNaN(etabsSide)) return etabsSide;
		return 0.0;
	}
	/// <summary>
	/// Walks every column stack from the top down: flagged frames step up to the next
	/// catalog section whose chain below can follow, and frames that no longer support
	/// the level above are enlarged to the smallest allowed section that does.
	/// </summary>
	public static int ResizeChains(cSapModel sap, Dictionary<string, SizingColumn> columns, Dictionary<string, SizingSection> catalog, Dictionary<string, SizingDemand> demands,
		HashSet<string> bad, double pmmLimit, double rhoMax, Func<string, SizingSection, bool> capOk, Action<SizingColumn, string, string, string> onChange,
		HashSet<string> capBlocked, StringBuilder log, List<string> failed = null)
	{
		// LowerMap also refreshes Turned, which Facing uses throughout this walk.
		Dictionary<string, string> lower = LowerMap(sap, columns.Keys);
		Dictionary<string, string> upper = UpperMap(lower);
		Comparer<SizingSection> order = Comparer<SizingSection>.Create(Smaller);
		int changed = 0;
		// sectionOf tracks assignments as they happen, so ChainBlocker sees sections already
		// changed higher up.
		Dictionary<string, string> sectionOf = columns.ToDictionary(delegate(KeyValuePair<string, SizingColumn> k) { return k.Key; }, delegate(KeyValuePair<string, SizingColumn> k) { return k.Value.Section; });
		// Each failure message is recorded once.
		Action<string> fail = delegate(string msg)
		{
			if (failed != null && !failed.Contains(msg)) failed.Add(msg);
		};
		sap.SetModelIsLocked(false);
		// Starts only from frames with nothing above them, highest first. Each walk follows lower
		// links while the frame below is a known column.
		foreach (SizingColumn col in columns.Values.Where(delegate(SizingColumn c) { return !upper.ContainsKey(c.Name); })
			.OrderByDescending(delegate(SizingColumn c) { return c.Z; }))
		{
			SizingSection above = null;
			string aboveLabel = null;
			for (SizingColumn cc = col; cc != null; cc = lower.ContainsKey(cc.Name) && columns.ContainsKey(lower[cc.Name]) ? columns[lower[cc.Name]] : null)
			{
				SizingSection cur = catalog[cc.Section];
				string ccName = cc.Name;
				// The section above is turned to this frame's orientation before any comparison.
				above = Facing(above, ccName);
				Func<SizingSection, bool> fits = delegate(SizingSection s) { return capOk == null || capOk(ccName, s); };
				SizingSection tgt = cur;
				string reason = null;
				SizingDemand d;
				// A flagged frame with demand data considers only sections of the same designed
				// kind that rank above its current one, are no smaller and support the level
				// above.
				if (bad.Contains(cc.Name) && demands.TryGetValue(cc.Name, out d))
				{
					List<SizingSection> sorted = catalog.Values
						.Where(delegate(SizingSection s) { return s.Designed == cur.Designed && NoShrink(s, cur) && (s.Designed || s.As >= cur.As - 1.0) && order.Compare(s, cur) > 0 && Supports(s, above) && s.Name != cur.Name; })
						.OrderBy(delegate(SizingSection s) { return s; }, order).ToList();
					log.AppendLine(cc.Label + "/" + cc.Story + " (" + cc.Name + ") " + cur + "  نسبتِ ایتبس/حد=" + Level(cur, d, pmmLimit, rhoMax).ToString("0.00"));
					// nextPlate is the first candidate the cap allows, and nextFit is the first
					// allowed one whose whole chain below can follow. The frame changes only when
					// nextFit exists.
					SizingSection nextPlate = sorted.FirstOrDefault(fits);
					SizingSection nextFit = nextPlate == null ? null : sorted.Where(fits)
						.FirstOrDefault(delegate(SizingSection s) { return ChainBlocker(cc.Name, s, sectionOf, lower, catalog, capOk) == null; });
					// Larger sections exist, but the cap allows none of them.
					bool capLimited = nextPlate == null && sorted.Count > 0;
					if (capLimited && capBlocked != null) capBlocked.Add(cc.Name);
					// When allowed candidates exist but none suits the chain, the blocking frame
					// of the smallest one is reported.
					string stranded = nextPlate != null && nextFit == null ? ChainFailure(sap, ChainBlocker(cc.Name, nextPlate, sectionOf, lower, catalog, capOk), sectionOf) : null;
					if (stranded != null) fail("ستون " + cc.Label + "/" + cc.Story + ": " + stranded);
					log.AppendLine(nextFit != null ? "   ↗ پله‌پله: " + nextFit.Name : capLimited ? "   ✖ سقفِ ابعادی مانع است (کوچک‌ترین بزرگ‌تر: " + sorted[0].Name + ")" : stranded != null ? "   ✖ " + stranded + " — ستون دست نخورد" : "   ✖ مقطعِ بزرگ‌تری نیست");
					if (nextFit != null) { tgt = nextFit; reason = "پله‌پله"; }
				}
				else if (!Supports(cur, above))
				{
					// A frame not flagged but no longer supporting the section above is enlarged.
					// A second MinCover without the cap tells whether only the cap stood in the
					// way.
					SizingSection cover = MinCover(cur, above, catalog.Values, fits);
					if (cover != null) { tgt = cover; reason = "سلسله‌مراتب — زیرِ " + aboveLabel; }
					else if (capOk != null && MinCover(cur, above, catalog.Values, null) != null)
					{
						if (capBlocked != null) capBlocked.Add(cc.Name);
						log.AppendLine("⚠ " + cc.Label + "/" + cc.Story + ": مقطعی که " + above.Name + " را پشتیبانی کند سقفِ ابعادی را می‌شکند");
						fail("ستون " + cc.Label + "/" + cc.Story + ": مقطعی که " + aboveLabel + " (" + above.Name + ") را پشتیبانی کند سقفِ ابعادی را می‌شکند");
					}
					else
					{
						log.AppendLine("⚠ " + cc.Label + "/" + cc.Story + ": مقطعی که " + above.Name + " را پشتیبانی کند نیست");
						fail("ستون " + cc.Label + "/" + cc.Story + ": مقطعی که " + aboveLabel + " (" + above.Name + ") را پشتیبانی کند نیست");
					}
				}
				if (tgt != cur)
				{
					int err = Assign(sap, cc.Name, tgt);
					if (err == 0)
					{
						log.AppendLine("   ✅ " + cc.Label + "/" + cc.Story + ": " + cur.Name + " → " + tgt.Name + "  (" + reason + ")");
						if (onChange != null) onChange(cc, cur.Name, tgt.Name, reason);
						// The column record and sectionOf are both updated, so later chain checks
						// see the new section.
						cc.Section = tgt.Name;
						sectionOf[cc.Name] = tgt.Name;
						changed++;
					}
					else
					{
						log.AppendLine("   ✖ SetSection " + cc.Name + " کد " + err);
						fail("ستون " + cc.Label + "/" + cc.Story + ": SetSection ِ " + tgt.Name + " نشد (کد " + err + ")" + (reason != null && reason.StartsWith("سلسله") ? " — زیرِ " + aboveLabel + " کوچک‌تر ماند" : ""));
						tgt = cur; // the levels below must stack on the column's actual section
					}
				}
				// Whatever this frame ends up with becomes the section that the next level down
				// must support.
				above = tgt;
				aboveLabel = cc.Label + "/" + cc.Story;
			}
		}
		return changed;
	}
	/// <summary>
	/// Reads the frame sections of the open model, opens <paramref name="mainPath"/>,
	/// assigns the same sections there (creating missing catalog sections) and saves
	/// it to <paramref name="savePath"/>.
	/// </summary>
	public static int SyncSections(cSapModel sap, string mainPath, string savePath, StringBuilder log)
	{
		// Units are forced to N-mm so the catalog read here matches what Ensure writes into the
		// other model.
		eUnits before = sap.GetPresentUnits();
		sap.SetPresentUnits(eUnits.N_mm_C);
		// Everything is read from the open model before OpenFile replaces it.
		Dictionary<string, SizingSection> catalog = Catalog(sap);
		Dictionary<string, string> sectionOf = new Dictionary<string, string>();
		int n = 0;
		string[] names = null;
		sap.FrameObj.GetNameList(ref n, ref names);
		foreach (string fr in names ?? new string[0])
		{
			string sec = "", ign = "";
			if (sap.FrameObj.GetSection(fr, ref sec, ref ign) == 0) sectionOf[fr] = sec;
		}
		// After OpenFile, sap refers to the main model, so units are set again there and the model
		// is unlocked.
		if (sap.File.OpenFile(mainPath) != 0) return -1;
		sap.SetModelIsLocked(false);
		sap.SetPresentUnits(eUnits.N_mm_C);
		int m = 0;
		string[] have = null;
		sap.PropFrame.GetNameList(ref m, ref have);
		HashSet<string> defined = new HashSet<string>(have ?? new string[0], StringComparer.OrdinalIgnoreCase);
		int changed = 0;
		foreach (KeyValuePair<string, string> kv in sectionOf)
		{
			string cur = "", ign = "";
			// Frames that are missing or already on the wanted section are skipped.
			if (sap.FrameObj.GetSection(kv.Key, ref cur, ref ign) != 0 || string.Equals(cur, kv.Value, StringComparison.OrdinalIgnoreCase)) continue;
			SizingSection want;
			// A wanted section not defined in the main model is created from the catalog. It is
			// flagged Virtual so Ensure writes it rather than returning at once.
			if (!defined.Contains(kv.Value) && catalog.TryGetValue(kv.Value, out want))
			{
				want.Virtual = true;
				if (!Ensure(sap, want))
				{
					if (log != null) log.AppendLine("✖ ساختِ " + kv.Value + " در مدلِ اصلی");
					continue;
				}
				defined.Add(kv.Value);
			}
			if (sap.FrameObj.SetSection(kv.Key, kv.Value, eItemType.Objects) == 0)
			{
				changed++;
				if (log != null) log.AppendLine(kv.Key + ": " + cur + " → " + kv.Value);
			}
		}
		// Units are restored before the save result is checked, so the original units return on
		// both outcomes. A failed save gives −1.
		int saved = sap.File.Save(savePath);
		sap.SetPresentUnits(before);
		if (saved != 0)
		{
			if (log != null) log.AppendLine("✖ Save " + savePath + " (" + saved + ")");
			return -1;
		}
		return changed;
	}
	/// <summary>
	/// Walks down from <paramref name="frame"/>: each lower frame that no longer
	/// supports the section above it is enlarged to the smallest allowed catalog
	/// section that does.
	/// </summary>
	public static int CascadeDown(cSapModel sap, string frame, Dictionary<string, string> sectionOf, Dictionary<string, string> lower,
		Dictionary<string, SizingSection> catalog, Func<string, SizingSection, bool> capOk, Action<string, string, string> onChange,
		Action<string, string> onFail = null)
	{
		int changed = 0;
		SizingSection above;
		// Unlike ChainBlocker, this walk assigns sections and stops at the first frame it cannot
		// fix.
		if (!catalog.TryGetValue(sectionOf[frame], out above)) return 0;
		for (string lf; lower.TryGetValue(frame, out lf) && sectionOf.ContainsKey(lf); frame = lf)
		{
			SizingSection below;
			if (!catalog.TryGetValue(sectionOf[lf], out below)) break;
			above = Facing(above, lf);
			// A lower frame that already supports the level above just passes its own section
			// down.
			if (Supports(below, above)) { above = below; continue; }
			string capped = lf;
			SizingSection support = MinCover(below, above, catalog.Values, delegate(SizingSection s) { return capOk == null || capOk(capped, s); });
			if (support == null)
			{
				// Without onFail, a frame that cannot be supported ends the walk silently.
				if (onFail == null) break;
				onFail(lf, "ستون " + FrameTag(sap, lf) + " (" + below.Name + "): مقطعی که " + FrameTag(sap, frame) + " (" + above.Name + ") را پشتیبانی کند نیست — زیرین کوچک‌تر از بالایی ماند");
				break;
			}
			int err = Assign(sap, lf, support);
			if (err != 0)
			{
				if (onFail == null) break;
				onFail(lf, "ستون " + FrameTag(sap, lf) + ": SetSection ِ " + support.Name + " نشد (کد " + err + ") — زیرین کوچک‌تر از بالایی (" + FrameTag(sap, frame) + ") ماند");
				break;
			}
			if (onChange != null) onChange(lf, below.Name, support.Name);
			// The new section is recorded, so the next level down is compared against it.
			sectionOf[lf] = support.Name;
			changed++;
			above = support;
		}
		return changed;
	}
	private static List<Dictionary<string, string>> Table(cSapModel sap, string folder, string key)
	{
		List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
		// ETABS writes the table to a CSV in folder. Spaces and slashes in the table name become
		// underscores in the file name.
		string csv = Path.Combine(folder, "_sizing_" + key.Replace(" ", "_").Replace("/", "_") + ".csv");
		string[] fields = new string[0];
		int n = 0;
		// An export error, a missing file, or a file with no data rows gives an empty list.
		if (sap.DatabaseTables.GetTableForDisplayCSVFile(key, ref fields, "", ref n, csv, ",") != 0 || !File.Exists(csv))
			return rows;
		string[] lines = File.ReadAllLines(csv);
		if (lines.Length < 2) return rows;
		// Header cells and data cells are trimmed of quotes and spaces. A row shorter than the
		// header simply lacks the later keys, and Get returns "" for them.
		string[] head = SplitCsv(lines[0]).Select(delegate(string h) { return h.Trim(new char[] { '"', ' ' }); }).ToArray();
		for (int i = 1; i < lines.Length; i++)
		{
			string[] cells = SplitCsv(lines[i]);
			Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int k = 0; k < head.Length && k < cells.Length; k++)
				row[head[k]] = cells[k].Trim(new char[] { '"', ' ' });
			rows.Add(row);
		}
		return rows;
	}
	private static string[] SplitCsv(string line)
	{
		List<string> cells = new List<string>();
		StringBuilder cur = new StringBuilder();
		bool quoted = false;
		// Commas split cells only outside quotes, and a doubled quote inside quotes is kept as one
		// literal quote.
		for (int i = 0; i < line.Length; i++)
		{
			char c = line[i];
			if (c == '"')
			{
				if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
				else quoted = !quoted;
			}
			else if (c == ',' && !quoted) { cells.Add(cur.ToString()); cur.Clear(); }
			else cur.Append(c);
		}
		// The last cell is always added, so an empty line yields one empty cell.
		cells.Add(cur.ToString());
		return cells.ToArray();
	}
	private static string Get(Dictionary<string, string> r, string k)
	{
		string v;
		// A missing column reads as an empty string.
		return r.TryGetValue(k, out v) ? v : "";
	}
	private static double Num(string s)
	{
		// Empty text gives NaN, and a percent sign is dropped before parsing, so "85%" reads as
		// 85.
		if (string.IsNullOrEmpty(s)) return double.NaN;
		s = s.Replace("%", "").Trim();
		double d;
		return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
	}
	private static double Fc(cSapModel sap, string mat, Dictionary<string, double> cache)
	{
		double v;
		// The prefixes keep concrete and rebar lookups of the same material name apart. A failed
		// lookup is cached as 0, so it is never retried within one cache.
		if (cache.TryGetValue("c:" + mat, out v)) return v;
		double fc = 0.0, eq = 0.0, fcs = 0.0, e = 0.0, nu = 0.0, a = 0.0, w = 0.0;
		bool light = false;
		int ss = 0, col = 0;
		if (sap.PropMaterial.GetOConcrete_1(mat, ref fc, ref light, ref eq, ref ss, ref col, ref fcs, ref e, ref nu, ref a, ref w) != 0) fc = 0.0;
		return cache["c:" + mat] = fc;
	}
	private static double Fy(cSapModel sap, string mat, Dictionary<string, double> cache)
	{
		double v;
		if (cache.TryGetValue("r:" + mat, out v)) return v;
		double fy = 0.0, fu = 0.0, eff = 0.0, effU = 0.0, e = 0.0, a = 0.0, u = 0.0;
		int grade = 0, col = 0;
		bool puts = false;
		if (sap.PropMaterial.GetORebar_1(mat, ref fy, ref fu, ref eff, ref effU, ref grade, ref col, ref e, ref a, ref u, ref puts) != 0) fy = 0.0;
		return cache["r:" + mat] = fy;
	}
}

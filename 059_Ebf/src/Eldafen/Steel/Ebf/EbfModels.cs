using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

// دستیار طراحی و ارزیابی قاب‌های مهاربندی واگرای باند فولادی (EBF) طبق استاندارد 2800 و AISC 341

namespace Eldafen.Steel.Ebf
{
#if EBF_MODELS_COPY // این انواع در EbfModel.cs، EbfCheck.cs و EbfParameters.cs ساخته می‌شوند
    /// <summary>نقش عضو فولادی در قاب EBF</summary>
    public enum EbfFrameRole
    {
        Unknown,
        Beam,
        Column,
        Brace,
        Link
    }

    /// <summary>کلاس پیوند EBF (AISC 341)</summary>
    public enum LinkClass
    {
        /// <summary>برشی e &lt; 1.6Mp/Vp</summary>
        Shear,
        /// <summary>میانی 1.6 ≤ e ≤ 2.6</summary>
        Intermediate,
        /// <summary>خمشی هر دو e &gt; 2.6</summary>
        Flexural
    }

    /// <summary>مشخصات وابستهٔ مقطع فولادی ETABS</summary>
    public class SteelSectionInfo
    {
        public string Name { get; set; } = "";
        public eFramePropType PropType { get; set; }
        public string Material { get; set; } = "";
        public double Fy { get; set; }
        public double Fu { get; set; }
        public double E { get; set; }
        public double Area { get; set; }
        public double I33 { get; set; }
        public double I22 { get; set; }
        public double Z33 { get; set; }
        public double S33 { get; set; }
        public double R33 { get; set; }
        public double R22 { get; set; }
        public double Depth { get; set; }
        public double Width { get; set; }
        public double Tf { get; set; }
        public double Tw { get; set; }
        public string DisplayText => $"{Name} — Fy={Fy:F0} MPa — {PropType}";
        /// <summary>
        /// The smaller radius governs slenderness in the capacity checks.
        /// </summary>
        public double RMin => Math.Min(R22, R33);
        public bool IsSteel { get; set; }
    }

    /// <summary>یک عضو قاب پس از استخراج از مدل</summary>
    public class FrameMember
    {
        public string UniqueName { get; set; } = "";
        public string Label { get; set; } = "";
        public string Story { get; set; } = "";
        public string SectionName { get; set; } = "";
        public string Point1 { get; set; } = "";
        public string Point2 { get; set; } = "";
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double Z1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Z2 { get; set; }
        public double Length { get; set; }
        public double AngleRad { get; set; }
        public EbfFrameRole Role { get; set; } = EbfFrameRole.Unknown;
        public string DirectionAxis { get; set; } = "";
        public double MidX => (X1 + X2) / 2d;
        public double MidY => (Y1 + Y2) / 2d;
        public double MidZ => (Z1 + Z2) / 2d;
    }

    /// <summary>پیوند تشخیص داده شده</summary>
    public class DetectedLink
    {
        public FrameMember LinkBeam { get; set; } = null!;
        public List<FrameMember> ConnectedBraces { get; set; } = new List<FrameMember>();
        public List<FrameMember> BeamsOutsideLink { get; set; } = new List<FrameMember>();
        public List<FrameMember> AdjacentColumns { get; set; } = new List<FrameMember>();
        public double BayLengthMm { get; set; }
    }

    /// <summary>پارامترهای طراحی و ارزیابی EBF</summary>
    public class EbfParameters
    {
        /// <summary>Ry مصالح فولاد (AISC 341 جدول 4-3 — پیش\u200Cفرض 1.1)</summary>
        public double RyFactor { get; set; } = 1.1d;
        /// <summary>Cd ضریب تغییرمکن غیرارتجاعی (2800 — حالت غیرویژه 4)</summary>
        public double CdFactor { get; set; } = 4.0d;
        /// <summary>ضریب R آیین\u200Cنامه ۲۸۰۰ نوع فولادی</summary>
        public double StdR { get; set; } = 7.0d;
    }

    /// <summary>نتیجه کنترل ظرفیت یک عضو تحت ضریب تقویتی</summary>
    public class CapacityDesignCheckResult
    {
        public FrameMember Member { get; set; } = null!;
        public SteelSectionInfo Section { get; set; } = null!;
        public string MemberRolePersian { get; set; } = "";
        public string LinkLabel { get; set; } = "";
        public double AmplifiedFactor { get; set; }
        public double AxialDemandKN { get; set; }
        public double AxialCapacityKN { get; set; }
        public double MomentDemandKNm { get; set; }
        public double MomentCapacityKNm { get; set; }
        public double InteractionRatio { get; set; }
        /// <summary>
        /// The 1.001 tolerance lets a ratio that rounds to 1.00 pass.
        /// </summary>
        public string Status => InteractionRatio <= 1.001 ? "✅ مناسب" : "❌ ناکافی";
        public string StatusPersian => InteractionRatio <= 1.001 ? "✅ ناحیه ظرفیت\u200Cدهی تأمین شده" : "❌ ظرفیت\u200Cدهی ناکافی (بازطراحی مقطع)";
    }

    /// <summary>نتیجه ارزیابی محدودیت\u200Cها و الزامات پیوند فولادی</summary>
    public class LinkCheckResult
    {
        public DetectedLink Detected { get; set; } = null!;
        public SteelSectionInfo Section { get; set; } = null!;
        public double LengthMm { get; set; }
        public double VpKN { get; set; }
        public double MpKNm { get; set; }
        public double VnKN { get; set; }
        public double LengthRatio { get; set; }
        public LinkClass Classification { get; set; }
        public double CompactnessRatio { get; set; }
        public double CompactnessLimit { get; set; }
        public string CompactnessElement { get; set; } = "";
        public bool CompactnessPassed { get; set; }
        public double VuDemandKN { get; set; }
        public double MuDemandKNm { get; set; }
        public double ShearRatio { get; set; }
        public double MomentRatio { get; set; }
        public double StoryDriftElastic { get; set; }
        public double GammaP { get; set; }
        public double GammaPLimit { get; set; }
        public double StiffenerSpacingMm { get; set; }
        public string StiffenerNote { get; set; } = "";
        public string FailureReason { get; set; } = "";
        public bool OverallPassed =>
            CompactnessPassed && ShearRatio <= 1.001 && MomentRatio <= 1.001 && GammaP <= GammaPLimit + 1e-6;
        public string OverallStatus => OverallPassed ? "✅ مطابق AISC / 2800" : "❌ عدم انطباق";
        public string ClassificationPersian => Classification switch
        {
            LinkClass.Shear => "پیوند برشی (e<1.6Mp/Vp)",
            LinkClass.Intermediate => "پیوند میانی (1.6Mp/Vp ≤ e ≤ 2.6Mp/Vp)",
            LinkClass.Flexural => "پیوند خمشی (e>2.6Mp/Vp)",
            _ => "نامشخص"
        };
    }

    /// <summary>آخرین وضعیت ارزیابی در حال اجرا برای ثبت در گزارش لاگ</summary>
    public class EbfEvaluationSnapshot
    {
        public List<LinkCheckResult> LinkChecks { get; set; } = new List<LinkCheckResult>();
        public List<CapacityDesignCheckResult> CapacityChecks { get; set; } = new List<CapacityDesignCheckResult>();
    }
#endif

    /// <summary>موتور اصلی استخراج و محاسبات طراحی و ارزیابی EBF</summary>
    public static class EbfEngine
    {
        /// <summary>
        /// Joints closer than this are treated as one point. Coordinates are read as millimetres.
        /// </summary>
        private const double PointTolMm = 150.0d;

        public static Dictionary<string, SteelSectionInfo> LoadSteelSections(cSapModel sap)
        {
            // Keys compare case-insensitively. Non-steel and unreadable sections are left out, so
            // frames using them are skipped later.
            var result = new Dictionary<string, SteelSectionInfo>(StringComparer.OrdinalIgnoreCase);
            int count = 0;
            string[]? names = null;
            if (sap.PropFrame.GetNameList(ref count, ref names) != 0 || names == null) return result;

            foreach (string nm in names)
            {
                if (string.IsNullOrWhiteSpace(nm)) continue;
                var info = ReadSingleSection(sap, nm);
                if (info != null && info.IsSteel) result[nm] = info;
            }
            return result;
        }

        public static SteelSectionInfo? ReadSingleSection(cSapModel sap, string name)
        {
            eFramePropType propType = eFramePropType.General;
            if (sap.PropFrame.GetTypeOAPI(name, ref propType) != 0) return null;
            string material = "";
            if (sap.PropFrame.GetMaterial(name, ref material) != 0 || string.IsNullOrWhiteSpace(material)) return null;

            eMatType matType = eMatType.NoDesign;
            int color = 0;
            string notes = "", guid = "";
            if (sap.PropMaterial.GetMaterial(material, ref matType, ref color, ref notes, ref guid) != 0) return null;
            // Only steel and cold-formed materials produce a section, so every section returned
            // has IsSteel true.
            if (matType != eMatType.Steel && matType != eMatType.ColdFormed) return null;

            // If the material call fails or gives no positive modulus, 200,000 MPa is used.
            double steelE = 200000d;
            double nu = 0.3d, alpha = 0d, g = 0d;
            if (sap.PropMaterial.GetMPIsotropic(material, ref steelE, ref nu, ref alpha, ref g, 0d) != 0 || steelE <= 0)
                steelE = 200000d;

            double fy = 240d, fu = 370d;
            double eh = 0d, ehi = 0d, fys = 0d, fus = 0d;
            int matTemp = 0;
            int shearFlag = 0;
            // Fy and Fu default to 240 and 370 when the read fails or gives no positive Fy.
            if (sap.PropMaterial.GetOSteel(material, ref fy, ref fu, ref eh, ref ehi, ref shearFlag, ref matTemp, ref fys, ref fus, ref g, 0d) != 0 || fy <= 0)
            {
                fy = 240d;
                fu = 370d;
            }

            double area = 0, as2 = 0, as3 = 0, j = 0, i2 = 0, i3 = 0, s2 = 0, s3 = 0, z2 = 0, z3 = 0, r2 = 0, r3 = 0;
            // Properties left at zero here are filled below where possible. The link check applies
            // its own fallbacks to the dimensions.
            sap.PropFrame.GetSectProps(name, ref area, ref as2, ref as3, ref j, ref i2, ref i3, ref s2, ref s3, ref z2, ref z3, ref r2, ref r3);

            double depth = 0, width = 0, tf = 0, tw = 0, t2b = 0, tfb = 0, dis = 0;
            string sm = "", fn = ""; int colFlag = 0;

            // Property types not listed keep zero dimensions.
            switch (propType)
            {
                case eFramePropType.I:
                    sap.PropFrame.GetISection(name, ref sm, ref fn, ref depth, ref width, ref tf, ref tw, ref t2b, ref tfb, ref colFlag, ref notes, ref guid);
                    break;
                case eFramePropType.Box:
                    sap.PropFrame.GetTube(name, ref sm, ref fn, ref depth, ref width, ref tf, ref tw, ref colFlag, ref notes, ref guid);
                    break;
                case eFramePropType.Pipe:
                    sap.PropFrame.GetPipe(name, ref sm, ref fn, ref depth, ref tf, ref colFlag, ref notes, ref guid);
                    // For a pipe, the outside diameter serves as depth and width, and the wall
                    // thickness as both tf and tw.
                    width = depth; tw = tf;
                    break;
                case eFramePropType.Channel:
                    sap.PropFrame.GetChannel(name, ref sm, ref fn, ref depth, ref width, ref tf, ref tw, ref colFlag, ref notes, ref guid);
                    break;
                case eFramePropType.DbChannel:
                    sap.PropFrame.GetDblChannel(name, ref sm, ref fn, ref depth, ref width, ref tf, ref tw, ref dis, ref colFlag, ref notes, ref guid);
                    break;
                case eFramePropType.Angle:
                    sap.PropFrame.GetAngle(name, ref sm, ref fn, ref depth, ref width, ref tf, ref tw, ref colFlag, ref notes, ref guid);
                    break;
                case eFramePropType.DblAngle:
                    sap.PropFrame.GetDblAngle(name, ref sm, ref fn, ref depth, ref width, ref tf, ref tw, ref dis, ref colFlag, ref notes, ref guid);
                    break;
            }

            // A missing radius of gyration is derived as √(I/A).
            if (r2 <= 0 && i2 > 0 && area > 0) r2 = Math.Sqrt(i2 / area);
            if (r3 <= 0 && i3 > 0 && area > 0) r3 = Math.Sqrt(i3 / area);
            // A missing plastic modulus is taken as 1.12·S33.
            if (z3 <= 0 && s3 > 0) z3 = 1.12d * s3;

            return new SteelSectionInfo
            {
                Name = name,
                PropType = propType,
                Material = material,
                Fy = fy,
                Fu = fu,
                E = steelE,
                Area = area,
                I33 = i3,
                I22 = i2,
                Z33 = z3,
                S33 = s3,
                R33 = r3,
                R22 = r2,
                Depth = depth,
                Width = width,
                Tf = tf,
                Tw = tw,
                IsSteel = true
            };
        }

        public static List<FrameMember> LoadSteelFrames(cSapModel sap, Dictionary<string, SteelSectionInfo> sections)
        {
            var list = new List<FrameMember>();
            int count = 0;
            string[]? names = null, story = null, propName = null, pt1 = null, pt2 = null;
            double[]? x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null;
            double[]? ang = null, off1 = null, off2 = null, off3 = null, off4 = null, off5 = null, off6 = null;
            int[]? csys = null;

            if (sap.FrameObj.GetAllFrames(ref count, ref names, ref propName, ref story, ref pt1, ref pt2,
                ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref ang, ref off1, ref off2, ref off3, ref off4, ref off5, ref off6, ref csys, "Global") != 0 || count <= 0 || names == null)
            {
                return list;
            }

            for (int i = 0; i < count; i++)
            {
                string sn = propName![i] ?? "";
                // Frames whose section is not a loaded steel section are skipped entirely.
                if (!sections.ContainsKey(sn)) continue;

                double dx = x2![i] - x1![i];
                double dy = y2![i] - y1![i];
                double dz = z2![i] - z1![i];

                double horizDist = Math.Sqrt(dx * dx + dy * dy);
                double geomLength = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Frames shorter than 10 mm are ignored.
                if (geomLength < 10.0d) continue;

                double absDz = Math.Abs(dz);
                EbfFrameRole role;
                // Near-vertical members become columns (horizontal share under 20%, rise over 200
                // mm). Near-horizontal ones become beams (rise share under 12%, run over 100 mm).
                // Inclined ones become braces. Members in between stay Unknown and take no part in
                // link detection.
                if ((horizDist / geomLength) < 0.20d && absDz > 200.0d) role = EbfFrameRole.Column;
                else if ((absDz / geomLength) < 0.12d && horizDist > 100.0d) role = EbfFrameRole.Beam;
                else if (((absDz / geomLength) >= 0.12d) && ((horizDist / geomLength) >= 0.15d)) role = EbfFrameRole.Brace;
                else role = EbfFrameRole.Unknown;

                // استخراج شماره عضو و طبقه نمایشی نرمالسازیشده از ETABS
                string displayLabel = names[i];
                string displayStory = story![i] ?? "";
                try
                {
                    string l = "", s = "";
                    // The ETABS label and story replace the unique name when available. On any
                    // failure the unique name and the story from GetAllFrames remain.
                    if (sap.FrameObj.GetLabelFromName(names[i], ref l, ref s) == 0)
                    {
                        if (!string.IsNullOrEmpty(l)) displayLabel = l;
                        if (!string.IsNullOrEmpty(s)) displayStory = s;
                    }
                }
                catch { }

                string dirAxis = "XY";
                // The axis is X or Y when one plan component is at least three times the other.
                // Plan diagonals and vertical members stay "XY".
                if (horizDist > 1.0d)
                {
                    if (Math.Abs(dx) >= 3.0d * Math.Abs(dy)) dirAxis = "X";
                    else if (Math.Abs(dy) >= 3.0d * Math.Abs(dx)) dirAxis = "Y";
                }

                list.Add(new FrameMember
                {
                    UniqueName = names[i],
                    Label = displayLabel,
                    Story = displayStory,
                    SectionName = sn,
                    Point1 = pt1![i] ?? "",
                    Point2 = pt2![i] ?? "",
                    X1 = x1![i], Y1 = y1![i], Z1 = z1![i],
                    X2 = x2![i], Y2 = y2![i], Z2 = z2![i],
                    Length = geomLength,
                    AngleRad = Math.Atan2(absDz, horizDist),
                    Role = role,
                    DirectionAxis = dirAxis
                });
            }
            return list;
        }

        public static List<DetectedLink> DetectLinkBeams(List<FrameMember> beams, List<FrameMember> braces, List<FrameMember> columns)
        {
            var links = new List<DetectedLink>();
            // With no beams or no braces, no link can be found.
            if (beams.Count == 0 || braces.Count == 0) return links;

            foreach (var beam in beams)
            {
                var ba1 = FindMembersAtPoint(braces, beam.X1, beam.Y1, beam.Z1);
                var ba2 = FindMembersAtPoint(braces, beam.X2, beam.Y2, beam.Z2);
                var c1 = FindMembersAtPoint(columns, beam.X1, beam.Y1, beam.Z1);
                var c2 = FindMembersAtPoint(columns, beam.X2, beam.Y2, beam.Z2);

                // j1 means braces meet both ends and no column touches either end. j2 and j3 mean
                // a column at one end, a brace at the other end, and no column at the brace end.
                bool j1 = ba1.Count > 0 && ba2.Count > 0 && c1.Count == 0 && c2.Count == 0;
                bool j2 = c1.Count > 0 && ba2.Count > 0 && c2.Count == 0;
                bool j3 = c2.Count > 0 && ba1.Count > 0 && c1.Count == 0;

                if (j1 || j2 || j3)
                {
                    var col = FindCollinearBeamsInBay(beam, beams);
                    double bayTotal = beam.Length + col.Sum(c => c.Length);
                    // A link that meets a column is dropped when it is longer than 55% of its
                    // collinear run. Example: a 3500 mm segment in a 6000 mm run (58%) is not
                    // taken as a link.
                    if ((j2 || j3) && col.Count > 0 && beam.Length > 0.55d * bayTotal) continue;
                    // A segment longer than 4000 mm is only accepted when braces meet both of its
                    // ends.
                    if (beam.Length > 4000.0d && !j1) continue;

                    // Bay length is the link plus the collinear beams touching it, floored at
                    // twice the link length. The floor is what applies when no neighbouring beam
                    // is found.
                    var link = new DetectedLink { LinkBeam = beam, BayLengthMm = Math.Max(bayTotal, beam.Length * 2.0d) };
                    // Braces from both ends are merged without duplicates by unique name.
                    foreach (var d in ba1.Concat(ba2))
                        if (!link.ConnectedBraces.Any(x => x.UniqueName == d.UniqueName)) link.ConnectedBraces.Add(d);
                    
                    link.BeamsOutsideLink.AddRange(col);

                    var zp = new List<Tuple<double, double, double>>
                    {
                        Tuple.Create(beam.X1, beam.Y1, beam.Z1),
                        Tuple.Create(beam.X2, beam.Y2, beam.Z2)
                    };
                    foreach (var c in col)
                    {
                        zp.Add(Tuple.Create(c.X1, c.Y1, c.Z1));
                        zp.Add(Tuple.Create(c.X2, c.Y2, c.Z2));
                    }
                    // Columns are collected at every end of the link and of its collinear beams,
                    // without duplicates.
                    foreach (var p in zp)
                        foreach (var c in FindMembersAtPoint(columns, p.Item1, p.Item2, p.Item3))
                            if (!link.AdjacentColumns.Any(x => x.UniqueName == c.UniqueName)) link.AdjacentColumns.Add(c);
                    links.Add(link);
                }
            }
            return links;
        }

        private static List<FrameMember> FindMembersAtPoint(List<FrameMember> list, double x, double y, double z)
        {
            var res = new List<FrameMember>();
            foreach (var f in list)
            {
                if (Dist3D(f.X1, f.Y1, f.Z1, x, y, z) < PointTolMm || Dist3D(f.X2, f.Y2, f.Z2, x, y, z) < PointTolMm)
                    res.Add(f);
            }
            return res;
        }

        private static List<FrameMember> FindCollinearBeamsInBay(FrameMember link, List<FrameMember> beams)
        {
            var res = new List<FrameMember>();
            double ldx = link.X2 - link.X1, ldy = link.Y2 - link.Y1;
            double ll = Math.Sqrt(ldx * ldx + ldy * ldy);
            if (ll < 1d) return res;
            ldx /= ll; ldy /= ll;

            foreach (var b in beams)
            {
                if (b.UniqueName == link.UniqueName) continue;
                // A beam must lie within 150 mm of the link's level and share an endpoint with it.
                // Only the segment directly attached on each side is collected.
                if (Math.Abs(b.MidZ - link.MidZ) > PointTolMm) continue;
                bool att = Dist3D(b.X1, b.Y1, b.Z1, link.X1, link.Y1, link.Z1) < PointTolMm ||
                           Dist3D(b.X1, b.Y1, b.Z1, link.X2, link.Y2, link.Z2) < PointTolMm ||
                           Dist3D(b.X2, b.Y2, b.Z2, link.X1, link.Y1, link.Z1) < PointTolMm ||
                           Dist3D(b.X2, b.Y2, b.Z2, link.X2, link.Y2, link.Z2) < PointTolMm;
                if (!att) continue;
                double bdx = b.X2 - b.X1, bdy = b.Y2 - b.Y1;
                double lb = Math.Sqrt(bdx * bdx + bdy * bdy);
                if (lb < 1d) continue;
                // This accepts beams within about 16° of the link direction in plan (cos 16° ≈
                // 0.96). The absolute value lets a beam drawn in the reverse direction count too.
                if (Math.Abs((bdx / lb) * ldx + (bdy / lb) * ldy) > 0.96d) res.Add(b);
            }
            return res;
        }

        public static EbfEvaluationSnapshot Evaluate(ControlContext ctx, cSapModel sap, EbfParameters parameters, Dictionary<string, SteelSectionInfo> sections)
        {
            var snap = new EbfEvaluationSnapshot();
            // Frames are reloaded on every call, and links whose own section is not a loaded steel
            // section are skipped.
            var allFrames = LoadSteelFrames(sap, sections);
            var beams = allFrames.Where(f => f.Role == EbfFrameRole.Beam).ToList();
            var braces = allFrames.Where(f => f.Role == EbfFrameRole.Brace).ToList();
            var columns = allFrames.Where(f => f.Role == EbfFrameRole.Column).ToList();

            var links = DetectLinkBeams(beams, braces, columns);
            var storyDrifts = ReadMaxStoryDrifts(sap);
            var seismicCombos = DetectSeismicCombosOrCases(sap);
            var gravityCombos = DetectGravityCombos(sap);

            foreach (var link in links)
            {
                if (!sections.TryGetValue(link.LinkBeam.SectionName, out var linkSec)) continue;
                var chk = EvaluateSingleLink(sap, link, linkSec, parameters, storyDrifts, seismicCombos);
                snap.LinkChecks.Add(chk);
                EvaluateCapacityDesign(sap, link, chk, sections, parameters, gravityCombos, snap.CapacityChecks);
            }
            return snap;
        }

        private static LinkCheckResult EvaluateSingleLink(cSapModel sap, DetectedLink dl, SteelSectionInfo sec, EbfParameters parameters, Dictionary<string, double> storyDrifts, List<string> seismicCombos)
        {
            double L = dl.LinkBeam.Length;
            // Missing dimensions fall back to a 200 × 100 mm shape with a 10 mm flange and a 6 mm
            // web, so every section yields finite ratios.
            double d = sec.Depth > 0 ? sec.Depth : 200d;
            double bf = sec.Width > 0 ? sec.Width : 100d;
            double tf = sec.Tf > 0 ? sec.Tf : 10d;
            double tw = sec.Tw > 0 ? sec.Tw : 6d;

            // Web area uses the clear depth between flanges, and a box counts two webs. Example: d
            // 300, tf 10, tw 8 gives 280 × 8 = 2240 mm². With Fy 240, Vp = 0.6 × 240 × 2240 =
            // 322,560 N, reported as 322.6 kN.
            double Aw = Math.Max(1d, (d - 2d * tf) * tw);
            if (sec.PropType == eFramePropType.Box) Aw *= 2d;
            double Vp = 0.6 * sec.Fy * Aw;
            // The larger of Z33 and 1.12·S33 is used, so a missing plastic modulus still gives a
            // moment.
            double Mp = sec.Fy * Math.Max(sec.Z33, sec.S33 * 1.12);
            // Nominal shear is capped by the shear that develops Mp at both link ends, 2Mp/e.
            double Vn = Math.Min(Vp, 2d * Mp / Math.Max(L, 1d));

            double ey = Vp > 0 ? Mp / Vp : 1000d;
            // Example: Mp 100 kN·m (1e8 N·mm) and Vp 400 kN give ey = 250 mm. A 500 mm link then
            // has ratio 2.0 and is intermediate. ey is floored at 1 mm.
            double lengthRatio = L / Math.Max(ey, 1d);

            LinkClass classification;
            if (lengthRatio <= 1.6d) classification = LinkClass.Shear;
            else if (lengthRatio <= 2.6d) classification = LinkClass.Intermediate;
            else classification = LinkClass.Flexural;

            double sqrtEFy = Math.Sqrt(sec.E / Math.Max(sec.Fy, 1.0d));
            double compVal, compLim;
            string compEl;
            if (sec.PropType == eFramePropType.Box)
            {
                double t = Math.Min(tf, tw);
                // For a box, the wall width is each outside dimension less 3t. The thinner of
                // flange and web is used for t.
                compVal = Math.Max(d - 3d * t, bf - 3d * t) / Math.Max(t, 1d);
                compLim = 0.55 * sqrtEFy;
                compEl = "دیواره قوطی b/t";
            }
            else
            {
                double bfTfRatio = 0.5 * bf / Math.Max(tf, 1d);
                double bfTfLim = 0.3 * sqrtEFy;
                double twRatio = Math.Max(0d, d - 2d * tf) / Math.Max(tw, 1d);
                double twLim = 1.49 * sqrtEFy;
                // The governing element is the one closer to its own limit in relative terms, not
                // the one with the larger raw ratio.
                if ((bfTfRatio / bfTfLim) >= (twRatio / twLim)) { compVal = bfTfRatio; compLim = bfTfLim; compEl = "بال bf/2tf"; }
                else { compVal = twRatio; compLim = twLim; compEl = "جان h/tw"; }
            }
            bool compPass = compVal <= compLim + 1e-6d;

            // Only seismic combos feed link demand. When none are found by name, demands are zero
            // and so are the shear and moment ratios.
            ReadMaxFrameForces(sap, dl.LinkBeam.UniqueName, seismicCombos, out double pDem, out double vDem, out double mDem);
            double phiVn = 0.9 * Vn;
            double phiMp = 0.9 * Mp;
            // A value of 9.99 marks a zero capacity as failing.
            double vRatio = phiVn > 0 ? vDem / phiVn : 9.99;
            double mRatio = phiMp > 0 ? mDem / phiMp : 9.99;

            // The default elastic drift of 0.0025 applies when the link's story has no positive
            // drift result.
            double drift = 0.0025;
            if (!string.IsNullOrEmpty(dl.LinkBeam.Story) && storyDrifts.TryGetValue(dl.LinkBeam.Story, out double sd) && sd > 0) drift = sd;
            // Plastic link rotation is the elastic story drift amplified by Cd, times bay length
            // over link length. BayLengthMm is at least twice the link length, so this factor is
            // never below 2. Example: Cd 4, drift 0.005, bay 6000 mm and link 1000 mm give 4 ×
            // 0.005 × 6 = 0.12.
            double gammaP = (parameters.CdFactor * drift) * (dl.BayLengthMm / Math.Max(L, 1d));

            double gammaLim;
            if (lengthRatio <= 1.6d) gammaLim = 0.08d;
            else if (lengthRatio >= 2.6d) gammaLim = 0.02d;
            else gammaLim = 0.08d - 0.06d * ((lengthRatio - 1.6d) / 1.0d);

            double spacing = 0d; string stNote;
            if (lengthRatio <= 1.6d)
            {
                // Rotation is clamped to 0.02–0.08 first, so the coefficient runs from 52 at 0.02
                // down to 30 at 0.08. Example: gammaP 0.08, tw 8 mm and d 300 mm give 30 × 8 −
                // 300/5 = 180 mm. Spacing never drops below 50 mm.
                double gClip = Math.Max(0.02d, Math.Min(0.08d, gammaP));
                double lim52 = 52d - 22d * ((gClip - 0.02d) / 0.06d);
                spacing = Math.Max(50d, lim52 * tw - d / 5d);
                stNote = string.Format(CultureInfo.InvariantCulture, "سخت\u200Cکننده میانی حداکثر هر {0:F0} mm", spacing);
            }
            else if (lengthRatio <= 2.6d)
            {
                // This uses the same intermediate spacing rule as a shear link, and adds end
                // stiffeners at 1.5 bf from each end.
                double gClip = Math.Max(0.02d, Math.Min(0.08d, gammaP));
                double lim52 = 52d - 22d * ((gClip - 0.02d) / 0.06d);
                spacing = Math.Max(50d, lim52 * tw - d / 5d);
                double endDist = 1.5d * bf;
                stNote = string.Format(CultureInfo.InvariantCulture, "انتهایی در {0:F0} mm + میانی هر {1:F0} mm", endDist, spacing);
            }
            else if (lengthRatio <= 5.0d)
            {
                spacing = 1.5d * bf;
                stNote = string.Format(CultureInfo.InvariantCulture, "سخت\u200Cکننده انتهایی در فاصله {0:F0} mm (1.5bf)", spacing);
            }
            else
            {
                spacing = 0d;
                stNote = "سخت\u200Cکننده میانی الزامی نیست (e > 5Mp/Vp)";
            }

            string failReason = "";
            var lst = new List<string>();
            if (!compPass) lst.Add(string.Format(CultureInfo.InvariantCulture, "فشردگی {0}={1:F1}>{2:F1}", compEl, compVal, compLim));
            if (vRatio > 1.0d) lst.Add(string.Format(CultureInfo.InvariantCulture, "برش Vu/φVn={0:F2}", vRatio));
            if (mRatio > 1.0d) lst.Add(string.Format(CultureInfo.InvariantCulture, "خمش Mu/φMp={0:F2}", mRatio));
            if (gammaP > gammaLim + 1e-6) lst.Add(string.Format(CultureInfo.InvariantCulture, "دوران γp={0:F3}>{1:F3}", gammaP, gammaLim));
            failReason = string.Join("؛ ", lst);

            return new LinkCheckResult
            {
                Detected = dl,
                Section = sec,
                LengthMm = L,
                VpKN = Vp / 1000d,
                MpKNm = Mp / 1e6d,
                VnKN = Vn / 1000d,
                LengthRatio = lengthRatio,
                Classification = classification,
                CompactnessRatio = compVal,
                CompactnessLimit = compLim,
                CompactnessElement = compEl,
                CompactnessPassed = compPass,
                VuDemandKN = vDem / 1000d,
                MuDemandKNm = mDem / 1e6d,
                ShearRatio = vRatio,
                MomentRatio = mRatio,
                StoryDriftElastic = drift,
                GammaP = gammaP,
                GammaPLimit = gammaLim,
                StiffenerSpacingMm = spacing,
                StiffenerNote = stNote,
                FailureReason = failReason
            };
        }

        private static void EvaluateCapacityDesign(cSapModel sap, DetectedLink dl, LinkCheckResult lChk, Dictionary<string, SteelSectionInfo> sections, EbfParameters parameters, List<string> gravityCombos, List<CapacityDesignCheckResult> capOut)
        {
            // Vn is converted back from kN to N so all forces below stay in N and mm.
            double vn = lChk.VnKN * 1000d;
            // Braces and outside beams use 1.25·Ry·Vn, and columns use 1.1·Ry·Vn. With Ry 1.1
            // these factors are 1.375 and 1.21.
            double braceNf = 1.25 * parameters.RyFactor * vn;
            double colNf = 1.1 * parameters.RyFactor * vn;

            foreach (var br in dl.ConnectedBraces)
            {
                if (!sections.TryGetValue(br.SectionName, out var brSec)) continue;
                // Brace axial force is the amplified link shear over the sine of the brace angle.
                // Flooring the sine at 0.25 caps this amplification at 4 for shallow braces.
                // Example: Vn 300 kN, Ry 1.1 and a 45° brace give 412.5 / 0.707 ≈ 583 kN.
                double sinA = Math.Max(0.25d, Math.Sin(br.AngleRad));
                double pDem = braceNf / sinA;
                // Slenderness uses the full member length and the smaller radius, with the radius
                // floored at 10 mm.
                double lrBr = br.Length / Math.Max(brSec.RMin, 10d);
                double pCap = 0.9 * ComputeFcr(brSec.Fy, brSec.E, lrBr) * brSec.Area;
                double ratio = pCap > 0 ? pDem / pCap : 9.99;
                capOut.Add(new CapacityDesignCheckResult
                {
                    Member = br,
                    Section = brSec,
                    MemberRolePersian = "مهاربند قطری",
                    LinkLabel = dl.LinkBeam.Label,
                    AmplifiedFactor = 1.25 * parameters.RyFactor,
                    AxialDemandKN = pDem / 1000d,
                    AxialCapacityKN = pCap / 1000d,
                    MomentDemandKNm = 0d,
                    MomentCapacityKNm = 0d,
                    InteractionRatio = ratio
                });
            }

            foreach (var bm in dl.BeamsOutsideLink)
            {
                if (!sections.TryGetValue(bm.SectionName, out var bmSec)) continue;
                // Beam axial force is the horizontal component of the brace force. It uses the
                // average angle of all connected braces, or 45° when there are none. The tangent
                // is floored at 0.3.
                double avgAng = dl.ConnectedBraces.Count > 0 ? dl.ConnectedBraces.Average(b => b.AngleRad) : Math.PI / 4.0;
                double tanA = Math.Max(0.3d, Math.Tan(avgAng));
                double pDem = braceNf / tanA;
                // Moment demand is the smaller of 1.25·Ry·Mp of the link and half the amplified
                // shear times the link length, both in N·mm.
                double mDemFix = Math.Min(1.25 * parameters.RyFactor * lChk.MpKNm * 1e6d, 0.5 * braceNf * lChk.LengthMm);
                double lrBeam = bm.Length / Math.Max(bmSec.RMin, 10d);
                double pCap = 0.9 * ComputeFcr(bmSec.Fy, bmSec.E, lrBeam) * bmSec.Area;
                double mCap = 0.9 * bmSec.Fy * Math.Max(bmSec.Z33, bmSec.S33 * 1.12);
                double rAxial = pCap > 0 ? pDem / pCap : 9.99;
                double rMom = mCap > 0 ? mDemFix / mCap : 9.99;
                // The interaction formula switches branch at an axial ratio of 0.2.
                double interaction = rAxial >= 0.2 ? rAxial + (8.0 / 9.0) * rMom : 0.5 * rAxial + rMom;

                capOut.Add(new CapacityDesignCheckResult
                {
                    Member = bm,
                    Section = bmSec,
                    MemberRolePersian = "تیر خارج پیوند",
                    LinkLabel = dl.LinkBeam.Label,
                    AmplifiedFactor = 1.25 * parameters.RyFactor,
                    AxialDemandKN = pDem / 1000d,
                    AxialCapacityKN = pCap / 1000d,
                    MomentDemandKNm = mDemFix / 1e6d,
                    MomentCapacityKNm = mCap / 1e6d,
                    InteractionRatio = interaction
                });
            }

            foreach (var cl in dl.AdjacentColumns)
            {
                if (!sections.TryGetValue(cl.SectionName, out var clSec)) continue;
                // Gravity forces come from the combos picked by name. With none, only the
                // amplified link shear counts.
                ReadMaxFrameForces(sap, cl.UniqueName, gravityCombos, out double pGrav, out _, out double mGrav);
                // Column demand is the gravity axial magnitude plus the amplified link shear. The
                // ratio is axial only, and the moment values are stored alongside it.
                double totalPDem = Math.Abs(pGrav) + colNf;
                double lrCol = cl.Length / Math.Max(clSec.RMin, 10d);
                double pCap = 0.9 * ComputeFcr(clSec.Fy, clSec.E, lrCol) * clSec.Area;
                double ratio = pCap > 0 ? totalPDem / pCap : 9.99;
                capOut.Add(new CapacityDesignCheckResult
                {
                    Member = cl,
                    Section = clSec,
                    MemberRolePersian = "ستون",
                    LinkLabel = dl.LinkBeam.Label,
                    AmplifiedFactor = 1.1 * parameters.RyFactor,
                    AxialDemandKN = totalPDem / 1000d,
                    AxialCapacityKN = pCap / 1000d,
                    MomentDemandKNm = Math.Abs(mGrav) / 1e6d,
                    MomentCapacityKNm = 0.9 * clSec.Fy * Math.Max(clSec.Z33, clSec.S33 * 1.12) / 1e6d,
                    InteractionRatio = ratio
                });
            }
        }

        private static Dictionary<string, double> ReadMaxStoryDrifts(cSapModel sap)
        {
            var res = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                int cnt = 0;
                string[]? cn = null;
                // Output selection is reset here and in ReadMaxFrameForces, so each call leaves
                // only its own cases or combos selected in the model.
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                if (sap.LoadCases.GetNameList(ref cnt, ref cn) == 0 && cn != null)
                {
                    foreach (var n in cn)
                    {
                        string u = (n ?? "").ToUpperInvariant();
                        // Drift cases are chosen by name prefix. Any error leaves the dictionary
                        // empty, and callers then fall back to the default drift.
                        if (u.StartsWith("EX") || u.StartsWith("EY") || u.StartsWith("EQ") || u.StartsWith("SPEC") || u.StartsWith("RS"))
                            sap.Results.Setup.SetCaseSelectedForOutput(n, true);
                    }
                }
                int nR = 0; string[]? sR = null, sl = null, sg = null, cs = null, dr = null;
                double[]? qz = null, drt = null, avD = null, mxD = null, DisX = null;
                if (sap.Results.StoryDrifts(ref nR, ref sR, ref sl, ref sg, ref qz, ref cs, ref drt, ref dr, ref avD, ref mxD, ref DisX) == 0 && nR > 0)
                {
                    for (int i = 0; i < nR; i++)
                    {
                        string s = sR![i] ?? "";
                        double v = Math.Abs(drt![i]);
                        // This keeps the largest absolute drift per story across all cases and
                        // points. Story keys compare case-insensitively.
                        if (!res.TryGetValue(s, out double old) || v > old) res[s] = v;
                    }
                }
            }
            catch { }
            return res;
        }

        private static List<string> DetectSeismicCombosOrCases(cSapModel sap)
        {
            var res = new List<string>();
            int cnt = 0; string[]? names = null;
            // Only response combinations are searched, matched by upper-case substring.
            if (sap.RespCombo.GetNameList(ref cnt, ref names) == 0 && names != null)
            {
                foreach (var n in names)
                {
                    string u = (n ?? "").ToUpperInvariant();
                    if (u.Contains("EX") || u.Contains("EY") || u.Contains("EQ") || u.Contains("SPEC") || u.Contains("SEIS")) res.Add(n);
                }
            }
            return res;
        }

        private static List<string> DetectGravityCombos(cSapModel sap)
        {
            var res = new List<string>();
            int cnt = 0; string[]? names = null;
            if (sap.RespCombo.GetNameList(ref cnt, ref names) == 0 && names != null)
            {
                foreach (var n in names)
                {
                    string u = (n ?? "").ToUpperInvariant();
                    if (u.Contains("DEAD") || u.Contains("DL") || u.Contains("1.2") || u.Contains("1.4") || u.Contains("GRAV"))
                        if (!u.Contains("EX") && !u.Contains("EY") && !u.Contains("EQ") && !u.Contains("SPEC")) res.Add(n);
                }
            }
            return res;
        }

        /// <summary>
        /// All three results stay zero on an empty combo list or a failed API call, and are NaN
        /// when reading the results throws, so the dependent checks do not pass.
        /// </summary>
        private static void ReadMaxFrameForces(cSapModel sap, string frameName, List<string> combos, out double maxP, out double maxV, out double maxM)
        {
            maxP = 0; maxV = 0; maxM = 0;
            if (combos == null || combos.Count == 0) return;
            try
            {
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                foreach (var c in combos) sap.Results.Setup.SetComboSelectedForOutput(c, true);

                int n = 0; string[]? oN = null, elm = null, lc = null, stT = null;
                double[]? st = null, elmSta = null, stN = null, p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;
                if (sap.Results.FrameForce(frameName, eItemTypeElm.ObjectElm, ref n, ref oN, ref st, ref elm, ref elmSta, ref lc, ref stT, ref stN, ref p, ref v2, ref v3, ref t, ref m2, ref m3) == 0 && n > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        // This is an envelope of absolute values across all stations and selected
                        // combos. The sign is lost, so tension and compression look alike.
                        if (Math.Abs(p![i]) > maxP) maxP = Math.Abs(p[i]);
                        if (Math.Abs(v2![i]) > maxV) maxV = Math.Abs(v2[i]);
                        if (Math.Abs(m3![i]) > maxM) maxM = Math.Abs(m3[i]);
                    }
                }
            }
            catch
            {
                maxP = double.NaN; maxV = double.NaN; maxM = double.NaN;
            }
        }

        public static double ComputeFcr(double fy, double eMod, double klr)
        {
            // Zero slenderness returns Fy.
            if (klr <= 1e-6) return fy;
            const double PI2 = Math.PI * Math.PI;
            double fe = PI2 * eMod / (klr * klr);
            double lambdaC = fy / fe;
            // The two branches meet at Fy/Fe = 2.25: 0.658^2.25 ≈ 0.390 and 0.877/2.25 ≈ 0.390, so
            // Fcr is continuous.
            if (lambdaC <= 2.25) return Math.Pow(0.658, lambdaC) * fy;
            return 0.877 * fe;
        }

        private static double Dist3D(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}

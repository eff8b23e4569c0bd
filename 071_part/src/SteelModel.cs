/*
 * Builds a ConnectionDesignBundle of steel connection sizes, taking values from a
 * connections_design.json file when one is found and sizing anything still missing from the
 * model's sections. LoadOrSynthesize runs the pipeline. ResolveJsonPath picks the file and
 * SimpleJson parses it. ParseFromRoot copies every base plate, plus the first moment, simple,
 * gusset and splice entry, into the bundle. FillMissingDefaults then completes base plates per
 * column stack, fills any absent representative connection and totals an estimated plate weight.
 * The lookup helpers accept several key spellings, compared without case, and fall back to a
 * default when none gives a usable value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Etabs.Sdk;

/// <summary>
/// One base plate, either read from JSON or sized in FillMissingDefaults; BMm is filled from plate
/// width keys and NMm from plate length keys.
/// </summary>
public class BasePlateSpec
{
  public string ColumnTag;
  public string ColumnSection;
  public double BMm;
  public double NMm;
  public double TpMm;
  public int BoltCount;
  public int BoltDiaMm;
  public double EmbedmentMm;
  public int StiffenerCount;
  public double StiffenerThkMm;

  /// <summary>
  /// Rounds each dimension to a whole number with invariant culture, so 449.6 x 450 x 25 gives "BP
  /// 450x450x25", followed by the bolt count, a fixed marker and the bolt diameter.
  /// </summary>
  public string Callout()
  {
    return "BP " + Math.Round(BMm).ToString("0", CultureInfo.InvariantCulture)
      + "x" + Math.Round(NMm).ToString("0", CultureInfo.InvariantCulture)
      + "x" + Math.Round(TpMm).ToString("0", CultureInfo.InvariantCulture)
      + " - " + BoltCount + "%%c" + BoltDiaMm;
  }
}

/// <summary>
/// Representative moment connection; the three Rbs values are synthesized as 0.6 of beam width,
/// 0.75 of beam depth and 0.22 of beam width when no JSON entry exists.
/// </summary>
public class MomentConnSpec
{
  public string Type;
  public string BeamSection;
  public string ColumnSection;
  public double TopPlateW;
  public double TopPlateL;
  public double TopPlateT;
  public double BotPlateW;
  public double BotPlateL;
  public double BotPlateT;
  public double WeldSizeMm;
  public int WebBoltCount;
  public int WebBoltDiaMm;
  public double RbsA;
  public double RbsB;
  public double RbsC;
  public double DoublerMm;
  public double ContinuityMm;
}

public class SimpleConnSpec
{
  public string BeamSection;
  public double PlateH;
  public double PlateW;
  public double PlateT;
  public int BoltCount;
  public int BoltDiaMm;
  public double WeldSizeMm;
}

public class GussetSpec
{
  public string BraceSection;
  public double ThicknessMm;
  public double WidthMm;
  public double HeightMm;
  public double WeldLenMm;
  public double WeldSizeMm;
  public double Clearance2tMm;
}

public class SpliceSpec
{
  public string LowerCol;
  public string UpperCol;
  public double FlangePlateW;
  public double FlangePlateL;
  public double FlangePlateT;
  public double WebPlateH;
  public double WebPlateL;
  public double WebPlateT;
  public int    BoltCountPerSide;
  public int    BoltDiaMm;
  public double WeldSizeMm;
}

/// <summary>
/// Result shared by the drawing code; the four Representative fields are never null once
/// LoadOrSynthesize returns, because FillMissingDefaults fills each gap.
/// </summary>
public class ConnectionDesignBundle
{
  /// <summary>
  /// Case-insensitive map whose keys mix column tags, unique names and section names, so several
  /// keys can point at the same plate.
  /// </summary>
  public Dictionary<string, BasePlateSpec> BasePlatesByCol =
    new Dictionary<string, BasePlateSpec>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Each distinct plate once, whether parsed or synthesized; plates found by lookup are not added
  /// again.
  /// </summary>
  public List<BasePlateSpec> AllBasePlates = new List<BasePlateSpec>();

  public MomentConnSpec RepresentativeMoment;
  public SimpleConnSpec RepresentativeSimple;
  public GussetSpec     RepresentativeGusset;
  public SpliceSpec     RepresentativeSplice;

  /// <summary>
  /// Sum of base plate weights plus a tenth of all frame weight, set at the end of
  /// FillMissingDefaults.
  /// </summary>
  public double TotalConnectionPlateWeightKg;
  public bool   LoadedFromJson;
  public string SourcePath;
}

public static class ConnectionsJsonReader
{
  /// <summary>
  /// Never returns partial data: whatever the JSON supplies is kept and FillMissingDefaults always
  /// runs afterwards, even when no file exists or reading fails.
  /// </summary>
  public static ConnectionDesignBundle LoadOrSynthesize(ControlContext ctx, SteelModelData model, SteelDrawingSettings settings)
  {
    var bundle = new ConnectionDesignBundle();

    string path = ResolveJsonPath(ctx, settings);
    if (!string.IsNullOrEmpty(path) && File.Exists(path))
    {
      try
      {
        string raw = File.ReadAllText(path, Encoding.UTF8);
        object parsed = SimpleJson.Parse(raw);
        // A root that is not a JSON object is silently ignored, so LoadedFromJson stays false and
        // everything is synthesized.
        var root = parsed as Dictionary<string, object>;
        if (root != null)
        {
          // Set before parsing, so if ParseFromRoot throws midway the flag stays true and the
          // entries already parsed are kept.
          bundle.LoadedFromJson = true;
          bundle.SourcePath = path;
          ParseFromRoot(root, bundle);
          ctx.Log("📎 فایل طراحی اتصالات بارگذاری شد: " + Path.GetFileName(path));
        }
      }
      catch (Exception ex)
      {
        // Exceptions from reading, parsing or ParseFromRoot are logged with their message rather
        // than rethrown.
        ctx.Log("⚠️ خطا در خواندن فایل connections_design.json (" + ex.Message + ") — از ابعاد مهندسی پیش‌فرض مبحث ۱۰ استفاده می‌شود.");
      }
    }

    FillMissingDefaults(bundle, model, settings.SteelDensityKgPerM3);
    return bundle;
  }

  /// <summary>
  /// Search order is the explicit setting, the output folder, the output folder's parent, then the
  /// ETABS model's folder; the first existing file wins and an empty string means none.
  /// </summary>
  private static string ResolveJsonPath(ControlContext ctx, SteelDrawingSettings settings)
  {
    if (!string.IsNullOrWhiteSpace(settings.ConnectionsJsonPath) && File.Exists(settings.ConnectionsJsonPath))
      return settings.ConnectionsJsonPath;

    var candidates = new List<string>();
    if (!string.IsNullOrWhiteSpace(ctx.OutputFolder))
    {
      candidates.Add(Path.Combine(ctx.OutputFolder, "connections_design.json"));
      // GetDirectoryName can throw on a malformed path; swallowing it just drops this candidate.
      try
      {
        string parent = Path.GetDirectoryName(ctx.OutputFolder);
        if (!string.IsNullOrEmpty(parent))
          candidates.Add(Path.Combine(parent, "connections_design.json"));
      }
      catch { }
    }

    try
    {
      // With no ETABS connection or an empty model path this candidate is skipped; a null path is
      // handled by IsNullOrWhiteSpace.
      string modelPath = ctx.Etabs != null ? ctx.Etabs.ModelPath : "";
      if (!string.IsNullOrWhiteSpace(modelPath))
      {
        string dir = Path.GetDirectoryName(modelPath);
        if (!string.IsNullOrEmpty(dir))
          candidates.Add(Path.Combine(dir, "connections_design.json"));
      }
    }
    catch { }

    for (int i = 0; i < candidates.Count; i++)
      if (File.Exists(candidates[i])) return candidates[i];

    return "";
  }

  /// <summary>
  /// Base plates take every array element; the other connection kinds read only the first element
  /// as the representative. Non-object elements are skipped.
  /// </summary>
  private static void ParseFromRoot(Dictionary<string, object> root, ConnectionDesignBundle bundle)
  {
    var basePlates = GetArray(root, "BasePlates", "basePlates", "base_plates");
    if (basePlates != null)
    {
      foreach (object item in basePlates)
      {
        var d = item as Dictionary<string, object>;
        if (d == null) continue;
        BasePlateSpec bp = new BasePlateSpec
        {
          ColumnTag    = GetStr(d, "", "columnUniqueName", "tag", "ColumnTag", "Column", "jointId", "Joint", "Label", "UniqueName"),
          ColumnSection = GetStr(d, "", "columnSection", "ColumnSection", "Section", "SectionName"),
          BMm          = GetDbl(d, 450, "plateWidthBMm",     "B", "BMm", "WidthMm", "Width", "B_mm"),
          NMm          = GetDbl(d, 450, "plateLengthNMm",    "N", "NMm", "LengthMm", "Length", "N_mm"),
          TpMm         = GetDbl(d, 25,  "plateThicknessMm",  "Tp", "TpMm", "ThicknessMm", "Thickness", "t_p"),
          BoltCount    = (int)Math.Round(GetDbl(d, 4,  "anchorCount", "BoltCount", "AnchorBoltCount", "NumBolts", "Bolts")),
          BoltDiaMm    = (int)Math.Round(GetDbl(d, 24, "anchorDiaMm", "BoltDiaMm", "AnchorBoltDiaMm", "BoltDia", "AnchorDia")),
          EmbedmentMm  = GetDbl(d, 500, "anchorEmbedMm", "EmbedmentMm", "AnchorEmbedmentMm", "Embedment", "Le"),
          StiffenerCount = (int)Math.Round(GetDbl(d, 4,  "stiffenerCount", "StiffenerCount", "NumStiffeners")),
          StiffenerThkMm = GetDbl(d, 12, "stiffenerThicknessMm", "StiffenerThkMm", "StiffenerThicknessMm", "StiffenerT")
        };
        // A bolt count below 4 is raised to 4, and a diameter below 16 becomes 20 rather than 16.
        if (bp.BoltCount < 4) bp.BoltCount = 4;
        if (bp.BoltDiaMm < 16) bp.BoltDiaMm = 20;
        bundle.AllBasePlates.Add(bp);
        // Only columnUniqueName, tag and ColumnTag become lookup keys; a tag read from other
        // aliases such as Label stays on the plate but is not indexed.
        string key1 = GetStr(d, "", "columnUniqueName");
        string key2 = GetStr(d, "", "tag", "ColumnTag");
        // Tag and unique-name keys overwrite, so a later plate with the same key wins.
        if (!string.IsNullOrEmpty(key1)) bundle.BasePlatesByCol[key1] = bp;
        if (!string.IsNullOrEmpty(key2)) bundle.BasePlatesByCol[key2] = bp;
        // Section keys are added only if absent, so the first plate of a section is its fallback
        // for columns without their own entry.
        if (!string.IsNullOrEmpty(bp.ColumnSection) && !bundle.BasePlatesByCol.ContainsKey(bp.ColumnSection))
          bundle.BasePlatesByCol[bp.ColumnSection] = bp;
      }
    }

    var mom = GetArray(root, "MomentConnections", "momentConnections", "moment_connections");
    if (mom != null && mom.Count > 0)
    {
      var d = mom[0] as Dictionary<string, object>;
      if (d != null)
      {
        // When a nested plate, rbs or web object exists, only its single key is consulted with the
        // default; otherwise the flat aliases on the connection itself are tried.
        Dictionary<string, object> topObj = GetObj(d, "topPlate", "TopPlate");
        Dictionary<string, object> botObj = GetObj(d, "bottomPlate", "BottomPlate");
        Dictionary<string, object> rbsObj = GetObj(d, "rbs", "Rbs");
        Dictionary<string, object> webObj = GetObj(d, "webPlate", "WebPlate");

        bundle.RepresentativeMoment = new MomentConnSpec
        {
          Type         = GetStr(d, "WFP", "connectionType", "Type", "ConnectionType", "MomentConnType"),
          BeamSection  = GetStr(d, "IPE270", "beamSection", "BeamSection", "Beam"),
          ColumnSection = GetStr(d, "BOX300x300x15", "columnSection", "ColumnSection", "Column"),
          TopPlateW    = topObj != null ? GetDbl(topObj, 160, "widthMm")    : GetDbl(d, 160, "TopPlateW", "FlangePlateW", "PlateWidthMm"),
          TopPlateL    = topObj != null ? GetDbl(topObj, 320, "lengthMm")   : GetDbl(d, 320, "TopPlateL", "FlangePlateL", "PlateLengthMm"),
          TopPlateT    = topObj != null ? GetDbl(topObj, 16, "thicknessMm")  : GetDbl(d, 16, "TopPlateT", "FlangePlateT", "PlateThicknessMm"),
          BotPlateW    = botObj != null ? GetDbl(botObj, 180, "widthMm")    : GetDbl(d, 180, "BotPlateW", "FlangePlateW", "PlateWidthMm"),
          BotPlateL    = botObj != null ? GetDbl(botObj, 350, "lengthMm")   : GetDbl(d, 350, "BotPlateL", "FlangePlateL", "PlateLengthMm"),
          BotPlateT    = botObj != null ? GetDbl(botObj, 16, "thicknessMm")  : GetDbl(d, 16, "BotPlateT", "FlangePlateT", "PlateThicknessMm"),
          WeldSizeMm   = GetDbl(d, 8, "flangeWeldSizeMm", "WeldSizeMm", "WeldSize", "FilletWeldMm"),
          WebBoltCount = (int)Math.Round(webObj != null ? GetDbl(webObj, 4, "boltCount") : GetDbl(d, 4, "BoltCount", "WebBoltCount")),
          WebBoltDiaMm = (int)Math.Round(webObj != null ? GetDbl(webObj, 20, "boltDiaMm") : GetDbl(d, 20, "BoltDiaMm", "WebBoltDiaMm")),
          RbsA         = rbsObj != null ? GetDbl(rbsObj, 90, "aMm")  : GetDbl(d, 90, "RbsA", "a", "Rbs_a"),
          RbsB         = rbsObj != null ? GetDbl(rbsObj, 220, "bMm") : GetDbl(d, 220, "RbsB", "b", "Rbs_b"),
          RbsC         = rbsObj != null ? GetDbl(rbsObj, 32, "cMm")  : GetDbl(d, 32, "RbsC", "c", "Rbs_c"),
          DoublerMm    = GetDbl(d, 10, "doublerPlateMm", "DoublerMm", "DoublerPlateMm"),
          ContinuityMm = GetDbl(d, 14, "continuityPlateMm", "ContinuityMm", "ContinuityPlateMm")
        };
      }
    }

    var simple = GetArray(root, "SimpleConnections", "simpleConnections", "simple_connections", "ShearConnections");
    if (simple != null && simple.Count > 0)
    {
      var d = simple[0] as Dictionary<string, object>;
      if (d != null)
      {
        bundle.RepresentativeSimple = new SimpleConnSpec
        {
          BeamSection = GetStr(d, "IPE200", "beamSection", "BeamSection", "Beam"),
          PlateH      = GetDbl(d, 160, "plateHeightMm", "PlateH", "PlateHeightMm", "HeightMm"),
          PlateW      = GetDbl(d, 110, "plateWidthMm", "PlateW", "PlateWidthMm", "WidthMm"),
          PlateT      = GetDbl(d, 10, "plateThicknessMm", "PlateT", "PlateThicknessMm", "ThicknessMm"),
          BoltCount   = (int)Math.Round(GetDbl(d, 3, "boltCount", "BoltCount", "NumBolts")),
          BoltDiaMm   = (int)Math.Round(GetDbl(d, 20, "boltDiaMm", "BoltDiaMm", "BoltDia")),
          WeldSizeMm  = GetDbl(d, 6, "weldSizeMm", "WeldSizeMm", "WeldSize")
        };
      }
    }

    var gussets = GetArray(root, "GussetPlates", "gussetPlates", "gusset_plates");
    if (gussets != null && gussets.Count > 0)
    {
      var d = gussets[0] as Dictionary<string, object>;
      if (d != null)
      {
        // Thickness is read first so the clearance default can be twice it, for example 32 for a
        // 16 mm gusset.
        double gt = GetDbl(d, 16, "gussetThicknessMm", "ThicknessMm", "GussetT", "PlateT", "t");
        bundle.RepresentativeGusset = new GussetSpec
        {
          BraceSection    = GetStr(d, "2UNP140", "braceSection", "BraceSection", "Brace"),
          ThicknessMm     = gt,
          WidthMm         = GetDbl(d, 480, "gussetWidthMm",  "WidthMm", "GussetW", "Width"),
          HeightMm        = GetDbl(d, 420, "gussetHeightMm", "HeightMm", "GussetH", "Height"),
          WeldLenMm       = GetDbl(d, 260, "braceWeldLengthMm", "WeldLenMm", "WeldLengthMm", "Lw"),
          WeldSizeMm      = GetDbl(d, 8,   "braceWeldSizeMm", "WeldSizeMm", "WeldSize"),
          Clearance2tMm   = GetDbl(d, 2*gt, "clearance2tMm", "Clearance2tMm", "Clearance2t", "Offset2t")
        };
      }
    }

    var splices = GetArray(root, "ColumnSplices", "columnSplices", "column_splices");
    if (splices != null && splices.Count > 0)
    {
      var d = splices[0] as Dictionary<string, object>;
      if (d != null)
      {
        bundle.RepresentativeSplice = new SpliceSpec
        {
          LowerCol        = GetStr(d, "BOX300x300x15", "lowerSection", "LowerCol", "LowerSection", "BottomSection"),
          UpperCol        = GetStr(d, "BOX260x260x12", "upperSection", "UpperCol", "UpperSection", "TopSection"),
          FlangePlateW    = GetDbl(d, 240, "flangePlateWidthMm", "FlangePlateW", "PlateW"),
          FlangePlateL    = GetDbl(d, 460, "flangePlateLengthMm", "FlangePlateL", "PlateL"),
          FlangePlateT    = GetDbl(d, 14,  "flangePlateThicknessMm", "FlangePlateT", "PlateT"),
          WebPlateH       = GetDbl(d, 200, "webPlateHeightMm", "WebPlateH"),
          WebPlateL       = GetDbl(d, 380, "webPlateLengthMm", "WebPlateL", "flangePlateLengthMm"),
          WebPlateT       = GetDbl(d, 10,  "webPlateThicknessMm", "WebPlateT"),
          BoltCountPerSide = (int)Math.Round(GetDbl(d, 4, "boltCountPerSide", "BoltCountPerSide", "BoltCount")),
          BoltDiaMm       = (int)Math.Round(GetDbl(d, 20, "boltDiaMm", "BoltDiaMm", "BoltDia")),
          WeldSizeMm      = GetDbl(d, 8, "weldSizeMm", "WeldSizeMm", "WeldSize")
        };
      }
    }
  }

  /// <summary>
  /// Works per column stack, then fills each null representative connection, then sets the total
  /// weight; density is in kg per cubic metre.
  /// </summary>
  private static void FillMissingDefaults(ConnectionDesignBundle bundle, SteelModelData model, double density)
  {
    double platesWeightKg = 0;

    foreach (var stack in model.ColumnStacks)
    {
      // A stack without a base column uses a fixed section name, which also drives the section
      // lookup below.
      string section = stack.BaseColumn != null ? stack.BaseColumn.SectionName : "BOX300x300x15";
      BasePlateSpec bp;
      // Lookup order is column tag, then the base column's unique name, then its section name;
      // only when all three miss is a plate sized here. The plate found is stored under the tag,
      // where the plan sheet looks it up.
      if (!bundle.BasePlatesByCol.TryGetValue(stack.Tag, out bp))
      {
        if (stack.BaseColumn == null || !bundle.BasePlatesByCol.TryGetValue(stack.BaseColumn.UniqueName, out bp))
        {
          if (!bundle.BasePlatesByCol.TryGetValue(section, out bp))
          {
            SteelSectionInfo info;
            // Unknown sections keep 300 by 300; known ones are clamped to at least 180 in each
            // direction.
            double depthMm = 300, widthMm = 300;
            if (model.Sections.TryGetValue(section, out info))
            {
              depthMm = Math.Max(info.DepthMm, 180);
              widthMm = Math.Max(info.WidthMm, 180);
            }
            // Adds 160 to the column width and depth and rounds up to 50: width 200 and depth 300
            // give B 400 and N 500.
            double B = Math.Ceiling((widthMm + 160) / 50.0) * 50.0;
            double N = Math.Ceiling((depthMm + 160) / 50.0) * 50.0;
            // Depth 300 gives a 25 mm plate, 4 anchors of 24 mm and an embedment of 24 x 20 + 100
            // = 580; depth 340 or more gives 8 anchors of 27 mm.
            double tp = depthMm >= 350 ? 30 : (depthMm >= 260 ? 25 : 20);
            int anchors = depthMm >= 340 ? 8 : 4;
            int bolt = depthMm >= 340 ? 27 : (depthMm >= 260 ? 24 : 20);
            bp = new BasePlateSpec
            {
              ColumnTag = stack.Tag,
              ColumnSection = section,
              BMm = B,
              NMm = N,
              TpMm = tp,
              BoltCount = anchors,
              BoltDiaMm = bolt,
              EmbedmentMm = bolt * 20.0 + 100,
              StiffenerCount = 4,
              StiffenerThkMm = Math.Max(10.0, Math.Round(tp * 0.5))
            };
            // Only newly sized plates join AllBasePlates; the tag mapping below is set for found
            // and new plates alike.
            bundle.AllBasePlates.Add(bp);
          }
        }
      }
      bundle.BasePlatesByCol[stack.Tag] = bp;
      // Millimetre cubed times 1e-9 is cubic metres: 400 x 500 x 25 is 0.005 m³, which at density
      // 7850 gives 39.25 kg, then multiplied by 1.18. A plate shared by several stacks is counted
      // once per stack.
      double wPlate = bp.BMm * bp.NMm * bp.TpMm * 1e-9 * density;
      platesWeightKg += wPlate * 1.18;
    }

    if (bundle.RepresentativeMoment == null)
    {
      // Prefers a main beam with at least one unpinned end, else any beam; with no beams the fixed
      // section name is used.
      SteelFrameInfo bm = model.Beams.FirstOrDefault(b => !b.IsSecondaryBeam && (!b.StartPinned || !b.EndPinned)) ?? model.Beams.FirstOrDefault();
      SteelFrameInfo col = model.Columns.FirstOrDefault();
      string bean = bm != null ? bm.SectionName : "IPE270";
      string coln = col != null ? col.SectionName : "BOX300x300x15";

      SteelSectionInfo bsi, csi;
      // TryGetValue leaves bsi null for an unknown section, so width, depth and flange all take
      // their fixed fallbacks together.
      double bw = model.Sections.TryGetValue(bean, out bsi) ? bsi.WidthMm : 135;
      double bd = bsi != null ? bsi.DepthMm : 270;
      double bf = bsi != null ? bsi.TfMm : 10.2;
      // Family must equal "BOX" exactly, case included, to select the through-diaphragm type.
      bool colIsBox = model.Sections.TryGetValue(coln, out csi) && csi.Family == "BOX";

      // Flange 10.2 gives 14.28 rounded up to an even 16; thin flanges are held at 12.
      double pt = Math.Max(12, Math.Ceiling(bf * 1.4 / 2.0) * 2.0);
      bundle.RepresentativeMoment = new MomentConnSpec
      {
        Type = colIsBox ? "THROUGH-DIAPHRAGM / WFP" : "WFP (WELDED FLANGE PLATE)",
        BeamSection = bean,
        ColumnSection = coln,
        TopPlateW = Math.Ceiling((bw + 25) / 10.0) * 10.0,
        TopPlateL = Math.Max(260, Math.Ceiling((bd * 1.15) / 20.0) * 20.0),
        TopPlateT = pt,
        BotPlateW = Math.Ceiling((bw + 40) / 10.0) * 10.0,
        BotPlateL = Math.Max(280, Math.Ceiling((bd * 1.25) / 20.0) * 20.0),
        BotPlateT = pt,
        WeldSizeMm = Math.Max(6, Math.Min(12, Math.Round(pt * 0.6))),
        WebBoltCount = bd >= 330 ? 5 : (bd >= 240 ? 4 : 3),
        WebBoltDiaMm = 20,
        RbsA = Math.Round(0.6 * bw),
        RbsB = Math.Round(0.75 * bd),
        RbsC = Math.Round(0.22 * bw),
        DoublerMm = 10,
        ContinuityMm = pt
      };
    }

    if (bundle.RepresentativeSimple == null)
    {
      // Prefers a secondary beam or one pinned at both ends, falling back to the first beam.
      SteelFrameInfo sb = model.Beams.FirstOrDefault(b => b.IsSecondaryBeam || (b.StartPinned && b.EndPinned)) ?? model.Beams.FirstOrDefault();
      string bean = sb != null ? sb.SectionName : "IPE200";
      SteelSectionInfo bsi;
      double bd = model.Sections.TryGetValue(bean, out bsi) ? bsi.DepthMm : 200;
      // Depth 200 gives 3 bolts and a 180 mm plate; below 200, 2 bolts and the 120 mm minimum
      // height.
      int bolts = bd >= 300 ? 4 : (bd >= 200 ? 3 : 2);
      bundle.RepresentativeSimple = new SimpleConnSpec
      {
        BeamSection = bean,
        PlateH = Math.Max(120.0, bolts * 60.0),
        PlateW = 110,
        PlateT = 10,
        BoltCount = bolts,
        BoltDiaMm = 20,
        WeldSizeMm = 6
      };
    }

    if (bundle.RepresentativeGusset == null)
    {
      // Only the brace section comes from the model; all gusset dimensions are fixed.
      SteelFrameInfo br = model.Braces.FirstOrDefault();
      string sec = br != null ? br.SectionName : "2UNP140";
      double thk = 16;
      bundle.RepresentativeGusset = new GussetSpec
      {
        BraceSection = sec,
        ThicknessMm = thk,
        WidthMm = 480,
        HeightMm = 420,
        WeldLenMm = 260,
        WeldSizeMm = 8,
        Clearance2tMm = 2.0 * thk
      };
    }

    if (bundle.RepresentativeSplice == null)
    {
      string lower = "BOX300x300x15", upper = "BOX260x260x12";
      // The first column type with two distinct story sections decides and stops the loop;
      // single-section types only overwrite lower and upper with that section while the search
      // continues.
      foreach (var tg in model.ColumnTypes)
      {
        // Distinct keeps first-occurrence order, so lower and upper follow the enumeration order
        // of SectionByStory values.
        var secs = tg.SectionByStory.Values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (secs.Count >= 2) { lower = secs[0]; upper = secs[1]; break; }
        if (secs.Count == 1) { lower = secs[0]; upper = secs[0]; }
      }
      bundle.RepresentativeSplice = new SpliceSpec
      {
        LowerCol = lower,
        UpperCol = upper,
        FlangePlateW = 240,
        FlangePlateL = 460,
        FlangePlateT = 14,
        WebPlateH = 200,
        WebPlateL = 380,
        WebPlateT = 10,
        BoltCountPerSide = 4,
        BoltDiaMm = 20,
        WeldSizeMm = 8
      };
    }

    double structuralSteelKg = model.AllFrames.Sum(f => f.WeightKg);
    // The frame-weight tenth is added on top of base plates only, regardless of whether data came
    // from JSON.
    bundle.TotalConnectionPlateWeightKg = platesWeightKg + structuralSteelKg * 0.10;
  }

  /// <summary>
  /// Keys are tried in the given order and the first one present with an object value wins; a key
  /// present with another value type is passed over.
  /// </summary>
  private static Dictionary<string, object> GetObj(Dictionary<string, object> dict, params string[] keys)
  {
    foreach (string k in keys)
      foreach (var kv in dict)
        if (string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase) && kv.Value is Dictionary<string, object>)
          return (Dictionary<string, object>)kv.Value;
    return null;
  }

  /// <summary>
  /// Same search as GetObj but for array values; null means no key held an array.
  /// </summary>
  private static List<object> GetArray(Dictionary<string, object> dict, params string[] keys)
  {
    foreach (string k in keys)
      foreach (var kv in dict)
        if (string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase) && kv.Value is List<object>)
          return (List<object>)kv.Value;
    return null;
  }

  /// <summary>
  /// A null or whitespace-only value counts as missing, so the next alias is tried before the
  /// default.
  /// </summary>
  private static string GetStr(Dictionary<string, object> dict, string def, params string[] keys)
  {
    foreach (string k in keys)
      foreach (var kv in dict)
        if (string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
        {
          string s = kv.Value.ToString().Trim();
          if (s.Length > 0) return s;
        }
    return def;
  }

  /// <summary>
  /// Doubles are returned as they are; other values are parsed from their text with invariant
  /// culture and NumberStyles.Any, and text that fails to parse moves on to the next alias.
  /// </summary>
  private static double GetDbl(Dictionary<string, object> dict, double def, params string[] keys)
  {
    foreach (string k in keys)
      foreach (var kv in dict)
        if (string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
        {
          if (kv.Value is double) return (double)kv.Value;
          double v;
          if (double.TryParse(kv.Value.ToString(),
                              NumberStyles.Any,
                              CultureInfo.InvariantCulture,
                              out v)) return v;
        }
    return def;
  }
}

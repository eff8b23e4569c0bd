/*
 * Serializes a connection-design run into one indented JSON document and writes it to disk.
 * WriteDesignJson builds the whole text in a single StringBuilder, in a fixed key order: header
 * fields, a settings object, a summary of counts, then one array per connection family. Each array
 * element is written field by field from its result object. Every string goes through Q, every
 * double through N and every bool through B, so escaping, number formatting and literal spelling
 * are decided in those three helpers. The file is written in one call, only after the closing
 * brace has been appended.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;

// ------------------------------------------------------------------------
// JSON exporter — schemaVersion 1.0. Hand-rolled writer.
// ------------------------------------------------------------------------
public static class JsonExporter
{
    /// <summary>
    /// Shared by the timestamp and by N so the output does not depend on the machine's culture;
    /// under a culture that uses a decimal comma, 3.5 would otherwise print as "3,5", which is not
    /// a JSON number.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The summary, the settings and every list in the summary must be non-null, because their
    /// members, Count and indexers are read directly. Nothing reaches the disk until the whole
    /// document is built, so an exception while building leaves any existing file at filePath
    /// untouched.
    /// </summary>
    public static void WriteDesignJson(string filePath,
                                      ConnectionDesignSummary summary,
                                      ConnectionSettings settings)
    {
        // The 32 * 1024 = 32768-character capacity is only a starting size; the builder grows as
        // needed for large models.
        StringBuilder sb = new StringBuilder(32 * 1024);
        sb.AppendLine("{");
        // The format version is a fixed literal that consumers can branch on, so changing key
        // names or structure below changes the format.
        sb.AppendLine("  \"schemaVersion\": \"1.0\",");
        sb.AppendLine("  \"pluginId\": \"eldafen.steel.connections\",");
        sb.AppendLine("  \"code\": \"Mabhas 10 (1402)\",");
        // Local time from DateTime.Now, formatted without a time-zone offset, so readers cannot
        // tell which zone it was taken in; the invariant culture keeps the digits and separators
        // fixed.
        sb.AppendLine("  \"generatedAt\": " + Q(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", Inv)) + ",");
        // A null model file name is written as an empty string rather than JSON null, which is the
        // same result Q gives for any null.
        sb.AppendLine("  \"modelFile\": " + Q(summary.ModelFile ?? "") + ",");

        // Settings
        sb.AppendLine("  \"settings\": {");
        // momentConnType takes MomentConnCode, while momentConnLabel on the next line takes the
        // MomentConnType property, so the two keys carry different settings fields.
        sb.AppendLine("    \"momentConnType\": " + Q(settings.MomentConnCode) + ",");
        sb.AppendLine("    \"momentConnLabel\": " + Q(settings.MomentConnType) + ",");
        sb.AppendLine("    \"simpleConnType\": " + Q(settings.SimpleConnCode) + ",");
        sb.AppendLine("    \"boltGrade\": " + Q(settings.BoltGradeShort) + ",");
        // Boolean settings are exported as one of two named strings rather than true/false; for
        // example, IsSlipCritical false yields "Bearing".
        sb.AppendLine("    \"boltDesignMode\": " + Q(settings.IsSlipCritical ? "SlipCritical" : "Bearing") + ",");
        // Each setting has a fixed number of decimals: mu keeps two, so 0.35 stays "0.35" and
        // 0.333 becomes "0.33".
        sb.AppendLine("    \"frictionCoeffMu\": " + N(settings.FrictionCoeffMu, 2) + ",");
        sb.AppendLine("    \"electrodeGrade\": " + Q(settings.ElectrodeShort) + ",");
        sb.AppendLine("    \"plateSteelGrade\": " + Q(settings.PlateSteelGrade) + ",");
        sb.AppendLine("    \"concreteFcMPa\": " + N(settings.ConcreteFcMPa, 1) + ",");
        sb.AppendLine("    \"anchorBoltType\": " + Q(settings.IsHeadedAnchor ? "Headed" : "Hooked") + ",");
        sb.AppendLine("    \"basePlateA2OverA1\": " + N(settings.BasePlateA2OverA1, 2) + ",");
        sb.AppendLine("    \"boxSpliceType\": " + Q(settings.IsExternalBoxSplicePlates ? "ExternalPlates" : "GrooveBackingBar") + ",");
        sb.AppendLine("    \"seismicSystem\": " + Q(settings.IsSpecialSeismic ? "Special" : "Intermediate") + ",");
        // Last member of the settings object, so it has no trailing comma; adding a field after it
        // means adding a comma here.
        sb.AppendLine("    \"omega0\": " + N(settings.Omega0, 2));
        sb.AppendLine("  },");

        // Summary
        sb.AppendLine("  \"summary\": {");
        // Counts come from the same lists that the loops below iterate, so each count equals the
        // length of its array. FailedCount is written as given and is not recomputed from the
        // Passed flags.
        sb.AppendLine("    \"momentConnections\": " + summary.MomentConnections.Count + ",");
        sb.AppendLine("    \"simpleConnections\": " + summary.SimpleConnections.Count + ",");
        sb.AppendLine("    \"gussetPlates\": " + summary.GussetPlates.Count + ",");
        sb.AppendLine("    \"basePlates\": " + summary.BasePlates.Count + ",");
        sb.AppendLine("    \"columnSplices\": " + summary.ColumnSplices.Count + ",");
        sb.AppendLine("    \"failedConnections\": " + summary.FailedCount);
        sb.AppendLine("  },");

        // Moment connections array
        sb.AppendLine("  \"momentConnections\": [");
        // Each element opens with "    {" and its last field carries no comma; whether a comma
        // follows the element is decided at its closing-brace line.
        for (int i = 0; i < summary.MomentConnections.Count; i++)
        {
            MomentConnectionResult r = summary.MomentConnections[i];
            sb.AppendLine("    {");
            sb.AppendLine("      \"id\": " + Q(r.Id) + ",");
            sb.AppendLine("      \"story\": " + Q(r.Story) + ",");
            sb.AppendLine("      \"jointId\": " + Q(r.JointId) + ",");
            // The three coordinates share one line and are rounded to one decimal place; for
            // example, 1234.56 becomes "1234.6".
            sb.AppendLine("      \"x\": " + N(r.X, 1) + ", \"y\": " + N(r.Y, 1) + ", \"z\": " + N(r.Z, 1) + ",");
            sb.AppendLine("      \"direction\": " + Q(r.Direction) + ",");
            sb.AppendLine("      \"beamUniqueName\": " + Q(r.BeamUniqueName) + ",");
            sb.AppendLine("      \"beamSection\": " + Q(r.BeamSection) + ",");
            sb.AppendLine("      \"columnUniqueName\": " + Q(r.ColumnUniqueName) + ",");
            sb.AppendLine("      \"columnSection\": " + Q(r.ColumnSection) + ",");
            sb.AppendLine("      \"columnFamily\": " + Q(r.ColumnFamily) + ",");
            sb.AppendLine("      \"connectionType\": " + Q(r.ConnectionType) + ",");
            // Forces and moments keep two decimals in this array, while base plates and splices
            // use one.
            sb.AppendLine("      \"mprKnM\": " + N(r.MprKnM, 2) + ",");
            sb.AppendLine("      \"mfKnM\": " + N(r.MfKnM, 2) + ",");
            sb.AppendLine("      \"vuKn\": " + N(r.VuKn, 2) + ",");
            sb.AppendLine("      \"flangeForceKn\": " + N(r.FlangeForceKn, 2) + ",");
            // Each sub-object is emitted on a single line. Dimensions use zero decimals, so a 12.5
            // mm plate goes through Math.Round, which rounds midpoints to even by default, and
            // prints as "12".
            sb.AppendLine("      \"topPlate\": { " +
                          "\"widthMm\": " + N(r.TopPlateWidthMm, 0) + ", " +
                          "\"lengthMm\": " + N(r.TopPlateLengthMm, 0) + ", " +
                          "\"thicknessMm\": " + N(r.TopPlateThicknessMm, 0) + " },");
            sb.AppendLine("      \"bottomPlate\": { " +
                          "\"widthMm\": " + N(r.BotPlateWidthMm, 0) + ", " +
                          "\"lengthMm\": " + N(r.BotPlateLengthMm, 0) + ", " +
                          "\"thicknessMm\": " + N(r.BotPlateThicknessMm, 0) + " },");
            // Every optional detail block is written with its enabled flag whether it applies or
            // not. Every element therefore has the same keys, and consumers must check enabled
            // before trusting the dimensions.
            sb.AppendLine("      \"bfp\": { " +
                          "\"enabled\": " + B(r.BfpEnabled) + ", " +
                          "\"boltCountPerFlange\": " + r.BfpBoltCountPerFlange + ", " +
                          "\"boltDiaMm\": " + N(r.BfpBoltDiaMm, 0) + ", " +
                          "\"boltGrade\": " + Q(r.BfpBoltGrade) + ", " +
                          "\"boltPitchMm\": " + N(r.BfpBoltPitchMm, 0) + ", " +
                          "\"boltEdgeMm\": " + N(r.BfpBoltEdgeMm, 0) + ", " +
                          "\"governingMode\": " + Q(r.BfpGoverningMode) +
                          " },");
            sb.AppendLine("      \"wufw\": { " +
                          "\"enabled\": " + B(r.WufwEnabled) + ", " +
                          "\"weldAccessHoleHeightMm\": " + N(r.WeldAccessHoleHeightMm, 0) + ", " +
                          "\"weldAccessHoleLengthMm\": " + N(r.WeldAccessHoleLengthMm, 0) + ", " +
                          "\"weldAccessHoleOk\": " + B(r.WeldAccessHoleOk) +
                          " },");
            // Only the radius keeps one decimal; the other dimensions in this block are whole
            // millimetres.
            sb.AppendLine("      \"rbs\": { " +
                          "\"enabled\": " + B(r.RbsEnabled) + ", " +
                          "\"aMm\": " + N(r.RbsAMm, 0) + ", " +
                          "\"bMm\": " + N(r.RbsBMm, 0) + ", " +
                          "\"cMm\": " + N(r.RbsCMm, 0) + ", " +
                          "\"radiusMm\": " + N(r.RbsRadiusMm, 1) +
                          " },");
            sb.AppendLine("      \"endPlate\": { " +
                          "\"enabled\": " + B(r.EndPlateEnabled) + ", " +
                          "\"config\": " + Q(r.EndPlateConfig) + ", " +
                          "\"widthMm\": " + N(r.EndPlateWidthMm, 0) + ", " +
                          "\"heightMm\": " + N(r.EndPlateHeightMm, 0) + ", " +
                          "\"thicknessMm\": " + N(r.EndPlateThicknessMm, 0) + ", " +
                          "\"boltCount\": " + r.EndPlateBoltCount + ", " +
                          "\"boltDiaMm\": " + N(r.EndPlateBoltDiaMm, 0) + ", " +
                          "\"boltGrade\": " + Q(r.EndPlateBoltGrade) +
                          " },");
            sb.AppendLine("      \"throughDiaphragm\": { " +
                          "\"enabled\": " + B(r.ThroughDiaphragmEnabled) + ", " +
                          "\"thicknessMm\": " + N(r.DiaphragmThicknessMm, 0) + ", " +
                          "\"extensionMm\": " + N(r.DiaphragmExtensionMm, 0) +
                          " },");
            sb.AppendLine("      \"webPlate\": { " +
                          "\"heightMm\": " + N(r.WebPlateHeightMm, 0) + ", " +
                          "\"widthMm\": " + N(r.WebPlateWidthMm, 0) + ", " +
                          "\"thicknessMm\": " + N(r.WebPlateThicknessMm, 0) + ", " +
                          "\"boltCount\": " + r.WebBoltCount + ", " +
                          "\"boltDiaMm\": " + N(r.WebBoltDiaMm, 0) + ", " +
                          "\"boltGrade\": " + Q(r.WebBoltGrade) + " },");
            sb.AppendLine("      \"flangeWeldType\": " + Q(r.FlangeWeldType) + ",");
            sb.AppendLine("      \"flangeWeldSizeMm\": " + N(r.FlangeWeldSizeMm, 0) + ",");
            sb.AppendLine("      \"webWeldSizeMm\": " + N(r.WebWeldSizeMm, 0) + ",");
            sb.AppendLine("      \"continuityPlateMm\": " + N(r.ContinuityPlateMm, 0) + ",");
            sb.AppendLine("      \"doublerPlateMm\": " + N(r.DoublerPlateMm, 0) + ",");
            // DCR is written with three decimals; for example, 0.98765 becomes "0.988".
            sb.AppendLine("      \"dcr\": " + N(r.DCR, 3) + ",");
            sb.AppendLine("      \"passed\": " + B(r.Passed) + ",");
            // note is the final field of each element, so no comma follows it.
            sb.AppendLine("      \"note\": " + Q(r.Note));
            // Every element except the last gets "},". With three elements, i = 0 and 1 produce
            // "}," and i = 2 produces "}". With zero elements the loop never runs and the array
            // prints as an empty pair of brackets.
            sb.AppendLine(i + 1 < summary.MomentConnections.Count ? "    }," : "    }");
        }
        // Every array except the final one closes with "],", since another top-level key follows
        // it.
        sb.AppendLine("  ],");

        // Simple connections array
        sb.AppendLine("  \"simpleConnections\": [");
        // Same shape as the moment loop: fixed field order, the same comma rule at the closing
        // brace, and note last.
        for (int i = 0; i < summary.SimpleConnections.Count; i++)
        {
            SimpleConnectionResult r = summary.SimpleConnections[i];
            sb.AppendLine("    {");
            sb.AppendLine("      \"id\": " + Q(r.Id) + ",");
            sb.AppendLine("      \"story\": " + Q(r.Story) + ",");
            sb.AppendLine("      \"jointId\": " + Q(r.JointId) + ",");
            sb.AppendLine("      \"x\": " + N(r.X, 1) + ", \"y\": " + N(r.Y, 1) + ", \"z\": " + N(r.Z, 1) + ",");
            sb.AppendLine("      \"beamUniqueName\": " + Q(r.BeamUniqueName) + ",");
            sb.AppendLine("      \"beamSection\": " + Q(r.BeamSection) + ",");
            sb.AppendLine("      \"supportType\": " + Q(r.SupportType) + ",");
            sb.AppendLine("      \"supportSection\": " + Q(r.SupportSection) + ",");
            sb.AppendLine("      \"connectionType\": " + Q(r.ConnectionType) + ",");
            sb.AppendLine("      \"vuKn\": " + N(r.VuKn, 2) + ",");
            sb.AppendLine("      \"plateHeightMm\": " + N(r.PlateHeightMm, 0) + ",");
            sb.AppendLine("      \"plateWidthMm\": " + N(r.PlateWidthMm, 0) + ",");
            sb.AppendLine("      \"plateThicknessMm\": " + N(r.PlateThicknessMm, 0) + ",");
            sb.AppendLine("      \"angleSection\": " + Q(r.AngleSection) + ",");
            sb.AppendLine("      \"seatBearingLengthMm\": " + N(r.SeatBearingLengthMm, 0) + ",");
            sb.AppendLine("      \"seatPlateThicknessMm\": " + N(r.SeatPlateThicknessMm, 0) + ",");
            sb.AppendLine("      \"stiffenerThicknessMm\": " + N(r.StiffenerThicknessMm, 0) + ",");
            sb.AppendLine("      \"stiffenerHeightMm\": " + N(r.StiffenerHeightMm, 0) + ",");
            // boltCount is a raw integer; the bolt diameter, pitch and edge distance that follow
            // are rounded to whole millimetres.
            sb.AppendLine("      \"boltCount\": " + r.BoltCount + ",");
            sb.AppendLine("      \"boltDiaMm\": " + N(r.BoltDiaMm, 0) + ",");
            sb.AppendLine("      \"boltGrade\": " + Q(r.BoltGrade) + ",");
            sb.AppendLine("      \"boltPitchMm\": " + N(r.BoltPitchMm, 0) + ",");
            sb.AppendLine("      \"edgeDistMm\": " + N(r.EdgeDistMm, 0) + ",");
            sb.AppendLine("      \"weldSizeMm\": " + N(r.WeldSizeMm, 0) + ",");
            sb.AppendLine("      \"governingMode\": " + Q(r.GoverningMode) + ",");
            sb.AppendLine("      \"dcr\": " + N(r.DCR, 3) + ",");
            sb.AppendLine("      \"passed\": " + B(r.Passed) + ",");
            sb.AppendLine("      \"note\": " + Q(r.Note));
            sb.AppendLine(i + 1 < summary.SimpleConnections.Count ? "    }," : "    }");
        }
        sb.AppendLine("  ],");

        // Gusset plates array
        sb.AppendLine("  \"gussetPlates\": [");
        // Forces and the Whitmore width in this array are written with one decimal place.
        for (int i = 0; i < summary.GussetPlates.Count; i++)
        {
            GussetPlateResult r = summary.GussetPlates[i];
            sb.AppendLine("    {");
            sb.AppendLine("      \"id\": " + Q(r.Id) + ",");
            sb.AppendLine("      \"story\": " + Q(r.Story) + ",");
            sb.AppendLine("      \"jointId\": " + Q(r.JointId) + ",");
            sb.AppendLine("      \"x\": " + N(r.X, 1) + ", \"y\": " + N(r.Y, 1) + ", \"z\": " + N(r.Z, 1) + ",");
            sb.AppendLine("      \"braceUniqueName\": " + Q(r.BraceUniqueName) + ",");
            sb.AppendLine("      \"braceSection\": " + Q(r.BraceSection) + ",");
            sb.AppendLine("      \"braceAngleDeg\": " + N(r.BraceAngleDeg, 1) + ",");
            sb.AppendLine("      \"connectionCategory\": " + Q(r.ConnectionCategory) + ",");
            // A second category string is written next to the first. Q copies non-ASCII characters
            // unchanged, and the UTF-8 encoding at the end keeps them intact in the file.
            sb.AppendLine("      \"connectionCategoryFa\": " + Q(r.ConnectionCategoryFa) + ",");
            sb.AppendLine("      \"ebfStiffenerThicknessMm\": " + N(r.EbfStiffenerThicknessMm, 0) + ",");
            sb.AppendLine("      \"splicePlateSummary\": " + Q(r.SplicePlateSummary) + ",");
            sb.AppendLine("      \"puDemandKn\": " + N(r.PuDemandKn, 1) + ",");
            sb.AppendLine("      \"texpKn\": " + N(r.TexpKn, 1) + ",");
            sb.AppendLine("      \"pcrExpKn\": " + N(r.PcrExpKn, 1) + ",");
            sb.AppendLine("      \"gussetThicknessMm\": " + N(r.GussetThicknessMm, 0) + ",");
            sb.AppendLine("      \"gussetWidthMm\": " + N(r.GussetWidthMm, 0) + ",");
            sb.AppendLine("      \"gussetHeightMm\": " + N(r.GussetHeightMm, 0) + ",");
            sb.AppendLine("      \"whitmoreWidthMm\": " + N(r.WhitmoreWidthMm, 1) + ",");
            sb.AppendLine("      \"thorntonPhiPnKn\": " + N(r.ThorntonPhiPnKn, 1) + ",");
            sb.AppendLine("      \"clearance2tMm\": " + N(r.Clearance2tMm, 0) + ",");
            sb.AppendLine("      \"braceWeldLengthMm\": " + N(r.BraceWeldLengthMm, 0) + ",");
            sb.AppendLine("      \"braceWeldSizeMm\": " + N(r.BraceWeldSizeMm, 0) + ",");
            sb.AppendLine("      \"interfaceWeldSizeMm\": " + N(r.InterfaceWeldSizeMm, 0) + ",");
            sb.AppendLine("      \"dcr\": " + N(r.DCR, 3) + ",");
            sb.AppendLine("      \"passed\": " + B(r.Passed) + ",");
            sb.AppendLine("      \"note\": " + Q(r.Note));
            sb.AppendLine(i + 1 < summary.GussetPlates.Count ? "    }," : "    }");
        }
        sb.AppendLine("  ],");

        // Base plates array
        sb.AppendLine("  \"basePlates\": [");
        // Base-plate elements carry tag and label fields and no story field; otherwise they follow
        // the same layout and comma rule as the other arrays.
        for (int i = 0; i < summary.BasePlates.Count; i++)
        {
            BasePlateResult r = summary.BasePlates[i];
            sb.AppendLine("    {");
            sb.AppendLine("      \"id\": " + Q(r.Id) + ",");
            sb.AppendLine("      \"tag\": " + Q(r.Tag) + ",");
            sb.AppendLine("      \"jointId\": " + Q(r.JointId) + ",");
            sb.AppendLine("      \"x\": " + N(r.X, 1) + ", \"y\": " + N(r.Y, 1) + ", \"z\": " + N(r.Z, 1) + ",");
            sb.AppendLine("      \"columnUniqueName\": " + Q(r.ColumnUniqueName) + ",");
            sb.AppendLine("      \"columnSection\": " + Q(r.ColumnSection) + ",");
            sb.AppendLine("      \"columnFamily\": " + Q(r.ColumnFamily) + ",");
            sb.AppendLine("      \"puCompKn\": " + N(r.PuCompKn, 1) + ",");
            sb.AppendLine("      \"puTensKn\": " + N(r.PuTensKn, 1) + ",");
            sb.AppendLine("      \"mu3KnM\": " + N(r.Mu3KnM, 1) + ",");
            sb.AppendLine("      \"mu2KnM\": " + N(r.Mu2KnM, 1) + ",");
            sb.AppendLine("      \"vuKn\": " + N(r.VuKn, 1) + ",");
            sb.AppendLine("      \"plateWidthBMm\": " + N(r.PlateWidthBMm, 0) + ",");
            sb.AppendLine("      \"plateLengthNMm\": " + N(r.PlateLengthNMm, 0) + ",");
            sb.AppendLine("      \"plateThicknessMm\": " + N(r.PlateThicknessMm, 0) + ",");
            sb.AppendLine("      \"bearingStressMPa\": " + N(r.BearingStressMPa, 2) + ",");
            sb.AppendLine("      \"phiFpMaxMPa\": " + N(r.PhiFpMaxMPa, 2) + ",");
            // anchorCount and stiffenerCount are raw integers. The shear-key fields further down
            // are written even when needsShearKey is false.
            sb.AppendLine("      \"anchorCount\": " + r.AnchorCount + ",");
            sb.AppendLine("      \"anchorDiaMm\": " + N(r.AnchorDiaMm, 0) + ",");
            sb.AppendLine("      \"anchorGrade\": " + Q(r.AnchorGrade) + ",");
            sb.AppendLine("      \"anchorBoltType\": " + Q(r.AnchorBoltType) + ",");
            sb.AppendLine("      \"anchorEmbedMm\": " + N(r.AnchorEmbedMm, 0) + ",");
            sb.AppendLine("      \"a2OverA1Used\": " + N(r.A2OverA1Used, 2) + ",");
            sb.AppendLine("      \"stiffenerCount\": " + r.StiffenerCount + ",");
            sb.AppendLine("      \"stiffenerThicknessMm\": " + N(r.StiffenerThicknessMm, 0) + ",");
            sb.AppendLine("      \"stiffenerHeightMm\": " + N(r.StiffenerHeightMm, 0) + ",");
            sb.AppendLine("      \"needsShearKey\": " + B(r.NeedsShearKey) + ",");
            sb.AppendLine("      \"shearKeySection\": " + Q(r.ShearKeySection) + ",");
            sb.AppendLine("      \"shearKeyDepthMm\": " + N(r.ShearKeyDepthMm, 0) + ",");
            sb.AppendLine("      \"dcr\": " + N(r.DCR, 3) + ",");
            sb.AppendLine("      \"passed\": " + B(r.Passed) + ",");
            sb.AppendLine("      \"label\": " + Q(r.Label) + ",");
            sb.AppendLine("      \"note\": " + Q(r.Note));
            sb.AppendLine(i + 1 < summary.BasePlates.Count ? "    }," : "    }");
        }
        sb.AppendLine("  ],");

        // Column splices array
        sb.AppendLine("  \"columnSplices\": [");
        // Splice elements follow the same layout; forces use one decimal place and plate sizes use
        // none.
        for (int i = 0; i < summary.ColumnSplices.Count; i++)
        {
            ColumnSpliceResult r = summary.ColumnSplices[i];
            sb.AppendLine("    {");
            sb.AppendLine("      \"id\": " + Q(r.Id) + ",");
            sb.AppendLine("      \"story\": " + Q(r.Story) + ",");
            sb.AppendLine("      \"jointId\": " + Q(r.JointId) + ",");
            sb.AppendLine("      \"x\": " + N(r.X, 1) + ", \"y\": " + N(r.Y, 1) + ", \"z\": " + N(r.Z, 1) + ",");
            sb.AppendLine("      \"lowerColumnUniqueName\": " + Q(r.LowerColumnUniqueName) + ",");
            sb.AppendLine("      \"lowerSection\": " + Q(r.LowerSection) + ",");
            sb.AppendLine("      \"upperColumnUniqueName\": " + Q(r.UpperColumnUniqueName) + ",");
            sb.AppendLine("      \"upperSection\": " + Q(r.UpperSection) + ",");
            sb.AppendLine("      \"sectionChanged\": " + B(r.SectionChanged) + ",");
            sb.AppendLine("      \"tuOmegaKn\": " + N(r.TuOmegaKn, 1) + ",");
            sb.AppendLine("      \"vuKn\": " + N(r.VuKn, 1) + ",");
            sb.AppendLine("      \"muKnM\": " + N(r.MuKnM, 1) + ",");
            sb.AppendLine("      \"spliceType\": " + Q(r.SpliceType) + ",");
            sb.AppendLine("      \"flangePlateWidthMm\": " + N(r.FlangePlateWidthMm, 0) + ",");
            sb.AppendLine("      \"flangePlateLengthMm\": " + N(r.FlangePlateLengthMm, 0) + ",");
            sb.AppendLine("      \"flangePlateThicknessMm\": " + N(r.FlangePlateThicknessMm, 0) + ",");
            sb.AppendLine("      \"fillerPlateThicknessMm\": " + N(r.FillerPlateThicknessMm, 0) + ",");
            sb.AppendLine("      \"webPlateHeightMm\": " + N(r.WebPlateHeightMm, 0) + ",");
            sb.AppendLine("      \"webPlateThicknessMm\": " + N(r.WebPlateThicknessMm, 0) + ",");
            sb.AppendLine("      \"weldSizeMm\": " + N(r.WeldSizeMm, 0) + ",");
            sb.AppendLine("      \"boltCountPerSide\": " + r.BoltCountPerSide + ",");
            sb.AppendLine("      \"boltDiaMm\": " + N(r.BoltDiaMm, 0) + ",");
            sb.AppendLine("      \"grooveWeldType\": " + Q(r.GrooveWeldType) + ",");
            sb.AppendLine("      \"backingBarSpec\": " + Q(r.BackingBarSpec) + ",");
            sb.AppendLine("      \"dcr\": " + N(r.DCR, 3) + ",");
            sb.AppendLine("      \"passed\": " + B(r.Passed) + ",");
            sb.AppendLine("      \"note\": " + Q(r.Note));
            sb.AppendLine(i + 1 < summary.ColumnSplices.Count ? "    }," : "    }");
        }
        // The last array in the document, so its closing bracket has no comma before the final
        // brace.
        sb.AppendLine("  ]");

        sb.AppendLine("}");

        // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with "{".
        // WriteAllText creates the file or replaces an existing one.
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));
    }

    // ---- Low-level helpers ----------------------------------------------
    private static string Q(string s)
    {
        // Null becomes an empty JSON string, never the literal null, so string keys always hold a
        // string value.
        if (s == null) return "\"\"";
        // The capacity allows for the two quotes and a couple of escapes; the builder grows if
        // more are needed.
        StringBuilder sb = new StringBuilder(s.Length + 4);
        sb.Append('"');
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                // Quote and backslash must be escaped, or they would end the string early or start
                // a bogus escape sequence.
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                // These common control characters use their short JSON escapes.
                case '\r': sb.Append("\\r");  break;
                case '\n': sb.Append("\\n");  break;
                case '\t': sb.Append("\\t");  break;
                default:
                    if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }
    /// <summary>
    /// Rounds to the requested number of places and prints exactly that many digits after the
    /// point, padding with zeros: N(2, 2) gives "2.00" and N(7.3, 0) gives "7".
    /// </summary>
    private static string N(double v, int decimals)
    {
        // JSON has no NaN or Infinity tokens, so such values are written as 0 to keep the document
        // parseable; readers cannot tell them from a real zero.
        if (Double.IsNaN(v) || Double.IsInfinity(v)) v = 0.0;
        // Math.Round rounds midpoints to even, so N(2.5, 0) gives "2" and N(3.5, 0) gives "4". The
        // "F" format then fixes the digit count, and Inv fixes the decimal point.
        return Math.Round(v, decimals).ToString("F" + decimals, Inv);
    }
    /// <summary>
    /// bool.ToString would give "True" or "False", which JSON rejects, so the lowercase literals
    /// are written instead.
    /// </summary>
    private static string B(bool v) { return v ? "true" : "false"; }
}

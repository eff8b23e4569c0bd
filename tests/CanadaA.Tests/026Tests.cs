/*
 * Checks the ca.pmmratio plug-in on the column design summary of the 026 model. The PMM ratio,
 * reinforcement ratio and ductile size limits give one pass, two fails and one warning. Moderate
 * ductility lets the 250 mm column pass, and an empty model fails.
 */
using System.Collections.Generic;
using System.Linq;
using Host.Tests;
using Xunit;

namespace CanadaA.Tests
{
    public class PmmRatio026Tests
    {
        static HostRun.Run Run(string model, object settings = null)
        {
            return HostRun.Start(HostRun.Plugin("ca.pmmratio"), HostRun.Model(model), settings, null, "ETABS.PluginHost.CA.exe");
        }

        [Fact]
        public void PmmRatioChecksRatioRhoAndDuctileDimensions()
        {
            var run = Run("026/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            var v = run.Result["values"];
            // C1: PMM max(0.62, 0.85) = 0.85 (ULS2), ρ = 3200/400² = 2.0 % → pass. C2: PMM 1.08 > 1.00 → fail.
            // C3: D500, ρ = 9000/(π/4·500²) = 4.58 % > 4 % (≤ 6 %) → warning. C4: 250x600, 250 < 300 mm → fail (ρ = 1.0 % passes).
            var rows = run.Result["tables"][1]["rows"].Select(r => r.ToObject<string[]>()).ToList();
            // Table 1 lists only C2, C3 and C4. C1 passes and has no row there, though the total
            // of 4 counts it.
            Assert.Equal(new[] { "C2", "C3", "C4" }, rows.Select(r => r[1]).ToArray());
            // Skip(3) starts at the PMM ratio column.
            Assert.Equal(new[] { "1.080", "ULS2", "2400", "1.50", "400x400", "FAIL: PMM 1.080 > 1.00" }, rows[0].Skip(3).ToArray());
            // From column 6 on: ρ %, the section, and the verdict.
            Assert.Equal(new[] { "4.58", "D500", "WARNING: Warn rho 4.58% > 4% (lap splice congestion)" }, rows[1].Skip(6).ToArray());
            Assert.Equal(new[] { "1.00", "250x600", "FAIL: Dim < 300 mm or b/h < 0.40" }, rows[2].Skip(6).ToArray());
            Assert.Equal(4, (int)v["caColTotal"]);
            Assert.Equal(1, (int)v["caColPass"]);
            Assert.Equal(2, (int)v["caColFail"]);
            Assert.Equal(1, (int)v["caColWarn"]);
            Assert.Equal(1.08, (double)v["caMaxPmmRatio"], 4);
            // The largest ρ, C3's 4.58 %, is reported as a fraction.
            Assert.Equal(0.04584, (double)v["caMaxColRho"], 5);
            Assert.Equal("fail", (string)v["Status"]);
            Assert.False((bool)run.Result["passed"]);
        }

        [Fact]
        public void PmmRatioModeratelyDuctileAcceptsTwoHundredFiftyMillimetres()
        {
            // Cl. 21.4.2: 250 mm and b/h = 250/600 = 0.42 ≥ 0.40 → C4 passes.
            var run = Run("026/model.EDB", new Dictionary<string, object> { { "FrameDuctility", "Moderately ductile (Rd = 2.5) — Cl. 21.4" } });
            // C4 moves from fail to pass, while C2 still fails on its PMM ratio and C3 keeps its
            // warning.
            Assert.Equal(2, (int)run.Result["values"]["caColPass"]);
            Assert.Equal(1, (int)run.Result["values"]["caColFail"]);
        }

        [Fact]
        public void PmmRatioFailsWithoutDesignSummary()
        {
            var run = Run("empty/model.EDB");
            Assert.Equal("done", (string)run.Result["stage"]);
            // A missing design summary fails the run rather than warning.
            Assert.False((bool)run.Result["passed"]);
            Assert.Contains("Concrete Column Design Summary - CSA A23 3-19' not found or empty", (string)run.Result["summary"]);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraroVel.App.Services;
using Host.Tests;
using Xunit;

namespace BraroVel.Tests
{
    public class DeltaTests
    {
        /// <summary>deltaexport from out/delta and a Delta server stand-in on this machine, as DELTA_HOME and DELTA_SERVER point.</summary>
        static DeltaServer.Server Serve()
        {
            App.Init();
            Environment.SetEnvironmentVariable("DELTA_HOME", Path.Combine(HostRun.Root, "out", "delta"));
            DeltaConnector.Forget();
            var url = App.FreeUrl();
            Environment.SetEnvironmentVariable("DELTA_SERVER", url.TrimEnd('/'));
            return new DeltaServer.Server(url).Start();
        }

        static string Model()
        {
            var model = Path.Combine(App.Temp("model"), "model.EDB");
            File.Copy(HostRun.Data("delta/model.EDB"), model);
            return model;
        }

        // Delta.Tests' model (N, mm): C1, C2 are C40X40 (400 × 400), B1 is B30X50 (300 wide, 500 deep), BR1 is
        // IPE200, B2 has none. The exported bundle goes up in chunks; the stand-in keeps every section, so its
        // changes.csv reads B1 0.3 × 0.5, C1 and C2 0.4 × 0.4, BR1 IPE200. The model is exported again with them
        // applied (verify1) and the stand-in's verdict finds all 4 as designed: 0 of 4 fail, and the design's
        // summary passes, so the run ends after one round with verify1's model as the result.
        [Fact]
        public void OptimisationExportsTheModelAndTheServerDesignsAndJudgesIt()
        {
            var server = Serve();
            try
            {
                var work = App.Temp("delta");
                var log = new List<string>();
                var res = new DeltaVerify(work, log.Add).RunAsync(Model(), new Dictionary<string, object> { { "Code2800Edition", 5 } }).Result;

                Assert.True(res.Ok, res.Reason + "\n" + string.Join("\n", log));
                Assert.Equal(1, res.Rounds);
                Assert.Equal(new[] { "frame,B1,0.3,0.5", "steel,BR1,IPE200", "frame,C1,0.4,0.4", "frame,C2,0.4,0.4" },
                    File.ReadAllLines(Path.Combine(res.Design, "changes.csv")).Where(l => !l.StartsWith("#")));
                Assert.Equal(4, res.Verdict.Checked);
                Assert.Equal(0, res.Verdict.Fails);
                Assert.Equal(Path.Combine(work, "verify1", "model", "model.EDB"), res.FinalModel);
                Assert.True(File.Exists(res.FinalModel));
            }
            finally { server.Stop(); }
        }

        // A Delta server that does not answer: the bundle is exported, the upload fails after its retries,
        // and the run ends with the reason and no result model.
        [Fact]
        public void AnUnreachableServerEndsTheRunWithItsReason()
        {
            Serve().Stop();
            var work = App.Temp("delta");
            var res = new DeltaVerify(work, null).RunAsync(Model(), new Dictionary<string, object>()).Result;
            Assert.False(res.Ok);
            Assert.StartsWith("خطای ارسال به سرور دلتا", res.Reason);
            Assert.True(File.Exists(Path.Combine(work, "bundle", "manifest.json")));
            Assert.Null(res.FinalModel);
        }

        // A model whose text must be rebuilt (kN, m): a 4 × 5 floor F1 on Story1 (3 m over the base) under 2 kN/m²
        // of Dead toward gravity, and a wall W1 from point 1 to 2 whose text corners "1" "2" "2" "1" lie 1 1 0 0
        // stories down. The rebuilt wall runs from the base (z 0) up to Story1 (z 3), and the floor's load points
        // down (Gravity), as the frame loads do.
        [Fact]
        public void ARebuiltModelKeepsWallHeightsAndGravityFloorLoads()
        {
            App.Init();
            var dir = App.Temp("rebuild");
            var txt = Path.Combine(dir, "m.$et");
            File.WriteAllText(txt, string.Join("\n",
                "$ PROGRAM INFORMATION", "  PROGRAM  \"ETABS\"  VERSION \"21.0.0\"",
                "$ CONTROLS", "  UNITS  \"KN\"  \"M\"  \"C\"",
                "$ STORIES - IN SEQUENCE FROM TOP", "  STORY \"Story1\"  HEIGHT 3  MASTERSTORY \"Yes\"", "  STORY \"Base\"  ELEV 0",
                "$ POINT COORDINATES", "  POINT \"1\"  0  0", "  POINT \"2\"  4  0", "  POINT \"3\"  4  5", "  POINT \"4\"  0  5",
                "$ AREA CONNECTIVITIES", "  AREA \"F1\"  FLOOR  4  \"1\"  \"2\"  \"3\"  \"4\"  0  0  0  0",
                "  AREA \"W1\"  PANEL  4  \"1\"  \"2\"  \"2\"  \"1\"  1  1  0  0",
                "$ AREA ASSIGNS", "  AREAASSIGN \"F1\"  \"Story1\"", "  AREAASSIGN \"W1\"  \"Story1\"",
                "$ LOAD PATTERNS", "  LOADPATTERN \"Dead\"  TYPE  \"Dead\"  SELFWEIGHT  1",
                "$ SHELL OBJECT LOADS", "  AREALOAD  \"F1\"  \"Story1\"  TYPE \"UNIFF\"  DIR \"GRAV\"  LC \"Dead\"  FVAL 2",
                "$ END OF MODEL FILE", ""));
            var cv = ETABS.Core.Services.Etabs21ModelConverter.EnsureCleanEtabs21(txt, Path.Combine(dir, "cache"), null,
                Path.Combine(HostRun.HostDir, "ETABSv1.dll"), true);
            Assert.True(cv.Ok, cv.Message);

            var sap = new ETABSv1.Helper().CreateObject(Path.Combine(HostRun.HostDir, "ETABSv1.dll")).SapModel;
            Assert.Equal(0, sap.File.OpenFile(cv.ModelPath));
            int n = 0; string[] names = null, pts = null;
            sap.AreaObj.GetNameList(ref n, ref names);
            Assert.Equal(2, n);
            var zs = new List<double>();
            foreach (var a in names)
            {
                int np = 0; sap.AreaObj.GetPoints(a, ref np, ref pts);
                double x = 0, y = 0, z = 0, lo = double.MaxValue, hi = double.MinValue;
                foreach (var p in pts) { sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z); lo = Math.Min(lo, z); hi = Math.Max(hi, z); }
                zs.Add(lo); zs.Add(hi);
            }
            Assert.Equal(new[] { 3.0, 3.0, 0.0, 3.0 }, zs);
            int nl = 0; string[] an = null, lp = null, cs = null; int[] d = null; double[] v = null;
            sap.AreaObj.GetLoadUniform(names[0], ref nl, ref an, ref lp, ref cs, ref d, ref v);
            Assert.Equal(1, nl);
            Assert.Equal(10, d[0]);
            Assert.Equal(2.0, v[0], 6);
        }
    }
}

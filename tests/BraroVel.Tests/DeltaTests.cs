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
    }
}

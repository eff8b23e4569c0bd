using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ETABS.Controller;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// 074's BoundaryZone, Deflection and Torsion workers run as the job host runs them: the job row first
    /// (JobHost), then the worker's static entry with its JobId on a model copied from data/074.
    /// </summary>
    public class JobsZoneDeflectionTests
    {
        [Fact]
        public void BoundaryZone_job_reports_the_largest_zone_of_each_pier_and_story_in_mm()
        {
            // P1 at Story2: left max(0.45, 0.30) = 0.45 m → 450.0 mm, right max(0.20, 0.35) → 350.0 mm;
            // piers P1 and P2 → 2.
            string id = JobHost.Insert("{}");
            string model = JobHost.CopyModel("boundary.EDB");

            BoundaryZoneWorker.ExecuteBoundaryZoneAnalysisJob(id, model, Path.GetDirectoryName(model), "");

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var result = JObject.Parse(row.Result);
            Assert.Equal(2, (int)result["totalPiers"]);
            string text = JobHost.DocumentXml(File.OpenRead((string)result["wordPath"]));
            Assert.Contains("(mm)", text);
            Assert.Contains(">450.0<", text);
            Assert.Contains(">350.0<", text);
        }

        [Fact]
        public void Deflection_job_deepens_the_beam_under_its_minimum_depth()
        {
            // B1: 6 m, continuous at one end (B2) → 600/18.5 = 32.4 → 33 → 35 cm > 30 cm of B30X30: B30X40 (width 0.30, 40 ≥ 35).
            // B2: 1.5 m cantilever → 150/8 = 18.75 → 20 cm ≤ 30 cm, passes.
            string id = JobHost.Insert("{\"ApplyChanges\":true}");
            string model = JobHost.CopyModel("deflection.EDB");

            DeflectionWorker.ExecuteDeflectionCheckJob(id, model, Path.GetDirectoryName(model), "", JobHost.Row(id).Parameters);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var result = JObject.Parse(row.Result);
            Assert.Equal(2, (int)result["checkedBeams"]);
            string text = JobHost.DocumentXml(File.OpenRead((string)result["wordFile"]));
            Assert.Contains(">35.00<", text);
            Assert.Contains(">B30X40<", text);
        }

        [Fact]
        public void Torsion_job_scales_J_of_the_beam_over_phi_Tcr()
        {
            // B30X50, f'c 25 MPa: Tcr = 0.33·√25·(0.3·0.5)²/(2·(0.3+0.5)) = 23.203 kN·m, φTcr = 0.75·23.203 = 17.402;
            // B1 |T| = 20 > 17.402 → TScale = 17.402/20 = 0.870117; B2 |T| = 12 passes. φ left out: 0.75 used and reported.
            string id = JobHost.Insert("{\"CoverSize\":4,\"FY\":400}");
            string model = JobHost.CopyModel("torsion.EDB");

            TorsionWorker.ProcessTorsionStatic(id, model, JobHost.Row(id).Parameters, Path.GetDirectoryName(model), null);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var result = JObject.Parse(row.Result);
            Assert.Equal(1, (int)result["FirstScanBeamsCount"]);
            Assert.Contains("1,B30X50,20,17.402344,0.870117", JobHost.ZipEntry((string)result["PackageFileName"], "Torsion_Iteration1", ".csv"));
            Assert.Contains(">0.75<", JobHost.DocumentXml(File.OpenRead((string)result["WordReportUrl"])));
        }
    }
}

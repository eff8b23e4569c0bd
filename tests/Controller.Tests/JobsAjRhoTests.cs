using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ETABS.Controller;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// 074: the Aj, BorosheCheshme and Rho workers run from their job rows (JobHost), each on a small model of its own
    /// under data/074; the row's Status and what the worker computed are read back.
    /// </summary>
    public class JobsAjRhoTests
    {
        /// <summary>
        /// AjWorker writes under the API host's fixed C:\ETABS-Project\API\App_Data\Uploads\ajoutput, a relative name here.
        /// Mono (MONO_IOMAP) makes folders under that name as written but opens files under its '/' form, so the job
        /// host's folder is made under the '/' form and the name as written is linked to it.
        /// </summary>
        static void AjHostFolder()
        {
            const string written = @"C:\ETABS-Project\API\App_Data\Uploads\ajoutput";
            string folder = Path.GetFullPath(written.Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            if (!Directory.Exists(written)) Process.Start("ln", "-s \"" + folder + "\" \"" + written + "\"").WaitForExit();
        }

        /// <summary>A cell of a saved model's table: the field of the row whose keyField is key (the first row for a null key).</summary>
        static string Cell(string modelJson, string table, string keyField, string key, string field)
        {
            var t = JObject.Parse(modelJson)["Tables"][table];
            var fields = t["Fields"].Select(f => (string)f).ToList();
            var row = t["Rows"].First(r => key == null || (string)r[fields.IndexOf(keyField)] == key);
            return (string)row[fields.IndexOf(field)];
        }

        [Fact]
        public void Aj_job_writes_the_eccentricity_of_the_largest_Aj_into_the_model_and_completes()
        {
            // Aj = (ratio/1.2)² between 1 and 3, roof (Pen) left out: X (EXP/EXN) Story2 EXP 1.32 → 1.1² = 1.21,
            // Story2 EXN 1.25 → 1.085, Story1 EXP 1.1 → 1; max 1.21 → Ecc 0.05·1.21 = 0.0605 (Pen 2.4 would give 3 → 0.15).
            // Y (EYP/EYN) Story2 EYP 1.44 → 1.44, Story1 EYN 1.5 → 1.25² = 1.5625 → Ecc 0.078125. EX is not eccentric.
            string json = "{\"HasRoofTruss\":true,\"RoofStoryName\":\"Pen\",\"IsDynamic\":false}";
            string id = JobHost.Insert(json);
            string model = JobHost.CopyModel("aj.EDB");
            AjHostFolder();

            AjWorker.ProcessAjAnalysisStatic(id, model, json);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            string saved = JobHost.ZipEntry((string)JObject.Parse(row.Result)["outputPath"], "aj.EDB", "");
            const string table = "Load Pattern Definitions - Auto Seismic - User Coefficient";
            Assert.Equal("0.0605", Cell(saved, table, "Name", "EXP", "Ecc Ratio"));
            Assert.Equal("0.0605", Cell(saved, table, "Name", "EXN", "Ecc Ratio"));
            Assert.Equal("0.078125", Cell(saved, table, "Name", "EYN", "Ecc Ratio"));
            Assert.Equal("0.05", Cell(saved, table, "Name", "EX", "Ecc Ratio"));
        }

        [Fact]
        public void BorosheCheshme_job_upgrades_the_failing_column_with_the_one_below_it_and_reports_the_phi_applied()
        {
            // Joint shear: Story2 C1 (frame 2) 1.30 > 1.0 fails; Story1 C1 0.80/0.70 and C2 0.95/1.00 pass (1.00 is not > 1.0).
            // C1 at Story2 (C40X40) takes the next larger section C50X50, and C1 below it (frame 1) must be at least
            // as large, so it too becomes C50X50: 1 column checked and upgraded, 0 failed, 1 iteration; C2 stays.
            // An intermediate frame (FramingType 1) takes φ = 0.75 whatever φ is asked (0.85); the report prints 0.75.
            string json = "{\"FramingType\":\"1\",\"PhiJointShear\":0.85,\"MaxIterations\":1,\"MajorRatioLimit\":1.0,\"MinorRatioLimit\":1.0}";
            string id = JobHost.Insert(json);
            string dir = JobHost.NewDir();
            string model = JobHost.CopyModel("borosh.EDB", dir);

            BorosheCheshmeWorker.ProcessBorosheCheshmeStatic(id, model, json, dir, null);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var result = JObject.Parse(row.Result);
            Assert.Equal(1, (int)result["totalColumns"]);
            Assert.Equal(1, (int)result["upgradedColumns"]);
            Assert.Equal(0, (int)result["failedColumns"]);
            string saved = JobHost.ZipEntry((string)result["zipPath"], "Boroshe_", ".EDB");
            const string table = "Frame Assignments - Section Properties";
            Assert.Equal("C50X50", Cell(saved, table, "UniqueName", "2", "Section Property"));
            Assert.Equal("C50X50", Cell(saved, table, "UniqueName", "1", "Section Property"));
            Assert.Equal("C40X40", Cell(saved, table, "UniqueName", "3", "Section Property"));
            Assert.Equal("0.75", Cell(saved, "Concrete Frame Design Preferences - ACI 318-14", null, null, "Phi (Joint Shear)"));
            Assert.Contains("ضریب φ برای برش چشمه: 0.75", JobHost.ZipEntry((string)result["zipPath"], "JointShearControl", ".docx"));
        }

        [Fact]
        public void Rho_job_finds_the_critical_story_and_beam_and_settles_rho_1_on_the_original_model()
        {
            // Critical story: largest eccentric-case drift ratio outside the truss floor: Story2 1.3 (Pen 1.6 left out,
            // Story1 1.2). Critical beam in Story2: largest |V| under a seismic case: frame 22 under EXP, 85 kN, the table's first row
            // (Dead 120 is not seismic). No ratio ≥ 1.4 outside Pen, so beam 22 is released (M2, M3 at both ends), the weakened
            // results are read, the original model is opened again and its results read: the model's results are the
            // same both times → 0 % change → no condition met → ρ = 1.0.
            string json = "{\"IsIrregular\":false,\"TrussFloorName\":\"Pen\",\"NeedCheck\":true}";
            string id = JobHost.Insert(json);
            string dir = JobHost.NewDir();
            string model = JobHost.CopyModel("rho.EDB", dir);

            RhoWorker.ProcessRhoStatic(id, model, json, dir, null);

            var row = JobHost.Row(id);
            Assert.Equal("Completed", row.Status);
            var result = JObject.Parse(row.Result);
            Assert.Equal("Story2", (string)result["criticalStory"]);
            Assert.Equal("22", (string)result["criticalMember"]);
            Assert.Equal(1.0, (double)result["rhoCoefficient"]);
            Assert.False((bool)result["conditionMet"]);
            // the beam's ends are released only in the weakened copy; the job's model is the original one
            string saved = JobHost.ZipEntry((string)result["zipFilePath"], "Rho_", ".EDB");
            Assert.Null(JObject.Parse(saved)["Tables"]["Frame Assignments - Releases and Partial Fixity"]);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BraroVel.App.Services
{
    /// <summary>
    /// The design step's quick start: Delta proposes the sections outside ETABS (on the Delta server, or with
    /// the local designer) and they are applied to the model once; the pack then checks that model in full.
    /// Phases: 1 design, 2 applying in ETABS.
    /// </summary>
    public class FastEngine
    {
        /// <summary>The exporter is here and a designer is reachable (server or local).</summary>
        public static bool Enabled => DeltaConnector.ExportExe != null && (DeltaServerClient.Configured || DeltaConnector.DesignExe != null);

        /// <summary>The design runs on the Delta server.</summary>
        public static bool ViaDelta => DeltaServerClient.Configured;

        private readonly string _folder;
        private readonly Action<string> _say;

        public event Action<int> Phase;

        public FastEngine(string folder, Action<string> say)
        {
            _folder = folder;
            _say = say ?? (_ => { });
        }

        public async Task<EngineResult> RunAsync(string model, IDictionary<string, object> form)
        {
            System.IO.Directory.CreateDirectory(_folder);
            var delta = new DeltaVerify(_folder, _say) { Mode = "dominance" };
            delta.Phase += i => { var h = Phase; if (h != null) h(i >= 3 ? 2 : 1); };
            var r = await delta.RunAsync(model, form);
            if (r.Cancelled) return new EngineResult { Cancelled = true, Reason = r.Reason };
            if (r.FinalModel == null) return new EngineResult { Reason = r.Reason ?? "مدل اعمال\u200Cشده ساخته نشد." };
            return new EngineResult { Model = r.FinalModel };
        }
    }
}

using System;
using ETABS.Desktop.Platform;

namespace ETABS.Desktop.Views
{
    /// <summary>Which control fields pick members on the model's plan, and what each picks.</summary>
    public static class MapPickerHelper
    {
        /// <summary>Fields naming members of the model (labels of beams, columns…) get a map button in every control's form.</summary>
        public static void InstallForPlugins()
        {
            PluginForm.PickOf = f => ControlSettingsStore.IsModelSpecific(f) ? "plan|" + f.Key : null;
        }

        /// <summary>The members a pick asks for: "columns", "beams" or "all".</summary>
        public static string PurposeOf(string pick)
        {
            var what = pick ?? "";
            if (what.IndexOf("Column", StringComparison.OrdinalIgnoreCase) >= 0) return "columns";
            if (what.IndexOf("Beam", StringComparison.OrdinalIgnoreCase) >= 0) return "beams";
            return "all";
        }
    }
}

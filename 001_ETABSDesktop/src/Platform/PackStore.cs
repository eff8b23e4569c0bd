using System;
using System.Collections.Generic;

namespace ETABS.Desktop.Platform
{
    /// <summary>The controls a pack's steps name.</summary>
    public static class PackStore
    {
        /// <summary>The installed control a step names, or null when it is not installed.</summary>
        public static ControlManifest LoadStep(ControlManifest pack, PackStep step)
        {
            ControlManifest manifest;
            if (step == null || !ControlRegistry.TryGetById(step.ControlId, out manifest) || manifest.IsPack) return null;
            return manifest;
        }
    }

    public static class PackSettingsLayout
    {
        /// <summary>
        /// Values one step of a chain works out and a later one reads (a remembered form value never
        /// overrides them).
        /// </summary>
        public static readonly HashSet<string> Computed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SDC", "SDS", "SD1", "Rho", "RhoX", "RhoY", "BaseStoryName", "SoftStoryLevel", "AjX", "AjY",
            "ColumnDimensionCaps", "OriginalPhiJointShear", "OriginalPhiJointShearCode", "LateralSystem",
        };
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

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

        /// <summary>A control's id without its maker's prefix: "eldafen.concrete.scwb" → "concrete.scwb".</summary>
        public static string Short(string id)
        {
            var dot = (id ?? "").IndexOf('.');
            return dot < 0 ? id ?? "" : id.Substring(dot + 1);
        }

        /// <summary>One group of control settings for each installed pack, in the packs' order: the pack's title and its steps' short ids.</summary>
        public static List<Category> Categories
        {
            get
            {
                return ControlRegistry.All.Where(m => m.IsPack).OrderBy(m => m.Order ?? int.MaxValue)
                    .Select(m => new Category { Title = m.Title, Ids = m.Pack.Steps.Select(s => Short(s.ControlId)).ToList() }).ToList();
            }
        }

        public class Category
        {
            public string Title;
            public List<string> Ids;
        }
    }
}

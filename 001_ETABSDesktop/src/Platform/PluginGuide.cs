/*
 * Builds a plain-text guide for one control's manifest. It writes a heading and identity lines,
 * then one sample read call per form field, and ends with a note on handing values to later steps.
 * A null manifest yields an empty string, and a null Form list yields a guide with no field lines.
 */
using System.Text;

namespace ETABS.Desktop.Platform
{
    /// <summary>A developer's guide to a tool: its manifest and how its code reads each form field.</summary>
    public static class PluginGuide
    {
        public static string Build(ControlManifest m)
        {
            var sb = new StringBuilder();
            if (m == null) return "";
            sb.AppendLine("# " + (m.Title ?? m.Key));
            sb.AppendLine("Id: " + m.Id + "    Key: " + m.Key + "    Host: " + m.Host);
            if (!string.IsNullOrWhiteSpace(m.SourceFolder)) sb.AppendLine("Folder: " + m.SourceFolder);
            sb.AppendLine();
            sb.AppendLine("One class implements Etabs.Sdk.IControl: ControlResult Run(ControlContext ctx).");
            sb.AppendLine("Form fields and how the code reads them:");
            // Header fields become sub-headings and produce no read call, so they never appear as
            // a key in the guide.
            foreach (var f in m.Form ?? new System.Collections.Generic.List<ControlFormField>())
            {
                if (f.Type == "header") { sb.AppendLine("  ## " + f.Title); continue; }
                // Only the types "bool" and "number" get their own readers; any other type,
                // including null or an unknown one, is shown as read with GetText.
                var read = f.Type == "bool" ? "ctx.GetBool" : f.Type == "number" ? "ctx.GetNumber" : "ctx.GetText";
                // The default is pasted in unquoted, and a null default prints as the word null.
                // For example, a number field with Key "Span", Default "6", Title "Span" and Unit
                // "m" prints ctx.GetNumber("Span", 6)    // Span [m].
                sb.AppendLine("  " + read + "(\"" + f.Key + "\", " + (f.Default ?? "null") + ")    // " + f.Title
                    + (string.IsNullOrWhiteSpace(f.Unit) ? "" : " [" + f.Unit + "]"));
            }
            sb.AppendLine();
            sb.AppendLine("Values a later step reads: result.Set(\"Key\", value) — they arrive as ctx.Input(\"Key\").");
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// زیرزمین: ترازِ پایه روی زیرزمین فقط وقتی که دیوارِ حائل دارد (۲۸۰۰ بند ۳-۹-۱-۳)؛ وگرنه روی شالوده.
/// دیوارِ حائل فشارِ لرزه‌ایِ خاک هم می‌گیرد: ΔK = ۰٫۷۵·kh (سید و ویتمن)، kh = A یا ۰٫۴·SDS.
/// </summary>
public static class BasementRules
{
    public static void Decide(ControlContext ctx, Building b, string slabSystem, List<string> notes)
    {
        if (b.Soil == null) return;
        bool walls = b.Stories.Any(s => s.SoilLoads.Count > 0);
        if (!walls)
        {
            if (b.BaseStoryName != null) notes.Add("زیرزمین دیوارِ حائل ندارد — ترازِ پایه روی شالوده گرفته شد، نه روی زیرزمین (۲۸۰۰ بند ۳-۹-۱-۳ الف).");
            b.BaseStoryName = null;
            return;
        }
        var bp = BuildingParameters.FromForm(ctx);
        double kh = bp.IsEdition4 ? bp.DesignAcceleration
            : 0.4 * new Standard2800Calculator().Calculate(bp.ToInput(Math.Max(1, b.Stories.Max(s => s.Def.Elev)), 0.5, 0.5)).SDS;
        if (kh <= 0) return;
        b.Soil.Seismic = true;
        b.Soil.DeltaK = 0.75 * kh;
        notes.Add(string.Format(CultureInfo.InvariantCulture, "فشارِ لرزه‌ایِ خاک روی دیوارِ حائل: ΔK = 0.75·kh = {0:0.###} (kh = {1:0.###})، مثلثِ وارونه تا عمقِ {2:0.0} m — الگوهای HEXP/HEXN/HEYP/HEYN.", b.Soil.DeltaK, kh, b.Soil.ZGround));
    }
}

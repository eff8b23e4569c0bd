using System;
using System.Globalization;
using System.Linq;

/// <summary>Importance group of the building (Standard 2800, table 3-1-1) for δu = Cd·δe/Ie.</summary>
public static class WallSeismic
{
    /// <summary>Ie of groups 1 to 4, by group index 0..3.</summary>
    public static readonly double[] GroupIe = { 1.4, 1.2, 1.0, 0.8 };

    static readonly string[] Names = { "گروه ۱ (اهمیت خیلی زیاد)", "گروه ۲ (اهمیت زیاد)", "گروه ۳ (اهمیت متوسط)", "گروه ۴ (اهمیت کم)" };

    // Uses named in each group, matched in the form text.
    static readonly string[][] Uses =
    {
        new[] { "بیمارستان", "آتش‌نشانی", "آتش نشانی", "اورژانس", "مرکز بحران" },
        new[] { "مدرسه", "دانشگاه", "مسجد", "ورزشگاه", "سینما", "سالن اجتماعات", "فروشگاه بزرگ" },
        new[] { "مسکونی", "اداری", "تجاری", "هتل", "پارکینگ" },
        new[] { "انبار", "کشاورزی", "موقت" },
    };

    /// <summary>
    /// The group index from the form's occupancy: a group number (Latin or Persian digits), or a
    /// use of the table; anything else is group 3, ordinary buildings.
    /// </summary>
    public static int Group(string occupancy, double wallHeightMm, int storyCount, out string name, out string basis)
    {
        string text = (occupancy ?? "").Trim();
        string latin = new string(text.Select(c => c >= '۰' && c <= '۹' ? (char)('0' + c - '۰') : c).ToArray());
        int group = -1;
        foreach (char c in latin)
            if (c >= '1' && c <= '4') { group = c - '1'; break; }
        for (int g = 0; group < 0 && g < Uses.Length; g++)
            if (Uses[g].Any(u => text.IndexOf(u, StringComparison.Ordinal) >= 0)) group = g;
        bool given = group >= 0;
        if (!given) group = 2;
        name = Names[group];
        basis = "ساختمانِ " + storyCount + " طبقه (ارتفاعِ دیوار " + (wallHeightMm / 1000).ToString("0.#", CultureInfo.InvariantCulture) + " m)، " +
                (given ? "کاربریِ «" + text + "» در " + name : "کاربری در فرم داده نشد و " + name + " گرفته شد");
        return group;
    }
}

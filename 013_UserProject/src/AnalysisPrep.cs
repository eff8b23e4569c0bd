/*
 * Prepares an ETABS model built on a user template for analysis under the 2800 seismic standard,
 * edition 4 or 5 as chosen by BuildingParameters.IsEdition4. Run reads the stories and derives the
 * building height and storey count, applying the penthouse area rule. It then gets spectrum and
 * C/K values from Standard2800Calculator, with Code2800Ed4 supplying edition-4 periods, and
 * reports them in a ResultTable. After that it either only relinks and reassigns the structural
 * settings (KeepTemplateSettings), or it also rewrites the seismic patterns, spectrum, vertical
 * quake, mass source, P-Delta, design preferences, wind, rain and load combinations. Most writes
 * go through EditTable, which round-trips an ETABS database table as CSV through an edit callback;
 * the rest use the object API directly. The geometry helpers share a point key rounded to 0.01 m
 * and a count of frames meeting at each point, which they use to find free beam ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// آماده‌سازیِ تحلیل: مدلی که روی قالبِ کاربر ساخته شده، پیش از Run برای ۲۸۰۰ تنظیم می‌شود.
/// نقش‌ها از TemplateSemantics و ضریب‌ها از Standard2800Calculator/Code2800Ed4 می‌آیند.
/// </summary>
public static class AnalysisPrep
{
  /// <summary>
  /// Standard gravity in m/s². Units are kN_m_C from Run onward, so the spectrum scale factor
  /// g·Ie/Ru turns the dimensionless spectrum ordinates into accelerations in m/s².
  /// </summary>
  private const double G = 9.80665;

  /// <summary>
  /// Entry point. It returns early with a message, and adds no table, when the model has no stories
  /// or the site inputs cannot give a spectrum. Every coefficient is computed before the first
  /// model write. The Cmin/ρ step changes o before SeismicPatterns reads it, so that order must be
  /// kept.
  /// </summary>
  public static void Run(cSapModel sap, ControlContext ctx, PrepInputs inp, ControlResult rep)
  {
    // The model must be unlocked before any assignment or table edit below can be written. The
    // unit switch makes every later length, area and force mean m, m² and kN (for example the 10
    // m, 15 m and 0.3 m thresholds).
    sap.SetModelIsLocked(false);
    sap.SetPresentUnits(eUnits.kN_m_C);
    // TemplateSemantics maps the template's pattern, case and combo names to roles (dead, live,
    // wind, rain, quakeVertical, mass …). Every later step selects its targets by these roles; its
    // log lines go to ctx.Log.
    TemplateSemantics sem = TemplateSemantics.Read(sap, ctx.Etabs, delegate(string s) { ctx.Log(s); });

    ResultTable t = new ResultTable("آماده\u200Cسازیِ تحلیل (پیش از Run)", new string[] { "مورد", "مقدار", "مرجع" });
    double z = 0; int n = 0; string[] sn = null, spl = null; double[] se = null, sh = null, sk = null; bool[] sm = null, isM = null; int[] sd = null;
    // GetStories_2 returns the base elevation z and per-story arrays (names sn, elevations se …)
    // in ETABS's own order, which is not assumed to be sorted by height.
    sap.Story.GetStories_2(ref z, ref n, ref sn, ref se, ref sh, ref sm, ref spl, ref isM, ref sk, ref sd);
    if (n == 0) { rep.AddMessage("آماده\u200Cسازیِ تحلیل: مدل طبقه ندارد."); return; }
    // Story indices sorted by elevation, so order.Last() is the highest story whatever order ETABS
    // lists them in.
    List<int> order = Enumerable.Range(0, n).OrderBy(delegate(int i) { return se[i]; }).ToList();
    // topStory is the highest story in the model; it feeds the seismic pattern range and the rain
    // fallback even when a roof story is given.
    string topStory = sn[order.Last()];
    // The default base is ETABS's "Base" at elevation z. A BaseStory naming an existing story (for
    // example a basement roof) replaces it, so H and the storey count are measured from that
    // story's elevation.
    string baseStory = "Base"; double baseZ = z;
    if (!string.IsNullOrEmpty(inp.BaseStory))
    {
      int bi = Array.IndexOf(sn, inp.BaseStory);
      if (bi >= 0 && bi < n) { baseStory = inp.BaseStory; baseZ = se[bi]; }
    }
    // The default H runs from the base to the highest story; the penthouse rule below may lower it
    // to the roof.
    double height = se[order.Last()] - baseZ;
    string heightTop = topStory; string heightNote = null;
    // -1 when no roof story was entered or its name is not a story.
    int roofIdx = string.IsNullOrEmpty(inp.RoofStory) ? -1 : Array.IndexOf(sn, inp.RoofStory);
    // Counts stories strictly above the base, leaving out the named penthouses. Example: base 0,
    // stories at −3, 3, 6, 9, 12 with "12" a penthouse gives 3. The 1e-6 keeps the base story
    // itself out.
    int storyCount = order.Count(i => se[i] > baseZ + 1e-6 && !inp.PenthouseStories.Contains(sn[i]));
    // The penthouse rule runs only with a valid roof story and at least one penthouse. H is first
    // reset to the roof, then each penthouse may add a storey and raise H again.
    if (roofIdx >= 0 && roofIdx < n && inp.PenthouseStories.Count > 0)
    {
      double roofArea = FloorArea(sap, sn[roofIdx]);
      height = se[roofIdx] - baseZ;
      heightTop = sn[roofIdx];
      List<string> penthouse = new List<string>();
      foreach (string ph in inp.PenthouseStories)
      {
        int j2 = Array.IndexOf(sn, ph);
        if (j2 < 0 || j2 >= n) continue;
        // Penthouse floor area over roof floor area. When the roof has no floor area the ratio is
        // taken as 1, so the penthouse counts.
        double ratio = roofArea > 0 ? FloorArea(sap, sn[j2]) / roofArea : 1;
        // Above 25% the penthouse is a storey. Example: roof 400 m² and penthouse 120 m² gives
        // 30%, so it counts; 80 m² gives 20%, so H stays at the roof.
        bool counts = ratio > 0.25;
        if (counts) storyCount++;
        // H only grows here. With several counted penthouses the highest one ends up as heightTop.
        if (counts && se[j2] - baseZ > height) { height = se[j2] - baseZ; heightTop = sn[j2]; }
        penthouse.Add(string.Format(Inv, "{0} ≈ {1:0}٪ ِ بام ({2})", sn[j2], ratio * 100, counts ? "بیش از ۲۵٪، ارتفاعش در H آمد" : "کمتر از ۲۵٪، ارتفاعش در H نیامد"));
      }
      // heightNote is set only when the penthouse branch ran, which is why the row at the table
      // step is conditional.
      heightNote = "خرپشته (نسبتِ سطحِ سقف): " + string.Join("؛ ", penthouse) + " — در توزیعِ برش هر تراز طبقهٔ مستقل است. بعد از Run با جرمِ واقعی وارسی می\u200Cشود";
    }

    BuildingParameters B = inp.B;
    bool d4 = B.IsEdition4;
    // Edition 4 checks the site class before anything is written; a non-null error text stops the
    // whole preparation.
    if (d4 && Code2800Ed4.SiteClassError(B.SiteClass) != null)
    {
      rep.AddMessage("⚠ آماده\u200Cسازیِ تحلیل انجام نشد: " + Code2800Ed4.SiteClassError(B.SiteClass));
      return;
    }
    // For edition 5 a defaulted Ss/S1 only produces a warning: the preparation goes on with the
    // default values already placed in B.
    if (!d4 && inp.SsS1Defaulted)
      rep.AddMessage("⚠ Ss یا S1 در فرم صفر بود؛ پیش\u200Cفرضِ لرزه\u200Cخیزیِ زیاد (Ss = " + F(B.Ss, "0.##") + "، S1 = " + F(B.S1, "0.##") + ") به کار رفت — عددِ ساختگاه را از نقشهٔ پیوستِ ۱ ِ ۲۸۰۰ بخوانید و دوباره اجرا کنید.");
    if (inp.Defaulted.Count > 0)
      rep.AddMessage("⚠ در فرم صفر بود و پیش\u200Cفرض به کار رفت: " + string.Join("، ", inp.Defaulted) + " — عددِ پروژه را وارد کنید.");
    // Non-positive Ss or S1 in edition 5 leaves no spectrum, so the method stops before any write.
    if (!d4 && (B.Ss <= 0 || B.S1 <= 0))
    {
      rep.AddMessage("⚠ آماده\u200Cسازیِ تحلیل انجام نشد: Ss و S1 وارد نشده\u200Cاند — از نقشه\u200Cهای پیوستِ ۱ ِ ۲۸۰۰ ویرایش ۵ بخوانید (بند ۲-۲).");
      return;
    }
    // Site class 6 has no standard spectrum in edition 5, so the method stops; edition 4 has
    // already been screened by SiteClassError.
    if (!d4 && B.SiteClass == 6)
    {
      rep.AddMessage("⚠ آماده\u200Cسازیِ تحلیل انجام نشد: زمینِ نوعِ VI طیفِ استاندارد ندارد — طیفِ ویژهٔ ساختگاه لازم است (بند ۲-۸).");
      return;
    }
    LateralSystemInfo sysX = B.SystemInfoX, sysY = B.SystemInfoY;
    // Empirical periods use the full H, each direction's formula group and its infill flag,
    // through the edition's own period function.
    double tx = d4 ? Code2800Ed4.EmpiricalPeriod(height, sysX.FormulaGroup, B.HasInfillX) : Standard2800Calculator.EmpiricalPeriod(height, sysX.FormulaGroup, B.HasInfillX);
    double ty = d4 ? Code2800Ed4.EmpiricalPeriod(height, sysY.FormulaGroup, B.HasInfillY) : Standard2800Calculator.EmpiricalPeriod(height, sysY.FormulaGroup, B.HasInfillY);
    // o carries every spectrum parameter and the strength and drift C/K for both axes; the table
    // rows, patterns, spectrum and combos below all read from it.
    Standard2800Output o = new Standard2800Calculator().Calculate(B.ToInput(height, tx, ty));
    string sysRef = d4 ? "جدول ۳-۴" : "جدول ۳-۱";

    t.AddRow("ارتفاعِ ساختمان H", F(height, "0.00") + " m (" + baseStory + " تا " + heightTop + ")", d4 ? "بند ۳-۳-۳-۱" : "بند ۳-۹-۲-۱");
    // Stored in rep, rounded to cm, for later controls.
    rep.Set("BuildingHeightMeters", Math.Round(height, 2));
    if (heightNote != null) t.AddRow("خرپشته", heightNote, "۲۸۰۰ تعریفِ ارتفاعِ ساختمان؛ تبصرهٔ توزیعِ برش در ارتفاع");
    // Maps site class 1–6 to a roman numeral. The clamp keeps out-of-range values (0 → I, 7 → VI)
    // from throwing.
    string site = new string[] { "I", "II", "III", "IV", "V", "VI" }[Math.Max(1, Math.Min(6, B.SiteClass)) - 1];
    if (d4)
    {
      t.AddRow("ویرایشِ ۲۸۰۰", "ویرایش ۴", "فرم (ctx.Code2800Edition)");
      t.AddRow("پهنه ، A ، نوعِ زمین ، I", ZoneName(B.HazardZone) + " ، " + F(o.A, "0.##") + " ، " + site + " ، " + F(B.ImportanceFactor, "0.##"), "جدول ۲-۱، جدول ۲-۳، جدول ۳-۳");
      t.AddRow("T0 ، Ts ، S0 ، S", F(o.T0, "0.00") + " ، " + F(o.Ts, "0.00") + " ، " + F(o.S0, "0.00") + " ، " + F(o.S, "0.00") + " s", "جدول ۲-۲");
    }
    else
    {
      t.AddRow("Ss ، S1 ، نوعِ زمین ، Ie", F(B.Ss, "0.##") + " ، " + F(B.S1, "0.##") + " ، " + site + " ، " + F(B.ImportanceFactor, "0.##"), "بند ۲-۲، جدول ۲-۵، جدول ۱-۱");
      t.AddRow("Fs ، F1", F(o.Fs, "0.00") + " ، " + F(o.F1, "0.00"), "جدول ۲-۱ و ۲-۲");
      t.AddRow("SDS ، SD1", F(o.SDS, "0.000") + " ، " + F(o.SD1, "0.000"), "بند ۲-۴");
      t.AddRow("T0 ، Ts ، TL", F(o.T0, "0.000") + " ، " + F(o.Ts, "0.000") + " ، " + F(o.TL, "0") + " s", "بند ۲-۵");
    }
    t.AddRow("سیستم X", sysX.PersianName + " — Ru " + F(sysX.Ru, "0.##") + "، Ω0 " + F(sysX.Omega0, "0.##") + "، Cd " + F(sysX.Cd, "0.##"), sysRef);
    t.AddRow("سیستم Y", sysY.PersianName + " — Ru " + F(sysY.Ru, "0.##") + "، Ω0 " + F(sysY.Omega0, "0.##") + "، Cd " + F(sysY.Cd, "0.##"), sysRef);

    int sdc = d4
      ? Math.Max(B.HazardZone <= 2 ? 3 : B.HazardZone == 3 ? 2 : 1, B.ImportanceGroup == 1 ? 3 : 1)
      : Sdc(o.SDS, o.SD1, B.S1, B.ImportanceFactor, B.ImportanceGroup);
    // The 1→B, 2→C, 3→D mapping is the same one DesignPrefs writes into the ACI preferences.
    if (d4)
      t.AddRow("گروهِ طراحیِ لرزه\u200Cای", "ویرایش ۴ ندارد — برای تنظیمِ ACI ِ ایتبس از پهنه: " + (sdc == 2 ? "C" : sdc == 1 ? "B" : "D"), "—");
    else
      t.AddRow("گروهِ طراحیِ لرزه\u200Cای", "SDC-" + sdc, "جدول ۲-۶");

    // Height limits only add warnings and never stop the run. When both directions share a system
    // it is checked once, with the label "X و Y".
    if (d4)
    {
      if (B.LateralSystemY == B.LateralSystemX) HeightLimit4(sysX, B, height, "X و Y", rep);
      else { HeightLimit4(sysX, B, height, "X", rep); HeightLimit4(sysY, B, height, "Y", rep); }
    }
    else if (B.LateralSystemY == B.LateralSystemX) HeightLimit(B.LateralSystemX, sysX, sdc, height, "X و Y", rep);
    else { HeightLimit(B.LateralSystemX, sysX, sdc, height, "X", rep); HeightLimit(B.LateralSystemY, sysY, sdc, height, "Y", rep); }

    // The empirical periods are shown for both editions; the reference text changes with the
    // edition.
    t.AddRow("T ِ تجربی X ، Y", F(tx, "0.000") + " ، " + F(ty, "0.000") + " s", d4 ? "بند ۳-۳-۳-۱" : "بند ۳-۹-۲-۱");
    if (d4)
    {
      t.AddRow("B ، C ، K (X)", F(o.BX, "0.000") + " ، " + F(o.CX, "0.0000") + " ، " + F(o.KX, "0.000"), "بند ۲-۳؛ روابط ۳-۲، ۳-۳، ۳-۷");
      t.AddRow("B ، C ، K (Y)", F(o.BY, "0.000") + " ، " + F(o.CY, "0.0000") + " ، " + F(o.KY, "0.000"), "بند ۲-۳؛ روابط ۳-۲، ۳-۳، ۳-۷");
      t.AddRow("C ، K ِ دریفت (X ، Y)", F(o.CDriftX, "0.0000") + "/" + F(o.KDriftX, "0.000") + " ، " + F(o.CDriftY, "0.0000") + "/" + F(o.KDriftY, "0.000"), "بند ۳-۵-۳");
      t.AddRow("ضریبِ ۰٫۸۵ ِ آبا", "اعمال نشد — طراحی با مبحث نهم است، نه با آبا", "۲۸۰۰ ویرایش ۴ بند ۳-۱۲-۲ (فقط طراحی با آبا)");
    }
    else
    {
      t.AddRow("C ، K (X)", F(o.CX, "0.0000") + " ، " + F(o.KX, "0.000"), "رابطهٔ ۳-۲، ۳-۴، ۳-۱۳");
      t.AddRow("C ، K (Y)", F(o.CY, "0.0000") + " ، " + F(o.KY, "0.000"), "رابطهٔ ۳-۲، ۳-۴، ۳-۱۳");
      t.AddRow("C ، K ِ دریفت (X ، Y)", F(o.CDriftX, "0.0000") + "/" + F(o.KDriftX, "0.000") + " ، " + F(o.CDriftY, "0.0000") + "/" + F(o.KDriftY, "0.000"), "بند ۳-۱۲-۴");
    }

    // rhoNote stays null for edition 5, so only edition-4 runs add a ρ explanation row.
    string rhoNote = null;
    double rho;
    if (d4)
    {
      // "few" means fewer than 3 counted stories or H under 10 m; the 9.999999 lets exactly 10 m
      // count as not few. Example: 2 stories at 7 m gives ρ = 1.0.
      bool few = storyCount < 3 || height < 9.999999;
      rho = inp.RhoOne || few ? 1 : 1.2;
      rhoNote = few
        ? "ρ = ۱٫۰: " + storyCount + " طبقه، H = " + F(height, "0.0") + " m (کمتر از ۳ طبقه یا ۱۰ m) — ۲۸۰۰ ویرایش ۴ بند ۳-۳-۲-۳-الف"
        : inp.RhoOne ? "ρ = ۱٫۰ (تأییدِ مهندس، بند ۳-۳-۲-۲)" : "ρ = ۱٫۲ — ۲۸۰۰ ویرایش ۴ بند ۳-۳-۲-۱";
    }
    else
    {
      // Edition 5: ρ = 1 if the engineer confirmed it, otherwise 1.3 for SDC 3 and 1.2 for lower
      // categories.
      rho = inp.RhoOne ? 1 : sdc == 3 ? 1.3 : 1.2;
    }

    // The Cmin/ρ adjustment runs only for edition 5, on the full path, with ρ above 1, and unless
    // the environment variable PACK_CMIN_RHO is set to "0".
    if (!d4 && !inp.KeepTemplateSettings && rho > 1.000000001 && Environment.GetEnvironmentVariable("PACK_CMIN_RHO") != "0")
    {
      double ie = B.ImportanceFactor;
      // C from the spectrum alone (Sa·Ie/Ru), before any minimum is applied.
      double cSaX = o.SaX * ie / sysX.Ru;
      double cSaY = o.SaY * ie / sysY.Ru;
      List<string> notes = new List<string>();
      // When the spectral C is below Cmin, C becomes max(cSa, Cmin/ρ), so ρ·C does not fall below
      // Cmin. Example: cSa = 0.08, Cmin = 0.11, ρ = 1.2 gives Cmin/ρ = 0.0917, so C = 0.0917 and
      // ρ·C = 0.11. With cSa = 0.10, C = 0.10 and ρ·C = 0.12.
      if (cSaX < o.CminX - 1e-12)
      {
        double cx = Math.Max(cSaX, o.CminX / rho);
        notes.Add(CminRhoText("X", cSaX, o.CminX, rho, cx));
        // Overwrites o.CX, so SeismicPatterns writes the adjusted value into the model.
        o.CX = cx;
      }
      if (cSaY < o.CminY - 1e-12)
      {
        double cy = Math.Max(cSaY, o.CminY / rho);
        notes.Add(CminRhoText("Y", cSaY, o.CminY, rho, cy));
        o.CY = cy;
      }
      if (notes.Count > 0) t.AddRow("تبصرهٔ ρ ِ Cmin", string.Join("؛ ", notes), "بند ۳-۹-۱-۲ (تبصره)");
    }

    // Template-preserving path. SeismicPatterns gets null coefficients, so only the story range of
    // each pattern is relinked. Cracking, offsets, piers, vertical-member warnings, modes, framing
    // types and column-size checks still run. Spectrum, mass source, P-Delta, design preferences,
    // wind, rain and combos are left as the template has them.
    if (inp.KeepTemplateSettings)
    {
      SeismicPatterns(sap, sem, null, topStory, baseStory, t, rep, ctx);
      Cracked(sap, inp, t);
      RigidOffsets(sap, t, rep);
      Piers(sap, t);
      LongMembersVertical(sap, B, rep);
      Modes(sap, n, t);
      // Rho, SDS, SD1 and SDC are still published in rep so later controls can read them on this
      // path too.
      rep.Set("Rho", rho);
      if (rhoNote != null) t.AddRow("ضریبِ نامعینی ρ", rhoNote, "خوراکِ کنترل\u200Cها؛ ترکیب\u200Cهای قالبِ شما دست نخورد");
      FramingTypes(sap, B.LateralSystemX, B.LateralSystemY, t, rep);
      MinColumnSize(sap, B.LateralSystemX, B.LateralSystemY, rep);
      t.AddRow("تنظیم\u200Cهای قالبِ شما", "بی\u200Cتغییر: ترکیب\u200Cهای بار، ضریبِ زلزله (C و K)، طیف، زلزلهٔ قائم، منبعِ جرم، P-Delta، تنظیم\u200Cهای طراحی، باد و باران همان است که در قالبِ خودتان گذاشته\u200Cاید", "قالبِ ایتبسِ کاربر");
      rep.AddTable(t);
      rep.AddMessage("مدل روی قالبِ خودتان ساخته شد و ترکیب\u200Cها و تنظیم\u200Cهای آن دست نخورد؛ درستیِ آن\u200Cها با شماست. کنترل\u200Cهای بعدی (دورهٔ تناوب، همپایه\u200Cسازی، دریفت…) کارِ همیشگیِ خود را می\u200Cکنند.");
      rep.Set("SDS", o.SDS);
      rep.Set("SD1", o.SD1);
      rep.Set("SDC", sdc);
      return;
    }

    // Full path: the steps below overwrite the template's seismic, load and design settings with
    // values derived from o and B.
    SeismicPatterns(sap, sem, o, topStory, baseStory, t, rep, ctx);
    Spectrum(sap, sem, o, B, sysX, sysY, t, rep);
    // Edition 5 always puts vertical quake in the combos; edition 4 does so only in hazard zone 1.
    // The same flag goes to CodeCombos so combo writing matches whether Vertical ran.
    bool verticalInCombos = !d4 || B.HazardZone == 1;
    if (d4 && !verticalInCombos)
      t.AddRow("زلزلهٔ قائم", "کلِ سازه: لازم نیست (پهنهٔ " + ZoneName(B.HazardZone) + ") — Ev در ترکیب\u200Cها نیامد؛ موارد خاص در پیام\u200Cها", "۲۸۰۰ ویرایش ۴ بند ۳-۳-۹-۱-الف");
    else
      Vertical(sap, sem, o, B, t, rep);
    MassSource(sap, sem, inp, t, rep);
    PDelta(sap, sem, t, rep);
    Cracked(sap, inp, t);
    RigidOffsets(sap, t, rep);
    Piers(sap, t);
    LongMembersVertical(sap, B, rep);
    t.AddRow("کاهشِ بارِ زنده", "بی\u200Cتغییر: روشِ ASCE 7-10 ِ فایلِ نمونه همان رابطهٔ ۶-۵-۱ است (0.25 + 4.57/√(KLL·AT)، KLL·AT ≥ ۳۷ m²، کفِ ۰٫۵ و ۰٫۴)؛ بارِ کفِ کمتر از ۵ در الگوی کاهش\u200Cناپذیر است (محافظه\u200Cکارانه)", "مبحث ۶ بند ۶-۵-۶؛ API و جدولی برای نوشتنش نیست");
    Modes(sap, n, t);
    rep.Set("Rho", rho);
    if (rhoNote != null) t.AddRow("ضریبِ نامعینی ρ (ویرایش ۴)", rhoNote, "بند ۳-۳-۲");
    // Edition 4 passes NaN for SDS so DesignPrefs leaves that field as it is. Omega0 and Cd take
    // the larger of the two directions.
    DesignPrefs(sap, sdc, Math.Max(sysX.Omega0, sysY.Omega0), rho, d4 ? double.NaN : o.SDS, B.ImportanceFactor, Math.Max(sysX.Cd, sysY.Cd), t, rep);
    FramingTypes(sap, B.LateralSystemX, B.LateralSystemY, t, rep);
    MinColumnSize(sap, B.LateralSystemX, B.LateralSystemY, rep);
    // Stories above the base in elevation order; wind receives their names and heights measured
    // from the base.
    List<int> above = order.Where(i => se[i] > baseZ + 1e-6).ToList();
    if (inp.IncludeWind)
      Wind(sap, sem, inp, B.ImportanceGroup, above.Select(i => sn[i]).ToList(), above.Select(i => se[i] - baseZ).ToList(), t, rep);
    else
      NoWind(sap, t, rep);
    if (inp.IncludeRain)
      Rain(sap, sem, inp, topStory, t, rep);
    else
      NoRain(sap, sem, t, rep);
    // Without soil only a message is added; the Soil flag passed to CodeCombos also keeps H out of
    // the combos.
    if (!inp.HasSoil)
      rep.AddMessage("فشارِ جانبیِ خاک (H): مدل دیوارِ حائل ندارد — باری تعریف نشد و ترکیبِ H نیامد.");
    CodeCombos.Write(sap, sem, new ComboOptions
    {
      Rho = rho,
      Spectral = inp.SpectralCombos,
      Orthogonal = inp.Orthogonal,
      Soil = inp.HasSoil,
      SoilQuake = inp.SoilQuake,
      Cantilever = HasCantilever(sap),
      Asd = inp.AsdCombos,
      Service = inp.ServiceCombos,
      Edition4 = d4,
      VerticalInCombos = verticalInCombos,
      CantileverUpD = d4 ? 0.6 * o.A * B.ImportanceFactor : 0.2,
      CantileverUpL = d4 ? 0.6 * o.A * B.ImportanceFactor : 0
    }, t, rep);
    rep.AddTable(t);
    rep.AddMessage("آماده\u200Cسازیِ تحلیل انجام شد. پیش از طراحی: کنترلِ دورهٔ تناوب (T ِ تحلیلی و C/K ِ نهایی) و کنترلِ ρ. بعد از طراحی (مقطع\u200Cهای نهایی): کنترلِ دریفت.");
    rep.Set("SDS", o.SDS);
    rep.Set("SD1", o.SD1);
    rep.Set("SDC", sdc);
    // Rho is set again here, after the design preferences, with the same value set earlier.
    rep.Set("Rho", rho);
    if (d4) rep.Set("A", o.A);
  }

  /// <summary>
  /// Builds the explanation for one axis. The wording depends on whether ρ times the spectral C
  /// already exceeds Cmin; the numbers shown are the spectral C, Cmin, ρ, the adopted C and both
  /// products.
  /// </summary>
  private static string CminRhoText(string ax, double cSa, double cmin, double rho, double c)
  {
    return string.Format(Inv, "{0}: C ِ طیف {1:0.00000} < Cmin {2:0.00000}، ρ = {3:0.0#} ← {4} C = {5:0.00000} (ρ·C = {6:0.00000} به\u200Cجای ρ·Cmin = {7:0.00000})",
      ax, cSa, cmin, rho, rho * cSa > cmin ? "ρ·C ِ طیف > Cmin، Vmin لازم نیست:" : "Vmin می\u200Cماند ولی ρ لازم نیست:", c, rho * c, rho * cmin);
  }

  /// <summary>
  /// Only 2, 3 and 4 have their own names; any other value, including 1, falls to the default name.
  /// </summary>
  private static string ZoneName(int zone)
  {
    switch (zone)
    {
      case 2: return "زیاد";
      case 3: return "متوسط";
      case 4: return "کم";
      default: return "خیلی زیاد";
    }
  }

  /// <summary>
  /// NaN for Hm means the system has no height limit. A limit of 0 or less means the system is not
  /// allowed for importance groups 1–2 or hazard zones 1–2; otherwise a 15 m limit is used.
  /// Example: Hm = 0, group 3, zone 3, H = 18 m gives a warning over 15 m.
  /// </summary>
  private static void HeightLimit4(LateralSystemInfo info, BuildingParameters b, double H, string dir, ControlResult rep)
  {
    double limit = info.Hm;
    if (double.IsNaN(limit)) return;
    if (limit <= 0)
    {
      if (b.ImportanceGroup <= 2 || b.HazardZone <= 2)
      {
        rep.AddMessage("⚠ سیستمِ «" + info.PersianName + "» (جهتِ " + dir + ") برای گروهِ اهمیتِ " + b.ImportanceGroup + " در پهنهٔ " + ZoneName(b.HazardZone) + " مجاز نیست — یادداشتِ [۱] جدول ۳-۴ ِ ۲۸۰۰ ویرایش ۴. مدل با همین سیستم ساخته شد؛ برای طراحی، سیستم را در فرم عوض کنید و دوباره اجرا کنید.");
        return;
      }
      limit = 15;
    }
    if (H > limit + 1e-6)
      rep.AddMessage("⚠ ارتفاعِ ساختمان " + F(H, "0.0") + " m از حدِ " + F(limit, "0.0") + " m ِ سیستمِ «" + info.PersianName + "» (جهتِ " + dir + ") بیشتر است — جدول ۳-۴ ِ ۲۸۰۰ ویرایش ۴. مدل با همین سیستم ساخته شد؛ برای طراحی، سیستم را در فرم عوض کنید و دوباره اجرا کنید.");
  }

  /// <summary>
  /// Returns 1–3, tested in this order. Ie·S1 &gt; 0.6 gives 3. Then importance group 1 gives 3 and
  /// group 2 gives 2. Any other group gives 2 only when Ie·SDS &gt; 0.75 or Ie·SD1 &gt; 0.4, and 1
  /// otherwise. Example: Ie = 1, S1 = 0.5, SDS = 0.8, group 3 gives 2.
  /// </summary>
  public static int Sdc(double sds, double sd1, double s1, double ie, int group)
  {
    if (ie * s1 > 0.6) return 3;
    bool high = ie * sds > 0.75 || ie * sd1 > 0.4;
    if (group == 1) return 3;
    if (group == 2) return 2;
    if (!high) return 1;
    return 2;
  }

  /// <summary>
  /// Looks up the Hmax entry for the system and indexes it by sdc − 1, so sdc must be 1–3. A zero
  /// entry means not permitted in that category; a system missing from the table only produces a
  /// reminder.
  /// </summary>
  private static void HeightLimit(LateralSystemType type, LateralSystemInfo info, int sdc, double H, string dir, ControlResult rep)
  {
    double[] limits;
    if (!Hmax.TryGetValue(type, out limits))
    {
      rep.AddMessage("سیستمِ «" + info.PersianName + "» در جدولِ ۳-۱ نیست — حدِ ارتفاع و مقدارهای Ru/Ω0/Cd را خودتان وارسی کنید.");
      return;
    }
    double limit = limits[sdc - 1];
    if (limit <= 0)
    {
      rep.AddMessage("⚠ سیستمِ «" + info.PersianName + "» (جهتِ " + dir + ") در گروهِ طراحیِ لرزه\u200Cای " + sdc + " مجاز نیست — جدول ۳-۱ ِ ۲۸۰۰ ویرایش ۵. مدل با همین سیستم ساخته شد؛ برای طراحی، سیستم را در فرم عوض کنید و دوباره اجرا کنید (علامتِ قرمزِ کنارِ کشوی سیستم، سیستم\u200Cهای مجاز را می\u200Cگوید).");
      return;
    }
    if (H > limit + 1e-6)
      rep.AddMessage("⚠ ارتفاعِ ساختمان " + F(H, "0.0") + " m از حدِ " + F(limit, "0.0") + " m ِ سیستمِ «" + info.PersianName + "» (جهتِ " + dir + ") در گروهِ طراحیِ لرزه\u200Cای " + sdc + " بیشتر است — جدول ۳-۱. مدل با همین سیستم ساخته شد؛ برای طراحی، سیستم را در فرم عوض کنید و دوباره اجرا کنید (علامتِ قرمزِ کنارِ کشوی سیستم، سیستم\u200Cهای مجاز را می\u200Cگوید).");
  }

  /// <summary>
  /// Rewrites the user-coefficient auto-seismic table. A row is X when any X flag (plain, +ecc,
  /// −ecc) is Yes, otherwise Y. Its role label (EX, EXP, EXN, EX Drift …) comes from the QuakeDrift
  /// type and the eccentricity flags. With c null only Top/Bottom Story change; otherwise C and K
  /// are also replaced.
  /// </summary>
  private static void SeismicPatterns(cSapModel sap, TemplateSemantics sem, Standard2800Output c, string top, string bottom, ResultTable t, ControlResult rep, ControlContext ctx)
  {
    int count = 0;
    List<string> roles = new List<string>();
    if (EditTable(sap, "Load Pattern Definitions - Auto Seismic - User Coefficient", (hdr, rows) =>
    {
      int iName = Idx(hdr, "Name");
      int iC = Idx(hdr, "C");
      int iK = Idx(hdr, "K");
      int iTop = Idx(hdr, "Top Story");
      int iBottom = Idx(hdr, "Bottom Story");
      int[] xDir = { Idx(hdr, "X Dir?"), Idx(hdr, "X Dir Plus Ecc?"), Idx(hdr, "X Dir Minus Ecc?") };
      int[] yDir = { Idx(hdr, "Y Dir?"), Idx(hdr, "Y Dir Plus Ecc?"), Idx(hdr, "Y Dir Minus Ecc?") };
      // Returning a non-null string makes EditTable drop the edit and report it; Top/Bottom
      // columns are optional.
      if (iName < 0 || iC < 0 || iK < 0) return "ستون\u200Cهای Name/C/K پیدا نشد";
      foreach (List<string> r in rows)
      {
        string name = r[iName];
        // Rows with an empty name are neither edited nor counted.
        if (name.Length == 0) continue;
        bool isX = xDir.Any(i => i >= 0 && Yes(r[i]));
        PatternInfo pat;
        bool drift = sem.Patterns.TryGetValue(name, out pat) && pat.Type == eLoadPatternType.QuakeDrift;
        int[] cols = isX ? xDir : yDir;
        string axis = isX ? "X" : "Y";
        string role = drift ? "E" + axis + " Drift"
          : cols[1] >= 0 && Yes(r[cols[1]]) ? "E" + axis + "P"
          : cols[2] >= 0 && Yes(r[cols[2]]) ? "E" + axis + "N"
          : "E" + axis;
        roles.Add(role + " = " + name);
        if (c != null)
        {
          // Drift patterns get the drift C/K of their axis and all others the strength C/K, so a
          // drift pattern never takes the Cmin-adjusted strength value.
          double cv = drift ? (isX ? c.CDriftX : c.CDriftY) : (isX ? c.CX : c.CY);
          double kv = drift ? (isX ? c.KDriftX : c.KDriftY) : (isX ? c.KX : c.KY);
          // C keeps up to 5 decimals and K up to 3; F formats with the invariant culture so the
          // CSV parses.
          r[iC] = F(cv, "0.#####");
          r[iK] = F(kv, "0.###");
        }
        // Top and bottom are reset to the current model stories so every pattern spans the stories
        // just built.
        if (iTop >= 0) r[iTop] = top;
        if (iBottom >= 0) r[iBottom] = bottom;
        count++;
      }
      return null;
    }, rep))
    {
      t.AddRow("الگوهای زلزلهٔ استاتیکی",
        c == null
          ? count + " الگو — C و K ِ قالبِ شما بی\u200Cتغییر؛ فقط طبقهٔ بالا " + top + " و پایین " + bottom + " به طبقه\u200Cهای تازه وصل شد"
          : count + " الگو — C و K با T ِ تجربی، طبقهٔ بالا " + top,
        "بند ۳-۹؛ نهایی\u200Cاش با کنترلِ دورهٔ تناوب");
    }
    // Roles are de-duplicated and sorted because eccentric X/Y rows may yield repeats.
    if (roles.Count > 0)
      t.AddRow("نامِ حالت\u200Cها برای کنترل\u200Cها", string.Join("، ", roles.Distinct().OrderBy(s => s)), "این\u200Cها را در کنترلِ «تنظیمات Load Cases» وارد کنید، وگرنه ρ و دریفت حالت\u200Cها را نمی\u200Cشناسند");
  }

  /// <summary>
  /// Builds a period grid, computes Sa with the edition's function, replaces the named user
  /// spectrum in the table, then points every spectral case in the template at it with scale
  /// g·Ie/Ru. If the table write fails the cases are left untouched.
  /// </summary>
  private static void Spectrum(cSapModel sap, TemplateSemantics sem, Standard2800Output c, BuildingParameters b, LateralSystemInfo sx, LateralSystemInfo sy, ResultTable t, ControlResult rep)
  {
    List<double> periods = new List<double> { 0, c.T0, c.Ts };
    // The 3.999999999 bound stops the 0.05 steps before 4, which the second loop adds; the
    // rounding and Distinct below merge T0 or Ts with a grid point they equal to 4 decimals.
    for (double p = 0.05; p < 3.999999999; p += 0.05) periods.Add(p);
    for (double p = 4; p <= 10.000000001; p += 0.25) periods.Add(p);
    // The sorted, de-duplicated grid: 0, T0, Ts, 0.05–3.95 in 0.05 steps and 4–10 in 0.25 steps,
    // about 105 points.
    double[] T = periods.Select(x => Math.Round(x, 4)).Distinct().OrderBy(x => x).ToArray();
    bool e4 = b.IsEdition4;
    double[] sa = T.Select(x => e4 ? Code2800Ed4.SpectralAcceleration(x, b.SiteClass, c.A) : Standard2800Calculator.SpectralAcceleration(x, c.SDS, c.SD1, c.T0, c.Ts)).ToArray();
    string fn = e4 ? "2800v4-Site" : "2800v5-Site";
    if (!EditTable(sap, "Functions - Response Spectrum - User Defined", (hdr, rows) =>
    {
      int iName = Idx(hdr, "Name");
      int iPeriod = Idx(hdr, "Period");
      int iValue = Idx(hdr, "Value");
      int iDamp = Idx(hdr, "Damping Ratio");
      if (iName < 0 || iPeriod < 0 || iValue < 0) return "ستون\u200Cهای Name/Period/Value پیدا نشد";
      // Deleting the old rows of this function first keeps a rerun from adding a second copy of
      // every point.
      rows.RemoveAll(r => r[iName] == fn);
      for (int v = 0; v < T.Length; v++)
      {
        List<string> row = Enumerable.Repeat("", hdr.Count).ToList();
        row[iName] = fn;
        row[iPeriod] = F(T[v], "0.####");
        row[iValue] = F(sa[v], "0.#####");
        // Damping is written on the first row only.
        if (v == 0 && iDamp >= 0) row[iDamp] = "0.05";
        rows.Add(row);
      }
      return null;
    }, rep)) return;

    int set = 0;
    foreach (CaseInfo ci in sem.Cases.Values.Where(x => x.IsSpectral))
    {
      int num = 0;
      string[] loadNames = null, funcs = null, csys = null;
      double[] sf = null, ang = null;
      // A case whose loads cannot be read, or that has none, is skipped and not counted in "set".
      if (sap.LoadCases.ResponseSpectrum.GetLoads(ci.Name, ref num, ref loadNames, ref funcs, ref sf, ref csys, ref ang) != 0 || num == 0) continue;
      for (int p = 0; p < num; p++)
      {
        funcs[p] = fn;
        // A load on U2 gets the Y system's Ru and every other direction the X system's. Example:
        // Ie 1.2 and Ru 7.5 give 9.80665·1.2/7.5 ≈ 1.569.
        double ru = loadNames[p] == "U2" ? sy.Ru : sx.Ru;
        sf[p] = G * b.ImportanceFactor / ru;
      }
      if (sap.LoadCases.ResponseSpectrum.SetLoads(ci.Name, num, ref loadNames, ref funcs, ref sf, ref csys, ref ang) == 0) set++;
    }
    t.AddRow("طیفِ طرح",
      fn + " (" + T.Length + " نقطه) روی " + set + " حالتِ طیفی؛ ضریب = g·Ie/Ru: X " + F(G * b.ImportanceFactor / sx.Ru, "0.000") + "، Y " + F(G * b.ImportanceFactor / sy.Ru, "0.000"),
      e4 ? "۲۸۰۰ ویرایش ۴: A·B، بند ۲-۳ و جدول ۲-۲؛ همپایه\u200Cسازی با کنترلِ دریفت" : "بند ۲-۵، ۳-۱۰-۱-۳؛ همپایه\u200Cسازی با کنترلِ دریفت");
  }

  private static void Vertical(cSapModel sap, TemplateSemantics sem, Standard2800Output c, BuildingParameters b, ResultTable t, ControlResult rep)
  {
    bool e4 = b.IsEdition4;
    string clause = e4 ? "۲۸۰۰ ویرایش ۴ بند ۳-۳-۹" : "بند ۳-۹-۵-۱";
    List<string> ev = sem.WithRole("quakeVertical").Select(p => p.Name).ToList();
    // True when a combo of the given Kind has a term whose third item is false, naming the case
    // case-insensitively, with a factor equal to f within 1e-6.
    Func<string, string, double, bool> inCombos = (caseName, kind, f) =>
      sem.Combos.Any(cb => cb.Kind == kind && cb.Terms.Any(x => !x.Item3 && string.Equals(x.Item1, caseName, StringComparison.OrdinalIgnoreCase) && Math.Abs(x.Item2 - f) < 1e-6));
    // A case qualifies if it is linear static, not seismic, and either uses a quakeVertical
    // pattern or appears with +1 in the 1.2D+E kind and with −1 in the 0.9D+E kind.
    List<CaseInfo> cases = sem.Cases.Values.Where(x => x.Type == eLoadCaseType.LinearStatic && !x.IsSeismic &&
      (x.Patterns.Any(p => ev.Contains(p.Item1)) || (inCombos(x.Name, "زلزلهٔ نهایی (1.2D+E)", 1) && inCombos(x.Name, "زلزلهٔ نهایی (0.9D+E)", -1)))).ToList();
    if (cases.Count == 0)
    {
      rep.AddMessage("⚠ حالتِ بارِ زلزلهٔ قائم (EV) در فایل شناخته نشد — " + clause + " اعمال نشد.");
      return;
    }
    string[] dead = sem.Patterns.Values.Where(p => p.Role == "dead" || p.Role == "superDead" || p.Role == "partition").Select(p => p.Name).ToArray();
    double k = e4 ? 0.6 * c.A * b.ImportanceFactor : 0.2 * c.SDS;
    foreach (CaseInfo ci in cases)
    {
      // Every dead-type pattern gets the same factor k; SetLoads replaces the case's whole load
      // list with these.
      string[] types = dead.Select(x => "Load").ToArray();
      string[] names = dead.ToArray();
      double[] sf = dead.Select(x => k).ToArray();
      int ret = sap.LoadCases.StaticLinear.SetLoads(ci.Name, names.Length, ref types, ref names, ref sf);
      if (ret != 0) rep.AddMessage("⚠ حالتِ " + ci.Name + " تنظیم نشد (کد " + ret + ").");
    }
    t.AddRow("زلزلهٔ قائم",
      string.Join("، ", cases.Select(x => x.Name)) + " = " + F(k, "0.0000") + " × (" + string.Join(" + ", dead) + ")، ± در ترکیب\u200Cها" + (e4 ? " (0.6·A·I، پهنهٔ خیلی زیاد)" : ""),
      e4 ? "۲۸۰۰ ویرایش ۴ بند ۳-۳-۹-۱-الف و ۳-۳-۹-۲" : "بند ۳-۹-۵-۱");
  }

  /// <summary>
  /// Sets mass-source multipliers by pattern role: dead-type and mass 1, live types 0.2, snow 0.2
  /// only in snow zone 4 and above, roof live 0. Other roles and unknown patterns keep their
  /// multiplier. The summary lists every row changed.
  /// </summary>
  private static void MassSource(cSapModel sap, TemplateSemantics sem, PrepInputs inp, ResultTable t, ControlResult rep)
  {
    double snow = inp.SnowZone >= 4 ? 0.2 : 0;
    List<string> summary = new List<string>();
    EditTable(sap, "Mass Source Definition", (hdr, rows) =>
    {
      int iName = Idx(hdr, "Name");
      int iDefault = Idx(hdr, "Is Default");
      int iPattern = Idx(hdr, "Load Pattern");
      int iMult = Idx(hdr, "Multiplier");
      if (iPattern < 0 || iMult < 0) return "ستون\u200Cهای Load Pattern/Multiplier پیدا نشد";
      string current = "";
      Dictionary<string, bool> isDefault = new Dictionary<string, bool>();
      // First pass: a row with a blank Name belongs to the last named source above it, so each
      // named source's Is Default flag is recorded once.
      foreach (List<string> h in rows)
      {
        if (iName >= 0 && h[iName].Length > 0)
        {
          current = h[iName];
          if (iDefault >= 0 && h[iDefault].Trim().Length > 0) isDefault[current] = Yes(h[iDefault]);
        }
      }
      current = "";
      foreach (List<string> row in rows)
      {
        if (iName >= 0 && row[iName].Length > 0) current = row[iName];
        bool def;
        // When any default flag was read, rows of non-default sources are skipped; with no flags
        // at all every row is edited.
        if (isDefault.Count > 0 && isDefault.TryGetValue(current, out def) && !def) continue;
        PatternInfo pat;
        if (!sem.Patterns.TryGetValue(row[iPattern], out pat)) continue;
        double? mult = null;
        switch (pat.Role)
        {
          case "dead":
          case "superDead":
          case "partition":
          case "mass":
            mult = 1;
            break;
          case "liveFull":
          case "liveHalf":
          case "liveNonReducible":
            mult = 0.2;
            break;
          case "snow":
            mult = snow;
            break;
          case "roofLive":
            mult = 0;
            break;
        }
        if (mult.HasValue)
        {
          row[iMult] = F(mult.Value, "0.##");
          summary.Add(pat.Name + " " + F(mult.Value, "0.##"));
        }
      }
      return null;
    }, rep);
    t.AddRow("منبعِ جرم", string.Join("، ", summary) + (snow == 0 ? " — برف صفر (منطقهٔ برفِ " + inp.SnowZone + ")" : ""), "جدول ۳-۴، بند ۳-۷-۴");
  }

  /// <summary>
  /// Applies cracked-section stiffness. Frame I22 and I33 (modifier indices 4 and 5) become 0.35
  /// for beams and 0.7 for columns; braces and other orientations are left alone. Wall membrane and
  /// bending modifiers become 0.35 or 0.7 according to WallsCracked.
  /// </summary>
  private static void Cracked(cSapModel sap, PrepInputs inp, ResultTable t)
  {
    int count = 0;
    string[] frames = null;
    string[] areas = null;
    int columns = 0, beams = 0, walls = 0;
    sap.FrameObj.GetNameList(ref count, ref frames);
    for (int i = 0; i < count; i++)
    {
      string prop = "", auto = "";
      sap.FrameObj.GetSection(frames[i], ref prop, ref auto);
      if (prop == "None") continue;
      eFrameDesignOrientation orient = eFrameDesignOrientation.Other;
      sap.FrameObj.GetDesignOrientation(frames[i], ref orient);
      // A factor of 0 marks an orientation that is not a beam or column, and the next line skips
      // it.
      double factor = orient == eFrameDesignOrientation.Beam ? 0.35 : orient == eFrameDesignOrientation.Column ? 0.7 : 0;
      if (factor == 0) continue;
      double[] mods = null;
      sap.FrameObj.GetModifiers(frames[i], ref mods);
      // A missing or short modifier array is replaced by all ones, so only I22 and I33 differ from
      // unity for that frame.
      if (mods == null || mods.Length < 8) mods = new double[] { 1, 1, 1, 1, 1, 1, 1, 1 };
      mods[4] = factor;
      mods[5] = factor;
      if (sap.FrameObj.SetModifiers(frames[i], ref mods, eItemType.Objects) == 0)
      {
        // 0.7 is above 0.5 and 0.35 below it, which is how columns and beams are counted apart.
        if (factor > 0.5) columns++; else beams++;
      }
    }
    double wallFactor = inp.WallsCracked ? 0.35 : 0.7;
    count = 0;
    sap.AreaObj.GetNameList(ref count, ref areas);
    for (int i = 0; i < count; i++)
    {
      eAreaDesignOrientation orient = eAreaDesignOrientation.Other;
      sap.AreaObj.GetDesignOrientation(areas[i], ref orient);
      if (orient != eAreaDesignOrientation.Wall) continue;
      double[] mods = null;
      sap.AreaObj.GetModifiers(areas[i], ref mods);
      if (mods == null || mods.Length < 10) mods = new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
      // The first six area modifiers are f11, f22, f12, m11, m22, m12; shear, mass and weight keep
      // their values.
      for (int q = 0; q < 6; q++) mods[q] = wallFactor;
      if (sap.AreaObj.SetModifiers(areas[i], ref mods, eItemType.Objects) == 0) walls++;
    }
    t.AddRow("ترک\u200Cخوردگی", "ستون I×۰٫۷ (" + columns + ")، تیر I×۰٫۳۵ (" + beams + ")، دیوار ×" + F(wallFactor, "0.##") + " (" + walls + ")", "مبحث ۹، بند ۳-۱۲-۶ ۲۸۰۰");
  }

  /// <summary>
  /// Gives every beam and column automatic end offsets with rigid-zone factor 0.5 through the API,
  /// then edits the end-offset table for the same frames (matched by UniqueName) to make sure the
  /// factor is 0.5 and the option Auto.
  /// </summary>
  private static void RigidOffsets(cSapModel sap, ResultTable t, ControlResult rep)
  {
    int count = 0;
    string[] frames = null;
    HashSet<string> done = new HashSet<string>();
    sap.FrameObj.GetNameList(ref count, ref frames);
    for (int i = 0; i < count; i++)
    {
      string prop = "", auto = "";
      sap.FrameObj.GetSection(frames[i], ref prop, ref auto);
      if (prop == "None") continue;
      eFrameDesignOrientation orient = eFrameDesignOrientation.Other;
      sap.FrameObj.GetDesignOrientation(frames[i], ref orient);
      if (orient != eFrameDesignOrientation.Column && orient != eFrameDesignOrientation.Beam) continue;
      // Arguments are auto-offset true, both lengths 0 (unused with auto) and rigid factor 0.5;
      // only frames that accept the call go into "done".
      if (sap.FrameObj.SetEndLengthOffset(frames[i], true, 0, 0, 0.5, eItemType.Objects) == 0) done.Add(frames[i]);
    }
    int set = 0;
    bool ok = EditTable(sap, "Frame Assignments - End Length Offsets", (hdr, rows) =>
    {
      int iName = Idx(hdr, "UniqueName");
      int iOption = Idx(hdr, "Offset Option");
      int iFactor = Idx(hdr, "Rigid Factor");
      if (iName < 0 || iFactor < 0) return "سرستون\u200Cهای UniqueName/Rigid Factor پیدا نشد";
      foreach (List<string> row in rows)
      {
        // Only rows of frames that accepted the API call are touched; the count reports table
        // rows, not frames.
        if (!done.Contains(row[iName])) continue;
        row[iFactor] = "0.5";
        if (iOption >= 0) row[iOption] = "Auto";
        set++;
      }
      return null;
    }, rep);
    t.AddRow("ناحیهٔ صلبِ انتهایی",
      ok ? "offset ِ خودکار از اتصال، ضریبِ ناحیهٔ صلب ۰٫۵ روی " + set + " تیر و ستون" : "offset ِ خودکار بی\u200Cضریب — جدول نوشته نشد",
      "قراردادِ پروژهٔ مرجع (RIGIDZONE 0.5)؛ راهنمای CSI: ۰٫۵ برای قابِ بتنی، هرگز ۱");
  }

  /// <summary>
  /// Warning-only scan, run for edition 4 or when Ss &gt; 1.15 or S1 &gt; 0.5. It lists beams
  /// longer than 15 m, cantilevers, and beams carrying a column that starts above the base; for
  /// edition 5 it also lists flat slabs spanning over 10 m. Nothing in the model is changed.
  /// </summary>
  private static void LongMembersVertical(cSapModel sap, BuildingParameters b, ControlResult rep)
  {
    bool e4 = b.IsEdition4;
    if (!e4 && !(b.Ss > 1.15) && !(b.S1 > 0.5)) return;
    int nf = 0;
    string[] frames = null;
    List<string> longBeams = new List<string>();
    List<string> cantilevers = new List<string>();
    List<string> supportBeams = new List<string>();
    sap.FrameObj.GetNameList(ref nf, ref frames);
    // Point key rounded to 0.01 m; the same key is used for end degree, column tops and wall
    // points, so ends match when their rounded coordinates match.
    Func<double, double, double, string> key = (x, y, zz) => Math.Round(x, 2) + "|" + Math.Round(y, 2) + "|" + Math.Round(zz, 2);
    List<Tuple<string, double[], double[]>> beams = new List<Tuple<string, double[], double[]>>();
    Dictionary<string, int> degree = new Dictionary<string, int>();
    HashSet<string> colTop = new HashSet<string>();
    List<double[]> colBottoms = new List<double[]>();
    List<double[]> colTops = new List<double[]>();
    double zMin = double.MaxValue;
    for (int i = 0; i < nf; i++)
    {
      string prop = "", auto = "";
      sap.FrameObj.GetSection(frames[i], ref prop, ref auto);
      string p1 = "", p2 = "";
      sap.FrameObj.GetPoints(frames[i], ref p1, ref p2);
      double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
      sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global");
      sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global");
      // zMin is taken before the None check, so the ends of every frame count toward the lowest
      // level.
      zMin = Math.Min(zMin, Math.Min(z1, z2));
      if (prop == "None") continue;
      eFrameDesignOrientation orient = eFrameDesignOrientation.Other;
      sap.FrameObj.GetDesignOrientation(frames[i], ref orient);
      double[] end1 = { x1, y1, z1 };
      double[] end2 = { x2, y2, z2 };
      // degree counts the non-None frames meeting at each rounded point; FreeEnd reads it.
      foreach (string k in new string[] { key(x1, y1, z1), key(x2, y2, z2) })
      {
        int deg;
        degree.TryGetValue(k, out deg);
        degree[k] = deg + 1;
      }
      if (orient == eFrameDesignOrientation.Column)
      {
        // The lower end is the column bottom and the higher end the top. With equal z the second
        // end is taken as the lower one.
        double[] lower = z1 < z2 ? end1 : end2;
        double[] upper = z1 < z2 ? end2 : end1;
        colTop.Add(key(upper[0], upper[1], upper[2]));
        colBottoms.Add(lower);
        colTops.Add(upper);
      }
      else if (orient == eFrameDesignOrientation.Beam)
      {
        beams.Add(Tuple.Create(frames[i], end1, end2));
      }
    }
    HashSet<string> wallPts = new HashSet<string>();
    List<double[]> wallCoords = new List<double[]>();
    int na = 0;
    string[] areas = null;
    sap.AreaObj.GetNameList(ref na, ref areas);
    for (int i = 0; i < na; i++)
    {
      eAreaDesignOrientation orient = eAreaDesignOrientation.Other;
      sap.AreaObj.GetDesignOrientation(areas[i], ref orient);
      if (orient != eAreaDesignOrientation.Wall) continue;
      int np = 0;
      string[] pts = null;
      sap.AreaObj.GetPoints(areas[i], ref np, ref pts);
      for (int q = 0; q < np; q++)
      {
        double x = 0, y = 0, zz = 0;
        sap.PointObj.GetCoordCartesian(pts[q], ref x, ref y, ref zz, "Global");
        wallPts.Add(key(x, y, zz));
        wallCoords.Add(new double[] { x, y, zz });
      }
    }
    // Floating columns start more than 0.05 m above the lowest frame end and do not sit on another
    // column's top.
    List<double[]> floating = colBottoms.Where(p => p[2] > zMin + 0.05 && !colTop.Contains(key(p[0], p[1], p[2]))).ToList();
    foreach (Tuple<string, double[], double[]> bm in beams)
    {
      double[] s = bm.Item2;
      double[] e = bm.Item3;
      // Plan length only; any slope of the beam is ignored.
      double len = Math.Sqrt((e[0] - s[0]) * (e[0] - s[0]) + (e[1] - s[1]) * (e[1] - s[1]));
      if (len < 1e-6) continue;
      string label = "", story = "";
      sap.FrameObj.GetLabelFromName(bm.Item1, ref label, ref story);
      string name = label + "@" + story;
      if (len > 15) longBeams.Add(name);
      bool freeS = FreeEnd(key(s[0], s[1], s[2]), degree, colTop, wallPts);
      bool freeE = FreeEnd(key(e[0], e[1], e[2]), degree, colTop, wallPts);
      // The XOR keeps beams with exactly one free end. Edition 5 also requires more than 2 m of
      // plan length; edition 4 takes any length.
      if (freeS ^ freeE && len > (e4 ? 0 : 2)) cantilevers.Add(name + " (" + F(len, "0.0") + " m)");
      double ux = (e[0] - s[0]) / len;
      double uy = (e[1] - s[1]) / len;
      foreach (double[] col in floating)
      {
        if (Math.Abs(col[2] - s[2]) > 0.05) continue;
        // along is the column's projection on the beam axis and the next test is its perpendicular
        // offset. Within 0.05 m of the line and between the ends (±0.05 m), the beam carries that
        // column.
        double along = (col[0] - s[0]) * ux + (col[1] - s[1]) * uy;
        if (Math.Abs(-(col[0] - s[0]) * uy + (col[1] - s[1]) * ux) < 0.05 && along > -0.05 && along < len + 0.05)
        {
          supportBeams.Add(name);
          break;
        }
      }
    }
    // Only edition 5 looks for long flat slabs.
    List<string> flat = e4 ? new List<string>() : FlatSlabsOver10(sap, beams, colTops, wallCoords);
    List<string> parts = new List<string>();
    if (longBeams.Count > 0) parts.Add("تیرِ بیش از ۱۵ m: " + string.Join("، ", longBeams.Take(20)));
    if (cantilevers.Count > 0) parts.Add((e4 ? "طره و پیش\u200Cآمدگی: " : "طرهٔ بیش از ۲ m: ") + string.Join("، ", cantilevers.Take(20)));
    if (e4)
    {
      if (supportBeams.Count > 0) parts.Add("تیرِ تکیه\u200Cگاهِ ستون (بارِ متمرکز): " + string.Join("، ", supportBeams.Distinct().Take(20)));
      double fvu = 0.6 * b.DesignAcceleration * b.ImportanceFactor;
      rep.AddMessage("⚠ ۲۸۰۰ ویرایش ۴ بند ۳-۳-۹-۱ ب تا ت: تیرِ با دهانهٔ بیش از ۱۵ m، تیرِ زیرِ بارِ متمرکزِ قابلِ توجه (با ستون\u200Cها و دیوارهای تکیه\u200Cگاهی) و بالکن و پیش\u200Cآمدگی باید با Fvu = 0.6·A·I·Wp = " + F(fvu, "0.###") + "·(مرده + کلِ زنده)، رو به بالا و پایین طراحی شوند؛ در طره رو به بالا بی اثرِ کاهندهٔ بارِ ثقلی (ترکیبِ U8-EVup)" + (parts.Count > 0 ? " — " + string.Join("؛ ", parts) : " — در مدل عضوی از این دسته پیدا نشد") + ".");
      return;
    }
    if (supportBeams.Count > 0) parts.Add("تیرِ تکیه\u200Cگاهِ ستون: " + string.Join("، ", supportBeams.Distinct().Take(20)));
    if (flat.Count > 0) parts.Add("دالِ تختِ بیش از ۱۰ m: " + string.Join("، ", flat.Take(20)));
    rep.AddMessage("⚠ بند ۳-۹-۵-۲ (Ss > 1.15 یا S1 > 0.5): تیرِ با دهانهٔ بیش از ۱۵ m، تیرِ تکیه\u200Cگاهِ ستون، طرهٔ بیش از ۲ m و دالِ بتنیِ تختِ بیش از ۱۰ m باید یک بار هم با Fvuc = 0.65·SDS·W_D (با ضریب\u200Cهای ترکیبِ زلزله) طراحی شوند" + (parts.Count > 0 ? " — " + string.Join("؛ ", parts) : " — در مدل عضوی از این دسته پیدا نشد") + ".");
  }

  /// <summary>
  /// For each floor slab (Slab or Drop, no opening, at least 3 vertices), finds the longest clear
  /// span between supports that no beam bridges. Only column tops on the slab with no beam end
  /// nearby are spans' starting points. A slab with span over 10 m is returned as label@story with
  /// the span.
  /// </summary>
  private static List<string> FlatSlabsOver10(cSapModel sap, List<Tuple<string, double[], double[]>> beams, List<double[]> colTops, List<double[]> wallPts)
  {
    List<string> found = new List<string>();
    int na = 0;
    string[] areas = null;
    sap.AreaObj.GetNameList(ref na, ref areas);
    for (int g = 0; g < na; g++)
    {
      eAreaDesignOrientation orient = eAreaDesignOrientation.Other;
      sap.AreaObj.GetDesignOrientation(areas[g], ref orient);
      if (orient != eAreaDesignOrientation.Floor) continue;
      bool opening = false;
      sap.AreaObj.GetOpening(areas[g], ref opening);
      if (opening) continue;
      string prop = "";
      sap.AreaObj.GetProperty(areas[g], ref prop);
      eSlabType slabType = eSlabType.Slab;
      eShellType shellType = eShellType.ShellThin;
      string mat = "";
      double thickness = 0;
      int color = 0;
      string notes = "", guid = "";
      if (string.IsNullOrEmpty(prop) || sap.PropArea.GetSlab(prop, ref slabType, ref shellType, ref mat, ref thickness, ref color, ref notes, ref guid) != 0) continue;
      if (slabType != eSlabType.Slab && slabType != eSlabType.Drop) continue;
      int np = 0;
      string[] pts = null;
      sap.AreaObj.GetPoints(areas[g], ref np, ref pts);
      if (np < 3) continue;
      double[] xs = new double[np];
      double[] ys = new double[np];
      // The slab level is the z of the last vertex read.
      double z = 0;
      for (int i = 0; i < np; i++)
      {
        double x = 0, y = 0;
        sap.PointObj.GetCoordCartesian(pts[i], ref x, ref y, ref z, "Global");
        xs[i] = x;
        ys[i] = y;
      }
      // Beams whose two ends both lie within 0.05 m of the slab level.
      List<Tuple<string, double[], double[]>> lvl = beams.Where(bm => Math.Abs(bm.Item2[2] - z) < 0.05 && Math.Abs(bm.Item3[2] - z) < 0.05).ToList();
      // A point counts as on the slab if it, or any of eight probes 0.25 m away, is inside the
      // outline, so supports on the slab edge are kept.
      Func<double, double, bool> onSlab = (px, py) =>
        PointIn(xs, ys, px, py, 0)
        || new double[] { 0.25, -0.25 }.Any(dx => PointIn(xs, ys, px + dx, py, 0))
        || new double[] { 0.25, -0.25 }.Any(dy => PointIn(xs, ys, px, py + dy, 0))
        || new double[] { 0.25, -0.25 }.Any(dd => PointIn(xs, ys, px + dd, py + dd, 0) || PointIn(xs, ys, px + dd, py - dd, 0));
      List<double[]> cols = colTops.Where(c => Math.Abs(c[2] - z) < 0.05 && onSlab(c[0], c[1])).ToList();
      List<double[]> supports = cols.Concat(wallPts.Where(c => Math.Abs(c[2] - z) < 0.05 && onSlab(c[0], c[1]))).ToList();
      // A column top with any level beam end within 0.05 m in all three axes is taken as
      // beam-supported and not used as a starting point.
      Func<double[], bool> noBeam = c => !lvl.Any(bm => Near(bm.Item2, c) || Near(bm.Item3, c));
      // Sums how much of the column-to-support segment is covered by collinear beams (both ends
      // within 0.1 m of the line), clipped to [0, d]. Half coverage counts as a beam. Example: d =
      // 12 and one beam from t = 2 to t = 9 covers 7 ≥ 6.
      Func<double[], double[], bool> beamBetween = (p, q) =>
      {
        double dx = q[0] - p[0];
        double dy = q[1] - p[1];
        double d = Math.Sqrt(dx * dx + dy * dy);
        double ux = dx / d;
        double uy = dy / d;
        double covered = 0;
        foreach (Tuple<string, double[], double[]> bm in lvl)
        {
          Func<double[], double> offLine = r => Math.Abs(-(r[0] - p[0]) * uy + (r[1] - p[1]) * ux);
          if (offLine(bm.Item2) > 0.1 || offLine(bm.Item3) > 0.1) continue;
          double t1 = (bm.Item2[0] - p[0]) * ux + (bm.Item2[1] - p[1]) * uy;
          double t2 = (bm.Item3[0] - p[0]) * ux + (bm.Item3[1] - p[1]) * uy;
          covered += Math.Max(0, Math.Min(d, Math.Max(t1, t2)) - Math.Max(0, Math.Min(t1, t2)));
        }
        return covered >= 0.5 * d;
      };
      int e0 = 0;
      double longest = 0;
      // The longest edge sets the search axes, so spans are measured along and across the slab's
      // main direction.
      for (int i = 0; i < np; i++)
      {
        int i1 = (i + 1) % np;
        double len = Math.Sqrt(Math.Pow(xs[i1] - xs[i], 2) + Math.Pow(ys[i1] - ys[i], 2));
        if (len > longest) { longest = len; e0 = i; }
      }
      if (longest < 1e-6) continue;
      int e1 = (e0 + 1) % np;
      double ex = (xs[e1] - xs[e0]) / longest;
      double ey = (ys[e1] - ys[e0]) / longest;
      // Four unit directions: along the edge, its left normal, the reverse, and its right normal.
      double[][] dirs = { new double[] { ex, ey }, new double[] { -ey, ex }, new double[] { -ex, -ey }, new double[] { ey, -ex } };
      double span = 0;
      foreach (double[] col in cols.Where(noBeam))
      {
        foreach (double[] dir in dirs)
        {
          double[] best = null;
          double bestD = double.MaxValue;
          foreach (double[] s in supports)
          {
            double along = (s[0] - col[0]) * dir[0] + (s[1] - col[1]) * dir[1];
            double side = Math.Abs(-(s[0] - col[0]) * dir[1] + (s[1] - col[1]) * dir[0]);
            // The nearest support ahead counts if it lies in a widening band: at 8 m ahead up to
            // 2.3 m sideways. Supports closer than 0.3 m are ignored.
            if (along > 0.3 && side <= 0.25 * along + 0.3 && along < bestD) { bestD = along; best = s; }
          }
          // Keeps the largest span whose midpoint is on the slab and that is not bridged by a
          // beam; the negated test also accepts a first value when span is 0.
          if (best != null && !(bestD <= span) && onSlab((col[0] + best[0]) / 2, (col[1] + best[1]) / 2) && !beamBetween(col, best)) span = bestD;
        }
      }
      // span stays 0 when nothing qualifies, so only spans over 10 m are reported.
      if (!(span <= 10))
      {
        string label = "", story = "";
        sap.AreaObj.GetLabelFromName(areas[g], ref label, ref story);
        found.Add(label + "@" + story + " (" + F(span, "0.0") + " m بینِ تکیه\u200Cگاه\u200Cها)");
      }
    }
    return found;
  }

  /// <summary>
  /// Point match within 0.05 m on every axis.
  /// </summary>
  private static bool Near(double[] a, double[] b)
  {
    return Math.Abs(a[0] - b[0]) < 0.05 && Math.Abs(a[1] - b[1]) < 0.05 && Math.Abs(a[2] - b[2]) < 0.05;
  }

  /// <summary>
  /// Even-odd ray-casting test, then a rejection of points closer than margin to any edge. With
  /// margin 0, as called here, the distance test rejects nothing, because a squared distance is
  /// never below 0.
  /// </summary>
  private static bool PointIn(double[] xs, double[] ys, double px, double py, double margin)
  {
    bool inside = false;
    for (int i = 0, j = xs.Length - 1; i < xs.Length; j = i++)
    {
      // Counts crossings of a horizontal ray to the right of the point with each edge whose
      // endpoints straddle py.
      if (ys[i] > py != ys[j] > py && px < (xs[j] - xs[i]) * (py - ys[i]) / (ys[j] - ys[i]) + xs[i]) inside = !inside;
    }
    if (!inside) return false;
    for (int i = 0, j = xs.Length - 1; i < xs.Length; j = i++)
    {
      double dx = xs[i] - xs[j];
      double dy = ys[i] - ys[j];
      double len2 = dx * dx + dy * dy;
      // u is the clamped projection onto edge j→i; a zero-length edge uses u = 0 (its start
      // vertex).
      double u = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((px - xs[j]) * dx + (py - ys[j]) * dy) / len2));
      double ox = px - (xs[j] + u * dx);
      double oy = py - (ys[j] + u * dy);
      if (ox * ox + oy * oy < margin * margin) return false;
    }
    return true;
  }

  /// <summary>
  /// Clears every row of the given design-combination table and writes one Strength row per name,
  /// in list order. An empty list leaves the table empty.
  /// </summary>
  internal static void ReplaceDesignCombos(cSapModel sap, string key, List<string> strength, ControlResult rep)
  {
    EditTable(sap, key, (hdr, rows) =>
    {
      int iType = Idx(hdr, "Combo Type");
      int iName = Idx(hdr, "Combo Name");
      if (iType < 0 || iName < 0) return "سرستون\u200Cها پیدا نشد";
      rows.Clear();
      foreach (string combo in strength)
      {
        List<string> row = Enumerable.Repeat("", hdr.Count).ToList();
        row[iType] = "Strength";
        row[iName] = combo;
        rows.Add(row);
      }
      return null;
    }, rep);
  }

  /// <summary>
  /// Same free-end test as LongMembersVertical without a length limit: true when any beam has
  /// exactly one end that touches no other frame, column top or wall point.
  /// </summary>
  private static bool HasCantilever(cSapModel sap)
  {
    int nf = 0;
    string[] frames = null;
    sap.FrameObj.GetNameList(ref nf, ref frames);
    Func<double, double, double, string> key = (x, y, zz) => Math.Round(x, 2) + "|" + Math.Round(y, 2) + "|" + Math.Round(zz, 2);
    Dictionary<string, int> degree = new Dictionary<string, int>();
    HashSet<string> colTop = new HashSet<string>();
    List<string[]> beams = new List<string[]>();
    for (int i = 0; i < nf; i++)
    {
      string prop = "", auto = "";
      sap.FrameObj.GetSection(frames[i], ref prop, ref auto);
      if (prop == "None") continue;
      string p1 = "", p2 = "";
      sap.FrameObj.GetPoints(frames[i], ref p1, ref p2);
      double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
      sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global");
      sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global");
      string k1 = key(x1, y1, z1);
      string k2 = key(x2, y2, z2);
      foreach (string k in new string[] { k1, k2 })
      {
        int deg;
        degree.TryGetValue(k, out deg);
        degree[k] = deg + 1;
      }
      eFrameDesignOrientation orient = eFrameDesignOrientation.Other;
      sap.FrameObj.GetDesignOrientation(frames[i], ref orient);
      // The higher end is the column top; with equal z the second end is taken.
      if (orient == eFrameDesignOrientation.Column) colTop.Add(z1 > z2 ? k1 : k2);
      else if (orient == eFrameDesignOrientation.Beam) beams.Add(new string[] { k1, k2 });
    }
    HashSet<string> wallPts = new HashSet<string>();
    int na = 0;
    string[] areas = null;
    sap.AreaObj.GetNameList(ref na, ref areas);
    for (int i = 0; i < na; i++)
    {
      eAreaDesignOrientation orient = eAreaDesignOrientation.Other;
      sap.AreaObj.GetDesignOrientation(areas[i], ref orient);
      if (orient != eAreaDesignOrientation.Wall) continue;
      int np = 0;
      string[] pts = null;
      sap.AreaObj.GetPoints(areas[i], ref np, ref pts);
      for (int q = 0; q < np; q++)
      {
        double x = 0, y = 0, zz = 0;
        sap.PointObj.GetCoordCartesian(pts[q], ref x, ref y, ref zz, "Global");
        wallPts.Add(key(x, y, zz));
      }
    }
    return beams.Any(ends => ends.Count(k => FreeEnd(k, degree, colTop, wallPts)) == 1);
  }

  /// <summary>
  /// Plan area of the story's floor objects by the shoelace formula. Floor objects marked as
  /// openings subtract. Example: a 20×20 slab with a 4×4 opening gives 400 − 16 = 384 m².
  /// </summary>
  private static double FloorArea(cSapModel sap, string story)
  {
    int na = 0;
    string[] areas = null;
    double total = 0;
    sap.AreaObj.GetNameList(ref na, ref areas);
    for (int i = 0; i < na; i++)
    {
      string label = "", st = "";
      sap.AreaObj.GetLabelFromName(areas[i], ref label, ref st);
      if (st != story) continue;
      eAreaDesignOrientation orient = eAreaDesignOrientation.Other;
      sap.AreaObj.GetDesignOrientation(areas[i], ref orient);
      if (orient != eAreaDesignOrientation.Floor) continue;
      bool opening = false;
      sap.AreaObj.GetOpening(areas[i], ref opening);
      int np = 0;
      string[] pts = null;
      sap.AreaObj.GetPoints(areas[i], ref np, ref pts);
      double sum = 0, x = 0, y = 0, zz = 0;
      double[] xs = new double[np];
      double[] ys = new double[np];
      for (int k = 0; k < np; k++)
      {
        sap.PointObj.GetCoordCartesian(pts[k], ref x, ref y, ref zz, "Global");
        xs[k] = x;
        ys[k] = y;
      }
      for (int k = 0; k < np; k++)
      {
        int k1 = (k + 1) % np;
        // Shoelace sum of cross products; Abs below makes vertex order (clockwise or not)
        // irrelevant.
        sum += xs[k] * ys[k1] - xs[k1] * ys[k];
      }
      total += (opening ? -1 : 1) * Math.Abs(sum) / 2;
    }
    return total;
  }

  /// <summary>
  /// An end is free when at most one frame uses the point and it is neither a column top nor a wall
  /// vertex.
  /// </summary>
  private static bool FreeEnd(string k, Dictionary<string, int> degree, HashSet<string> colTop, HashSet<string> wallPts)
  {
    int deg;
    degree.TryGetValue(k, out deg);
    return deg <= 1 && !colTop.Contains(k) && !wallPts.Contains(k);
  }

  /// <summary>
  /// Gives wall panels without a pier a label. Panels with the same plan outline (distinct x,y
  /// pairs rounded to 0.01 m, sorted) share one label, so panels stacked over several stories form
  /// one pier. Panels that already have a pier are only counted.
  /// </summary>
  private static void Piers(cSapModel sap, ResultTable t)
  {
    int na = 0;
    string[] areas = null;
    sap.AreaObj.GetNameList(ref na, ref areas);
    Dictionary<string, string> byOutline = new Dictionary<string, string>();
    int assigned = 0;
    int existing = 0;
    int np = 0;
    string[] pierNames = null;
    sap.PierLabel.GetNameList(ref np, ref pierNames);
    // New labels continue after the highest existing P<number>; example: P1 and P3 exist, so the
    // first new label is P4. Other names count as 0.
    int next = 1 + (pierNames ?? new string[0]).Select(s =>
    {
      int w;
      return s != null && s.StartsWith("P") && int.TryParse(s.Substring(1), out w) ? w : 0;
    }).DefaultIfEmpty(0).Max();
    for (int i = 0; i < na; i++)
    {
      eAreaDesignOrientation orient = eAreaDesignOrientation.Other;
      sap.AreaObj.GetDesignOrientation(areas[i], ref orient);
      if (orient != eAreaDesignOrientation.Wall) continue;
      string pier = "";
      sap.AreaObj.GetPier(areas[i], ref pier);
      if (!string.IsNullOrEmpty(pier) && pier != "None")
      {
        existing++;
        continue;
      }
      int npts = 0;
      string[] pts = null;
      sap.AreaObj.GetPoints(areas[i], ref npts, ref pts);
      List<string> coords = new List<string>();
      for (int q = 0; q < npts; q++)
      {
        double x = 0, y = 0, zz = 0;
        sap.PointObj.GetCoordCartesian(pts[q], ref x, ref y, ref zz, "Global");
        coords.Add(F(x, "0.00") + "," + F(y, "0.00"));
      }
      // The outline ignores z and repeated points, so the bottom and top edges of a panel collapse
      // to the same plan points.
      string outline = string.Join(";", coords.Distinct().OrderBy(s => s));
      string label;
      if (!byOutline.TryGetValue(outline, out label))
      {
        label = "P" + next++;
        byOutline[outline] = label;
        sap.PierLabel.SetPier(label);
      }
      if (sap.AreaObj.SetPier(areas[i], label, eItemType.Objects) == 0) assigned++;
    }
    t.AddRow("Pier ِ دیوارها",
      (existing > 0 ? existing + " تکه\u200Cدیوار با Pier ِ هنگامِ ساخت" + (assigned > 0 ? "، " : "") : "")
      + (assigned > 0 || existing == 0 ? byOutline.Count + " Pier ِ تازه، " + assigned + " تکه\u200Cدیوار" : ""),
      "لازمِ طراحی و کنترل\u200Cهای دیوار");
  }

  /// <summary>
  /// Raises the maximum mode count of every modal eigen case to at least 3 per story; "stories" is
  /// the full story count from GetStories_2. Example: 8 stories and 12 modes becomes 24, with the
  /// minimum kept at or below it.
  /// </summary>
  private static void Modes(cSapModel sap, int stories, ResultTable t)
  {
    int count = 0;
    string[] names = null;
    sap.LoadCases.GetNameList(ref count, ref names, eLoadCaseType.Modal);
    List<string> done = new List<string>();
    for (int i = 0; i < count; i++)
    {
      int max = 0, min = 0;
      if (sap.LoadCases.ModalEigen.GetNumberModes(names[i], ref max, ref min) != 0) continue;
      int need = Math.Max(max, 3 * stories);
      // Counts already large enough are not rewritten but are still listed.
      if (need != max) sap.LoadCases.ModalEigen.SetNumberModes(names[i], need, Math.Min(min, need));
      done.Add(names[i] + " " + need);
    }
    t.AddRow("تعدادِ مودها", string.Join("، ", done), "بند ۳-۱۰-۱-۲؛ کفایتِ ۹۰٪ با کنترلِ دورهٔ تناوب");
  }

  /// <summary>
  /// Writes the first row of the ACI 318-14 frame and wall preference tables: category, Omega0, ρ
  /// and SDS for frames; ρ, SDS, Ie and Cd for walls. SDS is skipped when NaN. Returns whether the
  /// frame table was written.
  /// </summary>
  private static bool DesignPrefs(cSapModel sap, int sdc, double omega, double rho, double sds, double ie, double cd, ResultTable t, ControlResult rep)
  {
    // Same 1→B, 2→C, 3→D mapping as the table row in Run.
    string aci = sdc == 2 ? "C" : sdc == 1 ? "B" : "D";
    bool frameOk = EditTable(sap, "Concrete Frame Design Preferences - ACI 318-14", (hdr, rows) =>
    {
      if (rows.Count == 0) return "جدول خالی است";
      Put(hdr, rows[0], "Seismic Design Category", aci);
      Put(hdr, rows[0], "Design System Omega0", F(omega, "0.##"));
      Put(hdr, rows[0], "Design System Rho", F(rho, "0.##"));
      if (!double.IsNaN(sds)) Put(hdr, rows[0], "Design System Sds", F(sds, "0.###"));
      return null;
    }, rep);
    bool wallOk = EditTable(sap, "Shear Wall Design Preferences - ACI 318-14", (hdr, rows) =>
    {
      if (rows.Count == 0) return "جدول خالی است";
      Put(hdr, rows[0], "Design System Rho", F(rho, "0.##"));
      if (!double.IsNaN(sds)) Put(hdr, rows[0], "Design System Sds", F(sds, "0.###"));
      Put(hdr, rows[0], "Importance Factor", F(ie, "0.##"));
      Put(hdr, rows[0], "System Cd", F(cd, "0.##"));
      return null;
    }, rep);
    t.AddRow("تنظیمِ طراحیِ بتن و دیوار",
      (frameOk ? "قاب: SDC " + aci + "، Ω0 " + F(omega, "0.##") + "، ρ " + F(rho, "0.##") + (double.IsNaN(sds) ? "، SDS بی\u200Cتغییر (ویرایش ۴)" : "، SDS " + F(sds, "0.###")) : "قاب: نوشته نشد")
      + (wallOk ? " — دیوار: Ie " + F(ie, "0.##") + "، Cd " + F(cd, "0.##") : " — دیوار: نوشته نشد"),
      "ACI 318-14 (مبنای مبحث ۹)؛ جدول ۳-۱");
    return frameOk;
  }

  /// <summary>
  /// Framing code for a lateral system: 1 special, 2 intermediate, 3 for every other system.
  /// </summary>
  private static int FramingOf(LateralSystemType s)
  {
    switch (s)
    {
      case LateralSystemType.ConcreteSpecialMomentFrame:
      case LateralSystemType.SteelSpecialMomentFrame:
      case LateralSystemType.DualSpecialMomentFrameSpecialShearWall:
      case LateralSystemType.DualSpecialMomentFrameSCBF:
      case LateralSystemType.DualSpecialMomentFrameEBF:
        return 1;
      case LateralSystemType.ConcreteIntermediateMomentFrame:
      case LateralSystemType.SteelIntermediateMomentFrame:
      case LateralSystemType.DualIntermediateMomentFrameSpecialShearWall:
        return 2;
      default:
        return 3;
    }
  }

  /// <summary>
  /// Sets the ACI 318-14 framing-type overwrite (item 1) on each beam and column. Columns take the
  /// more demanding of the two directions (the lower code), for example special in X and
  /// intermediate in Y gives 1. Beams take the code of the axis they mostly run along.
  /// </summary>
  private static void FramingTypes(cSapModel sap, LateralSystemType sx, LateralSystemType sy, ResultTable t, ControlResult rep)
  {
    int fx = FramingOf(sx);
    int fy = FramingOf(sy);
    int count = 0;
    string[] frames = null;
    int ok = 0, failed = 0;
    sap.FrameObj.GetNameList(ref count, ref frames);
    for (int i = 0; i < count; i++)
    {
      string prop = "", auto = "";
      sap.FrameObj.GetSection(frames[i], ref prop, ref auto);
      if (prop == "None") continue;
      eFrameDesignOrientation orient = eFrameDesignOrientation.Other;
      sap.FrameObj.GetDesignOrientation(frames[i], ref orient);
      int framing;
      if (orient == eFrameDesignOrientation.Column)
      {
        framing = Math.Min(fx, fy);
      }
      else if (orient == eFrameDesignOrientation.Beam)
      {
        string p1 = "", p2 = "";
        sap.FrameObj.GetPoints(frames[i], ref p1, ref p2);
        double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
        sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global");
        sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global");
        // The larger plan projection decides the axis; an exact 45° beam goes to X.
        framing = Math.Abs(x2 - x1) >= Math.Abs(y2 - y1) ? fx : fy;
      }
      else continue;
      // Each frame that refuses the overwrite is counted as failed and reported in the row.
      if (sap.DesignConcrete.ACI318_14.SetOverwrite(frames[i], 1, framing, eItemType.Objects) == 0) ok++;
      else failed++;
    }
    Func<int, string> label = f => f == 2 ? "Sway Intermediate" : f == 1 ? "Sway Special" : "Sway Ordinary";
    t.AddRow("نوعِ قاب (Framing Type)", "X: " + label(fx) + "، Y: " + label(fy) + " — " + ok + " عضو" + (failed > 0 ? "، " + failed + " ناموفق" : ""), "جدول ۳-۱؛ ACI 318-14");
  }

  /// <summary>
  /// Lists rectangular column sections smaller than 300 mm on either side, for intermediate or
  /// ordinary concrete frame systems only. It returns at once when both directions are special
  /// frames. Sections that are not rectangles fail GetRectangle and are skipped.
  /// </summary>
  private static void MinColumnSize(cSapModel sap, LateralSystemType sx, LateralSystemType sy, ControlResult rep)
  {
    if (FramingOf(sx) == 1 && FramingOf(sy) == 1) return;
    if (!new LateralSystemType[] { sx, sy }.Any(s => s == LateralSystemType.ConcreteIntermediateMomentFrame || s == LateralSystemType.ConcreteOrdinaryMomentFrame || s == LateralSystemType.DualIntermediateMomentFrameSpecialShearWall)) return;
    int count = 0;
    string[] frames = null;
    HashSet<string> small = new HashSet<string>();
    sap.FrameObj.GetNameList(ref count, ref frames);
    for (int i = 0; i < count; i++)
    {
      eFrameDesignOrientation orient = eFrameDesignOrientation.Other;
      sap.FrameObj.GetDesignOrientation(frames[i], ref orient);
      if (orient != eFrameDesignOrientation.Column) continue;
      string prop = "", auto = "";
      sap.FrameObj.GetSection(frames[i], ref prop, ref auto);
      string file = "", mat = "", notes = "", guid = "";
      double t3 = 0, t2 = 0;
      int color = 0;
      // The 0.299999 lets exactly 0.30 m pass. The HashSet reports each section once however many
      // columns use it.
      if (sap.PropFrame.GetRectangle(prop, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) == 0 && Math.Min(t3, t2) < 0.299999) small.Add(prop);
    }
    if (small.Count > 0)
      rep.AddMessage("⚠ مقطعِ ستونِ کوچک\u200Cتر از ۳۰۰ mm در قابِ متوسط/معمولی: " + string.Join("، ", small) + " — یادداشتِ [۵] جدول ۳-۱.");
  }

  /// <summary>
  /// Wind importance factor by importance group: 4 → 0.8, 2 → 1.1, 1 → 1.2, others 1.
  /// </summary>
  private static double Iw(int group)
  {
    switch (group)
    {
      case 4: return 0.8;
      case 2: return 1.1;
      case 1: return 1.2;
      default: return 1;
    }
  }

  /// <summary>
  /// Exposure factor with z floored at 0.01 m: open terrain max(0.9, (z/10)^0.2), dense terrain
  /// max(0.7, 0.7·(z/12)^0.3). Example: z = 30 gives 1.246 open and 0.921 dense.
  /// </summary>
  private static double Ce(double z, bool dense)
  {
    if (!dense) return Math.Max(0.9, Math.Pow(Math.Max(z, 0.01) / 10, 0.2));
    return Math.Max(0.7, 0.7 * Math.Pow(Math.Max(z, 0.01) / 12, 0.3));
  }

  /// <summary>
  /// Builds story wind forces and writes them to the user-load wind table. It needs a wind-role
  /// pattern, a speed, at least one floor and a diaphragm. The low-rise or tall method is chosen
  /// from H and the plan size. For tall buildings it also creates torsional and 75% combined
  /// partial patterns.
  /// </summary>
  private static void Wind(cSapModel sap, TemplateSemantics sem, PrepInputs inp, int group, List<string> stories, List<double> elev, ResultTable t, ControlResult rep)
  {
    List<string> windPats = sem.WithRole("wind").Select(p => p.Name).OrderBy(x => x).ToList();
    if (windPats.Count == 0)
    {
      rep.AddMessage("⚠ الگوی باد در فایل نیست — بارِ باد تعریف نشد.");
      return;
    }
    if (inp.WindKmh <= 0)
    {
      rep.AddMessage("⚠ بارِ باد اعمال نشد: سرعتِ مبنای باد (جدولِ ۶-۱۰-۱ مبحث ۶) وارد نشده است.");
      return;
    }
    // box holds per-story plan bounds [xmin, xmax, ymin, ymax] of non-opening floor objects;
    // diaphragm is the first non-None one found.
    Dictionary<string, double[]> box = new Dictionary<string, double[]>();
    string diaphragm = null;
    int na = 0;
    string[] areas = null;
    sap.AreaObj.GetNameList(ref na, ref areas);
    for (int m = 0; m < na; m++)
    {
      eAreaDesignOrientation orient = eAreaDesignOrientation.Other;
      sap.AreaObj.GetDesignOrientation(areas[m], ref orient);
      if (orient != eAreaDesignOrientation.Floor) continue;
      bool opening = false;
      sap.AreaObj.GetOpening(areas[m], ref opening);
      if (opening) continue;
      string label = "", story = "";
      sap.AreaObj.GetLabelFromName(areas[m], ref label, ref story);
      if (diaphragm == null)
      {
        string dia = "";
        sap.AreaObj.GetDiaphragm(areas[m], ref dia);
        if (!string.IsNullOrEmpty(dia) && dia != "None") diaphragm = dia;
      }
      int np = 0;
      string[] pts = null;
      sap.AreaObj.GetPoints(areas[m], ref np, ref pts);
      for (int pi = 0; pi < np; pi++)
      {
        double x = 0, y = 0, zz = 0;
        sap.PointObj.GetCoordCartesian(pts[pi], ref x, ref y, ref zz, "Global");
        double[] bb;
        if (!box.TryGetValue(story, out bb))
        {
          bb = new double[] { x, x, y, y };
          box[story] = bb;
        }
        bb[0] = Math.Min(bb[0], x);
        bb[1] = Math.Max(bb[1], x);
        bb[2] = Math.Min(bb[2], y);
        bb[3] = Math.Max(bb[3], y);
      }
    }
    if (box.Count == 0 || diaphragm == null)
    {
      rep.AddMessage("⚠ بارِ باد اعمال نشد: سقف یا دیافراگم در مدل پیدا نشد.");
      return;
    }
    // elev is ascending (Run builds it from "order"), so the last value is the highest story above
    // the base.
    double H = elev.Last();
    double speed = inp.WindKmh / 3.6;
    // q in kN/m² from V in m/s. Example: 100 km/h = 27.78 m/s gives q ≈ 0.473.
    double q = 0.000613 * speed * speed;
    double iw = Iw(group);
    double cd = 0.85;
    double lx = box.Values.Max(bb => bb[1] - bb[0]);
    double ly = box.Values.Max(bb => bb[3] - bb[2]);
    // The low-rise method applies when H ≤ 20 m and H is below the smaller plan dimension, unless
    // the form forces the tall method. lx and ly are the largest story extents.
    bool low = !inp.ForceTallWind && H <= 20 && H < Math.Min(lx, ly);
    // wx is the first pattern whose name contains X (case-insensitive), or the first pattern. wy
    // is another pattern containing Y, or any other one, and is null when only one wind pattern
    // exists.
    string wx = windPats.FirstOrDefault(x => x.ToUpperInvariant().Contains("X")) ?? windPats[0];
    string wy = windPats.FirstOrDefault(x => x != wx && x.ToUpperInvariant().Contains("Y")) ?? windPats.FirstOrDefault(x => x != wx);

    // Force per story for wind along X (true) or Y. The width faced is the extent perpendicular to
    // the wind and the depth the extent along it. Stories without a floor box are skipped.
    Func<bool, List<double[]>> storyLoads = alongX =>
    {
      List<double[]> res = new List<double[]>();
      for (int s = 0; s < stories.Count; s++)
      {
        double[] bb;
        if (!box.TryGetValue(stories[s], out bb)) continue;
        double ze = elev[s];
        // Tributary band from midway below to midway above; the first story starts at half its
        // height and the top story ends at its elevation plus the parapet. Example: 3, 6, 9 m with
        // a 1 m parapet gives 1.5–4.5, 4.5–7.5 and 7.5–10.
        double zLo = s == 0 ? ze / 2 : (elev[s - 1] + ze) / 2;
        double zHi = s == stories.Count - 1 ? ze + inp.ParapetH : (ze + elev[s + 1]) / 2;
        double width = alongX ? bb[3] - bb[2] : bb[1] - bb[0];
        double depth = alongX ? bb[1] - bb[0] : bb[3] - bb[2];
        double force;
        if (low)
        {
          double least = Math.Min(lx, ly);
          // End-zone width a = max(max(0.04·least, 1), min(0.1·least, 0.4H)), and end zone =
          // min(width, max(6, 2a)). Example: least 30 m, H 12 m gives a = 3 and an end zone of 6
          // m, loaded at 1.95 against 1.3 for the rest.
          double a = Math.Max(Math.Max(0.04 * least, 1), Math.Min(0.1 * least, 0.4 * H));
          double endZone = Math.Min(width, Math.Max(6, 2 * a));
          // The low-rise method uses a single Ce at max(H, 6) for every story.
          force = iw * q * Ce(Math.Max(H, 6), inp.DenseTerrain) * inp.Ct * cd * (1.3 * (width - endZone) + 1.95 * endZone) * (zHi - zLo);
        }
        else
        {
          double ratio = H / Math.Max(depth, 0.1);
          // Windward and leeward Cp vary with H/depth: 0.6/−0.3 up to 0.25 and 0.8/−0.5 from 1,
          // linear in between. Example: ratio 0.5 gives 0.675 and −0.373.
          double cpWind = ratio <= 0.25 ? 0.6 : ratio >= 1 ? 0.8 : 0.27 * (ratio + 2);
          double cpLee = ratio <= 0.25 ? -0.3 : ratio >= 1 ? -0.5 : -0.27 * (ratio + 0.88);
          double ceAvg = 0;
          // Windward Ce is averaged over 20 midpoint slices of the story band; leeward uses Ce at
          // H/2.
          for (int steps = 20, k = 0; k < steps; k++) ceAvg += Ce(zLo + (k + 0.5) * (zHi - zLo) / steps, inp.DenseTerrain) / steps;
          force = iw * q * inp.Ct * cd * 2 * (cpWind * ceAvg - cpLee * Ce(H / 2, inp.DenseTerrain)) * width * (zHi - zLo);
        }
        // Result row: [story index, force, box centre x, box centre y, width].
        res.Add(new double[] { s, force, (bb[0] + bb[1]) / 2, (bb[2] + bb[3]) / 2, width });
      }
      return res;
    };
    List<double[]> loadsX = storyLoads(true);
    List<double[]> loadsY = storyLoads(false);
    Dictionary<string, List<double[]>> sets = new Dictionary<string, List<double[]>>();
    // Load-set rows are [story index, Fx, Fy, Mz, X, Y]; the main patterns carry force only along
    // their own axis.
    sets[wx] = loadsX.Select(l => new double[] { l[0], l[1], 0, 0, l[2], l[3] }).ToList();
    if (wy != null) sets[wy] = loadsY.Select(l => new double[] { l[0], 0, l[1], 0, l[2], l[3] }).ToList();
    List<Tuple<string, string, string>> partial = new List<Tuple<string, string, string>>();
    // The low-rise method needs no partial loading, so partial patterns and their combos are
    // removed.
    if (low) RemovePartialWind(sap, wx, wy);
    if (!low && wy != null)
    {
      Dictionary<int, double[]> byStory = loadsY.ToDictionary(l => (int)l[0]);
      // Torsional case: half the force, with Mz = 0.5F·width/4. Example: F = 100 kN and width 20 m
      // give Fx 50 and Mz 250 kN·m.
      sets[wx + "-T"] = loadsX.Select(l => new double[] { l[0], 0.5 * l[1], 0, 0.5 * l[1] * l[4] / 4, l[2], l[3] }).ToList();
      sets[wy + "-T"] = loadsY.Select(l => new double[] { l[0], 0, 0.5 * l[1], 0.5 * l[1] * l[4] / 4, l[2], l[3] }).ToList();
      // 75% of both directions at once, limited to stories that have loads in both directions.
      sets["W-75"] = loadsX.Where(l => byStory.ContainsKey((int)l[0]))
        .Select(l => new double[] { l[0], 0.75 * l[1], 0.75 * byStory[(int)l[0]][1], 0, l[2], l[3] }).ToList();
      sets["W-75T"] = loadsX.Where(l => byStory.ContainsKey((int)l[0])).Select(l =>
      {
        double[] other = byStory[(int)l[0]];
        // 0.5625 = 0.75², and Mz combines both directions' force×width. Example: Fx 100 at width
        // 20 and Fy 80 at width 30 give Mz = 0.046875·4400 = 206.25.
        return new double[] { l[0], 0.5625 * l[1], 0.5625 * other[1], 0.046875 * (l[1] * l[4] + other[1] * other[4]), l[2], l[3] };
      }).ToList();
      // flip copies a set with Fy multiplied by signY and Mz by signM, giving the opposite-torsion
      // and opposite-Y variants.
      Func<List<double[]>, double, double, List<double[]>> flip = (src, signY, signM) =>
        src.Select(r => new double[] { r[0], r[1], signY * r[2], signM * r[3], r[4], r[5] }).ToList();
      sets[wx + "-Tn"] = flip(sets[wx + "-T"], 1, -1);
      sets[wy + "-Tn"] = flip(sets[wy + "-T"], 1, -1);
      sets["W-75b"] = flip(sets["W-75"], -1, 1);
      sets["W-75Tn"] = flip(sets["W-75T"], 1, -1);
      sets["W-75Tb"] = flip(sets["W-75T"], -1, 1);
      sets["W-75Tbn"] = flip(sets["W-75T"], -1, -1);
      partial.Add(Tuple.Create(wx + "-T", wx, "ب — پیچشی، X"));
      partial.Add(Tuple.Create(wx + "-Tn", wx, "ب — پیچشی، X، پیچشِ مخالف"));
      partial.Add(Tuple.Create(wy + "-T", wy, "ب — پیچشی، Y"));
      partial.Add(Tuple.Create(wy + "-Tn", wy, "ب — پیچشی، Y، پیچشِ مخالف"));
      partial.Add(Tuple.Create("W-75", wx, "پ — ۷۵٪ هر دو جهت، هم\u200Cعلامت"));
      partial.Add(Tuple.Create("W-75b", wx, "پ — ۷۵٪ هر دو جهت، X و Y مخالف"));
      partial.Add(Tuple.Create("W-75T", wx, "ت — ۷۵٪/۳۷٫۵٪ هر دو جهت"));
      partial.Add(Tuple.Create("W-75Tn", wx, "ت — پیچشِ مخالف"));
      partial.Add(Tuple.Create("W-75Tb", wx, "ت — X و Y مخالف"));
      partial.Add(Tuple.Create("W-75Tbn", wx, "ت — X و Y مخالف، پیچشِ مخالف"));
      int npat = 0;
      string[] patNames = null;
      sap.LoadPatterns.GetNameList(ref npat, ref patNames);
      // Partial patterns that are missing are created as Wind type with self-weight 0 and their
      // own load case; existing ones are reused.
      HashSet<string> have = new HashSet<string>((patNames ?? new string[0]).Take(npat), StringComparer.OrdinalIgnoreCase);
      foreach (Tuple<string, string, string> p in partial)
      {
        if (!have.Contains(p.Item1)) sap.LoadPatterns.Add(p.Item1, eLoadPatternType.Wind, 0, true);
      }
    }
    List<string[]> rows = new List<string[]>();
    foreach (KeyValuePair<string, List<double[]>> set in sets)
    {
      bool first = true;
      foreach (double[] l in set.Value)
      {
        // Only a set's first row fills Number Load Sets = 1 and Reversible = No; every row is in
        // load set 1 on the diaphragm found above.
        rows.Add(new string[] { set.Key, first ? "1" : "", first ? "No" : "", "1", stories[(int)l[0]], diaphragm, F(l[1], "0.###"), F(l[2], "0.###"), F(l[3], "0.###"), F(l[4], "0.###"), F(l[5], "0.###") });
        first = false;
      }
    }
    if (!EditTable(sap, "Load Pattern Definitions - Auto Wind - User Loads", (hdr, old) =>
    {
      // Every listed header must exist, otherwise the edit is refused and the header row is shown.
      string[] cols = { "Name", "Number Load Sets", "Reversible?", "Load Set Number", "Story", "Diaphragm", "Fx", "Fy", "Mz", "X", "Y" };
      int[] ix = cols.Select(x => Idx(hdr, x)).ToArray();
      if (ix.Any(i => i < 0)) return "سرستون\u200Cها با انتظار نمی\u200Cخواند: " + string.Join(",", hdr);
      // Old rows of every pattern being written are removed, so reruns replace rather than add.
      old.RemoveAll(r => sets.ContainsKey(r[ix[0]]));
      foreach (string[] row in rows)
      {
        List<string> line = Enumerable.Repeat("", hdr.Count).ToList();
        for (int c = 0; c < cols.Length; c++) line[ix[c]] = row[c];
        old.Add(line);
      }
      return null;
    }, rep)) return;
    // Totals are sums of story forces per main direction, shown in the table row.
    List<string> totals = new List<string> { wx + " (X) = " + F(loadsX.Sum(l => l[1]), "0.0") + " kN" };
    if (wy != null) totals.Add(wy + " (Y) = " + F(loadsY.Sum(l => l[1]), "0.0") + " kN");
    t.AddRow("بارِ باد",
      "V = " + F(inp.WindKmh, "0") + " km/h، q = " + F(q, "0.000") + " kN/m²، Iw " + F(iw, "0.##") + "، Cd 0.85، " + (low ? "روشِ ساختمانِ کوتاه (۶-۱۰-۹)؛ بارگذاریِ بخشی لازم نیست (۶-۱۰-۱۳)" : "روشِ ۶-۱۰-۸") + " — " + string.Join("، ", totals),
      "مبحث ۶ فصلِ ۶-۱۰");
    if (partial.Count > 0)
      t.AddRow("بارگذاریِ بخشیِ باد",
        partial.Count + " الگو: " + string.Join("، ", partial.Select(p => p.Item1 + " (" + p.Item3 + ")")) + " — هر الگو با + و − در ترکیب\u200Cها، پس همهٔ علامت\u200Cهای X و Y و پیچش پوشیده است",
        "مبحث ۶ بند ۶-۱۰-۱۳");
  }

  /// <summary>
  /// Every Wind-type pattern in the model is removed, whatever its role, together with the combos
  /// that use it.
  /// </summary>
  private static void NoWind(cSapModel sap, ResultTable t, ControlResult rep)
  {
    int count = 0;
    string[] names = null;
    sap.LoadPatterns.GetNameList(ref count, ref names);
    HashSet<string> wind = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    for (int i = 0; i < count; i++)
    {
      eLoadPatternType type = eLoadPatternType.Other;
      if (sap.LoadPatterns.GetLoadType(names[i], ref type) == 0 && type == eLoadPatternType.Wind) wind.Add(names[i]);
    }
    RemovePatterns(sap, wind, "بارِ باد", "باد", "«بارِ باد لحاظ شود» در فرم", t, rep);
  }

  /// <summary>
  /// Only rain-role patterns are removed, with their combos.
  /// </summary>
  private static void NoRain(cSapModel sap, TemplateSemantics sem, ResultTable t, ControlResult rep)
  {
    HashSet<string> rain = new HashSet<string>(sem.WithRole("rain").Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
    RemovePatterns(sap, rain, "بارِ باران", "باران", "«بارِ باران لحاظ شود» در فرم", t, rep);
  }

  /// <summary>
  /// Removes the patterns, their same-named load cases, and every combo that uses them directly or
  /// through another such combo. With no pattern it only adds a row. Combos that stay undeleted are
  /// listed in the row and in a message.
  /// </summary>
  private static void RemovePatterns(cSapModel sap, HashSet<string> wind, string rowTitle, string what, string how, ResultTable t, ControlResult rep)
  {
    if (wind.Count == 0)
    {
      t.AddRow(rowTitle, "لحاظ نشد (پیش\u200Cفرض)؛ الگوی " + what + " در فایل نبود", "انتخابِ مهندس — " + how);
      return;
    }
    HashSet<string> combos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Names are scanned in list order, so a combo listed before the combo it references is caught
    // only on a later pass. Five passes bound the nesting depth followed.
    for (int pass = 0; pass < 5; pass++)
    {
      int count = 0;
      string[] names = null;
      sap.RespCombo.GetNameList(ref count, ref names);
      bool grew = false;
      for (int h = 0; h < count; h++)
      {
        if (combos.Contains(names[h])) continue;
        int nc = 0;
        eCNameType[] types = null;
        string[] items = null;
        double[] sf = null;
        if (sap.RespCombo.GetCaseList(names[h], ref nc, ref types, ref items, ref sf) != 0) continue;
        for (int m = 0; m < nc; m++)
        {
          if (wind.Contains(items[m]) || combos.Contains(items[m]))
          {
            combos.Add(names[h]);
            grew = true;
            break;
          }
        }
      }
      if (!grew) break;
    }
    int deletedCombos = 0;
    // Deletion is retried up to five passes; each deleted combo leaves the set, so what remains
    // afterwards is what could not be deleted.
    for (int pass = 0; pass < 5 && combos.Count > 0; pass++)
    {
      foreach (string name in combos.ToList())
      {
        if (sap.RespCombo.Delete(name) == 0)
        {
          deletedCombos++;
          combos.Remove(name);
        }
      }
    }
    int deletedPatterns = 0;
    foreach (string pat in wind)
    {
      // The load case with the pattern's name is deleted first and its result is not checked; only
      // pattern deletions are counted.
      sap.LoadCases.Delete(pat);
      if (sap.LoadPatterns.Delete(pat) == 0) deletedPatterns++;
    }
    t.AddRow(rowTitle,
      "لحاظ نشد (پیش\u200Cفرض): " + deletedPatterns + " الگوی " + what + " (" + string.Join("، ", wind) + ") و " + deletedCombos + " ترکیبِ دارای آن از فایلِ پروژه حذف شد"
      + (combos.Count > 0 ? "؛ ⚠ " + combos.Count + " ترکیب پاک نشد: " + string.Join("، ", combos.Take(10)) : ""),
      "انتخابِ مهندس — " + how);
    if (combos.Count > 0)
      rep.AddMessage("⚠ " + combos.Count + " ترکیبِ دارای " + what + " پاک نشد — در ایتبس دستی حذف کنید: " + string.Join("، ", combos.Take(20)));
  }

  /// <summary>
  /// Deletes combos whose names end in "~" plus a partial wind name, then the partial patterns and
  /// their same-named cases where they exist. The Y partial names are included only when wy exists.
  /// </summary>
  private static void RemovePartialWind(cSapModel sap, string wx, string wy)
  {
    List<string> partial = new List<string> { wx + "-T", wx + "-Tn", "W-75", "W-75b", "W-75T", "W-75Tn", "W-75Tb", "W-75Tbn" };
    if (wy != null)
    {
      partial.Add(wy + "-T");
      partial.Add(wy + "-Tn");
    }
    int count = 0;
    string[] names = null;
    sap.RespCombo.GetNameList(ref count, ref names);
    for (int i = 0; i < count; i++)
    {
      string combo = names[i];
      if (partial.Any(p => combo.EndsWith("~" + p, StringComparison.OrdinalIgnoreCase))) sap.RespCombo.Delete(combo);
    }
    count = 0;
    names = null;
    sap.LoadPatterns.GetNameList(ref count, ref names);
    HashSet<string> have = new HashSet<string>((names ?? new string[0]).Take(count), StringComparer.OrdinalIgnoreCase);
    foreach (string p in partial)
    {
      if (!have.Contains(p)) continue;
      sap.LoadCases.Delete(p);
      sap.LoadPatterns.Delete(p);
    }
  }

  /// <summary>
  /// Puts rain on roof floors as a uniform gravity load R = 0.01·(ds + dh) kN/m², for example ds 50
  /// and dh 25 mm give 0.75. Roof floors are found by a non-zero roof-live load when roof-live
  /// patterns exist, and otherwise are the floors of the top story.
  /// </summary>
  private static void Rain(cSapModel sap, TemplateSemantics sem, PrepInputs inp, string top, ResultTable t, ControlResult rep)
  {
    string rainPat = sem.WithRole("rain").Select(p => p.Name).FirstOrDefault();
    // Computed before the pattern check, but only used once both checks pass.
    double load = 0.01 * (inp.RainDs + inp.RainDh);
    if (rainPat == null)
    {
      rep.AddMessage("⚠ الگوی باران در فایل شناخته نشد.");
      return;
    }
    if (load <= 0)
    {
      rep.AddMessage("⚠ بارِ باران اعمال نشد: ds و dh (ارتفاعِ آب تا دهانهٔ تخلیهٔ فرعی و ارتفاعِ آبِ مازاد، mm) وارد نشده\u200Cاند — مبحث ۶ بند ۶-۸-۴.");
      return;
    }
    HashSet<string> roofLive = new HashSet<string>(sem.WithRole("roofLive").Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
    int na = 0;
    string[] areas = null;
    int set = 0;
    HashSet<string> roofStories = new HashSet<string>();
    sap.AreaObj.GetNameList(ref na, ref areas);
    for (int h = 0; h < na; h++)
    {
      eAreaDesignOrientation orient = eAreaDesignOrientation.Other;
      sap.AreaObj.GetDesignOrientation(areas[h], ref orient);
      if (orient != eAreaDesignOrientation.Floor) continue;
      bool opening = false;
      sap.AreaObj.GetOpening(areas[h], ref opening);
      if (opening) continue;
      string label = "", story = "";
      sap.AreaObj.GetLabelFromName(areas[h], ref label, ref story);
      bool isRoof;
      if (roofLive.Count > 0)
      {
        int nl = 0;
        string[] areaNames = null, pats = null, csys = null;
        int[] dirs = null;
        double[] values = null;
        sap.AreaObj.GetLoadUniform(areas[h], ref nl, ref areaNames, ref pats, ref csys, ref dirs, ref values, eItemType.Objects);
        isRoof = false;
        for (int v = 0; v < nl; v++)
        {
          if (roofLive.Contains(pats[v]) && Math.Abs(values[v]) > 0) isRoof = true;
        }
      }
      else
      {
        isRoof = story == top;
      }
      // Direction 10 is gravity in the Global system, and replace = true overwrites any earlier
      // rain load on the object, so a rerun does not double it.
      if (isRoof && sap.AreaObj.SetLoadUniform(areas[h], rainPat, load, 10, true, "Global", eItemType.Objects) == 0)
      {
        set++;
        roofStories.Add(story);
      }
    }
    if (roofStories.Count > 0)
      rep.AddMessage("بارِ باران روی بام\u200Cهای " + string.Join("، ", roofStories.OrderBy(x => x)) + " نشست.");
    t.AddRow("بارِ باران", "R = 0.01(" + F(inp.RainDs, "0") + " + " + F(inp.RainDh, "0") + ") = " + F(load, "0.00") + " kN/m² روی " + set + " سقفِ بام (" + rainPat + ")", "مبحث ۶ رابطهٔ ۶-۸-۱");
  }

  /// <summary>
  /// Makes the P-Delta load set at least 1 × dead and super-dead and 0.5 × every live type.
  /// Mass-only patterns are removed from it and missing patterns are added. Snow is recorded with
  /// 0, so an existing snow row is never raised, and a missing one is added at 0.2.
  /// </summary>
  private static void PDelta(cSapModel sap, TemplateSemantics sem, ResultTable t, ControlResult rep)
  {
    HashSet<string> massOnly = new HashSet<string>(sem.WithRole("mass").Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
    List<string> dropped = new List<string>();
    int count = 0;
    string[] names = null;
    sap.LoadPatterns.GetNameList(ref count, ref names);
    Dictionary<string, double> need = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    for (int i = 0; i < count; i++)
    {
      eLoadPatternType type = eLoadPatternType.Other;
      if (sap.LoadPatterns.GetLoadType(names[i], ref type) != 0) continue;
      switch (type)
      {
        case eLoadPatternType.Dead:
        case eLoadPatternType.SuperDead:
          need[names[i]] = 1;
          break;
        case eLoadPatternType.Live:
        case eLoadPatternType.ReduceLive:
        case eLoadPatternType.Rooflive:
        case eLoadPatternType.PatternLive:
          need[names[i]] = 0.5;
          break;
        case eLoadPatternType.Snow:
          need[names[i]] = 0;
          break;
      }
    }
    List<string> raised = new List<string>();
    List<string> added = new List<string>();
    if (!EditTable(sap, "P-Delta Option Definition", (hdr, rows) =>
    {
      // Columns are found by substring of the upper-cased header, so different header wordings
      // still match.
      int iPattern = hdr.FindIndex(h => h.ToUpperInvariant().Contains("PATTERN"));
      int iScale = hdr.FindIndex(h => h.ToUpperInvariant().Contains("SCALE"));
      int iConv = hdr.FindIndex(h => h.ToUpperInvariant().Contains("CONVERGENCE"));
      int iMethod = hdr.FindIndex(h => h.ToUpperInvariant().Contains("METHOD"));
      if (iPattern < 0 || iScale < 0) return "ستونِ Load Pattern یا ScaleFactor نیست";
      HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Backward loop so RemoveAt does not shift rows not yet visited.
      for (int j = rows.Count - 1; j >= 0; j--)
      {
        if (!massOnly.Contains(rows[j][iPattern])) continue;
        // When the first row goes, its convergence and method values move to the next row if that
        // row's cells are blank, so the option settings survive on the new first row.
        if (j == 0 && rows.Count > 1)
        {
          if (iConv >= 0 && rows[1][iConv].Length == 0) rows[1][iConv] = rows[0][iConv];
          if (iMethod >= 0 && rows[1][iMethod].Length == 0) rows[1][iMethod] = rows[0][iMethod];
        }
        dropped.Add(rows[j][iPattern]);
        rows.RemoveAt(j);
      }
      foreach (List<string> row in rows)
      {
        seen.Add(row[iPattern]);
        double min;
        if (!need.TryGetValue(row[iPattern], out min) || min <= 0) continue;
        double cur;
        // An unparsable scale counts as below the minimum and is replaced; the report then shows 0
        // as the old value.
        if (!double.TryParse(row[iScale], NumberStyles.Float, Inv, out cur) || cur < min - 1e-9)
        {
          row[iScale] = F(min, "0.##");
          raised.Add(row[iPattern] + " " + F(cur, "0.##") + "→" + F(min, "0.##"));
        }
      }
      foreach (KeyValuePair<string, double> kv in need.Where(kv => !seen.Contains(kv.Key)))
      {
        List<string> row = Enumerable.Repeat("", hdr.Count).ToList();
        row[iPattern] = kv.Key;
        row[iScale] = F(kv.Value > 0 ? kv.Value : 0.2, "0.##");
        // A row added to an empty table also gets tolerance 0.001 and the iterative method.
        if (rows.Count == 0)
        {
          if (iConv >= 0) row[iConv] = "0.001";
          if (iMethod >= 0) row[iMethod] = "Iterative Based on Loads";
        }
        rows.Add(row);
        added.Add(kv.Key + " " + row[iScale]);
      }
      return null;
    }, rep))
    {
      rep.AddMessage("⚠ P-Δ نوشته نشد — در ایتبس: Define ← P-Delta Options، بارِ ثقلی دست\u200Cکم 1D + 0.5L (بند ۳-۱۲-۱).");
      return;
    }
    t.AddRow("P-Δ (بارِ ثقلیِ قابلِ انتظار)",
      (raised.Count + added.Count == 0
        ? "از قبل درست بود (1D + 0.5L)"
        : (raised.Count > 0 ? "بالا برده شد: " + string.Join("، ", raised) : "") + (added.Count > 0 ? (raised.Count > 0 ? "؛ " : "") + "افزوده شد: " + string.Join("، ", added) : ""))
      + (dropped.Count > 0 ? "؛ الگوی فقط\u200Cجرم برداشته شد: " + string.Join("، ", dropped) : ""),
      "۲۸۰۰ بند ۳-۱۲-۱ (≥ 1D + 0.5L)");
  }

  /// <summary>
  /// Reads a database table as CSV (all fields, no group) and splits the header and rows, padding
  /// rows to header width. It then runs the callback, which edits in place and returns null to
  /// commit or an error text to abort. The result is written back with the same version and
  /// applied. It returns true only after a clean apply; warnings are accepted, while fatal errors
  /// or errors return false after a message.
  /// </summary>
  private static bool EditTable(cSapModel sap, string key, Func<List<string>, List<List<string>>, string> edit, ControlResult rep)
  {
    int version = 0;
    string csv = "";
    int ret = sap.DatabaseTables.GetTableForEditingCSVString(key, "", ref version, ref csv, ",");
    if (ret != 0 || string.IsNullOrEmpty(csv))
    {
      rep.AddMessage("⚠ جدولِ «" + key + "» گرفته نشد (کد " + ret + ").");
      return false;
    }
    // Carriage returns are stripped and empty lines dropped before splitting.
    List<string> lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
    List<string> hdr = SplitCsv(lines[0]);
    List<List<string>> rows = lines.Skip(1).Select(SplitCsv).Select(r =>
    {
      while (r.Count < hdr.Count) r.Add("");
      return r;
    }).ToList();
    string err = edit(hdr, rows);
    if (err != null)
    {
      rep.AddMessage("⚠ جدولِ «" + key + "» اصلاح نشد: " + err);
      return false;
    }
    StringBuilder sb = new StringBuilder();
    sb.Append(string.Join(",", hdr.Select(Q))).Append("\r\n");
    foreach (List<string> row in rows) sb.Append(string.Join(",", row.Select(Q))).Append("\r\n");
    string outCsv = sb.ToString();
    ret = sap.DatabaseTables.SetTableForEditingCSVString(key, ref version, ref outCsv, ",");
    if (ret != 0)
    {
      rep.AddMessage("⚠ جدولِ «" + key + "» پس داده نشد (کد " + ret + ").");
      return false;
    }
    int fatal = 0, errors = 0, warnings = 0, infos = 0;
    string log = "";
    // The first argument asks ETABS to fill the import log, which is included in the failure
    // message.
    ret = sap.DatabaseTables.ApplyEditedTables(true, ref fatal, ref errors, ref warnings, ref infos, ref log);
    if (ret != 0 || fatal > 0 || errors > 0)
    {
      rep.AddMessage("⚠ اعمالِ جدولِ «" + key + "» خطا داد (کد " + ret + "، " + fatal + " خطای جدی، " + errors + " خطا): " + (log ?? "").Replace("\r", " ").Replace("\n", " "));
      return false;
    }
    return true;
  }

  /// <summary>
  /// Splits one CSV line at commas outside quotes; "" inside quotes becomes one quote and the quote
  /// characters themselves are dropped. Example: a,"b,c","d""e" gives a | b,c | d"e.
  /// </summary>
  private static List<string> SplitCsv(string line)
  {
    List<string> cells = new List<string>();
    StringBuilder cur = new StringBuilder();
    bool quoted = false;
    for (int i = 0; i < line.Length; i++)
    {
      char ch = line[i];
      if (quoted)
      {
        if (ch == '"')
        {
          if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
          else quoted = false;
        }
        else cur.Append(ch);
      }
      else if (ch == '"') quoted = true;
      else if (ch == ',') { cells.Add(cur.ToString()); cur.Clear(); }
      else cur.Append(ch);
    }
    cells.Add(cur.ToString());
    return cells;
  }

  /// <summary>
  /// Quotes a field only if it has a comma or quote, doubling inner quotes; example: a,b becomes
  /// "a,b".
  /// </summary>
  private static string Q(string s)
  {
    if (s.IndexOfAny(new char[] { ',', '"' }) < 0) return s;
    return "\"" + s.Replace("\"", "\"\"") + "\"";
  }

  /// <summary>
  /// First header equal to name after trimming, case-insensitive; −1 if none, which callers treat
  /// as a missing column.
  /// </summary>
  private static int Idx(List<string> hdr, string name)
  {
    for (int i = 0; i < hdr.Count; i++)
      if (string.Equals(hdr[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
    return -1;
  }

  private static void Put(List<string> hdr, List<string> row, string col, string value)
  {
    int i = Idx(hdr, col);
    if (i >= 0) row[i] = value;
  }

  /// <summary>
  /// Yes, True (any case) or "1" are true; null and anything else are false.
  /// </summary>
  private static bool Yes(string v)
  {
    v = (v ?? "").Trim();
    return v.Equals("Yes", StringComparison.OrdinalIgnoreCase) || v == "1" || v.Equals("True", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Invariant culture makes numbers written into the CSV tables use '.' and no grouping, whatever
  /// the machine's culture, so a decimal comma never splits a cell.
  /// </summary>
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  static string F(double v, string f = "0.##") { return v.ToString(f, Inv); }

  /// <summary>
  /// Height limits in metres for SDC 1, 2 and 3, indexed by sdc − 1. A 0 entry means the system is
  /// not permitted in that category. Example: ConcreteIntermediateMomentFrame in SDC 2 gives 18 m.
  /// </summary>
  private static readonly Dictionary<LateralSystemType, double[]> Hmax = new Dictionary<LateralSystemType, double[]>
  {
    { LateralSystemType.ConcreteSpecialMomentFrame, new double[] { 100, 70, 50 } },
    { LateralSystemType.ConcreteIntermediateMomentFrame, new double[] { 21, 18, 0 } },
    { LateralSystemType.ConcreteOrdinaryMomentFrame, new double[] { 10.5, 0, 0 } },
    { LateralSystemType.SteelSpecialMomentFrame, new double[] { 120, 100, 80 } },
    { LateralSystemType.SteelIntermediateMomentFrame, new double[] { 28, 21, 0 } },
    { LateralSystemType.SteelOrdinaryMomentFrame, new double[] { 10.5, 0, 0 } },
    { LateralSystemType.SteelConcentricBraced, new double[] { 15, 10.5, 0 } },
    { LateralSystemType.SteelSpecialConcentricBraced, new double[] { 50, 50, 50 } },
    { LateralSystemType.SteelEccentricBraced, new double[] { 50, 50, 50 } },
    { LateralSystemType.SteelBucklingRestrainedBraced, new double[] { 50, 50, 50 } },
    { LateralSystemType.ConcreteSpecialShearWall, new double[] { 50, 50, 50 } },
    { LateralSystemType.ConcreteOrdinaryShearWall, new double[] { 15, 10.5, 0 } },
    { LateralSystemType.DualSpecialMomentFrameSpecialShearWall, new double[] { 200, 200, 200 } },
    { LateralSystemType.DualIntermediateMomentFrameSpecialShearWall, new double[] { 50, 35, 21 } },
    { LateralSystemType.DualSpecialMomentFrameSCBF, new double[] { 200, 200, 200 } },
    { LateralSystemType.DualSpecialMomentFrameEBF, new double[] { 200, 200, 200 } },
    { LateralSystemType.BearingWallConcreteSpecial, new double[] { 50, 50, 50 } },
    { LateralSystemType.BearingWallConcreteOrdinary, new double[] { 15, 10.5, 0 } }
  };
}

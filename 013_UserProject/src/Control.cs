/*
 * Reads an architectural drawing (DXF, or DWG converted through the CAD host), turns it into a
 * Building and writes an ETABS model from it, then prepares that model for analysis. Run calls
 * Model, which picks one of two routes: structural S- layers in the drawing, or columns and walls
 * drawn over the plan and passed in as form text (LegacyAssemble). Both routes meet in Finish and
 * then Tail. Tail draws a CAD preview, has Write build the ETABS objects, builds the report and,
 * when writing, runs analysis preparation and publishes values for later controls. The cSapModel,
 * kept in kN-m-°C units, and a notes list that Report turns into messages are shared across these
 * steps. Write must save under the new project name before it clears geometry, so every later save
 * lands on that project file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// مدل‌سازیِ خودکار — ورودی تنها نقشهٔ معماری (DXF/DWG).
/// پیش‌نمایش در اتوکد، ساختِ مدلِ ایتبس و آماده‌سازیِ تحلیل.
/// </summary>
public class Control : IControl
{
	/// <summary>
	/// The version string is shown in the first log line of Run.
	/// </summary>
	public const string Version = "1.14.0";

	/// <summary>
	/// Run always passes write = true, so Tail saves the project, runs AnalysisPrep and publishes
	/// beam roles and story values.
	/// </summary>
	public ControlResult Run(ControlContext ctx)
	{
		ctx.Log("مدل‌سازیِ خودکار " + Version + " — پیش‌نمایش، ساختِ مدل و آماده‌سازیِ تحلیل");
		return Model(ctx, true);
	}

	private ControlResult Model(ControlContext ctx, bool write)
	{
		// Spaces and surrounding double quotes are stripped from the path before the existence
		// check. A quoted path therefore still resolves.
		string drawing = (ctx.GetText("ArchDrawing", "")).Trim().Trim('"');
		if (drawing.Length == 0 || !File.Exists(drawing))
			return ControlResult.Failed("نقشهٔ معماری انتخاب نشده یا پیدا نشد: " + drawing + " — با دکمهٔ «📂 انتخاب فایل» انتخابش کنید.");

		DxfFile dxf;
		// ToDxf throws InvalidOperationException when the CAD host cannot open or convert a DWG,
		// and that becomes a failed result here. Exceptions of other types from reading the DXF
		// are not caught.
		try { dxf = DxfFile.Read(ToDxf(ctx, drawing)); }
		catch (InvalidOperationException ex) { return ControlResult.Failed(ex.Message); }

		// ── نقشهٔ لایه‌بندی‌شدهٔ سازه ──
		if (StructLayers.Present(dxf))
			return Finish(ctx, write, dxf, true);
		// With Standalone set and no structural layers found, the run fails here instead of
		// falling back to the drawn-plan route. Messages about parts drawn on foreign layers are
		// attached to help locate misnamed layers.
		if (StructLayers.Standalone)
		{
			var fail = ControlResult.Failed("در نقشه هیچ ستون، تیر یا دیوارِ برشی روی لایه‌های سازه (S-COLUMN، S-BEAM-…، S-SHEARWALL) پیدا نشد. نقشه را روی لایه‌های قالب بکشید (صفحهٔ «نقشه» ← «باز کردن قالب لایه‌ها» و «راهنمای لایه‌ها») و نامِ لایه‌ها را وارسی کنید؛ مثلاً S_COLUMN با خطِ زیر خوانده نمی‌شود.");
			foreach (var m in StructLayers.ForeignParts(dxf)) fail.AddMessage(m);
			return fail;
		}
		// ── نقشهٔ خام و ترسیم روی پلان: روشِ قدیمی ──
		return Finish(ctx, write, dxf, false);
	}

	/// <summary>
	/// بخشِ مشترکِ مسیرهای معماری: سقف، ابعاد، ساختِ مدل و گزارش.
	/// </summary>
	private ControlResult Finish(ControlContext ctx, bool write, DxfFile dxf, bool layered)
	{
		// Inputs reads every load-related form field once. Any field that was zero and replaced by
		// a default is listed in li.Defaulted, which is reported at the end of Finish.
		var li = Inputs(ctx);
		string slabSystem = SlabSystem(ctx.GetText("SlabSystem", ""));

		Building b;
		List<StoryDef> defs;
		Template tpl;
		cSapModel sap;
		// A positive MaxSpanOverride wins. Zero or a negative value falls back to the code limit
		// for the chosen slab system.
		double maxSpan = ctx.GetNumber("MaxSpanOverride", 0.0) > 0 ? ctx.GetNumber("MaxSpanOverride", 0.0) : Codes.MaxSpan(slabSystem);

		if (layered) {
			// Sheets come from S- layers. Walls without their own thickness get DefaultWallT,
			// which is 0.25 m when the field is absent.
			var sheets = StructLayers.Read(dxf, ctx.GetNumber("DefaultWallT", 0.25), ctx.Log);
			if (sheets.Count == 0)
				return ControlResult.Failed("لایه‌های سازه (S-*) در نقشه هست ولی شیتی خوانده نشد — نشانِ S-ORIGIN و برچسبِ S-STORY را وارسی کنید.");

			// ── اصلاحاتِ فرم پیش از ساختِ مدل ──
			var applied = StructFixes.Apply(sheets, ctx.GetText("Fixes", ""), ctx.Log);

			// Units are set to kN, m and °C before the template is read, so every value read or
			// written afterwards is in those units.
			sap = (cSapModel)ctx.Etabs.SapModel;
			sap.SetPresentUnits(eUnits.kN_m_C);
			tpl = Template.Read(sap, ctx.Log);
			tpl.Sem = TemplateSemantics.Read(sap, ctx.Etabs, ctx.Log);
			// مقطعِ خیالی نمی‌سازیم.
			if (tpl.Frames.Count == 0)
				return ControlResult.Failed("فایلِ ایتبس هیچ مقطعِ مستطیلیِ بتنی ندارد. مقطع‌های ستون و تیر را در فایلِ قالب تعریف کنید — برنامه مقطعِ خیالی نمی‌سازد.");

			// پنجره‌های نقشهٔ معماری (لایه‌های غیرِ S-) — برای کسرِ بارِ دیوارِ نما.
			var facadeWindows = new List<Seg>();
			// Reading windows is optional: any exception is only logged, and the model is still
			// built with no window deductions.
			try
			{
				// A copy of the drawing is built without S- layer entities, so only architectural
				// geometry is read. Blocks and header are copied so block references and drawing
				// settings still resolve.
				var plan = new DxfFile();
				plan.Entities.AddRange(dxf.Entities.Where(e => !(e.Layer ?? "").Trim().ToUpperInvariant().StartsWith("S-")));
				foreach (var kv in dxf.Blocks) plan.Blocks[kv.Key] = kv.Value;
				foreach (var kv in dxf.Header) plan.Header[kv.Key] = kv.Value;
				// Skipped sheet numbers are discarded and the reader's log output is suppressed.
				// Each window segment is shifted by its sheet origin so it lands in the same
				// coordinates as the structural sheets.
				foreach (var p in PlanReader.ReadSheets(plan, new List<int>(), s0 => { }))
					facadeWindows.AddRange(p.Walls.Where(w => w.IsWindow).Select(w => new Seg(w.A + p.Origin, w.B + p.Origin)));
				if (facadeWindows.Count > 0) ctx.Log(facadeWindows.Count + " پنجره از نقشهٔ معماری برای کسرِ بارِ دیوارِ نما خوانده شد.");
			}
			catch (Exception ex) { ctx.Log("خواندنِ پنجره‌های نقشهٔ معماری نشد: " + ex.Message); }

			try
			{
				// Story heights default to 3.2 m. An InvalidOperationException from assembly
				// becomes a failed result, while other exceptions propagate.
				b = LayeredBuilding.Assemble(sheets,
					ctx.GetNumber("FirstStoryHeight", 3.2), ctx.GetNumber("TypicalStoryHeight", 3.2),
					li, tpl, ctx.GetText("DefaultColumn", ""), maxSpan, ctx.Log, facadeWindows);
			}
			catch (InvalidOperationException ex) { return ControlResult.Failed(ex.Message); }
			defs = b.Stories.Select(s => s.Def).ToList();
			b.Notes.AddRange(StructLayers.LastWarnings);
			b.Notes.AddRange(applied);
			// Sheet is 1-based, so sheets[Sheet - 1] gives the label of the sheet behind each
			// story, listed as Name=Label pairs.
			b.Notes.Add("از نقشهٔ لایه‌بندی‌شدهٔ سازه ساخته شد — شیتِ هر تراز از برچسب‌های S-STORY (و تکرارِ شیتِ تیپ تا تعدادِ طبقهٔ فرم): "
				+ string.Join("، ", b.Stories.Select(s => s.Def.Name + "=" + sheets[s.Def.Sheet - 1].Label)) + ".");
			if (facadeWindows.Count > 0)
				b.Notes.Add(facadeWindows.Count + " پنجرهٔ نقشهٔ معماری از بارِ دیوارِ نمای همان لبه کم شد (طول × «ارتفاعِ پنجره» ِ فرم)؛ لبه‌های بی‌پنجره با «سهمِ بازشوِ نما» ِ فرم.");
			// This note is added only when the form gives no facade opening share and the drawing
			// supplied no windows. In that case facade walls carry full load.
			if (li.FacadeOpeningPct <= 0 && facadeWindows.Count == 0)
				b.Notes.Add("دیوارِ نما بی‌کسرِ پنجره بار شد (محافظه‌کارانه) — پنجره‌ای در نقشهٔ معماری پیدا نشد؛ «سهمِ بازشوِ نما» را در فرم بدهید.");
		} else {
			// LegacyAssemble sets all four out values only on success. A non-null result is a
			// failure that is returned as-is.
			var fail = LegacyAssemble(ctx, dxf, li, maxSpan, out b, out defs, out tpl, out sap);
			if (fail != null) return fail;
		}

		if (li.Defaulted.Count > 0)
			b.Notes.Add("⚠ در فرم صفر بود و پیش‌فرض به کار رفت: " + string.Join("، ", li.Defaulted) + " — عددِ پروژه را وارد کنید.");

		return Tail(ctx, write, b, defs, tpl, sap, li, maxSpan, slabSystem, !layered);
	}

	/// <summary>
	/// مسیرِ قدیمی: ستون‌ها، دیوارها و تیرهای کشیده‌شده روی پلانِ معماری؛ طبقات از فرم.
	/// خطا را برمی‌گرداند، وگرنه null.
	/// </summary>
	private ControlResult LegacyAssemble(ControlContext ctx, DxfFile dxf, LoadInputs li, double maxSpan,
		out Building b, out List<StoryDef> defs, out Template tpl, out cSapModel sap)
	{
		// Out parameters must be assigned before any early return, so they start as null here.
		b = null; defs = null; tpl = null; sap = null;
		string layout = ctx.GetText("Layout", "").Trim();
		var pl = PlanLayout.Parse(layout);
		if (pl.Columns.Count == 0 && pl.Walls.Count == 0) {
			// Layout text that contains column or wall markers but parses to nothing means the
			// data was damaged on the way. The first 120 characters are echoed to help diagnose
			// it.
			if (layout.Contains("C=") || layout.Contains("W="))
				return ControlResult.Failed("ستون‌ها و دیوارهای کشیده‌شده به پلاگین رسید ولی خوانده نشد (داده در راه خراب شده). یک بار دیگر «🖱 ترسیم روی پلان» را باز و «تایید» کنید. داده: " + (layout.Length > 120 ? layout.Substring(0, 120) + "…" : layout));
			return ControlResult.Failed("هنوز ستون یا دیواری روی پلان کشیده نشده. دکمهٔ «🖱 ترسیم روی پلان» را بزنید، ستون‌ها و دیوارهای برشی را بکشید و «تایید» کنید.");
		}
		var skipped = new List<int>();
		// Sheets are keyed by their number. Two sheets with the same number would make
		// ToDictionary throw.
		var sheets = PlanReader.ReadSheets(dxf, skipped, ctx.Log).ToDictionary(s => s.Number);
		if (sheets.Count == 0)
			return ControlResult.Failed("در نقشهٔ معماری پلانی پیدا نشد.");
		if (skipped.Count > 0)
			ctx.Log("شیت‌های ضربدری کنار گذاشته شدند: " + string.Join("، ", skipped));

		// The plan layout names the sheet its columns were drawn on. If that sheet is absent the
		// drawing no longer matches the layout.
		int refSheet = pl.Sheet;
		if (!sheets.ContainsKey(refSheet))
			return ControlResult.Failed("شیتی که ستون‌ها روی آن کشیده شده‌اند (شیتِ " + refSheet + ") در این نقشه نیست — نقشه عوض شده؟ دوباره روی پلان بکشید.");

		// همکف: از نقشه، وگرنه مثلِ تیپ
		int groundSheet = (int)ctx.GetNumber("GroundSheet", 0);
		// A GroundSheet of 0, or one not in the drawing, makes the ground floor use the reference
		// sheet.
		if (!sheets.ContainsKey(groundSheet)) groundSheet = refSheet;

		// ستون‌ها و دیوارها از روی پلان
		int id = 1;
		// Ids run from 1 and angles are converted from degrees to radians. A column counts as
		// sized only when both B and H are positive; otherwise it is a bare point.
		var cols = pl.Columns.Select(c => new Column { Id = id++, C = new P(c.X, c.Y), B = c.B, H = c.H, Ang = c.AngDeg * Math.PI / 180, Sized = c.B > 0 && c.H > 0 }).ToList();
		id = 1;
		var defT = ctx.GetNumber("DefaultWallT", 0.25);
		// A wall with zero or negative thickness takes the form default (0.25 m when absent).
		var walls = pl.Walls.Select(w => new ShearWall { Id = id++, A = new P(w.X1, w.Y1), B = new P(w.X2, w.Y2), T = w.T > 0 ? w.T : defT }).ToList();
		var beams = pl.Beams.Select(bm => new Seg(new P(bm.X1, bm.Y1), new P(bm.X2, bm.Y2))).ToList();
		ctx.Log("روی پلانِ شیتِ " + refSheet + ": ستون " + cols.Count + "، دیوار برشی " + walls.Count + "، تیرِ کاربر " + beams.Count);

		// The form gives story count and heights. Each story's sheet comes from SheetMap, falling
		// back to the reference sheet.
		defs = Stories(ctx, sheets.Keys.ToList(), refSheet);
		sap = (cSapModel)ctx.Etabs.SapModel;
		sap.SetPresentUnits(eUnits.kN_m_C);
		ctx.Log("واحدِ ایتبس روی kN-m گذاشته شد.");
		tpl = Template.Read(sap, ctx.Log);
		tpl.Sem = TemplateSemantics.Read(sap, ctx.Etabs, ctx.Log);
		// مقطعِ خیالی نمی‌سازیم.
		if (tpl.Frames.Count == 0)
			return ControlResult.Failed("فایلِ ایتبس هیچ مقطعِ مستطیلیِ بتنی ندارد. مقطع‌های ستون و تیر را در فایلِ قالب تعریف کنید — برنامه مقطعِ خیالی نمی‌سازد.");

		string jd = ctx.GetText("JoistDirection", "");
		// The joist direction is chosen by text: anything containing X gives "X", else anything
		// containing Y gives "Y", otherwise "auto". For example, "X,Y" resolves to X.
		b = Building.Assemble(sheets, refSheet, groundSheet, defs, cols, walls, beams,
			maxSpan, li, tpl, jd.Contains("X") ? "X" : (jd.Contains("Y") ? "Y" : "auto"),
			ctx.GetText("DefaultColumn", ""), ctx.Log);

		if (li.GroundIsParking)
		{
			// پارکینگِ همکف: شمارشِ خودرو و ارتفاعِ آزاد زیرِ عمیق‌ترین تیرِ ترازِ اوّل
			var raster = b.Resample(b.Ground);
			var blocked = b.Ground.Stairs.Select(s => s.Box).Concat(b.Ground.Shafts).ToList();
			b.Parking = Parking.Count(raster, blocked, cols, walls, ctx.GetNumber("ColumnFinishCm", 7) / 100, b.Ground.OutsideZones);
			// Clear height is the first story height minus the deepest non-None first-level beam.
			// A beam whose section is not in the template counts as depth 0.
			double firstH = defs.Count > 0 ? defs[0].Height : 0;
			var firstBeams = b.Stories.Count > 0 ? b.Stories[0].Beams.Where(x => !x.IsNone).ToList() : new List<Beam>();
			var frames = tpl.Frames;
			double deepest = firstBeams.Select(x => frames.Where(f => f.Name == x.Section).Select(f => f.Depth).DefaultIfEmpty(0).First()).DefaultIfEmpty(0).Max();
			// The required clear height is 2.2 m for up to three cars and 2.4 m otherwise.
			// Example: a 3.2 m story with a 0.9 m beam gives 2.3 m, which warns when five cars are
			// counted.
			double need = b.Parking.Cars <= 3 ? 2.2 : 2.4;
			if (firstH - deepest < need && b.Stories.Count > 0)
				b.Stories[0].Warnings.Add(new Warning(new P(0, 0), string.Format(CultureInfo.InvariantCulture, "ارتفاعِ آزادِ پارکینگ زیرِ عمیق‌ترین تیر {0:0.00} متر < {1:0.00} — {2}-۱",
					firstH - deepest, need, "مبحث ۴ ویرایش ۱۳۹۶ بند ۴-۵-۱۰-۲")));
		}
		return null;
	}

	/// <summary>
	/// بخشِ مشترک: پیش‌نمایشِ اتوکد، جدولِ ساختمان، ساختِ مدل و آماده‌سازیِ تحلیل.
	/// هر دو مسیرِ ورودی (نقشهٔ لایه‌بندی‌شده و ترسیم روی پلان) به یک مدلِ پارامتریک می‌رسند.
	/// </summary>
	private ControlResult Tail(ControlContext ctx, bool write, Building b,
		List<StoryDef> defs, Template tpl, cSapModel sap,
		LoadInputs li, double maxSpan, string system, bool legacy)
	{
		// The file name depends on write, and a null output folder falls back to the temp folder.
		string drawing = Path.Combine(ctx.OutputFolder ?? Path.GetTempPath(), write ? "automodel-built.dwg" : "automodel-preview.dwg");
		string drawErr = null;
		// A preview failure must not stop the ETABS build. The inner exception message is kept for
		// the report, and a failed SaveAs of the preview is only logged.
		try {
			Drawing.Preview(ctx.Cad, b, tpl);
			try { ctx.Cad.SaveAs(drawing); } catch (Exception ex) { ctx.Log("ذخیرهٔ پیش‌نمایش: " + ex.Message); }
		} catch (Exception ex) {
			drawErr = (ex.InnerException ?? ex).Message;
			ctx.Log("⚠ نقشهٔ پیش‌نمایش در اتوکد ساخته نشد (" + drawErr + ") — ساختِ مدلِ ایتبس ادامه می‌یابد.");
			drawing = "(ساخته نشد)";
		}

		var built_notes = new List<string>();
		// Basement decisions are made before Write, and their notes join the same list Write
		// appends to.
		BasementRules.Decide(ctx, b, SlabSystem(ctx.GetText("SlabSystem", "")), built_notes);
		// projectPath stays null when not writing; Write returns the saved project path.
		string projectPath = write ? Write(sap, b, tpl, ctx, built_notes) : null;

		var rep = Report(b, write, drawing, built_notes, maxSpan, system);
		// The extra hint about AutoCAD being busy appears only when the error text contains a
		// "busy" word.
		if (drawErr != null) rep.AddMessage("⚠ نقشهٔ پیش‌نمایش ساخته نشد، چون اتوکد جواب نداد: " + drawErr + (drawErr.Contains("busy") || drawErr.Contains("مشغول") ? " — اتوکد مشغول بود (تازه باز شده، دستوری در جریان، یا پنجره‌ای منتظرِ پاسخ). مدلِ ایتبس کامل ساخته شد؛ برای پیش‌نمایش، وقتی اتوکد آزاد است دوباره اجرا کنید." : " — مدلِ ایتبس کامل ساخته شد."));

		if (write)
		{
			// Prep inputs take the form values, then story names and soil flags from the assembled
			// building. SoilQuake needs soil loads, a seismic soil and a positive DeltaK.
			var pi = PrepInputsOf(ctx);
			pi.BaseStory = b.BaseStoryName; pi.RoofStory = b.RoofStoryName;
			pi.PenthouseStories = new List<string>(b.PenthouseStoryNames);
			pi.HasSoil = b.Stories.Any(s => s.SoilLoads.Count > 0);
			pi.SoilQuake = pi.HasSoil && b.Soil != null && b.Soil.Seismic && b.Soil.DeltaK > 0;
			AnalysisPrep.Run(sap, ctx, pi, rep);
			// تیرهای داخلِ دیوار ← مقطعِ None
			NullInWallBeams(sap, ctx, rep);
			// NullInWallBeams runs before this save so the None sections are stored. Beam roles
			// are published afterwards from the saved state.
			SaveProject(sap, projectPath);
			PublishForControls(b, defs, rep);
			PublishBeamRoles(sap, ctx, rep);
		}
		// Every message starting with the warning sign counts as hard. Any hard message, or a
		// report already failing, turns the status into "warning".
		int hard = rep.Messages.Count(m => m.StartsWith("⚠"));
		if (hard > 0 || !rep.Passed)
		{
			rep.Passed = false;
			rep.Set("Status", "warning");
			// The summary gains at most three hard messages, each with the sign stripped and cut
			// to 140 characters plus an ellipsis.
			if (hard > 0)
				rep.Summary = rep.Summary.TrimEnd('.') + "، " + hard + " نکتهٔ ⚠ برای وارسی: " +
					string.Join(" | ", rep.Messages.Where(m => m.StartsWith("⚠")).Take(3).Select(m => { string z = m.TrimStart('⚠', ' '); return z.Length > 140 ? z.Substring(0, 140) + "…" : z; }));
		}

		// یافته‌های فایلِ قالب در گزارش
		foreach (var f in tpl.Sem.Findings) rep.AddMessage("قالب: " + f);
		// The template's load pattern and combination tables are appended after all other tables.
		rep.AddTable(tpl.Sem.PatternTable());
		rep.AddTable(tpl.Sem.ComboTable());
		return rep;
	}

	/// <summary>
	/// طبقهٔ پایه، خرپشته‌ها و تعدادِ طبقات برای کنترل‌های بعدی در خروجیِ گزارش.
	/// </summary>
	private static void PublishForControls(Building b, List<StoryDef> defs, ControlResult rep)
	{
		// Without story definitions nothing is published.
		if (defs == null || defs.Count == 0) return;
		var ord = defs.OrderBy(d => d.Elev).ToList();
		// bsi is -1 when the base story is unnamed or not found, so Skip(0) keeps every story.
		// Example: stories B1, Story1, Story2 with base B1 give above = Story1, Story2.
		int bsi = string.IsNullOrEmpty(b.BaseStoryName) ? -1 : ord.FindIndex(d => d.Name == b.BaseStoryName);
		var above = ord.Skip(bsi + 1).ToList();          // طبقاتِ بالای پایه
		if (above.Count == 0) return;                    // هیچ طبقه‌ای نیست (پایه = آخرین طبقه)
		// The value published as BaseStoryName is the first story above the base, not the base
		// itself.
		rep.Set("BaseStoryName", above[0].Name);
		// Published from the model's derived penthouse set.
		string pent = b.PenthouseStoryNames.Count == 0 ? null : string.Join(",", b.PenthouseStoryNames);
		// The same comma-joined penthouse names go under two keys, or "(none)" when there are
		// none.
		rep.Set("IgnoreStory", pent ?? "(none)");
		rep.Set("TrussFloorName", pent ?? "(none)");
		// طبقاتِ بی‌خرپشته
		rep.Set("FloorCount", above.Count(d => !b.PenthouseStoryNames.Contains(d.Name)));
	}

	/// <summary>
	/// تیرِ داخلِ دیوار: مقطعِ None.
	/// </summary>
	private static void NullInWallBeams(cSapModel sap, ControlContext ctx, ControlResult rep)
	{
		try
		{
			// Beam roles are read back from the ETABS model itself. Beams already marked are left
			// alone, and SetSection returning 0 counts as done.
			var roles = BeamRoles.Detect(sap, ctx.Log);
			int done = 0, failed = 0;
			foreach (var bm in roles.Beams.Where(x => x.InWall && !x.Marked))
				if (sap.FrameObj.SetSection(bm.Name, "None") == 0) done++; else failed++;
			// A message is added only when at least one beam was attempted, and failures add a
			// warning-sign part.
			if (done + failed > 0) rep.AddMessage("تیرهای داخلِ دیوار ← مقطعِ None: " + done + " تیر" + (failed > 0 ? "؛ ⚠ " + failed + " تیر نشد" : "") + ".");
		}
		catch (Exception ex) { ctx.Log("تیرهای داخلِ دیوار ← None: " + ex.Message); }
	}

	private static void PublishBeamRoles(cSapModel sap, ControlContext ctx, ControlResult rep)
	{
		try
		{
			// Roles are detected again from the saved model, so they reflect the None sections set
			// earlier. With no beams nothing is published.
			var roles = BeamRoles.Detect(sap, ctx.Log);
			if (roles.Beams.Count == 0) return;
			rep.Set("AutoPerimeterBeamLabels", roles.PerimeterLabels());
			rep.Set("AutoExcludedBeamLabels", roles.IgnoredLabels());
			// The excluded and ignored keys get the same label list.
			rep.Set("AutoIgnoredBeamLabels", roles.IgnoredLabels());
			rep.Set("AutoEquilibriumBeams", roles.EquilibriumNames());
			rep.Set("AutoEquilibriumReasons", string.Join("\n", roles.EquilibriumLines().ToArray()));
			rep.AddTable(roles.Table());
			// A beam counts as an equilibrium-torsion candidate when its Equilibrium reason is
			// non-null.
			int eq = roles.Beams.Count(x => x.Equilibrium != null);
			rep.AddMessage("نقشِ تیرها (خودکار): پیرامونی " + roles.Beams.Count(x => x.Perimeter) + "، داخلِ دیوار " + roles.Beams.Count(x => x.InWall) + "، نامزدِ پیچشِ تعادلی " + eq + " — دریفت، ۲۵٪ و پیچش با کادرِ خالی همین‌ها را از مدل برمی‌دارند.");
			foreach (var n in roles.Notes) rep.AddMessage(n);
		}
		catch (Exception ex) { ctx.Log("نقشِ تیرها: " + ex.Message); }
	}

	/// <summary>
	/// کلیدِ یکتای یک پیر: همهٔ تکه‌های یک دیوار (با همان دو سر) یک نام می‌گیرند،
	/// مستقل از جهتِ کشیدنِ دیوار.
	/// </summary>
	private static string WallKey(P a, P b)
	{
		// Both ends are rounded to 0.01 m with invariant culture, so pieces that agree to the
		// centimetre share a key.
		string s = a.X.ToString("0.00", CultureInfo.InvariantCulture) + "," + a.Y.ToString("0.00", CultureInfo.InvariantCulture);
		string t = b.X.ToString("0.00", CultureInfo.InvariantCulture) + "," + b.Y.ToString("0.00", CultureInfo.InvariantCulture);
		// Ordinal ordering puts the smaller string first, so A-B and B-A give the same key.
		// Example: (1,2)-(0,0) gives "0.00,0.00;1.00,2.00".
		return string.CompareOrdinal(s, t) > 0 ? t + ";" + s : s + ";" + t;
	}

	private static string Write(cSapModel sap, Building b, Template tpl, ControlContext ctx, List<string> notes)
	{
		// اوّل از فایل نمونه «Save As» با نام پروژه؛ همهٔ تغییرات روی همان فایل می‌رود
		// (فایلِ نمونه دست نمی‌خورد).
		string projectPath = SaveAsProject(sap, ctx);

		// Geometry is cleared only after SaveAsProject has moved the model to the project path.
		// The save that follows stores the emptied model there before the model is unlocked.
		EtabsBuilder.ClearGeometry(sap, ctx.Log);
		SaveProject(sap, projectPath);
		sap.SetModelIsLocked(false);
		// پس از بازکردنِ قفل، واحدها دوباره روی kN-m
		sap.SetPresentUnits(eUnits.kN_m_C);
		// ETABS stories are defined from the building's story list before any object is placed at
		// their elevations.
		EtabsBuilder.SetStories(sap, b.Stories.Select(s => s.Def).ToList());

		// The fallback span is the building's joist span when positive. Otherwise it is the
		// longest non-None grid beam span, or 5 m when there are no such beams.
		double slabSpan = b.JoistSpan > 0 ? b.JoistSpan : b.GridBeams.Where(x => !x.IsNone).Select(x => x.Span).DefaultIfEmpty(5).Max();
		// سقفِ هر چشمه از نقشه (اگر در نقشه آمده)، وگرنه انتخابِ فرم.
		string formSys = SlabSystem(ctx.GetText("SlabSystem", ""));
		var allZones = b.Stories.SelectMany(s => s.Zones).ToList();
		// Zone systems that differ from the form choice (ignoring case) are listed once each in
		// the note below.
		var overridden = allZones.Where(z => z.System != null && !string.Equals(z.System, formSys, StringComparison.OrdinalIgnoreCase))
			.Select(z => z.System).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		if (overridden.Count > 0) notes.Add("توجه (تفاوت فرم و نقشه): در نقشهٔ DXF چشمه‌هایی با سقف «" + string.Join("، ", overridden) + "» کشیده شده که با انتخاب فرم («" + formSys + "») متفاوت است؛ سقف چشمه‌های لایه‌بندی‌شده از نقشه حفظ شد و انتخاب فرم برای چشمه‌های بدون لایه اعمال گردید.");
		// Per-zone spans are used only when some zone carries its own joist angle or system.
		// Otherwise every group uses the single slab span.
		bool layeredZones = allZones.Any(z => !double.IsNaN(z.JoistDeg) || z.System != null);

		var areaByKind = new Dictionary<string, AreaProp>();
		// Zones are grouped by their own system, or the form system when none is set. The SlabProp
		// field is honoured only for the form system's group.
		foreach (var g in allZones.GroupBy(z => z.System ?? formSys))
		{
			// مقطعِ هر سقف از بیشترین دهانهٔ چشمه‌هایش (یا دهانهٔ تیرها، اگر چشمه‌ها لایه‌بندی نشده‌اند).
			double maxSpan = layeredZones ? g.Max(z => ZoneSpan(z, b.JoistAngleDeg, g.Key)) : slabSpan;
			var prop = tpl.PickSlab(g.Key == formSys ? ctx.GetText("SlabProp", "") : "", g.Key, maxSpan, notes);
			areaByKind[g.Key] = prop;
			// A null property is still stored, so zones of that kind are skipped later when areas
			// are created.
			if (prop == null) { notes.Add("هیچ مقطعِ سقفی برای «" + g.Key + "» در فایل نبود — آن چشمه‌ها ساخته نشدند."); continue; }
			AddBlockWeight(prop, g.Key, ctx.GetNumber("BlockDensity", 600), g.ToList(), notes);
		}
		// سقفِ مبنا: ضخیم‌ترین مقطع؛ قابِ خمشی یا دوگانه از فرم.
		var primary = areaByKind.Where(kv => kv.Value != null).OrderByDescending(kv => kv.Value.Thickness).FirstOrDefault();
		AreaProp slab = primary.Value;
		// Moment-frame rules apply if either direction's lateral system text names a moment frame
		// or a dual system.
		bool momentFrame = new[] { ctx.GetText("LateralSystemX", ""), ctx.GetText("LateralSystemY", "") }
			.Any(s => s.Contains("قاب خمشی") || s.Contains("دوگانه"));
		// These three checks run before the object loop, so upgraded beam sections are the ones
		// created in ETABS.
		BeamsNotShallowerThanSlab(slab, primary.Key, momentFrame, b, tpl, notes);
		ColumnMinForOrdinaryFrames(ctx, b, tpl, notes);
		WallsForChosenSystem(ctx, b, notes);

		// ── شبکهٔ پلان (محورها) ──
		WriteGrids(sap, b.Grids, notes);
		// The first diaphragm in the template is used. If there is none, a rigid D1 is created,
		// and if that fails too the areas get no diaphragm.
		string dName = tpl.Diaphragms.FirstOrDefault();
		if (dName == null && sap.Diaphragm.SetDiaphragm("D1", false) == 0) { dName = "D1"; notes.Add("دیافراگمِ صلبِ D1 ساخته شد."); }

		var pat = new Dictionary<string, string>();
		// Load patterns are cached per role and per value band, values below 5 or at least 5.
		// Example: L=2 and L=3 share the "L<5" pattern, while L=5 uses "L>=5".
		Func<string, double, string> patternFor = (role, v) =>
		{
			string key = role + (v < 4.999999 ? "<5" : ">=5"); string n;
			if (!pat.TryGetValue(key, out n)) { n = tpl.Pattern(sap, role, v, notes); pat[key] = n; }
			return n;
		};

		int nC = 0, nW = 0, nB = 0, nNone = 0, nS = 0, nIns = 0;
		// هر دیوار به چند تکهٔ پوسته در طول و ارتفاع تقسیم می‌شود
		int wdL = Math.Max(1, (int)Math.Round(ctx.GetNumber("WallDivideL", 3))), wdH = Math.Max(1, (int)Math.Round(ctx.GetNumber("WallDivideH", 2)));
		int nFc = 0, nFb = 0, nFu = 0;
		var wpier = new Dictionary<string, string>();
		// Each story spans from the previous story's elevation to its own, starting at 0. This
		// relies on b.Stories being in ascending elevation order.
		double prevElev = 0; StoryModel prevModel = null;
		foreach (var sm in b.Stories)
		{
			double h = sm.Def.Elev;
			// Console zones are left out, so a point on a cantilever does not count as being on
			// slab for face alignment.
			List<SlabZone> smZones = sm.Zones.Where(z => z.Kind != "console" && z.Kind != "roofConsole").ToList();
			Func<P, bool> hasSlab = (q) => smZones.Any(zz => Geo.InPolygon(zz.Poly, q));
			var edgeShifted = new List<Tuple<Column, P>>(); // برای هم‌ترازیِ تیرهای لبه
			foreach (var c in sm.Columns)
			{
				// Columns without a section are skipped and no frame is created for them.
				if (c.Section == null) continue;
				string f = EtabsBuilder.Frame(sap, c.C, prevElev, c.C, h, c.Section);
				if (f != null) { nC++;
					// زاویهٔ ستون در پلان
					if (Math.Abs(c.Ang) > 1e-3) sap.FrameObj.SetLocalAxes(f, c.Ang * 180 / Math.PI);
					// هم‌ترازیِ وجهِ ستون با لبهٔ سقف، اگر این تراز سقف دارد
					P ec = smZones.Count > 0 ? FaceAlign.ColumnOffset(c, hasSlab) : new P(0, 0);
					edgeShifted.Add(Tuple.Create(c, ec));
					// An offset counts only when FaceAlign applies it. Offsets with both
					// components non-zero count as corner columns (nFc), all others as edge
					// columns (nFu).
					if (ec.Len > 1e-4 && FaceAlign.Apply(sap, f, ec, false) > 0) {
						if (Geo.Dist(ec, new P(0, 0)) > 0 && Math.Abs(ec.X) > 1e-4 && Math.Abs(ec.Y) > 1e-4) nFc++; else nFu++;
					}
				}
			}
			foreach (var w in sm.Walls)
			{
				if (w.Prop == null) continue;
				// دیوارِ حائل (با فشارِ خاک) جدا ساخته می‌شود
				var mate = sm.SoilLoads.FirstOrDefault(t => t.Item1 == w);
				if (mate == null || b.Soil == null)
				{
				var pn = EtabsBuilder.VerticalWalls(sap, w.A, w.B, prevElev, h, w.Prop, wdL, wdH);
				if (pn.Count > 0)
				{
					nW++;
					// Pier names P1, P2 and so on are handed out per WallKey. The same wall line
					// in every story, and all its shell pieces, share one pier.
					string key = WallKey(w.A, w.B), pier;
					if (!wpier.TryGetValue(key, out pier)) { pier = "P" + (wpier.Count + 1); wpier[key] = pier; sap.PierLabel.SetPier(pier); }
					foreach (var nm in pn) sap.AreaObj.SetPier(nm, pier);
				}
				}
				else
				{
					// دیوارِ حائل: نوارهای افقی، هر نوار با فشارِ سکون و لرزه‌ایِ خاک در عمقِ میانه‌اش؛
					// جهتِ بار از علامتِ سمتِ خاک.
					double sgn = Math.Sign(mate.Item2);
					// Each retaining wall gets its own pier named RW plus its id, defined once per
					// story it appears in.
					string pr = "RW" + w.Id;
					sap.PierLabel.SetPier(pr);
					double lx = w.B.X - w.A.X, ly = w.B.Y - w.A.Y, ll = Math.Sqrt(lx * lx + ly * ly);
					// The unit normal is the wall direction turned by 90°, with the sign of the
					// soil side picking which way. Example: a wall from (0,0) to (4,0) with
					// positive sign gives (0,-1), so the load pattern is HEYN.
					double nx = sgn * ly / ll, ny = -sgn * lx / ll;
					string ld = Math.Abs(nx) >= Math.Abs(ny) ? (nx > 0 ? "HEXP" : "HEXN") : (ny > 0 ? "HEYP" : "HEYN");
					// The story height is split into strips no taller than StripMax. The 1e-9
					// keeps an exact multiple from adding a strip. Example: 3.2 m with a 1.0 m
					// maximum gives 4 strips of 0.8 m.
					int sections = Math.Max(1, (int)Math.Ceiling((h - prevElev) / b.Soil.StripMax - 1e-9));
					bool any = false;
					for (int si = 0; si < sections; si++)
					{
						double z0 = prevElev + (h - prevElev) * si / sections, z1 = prevElev + (h - prevElev) * (si + 1) / sections;
						var pn = EtabsBuilder.VerticalWalls(sap, w.A, w.B, z0, z1, w.Prop, wdL, wdH);
						if (pn.Count == 0) continue;
						any = true;
						// Pressure is taken at the strip's mid-height depth below ground level.
						// Zero or negative pressure is not applied.
						double zm = b.Soil.ZGround - (z0 + z1) / 2.0;
						double atRest = b.Soil.AtRest(zm), q = b.Soil.Quake(zm);
						foreach (var nm in pn)
						{
							sap.AreaObj.SetPier(nm, pr);
							// At-rest pressure uses the cached "H" pattern. The seismic part uses
							// the directional pattern, which QuakeSoilPattern creates when
							// missing. Both are applied uniformly in local direction 3, signed
							// toward the soil side.
							if (atRest > 0) sap.AreaObj.SetLoadUniform(nm, patternFor("H", atRest), sgn * atRest, 3, false, "Local");
							if (q > 0 && QuakeSoilPattern(sap, ld)) sap.AreaObj.SetLoadUniform(nm, ld, sgn * q, 3, false, "Local");
						}
					}
					// A retaining wall counts once in nW if any strip was created.
					if (any) nW++;
				}
			}
			// تیر: با مقطعِ خودش (یا None) در ترازِ طبقه
			var createdBeamObjs = new Dictionary<Beam, string>();
			foreach (var bitem in sm.Beams)
			{
				// None beams are still created, with section "None", so loads can target them. A
				// beam with a null section is skipped.
				string useSection = bitem.IsNone ? "None" : bitem.Section;
				if (useSection == null) continue;
				// Beams are level at the top of the current story.
				string f = EtabsBuilder.Frame(sap, bitem.A, h, bitem.B, h, useSection);
				if (f != null) { createdBeamObjs[bitem] = f; if (bitem.IsNone) nNone++; else nB++;
					// تیرِ لبه هم‌بَرِ ستونِ جابه‌جاشده؛ بقیه با نقطهٔ درجِ ۸ = بالا-وسط (رویِ تیر هم‌ترازِ رویِ سقف)
					if (!bitem.IsNone)
					{
						// An edge beam follows the shifted column face when FaceAlign applies an
						// offset. Otherwise insertion point 8 puts the beam top at the frame line.
						P eo = FaceAlign.BeamOffset(bitem, hasSlab, edgeShifted);
						if (eo.Len > 1e-4 && FaceAlign.Apply(sap, f, eo, true) > 0) nFb++;
						else { double[] pR = new double[3], qR = new double[3];
							if (sap.FrameObj.SetInsertionPoint(f, 8, false, false, ref pR, ref qR) == 0) nIns++; }
					}
				}
			}
			// سقف
			foreach (var z in sm.Zones)
			{
				AreaProp prop;
				// Zones whose system found no slab property are not created.
				if (areaByKind.TryGetValue(z.System ?? formSys, out prop) && prop != null)
				{
					string ar = EtabsBuilder.Area(sap, z.Poly, h, prop.Name);
					// Local axes follow the zone's own joist angle or the building default, so
					// one-way slabs span the intended way.
					if (ar != null) { nS++; sap.AreaObj.SetLocalAxes(ar, double.IsNaN(z.JoistDeg) ? b.JoistAngleDeg : z.JoistDeg);
						if (dName != null) sap.AreaObj.SetDiaphragm(ar, dName);
						foreach (var kv in z.Loads) EtabsBuilder.AreaLoad(sap, ar, patternFor(kv.Key, kv.Value), kv.Value); }
				}
			}
			// رمپ: هر تکه دالِ توپرِ شیب‌دار با کف‌سازی و زندهٔ پارکینگ، بی‌دیافراگم
			foreach (var rm in sm.Ramps)
			{
				// Each piece is a four-corner sloped area between the previous and current
				// elevations. An empty result means the path line could not be cut across the ramp
				// floor.
				var pieces = Ramp.Pieces(rm.Item1, rm.Item2, prevElev, h);
				if (pieces.Count == 0) { notes.Add("⚠ رمپِ " + sm.Def.Name + ": مقطعِ عرضی از روی مسیر پیدا نشد — خطِ مسیر باید داخلِ کفِ رمپ باشد. ساخته نشد."); continue; }
				// مقطعِ دال از میانگینِ پهنای تکه‌ها
				double rrun = pieces.Sum(q => Ramp.PieceRun(q)), rspan = pieces.Average(q => q.Item3);
				AreaProp rslab = tpl.PickSlab("", "solid", Math.Max(1, rspan), notes);
				if (rslab == null) { notes.Add("⚠ مقطعِ دالِ توپر در فایل نبود — رمپِ " + sm.Def.Name + " ساخته نشد."); continue; }
				int nr = 0;
				foreach (var q in pieces)
				{
					double[] xs = q.Item1.Select(p => p.X).ToArray(), ys = q.Item1.Select(p => p.Y).ToArray();
					double[] zs = q.Item2.ToArray();
					string rn = "";
					// The ramp pieces are added directly by coordinates and get no diaphragm. They
					// take superimposed dead load and parking live load.
					if (sap.AreaObj.AddByCoord(4, ref xs, ref ys, ref zs, ref rn, rslab.Name, "", "Global") == 0)
					{
						nr++;
						EtabsBuilder.AreaLoad(sap, rn, patternFor("SD", b.RampSD), b.RampSD);
						EtabsBuilder.AreaLoad(sap, rn, patternFor("LP", Codes.LiveParking.Value), Codes.LiveParking.Value);
					}
				}
				if (nr == 0) { notes.Add("⚠ رمپِ " + sm.Def.Name + " در ایتبس ساخته نشد."); continue; }
				// تیرِ لبهٔ هر سرِ رمپ تا نزدیک‌ترین تیرهای همان تراز
				var top = new HashSet<bool>(); // سرهایی که تیرِ لبه گرفتند
				// Two ramp ends are checked. The true end uses the first piece's first two corners
				// at the previous story's level. The false end uses the last piece's corners 3 and
				// 2 at this story's level.
				foreach (var st in new[] { Tuple.Create(true, pieces[0].Item1[0], pieces[0].Item1[1]), Tuple.Create(false, pieces[pieces.Count - 1].Item1[3], pieces[pieces.Count - 1].Item1[2]) })
				{
					// On the first story there is no lower level model, so only the upper end is
					// handled.
					bool isTop = st.Item1; if (isTop && prevModel == null) continue;
					StoryModel ref_ = isTop ? prevModel : sm; double rz = isTop ? prevElev : h;
					P pA = st.Item2, pB = st.Item3;
					// From each corner a beam is searched outward along the edge line, up to 8 m.
					// Both sides must hit for an edge beam to be placed.
					var t = Ramp.HitBeam(ref_.Beams, pA, pA - pB, 8);
					var u = Ramp.HitBeam(ref_.Beams, pB, pB - pA, 8);
					if (t == null || u == null)
					{
						notes.Add("⚠ رمپِ " + sm.Def.Name + ": برای سرِ " + (isTop ? "پایین" : "بالا") + " (ترازِ " + ref_.Def.Name + ") در امتدادِ لبه‌اش تیری تا ۸ m پیدا نشد که تیرِ لبهٔ رمپ به آن برسد — این سر در ایتبس تکیه‌گاه ندارد. تیرِ تکیه‌گاه را در نقشه (S-BEAM-*) بکشید و دوباره اجرا کنید.");
						continue;
					}
					// The edge beam takes the first hit beam's section, or the second's when the
					// first has none.
					string sec = t.Item2.Section ?? u.Item2.Section;
					if (sec == null) { notes.Add("⚠ رمپِ " + sm.Def.Name + ": مقطعِ تیرِ لبه معلوم نشد — سرِ " + (isTop ? "پایین" : "بالا") + " بی‌تکیه‌گاه ماند."); continue; }
					int nbeams = 0;
					// The edge beam is made of three segments: from the hit beam to corner A,
					// across the edge, and from corner B to the other hit. Segments under 2 cm are
					// skipped.
					foreach (var p0 in new[] { Tuple.Create(t.Item1, pA), Tuple.Create(pA, pB), Tuple.Create(pB, u.Item1) })
						if (Geo.Dist(p0.Item1, p0.Item2) > 0.02 && EtabsBuilder.Frame(sap, p0.Item1, rz, p0.Item2, rz, sec) != null) { nbeams++; nB++; }
					if (nbeams > 0) top.Add(isTop);
					notes.Add(string.Format(CultureInfo.InvariantCulture, "رمپِ {0}: تیرِ لبهٔ سرِ {1} ({2}، {3}) در ترازِ {4}، {5:0.0} m، از تیرِ {6} تا تیرِ {7} — تکیه‌گاهِ رمپ.",
						sm.Def.Name, isTop ? "پایین" : "بالا", sec, nbeams + " تکه", ref_.Def.Name, Geo.Dist(t.Item1, u.Item1), t.Item2.Label, u.Item2.Label));
				}
				// سرهای بی‌تیرِ لبه که روی دال نمی‌نشینند گزارش می‌شوند
				foreach (var cap in Ramp.Ends(pieces))
				{
					bool isTop = cap.Item1; if (isTop && prevModel == null) continue;
					StoryModel on = isTop ? prevModel : sm;
					if (top.Contains(isTop)) continue;
					P probe = cap.Item2;
					if (!on.Zones.Any(zz => Geo.InPolygon(zz.Poly, probe)) ||
						on.Openings.Any(o => Geo.InPolygon(o, probe)))
						notes.Add("⚠ رمپِ " + sm.Def.Name + ": سرِ " + (isTop ? "پایین" : "بالا") + "ِ آن روی دالِ " + on.Def.Name + " نمی‌نشیند (" + (on.Openings.Any(o => Geo.InPolygon(o, probe)) ? "روی بازشو یا رمپِ دیگر" : "بیرون از دال") + ") — در ایتبس آویزان می‌ماند. جای رمپ را عوض کنید، یا دال/تیرِ تکیه‌گاه زیرِ آن سر بگذارید.");
				}
				// Slope is rise over total run in percent; for example, a 3 m rise over a 20 m run
				// is 15%. A path that turns more than 10° is labelled as curved.
				nS += nr; double slp = (h - prevElev) / rrun * 100.0; string turnTxt = Ramp.Turn(rm.Item2) > 10 ? string.Format(CultureInfo.InvariantCulture, " (منحنی، {0:0}° چرخش)", Ramp.Turn(rm.Item2)) : "";
				notes.Add(string.Format(CultureInfo.InvariantCulture, "رمپِ {0}{6}: دالِ {1}، {7} تکه، طولِ مسیر {8:0.0} m، شیبِ {2:0.#}٪، کف‌سازی {3:0.#} + زندهٔ پارکینگ {4:0.#} kN/m² ({5}); بی‌دیافراگم.", sm.Def.Name, rslab.Name, slp, b.RampSD, Codes.LiveParking.Value, Codes.LiveParking.Ref, turnTxt, nr, rrun));
				// Only slopes above 15% add a warning.
				if (slp > 15) notes.Add(string.Format(CultureInfo.InvariantCulture, "⚠ رمپِ {0}: شیبِ {1:0.#}٪ از ۱۵٪ بیشتر است — طولِ رمپ یا ضوابطِ معماریِ رمپِ پارکینگ را وارسی کنید.", sm.Def.Name, slp));
			}
			// بازشوها
			foreach (var op in sm.Openings) { string ar = EtabsBuilder.Area(sap, op, h, slab != null ? slab.Name : ""); if (ar != null) sap.AreaObj.SetOpening(ar, true); }
			// بارهای خطی و نقطه‌ای روی تیرها
			foreach (var ll in sm.Lines)
			{
				string box;
				// Line and point loads reach only beams created in this story, looked up by the
				// Beam object itself.
				if (createdBeamObjs.TryGetValue(ll.Target, out box))
					EtabsBuilder.LineLoad(sap, box, patternFor(ll.Role, ll.Role == "L" ? 5 : ll.Value), ll.Value, ll.RelA, ll.RelB);
			}
			foreach (var pl in sm.Points)
			{
				string box;
				if (createdBeamObjs.TryGetValue(pl.Target, out box))
					sap.FrameObj.SetLoadPoint(box, patternFor(pl.Role, pl.Role == "L" ? 5 : pl.Value), 1, 10, pl.Rel, pl.Value, "Global", true, false);
			}
			// The current story becomes the bottom level and the lower ramp reference for the next
			// story.
			prevElev = h; prevModel = sm;
		}
		if (EtabsBuilder.LastError != null) notes.Add("خطای ایتبس (آخرین): " + EtabsBuilder.LastError);
		if (primary.Value != null)
			notes.Add("مقطعِ سقف: " + string.Join("، ", areaByKind.Where(kv => kv.Value != null).Select(kv => kv.Key + " ← " + kv.Value.Name)) +
				(EtabsBuilder.AreaVariants.Count > 0 ? " — ناحیه‌ها: " + string.Join("، ", EtabsBuilder.AreaVariants.Select(kv => kv.Key + " " + kv.Value)) : ""));
		if (nIns > 0) notes.Add(nIns + " تیر با نقطهٔ درجِ ۸ (بالا-وسط) ساخته شد — مثلِ مدلِ مرجع؛ رویِ تیر هم‌ترازِ رویِ سقف.");
		if (nFc + nFu + nFb > 0)
			notes.Add("لبهٔ ثابتِ مرزِ ساختمان: " + nFc + " ستونِ گوشه و " + nFu + " ستونِ کناری با نقطهٔ درج روی لبهٔ بیرونیِ نقشه، و " + nFb + " تیرِ نما هم‌بَرِ لبهٔ بیرونیِ ستون — با هر ارتقا یا کاهشِ مقطع لبهٔ بیرونی سرِ جایش می‌ماند و عضو به داخل بزرگ می‌شود؛ گره‌ها جابه‌جا نشدند.");
		if (nW > 0 && wdL * wdH > 1) notes.Add("پوستهٔ هر دیوار در هر طبقه " + wdL + " تکه در طول × " + wdH + " تکه در ارتفاع (مثلِ Divide Shells ِ ایتبس)؛ همهٔ تکه‌های یک دیوار یک Pier‌اند.");

		// Leftovers mentions the template's grid lines only when the drawing supplied no grids.
		Leftovers(sap, tpl, notes, b.Grids.Count > 0);
		// تکیه‌گاهِ پایه
		EtabsBuilder.FixBase(sap);
		sap.View.RefreshView(0, false);

		// ذخیرهٔ نهایی
		SaveProject(sap, projectPath);
		notes.Add(string.Format("در ایتبس ساخته شد: {0} ستون، {1} دیوار، {2} تیر، {3} None، {4} سقف. فایلِ پروژه: {5} (فایلِ نمونه دست نخورد)", nC, nW, nB, nNone, nS, projectPath));
		return projectPath;
	}

	/// <summary>
	/// محورهای S-GRID در جدولِ محورهای ایتبس نوشته می‌شوند (هندسه + عنوان).
	/// محورِ مورب ساخته نمی‌شود.
	/// </summary>
	private static void WriteGrids(cSapModel sap, List<Tuple<Seg, string>> grids, List<string> notes)
	{
		if (grids == null || grids.Count == 0) return;
		int ne = 0;
		string tbl = "";
		// The grid-line table is read as CSV. A non-zero return or an empty table stops here with
		// a note.
		if (sap.DatabaseTables.GetTableForEditingCSVString("Grid Definitions - Grid Lines", "", ref ne, ref tbl, ",") != 0 || string.IsNullOrEmpty(tbl))
		{ notes.Add("⚠ جدولِ محورها گرفته نشد — محورهای S-GRID ساخته نشدند."); return; }
		var lines = tbl.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
		var head = lines[0].Split(',').ToList();
		var units = lines.Count > 1 ? lines[1].Split(',') : null;
		// The first field of the second CSV line is reused as the grid system name for new rows,
		// or G1 when there is no such line.
		string st0 = units != null && units.Length > 0 ? units[0] : "G1";
		int iN = head.IndexOf("Name"), iT = head.IndexOf("Grid Line Type"), iI = head.IndexOf("ID"),
			iO = head.IndexOf("Ordinate"), iB = head.IndexOf("Bubble Location"), iV = head.IndexOf("Visible");
		// Name, type, ID and ordinate columns are required. Bubble and visibility columns are
		// filled only when present.
		if (iN < 0 || iT < 0 || iI < 0 || iO < 0) { notes.Add("⚠ سرستون‌های جدولِ محور شناخته نشد."); return; }
		var outLines = new List<string>(); int skipped = 0, placed = 0, cc = 0;
		foreach (var g in grids)
		{
			double ddx = g.Item1.B.X - g.Item1.A.X, ddy = g.Item1.B.Y - g.Item1.A.Y;
			// A grid counts as vertical when its x-run is under 0.0175 of its y-run, and
			// horizontal the other way round. Example: dx 0.01, dy 1 is vertical; a line that is
			// neither is skipped as inclined.
			bool v = Math.Abs(ddx) < Math.Abs(ddy) * 0.0175, h = Math.Abs(ddy) < Math.Abs(ddx) * 0.0175;
			if (!v && !h) { skipped++; continue; }
			string[] row = Enumerable.Repeat("", head.Count).ToArray();
			row[iN] = st0; row[iT] = v ? "X (Cartesian)" : "Y (Cartesian)";
			// A grid with no label gets an automatic ID from a counter shared by both directions.
			// Example: an unlabeled vertical grid then an unlabeled horizontal one get X1 and Y2.
			row[iI] = g.Item2.Length > 0 ? g.Item2 : ((v ? "X" : "Y") + (++cc));
			// The ordinate is the midpoint of the grid segment along its normal axis.
			row[iO] = ((v ? (g.Item1.A.X + g.Item1.B.X) / 2 : (g.Item1.A.Y + g.Item1.B.Y) / 2)).ToString("0.###", CultureInfo.InvariantCulture);
			if (iB >= 0) row[iB] = v ? "End" : "Start";
			if (iV >= 0) row[iV] = "Yes";
			outLines.Add(string.Join(",", row)); placed++;
		}
		if (placed == 0) { notes.Add("⚠ همهٔ " + skipped + " محورِ S-GRID مورب‌اند — محورِ مورب هنوز ساخته نمی‌شود."); return; }
		// Only the header line is kept from the old table, so the edited table holds just the
		// drawing's grids.
		string newTbl = string.Join("\r\n", new[] { lines[0] }.Concat(outLines)) + "\r\n";
		if (sap.DatabaseTables.SetTableForEditingCSVString("Grid Definitions - Grid Lines", ref ne, ref newTbl, ",") != 0)
		{ notes.Add("⚠ جدولِ محورها پس داده نشد."); return; }
		int nE = 0, nW = 0, nF = 0, nFa = 0; string log = "";
		sap.DatabaseTables.ApplyEditedTables(true, ref nE, ref nW, ref nF, ref nFa, ref log);
		// Success is reported only when applying the table gave no errors and no warnings;
		// otherwise the ETABS log is shown.
		notes.Add((nE + nW == 0) ? (placed + " محور از S-GRID ساخته شد" + (skipped > 0 ? " (" + skipped + " محورِ مورب کنار ماند)" : "") + ".") : ("⚠ محورها اعمال نشد: " + log.Replace("\n", " ")));
	}

	/// <summary>دهانهٔ چشمه در امتدادِ تیرچه؛ برای وافلِ دوطرفه و دالِ توپرِ بی‌جهت، بزرگ‌ترِ دو امتدادِ عمود.</summary>
	private static double ZoneSpan(SlabZone z, double defDeg, string system)
	{
		// axial measures the width of the zone polygon along direction deg, as the spread of the
		// vertices' projections on that direction.
		Func<double, double> axial = deg => {
			double a = deg * Math.PI / 180, uxx = Math.Cos(a), vy = Math.Sin(a);
			return z.Poly.Max(p => p.X * uxx + p.Y * vy) - z.Poly.Min(p => p.X * uxx + p.Y * vy);
		};
		double bd = double.IsNaN(z.JoistDeg) ? defDeg : z.JoistDeg;
		// Systems other than waffle use only the joist direction, and so does a solid slab with
		// its own angle. A two-way waffle, or a solid slab without its own angle, uses the larger
		// of the two perpendicular widths.
		if (system != "waffle" && (system != "solid" || !double.IsNaN(z.JoistDeg))) return axial(bd);
		return Math.Max(axial(bd), axial(bd + 90));
	}

	/// <summary>
	/// وزنِ بلوکِ میان‌تیرچه به کف‌سازی (SD) افزوده می‌شود: سهمِ حجمیِ بلوک × عمقِ تیرچه × جرمِ مخصوص.
	/// </summary>
	private static void AddBlockWeight(AreaProp slab, string system, double density,
		List<SlabZone> zones, List<string> notes)
	{
		// Block weight applies only to joist and double-joist slabs.
		if (slab == null || (system != "joist" && system != "joistDouble")) return;
		if (slab.RibSpacing <= 0 || slab.RibDepth <= 0) { notes.Add("وزنِ بلوکِ تیرچه اضافه نشد: مقطعِ سقفِ «" + slab.Name + "» فاصله یا عمقِ تیرچه ندارد."); return; }
		// With a bottom rib width the mean of top and bottom widths is used.
		double topWidth = slab.RibWidthBot > 0 ? (slab.RibWidth + slab.RibWidthBot) / 2 : slab.RibWidth;
		double frac = Math.Max(0, 1 - topWidth / slab.RibSpacing);
		// Example: spacing 0.5 m, rib width 0.1 m, rib depth 0.25 m and 600 kg/m³ give 0.8 × 0.25
		// × 600 × 9.80665 / 1000 ≈ 1.18 kN/m².
		double weight = frac * slab.RibDepth * density * 9.80665 / 1000.0; // kg/m³ → kN/m²
		if (weight <= 0) return;
		int applied = 0;
		foreach (var z in zones)
			if (z.Loads.ContainsKey("SD")) { z.Loads["SD"] = z.Loads["SD"] + weight; applied++;
				z.Refs.Add(string.Format(CultureInfo.InvariantCulture, "بلوکِ تیرچه {0:0.00} kN/m² ({1:0}% × {2:0.00} m × {3:0} kg/m³ — جدول پ۶-۲-۲)",
					weight, frac * 100, slab.RibDepth, density)); }
		notes.Add(string.Format(CultureInfo.InvariantCulture, "وزنِ بلوکِ تیرچه {0:0.00} kN/m² به کف‌سازیِ {1} ناحیه افزوده شد (مقطعِ «{2}»، جرمِ واحدِ حجمِ {3:0} kg/m³).", weight, applied, slab.Name, density));
	}

	private static void ColumnMinForOrdinaryFrames(ControlContext ctx, Building b, Template tpl, List<string> notes)
	{
		// حداقلِ ۳۰ سانت برای ستونِ قابِ خمشیِ بتنیِ متوسط یا معمولی
		bool simpleFrame = new[] { ctx.GetText("LateralSystemX", ""), ctx.GetText("LateralSystemY", "") }
			.Any(s => s.Contains("قاب خمشی") && (s.Contains("متوسط") || s.Contains("معمولی")) && !s.Contains("فولادی"));
		if (!simpleFrame) return;
		var byProp = tpl.Frames.ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);
		var small = b.Columns.Where(c => c.Section != null && byProp.ContainsKey(c.Section)).Select(c => byProp[c.Section])
			.Where(f => Math.Min(f.Width, f.Depth) < 0.299).Select(f => f.Name).Distinct().ToList();
		if (small.Count > 0) notes.Add("⚠ ستون‌های «" + string.Join("، ", small) + "» بعدِ کمتر از ۳۰ سانت دارند؛ در قابِ خمشیِ بتنیِ متوسط یا معمولی حداقل ۳۰ سانت لازم است — ۲۸۰۰ جدول ۳-۱، یادداشتِ [۵].");
	}

	private static void WallsForChosenSystem(ControlContext ctx, Building b, List<string> notes)
	{
		// Walls 0.3 m long or less are ignored.
		var walls = (b.Walls ?? new List<ShearWall>()).Where(w => Geo.Dist(w.A, w.B) > 0.3).ToList();
		foreach (var dir in new[] { "X", "Y" }) {
			string s = ctx.GetText("LateralSystem" + dir, "");
			if (!s.Contains("دوگانه") && !s.Contains("دیوار")) continue;
			// The wall angle is folded into 0–90°. X needs a wall under 30° and Y one over 60°, so
			// walls between 30° and 60° count for neither direction.
			if (!walls.Any(w => { double ang = Math.Abs(Math.Atan2(w.B.Y - w.A.Y, w.B.X - w.A.X)) * 180 / Math.PI; ang = Math.Min(ang, 180 - ang); return dir == "X" ? ang < 30 : ang > 60; }))
				notes.Add("⚠ سیستمِ امتدادِ " + dir + " «" + s + "» است ولی در این امتداد هیچ دیوارِ برشی‌ای در نقشه نیست — ضرایبِ Ru و Cd ِ این سیستم برای این امتداد درست نیست. یا دیوار بگذارید یا سیستمِ این امتداد را قابِ خمشی انتخاب کنید (۲۸۰۰ بند ۳-۴-۱).");
		}
	}

	/// <summary>«تیر کم‌عمق‌تر از سقف نباشد» — هر جا مقطعِ تیر کافی نیست کوچک‌ترین مقطعِ کافیِ هم‌پهنا یا پهن‌تر گذاشته می‌شود.</summary>
	private static void BeamsNotShallowerThanSlab(AreaProp slab, string slabSystem, bool momentFrame, Building b, Template tpl, List<string> notes)
	{
		if (slab == null || slab.Thickness <= 0) return;
		double t = slab.Thickness;
		bool joist = slabSystem == "joist" || slabSystem == "joistDouble";
		// A beam is adequate when it is at least the slab depth if there is no moment frame. For a
		// moment frame it must be deeper than the slab; with joist slabs an equal depth also
		// passes if over 0.301 m. Example: a 0.35 m joist slab with 0.35 m beams passes, a 0.30 m
		// one does not.
		Func<FrameSec, bool> ok = f => !momentFrame ? f.Depth >= t - 1e-3 :
			(joist ? (f.Depth > t + 1e-3 || (f.Depth >= t - 1e-3 && f.Depth > 0.301)) : f.Depth > t + 1e-3);
		var curByName = tpl.Frames.ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);
		var repl = new Dictionary<string, string>();
		// Distinct makes each shared beam object handled once; its Section is changed in place.
		foreach (var bm in b.GridBeams.Concat(b.Stories.SelectMany(s => s.Beams)).Where(x => !x.IsNone && x.Section != null).Distinct().ToList())
		{
			FrameSec cur;
			if (!curByName.TryGetValue(bm.Section, out cur) || ok(cur)) continue;
			string repName;
			if (!repl.TryGetValue(bm.Section, out repName))
			{
				// The replacement is the smallest-area candidate that passes and is at least as
				// wide. The choice, even null, is cached per original section.
				var fr = tpl.BeamCandidates.Where(f => ok(f) && f.Width >= cur.Width - 1e-3).OrderBy(f => f.Depth * f.Width).ThenBy(f => f.Depth).FirstOrDefault();
				repName = fr != null ? fr.Name : null;
				repl[bm.Section] = repName;
			}
			if (repName != null) bm.Section = repName;
		}
		string why = momentFrame
			? (joist ? "برای قابِ خمشی (بند ۳-۴-۱-۳-۱): تیر عمیق‌تر از سقف، یا هم‌ارتفاع ولی بیش از ۳۰ سانت"
				: "برای قابِ خمشی (بند ۳-۴-۱-۳-۱): تیرِ هم‌ارتفاعِ دال قابِ خمشی نیست، تیر عمیق‌تر از سقف")
			: "تیر کم‌عمق‌تر از سقف نباشد";
		foreach (var kv in repl)
			notes.Add(kv.Value != null
				? string.Format(CultureInfo.InvariantCulture, "تیرهای «{0}» برای سقفِ {1:0} سانتی کافی نبودند — «{2}» گذاشته شد ({3}).", kv.Key, t * 100, kv.Value, why)
				: string.Format(CultureInfo.InvariantCulture, "⚠ تیرهای «{0}» برای سقفِ {1:0} سانتی کافی نیستند و مقطعِ مناسبی در فایلِ نمونه نیست ({2}) — یک مقطعِ تیرِ عمیق‌تر به فایلِ نمونه بیفزایید، وگرنه سازه از نظرِ آیین‌نامه قابِ خمشی محسوب نمی‌شود.", kv.Key, t * 100, why));
	}

	private static string SaveAsProject(cSapModel sap, ControlContext ctx)
	{
		// The project name loses a trailing .edb.
		string name = (ctx.GetText("ProjectName", "")).Trim();
		if (name.EndsWith(".edb", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
		var sb = new StringBuilder();
		// ASCII letters, digits, '-' and '_' are kept, other digit characters become their ASCII
		// digit, and anything else becomes '_'.
		foreach (char ch in name) sb.Append(((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_') ? ch : (char.IsDigit(ch) ? (char)('0' + (int)char.GetNumericValue(ch)) : '_'));
		string title = Regex.Replace(sb.ToString(), "_+", "_").Trim('_', '-');
		// Runs of '_' collapse, and names with no letter get a timestamp. Example: a Persian name
		// with the digits ۱۲ becomes "12", which has no letter, so a "Model-" timestamp name is
		// used.
		if (title.Count(char.IsLetter) == 0) title = "Model-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm", CultureInfo.InvariantCulture);
		string template = ctx.Etabs.ModelPath ?? "";
		// The output folder is used when set, otherwise the template's own folder.
		string folder = !string.IsNullOrEmpty(ctx.OutputFolder) ? ctx.OutputFolder : Path.GetDirectoryName(template);
		Directory.CreateDirectory(folder);
		string path = Path.Combine(folder, title + ".EDB");
		// If the new path resolves to the template file itself, "-model" is added so the template
		// is not overwritten.
		if (string.Equals(Path.GetFullPath(path), template.Length > 0 ? Path.GetFullPath(template) : "", StringComparison.OrdinalIgnoreCase))
			path = Path.Combine(folder, title + "-model.EDB");
		SaveProject(sap, path);
		ctx.Log("فایلِ نمونه با نامِ پروژه ذخیره شد (Save As): " + path + " — تغییرها روی این فایل انجام می‌شود.");
		return path;
	}

	private static void SaveProject(cSapModel sap, string path)
	{
		// Any non-zero ETABS return throws. This is not caught in Write or Tail, so the run stops
		// there.
		int sav = sap.File.Save(path);
		if (sav != 0) throw new InvalidOperationException("ذخیرهٔ فایلِ پروژه نشد (کدِ ایتبس " + sav + "): " + path);
	}

	private static void Leftovers(cSapModel sap, Template tpl, List<string> notes, bool gridsFromDrawing)
	{
		// Quake and drift patterns kept from the template are named so they can be checked again.
		var seis = tpl.Patterns.Where(p => p.Value == eLoadPatternType.Quake || p.Value == eLoadPatternType.QuakeDrift).Select(p => p.Key).ToList();
		if (seis.Count > 0) notes.Add("از فایلِ قالب: الگوهای لرزه (" + string.Join("، ", seis) + ") با ضریب و طبقهٔ بالا/پایینی که در قالب نشسته — برای این ساختمان باید از ۲۸۰۰ دوباره نشانده شوند (گامِ بعد: آماده‌سازیِ تحلیل).");
		int n = 0; string[] items = null;
		if (sap.RespCombo.GetNameList(ref n, ref items) == 0 && n > 0) notes.Add("از فایلِ قالب: " + n + " ترکیبِ بار — نقشِ هرکدام در جدولِ «شناختِ ترکیب‌ها» آمده است.");
		// خطوطِ شبکهٔ قالب، اگر محوری از نقشه نیامده
		n = 0; items = null;
		// The template's grid systems are mentioned only when no grid came from the drawing.
		if (!gridsFromDrawing && sap.GridSys.GetNameList(ref n, ref items) == 0 && n > 0) notes.Add("از فایلِ قالب: خطوطِ شبکه (" + string.Join("، ", items.Take(n)) + ") — با ستون‌های تازه هم‌محور نیستند.");
		n = 0; items = null;
		// The note reports one group fewer than the count returned.
		if (sap.GroupDef.GetNameList(ref n, ref items) == 0 && n > 1) notes.Add("از فایلِ قالب: " + (n - 1) + " گروه (خالی، چون اعضا پاک شدند).");
	}

	// ───────────────────────── گزارشِ خروجی ─────────────────────────

	private static ControlResult Report(Building b, bool written, string drawing, List<string> buildNotes, double maxSpan, string system)
	{
		// The report passes only when no story has a warning.
		int warnCount = b.Stories.Sum(s => s.Warnings.Count);
		var rep = new ControlResult { Passed = warnCount == 0 };
		rep.Summary = (written ? "مدل در ایتبس ساخته شد" : "پیش‌نمایش آماده شد") +
			string.Format(" — {0} طبقه، {1} ستون، {2} تیر، {3} هشدار{4}.", b.Stories.Count, b.Columns.Count, b.GridBeams.Count, warnCount, b.Parking != null ? "، پارکینگ " + b.Parking.Cars + " خودرو" : "");
		rep.AddMessage("نقشهٔ پیش‌نمایش: " + drawing);
		rep.AddMessage(string.Format(CultureInfo.InvariantCulture, "حداکثرِ دهانه برای سقفِ «{0}»: {1:0.0} متر؛ حداقلِ فاصلهٔ ستون {2:0.0} متر؛ کنسول ≤ {3:0.0} متر ({4}).",
			system == "joistDouble" ? "تیرچهٔ دوبل" : system == "waffle1Way" ? "وافل یک‌طرفه" : system == "waffle" ? "وافل دوطرفه" : system == "solid" ? "دال بتنی" : "تیرچه بلوک", maxSpan, 2.0, 2.0, "۲۸۰۰ ویرایش ۵ بند ۱-۶-۳ (طره‌ی بزرگ‌تر از ۲ متر) و ۳-۹-۵-۲ پ"));
		foreach (string n in b.Notes.Concat(buildNotes)) rep.AddMessage(n);

		var hard = new ResultTable("هشدارها", "طبقه‌ها", "شمارهٔ روی نقشه", "شرح");
		var hardRows = new List<Tuple<string, List<string>, List<string>>>();
		foreach (var s in b.Stories)
		{
			// Warning numbers restart at 1 in each story. Identical texts from several stories
			// merge into one row, shown as "all" when every story has it.
			int i = 1;
			foreach (var w in s.Warnings)
			{
				var row = hardRows.FirstOrDefault(x => x.Item1 == w.Text);
				if (row == null) { row = Tuple.Create(w.Text, new List<string>(), new List<string>()); hardRows.Add(row); }
				row.Item2.Add(s.Def.Name); row.Item3.Add("!" + (i++));
			}
		}
		foreach (var r in hardRows)
			hard.AddRow(r.Item2.Count == b.Stories.Count ? "همه" : string.Join("، ", r.Item2), string.Join(" ", r.Item3.Distinct()), r.Item1);
		if (hard.RowCount > 0) rep.AddTable(hard);

		var cols = new ResultTable("ستون‌ها", "ستون", "X (m)", "Y (m)", "ابعادِ کشیده (cm)", "مقطع در ایتبس");
		foreach (var c in b.Columns)
			cols.AddRow(c.Label, F(c.C.X, "0.00"), F(c.C.Y, "0.00"), c.Round ? "Ø" + F(c.B * 100, "0") : (c.Sized ? F(c.B * 100, "0") + "×" + F(c.H * 100, "0") : "نقطه"), c.Section ?? "—");
		rep.AddTable(cols);

		var beams = new ResultTable("تیرها", "تیر", "دهانه (m)", "سرِ پیوسته", "ارتفاعِ حداقل (cm)", "مقطع");
		foreach (var bm in b.GridBeams)
			beams.AddRow(bm.Label, F(bm.Span, "0.00"), bm.ContinuousEnds, F(Codes.BeamMinDepth(bm.Span, bm.ContinuousEnds, false, 420) * 100, "0") + " (مبحث ۹ جدول ۹-۱۱-۱ و بند ۹-۱۱-۲-۶-۲)", bm.Section ?? "—");
		rep.AddTable(beams);

		var loads = new ResultTable("بار سطحی", "طبقه", "ناحیه", "مساحت (m²)", "بارها (kN/m²)", "مرجع");
		foreach (var s in b.Stories)
			foreach (var z in s.Zones)
				loads.AddRow(s.Def.Name, z.Kind, F(z.Area, "0.0"), string.Join("  ", z.Loads.Select(kv => kv.Key + "=" + F(kv.Value, "0.00"))), string.Join(" | ", z.Refs));
		rep.AddTable(loads);

		var lines = new ResultTable("بار خطی", "طبقه", "عضو", "نقش", "kN/m", "بازهٔ نسبی", "توضیح");
		foreach (var s in b.Stories)
			foreach (var l in s.Lines)
				lines.AddRow(s.Def.Name, l.Target.Label + (l.Target.IsNone ? " (None)" : ""), l.Role, F(l.Value, "0.00"), F(l.RelA, "0.00") + "–" + F(l.RelB, "0.00"), l.Why);
		rep.AddTable(lines);
		var pts = new ResultTable("بار نقطه‌ای", "طبقه", "عضو", "نقش", "kN", "موقعیتِ نسبی", "توضیح");
		foreach (var s in b.Stories)
			foreach (var p in s.Points)
				pts.AddRow(s.Def.Name, p.Target.Label + (p.Target.IsNone ? " (None)" : ""), p.Role, F(p.Value, "0.00"), F(p.Rel, "0.00"), p.Why);
		if (pts.RowCount > 0) rep.AddTable(pts);

		if (b.Parking != null)
		{
			var pk = new ResultTable("پارکینگ (ردپای همکف)", "خودرو", "رده", "زاویهٔ راهرو", "ورودی/خروجیِ تشخیص‌داده", "مرجع");
			pk.AddRow(b.Parking.Cars, b.Parking.SizeClass, F(b.Parking.AngleDeg, "0"), b.Parking.Entrances, "مبحث ۴ ویرایش ۱۳۹۶ بند ۴-۵-۱۰-۲");
			rep.AddTable(pk);
			rep.Set("ParkingCars", b.Parking.Cars);
		}
		rep.Set("Warnings", warnCount);
		rep.Set("Status", warnCount == 0 ? "pass" : "warning");
		return rep;
	}

	// ───────────────────────── طبقات و فرم ─────────────────────────

	/// <summary>
	/// طبقاتِ مسیرِ قدیمی از فرم: تعداد، ارتفاع‌ها و شیتِ هر طبقه (پیش‌فرض شیتِ مرجع).
	/// </summary>
	private static List<StoryDef> Stories(ControlContext ctx, List<int> sheetNumbers, int refSheet)
	{
		// At least one story; the default is 5.
		int n = Math.Max(1, (int)ctx.GetNumber("StoryCount", 5));
		double firstH = ctx.GetNumber("FirstStoryHeight", 3.2), typH = ctx.GetNumber("TypicalStoryHeight", 3.2);
		var map = ParseMap(ctx.GetText("SheetMap", ""), n);
		var defs = new List<StoryDef>(); double e = 0;
		for (int i = 1; i <= n; i++)
		{
			string spec = ctx.GetText("StoryHeights", ""), name = "Story" + i;
			// A story's height comes from an explicit entry for its name, else the main spec, else
			// the first or typical height. Elevations accumulate: 3.5 then 3.2 gives 3.5, 6.7 and
			// 9.9.
			double h = FormHeights.Explicit(spec, name) ?? FormHeights.Main(spec, name) ?? (i == 1 ? firstH : typH); e += h;
			int sheet; if (!map.TryGetValue(i, out sheet)) sheet = refSheet;
			// Only the last story is marked as roof.
			defs.Add(new StoryDef { Name = "Story" + i, Height = h, Elev = e, Sheet = sheet, Roof = (i == n) });
		}
		return defs;
	}

	/// <summary>
	/// نگاشتِ طبقه به شیت از متنِ فرم، مثلاً «1=2، 2-5=3».
	/// </summary>
	public static Dictionary<int, int> ParseMap(string text, int n)
	{
		var dict = new Dictionary<int, int>();
		// Entries may be separated by comma, Persian comma or semicolon, and each pairs floors
		// with a sheet using '=' or ':'.
		foreach (string part in (text ?? "").Split(new[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			string[] kv = part.Split(new[] { '=', ':' });
			int sheet;
			if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out sheet)) continue;
			string[] floors = kv[0].Trim().Split('-');
			int a;
			if (!int.TryParse(floors[0].Trim(), out a)) continue;
			// A single floor is its own range, the upper end is clipped to n and later entries
			// override. Example: "1=2، 2-5=3" with n = 4 gives {1:2, 2:3, 3:3, 4:3}.
			int b = floors.Length > 1 && int.TryParse(floors[1].Trim(), out b) ? b : a;
			for (int i = a; i <= Math.Min(n, b); i++) dict[i] = sheet;
		}
		return dict;
	}

	private static LoadInputs Inputs(ControlContext ctx)
	{
		var li = new LoadInputs();
		string occ = ctx.GetText("Occupancy", "");
		// Occupancy is matched by keyword, with residential as the fallback.
		li.Occupancy = occ.Contains("اداری") ? "office" : (occ.Contains("درمان") ? "medical" : (occ.Contains("تجاری") ? "retail" : "residential"));
		li.LiveOverride = ctx.GetNumber("LiveOverride", 0);

		// gk turns kg/m² into kN/m². With the defaults and a 2100 kg/m³ cover: 42 + 63 + 30 + 32.5
		// = 167.5 kg/m² ≈ 1.64 kN/m².
		double gk = 0.00980665;
		double coverD = ctx.GetText("FloorCover", "سرامیک").Contains("سنگ") ? 2700 : 2100;
		li.FloorSD = (ctx.GetNumber("FloorCoverCm", 2) / 100 * coverD + ctx.GetNumber("FloorMortarCm", 3) / 100 * 2100 + ctx.GetNumber("FloorFillCm", 5) / 100 * 600 + ctx.GetNumber("CeilingPlasterCm", 2.5) / 100 * 1300) * gk;
		li.RoofSD = (ctx.GetNumber("RoofFillCm", 10) / 100 * 600 + ctx.GetNumber("RoofMortarCm", 3) / 100 * 2100 + ctx.GetNumber("RoofCoverCm", 2) / 100 * 2100 + ctx.GetNumber("CeilingPlasterCm", 2.5) / 100 * 1300) * gk;
		li.ExtMaterial = ctx.GetText("ExteriorWallMaterial", "آجر سفال (سوراخ‌دار رسی)");
		li.IntMaterial = ctx.GetText("InteriorWallMaterial", "آجر سفال (سوراخ‌دار رسی)");
		li.Stone = ctx.GetText("FacadeStone", "تراورتن"); li.PlasterCm = ctx.GetNumber("PlasterCm", 2.5);
		li.StoneCm = ctx.GetNumber("FacadeStoneCm", 2); li.StoneMortarCm = ctx.GetNumber("FacadeMortarCm", 5);
		li.WindowHeight = ctx.GetNumber("WindowHeight", 1.5); li.ParapetHeight = ctx.GetNumber("ParapetHeight", 1.1);
		li.StairDead = ctx.GetNumber("StairDead", 0);
		li.SnowZone = SnowZoneOf(ctx); li.SnowIs = ctx.GetNumber("SnowIs", 1); li.SnowCn = ctx.GetNumber("SnowCn", 1); li.SnowCh = ctx.GetNumber("SnowCh", 1);
		li.RoofConsoleAsBalcony = ctx.GetText("RoofConsole", "").Contains("۱٫۵");
		li.BalconyWall = ctx.GetText("BalconyEdge", "نرده‌ای").Contains("دیوار");
		li.BalconyWallHeight = Math.Max(0, ctx.GetNumber("BalconyWallHeight", 1.1));
		li.RailingDead = Math.Max(0, ctx.GetNumber("RailingDead", 0.5));
		li.Fy = ctx.GetNumber("Fy", 400);
		li.GroundIsParking = ctx.GetBool("GroundParking", true);
		// ضخامتِ صفر ← پیش‌فرضِ جدول (در گزارش دیده می‌شود)
		li.ExtWallT = Pos(ctx, li, "ExtWallCm", 25, "ضخامتِ دیوارِ نما (cm)") / 100;
		li.IntWallT = Pos(ctx, li, "IntWallCm", 15, "ضخامتِ دیوارِ داخلی (cm)") / 100;
		li.FacadeOpeningPct = ctx.GetNumber("FacadeOpeningPct", 0);
		li.PenthouseHeight = Pos(ctx, li, "PenthouseHeight", 2.8, "ارتفاعِ خرپشته (m)");
		li.StairPointLoads = ctx.GetText("StairLoadMode", "").Contains("نقطه");
		string el = ctx.GetText("ElevatorType", "");
		li.ElevatorType = el.Contains("هیدرولیک") ? "hydraulic" : (el.Contains("MRL") || el.Contains("بدون") ? "mrl" : "mr");
		li.ElevatorCapacity = ctx.GetText("ElevatorCapacity", "۶ نفره (۴۵۰ kg)");
		li.ElevatorAxialDead = Math.Max(0, ctx.GetNumber("ElevatorAxialDead", 0));
		li.ElevatorAxialLive = Math.Max(0, ctx.GetNumber("ElevatorAxialLive", 0));

		// زیرزمین، دیوارِ حائل و خاک
		li.BasementHeight = Pos(ctx, li, "BasementHeight", 3.0, "ارتفاعِ زیرزمین (m)");
		li.RetainT = Pos(ctx, li, "RetainWallCm", 30, "ضخامتِ دیوارِ حائل (cm)") / 100;
		li.SoilGamma = Pos(ctx, li, "SoilGamma", 18, "وزنِ مخصوصِ خاک (kN/m³)");
		li.SoilK0 = Pos(ctx, li, "SoilK0", 0.5, "K0");
		// The friction angle is clamped to 10°–45°.
		li.SoilPhi = Math.Max(10, Math.Min(45, ctx.GetNumber("SoilPhi", 30)));
		li.Surcharge = Math.Max(0, ctx.GetNumber("SoilSurcharge", 10));
		li.BaseAtBasementTop = ctx.GetBool("BaseAtBasementTop", true);
		// ارتفاع‌ها و تعدادِ طبقات از فرم
		li.StoryHeightsSpec = ctx.GetText("StoryHeights", "");
		li.BasementHeightsSpec = ctx.GetText("BasementHeights", "");
		li.StoryCountForm = (int)Math.Round(ctx.GetNumber("StoryCount", 0));
		li.BasementCountForm = (int)Math.Round(ctx.GetNumber("BasementCount", -1));
		string rw = ctx.GetText("RetainingWalls", "");
		// Retaining walls follow the text: all around, none, or otherwise as drawn.
		li.RetainMode = rw.Contains("دورتادور") ? "perimeter" : (rw.Contains("ندارد") ? "none" : "drawing");
		li.SlabSystem = SlabSystem(ctx.GetText("SlabSystem", ""));
		return li;
	}

	/// <summary>عددِ صفر/خالیِ فرم ← پیش‌فرضِ جدول، که در «پیش‌فرض‌ها» ثبت می‌شود تا در گزارش دیده شود.</summary>
	private static double Pos(ControlContext ctx, LoadInputs li, string key, double def, string label)
	{
		double v = ctx.GetNumber(key, def);
		// Any non-positive value, negative included, is replaced by def, and the label with the
		// default is added to Defaulted for the report.
		if (v > 0) return v;
		li.Defaulted.Add(label + " = " + def.ToString(CultureInfo.InvariantCulture));
		return def;
	}

	/// <summary>پهنهٔ برف (۱ تا ۶): اولین رقمِ معتبرِ فیلد، وگرنه ۳.</summary>
	private static int SnowZoneOf(ControlContext ctx)
	{
		string raw = ctx.GetText("SnowZone", "3");
		// The first digit between 1 and 6 is used, so other digits are skipped, and any Unicode
		// digit counts. Example: "7 or 4" gives 4, and no such digit gives 3.
		foreach (char c in raw) if (char.IsDigit(c)) { int v = (int)char.GetNumericValue(c); if (v >= 1 && v <= 6) return v; }
		return 3;
	}

	private static bool QuakeSoilPattern(cSapModel sap, string name)
	{
		// The pattern list is read each call, and the name is matched ignoring case.
		int n = 0; string[] pats = null; sap.LoadPatterns.GetNameList(ref n, ref pats);
		if (pats != null && pats.Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
		// A missing pattern is added as type Other with zero self-weight multiplier. Success is a
		// zero return.
		return sap.LoadPatterns.Add(name, eLoadPatternType.Other, 0, true) == 0;
	}

	private static PrepInputs PrepInputsOf(ControlContext ctx)
	{
		var pi = new PrepInputs {
			B = BuildingParameters.FromForm(ctx),
			SnowZone = SnowZoneOf(ctx), WindKmh = ctx.GetNumber("WindSpeed", 0),
			DenseTerrain = ctx.GetText("WindTerrain", "").Contains("پرتراکم"), Ct = ctx.GetNumber("WindCt", 1),
			RainDs = ctx.GetNumber("RainDs", 0), RainDh = ctx.GetNumber("RainDh", 0),
			WallsCracked = ctx.GetBool("WallsCracked", false), RhoOne = ctx.GetText("RhoMode", "").Contains("۱٫۰"),
			ParapetH = ctx.GetNumber("ParapetHeight", 1.1),
			ForceTallWind = ctx.GetBool("WindForceTall", false),
			IncludeWind = ctx.GetBool("IncludeWind", false),
			IncludeRain = ctx.GetBool("IncludeRain", false),
			SpectralCombos = !ctx.GetText("SeismicMethod", "").Contains("استاتیکی"),
			Orthogonal = ctx.GetBool("Orthogonal", true),
			AsdCombos = ctx.GetBool("AsdCombos", true),
			ServiceCombos = ctx.GetBool("ServiceCombos", true),
			KeepTemplateSettings = ctx.GetBool("KeepTemplateSettings", false)
		};
		// پیش‌فرضِ Ss و S1 اگر در فرم صفر باشد
		if (pi.B.Ss <= 0) { pi.B.Ss = 1.0; pi.SsS1Defaulted = true; }
		// Zero or negative Ss and S1 default to 1.0 and 0.4, and the flag is set for the report.
		if (pi.B.S1 <= 0) { pi.B.S1 = 0.4; pi.SsS1Defaulted = true; }
		// Wind and rain defaults apply only when those loads are included and their form values
		// are zero.
		if (pi.IncludeWind && pi.WindKmh <= 0) { pi.WindKmh = 100; pi.Defaulted.Add("سرعتِ مبنای باد ۱۰۰ km/h"); }
		if (pi.IncludeRain && pi.RainDs + pi.RainDh <= 0) { pi.RainDs = 50; pi.RainDh = 25; pi.Defaulted.Add("باران ds = ۵۰ و dh = ۲۵ mm"); }
		return pi;
	}

	/// <summary>گزینهٔ فرم به کلیدِ سقف؛ پیش‌فرض «joist» (تیرچه بلوک).</summary>
	private static string SlabSystem(string text)
	{
		// The order of checks matters: "double" is tested first, and a waffle is one-way when its
		// text contains "one" or "1".
		if (text.Contains("دوبل")) return "joistDouble";
		if (text.Contains("وافل")) return (text.Contains("یک") || text.Contains("1")) ? "waffle1Way" : "waffle";
		if (text.Contains("دال")) return "solid";
		return "joist";
	}

	/// <summary>DWG را روی یک کپی با اتوکد به DXF تبدیل می‌کند؛ DXF همان‌طور برمی‌گردد. نتیجه در پوشهٔ خروجی می‌نشیند.</summary>
	private static string ToDxf(ControlContext ctx, string path)
	{
		// A .dxf path, in any case, is returned unchanged and not copied.
		if (string.Equals(Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase)) return path;
		string folder = ctx.OutputFolder ?? Path.GetTempPath(); Directory.CreateDirectory(folder);
		// The DWG is copied under a random six-character name in the output folder, so the user's
		// file is never opened by the CAD host.
		string src = Path.Combine(folder, "src-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".dwg");
		File.Copy(path, src, true);
		string dst = Path.ChangeExtension(src, ".dxf");
		object docs, doc;
		try {
			docs = ctx.Cad.Get(ctx.Cad.Application, "Documents");
			doc = ctx.Cad.Call(docs, "Open", src, true); // کپی، فقط‌خواندنی
		} catch (Exception ex) { var inner = ex.InnerException ?? ex; throw new InvalidOperationException("نقشهٔ DWG را فقط اتوکد می‌تواند بخواند و اتوکد جواب نداد: " + inner.Message + " — یا وقتی اتوکد آزاد است دوباره اجرا کنید، یا نقشه را یک بار در اتوکد با Save As به DXF ذخیره کنید و مسیرِ DXF را بدهید (بی‌نیاز از اتوکد).", inner); }
		bool ok = false;
		// Several SaveAs format codes are tried in turn. The first call that actually leaves the
		// DXF on disk wins, and exceptions from the others are ignored.
		foreach (int fmt in new[] { 61, 49, 37, 25, 13, 1 })
		{
			try { ctx.Cad.Call(doc, "SaveAs", dst, fmt); ok = File.Exists(dst); if (ok) break; } catch { }
		}
		// The copy is closed without saving, and a failed close is ignored.
		try { ctx.Cad.Call(doc, "Close", false); } catch { }
		if (!ok) throw new InvalidOperationException("تبدیلِ DWG به DXF نشد. نقشه را در اتوکد با Save As → DXF ذخیره کنید و مسیرِ DXF را بدهید.");
		ctx.Log("DWG به DXF تبدیل شد (روی کپی).");
		return dst;
	}

	/// <summary>
	/// Every report number is formatted with invariant culture, so the decimal separator is always
	/// '.'.
	/// </summary>
	private static string F(double v, string f = "0.00") { return v.ToString(f, CultureInfo.InvariantCulture); }
}

/*
 * Builds a CalcBooklet from a BookletProject, with cover details, a model chapter taken from the
 * parsed text model, and a results chapter with one section per control run taken from its JSON
 * result. The results chapter is numbered after whatever chapters come before it, so it is chapter
 * 1 when the model chapter is empty. Result tables whose first header names stories are also drawn
 * as story-profile PNG charts. These go into the charts folder with sequential names from
 * _chartNo, a counter kept per composer instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ETABS.Reporting.Booklet
{
    /// <summary>
    /// دفترچه را از پروژهٔ خوانده‌شده می‌چیند: فصل ۱ مشخصات مدل و ورودی‌ها، فصل ۲ نتیجهٔ هر کنترل.
    /// نمودارها (PNG) در پوشهٔ charts نوشته می‌شوند.
    /// </summary>
    public class BookletComposer
    {
        private readonly BookletProject _p;
        private readonly string _charts;
        /// <summary>
        /// The counter is not reset, so a second Compose on the same instance continues the chart
        /// numbering.
        /// </summary>
        private int _chartNo;

        public BookletComposer(BookletProject project, string chartsFolder)
        {
            _p = project;
            _charts = chartsFolder;
        }

        public CalcBooklet Compose()
        {
            var b = new CalcBooklet { ProjectName = _p.ProjectName, ModelFile = _p.ModelFile, Engineer = _p.Engineer };
            // Each pack's two entries are joined and trimmed, so each pack needs at least two
            // elements.
            foreach (var pk in _p.Packs)
                b.CoverInfo.Add(new KeyValueItem("بسته", (pk[0] + " " + pk[1]).Trim()));
            if (_p.Model != null)
            {
                // Base stories are left out of the story count.
                b.CoverInfo.Add(new KeyValueItem("تعداد طبقات", _p.Model.Stories.Count(s => !s.IsBase).ToString()));
                b.CoverInfo.Add(new KeyValueItem("ارتفاع سازه (m)", EtabsTextModel.F(_p.Model.TotalHeightM)));
            }

            var ch1 = ModelChapter();
            // Empty chapters are dropped.
            if (ch1.Sections.Count > 0) b.Chapters.Add(ch1);
            var ch2 = ResultsChapter(b.Chapters.Count + 1);
            if (ch2.Sections.Count > 0) b.Chapters.Add(ch2);
            return b;
        }

        // ---------------------------------------------------------------- فصل مدل
        private BookletChapter ModelChapter()
        {
            var ch = new BookletChapter { Number = 1, Title = "مشخصات پروژه و مدل", Intro = "ورودی‌های پروژه و داده‌های خوانده‌شده از فایل متنی مدل." };
            if (_p.Form.Count > 0)
            {
                var kv = new KeyValueContent();
                foreach (var f in _p.Form)
                    kv.Items.Add(new KeyValueItem(f.Title + (string.IsNullOrWhiteSpace(f.Unit) ? "" : " (" + f.Unit + ")"), f.Value));
                Add(ch, "ورودی‌های پروژه", kv);
            }
            var m = _p.Model;
            // Without a model, the chapter holds only the project inputs.
            if (m == null) return ch;

            var stories = m.Stories.Where(s => !s.IsBase).ToList();
            var st = Table("طبقات مدل", "طبقه", "ارتفاع (m)", "تراز (m)");
            // Heights and levels are converted to metres with the model's ToMeter factor.
            foreach (var s in stories) Row(st, s.Name, EtabsTextModel.F(s.Height * m.ToMeter), EtabsTextModel.F(s.Elev * m.ToMeter));
            var sec = Add(ch, "طبقات و اجزای سازه", st);
            // The element counts join the same section as the story table.
            sec.Contents.Add(new KeyValueContent
            {
                Items = new List<KeyValueItem>
                {
                    new KeyValueItem("ستون", m.Columns.ToString()), new KeyValueItem("تیر", m.Beams.ToString()),
                    new KeyValueItem("مهاربند", m.Braces.ToString()), new KeyValueItem("دیوار", m.Walls.ToString()),
                    new KeyValueItem("کف", m.Floors.ToString())
                }
            });

            var mats = m.UsedMaterials;
            if (mats.Count > 0)
            {
                var t = Table("مصالح", "نام", "نوع", "f'c (MPa)", "fy (MPa)", "E (MPa)");
                foreach (var x in mats)
                    Row(t, x.Name, x.Type ?? "", EtabsTextModel.F(x.Fc * m.ToMPa), EtabsTextModel.F(x.Fy * m.ToMPa), EtabsTextModel.F(x.E * m.ToMPa));
                Add(ch, "مصالح", t);
            }

            // A loading section is made when there are patterns or seismic loads, and the seismic
            // table goes into that same section.
            if (m.LoadPatterns.Count > 0 || m.Seismic.Count > 0)
            {
                var t = Table("الگوهای بار", "نام", "نوع", "ضریب وزن");
                foreach (var lp in m.LoadPatterns) Row(t, lp.Name, lp.Type ?? "", EtabsTextModel.F(lp.SelfWeight));
                sec = Add(ch, "بارگذاری", t);
                if (m.Seismic.Count > 0)
                {
                    var ts = Table("بار زلزله", "نام", "جهت", "خروج از مرکزیت", "C", "K");
                    foreach (var e in m.Seismic) Row(ts, e.Name, e.Dir ?? "", EtabsTextModel.F(e.Ecc), EtabsTextModel.F(e.C), EtabsTextModel.F(e.K));
                    sec.Contents.Add(ts);
                }
            }

            // Only spectra with at least two points are charted, and no section is added when the
            // chart call returns null.
            foreach (var sp in m.Spectra.Where(x => x.Value.Count >= 2))
            {
                var s = new BookletCharts.Series { Name = sp.Key };
                foreach (var pt in sp.Value) s.Points.Add(new PointF((float)pt[0], (float)pt[1]));
                var png = BookletCharts.Line(NextChart(), "T (s)", "B", new[] { s });
                if (png != null) Add(ch, "طیف طرح " + sp.Key, new ImageContent { ImagePath = png, Caption = "طیف " + sp.Key, Width = 500 });
            }

            if (m.Combos.Count > 0)
            {
                var t = Table("ترکیب‌های بار", "نام", "ترکیب");
                foreach (var c in m.Combos) Row(t, c.Name, c.Formula());
                Add(ch, "ترکیب‌های بار", t);
            }
            return ch;
        }

        // ---------------------------------------------------------------- فصل نتایج
        private BookletChapter ResultsChapter(int number)
        {
            var ch = new BookletChapter { Number = number, Title = "نتایج کنترل‌ها", Intro = "نتیجهٔ هر کنترل روی مدل، به ترتیب اجرا." };
            // Runs are listed in time order, and each section is numbered chapter-k.
            foreach (var step in _p.Steps.Values.OrderBy(x => x.Time))
            {
                // The Report object is optional; the headline falls back to the step summary
                // through Pick.
                var rp = step.Result["Report"] as JObject;
                var sec = new BookletSection
                {
                    Number = number + "-" + (ch.Sections.Count + 1),
                    Title = string.IsNullOrWhiteSpace(step.Title) ? step.ControlId : step.Title,
                    Headline = Pick(rp == null ? null : (string)rp["Headline"], step.Summary),
                    Source = "پوشه: " + Path.GetFileName(step.Folder) + " — " + step.Time.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture),
                    InSummary = true,
                    State = StateOf(step.Status)
                };
                var blocks = rp == null ? null : rp["Blocks"] as JArray;
                // Structured Blocks take priority; otherwise the plain Tables array is used.
                if (blocks != null && blocks.Count > 0) AddBlocks(sec, blocks);
                else AddTables(sec, step.Result["Tables"] as JArray);
                // Later runs of the same control are appended as quote paragraphs with their time.
                foreach (var f in step.Followups)
                    sec.Contents.Add(new ParagraphContent { Text = "اجرای بعدی (" + f.Time.ToString("HH:mm", CultureInfo.InvariantCulture) + "): " + f.Summary, Style = ParagraphStyle.Quote });
                ch.Sections.Add(sec);
            }
            return ch;
        }

        private static SectionState StateOf(string status)
        {
            // Only exact lowercase matches are recognised; any other value, null included, maps to
            // Fail.
            switch (status)
            {
                case "pass": return SectionState.Pass;
                case "warning": return SectionState.Warning;
                case "info": return SectionState.Info;
                case "notapplicable": return SectionState.NotApplicable;
                default: return SectionState.Fail;
            }
        }

        private void AddBlocks(BookletSection sec, JArray blocks)
        {
            foreach (var b in blocks.OfType<JObject>())
            {
                string text = (string)b["Text"];
                // Kinds are trimmed and lowercased. Unknown kinds and entries that are not objects
                // are skipped.
                switch (((string)b["Kind"] ?? "").Trim().ToLowerInvariant())
                {
                    case "section":
                        sec.Contents.Add(new SubHeadingContent { Text = (string)b["Title"] });
                        break;
                    case "paragraph":
                        // Bold is set only when the flag is present and true.
                        sec.Contents.Add(new ParagraphContent { Text = text, Bold = (bool?)b["Bold"] == true });
                        break;
                    case "quote":
                        sec.Contents.Add(new ParagraphContent { Text = text, Style = ParagraphStyle.Quote });
                        break;
                    case "reference":
                        sec.Contents.Add(new ParagraphContent { Text = text, Style = ParagraphStyle.Reference });
                        break;
                    case "formula":
                        sec.Contents.Add(new FormulaContent { Formula = text, Description = (string)b["Description"] });
                        break;
                    case "note":
                        sec.Contents.Add(new NoteContent { Text = text, Title = (string)b["Title"], Type = NoteTypeOf((string)b["NoteType"]) });
                        break;
                    case "table":
                        if (b["Table"] is JObject t) AddTable(sec, t);
                        break;
                }
            }
        }

        private void AddTables(BookletSection sec, JArray tables)
        {
            if (tables == null) return;
            foreach (var t in tables.OfType<JObject>()) AddTable(sec, t);
        }

        /// <summary>جدولِ نتیجه؛ خانه‌ها یا متن ساده‌اند یا {Text, Status, Bold}.</summary>
        private void AddTable(BookletSection sec, JObject src)
        {
            var t = new TableContent { Caption = (string)src["Title"], DescriptionBefore = (string)src["Above"], Description = (string)src["Below"] };
            if (src["Columns"] is JArray cols) t.Headers.AddRange(cols.Select(c => (string)c ?? ""));
            if (src["Rows"] is JArray rows)
                foreach (var r in rows.OfType<JArray>())
                    t.Rows.Add(r.Select(c => c is JObject o
                        ? new TableCell((string)o["Text"] ?? "", CellStatusOf((string)o["Status"])) { Bold = (bool?)o["Bold"] == true }
                        : new TableCell(c.Type == JTokenType.Null ? "" : c.ToString())).ToList());
            // A table with neither headers nor rows is dropped, and no chart is made for it.
            if (t.Headers.Count == 0 && t.Rows.Count == 0) return;
            sec.Contents.Add(t);
            var png = StoryChart(t);
            if (png != null) sec.Contents.Add(new ImageContent { ImagePath = png, Caption = t.Caption, Width = 500 });
        }

        /// <summary>
        /// جدولی که ستون اولش طبقه است و ستون‌های عددی دارد، به نمودار پروفیل طبقات تبدیل می‌شود.
        /// ترتیب طبقات از مدل گرفته می‌شود؛ بدون مدل، ردیف‌ها از بالا به پایین فرض می‌شوند.
        /// </summary>
        private string StoryChart(TableContent t)
        {
            // A chart needs at least one value column and one row, and a first header naming
            // stories in English or Persian, compared without case.
            if (t.Headers.Count < 2 || t.Rows.Count == 0) return null;
            string h0 = t.Headers[0].ToLowerInvariant();
            if (!h0.Contains("story") && !h0.Contains("طبقه")) return null;

            var names = t.Rows.Select(r => r.Count > 0 ? r[0].Text : "").Distinct().ToList();
            var order = _p.Model == null ? null : _p.Model.Stories.Select(s => s.Name).Reverse().ToList();
            // The model's story names, reversed, set the order when every table story appears in
            // the model. Otherwise the table's row order is reversed.
            List<string> bottomUp = order != null && names.All(order.Contains)
                ? order.Where(names.Contains).ToList()
                : Enumerable.Reverse(names).ToList();
            // A profile needs at least two story levels.
            if (bottomUp.Count < 2) return null;

            var series = new List<BookletCharts.Series>();
            // Up to four columns are charted. A column is dropped if any row lacks a cell there or
            // the cell does not parse as an invariant number.
            for (int c = 1; c < t.Headers.Count && series.Count < 4; c++)
            {
                var s = new BookletCharts.Series { Name = t.Headers[c] };
                bool numeric = true;
                foreach (var r in t.Rows)
                {
                    double v;
                    if (r.Count <= c || !double.TryParse(r[c].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { numeric = false; break; }
                    // x is the value and y the story's index in bottomUp. Example: rows Story3,
                    // Story2, Story1 with no model put Story1 at 0.
                    s.Points.Add(new PointF((float)v, bottomUp.IndexOf(r[0].Text)));
                }
                if (numeric) series.Add(s);
            }
            if (series.Count == 0) return null;
            // A chart title is passed only when there is a single series.
            return BookletCharts.StoryProfile(NextChart(), series.Count == 1 ? series[0].Name : null, bottomUp, series);
        }

        // ---------------------------------------------------------------- ابزار
        private string NextChart()
        {
            // Creating the folder each time has no effect once it exists. Names run chart-01.png,
            // chart-02.png and so on.
            Directory.CreateDirectory(_charts);
            return Path.Combine(_charts, "chart-" + (++_chartNo).ToString("00") + ".png");
        }

        private static BookletSection Add(BookletChapter ch, string title, ReportContent content)
        {
            // Sections are numbered chapter-k in the order added.
            var s = new BookletSection { Number = ch.Number + "-" + (ch.Sections.Count + 1), Title = title };
            s.Contents.Add(content);
            ch.Sections.Add(s);
            return s;
        }

        private static TableContent Table(string caption, params string[] headers)
        {
            var t = new TableContent { Caption = caption };
            t.Headers.AddRange(headers);
            return t;
        }

        private static void Row(TableContent t, params string[] cells)
        {
            // Null cells become empty text.
            t.Rows.Add(cells.Select(c => new TableCell(c ?? "")).ToList());
        }

        private static string Pick(params string[] values)
        {
            // Returns the first value that is not blank, or an empty string.
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        }

        private static CellStatus CellStatusOf(string s)
        {
            // Accepts pass/ok, fail/danger and warning/warn; anything else has no status.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "pass": case "ok": return CellStatus.Pass;
                case "fail": case "danger": return CellStatus.Fail;
                case "warning": case "warn": return CellStatus.Warning;
                default: return CellStatus.None;
            }
        }

        private static NoteType NoteTypeOf(string s)
        {
            // Unknown or missing note types become Info.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "success": return NoteType.Success;
                case "warning": return NoteType.Warning;
                case "danger": return NoteType.Danger;
                default: return NoteType.Info;
            }
        }
    }
}

/*
 * Fills the shared right-hand panel with the controls for step four (storey count and heights,
 * basement and rooftop toggles, default slab system, structure health check and DXF save) and
 * builds an inspector card for the currently selected plan box. Almost every edit handler calls
 * PushUndo before changing `_plan` or the selected box, then calls Redraw and, where the set of
 * visible rows depends on the change, RebuildRightPanel. AddBox places a new box centred on the
 * plot and selects it, which makes the inspector appear on the next rebuild. ToolBtn switches
 * `_tool` and drops any half-started wall or beam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    public partial class VisualPlanDesignerWindow : Window
    {
        // ---------------- Step 4 (storeys / finish) ----------------
        private void BuildStep4Panel()
        {
            _rightPanel.Children.Add(Ui.H2("۴. طبقات و ساخت نقشهٔ سازه"));
            _rightPanel.Children.Add(Ui.Muted("خروجی DXF استاندارد R12 روی لایه‌های S-* ساخته می‌شود و مستقیم وارد ETABS می‌شود.", 12));
            _rightPanel.Children.Add(new Border { Height = 8 });
            // The slider value is rounded to an int, so 3.6 becomes 4 storeys. The storey tabs are
            // rebuilt because the set of tabs depends on this count.
            _rightPanel.Children.Add(NumRow("تعداد طبقات (شامل بام):", _plan.StoryCount, 1, 20, v => { PushUndo(); _plan.StoryCount = (int)Math.Round(v); RebuildStoryTabs(); }));
            // The two height handlers only record an undo step and store the value; they neither
            // redraw nor rebuild the tabs.
            _rightPanel.Children.Add(NumRow("ارتفاع طبقات تیپ (متر):", _plan.StoryHeight, 2.4, 5.5, v => { PushUndo(); _plan.StoryHeight = v; }));
            _rightPanel.Children.Add(NumRow("ارتفاع همکف (متر):", _plan.GroundHeight, 2.4, 6.5, v => { PushUndo(); _plan.GroundHeight = v; }));
            _rightPanel.Children.Add(NumRow("شروع بالکن از طبقهٔ:", _plan.BalconyFromStory, 1, 10, v => { PushUndo(); _plan.BalconyFromStory = (int)Math.Round(v); }));
            var chkBase = new CheckBox { Content = "زیرزمین (دال بتنی + دیوار حائل + پارکینگ)", IsChecked = _plan.HasBasement, Margin = new Thickness(0, 6, 0, 5), FontSize = 12.2 };
            chkBase.Checked += (a, b) => { PushUndo(); _plan.HasBasement = true; RebuildStoryTabs(); Redraw(); };
            // If the basement is switched off while its tab is active, the active tab is moved to
            // "all" before the tabs are rebuilt, so `_activeTab` never names a tab that no longer
            // exists.
            chkBase.Unchecked += (a, b) => { PushUndo(); _plan.HasBasement = false; if (_activeTab == "basement") _activeTab = "all"; RebuildStoryTabs(); Redraw(); };
            _rightPanel.Children.Add(chkBase);
            var chkPen = new CheckBox { Content = "خرپشته / موتورخانه آسانسور روی بام", IsChecked = _plan.HasPenthouse, Margin = new Thickness(0, 0, 0, 8), FontSize = 12.2 };
            // The penthouse flag is only stored; nothing is redrawn for it here.
            chkPen.Checked += (a, b) => { PushUndo(); _plan.HasPenthouse = true; };
            chkPen.Unchecked += (a, b) => { PushUndo(); _plan.HasPenthouse = false; };
            _rightPanel.Children.Add(chkPen);
            _rightPanel.Children.Add(SectionLabel("سیستم سقف اصلی (پیش‌فرض همهٔ چشمه‌ها):"));
            var cbSlab = new ComboBox { Margin = new Thickness(0, 4, 0, 10), FontSize = 12.2 };
            cbSlab.Items.Add("تیرچه بلوک — یک‌طرفه (S-SLAB-TIRCHE)");
            cbSlab.Items.Add("تیرچه دوبل — یک‌طرفه (S-SLAB-TIRCHE-DOBL)");
            cbSlab.Items.Add("وافل یک‌طرفه — Ribbed (S-SLAB-WAFFLE-1WAY)");
            cbSlab.Items.Add("وافل دوطرفه — Waffle (S-SLAB-WAFFLE)");
            cbSlab.Items.Add("دال بتنی — Slab (S-SLAB-DAL)");
            // Maps the stored slab code to a list index. Any value not listed, including "joist"
            // itself, falls through to index 0.
            cbSlab.SelectedIndex = _plan.SlabSystem == "joistDouble" ? 1 : (_plan.SlabSystem == "waffle1Way" ? 2 : (_plan.SlabSystem == "waffle" ? 3 : (_plan.SlabSystem == "solid" ? 4 : 0)));
            cbSlab.SelectionChanged += (a, b) => {
                // The order of this array must match the order of the combo items above, because
                // the selected index is used directly to pick the code.
                var arr = new[] { "joist", "joistDouble", "waffle1Way", "waffle", "solid" };
                // The range guard skips index -1, which the combo reports when nothing is
                // selected.
                if (cbSlab.SelectedIndex >= 0 && cbSlab.SelectedIndex < 5) { _plan.SlabSystem = arr[cbSlab.SelectedIndex]; Redraw(); }
            };
            _rightPanel.Children.Add(cbSlab);
            // ۵.۳.۲: کنترل سلامت + هایلایت قرمز
            var hc = Ui.Outline("✓ کنترل سلامت سازه و رمپ (۸ کنترل + هایلایت روی نقشه)", () =>
            {
                // The issue list is kept in a field so that Redraw can highlight the flagged
                // elements in red. The redraw happens before the message box, so the highlights
                // are already on screen while the dialog is open.
                _healthIssues = VisualPlanAutoLayout.PreFlightCheckDetailed(_plan);
                Redraw();
                // An empty issue list gives the success message. Otherwise each issue's Message is
                // listed on its own line.
                if (_healthIssues.Count == 0) Ui.Say(this, "✓ همهٔ ۸ کنترل سلامت سازه، پارکینگ و رمپ (مبحث ۴، ۹ و ۲۸۰۰) بدون خطا هستند و نقشه آمادهٔ ارسال به ETABS است.");
                else Ui.Say(this, "موارد نیازمند توجه (روی نقشه با رنگ قرمز هایلایت شدند):\n\n" + string.Join("\n", System.Linq.Enumerable.Select(_healthIssues, x => x.Message)));
            });
            hc.HorizontalAlignment = HorizontalAlignment.Stretch; hc.Margin = new Thickness(0, 2, 0, 6);
            _rightPanel.Children.Add(hc);
            // ۵.۳.۲: ذخیره فایل DXF در مسیر دلخواه
            var bxBtn = Ui.Outline("💾 ذخیره فایل DXF در مسیر دلخواه…", () => FinishAndExport(true));
            bxBtn.HorizontalAlignment = HorizontalAlignment.Stretch; bxBtn.Margin = new Thickness(0, 2, 0, 8);
            _rightPanel.Children.Add(bxBtn);
            _rightPanel.Children.Add(Ui.Note("با کلیک روی «ساخت نقشه و ادامه به ETABS»، فایل DXF ساخته و مستقیماً وارد مرحلهٔ ساخت مدل می‌شود.", Theme.Ok, Theme.OkSoft));
        }

        // ---------------- Inspector for the currently selected BOX ----------------
        private void AddSelectedBoxInspector()
        {
            // The selection is copied into a local, so every handler created below edits this same
            // box object even if `_selBox` changes later. With no selection, no inspector is
            // added.
            VisualBox sel = _selBox;
            if (sel == null) return;
            _rightPanel.Children.Add(new Border { Height = 6 });
            var ins = new StackPanel();
            ins.Children.Add(new TextBlock { Text = "ویرایش: " + sel.Label + " (" + ScopeTitle(sel.StoryScope) + ")", FontWeight = FontWeights.Bold, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 5) });
            // Width and height rows are hidden only for curved ramps, whose size is set by the
            // inner radius, ramp width and arc angle rows further down.
            if (sel.Kind != PlanBoxKind.Ramp || !sel.RampIsCurved)
            {
                ins.Children.Add(NumRow("عرض W (متر):", sel.W, 0.5, 15, v => { PushUndo(); sel.W = v; Redraw(); }));
                ins.Children.Add(NumRow("طول H (متر):", sel.H, 0.5, 22, v => { PushUndo(); sel.H = v; Redraw(); }));
            }
            // Positions may go 5 m past the plot on each side. For a plot 12 m wide, X may range
            // from -5 to 17.
            ins.Children.Add(NumRow("موقعیت X (متر):", sel.X, -5, _plan.Width + 5, v => { PushUndo(); sel.X = v; Redraw(); }));
            ins.Children.Add(NumRow("موقعیت Y (متر):", sel.Y, -5, _plan.Length + 5, v => { PushUndo(); sel.Y = v; Redraw(); }));

            if (sel.Kind == PlanBoxKind.Balcony)
            {
                ins.Children.Add(SectionLabel("شکل بالکن (مستطیل / مورب / قوسی / دایره‌ای):"));
                var balShapes = new WrapPanel { Margin = new Thickness(0, 2, 0, 5) };
                // Clearing CustomPoly returns the balcony to the rectangle described by X, Y, W, H
                // and rotation.
                balShapes.Children.Add(MiniAddBtn("مستطیل", () => { PushUndo(); sel.BalconyShape = "rect"; sel.CustomPoly.Clear(); RebuildRightPanel(); Redraw(); }));
                balShapes.Children.Add(MiniAddBtn("مورب / گوشه آزاد", () =>
                {
                    PushUndo();
                    sel.BalconyShape = "skew";
                    // An existing polygon of three or more points is kept. Only a balcony without
                    // one is snapped to get a starting polygon.
                    if (sel.CustomPoly.Count < 3) VisualPlanAutoLayout.SnapBalconyToNearestEdge(_plan, sel);
                    RebuildRightPanel(); Redraw();
                }));
                // The arc depth starts from the box height but is never below 0.8 m. H = 0.5 gives
                // 0.8, and H = 1.5 gives 1.5.
                balShapes.Children.Add(MiniAddBtn("قوسی / نیم‌دایره", () => { PushUndo(); sel.BalconyShape = "arc"; sel.BalconyArcDepth = Math.Max(0.8, sel.H); RebuildRightPanel(); Redraw(); }));
                balShapes.Children.Add(MiniAddBtn("دایره‌ای", () => { PushUndo(); sel.BalconyShape = "circle"; sel.CustomPoly.Clear(); RebuildRightPanel(); Redraw(); }));
                balShapes.Children.Add(MiniAddBtn("🧲 چسباندن به ضلع/تیر (بدون گپ)", () => { PushUndo(); VisualPlanAutoLayout.SnapBalconyToNearestEdge(_plan, sel); RebuildRightPanel(); Redraw(); }));
                balShapes.Children.Add(MiniAddBtn("+ افزودن نقطه (حفظ شکل قوسی/دلخواه)", () =>
                {
                    PushUndo();
                    if (sel.BalconyShape == "arc" || sel.BalconyShape == "circle")
                    {
                        // Arc and circle outlines are turned into an editable free polygon by
                        // sampling the generated outline, so the curve is kept approximately.
                        var outline = VisualPlanAutoLayout.BuildBalconyPolygon(sel);
                        var picked = new List<PlanPt>();
                        // The stride aims at about seven to eight samples. For a 40-point outline
                        // the stride is 5, which picks indices 0, 5, …, 35, eight points. For a
                        // 6-point outline, 6 / 7 is 0, so the stride is clamped to 1 and all 6
                        // points are kept.
                        int stride = Math.Max(1, outline.Count / 7);
                        for (int i = 0; i < outline.Count; i += stride)
                            picked.Add(new PlanPt(Math.Round(outline[i].X, 2), Math.Round(outline[i].Y, 2)));
                        // The shape switches to "free" only if at least three points were sampled.
                        // Otherwise the balcony is left unchanged, although an undo step was
                        // already pushed.
                        if (picked.Count >= 3) { sel.CustomPoly = picked; sel.BalconyShape = "free"; }
                    }
                    else
                    {
                        // Rectangle, skew or free balconies without a polygon are snapped first to
                        // obtain one. If that still gives fewer than three points, no point is
                        // added.
                        if (sel.CustomPoly.Count < 3) VisualPlanAutoLayout.SnapBalconyToNearestEdge(_plan, sel);
                        if (sel.CustomPoly.Count >= 3)
                        {
                            int edgeIdx = 1;
                            double edgeLen = -1;
                            // The longest-edge search starts at index 1, so the edge from point 0
                            // to point 1 is never chosen. The modulo includes the closing edge
                            // from the last point back to point 0. For (0,0),(4,0),(4,1),(0,1) the
                            // edges checked have lengths 1, 4 and 1, so edgeIdx becomes 2.
                            for (int i = 1; i < sel.CustomPoly.Count; i++)
                            {
                                PlanPt p0 = sel.CustomPoly[i];
                                PlanPt p1 = sel.CustomPoly[(i + 1) % sel.CustomPoly.Count];
                                double len = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
                                if (len > edgeLen) { edgeLen = len; edgeIdx = i; }
                            }
                            PlanPt from = sel.CustomPoly[edgeIdx];
                            PlanPt to = sel.CustomPoly[(edgeIdx + 1) % sel.CustomPoly.Count];
                            // The rounded midpoint is inserted right after the edge's start point,
                            // which splits that edge. In the example, (2,1) goes in at index 3.
                            sel.CustomPoly.Insert(edgeIdx + 1, new PlanPt(Math.Round((from.X + to.X) / 2, 2), Math.Round((from.Y + to.Y) / 2, 2)));
                            sel.BalconyShape = "free";
                        }
                    }
                    RebuildRightPanel(); Redraw();
                }));
                ins.Children.Add(balShapes);
                // The arc depth row only appears for arc balconies, which is why every shape
                // button rebuilds the panel.
                if (sel.BalconyShape == "arc")
                    ins.Children.Add(NumRow("عمق قوس بالکن (متر):", sel.BalconyArcDepth, 0.4, 3, v => { PushUndo(); sel.BalconyArcDepth = v; Redraw(); }));
                // Rotation is editable only while there is no custom polygon. Once points exist,
                // the balcony is shaped by dragging its corners instead.
                if (sel.CustomPoly.Count == 0)
                    ins.Children.Add(NumRow("زاویه چرخش بالکن (°):", sel.RotationDeg, 0, 359, v => { PushUndo(); sel.RotationDeg = v; Redraw(); }));
                else
                    ins.Children.Add(Ui.Note("نقاط سبز گوشه‌های بالکن را با ماوس بکشید؛ خودکار به ستون‌ها و اضلاع زمین می‌چسبند (بدون گپ).", Theme.Ok, Theme.OkSoft));
                ins.Children.Add(Ui.Muted("مختصات X,Y نقاط بالکن (جداشده با ;):", 11));
                var xyBox = new TextBox
                {
                    Text = VisualPlanAutoLayout.FormatPolyXY(sel.CustomPoly.Count >= 3 ? sel.CustomPoly : VisualPlanAutoLayout.BuildBalconyPolygon(sel)),
                    FlowDirection = FlowDirection.LeftToRight, FontSize = 11, Padding = new Thickness(5, 3, 5, 3),
                    Margin = new Thickness(0, 2, 0, 4), TextWrapping = TextWrapping.Wrap, AcceptsReturn = false
                };
                ins.Children.Add(xyBox);
                ins.Children.Add(MiniAddBtn("✓ اعمال مختصات X,Y", () =>
                {
                    var pts = VisualPlanAutoLayout.ParsePolyXY(xyBox.Text);
                    // Input with fewer than three valid pairs changes nothing and only shows a
                    // hint.
                    if (pts.Count >= 3)
                    {
                        PushUndo();
                        sel.CustomPoly = pts;
                        sel.BalconyShape = "free";
                        // X and Y move to the lower-left corner of the points' bounding box. For
                        // the sample in the hint, this is X = 0 and Y = 17.5. W and H are not
                        // updated here.
                        sel.X = pts.Min(p => p.X);
                        sel.Y = pts.Min(p => p.Y);
                        RebuildRightPanel(); Redraw();
                        return;
                    }
                    Ui.Say(this, "حداقل ۳ جفت مختصات معتبر وارد کنید (مثلاً: 0,18 ; 4,17.5 ; 4,19 ; 0,19.2).");
                }));
            }

            // Stairs, elevators, openings, storage and setbacks share the trapezoid and corner
            // tools below.
            if (sel.Kind == PlanBoxKind.Stair || sel.Kind == PlanBoxKind.Elevator || sel.Kind == PlanBoxKind.Opening || sel.Kind == PlanBoxKind.Storage || sel.Kind == PlanBoxKind.Setback)
            {
                ins.Children.Add(SectionLabel("شکل، قناس (ذوزنقه) و بستن گپ:"));
                var boxShapes = new WrapPanel { Margin = new Thickness(0, 2, 0, 5) };
                // Bounds are synced from the polygon before it is cleared, so the resulting
                // rectangle covers the same extent as the irregular shape did.
                boxShapes.Children.Add(MiniAddBtn("مستطیل", () => { PushUndo(); SyncBoxBoundsFromPoly(sel); sel.CustomPoly.Clear(); RebuildRightPanel(); Redraw(); }));
                boxShapes.Children.Add(MiniAddBtn("⬟ قناس / گوشه آزاد (ذوزنقه)", () => { PushUndo(); EnsureBoxPoly(sel); RebuildRightPanel(); Redraw(); }));
                boxShapes.Children.Add(MiniAddBtn("+ افزودن گوشه", () =>
                {
                    PushUndo();
                    EnsureBoxPoly(sel);
                    if (sel.CustomPoly.Count >= 3)
                    {
                        // Unlike the balcony version, this search starts at edge 0, so every edge
                        // can be split. Ties keep the first edge because the comparison is strict.
                        // For a 3×5 box at the origin, edge 1 from (3,0) to (3,5) wins, and
                        // (3,2.5) is inserted at index 2.
                        int edgeIdx = 0;
                        double edgeLen = -1;
                        for (int i = 0; i < sel.CustomPoly.Count; i++)
                        {
                            PlanPt p0 = sel.CustomPoly[i];
                            PlanPt p1 = sel.CustomPoly[(i + 1) % sel.CustomPoly.Count];
                            double len = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
                            if (len > edgeLen) { edgeLen = len; edgeIdx = i; }
                        }
                        PlanPt from = sel.CustomPoly[edgeIdx];
                        PlanPt to = sel.CustomPoly[(edgeIdx + 1) % sel.CustomPoly.Count];
                        sel.CustomPoly.Insert(edgeIdx + 1, new PlanPt(Math.Round((from.X + to.X) / 2, 2), Math.Round((from.Y + to.Y) / 2, 2)));
                    }
                    RebuildRightPanel(); Redraw();
                }));
                boxShapes.Children.Add(MiniAddBtn("🧲 بستن گپ (تطبیق با اضلاع کناری)", () => { PushUndo(); SnapBoxToAdjacentEdges(sel); RebuildRightPanel(); Redraw(); }));
                ins.Children.Add(boxShapes);
                ins.Children.Add(Ui.Note("نقاط سبز گوشه‌ها را مستقیم روی ترسیم بکشید تا سایز یا شکل (ذوزنقه/قناس) عوض شود؛ خودکار به ستون و تیر می‌چسبند.", Theme.Ok, Theme.OkSoft));
                List<PlanPt> corners;
                // Without a polygon, the corners come from X, Y, W and H in the order lower-left,
                // lower-right, upper-right, upper-left. No rotation is applied.
                if (sel.CustomPoly == null || sel.CustomPoly.Count < 3)
                {
                    corners = new List<PlanPt>
                    {
                        new PlanPt(sel.X, sel.Y),
                        new PlanPt(sel.X + sel.W, sel.Y),
                        new PlanPt(sel.X + sel.W, sel.Y + sel.H),
                        new PlanPt(sel.X, sel.Y + sel.H)
                    };
                }
                else corners = sel.CustomPoly;
                ins.Children.Add(Ui.Muted("مختصات X,Y گوشه‌ها (جداشده با ;):", 11));
                var cornerXyBox = new TextBox
                {
                    Text = VisualPlanAutoLayout.FormatPolyXY(corners),
                    FlowDirection = FlowDirection.LeftToRight, FontSize = 11, Padding = new Thickness(5, 3, 5, 3),
                    Margin = new Thickness(0, 2, 0, 4), TextWrapping = TextWrapping.Wrap, AcceptsReturn = false
                };
                ins.Children.Add(cornerXyBox);
                ins.Children.Add(MiniAddBtn("✓ اعمال مختصات X,Y", () =>
                {
                    var pts = VisualPlanAutoLayout.ParsePolyXY(cornerXyBox.Text);
                    if (pts.Count >= 3)
                    {
                        PushUndo();
                        sel.CustomPoly = pts;
                        // After new corners are accepted, the box bounds are re-derived from them,
                        // so X, Y, W and H stay consistent with the polygon.
                        SyncBoxBoundsFromPoly(sel);
                        RebuildRightPanel(); Redraw();
                        return;
                    }
                    Ui.Say(this, "حداقل ۳ جفت مختصات معتبر وارد کنید.");
                }));
            }

            if (sel.Kind == PlanBoxKind.Ramp)
            {
                var chkCurved = new CheckBox { Content = "رمپ قوسی / نیم‌دایره (مبحث ۴)", IsChecked = sel.RampIsCurved, Margin = new Thickness(0, 4, 0, 4), FontSize = 12 };
                // Toggling the curved flag rebuilds the panel, because it decides which size rows
                // are shown.
                chkCurved.Checked += (a, b) => { PushUndo(); sel.RampIsCurved = true; RebuildRightPanel(); Redraw(); };
                chkCurved.Unchecked += (a, b) => { PushUndo(); sel.RampIsCurved = false; RebuildRightPanel(); Redraw(); };
                ins.Children.Add(chkCurved);
                ins.Children.Add(NumRow("زاویه چرخش رمپ (°):", sel.RotationDeg, 0, 359, v => { PushUndo(); sel.RotationDeg = v; RebuildRightPanel(); Redraw(); }));
                var rampBtns = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                // The modulo keeps the angle below 360. For example, 300 + 90 = 390 becomes 30.
                rampBtns.Children.Add(MiniAddBtn("↻ چرخش +۹۰°", () => { PushUndo(); sel.RotationDeg = (sel.RotationDeg + 90) % 360; RebuildRightPanel(); Redraw(); }));
                rampBtns.Children.Add(MiniAddBtn("↻ +۴۵°", () => { PushUndo(); sel.RotationDeg = (sel.RotationDeg + 45) % 360; RebuildRightPanel(); Redraw(); }));
                rampBtns.Children.Add(MiniAddBtn("🧲 اتصال شروع رمپ به تیر/ستون", () => { PushUndo(); VisualPlanAutoLayout.SnapRampStartToBeamOrColumn(_plan, sel); RebuildRightPanel(); Redraw(); }));
                ins.Children.Add(rampBtns);
                ins.Children.Add(Ui.Muted("نکته: دایرهٔ نارنجی ↻ روی انتهای رمپ را با ماوس بکشید تا به هر زاویه‌ای بچرخد.", 10.8));
                if (sel.RampIsCurved)
                {
                    // The slider minimums sit below the figures in the labels, so the sliders do
                    // not enforce those limits. The check below reports whether the ramp passes.
                    ins.Children.Add(NumRow("شعاع داخلی (≥4.57m):", sel.RampInnerRadius, 2.5, 12, v => { PushUndo(); sel.RampInnerRadius = v; RebuildRightPanel(); Redraw(); }));
                    ins.Children.Add(NumRow("عرض رمپ (≥3.65m):", sel.RampWidth, 3, 7.5, v => { PushUndo(); sel.RampWidth = v; RebuildRightPanel(); Redraw(); }));
                    ins.Children.Add(NumRow("زاویه قوس (۹۰ تا ۱۸۰°):", sel.RampArcDeg, 45, 180, v => { PushUndo(); sel.RampArcDeg = v; RebuildRightPanel(); Redraw(); }));
                }
                double rampSlope;
                bool rampOk;
                // The ramp is checked against the basement height. The returned text is shown, and
                // the ok flag picks the note's colours.
                string rampMsg = VisualPlanAutoLayout.EvaluateRampMabhas4(sel, _plan.BasementHeight, out rampSlope, out rampOk);
                ins.Children.Add(Ui.Note(rampMsg, rampOk ? Theme.Ok : Theme.Warn, rampOk ? Theme.OkSoft : Theme.WarnSoft));
                // The number of columns that collide with the ramp is reported. Nothing is shown
                // when there are none.
                List<VisualColumn> hitCols = VisualPlanAutoLayout.GetRampCollidingColumns(_plan, sel);
                if (hitCols.Count > 0)
                    ins.Children.Add(Ui.Note("⚠ برخورد رمپ با " + hitCols.Count + " ستون! ستون‌ها با دایرهٔ قرمز مشخص شدند — رمپ را بچرخانید یا ستون را جابجا کنید.", Theme.Hex("#C62828"), Theme.WarnSoft));
            }

            if (sel.Kind == PlanBoxKind.Elevator)
            {
                var cbType = new ComboBox { Margin = new Thickness(0, 5, 0, 4), FontSize = 12 };
                cbType.Items.Add("کششی با موتورخانه (MR)");
                cbType.Items.Add("کششی بدون موتورخانه (MRL)");
                cbType.Items.Add("هیدرولیک");
                // Any elevator type other than "mrl" or "hydraulic" shows as the first option.
                cbType.SelectedIndex = sel.ElevatorType == "mrl" ? 1 : (sel.ElevatorType == "hydraulic" ? 2 : 0);
                cbType.SelectionChanged += (a, b) => { sel.ElevatorType = cbType.SelectedIndex == 1 ? "mrl" : (cbType.SelectedIndex == 2 ? "hydraulic" : "mr"); };
                ins.Children.Add(cbType);
            }

            // After removal the selection is cleared, so the rebuilt panel no longer shows an
            // inspector for the deleted box.
            var delBtn = Ui.Outline("🗑 حذف این مورد", () => { PushUndo(); _plan.Boxes.Remove(sel); _selBox = null; RebuildRightPanel(); Redraw(); });
            delBtn.Margin = new Thickness(0, 6, 0, 0);
            ins.Children.Add(delBtn);
            _rightPanel.Children.Add(Ui.Card(ins, Theme.Side, Theme.Line));
        }

        /// <summary>
        /// Any value other than north, east or west, including null, gets the south label.
        /// </summary>
        private static string SideNameFa(string s)
        {
            if (s == "north") return "شمال";
            if (s == "east") return "شرق";
            if (s == "west") return "غرب";
            return "جنوب";
        }

        /// <summary>
        /// Any scope that is not one of the four named values is shown as a storey, with the raw
        /// value added after the storey prefix.
        /// </summary>
        private static string ScopeTitle(string s)
        {
            if (s == "all") return "همه طبقات";
            if (s == "ground") return "فقط همکف";
            if (s == "roof") return "فقط بام";
            if (s == "basement") return "فقط زیرزمین";
            return "طبقه " + s;
        }

        /// <summary>
        /// The new box is centred on the plot and clamped at 0 when it is larger than the plot.
        /// With a plot 12 m wide, a 3 m box gets X = 4.5, and a 14 m box gets X = 0.
        /// </summary>
        private void AddBox(PlanBoxKind kind, double w, double h, string label)
        {
            PushUndo();
            var b = new VisualBox
            {
                Kind = kind,
                X = Math.Round(Math.Max(0, (_plan.Width - w) / 2), 2),
                Y = Math.Round(Math.Max(0, (_plan.Length - h) / 2), 2),
                W = w, H = h, Label = label,
                StoryScope = kind == PlanBoxKind.Ramp ? "basement" : _activeTab
            };
            _plan.Boxes.Add(b);
            // Selecting the new box before the rebuild makes its inspector show at once.
            _selBox = b;
            RebuildRightPanel();
            Redraw();
        }

        /// <summary>
        /// A compact outline button used for the many small actions in the inspector.
        /// </summary>
        private Button MiniAddBtn(string text, Action act) { var bt = Ui.Outline(text, act); bt.MinWidth = 0; bt.FontSize = 11.8; bt.Margin = new Thickness(0, 0, 5, 5); bt.Padding = new Thickness(9, 4, 9, 4); return bt; }

        private Button ToolBtn(string text, string mode)
        {
            bool isOn = _tool == mode;
            // Switching tools discards any stored wall start point and beam start column, so a
            // wall or beam begun with the previous tool is not carried over.
            Action act = () => { _tool = mode; _wallStartWorld = null; _beamStartCol = null; RebuildRightPanel(); Redraw(); };
            // The active tool is drawn with the primary style and the others with the outline
            // style. The panel rebuild after a switch moves that highlight.
            var bt2 = isOn ? Ui.Primary(text, act) : Ui.Outline(text, act);
            bt2.MinWidth = 0; bt2.FontSize = 11.8; bt2.Margin = new Thickness(0, 0, 5, 5); bt2.Padding = new Thickness(9, 4, 9, 4);
            return bt2;
        }
    }
}

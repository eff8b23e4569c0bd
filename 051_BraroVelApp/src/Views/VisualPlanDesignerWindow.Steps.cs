/*
 * Implements part of the plan designer window: deleting the selected item, the story tab bar and
 * per-tab box visibility, moving between the four wizard steps, polygon helpers and edge snapping
 * for boxes, and the step-1 side panel for lot size, shape, side status, balconies, setbacks and a
 * DXF underlay. Every handler works on the shared `_plan`, `_step`, `_activeTab` and selection
 * fields. Handlers that change the plan mostly call PushUndo first. They then rebuild whatever UI
 * depends on the change, usually RebuildRightPanel and Redraw, or RebuildStoryTabs for tabs. The
 * panels and tab bars are thrown away and rebuilt on each change rather than updated in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BraroVel.App.Services;

namespace BraroVel.App.Views {
    public partial class VisualPlanDesignerWindow : Window {
            /// <summary>
            /// Checks the selection fields in a fixed order and deletes only the first one that is
            /// set. A column takes every beam that references it on either end with it. A selected
            /// auto stall is not removed from the plan; its key is added to the hidden set instead.
            /// With nothing selected it returns before any undo entry, panel rebuild or redraw.
            /// </summary>
            private void DeleteSelected() {                if (_selCol != null) { PushUndo(); _plan.Beams.RemoveAll(bm => bm.ColAId == _selCol.Id || bm.ColBId == _selCol.Id); _plan.Columns.Remove(_selCol); _selCol = null; }
                else if (_selBeam != null) { PushUndo(); _plan.Beams.Remove(_selBeam); _selBeam = null; }
                else if (_selWall != null) { PushUndo(); _plan.Walls.Remove(_selWall); _selWall = null; }
                else if (_selBox != null) { PushUndo(); _plan.Boxes.Remove(_selBox); _selBox = null; }
                else if (_selManualStall != null) { PushUndo(); _plan.ManualStalls.Remove(_selManualStall); _selManualStall = null; }
                else if (!string.IsNullOrEmpty(_selAutoStallKey)) { PushUndo(); _plan.HiddenAutoStallKeys.Add(_selAutoStallKey); _selAutoStallKey = null; _selAutoStallNum = 0; }
                else return; RebuildRightPanel(); Redraw();
            }

            // ----------- تب‌های طبقات ----------
            private void RebuildStoryTabs() {
                // The whole bar is recreated on each call, so the active tab's highlight is
                // recomputed from `_activeTab` each time.
                _storyTabBar.Children.Clear();
                AddStoryTab("all", "طبقات تیپ");
                AddStoryTab("ground", "همکف");
                // Special stories are listed in ascending order, and their keys are
                // invariant-culture numbers, the same form the add button writes into
                // `_activeTab`.
                foreach (int s in _plan.SpecialStories.OrderBy(x => x))
                    AddStoryTab(s.ToString(CultureInfo.InvariantCulture), "طبقه " + s);
                AddStoryTab("roof", "بام");
                // The basement tab only appears when the plan has a basement.
                if (_plan.HasBasement) AddStoryTab("basement", "زیرزمین");
                var addTab = SmallBtn("+ طبقه خاص", () => {
                    // Searches from story 2 up for the first number below StoryCount that is not
                    // already special. With StoryCount 5 and specials {2,3} it picks 4. With
                    // specials {2,3,4}, next reaches 5, which is not below 5, so the message is
                    // shown instead.
                    int next = 2;
                    while (next < _plan.StoryCount && _plan.SpecialStories.Contains(next)) next++;
                    // The newly added story becomes the active tab straight away.
                    if (next < _plan.StoryCount) { PushUndo(); _plan.SpecialStories.Add(next); _activeTab = next.ToString(CultureInfo.InvariantCulture); RebuildStoryTabs(); Redraw(); }
                    else Ui.Say(this, "همهٔ طبقات میانی قبلاً به عنوان تب اضافه شده‌اند (برای طبقات بیشتر تعداد طبقات را در مرحله ۴ افزایش دهید).");
                });
                _storyTabBar.Children.Add(addTab);
            }

            private void AddStoryTab(string key, string title) {
                bool active = _activeTab == key;
                var tabBorder = new Border {
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(9,4,9,4), Margin = new Thickness(0,0,5,0), Cursor = Cursors.Hand,
                    Background = Theme.B(active ? Theme.Pri : Theme.Win), BorderBrush = Theme.B(active ? Theme.Pri : Theme.Line), BorderThickness = new Thickness(1),
                    Child = new TextBlock { Text = title, FontSize = 11.5, FontWeight = active ? FontWeights.Bold : FontWeights.Normal, Foreground = Theme.B(active ? Theme.Win : Theme.Ink) }
                };
                // The handler captures this tab's key and rebuilds the whole bar instead of
                // restyling this tab.
                tabBorder.MouseLeftButtonDown += (a, b) => { _activeTab = key; RebuildStoryTabs(); Redraw(); };
                _storyTabBar.Children.Add(tabBorder);
            }

            /// <summary>آیا این آیتم در تب طبقهٔ فعال نمایش داده می‌شود؛ رمپ در زیرزمین همیشه پیداست و بالکن در زیرزمین نمایش داده نمی‌شود</summary>
            private bool BoxVisibleInActiveTab(VisualBox b) {
                if (_activeTab == "all") return b.StoryScope == "all";   // طبقات تیپ فقط موارد پایه‌ای را می‌بیند
                // A ramp shows on the basement tab whatever its scope, and otherwise only on the
                // tab matching its own scope. So a ramp scoped "all" is hidden on the ground, roof
                // and special-story tabs.
                if (b.Kind == PlanBoxKind.Ramp) return _activeTab == "basement" || b.StoryScope == _activeTab;
                if (b.Kind == PlanBoxKind.Balcony && _activeTab == "basement") return false; // زیرزمین بالکن ندارد
                // Other items scoped "all" appear on every tab, plus any item whose scope equals
                // the active tab.
                return b.StoryScope == "all" || b.StoryScope == _activeTab;
            }

            // ----------- مراحل ----------
            private void GoStep(int s) {
                // Clamps the request to 1..4, so GoStep(5) lands on 4 and GoStep(0) on 1. Any
                // half-drawn wall start point is dropped so it cannot carry into another step.
                _step = Math.Max(1, Math.Min(4, s)); _wallStartWorld = null;
                // Drawing tools only survive while on step 3; every other step falls back to
                // selection.
                if (_step != 3) _tool = "select";
                RebuildStepBar(); RebuildRightPanel();
                _btnPrev.IsEnabled = _step > 1;
                _btnNext.Content = _step == 4 ? "ساخت نقشه و ادامه به ETABS ←" : "مرحله بعد ←";
                Redraw();
            }

            /// <summary>همگام‌سازی مرحله با انتخابِ آیتم در بوم (مثلاً با کلیک روی ساختمان/ستون) تا پنل کناری همان مرحلۀ مربوطه را نشان دهد</summary>
            private void SwitchStepForSelection(int targetStep) {
                // Unlike GoStep, this keeps the current tool and does not redraw. The panel is
                // rebuilt even when the step is unchanged, so it reflects the new selection.
                if (_step != targetStep) {
                    _step = Math.Max(1, Math.Min(4, targetStep)); _wallStartWorld = null;
                    RebuildStepBar();
                    _btnPrev.IsEnabled = _step > 1;
                    _btnNext.Content = _step == 4 ? "ساخت نقشه و ادامه به ETABS ←" : "مرحله بعد ←";
                }
                RebuildRightPanel();
            }

            /// <summary>
            /// Only these box kinds may take a free polygon outline; ramps and any other kinds stay
            /// rectangular.
            /// </summary>
            private static bool BoxSupportsFreePoly(PlanBoxKind k) => k == PlanBoxKind.Balcony || k == PlanBoxKind.Stair || k == PlanBoxKind.Elevator || k == PlanBoxKind.Opening || k == PlanBoxKind.Storage || k == PlanBoxKind.Setback;

            /// <summary>
            /// A polygon with at least three points is kept as is. Otherwise the rectangle corners
            /// are written counter-clockwise from (X,Y), rounded to 2 decimals. For X=1, Y=2, W=3,
            /// H=1.5 this gives (1,2),(4,2),(4,3.5),(1,3.5).
            /// </summary>
            private static void EnsureBoxPoly(VisualBox b) {
                if (b == null) return;
                if (b.CustomPoly != null && b.CustomPoly.Count >= 3) return;
                b.CustomPoly = new List<PlanPt> {
                    new PlanPt(Math.Round(b.X, 2), Math.Round(b.Y, 2)),
                    new PlanPt(Math.Round(b.X + b.W, 2), Math.Round(b.Y, 2)),
                    new PlanPt(Math.Round(b.X + b.W, 2), Math.Round(b.Y + b.H, 2)),
                    new PlanPt(Math.Round(b.X, 2), Math.Round(b.Y + b.H, 2)),
                };
            }

            /// <summary>
            /// The reverse of EnsureBoxPoly: X/Y/W/H become the polygon's bounding box. Width and
            /// height never drop below 0.3, so a polygon whose points share one X still gets W=0.3.
            /// </summary>
            private static void SyncBoxBoundsFromPoly(VisualBox b) {
                if (b == null || b.CustomPoly == null || b.CustomPoly.Count < 3) return;
                double minX = b.CustomPoly.Min(p => p.X), maxX = b.CustomPoly.Max(p => p.X);
                double minY = b.CustomPoly.Min(p => p.Y), maxY = b.CustomPoly.Max(p => p.Y);
                b.X = Math.Round(minX, 2); b.Y = Math.Round(minY, 2);
                b.W = Math.Round(Math.Max(0.3, maxX - minX), 2); b.H = Math.Round(Math.Max(0.3, maxY - minY), 2);
            }

            /// <summary>نقاط چندضلعی آیتم را به نزدیک‌ترین ستون، تیر یا ضلع زمین می‌چسباند</summary>
            private void SnapBoxToAdjacentEdges(VisualBox b) {
                if (b == null) return;
                // Guarantees a polygon exists, so a plain rectangular box has corner points to
                // move.
                EnsureBoxPoly(b);
                var lot = _plan.EffectiveLotPolygon();
                // Beam lines are built from the plan plus every other stair and elevator box. The
                // box being snapped is left out of that list.
                var beamDefs = VisualPlanGeometry.BuildBeams(_plan, _plan.Boxes.Where(x => x != b && (x.Kind == PlanBoxKind.Stair || x.Kind == PlanBoxKind.Elevator)).ToList());
                foreach (var pt in b.CustomPoly) {
                    // Snap search radius is 1.6 m. The fallback target is the point itself, so a
                    // point with nothing in range stays where it was.
                    double bestD = 1.6; double nx = pt.X; double ny = pt.Y;
                    // ستون
                    foreach (var c in _plan.Columns) {
                        double d = Math.Sqrt((c.X - pt.X) * (c.X - pt.X) + (c.Y - pt.Y) * (c.Y - pt.Y));
                        // A column must beat 0.85 of the current best, so the first column needs
                        // to be nearer than 1.36 m. Beams and lot edges are checked afterwards
                        // against the plain best distance, so one that is strictly closer replaces
                        // a column snap.
                        if (d < bestD * 0.85) { bestD = d; nx = c.X; ny = c.Y; }
                    }
                    // تیر
                    foreach (var bm in beamDefs) {
                        double ox, oy;
                        double d = ProjectOnSeg(pt.X, pt.Y, bm.X1, bm.Y1, bm.X2, bm.Y2, out ox, out oy);
                        if (d < bestD) { bestD = d; nx = ox; ny = oy; }
                    }
                    // مرز زمین
                    if (lot != null && lot.Count >= 3) {
                        for (int i = 0; i < lot.Count; i++) {
                            var p1 = lot[i]; var p2 = lot[(i + 1) % lot.Count];
                            double ox, oy;
                            double d = ProjectOnSeg(pt.X, pt.Y, p1.X, p1.Y, p2.X, p2.Y, out ox, out oy);
                            if (d < bestD) { bestD = d; nx = ox; ny = oy; }
                        }
                    }
                    // Points are updated in place inside the box's own polygon list.
                    pt.X = Math.Round(nx, 2); pt.Y = Math.Round(ny, 2);
                }
                // Bounds are refreshed so X/Y/W/H match the snapped outline.
                SyncBoxBoundsFromPoly(b);
            }

            /// <summary>
            /// Projects the point onto the segment with t clamped to 0..1 and returns the distance
            /// to that foot point. For point (2,3) on (0,0)-(4,0): t=0.5, foot (2,0), distance 3.
            /// For (6,1): t=1.5 clamps to 1, foot (4,0), distance √5≈2.24. A zero-length segment
            /// measures straight to its first end.
            /// </summary>
            private static double ProjectOnSeg(double px, double py, double x1, double y1, double x2, double y2, out double ox, out double oy) {
                double dx = x2 - x1, dy = y2 - y1;
                double len2 = dx * dx + dy * dy;
                if (len2 < 1e-9) { ox = x1; oy = y1; return Math.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1)); }
                double t = ((px - x1) * dx + (py - y1) * dy) / len2;
                t = Math.Max(0, Math.Min(1, t));
                ox = x1 + t * dx; oy = y1 + t * dy;
                return Math.Sqrt((px - ox) * (px - ox) + (py - oy) * (py - oy));
            }

            private void RebuildStepBar() {
                _stepBar.Children.Clear();
                string[] titles = { "۱. زمین و جهات", "۲. پله، آسانسور و بازشو", "۳. چیدمان، تیرها و پارکینگ", "۴. طبقات و خروجی" };
                for (int i = 0; i < titles.Length; i++) {
                    // `idx` is a per-iteration copy for the click closure. Steps before the
                    // current one get the soft "done" background.
                    int idx = i + 1; bool on = idx == _step, done = idx < _step;
                    var btn = new Border {
                        CornerRadius = new CornerRadius(8), Padding = new Thickness(11, 5, 11, 5), Margin = new Thickness(0, 0, 7, 0), Cursor = Cursors.Hand,
                        Background = Theme.B(on ? Theme.Pri : (done ? Theme.PriSoft : Theme.Side)),
                        BorderBrush = Theme.B(on ? Theme.Pri : Theme.Line), BorderThickness = new Thickness(1),
                        Child = new TextBlock { Text = titles[i], FontSize = 12.2, FontWeight = on ? FontWeights.Bold : FontWeights.Normal, Foreground = Theme.B(on ? Theme.Win : Theme.Ink) }
                    };
                    btn.MouseLeftButtonDown += (a, b) => GoStep(idx);
                    _stepBar.Children.Add(btn);
                }
            }

            /// <summary>
            /// Any step value other than 1–3 shows the step-4 panel.
            /// </summary>
            private void RebuildRightPanel() {
                _rightPanel.Children.Clear();
                if (_step == 1) { BuildStep1Panel(); return; }
                if (_step == 2) { BuildStep2Panel(); return; }
                if (_step == 3) { BuildStep3Panel(); return; }
                BuildStep4Panel();
            }

            private void BuildStep1Panel() {
                _rightPanel.Children.Add(Ui.H2("۱. زمین، شکل و جهات"));
                _rightPanel.Children.Add(Ui.Muted("ابعاد زمین، شکل آن (مستطیل/L شکل/قناس) و وضعیت ۴ ضلع را مشخص کنید.", 12));
                _rightPanel.Children.Add(new Border { Height = 8 });
                // Changing the width turns any custom lot polygon back into a rectangle before the
                // columns are refitted to the lot.
                _rightPanel.Children.Add(NumRow("عرض زمین X (متر):", _plan.Width, 5, 45, v => { PushUndo(); _plan.Width = v; if (_plan.LotPolygon.Count > 0) _plan.ResetLotPolygonToRect(); VisualPlanAutoLayout.RefitColumnsToLot(_plan); Redraw(); }));
                // Same as the width row: a new length resets a custom polygon to a rectangle and
                // refits columns.
                _rightPanel.Children.Add(NumRow("طول زمین Y (متر):", _plan.Length, 6, 55, v => { PushUndo(); _plan.Length = v; if (_plan.LotPolygon.Count > 0) _plan.ResetLotPolygonToRect(); VisualPlanAutoLayout.RefitColumnsToLot(_plan); Redraw(); }));
                _rightPanel.Children.Add(new Border { Height = 6 });

                _rightPanel.Children.Add(SectionLabel("شکل و ویرایش مرز زمین:"));
                var shapeRow = new WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
                // An empty LotPolygon means rectangle mode; the side editors below then switch to
                // the four compass sides.
                shapeRow.Children.Add(MiniAddBtn("مستطیل", () => { PushUndo(); _plan.LotPolygon.Clear(); _plan.PolygonEdgeKinds.Clear(); VisualPlanAutoLayout.RefitColumnsToLot(_plan); RebuildRightPanel(); Redraw(); }));
                shapeRow.Children.Add(MiniAddBtn("L شکل", () => { PushUndo(); _plan.SetLShapePreset(); _plan.EnsurePolygonEdgeKinds(); VisualPlanAutoLayout.RefitColumnsToLot(_plan); RebuildRightPanel(); Redraw(); }));
                // Keeps an existing polygon and only creates a rectangular one when there are
                // fewer than three points.
                shapeRow.Children.Add(MiniAddBtn("قناس (گوشه آزاد)", () => { PushUndo(); if (_plan.LotPolygon.Count < 3) _plan.ResetLotPolygonToRect(); _plan.EnsurePolygonEdgeKinds(); RebuildRightPanel(); Redraw(); }));
                shapeRow.Children.Add(MiniAddBtn("+ افزودن گوشه (پخ)", () => { 
                    PushUndo();
                    if (_plan.LotPolygon.Count < 3) _plan.ResetLotPolygonToRect();
                    // Finds the longest edge and inserts its midpoint right after that edge's
                    // start vertex. For (0,0),(10,0),(10,20),(0,20) the lengths are 10,20,10,20.
                    // The strict comparison keeps the first 20 (i=1), so (10,10) is inserted at
                    // index 2.
                    int bestSide = 0; double bestLen = -1;
                    for (int i = 0; i < _plan.LotPolygon.Count; i++) {
                        var A = _plan.LotPolygon[i]; var B = _plan.LotPolygon[(i + 1) % _plan.LotPolygon.Count];
                        double L = Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));
                        if (L > bestLen) { bestLen = L; bestSide = i; }
                    }
                    var pA = _plan.LotPolygon[bestSide]; var pB = _plan.LotPolygon[(bestSide + 1) % _plan.LotPolygon.Count];
                    _plan.LotPolygon.Insert(bestSide + 1, new PlanPt(Math.Round((pA.X + pB.X) / 2, 2), Math.Round((pA.Y + pB.Y) / 2, 2)));
                    _plan.EnsurePolygonEdgeKinds(); RebuildRightPanel(); Redraw();
                }));
                // Offered only above three vertices, so removing the last one never leaves fewer
                // than a triangle.
                if (_plan.LotPolygon.Count > 3) shapeRow.Children.Add(MiniAddBtn("− حذف آخرین گوشه", () => { PushUndo(); _plan.LotPolygon.RemoveAt(_plan.LotPolygon.Count - 1); _plan.EnsurePolygonEdgeKinds(); RebuildRightPanel(); Redraw(); }));
                shapeRow.Children.Add(MiniAddBtn("🧲 تطبیق مرز زمین با ستون‌ها", () => { PushUndo(); _plan.SyncLotBoundaryToColumns(); RebuildRightPanel(); Redraw(); }));
                _rightPanel.Children.Add(shapeRow);

                // ویرایش مختصاتی مرز زمین
                _rightPanel.Children.Add(Ui.Muted("مختصات X,Y گوشه‌های مرز زمین (جداشده با ;):", 10.8));
                // Prefilled with the effective polygon. Typed edits do nothing until the apply
                // button below is pressed.
                var lotXyBox = new TextBox { Text = VisualPlanAutoLayout.FormatPolyXY(_plan.EffectiveLotPolygon()), FlowDirection = FlowDirection.LeftToRight, FontSize = 11, Padding = new Thickness(5,3,5,3), Margin = new Thickness(0,2,0,4), TextWrapping = TextWrapping.Wrap };
                _rightPanel.Children.Add(lotXyBox);
                _rightPanel.Children.Add(MiniAddBtn("✓ اعمال مختصات مرز زمین", () => {
                    var pts = VisualPlanAutoLayout.ParsePolyXY(lotXyBox.Text);
                    // With fewer than three parsed points the plan is left unchanged and no undo
                    // entry is pushed.
                    if (pts.Count >= 3) { PushUndo(); _plan.LotPolygon = pts; _plan.EnsurePolygonEdgeKinds(); RebuildRightPanel(); Redraw(); }
                    else Ui.Say(this, "حداقل ۳ جفت مختصات معتبر وارد کنید (مثلاً: 0,0 ; 14,0 ; 14,18 ; 0,18).");
                }));

                // وضعیت اضلاع (پشتیبانی از چندضلعی پس از تقسیم قطعات)
                _rightPanel.Children.Add(SectionLabel("وضعیت اضلاع زمین (کلی یا جزئی با «✂ تقسیم»):"));
                if (_plan.LotPolygon != null && _plan.LotPolygon.Count >= 3) {
                    // Brings the edge-kind list in step with the vertices before it is indexed per
                    // edge below.
                    _plan.EnsurePolygonEdgeKinds();
                    for (int i = 0; i < _plan.LotPolygon.Count; i++) {
                        // Side i runs from vertex i to vertex i+1, wrapping to vertex 0 on the
                        // last side. `idx` is copied for the closures.
                        int idx = i;
                        var A = _plan.LotPolygon[i]; var B = _plan.LotPolygon[(i + 1) % _plan.LotPolygon.Count];
                        double len = Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));
                        string title = string.Format(CultureInfo.InvariantCulture, "ضلع {0} ({1:0.#}m):", i + 1, len);
                        var cur = _plan.PolygonEdgeKinds[idx];
                        var sideGrid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
                        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
                        sideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        var sideTitle = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, FontSize = 11.8 };
                        var sideBtn = new Button {
                            Content = VisualPlan.SideTitle(cur), Padding = new Thickness(7, 3, 7, 3), MinWidth = 84, FontSize = 11.2,
                            Background = Theme.B(SideColor(cur)), Foreground = Theme.B(Theme.Win),
                            BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 4, 0)
                        };
                        // Cycles to the next side status after the one captured when the panel was
                        // built. Rebuilding the panel refreshes that captured value.
                        sideBtn.Click += (a, b) => { PushUndo(); _plan.PolygonEdgeKinds[idx] = VisualPlan.NextSide(cur); RebuildRightPanel(); Redraw(); };
                        // The split distance defaults to half the edge, shown to one decimal.
                        var distBox = new TextBox { Text = Math.Round(len / 2, 1).ToString("0.#", CultureInfo.InvariantCulture), FontSize = 11.2, Padding = new Thickness(3,2,3,2), Margin = new Thickness(0, 0, 4, 0), VerticalContentAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight, ToolTip = "طول قطعه اول برای تقسیم این ضلع (متر)" };
                        var splitBtn = SmallBtn("✂ تقسیم", () => {
                            // A comma is accepted as the decimal separator, and unparsable text
                            // falls back to half the edge length. The panel is only rebuilt when
                            // SplitPolygonEdge reports success.
                            double d; if (!double.TryParse((distBox.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out d)) d = len / 2;
                            PushUndo();
                            if (_plan.SplitPolygonEdge(idx, d)) { RebuildRightPanel(); Redraw(); }
                        });
                        splitBtn.ToolTip = "تقسیم این ضلع در طول واردشده (متر) تا هر بخش وضعیت همسایه/حیاط/خیابان جدا داشته باشد";
                        splitBtn.Margin = new Thickness(0);
                        Grid.SetColumn(sideTitle, 0); Grid.SetColumn(sideBtn, 1); Grid.SetColumn(distBox, 2); Grid.SetColumn(splitBtn, 3);
                        sideGrid.Children.Add(sideTitle); sideGrid.Children.Add(sideBtn); sideGrid.Children.Add(distBox); sideGrid.Children.Add(splitBtn);
                        _rightPanel.Children.Add(sideGrid);
                    }
                } else {
                    // Without a polygon the four fixed sides are edited. South and north use the
                    // width, east and west the length.
                    _rightPanel.Children.Add(BuildSideEditor("south", "جنوب (پایین)", _plan.Width));
                    _rightPanel.Children.Add(BuildSideEditor("north", "شمال (بالا)", _plan.Width));
                    _rightPanel.Children.Add(BuildSideEditor("east", "شرق (راست)", _plan.Length));
                    _rightPanel.Children.Add(BuildSideEditor("west", "غرب (چپ)", _plan.Length));
                }

                _rightPanel.Children.Add(new Border { Height = 8 });
                _rightPanel.Children.Add(SectionLabel("بالکن، تورفتگی و پس‌زمینه معماری:"));
                var minorRow = new WrapPanel { Margin = new Thickness(0, 3, 0, 6) };
                minorRow.Children.Add(MiniAddBtn("+ بالکن", () => {
                    PushUndo();
                    // A new balcony starts at a quarter of the width with Y=-1.2 and depth 1.2, so
                    // it sits just beyond the y=0 edge. Its width is min(4, 0.4·Width); for Width
                    // 12 that gives X=3, W=4. It is scoped to the active tab.
                    var bx = new VisualBox { Kind = PlanBoxKind.Balcony, X = Math.Round(_plan.Width * 0.25, 2), Y = -1.2, W = Math.Min(4, _plan.Width * 0.4), H = 1.2, Label = "بالکن", StoryScope = _activeTab };
                    // Selecting the new box makes the inspector appear at the bottom of the
                    // rebuilt panel.
                    _plan.Boxes.Add(bx); _selBox = bx; RebuildRightPanel(); Redraw();
                }));
                minorRow.Children.Add(MiniAddBtn("+ تورفتگی", () => {
                    PushUndo();
                    // A 3.5 m square setback is placed at the top-left corner, with Y clamped to
                    // at least 0. For Length 18, Y=14.5.
                    var bx = new VisualBox { Kind = PlanBoxKind.Setback, X = 0, Y = Math.Max(0, _plan.Length - 3.5), W = 3.5, H = 3.5, Label = "تورفتگی", StoryScope = _activeTab };
                    _plan.Boxes.Add(bx); _selBox = bx; RebuildRightPanel(); Redraw();
                }));
                minorRow.Children.Add(MiniAddBtn("📂 پس‌زمینه DXF…", PickUnderlay));
                // The clear button is only offered while underlay segments exist. It empties both
                // the segments and the displayed name.
                if (_plan.Underlay.Count > 0) minorRow.Children.Add(MiniAddBtn("✕ حذف پس‌زمینه", () => { _plan.Underlay = new List<UnderlaySeg>(); _plan.UnderlayName = ""; RebuildRightPanel(); Redraw(); }));
                _rightPanel.Children.Add(minorRow);
                if (!string.IsNullOrEmpty(_plan.UnderlayName)) _rightPanel.Children.Add(Ui.Muted("پس‌زمینه فعال: " + _plan.UnderlayName, 11.2));
                // The box inspector appears here only when the selected box is a balcony or
                // setback.
                if (_selBox != null && (_selBox.Kind == PlanBoxKind.Balcony || _selBox.Kind == PlanBoxKind.Setback)) AddSelectedBoxInspector();
            }

            private void PickUnderlay() {
                var dlg = new Microsoft.Win32.OpenFileDialog { Title = "انتخاب نقشهٔ معماری DXF به‌عنوان پس‌زمینه", Filter = "AutoCAD DXF (*.dxf)|*.dxf" };
                // A cancelled dialog leaves the current underlay as it is.
                if (dlg.ShowDialog(this) != true) return;
                try {
                    var segs = VisualPlan.LoadDxfUnderlay(dlg.FileName);
                    // A file with no line segments keeps the previous underlay and only shows a
                    // message.
                    if (segs.Count == 0) { Ui.Say(this, "خطی در این فایل DXF پیدا نشد."); return; }
                    _plan.Underlay = segs;
                    _plan.UnderlayName = System.IO.Path.GetFileName(dlg.FileName);
                    RebuildRightPanel(); Redraw();
                } catch (Exception ex) { Ui.Say(this, "خطا در خواندن پس‌زمینه DXF:\n" + ex.Message); }
            }
    }
}

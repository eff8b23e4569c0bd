/*
 * Builds the step-3 side panel of the plan designer. The panel offers automatic layout
 * suggestions, the drawing tools, an editing card for whichever bay, column, shear wall, beam,
 * automatic stall or manual stall is selected, one card per vehicle entrance, layer checkboxes and
 * a hint for the active tool. The panel is rebuilt from scratch out of `_plan` and the window's
 * selection and view fields, so every control reads its initial value from that state. Nearly
 * every handler calls PushUndo before it changes anything. It then calls Redraw, and also
 * RebuildRightPanel when the change alters which controls or labels the panel should show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    public partial class VisualPlanDesignerWindow
    {
        private void BuildStep3Panel()
        {
            _rightPanel.Children.Add(Ui.H2("۳. چیدمان، تیرها و پارکینگ"));
            _rightPanel.Children.Add(new Border { Height = 4 });
            // Suggestions are regenerated from the current plan on every rebuild, so the list
            // always reflects the latest edits.
            var sugs = VisualPlanAutoLayout.GenerateSuggestions(_plan);
            var sugPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 2) };
            foreach (var opt in sugs)
            {
                // Each button's click handler captures its own copy of the suggestion, so a click
                // applies the option it displays.
                var s = opt;
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock { Text = s.Title, FontWeight = FontWeights.Bold, FontSize = 12.2 });
                sp.Children.Add(new TextBlock { Text = "🚗 " + s.Cars.ToString(CultureInfo.InvariantCulture) + " جای پارک  ·  حداکثر دهانه " + s.MaxSpan.ToString("0.#", CultureInfo.InvariantCulture) + "m  ·  " + s.Columns.Count.ToString(CultureInfo.InvariantCulture) + " ستون", FontSize = 11.2, Foreground = Theme.B(Theme.Pri), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 1) });
                sp.Children.Add(Ui.Muted(s.Subtitle, 10.6));
                var btn = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(8, 5, 8, 5),
                    Margin = new Thickness(0,0,0,5), Background = Theme.B(Theme.Win),
                    BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Child = sp,
                };
                btn.MouseLeftButtonDown += (ss, ev) =>
                {
                    // The undo snapshot is taken before ApplySuggestion changes the plan, so one
                    // undo restores the earlier layout. Column, wall and beam selections are then
                    // cleared so the rebuilt panel shows no cards for elements picked under the
                    // previous layout.
                    PushUndo();
                    VisualPlanAutoLayout.ApplySuggestion(_plan, s);
                    _selCol = null; _selWall = null; _selBeam = null;
                    RebuildRightPanel();
                    Redraw();
                };
                sugPanel.Children.Add(btn);
            }
            // Rebuilding the panel creates a new Expander, so the open or closed state is kept in
            // `_sugsExpanded` and restored here.
            var sugsExpander = new Expander
            {
                Header = "✨ ۶ پیشنهاد چیدمان خودکار (بیشترین پارکینگ تا متقارن)",
                IsExpanded = _sugsExpanded, FontWeight = FontWeights.Bold,
                FontSize = 12,
                Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 8),
                Background = Theme.B(Theme.Side), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                Content = sugPanel,
            };
            // These handlers only record the expander state; they touch neither the plan nor the
            // undo stack.
            sugsExpander.Expanded += (s, a) => _sugsExpanded = true;
            sugsExpander.Collapsed += (s, a) => _sugsExpanded = false;
            _rightPanel.Children.Add(sugsExpander);
            _rightPanel.Children.Add(SectionLabel("ابزارهای ترسیم و ویرایش (Esc = بازگشت به انتخاب):"));
            var toolRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
            // The second argument is the tool code stored in `_tool`. The tool hints at the end of
            // this method compare against the same strings.
            toolRow.Children.Add(ToolBtn("↖ انتخاب", "select"));
            toolRow.Children.Add(ToolBtn("+ ستون", "addCol"));
            toolRow.Children.Add(ToolBtn("+ تیر", "addBeam"));
            toolRow.Children.Add(ToolBtn("+ دیوار برشی", "addWall"));
            toolRow.Children.Add(ToolBtn("نوع تیر", "beamType"));
            toolRow.Children.Add(ToolBtn("سقف چشمه", "slabType"));
            toolRow.Children.Add(ToolBtn("🗑 حذف عضو", "delete"));
            _rightPanel.Children.Add(toolRow);
            // The button appears only when some manual stall has a path of at least two points. A
            // path holding only the starting point placed when path drawing begins does not count.
            if (_plan.ManualStalls.Any(m => m.CustomPath.Count >= 2))
            {
                var clearPath = MiniAddBtn("🧹 پاک کردن همهٔ مسیرهای دستی", () =>
                {
                    PushUndo();
                    // One undo entry covers the clearing of every manual stall's path.
                    foreach (var m in _plan.ManualStalls) m.CustomPath.Clear();
                    RebuildRightPanel();
                    Redraw();
                });
                _rightPanel.Children.Add(clearPath);
            }
            // The bay card is shown only while a slab bay key is selected.
            if (!string.IsNullOrEmpty(_selBayKey))
            {
                string curType;
                // When the bay has no override, or an empty one, the plan-wide slab system is
                // shown as the bay's type.
                if (!_plan.BaySlabOverrides.TryGetValue(_selBayKey, out curType) || string.IsNullOrEmpty(curType))
                    curType = _plan.SlabSystem;
                bool curH = true;
                bool hh;
                // With no override stored for the bay, the joist direction defaults to horizontal
                // (`curH` stays true).
                if (_plan.JoistHorizOverrides.TryGetValue(_selBayKey, out hh)) curH = hh;
                var bayCard = new StackPanel();
                bayCard.Children.Add(new TextBlock { Text = "چشمهٔ سقف انتخاب‌شده (" + VisualPlanGeometry.SlabShortLabel(curType) + "):", FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
                var bayTypeRow = new WrapPanel();
                // Each type button writes the bay's override directly. The panel is then rebuilt
                // so the header label and the rotation button match the new type.
                bayTypeRow.Children.Add(MiniAddBtn("تک‌تیرچه", () => { PushUndo(); _plan.BaySlabOverrides[_selBayKey] = "joist"; RebuildRightPanel(); Redraw(); }));
                bayTypeRow.Children.Add(MiniAddBtn("تیرچه دوبل", () => { PushUndo(); _plan.BaySlabOverrides[_selBayKey] = "joistDouble"; RebuildRightPanel(); Redraw(); }));
                bayTypeRow.Children.Add(MiniAddBtn("وافل ۱طرفه", () => { PushUndo(); _plan.BaySlabOverrides[_selBayKey] = "waffle1Way"; RebuildRightPanel(); Redraw(); }));
                bayTypeRow.Children.Add(MiniAddBtn("وافل ۲طرفه", () => { PushUndo(); _plan.BaySlabOverrides[_selBayKey] = "waffle"; RebuildRightPanel(); Redraw(); }));
                bayTypeRow.Children.Add(MiniAddBtn("دال بتنی", () => { PushUndo(); _plan.BaySlabOverrides[_selBayKey] = "solid"; RebuildRightPanel(); Redraw(); }));
                // Rotation is offered only for the joist-based types. The handler stores the
                // inverse of the `curH` captured at build time; this stays correct because each
                // click rebuilds the panel and recaptures the value.
                if (curType == "joist" || curType == "joistDouble" || curType == "waffle1Way")
                {
                    bayTypeRow.Children.Add(MiniAddBtn("↻ چرخش جهت تیرچه (" + (curH ? "↔" : "↕") + ")", () => { PushUndo(); _plan.JoistHorizOverrides[_selBayKey] = !curH; RebuildRightPanel(); Redraw(); }));
                }
                bayCard.Children.Add(bayTypeRow);
                // Only setback boxes visible in the active tab are passed to BuildSlabs. The
                // selected slab is the one whose centre produces the same bay key.
                var setbackBoxes = _plan.Boxes.Where(b => BoxVisibleInActiveTab(b) && b.Kind == PlanBoxKind.Setback).ToList();
                var selSlabDef = VisualPlanGeometry.BuildSlabs(_plan, setbackBoxes).FirstOrDefault(sl => VisualPlan.BayKey(sl.Cx, sl.Cy) == _selBayKey);
                if (selSlabDef != null && selSlabDef.Poly.Count >= 3)
                {
                    // A bay counts as custom once it has an entry in CustomBayPolys, which the
                    // coordinate rows below create on the first edit.
                    bool isCustomBay = _plan.CustomBayPolys.ContainsKey(_selBayKey);
                    bayCard.Children.Add(Ui.Muted("مختصات گره‌های سقف (تغییر هر گره فقط سقف را مستقل از ستون جابجا می‌کند):", 10.5));
                    if (isCustomBay)
                    {
                        // Removing the custom polygon makes the bay follow the columns again. The
                        // bay selection is also cleared, which drops this card on the rebuild.
                        bayCard.Children.Add(MiniAddBtn("↺ بازگشت سقف به مختصات ستون‌ها", () => { PushUndo(); _plan.CustomBayPolys.Remove(_selBayKey); _selBayKey = null; RebuildRightPanel(); Redraw(); }));
                    }
                    // At most the first four vertices get coordinate rows, even when the slab
                    // polygon has more points.
                    int polyN = Math.Min(4, selSlabDef.Poly.Count);
                    // `polyCopy` is a detached copy that accumulates edits across all rows of this
                    // card. Each edit stores a fresh copy of the whole list, including any
                    // vertices beyond the fourth, under `origKey`. `origKey` is fixed at build
                    // time, so the edits always target the bay that was selected when the card was
                    // made.
                    var polyCopy = selSlabDef.Poly.Select(p => new PlanPt(p.X, p.Y)).ToList();
                    string origKey = _selBayKey;
                    for (int pi = 0; pi < polyN; pi++)
                    {
                        int idx = pi;
                        var pt = polyCopy[idx];
                        // X may range from 4 m before the plan edge to 4 m past its width; Y below
                        // uses the plan length the same way. Vertex edits only redraw, so the rows
                        // and `polyCopy` stay in step.
                        bayCard.Children.Add(NumRow("P" + (idx + 1) + " — X (متر):", pt.X, -4, _plan.Width + 4, v => { PushUndo(); polyCopy[idx].X = v; _plan.CustomBayPolys[origKey] = polyCopy.Select(p2 => new PlanPt(p2.X, p2.Y)).ToList(); Redraw(); }));
                        bayCard.Children.Add(NumRow("P" + (idx + 1) + " — Y (متر):", pt.Y, -4, _plan.Length + 4, v => { PushUndo(); polyCopy[idx].Y = v; _plan.CustomBayPolys[origKey] = polyCopy.Select(p2 => new PlanPt(p2.X, p2.Y)).ToList(); Redraw(); }));
                    }
                }
                _rightPanel.Children.Add(Ui.Card(bayCard, Theme.Side, Theme.Line));
            }
            if (_selCol != null)
            {
                var selCard = new StackPanel();
                selCard.Children.Add(new TextBlock { Text = "ستون انتخاب‌شده (مختصات X, Y):", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Theme.B(Theme.Pri), Margin = new Thickness(0,0,0,4) });
                // Column edits change the selected column in place and only redraw, so the card
                // keeps its controls while values are adjusted. Position may go 2 m past the plan
                // on each side; section sizes are limited to 0.25–1.50 m.
                var coordX = NumRow("مختصات X (متر):", _selCol.X, -2.0, _plan.Width + 2.0, v => { PushUndo(); _selCol.X = v; Redraw(); });
                var coordY = NumRow("مختصات Y (متر):", _selCol.Y, -2.0, _plan.Length + 2.0, v => { PushUndo(); _selCol.Y = v; Redraw(); });
                var coordB = NumRow("عرض مقطع B (متر):", _selCol.B, 0.25, 1.50, v => { PushUndo(); _selCol.B = v; Redraw(); });
                var coordH = NumRow("ارتفاع مقطع H (متر):", _selCol.H, 0.25, 1.50, v => { PushUndo(); _selCol.H = v; Redraw(); });

                selCard.Children.Add(coordX);
                selCard.Children.Add(coordY);
                selCard.Children.Add(coordB);
                selCard.Children.Add(coordH);
                // Column removal goes through DeleteSelected rather than editing `_plan` here.
                selCard.Children.Add(MiniAddBtn("🗑 حذف این ستون", () => DeleteSelected()));
                _rightPanel.Children.Add(Ui.Card(selCard, Theme.Side, Theme.Line));
            }
            if (_selWall != null)
            {
                // Euclidean length of the wall's centre line; for example, endpoints (0,0) and
                // (3,4) give 5.
                var wallLen = Math.Sqrt((_selWall.X2 - _selWall.X1) * (_selWall.X2 - _selWall.X1) + (_selWall.Y2 - _selWall.Y1) * (_selWall.Y2 - _selWall.Y1));
                var wallCard = new StackPanel();
                wallCard.Children.Add(new TextBlock { Text = "دیوار برشی انتخاب‌شده (طول " + wallLen.ToString("0.##", CultureInfo.InvariantCulture) + "m):", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Theme.B(Theme.Hex("#C62828")), Margin = new Thickness(0,0,0,4) });
                // Endpoint edits rebuild the panel so the length in the header is recalculated.
                // The thickness edit below leaves the length unchanged and only redraws.
                var wx1 = NumRow("نقطهٔ ۱ — X1 (متر):", _selWall.X1, -2, _plan.Width + 2, v => { PushUndo(); _selWall.X1 = v; RebuildRightPanel(); Redraw(); });
                var wy1 = NumRow("نقطهٔ ۱ — Y1 (متر):", _selWall.Y1, -2, _plan.Length + 2, v => { PushUndo(); _selWall.Y1 = v; RebuildRightPanel(); Redraw(); });
                var wx2 = NumRow("نقطهٔ ۲ — X2 (متر):", _selWall.X2, -2, _plan.Width + 2, v => { PushUndo(); _selWall.X2 = v; RebuildRightPanel(); Redraw(); });
                var wy2 = NumRow("نقطهٔ ۲ — Y2 (متر):", _selWall.Y2, -2, _plan.Length + 2, v => { PushUndo(); _selWall.Y2 = v; RebuildRightPanel(); Redraw(); });
                var wt = NumRow("ضخامت دیوار T (متر):", _selWall.T, 0.15, 0.80, v => { PushUndo(); _selWall.T = v; Redraw(); });

                wallCard.Children.Add(wx1);
                wallCard.Children.Add(wy1);
                wallCard.Children.Add(wx2);
                wallCard.Children.Add(wy2);
                wallCard.Children.Add(wt);
                wallCard.Children.Add(MiniAddBtn("🗑 حذف این دیوار", () => DeleteSelected()));
                _rightPanel.Children.Add(Ui.Card(wallCard, Theme.Side, Theme.Line));
            }
            if (_selBeam != null)
            {
                // A beam is defined by the ids of its two end columns. If either id is not found,
                // the length shows as 0 and the coordinate rows are left out.
                var beamColA = _plan.FindColumn(_selBeam.ColAId);
                var beamColB = _plan.FindColumn(_selBeam.ColBId);
                double beamLen = beamColA != null && beamColB != null ? Math.Sqrt((beamColB.X-beamColA.X)*(beamColB.X-beamColA.X) + (beamColB.Y-beamColA.Y)*(beamColB.Y-beamColA.Y)) : 0;
                // An empty layer is treated as the internal load-bearing layer, both for the
                // displayed name and for highlighting the current layer button.
                string curLay = string.IsNullOrEmpty(_selBeam.Layer) ? "S-BEAM-INT" : _selBeam.Layer;
                string curName = curLay == "S-BEAM-EXT" ? "تیر نما (EXT)" : curLay == "S-BEAM-WALL" ? "تیر دیواردار (WALL)" : curLay == "S-BEAM-NONE" ? "تیر مجازی (None)" : "تیر داخلی باربر (INT)";

                var beamCard = new StackPanel();
                beamCard.Children.Add(new TextBlock { Text = "تیر انتخاب‌شده: " + curName + " (" + beamLen.ToString("0.##", CultureInfo.InvariantCulture) + "m)", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Theme.B(Theme.Pri), Margin = new Thickness(0,0,0,4) });
                
                if (beamColA != null && beamColB != null)
                {
                    // These rows move the end columns themselves rather than the beam. Any other
                    // beam that refers to the same column id moves with them.
                    beamCard.Children.Add(NumRow("ابتدا X1 (متر):", beamColA.X, -2, _plan.Width + 2, v => { PushUndo(); beamColA.X = v; RebuildRightPanel(); Redraw(); }));
                    beamCard.Children.Add(NumRow("ابتدا Y1 (متر):", beamColA.Y, -2, _plan.Length + 2, v => { PushUndo(); beamColA.Y = v; RebuildRightPanel(); Redraw(); }));
                    beamCard.Children.Add(NumRow("انتها X2 (متر):", beamColB.X, -2, _plan.Width + 2, v => { PushUndo(); beamColB.X = v; RebuildRightPanel(); Redraw(); }));
                    beamCard.Children.Add(NumRow("انتها Y2 (متر):", beamColB.Y, -2, _plan.Length + 2, v => { PushUndo(); beamColB.Y = v; RebuildRightPanel(); Redraw(); }));
                }
                
                var layWrap = new WrapPanel();
                // The button for the current layer is built with Ui.Primary and the others with
                // Ui.Outline, which marks the active layer. Each click writes its layer code and
                // rebuilds the panel so the highlight moves.
                Func<string, string, Button> makeLayBtn = (txt, code) =>
                {
                    bool isCur = curLay == code;
                    Action act = () => { PushUndo(); _selBeam.Layer = code; RebuildRightPanel(); Redraw(); };
                    var b = isCur ? Ui.Primary(txt, act) : Ui.Outline(txt, act);
                    b.MinWidth = 0; b.FontSize = 11.5; b.Margin = new Thickness(0, 0, 4, 4); b.Padding = new Thickness(8, 3, 8, 3);
                    return b;
                };
                layWrap.Children.Add(makeLayBtn("داخلی (INT)", "S-BEAM-INT"));
                layWrap.Children.Add(makeLayBtn("دیواردار (WALL)", "S-BEAM-WALL"));
                layWrap.Children.Add(makeLayBtn("نما (EXT)", "S-BEAM-EXT"));
                layWrap.Children.Add(makeLayBtn("مجازی (None)", "S-BEAM-NONE"));
                // The beam is removed from the plan list directly, and the selection is cleared so
                // its card disappears on the rebuild.
                layWrap.Children.Add(MiniAddBtn("🗑 حذف تیر", () => { PushUndo(); _plan.Beams.Remove(_selBeam); _selBeam = null; RebuildRightPanel(); Redraw(); }));
                beamCard.Children.Add(layWrap);

                var arcWrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 3) };
                // The presets set the arc bulge to 0 or ±1.2 m. The numeric row below accepts any
                // value from −4 to 4 m.
                arcWrap.Children.Add(MiniAddBtn("تیر مستقیم", () => { PushUndo(); _selBeam.ArcBulge = 0.0; RebuildRightPanel(); Redraw(); }));
                arcWrap.Children.Add(MiniAddBtn("قوس بیرون (+1.2m)", () => { PushUndo(); _selBeam.ArcBulge = 1.2; RebuildRightPanel(); Redraw(); }));
                arcWrap.Children.Add(MiniAddBtn("قوس داخل (-1.2m)", () => { PushUndo(); _selBeam.ArcBulge = -1.2; RebuildRightPanel(); Redraw(); }));
                beamCard.Children.Add(arcWrap);
                beamCard.Children.Add(NumRow("خیز قوس تیر (متر):", _selBeam.ArcBulge, -4.0, 4.0, v => { PushUndo(); _selBeam.ArcBulge = v; Redraw(); }));

                _rightPanel.Children.Add(Ui.Card(beamCard, Theme.Side, Theme.Line));
            }
            _rightPanel.Children.Add(SectionLabel("ورودی/خروجی خودرو و جای پارک (مبحث ۴):"));
            var entRow = new WrapPanel { Margin = new Thickness(0, 2, 0, 5) };
            // A new manual stall is 2.5 × 5.0 m, placed 0.25 m in along Y and at 40 % of the plan
            // width rounded to two decimals; for example, width 12 gives X = 4.8. It becomes the
            // selection, and the stall, box, column and wall selections are cleared.
            entRow.Children.Add(MiniAddBtn("+ جای پارک دستی", () =>
            {
                PushUndo();
                var nm = new ParkingStallRect
                {
                    X = Math.Round(_plan.Width * 0.40, 2), Y = 0.25, W = 2.5, H = 5.0,
                    IsManual = true,
                };
                _plan.ManualStalls.Add(nm);
                _selManualStall = nm; _selAutoStallKey = null; _selBox = null; _selCol = null; _selWall = null;
                RebuildRightPanel();
                Redraw();
            }));
            entRow.Children.Add(MiniAddBtn("+ ورودی/خروجی", () =>
            {
                PushUndo();
                // Adding an entrance also turns entrances on, so the new entry is shown in an
                // entrance card straight away.
                _plan.HasEntrance = true;
                // The label number is computed before the Add call, so with two existing entrances
                // the new one is numbered 3. It starts on the south side, centred at half the
                // width rounded to one decimal, 3.5 m wide.
                _plan.Entrances.Add(new ParkingEntrance
                {
                    Side = "south", Pos = Math.Round(_plan.Width * 0.50, 1), Width = 3.5,
                    Label = "ورودی " + (_plan.Entrances.Count + 1).ToString(CultureInfo.InvariantCulture),
                });
                RebuildRightPanel();
                Redraw();
            }));
            _rightPanel.Children.Add(entRow);
            if (!string.IsNullOrEmpty(_selAutoStallKey))
            {
                var autoCard = new StackPanel();
                autoCard.Children.Add(new TextBlock { Text = "پارک خودکار انتخاب‌شده: P" + _selAutoStallNum, FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
                var autoBtns = new WrapPanel();
                autoBtns.Children.Add(MiniAddBtn("🗑 حذف پارک P" + _selAutoStallNum, () =>
                {
                    PushUndo();
                    // An automatic stall is hidden by recording its key, not removed from any
                    // list. The automatic layout still generates it; it is just left out of the
                    // display.
                    _plan.HiddenAutoStallKeys.Add(_selAutoStallKey);
                    _selAutoStallKey = null;
                    _selAutoStallNum = 0;
                    RebuildRightPanel();
                    Redraw();
                }));
                autoCard.Children.Add(autoBtns);
                _rightPanel.Children.Add(Ui.Card(autoCard, Theme.Side, Theme.Line));
            }
            if (_selManualStall != null)
            {
                var mCard = new StackPanel();
                mCard.Children.Add(new TextBlock { Text = "جای پارک دستی M" + _selManualStall.Number + " (زاویه و حذف):", FontWeight = FontWeights.Bold, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
                var mAngRow = new WrapPanel();
                mAngRow.Children.Add(MiniAddBtn("0°", () => { PushUndo(); _selManualStall.AngleDeg = 0; RebuildRightPanel(); Redraw(); }));
                mAngRow.Children.Add(MiniAddBtn("45°", () => { PushUndo(); _selManualStall.AngleDeg = 45; RebuildRightPanel(); Redraw(); }));
                mAngRow.Children.Add(MiniAddBtn("60°", () => { PushUndo(); _selManualStall.AngleDeg = 60; RebuildRightPanel(); Redraw(); }));
                mAngRow.Children.Add(MiniAddBtn("90°", () => { PushUndo(); _selManualStall.AngleDeg = 90; RebuildRightPanel(); Redraw(); }));
                // The angle wraps at 360 degrees; for example, 350 + 15 gives 5.
                mAngRow.Children.Add(MiniAddBtn("↻ +15°", () => { PushUndo(); _selManualStall.AngleDeg = (_selManualStall.AngleDeg + 15.0) % 360.0; RebuildRightPanel(); Redraw(); }));
                // The label shows the mode as it was when the panel was built. The handler toggles
                // between the path-drawing tool and the select tool.
                mAngRow.Children.Add(MiniAddBtn(_tool == "drawPath" ? "✓ اتمام رسم مسیر" : "✏️ رسم مسیر دستی", () =>
                {
                    // Leaving path mode only switches back to select and keeps the points drawn so
                    // far.
                    if (_tool == "drawPath") _tool = "select";
                    else
                    {
                        // Entering path mode clears any earlier path and seeds it with the stall's
                        // centre, rounded to centimetres. It also switches on the parking and path
                        // layers and rebuilds the layer panel so its checkboxes match.
                        PushUndo();
                        _showParking = true; _showPaths = true;
                        _selManualStall.CustomPath.Clear();
                        _selManualStall.CustomPath.Add(new PlanPt(Math.Round(_selManualStall.X + _selManualStall.W / 2.0, 2), Math.Round(_selManualStall.Y + _selManualStall.H / 2.0, 2)));
                        _tool = "drawPath";
                        RebuildLayerPanel();
                    }
                    RebuildRightPanel();
                    Redraw();
                }));
                // Path removal is offered only when there is a real path of at least two points,
                // the same test used for the clear-all button above.
                if (_selManualStall.CustomPath.Count >= 2)
                {
                    mAngRow.Children.Add(MiniAddBtn("✕ حذف مسیر دستی", () =>
                    {
                        PushUndo();
                        _selManualStall.CustomPath.Clear();
                        RebuildRightPanel();
                        Redraw();
                    }));
                }
                mAngRow.Children.Add(MiniAddBtn("✕ حذف", () =>
                {
                    PushUndo(); _plan.ManualStalls.Remove(_selManualStall);
                    _selManualStall = null;
                    RebuildRightPanel();
                    Redraw();
                }));
                mCard.Children.Add(mAngRow);
                // The free angle is limited to 0–359 degrees and only redraws, so the card stays
                // in place while the value is edited.
                mCard.Children.Add(NumRow("زاویه دلخواه (درجه):", _selManualStall.AngleDeg, 0, 359, v =>
                {
                    PushUndo(); _selManualStall.AngleDeg = v;
                    Redraw();
                }));
                _rightPanel.Children.Add(Ui.Card(mCard, Theme.Side, Theme.Line));
            }
            // IsChecked is set in the initializer before the handlers below are attached, so
            // building the panel does not fire them or push an undo entry.
            var entCb = new CheckBox { Content = "لحاظ مسیر ورودی/خروجی خودرو (" + _plan.Entrances.Count + " درب)", IsChecked = _plan.HasEntrance, Margin = new Thickness(0,0,0,4), FontSize = 11.8 };
            // Turning entrances on adds a default entrance when none exists, so at least one card
            // is shown while the option is enabled.
            entCb.Checked += (s, a) => { PushUndo(); _plan.HasEntrance = true; if (_plan.Entrances.Count == 0) _plan.Entrances.Add(new ParkingEntrance()); RebuildRightPanel(); Redraw(); };
            entCb.Unchecked += (s, a) => { PushUndo(); _plan.HasEntrance = false; RebuildRightPanel(); Redraw(); };
            _rightPanel.Children.Add(entCb);
            if (_plan.HasEntrance)
            {
                // `idx` is copied because a `for` loop variable is shared by all closures; without
                // the copy every handler would see the final index.
                for (int ei = 0; ei < _plan.Entrances.Count; ei++)
                {
                    int idx = ei;
                    var en = _plan.Entrances[idx];
                    // South and north entrances run along the plan width, east and west along its
                    // length; this sets the upper bound of the position row.
                    double sideLen = (en.Side == "south" || en.Side == "north") ? _plan.Width : _plan.Length;
                    var card = new StackPanel();
                    var eHdr = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
                    // Removing the last entrance also turns entrances off, so HasEntrance is never
                    // left on with an empty list.
                    var delE = SmallBtn("✕", () => { PushUndo(); _plan.Entrances.RemoveAt(idx); if (_plan.Entrances.Count == 0) _plan.HasEntrance = false; RebuildRightPanel(); Redraw(); });
                    delE.Margin = new Thickness(0); DockPanel.SetDock(delE, Dock.Right);
                    eHdr.Children.Add(delE);
                    var sideBtn = SmallBtn(SideNameFa(en.Side), () =>
                    {
                        PushUndo();
                        // The side cycles south, east, north, west and back to south; any other
                        // value goes to south. The position is then clamped so the opening fits
                        // the new side. For example, position 15 with width 3.5 moved to a 12 m
                        // side becomes 8.5.
                        en.Side = en.Side == "south" ? "east" : en.Side == "east" ? "north" : en.Side == "north" ? "west" : "south";
                        double sl2 = (en.Side == "south" || en.Side == "north") ? _plan.Width : _plan.Length;
                        if (en.Pos > Math.Max(0, sl2 - en.Width)) en.Pos = Math.Max(0, sl2 - en.Width);
                        RebuildRightPanel(); Redraw();
                    });
                    DockPanel.SetDock(sideBtn, Dock.Right);
                    eHdr.Children.Add(sideBtn);
                    eHdr.Children.Add(new TextBlock { Text = en.Label, FontWeight = FontWeights.Bold, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });
                    card.Children.Add(eHdr);
                    // Editing width, position or angle turns off custom endpoints, so the opening
                    // goes back to being computed from these values. The first entrance also
                    // copies its width and position into the plan-level EntranceWidth and
                    // EntranceX fields.
                    card.Children.Add(NumRow("عرض درب (m):", en.Width, 2.50, 10.00, v => { PushUndo(); en.Width = v; en.UseCustomPts = false; if (idx == 0) _plan.EntranceWidth = v; Redraw(); }));
                    card.Children.Add(NumRow("موقعیت (m):", en.Pos, 0, Math.Max(0, sideLen - en.Width), v => { PushUndo(); en.Pos = v; en.UseCustomPts = false; if (idx == 0) _plan.EntranceX = v; Redraw(); }));
                    card.Children.Add(NumRow("زاویه مورب (°):", en.AngleDeg, -60, 60, v => { PushUndo(); en.AngleDeg = v; en.UseCustomPts = false; Redraw(); }));

                    var customWrap = new WrapPanel();
                    // When custom endpoints are switched on, they are seeded from the currently
                    // computed segment, so mouse dragging starts where the entrance already is.
                    // Switching them off keeps the stored points but stops using them.
                    customWrap.Children.Add(MiniAddBtn(en.UseCustomPts ? "✓ تنظیم آزاد فعال (بکشید)" : "🎯 تنظیم دو سر درب با ماوس", () =>
                    {
                        PushUndo();
                        if (!en.UseCustomPts)
                        {
                            PlanPt p1, p2;
                            VisualPlanAutoLayout.GetEntranceSegment(_plan, en, out p1, out p2);
                            en.X1 = p1.X; en.Y1 = p1.Y;
                            en.X2 = p2.X; en.Y2 = p2.Y;
                            en.UseCustomPts = true;
                        }
                        else en.UseCustomPts = false;
                        RebuildRightPanel();
                        Redraw();
                    }));
                    card.Children.Add(customWrap);

                    _rightPanel.Children.Add(Ui.Card(card, Theme.Side, Theme.Line));
                }
            }
            // Parking, path and beam visibility are view settings held in window fields, so these
            // toggles only redraw and push no undo entry.
            var cbParking = new CheckBox { Content = "نمایش لایهٔ پارکینگ (مبحث ۴)", IsChecked = _showParking, Margin = new Thickness(0, 2, 0, 3), FontSize = 12 };
            cbParking.Checked += (s, a) => { _showParking = true; Redraw(); };
            cbParking.Unchecked += (s, a) => { _showParking = false; Redraw(); };
            _rightPanel.Children.Add(cbParking);
            var cbAutoStalls = new CheckBox { Content = "نمایش پارک‌های خودکار P (خاموش = فقط دستی)", IsChecked = _plan.ShowAutoParking, Margin = new Thickness(0, 0, 0, 3), FontSize = 11.8 };
            // ShowAutoParking is plan data and is undoable. Turning it back on also clears both
            // hidden-stall lists, which brings back every automatic stall that was hidden
            // individually.
            cbAutoStalls.Checked += (s, a) => { PushUndo(); _plan.ShowAutoParking = true; _plan.HiddenAutoStalls.Clear(); _plan.HiddenAutoStallKeys.Clear(); Redraw(); };
            cbAutoStalls.Unchecked += (s, a) => { PushUndo(); _plan.ShowAutoParking = false; Redraw(); };
            _rightPanel.Children.Add(cbAutoStalls);
            var cbPaths = new CheckBox { Content = "نمایش مسیر رفت‌وآمد خودروها (خط‌چین)", IsChecked = _showPaths, Margin = new Thickness(0, 0, 0, 3), FontSize = 11.8 };
            cbPaths.Checked += (s, a) => { _showPaths = true; Redraw(); };
            cbPaths.Unchecked += (s, a) => { _showPaths = false; Redraw(); };
            _rightPanel.Children.Add(cbPaths);
            var cbBeams = new CheckBox { Content = "نمایش تیرها و جهت تیرچه (کلیک برای چرخش)", IsChecked = _showBeams, Margin = new Thickness(0, 0, 0, 6), FontSize = 12.2 };
            cbBeams.Checked += (s, a) => { _showBeams = true; Redraw(); };
            cbBeams.Unchecked += (s, a) => { _showBeams = false; Redraw(); };
            _rightPanel.Children.Add(cbBeams);
            // One hint is shown for the active tool, matching the codes passed to ToolBtn. The
            // select, draw-path and add-column tools get no hint.
            if (_tool == "addWall")
                _rightPanel.Children.Add(Ui.Note("روی نقطهٔ شروع و سپس نقطهٔ پایان دیوار برشی در پلان کلیک کنید.", Theme.Warn, Theme.WarnSoft));
            else if (_tool == "addBeam")
                _rightPanel.Children.Add(Ui.Note("ابتدا روی ستون مبدأ و سپس روی ستون مقصد کلیک کنید تا تیر بین آن دو کشیده شود.", Theme.Pri, Theme.PriSoft));
            else if (_tool == "beamType")
                _rightPanel.Children.Add(Ui.Note("روی هر تیر کلیک کنید تا نوعش عوض شود: داخلی (سبز) ← دیواردار (نارنجی) ← نما (آبی) ← None (خط‌چین).", Theme.Pri, Theme.PriSoft));
            else if (_tool == "slabType")
                _rightPanel.Children.Add(Ui.Note("روی برچسب وسط هر چشمه کلیک کنید تا نوع سقف همان چشمه عوض شود (تک‌تیرچه / تیرچه دوبل / وافل یک‌طرفه / وافل دوطرفه / دال).", Theme.Pri, Theme.PriSoft));
            else if (_tool == "delete")
                _rightPanel.Children.Add(Ui.Note("روی هر ستون، تیر، دیوار برشی، بازشو یا جای پارک دستی کلیک کنید تا حذف شود.", Theme.Warn, Theme.WarnSoft));
        }
    }
}

// BraroVel/App/Views/VisualPlanDesignerWindow.cs

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
public partial class VisualPlanDesignerWindow : Window
{
    private void DrawAxesAndDims(List<double> xs, List<double> ys)
    {
        // The returned lists are used as the ordered axis positions in world units. The same
        // ClusterCoords call with 1.1 is used for both directions, so X and Y axes are grouped
        // alike.
        var gx=VisualPlanDxfExporter.ClusterCoords(xs,1.1);
        var gy=VisualPlanDxfExporter.ClusterCoords(ys,1.1);
        // The brush is only 70/255 opaque, so the dashed axis lines stay faint behind the plan
        // geometry.
        var thin = new SolidColorBrush(Color.FromArgb(70, 95, 113, 117));
        // محورها (خطچین ظریف) + نام محور + فاصله‌ها
        for (int i = 0; i < gx.Count; i++)
        {
            // Each X axis runs from the plan's far edge (_plan.Length) to 0. The line is stretched
            // 18 px past one end and 10 px past the other so the bubble sits clear of the plan.
            var a = W2S(gx[i], _plan.Length); var b = W2S(gx[i], 0);
            _canvas.Children.Add(new Line { X1 = a.X, Y1 = a.Y - 18, X2 = b.X, Y2 = b.Y + 10, Stroke = thin, StrokeThickness = 0.8, StrokeDashArray = new DoubleCollection { 4, 4 }, IsHitTestVisible = false });
            // An 18 px square with radius 9 draws a circle. Half its size (9) is subtracted below
            // to centre it horizontally on the axis.
            var tag = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = Theme.B(Theme.Side),
                BorderBrush = Theme.B(Theme.Muted),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = ((char)('A' + (i % 26))).ToString(),
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Canvas.SetLeft(tag, a.X - 9); Canvas.SetTop(tag, a.Y - 34); _canvas.Children.Add(tag);
            // The spacing is drawn only when the gap is at least 30 screen pixels wide. For
            // example, a 2.5 m gap at _scale 10 is 25 px and gets no label, while 3.2 m gives 32
            // px and shows "3.2m".
            if (i + 1 < gx.Count && (gx[i + 1] - gx[i]) * _scale >= 30)
            {
                double mx = (gx[i] + gx[i + 1]) / 2; var mp = W2S(mx, _plan.Length);
                // "0.#" with the invariant culture keeps at most one decimal and always uses a
                // dot. For example, 4.0 gives "4m" and 3.42 gives "3.4m".
                var lb = new TextBlock { Text = (gx[i + 1] - gx[i]).ToString("0.#", CultureInfo.InvariantCulture) + "m", FontSize = 9.5, Foreground = Theme.B(Theme.Muted), IsHitTestVisible = false };
                Canvas.SetLeft(lb, mp.X - 12); Canvas.SetTop(lb, mp.Y - 16); _canvas.Children.Add(lb);
            }
        }
        // Y axes run across the full plan width. They are numbered 1, 2, 3… instead of lettered,
        // so each axis bubble stays distinct with no wrap.
        for (int i = 0; i < gy.Count; i++)
        {
            var ln = W2S(0, gy[i]); var rn = W2S(_plan.Width, gy[i]);
            _canvas.Children.Add(new Line { X1 = ln.X - 18, Y1 = ln.Y, X2 = rn.X + 10, Y2 = rn.Y, Stroke = thin, StrokeThickness = 0.8, StrokeDashArray = new DoubleCollection { 4, 4 }, IsHitTestVisible = false });
            var nm = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = Theme.B(Theme.Side),
                BorderBrush = Theme.B(Theme.Muted),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Canvas.SetLeft(nm, ln.X - 34); Canvas.SetTop(nm, ln.Y - 9); _canvas.Children.Add(nm);
            // Vertical gaps use a smaller 24 px threshold than the 30 px used for X spacing
            // labels.
            if (i + 1 < gy.Count && (gy[i + 1] - gy[i]) * _scale >= 24)
            {
                double my = (gy[i] + gy[i + 1]) / 2; var mp = W2S(0, my);
                var lb = new TextBlock { Text = (gy[i + 1] - gy[i]).ToString("0.#", CultureInfo.InvariantCulture) + "m", FontSize = 9.5, Foreground = Theme.B(Theme.Muted), IsHitTestVisible = false };
                // The label is offset 28 px to the left of the X=0 edge so it sits beside the axis
                // line rather than on the plan.
                Canvas.SetLeft(lb, mp.X - 28); Canvas.SetTop(lb, mp.Y - 7); _canvas.Children.Add(lb);
            }
        }
    }

    /// <summary>
    /// Beams are drawn first, so slab outlines and labels added afterwards sit above them in canvas
    /// order. Each toggle flag gates only its own part.
    /// </summary>
    private void DrawBeamsAndJoistDirs(List<double> xs, List<double> ys,
        List<VisualBox> coreBoxes)
    {
        // تیرها
        if (_showBeams)
        {
            foreach (var bm in VisualPlanGeometry.BuildBeams(_plan, coreBoxes))
            {
                DrawClickableBeam(bm);
            }
        }
        // Returning here skips all slab bays, their labels and their click handlers, even when
        // beams were drawn.
        if (!_showSlabs) return;
        // Only boxes visible in the active tab take part. Setbacks shape the slab bays, while
        // opening, elevator and gap boxes mark bays as cuts.
        var setbacks = _plan.Boxes.Where(b => BoxVisibleInActiveTab(b) && b.Kind == PlanBoxKind.Setback).ToList();
        var cuts = _plan.Boxes.Where(b => BoxVisibleInActiveTab(b)
                                          && (b.Kind == PlanBoxKind.Opening || b.Kind == PlanBoxKind.Elevator
                                              || b.Kind == PlanBoxKind.Gap)).ToList();
        bool isBasementTab = _activeTab == "basement";
        bool isRoofTab = _activeTab == "roof";
        foreach (var sl in VisualPlanGeometry.BuildSlabs(_plan, setbacks))
        {
            // A bay counts as cut when its centre point lies inside a cut box, with edges
            // included. Overlapping only part of the bay is not enough.
            var cutHit = cuts.FirstOrDefault(v => sl.Cx >= v.X && sl.Cx <= v.X + v.W
                                                  && sl.Cy >= v.Y && sl.Cy <= v.Y + v.H);
            // On every tab except roof, a cut bay gets just a plain "opening" text and no outline,
            // slab label or click target.
            if (cutHit != null && !isRoofTab)
            {
                var gp = W2S(sl.Cx, sl.Cy);
                var lab = new TextBlock { Text = "بازشو", FontSize = 9, Foreground = Theme.B(Theme.Muted), IsHitTestVisible = false };
                Canvas.SetLeft(lab, gp.X - 14); Canvas.SetTop(lab, gp.Y - 6); _canvas.Children.Add(lab);
                continue;
            }
            // The bay key built from the centre point ties this drawing to the selection and to
            // both override dictionaries.
            string bKey = VisualPlan.BayKey(sl.Cx, sl.Cy);
            bool isSel = bKey == _selBayKey;
            // مرز چشمه همیشه نمایش داده می‌شود تا جهت تیرچه قابل تشخیص باشد.
            var bayBoundary = new Polygon
            {
                Fill = new SolidColorBrush(isSel
                    ? Color.FromArgb(45, 0, 150, 136)
                    : Color.FromArgb(22, 0, 137, 123)),
                Stroke = isSel ? Theme.B(Theme.Hex("#00897B"))
                    : new SolidColorBrush(Color.FromArgb(55, 0, 137, 123)),
                StrokeThickness = isSel ? 1.8 : 0.8,
                IsHitTestVisible = false
            };
            // Bay polygon vertices are converted one by one from world to screen coordinates.
            foreach (var pt in sl.Poly) bayBoundary.Points.Add(W2S(pt.X, pt.Y));
            _canvas.Children.Add(bayBoundary);

            // نوع سقف: چشمهٔ بازشو در طبقهٔ روف توپر در نظر گرفته می‌شود.
            string effSystem = cutHit != null && isRoofTab
                ? "solid"
                : VisualPlanGeometry.ResolveBaySlabSystem(_plan, sl, isBasementTab);
            // Only these three systems have a joist direction, so only they get a ↔/↕ arrow and
            // react to direction toggling.
            bool oneWay = effSystem == "joist" || effSystem == "joistDouble"
                          || effSystem == "waffle1Way";
            bool curH = sl.DefaultHoriz;
            // A stored direction override for this bay wins over the bay's default orientation.
            if (_plan.JoistHorizOverrides.TryGetValue(bKey, out bool ch)) curH = ch;
            string arrow = oneWay ? (curH ? " ↔" : " ↕") : (effSystem == "waffle" ? " ✚" : "");
            string label = VisualPlanGeometry.SlabShortLabel(effSystem) + arrow;
            var gp2 = W2S(sl.Cx, sl.Cy);
            var slabLab = new TextBlock
            {
                Text = label,
                FontSize = 9.5,
                FontWeight = isSel || _plan.BaySlabOverrides.ContainsKey(bKey)
                    ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Theme.B(isSel ? Theme.Ai : Theme.Pri),
                Cursor = System.Windows.Input.Cursors.Hand,
                IsHitTestVisible = _tool == "select" || _tool == "slabType",
                ToolTip = "کلیک: انتخاب چشمه برای تغییر نوع سقف و چرخش جهت تیرچه"
            };

            // The direction and system are copied as they were at draw time. The handler works
            // from these copies, and Redraw rebuilds the label with fresh values afterwards.
            bool curHorizAt = curH;
            var curSystemAt = effSystem;
            slabLab.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the event handled keeps the click from also reaching canvas-level
                // handlers. The selection is then narrowed to this bay alone.
                e.Handled = true;
                _selBayKey = bKey; _selBeam = null; _selCol = null; _selBox = null; _selWall = null;
                // With slabType, a click cycles the bay to the next system. With select on a
                // one-way bay, it flips the joist direction. Either change is pushed to undo
                // first.
                if (_tool == "slabType")
                {
                    PushUndo();
                    _plan.BaySlabOverrides[bKey] = VisualPlanGeometry.NextSlabSystem(curSystemAt);
                }
                else if (oneWay)
                {
                    PushUndo();
                    _plan.JoistHorizOverrides[bKey] = !curHorizAt;
                }
                // Both tools then move to step 3 and redraw, even when no override changed (select
                // on a non-one-way bay).
                SwitchStepForSelection(3);
                Redraw();
            };
            Canvas.SetLeft(slabLab, gp2.X - 20); Canvas.SetTop(slabLab, gp2.Y - 8);
            _canvas.Children.Add(slabLab);
            // Corner tags P1 to P4 appear only on the selected bay and only when its polygon has
            // at least 3 points. Any vertices beyond the fourth are not tagged.
            if (isSel && _showNodeLabels && sl.Poly.Count >= 3)
            {
                int cnt = Math.Min(4, sl.Poly.Count);
                for (int q = 0; q < cnt; q++)
                {
                    var pqp = W2S(sl.Poly[q].X, sl.Poly[q].Y);
                    var bg = new Border
                    {
                        Background = Theme.B(Theme.Hex("#7B1FA2")),
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(4, 1, 4, 1),
                        IsHitTestVisible = false,
                        Child = new TextBlock
                        {
                            Text = "P" + (q + 1), FontSize = 9, FontWeight = FontWeights.Bold,
                            Foreground = Theme.B(Theme.Win)
                        }
                    };
                    Canvas.SetLeft(bg, pqp.X + 5); Canvas.SetTop(bg, pqp.Y - 16);
                    _canvas.Children.Add(bg);
                }
            }
        }
    }

    private void DrawClickableBeam(VisualBeamDef bm)
    {
        var vb = bm.Ref;
        var layer = bm.Layer;
        // Selection is compared by reference to the beam's Ref object, so a beam without a Ref can
        // never show as selected.
        bool isSel = vb != null && ReferenceEquals(vb, _selBeam);
        var a = W2S(bm.X1, bm.Y1);
        var b = W2S(bm.X2, bm.Y2);

        // The colour comes from the layer name. Any layer not matched here, such as S-BEAM-INT,
        // gets the green default.
        var c = layer == "S-BEAM-EXT" ? Theme.Hex("#1976D2")
              : layer == "S-BEAM-WALL" ? Theme.Hex("#E65100")
              : layer == "S-BEAM-NONE" ? Theme.Hex("#78909C")
              : Theme.Hex("#2E7D4F");

        // تیر قوسی: چندخطی به‌جای خط راست
        bool curved = Math.Abs(bm.ArcBulge) > 0.02;
        var path = curved
            ? VisualPlanGeometry.BuildBeamCurvePoints(bm.X1, bm.Y1, bm.X2, bm.Y2, bm.ArcBulge, 14)
                .Select(pt => W2S(pt.X, pt.Y)).ToList()
            : null;

        // Selection glow
        if (isSel)
        {
            // The glow is a 10 px translucent cyan stroke added before the beam, so it shows as a
            // halo under the beam line.
            if (curved)
            {
                var glow = new Polyline
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(130, 0, 188, 212)),
                    StrokeThickness = 10,
                    IsHitTestVisible = false
                };
                foreach (var pt in path) glow.Points.Add(pt);
                _canvas.Children.Add(glow);
            }
            else
            {
                _canvas.Children.Add(new Line
                {
                    X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                    Stroke = new SolidColorBrush(Color.FromArgb(130, 0, 188, 212)),
                    StrokeThickness = 10,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false
                });
            }
        }

        // Stroke width is 4.2 when selected, 4.0 while the beamType or delete tool is active, and
        // 2.8 otherwise. The same rule is used for curved and straight beams.
        var mainPath = curved
            ? new Polyline { Stroke = Theme.B(c), StrokeThickness = isSel ? 4.2 : (_tool == "beamType" || _tool == "delete" ? 4.0 : 2.8), IsHitTestVisible = false }
            : null;
        if (curved && mainPath != null) foreach (var pt in path) mainPath.Points.Add(pt);
        System.Windows.Shapes.Shape beam = curved
            ? mainPath
            : new Line
            {
                X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
                Stroke = Theme.B(c),
                StrokeThickness = isSel ? 4.2 : (_tool == "beamType" || _tool == "delete" ? 4.0 : 2.8),
                IsHitTestVisible = false
            };

        // S-BEAM-NONE beams are dashed in addition to their grey colour.
        if (layer == "S-BEAM-NONE")
            beam.StrokeDashArray = new DoubleCollection { 5, 3 };

        _canvas.Children.Add(beam);
    }

    /// <summary>
    /// Segments are laid end to end along the side from (x1,y1) towards (x2,y2), using their
    /// lengths as a running distance.
    /// </summary>
    private void DrawSegmentedSide(string sideKey, double x1, double y1, double x2, double y2,
        string sideName, double dx, double dy, bool verticalText = false)
    {
        // raw holds the stored segments that clicks edit. segs is the list that is drawn, and
        // their indexes are assumed to line up.
        var raw = _plan.RawSideSegments(sideKey);
        var segs = _plan.GetSideSegments(sideKey);
        var dist = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        // Sides shorter than 0.1 are skipped, which also keeps the unit vector below from dividing
        // by zero.
        if (dist < 0.1) return;

        double ux = (x2 - x1) / dist;
        double uy = (y2 - y1) / dist;
        double run = 0;

        for (int i = 0; i < segs.Count; i++)
        {
            var seg = segs[i];
            int originalIndex = i;
            double segLength = seg.Length;

            var s1 = new PlanPt(x1 + ux * run, y1 + uy * run);
            // Each segment end is clamped to the side length. For example, on a 12 m side with
            // segments 5, 4 and 5, the last one is drawn from 9 to 12 instead of 14.
            var s2 = new PlanPt(x1 + ux * Math.Min(dist, run + segLength),
                                y1 + uy * Math.Min(dist, run + segLength));

            var kind = seg.Kind;
            string kName = kind == SideKind.Street ? "خیابان"
                         : kind == SideKind.Yard ? "حیاط"
                         : "همسایه";
            // A single segment shows the side name with its title. Several segments show the kind
            // and length instead, for example "حیاط 4m".
            string label = segs.Count == 1
                ? sideName + ": " + VisualPlan.SideTitle(kind)
                : string.Format(CultureInfo.InvariantCulture, "{0} {1:0.#}m", kName, segLength);

            // On horizontal text, every odd segment's label is pushed 14 px further out in the
            // direction of dy, so neighbouring labels do not overlap.
            double textOffset = (segs.Count > 1 && !verticalText && (i % 2 == 1))
                                ? (dy >= 0 ? 14 : -14) : 0;

            DrawSideEdge(s1.X, s1.Y, s2.X, s2.Y, kind, label,
                dx, dy + textOffset, verticalText,
                () =>
                {
                    PushUndo();
                    // With no stored segments, a click changes the side's default kind. Otherwise
                    // it cycles the matching stored segment, and an index past the stored list
                    // changes nothing beyond the undo entry.
                    if (raw.Count == 0)
                    {
                        _plan.SetDefaultSideKind(sideKey, VisualPlan.NextSide(kind));
                    }
                    else if (originalIndex < raw.Count)
                    {
                        raw[originalIndex].Kind = VisualPlan.NextSide(raw[originalIndex].Kind);
                    }
                    RebuildRightPanel();
                    Redraw();
                });

            run += segLength;
        }
    }

    private void DrawSideEdge(double x1, double y1, double x2, double y2,
        SideKind kind, string label, double dx, double dy, bool verticalText, Action click)
    {
        var a = W2S(x1, y1); var b = W2S(x2, y2);
        // Past step 1 the edge is drawn faded (alpha 80) and thinner. Only on step 1 does it take
        // clicks and show the hand cursor.
        var interactive = _step > 1;
        var color = SideColor(kind);
        var edge = new Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = interactive ? new SolidColorBrush(Color.FromArgb(80, color.R, color.G, color.B)) : Theme.B(color),
            StrokeThickness = interactive ? 1.4 : 2.6,
            StrokeDashArray = new DoubleCollection { 6, 4 },
            IsHitTestVisible = _step == 1,
            Cursor = _step == 1 ? Cursors.Hand : Cursors.Arrow
        };
        if (_step == 1) edge.MouseLeftButtonDown += (_, e) => { e.Handled = true; click(); };
        _canvas.Children.Add(edge);

        var txt = new TextBlock
        {
            Text = label, FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = Theme.B(color), FlowDirection = FlowDirection.RightToLeft,
            Cursor = _step == 1 ? Cursors.Hand : Cursors.Arrow,
            IsHitTestVisible = _step == 1
        };
        if (verticalText)
        {
            txt.RenderTransformOrigin = new Point(0.5, 0.5);
            // Vertical labels turn about their centre, by -90° when dx is negative and by 90°
            // otherwise.
            txt.RenderTransform = new RotateTransform(dx < 0 ? -90 : 90);
        }
        if (_step == 1) txt.MouseLeftButtonDown += (_, e) => { e.Handled = true; click(); };
        // The label is placed around the edge midpoint. The fixed -30/-8 shift roughly centres the
        // text, and the caller's dx/dy then move it off the edge.
        Canvas.SetLeft(txt, (a.X + b.X) / 2 - 30 + dx);
        Canvas.SetTop(txt, (a.Y + b.Y) / 2 - 8 + dy);
        _canvas.Children.Add(txt);
    }

    // ------------------------------------------------------------------
    // دیگر بخش‌های طراح
    // ------------------------------------------------------------------
    private static Color BoxColor(PlanBoxKind k)
    {
        // Each box kind gets a fixed colour. Any kind not listed, and any future kind, falls back
        // to blue.
        switch (k)
        {
            case PlanBoxKind.Gap: return Theme.Hex("#7B1FA2");
            case PlanBoxKind.Elevator: return Theme.Hex("#D84315");
            case PlanBoxKind.Opening: return Theme.Hex("#455A64");
            case PlanBoxKind.Balcony: return Theme.Hex("#00897B");
            case PlanBoxKind.Setback: return Theme.Hex("#757575");
            case PlanBoxKind.Storage: return Theme.Hex("#8D6E63");
            default: return Theme.Hex("#1565C0");
        }
    }

    private void CanvasWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel event is marked handled even when zooming is blocked, so it never scrolls
        // anything else.
        e.Handled = true;
        if (_dragging || _zoomLocked) return;
        var sp = e.GetPosition(_canvas);
        // The world point under the cursor is recorded before the zoom changes, so it can be kept
        // in place afterwards.
        var world = S2W(sp);
        var factor = e.Delta > 0 ? 1.14 : 0.88;
        // Each notch multiplies the zoom by 1.14 or 0.88, limited to 0.45–4.0. For example, 3.8 ×
        // 1.14 = 4.332 is clamped to 4.0.
        _zoom = Math.Max(0.45, Math.Min(4.0, _zoom * factor));
        UpdateZoomText();
        Redraw();
        // keep the world point under the cursor
        var neo = W2S(world.X, world.Y);
        // The pan is shifted by how far the remembered world point moved on screen, and the canvas
        // is then redrawn with the corrected pan.
        _panX += sp.X - neo.X;
        _panY += sp.Y - neo.Y;
        Redraw();
    }

    private void CanvasRightDown(object sender, MouseButtonEventArgs e)
    {
        _panning = true;
        // If this flag is still false when the button is released, the press is treated as a plain
        // right-click rather than a pan.
        _panMoved = false;                 // اگر جابجا نشویم یعنی کلیک راست بوده
        _panStartScreen = e.GetPosition(_canvas);
        // Capturing the mouse keeps move and release events coming to the canvas even if the
        // pointer leaves it while panning.
        _canvas.CaptureMouse();
        _canvas.Cursor = Cursors.Hand;
    }

    private void CanvasRightUp(object sender, MouseButtonEventArgs e)
    {
        if (!_panning) return;
        _panning = false;
        _canvas.ReleaseMouseCapture();
        _canvas.Cursor = Cursors.Arrow;
        // بدون جابجایی = کلیک راست: خروج از حالت ابزار
        if (!_panMoved)
        {
            // A plain right-click leaves any tool for select. It also drops a half-finished wall
            // start point and a pending beam start column.
            if (_tool != "select")
            {
                _tool = "select";
                _wallStartWorld = null; _beamStartCol = null;
                RebuildRightPanel(); Redraw();
            }
        }
    }

    /// <summary>ثبت نقطه با کلیک روی بوم برای ابزارهای ترسیم مسیر، افزودن ستون،
    /// افزودن تیر و افزودن دیوار.</summary>
    private void CanvasPreviewDown(object sender, MouseButtonEventArgs e)
    {
        // All other tools return without marking the event handled, so the click continues to
        // other handlers.
        if (_tool != "drawPath" && _tool != "addCol" && _tool != "addBeam" && _tool != "addWall")
        {
            return;
        }
        e.Handled = true;
        var sp = e.GetPosition(_canvas);
        var wp = S2W(sp);
        // The stored point is snapped. The beam and wall column searches below still measure from
        // the unsnapped point wp.
        double wx = Snap(wp.X), wy = Snap(wp.Y);

        // Path points are added only while a manual stall is selected. With none selected, the
        // click is consumed and does nothing.
        if (_tool == "drawPath" && _selManualStall != null)
        {
            _selManualStall.CustomPath.Add(new PlanPt(wx, wy));
            Redraw();
            return;
        }

        if (_tool == "addCol")
        {
            PushUndo();
            // A new column is 0.45 × 0.45 and becomes the only selected object.
            var c = _plan.AddColumn(wx, wy, 0.45, 0.45, false);
            _selCol = c; _selBox = null; _selWall = null; _selCorner = null; _selBeam = null;
            RebuildRightPanel(); Redraw();
            return;
        }

        if (_tool == "addBeam")
        {
            // The nearest column counts as a hit only within 1.0 world units. If there is no hit,
            // the click is ignored and any pending start stays as it was.
            var hit = _plan.Columns.OrderBy(c => (c.X - wp.X) * (c.X - wp.X) + (c.Y - wp.Y) * (c.Y - wp.Y))
                .FirstOrDefault(c => Math.Sqrt((c.X - wp.X) * (c.X - wp.X) + (c.Y - wp.Y) * (c.Y - wp.Y)) < 1.0);
            if (hit == null) return;
            if (_beamStartCol == null)
            {
                _beamStartCol = hit;
                _selCol = hit;
                Redraw();
            }
            else
            {
                // The second click makes a beam only between two different columns that have no
                // beam yet. In every case the pending start is cleared, so clicking the start
                // column again cancels.
                if (!ReferenceEquals(_beamStartCol, hit) && !_plan.HasBeamBetween(_beamStartCol.Id, hit.Id))
                {
                    PushUndo();
                    // A beam whose midpoint lies within 0.35 of the lot boundary is created on the
                    // exterior layer. Otherwise it goes on the interior layer.
                    bool onBoundary = _plan.DistToLotBoundary((_beamStartCol.X + hit.X) / 2, (_beamStartCol.Y + hit.Y) / 2) < 0.35;
                    var nb = _plan.AddBeamBetween(_beamStartCol.Id, hit.Id, onBoundary ? "S-BEAM-EXT" : "S-BEAM-INT", onBoundary);
                    _selBeam = nb;
                }
                _beamStartCol = null;
                _selCol = null;
                RebuildRightPanel();
                Redraw();
            }
            return;
        }

        if (_tool == "addWall")
        {
            // The wall end snaps to a column centre within 0.65. Otherwise it uses the
            // grid-snapped click point.
            var hitSnap = _plan.Columns
                .OrderBy(c => (c.X - wp.X) * (c.X - wp.X) + (c.Y - wp.Y) * (c.Y - wp.Y))
                .FirstOrDefault(c => Math.Sqrt((c.X - wp.X) * (c.X - wp.X) + (c.Y - wp.Y) * (c.Y - wp.Y)) < 0.65);
            double sx = hitSnap != null ? hitSnap.X : wx;
            double sy = hitSnap != null ? hitSnap.Y : wy;
            // The first click only stores the start point. The second click finishes the wall.
            if (!_wallStartWorld.HasValue)
            {
                _wallStartWorld = new Point(sx, sy);
                Redraw();
                return;
            }

            var a1 = _wallStartWorld.Value;
            double ex = sx, ey = sy;
            // With Shift held, the wall is forced horizontal or vertical along whichever offset is
            // larger. For example, a move of (3, 1) keeps ey at the start Y.
            bool ortho = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (ortho)
            {
                if (Math.Abs(ex - a1.X) >= Math.Abs(ey - a1.Y)) ey = a1.Y;
                else ex = a1.X;
            }
            // Walls shorter than 0.4 are discarded, but the start point is still reset so the next
            // click begins a new wall.
            if (Math.Sqrt((ex - a1.X) * (ex - a1.X) + (ey - a1.Y) * (ey - a1.Y)) >= 0.4)
            {
                PushUndo();
                // New walls take a fixed thickness T of 0.25 and become the selected wall.
                var wall = new VisualWall { X1 = a1.X, Y1 = a1.Y, X2 = ex, Y2 = ey, T = 0.25 };
                _plan.Walls.Add(wall);
                _selWall = wall;
            }
            _wallStartWorld = null;
            RebuildRightPanel(); Redraw();
            return;
        }
    }
}
}

/*
 * Rebuilds the whole plan canvas from the window's plan model and view flags each time Redraw
 * runs. It first fixes a world-to-screen scale and padding from the canvas size and zoom. It then
 * adds shapes in a fixed layer order: grid, lot, underlay, axes, the parking group (auto stalls,
 * entrances, manual stalls, vehicle paths), lot boundary edges, beams, boxes, walls, alignment
 * guides, health markers, a hidden preview line, and columns last. Toggle fields such as
 * _showParking, _showCores and _showWalls skip whole layers, and selection fields change colours
 * and add vertex grips. Polygon lot edges receive a callback that pushes undo, cycles the edge
 * kind, rebuilds the right panel and calls Redraw again.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ApplicationWindow = System.Windows.Window;
using BraroVel.App.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Views
{
    public partial class VisualPlanDesignerWindow : ApplicationWindow
    {
        // ═════════ رسم ═════════
        private void Redraw()
        {
            // The canvas is rebuilt from scratch on every call. Children added later draw on top,
            // so apart from the lot shape, which is sent to the back, the order of the sections
            // below sets the layering.
            UpdateModeBanner();
            // Clearing also removes the previous preview line and every grip, so each element
            // shown afterwards is rebuilt from the current plan and selection state.
            _canvas.Children.Clear();
            // An actual size of 100 pixels or less is treated as not yet laid out, and a 740 by
            // 560 canvas is assumed so the scale still comes out usable.
            double cw = _canvas.ActualWidth > 100 ? _canvas.ActualWidth : 740;
            double ch = _canvas.ActualHeight > 100 ? _canvas.ActualHeight : 560;

            // During a drag the scale and padding from the last redraw are reused, so points that
            // did not move keep their screen positions even if the plan size changes under the
            // pointer.
            if (!_dragging)
            {
                // زووم رندر-اثر: هیچ داده‌ای تغییر نمی‌کند، فقط مقیاس چاپ
                double paddingPx = 125;
                // The fit leaves 125 pixels of margin and 2.5 m of extra world span, with at least
                // 4 m per axis. For a 740x560 canvas and a 20x30 m plan: (740-125)/22.5 = 27.3 and
                // (560-125)/32.5 = 13.4, so the tighter 13.4 px/m wins.
                double autoScale = Math.Min(
                    (cw - paddingPx) / Math.Max(4.0, _plan.Width + 2.5),
                    (ch - paddingPx) / Math.Max(4.0, _plan.Length + 2.5));
                // Zoom multiplies the fitted scale, and the result is clamped to 6 to 90 pixels
                // per metre, so zooming stops at either end rather than collapsing or exploding
                // the drawing.
                _scale = Math.Max(6, Math.Min(90, autoScale * _zoom));
                // Padding centres the lot; in the 20x30 example at 13.4 px/m, padX = (740 -
                // 267.7)/2 ≈ 236 and padY = (560 - 401.5)/2 ≈ 79.
                _padX = (cw - _plan.Width * _scale) / 2;
                _padY = (ch - _plan.Length * _scale) / 2;
            }

            // ── شبکهٔ ۱×۱ متر: قبل از هر لایهٔ دیگری قرار می‌گیرد ──
            if (_showGrids)
            {
                // One brush is shared by every grid line.
                Brush gridBrush = Theme.B(Theme.Hex("#EDF2F0"));
                // The loop runs up to the ceiling of the width inclusively, so a 12.4 m lot gets
                // vertical lines at 0 through 13, the last one lying just past the lot edge.
                for (int gx = 0; gx <= (int)Math.Ceiling(_plan.Width); gx++)
                {
                    Point ps = W2S(gx, 0);
                    Point pe = W2S(gx, _plan.Length);
                    _canvas.Children.Add(new Line { X1 = ps.X, Y1 = ps.Y, X2 = pe.X, Y2 = pe.Y, Stroke = gridBrush, StrokeThickness = 1 });
                }
                // Horizontal grid lines follow the same rule over the lot length, spanning the
                // full width at each whole metre.
                for (int gy = 0; gy <= (int)Math.Ceiling(_plan.Length); gy++)
                {
                    Point ps = W2S(0, gy);
                    Point pe = W2S(_plan.Width, gy);
                    _canvas.Children.Add(new Line { X1 = ps.X, Y1 = ps.Y, X2 = pe.X, Y2 = pe.Y, Stroke = gridBrush, StrokeThickness = 1 });
                }
            }

            // ── محدوده (چندضلعی شرطی/حساس یا مستطیل ساده) ──
            if (_plan.LotPolygon != null && _plan.LotPolygon.Count >= 3)
            {
                // The polygon's outline is drawn only in step 1 or when beams are hidden;
                // otherwise it stays transparent with zero thickness.
                var lotShape = new Polygon
                {
                    Fill = Theme.B(Theme.Win),
                    Stroke = (_step == 1 || !_showBeams) ? Theme.B(Theme.Pri) : Brushes.Transparent,
                    StrokeThickness = (_step == 1 || !_showBeams) ? 2.5 : 0
                };
                // Every lot vertex is converted to screen space in list order, so the polygon
                // follows the stored vertex order.
                foreach (var p in _plan.LotPolygon)
                    lotShape.Points.Add(W2S(p.X, p.Y));
                // Z-index -1 puts the lot fill beneath the grid lines added just before it, which
                // keep the default index 0.
                Panel.SetZIndex(lotShape, -1);
                _canvas.Children.Add(lotShape);
            }
            else
            {
                // The rectangle is sized in pixels directly from the plan size and the current
                // scale.
                var lot = new Rectangle { Width = _plan.Width * _scale, Height = _plan.Length * _scale,
                    Fill = Theme.B(Theme.Win), Stroke = Theme.B(Theme.Line), StrokeThickness = 1 };
                // The rectangle's top-left is taken from the world point (0, Length), so the side
                // with the larger Y is placed at the top of the screen.
                Point o = W2S(0, _plan.Length);
                Canvas.SetLeft(lot, o.X); Canvas.SetTop(lot, o.Y);
                // As with the polygon branch, -1 keeps the fill under the grid.
                Panel.SetZIndex(lot, -1);
                _canvas.Children.Add(lot);
            }

            // ── لایهٔ پس‌زمینهٔ زیرلایه (فقط نمایشی، رویداد کلیک ندارد) ──
            if (_plan.Underlay != null && _plan.Underlay.Count > 0)
            {
                // A single semi-transparent brush (alpha 110 of 255) is shared by all underlay
                // lines so they read as a faint background.
                var underBrush = new SolidColorBrush(Color.FromArgb(110, 120, 144, 156));
                foreach (var u in _plan.Underlay)
                {
                    // Each underlay item is a plain segment drawn as one thin line.
                    Point p1 = W2S(u.X1, u.Y1), p2 = W2S(u.X2, u.Y2);
                    _canvas.Children.Add(new Line { X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y,
                        Stroke = underBrush, StrokeThickness = 0.9, IsHitTestVisible = false });
                }
            }
            // Column X positions plus both lot edges (0 and Width) go through clustering with a
            // 0.25 m tolerance; the results feed the axes and dimensions here and the beam layer
            // later.
            var cleanX = VisualPlanDxfExporter.ClusterCoords(_plan.Columns.Select(c => c.X).Concat(new[] { 0.0, _plan.Width }), 0.25);
            // The same is done for Y with 0 and Length added as edges.
            var cleanY = VisualPlanDxfExporter.ClusterCoords(_plan.Columns.Select(c => c.Y).Concat(new[] { 0.0, _plan.Length }), 0.25);

            // Axes and dimensions are tied to the grid toggle and drawn before parking and boxes,
            // so those layers cover them.
            if (_showGrids) DrawAxesAndDims(cleanX, cleanY);

            // ── پارکینگ اتومات + نواحی دستی (مستقل از نقشه معمار) ──
            var parkInfo = VisualPlanAutoLayout.CountParking(_plan);
            // The status text is refreshed even when the parking layer is hidden, so the counts
            // stay current whatever the toggles are.
            _liveStats.Text = string.Format(CultureInfo.InvariantCulture,
                "🚗 {0} جای پارک  ·  {1} ستون  ·  {2} دیوار برشی",
                parkInfo.Cars, _plan.Columns.Count, _plan.Walls.Count);
            // This block ends at the brace marked as the end of the parking section, so entrances,
            // manual stalls and vehicle paths are hidden along with auto stalls when parking is
            // off.
            if (_showParking)
            {
            // The aisle band, driveway and auto stalls are drawn only when the automatic layout
            // produced at least one car.
            if (parkInfo.AutoCars > 0)
            {
                // With a horizontal aisle, AisleY0..AisleY1 is a Y range across the full width;
                // otherwise the same two fields are used as an X range over the full length. For
                // example, AisleY0 = 6 and AisleY1 = 12 give a band 6 m tall in the first case and
                // 6 m wide in the second.
                Point aPark0 = parkInfo.HorizontalAisle
                    ? W2S(0, parkInfo.AisleY1)
                    : W2S(parkInfo.AisleY0, _plan.Length);
                var parkRect = new Rectangle
                {
                    Width = (parkInfo.HorizontalAisle ? _plan.Width : (parkInfo.AisleY1 - parkInfo.AisleY0)) * _scale,
                    Height = (parkInfo.HorizontalAisle ? (parkInfo.AisleY1 - parkInfo.AisleY0) : _plan.Length) * _scale,
                    Fill = new SolidColorBrush(Color.FromArgb(20, 23, 112, 122)),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(parkRect, aPark0.X); Canvas.SetTop(parkRect, aPark0.Y);
                _canvas.Children.Add(parkRect);

                // ورودی/خروج پارکینگ (مسیر ماشین در معبر)
                if (parkInfo.HasDriveway && parkInfo.DriveH > 0.2)
                {
                    // The driveway box is anchored at its upper-left world corner (DriveY0 +
                    // DriveH), and driveways shorter than 0.2 m are skipped.
                    Point dp0 = W2S(parkInfo.DriveX0, parkInfo.DriveY0 + parkInfo.DriveH);
                    var drv = new Rectangle
                    {
                        Width = parkInfo.DriveW * _scale,
                        Height = parkInfo.DriveH * _scale,
                        Fill = new SolidColorBrush(Color.FromArgb(34, 25, 118, 210)),
                        Stroke = new SolidColorBrush(Color.FromArgb(140, 25, 118, 210)),
                        StrokeThickness = 1.2,
                        StrokeDashArray = new DoubleCollection { 5, 3 },
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(drv, dp0.X); Canvas.SetTop(drv, dp0.Y);
                    _canvas.Children.Add(drv);
                    var drvTag = new TextBlock
                    {
                        Text = "⬆ ورود/خروج",
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = Theme.B(Theme.Hex("#1565C0")),
                        IsHitTestVisible = false
                    };
                    // The tag sits 4 px in from the left and is centred vertically: half the
                    // driveway height in pixels minus about half the text height.
                    Canvas.SetLeft(drvTag, dp0.X + 4); Canvas.SetTop(drvTag, dp0.Y + parkInfo.DriveH * _scale / 2 - 7);
                    _canvas.Children.Add(drvTag);
                }
                foreach (var sq in parkInfo.Stalls)
                {
                    // Each stall is anchored at (X, Y+H), the corner that lands at the top-left on
                    // screen.
                    Point sp = W2S(sq.X, sq.Y + sq.H);
                    // Auto stalls are matched to the selection by key value, not by reference,
                    // because a new stall list is produced on every count.
                    bool isSel = sq.Key() == _selAutoStallKey;
                    var shape = new Rectangle
                    {
                        Width = sq.W * _scale,
                        Height = sq.H * _scale,
                        Fill = new SolidColorBrush(isSel ? Color.FromArgb(85, 230, 81, 0) : Color.FromArgb(42, 46, 125, 79)),
                        Stroke = isSel ? Theme.B(Theme.Ai) : new SolidColorBrush(Color.FromArgb(130, 46, 125, 79)),
                        StrokeThickness = isSel ? 2.4 : 1,
                        StrokeDashArray = isSel ? null : new DoubleCollection { 4, 2 },
                        Cursor = (_tool == "delete" || _tool == "select") ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(shape, sp.X); Canvas.SetTop(shape, sp.Y);
                    _canvas.Children.Add(shape);
                    var num = new TextBlock
                    {
                        Text = "P" + sq.Number,
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = Theme.B(isSel ? Theme.Ai : Theme.Ok),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(num, sp.X + 4); Canvas.SetTop(num, sp.Y + 3);
                    _canvas.Children.Add(num);
                }
            }

            // ── ورودی/خروج پارکینگ (ضخیم) ──
            foreach (var en in VisualPlanAutoLayout.EffectiveEntrances(_plan))
            {
                VisualPlanAutoLayout.GetEntranceSegment(_plan, en, out PlanPt ep1, out PlanPt ep2);
                Point e1 = W2S(ep1.X, ep1.Y), e2 = W2S(ep2.X, ep2.Y);
                // Each entrance is stacked from three lines on the same segment: a 20 px
                // translucent halo, an 11 px solid band, and a 2.2 px dashed centre stripe on top.
                _canvas.Children.Add(new Line
                {
                    X1 = e1.X, Y1 = e1.Y, X2 = e2.X, Y2 = e2.Y,
                    Stroke = new SolidColorBrush(Color.FromArgb(115, 0, 229, 255)),
                    StrokeThickness = 20, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false
                });
                _canvas.Children.Add(new Line
                {
                    X1 = e1.X, Y1 = e1.Y, X2 = e2.X, Y2 = e2.Y,
                    Stroke = Theme.B(Theme.Hex("#0288D1")),
                    StrokeThickness = 11, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false
                });
                _canvas.Children.Add(new Line
                {
                    X1 = e1.X, Y1 = e1.Y, X2 = e2.X, Y2 = e2.Y,
                    Stroke = Theme.B(Theme.Win), StrokeThickness = 2.2, StrokeDashArray = new DoubleCollection { 4, 3 },
                    IsHitTestVisible = false
                });
                // Both ends get a 14 px marker, offset by 7 px so the circle is centred on the
                // endpoint.
                foreach (var q in new[] { e1, e2 })
                {
                    var marker = new Ellipse
                    {
                        Width = 14, Height = 14,
                        Fill = Theme.B(Theme.Hex("#FF6D00")), Stroke = Theme.B(Theme.Win), StrokeThickness = 2,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(marker, q.X - 7); Canvas.SetTop(marker, q.Y - 7);
                    _canvas.Children.Add(marker);
                }
                // The label shows the entrance label and its width with at most one decimal, e.g.
                // a width of 3.5 gives "(3.5m)" and 4.0 gives "(4m)".
                var tagBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(220, 2, 136, 209)),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(5, 1, 5, 1),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = "🚪 " + en.Label + " (" + en.Width.ToString("0.#", CultureInfo.InvariantCulture) + "m)",
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = Theme.B(Theme.Win)
                    }
                };
                // The tag is placed near the segment midpoint, shifted left and up by fixed pixel
                // amounts so it sits above the stripe.
                Canvas.SetLeft(tagBorder, (e1.X + e2.X) / 2 - 34);
                Canvas.SetTop(tagBorder, (e1.Y + e2.Y) / 2 - 22);
                _canvas.Children.Add(tagBorder);
            }

            // Manual stalls are drawn after entrances, so they appear on top of them, and the
            // selected one is found by reference.
            foreach (var p in _plan.ManualStalls)
            {
                bool semSelected = ReferenceEquals(p, _selManualStall);
                // A stall flagged with a conflict uses the warning colour for its fill, outline
                // and label; otherwise the primary colour is used.
                var semColor = p.HasConflict ? Theme.Warn : Theme.Pri;
                // The outline comes from the stall corners helper rather than from X, Y, W and H,
                // so it can differ from the axis-aligned box.
                var corners = VisualPlanAutoLayout.GetStallCorners(p);
                var arrow = new Polygon
                {
                    Fill = new SolidColorBrush(Color.FromArgb(65, semColor.R, semColor.G, semColor.B)),
                    Stroke = Theme.B(semSelected ? Theme.Ai : semColor),
                    StrokeThickness = semSelected ? 2.5 : 1.5,
                    IsHitTestVisible = false
                };
                foreach (var q in corners)
                    arrow.Points.Add(W2S(q.X, q.Y));
                _canvas.Children.Add(arrow);

                // The label is centred on the stall's axis-aligned box centre (X + W/2, Y + H/2).
                Point cp = W2S(p.X + p.W / 2, p.Y + p.H / 2);
                // An angle is shown only beyond 0.5 degrees and is rounded to whole degrees, e.g.
                // 29.6 gives " (30°)" while 0.3 shows nothing.
                string angleTag = Math.Abs(p.AngleDeg) > 0.5
                    ? " (" + (int)Math.Round(p.AngleDeg) + "°)" : "";
                var num = new TextBlock
                {
                    Text = (p.HasConflict ? "⚠ " : "") + "M" + p.Number + angleTag,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.B(semColor),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(num, cp.X - 14); Canvas.SetTop(num, cp.Y - 7);
                _canvas.Children.Add(num);
            }

            if (_showPaths)
            {
                // Auto and manual stalls are joined into one list, so every stall gets a computed
                // vehicle path when paths are shown.
                foreach (var slot in parkInfo.Stalls.Concat(_plan.ManualStalls).ToList())
                {
                    var path = VisualPlanAutoLayout.ComputeVehiclePath(_plan, parkInfo, slot);
                    // Paths flagged with an obstacle are drawn red, the rest blue, both dashed.
                    var polyLine = new Polyline
                    {
                        Stroke = Theme.B(path.HasObstacle ? Theme.Hex("#D32F2F") : Theme.Hex("#1565C0")),
                        StrokeThickness = 1.6,
                        StrokeDashArray = new DoubleCollection { 5, 3 },
                        IsHitTestVisible = false
                    };
                    foreach (var pt in path.Points)
                        polyLine.Points.Add(W2S(pt.X, pt.Y));
                    _canvas.Children.Add(polyLine);
                    // گره‌های مسیر سفارشی با علامت رنگی
                    if (slot.CustomPath != null && slot.CustomPath.Count >= 2)
                    {
                        // Knots are drawn only for stalls with a custom path of at least two
                        // points, one dot per stored point, centred by a 4 px offset.
                        for (int k = 0; k < slot.CustomPath.Count; k++)
                        {
                            Point op = W2S(slot.CustomPath[k].X, slot.CustomPath[k].Y);
                            var knot = new Ellipse
                            {
                                Width = 8, Height = 8,
                                Fill = Theme.B(Theme.Pri),
                                Stroke = Theme.B(Theme.Win), StrokeThickness = 1.2,
                                IsHitTestVisible = false
                            };
                            Canvas.SetLeft(knot, op.X - 4); Canvas.SetTop(knot, op.Y - 4);
                            _canvas.Children.Add(knot);
                        }
                    }
                    // The cross is drawn only when the path reports an obstacle and also gives a
                    // location for it; the path's note is attached as the tooltip.
                    if (path.HasObstacle && path.ObstacleAt != null)
                    {
                        Point xp = W2S(path.ObstacleAt.X, path.ObstacleAt.Y);
                        var mark = new TextBlock
                        {
                            Text = "✕", FontSize = 13, FontWeight = FontWeights.ExtraBold,
                            Foreground = Theme.B(Theme.Hex("#D32F2F")),
                            ToolTip = path.Note,
                            IsHitTestVisible = false
                        };
                        Canvas.SetLeft(mark, xp.X - 6); Canvas.SetTop(mark, xp.Y - 9);
                        _canvas.Children.Add(mark);
                    }
                }
            }
            } // پایان بخش پارکینگ

            // ── تمام مستطیل‌ها ──
            var visibleBoxes = _plan.Boxes.Where(BoxVisibleInActiveTab).ToList();
            // Annotation and elevator boxes are collected separately and passed to the beam
            // drawing.
            var structSlabs = visibleBoxes.Where(b => b.Kind == PlanBoxKind.Annotation
                || b.Kind == PlanBoxKind.Elevator).ToList();

            // محدوده: آزاد (چندضلعی حساس) یا مستطیل ساده
            if (_showLotBoundary)
            if (_plan.LotPolygon == null || _plan.LotPolygon.Count < 3)
            {
                // The else below pairs with the inner polygon test, so both boundary branches run
                // only when the lot boundary toggle is on. The rectangular lot is drawn as four
                // named sides; the last two numbers are fixed pixel label offsets, and the east
                // and west calls pass true as an extra flag.
                DrawSegmentedSide("south", 0, 0, _plan.Width, 0, "جنوب", 0, 28);
                DrawSegmentedSide("north", 0, _plan.Length, _plan.Width, _plan.Length, "شمال", 0, -56);
                DrawSegmentedSide("east", _plan.Width, 0, _plan.Width, _plan.Length, "شرق", 36, 0, true);
                DrawSegmentedSide("west", 0, 0, 0, _plan.Length, "غرب", -64, 0, true);
                // Corner dots for a rectangular lot appear only in step 1 and come from the plan's
                // effective polygon.
                if (_step == 1)
                {
                foreach (var corner in _plan.EffectiveLotPolygon())
                {
                    Point cp = W2S(corner.X, corner.Y);
                    var ellipse = new Ellipse
                    {
                        Width = 12, Height = 12,
                        Fill = Theme.B(Theme.Pri),
                        Stroke = Theme.B(Theme.Win), StrokeThickness = 1.5, IsHitTestVisible = false
                    };
                    Canvas.SetLeft(ellipse, cp.X - 6); Canvas.SetTop(ellipse, cp.Y - 6);
                    _canvas.Children.Add(ellipse);
                }
                }
            }
            else
            {
                // محدوده آزاد: هر ضلع با رنگ و برچسب واقعی خودش
                _plan.EnsurePolygonEdgeKinds();
                // Edge kinds are ensured just before this loop so the kind lookup by index has a
                // value for each edge. Edge i runs from vertex i to vertex i+1, and the modulo
                // joins the last vertex back to the first.
                for (int i = 0; i < _plan.LotPolygon.Count; i++)
                {
                    // A per-iteration copy is needed because the callback below captures it; a C#
                    // for loop shares one variable across iterations, so capturing i would see its
                    // final value.
                    int idx = i;
                    var p1 = _plan.LotPolygon[i];
                    var p2 = _plan.LotPolygon[(i + 1) % _plan.LotPolygon.Count];
                    SideKind kind = _plan.PolygonEdgeKinds[idx];
                    double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                    // The length is clamped to 0.1 m so two coincident vertices do not cause a
                    // division by zero when the normal is built.
                    double len = Math.Max(0.1, Math.Sqrt(dx * dx + dy * dy));
                    // (dy, -dx)/len is a unit normal to the edge.
                    double nx = dy / len, ny = -dx / len;
                    double mx = (p1.X + p2.X) / 2, my = (p1.Y + p2.Y) / 2;
                    // A probe 0.3 m along the normal from the edge midpoint is tested against the
                    // lot; if it falls inside, the normal is flipped so the label sits outside.
                    // For edge (0,0)-(10,0) the normal is (0,-1) and the probe (5,-0.3); with the
                    // lot above Y=0 that probe is outside, so no flip.
                    if (_plan.PointInLot(mx + nx * 0.3, my + ny * 0.3)) { nx = -nx; ny = -ny; }
                    bool vert = Math.Abs(dy) > Math.Abs(dx);
                    // Offsets are in pixels: 44 sideways for mostly vertical edges, 38 for others,
                    // and Y is negated so a world normal pointing down gives a downward screen
                    // shift; the example edge gets tagX 0 and tagY 40.
                    double tagX = nx * (vert ? 44 : 38);
                    double tagY = -ny * 40;
                    DrawSideEdge(p1.X, p1.Y, p2.X, p2.Y, kind,
                        VisualPlan.SideTitle(kind), tagX, tagY, vert, () =>
                        {
                            // Undo is pushed before the kind changes so the previous kind can be
                            // restored, then the panel and canvas are rebuilt to show the new
                            // kind.
                            PushUndo();
                            _plan.PolygonEdgeKinds[idx] = VisualPlan.NextSide(_plan.PolygonEdgeKinds[idx]);
                            RebuildRightPanel(); Redraw();
                        });
                }

                // Polygon corners are always drawn here; the selected corner, matched by
                // reference, uses the highlight colour.
                foreach (var corner in _plan.LotPolygon)
                {
                    Point cp = W2S(corner.X, corner.Y);
                    var ellipse = new Ellipse
                    {
                        Width = 12, Height = 12,
                        Fill = Theme.B(ReferenceEquals(corner, _selCorner) ? Theme.Ai : Theme.Pri),
                        Stroke = Theme.B(Theme.Win), StrokeThickness = 1.5, IsHitTestVisible = false
                    };
                    Canvas.SetLeft(ellipse, cp.X - 6); Canvas.SetTop(ellipse, cp.Y - 6);
                    _canvas.Children.Add(ellipse);
                }
            }

            // ── سقف: تیرچه‌ها + فلش جهت (قبل از بقیه لایه‌ها) ──
            if (_showBeams || _showSlabs)
            DrawBeamsAndJoistDirs(cleanX, cleanY, structSlabs);

            // Beams and joist directions have already been drawn when either beams or slabs are
            // on, so every box lies above them.
            foreach (var b in visibleBoxes)
            {
                bool structAlways = b.Kind == PlanBoxKind.Annotation || b.Kind == PlanBoxKind.Elevator;
                // With cores off, annotation, elevator, opening and storage boxes are skipped;
                // every other kind still draws.
                if (!_showCores && (structAlways || b.Kind == PlanBoxKind.Opening || b.Kind == PlanBoxKind.Storage))
                {
                    // لایه طرح معماری خاموش: این اجزا پنهان می‌مانند
                    continue;
                }

                bool isSel = ReferenceEquals(b, _selBox);
                Color c = BoxColor(b.Kind);

                // بالکن: پلیگان
                if (b.Kind == PlanBoxKind.Balcony)
                {
                    // Balconies always use the polygon built for them, and they end their
                    // iteration here so the rectangle path below never runs for them.
                    var poly = VisualPlanAutoLayout.BuildBalconyPolygon(b);
                    var sh = new Polygon
                    {
                        Fill = new SolidColorBrush(Color.FromArgb(72, c.R, c.G, c.B)),
                        Stroke = Theme.B(isSel ? Theme.Ai : c),
                        StrokeThickness = isSel ? 2.6 : 1.6,
                        IsHitTestVisible = false
                    };
                    foreach (var pt in poly) sh.Points.Add(W2S(pt.X, pt.Y));
                    _canvas.Children.Add(sh);
                    // The label is placed at the mean of the vertices, which matches the area
                    // centre only for symmetric shapes.
                    double cxP = poly.Average(p => p.X), cyP = poly.Average(p => p.Y);
                    Point cp = W2S(cxP, cyP);
                    var lab = new TextBlock
                    {
                        Text = b.Label, FontSize = 9.5, FontWeight = FontWeights.SemiBold,
                        Foreground = Theme.B(Theme.Ink), IsHitTestVisible = false
                    };
                    Canvas.SetLeft(lab, cp.X - 14); Canvas.SetTop(lab, cp.Y - 7);
                    _canvas.Children.Add(lab);
                    // راس‌های قابل ویرایش پلیگان سفارشی (فقط روی بالکن انتخاب‌شده)
                    if (isSel && b.CustomPoly != null && b.CustomPoly.Count >= 3)
                    {
                        foreach (var vert in b.CustomPoly)
                        {
                            Point vp = W2S(vert.X, vert.Y);
                            var dot = new Ellipse
                            {
                                Width = 11, Height = 11,
                                Fill = Theme.B(Theme.Ok),
                                Stroke = Theme.B(Theme.Win), StrokeThickness = 1.5, IsHitTestVisible = false
                            };
                            Canvas.SetLeft(dot, vp.X - 5.5); Canvas.SetTop(dot, vp.Y - 5.5);
                            _canvas.Children.Add(dot);
                        }
                    }
                    continue;
                }

                // رمپ: چندضلعی بیرونی + خط محور
                if (b.Kind == PlanBoxKind.Ramp)
                {
                    // The ramp helper returns an outer outline and a centreline; columns that
                    // collide with the ramp are computed separately and colour both the outline
                    // and the label.
                    VisualPlanAutoLayout.BuildCurvedRampGeometry(b, out var rampOuter, out var rampSeg);
                    var rampCollisions = VisualPlanAutoLayout.GetRampCollidingColumns(_plan, b);
                    // Unlike the other box shapes, the ramp outline leaves hit testing on and
                    // shows a move cursor.
                    var sh = new Polygon
                    {
                        Fill = new SolidColorBrush(Color.FromArgb(68, c.R, c.G, c.B)),
                        Stroke = Theme.B(isSel ? Theme.Ai : (rampCollisions.Count > 0 ? Theme.Hex("#C62828") : c)),
                        StrokeThickness = isSel ? 2.8 : 1.8,
                        Cursor = System.Windows.Input.Cursors.SizeAll
                    };
                    foreach (var pt in rampOuter) sh.Points.Add(W2S(pt.X, pt.Y));
                    _canvas.Children.Add(sh);
                    var flow = new Polyline
                    {
                        Stroke = Theme.B(c), StrokeThickness = 1.6,
                        StrokeDashArray = new DoubleCollection { 4, 2 },
                        IsHitTestVisible = false
                    };
                    foreach (var pt in rampSeg) flow.Points.Add(W2S(pt.X, pt.Y));
                    _canvas.Children.Add(flow);
                    // ستون‌های در برخورد با رمپ
                    foreach (var col in rampCollisions)
                    {
                        Point cp = W2S(col.X, col.Y);
                        var mk = new Ellipse
                        {
                            Width = 22, Height = 22,
                            Stroke = Theme.B(Theme.Hex("#D32F2F")),
                            StrokeThickness = 3,
                            Fill = new SolidColorBrush(Color.FromArgb(50, 211, 47, 47)),
                            IsHitTestVisible = false
                        };
                        Canvas.SetLeft(mk, cp.X - 11); Canvas.SetTop(mk, cp.Y - 11);
                        _canvas.Children.Add(mk);
                    }
                    // The label sits at the middle centreline point by index, e.g. index 3 of 7
                    // points.
                    PlanPt mid = rampSeg[rampSeg.Count / 2];
                    Point cmid = W2S(mid.X, mid.Y);
                    // The evaluation yields a grade percentage and a pass flag; the label turns
                    // red when the grade fails or any column collides.
                    VisualPlanAutoLayout.EvaluateRampMabhas4(b, _plan.BasementHeight, out double gradePct, out bool okG);
                    var lab = new TextBlock
                    {
                        Text = string.Format(CultureInfo.InvariantCulture, "{0}\nشیب {1:0.#}٪{2}",
                            b.RampIsCurved ? "رمپ قوسی" : "رمپ", gradePct,
                            rampCollisions.Count > 0 ? "\n⚠ برخورد ستون!" : ""),
                        FontSize = 9.5, FontWeight = FontWeights.Bold,
                        Foreground = Theme.B(okG && rampCollisions.Count == 0 ? Theme.Ink : Theme.Hex("#C62828")),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(lab, cmid.X - 24); Canvas.SetTop(lab, cmid.Y - 14);
                    _canvas.Children.Add(lab);
                    // The rotate grip is drawn only for a selected ramp, at the last centreline
                    // point.
                    if (isSel && rampSeg.Count >= 2)
                    {
                        Point grip = W2S(rampSeg[rampSeg.Count - 1].X, rampSeg[rampSeg.Count - 1].Y);
                        var rot = new Border
                        {
                            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                            Background = Theme.B(Theme.Ai),
                            BorderBrush = Theme.B(Theme.Win), BorderThickness = new Thickness(1.5),
                            IsHitTestVisible = false,
                            Child = new TextBlock { Text = "↻", FontSize = 11, FontWeight = FontWeights.Bold,
                                Foreground = Theme.B(Theme.Win), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                VerticalAlignment = System.Windows.VerticalAlignment.Center }
                        };
                        Canvas.SetLeft(rot, grip.X - 9); Canvas.SetTop(rot, grip.Y - 9);
                        _canvas.Children.Add(rot);
                    }
                    continue;
                }

                // Boxes with a custom polygon of three or more points are drawn as that polygon
                // instead of their rectangle.
                if (b.CustomPoly != null && b.CustomPoly.Count >= 3)
                {
                    var sh = new Polygon
                    {
                        Fill = new SolidColorBrush(Color.FromArgb(68, c.R, c.G, c.B)),
                        Stroke = Theme.B(isSel ? Theme.Ai : c),
                        StrokeThickness = isSel ? 2.8 : 1.6,
                        IsHitTestVisible = false
                    };
                    foreach (var pt in b.CustomPoly) sh.Points.Add(W2S(pt.X, pt.Y));
                    _canvas.Children.Add(sh);
                    double cxP = b.CustomPoly.Average(p => p.X), cyP = b.CustomPoly.Average(p => p.Y);
                    Point cp = W2S(cxP, cyP);
                    // The label still shows the box's W and H with one decimal, not measurements
                    // of the polygon.
                    var lab = new TextBlock
                    {
                        Text = string.Format(CultureInfo.InvariantCulture, "{0}\n{1:0.#}×{2:0.#}",
                            b.Label, b.W, b.H),
                        FontSize = 10, FontWeight = FontWeights.SemiBold,
                        Foreground = Theme.B(Theme.Ink), IsHitTestVisible = false
                    };
                    Canvas.SetLeft(lab, cp.X - 18); Canvas.SetTop(lab, cp.Y - 12);
                    _canvas.Children.Add(lab);
                    if (isSel)
                    {
                        foreach (var vert in b.CustomPoly)
                        {
                            Point vp = W2S(vert.X, vert.Y);
                            var dot = new Ellipse
                            {
                                Width = 11, Height = 11,
                                Fill = Theme.B(Theme.Ok),
                                Stroke = Theme.B(Theme.Win), StrokeThickness = 1.5, IsHitTestVisible = false
                            };
                            Canvas.SetLeft(dot, vp.X - 5.5); Canvas.SetTop(dot, vp.Y - 5.5);
                            _canvas.Children.Add(dot);
                        }
                    }
                    continue;
                }

                // Plain boxes are anchored at (X, Y+H) like the stalls.
                Point bp = W2S(b.X, b.Y + b.H);
                var rect = new Rectangle
                {
                    Width = Math.Max(8, b.W * _scale),
                    Height = Math.Max(8, b.H * _scale),
                    Fill = new SolidColorBrush(Color.FromArgb(68, c.R, c.G, c.B)),
                    Stroke = Theme.B(isSel ? Theme.Ai : c),
                    StrokeThickness = isSel ? 2.8 : 1.6,
                    Cursor = System.Windows.Input.Cursors.SizeAll,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, bp.X); Canvas.SetTop(rect, bp.Y);
                _canvas.Children.Add(rect);
                var label = new TextBlock
                {
                    Text = string.Format(CultureInfo.InvariantCulture, "{0}\n{1:0.#}×{2:0.#}",
                        b.Label, b.W, b.H),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Theme.B(Theme.Ink),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, bp.X + 4); Canvas.SetTop(label, bp.Y + 3);
                _canvas.Children.Add(label);

                // گریپ‌های گوشه (سفارش کاربر): بدون نیاز به پلیگان سفارشی هم قابل نمایش
                if (isSel && BoxSupportsFreePoly(b.Kind))
                {
                    // Selected boxes whose kind supports free polygons get four grips at the
                    // rectangle corners, even before any custom polygon exists.
                    foreach (var corn in new[] {
                        new PlanPt(b.X, b.Y), new PlanPt(b.X + b.W, b.Y),
                        new PlanPt(b.X + b.W, b.Y + b.H), new PlanPt(b.X, b.Y + b.H) })
                    {
                        Point vp = W2S(corn.X, corn.Y);
                        var dot = new Ellipse
                        {
                            Width = 11, Height = 11,
                            Fill = Theme.B(Theme.Ok),
                            Stroke = Theme.B(Theme.Win), StrokeThickness = 1.5, IsHitTestVisible = false
                        };
                        Canvas.SetLeft(dot, vp.X - 5.5); Canvas.SetTop(dot, vp.Y - 5.5);
                        _canvas.Children.Add(dot);
                    }
                }
            }

            // ── رسم دیوارها ──
            if (_showWalls)
            foreach (var w in _plan.Walls)
            {
                // Walls are drawn only when their toggle is on, above boxes, and the selected wall
                // is matched by reference.
                Point ws = W2S(w.X1, w.Y1), we = W2S(w.X2, w.Y2);
                // Thickness follows the wall's T in metres but never goes below 5 px; T = 0.2 at
                // 13.4 px/m gives 2.7, so 5 is used.
                double thick = Math.Max(5, w.T * _scale);
                // Flat caps stop the line exactly at its endpoints, so a thick wall does not
                // extend past them.
                _canvas.Children.Add(new Line
                {
                    X1 = ws.X, Y1 = ws.Y, X2 = we.X, Y2 = we.Y,
                    Stroke = Theme.B(ReferenceEquals(w, _selWall) ? Theme.Ai : Theme.Hex("#C62828")),
                    StrokeThickness = thick,
                    StrokeStartLineCap = PenLineCap.Flat,
                    StrokeEndLineCap = PenLineCap.Flat
                });
            }

            // اتصال هوایی (Magnet Align): خط راهنمای بصری تا لبه هسته/بالکن
            if (_alignGuideX.HasValue)
            {
                // The vertical guide runs from 1 m below the lot to 1 m beyond its length; the
                // horizontal guide below extends 1 m past each side.
                Point g1 = W2S(_alignGuideX.Value, -1), g2 = W2S(_alignGuideX.Value, _plan.Length + 1);
                _canvas.Children.Add(new Line
                {
                    X1 = g1.X, Y1 = g1.Y, X2 = g2.X, Y2 = g2.Y,
                    Stroke = Theme.B(Theme.Ok), StrokeThickness = 1.2,
                    StrokeDashArray = new DoubleCollection { 4, 2 }, IsHitTestVisible = false
                });
            }
            if (_alignGuideY.HasValue)
            {
                Point g1 = W2S(-1, _alignGuideY.Value), g2 = W2S(_plan.Width + 1, _alignGuideY.Value);
                _canvas.Children.Add(new Line
                {
                    X1 = g1.X, Y1 = g1.Y, X2 = g2.X, Y2 = g2.Y,
                    Stroke = Theme.B(Theme.Ok), StrokeThickness = 1.2,
                    StrokeDashArray = new DoubleCollection { 4, 2 }, IsHitTestVisible = false
                });
            }

            // حلقه‌های گرم «رفتن به مشکل» (تشخیص هوشمند سازه)
            foreach (var iss in _healthIssues)
            {
                // Health markers ignore every layer toggle; an issue can add a line, a ring, or
                // both.
                if (iss.HasLine)
                {
                    Point h1 = W2S(iss.X1, iss.Y1), h2 = W2S(iss.X2, iss.Y2);
                    _canvas.Children.Add(new Line
                    {
                        X1 = h1.X, Y1 = h1.Y, X2 = h2.X, Y2 = h2.Y,
                        Stroke = new SolidColorBrush(Color.FromArgb(200, 211, 47, 47)),
                        StrokeThickness = 6.5, IsHitTestVisible = false
                    });
                }
                if (iss.HasPoint)
                {
                    Point hp = W2S(iss.Px, iss.Py);
                    var ring = new Ellipse
                    {
                        Width = 22, Height = 22,
                        Stroke = Theme.B(Theme.Hex("#D32F2F")), StrokeThickness = 3,
                        Fill = new SolidColorBrush(Color.FromArgb(45, 211, 47, 47)),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(ring, hp.X - 11); Canvas.SetTop(ring, hp.Y - 11);
                    _canvas.Children.Add(ring);
                }
            }

            // خط پیش‌نمایش
            _previewLine = new Line
            {
                Stroke = Theme.B(Theme.Pri), StrokeThickness = 2.6,
                StrokeDashArray = new DoubleCollection { 5, 3 },
                Visibility = Visibility.Collapsed, IsHitTestVisible = false
            };
            // The preview line is added hidden before the columns, so columns draw over it; the
            // field is reassigned because Clear removed the old instance.
            _canvas.Children.Add(_previewLine);

            // رسم ستون‌ها (بالای همه لایه‌های سازه‌ای)
            if (_showCols)
                foreach (var col in _plan.Columns)
            {
                // Columns come after everything else in the canvas list, so they sit above every
                // earlier layer, and their rectangles are centred on the column point.
                Point cp = W2S(col.X, col.Y);
                // Width and height follow the column's B and H sizes in metres, with an 8 px floor
                // on each.
                double cw2 = Math.Max(8, col.B * _scale);
                double ch2 = Math.Max(8, col.H * _scale);

                // The column that a beam is being started from gets a ring 12 px larger than its
                // rectangle, centred on the same point.
                if (ReferenceEquals(col, _beamStartCol))
                {
                    var ring = new Ellipse
                    {
                        Width = cw2 + 12, Height = ch2 + 12,
                        Stroke = Theme.B(Theme.Ok), StrokeThickness = 2.5,
                        Fill = new SolidColorBrush(Color.FromArgb(45, 46, 125, 79)),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(ring, cp.X - (cw2 + 12) / 2); Canvas.SetTop(ring, cp.Y - (ch2 + 12) / 2);
                    _canvas.Children.Add(ring);
                }

                var rect = new Rectangle
                {
                    Width = cw2, Height = ch2,
                    Fill = Theme.B(ReferenceEquals(col, _selCol) ? Theme.Ai : Theme.Pri),
                    Stroke = Theme.B(Theme.Win), StrokeThickness = 1.2, IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, cp.X - cw2 / 2); Canvas.SetTop(rect, cp.Y - ch2 / 2);
                _canvas.Children.Add(rect);
            }
        }
    }
}

/*
 * Turns mouse input on the plan canvas into edits of `_plan`. A press converts the cursor to world
 * units and hit-tests, in a fixed priority, these targets: the ramp handle, free-polygon vertices,
 * entrances, lot corners, columns, walls, beams, boxes and stalls. Depending on the tool it then
 * deletes, retypes, selects, or starts a drag. While `_dragging` is set, moves apply the drag
 * chosen by whichever `_drag*` or `_sel*` field the press left set; with no drag, moves only pan
 * the view or update the preview line. Release clears the drag state. `PushUndo` runs before the
 * first change of each drag, so one undo entry covers the whole gesture. `FinishAndExport` writes
 * the plan to DXF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    public partial class VisualPlanDesignerWindow : Window
    {
        /// <summary>
        /// Each test returns as soon as it matches, so earlier checks win over later ones at the
        /// same point. All distances are in world units, not pixels.
        /// </summary>
        private void CanvasDown(object sender, MouseButtonEventArgs e)
        {
            var sp = e.GetPosition(_canvas); var wp = S2W(sp);
            // The ramp rotation handle is the last point of the spine returned by
            // `BuildCurvedRampGeometry`. It is hit when both axis gaps are under 0.7, a square
            // rather than a circular test.
            if (_tool == "select" && _selBox != null && _selBox.Kind == PlanBoxKind.Ramp)
            {
                VisualPlanAutoLayout.BuildCurvedRampGeometry(_selBox, out _, out var rSpineDn);
                if (rSpineDn.Count >= 2)
                {
                    PlanPt en = rSpineDn[rSpineDn.Count - 1];
                    if (Math.Abs(en.X - wp.X) < 0.7 && Math.Abs(en.Y - wp.Y) < 0.7)
                    {
                        PushUndo(); _dragRampRot = true; _dragging = true; _canvas.CaptureMouse(); return;
                    }
                }
            }
            // When a box has no polygon of at least three points, its four rectangle corners stand
            // in as vertices. The hit index `hiDn` is later used on `_selBox.CustomPoly`, after
            // `EnsureBoxPoly` has run.
            if (_tool == "select" && _selBox != null && BoxSupportsFreePoly(_selBox.Kind))
            {
                List<PlanPt> polyDn;
                if (_selBox.CustomPoly == null || _selBox.CustomPoly.Count < 3)
                {
                    polyDn = new List<PlanPt>
                    {
                        new PlanPt(_selBox.X, _selBox.Y), new PlanPt(_selBox.X + _selBox.W, _selBox.Y),
                        new PlanPt(_selBox.X + _selBox.W, _selBox.Y + _selBox.H), new PlanPt(_selBox.X, _selBox.Y + _selBox.H)
                    };
                }
                else polyDn = _selBox.CustomPoly;
                int hiDn = polyDn.FindIndex(pt => Math.Abs(pt.X - wp.X) < 0.65 && Math.Abs(pt.Y - wp.Y) < 0.65);
                if (hiDn >= 0)
                {
                    // The undo snapshot is taken before `EnsureBoxPoly`, so undoing also discards
                    // the polygon created here. The dragged `PlanPt` is held by reference and
                    // moved directly in `CanvasMove`.
                    PushUndo(); EnsureBoxPoly(_selBox); _dragBalconyPt = _selBox.CustomPoly[hiDn]; _dragging = true; _canvas.CaptureMouse(); return;
                }
            }
            // Entrance endpoints are tested within 0.75 and the entrance body within 0.85, for
            // every effective entrance in order.
            if (_showParking && _tool == "select")
            {
                foreach (var ent in VisualPlanAutoLayout.EffectiveEntrances(_plan))
                {
                    VisualPlanAutoLayout.GetEntranceSegment(_plan, ent, out var ea, out var eb);
                    double dA = Math.Sqrt(Math.Pow(ea.X - wp.X, 2) + Math.Pow(ea.Y - wp.Y, 2));
                    // Grabbing an endpoint first copies the current segment into `X1..Y2` and sets
                    // `UseCustomPts`, so the drag edits explicit points. `_dragEntPtIdx` is 1 for
                    // the start point and 2 for the end point.
                    if (dA < 0.75) { PushUndo(); ent.X1 = ea.X; ent.Y1 = ea.Y; ent.X2 = eb.X; ent.Y2 = eb.Y; ent.UseCustomPts = true; _dragEntrance = ent; _dragEntPtIdx = 1; _dragging = true; _canvas.CaptureMouse(); return; }
                    double dB = Math.Sqrt(Math.Pow(eb.X - wp.X, 2) + Math.Pow(eb.Y - wp.Y, 2));
                    if (dB < 0.75) { PushUndo(); ent.X1 = ea.X; ent.Y1 = ea.Y; ent.X2 = eb.X; ent.Y2 = eb.Y; ent.UseCustomPts = true; _dragEntrance = ent; _dragEntPtIdx = 2; _dragging = true; _canvas.CaptureMouse(); return; }
                    // A body hit slides the entrance along its side. The grab offset goes into the
                    // X of `_dragOffsetWorld` for every side: for example, a south entrance at
                    // `Pos` 4 clicked at x 5.5 stores 1.5.
                    if (VisualPlan.DistToSeg(wp.X, wp.Y, ea.X, ea.Y, eb.X, eb.Y) < 0.85) { PushUndo(); _dragEntrance = ent; _dragEntPtIdx = 0; _dragging = true; bool horizMove = ent.Side == "south" || ent.Side == "north"; _dragOffsetWorld = horizMove ? new Point(wp.X - ent.Pos, 0) : new Point(wp.Y - ent.Pos, 0); _canvas.CaptureMouse(); return; }
                }
            }
            // A column within 0.42 blocks lot-corner grabbing, so a column sitting on a lot corner
            // is picked instead.
            var nearCol = _showCols ? _plan.Columns.FirstOrDefault(c => Math.Abs(c.X - wp.X) < 0.42 && Math.Abs(c.Y - wp.Y) < 0.42) : null;
            if (_showLotBoundary && _tool == "select" && nearCol == null)
            {
                // A plain rectangular lot (fewer than three polygon points) can only have its
                // corners grabbed in step 1. Grabbing one converts the lot to an explicit polygon,
                // and the hit index `rectHi` then selects the matching point in `LotPolygon`.
                if ((_plan.LotPolygon == null || _plan.LotPolygon.Count < 3) && _step == 1)
                {
                    var rectPts = _plan.EffectiveLotPolygon();
                    int rectHi = rectPts.FindIndex(pt => Math.Abs(pt.X - wp.X) < 0.7 && Math.Abs(pt.Y - wp.Y) < 0.7);
                    if (rectHi >= 0)
                    {
                        PushUndo(); _plan.ResetLotPolygonToRect(); _plan.EnsurePolygonEdgeKinds(); _selCorner = _plan.LotPolygon[rectHi]; _selCol = null; _selBox = null; _selWall = null; _selManualStall = null; _selAutoStallKey = null; _dragging = true; _canvas.CaptureMouse(); Redraw(); return;
                    }
                }
                var lotHit = _plan.LotPolygon == null ? null : _plan.LotPolygon.FirstOrDefault(pt => Math.Abs(pt.X - wp.X) < 0.7 && Math.Abs(pt.Y - wp.Y) < 0.7);
                if (lotHit != null) { PushUndo(); _selCorner = lotHit; _selCol = null; _selBox = null; _selWall = null; _selManualStall = null; _selAutoStallKey = null; _dragging = true; _canvas.CaptureMouse(); Redraw(); return; }
            }
            // The column radius here is 0.6, wider than the 0.42 used above only to block corner
            // grabs.
            var hitCol = _showCols ? _plan.Columns.FirstOrDefault(c => Math.Abs(c.X - wp.X) < 0.6 && Math.Abs(c.Y - wp.Y) < 0.6) : null;
            var wall = _showWalls ? _plan.Walls.FirstOrDefault(w => VisualPlan.DistToSeg(wp.X, wp.Y, w.X1, w.Y1, w.X2, w.Y2) < 0.5) : null;
            VisualBeam hitBeam = null;
            // Beams are skipped entirely when a column was hit. Among the rest, the beam whose
            // curve segments come closest to the cursor wins, if closer than 0.5.
            if (_showBeams && hitCol == null)
            {
                var best = 0.5;
                foreach (var b in _plan.Beams)
                {
                    var ca = _plan.FindColumn(b.ColAId); var cb = _plan.FindColumn(b.ColBId);
                    // Beams whose column ids do not resolve are ignored.
                    if (ca == null || cb == null) continue;
                    var bpts = VisualPlanGeometry.BuildBeamCurvePoints(ca.X, ca.Y, cb.X, cb.Y, b.ArcBulge, 10);
                    for (int bi = 0; bi < bpts.Count - 1; bi++)
                    {
                        double di = VisualPlan.DistToSeg(wp.X, wp.Y, bpts[bi].X, bpts[bi].Y, bpts[bi + 1].X, bpts[bi + 1].Y);
                        if (di < best) { best = di; hitBeam = b; }
                    }
                }
            }
            if (_tool == "beamType" && hitBeam != null)
            {
                PushUndo();
                // Cycles the layer INT → WALL → EXT → NONE → INT. Any other value starts again at
                // INT.
                hitBeam.Layer = hitBeam.Layer == "S-BEAM-INT" ? "S-BEAM-WALL" : hitBeam.Layer == "S-BEAM-WALL" ? "S-BEAM-EXT" : hitBeam.Layer == "S-BEAM-EXT" ? "S-BEAM-NONE" : "S-BEAM-INT";
                _selBeam = hitBeam; RebuildRightPanel(); Redraw(); return;
            }
            // Among boxes visible in the active tab, the last matching one in list order wins
            // overlaps. Balconies, ramps and custom polygons use polygon tests with a small
            // tolerance; other boxes use their axis-aligned bounds.
            var box = _plan.Boxes.Where(BoxVisibleInActiveTab).LastOrDefault(b =>
            {
                if (b.Kind == PlanBoxKind.Balcony) return VisualPlanAutoLayout.PointInPoly(wp.X, wp.Y, VisualPlanAutoLayout.BuildBalconyPolygon(b), 0.12);
                if (b.Kind == PlanBoxKind.Ramp) { VisualPlanAutoLayout.BuildCurvedRampGeometry(b, out var rRamp, out _); return VisualPlanAutoLayout.PointInPoly(wp.X, wp.Y, rRamp, 0.15); }
                if (b.CustomPoly != null && b.CustomPoly.Count >= 3) return VisualPlanAutoLayout.PointInPoly(wp.X, wp.Y, b.CustomPoly, 0.12);
                return wp.X >= b.X && wp.X <= b.X + b.W && wp.Y >= b.Y && wp.Y <= b.Y + b.H;
            });
            var manualStall = _showParking ? _plan.ManualStalls.LastOrDefault(m => VisualPlanAutoLayout.PointInPoly(wp.X, wp.Y, VisualPlanAutoLayout.GetStallCorners(m), 0.08)) : null;
            ParkingStallRect autoStall = null;
            // Automatic stalls are regenerated through `CountParking` on every press and
            // hit-tested on their axis-aligned rectangles.
            if (_showParking && _plan.ShowAutoParking)
                autoStall = VisualPlanAutoLayout.CountParking(_plan).Stalls.FirstOrDefault(st => wp.X >= st.X && wp.X <= st.X + st.W && wp.Y >= st.Y && wp.Y <= st.Y + st.H);
            // Delete priority is column, wall, beam, box, manual stall, automatic stall, then a
            // stall's drawn path. Removing a column also removes every beam that references it.
            // Automatic stalls are hidden by key, since they are regenerated rather than stored.
            if (_tool == "delete")
            {
                if (hitCol != null) { PushUndo(); _plan.Beams.RemoveAll(bm => bm.ColAId == hitCol.Id || bm.ColBId == hitCol.Id); _plan.Columns.Remove(hitCol); }
                else if (wall != null) { PushUndo(); _plan.Walls.Remove(wall); }
                else if (hitBeam != null) { PushUndo(); _plan.Beams.Remove(hitBeam); }
                else if (box != null) { PushUndo(); _plan.Boxes.Remove(box); }
                else if (manualStall != null) { PushUndo(); _plan.ManualStalls.Remove(manualStall); }
                else if (autoStall != null) { PushUndo(); _plan.HiddenAutoStallKeys.Add(autoStall.Key()); }
                else
                {
                    // Only a path segment within 0.55 matches. The path is cleared but the stall
                    // itself stays. A click that hits nothing returns without touching the
                    // selection.
                    ParkingStallRect pathSt = _plan.ManualStalls.FirstOrDefault(m => m.CustomPath != null && m.CustomPath.Count >= 2 && Enumerable.Range(0, m.CustomPath.Count - 1).Any(pi => VisualPlan.DistToSeg(wp.X, wp.Y, m.CustomPath[pi].X, m.CustomPath[pi].Y, m.CustomPath[pi + 1].X, m.CustomPath[pi + 1].Y) < 0.55));
                    if (pathSt != null) { PushUndo(); pathSt.CustomPath.Clear(); }
                    else return;
                }
                // After any deletion, every selection is cleared so no reference to a removed
                // object stays selected.
                _selCol = null; _selWall = null; _selBox = null; _selBeam = null; _selManualStall = null; _selAutoStallKey = null; RebuildRightPanel(); Redraw(); return;
            }
            if (_showParking && _tool == "select")
            {
                foreach (var ent in VisualPlanAutoLayout.EffectiveEntrances(_plan))
                {
                    VisualPlanAutoLayout.GetEntranceSegment(_plan, ent, out var ea, out var eb);
                    if (VisualPlan.DistToSeg(wp.X, wp.Y, ea.X, ea.Y, eb.X, eb.Y) < 0.45)
                    {
                        PushUndo(); _dragEntrance = ent; _dragEntPtIdx = 0; _dragging = true; bool horizMove = ent.Side == "south" || ent.Side == "north";
                        _dragOffsetWorld = horizMove ? new Point(wp.X - ent.Pos, 0) : new Point(wp.Y - ent.Pos, 0);
                        _canvas.CaptureMouse(); return;
                    }
                }
            }
            // Columns, boxes and manual stalls start a drag with an offset that keeps the grabbed
            // point under the cursor. Walls, beams and automatic stalls are only selected, with no
            // undo entry.
            if (hitCol != null) { PushUndo(); _selCol = hitCol; _selBox = null; _selWall = null; _selCorner = null; _selBeam = null; _selManualStall = null; _selAutoStallKey = null; _dragging = true; _dragOffsetWorld = new Point(wp.X - hitCol.X, wp.Y - hitCol.Y); _canvas.CaptureMouse(); SwitchStepForSelection(3); Redraw(); return; }
            // Balconies and setbacks switch the side panel to step 1; other box kinds switch it to
            // step 2.
            if (box != null) { PushUndo(); _selBox = box; _selCol = null; _selWall = null; _selCorner = null; _selBeam = null; _selManualStall = null; _selAutoStallKey = null; _dragging = true; _dragOffsetWorld = new Point(wp.X - box.X, wp.Y - box.Y); _canvas.CaptureMouse(); int bTab = box.Kind == PlanBoxKind.Balcony || box.Kind == PlanBoxKind.Setback ? 1 : 2; SwitchStepForSelection(bTab); Redraw(); return; }
            if (wall != null) { _selWall = wall; _selCol = null; _selBox = null; _selCorner = null; _selBeam = null; _selManualStall = null; _selAutoStallKey = null; SwitchStepForSelection(3); Redraw(); return; }
            if (hitBeam != null) { _selBeam = hitBeam; _selCol = null; _selBox = null; _selWall = null; _selCorner = null; _selManualStall = null; _selAutoStallKey = null; SwitchStepForSelection(3); Redraw(); return; }
            if (manualStall != null) { PushUndo(); _selManualStall = manualStall; _selBox = null; _selCol = null; _selWall = null; _selCorner = null; _selAutoStallKey = null; _dragging = true; _dragOffsetWorld = new Point(wp.X - manualStall.X, wp.Y - manualStall.Y); _canvas.CaptureMouse(); SwitchStepForSelection(3); Redraw(); return; }
            // Automatic stalls are selected by key and number, not by object, because the objects
            // are rebuilt on each layout.
            if (autoStall != null) { _selAutoStallKey = autoStall.Key(); _selAutoStallNum = autoStall.Number; _selBox = null; _selCol = null; _selWall = null; _selCorner = null; _selManualStall = null; _selBeam = null; SwitchStepForSelection(3); Redraw(); return; }
            // A click on empty canvas clears all selection.
            _selBox = null; _selCol = null; _selWall = null; _selCorner = null; _selBeam = null; _selManualStall = null; _selAutoStallKey = null; RebuildRightPanel(); Redraw();
        }

        private void CanvasMove(object sender, MouseEventArgs e)
        {
            // Panning takes priority over everything else. `_panStartScreen` is reset on every
            // move so each delta is incremental, and `_panMoved` becomes true once a single move
            // exceeds 3 pixels (|dx|+|dy|).
            if (_panning)
            {
                var sp = e.GetPosition(_canvas);
                var ddx = sp.X - _panStartScreen.X; var ddy = sp.Y - _panStartScreen.Y;
                if (Math.Abs(ddx) + Math.Abs(ddy) > 3) _panMoved = true;
                _panX += ddx; _panY += ddy; _panStartScreen = sp; Redraw(); return;
            }

            var mw = S2W(e.GetPosition(_canvas));
            // With no drag active, moves only update the preview line for the current tool. It is
            // hidden when no tool has a start point.
            if (!_dragging)
            {
                if (_previewLine != null)
                {
                    if (_tool == "addBeam" && _beamStartCol != null)
                    {
                        var sa = W2S(_beamStartCol.X, _beamStartCol.Y);
                        var sb = W2S(mw.X, mw.Y);
                        _previewLine.X1 = sa.X; _previewLine.Y1 = sa.Y; _previewLine.X2 = sb.X; _previewLine.Y2 = sb.Y;
                        _previewLine.Stroke = Theme.B(Theme.Ok); _previewLine.StrokeThickness = 3.2;
                        _previewLine.Visibility = Visibility.Visible;
                    }
                    else if (_tool == "addWall" && _wallStartWorld != null)
                    {
                        var sw = _wallStartWorld.Value;
                        double mx = Snap(mw.X); double my = Snap(mw.Y);
                        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                        // Shift locks the wall to its dominant axis. For example, start (0,0) and
                        // cursor (3,1) gives (3,0).
                        if (shift) { if (Math.Abs(mx - sw.X) >= Math.Abs(my - sw.Y)) my = sw.Y; else mx = sw.X; }
                        var ssa = W2S(sw.X, sw.Y);
                        var ssb = W2S(mx, my);
                        _previewLine.X1 = ssa.X; _previewLine.Y1 = ssa.Y; _previewLine.X2 = ssb.X; _previewLine.Y2 = ssb.Y;
                        _previewLine.Stroke = new SolidColorBrush(Color.FromArgb(180, 0xC6, 0x28, 0x28));
                        _previewLine.StrokeThickness = 6;
                        _previewLine.Visibility = Visibility.Visible;
                    }
                    else if (_tool == "drawPath" && _selManualStall != null && _selManualStall.CustomPath.Count > 0)
                    {
                        var last = _selManualStall.CustomPath[_selManualStall.CustomPath.Count - 1];
                        // The path preview runs from the stall path's last point to the snapped
                        // cursor.
                        var sa = W2S(last.X, last.Y); var sb = W2S(Snap(mw.X), Snap(mw.Y));
                        _previewLine.X1 = sa.X; _previewLine.Y1 = sa.Y; _previewLine.X2 = sb.X; _previewLine.Y2 = sb.Y;
                        _previewLine.Stroke = Theme.B(Theme.Pri); _previewLine.StrokeThickness = 2.4;
                        _previewLine.Visibility = Visibility.Visible;
                    }
                    else _previewLine.Visibility = Visibility.Collapsed;
                }
                return;
            }
            // For a curved ramp the hub is `X + max(2, inner radius) + max(2.5, width)` at `Y`;
            // for a straight ramp it is the box centre. The cursor angle around the hub is rounded
            // to 5° and brought into [0,360). For example, a straight ramp with a raw angle of -92
            // gives -182, which rounds to -180 and ends at 180.
            if (_dragRampRot && _selBox != null && _selBox.Kind == PlanBoxKind.Ramp)
            {
                double hubX = _selBox.RampIsCurved ? _selBox.X + Math.Max(2.0, _selBox.RampInnerRadius) + Math.Max(2.5, _selBox.RampWidth) : _selBox.X + _selBox.W / 2.0;
                double hubY = _selBox.RampIsCurved ? _selBox.Y : _selBox.Y + _selBox.H / 2.0;
                double rotDeg = Math.Atan2(mw.Y - hubY, mw.X - hubX) * 180.0 / Math.PI;
                if (_selBox.RampIsCurved) rotDeg = rotDeg - 180.0 + _selBox.RampArcDeg; else rotDeg -= 90.0;
                rotDeg = (Math.Round(rotDeg / 5.0) * 5.0 % 360.0 + 360.0) % 360.0;
                _selBox.RotationDeg = rotDeg;
                Redraw();
                return;
            }
            // Vertex drags snap to columns, lot edges or the grid, then `SyncBoxBoundsFromPoly`
            // refits the box bounds to the polygon.
            if (_dragBalconyPt != null)
            {
                var sn = SnapToStructOrEdge(mw.X, mw.Y);
                _dragBalconyPt.X = sn.X; _dragBalconyPt.Y = sn.Y;
                SyncBoxBoundsFromPoly(_selBox);
                Redraw();
                return;
            }
            if (_dragEntrance != null)
            {
                // Dragging an endpoint recomputes `Width` as the segment length, at least 1 and
                // rounded to 2 decimals. For example, (0,0)–(3,4) gives 5.
                if (_dragEntPtIdx == 1)
                {
                    var snapPt = SnapToStructOrEdge(mw.X, mw.Y);
                    _dragEntrance.X1 = snapPt.X; _dragEntrance.Y1 = snapPt.Y;
                    _dragEntrance.Width = Math.Round(Math.Max(1.0, Math.Sqrt(Math.Pow(_dragEntrance.X2 - _dragEntrance.X1, 2) + Math.Pow(_dragEntrance.Y2 - _dragEntrance.Y1, 2))), 2);
                }
                else if (_dragEntPtIdx == 2)
                {
                    var snapPt = SnapToStructOrEdge(mw.X, mw.Y);
                    _dragEntrance.X2 = snapPt.X; _dragEntrance.Y2 = snapPt.Y;
                    _dragEntrance.Width = Math.Round(Math.Max(1.0, Math.Sqrt(Math.Pow(_dragEntrance.X2 - _dragEntrance.X1, 2) + Math.Pow(_dragEntrance.Y2 - _dragEntrance.Y1, 2))), 2);
                }
                else
                {
                    // A body drag clamps `Pos` to [0, side length − `Width`] after snapping, and
                    // clears `UseCustomPts` so the entrance returns to side-based placement. The
                    // first entrance also mirrors its `Pos` into `EntranceX`.
                    bool horiz = _dragEntrance.Side == "south" || _dragEntrance.Side == "north";
                    double axisLen = horiz ? _plan.Width : _plan.Length;
                    double cur = horiz ? mw.X - _dragOffsetWorld.X : mw.Y - _dragOffsetWorld.X;
                    _dragEntrance.Pos = Math.Max(0, Math.Min(axisLen - _dragEntrance.Width, Snap(cur)));
                    _dragEntrance.UseCustomPts = false;
                    if (_plan.Entrances.Count > 0 && ReferenceEquals(_dragEntrance, _plan.Entrances[0])) _plan.EntranceX = _dragEntrance.Pos;
                }
                Redraw(); return;
            }
            // The branches run in a fixed order: manual stall, lot corner, column, box. Each press
            // clears the other selections, so normally only one of these is set.
            if (_selManualStall != null)
            {
                _selManualStall.X = Snap(mw.X - _dragOffsetWorld.X);
                _selManualStall.Y = Snap(mw.Y - _dragOffsetWorld.Y);
                Redraw(); return;
            }
            if (_selCorner != null)
            {
                _selCorner.X = Snap(mw.X); _selCorner.Y = Snap(mw.Y);
                Redraw(); return;
            }
            // Each axis snaps to any other column within 0.3, with the last match in the list
            // winning. The matched coordinate is kept in `_alignGuideX` / `_alignGuideY` until
            // release.
            if (_selCol != null)
            {
                double cx = Snap(mw.X - _dragOffsetWorld.X);
                double cy = Snap(mw.Y - _dragOffsetWorld.Y);
                _alignGuideX = null; _alignGuideY = null;
                foreach (var oc in _plan.Columns)
                {
                    if (ReferenceEquals(oc, _selCol)) continue;
                    if (Math.Abs(oc.X - cx) <= 0.3) { cx = oc.X; _alignGuideX = oc.X; }
                    if (Math.Abs(oc.Y - cy) <= 0.3) { cy = oc.Y; _alignGuideY = oc.Y; }
                }
                _selCol.X = cx; _selCol.Y = cy;
                Redraw(); return;
            }
            // A box move translates its custom polygon by the same snapped delta, rounding each
            // point to 2 decimals.
            if (_selBox != null)
            {
                double nx = Snap(mw.X - _dragOffsetWorld.X);
                double ny = Snap(mw.Y - _dragOffsetWorld.Y);
                double delX = nx - _selBox.X;
                double delY = ny - _selBox.Y;
                _selBox.X = nx; _selBox.Y = ny;
                if (_selBox.CustomPoly != null && _selBox.CustomPoly.Count > 0)
                {
                    foreach (var pt in _selBox.CustomPoly)
                    {
                        pt.X = Math.Round(pt.X + delX, 2);
                        pt.Y = Math.Round(pt.Y + delY, 2);
                    }
                }
                Redraw();
            }
        }

        /// <summary>
        /// Snap priority: the first column within 0.4, then the first lot edge whose nearest point
        /// is within 0.35, otherwise the 0.25 grid.
        /// </summary>
        private PlanPt SnapToStructOrEdge(double wx, double wy)
        {
            foreach (var c in _plan.Columns)
            {
                double d = Math.Sqrt(Math.Pow(c.X - wx, 2) + Math.Pow(c.Y - wy, 2));
                if (d <= 0.4) return new PlanPt(c.X, c.Y);
            }
            var pts = _plan.EffectiveLotPolygon();
            for (int i = 0; i < pts.Count; i++)
            {
                var p1 = pts[i]; var p2 = pts[(i + 1) % pts.Count];
                double vX = p2.X - p1.X; double vY = p2.Y - p1.Y;
                double lenSq = vX * vX + vY * vY;
                // Zero-length edges are skipped so the projection never divides by zero.
                if (lenSq < 1e-6) continue;
                // The projection parameter is clamped to [0,1] so the nearest point stays on the
                // edge. For example, edge (0,0)–(10,0) and cursor (12,0.2) give t 1 and the point
                // (10,0), which is farther than 0.35.
                double tFac = ((wx - p1.X) * vX + (wy - p1.Y) * vY) / lenSq;
                tFac = Math.Max(0.0, Math.Min(1.0, tFac));
                double pX = p1.X + tFac * vX; double pY = p1.Y + tFac * vY;
                double d = Math.Sqrt(Math.Pow(wx - pX, 2) + Math.Pow(wy - pY, 2));
                if (d <= 0.35) return new PlanPt(Math.Round(pX, 2), Math.Round(pY, 2));
            }
            return new PlanPt(Snap(wx), Snap(wy));
        }

        /// <summary>
        /// Release only acts after a press that started a drag. It clears every drag field and
        /// releases mouse capture.
        /// </summary>
        private void CanvasUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false; _dragEntrance = null; _dragEntPtIdx = 0; _dragBalconyPt = null; _dragRampRot = false; _alignGuideX = null; _alignGuideY = null;
            _canvas.ReleaseMouseCapture();
            // After a lot corner moves, columns are refitted to the new lot outline.
            if (_selCorner != null) { VisualPlanAutoLayout.RefitColumnsToLot(_plan); Redraw(); }
            else if (_selCol != null) { Redraw(); }
            if (_selBox != null || _selManualStall != null) RebuildRightPanel();
        }

        /// <summary>
        /// Rounds to the nearest 0.25. `Math.Round` rounds midpoints to even, so 1.13 gives 1.25
        /// but 1.125 gives 1.0.
        /// </summary>
        private static double Snap(double v) { return Math.Round(v * 4) / 4.0; }

        /// <summary>
        /// With `askPath`, a save dialog picks the file, and cancelling returns without exporting.
        /// Otherwise a timestamped file is written under a fixed folder in the user's personal
        /// folder, which is created if missing. Any exception is reported in a message instead of
        /// being thrown.
        /// </summary>
        private void FinishAndExport(bool askPath)
        {
            try
            {
                string path;
                if (askPath)
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog { Title = "ذخیره نقشهٔ سازهٔ ساخته\u200Cشده (DXF)", Filter = "AutoCAD DXF (*.dxf)|*.dxf", FileName = "visual-plan-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".dxf" };
                    if (dlg.ShowDialog(this) != true) return;
                    path = dlg.FileName;
                }
                else
                {
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ETABS-Tools", "VisualPlans");
                    System.IO.Directory.CreateDirectory(dir);
                    path = System.IO.Path.Combine(dir, "plan-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".dxf");
                }
                // `ExportedDxfPath` is set only after `Export` returns without throwing.
                VisualPlanDxfExporter.Export(_plan, path);
                ExportedDxfPath = path;
                // After a dialog save the window stays open. An automatic export instead closes
                // the window with `DialogResult` true.
                if (askPath) Ui.Say(this, "فایل DXF با لایه\u200Cهای استاندارد S-* ذخیره شد:\n" + path);
                else { DialogResult = true; Close(); }
            }
            catch (Exception ex) { Ui.Say(this, "خطا در ساخت DXF:\n" + ex.Message); }
        }
    }
}

/*
 * Builds the controls for the designer's side panel and supports the canvas with coordinate
 * mapping and mode-banner text. A plan side has one of two editors. An unsplit side gets a single
 * cycling kind button. A split side gets one row per segment, each with a length box, a kind
 * button and a remove button. Every edit follows the same order: PushUndo first, then the change
 * to _plan, then RebuildRightPanel and Redraw. Because of that order, the undo snapshot holds the
 * state from before the change, and the panel is rebuilt with fresh controls and captured values.
 * NumRow and SideButton are shared form rows whose callers decide what a change does.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    public partial class VisualPlanDesignerWindow : Window
    {
        // ─── Side-editor helpers ──────────────────────────────────────────
        // A side without segments shows one kind button plus “✂ تقسیم”; a split side lists
        // each segment with a length box, a kind button and a ✕ remove button.

        private UIElement BuildSideEditor(string sideKey, string title, double totalLen)
        {
            // raw is the stored segment list and is empty for an unsplit side, while resolved is
            // what gets displayed, with a kind and length for each segment.
            var raw = _plan.RawSideSegments(sideKey);
            var resolved = _plan.GetSideSegments(sideKey);
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 5) };

            if (raw.Count == 0)
            {
                // Single-kind row + “✂ تقسیم” button to introduce segments.
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var lbl = new TextBlock { Text = title + ":", VerticalAlignment = VerticalAlignment.Center, FontSize = 12.0 };
                // When raw is empty this relies on GetSideSegments returning at least one resolved
                // segment, because index 0 is read directly.
                var cur = resolved[0].Kind;
                var btn = new Button
                {
                    Content = VisualPlan.SideTitle(cur),
                    Padding = new Thickness(8, 3, 8, 3), MinWidth = 96,
                    FontSize = 11.5,
                    Background = Theme.B(SideColor(cur)),
                    Foreground = Theme.B(Theme.Win),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 4, 0),
                };
                btn.Click += (_, __) =>
                {
                    PushUndo();
                    // cur is captured when the panel is built, so each click advances one step
                    // from the shown kind. The rebuild then creates a new button holding the new
                    // kind, which lets repeated clicks cycle through the kinds.
                    _plan.SetDefaultSideKind(sideKey, VisualPlan.NextSide(cur));
                    RebuildRightPanel(); Redraw();
                };
                var splitBtn = SmallBtn("✂ تقسیم", () =>
                {
                    PushUndo(); _plan.SplitSide(sideKey);
                    RebuildRightPanel(); Redraw();
                });
                splitBtn.ToolTip = "تقسیم این ضلع به دو بخش (مثلاً بخشی همسایه و بخشی حیاط یا خیابان)";
                splitBtn.Margin = new Thickness(0);

                Grid.SetColumn(lbl, 0); Grid.SetColumn(btn, 1); Grid.SetColumn(splitBtn, 2);
                row.Children.Add(lbl); row.Children.Add(btn); row.Children.Add(splitBtn);
                stack.Children.Add(row);
            }
            else
            {
                // Header with “+ بخش”
                var header = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
                // Adds another segment through the same SplitSide call that the unsplit editor
                // uses to introduce the first split.
                var split = SmallBtn("+ بخش", () => { PushUndo(); _plan.SplitSide(sideKey); RebuildRightPanel(); Redraw(); });
                split.Margin = new Thickness(0);
                DockPanel.SetDock(split, Dock.Right);
                header.Children.Add(split);
                header.Children.Add(new TextBlock { Text = title + " (چندبخشی):", FontWeight = FontWeights.SemiBold, FontSize = 11.8, VerticalAlignment = VerticalAlignment.Center });
                stack.Children.Add(header);

                for (int i = 0; i < raw.Count; i++)
                {
                    // idx is copied per iteration because a C# for-loop variable is shared by all
                    // iterations. Without the copy, every remove lambda would see the final value
                    // raw.Count.
                    int idx = i;
                    var sg = raw[i];
                    bool isLast = idx == raw.Count - 1;
                    // The shown length comes from the resolved list rather than from sg, so the
                    // last segment shows its computed remainder.
                    double shownLen = resolved[idx].Length;
                    var row = new Grid { Margin = new Thickness(8, 0, 0, 3) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // Length box: the last segment takes the remaining length and is read-only.
                    var lenBox = new TextBox
                    {
                        Text = shownLen.ToString("0.#", CultureInfo.InvariantCulture),
                        FlowDirection = FlowDirection.LeftToRight,
                        Padding = new Thickness(4, 1, 4, 1),
                        FontSize = 11.5,
                        IsReadOnly = isLast,
                        ToolTip = isLast ? "باقی\u200Cماندهٔ طول ضلع (خودکار)" : "طول این بخش به متر",
                        Margin = new Thickness(0, 0, 4, 0),
                    };
                    if (!isLast)
                    {
                        // lastLen starts at the shown value and is updated on each commit. An
                        // unchanged value therefore adds no undo entry, even though both LostFocus
                        // and Return can commit the same edit.
                        double lastLen = shownLen;
                        Action commitLen = () =>
                        {
                            // Commas are turned into dots before an invariant-culture parse, so
                            // "2,5" reads as 2.5. Text that does not parse is ignored without any
                            // change.
                            if (double.TryParse(lenBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                            {
                                // The length is clamped to leave at least 0.5 on each side of the
                                // cut. For example, with totalLen 12, typing 15 becomes 11.5 and
                                // typing 0.2 becomes 0.5.
                                v = Math.Max(0.5, Math.Min(totalLen - 0.5, v));
                                if (Math.Abs(v - lastLen) > 0.001)
                                {
                                    lastLen = v;
                                    PushUndo();
                                    // The stored length is rounded to two decimals, while lastLen
                                    // keeps the unrounded clamped value for the next comparison.
                                    sg.Length = Math.Round(v, 2);
                                    RebuildRightPanel(); Redraw();
                                }
                            }
                        };
                        lenBox.LostFocus += (_, __) => commitLen();
                        lenBox.KeyDown   += (s2, e2) => { if (e2.Key == Key.Return) commitLen(); };
                    }

                    // Kind button (click cycles kinds — same UX as the single-kind one)
                    var btn = new Button
                    {
                        Content = VisualPlan.SideTitle(sg.Kind),
                        Padding = new Thickness(6, 2, 6, 2),
                        FontSize = 11.2,
                        Background = Theme.B(SideColor(sg.Kind)),
                        Foreground = Theme.B(Theme.Win),
                        BorderThickness = new Thickness(0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Margin = new Thickness(0, 0, 4, 0),
                    };
                    btn.Click += (_, __) =>
                    {
                        PushUndo();
                        // This edits the segment object taken from the raw list directly, so the
                        // change goes straight into the stored segment list.
                        sg.Kind = VisualPlan.NextSide(sg.Kind);
                        RebuildRightPanel(); Redraw();
                    };

                    // Removes the segment at this row's idx through the plan, which owns the
                    // segment list.
                    var rm = SmallBtn("✕", () => { PushUndo(); _plan.RemoveSideSplit(sideKey, idx); RebuildRightPanel(); Redraw(); });
                    rm.Margin = new Thickness(0);

                    Grid.SetColumn(lenBox, 0); Grid.SetColumn(btn, 1); Grid.SetColumn(rm, 2);
                    row.Children.Add(lenBox); row.Children.Add(btn); row.Children.Add(rm);
                    stack.Children.Add(row);
                }
            }
            return stack;
        }

        /// <summary>
        /// Builds a labelled button that shows cur and reports the next kind in the cycle. The
        /// button does no undo, saving or refresh itself, so the onChange callback must do all of
        /// that.
        /// </summary>
        private UIElement SideButton(string label, SideKind cur, Action<SideKind> onChange)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lbl = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.2 };

            var btn = new Button
            {
                Content = VisualPlan.SideTitle(cur),
                Padding = new Thickness(9, 3, 9, 3),
                MinWidth = 110,
                FontSize = 11.8,
                Background = Theme.B(SideColor(cur)),
                Foreground = Theme.B(Theme.Win),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The label never updates in place, because cur is fixed when the row is built.
            btn.Click += (_, __) => { onChange(VisualPlan.NextSide(cur)); };

            Grid.SetColumn(lbl, 0); Grid.SetColumn(btn, 1);
            g.Children.Add(lbl); g.Children.Add(btn);
            return g;
        }

        // ─── small reusable form helpers ─────────────────────────────────

        private UIElement NumRow(string label, double val, double min, double max, Action<double> onChanged)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });

            var lbl = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.2,
            };

            // The box is formatted with up to two decimals in invariant culture and laid out left
            // to right, so numbers read correctly inside a right-to-left panel.
            var box = new TextBox { Text = val.ToString("0.##", CultureInfo.InvariantCulture), FlowDirection = FlowDirection.LeftToRight, Padding = new Thickness(6, 2, 6, 2), FontSize = 12.2 };
            double lastVal = val;
            void commit()
            {
                if (double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    // The value is clamped to [min, max] and written back in normalized form. For
                    // example, with max 10, typing "12,345" parses as 12.345, clamps to 10 and the
                    // box then shows "10".
                    v = Math.Max(min, Math.Min(max, v));
                    box.Text = v.ToString("0.##", CultureInfo.InvariantCulture);
                    // onChanged fires only when the value moves by more than 0.0001. This stops a
                    // LostFocus that follows an Enter from reporting the same value twice.
                    if (Math.Abs(v - lastVal) > 0.0001) { lastVal = v; onChanged(v); }
                }
            }
            box.LostFocus += (_, __) => commit();
            box.KeyDown   += (s, e) => { if (e.Key == Key.Return) commit(); };

            Grid.SetColumn(lbl, 0); Grid.SetColumn(box, 1);
            g.Children.Add(lbl); g.Children.Add(box);
            return g;
        }

        private static TextBlock SectionLabel(string t)
        {
            return new TextBlock
            {
                Text = t,
                FontWeight = FontWeights.Bold,
                FontSize = 12.2,
                Margin = new Thickness(0, 2, 0, 3),
                Foreground = Theme.B(Theme.Ink),
            };
        }

        /// <summary>
        /// Neighbor and Yard each get their own color, and every other kind shares the third. The
        /// result is used as the kind buttons' background.
        /// </summary>
        private static Color SideColor(SideKind k)
        {
            if (k == SideKind.Neighbor) return Theme.Hex("#1976D2");
            if (k == SideKind.Yard)     return Theme.Hex("#2E7D4F");
            return Theme.Hex("#607D8B");
        }

        // ─── coordinate transforms ─────────────────────────────────────────
        private System.Windows.Point W2S(double wx, double wy)
            => new System.Windows.Point(_padX + _panX + wx * _scale, _padY + _panY + (_plan.Length - wy) * _scale);
        /// <summary>
        /// S2W is the exact inverse of W2S, and together they flip the Y axis so that world Y
        /// points up while screen Y points down. For example, with _padX = _padY = 40, zero pan,
        /// _scale 20 and _plan.Length 15, world (2, 3) maps to screen (80, 280), and S2W maps (80,
        /// 280) back to (2, 3).
        /// </summary>
        private System.Windows.Point S2W(System.Windows.Point sp)
            => new System.Windows.Point((sp.X - _padX - _panX) / _scale, _plan.Length - (sp.Y - _padY - _panY) / _scale);

        // ─── mode banner (rich guidance) ──────────────────────────────────
        private void UpdateModeBanner()
        {
            // The banner may not exist yet when this runs, so a missing banner is skipped.
            if (_modeBanner == null) return;
            if (_tool == "select") { _modeBanner.Visibility = Visibility.Collapsed; return; }
            // The checks below run in order, and each one sets the text and returns. Any tool
            // value that none of them match leaves the banner visible with its previous text.
            _modeBanner.Visibility = Visibility.Visible;
            if (_tool == "drawPath") { _modeBannerText.Text = "✏\uFE0F رسم مسیر دستی خودرو — روی نقاط مسیر کلیک کنید | Backspace: حذف آخرین نقطه | راست\u200Cکلیک یا Esc: پایان"; return; }
            if (_tool == "addCol")  { _modeBannerText.Text = "+ افزودن ستون — روی محل دلخواه در پلان کلیک کنید (Esc: پایان)"; return; }
            // Beam drawing has two phases, decided by whether a start column has already been
            // picked.
            if (_tool == "addBeam") { _modeBannerText.Text = _beamStartCol == null ? "+ رسم تیر — روی ستون اول کلیک کنید" : "+ رسم تیر — حالا روی ستون مقصد کلیک کنید (Esc: لغو)"; return; }
            // Wall drawing has two phases in the same way, decided by whether a start point in
            // world coordinates has been recorded.
            if (_tool == "addWall") { _modeBannerText.Text = !_wallStartWorld.HasValue ? "+ رسم دیوار برشی — روی نقطهٔ شروع کلیک کنید" : "+ رسم دیوار برشی — روی نقطهٔ پایان کلیک کنید (Esc: لغو)"; return; }
            if (_tool == "beamType") { _modeBannerText.Text = "🎨 تغییر نوع تیر — روی هر تیر کلیک کنید تا نوعش عوض شود (داخلی / دیواردار / نما / None)"; return; }
            if (_tool == "slabType") { _modeBannerText.Text = "🧱 تغییر سقف چشمه — روی برچسب وسط هر چشمه کلیک کنید"; return; }
            if (_tool == "delete") { _modeBannerText.Text = "🗑 حالت حذف — روی هر ستون، تیر، دیوار، باکس، پارکینگ (P/M) یا مسیر دستی کلیک کنید تا حذف شود"; }
        }
    }
}

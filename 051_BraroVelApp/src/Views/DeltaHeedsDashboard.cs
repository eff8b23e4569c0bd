/*
 * Live monitor for a structural design optimisation run. It turns incoming step telemetry into a
 * list of design points, pricing each from concrete and steel quantities and judging its
 * feasibility and the running best. It shows them as five camera-synchronised 3D wireframe views,
 * a cost history chart, a parallel-coordinates chart and six ratio gauges. Reset clears the run,
 * SetBundle loads geometry, and UpdateSteps appends only new telemetry before UpdateReadouts and
 * RedrawAll refresh every PlotHost. The slider, chart clicks and the public selection methods
 * share _curIdx, _pinnedIdx and _followLatest, while a visible-only DispatcherTimer drives
 * auto-rotation and the live animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// داشبورد زندهٔ بهینه‌سازی طراحی سازه:
    ///  • نقشهٔ سه‌بعدی هم‌زمان رنگ‌شدهٔ سازه بر اساس ΔSec/PMM/Drift/SCWB/ρ
    ///  • نمودار تاریخچهٔ هزینه (Cost History) و نمودار محورهای موازی (Parallel Coordinates)
    /// </summary>
    public class DeltaHeedsDashboard : UserControl
    {
        // ── بانر مقایسه و انتخاب طراح ───────────────────────────────────────
        readonly Border _compareBar;
        /// <summary>
        /// _btnShowAll clears any pin; _btnApplyPinned raises ApplyStepRequested with the pinned
        /// point's ServerStep, so the receiver gets a server step number rather than a list index.
        /// </summary>
        readonly Button _btnShowAll, _btnApplyPinned;
        /// <summary>
        /// Gates the apply button in UpdateCompareBar: when false the button is collapsed, and when
        /// true it is enabled only for a ServerStep above zero. Set by SetCanApplyStep and set back
        /// to false by Reset.
        /// </summary>
        bool _canApplyStep = false;

        /// <summary>
        /// Last pointer position over the parallel chart, saved on every mouse move so DrawParallel
        /// can place the hover tooltip next to the cursor.
        /// </summary>
        Point _hoverParPt;

        /// <summary>
        /// Ticks every 45 ms but only while the control is visible, since it is started and stopped
        /// from IsVisibleChanged.
        /// </summary>
        readonly DispatcherTimer _timer;
        /// <summary>
        /// Null until SetBundle runs and set back to null by Reset; every 3D view draws only a
        /// waiting message while it is null or has no geometry.
        /// </summary>
        DeltaGeometry _geom;
        /// <summary>
        /// Chooses the feasibility rule in AppendMacroStep: comparison against the baseline ratios
        /// when true, zero failures when false.
        /// </summary>
        bool _isDominance;
        /// <summary>
        /// Baseline ratios and failure count, taken from the first macro step and used only by the
        /// dominance feasibility test.
        /// </summary>
        double _basePmm, _baseDrift, _baseScwb, _baseJs, _baseRho;
        int _baseFails;
        /// <summary>
        /// How many telemetry entries have already been turned into points, so UpdateSteps appends
        /// only the tail of each newer list.
        /// </summary>
        int _lastMacroCount;

        /// <summary>
        /// Geometry the cached projection was computed for; together with _projYaw and _projPitch
        /// it forms the cache key checked by Ensure3DProjection.
        /// </summary>
        DeltaGeometry _projGeom;
        /// <summary>
        /// Normalised, size-independent screen coordinates for each node; each viewport scales and
        /// offsets them to its own width and height when it draws.
        /// </summary>
        Dictionary<Pt3D, Point> _projNorm;
        /// <summary>
        /// Frames and walls ordered far-to-near by average projected depth, so later, nearer
        /// members are painted over farther ones.
        /// </summary>
        List<Frame3D> _sortedFrames;
        List<Slab3D> _sortedWalls;
        /// <summary>
        /// Drag state shared by all five viewports; while it is true the timer stops auto-rotating,
        /// so the user's drag alone sets yaw.
        /// </summary>
        bool _dragging;
        Point _dragStart;
        /// <summary>
        /// Phase that grows every tick and feeds a sine, making the changed-member callout and the
        /// live signal strokes pulse in opacity.
        /// </summary>
        double _pulse;

        /// <summary>
        /// Reset turns this on and SetLiveRunning switches it; _animTime and _gaugeTick advance
        /// only while the live showcase is active.
        /// </summary>
        bool _isLiveRunning = false;
        double _animTime = 0.0;
        int _gaugeTick = 0;

        /// <summary>
        /// The animated effects need live mode, at least one point, and the view following the
        /// latest step, so scrubbing back to an older step shows its real values.
        /// </summary>
        bool IsLiveShowcase => _isLiveRunning && _points.Count > 0 && _followLatest;

        // ── ویژوال‌های چند-نمایی هم‌زمان ───────────────────────────────────
        readonly List<PlotHost> _cv3dList = new List<PlotHost>();
        /// <summary>
        /// History and parallel surfaces; their Render delegates are assigned in the constructor
        /// after the layout is built.
        /// </summary>
        readonly PlotHost _cvHist = new PlotHost();
        readonly PlotHost _cvPar = new PlotHost();

        /// <summary>
        /// Created with six columns, but the constructor sets it to three, so the six gauges form
        /// two rows.
        /// </summary>
        readonly UniformGrid _gauges = new UniformGrid { Columns = 6 };
        readonly Border _card3d;

        // ممانعت از بازچیدمان مداوم
        bool? _isWideLayout;
        /// <summary>
        /// Carries ServerStep, not a position in the list; it is raised only from the apply button
        /// for a pinned point.
        /// </summary>
        public event Action<int> ApplyStepRequested;
        /// <summary>
        /// Shows the geometry summary after SetBundle, then the ChangedLabel of the current point
        /// once UpdateReadouts runs.
        /// </summary>
        readonly TextBlock _badge3d = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            Foreground = Theme.B(Theme.Pri)
        };
        readonly TextBlock _lblStep = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.B(Theme.Muted),
            VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// Its range is kept at 0..count-1 by UpdateSteps, and integer snapping makes each position
        /// one design point.
        /// </summary>
        readonly Slider _slider = new Slider
        {
            Minimum = 0,
            Maximum = 0,
            Value = 0,
            Width = 140,
            VerticalAlignment = VerticalAlignment.Center,
            IsSnapToTickEnabled = true,
            TickFrequency = 1
        };

        /// <summary>
        /// Legend borders and colours keyed by the kind strings "base", "ok", "err", "cur" and
        /// "best", the same keys ParKindOf returns, so HighlightParLegend can find an entry from a
        /// point's kind.
        /// </summary>
        readonly Dictionary<string, Border> _parLegend = new Dictionary<string, Border>();
        readonly Dictionary<string, Color> _parLegendColor = new Dictionary<string, Color>();
        /// <summary>
        /// Screen polylines from the last DrawParallel pass, paired with point indices, used by
        /// OnParMouseMove for hit testing; only the ordinary step lines and the baseline are
        /// recorded.
        /// </summary>
        readonly List<Tuple<int, Point[]>> _parPolys = new List<Tuple<int, Point[]>>();
        readonly TextBlock _compareInfo = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.B(Theme.Ink),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        /// <summary>
        /// -1 means no hovered or pinned line; any other value is an index into _points.
        /// </summary>
        int _hoverParIdx = -1, _pinnedIdx = -1;

        // ── مدل داده‌ها ──────────────────────────────────────────────────────
        sealed class DesignPoint
        {
            /// <summary>
            /// Id is the one-based position in _points, Macro the one-based position in the server
            /// list, and ServerStep the telemetry's own step number, falling back to Macro when
            /// that is not positive.
            /// </summary>
            public int Id, Macro, ServerStep;
            public bool IsRealStep;
            /// <summary>
            /// CostM is in millions and already includes FndCostM, so ToCompared takes the
            /// superstructure share as their difference.
            /// </summary>
            public double CostM, FndCostM, Steel, Conc;
            public double Pmm, Drift, Scwb, Js, Rho, Aj;
            public int Fails;
            public bool Feasible;
            /// <summary>
            /// Running best up to and including this point; readers treat the last point's
            /// BestIdxSoFar as the overall best design.
            /// </summary>
            public double BestCostSoFar;
            public int BestIdxSoFar;
            public string ChangedLabel;
            public Dictionary<string, double> Dcr;
            /// <summary>
            /// Frame names parsed from the telemetry's change lines, compared without regard to
            /// case against Frame3D names in the 3D views.
            /// </summary>
            public HashSet<string> ChangedFrames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        readonly List<DesignPoint> _points = new List<DesignPoint>();
        /// <summary>
        /// Defaults per cubic metre and per kilogram, also used by Reset whenever a given price is
        /// zero or negative.
        /// </summary>
        double _concPriceM3 = 5000000, _steelPriceKg = 105000;
        /// <summary>
        /// -1 means nothing selected; the drawing code then falls back to the last point.
        /// </summary>
        int _curIdx = -1;
        /// <summary>
        /// While true, UpdateSteps moves the selection to each newly appended point; moving the
        /// slider away from the end turns it off.
        /// </summary>
        bool _followLatest = true;

        // ── وضعیت دوربین سه‌بعدی ───────────────────────────────────────────
        double _projYaw = double.NaN, _projPitch = double.NaN;
        /// <summary>
        /// Shared camera for all five viewports; dragging keeps pitch within 0.08..1.2 radians and
        /// the wheel keeps zoom within 0.55..2.2.
        /// </summary>
        double _yaw = 0.68, _pitch = 0.36, _zoom = 1.0;

        // ===================================================================
        //  چیدمان
        // ===================================================================
        readonly Grid _bodyGrid = new Grid();
        readonly StackPanel _chartsCol = new StackPanel();

        public DeltaHeedsDashboard()
        {
            // Right-to-left flow makes grid column 0 sit on the right; PlotHost and the gauge fill
            // grids switch back to left-to-right so their drawing is not mirrored.
            FlowDirection = FlowDirection.RightToLeft;
            Margin = new Thickness(0, 12, 0, 4);
            var root = new StackPanel();

            var playerBar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var leftBox = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(leftBox, Dock.Left);
            // Rounds and clamps the slider value to a valid index. It also re-derives following:
            // it stays on only when the last point is selected, which stops live animation when
            // the user scrubs back.
            _slider.ValueChanged += (s, e) =>
            {
                if (_points.Count == 0) return;
                int i = (int)Math.Round(_slider.Value);
                if (i < 0) i = 0;
                if (i >= _points.Count) i = _points.Count - 1;
                _curIdx = i;
                _followLatest = (i == _points.Count - 1);
                UpdateReadouts();
                RedrawAll();
            };
            leftBox.Children.Add(_lblStep);
            leftBox.Children.Add(new Border { Width = 8 });
            leftBox.Children.Add(_slider);
            playerBar.Children.Add(leftBox);

            var titleStack = new StackPanel();
            titleStack.Children.Add(new TextBlock
            {
                Text = "مانیتور زندهٔ بهینه‌سازی سازه (HEEDS View)",
                FontSize = 13.5, FontWeight = FontWeights.Bold,
                Foreground = Theme.B(Theme.Ink)
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "نمای سه‌بعدی واقعی مدل، تاریخچهٔ تابع هدف و نمودار محورهای موازیِ مبلغ، تناژ و کنترل‌ها",
                FontSize = 11, Foreground = Theme.B(Theme.Muted)
            });
            playerBar.Children.Add(titleStack);
            root.Children.Add(playerBar);

            // ---------- کارت نمای سه‌بعدی همگام (۵ نما) ----------
            _card3d = MakeCard();
            _card3d.Margin = new Thickness(0, 0, 0, 10);
            _card3d.VerticalAlignment = VerticalAlignment.Top; // جلوگیری از کشیده شدن کارت در ارتفاع
            var card3dBox = new StackPanel();

            var badgeBar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            _badge3d.FlowDirection = FlowDirection.LeftToRight;
            DockPanel.SetDock(_badge3d, Dock.Left);
            badgeBar.Children.Add(_badge3d);
            badgeBar.Children.Add(new TextBlock
            {
                Text = "۱. پایش سه‌بعدی هم‌زمان سازه (چرخش و زوم همگام روی هر ۵ نما با موس)",
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = Theme.B(Theme.Ink)
            });
            card3dBox.Children.Add(badgeBar);

            // نمای اصلی بزرگ دلتا
            var vpDelta = Make3DViewport("delta", "تغییر مقطع (ΔSec)", 260, true);
            vpDelta.Margin = new Thickness(0, 0, 0, 8);
            card3dBox.Children.Add(vpDelta);

            // چهار نمای کوچک پایین با ابعاد یکسان
            var small5 = new Grid();
            // Three-by-three grid whose second column and second row are 8-pixel gutters, so the
            // four small viewports sit at the corners of equal star columns.
            small5.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            small5.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            small5.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            small5.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            small5.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            small5.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Each call adds its PlotHost to _cv3dList, so all five views redraw together; the
            // mode string picks the colouring and colour-bar reading in Draw3D.
            var vpPMM = Make3DViewport("pmm", "نسبت ظرفیت ستون و تیر (PMM)", 220, false);
            var vpDrift = Make3DViewport("drift", "دریفت طبقات (۲۸۰۰)", 220, false);
            var vpSCWB = Make3DViewport("scwb", "ستون قوی / برش چشمه (SCWB)", 220, false);
            var vpRho = Make3DViewport("rho", "نسبت آرماتور تیر (ρ)", 220, false);

            Grid.SetRow(vpPMM, 0); Grid.SetColumn(vpPMM, 0);
            Grid.SetRow(vpDrift, 0); Grid.SetColumn(vpDrift, 2);
            Grid.SetRow(vpSCWB, 2); Grid.SetColumn(vpSCWB, 0);
            Grid.SetRow(vpRho, 2); Grid.SetColumn(vpRho, 2);
            small5.Children.Add(vpPMM); small5.Children.Add(vpDrift); small5.Children.Add(vpSCWB); small5.Children.Add(vpRho);

            card3dBox.Children.Add(small5);
            _card3d.Child = card3dBox;

            // ---------- کارت نمودارها: تاریخچه و محورهای موازی ----------
            var chartsCard = MakeCard();
            chartsCard.Margin = new Thickness(0, 0, 0, 10);
            var chartsBox = new StackPanel();

            chartsBox.Children.Add(new TextBlock
            {
                Text = "۲. تاریخچهٔ تابع هدف (Objective History)",
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = Theme.B(Theme.Ink)
            });
            var histLegend = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
            AddLegendItem(histLegend, Color.FromRgb(16, 185, 129), "طرح مجاز / تأییدشده", true);
            AddLegendItem(histLegend, Color.FromRgb(244, 63, 94), "طرح ردشده (نامجاز)", true);
            AddLegendItem(histLegend, Color.FromRgb(245, 158, 11), "بهترین طرح تا هر گام", false);
            AddLegendItem(histLegend, Color.FromRgb(6, 182, 212), "طرح انتخابی فعلی", true);
            chartsBox.Children.Add(histLegend);
            _cvHist.Height = 250;
            chartsBox.Children.Add(_cvHist);

            // _lblGaugesHdr is declared further down as a field, but field initialisers run before
            // the constructor body, so it already exists here.
            chartsBox.Children.Add(_lblGaugesHdr);
            // Overrides the field's six columns, giving two rows of three gauges.
            _gauges.Columns = 3;
            chartsBox.Children.Add(_gauges);
            chartsCard.Child = chartsBox;
            _chartsCol.Children.Add(chartsCard);

            var parCard = MakeCard();
            var parBox = new StackPanel();
            parBox.Children.Add(new TextBlock
            {
                Text = "۳. نمودار محورهای موازیِ یکپارچه (HEEDS Parallel Coordinates — داده‌های واقعی هر گام)",
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = Theme.B(Theme.Ink)
            });
            parBox.Children.Add(new TextBlock
            {
                Text = "برای مقایسهٔ دقیق هر طرح با فایل اولیه و بهترین طرح، روی خط آن کلیک کنید (و برای بازگشت «نمایش همه خطوط» را بزنید).",
                FontSize = 10.5,
                Foreground = Theme.B(Theme.Muted),
                Margin = new Thickness(0, 2, 0, 2)
            });
            var parLegend = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
            AddParLegendItem(parLegend, "base", Color.FromRgb(100, 116, 139), "فایل اولیه (Baseline)");
            AddParLegendItem(parLegend, "ok", Color.FromRgb(14, 165, 233), "گام‌های مجاز");
            AddParLegendItem(parLegend, "err", Color.FromRgb(244, 63, 94), "گام‌های ردشده");
            AddParLegendItem(parLegend, "cur", Color.FromRgb(6, 182, 212), "گام انتخابی / فعلی");
            AddParLegendItem(parLegend, "best", Color.FromRgb(245, 158, 11), "بهترین طرح (طلایی)");
            parBox.Children.Add(parLegend);
            _cvPar.Height = 275;
            _cvPar.Cursor = Cursors.Hand;

            _cvPar.MouseMove += OnParMouseMove;
            _cvPar.MouseLeave += (s, e) =>
            {
                _hoverParIdx = -1;
                // When the pointer leaves, the legend goes back to showing the pinned line's kind,
                // or nothing if no line is pinned.
                HighlightParLegend(_pinnedIdx >= 0 ? ParKindOf(_pinnedIdx) : null);
                _cvPar.Redraw();
            };
            _cvPar.MouseLeftButtonDown += (s, e) =>
            {
                // A click on a hovered line pins it; a click on empty chart space clears an
                // existing pin; a click with nothing hovered or pinned does nothing.
                if (_hoverParIdx >= 0 && _hoverParIdx < _points.Count)
                {
                    PinDesign(_hoverParIdx);
                }
                else if (_pinnedIdx >= 0)
                {
                    PinDesign(-1);
                }
            };
            parBox.Children.Add(_cvPar);

            _btnShowAll = Ui.Outline("نمایش همه خطوط", () => PinDesign(-1));
            _btnShowAll.Padding = new Thickness(10, 4, 10, 4);
            _btnShowAll.FontSize = 11.5;
            _btnApplyPinned = Ui.Primary("اعمال این طرح در ETABS به‌جای طرح طلایی", () =>
            {
                if (_pinnedIdx >= 0 && _pinnedIdx < _points.Count)
                {
                    // The handler is copied to a local before the null test, so it is not read
                    // twice.
                    var cb = ApplyStepRequested;
                    if (cb != null) cb(_points[_pinnedIdx].ServerStep);
                }
            });
            _btnApplyPinned.Padding = new Thickness(12, 4, 12, 4);
            _btnApplyPinned.FontSize = 11.5;

            var compareRow = new DockPanel();
            var toolBox = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            toolBox.Children.Add(_btnApplyPinned);
            toolBox.Children.Add(new Border { Width = 8 });
            toolBox.Children.Add(_btnShowAll);
            DockPanel.SetDock(toolBox, Dock.Left);
            compareRow.Children.Add(toolBox);
            compareRow.Children.Add(_compareInfo);

            // Stays collapsed until UpdateCompareBar finds a valid pinned index.
            _compareBar = new Border
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(8),
                Background = Theme.B(Theme.PriSoft),
                BorderBrush = Theme.B(Theme.Pri),
                BorderThickness = new Thickness(1),
                Child = compareRow
            };
            parBox.Children.Add(_compareBar);
            parCard.Child = parBox;
            _chartsCol.Children.Add(parCard);

            // ---------- چیدمان پاسخگو (پایش ۳بعدی و نمودارها بر اساس اندازه) ----------
            _bodyGrid.Children.Add(_card3d);
            _bodyGrid.Children.Add(_chartsCol);
            root.Children.Add(_bodyGrid);

            // Responds to every size change, but ApplyResponsiveLayout rebuilds the grid only when
            // the width crosses the 1100 threshold.
            SizeChanged += (s, e) => ApplyResponsiveLayout(ActualWidth);
            // Seeds the wide layout before the first real measurement, since ActualWidth is still
            // zero at this point.
            ApplyResponsiveLayout(1200); // مقداردهی اولیه چیدمان

            Content = root;

            _cvHist.Render = DrawHistory;
            _cvPar.Render = DrawParallel;

            // 45 ms is about 22 ticks per second; yaw changes on every tick, so each tick also
            // forces a fresh projection in Ensure3DProjection.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
            _timer.Tick += (s, e) =>
            {
                if (!IsVisible) return;
                bool live = IsLiveShowcase;
                // در حالت پخش زنده، پالس و چرخش خودکار سریع‌تر می‌شوند
                _pulse += live ? 0.33 : 0.18;
                if (live)
                {
                    _animTime += 0.21;
                }
                if (!_dragging)
                {
                    _yaw += (live ? 0.012 : 0.0055);
                }

                Redraw3DAll();
                
                // به‌روزرسانی میلی‌گیج‌های شاخص در حالت پخش زنده (هر دو تیک یک‌بار)
                if (live)
                {
                    // Gauges are re-animated on even ticks only, about every 90 ms, which is
                    // slower than the 3D redraw.
                    _gaugeTick++;
                    if ((_gaugeTick % 2) == 0)
                    {
                        UpdateLiveShowcaseGauges();
                    }
                }
            };
            IsVisibleChanged += (s, e) =>
            {
                // The timer is not started in the constructor; it runs only between becoming
                // visible and becoming hidden.
                if (IsVisible) _timer.Start(); else _timer.Stop();
            };
        }

        // تنظیم چیدمان دو‌ستونه در صفحات بزرگ یا تک‌ستونه (عمودی) در صفحات کوچک
        void ApplyResponsiveLayout(double width)
        {
            // A zero width arrives before the first layout pass and would otherwise select the
            // narrow layout.
            if (width <= 0) return;
            bool wide = width >= 1100;
            // Return early unless the layout mode changes, so resizing within one mode does not
            // rebuild the grid definitions and trigger another layout pass.
            if (_isWideLayout.HasValue && _isWideLayout.Value == wide) return;
            _isWideLayout = wide;

            _bodyGrid.ColumnDefinitions.Clear();
            _bodyGrid.RowDefinitions.Clear();

            if (wide)
            {
                // Wide mode uses two star columns in a 1.06:0.94 ratio with a 12-pixel gap; the 3D
                // card takes column 0, which the right-to-left flow places on the right.
                _bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.06, GridUnitType.Star) });
                _bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                _bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.94, GridUnitType.Star) });
                _bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(_card3d, 0);
                Grid.SetColumn(_card3d, 0);
                Grid.SetRow(_chartsCol, 0);
                Grid.SetColumn(_chartsCol, 2);

                _card3d.Margin = new Thickness(0);
            }
            else
            {
                // Narrow mode stacks the 3D card above the charts in one column and restores the
                // card's bottom margin to separate them.
                _bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                _bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(_card3d, 0);
                Grid.SetColumn(_card3d, 0);
                Grid.SetRow(_chartsCol, 1);
                Grid.SetColumn(_chartsCol, 0);

                _card3d.Margin = new Thickness(0, 0, 0, 10);
            }
        }

        /// <summary>
        /// Registers the border and colour under the key for HighlightParLegend; calling it again
        /// with the same key replaces the earlier entry in both dictionaries.
        /// </summary>
        void AddParLegendItem(Panel host, string key, Color color, string text)
        {
            var box = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            box.Children.Add(new Border
            {
                Background = new SolidColorBrush(color),
                Width = 16, Height = 3.5, CornerRadius = new CornerRadius(1.5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            });
            box.Children.Add(new TextBlock
            {
                Text = text, FontSize = 11, Foreground = Theme.B(Theme.Ink), VerticalAlignment = VerticalAlignment.Center
            });
            var b = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 8, 2),
                BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent, Background = Brushes.Transparent, Child = box
            };
            _parLegend[key] = b;
            _parLegendColor[key] = color;
            host.Children.Add(b);
        }

        /// <summary>
        /// Passing null clears every item. The matching key gets a border in its colour, a faint
        /// fill of the same colour (alpha 36) and a bold label. The label is found as the second
        /// child of the StackPanel that AddParLegendItem builds.
        /// </summary>
        void HighlightParLegend(string activeKey)
        {
            foreach (var kv in _parLegend)
            {
                bool on = activeKey != null && kv.Key == activeKey;
                var col = _parLegendColor[kv.Key];
                kv.Value.BorderBrush = on ? new SolidColorBrush(col) : Brushes.Transparent;
                kv.Value.Background = on ? new SolidColorBrush(Color.FromArgb(36, col.R, col.G, col.B)) : Brushes.Transparent;
                var sp = kv.Value.Child as StackPanel;
                if (sp != null && sp.Children.Count > 1)
                {
                    var tb = sp.Children[1] as TextBlock;
                    if (tb != null) tb.FontWeight = on ? FontWeights.Bold : FontWeights.Normal;
                }
            }
        }

        /// <summary>
        /// The checks run in priority order: the overall best wins over current, current over
        /// baseline, and baseline over feasibility. Because current needs an index above 0, the
        /// baseline is never reported as current. With best at 3 and the current index also 3, the
        /// result is "best".
        /// </summary>
        string ParKindOf(int idx)
        {
            if (_points.Count == 0 || idx < 0 || idx >= _points.Count) return null;
            var last = _points.Count - 1;
            var cur = _curIdx >= 0 ? _curIdx : last;
            var bestIdx = _points[last].BestIdxSoFar;
            if (idx == bestIdx) return "best";
            if (idx == cur && cur > 0) return "cur";
            if (idx == 0) return "base";
            if (!_points[idx].Feasible) return "err";
            return "ok";
        }

        /// <summary>
        /// Finds the recorded polyline nearest the pointer within 11 pixels, using the shortest
        /// distance to any of its segments. The best line gets 2.5 pixels subtracted and the
        /// current line and baseline get 1.5, so they win near-ties. With the baseline at 6 px and
        /// an ordinary line at 5 px, the baseline scores 4.5 and is chosen.
        /// </summary>
        void OnParMouseMove(object sender, MouseEventArgs e)
        {
            if (_parPolys.Count == 0) return;
            var pt = e.GetPosition(_cvPar);
            _hoverParPt = pt;
            var lastIdx = _points.Count - 1;
            var curIdx = _curIdx >= 0 ? _curIdx : lastIdx;
            var bestIdx = _points.Count > 0 ? _points[lastIdx].BestIdxSoFar : -1;

            int bestHit = -1;
            double bestD = 11.0;
            foreach (var poly in _parPolys)
            {
                var pts = poly.Item2;
                double d = double.MaxValue;
                for (int k = 0; k < pts.Length - 1; k++)
                {
                    var d2 = DistToSegment(pt, pts[k], pts[k + 1]);
                    if (d2 < d) d = d2;
                }
                double bias = poly.Item1 == bestIdx ? -2.5 : (poly.Item1 == curIdx || poly.Item1 == 0 ? -1.5 : 0);
                if (d < 11.0 && d + bias < bestD) { bestD = d + bias; bestHit = poly.Item1; }
            }
            // Redraws when the hit changes, and on every move while something is hit so the
            // tooltip follows the cursor; moving over empty space with nothing hovered causes no
            // redraw.
            if (bestHit != _hoverParIdx || bestHit >= 0)
            {
                _hoverParIdx = bestHit;
                HighlightParLegend(bestHit >= 0 ? ParKindOf(bestHit) : null);
                _cvPar.Redraw();
            }
        }

        /// <summary>
        /// Projects p onto segment ab, clamps the projection parameter to 0..1 and measures to that
        /// point. For a=(0,0), b=(10,0): p=(5,3) gives t=0.5 and distance 3, and p=(15,4) clamps t
        /// from 1.5 to 1, giving distance √41≈6.40. A near-zero-length segment falls back to plain
        /// point distance.
        /// </summary>
        static double DistToSegment(Point p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-6) return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            double projX = a.X + t * dx, projY = a.Y + t * dy;
            return Math.Sqrt((p.X - projX) * (p.X - projX) + (p.Y - projY) * (p.Y - projY));
        }

        /// <summary>
        /// A dot gives a 9×9 circle swatch; otherwise it is a 16×3.5 line swatch, which the history
        /// legend uses for the best-so-far step line.
        /// </summary>
        static void AddLegendItem(Panel host, Color color, string text, bool dot)
        {
            var box = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 14, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            var sw = new Border
            {
                Background = new SolidColorBrush(color),
                Width = dot ? 9 : 16, Height = dot ? 9 : 3.5,
                CornerRadius = new CornerRadius(dot ? 4.5 : 1.5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            box.Children.Add(sw);
            box.Children.Add(new TextBlock
            {
                Text = text, FontSize = 11, Foreground = Theme.B(Theme.Ink),
                VerticalAlignment = VerticalAlignment.Center
            });
            host.Children.Add(box);
        }

        static Border MakeCard()
        {
            return new Border
            {
                Background = Theme.B(Theme.Win),
                BorderBrush = Theme.B(Theme.Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10)
            };
        }

        /// <summary>
        /// The Render closure captures mode, title and showCallout, so one Draw3D serves all five
        /// views. The drag and wheel handlers write the shared camera fields and redraw every view,
        /// which keeps them synchronised.
        /// </summary>
        Border Make3DViewport(string mode, string title, double height, bool showCallout)
        {
            var ch = new PlotHost();
            ch.Render = (dc, w, h) => Draw3D(dc, w, h, mode, title, showCallout);
            _cv3dList.Add(ch);

            var box = new Border
            {
                Height = height,
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                BorderBrush = Theme.B(Theme.Line),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb(11, 17, 32)),
                Cursor = Cursors.Hand,
                Child = ch
            };
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving while the pointer
            // is outside this box, so a drag ends cleanly.
            box.MouseLeftButtonDown += (s, e) => { _dragging = true; _dragStart = e.GetPosition(box); box.CaptureMouse(); };
            box.MouseLeftButtonUp += (s, e) => { _dragging = false; box.ReleaseMouseCapture(); };
            box.MouseMove += (s, e) =>
            {
                if (!_dragging) return;
                var p = e.GetPosition(box);
                // Each move adds 0.011 radians of yaw per horizontal pixel and 0.009 of pitch per
                // vertical pixel. _dragStart is then moved to the current point so later deltas
                // stay incremental.
                _yaw += (p.X - _dragStart.X) * 0.011;
                _pitch = Math.Max(0.08, Math.Min(1.2, _pitch + (p.Y - _dragStart.Y) * 0.009));
                _dragStart = p;
                Redraw3DAll();
            };
            box.MouseWheel += (s, e) =>
            {
                // Each wheel notch steps zoom by 0.1 within 0.55..2.2; marking the event handled
                // keeps ancestors such as a scroll viewer from also acting on it.
                _zoom = Math.Max(0.55, Math.Min(2.2, _zoom + (e.Delta > 0 ? 0.1 : -0.1)));
                e.Handled = true;
                Redraw3DAll();
            };
            return box;
        }

        void Redraw3DAll()
        {
            for (int i = 0; i < _cv3dList.Count; i++)
            {
                _cv3dList[i].Redraw();
            }
        }

        // ===================================================================
        //  API عمومی
        // ===================================================================
        public void SetCanApplyStep(bool canApply)
        {
            // Re-evaluates the compare bar at once, so the apply button's visibility follows the
            // new permission for the pin already shown.
            _canApplyStep = canApply;
            UpdateCompareBar();
        }

        // ثبت مبالغ دقیق و نهایی طلایی (ساختمانی و فونداسیونی جدا)
        public void LockFinalGold(double finalConc, double finalSteel, double finalFndCostM = 0)
        {
            // Replaces the last point's concrete and steel only with positive values, while the
            // foundation cost is always replaced, with non-positive input becoming 0. CostM is
            // then recomputed from the current prices.
            if (_points.Count == 0) return;
            int lastIdx = _points.Count - 1;
            var dp = _points[lastIdx];

            if (finalConc > 1e-6) dp.Conc = finalConc;
            if (finalSteel > 1e-6) dp.Steel = finalSteel;
            dp.FndCostM = finalFndCostM > 0 ? finalFndCostM : 0;

            // محاسبه کل هزینه: هزینه ساختمانی (فولاد + بتن) + هزینه فونداسیونی
            dp.CostM = CostMillion(dp.Conc, dp.Steel) + dp.FndCostM;

            double goldCost = dp.CostM;
            // Intermediate points (not the baseline, not the last) that are more than 0.05 million
            // cheaper than the final design are marked infeasible. With a final cost of 1200, a
            // step at 1150 is marked and one at 1199.97 is left alone.
            for (int i = 1; i < lastIdx; i++)
            {
                if (_points[i].CostM < goldCost - 0.05)
                {
                    _points[i].Feasible = false;
                }
            }

            // Only the last index is changed: it becomes its own best at the final cost, so the
            // history chart, parallel chart, ParKindOf and GetGoldDesign all treat it as the best
            // design. Earlier points keep their running-best values.
            for (int i = 0; i <= lastIdx; i++)
            {
                if (i == lastIdx)
                {
                    _points[i].BestIdxSoFar = lastIdx;
                    _points[i].BestCostSoFar = goldCost;
                }
            }

            _curIdx = lastIdx;
            // Setting the slider can run its ValueChanged handler, which then turns following on
            // because the last index is selected.
            _slider.Value = lastIdx;
            UpdateReadouts();
            RedrawAll();
        }

        /// <summary>
        /// فعال‌سازی حالت زنده در حال حل معادله/آنالیز (بدون نیاز به پایان بهینه‌سازی کامل)
        /// با نمایش میلی‌گیج‌های متحرک تا زمانی که نتایج واقعی و بهینه دریافت شوند
        /// </summary>
        public void SetLiveRunning(bool running)
        {
            // Repeated calls with the same value do nothing. Switching off swaps the gauge header,
            // restores the real gauge values from UpdateReadouts, and redraws the views without
            // animated colours.
            if (_isLiveRunning == running) return;
            _isLiveRunning = running;
            _lblGaugesHdr.Text = running
                ? "شاخص لحظه‌ای کنترل‌های آیین‌نامه‌ای (پایش زندهٔ تحلیل و جستجو…)"
                : "شاخص لحظه‌ای کنترل‌های آیین‌نامه‌ای (مقادیر واقعی گام انتخابی)";
            if (!running)
            {
                UpdateReadouts();
                Redraw3DAll();
            }
        }
        /// <summary>
        /// An index of -1 or one out of range clears the pin. Pinning also makes the design
        /// current, and following stays on only when the pinned step is the last one.
        /// </summary>
        void PinDesign(int idx)
        {
            _pinnedIdx = (idx >= 0 && idx < _points.Count) ? idx : -1;
            if (_pinnedIdx >= 0)
            {
                _followLatest = (_pinnedIdx == _points.Count - 1);
                _curIdx = _pinnedIdx;
                // Assigning the slider can run its handler, which computes the same index and the
                // same following flag, so the state stays consistent.
                _slider.Value = _curIdx;
            }
            HighlightParLegend(_pinnedIdx >= 0 ? ParKindOf(_pinnedIdx) : null);
            UpdateCompareBar();
            UpdateReadouts();
            RedrawAll();
        }

        void UpdateCompareBar()
        {
            // A cleared or out-of-range pin hides the bar; otherwise it shows the pinned point's
            // step, feasibility, cost rounded to millions with thousands separators, steel to one
            // decimal and concrete rounded.
            if (_pinnedIdx < 0 || _pinnedIdx >= _points.Count)
            {
                _compareBar.Visibility = Visibility.Collapsed;
                return;
            }
            var d = _points[_pinnedIdx];
            string status = d.Feasible ? "مجاز ✅" : "ردشده ⚠";
            _compareInfo.Text = "مقایسهٔ گام " + d.ServerStep + " (" + status + ") با فایل اولیه و بهترین طرح  —  " +
                                "مبلغ: " + Math.Round(d.CostM).ToString("#,0", CultureInfo.InvariantCulture) + " م.ت | " +
                                "فولاد: " + d.Steel.ToString("0.0", CultureInfo.InvariantCulture) + "t | " +
                                "بتن: " + Math.Round(d.Conc).ToString("0", CultureInfo.InvariantCulture) + "m³";
            // The button is shown only when applying is allowed, and even then stays disabled for
            // a ServerStep of 0 or less.
            _btnApplyPinned.IsEnabled = _canApplyStep && d.ServerStep > 0;
            _btnApplyPinned.Visibility = _canApplyStep ? Visibility.Visible : Visibility.Collapsed;
            _compareBar.Visibility = Visibility.Visible;
        }

        public void Reset(double concretePriceM3, double steelPriceKg, bool isDominance = false)
        {
            // Zero or negative prices fall back to the defaults, so CostMillion always works with
            // positive prices.
            _concPriceM3 = concretePriceM3 > 0 ? concretePriceM3 : 5000000;
            _steelPriceKg = steelPriceKg > 0 ? steelPriceKg : 105000;
            _isDominance = isDominance;
            // _baseFails is not cleared here; AppendMacroStep overwrites it, like the other
            // baseline values, from the first step of the new run.
            _basePmm = _baseDrift = _baseScwb = _baseJs = _baseRho = 0;
            _geom = null;
            _points.Clear();
            // A zero count makes the next UpdateSteps treat the whole server list as new.
            _lastMacroCount = 0;
            _curIdx = -1;
            _pinnedIdx = -1;
            _hoverParIdx = -1;
            _canApplyStep = false;
            _compareBar.Visibility = Visibility.Collapsed;
            _followLatest = true;

            // A new run starts in live mode, so the views and gauges animate until
            // SetLiveRunning(false) is called.
            _isLiveRunning = true;
            _animTime = 0.0;
            _gaugeTick = 0;
            _lblGaugesHdr.Text = "شاخص لحظه‌ای کنترل‌های آیین‌نامه‌ای (پایش زندهٔ تحلیل و جستجو…)";

            _slider.Maximum = 0;
            _slider.Value = 0;
            _badge3d.Text = "در انتظار مدل…";
            _lblStep.Text = "آماده‌سازی…";
            // Emptying the slot list makes the next RenderGauges rebuild all six gauges.
            _gauges.Children.Clear();
            _gaugeSlots.Clear();
            RedrawAll();
        }

        public void SetBundle(string bundleDir)
        {
            // _projGeom is cleared so the next draw reprojects the new geometry even if the camera
            // has not moved.
            _geom = DeltaGeometry.LoadFromBundle(bundleDir);
            _badge3d.Text = _geom.HasGeometry ? (_geom.Frames.Count + " عضو · " + _geom.StoryCount + " طبقه")
                                              : "مدل سه‌بعدی در دسترس نیست";
            _projGeom = null;
            Redraw3DAll();
        }

        public void UpdateSteps(List<DeltaStepTelemetry> serverSteps)
        {
            // An empty list, or one no longer than what was already consumed, changes nothing, so
            // a shorter list never removes points.
            if (serverSteps == null || serverSteps.Count == 0) return;
            if (serverSteps.Count <= _lastMacroCount) return;

            // Only the new tail is appended, with one-based macro numbers: if 3 entries were
            // consumed and 5 arrive, entries 3 and 4 become macros 4 and 5.
            for (int i = _lastMacroCount; i < serverSteps.Count; i++)
            {
                AppendMacroStep(i + 1, serverSteps[i]);
            }
            _lastMacroCount = serverSteps.Count;
            _slider.Maximum = Math.Max(0, _points.Count - 1);
            
            // While following, the selection jumps to the newest point; after the user scrubs
            // back, new steps arrive without moving the view.
            if (_followLatest)
            {
                _curIdx = _points.Count - 1;
                _slider.Value = _curIdx;
            }
            UpdateReadouts();
            RedrawAll();
        }

        /// <summary>
        /// Concrete volume times price per cubic metre, plus tonnes × 1000 × price per kilogram, in
        /// millions. For 100 m³ at 5,000,000 and 2 t at 105,000: 500,000,000 + 210,000,000 gives
        /// 710.
        /// </summary>
        double CostMillion(double concM3, double steelTon)
        {
            return (concM3 * _concPriceM3 + steelTon * 1000 * _steelPriceKg) / 1000000.0;
        }

        void AppendMacroStep(int macroIdx, DeltaStepTelemetry st)
        {
            double fnd = st.FndCostM > 0 ? st.FndCostM : 0;
            double cost = CostMillion(st.Conc, st.Steel) + fnd;

            // The first macro step defines the baseline ratios and failure count that the
            // dominance rule compares against.
            if (macroIdx == 1)
            {
                _basePmm = st.Pmm; _baseDrift = st.Drift; _baseScwb = st.Scwb;
                _baseJs = st.Js; _baseRho = st.Rho; _baseFails = st.Fails;
            }

            bool feasible;
            if (_isDominance)
            {
                // A step counts as a dominance step when it has no more failures than the baseline
                // and every ratio stays within max(1, baseline)+0.025. A baseline Pmm of 1.3
                // allows up to 1.325; a baseline of 0.8 still allows 1.025.
                feasible = st.Fails <= _baseFails
                           && st.Pmm <= Math.Max(1.0, _basePmm) + 0.025
                           && st.Drift <= Math.Max(1.0, _baseDrift) + 0.025
                           && st.Scwb <= Math.Max(1.0, _baseScwb) + 0.025
                           && st.Js <= Math.Max(1.0, _baseJs) + 0.025
                           && st.Rho <= Math.Max(1.0, _baseRho) + 0.025;
            }
            else
            {
                feasible = st.Fails == 0;
            }

            // The running best is inherited from the previous point. The first point becomes best
            // whether or not it is feasible. A later feasible point takes over when the inherited
            // best is infeasible or when it is strictly cheaper. Example: infeasible baseline at
            // 1000, feasible 1100 takes over, feasible 1050 takes over, infeasible 900 does not.
            double prevBest = _points.Count > 0 ? _points[_points.Count - 1].BestCostSoFar : cost;
            int prevBestIdx = _points.Count > 0 ? _points[_points.Count - 1].BestIdxSoFar : 0;
            int curIdx = _points.Count;

            bool prevBestIsFeasible = _points.Count > 0 && prevBestIdx >= 0 && prevBestIdx < _points.Count && _points[prevBestIdx].Feasible;
            double bestCost = prevBest;
            int bestIdx = prevBestIdx;
            if (curIdx == 0 || (feasible && (!prevBestIsFeasible || cost < bestCost)))
            {
                bestCost = cost;
                bestIdx = curIdx;
            }

            var dp = new DesignPoint
            {
                Id = curIdx + 1, Macro = macroIdx, ServerStep = (st.Step > 0 ? st.Step : macroIdx), IsRealStep = true,
                CostM = cost, FndCostM = (st.FndCostM > 0 ? st.FndCostM : 0),
                Steel = st.Steel, Conc = st.Conc,
                Pmm = st.Pmm, Drift = st.Drift, Scwb = st.Scwb, Js = st.Js,
                Rho = st.Rho, Aj = (st.Tir > 0 ? st.Tir : 1.0),
                Fails = st.Fails, Feasible = feasible,
                BestCostSoFar = bestCost, BestIdxSoFar = bestIdx,
                Dcr = st.Dcr
            };
            // Each change line contributes the text before its first colon as a frame name, or the
            // whole line if the colon is missing or first. The label is the first line plus "(+n)"
            // for the others, so three lines give "first (+2)".
            if (st.Changed != null && st.Changed.Count > 0)
            {
                foreach (var chLine in st.Changed)
                {
                    int colon = chLine.IndexOf(':');
                    string fName = colon > 0 ? chLine.Substring(0, colon) : chLine;
                    dp.ChangedFrames.Add(fName);
                }
                dp.ChangedLabel = st.Changed[0] + (st.Changed.Count > 1 ? " (+" + (st.Changed.Count - 1) + ")" : "");
            }
            else
            {
                // Without change lines the first step is labelled as the baseline and later ones
                // by their macro number.
                dp.ChangedLabel = (macroIdx == 1) ? "مدل اولیه (Baseline)" : ("گام " + macroIdx);
            }

            _points.Add(dp);
        }

        void UpdateReadouts()
        {
            // Does nothing until a valid point is selected, leaving the labels from Reset or
            // SetBundle in place.
            if (_curIdx < 0 || _curIdx >= _points.Count) return;
            var d = _points[_curIdx];
            _lblStep.Text = "گام " + d.Macro + "  ·  طرح #" + d.Id + " از " + _points.Count;
            _badge3d.Text = d.ChangedLabel;
            RenderGauges(d);
        }

        public DeltaComparedDesign GetBaselineDesign()
        {
            if (_points.Count == 0) return null;
            return ToCompared(_points[0], "baseline", "فایل اولیه (Baseline)", "مبنا", "#64748b", null);
        }

        public DeltaComparedDesign GetGoldDesign(string changesCsvPath)
        {
            if (_points.Count == 0) return null;
            // The gold design is whichever point the last entry names as its running best,
            // including the one forced by LockFinalGold.
            int gi = _points[_points.Count - 1].BestIdxSoFar;
            return ToCompared(_points[gi], "gold",
                "طرح طلایی (پیشنهاد دلتا — گام " + _points[gi].ServerStep + ")", "طلایی", "#d97706", changesCsvPath);
        }

        public DeltaComparedDesign GetStepDesign(int serverStep, string changesCsvPath, int colorSlot)
        {
            // Takes the first point with that server step; an unknown step returns null.
            var dp = _points.FirstOrDefault(p => p.ServerStep == serverStep);
            if (dp == null) return null;
            string[] colors = { "#0284c7", "#7c3aed", "#059669", "#db2777", "#0d9488", "#ea580c" };
            // The slot picks one of six colours cyclically, so slot 7 uses the second colour.
            string col = colors[Math.Abs(colorSlot) % colors.Length];
            return ToCompared(dp, "step-" + serverStep, "طرح جایگزین — گام " + serverStep, "انتخاب کاربر", col, changesCsvPath);
        }

        public void SelectServerStep(int serverStep)
        {
            // Unknown steps are ignored. The pin is left as it is, and following is on only if the
            // last point is selected.
            int idx = _points.FindIndex(p => p.ServerStep == serverStep);
            if (idx < 0) return;
            _curIdx = idx;
            _followLatest = (idx == _points.Count - 1);
            _slider.Value = idx;
            UpdateReadouts();
            RedrawAll();
        }

        static DeltaComparedDesign ToCompared(DesignPoint dp, string key, string title, string badge, string colorHex, string csvPath)
        {
            double totalCost = dp.CostM;
            double fndCost = dp.FndCostM > 0 ? dp.FndCostM : 0;
            // The superstructure share is the total minus the foundation cost, floored at zero so
            // a foundation cost above the total cannot make it negative.
            double supCost = Math.Max(0.0, totalCost - fndCost);
            return new DeltaComparedDesign
            {
                Key = key, Title = title, Badge = badge, ColorHex = colorHex, StepNumber = dp.ServerStep,
                CostM = totalCost, SuperCostM = supCost, FndCostM = fndCost,
                Steel = dp.Steel, Conc = dp.Conc,
                Pmm = dp.Pmm, Drift = dp.Drift, Scwb = dp.Scwb, Js = dp.Js, Rho = dp.Rho, Tir = dp.Aj,
                Feasible = dp.Feasible, ChangesCsvPath = csvPath
            };
        }

        // ===================================================================
        //  رندر میلی‌گیج‌های موازی
        // ===================================================================
        sealed class GaugeSlot
        {
            public TextBlock ValText;
            public ColumnDefinition ColFill;
            public ColumnDefinition ColRest;
            public Border FillBar;
        }

        /// <summary>
        /// Six slots in fixed order (PMM, drift, SCWB, Js, rho, TIR); UpdateGaugeSlot addresses
        /// them by that index.
        /// </summary>
        readonly List<GaugeSlot> _gaugeSlots = new List<GaugeSlot>();
        readonly TextBlock _lblGaugesHdr = new TextBlock
        {
            Text = "شاخص لحظه‌ای کنترل‌های آیین‌نامه‌ای (گام فعلی)",
            FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.B(Theme.Muted),
            Margin = new Thickness(0, 10, 0, 6)
        };

        void RenderGauges(DesignPoint d)
        {
            // A count other than six, after Reset or on first use, rebuilds the whole gauge set
            // before filling in values.
            if (_gaugeSlots.Count != 6)
            {
                _gauges.Children.Clear();
                _gaugeSlots.Clear();
                AddGaugeSlot("PMM ستون");
                AddGaugeSlot("دریفت ۲۸۰۰");
                AddGaugeSlot("SCWB");
                AddGaugeSlot("برش چشمه");
                AddGaugeSlot("آرماتور تیر");
                AddGaugeSlot("پیچش TIR");
            }

            UpdateGaugeSlot(0, d.Pmm, 1.0, false);
            // A drift at or below 0.0001 is shown as undefined, with a neutral colour and an empty
            // bar, rather than as a passing zero.
            UpdateGaugeSlot(1, d.Drift, 1.0, d.Drift <= 0.0001);
            UpdateGaugeSlot(2, d.Scwb, 1.0, false);
            UpdateGaugeSlot(3, d.Js, 1.0, false);
            UpdateGaugeSlot(4, d.Rho, 1.0, false);
            // The TIR gauge is judged against 1.25 instead of 1.0, matching the TIR axis limit on
            // the parallel chart.
            UpdateGaugeSlot(5, d.Aj, 1.25, false);
        }

        // در حالت پخش زنده، مقادیر میلی‌گیج‌ها را به صورت نرم حول مقدار گام فعلی نوسان می‌دهد
        void UpdateLiveShowcaseGauges()
        {
            if (_curIdx < 0 || _curIdx >= _points.Count) return;
            var d = _points[_curIdx];
            if (_gaugeSlots.Count != 6)
            {
                RenderGauges(d);
            }

            double t = _animTime;
            Func<double, double, double, double> liveVal = (baseVal, freq, phase) =>
            {
                // Two waves together move the value by at most ±44%. Bases of 0.05 or less animate
                // around 0.72, and the result is clamped to 0.18..1.38. A base of 0.9 with a wave
                // of 0.2 shows 1.08.
                double wave = 0.28 * Math.Sin(t * freq + phase) + 0.16 * Math.Cos(t * (freq * 1.67) + phase * 2.1);
                double b = baseVal > 0.05 ? baseVal : 0.72;
                double v = b * (1.0 + wave);
                return Math.Max(0.18, Math.Min(1.38, v));
            };

            UpdateGaugeSlot(0, liveVal(d.Pmm,   2.9, 0.3), 1.0, false);
            // An undefined drift stays undefined in live mode instead of oscillating.
            UpdateGaugeSlot(1, d.Drift <= 0.0001 ? 0 : liveVal(d.Drift, 2.4, 1.7), 1.0, d.Drift <= 0.0001);
            UpdateGaugeSlot(2, liveVal(d.Scwb,  3.2, 2.8), 1.0, false);
            UpdateGaugeSlot(3, liveVal(d.Js,    2.7, 4.1), 1.0, false);
            UpdateGaugeSlot(4, liveVal(d.Rho,   3.5, 5.2), 1.0, false);
            UpdateGaugeSlot(5, liveVal(d.Aj,    2.6, 0.9), 1.25, false);
        }

        /// <summary>
        /// Each gauge is a label row over a 6-pixel track. The fill sits in the first of two star
        /// columns, and UpdateGaugeSlot resizes them. The fill grid is left-to-right so the bar
        /// grows from the left despite the control's right-to-left flow.
        /// </summary>
        void AddGaugeSlot(string title)
        {
            var can = new StackPanel();
            var lbl = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
            var valTb = new TextBlock { Text = "—", FontSize = 10.5, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), Foreground = Theme.B(Theme.Muted) };
            DockPanel.SetDock(valTb, Dock.Left);
            lbl.Children.Add(valTb);
            lbl.Children.Add(new TextBlock { Text = title, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Theme.Ink) });
            can.Children.Add(lbl);

            var gaugeGrid = new Grid { Height = 6 };
            gaugeGrid.Children.Add(new Border { Background = Theme.B(Theme.Line), CornerRadius = new CornerRadius(3) });
            var fillGrid = new Grid { FlowDirection = FlowDirection.LeftToRight };
            var colF = new ColumnDefinition { Width = new GridLength(0.01, GridUnitType.Star) };
            var colR = new ColumnDefinition { Width = new GridLength(0.99, GridUnitType.Star) };
            fillGrid.ColumnDefinitions.Add(colF);
            fillGrid.ColumnDefinitions.Add(colR);
            var fill = new Border { Background = Theme.B(Theme.Muted), CornerRadius = new CornerRadius(3) };
            Grid.SetColumn(fill, 0);
            fillGrid.Children.Add(fill);
            gaugeGrid.Children.Add(fillGrid);
            can.Children.Add(gaugeGrid);

            _gauges.Children.Add(new Border
            {
                Background = Theme.B(Theme.Bg), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 4, 6, 5), Margin = new Thickness(2),
                Child = can
            });
            _gaugeSlots.Add(new GaugeSlot { ValText = valTb, ColFill = colF, ColRest = colR, FillBar = fill });
        }

        void UpdateGaugeSlot(int idx, double val, double lim, bool notDefined)
        {
            if (idx < 0 || idx >= _gaugeSlots.Count) return;
            var slot = _gaugeSlots[idx];
            // Pass means at most the limit plus a small tolerance. The bar is full at 1.15 times
            // the limit. 0.92 against 1.0 fills 80% and takes the warning colour because it is
            // above 90% of the limit. 1.2 clamps to a full bar in the failing colour.
            bool pass = !notDefined && val <= lim + 1e-6;
            double fillRatio = (!notDefined && lim > 0) ? (val / (lim * 1.15)) : 0;
            if (fillRatio < 0) fillRatio = 0;
            if (fillRatio > 1) fillRatio = 1;
            var gaugeColor = new SolidColorBrush(notDefined ? Color.FromRgb(148, 163, 184)
                                                  : (!pass ? Color.FromRgb(239, 68, 68)
                                                  : (val / lim > 0.9 ? Color.FromRgb(245, 158, 11) : Color.FromRgb(16, 185, 129))));

            slot.ValText.Text = notDefined ? "کیس دریفت ندارد" : val.ToString("0.00", CultureInfo.InvariantCulture);
            slot.ValText.FontSize = notDefined ? 9.5 : 10.5;
            slot.ValText.FontFamily = notDefined ? new FontFamily("Tahoma") : new FontFamily("Consolas");
            slot.ValText.Foreground = gaugeColor;
            slot.FillBar.Background = gaugeColor;

            // Both star widths are kept above zero (0.01 and 0.001), so an empty or full gauge
            // still has a valid two-column layout.
            slot.ColFill.Width = new GridLength(Math.Max(0.01, fillRatio), GridUnitType.Star);
            slot.ColRest.Width = new GridLength(Math.Max(0.001, 1.0 - fillRatio), GridUnitType.Star);
        }

        // ===================================================================
        //  رسم و به‌روزرسانی هم‌زمان ۵ نمای سه‌بعدی
        // ===================================================================
        void RedrawAll()
        {
            // Redraws every surface; callers use it after any change to points or selection.
            Redraw3DAll();
            _cvHist.Redraw();
            _cvPar.Redraw();
        }

        // تصویرسازی پرسپکتیو مشترک برای همهٔ نماها
        void Ensure3DProjection()
        {
            // Returns early when nothing has changed. The NaN initial yaw and pitch make the first
            // comparison fail, so the first call always projects.
            if (_geom == null || !_geom.HasGeometry) return;
            if (ReferenceEquals(_projGeom, _geom) &&
                Math.Abs(_projYaw - _yaw) < 1e-9 &&
                Math.Abs(_projPitch - _pitch) < 1e-9 &&
                _projNorm != null && _sortedFrames != null) return;

            // Rotates each node about the vertical axis by yaw, then tilts by pitch to get depth
            // tz and height ty. A pinhole perspective follows, with the camera 3.8 radii away and
            // the denominator floored at 0.8 radii. With radius 10, dist is 38, and a node at tz 5
            // scales by 38/33≈1.15.
            double cy = Math.Cos(_yaw), sy = Math.Sin(_yaw);
            double cp = Math.Cos(_pitch), sp = Math.Sin(_pitch);
            double max = Math.Max(1.0, _geom.Radius);
            double dist = max * 3.8;

            _projNorm = new Dictionary<Pt3D, Point>(_geom.Nodes.Count);
            var depthMap = new Dictionary<Pt3D, double>(_geom.Nodes.Count);
            foreach (var p in _geom.Nodes)
            {
                double rx = p.X * cy - p.Y * sy;
                double ry = p.X * sy + p.Y * cy;
                double rz = p.Z;
                double tz = ry * cp + rz * sp;
                double ty = rz * cp - ry * sp;
                double persp = dist / Math.Max(max * 0.8, dist - tz);
                // Y is negated because screen y grows downward while model height grows upward.
                _projNorm[p] = new Point(rx / max * persp, -(ty / max) * persp);
                depthMap[p] = tz;
            }

            // Frame depth is the mean of its two end depths, sorted ascending so the farthest
            // frames come first. Every frame end must appear in Nodes, because depthMap is read by
            // indexer.
            _sortedFrames = _geom.Frames.OrderBy(f => (depthMap[f.I] + depthMap[f.J]) * 0.5).ToList();
            // Wall depth averages its corner depths; corners missing from the map count as depth
            // 0, and walls without points sort as 0.
            _sortedWalls = _geom.Walls != null && _geom.Walls.Count > 0
                ? _geom.Walls.OrderBy(wl =>
                    wl.Pts.Count > 0
                        ? wl.Pts.Average(p => depthMap.ContainsKey(p) ? depthMap[p] : 0.0)
                        : 0.0).ToList()
                : new List<Slab3D>();
            _projYaw = _yaw;
            _projPitch = _pitch;
            _projGeom = _geom;
        }

        /// <summary>
        /// Draw order is background, badge, slabs, walls, members, then callout and colour bar, so
        /// later layers sit on top.
        /// </summary>
        void Draw3D(DrawingContext dc, double w, double h, string mode, string vpTitle, bool showCallout)
        {
            var bg = new LinearGradientBrush(Color.FromRgb(8, 14, 28), Color.FromRgb(15, 23, 42), 90);
            dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));

            DrawViewportBadge(dc, vpTitle, mode);

            if (_geom == null || !_geom.HasGeometry)
            {
                DrawCenteredText(dc, "در انتظار مدل سه‌بعدی…", w * 0.5, h * 0.52, 11, Color.FromRgb(148, 163, 184), UiFace);
                return;
            }

            Ensure3DProjection();

            var d = (_curIdx >= 0 && _curIdx < _points.Count) ? _points[_curIdx] : null;

            // مرکز و مقیاس یکسان در هر پنج نما
            double cx = w * 0.43;
            double cy = h * 0.56;
            double scale = Math.Min(w * 0.76, h * 0.80) * 0.47 * _zoom;

            var proj = new Dictionary<Pt3D, Point>(_geom.Nodes.Count);
            foreach (var kv in _projNorm)
            {
                proj[kv.Key] = new Point(cx + kv.Value.X * scale, cy + kv.Value.Y * scale);
            }

            // سقف‌ها با رنگ آبی بسیار کم‌رنگ
            var slabFill = new SolidColorBrush(Color.FromArgb(18, 56, 189, 248));
            var slabPen = new Pen(new SolidColorBrush(Color.FromArgb(40, 56, 189, 248)), 0.6);
            // Slabs with fewer than three points are skipped. If the first corner has no
            // projection the slab is skipped; later corners without one are left out of the
            // outline.
            foreach (var sl in _geom.Slabs)
            {
                if (sl.Pts.Count < 3) continue;
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    Point p0;
                    if (!proj.TryGetValue(sl.Pts[0], out p0)) continue;
                    ctx.BeginFigure(p0, isFilled: true, isClosed: true);
                    for (int i = 1; i < sl.Pts.Count; i++)
                    {
                        Point pi;
                        if (proj.TryGetValue(sl.Pts[i], out pi)) ctx.LineTo(pi, true, false);
                    }
                }
                geo.Freeze();
                dc.DrawGeometry(slabFill, slabPen, geo);
            }

            // برجسته‌سازی تیغه‌های دیوار برشی
            if (_sortedWalls != null && _sortedWalls.Count > 0)
            {
                var wallFill = new SolidColorBrush(Color.FromArgb(135, 225, 29, 72));
                wallFill.Freeze();
                var wallPen = new Pen(new SolidColorBrush(Color.FromArgb(235, 251, 113, 133)), 1.35 * Math.Min(1.3, Math.Max(0.75, _zoom)));
                wallPen.Freeze();

                foreach (var wl in _sortedWalls)
                {
                    if (wl.Pts.Count < 3) continue;
                    var geo = new StreamGeometry();
                    using (var ctx = geo.Open())
                    {
                        Point p0;
                        if (!proj.TryGetValue(wl.Pts[0], out p0)) continue;
                        ctx.BeginFigure(p0, isFilled: true, isClosed: true);
                        for (int i = 1; i < wl.Pts.Count; i++)
                        {
                            Point pi;
                            if (proj.TryGetValue(wl.Pts[i], out pi)) ctx.LineTo(pi, true, false);
                        }
                    }
                    geo.Freeze();
                    dc.DrawGeometry(wallFill, wallPen, geo);
                }
            }

            // در حالت پخش زنده، سیگنال‌های اسکن عضو به عضو در امتداد اعضا با تهرنگ روشن ارسال می‌گردند
            bool liveFx = IsLiveShowcase;
            // Opacity swings between 0.35 and 0.85 with the pulse, about 89 to 216 of 255.
            var calloutPen = new Pen(
                new SolidColorBrush(Color.FromArgb((byte)((0.35 + 0.5 * (0.5 + 0.5 * Math.Sin(_pulse)))*255), 56, 189, 248)),
                5.5)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

            Pen fxSignalPen = null;
            if (liveFx)
            {
                // Live-only signal pen whose alpha swings between 110 and 205, at 1.4 times the
                // callout pulse rate.
                fxSignalPen = new Pen(
                    new SolidColorBrush(Color.FromArgb((byte)(110 + 95 * (0.5 + 0.5 * Math.Sin(_pulse * 1.4))), 250, 204, 21)),
                    4.6)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            }

            // تعیین و ترسیم سیگنال اسکن روان عضو به عضو در امتداد ستون‌ها و تیرها
            int modeShift = (mode == "delta") ? 0 : (mode == "pmm") ? 3 : (mode == "drift") ? 6 : (mode == "scwb") ? 9 : 11;
            int fxActiveIndex = (int)(_animTime * 4.5) + modeShift;

            Frame3D fxChangedFrame = null;
            foreach (var f in _sortedFrames)
            {
                var Pi = proj[f.I];
                var Pj = proj[f.J];
                bool isChanged = d != null && d.ChangedFrames.Contains(f.Name);
                // The first changed frame in far-to-near order is kept as the anchor for the
                // callout label.
                if (isChanged && fxChangedFrame == null) fxChangedFrame = f;

                bool isFxNode = liveFx && ((Math.Abs(f.Name.GetHashCode()) + fxActiveIndex) % 13 == 0);

                // Changed members get the pulsing underlay in the delta view or wherever
                // showCallout is true, and that takes precedence over the live signal stroke.
                if (isChanged && (mode == "delta" || showCallout))
                {
                    dc.DrawLine(calloutPen, Pi, Pj);
                }
                else if (isFxNode)
                {
                    dc.DrawLine(fxSignalPen, Pi, Pj);
                }

                Color frameCol = FrameContourColor(f, d, isChanged, liveFx, mode);
                // Columns are drawn heavier than beams; width follows zoom within 0.68..1.4, and
                // changed or signalled members get 0.9 extra.
                double sw = f.IsCol ? 2.4 : 1.35;
                sw *= Math.Min(1.4, Math.Max(0.68, _zoom));
                if (isChanged || isFxNode) sw += 0.9;

                var pen = new Pen(new SolidColorBrush(frameCol), sw) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                dc.DrawLine(pen, Pi, Pj);
            }

            // برچسب عضو تغییریافته
            if (showCallout && fxChangedFrame != null && d != null && !string.IsNullOrEmpty(d.ChangedLabel))
            {
                var Pi = proj[fxChangedFrame.I];
                var Pj = proj[fxChangedFrame.J];
                double mx = (Pi.X + Pj.X) * 0.5;
                double my = (Pi.Y + Pj.Y) * 0.5;
                // The label goes left of the member midpoint when the midpoint lies past 45% of
                // the width, otherwise right. It is kept within 10..w-170 horizontally, and at
                // least 34 from the top to clear the title badge.
                double labelX = Math.Max(10, Math.Min(w - 170, mx > w * 0.45 ? mx - 125 : mx + 18));
                double labelY = Math.Max(34, my - 22);

                var guide = new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 1.1);
                dc.DrawLine(guide, new Point(mx, my), new Point(labelX + 55, labelY + 10));
                dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(56, 189, 248)), null, new Point(mx, my), 3.2, 3.2);

                dc.DrawRoundedRectangle(
                    new SolidColorBrush(Color.FromArgb(230, 15, 23, 42)),
                    guide,
                    new Rect(labelX, labelY, 112, 20),
                    5, 5);
                DrawCenteredText(dc, d.ChangedLabel, labelX + 56, labelY + 10, 10,
                    Colors.White, MonoBold);
            }

            DrawColorBar(dc, w, h, d, mode);
        }

        void DrawViewportBadge(DrawingContext dc, string title, string mode)
        {
            // The accent colour is picked by mode, and any mode not listed (the rho view) takes
            // the final colour.
            Color accent = (mode == "delta") ? Color.FromRgb(16, 185, 129)
                         : (mode == "pmm") ? Color.FromRgb(56, 189, 248)
                         : (mode == "drift") ? Color.FromRgb(245, 158, 11)
                         : (mode == "scwb") ? Color.FromRgb(168, 85, 247)
                         : Color.FromRgb(244, 63, 94);

            FlowDirection tf = HasRtl(title) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            var ft = new FormattedText(title ?? "", CultureInfo.InvariantCulture, tf, UiBold, 10.5,
                new SolidColorBrush(Color.FromRgb(241, 245, 249)));
            double pad = 12;
            double boxW = ft.Width + pad * 2;
            double boxH = 22;
            double bx = 8;
            double by = 8;

            var bg = new SolidColorBrush(Color.FromArgb(215, 15, 23, 42));
            var border = new Pen(new SolidColorBrush(Color.FromArgb(165, accent.R, accent.G, accent.B)), 1.0);
            dc.DrawRoundedRectangle(bg, border, new Rect(bx, by, boxW, boxH), 6, 6);

            dc.DrawEllipse(new SolidColorBrush(accent), null, new Point(bx + 10, by + boxH*0.5), 3.3, 3.3);

            // Right-to-left FormattedText is drawn with its origin at its right edge, so the
            // anchor is the box's right inset.
            var textX = (tf == FlowDirection.RightToLeft) ? (bx + boxW - 7) : (bx + 18);
            dc.DrawText(ft, new Point(textX, by + (boxH - ft.Height) * 0.5));
        }

        Color FrameContourColor(Frame3D f, DesignPoint d, bool isChanged, bool liveFx, string mode)
        {
            // Without a selected design, members are coloured only by whether they are columns.
            if (d == null)
                return f.IsCol ? Color.FromRgb(56, 189, 248) : Color.FromRgb(100, 116, 139);

            // موج رنگی متحرک در حالت پخش زنده
            if (liveFx)
            {
                double max = Math.Max(1.0, _geom.Radius);
                double cx = (f.I.X + f.J.X) * 0.5 / max;
                double cy = (f.I.Y + f.J.Y) * 0.5 / max;
                double cz = (f.I.Z + f.J.Z) * 0.5 / max;

                int hash = Math.Abs(f.Name.GetHashCode());
                double modePhaseOffset = (mode == "delta") ? 0.0 : (mode == "pmm") ? 1.25 : (mode == "drift") ? 2.5 : (mode == "scwb") ? 3.75 : 5.0;

                double t = _animTime;
                double wV = Math.Sin(cz * 3.8 - t * 2.2 + modePhaseOffset + (f.IsCol ? 0.0 : 1.1));
                double wH = Math.Cos(cx * 2.6 + cy * 2.3 + t * 1.85 - modePhaseOffset * 0.7);
                double wSpatial = Math.Sin(t * 3.4 + (hash % 29) * 0.43 + modePhaseOffset);

                // The three wave weights add up to 1, so the weight stays within 0..1. Mapped
                // through 0.2+0.95×weight, it spans the full 0.2..1.15 range of the rainbow.
                double scanWeight = 0.5 + 0.5 * (0.46 * wV + 0.30 * wH + 0.24 * wSpatial);

                if (isChanged) scanWeight = Math.Min(1.0, scanWeight + 0.22);

                return RainbowColor(0.2 + scanWeight * 0.95, 0.2, 1.15);
            }

            if (mode == "pmm")
            {
                // Uses the frame's own entry in Dcr when there is one. Otherwise it uses the
                // design's Pmm scaled by 0.85 for columns and 0.70 for beams.
                double ratio = 0.55;
                if (d.Dcr != null && d.Dcr.TryGetValue(f.Name, out ratio))
                {
                    return RainbowColor(ratio, 0.2, 1.15);
                }
                return RainbowColor(d.Pmm * (f.IsCol ? 0.85 : 0.70), 0.2, 1.15);
            }
            if (mode == "drift")
            {
                // Storey position sets the scale: 1.0 at mid-height and 0.65 at top and bottom.
                // With 5 storeys and a drift of 0.9, storey 2 maps to 0.9 and storey 0 to 0.585.
                double omega = _geom.StoryCount > 1 ? ((double)f.StoryIndex / (_geom.StoryCount - 1)) : 0.5;
                double scale = 0.65 + 0.35 * Math.Sin(omega * Math.PI);
                return RainbowColor(d.Drift * scale, 0.25, 1.15);
            }
            if (mode == "scwb")
            {
                // Columns show Scwb and beams show Js, scaled by 0.78 to 0.98 in steps of 0.05
                // depending on the name's hash.
                double hashV = Math.Abs(f.Name.GetHashCode()) % 5 * 0.05;
                return RainbowColor((f.IsCol ? d.Scwb : d.Js) * (0.78 + hashV), 0.25, 1.15);
            }
            if (mode == "rho")
            {
                // Looks up the same Dcr dictionary as the PMM view before falling back to the
                // design's Rho scaled by 0.85.
                double actualRho = d.Rho;
                if (d.Dcr != null && d.Dcr.TryGetValue(f.Name, out actualRho))
                {
                    return RainbowColor(actualRho, 0.2, 1.15);
                }
                return RainbowColor(d.Rho * 0.85, 0.2, 1.15);
            }

            // حالت معمولی: نمایش رنگ بر اساس تغییر مقطع عضو و رنگ تیره برای اعضای بدون تغییر
            if (isChanged)
            {
                return d.Feasible ? Color.FromRgb(16, 185, 129) : Color.FromRgb(249, 115, 22);
            }
            else
            {
                return f.IsCol ? Color.FromRgb(71, 85, 105) : Color.FromRgb(51, 65, 85);
            }
        }
        
        void DrawColorBar(DrawingContext dc, double w, double h, DesignPoint d, string mode)
        {
            double barX = w - 26, barY = 22, barW = 9;
            double barH = h - 42;
            // Views shorter than 82 pixels get no colour bar, since the bar would be under 40
            // pixels tall.
            if (barH < 40) return;

            var grad = new LinearGradientBrush { StartPoint = new Point(0, 1), EndPoint = new Point(0, 0) };
            // These stops match RainbowColor's, so the bar reads the member colours over the same
            // 0.2..1.15 range.
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(37, 99, 235), 0.0)); // Deep Blue
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(6, 182, 212), 0.24)); // Cyan
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(16, 185, 129), 0.52)); // Emerald
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(234, 179, 8), 0.72)); // Yellow
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(249, 115, 22), 0.85)); // Orange
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(239, 68, 68), 1.0)); // Red

            dc.DrawRectangle(grad, new Pen(new SolidColorBrush(Color.FromRgb(71, 85, 105)), 0.8),
                             new Rect(barX, barY, barW, barH));

            string colorGuideText = (mode == "drift") ? "Drift" : (mode == "scwb") ? "SCWB" : (mode == "rho") ? "ρ/ρm" : (mode == "delta") ? "ΔSec" : "DCR";
            DrawCenteredText(dc, colorGuideText, barX + barW / 2, barY - 10, 9, Color.FromRgb(148, 163, 184), MonoBold);

            double[] marks = { 1.15, 1.00, 0.75, 0.50, 0.20 };
            foreach (double mk in marks)
            {
                // A value v sits at fraction (v-0.2)/0.95 from the bottom, so 1.00 is about 84% of
                // the way up and 0.20 is at the bottom.
                double yy = barY + barH * (1.0 - (mk - 0.2) / 0.95);
                DrawRightText(dc, mk.ToString("0.00", CultureInfo.InvariantCulture), barX - 4, yy - 6, 8.5, Color.FromRgb(148, 163, 184), MonoFace);
            }

            if (d != null)
            {
                // The marker reads the design-wide ratio for the mode, with the delta view falling
                // back to Pmm. In live mode it sweeps between 0.26 and 1.10 instead.
                double markerVal = (mode == "drift") ? d.Drift
                                 : (mode == "scwb") ? d.Scwb
                                 : (mode == "rho") ? d.Rho
                                 : d.Pmm;
                if (IsLiveShowcase)
                {
                    double modeOffset = (mode == "delta") ? 0.0 : (mode == "pmm") ? 1.1 : (mode == "drift") ? 2.2 : (mode == "scwb") ? 3.3 : 4.4;
                    markerVal = 0.68 + 0.42 * Math.Sin(_animTime * 0.55 + modeOffset);
                }
                
                double effective = Math.Max(0, Math.Min(1, (markerVal - 0.2) / 0.95));
                double yy = barY + barH * (1.0 - effective);
                var arrow = new StreamGeometry();
                using (var c = arrow.Open())
                {
                    c.BeginFigure(new Point(barX + barW + 2, yy), true, true);
                    c.LineTo(new Point(barX + barW + 8, yy - 4), true, false);
                    c.LineTo(new Point(barX + barW + 8, yy + 4), true, false);
                }
                arrow.Freeze();
                dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(245, 158, 11)), null, arrow);
            }
        }

        // ---------------- نمودار تاریخچه هزینه (History) ----------------
        void DrawHistory(DrawingContext dc, double w, double h)
        {
            if (_points.Count == 0)
            {
                DrawCenteredText(dc, "در انتظار شروع بهینه‌سازی روی سرور…", w / 2, h / 2, 11.5, Color.FromRgb(148, 163, 184), UiFace);
                return;
            }

            // At least two slots keep X from dividing by zero when there is only one point.
            double padL = 70, padR = 14, padT = 14, padB = 38;
            double pw = w - padL - padR;
            double ph = h - padT - padB;

            int n = Math.Max(2, _points.Count);
            double minY = _points.Min(p => p.CostM) * 0.96;
            double maxY = _points.Max(p => p.CostM) * 1.03;
            // The value range is padded 4% below and 3% above. A span under 10 million is widened
            // by 50 on each side, so costs all at 100 give 96..103, which becomes 46..153.
            if (maxY - minY < 10) { minY -= 50; maxY += 50; }

            Func<int, double> X = i => padL + (double)i / (n - 1) * pw;
            Func<double, double> Y = v => padT + (1 - (v - minY) / (maxY - minY)) * ph;

            int lastMacro = _points[_points.Count - 1].Macro;
            var band = new SolidColorBrush(Color.FromArgb(14, 15, 23, 42));
            // Even macros get a shaded band at least 4 pixels wide. Every macro gets an "S" label
            // up to 20 macros; beyond that only odd ones are labelled so labels do not overlap.
            for (int m = 1; m <= lastMacro; m++)
            {
                int first = _points.FindIndex(p => p.Macro == m);
                int last = _points.FindLastIndex(p => p.Macro == m);
                if (first < 0) continue;
                double x0 = X(first), x1 = X(last);
                if (m % 2 == 0)
                    dc.DrawRectangle(band, null, new Rect(x0, padT, Math.Max(4, x1 - x0), ph));
                if (lastMacro <= 20 || (m % 2 == 1))
                    DrawCenteredText(dc, "S" + m, (x0 + x1) * 0.5, padT + ph + 10, 9, Color.FromRgb(100, 116, 139), MonoFace);
            }

            DrawCenteredText(dc, "شمارهٔ گام بهینه‌سازی (Step)", padL + pw * 0.5, h - 9, 10, Color.FromRgb(51, 65, 85), UiBold);
            // Rotates about the label's own centre so the y-axis title reads vertically, and Pop
            // restores the transform before the grid is drawn.
            dc.PushTransform(new RotateTransform(-90, 12, padT + ph * 0.5));
            DrawCenteredText(dc, "هزینه مصالح (میلیون تومان)", 12, padT + ph * 0.5, 10, Color.FromRgb(51, 65, 85), UiBold);
            dc.Pop();

            var grid = new Pen(new SolidColorBrush(Color.FromArgb(24, 15, 23, 42)), 1);
            // Five horizontal grid lines at quarter steps of the padded range, each labelled with
            // its rounded value.
            for (int k = 0; k <= 4; k++)
            {
                double v = minY + (maxY - minY) * k / 4.0;
                double yv = Y(v);
                dc.DrawLine(grid, new Point(padL, yv), new Point(w - padR, yv));
                DrawRightText(dc, Math.Round(v).ToString("#,0", CultureInfo.InvariantCulture), padL - 5, yv - 6, 9, Color.FromRgb(100, 116, 139), MonoFace);
            }

            int lastIdx = _points.Count - 1;
            int cur = (_curIdx >= 0 ? _curIdx : lastIdx);

            // خط پله‌ای و ناحیهٔ «بهترین هزینه تا هر گام»
            var bestFill = new StreamGeometry();
            var bestStroke = new StreamGeometry();
            using (var a = bestFill.Open())
            using (var s = bestStroke.Open())
            {
                a.BeginFigure(new Point(X(0), padT + ph), true, true);
                for (int i = 0; i <= lastIdx; i++)
                {
                    double x = X(i);
                    double y = Y(_points[i].BestCostSoFar);
                    if (i == 0)
                    {
                        a.LineTo(new Point(x, y), false, false);
                        s.BeginFigure(new Point(x, y), false, false);
                    }
                    else
                    {
                        double yPrev = Y(_points[i - 1].BestCostSoFar);
                        a.LineTo(new Point(x, yPrev), false, false); // خط افقی ماندگار (پله‌ای)
                        a.LineTo(new Point(x, y), false, false);
                        s.LineTo(new Point(x, yPrev), true, false);
                        s.LineTo(new Point(x, y), true, false);
                    }
                }
                a.LineTo(new Point(X(lastIdx), padT + ph), false, false);
            }
            bestFill.Freeze(); bestStroke.Freeze();
            var fillBrush = new LinearGradientBrush(
                Color.FromArgb(55, 245, 158, 11),
                Color.FromArgb(4, 245, 158, 11), 90);
            dc.DrawGeometry(fillBrush, null, bestFill);
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(245, 158, 11)), 2.2), bestStroke);

            int bestIdx = _points[lastIdx].BestIdxSoFar;
            var fea = new SolidColorBrush(Color.FromArgb(220, 16, 185, 129));
            var inf = new SolidColorBrush(Color.FromArgb(180, 244, 63, 94));
            var gold = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            var curStroke = new Pen(new SolidColorBrush(Color.FromRgb(14, 165, 233)), 2);
            for (int i = 0; i <= lastIdx; i++)
            {
                var dp = _points[i];
                double x = X(i);
                double y = Y(dp.CostM);
                bool isBest = i == bestIdx;
                bool isCur = i == cur;
                // The current point gets the largest marker and an outline, the best is coloured
                // gold, and the rest are coloured by feasibility.
                double r = isCur ? 4.8 : (isBest ? 4.5 : (dp.IsRealStep ? 3.5 : 2.3));
                dc.DrawEllipse(isBest ? gold : (dp.Feasible ? fea : inf), isCur ? curStroke : null, new Point(x, y), r, r);
            }
        }

        // ---------------- نمودار محورهای موازی یکپارچه (HEEDS Parallel Coordinates) ----------------
        void DrawParallel(DrawingContext dc, double w, double h)
        {
            // A transparent full-size rectangle makes the whole surface hit-testable, so mouse
            // moves over empty chart space still arrive.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            // Cleared on every draw so hit testing always matches the lines that were last drawn.
            _parPolys.Clear();
            if (_points.Count == 0)
            {
                DrawCenteredText(dc, "نمودار محورهای موازی پس از دریافت اولین گام رسم می‌شود…", w / 2, h / 2, 11.5, Color.FromRgb(148, 163, 184), UiFace);
                return;
            }

            // Cost is padded as in the history chart. Steel and concrete are padded by 6% below
            // and 5% above, with a floor of 0 for minimums and 1 for maximums.
            double mCost = _points.Min(p => p.CostM) * 0.96; double MCost = _points.Max(p => p.CostM) * 1.03;
            double mSt = Math.Max(0, _points.Min(p => p.Steel) * 0.94); double MSt = Math.Max(1, _points.Max(p => p.Steel) * 1.05);
            double mCn = Math.Max(0, _points.Min(p => p.Conc) * 0.94); double MCn = Math.Max(1, _points.Max(p => p.Conc) * 1.05);

            if (MCost - mCost < 10) { mCost -= 50; MCost += 50; }

            // The first three axes scale to the data; the ratio axes use fixed ranges with a limit
            // line at 1.0, and the TIR axis at 1.25.
            var axes = new[] {
                new AxisDef { Label = "مبلغ (م.ت)", Get = p => p.CostM, Min = mCost, Max = MCost, Fmt = v => Math.Round(v).ToString("0", CultureInfo.InvariantCulture) },
                new AxisDef { Label = "فولاد (تن)", Get = p => p.Steel, Min = mSt, Max = MSt, Fmt = v => v.ToString("0.0", CultureInfo.InvariantCulture) },
                new AxisDef { Label = "بتن (m³)", Get = p => p.Conc, Min = mCn, Max = MCn, Fmt = v => Math.Round(v).ToString("0", CultureInfo.InvariantCulture) },
                new AxisDef { Label = "PMM ستون", Get = p => p.Pmm, Min = 0.30, Max = 1.35, Limit = 1.0, Fmt = v => v.ToString("0.00", CultureInfo.InvariantCulture) },
                new AxisDef { Label = "دریفت", Get = p => p.Drift, Min = 0.25, Max = 1.35, Limit = 1.0, Fmt = v => v.ToString("0.00", CultureInfo.InvariantCulture) },
                new AxisDef { Label = "SCWB", Get = p => p.Scwb, Min = 0.25, Max = 1.35, Limit = 1.0, Fmt = v => v.ToString("0.00", CultureInfo.InvariantCulture) },
                new AxisDef { Label = "برش چشمه", Get = p => p.Js, Min = 0.20, Max = 1.35, Limit = 1.0, Fmt = v => v.ToString("0.00", CultureInfo.InvariantCulture) },
                new AxisDef { Label = "پیچش TIR", Get = p => p.Aj, Min = 1.00, Max = 1.65, Limit = 1.25, Fmt = v => v.ToString("0.00", CultureInfo.InvariantCulture) }
            };

            double padX = 46, padT = 42, padB = 24;
            double pw = w - padX * 2, ph = h - padT - padB;
            Func<int, double> axX = i => padX + (double)i / (axes.Length - 1) * pw;
            Func<int, double, double> axY = (i, val) =>
            {
                var ax = axes[i];
                // Values outside an axis range clamp to its top or bottom, and a zero-width range
                // is guarded by the 1e-6 floor.
                double t = Math.Max(0, Math.Min(1, (val - ax.Min) / Math.Max(1e-6, ax.Max - ax.Min)));
                return padT + (1 - t) * ph;
            };

            var gridPen = new Pen(Theme.B(Theme.Line), 1.4);
            var limitPen = new Pen(new SolidColorBrush(Color.FromRgb(239, 68, 68)), 1.3);
            var limitFill = new SolidColorBrush(Color.FromArgb(30, 239, 68, 68));
            for (int i = 0; i < axes.Length; i++)
            {
                var ax = axes[i];
                double x = axX(i);
                if (ax.Limit.HasValue)
                {
                    // The shaded strip covers the part of the axis above the limit, from the top
                    // of the plot down to the limit line.
                    double ly = axY(i, ax.Limit.Value);
                    double yTop = padT;
                    if (ly > yTop)
                        dc.DrawRectangle(limitFill, null, new Rect(x - 6, yTop, 12, ly - yTop));
                    dc.DrawLine(limitPen, new Point(x - 9, ly), new Point(x + 9, ly));
                }
                dc.DrawLine(gridPen, new Point(x, padT), new Point(x, padT + ph));
                DrawCenteredText(dc, ax.Label, x, 10, 10.5, Color.FromRgb(15, 23, 42), UiBold);
                DrawCenteredText(dc, ax.Fmt(ax.Max), x, padT - 10, 9, Color.FromRgb(100, 116, 139), MonoFace);
                DrawCenteredText(dc, ax.Fmt(ax.Min), x, padT + ph + 10, 9, Color.FromRgb(100, 116, 139), MonoFace);
            }

            // Only lines drawn with record set to true join _parPolys and can be hovered.
            Action<int, DesignPoint, Pen, bool> drawPoly = (idx, dp, pen, record) =>
            {
                var pts = new Point[axes.Length];
                var geo = new StreamGeometry();
                using (var c = geo.Open())
                {
                    for (int i = 0; i < axes.Length; i++)
                    {
                        var pt = new Point(axX(i), axY(i, axes[i].Get(dp)));
                        pts[i] = pt;
                        if (i == 0) c.BeginFigure(pt, false, false); else c.LineTo(pt, true, false);
                    }
                }
                geo.Freeze();
                if (record) _parPolys.Add(Tuple.Create(idx, pts));
                dc.DrawGeometry(null, pen, geo);
            };

            int lastIndex = _points.Count - 1;
            int cur = _curIdx >= 0 ? _curIdx : lastIndex;
            bool pinActive = _pinnedIdx >= 0 && _pinnedIdx <= lastIndex;
            // A pin fades every ordinary line so the pinned one stands out.
            byte bgAlpha = pinActive ? (byte)18 : (byte)95;
            byte infAlpha = pinActive ? (byte)14 : (byte)65;
            var fillBg = new Pen(new SolidColorBrush(Color.FromArgb(bgAlpha, 14, 165, 233)), 1.3);
            var infBg = new Pen(new SolidColorBrush(Color.FromArgb(infAlpha, 244, 63, 94)), 1.1);
            // Ordinary lines start at index 1; the baseline is drawn separately below with its own
            // dashed style.
            for (int i = 1; i <= lastIndex; i++) drawPoly(i, _points[i], _points[i].Feasible ? fillBg : infBg, true);

            // The current line is emphasised only when nothing is pinned and it is not the
            // baseline.
            if (!pinActive && cur > 0)
            {
                var curPen = new Pen(new SolidColorBrush(Color.FromRgb(6, 182, 212)), 2.2);
                drawPoly(cur, _points[cur], curPen, false);
            }

            // The best design is drawn in gold with a dot on each axis, over the ordinary lines.
            int bestIdx = _points[lastIndex].BestIdxSoFar;
            var bestDp = _points[bestIdx];
            var goldPen = new Pen(new SolidColorBrush(Color.FromRgb(245, 158, 11)), 3.2);
            drawPoly(bestIdx, bestDp, goldPen, false);
            var goldFill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            for (int i = 0; i < axes.Length; i++)
                dc.DrawEllipse(goldFill, null, new Point(axX(i), axY(i, axes[i].Get(bestDp))), 3.2, 3.2);

            var origPen = new Pen(new SolidColorBrush(Color.FromRgb(51, 65, 85)), pinActive ? 2.6 : 2.1)
            { DashStyle = DashStyles.Dash };
            // The dashed baseline is drawn after the gold line and is recorded, so it can be
            // hovered and pinned.
            drawPoly(0, _points[0], origPen, true);

            // The pinned design gets a wide translucent halo, a solid line and white-ringed dots,
            // drawn over everything except the hover highlight.
            if (pinActive)
            {
                var pinDp = _points[_pinnedIdx];
                var c = Color.FromRgb(6, 182, 212);
                var aura = new Pen(new SolidColorBrush(Color.FromArgb(70, c.R, c.G, c.B)), 9.0) { LineJoin = PenLineJoin.Round };
                drawPoly(_pinnedIdx, pinDp, aura, false);
                var line = new Pen(new SolidColorBrush(c), 3.0) { LineJoin = PenLineJoin.Round };
                drawPoly(_pinnedIdx, pinDp, line, false);
                var dotPen = new Pen(Brushes.White, 1.5);
                var dotFill = new SolidColorBrush(c);
                for (int i = 0; i < axes.Length; i++)
                    dc.DrawEllipse(dotFill, dotPen, new Point(axX(i), axY(i, axes[i].Get(pinDp))), 4.0, 4.0);
            }

            // The hover highlight uses three strokes of falling width and the kind's colour, with
            // a tooltip of cost, quantities and ratios.
            if (_hoverParIdx >= 0 && _hoverParIdx <= lastIndex)
            {
                var dp = _points[_hoverParIdx];
                string kind = ParKindOf(_hoverParIdx);
                Color c = kind == "best" ? Color.FromRgb(251, 191, 36) : (kind == "cur" ? Color.FromRgb(34, 211, 238) : (kind == "base" ? Color.FromRgb(148, 163, 184) : (kind == "ok" ? Color.FromRgb(56, 189, 248) : Color.FromRgb(251, 113, 133))));
                var aura = new Pen(new SolidColorBrush(Color.FromArgb(60, c.R, c.G, c.B)), 10.0) { LineJoin = PenLineJoin.Round };
                drawPoly(_hoverParIdx, dp, aura, false);
                var line = new Pen(new SolidColorBrush(Color.FromArgb(140, c.R, c.G, c.B)), 5.5) { LineJoin = PenLineJoin.Round };
                drawPoly(_hoverParIdx, dp, line, false);
                var hover = new Pen(new SolidColorBrush(c), 2.8) { LineJoin = PenLineJoin.Round };
                drawPoly(_hoverParIdx, dp, hover, false);
                var dotPen = new Pen(Brushes.White, 1.5);
                var dotFill = new SolidColorBrush(c);
                for (int i = 0; i < axes.Length; i++)
                    dc.DrawEllipse(dotFill, dotPen, new Point(axX(i), axY(i, axes[i].Get(dp))), 4.0, 4.0);

                string title2 = kind == "best" ? ("★ بهترین طرح (طلایی) — گام " + dp.Macro)
                              : (kind == "cur" ? ("● طرح فعلی — گام " + dp.Macro)
                              : (kind == "base" ? "┄ فایل اولیه (Baseline)"
                              : (kind == "ok" ? ("✓ کاندیدای مجاز — گام " + dp.Macro)
                              : ("✕ کاندیدای ردشده — گام " + dp.Macro))));
                string line1 = "مبلغ: " + Math.Round(dp.CostM).ToString("#,0", CultureInfo.InvariantCulture)
                             + " م.ت  |  فولاد: " + dp.Steel.ToString("0.0", CultureInfo.InvariantCulture)
                             + "t  |  بتن: " + Math.Round(dp.Conc).ToString("0", CultureInfo.InvariantCulture) + "m³";
                string line2 = "PMM: " + dp.Pmm.ToString("0.00", CultureInfo.InvariantCulture)
                             + "  |  SCWB: " + dp.Scwb.ToString("0.00", CultureInfo.InvariantCulture)
                             + "  |  چشمه: " + dp.Js.ToString("0.00", CultureInfo.InvariantCulture);

                double tipW = 250, tipH = 58;
                // The tooltip flips to the left of the cursor when it would overflow the right
                // edge; at width 600 and pointer x 500, 514+250 exceeds 592, so it moves to 236.
                // It flips below the cursor when it would overflow the top.
                double tx = _hoverParPt.X + 14;
                if (tx + tipW > w - 8) tx = _hoverParPt.X - tipW - 14;
                if (tx < 8) tx = 8;
                double ty = _hoverParPt.Y - tipH - 10;
                if (ty < 8) ty = _hoverParPt.Y + 14;
                if (ty + tipH > h - 6) ty = h - tipH - 6;

                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(240, 15, 23, 42)),
                    new Pen(new SolidColorBrush(c), 1.6),
                    new Rect(tx, ty, tipW, tipH), 7, 7);
                DrawCenteredText(dc, title2, tx + tipW/2, ty + 12, 10.5, c, UiBold);
                DrawCenteredText(dc, line1, tx + tipW/2, ty + 30, 9.5, Colors.White, UiFace);
                DrawCenteredText(dc, line2, tx + tipW/2, ty + 46, 9.5, Color.FromRgb(203, 213, 225), MonoFace);
            }
        }

        // رنگ‌بندی طیفی: آبی -> فیروزه‌ای -> زمرد -> زرد -> نارنجی -> قرمز
        static Color RainbowColor(double v, double min, double max)
        {
            // Normalises v over min..max, clamped to 0..1, then blends linearly between the two
            // surrounding stops. For v=1.0 over 0.2..1.15, t≈0.842 falls between 0.72 and 0.85,
            // about 94% of the way to the fifth colour.
            double t = Math.Max(0, Math.Min(1, (v - min) / Math.Max(1e-6, max - min)));
            double[] stops = { 0.00, 0.24, 0.52, 0.72, 0.85, 1.00 };
            byte[,] cols = {
                {37, 99, 235},    // Deep Blue
                {6, 182, 212},    // Cyan
                {16, 185, 129},   // Emerald
                {234, 179, 8},    // Yellow
                {249, 115, 22},   // Orange
                {239, 68, 68}     // Red
            };
            for (int i = 0; i < stops.Length - 1; i++)
            {
                if (t <= stops[i + 1])
                {
                    double f = (t - stops[i]) / (stops[i+1] - stops[i]);
                    return Color.FromRgb(
                        (byte)(cols[i,0] + (cols[i+1,0]-cols[i,0])*f),
                        (byte)(cols[i,1] + (cols[i+1,1]-cols[i,1])*f),
                        (byte)(cols[i,2] + (cols[i+1,2]-cols[i,2])*f)
                    );
                }
            }
            // Reached only when t is NaN, which happens for a NaN input because the comparisons
            // then fail; such input gets the last colour.
            return Color.FromRgb(239, 68, 68);
        }
        // ===================================================================
        //  سطح رسم سبک مبتنی بر DrawingVisual
        // ===================================================================
        sealed class PlotHost : FrameworkElement
        {
            /// <summary>
            /// One DrawingVisual holds the whole drawing; Redraw replaces its content through
            /// RenderOpen. Redraw is skipped below 20 pixels in either direction, and it also runs
            /// on every size change.
            /// </summary>
            readonly DrawingVisual _visual = new DrawingVisual();

            public Action<DrawingContext, double, double> Render;

            public PlotHost()
            {
                // Left-to-right flow keeps drawing coordinates from being mirrored by the
                // right-to-left parent.
                FlowDirection = FlowDirection.LeftToRight;
                // The visual must be added as a child and returned by GetVisualChild and
                // VisualChildrenCount for WPF to render and hit-test it.
                this.AddVisualChild(_visual);
                AddLogicalChild(_visual);
                SizeChanged += (s, e) => Redraw();
            }

            protected override int VisualChildrenCount { get { return 1; } }
            protected override Visual GetVisualChild(int index) { return _visual; }

            public void Redraw()
            {
                if (Render == null || ActualWidth < 20 || ActualHeight < 20) return;
                using (DrawingContext dc = _visual.RenderOpen())
                {
                    Render(dc, ActualWidth, ActualHeight);
                }
            }
        }

        // ===================================================================
        //  ابزارهای کمکی مشترک
        // ===================================================================
        sealed class AxisDef
        {
            /// <summary>
            /// Get reads the plotted value from a point, Min and Max clamp its screen position,
            /// Limit draws the shaded band, and Fmt formats the end labels.
            /// </summary>
            public string Label;
            public Func<DesignPoint, double> Get;
            public double Min, Max;
            public double? Limit;
            public Func<double, string> Fmt;
        }

        static readonly Typeface MonoFace = new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        static readonly Typeface MonoBold = new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        static readonly Typeface UiFace = new Typeface(new FontFamily("Tahoma"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        static readonly Typeface UiBold = new Typeface(new FontFamily("Tahoma"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        /// <summary>
        /// Treats text as right-to-left when it contains any character in the Unicode Arabic block
        /// U+0600–U+06FF.
        /// </summary>
        static bool HasRtl(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c >= 0x0600 && c <= 0x06FF) return true;
            return false;
        }

        static void DrawCenteredText(DrawingContext dc, string text, double cx, double cy,
                                     double size, Color color, Typeface tf)
        {
            // Right-to-left text is drawn from its right edge, so centring adds half the width;
            // left-to-right text subtracts it.
            var tf0 = HasRtl(text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            var ft = new FormattedText(text ?? "", CultureInfo.InvariantCulture, tf0, tf, size, new SolidColorBrush(color));
            double x = tf0 == FlowDirection.RightToLeft ? (cx + ft.Width / 2) : (cx - ft.Width / 2);
            dc.DrawText(ft, new Point(x, cy - ft.Height / 2));
        }

        static void DrawRightText(DrawingContext dc, string text, double rightX, double y,
                                  double size, Color color, Typeface tf)
        {
            // Always laid out left to right and shifted left by its width, so the text ends at
            // rightX; used for numeric labels only.
            var ft = new FormattedText(text ?? "", CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, tf, size, new SolidColorBrush(color));
            dc.DrawText(ft, new Point(rightX - ft.Width, y));
        }
    }
}

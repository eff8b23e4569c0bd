/*
 * Runs a four-step visual editor for a structural floor plan and its parking layout, with the
 * whole WPF layout built in code inside the constructor. Around a central drawing canvas sit a
 * step bar with a live-stats badge, previous/next buttons, a properties panel, zoom and undo
 * buttons, a mode banner with a finish shortcut, layer toggles and a legend. The edited model
 * lives in _plan, and the fields below hold the selection, the active tool, drag progress, layer
 * visibility and view transform. Each edit calls PushUndo first, which stores a clone of the plan,
 * then changes the model and calls RebuildRightPanel and Redraw. Undo and redo swap whole plan
 * objects, so selections that point into the old plan are dropped. Mouse handlers on the canvas
 * and a window-level key handler drive the editing.
 */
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
    /// <summary>
    /// طراح گرافیکی پلان سازه و بهینه‌ساز پارکینگ در چهار مرحله.
    /// </summary>
    public partial class VisualPlanDesignerWindow : Window
    {
        /// <summary>
        /// Current model being edited; undo and redo replace this reference with a stored clone
        /// rather than mutating it, so any object held in a selection field may belong to a plan
        /// that is no longer current.
        /// </summary>
        private VisualPlan _plan = VisualPlan.CreateDefault();
        /// <summary>
        /// Snapshots taken before each edit, newest on top; PushUndo trims it to 40 entries and
        /// clears _redo whenever a new edit is recorded.
        /// </summary>
        private readonly Stack<VisualPlan> _undo = new Stack<VisualPlan>();
        private readonly Stack<VisualPlan> _redo = new Stack<VisualPlan>();
        private bool _showPaths;
        /// <summary>
        /// Alignment guide positions; null means no guide is shown. Escape and ResetView both clear
        /// them.
        /// </summary>
        private double? _alignGuideX;
        private double? _alignGuideY;

        /// <summary>
        /// Current wizard step, 1 to 4; at step 4 the Next button exports instead of advancing, and
        /// Ctrl+C/B/W set it to 3 directly.
        /// </summary>
        private int _step = 1;
        /// <summary>
        /// Tool values handled in this file are "select", "addCol", "addBeam", "addWall" and
        /// "drawPath"; Escape and the finish button always return it to "select".
        /// </summary>
        private string _tool = "select";
        /// <summary>
        /// Object selections; DoUndo and DoRedo null the object references here because they would
        /// point into the replaced plan.
        /// </summary>
        private VisualBox _selBox;
        private VisualColumn _selCol;
        private VisualWall _selWall;
        private VisualBeam _selBeam;
        private string _selBayKey;
        private PlanPt _selCorner;
        private ParkingStallRect _selManualStall;
        private string _selAutoStallKey;
        private int _selAutoStallNum;
        /// <summary>
        /// Drag-in-progress state; the LostMouseCapture handler resets all of these together so an
        /// interrupted drag leaves nothing half active.
        /// </summary>
        private ParkingEntrance _dragEntrance;
        private int _dragEntPtIdx;
        private PlanPt _dragBalconyPt;
        private bool _dragRampRot;
        /// <summary>
        /// First click of a wall being drawn, in world coordinates; null means the next click
        /// starts a new wall.
        /// </summary>
        private Point? _wallStartWorld;
        /// <summary>
        /// First column picked for a beam; null means no beam is in progress.
        /// </summary>
        private VisualColumn _beamStartCol;
        private Line _previewLine;
        private bool _panMoved;
        private bool _sugsExpanded;
        private string _activeTab = "all";
        private bool _showCols = true;
        private bool _showWalls = true;
        private bool _showBeams = true;
        private bool _showSlabs = true;
        private bool _showCores = true;
        private bool _showParking = true;
        private bool _showGrids = true;
        private bool _showNodeLabels = true;
        private bool _showLotBoundary = true;
        /// <summary>
        /// Cleared by ResetView.
        /// </summary>
        private List<HealthIssue> _healthIssues = new List<HealthIssue>();

        public string ExportedDxfPath { get; private set; }

        // ---------- scale (world pt → screen) ----------
        private double _zoom = 1.0;
        private double _scale = 26;
        private double _padX = 70, _padY = 60;
        private bool _dragging;
        private Point _dragOffsetWorld;
        private bool _panning;
        private Point _panStartScreen;
        private double _panX;
        private double _panY;
        /// <summary>
        /// Flipped by the lock button; its tooltip says it stops accidental scrolling from changing
        /// the zoom.
        /// </summary>
        private bool _zoomLocked;

        /// <summary>
        /// Forced LeftToRight so the window's RightToLeft flow does not mirror the canvas and
        /// drawing coordinates keep x growing to the right.
        /// </summary>
        private readonly Canvas _canvas = new Canvas
        {
            Background = Theme.B(Theme.Hex("#FAFCFB")),
            ClipToBounds = true,
            FlowDirection = FlowDirection.LeftToRight,
        };

        private readonly StackPanel _rightPanel = new StackPanel { Margin = new Thickness(14) };
        private readonly StackPanel _stepBar = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly StackPanel _storyTabBar = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly Button _btnPrev;
        private readonly Button _btnNext;
        private Button _btnUndo, _btnRedo;
        private TextBlock _zoomText;
        private readonly TextBlock _liveStats = new TextBlock
        {
            FontWeight = FontWeights.Bold, FontSize = 12.5, Foreground = Theme.B(Theme.Ok), VerticalAlignment = VerticalAlignment.Center,
        };
        private readonly StackPanel _layerPanel = new StackPanel();
        private Border _modeBanner;
        private TextBlock _modeBannerText;

        public VisualPlanDesignerWindow()
        {
            Title = "طراح گرافیکی پلان سازه و بهینه‌ساز پارکینگ — brarovel";
            Width = 1220; Height = 780; MinWidth = 980; MinHeight = 650;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // RightToLeft for the Persian UI; it mirrors the whole layout, which is why the canvas
            // above opts out.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = Theme.Font;
            Background = Theme.B(Theme.Bg);

            var root = new DockPanel();

            // ---------------- خط گام‌ها + آمار زنده ----------------
            var topGrid = new Grid { Margin = new Thickness(14, 9, 14, 9) };
            // The star column gives the step bar the remaining width, and the auto column sizes
            // the stats badge to its text.
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_stepBar, 0);
            var badge = new Border
            {
                Background = Theme.B(Theme.OkSoft), BorderBrush = Theme.B(Theme.Hex("#A8D5B5")), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5, 12, 5), Child = _liveStats,
            };
            Grid.SetColumn(badge, 1);
            topGrid.Children.Add(_stepBar); topGrid.Children.Add(badge);
            var topBorder = new Border
            {
                Background = Theme.B(Theme.Win), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(0, 0, 0, 1), Child = topGrid,
            };
            DockPanel.SetDock(topBorder, Dock.Top);
            root.Children.Add(topBorder);

            // ---------------- نوار پایین ----------------
            var bottom = new DockPanel { Margin = new Thickness(14, 8, 14, 10) };
            _btnPrev = Ui.Outline("→ مرحله قبل", () => GoStep(_step - 1));
            _btnNext = Ui.Primary("مرحله بعد ←", () =>
            {
                // At the last step Next turns into finish-and-export; FinishAndExport is called
                // with false here.
                if (_step < 4) GoStep(_step + 1); else FinishAndExport(false);
            });
            DockPanel.SetDock(_btnPrev, Dock.Left); DockPanel.SetDock(_btnNext, Dock.Right);
            bottom.Children.Add(_btnPrev); bottom.Children.Add(_btnNext);
            var help = Ui.Muted("اسکرول: زوم | راست‌کلیک + کشیدن: جابجایی نما | Ctrl+Z: واگرد | کلیک روی فلش وسط چشمه: چرخش جهت تیرچه", 11.8);
            help.VerticalAlignment = VerticalAlignment.Center; help.Margin = new Thickness(14, 0, 14, 0);
            bottom.Children.Add(help);
            var bottomBorder = new Border
            {
                Background = Theme.B(Theme.Win), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(0, 1, 0, 0), Child = bottom,
            };
            DockPanel.SetDock(bottomBorder, Dock.Bottom);
            root.Children.Add(bottomBorder);

            // ---------------- پنل مشخصات (راست) + ابزارها (چپ) ----------------
            var rightScroll = new ScrollViewer
            {
                Width = 345,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Theme.B(Theme.Win),
                Content = _rightPanel,
            };
            var rightBorder = new Border { BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1, 0, 0, 0), Child = rightScroll };
            // Docked Left, but under the window's RightToLeft flow the DockPanel mirrors, so this
            // panel shows on the right edge.
            DockPanel.SetDock(rightBorder, Dock.Left);
            root.Children.Add(rightBorder);

            // ---------------- ناحیه مرکزی: نوار زبانه سقف + نوار ابزار زوم + بوم ----------------
            var center = new DockPanel { Margin = new Thickness(10) };

            // نوار ابزار بالای بوم: دکمه‌های زوم (راست) + زبانه سقف طبقه (چپ)
            var zoomBar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var zoomBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _btnUndo = SmallBtn("↶ واگرد", () => DoUndo());
            _btnRedo = SmallBtn("↷ بازگشت", () => DoRedo());
            // Zoom out multiplies by 0.85 and zoom in by 1.18; these are not exact inverses (1.0 ×
            // 1.18 × 0.85 ≈ 1.003), so repeated in/out pairs drift slightly.
            var btnOut = SmallBtn("−", () => SetZoom(_zoom * 0.85));
            _zoomText = new TextBlock
            {
                Text = "100%", FontSize = 11.2, FontWeight = FontWeights.Bold, Foreground = Theme.B(Theme.Muted),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0), FlowDirection = FlowDirection.LeftToRight,
            };
            var btnIn = SmallBtn("+", () => SetZoom(_zoom * 1.18));
            var btnReset = SmallBtn("⟲ ریست نما", ResetView);
            btnReset.ToolTip = "بازنشانی زوم و جابجایی نما به حالت پیش‌فرض (Ctrl+0)";
            // Declared as null first so the click lambda can capture the variable and update the
            // button's own label after each toggle.
            Button btnLockZoom = null;
            btnLockZoom = SmallBtn("🔓 قفل زوم", () =>
            {
                _zoomLocked = !_zoomLocked;
                btnLockZoom.Content = _zoomLocked ? "🔒 زوم قفل" : "🔓 قفل زوم";
            });
            btnLockZoom.ToolTip = "قفل کردن زوم تا اسکرول تصادفی زوم را تغییر ندهد";
            zoomBtns.Children.Add(_btnUndo); zoomBtns.Children.Add(_btnRedo); zoomBtns.Children.Add(btnOut);
            zoomBtns.Children.Add(_zoomText); zoomBtns.Children.Add(btnIn); zoomBtns.Children.Add(btnReset);
            zoomBtns.Children.Add(btnLockZoom);
            DockPanel.SetDock(zoomBtns, Dock.Left);
            zoomBar.Children.Add(zoomBtns);
            zoomBar.Children.Add(_storyTabBar);
            DockPanel.SetDock(zoomBar, Dock.Top);
            center.Children.Add(zoomBar);

            // میانبر «پایان / انتخاب» (معادل Esc)
            var bannerDock = new DockPanel();
            // Does the same as Escape except that it leaves the alignment guides as they are.
            var btnFinish = SmallBtn("✓ پایان / انتخاب (Esc)", () =>
            {
                _tool = "select";
                _wallStartWorld = null;
                _beamStartCol = null;
                RebuildRightPanel();
                Redraw();
            });
            btnFinish.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(btnFinish, Dock.Right);
            bannerDock.Children.Add(btnFinish);

            _modeBannerText = new TextBlock
            {
                FontSize = 11.8, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Theme.Pri),
                VerticalAlignment = VerticalAlignment.Center,
            };
            bannerDock.Children.Add(_modeBannerText);
            // Starts collapsed; the banner text and visibility are set outside the constructor.
            _modeBanner = new Border
            {
                Background = Theme.B(Theme.PriSoft), BorderBrush = Theme.B(Theme.Pri), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 0, 6),
                Visibility = Visibility.Collapsed, Child = bannerDock,
            };
            DockPanel.SetDock(_modeBanner, Dock.Top);
            center.Children.Add(_modeBanner);

            // پنل لایه‌های نقشه (سمت راست بوم)
            var layerScroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _layerPanel };
            var layerBorder = new Border
            {
                Width = 138,
                CornerRadius = new CornerRadius(10), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                Background = Theme.B(Theme.Win), Padding = new Thickness(8), Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Stretch, Child = layerScroller,
            };
            DockPanel.SetDock(layerBorder, Dock.Right);
            center.Children.Add(layerBorder);

            var leg = BuildLegendBar();
            DockPanel.SetDock(leg, Dock.Bottom);
            center.Children.Add(leg);
            // Added as the last child so DockPanel's default LastChildFill gives the canvas all
            // the space left after the docked bars and panels.
            var canvasBorder = new Border { CornerRadius = new CornerRadius(10), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1), Background = Theme.B(Theme.Win), Child = _canvas };
            center.Children.Add(canvasBorder);
            root.Children.Add(center);

            // Fills the layer panel once before the content is shown; each toggle rebuilds it
            // afterwards.
            RebuildLayerPanel();
            Content = root;

            _canvas.SizeChanged += (s, e) => Redraw();
            _canvas.PreviewMouseLeftButtonDown += CanvasPreviewDown;   // زودتر از MouseDown
            _canvas.MouseLeftButtonDown += CanvasDown;
            _canvas.MouseMove += CanvasMove;
            _canvas.MouseLeftButtonUp += CanvasUp;
            _canvas.MouseWheel += CanvasWheel;
            _canvas.MouseRightButtonDown += CanvasRightDown;
            _canvas.MouseRightButtonUp += CanvasRightUp;
            // Releasing capture, whether by ResetView or by the system, lands here and clears pan,
            // item drag, entrance drag, balcony point and ramp rotation state.
            _canvas.LostMouseCapture += (s, e) => { _panning = false; _dragging = false; _dragEntrance = null; _dragEntPtIdx = 0; _dragBalconyPt = null; _dragRampRot = false; _canvas.Cursor = Cursors.Arrow; };
            // Hooked at the window with the Preview event so shortcuts are seen before focused
            // child controls handle the keys.
            PreviewKeyDown += OnWindowKeyDown;

            // Story tabs and undo button states are set before GoStep(1), which starts the wizard
            // on the first step.
            RebuildStoryTabs();
            UpdateUndoButtons();
            GoStep(1);
        }

        /// <summary>
        /// Clears the panel and rebuilds every toggle from the current flags, because each row's
        /// colours, eye icon and font weight are fixed when the row is built.
        /// </summary>
        private void RebuildLayerPanel()
        {
            _layerPanel.Children.Clear();
            _layerPanel.Children.Add(new TextBlock { Text = "🗂 لایه‌های نقشه", FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Theme.B(Theme.Pri), Margin = new Thickness(0, 0, 0, 8) });

            // The on argument is the flag value at build time; clicking runs toggle to flip the
            // field, then rebuilds this panel (replacing the clicked row), the properties panel
            // and the drawing.
            Action<string, Color, bool, Action> addToggle = (title, dotC, on, toggle) =>
            {
                var dock = new DockPanel();
                var eye = new TextBlock { Text = on ? "👁" : "⊘", FontSize = 11.5, Foreground = Theme.B(on ? Theme.Pri : Theme.Muted), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
                DockPanel.SetDock(eye, Dock.Right);
                dock.Children.Add(eye);
                var dot = new Ellipse { Width = 8, Height = 8, Fill = Theme.B(on ? dotC : Theme.Line), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                DockPanel.SetDock(dot, Dock.Left);
                dock.Children.Add(dot);
                dock.Children.Add(new TextBlock { Text = title, FontSize = 11.2, FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal, Foreground = Theme.B(on ? Theme.Ink : Theme.Muted), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                var btn = new Border
                {
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 5, 7, 5), Margin = new Thickness(0, 0, 0, 5),
                    Cursor = Cursors.Hand,
                    Background = Theme.B(on ? Theme.Side : Theme.Bg),
                    BorderBrush = Theme.B(on ? Theme.Hex("#B8D4D6") : Theme.Line), BorderThickness = new Thickness(1),
                    Child = dock,
                };
                btn.MouseLeftButtonDown += (s, e) => { toggle(); RebuildLayerPanel(); RebuildRightPanel(); Redraw(); };
                _layerPanel.Children.Add(btn);
            };

            addToggle("ستون‌ها", Theme.Pri, _showCols, () => _showCols = !_showCols);
            addToggle("تیرها", Theme.Hex("#2E7D4F"), _showBeams, () => _showBeams = !_showBeams);
            addToggle("سقف و تیرچه", Theme.Hex("#00897B"), _showSlabs, () => _showSlabs = !_showSlabs);
            addToggle("دیوار برشی", Theme.Hex("#C62828"), _showWalls, () => _showWalls = !_showWalls);
            addToggle("پله/آسانسور/داکت", Theme.Hex("#7B1FA2"), _showCores, () => _showCores = !_showCores);
            addToggle("پارکینگ (P/M)", Theme.Ok, _showParking, () => _showParking = !_showParking);
            // Vehicle paths start hidden because _showPaths has no initializer, while every other
            // layer starts visible.
            addToggle("مسیر خودروها", Theme.Hex("#1565C0"), _showPaths, () => _showPaths = !_showPaths);
            addToggle("نقاط گرهی (P1..P4)", Theme.Hex("#7B1FA2"), _showNodeLabels, () => _showNodeLabels = !_showNodeLabels);
            addToggle("مرز زمین و جهات", Theme.Hex("#607D8B"), _showLotBoundary, () => _showLotBoundary = !_showLotBoundary);
            addToggle("شبکه و محورها", Theme.Muted, _showGrids, () => _showGrids = !_showGrids);
        }

        /// <summary>
        /// Static legend text only; it is not tied to the layer toggles.
        /// </summary>
        private static UIElement BuildLegendBar()
        {
            var wrap = new WrapPanel { Margin = new Thickness(4, 6, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            wrap.Children.Add(LegendItem("■ ستون", Theme.Pri));
            wrap.Children.Add(LegendItem("━ دیوار برشی", Theme.Hex("#C62828")));
            wrap.Children.Add(LegendItem("━ تیر نما (EXT)", Theme.Hex("#1976D2")));
            wrap.Children.Add(LegendItem("━ تیر داخلی (INT)", Theme.Hex("#2E7D4F")));
            wrap.Children.Add(LegendItem("━ تیر دیواردار (WALL)", Theme.Hex("#E65100")));
            wrap.Children.Add(LegendItem("┄ تیر مجازی (None = طوسی خط‌چین)", Theme.Hex("#78909C")));
            wrap.Children.Add(LegendItem("┄ خط‌چین کمرنگ = محور شبکه (Grid)", Theme.Muted));
            wrap.Children.Add(LegendItem("P = پارک خودکار (مبحث ۴)", Theme.Ok));
            wrap.Children.Add(LegendItem("M = پارک دستی", Theme.Pri));
            return wrap;
        }

        private static UIElement LegendItem(string text, Color c)
        {
            return new TextBlock
            {
                Text = text, FontSize = 11, Foreground = Theme.B(c), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 12, 2),
            };
        }

        /// <summary>
        /// Compact variant of Ui.Outline for toolbar buttons: no minimum width, smaller font and
        /// padding, and a 6-unit gap after it.
        /// </summary>
        private static Button SmallBtn(string text, Action act)
        {
            var b = Ui.Outline(text, act);
            b.MinWidth = 0; b.FontSize = 11.5; b.Padding = new Thickness(8, 3, 8, 3); b.Margin = new Thickness(0, 0, 6, 0);
            return b;
        }

        /// <summary>
        /// Clamps zoom to 0.45–4.0; for example 3.8 × 1.18 = 4.484 is stored as 4.0, and a further
        /// zoom-in leaves it at 4.0.
        /// </summary>
        private void SetZoom(double newZoom)
        {
            _zoom = Math.Max(0.45, Math.Min(4.0, newZoom));
            UpdateZoomText();
            Redraw();
        }

        /// <summary>
        /// Restores zoom 1 and zero pan, ends any drag, clears guides and health issues, and
        /// releases mouse capture, which also raises the LostMouseCapture reset.
        /// </summary>
        private void ResetView()
        {
            _zoom = 1.0; _panX = 0; _panY = 0; _panning = false; _dragging = false; _dragEntrance = null;
            _alignGuideX = null; _alignGuideY = null; _healthIssues.Clear();
            if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
            _canvas.Cursor = Cursors.Arrow;
            UpdateZoomText();
            Redraw();
        }

        /// <summary>
        /// The null check covers calls made before _zoomText is created. Invariant culture keeps
        /// Latin digits, so zoom 1.18 shows "118%".
        /// </summary>
        private void UpdateZoomText()
        {
            if (_zoomText != null)
                _zoomText.Text = ((int)Math.Round(_zoom * 100)).ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Call before mutating _plan; the clone is the state to return to.
        /// </summary>
        private void PushUndo()
        {
            _undo.Push(_plan.Clone());
            // Trims to the newest 40. Take(40) reads from the top, so it yields the newest 40
            // snapshots; Reverse puts the oldest of them first, so pushing them back restores the
            // original order without the 41st, oldest snapshot.
            if (_undo.Count > 40)
            {
                var arr = _undo.Take(40).Reverse().ToList();
                _undo.Clear();
                foreach (var item in arr) _undo.Push(item);
            }
            // A fresh edit starts a new history branch, so redo entries no longer apply.
            _redo.Clear();
            UpdateUndoButtons();
        }

        /// <summary>
        /// Saves a clone of the current plan to redo, then makes the popped snapshot current.
        /// Stories can differ between snapshots, so the story tabs are rebuilt along with the panel
        /// and drawing.
        /// </summary>
        private void DoUndo()
        {
            if (_undo.Count == 0) return;
            _redo.Push(_plan.Clone());
            _plan = _undo.Pop();
            // The selected objects belong to the discarded plan instance, so keeping them would
            // make later edits change an object that is no longer drawn.
            _selBox = null; _selCol = null; _selWall = null; _selCorner = null; _selBeam = null; _selManualStall = null;
            UpdateUndoButtons();
            RebuildStoryTabs(); RebuildRightPanel(); Redraw();
        }

        /// <summary>
        /// Mirror of DoUndo: the current plan goes to the undo stack and the newest redo snapshot
        /// becomes current.
        /// </summary>
        private void DoRedo()
        {
            if (_redo.Count == 0) return;
            _undo.Push(_plan.Clone());
            _plan = _redo.Pop();
            _selBox = null; _selCol = null; _selWall = null; _selCorner = null; _selBeam = null; _selManualStall = null;
            UpdateUndoButtons();
            RebuildStoryTabs(); RebuildRightPanel(); Redraw();
        }

        /// <summary>
        /// The null checks cover calls made before the buttons exist; each button is enabled only
        /// when its stack has entries.
        /// </summary>
        private void UpdateUndoButtons()
        {
            if (_btnUndo != null) _btnUndo.IsEnabled = _undo.Count > 0;
            if (_btnRedo != null) _btnRedo.IsEnabled = _redo.Count > 0;
        }

        /// <summary>
        /// Order matters: Escape is handled before the TextBox check, so it works even while
        /// typing, and every other shortcut is skipped while a TextBox has focus.
        /// </summary>
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Escape همیشه می‌تواند از هر حالتی خارج کند (افزودن تیر/دیوار/پارک)
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _tool = "select"; _wallStartWorld = null; _beamStartCol = null;
                _alignGuideX = null; _alignGuideY = null;
                RebuildRightPanel(); Redraw();
                return;
            }

            // Ctrl+Z وقتی توی یک TextBox هستیم باید به خود TextBox برسد (واگرد متن)؛
            // پس در جایی که کنترل متنی فوکوس دارد مدیریت کلیدهای سراسری را نادیده بگیر
            if (Keyboard.FocusedElement is TextBox) return;

            // In path drawing, Backspace removes the last point of the selected manual stall's
            // path, but only while more than one point remains, so the first point is never
            // removed.
            if (e.Key == Key.Back && _tool == "drawPath" && _selManualStall != null && _selManualStall.CustomPath.Count > 1)
            {
                e.Handled = true;
                PushUndo();
                _selManualStall.CustomPath.RemoveAt(_selManualStall.CustomPath.Count - 1);
                Redraw(); return;
            }

            // Delete is handled without Ctrl and runs even when nothing is selected.
            if (e.Key == Key.Delete) { e.Handled = true; DeleteSelected(); return; }

            // Requires exactly Ctrl, so Ctrl+Shift+Z does not undo.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.Z) { e.Handled = true; DoUndo(); }
                else if (e.Key == Key.Y) { e.Handled = true; DoRedo(); }
                else if (e.Key == Key.D0 || e.Key == Key.NumPad0) { e.Handled = true; ResetView(); }
                else if (e.Key == Key.C) { e.Handled = true; _step = 3; _tool = "addCol"; RebuildStepBar(); RebuildRightPanel(); Redraw(); }
                else if (e.Key == Key.B) { e.Handled = true; _step = 3; _tool = "addBeam"; _beamStartCol = null; RebuildStepBar(); RebuildRightPanel(); Redraw(); }
                else if (e.Key == Key.W) { e.Handled = true; _step = 3; _tool = "addWall"; _wallStartWorld = null; RebuildStepBar(); RebuildRightPanel(); Redraw(); }
                else if (e.Key == Key.P)
                {
                    e.Handled = true; PushUndo();
                    // New manual stall, 2.5 by 5.0, placed at 40% of the plan width rounded to two
                    // decimals; for a width of 12.35 that gives X = 4.94, with Y = 0.25.
                    var sr = new ParkingStallRect { X = Math.Round(_plan.Width * 0.4, 2), Y = 0.25, W = 2.5, H = 5.0, IsManual = true };
                    _plan.ManualStalls.Add(sr); _selManualStall = sr; RebuildRightPanel(); Redraw();
                }
                else if (e.Key == Key.R)
                {
                    e.Handled = true;
                    // A stall turns 90° by swapping W and H; a ramp turns by 90° modulo 360, so
                    // 270 becomes 0. The key is marked handled even when nothing is selected.
                    if (_selManualStall != null) { PushUndo(); double t = _selManualStall.W; _selManualStall.W = _selManualStall.H; _selManualStall.H = t; Redraw(); }
                    else if (_selBox != null && _selBox.Kind == PlanBoxKind.Ramp) { PushUndo(); _selBox.RotationDeg = (_selBox.RotationDeg + 90) % 360; RebuildRightPanel(); Redraw(); }
                }
                else if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
                {
                    // Nudge step is 0.25; Up gives a positive Y, so world Y points opposite to
                    // screen Y. After the move each coordinate passes through Snap.
                    double dx = e.Key == Key.Right ? 0.25 : (e.Key == Key.Left ? -0.25 : 0);
                    double dy = e.Key == Key.Up ? 0.25 : (e.Key == Key.Down ? -0.25 : 0);
                    // Only one selection moves, tried in the order column, box, manual stall; if
                    // none is selected the arrow key is left unhandled and passes on.
                    if (_selCol != null) { e.Handled = true; PushUndo(); _selCol.X = Snap(_selCol.X + dx); _selCol.Y = Snap(_selCol.Y + dy); Redraw(); }
                    else if (_selBox != null) { e.Handled = true; PushUndo(); _selBox.X = Snap(_selBox.X + dx); _selBox.Y = Snap(_selBox.Y + dy); RebuildRightPanel(); Redraw(); }
                    else if (_selManualStall != null) { e.Handled = true; PushUndo(); _selManualStall.X = Snap(_selManualStall.X + dx); _selManualStall.Y = Snap(_selManualStall.Y + dy); Redraw(); }
                }
            }
        }
    }
}

/*
 * Hosts the crosshair editor page. It takes the CrosshairViewModel from the app's service
 * container, captures hotkeys typed or clicked into the editor, and draws a live preview of the
 * crosshair at three times its size. Preview invalidations, preview-grid resizes and the page
 * becoming visible all go through SchedulePreviewRender, which merges requests into one
 * UpdatePreview on the dispatcher. UpdatePreview creates the shapes once, reads a fresh
 * CrosshairConfig from the view model and restyles each shape from it, collapsing the parts that
 * are switched off. Stacking order is fixed once, when the shapes are added to PreviewGrid, so the
 * update methods only change size, color, visibility and effects.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;
using DraneLix.DTO;
using DraneLix.ViewModels.Crosshair;
using DraneLix.Windows;

namespace DraneLix.Views.MainWindow
{
    public partial class CrosshairPage : UserControl
    {
        /// <summary>
        /// Resolved from the service container in the constructor and used as DataContext. Its
        /// PreviewInvalidated event drives redraws, and its BuildConfig supplies the settings for
        /// each render.
        /// </summary>
        private readonly CrosshairViewModel _vm;
        /// <summary>
        /// True while a render is queued on the dispatcher and has not yet run.
        /// SchedulePreviewRender uses it to drop repeat requests.
        /// </summary>
        private bool _renderPending;

        // Shapes — preview is drawn at 3x zoom
        private Path? _dotPath;
        /// <summary>
        /// Added to PreviewGrid just before _dotPath, so it paints behind the dot.
        /// </summary>
        private Path? _dotPathOutline;
        /// <summary>
        /// Each circle outline is a wider ellipse drawn under its circle; UpdateCircle derives its
        /// size.
        /// </summary>
        private Ellipse? _circleOutline;
        private Ellipse? _circle;
        private Ellipse? _innerCircleOutline;
        private Ellipse? _innerCircle;

        // Main arms
        private Rectangle? _armR, _armL, _armB, _armT;
        // Main outlines
        private Rectangle? _armRO, _armLO, _armBO, _armTO;
        // Outer arms
        private Rectangle? _outerArmR, _outerArmL, _outerArmB, _outerArmT;
        // Outer outlines
        private Rectangle? _outerArmRO, _outerArmLO, _outerArmBO, _outerArmTO;

        // Custom image
        private Image? _customImage;

        /// <summary>
        /// Set on the first EnsureShapes call, so the shapes are built and added to PreviewGrid a
        /// single time and later renders reuse them.
        /// </summary>
        private bool _shapesCreated;

        public CrosshairPage()
        {
            // Must run first, because PreviewGrid and PreviewBorder are created here and the
            // handlers below attach to PreviewGrid.
            InitializeComponent();
            // The view model comes from App.HostApp.Services rather than XAML, and it becomes the
            // DataContext for the page's bindings.
            _vm = App.HostApp.Services.GetRequiredService<CrosshairViewModel>();
            DataContext = _vm;
            // The three change sources below only queue a render, so a burst of edits or resizes
            // collapses into one redraw.
            _vm.PreviewInvalidated += SchedulePreviewRender;
            PreviewGrid.SizeChanged += OnPreviewGridSizeChanged;
            IsVisibleChanged += OnIsVisibleChanged;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// A resize re-renders so the preview follows the new size of the grid.
        /// </summary>
        private void OnPreviewGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            SchedulePreviewRender();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only becoming visible triggers a redraw. The saved crosshair is loaded at start
            // (App.OnStartup).
            if (!IsVisible) return;
            SchedulePreviewRender();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches each handler attached in the constructor. Without this, the view model's
            // event would keep a reference to this page.
            if (_vm != null) _vm.PreviewInvalidated -= SchedulePreviewRender;
            PreviewGrid.SizeChanged -= OnPreviewGridSizeChanged;
            IsVisibleChanged -= OnIsVisibleChanged;
            Unloaded -= OnUnloaded;
        }

        // ================================================================
        // Hotkey capture (page-level handler — triggered from editor button)
        // ================================================================
        private void HotkeyButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key presses pass through untouched unless the view model is capturing a hotkey.
            if (_vm?.IsCapturingHotkey != true) return;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so a key
            // pressed together with Alt still yields its own name.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Escape aborts the capture instead of being stored as the hotkey.
            if (key == Key.Escape) { _vm.CancelHotkeyCapture(); Keyboard.ClearFocus(); e.Handled = true; return; }
            // Modifier, Windows, IME and dead keys on their own are swallowed and capture keeps
            // waiting, so holding Ctrl alone never becomes the hotkey.
            if (key == Key.LWin || key == Key.RWin || key == Key.None ||
                key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt ||
                key == Key.RightAlt || key == Key.LeftShift || key == Key.RightShift ||
                key == Key.ImeProcessed || key == Key.DeadCharProcessed)
            { e.Handled = true; return; }
            // Any other key is stored by its Key enum name; for example Key.F6 gives "F6".
            // Clearing focus then moves keyboard focus off the button.
            _vm.ApplyCapturedKey(key.ToString()); Keyboard.ClearFocus(); e.Handled = true;
        }

        private void HotkeyButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_vm?.IsCapturingHotkey != true) return;
            // Only the middle button and the two side buttons can be captured. Left and right
            // clicks map to null.
            var mouseKey = e.ChangedButton switch
            {
                MouseButton.Middle => "MouseMiddle",
                MouseButton.XButton1 => "MouseX1",
                MouseButton.XButton2 => "MouseX2",
                _ => null
            };
            // Unmapped buttons leave e.Handled false, so those clicks keep their normal behavior.
            if (mouseKey is null) return;
            _vm.ApplyCapturedKey(mouseKey); Keyboard.ClearFocus(); e.Handled = true;
        }

        /// <summary>
        /// Focus leaving the button asks the view model to cancel any capture in progress.
        /// </summary>
        private void HotkeyButton_LostFocus(object sender, RoutedEventArgs e) => _vm?.CancelHotkeyCapture();

        // ================================================================
        // Preview rendering
        // ================================================================
        private void SchedulePreviewRender()
        {
            // A render is already queued and will read the newest config when it runs, so this
            // request adds nothing.
            if (_renderPending) return;
            _renderPending = true;
            // The flag is cleared before UpdatePreview, so an invalidation raised during the
            // render queues another one instead of being lost. Render priority lets pending
            // data-binding work finish first, so BuildConfig sees the latest bound values.
            Dispatcher.InvokeAsync(() => { _renderPending = false; UpdatePreview(); },
                System.Windows.Threading.DispatcherPriority.Render);
        }

        private void EnsureShapes()
        {
            if (_shapesCreated) return;
            _shapesCreated = true;

            // Stretch.None keeps the image at its natural pixel size; UpdateCustomImage scales it
            // with a RenderTransform instead.
            _customImage = new Image
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Stretch = Stretch.None
            };

            // Each shape starts Collapsed, and the update methods decide its visibility on every
            // render.
            _circleOutline = MakeEllipse(); _circle = MakeEllipse();
            _innerCircleOutline = MakeEllipse(); _innerCircle = MakeEllipse();

            // Main arms + outlines
            _armRO = MakeRect(); _armLO = MakeRect(); _armBO = MakeRect(); _armTO = MakeRect();
            _armR = MakeRect(); _armL = MakeRect(); _armB = MakeRect(); _armT = MakeRect();

            // Outer arms + outlines
            _outerArmRO = MakeRect(); _outerArmLO = MakeRect(); _outerArmBO = MakeRect(); _outerArmTO = MakeRect();
            _outerArmR = MakeRect(); _outerArmL = MakeRect(); _outerArmB = MakeRect(); _outerArmT = MakeRect();

            _dotPathOutline = new Path { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            _dotPath        = new Path { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };

            // Layering: custom img → circles → outer lines → main arms → dot
            PreviewGrid.Children.Add(_customImage);
            // Circles
            PreviewGrid.Children.Add(_circleOutline!); PreviewGrid.Children.Add(_circle!);
            // Within each group, the outline is added before its shape. Later children paint on
            // top, so the outline only shows as a rim around the shape.
            PreviewGrid.Children.Add(_innerCircleOutline!); PreviewGrid.Children.Add(_innerCircle!);
            // Outer lines (behind main)
            PreviewGrid.Children.Add(_outerArmRO!); PreviewGrid.Children.Add(_outerArmLO!);
            PreviewGrid.Children.Add(_outerArmBO!); PreviewGrid.Children.Add(_outerArmTO!);
            PreviewGrid.Children.Add(_outerArmR!); PreviewGrid.Children.Add(_outerArmL!);
            PreviewGrid.Children.Add(_outerArmB!); PreviewGrid.Children.Add(_outerArmT!);
            // Main arms (on top of outer)
            PreviewGrid.Children.Add(_armRO!); PreviewGrid.Children.Add(_armLO!);
            PreviewGrid.Children.Add(_armBO!); PreviewGrid.Children.Add(_armTO!);
            PreviewGrid.Children.Add(_armR!); PreviewGrid.Children.Add(_armL!);
            PreviewGrid.Children.Add(_armB!); PreviewGrid.Children.Add(_armT!);
            // The dot pair goes last, so the dot paints above all arms and circles.
            PreviewGrid.Children.Add(_dotPathOutline);
            PreviewGrid.Children.Add(_dotPath);
        }

        /// <summary>
        /// Centered alignment puts each shape in the middle of PreviewGrid; SetArm then moves arms
        /// off center with margins.
        /// </summary>
        private static Ellipse MakeEllipse() => new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };

        private static Rectangle MakeRect() => new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };

        private void UpdatePreview()
        {
            if (_vm is null) return;
            // Shapes are built lazily on the first render. The call order below does not affect
            // stacking, because EnsureShapes already fixed it; each method only restyles its own
            // shapes.
            EnsureShapes();
            // A fresh config is built for each render, and every update method reads from this one
            // snapshot.
            var cfg = _vm.BuildConfig();
            const double s = 3.0; // preview zoom

            // Background
            UpdatePreviewBackground();
            // AA
            ApplyAntiAliasing(cfg);
            // Rotation
            ApplyRotation(cfg);

            // Custom image
            UpdateCustomImage(cfg, s);

            // Main cross
            UpdateCross(cfg, s);
            // Outer lines
            UpdateOuterLines(cfg, s);

            // Center dot
            UpdateDot(cfg, s);

            // Circles
            UpdateCircle(cfg, s);
            UpdateInnerCircle(cfg, s);
        }

        private void UpdatePreviewBackground()
        {
            if (_vm is null) return;
            // An index outside PreviewBackgrounds, such as -1 or one past the end, falls back to
            // the fixed color string.
            int i = _vm.PreviewBackgroundIndex;
            var backgrounds = CrosshairViewModel.PreviewBackgrounds;
            string color = i >= 0 && i < backgrounds.Count ? backgrounds[i].Color : "#0D0D0D";
            // Color strings go through CrosshairOverlayWindow.Safe, the same converter this page
            // uses for every color.
            PreviewBorder.Background = new SolidColorBrush(CrosshairOverlayWindow.Safe(color));
        }

        private void ApplyAntiAliasing(CrosshairConfig cfg)
        {
            // With anti-aliasing off, shapes snap to device pixels and edges are drawn aliased,
            // giving hard stepped edges. With it on, WPF's default smoothing applies.
            PreviewGrid.SnapsToDevicePixels = !cfg.AntiAliasing;
            RenderOptions.SetEdgeMode(PreviewGrid, cfg.AntiAliasing ? EdgeMode.Unspecified : EdgeMode.Aliased);
        }

        private void ApplyRotation(CrosshairConfig cfg)
        {
            // The whole grid turns about its center, so all shapes rotate together around the
            // crosshair center; a rotation of 0 removes the transform.
            if (cfg.Rotation != 0)
            {
                PreviewGrid.RenderTransform = new System.Windows.Media.RotateTransform(cfg.Rotation);
                PreviewGrid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            }
            else
                PreviewGrid.RenderTransform = null;
        }

        private void UpdateCustomImage(CrosshairConfig cfg, double s)
        {
            if (_customImage is null) return;
            // The image shows only when enabled, a path is set and the file exists; a missing file
            // just hides it.
            bool use = cfg.UseCustomImage && !string.IsNullOrEmpty(cfg.CustomImagePath)
                       && System.IO.File.Exists(cfg.CustomImagePath);
            _customImage.Visibility = use ? Visibility.Visible : Visibility.Collapsed;
            if (!use) return;

            // Any failure while loading, such as a bad URI or an unreadable image, hides the image
            // and skips the scaling below.
            try
            {
                // Reloads only when the configured path differs from the loaded bitmap's local
                // path, so ordinary redraws reuse the decoded image.
                if ((_customImage.Source as System.Windows.Media.Imaging.BitmapImage)?.UriSource?.LocalPath
                    != cfg.CustomImagePath)
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(cfg.CustomImagePath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so no stream stays open
                    // afterward. Freeze then makes the bitmap immutable.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    _customImage.Source = bmp;
                }
            }
            catch { _customImage.Visibility = Visibility.Collapsed; return; }

            double sc = cfg.CustomImageScale * s * 0.5; // smaller in preview since it's larger at zoom
            _customImage.Opacity = cfg.CustomImageOpacity;
            // Worked example: CustomImageScale 1.0 gives 1.0 × 3 × 0.5 = 1.5, so the image is
            // enlarged half as much as the lines.
            _customImage.RenderTransform = new ScaleTransform(sc, sc);
            _customImage.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        }

        private void UpdateCross(CrosshairConfig cfg, double s)
        {
            bool vis = cfg.ShowCross;
            // Each size is its config value times the zoom s. With s = 3, LineLength 5 becomes 15
            // and LineWidth 2 becomes 6.
            double len = cfg.LineLength * s, thick = cfg.LineWidth * s;
            double gap = cfg.LineGap * s;
            // Set to 0 when outlines are off, and SetArm treats 0 as "hide the outline".
            double outlineT = cfg.ShowOutline ? cfg.OutlineThickness * s : 0;
            // ShadowDepth 0 centers the shadow under the shape, making a halo. One effect object
            // is shared by all four arms.
            var glow = cfg.ShowGlow ? new System.Windows.Media.Effects.DropShadowEffect
            { Color = CrosshairOverlayWindow.Safe(cfg.GlowColor),
              BlurRadius = cfg.GlowRadius * s, ShadowDepth = 0, Opacity = cfg.GlowOpacity } : null;

            // Layout: gap+len/2, thick as width.
            // Right arm: Width=len, Height=thick, margin=(gap+len/2, 0, -(gap+len/2), 0)
            double off = gap + len / 2;
            // Each arm's center sits at gap plus half its length. For example, gap 3 and length 5
            // at s = 3 give off = 9 + 7.5 = 16.5, so the right arm spans from 9 to 24 right of
            // center.
            SetArm(_armR!, _armRO!, off, 0, len, thick, PerArm("right", cfg), vis, cfg, s, outlineT, glow, true);
            SetArm(_armL!, _armLO!, -off, 0, len, thick, PerArm("left", cfg), vis, cfg, s, outlineT, glow, true);
            // Bottom arm: Width=thick, Height=len, margin=(0, gap+len/2, 0, -(gap+len/2))
            SetArm(_armB!, _armBO!, 0, off, thick, len, PerArm("bottom", cfg), vis, cfg, s, outlineT, glow, false);
            bool hordOnly = cfg.TShape;
            // With TShape set, the top arm is hidden, leaving the left, right and bottom arms.
            SetArm(_armT!, _armTO!, 0, -off, thick, len, PerArm("top", cfg), vis && !hordOnly, cfg, s, outlineT, glow, false);
        }

        private void UpdateOuterLines(CrosshairConfig cfg, double s)
        {
            // Outer lines need both their own switch and ShowCross, so hiding the cross hides them
            // too.
            bool vis = cfg.ShowOuterLines && cfg.ShowCross;
            double len = cfg.OuterLineLength * s, thick = cfg.OuterLineWidth * s;
            double gap = cfg.OuterLineGap * s;
            double outlineT = cfg.ShowOutline ? cfg.OutlineThickness * s : 0;
            var glow = cfg.ShowGlow ? new System.Windows.Media.Effects.DropShadowEffect
            { Color = CrosshairOverlayWindow.Safe(cfg.GlowColor),
              BlurRadius = cfg.GlowRadius * s, ShadowDepth = 0, Opacity = cfg.GlowOpacity } : null;

            double off = gap + len / 2;
            // Same geometry as the main cross, but using the outer length, width, gap and colors,
            // with OuterLineOpacity in place of LineOpacity.
            SetArm(_outerArmR!, _outerArmRO!, off, 0, len, thick, PerArmOuter("right", cfg), vis, cfg, s, outlineT, glow, true, cfg.OuterLineOpacity);
            SetArm(_outerArmL!, _outerArmLO!, -off, 0, len, thick, PerArmOuter("left", cfg), vis, cfg, s, outlineT, glow, true, cfg.OuterLineOpacity);
            SetArm(_outerArmB!, _outerArmBO!, 0, off, thick, len, PerArmOuter("bottom", cfg), vis, cfg, s, outlineT, glow, false, cfg.OuterLineOpacity);
            bool hOnlyO = cfg.TShape;
            SetArm(_outerArmT!, _outerArmTO!, 0, -off, thick, len, PerArmOuter("top", cfg), vis && !hOnlyO, cfg, s, outlineT, glow, false, cfg.OuterLineOpacity);
        }

        /// <summary>
        /// Sizes and places one arm and its outline:
        /// - arm.Margin = outline.Margin = new Thickness(marginX, marginY, -marginX, -marginY)
        /// - Corner radius = Min(Width, Height) / 2 when line ends are rounded
        /// </summary>
        /// <param name="isHorizontal">true = Width is main dim; false = Height is main dim</param>
        private static void SetArm(Rectangle arm, Rectangle outline, double mx, double my,
            double aw, double ah, string color, bool vis, CrosshairConfig cfg, double s,
            double ot, System.Windows.Media.Effects.DropShadowEffect? glow, bool isHorizontal,
            double? opacityOverride = null)
        {
            if (arm is null || outline is null) return;

            arm.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            // The outline shows only when the arm does and ot is above zero, so ot = 0 also serves
            // as the outlines-off signal.
            outline.Visibility = vis && ot > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Hidden arms keep their previous sizes and brushes; they are restyled the next time
            // they are shown.
            if (!vis) return;

            // Main arm
            arm.Width = aw; arm.Height = ah;
            arm.Fill = new SolidColorBrush(CrosshairOverlayWindow.Safe(color));
            // Outer lines pass OuterLineOpacity, while main arms pass nothing and fall back to
            // LineOpacity.
            arm.Opacity = opacityOverride ?? cfg.LineOpacity;
            // Equal and opposite margins keep the layout slot the same size but shift the centered
            // arm by mx and my. For example, mx = 16.5 moves its center 16.5 units right.
            arm.Margin = new Thickness(mx, my, -mx, -my);
            arm.Effect = glow;

            // Per-arm corner radius
            if (cfg.RoundedLineEnds)
            {
                // Half the short side gives fully rounded ends; for example, a 15 × 6 arm gets
                // radius 3.
                double r = Math.Min(aw, ah) / 2.0;
                arm.RadiusX = r; arm.RadiusY = r;
            }
            else { arm.RadiusX = 0; arm.RadiusY = 0; }

            // Dash gap + line width (dash on the line length axis)
            arm.OpacityMask = cfg.DashedLines
                ? CreateDashMask(aw, ah, cfg.DashLength * s, cfg.DashGap * s, isHorizontal)
                : null;

            // Outline uses OutlineThickness for all sides
            outline.Width = aw + ot * 2;
            // The outline grows by ot on every side and shares the arm's center, so it shows as a
            // rim ot wide. For example, ot 3 turns 15 × 6 into 21 × 12.
            outline.Height = ah + ot * 2;
            outline.Fill = new SolidColorBrush(CrosshairOverlayWindow.Safe(cfg.OutlineColor));
            outline.Opacity = cfg.OutlineOpacity;
            outline.Margin = new Thickness(mx, my, -mx, -my);

            // Corner radius on outline
            if (cfg.RoundedLineEnds)
            {
                double r = Math.Min(aw + ot * 2, ah + ot * 2) / 2.0;
                outline.RadiusX = r; outline.RadiusY = r;
            }
            else { outline.RadiusX = 0; outline.RadiusY = 0; }

            // Outline dash mask uses outline dims
            outline.OpacityMask = cfg.DashedLines
                ? CreateDashMask(aw + ot * 2, ah + ot * 2, cfg.DashLength * s, cfg.DashGap * s, isHorizontal)
                : null;
        }

        /// <summary>Build a dash/gap OpacityMask.
        /// <paramref name="isHorizontal"/> true = Width is the main dimension.</summary>
        private static DrawingBrush? CreateDashMask(double totalW, double totalH, double dashLen, double dashGap, bool isHorizontal)
        {
            // A zero or negative dash or gap returns no mask, so the line draws solid even with
            // DashedLines on.
            if (dashLen <= 0d || dashGap <= 0d) return null;
            // One tile covers a dash plus a gap along the main axis and the full size on the other
            // axis; for example, dash 12 and gap 6 give an 18-unit tile.
            var viewport = isHorizontal
                ? new Rect(0, 0, dashLen + dashGap, totalH)
                : new Rect(0, 0, totalW, dashLen + dashGap);
            // Only the first dashLen of each tile is painted; the rest of the tile stays
            // transparent and hides that part of the line.
            var filledRect = isHorizontal
                ? new Rect(0, 0, dashLen, totalH)
                : new Rect(0, 0, totalW, dashLen);
            // Absolute viewport units measure the tile in the shape's own units. The black fill
            // only supplies opaque alpha for the mask.
            var opacityMask = new DrawingBrush
            {
                TileMode = TileMode.Tile,
                Viewport = viewport,
                ViewportUnits = BrushMappingMode.Absolute,
                Drawing = new GeometryDrawing(System.Windows.Media.Brushes.Black, null, new RectangleGeometry(filledRect))
            };
            return opacityMask;
        }

        private void UpdateDot(CrosshairConfig cfg, double s)
        {
            if (_dotPath is null || _dotPathOutline is null) return;
            bool vis = cfg.ShowCenterDot;
            _dotPath.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            // Outline visibility follows ShowOutline directly, unlike the arms, where it comes
            // from the thickness.
            _dotPathOutline.Visibility = vis && cfg.ShowOutline ? Visibility.Visible : Visibility.Collapsed;
            if (!vis) return;

            // A null shape name falls back to "Circle".
            string shape = cfg.CenterDotShape ?? "Circle";
            double size  = cfg.CenterDotSize * s;
            bool ring    = shape == "Ring";

            // Uses the SAME function as the overlay — no geometry drift between preview and overlay.
            var dotGeom  = CrosshairOverlayWindow.CreateDotGeometry(shape, size);
            var dotBrush = new SolidColorBrush(CrosshairOverlayWindow.Safe(cfg.CenterDotColor));
            // A ring is stroked, not filled. Its stroke is outline thickness times zoom, but never
            // below 1; for example, OutlineThickness 0.2 gives max(1, 0.6) = 1.
            double ringStroke  = ring ? Math.Max(1.0, cfg.OutlineThickness * s) : 0;
            // The path is shifted right and down by a quarter of that stroke, using the
            // equal-and-opposite margin pattern. Filled shapes get 0 and stay centered.
            double dotHalfStroke = ringStroke / 4.0;

            _dotPath.Data            = dotGeom;
            _dotPath.Fill            = ring ? System.Windows.Media.Brushes.Transparent : dotBrush;
            _dotPath.Stroke          = ring ? dotBrush : null;
            _dotPath.StrokeThickness = ringStroke;
            _dotPath.Margin          = new Thickness(dotHalfStroke, dotHalfStroke, -dotHalfStroke, -dotHalfStroke);
            _dotPath.Opacity         = cfg.CenterDotOpacity;
            // The glow is a new effect here, separate from the one built for the arms.
            _dotPath.Effect          = cfg.ShowGlow
                ? new System.Windows.Media.Effects.DropShadowEffect
                  { Color = CrosshairOverlayWindow.Safe(cfg.GlowColor),
                    BlurRadius = cfg.GlowRadius * s, ShadowDepth = 0, Opacity = cfg.GlowOpacity }
                : null;

            if (cfg.ShowOutline)
            {
                double ot2 = cfg.OutlineThickness * s;
                // The outline geometry is the same shape with its size value grown by one zoomed
                // outline thickness; for example, size 9 and OutlineThickness 1 give 12 at s = 3.
                // It sits behind the dot, so only the extra edge shows.
                var dotOutGeom  = CrosshairOverlayWindow.CreateDotGeometry(shape, size + ot2);
                var outBrush    = new SolidColorBrush(CrosshairOverlayWindow.Safe(cfg.OutlineColor));
                // A ring outline gets twice the zoomed outline thickness as its stroke, again at
                // least 1, and the same quarter-stroke shift.
                double outerRingStroke = ring ? Math.Max(1.0, cfg.OutlineThickness * 2.0 * s) : 0;
                double outerDotHalf    = outerRingStroke / 4.0;

                _dotPathOutline!.Data            = dotOutGeom;
                _dotPathOutline.Fill            = ring ? System.Windows.Media.Brushes.Transparent : outBrush;
                _dotPathOutline.Stroke          = ring ? outBrush : null;
                _dotPathOutline.StrokeThickness = outerRingStroke;
                _dotPathOutline.Margin          = new Thickness(outerDotHalf, outerDotHalf, -outerDotHalf, -outerDotHalf);
                _dotPathOutline!.Opacity        = cfg.OutlineOpacity;
            }
        }

        private void UpdateCircle(CrosshairConfig cfg, double s)
        {
            if (_circle is null || _circleOutline is null) return;
            bool vis = cfg.ShowCircle;
            _circle.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            _circleOutline.Visibility = vis && cfg.ShowOutline ? Visibility.Visible : Visibility.Collapsed;
            if (!vis) return;

            // Radius and stroke are scaled by the zoom, and the ellipse's box is the diameter, 2r.
            double r = cfg.CircleRadius * s, thick = cfg.CircleThickness * s;
            double outT = cfg.ShowOutline ? cfg.OutlineThickness * s : 0;
            _circle.Width = r * 2; _circle.Height = r * 2;
            _circle.Stroke = new SolidColorBrush(CrosshairOverlayWindow.Safe(cfg.CircleColor));
            _circle.StrokeThickness = thick;
            _circle.Fill = System.Windows.Media.Brushes.Transparent;
            _circle.Opacity = cfg.CircleOpacity;
            // Dash pattern values are multiples of the stroke thickness, so each dash and each gap
            // is two strokes long.
            _circle.StrokeDashArray = cfg.CircleDashed ? [2, 2] : null;
            _circle.Effect = cfg.ShowGlow ? new System.Windows.Media.Effects.DropShadowEffect
            { Color = CrosshairOverlayWindow.Safe(cfg.GlowColor),
              BlurRadius = cfg.GlowRadius * s, ShadowDepth = 0, Opacity = cfg.GlowOpacity } : null;

            // The outline ring widens the circle's stroke by outT on both sides. For example, r
            // 30, thick 6 and outT 3 give outerR = 30 + 3 + 3 = 36, a 72-unit box and a 12-unit
            // stroke.
            double outerR = r + thick / 2 + outT;
            _circleOutline.Width = outerR * 2; _circleOutline.Height = outerR * 2;
            _circleOutline.Stroke = new SolidColorBrush(CrosshairOverlayWindow.Safe(cfg.OutlineColor));
            _circleOutline.StrokeThickness = thick + outT * 2;
            _circleOutline.Fill = System.Windows.Media.Brushes.Transparent;
            _circleOutline.Opacity = cfg.OutlineOpacity;
            _circleOutline.StrokeDashArray = cfg.CircleDashed ? [2, 2] : null;
        }

        private void UpdateInnerCircle(CrosshairConfig cfg, double s)
        {
            if (_innerCircle is null || _innerCircleOutline is null) return;
            bool vis = cfg.ShowInnerCircle;
            _innerCircle.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            _innerCircleOutline.Visibility = vis && cfg.ShowOutline ? Visibility.Visible : Visibility.Collapsed;
            if (!vis) return;

            // Uses the same sizing rules as UpdateCircle, with the inner-circle radius, thickness,
            // color and opacity, and follows the shared CircleDashed switch.
            double r = cfg.InnerCircleRadius * s, thick = cfg.InnerCircleThickness * s;
            double outT = cfg.ShowOutline ? cfg.OutlineThickness * s : 0;
            _innerCircle.Width = r * 2; _innerCircle.Height = r * 2;
            _innerCircle.Stroke = new SolidColorBrush(CrosshairOverlayWindow.Safe(cfg.InnerCircleColor));
            _innerCircle.StrokeThickness = thick;
            _innerCircle.Fill = System.Windows.Media.Brushes.Transparent;
            _innerCircle.Opacity = cfg.InnerCircleOpacity;
            _innerCircle.StrokeDashArray = cfg.CircleDashed ? [2, 2] : null;
            _innerCircle.Effect = cfg.ShowGlow ? new System.Windows.Media.Effects.DropShadowEffect
            { Color = CrosshairOverlayWindow.Safe(cfg.GlowColor),
              BlurRadius = cfg.GlowRadius * s, ShadowDepth = 0, Opacity = cfg.GlowOpacity } : null;

            // The outline ring is sized as for the outer circle: r plus half the stroke plus the
            // outline thickness.
            double outerR = r + thick / 2 + outT;
            _innerCircleOutline.Width = outerR * 2; _innerCircleOutline.Height = outerR * 2;
            _innerCircleOutline.Stroke = new SolidColorBrush(CrosshairOverlayWindow.Safe(cfg.OutlineColor));
            _innerCircleOutline.StrokeThickness = thick + outT * 2;
            _innerCircleOutline.Fill = System.Windows.Media.Brushes.Transparent;
            _innerCircleOutline.Opacity = cfg.OutlineOpacity;
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------
        private static string PerArm(string arm, CrosshairConfig cfg) => cfg.UsePerArmColors ? arm switch { "top" => cfg.TopColor, "bottom" => cfg.BottomColor, "left" => cfg.LeftColor, _ => cfg.RightColor } : cfg.LineColor;
        /// <summary>
        /// With per-arm colors on, both helpers pick a color by arm name, and any name other than
        /// top, bottom or left takes RightColor. With them off, main arms use LineColor and outer
        /// lines use OuterLineColor.
        /// </summary>
        private static string PerArmOuter(string arm, CrosshairConfig cfg) => cfg.UsePerArmColors ? arm switch { "top" => cfg.TopColor, "bottom" => cfg.BottomColor, "left" => cfg.LeftColor, _ => cfg.RightColor } : cfg.OuterLineColor;
    }
}

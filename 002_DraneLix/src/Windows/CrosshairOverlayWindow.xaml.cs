/*
 * Draws a configurable crosshair in a window that covers one monitor and lets mouse input pass
 * through. RenderCrosshair takes a CrosshairConfig and does all the drawing. On its first call,
 * EnsureShapes builds a fixed set of collapsed WPF shapes inside CrosshairGrid. On every call, the
 * Update methods then resize, restyle, move and show or hide those shapes. Each shape is centred
 * in the grid and moved with a symmetric margin, so offsets never change sizes. Dot outlines come
 * from the static geometry builders, and Safe turns every colour string into a Color, falling back
 * to LimeGreen.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using DraneLix.DTO;
using Path = System.Windows.Shapes.Path;

namespace DraneLix.Windows
{
    public partial class CrosshairOverlayWindow : Window
    {
        /// <summary>
        /// Win32 values: the index of the extended window style, and the WS_EX_TRANSPARENT and
        /// WS_EX_TOOLWINDOW bits that OnSourceInitialized ORs into it.
        /// </summary>
        private const int GwlExstyle = -20, WsExTransparent = 0x20, WsExToolwindow = 0x80;

        /// <summary>
        /// Reads and writes window style bits as a 32-bit int; only the extended-style index is
        /// used here.
        /// </summary>
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        /// <summary>
        /// Each visible element is a core shape plus a second, larger shape behind it that forms
        /// its outline; EnsureShapes adds every outline before its core so the core paints on top.
        /// </summary>
        private Path _dotPath, _dotPathOutline;
        private Ellipse _circleOutline, _circle;
        private Ellipse _innerCircleOutline, _innerCircle;
        /// <summary>
        /// Inner cross arms by side (right, left, bottom, top), matched to RightColor, LeftColor
        /// and so on in UpdateCross; the O-suffixed fields are the outline rectangles passed to
        /// SetArm.
        /// </summary>
        private Rectangle _armR, _armL, _armB, _armT;
        private Rectangle _armRO, _armLO, _armBO, _armTO;
        private Rectangle _outerArmR, _outerArmL, _outerArmB, _outerArmT;
        private Rectangle _outerArmRO, _outerArmLO, _outerArmBO, _outerArmTO;
        private Image _customImage;
        /// <summary>
        /// Guards EnsureShapes so the shapes are built and added to CrosshairGrid only once per
        /// window.
        /// </summary>
        private bool _shapesCreated;

        public CrosshairOverlayWindow() => InitializeComponent();

        /// <summary>
        /// Runs once the native handle exists, the earliest point its extended style can be
        /// changed. ORing in the bits keeps the styles WPF already set. The transparent bit, on a
        /// layered window, lets mouse input fall through to windows below. The toolwindow bit keeps
        /// the window off the taskbar.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var h = new WindowInteropHelper(this).Handle;
            int ex = GetWindowLong(h, GwlExstyle);
            SetWindowLong(h, GwlExstyle, ex | WsExTransparent | WsExToolwindow);
        }

        /// <summary>
        /// Sizes the window to cover the chosen monitor; an index out of range is clamped to the
        /// first or last screen. Screen bounds are in device pixels, so each is divided by the DPI
        /// scale of the window's composition target. That scale is 1 before the window has a
        /// presentation source. Example: X 1920 and width 2560 at 150% scale give Left 1280 and
        /// Width about 1706.7.
        /// </summary>
        public void PositionOnMonitor(int monitorIndex)
        {
            var screens = System.Windows.Forms.Screen.AllScreens;
            var b = screens[Math.Clamp(monitorIndex, 0, screens.Length - 1)].Bounds;
            var src = PresentationSource.FromVisual(this);
            double sx = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            double sy = src?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
            Left = b.X / sx; Top = b.Y / sy; Width = b.Width / sx; Height = b.Height / sy;
        }

        // -------------------------------------------------------
        // SHAPES (CREATED ONCE)
        // -------------------------------------------------------
        private void EnsureShapes()
        {
            // The flag is set before anything is built, so later calls return at once.
            if (_shapesCreated) return;
            _shapesCreated = true;
            // Stretch None keeps the picture at its own pixel size; UpdateCustomImage scales it
            // with a render transform instead.
            _customImage = new Image
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Stretch = System.Windows.Media.Stretch.None
            };
            _circleOutline = MkEllipse();
            _circle = MkEllipse();
            _innerCircleOutline = MkEllipse();
            _innerCircle = MkEllipse();
            _armRO = MkRect(); _armLO = MkRect(); _armBO = MkRect(); _armTO = MkRect();
            _armR = MkRect(); _armL = MkRect(); _armB = MkRect(); _armT = MkRect();
            _outerArmRO = MkRect(); _outerArmLO = MkRect(); _outerArmBO = MkRect(); _outerArmTO = MkRect();
            _outerArmR = MkRect(); _outerArmL = MkRect(); _outerArmB = MkRect(); _outerArmT = MkRect();
            _dotPathOutline = new Path { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            _dotPath = new Path { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Visibility = Visibility.Collapsed };

            // The order of adding is the drawing order, with later children painted over earlier
            // ones. The image is at the back, then the outer circle, inner circle, outer arms and
            // inner arms, with the dot on top. Within each group the outlines come first.
            CrosshairGrid.Children.Add(_customImage);
            CrosshairGrid.Children.Add(_circleOutline); CrosshairGrid.Children.Add(_circle);
            CrosshairGrid.Children.Add(_innerCircleOutline); CrosshairGrid.Children.Add(_innerCircle);
            CrosshairGrid.Children.Add(_outerArmRO); CrosshairGrid.Children.Add(_outerArmLO); CrosshairGrid.Children.Add(_outerArmBO); CrosshairGrid.Children.Add(_outerArmTO);
            CrosshairGrid.Children.Add(_outerArmR); CrosshairGrid.Children.Add(_outerArmL); CrosshairGrid.Children.Add(_outerArmB); CrosshairGrid.Children.Add(_outerArmT);
            CrosshairGrid.Children.Add(_armRO); CrosshairGrid.Children.Add(_armLO); CrosshairGrid.Children.Add(_armBO); CrosshairGrid.Children.Add(_armTO);
            CrosshairGrid.Children.Add(_armR); CrosshairGrid.Children.Add(_armL); CrosshairGrid.Children.Add(_armB); CrosshairGrid.Children.Add(_armT);
            CrosshairGrid.Children.Add(_dotPathOutline); CrosshairGrid.Children.Add(_dotPath);
        }

        /// <summary>
        /// Every shape starts centred and collapsed; its Update method gives it a size, moves it by
        /// margin and makes it visible.
        /// </summary>
        private static Ellipse MkEllipse() => new Ellipse { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        private static Rectangle MkRect() => new Rectangle { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Visibility = Visibility.Collapsed };

        /// <summary>
        /// Builds a dot shape inside a square of side 2*radius, centred on (radius, radius), then
        /// lets NormalizeGeometryCenter adjust its position. Circle and Ring share one ellipse,
        /// because UpdateDot tells a ring apart only by how it fills and strokes it. Any other
        /// name, null included, also gets the ellipse.
        /// </summary>
        internal static Geometry CreateDotGeometry(string shape, double radius)
        {
            double r = radius;
            double cx = r;
            double cy = r;

            Geometry geometry;
            switch (shape)
            {
                case "Circle":
                case "Ring":
                    geometry = new EllipseGeometry(new Point(cx, cy), r, r);
                    break;

                // The square fills its slot exactly, so NormalizeGeometryCenter leaves it where it
                // is.
                case "Square":
                    geometry = new RectangleGeometry(new Rect(0, 0, r * 2, r * 2));
                    break;

                case "Diamond":
                    geometry = CreateRotatedRect(r);
                    break;

                case "Triangle":
                    geometry = CreateRegularPolygon(3, r, startAngleDeg: -90, cx: cx, cy: cy);
                    break;

                case "Hexagon":
                    geometry = CreateRegularPolygon(6, r, startAngleDeg: -90, cx: cx, cy: cy);
                    break;

                case "Star":
                    // The star's inner vertices sit at 40% of the outer radius, which sets how
                    // deep its notches are.
                    geometry = CreateStar(5, r, r * 0.4, cx: cx, cy: cy);
                    break;

                case "Plus":
                    geometry = CreatePlusGeometry(r, cx: cx, cy: cy);
                    break;

                case "Cross":
                    geometry = CreateCrossGeometry(r, cx: cx, cy: cy);
                    break;

                default:
                    geometry = new EllipseGeometry(new Point(cx, cy), r, r);
                    break;
            }

            NormalizeGeometryCenter(geometry, cx);
            return geometry;
        }

        /// <summary>
        /// Rotating the 2r square 45 degrees about its centre makes a diamond whose corners lie
        /// r*sqrt(2) from the centre. For r 10 its bounds span about -4.14 to 24.14 on both axes.
        /// NormalizeGeometryCenter then shifts it by about +4.14, so the bounds run from 0 to
        /// 28.28.
        /// </summary>
        private static Geometry CreateRotatedRect(double r)
        {
            var rect = new RectangleGeometry(new Rect(0, 0, r * 2, r * 2));
            rect.Transform = new RotateTransform(45, r, r);
            return rect;
        }

        /// <summary>
        /// Places the vertices evenly on a circle of radius r around (cx, cy), starting at
        /// startAngleDeg. With -90 the first vertex points straight up, since WPF's y axis points
        /// down. Closing the figure adds the last edge back to the start. Example: a triangle with
        /// r 10 centred at (10, 10) has vertices (10, 0), (18.66, 15) and (1.34, 15).
        /// </summary>
        private static PathGeometry CreateRegularPolygon(int sides, double r, double startAngleDeg, double cx, double cy)
        {
            var figure = new PathFigure();
            double startRad = startAngleDeg * Math.PI / 180.0;

            for (int i = 0; i < sides; i++)
            {
                double angle = startRad + (2 * Math.PI * i / sides);
                var pt = new Point(
                    cx + r * Math.Cos(angle),
                    cy + r * Math.Sin(angle));

                if (i == 0)
                    figure.StartPoint = pt;
                else
                    figure.Segments.Add(new LineSegment(pt, isStroked: true));
            }

            figure.IsClosed = true;

            var geo = new PathGeometry();
            geo.Figures.Add(figure);
            return geo;
        }

        private static PathGeometry CreateStar(int points, double outerR, double innerR, double cx, double cy)
        {
            var figure = new PathFigure();

            // Start at top (-90 deg)
            double startRad = -Math.PI / 2;

            // Total vertices = 2 * points (alternating outer/inner)
            int totalVertices = points * 2;

            // Twice as many vertices as points, stepping pi/points each time and switching radius
            // at every vertex. Even indices are outer tips, so 5 points give 10 vertices 36
            // degrees apart.
            for (int i = 0; i < totalVertices; i++)
            {
                double r = (i % 2 == 0) ? outerR : innerR;
                double angle = startRad + Math.PI * i / points;

                var pt = new Point(cx + r * Math.Cos(angle),
                                   cy + r * Math.Sin(angle));

                if (i == 0)
                    figure.StartPoint = pt;
                else
                    figure.Segments.Add(new LineSegment(pt, isStroked: true));
            }

            figure.IsClosed = true;

            var geo = new PathGeometry();
            geo.Figures.Add(figure);
            return geo;
        }

        private static Geometry CreatePlusGeometry(double r, double cx, double cy)
        {
            // Plus = two overlapping rectangles (horizontal + vertical bar)
            // Bar thickness = 35% of total diameter, arm length = full radius
            double barT = r * 0.35;
            // barT is half the bar thickness, so each bar is 0.7r thick and 2r long and centred on
            // (cx, cy); r 10 gives two 20 by 7 bars. The union merges their shared middle into a
            // single region.
            var hBar = new RectangleGeometry(new Rect(cx - r, cy - barT, r * 2, barT * 2));
            var vBar = new RectangleGeometry(new Rect(cx - barT, cy - r, barT * 2, r * 2));
            return new CombinedGeometry(GeometryCombineMode.Union, hBar, vBar);
        }

        private static Geometry CreateCrossGeometry(double r, double cx, double cy)
        {
            // Cross (X) = same shape rotated 45 degrees
            var plus = CreatePlusGeometry(r, cx, cy);
            // The rotation is about (cx, cy), so the X keeps the same centre as the plus; the
            // shape's own Transform is set here and is later extended by NormalizeGeometryCenter.
            plus.Transform = new RotateTransform(45, cx, cy);
            return plus;
        }

        // Shifts geometry by how far its bounding box's right/bottom edges
        // differ from the slot size (2 * visualCenter).
        private static void NormalizeGeometryCenter(Geometry geometry, double visualCenter)
        {
            // Bounds include the geometry's current Transform, so rotated shapes are measured as
            // drawn; an empty geometry is left alone.
            Rect b = geometry.Bounds;
            if (b.IsEmpty) return;

            // dx and dy are how far the right and bottom edges extend past 2*visualCenter;
            // negative values move the shape left or up. Example: the r 10 triangle has right
            // 18.66 and bottom 15, giving a shift of (-1.34, -5). A circle or square ends exactly
            // at 20 and is not moved.
            double dx = b.Right - 2 * visualCenter;
            double dy = b.Bottom - 2 * visualCenter;

            // Differences under 0.001 count as none, so shapes already filling their slot keep
            // their transform unchanged.
            if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001) return;

            var shift = new TranslateTransform(dx, dy);

            Transform existing = geometry.Transform;
            // An existing transform, such as the diamond's or the cross's rotation, is kept and
            // the shift is applied after it; assigning the shift alone would drop the rotation.
            if (existing != null && existing != Transform.Identity)
            {
                var group = new TransformGroup();
                group.Children.Add(existing);
                group.Children.Add(shift);
                geometry.Transform = group;
            }
            else
            {
                geometry.Transform = shift;
            }
        }

        // -------------------------------------------------------
        // RENDER
        // -------------------------------------------------------
        public void RenderCrosshair(CrosshairConfig? cfg)
        {
            // A null config leaves whatever was last drawn unchanged.
            if (cfg == null) return;
            // Shapes must exist before any Update method runs; each of those methods also returns
            // early if its fields are still null.
            EnsureShapes();

            // The scale multiplies every size taken from the config, but not the offsets or the
            // custom image scale.
            double s = cfg.Scale;
            double ox = cfg.OffsetX, oy = cfg.OffsetY;

            ApplyAntiAliasing(cfg);
            ApplyRotation(cfg);
            // These calls only restyle existing shapes. Stacking order was fixed in EnsureShapes,
            // so reordering the calls does not change what draws on top.
            UpdateCustomImage(cfg, ox, oy);
            UpdateCross(cfg, s, ox, oy);
            UpdateOuterLines(cfg, s, ox, oy);
            UpdateDot(cfg, s, ox, oy);
            UpdateCircle(cfg, s, ox, oy);
            UpdateInnerCircle(cfg, s, ox, oy);
        }

        private void ApplyAntiAliasing(CrosshairConfig cfg)
        {
            // With anti-aliasing off, the grid snaps to device pixels and draws aliased edges.
            // With it on, both go back to WPF's default edge handling.
            CrosshairGrid.SnapsToDevicePixels = !cfg.AntiAliasing;
            System.Windows.Media.RenderOptions.SetEdgeMode(CrosshairGrid,
                cfg.AntiAliasing ? System.Windows.Media.EdgeMode.Unspecified : System.Windows.Media.EdgeMode.Aliased);
        }

        private void ApplyRotation(CrosshairConfig cfg)
        {
            // Rotation turns the whole grid about its centre, so every shape and offset rotates
            // together; zero clears the transform instead of keeping a 0-degree one.
            if (cfg.Rotation != 0)
            {
                CrosshairGrid.RenderTransform = new System.Windows.Media.RotateTransform(cfg.Rotation);
                CrosshairGrid.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            else
            {
                CrosshairGrid.RenderTransform = null;
            }
        }

        private void UpdateCustomImage(CrosshairConfig cfg, double ox, double oy)
        {
            if (_customImage == null) return;

            // The image shows only when it is enabled and the path names an existing file;
            // otherwise it is collapsed and nothing else about it is updated.
            bool vis = cfg.UseCustomImage &&
                       !string.IsNullOrEmpty(cfg.CustomImagePath) &&
                       File.Exists(cfg.CustomImagePath);

            _customImage.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            if (!vis) return;

            try
            {
                // Reloads only when the path differs from the one the current bitmap came from, so
                // repeated renders reuse the same bitmap. A file replaced under an unchanged path
                // is not read again.
                if ((_customImage.Source as System.Windows.Media.Imaging.BitmapImage)?.UriSource?.LocalPath != cfg.CustomImagePath)
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // The Uri must be absolute; a relative path throws here, and the catch then
                    // hides the image.
                    bmp.UriSource = new Uri(cfg.CustomImagePath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the file isn't held open
                    // afterwards; freezing makes the bitmap unmodifiable.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    _customImage.Source = bmp;
                }
            }
            catch
            {
                _customImage.Visibility = Visibility.Collapsed;
                return;
            }

            // Scaling is a render transform about the image centre, so layout size is unchanged
            // and the picture stays centred. The margin moves it by (ox, oy), like the other
            // shapes.
            double imgScale = cfg.CustomImageScale;
            _customImage.Opacity = cfg.CustomImageOpacity;
            _customImage.RenderTransform = new System.Windows.Media.ScaleTransform(imgScale, imgScale);
            _customImage.RenderTransformOrigin = new Point(0.5, 0.5);
            _customImage.Margin = new Thickness(ox, oy, -ox, -oy);
        }

        // -------------------------------------------------------
        // CORE ARMS + OUTLINE
        // -------------------------------------------------------
        private void UpdateCross(CrosshairConfig cfg, double s, double ox, double oy)
        {
            bool vis = cfg.ShowCross;
            double len = cfg.LineLength * s;
            double thick = cfg.LineWidth * s;
            double gap = cfg.LineGap * s;
            // Outline thickness is zero when outlines are off, and SetArm uses that zero to hide
            // the outline rectangles.
            double ot = cfg.ShowOutline ? cfg.OutlineThickness * s : 0;

            // With ShadowDepth 0 the shadow sits directly behind the shape and shows as a glow
            // around it; all four arms get this one effect object.
            var glow = cfg.ShowGlow ? new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Safe(cfg.GlowColor),
                BlurRadius = cfg.GlowRadius * s,
                ShadowDepth = 0,
                Opacity = cfg.GlowOpacity
            } : null;

            // mh is the distance from the crosshair centre to each arm's centre, which puts the
            // arm's inner end exactly gap away. Example at scale 1: gap 4 and length 10 give mh 9,
            // so the right arm spans 4 to 14.
            double mh = gap + len / 2;
            // Horizontal arms are len wide and thick high; vertical arms swap the two, and TShape
            // hides only the top arm.
            SetArm(_armR, _armRO, mh, 0, len, thick, cfg.UsePerArmColors ? cfg.RightColor : cfg.LineColor, vis, cfg, s, ot, ox, oy, glow, true);
            SetArm(_armL, _armLO, -mh, 0, len, thick, cfg.UsePerArmColors ? cfg.LeftColor : cfg.LineColor, vis, cfg, s, ot, ox, oy, glow, true);
            SetArm(_armB, _armBO, 0, mh, thick, len, cfg.UsePerArmColors ? cfg.BottomColor : cfg.LineColor, vis, cfg, s, ot, ox, oy, glow, false);
            SetArm(_armT, _armTO, 0, -mh, thick, len, cfg.UsePerArmColors ? cfg.TopColor : cfg.LineColor, vis && !cfg.TShape, cfg, s, ot, ox, oy, glow, false);
        }

        // -------------------------------------------------------
        // OUTER LINES + OUTLINE
        // -------------------------------------------------------
        private void UpdateOuterLines(CrosshairConfig cfg, double s, double ox, double oy)
        {
            // Outer lines also need ShowCross. They follow the same TShape and per-arm colour
            // rules, but pass OuterLineOpacity in place of LineOpacity.
            bool vis = cfg.ShowOuterLines && cfg.ShowCross;
            double len = cfg.OuterLineLength * s;
            double thick = cfg.OuterLineWidth * s;
            double gap = cfg.OuterLineGap * s;
            double ot = cfg.ShowOutline ? cfg.OutlineThickness * s : 0;

            var glow = cfg.ShowGlow ? new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Safe(cfg.GlowColor),
                BlurRadius = cfg.GlowRadius * s,
                ShadowDepth = 0,
                Opacity = cfg.GlowOpacity
            } : null;

            double mh = gap + len / 2;
            SetArm(_outerArmR, _outerArmRO, mh, 0, len, thick, cfg.UsePerArmColors ? cfg.RightColor : cfg.OuterLineColor, vis, cfg, s, ot, ox, oy, glow, true, cfg.OuterLineOpacity);
            SetArm(_outerArmL, _outerArmLO, -mh, 0, len, thick, cfg.UsePerArmColors ? cfg.LeftColor : cfg.OuterLineColor, vis, cfg, s, ot, ox, oy, glow, true, cfg.OuterLineOpacity);
            SetArm(_outerArmB, _outerArmBO, 0, mh, thick, len, cfg.UsePerArmColors ? cfg.BottomColor : cfg.OuterLineColor, vis, cfg, s, ot, ox, oy, glow, false, cfg.OuterLineOpacity);
            SetArm(_outerArmT, _outerArmTO, 0, -mh, thick, len, cfg.UsePerArmColors ? cfg.TopColor : cfg.OuterLineColor, vis && !cfg.TShape, cfg, s, ot, ox, oy, glow, false, cfg.OuterLineOpacity);
        }

        /// <summary>
        /// mx and my are the arm centre's distance from the crosshair centre, before the global
        /// offset; aw and ah are the arm's size. The outline is a second, larger rectangle behind
        /// the arm, not a stroke on it.
        /// </summary>
        private void SetArm(Rectangle arm, Rectangle outline, double mx, double my,
                    double aw, double ah, string color, bool vis, CrosshairConfig cfg,
                    double s, double ot, double ox, double oy,
                    System.Windows.Media.Effects.DropShadowEffect? glow,
                    bool isHorizontal,
                    double? opacityOverride = null)
        {
            if (arm == null || outline == null) return;

            arm.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            // The outline shows only when the arm does and ot is positive, which covers both
            // outlines turned off and a zero thickness.
            outline.Visibility = vis && ot > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (!vis) return;

            arm.Width = aw; arm.Height = ah;
            arm.Fill = new System.Windows.Media.SolidColorBrush(Safe(color));
            arm.Opacity = opacityOverride ?? cfg.LineOpacity;
            // For a centred element, a left margin of m with a right margin of -m keeps the slot
            // width but moves the centre by m; the same holds vertically. Example: mx 9 and ox 5
            // put the arm's centre 14 right of the grid centre.
            arm.Margin = new Thickness(mx + ox, my + oy, -(mx + ox), -(my + oy));
            arm.Effect = glow;

            if (cfg.RoundedLineEnds)
            {
                // Half the shorter side makes fully round ends; a 10 by 2 arm gets a corner radius
                // of 1.
                double rad = Math.Min(aw, ah) / 2;
                arm.RadiusX = rad; arm.RadiusY = rad;
            }
            else
            {
                arm.RadiusX = 0; arm.RadiusY = 0;
            }

            // With dashing off the mask is null and the arm is drawn solid.
            arm.OpacityMask = cfg.DashedLines ? CreateDashMask(aw, ah, cfg.DashLength * s, cfg.DashGap * s, isHorizontal) : null;

            // The outline grows by ot on every side and shares the arm's margin, so it stays
            // centred under the arm and shows as a border ot wide.
            outline.Width = aw + ot * 2; outline.Height = ah + ot * 2;
            outline.Fill = new System.Windows.Media.SolidColorBrush(Safe(cfg.OutlineColor));
            outline.Opacity = cfg.OutlineOpacity;
            outline.Margin = new Thickness(mx + ox, my + oy, -(mx + ox), -(my + oy));

            if (cfg.RoundedLineEnds)
            {
                double rad = Math.Min(aw + ot * 2, ah + ot * 2) / 2;
                outline.RadiusX = rad; outline.RadiusY = rad;
            }
            else
            {
                outline.RadiusX = 0; outline.RadiusY = 0;
            }

            outline.OpacityMask = cfg.DashedLines ? CreateDashMask(aw + ot * 2, ah + ot * 2, cfg.DashLength * s, cfg.DashGap * s, isHorizontal) : null;
        }

        /// <summary>
        /// Returns a DrawingBrush that creates dashed segments along a line.
        /// </summary>
        private static System.Windows.Media.DrawingBrush CreateDashMask(double totalW, double totalH, double dashLen, double dashGap, bool isHorizontal)
        {
            // A dash or gap of zero or less returns no mask, leaving the line solid.
            if (dashLen <= 0 || dashGap <= 0) return null;
            // One tile spans a dash plus a gap along the line and the full size across it; only
            // the dash part is painted. Tiles repeat in absolute units from the element's own
            // edge. Example: dash 3 and gap 2 give a 5-unit cycle with visible stretches at 0–3,
            // 5–8 and so on.
            double cycle = dashLen + dashGap;

            System.Windows.Rect viewport, tileRect;
            if (isHorizontal)
            {
                viewport = new System.Windows.Rect(0, 0, cycle, totalH);
                tileRect = new System.Windows.Rect(0, 0, dashLen, totalH);
            }
            else
            {
                viewport = new System.Windows.Rect(0, 0, totalW, cycle);
                tileRect = new System.Windows.Rect(0, 0, totalW, dashLen);
            }

            // An opacity mask only uses alpha: the black dash rectangles keep the arm visible, and
            // the unpainted gaps hide it.
            var brush = new System.Windows.Media.DrawingBrush
            {
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = viewport,
                ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Drawing = new System.Windows.Media.GeometryDrawing(
                                    System.Windows.Media.Brushes.Black,
                                    null,
                                    new System.Windows.Media.RectangleGeometry(tileRect))
            };
            return brush;
        }

        // -------------------------------------------------------
        // DOT CORE + OUTLINE
        // -------------------------------------------------------
        private void UpdateDot(CrosshairConfig cfg, double s, double ox, double oy)
        {
            if (_dotPath == null || _dotPathOutline == null) return;

            bool vis = cfg.ShowCenterDot;
            _dotPath.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            _dotPathOutline.Visibility = (vis && cfg.ShowOutline) ? Visibility.Visible : Visibility.Collapsed;
            if (!vis) return;

            // A null shape name falls back to Circle; the radius is CenterDotSize times the scale.
            string dotShape = cfg.CenterDotShape ?? "Circle";
            double dotRadius = cfg.CenterDotSize * s;
            bool isRing = dotShape == "Ring";

            var mainGeo = CreateDotGeometry(dotShape, dotRadius);
            var mainBrush = new System.Windows.Media.SolidColorBrush(Safe(cfg.CenterDotColor));
            // Only a ring is stroked, with a transparent fill and a stroke of at least 1; every
            // other shape is filled and has no stroke.
            double mainStroke = isRing ? Math.Max(1.0, cfg.OutlineThickness * s) : 0;
            // Adding stroke/4 to the left and top margins and taking it off the right and bottom
            // shifts the dot by stroke/4 on each axis. A stroke of 2 shifts it by 0.5, and
            // unstroked shapes move only by the offset.
            double mainMarginOffset = mainStroke / 4;

            _dotPath.Data = mainGeo;
            _dotPath.Fill = isRing ? System.Windows.Media.Brushes.Transparent : mainBrush;
            _dotPath.Stroke = isRing ? mainBrush : null;
            _dotPath.StrokeThickness = mainStroke;
            _dotPath.Opacity = cfg.CenterDotOpacity;
            _dotPath.Margin = new Thickness(ox + mainMarginOffset, oy + mainMarginOffset, -ox - mainMarginOffset, -oy - mainMarginOffset);
            _dotPath.Effect = cfg.ShowGlow ? new System.Windows.Media.Effects.DropShadowEffect { Color = Safe(cfg.GlowColor), BlurRadius = cfg.GlowRadius * s, ShadowDepth = 0, Opacity = cfg.GlowOpacity } : null;

            // Outline data is rebuilt only when outlines are on; otherwise its visibility was
            // already collapsed above. It is the same shape with the radius grown by ot, drawn
            // behind the dot; for a ring its stroke is twice the scaled outline thickness, at
            // least 1.
            if (cfg.ShowOutline)
            {
                double ot = cfg.OutlineThickness * s;
                var olGeo = CreateDotGeometry(dotShape, dotRadius + ot);
                var olBrush = new System.Windows.Media.SolidColorBrush(Safe(cfg.OutlineColor));
                double olStroke = isRing ? Math.Max(1.0, cfg.OutlineThickness * 2 * s) : 0;
                double olMarginOffset = olStroke / 4;

                _dotPathOutline.Data = olGeo;
                _dotPathOutline.Fill = isRing ? System.Windows.Media.Brushes.Transparent : olBrush;
                _dotPathOutline.Stroke = isRing ? olBrush : null;
                _dotPathOutline.StrokeThickness = olStroke;
                _dotPathOutline.Opacity = cfg.OutlineOpacity;
                _dotPathOutline.Margin = new Thickness(ox + olMarginOffset, oy + olMarginOffset, -ox - olMarginOffset, -oy - olMarginOffset);
            }
        }

        // -------------------------------------------------------
        // OUTER CIRCLE CORE + OUTLINE
        // -------------------------------------------------------
        private void UpdateCircle(CrosshairConfig cfg, double s, double ox, double oy)
        {
            if (_circle == null || _circleOutline == null) return;

            bool vis = cfg.ShowCircle;
            _circle.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            _circleOutline.Visibility = (vis && cfg.ShowOutline) ? Visibility.Visible : Visibility.Collapsed;
            if (!vis) return;

            // Radius and stroke thickness both scale with s, and ot is zero when outlines are off.
            double r = cfg.CircleRadius * s;
            double ct = cfg.CircleThickness * s;
            double ot = cfg.ShowOutline ? cfg.OutlineThickness * s : 0;

            _circle.Width = r * 2; _circle.Height = r * 2;
            _circle.Stroke = new System.Windows.Media.SolidColorBrush(Safe(cfg.CircleColor));
            _circle.StrokeThickness = ct;
            _circle.Fill = System.Windows.Media.Brushes.Transparent;
            _circle.Opacity = cfg.CircleOpacity;
            _circle.Margin = new Thickness(ox, oy, -ox, -oy);
            // StrokeDashArray values are multiples of the stroke thickness, so {2, 2} gives dashes
            // and gaps each twice the stroke width.
            if (cfg.CircleDashed) { double dash = 2; _circle.StrokeDashArray = new System.Windows.Media.DoubleCollection { dash, dash }; }
            else { _circle.StrokeDashArray = null; }
            _circle.Effect = cfg.ShowGlow ? new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Safe(cfg.GlowColor),
                BlurRadius = cfg.GlowRadius * s,
                ShadowDepth = 0,
                Opacity = cfg.GlowOpacity
            } : null;

            double outerR = r + ct / 2 + ot;   // outer edge of the stroke
            // Example: r 20, ct 2 and ot 1 give outerR 22, so the outline ellipse is 44 across
            // with a stroke of 4.
            _circleOutline.Width = outerR * 2; _circleOutline.Height = outerR * 2;
            _circleOutline.Stroke = new System.Windows.Media.SolidColorBrush(Safe(cfg.OutlineColor));
            // Extra thickness = the outline differential (equal ot on each side of the stroke)
            _circleOutline.StrokeThickness = ct + ot * 2;
            _circleOutline.Fill = System.Windows.Media.Brushes.Transparent;
            _circleOutline.Opacity = cfg.OutlineOpacity;
            _circleOutline.Margin = new Thickness(ox, oy, -ox, -oy);
            if (cfg.CircleDashed) { double dash = 2; _circleOutline.StrokeDashArray = new System.Windows.Media.DoubleCollection { dash, dash }; }
            else { _circleOutline.StrokeDashArray = null; }
        }

        // -------------------------------------------------------
        // INNER CIRCLE CORE + OUTLINE
        // -------------------------------------------------------
        private void UpdateInnerCircle(CrosshairConfig cfg, double s, double ox, double oy)
        {
            if (_innerCircle == null || _innerCircleOutline == null) return;

            bool vis = cfg.ShowInnerCircle;
            _innerCircle.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            _innerCircleOutline.Visibility = (vis && cfg.ShowOutline) ? Visibility.Visible : Visibility.Collapsed;
            if (!vis) return;

            // Mirrors UpdateCircle, using the inner circle's own radius, thickness, colour and
            // opacity.
            double r = cfg.InnerCircleRadius * s;
            double ct = cfg.InnerCircleThickness * s;
            double ot = cfg.ShowOutline ? cfg.OutlineThickness * s : 0;

            _innerCircle.Width = r * 2; _innerCircle.Height = r * 2;
            _innerCircle.Stroke = new System.Windows.Media.SolidColorBrush(Safe(cfg.InnerCircleColor));
            _innerCircle.StrokeThickness = ct;
            _innerCircle.Fill = System.Windows.Media.Brushes.Transparent;
            _innerCircle.Opacity = cfg.InnerCircleOpacity;
            _innerCircle.Margin = new Thickness(ox, oy, -ox, -oy);
            // Dashing here follows the same CircleDashed flag as the outer circle, so the two
            // circles dash together.
            if (cfg.CircleDashed) { _innerCircle.StrokeDashArray = new System.Windows.Media.DoubleCollection { 2, 2 }; }
            else { _innerCircle.StrokeDashArray = null; }
            _innerCircle.Effect = cfg.ShowGlow ? new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Safe(cfg.GlowColor),
                BlurRadius = cfg.GlowRadius * s,
                ShadowDepth = 0,
                Opacity = cfg.GlowOpacity
            } : null;

            double outerR = r + ct / 2 + ot;   // outer edge of the stroke
            _innerCircleOutline.Width = outerR * 2; _innerCircleOutline.Height = outerR * 2;
            _innerCircleOutline.Stroke = new System.Windows.Media.SolidColorBrush(Safe(cfg.OutlineColor));
            _innerCircleOutline.StrokeThickness = ct + ot * 2;
            _innerCircleOutline.Fill = System.Windows.Media.Brushes.Transparent;
            _innerCircleOutline.Opacity = cfg.OutlineOpacity;
            _innerCircleOutline.Margin = new Thickness(ox, oy, -ox, -oy);
            if (cfg.CircleDashed) { _innerCircleOutline.StrokeDashArray = new System.Windows.Media.DoubleCollection { 2, 2 }; }
            else { _innerCircleOutline.StrokeDashArray = null; }
        }

        // -------------------------------------------------------
        // HELPERS
        // -------------------------------------------------------
        internal static System.Windows.Media.Color Safe(string hex)
        {
            try
            {
                // Parses any string WPF's ColorConverter accepts, such as #AARRGGBB or a colour
                // name. A null, empty or unparsable string, or a result that isn't a Color, yields
                // LimeGreen, so bad colour values in the config never throw during rendering.
                var parsed = System.Windows.Media.ColorConverter.ConvertFromString(hex);
                return parsed is System.Windows.Media.Color c ? c : System.Windows.Media.Colors.LimeGreen;
            }
            catch { return System.Windows.Media.Colors.LimeGreen; }
        }
    }
}

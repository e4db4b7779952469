/*
 * Lets the user pick a colour as a hex string through a hue/saturation/value model that is kept in
 * three fields alongside the two-way SelectedColor property. External changes, typed hex text and
 * preset clicks reach the fields through OnSelectedColorChanged and SyncFromHex. Mouse drags on
 * the saturation/value square and the hue bar set the fields directly and publish the result
 * through ApplyFromHsv. UpdateVisuals repaints the brushes, both text boxes and the indicators
 * from the fields, and three flags stop these paths from feeding back into one another.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraneLix.Windows;

namespace DraneLix.Views.MainWindow;

public partial class CrosshairColorPicker : UserControl
{
    /// <summary>
    /// Twenty-five swatch colours, turned into buttons once by BuildPresets in the constructor; a
    /// click writes the entry to SelectedColor exactly as spelled here.
    /// </summary>
    private static readonly string[] Presets =
    {
        "#FFFFFF", "#CCCCCC", "#808080", "#333333", "#000000",
        "#FF0000", "#FF4444", "#FF6600", "#FF9900", "#FFFF00",
        "#00FF00", "#5BCC57", "#00FFAA", "#00FFFF", "#00AAFF",
        "#0066FF", "#0000FF", "#6600FF", "#AA00FF", "#FF00FF",
        "#FF1493", "#FF69B4", "#8B0000", "#006400", "#00008B"
    };

    /// <summary>
    /// Defaults to #5BCC57 and binds two-way by default, so a plain binding in markup receives the
    /// picked colour without stating the binding mode.
    /// </summary>
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(nameof(SelectedColor), typeof(string), typeof(CrosshairColorPicker),
            new FrameworkPropertyMetadata("#5BCC57",
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedColorChanged));

    public string SelectedColor
    {
        get => (string)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public CrosshairColorPicker()
    {
        InitializeComponent();
        BuildPresets();

        // The first sync waits for Loaded so the swatch template is applied when UpdateVisuals
        // looks up its SwatchBorder part; the null fallback matches the metadata default.
        Loaded += (_, _) => SyncFromHex(SelectedColor ?? "#5BCC57");

        PickerPopup.Opened += (_, _) =>
        {
            // Popup content has no layout size until it opens, so UpdateIndicatorPositions would
            // skip both indicators; queuing it at Loaded priority runs it after layout has
            // measured the areas.
            Dispatcher.InvokeAsync(UpdateIndicatorPositions, System.Windows.Threading.DispatcherPriority.Loaded);
        };
    }

    private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CrosshairColorPicker picker) return;
        if (e.NewValue is not string hex) return;
        // During a drag or ApplyFromHsv the fields are already correct, and re-deriving them from
        // hex would reset the hue whenever saturation or value is 0, making the hue jump while
        // dragging toward grey or black.
        if (picker._internalUpdate || picker._svDragging || picker._hueDragging) return;
        picker.SyncFromHex(hex);
    }

    /// <summary>
    /// Hue is in degrees from 0 to 360, saturation and value are from 0 to 1; these fields, not
    /// SelectedColor, drive every redraw.
    /// </summary>
    private double _hue;
    private double _sat = 1.0;
    private double _val = 1.0;
    /// <summary>
    /// Set while UpdateVisuals rewrites the text boxes, so their TextChanged handlers ignore the
    /// programmatic edit.
    /// </summary>
    private bool _suppressHexUpdate;
    private bool _svDragging;
    private bool _hueDragging;
    private bool _internalUpdate;

    private void SyncFromHex(string hex)
    {
        var c = CrosshairOverlayWindow.Safe(hex);
        // Example: #5BCC57 gives r 0.357, g 0.8 and b 0.341, which yields a hue of about 117.9, a
        // saturation of 0.573 and a value of 0.8.
        RgbToHsv(c.R / 255.0, c.G / 255.0, c.B / 255.0, out _hue, out _sat, out _val);
        UpdateVisuals(hex);
    }

    private void UpdateVisuals(string? hexOverride = null)
    {
        var rgb = HsvToRgb(_hue, _sat, _val);
        // A caller's hex is kept as given, so a typed "#333" stays as typed instead of being
        // replaced by its six-digit round trip.
        string hex = hexOverride ?? $"#{rgb.r:X2}{rgb.g:X2}{rgb.b:X2}";
        var c = CrosshairOverlayWindow.Safe(hex);

        // The square's background is the pure hue at full saturation and value; hue 120 gives (0,
        // 255, 0).
        var hueRgb = HsvToRgb(_hue, 1, 1);
        HueBackground.Fill = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(hueRgb.r, hueRgb.g, hueRgb.b));

        var selectedBrush = new System.Windows.Media.SolidColorBrush(c);
        SwatchToggle.Background = selectedBrush;
        PreviewSwatch.Background = selectedBrush;

        // The swatch template may draw its own border that ignores the button's Background, so it
        // is painted directly when present.
        if (SwatchToggle.Template?.FindName("SwatchBorder", SwatchToggle) is Border sb)
            sb.Background = selectedBrush;

        _suppressHexUpdate = true;
        // Text is only assigned when it differs, which avoids resetting the caret of a box the
        // user is typing in.
        if (HexInput.Text != hex)
            HexInput.Text = hex;
        if (PopupHexInput.Text != hex)
            PopupHexInput.Text = hex;
        _suppressHexUpdate = false;

        UpdateIndicatorPositions();
    }

    private void UpdateIndicatorPositions()
    {
        if (SvArea.ActualWidth > 0 && SvArea.ActualHeight > 0)
        {
            // The offset of 7 and the clamp to [-3, width - 11] keep the marker partly inside;
            // with a width of 200 and a saturation of 1, x is 193 and is clamped to 189.
            double x = _sat * SvArea.ActualWidth - 7;
            double y = (1.0 - _val) * SvArea.ActualHeight - 7;
            Canvas.SetLeft(SvIndicator, Math.Clamp(x, -3, SvArea.ActualWidth - 11));
            Canvas.SetTop(SvIndicator, Math.Clamp(y, -3, SvArea.ActualHeight - 11));
        }

        if (HueBar.ActualWidth > 0)
        {
            // Example: hue 180 on a 300-wide bar gives 150 - 3 = 147.
            double x = _hue / 360.0 * HueBar.ActualWidth - 3;
            Canvas.SetLeft(HueIndicator, Math.Clamp(x, 0, HueBar.ActualWidth - 6));
        }
    }

    private void ApplyFromHsv()
    {
        // Tells OnSelectedColorChanged to skip the re-sync that the assignment below triggers; the
        // finally block clears the flag even if a setter throws.
        _internalUpdate = true;
        try
        {
            var rgb = HsvToRgb(_hue, _sat, _val);
            string hex = $"#{rgb.r:X2}{rgb.g:X2}{rgb.b:X2}";
            UpdateVisuals(hex);
            if (SelectedColor != hex) SelectedColor = hex;
        }
        finally
        {
            _internalUpdate = false;
        }
    }

    private void SvArea_MouseDown(object? sender, MouseButtonEventArgs e)
    {
        _svDragging = true;
        // Capture keeps MouseMove arriving when the pointer leaves the square mid-drag, until
        // MouseUp releases it.
        SvArea.CaptureMouse();
        UpdateSvFromMouse(e.GetPosition(SvArea));
    }

    private void SvArea_MouseMove(object? sender, MouseEventArgs e)
    {
        if (!_svDragging) return;
        UpdateSvFromMouse(e.GetPosition(SvArea));
    }

    private void SvArea_MouseUp(object? sender, MouseButtonEventArgs e)
    {
        _svDragging = false;
        SvArea.ReleaseMouseCapture();
    }

    private void UpdateSvFromMouse(Point pos)
    {
        // Clicking at x 50 and y 150 on a 200-by-200 square gives a saturation of 0.25 and a value
        // of 0.25; the clamp bounds drag positions outside the area.
        _sat = Math.Clamp(pos.X / SvArea.ActualWidth, 0, 1);
        _val = Math.Clamp(1.0 - pos.Y / SvArea.ActualHeight, 0, 1);
        ApplyFromHsv();
    }

    private void HueBar_MouseDown(object? sender, MouseButtonEventArgs e)
    {
        _hueDragging = true;
        HueBar.CaptureMouse();
        UpdateHueFromMouse(e.GetPosition(HueBar));
    }

    private void HueBar_MouseMove(object? sender, MouseEventArgs e)
    {
        if (!_hueDragging) return;
        UpdateHueFromMouse(e.GetPosition(HueBar));
    }

    private void HueBar_MouseUp(object? sender, MouseButtonEventArgs e)
    {
        _hueDragging = false;
        HueBar.ReleaseMouseCapture();
    }

    private void UpdateHueFromMouse(Point pos)
    {
        // Position is clamped before scaling, so hue stays within 0 to 360; 360 maps back to red
        // in HsvToRgb.
        _hue = Math.Clamp(pos.X / HueBar.ActualWidth, 0, 1) * 360;
        ApplyFromHsv();
    }

    private void HexInput_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressHexUpdate || _internalUpdate) return;
        var txt = HexInput.Text?.Trim() ?? "";
        if (!IsValidHex(txt)) return;
        // The assignment re-enters SyncFromHex with the typed text, which writes identical text
        // back; the flag keeps that echo from re-entering here.
        _suppressHexUpdate = true;
        SelectedColor = txt;
        _suppressHexUpdate = false;
    }

    private void PopupHex_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressHexUpdate || _internalUpdate) return;
        var txt = PopupHexInput.Text?.Trim() ?? "";
        if (!IsValidHex(txt)) return;
        _suppressHexUpdate = true;
        SelectedColor = txt;
        _suppressHexUpdate = false;
    }

    /// <summary>
    /// Accepts #RGB or #RRGGBB in either case; "#5bcc57" passes, while "5BCC57" and "#5BCC5" fail.
    /// </summary>
    private static bool IsValidHex(string s) =>
        (s.Length == 4 || s.Length == 7) && s.StartsWith('#') &&
        s[1..].All(c => "0123456789ABCDEFabcdef".Contains(c));

    private void BuildPresets()
    {
        foreach (var hex in Presets)
        {
            var button = new System.Windows.Controls.Button
            {
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            var border = new System.Windows.Controls.Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(3),
                Background = new System.Windows.Media.SolidColorBrush(
                    CrosshairOverlayWindow.Safe(hex)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    CrosshairOverlayWindow.Safe("#333")),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 3, 3),
                ToolTip = hex,
            };
            // The Border only carries settings that the template factory copies; it never enters
            // the visual tree itself.
            button.Template = CreatePresetButtonTemplate(border);
            string capturedHex = hex;
            button.Click += (_, _) => SelectedColor = capturedHex;
            PresetPanel.Children.Add(button);
        }
    }

    private static System.Windows.Controls.ControlTemplate CreatePresetButtonTemplate(
        System.Windows.Controls.Border border)
    {
        // Each template gets its own factory, so every preset button renders a border with its own
        // colour.
        var factory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        factory.SetValue(System.Windows.Controls.Border.WidthProperty, border.Width);
        factory.SetValue(System.Windows.Controls.Border.HeightProperty, border.Height);
        factory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, border.CornerRadius);
        factory.SetValue(System.Windows.Controls.Border.BackgroundProperty, border.Background);
        factory.SetValue(System.Windows.Controls.Border.BorderBrushProperty, border.BorderBrush);
        factory.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, border.BorderThickness);
        factory.SetValue(System.Windows.Controls.Border.MarginProperty, border.Margin);
        factory.SetValue(System.Windows.Controls.Border.ToolTipProperty, border.ToolTip);

        var trigger = new System.Windows.Trigger
        {
            Property = System.Windows.UIElement.IsMouseOverProperty,
            Value = true
        };
        trigger.Setters.Add(new System.Windows.Setter(
            System.Windows.Controls.Border.BorderBrushProperty,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)));

        var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button))
        {
            VisualTree = factory
        };
        template.Triggers.Add(trigger);
        return template;
    }

    private static void RgbToHsv(double r, double g, double b, out double h, out double s, out double v)
    {
        double max = Math.Max(r, Math.Max(g, b));
        double min = Math.Min(r, Math.Min(g, b));
        double delta = max - min;

        v = max;
        // Black has max 0, so saturation is forced to 0 instead of dividing by zero.
        s = max == 0 ? 0 : delta / max;

        double hu;
        // The hue sector comes from which channel is largest; for #5BCC57 green wins, giving 60 ×
        // ((0.341 - 0.357) / 0.459 + 2) ≈ 117.9.
        if (delta == 0) hu = 0;
        else if (max == r) hu = 60 * (((g - b) / delta) % 6);
        else if (max == g) hu = 60 * (((b - r) / delta) + 2);
        else hu = 60 * (((r - g) / delta) + 4);

        // C# % keeps the sign, so magenta (r 1, g 0, b 1) first gives -60 and becomes 300 here.
        if (hu < 0) hu += 360;
        h = hu;
    }

    private static (byte r, byte g, byte b) HsvToRgb(double h, double s, double v)
    {
        double c = v * s;
        double x = c * (1 - Math.Abs((h / 60) % 2 - 1));
        double m = v - c;

        double r, g, b;
        // The modulo folds hue 360 into sector 0; there x is 0, so the result is pure red, the
        // same as hue 0.
        int hi = (int)(h / 60) % 6;
        switch (hi)
        {
            case 0: r = c; g = x; b = 0; break;
            case 1: r = x; g = c; b = 0; break;
            case 2: r = 0; g = c; b = x; break;
            case 3: r = 0; g = x; b = c; break;
            case 4: r = x; g = 0; b = c; break;
            default: r = c; g = 0; b = x; break;
        }

        // Casting truncates, so a channel of 0.5 gives 127.5 and becomes 127.
        return ((byte)Math.Clamp((r + m) * 255, 0, 255),
                (byte)Math.Clamp((g + m) * 255, 0, 255),
                (byte)Math.Clamp((b + m) * 255, 0, 255));
    }
}

/*
 * Helpers that build WPF brushes, text blocks, pill badges, two-column rows and cards in code,
 * plus small animation and time-formatting utilities. Colors are given as hex strings parsed by
 * ColorConverter, so a malformed string throws at the call. Every helper returns a new element or
 * brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VelmeTix;

/// <summary>Builds the frosted-glass look.</summary>
public static class Ui
{
    public static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    public static SolidColorBrush B(string hex) => new(C(hex));
    public static LinearGradientBrush G(params string[] colors) => Grad(false, colors);

    public static LinearGradientBrush Grad(bool vertical, params string[] colors)
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = vertical ? new Point(0, 1) : new Point(1, 0) };
        int n = Math.Max(1, colors.Length - 1);
        // Stops are evenly spaced: three colors give n = 2 and offsets 0, 0.5 and 1; a single
        // color gives n = 1 through Max and one stop at 0.
        for (int i = 0; i < colors.Length; i++) b.GradientStops.Add(new GradientStop(C(colors[i]), (double)i / n));
        return b;
    }

    /// <summary>
    /// A shadow depth of 0 centers the shadow on the element, so it spreads evenly on all sides.
    /// </summary>
    public static DropShadowEffect Glow(string hex, double blur = 16, double opacity = 0.8) =>
        new() { Color = C(hex), BlurRadius = blur, ShadowDepth = 0, Opacity = opacity };

    public static TextBlock T(string text, double size = 13, string color = "#E6EAF5", bool bold = false)
    {
        // Null text becomes empty, and text too long for its width ends in an ellipsis.
        var t = new TextBlock { Text = text ?? "", FontSize = size, Foreground = B(color), TextTrimming = TextTrimming.CharacterEllipsis };
        if (bold) t.FontWeight = FontWeights.SemiBold;
        return t;
    }

    public static Border Pill(string text, string bg, string fg) =>
        new()
        {
            Background = B(bg), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Child = T(text, 11, fg, true),
        };

    /// <summary>
    /// An unknown tone throws KeyNotFoundException; the six keys form three pairs that share
    /// colors.
    /// </summary>
    public static Border TonePill(string text, string tone) => Pill(text, Tone[tone].Item1, Tone[tone].Item2);

    public static readonly Dictionary<string, (string, string)> Tone = new()
    {
        ["on"] = ("#0F3B2E", "#4ADE80"), ["ok"] = ("#0F3B2E", "#4ADE80"),
        ["off"] = ("#3B1219", "#F87171"), ["bad"] = ("#3B1219", "#F87171"),
        ["mid"] = ("#3A2A0A", "#FBBF24"), ["warn"] = ("#3A2A0A", "#FBBF24"),
    };

    /// <summary>
    /// The left element fills the star-sized first column; the right one takes only the width it
    /// needs.
    /// </summary>
    public static Grid Row(FrameworkElement left, FrameworkElement right)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        left.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(right, 1);
        g.Children.Add(left);
        g.Children.Add(right);
        return g;
    }

    public static Border ListCard(UIElement child) =>
        new()
        {
            Background = B("#0D1222"), BorderBrush = B("#1F2940"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8),
            Child = child,
        };

    public static void Animate(IAnimatable target, DependencyProperty prop, double from, double to, int ms)
    {
        var a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        // Starting an animation replaces any animation already running on that property.
        target.BeginAnimation(prop, a);
    }

    public static string Ago(DateTime? t)
    {
        if (t == null) return "never";
        var d = DateTime.Now - t.Value;
        // A future time gives a negative span and so also reads "just now".
        if (d.TotalMinutes < 1) return "just now";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min ago";
        // Buckets by elapsed time: 90 minutes gives "1 h ago" and 30 hours gives "yesterday".
        if (d.TotalDays < 1) return $"{(int)d.TotalHours} h ago";
        if (d.TotalDays < 2) return "yesterday";
        return $"{(int)d.TotalDays} days ago";
    }

    /// <summary>
    /// Switches format at one hour: 75 minutes gives "1h 15m", 95 seconds gives "1m 35s".
    /// </summary>
    public static string Dur(TimeSpan d) => d.TotalHours >= 1 ? $"{(int)d.TotalHours}h {d.Minutes:00}m" : $"{(int)d.TotalMinutes}m {d.Seconds:00}s";

    public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}

/*
 * Builds the app's theme brushes and colours on demand from two static settings, Accent and Dark.
 * Each brush property returns a new brush for whichever theme is active when it is read. Argb,
 * Solid, WithAlpha and Mix turn packed integers or a base colour into Windows.UI colours, and Hex
 * turns user text into a colour for the accent, tag chips and HexBrush. ApplyAccent copies Accent
 * into the application resource dictionary under the keys standard controls use, so it has to run
 * again after Accent or Dark changes. TagColors maps a typed colour or a swatch name to a well and
 * dot brush pair.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Breeze.Views;

internal static class Theme
{
    /// <summary>
    /// Parsed once when the type initialises; setting it later changes AccentBrush and AccentText
    /// on their next read, but control resources keep the old colour until ApplyAccent runs.
    /// </summary>
    public static Windows.UI.Color Accent { get; set; } = Hex("#4285f4")!.Value;

    /// <summary>
    /// Read at call time by every brush property and by ApplyAccent, so brushes fetched before a
    /// change keep the old theme's colour.
    /// </summary>
    public static bool Dark { get; set; }

    // Packed 0xAARRGGBB values, one for each theme; pick the set.
    private static Brush Argb(uint light, uint dark)
    {
        // Each shift moves one channel into the low byte and the byte cast drops the rest, so
        // 0xE4000000 gives alpha 0xE4 with black RGB.
        var c = Dark ? dark : light;
        return new SolidColorBrush(Windows.UI.Color.FromArgb(
            (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c));
    }

    public static Brush Ink => Argb(0xE4000000, 0xFFFFFFFF);
    public static Brush Secondary => Argb(0x9E000000, 0xC5FFFFFF);
    public static Brush Placeholder => Argb(0x72000000, 0x87FFFFFF);
    public static Brush Border => Argb(0x0F000000, 0x12FFFFFF);
    public static Brush Divider => Argb(0x0F000000, 0x15FFFFFF);
    public static Brush Field => Argb(0xB3FFFFFF, 0x0FFFFFFF);
    public static Brush Band => Argb(0xB3FFFFFF, 0x0DFFFFFF);
    public static Brush BandEdge => Argb(0x0F000000, 0x19000000);
    public static Brush Fill => Argb(0x09000000, 0x0FFFFFFF);
    /// <summary>
    /// These entries use Solid, so they are fully opaque, unlike the translucent Argb pairs around
    /// them.
    /// </summary>
    public static Brush Muted => Solid(Dark ? 0x55545E : 0xC9C6D6);
    public static Brush Place => Argb(0x9E000000, 0xC5FFFFFF);
    public static Brush PlaceRest => Argb(0x72000000, 0x87FFFFFF);
    public static Brush Recording => Solid(0xFF2D55);
    public static Brush Critical => Solid(Dark ? 0xFF99A4 : 0xC42B1C);
    /// <summary>
    /// The same two colours as Critical, returned as a Color for callers that need a colour rather
    /// than a brush.
    /// </summary>
    public static Windows.UI.Color CriticalFill => Dark
        ? Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x99, 0xA4)   // #FF99A4
        : Windows.UI.Color.FromArgb(0xFF, 0xC4, 0x2B, 0x1C);  // #C42B1C
    public static Brush Highlight => Solid(Dark ? 0x5C4A12 : 0xFDF0C8);
    public static Brush Warning => Solid(Dark ? 0xFCE100 : 0x9D5D00);
    public static Brush White => new SolidColorBrush(Microsoft.UI.Colors.White);
    public static Brush Clear => new SolidColorBrush(Microsoft.UI.Colors.Transparent);

    // The user's accent color; the theme's SystemAccent* resources follow it
    // through ApplyAccent.
    public static Brush AccentBrush => new SolidColorBrush(Accent);

    // Foreground flipped for contrast: the accent itself lifted a little
    // toward white on dark backgrounds, deepened a little on light ones.
    public static Brush AccentText => new SolidColorBrush(Dark
        ? Mix(Accent, Microsoft.UI.Colors.White, 0.35)
        : Mix(Accent, Microsoft.UI.Colors.Black, 0.12));
    /// <summary>
    /// Alpha 0.12 rounds to 31 of 255, giving a faint accent wash.
    /// </summary>
    public static Brush AccentSoft => new SolidColorBrush(WithAlpha(Accent, 0.12));

    public static Brush WelcomeShape => Argb(0x0F000000, 0x15FFFFFF);
    public static Brush WelcomeCard => Solid(Dark ? 0x2B2B2B : 0xFFFFFF);

    /// <summary>
    /// Looked up in the application resources on every read, not cached.
    /// </summary>
    public static FontFamily Icons => (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"];

    /// <summary>
    /// Only the low 24 bits are used and alpha is forced to 0xFF, so 0xFF2D55 gives red 0xFF, green
    /// 0x2D, blue 0x55.
    /// </summary>
    public static Brush Solid(int rgb) => new SolidColorBrush(Windows.UI.Color.FromArgb(
        0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    /// <summary>
    /// Alpha is scaled to 0–255 and rounded to even, so 0.9 gives 230 and 0.75 gives 191; RGB is
    /// kept.
    /// </summary>
    public static Windows.UI.Color WithAlpha(Windows.UI.Color color, double alpha) =>
        Windows.UI.Color.FromArgb((byte)Math.Round(alpha * 255), color.R, color.G, color.B);

    /// <summary>
    /// Moves each channel a fraction of the way toward the second colour and always returns an
    /// opaque result; for red 0x42 (66) toward white at 0.2 the result is 66 + 189 × 0.2 = 103.8,
    /// rounded to 104.
    /// </summary>
    public static Windows.UI.Color Mix(Windows.UI.Color color, Windows.UI.Color with, double amount) =>
        Windows.UI.Color.FromArgb(
            255,
            (byte)Math.Round(color.R + (with.R - color.R) * amount),
            (byte)Math.Round(color.G + (with.G - color.G) * amount),
            (byte)Math.Round(color.B + (with.B - color.B) * amount));

    /// <summary>
    /// Overwrites app-wide resources, so controls that resolve these keys after the call pick up
    /// the new accent.
    /// </summary>
    public static void ApplyAccent()
    {
        var resources = Application.Current.Resources;
        var accent = Accent;
        var white = Microsoft.UI.Colors.White;
        var black = Microsoft.UI.Colors.Black;

        // The three Light steps mix the accent 20, 40 and 60 percent toward white, and the three
        // Dark steps mix it 12, 25 and 40 percent toward black.
        resources["SystemAccentColor"] = accent;
        resources["SystemAccentColorLight1"] = Mix(accent, white, 0.2);
        resources["SystemAccentColorLight2"] = Mix(accent, white, 0.4);
        resources["SystemAccentColorLight3"] = Mix(accent, white, 0.6);
        resources["SystemAccentColorDark1"] = Mix(accent, black, 0.12);
        resources["SystemAccentColorDark2"] = Mix(accent, black, 0.25);
        resources["SystemAccentColorDark3"] = Mix(accent, black, 0.4);

        // One brush instance per state is shared by every key in the matching list below, so rest,
        // hover and pressed states differ only by the alpha of 1, 0.9 or 0.8.
        var accentBrush = new SolidColorBrush(accent);
        var accentPointerBrush = new SolidColorBrush(WithAlpha(accent, 0.9));
        var accentPressedBrush = new SolidColorBrush(WithAlpha(accent, 0.8));
        var onAccentBrush = new SolidColorBrush(white);
        var onAccentSecondaryBrush = new SolidColorBrush(WithAlpha(white, 0.75));

        // Keys for accent-filled parts at rest.
        foreach (var key in new[]
        {
            "AccentFillColorDefaultBrush",
            "AccentButtonBackground",
            "ToggleSwitchFillOn",
            "CheckBoxCheckBackgroundFillChecked",
            "CheckBoxCheckBackgroundStrokeChecked",
            "RadioButtonOuterEllipseCheckedFill",
            "RadioButtonOuterEllipseCheckedStroke",
            "ListViewItemSelectionIndicatorBrush",
            "ProgressRingForegroundThemeBrush",
            "SelectorBarSelectionIndicatorBrush",
            "PipsPagerSelectionIndicatorForeground",
            "CalendarViewSelectedBorderBrush",
            "CalendarViewTodayBackground",
            "SliderTrackValueFill",
            "TextControlSelectionHighlightColor",
            "SystemControlHighlightAccentBrush",
            "AccentAcrylicBackgroundFillColorDefaultBrush",
            "ToggleButtonBackgroundChecked",
            "ListViewItemCheckBoxSelectedBrush",
        })
        {
            resources[key] = accentBrush;
        }

        foreach (var key in new[]
        {
            "AccentFillColorSecondaryBrush",
            "AccentButtonBackgroundPointerOver",
            "ToggleSwitchFillOnPointerOver",
            "CheckBoxCheckBackgroundFillCheckedPointerOver",
            "CheckBoxCheckBackgroundStrokeCheckedPointerOver",
            "RadioButtonOuterEllipseCheckedFillPointerOver",
            "RadioButtonOuterEllipseCheckedStrokePointerOver",
            "ListViewItemSelectionIndicatorPointerOverBrush",
            "CalendarViewSelectedHoverBorderBrush",
            "ToggleButtonBackgroundCheckedPointerOver",
            "ListViewItemCheckBoxSelectedPointerOverBrush",
        })
        {
            resources[key] = accentPointerBrush;
        }

        foreach (var key in new[]
        {
            "AccentFillColorTertiaryBrush",
            "AccentButtonBackgroundPressed",
            "ToggleSwitchFillOnPressed",
            "CheckBoxCheckBackgroundFillCheckedPressed",
            "CheckBoxCheckBackgroundStrokeCheckedPressed",
            "RadioButtonOuterEllipseCheckedFillPressed",
            "RadioButtonOuterEllipseCheckedStrokePressed",
            "ListViewItemSelectionIndicatorPressedBrush",
            "CalendarViewSelectedPressedBorderBrush",
            "ToggleButtonBackgroundCheckedPressed",
            "ListViewItemCheckBoxSelectedPressedBrush",
        })
        {
            resources[key] = accentPressedBrush;
        }

        // Text and glyphs drawn on top of an accent fill stay plain white whatever the accent is.
        foreach (var key in new[]
        {
            "TextOnAccentFillColorPrimaryBrush",
            "AccentButtonForeground",
            "AccentButtonForegroundPointerOver",
            "AccentButtonForegroundPressed",
            "CheckBoxCheckGlyphForegroundChecked",
            "CheckBoxCheckGlyphForegroundCheckedPointerOver",
            "CheckBoxCheckGlyphForegroundCheckedPressed",
            "ToggleSwitchKnobFillOn",
            "ToggleSwitchKnobFillOnPointerOver",
            "ToggleSwitchKnobFillOnPressed",
            "ToggleButtonForegroundChecked",
            "ToggleButtonForegroundCheckedPointerOver",
            "ToggleButtonForegroundCheckedPressed",
            "CalendarViewTodayForeground",
            "ListViewItemCheckBrush",
        })
        {
            resources[key] = onAccentBrush;
        }

        resources["TextOnAccentFillColorSecondaryBrush"] = onAccentSecondaryBrush;

        // Read here so the hyperlink and accent-text keys follow the Dark value at the time of the
        // call.
        var accentTextBrush = AccentText;
        foreach (var key in new[]
        {
            "AccentTextFillColorPrimaryBrush",
            "AccentTextFillColorSecondaryBrush",
            "AccentTextFillColorTertiaryBrush",
            "HyperlinkButtonForeground",
            "HyperlinkButtonForegroundPointerOver",
            "HyperlinkForeground",
            "CalendarViewSelectedForeground",
        })
        {
            resources[key] = accentTextBrush;
        }

        // Absolute mapping across a two-pixel span, flipped vertically by the transform, drives
        // the focused text box border.
        var focusBorderBrush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 2),
            RelativeTransform = new ScaleTransform { ScaleY = -1, CenterY = 0.5 },
        };
        // The first stop uses the accent, lifted 35 percent toward white in dark mode; the second
        // stop is the faint neutral edge colour.
        focusBorderBrush.GradientStops.Add(new GradientStop
        {
            Offset = 1,
            Color = Dark ? Mix(accent, white, 0.35) : accent,
        });
        focusBorderBrush.GradientStops.Add(new GradientStop
        {
            Offset = 1,
            Color = Dark
                ? Windows.UI.Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF)
                : Windows.UI.Color.FromArgb(0x0F, 0x00, 0x00, 0x00),
        });
        resources["TextControlElevationBorderFocusedBrush"] = focusBorderBrush;
    }

    // Colour as the user wrote it: #rrggbb or an rgb()/rgba() from an exported
    // theme. Alpha is dropped.
    public static Windows.UI.Color? Hex(string? text)
    {
        // Null, empty or all-whitespace input returns null before any parsing.
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        // The rgb test ignores case, so RGB( and rgba( both take this path.
        if (text.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            var parts = new List<double>();
            // Splitting on the brackets, commas, spaces and the letters r, g, b and a strips the
            // function name, so rgba(10, 20, 30, 0.5) yields the numbers 10, 20, 30 and 0.5.
            foreach (var piece in text.Split(['(', ')', ',', ' ', 'r', 'g', 'b', 'a'], StringSplitOptions.RemoveEmptyEntries))
                if (double.TryParse(piece, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out var n)) parts.Add(n);
            // Pieces that fail to parse are skipped, and fewer than three numbers gives null.
            if (parts.Count < 3) return null;
            // Only the first three numbers are used, so a fourth alpha value is ignored and the
            // result is opaque.
            return Windows.UI.Color.FromArgb(255, (byte)parts[0], (byte)parts[1], (byte)parts[2]);
        }
        // The leading hash is optional, so 4285f4 and #4285f4 parse the same.
        var digits = text.StartsWith('#') ? text[1..] : text;
        // Only the six-digit form is accepted; three- or eight-digit hex gives null.
        if (digits.Length != 6) return null;
        if (!uint.TryParse(digits, System.Globalization.NumberStyles.HexNumber,
                           System.Globalization.CultureInfo.InvariantCulture, out var v)) return null;
        // For #4285f4 the value 0x4285F4 splits into red 0x42, green 0x85 and blue 0xF4.
        return Windows.UI.Color.FromArgb(255, (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    public static Brush? HexBrush(string? text)
    {
        var c = Hex(text);
        // Null input or text that does not parse gives no brush rather than a default.
        return c is { } value ? new SolidColorBrush(value) : null;
    }

    /// <summary>
    /// Every entry is six-digit hex that Hex accepts.
    /// </summary>
    public static readonly string[] TaskColors =
    [
        "#ef4444", "#f97316", "#d97706", "#eab308", "#84cc16",
        "#22c55e", "#10b981", "#14b8a6", "#06b6d4", "#0ea5e9",
        "#3b82f6", "#6366f1", "#8b5cf6", "#a855f7", "#c026d3",
        "#ec4899", "#e11d48", "#78716c",
    ];

    // The named swatches carry fixed palette values, so a chip drawn
    // from one reads the same in every theme. Colours a writer typed by hand
    // come back through Hex and are drawn to a fixed rule instead.
    public static (Brush Well, Brush Dot) TagColors(string? name)
    {
        // This test is case-sensitive, unlike Hex, so text starting with RGB in capitals skips
        // this branch and falls through to the name lookup; a parsed colour becomes an 18 percent
        // wash with Ink as the dot.
        if (name is { } text && (text.StartsWith('#') || text.StartsWith("rgb")) && Hex(text) is { } color)
            return (new SolidColorBrush(WithAlpha(color, 0.18)), Ink);

        (int Well, int Dot) entry = new Dictionary<string, (int, int)>
        {
            // Each pair is a light well and a darker dot, written as packed RGB for Solid; grey
            // and gray share a value.
            ["blue"] = (0xDBEAFE, 0x1D4ED8),
            ["green"] = (0xDCFCE7, 0x15803D),
            ["red"] = (0xFEE2E2, 0xB91C1C),
            ["yellow"] = (0xFEF9C3, 0xA16207),
            ["orange"] = (0xFFEDD5, 0xC2410C),
            ["purple"] = (0xF3E8FF, 0x7E22CE),
            ["pink"] = (0xFCE7F3, 0xBE185D),
            ["indigo"] = (0xE0E7FF, 0x4338CA),
            ["cyan"] = (0xCFFAFE, 0x0E7490),
            ["teal"] = (0xCCFBF1, 0x0F766E),
            ["lime"] = (0xECFCCB, 0x4D7C0F),
            ["grey"] = (0xF1F0F6, 0x55535F),
            ["gray"] = (0xF1F0F6, 0x55535F),
        }.GetValueOrDefault((name ?? "").ToLowerInvariant(), (0xF1F0F6, 0x55535F));
        // Names are lowercased before the lookup, and null or unknown names get the grey pair, so
        // this line always returns two opaque brushes.
        return (Solid(entry.Well), Solid(entry.Dot));
    }
}

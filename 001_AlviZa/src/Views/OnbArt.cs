/*
 * Builds fixed-size, non-interactive preview cards for a numbered sequence of guide slides. For
 * maps a slide index to one builder method. Each builder composes the small factory helpers (text,
 * glyph, bar, chip, list row, toggle row) into StackPanels or Grids and wraps the result with
 * Card. Colors are looked up by resource key at build time and assigned directly rather than as
 * dynamic references, so a card shows the brushes present when it was built. Appearance also reads
 * the current theme and accent state to decide which swatch and dot are drawn as selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AlviZa.Theme;

namespace AlviZa.Views;

// Per-slide UI-explainer cards for the guide. Each composes real app elements
// (rings, glyph rows, availability bars, toggles) out of dim-transparent
// washes and theme-token ink, center-aligned INSIDE one fixed 240x160 box so
// nothing else layouts.
internal static class OnbArt
{
    /// <summary>
    /// Every card is given exactly this size, so each slide reserves the same space. Content is
    /// laid out inside it and never enlarges the card.
    /// </summary>
    public const double CardW = 240, CardH = 160;

    const string Mdl2 = "Segoe MDL2 Assets";

    /// <summary>
    /// The lookup falls back to Transparent when there is no running Application, when the key is
    /// missing, or when the resource is not a Brush. In those cases elements render invisible
    /// instead of throwing.
    /// </summary>
    static Brush B(string key) => Application.Current?.Resources[key] as Brush ?? Brushes.Transparent;
    /// <summary>
    /// These properties repeat the lookup on every access and cache nothing, so each built element
    /// gets whatever the resources hold at that moment.
    /// </summary>
    static Brush Accent => B("Brush.AccentGlow");
    static Brush Ink => B("Brush.OnBackground");
    static Brush Muted => B("Brush.OnSurfaceMuted");
    static Brush Line => B("Brush.Divider");
    static Brush Surface => B("Brush.Surface");
    static Brush SurfaceAlt => B("Brush.SurfaceVariant");

    /// <summary>
    /// Width and height include the 1px border and the padding. With the default padding of 12, the
    /// child gets 240 - 2 - 24 = 214 by 160 - 2 - 24 = 134.
    /// </summary>
    static Border Card(UIElement child, Thickness? pad = null) => new()
    {
        Width = CardW, Height = CardH,
        CornerRadius = new CornerRadius(14),
        Background = B("Brush.Panel"),
        BorderBrush = B("Brush.PanelHairline"),
        BorderThickness = new Thickness(1),
        Padding = pad ?? new Thickness(12),
        Child = child,
        SnapsToDevicePixels = true
    };

    /// <summary>
    /// Text that does not wrap is trimmed with an ellipsis when space runs out. Wrapped text is
    /// never trimmed, so it can grow taller instead.
    /// </summary>
    static TextBlock T(string text, double size, FontWeight weight, Brush fill, Thickness? margin = null, bool wrap = false) => new()
    {
        Text = text, FontSize = size, FontWeight = weight, Foreground = fill,
        Margin = margin ?? new Thickness(0),
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis
    };

    // Segoe MDL2 code point as a glyph character. FontFamily is the one part of
    // this factory that is not token-driven — the MDL2 icon font is the app-wide
    // convention, not an appearance value.
    static TextBlock Glyph(int code, double size, Brush fill, Thickness? margin = null) => new()
    {
        Text = char.ConvertFromUtf32(code),
        FontFamily = new FontFamily(Mdl2),
        FontSize = size,
        Foreground = fill,
        Margin = margin ?? new Thickness(0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Left alignment keeps the requested width inside a stretching parent such as a vertical
    /// StackPanel; otherwise the bar would be stretched to the full width. Opacity fades the whole
    /// bar, not just its fill.
    /// </summary>
    static Border Bar(double w, double h, Brush fill, double radius = 3, Thickness? margin = null, double opacity = 1) => new()
    {
        Width = w, Height = h,
        Background = fill,
        CornerRadius = new CornerRadius(radius),
        Margin = margin ?? new Thickness(0),
        Opacity = opacity,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    // ProtoChip analogue: resting surfaceVariant/line, selected = accent wins.
    static Border Chip(string text, bool active, Thickness? margin = null) => new()
    {
        CornerRadius = new CornerRadius(7),
        Background = active ? B("Brush.CardWashStrong") : SurfaceAlt,
        BorderBrush = active ? Accent : Line,
        BorderThickness = new Thickness(active ? 1.2 : 1),
        Padding = new Thickness(7, 3, 7, 3),
        Margin = margin ?? new Thickness(0, 0, 6, 0),
        Child = T(text, 10.5, FontWeights.SemiBold, active ? Accent : Muted)
    };

    // ServerRow analogue: dot + title/sub + trailing readout, selected = accent border.
    static Border ListRow(string title, string sub, string trail, bool active)
    {
        // Three columns: an auto-sized dot, a star column that takes all remaining width for the
        // title and sub-line, and an auto-sized trailing readout. Long titles therefore trim with
        // an ellipsis rather than pushing the readout out of the row.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var dot = new Ellipse
        {
            Width = 6, Height = 6,
            Fill = active ? Accent : Muted,
            Opacity = active ? 1 : 0.45,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dot, 0);

        // The left margin of 8 separates the text from the 6px dot in column 0.
        var mid = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(T(title, 10.5, FontWeights.SemiBold, Ink));
        mid.Children.Add(T(sub, 9, FontWeights.Normal, Muted, new Thickness(0, 1, 0, 0)));
        Grid.SetColumn(mid, 1);

        var right = T(trail, 9.5, FontWeights.Medium, Muted);
        right.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(right, 2);

        g.Children.Add(dot);
        g.Children.Add(mid);
        g.Children.Add(right);

        // An active row gets the accent border at 1.2 instead of 1. The bottom margin of 6 spaces
        // rows when they are stacked in a Column.
        return new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = Surface,
            BorderBrush = active ? Accent : Line,
            BorderThickness = new Thickness(active ? 1.2 : 1),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 6),
            Child = g
        };
    }

    // Page-surface theme swatch, selected = accent border.
    static Border ThemeSwatch(Color page, bool selected, Thickness margin) => new()
    {
        Width = 46, Height = 30,
        CornerRadius = new CornerRadius(7),
        Background = new SolidColorBrush(page),
        BorderBrush = selected ? Accent : Line,
        BorderThickness = new Thickness(1.2),
        Margin = margin,
        SnapsToDevicePixels = true
    };

    // Mini tg-style switch: pill track, node slides to accent on the right when on.
    static Border ToggleRow(string label, bool on)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var lab = T(label, 10.5, FontWeights.Medium, Ink);
        lab.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(lab, 0);

        // The track is 26 wide with a 1px border, leaving 24 inside. The 8px knob plus its 3px
        // side margins takes up 14 of that. Aligning it right (on) or left (off) moves it by 24 -
        // 14 = 10px between the two states.
        var track = new Border
        {
            Width = 26, Height = 14,
            CornerRadius = new CornerRadius(7),
            Background = on ? Accent : SurfaceAlt,
            BorderBrush = on ? Accent : Line,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Ellipse
            {
                Width = 8, Height = 8,
                Fill = on ? B("Brush.OnAccent") : Muted,
                HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 3, 0)
            }
        };
        Grid.SetColumn(track, 1);

        g.Children.Add(lab);
        g.Children.Add(track);

        return new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = Surface,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 6),
            Child = g
        };
    }

    /// <summary>
    /// Children are added in argument order, so the order of the arguments is the top-to-bottom
    /// order on the card.
    /// </summary>
    static StackPanel Column(params UIElement[] children)
    {
        var sp = new StackPanel();
        foreach (var c in children) sp.Children.Add(c);
        return sp;
    }

    /// <summary>
    /// Indexes 0 through 8 each select a dedicated card. Any other value, including negative
    /// numbers and values of 9 or more, falls through to Done, so an out-of-range index never
    /// throws.
    /// </summary>
    public static FrameworkElement For(int index) => index switch
    {
        0 => Overview(),
        1 => ConnectRing(),
        2 => Locations(),
        3 => Activation(),
        4 => Pricing(),
        5 => Appearance(),
        6 => Builder(),
        7 => KillSwitch(),
        8 => SmartFeatures(),
        _ => Done()
    };

    static FrameworkElement Overview()
    {
        var col = Column(
            new Ellipse { Width = 46, Height = 46, Fill = B("Brush.Logo"), HorizontalAlignment = HorizontalAlignment.Center },
            T("AlviZa", 15, FontWeights.SemiBold, Ink, new Thickness(0, 12, 0, 0)),
            T("быстро · приватно · просто", 10, FontWeights.Normal, Muted, new Thickness(0, 3, 0, 0)));
        // Centering is applied after construction because T leaves the default alignment. Without
        // this loop, the stretched text blocks would render left-aligned.
        col.VerticalAlignment = VerticalAlignment.Center;
        foreach (var c in col.Children)
            if (c is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
        return Card(col);
    }

    static FrameworkElement ConnectRing()
    {
        // All children share the Grid's single cell, so they are drawn on top of one another in
        // the order they are added.
        var holder = new Grid();
        // This full ring is the track. The next ellipse draws the accent arc over it, and its dash
        // lengths are multiples of the stroke thickness: 84 × 2.5 = 210px drawn and 40 × 2.5 =
        // 100px gap. The stroke follows a circle of diameter 92 - 2.5 = 89.5, about 281px around,
        // so roughly 210px of arc shows and the remaining ~71px stays uncovered.
        holder.Children.Add(new Ellipse { Width = 92, Height = 92, StrokeThickness = 2.5, Stroke = Line,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // A partial arc reads as "the app's spinner caught mid-turn" without any animation.
        holder.Children.Add(new Ellipse { Width = 92, Height = 92, StrokeThickness = 2.5, Stroke = Accent,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeDashCap = PenLineCap.Round,
            StrokeDashArray = new DoubleCollection { 84, 40 },
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // The centered column sits above both rings in the same cell. The elapsed time is fixed
        // sample text.
        var inner = Column(
            Glyph(0xEA18, 18, Accent),
            T("Защищено", 12, FontWeights.SemiBold, Accent, new Thickness(0, 4, 0, 0)),
            T("00:14:22", 9.5, FontWeights.Medium, Muted, new Thickness(0, 1, 0, 0)));
        inner.HorizontalAlignment = HorizontalAlignment.Center;
        inner.VerticalAlignment = VerticalAlignment.Center;
        foreach (var c in inner.Children)
            if (c is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
        holder.Children.Add(inner);
        return Card(holder);
    }

    /// <summary>
    /// The card shows a header, one selected sample row whose trailing readout is a dash, and a
    /// link-style line below it.
    /// </summary>
    static FrameworkElement Locations() => Card(Column(
        T("СЕРВЕРА", 9, FontWeights.Bold, Muted, new Thickness(0, 0, 0, 7)),
        ListRow("Швеция • Стокгольм", "AmneziaWG / WireGuard", "—", active: true),
        AllServers()));

    static StackPanel AllServers()
    {
        // The 1px top margin on the glyph nudges it down to line up with the adjacent text
        // baseline.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        row.Children.Add(T("Все сервера", 9.5, FontWeights.SemiBold, Accent));
        row.Children.Add(Glyph(0xE70D, 8, Accent, new Thickness(5, 1, 0, 0)));
        return row;
    }

    /// <summary>
    /// The pill imitates a filled key field, with an accent border and sample key text in Ink.
    /// </summary>
    static FrameworkElement Activation()
    {
        var pill = new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = Surface,
            BorderBrush = Accent,
            BorderThickness = new Thickness(1.2),
            Padding = new Thickness(9, 7, 9, 7),
            Margin = new Thickness(0, 0, 0, 8),
            Child = T("ZENLETEC-A7K2-9QX4-5MZ1", 11, FontWeights.SemiBold, Ink)
        };
        // Left alignment makes the button hug its text. Inside the vertical StackPanel it would
        // otherwise stretch across the whole card width.
        var btn = new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = B("Brush.AccentBase"),
            Padding = new Thickness(12, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = T("Активировать", 10.5, FontWeights.SemiBold, B("Brush.OnAccent"))
        };
        return Card(Column(
            T("ВАШ КЛЮЧ", 9, FontWeights.Bold, Muted, new Thickness(0, 0, 0, 7)),
            pill, btn,
            T("Ctrl + V вставит из буфера", 9, FontWeights.Normal, Muted, new Thickness(0, 8, 0, 0))));
    }

    static FrameworkElement Pricing()
    {
        // The four price chips are split into two horizontal rows of two. Only the first chip of
        // the second row is passed active = true, so it alone gets the accent wash and border.
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        top.Children.Add(Chip("1 мес · 199 ₽", false));
        top.Children.Add(Chip("3 мес · 499 ₽", false));
        var bottom = new StackPanel { Orientation = Orientation.Horizontal };
        bottom.Children.Add(Chip("6 мес · 799 ₽", true));
        bottom.Children.Add(Chip("1 год · 1449 ₽", false));
        // The closing note is the only wrapping text here, so it can take a second line instead of
        // being cut off with an ellipsis.
        return Card(Column(
            T("ТАРИФЫ", 9, FontWeights.Bold, Muted, new Thickness(0, 0, 0, 7)),
            top,
            bottom,
            T("Оплата по СБП на shop.example", 9.5, FontWeights.Medium, Ink, new Thickness(0, 10, 0, 0), wrap: true)));
    }

    static FrameworkElement Appearance()
    {
        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        // Exactly one of the two swatches is marked selected: the dark background swatch when the
        // current palette is not light, the light one when it is.
        bool light = ThemeManager.Current.Palette.IsLight;
        swatches.Children.Add(ThemeSwatch(ZenletecPalette.Dark.Background, selected: !light, new Thickness(0, 0, 8, 0)));
        swatches.Children.Add(ThemeSwatch(ZenletecPalette.Light.Background, selected: light, new Thickness(0)));

        // The accent colors are shown as themselves, not in the current accent or
        // the current theme, so the user can compare them side by side.
        var palette = new StackPanel { Orientation = Orientation.Horizontal };
        // Each dot gets a right margin of 6 except the last, so the row has no trailing gap. The
        // dot whose Key equals the current accent key gets an Ink stroke; every other dot gets the
        // divider stroke. If no key matches, no dot stands out.
        var accents = AccentPalettes.All;
        string active = ThemeManager.Current.AccentKey;
        for (int i = 0; i < accents.Count; i++)
        {
            bool sel = active == accents[i].Key;
            palette.Children.Add(new Ellipse
            {
                Width = 15, Height = 15,
                Margin = new Thickness(0, 0, i == accents.Count - 1 ? 0 : 6, 0),
                Fill = new SolidColorBrush(accents[i].Base),
                Stroke = sel ? Ink : Line,
                StrokeThickness = 1.2
            });
        }
        return Card(Column(
            T("ОФОРМЛЕНИЕ", 9, FontWeights.Bold, Muted, new Thickness(0, 0, 0, 8)),
            swatches,
            T("8 цветов акцента", 9.5, FontWeights.Medium, Muted, new Thickness(0, 0, 0, 6)),
            palette));
    }

    static FrameworkElement Builder()
    {
        // Each slot is a role label with a fixed width of 74 followed by a chip. The fixed width
        // lines up the chips of all three rows at the same horizontal position.
        static StackPanel Slot(string role, string proto, bool active)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
            var r = T(role, 9.5, FontWeights.Normal, Muted);
            r.Width = 74;
            r.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(r);
            row.Children.Add(Chip(proto, active));
            return row;
        }

        // Only the first slot's chip is active, so it alone draws in the accent style.
        return Card(Column(
            T("КОНСТРУКТОР", 9, FontWeights.Bold, Muted, new Thickness(0, 0, 0, 8)),
            Slot("Основной", "AmneziaWG", true),
            Slot("Запасной", "Авто", false),
            Slot("Усиление", "Авто", false),
            T("Авто — рекомендуем", 9.5, FontWeights.SemiBold, Accent, new Thickness(0, 2, 0, 0))));
    }

    static FrameworkElement KillSwitch()
    {
        // Within this method, calls to Path resolve to this local function rather than the shapes
        // type of the same name. Each row places a tinted glyph next to a two-line title and
        // explanation.
        static StackPanel Path(int glyph, string what, string how, Brush tint)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 9) };
            row.Children.Add(Glyph(glyph, 14, tint, new Thickness(0, 0, 8, 0)));
            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(T(what, 10.5, FontWeights.SemiBold, Ink));
            txt.Children.Add(T(how, 9, FontWeights.Normal, Muted, new Thickness(0, 1, 0, 0)));
            row.Children.Add(txt);
            return row;
        }

        // The active-tunnel row is tinted with the accent and the dropped-tunnel row with the
        // muted brush. The bar's width of 194 fits within the 214px content width of a
        // default-padded card.
        return Card(Column(
            T("БЕЗОПАСНОСТЬ", 9, FontWeights.Bold, Muted, new Thickness(0, 0, 0, 9)),
            Path(0xE72E, "Туннель активен", "трафик идёт защищённо", Accent),
            Path(0xE783, "Туннель оборвался", "интернет перекрыт — IP не утёк", Muted),
            // Accent bar at ~35% opacity.
            Bar(194, 3, Accent, 2, new Thickness(0, 4, 0, 0), 0.35)));
    }

    /// <summary>
    /// The first two toggles are drawn on and the third off, showing both knob positions side by
    /// side.
    /// </summary>
    static FrameworkElement SmartFeatures() => Card(Column(
        T("НАСТРОЙКИ", 9, FontWeights.Bold, Muted, new Thickness(0, 0, 0, 8)),
        ToggleRow("Запускать при входе в Windows", true),
        ToggleRow("Подключаться при запуске", true),
        ToggleRow("Быстрейший сервер", false)));

    static FrameworkElement Done()
    {
        // The fill disc, the accent outline and the tick glyph are stacked in one Grid cell,
        // giving a filled, outlined circle with the tick centered on it.
        var holder = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        holder.Children.Add(new Ellipse { Width = 58, Height = 58, Fill = B("Brush.CardWashStrong") });
        holder.Children.Add(new Ellipse { Width = 58, Height = 58, Stroke = Accent, StrokeThickness = 1.5 });
        var tick = Glyph(0xE73E, 24, Accent, null);
        tick.HorizontalAlignment = HorizontalAlignment.Center;
        holder.Children.Add(tick);
        var col = Column(holder, T("Всё готово", 13, FontWeights.SemiBold, Ink, new Thickness(0, 12, 0, 0)));
        col.VerticalAlignment = VerticalAlignment.Center;
        // Both the badge grid and the caption are centered, and the column is vertically centered,
        // so the pair sits in the middle of the card.
        foreach (var c in col.Children)
            if (c is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
        return Card(col);
    }
}

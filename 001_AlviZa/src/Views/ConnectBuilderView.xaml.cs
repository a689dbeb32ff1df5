/*
 * Lets the user edit the stored connection settings: auto mode, the primary protocol, and the
 * advanced MTU, keepalive and DNS values. Every edit is written through ConnectBuilderStore, and
 * most handlers then call RefreshFromStore, which reloads the store and rewrites all controls. The
 * _loading flag is raised during that rewrite and during construction, so the change events it
 * triggers do not write back. The constructor fills the DNS combo and the protocol rows before the
 * first refresh, because the refresh depends on both.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AlviZa.Builder;

namespace AlviZa.Views;

public partial class ConnectBuilderView : UserControl
{
    /// <summary>
    /// The order of this array fixes the DNS combo's item indexes. CUSTOM is not listed, so it
    /// cannot be picked here.
    /// </summary>
    private static readonly DnsChoice[] DnsOptions =
    {
        DnsChoice.AUTO, DnsChoice.CLOUDFLARE, DnsChoice.GOOGLE, DnsChoice.QUAD9, DnsChoice.ADGUARD,
    };

    private const string ChevronDown = "\uE70D";  // Segoe MDL2 ChevronDown
    private const string ChevronUp   = "\uE70E";  // Segoe MDL2 ChevronUp

    /// <summary>
    /// Starts true so that change events raised while the XAML is being built are ignored until the
    /// first refresh finishes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Shared by both sliders. While a thumb is being dragged, value changes only update the label,
    /// and the drag-completed handler saves once.
    /// </summary>
    private bool _sliderDragging;

    public ConnectBuilderView()
    {
        InitializeComponent();
        InitDnsCombo();
        BuildPrimaryRows();
        RefreshFromStore();
    }

    // Map each Protocol enum value to its wired RadioButton so RefreshFromStore can mirror the
    // store back into the selection. AWG and WG rows come from XAML; the remaining rows
    // (LINK/SS/REALITY) are built programmatically and disabled when not available on Windows.
    private readonly Dictionary<Protocol, RadioButton> _primaryRows = new();

    /// <summary>
    /// Rebuilds the protocol-to-row map from scratch, so calling it again does not leave stale
    /// entries. The rows are built in the order LINK, SS, REALITY.
    /// </summary>
    private void BuildPrimaryRows()
    {
        _primaryRows.Clear();
        _primaryRows[Protocol.AWG] = PrimaryAwg;
        _primaryRows[Protocol.WG] = PrimaryWg;
        PrimaryAwg.Content = ProtocolNames.DisplayName(Protocol.AWG);
        PrimaryWg.Content = ProtocolNames.DisplayName(Protocol.WG);
        PrimaryMoreList.Children.Clear();
        foreach (var p in new[] { Protocol.LINK, Protocol.SS, Protocol.REALITY })
        {
            var rb = BuildPrimaryRow(p);
            _primaryRows[p] = rb;
            PrimaryMoreList.Children.Add(rb);
        }
        // Strip the bottom margin from the last row so the expander's own margin is what shapes
        // the gap before the next section card. The other rows keep their 8px stack spacing.
        var count = PrimaryMoreList.Children.Count;
        if (count > 0 && PrimaryMoreList.Children[count - 1] is FrameworkElement lastFe)
            lastFe.Margin = new Thickness(0);
    }

    /// <summary>
    /// Builds one selectable row with a title and a blurb. Rows for protocols that are unavailable
    /// on Windows are disabled, dimmed to 0.55 opacity and get a badge. They never get a Checked
    /// handler, so they cannot write to the store.
    /// </summary>
    private RadioButton BuildPrimaryRow(Protocol p)
    {
        var available = ProtocolNames.AvailableOnWindows(p);
        var title = new TextBlock { Text = ProtocolNames.DisplayName(p), TextWrapping = TextWrapping.Wrap };
        var blurb = new TextBlock
        {
            Text = ProtocolNames.Blurb(p),
            FontSize = 11.5, FontWeight = FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // Resource references rather than fixed brushes, so the colours follow later resource
        // changes.
        blurb.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OnSurfaceMuted");
        var textStack = new StackPanel();
        textStack.Children.Add(title);
        textStack.Children.Add(blurb);
        Grid.SetColumn(textStack, 0);

        // Two-column inner row: text stack on the left (Star), "Coming soon" badge centered
        // vertically on the right (Auto). The badge is dropped for available-on-Windows rows.
        var innerGrid = new Grid();
        innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        innerGrid.Children.Add(textStack);

        if (!available)
        {
            var badgeText = new TextBlock
            {
                Text = "Скоро на Windows",
                FontSize = 11, FontWeight = FontWeights.Normal,
            };
            badgeText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OnSurfaceMuted");
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 2, 9, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Child = badgeText,
            };
            badge.SetResourceReference(Border.BorderBrushProperty, "Brush.Divider");
            Grid.SetColumn(badge, 1);
            innerGrid.Children.Add(badge);
        }

        var rb = new RadioButton
        {
            GroupName = nameof(Slot.Primary),
            Margin = new Thickness(0, 0, 0, 8),
            Content = innerGrid,
            IsEnabled = available,
            Opacity = available ? 1.0 : 0.55,
        };
        // If the style resource is missing, the row keeps the default RadioButton style.
        if (TryFindResource("SelectRow.Zenletec") is Style rowStyle) rb.Style = rowStyle;
        if (available) rb.Checked += (_, _) => OnPrimaryPicked(p);
        return rb;
    }

    private void InitDnsCombo()
    {
        var items = new List<string>();
        foreach (var d in DnsOptions) items.Add(BuilderEnumX.DisplayName(d));
        DnsCombo.ItemsSource = items;
    }

    /// <summary>
    /// Mirrors the stored builder state into every control. Because _loading is set, the Checked,
    /// ValueChanged and SelectionChanged events raised here return early, and the finally block
    /// clears the flag even if loading throws.
    /// </summary>
    private void RefreshFromStore()
    {
        _loading = true;
        try
        {
            var b = ConnectBuilderStore.Load();
            AutoToggle.IsChecked = b.Auto;
            ApplyAutoVisibility(b.Auto);

            var primaryProto = b.Primary;
            // A stored protocol that is unavailable, or has no row, falls back to AWG, and the
            // fallback is saved. For example, a stored REALITY that is unavailable becomes AWG in
            // the store.
            if (!ProtocolNames.AvailableOnWindows(primaryProto) || !_primaryRows.ContainsKey(primaryProto))
                primaryProto = Protocol.AWG;
            if (primaryProto != b.Primary)
                ConnectBuilderStore.SetSlot(Slot.Primary, primaryProto);

            foreach (var (proto, rb) in _primaryRows) rb.IsChecked = (proto == primaryProto);
            ApplyPrimaryLabels(primaryProto);

            var adv = b.AdvancedOrAuto;

            MtuAuto.IsChecked = adv.Mtu == null;
            // In auto mode the slider is disabled but is parked at MtuMin. Unchecking auto later
            // saves whatever value the slider holds, so MtuMin would be stored.
            MtuSlider.Value = adv.Mtu ?? AdvancedParams.MtuMin;
            MtuSlider.IsEnabled = adv.Mtu != null;
            MtuValue.Text = adv.Mtu?.ToString() ?? "Авто";

            KeepaliveAuto.IsChecked = adv.KeepaliveSeconds == null;
            KeepaliveSlider.Value = adv.KeepaliveSeconds ?? 15;
            KeepaliveSlider.IsEnabled = adv.KeepaliveSeconds != null;
            KeepaliveValue.Text = adv.KeepaliveSeconds is int k ? $"{k} с" : "Авто";

            // The combo has no CUSTOM item, so a stored custom DNS is shown as AUTO. The stored
            // value itself is not changed here.
            var safeDns = adv.Dns == DnsChoice.CUSTOM ? DnsChoice.AUTO : adv.Dns;
            DnsCombo.SelectedIndex = IndexOfDns(safeDns);

            AdvancedSummary.Text = adv.IsAuto ? "Все значения наши (Авто)" : $"Изменено · {adv.ChangedCount}";
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Returns 0, the AUTO entry, when the choice is not in the list.
    /// </summary>
    private static int IndexOfDns(DnsChoice d)
    {
        for (int i = 0; i < DnsOptions.Length; i++) if (DnsOptions[i] == d) return i;
        return 0;
    }

    private void ApplyAutoVisibility(bool auto)
    {
        AutoExplainer.Visibility = auto ? Visibility.Visible : Visibility.Collapsed;
        ChainPanel.Visibility = auto ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Only updates the summary labels. It does not touch the radio selection.
    /// </summary>
    private void ApplyPrimaryLabels(Protocol p)
    {
        PrimaryTitle.Text = ProtocolNames.DisplayName(p);
        PrimaryDesc.Text = ProtocolNames.Blurb(p);
    }

    /// <summary>
    /// The store is saved first, then everything is reloaded, so the explainer and chain panel
    /// visibility follow the stored value.
    /// </summary>
    private void OnAutoToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        ConnectBuilderStore.SetAuto(AutoToggle.IsChecked == true);
        RefreshFromStore();
    }

    // Checked handlers for the two fixed RadioButtons declared in XAML. They forward into
    // the shared picker.
    private void OnPrimaryAwg(object sender, RoutedEventArgs e) => OnPrimaryPicked(Protocol.AWG);
    private void OnPrimaryWg(object sender, RoutedEventArgs e)  => OnPrimaryPicked(Protocol.WG);

    /// <summary>
    /// Unlike the other edits, this does not call RefreshFromStore. The radio group already shows
    /// the new choice, so only the labels need updating.
    /// </summary>
    private void OnPrimaryPicked(Protocol p)
    {
        if (_loading) return;
        ConnectBuilderStore.SetSlot(Slot.Primary, p);
        ApplyPrimaryLabels(p);
    }

    /// <summary>
    /// Purely visual and not persisted, so it is not guarded by _loading.
    /// </summary>
    private void OnToggleAdvanced(object sender, RoutedEventArgs e)
    {
        var show = AdvancedBody.Visibility != Visibility.Visible;
        AdvancedBody.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        AdvancedChevron.Text = show ? ChevronUp : ChevronDown;
    }

    private void OnMtuAutoChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var autoOn = MtuAuto.IsChecked == true;
        MtuSlider.IsEnabled = !autoOn;
        var v = autoOn ? (int?)null : (int)MtuSlider.Value;
        PersistMtu(v);
    }

    /// <summary>
    /// The cast truncates the slider's double value. For example, 1419.7 is shown and stored as
    /// 1419.
    /// </summary>
    private void OnMtuValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        if (MtuAuto.IsChecked == true) return;
        MtuValue.Text = ((int)MtuSlider.Value).ToString();
        // Saving calls RefreshFromStore, which sets the slider value again. _loading stops that
        // from re-entering this handler.
        if (!_sliderDragging) PersistMtu((int)MtuSlider.Value);
    }

    private void OnSliderDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) =>
        _sliderDragging = true;

    /// <summary>
    /// Clears the shared drag flag before the guard, so a finished drag never leaves value changes
    /// suppressed.
    /// </summary>
    private void OnMtuDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _sliderDragging = false;
        if (_loading || MtuAuto.IsChecked == true) return;
        PersistMtu((int)MtuSlider.Value);
    }

    /// <summary>
    /// Reloads the current advanced settings and replaces only Mtu, keeping the other fields as
    /// stored.
    /// </summary>
    private void PersistMtu(int? mtu)
    {
        var curAdv = ConnectBuilderStore.Load().AdvancedOrAuto;
        ConnectBuilderStore.SetAdvanced(curAdv with { Mtu = mtu });
        RefreshFromStore();
    }

    private void OnKeepaliveAutoChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var autoOn = KeepaliveAuto.IsChecked == true;
        KeepaliveSlider.IsEnabled = !autoOn;
        var v = autoOn ? (int?)null : (int)KeepaliveSlider.Value;
        PersistKeepalive(v);
    }

    /// <summary>
    /// Same flow as the MTU slider: the label follows the value and saving is deferred while
    /// dragging.
    /// </summary>
    private void OnKeepaliveValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        if (KeepaliveAuto.IsChecked == true) return;
        KeepaliveValue.Text = $"{(int)KeepaliveSlider.Value} с";
        if (!_sliderDragging) PersistKeepalive((int)KeepaliveSlider.Value);
    }

    private void OnKeepaliveDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _sliderDragging = false;
        if (_loading || KeepaliveAuto.IsChecked == true) return;
        PersistKeepalive((int)KeepaliveSlider.Value);
    }

    /// <summary>
    /// Replaces only KeepaliveSeconds on the freshly loaded settings, then reloads all controls.
    /// </summary>
    private void PersistKeepalive(int? ka)
    {
        var curAdv = ConnectBuilderStore.Load().AdvancedOrAuto;
        ConnectBuilderStore.SetAdvanced(curAdv with { KeepaliveSeconds = ka });
        RefreshFromStore();
    }

    private void OnDnsChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var idx = DnsCombo.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected, so out-of-range indexes are ignored.
        if (idx < 0 || idx >= DnsOptions.Length) return;
        var cur = ConnectBuilderStore.Load().AdvancedOrAuto;
        // Drop any leftover custom value — the combo no longer exposes it.
        ConnectBuilderStore.SetAdvanced(cur with { Dns = DnsOptions[idx], CustomDns = null });
        RefreshFromStore();
    }

    private void OnResetAdvanced(object sender, RoutedEventArgs e)
    {
        ConnectBuilderStore.ResetAdvanced();
        RefreshFromStore();
    }

    private void OnResetAll(object sender, RoutedEventArgs e)
    {
        ConnectBuilderStore.Reset();
        RefreshFromStore();
    }
}

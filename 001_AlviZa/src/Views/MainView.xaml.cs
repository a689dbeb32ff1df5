using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AlviZa.Services;
using AlviZa.ViewModels;

namespace AlviZa.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Height the list animates to when expanded. It becomes the MaxHeight value, not the exact
        /// height.
        /// </summary>
        private const double ExpandedHeight = 250.0;
        // Высота, когда список свернут — берём фактическую высоту первой карточки,
        // см. CollapsedCardHeight(). Fallback только для крайнего случая до первого layout-pass.
        private const double CollapsedHeightFallback = 72.0;

        /// <summary>
        /// The list starts expanded, so the first toggle collapses it.
        /// </summary>
        private bool _trayExpanded = true;

        // Long-press на карточке сервера: таймер от PreviewMouseLeftButtonDown.
        // По длительному удержанию показываем Popup с деталями сервера. Preview-события
        // на ListBox срабатывают раньше, чем ListBox выбирает элемент, — чтобы не выбирался
        // сервер, пока длинно удерживают его карточку.
        private static readonly TimeSpan LongPressDelay = TimeSpan.FromMilliseconds(450);
        private readonly DispatcherTimer _longPressTimer = new() { Interval = LongPressDelay };
        private ListBoxItem? _pressedCard;
        private bool _longPressFired;

        public MainView()
        {
            InitializeComponent();
            _longPressTimer.Tick += OnLongPressElapsed;
        }

        // Отключение: с ConfirmDisconnect — только после подтверждения.
        void OnDisconnect(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel viewModel)
            {
                return;
            }

            if (FeatureFlags.ConfirmDisconnect
                && MessageBox.Show("Отключиться от VPN?", "AlviZa",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            viewModel.DisconnectCommand.Execute(null);
        }

        void OnToggleTray(object sender, RoutedEventArgs e)
        {
            _trayExpanded = !_trayExpanded;
            // The flag is flipped first, so the target is the new state's height.
            double targetMaxHeight = _trayExpanded ? ExpandedHeight : CollapsedCardHeight();

            // Starts from the current rendered height. Before the first layout pass ActualHeight
            // is about 0, so it starts from MaxHeight instead. HoldEnd keeps MaxHeight at the
            // target after the 200 ms run.
            var animation = new DoubleAnimation(
                ServerList.ActualHeight > 1 ? ServerList.ActualHeight : ServerList.MaxHeight,
                targetMaxHeight,
                TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                FillBehavior = FillBehavior.HoldEnd,
            };

            if (!_trayExpanded)
            {
                // Only on collapse, and only once the animation ends, does the selected card get
                // scrolled into the now one-card-high view.
                animation.Completed += (_, _) =>
                {
                    // Выбранную карточку подтягиваем в видимую область.
                    if (ServerList.SelectedItem != null)
                    {
                        ServerList.ScrollIntoView(ServerList.SelectedItem);
                    }
                };
            }

            ServerList.BeginAnimation(MaxHeightProperty, animation);
        }

        // Высота одной свёрнутой карточки + её Margin.
        double CollapsedCardHeight()
        {
            if (ServerList.Items.Count > 0
                && ServerList.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement first
                && first.ActualHeight > 1)
            {
                // Vertical margins are included so the collapsed view shows the whole card. For
                // example, 64 + 4 + 4 = 72.
                return first.ActualHeight + first.Margin.Top + first.Margin.Bottom;
            }

            return CollapsedHeightFallback;
        }

        // --- Long-press на карточке сервера (подсказка с Popup, без временного выбора) ---

        void OnServerPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            // OriginalSource — сам кликнутый элемент, иногда внутренний TextBlock без
            // собственной карточной привязки: поднимаем до ListBoxItem контейнера.
            if (ItemsControl.ContainerFromElement(ServerList, source) is not ListBoxItem item)
            {
                return;
            }

            // e.Handled = true — иначе сам ListBox в bubble-фазе выберет кликнутый элемент
            // и длинное удержание выберет сервер до того, как сработает таймер.
            e.Handled = true;

            // Each press resets the fired flag, so a long press before does not block the next
            // short click.
            _pressedCard = item;
            _longPressFired = false;
            _longPressTimer.Start();
        }

        void OnServerPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _longPressTimer.Stop();

            ListBoxItem? pressed = _pressedCard;
            _pressedCard = null;

            if (pressed == null)
            {
                return;
            }

            // Release is also marked handled so the ListBox does not select the item on its own.
            e.Handled = true;

            // A long press that opened the popup ends without selecting the server.
            if (_longPressFired)
            {
                _longPressFired = false;
                return;
            }

            // A short click selects here by hand, because the ListBox never saw the press.
            pressed.IsSelected = true;
            pressed.Focus();
        }

        void OnServerMouseLeave(object sender, MouseEventArgs e)
        {
            _longPressTimer.Stop();
            // Leaving the card cancels the press, so a later release selects nothing.
            _pressedCard = null;
        }

        void OnLongPressElapsed(object? sender, EventArgs e)
        {
            // Stopped first so the timer fires once per press.
            _longPressTimer.Stop();
            ListBoxItem? pressed = _pressedCard;
            if (pressed == null)
            {
                return;
            }

            if (pressed.DataContext is not ServerCardVm server)
            {
                return;
            }

            // Set only when the popup is actually shown. Otherwise the release still selects the
            // card.
            _longPressFired = true;

            ServerDetailsStatus.Text = DescribeServerStatus(server);
            ServerDetailsPopup.DataContext = server;
            ServerDetailsPopup.PlacementTarget = pressed;
            ServerDetailsPopup.IsOpen = true;
        }

        private string DescribeServerStatus(ServerCardVm server)
        {
            // Reference comparison between the selected item and this card's view model.
            if (ServerList.SelectedItem != server)
            {
                return "Не выбран";
            }

            return DataContext is MainViewModel { IsConnected: true }
                ? "Выбран • соединение установлено"
                : "Выбран • соединение не установлено";
        }
    }
}

namespace AlviZa.Views;

/// <summary>
/// Модальное окно с подробностями одного тарифного плана.
/// Открывается при клике на карточку плана и показывает полную инфу
/// (цена, период, скидка, преимущества). Кнопка «Подключить» закрывает
/// окно и флагом <see cref="Confirmed"/> сообщает вызывающему коду,
/// что пользователь выбрал этот план.
/// </summary>
public partial class PlanDetailDialog : System.Windows.Window
{
    public AlviZa.Models.Tariff Tariff { get; }

    /// <summary>True — пользователь нажал «Подключить».</summary>
    public bool Confirmed { get; private set; }

    public PlanDetailDialog(AlviZa.Models.Tariff tariff)
    {
        // Must run before the named elements below are touched, since they are created by it.
        InitializeComponent();

        Tariff = tariff;
        Title = tariff.Title;

        PlanNameText.Text = DisplayName(tariff);
        PriceText.Text = tariff.PriceText;
        FeaturesList.ItemsSource = tariff.Features;

        if (tariff.HasDeal)
        {
            BaselineText.Text = tariff.BaselineText;
            SavingsText.Text = tariff.SavingsText;
            PerMonthText.Text = $"≈ {tariff.PerMonthRub} ₽ / мес";
        }
        else
        {
            BaselineText.Visibility = System.Windows.Visibility.Collapsed;
            PerMonthText.Visibility = System.Windows.Visibility.Collapsed;
            SavingsStrip.Visibility = System.Windows.Visibility.Collapsed;
        }

        // FindResource throws if the style key is missing; popular plans get the accent button.
        SubscribeButton.Style = (System.Windows.Style)FindResource(
            tariff.IsPopular ? "Button.Accent" : "Button.Secondary");
    }

    /// <summary>
    /// Only 1, 3, 6 and 12 get a full plural form; any other count falls back to the abbreviation,
    /// e.g. 24 gives "24 мес.".
    /// </summary>
    private static string DisplayName(AlviZa.Models.Tariff t) => t.Months switch
    {
        1 => "1 месяц",
        3 => "3 месяца",
        6 => "6 месяцев",
        12 => "12 месяцев",
        _ => $"{t.Months} мес.",
    };

    private void OnSubscribeClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Set before Close so the caller sees it once the dialog returns; cancel leaves it false.
        Confirmed = true;
        Close();
    }

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }
}

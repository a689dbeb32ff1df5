/*
 * Payment dialog run against the shared MainViewModel given as its DataContext. On load it fills
 * the tariff card's price and highlight, and it keeps the pay button label in step with the email
 * box. Paying, status checks, reopening the payment link and finishing all go through the view
 * model.
 */
using System.Linq;
using System.Windows;
using AlviZa.Models;
using AlviZa.Services;
using AlviZa.ViewModels;

namespace AlviZa.Views;

public partial class PurchaseDialog : Window
{
    public PurchaseDialog()
    {
        InitializeComponent();
        // Deferred to Loaded because the caller sets DataContext in an object initializer, after
        // this constructor has run.
        Loaded += (_, _) => InitTariffCard();
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    private void InitTariffCard()
    {
        if (Vm is null) return;
        var tariff = Tariff.All.FirstOrDefault(t => t.Title == Vm.PurchaseTariffTitle);
        // A positive view-model amount wins; otherwise the tariff's price is used, or 0 if no
        // title matches. For example, an amount of 0 and a price of 490 shows 490 ₽.
        int price = Vm.PurchaseAmount > 0 ? Vm.PurchaseAmount : (tariff?.PriceRub ?? 0);
        TariffPriceText.Text = $"{price} ₽";
        if (tariff?.IsPopular == true)
        {
            TariffCard.BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.AccentBase");
            TariffCard.BorderThickness = new Thickness(1.5);
        }
        UpdatePayText();
    }

    private void UpdatePayText()
    {
        if (Vm is null) return;
        var tariff = Tariff.All.FirstOrDefault(t => t.Title == Vm.PurchaseTariffTitle);
        int price = Vm.PurchaseAmount > 0 ? Vm.PurchaseAmount : (tariff?.PriceRub ?? 0);

        // An email box that is blank or only whitespace selects the longer label.
        PayButton.Content = string.IsNullOrWhiteSpace(EmailBox.Text)
            ? $"Оплатить {price} ₽ без чека"
            : $"Оплатить {price} ₽";
    }

    private void OnEmailChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdatePayText();
    private void OnOpenTerms(object sender, RoutedEventArgs e) => ShowLegal(AlviZa.Services.LegalText.Terms);
    private void OnOpenPrivacy(object sender, RoutedEventArgs e) => ShowLegal(AlviZa.Services.LegalText.Privacy);

    private void ShowLegal(AlviZa.Services.LegalText.Section section)
    {
        new LegalViewerDialog(section) { Owner = this }.ShowDialog();
    }

    private void OnPayClick(object sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        string? email = EmailBox.Text.Trim();
        // An email that is empty after trimming is passed as null, not as an empty string.
        if (string.IsNullOrEmpty(email)) email = null;
        Vm.StartPurchase(email);
    }

    private void OnCheck(object sender, RoutedEventArgs e) => Vm?.CheckPurchaseNow();

    private void OnReopen(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(Vm?.PurchasePayUrl))
            Browser.Open(Vm!.PurchasePayUrl!);
    }

    private void OnDone(object sender, RoutedEventArgs e)
    {
        Vm?.GoHomeCommand.Execute(null);
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}

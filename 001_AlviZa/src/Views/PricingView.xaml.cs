/*
 * Turns a clicked tariff into a purchase: a modal detail dialog, then, if confirmed, a payment
 * dialog on the same view model.
 */
using System.Windows;
using System.Windows.Controls;
using AlviZa.Models;
using AlviZa.ViewModels;

namespace AlviZa.Views;

public partial class PricingView : UserControl
{
    public PricingView()
    {
        InitializeComponent();
    }

    private void OnPlanClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if ((sender as FrameworkElement)?.DataContext is not Tariff t) return;

        var owner = Window.GetWindow(this);
        var detail = new PlanDetailDialog(t) { Owner = owner };
        detail.ShowDialog();
        if (!detail.Confirmed) return;

        // Runs before the payment dialog exists, because that dialog reads the purchase title and
        // amount when it loads.
        vm.BeginPurchase(t.Code);
        var dlg = new PurchaseDialog { Owner = owner, DataContext = vm };
        dlg.ShowDialog();
    }
}

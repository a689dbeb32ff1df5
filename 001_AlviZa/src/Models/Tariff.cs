/*
 * Defines the fixed subscription plans and derives each plan's pricing figures and text by
 * comparing its price with a baseline of 199 rubles per month times its month count. ByCode finds
 * a plan by its code.
 */
namespace AlviZa.Models;

public sealed record Tariff(
    string Title, int PriceRub, int Days, int Months, bool IsPopular,
    string[] Features, string Code)
{
    public const int MonthlyBaseRub = 199;

    /// <summary>
    /// Rounds to the nearest ruble: 1449 / 12 = 120.75 gives 121.
    /// </summary>
    public int PerMonthRub => (int)Math.Round((double)PriceRub / Months);
    public int BaselineRub => MonthlyBaseRub * Months;
    public int SavingsRub => BaselineRub - PriceRub;
    /// <summary>
    /// A single-month plan never counts as a deal, so its DiscountPct stays 0.
    /// </summary>
    public bool HasDeal => Months > 1 && SavingsRub > 0;
    /// <summary>
    /// For the 6-month plan the baseline is 1194, savings are 395 and the discount is round(33.08)
    /// = 33%.
    /// </summary>
    public int DiscountPct => HasDeal ? (int)Math.Round(SavingsRub * 100.0 / BaselineRub) : 0;
    public string PriceText => PriceRub.ToString();
    public string BaselineText => $"{BaselineRub} ₽";
    public string DiscountText => $"−{DiscountPct}%";
    public string SavingsText => $"Выгода {SavingsRub} ₽";
    /// <summary>
    /// Multi-month lines show "≈" because the per-month figure is rounded.
    /// </summary>
    public string PerMonthLine => Months <= 1
        ? $"за {Days} дней   ·   {PerMonthRub} ₽ / мес"
        : $"за {Days} дней   ·   ≈ {PerMonthRub} ₽ / мес";

    public static readonly IReadOnlyList<Tariff> All = new[]
    {
        new Tariff("МЕСЯЦ", 199, 30, 1, false,
            new[] { "Доступ ко всем доступным локациям", "1 устройство", "Поддержка в Telegram" }, "1m"),
        new Tariff("3 МЕСЯЦА", 499, 90, 3, false,
            new[] { "Доступ ко всем доступным локациям", "2 устройства" }, "3m"),
        new Tariff("6 МЕСЯЦЕВ", 799, 180, 6, true,
            new[] { "Доступ ко всем доступным локациям", "3 устройства" }, "6m"),
        new Tariff("12 МЕСЯЦЕВ", 1449, 365, 12, false,
            new[] { "Доступ ко всем доступным локациям", "3 устройства" }, "1y"),
    };

    /// <summary>
    /// Linear, case-sensitive match on Code; returns null when no plan matches.
    /// </summary>
    public static Tariff? ByCode(string code)
    {
        foreach (var t in All)
            if (t.Code == code) return t;
        return null;
    }
}

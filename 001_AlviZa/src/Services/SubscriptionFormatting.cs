/*
 * Turns plan codes and day counts into Russian display text.
 */
namespace AlviZa.Services;

public static class SubscriptionFormatting
{
    /// <summary>
    /// Known codes map to fixed labels, empty or null shows a dash, and any other code is shown
    /// unchanged.
    /// </summary>
    public static string PlanName(string? plan) => plan switch
    {
        "3d" => "3 дня",
        "1m" => "1 месяц",
        "3m" => "3 месяца",
        "6m" => "6 месяцев",
        "1y" => "12 месяцев",
        "" or null => "—",
        _ => plan
    };

    public static string PluralDays(int n)
    {
        var d10 = n % 10;
        var d100 = n % 100;
        // Numbers ending in 11 to 14 take дней: 12 and 114 give дней, while 21 gives день and 23
        // gives дня.
        if (d100 is >= 11 and <= 14)
            return "дней";
        return d10 switch
        {
            1 => "день",
            2 or 3 or 4 => "дня",
            _ => "дней"
        };
    }
}

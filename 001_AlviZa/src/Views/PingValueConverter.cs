using System.Globalization;
using System.Windows.Data;

namespace AlviZa.Views
{
    // Ping приходит с префиксом "Ping:" (например "Ping: 47 ms",
    // "Ping: NS"). В карточке сервера/в деталях заголовок "Ping:" уже задан
    // рядом, поэтому префикс срезаем на показе — иначе выходит двойное
    // "Ping: 47 ms". Пустое значение даёт "—"; текст без префикса проходит
    // как есть. Convert-only: обратная операция не нужна.
    public sealed class PingValueConverter : IValueConverter
    {
        private const string Prefix = "Ping:";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or non-string values become empty and end up as "—".
            string text = (value as string ?? string.Empty).Trim();
            if (text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Case-insensitive match, so "PING: 47 ms" also becomes "47 ms".
                text = text[Prefix.Length..].Trim();
            }

            return text.Length == 0 ? "—" : text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

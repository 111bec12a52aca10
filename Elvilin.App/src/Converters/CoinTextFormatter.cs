/*
 * Renders a value to four decimals, plus a space and suffix if given.
 */
namespace Elvilin.App.Converters;

public static class CoinTextFormatter
{
    public static string Format(double value, string? suffix = null)
    {
        var text = $"{value:F4}";
        return string.IsNullOrEmpty(suffix) ? text : $"{text} {suffix}";
    }
}

namespace Box.Applications.Synk.Helpers.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Schreibt den ersten Buchstaben groß ("baseUrl" -> "BaseUrl").
    /// </summary>
    public static string ToUpperFirstChar(this string value)
    {
        return string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0]) + value.Substring(1);
    }
}

/*
 * Decides whether a business attribute holds text, and removes excluded words from a string. Text
 * is judged from the physical column's SQL type. Removal drops each excluded word as a whole word,
 * plus any comma or semicolon after it, then collapses whitespace.
 */
using System.Text.RegularExpressions;

namespace TorvoTia.Widgets.Domain;

public static class ListTextNormalizer
{
    public static bool IsTextAttribute(BusinessAttributeDefinition attribute)
    {
        if (attribute is null)
        {
            return false;
        }

        var sqlType = attribute.PhysicalColumn?.SqlType ?? string.Empty;
        // "char" also matches varchar, nchar and nvarchar, and "text" matches ntext. A calculated
        // attribute with no physical column also counts as text.
        return sqlType.Contains("char", StringComparison.OrdinalIgnoreCase)
               || sqlType.Contains("text", StringComparison.OrdinalIgnoreCase)
               || sqlType.Equals("xml", StringComparison.OrdinalIgnoreCase)
               || (attribute.Calculated is not null && attribute.PhysicalColumn is null);
    }

    public static string Normalize(string? value, string? excludedWords)
    {
        var text = value ?? string.Empty;
        // Only commas split entries, so an entry may hold spaces. Longest first makes the
        // alternation prefer "co ltd" over "co" when both are listed.
        var words = (excludedWords ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(word => word.Length)
            .ToArray();

        if (words.Length > 0)
        {
            // Letter or digit lookarounds keep partial matches inside other words. A following
            // comma or semicolon goes only when whitespace or the end comes after it.
            var pattern = @"(?<![\p{L}\p{N}])(?:" + string.Join("|", words.Select(Regex.Escape)) + @")(?![\p{L}\p{N}])(?:\s*[,;](?=\s|$))?";
            text = Regex.Replace(text, pattern, string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Tested on the original value: "Acme, Ltd" with "Ltd" becomes "Acme, " above, so the
            // leftover trailing ", " is cut here, giving "Acme".
            if (Regex.IsMatch(value ?? string.Empty, @"[,;]\s*(?:" + string.Join("|", words.Select(Regex.Escape)) + @")\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                text = Regex.Replace(text, @"[,;]\s*$", string.Empty);
            }
        }

        return Regex.Replace(text, @"\s+", " ").Trim();
    }
}

/*
 * Turns a calculated attribute's legacy Settings text into a LegacyCalculatedAttributeDefinition.
 * The algorithm comes from LegacyCalculationCatalogProvider.ReadSettingsAlgorithm; the other keys
 * are parsed here into a case-insensitive map. Failure is reported through a false result and a
 * Russian message, not by throwing.
 */
using System.Globalization;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Metadata;

internal static class LegacySettingsReader
{
    /// <summary>
    /// Reads a calculated attribute from its legacy key=value Settings: entries separated by line
    /// breaks or ';', keys matched case-insensitively, the first of a repeated key winning. The
    /// algorithm is decoded as totals' algorithms are.
    /// </summary>
    public static bool TryReadCalculatedAttribute(TorvoTiaAttributeDefinition attribute, out LegacyCalculatedAttributeDefinition? calculated, out string error)
    {
        // The out value must be set on every path; it stays null whenever false is returned.
        calculated = null;
        var algorithm = LegacyCalculationCatalogProvider.ReadSettingsAlgorithm(attribute.Settings);
        if (string.IsNullOrWhiteSpace(algorithm))
        {
            error = "В настройках атрибута нет алгоритма вычисления.";
            return false;
        }

        // TryAdd keeps the first value of a repeated key. An entry with no '=' or with '=' first
        // is skipped. Only the first '=' splits, so "SimpleWhere=a=b" gives "a=b".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in attribute.Settings.Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = entry.IndexOf('=');
            if (separator > 0) values.TryAdd(entry[..separator].Trim(), entry[(separator + 1)..].Trim());
        }

        // A missing key hands null to TryParse, which fails, so an absent ResultType and a
        // non-integer one both end here. The invariant culture keeps the result the same under any
        // machine locale.
        if (!int.TryParse(values.GetValueOrDefault(nameof(LegacyCalculatedAttributeDefinition.ResultType)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var resultType))
        {
            error = "В настройках атрибута не указан целочисленный тип результата (ResultType).";
            return false;
        }

        // Missing text keys become empty strings, and ClassId becomes null when it is absent or
        // not an integer, so only ResultType and the algorithm are required.
        calculated = new LegacyCalculatedAttributeDefinition
        {
            ResultType = resultType,
            Algorithm = algorithm,
            SimpleWhere = values.GetValueOrDefault(nameof(LegacyCalculatedAttributeDefinition.SimpleWhere), ""),
            Limits = values.GetValueOrDefault(nameof(LegacyCalculatedAttributeDefinition.Limits), ""),
            BoolTrue = values.GetValueOrDefault(nameof(LegacyCalculatedAttributeDefinition.BoolTrue), ""),
            BoolFalse = values.GetValueOrDefault(nameof(LegacyCalculatedAttributeDefinition.BoolFalse), ""),
            ClassId = int.TryParse(values.GetValueOrDefault(nameof(LegacyCalculatedAttributeDefinition.ClassId)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var classId) ? classId : null
        };
        error = string.Empty;
        return true;
    }
}

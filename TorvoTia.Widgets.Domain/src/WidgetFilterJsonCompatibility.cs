/*
 * Reads and writes widget filter lists as JSON while tolerating damaged or outdated data.
 * Deserialize parses the root with JsonDocument, deserializes each array element separately, drops
 * elements that fail or lack a positive AttributeId, and passes the rest through Normalize.
 * Serialize also normalizes each filter before writing. Normalize replaces undefined enum numbers
 * with defaults and makes the relative-period fields, offset and external parameter name
 * consistent with the chosen value source.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.Widgets.Domain;

public static class WidgetFilterJsonCompatibility
{
    /// <summary>
    /// Case-insensitive names apply only when reading, so older JSON with different property casing
    /// still binds; writing keeps the declared property names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static string Serialize(IEnumerable<WidgetFilterConfiguration> filters) =>
        JsonSerializer.Serialize(filters.Select(Normalize).ToArray(), Options);

    public static IReadOnlyList<WidgetFilterConfiguration> Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];

        try
        {
            using var document = JsonDocument.Parse(json);
            // A root object or scalar yields an empty list rather than an error.
            if (document.RootElement.ValueKind != JsonValueKind.Array) return [];

            var result = new List<WidgetFilterConfiguration>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                try
                {
                    var filter = JsonSerializer.Deserialize<WidgetFilterConfiguration>(item.GetRawText(), Options);
                    // A JSON null element deserializes to null and, like an AttributeId of zero or
                    // below, is skipped.
                    if (filter is { AttributeId: > 0 }) result.Add(Normalize(filter));
                }
                catch (JsonException)
                {
                    // Битый узел не разрушает всю конфигурацию виджета.
                }
            }
            return result;
        }
        catch (JsonException)
        {
            // Reached when the whole text is not valid JSON; per-element errors are handled inside
            // the loop instead.
            return [];
        }
    }

    private static WidgetFilterConfiguration Normalize(WidgetFilterConfiguration filter)
    {
        // Enum.IsDefined catches numeric values outside the enum, for example an operator of 99,
        // which becomes Equals.
        var source = Enum.IsDefined(filter.ValueSource) ? filter.ValueSource : WidgetFilterValueSource.Literal;
        var operation = Enum.IsDefined(filter.Operator) ? filter.Operator : WidgetFilterOperator.Equals;
        var connector = Enum.IsDefined(filter.Connector) ? filter.Connector : WidgetFilterConnector.And;
        var period = Enum.IsDefined(filter.RelativePeriod) ? filter.RelativePeriod : WidgetRelativePeriod.None;

        if (source != WidgetFilterValueSource.RelativePeriod)
        {
            // Non-period sources clear period and offset; the parameter name is kept, trimmed,
            // only for ExternalParameter.
            return filter with
            {
                Operator = operation,
                ValueSource = source,
                RelativePeriod = WidgetRelativePeriod.None,
                RelativeOffset = 0,
                ExternalParameterName = source == WidgetFilterValueSource.ExternalParameter
                    ? filter.ExternalParameterName?.Trim()
                    : null,
                Connector = connector
            };
        }

        // Поддерживает старые конфигурации с жёсткими интервалами сегодня, текущая неделя и текущий месяц.
        if (period == WidgetRelativePeriod.None) period = LegacyRelativePeriod(operation);
        // Example: source RelativePeriod, period None and operator Equals reach here and turn into
        // a Literal filter.
        if (period == WidgetRelativePeriod.None)
        {
            return filter with
            {
                Operator = operation,
                ValueSource = WidgetFilterValueSource.Literal,
                RelativePeriod = WidgetRelativePeriod.None,
                RelativeOffset = 0,
                Connector = connector
            };
        }

        // Example: operator CurrentWeek with period None becomes period Week, and the offset is
        // clamped into the WidgetRelativePeriodOffset range.
        return filter with
        {
            Operator = operation,
            ValueSource = WidgetFilterValueSource.RelativePeriod,
            RelativePeriod = period,
            RelativeOffset = Math.Clamp(filter.RelativeOffset, WidgetRelativePeriodOffset.Minimum, WidgetRelativePeriodOffset.Maximum),
            ExternalParameterName = null,
            Connector = connector
        };
    }

    private static WidgetRelativePeriod LegacyRelativePeriod(WidgetFilterOperator operation) => operation switch
    {
        WidgetFilterOperator.Today => WidgetRelativePeriod.Day,
        WidgetFilterOperator.CurrentWeek => WidgetRelativePeriod.Week,
        WidgetFilterOperator.CurrentMonth => WidgetRelativePeriod.Month,
        _ => WidgetRelativePeriod.None
    };
}

/*
 * Settings for one captioned value line: the class and optional attribute it draws on, with
 * aggregate and filters, SQL and calculation options, legacy identifiers and display styling.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record WidgetValueLineConfiguration
{
    /// <summary>
    /// Id, Caption and ClassId are required members, so any object initializer must set them or the
    /// code does not compile.
    /// </summary>
    public required string Id { get; init; }

    public required string Caption { get; init; }

    public required int ClassId { get; init; }

    public int? AttributeId { get; init; }

    /// <summary>
    /// Aggregate, CalculationKind and TextAlignment have no initializer, so each takes its enum's
    /// default value when left unset.
    /// </summary>
    public NumberAggregate Aggregate { get; init; }

    public IReadOnlyList<WidgetFilterConfiguration> Filters { get; init; } = [];

    public string? FactorySql { get; init; }

    public string? UserSql { get; init; }

    public WidgetValueCalculationKind CalculationKind { get; init; }

    public string? SqlFunctionName { get; init; }

    public int? LegacyTotalId { get; init; }

    public string? LegacyTotalName { get; init; }

    public string? CaptionColor { get; init; }

    public string? ValueColor { get; init; }

    public string FontFamily { get; init; } = "Segoe UI";

    public double CaptionFontSize { get; init; } = 16;

    public double ValueFontSize { get; init; } = 18;

    public bool IsBold { get; init; } = true;

    public WidgetTextAlignment TextAlignment { get; init; }

    public string? LegacyFormCode { get; init; }
}

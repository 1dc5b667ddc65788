/*
 * Immutable, init-only settings record for a number widget. It covers the data source (class,
 * optional attribute, aggregate, filters, factory or user SQL), position and size, colours, fonts,
 * number formatting, value lines, list settings and catalog and lifecycle state. Changes are made
 * by copying with `with` expressions.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.Widgets.Domain;

public sealed record NumberWidgetConfiguration
{
    /// <summary>
    /// Id, ClassId and Title are `required`, so any object initializer that leaves one of them out
    /// fails to compile.
    /// </summary>
    public required string Id { get; init; }
    public required int ClassId { get; init; }
    public int? AttributeId { get; init; }
    public NumberAggregate Aggregate { get; init; }
    public required string Title { get; init; }
    public int RefreshSeconds { get; init; } = 30;
    /// <summary>
    /// Left and Top are nullable and have no default, unlike Width and Height, which start at 320
    /// by 170.
    /// </summary>
    public double? Left { get; init; }
    public double? Top { get; init; }
    public double Width { get; init; } = 320;
    public double Height { get; init; } = 170;
    public double Opacity { get; init; } = 1.0;
    public WidgetType Type { get; init; }
    public decimal TargetValue { get; init; } = 100;
    public WidgetTheme Theme { get; init; }
    public int DecimalPlaces { get; init; } = 2;
    public double ValueFontSize { get; init; } = 18;
    public double TitleFontSize { get; init; } = 16;
    public string Prefix { get; init; } = "";
    public string Suffix { get; init; } = "";
    public string BackgroundColor { get; init; }
    public string ForegroundColor { get; init; }
    public string BorderColor { get; init; }
    public string FontFamily { get; init; } = "Segoe UI";
    public bool IsBold { get; init; } = true;
    public WidgetTextAlignment TextAlignment { get; init; }
    public WidgetNumberFormat NumberFormat { get; init; }
    public string CurrencySymbol { get; init; } = "₽";
    /// <summary>
    /// "N2" is a standard .NET numeric format with group separators and two decimals, so 1234.5
    /// becomes "1,234.50" under the invariant culture.
    /// </summary>
    public string CustomNumberFormat { get; init; } = "N2";
    public string GroupId { get; init; }
    public double BorderThickness { get; init; } = 1;
    public double CornerRadius { get; init; } = 8;
    public WidgetLifecycleState LifecycleState { get; init; }
    public bool IsPlacementLocked { get; init; }
    public bool IsActive { get; init; } = true;
    public string CatalogSection { get; init; } = "Пользовательские виджеты";
    public string CatalogTheme { get; init; } = "Неклассифицированные";
    /// <summary>
    /// Starts as an empty list rather than null, as ValueLines does.
    /// </summary>
    public IReadOnlyList<WidgetFilterConfiguration> Filters { get; init; } = [];
    public string? FactorySql { get; init; }
    public string? UserSql { get; init; }
    /// <summary>
    /// Computed from UserSql and kept out of JSON, so it is never stored. An empty or
    /// whitespace-only UserSql such as "  " yields false.
    /// </summary>
    [JsonIgnore]
    public bool IsSqlEditedByUser => !string.IsNullOrWhiteSpace(UserSql);
    public string? LegacyFormCode { get; init; }
    public bool OpenLegacyFormOnDoubleClick { get; init; }
    public IReadOnlyList<WidgetValueLineConfiguration> ValueLines { get; init; } = [];
    public WidgetListConfiguration? ListSettings { get; init; }
}

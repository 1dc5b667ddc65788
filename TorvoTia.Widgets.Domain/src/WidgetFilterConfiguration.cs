namespace TorvoTia.Widgets.Domain;

public sealed record WidgetFilterConfiguration
{
    public required int AttributeId { get; init; }

    public WidgetFilterOperator Operator { get; init; } = WidgetFilterOperator.Equals;

    public string? Value { get; init; }

    public string? ValueTo { get; init; }

    /// <summary>
    /// Defaults to Literal; the relative-period and external-parameter fields sit beside Value for
    /// the other sources.
    /// </summary>
    public WidgetFilterValueSource ValueSource { get; init; } = WidgetFilterValueSource.Literal;

    public WidgetRelativePeriod RelativePeriod { get; init; } = WidgetRelativePeriod.None;

    /// <summary>
    /// Defaults to 0; WidgetRelativePeriodOffset.IsValid accepts values from -5 to 5.
    /// </summary>
    public int RelativeOffset { get; init; }

    public string? ExternalParameterName { get; init; }

    /// <summary>
    /// Defaults to And, so filters with no explicit connector are joined with And.
    /// </summary>
    public WidgetFilterConnector Connector { get; init; } = WidgetFilterConnector.And;
}

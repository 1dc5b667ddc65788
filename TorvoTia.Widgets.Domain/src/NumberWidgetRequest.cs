/*
 * Carries the inputs for one number widget: the business object, an optional attribute, the
 * aggregate, filters, an optional SQL override and an optional user execution context.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record NumberWidgetRequest
{
    public required BusinessObjectDefinition BusinessObject { get; init; }

    public IReadOnlyList<BusinessObjectDefinition> AvailableObjects { get; init; } =
        Array.Empty<BusinessObjectDefinition>();

    public BusinessAttributeDefinition? Attribute { get; init; }

    /// <summary>
    /// The aggregate defaults to Count, and both lists default to empty arrays, so only
    /// BusinessObject has to be set.
    /// </summary>
    public NumberAggregate Aggregate { get; init; } = NumberAggregate.Count;

    public IReadOnlyList<WidgetFilterDefinition> Filters { get; init; } =
        Array.Empty<WidgetFilterDefinition>();

    public string? SqlOverride { get; init; }

    public UserExecutionContext? ExecutionContext { get; init; }
}

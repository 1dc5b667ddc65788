/*
 * Pairs a filter configuration with the business attribute it applies to.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record WidgetFilterDefinition
{
    public required BusinessAttributeDefinition Attribute { get; init; }

    public required WidgetFilterConfiguration Configuration { get; init; }
}

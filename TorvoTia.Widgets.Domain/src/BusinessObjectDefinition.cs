/*
 * Groups a class's metadata with its own tables, related tables and attributes; the class counts
 * as mapped with at least one class table, and is labelled like (7) Orders.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record BusinessObjectDefinition
{
    public required TorvoTiaClassDefinition Metadata { get; init; }

    public required IReadOnlyList<PhysicalTableDefinition> ClassTables { get; init; }

    public required IReadOnlyList<PhysicalTableDefinition> RelatedTables { get; init; }

    public required IReadOnlyList<BusinessAttributeDefinition> Attributes { get; init; }

    public bool IsMapped => ClassTables.Count > 0;

    public string DisplayName => $"({Metadata.Id}) {Metadata.Name}";
}

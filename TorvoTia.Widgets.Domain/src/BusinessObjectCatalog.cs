/*
 * Groups business object definitions with the physical table definitions that are listed as
 * unmapped.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record BusinessObjectCatalog
{
    public required IReadOnlyList<BusinessObjectDefinition> Objects { get; init; }

    public required IReadOnlyList<PhysicalTableDefinition> UnmappedTables { get; init; }
}

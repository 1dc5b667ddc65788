/*
 * Models database tables by schema, name and columns; each column carries its SQL type and
 * nullable, numeric and computed flags, which attribute definitions read to allow aggregation and
 * filtering.
 */
namespace TorvoTia.Widgets.Domain;

public sealed record PhysicalColumnDefinition
{
    public required string Name { get; init; }

    public required string SqlType { get; init; }

    public bool IsNullable { get; init; }

    public bool IsNumeric { get; init; }

    public bool IsComputed { get; init; }
}

public sealed record PhysicalTableDefinition
{
    public required string Schema { get; init; }

    public required string Name { get; init; }

    public required IReadOnlyList<PhysicalColumnDefinition> Columns { get; init; }
}

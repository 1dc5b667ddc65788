/*
 * Combines an attribute's metadata with its mapped physical column, optional reference lookup and
 * legacy calculation settings, and derives from them whether the attribute can be aggregated,
 * filtered or shown through a reference.
 */
namespace TorvoTia.Widgets.Domain;

public sealed partial record BusinessAttributeDefinition
{
    public required TorvoTiaAttributeDefinition Metadata { get; init; }

    public PhysicalTableDefinition? PhysicalTable { get; init; }

    public PhysicalColumnDefinition? PhysicalColumn { get; init; }

    public PhysicalTableDefinition? ReferenceTable { get; init; }

    public PhysicalColumnDefinition? ReferenceDisplayColumn { get; init; }

    public bool IsLegacyCalculated { get; init; }

    public LegacyCalculatedAttributeDefinition? Calculated { get; init; }

    public bool IsMapped => PhysicalTable is not null && PhysicalColumn is not null;

    public SystemAttributeKind? SystemKind { get; init; }

    /// <summary>
    /// Counts as a reference only when ReferenceClassId is above zero; null or 0 both mean no
    /// reference.
    /// </summary>
    public bool IsReference => Metadata.ReferenceClassId is > 0;

    /// <summary>
    /// A numeric column that holds a reference key is excluded, so key values are never treated as
    /// summable.
    /// </summary>
    public bool IsNumeric => (PhysicalColumn?.IsNumeric ?? false) && !IsReference;

    public bool IsCalculatedAttribute => IsLegacyCalculated ||
        Calculated is not null ||
        Metadata.IsCalculated ||
        (PhysicalColumn?.IsComputed ?? false);

    public bool CanAggregate => !IsSystem && ((IsMapped && IsNumeric) || Calculated is not null);

    /// <summary>
    /// Any calculated source or computed column blocks filtering, even when the attribute is
    /// mapped.
    /// </summary>
    public bool CanFilter => IsMapped && Calculated is null && !IsLegacyCalculated && PhysicalColumn?.IsComputed != true;

    public bool HasReferenceDisplay => ReferenceTable is not null && ReferenceDisplayColumn is not null;

    /// <summary>
    /// Id 15 with Name Price gives (P15) Price.
    /// </summary>
    public string DisplayName => IsSystem
        ? "[Системное] " + Metadata.Name
        : $"(P{Metadata.Id}) {Metadata.Name}";
}

public sealed record LegacyCalculatedAttributeDefinition
{
    public required int ResultType { get; init; }

    public required string Algorithm { get; init; }

    public string SimpleWhere { get; init; } = "";

    public string Limits { get; init; } = "";

    public string BoolTrue { get; init; } = "";

    public string BoolFalse { get; init; } = "";

    public int? ClassId { get; init; }
}

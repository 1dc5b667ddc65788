/*
 * Immutable record for one attribute definition, carrying its class id, an optional reference
 * class, settings text and a deletion flag.
 */
using System.Text.Json.Serialization;

namespace TorvoTia.Widgets.Domain;

public sealed record TorvoTiaAttributeDefinition
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public required int ClassId { get; init; }
    public int? ReferenceClassId { get; init; }
    public int? Type { get; init; }
    public bool ShowInReferences { get; init; }
    public string Settings { get; init; } = "";
    public bool IsDeleted { get; init; }

    /// <summary>
    /// True only when Type equals 14; a null Type yields false.
    /// </summary>
    public bool IsCalculated => Type is 14;
}

using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Metadata;

internal static class LegacySystemAttributeProfile
{
    /// <summary>
    /// Negative ids never meet a real attribute's id.
    /// </summary>
    private static readonly (SystemAttributeKind Kind, int Id, string Name)[] Kinds =
    [
        (SystemAttributeKind.CreatedAt, -1, "Дата создания"),
        (SystemAttributeKind.ModifiedAt, -2, "Дата изменения"),
        (SystemAttributeKind.CreatedBy, -3, "Создал"),
        (SystemAttributeKind.ModifiedBy, -4, "Изменил")
    ];

    /// <summary>
    /// One attribute per kind whose column, named as the kind, stands in the class tables; the
    /// first table in the given order (leaf class first) wins, and an absent column gives nothing.
    /// </summary>
    public static IEnumerable<BusinessAttributeDefinition> Find(int classId, IReadOnlyList<PhysicalTableDefinition> classTables)
    {
        foreach (var (kind, id, name) in Kinds)
        {
            foreach (var table in classTables)
            {
                var column = table.Columns.FirstOrDefault(item => item.Name.Equals(kind.ToString(), StringComparison.OrdinalIgnoreCase));
                if (column is null) continue;

                yield return new BusinessAttributeDefinition
                {
                    Metadata = new TorvoTiaAttributeDefinition { Id = id, Name = name, ClassId = classId },
                    SystemKind = kind,
                    PhysicalTable = table,
                    PhysicalColumn = column
                };
                break;
            }
        }
    }
}

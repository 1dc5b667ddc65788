/*
 * Maps exactly one attribute, class 100 with id 848, onto the Attr100 table and its P2128 column,
 * matched case-insensitively among the supplied class tables; any other attribute is rejected.
 */
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Metadata;

internal static class LegacyCalculatedAttributeProfile
{
    public static bool TryMap(TorvoTiaAttributeDefinition attribute, IReadOnlyList<PhysicalTableDefinition> classTables, out PhysicalTableDefinition? table, out PhysicalColumnDefinition? column)
    {
        table = null;
        column = null;
        if (attribute.ClassId != 100)
        {
            return false;
        }

        if (attribute.Id != 848)
        {
            return false;
        }

        table = classTables.FirstOrDefault(item => item.Name.Equals("Attr100", StringComparison.OrdinalIgnoreCase));
        column = table?.Columns.FirstOrDefault(item => item.Name.Equals("P2128", StringComparison.OrdinalIgnoreCase));
        // When Attr100 exists but lacks P2128, this returns false while table is still set.
        return table is not null && column is not null;
    }
}

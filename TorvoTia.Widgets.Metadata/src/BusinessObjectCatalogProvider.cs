/*
 * Builds a catalog of business objects by matching class and attribute metadata against SQL Server
 * tables whose names are Attr followed by a digit. BuildAsync opens one connection, reads the
 * table and column schema once, and keeps one table per name. For each class it then walks the
 * base-class chain to collect the Attr{id} tables and maps every attribute in that chain to a
 * P{id} column. Tables that no class claimed are returned as unmapped.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Connection;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Metadata;

public sealed class BusinessObjectCatalogProvider : IBusinessObjectCatalogProvider
{
    /// <summary>
    /// Compared with the sys.types name for each column's user_type_id, so a column of an alias
    /// type is checked by the alias name, not by its base type.
    /// </summary>
    private static readonly HashSet<string> NumericTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "tinyint", "smallint", "int", "bigint", "decimal", "numeric", "money", "smallmoney", "float", "real"
    };

    private readonly SqlServerConnectionStringFactory connectionStringFactory;
    public BusinessObjectCatalogProvider(SqlServerConnectionStringFactory connectionStringFactory) => this.connectionStringFactory = connectionStringFactory;

    public async Task<BusinessObjectCatalog> BuildAsync(ConnectionInput input, TorvoTiaMetadataCatalog metadata, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(connectionStringFactory.Create(input));
        await connection.OpenAsync(cancellationToken);
        var physicalTables = await ReadPhysicalSchemaAsync(connection, cancellationToken);
        // Same-named tables in several schemas collapse to one. dbo wins; otherwise the stable
        // sort keeps the first in query order, which is schema name ascending. Example: Attr12 in
        // archive and sales resolves to archive.Attr12.
        var tableByName = physicalTables.GroupBy(table => table.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderBy(table => table.Schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) ? 0 : 1).First(), StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two classes share an Id.
        var classesById = metadata.Classes.ToDictionary(item => item.Id);
        var usedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var objects = new List<BusinessObjectDefinition>();

        foreach (var classDefinition in metadata.Classes.OrderBy(item => item.Name))
        {
            // The hierarchy runs from the class itself to its root, so classTables lists the
            // class's own table first, and MapAttribute searches in that order.
            var hierarchy = GetHierarchy(classDefinition, classesById);
            var classTables = hierarchy.Select(item => tableByName.GetValueOrDefault($"Attr{item.Id}")).Where(table => table is not null).Cast<PhysicalTableDefinition>().ToArray();
            // Keys are schema-qualified, so a same-named table that lost the dbo preference is
            // never marked used and ends up in UnmappedTables.
            foreach (var table in classTables) usedTables.Add($"{table.Schema}.{table.Name}");
            var attributes = metadata.Attributes
                .Where(attribute => hierarchy.Any(item => item.Id == attribute.ClassId))
                .Select(attribute =>
                {
                    var mapped = MapAttribute(attribute, classTables, metadata, tableByName);
                    // Calculated is set whether or not a physical column was found.
                    return mapped with { Calculated = LegacySettingsReader.TryReadCalculatedAttribute(attribute, out var calculated, out _) ? calculated : null };
                })
                .Concat(LegacySystemAttributeProfile.Find(classDefinition.Id, classTables))
                .OrderBy(attribute => attribute.IsSystem)
                .ThenBy(attribute => attribute.Metadata.Id)
                .ToArray();
            objects.Add(new BusinessObjectDefinition { Metadata = classDefinition, ClassTables = classTables, RelatedTables = [], Attributes = attributes });
        }

        return new BusinessObjectCatalog { Objects = objects, UnmappedTables = physicalTables.Where(table => !usedTables.Contains($"{table.Schema}.{table.Name}")).ToArray() };
    }

    private static IReadOnlyList<TorvoTiaClassDefinition> GetHierarchy(TorvoTiaClassDefinition leaf, IReadOnlyDictionary<int, TorvoTiaClassDefinition> classes)
    {
        var result = new List<TorvoTiaClassDefinition>();
        var visited = new HashSet<int>();
        var current = leaf;
        // visited.Add stops the walk on a cycle. If A's base is B and B's base is A, the result is
        // [A, B]. The walk also ends when a base Id is not in the dictionary.
        while (current is not null && visited.Add(current.Id))
        {
            result.Add(current);
            current = current.BaseClassId is int baseId && classes.TryGetValue(baseId, out var baseClass) ? baseClass : null;
        }

        return result;
    }

    private static BusinessAttributeDefinition MapAttribute(TorvoTiaAttributeDefinition attribute, IReadOnlyList<PhysicalTableDefinition> classTables, TorvoTiaMetadataCatalog metadata, IReadOnlyDictionary<string, PhysicalTableDefinition> tableByName)
    {
        // The legacy calculated mapping takes precedence over any P{id} column lookup.
        if (LegacyCalculatedAttributeProfile.TryMap(attribute, classTables, out var calculatedTable, out var calculatedColumn))
            return new BusinessAttributeDefinition { Metadata = attribute, PhysicalTable = calculatedTable, PhysicalColumn = calculatedColumn, IsLegacyCalculated = true };

        var columnName = $"P{attribute.Id}";
        foreach (var table in classTables)
        {
            // The first table in hierarchy order that has the column wins, so a subclass table
            // shadows a base-class table.
            var column = table.Columns.FirstOrDefault(item => item.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
            if (column is null) continue;

            PhysicalTableDefinition? referenceTable = null;
            PhysicalColumnDefinition? referenceColumn = null;
            // The display column comes from the lowest-Id ShowInReferences attribute of the
            // referenced class itself, not its base classes, that has a P{id} column in
            // Attr{referenceClassId}. If there is none, it stays null.
            if (attribute.ReferenceClassId is int referenceClassId and > 0 && tableByName.TryGetValue($"Attr{referenceClassId}", out referenceTable))
            {
                referenceColumn = metadata.Attributes
                .Where(item => item.ClassId == referenceClassId && item.ShowInReferences)
                .OrderBy(item => item.Id)
                .Select(item => referenceTable.Columns.FirstOrDefault(candidate => candidate.Name.Equals($"P{item.Id}", StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(item => item is not null);
            }

            return new BusinessAttributeDefinition
            {
                Metadata = attribute,
                PhysicalTable = table,
                PhysicalColumn = column,
                ReferenceTable = referenceTable,
                ReferenceDisplayColumn = referenceColumn
            };
        }

        // No table in the chain has the column, so the attribute is still listed, just without
        // physical mapping.
        return new BusinessAttributeDefinition { Metadata = attribute };
    }

    private static async Task<IReadOnlyList<PhysicalTableDefinition>> ReadPhysicalSchemaAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        var rows = new List<(string Schema, string Table, PhysicalColumnDefinition Column)>();
        // Only user tables named Attr plus a digit are read, and only columns the caller can
        // SELECT, either by table permission or by column permission.
        await using var command = new SqlCommand(@"SELECT s.name, t.name, c.name, ty.name, c.is_nullable, c.is_computed
FROM sys.tables t
JOIN sys.schemas s ON s.schema_id = t.schema_id
JOIN sys.columns c ON c.object_id = t.object_id
JOIN sys.types ty ON ty.user_type_id = c.user_type_id
WHERE t.is_ms_shipped = 0
  AND t.name LIKE N'Attr[0-9]%'
  AND (
      HAS_PERMS_BY_NAME(QUOTENAME(s.name) + N'.' + QUOTENAME(t.name), N'OBJECT', N'SELECT') = 1
      OR HAS_PERMS_BY_NAME(QUOTENAME(s.name) + N'.' + QUOTENAME(t.name), N'OBJECT', N'SELECT', c.name, N'COLUMN') = 1
  )
ORDER BY s.name, t.name, c.column_id;", connection) { CommandTimeout = 60 };
        // SequentialAccess requires fields to be read in ascending ordinal order, which the loop
        // below follows.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var schema = reader.GetString(0);
            var table = reader.GetString(1);
            var columnName = reader.GetString(2);
            var sqlType = reader.GetString(3);
            var nullable = reader.GetBoolean(4);
            var computed = reader.GetBoolean(5);
            rows.Add((schema, table, new PhysicalColumnDefinition { Name = columnName, SqlType = sqlType, IsNullable = nullable, IsNumeric = NumericTypes.Contains(sqlType), IsComputed = computed }));
        }

        // Tables without an ObjectID column are dropped here, so they appear neither in mapped
        // objects nor in UnmappedTables. Columns keep column_id order.
        return rows.GroupBy(row => (row.Schema, row.Table)).Where(group => group.Any(row => row.Column.Name.Equals("ObjectID", StringComparison.OrdinalIgnoreCase))).Select(group => new PhysicalTableDefinition { Schema = group.Key.Schema, Name = group.Key.Table, Columns = group.Select(row => row.Column).ToArray() }).ToArray();
    }
}

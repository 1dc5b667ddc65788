/*
 * Loads class and attribute definitions from a SQL Server database over one connection and
 * packages them into a TorvoTiaMetadataCatalog. LoadAsync opens the connection, reads classes
 * first and then attributes, and each helper disposes its reader before the next query runs.
 * Attribute loading copes with a schema or permission set that lacks optional columns by putting
 * typed constants in their place. Certain SQL errors produce an empty attribute list. Attributes
 * whose class was not loaded are dropped before the catalog is returned.
 */
using System.Data;
using System.Text;
using System.Runtime.ExceptionServices;
using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Connection;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Metadata;

public interface ITorvoTiaMetadataProvider
{
    Task<TorvoTiaMetadataCatalog> LoadAsync(
        ConnectionInput input,
        CancellationToken cancellationToken = default);
}

public sealed class TorvoTiaMetadataProvider(
    SqlServerConnectionStringFactory connectionStringFactory
) : ITorvoTiaMetadataProvider
{
    private readonly SqlServerConnectionStringFactory _connectionStringFactory = connectionStringFactory;
    public async Task<TorvoTiaMetadataCatalog> LoadAsync(
        ConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_connectionStringFactory.Create(input));
        await connection.OpenAsync(cancellationToken);

        var classes = await LoadClassesAsync(connection, cancellationToken);
        IReadOnlyList<TorvoTiaAttributeDefinition> attributes;
        try
        {
            attributes = await LoadAttributesAsync(connection, cancellationToken);
        }
        catch (SqlException ex) when (ex.Number is 207 or 208 or 229 or 230)
        {
            attributes = [];
        }

        // Keeps only attributes whose ClassId matches a loaded class, so an attribute that points
        // at a class absent from _STClasses never reaches the catalog.
        var classIds = classes.Select(item => item.Id).ToHashSet();
        attributes = attributes.Where(attribute => classIds.Contains(attribute.ClassId)).ToArray();
        return new TorvoTiaMetadataCatalog { Classes = classes, Attributes = attributes };
    }

    private static async Task<IReadOnlyList<TorvoTiaClassDefinition>> LoadClassesAsync(
        SqlConnection connection, CancellationToken cancellationToken)
    {
        var result = new List<TorvoTiaClassDefinition>();
        // Classes come back sorted by name and then by id, and LoadAsync passes that order into
        // the catalog unchanged.
        await using var command = new SqlCommand("""
SELECT ClassesID, ClassesName, ClassesBaseID
FROM dbo._STClasses
ORDER BY ClassesName, ClassesID;
""", connection) { CommandTimeout = 30 };

        await using var reader = await command.ExecuteReaderAsync(
            CommandBehavior.SequentialAccess,
            cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            // Ids go through Convert.ToInt32, so any numeric column type that converts to int is
            // accepted. A null name becomes a placeholder built from the id.
            var id = Convert.ToInt32(reader.GetValue(0));
            result.Add(new TorvoTiaClassDefinition
            {
                Id = id,
                Name = reader.IsDBNull(1) ? $"Класс {id}" : reader.GetString(1),
                BaseClassId = reader.IsDBNull(2) ? null : Convert.ToInt32(reader.GetValue(2))
            });
        }

        return result;
    }

    private static async Task<IReadOnlyList<TorvoTiaAttributeDefinition>> LoadAttributesAsync(
        SqlConnection connection, CancellationToken cancellationToken)
    {
        var result = new List<TorvoTiaAttributeDefinition>();
        // The query text is built at run time. Each optional column is selected only when it
        // exists and the caller may SELECT it; otherwise a typed constant stands in, which keeps
        // eight columns in a fixed order. IsDeleted differs: a missing column reads as not
        // deleted, but an unreadable one reads as 1, so every row is then skipped at the filter
        // below.
        await using var command = new SqlCommand("""
DECLARE @columns nvarchar(max) = N'';
SELECT @columns =
    N'SELECT ID, ' +
    CASE WHEN COL_LENGTH(N'dbo._STAttributes', N'Name') IS NOT NULL AND HAS_PERMS_BY_NAME(N'dbo._STAttributes', N'OBJECT', N'SELECT', N'Name', N'COLUMN') = 1 THEN N'Name' ELSE N'CAST(NULL AS nvarchar(256))' END + N', ClassID, ' +
    CASE WHEN COL_LENGTH(N'dbo._STAttributes', N'RefClassID') IS NOT NULL AND HAS_PERMS_BY_NAME(N'dbo._STAttributes', N'OBJECT', N'SELECT', N'RefClassID', N'COLUMN') = 1 THEN N'RefClassID' ELSE N'CAST(NULL AS int)' END + N', ' +
    CASE WHEN COL_LENGTH(N'dbo._STAttributes', N'Type') IS NOT NULL AND HAS_PERMS_BY_NAME(N'dbo._STAttributes', N'OBJECT', N'SELECT', N'Type', N'COLUMN') = 1 THEN N'Type' ELSE N'CAST(NULL AS int)' END + N', ' +
    CASE WHEN COL_LENGTH(N'dbo._STAttributes', N'ShowInReferences') IS NOT NULL AND HAS_PERMS_BY_NAME(N'dbo._STAttributes', N'OBJECT', N'SELECT', N'ShowInReferences', N'COLUMN') = 1 THEN N'ShowInReferences' ELSE N'CAST(0 AS bit)' END + N', ' +
    CASE WHEN COL_LENGTH(N'dbo._STAttributes', N'Settings') IS NOT NULL AND HAS_PERMS_BY_NAME(N'dbo._STAttributes', N'OBJECT', N'SELECT', N'Settings', N'COLUMN') = 1 THEN N'Settings' ELSE N'CAST(N'''' AS nvarchar(max))' END + N', ' +
    CASE WHEN COL_LENGTH(N'dbo._STAttributes', N'IsDeleted') IS NULL THEN N'CAST(0 AS bit)'
        WHEN HAS_PERMS_BY_NAME(N'dbo._STAttributes', N'OBJECT', N'SELECT', N'IsDeleted', N'COLUMN') = 1 THEN N'IsDeleted'
        ELSE N'CAST(1 AS bit)' END +
    N' FROM dbo._STAttributes ORDER BY ClassID, ID';
EXEC sys.sp_executesql @columns;
""", connection) { CommandTimeout = 30 };

        await using var reader = await command.ExecuteReaderAsync(
            CommandBehavior.SequentialAccess,
            cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            // SequentialAccess requires columns to be read in increasing ordinal order. The
            // initializer reads 0 through 7 in order, so reordering these reads would fail.
            var id = Convert.ToInt32(reader.GetValue(0));
            var attribute = new TorvoTiaAttributeDefinition
            {
                Id = id,
                Name = reader.IsDBNull(1) ? $"Атрибут {id}" : reader.GetString(1),
                ClassId = Convert.ToInt32(reader.GetValue(2)),
                ReferenceClassId = reader.IsDBNull(3) ? null : Convert.ToInt32(reader.GetValue(3)),
                Type = reader.IsDBNull(4) ? null : Convert.ToInt32(reader.GetValue(4)),
                ShowInReferences = !reader.IsDBNull(5) && Convert.ToBoolean(reader.GetValue(5)),
                Settings = reader.IsDBNull(6) ? "" : reader.GetString(6),
                IsDeleted = !reader.IsDBNull(7) && Convert.ToBoolean(reader.GetValue(7))
            };

            // Deleted rows are dropped here rather than in SQL, so the result holds only
            // attributes not flagged as deleted.
            if (!attribute.IsDeleted)
                result.Add(attribute);
        }

        return result;
    }
}

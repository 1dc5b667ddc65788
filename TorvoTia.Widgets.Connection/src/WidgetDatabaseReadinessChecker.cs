/*
 * Runs one read-only query against the chosen SQL Server database and turns its single row into a
 * WidgetDatabaseReadiness. Column 0 says whether the login counts as administrator (sysadmin,
 * db_owner or dbo). Columns 1 to 16 map in order onto sixteen named checks: the templates table
 * and its columns, SELECT permission on it, and three further tables. Those checks then yield the
 * schema flag and the read flag.
 */
using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Connection;

/// <summary>Проверяет готовность выбранной БД к основному режиму.</summary>
public sealed class WidgetDatabaseReadinessChecker
{
    private readonly SqlServerConnectionStringFactory _connectionStringFactory;

    /// <summary>Создает проверщик с фабрикой строки подключения.</summary>
    public WidgetDatabaseReadinessChecker(
        SqlServerConnectionStringFactory connectionStringFactory)
    {
        _connectionStringFactory = connectionStringFactory;
    }

    /// <summary>Выполняет read-only проверку прав, таблиц и полей.</summary>
    public async Task<WidgetDatabaseReadiness> CheckAsync(
        ConnectionInput input,
        CancellationToken cancellationToken = default)
    {
        // The connection string comes from the factory for the given input; the connection and
        // command are disposed when the method returns.
        await using SqlConnection connection = new(
            _connectionStringFactory.Create(input));
        await connection.OpenAsync(cancellationToken);
        await using SqlCommand command = connection.CreateCommand();
        // The query returns one row of seventeen integers, each 1 or 0; COL_LENGTH gives NULL when
        // either the table or the column is absent, so missing columns read as 0.
        command.CommandText = """
SELECT
    CASE WHEN IS_SRVROLEMEMBER(N'sysadmin') = 1
        OR IS_MEMBER(N'db_owner') = 1 OR USER_NAME() = N'dbo' THEN 1 ELSE 0 END,
    CASE WHEN OBJECT_ID(N'dbo._SW_WidgetTemplates', N'U') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'WidgetTemplateId') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'Title') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'WidgetType') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'ClassId') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'AttributeId') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'ConfigurationJson') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'IsPublished') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'IsDeleted') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'ModifiedAt') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'ModifiedBy') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN COL_LENGTH(N'dbo._SW_WidgetTemplates', N'ConfigurationVersion') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN HAS_PERMS_BY_NAME(N'dbo._SW_WidgetTemplates', N'OBJECT', N'SELECT') = 1
        THEN 1 ELSE 0 END,
    CASE WHEN OBJECT_ID(N'dbo._SW_WidgetCatalogNodes', N'U') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN OBJECT_ID(N'dbo._SW_SchemaMigrations', N'U') IS NOT NULL THEN 1 ELSE 0 END,
    CASE WHEN OBJECT_ID(N'dbo._SW_DatabaseIdentity', N'U') IS NOT NULL THEN 1 ELSE 0 END;
""";
        await using SqlDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken);
        // One row is expected; an empty result throws rather than reporting the database as
        // unready.
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException(
                "SQL Server не вернул результат проверки готовности БД.");
        }

        bool isAdministrator = reader.GetInt32(0) == 1;
        // The name order must match the query's column order: index + 1 skips the administrator
        // column, so name 12 ("Чтение…") reads column 13, the HAS_PERMS_BY_NAME result, and
        // indexes 13–15 are marked administrator-only.
        WidgetDatabaseCheck[] checks = new[]
        {
            "Таблица dbo._SW_WidgetTemplates",
            "Поле WidgetTemplateId",
            "Поле Title",
            "Поле WidgetType",
            "Поле ClassId",
            "Поле AttributeId",
            "Поле ConfigurationJson",
            "Поле IsPublished",
            "Поле IsDeleted",
            "Поле ModifiedAt",
            "Поле ModifiedBy",
            "Поле ConfigurationVersion",
            "Чтение dbo._SW_WidgetTemplates",
            "Таблица dbo._SW_WidgetCatalogNodes",
            "Таблица dbo._SW_SchemaMigrations",
            "Таблица dbo._SW_DatabaseIdentity"
        }.Select((name, index) => new WidgetDatabaseCheck(
            name, reader.GetInt32(index + 1) == 1, index >= 13)).ToArray();
        // The schema flag ignores index 12 and, for non-administrators, indexes 13–15; for
        // example, a non-administrator with _SW_SchemaMigrations missing still gets
        // HasRequiredSchema true. The read flag is the permission check alone.
        return new WidgetDatabaseReadiness(
            isAdministrator,
            checks.Where((_, index) => index != 12 && (isAdministrator || index < 13))
                .All(check => check.Passed),
            checks[12].Passed)
        {
            // All sixteen checks are kept, including the administrator-only ones left out of the
            // schema flag.
            Checks = checks
        };
    }
}

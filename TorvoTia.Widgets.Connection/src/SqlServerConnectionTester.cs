/*
 * Checks a ConnectionInput by opening a real SQL Server connection and reports the outcome as a
 * ConnectionTestResult instead of throwing. TestAsync opens the connection through the shared
 * string factory, reads the server identity, then probes the metadata tables. Any failure becomes
 * an unsuccessful result tagged with a stage, a Russian user message and an error code. A database
 * without dbo._STClasses counts as unsupported, while a missing or unreadable dbo._STAttributes
 * still succeeds, with an attribute count of zero and a warning message.
 */
using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Connection;

public sealed class SqlServerConnectionTester : IConnectionTester
{
    private readonly SqlServerConnectionStringFactory _connectionStringFactory;

    public SqlServerConnectionTester(SqlServerConnectionStringFactory connectionStringFactory)
    {
        _connectionStringFactory = connectionStringFactory;
    }

    /// <summary>
    /// Both helpers run in sequence on the one connection opened here, and await using disposes it
    /// on every path.
    /// </summary>
    public async Task<ConnectionTestResult> TestAsync(ConnectionInput input, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validation failures from the factory, such as a blank server, are thrown inside the
            // try and come back through the general catch with the OpenConnection stage.
            await using var connection = new SqlConnection(_connectionStringFactory.Create(input));
            await connection.OpenAsync(cancellationToken);

            var identity = await ReadIdentityAsync(connection, cancellationToken);
            var metadata = await ReadMetadataCountsAsync(connection, cancellationToken);

            // A missing attributes table alone never fails the test; only the class table decides
            // whether the database is supported.
            if (!metadata.HasClasses)
            {
                return new ConnectionTestResult
                {
                    IsSuccessful = false,
                    Stage = ConnectionTestStage.TorvoTiaDatabaseValidation,
                    MessageRu = "Таблица классов _STClasses недоступна.",
                    Error = new ConnectionError("METADATA_TABLES_MISSING", "Выбранная база не поддерживается приложением виджетов.")
                };
            }

            return new ConnectionTestResult
            {
                IsSuccessful = true,
                Stage = ConnectionTestStage.Completed,
                MessageRu = metadata.HasAttributes
                    ? "Подключение успешно. Метаданные классов и атрибутов доступны."
                    : "Подключение успешно. Атрибуты недоступны: возможности выбора атрибутов ограничены.",
                DatabaseInfo = new TorvoTiaDatabaseInfo
                {
                    ServerName = identity.ServerName,
                    DatabaseName = identity.DatabaseName,
                    OriginalLogin = identity.OriginalLogin,
                    SqlServerVersion = identity.ProductVersion,
                    ClassCount = metadata.ClassCount,
                    AttributeCount = metadata.AttributeCount,
                    HasAttributeMetadata = metadata.HasAttributes
                }
            };
        }
        catch (SqlException exception)
        {
            // The SQL error number chooses both the stage and the message, so 18456 gives the
            // Authentication stage with the credentials message and 4060 gives OpenDatabase.
            return new ConnectionTestResult
            {
                IsSuccessful = false,
                Stage = MapStage(exception.Number),
                MessageRu = GetRussianMessage(exception.Number),
                Error = new ConnectionError("SQL_CONNECTION_FAILED", exception.Message, exception.Number)
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException escape, so a cancelled token ends the
            // call with an exception. Any other error, including an overflow from the row counts,
            // becomes CONNECTION_TEST_FAILED at the OpenConnection stage.
            return new ConnectionTestResult
            {
                IsSuccessful = false,
                Stage = ConnectionTestStage.OpenConnection,
                MessageRu = "Не удалось проверить подключение.",
                Error = new ConnectionError("CONNECTION_TEST_FAILED", exception.Message)
            };
        }
    }

    /// <summary>
    /// Reads a single row holding the server name, the current database, the original login and the
    /// product version.
    /// </summary>
    private static async Task<(string ServerName, string DatabaseName, string OriginalLogin, string ProductVersion)>
        ReadIdentityAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        const string sql = """
            SELECT
                CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)),
                DB_NAME(),
                ORIGINAL_LOGIN(),
                CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128));
            """;

        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 15 };
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, cancellationToken);
        await reader.ReadAsync(cancellationToken);

        return (
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3));
    }

    /// <summary>
    /// First checks with OBJECT_ID whether each user table exists, then counts rows only for the
    /// tables that exist, returning zero for every count it skipped.
    /// </summary>
    private static async Task<(bool HasClasses, bool HasAttributes, int ClassCount, int AttributeCount)>
        ReadMetadataCountsAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        const string existsSql = """
            SELECT
                CASE WHEN OBJECT_ID(N'dbo._STClasses', N'U') IS NOT NULL THEN 1 ELSE 0 END,
                CASE WHEN OBJECT_ID(N'dbo._STAttributes', N'U') IS NOT NULL THEN 1 ELSE 0 END;
            """;

        await using var existsCommand = new SqlCommand(existsSql, connection) { CommandTimeout = 15 };
        await using var existsReader = await existsCommand.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow, cancellationToken);
        await existsReader.ReadAsync(cancellationToken);

        var hasClasses = existsReader.GetInt32(0) == 1;
        var hasAttributes = existsReader.GetInt32(1) == 1;
        // The existence reader is closed explicitly before the count commands run. The connection
        // string disables MultipleActiveResultSets, so no other command can execute while a reader
        // is still open on this connection.
        await existsReader.DisposeAsync();

        if (!hasClasses)
        {
            return (false, hasAttributes, 0, 0);
        }

        await using var classCommand = new SqlCommand("SELECT COUNT_BIG(*) FROM dbo._STClasses", connection)
        { CommandTimeout = 30 };
        // COUNT_BIG returns a bigint, and the checked cast throws OverflowException for counts
        // above int.MaxValue instead of wrapping.
        var classCount = checked((int)Convert.ToInt64(await classCommand.ExecuteScalarAsync(cancellationToken)));

        if (!hasAttributes)
        {
            return (true, false, classCount, 0);
        }

        // If the attributes table exists but counting it fails with error 208, 229 or 230, the
        // result drops to no attributes instead of failing the whole test; other SQL errors
        // propagate to TestAsync.
        try
        {
            await using var attributeCommand = new SqlCommand("SELECT COUNT_BIG(*) FROM dbo._STAttributes", connection)
            { CommandTimeout = 30 };
            var attributeCount = checked((int)Convert.ToInt64(await attributeCommand.ExecuteScalarAsync(cancellationToken)));
            return (true, true, classCount, attributeCount);
        }
        catch (SqlException exception) when (exception.Number is 208 or 229 or 230)
        {
            return (true, false, classCount, 0);
        }
    }

    /// <summary>
    /// Only two numbers have their own stages; every other number defaults to OpenConnection.
    /// </summary>
    private static ConnectionTestStage MapStage(int sqlErrorNumber) => sqlErrorNumber switch
    {
        18456 => ConnectionTestStage.Authentication,
        4060 => ConnectionTestStage.OpenDatabase,
        _ => ConnectionTestStage.OpenConnection
    };

    /// <summary>
    /// Four numbers share the interrupted-connection message, and any number not listed gets the
    /// general message asking the user to check the server, database and credentials.
    /// </summary>
    private static string GetRussianMessage(int sqlErrorNumber) => sqlErrorNumber switch
    {
        -2 => "Истекло время ожидания подключения к SQL Server.",
        53 => "Сервер SQL Server не найден или недоступен.",
        10054 => "Сервер разорвал соединение при предварительном согласовании. Ожидаем восстановления связи.",
        64 or 233 or 10053 or 10060 => "Соединение с SQL Server прервалось. Ожидаем восстановления связи.",
        18456 => "Неверное имя пользователя или пароль SQL Server.",
        4060 => "Не удалось открыть указанную базу данных.",
        _ => "Ошибка подключения к MS SQL Server. Проверьте сервер, базу и учётные данные."
    };
}

/*
 * Decides whether the credentials in a ConnectionInput may manage published widgets. It opens a
 * fresh connection and asks SQL Server whether the login is sysadmin, a db_owner member or mapped
 * to dbo. Unlike the tester, it catches nothing, so validation, connection and cancellation errors
 * reach the caller.
 */
using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Connection;

public sealed class SqlServerPrivilegeChecker
{
    private readonly SqlServerConnectionStringFactory _factory;

    public SqlServerPrivilegeChecker(SqlServerConnectionStringFactory factory)
    {
        _factory = factory;
    }

    public async Task<bool> CanManagePublishedWidgetsAsync(ConnectionInput input, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(_factory.Create(input));
        await connection.OpenAsync(cancellationToken);

        // Any one of the three conditions is enough: the query returns 1 only then and 0
        // otherwise, and the comparison below turns that into the boolean.
        const string sql = """
            SELECT CASE WHEN
                IS_SRVROLEMEMBER(N'sysadmin') = 1
                OR IS_MEMBER(N'db_owner') = 1
                OR USER_NAME() = N'dbo'
                THEN 1 ELSE 0 END;
            """;

        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value) == 1;
    }
}

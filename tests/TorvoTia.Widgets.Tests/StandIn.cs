/*
 * Starts a separate seeded database server per call and builds connection inputs that point at it.
 */
using SqlServerStandIn;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Tests;

/// <summary>
/// Starts the SQL Server stand-in in-process with the tests' own script, one database per call.
/// </summary>
internal static class StandIn
{
    public const string AdminPassword = "Str0ng!Pass";
    /// <summary>
    /// Interlocked.Increment gives each call a distinct database name even when tests run in
    /// parallel.
    /// </summary>
    private static int counter;

    /// <summary>
    /// torvotia.sql is read from the test output directory on every start.
    /// </summary>
    public static StandInServer Start() =>
        StandInServer.Start($"TorvoTia{Interlocked.Increment(ref counter)}", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "torvotia.sql")));

    /// <summary>
    /// Defaults to sa with AdminPassword and the server's own database, with encryption off and a
    /// five-second connect timeout.
    /// </summary>
    public static ConnectionInput Input(this StandInServer server, string login = "sa", string password = AdminPassword, string? database = null) => new()
    {
        ProfileNameRu = "Тест",
        Server = "127.0.0.1",
        Port = server.Port,
        DatabaseName = database ?? server.Database,
        AuthenticationMode = SqlAuthenticationMode.SqlServer,
        UserName = login,
        Password = password,
        Encrypt = false,
        ConnectTimeoutSeconds = 5
    };
}

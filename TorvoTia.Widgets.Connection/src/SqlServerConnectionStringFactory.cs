/*
 * Builds the SQL Server connection string that the tester and the privilege checker use for every
 * connection they open. Create requires a non-blank server and database, composes the data source,
 * and fills a SqlConnectionStringBuilder with fixed application settings and the chosen
 * authentication mode.
 */
using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Connection;

public sealed class SqlServerConnectionStringFactory
{
    public string Create(ConnectionInput input)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(input.Server);
        ArgumentException.ThrowIfNullOrWhiteSpace(input.DatabaseName);

        // The server and an optional instance are trimmed and joined with a backslash, and a port
        // is then added after a comma, so Server "srv", InstanceName "SQL1" and Port 1433 give
        // "srv\SQL1,1433".
        var dataSource = string.IsNullOrWhiteSpace(input.InstanceName)
            ? input.Server.Trim()
            : input.Server.Trim() + "\\" + input.InstanceName.Trim();

        if (input.Port.HasValue)
        {
            dataSource = $"{dataSource},{input.Port.Value}";
        }

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = dataSource,
            InitialCatalog = input.DatabaseName.Trim(),
            IntegratedSecurity = input.AuthenticationMode == SqlAuthenticationMode.Windows,
            Encrypt = input.Encrypt,
            TrustServerCertificate = input.TrustServerCertificate,
            ConnectTimeout = input.ConnectTimeoutSeconds,
            ApplicationName = "TorvoTia Widgets",
            PersistSecurityInfo = false,
            MultipleActiveResultSets = false
        };

        // Credentials are set only for SQL Server authentication; the user name is trimmed, but
        // the password is passed as typed.
        if (input.AuthenticationMode == SqlAuthenticationMode.SqlServer)
        {
            builder.UserID = input.UserName?.Trim();
            builder.Password = input.Password;
        }

        return builder.ConnectionString;
    }
}

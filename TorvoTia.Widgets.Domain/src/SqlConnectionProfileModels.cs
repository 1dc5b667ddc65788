/*
 * Immutable records carry a SQL Server connection profile's input, the staged result of testing
 * it, and the database facts and class definitions read from it. A test result holds the stage
 * reached, a message, and either database info or an error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTia.Widgets.Domain;

public sealed record ConnectionInput
{
    public required string ProfileNameRu { get; init; }
    public required string Server { get; init; }
    public string? InstanceName { get; init; }
    public int? Port { get; init; }
    public required string DatabaseName { get; init; }
    public SqlAuthenticationMode AuthenticationMode { get; init; }
    public string? UserName { get; init; }
    public string? Password { get; init; }
    /// <summary>
    /// Defaults apply when the caller leaves these unset: encrypted, certificate validated,
    /// 15-second connect timeout.
    /// </summary>
    public bool Encrypt { get; init; } = true;
    public bool TrustServerCertificate { get; init; } = false;
    public int ConnectTimeoutSeconds { get; init; } = 15;
}

/// <summary>
/// SqlErrorNumber stays null unless the error came with a SQL Server error number.
/// </summary>
public sealed record ConnectionError(
    string Code,
    string MessageRu,
    int? SqlErrorNumber = null);

public sealed record TorvoTiaDatabaseInfo
{
    public required string ServerName { get; init; }
    public required string DatabaseName { get; init; }
    public required string OriginalLogin { get; init; }
    public required string SqlServerVersion { get; init; }
    public int ClassCount { get; init; }
    public int AttributeCount { get; init; }
    /// <summary>
    /// Defaults to true, so only an explicit false marks the database as lacking attribute
    /// metadata.
    /// </summary>
    public bool HasAttributeMetadata { get; init; } = true;
}

public sealed record ConnectionTestResult
{
    public required bool IsSuccessful { get; init; }
    public required ConnectionTestStage Stage { get; init; }
    public required string MessageRu { get; init; }
    public TorvoTiaDatabaseInfo? DatabaseInfo { get; init; }
    public ConnectionError? Error { get; init; }
}

public sealed record TorvoTiaClassDefinition
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Null when the class has no base class.
    /// </summary>
    public int? BaseClassId { get; init; }
}

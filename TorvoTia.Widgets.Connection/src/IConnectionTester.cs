using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Connection;

/// <summary>Выполняет разовую проверку введенного подключения.</summary>
public interface IConnectionTester
{
    /// <summary>Проверяет SQL login и права доступа.</summary>
    Task<ConnectionTestResult> TestAsync(
        ConnectionInput input,
        CancellationToken cancellationToken = default);
}

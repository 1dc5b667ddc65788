using TorvoTia.Widgets.Connection;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Tests;

public sealed class ConnectionTests
{
    [Fact]
    public async Task TestAsync_reports_database_info()
    {
        await using var server = StandIn.Start();
        var result = await new SqlServerConnectionTester(new SqlServerConnectionStringFactory()).TestAsync(server.Input());

        Assert.True(result.IsSuccessful, result.Error?.MessageRu);
        Assert.Equal(ConnectionTestStage.Completed, result.Stage);
        Assert.Equal(server.Database, result.DatabaseInfo!.DatabaseName);
        Assert.Equal("sa", result.DatabaseInfo.OriginalLogin);
        Assert.Equal(7, result.DatabaseInfo.ClassCount);
        Assert.Equal(15, result.DatabaseInfo.AttributeCount);
    }
}

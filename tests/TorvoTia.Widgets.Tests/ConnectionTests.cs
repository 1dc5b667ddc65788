using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Connection;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Tests;

public sealed class ConnectionTests
{
    private readonly SqlServerConnectionStringFactory factory = new();

    [Fact]
    public void Create_builds_named_instance_port_and_login()
    {
        // The spaces around the server and user name check that the factory trims them, and the
        // semicolon in the password checks that the builder quotes it so it survives the round
        // trip.
        var input = new ConnectionInput { ProfileNameRu = "Офис", Server = " srv ", InstanceName = "TORVO", Port = 1500, DatabaseName = "Base", AuthenticationMode = SqlAuthenticationMode.SqlServer, UserName = " user ", Password = "p;w" };
        var sql = new SqlConnectionStringBuilder(factory.Create(input));
        // A blank instance name and a null port must leave the bare server name, and Windows mode
        // must leave the user id empty.
        var windows = new SqlConnectionStringBuilder(factory.Create(input with { AuthenticationMode = SqlAuthenticationMode.Windows, InstanceName = " ", Port = null }));

        // The data source is server\instance,port, so here srv, TORVO and 1500 give
        // srv\TORVO,1500.
        Assert.Equal(@"srv\TORVO,1500", sql.DataSource);
        Assert.Equal(("Base", "user", "p;w", false), (sql.InitialCatalog, sql.UserID, sql.Password, sql.IntegratedSecurity));
        Assert.Equal(("srv", true, ""), (windows.DataSource, windows.IntegratedSecurity, windows.UserID));
        Assert.Throws<ArgumentException>(() => factory.Create(input with { DatabaseName = " " }));
    }

    [Fact]
    public async Task TestAsync_reports_database_info()
    {
        await using var server = StandIn.Start();
        var result = await new SqlServerConnectionTester(factory).TestAsync(server.Input());

        // The error message is passed as the assertion message, so a failing run shows why the
        // connection was refused.
        Assert.True(result.IsSuccessful, result.Error?.MessageRu);
        Assert.Equal(ConnectionTestStage.Completed, result.Stage);
        Assert.Equal("Подключение успешно. Метаданные классов и атрибутов доступны.", result.MessageRu);
        Assert.Equal((server.Database, "sa", 7, 15), (result.DatabaseInfo!.DatabaseName, result.DatabaseInfo.OriginalLogin, result.DatabaseInfo.ClassCount, result.DatabaseInfo.AttributeCount));
    }

    [Fact]
    public async Task TestAsync_reports_each_failure_as_stage_and_russian_message()
    {
        await using var server = StandIn.Start();
        var tester = new SqlServerConnectionTester(factory);

        var password = await tester.TestAsync(server.Input(password: "wrong"));
        var database = await tester.TestAsync(server.Input(database: "Missing"));
        var denied = await tester.TestAsync(server.Input("guest", "Gu3st!Pass"));
        var encrypted = await tester.TestAsync(server.Input() with { Encrypt = true });

        Assert.Equal((false, ConnectionTestStage.Authentication, "Неверное имя пользователя или пароль SQL Server.", 18456), (password.IsSuccessful, password.Stage, password.MessageRu, password.Error!.SqlErrorNumber));
        Assert.Equal((false, ConnectionTestStage.OpenDatabase, "Не удалось открыть указанную базу данных.", 4060), (database.IsSuccessful, database.Stage, database.MessageRu, database.Error!.SqlErrorNumber));
        // Error 229 has no message of its own, so only the general prefix is checked, at the
        // OpenConnection stage.
        Assert.Equal((false, ConnectionTestStage.OpenConnection, 229), (denied.IsSuccessful, denied.Stage, denied.Error!.SqlErrorNumber));
        Assert.StartsWith("Ошибка подключения к MS SQL Server", denied.MessageRu);
        Assert.Equal((false, ConnectionTestStage.OpenConnection), (encrypted.IsSuccessful, encrypted.Stage));
    }

    [Fact]
    public async Task CanManagePublishedWidgetsAsync_is_true_for_administrators_only()
    {
        await using var server = StandIn.Start();
        var checker = new SqlServerPrivilegeChecker(factory);

        Assert.True(await checker.CanManagePublishedWidgetsAsync(server.Input()));
        Assert.False(await checker.CanManagePublishedWidgetsAsync(server.Input("reader", "Read3r!Pass")));
    }

    [Fact]
    public async Task CheckAsync_asks_for_the_update_script_until_it_has_run()
    {
        await using var server = StandIn.Start();
        var checker = new WidgetDatabaseReadinessChecker(factory);

        // This first check runs before the update script, so the server reports an administrator
        // whose database is not yet ready.
        var before = await checker.CheckAsync(server.Input());
        await using (var connection = new SqlConnection(factory.Create(server.Input())))
        {
            await connection.OpenAsync();
            var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TorvoTia.Widgets.Database.Update.sql"));
            await new SqlCommand(script, connection).ExecuteNonQueryAsync();
        }

        var after = await checker.CheckAsync(server.Input());
        // The asserts below show that IsReady stays false for a login that is not an
        // administrator, even though the schema is in place.
        var named = await checker.CheckAsync(server.Input("reader", "Read3r!Pass"));

        Assert.Equal((true, false), (before.IsAdministrator, before.IsReady));
        Assert.Contains(@"database\TorvoTia.Widgets.Database.Update.sql", before.GetMessageRu());
        Assert.True(after.IsReady);
        Assert.All(after.Checks, check => Assert.True(check.Passed, check.Name));
        Assert.Equal((false, true, false), (named.IsAdministrator, named.HasRequiredSchema, named.IsReady));
        Assert.Contains("Обратитесь к системному администратору", named.GetMessageRu());
    }
}

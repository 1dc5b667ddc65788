// Example: the three libraries joined as a widgets app joins them, each step printing what it returns.
using TorvoTia.Widgets.Connection;
using TorvoTia.Widgets.Domain;
using TorvoTia.Widgets.Metadata;

// With fewer than five arguments the run exits with code 2 before any connection is made;
// arguments past the fifth are ignored.
if (args.Length < 5)
{
    Console.Error.WriteLine("usage: TorvoTia.Widgets.Example <host> <port> <database> <login> <password>");
    return 2;
}

// int.Parse throws on a non-numeric port rather than returning an exit code. The login uses SQL
// Server authentication with the given name and password, and encryption is off.
var input = new ConnectionInput
{
    ProfileNameRu = "Пример",
    Server = args[0],
    Port = int.Parse(args[1]),
    DatabaseName = args[2],
    AuthenticationMode = SqlAuthenticationMode.SqlServer,
    UserName = args[3],
    Password = args[4],
    Encrypt = false
};
// The same factory is handed to every checker and provider below, so all of them build their
// connections from this one input.
var factory = new SqlServerConnectionStringFactory();

var test = await new SqlServerConnectionTester(factory).TestAsync(input);
// A failed test ends the run with code 1. Stage names the step that failed, and Error can be null,
// hence the null-conditional.
if (!test.IsSuccessful)
{
    Console.WriteLine($"Проверка подключения не пройдена на этапе {test.Stage}: {test.MessageRu} ({test.Error?.MessageRu})");
    return 1;
}

// DatabaseInfo is taken as non-null only after IsSuccessful has been checked.
var info = test.DatabaseInfo!;
Console.WriteLine($"Проверка подключения: {test.MessageRu}");
Console.WriteLine($"  сервер {info.ServerName}, версия {info.SqlServerVersion}, база {info.DatabaseName}, вход {info.OriginalLogin}, классов {info.ClassCount}, атрибутов {info.AttributeCount}");

var readiness = await new WidgetDatabaseReadinessChecker(factory).CheckAsync(input);
Console.WriteLine($"Готовность базы: {readiness.IsReady}{(readiness.IsReady ? "" : " — " + readiness.GetMessageRu())}");
Console.WriteLine($"Управление опубликованными виджетами: {await new SqlServerPrivilegeChecker(factory).CanManagePublishedWidgetsAsync(input)}");

// The catalog is built from these metadata, and the user context and the compiled queries below
// both take that catalog, so this order of calls is required.
var metadata = await new TorvoTiaMetadataProvider(factory).LoadAsync(input);
Console.WriteLine($"Метаданные: классов {metadata.Classes.Count}, атрибутов {metadata.Attributes.Count}");
var catalog = await new BusinessObjectCatalogProvider(factory).BuildAsync(input, metadata);
foreach (var businessObject in catalog.Objects)
{
    Console.WriteLine($"  {businessObject.DisplayName}: {string.Join(", ", businessObject.Attributes.Select(attribute => attribute.DisplayName))}");
}

var context = await new SqlUserExecutionContextResolver(factory).ResolveAsync(input, catalog);
Console.WriteLine($"Контекст {context.SqlLogin}: сотрудники [{string.Join(", ", context.EmployeeIds)}], подразделения [{string.Join(", ", context.DepartmentIds)}], фирмы [{string.Join(", ", context.CompanyIds)}], подчинённые [{string.Join(", ", context.SubordinateEmployeeIds)}]");

var calculations = new LegacyCalculationCatalogProvider(factory);
Console.WriteLine($"SQL-функции: {string.Join(", ", await calculations.LoadSqlFunctionsAsync(input))}");
foreach (var total in await calculations.LoadTotalsAsync(input))
{
    Console.WriteLine($"Итог {total.Id} «{total.Name}»: {calculations.GetLegacyTotalAlgorithm(total)}");
}

foreach (var businessObject in catalog.Objects)
{
    // Only attributes with a calculated definition are compiled. Each compiler gets the
    // attribute's own object plus the full object list, and the attribute's metadata id is passed
    // with its algorithm.
    foreach (var attribute in businessObject.Attributes.Where(attribute => attribute.Calculated is not null))
    {
        var query = new LegacyRsqlCompiler(businessObject, catalog.Objects).CompileDerivedQuery(attribute.Calculated!.Algorithm, attribute.Metadata.Id);
        Console.WriteLine($"Запрос вычисляемого атрибута {attribute.DisplayName}:{Environment.NewLine}{query.Sql}");
    }
}

return 0;

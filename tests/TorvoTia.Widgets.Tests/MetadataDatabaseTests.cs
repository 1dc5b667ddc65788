/*
 * Integration tests that run the metadata, catalog, execution-context and calculation providers
 * against a server from StandIn.Start, seeded with torvotia.sql. Each test starts its own server,
 * so saves made in one test are not seen by another. Inputs log in as sa unless the reader login
 * is passed, which is how the tests check column grants and the administrator-only save.
 * BuildCatalogAsync loads metadata first and then builds the object catalog from it with the same
 * input.
 */
using TorvoTia.Widgets.Connection;
using TorvoTia.Widgets.Domain;
using TorvoTia.Widgets.Metadata;

namespace TorvoTia.Widgets.Tests;

public sealed class MetadataDatabaseTests
{
    /// <summary>
    /// Password for the limited reader login. With it, LoadAsync returns the same ids, names and
    /// reference classes, but with Settings empty and ShowInReferences false.
    /// </summary>
    private const string ReaderPassword = "Read3r!Pass";
    private readonly SqlServerConnectionStringFactory factory = new();

    [Fact]
    public async Task LoadAsync_reads_classes_and_live_attributes_within_column_grants()
    {
        await using var server = StandIn.Start();
        var provider = new TorvoTiaMetadataProvider(factory);

        var full = await provider.LoadAsync(server.Input());
        var limited = await provider.LoadAsync(server.Input("reader", ReaderPassword));

        // sa sees seven classes and fourteen attributes. Attribute 2004 is not among them.
        Assert.Equal(7, full.Classes.Count);
        Assert.Equal(1, full.Classes.Single(item => item.Id == 20).BaseClassId);
        Assert.Equal(14, full.Attributes.Count);
        Assert.DoesNotContain(full.Attributes, attribute => attribute.Id == 2004);
        Assert.True(full.Attributes.Single(attribute => attribute.Id == 101).ShowInReferences);
        Assert.StartsWith("ResultType=2;", full.Attributes.Single(attribute => attribute.Id == 2003).Settings);
        // The reader login gets the same ids, names and reference classes in the same order.
        // Columns it may not read come back as empty values rather than failing the load.
        Assert.Equal(full.Attributes.Select(attribute => (attribute.Id, attribute.Name, attribute.ReferenceClassId)), limited.Attributes.Select(attribute => (attribute.Id, attribute.Name, attribute.ReferenceClassId)));
        Assert.All(limited.Attributes, attribute => Assert.Equal(("", false), (attribute.Settings, attribute.ShowInReferences)));
    }

    [Fact]
    public async Task BuildAsync_maps_hierarchy_references_calculated_and_system_attributes()
    {
        await using var server = StandIn.Start();
        var catalog = await BuildCatalogAsync(server.Input());
        var order = catalog.Objects.Single(item => item.Metadata.Id == 20);
        var attribute = (int id) => order.Attributes.Single(item => item.Metadata.Id == id);

        // Class 20 lists its own table Attr20 before base table Attr1, so inherited attribute 1001
        // resolves to column P1001 in Attr1.
        Assert.Equal(["Attr20", "Attr1"], order.ClassTables.Select(table => table.Name));
        // Mapped and calculated ids come first, followed by the system attributes -4 and -1.
        Assert.Equal([1001, 2001, 2002, 2003, -4, -1], order.Attributes.Select(item => item.Metadata.Id));
        Assert.Equal(("Attr1", "P1001"), (attribute(1001).PhysicalTable!.Name, attribute(1001).PhysicalColumn!.Name));
        Assert.Equal(("decimal", true), (attribute(2001).PhysicalColumn!.SqlType, attribute(2001).CanAggregate));
        Assert.Equal(("Attr10", "P101"), (attribute(2002).ReferenceTable!.Name, attribute(2002).ReferenceDisplayColumn!.Name));
        Assert.Equal(("\"Сумма\" * 1.2", 2, false), (attribute(2003).Calculated!.Algorithm, attribute(2003).Calculated!.ResultType, attribute(2003).IsMapped));
        Assert.Equal(["[Системное] Изменил", "[Системное] Дата создания"], order.Attributes.Where(item => item.IsSystem).Select(item => item.DisplayName));
        // The two system attributes live in different tables: -4 in the class's own table and -1
        // in the base class table.
        Assert.Equal(("Attr20", "Attr1"), (attribute(-4).PhysicalTable!.Name, attribute(-1).PhysicalTable!.Name));
        // Attr99 matches no class and is reported as unmapped.
        Assert.Equal(["Attr99"], catalog.UnmappedTables.Select(table => table.Name));
        // The compiler finds the calculated attribute by name and expands its algorithm, so Сумма
        // becomes column P2001 on alias t0.
        Assert.Equal("t0.[P2001] * 1.2", new LegacyRsqlCompiler(order, catalog.Objects).CompileExpression("\"Сумма с НДС\"").SqlExpression);
    }

    [Fact]
    public async Task ResolveAsync_finds_employee_departments_companies_and_subordinates()
    {
        await using var server = StandIn.Start();
        var catalog = await BuildCatalogAsync(server.Input());

        // For the sa login the resolver yields employee 1, department 5, company 7 and subordinate
        // employee 2.
        var context = await new SqlUserExecutionContextResolver(factory).ResolveAsync(server.Input(), catalog);

        Assert.Equal("sa", context.SqlLogin);
        Assert.Equal([1], context.EmployeeIds);
        Assert.Equal([5], context.DepartmentIds);
        Assert.Equal([7], context.CompanyIds);
        Assert.Equal([2], context.SubordinateEmployeeIds);
    }

    [Fact]
    public async Task Sql_functions_are_listed_read_and_saved_by_administrators_only()
    {
        await using var server = StandIn.Start();
        var provider = new LegacyCalculationCatalogProvider(factory);
        const string triple = "CREATE FUNCTION dbo.F_Triple(@x int) RETURNS int AS BEGIN RETURN @x * 3; END";

        // Before any save only F_Double is listed, in bracketed form, and lookup accepts that
        // bracketed name.
        Assert.Equal(["[dbo].[F_Double]"], await provider.LoadSqlFunctionsAsync(server.Input()));
        Assert.Contains("RETURN @x * 2;", await provider.LoadSqlFunctionDefinitionAsync(server.Input(), "[dbo].[F_Double]"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.LoadSqlFunctionDefinitionAsync(server.Input(), "dbo.F_Missing"));
        // The reader login is refused with UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => provider.SaveSqlFunctionDefinitionAsync(server.Input("reader", ReaderPassword), "dbo.F_Triple", triple));
        // Even for sa, text that does not create the named function is refused with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.SaveSqlFunctionDefinitionAsync(server.Input(), "dbo.F_Triple", "DROP FUNCTION dbo.F_Double"));

        await provider.SaveSqlFunctionDefinitionAsync(server.Input(), "dbo.F_Triple", triple);

        Assert.Equal(["[dbo].[F_Double]", "[dbo].[F_Triple]"], await provider.LoadSqlFunctionsAsync(server.Input()));
        // After the save the new function is listed, and a lookup by the unbracketed name returns
        // the saved text exactly.
        Assert.Equal(triple, await provider.LoadSqlFunctionDefinitionAsync(server.Input(), "dbo.F_Triple"));
    }

    [Fact]
    public async Task Legacy_totals_show_and_save_their_algorithm_in_the_same_form()
    {
        await using var server = StandIn.Start();
        var provider = new LegacyCalculationCatalogProvider(factory);
        var totals = await provider.LoadTotalsAsync(server.Input());

        Assert.Equal(["Сумма заказов", "Число строк", "Штук в заказах"], totals.Select(total => total.Name));
        // GetLegacyTotalAlgorithm shows each stored total in the same СУММ or ЧИСЛО form that
        // SaveLegacyTotalAlgorithmAsync accepts.
        Assert.Equal("СУММ(\"Сумма\")", provider.GetLegacyTotalAlgorithm(totals[0]));
        Assert.Equal("ЧИСЛО(\"Количество\")", provider.GetLegacyTotalAlgorithm(totals[1]));
        Assert.Equal("СУММ(\"Количество\")", provider.GetLegacyTotalAlgorithm(totals[2]));

        await provider.SaveLegacyTotalAlgorithmAsync(server.Input(), totals[0], "МАКС(\"Сумма\")");
        await provider.SaveLegacyTotalAlgorithmAsync(server.Input(), totals[1], "ЧИСЛО(\"Заказ\")");
        await provider.SaveLegacyTotalAlgorithmAsync(server.Input(), totals[2], "СРЗНАЧ(\"Количество\")");
        var saved = await provider.LoadTotalsAsync(server.Input());

        Assert.Equal("МАКС(\"Сумма\")", provider.GetLegacyTotalAlgorithm(saved[0]));
        // After a save, Settings keeps Period=Month, stores the algorithm as upper-case hex and
        // marks it IsUnicode=1. GetLegacyTotalAlgorithm turns it back into the text that was
        // saved.
        Assert.Matches("^Period=Month;Algorithm=[0-9A-F]+;IsUnicode=1$", saved[0].Settings);
        Assert.Equal("ЧИСЛО(\"Заказ\")", provider.GetLegacyTotalAlgorithm(saved[1]));
        Assert.Equal("СРЗНАЧ(\"Количество\")", provider.GetLegacyTotalAlgorithm(saved[2]));
        // Saving a total whose Id does not exist throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.SaveLegacyTotalAlgorithmAsync(server.Input(), totals[0] with { Id = 999 }, "1"));
    }

    /// <summary>
    /// Metadata and catalog are both read with the one input, so both use the same login.
    /// </summary>
    private async Task<BusinessObjectCatalog> BuildCatalogAsync(ConnectionInput input) =>
        await new BusinessObjectCatalogProvider(factory).BuildAsync(input, await new TorvoTiaMetadataProvider(factory).LoadAsync(input));
}

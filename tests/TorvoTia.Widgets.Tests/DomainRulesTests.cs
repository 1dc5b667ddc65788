/*
 * Unit tests that pin down domain rules with no database. They cover how filter JSON is written
 * and read back, how list text is cleaned, how runtime text and dynamics are shown, the allowed
 * refresh intervals and offsets, how scalar SQL function calls are built, and which capability
 * flags attributes and objects report. Each test calls static helpers or reads computed properties
 * on records built in memory. The tests share only the readonly Table and the Attribute factory at
 * the bottom.
 */
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Tests;

public sealed class DomainRulesTests
{
    [Fact]
    public void Filter_json_round_trips_with_defaults_and_normalisation()
    {
        // The second filter has RelativeOffset 9 and an ExternalParameterName while its source is
        // RelativePeriod. After the round trip the offset reads 5 and the name reads null.
        var json = WidgetFilterJsonCompatibility.Serialize(
        [
            new WidgetFilterConfiguration { AttributeId = 3, Value = "10" },
            new WidgetFilterConfiguration { AttributeId = 4, ValueSource = WidgetFilterValueSource.RelativePeriod, RelativePeriod = WidgetRelativePeriod.Week, RelativeOffset = 9, ExternalParameterName = "x" }
        ]);

        var filters = WidgetFilterJsonCompatibility.Deserialize(json);

        // The first filter set only AttributeId and Value, so the round trip fills in Equals and
        // Literal as defaults.
        Assert.Equal((WidgetFilterOperator.Equals, WidgetFilterValueSource.Literal, "10"), (filters[0].Operator, filters[0].ValueSource, filters[0].Value));
        Assert.Equal((WidgetRelativePeriod.Week, 5, (string?)null), (filters[1].RelativePeriod, filters[1].RelativeOffset, filters[1].ExternalParameterName));
    }

    [Fact]
    public void Filter_json_reads_legacy_periods_undefined_values_and_skips_broken_items()
    {
        // Operators 8, 9 and 10 with ValueSource 1 are read back as the Day, Week and Month
        // relative periods. The fourth item, operator 0 with offset 2, becomes Literal with offset
        // 0 and no period.
        var legacy = WidgetFilterJsonCompatibility.Deserialize("""
            [{"AttributeId":1,"Operator":8,"ValueSource":1},{"AttributeId":2,"Operator":9,"ValueSource":1},
             {"AttributeId":3,"Operator":10,"ValueSource":1},{"AttributeId":4,"Operator":0,"ValueSource":1,"RelativeOffset":2}]
            """);
        // Lower-case property names are accepted. Numbers outside each enum's defined values fall
        // back to Equals, Literal, And and None.
        var undefined = WidgetFilterJsonCompatibility.Deserialize("""[{"attributeId":5,"operator":99,"valueSource":42,"connector":7,"relativePeriod":77}]""");
        // The string id, the bare number and the zero id are skipped, leaving ids 1 and 2. The
        // kept second item has its external name trimmed and its offset reset to 0.
        var mixed = WidgetFilterJsonCompatibility.Deserialize("""
            [{"AttributeId":1},{"AttributeId":"x"},5,{"AttributeId":0},{"AttributeId":2,"ValueSource":5,"ExternalParameterName":"  Дата  ","RelativeOffset":3}]
            """);

        Assert.Equal([WidgetRelativePeriod.Day, WidgetRelativePeriod.Week, WidgetRelativePeriod.Month, WidgetRelativePeriod.None], legacy.Select(filter => filter.RelativePeriod));
        Assert.Equal((WidgetFilterValueSource.Literal, 0), (legacy[3].ValueSource, legacy[3].RelativeOffset));
        Assert.Equal((WidgetFilterOperator.Equals, WidgetFilterValueSource.Literal, WidgetFilterConnector.And, WidgetRelativePeriod.None),
            (undefined[0].Operator, undefined[0].ValueSource, undefined[0].Connector, undefined[0].RelativePeriod));
        Assert.Equal([1, 2], mixed.Select(filter => filter.AttributeId));
        Assert.Equal(("Дата", 0), (mixed[1].ExternalParameterName, mixed[1].RelativeOffset));
        // A top-level object instead of an array, and truncated JSON, both give an empty list
        // rather than an exception.
        Assert.Empty(WidgetFilterJsonCompatibility.Deserialize("""{"AttributeId":1}"""));
        Assert.Empty(WidgetFilterJsonCompatibility.Deserialize("[{"));
    }

    [Fact]
    public void List_text_drops_excluded_words_and_dangling_separators()
    {
        // number copies text but maps to a numeric int column, and calculated has no physical
        // mapping. IsTextAttribute rejects only number, so the calculated attribute counts as
        // text.
        var text = new BusinessAttributeDefinition { Metadata = Attribute(1), PhysicalTable = Table, PhysicalColumn = new() { Name = "P1", SqlType = "nvarchar" } };
        var number = text with { PhysicalColumn = new() { Name = "P1", SqlType = "int", IsNumeric = true } };
        var calculated = new BusinessAttributeDefinition { Metadata = Attribute(2), Calculated = new() { ResultType = 1, Algorithm = "1" } };

        // Exclusions match case-insensitively as whole items. The removed ООО leaves no empty item
        // and no doubled spaces, and a trailing separator such as the semicolon is dropped too.
        Assert.Equal("Иванов, Петров", ListTextNormalizer.Normalize("Иванов, ООО,  Петров", "ооо"));
        Assert.Equal("Петров", ListTextNormalizer.Normalize("Петров; ООО", "ООО"));
        // The exclusion list is itself comma-separated and matches whole words. ОООО stays, while
        // the phrase ООО Ромашка and the trailing ООО are removed.
        Assert.Equal("ОООО и", ListTextNormalizer.Normalize("ОООО ООО Ромашка и ООО", "ООО, ООО Ромашка"));
        // With no exclusions, line breaks and runs of spaces collapse to single spaces and the
        // ends are trimmed.
        Assert.Equal("a b", ListTextNormalizer.Normalize(" a \n b ", null));
        Assert.Equal((true, false, true), (ListTextNormalizer.IsTextAttribute(text), ListTextNormalizer.IsTextAttribute(number), ListTextNormalizer.IsTextAttribute(calculated)));
    }

    [Fact]
    public void Runtime_presentation_limits_lines_and_describes_dynamics()
    {
        // Whitespace-only input gives the fixed text Нет данных.
        Assert.Equal("Нет данных", WidgetRuntimePresentation.NormalizeText(" \r\n"));
        // \r\n, \r and \n all split lines, and trailing spaces are trimmed. Only the first three
        // lines are kept, joined with Environment.NewLine, so d is dropped.
        Assert.Equal(string.Join(Environment.NewLine, "a", "b", "c"), WidgetRuntimePresentation.NormalizeText("a  \r\nb\rc\nd"));
        // A null baseline gives NoBaseline. Otherwise the second argument is compared with the
        // first, so (1, 2) is Up and (2, 1) is Down.
        Assert.Equal(
            [WidgetDynamicsState.NoBaseline, WidgetDynamicsState.Up, WidgetDynamicsState.Down, WidgetDynamicsState.Stable],
            [WidgetRuntimePresentation.GetDynamicsState(null, 1), WidgetRuntimePresentation.GetDynamicsState(1, 2), WidgetRuntimePresentation.GetDynamicsState(2, 1), WidgetRuntimePresentation.GetDynamicsState(1, 1)]);
        // An undefined state such as 99 gets the same caption as NoBaseline.
        Assert.Equal(
            ["↗ рост", "↘ снижение", "→ без изменений", "→ нет базы сравнения", "→ нет базы сравнения"],
            new[] { WidgetDynamicsState.Up, WidgetDynamicsState.Down, WidgetDynamicsState.Stable, WidgetDynamicsState.NoBaseline, (WidgetDynamicsState)99 }.Select(WidgetRuntimePresentation.GetDynamicsCaption));
    }

    [Fact]
    public void Refresh_intervals_and_offsets_stay_in_their_sets()
    {
        // 45 and 0 both come back as 30, while 600 and 10 are kept as given.
        Assert.Equal([30, 600, 30, 10], new[] { 45, 600, 0, 10 }.Select(WidgetRefreshIntervals.Normalize));
        // Offsets are valid only from -5 to 5 inclusive.
        Assert.Equal([false, true, true, false], new[] { -6, -5, 5, 6 }.Select(WidgetRelativePeriodOffset.IsValid));
    }

    [Fact]
    public void Scalar_function_call_binds_positional_parameters_and_refuses_unsafe_names()
    {
        // The name is trimmed, and each parameter becomes a positional @pN in list order, whatever
        // its own name.
        var definition = new WidgetSqlFunctionDefinition { Name = " dbo.F_Rate ", Parameters = [new("Дата", "2026-01-01"), new("Код", "7")] };

        Assert.Equal("SELECT dbo.F_Rate(@p0, @p1);", WidgetSqlFunctionCommandBuilder.BuildScalarSelect(definition));
        // A bracketed name with a space passes through as written, and no parameters give empty
        // parentheses.
        Assert.Equal("SELECT [dbo].[My Rate]();", WidgetSqlFunctionCommandBuilder.BuildScalarSelect(new() { Name = "[dbo].[My Rate]" }));
        // A name with a semicolon and extra words, or a blank name, throws ArgumentException
        // instead of producing SQL.
        Assert.Throws<ArgumentException>(() => WidgetSqlFunctionCommandBuilder.BuildScalarSelect(definition with { Name = "dbo.F; DROP TABLE t" }));
        Assert.Throws<ArgumentException>(() => WidgetSqlFunctionCommandBuilder.BuildScalarSelect(definition with { Name = " " }));
    }

    [Fact]
    public void Attribute_and_object_rules_follow_mapping_kind_and_system_flag()
    {
        // cost maps to a numeric column, so it can be aggregated and filtered. Its display name is
        // the column name in parentheses followed by the attribute name.
        var cost = new BusinessAttributeDefinition { Metadata = Attribute(12, "Cost"), PhysicalTable = Table, PhysicalColumn = new() { Name = "P12", SqlType = "decimal", IsNumeric = true } };
        var reference = cost with { Metadata = Attribute(13, "Author") with { ReferenceClassId = 10 } };
        // Marking the physical column computed makes the attribute count as calculated, and it
        // then cannot be filtered.
        var computed = cost with { PhysicalColumn = cost.PhysicalColumn! with { IsComputed = true } };
        // A system attribute is shown with the [Системное] prefix and cannot be aggregated, even
        // over a numeric column.
        var system = cost with { Metadata = Attribute(-1, "Создал"), SystemKind = SystemAttributeKind.CreatedBy };
        // A calculated attribute with ResultType 2 can be aggregated but not filtered.
        var calculated = new BusinessAttributeDefinition { Metadata = Attribute(14, "Tax"), Calculated = new() { ResultType = 2, Algorithm = "1" } };
        var order = new BusinessObjectDefinition { Metadata = new() { Id = 5, Name = "Order" }, ClassTables = [], RelatedTables = [Table], Attributes = [cost] };
        var metadata = new TorvoTiaMetadataCatalog { Classes = [order.Metadata], Attributes = [Attribute(1), Attribute(2) with { ClassId = 6 }, Attribute(3) with { IsDeleted = true }] };

        Assert.Equal(("(P12) Cost", true, true, false), (cost.DisplayName, cost.CanAggregate, cost.CanFilter, cost.IsReference));
        Assert.Equal((true, false, false), (reference.IsReference, reference.IsNumeric, reference.CanAggregate));
        Assert.Equal((false, true), (computed.CanFilter, computed.IsCalculatedAttribute));
        Assert.Equal(("[Системное] Создал", true, false), (system.DisplayName, system.IsSystem, system.CanAggregate));
        Assert.Equal((true, false, false), (calculated.CanAggregate, calculated.CanFilter, calculated.IsSystem));
        // A ReferenceClassId of 0 does not count as a reference.
        Assert.False((reference with { Metadata = reference.Metadata with { ReferenceClassId = 0 } }).IsReference);
        // An object with empty ClassTables is not mapped, even when RelatedTables has an entry.
        Assert.Equal(("(5) Order", false), (order.DisplayName, order.IsMapped));
        // GetAttributes(5) keeps attribute 3 even though IsDeleted is set, and drops attribute 2
        // of class 6.
        Assert.Equal([1, 3], metadata.GetAttributes(5).Select(attribute => attribute.Id));
    }

    /// <summary>
    /// Table Attr5 in schema dbo with no columns, shared by the mapped attribute fixtures above.
    /// </summary>
    private static readonly PhysicalTableDefinition Table = new() { Schema = "dbo", Name = "Attr5", Columns = [] };

    /// <summary>
    /// Builds metadata for an attribute of class 5. Callers use with to change the class, the
    /// deleted flag or the reference class.
    /// </summary>
    private static TorvoTiaAttributeDefinition Attribute(int id, string name = "A") => new() { Id = id, Name = name, ClassId = 5 };
}

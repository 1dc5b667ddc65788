/*
 * Unit tests for the legacy RSQL compiler, the legacy settings reader and the widget SQL
 * validator, all on in-memory definitions. The fixtures model employee class 10, order class 20
 * and order line class 21, linked by reference attributes. The shared Compiler compiles in the
 * context of Order, with all three objects available for following links. Order also has two
 * calculated attributes that refer to each other, which exercise cycle detection. The helpers at
 * the bottom map each attribute to column P{id} in table Attr{classId}.
 */
using System.Text;
using TorvoTia.Widgets.Domain;
using TorvoTia.Widgets.Metadata;

namespace TorvoTia.Widgets.Tests;

public sealed class MetadataRulesTests
{
    private static readonly BusinessObjectDefinition Employee = Object(10, "Сотрудник", Mapped(101, "ФИО", 10));
    private static readonly BusinessObjectDefinition Line = Object(21, "Строка заказа", Mapped(2101, "Заказ", 21, referenceClassId: 20), Mapped(2102, "Количество", 21));
    /// <summary>
    /// Цикл А and Цикл Б refer to each other, which triggers the cyclic-calculation error.
    /// </summary>
    private static readonly BusinessObjectDefinition Order = Object(20, "Заказ",
        Mapped(2001, "Сумма", 20),
        Mapped(2002, "Автор", 20, referenceClassId: 10),
        Calculated(2003, "Сумма с НДС", "\"Сумма\" * 1.2"),
        Calculated(2004, "Цикл А", "\"Цикл Б\" + 1"),
        Calculated(2005, "Цикл Б", "\"Цикл А\""));

    private static readonly LegacyRsqlCompiler Compiler = new(Order, [Order, Employee, Line]);

    [Fact]
    public void CompileExpression_joins_forward_links_and_expands_calculated_attributes()
    {
        // Both -> and :> follow Автор to the employee and share the single join t1. Spaces around
        // and inside a quoted name are ignored. %%Курс%% becomes a call to F_GetParamValue, and
        // ТДАТА() becomes GETDATE().
        var result = Compiler.CompileExpression("ТДАТА() - \"Автор->ФИО\" + \" Сумма  с НДС \" * %%Курс%% + \"Автор :> ФИО\"");

        Assert.Equal("GETDATE() - t1.[P101] + t0.[P2001] * 1.2 * [dbo].[F_GetParamValue](N'Курс') + t1.[P101]", result.SqlExpression);
        var join = Assert.Single(result.Joins);
        // The forward join reads [dbo].[Class10] and matches the reference column to ObjectID.
        Assert.Equal(("[dbo].[Class10] t1", "t0.[P2002] = t1.[ObjectID]", false), (join.TableSql, join.OnSql, join.IsBackJoin));
        Assert.False(result.HasAggregate || result.HasBackJoin);
    }

    [Fact]
    public void CompileDerivedQuery_groups_back_links_and_aggregates_by_object()
    {
        // The back link <-Заказ[Строка заказа] joins the lines whose Заказ column points at the
        // order. The aggregate adds GROUP BY on the order's ObjectID, and the result column is
        // named P plus the requested id.
        var summed = Compiler.CompileDerivedQuery("СУММ(\"<-Заказ[Строка заказа]->Количество\")", 2006);
        var plain = Compiler.CompileDerivedQuery("\"Сумма\"", 2007);

        Assert.Equal(string.Join(Environment.NewLine,
            "SELECT t0.[ObjectID], SUM(t1.[P2102]) AS [P2006] FROM [dbo].[Class20] t0 ",
            "LEFT JOIN [dbo].[Class21] t1 ON t1.[P2101] = t0.[ObjectID]",
            "GROUP BY t0.[ObjectID]"), summed.Sql);
        Assert.True(summed.Compiled.HasAggregate && summed.Compiled.HasBackJoin);
        Assert.Equal(("calc", 2006), (summed.ResultAlias, summed.AttributeId));
        // With no aggregate and no back join there is no GROUP BY, and the text ends with a space
        // after the alias.
        Assert.Equal("SELECT t0.[ObjectID], t0.[P2001] AS [P2007] FROM [dbo].[Class20] t0 ", plain.Sql);
    }

    /// <summary>
    /// The cases are a cycle, unbalanced quotes or brackets, an unknown name, a link through a
    /// non-reference, a back-link attribute looked up in the target class, and blank text.
    /// </summary>
    [Theory]
    [InlineData("\"Цикл А\"", "Обнаружен циклический расчёт атрибута «Цикл А».")]
    [InlineData("(\"Сумма\"", "В алгоритме нарушен баланс кавычек или скобок.")]
    [InlineData("\"Сумма\")", "В алгоритме нарушен баланс скобок.")]
    [InlineData("\"Нет такого\" + 1", "Не найден атрибут «Нет такого» в классе Заказ.")]
    [InlineData("\"Сумма->ФИО\"", "Атрибут «Сумма» не является ссылкой.")]
    [InlineData("\"<-Заказ[Сотрудник]->ФИО\"", "Не найден атрибут «Заказ» в классе Сотрудник.")]
    [InlineData(" ", "Алгоритм вычисляемого атрибута пуст.")]
    public void CompileExpression_refuses_with_a_russian_message(string rsql, string message)
    {
        Assert.Equal(message, Assert.Throws<LegacyRsqlCompilationException>(() => Compiler.CompileExpression(rsql)).Message);
    }

    [Fact]
    public void Settings_reader_decodes_algorithm_and_keys_and_explains_refusals()
    {
        // With IsUnicode=1 the algorithm is read as hex of UTF-16LE bytes.
        var hex = Convert.ToHexString(Encoding.Unicode.GetBytes("\"Сумма\" / 2"));
        // Keys match case-insensitively, and both line breaks and semicolons separate pairs.
        // ALGORITM is accepted as the algorithm key, and a blank SimpleWhere is read as empty.
        Assert.True(Read($"resulttype=2\r\nALGORITM={hex};IsUnicode=1;SimpleWhere= ;ClassId=20;BoolTrue=Да", out var unicode, out _));
        Assert.Equal(("\"Сумма\" / 2", 2, "", 20, "Да"), (unicode!.Algorithm, unicode.ResultType, unicode.SimpleWhere, unicode.ClassId, unicode.BoolTrue));

        // Without IsUnicode the algorithm is taken as plain text.
        Assert.True(Read("ResultType=3;Algorithm=ЧИСЛО(\"Сумма\")", out var count, out _));
        Assert.Equal("ЧИСЛО(\"Сумма\")", count!.Algorithm);
        var counter = Object(20, "Заказ", new BusinessAttributeDefinition { Metadata = new() { Id = 2008, Name = "Число", ClassId = 20 }, Calculated = count });
        // An attribute whose algorithm is ЧИСЛО(...) compiles to COUNT_BIG(*) and is flagged as an
        // aggregate.
        var counted = new LegacyRsqlCompiler(counter).CompileExpression("\"Число\"");
        Assert.Equal("COUNT_BIG(*)", counted.SqlExpression);
        Assert.True(counted.HasAggregate);

        // A missing algorithm or a non-numeric ResultType makes the read fail. It returns a null
        // definition and an error naming the bad part.
        Assert.False(Read("ResultType=1", out var missing, out var noAlgorithm));
        Assert.Null(missing);
        Assert.Contains("алгоритм", noAlgorithm);
        Assert.False(Read("Algorithm=\"Сумма\";ResultType=x", out _, out var noType));
        Assert.Contains("ResultType", noType);

        bool Read(string settings, out LegacyCalculatedAttributeDefinition? calculated, out string error) =>
            LegacySettingsReader.TryReadCalculatedAttribute(new TorvoTiaAttributeDefinition { Id = 1, Name = "A", ClassId = 20, Settings = settings }, out calculated, out error);
    }

    [Fact]
    public void Widget_sql_is_accepted_only_as_one_read_only_query()
    {
        // Empty text is accepted, and so is a lower-case WITH query.
        string[] accepted = ["", "SELECT Settings FROM t ORDER BY 1 OFFSET 0 ROWS", "with x AS (SELECT 1 AS a) SELECT a FROM x"];
        // The long case is a valid query padded past 20 000 characters with spaces, so only its
        // length can be the reason for the refusal.
        string[] refused = ["UPDATE t SET a = 1", "SELECT 1; SELECT 2", "SELECT 1 -- note", "SELECT * INTO x FROM t", "SELECT * FROM dbo.sp_who", "SELECT 1 WHERE 1 = 1 " + new string(' ', 20000) + "x"];

        Assert.All(accepted, sql => Assert.True(SqlWidgetQueryValidator.TryValidateReadOnly(sql, out _), sql));
        Assert.Equal(
            ["Разрешены только запросы SELECT или WITH ... SELECT.", "Запрос должен состоять из одной команды без разделителей и комментариев.", "Запрос должен состоять из одной команды без разделителей и комментариев.",
             "Команда или конструкция INTO не допускается в SQL виджета.", "Команда или конструкция SP_ не допускается в SQL виджета.", "SQL-запрос превышает допустимую длину 20 000 символов."],
            refused.Select(sql => SqlWidgetQueryValidator.TryValidateReadOnly(sql, out var error) ? "" : error));
    }

    /// <summary>
    /// Objects built here have no class or related tables. Only the per-attribute tables from
    /// Mapped are present.
    /// </summary>
    private static BusinessObjectDefinition Object(int id, string name, params BusinessAttributeDefinition[] attributes) =>
        new() { Metadata = new() { Id = id, Name = name }, ClassTables = [], RelatedTables = [], Attributes = attributes };

    private static BusinessAttributeDefinition Mapped(int id, string name, int classId, int? referenceClassId = null) => new()
    {
        Metadata = new() { Id = id, Name = name, ClassId = classId, ReferenceClassId = referenceClassId },
        PhysicalTable = new() { Schema = "dbo", Name = $"Attr{classId}", Columns = [] },
        PhysicalColumn = new() { Name = $"P{id}", SqlType = "int", IsNumeric = true }
    };

    /// <summary>
    /// Calculated fixtures always belong to class 20 and default to ResultType 2.
    /// </summary>
    private static BusinessAttributeDefinition Calculated(int id, string name, string algorithm, int resultType = 2) => new()
    {
        Metadata = new() { Id = id, Name = name, ClassId = 20, Type = 14 },
        Calculated = new() { ResultType = resultType, Algorithm = algorithm }
    };
}

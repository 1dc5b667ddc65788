/*
 * Translates a calculated-attribute algorithm into a T-SQL expression and, on request, into a full
 * per-object SELECT. CompileExpression runs the Scanner, which replaces each double-quoted
 * attribute reference through ResolveAttribute. Plain attributes become column references, arrow
 * references add LEFT JOINs, and calculated attributes are compiled recursively by a nested
 * Scanner. One CompilationState is shared across that whole recursion, so joins, their aliases,
 * the back-join and aggregate flags and the cycle guard all build up in one place. Parameter
 * markers and function names are rewritten after scanning, and then parentheses and quotes are
 * checked.
 */
namespace TorvoTia.Widgets.Metadata;

using System.Text;
using System.Text.RegularExpressions;
using TorvoTia.Widgets.Domain;

/// <summary>
/// Компилирует доступное подмножество RSQL-атрибутов Legacy в T-SQL.
/// </summary>
public sealed class LegacyRsqlCompiler
{
    /// <summary>
    /// Maps each algorithm function name, matched case-insensitively, to the T-SQL function that
    /// ConvertFunctions writes in its place; the Scanner's aggregate pattern lists the aggregate
    /// names separately.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FunctionNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["МАКС"] = "MAX",
            ["МИН"] = "MIN",
            ["СРЗНАЧ"] = "AVG",
            ["СУММ"] = "SUM",
            ["ЧИСЛО"] = "COUNT",
            ["ЧАСТЬ_ДАТЫ"] = "DATEPART",
            ["ТДАТА"] = "GETDATE",
        };

    private readonly BusinessObjectDefinition _businessObject;
    /// <summary>
    /// Classes that references can reach, built once from allObjects, or from the compiled class
    /// alone when allObjects is null.
    /// </summary>
    private readonly IReadOnlyDictionary<int, BusinessObjectDefinition> _objectsById;
    /// <summary>
    /// Attributes of the compiled class, keyed by normalized name.
    /// </summary>
    private readonly IReadOnlyDictionary<string, BusinessAttributeDefinition> _attributes;

    public LegacyRsqlCompiler(BusinessObjectDefinition businessObject, IReadOnlyList<BusinessObjectDefinition>? allObjects = null)
    {
        _businessObject = businessObject;
        // ToDictionary throws on two objects with the same id; without allObjects, forward and
        // back references resolve only when they lead back to this same class.
        _objectsById = (allObjects ?? [businessObject]).ToDictionary(item => item.Metadata.Id);
        _attributes = ToAttributesByName(businessObject);
    }

    public LegacyRsqlCompileResult CompileExpression(string rsql, string rootAlias = "t0")
    {
        if (string.IsNullOrWhiteSpace(rsql))
        {
            throw new LegacyRsqlCompilationException("Алгоритм вычисляемого атрибута пуст.");
        }

        // A fresh state for each call, so join aliases restart at t1 and both flags start false
        // for every expression.
        var state = new CompilationState(rootAlias);
        var scanner = new Scanner(rsql, name => ResolveAttribute(name, state));
        // References are resolved first, then %%parameters%%, then function names, so the text
        // from nested algorithms is already translated when the outer passes run over it.
        var converted = ConvertFunctions(ConvertParameters(scanner.Read()));
        ValidateParentheses(converted);
        // Both aggregate sources are combined because a result-type-3 attribute yields
        // COUNT_BIG(*), which the Scanner's COUNT( pattern does not match.
        return new LegacyRsqlCompileResult(
            converted,
            scanner.HasAggregate || state.HasCalculatedAggregate,
            state.Joins,
            state.HasBackJoin);
    }

    public LegacyRsqlDerivedQuery CompileDerivedQuery(string rsql, int attributeId, string resultAlias = "calc")
    {
        // Uses the default root alias t0, which the FROM clause below hard-codes; the expression
        // and the FROM clause must agree on that alias.
        var compiled = CompileExpression(rsql);
        var joinSql = string.Join(
            Environment.NewLine,
            compiled.Joins.Select(join => $"LEFT JOIN {join.TableSql} ON {join.OnSql}"));
        // For class 7, attribute 42 and expression t1.[Name], this gives SELECT t0.[ObjectID],
        // t1.[Name] AS [P42] FROM [dbo].[Class7] t0, followed by one LEFT JOIN line per join.
        var sql = new StringBuilder()
            .Append("SELECT t0.[ObjectID], ")
            .Append(compiled.SqlExpression)
            .Append(" AS [P")
            .Append(attributeId)
            .Append("]")
            .Append(" FROM [dbo].[Class")
            .Append(_businessObject.Metadata.Id)
            .Append("] t0 ");
        if (!string.IsNullOrWhiteSpace(joinSql))
        {
            sql.AppendLine().Append(joinSql);
        }

        // A back join can return several rows per root object, and aggregates need a group, so
        // grouping on t0.[ObjectID] brings the result back to one row per object.
        if (compiled.HasAggregate || compiled.HasBackJoin)
        {
            sql.AppendLine().Append("GROUP BY t0.[ObjectID]");
        }

        return new LegacyRsqlDerivedQuery(resultAlias, attributeId, sql.ToString(), compiled);
    }

    private string ResolveAttribute(string name, CompilationState state)
    {
        // Accepts :> and <: as alternate spellings of the arrows before dispatching on them.
        name = name.Replace(":>", "->", StringComparison.Ordinal)
            .Replace("<:", "<-", StringComparison.Ordinal)
            .Trim();
        // A leading <- means another class points at this one, a -> anywhere else is a forward
        // hop, and anything else is a local attribute, which may itself be calculated.
        if (name.StartsWith("<-", StringComparison.Ordinal))
        {
            return ResolveBackReference(name[2..], state);
        }

        if (name.Contains("->", StringComparison.Ordinal))
        {
            return ResolveForwardReference(name, state);
        }

        var attribute = FindAttribute(_attributes, name, _businessObject.Metadata.Name, allowCalculated: true);
        return ResolveValue(attribute, state);
    }

    private string ResolveForwardReference(string name, CompilationState state)
    {
        // Only one hop is allowed: A->B->C splits into three parts and is rejected.
        var parts = name.Split("->", StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
        {
            throw new LegacyRsqlCompilationException($"Некорректная прямая связь «{name}».");
        }

        var reference = FindAttribute(_attributes, parts[0], _businessObject.Metadata.Name);
        // A missing, zero or negative reference class id all count as not being a reference.
        if (reference.Metadata.ReferenceClassId is not { } referenceClassId || referenceClassId <= 0)
        {
            throw new LegacyRsqlCompilationException($"Атрибут «{parts[0]}» не является ссылкой.");
        }

        var target = FindObject(referenceClassId);
        var targetAttribute = FindAttribute(ToAttributesByName(target), parts[1], target.Metadata.Name);
        // The key removes duplicate joins, so "Owner->Name" and "Owner->Code" share one alias; the
        // first forward join gets t1 with the ON clause t0.[OwnerCol] = t1.[ObjectID].
        var key = $"F:{reference.Metadata.Id}:{referenceClassId}";
        // The doubled braces leave a literal {alias} placeholder, which AddJoin fills once the
        // alias is chosen.
        var alias = state.AddJoin(
            key,
            target,
            $"{state.RootAlias}.{FieldName(reference)} = {{alias}}.[ObjectID]",
            isBackJoin: false);
        return ResolveValue(targetAttribute, state, alias);
    }

    private string ResolveBackReference(string expression, CompilationState state)
    {
        // Example: Customer[Order]->Amount gives reference Customer, class Order and attribute
        // Amount; the class part may be a name or a numeric id.
        var match = Regex.Match(expression, @"^(?<reference>[^\[]+)\[(?<class>[^\]]+)\]\s*->\s*(?<attribute>.+)$");
        if (!match.Success)
        {
            throw new LegacyRsqlCompilationException($"Некорректная обратная связь «<-{expression}». Ожидается <-Ссылка[Класс]->Атрибут.");
        }

        var sourceClassName = match.Groups["class"].Value.Trim();
        var referenceName = match.Groups["reference"].Value.Trim();
        var attributeName = match.Groups["attribute"].Value.Trim();
        var sourceClass = FindObject(sourceClassName);
        var sourceAttributes = ToAttributesByName(sourceClass);
        var reference = FindAttribute(sourceAttributes, referenceName, sourceClass.Metadata.Name);
        // The reference must point at the compiled class itself, because the ON clause matches it
        // against the root's ObjectID.
        if (reference.Metadata.ReferenceClassId != _businessObject.Metadata.Id)
        {
            throw new LegacyRsqlCompilationException(
                $"Ссылка «{reference.Metadata.Name}» класса {sourceClass.Metadata.Name} не ведёт к классу {_businessObject.Metadata.Name}.");
        }

        var targetAttribute = FindAttribute(sourceAttributes, attributeName, sourceClass.Metadata.Name);
        // Keyed by source class and reference, so each distinct back link is joined once; marking
        // it as a back join later forces GROUP BY.
        var key = $"B:{sourceClass.Metadata.Id}:{reference.Metadata.Id}";
        var alias = state.AddJoin(
            key,
            sourceClass,
            $"{{alias}}.{FieldName(reference)} = {state.RootAlias}.[ObjectID]",
            isBackJoin: true);
        return ResolveValue(targetAttribute, state, alias);
    }

    private BusinessObjectDefinition FindObject(int classId)
    {
        return _objectsById.TryGetValue(classId, out var item)
            ? item
            : throw new LegacyRsqlCompilationException($"Не найден класс {classId}, необходимый для связи.");
    }

    private BusinessObjectDefinition FindObject(string classNameOrId)
    {
        // A numeric string is taken as a class id, so a class whose name is all digits cannot be
        // found by its name.
        if (int.TryParse(classNameOrId, out var classId))
        {
            return FindObject(classId);
        }

        // Names are compared after whitespace normalization and without regard to case, and the
        // first match wins.
        return _objectsById.Values.FirstOrDefault(item =>
                NormalizeName(item.Metadata.Name).Equals(NormalizeName(classNameOrId), StringComparison.OrdinalIgnoreCase))
            ?? throw new LegacyRsqlCompilationException($"Не найден класс «{classNameOrId}».");
    }

    private static IReadOnlyDictionary<string, BusinessAttributeDefinition> ToAttributesByName(BusinessObjectDefinition businessObject)
    {
        // When two attributes normalize to the same name, only the first in Attributes order can
        // be reached.
        return businessObject.Attributes
            .GroupBy(item => NormalizeName(item.Metadata.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    private string ResolveValue(
        BusinessAttributeDefinition attribute,
        CompilationState state,
        string? alias = null)
    {
        // A mapped column resolves to alias.[Column], where the alias is t0 unless a join supplied
        // one.
        if (attribute.IsMapped && attribute.PhysicalColumn is not null)
        {
            return Field(attribute, alias ?? state.RootAlias);
        }

        if (attribute.Calculated is null)
        {
            throw new LegacyRsqlCompilationException($"Атрибут «{attribute.Metadata.Name}» не имеет физического поля и алгоритма Legacy.");
        }

        // Attributes that carry SimpleWhere or Limits are rejected rather than compiled without
        // those conditions.
        if (!string.IsNullOrWhiteSpace(attribute.Calculated.SimpleWhere) ||
            !string.IsNullOrWhiteSpace(attribute.Calculated.Limits))
        {
            throw new LegacyRsqlCompilationException($"Вычисляемый атрибут «{attribute.Metadata.Name}» содержит ограничения Legacy; их компиляция будет добавлена отдельным шагом.");
        }

        // The set holds the ids being expanded right now, so Add fails only when an attribute
        // reaches itself through its own algorithm, as when A uses B and B uses A.
        if (!state.CalculationStack.Add(attribute.Metadata.Id))
        {
            throw new LegacyRsqlCompilationException($"Обнаружен циклический расчёт атрибута «{attribute.Metadata.Name}».");
        }

        try
        {
            // A result type of 3 always compiles to a row count, whatever the algorithm text is,
            // and a row count is an aggregate. The entry is still pushed on the calculation stack
            // first, so the finally block stays balanced.
            if (attribute.Calculated.ResultType == 3)
            {
                state.HasCalculatedAggregate = true;
                return "COUNT_BIG(*)";
            }

            // The nested Scanner resolves through the same state, so any joins it needs go into
            // the caller's join list and alias sequence.
            var scanner = new Scanner(attribute.Calculated.Algorithm, name => ResolveAttribute(name, state));
            var converted = ConvertFunctions(ConvertParameters(scanner.Read()));
            // OR-ed in so that an aggregate at any depth of nesting marks the whole result.
            state.HasCalculatedAggregate |= scanner.HasAggregate;
            ValidateParentheses(converted);
            return converted;
        }
        finally
        {
            // Removing the id on exit lets the same attribute appear twice side by side, as in "A"
            // + "A", without tripping the cycle check.
            state.CalculationStack.Remove(attribute.Metadata.Id);
        }
    }

    private static BusinessAttributeDefinition FindAttribute(
        IReadOnlyDictionary<string, BusinessAttributeDefinition> attributes,
        string name,
        string className,
        bool allowCalculated = false)
    {
        // The lookup key is normalized the same way as the keys built by ToAttributesByName.
        if (!attributes.TryGetValue(NormalizeName(name), out var attribute))
        {
            throw new LegacyRsqlCompilationException($"Не найден атрибут «{name}» в классе {className}.");
        }

        // Unless calculated attributes are allowed, the attribute must have a physical column, and
        // a calculated one gets its own message.
        if (!allowCalculated && attribute.Calculated is not null && !attribute.IsMapped)
        {
            throw new LegacyRsqlCompilationException($"Вложенный вычисляемый атрибут «{name}» нельзя использовать как ссылку.");
        }

        if (!allowCalculated && (!attribute.IsMapped || attribute.PhysicalColumn is null))
        {
            throw new LegacyRsqlCompilationException($"Атрибут «{name}» не имеет физического поля.");
        }

        return attribute;
    }

    private static string Field(BusinessAttributeDefinition attribute, string alias) =>
        alias + "." + FieldName(attribute);

    /// <summary>
    /// Doubling ] keeps a name such as a]b valid inside T-SQL brackets, where it becomes [a]]b].
    /// </summary>
    private static string FieldName(BusinessAttributeDefinition attribute) =>
        "[" + attribute.PhysicalColumn!.Name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    private static string ConvertParameters(string expression)
    {
        // Example: %%Start's%% becomes [dbo].[F_GetParamValue](N'Start''s'); a parameter name
        // cannot contain % or a line break.
        return Regex.Replace(
            expression,
            @"%%(?<name>[^%\r\n]+)%%",
            match => "[dbo].[F_GetParamValue](N'" + match.Groups["name"].Value.Replace("'", "''", StringComparison.Ordinal) + "')");
    }

    private static string ConvertFunctions(string expression)
    {
        foreach (var function in FunctionNames)
        {
            // The lookbehind stops a match inside a longer identifier, and only a name followed by
            // ( is rewritten, with any spaces before the parenthesis dropped.
            expression = Regex.Replace(
                expression,
                @"(?<![\p{L}\p{N}_])" + Regex.Escape(function.Key) + @"\s*\(",
                function.Value + "(",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // Only the empty-argument forms ИСТИНА() and ЛОЖЬ() become bit constants.
        expression = Regex.Replace(expression, @"\bИСТИНА\s*\(\s*\)", "CAST(1 AS bit)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return Regex.Replace(expression, @"\bЛОЖЬ\s*\(\s*\)", "CAST(0 AS bit)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Trims the name and collapses every whitespace run to one space, so "Due   Date" and "Due
    /// Date" name the same attribute.
    /// </summary>
    private static string NormalizeName(string name) => Regex.Replace(name.Trim(), @"\s+", " ");

    /// <summary>
    /// Counts parentheses outside single-quoted literals and skips a doubled quote inside a literal
    /// as an escape. For example, ')(' fails at its first character, '(' fails at the end, and
    /// 'a''b' stays one literal.
    /// </summary>
    private static void ValidateParentheses(string expression)
    {
        var balance = 0;
        var inString = false;
        for (var index = 0; index < expression.Length; index++)
        {
            if (expression[index] == '\'')
            {
                if (inString && index + 1 < expression.Length && expression[index + 1] == '\'')
                {
                    index++;
                }
                else
                {
                    inString = !inString;
                }

                continue;
            }

            if (inString)
            {
                continue;
            }

            if (expression[index] == '(')
            {
                balance++;
            }
            else if (expression[index] == ')' && --balance < 0)
            {
                throw new LegacyRsqlCompilationException("В алгоритме нарушен баланс скобок.");
            }
        }

        if (inString || balance != 0)
        {
            throw new LegacyRsqlCompilationException("В алгоритме нарушен баланс кавычек или скобок.");
        }
    }

    /// <summary>
    /// Per-compilation state shared by the root expression and every nested algorithm.
    /// </summary>
    private sealed class CompilationState
    {
        /// <summary>
        /// Join key to alias; the number of entries also drives alias numbering.
        /// </summary>
        private readonly Dictionary<string, string> _aliases = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<LegacyRsqlJoin> _joins = [];

        public CompilationState(string rootAlias)
        {
            RootAlias = rootAlias;
            CalculationStack = [];
        }

        public string RootAlias { get; }

        public bool HasBackJoin { get; private set; }

        public bool HasCalculatedAggregate { get; set; }

        public HashSet<int> CalculationStack { get; }

        public IReadOnlyList<LegacyRsqlJoin> Joins => _joins;

        public string AddJoin(string key, BusinessObjectDefinition target, string onTemplate, bool isBackJoin)
        {
            // A repeated key returns the earlier alias and adds no second join.
            if (_aliases.TryGetValue(key, out var existing))
            {
                return existing;
            }

            // Aliases run t1, t2 and so on, in order of first use.
            var alias = $"t{_aliases.Count + 1}";
            _aliases.Add(key, alias);
            _joins.Add(new LegacyRsqlJoin(
                alias,
                target.Metadata.Id,
                onTemplate.Replace("{alias}", alias, StringComparison.Ordinal),
                isBackJoin));
            HasBackJoin |= isBackJoin;
            return alias;
        }
    }

    /// <summary>
    /// Copies the source while replacing each double-quoted span outside single-quoted literals
    /// with the SQL the resolver returns.
    /// </summary>
    private sealed class Scanner(string source, Func<string, string> attributeResolver)
    {
        public bool HasAggregate { get; private set; }

        public string Read()
        {
            var result = new StringBuilder();
            var inString = false;
            for (var index = 0; index < source.Length; index++)
            {
                var current = source[index];
                if (current == '\'')
                {
                    result.Append(current);
                    // Inside a literal, a doubled quote is an escape, so both characters are
                    // copied and the literal stays open.
                    if (inString && index + 1 < source.Length && source[index + 1] == '\'')
                    {
                        result.Append(source[++index]);
                    }
                    else
                    {
                        inString = !inString;
                    }

                    continue;
                }

                if (!inString && current == '"')
                {
                    // The next double quote always closes the reference, so a reference cannot
                    // contain a double quote.
                    var end = source.IndexOf('"', index + 1);
                    if (end < 0)
                    {
                        throw new LegacyRsqlCompilationException("Не закрыта двойная кавычка в алгоритме.");
                    }

                    result.Append(attributeResolver(source[(index + 1)..end]));
                    index = end;
                    continue;
                }

                result.Append(current);
            }

            if (inString)
            {
                throw new LegacyRsqlCompilationException("Не закрыта строковая кавычка в алгоритме.");
            }

            // Tested on the output after substitution, so aggregates from nested algorithms count
            // too; COUNT_BIG( does not match because the underscore continues the word.
            HasAggregate = Regex.IsMatch(
                result.ToString(),
                @"\b(МАКС|МИН|СРЗНАЧ|СУММ|ЧИСЛО|MAX|MIN|AVG|SUM|COUNT)\s*\(",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return result.ToString();
        }
    }
}

/// <summary>
/// HasAggregate and HasBackJoin together decide whether CompileDerivedQuery adds GROUP BY, and
/// Joins are listed in alias order.
/// </summary>
public sealed record LegacyRsqlCompileResult(
    string SqlExpression,
    bool HasAggregate,
    IReadOnlyList<LegacyRsqlJoin> Joins,
    bool HasBackJoin);

/// <summary>
/// Thrown with a Russian message for every RSQL compile error.
/// </summary>
public sealed class LegacyRsqlCompilationException(string message) : Exception(message);

/// <summary>
/// One join of a compiled algorithm; TableSql has the same form as the root's "[dbo].[Class{id}] t0".
/// </summary>
public sealed record LegacyRsqlJoin(string Alias, int ClassId, string OnSql, bool IsBackJoin)
{
    public string TableSql => $"[dbo].[Class{ClassId}] {Alias}";
}

/// <summary>
/// Sql is a complete SELECT that returns ObjectID and the value as [P{AttributeId}]; ResultAlias is
/// carried through unchanged.
/// </summary>
public sealed record LegacyRsqlDerivedQuery(
    string ResultAlias,
    int AttributeId,
    string Sql,
    LegacyRsqlCompileResult Compiled);

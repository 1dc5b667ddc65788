/*
 * Builds the text of a scalar SELECT that calls a named SQL function with positional parameter
 * placeholders. The name is trimmed and must match a restricted identifier pattern before it is
 * placed into the command text; argument values never appear in it.
 */
using System.Text.RegularExpressions;

namespace TorvoTia.Widgets.Domain;

public static class WidgetSqlFunctionCommandBuilder
{
    /// <summary>
    /// Accepts one to three dot-separated parts, each either bracketed or starting with a letter,
    /// underscore, @ or #.
    /// </summary>
    private static readonly Regex FunctionNamePattern = new(
        @"^(\[[^\]]+\]|[\p{L}_@#][\w@$#]*)(\.(\[[^\]]+\]|[\p{L}_@#][\w@$#]*)){0,2}$",
        RegexOptions.CultureInvariant);

    public static string BuildScalarSelect(WidgetSqlFunctionDefinition definition)
    {
        if (string.IsNullOrWhiteSpace(definition.Name)) throw new ArgumentException("Не указано имя SQL-функции.", nameof(definition));

        var name = definition.Name.Trim();
        if (!FunctionNamePattern.IsMatch(name)) throw new ArgumentException("Недопустимое имя SQL-функции.", nameof(definition));

        // Назначение одноимённых параметров выполняем средствами SqlClient,
        // чтобы пользовательское наименование попадало только в диагностику, а не в текст команды.
        var arguments = string.Join(", ", definition.Parameters.Select((_, index) => $"@p{index}"));
        // Example: "dbo.GetTotal" with two parameters gives "SELECT dbo.GetTotal(@p0, @p1);", so
        // values must be bound in list order.
        return $"SELECT {name}({arguments});";
    }
}

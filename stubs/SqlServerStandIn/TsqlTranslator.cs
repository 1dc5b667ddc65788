// Stand-in for SQL Server: turns the T-SQL that the project sends into SQLite's dialect.
using System.Text;

namespace SqlServerStandIn;

internal static class TsqlTranslator
{
    private enum Kind { Space, Word, Literal, Quoted, Symbol }

    /// <summary>
    /// Raw is the source text; Value is a literal's or a quoted identifier's content.
    /// </summary>
    private sealed record Token(Kind Kind, string Raw, string Value = "");

    /// <summary>
    /// Splits a batch at the semicolons that stand outside literals, identifiers and comments.
    /// </summary>
    public static IEnumerable<string> SplitStatements(string batch)
    {
        var statement = new StringBuilder();
        foreach (var token in Lex(batch))
        {
            if (token is { Kind: Kind.Symbol, Raw: ";" })
            {
                // Only a semicolon ends a statement here, while SQL Server needs no semicolon
                // between statements, so two statements with none between them come out as one
                // piece.
                if (!string.IsNullOrWhiteSpace(statement.ToString())) yield return statement.ToString();
                statement.Clear();
            }
            else
            {
                statement.Append(token.Raw);
            }
        }

        if (!string.IsNullOrWhiteSpace(statement.ToString())) yield return statement.ToString();
    }

    public static string Translate(string sql) => Translate(Lex(sql));

    /// <summary>
    /// Outside literals: N'..' loses its N, dbo. prefixes go, sys.x becomes the sys_x table, (max)
    /// goes, varbinary is blob, COUNT_BIG is COUNT, + beside a literal is ||, [a]]b] is "a]b", and
    /// CONVERT(type, x) is CAST(x AS type).
    /// </summary>
    private static string Translate(List<Token> tokens)
    {
        var output = new StringBuilder();
        for (var index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];
            var next = Next(tokens, index);
            if (token.Kind == Kind.Literal)
            {
                output.Append('\'').Append(token.Value.Replace("'", "''")).Append('\'');
            }
            else if (IsName(token, "dbo") && IsSymbol(tokens, next, ".") && !IsSymbol(tokens, Previous(tokens, index), "."))
            {
                index = next;
            }
            else if (IsName(token, "sys") && IsSymbol(tokens, next, ".") && Next(tokens, next) is var name && name < tokens.Count && tokens[name].Kind is Kind.Word or Kind.Quoted)
            {
                output.Append("sys_").Append(tokens[name].Kind == Kind.Word ? tokens[name].Raw : tokens[name].Value);
                index = name;
            }
            else if (IsSymbol(tokens, index, "(") && next < tokens.Count && IsName(tokens[next], "max") && IsSymbol(tokens, Next(tokens, next), ")"))
            {
                index = Next(tokens, next);
            }
            else if (IsName(token, "CONVERT") && IsSymbol(tokens, next, "("))
            {
                var (comma, close) = Arguments(tokens, next);
                output.Append("CAST(").Append(Translate(tokens[(comma + 1)..close])).Append(" AS ").Append(Translate(tokens[(next + 1)..comma])).Append(')');
                index = close;
            }
            else if (token.Kind == Kind.Symbol && token.Raw == "+" && (IsLiteral(tokens, Previous(tokens, index)) || IsLiteral(tokens, next)))
            {
                // Only a + next to a literal becomes ||; a + between two string columns or
                // variables stays +, which SQLite treats as numeric addition.
                output.Append("||");
            }
            else if (token.Kind == Kind.Quoted)
            {
                output.Append('"').Append(token.Value.Replace("\"", "\"\"")).Append('"');
            }
            else
            {
                output.Append(IsName(token, "varbinary") ? "blob" : IsName(token, "COUNT_BIG") ? "COUNT" : token.Raw);
            }
        }

        return output.ToString();
    }

    private static (int Comma, int Close) Arguments(List<Token> tokens, int open)
    {
        var depth = 0;
        var comma = -1;
        for (var index = open; index < tokens.Count; index++)
        {
            if (tokens[index].Kind != Kind.Symbol) continue;
            if (tokens[index].Raw == "(") depth++;
            else if (tokens[index].Raw == "," && depth == 1 && comma < 0) comma = index;
            else if (tokens[index].Raw == ")" && --depth == 0 && comma > 0) return (comma, index);
        }

        throw new SqlError(102, 15, "Incorrect syntax near 'CONVERT'.");
    }

    private static int Next(List<Token> tokens, int index)
    {
        do index++; while (index < tokens.Count && tokens[index].Kind == Kind.Space);
        return index;
    }

    private static int Previous(List<Token> tokens, int index)
    {
        do index--; while (index >= 0 && tokens[index].Kind == Kind.Space);
        return index;
    }

    private static bool IsSymbol(List<Token> tokens, int index, string symbol) =>
        index >= 0 && index < tokens.Count && tokens[index].Kind == Kind.Symbol && tokens[index].Raw == symbol;

    private static bool IsLiteral(List<Token> tokens, int index) =>
        index >= 0 && index < tokens.Count && tokens[index].Kind == Kind.Literal;

    private static bool IsName(Token token, string name) =>
        (token.Kind == Kind.Word && token.Raw.Equals(name, StringComparison.OrdinalIgnoreCase))
        || (token.Kind == Kind.Quoted && token.Value.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static List<Token> Lex(string sql)
    {
        var tokens = new List<Token>();
        var index = 0;
        while (index < sql.Length)
        {
            var start = index;
            var current = sql[index];
            if (char.IsWhiteSpace(current))
            {
                while (index < sql.Length && char.IsWhiteSpace(sql[index])) index++;
                tokens.Add(new Token(Kind.Space, sql[start..index]));
            }
            else if (current == '-' && At(sql, index + 1, '-'))
            {
                while (index < sql.Length && sql[index] != '\n') index++;
                tokens.Add(new Token(Kind.Space, " "));
            }
            else if (current == '/' && At(sql, index + 1, '*'))
            {
                var end = sql.IndexOf("*/", index + 2, StringComparison.Ordinal);
                index = end < 0 ? sql.Length : end + 2;
                tokens.Add(new Token(Kind.Space, " "));
            }
            else if (current == '\'' || (current is 'N' or 'n' && At(sql, index + 1, '\'')))
            {
                if (current != '\'') index++;
                var value = Enclosed(sql, ref index, '\'');
                tokens.Add(new Token(Kind.Literal, sql[start..index], value));
            }
            else if (current is '[' or '"')
            {
                var value = Enclosed(sql, ref index, current == '[' ? ']' : '"');
                tokens.Add(new Token(Kind.Quoted, sql[start..index], value));
            }
            else if (char.IsLetterOrDigit(current) || current is '_' or '@' or '#' or '$')
            {
                while (index < sql.Length && (char.IsLetterOrDigit(sql[index]) || sql[index] is '_' or '@' or '#' or '$' || (sql[index] == '.' && char.IsDigit(current)))) index++;
                tokens.Add(new Token(Kind.Word, sql[start..index]));
            }
            else
            {
                index++;
                tokens.Add(new Token(Kind.Symbol, current.ToString()));
            }
        }

        return tokens;
    }

    /// <summary>
    /// Reads from an opening quote or bracket to its close; a doubled closing character stands for itself.
    /// </summary>
    private static string Enclosed(string sql, ref int index, char close)
    {
        var value = new StringBuilder();
        index++;
        while (index < sql.Length)
        {
            if (sql[index] == close)
            {
                if (!At(sql, index + 1, close))
                {
                    index++;
                    return value.ToString();
                }

                index++;
            }

            value.Append(sql[index++]);
        }

        throw new SqlError(105, 15, "Unclosed quotation mark after the character string.");
    }

    private static bool At(string sql, int index, char expected) => index < sql.Length && sql[index] == expected;
}

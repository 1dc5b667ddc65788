using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using TorvoTia.Widgets.Connection;
using TorvoTia.Widgets.Domain;

namespace TorvoTia.Widgets.Metadata;

public sealed record LegacyTotalDefinition(
    int Id,
    string Name,
    string Settings,
    byte[]? LegacyAlgorithm = null,
    byte[]? LegacySql = null);

public sealed class LegacyCalculationCatalogProvider
{
    private readonly SqlServerConnectionStringFactory factory;
    private const string AlgorithmSettingPattern = @"(?im)(?<prefix>(?:^|[\r\n;])\s*)(?<key>Algorithm|Algoritm)\s*=\s*(?<value>[^\r\n;]*)";
    private const string UnicodeSettingsPattern = @"(?im)(?:^|[\r\n;])\s*IsUnicode\s*=\s*1\s*(?:$|[\r\n;])";

    public LegacyCalculationCatalogProvider(SqlServerConnectionStringFactory factory) => this.factory = factory;

    public async Task<IReadOnlyList<string>> LoadSqlFunctionsAsync(ConnectionInput input, CancellationToken cancellationToken = default)
    {
        return await ReadStringsAsync(input, """
SELECT CONCAT(QUOTENAME(SCHEMA_NAME([schema_id])), N'.', QUOTENAME([name]))
FROM sys.objects
WHERE [is_ms_shipped] = 0
  AND [type] IN (N'FN', N'IF', N'TF')
ORDER BY SCHEMA_NAME([schema_id]), [name]
""", cancellationToken);
    }

    public async Task<IReadOnlyList<LegacyTotalDefinition>> LoadTotalsAsync(ConnectionInput input, CancellationToken cancellationToken = default)
    {
        // _STFunctions is the shared finder behind the Totals selector.  Each installation
        // can store the algorithm either as printable text in Settings or as a binary text
        // column.
        await using var connection = new SqlConnection(factory.Create(input));
        await connection.OpenAsync(cancellationToken);

        // The Algoritm and FunctionsSQL columns exist only in some installations. Missing columns
        // are projected as NULL so the column positions read below stay fixed.
        var hasLegacyAlgorithm = await ColumnExistsAsync(connection, "Algoritm", cancellationToken);
        var hasLegacySql = await ColumnExistsAsync(connection, "FunctionsSQL", cancellationToken);
        var algorithmProjection = hasLegacyAlgorithm ? "CAST([Algoritm] AS varbinary(max))" : "CAST(NULL AS varbinary(max))";
        var sqlProjection = hasLegacySql ? "CAST([FunctionsSQL] AS varbinary(max))" : "CAST(NULL AS varbinary(max))";

        var sql = $"""
SELECT [FunctionsID], [FunctionsName], CAST([Settings] AS nvarchar(max)) AS [Settings],
       {algorithmProjection} AS [LegacyAlgorithm],
       {sqlProjection} AS [LegacySql]
FROM [dbo].[_STFunctions]
WHERE NULLIF(LTRIM(RTRIM([FunctionsName])), N'') IS NOT NULL
ORDER BY [FunctionsName]
""";
        await using var command = new SqlCommand(sql, connection)
        {
            CommandTimeout = 30
        };
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var totals = new List<LegacyTotalDefinition>();
        while (await reader.ReadAsync(cancellationToken))
        {
            totals.Add(new LegacyTotalDefinition(
                reader.GetInt32(0),
                reader.IsDBNull(1) ? "Без названия" : reader.GetValue(1).ToString()?.Trim() ?? "Без названия",
                reader.IsDBNull(2) ? string.Empty : reader.GetValue(2).ToString() ?? string.Empty,
                reader.IsDBNull(3) ? null : reader.GetValue(3) as byte[],
                reader.IsDBNull(4) ? null : reader.GetValue(4) as byte[]));
        }

        return totals;
    }

    private static async Task<bool> ColumnExistsAsync(SqlConnection connection, string columnName, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand("SELECT CASE WHEN COL_LENGTH(N'dbo._STFunctions', @ColumnName) IS NULL THEN 0 ELSE 1 END", connection);
        // A literal object name inside an object-existence check is deterministic and safe.
        command.Parameters.AddWithValue("@ColumnName", columnName);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // COL_LENGTH returns NULL for a missing table or column, which yields 0 here.
        return Convert.ToInt32(result) == 1;
    }

    /// <summary>Loads the complete T-SQL definition of a function displayed in the Totals catalog.</summary>
    /// <param name="functionName">A persisted SQL Server name; OBJECT_ID resolves it without exposing dynamic SQL.</param>
    public async Task<string> LoadSqlFunctionDefinitionAsync(ConnectionInput input, string functionName, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(factory.Create(input));
        await using var command = new SqlCommand("""
SELECT [definition]
FROM sys.sql_modules
WHERE [object_id] = OBJECT_ID(@FunctionName)
""", connection)
        {
            CommandTimeout = 30
        };
        command.Parameters.AddWithValue("@FunctionName", functionName);
        await connection.OpenAsync(cancellationToken);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // OBJECT_ID returns NULL for unknown names. sys.sql_modules has no row for non-T-SQL
        // modules, so both cases land here.
        if (result is null or DBNull)
        {
            throw new InvalidOperationException("Текст выбранной SQL-функции не найден. Поддерживаются только T-SQL функции.");
        }

        return result.ToString() ?? string.Empty;
    }
    public async Task SaveSqlFunctionDefinitionAsync(ConnectionInput input, string functionName, string definition, CancellationToken cancellationToken = default)
    {
        // A non-admin user must never be able to change database code merely by knowing
        // the function name. Check SQL Server membership before opening the writable batch.
        var canManage = await new SqlServerPrivilegeChecker(factory).CanManagePublishedWidgetsAsync(input, cancellationToken);
        // Membership is checked on a separate connection before the batch runs. Any failure of
        // that check stops the save before anything is written.
        if (!canManage)
        {
            throw new UnauthorizedAccessException("Сохранение SQL-функции доступно только администратору базы данных.");
        }

        // functionName is only used to populate the editor identity. The actual batch replaces the
        // function definition itself; OBJECT_ID lookups remain SQL Server's responsibility.
        if (!Regex.IsMatch(definition, @"^\s*(CREATE\s+OR\s+ALTER|CREATE|ALTER)\s+FUNCTION\b", RegexOptions.IgnoreCase))
        {
            throw new InvalidOperationException("Текст должен начинаться с CREATE FUNCTION, ALTER FUNCTION или CREATE OR ALTER FUNCTION.");
        }

        await using var connection = new SqlConnection(factory.Create(input));
        await using var command = new SqlCommand(definition, connection) { CommandTimeout = 30 };
        await connection.OpenAsync(cancellationToken);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Converts a legacy Totals catalog record to the plain algorithm text shown in the editor.</summary>
    public string GetLegacyTotalAlgorithm(LegacyTotalDefinition total)
    {
        // Legacy databases may store the algorithm in a dedicated binary column.
        // Prefer that exact representation over parsing Settings.
        var dedicatedText = DecodeLegacyText(total.LegacyAlgorithm);
        // Whitespace-only column content counts as absent, so the next source is tried.
        if (!string.IsNullOrWhiteSpace(dedicatedText)) return dedicatedText;
        var dedicatedSql = DecodeLegacyText(total.LegacySql);
        if (!string.IsNullOrWhiteSpace(dedicatedSql)) return dedicatedSql;

        // When Settings has no Algorithm key, the whole Settings text is shown as the algorithm.
        return ReadSettingsAlgorithm(total.Settings) ?? total.Settings.Trim();
    }

    /// <summary>
    /// Reads the Algorithm (or Algoritm) entry of legacy key=value Settings as plain text; null
    /// when there is no such key. Calculated attributes keep their algorithm in the same form.
    /// </summary>
    internal static string? ReadSettingsAlgorithm(string settings)
    {
        var match = Regex.Match(settings, AlgorithmSettingPattern);
        if (!match.Success)
        {
            return null;
        }

        var encodedAlgorithm = match.Groups["value"].Value.Trim();
        try
        {
            // This throws FormatException for odd-length or non-hex text, which sends printable
            // values to the fallback below.
            var bytes = Convert.FromHexString(encodedAlgorithm);
            // The hex value is read as UTF-16 only when Settings also contains IsUnicode=1.
            // Otherwise the bytes go through the same UTF-16/UTF-8/CP 1251 detection.
            var unicode = Regex.IsMatch(settings, UnicodeSettingsPattern);
            return unicode
                ? Encoding.Unicode.GetString(bytes).TrimEnd('\0').Trim()
                : DecodeLegacyText(bytes);
        }
        catch (FormatException)
        {
            // Older TorvoTia databases can store printable T-SQL in the same setting.
            // Showing it instead of failing prevents users from seeing an empty manager.
            return encodedAlgorithm;
        }
    }

    /// <summary>Saves plain legacy algorithm text using the same representation as the selected row.</summary>
    public async Task SaveLegacyTotalAlgorithmAsync(ConnectionInput input, LegacyTotalDefinition total, string algorithm, CancellationToken cancellationToken = default)
    {
        // Write back to whichever store the reader preferred, in the same order: Algoritm first,
        // then FunctionsSQL, then Settings.
        if (!string.IsNullOrWhiteSpace(DecodeLegacyText(total.LegacyAlgorithm)))
        {
            await SaveLegacyTotalTextColumnAsync(input, total.Id, "Algoritm", algorithm, cancellationToken);
            return;
        }

        if (!string.IsNullOrWhiteSpace(DecodeLegacyText(total.LegacySql)))
        {
            await SaveLegacyTotalTextColumnAsync(input, total.Id, "FunctionsSQL", algorithm, cancellationToken);
            return;
        }

        // Preserve other Settings fragments and replace only the algorithm value.
        // New values are written as UTF-16 hex.
        var encoded = Convert.ToHexString(Encoding.Unicode.GetBytes(algorithm));
        // Every Algorithm/Algoritm entry is rewritten, keeping its prefix and key spelling. Other
        // keys, including IsUnicode, are left untouched.
        var updatedSettings = Regex.Replace(
            total.Settings,
            AlgorithmSettingPattern,
            match => match.Groups["prefix"].Value + match.Groups["key"].Value + "=" + encoded);
        // If the Settings text is unchanged, no Algorithm key was found. The key is then appended
        // on a new line, or becomes the whole value when Settings is empty.
        if (string.Equals(updatedSettings, total.Settings, StringComparison.Ordinal))
        {
            updatedSettings = string.IsNullOrEmpty(updatedSettings)
                ? "Algorithm=" + encoded
                : updatedSettings.TrimEnd() + Environment.NewLine + "Algorithm=" + encoded;
        }

        await using var connection = new SqlConnection(factory.Create(input));
        // The identifier comes from the validated catalog record; parameters protect values.
        await using var command = new SqlCommand("UPDATE [dbo].[_STFunctions] SET [Settings] = @Settings WHERE [FunctionsID] = @Id", connection)
        {
            CommandTimeout = 30
        };
        command.Parameters.AddWithValue("@Settings", updatedSettings);
        command.Parameters.AddWithValue("@Id", total.Id);
        await connection.OpenAsync(cancellationToken);
        var affected = await command.ExecuteNonQueryAsync(cancellationToken);
        // Zero rows means the Id no longer exists, and the caller is told with an exception.
        if (affected != 1)
        {
            throw new InvalidOperationException("Итог не найден или не был обновлён.");
        }
    }

    /// <param name="columnName">A validated catalog field, not free-form user input.</param>
    private async Task SaveLegacyTotalTextColumnAsync(ConnectionInput input, int id, string columnName, string text, CancellationToken cancellationToken)
    {
        var sql = "UPDATE [dbo].[_STFunctions] SET [" + columnName + "] = @Text WHERE [FunctionsID] = @Id";
        await using var connection = new SqlConnection(factory.Create(input));
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 30 };
        command.Parameters.AddWithValue("@Text", text);
        command.Parameters.AddWithValue("@Id", id);
        await connection.OpenAsync(cancellationToken);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw new InvalidOperationException("Итог не найден или не был обновлён.");
        }
    }

    /// <summary>Decodes legacy text bytes whether they hold UTF-16 or single-byte text.</summary>
    private static string DecodeLegacyText(byte[]? bytes)
    {
        if (bytes is not { Length: > 0 }) return string.Empty;

        // Sample at most 16 UTF-16 code units. A single trailing odd byte is ignored, so 1 byte
        // gives sample 0 and is treated as single-byte text.
        var sample = Math.Min(bytes.Length / 2, 16);
        var zeroHighBytes = sample == 0 ? 0 : Enumerable.Range(0, sample).Count(index => bytes[index * 2 + 1] is 0 or 4);
        // Treat the bytes as UTF-16 when all sampled high bytes, or all but one, are zero (Latin)
        // or 4 (Cyrillic, U+0400..U+04FF); single-byte text never holds those bytes. For example,
        // with 16 units, 15 such high bytes is enough. A single unit needs its one high byte to be
        // one of them.
        var looksLikeUnicode = sample > 0 && zeroHighBytes >= Math.Max(1, sample - 1);

        return (looksLikeUnicode
            ? Encoding.Unicode.GetString(bytes)
            : DecodeSingleByteText(bytes)).TrimEnd('\0').Trim();
    }

    /// <summary>Decodes UTF-8 text, falling back to Cyrillic single-byte text (CP 1251).</summary>
    private static string DecodeSingleByteText(byte[] bytes)
    {
        try
        {
            // A strict decoder throws on invalid sequences instead of inserting replacement
            // characters, and that throw is what triggers the Cyrillic fallback.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            var text = new StringBuilder(bytes.Length);
            foreach (var value in bytes)
            {
                // Map CP 1251 by arithmetic. 168 and 184 give Ё/ё, bytes below 192 pass through
                // unchanged, and 192..255 map onto U+0410..U+044F (192 → 'А', 255 → 'я').
                text.Append(value switch
                {
                    168 => 'Ё',
                    184 => 'ё',
                    < 192 => (char)value,
                    _ => (char)(1040 + value - 192),
                });
            }

            return text.ToString();
        }
    }

    /// <summary>
    /// Any SqlException produces an empty list, so callers cannot tell "no functions" apart from a
    /// failed query.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReadStringsAsync(ConnectionInput input, string sql, CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = new SqlConnection(factory.Create(input));
            await using var command = new SqlCommand(sql, connection) { CommandTimeout = 30 };
            await connection.OpenAsync(cancellationToken);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var result = new List<string>();
            while (await reader.ReadAsync(cancellationToken))
            {
                // NULL rows are skipped, so the result can be shorter than the row count.
                if (!reader.IsDBNull(0)) result.Add(reader.GetString(0).Trim());
            }

            return result;
        }
        catch (SqlException)
        {
            return [];
        }
    }
}

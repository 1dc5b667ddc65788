// Stand-in for SQL Server: one login's session, running the project's T-SQL on its own SQLite connection.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

internal sealed class SqlSession : IDisposable
{
    private const int SqliteOk = 0, SqliteDeny = 1, SqliteRead = 20, SqliteAuth = 23, SqliteRow = 100, SqliteDone = 101;
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
    private static readonly Regex FunctionDefinition = new(@"^\s*(?<verb>CREATE\s+OR\s+ALTER|CREATE|ALTER)\s+FUNCTION\s+(?<name>(?:(?:\[[^\]]+\]|[\w@#$]+)\s*\.\s*)*(?:\[[^\]]+\]|[\w@#$]+))", Options);
    private static readonly Regex Declare = new(@"^\s*DECLARE\s+(?<name>@\w+)\s+[^=]+?(?:=\s*(?<value>.+))?$", Options);
    private static readonly Regex Assign = new(@"^\s*SELECT\s+(?<name>@\w+)\s*=\s*(?<value>.+)$", Options);
    private static readonly Regex ExecuteSql = new(@"^\s*EXEC(?:UTE)?\s+(?:sys\s*\.\s*)?sp_executesql\s+(?<name>@\w+)\s*$", Options);
    private static readonly Regex UsesCatalog = new(@"\b(?:sys_\w+|OBJECT_ID|COL_LENGTH|HAS_PERMS_BY_NAME)\b", Options);
    private static readonly Regex ChangesRows = new(@"^\s*(?:INSERT|UPDATE|DELETE|REPLACE)\b", Options);
    private static readonly ConcurrentDictionary<string, Regex> LikePatterns = new();

    private readonly SqliteConnection connection;
    private readonly sqlite3 db;
    private readonly delegate_authorizer authorizer;
    private readonly List<(string Table, string Column)> grants = [];
    private bool ownRead;
    private (string Table, string Column)? denied;
    private Catalog catalog = new(new(StringComparer.OrdinalIgnoreCase), new(StringComparer.OrdinalIgnoreCase));
    private bool sysadmin;
    private bool dbOwner;

    private SqlSession(string connectionString, string database, string login)
    {
        Database = database;
        Login = login;
        connection = new SqliteConnection(connectionString);
        connection.Open();
        db = connection.Handle!;
        raw.sqlite3_busy_timeout(db, 5000);
        authorizer = Authorize;
        raw.sqlite3_set_authorizer(db, authorizer, null);
        RegisterFunctions();
    }

    public string Database { get; }

    public string Login { get; }

    private bool IsAdministrator => sysadmin || dbOwner;

    /// <summary>
    /// Checks the login against StandIn_Logins (18456) and the database name (4060), then loads the
    /// login's grants from StandIn_Grants.
    /// </summary>
    public static SqlSession Open(StandInServer server, string login, string password, string database)
    {
        var session = new SqlSession(server.ConnectionString, server.Database, login);
        try
        {
            var account = session.Query("SELECT Password, IsSysadmin, IsDbOwner FROM StandIn_Logins WHERE Name = ?1 COLLATE NOCASE", login).FirstOrDefault();
            if (account is null || !Equals(account[0], password)) throw new SqlError(18456, 14, $"Login failed for user '{login}'.");
            if (database.Length > 0 && !database.Equals(server.Database, StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlError(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            }

            session.sysadmin = Convert.ToInt64(account[1] ?? 0L) != 0;
            session.dbOwner = Convert.ToInt64(account[2] ?? 0L) != 0;
            foreach (var grant in session.Query("SELECT TableName, COALESCE(ColumnName, '') FROM StandIn_Grants WHERE Login = ?1 COLLATE NOCASE", login))
            {
                session.grants.Add(((string)grant[0]!, (string)grant[1]!));
            }

            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs a batch: a function definition is stored whole; otherwise each statement runs in turn,
    /// DECLARE, SELECT @v = and EXEC sp_executesql @v acting on the batch's variables.
    /// </summary>
    public void Execute(string batch, Dictionary<string, object?> variables, Action<Outcome> emit)
    {
        if (FunctionDefinition.Match(batch) is { Success: true } definition)
        {
            StoreFunction(definition, batch);
            return;
        }

        foreach (var statement in TsqlTranslator.SplitStatements(batch))
        {
            if (Declare.Match(statement) is { Success: true } declare)
            {
                variables[declare.Groups["name"].Value] = declare.Groups["value"].Success ? Scalar(declare.Groups["value"].Value, variables) : null;
            }
            else if (Assign.Match(statement) is { Success: true } assign)
            {
                variables[assign.Groups["name"].Value] = Scalar(assign.Groups["value"].Value, variables);
            }
            else if (ExecuteSql.Match(statement) is { Success: true } execute)
            {
                Execute(variables.GetValueOrDefault(execute.Groups["name"].Value) as string ?? "", new(StringComparer.OrdinalIgnoreCase), emit);
            }
            else
            {
                Run(TsqlTranslator.Translate(statement), name => variables.GetValueOrDefault(name), emit);
            }
        }
    }

    public void Dispose() => connection.Dispose();

    private object? Scalar(string expression, Dictionary<string, object?> variables)
    {
        object? value = null;
        Run(TsqlTranslator.Translate("SELECT " + expression), name => variables.GetValueOrDefault(name), outcome => value = outcome.Result?.Rows.FirstOrDefault()?[0]);
        return value;
    }

    /// <summary>
    /// CREATE, ALTER and CREATE OR ALTER FUNCTION keep the text by name; the body is not run.
    /// </summary>
    private void StoreFunction(Match definition, string batch)
    {
        var name = Catalog.LocalName(definition.Groups["name"].Value) ?? definition.Groups["name"].Value;
        var verb = Regex.Replace(definition.Groups["verb"].Value, @"\s+", " ").ToUpperInvariant();
        RefreshCatalog(systemTables: false);
        var exists = catalog.Functions.ContainsKey(name);
        // SQL Server parses and compiles the body on CREATE or ALTER FUNCTION, but here the text
        // is stored without any syntax check, so a malformed function is accepted.
        if (verb == "CREATE" && (exists || catalog.Tables.ContainsKey(name))) throw new SqlError(2714, 16, $"There is already an object named '{name}' in the database.");
        if (verb == "ALTER" && !exists) throw new SqlError(208, 16, $"Invalid object name '{name}'.");
        Query("INSERT OR REPLACE INTO StandIn_Functions(Name, Definition) VALUES (?1, ?2)", name, batch.Trim());
    }

    /// <summary>
    /// Prepares and runs each statement of SQLite text in turn, binding @names from the variables.
    /// </summary>
    private void Run(string sql, Func<string, object?> parameter, Action<Outcome> emit)
    {
        if (!ownRead && UsesCatalog.IsMatch(sql)) RefreshCatalog(systemTables: sql.Contains("sys_", StringComparison.OrdinalIgnoreCase));
        var rest = sql;
        while (!string.IsNullOrWhiteSpace(rest))
        {
            denied = null;
            var code = raw.sqlite3_prepare_v2(db, rest, out sqlite3_stmt statement, out string tail);
            if (code != SqliteOk) throw Failure(code);
            using (statement)
            {
                if (!statement.IsInvalid) emit(Step(statement, rest, parameter));
            }

            rest = tail;
        }
    }

    private Outcome Step(sqlite3_stmt statement, string sql, Func<string, object?> parameter)
    {
        for (var index = 1; index <= raw.sqlite3_bind_parameter_count(statement); index++)
        {
            // ?NNN leaves the numbers it skips without a name.
            if (raw.sqlite3_bind_parameter_name(statement, index).utf8_to_string() is not { } name) continue;
            var value = parameter(name);
            _ = value switch
            {
                null => raw.sqlite3_bind_null(statement, index),
                long or int => raw.sqlite3_bind_int64(statement, index, Convert.ToInt64(value)),
                double number => raw.sqlite3_bind_double(statement, index, number),
                byte[] bytes => raw.sqlite3_bind_blob(statement, index, bytes),
                _ => raw.sqlite3_bind_text(statement, index, Convert.ToString(value, CultureInfo.InvariantCulture))
            };
        }

        var count = raw.sqlite3_column_count(statement);
        var names = Enumerable.Range(0, count).Select(index => raw.sqlite3_column_name(statement, index).utf8_to_string()).ToArray();
        var declared = Enumerable.Range(0, count).Select(index => raw.sqlite3_column_decltype(statement, index).utf8_to_string()).ToArray();
        var rows = new List<object?[]>();
        int code;
        while ((code = raw.sqlite3_step(statement)) == SqliteRow)
        {
            rows.Add(Enumerable.Range(0, count).Select(index => (object?)(raw.sqlite3_column_type(statement, index) switch
            {
                raw.SQLITE_INTEGER => raw.sqlite3_column_int64(statement, index),
                raw.SQLITE_FLOAT => raw.sqlite3_column_double(statement, index),
                raw.SQLITE_TEXT => raw.sqlite3_column_text(statement, index).utf8_to_string(),
                raw.SQLITE_BLOB => raw.sqlite3_column_blob(statement, index).ToArray(),
                _ => null
            })).ToArray());
        }

        if (code != SqliteDone) throw Failure(code);
        if (count > 0) return new Outcome(Shape(names, declared, rows), 0);
        return new Outcome(null, ChangesRows.IsMatch(sql) ? raw.sqlite3_changes(db) : 0);
    }

    /// <summary>
    /// Column kinds come from the declared type where SQLite keeps one, else from the values.
    /// </summary>
    private static ResultSet Shape(string[] names, string?[] declared, List<object?[]> rows)
    {
        var kinds = new ColumnKind[names.Length];
        for (var column = 0; column < names.Length; column++)
        {
            var values = rows.Select(row => row[column]).Where(value => value is not null).ToArray();
            // A declared type that none of the Declared patterns match, such as datetime, is typed
            // from the values. Dates held as text therefore come back as nvarchar, where SQL
            // Server returns datetime.
            var kind = Declared(declared[column])
                ?? (values.Any(value => value is string) || values.Length == 0 ? ColumnKind.NVarChar
                    : values.Any(value => value is byte[]) ? ColumnKind.VarBinary
                    : values.Any(value => value is double) ? ColumnKind.Float
                    : ColumnKind.Int);
            foreach (var row in rows) row[column] = ConvertValue(kind, row[column]);
            if (kind == ColumnKind.Int && rows.Any(row => row[column] is long number && number is < int.MinValue or > int.MaxValue)) kind = ColumnKind.BigInt;
            kinds[column] = kind;
        }

        return new ResultSet(names, kinds, rows);
    }

    private static ColumnKind? Declared(string? type) => type?.ToLowerInvariant() switch
    {
        null => null,
        var name when name.Contains("bigint") => ColumnKind.BigInt,
        var name when name.Contains("int") => ColumnKind.Int,
        var name when name.StartsWith("bit") => ColumnKind.Bit,
        var name when name.Contains("char") || name.Contains("text") || name.Contains("clob") => ColumnKind.NVarChar,
        var name when name.Contains("blob") || name.Contains("binary") => ColumnKind.VarBinary,
        var name when name.Contains("real") || name.Contains("float") || name.Contains("doub") => ColumnKind.Float,
        _ => null
    };

    private static object? ConvertValue(ColumnKind kind, object? value) => (kind, value) switch
    {
        (_, null) => null,
        (ColumnKind.NVarChar, byte[] bytes) => Encoding.UTF8.GetString(bytes),
        (ColumnKind.NVarChar, _) => Convert.ToString(value, CultureInfo.InvariantCulture),
        (ColumnKind.VarBinary, byte[] bytes) => bytes,
        (ColumnKind.VarBinary, _) => Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!),
        (ColumnKind.Float, _) => double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out var number) ? number : null,
        (_, double number) => (long)number,
        _ => long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, out var number) ? number : null
    };

    private List<object?[]> Query(string sql, params object?[] arguments)
    {
        var rows = new List<object?[]>();
        ownRead = true;
        try
        {
            Run(sql, name => arguments[int.Parse(name[1..], CultureInfo.InvariantCulture) - 1], outcome => rows.AddRange(outcome.Result?.Rows ?? []));
        }
        finally
        {
            ownRead = false;
        }

        return rows;
    }

    /// <summary>
    /// Reads the tables (not the stand-in's own) and stored functions; with systemTables, also fills
    /// this connection's temporary sys_ tables that stand for the sys views.
    /// </summary>
    private void RefreshCatalog(bool systemTables)
    {
        var tables = new Dictionary<string, List<CatalogColumn>>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in Query("SELECT name FROM sqlite_schema WHERE type = 'table' ORDER BY name").Select(row => (string)row[0]!))
        {
            if (table.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase) || table.StartsWith("StandIn_", StringComparison.OrdinalIgnoreCase)) continue;
            tables[table] = Query("SELECT name, type, \"notnull\", hidden FROM pragma_table_xinfo(?1)", table)
                .Select(row => new CatalogColumn((string)row[0]!, (string?)row[1] ?? "", (long?)row[2] == 0, (long?)row[3] is 2 or 3)).ToList();
        }

        catalog = new Catalog(tables, Query("SELECT Name, Definition FROM StandIn_Functions").ToDictionary(row => (string)row[0]!, row => (string)row[1]!, StringComparer.OrdinalIgnoreCase));
        if (!systemTables) return;

        Query("""
            CREATE TEMP TABLE IF NOT EXISTS sys_schemas(schema_id int, name nvarchar);
            CREATE TEMP TABLE IF NOT EXISTS sys_tables(object_id int, name nvarchar, schema_id int, is_ms_shipped bit);
            CREATE TEMP TABLE IF NOT EXISTS sys_columns(object_id int, name nvarchar, column_id int, user_type_id int, is_nullable bit, is_computed bit);
            CREATE TEMP TABLE IF NOT EXISTS sys_types(user_type_id int, name nvarchar);
            CREATE TEMP TABLE IF NOT EXISTS sys_objects(object_id int, name nvarchar, schema_id int, type nvarchar, is_ms_shipped bit);
            CREATE TEMP TABLE IF NOT EXISTS sys_sql_modules(object_id int, definition nvarchar);
            DELETE FROM sys_schemas; DELETE FROM sys_tables; DELETE FROM sys_columns; DELETE FROM sys_types; DELETE FROM sys_objects; DELETE FROM sys_sql_modules;
            INSERT INTO sys_schemas VALUES (1, 'dbo');
            """);
        var types = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (table, columns) in catalog.Tables)
        {
            Query("INSERT INTO sys_tables VALUES (?1, ?2, 1, 0); INSERT INTO sys_objects VALUES (?1, ?2, 1, 'U', 0);", Catalog.Id(table), table);
            for (var index = 0; index < columns.Count; index++)
            {
                var type = Regex.Replace(columns[index].Type, @"\(.*$", "").Trim().ToLowerInvariant() is { Length: > 0 } name ? name : "sql_variant";
                if (!types.TryGetValue(type, out var typeId)) Query("INSERT INTO sys_types VALUES (?1, ?2)", types[type] = typeId = types.Count + 1, type);
                Query("INSERT INTO sys_columns VALUES (?1, ?2, ?3, ?4, ?5, ?6)", Catalog.Id(table), columns[index].Name, index + 1, typeId, columns[index].Nullable ? 1 : 0, columns[index].Computed ? 1 : 0);
            }
        }

        foreach (var (function, definition) in catalog.Functions)
        {
            Query("INSERT INTO sys_objects VALUES (?1, ?2, 1, ?3, 0); INSERT INTO sys_sql_modules VALUES (?1, ?4);", Catalog.Id(function), function, Catalog.FunctionType(definition), definition);
        }
    }

    private int Authorize(object userData, int action, utf8z table, utf8z column, utf8z database, utf8z view)
    {
        try
        {
            // Only reads are checked against the grants. Inserts, updates, deletes and schema
            // changes pass for every login, whereas SQL Server checks a permission for each of
            // them.
            if (action != SqliteRead || ownRead || IsAdministrator) return SqliteOk;
            var tableName = table.utf8_to_string();
            var columnName = column.utf8_to_string() ?? "";
            if (database.utf8_to_string() == "temp" || tableName.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) return SqliteOk;
            if (columnName.Length == 0 ? grants.Any(grant => Same(grant.Table, tableName)) : Granted(tableName, columnName)) return SqliteOk;
            denied = (tableName, columnName);
            return SqliteDeny;
        }
        catch
        {
            return SqliteDeny;
        }
    }

    private bool Granted(string table, string column) =>
        grants.Any(grant => Same(grant.Table, table) && (grant.Column.Length == 0 || Same(grant.Column, column)));

    private static bool Same(string left, string right) => left.Equals(right, StringComparison.OrdinalIgnoreCase);

    private SqlError Failure(int code)
    {
        var message = raw.sqlite3_errmsg(db).utf8_to_string();
        if (code == SqliteAuth && denied is { } refusal)
        {
            return grants.Any(grant => Same(grant.Table, refusal.Table)) && refusal.Column.Length > 0
                ? new SqlError(230, 14, $"The SELECT permission was denied on the column '{refusal.Column}' of the object '{refusal.Table}', database '{Database}', schema 'dbo'.")
                : new SqlError(229, 14, $"The SELECT permission was denied on the object '{refusal.Table}', database '{Database}', schema 'dbo'.");
        }

        if (Regex.Match(message, @"^no such table: (?:\w+\.)?(?<name>.+)$") is { Success: true } table) return new SqlError(208, 16, $"Invalid object name '{table.Groups["name"].Value}'.");
        if (Regex.Match(message, @"^no such column: (?<name>.+)$") is { Success: true } column) return new SqlError(207, 16, $"Invalid column name '{column.Groups["name"].Value}'.");
        if (Regex.Match(message, @"(?<name>\S+) already exists") is { Success: true } existing) return new SqlError(2714, 16, $"There is already an object named '{existing.Groups["name"].Value.Trim('"')}' in the database.");
        // Any other SQLite error is reported as error 102 with SQLite's own message, whatever its
        // cause; SQL Server uses that number for syntax errors.
        return new SqlError(102, 15, message);
    }

    private void RegisterFunctions()
    {
        void Function(string name, Func<object?[], object?> body) => connection.CreateFunction(name, body);
        // Only ServerName (the machine name, with no instance part) and ProductVersion (a fixed
        // value) are answered, and every other property gives null. SQL Server returns values for
        // properties such as Edition.
        Function("SERVERPROPERTY", arguments => Text(arguments[0])?.ToUpperInvariant() switch
        {
            "SERVERNAME" => Environment.MachineName,
            "PRODUCTVERSION" => "16.0.1000.6",
            _ => null
        });
        Function("DB_NAME", _ => Database);
        Function("ORIGINAL_LOGIN", _ => Login);
        Function("USER_NAME", _ => sysadmin ? "dbo" : Login);
        Function("IS_SRVROLEMEMBER", arguments => Same(Text(arguments[0]) ?? "", "sysadmin") && sysadmin ? 1L : 0L);
        Function("IS_MEMBER", arguments => Same(Text(arguments[0]) ?? "", "db_owner") && IsAdministrator ? 1L : 0L);
        Function("QUOTENAME", arguments => Text(arguments[0]) is { } text ? "[" + text.Replace("]", "]]") + "]" : null);
        // With no argument this gives dbo for every caller, and any id other than 1 gives null.
        // SQL Server returns the caller's default schema without an argument, and names such as
        // sys for other ids.
        Function("SCHEMA_NAME", arguments => arguments.Length == 0 || Text(arguments[0]) == "1" ? "dbo" : null);
        Function("OBJECT_ID", arguments => catalog.ObjectId(Text(arguments[0]), arguments.Length > 1 ? Text(arguments[1]) : null));
        Function("COL_LENGTH", arguments => catalog.ColumnLength(Text(arguments[0]), Text(arguments[1])));
        Function("HAS_PERMS_BY_NAME", HasPermissions);
        // LIKE becomes a regex match that always ignores case, whereas SQL Server follows the
        // collation, so under a case-sensitive collation the results differ.
        connection.CreateFunction("like", (object? pattern, object? value) => Text(pattern) is { } text && Text(value) is { } input ? (object)(Like(text).IsMatch(input) ? 1L : 0L) : null);
    }

    /// <summary>
    /// The object form asks for SELECT on the whole table, the column form for the table or that column.
    /// </summary>
    private object? HasPermissions(object?[] arguments)
    {
        var table = Catalog.LocalName(Text(arguments[0]));
        if (table is null || !catalog.Tables.ContainsKey(table)) return null;
        if (IsAdministrator) return 1L;
        // For non-administrators only SELECT is answered, and the securable class argument is
        // never read. SQL Server evaluates any permission name, such as INSERT or UPDATE, for the
        // given class.
        if (!Same(Text(arguments[2]) ?? "", "SELECT")) return 0L;
        return Granted(table, arguments.Length > 3 ? Text(arguments[3]) ?? "" : "") ? 1L : 0L;
    }

    /// <summary>
    /// T-SQL patterns: % and _ wildcards and [..] or [^..] character sets, case-insensitive.
    /// </summary>
    private static Regex Like(string pattern) => LikePatterns.GetOrAdd(pattern, static text =>
    {
        var regex = new StringBuilder("^");
        for (var index = 0; index < text.Length; index++)
        {
            var end = text[index] == '[' ? text.IndexOf(']', index + 1) : -1;
            if (end > index)
            {
                regex.Append('[').Append(text[(index + 1)..end].Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                index = end;
            }
            else
            {
                regex.Append(text[index] switch { '%' => ".*", '_' => ".", var other => Regex.Escape(other.ToString()) });
            }
        }

        return new Regex(regex.Append('$').ToString(), Options);
    });

    private static string? Text(object? value) => value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
}

internal sealed record CatalogColumn(string Name, string Type, bool Nullable, bool Computed);

/// <summary>
/// Tables and stored functions of the database, with the ids that OBJECT_ID and the sys views share.
/// </summary>
internal sealed record Catalog(Dictionary<string, List<CatalogColumn>> Tables, Dictionary<string, string> Functions)
{
    public static int Id(string name)
    {
        var hash = 2166136261u;
        foreach (var character in name.ToLowerInvariant()) hash = (hash ^ character) * 16777619u;
        return (int)(hash & 0x3FFFFFFF) + 1;
    }

    /// <summary>
    /// "x", "dbo.x" and "[dbo].[x]" give x; another schema gives null.
    /// </summary>
    public static string? LocalName(string? name)
    {
        if (name is null) return null;
        var parts = Regex.Matches(name, @"\[(?:[^\]]|\]\])*\]|""[^""]*""|[^.\[""]+")
            .Select(part => part.Value.Trim() is var text && text.StartsWith('[') ? text[1..^1].Replace("]]", "]") : text.Trim('"'))
            .ToArray();
        // A name qualified with any schema other than dbo gives null, so objects in other schemas
        // are not found, while SQL Server resolves every schema.
        return parts.Length == 0 || (parts.Length > 1 && !parts[^2].Equals("dbo", StringComparison.OrdinalIgnoreCase)) ? null : parts[^1];
    }

    public static string FunctionType(string definition) =>
        Regex.IsMatch(definition, @"\bRETURNS\s+TABLE\b", RegexOptions.IgnoreCase) ? "IF"
        : Regex.IsMatch(definition, @"\bRETURNS\s+@\w+\s+TABLE\b", RegexOptions.IgnoreCase) ? "TF"
        : "FN";

    public object? ObjectId(string? name, string? type)
    {
        var local = LocalName(name);
        type = type?.Trim().ToUpperInvariant();
        if (local is not null && Tables.ContainsKey(local) && type is null or "U") return (long)Id(local);
        if (local is not null && Functions.TryGetValue(local, out var definition) && (type is null || type == FunctionType(definition))) return (long)Id(local);
        return null;
    }

    /// <summary>
    /// Bytes as declared: n-types count two per character, (max) and unsized types give -1.
    /// </summary>
    public object? ColumnLength(string? table, string? column)
    {
        var local = LocalName(table);
        var match = local is null || !Tables.TryGetValue(local, out var columns) ? null : columns.FirstOrDefault(item => item.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
        if (match is null) return null;
        var type = match.Type.ToLowerInvariant();
        var size = Regex.Match(type, @"\((\d+)");
        // Any type containing "int" gives 4, so smallint and tinyint give 4 where SQL Server gives
        // 2 and 1. Unsized types such as datetime give -1 where SQL Server gives their storage
        // size.
        return size.Success ? long.Parse(size.Groups[1].Value) * (type.StartsWith('n') ? 2 : 1)
            : type.Contains("bigint") ? 8L : type.Contains("int") ? 4L : type.StartsWith("bit") ? 1L : -1L;
    }
}

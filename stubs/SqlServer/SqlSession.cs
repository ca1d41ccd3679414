// Part of the SQL Server stand-in: one connection's session on SQLite. The current database is
// main and every other one is attached under its own name; each T-SQL batch is rewritten only
// where SQLite can't take it, the T-SQL functions it calls are registered, SQL Server's system
// views are SQLite views over SQLite's own schema, and procedures, views and functions are kept
// with their text and parameters and run on the parameters given.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlSession : IDisposable
    {
        public const string ModuleTables =
            "CREATE TABLE IF NOT EXISTS sqlstandin_modules (id INTEGER PRIMARY KEY, name TEXT NOT NULL COLLATE NOCASE, type TEXT NOT NULL, definition TEXT NOT NULL, body TEXT NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS sqlstandin_parameters (module_id INTEGER NOT NULL, ordinal INTEGER NOT NULL, name TEXT NOT NULL, type TEXT NOT NULL);";

        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        const string UserObject = "name NOT LIKE 'sqlite\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlstandin\\_%' ESCAPE '\\'";

        // SQL Server's type ids and default lengths, as systypes lists them.
        static readonly (string Name, int Id, int Length)[] Types =
        {
            ("int", 56, 4), ("bigint", 127, 8), ("smallint", 52, 2), ("tinyint", 48, 1), ("bit", 104, 1),
            ("float", 62, 8), ("real", 59, 4), ("decimal", 106, 17), ("numeric", 108, 17), ("money", 60, 8),
            ("datetime", 61, 8), ("date", 40, 3), ("nvarchar", 231, 8000), ("varchar", 167, 8000), ("nchar", 239, 2),
            ("char", 175, 1), ("ntext", 99, 16), ("text", 35, 16), ("uniqueidentifier", 36, 16), ("varbinary", 165, 8000),
            ("image", 34, 16),
        };

        static readonly string SystemViews = $@"
CREATE TEMP VIEW systypes AS {string.Join(" UNION ALL ", Types.Select(t => $"SELECT '{t.Name}' AS name, {t.Id} AS xtype, {t.Id} AS xusertype, {t.Length} AS length"))};
CREATE TEMP VIEW sqlstandin_fk AS
  SELECT m.rowid AS fkeyid, m.name AS fname, f.id AS fid, f.seq AS seq, r.rowid AS rkeyid, r.name AS rname,
    300000 + m.rowid * 100 + f.id AS constid, 'FK_' || m.name || '_' || r.name || '_' || (f.id + 1) AS cname,
    (SELECT c.cid + 1 FROM pragma_table_info(m.name, 'main') c WHERE lower(c.name) = lower(f.""from"")) AS fkey,
    (SELECT c.cid + 1 FROM pragma_table_info(r.name, 'main') c WHERE lower(c.name) = lower(COALESCE(f.""to"",
      (SELECT k.name FROM pragma_table_info(r.name, 'main') k WHERE k.pk = f.seq + 1)))) AS rkey,
    f.on_update AS on_update, f.on_delete AS on_delete
  FROM main.sqlite_master m, pragma_foreign_key_list(m.name, 'main') f
  JOIN main.sqlite_master r ON r.type = 'table' AND lower(r.name) = lower(f.""table"")
  WHERE m.type = 'table';
CREATE TEMP VIEW sysobjects AS
  SELECT rowid AS id, name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type, 0 AS parent_obj
    FROM main.sqlite_master WHERE type IN ('table', 'view') AND {UserObject}
  UNION ALL SELECT 200000 + m.rowid, 'PK_' || m.name, 'PK', 'K', m.rowid FROM main.sqlite_master m
    WHERE m.type = 'table' AND EXISTS (SELECT 1 FROM pragma_table_info(m.name, 'main') WHERE pk > 0)
  UNION ALL SELECT DISTINCT constid, cname, 'F', 'F', fkeyid FROM sqlstandin_fk
  UNION ALL SELECT 100000 + id, name, type, type, 0 FROM main.sqlstandin_modules WHERE type <> 'V';
CREATE TEMP VIEW syscolumns AS
  SELECT m.rowid AS id, c.name AS name, c.cid + 1 AS colid, c.cid + 1 AS colorder,
    sqlstandin_typelen(c.type) AS length, sqlstandin_typeid(c.type) AS xtype, sqlstandin_typeid(c.type) AS xusertype
    FROM main.sqlite_master m, pragma_table_info(m.name, 'main') c WHERE m.type IN ('table', 'view') AND m.{UserObject.Replace("AND name", "AND m.name")}
  UNION ALL SELECT 100000 + module_id, name, ordinal, ordinal, sqlstandin_typelen(type), sqlstandin_typeid(type), sqlstandin_typeid(type)
    FROM main.sqlstandin_parameters WHERE ordinal > 0;
CREATE TEMP VIEW sysforeignkeys AS SELECT constid, fkeyid, fkey, rkeyid, rkey, seq + 1 AS keyno FROM sqlstandin_fk;
CREATE TEMP VIEW sysreferences AS SELECT DISTINCT constid, fkeyid, rkeyid FROM sqlstandin_fk;
CREATE TEMP VIEW sysindexes AS SELECT parent_obj AS id, 1 AS indid, name FROM sysobjects WHERE xtype = 'PK';
CREATE TEMP VIEW sysindexkeys AS
  SELECT m.rowid AS id, 1 AS indid, c.cid + 1 AS colid, c.pk AS keyno
    FROM main.sqlite_master m, pragma_table_info(m.name, 'main') c WHERE m.type = 'table' AND c.pk > 0;
CREATE TEMP VIEW INFORMATION_SCHEMA_REFERENTIAL_CONSTRAINTS AS
  SELECT DISTINCT cname AS CONSTRAINT_NAME, 'PK_' || rname AS UNIQUE_CONSTRAINT_NAME, on_update AS UPDATE_RULE, on_delete AS DELETE_RULE FROM sqlstandin_fk;
CREATE TEMP VIEW sys_objects AS SELECT name, id AS object_id, xtype AS type, 1 AS schema_id FROM sysobjects;
CREATE TEMP VIEW sys_parameters AS
  SELECT 100000 + module_id AS object_id, name, ordinal AS parameter_id, sqlstandin_typeid(type) AS user_type_id, sqlstandin_typelen(type) AS max_length
    FROM main.sqlstandin_parameters ORDER BY module_id, ordinal;";

        readonly DatabaseFolder _databases;
        SqliteConnection _connection;

        public SqlSession(DatabaseFolder databases, string database)
        {
            _databases = databases;
            Use(database);
        }

        public string Current { get; private set; }

        /// <summary>
        /// Makes the database main and attaches every other one under its own name.
        /// </summary>
        public void Use(string database)
        {
            _connection?.Dispose();
            _connection = new SqliteConnection($"Data Source={_databases.PathOf(database)};Pooling=False");
            _connection.Open();
            Current = database;
            foreach (var other in _databases.Names().Where(n => n != database))
                Run($"ATTACH DATABASE '{_databases.PathOf(other).Replace("'", "''")}' AS [{other}]");
            Run(ModuleTables);
            // Comparison here is always ordinal and case-insensitive, while SQL Server's CHARINDEX
            // follows the collation in use and is case-sensitive under a case-sensitive collation.
            _connection.CreateFunction("CHARINDEX", (string find, string text) => CharIndex(find, text, 1));
            _connection.CreateFunction("CHARINDEX", (string find, string text, long start) => CharIndex(find, text, (int)start));
            _connection.CreateFunction("LEN", (string text) => text?.TrimEnd(' ').Length);
            _connection.CreateFunction("REVERSE", (string text) => text == null ? null : new string(text.Reverse().ToArray()));
            // Only the property Collation is answered and every other name gives null here, unlike
            // SQL Server, which returns values for properties such as ServerName or
            // ProductVersion.
            _connection.CreateFunction("SERVERPROPERTY", (string name) =>
                string.Equals(name, "collation", StringComparison.OrdinalIgnoreCase) ? StandInSettings.Collation : null);
            // Any id gives dbo here, while SQL Server returns the name of the schema with that id,
            // or null when there is none.
            _connection.CreateFunction("SCHEMA_NAME", (long id) => "dbo");
            _connection.CreateFunction("TYPE_NAME", (long id) => Types.Where(t => t.Id == id).Select(t => t.Name).FirstOrDefault());
            _connection.CreateFunction("sqlstandin_typeid", (string type) => TypeOf(type).Id);
            _connection.CreateFunction("sqlstandin_typelen", (string type) => LengthOf(type));
            Run(SystemViews);
        }

        static int? CharIndex(string find, string text, int start) =>
            find == null || text == null ? null : text.IndexOf(find, Math.Max(start - 1, 0), StringComparison.OrdinalIgnoreCase) + 1;

        static (string Name, int Id, int Length) TypeOf(string declared)
        {
            var name = Regex.Match(declared ?? "", @"^\s*(\w*)").Groups[1].Value.ToLowerInvariant();
            name = name switch { "integer" => "int", "blob" => "varbinary", "" => "nvarchar", _ => name };
            var found = Types.FirstOrDefault(t => t.Name == name);
            return found.Name != null ? found : Types.First(t => t.Name == "nvarchar");
        }

        static int LengthOf(string declared)
        {
            var type = TypeOf(declared);
            var size = Regex.Match(declared ?? "", @"\(\s*(\d+)");
            if (!size.Success)
                return type.Length;
            var n = int.Parse(size.Groups[1].Value);
            return type.Name == "nvarchar" || type.Name == "nchar" ? n * 2 : type.Name.EndsWith("char") || type.Name == "varbinary" ? n : type.Length;
        }

        public void Dispose() => _connection?.Dispose();

        /// <summary>
        /// Runs one T-SQL batch with its parameters; whatever SQLite refuses comes back as the
        /// outcome's error.
        /// </summary>
        public SqlOutcome Execute(string sql, Dictionary<string, object> parameters)
        {
            var outcome = new SqlOutcome();
            try
            {
                Execute(sql, parameters, outcome);
            }
            catch (SqliteException exp)
            {
                outcome.Error = exp.Message;
                // Every SQLite failure other than a missing table is reported as 102, SQL Server's
                // number for incorrect syntax, whereas SQL Server gives each kind of error its own
                // number.
                outcome.ErrorNumber = exp.Message.Contains("no such table") ? 208 : 102;
            }
            catch (ArgumentException exp)
            {
                outcome.Error = exp.Message;
            }
            catch (InvalidOperationException exp)
            {
                outcome.Error = exp.Message;
            }
            return outcome;
        }

        void Execute(string sql, Dictionary<string, object> parameters, SqlOutcome outcome)
        {
            var statement = Regex.Replace(sql, @"^(\s*--[^\n]*\n)+", "").Trim().TrimEnd(';').Trim();
            Match match;
            if ((match = Regex.Match(statement, @"^USE\s+\[?([^\]\s]+)\]?$", Options)).Success)
            {
                var database = _databases.Find(match.Groups[1].Value);
                if (database == null)
                {
                    outcome.Error = $"Database '{match.Groups[1].Value}' does not exist. Make sure that the name is entered correctly.";
                    outcome.ErrorNumber = 911;
                    return;
                }
                outcome.OldDatabase = Current;
                Use(database);
                outcome.NewDatabase = database;
            }
            else if (Regex.IsMatch(statement, @"^EXEC(UTE)?\s+sp_databases$", Options))
            {
                var result = new ResultSet();
                result.Columns.Add(("DATABASE_NAME", ColumnKind.NVarChar));
                result.Columns.Add(("DATABASE_SIZE", ColumnKind.Int));
                result.Columns.Add(("REMARKS", ColumnKind.NVarChar));
                foreach (var name in _databases.Names())
                    result.Rows.Add(new object[] { name, (int)(new FileInfo(_databases.PathOf(name)).Length / 1024), null });
                outcome.Results.Add(result);
            }
            else if ((match = Regex.Match(statement, @"^CREATE\s+DATABASE\s+\[?([^\]\s]+)\]?$", Options)).Success)
            {
                if (_databases.Find(match.Groups[1].Value) != null)
                    throw new InvalidOperationException($"Database '{match.Groups[1].Value}' already exists. Choose a different database name.");
                _databases.Create(match.Groups[1].Value);
                Use(Current);
            }
            else if ((match = Regex.Match(statement, @"^(?:EXEC(?:UTE)?\s+)?sp_helptext\s+(?:@objname\s*=\s*)?(.+)$", Options)).Success)
            {
                var argument = match.Groups[1].Value.Trim();
                var name = argument.StartsWith("@") ? Convert.ToString(parameters[argument]) : argument.TrimStart('N').Trim('\'');
                var definition = Scalar("SELECT definition FROM main.sqlstandin_modules WHERE name = @name", ("@name", PlainName(name)));
                if (definition == null)
                    throw new InvalidOperationException($"The object '{name}' does not exist in database '{Current}' or is invalid for this operation.");
                var result = new ResultSet();
                result.Columns.Add(("Text", ColumnKind.NVarChar));
                foreach (Match line in Regex.Matches((string)definition, @"[^\n]*\n|[^\n]+$"))
                    result.Rows.Add(new object[] { line.Value });
                outcome.Results.Add(result);
            }
            else if (Regex.IsMatch(statement, @"^CREATE\s+(PROC|PROCEDURE|FUNCTION|VIEW)\b", Options))
                CreateModule(statement);
            else if ((match = Regex.Match(statement, @"^EXEC(?:UTE)?\s+([^\s;]+)\s*(.*?)(?:\s+WITH\s+RECOMPILE)?$", Options)).Success)
            {
                var name = PlainName(match.Groups[1].Value);
                var module = Modules("P").FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
                if (module.Name == null)
                    throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
                var arguments = SplitArguments(match.Groups[2].Value);
                var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < arguments.Count; i++)
                {
                    var pair = Regex.Match(arguments[i], @"^(@\w+)\s*=\s*(.+)$", Options);
                    if (pair.Success)
                        named[pair.Groups[1].Value] = pair.Groups[2].Value;
                    else if (i < module.Parameters.Count)
                        named[module.Parameters[i]] = arguments[i];
                }
                // A parameter that is not passed becomes NULL, and a default declared for it is
                // dropped when the procedure is kept; SQL Server uses the declared default and
                // raises an error for a missing parameter that has none.
                Execute(Substitute(module.Body, module.Parameters, module.Parameters.Select(p => named.GetValueOrDefault(p, "NULL")).ToList()), parameters, outcome);
            }
            else
                Run(Rewrite(sql), parameters, outcome);
        }

        #region Rewriting

        /// <summary>
        /// Rewrites only what SQLite can't take: [dbo]. and three-part names, TOP n, CONVERT, N''
        /// literals, (max) sizes, the system views' dotted names, and calls of kept functions.
        /// </summary>
        string Rewrite(string sql)
        {
            sql = ExpandFunctions(sql);
            sql = Regex.Replace(sql, @"(\[[^\]]+\]|\b\w+)\s*\.\s*(?:\[dbo\]|\bdbo)\s*\.", m =>
            {
                var database = m.Groups[1].Value.Trim('[', ']');
                return string.Equals(database, Current, StringComparison.OrdinalIgnoreCase) ? "" : $"[{database}].";
            }, Options);
            sql = Regex.Replace(sql, @"(?:\[dbo\]|\bdbo)\s*\.", "", Options);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.REFERENTIAL_CONSTRAINTS\b", "INFORMATION_SCHEMA_REFERENTIAL_CONSTRAINTS", Options);
            sql = Regex.Replace(sql, @"\bsys\.(objects|parameters)\b", "sys_$1", Options);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", Options);
            sql = RewriteConvert(sql);
            // Only a TOP that opens the statement becomes LIMIT; SQL Server also takes TOP in
            // subqueries, UPDATE and DELETE, which reach SQLite unchanged here.
            var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+", Options);
            if (top.Success)
                sql = "SELECT " + sql.Substring(top.Length).Trim().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return sql;
        }

        static string RewriteConvert(string sql)
        {
            for (var at = FindCall(sql, "CONVERT", 0); at >= 0; at = FindCall(sql, "CONVERT", at + 1))
            {
                var open = sql.IndexOf('(', at);
                var close = MatchingParenthesis(sql, open);
                var arguments = SplitArguments(sql.Substring(open + 1, close - open - 1));
                // A third, style argument of CONVERT is dropped, so CONVERT(varchar, d, 103)
                // yields the same as a plain CAST, while SQL Server formats the value by that
                // style.
                sql = sql.Substring(0, at) + $"CAST({arguments[1]} AS {arguments[0]})" + sql.Substring(close + 1);
            }
            return sql;
        }

        /// <summary>
        /// Puts each call of a kept table or scalar function in place as its body on the
        /// arguments given.
        /// </summary>
        string ExpandFunctions(string sql)
        {
            var functions = Modules("IF").Concat(Modules("FN")).ToList();
            for (var depth = 0; depth < 10; depth++)
            {
                var expanded = false;
                foreach (var function in functions)
                {
                    var call = Regex.Match(sql, $@"(\[{Regex.Escape(function.Name)}\]|\b{Regex.Escape(function.Name)}\b)\s*\(", RegexOptions.IgnoreCase);
                    if (!call.Success)
                        continue;
                    var close = MatchingParenthesis(sql, call.Index + call.Length - 1);
                    var arguments = SplitArguments(sql.Substring(call.Index + call.Length, close - call.Index - call.Length));
                    sql = sql.Substring(0, call.Index) + "(" + Substitute(function.Body, function.Parameters, arguments) + ")" + sql.Substring(close + 1);
                    expanded = true;
                }
                if (!expanded)
                    break;
            }
            return sql;
        }

        static string Substitute(string body, List<string> parameters, List<string> arguments)
        {
            for (var i = 0; i < parameters.Count; i++)
                body = Regex.Replace(body, Regex.Escape(parameters[i]) + @"\b", "(" + (i < arguments.Count ? arguments[i] : "NULL").Replace("$", "$$") + ")", RegexOptions.IgnoreCase);
            return body;
        }

        static int FindCall(string sql, string name, int from)
        {
            var match = new Regex($@"\b{name}\s*\(", RegexOptions.IgnoreCase).Match(sql, Math.Min(from, sql.Length));
            return match.Success ? match.Index : -1;
        }

        static int MatchingParenthesis(string sql, int open)
        {
            var depth = 0;
            for (var i = open; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                    i = sql.IndexOf('\'', i + 1);
                else if (sql[i] == '(')
                    depth++;
                else if (sql[i] == ')' && --depth == 0)
                    return i;
            }
            throw new InvalidOperationException("Incorrect syntax: a parenthesis is not closed.");
        }

        /// <summary>
        /// Splits a list at its top-level commas.
        /// </summary>
        static List<string> SplitArguments(string list)
        {
            var arguments = new List<string>();
            var depth = 0;
            var start = 0;
            for (var i = 0; i < list.Length; i++)
            {
                if (list[i] == '\'')
                    i = list.IndexOf('\'', i + 1);
                else if (list[i] == '(')
                    depth++;
                else if (list[i] == ')')
                    depth--;
                else if (list[i] == ',' && depth == 0)
                {
                    arguments.Add(list.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            if (list.Trim().Length > 0)
                arguments.Add(list.Substring(start).Trim());
            return arguments;
        }

        static string PlainName(string name) => Regex.Replace(name.Trim(), @"^(\[?dbo\]?\.)", "", RegexOptions.IgnoreCase).Trim('[', ']');

        #endregion

        #region Modules

        /// <summary>
        /// Keeps a procedure, function or view with its text and parameters; a view is made a
        /// SQLite view as well.
        /// </summary>
        void CreateModule(string statement)
        {
            Match match;
            string name, type, body, returns = null;
            string parameterList;
            if ((match = Regex.Match(statement, @"^CREATE\s+PROC(?:EDURE)?\s+([^\s(]+)\s*(.*?)\s*\bAS\b\s*(.*)$", Options)).Success)
            {
                type = "P";
                parameterList = match.Groups[2].Value;
                body = Regex.Replace(match.Groups[3].Value.Trim(), @"^BEGIN\b(.*)\bEND$", "$1", Options);
                body = Regex.Replace(body, @"\bSET\s+NOCOUNT\s+ON\s*;?", "", Options).Trim();
            }
            else if ((match = Regex.Match(statement, @"^CREATE\s+FUNCTION\s+([^\s(]+)\s*\((.*?)\)\s*RETURNS\s+(.+?)\s+AS\s+(.*)$", Options)).Success)
            {
                parameterList = match.Groups[2].Value;
                returns = match.Groups[3].Value.Trim();
                var isTable = returns.Equals("TABLE", StringComparison.OrdinalIgnoreCase);
                type = isTable ? "IF" : "FN";
                var returned = Regex.Match(match.Groups[4].Value.Trim(), @"^(?:BEGIN\s+)?RETURN\s*(.*?)\s*;?\s*(?:END)?$", Options);
                if (!returned.Success)
                    throw new InvalidOperationException("Only a function whose body is one RETURN is taken by the stand-in.");
                body = returned.Groups[1].Value.Trim();
                if (isTable && body.StartsWith("(") && MatchingParenthesis(body, 0) == body.Length - 1)
                    body = body.Substring(1, body.Length - 2).Trim();
            }
            else if ((match = Regex.Match(statement, @"^CREATE\s+VIEW\s+(\S+)\s+AS\s+(.*)$", Options)).Success)
            {
                type = "V";
                parameterList = "";
                body = match.Groups[2].Value.Trim();
                Run($"CREATE VIEW [{PlainName(match.Groups[1].Value)}] AS {Rewrite(body)}");
            }
            else
                throw new InvalidOperationException("Incorrect syntax near 'CREATE'.");

            name = PlainName(match.Groups[1].Value);
            if (Scalar("SELECT id FROM main.sqlstandin_modules WHERE name = @name AND type <> 'V'", ("@name", name)) != null)
                throw new InvalidOperationException($"There is already an object named '{name}' in the database.");
            var id = Scalar("INSERT INTO main.sqlstandin_modules (name, type, definition, body) VALUES (@name, @type, @definition, @body) RETURNING id",
                ("@name", name), ("@type", type), ("@definition", statement), ("@body", body));
            if (returns != null && type == "FN")
                Scalar("INSERT INTO main.sqlstandin_parameters VALUES (@id, 0, '', @type)", ("@id", id), ("@type", returns));
            var ordinal = 0;
            foreach (Match parameter in Regex.Matches(parameterList, @"(@\w+)\s+(?:AS\s+)?(\w+(?:\s*\([\w\s,]+\))?)", RegexOptions.IgnoreCase))
                Scalar("INSERT INTO main.sqlstandin_parameters VALUES (@id, @ordinal, @name, @type)",
                    ("@id", id), ("@ordinal", ++ordinal), ("@name", parameter.Groups[1].Value), ("@type", parameter.Groups[2].Value));
        }

        List<(string Name, string Body, List<string> Parameters)> Modules(string type)
        {
            var modules = new List<(string, string, List<string>)>();
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT m.name, m.body, p.name FROM main.sqlstandin_modules m LEFT JOIN main.sqlstandin_parameters p ON p.module_id = m.id AND p.ordinal > 0 WHERE m.type = @type ORDER BY m.id, p.ordinal";
            command.Parameters.AddWithValue("@type", type);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (modules.Count == 0 || modules[^1].Item1 != reader.GetString(0))
                    modules.Add((reader.GetString(0), reader.GetString(1), new List<string>()));
                if (!reader.IsDBNull(2))
                    modules[^1].Item3.Add(reader.GetString(2));
            }
            return modules;
        }

        #endregion

        #region Running on SQLite

        void Run(string sql)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        object Scalar(string sql, params (string Name, object Value)[] parameters)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            return command.ExecuteScalar();
        }

        /// <summary>
        /// Runs the rewritten batch, binding each parameter it names, and reads every result set
        /// with the column types TDS sends it in.
        /// </summary>
        void Run(string sql, Dictionary<string, object> parameters, SqlOutcome outcome)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = sql;
            var bound = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
            foreach (var name in Regex.Matches(sql, @"@\w+").Select(m => m.Value).Distinct())
            {
                if (bound.TryGetValue(name, out var value))
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                    outcome.Results.Add(Read(reader));
            }
            while (reader.NextResult());
            outcome.RecordsAffected = reader.RecordsAffected;
        }

        static ResultSet Read(SqliteDataReader reader)
        {
            var result = new ResultSet();
            var declared = new string[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                try
                {
                    declared[i] = reader.GetDataTypeName(i);
                }
                catch (InvalidOperationException)
                {
                    declared[i] = "";
                }
            }
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (var i = 0; i < row.Length; i++)
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                result.Rows.Add(row);
            }
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var values = result.Rows.Select(r => r[i]).Where(v => v != null).ToList();
                var type = TypeOf(declared[i]).Name;
                ColumnKind kind;
                // Columns are sent only as nvarchar, varbinary, float, int or bigint. Dates go out
                // as text and decimal or money as float, or as text when SQLite holds them as
                // strings, whereas SQL Server sends each value in its own type.
                if (values.Any(v => v is string))
                    kind = ColumnKind.NVarChar;
                else if (values.Any(v => v is byte[]))
                    kind = ColumnKind.VarBinary;
                else if (values.Any(v => v is double))
                    kind = ColumnKind.Float;
                else if (values.Count > 0)
                    kind = type != "bigint" && values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? ColumnKind.Int : ColumnKind.BigInt;
                else
                    kind = type switch { "int" or "smallint" or "tinyint" or "bit" => ColumnKind.Int, "bigint" => ColumnKind.BigInt, "float" or "real" or "decimal" or "numeric" or "money" => ColumnKind.Float, _ => ColumnKind.NVarChar };
                if (kind == ColumnKind.NVarChar)
                {
                    foreach (var row in result.Rows)
                        row[i] = row[i] == null ? null : Convert.ToString(row[i], CultureInfo.InvariantCulture);
                }
                result.Columns.Add((reader.GetName(i), kind));
            }
            return result;
        }

        #endregion
    }
}

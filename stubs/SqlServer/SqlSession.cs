// SQL Server stand-in (see Program.cs): the database side of one client connection. It keeps a SQLite file
// per database (<folder>/<database>.sqlite), runs each batch statement by statement through TSqlTranslator,
// holds the batch's variables and table variables, the transaction count (@@TRANCOUNT) and @@ROWCOUNT,
// and gives back each result set typed as SQL Server would type it. Stored values: datetime as text in
// TSqlTranslator.DateTimeFormat (sortable), bit as 0/1, uniqueidentifier as lower-case text, decimal as REAL.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public sealed class SqlSession : IDisposable
    {
        private static readonly string[] DateTimeFormats =
        {
            "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-dd"
        };

        private static readonly Regex DateTimeText = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}$");

        private readonly string mFolder;
        private SQLiteConnection mConnection;
        private int mTranCount;
        private int mRowCount;
        private bool mFormatOnly;
        /// <summary>The schema version each system view's temp table was filled at.</summary>
        private readonly Dictionary<string, long> mViewVersions = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What one batch holds while it runs.</summary>
        private class BatchState
        {
            public readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> StringVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> TableVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public TSqlTranslator.Context Context = new TSqlTranslator.Context();
        }

        public SqlSession(string folder, string database)
        {
            mFolder = folder;
            Directory.CreateDirectory(folder);
            Open(database);
        }

        public string Database { get; private set; }

        public bool InTransaction => mTranCount > 0;

        public void ChangeDatabase(string database)
        {
            if (string.Equals(database, Database, StringComparison.OrdinalIgnoreCase))
                return;
            mConnection?.Dispose();
            // Switching database here closes the connection, which rolls back any open transaction
            // and sets @@TRANCOUNT to 0; SQL Server keeps a transaction open across USE.
            mTranCount = 0;
            Open(database);
        }

        private void Open(string database)
        {
            // Foreign keys are switched off, so a row whose parent is missing is stored here,
            // where SQL Server would refuse it with error 547.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = Path.Combine(mFolder, database + ".sqlite"),
                Version = 3,
                BusyTimeout = 10000,
                JournalMode = SQLiteJournalModeEnum.Wal,
                ForeignKeys = false
            };
            mConnection = new SQLiteConnection(builder.ToString());
            mConnection.Open();
            Database = database;
        }

        public void Dispose()
        {
            if (mTranCount > 0)
                Rollback();
            mConnection?.Dispose();
            mConnection = null;
        }

        /// <summary>What sp_reset_connection does to a pooled connection's #temp tables: drops them.</summary>
        public void DropTempTables()
        {
            var names = new List<string>();
            using (var command = new SQLiteCommand("SELECT name FROM temp.sqlite_master WHERE type = 'table'", mConnection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    names.Add(reader.GetString(0));
            foreach (var name in names)
                TryNonQuery("DROP TABLE IF EXISTS temp.\"" + name.Replace("\"", "\"\"") + "\"");
            mViewVersions.Clear();
        }

        #region Transactions

        public void BeginTransaction()
        {
            // BEGIN IMMEDIATE takes the file's single write lock at once and holds it until commit
            // or rollback. While one connection has a transaction open, writes and transactions
            // from other connections to the same database wait for it; SQL Server locks only the
            // rows and pages each statement touches.
            if (mTranCount == 0 && mConnection.AutoCommit)
                NonQuery("BEGIN IMMEDIATE");
            mTranCount++;
        }

        public void Commit()
        {
            if (mTranCount == 0)
                throw Error(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            // SQLite may already have ended the transaction after a failure
            if (--mTranCount == 0 && !mConnection.AutoCommit)
                NonQuery("COMMIT");
        }

        public void Rollback()
        {
            if (mTranCount == 0)
                throw Error(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            mTranCount = 0;
            if (!mConnection.AutoCommit)
                NonQuery("ROLLBACK");
        }

        #endregion

        #region Batches

        public List<StatementResult> Execute(string batch, IList<BatchParameter> parameters)
        {
            var results = new List<StatementResult>();
            var state = new BatchState();
            // FMTONLY lasts one batch here, so a batch that fails before SET FMTONLY OFF leaves no trace
            mFormatOnly = false;
            state.Context = new TSqlTranslator.Context
            {
                IsTableVariable = state.TableVariables.Contains,
                IsStringVariable = state.StringVariables.Contains
            };
            foreach (var parameter in parameters ?? new BatchParameter[0])
            {
                state.Variables[parameter.Name] = ToSqlite(parameter.Value);
                if (IsStringColumn(parameter.Type))
                    state.StringVariables.Add(parameter.Name);
            }
            // The first failing statement ends the batch, and the statements after it do not run.
            // SQL Server goes on with the rest of the batch after a statement-level error such as
            // a duplicate key, unless XACT_ABORT is ON, which SET ignores here.
            try
            {
                foreach (var statement in TSqlTranslator.Parse(batch))
                    Run(statement, state, results);
            }
            catch (Exception ex)
            {
                if (Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_TRACE") == "1")
                    Console.Error.WriteLine("error> " + ex);
                results.Add(new StatementResult { Error = ToSqlServerError(ex) });
            }
            finally
            {
                foreach (var table in state.TableVariables)
                    TryNonQuery("DROP TABLE IF EXISTS temp.\"" + table + "\"");
            }
            return results;
        }

        private void Run(TSqlStatement statement, BatchState state, List<StatementResult> results)
        {
            if (statement.IsBlock)
            {
                foreach (var inner in statement.Block)
                    Run(inner, state, results);
                return;
            }
            if (statement.IsIf)
            {
                var condition = new List<TSqlToken> { new TSqlToken(TSqlTokenKind.Symbol, "SELECT CASE WHEN (") };
                condition.AddRange(statement.Condition);
                condition.Add(new TSqlToken(TSqlTokenKind.Symbol, ") THEN 1 ELSE 0 END"));
                var value = Scalar(TSqlTranslator.Rewrite(condition, state.Context), state);
                if (Convert.ToInt64(value) != 0)
                    Run(statement.Then, state, results);
                else if (statement.Else != null)
                    Run(statement.Else, state, results);
                return;
            }

            var t = statement.Tokens;
            if (t.Count == 0) return;
            var first = t[0];
            if (first.Is("DECLARE"))
                Declare(t, state);
            else if (first.Is("SET"))
                Set(t, state);
            else if (first.Is("BEGIN") || first.Is("COMMIT") || first.Is("ROLLBACK"))
                TransactionStatement(t);
            else if (first.Is("EXEC") || first.Is("EXECUTE"))
                Exec(t, state, results);
            else if (first.Is("USE") && t.Count > 1)
                ChangeDatabase(t[1].Text);
            else if (first.Is("SELECT") && t.Count > 2 && t[1].Kind == TSqlTokenKind.Variable && t[2].IsSymbol("=")
                     && !state.TableVariables.Contains(t[1].Text))
                SelectAssign(t, state);
            else if (first.Is("MERGE"))
                Merge(t, state, results);
            else
                Plain(t, state, results);
        }

        private void Declare(List<TSqlToken> t, BatchState state)
        {
            foreach (var part in TSqlTranslator.SplitTop(t.GetRange(1, t.Count - 1)))
            {
                if (part.Count < 2) continue;
                var name = part[0].Text;
                int k = 1;
                if (part[k].Is("AS")) k++;
                if (part[k].Is("TABLE"))
                {
                    // A table variable is a SQLite temp table here, so a ROLLBACK also undoes rows
                    // written to it, which a SQL Server table variable keeps.
                    state.TableVariables.Add(name);
                    TryNonQuery("DROP TABLE IF EXISTS temp.\"" + name + "\"");
                    var create = new List<TSqlToken>
                    {
                        new TSqlToken(TSqlTokenKind.Word, "CREATE"), new TSqlToken(TSqlTokenKind.Word, "TABLE"), new TSqlToken(TSqlTokenKind.Word, name, true)
                    };
                    create.AddRange(part.GetRange(k + 1, part.Count - k - 1));
                    Run(TSqlTranslator.Rewrite(create, state.Context), state);
                    continue;
                }
                if (TSqlTranslator.IsStringType(part[k].Text))
                    state.StringVariables.Add(name);
                state.Variables[name] = DBNull.Value;
                int equals = part.FindIndex(x => x.IsSymbol("="));
                if (equals > 0)
                    state.Variables[name] = Evaluate(part.GetRange(equals + 1, part.Count - equals - 1), state);
            }
        }

        private void Set(List<TSqlToken> t, BatchState state)
        {
            if (t.Count > 2 && t[1].Kind == TSqlTokenKind.Variable)
            {
                int equals = t.FindIndex(x => x.IsSymbol("="));
                state.Variables[t[1].Text] = Evaluate(t.GetRange(equals + 1, t.Count - equals - 1), state);
                return;
            }
            // SET IDENTITY_INSERT, NOCOUNT, XACT_ABORT ... change nothing here; FMTONLY asks for columns only.
            if (t.Count > 2 && t[1].Is("FMTONLY"))
                mFormatOnly = t[2].Is("ON");
        }

        private void TransactionStatement(List<TSqlToken> t)
        {
            // Only the first word is read, so a ROLLBACK TRANSACTION that names a savepoint rolls
            // back and ends the whole transaction; SQL Server would return only to that savepoint
            // and keep the transaction open.
            if (t[0].Is("BEGIN"))
                BeginTransaction();
            else if (t[0].Is("COMMIT"))
                Commit();
            else if (t[0].Is("ROLLBACK"))
                Rollback();
        }

        private void Exec(List<TSqlToken> t, BatchState state, List<StatementResult> results)
        {
            int k = 1;
            string procedure = null;
            while (k < t.Count && (t[k].Kind == TSqlTokenKind.Word || t[k].IsSymbol(".")))
            {
                if (t[k].Kind == TSqlTokenKind.Word) procedure = t[k].Text;
                k++;
            }
            var args = TSqlTranslator.SplitTop(t.GetRange(k, t.Count - k)).Where(a => a.Count > 0)
                .Select(a => Convert.ToString(Evaluate(a, state), CultureInfo.InvariantCulture)).ToList();
            switch (procedure?.ToLowerInvariant())
            {
                // Only the table form of sp_rename exists here: the last part of the first
                // argument is renamed as a table whatever the third argument says, while SQL
                // Server also renames columns and indexes with it.
                case "sp_rename":
                    NonQuery($"ALTER TABLE \"{Unquote(args[0])}\" RENAME TO \"{Unquote(args[1])}\"");
                    break;
                case "sp_tablecollations_100":
                    results.Add(TableCollations(Unquote(args[0])));
                    break;
                // Any other stored procedure, including system procedures that SQL Server has,
                // fails here with 2812.
                default:
                    throw Error(2812, $"Could not find stored procedure '{procedure}'.");
            }
        }

        private void SelectAssign(List<TSqlToken> t, BatchState state)
        {
            int from = TSqlTranslator.IndexOfTop(t, 1, "FROM", "WHERE", "ORDER", "GROUP");
            int end = from < 0 ? t.Count : from;
            var names = new List<string>();
            var select = new List<TSqlToken> { t[0] };
            var items = TSqlTranslator.SplitTop(t.GetRange(1, end - 1));
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) select.Add(new TSqlToken(TSqlTokenKind.Symbol, ","));
                names.Add(items[i][0].Text);
                select.AddRange(items[i].Skip(2));
            }
            if (from >= 0) select.AddRange(t.GetRange(from, t.Count - from));
            var set = Query(TSqlTranslator.Rewrite(select, state.Context), state, null);
            if (set.Rows.Count == 0) return;
            var last = set.Rows[set.Rows.Count - 1];
            for (int i = 0; i < names.Count; i++)
                state.Variables[names[i]] = ToSqlite(last[i]);
        }

        /// <summary>SELECT, INSERT, UPDATE, DELETE, DDL: one statement SQLite runs as it is translated.</summary>
        private void Plain(List<TSqlToken> t, BatchState state, List<StatementResult> results)
        {
            var tokens = new List<TSqlToken>(t);
            var output = t[0].Is("INSERT") || t[0].Is("UPDATE") || t[0].Is("DELETE") ? TSqlTranslator.ExtractOutput(tokens) : null;
            var rewritten = TSqlTranslator.Rewrite(tokens, state.Context);
            bool modifies = t[0].Is("INSERT") || t[0].Is("UPDATE") || t[0].Is("DELETE")
                            || (t[0].Is("WITH") && TSqlTranslator.IndexOfTop(t, 0, "INSERT", "UPDATE", "DELETE") > 0);
            if (output != null)
            {
                rewritten.AddRange(TSqlTranslator.Rewrite(TSqlTranslator.Returning(output), state.Context));
                var target = TargetTable(rewritten);
                var set = Query(rewritten, state, target);
                mRowCount = set.Rows.Count;
                if (output.Into == null)
                {
                    results.Add(new StatementResult { ResultSet = set, RowsAffected = set.Rows.Count });
                    return;
                }
                // a table variable's or #temp table's name is its table's name
                InsertRows(output.Into.Text, output.IntoColumns, set.Rows);
                results.Add(new StatementResult { RowsAffected = set.Rows.Count });
                return;
            }
            if (t[0].Is("SELECT") || (t[0].Is("WITH") && !modifies))
            {
                var set = Query(rewritten, state, null);
                mRowCount = set.Rows.Count;
                results.Add(new StatementResult { ResultSet = set, RowsAffected = set.Rows.Count });
                return;
            }
            int count = Run(rewritten, state);
            if (modifies)
            {
                mRowCount = count;
                results.Add(new StatementResult { RowsAffected = count });
            }
        }

        /// <summary>The table an INSERT, UPDATE or DELETE writes, for the types of its RETURNING columns.</summary>
        private static string TargetTable(List<TSqlToken> t)
        {
            int k = 1;
            if (t[0].Is("INSERT") && t[k].Is("INTO")) k++;
            if (t[0].Is("DELETE") && t[k].Is("FROM")) k++;
            return t[k].Text;
        }

        #endregion

        #region MERGE

        /// <summary>
        /// MERGE target [AS] t USING source [AS] s ON cond WHEN [NOT] MATCHED [BY TARGET|SOURCE] [AND c] THEN
        /// UPDATE SET ... | DELETE | INSERT (cols) VALUES (...) ... [OUTPUT ... [INTO x]], run row by row:
        /// the source is copied to a temp table, then each target or source row takes the first clause it meets.
        /// </summary>
        private void Merge(List<TSqlToken> input, BatchState state, List<StatementResult> results)
        {
            var t = new List<TSqlToken>(input);
            var output = TSqlTranslator.ExtractOutput(t);
            int k = 1;
            if (t[k].Is("INTO")) k++;
            var target = t[k++].Text;
            if (t[k].Is("AS")) k++;
            var targetAlias = t[k].Is("USING") ? target : t[k++].Text;
            k++; // USING
            List<TSqlToken> source;
            if (t[k].IsSymbol("("))
            {
                int close = TSqlTranslator.Matching(t, k);
                source = t.GetRange(k + 1, close - k - 1);
                k = close + 1;
            }
            else
            {
                source = new List<TSqlToken> { new TSqlToken(TSqlTokenKind.Word, "SELECT"), new TSqlToken(TSqlTokenKind.Symbol, "*"), new TSqlToken(TSqlTokenKind.Word, "FROM"), t[k++] };
            }
            if (t[k].Is("AS")) k++;
            var sourceAlias = t[k++].Text;
            int onAt = k;
            int firstWhen = TSqlTranslator.IndexOfTop(t, onAt, "WHEN");
            var on = t.GetRange(onAt + 1, firstWhen - onAt - 1);

            // the clauses
            var clauses = new List<(string kind, List<TSqlToken> condition, List<TSqlToken> action)>();
            int at = firstWhen;
            while (at >= 0 && at < t.Count)
            {
                int then = TSqlTranslator.IndexOfTop(t, at, "THEN");
                int next = TSqlTranslator.IndexOfTop(t, then, "WHEN");
                var head = t.GetRange(at + 1, then - at - 1);
                string kind = head[0].Is("NOT") ? (head.Count > 3 && head[3].Is("SOURCE") ? "source" : "target") : "matched";
                int and = head.FindIndex(x => x.Is("AND"));
                var condition = and < 0 ? null : head.GetRange(and + 1, head.Count - and - 1);
                int end = next < 0 ? t.Count : next;
                clauses.Add((kind, condition, t.GetRange(then + 1, end - then - 1)));
                at = next;
            }

            const string src = "\"#__merge_source\"";
            TryNonQuery("DROP TABLE IF EXISTS temp." + src);
            Run(TSqlTranslator.Rewrite(Tokens("CREATE TEMP TABLE " + src + " AS", source), state.Context), state);
            var outputRows = new List<object[]>();
            int changed = 0;
            // one statement on SQL Server: all of it or none
            bool own = mConnection.AutoCommit;
            NonQuery(own ? "BEGIN IMMEDIATE" : "SAVEPOINT merge_statement");
            var targetTokens = new List<TSqlToken> { new TSqlToken(TSqlTokenKind.Word, target) };
            var targetAs = Tokens(target + " AS " + targetAlias);
            var sourceAs = Tokens(src + " AS " + sourceAlias);
            try
            {
                // matched and not matched by source: each target row
                var pairs = Query(TSqlTranslator.Rewrite(Join(Tokens("SELECT " + targetAlias + ".rowid, (SELECT " + sourceAlias + ".rowid FROM"), sourceAs, Tokens("WHERE"), on,
                    Tokens("LIMIT 1) FROM"), targetAs), state.Context), state, null).Rows;
                foreach (var pair in pairs)
                {
                    var kind = pair[1] == null ? "source" : "matched";
                    var clause = FirstClause(clauses, kind, state, targetAs, targetAlias, pair[0], sourceAs, sourceAlias, pair[1]);
                    if (clause == null) continue;
                    var before = RowById(target, pair[0]);
                    var action = clause.Value.action;
                    if (action[0].Is("DELETE"))
                    {
                        Run(Tokens("DELETE FROM " + target + " WHERE rowid = " + pair[0]), state);
                        changed++;
                        AddOutput(output, before, null, outputRows, state);
                        continue;
                    }
                    // UPDATE SET ...: the source row joins by its rowid
                    var update = Join(Tokens("UPDATE"), targetAs, action.Skip(1).ToList());
                    if (pair[1] != null)
                        update = Join(update, Tokens("FROM"), sourceAs, Tokens("WHERE " + sourceAlias + ".rowid = " + pair[1] + " AND " + targetAlias + ".rowid = " + pair[0]));
                    else
                        update = Join(update, Tokens("WHERE " + targetAlias + ".rowid = " + pair[0]));
                    Run(TSqlTranslator.Rewrite(update, state.Context), state);
                    changed++;
                    AddOutput(output, before, RowById(target, pair[0]), outputRows, state);
                }
                // not matched by target: each source row without a target row
                var lonely = Query(TSqlTranslator.Rewrite(Join(Tokens("SELECT " + sourceAlias + ".rowid FROM"), sourceAs, Tokens("WHERE NOT EXISTS (SELECT 1 FROM"), targetAs,
                    Tokens("WHERE"), on, Tokens(")")), state.Context), state, null).Rows;
                foreach (var row in lonely)
                {
                    var clause = FirstClause(clauses, "target", state, null, null, null, sourceAs, sourceAlias, row[0]);
                    if (clause == null) continue;
                    var action = clause.Value.action; // INSERT (cols) VALUES (...)
                    int values = TSqlTranslator.IndexOfTop(action, 0, "VALUES");
                    var insert = Join(Tokens("INSERT INTO"), targetTokens, action.GetRange(1, values - 1), Tokens("SELECT"),
                        action.GetRange(values + 2, action.Count - values - 3), Tokens("FROM"), sourceAs, Tokens("WHERE " + sourceAlias + ".rowid = " + row[0]));
                    Run(TSqlTranslator.Rewrite(insert, state.Context), state);
                    changed++;
                    AddOutput(output, null, RowById(target, Scalar(Tokens("SELECT last_insert_rowid()"), state)), outputRows, state);
                }
                if (output?.Into != null)
                    InsertRows(output.Into.Text, output.IntoColumns, outputRows);
                NonQuery(own ? "COMMIT" : "RELEASE merge_statement");
            }
            catch
            {
                TryNonQuery(own ? "ROLLBACK" : "ROLLBACK TO merge_statement");
                if (!own) TryNonQuery("RELEASE merge_statement");
                throw;
            }
            finally
            {
                TryNonQuery("DROP TABLE IF EXISTS temp." + src);
            }
            mRowCount = changed;
            results.Add(new StatementResult { RowsAffected = changed });
        }

        private (string kind, List<TSqlToken> condition, List<TSqlToken> action)? FirstClause(List<(string kind, List<TSqlToken> condition, List<TSqlToken> action)> clauses,
            string kind, BatchState state, List<TSqlToken> targetAs, string targetAlias, object targetRowId, List<TSqlToken> sourceAs, string sourceAlias, object sourceRowId)
        {
            foreach (var clause in clauses.Where(c => c.kind == kind))
            {
                if (clause.condition == null) return clause;
                var from = new List<TSqlToken>();
                var where = new List<string>();
                if (targetRowId != null) { from.AddRange(targetAs); where.Add(targetAlias + ".rowid = " + targetRowId); }
                if (sourceRowId != null) { if (from.Count > 0) from.Add(new TSqlToken(TSqlTokenKind.Symbol, ",")); from.AddRange(sourceAs); where.Add(sourceAlias + ".rowid = " + sourceRowId); }
                var test = Join(Tokens("SELECT COUNT(*) FROM"), from, Tokens("WHERE " + string.Join(" AND ", where) + " AND ("), clause.condition, Tokens(")"));
                if (Convert.ToInt64(Scalar(TSqlTranslator.Rewrite(test, state.Context), state)) > 0) return clause;
            }
            return null;
        }

        private Dictionary<string, object> RowById(string table, object rowId)
        {
            var set = Query(Tokens("SELECT * FROM \"" + table + "\" WHERE rowid = " + Convert.ToInt64(rowId)), new BatchState(), null);
            if (set.Rows.Count == 0) return null;
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < set.Columns.Count; i++)
                row[set.Columns[i].Name] = ToSqlite(set.Rows[0][i]);
            return row;
        }

        /// <summary>One OUTPUT row: INSERTED.x and DELETED.x become values of the row after and before.</summary>
        private void AddOutput(TSqlTranslator.OutputClause output, Dictionary<string, object> deleted, Dictionary<string, object> inserted, List<object[]> rows, BatchState state)
        {
            if (output == null) return;
            var select = new List<TSqlToken> { new TSqlToken(TSqlTokenKind.Word, "SELECT") };
            var local = new BatchState();
            foreach (var item in output.Items)
            {
                if (select.Count > 1) select.Add(new TSqlToken(TSqlTokenKind.Symbol, ","));
                for (int i = 0; i < item.Count; i++)
                {
                    if ((item[i].Is("INSERTED") || item[i].Is("DELETED")) && i + 2 < item.Count && item[i + 1].IsSymbol("."))
                    {
                        var row = item[i].Is("INSERTED") ? inserted : deleted;
                        var name = "@__" + item[i].Text.ToLowerInvariant() + "_" + item[i + 2].Text;
                        local.Variables[name] = row != null && row.TryGetValue(item[i + 2].Text, out var v) ? v : DBNull.Value;
                        select.Add(new TSqlToken(TSqlTokenKind.Variable, name));
                        i += 2;
                        continue;
                    }
                    select.Add(item[i]);
                }
            }
            foreach (var pair in state.Variables) if (!local.Variables.ContainsKey(pair.Key)) local.Variables[pair.Key] = pair.Value;
            var set = Query(TSqlTranslator.Rewrite(select, state.Context), local, null);
            rows.AddRange(set.Rows);
        }

        private static List<TSqlToken> Tokens(string sql, List<TSqlToken> more = null)
        {
            var list = TSqlToken.Tokenize(sql);
            if (more != null) list.AddRange(more);
            return list;
        }

        private static List<TSqlToken> Join(params List<TSqlToken>[] parts)
        {
            return parts.SelectMany(p => p).ToList();
        }

        #endregion

        #region Running SQLite

        private SQLiteCommand Command(List<TSqlToken> tokens, BatchState state)
        {
            MaterializeSystemViews(state);
            var command = new SQLiteCommand(TSqlToken.Render(tokens), mConnection);
            if (Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_TRACE") == "1")
                Console.Error.WriteLine("sqlite> " + command.CommandText);
            var bound = new HashSet<string>(StringComparer.Ordinal);
            foreach (var token in tokens.Where(x => x.Kind == TSqlTokenKind.Variable))
            {
                if (!bound.Add(token.Text)) continue;
                object value;
                if (token.Text == "@__rowcount") value = (long)mRowCount;
                else if (token.Text == "@__trancount") value = (long)mTranCount;
                else if (!state.Variables.TryGetValue(token.Text, out value))
                {
                    command.Dispose();
                    throw Error(137, $"Must declare the scalar variable \"{token.Text}\".");
                }
                command.Parameters.Add(new SQLiteParameter(token.Text, value ?? DBNull.Value));
            }
            return command;
        }

        private int Run(List<TSqlToken> tokens, BatchState state)
        {
            using (var command = Command(tokens, state))
            {
                return command.ExecuteNonQuery();
            }
        }

        private object Scalar(List<TSqlToken> tokens, BatchState state)
        {
            var set = Query(tokens, state, null);
            return set.Rows.Count == 0 ? null : set.Rows[0][0];
        }

        private object Evaluate(List<TSqlToken> expression, BatchState state)
        {
            var select = new List<TSqlToken> { new TSqlToken(TSqlTokenKind.Word, "SELECT") };
            select.AddRange(expression);
            return ToSqlite(Scalar(TSqlTranslator.Rewrite(select, state.Context), state));
        }

        private ResultSet Query(List<TSqlToken> tokens, BatchState state, string targetTable)
        {
            using (var command = Command(tokens, state))
            using (var reader = command.ExecuteReader())
            {
                var set = new ResultSet();
                var raw = new List<object[]>();
                var declared = new string[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                    declared[i] = DeclaredType(reader, i);
                // Under FMTONLY the statement still runs and only its rows are dropped, and
                // statements sent through Run ignore the flag, so writes made under FMTONLY take
                // effect. SQL Server runs nothing and returns only the column metadata.
                bool formatOnly = mFormatOnly;
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = RawValue(reader, i);
                    if (!formatOnly) raw.Add(row);
                }
                Dictionary<string, string> targetTypes = null;
                if (targetTable != null)
                    targetTypes = TableInfo(targetTable).ToDictionary(c => c.name, c => c.type, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // SQL Server names only columns and aliases; SQLite names an expression by its text
                    var name = Regex.IsMatch(reader.GetName(i), @"^[A-Za-z_][\w$#]*$") ? reader.GetName(i) : string.Empty;
                    var type = declared[i];
                    if (string.IsNullOrEmpty(type) && targetTypes != null)
                        targetTypes.TryGetValue(name, out type);
                    set.Columns.Add(Column(name, type, raw.Select(r => r[i])));
                }
                foreach (var row in raw)
                {
                    for (int i = 0; i < row.Length; i++)
                        row[i] = FromSqlite(row[i], set.Columns[i]);
                    set.Rows.Add(row);
                }
                return set;
            }
        }

        private static string DeclaredType(SQLiteDataReader reader, int i)
        {
            try
            {
                var type = reader.GetDataTypeName(i);
                return type;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static object RawValue(SQLiteDataReader reader, int i)
        {
            switch (reader.GetFieldAffinity(i))
            {
                case TypeAffinity.Null:
                    return null;
                case TypeAffinity.Int64:
                    return reader.GetInt64(i);
                case TypeAffinity.Double:
                    return reader.GetDouble(i);
                case TypeAffinity.Blob:
                    var length = reader.GetBytes(i, 0, null, 0, 0);
                    var bytes = new byte[length];
                    reader.GetBytes(i, 0, bytes, 0, (int)length);
                    return bytes;
                default:
                    return reader.GetString(i);
            }
        }

        private void NonQuery(string sql)
        {
            using (var command = new SQLiteCommand(sql, mConnection))
                command.ExecuteNonQuery();
        }

        private void TryNonQuery(string sql)
        {
            try { NonQuery(sql); } catch (SQLiteException) { }
        }

        private List<(string name, string type, bool notNull)> TableInfo(string table)
        {
            var list = new List<(string, string, bool)>();
            using (var command = new SQLiteCommand("SELECT name, type, \"notnull\" FROM pragma_table_info(@t)", mConnection))
            {
                command.Parameters.Add(new SQLiteParameter("@t", table));
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        list.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0));
            }
            return list;
        }

        private void InsertRows(string table, IList<string> columns, IList<object[]> rows)
        {
            if (rows.Count == 0) return;
            var names = columns != null ? string.Join(", ", columns.Select(c => "\"" + c + "\"")) : null;
            var sql = "INSERT INTO \"" + table + "\"" + (names != null ? " (" + names + ")" : string.Empty)
                      + " VALUES (" + string.Join(", ", rows[0].Select((v, i) => "@p" + i)) + ")";
            using (var command = new SQLiteCommand(sql, mConnection))
            {
                foreach (var row in rows)
                {
                    command.Parameters.Clear();
                    for (int i = 0; i < row.Length; i++)
                        command.Parameters.Add(new SQLiteParameter("@p" + i, ToSqlite(row[i])));
                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region System views and procedures

        private void MaterializeSystemViews(BatchState state)
        {
            if (state.Context.SystemViews.Count == 0) return;
            long version;
            using (var command = new SQLiteCommand("PRAGMA main.schema_version", mConnection))
                version = Convert.ToInt64(command.ExecuteScalar());
            foreach (var view in state.Context.SystemViews.ToList())
            {
                using (var command = new SQLiteCommand("SELECT COUNT(*) FROM temp.sqlite_master WHERE name = @n", mConnection))
                {
                    command.Parameters.Add(new SQLiteParameter("@n", TSqlTranslator.SystemViewTable(view)));
                    if (mViewVersions.TryGetValue(view, out var filled) && filled == version && Convert.ToInt64(command.ExecuteScalar()) > 0)
                        state.Context.SystemViews.Remove(view);
                }
            }
            if (state.Context.SystemViews.Count == 0) return;
            var tables = new List<string>();
            // Only tables are listed, all under schema dbo; SQL Server's INFORMATION_SCHEMA.TABLES
            // also lists views, with TABLE_TYPE VIEW.
            using (var command = new SQLiteCommand("SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'", mConnection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    tables.Add(reader.GetString(0));
            foreach (var view in state.Context.SystemViews)
            {
                var name = "temp.\"" + TSqlTranslator.SystemViewTable(view) + "\"";
                NonQuery("DROP TABLE IF EXISTS " + name);
                var rows = new List<object[]>();
                switch (view)
                {
                    case "INFORMATION_SCHEMA.TABLES":
                        NonQuery($"CREATE TABLE {name} (TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME nvarchar(128) COLLATE NOCASE, TABLE_TYPE varchar(10))");
                        rows.AddRange(tables.Select(x => new object[] { Database, "dbo", x, "BASE TABLE" }));
                        break;
                    case "INFORMATION_SCHEMA.COLUMNS":
                        // Only these seven of SQL Server's INFORMATION_SCHEMA.COLUMNS columns
                        // exist here, so a query that asks for another, such as
                        // CHARACTER_MAXIMUM_LENGTH, fails with 207.
                        NonQuery($"CREATE TABLE {name} (TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME nvarchar(128) COLLATE NOCASE, COLUMN_NAME nvarchar(128) COLLATE NOCASE, ORDINAL_POSITION int, IS_NULLABLE varchar(3), DATA_TYPE nvarchar(128))");
                        foreach (var table in tables)
                            rows.AddRange(TableInfo(table).Select((c, i) => new object[] { Database, "dbo", table, c.name, i + 1, c.notNull ? "NO" : "YES", Regex.Replace(c.type, @"\(.*", "") }));
                        break;
                    default:
                        throw Error(208, $"Invalid object name '{view}'.");
                }
                InsertRows(TSqlTranslator.SystemViewTable(view), null, rows);
                mViewVersions[view] = version;
            }
            state.Context.SystemViews.Clear();
        }

        /// <summary>What SqlBulkCopy asks before it loads: each column's collation.</summary>
        private StatementResult TableCollations(string table)
        {
            var set = new ResultSet();
            set.Columns.Add(new ResultColumn { Name = "colid", Type = SqlColumnType.Int, Size = 4, Nullable = false });
            set.Columns.Add(new ResultColumn { Name = "name", Type = SqlColumnType.NVarChar, Size = 128, Nullable = false });
            set.Columns.Add(new ResultColumn { Name = "tds_collation", Type = SqlColumnType.Binary, Size = 5 });
            set.Columns.Add(new ResultColumn { Name = "collation_name", Type = SqlColumnType.NVarChar, Size = 128 });
            int id = 1;
            foreach (var column in GetTableColumns(table))
            {
                // Every text column reports the same collation below, whatever it was declared
                // with; SQL Server reports each column's own collation.
                bool text = IsStringColumn(column.Type);
                // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its compare flags, sort id 52
                set.Rows.Add(new object[]
                {
                    id++, column.Name, text ? new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 } : null, text ? "SQL_Latin1_General_CP1_CI_AS" : null
                });
            }
            return new StatementResult { ResultSet = set, RowsAffected = set.Rows.Count };
        }

        #endregion

        #region Bulk load

        public List<ResultColumn> GetTableColumns(string table)
        {
            var name = Unquote(table);
            var info = TableInfo(name);
            if (info.Count == 0)
                throw Error(208, $"Invalid object name '{name}'.");
            return info.Select(c =>
            {
                var column = Column(c.name, c.type, Enumerable.Empty<object>());
                column.Nullable = !c.notNull;
                return column;
            }).ToList();
        }

        public int BulkInsert(string table, IList<string> columns, IList<object[]> rows)
        {
            var name = Unquote(table);
            bool own = mTranCount == 0;
            if (own) NonQuery("BEGIN IMMEDIATE");
            try
            {
                InsertRows(name, columns, rows);
                if (own) NonQuery("COMMIT");
            }
            catch (Exception ex)
            {
                if (own) TryNonQuery("ROLLBACK");
                // as SQL Server numbers it (2627 for a duplicate key)
                var error = ToSqlServerError(ex);
                throw Error(error.Number, error.Message);
            }
            return rows.Count;
        }

        /// <summary>[dbo].[Name], dbo.Name or 'Name' as Name.</summary>
        private static string Unquote(string name)
        {
            var tokens = TSqlToken.Tokenize(name).Where(x => !x.IsSymbol(".")).ToList();
            return tokens.Count == 0 ? name : tokens[tokens.Count - 1].Text;
        }

        #endregion

        #region Types and values

        private static bool IsStringColumn(SqlColumnType type)
        {
            return type == SqlColumnType.NVarChar || type == SqlColumnType.VarChar || type == SqlColumnType.NChar || type == SqlColumnType.Char
                   || type == SqlColumnType.NText || type == SqlColumnType.Text;
        }

        /// <summary>A result column's SQL Server type: from the declared type where there is one, else from the values.</summary>
        private static ResultColumn Column(string name, string declared, IEnumerable<object> values)
        {
            var column = new ResultColumn { Name = name };
            var match = Regex.Match(declared ?? "", @"^\s*(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
            var type = match.Success ? match.Groups[1].Value.ToLowerInvariant() : "";
            int size = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : -1;
            if (size > 8000) size = -1;
            switch (type)
            {
                case "int":
                case "integer":
                    column.Type = values.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue)) ? SqlColumnType.BigInt : SqlColumnType.Int;
                    if (type == "integer" && values.Any(v => v != null && !(v is long))) return Infer(name, values);
                    return column;
                case "bigint": column.Type = SqlColumnType.BigInt; return column;
                case "smallint": column.Type = SqlColumnType.SmallInt; return column;
                case "tinyint": column.Type = SqlColumnType.TinyInt; return column;
                case "bit": column.Type = SqlColumnType.Bit; return column;
                case "float": case "double": column.Type = SqlColumnType.Float; return column;
                case "real": column.Type = SqlColumnType.Real; return column;
                case "money": column.Type = SqlColumnType.Money; return column;
                case "decimal":
                case "numeric":
                    column.Type = SqlColumnType.Decimal;
                    column.Precision = (byte)(match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 18);
                    column.Scale = (byte)(match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0);
                    return column;
                case "datetime": case "smalldatetime": column.Type = SqlColumnType.DateTime; return column;
                case "datetime2": column.Type = SqlColumnType.DateTime2; return column;
                case "date": column.Type = SqlColumnType.Date; return column;
                case "time": column.Type = SqlColumnType.Time; return column;
                case "datetimeoffset": column.Type = SqlColumnType.DateTimeOffset; return column;
                case "nvarchar": column.Type = SqlColumnType.NVarChar; column.Size = size; return column;
                case "varchar": column.Type = SqlColumnType.VarChar; column.Size = size; return column;
                case "nchar": column.Type = SqlColumnType.NChar; column.Size = size < 0 ? 1 : size; return column;
                case "char": column.Type = SqlColumnType.Char; column.Size = size < 0 ? 1 : size; return column;
                case "ntext": column.Type = SqlColumnType.NText; return column;
                case "uniqueidentifier": column.Type = SqlColumnType.UniqueIdentifier; return column;
                case "varbinary": column.Type = SqlColumnType.VarBinary; column.Size = size; return column;
                case "binary": column.Type = SqlColumnType.Binary; column.Size = size < 0 ? 1 : size; return column;
                case "image": column.Type = SqlColumnType.Image; return column;
                default:
                    return Infer(name, values);
            }
        }

        /// <summary>An expression's type from its values: whole numbers int (bigint past its range), reals
        /// float, text in the stored datetime form datetime, other text nvarchar, bytes varbinary.</summary>
        private static ResultColumn Infer(string name, IEnumerable<object> values)
        {
            // The type follows the rows returned, so one query can come back typed differently
            // from run to run: no rows or only NULLs gives int, and any text past 4000 characters
            // gives nvarchar(max). SQL Server types an expression from the expression alone.
            var list = values.Where(v => v != null).ToList();
            var column = new ResultColumn { Name = name, Type = SqlColumnType.Int };
            if (list.Count == 0) return column;
            if (list.All(v => v is long))
                column.Type = list.Any(v => (long)v > int.MaxValue || (long)v < int.MinValue) ? SqlColumnType.BigInt : SqlColumnType.Int;
            else if (list.All(v => v is long || v is double))
                column.Type = SqlColumnType.Float;
            else if (list.All(v => v is byte[]))
                column.Type = SqlColumnType.VarBinary;
            else if (list.All(v => v is string s && DateTimeText.IsMatch(s)))
                column.Type = SqlColumnType.DateTime;
            else
            {
                column.Type = SqlColumnType.NVarChar;
                column.Size = list.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? -1 : 4000;
            }
            return column;
        }

        /// <summary>A stored value as the CLR value of its column's type (see ResultSet).</summary>
        private static object FromSqlite(object value, ResultColumn column)
        {
            if (value == null) return null;
            var invariant = CultureInfo.InvariantCulture;
            switch (column.Type)
            {
                case SqlColumnType.Int: return Convert.ToInt32(value, invariant);
                case SqlColumnType.BigInt: return Convert.ToInt64(value, invariant);
                case SqlColumnType.SmallInt: return Convert.ToInt16(value, invariant);
                case SqlColumnType.TinyInt: return Convert.ToByte(value, invariant);
                case SqlColumnType.Bit:
                    return value is string s ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) : Convert.ToDouble(value, invariant) != 0;
                case SqlColumnType.Float: return Convert.ToDouble(value, invariant);
                case SqlColumnType.Real: return Convert.ToSingle(value, invariant);
                case SqlColumnType.Decimal:
                case SqlColumnType.Money:
                    // Decimals arrive through a double, since ToSqlite stores them as REAL, so
                    // digits past about 15 significant ones are lost, while SQL Server's exact
                    // decimal and money keep them. Math.Round also rounds a midpoint to even, so a
                    // stored 2.125 read at scale 2 gives 2.12, where SQL Server, which rounds on
                    // storing, holds 2.13.
                    return Math.Round(Convert.ToDecimal(value, invariant), column.Type == SqlColumnType.Money ? 4 : column.Scale);
                case SqlColumnType.DateTime:
                case SqlColumnType.DateTime2:
                case SqlColumnType.Date:
                    var date = value is string text ? DateTime.ParseExact(text, DateTimeFormats, invariant, DateTimeStyles.None) : Convert.ToDateTime(value, invariant);
                    return column.Type == SqlColumnType.Date ? date.Date : date;
                case SqlColumnType.Time:
                    return TimeSpan.Parse(Convert.ToString(value, invariant), invariant);
                case SqlColumnType.DateTimeOffset:
                    return DateTimeOffset.Parse(Convert.ToString(value, invariant), invariant);
                case SqlColumnType.UniqueIdentifier:
                    return value is byte[] guid ? new Guid(guid) : Guid.Parse(Convert.ToString(value, invariant));
                case SqlColumnType.VarBinary:
                case SqlColumnType.Binary:
                case SqlColumnType.Image:
                    return value as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(value, invariant));
                default:
                    return value is byte[] bytes ? System.Text.Encoding.UTF8.GetString(bytes) : Convert.ToString(value, invariant);
            }
        }

        /// <summary>A parameter or copied value as SQLite stores it.</summary>
        private static object ToSqlite(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return DBNull.Value;
                case bool b: return b ? 1L : 0L;
                case byte or sbyte or short or ushort or int or uint or long: return Convert.ToInt64(value);
                case ulong u: return (long)u;
                case float f: return (double)f;
                case decimal d: return (double)d;
                case DateTime dt: return dt.ToString(TSqlTranslator.DateTimeFormat, CultureInfo.InvariantCulture);
                case DateTimeOffset dto: return dto.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture);
                case TimeSpan ts: return ts.ToString("c", CultureInfo.InvariantCulture);
                case Guid g: return g.ToString("D");
                case char c: return c.ToString();
                default: return value;
            }
        }

        #endregion

        #region Errors

        private static Exception Error(int number, string message)
        {
            var ex = new InvalidOperationException(message);
            ex.Data["Number"] = number;
            return ex;
        }

        /// <summary>SQLite's failure as the SQL Server error the code tells apart.</summary>
        private static SqlServerError ToSqlServerError(Exception ex)
        {
            if (ex.Data.Contains("Number"))
                return new SqlServerError { Number = (int)ex.Data["Number"], Message = ex.Message };
            var message = ex.Message;
            Match m;
            // Every UNIQUE failure, whether from a primary key or from another unique index,
            // becomes 2627 with a PK_ name made from the table. SQL Server reports a unique index
            // as 2601 and names the real constraint or index.
            if ((m = Regex.Match(message, @"UNIQUE constraint failed: (\w+)\.([\w.,\s]+)")).Success)
                return new SqlServerError { Number = 2627, Class = 14, Message = $"Violation of PRIMARY KEY constraint 'PK_{m.Groups[1].Value}'. Cannot insert duplicate key in object 'dbo.{m.Groups[1].Value}'." };
            if ((m = Regex.Match(message, @"no such table: (?:\w+\.)?(\S+)")).Success)
                return new SqlServerError { Number = 208, Message = $"Invalid object name '{m.Groups[1].Value}'." };
            if ((m = Regex.Match(message, @"no such column: (\S+)")).Success)
                return new SqlServerError { Number = 207, Message = $"Invalid column name '{m.Groups[1].Value}'." };
            if ((m = Regex.Match(message, @"table ""?(\S+?)""? already exists")).Success)
                return new SqlServerError { Number = 2714, Message = $"There is already an object named '{m.Groups[1].Value}' in the database." };
            if ((m = Regex.Match(message, @"index (\S+) already exists")).Success)
                return new SqlServerError { Number = 1913, Message = $"The operation failed because an index or statistics with name '{m.Groups[1].Value}' already exists." };
            if ((m = Regex.Match(message, @"duplicate column name: (\S+)")).Success)
                return new SqlServerError { Number = 2705, Message = $"Column names in each table must be unique. Column name '{m.Groups[1].Value}' is specified more than once." };
            if ((m = Regex.Match(message, @"NOT NULL constraint failed: (\w+)\.(\w+)")).Success)
                return new SqlServerError { Number = 515, Message = $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table '{m.Groups[1].Value}'; column does not allow nulls." };
            // A write still blocked when the 10-second busy timeout set in Open runs out becomes
            // deadlock 1205. By default SQL Server waits on a lock without a time limit and raises
            // 1205 only for a real deadlock.
            if (message.Contains("database is locked") || message.Contains("database table is locked"))
                return new SqlServerError { Number = 1205, Class = 13, Message = "Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction." };
            if ((m = Regex.Match(message, @"near ""([^""]*)"": syntax error")).Success)
                return new SqlServerError { Number = 102, Class = 15, Message = $"Incorrect syntax near '{m.Groups[1].Value}'." };
            return new SqlServerError { Number = 50000, Message = message.Replace("\r", " ").Replace("\n", " ") };
        }

        #endregion
    }
}

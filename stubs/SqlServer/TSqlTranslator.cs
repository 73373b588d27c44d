// SQL Server stand-in (see Program.cs): turns the T-SQL that the service sends (DalFactory with
// SQLEngine = SQLServer, the *Db writers, getters, DbModificationHelper, TableCreation) into SQLite.
// It splits a batch into statements and rewrites one plain statement at a time; SqlSession runs them
// and does what needs state (variables, table variables, OUTPUT ... INTO, MERGE, transactions).
// The forms it knows are listed in the README's stand-in section.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    public static class TSqlTranslator
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string UtcNow = "strftime('%Y-%m-%d %H:%M:%f','now')";

        private static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "COMMIT", "ROLLBACK",
            "CREATE", "DROP", "ALTER", "MERGE", "WITH", "EXEC", "EXECUTE", "USE"
        };

        private static readonly HashSet<string> StringTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nvarchar", "varchar", "nchar", "char", "ntext", "text", "sysname"
        };

        #region Splitting

        public static List<TSqlStatement> Parse(string batch)
        {
            var tokens = TSqlToken.Tokenize(batch);
            var statements = new List<TSqlStatement>();
            int pos = 0;
            while (true)
            {
                while (pos < tokens.Count && tokens[pos].IsSymbol(";")) pos++;
                if (pos >= tokens.Count) break;
                statements.Add(ParseStatement(tokens, ref pos));
            }
            return statements;
        }

        private static TSqlStatement ParseStatement(List<TSqlToken> tokens, ref int pos)
        {
            while (pos < tokens.Count && tokens[pos].IsSymbol(";")) pos++;
            if (pos >= tokens.Count) return new TSqlStatement { Tokens = new List<TSqlToken>() };
            var first = tokens[pos];
            if (first.Is("IF"))
            {
                pos++;
                var condition = new List<TSqlToken>();
                int depth = 0;
                while (pos < tokens.Count)
                {
                    var t = tokens[pos];
                    if (depth == 0 && t.Kind == TSqlTokenKind.Word && !t.Quoted && StatementWords.Contains(t.Text)) break;
                    if (t.IsSymbol("(")) depth++;
                    if (t.IsSymbol(")")) depth--;
                    condition.Add(t);
                    pos++;
                }
                var statement = new TSqlStatement { Condition = condition, Then = ParseStatement(tokens, ref pos) };
                int save = pos;
                while (pos < tokens.Count && tokens[pos].IsSymbol(";")) pos++;
                if (pos < tokens.Count && tokens[pos].Is("ELSE"))
                {
                    pos++;
                    statement.Else = ParseStatement(tokens, ref pos);
                }
                else
                {
                    pos = save;
                }
                return statement;
            }
            if (first.Is("BEGIN") && !(pos + 1 < tokens.Count && (tokens[pos + 1].Is("TRAN") || tokens[pos + 1].Is("TRANSACTION"))))
            {
                pos++;
                var block = new List<TSqlStatement>();
                while (true)
                {
                    while (pos < tokens.Count && tokens[pos].IsSymbol(";")) pos++;
                    if (pos >= tokens.Count) break;
                    if (tokens[pos].Is("END")) { pos++; break; }
                    block.Add(ParseStatement(tokens, ref pos));
                }
                return new TSqlStatement { Block = block };
            }

            var list = new List<TSqlToken> { first };
            pos++;
            int parens = 0, cases = 0;
            var main = first;
            bool insertSource = false, updateSet = false;
            while (pos < tokens.Count)
            {
                var t = tokens[pos];
                if (parens == 0 && cases == 0)
                {
                    if (t.IsSymbol(";")) { pos++; break; }
                    if (t.Is("ELSE") || t.Is("END")) break;
                    if (t.Kind == TSqlTokenKind.Word && !t.Quoted && StatementWords.Contains(t.Text)
                        && !ContinuesStatement(list, t, ref main, ref insertSource, ref updateSet))
                        break;
                }
                if (t.IsSymbol("(")) parens++;
                else if (t.IsSymbol(")")) parens--;
                else if (t.Is("CASE")) cases++;
                else if (t.Is("END") && cases > 0) cases--;
                list.Add(t);
                pos++;
            }
            return new TSqlStatement { Tokens = list };
        }

        /// <summary>
        /// Whether a statement keyword met at depth 0 still belongs to the statement begun by the list's first word
        /// (INSERT ... SELECT, UPDATE ... SET, WITH cte AS (...) SELECT, MERGE ... THEN UPDATE, ...).
        /// <paramref name="main"/> is the statement's main keyword: its first word, or for WITH the word after the CTEs.
        /// </summary>
        private static bool ContinuesStatement(List<TSqlToken> list, TSqlToken word, ref TSqlToken main, ref bool insertSource, ref bool updateSet)
        {
            var previous = list[list.Count - 1];
            if (previous.Is("UNION") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT") || previous.Is("THEN"))
                return true;
            if (main.Is("WITH"))
            {
                if (!(word.Is("SELECT") || word.Is("INSERT") || word.Is("UPDATE") || word.Is("DELETE") || word.Is("MERGE")))
                    return false;
                main = word;
                return true;
            }
            if (main.Is("INSERT") && !insertSource && (word.Is("SELECT") || word.Is("WITH")) && !list.Any(x => x.Is("VALUES")))
            {
                insertSource = true;
                return true;
            }
            if (word.Is("SET") && main.Is("UPDATE") && !updateSet)
            {
                updateSet = true;
                return true;
            }
            if ((word.Is("UPDATE") || word.Is("DELETE")) && previous.Is("ON"))
                return true;
            if (main.Is("MERGE") && (word.Is("UPDATE") || word.Is("DELETE") || word.Is("INSERT") || word.Is("SET")))
                return true;
            if (main.Is("ALTER") && (word.Is("DROP") || word.Is("SET")))
                return true;
            return false;
        }

        #endregion

        #region Token helpers

        public static int Matching(List<TSqlToken> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsSymbol("(")) depth++;
                else if (t[i].IsSymbol(")") && --depth == 0) return i;
            }
            return t.Count - 1;
        }

        /// <summary>First index from start of a word at parenthesis depth 0, or -1.</summary>
        public static int IndexOfTop(List<TSqlToken> t, int start, params string[] words)
        {
            int depth = 0;
            for (int i = start; i < t.Count; i++)
            {
                if (t[i].IsSymbol("(")) depth++;
                else if (t[i].IsSymbol(")")) depth--;
                else if (depth == 0 && words.Any(t[i].Is)) return i;
            }
            return -1;
        }

        /// <summary>Splits tokens at depth 0 commas.</summary>
        public static List<List<TSqlToken>> SplitTop(List<TSqlToken> t, string separator = ",")
        {
            var parts = new List<List<TSqlToken>> { new List<TSqlToken>() };
            int depth = 0;
            foreach (var token in t)
            {
                if (token.IsSymbol("(")) depth++;
                else if (token.IsSymbol(")")) depth--;
                if (depth == 0 && token.IsSymbol(separator))
                    parts.Add(new List<TSqlToken>());
                else
                    parts[parts.Count - 1].Add(token);
            }
            return parts;
        }

        private static TSqlToken Raw(string text)
        {
            return new TSqlToken(TSqlTokenKind.Symbol, text);
        }

        #endregion

        #region Rewriting

        /// <summary>Context of one batch that the rewriting needs.</summary>
        public class Context
        {
            public Func<string, bool> IsTableVariable = n => false;
            public Func<string, bool> IsStringVariable = n => false;
            /// <summary>System views (INFORMATION_SCHEMA.TABLES, INFORMATION_SCHEMA.COLUMNS) the statement reads.</summary>
            public HashSet<string> SystemViews = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Rewrites one plain statement's tokens into SQLite's.</summary>
        public static List<TSqlToken> Rewrite(List<TSqlToken> input, Context context)
        {
            var t = new List<TSqlToken>(input);
            for (int i = 0; i < t.Count; i++)
            {
                var token = t[i];
                bool call = i + 1 < t.Count && t[i + 1].IsSymbol("(");
                bool emptyCall = call && i + 2 < t.Count && t[i + 2].IsSymbol(")");
                if (token.Kind == TSqlTokenKind.Word && i + 1 < t.Count && t[i + 1].IsSymbol(".")
                    && string.Equals(token.Text, "dbo", StringComparison.OrdinalIgnoreCase))
                {
                    t.RemoveRange(i, 2);
                    i--;
                }
                else if (token.IsSymbol(".") && i + 1 < t.Count && t[i + 1].IsSymbol("."))
                {
                    // db..name
                    t.RemoveAt(i);
                    i--;
                }
                else if (token.Is("INFORMATION_SCHEMA") && i + 2 < t.Count && t[i + 1].IsSymbol("."))
                {
                    var view = token.Text.ToUpperInvariant() + "." + t[i + 2].Text.ToUpperInvariant();
                    context.SystemViews.Add(view);
                    t.RemoveRange(i, 3);
                    t.Insert(i, new TSqlToken(TSqlTokenKind.Word, SystemViewTable(view), true));
                }
                else if (emptyCall && token.Is("GETUTCDATE"))
                {
                    t.RemoveRange(i, 3);
                    t.Insert(i, Raw(UtcNow));
                }
                else if (call && token.Is("ISNULL"))
                {
                    // IFNULL returns whichever value is chosen as it is. SQL Server's ISNULL
                    // converts the result to the type of its first argument, so a longer
                    // replacement can be cut there but never here.
                    t[i] = Raw("IFNULL");
                }
                else if (call && token.Is("CAST"))
                {
                    int close = Matching(t, i + 1);
                    int asIndex = IndexOfTop(t.GetRange(i + 2, close - i - 2), 0, "AS");
                    if (asIndex >= 0)
                    {
                        asIndex += i + 2;
                        var type = t[asIndex + 1].Text;
                        // The type and any size after it become one SQLite type name, so CAST(x AS
                        // nvarchar(3)) does not cut x to three characters as SQL Server does.
                        t.RemoveRange(asIndex + 1, close - asIndex - 1);
                        t.Insert(asIndex + 1, Raw(CastType(type)));
                    }
                }
                else if (token.Kind == TSqlTokenKind.Variable)
                {
                    if (token.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
                        t[i] = new TSqlToken(TSqlTokenKind.Variable, "@__rowcount");
                    else if (token.Text.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase))
                        t[i] = new TSqlToken(TSqlTokenKind.Variable, "@__trancount");
                    else if (context.IsTableVariable(token.Text))
                        t[i] = new TSqlToken(TSqlTokenKind.Word, token.Text, true);
                }
                else if (token.Is("COLLATE") && i + 1 < t.Count)
                {
                    // Any other collation becomes NOCASE, which in SQLite folds only ASCII letters
                    // and takes no account of accents. SQL Server's case-insensitive collations
                    // also match non-ASCII letters of different case, so such comparisons can
                    // differ here.
                    if (t[i + 1].Text.IndexOf("_CS_", StringComparison.OrdinalIgnoreCase) >= 0 || t[i + 1].Text.EndsWith("_BIN", StringComparison.OrdinalIgnoreCase)
                        || t[i + 1].Text.EndsWith("_BIN2", StringComparison.OrdinalIgnoreCase))
                    {
                        t.RemoveRange(i, 2);
                        t.Insert(i, Raw("COLLATE BINARY"));
                    }
                    else
                    {
                        t.RemoveRange(i, 2);
                        t.Insert(i, Raw("COLLATE NOCASE"));
                    }
                }
            }

            RewriteTop(t);
            RewriteOffsetFetch(t);
            RewriteValuesTable(t);
            RewriteConcatenation(t, context);
            if (t.Count > 0 && (t[0].Is("CREATE") || t[0].Is("ALTER") || t[0].Is("DECLARE")))
                RewriteDdl(t);
            if (t.Count > 0 && t[0].Is("UPDATE"))
                RewriteUpdateFrom(t);
            return t;
        }

        private static string CastType(string type)
        {
            var lower = type.ToLowerInvariant();
            // Date and time types become TEXT, so CAST(x AS date) keeps any time part of x where
            // SQL Server drops it.
            if (StringTypes.Contains(lower) || lower == "uniqueidentifier" || lower.StartsWith("date") || lower == "time")
                return "TEXT";
            // bit becomes INTEGER, so CAST(5 AS bit) stays 5 here where SQL Server gives 1.
            if (lower == "int" || lower == "bigint" || lower == "smallint" || lower == "tinyint" || lower == "bit")
                return "INTEGER";
            if (lower == "varbinary" || lower == "binary")
                return "BLOB";
            // decimal, numeric, money and any other type not named above become REAL, a binary
            // floating-point value. Results that SQL Server keeps exact can round here.
            return "REAL";
        }

        /// <summary>SELECT TOP (n) ... gets LIMIT n at the end of its query; DELETE TOP (n) deletes by rowid.</summary>
        private static void RewriteTop(List<TSqlToken> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("TOP") || i == 0) continue;
                int selectAt = i - 1;
                if (t[selectAt].Is("DISTINCT") || t[selectAt].Is("ALL")) selectAt--;
                if (selectAt < 0) continue;
                var count = new List<TSqlToken>();
                int after;
                if (t[i + 1].IsSymbol("("))
                {
                    int close = Matching(t, i + 1);
                    count.AddRange(t.GetRange(i + 1, close - i));
                    after = close + 1;
                }
                else
                {
                    count.Add(t[i + 1]);
                    after = i + 2;
                }
                if (t[selectAt].Is("DELETE"))
                {
                    // DELETE TOP (n) FROM T WHERE w  ->  DELETE FROM T WHERE rowid IN (SELECT rowid FROM T WHERE w LIMIT n)
                    t.RemoveRange(i, after - i);
                    int from = i;
                    if (t[from].Is("FROM")) from++;
                    var table = t[from];
                    int whereAt = IndexOfTop(t, from, "WHERE");
                    var where = whereAt < 0 ? new List<TSqlToken>() : t.GetRange(whereAt, t.Count - whereAt);
                    if (whereAt >= 0) t.RemoveRange(whereAt, t.Count - whereAt);
                    t.Add(Raw("WHERE rowid IN (SELECT rowid FROM"));
                    t.Add(table);
                    t.AddRange(where);
                    t.Add(Raw("LIMIT"));
                    t.AddRange(count);
                    t.Add(Raw(")"));
                    return;
                }
                if (!t[selectAt].Is("SELECT")) continue;
                t.RemoveRange(i, after - i);
                // the end of this SELECT: the ')' closing its level, or the end of the statement
                int depth = 0, end = t.Count;
                for (int j = i; j < t.Count; j++)
                {
                    if (t[j].IsSymbol("(")) depth++;
                    else if (t[j].IsSymbol(")"))
                    {
                        if (depth == 0) { end = j; break; }
                        depth--;
                    }
                    else if (depth == 0 && (t[j].Is("UNION") || t[j].Is("EXCEPT") || t[j].Is("INTERSECT"))) { end = j; break; }
                }
                var limit = new List<TSqlToken> { Raw("LIMIT") };
                limit.AddRange(count);
                t.InsertRange(end, limit);
                i--;
            }
        }

        /// <summary>ORDER BY ... OFFSET x ROWS FETCH NEXT y ROWS ONLY  ->  ORDER BY ... LIMIT y OFFSET x</summary>
        private static void RewriteOffsetFetch(List<TSqlToken> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("OFFSET")) continue;
                int rows = i + 1;
                while (rows < t.Count && !(t[rows].Is("ROWS") || t[rows].Is("ROW"))) rows++;
                if (rows >= t.Count) continue;
                var offset = t.GetRange(i + 1, rows - i - 1);
                int end = rows + 1;
                var fetch = new List<TSqlToken>();
                if (end < t.Count && t[end].Is("FETCH"))
                {
                    int start = end + 2;
                    int stop = start;
                    while (stop < t.Count && !(t[stop].Is("ROWS") || t[stop].Is("ROW"))) stop++;
                    fetch = t.GetRange(start, stop - start);
                    end = stop + 2; // ROWS ONLY
                }
                t.RemoveRange(i, Math.Min(end, t.Count) - i);
                var replacement = new List<TSqlToken> { Raw("LIMIT") };
                if (fetch.Count > 0) replacement.AddRange(fetch); else replacement.Add(Raw("-1"));
                replacement.Add(Raw("OFFSET"));
                replacement.AddRange(offset);
                t.InsertRange(i, replacement);
            }
        }

        /// <summary>(VALUES (a, b), ...) y (c1, c2)  ->  (SELECT column1 AS c1, column2 AS c2 FROM (VALUES (a, b), ...)) y</summary>
        private static void RewriteValuesTable(List<TSqlToken> t)
        {
            for (int i = 0; i + 1 < t.Count; i++)
            {
                if (!t[i].IsSymbol("(") || !t[i + 1].Is("VALUES")) continue;
                int close = Matching(t, i);
                int alias = close + 1;
                if (alias < t.Count && t[alias].Is("AS")) alias++;
                if (alias + 1 >= t.Count || t[alias].Kind != TSqlTokenKind.Word || !t[alias + 1].IsSymbol("(")) continue;
                int namesClose = Matching(t, alias + 1);
                var names = t.GetRange(alias + 2, namesClose - alias - 2).Where(x => !x.IsSymbol(",")).ToList();
                var select = "(SELECT " + string.Join(", ", names.Select((n, k) => "column" + (k + 1) + " AS " + n.Render())) + " FROM";
                var aliasToken = t[alias];
                t.RemoveRange(close + 1, namesClose - close);
                t.Insert(close + 1, Raw(")"));
                t.Insert(close + 2, aliasToken);
                t.Insert(i, Raw(select));
            }
        }

        /// <summary>'a' + b  ->  'a' || b, where an operand is a string: a literal, a string parameter or
        /// variable, a CAST to a string, or a function call over one of those.</summary>
        private static void RewriteConcatenation(List<TSqlToken> t, Context context)
        {
            for (int i = 1; i < t.Count - 1; i++)
            {
                if (!t[i].IsSymbol("+")) continue;
                // The choice rests on the tokens around the +, not on the operands' types. 'a' + 1
                // becomes 'a' || 1 and gives 'a1' here, whereas SQL Server converts 'a' to int and
                // raises a conversion error.
                if (IsStringOperandEndingAt(t, i - 1, context) || IsStringOperandStartingAt(t, i + 1, context))
                    t[i] = Raw("||");
            }
        }

        private static bool IsStringToken(TSqlToken token, Context context)
        {
            return token.Kind == TSqlTokenKind.String
                   || (token.Kind == TSqlTokenKind.Variable && context.IsStringVariable(token.Text))
                   || (token.Kind == TSqlTokenKind.Symbol && token.Text == "TEXT");
        }

        private static bool IsStringOperandEndingAt(List<TSqlToken> t, int end, Context context)
        {
            if (!t[end].IsSymbol(")")) return IsStringToken(t[end], context);
            int depth = 0;
            for (int j = end; j >= 0; j--)
            {
                if (t[j].IsSymbol(")")) depth++;
                else if (t[j].IsSymbol("(") && --depth == 0)
                    return IsStringCall(t, j - 1, j, end, context);
            }
            return false;
        }

        private static bool IsStringOperandStartingAt(List<TSqlToken> t, int start, Context context)
        {
            if (start + 1 < t.Count && t[start + 1].IsSymbol("(") && t[start].Kind != TSqlTokenKind.Symbol)
                return IsStringCall(t, start, start + 1, Matching(t, start + 1), context);
            if (t[start].IsSymbol("("))
                return IsStringCall(t, -1, start, Matching(t, start), context);
            return IsStringToken(t[start], context);
        }

        private static bool IsStringCall(List<TSqlToken> t, int name, int open, int close, Context context)
        {
            var function = name >= 0 ? t[name].Text.ToUpperInvariant() : string.Empty;
            if (function == "COUNT" || function == "SUM" || function == "AVG")
                return false;
            if (function == "CAST" || function == "IFNULL")
                return Enumerable.Range(open, close - open).Any(k => IsStringToken(t[k], context));
            for (int k = open + 1; k < close; k++)
            {
                if (IsStringToken(t[k], context) && (t[k - 1].IsSymbol("(") || t[k - 1].IsSymbol(",") || t[k - 1].IsSymbol("+") || t[k - 1].IsSymbol("||"))
                    && (t[k + 1].IsSymbol(")") || t[k + 1].IsSymbol(",") || t[k + 1].IsSymbol("+") || t[k + 1].IsSymbol("||")))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Table definitions: # tables are TEMP tables, "int identity (1,1)" is SQLite's rowid key (its
        /// PRIMARY KEY constraint then goes), (max) sizes are kept as a number, case-sensitive collations
        /// go (SQLite compares binary) and other text columns compare without case, as SQL Server's
        /// default collation does.
        /// </summary>
        private static void RewriteDdl(List<TSqlToken> t)
        {
            bool table = t.Count > 2 && t[1].Is("TABLE");
            if (t[0].Is("CREATE"))
            {
                if (table && (t[2].Text.StartsWith("#", StringComparison.Ordinal) || t[2].Text.StartsWith("@", StringComparison.Ordinal)))
                    t.Insert(1, new TSqlToken(TSqlTokenKind.Word, "TEMP"));
            }
            bool columns = table || (t[0].Is("DECLARE")) || (t[0].Is("ALTER") && IndexOfTop(t, 0, "ADD") > 0);
            if (!columns) return;
            bool identity = false;
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Is("identity") && i > 0)
                {
                    int end = i + 1;
                    if (end < t.Count && t[end].IsSymbol("(")) end = Matching(t, end) + 1;
                    // The seed and increment in IDENTITY(seed, increment) are dropped. SQLite's
                    // AUTOINCREMENT key counts up by one from 1, so a table declared IDENTITY(100,
                    // 10) numbers its rows differently from SQL Server.
                    t.RemoveRange(i - 1, end - i + 1);
                    t.Insert(i - 1, Raw("INTEGER PRIMARY KEY AUTOINCREMENT"));
                    identity = true;
                }
                else if (t[i].Is("max") && i > 0 && t[i - 1].IsSymbol("("))
                {
                    // SQLite keeps a declared length but does not enforce it. A value longer than
                    // nvarchar(n) is stored whole here, where SQL Server raises a truncation error
                    // under its default settings.
                    t[i] = Raw("2147483647");
                }
                else if (t[i].Kind == TSqlTokenKind.Word && !t[i].Quoted && StringTypes.Contains(t[i].Text) && i > 1
                         && (t[i - 1].Kind == TSqlTokenKind.Word || t[i - 1].Kind == TSqlTokenKind.Variable))
                {
                    int end = i + 1;
                    if (end < t.Count && t[end].IsSymbol("(")) end = Matching(t, end) + 1;
                    // String columns with no collation of their own get NOCASE. It folds only
                    // ASCII letters, unlike SQL Server's default case-insensitive collation.
                    if (end >= t.Count || !t[end].Text.StartsWith("COLLATE", StringComparison.OrdinalIgnoreCase))
                        t.Insert(end, Raw("COLLATE NOCASE"));
                }
            }
            if (identity)
            {
                // ", CONSTRAINT PK_x PRIMARY KEY (ID)" beside the identity column
                for (int i = 0; i < t.Count - 3; i++)
                {
                    if (t[i].IsSymbol(",") && t[i + 1].Is("CONSTRAINT") && t[i + 3].Is("PRIMARY"))
                    {
                        int close = Matching(t, i + 5);
                        t.RemoveRange(i, close - i + 1);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// UPDATE a SET ... FROM T a JOIN X b ON c [WHERE w]  ->  UPDATE T AS a SET ... FROM X b WHERE c AND (w)
        /// </summary>
        private static void RewriteUpdateFrom(List<TSqlToken> t)
        {
            int setAt = IndexOfTop(t, 1, "SET");
            if (setAt != 2) return;
            int fromAt = IndexOfTop(t, setAt, "FROM");
            if (fromAt < 0) return;
            var target = t[1].Text;
            int whereAt = IndexOfTop(t, fromAt, "WHERE");
            int fromEnd = whereAt < 0 ? t.Count : whereAt;
            var from = t.GetRange(fromAt + 1, fromEnd - fromAt - 1);
            // first source: table [AS] alias
            int k = 0;
            var table = from[k++];
            if (k < from.Count && from[k].Is("AS")) k++;
            TSqlToken alias = null;
            if (k < from.Count && from[k].Kind == TSqlTokenKind.Word && !IsJoinWord(from[k])) alias = from[k++];
            if (!string.Equals(alias?.Text ?? table.Text, target, StringComparison.OrdinalIgnoreCase)) return;
            var conditions = new List<List<TSqlToken>>();
            var rest = from.GetRange(k, from.Count - k);
            // the first join's ON goes to WHERE
            int joinAt = 0;
            while (joinAt < rest.Count && !rest[joinAt].Is("JOIN")) joinAt++;
            var newFrom = new List<TSqlToken>();
            if (joinAt < rest.Count)
            {
                int onAt = IndexOfTop(rest, joinAt, "ON");
                newFrom.AddRange(rest.GetRange(joinAt + 1, onAt - joinAt - 1));
                int condEnd = onAt + 1;
                int depth = 0;
                while (condEnd < rest.Count)
                {
                    if (rest[condEnd].IsSymbol("(")) depth++;
                    else if (rest[condEnd].IsSymbol(")")) depth--;
                    else if (depth == 0 && (IsJoinWord(rest[condEnd]))) break;
                    condEnd++;
                }
                conditions.Add(rest.GetRange(onAt + 1, condEnd - onAt - 1));
                newFrom.AddRange(rest.GetRange(condEnd, rest.Count - condEnd));
            }
            if (whereAt >= 0) conditions.Add(t.GetRange(whereAt + 1, t.Count - whereAt - 1));
            var result = new List<TSqlToken> { t[0], table, new TSqlToken(TSqlTokenKind.Word, "AS"), alias ?? table };
            result.AddRange(t.GetRange(setAt, fromAt - setAt));
            if (newFrom.Count > 0)
            {
                result.Add(new TSqlToken(TSqlTokenKind.Word, "FROM"));
                result.AddRange(newFrom);
            }
            if (conditions.Count > 0)
            {
                result.Add(new TSqlToken(TSqlTokenKind.Word, "WHERE"));
                for (int c = 0; c < conditions.Count; c++)
                {
                    if (c > 0) result.Add(new TSqlToken(TSqlTokenKind.Word, "AND"));
                    result.Add(Raw("("));
                    result.AddRange(conditions[c]);
                    result.Add(Raw(")"));
                }
            }
            t.Clear();
            t.AddRange(result);
        }

        private static bool IsJoinWord(TSqlToken token)
        {
            return token.Is("JOIN") || token.Is("INNER") || token.Is("LEFT") || token.Is("RIGHT") || token.Is("CROSS") || token.Is("FULL") || token.Is("OUTER") || token.Is("ON") || token.Is("WHERE");
        }

        #endregion

        #region OUTPUT

        /// <summary>The OUTPUT clause of an INSERT, UPDATE or DELETE, taken out of its statement.</summary>
        public class OutputClause
        {
            public List<List<TSqlToken>> Items = new List<List<TSqlToken>>();
            public TSqlToken Into;
            public List<string> IntoColumns;
        }

        public static OutputClause ExtractOutput(List<TSqlToken> t)
        {
            int at = IndexOfTop(t, 0, "OUTPUT");
            if (at < 0) return null;
            int end = at + 1, depth = 0;
            while (end < t.Count)
            {
                if (t[end].IsSymbol("(")) depth++;
                else if (t[end].IsSymbol(")")) depth--;
                else if (depth == 0 && (t[end].Is("INTO") || t[end].Is("VALUES") || t[end].Is("SELECT") || t[end].Is("WHERE") || t[end].Is("FROM") || t[end].Is("DEFAULT")))
                    break;
                end++;
            }
            var clause = new OutputClause { Items = SplitTop(t.GetRange(at + 1, end - at - 1)) };
            int stop = end;
            if (end < t.Count && t[end].Is("INTO"))
            {
                clause.Into = t[end + 1];
                stop = end + 2;
                if (stop < t.Count && t[stop].IsSymbol("("))
                {
                    int close = Matching(t, stop);
                    clause.IntoColumns = t.GetRange(stop + 1, close - stop - 1).Where(x => !x.IsSymbol(",")).Select(x => x.Text).ToList();
                    stop = close + 1;
                }
            }
            t.RemoveRange(at, stop - at);
            return clause;
        }

        /// <summary>The clause's items as a RETURNING list: INSERTED.x and DELETED.x are the row's x.</summary>
        public static List<TSqlToken> Returning(OutputClause clause)
        {
            var list = new List<TSqlToken> { new TSqlToken(TSqlTokenKind.Word, "RETURNING") };
            for (int n = 0; n < clause.Items.Count; n++)
            {
                if (n > 0) list.Add(Raw(","));
                var item = clause.Items[n];
                for (int i = 0; i < item.Count; i++)
                {
                    // Both prefixes are simply dropped. For an UPDATE, SQLite's RETURNING gives
                    // the row's new values, so DELETED.x yields the new x here where SQL Server's
                    // OUTPUT gives the old one.
                    if ((item[i].Is("INSERTED") || item[i].Is("DELETED")) && i + 1 < item.Count && item[i + 1].IsSymbol("."))
                    {
                        i++;
                        continue;
                    }
                    list.Add(item[i]);
                }
            }
            return list;
        }

        #endregion

        public static string SystemViewTable(string view)
        {
            return "__" + view.Replace('.', '_').ToLowerInvariant();
        }

        public static bool IsStringType(string type)
        {
            return StringTypes.Contains(type);
        }
    }
}

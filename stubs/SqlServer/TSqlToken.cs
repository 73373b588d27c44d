// SQL Server stand-in (see Program.cs): one token of T-SQL text, as TSqlTranslator reads and rewrites it.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    public enum TSqlTokenKind { Word, String, Number, Variable, Symbol }

    public class TSqlToken
    {
        public TSqlTokenKind Kind;
        /// <summary>The word without brackets, the string's content without quotes, or the symbol itself.</summary>
        public string Text;
        /// <summary>A word written in [brackets] or "quotes": never a keyword.</summary>
        public bool Quoted;

        public TSqlToken(TSqlTokenKind kind, string text, bool quoted = false)
        {
            Kind = kind;
            Text = text;
            Quoted = quoted;
        }

        public bool Is(string word)
        {
            return Kind == TSqlTokenKind.Word && !Quoted && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSymbol(string symbol)
        {
            return Kind == TSqlTokenKind.Symbol && Text == symbol;
        }

        public override string ToString()
        {
            return Render();
        }

        /// <summary>The token as SQLite reads it.</summary>
        public string Render()
        {
            switch (Kind)
            {
                case TSqlTokenKind.String:
                    return "'" + Text.Replace("'", "''") + "'";
                case TSqlTokenKind.Word:
                    // Temp tables (#x) and table variables keep their sign inside quotes.
                    return Quoted || Text.StartsWith("#", StringComparison.Ordinal) ? "\"" + Text.Replace("\"", "\"\"") + "\"" : Text;
                default:
                    return Text;
            }
        }

        public static string Render(IEnumerable<TSqlToken> tokens)
        {
            var sb = new StringBuilder();
            TSqlToken previous = null;
            foreach (var token in tokens)
            {
                if (previous != null && !previous.IsSymbol(".") && !token.IsSymbol(".") && !token.IsSymbol(",") && !token.IsSymbol(")") && !previous.IsSymbol("("))
                    sb.Append(' ');
                sb.Append(token.Render());
                previous = token;
            }
            return sb.ToString();
        }

        /// <summary>Splits T-SQL text into tokens, leaving out blanks and comments.</summary>
        public static List<TSqlToken> Tokenize(string sql)
        {
            var tokens = new List<TSqlToken>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? n : end + 2;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    // An N prefix is dropped, so N'x' and 'x' give the same String token. A string
                    // with no closing quote ends at the end of the text here instead of raising
                    // SQL Server's unclosed quotation mark error.
                    i += c == '\'' ? 1 : 2;
                    var sb = new StringBuilder();
                    while (i < n)
                    {
                        if (sql[i] == '\'')
                        {
                            if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(sql[i++]);
                    }
                    tokens.Add(new TSqlToken(TSqlTokenKind.String, sb.ToString()));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    var sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (sql[i] == close)
                        {
                            if (i + 1 < n && sql[i + 1] == close) { sb.Append(close); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(sql[i++]);
                    }
                    tokens.Add(new TSqlToken(TSqlTokenKind.Word, sb.ToString(), true));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    int start = i;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new TSqlToken(TSqlTokenKind.Number, sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    int start = i;
                    i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '@' || sql[i] == '$')) i++;
                    var text = sql.Substring(start, i - start);
                    tokens.Add(new TSqlToken(c == '@' ? TSqlTokenKind.Variable : TSqlTokenKind.Word, text));
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : null;
                    if (two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "==" || two == "||" || two == "::")
                    {
                        tokens.Add(new TSqlToken(TSqlTokenKind.Symbol, two));
                        i += 2;
                    }
                    else
                    {
                        tokens.Add(new TSqlToken(TSqlTokenKind.Symbol, c.ToString()));
                        i++;
                    }
                }
            }
            return tokens;
        }
    }
}

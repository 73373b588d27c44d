// SQL Server stand-in (see Program.cs): one statement of a T-SQL batch as TSqlTranslator splits it: a plain
// statement (its tokens), an IF with its branches, or a BEGIN ... END block.
using System.Collections.Generic;

namespace SqlServerStandIn
{
    public class TSqlStatement
    {
        public List<TSqlToken> Tokens;
        public List<TSqlToken> Condition;
        public TSqlStatement Then;
        public TSqlStatement Else;
        public List<TSqlStatement> Block;

        public bool IsIf => Condition != null;
        public bool IsBlock => Block != null;
    }
}

/*
 * Supplies alias, select, join and parent-join query text, plus connection replacement.
 */
using System.Data.Common;

namespace Database.Getters
{
	public interface IQueryBuilder
	{
		string Alias { get; }
		string Selects { get; }
		string Joins { get; }
		string JoinToParent { get; }
		void RefreshDbConnection(DbConnection newConnection);
	}
}

/*
 * Declares a getter keyed by primary key: single and batch lookup, a key cache, full or paged
 * listing with total count, and connection replacement.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database.Update;

namespace Database.Getters
{
	public interface IGetter<T_GET, T_PK>
	{
		T_GET GetByPrimaryKey(T_PK key);
		DbCache<T_GET, T_PK> GetPrimaryKeyCache();

		List<T_GET> FilterByPrimaryKeys(IEnumerable<T_PK> keys);
		List<T_GET> GetAll();
		List<T_GET> GetAll(int offset, int limit, out int count);

		void RefreshDbConnection(DbConnection newConnection);
	}
}

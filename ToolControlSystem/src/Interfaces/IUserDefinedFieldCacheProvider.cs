using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Holds the user defined field definitions so getters and updaters need not read them each time.
    /// </summary>
    public interface IUserDefinedFieldCacheProvider
    {
        List<WcfUserDefinedField> GetUserDefinedFieldCache(UserDefinedFieldTargets targetTable);
        void RefreshCache();
        void RefreshCache(DbConnection dbConnection);
    }
}

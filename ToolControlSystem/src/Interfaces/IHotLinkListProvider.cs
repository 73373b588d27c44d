using System.Collections.Generic;
using ToolControlSystem.DisplayClasses;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// An object that offers links to the screens of the objects it refers to.
    /// </summary>
    public interface IHotLinkListProvider
    {
        List<HotLinkOption> GetHotLinkOptions(bool isSingleSelection);
    }
}

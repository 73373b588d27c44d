/*
 * Disposable sound player whose nag setting can be switched at runtime.
 */
using System;

namespace GuiShared
{
    public interface ISoundManager : IDisposable
    {
        void ChangeNagSetting(bool nagEnabled);
    }
}

/*
 * Maps an application type to the file type of its update package.
 */
using System;
using ToolControlSystem.Enums;

namespace GuiShared
{
    public static class ApplicationTypesExtensions
    {
        public static ToolControlSystem.Enums.FileTypes GetUpdateFileType(this ApplicationTypes appType)
        {
            switch (appType)
            {
                case ApplicationTypes.AdminClient:
                    return ToolControlSystem.Enums.FileTypes.AdminClientUpdate;
                case ApplicationTypes.AdminClientLocalUser:
                    return ToolControlSystem.Enums.FileTypes.AdminClientLocalUserUpdate;
                case ApplicationTypes.SmartDevice:
                    return ToolControlSystem.Enums.FileTypes.SmartDeviceUpdate;
                case ApplicationTypes.ToolCribManager:
                    return ToolControlSystem.Enums.FileTypes.TcmUpdate;
                case ApplicationTypes.LockerHub:
                    return ToolControlSystem.Enums.FileTypes.LhcUpdate;
                case ApplicationTypes.Portal:
                    return ToolControlSystem.Enums.FileTypes.PortalUpdate;
                case ApplicationTypes.KeylessEntry:
                    return ToolControlSystem.Enums.FileTypes.KelUpdate;

                case ApplicationTypes.TestCode:
                case ApplicationTypes.TxDiagnostics:
                case ApplicationTypes.ServiceConfig:
                case ApplicationTypes.CameraFocus:
                    // These known types have no update file type and throw NotSupportedException.
                    // Any value not listed throws NotImplementedException, so the two exception
                    // types tell an unsupported type apart from an unmapped one.
                    throw new NotSupportedException(appType.ToString());

                default:
                    throw new NotImplementedException(appType.ToString());
            }
        }
    }
}

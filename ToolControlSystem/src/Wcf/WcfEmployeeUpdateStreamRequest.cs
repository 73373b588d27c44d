using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
}

/*
 * Names seven client programs, one enum member for each.
 */
namespace Misatra;

public enum Client
{
    Claude,
    Codex,
    OpenCode,
    OpenClaw,
    WorkBuddy,
    Hermes,
    Cursor
}

/*
 * Four policies for client paths; a default value reads as Static.
 */
namespace PELDAREX.Launcher.Core.Patching;

public enum ClientPathPolicy
{
    Static,
    Mutable,
    Generated,
    Ignored
}

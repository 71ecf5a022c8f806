using System.Diagnostics;

namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>Abstraction over process creation so tests need no child process.</summary>
public interface IProcessStarter
{
    /// <summary>
    /// May return null when no process was started, so callers must check before use.
    /// Must retain no handle; the caller either observes the process directly or
    /// launcher-owned process-wait code disposes a launcher-resolved id handle.
    /// A detached launcher must not keep an inheritable handle to the game.
    /// </summary>
    Process? Start(ProcessStartInfo startInfo);
}

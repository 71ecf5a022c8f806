using System.Diagnostics;

namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>Abstraction over process creation so tests need no child process.</summary>
public interface IProcessStarter
{
    /// <summary>
    /// May return null when no process was started, so callers must check before use.
    /// </summary>
    Process? Start(ProcessStartInfo startInfo);
}

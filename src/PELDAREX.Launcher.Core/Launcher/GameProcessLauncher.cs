/*
 * Starts a configured executable, given as a relative path, beneath a client root through a
 * replaceable process starter. The path is validated at construction. At launch the root is
 * checked, reparse points are checked, and the path is resolved under the root before its
 * existence is tested. Windows start failures are rewrapped as InvalidOperationException naming
 * the executable and working directory.
 */
using System.Diagnostics;
using System.ComponentModel;
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

public sealed class SystemProcessStarter : IProcessStarter
{
    /// <summary>
    /// Process.Start may return null when no new process is created; Launch turns that null into an
    /// exception.
    /// </summary>
    public Process? Start(ProcessStartInfo startInfo) =>
        Process.Start(startInfo);
}

public sealed record GameLaunchOptions(
    string RelativeExecutablePath,
    IReadOnlyList<string> Arguments)
{
    public void Validate()
    {
        // The normalized result is discarded; only the checks made inside the call matter here.
        PatchPathPolicy.NormalizeManifestPath(RelativeExecutablePath);
    }
}

/// <summary>
/// Starts only the configured game executable under the validated installation root.
/// </summary>
public sealed class GameProcessLauncher
{
    private readonly GameLaunchOptions _options;
    private readonly IProcessStarter _starter;

    public GameProcessLauncher(
        GameLaunchOptions options,
        IProcessStarter? starter = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Validating in the constructor makes a bad path fail when the launcher is built, not at
        // first launch.
        _options.Validate();
        _starter = starter ?? new SystemProcessStarter();
    }

    public Process Launch(string clientRoot)
    {
        var root = PatchPathPolicy.RequireSafeRoot(clientRoot, "Client root");
        // Reparse points along the relative path are checked before the path is resolved and
        // tested for existence.
        PatchPathPolicy.EnsureNoReparsePoints(root, _options.RelativeExecutablePath);
        var executable = PatchPathPolicy.ResolveUnderRoot(
            root, _options.RelativeExecutablePath);
        if (!File.Exists(executable))
        {
            throw new PatchManifestException(
                $"The configured game executable was not found: {executable}");
        }

        // The working directory is the executable's own folder, so files the game opens by
        // relative path resolve beside it.
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            UseShellExecute = true,
        };
        // Arguments are added one by one in order as separate entries rather than joined into a
        // single command-line string.
        foreach (var argument in _options.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // Only Win32, IO and access exceptions are rewrapped; the null-return
        // InvalidOperationException and all other errors propagate unchanged.
        try
        {
            return _starter.Start(startInfo)
                ?? throw new InvalidOperationException(
                    $"Windows did not return a game process for '{executable}'.");
        }
        catch (Exception exception) when (
            exception is Win32Exception || exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"Windows could not start '{executable}' with working directory " +
                $"'{startInfo.WorkingDirectory}'. {exception.Message}",
                exception);
        }
    }
}

/*
 * Persisted launcher preferences: the selected client folder and the reduced-motion flag.
 */
namespace PELDAREX.Launcher.Core.Launcher;

public sealed record LauncherSettings(string ClientRoot, bool ReducedMotion);

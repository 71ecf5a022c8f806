/*
 * Builds the launcher runtime from a release profile embedded in the assembly. CreateOptional
 * returns a configuration-required controller when the profile resource is absent or rejected, and
 * otherwise calls Create. Create validates the profile and resolves the data root. It pins the
 * profile's root public key and connects trust storage, authority preparation, patch execution and
 * game launching in an AuthorityLauncherBackend. That backend shares the data root with
 * LauncherSettingsStore.
 */
using System.Reflection;
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

/// <summary>
/// Values come from the embedded JSON and are validated by SealedReleaseProfileJson.Validate before
/// any are used.
/// </summary>
public sealed record SealedReleaseProfile(
    int SchemaVersion,
    string PackageId,
    string PackageVersion,
    string AuthorityRoot,
    string RootKeyId,
    string RootPublicKeySpki,
    long MinimumKeySetSequence,
    long MinimumPublicationSequence,
    string GameExecutable,
    IReadOnlyList<string> GameArguments,
    string StockRecoveryUri);

public static class SealedLauncherRuntimeFactory
{
    public const string ProductionProfileResourceName = "PELDAREX.Launcher.ProductionReleaseProfile.json";

    /// <summary>
    /// Only PatchManifestException becomes a configuration message; an ArgumentException from a
    /// blank data root still propagates.
    /// </summary>
    public static ILauncherController CreateOptional(Assembly assembly, string applicationDataRoot)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        try
        {
            SealedReleaseProfile? profile = EmbeddedReleaseProfile.LoadOptional(assembly, ProductionProfileResourceName);
            return profile is null ? new ConfigurationRequiredLauncherController() : Create(profile, applicationDataRoot);
        }
        catch (PatchManifestException exception)
        {
            // A malformed profile is an acquisition/configuration problem, not permission to fail closed at an
            // unacknowledged crash screen after the user presses Update.
            return new ConfigurationRequiredLauncherController("The embedded publication authority is invalid and was rejected: " + exception.Message);
        }
    }

    public static LauncherCoordinator Create(SealedReleaseProfile profile, string applicationDataRoot)
    {
        SealedReleaseProfileJson.Validate(profile);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDataRoot);
        // A relative root raises PatchManifestException here, which CreateOptional turns into a
        // configuration-required controller.
        if (!Path.IsPathFullyQualified(applicationDataRoot)) throw new PatchManifestException("Launcher application-data root must be absolute.");
        string root = Path.GetFullPath(applicationDataRoot);
        // The registry holds exactly one key, the one decoded from the profile.
        var registry = new PinnedRootKeyRegistry([DecodeBase64Url(profile.RootPublicKeySpki)]);
        var trustStore = new TrustStateStore(root);
        // The minimum sequences from the profile are passed as EmbeddedTrustFloors.
        var preparation = new AuthorityPreparationService(new AuthorityMetadataClient(new Uri(profile.AuthorityRoot, UriKind.Absolute)), registry, trustStore, new EmbeddedTrustFloors(profile.MinimumKeySetSequence, profile.MinimumPublicationSequence));
        var executor = new PatchExecutor();
        var launcher = new GameProcessLauncher(new GameLaunchOptions(profile.GameExecutable, profile.GameArguments));
        // Staging lives beside the settings, under <root>/PELDAREX/Launcher/Staging.
        var backend = new AuthorityLauncherBackend(preparation, trustStore, executor, launcher, Path.Combine(root, "PELDAREX", "Launcher", "Staging"));
        return new LauncherCoordinator(new LauncherSettingsStore(root), backend);
    }
    /// <summary>
    /// Converts the URL-safe alphabet back to standard Base64 and restores the padding from the
    /// length mod 4. For example, a 22-character value (remainder 2) gets "==" and a 27-character
    /// value (remainder 3) gets "=". A remainder of 1 can never be valid and is rejected.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        string normal = value.Replace('-', '+').Replace('_', '/');
        string padding = (normal.Length % 4) switch { 0 => string.Empty, 2 => "==", 3 => "=", _ => throw new PatchManifestException("Root public key encoding is invalid.") };
        normal += padding;
        // Any remaining illegal characters cause a FormatException, which is rethrown as the same
        // key-encoding error.
        try { return Convert.FromBase64String(normal); }
        catch (FormatException exception) { throw new PatchManifestException("Root public key encoding is invalid.", exception); }
    }
}

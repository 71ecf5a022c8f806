namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Locally pinned last-accepted identity.
/// </summary>
public sealed record TrustState(
    int SchemaVersion,
    string InstallationId,
    long KeySetSequence,
    string KeySetPayloadSha256,
    long PublicationSequence,
    string PublicationPayloadSha256,
    string ReleaseId,
    long ReleaseSequence);

/// <summary>Minimum accepted key-set and publication sequences.</summary>
public sealed record EmbeddedTrustFloors(long MinimumKeySetSequence, long MinimumPublicationSequence);

/// <summary>
/// RecoveredFromBackup reports that the state came from a backup copy rather than the primary
/// record.
/// </summary>
public sealed record TrustStateLoadResult(
    TrustState State,
    bool RecoveredFromBackup);

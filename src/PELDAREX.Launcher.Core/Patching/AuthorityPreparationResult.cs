namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// The verified authority chain, the accepted trust state, and the client scan and repair package
/// planned against them.
/// </summary>
public sealed record AuthorityPreparationResult(
    VerifiedTrustedKeySet Keys,
    VerifiedCurrentPublication Current,
    ClientBaselineManifest Baseline,
    IlfReleaseManifest Release,
    EffectiveClientManifest EffectiveManifest,
    CompositeClientScanResult ClientScan,
    CompositeRepairPackage RepairPackage,
    TrustState TrustState,
    bool RecoveredFromBackup);

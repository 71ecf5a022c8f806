/*
 * Fetches the signed authority documents over the metadata client, verifies them into a trusted
 * key set, current publication, baseline and release, and composes an effective client manifest
 * from them. Both public entry points follow the same order: retrieve and verify first, then hand
 * a candidate trust state to the trust store, then scan the client directory and plan repairs. The
 * first-run path takes a caller-supplied installation ID, while the existing path reads the ID
 * from stored state. All fetches made by one retrieval share a single running byte total.
 */
using System.Text;

namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Discovers and verifies the authority chain before mutating client state.
/// </summary>
public sealed class AuthorityPreparationService : IDisposable
{
    private readonly AuthorityMetadataClient _metadata;
    private readonly SignedAuthorityVerifier _verifier;
    private readonly TrustStateStore _trustStore;
    private readonly EmbeddedTrustFloors _floors;

    public AuthorityPreparationService(
        AuthorityMetadataClient metadata,
        IPinnedRootKeyRegistry rootKeys,
        TrustStateStore trustStore,
        EmbeddedTrustFloors floors)
    {
        _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _verifier = new SignedAuthorityVerifier(rootKeys ?? throw new ArgumentNullException(nameof(rootKeys)));
        _trustStore = trustStore ?? throw new ArgumentNullException(nameof(trustStore));
        _floors = floors ?? throw new ArgumentNullException(nameof(floors));
    }

    public void Dispose() => _metadata.Dispose();

    /// <summary>Verifies everything, records this machine's proof, then scans the client.</summary>
    public async Task<AuthorityPreparationResult> InitializeFirstRunAsync(
        string clientRoot, string installationId,
        CancellationToken cancellationToken = default)
    {
        // The installation ID must already be in lowercase canonical "D" form, because the parsed
        // GUID is formatted back and compared ordinally; for example an uppercase GUID parses but
        // formats back in lowercase, so it is rejected, and braced forms fail the exact parse.
        if (!Guid.TryParseExact(installationId, "D", out var parsed) || !string.Equals(parsed.ToString("D"), installationId, StringComparison.Ordinal))
            throw new PatchManifestException("First-run installation ID must be a canonical GUID.");

        // Retrieval and verification run before the trust store is touched, so any fetch or
        // signature failure throws before CreateFirstRun is called.
        var audited = await RetrieveAndVerifyAsync(cancellationToken).ConfigureAwait(false);
        var candidate = TrustStatePolicy.CreateCandidate(installationId, audited.Keys, audited.Current);
        var accepted = _trustStore.CreateFirstRun(candidate, _floors);
        return await ScanAndPrepareAsync(clientRoot, audited, accepted, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Loads backup-protected state, verifies the forward chain, then scans.</summary>
    public async Task<AuthorityPreparationResult> PrepareExistingAsync(
        string clientRoot, CancellationToken cancellationToken = default)
    {
        // Stored state is loaded before any network work, and its InstallationId, not a parameter,
        // seeds the candidate; RecoveredFromBackup is passed through to the result.
        var loaded = _trustStore.LoadExistingForForwardUpgrade();
        var audited = await RetrieveAndVerifyAsync(cancellationToken).ConfigureAwait(false);
        var candidate = TrustStatePolicy.CreateCandidate(loaded.State.InstallationId, audited.Keys, audited.Current);
        // The upgraded trust state is accepted before the scan and repair plan are built.
        var accepted = _trustStore.AcceptForwardUpgradeBeforeRepair(candidate, _floors);
        return await ScanAndPrepareAsync(clientRoot, audited, accepted, loaded.RecoveredFromBackup, cancellationToken).ConfigureAwait(false);
    }

    private async Task<RetrievedAuthority> RetrieveAndVerifyAsync(CancellationToken cancellationToken)
    {
        var options = _metadata.Options;
        // The local function captures total, so every fetch below adds to one aggregate; checked
        // arithmetic throws OverflowException rather than wrapping. Example: with a
        // TotalMaximumBytes of 1000, fetches of 600 and then 500 bytes raise the total to 1100 and
        // the second fetch throws.
        var total = 0L;
        async Task<byte[]> GetAccountedAsync(
            string path, int maximum, bool current = false)
        {
            var bytes = await _metadata.GetExactAsync(path, maximum, current, cancellationToken)
                .ConfigureAwait(false);
            total = checked(total + bytes.Length);
            if (total > options.TotalMaximumBytes)
                throw new PatchManifestException("Authority retrieval exceeds the aggregate byte limit.");
            return bytes;
        }

        // The current publication and its envelope are fetched with the current flag set, and the
        // routing parse below is unverified; it is used only to pick which key set to fetch.
        var currentBytes = await GetAccountedAsync("current/current.json", options.CurrentMaximumBytes, true);
        var currentEnvelopeBytes = await GetAccountedAsync("current/current.sig.json", options.SignatureMaximumBytes, true);
        var routedCurrent = CurrentPublicationJson.Parse(DecodeJson(currentBytes, "Current publication routing"));

        // D20 zero-pads the sequence to twenty digits, so sequence 42 gives
        // "keysets/00000000000000000042".
        var keySetPrefix = $"keysets/{routedCurrent.KeySetSequence:D20}";
        var keySetBytes = await GetAccountedAsync(keySetPrefix + "/trusted-key-set.json", options.KeySetMaximumBytes);
        var keySetEnvelopeBytes = await GetAccountedAsync(keySetPrefix + "/trusted-key-set.sig.json", options.SignatureMaximumBytes);
        // The key set is checked by the verifier built from the pinned root key registry, and the
        // current publication is then verified against these keys.
        var keys = _verifier.VerifyTrustedKeySet(keySetBytes, ParseEnvelope(keySetEnvelopeBytes));

        var current = _verifier.VerifyCurrentPublication(currentBytes, ParseEnvelope(currentEnvelopeBytes), keys);
        // Guards against the key set having been chosen from a routing document that differs from
        // the one that actually verified.
        if (current.Document != routedCurrent)
            throw new PatchManifestException("Verified current publication differs from the routed document.");

        // Baseline and release paths come only from the verified current document; each payload
        // and envelope pair still counts toward the aggregate limit.
        var baselineBytes = await GetAccountedAsync(current.Document.Baseline.PayloadPath, options.BaselineMaximumBytes);
        var baselineEnvelopeBytes = await GetAccountedAsync(current.Document.Baseline.SignaturePath, options.SignatureMaximumBytes);
        var releaseBytes = await GetAccountedAsync(current.Document.Release.PayloadPath, options.ReleaseMaximumBytes);
        var releaseEnvelopeBytes = await GetAccountedAsync(current.Document.Release.SignaturePath, options.SignatureMaximumBytes);
        var baseline = _verifier.VerifyBaseline(
            current.Document.Baseline, current.Document.Baseline.PayloadPath,
            current.Document.Baseline.SignaturePath, baselineBytes,
            ParseEnvelope(baselineEnvelopeBytes), keys,
            current.Document.PublicationSequence);
        var release = _verifier.VerifyRelease(
            current.Document.Release, current.Document.Release.PayloadPath,
            current.Document.Release.SignaturePath, releaseBytes,
            ParseEnvelope(releaseEnvelopeBytes), keys, current);
        var effective = CompositeManifestComposer.Compose(baseline, release, null);
        return new RetrievedAuthority(keys, current, baseline, release, effective);
    }

    private async Task<AuthorityPreparationResult> ScanAndPrepareAsync(
        string clientRoot, RetrievedAuthority authority, TrustState accepted,
        bool recovered, CancellationToken cancellationToken)
    {
        var scan = await new CompositeClientScanner().ScanAsync(
            clientRoot, authority.Effective, cancellationToken).ConfigureAwait(false);
        // Resolving "./" against the release manifest URI yields its directory, e.g.
        // ".../releases/R1/manifest.json" becomes ".../releases/R1/", which the repair planner
        // receives as its base.
        var releaseBaseUri = new Uri(_metadata.Resolve("releases/" + authority.Release.ReleaseId + "/manifest.json"), "./");
        var repair = CompositeRepairPlanner.Create(authority.Effective, scan, releaseBaseUri);
        return new AuthorityPreparationResult(authority.Keys, authority.Current, authority.Baseline, authority.Release, authority.Effective, scan, repair, accepted, recovered);
    }

    private static SignedPayloadEnvelope ParseEnvelope(byte[] bytes) =>
        SignedPayloadEnvelopeJson.Parse(DecodeJson(bytes, "Signature envelope"));

    private static string DecodeJson(byte[] bytes, string name)
    {
        // Decoding emits no BOM handling and throws on invalid bytes; the decoder exception is
        // wrapped so callers see a PatchManifestException naming the document.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
        catch (DecoderFallbackException exception) { throw new PatchManifestException(name + " is not valid UTF-8.", exception); }
    }

    private sealed record RetrievedAuthority(
        VerifiedTrustedKeySet Keys, VerifiedCurrentPublication Current,
        ClientBaselineManifest Baseline, IlfReleaseManifest Release,
        EffectiveClientManifest Effective);
}

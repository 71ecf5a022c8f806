/*
 * Holds the rules a pinned trust state must satisfy on its own, against launcher floors, and when
 * it is replaced by a newer state. TrustStateJson runs ValidateState on both parse and serialize,
 * so no invalid state is read or written through it. The transition checks validate both states
 * against floors and keep the installation ID fixed. They then apply RequireMonotonic separately
 * to the key-set and publication authorities, and finally tie release metadata and the key-set
 * sequence to an unchanged publication sequence. CreateCandidate assembles a state from verified
 * key-set and publication documents without validating it.
 */
namespace PELDAREX.Launcher.Core.Patching;

public static class TrustStateJson
{
    public const int SupportedSchemaVersion = 1;

    public static TrustState Parse(string json)
    {
        TrustState state = StrictManifestJson.Parse<TrustState>(json, "Trust state");
        TrustStatePolicy.ValidateState(state);
        return state;
    }

    public static string Serialize(TrustState state)
    {
        TrustStatePolicy.ValidateState(state);
        return StrictManifestJson.Serialize(state);
    }
}

public static class TrustStatePolicy
{
    /// <summary>
    /// Floors of 1 add nothing beyond the positive sequences that ValidateState already requires.
    /// </summary>
    private static readonly EmbeddedTrustFloors StructuralFloors = new(1, 1);

    public static void ValidateState(TrustState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The installation ID must be a GUID in canonical lowercase 'D' form. A GUID written in
        // uppercase parses, but its round-trip text differs, so it is rejected.
        if (state.SchemaVersion != TrustStateJson.SupportedSchemaVersion ||
            !Guid.TryParseExact(state.InstallationId, "D", out Guid installation) ||
            !string.Equals(installation.ToString("D"), state.InstallationId, StringComparison.Ordinal) ||
            state.KeySetSequence <= 0 || state.PublicationSequence <= 0 || state.ReleaseSequence <= 0 ||
            !ManifestValuePolicy.IsSha256(state.KeySetPayloadSha256) ||
            !ManifestValuePolicy.IsSha256(state.PublicationPayloadSha256)) {
            throw new PatchManifestException("Local trust-state identity, sequences or hashes are invalid.");
        }
        // Called only for its checks on the release ID; the parsed value is discarded.
        IlfReleaseName.Parse(state.ReleaseId);
    }

    public static void ValidateFloors(TrustState state, EmbeddedTrustFloors floors)
    {
        ValidateState(state);
        ArgumentNullException.ThrowIfNull(floors);
        if (floors.MinimumKeySetSequence <= 0 || floors.MinimumPublicationSequence <= 0) {
            throw new PatchManifestException("Embedded trust floors must be positive.");
        }
        // Example: floors (3, 5) with a state at key set 3 and publication 4 pass the key-set
        // check and fail on the publication.
        if (state.KeySetSequence < floors.MinimumKeySetSequence ||
            state.PublicationSequence < floors.MinimumPublicationSequence) {
            throw new PatchManifestException("Authority is below an embedded launcher trust floor.");
        }
    }

    /// <summary>
    /// Allows each authority independently to become monotonically newer.
    /// Equal sequences must carry byte-identical payload hashes and release metadata.
    /// </summary>
    public static void ValidateTransition(
        TrustState current,
        TrustState candidate,
        EmbeddedTrustFloors floors)
    {
        ValidateFloors(current, floors);
        ValidateFloors(candidate, floors);
        if (!string.Equals(current.InstallationId, candidate.InstallationId, StringComparison.Ordinal)) {
            throw new PatchManifestException("Trust-state update cannot change the installation identity.");
        }
        RequireMonotonic(
            "trusted key set",
            current.KeySetSequence,
            current.KeySetPayloadSha256,
            candidate.KeySetSequence,
            candidate.KeySetPayloadSha256);
        RequireMonotonic(
            "current publication",
            current.PublicationSequence,
            current.PublicationPayloadSha256,
            candidate.PublicationSequence,
            candidate.PublicationPayloadSha256);
        // With the publication held at 7, a candidate that raises the key set from 3 to 4 passes
        // both monotonic checks but fails here. The key set can therefore advance only together
        // with a new publication.
        if (candidate.PublicationSequence == current.PublicationSequence &&
            (!string.Equals(candidate.ReleaseId, current.ReleaseId, StringComparison.Ordinal) ||
             candidate.ReleaseSequence != current.ReleaseSequence ||
             candidate.KeySetSequence != current.KeySetSequence)) {
            throw new PatchManifestException("Equal publication sequence carries different authority metadata.");
        }
    }

    /// <summary>
    /// Validates the current state only against structural floors and the candidate
    /// against its own floors, then applies the ordinary monotonic rules.
    /// </summary>
    public static void ValidateForwardUpgrade(
        TrustState current,
        TrustState candidate,
        EmbeddedTrustFloors candidateFloors)
    {
        // The current state needs only structural validity, so a state left below newly raised
        // floors can still be upgraded, while the candidate must meet candidateFloors.
        ValidateFloors(current, StructuralFloors);
        ValidateFloors(candidate, candidateFloors);
        if (!string.Equals(current.InstallationId, candidate.InstallationId, StringComparison.Ordinal)) {
            throw new PatchManifestException("Trust-state update cannot change the installation identity.");
        }
        RequireMonotonic(
            "trusted key set",
            current.KeySetSequence,
            current.KeySetPayloadSha256,
            candidate.KeySetSequence,
            candidate.KeySetPayloadSha256);
        RequireMonotonic(
            "current publication",
            current.PublicationSequence,
            current.PublicationPayloadSha256,
            candidate.PublicationSequence,
            candidate.PublicationPayloadSha256);
        if (candidate.PublicationSequence == current.PublicationSequence &&
            (!string.Equals(candidate.ReleaseId, current.ReleaseId, StringComparison.Ordinal) ||
             candidate.ReleaseSequence != current.ReleaseSequence ||
             candidate.KeySetSequence != current.KeySetSequence)) {
            throw new PatchManifestException("Equal publication sequence carries different authority metadata.");
        }
    }

    public static TrustState CreateCandidate(
        string installationId,
        VerifiedTrustedKeySet keySet,
        VerifiedCurrentPublication publication)
    {
        ArgumentNullException.ThrowIfNull(keySet);
        ArgumentNullException.ThrowIfNull(publication);
        // Rejects pairing a publication with a key set of a different sequence.
        if (publication.Document.KeySetSequence != keySet.Document.KeySetSequence) {
            throw new PatchManifestException("Verified authority documents do not share a key-set sequence.");
        }
        // The record is not validated here; ValidateState rejects a malformed installationId when
        // the state is later validated or serialized.
        return new TrustState(
            TrustStateJson.SupportedSchemaVersion,
            installationId,
            keySet.Document.KeySetSequence,
            keySet.ExactPayloadSha256,
            publication.Document.PublicationSequence,
            publication.ExactPayloadSha256,
            publication.Document.ReleaseId,
            publication.Document.ReleaseSequence);
    }

    private static void RequireMonotonic(
        string name,
        long currentSequence,
        string currentHash,
        long candidateSequence,
        string candidateHash)
    {
        // A higher sequence passes with any hash, an equal one must carry the identical hash, and
        // a lower one always fails. Example: current 5/H with candidate 5/H' fails as
        // equivocation, while candidate 6/H' passes.
        if (candidateSequence < currentSequence) {
            throw new PatchManifestException("Candidate " + name + " sequence is a rollback.");
        }
        if (candidateSequence == currentSequence &&
            !string.Equals(currentHash, candidateHash, StringComparison.Ordinal)) {
            throw new PatchManifestException("Candidate " + name + " equivocates at an accepted sequence.");
        }
    }
}

/*
 * Keeps the pinned trust state as a primary file, a last-known-good backup and an installation
 * marker under root/PELDAREX/Launcher, each operation holding an exclusive lock file. First run
 * writes the primary, the backup and then the marker. Later loads require the marker, discard any
 * leftover candidate and read both copies. They pick the authoritative copy with the same
 * transition rules used for updates, rewriting the primary when it is missing, invalid or older
 * than the backup. Updates write a durable candidate, replace the backup, then rename the
 * candidate over the primary, so a crash between the two renames is healed by the next load.
 */
using System.Text;

namespace PELDAREX.Launcher.Core.Patching;

/// <summary>
/// Stores per-machine trust state outside the launcher folder and client tree.
/// Files are written to a candidate path, flushed, and then moved atomically.
/// </summary>
public sealed class TrustStateStore
{
    private const string StateFileName = "trust-state-v1.json";
    private const string BackupFileName = "trust-state-v1.json.bak";
    private const string CandidateFileName = "trust-state-v1.json.candidate";
    private const string MarkerFileName = "installation-v1";
    private const string LockFileName = "trust-state-v1.lock";
    /// <summary>
    /// Floors of 1 accept any structurally valid state; they are used where the embedded floors
    /// must not apply to the current state.
    /// </summary>
    private static readonly EmbeddedTrustFloors StructuralFloors = new(1, 1);
    private readonly string _directory;
    private readonly string _statePath;
    private readonly string _backupPath;
    private readonly string _candidatePath;
    private readonly string _markerPath;
    private readonly string _lockPath;

    public TrustStateStore(string applicationDataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDataRoot);

        // A relative root is refused so the location does not depend on the working directory, and
        // GetFullPath then normalizes segments such as '..'.
        if (!Path.IsPathFullyQualified(applicationDataRoot))
        {
            throw new PatchManifestException("Trust-state application-data root must be absolute.");
        }

        _directory = Path.Combine(
            Path.GetFullPath(applicationDataRoot), "PELDAREX", "Launcher");
        _statePath = Path.Combine(_directory, StateFileName);
        _backupPath = Path.Combine(_directory, BackupFileName);
        _candidatePath = Path.Combine(_directory, CandidateFileName);
        _markerPath = Path.Combine(_directory, MarkerFileName);
        _lockPath = Path.Combine(_directory, LockFileName);
    }

    public string StatePath => _statePath;

    /// <summary>
    /// Performs exactly one first-run creation. It fails if the marker, state or
    /// backup file already exists; an interrupted candidate file is discarded.
    /// </summary>
    public TrustState CreateFirstRun(
        TrustState initialState,
        EmbeddedTrustFloors floors)
    {
        // Validation runs before any file system change, so an invalid initial state creates
        // nothing.
        TrustStatePolicy.ValidateFloors(initialState, floors);
        Directory.CreateDirectory(_directory);
        using var _ = AcquireLock();

        // Any one of the three files blocks creation, including a primary and backup left by a run
        // that stopped before the marker was written.
        if (File.Exists(_markerPath) || File.Exists(_statePath) || File.Exists(_backupPath))
        {
            throw new PatchManifestException("Trust state is already initialized; first-run creation is forbidden.");
        }
        DeleteInterruptedCandidate();

        // The marker is written last, so loading accepts nothing until the primary and the backup
        // both exist. Each of these writes fails instead of overwriting an existing destination.
        WriteAtomicWithoutBackup(_statePath, TrustStateJson.Serialize(initialState));
        WriteAtomicWithoutBackup(_backupPath, TrustStateJson.Serialize(initialState));
        WriteAtomicWithoutBackup(_markerPath, initialState.InstallationId + "\n");
        return initialState;
    }

    public TrustStateLoadResult LoadExisting(EmbeddedTrustFloors floors)
    {
        Directory.CreateDirectory(_directory);
        using var _ = AcquireLock();
        return LoadExistingUnderLock(floors, repairPrimary: true);
    }

    public TrustStateLoadResult LoadExistingForForwardUpgrade()
    {
        Directory.CreateDirectory(_directory);
        using var _ = AcquireLock();
        // Loads against structural floors only, so a state below the current embedded floors is
        // still returned.
        return LoadExistingUnderLock(StructuralFloors, repairPrimary: true);
    }

    /// <summary>
    /// Atomically persists a verified advance before any repair side effect.
    /// The last-known-good backup changes only after the candidate is durable.
    /// </summary>
    public TrustState AcceptBeforeRepair(
        TrustState candidate,
        EmbeddedTrustFloors floors)
    {
        Directory.CreateDirectory(_directory);
        using var _ = AcquireLock();
        // Loading first may rewrite the primary from the backup, so the transition is checked
        // against the authoritative state.
        var current = LoadExistingUnderLock(floors, repairPrimary: true).State;
        TrustStatePolicy.ValidateTransition(current, candidate, floors);

        var json = TrustStateJson.Serialize(candidate);
        // The candidate is made durable first, the backup is replaced next and the primary is
        // renamed last. A crash before the backup move leaves the old pair intact, and the
        // leftover candidate is deleted on the next load. A crash after it leaves a newer backup
        // that the next load promotes into the primary.
        WriteCandidate(json);
        WriteAtomicReplacing(_backupPath, json);
        File.Move(_candidatePath, _statePath, overwrite: true);
        return candidate;
    }

    public TrustState AcceptForwardUpgradeBeforeRepair(
        TrustState candidate,
        EmbeddedTrustFloors candidateFloors)
    {
        Directory.CreateDirectory(_directory);
        using var _ = AcquireLock();
        var current = LoadExistingUnderLock(StructuralFloors, repairPrimary: true).State;
        // The current state is checked only against structural floors and the candidate against
        // candidateFloors; the write order matches AcceptBeforeRepair.
        TrustStatePolicy.ValidateForwardUpgrade(current, candidate, candidateFloors);

        var json = TrustStateJson.Serialize(candidate);
        WriteCandidate(json);
        WriteAtomicReplacing(_backupPath, json);
        File.Move(_candidatePath, _statePath, overwrite: true);
        return candidate;
    }

    /// <summary>
    /// The returned FileStream is the lock. FileShare.None keeps any other open of the lock file
    /// out until it is disposed, and that sharing failure is reported as another launcher holding
    /// it. The directory and file-type checks run before the open.
    /// </summary>
    public IDisposable AcquireLock()
    {
        Directory.CreateDirectory(_directory);
        PatchPathPolicy.RequireSafeRoot(_directory, "Trust-state directory");
        EnsureKnownPathsAreRegularFiles();
        try
        {
            return new FileStream(
                _lockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException exception)
        {
            throw new PatchManifestException(
                "Another launcher process holds the trust-state lock.",
                exception);
        }
    }

    private TrustStateLoadResult LoadExistingUnderLock(
        EmbeddedTrustFloors floors,
        bool repairPrimary)
    {
        // Without a marker, any primary, backup or candidate file is reported as an inconsistent
        // store, which is kept apart from a fresh install.
        if (!File.Exists(_markerPath))
        {
            if (File.Exists(_statePath) || File.Exists(_backupPath) || File.Exists(_candidatePath))
            {
                throw new PatchManifestException("Trust-state artifacts exist without an initialization marker.");
            }
            throw new PatchManifestException("Installation is not initialized; explicit first-run creation is required.");
        }

        var installationId = ReadInstallationId();
        // A candidate is never authoritative; one left by a crash is discarded before the copies
        // are read.
        DeleteInterruptedCandidate();

        // Each copy counts as invalid when it is missing, unreadable, malformed, below the floors
        // or bound to another installation ID; the two copies are judged independently.
        var primaryValid = TryReadState(_statePath, installationId, floors, out var primary);
        var backupValid = TryReadState(_backupPath, installationId, floors, out var backup);
        if (!primaryValid && !backupValid)
        {
            throw new PatchManifestException(
                "Initialized trust state is missing or corrupt and no valid backup exists.");
        }

        TrustState authoritative;
        var repairWritten = false;
        if (primaryValid && backupValid)
        {
            // The ordinary ordering is backup -> state.  If a crash interrupted
            // between those two atomic renames, a valid higher-sequence
            // backup is recognized and the primary slot is repaired.
            try
            {
                // The backup is accepted as a valid successor of the primary, which also holds
                // when both are identical. Repair is flagged only when the backup is strictly
                // ahead in either sequence. Example: primary publication 4 and backup 5 with the
                // same key set make the backup authoritative and set repairWritten.
                TrustStatePolicy.ValidateTransition(primary!, backup!, floors);
                authoritative = backup!;
                repairWritten = backup!.PublicationSequence > primary!.PublicationSequence ||
                    backup.KeySetSequence > primary.KeySetSequence;
            }
            catch (PatchManifestException)
            {
                // If the backup cannot follow the primary, the primary must be a valid successor
                // of the backup; otherwise this PatchManifestException propagates and the load
                // fails. The primary then wins without a recovery flag.
                TrustStatePolicy.ValidateTransition(backup!, primary!, floors);
                authoritative = primary!;
            }
        }
        else
        {
            // With one valid copy, that copy wins and a backup-only result marks recovery; a
            // missing or invalid backup is not rewritten here.
            authoritative = primaryValid ? primary! : backup!;
            repairWritten = !primaryValid;
        }

        // The primary is rewritten through the candidate path, and the backup is left as it is.
        if (repairPrimary && (repairWritten || !primaryValid))
        {
            WriteCandidate(TrustStateJson.Serialize(authoritative));
            File.Move(_candidatePath, _statePath, overwrite: true);
        }

        return new TrustStateLoadResult(authoritative, repairWritten);
    }

    private string ReadInstallationId()
    {
        // The marker is written with a trailing newline, which is trimmed before the text must
        // again be a canonical lowercase 'D' GUID. Read failures propagate.
        var text = File.ReadAllText(_markerPath).TrimEnd('\r', '\n');
        if (!Guid.TryParseExact(text, "D", out var parsed) ||
            !string.Equals(text, parsed.ToString("D"), StringComparison.Ordinal))
        {
            throw new PatchManifestException("Trust-state initialization marker is corrupt.");
        }
        return text;
    }

    private static bool TryReadState(
        string path,
        string installationId,
        EmbeddedTrustFloors floors,
        out TrustState? state)
    {
        state = null;
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            // Floors are applied per copy, so a copy below them is treated like a corrupt one
            // instead of failing the load outright.
            var parsed = TrustStateJson.Parse(File.ReadAllText(path));
            TrustStatePolicy.ValidateFloors(parsed, floors);
            if (!string.Equals(parsed.InstallationId, installationId, StringComparison.Ordinal))
            {
                return false;
            }
            state = parsed;
            return true;
        }
        catch (PatchManifestException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// FileMode.Create truncates any existing candidate, and write-through plus Flush(true) put the
    /// bytes on disk before the caller renames the file.
    /// </summary>
    private void WriteCandidate(string contents)
    {
        using var stream = new FileStream(
            _candidatePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            16 * 1024,
            FileOptions.WriteThrough);
        using var writer = new StreamWriter(
            stream,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(contents);
        writer.Flush();
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Used only on first run. File.Move without overwrite throws if the destination already
    /// exists, so existing state is never replaced through this path.
    /// </summary>
    private void WriteAtomicWithoutBackup(string destination, string contents)
    {
        var candidate = destination + ".new";
        // Create overwrites a ".new" left by an interrupted first run, which would otherwise block
        // every retry.
        using (var stream = new FileStream(
            candidate,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.WriteThrough))
        using (var writer = new StreamWriter(
            stream,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            writer.Write(contents);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        File.Move(candidate, destination);
    }

    private void WriteAtomicReplacing(string destination, string contents)
    {
        // A stale '.new' file is deleted first because CreateNew refuses to open over an existing
        // file.
        var candidate = destination + ".new";
        if (File.Exists(candidate))
        {
            File.Delete(candidate);
        }
        using (var stream = new FileStream(
            candidate,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.WriteThrough))
        using (var writer = new StreamWriter(
            stream,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            writer.Write(contents);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        // The destination is replaced only after the new contents have been flushed to disk.
        File.Move(candidate, destination, overwrite: true);
    }

    private void DeleteInterruptedCandidate()
    {
        if (File.Exists(_candidatePath))
        {
            File.Delete(_candidatePath);
        }
    }

    /// <summary>
    /// Only paths that File.Exists reports are checked. An entry carrying the Directory or
    /// ReparsePoint attribute, such as a symbolic link, stops the operation before the lock is
    /// opened.
    /// </summary>
    private void EnsureKnownPathsAreRegularFiles()
    {
        foreach (var path in new[]
        {
            _statePath, _backupPath, _candidatePath, _markerPath, _lockPath,
        })
        {
            if (!File.Exists(path))
            {
                continue;
            }
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new PatchManifestException(
                    $"Trust-state path is not a regular file: '{path}'.");
            }
        }
    }
}

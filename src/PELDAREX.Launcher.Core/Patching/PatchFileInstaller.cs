/*
 * Installs one verified staged patch file into the client tree, and can later undo or commit that
 * install. Install checks both roots and the staged path, then copies the staged file to a
 * transaction-specific candidate in the client tree and verifies it again. It then either swaps
 * the candidate in with File.Replace, keeping a backup, or moves it into place, and returns a
 * PatchInstallation record. Later calls share that record: Rollback restores the backup or deletes
 * the new file and removes directories Install created, while FinalizeBackup deletes the backup,
 * after which rollback of a replaced file can no longer succeed.
 */
using System.Runtime.ExceptionServices;

namespace PELDAREX.Launcher.Core.Patching;

internal sealed class PatchFileInstaller
{
	private const int BufferSize = 131_072;

	public PatchInstallation Install(string clientRoot, string stagingRoot, RepairAction action, string stagedPath, string transactionId)
	{
		ArgumentNullException.ThrowIfNull(action);
		var safeClientRoot = PatchPathPolicy.RequireSafeRoot(clientRoot, "Client root");
		var safeStagingRoot = PatchPathPolicy.RequireSafeRoot(stagingRoot, "Staging root");
		PatchPathPolicy.EnsureDistinctNonOverlappingRoots(safeClientRoot, safeStagingRoot);
		// Reparse-point checks run on both trees for the action's relative path before any path is
		// resolved, and run again after directory creation and after the copy.
		PatchPathPolicy.EnsureNoReparsePoints(safeStagingRoot, action.Path);
		PatchPathPolicy.EnsureNoReparsePoints(safeClientRoot, action.Path);

		var expectedCandidate = PatchPathPolicy.ResolveUnderRoot(safeStagingRoot, action.Path);
		// The caller's staged path must resolve to exactly the location derived from the staging
		// root and action path; the comparison ignores case only on Windows.
		if (!string.Equals(Path.GetFullPath(stagedPath), expectedCandidate, PathComparison))
		{
			throw new PatchManifestException("Staged file does not belong to the transaction staging root.");
		}

		// The staged bytes are checked first, so a bad download fails before anything in the
		// client tree is touched.
		VerifyFile(expectedCandidate, action);
		var destination = PatchPathPolicy.ResolveUnderRoot(safeClientRoot, action.Path);
		var destinationDirectory = Path.GetDirectoryName(destination) ?? throw new PatchManifestException("Patch destination has no parent directory.");
		// Taken before CreateDirectory, so cleanup and Rollback remove only directories this
		// install made.
		var createdDirectories = FindMissingDirectories(safeClientRoot, destinationDirectory);
		var candidate = PatchRecoveryJournal.CandidatePath(safeClientRoot, action.Path, transactionId);
		var backup = PatchRecoveryJournal.BackupPath(safeClientRoot, action.Path, transactionId, false);

		try
		{
			Directory.CreateDirectory(destinationDirectory);
			PatchPathPolicy.EnsureNoReparsePoints(safeClientRoot, action.Path);
			// The copy is checked again because the bytes that end up in the client tree, not the
			// staged ones, are what gets swapped in.
			CopyCandidateAndFlush(expectedCandidate, candidate);
			VerifyFile(candidate, action);
			PatchPathPolicy.EnsureNoReparsePoints(safeClientRoot, action.Path);

			if (File.Exists(destination))
			{
				// Puts the candidate in place of the existing file and keeps the old content at
				// the backup path for Rollback; the final true ignores metadata merge errors.
				File.Replace(candidate, destination, backup, true);
				return new PatchInstallation(action, destination, backup, true, createdDirectories);
			}

			// With overwrite false, the move throws if a file appeared at the destination after
			// the existence check.
			File.Move(candidate, destination, false);
			return new PatchInstallation(action, destination, null, false, createdDirectories);
		}
		catch (Exception exception)
		{
			// The candidate and new directories are removed on any failure. The original exception
			// is rethrown with its stack, or it leads an AggregateException if cleanup also
			// failed.
			var cleanupFailures = new List<Exception>();
			TryDeleteFile(candidate, cleanupFailures);
			TryDeleteCreatedDirectories(createdDirectories, cleanupFailures);
			if (cleanupFailures.Count > 0)
			{
				throw new AggregateException($"Installation failed for '{action.Path}' and temporary cleanup was incomplete.", cleanupFailures.Prepend(exception));
			}

			ExceptionDispatchInfo.Capture(exception).Throw();
			// Never reached, because Throw always throws; the statement lets the catch block end
			// in a throw.
			throw;
		}
	}

	/// <summary>
	/// Commits an install by deleting its backup and returns a copy whose BackupPath is null; a
	/// backup that is already gone is not an error.
	/// </summary>
	public static PatchInstallation FinalizeBackup(PatchInstallation installation)
	{
		ArgumentNullException.ThrowIfNull(installation);
		if (!string.IsNullOrWhiteSpace(installation.BackupPath) && File.Exists(installation.BackupPath))
		{
			File.Delete(installation.BackupPath);
		}

		return installation with { BackupPath = null };
	}

	/// <summary>
	/// A replaced file is restored from the backup, by Replace if the destination exists or Move if
	/// not. A newly added file is deleted only while its hash still matches, so a file changed
	/// since install is left alone. Created directories are removed even if the file step failed; a
	/// single failure is rethrown as is, and several become an AggregateException.
	/// </summary>
	public static void Rollback(PatchInstallation installation)
	{
		ArgumentNullException.ThrowIfNull(installation);
		var failures = new List<Exception>();
		try
		{
			if (installation.OriginallyExisted)
			{
				if (string.IsNullOrWhiteSpace(installation.BackupPath) || !File.Exists(installation.BackupPath))
				{
					throw new PatchManifestException($"Rollback backup is unavailable for '{installation.Action.Path}'.");
				}

				if (File.Exists(installation.DestinationPath))
				{
					File.Replace(installation.BackupPath, installation.DestinationPath, null, true);
				}
				else
				{
					File.Move(installation.BackupPath, installation.DestinationPath, false);
				}
			}
			else if (File.Exists(installation.DestinationPath))
			{
				if (!MatchesExpectedHash(installation.DestinationPath, installation.Action))
				{
					throw new PatchManifestException($"Rollback refused to delete '{installation.Action.Path}' because it no longer matches the transaction-installed file.");
				}

				File.Delete(installation.DestinationPath);
			}
		}
		catch (Exception exception)
		{
			failures.Add(exception);
		}

		TryDeleteCreatedDirectories(installation.CreatedDirectories, failures);
		if (failures.Count == 1)
		{
			ExceptionDispatchInfo.Capture(failures[0]).Throw();
		}

		if (failures.Count > 1)
		{
			throw new AggregateException($"Rollback was incomplete for '{installation.Action.Path}'.", failures);
		}
	}

	/// <summary>
	/// Climbs from the target directory to the first existing ancestor and refuses to leave the
	/// client root. Example: with root /game and /game/a/b missing, it pushes b, then a, and
	/// ToArray yields [a, b], outermost first.
	/// </summary>
	private static IReadOnlyList<string> FindMissingDirectories(string clientRoot, string destinationDirectory)
	{
		var missing = new Stack<string>();
		var current = destinationDirectory;
		// The added separator stops a sibling such as /game2 from matching the /game prefix.
		var rootPrefix = Path.TrimEndingDirectorySeparator(clientRoot) + Path.DirectorySeparatorChar;
		while (!Directory.Exists(current))
		{
			if (!current.StartsWith(rootPrefix, PathComparison))
			{
				throw new PatchManifestException("Patch destination directory escapes the client root.");
			}

			missing.Push(current);
			current = Path.GetDirectoryName(current) ?? throw new PatchManifestException("Patch destination directory has no parent.");
		}

		return missing.ToArray();
	}

	private static void CopyCandidateAndFlush(string source, string destination)
	{
		using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
		// CreateNew makes the copy fail if a candidate already exists. WriteThrough and
		// Flush(true) push the bytes to disk before the file is swapped in.
		using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, FileOptions.WriteThrough | FileOptions.SequentialScan);
		input.CopyTo(output, BufferSize);
		output.Flush(true);
	}

	private static void TryDeleteFile(string path, ICollection<Exception> failures)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (Exception exception)
		{
			failures.Add(exception);
		}
	}

	private static void TryDeleteCreatedDirectories(IEnumerable<string> directories, ICollection<Exception> failures)
	{
		// Reversed so the deepest directory goes first; the non-recursive Delete fails on any
		// directory that still holds entries, and that error is collected.
		foreach (var directory in directories.Reverse())
		{
			try
			{
				if (Directory.Exists(directory))
				{
					Directory.Delete(directory, false);
				}
			}
			catch (Exception exception)
			{
				failures.Add(exception);
			}
		}
	}

	private static void VerifyFile(string path, RepairAction action)
	{
		if (!File.Exists(path))
		{
			throw new FileNotFoundException("Verified staged file is missing.", path);
		}

		var observedLength = new FileInfo(path).Length;
		// Short-circuiting means a file of the wrong length is rejected without being hashed.
		if (observedLength != action.DownloadSize || !MatchesExpectedHash(path, action))
		{
			throw new PatchManifestException($"File '{action.Path}' failed its expected size or SHA-256 verification.");
		}
	}

	private static bool MatchesExpectedHash(string path, RepairAction action)
	{
		using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
		// The hex is lowercased to match the only form the validator accepts, then compared
		// exactly.
		return string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(input)).ToLowerInvariant(), action.ExpectedSha256, StringComparison.Ordinal);
	}

	private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}

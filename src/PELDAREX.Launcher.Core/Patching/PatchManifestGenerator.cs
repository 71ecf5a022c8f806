/*
 * Builds a validated manifest from a local client tree. It requires the base URL to be absolute
 * HTTPS without credentials or fragment, then walks the tree and stops on any symbolic link or
 * reparse point. Each file is hashed with SHA-256, and its relative path becomes a forward-slash
 * manifest path and an escaped download URL under the base. Entries are sorted by ordinal path, so
 * the output does not depend on enumeration order, and the result is validated before it is
 * returned.
 */
using System.Security.Cryptography;

namespace PELDAREX.Launcher.Core.Patching;

public sealed class PatchManifestGenerator
{
	public async Task<PatchManifest> GenerateAsync(string clientRoot, Uri baseUri, string release, CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(clientRoot);
		ArgumentNullException.ThrowIfNull(baseUri);
		if (!baseUri.IsAbsoluteUri || baseUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(baseUri.UserInfo) || !string.IsNullOrEmpty(baseUri.Fragment))
		{
			throw new PatchManifestException("Patch base URL must be absolute HTTPS without credentials or a fragment.");
		}

		var root = Path.GetFullPath(clientRoot);
		if (!Directory.Exists(root))
		{
			throw new DirectoryNotFoundException($"Client root does not exist: '{root}'.");
		}
		PatchPathPolicy.EnsureNoReparsePoints(root, "manifest-root-check");

		var entries = new List<PatchFileEntry>();
		foreach (var file in EnumerateFilesWithoutReparsePoints(root))
		{
			cancellationToken.ThrowIfCancellationRequested();
			var relativePath = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
			PatchPathPolicy.EnsureNoReparsePoints(root, relativePath);
			var info = new FileInfo(file);
			await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
			var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
			// Each segment is escaped on its own so slashes stay separators: data/my file.pak
			// becomes data/my%20file.pak.
			var escapedPath = string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString));
			entries.Add(new PatchFileEntry(relativePath, info.Length, hash, new Uri(EnsureTrailingSlash(baseUri), escapedPath)));
		}

		var manifest = new PatchManifest(PatchManifestJson.SupportedSchemaVersion, release, entries.OrderBy(entry => entry.Path, StringComparer.Ordinal).ToArray());
		PatchManifestValidator.Validate(manifest);
		return manifest;
	}

	private static Uri EnsureTrailingSlash(Uri uri)
	{
		return uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? uri : new Uri(uri.AbsoluteUri + "/");
	}

	/// <summary>
	/// Depth-first walk with an explicit stack. It throws on the first linked directory or file
	/// rather than skipping it, so no link is ever descended into or yielded.
	/// </summary>
	private static IEnumerable<string> EnumerateFilesWithoutReparsePoints(string root)
	{
		var pending = new Stack<string>();
		pending.Push(root);
		while (pending.Count > 0)
		{
			var directory = pending.Pop();
			foreach (var child in Directory.EnumerateDirectories(directory))
			{
				if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
				{
					throw new PatchManifestException($"Manifest generation encountered a symbolic link or reparse point: '{child}'.");
				}
				pending.Push(child);
			}
			foreach (var file in Directory.EnumerateFiles(directory))
			{
				if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
				{
					throw new PatchManifestException($"Manifest generation encountered a symbolic link or reparse point: '{file}'.");
				}
				yield return file;
			}
		}
	}
}

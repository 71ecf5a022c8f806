/*
 * Persists launcher settings as a small JSON object, keeping a primary file and a recovery copy
 * under the application-data root. Load tries the primary, then the recovery copy (re-saving from
 * it), and throws only when a file exists but neither one is accepted. Save checks the client root
 * with PatchPathPolicy and writes identical bytes to both files. Each file is written to a ".new"
 * file and then moved over its target. TryLoad accepts only an object with exactly the three
 * fields that Serialize writes.
 */
using System.Text.Json;
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.Core.Launcher;

public sealed class LauncherSettingsStore
{
    private readonly string _directory;
    private readonly string _path;
    private readonly string _backupPath;

    /// <summary>
    /// Throws for a null, blank or relative root, so a relative value such as "data" never decides
    /// where settings land.
    /// </summary>
    public LauncherSettingsStore(string applicationDataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDataRoot);
        if (!Path.IsPathFullyQualified(applicationDataRoot))
        {
            throw new ArgumentException("Application-data root must be absolute.", nameof(applicationDataRoot));
        }

        // The path is fully resolved once here, so every later path is under
        // <root>/PELDAREX/Launcher.
        _directory = Path.Combine(Path.GetFullPath(applicationDataRoot), "PELDAREX", "Launcher");
        _path = Path.Combine(_directory, "settings-v1.json");
        _backupPath = _path + ".bak";
    }
    public string SettingsPath => _path;
    public LauncherSettings Load()
    {
        // A valid primary wins and the recovery copy is not read or rewritten.
        if (TryLoad(_path, out LauncherSettings? settings)) return settings!;
        if (TryLoad(_backupPath, out settings))
        {
            // Rewrites the primary from the recovery copy so the next Load succeeds on the first
            // try; any exception from Save propagates to the caller.
            Save(settings!);
            return settings!;
        }
        // Telling "no file yet" apart from "files present but rejected" keeps a damaged file from
        // being treated as a first run.
        if (File.Exists(_path) || File.Exists(_backupPath))
        {
            throw new PatchManifestException("Launcher settings and their recovery copy are invalid.");
        }
        // With neither file present this returns null despite the non-nullable return type, so
        // callers must handle null as "no settings saved".
        return null!;
    }
    public void Save(LauncherSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A copy is made only when a root is present; a null root is stored as JSON null.
        var normalized = settings.ClientRoot is null ? settings : settings with { ClientRoot = PatchPathPolicy.RequireSafeRoot(settings.ClientRoot, "Client root") };
        Directory.CreateDirectory(_directory);
        byte[] bytes = Serialize(normalized);
        // The primary is written before the recovery copy. If the process stops between the two
        // writes, the primary holds the new state and the recovery copy holds the previous one,
        // and both still load.
        WriteAtomic(_path, bytes);
        // The recovery copy is valid for the exact committed state, including the no-root state.
        WriteAtomic(_backupPath, bytes);
    }
    /// <summary>
    /// Writes the fields in a fixed order, for example
    /// {"schemaVersion":1,"clientRoot":null,"reducedMotion":false}.
    /// </summary>
    private static byte[] Serialize(LauncherSettings settings)
    {
        using var stream = new MemoryStream();
        // Disposing the writer flushes it before ToArray, so the returned bytes are complete.
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            json.WriteStartObject();
            json.WriteNumber("schemaVersion", 1);
            if (settings.ClientRoot is null) json.WriteNull("clientRoot"); else json.WriteString("clientRoot", settings.ClientRoot);
            json.WriteBoolean("reducedMotion", settings.ReducedMotion);
            json.WriteEndObject();
        }
        return stream.ToArray();
    }
    /// <summary>
    /// Returns false instead of throwing when the file is missing or rejected. This lets Load fall
    /// back to the recovery copy.
    /// </summary>
    private static bool TryLoad(string path, out LauncherSettings? settings)
    {
        settings = null;
        if (!File.Exists(path)) return false;
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8, AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            string[] names = root.EnumerateObject().Select(static value => value.Name).ToArray();
            // Requires exactly three distinct names: an extra key such as "theme" or a repeated
            // "reducedMotion" rejects the whole file.
            if (names.Length != 3 || names.Distinct(StringComparer.Ordinal).Count() != 3 || !names.Contains("schemaVersion") || !names.Contains("clientRoot") || !names.Contains("reducedMotion")) return false;
            // A non-numeric or non-integer value throws one of the caught exception types, so it
            // is rejected rather than crashing.
            if (root.GetProperty("schemaVersion").GetInt32() != 1) return false;
            string? clientRoot = root.GetProperty("clientRoot").ValueKind == JsonValueKind.Null ? null : root.GetProperty("clientRoot").GetString();
            bool reducedMotion = root.GetProperty("reducedMotion").GetBoolean();
            // The root is checked again on load, so a file edited by hand cannot bring in a root
            // that Save would refuse.
            if (clientRoot is not null) clientRoot = PatchPathPolicy.RequireSafeRoot(clientRoot, "Client root");
            settings = new LauncherSettings(clientRoot, reducedMotion);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException or OverflowException or PatchManifestException) { return false; }
    }
    /// <summary>
    /// Writes through to disk and flushes before the rename, so a reader sees either the old
    /// complete file or the new complete one.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        string temporaryPath = path + ".new";
        using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporaryPath, path, overwrite: true);
    }
}

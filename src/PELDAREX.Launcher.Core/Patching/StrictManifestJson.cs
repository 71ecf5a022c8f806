/*
 * Parses and writes manifest-style JSON under strict rules. Each document is size-capped and
 * scanned for duplicate property names with a low-level reader. It is then deserialized with
 * options that reject comments, trailing commas, unknown members, case-mismatched names and
 * numeric enum values. JSON syntax and mapping errors are rethrown as PatchManifestException
 * naming the document, and Serialize uses the same options, so its output parses back under them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PELDAREX.Launcher.Core.Patching;

internal static class StrictManifestJson
{
    /// <summary>
    /// Counts UTF-16 characters, 67,108,864 of them, and is checked before any UTF-8 conversion or
    /// scan.
    /// </summary>
    public const int MaximumJsonCharacters = 64 * 1024 * 1024;
    public static readonly JsonSerializerOptions Options = CreateOptions();

    public static T Parse<T>(string json, string documentName)
    {
        // Null, empty or whitespace-only input throws ArgumentException rather than
        // PatchManifestException.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        if (json.Length > MaximumJsonCharacters) {
            throw new PatchManifestException(documentName + " JSON exceeds the 64 MiB character limit.");
        }
        RejectDuplicateProperties(json, documentName);
        T? document;
        try {
            document = JsonSerializer.Deserialize<T>(json, Options);
            // A bare JSON null literal deserializes to null and is rejected here.
            if (document is null) {
                throw new PatchManifestException(documentName + " JSON produced no document.");
            }
        } catch (JsonException ex) {
            throw new PatchManifestException(documentName + " JSON is malformed.", ex);
        }
        return document;
    }

    /// <summary>
    /// Output is indented and always ends with a single newline.
    /// </summary>
    public static string Serialize<T>(T document) =>
        JsonSerializer.Serialize(document, Options) + "\n";

    private static JsonSerializerOptions CreateOptions() =>
        new() {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) },
        };

    /// <summary>
    /// Name sets live on a stack, one per open object. Arrays push nothing, so two objects inside
    /// one array each get their own set, while {"a":1,"a":2} fails on the second 'a'.
    /// </summary>
    private static void RejectDuplicateProperties(string json, string documentName)
    {
        try {
            var reader = new Utf8JsonReader(
                System.Text.Encoding.UTF8.GetBytes(json),
                new JsonReaderOptions {
                    CommentHandling = JsonCommentHandling.Disallow,
                    AllowTrailingCommas = false,
                });
            var objectNames = new Stack<HashSet<string>>();
            while (reader.Read()) {
                switch (reader.TokenType) {
                    case JsonTokenType.PropertyName:
                        if (objectNames.Count == 0) {
                            throw new JsonException("Property is outside an object.");
                        }
                        string name = reader.GetString() ?? throw new JsonException("Property name is null.");
                        // Names compare ordinally, so 'a' and 'A' count as different properties.
                        if (!objectNames.Peek().Add(name)) {
                            throw new PatchManifestException(
                                documentName + " JSON contains duplicate property '" + name + "'.");
                        }
                        break;
                    case JsonTokenType.StartObject:
                        objectNames.Push(new HashSet<string>(StringComparer.Ordinal));
                        break;
                    case JsonTokenType.EndObject:
                        if (objectNames.Count == 0) {
                            throw new JsonException("Unexpected object terminator.");
                        }
                        objectNames.Pop();
                        break;
                }
            }
            if (objectNames.Count != 0) {
                throw new JsonException("Object is incomplete.");
            }
        } catch (PatchManifestException) {
            throw;
        } catch (JsonException ex) {
            throw new PatchManifestException(documentName + " JSON is malformed.", ex);
        }
    }
}

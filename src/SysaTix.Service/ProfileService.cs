using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysaTix.Service;

/// <summary>
/// On-disk profile store. Each profile is one JSON file under
/// <c>ProfilesDir</c>: name lives in the filename, settings live inside
/// the file.
///
/// Schema v1:
///   { schemaVersion: 1, name, description, createdAt, settings: {...} }
/// </summary>
public sealed class ProfileService
{
    /// <summary>
    /// Resolves under the machine-wide application data folder, so every user and the service share
    /// one profile set.
    /// </summary>
    public static string ProfilesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SysaTix", "profiles");

    /// <summary>
    /// Maps a profile name to its on-disk filename slug: any character
    /// invalid for filenames is replaced with <c>_</c>. Empty results
    /// degrade to a single <c>_</c>.
    /// </summary>
    public static string SlugOf(string name)
    {
        // Two names that differ only in invalid characters map to the same slug and so overwrite
        // each other's file.
        var bad = Path.GetInvalidFileNameChars();
        // Leading and trailing whitespace is trimmed first, so " A " and "A" share a file.
        var cleaned = string.Concat(name.Trim().Select(c => bad.Contains(c) ? '_' : c));
        // An empty or all-whitespace name becomes "_" so a file name is always produced.
        return string.IsNullOrWhiteSpace(cleaned) ? "_" : cleaned;
    }

    private const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true };

    public IReadOnlyList<ProfileSummary> List()
    {
        // A missing directory lists as empty rather than throwing; only SaveAsync creates it.
        if (!Directory.Exists(ProfilesDir)) return [];
        var summaries = new List<ProfileSummary>();
        foreach (var file in Directory.GetFiles(ProfilesDir, "*.json"))
        {
            try
            {
                using var f = File.OpenRead(file);
                using var doc = JsonDocument.Parse(f);
                var root = doc.RootElement;
                // The display name comes from the envelope when present and falls back to the file
                // name without extension; a JSON null name becomes "".
                var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : Path.GetFileNameWithoutExtension(file);
                var description = root.TryGetProperty("description", out var d) ? d.GetString() : null;
                // Unparseable or non-string createdAt values fall back to the file's creation time
                // in UTC; a stored UTC stamp stays UTC.
                var createdAt = root.TryGetProperty("createdAt", out var c) && c.ValueKind == JsonValueKind.String && DateTime.TryParse(c.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                    ? dt
                    : File.GetCreationTimeUtc(file);
                summaries.Add(new ProfileSummary(name, description, createdAt));
            }
            catch
            {
                /* unparseable file — skip silently */
            }
        }
        // The order is case-insensitive by name, independent of the order the directory returns
        // files in.
        return summaries.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task SaveAsync(string name, SysaTixSettings settings, string? description, CancellationToken ct = default)
    {
        Directory.CreateDirectory(ProfilesDir);
        // Each save writes a new createdAt, so re-saving a profile resets its creation time.
        var envelope = new JsonObject
        {
            ["schemaVersion"] = CurrentSchemaVersion,
            ["name"] = name,
            ["description"] = description,
            ["createdAt"] = DateTime.UtcNow.ToString("o"),
            ["settings"] = JsonSerializer.SerializeToNode(settings, WriteOpts),
        };
        var filePath = Path.Combine(ProfilesDir, SlugOf(name) + ".json");
        // The write replaces any existing file with the same slug without warning.
        await File.WriteAllTextAsync(filePath, envelope.ToJsonString(WriteOpts), ct);
    }

    public SysaTixSettings? Load(string name)
    {
        var filePath = Path.Combine(ProfilesDir, SlugOf(name) + ".json");
        if (!File.Exists(filePath)) return null;
        try
        {
            using var f = File.OpenRead(filePath);
            using var doc = JsonDocument.Parse(f);
            // A file without a settings property loads as null, the same as a missing file.
            if (!doc.RootElement.TryGetProperty("settings", out var settingsEl)) return null;
            return JsonSerializer.Deserialize<SysaTixSettings>(settingsEl);
        }
        catch
        {
            // Parse and deserialize failures are reported as null, so callers cannot tell a
            // corrupt file from a missing one.
            return null;
        }
    }

    public bool Delete(string name)
    {
        var filePath = Path.Combine(ProfilesDir, SlugOf(name) + ".json");
        if (!File.Exists(filePath)) return false;
        File.Delete(filePath);
        return true;
    }

    /// <summary>
    /// Returns the file contents (UTF-8 bytes) wrapped in the envelope,
    /// or null if the profile file is missing or, with redacting options,
    /// cannot be read as a profile envelope. With redacting options the
    /// envelope metadata (schemaVersion, name, description, createdAt) is
    /// preserved verbatim and an <c>exportedAt</c> timestamp is added.
    /// </summary>
    public byte[]? Export(string name, JsonSerializerOptions? redactingOpts)
    {
        var filePath = Path.Combine(ProfilesDir, SlugOf(name) + ".json");
        if (!File.Exists(filePath)) return null;
        // Without redacting options the stored bytes go out unchanged, including any stored
        // secrets.
        if (redactingOpts is null) return File.ReadAllBytes(filePath);

        // Parse the on-disk envelope, extract the inner settings, and
        // re-serialize THOSE through the redacting options before
        // re-wrapping. The envelope metadata (schemaVersion, name,
        // description, createdAt) is preserved verbatim.
        try
        {
            using var f = File.OpenRead(filePath);
            using var doc = JsonDocument.Parse(f);
            var root = doc.RootElement;
            if (!root.TryGetProperty("settings", out var settingsEl))
                return File.ReadAllBytes(filePath);
            // Deserializing and re-serializing drops any settings property SysaTixSettings does
            // not declare.
            var settings = JsonSerializer.Deserialize<SysaTixSettings>(settingsEl);
            if (settings is null) return File.ReadAllBytes(filePath);

            // GetProperty throws when schemaVersion, name or createdAt is absent, which lands in
            // the catch and exports nothing.
            var envelope = new JsonObject
            {
                ["schemaVersion"] = root.GetProperty("schemaVersion").GetInt32(),
                ["name"] = root.GetProperty("name").GetString(),
                ["description"] = root.TryGetProperty("description", out var d) ? d.GetString() : null,
                ["createdAt"] = root.GetProperty("createdAt").GetString(),
                ["exportedAt"] = DateTime.UtcNow.ToString("o"),
                ["settings"] = JsonSerializer.SerializeToNode(settings, redactingOpts),
            };
            return System.Text.Encoding.UTF8.GetBytes(envelope.ToJsonString(WriteOpts));
        }
        catch
        {
            // On any parse/serialize failure nothing is exported: the raw bytes would carry the
            // secrets unmasked.
            return null;
        }
    }

    public async Task<(bool ok, string? error, string? name)> ImportAsync(string json, CancellationToken ct = default)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A name that is present but not a string, such as a number, is rejected with the same
            // message as a missing one.
            if (!root.TryGetProperty("name", out var nEl) || nEl.ValueKind != JsonValueKind.String)
                return (false, "Profile is missing 'name'.", null);
            if (!root.TryGetProperty("settings", out _))
                return (false, "Profile is missing 'settings'.", null);
            var name = nEl.GetString()!;
            var description = root.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;

            var settings = JsonSerializer.Deserialize<SysaTixSettings>(root.GetProperty("settings"));
            if (settings is null) return (false, "Profile's 'settings' could not be deserialized.", null);

            // The import is stored under the name taken from the payload, replacing any existing
            // profile with that slug.
            await SaveAsync(name, settings, description, ct);
            return (true, null, name);
        }
        catch (Exception ex)
        {
            // Parse and I/O errors are returned as the exception message instead of being thrown.
            return (false, ex.Message, null);
        }
    }
}

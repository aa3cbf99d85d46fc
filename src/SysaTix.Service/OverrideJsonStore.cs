using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysaTix.Service;

/// <summary>
/// Read-modify-write of the operator override file (appsettings.override.json). A missing or
/// empty file starts as <c>{}</c>; the result is written to a temp file and moved over the
/// original, as SettingsMigrator does, so a failure never leaves a half-written file.
/// </summary>
public static class OverrideJsonStore
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    public static async Task PatchAsync(string path, Action<JsonObject> mutate)
    {
        var gate = Locks.GetOrAdd(Path.GetFullPath(path), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            var raw = File.Exists(path) ? await File.ReadAllTextAsync(path) : string.Empty;
            var root = string.IsNullOrWhiteSpace(raw)
                ? new JsonObject()
                : JsonNode.Parse(raw) as JsonObject ?? throw new InvalidDataException($"{path} does not hold a JSON object.");
            mutate(root);

            var tempPath = path + ".writing";
            await File.WriteAllTextAsync(tempPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }
}

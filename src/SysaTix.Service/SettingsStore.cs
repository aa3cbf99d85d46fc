using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace SysaTix.Service;

/// <summary>
/// Saves settings the operator changed: the whole <c>SysaTix</c> section goes into
/// appsettings.override.json, then the configuration is reloaded at once, so every
/// IOptionsMonitor reader sees the new values before the request returns.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions StoreOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IOptionsMonitor<SysaTixSettings> _settings;
    private readonly IConfigurationRoot _config;

    public SettingsStore(IOptionsMonitor<SysaTixSettings> settings, IConfiguration config, string overridePath)
    {
        _settings = settings;
        _config = (IConfigurationRoot)config;
        OverridePath = overridePath;
    }

    public string OverridePath { get; }

    public SysaTixSettings Current => _settings.CurrentValue;

    /// <summary>Saves a copy of the current settings with <paramref name="change"/> applied.</summary>
    public Task<List<string>> UpdateAsync(Action<SysaTixSettings> change)
    {
        var copy = JsonSerializer.Deserialize<SysaTixSettings>(JsonSerializer.Serialize(Current, StoreOpts), StoreOpts)!;
        change(copy);
        return SaveAsync(copy);
    }

    /// <summary>
    /// Keeps the stored secrets where <paramref name="incoming"/> carries the redaction sentinel
    /// (SentinelPreserver), then saves it. Returns the mounts that were deactivated for want of a
    /// stored password.
    /// </summary>
    public async Task<List<string>> SaveAsync(SysaTixSettings incoming)
    {
        var deactivated = SentinelPreserver.Apply(incoming, Current);
        await OverrideJsonStore.PatchAsync(OverridePath, root =>
        {
            var section = JsonSerializer.SerializeToNode(incoming, StoreOpts)!.AsObject();
            section["_schemaVersion"] = SettingsMigrator.CurrentSchemaVersion;
            root["SysaTix"] = section;
        });
        _config.Reload();
        return deactivated;
    }
}

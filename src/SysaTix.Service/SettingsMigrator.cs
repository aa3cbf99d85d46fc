using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysaTix.Service;

/// <summary>
/// One-shot, idempotent migrations on the override config file. For a
/// fresh install with no override.json, every step short-circuits.
///
/// Migrations and target schema version constants live here so the
/// migration logic is reviewable in one place.
/// </summary>
public static class SettingsMigrator
{
    /// <summary>
    /// Target schema version. The migrator writes this literal into
    /// <c>SysaTix._schemaVersion</c> on the first successful run,
    /// so the service never re-runs a finished migration.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// The version key sits inside the SysaTix section, not at the root of the file.
    /// </summary>
    private const string SchemaKey = "_schemaVersion";

    /// <summary>
    /// Reads <paramref name="overridePath"/> if it exists, applies any
    /// pending migrations, and rewrites it atomically with a one-time
    /// <c>.bak</c>. Pure file I/O — does not mutate the running config
    /// services.
    /// </summary>
    public static void RunIfNeeded(string overridePath, Action<string>? log = null)
    {
        // A no-op logger lets the rest of the method call log without null checks.
        log ??= _ => { };

        if (!File.Exists(overridePath))
        {
            // Fresh install — nothing to migrate.
            log($"settings: no override.json at {overridePath} — fresh install, nothing to migrate");
            return;
        }

        JsonObject? root;
        try
        {
            var raw = File.ReadAllText(overridePath);
            if (string.IsNullOrWhiteSpace(raw))
            {
                log("settings: override.json is empty, skipping migration");
                return;
            }
            root = JsonNode.Parse(raw) as JsonObject;
        }
        catch (Exception ex)
        {
            log($"settings: override.json failed to parse ({ex.Message}) — leaving alone");
            return;
        }

        // A root that is not an object, such as an array, is left unchanged.
        if (root is null) return;

        var section = root["SysaTix"] as JsonObject;
        if (section is null) return;

        // A missing version counts as v1; a non-integer value throws here, outside any catch.
        var currentVersion = (section[SchemaKey] as JsonValue)?.GetValue<int>() ?? 1;
        var migrated = false;

        // ── Schema v1 → v2 ──
        // Carries a legacy Station value over to StationName when the
        // latter is unset, then bumps the version literal so the
        // migration doesn't re-run.
        if (currentVersion < 2)
        {
            // GetValue<string> throws when Station is not a JSON string, and this call is not
            // inside a try.
            var legacyStation = (section["Station"] as JsonValue)?.GetValue<string>();
            var stationName = (section["StationName"] as JsonValue)?.GetValue<string>();
            if (string.IsNullOrEmpty(stationName) && !string.IsNullOrEmpty(legacyStation))
            {
                section["StationName"] = legacyStation;
                log($"settings: migrated legacy Station → StationName ({legacyStation})");
                migrated = true;
            }
            // The version is set to 2 even when no Station value was carried over, so the step
            // runs only once.
            section[SchemaKey] = 2;
            migrated = true;
        }

        if (!migrated)
        {
            // Nothing pending — leave the file alone (mtime preserved).
            return;
        }

        // First write: drop a .bak ONCE. Never overwrite, even on
        // subsequent service restarts.
        try
        {
            var backupPath = overridePath + ".bak";
            // Only the first backup is kept, so the .bak holds the pre-migration file.
            if (!File.Exists(backupPath))
            {
                File.Copy(overridePath, backupPath);
            }
        }
        catch (Exception ex)
        {
            log($"settings: backup copy failed ({ex.Message}) — proceeding with migration anyway");
        }

        // Atomic write: serialize to a temp file then move over the original.
        try
        {
            // A temp file followed by a move means a failure partway through leaves the original
            // file intact.
            var tempPath = overridePath + ".migrating";
            File.WriteAllText(tempPath, root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
            // overwrite is needed because the destination always exists at this point.
            File.Move(tempPath, overridePath, overwrite: true);
            log($"settings: schema version → {CurrentSchemaVersion}, override.json written");
        }
        catch (Exception ex)
        {
            log($"settings: failed to write migrated override.json ({ex.Message})");
        }
    }

    /// <summary>
    /// Emits a one-line <c>verify:</c> summary of the effective settings
    /// to the operator log.
    /// </summary>
    public static void LogVerificationSummary(string overridePath, LicenseTier licenseTier, bool processorLicensed, Action<string> log)
    {
        // The summary reads the file on disk, not the running configuration.
        if (!File.Exists(overridePath))
        {
            log($"verify: no override.json — fresh install  license={licenseTier}  processor_licensed={processorLicensed}");
            return;
        }

        try
        {
            var raw = File.ReadAllText(overridePath);
            var root = JsonNode.Parse(raw) as JsonObject;
            var section = root?["SysaTix"] as JsonObject;
            if (section is null)
            {
                log("verify: override.json has no SysaTix section");
                return;
            }

            var ver = (section[SchemaKey] as JsonValue)?.GetValue<int>() ?? 1;
            var station = (section["StationName"] as JsonValue)?.GetValue<string>() ?? "(unset)";
            var mountCount = (section["MountPoints"] as JsonArray)?.Count ?? 0;
            var automationType = (section["Automation"] as JsonObject)?["Type"]?.GetValue<string>() ?? "(unset)";
            var s3 = (section["S3Enabled"] as JsonValue)?.GetValue<bool>() ?? false;
            // These fallbacks match the property defaults in SysaTixSettings, S3Enabled aside.
            var processor = (section["ProcessorEnabled"] as JsonValue)?.GetValue<bool>() ?? true;
            // ApiToken comes from the root Network section, outside SysaTix, and only whether it
            // is present is logged.
            var apiToken = (root?["Network"] as JsonObject)?["ApiToken"]?.GetValue<string>();
            var apiTokenStatus = string.IsNullOrEmpty(apiToken) ? "MISSING" : "present";

            log($"verify: schema=v{ver}  station=\"{station}\"  mounts={mountCount}  automation={automationType}  s3={s3}  processor={processor}  processor_licensed={processorLicensed}  license={licenseTier}  apiToken={apiTokenStatus}");
        }
        catch (Exception ex)
        {
            log($"verify: summary failed ({ex.Message})");
        }
    }
}

/*
 * Looks for an API token in a service settings override file. The first candidate path that
 * exists, parses as JSON and holds a string at Network.ApiToken wins. Missing files, unreadable
 * files and bad JSON are skipped, and null means no candidate matched.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SysaTix.Desktop.Services;

internal static class TokenLoader
{
    public static string? Read()
    {
        // Checked in order: both Program Files folders, then a fixed Linux path.
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         "Streamin' Demon", "appsettings.override.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                         "Streamin' Demon", "appsettings.override.json"),
            "/opt/sysatix/service/appsettings.override.json"
        };

        foreach (var path in candidates)
        {
            if (!File.Exists(path)) continue;
            try
            {
                using var fs = File.OpenRead(path);
                using var doc = JsonDocument.Parse(fs);
                if (doc.RootElement.TryGetProperty("Network", out var network) &&
                    network.TryGetProperty("ApiToken", out var token) &&
                    token.ValueKind == JsonValueKind.String)
                {
                    return token.GetString();
                }
            }
            catch
            {
            }
        }

        return null;
    }
}

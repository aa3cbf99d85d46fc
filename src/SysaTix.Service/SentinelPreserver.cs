namespace SysaTix.Service;

/// <summary>
/// Centralizes sentinel handling: when a JSON payload reports the
/// literal REDACTED sentinel in a secret-bearing field (Settings root or
/// MountPoints[].Pass), the corresponding live value is preserved
/// in-place so an edit-and-cancel never wipes a stored credential.
/// </summary>
public static class SentinelPreserver
{
    /// <summary>
    /// Mutates <paramref name="incoming"/> in-place. Settings-root
    /// sentinels are swapped against the matching <paramref name="current"/>
    /// scalar. Mount passwords are matched by Name (so insert/delete
    /// shifts do not cross wires). For a sentinel Pass with no Name match
    /// (net-new mount), the Pass is blanked AND the mount is deactivated.
    /// The method returns the list of mount Names that had this treatment
    /// applied.
    ///
    /// Edge cases: when <paramref name="incoming"/>.MountPoints is
    /// null, returns an empty list and leaves the field untouched.
    /// When <paramref name="current"/>.MountPoints is null, every
    /// mount whose Pass is a sentinel is treated as net-new.
    /// </summary>
    public static List<string> Apply(SysaTixSettings incoming, SysaTixSettings current)
    {
        // Holds the names of mounts whose Pass was blanked and whose Active was cleared.
        var deactivated = new List<string>();

        // A sentinel means unchanged, so the stored value is copied back; any other value,
        // including null, replaces it.
        if (SensitiveStringConverter.IsSentinel(incoming.S3AccessKey))
            incoming.S3AccessKey = current.S3AccessKey;

        if (SensitiveStringConverter.IsSentinel(incoming.S3SecretKey))
            incoming.S3SecretKey = current.S3SecretKey;

        if (SensitiveStringConverter.IsSentinel(incoming.MetaApiKey))
            incoming.MetaApiKey = current.MetaApiKey;

        if (SensitiveStringConverter.IsSentinel(incoming.LdrApiKey))
            incoming.LdrApiKey = current.LdrApiKey;

        if (SensitiveStringConverter.IsSentinel(incoming.LdrPassword))
            incoming.LdrPassword = current.LdrPassword;

        // The root secrets are already restored at this point, even when the mount list is absent.
        if (incoming.MountPoints is null) return deactivated;

        // If two current mounts share a name, only the first one's Pass is used, and ToDictionary
        // does not throw.
        var currentByName = (current.MountPoints ?? [])
            .GroupBy(m => m.Name)
            .ToDictionary(g => g.Key, g => g.First().Pass);

        // An incoming mount whose Name is null would make TryGetValue throw.
        foreach (var mount in incoming.MountPoints)
        {
            if (!SensitiveStringConverter.IsSentinel(mount.Pass)) continue;
            // A stored Pass that is itself the sentinel is not copied back, so the literal is
            // never kept.
            if (currentByName.TryGetValue(mount.Name, out var preserved) && !SensitiveStringConverter.IsSentinel(preserved))
            {
                mount.Pass = preserved;
            }
            else
            {
                // Net-new mount (no Name match) carrying a sentinel Pass.
                // Don't persist the literal "***REDACTED***" string.
                // Blank the password AND clear Active so the operator has
                // to explicitly enter a real password before re-activating.
                mount.Pass = string.Empty;
                mount.Active = false;
                // A name can appear more than once when several incoming mounts share it.
                deactivated.Add(mount.Name);
            }
        }
        return deactivated;
    }
}

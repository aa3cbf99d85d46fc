using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace SysaTix.Metadata.Listeners;

/// <summary>
/// Schema-agnostic field extractor used by CustomListener.
///
/// Flattens any XML, JSON, or delimited datagram into a flat
/// element-path → value dictionary regardless of the system's native schema.
/// The caller maps generic paths (e.g. "Track/TrackTitle") or extracted values
/// to the normalised card fields via CustomListenerConfig.
/// </summary>
public static class RawFieldExtractor
{
    // ── format detection ──────────────────────────────────────────────────────

    /// <summary>
    /// Sniff the raw string and return the likely source format.
    /// Checks XML first, then JSON, then pipe- or tab-delimited text.
    /// </summary>
    public static CustomParserFormat DetectFormat(string raw)
    {
        // The order matters. A leading '<' wins over any '|' inside XML text, and comma-only text
        // falls through to Raw.
        string trimmed = raw.TrimStart();
        if (trimmed.StartsWith('<'))  return CustomParserFormat.Xml;
        if (trimmed.StartsWith('{') || trimmed.StartsWith('[')) return CustomParserFormat.Json;
        if (trimmed.Contains('|'))   return CustomParserFormat.Delimited;
        if (trimmed.Contains('\t'))  return CustomParserFormat.Delimited;
        return CustomParserFormat.Raw;
    }

    // ── raw sniff ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Flatten all fields from a datagram.
    /// Keys use dot-separated paths for JSON (e.g. "nowPlaying.track.title"),
    /// "&lt;element&gt;" and "element@attribute" for XML,
    /// and positional indices for delimited (e.g. "[0]", "[1]").
    /// </summary>
    public static Dictionary<string, string> SniffAllFields(string raw, CustomParserFormat format)
    {
        return format switch
        {
            CustomParserFormat.Xml       => SniffXml(raw),
            CustomParserFormat.Json      => SniffJson(raw),
            CustomParserFormat.Delimited => SniffDelimited(raw),
            _                            => new Dictionary<string, string> { ["raw"] = raw }
        };
    }

    // ── field extraction ──────────────────────────────────────────────────────

    /// <summary>
    /// Extract the normalised card fields using the configured paths or positions.
    /// Returns null if the format is unsupported or both title and artist are missing.
    /// </summary>
    public static (string Title, string Artist, string Category, string Cart, double DurationMs)?
        ExtractCardFields(string raw, CustomParserFormat format, CustomListenerConfig config)
    {
        string title    = string.Empty;
        string artist   = string.Empty;
        string category = string.Empty;
        string cart     = string.Empty;
        string duration = string.Empty;

        string[]? delimParts = null;

        if (format == CustomParserFormat.Delimited)
        {
            // This split uses the configured delimiter, not the one SniffDelimited guesses.
            delimParts = raw.Split(config.Delimiter);

            title    = GetDelimited(delimParts, config.DelimitedFields, "Title");
            artist   = GetDelimited(delimParts, config.DelimitedFields, "Artist");
            category = GetDelimited(delimParts, config.DelimitedFields, "Category");
            cart     = GetDelimited(delimParts, config.DelimitedFields, "Cart");
            duration = GetDelimited(delimParts, config.DelimitedFields, "Duration");
        }
        else if (format == CustomParserFormat.Xml)
        {
            title    = FindXmlField(raw, config.TitleField);
            artist   = FindXmlField(raw, config.ArtistField);
            category = FindXmlField(raw, config.CategoryField);
            cart     = FindXmlField(raw, config.CartField);
            duration = FindXmlField(raw, config.DurationField);
        }
        else if (format == CustomParserFormat.Json)
        {
            title    = FindJsonField(raw, config.TitleField);
            artist   = FindJsonField(raw, config.ArtistField);
            category = FindJsonField(raw, config.CategoryField);
            cart     = FindJsonField(raw, config.CartField);
            duration = FindJsonField(raw, config.DurationField);
        }
        else
        {
            return null;
        }

        // TypeField is a fallback that is consulted only when the category field came back blank.
        if (string.IsNullOrWhiteSpace(category) && !string.IsNullOrEmpty(config.TypeField))
        {
            if (format is CustomParserFormat.Delimited)
                category = GetDelimited(delimParts!, config.DelimitedFields, config.TypeField);
            else if (format is CustomParserFormat.Json)
                category = FindJsonField(raw, config.TypeField);
            else if (format is CustomParserFormat.Xml)
                category = FindXmlField(raw, config.TypeField);
        }

        // A card needs at least a title or an artist. Category, cart and duration may all be
        // empty.
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(artist))
            return null;

        // Parse duration
        double.TryParse(duration, CultureInfo.InvariantCulture, out double dv);
        // With the Seconds unit, "180.5" gives 180500 ms. Otherwise the value is used as-is.
        double durationMs = config.DurationUnit == DurationUnit.Seconds ? dv * 1000 : dv;

        return (title.Trim(), artist.Trim(), category.Trim(), cart.Trim(), durationMs);
    }

    // ── XML ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// Search all XML elements breadth-first for one whose local name matches fieldName
    /// (case-insensitive) and has a non-blank value. Also checks attributes of every element.
    /// </summary>
    private static string FindXmlField(string raw, string fieldName)
    {
        try
        {
            var doc  = XDocument.Parse(raw);
            var queue = new Queue<XElement>();
            if (doc.Root is not null) queue.Enqueue(doc.Root);

            while (queue.Count > 0)
            {
                var el = queue.Dequeue();

                // The search is breadth-first, so the shallowest match wins. An element's Value
                // includes all descendant text, so a matching parent element returns its
                // children's text joined together.
                if (el.Name.LocalName.Equals(fieldName, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(el.Value))
                    return el.Value.Trim();

                // An attribute match is returned even when blank, unlike the element check above.
                var attr = el.Attributes().FirstOrDefault(
                    a => a.Name.LocalName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                if (attr is not null) return attr.Value.Trim();

                foreach (var child in el.Elements())
                    queue.Enqueue(child);
            }
        }
        catch { }
        return string.Empty;
    }

    private static Dictionary<string, string> SniffXml(string raw)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var doc   = XDocument.Parse(raw);
            var queue = new Queue<XElement>();
            if (doc.Root is not null) queue.Enqueue(doc.Root);

            while (queue.Count > 0)
            {
                var el = queue.Dequeue();

                // Only leaf elements are recorded. Keys ignore case, so a later element with the
                // same local name overwrites an earlier one.
                if (!string.IsNullOrWhiteSpace(el.Value) && !el.HasElements)
                    result[$"<{el.Name.LocalName}>"] = el.Value.Trim();

                // Attribute keys look like "Track@Title". They are recorded even when the element
                // has children.
                foreach (var attr in el.Attributes())
                    result[$"{el.Name.LocalName}@{attr.Name.LocalName}"] = attr.Value;

                foreach (var child in el.Elements())
                    queue.Enqueue(child);
            }
        }
        catch { }
        return result;
    }

    // ── JSON ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Recursively search all JSON objects for a property whose name
    /// matches fieldName (case-insensitive). Returns the first match found,
    /// serialised back to a string.
    /// </summary>
    private static string FindJsonField(string raw, string fieldName)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return SearchJsonElement(doc.RootElement, fieldName) ?? string.Empty;
        }
        catch { }
        return string.Empty;
    }

    private static string? SearchJsonElement(JsonElement el, string fieldName)
    {
        if (el.ValueKind == JsonValueKind.Object)
        {
            // Direct properties are checked before descending, so a match on this object beats one
            // nested inside it.
            foreach (var prop in el.EnumerateObject())
            {
                if (prop.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                    return prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString()
                        : prop.Value.ToString();
            }
            foreach (var prop in el.EnumerateObject())
            {
                var result = SearchJsonElement(prop.Value, fieldName);
                if (result is not null) return result;
            }
        }
        else if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                var result = SearchJsonElement(item, fieldName);
                if (result is not null) return result;
            }
        }
        return null;
    }

    private static Dictionary<string, string> SniffJson(string raw)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            FlattenJson(doc.RootElement, string.Empty, result);
        }
        catch { }
        return result;
    }

    private static void FlattenJson(JsonElement el, string path,
                                    Dictionary<string, string> result)
    {
        if (el.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in el.EnumerateObject())
            {
                // This builds paths such as "nowPlaying.track.title". Array items become
                // "items[0].title".
                string childPath = string.IsNullOrEmpty(path) ? prop.Name : $"{path}.{prop.Name}";
                FlattenJson(prop.Value, childPath, result);
            }
        }
        else if (el.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            foreach (var item in el.EnumerateArray())
                FlattenJson(item, $"{path}[{i++}]", result);
        }
        else if (!string.IsNullOrEmpty(path))
        {
            result[path] = el.ToString();
        }
    }

    // ── delimited ─────────────────────────────────────────────────────────────

    private static string GetDelimited(string[] parts, List<string>? fieldOrder, string fieldName)
    {
        // The item's position in fieldOrder is its column index. For example, ["Artist","Title"]
        // reads Title from parts[1]. Without a field order no column is named.
        int idx = fieldOrder?.FindIndex(f =>
            f.Equals(fieldName, StringComparison.OrdinalIgnoreCase)) ?? -1;
        // A name that is not configured, or a column beyond the end of the line, gives "".
        if (idx < 0 || idx >= parts.Length) return string.Empty;
        return parts[idx].Trim();
    }

    private static Dictionary<string, string> SniffDelimited(string raw)
    {
        var result = new Dictionary<string, string>();
        // The separator is whichever of '|', tab or ',' appears most often. Ties go to the earlier
        // one, since the ordering is stable. Text with no separator splits on '|' into a single
        // "[0]" entry.
        char sep = new[] { '|', '\t', ',' }
            .OrderByDescending(d => raw.Count(c => c == d))
            .First();
        var parts = raw.Split(sep);
        for (int i = 0; i < parts.Length; i++)
            result[$"[{i}]"] = parts[i].Trim();
        return result;
    }

    // ── system identification ─────────────────────────────────────────────────

    public record SystemMatch(string System, float Confidence, string Evidence);

    /// <summary>
    /// Each signature scores the fraction of its signals found, and the highest wins.
    /// </summary>
    public static SystemMatch IdentifySystem(
        Dictionary<string, string> sniffedFields,
        CustomParserFormat format)
    {
        // Normalise keys to lowercase for matching
        var keys = sniffedFields.Keys
            .Select(k => k.ToLowerInvariant().Trim('<', '>'))
            .ToHashSet();

        // Score each signature: how many of its signal keys are present
        var scores = new List<(string name, float confidence, string evidence)>();

        // WideOrbit FAAI — XML root element, distinctive child names
        {
            string[] signals = ["scheduleevent", "eventtype", "cartnum", "woafr"];
            float s = Score(keys, signals);
            scores.Add(("WideOrbit", s, "ScheduleEvent/EventType/CartNum"));
        }

        // RadioBOSS — NowPlaying element
        {
            string[] signals = ["nowplaying", "tracktitle", "songtitle", "radioboss"];
            float s = Score(keys, signals);
            scores.Add(("RadioBoss", s, "NowPlaying/TrackTitle"));
        }

        // NexGen — program/now_playing structure
        {
            string[] signals = ["now_playing", "nexgen", "songid", "program"];
            float s = Score(keys, signals);
            scores.Add(("RCS NexGen", s, "now_playing/program"));
        }

        // Zetta — zetta element or eventstart
        {
            string[] signals = ["zetta", "eventstart", "songdbid", "catalogueid"];
            float s = Score(keys, signals);
            scores.Add(("RCS Zetta", s, "zetta/eventstart"));
        }

        // Rivendell — specific field names
        {
            string[] signals = ["cart_number", "group_name", "isrc", "rivendell"];
            float s = Score(keys, signals);
            scores.Add(("Rivendell", s, "cart_number/group_name"));
        }

        // Maestro — network-delivered presentation
        {
            // This shares "nowplaying" with RadioBoss. On an equal score RadioBoss wins because it
            // was added first.
            string[] signals = ["nowplaying", "songname", "artistname", "maestro"];
            float s = Score(keys, signals);
            scores.Add(("Maestro", s, "NowPlaying/songname"));
        }

        // iMediaTouch — stackposition / ontimestring
        {
            string[] signals = ["stackposition", "imediatouch", "ontimestring"];
            float s = Score(keys, signals);
            scores.Add(("iMediaTouch", s, "stackposition"));
        }

        // AudioVault — playlistentry
        {
            string[] signals = ["playlistentry", "audiovault", "cutnumber", "cutname"];
            float s = Score(keys, signals);
            scores.Add(("AudioVault", s, "playlistentry/cutnumber"));
        }

        // ENCO DAD — any delimited datagram
        scores.Add(("ENCO DAD",
            format is CustomParserFormat.Delimited ? 0.6f : 0f,
            "pipe-delimited"));

        // FAAI — delimited datagram with positional fields
        scores.Add(("FAAI",
            format is CustomParserFormat.Delimited && keys.Any(k => k == "[0]") ? 0.5f : 0f,
            "pipe-delimited FAAI order"));

        // The ordering is stable, so ties go to the signature added first.
        var best = scores.OrderByDescending(s => s.confidence).First();
        // Scores below 0.1 mean not one signal matched. The 0.99 cap means a full match is never
        // reported as certain.
        return best.confidence < 0.1f
            ? new SystemMatch("Unknown", 0f, "no matching signatures found")
            : new SystemMatch(best.name, Math.Min(best.confidence, 0.99f), best.evidence);
    }

    private static float Score(HashSet<string> keys, string[] signals)
    {
        // Matching is by substring, so "songtitle" also hits "tracktitle"-style keys containing
        // it. For example, 2 of 4 signals gives 0.5.
        int hits = signals.Count(s => keys.Any(k => k.Contains(s)));
        return signals.Length > 0 ? (float)hits / signals.Length : 0f;
    }

    // ── field mapping suggestions ─────────────────────────────────────────────

    /// <summary>
    /// Generate a suggested CustomListenerConfig JSON block with
    /// field mappings based on the sniffed field names.
    /// </summary>
    public static string SuggestConfig(
        CustomParserFormat format,
        Dictionary<string, string> sniffedFields,
        CustomListenerConfig currentConfig)
    {
        // Look for common title/artist/category patterns in sniffed fields
        string[] titleCandidates    = ["title", "songtitle", "tracktitle", "track", "name"];
        // In each list, the earlier candidates take priority in FindBest.
        string[] artistCandidates   = ["artist", "artistname", "performer", "author"];
        string[] categoryCandidates = ["category", "cat", "type", "group", "group_name", "groupname", "mediatype", "media_type"];
        string[] cartCandidates     = ["cart", "cutid", "cut", "id", "cart_number", "cartnumber", "audionum"];
        string[] durationCandidates = ["duration", "length", "activeduration", "runtime", "run_time"];

        string title    = FindBest(sniffedFields, titleCandidates);
        string artist   = FindBest(sniffedFields, artistCandidates);
        string category = FindBest(sniffedFields, categoryCandidates);
        string cart     = FindBest(sniffedFields, cartCandidates);
        string duration = FindBest(sniffedFields, durationCandidates);

        // Backslashes in the file path are doubled so the emitted JSON string stays valid.
        string modeLines = currentConfig.Mode switch
        {
            CustomSourceMode.File => $"\"Mode\": \"File\",\n  \"FilePath\": \"{currentConfig.FilePath?.Replace("\\", "\\\\")}\"",
            CustomSourceMode.TcpClient => $"\"Mode\": \"TcpClient\",\n  \"Host\": \"{currentConfig.Host}\",\n  \"Port\": {currentConfig.Port}",
            CustomSourceMode.Udp => $"\"Mode\": \"Udp\",\n  \"Port\": {currentConfig.Port}",
            _ => $"\"Mode\": \"TcpServer\",\n  \"Port\": {currentConfig.Port}"
        };

        // The first five sniffed keys, in dictionary order, are labelled with the chosen title,
        // artist, category, cart and duration names. Every later column becomes "Skip". The
        // delimiter is written as a JSON string, so a tab comes out as "\t".
        string delimited = format is CustomParserFormat.Delimited
            ? $",\n  \"Delimiter\": {JsonSerializer.Serialize(currentConfig.Delimiter)},\n  \"DelimitedFields\": [{string.Join(", ", sniffedFields.Keys.Select((k, i) => $"\"{(i < 5 ? new[]{title,artist,category,cart,duration}[i] : "Skip")}\""))}]"
            : string.Empty;

        // DurationUnit is always emitted as Milliseconds, whatever the sniffed data looks like.
        return $$"""
        {
          "Custom": {
            {{modeLines}},
            "Format": "{{format}}",
            "TitleField":    "{{title}}",
            "ArtistField":   "{{artist}}",
            "CategoryField": "{{category}}",
            "CartField":     "{{cart}}",
            "DurationField": "{{duration}}",
            "DurationUnit":  "Milliseconds",
            "SniffOnly": false{{delimited}}
          }
        }
        """;
    }

    private static string FindBest(Dictionary<string, string> fields, string[] candidates)
    {
        foreach (string candidate in candidates)
        {
            var match = fields.Keys.FirstOrDefault(k =>
            {
                // Match on last segment (handles attribute suffix and dot-paths)
                var parts = k.TrimStart('<').TrimEnd('>').Split('@');
                string last = parts[^1].Split('.')[^1];
                // Candidates are lowercase, so the key segment is lowered before comparing.
                return last.ToLowerInvariant() == candidate;
            });
            if (match is not null)
            {
                // Return the element/attribute name stripped of delimiters for config readability
                var parts = match.Split('@');
                // This returns the original casing of the matched name so the suggested config
                // reads naturally.
                return parts[^1].Split('.')[^1].Split('>')[0].TrimStart('<');
            }
        }
        // When nothing matches, the first candidate is suggested. Delimited keys like "[0]" never
        // match and always end up here.
        return candidates[0]; // best guess
    }
}

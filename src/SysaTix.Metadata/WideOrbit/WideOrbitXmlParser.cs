/*
 * Turns one XML packet into records. Each child of the root element becomes a record, and if none
 * qualify, the root element itself is tried, so both a wrapped list and a single bare record are
 * accepted. Malformed XML is logged and gives an empty list instead of throwing, so the listener
 * can keep reading from the connection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace SysaTix.Metadata.WideOrbit;

/// <summary>
/// Parses a raw WOMS SS32 XML packet into a list of WideOrbitRecords.
/// </summary>
public sealed class WideOrbitXmlParser
{
    private readonly ILogger<WideOrbitXmlParser> _logger;

    public WideOrbitXmlParser(ILogger<WideOrbitXmlParser> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Parse a complete SS32 XML payload.
    /// Returns empty list if XML is malformed.
    /// </summary>
    public IReadOnlyList<WideOrbitRecord> Parse(string xml)
    {
        var records = new List<WideOrbitRecord>();

        try
        {
            var doc = XDocument.Parse(xml);

            var elements = doc.Root?.Elements()
                ?? Enumerable.Empty<XElement>();

            foreach (var el in elements)
            {
                var record = ParseElement(el);
                if (record is not null)
                    records.Add(record);
            }

            if (records.Count == 0)
            {
                // Try the root element itself
                var root = doc.Root;
                if (root is not null)
                {
                    var r = ParseElement(root);
                    if (r is not null) records.Add(r);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse WideOrbit XML.");
        }

        return records;
    }

    private WideOrbitRecord? ParseElement(XElement? el)
    {
        if (el is null) return null;

        string Get(string name)
        {
            // A child element takes precedence over an attribute of the same name even when the
            // child is empty, so an empty title element returns "" without the attribute being
            // read; the attribute is used only when no such child exists.
            var child = el.Element(name)?.Value?.Trim();
            if (child is not null) return child;

            // Also check attribute
            return el.Attribute(name)?.Value?.Trim() ?? string.Empty;
        }

        // A record needs either a category or a media_type, and an element with neither, such as a
        // wrapper element, is skipped.
        var category = Get("category");
        var mediaType = Get("media_type");

        // Skip elements with no meaningful content
        if (string.IsNullOrEmpty(category) && string.IsNullOrEmpty(mediaType))
            return null;

        // An empty or absent duration is stored as "20000", the same default the record type uses.
        return new WideOrbitRecord
        {
            SchedTime  = Get("sched_time"),
            AirTime    = Get("air_time"),
            StackPos   = Get("stack_pos"),
            Title      = Get("title"),
            Artist     = Get("artist"),
            Album      = Get("album"),
            Trivia     = Get("trivia"),
            Category   = category,
            Cart       = Get("cart"),
            Intro      = Get("intro"),
            End        = Get("end"),
            Station    = Get("station"),
            DurationMs = string.IsNullOrEmpty(Get("duration")) ? "20000" : Get("duration"),
            MediaType  = mediaType,
            Label      = Get("label"),
            Publisher  = Get("publisher"),
        };
    }
}

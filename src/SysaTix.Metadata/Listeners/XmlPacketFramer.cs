namespace SysaTix.Metadata.Listeners;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Extracts one complete XML packet from a TCP stream buffer using any combination of:
/// <list type="bullet">
///   <item>Null-byte (<c>\0</c>) terminator -- the classic WOSS / StationPlaylist style.</item>
///   <item>Matched root element close tag -- handles nested elements and attributes correctly.</item>
/// </list>
/// Null-terminated packets are checked first.
/// </summary>
public static class XmlPacketFramer
{
    public static bool TryExtract(StringBuilder buffer, out string packet)
    {
        // Null-strip path (PCAV WOSS Link, StationPlaylist igloo, Zetta Digital).
        string snapshot;
        while (true)
        {
            snapshot = buffer.ToString();
            int nullIdx = snapshot.IndexOf('\0');
            if (nullIdx < 0) { break; }

            string nullPacket = snapshot[..nullIdx].Trim();
            buffer.Remove(0, nullIdx + 1);
            if (nullPacket.Length > 0)
            {
                packet = nullPacket;
                return true;
            }
            // Discard bare null bytes (some servers send a leading null on connect).
        }

        // Root-element path (SDI ThinkAir Myna Igloo and other servers that omit the terminator).
        int start = 0;
        while (start < snapshot.Length && char.IsWhiteSpace(snapshot[start])) { start++; }

        if (start >= snapshot.Length || snapshot[start] != '<' ||
            !TryFindRootEnd(snapshot, start, out int end))
        {
            packet = string.Empty;
            return false;
        }

        packet = snapshot.Substring(start, end + 1 - start);
        buffer.Remove(0, end + 1);
        return true;
    }

    /// <summary>
    /// Scans forward from <paramref name="start"/> to find the index of the last character
    /// of the first complete XML element. Handles nested same-name elements and self-closing
    /// tags, and skips XML declarations, comments and DOCTYPE sections before the root.
    /// </summary>
    private static bool TryFindRootEnd(string s, int start, out int end)
    {
        end = -1;

        // Skip XML declaration (<?...?>) and comments (<!--...-->) before the root.
        int i = start;
        while (i < s.Length)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) { i++; }
            if (i >= s.Length) { return false; }

            string? terminator =
                s.AsSpan(i).StartsWith("<?")   ? "?>" :
                s.AsSpan(i).StartsWith("<!--") ? "-->" :
                s.AsSpan(i).StartsWith("<!")   ? ">" :  // DOCTYPE, CDATA at root
                null;

            if (terminator is null) { break; }

            int junkEnd = s.IndexOf(terminator, i + 2, StringComparison.Ordinal);
            if (junkEnd < 0) { return false; }
            i = junkEnd + terminator.Length;
        }

        if (i >= s.Length || s[i] != '<') { return false; }

        // Extract the root element name.
        int nameEnd = i + 1;
        while (nameEnd < s.Length && !char.IsWhiteSpace(s[nameEnd]) && s[nameEnd] != '>' && s[nameEnd] != '/')
        {
            nameEnd++;
        }
        if (nameEnd >= s.Length || nameEnd == i + 1) { return false; }

        string rootName = s[(i + 1)..nameEnd];

        // Find close of the opening tag and check for self-closing (/>).
        int tagClose = s.IndexOf('>', nameEnd);
        if (tagClose < 0) { return false; }
        if (s[tagClose - 1] == '/')
        {
            end = tagClose;
            return true;
        }

        // Scan for matching </rootName> or nested <rootName ...> pairs.
        // The regex matches both open tags (any attributes, may be self-closing) and close tags.
        // A lookahead after rootName prevents matching <rootNameExtra>.
        var regex = new Regex(
            $"<(/?){Regex.Escape(rootName)}(?=[\\s/>])[^>]*?(/?)>",
            RegexOptions.CultureInvariant);

        int depth = 1;
        for (Match m = regex.Match(s, tagClose + 1); m.Success; m = m.NextMatch())
        {
            if (m.Groups[1].Value == "/")      { depth--; }
            else if (m.Groups[2].Value != "/") { depth++; }

            if (depth == 0)
            {
                end = m.Index + m.Length - 1;
                return true;
            }
        }

        return false;
    }
}

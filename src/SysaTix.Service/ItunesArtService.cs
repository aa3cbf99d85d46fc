using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SysaTix.Service;

/// <summary>
/// Looks up album art for a title/artist via Apple's iTunes Search API and returns the
/// artwork URL scaled up to 600x600. Results, including misses, are cached in-memory.
/// </summary>
public sealed class ItunesArtService
{
	private readonly ILogger<ItunesArtService> _logger;
	private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };
	private readonly Dictionary<string, string?> _cache = new(StringComparer.OrdinalIgnoreCase);

	public ItunesArtService(ILogger<ItunesArtService> logger)
	{
		_logger = logger;
	}

	/// <summary>iTunes artwork for title+artist, or null when there is no match.</summary>
	public async Task<string?> LookupAsync(string title, string? artist, CancellationToken ct)
	{
		if (string.IsNullOrWhiteSpace(title)) return null;
		// The NUL separator keeps title and artist apart in the key, so "a b"+"c" and "a"+"b c"
		// stay distinct. A null artist gives the same key as an empty one.
		string key = title.ToLowerInvariant() + "\0" + (artist ?? "").ToLowerInvariant();
		if (_cache.TryGetValue(key, out string? hit)) return hit;

		// A null artist concatenates as empty, and Trim drops the leading space, leaving just the
		// title.
		string term = Uri.EscapeDataString((artist + " " + title).Trim());
		string url = $"https://itunes.apple.com/search?term={term}&entity=song&media=music&limit=5";
		try
		{
			using HttpResponseMessage resp = await _http.GetAsync(url, ct);
			// Non-success responses are cached as misses, so that title/artist is not requested
			// again for the life of this instance.
			if (!resp.IsSuccessStatusCode) { _cache[key] = null; return null; }
			string json = await resp.Content.ReadAsStringAsync(ct);
			using JsonDocument doc = JsonDocument.Parse(json);
			JsonElement results = doc.RootElement.GetProperty("results");
			foreach (JsonElement r in results.EnumerateArray())
			{
				if (!r.TryGetProperty("artworkUrl100", out JsonElement art)) continue;
				string? artworkUrl = art.GetString();
				if (string.IsNullOrEmpty(artworkUrl)) continue;
				// Only the size segment changes, e.g. ".../100x100bb.jpg" becomes
				// ".../600x600bb.jpg". URLs without it are returned unchanged.
				artworkUrl = artworkUrl.Replace("100x100bb", "600x600bb");
				_cache[key] = artworkUrl;
				_logger.LogDebug("iTunes art: [{Artist}] {Title} → {Url}", artist, title, artworkUrl);
				return artworkUrl;
			}
		}
		catch (OperationCanceledException) { return null; }
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "iTunes art lookup failed for [{Artist}] {Title}.", artist, title);
			return null;
		}
		// No usable artwork ends here and is cached as null; a timeout, network or parse error is
		// not cached, so the next lookup asks again.
		_cache[key] = null;
		return null;
	}
}

/*
 * Loads mod listings for two games from an XML database over HTTP and turns each mod element into
 * a ModEntry. LoadModsAsync starts one LoadGameModsAsync per game. Each one builds its mods.xml
 * address with BuildDbUrl, fetches it through FetchStringAsync, and fills each entry with defaults
 * in BuildWorkshopMod. Fetches go through a disk cache keyed by a SHA-256 of the URL, which holds
 * the body and a meta file of validators, so an unchanged or failed fetch can fall back to the
 * stored copy. A second, in-memory cache skips reparsing when the fetched text hashes the same as
 * last time, and GitHub repository page URLs are rewritten to raw-content bases before any path is
 * joined.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Haruspis.Models;

namespace Haruspis.Services;

public class WorkshopService
{
    private readonly HttpClient _httpClient;
    private readonly string _cacheRoot;
    /// <summary>
    /// Parsed mods per mods.xml URL, compared case-insensitively, together with the hash of the
    /// text they came from; a hit needs both the same URL and an identical hash.
    /// </summary>
    private readonly Dictionary<string, CachedParsedMods> _parsedModsByUrl = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Age after which a disk-cached body counts as expired; an expired copy is still returned on a
    /// 304 or a failed request, but not on a 404.
    /// </summary>
    private readonly TimeSpan _cacheTtl = TimeSpan.FromHours(8);

    public WorkshopService(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _cacheRoot = AppPaths.GetSubfolder("workshop-cache");

        // Created up front so WriteCache can write its files without checking for the folder.
        Directory.CreateDirectory(_cacheRoot);
    }
    public string GetEffectiveBaseUrl(string? baseUrl)
    {
        // Blank or null input picks the built-in default host; either way the result goes through
        // NormalizeBaseUrl, so repository page links become raw-content bases.
        return NormalizeBaseUrl(
            string.IsNullOrWhiteSpace(baseUrl)
                ? "https://workshop-db.example"
                : baseUrl);
    }

    public string BuildDbUrl(string? baseUrl, string relativePath)
    {
        // Trailing slashes are trimmed here and leading ones from the path, so the join at the end
        // puts exactly one slash between them.
        var effectiveBase = GetEffectiveBaseUrl(baseUrl).TrimEnd('/');

        var trimmedPath = relativePath.TrimStart('/');

        // make sure we avoid double /db/db/
        if (effectiveBase.EndsWith("/db", StringComparison.OrdinalIgnoreCase) && trimmedPath.StartsWith("db/", StringComparison.OrdinalIgnoreCase))
        {
            // Example: with a base ending in /db, the path "/db/hw1/mods.xml" trims to
            // "db/hw1/mods.xml" and loses its first three characters, giving base +
            // "/hw1/mods.xml".
            trimmedPath = trimmedPath[3..];
        }

        return $"{effectiveBase}/{trimmedPath}";
    }

    public string ResolveAssetUrl(string? baseUrl, string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        // Only strings that don't parse as absolute URIs are treated as paths under the database
        // base; absolute ones pass through unchanged, and blank input gives an empty string rather
        // than null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            return BuildDbUrl(baseUrl, url);
        }

        return url;
    }

    public async Task<List<ModEntry>> LoadModsAsync(string? baseUrl, CancellationToken cancellationToken)
    {
        // Both games load concurrently; Task.WhenAll keeps input order, so the flattened list
        // holds every hw1 mod before every hw2 mod, and a game whose feed fails adds nothing.
        var results = await Task.WhenAll(new[]
            {
                new { Key = "hw1", Name = "Halo Wars 1" },
                new { Key = "hw2", Name = "Halo Wars 2" }
            }
            .Select(game => LoadGameModsAsync(baseUrl, game.Key, game.Name, cancellationToken))
            .ToList());

        return results.SelectMany(mods => mods).ToList();
    }

    private async Task<List<ModEntry>> LoadGameModsAsync(string? baseUrl, string gameKey, string gameName, CancellationToken cancellationToken)
    {
        var modsUrl = BuildDbUrl(baseUrl, $"db/{gameKey}/mods.xml");
        var modsContent = await FetchStringAsync(modsUrl, cancellationToken);
        // Empty content or an HTML page yields no mods and leaves the in-memory cache untouched.
        if (string.IsNullOrWhiteSpace(modsContent) || LooksLikeHtml(modsContent))
        {
            return new List<ModEntry>();
        }

        var contentHash = ComputeHash(modsContent);
        // The hash covers the raw text before sanitizing, so any change in the feed forces a
        // reparse; clones are handed out so callers editing entries can't alter the cached list.
        if (_parsedModsByUrl.TryGetValue(modsUrl, out var cached) && cached.Hash == contentHash)
        {
            return cached.Mods.Select(mod => mod.Clone()).ToList();
        }

        var mods = new List<ModEntry>();

        try
        {
            // A parse or build error anywhere discards the whole game's list and caches nothing,
            // so the next call tries again.
            var doc = XDocument.Parse(XmlSanitizer.Sanitize(modsContent));
            var modList = GetElementsIgnoreNamespace(doc.Root, "mod");

            foreach (var modElement in modList)
            {
                // Only direct flag children count; each value is trimmed and blank ones are
                // dropped.
                var flags = GetElementsIgnoreNamespace(modElement, "flag")
                    .Select(f => f.Value?.Trim())
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Select(f => f!)
                    .ToList();
                
                var entry = BuildWorkshopMod(baseUrl ?? string.Empty, modElement, gameName, gameKey, flags);
                mods.Add(entry);
            }
        }
        catch
        {
            return new List<ModEntry>();
        }

        // A separate clone is stored, so the caller may change the returned list without touching
        // the cache.
        _parsedModsByUrl[modsUrl] = new CachedParsedMods(
            contentHash,
            mods.Select(mod => mod.Clone()).ToList());

        return mods;
    }

    private async Task<string?> FetchStringAsync(string url, CancellationToken cancellationToken)
    {
        // The stored body and validators are read before the request. A missing cached-at stamp
        // never counts as expired. Example: a copy stored nine hours ago exceeds the eight-hour
        // limit, so cachedContentForUse is null.
        var cachePaths = GetCachePaths(url);
        var cachedHeaders = ReadCacheHeaders(cachePaths.MetaPath);
        var cachedContent = ReadCachedContent(cachePaths.ContentPath);
        var cacheExpired = cachedHeaders.CachedAt.HasValue && DateTimeOffset.UtcNow - cachedHeaders.CachedAt.Value > _cacheTtl;
        var cachedContentForUse = cacheExpired ? null : cachedContent;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);

            // Validators are sent even for an expired copy, letting the server confirm it with a
            // 304 instead of resending the body.
            if (!string.IsNullOrWhiteSpace(cachedHeaders.ETag))
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", cachedHeaders.ETag);
            }

            if (cachedHeaders.LastModified.HasValue)
            {
                request.Headers.IfModifiedSince = cachedHeaders.LastModified;
            }

            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            // A 404 returns the stored copy only while it is fresh, otherwise null, and leaves the
            // cache files as they are.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return cachedContentForUse;
            }

            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                // A 304 returns the stored copy whatever its age; the meta file isn't rewritten,
                // so its cached-at stamp keeps its old value.
                return cachedContent;
            }

            // Any other failing status throws into the catch below.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // Only successful bodies reach the disk cache, and writing them refreshes the
            // cached-at stamp.
            WriteCache(cachePaths, content, response);
            return content;
        }
        catch
        {
            // Network errors, cancellation and failing statuses all fall back to whatever body is
            // on disk, expired or not, or null if there is none.
            return cachedContentForUse ?? cachedContent;
        }
    }

    private static IEnumerable<XElement> GetElementsIgnoreNamespace(XContainer? parent, string name)
    {
        // Matches direct children only, by local name with namespace and case ignored; a null
        // parent gives an empty sequence.
        return parent?.Elements()
            .Where(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? Enumerable.Empty<XElement>();
    }

    private static string? GetElementValueIgnoreNamespace(XElement parent, string name)
    {
        // Null only when no such child exists; an element that is present but empty gives an empty
        // string, which a ?? fallback does not replace.
        return GetElementsIgnoreNamespace(parent, name).FirstOrDefault()?.Value;
    }

    private static bool LooksLikeHtml(string content)
    {
        // Leading whitespace is skipped, then only the two HTML openings are checked; any other
        // text is treated as XML.
        var trimmed = content.TrimStart();
        return trimmed.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
    }

    private ModEntry BuildWorkshopMod(string baseUrl, XElement modElement, string gameFallback, string gameKey, List<string> flags)
{
    // A mod without an id attribute gets a fresh GUID on each parse, and that id also names its
    // default patch feed; creator comes from an attribute, the other fields from child elements.
    var entry = new ModEntry
    {
        Id = (string?)modElement.Attribute("id") ?? Guid.NewGuid().ToString(),
        Creator = (string?)modElement.Attribute("creator") ?? string.Empty,
        Name = GetElementValueIgnoreNamespace(modElement, "name") ?? "Unknown mod",
        Game = GetElementValueIgnoreNamespace(modElement, "game") ?? gameFallback,
        Platform = GetElementValueIgnoreNamespace(modElement, "platform") ?? string.Empty,
        BannerUrl = ResolveAssetUrl(baseUrl, GetElementValueIgnoreNamespace(modElement, "banner")) ?? "https://www.toledoblade.com/image/2009/03/07/600x_q90_a4-3_cTCjpg/Halo-Wars-comes-up-short-in-popular-series.jpg",
        IconUrl = ResolveAssetUrl(baseUrl, GetElementValueIgnoreNamespace(modElement, "icon")) ?? "https://cdn2.steamgriddb.com/icon/2c7b84fa30f0cea96a90729afe2970a0.ico",
        Description = GetElementValueIgnoreNamespace(modElement, "description") ?? string.Empty,
        DownloadUrl = ResolveAssetUrl(baseUrl, GetElementValueIgnoreNamespace(modElement, "download")),
        PatchFeedUrl = ResolveAssetUrl(baseUrl, GetElementValueIgnoreNamespace(modElement, "patchFeed")),
        Version = GetElementValueIgnoreNamespace(modElement, "version") ?? string.Empty,
        Flags = flags,
    };

    // ResolveAssetUrl returns an empty string rather than null for a missing banner, so the
    // default is applied here.
    if (string.IsNullOrWhiteSpace(entry.BannerUrl))
    {
        entry.BannerUrl = "https://www.toledoblade.com/image/2009/03/07/600x_q90_a4-3_cTCjpg/Halo-Wars-comes-up-short-in-popular-series.jpg";
    }

    // When the icon is blank every field is re-read; the icon and a blank banner take the
    // defaults, and the patch feed and version defaults below still apply.
    if (string.IsNullOrWhiteSpace(entry.IconUrl))
    {
        var name = GetElementValueIgnoreNamespace(modElement, "name");
        var game = GetElementValueIgnoreNamespace(modElement, "game");
        var platform = GetElementValueIgnoreNamespace(modElement, "platform");
        var creator = (string?)modElement.Attribute("creator") ?? string.Empty;
        var bannerUrl = ResolveAssetUrl(baseUrl, GetElementValueIgnoreNamespace(modElement, "banner"));
        var iconUrl = ResolveAssetUrl(baseUrl, GetElementValueIgnoreNamespace(modElement, "icon"));
        var description = GetElementValueIgnoreNamespace(modElement, "description");
        var downloadUrl = ResolveAssetUrl(baseUrl, GetElementValueIgnoreNamespace(modElement, "download"));
        var patchFeedUrl = ResolveAssetUrl(baseUrl, GetElementValueIgnoreNamespace(modElement, "patchFeed"));

        entry.Name = string.IsNullOrWhiteSpace(name) ? "Unknown mod" : name;
        entry.Game = string.IsNullOrWhiteSpace(game) ? gameFallback : game;
        entry.Platform = platform ?? string.Empty;
        entry.Creator = creator;
        entry.BannerUrl = string.IsNullOrWhiteSpace(bannerUrl) ? entry.BannerUrl : bannerUrl;
        entry.IconUrl = string.IsNullOrWhiteSpace(iconUrl) ? "https://cdn2.steamgriddb.com/icon/2c7b84fa30f0cea96a90729afe2970a0.ico" : iconUrl;
        entry.Description = description ?? string.Empty;
        entry.DownloadUrl = downloadUrl;
        entry.PatchFeedUrl = patchFeedUrl;
    }

    if (string.IsNullOrWhiteSpace(entry.PatchFeedUrl))
    {
        // Example: game key hw2 and id abc give the path db/hw2/feeds/abc.xml joined to the
        // effective base.
        entry.PatchFeedUrl = BuildDbUrl(baseUrl, $"db/{gameKey}/feeds/{entry.Id}.xml");
    }

    if (string.IsNullOrWhiteSpace(entry.Version))
    {
        entry.Version = "1.0.0";
    }

    return entry;
}
	

    /// <summary>
    /// Other hosts and unparsable strings come back unchanged. Example: a GitHub page path
    /// owner/repo/tree/main/data becomes the raw-content base for owner/repo/main followed by
    /// /data.
    /// </summary>
    private static string NormalizeBaseUrl(string baseUrl)
    {
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) && string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase))
        {
            var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 2)
            {
                var owner = segments[0];
                var repo = segments[1];
                // With a tree segment, the branch is the segment after it and the path starts two
                // past it. Without one, the third segment is the branch and the path starts at the
                // fourth. A path of only owner and repo gives branch master and no path.
                var treeIndex = Array.IndexOf(segments, "tree");
                var branch = "master";

                if (treeIndex >= 0 && segments.Length > treeIndex + 1)
                {
                    branch = segments[treeIndex + 1];
                }
                else if (segments.Length >= 3)
                {
                    branch = segments[2];
                }

                var remainingStart = treeIndex >= 0 ? treeIndex + 2 : 3;
                var remainder = segments.Length > remainingStart
                    ? string.Join('/', segments[remainingStart..])
                    : string.Empty;

                var baseRaw = $"https://raw.githubusercontent.com/{owner}/{repo}/{branch}";
                if (!string.IsNullOrWhiteSpace(remainder))
                {
                    return baseRaw + "/" + remainder;
                }

                return baseRaw;
            }
        }

        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out uri)
            && string.Equals(uri.Host, "raw.githubusercontent.com", StringComparison.OrdinalIgnoreCase))
        {
            // Raw URLs are rebuilt from owner, repo, branch and any further path, which drops
            // query text and empty segments; fewer than three segments leave the input unchanged.
            var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 3)
            {
                var owner = segments[0];
                var repo = segments[1];
                var branch = segments[2];
                var baseRaw = $"https://raw.githubusercontent.com/{owner}/{repo}/{branch}";

                var remainder = segments.Length > 3
                    ? string.Join('/', segments[3..])
                    : string.Empty;

                if (!string.IsNullOrWhiteSpace(remainder))
                {
                    return baseRaw + "/" + remainder;
                }

                return baseRaw;
            }
        }
        
        return baseUrl;
    }

    private CachePaths GetCachePaths(string url)
    {
        // File names come from the hex hash of the full URL string, so each distinct URL gets its
        // own .xml and .meta pair.
        var key = ComputeHash(url);
        var contentPath = Path.Combine(_cacheRoot, key + ".xml");
        var metaPath = Path.Combine(_cacheRoot, key + ".meta");
        return new CachePaths(contentPath, metaPath);
    }

    private static string ComputeHash(string value)
    {
        // Gives 64 lowercase hex characters for the 32 hash bytes; used both for cache file names
        // and for comparing feed text.
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        var builder = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
        {
            builder.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }

    private static CachedHeaders ReadCacheHeaders(string path)
    {
        if (!File.Exists(path))
        {
            return CachedHeaders.Empty;
        }

        try
        {
            // The meta file holds three lines: ETag, Last-Modified and cached-at, with dates in
            // round-trip format. Missing lines or unparsable dates become null, so a partial file
            // still yields what it can, and a read error gives Empty.
            var lines = File.ReadAllLines(path);
            var etag = lines.ElementAtOrDefault(0);
            var lastModifiedText = lines.ElementAtOrDefault(1);
            var cachedAtText = lines.ElementAtOrDefault(2);

            if (DateTimeOffset.TryParse(lastModifiedText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var lastModified))
            {
                var cachedAt = ParseCachedAt(cachedAtText);
                return new CachedHeaders(etag, lastModified, cachedAt);
            }

            return new CachedHeaders(etag, null, ParseCachedAt(cachedAtText));
        }
        catch
        {
            return CachedHeaders.Empty;
        }
    }

    private static string? ReadCachedContent(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Any read error counts as having no cached copy.
            return File.ReadAllText(path);
        }
        catch
        {
            return null;
        }
    }

    private static void WriteCache(CachePaths paths, string content, HttpResponseMessage response)
    {
        try
        {
            // The body is written first, then the meta lines in the order ReadCacheHeaders
            // expects; absent headers are written as empty lines so later lines keep their
            // positions.
            File.WriteAllText(paths.ContentPath, content);
            var etag = response.Headers.ETag?.ToString() ?? string.Empty;
            var lastModified = response.Content.Headers.LastModified?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            var cachedAt = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            File.WriteAllLines(paths.MetaPath, new[] { etag, lastModified, cachedAt });
        }
        catch
        {
            // Ignore cache write failures.
        }
    }

    private static DateTimeOffset? ParseCachedAt(string? cachedAtText)
    {
        if (DateTimeOffset.TryParse(cachedAtText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var cachedAt))
        {
            return cachedAt;
        }

        return null;
    }

    private readonly record struct CachePaths(string ContentPath, string MetaPath);

    private readonly record struct CachedHeaders(string? ETag, DateTimeOffset? LastModified, DateTimeOffset? CachedAt)
    {
        /// <summary>
        /// The empty ETag is skipped by FetchStringAsync, and with no dates nothing is sent as
        /// If-Modified-Since and nothing counts as expired.
        /// </summary>
        public static CachedHeaders Empty => new(string.Empty, null, null);
    }

    /// <summary>
    /// Pairs the hash of the raw feed text with the parsed entries, which are kept as clones of
    /// their own.
    /// </summary>
    private sealed record CachedParsedMods(string Hash, List<ModEntry> Mods);
}

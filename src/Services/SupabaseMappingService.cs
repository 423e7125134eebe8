/*
 * Converts backend records for mods, workshop cards and base games into ModEntry objects. Each
 * mapper passes banner and icon links through ResolveAssetUrl and puts fixed fallback images in
 * place of empty results. It turns game and platform GUIDs into names by scanning the code-to-GUID
 * tables in the options. Mod and card entries get a flag list from BuildFlags, while base-game
 * entries are marked installed with a single Base flag.
 */
using Haruspis.Models;

namespace Haruspis.Services;

public sealed class SupabaseMappingService
{
    private readonly SupabaseOptions _options;

    public SupabaseMappingService(SupabaseOptions options)
    {
        // A null options object is rejected here because the GUID lookups read its GameIds and
        // PlatformIds tables.
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public ModEntry MapSupabaseModToEntry(SupabaseModWithLatestRelease mod)
    {
        var banner = ResolveAssetUrl(mod.BannerUrl);
        // Blank, relative or unparsable banner links all come back empty from ResolveAssetUrl and
        // get a fixed image; icons follow the same rule, but download links keep no fallback.
        if (string.IsNullOrWhiteSpace(banner))
        {
            banner = "https://www.toledoblade.com/image/2009/03/07/600x_q90_a4-3_cTCjpg/Halo-Wars-comes-up-short-in-popular-series.jpg";
        }

        var icon = ResolveAssetUrl(mod.IconUrl);
        if (string.IsNullOrWhiteSpace(icon))
        {
            icon = "https://cdn2.steamgriddb.com/icon/2c7b84fa30f0cea96a90729afe2970a0.ico";
        }

        var latestVersion = mod.LatestVersion ?? string.Empty;
        var downloadUrl = ResolveAssetUrl(mod.LatestDownloadUrl);

        // Mod records pass no tags or play count, so BuildFlags sees only status and listing.
        return new ModEntry
        {
            Id = mod.Id.ToString(),
            Slug = mod.Slug,
            Name = mod.Name,
            Game = ResolveGameName(mod.GameId),
            Platform = ResolvePlatformName(mod.PlatformId),
            BannerUrl = banner,
            IconUrl = icon,
            Description = mod.Description ?? string.Empty,
            HomepageUrl = ResolveAssetUrl(mod.HomepageUrl),
            DownloadUrl = downloadUrl,
            PatchFeedUrl = string.Empty,
            Version = latestVersion,
            Creator = mod.CreatorDisplayName ?? string.Empty,
            IsListed = mod.IsListed,
            Flags = BuildFlags(mod.Status, mod.IsListed)
        };
    }

    public ModEntry MapWorkshopModCardToEntry(SupabaseWorkshopModCard card)
    {
        var banner = ResolveAssetUrl(card.BannerUrl);
        if (string.IsNullOrWhiteSpace(banner))
        {
            banner = "https://www.toledoblade.com/image/2009/03/07/600x_q90_a4-3_cTCjpg/Halo-Wars-comes-up-short-in-popular-series.jpg";
        }

        var icon = ResolveAssetUrl(card.IconUrl);
        if (string.IsNullOrWhiteSpace(icon))
        {
            icon = "https://cdn2.steamgriddb.com/icon/2c7b84fa30f0cea96a90729afe2970a0.ico";
        }

        // Text comes from Description, then Summary, then an empty string; a whitespace-only
        // Description counts as missing.
        var description = !string.IsNullOrWhiteSpace(card.Description)
            ? card.Description
            : card.Summary ?? string.Empty;

        var latestVersion = card.LatestReleaseVersion ?? string.Empty;
        var downloadUrl = ResolveAssetUrl(card.LatestReleaseDownloadUrl);

        // The name is found in three steps: the card's GameName or a GUID lookup, then an override
        // for the codes "hw1" and "hw2" in any case, then a GUID lookup again if the name is still
        // blank or only the generic fallback. Other game codes change nothing.
        var gameName = string.IsNullOrWhiteSpace(card.GameName) ? ResolveGameName(card.GameId) : card.GameName;
        if (!string.IsNullOrWhiteSpace(card.GameCode))
        {
            if (card.GameCode.Equals("hw1", StringComparison.OrdinalIgnoreCase))
            {
                gameName = "Halo Wars 1";
            }
            else if (card.GameCode.Equals("hw2", StringComparison.OrdinalIgnoreCase))
            {
                gameName = "Halo Wars 2";
            }
        }

        if (string.IsNullOrWhiteSpace(gameName) || gameName.Equals("Halo Wars", StringComparison.OrdinalIgnoreCase))
        {
            gameName = ResolveGameName(card.GameId);
        }

        // A non-blank PlatformName is used as given; otherwise the GUID lookup runs and may give
        // an empty string.
        var platform = !string.IsNullOrWhiteSpace(card.PlatformName)
            ? card.PlatformName ?? string.Empty
            : ResolvePlatformName(card.PlatformId);

        return new ModEntry
        {
            Id = card.ModId.ToString(),
            Slug = card.Slug,
            Name = card.ModName,
            Game = gameName,
            Platform = platform,
            BannerUrl = banner,
            IconUrl = icon,
            Description = description ?? string.Empty,
            HomepageUrl = ResolveAssetUrl(card.HomepageUrl),
            DownloadUrl = downloadUrl,
            PatchFeedUrl = string.Empty,
            Version = latestVersion,
            Creator = card.CreatorDisplayName ?? string.Empty,
            IsListed = card.IsListed,
            PlaysTotal = card.PlaysTotal,
            LastPlayedAt = card.LastPlayedAt,
            UpdatedAt = card.UpdatedAt,
            Flags = BuildFlags(card.Status, card.IsListed, card.Tags, card.PlaysTotal)
        };
    }

    public ModEntry MapSupabaseGameToEntry(SupabaseGame game)
    {
        var banner = ResolveAssetUrl(game.BannerUrl);
        if (string.IsNullOrWhiteSpace(banner))
        {
            banner = "https://www.toledoblade.com/image/2009/03/07/600x_q90_a4-3_cTCjpg/Halo-Wars-comes-up-short-in-popular-series.jpg";
        }

        var icon = ResolveAssetUrl(game.IconUrl);
        if (string.IsNullOrWhiteSpace(icon))
        {
            icon = "https://cdn2.steamgriddb.com/icon/2c7b84fa30f0cea96a90729afe2970a0.ico";
        }

        // The newest CreatedAt wins, missing dates rank oldest, and ties go to the higher
        // BuildVersion. A null Builds list leaves this null, so platform and versions come out
        // empty.
        var defaultBuild = game.Builds?
            .OrderByDescending(b => b.CreatedAt ?? DateTimeOffset.MinValue)
            .ThenByDescending(b => b.BuildVersion)
            .FirstOrDefault();

        // For example code "hw1" gives "hw1-base"; a blank code uses the GUID text plus "-base".
        var id = string.IsNullOrWhiteSpace(game.Code) ? $"{game.Id}-base" : game.Code + "-base";
        var gameName = ResolveGameName(game.Id);
        // An unmapped GUID gives the generic name, so the record's own Name replaces it; the
        // generic name stays only when Name is blank too.
        if (string.IsNullOrWhiteSpace(gameName) || gameName.Equals("Halo Wars", StringComparison.OrdinalIgnoreCase))
        {
            gameName = string.IsNullOrWhiteSpace(game.Name)
                ? "Halo Wars"
                : game.Name;
        }

        // Base games are reported as installed at the default build's version, so Version and
        // InstalledVersion always match.
        return new ModEntry
        {
            Id = id,
            Slug = game.Code ?? string.Empty,
            Name = game.Name,
            Game = gameName,
            Platform = ResolvePlatformName(defaultBuild?.PlatformId),
            BannerUrl = banner,
            IconUrl = icon,
            Description = game.Description ?? string.Empty,
            DownloadUrl = string.Empty,
            PatchFeedUrl = string.Empty,
            Version = defaultBuild?.BuildVersion ?? string.Empty,
            Creator = string.Empty,
            IsListed = true,
            Flags = new List<string> { "Base" },
            IsInstalled = true,
            InstalledVersion = defaultBuild?.BuildVersion ?? string.Empty
        };
    }

    /// <summary>
    /// Only absolute URIs pass; null, whitespace and relative strings such as "img/a.png" return an
    /// empty string.
    /// </summary>
    public string ResolveAssetUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
        {
            return string.Empty;
        }

        return NormalizeAssetUri(parsed);
    }

    private static string NormalizeAssetUri(Uri uri)
    {
        if (string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase))
        {
            // For the github.com path /o/r/blob/main/img/a.png the segments are [o, r, blob, main,
            // img, a.png]. Blob is at index 2 and the six segments are more than 4, so the result
            // is o/r/main/img/a.png on the raw content host, with any query dropped.
            var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var blobIndex = Array.IndexOf(segments, "blob");
            if (blobIndex >= 0 && segments.Length > blobIndex + 2)
            {
                var owner = segments[0];
                var repo = segments[1];
                var branch = segments[blobIndex + 1];
                var pathTail = string.Join('/', segments[(blobIndex + 2)..]);
                return $"https://raw.githubusercontent.com/{owner}/{repo}/{branch}/{pathTail}";
            }
        }

        // Strip query strings from raw GitHub URLs.
        if (string.Equals(uri.Host, "raw.githubusercontent.com", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(uri.Query))
            {
                var builder = new UriBuilder(uri) { Query = string.Empty };
                return builder.Uri.AbsoluteUri;
            }

            return uri.AbsoluteUri;
        }

        // GitHub links carrying a raw query key are used without their query.
        if (!string.IsNullOrWhiteSpace(uri.Query) && uri.Query.Contains("raw=", StringComparison.OrdinalIgnoreCase)
            && uri.AbsoluteUri.Contains("github.com", StringComparison.OrdinalIgnoreCase))
        {
            // The host test is a substring match on the whole URI, so any link that has github.com
            // anywhere in it and a raw= query loses its entire query.
            var builder = new UriBuilder(uri) { Query = string.Empty };
            return builder.Uri.AbsoluteUri;
        }

        return uri.AbsoluteUri;
    }

    private List<string> BuildFlags(string? status, bool isListed, IEnumerable<string>? tags = null, long playsTotal = 0)
    {
        // Flags keep the order status, Unlisted, tags, Popular. The set makes duplicates
        // case-insensitive, and the first spelling wins.
        List<string> flags = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(status) && !string.Equals(status, "published", StringComparison.OrdinalIgnoreCase))
        {
            // Any status other than published is shown uppercased. With status "unlisted" and
            // isListed false, "UNLISTED" is added and the later "Unlisted" is dropped as a
            // duplicate.
            AddFlag(status.ToUpperInvariant());
        }

        if (!isListed)
        {
            AddFlag("Unlisted");
        }

        if (tags != null)
        {
            foreach (var tag in tags)
            {
                AddFlag(tag);
            }
        }

        if (playsTotal >= 1)
        {
            AddFlag("Popular");
        }

        void AddFlag(string flag)
        {
            if (string.IsNullOrWhiteSpace(flag))
            {
                return;
            }

            // Values are trimmed before the duplicate check, so " Co-op " and "co-op" yield one
            // flag.
            var normalized = flag.Trim();
            if (seen.Add(normalized))
            {
                flags.Add(normalized);
            }
        }

        return flags;
    }

    private string ResolveGameName(Guid gameId)
    {
        foreach (var kvp in _options.GameIds)
        {
            // Table values that are not GUIDs, or that are the empty GUID, are skipped; the first
            // matching entry wins, and codes other than the two known ones are returned as
            // written.
            if (!Guid.TryParse(kvp.Value, out var mappedId))
            {
                continue;
            }

            if (mappedId != Guid.Empty && mappedId == gameId)
            {
                var gameCode = kvp.Key;
                if (gameCode.Equals("hw1", StringComparison.OrdinalIgnoreCase))
                {
                    return "Halo Wars 1";
                }

                if (gameCode.Equals("hw2", StringComparison.OrdinalIgnoreCase))
                {
                    return "Halo Wars 2";
                }

                return gameCode;
            }
        }

        // An unmatched GUID gives the generic name, which the mappers above treat as a sign to
        // look for a better one.
        return "Halo Wars";
    }

    private string ResolvePlatformName(Guid? platformId)
    {
        // A missing or unmatched platform id gives an empty string, unlike the game lookup, which
        // has a non-empty fallback.
        if (platformId is null)
        {
            return string.Empty;
        }

        foreach (var kvp in _options.PlatformIds)
        {
            if (!Guid.TryParse(kvp.Value, out var mappedId))
            {
                continue;
            }

            if (mappedId != Guid.Empty && mappedId == platformId)
            {
                var platformCode = kvp.Key;
                if (platformCode.Equals("steam", StringComparison.OrdinalIgnoreCase))
                {
                    return "Steam";
                }

                if (platformCode.Equals("msstore", StringComparison.OrdinalIgnoreCase)
                    || platformCode.Equals("microsoftstore", StringComparison.OrdinalIgnoreCase))
                {
                    return "Microsoft Store";
                }

                return platformCode;
            }
        }

        return string.Empty;
    }
}

/*
 * Finds installed mod folders under a root directory that the caller doesn't already know about,
 * and turns each one into a ModEntry. ScanAsync runs the synchronous Scan on the thread pool. Scan
 * walks the candidate folders from EnumerateCandidateModFolders and skips any folder whose full
 * path equals an existing mod's install path. For each remaining folder it loads optional metadata
 * through ModMetadataService, then either clones a matching workshop entry or builds a local
 * entry. Version comes from metadata, the entry, or the folder name; game comes from the entry, or
 * else from .pkg files or the folder name.
 */
using System.Text.RegularExpressions;
using Haruspis.Models;

namespace Haruspis.Services;

/// <summary>
/// Scans local mod folders for Halo Wars mod metadata that is not present in the
/// remote metadata download.
/// </summary>
public class LocalModScanner
{
    private readonly ModMetadataService _metadataService;

    public LocalModScanner(ModMetadataService metadataService)
    {
        _metadataService = metadataService;
    }

    /// <summary>
    /// Null workshop or existing lists become empty sequences; a null or missing root is handled
    /// inside Scan, which returns an empty list.
    /// </summary>
    public Task<List<ModEntry>> ScanAsync(string modsRoot,
        IEnumerable<ModEntry> workshopMods,
        IEnumerable<ModEntry> existingMods)
    {
        return Task.Run(() =>
        {
            return Scan(modsRoot, workshopMods ?? Enumerable.Empty<ModEntry>(), existingMods ?? Enumerable.Empty<ModEntry>());
        });
    }

    private List<ModEntry> Scan(string modsRoot,
        IEnumerable<ModEntry> workshopMods,
        IEnumerable<ModEntry> existingMods)
    {
        var result = new List<ModEntry>();

        if (string.IsNullOrWhiteSpace(modsRoot) || !Directory.Exists(modsRoot))
        {
            Logger.Information("Skipping scan because mods root is missing: {ModsRoot}", modsRoot);
            return result;
        }

        // Install paths are run through GetFullPath and compared case-insensitively, so
        // differently written paths to the same folder still count as known; blank paths are
        // dropped.
        var existingPaths = new HashSet<string>(existingMods
            .Select(m => SafeFullPath(m.InstallPath))
            .Where(p => !string.IsNullOrWhiteSpace(p)), StringComparer.OrdinalIgnoreCase);

        // Materialized once because FindWorkshopMatch searches it again for every folder.
        var availableWorkshop = workshopMods.ToList();

        foreach (var modFolder in EnumerateCandidateModFolders(modsRoot))
        {
            var fullFolder = SafeFullPath(modFolder);
            if (string.IsNullOrWhiteSpace(fullFolder) || existingPaths.Contains(fullFolder))
                continue;

            // Null when none of the candidate metadata files can be loaded.
            var metadata = TryLoadMetadata(modFolder);

            var folderName = Path.GetFileName(fullFolder);
            var versionFromName = TryExtractVersion(folderName);
            var workshopEntry = FindWorkshopMatch(folderName, metadata, availableWorkshop);
            var inferredGame = InferGame(fullFolder, folderName);

            if (workshopEntry != null)
            {
                // Works on a clone so the caller's workshop entries are not modified; the list is
                // not consumed, so one entry can match several folders.
                var merged = workshopEntry.Clone();
                merged.InstallPath = fullFolder;
                merged.IsInstalled = true;
                merged.InstalledVersion = ResolveInstalledVersion(merged, metadata, versionFromName);
                // A version already on the workshop entry is kept; only a blank one is filled from
                // the installed version.
                merged.Version = string.IsNullOrWhiteSpace(merged.Version) ? merged.InstalledVersion : merged.Version;
                merged.MetadataPath = metadata?.MetadataPath ?? string.Empty;
                merged.Game = ResolveGame(merged.Game, inferredGame);
                result.Add(merged);
            }
            else
            {
                // Without metadata, the Id is a fresh GUID with a local- prefix, so it differs on
                // every scan; a folder "MyMod_v1.2" gets the name "MyMod".
                var localMod = metadata ?? new ModEntry
                {
                    Id = $"local-{Guid.NewGuid()}",
                    Name = StripVersion(folderName),
                    Game = inferredGame,
                    Flags = new List<string>()
                };

                localMod.Game = ResolveGame(localMod.Game, inferredGame);
                localMod.InstallPath = fullFolder;
                localMod.IsInstalled = true;
                localMod.InstalledVersion = ResolveInstalledVersion(localMod, metadata, versionFromName);

                localMod.Version = string.IsNullOrWhiteSpace(localMod.Version) ? localMod.InstalledVersion : localMod.Version;

                // Adds the "Local" flag only when no flag equals it case-insensitively, so
                // rescanning never duplicates it.
                if (!localMod.Flags.Any())
                {
                    localMod.Flags.Add("Local");
                }
                else if (!localMod.Flags.Any(f => f.Equals("Local", StringComparison.OrdinalIgnoreCase)))
                {
                    localMod.Flags.Add("Local");
                }

                result.Add(localMod);
            }
        }
        return result;
    }

    /// <summary>
    /// Depth-first walk with an explicit stack. A folder below the root that has mod content is
    /// yielded and not descended into. The root itself is yielded if it has content but is still
    /// searched. The visited set stops a normalized path from being processed twice.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidateModFolders(string modsRoot)
    {
        var normalizedRoot = SafeFullPath(modsRoot);
        if (string.IsNullOrWhiteSpace(normalizedRoot))
            yield break;

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((normalizedRoot, 0));

        while (stack.Count > 0)
        {
            var (current, depth) = stack.Pop();
            var normalized = SafeFullPath(current);
            if (string.IsNullOrWhiteSpace(normalized) || !visited.Add(normalized))
                continue;

            var isModFolder = HasModContent(normalized);
            if (isModFolder && depth > 0)
            {
                yield return normalized;
                continue;
            }

            // Folder itself may be a mod if it directly contains mod content markers.
            if (isModFolder && depth == 0)
                yield return normalized;

            // Folders at MaxScanDepth are still tested for content, but their children are never
            // pushed.
            if (depth >= MaxScanDepth)
                continue;

            foreach (var child in SafeEnumerateDirectories(normalized))
            {
                // Content marker folders such as data or art are skipped so a mod's own internals
                // aren't reported as separate mods.
                if (ShouldSkipSubfolder(child))
                    continue;

                stack.Push((child, depth + 1));
            }
        }
    }

    /// <summary>
    /// The first candidate file that the metadata service parses wins; unparseable files are passed
    /// over in favour of the next candidate.
    /// </summary>
    private ModEntry? TryLoadMetadata(string folder)
    {
        foreach (var metadataFile in EnumerateMetadataFiles(folder))
        {
            var metadata = _metadataService.TryLoadFromFile(metadataFile);
            if (metadata != null)
            {
                metadata.InstallPath = folder;
                metadata.IsInstalled = true;
                return metadata;
            }
        }

        return null;
    }

    private static IEnumerable<string> EnumerateMetadataFiles(string folder)
    {
        // Checked in this order: .hmd before .xml, and the folder root before its ModData
        // subfolder.
        var candidates = new[]
        {
            Path.Combine(folder, "haruspis-mod.hmd"),
            Path.Combine(folder, "haruspis-mod.xml"),
            Path.Combine(folder, "ModData", "haruspis-mod.hmd"),
            Path.Combine(folder, "ModData", "haruspis-mod.xml")
        };

        foreach (var file in candidates)
        {
            if (File.Exists(file))
                yield return file;
        }
    }

    /// <summary>
    /// Tries a metadata Id match first, then the normalized metadata name, then the folder name.
    /// Example: a folder "Better AI_v2.1" becomes "betterai" without its version and matches a
    /// workshop entry named "Better-AI".
    /// </summary>
    private static ModEntry? FindWorkshopMatch(string folderName,
        ModEntry? metadata,
        List<ModEntry> workshopMods)
    {
        if (metadata != null && !string.IsNullOrWhiteSpace(metadata.Id))
        {
            var byId = workshopMods.FirstOrDefault(m => string.Equals(m.Id, metadata.Id, StringComparison.OrdinalIgnoreCase));
            if (byId != null)
                return byId;
        }

        var normalizedFolder = Normalize(folderName);
        var normalizedUnversionedFolder = Normalize(StripVersion(folderName));
        if (metadata != null && !string.IsNullOrWhiteSpace(metadata.Name))
        {
            var normalizedMetadata = Normalize(metadata.Name);
            var byNameMetadata = workshopMods.FirstOrDefault(m => string.Equals(Normalize(m.Name), normalizedMetadata, StringComparison.OrdinalIgnoreCase));
            if (byNameMetadata != null)
                return byNameMetadata;
        }

        return workshopMods.FirstOrDefault(m =>
            string.Equals(Normalize(m.Name), normalizedUnversionedFolder, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Normalize(m.Name), normalizedFolder, StringComparison.OrdinalIgnoreCase) ||

            string.Equals(Normalize(m.Id), normalizedFolder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True if the folder has a metadata file, a marker subfolder, or a .pkg file at its root or in
    /// an immediate child folder; any I/O exception makes it false.
    /// </summary>
    private static bool HasModContent(string modFolder)
    {
        try
        {
            if (EnumerateMetadataFiles(modFolder).Any())
                return true;

            // Names are lowercased and have trailing separators trimmed before the lookup in
            // ModContentMarkers.
            var directoryNames = Directory
                .EnumerateDirectories(modFolder)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant());

            if (directoryNames.Any(name => ModContentMarkers.Contains(name)))
                return true;

            // Fallback support for packages and map-driven mods without ModData/data.
            var hasPkgAtRoot = Directory.EnumerateFiles(modFolder, "*.pkg", SearchOption.TopDirectoryOnly).Any();
            if (hasPkgAtRoot)
                return true;

            foreach (var child in SafeEnumerateDirectories(modFolder))
            {
                if (Directory.EnumerateFiles(child, "*.pkg", SearchOption.TopDirectoryOnly).Any())
                    return true;
            }

            return hasPkgAtRoot;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns an empty array when starting the enumeration throws, such as for a denied folder, so
    /// the walk keeps going.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateDirectories(string path)
    {
        try
        {
            return Directory.EnumerateDirectories(path);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Skips blank names, content marker folders, and common tool, build and temp folders.
    /// </summary>
    private static bool ShouldSkipSubfolder(string path)
    {
        var name = Path.GetFileName(path);
        if (string.IsNullOrWhiteSpace(name))
            return true;

        var normalized = name.Trim().ToLowerInvariant();
        if (ModContentMarkers.Contains(normalized))
            return true;

        return normalized switch
        {
            ".git" or "temp" or ".vs" or "bin" or "obj" or "tmp" or "__macosx" => true,
            _ => false
        };
    }

    /// <summary>
    /// Priority is metadata installed version, metadata version, the entry's installed version, the
    /// entry's version, then the folder-name version, with "1.0.0" as the last default.
    /// </summary>
    private static string? ResolveInstalledVersion(ModEntry mod, ModEntry? metadata, string? versionFromName)
    {
        if (metadata != null)
        {
            if (!string.IsNullOrWhiteSpace(metadata.InstalledVersion))
                return metadata.InstalledVersion;

            if (!string.IsNullOrWhiteSpace(metadata.Version))
                return metadata.Version;
        }

        if (!string.IsNullOrWhiteSpace(mod.InstalledVersion))
            return mod.InstalledVersion;

        if (!string.IsNullOrWhiteSpace(mod.Version))
            return mod.Version;

        if (!string.IsNullOrWhiteSpace(versionFromName))
            return versionFromName;

        return "1.0.0";
    }

    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        // Keeps only ASCII letters and digits, lowercased: "Halo Wars: Redux!" becomes
        // "halowarsredux".
        return Regex.Replace(value, "[^a-zA-Z0-9]", string.Empty).ToLowerInvariant();
    }

    private static string StripVersion(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;
        // Needs a dash, underscore or space before the version and at least one dot, so
        // "Mod_v1.2.3" becomes "Mod" while "Mod2" is left as is.
        var versionPattern = new Regex(@"(?i)[-_ ]v?\d+(\.\d+)+");
        var match = versionPattern.Match(name);
        if (match.Success)
        {
            name = name.Substring(0, match.Index);
        }
        return name.Trim().Trim('-', '_', '.');
    }

    private static string? TryExtractVersion(string name)
    {
        // Unlike StripVersion, no separator is needed and a leading v is kept: "Pack v2.0 beta"
        // gives "v2.0".
        var match = Regex.Match(name, @"(?i)(v?\d+(?:\.\d+)+)");
        if (!match.Success)
            return null;

        return match.Groups[1].Value;
    }

    private static string ResolveGame(string existingGame, string inferredGame)
    {
        if (string.IsNullOrWhiteSpace(existingGame))
            return inferredGame;

        // "Local mods" is treated as a placeholder game and replaced by the inferred one.
        if (existingGame.Equals("Local mods", StringComparison.OrdinalIgnoreCase))
            return inferredGame;

        return existingGame;
    }

    private static string InferGame(string modFolder, string folderName)
    {
        var normalizedName = folderName.ToLowerInvariant();

        // Prefer filesystem signals from extracted mod contents.
        if (ContainsPkg(modFolder))
            return "Halo Wars 2";

        // Fallback to folder-name heuristic only when file signals are unavailable.
        if (normalizedName.Contains("halo wars 2") || normalizedName.Contains("hw2"))
            return "Halo Wars 2";
        if (normalizedName.Contains("halo wars 1") || normalizedName.Contains("hw1") || normalizedName.Contains("halo wars"))
            return "Halo Wars 1";

        return "Halo Wars 1";
    }

    private static bool ContainsPkg(string modFolder)
    {
        try
        {
            // Searches every subdirectory; an inaccessible folder makes the whole check return
            // false.
            return Directory.EnumerateFiles(modFolder, "*.pkg", SearchOption.AllDirectories).Any();
        }
        catch
        {
            return false;
        }
    }

    private static string SafeFullPath(string path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFullPath(path);
        }
        catch
        {
            // If GetFullPath throws, for example on invalid characters, the raw path is used
            // instead so the scan can continue.
            return path ?? string.Empty;
        }
    }

    /// <summary>
    /// Depth is counted from the scan root, which is depth 0.
    /// </summary>
    private const int MaxScanDepth = 4;

    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<LocalModScanner>();
    /// <summary>
    /// The comparer makes lookups case-insensitive; these names both mark a mod folder and are
    /// excluded from the walk.
    /// </summary>
    private static readonly HashSet<string> ModContentMarkers = new(StringComparer.OrdinalIgnoreCase)
    {
        "moddata",
        "art",
        "data",
        "scenarios"
    };
}

/*
 * Computes SHA-1 checksums for a mod's installed files and for the directories listed in manifest
 * text files, and writes the results as indented JSON. For a mod report, the mod root is resolved
 * (a ModData subfolder is preferred), its files are hashed in parallel into slots set by their
 * sorted order, and the file hashes are then folded into one aggregate. For a manifest report,
 * each manifest is read, each listed directory is resolved against the manifest's folder and
 * hashed file by file, and the file hashes roll up into directory hashes and then into a manifest
 * hash. A file that cannot be hashed is logged and recorded with an error, and the rest of the
 * report still gets built.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using Haruspis.Models;
using Serilog;

namespace Haruspis.Services;

public sealed class ManifestChecksumService
{
    private static readonly ILogger Logger = Log.ForContext<ManifestChecksumService>();
    private const string ManifestFileName = "ModManifest.txt";
    private static readonly string DefaultManifestPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Halo Wars",
        ManifestFileName);
    /// <summary>
    /// Evaluated once, when the type is initialized, from ModInstallService.StoreLocalState.
    /// </summary>
    private static readonly string StoreManifestPath = Path.Combine(ModInstallService.StoreLocalState, ManifestFileName);

    public IReadOnlyList<string> GetKnownManifestPaths()
    {
        return new[]
        {
            DefaultManifestPath,
            StoreManifestPath
        };
    }

    /// <summary>
    /// A missing root or a missing folder gives a report with Error set rather than an exception,
    /// but cancelling the token does throw out of Parallel.ForEachAsync.
    /// </summary>
    public async Task<ModChecksumReport> BuildModReportAsync(ModEntry mod, CancellationToken cancellationToken = default)
    {
        var root = ResolveModRoot(mod);
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return new ModChecksumReport
            {
                ModId = mod.Id,
                ModName = mod.Name,
                RootPath = root,
                Error = "Mod install path not found."
            };
        }

        // Separators are made '/' and paths are sorted ordinal ignore-case, so the order does not
        // depend on filesystem enumeration or platform. That order fixes both the Files list and
        // the aggregate hash.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => new
            {
                FullPath = path,
                RelativePath = NormalizeRelativePath(Path.GetRelativePath(root, path))
            })
            .OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Each parallel task writes only its own index, so results keep the sorted order whatever
        // order the tasks finish in, and no locking is needed.
        var fileChecksums = new ModFileChecksum[files.Count];
        var parallelOptions = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8)
        };

        await Parallel.ForEachAsync(
            files.Select((file, index) => (file, index)),
            parallelOptions,
            async (entry, token) =>
            {
                var (file, index) = entry;
                fileChecksums[index] = await BuildModFileChecksumAsync(file.FullPath, file.RelativePath, token).ConfigureAwait(false);
            }).ConfigureAwait(false);

        // With zero files the parallel loop does nothing, and the mod report becomes an error
        // instead of holding a hash of empty input.
        if (fileChecksums.Length == 0)
        {
            return new ModChecksumReport
            {
                ModId = mod.Id,
                ModName = mod.Name,
                RootPath = root,
                Error = "No files were found under the mod folder."
            };
        }

        // Only the per-file hashes feed the aggregate, so paths and sizes affect it only through
        // the sort order.
        var aggregateHash = ComputeAggregateHash(fileChecksums.Select(file => file.Hash));

        return new ModChecksumReport
        {
            ModId = mod.Id,
            ModName = mod.Name,
            RootPath = root,
            Files = fileChecksums.ToList(),
            AggregateHash = aggregateHash
        };
    }

    /// <summary>
    /// Returns the JSON as a string; SaveReportAsync is the variant that writes a manifest report
    /// to disk.
    /// </summary>
    public string SerializeReport(ModChecksumReport report)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };
        return JsonSerializer.Serialize(report, options);
    }

    public async Task<ManifestChecksumReport> BuildReportAsync(IEnumerable<string> manifestPaths, CancellationToken cancellationToken = default)
    {
        var report = new ManifestChecksumReport();

        // Paths that differ only in case are processed once, at their first occurrence. Manifests
        // are added in input order.
        foreach (var manifestPath in manifestPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            report.Manifests.Add(await BuildManifestEntryAsync(manifestPath, cancellationToken).ConfigureAwait(false));
        }

        return report;
    }

    public async Task SaveReportAsync(string outputPath, ManifestChecksumReport report, CancellationToken cancellationToken = default)
    {
        // For a bare file name the directory is empty, the creation step is skipped, and the file
        // is written relative to the current directory.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create overwrites any existing file at outputPath.
        await using var stream = File.Create(outputPath);
        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };
        await JsonSerializer.SerializeAsync(stream, report, options, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ManifestChecksumEntry> BuildManifestEntryAsync(string manifestPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(manifestPath))
        {
            return new ManifestChecksumEntry
            {
                ManifestPath = manifestPath,
                Error = "Manifest not found."
            };
        }

        var manifestLines = await File.ReadAllLinesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
        // Whitespace is trimmed first, then surrounding double quotes, so a line such as `
        // "Mods\Foo"  ` becomes Mods\Foo. Blank lines are dropped.
        var manifestEntries = manifestLines
            .Select(line => line.Trim().Trim('"'))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();

        // A manifest with no parent folder gives an empty base, and Path.Combine then leaves
        // relative entries relative to the current directory.
        var manifestDirectory = Path.GetDirectoryName(manifestPath) ?? string.Empty;
        var resolvedDirectories = manifestEntries
            .Select(entry => Path.IsPathRooted(entry) ? entry : Path.Combine(manifestDirectory, entry))
            .ToList();

        var directoryChecksums = new List<ManifestDirectoryChecksum>();
        foreach (var directoryPath in resolvedDirectories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            directoryChecksums.Add(await BuildDirectoryChecksumAsync(directoryPath, cancellationToken).ConfigureAwait(false));
        }

        // Follows manifest line order, so reordering the lines changes the manifest hash even when
        // no file changes. A manifest with no entries still gets the hash of no input.
        var aggregateHash = ComputeAggregateHash(directoryChecksums.Select(dir => dir.Hash));

        return new ManifestChecksumEntry
        {
            ManifestPath = manifestPath,
            Directories = directoryChecksums,
            AggregateHash = aggregateHash
        };
    }

    private static async Task<ManifestDirectoryChecksum> BuildDirectoryChecksumAsync(string directoryPath, CancellationToken cancellationToken)
    {
        // A missing directory gives an error entry, and the other directories in the manifest are
        // still hashed.
        if (!Directory.Exists(directoryPath))
        {
            return new ManifestDirectoryChecksum
            {
                DirectoryPath = directoryPath,
                Error = "Directory not found."
            };
        }

        var files = Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories)
            .Select(path => new
            {
                FullPath = path,
                RelativePath = NormalizeRelativePath(Path.GetRelativePath(directoryPath, path))
            })
            .OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var fileChecksums = new List<ManifestFileChecksum>(files.Count);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            fileChecksums.Add(await BuildFileChecksumAsync(file.FullPath, file.RelativePath, cancellationToken).ConfigureAwait(false));
        }

        // An empty directory gets the hash of empty input, not an error, unlike an empty mod
        // folder.
        var dirHash = ComputeAggregateHash(fileChecksums.Select(file => file.Hash));

        return new ManifestDirectoryChecksum
        {
            DirectoryPath = directoryPath,
            Files = fileChecksums,
            Hash = dirHash
        };
    }

    /// <summary>
    /// The catch also takes OperationCanceledException, so cancelling during a file read is
    /// recorded as that file's error. The next loop check in BuildDirectoryChecksumAsync then
    /// throws.
    /// </summary>
    private static async Task<ManifestFileChecksum> BuildFileChecksumAsync(string filePath, string relativePath, CancellationToken cancellationToken)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            var hash = await ComputeFileHashAsync(filePath, cancellationToken).ConfigureAwait(false);
            return new ManifestFileChecksum
            {
                RelativePath = relativePath,
                SizeBytes = fileInfo.Length,
                Hash = hash
            };
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to hash file {FilePath}", filePath);
            return new ManifestFileChecksum
            {
                RelativePath = relativePath,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Same handling as BuildFileChecksumAsync, but it produces ModFileChecksum and runs
    /// concurrently under BuildModReportAsync.
    /// </summary>
    private static async Task<ModFileChecksum> BuildModFileChecksumAsync(string filePath, string relativePath, CancellationToken cancellationToken)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            var hash = await ComputeFileHashAsync(filePath, cancellationToken).ConfigureAwait(false);
            return new ModFileChecksum
            {
                RelativePath = relativePath,
                SizeBytes = fileInfo.Length,
                Hash = hash
            };
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to hash file {FilePath}", filePath);
            return new ModFileChecksum
            {
                RelativePath = relativePath,
                Error = ex.Message
            };
        }
    }

    private static async Task<string> ComputeFileHashAsync(string filePath, CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers coexist, but a file held open for writing fails to
        // open here. That IOException is caught by the callers and stored as the file's Error.
        await using var stream = new FileStream(
            filePath,
            new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan,
                BufferSize = 1024 * 1024
            });

        using var sha1 = SHA1.Create();
        var hashBytes = await sha1.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        // Gives 40 lowercase hex characters for SHA-1, so stored hashes compare as plain strings.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// Combines the hashes in the order given, so callers must pass them in a stable order. An
    /// entry with an error has no hash and counts as an empty line.
    /// </summary>
    private static string ComputeAggregateHash(IEnumerable<string?> hashes)
    {
        // A 0x0A byte ends each hash, so ["ab","c"] and ["a","bc"] give different aggregates.
        using var incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        foreach (var hash in hashes)
        {
            var bytes = Encoding.UTF8.GetBytes(hash ?? string.Empty);
            incrementalHash.AppendData(bytes);
            incrementalHash.AppendData(new byte[] { 0x0A });
        }

        return Convert.ToHexString(incrementalHash.GetHashAndReset()).ToLowerInvariant();
    }

    private static string NormalizeRelativePath(string relativePath)
    {
        // Both separator characters are mapped to '/', which makes the call correct on Windows and
        // a no-op on Unix.
        return relativePath.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
    }

    /// <summary>
    /// An empty result means "no install path", which BuildModReportAsync reports as not found.
    /// </summary>
    private static string ResolveModRoot(ModEntry mod)
    {
        if (string.IsNullOrWhiteSpace(mod.InstallPath))
        {
            return string.Empty;
        }

        var installPath = mod.InstallPath;
        var modDataPath = Path.Combine(installPath, "ModData");
        // Only the ModData subtree is hashed when it exists; otherwise the whole install folder
        // is.
        return Directory.Exists(modDataPath) ? modDataPath : installPath;
    }
}
